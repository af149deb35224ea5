/*
 * Manages a company's unit price analyses: it reprices analysis rows from imported item lists,
 * lists analyses with row-level warnings, and copies, archives, deletes or opens analyses from a
 * list item. It also compares an analysis across two lists and pushes its unit price into a
 * tender's estimate or bill of quantities. Kutuphane is the shared lookup for repricing, warnings
 * and comparison, keyed by PozServisi.PozNorm of the item number. Costing itself is left to
 * AnalizServisi, reached through A, and the extra per-analysis details live in AnalizBilgi
 * records. Each public method runs a permission call before reading or writing.
 */
using System.Globalization;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Firma analizleri (birim fiyat analizi): rayiçler poz listelerinden güncellenir, analizler
/// kopyalanır, pozdan açılır, yıllar arası karşılaştırılır, arşivlenir ve ihaleye taşınır.
/// </summary>
public sealed class AnalizMerkezi : ServisTemeli
{
    /// <summary>
    /// Varsayılan genel gider + yüklenici kârı oranı (%25). Firma ayarı yoksa yeni analizlere bu oran gelir.
    /// </summary>
    public const decimal ResmiGgk = 25m;

    /// <summary>
    /// Db and the session O are handed to ServisTemeli, and every helper here uses them.
    /// </summary>
    public AnalizMerkezi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Read-only methods call Gor first and mutating analysis methods call Yaz; the tender methods
    /// near the end call O.Yaz with their own arguments.
    /// </summary>
    private void Gor() => O.Gor("ihale", "ihale.fiyat");
    private void Yaz() => O.Yaz("ihale", "poz.yonet");

    /// <summary>
    /// Each access builds a fresh AnalizServisi over the same Db and session, so nothing is cached
    /// between calls.
    /// </summary>
    private AnalizServisi A => new(Db, O);

