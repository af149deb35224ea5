/*
 * Manages contracts created from won tenders and their progress payments (hakediş). Contracts and
 * their items are saved first. Each hakediş is then opened as a draft, given per-item quantities
 * and an optional price difference, and finally approved or revised. A contract holds at most one
 * draft at a time. Approved hakedişler are never edited, only superseded by a higher Revizyon with
 * the same No. Hesapla is the shared calculation that FiyatFarkiHesapla and Onayla rely on, and
 * MiktarYaz clears any stored price difference so that it must be recalculated before approval.
 */
using System.Text.Json;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Every public instance method starts with a permission call (Gor, Yaz or O.Yaz) before touching
/// data; the static Katsayilar and the private helpers do not.
/// </summary>
public sealed class HakedisServisi : ServisTemeli
{
    public HakedisServisi(FirmaDb db, Oturum o) : base(db, o) { }

    private void Gor() => O.Gor("ihale", "ihale.gor");
    private void Yaz() => O.Yaz("ihale", "hakedis.yaz");

    // ---- Sözleşme ---------------------------------------------
    public List<Sozlesme> Sozlesmeler()
    {
        Gor();
        return Db.Sozlesmeler.AsNoTracking().OrderByDescending(x => x.Id).ToList();
    }

    public List<SozlesmeKalem> Kalemler(int sozlesmeId)
    {
        Gor();
        return Db.SozlesmeKalemleri.AsNoTracking().Where(x => x.SozlesmeId == sozlesmeId).OrderBy(x => x.Sira).ToList();
    }

    public List<Hakedis> Hakedisler(int sozlesmeId)
    {
        Gor();
        return Db.Hakedisler.AsNoTracking().Where(x => x.SozlesmeId == sozlesmeId)
            .OrderBy(x => x.No).ThenBy(x => x.Revizyon).ToList();
    }

    /// <summary>Kazanılan ihaleden sözleşme: kazanılan senaryodaki teklif fiyatlarıyla pozlar kilitlenir; toplam sözleşme bedeli (teklif) korunur.</summary>
    public Sozlesme IhaledenOlustur(int ihaleId, int senaryoId)
    {
        Yaz();
        O.Gor("ihale", "ihale.fiyat");
        var ih = Bul<Ihale>(ihaleId, "İhale");
        // Heading rows (KalemDurumu.Baslik) are dropped, and every remaining row must carry a
        // Teklif because that value becomes the item's locked BirimFiyatKurus.
        var sat = new IhaleServisi(Db, O).Satirlar(senaryoId).Where(x => x.Kalem.Durum != KalemDurumu.Baslik).ToList();
        if (sat.Any(x => x.Teklif == null))
            throw Hata("Senaryoda fiyatı girilmemiş kalem var; önce bütün kalemleri fiyatlandırın.");
        return Db.Islem(() =>
        {
            var s = Db.Sozlesmeler.Add(new Sozlesme
            {
                IhaleId = ih.Id, No = Db.SiradakiNo("SZ"), Ad = ih.Ad, Idare = ih.Idare,
                IhaleTarihi = ih.IhaleTarihi, TeklifTuru = ih.TeklifTuru,
                SozlesmeBedeliKurus = sat.Sum(x => x.TeklifTutar ?? 0),
            }).Entity;
            // Saved before the items are added so that s.Id holds the key they reference.
            Db.SaveChanges();
            var sira = 0;
            foreach (var x in sat)
                Db.SozlesmeKalemleri.Add(new SozlesmeKalem
                {
                    SozlesmeId = s.Id, Sira = ++sira, PozNo = x.Kalem.PozNo, Aciklama = x.Kalem.Aciklama,
                    Birim = x.Kalem.Birim, SozlesmeMiktari = x.Kalem.Miktar, BirimFiyatKurus = x.Teklif!.Value,
                });
            ih.Durum = IhaleDurumu.Kazanildi;
            return s;
        });
    }

