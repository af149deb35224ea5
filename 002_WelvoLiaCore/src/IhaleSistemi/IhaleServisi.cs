/*
 * Manages tenders from first record to exported bid: uploaded spreadsheets are stored in hashed
 * chunks, their bid schedule is read into tender items, and per-scenario bid and cost prices are
 * entered, bulk-adjusted with undo, totalled, checked and written back into the original workbook.
 * Data flows DosyaYukle → DosyaBaytlari → Onizle → IceAktar → TeklifYaz/MaliyetYaz/TopluOran →
 * Satirlar/Ozet/Kontrol → DisaAktar. Every public method starts with one of the permission guards
 * on O. The wizard step SihirbazAdim is raised along this path: at least 2 on save, 3 on upload, 4
 * on import and 8 on export.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

public sealed class IhaleServisi : ServisTemeli
{
    /// <summary>
    /// Chunk size in bytes (512 KiB); a 1,200,000-byte file becomes 3 chunks, the last holding
    /// 151,424 bytes.
    /// </summary>
    private const int ParcaBoyu = 524288;

    public IhaleServisi(FirmaDb db, Oturum o) : base(db, o) { }
    /// <summary>
    /// Guards for the "ihale" module: viewing, writing, viewing prices and writing prices; price
    /// writes and price views are separate rights from plain item access.
    /// </summary>
    private void Gor() => O.Gor("ihale", "ihale.gor");
    private void Yaz() => O.Yaz("ihale", "ihale.yaz");
    private void FiyatGor() => O.Gor("ihale", "ihale.fiyat");
    private void FiyatYazYetki() => O.Yaz("ihale", "ihale.fiyat");
    /// <summary>Fiyat alanlari gizlenecekse (gormeye yetkisiz) false.</summary>
    public bool FiyatGorebilir => O.ModulAcik("ihale") && O.Var("ihale.fiyat");

    // ── İhale + dosya ──
    public List<Ihale> Liste() { Gor(); return Db.Ihaleler.AsNoTracking().OrderByDescending(x => x.Id).ToList(); }
    public Ihale Getir(int id) { Gor(); return Bul<Ihale>(id, "İhale"); }

    public Ihale Kaydet(Ihale i)
    {
        Yaz();
        // Validated before the transaction so an empty name never creates a row or consumes a
        // sequence number.
        if (string.IsNullOrWhiteSpace(i.Ad)) throw Hata("İhale adını (işin adı) yazın.");
        return Db.Islem(() =>
        {
            // Id 0 means a new tender, which gets the next "İH" sequence number and a creation
            // time; any other Id must already exist.
            var varolan = i.Id == 0 ? Db.Ihaleler.Add(new Ihale { No = Db.SiradakiNo("İH"), Olusturma = Simdi }).Entity : Bul<Ihale>(i.Id, "İhale");
            varolan.Ad = Temiz(i.Ad, 400);
            varolan.Ikn = Temiz(i.Ikn, 40);
            varolan.Idare = Temiz(i.Idare, 300);
            varolan.IhaleTarihi = i.IhaleTarihi;
            varolan.IlanTarihi = i.IlanTarihi;
            varolan.TeklifTuru = i.TeklifTuru;
            varolan.Durum = i.Durum;
            varolan.Aciklama = Temiz(i.Aciklama, 2000);
            // Kept within -100..1000, so a rate of 1500 is stored as 1000.
            varolan.VarsayilanKarOrani = Math.Clamp(i.VarsayilanKarOrani, -100, 1000);
            varolan.SihirbazAdim = Math.Max(varolan.SihirbazAdim, 2);
            // Saving here gives a new tender its Id, which the default scenario below needs as its
            // foreign key.
            Db.SaveChanges();
            // Only the first save adds the main "Senaryo A", seeded with the default profit rate;
            // later saves leave scenarios and their rates alone.
            if (!Db.Senaryolar.Any(s => s.IhaleId == varolan.Id))
                Db.Senaryolar.Add(new IhaleSenaryo { IhaleId = varolan.Id, Ad = "Senaryo A", Asil = true, KarOrani = varolan.VarsayilanKarOrani, Olusturma = Simdi });
            return varolan;
        });
    }

    public void AdimYaz(int ihaleId, int adim)
    {
        Yaz();
        var ih = Bul<Ihale>(ihaleId, "İhale");
        // The step only moves forward: with the current step 5, a request for 3 is ignored and a
        // request for 12 is clamped to 8.
        if (adim > ih.SihirbazAdim) { ih.SihirbazAdim = Math.Clamp(adim, 1, 8); Db.SaveChanges(); }
    }

    /// <summary>Dosyayi parcalara ayirip saklar.</summary>
    public IhaleDosya DosyaYukle(int ihaleId, string ad, byte[] veri)
    {
        Yaz();
        // The tender must exist before the workbook is parsed or anything is stored.
        Bul<Ihale>(ihaleId, "İhale");
        // The lowercased extension both selects the workbook reader and is stored for later opens
        // and the export file name.
        var uz = Path.GetExtension(ad).ToLowerInvariant();
        // Acilamiyorsa "aktardik ama bakamiyorum" olur; kaydi bastan reddet.
        using (var dogrulama = ExcelKitap.Ac(veri, uz)) if (dogrulama.Sayfalar.Count == 0) throw Hata("Dosyada çalışma sayfası yok.");
        return Db.Islem(() =>
        {
            // Saved once first so that chunk rows can reference the file's generated Id.
            var dosya = Db.IhaleDosyalari.Add(new IhaleDosya
            {
                IhaleId = ihaleId, Ad = Temiz(Path.GetFileName(ad), 200), Uzanti = uz, Boyut = veri.Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(veri)).ToLowerInvariant(), Yukleme = Simdi,
            }).Entity;
            Db.SaveChanges();
            int sira = 0;
            // Slices the array into consecutive ranges; the last slice is shorter, and a
            // zero-length array produces no chunks.
            for (int konum = 0; konum < veri.Length; konum += ParcaBoyu)
            {
                Db.DosyaParcalari.Add(new DosyaParca
                {
                    DosyaId = dosya.Id, Sira = sira,
                    Veri = veri[konum..Math.Min(veri.Length, konum + ParcaBoyu)],
                });
                sira++;
            }
            // The stored chunk count is what readers compare against to detect a file whose chunks
            // have not all arrived.
            dosya.ParcaSayisi = sira;
            Db.SaveChanges();
            var ih = Bul<Ihale>(ihaleId, "İhale");
            if (ih.SihirbazAdim < 3) ih.SihirbazAdim = 3;
            return dosya;
        });
    }

    public List<IhaleDosya> Dosyalar(int ihaleId) { Gor(); return Db.IhaleDosyalari.AsNoTracking().Where(x => x.IhaleId == ihaleId).OrderByDescending(x => x.Id).ToList(); }

    /// <summary>Parcalari sirayla birlestirir; butunluk dogrulanir.</summary>
    public byte[] DosyaBaytlari(int dosyaId)
    {
        Gor();
        var dosya = Db.IhaleDosyalari.AsNoTracking().FirstOrDefault(x => x.Id == dosyaId) ?? throw Hata("Dosya bulunamadı.");
        var parcalar = Db.DosyaParcalari.AsNoTracking().Where(x => x.DosyaId == dosyaId).OrderBy(x => x.Sira).ToList();
        // A chunk count different from the recorded one is reported as incomplete synchronisation
        // rather than joined into a partial file.
        if (parcalar.Count != dosya.ParcaSayisi)
            throw Hata("Dosyanın bütün parçaları bu bilgisayarda yok (eşitleme sürüyor olabilir). Biraz sonra tekrar deneyin.");
        // Chunks are concatenated in Sira order, the order they were cut in.
        var bayt = parcalar.SelectMany(x => x.Veri).ToArray();
        if (Convert.ToHexString(SHA256.HashData(bayt)).ToLowerInvariant() != dosya.Sha256)
            throw Hata("Dosya bütünlüğü doğrulanamadı (SHA-256 eşleşmiyor).");
        return bayt;
    }

    /// <summary>
    /// Sheet, header row and column mapping are each optional; when all three are supplied the
    /// schedule is read as given, otherwise detection fills in only the missing ones.
    /// </summary>
    public CetvelOnizleme Onizle(int dosyaId, string? sayfa = null, int? baslik = null, SutunEslesme? eslesme = null)
    {
        Gor();
        var dosya = Db.IhaleDosyalari.AsNoTracking().First(x => x.Id == dosyaId);
        using var kitap = ExcelKitap.Ac(DosyaBaytlari(dosyaId), dosya.Uzanti);
        // A named sheet must exist in the workbook; no name means the sheet is detected.
        IExcelSayfa? belirlenen = sayfa is null
            ? null : kitap.Sayfalar.FirstOrDefault(x => x.Ad == sayfa) ?? throw Hata($"\"{sayfa}\" sayfası yok.");
        IExcelSayfa? hedef = belirlenen;
        if (hedef is null || baslik is null || eslesme is null)
        {
            IExcelSayfa? bulunan;
            int bulunanBaslik;
            SutunEslesme bulunanEslesme;
            // With a known sheet only its header is searched; without one the whole workbook is
            // scanned for the schedule sheet.
            if (belirlenen is not null)
            {
                // Sayfa zaten elimizde; kitaptaki tarayıcıyı yeniden çalıştırmaya gerek yok.
                bulunan = belirlenen;
                (bulunanBaslik, bulunanEslesme, _) = TeklifCetveli.BaslikBul(belirlenen);
            }
            else
            {
                (bulunan, bulunanBaslik, bulunanEslesme) = TeklifCetveli.Tani(kitap);
            }
            // Header row 0 means detection found nothing, so the user is asked to choose by hand.
            if (bulunan is null || bulunanBaslik == 0)
                throw Hata("Dosyada teklif cetveli başlığı tanınamadı. Sayfayı, başlık satırını ve sütunları elle seçin.");
            hedef = bulunan;
            // Caller values win over detected ones: given header row 5 but no mapping, row 5 is
            // kept and only the mapping comes from detection.
            baslik ??= bulunanBaslik;
            eslesme ??= bulunanEslesme;
        }
        return TeklifCetveli.Oku(hedef, baslik.Value, eslesme);
    }

    public List<string> Sayfalar(int dosyaId)
    {
        Gor();
        var dosya = Db.IhaleDosyalari.AsNoTracking().First(x => x.Id == dosyaId);
        // Opens through DosyaBaytlari, so listing sheet names also runs the chunk-count and hash
        // checks.
        using var kitap = ExcelKitap.Ac(DosyaBaytlari(dosyaId), dosya.Uzanti);
        return kitap.Sayfalar.Select(x => x.Ad).ToList();
    }

    /// <summary>Teklif cetvelini ihale kalemlerine aktarır; kalemlerin kaynak hücre adresleri saklanır.</summary>
    public int IceAktar(int dosyaId, string sayfa, int baslik, SutunEslesme eslesme, bool yenidenOnay = false)
    {
        Yaz();
        // The preview is built with the caller's exact sheet, header and mapping before the
        // transaction, so an empty result fails without touching existing items.
        var on = Onizle(dosyaId, sayfa, baslik, eslesme);
        if (on.KalemSayisi == 0) throw Hata("Aktarılacak iş kalemi yok.");
        return Db.Islem(() =>
        {
            var dosya = Bul<IhaleDosya>(dosyaId, "Dosya");
            // Yeniden içe aktarma eski kalemleri ve fiyatlarını kaldırır; onay olmadan silinmez.
            var eskiler = Db.IhaleKalemleri.Where(x => x.IhaleId == dosya.IhaleId).ToList();
            // Existing items are removed only with confirmation; without it the message reports,
            // for example, "Bu ihalede 40 kalem var ve 12 kaleme fiyat girilmiş".
            if (eskiler.Count > 0)
            {
                var ids = eskiler.Select(x => x.Id).ToList();
                var fiyatliKalem = Db.SenaryoFiyatlari.Count(f => ids.Contains(f.KalemId) && f.TeklifKurus != null);
                if (!yenidenOnay)
                    throw Hata($"Bu ihalede {eskiler.Count} kalem var" + (fiyatliKalem > 0 ? $" ve {fiyatliKalem} kaleme fiyat girilmiş" : "") + ". Yeniden içe aktarma eski kalemleri ve fiyatlarını kaldırır; onaylayarak tekrar deneyin.");
                // Scenario prices and approximate costs of the old items are removed together with
                // the items, so no price row is left pointing at a deleted item.
                Db.SenaryoFiyatlari.RemoveRange(Db.SenaryoFiyatlari.Where(f => ids.Contains(f.KalemId)));
                Db.YaklasikMaliyetler.RemoveRange(Db.YaklasikMaliyetler.Where(f => ids.Contains(f.KalemId)));
                // Metraj satırları kalır; yalnız silinen kaleme bağları kaldırılır.
                foreach (var oks in Db.MetrajSatirlari.Where(m => m.KalemId != null && ids.Contains(m.KalemId!.Value)))
                    oks.KalemId = null;
                Db.IhaleKalemleri.RemoveRange(eskiler);
                // Re-imports are written to the audit log with the removed count and file name.
                Db.Kaydet("ihale.yeniden_aktar", "Ihale", dosya.IhaleId.ToString(), $"{eskiler.Count} kalem kaldırıldı, {dosya.Ad} yeniden aktarıldı");
            }
            // Sira numbers the new items from 1 in schedule order, which Kalemler and Satirlar
            // sort by; a missing quantity is stored as 0.
            int sira = 0;
            foreach (var k in on.Kalemler)
                Db.IhaleKalemleri.Add(new IhaleKalem
                {
                    IhaleId = dosya.IhaleId, DosyaId = dosya.Id, Sayfa = on.Sayfa, Satir = k.Satir, Sira = ++sira,
                    SiraNo = Temiz(k.SiraNo, 20), PozNo = Temiz(k.PozNo, 60), Aciklama = Temiz(k.Aciklama, 2000),
                    Birim = Temiz(k.Birim, 30), Miktar = k.Miktar ?? 0, FiyatHucre = k.FiyatHucre, TutarHucre = k.TutarHucre,
                    TutarFormul = k.TutarFormul, Durum = k.Durum, Uyari = Temiz(k.Uyari, 500),
                });
            // Sheet, header row and mapping JSON are kept on the file, recording which layout the
            // items and their cell addresses came from.
            dosya.Sayfa = on.Sayfa;
            dosya.BaslikSatiri = baslik;
            dosya.Eslesme = eslesme.Json();
            dosya.IceAktarildi = true;
            var ih = Bul<Ihale>(dosya.IhaleId, "İhale");
            if (ih.SihirbazAdim < 4) ih.SihirbazAdim = 4;
            return on.KalemSayisi;
        });
    }

    public List<IhaleKalem> Kalemler(int ihaleId)
    {
        Gor();
        // Ordered by Sira, the import order; the entities are not tracked, so nulling the
        // reference price below is not saved.
        var liste = Db.IhaleKalemleri.AsNoTracking().Where(x => x.IhaleId == ihaleId).OrderBy(x => x.Sira).ToList();
        // Without permission to see prices the reference price is hidden; the rows are not tracked.
        if (!FiyatGorebilir) foreach (var k in liste) k.ReferansKurus = null;
        return liste;
    }

    /// <summary>Cetvelden gelen satırı düzeltir (poz/birim/miktar/başlık). Düzeltme ihale içinde geçerlidir;
    /// dışa aktarma cetvele yalnız fiyat ve tutar yazar.</summary>
    public IhaleKalem KalemDuzelt(IhaleKalem k)
    {
        Yaz();
        // Only the editable fields are copied; sheet, row and price/amount cell addresses stay as
        // imported, so export still targets the same cells.
        var kk = Bul<IhaleKalem>(k.Id, "Kalem");
        // Zero is accepted here but marks the item Iptal below.
        if (k.Miktar < 0) throw Hata("Miktar negatif olamaz.");
        kk.PozNo = Temiz(k.PozNo, 60);
        kk.Aciklama = Temiz(k.Aciklama, 2000);
        kk.Birim = Temiz(k.Birim, 30);
        kk.Miktar = k.Miktar;
        kk.Kategori = Temiz(k.Kategori, 80);
        kk.Not = Temiz(k.Not, 500);
        // Düzeltme kalemi geçerli hâle getirse "Hatalı" kalıyordu; dışa aktarma onu reddediyordu.
        kk.Durum = k.Durum == KalemDurumu.Baslik ? KalemDurumu.Baslik
            : kk.Miktar <= 0 ? KalemDurumu.Iptal : kk.Birim == "" ? KalemDurumu.Belirsiz : KalemDurumu.Tamam;
        // Status is derived, not taken from the caller, except that a heading stays a heading:
        // quantity 0 gives Iptal, an empty unit gives Belirsiz, and quantity 12.5 with unit "m3"
        // gives Tamam, the only status that clears the warning.
        if (kk.Durum == KalemDurumu.Tamam) kk.Uyari = "";
        Db.SaveChanges();
        return kk;
    }

    // ── Senaryolar ──
    public List<IhaleSenaryo> Senaryolar(int ihaleId) { Gor(); return Db.Senaryolar.AsNoTracking().Where(x => x.IhaleId == ihaleId).OrderBy(x => x.Id).ToList(); }

    public IhaleSenaryo SenaryoEkle(int ihaleId, string ad, int? kopyaKaynak = null)
    {
        FiyatYazYetki();
        if (string.IsNullOrWhiteSpace(ad)) throw Hata("Senaryo adını yazın.");
        return Db.Islem(() =>
        {
            var yeni = Db.Senaryolar.Add(new IhaleSenaryo { IhaleId = ihaleId, Ad = Temiz(ad, 80), Olusturma = Simdi }).Entity;
            // Saved first so copied price rows can reference the new scenario's Id.
            Db.SaveChanges();
            // A copy takes the source's profit rate and every price row, but the source must
            // belong to the same tender.
            if (kopyaKaynak is int kk)
            {
                var kaynak = Bul<IhaleSenaryo>(kk, "Senaryo");
                if (kaynak.IhaleId != ihaleId) throw Hata("Senaryo başka ihaleye ait.");
                yeni.KarOrani = kaynak.KarOrani;
                foreach (var f in Db.SenaryoFiyatlari.AsNoTracking().Where(x => x.SenaryoId == kk).ToList())
                    Db.SenaryoFiyatlari.Add(new SenaryoFiyat
                    {
                        SenaryoId = yeni.Id, KalemId = f.KalemId, TeklifKurus = f.TeklifKurus,
                        MaliyetKurus = f.MaliyetKurus, AnalizId = f.AnalizId, Not = f.Not,
                    });
            }
            return yeni;
        });
    }

    public void SenaryoAsil(int senaryoId)
    {
        FiyatYazYetki();
        var asil = Bul<IhaleSenaryo>(senaryoId, "Senaryo");
        // The chosen scenario becomes the only main one of its tender; all its siblings are set to
        // false.
        foreach (var s in Db.Senaryolar.Where(x => x.IhaleId == asil.IhaleId)) s.Asil = s.Id == asil.Id;
        Db.SaveChanges();
    }

    /// <summary>
    /// Returns the existing price row for the scenario and item, or creates one; the same-tender
    /// and heading checks run only on the creating path, and callers do the save.
    /// </summary>
    private SenaryoFiyat FiyatSatiri(int senaryoId, int kalemId)
    {
        var f = Db.SenaryoFiyatlari.FirstOrDefault(x => x.SenaryoId == senaryoId && x.KalemId == kalemId);
        if (f is not null) return f;
        var senaryo = Bul<IhaleSenaryo>(senaryoId, "Senaryo");
        var kalem = Bul<IhaleKalem>(kalemId, "Kalem");
        if (senaryo.IhaleId != kalem.IhaleId) throw Hata("Kalem bu ihaleye ait değil.");
        if (kalem.Durum == KalemDurumu.Baslik) throw Hata("Başlık satırına fiyat girilmez.");
        return Db.SenaryoFiyatlari.Add(new SenaryoFiyat { SenaryoId = senaryoId, KalemId = kalemId }).Entity;
    }

    /// <summary>Teklif birim fiyatı (sayı). Bilerek fiyatı olmayan kalem için null gönderilebilir.</summary>
    public void TeklifYaz(int senaryoId, int kalemId, long? kurus)
    {
        FiyatYazYetki();
        // A null price skips both range checks and clears the bid; prices are in hundredths, so
        // the upper bound is 10,000,000,000 in whole units.
        if (kurus < 0) throw Hata("Birim fiyat negatif olamaz.");
        if (kurus > 1_000_000_000_000L) throw Hata("Birim fiyat çok büyük.");
        FiyatSatiri(senaryoId, kalemId).TeklifKurus = kurus;
        Db.SaveChanges();
    }

    public void MaliyetYaz(int senaryoId, int kalemId, long? kurus, int? analizId = null)
    {
        FiyatYazYetki();
        if (kurus < 0) throw Hata("Maliyet negatif olamaz.");
        var f = FiyatSatiri(senaryoId, kalemId);
        // Cost and analysis reference are overwritten together, so a call without analizId clears
        // a previously linked analysis.
        f.MaliyetKurus = kurus;
        f.AnalizId = analizId;
        Db.SaveChanges();
    }

    public enum OranTabani { Teklif, Referans, Maliyet }

    /// <summary>Seçilen kalemlerin teklif fiyatını, seçilen tabandaki fiyatın verilen yüzde kadar oynatılmış
    /// hâline getirir (+/-). Tabanda fiyatı olmayan kalemlere dokunulmaz. Tek işlem olarak geri alınabilir.</summary>
    public int TopluOran(int senaryoId, IReadOnlyCollection<int> kalemIds, decimal oran, OranTabani taban, string aciklama = "")
    {
        FiyatYazYetki();
        // The rate is a percentage; -99 is the lowest allowed, so a price can be lowered but not
        // taken to zero or below this way.
        if (oran < -99 || oran > 1000) throw Hata("Oran -%99 ile %1000 arasında olmalı.");
        return Db.Islem(() =>
        {
            var senaryo = Bul<IhaleSenaryo>(senaryoId, "Senaryo");
            // Fiyat YALNIZ bu ihalenin kalemine yazılır; başka ihalenin kalem kimliği senaryoya
            // sızmasın (FiyatSatiri ile aynı çapraz-ihale kuralı).
            var kalemler = Db.IhaleKalemleri
                .Where(k => k.IhaleId == senaryo.IhaleId && kalemIds.Contains(k.Id) && k.Durum != KalemDurumu.Baslik).ToList();
            // Undo record: one pair per changed item of item Id and previous bid, which may be
            // null, serialised as, for example, [[15,120000],[16,null]].
            var geriAlma = new List<long?[]>();
            int guncellenen = 0;
            foreach (var k in kalemler)
            {
                var f = FiyatSatiri(senaryoId, k.Id);
                long? taban0 = taban == OranTabani.Teklif ? f.TeklifKurus : taban == OranTabani.Maliyet ? f.MaliyetKurus : k.ReferansKurus;
                // Items with no price in the chosen base are skipped and get no undo entry.
                if (taban0 is null) continue;
                geriAlma.Add(new long?[] { k.Id, f.TeklifKurus });
                f.TeklifKurus = IhaleHesap.Oranla(taban0.Value, oran);
                guncellenen++;
            }
            // A run that changes nothing throws, so no empty undo record is ever stored.
            if (guncellenen == 0)
                throw Hata($"Seçilen kalemlerde oranlanacak {(taban == OranTabani.Teklif ? "teklif fiyatı" : taban == OranTabani.Maliyet ? "maliyet" : "referans fiyat")} yok.");
            Db.SenaryoIslemleri.Add(new SenaryoIslem
            {
                SenaryoId = senaryoId, Zaman = Simdi,
                Aciklama = Temiz(aciklama == "" ? $"{guncellenen} kaleme %{oran:0.##} ({taban})" : aciklama, 300),
                Onceki = JsonSerializer.Serialize(geriAlma),
            });
            return guncellenen;
        });
    }

    public List<SenaryoIslem> Islemler(int senaryoId) { FiyatGor(); return Db.SenaryoIslemleri.AsNoTracking().Where(x => x.SenaryoId == senaryoId).OrderByDescending(x => x.Id).ToList(); }

    /// <summary>Toplu oran işlemini geri alır.</summary>
    public int GeriAl(int islemId)
    {
        FiyatYazYetki();
        return Db.Islem(() =>
        {
            var islem = Bul<SenaryoIslem>(islemId, "İşlem");
            // Each operation can be undone once.
            if (islem.GeriAlindi) throw Hata("Bu işlem zaten geri alındı.");
            var onceki = JsonSerializer.Deserialize<List<long?[]>>(islem.Onceki) ?? new();
            // Each recorded previous bid is written back, overwriting any edit made to those items
            // after the bulk change.
            foreach (var kayit in onceki)
                FiyatSatiri(islem.SenaryoId, (int)kayit[0]!).TeklifKurus = kayit[1];
            islem.GeriAlindi = true;
            return onceki.Count;
        });
    }

    // ── Hesap ──
    /// <summary>Senaryo satırları. Fiyat görme yetkisi yoksa fiyat ve tutar alanları boş (null) döner.</summary>
    public List<KalemSatir> Satirlar(int senaryoId)
    {
        Gor();
        var senaryo = Db.Senaryolar.AsNoTracking().First(x => x.Id == senaryoId);
        var gor = FiyatGorebilir;
        // Without price permission the lookup is empty, so every price and amount comes out null;
        // the reference total is also gated, since Kalemler has already nulled it.
        var f = gor ? Db.SenaryoFiyatlari.AsNoTracking().Where(x => x.SenaryoId == senaryoId).ToDictionary(x => x.KalemId) : new();
        return Kalemler(senaryo.IhaleId).Select(k =>
        {
            var fiyat = f.GetValueOrDefault(k.Id);
            // Amounts are quantity times unit price via IhaleHesap.Tutar, and only for prices that
            // are present.
            return new KalemSatir(k, fiyat?.TeklifKurus, fiyat?.MaliyetKurus,
                fiyat?.TeklifKurus is { } t ? IhaleHesap.Tutar(k.Miktar, t) : null,
                fiyat?.MaliyetKurus is { } m ? IhaleHesap.Tutar(k.Miktar, m) : null,
                gor && k.ReferansKurus is { } r ? IhaleHesap.Tutar(k.Miktar, r) : null, fiyat?.Not ?? "");
        }).ToList();
    }

    public IhaleOzet Ozet(int senaryoId)
    {
        FiyatGor();
        // Heading rows carry no prices and are left out of counts and totals; missing amounts add
        // 0.
        var satirlar = Satirlar(senaryoId).Where(x => x.Kalem.Durum != KalemDurumu.Baslik).ToList();
        long teklif = satirlar.Sum(x => x.TeklifTutar ?? 0), maliyet = satirlar.Sum(x => x.MaliyetTutar ?? 0), referans = satirlar.Sum(x => x.ReferansTutar ?? 0);
        int maliyetliSatir = satirlar.Count(x => x.MaliyetTutar is not null);
        int kalem = satirlar.Count;
        int fiyatli = satirlar.Count(x => x.Teklif is not null);
        // Margin is over cost and reference is a ratio: bid 1,150,000 and cost 1,000,000 give
        // 15.00; against a reference of 1,250,000 the ratio is 92.00. Each is null when its base
        // total is 0.
        return new IhaleOzet(kalem, fiyatli, kalem - fiyatli, satirlar.Count(x => x.Kalem.Durum != KalemDurumu.Tamam),
            teklif, maliyet, referans, teklif - maliyet,
            maliyetliSatir > 0 && maliyet > 0 ? Math.Round((teklif - maliyet) * 100m / maliyet, 2) : null,
            referans > 0 ? Math.Round(teklif * 100m / referans, 2) : null);
    }

    /// <summary>Gönderim öncesi kontrol listesi.</summary>
    public List<KontrolMaddesi> Kontrol(int senaryoId)
    {
        FiyatGor();
        var liste = new List<KontrolMaddesi>();
        var satirlar = Satirlar(senaryoId).Where(x => x.Kalem.Durum != KalemDurumu.Baslik).ToList();
        // Checks run per rule, not per item, so one item can appear several times with different
        // severities ("hata", "uyari", "bilgi").
        foreach (var s in satirlar.Where(x => x.Teklif is null))
            liste.Add(new("hata", $"{s.Kalem.SiraNo} {s.Kalem.PozNo} — teklif birim fiyatı girilmedi", s.Kalem.Id));
        foreach (var s in satirlar.Where(x => x.Teklif == 0))
            liste.Add(new("uyari", $"{s.Kalem.SiraNo} {s.Kalem.PozNo} — birim fiyat sıfır", s.Kalem.Id));
        foreach (var s in satirlar.Where(x => x.Kalem.Durum != KalemDurumu.Tamam))
            liste.Add(new("uyari", $"{s.Kalem.SiraNo} {s.Kalem.PozNo} — {s.Kalem.Uyari}", s.Kalem.Id));
        // A priced item whose price cell was never mapped would be silently skipped by DisaAktar,
        // hence this warning.
        foreach (var s in satirlar.Where(x => x.Teklif is not null && x.Kalem.FiyatHucre == ""))
            liste.Add(new("uyari", $"{s.Kalem.SiraNo} {s.Kalem.PozNo} — dosyada fiyat hücresi yok; dışa aktarmada yazılamaz", s.Kalem.Id));
        foreach (var s in satirlar.Where(x => x.Teklif is { } t && x.Maliyet is { } m && t < m))
            liste.Add(new("bilgi", $"{s.Kalem.SiraNo} {s.Kalem.PozNo} — teklif maliyetin altında", s.Kalem.Id));
        // An empty tender yields a single error with no item Id.
        if (satirlar.Count == 0) liste.Add(new("hata", "İhalede kalem yok.", null));
        return liste;
    }

    /// <summary>Teklif cetveline fiyat (ve formülsüz tutar) yazar; üretilen dosya kaynakla karşılaştırılır.
    /// Dönüş: dosya baytları, dosya adı, karşılaştırma sonucu, yazılan kalem sayısı.</summary>
    public DisaAktarim DisaAktar(int senaryoId)
    {
        FiyatGor();
        // Exporting needs a general permission besides price viewing.
        O.Genel("disa.aktar");
        var senaryo = Db.Senaryolar.AsNoTracking().First(x => x.Id == senaryoId);
        var ih = Db.Ihaleler.AsNoTracking().First(x => x.Id == senaryo.IhaleId);
        // Only priced items with a mapped price cell and a source file are written; the rest stay
        // as they are in the workbook.
        var satirlar = Satirlar(senaryoId).Where(x => x.Teklif is not null && x.Kalem.FiyatHucre != "" && x.Kalem.DosyaId is not null).ToList();
        var dosyaId = satirlar.Select(x => x.Kalem.DosyaId!.Value).Distinct().ToList();
        if (dosyaId.Count == 0) throw Hata("Dışa aktarılacak fiyat yok (fiyat girilmemiş ya da dosyada fiyat sütunu eşleştirilmemiş).");
        // Cell addresses refer to one workbook, so items imported from different files cannot be
        // exported together.
        if (dosyaId.Count > 1) throw Hata("Kalemler birden fazla dosyadan geliyor; önce tek dosyadan aktarın.");
        var dosya = Db.IhaleDosyalari.AsNoTracking().First(x => x.Id == dosyaId[0]);
        var kaynak = DosyaBaytlari(dosya.Id);
        // Hundredths become decimal units, so 123456 is written as 1234.56; the amount is non-null
        // because it is computed whenever the bid is.
        var yazimlar = satirlar.Select(x => new ExcelYazici.Yazim(x.Kalem.Sayfa, x.Kalem.FiyatHucre, x.Teklif!.Value / 100m,
            x.Kalem.TutarHucre, x.Kalem.TutarFormul, x.TeklifTutar!.Value / 100m)).ToList();
        var yeni = ExcelYazici.Yaz(kaynak, dosya.Uzanti, yazimlar);
        // Yalnız yazdıklarımız değişmiş olmalı: fiyat hücreleri + formülsüz tutar hücreleri.
        var beklenen = yazimlar
            .SelectMany(y => new[] { $"{y.Sayfa}!{y.FiyatHucre}", y.TutarHucre != "" && !y.TutarFormul ? $"{y.Sayfa}!{y.TutarHucre}" : "" })
            .Where(x => x != "").ToHashSet();
        var sonuc2 = ExcelKarsilastir.Karsilastir(kaynak, yeni, dosya.Uzanti, beklenen);
        // Üretilen dosyanın açılabildiği doğrulanır.
        using (ExcelKitap.Ac(yeni, dosya.Uzanti)) { }
        var izlek = $"{ih.No} · {senaryo.Ad} · {yazimlar.Count} hücre · yapısal fark {sonuc2.Farklar.Count}";
        Db.Kaydet("ihale.disa_aktar", "IhaleSenaryo", senaryoId.ToString(), izlek);
        Db.SaveChanges();
        // Name pattern: source name, "-teklif-", the sanitised scenario name and a yyyyMMdd-HHmm
        // stamp, with the source extension.
        var ad = $"{Path.GetFileNameWithoutExtension(dosya.Ad)}-teklif-{San(senaryo.Ad)}-{Simdi:yyyyMMdd-HHmm}{dosya.Uzanti}";
        if (ih.SihirbazAdim < 8)
        {
            // The tender was read untracked above, so it is loaded again tracked for the step and
            // status change to be saved; only Hazirlik moves to TeklifHazir.
            var i = Db.Ihaleler.First(x => x.Id == ih.Id);
            i.SihirbazAdim = 8;
            if (i.Durum == IhaleDurumu.Hazirlik) i.Durum = IhaleDurumu.TeklifHazir;
            Db.SaveChanges();
        }
        return new DisaAktarim(yeni, ad, sonuc2, yazimlar.Count);
    }

    /// <summary>Dosya/izlek adına verilemez karakterleri çıkarır.</summary>
    private static string San(string s) => new string(s.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
}