    /// <summary>Yeni firma analizine ve analiz listesine önerilen genel gider + kâr oranı (%GGK).</summary>
    public decimal VarsayilanGgk =>
        decimal.TryParse(Db.AyarAl("analiz_ggk", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var oran) ? oran : ResmiGgk;

    /// <summary>Yeni analizlere gelecek genel gider + kâr oranını yazar (%0–%100).</summary>
    public void VarsayilanGgkYaz(decimal oran)
    {
        // The permission check runs before the range check, so a caller without rights fails even
        // when the rate is valid.
        O.GenelYaz("ayar.yonet");
        // Both ends are allowed: 0 and 100 are accepted, and 100.01 is rejected.
        if (oran is < 0 or > 100) throw Hata("Oran %0–%100 arasında olmalı.");
        // The rate is written with the invariant culture so the parse in VarsayilanGgk reads it
        // back the same way. If that setting is absent or unreadable, ResmiGgk applies.
        Db.AyarYaz("analiz_ggk", oran.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Poz no → (poz, kaynak). Aynı poz için en yeni yılın, sonra en son içe aktarılan listenin kaydını tutar.</summary>
    private Dictionary<string, (Poz Poz, PozKaynak Kaynak)> Kutuphane(int? kaynakId)
    {
        // Every list is loaded, not just the filtered one, because each item needs its list's Yil
        // and IceAktarim for the ordering below.
        Dictionary<int, PozKaynak> kay = Db.PozKaynaklari.AsNoTracking().ToDictionary(x => x.Id);
        // With a null kaynakId all lists are merged. ToList pulls the rows into memory so the
        // grouping by PozNorm runs on the client. Example: if an item number is in a 2023 list and
        // in two 2024 lists, the 2024 list imported last wins.
        return Db.Pozlar.AsNoTracking().Where(p => kaynakId == null || p.KaynakId == kaynakId)
            .ToList()
            .GroupBy(p => PozServisi.PozNorm(p.PozNo))
            .ToDictionary(g => g.Key, g => g.Select(p => (Poz: p, Kaynak: kay[p.KaynakId]))
                .OrderByDescending(x => x.Kaynak.Yil).ThenByDescending(x => x.Kaynak.IceAktarim).First());
    }

    /// <summary>Rayiç durumu: poz kütüphanede var mı, fiyat güncel mi.</summary>
    public List<AnalizSatirDurum> SatirDurumlari(int analizId)
    {
        // The library is limited to the analysis's chosen rate list when one is set. With no
        // AnalizBilgi record, or no list set, every list is searched.
        Gor();
        AnalizBilgi? b = Db.AnalizBilgileri.AsNoTracking().FirstOrDefault(x => x.AnalizId == analizId);
        Dictionary<string, (Poz Poz, PozKaynak Kaynak)> kut = Kutuphane(b?.RayicKaynakId);
        return A.Hesapla(analizId).Satirlar.Select(x =>
        {
            // Sub-analysis rows have no item number to check, so the only warning they get is a
            // zero computed amount.
            if (x.Satir.Tur == AnalizSatirTuru.AltAnaliz)
                return new AnalizSatirDurum(x.Satir, x.Tutar, x.BirimFiyat, null, null,
                    x.Tutar == 0 ? "Alt analiz fiyatı 0" : "");
            // If the number is missing from the library, kayit stays at its default, with a null
            // Poz, and the checks below depend on that.
            kut.TryGetValue(PozServisi.PozNorm(x.Satir.PozNo), out var kayit);
            // The checks run in order and the first match wins: a zero price, then no item number
            // (no warning), then not found, then a library price that differs. Example: a row
            // priced 1500 whose library price is 1650 gets "Güncel fiyat farklı".
            string durum = x.Satir.BirimFiyatKurus == 0 ? "Rayiç yok"
                : x.Satir.PozNo == "" ? ""
                : kayit.Poz == null ? "Kütüphanede yok"
                : kayit.Poz.BirimFiyatKurus != x.Satir.BirimFiyatKurus ? "Güncel fiyat farklı" : "";
            return new AnalizSatirDurum(x.Satir, x.Tutar, x.BirimFiyat, kayit.Poz, kayit.Kaynak, durum);
        }).ToList();
    }

    public List<AnalizOzeti> Liste(bool arsivDahil = true)
    {
        Gor();
        // Details, rows and the all-lists library are loaded once for the whole list instead of
        // once per analysis.
        var bilgi = Db.AnalizBilgileri.AsNoTracking().ToDictionary(x => x.AnalizId);
        var satirlar = Db.AnalizSatirlari.AsNoTracking().ToList().GroupBy(x => x.AnalizId)
            .ToDictionary(g => g.Key, g => g.ToList());
        Dictionary<string, (Poz Poz, PozKaynak Kaynak)> genelKut = Kutuphane(null);
        // Libraries for specific rate lists are built on demand and cached by list id, so analyses
        // that share a list query it only once.
        Dictionary<int, Dictionary<string, (Poz Poz, PozKaynak Kaynak)>> kaynakli = new();
        var liste = new List<AnalizOzeti>();
        foreach (BirimFiyatAnaliz a in Db.Analizler.AsNoTracking().OrderBy(x => x.Kod).ToList())
        {
            bilgi.TryGetValue(a.Id, out var b);
            // Archived analyses are dropped only when arsivDahil is false. An analysis without an
            // AnalizBilgi record counts as not archived.
            if (!arsivDahil && b?.Durum == AnalizDurumu.Arsiv) continue;
            var kut = b?.RayicKaynakId is int k ? (kaynakli.TryGetValue(k, out var onbellek) ? onbellek : kaynakli[k] = Kutuphane(k)) : genelKut;
            AnalizSonuc? sonuc = null;
            string hata = "";
            // A business-rule error while costing one analysis does not stop the listing. Its
            // message goes into hata and sonuc stays null.
            try { sonuc = A.Hesapla(a.Id); } catch (IsKuraliHatasi e) { hata = e.Message; }
            int sifir = 0, sapma = 0;
            // These counts use the stored rows, not the computed result. Unlike SatirDurumlari,
            // rows missing from the library are not counted as deviations.
            foreach (AnalizSatir s in satirlar.GetValueOrDefault(a.Id) ?? [])
                if (s.Tur != AnalizSatirTuru.AltAnaliz)
                {
                    if (s.BirimFiyatKurus == 0) sifir++;
                    else if (s.PozNo != "" && kut.TryGetValue(PozServisi.PozNorm(s.PozNo), out var kayit)
                             && kayit.Poz.BirimFiyatKurus != s.BirimFiyatKurus) sapma++;
                }
            // An analysis that costs out with no rows at all is flagged as one zero-priced row.
            if (sonuc != null && sonuc.Satirlar.Count == 0) sifir++;
            liste.Add(new AnalizOzeti(a, b, sonuc, hata, sifir, sapma));
        }
        return liste;
    }

    // ---------------- Bilgi + rayiçlerin güncellenmesi ----------------

    private AnalizBilgi Bilgi(int analizId)
        => Db.AnalizBilgileri.FirstOrDefault(x => x.AnalizId == analizId)
           ?? Db.AnalizBilgileri.Add(new AnalizBilgi { AnalizId = analizId }).Entity;

    /// <summary>Yıl, kurum, rayiç kaynağı ve etiketi elle yazar.</summary>
    public void BilgiYaz(int analizId, string kurum, int? yil, int? rayicKaynakId, string etiket)
    {
        Yaz();
        // Both lookups run before anything changes, so an unknown analysis or rate list fails with
        // nothing written. A null rayicKaynakId clears the chosen list.
        Bul<BirimFiyatAnaliz>(analizId, "Analiz");
        if (rayicKaynakId is int k) Bul<PozKaynak>(k, "Poz listesi");
        AnalizBilgi b = Bilgi(analizId);
        b.Kurum = Temiz(kurum, 120); b.Yil = yil; b.RayicKaynakId = rayicKaynakId; b.Etiket = Temiz(etiket, 120);
        Db.SaveChanges();
    }

    /// <summary>
    /// Analizin rayiçlerini güncel poz fiyatlarına çeker. <paramref name="kaynakId"/> verilirse o
    /// listeden fiyatlanır ve analizin rayiç kaynağı o liste olur. Pozu listede olmayan satırlar
    /// atlanır ve raporlanır.
    /// </summary>
    public (int Degisen, List<string> Yok) RayicleriGuncelle(int analizId, int? kaynakId = null)
    {
        Yaz();
        BirimFiyatAnaliz a = Bul<BirimFiyatAnaliz>(analizId, "Analiz");
        if (kaynakId is int k) Bul<PozKaynak>(k, "Poz listesi");
        // The source is the explicit kaynakId if given, otherwise the analysis's stored rate list,
        // otherwise all lists merged.
        Dictionary<string, (Poz Poz, PozKaynak Kaynak)> kut = Kutuphane(kaynakId
            ?? Db.AnalizBilgileri.AsNoTracking().FirstOrDefault(x => x.AnalizId == analizId)?.RayicKaynakId);
        int degisen = 0;
        List<string> yok = [];
        Db.Islem(() =>
        {
            // Only rows with an item number that are not sub-analyses are repriced. Sub-analysis
            // rows take their price from the analysis they point to.
            foreach (AnalizSatir s in Db.AnalizSatirlari.Where(x => x.AnalizId == analizId
                         && x.Tur != AnalizSatirTuru.AltAnaliz && x.PozNo != "").ToList())
            {
                // Unmatched numbers are reported as stored, before normalisation. A number used on
                // two rows appears twice.
                if (!kut.TryGetValue(PozServisi.PozNorm(s.PozNo), out var kayit)) yok.Add(s.PozNo);
                else
                {
                    // Degisen counts only rows whose price actually changed. Filling in a missing
                    // unit does not count.
                    if (s.BirimFiyatKurus != kayit.Poz.BirimFiyatKurus) { s.BirimFiyatKurus = kayit.Poz.BirimFiyatKurus; degisen++; }
                    if (s.Birim == "") s.Birim = kayit.Poz.Birim; // birim girilmişse dokunma
                }
            }
            AnalizBilgi b = Bilgi(analizId);
            b.RayicGuncelleme = Simdi;
            // The stored rate list changes only when one is passed explicitly. Repricing from the
            // fallback source leaves it as it was.
            if (kaynakId != null) b.RayicKaynakId = kaynakId;
            // The row updates, the timestamp and the audit entry are written together inside
            // Db.Islem.
            Db.Kaydet("analiz.rayic", "BirimFiyatAnaliz", analizId.ToString(), $"{a.Kod}: {degisen} satır güncellendi, {yok.Count} poz bulunamadı");
        });
        return (degisen, yok);
    }

    /// <summary>Analizi yeni koda kopyalar. Satırlar ve bilgi kaydı birebir aktarılır.</summary>
    public BirimFiyatAnaliz Kopyala(int analizId, string yeniKod = "", string yeniAd = "")
    {
        Yaz();
        BirimFiyatAnaliz a = Bul<BirimFiyatAnaliz>(analizId, "Analiz");
        // An explicit code is used as given. Otherwise the code gets a suffix, counting up until
        // it is free. Example: if A1 has copies A1-K and A1-K2, the next copy becomes A1-K3.
        string kod = yeniKod != "" ? yeniKod : a.Kod + "-K";
        int n = 2;
        while (Db.Analizler.Any(x => x.Kod == kod) && yeniKod == "") kod = $"{a.Kod}-K{n++}";
        // New row objects are built without an Id or AnalizId, so A.Kaydet stores them as rows of
        // the new analysis.
        List<AnalizSatir> satirlar = A.SatirlarOf(analizId).Select(s => new AnalizSatir
        {
            Tur = s.Tur, PozNo = s.PozNo, Tanim = s.Tanim, Birim = s.Birim, Miktar = s.Miktar,
            BirimFiyatKurus = s.BirimFiyatKurus, AltAnalizId = s.AltAnalizId,
        }).ToList();
        BirimFiyatAnaliz yeni = A.Kaydet(new BirimFiyatAnaliz
        {
            Kod = kod, Ad = yeniAd != "" ? yeniAd : a.Ad + " (kopya)", Birim = a.Birim,
            AnalizMiktari = a.AnalizMiktari, GenelGiderKarOrani = a.GenelGiderKarOrani, Aciklama = a.Aciklama,
        }, satirlar);
        // The source's details are read untracked and copied into a new record. Durum and
        // RayicGuncelleme are not copied, so a copy of an archived analysis keeps the default
        // status. KopyaKaynakId records where the copy came from.
        AnalizBilgi? mevcut = Db.AnalizBilgileri.AsNoTracking().FirstOrDefault(x => x.AnalizId == analizId);
        AnalizBilgi b = Bilgi(yeni.Id);
        b.KopyaKaynakId = analizId;
        b.Kurum = mevcut?.Kurum ?? ""; b.Yil = mevcut?.Yil; b.RayicKaynakId = mevcut?.RayicKaynakId; b.Etiket = mevcut?.Etiket ?? "";
        Db.SaveChanges();
        return yeni;
    }

    public void Arsivle(int analizId, bool arsiv)
    {
        Yaz();
        Bul<BirimFiyatAnaliz>(analizId, "Analiz");
        Bilgi(analizId).Durum = arsiv ? AnalizDurumu.Arsiv : AnalizDurumu.Aktif;
        Db.SaveChanges();
    }

    /// <summary>Analizi siler; satırları ve bilgisi gider. Başka analizde alt analiz ise ya da bir
    /// ihale senaryosunda kullanılıyorsa silinmez; arşivleyin.</summary>
    public void Sil(int analizId)
    {
        Yaz();
        BirimFiyatAnaliz a = Bul<BirimFiyatAnaliz>(analizId, "Analiz");
        if (Db.AnalizSatirlari.Any(x => x.AltAnalizId == analizId))
            throw Hata("Bu analiz başka bir analizde alt analiz olarak kullanılıyor; silinemez. Arşivleyebilirsiniz.");
        if (Db.SenaryoFiyatlari.Any(x => x.AnalizId == analizId))
            throw Hata("Bu analiz bir ihale / keşif senaryosunda maliyet olarak kullanılıyor; silinemez. Arşivleyebilirsiniz.");
        Db.Islem(() =>
        {
            Db.AnalizSatirlari.RemoveRange(Db.AnalizSatirlari.Where(x => x.AnalizId == analizId));
            Db.AnalizBilgileri.RemoveRange(Db.AnalizBilgileri.Where(x => x.AnalizId == analizId));
            Db.Analizler.Remove(a);
            Db.Kaydet("analiz.sil", nameof(BirimFiyatAnaliz), analizId.ToString(), $"{a.Kod} {a.Ad}");
        });
    }

    /// <summary>Pozdan satırsız analiz açar: analiz kodu = pozun numarası, açıklamada liste fiyatı.</summary>
    public BirimFiyatAnaliz PozdanAnaliz(int pozId)
    {
        Yaz();
        Poz p = Bul<Poz>(pozId, "Poz");
        PozKaynak k = Bul<PozKaynak>(p.KaynakId, "Poz listesi");
        // The check compares the raw item number with existing codes, because that number becomes
        // the new analysis code.
        if (Db.Analizler.Any(x => x.Kod == p.PozNo))
            throw Hata($"\"{p.PozNo}\" kodlu analiz zaten var.");
        // The analysis starts with no rows and a quantity of 1, and uses the current default rate.
        // The list price goes only into the description.
        BirimFiyatAnaliz a = A.Kaydet(new BirimFiyatAnaliz
        {
            Kod = p.PozNo, Ad = p.Tanim.Length > 0 ? p.Tanim : p.PozNo, Birim = p.Birim, AnalizMiktari = 1,
            GenelGiderKarOrani = VarsayilanGgk,
            Aciklama = $"Pozdan açıldı: {k.Kurum} · {k.Ad} ({k.Yil}). Liste fiyatı {Para.Yaz(p.BirimFiyatKurus)}.",
        }, []);
        AnalizBilgi b = Bilgi(a.Id);
        // Institution and year come from the item's list, but RayicKaynakId stays unset, so later
        // repricing searches all lists.
        b.Kurum = k.Kurum; b.Yil = k.Yil;
        Db.SaveChanges();
        return a;
    }

    // ---------------- Karşılaştırma + ihaleye aktarma ----------------

    /// <summary>Yıl-yıl karşılaştırma: aynı analizin rayiçlerini iki ayrı listeye göre fiyatlar.</summary>
    public AnalizKarsilastirma YilKarsilastir(int analizId, int kaynakA, int kaynakB)
    {
        Gor();
        BirimFiyatAnaliz a = Bul<BirimFiyatAnaliz>(analizId, "Analiz");
        // Same formula as BirimFiyat: the total plus its rounded overhead-and-profit share,
        // divided by the analysis quantity and rounded away from zero. Example: 10000 kuruş at 25%
        // gives 2500, so 12500 ÷ 3 = 4166.67 → 4167.
        long birim(long t) => (long)Math.Round((t + Math.Round(t * a.GenelGiderKarOrani / 100m,
            MidpointRounding.AwayFromZero)) / a.AnalizMiktari, MidpointRounding.AwayFromZero);
        Dictionary<string, (Poz Poz, PozKaynak Kaynak)> kutA = Kutuphane(kaynakA), kutB = Kutuphane(kaynakB);
        List<(AnalizSatir, long?, long?)> satirlar = [];
        long toplamA = 0, toplamB = 0;
        int esA = 0, esB = 0;
        // SatirDurumlari supplies the rows with their current computed prices, and it also runs
        // Gor.
        foreach (AnalizSatirDurum d in SatirDurumlari(analizId))
        {
            long? fA = d.BirimFiyat, fB = d.BirimFiyat; // alt analiz satırı iki tarafta aynı kalır
            // A row whose item is missing from one list keeps its current price on that side and
            // adds to esA or esB, the count of rows that could not be repriced.
            if (d.Satir.Tur != AnalizSatirTuru.AltAnaliz && d.Satir.PozNo != "")
            {
                string key = PozServisi.PozNorm(d.Satir.PozNo);
                if (kutA.TryGetValue(key, out var ka)) fA = ka.Poz.BirimFiyatKurus; else esA++;
                if (kutB.TryGetValue(key, out var kb)) fB = kb.Poz.BirimFiyatKurus; else esB++;
            }
            toplamA += IhaleHesap.Tutar(d.Satir.Miktar, fA!.Value);
            toplamB += IhaleHesap.Tutar(d.Satir.Miktar, fB!.Value);
            satirlar.Add((d.Satir, fA, fB));
        }
        return new AnalizKarsilastirma(satirlar, toplamA, toplamB, birim(toplamA), birim(toplamB), esA, esB);
    }

    /// <summary>
    /// Analiz birim fiyatı. Oran verilirse analizin genel gider + kâr oranı yerine o oran uygulanır.
    /// </summary>
    public long BirimFiyat(int analizId, decimal? oran = null)
    {
        Gor();
        AnalizSonuc s = A.Hesapla(analizId);
        // With no rate given, AnalizServisi's own unit price is returned unchanged.
        if (oran == null) return s.BirimFiyat;
        if (oran is < 0 or > 100) throw Hata("Oran %0–%100 arasında olmalı.");
        // The share is rounded to whole kuruş before the addition. Example: total 9999 at 12.5%
        // gives 1249.875 → 1250, and then (9999 + 1250) ÷ quantity.
        long ek = (long)Math.Round(s.Toplam * oran.Value / 100m, MidpointRounding.AwayFromZero);
        return (long)Math.Round((s.Toplam + ek) / s.Analiz.AnalizMiktari, MidpointRounding.AwayFromZero);
    }

    /// <summary>Yaklaşık maliyet listesinde bir kalemi analizin birim fiyatına bağlar.</summary>
    public void YaklasikMaliyeteUygula(int ihaleId, int kalemId, int analizId, decimal? oran = null)
    {
        // This uses a different permission than the analysis edits: it needs the ihale.fiyat
        // right.
        O.Yaz("ihale", "ihale.fiyat");
        BirimFiyatAnaliz a = Bul<BirimFiyatAnaliz>(analizId, "Analiz");
        // The kalem must exist and belong to this tender, otherwise nothing is written.
        if (Bul<IhaleKalem>(kalemId, "Kalem").IhaleId != ihaleId) throw Hata("Kalem bu ihaleye ait değil.");
        long birim = BirimFiyat(analizId, oran);
        // Creates or updates the single estimate row for this tender and item. PozId is cleared
        // because the price now comes from the analysis, and Kaynak records the rate actually
        // used.
        YaklasikMaliyet satir = Db.YaklasikMaliyetler.FirstOrDefault(x => x.IhaleId == ihaleId && x.KalemId == kalemId)
                                ?? Db.YaklasikMaliyetler.Add(new YaklasikMaliyet { IhaleId = ihaleId, KalemId = kalemId }).Entity;
        satir.BirimFiyatKurus = birim;
        satir.PozId = null;
        satir.Kaynak = $"analiz {a.Kod} (GG+kâr %{oran ?? a.GenelGiderKarOrani:0.##})";
        Db.Kaydet("analiz.ym", nameof(IhaleKalem), kalemId.ToString(), $"{a.Kod} → {Para.Yaz(birim)}");
        Db.SaveChanges();
    }

    /// <summary>Bir analizi keşif malzeme cetveline kalem olarak ekler.</summary>
    public IhaleKalem KesfeEkle(int ihaleId, int analizId, decimal miktar, decimal? oran = null)
    {
        O.Yaz("ihale", "ihale.yaz");
        BirimFiyatAnaliz a = Bul<BirimFiyatAnaliz>(analizId, "Analiz");
        Bul<Ihale>(ihaleId, "Keşif");
        // A zero quantity is allowed and makes an item marked as cancelled. Only negative values
        // are rejected.
        if (miktar < 0) throw Hata("Miktar negatif olamaz.");
        long birim = BirimFiyat(analizId, oran);
        return Db.Islem(() =>
        {
            // The next sequence number follows the tender's highest one, and an empty tender
            // starts at 1.
            int sira = (Db.IhaleKalemleri.Where(k => k.IhaleId == ihaleId).Select(k => (int?)k.Sira).Max() ?? 0) + 1;
            IhaleKalem kalem = Db.IhaleKalemleri.Add(new IhaleKalem
            {
                IhaleId = ihaleId, Sira = sira, SiraNo = sira.ToString(), PozNo = a.Kod, Aciklama = a.Ad,
                Birim = a.Birim, Miktar = miktar, ReferansKurus = birim,
                Kategori = "Analiz", Durum = miktar <= 0 ? KalemDurumu.Iptal : a.Birim == "" ? KalemDurumu.Belirsiz : KalemDurumu.Tamam,
                Not = "Firma analizi " + a.Kod,
            }).Entity;
            // The save happens before the estimate is added, so the new kalem.Id is set when the
            // estimate row refers to it.
            Db.SaveChanges();
            Db.YaklasikMaliyetler.Add(new YaklasikMaliyet { IhaleId = ihaleId, KalemId = kalem.Id, BirimFiyatKurus = birim, Kaynak = "analiz " + a.Kod });
            Db.Kaydet("analiz.kesif", "Ihale", ihaleId.ToString(), $"{a.Kod} × {miktar}");
            return kalem;
        });
    }

    // ---------------- Firma analiz cetveli ----------------

    private static string TurAd(AnalizSatirTuru t) => t switch
    {
        AnalizSatirTuru.Malzeme => "Malzeme",
        AnalizSatirTuru.Iscilik => "İşçilik",
        AnalizSatirTuru.Makine => "Makine",
        AnalizSatirTuru.Nakliye => "Nakliye",
        AnalizSatirTuru.AltAnaliz => "Alt analiz",
        _ => "Diğer",
    };

    /// <summary>Birim fiyat analizi — firma analiz cetveli.</summary>
    public RaporTablo Dokum(int analizId)
    {
        Gor();
        AnalizSonuc s = A.Hesapla(analizId);
        BirimFiyatAnaliz a = s.Analiz;
        // Every analysis's "code name" label is loaded so that sub-analysis rows show the analysis
        // they point to. An id that is not found shows as "?".
        Dictionary<int, string> analizAd = Db.Analizler.AsNoTracking().ToDictionary(x => x.Id, x => x.Kod + " " + x.Ad);
        var t = new RaporTablo
        {
            Baslik = "Birim fiyat analizi — " + a.Kod,
            AltBaslik = $"{a.Ad} · analiz miktarı {Miktar.Yaz(a.AnalizMiktari)} {a.Birim}",
            ToplamSatiri = false,
            Sutunlar =
            [
                new("Tür", SutunTuru.Metin, 0.8),
                new("Poz no", SutunTuru.Metin, 0.9),
                new("Tanım", SutunTuru.Metin, 2.8),
                new("Birim", SutunTuru.Metin, 0.5),
                new("Miktar", SutunTuru.Miktar, 0.7),
                new("Birim fiyat", SutunTuru.Para),
                new("Tutar", SutunTuru.Para),
            ],
        };
        // Each row prints its computed unit price f and amount tt. The subtotals per type, the
        // grand total, overhead and profit, and the unit price follow as summary rows with only
        // the last column filled.
        foreach ((AnalizSatir x, long tt, long f) in s.Satirlar)
            t.Satirlar.Add([TurAd(x.Tur), x.PozNo,
                x.Tur == AnalizSatirTuru.AltAnaliz && x.AltAnalizId != null
                    ? analizAd.GetValueOrDefault((int)x.AltAnalizId, "?") : x.Tanim,
                x.Birim, x.Miktar, f, tt]);
        foreach ((AnalizSatirTuru tur, long tutar) in s.Turler) t.Satirlar.Add([TurAd(tur) + " toplamı", "", "", "", null, null, tutar]);
        t.Satirlar.Add(["Toplam", "", "", "", null, null, s.Toplam]);
        t.Satirlar.Add([$"Genel gider + yüklenici kârı %{a.GenelGiderKarOrani:0.##}", "", "", "", null, null, s.GenelGiderKar]);
        t.Satirlar.Add(["Genel toplam", "", "", "", null, null, s.ToplamGgk]);
        // The description column shows the division that produced the unit price, for example
        // "(12.500,00 ÷ 3)" next to the result.
        t.Satirlar.Add(["1 " + a.Birim + " birim fiyatı", "", $"({Para.Yaz(s.ToplamGgk)} ÷ {Miktar.Yaz(a.AnalizMiktari)})", a.Birim, null, null, s.BirimFiyat]);
        t.Not = "Tutar = miktar × birim fiyat; birim fiyat = (toplam + genel gider ve kâr) ÷ analiz miktarı. "
                + "Rayiçler firmanın içe aktardığı listelerden ya da elle girilir.";
        return t;
    }
}