    public Sozlesme Kaydet(Sozlesme s)
    {
        Yaz();
        if (string.IsNullOrWhiteSpace(s.Ad)) throw Hata("Sözleşme / iş adını yazın.");
        // Each rate must lie in 0–100 inclusive, and the first one out of range stops the save
        // before any entity is touched.
        foreach (var (etiket, oran) in new[]
        { ("Avans mahsup", s.AvansMahsupOrani), ("Teminat kesintisi", s.TeminatKesintiOrani),
          ("Diğer kesinti", s.DigerKesintiOrani), ("KDV", s.KdvOrani) })
            if (oran is < 0 or > 100) throw Hata($"{etiket} oranı %0–%100 arasında olmalı.");
        if (s.FiyatFarkiVar)
        {
            var k = Katsayilar(s.FfKatsayilar);
            if (k.Count == 0) throw Hata("Fiyat farkı hükmü varsa ihale dokümanındaki katsayıları girin.");
            // Katsayilar has already dropped zero values and unknown keys, so the remaining
            // coefficients must add up to 1 within 0.0001; for example, 0.35 + 0.65 passes and
            // 0.35 + 0.60 fails.
            if (Math.Abs(k.Values.Sum() - 1m) > 0.0001m)
                throw Hata("Fiyat farkı katsayılarının toplamı 1,00 olmalı.");
        }
        // Id 0 creates a contract with the next SZ number; any other Id loads the stored contract
        // and overwrites it field by field.
        var e = s.Id == 0 ? Db.Sozlesmeler.Add(new Sozlesme { No = Db.SiradakiNo("SZ") }).Entity : Bul<Sozlesme>(s.Id, "Sözleşme");
        e.Ad = Temiz(s.Ad, 400)!;
        e.Idare = Temiz(s.Idare, 300); e.IhaleTarihi = s.IhaleTarihi; e.SozlesmeTarihi = s.SozlesmeTarihi;
        e.TeklifTuru = s.TeklifTuru;
        e.FiyatFarkiVar = s.FiyatFarkiVar; e.FfKatsayilar = s.FfKatsayilar; e.FfTemel = s.FfTemel; e.FfB = s.FfB;
        e.AvansKurus = Math.Max(0, s.AvansKurus);
        e.AvansMahsupOrani = s.AvansMahsupOrani; e.TeminatKesintiOrani = s.TeminatKesintiOrani;
        e.DigerKesintiOrani = s.DigerKesintiOrani; e.KdvOrani = s.KdvOrani; e.Aciklama = Temiz(s.Aciklama, 2000);
        // The contract price is taken only on creation and only if positive, so on update the
        // stored value stays, including one set by IhaledenOlustur.
        if (s.Id == 0 && s.SozlesmeBedeliKurus > 0) e.SozlesmeBedeliKurus = s.SozlesmeBedeliKurus;
        Db.SaveChanges();
        return e;
    }

    public SozlesmeKalem KalemKaydet(SozlesmeKalem k)
    {
        Yaz();
        // Once any hakediş of the contract is approved, existing items are frozen, because Hesapla
        // reprices earlier approved quantities with current item prices. New items (Id 0) are
        // still allowed.
        if (Db.Hakedisler.Any(h => h.SozlesmeId == k.SozlesmeId && h.Durum == HakedisDurumu.Onaylandi)
            && k.Id != 0)
            throw Hata("Onaylı hakedişi olan sözleşmede kalem değiştirilemez (yeni iş kalemi ekleyebilirsiniz).");
        if (k.SozlesmeMiktari < 0 || k.BirimFiyatKurus < 0)
            throw Hata("Miktar ve birim fiyat negatif olamaz.");
        // A new item gets Sira = current item count + 1, so 3 items give Sira 4. SozlesmeId is set
        // only on creation and never changed by an edit.
        var e = k.Id != 0 ? Bul<SozlesmeKalem>(k.Id, "Kalem")
            : Db.SozlesmeKalemleri.Add(new SozlesmeKalem
            {
                SozlesmeId = k.SozlesmeId,
                Sira = Db.SozlesmeKalemleri.Count(x => x.SozlesmeId == k.SozlesmeId) + 1,
            }).Entity;
        e.PozNo = Temiz(k.PozNo, 60); e.Aciklama = Temiz(k.Aciklama, 2000); e.Birim = Temiz(k.Birim, 30);
        e.SozlesmeMiktari = k.SozlesmeMiktari; e.BirimFiyatKurus = k.BirimFiyatKurus;
        Db.SaveChanges();
        return e;
    }

