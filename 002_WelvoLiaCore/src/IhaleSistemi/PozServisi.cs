/*
 * Keeps a company-side library of unit-price lists: each PozKaynak is one list, and its Poz rows
 * are matched by the PozNorm form of their number. Lists arrive in three ways. A spreadsheet can
 * be read directly with header detection, a PozOkuma preview from PozDosyaOkuyucu can be
 * committed, or a centrally distributed MerkezPozListe can be saved; each path upserts by
 * normalized number into one source rather than adding copies. Stored lists are then searched,
 * compared, traced across years and used to price tender items, where KalemleriEslestir writes
 * reference prices and YaklasikMaliyetDoldur/YaklasikMaliyetYaz build the cost rows that
 * YmSatirlari totals. Every instance method first checks a permission through O, and the bulk
 * writes run inside Db.Islem.
 */
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Poz kütüphanesi — firma sunucusu.
/// Resmî birim fiyat / rayiç listelerini Excel'den ya da önizlenen dosyadan içe alır ve tutar;
/// listeleri karşılaştırır, ihale kalemlerini pozlarla eşleştirir ve yaklaşık maliyeti doldurur.
/// </summary>
public sealed class PozServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Read guard used by the query methods. Methods that touch tender items or estimated cost call
    /// O.Gor or O.Yaz directly with their own permission keys instead.
    /// </summary>
    private void Gor() => O.Gor("ihale", "ihale.gor");
    /// <summary>Yazma yetkisi — tanım, içe aktarım ve silme.</summary>
    private void Yaz() => O.Yaz("ihale", "poz.yonet");

    /// <summary>Poz No karşılaştırması: boşlukları sil, büyük harfe çevir, sondaki noktaları at.
    /// "11 422 Pr" ile "11422 pr" aynı poz sayılır (kurumlar farklı yazar).</summary>
    public static string PozNorm(string p)
        => new string(p.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant().TrimEnd('.');

    /// <summary>
    /// Lists every source, newest year first and then by institution name. AsNoTracking means
    /// changes made to the returned objects are not picked up by a later SaveChanges.
    /// </summary>
    public List<PozKaynak> Kaynaklar()
    {
        Gor();
        return Db.PozKaynaklari.AsNoTracking().OrderByDescending(x => x.Yil).ThenBy(x => x.Kurum).ToList();
    }

    /// <summary>
    /// Creates a source when Id is 0, otherwise overwrites the editable fields of the stored one.
    /// DosyaAd and DosyaSha are never touched here, so the record of the last imported file
    /// survives an edit.
    /// </summary>
    public PozKaynak KaynakKaydet(PozKaynak k)
    {
        Yaz();
        if (string.IsNullOrWhiteSpace(k.Kurum) || string.IsNullOrWhiteSpace(k.Ad))
            throw Hata("Kurum ve kaynak adı gerekli.");
        // Range is inclusive: 1990 and 2100 are accepted, while 1989 and 2101 are rejected.
        if (k.Yil is < 1990 or > 2100) throw Hata("Yıl geçersiz.");
        // An empty Url skips the check. Anything else must parse as an absolute URI with scheme
        // http or https, so a relative path such as "liste.xlsx" or an ftp address is rejected.
        if (k.Url != "" && (!Uri.TryCreate(k.Url, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http")))
            throw Hata("Kaynak bağlantısı http(s) adresi olmalı.");
        // IceAktarim is stamped only when the source is created; editing an existing source leaves
        // its import time as it was.
        var t = k.Id == 0 ? Db.PozKaynaklari.Add(new PozKaynak { IceAktarim = Simdi }).Entity
                          : Bul<PozKaynak>(k.Id, "Kaynak");
        t.Kurum = Temiz(k.Kurum, 120);
        t.Ad = Temiz(k.Ad, 160);
        t.Yil = k.Yil;
        t.Donem = Temiz(k.Donem, 40);
        t.Gecerlilik = k.Gecerlilik;
        t.Url = Temiz(k.Url, 400);
        t.Lisans = k.Lisans;
        t.Not = Temiz(k.Not, 1000);
        Db.SaveChanges();
        return t;
    }

    /// <summary>Excel sunucuda açılır. Eşleşme verilmezse ilk 40 satır/sütunda "Poz No" ve
    /// "Birim Fiyat" başlıkları aranır; bulunamazsa hata (sütunlar elle eşleştirilir).
    /// Fiyat TL olarak okunur, kuruşa çevrilir.</summary>
    public PozIceAktarSonuc IceAktar(int kaynakId, byte[] veri, string dosyaAd,
        Dictionary<string, int>? eslesme = null)
    {
        // Overwrites prices in an existing source, so it needs the write permission and a source
        // that Bul can load.
        Yaz();
        var k = Bul<PozKaynak>(kaynakId, "Kaynak");
        // The workbook is opened from memory using the extension of the uploaded name. The using
        // declaration disposes it when the method returns.
        using var kaynak = ExcelKitap.Ac(veri, Path.GetExtension(dosyaAd), false);
        IExcelSayfa? sayfa = null;
        int bas = 0;
        // With a caller mapping, "poz" and "fiyat" must be present because the reading loop
        // indexes them directly and would throw KeyNotFoundException. "tanim", "birim" and
        // "baslik" are optional.
        var sut = eslesme ?? new Dictionary<string, int>();
        if (eslesme == null)
        {
            // Başlık satırını tara: ilk 40 satır × 40 sütun içinde "Poz No" ve
            // "Birim Fiyat" geçen satır (her çalışma sayfasında).
            foreach (var sh in kaynak.Sayfalar)
            {
                // The sayfa == null condition stops the row scan at the first qualifying header
                // row. Once one sheet matches, the loops over later sheets end immediately, so the
                // first match in sheet order wins.
                for (int r = 1; r <= Math.Min(sh.SonSatir, 40) && sayfa == null; r++)
                {
                    // A fresh dictionary per row stops a partial match on one row, for example
                    // only "poz", from combining with a different row.
                    var baslik = new Dictionary<string, int>();
                    for (int c = 1; c <= Math.Min(sh.SonSutun, 40); c++)
                    {
                        // Each cell is normalized and then tested in else-if order, so one cell
                        // can claim only one role, and the first column found for a role keeps it.
                        // Example: "Birim" equals "birim" and becomes the unit column. "Birim
                        // Fiyat" is not equal to "birim" but contains "fiyat", so it becomes the
                        // price column.
                        var v = TeklifCetveli.Norm(sh.Al(r, c).Metin);
                        if (v.Contains("poz") && !baslik.ContainsKey("poz")) baslik["poz"] = c;
                        else if ((v.Contains("tanım") || v.Contains("tanimi") || v.Contains("açıklama")
                                  || v.Contains("iş kalemi") || v.Contains("adı")) && !baslik.ContainsKey("tanim")) baslik["tanim"] = c;
                        else if ((v == "birim" || v == "birimi" || v.Contains("ölçü")) && !baslik.ContainsKey("birim")) baslik["birim"] = c;
                        else if (v.Contains("fiyat") && !baslik.ContainsKey("fiyat")) baslik["fiyat"] = c;
                    }
                    // Only the number and price columns are required; description and unit are
                    // read as empty text when their columns are missing.
                    if (baslik.ContainsKey("poz") && baslik.ContainsKey("fiyat"))
                    { sayfa = sh; bas = r; sut = baslik; }
                }
            }
            if (sayfa == null)
                throw Hata("Dosyada \"Poz No\" ve \"Birim Fiyat\" başlıkları bulunamadı. Sütunları elle eşleştirin.");
        }
        else
        {
            // A manual mapping always reads the first sheet; the header scan is not used at all.
            sayfa = kaynak.Sayfalar[0];
            // Data starts on the row after bas. Example: "baslik" = 3 makes reading start at row
            // 4; without the key, row 1 is treated as the header.
            bas = sut.GetValueOrDefault("baslik", 1);   // elle eşleşmede başlık atlanır
        }

        int ekle = 0, guncel = 0, atla = 0;
        // Warning texts stop at 20 entries, while atla keeps counting every skipped row.
        var uy = new List<string>();
        Db.Islem(() =>
        {
            // Existing items of this source, keyed by normalized number so "11 422." in the file
            // finds a stored "11422". ToDictionary throws if two stored numbers of the source
            // normalize to the same key.
            var mevcut = Db.Pozlar.Where(p => p.KaynakId == kaynakId).ToDictionary(p => PozNorm(p.PozNo));
            // Counts consecutive rows with an empty number cell; a filled row resets it.
            int bosArda = 0;
            for (int r = bas + 1; r <= sayfa!.SonSatir; r++)
            {
                var no = sayfa.Al(r, sut["poz"]).Metin.Trim();
                // The 31st consecutive blank row ends the read, while up to 30 blank rows in a row
                // are passed over. Blank rows are not counted as skipped.
                if (no == "") { if (++bosArda > 30) break; continue; }   // 30'dan fazla ardışık boş satırda dur
                bosArda = 0;
                var fiyat = sayfa.Al(r, sut["fiyat"]).Sayi;
                // A missing or negative price skips the row and records a warning; a price of zero
                // is accepted.
                if (fiyat is null or < 0) { atla++; if (uy.Count < 20) uy.Add($"Satır {r}: {no} — fiyat okunamadı, atlandı"); continue; }
                var tanim = sut.TryGetValue("tanim", out var tc) ? sayfa.Al(r, tc).Metin : "";
                var birim = sut.TryGetValue("birim", out var bc) ? sayfa.Al(r, bc).Metin : "";
                // The sheet holds TL and the database stores kuruş, so the conversion happens once
                // here before any comparison.
                long ku = Para.Kurus(fiyat.Value);
                if (mevcut.TryGetValue(PozNorm(no), out var var))
                {
                    // An update happens only when the price or the cleaned description changes. A
                    // change in the unit alone leaves the row untouched and uncounted, but when an
                    // update does happen the unit is rewritten too.
                    if (var.BirimFiyatKurus != ku || var.Tanim != Temiz(tanim, 2000)) { var.BirimFiyatKurus = ku; var.Tanim = Temiz(tanim, 2000); var.Birim = Temiz(birim, 30); guncel++; }
                    continue;
                }
                var yeni = Db.Pozlar.Add(new Poz { KaynakId = kaynakId, PozNo = Temiz(no, 60), Tanim = Temiz(tanim, 2000), Birim = Temiz(birim, 30), BirimFiyatKurus = ku }).Entity;
                // The new entity is registered under its normalized key, so a repeat later in the
                // same file, such as "11422" after "11 422", updates this row instead of adding a
                // second one.
                mevcut[PozNorm(no)] = yeni; ekle++;
            }
            k.DosyaAd = Temiz(Path.GetFileName(dosyaAd), 200);
            // The lowercase hex SHA-256 of the raw bytes is stored on the source; OnizleTamamla
            // searches sources by this DosyaSha value to flag a file that was imported before.
            k.DosyaSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(veri)).ToLowerInvariant();
            k.IceAktarim = Simdi;
            // Summary text has the form "+added ~updated atlanan skipped (file)", written together
            // with the action key and source id.
            Db.Kaydet("poz.ice_aktar", "PozKaynak", kaynakId.ToString(), $"{k.Kurum} {k.Yil} {k.Donem}: +{ekle} ~{guncel} atlanan {atla} ({k.DosyaAd})");
        });
        return new PozIceAktarSonuc(ekle, guncel, atla, uy);
    }

    /// <summary>Firmaya özel poz tanımı (kurum/fiyat listesinde olmayan işler için).
    /// Aynı kaynakta aynı poz numarası ikinci kez girilemez.</summary>
    public Poz OzelPozKaydet(Poz p)
    {
        Yaz();
        // The target source must exist, but its license is not checked here, so an item can be
        // added to any source.
        var k = Bul<PozKaynak>(p.KaynakId, "Kaynak");
        if (string.IsNullOrWhiteSpace(p.PozNo)) throw Hata("Poz numarası gerekli (özel pozlarda kendi kodunuz).");
        if (p.BirimFiyatKurus < 0) throw Hata("Birim fiyat negatif olamaz.");
        // The duplicate check compares the raw PozNo exactly and excludes the item being edited by
        // its own Id.
        if (Db.Pozlar.Any(x => x.KaynakId == p.KaynakId && x.PozNo == p.PozNo && x.Id != p.Id))
            throw Hata("Bu kaynakta aynı poz numarası var.");
        // For an existing item KaynakId is not reassigned. BirimFiyatKurus below is taken as
        // already in kuruş, with no TL conversion.
        var t = p.Id == 0 ? Db.Pozlar.Add(new Poz { KaynakId = k.Id }).Entity : Bul<Poz>(p.Id, "Poz");
        t.PozNo = Temiz(p.PozNo, 60);
        t.Tanim = Temiz(p.Tanim, 2000);
        t.Birim = Temiz(p.Birim, 30);
        t.BirimFiyatKurus = p.BirimFiyatKurus;
        t.Aciklama = Temiz(p.Aciklama, 1000);
        Db.SaveChanges();
        return t;
    }

    /// <summary>Poz arama — numara ya da tanım; kaynak/yıl/kurum filtreli (poz numarasına göre sıralı).</summary>
    public List<(Poz Poz, PozKaynak Kaynak)> Ara(string? q, int? kaynakId = null, int? yil = null, string? kurum = null, int adet = 300)
    {
        Gor();
        // All sources are loaded once so each result can be paired with its source in memory
        // without a join.
        var kay = Db.PozKaynaklari.AsNoTracking().ToDictionary(x => x.Id);
        var sorgu = Db.Pozlar.AsNoTracking().AsQueryable();
        if (kaynakId is int ki) sorgu = sorgu.Where(p => p.KaynakId == ki);
        // Year and institution filters are applied to the source list in memory. The matching ids
        // then restrict the item query, which is applied even with no filters, so a kaynakId whose
        // source fails yil or kurum yields nothing.
        var ids = kay.Values.Where(k => (yil is null || k.Yil == yil) && (kurum is null || k.Kurum == kurum))
                            .Select(k => k.Id).ToList();
        sorgu = sorgu.Where(p => ids.Contains(p.KaynakId));
        q = (q ?? "").Trim();
        // The free text matches either the number or the description. It is not normalized, so "11
        // 422" will not find "11422".
        if (q.Length > 0) sorgu = sorgu.Where(p => p.PozNo.Contains(q) || p.Tanim.Contains(q));
        // Sorting and the adet limit run in the database; only the limited rows are paired with
        // their source.
        return sorgu.OrderBy(p => p.PozNo).Take(adet).ToList()
                    .Select(p => (p, kay[p.KaynakId])).ToList();
    }

    /// <summary>İki listenin karşılaştırması: yalnız yenide, yalnız eskide, farklı ve aynı pozlar.</summary>
    public PozKarsilastirma Karsilastir(int eskiKaynakId, int yeniKaynakId)
    {
        Gor();
        // Comparing a list with itself is rejected before any loading.
        if (eskiKaynakId == yeniKaynakId) throw Hata("Karşılaştırmak için iki farklı liste seçin.");
        // Both calls only confirm that the two sources exist; their results are not used.
        Bul<PozKaynak>(eskiKaynakId, "Kaynak"); Bul<PozKaynak>(yeniKaynakId, "Kaynak");
        // Grouping by normalized number keeps the first item of each group, so duplicates within
        // one list collapse into a single entry instead of breaking ToDictionary.
        var eski = Db.Pozlar.AsNoTracking().Where(p => p.KaynakId == eskiKaynakId)
                    .ToList().GroupBy(p => PozNorm(p.PozNo)).ToDictionary(g => g.Key, g => g.First());
        var yeni = Db.Pozlar.AsNoTracking().Where(p => p.KaynakId == yeniKaynakId)
                    .ToList().GroupBy(p => PozNorm(p.PozNo)).ToDictionary(g => g.Key, g => g.First());
        var yeniOnly = new List<Poz>();
        var farkli = new List<PozFark>();
        int ayni = 0;
        // Walking the new list in ordinal key order gives the new-only and changed lists a stable
        // order.
        foreach (var (no, yKal) in yeni.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            if (!eski.TryGetValue(no, out var eKal)) { yeniOnly.Add(yKal); continue; }
            // Description and unit are compared after trimming, so spacing alone does not count as
            // a change. The price is compared exactly.
            if (eKal.BirimFiyatKurus != yKal.BirimFiyatKurus || eKal.Tanim.Trim() != yKal.Tanim.Trim() || eKal.Birim.Trim() != yKal.Birim.Trim())
                farkli.Add(new PozFark(eKal, yKal, eKal.BirimFiyatKurus > 0
                    ? Math.Round((decimal)(yKal.BirimFiyatKurus - eKal.BirimFiyatKurus) / eKal.BirimFiyatKurus * 100m, 2) : null));
            else ayni++;
        }
        // Old-only items are the old keys with no entry in the new list, sorted the same way.
        var eskiOnly = eski.Where(x => !yeni.ContainsKey(x.Key)).OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Value).ToList();
        return new PozKarsilastirma(yeniOnly, eskiOnly, farkli, ayni);
    }

    /// <summary>Merkezden gelen, dağıtım izni olan listeyi kaynağa yazar (kaynak varsa günceller).</summary>
    public (PozKaynak Kaynak, int Eklenen, int Guncellenen) MerkezdenKaydet(MerkezPozListe l, string resmiSayfa)
    {
        Yaz();
        // The license field must be exactly "izin_verildi"; any other value, including different
        // case, is refused.
        if (l.Lisans != "izin_verildi")
            throw Hata("Bu liste merkezden dağıtılamaz (lisans izni yok).");
        if (l.Kalemler.Count == 0) throw Hata("Liste boş.");
        // Assigned inside the Db.Islem callback and read after it returns.
        PozKaynak k = null!;
        int ekle = 0, guncel = 0;
        Db.Islem(() =>
        {
            // Matching on institution, name, year and period makes a repeated central download
            // update the same source instead of creating another one.
            k = Db.PozKaynaklari.FirstOrDefault(x => x.Kurum == l.Kurum && x.Ad == l.Ad && x.Yil == l.Yil && x.Donem == l.Donem)
                ?? Db.PozKaynaklari.Add(new PozKaynak { Kurum = Temiz(l.Kurum, 120), Ad = Temiz(l.Ad, 160), Yil = l.Yil, Donem = Temiz(l.Donem, 40) }).Entity;
            // License, link, import time, file label and note are overwritten even on an existing
            // source.
            k.Lisans = KaynakLisans.Izinli;       // Merkezde "dağıtım serbest" işaretli
            k.Url = Temiz(resmiSayfa, 400);
            k.IceAktarim = Simdi; k.DosyaAd = "MIVODOR Poz Veri Merkezi"; k.Not = "Merkezden alındı (dağıtım izni kayıtlı).";
            // Saving here gives a newly added source its Id before k.Id is used as the foreign key
            // on new items below.
            Db.SaveChanges();
            var mev = Db.Pozlar.Where(p => p.KaynakId == k.Id).ToDictionary(p => PozNorm(p.PozNo));
            foreach (var kl in l.Kalemler)
            {
                // Entries with a blank number or a negative price are skipped silently and not
                // counted. Fiyat is stored as is, so it is treated as kuruş.
                if (string.IsNullOrWhiteSpace(kl.PozNo) || kl.Fiyat < 0) continue;
                if (mev.TryGetValue(PozNorm(kl.PozNo), out var p))
                {
                    // An update happens when the price or the description differs, and the unit is
                    // rewritten with them.
                    if (p.BirimFiyatKurus != kl.Fiyat || p.Tanim != kl.Tanim) { p.BirimFiyatKurus = kl.Fiyat; p.Tanim = Temiz(kl.Tanim, 2000); p.Birim = Temiz(kl.Birim, 30); guncel++; }
                }
                else { mev[PozNorm(kl.PozNo)] = Db.Pozlar.Add(new Poz { KaynakId = k.Id, PozNo = Temiz(kl.PozNo, 60), Tanim = Temiz(kl.Tanim, 2000), Birim = Temiz(kl.Birim, 30), BirimFiyatKurus = kl.Fiyat }).Entity; ekle++; }
            }
            Db.Kaydet("poz.merkez", "PozKaynak", k.Id.ToString(), $"{k.Kurum} {k.Yil} {k.Donem}: +{ekle} ~{guncel} (merkez)");
        });
        return (k, ekle, guncel);
    }

    /// <summary>Aynı poz numarasının yıllar içindeki fiyat geçmişi.</summary>
    public List<(Poz Poz, PozKaynak Kaynak)> Gecmis(string pozNo)
    {
        Gor();
        var no = PozNorm(pozNo);
        var kay = Db.PozKaynaklari.AsNoTracking().ToDictionary(x => x.Id);
        // PozNorm is a C# method, so every item is loaded with ToList and the number match runs in
        // memory. Rows are ordered by the source year and then by period text, both descending.
        return Db.Pozlar.AsNoTracking().ToList().Where(p => PozNorm(p.PozNo) == no)
                 .Select(p => (p, kay[p.KaynakId]))
                 .OrderByDescending(x => x.Item2.Yil).ThenByDescending(x => x.Item2.Donem).ToList();
    }

    // ---- Dosya içe aktarımı: önizleme ve kayıt --------

    /// <summary>Dosyayı önizler (kaydetmez).</summary>
    public PozOkuma Onizle(byte[] veri, string dosyaAd)
    {
        // Preview also requires the write permission, because it is the first step of an import.
        Yaz();
        // The reader parses the file into a PozOkuma without touching the database; OnizleTamamla
        // then only adds the earlier-import notice.
        var o = PozDosyaOkuyucu.Oku(veri, dosyaAd);
        return OnizleTamamla(o);
    }

    /// <summary>Dosya daha önce aktarılmışsa önizlemenin uyarı listesinin başına
    /// “Bu dosya daha önce aktarılmış” bilgisini ekler.</summary>
    public PozOkuma OnizleTamamla(PozOkuma o)
    {
        Yaz();
        // The lookup is by file hash only, so the same bytes under another file name are still
        // recognized. If several sources carry the hash, the first one found is reported.
        var onceki = Db.PozKaynaklari.AsNoTracking().FirstOrDefault(k => k.DosyaSha == o.Sha);
        if (onceki != null)
            o.Uyarilar.Insert(0, new PozDosyaUyari(PozUyariSeviyesi.Bilgi, 0, "",
                $"Bu dosya daha önce \"{onceki.Kurum} · {onceki.Ad} ({onceki.Yil}{(onceki.Donem != "" ? " " + onceki.Donem : "")})\" kaynağına aktarılmış. Yeniden aktarmak kayıtları günceller, kopya oluşturmaz."));
        return o;
    }

    /// <summary>Önizlenen dosyayı seçilen ya da yeni oluşturulan kaynağa yazar;
    /// yalnız alınabilir satırlar yazılır, denetim notları kaynağa kaydedilir.</summary>
    public PozIceAktarSonuc IceAktar(PozOkuma o, PozKaynak hedef)
    {
        Yaz();
        // A preview with no takeable rows is rejected before any source is created.
        if (o.Alinacak == 0) throw Hata("Dosyada alınabilecek poz yok.");

        PozKaynak k = null!;
        int ekle = 0, guncel = 0;
        Db.Islem(() =>
        {
            // With an existing Id the source is used as stored; none of the name, link or note
            // fields from hedef are applied.
            if (hedef.Id > 0) k = Bul<PozKaynak>(hedef.Id, "Kaynak");
            else
            {
                if (string.IsNullOrWhiteSpace(hedef.Kurum) || string.IsNullOrWhiteSpace(hedef.Ad))
                    throw Hata("Kurum ve liste adını yazın (ör. ÇŞB — Yüksek Fen Kurulu · 2026 inşaat birim fiyatları).");
                if (hedef.Yil is < 1990 or > 2100) throw Hata("Yıl geçersiz.");
                // Values are cleaned before the lookup, so repeating an import under the same name
                // finds the source created earlier.
                var kurum = Temiz(hedef.Kurum, 120); var ad = Temiz(hedef.Ad, 160); var donem = Temiz(hedef.Donem, 40);
                k = Db.PozKaynaklari.FirstOrDefault(x => x.Kurum == kurum && x.Ad == ad && x.Yil == hedef.Yil && x.Donem == donem)
                    ?? Db.PozKaynaklari.Add(new PozKaynak { Kurum = kurum, Ad = ad, Yil = hedef.Yil, Donem = donem,
                           Lisans = hedef.Lisans == KaynakLisans.Ozel ? KaynakLisans.Ozel : KaynakLisans.Belirsiz }).Entity;
                // A blank link, validity or note in hedef leaves the stored value in place instead
                // of clearing it.
                if (hedef.Url != "")
                {
                    if (!Uri.TryCreate(hedef.Url, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http"))
                        throw Hata("Kaynak bağlantısı http(s) adresi olmalı.");
                    k.Url = Temiz(hedef.Url, 400);
                }
                if (hedef.Gecerlilik != null) k.Gecerlilik = hedef.Gecerlilik;
                if (hedef.Not != "") k.Not = Temiz(hedef.Not, 1000);
                // Saving gives a new source its Id before it is used on the items and notes below.
                Db.SaveChanges();
            }
            var mev = Db.Pozlar.Where(p => p.KaynakId == k.Id).ToDictionary(p => PozNorm(p.PozNo));
            foreach (var s in o.Satirlar.Where(x => x.Alinir))
            {
                // Fiyat is dereferenced with "!" and used directly as kuruş, which relies on rows
                // marked Alinir carrying a price from the reader.
                var tanim = Temiz(s.Tanim, 2000); var birim = Temiz(s.Birim, 30); var fiyat = s.Fiyat!.Value;
                if (mev.TryGetValue(PozNorm(s.PozNo), out var p))
                {
                    // Here the unit also counts as a change, so a unit-only difference updates the
                    // row and increments guncel.
                    if (p.BirimFiyatKurus != fiyat || p.Tanim != tanim || p.Birim != birim) { p.BirimFiyatKurus = fiyat; p.Tanim = tanim; p.Birim = birim; guncel++; }
                }
                else { mev[PozNorm(s.PozNo)] = Db.Pozlar.Add(new Poz { KaynakId = k.Id, PozNo = Temiz(s.PozNo, 60), Tanim = tanim, Birim = birim, BirimFiyatKurus = fiyat }).Entity; ekle++; }
            }
            // Denetim notları kaynağa özel: yeniden aktarımda eskileri silinip yenileri yazılır.
            Db.PozDenetimNotlari.RemoveRange(Db.PozDenetimNotlari.Where(x => x.KaynakId == k.Id));
            // Only takeable rows that carry notes get a note record; the text is cut to 500
            // characters.
            foreach (var s in o.Satirlar.Where(x => x.Alinir && x.Notlar.Count > 0))
                Db.PozDenetimNotlari.Add(new PozDenetimNotu { KaynakId = k.Id, PozNo = Temiz(s.PozNo, 60), Metin = Temiz(s.NotMetni, 500) });
            // The file name and hash are recorded on the source, so a later preview of the same
            // bytes gets the earlier-import notice.
            k.DosyaAd = Temiz(Path.GetFileName(o.DosyaAd), 200);
            k.DosyaSha = o.Sha; k.IceAktarim = Simdi;
            // The stored summary keeps the first 60 non-Bilgi warnings, one per line as "PozNo:
            // text" or just the text when the number is empty, and is later cut to 4000
            // characters.
            var ozet = string.Join("\n", o.Uyarilar.Where(x => x.Seviye != PozUyariSeviyesi.Bilgi).Take(60)
                .Select(x => (x.PozNo != "" ? x.PozNo + ": " : "") + x.Metin));
            // One history row per import. Rows not taken are counted as Atlanan, and warnings and
            // errors are added together into UyariSayisi.
            Db.PozIceAktarimlari.Add(new PozIceAktarim
            {
                KaynakId = k.Id, Zaman = Simdi, DosyaAd = k.DosyaAd, DosyaSha = o.Sha, Bicim = o.Bicim,
                Okunan = o.Satirlar.Count, Eklenen = ekle, Guncellenen = guncel, Atlanan = o.Alinmayan,
                UyariSayisi = o.UyariSayisi + o.HataSayisi, Ozet = Temiz(ozet, 4000),
                Kullanici = O.Kullanici.AdSoyad
            });
            Db.Kaydet("poz.ice_aktar", "PozKaynak", k.Id.ToString(), $"{k.Kurum} {k.Yil} {k.Donem}: +{ekle} ~{guncel} alınmayan {o.Alinmayan} ({k.DosyaAd}, {o.Bicim})");
        });
        // The returned warnings use the same format as the stored summary but stop at 20; Kaynak
        // is set so the caller learns which source was used or created.
        return new PozIceAktarSonuc(ekle, guncel, o.Alinmayan, o.Uyarilar.Where(x => x.Seviye != PozUyariSeviyesi.Bilgi).Take(20).Select(x => (x.PozNo != "" ? x.PozNo + ": " : "") + x.Metin).ToList()) { Kaynak = k };
    }

    /// <summary>Yayın kataloğunda bu firma sunucusunun daha önce görmediği resmî listeleri bulur ve bildirim bırakır.
    /// İlk çalışmada tüm mevcut yayınlar “görüldü” sayılır, yalnız özet bildirim bırakılır ve boş liste döner;
    /// sonrasında en çok 20 yeni yayın için ayrı bildirim düşer.</summary>
    public List<MerkezPozYayin> YeniYayinlar(MerkezPozKatalog k)
    {
        Gor();
        // Seen publication ids are stored as one comma-separated setting; empty pieces are
        // dropped.
        var gorulen = new HashSet<string>(Db.AyarAl("poz_yayin_gorulen", "").Split(',', StringSplitOptions.RemoveEmptyEntries));
        // "First run" means the setting row does not exist at all. An existing empty value is not
        // a first run.
        bool ilk = !Db.Ayarlar.Any(a => a.Anahtar == "poz_yayin_gorulen");
        var yeni = k.Yayinlar.Where(y => !gorulen.Contains(y.Id.ToString())).ToList();
        // With nothing new, the method returns before writing, so a first run with an empty
        // catalog leaves the setting absent and stays a first run.
        if (yeni.Count == 0) return yeni;
        Db.Islem(() =>
        {
            // On the first run a single summary notice gives the size of the whole catalog instead
            // of one notice per publication.
            if (ilk)
                Bildir("poz_yayin:ilk", "bilgi", "Resmî poz listeleri",
                    $"{k.Yayinlar.Count} resmî birim fiyat / rayiç listesi bağlantısı bulundu. İhale › Poz kütüphanesi › \"Güncel listeyi bul\" ekranından resmî siteden indirip içe aktarabilirsiniz.");
            else
                foreach (var y in yeni.Take(20))
                    Bildir("poz_yayin:" + y.Id, "bilgi", "Yeni resmî liste: " + (y.Kurum != "" ? y.Kurum : "resmî kurum"),
                        y.Baslik + (y.Yil is null ? "" : $" ({y.Yil}{(y.Donem != "" ? " " + y.Donem : "")})") + ". Poz kütüphanesi › \"Güncel listeyi bul\".");
            // Old and new ids are joined, duplicates removed, and only the last 2000 kept, which
            // bounds the size of the setting.
            Db.AyarYaz("poz_yayin_gorulen", string.Join(",", gorulen.Concat(yeni.Select(y => y.Id.ToString())).Distinct().TakeLast(2000)));
        });
        // The first run returns an empty list even though it marked the catalog as seen.
        return ilk ? new List<MerkezPozYayin>() : yeni;
    }

    /// <summary>İçe aktarım geçmişi (son 200). kaynakId verilirse o listenin.</summary>
    public List<PozIceAktarim> IceAktarimlar(int? kaynakId = null)
    {
        Gor();
        // Without kaynakId every source is included. Newest rows come first by Id, up to 200.
        return Db.PozIceAktarimlari.AsNoTracking().Where(x => kaynakId == null || x.KaynakId == kaynakId)
                 .OrderByDescending(x => x.Id).Take(200).ToList();
    }

    /// <summary>Tüm kaynaklardaki poz denetim notları:
    /// anahtar = kaynak + normalize poz no, değer = not metni.</summary>
    public Dictionary<(int KaynakId, string Poz), string> DenetimNotlari()
    {
        Gor();
        // Notes are grouped in memory by source and normalized number; when several notes share a
        // key, the first one's text is used.
        return Db.PozDenetimNotlari.AsNoTracking().ToList()
            .GroupBy(x => (x.KaynakId, Poz: PozNorm(x.PozNo)))
            .ToDictionary(g => g.Key, g => g.First().Metin);
    }

    /// <summary>
    /// Distinct institution names across all sources, sorted for use as filter options.
    /// </summary>
    public List<string> Kurumlar() { Gor(); return Db.PozKaynaklari.AsNoTracking().Select(x => x.Kurum).Distinct().OrderBy(x => x).ToList(); }
    /// <summary>
    /// Distinct source years, newest first.
    /// </summary>
    public List<int> Yillar() { Gor(); return Db.PozKaynaklari.AsNoTracking().Select(x => x.Yil).Distinct().OrderByDescending(x => x).ToList(); }
    /// <summary>
    /// Item count per source id; a source with no items has no key in the result.
    /// </summary>
    public Dictionary<int, int> PozSayilari()
    {
        Gor();
        // Counting is grouped in the database, so only one pair per source comes back.
        return Db.Pozlar.AsNoTracking().GroupBy(p => p.KaynakId).Select(g => new { g.Key, N = g.Count() })
                 .ToDictionary(x => x.Key, x => x.N);
    }

    /// <summary>Toplu seçim için poz arama: (sonuç, filtreye uyan TOPLAM poz sayısı).
    /// PozNo+Tanim bellekte süzülür (her kelime geçmeli), sonra en fazla adet poz açılır.</summary>
    public (List<(Poz Poz, PozKaynak Kaynak)> Pozlar, int Toplam) AraToplam(string? q, int? kaynakId = null,
        int? yil = null, string? kurum = null, int adet = 1000)
    {
        Gor();
        // Turkish casing makes "I" lower to "ı" and "İ" to "i", so query and text are lowered the
        // same way.
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var kay = Db.PozKaynaklari.AsNoTracking().ToDictionary(x => x.Id);
        // Unlike Ara, an empty institution string here also means no filter.
        var ids = kay.Values.Where(k => (kaynakId == null || k.Id == kaynakId)
                                        && (yil == null || k.Yil == yil)
                                        && (string.IsNullOrEmpty(kurum) || k.Kurum == kurum))
                            .Select(k => k.Id).ToList();
        var sorgu = Db.Pozlar.AsNoTracking().Where(p => ids.Contains(p.KaynakId));
        // The query is split on spaces into lowered words; a query made only of spaces gives no
        // words and returns everything.
        var kelimeler = (q ?? "").ToLower(tr).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only Id, number and description are loaded for every candidate, so the filtering is
        // cheap before full rows are opened.
        var tumu = sorgu.Select(p => new { p.Id, p.PozNo, p.Tanim }).ToList();
        var hepsi = (kelimeler.Length == 0 ? tumu : tumu
            .Where(p =>
            {
                // Number and description are joined, so words may hit either part. Example: "beton
                // c25" matches "C25/30 hazır beton" because both words appear in the lowered text.
                var hayat = (p.PozNo + " " + p.Tanim).ToLower(tr);
                return kelimeler.All(hayat.Contains);
            }).ToList())
            .OrderBy(p => p.PozNo, StringComparer.Ordinal).ToList();
        // Only the first adet ids are opened; the total below still counts every match.
        var sec = hepsi.Take(adet).Select(p => p.Id).ToList();
        // Full rows are reloaded for the selected ids and sorted again, with source year
        // descending as the tie-break when the same number appears in several lists.
        var acik = Db.Pozlar.AsNoTracking().Where(p => sec.Contains(p.Id)).ToList()
                     .OrderBy(p => p.PozNo, StringComparer.Ordinal).ThenByDescending(p => kay[p.KaynakId].Yil)
                     .Select(p => (p, kay[p.KaynakId])).ToList();
        return (acik, hepsi.Count);
    }

    /// <summary>Firmaya özel poz kaynağı (yoksa bir kez oluşturulur).</summary>
    public PozKaynak OzelKaynak()
    {
        Yaz();
        // The company's own source is recognized by the Ozel license together with the fixed
        // institution name.
        var k = Db.PozKaynaklari.FirstOrDefault(x => x.Lisans == KaynakLisans.Ozel && x.Kurum == "Firmaya özel");
        if (k != null) return k;
        // Created once, with the current year and the Ozel license.
        k = Db.PozKaynaklari.Add(new PozKaynak { Kurum = "Firmaya özel", Ad = "Özel pozlar", Yil = Bugun.Year,
            Lisans = KaynakLisans.Ozel, IceAktarim = Simdi, Not = "Firmanın kendi tanımladığı pozlar." }).Entity;
        Db.SaveChanges();
        return k;
    }

    /// <summary>Poz sil — yalnız özel kaynaklarda ve ihalede/keşifte kullanılmıyorsa.</summary>
    public void OzelPozSil(int pozId)
    {
        Yaz();
        var p = Bul<Poz>(pozId, "Poz");
        var k = Bul<PozKaynak>(p.KaynakId, "Kaynak");
        // Items of imported lists are removed only together with their source through KaynakSil.
        if (k.Lisans != KaynakLisans.Ozel)
            throw Hata("Yalnız firmaya özel pozlar silinebilir; içe aktarılan listeler kaynağıyla birlikte yönetilir.");
        // Deletion is blocked while a tender item refers to the item through ReferansPozId or an
        // estimated-cost row refers to it through PozId.
        if (Db.IhaleKalemleri.Any(x => x.ReferansPozId == pozId) || Db.YaklasikMaliyetler.Any(x => x.PozId == pozId))
            throw Hata("Bu poz bir ihale / keşifte kullanılıyor; silinemez.");
        Db.Pozlar.Remove(p);
        Db.SaveChanges();
    }

    /// <summary>Liste sil — yalnız pozları hiçbir ihale/keşifte kullanılmıyorsa.</summary>
    public void KaynakSil(int kaynakId)
    {
        Yaz();
        var k = Bul<PozKaynak>(kaynakId, "Kaynak");
        // Item ids of the source are needed to check references before anything is deleted.
        var ids = Db.Pozlar.Where(p => p.KaynakId == kaynakId).Select(p => p.Id).ToList();
        if (Db.IhaleKalemleri.Any(x => x.ReferansPozId != null && ids.Contains(x.ReferansPozId.Value))
            || Db.YaklasikMaliyetler.Any(x => x.PozId != null && ids.Contains(x.PozId.Value)))
            throw Hata("Bu listedeki pozlar bir ihale / keşifte kullanılıyor; silinemez. Eski yılların listeleri geçmiş işlerin kaydıdır.");
        // Items, audit notes and the source are removed together; import history rows for the
        // source are not touched here.
        Db.Islem(() =>
        {
            Db.Pozlar.RemoveRange(Db.Pozlar.Where(p => p.KaynakId == kaynakId));
            Db.PozDenetimNotlari.RemoveRange(Db.PozDenetimNotlari.Where(x => x.KaynakId == kaynakId));
            Db.PozKaynaklari.Remove(k);
            Db.Kaydet("poz.kaynak_sil", "PozKaynak", kaynakId.ToString(), $"{k.Kurum} {k.Ad} {k.Yil} {k.Donem}: {ids.Count} poz");
        });
    }

    /// <summary>İhalenin poz numarası olan kalemlerini seçili kaynaktaki pozlarla eşleştirir
    /// ve referans fiyatı yazar; eşleşmeyen kalemler ayrı döner.</summary>
    public EslesmeSonuc KalemleriEslestir(int ihaleId, int kaynakId)
    {
        // Writes onto tender items, so it uses the tender write permission rather than the list
        // permission.
        O.Yaz("ihale", "ihale.yaz");
        // The source id is not validated; an unknown id gives an empty dictionary, so every item
        // ends up unmatched.
        var pozlar = Db.Pozlar.AsNoTracking().Where(p => p.KaynakId == kaynakId)
                        .ToList().GroupBy(p => PozNorm(p.PozNo)).ToDictionary(g => g.Key, g => g.First());
        int esl = 0;
        var yok = new List<IhaleKalem>();
        Db.Islem(() =>
        {
            // Header rows (Durum Baslik) carry no price and are left out.
            foreach (var k in Db.IhaleKalemleri.Where(k => k.IhaleId == ihaleId && k.Durum != KalemDurumu.Baslik).ToList())
            {
                // Items with an empty number go straight to the unmatched list. Unmatched items
                // keep any earlier reference values, since nothing is cleared.
                if (k.PozNo != "" && pozlar.TryGetValue(PozNorm(k.PozNo), out var p))
                { k.ReferansKurus = p.BirimFiyatKurus; k.ReferansPozId = p.Id; esl++; }
                else yok.Add(k);
            }
        });
        return new EslesmeSonuc(esl, yok);
    }

    /// <summary>Tek kalem — poz numarası farklı yazıldıysa elle bağla (kalemin PozNo'su boşsa doldurulur).</summary>
    public void KalemPozBagla(int kalemId, int pozId)
    {
        O.Yaz("ihale", "ihale.yaz");
        var k = Bul<IhaleKalem>(kalemId, "Kalem");
        var p = Bul<Poz>(pozId, "Poz");
        // The item may come from any source. The number is copied only when the tender item has
        // none, so an existing differing number stays.
        k.ReferansKurus = p.BirimFiyatKurus;
        k.ReferansPozId = p.Id;
        if (k.PozNo == "") k.PozNo = p.PozNo;
        Db.SaveChanges();
    }

    /// <summary>Yaklaşık maliyeti poz fiyatıyla doldurur; elle girilmiş satıra dokunmaz.
    /// Doldurulan satır sayısını döndürür.</summary>
    public int YaklasikMaliyetDoldur(int ihaleId, int kaynakId)
    {
        O.Yaz("ihale", "ihale.fiyat");
        // The source is loaded for the label written on each filled row.
        var kay = Bul<PozKaynak>(kaynakId, "Kaynak");
        var pozlar = Db.Pozlar.AsNoTracking().Where(p => p.KaynakId == kaynakId)
                       .ToList().GroupBy(p => PozNorm(p.PozNo)).ToDictionary(g => g.Key, g => g.First());
        int dolan = 0;
        Db.Islem(() =>
        {
            // Elle girilmiş satırlar olduğu gibi bırakılır.
            var mevcut = Db.YaklasikMaliyetler.Where(y => y.IhaleId == ihaleId).ToDictionary(y => y.KalemId);
            foreach (var k in Db.IhaleKalemleri.AsNoTracking()
                                .Where(k => k.IhaleId == ihaleId && k.Durum != KalemDurumu.Baslik).ToList())
            {
                // Rows marked "elle" by YaklasikMaliyetYaz are never overwritten by the list
                // price.
                if (mevcut.TryGetValue(k.Id, out var elle) && elle.Kaynak == "elle") continue;
                if (pozlar.TryGetValue(PozNorm(k.PozNo), out var p))
                {
                    // An existing non-manual row is reused; otherwise a new row is added. Items
                    // with no matching item keep whatever row they had.
                    elle ??= Db.YaklasikMaliyetler.Add(new YaklasikMaliyet { IhaleId = ihaleId, KalemId = k.Id }).Entity;
                    elle.BirimFiyatKurus = p.BirimFiyatKurus;
                    elle.PozId = p.Id;
                    // The label is institution, year and optional period, then "/" and the item
                    // number as written in the list.
                    elle.Kaynak = $"{kay.Kurum} {kay.Yil}{(kay.Donem != "" ? " " + kay.Donem : "")} / {p.PozNo}";
                    dolan++;
                }
            }
        });
        return dolan;
    }

    /// <summary>Elle birim fiyat yazma (poz bulunamadıysa veya farklı bir rayiç kullanılacaksa).</summary>
    public void YaklasikMaliyetYaz(int ihaleId, int kalemId, long kurus)
    {
        O.Yaz("ihale", "ihale.fiyat");
        // Zero is allowed; only negative prices are refused.
        if (kurus < 0) throw Hata("Birim fiyat negatif olamaz.");
        var y = Db.YaklasikMaliyetler.FirstOrDefault(x => x.IhaleId == ihaleId && x.KalemId == kalemId)
                ?? Db.YaklasikMaliyetler.Add(new YaklasikMaliyet { IhaleId = ihaleId, KalemId = kalemId }).Entity;
        y.BirimFiyatKurus = kurus;
        // PozId is cleared and Kaynak set to "elle" so that YaklasikMaliyetDoldur skips this row
        // from now on.
        y.PozId = null;
        y.Kaynak = "elle";
        Db.SaveChanges();
    }

    /// <summary>Yaklaşık maliyet satırları (kalem, fiyat kaydı, tutar), toplam tutar ve fiyatı boş kalem sayısı.</summary>
    public (List<(IhaleKalem Kalem, YaklasikMaliyet? Ym, long? Tutar)> Satirlar, long Toplam, int Bos) YmSatirlari(int ihaleId)
    {
        // Viewing needs the tender price permission, not the list one.
        O.Gor("ihale", "ihale.fiyat");
        var ym = Db.YaklasikMaliyetler.AsNoTracking().Where(x => x.IhaleId == ihaleId).ToDictionary(x => x.KalemId);
        var liste = Db.IhaleKalemleri.AsNoTracking()
            .Where(k => k.IhaleId == ihaleId && k.Durum != KalemDurumu.Baslik).OrderBy(k => k.Sira).ToList()
            .Select(k => { var y = ym.GetValueOrDefault(k.Id); return (k, y, y == null ? (long?)null : IhaleHesap.Tutar(k.Miktar, y.BirimFiyatKurus)); })
            .ToList();
        // The total adds only priced items, and Bos counts items without a cost row; a row with
        // price 0 still counts as priced.
        return (liste, liste.Sum(x => x.Item3 ?? 0), liste.Count(x => x.Item3 == null));
    }
}