    public static Dictionary<string, decimal> Katsayilar(string? json)
    {
        // Blank JSON or a JSON null gives an empty dictionary. Only keys listed in
        // FiyatFarki.Anahtarlar with a non-zero value survive, so Kaydet checks the filtered set.
        if (string.IsNullOrWhiteSpace(json)) return new();
        return (JsonSerializer.Deserialize<Dictionary<string, decimal>>(json) ?? new())
            .Where(x => FiyatFarki.Anahtarlar.Contains(x.Key) && x.Value != 0)
            .ToDictionary(x => x.Key, x => x.Value);
    }

    // ---- Hakediş ----------------------------------------------
    public Hakedis Yeni(int sozlesmeId, DateOnly bas, DateOnly bit)
    {
        Yaz();
        Bul<Sozlesme>(sozlesmeId, "Sözleşme");
        if (bit < bas) throw Hata("Dönem bitişi başlangıçtan önce olamaz.");
        // This single-draft rule also covers drafts opened by Revize.
        if (Db.Hakedisler.Any(h => h.SozlesmeId == sozlesmeId && h.Durum == HakedisDurumu.Taslak))
            throw Hata("Önce taslak hakedişi onaylayın ya da silin.");
        // The next No is the highest approved No plus 1, or 1 when none is approved. Revisions
        // share their No, so they do not advance it.
        var sonNo = Db.Hakedisler.Where(h => h.SozlesmeId == sozlesmeId && h.Durum == HakedisDurumu.Onaylandi)
            .Select(h => (int?)h.No).Max() ?? 0;
        // Dönemler birbirine girmesin: onaylı son hakedişin bitiş tarihinden sonra başlamalı.
        var oncekiBit = Db.Hakedisler.Where(h => h.SozlesmeId == sozlesmeId && h.Durum == HakedisDurumu.Onaylandi)
            .Select(h => (DateOnly?)h.DonemBit).Max();
        // The period must start strictly after the latest approved DonemBit; if that was 31.03, a
        // start of 31.03 fails and 01.04 passes.
        if (oncekiBit is { } ob && bas <= ob)
            throw Hata($"Dönem önceki onaylı hakedişle çakışıyor (önceki dönem {ob:dd.MM.yyyy} tarihinde bitti).");
        var e = Db.Hakedisler.Add(new Hakedis { SozlesmeId = sozlesmeId, No = sonNo + 1, DonemBas = bas, DonemBit = bit }).Entity;
        Db.SaveChanges();
        return e;
    }

    private Hakedis Taslak(int hakedisId)
    {
        // Every change to quantities, price difference or approval goes through this draft-only
        // gate.
        var h = Bul<Hakedis>(hakedisId, "Hakediş");
        if (h.Durum != HakedisDurumu.Taslak) throw Hata("Onaylanmış hakediş değiştirilemez. Düzeltme için revizyon oluşturun.");
        return h;
    }

    public void MiktarYaz(int hakedisId, int kalemId, decimal buDonem)
    {
        Yaz();
        var h = Taslak(hakedisId);
        // A missing item fails the same pattern and gets the same error as an item from another
        // contract.
        if (Db.SozlesmeKalemleri.AsNoTracking().FirstOrDefault(x => x.Id == kalemId)?.SozlesmeId is not
            { } sid || sid != h.SozlesmeId)
            throw Hata("Kalem bu sözleşmeye ait değil.");
        // Upsert, keeping one quantity row per hakediş and item.
        var m = Db.HakedisMiktarlari.FirstOrDefault(x => x.HakedisId == hakedisId && x.KalemId == kalemId)
                ?? Db.HakedisMiktarlari.Add(new HakedisMiktar { HakedisId = hakedisId, KalemId = kalemId }).Entity;
        // A changed quantity changes Aₙ, so the stored price difference is cleared; with
        // FfAciklama empty, Onayla refuses until FiyatFarkiHesapla runs again. Negative quantities
        // are accepted here.
        if (m.BuDonem != buDonem) { h.FiyatFarkiKurus = 0; h.FfAciklama = ""; }
        m.BuDonem = buDonem;
        Db.SaveChanges();
    }

    public void TaslakSil(int hakedisId)
    {
        Yaz();
        var h = Taslak(hakedisId);
        // Quantity rows are removed together with the draft so none are left pointing at it.
        Db.HakedisMiktarlari.RemoveRange(Db.HakedisMiktarlari.Where(x => x.HakedisId == h.Id));
        Db.Hakedisler.Remove(h);
        Db.SaveChanges();
    }

    // ---------- Hesap motoru ----------
    private List<Hakedis> Gecerli(int sozlesmeId) =>
        Db.Hakedisler.AsNoTracking().Where(h => h.SozlesmeId == sozlesmeId && h.Durum == HakedisDurumu.Onaylandi).ToList()
            .GroupBy(h => h.No).Select(g => g.OrderByDescending(x => x.Revizyon).First()).ToList();

    public HakedisHesabi Hesapla(int hakedisId)
    {
        Gor();
        var h = Db.Hakedisler.AsNoTracking().FirstOrDefault(x => x.Id == hakedisId) ?? throw Hata("Hakediş bulunamadı.");
        var s = Db.Sozlesmeler.AsNoTracking().First(x => x.Id == h.SozlesmeId);
        var kalemler = Kalemler(s.Id);
        // Gecerli keeps only the highest Revizyon of each approved No, so a revised hakediş counts
        // once with its corrected quantities. Only Nos below this one count as earlier.
        var oncekiler = Gecerli(s.Id).Where(x => x.No < h.No).Select(x => x.Id).ToList();
        var onceki = Db.HakedisMiktarlari.AsNoTracking().Where(m => oncekiler.Contains(m.HakedisId)).ToList()
            .GroupBy(m => m.KalemId).ToDictionary(g => g.Key, g => g.Sum(x => x.BuDonem));
        var bu = Db.HakedisMiktarlari.AsNoTracking().Where(m => m.HakedisId == h.Id).ToDictionary(m => m.KalemId, m => m.BuDonem);
        var satirlar = kalemler.Select(k =>
        {
            // Items missing from either dictionary count as quantity 0.
            var o = onceki.GetValueOrDefault(k.Id); var b = bu.GetValueOrDefault(k.Id);
            var kum = o + b;
            // The last flag marks a cumulative quantity above the contract quantity; it only adds
            // a warning.
            return new HakedisKalemSatir(k, o, b, kum, IhaleHesap.Tutar(b, k.BirimFiyatKurus), IhaleHesap.Tutar(kum, k.BirimFiyatKurus), kum > k.SozlesmeMiktari);
        }).ToList();
        var buDonemTutar = satirlar.Sum(x => x.BuDonemTutar);
        var kumulatif = satirlar.Sum(x => x.KumulatifTutar);
        var ff = s.FiyatFarkiVar ? h.FiyatFarkiKurus : 0L;
        // Avans mahsubu: alınan avansı hakedişlere böl — oran uygulanır ama kalan avansı aşmaz.
        var onceMahsup = Gecerli(s.Id).Where(x => x.No < h.No)
            .Sum(x => (long)Math.Round(Db.HakedisMiktarlari.AsNoTracking().Where(m => m.HakedisId == x.Id).ToList()
                .Sum(m => (decimal)IhaleHesap.Tutar(m.BuDonem, kalemler.FirstOrDefault(k => k.Id == m.KalemId)?.BirimFiyatKurus ?? 0L)) * s.AvansMahsupOrani / 100m, MidpointRounding.AwayFromZero));
        // The deduction is the rate times Aₙ, capped by the advance still open and floored at 0.
        // With Aₙ 1,000,000 kuruş, rate 10, AvansKurus 150,000 and 120,000 already deducted, the
        // result is min(30,000, 100,000) = 30,000.
        var mahsup = Math.Min(Math.Max(0, s.AvansKurus - onceMahsup), (long)Math.Round(buDonemTutar * s.AvansMahsupOrani / 100m, MidpointRounding.AwayFromZero));
        // Teminat, the other deduction and KDV use Aₙ plus the price difference, while the advance
        // deduction above used Aₙ alone.
        var isTutar = buDonemTutar + ff;
        var teminat = (long)Math.Round(isTutar * s.TeminatKesintiOrani / 100m, MidpointRounding.AwayFromZero);
        var diger = (long)Math.Round(isTutar * s.DigerKesintiOrani / 100m, MidpointRounding.AwayFromZero);
        var kdv = (long)Math.Round(isTutar * s.KdvOrani / 100m, MidpointRounding.AwayFromZero);
        // Continuing the example with no price difference, teminat 6 and KDV 20: 1,000,000 +
        // 200,000 − 60,000 − 0 − 30,000 = 1,110,000.
        var odenecek = isTutar + kdv - teminat - diger - mahsup;
        var db = new List<string>
        {
            $"Bu dönem iş tutarı (Aₙ) = Σ bu dönem miktarı × sözleşme birim fiyatı = {Para.Yaz(buDonemTutar)}",
            s.FiyatFarkiVar ? $"Fiyat farkı = {Para.Yaz(ff)}" + (h.FfAciklama != "" ? "\n" + h.FfAciklama : " (hesaplanmadı)")
                : "Sözleşmede fiyat farkı hükmü yok: fiyat farkı uygulanmaz.",
            $"KDV matrahı = Aₙ + fiyat farkı = {Para.Yaz(isTutar)}; KDV %{s.KdvOrani:0.##} = {Para.Yaz(kdv)}",
            $"Kesintiler (sözleşmeden girilen oranlar): teminat %{s.TeminatKesintiOrani:0.##} = {Para.Yaz(teminat)}, diğer %{s.DigerKesintiOrani:0.##} = {Para.Yaz(diger)}, avans mahsubu %{s.AvansMahsupOrani:0.##} = {Para.Yaz(mahsup)}",
            $"Ödenecek = matrah + KDV − kesintiler − avans mahsubu = {Para.Yaz(odenecek)}",
        };
        foreach (var x in satirlar.Where(x => x.SozlesmeAsimi))
            db.Add($"UYARI: {x.Kalem.PozNo} kümülatif miktar ({x.Kumulatif}) sözleşme miktarını ({x.Kalem.SozlesmeMiktari}) aşıyor — iş artışı onayı gerekir.");
        foreach (var x in satirlar.Where(x => x.Kumulatif < 0)) db.Add($"HATA: {x.Kalem.PozNo} kümülatif miktar negatif.");
        // The argument kumulatif − buDonemTutar is the amount of all earlier periods.
        return new HakedisHesabi(h, s, satirlar, kumulatif - buDonemTutar, buDonemTutar, kumulatif, ff, mahsup, teminat, diger, isTutar, kdv, odenecek, db);
    }

    /// <summary>Fiyat farkı formülüyle hesaplar; sonucu hakedişe yazar.</summary>
    public long FiyatFarkiHesapla(int hakedisId, Dictionary<string, decimal> guncelEndeksler)
    {
        Yaz();
        var h = Taslak(hakedisId);
        var s = Bul<Sozlesme>(h.SozlesmeId, "Sözleşme");
        if (!s.FiyatFarkiVar) throw Hata("Sözleşmede fiyat farkı hükmü işaretli değil; fiyat farkı hesaplanmaz.");
        // Aₙ comes from Hesapla, so quantities should be entered before this runs.
        var aN = Hesapla(h.Id).BuDonemTutar;
        var temel = string.IsNullOrWhiteSpace(s.FfTemel) ? new Dictionary<string, decimal>()
            : JsonSerializer.Deserialize<Dictionary<string, decimal>>(s.FfTemel) ?? new();
        var (_, tutar, aciklama) = FiyatFarki.Hesapla(aN, new FfGirdi(Katsayilar(s.FfKatsayilar), temel, guncelEndeksler, s.FfB));
        // The indices used are kept as JSON, and the result and explanation replace earlier ones;
        // Onayla checks that FfAciklama is non-empty.
        h.FfEndeksler = JsonSerializer.Serialize(guncelEndeksler);
        h.FiyatFarkiKurus = tutar; h.FfAciklama = aciklama;
        Db.SaveChanges();
        return tutar;
    }

    public void Onayla(int hakedisId)
    {
        O.Yaz("ihale", "hakedis.onay");
        var h = Taslak(hakedisId);
        // Recalculated so that the checks and the logged figures match what is approved.
        var hes = Hesapla(h.Id);
        if (hes.Satirlar.Any(x => x.Kumulatif < 0)) throw Hata("Kümülatif miktarı negatif kalem var; onaylanamaz.");
        if (hes.Sozlesme.FiyatFarkiVar && h.FfAciklama == "")
            throw Hata("Sözleşmede fiyat farkı hükmü var: onaydan önce fiyat farkını hesaplayın (endeksler girilmeli).");
        h.Durum = HakedisDurumu.Onaylandi;
        h.OnayZamani = Simdi;
        Db.Kaydet("hakedis.onay", "Hakedis", h.Id.ToString(),
            $"{hes.Sozlesme.No} · {h.No}. hakediş r{h.Revizyon} · Aₙ {Para.Yaz(hes.BuDonemTutar)} · ödenecek {Para.Yaz(hes.Odenecek)}");
        Db.SaveChanges();
    }

    /// <summary>Onaylı hakedişi düzeltmek için yeni revizyon taslağı (eskisi tarihçede kalır).</summary>
    public Hakedis Revize(int hakedisId)
    {
        Yaz();
        var h = Bul<Hakedis>(hakedisId, "Hakediş");
        if (h.Durum != HakedisDurumu.Onaylandi) throw Hata("Yalnız onaylanmış hakediş revize edilir.");
        // Matches Yeni's rule of one draft per contract.
        if (Db.Hakedisler.Any(x => x.SozlesmeId == h.SozlesmeId && x.Durum == HakedisDurumu.Taslak))
            throw Hata("Önce mevcut taslağı tamamlayın.");
        // Only the latest revision can be revised, which keeps revision numbers consecutive per
        // No.
        if (Db.Hakedisler.Any(x => x.SozlesmeId == h.SozlesmeId && x.No == h.No && x.Revizyon > h.Revizyon))
            throw Hata("Bu hakedişin daha yeni bir revizyonu var.");
        return Db.Islem(() =>
        {
            // FiyatFarkiKurus and FfAciklama are not copied, so a contract with a price difference
            // needs FiyatFarkiHesapla again before Onayla. The old revision stays the one Gecerli
            // picks until this one is approved.
            var yeni = Db.Hakedisler.Add(new Hakedis
            {
                SozlesmeId = h.SozlesmeId, No = h.No, Revizyon = h.Revizyon + 1,
                DonemBas = h.DonemBas, DonemBit = h.DonemBit, FfEndeksler = h.FfEndeksler,
                Not = $"r{h.Revizyon} düzeltmesi",
            }).Entity;
            // Saved first so that yeni.Id is set for the copied quantity rows.
            Db.SaveChanges();
            foreach (var m in Db.HakedisMiktarlari.AsNoTracking().Where(x => x.HakedisId == h.Id).ToList())
                Db.HakedisMiktarlari.Add(new HakedisMiktar { HakedisId = yeni.Id, KalemId = m.KalemId, BuDonem = m.BuDonem });
            return yeni;
        });
    }
}
