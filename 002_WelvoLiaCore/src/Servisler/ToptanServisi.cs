/*
 * Runs the wholesale side of the business: tiered price lists, one condition row per dealer (list,
 * discount, payment term, region), campaigns, and the order → approval → shipment → close
 * lifecycle, plus two read-only reports. FiyatBul resolves a line's base price and discount from
 * the dealer's active list tier, falling back to the product card, then folds in the best matching
 * campaign. SiparisAl prices each line with FiyatBul and Tutar and may attach a risk warning.
 * Onayla moves Alindi to Onaylandi. Sevk records shipped quantities and posts a sales document
 * through MuhasebeServisi, and Iptal closes what is left. All methods share one FirmaDb and
 * session.
 */
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Toptan / estetik-kimya: fiyat listeleri, bayi koşulu, sipariş, kampanya, sevk (hazır fatura + stok).</summary>
public sealed class ToptanServisi(FirmaDb db, Guvenlik.Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Read and write permission checks for the "toptan" module, called first in the public
    /// methods; price-changing operations additionally check "toptan.fiyat".
    /// </summary>
    private void Gor() => O.Gor("toptan", "toptan.gor");
    private void Yaz() => O.Yaz("toptan", "toptan.yaz");

    /// <summary>
    /// Any status not listed, including Iptal, falls to the default branch and shows as "İptal".
    /// </summary>
    public static string DurumAd(ToptanSiparisDurumu d) => d switch { ToptanSiparisDurumu.Alindi => "Alındı", ToptanSiparisDurumu.Onaylandi => "Onaylandı", ToptanSiparisDurumu.KismiSevk => "Kısmi sevk", ToptanSiparisDurumu.Sevkedildi => "Sevk edildi", _ => "İptal" };

    // --- Fiyatlar ---
    public FiyatListesi ListeKaydet(FiyatListesi g)
    {
        // Price lists need the price permission rather than the plain module write permission.
        O.Yaz("toptan", "toptan.fiyat");
        if (string.IsNullOrWhiteSpace(g.Ad))
            throw Hata("Liste adını yazın.");
        // The duplicate check compares against the trimmed name and skips the record's own Id, so
        // re-saving a list under its current name passes.
        if (Db.FiyatListeleri.Any(x => x.Ad == g.Ad.Trim() && x.Id != g.Id))
            throw Hata("Bu adla bir liste var.");
        // Id 0 means a new list; any other Id edits the existing row.
        var kayit = g.Id == 0 ? Db.FiyatListeleri.Add(new FiyatListesi()).Entity : Bul<FiyatListesi>(g.Id, "Fiyat listesi");
        kayit.Ad = Temiz(g.Ad, 80);
        kayit.Aktif = g.Aktif;
        kayit.Not = Temiz(g.Not, 500);
        Db.SaveChanges();
        return kayit;
    }

    public List<FiyatListesi> Listeler()
    {
        Gor();
        return Db.FiyatListeleri.AsNoTracking().OrderBy(x => x.Ad).ToList();
    }

    public List<FiyatListeKalem> ListeKalemleri(int listeId)
    {
        Gor();
        return Db.FiyatListeKalemleri.AsNoTracking().Where(x => x.ListeId == listeId).OrderBy(x => x.UrunId).ThenBy(x => x.MinMiktar).ToList();
    }

    /// <summary>Listede bir ürün/kademe fiyatı (0 → kaldır).</summary>
    public void FiyatYaz(int listeId, int urunId, long fiyatKurus, decimal minMiktar = 1)
    {
        O.Yaz("toptan", "toptan.fiyat");
        // Both lookups only prove the list and the product exist; their results are not used.
        Bul<FiyatListesi>(listeId, "Fiyat listesi");
        Bul<Urun>(urunId, "Ürün");
        if (fiyatKurus < 0 || minMiktar <= 0)
            throw Hata("Fiyat / kademe geçersiz.");
        // A tier is identified by list, product and exact MinMiktar, so a different minimum
        // quantity creates a separate tier instead of overwriting one.
        var mevcut = Db.FiyatListeKalemleri.FirstOrDefault(x => x.ListeId == listeId && x.UrunId == urunId && x.MinMiktar == minMiktar);
        // A zero price deletes the tier; if there is none, nothing changes, though SaveChanges
        // still runs.
        if (fiyatKurus == 0)
        {
            if (mevcut != null) Db.FiyatListeKalemleri.Remove(mevcut);
        }
        else if (mevcut == null)
            Db.FiyatListeKalemleri.Add(new FiyatListeKalem { ListeId = listeId, UrunId = urunId, MinMiktar = minMiktar, FiyatKurus = fiyatKurus });
        else
            mevcut.FiyatKurus = fiyatKurus;
        Db.SaveChanges();
    }

    // --- Bayiler ---
    public BayiKosul BayiYaz(BayiKosul g)
    {
        O.Yaz("toptan", "toptan.fiyat");
        Bul<Cari>(g.CariId, "Bayi");
        if (g.ListeId is int lid)
            Bul<FiyatListesi>(lid, "Fiyat listesi");
        // Discount must lie in 0–90 and payment term in 0–365 days, both inclusive.
        if (g.IskontoYuzde is < 0 or > 90 || g.VadeGun is < 0 or > 365)
            throw Hata("İskonto (0–90) ya da vade (0–365 gün) geçersiz.");
        // Upsert keyed on CariId, so each dealer has at most one condition row created through
        // here.
        var kayit = Db.BayiKosullari.FirstOrDefault(x => x.CariId == g.CariId)
                    ?? Db.BayiKosullari.Add(new BayiKosul { CariId = g.CariId }).Entity;
        kayit.ListeId = g.ListeId;
        kayit.IskontoYuzde = g.IskontoYuzde;
        kayit.VadeGun = g.VadeGun;
        kayit.Bolge = Temiz(g.Bolge, 60);
        kayit.SevkAdresi = Temiz(g.SevkAdresi, 300);
        Db.SaveChanges();
        return kayit;
    }

    /// <summary>
    /// No permission check here, because FiyatBul and Sevk call it internally.
    /// </summary>
    public BayiKosul? Bayi(int cariId) => Db.BayiKosullari.AsNoTracking().FirstOrDefault(x => x.CariId == cariId);
    public List<BayiKosul> Bayiler()
    {
        Gor();
        return Db.BayiKosullari.AsNoTracking().ToList();
    }

    /// <summary>Bayinin taban fiyatı: listede (kademeye uyan) → ürün kartı; bayi iskontosu + uygun kampanya.</summary>
    public BulunanFiyat FiyatBul(int cariId, int urunId, decimal miktar)
    {
        var bayi = Bayi(cariId);
        BulunanFiyat? kaynak = null;
        // The list applies only when the dealer has one assigned and it is active; an inactive
        // list falls through to the product card price.
        if (bayi?.ListeId is { } lid && Db.FiyatListeleri.AsNoTracking().Any(x => x.Id == lid && x.Aktif))
        {
            // The quantity filter runs in memory and the highest qualifying tier wins: with tiers
            // 1, 10 and 50 and quantity 25, the tier-10 price is used and labelled "10+ kademe".
            var k = Db.FiyatListeKalemleri.AsNoTracking().Where(x => x.ListeId == lid && x.UrunId == urunId).ToList()
                .Where(x => x.MinMiktar <= miktar)
                .OrderByDescending(x => x.MinMiktar).FirstOrDefault();
            if (k != null)
                kaynak = new BulunanFiyat(k.FiyatKurus, bayi.IskontoYuzde, k.MinMiktar > 1 ? $"liste · {k.MinMiktar:0.##}+ kademe" : "liste");
        }

        // The product is loaded even when a list price was found, because its category is needed
        // for campaign matching.
        var u = Bul<Urun>(urunId, "Ürün");
        // Fallback is the product card price with the dealer discount, or 0% when the dealer has
        // no condition row.
        kaynak ??= new BulunanFiyat(u.SatisFiyatKurus, bayi?.IskontoYuzde ?? 0, "ürün kartı");

        var kampanya = KampanyaBul(u, bayi?.Bolge ?? "", miktar);
        if (kampanya != null)
        {
            // Discounts compound rather than add: dealer 10% and campaign 5% give 100 − 90 × 95 /
            // 100 = 14.5%, rounded to two decimals.
            var toplam = Math.Round(100 - ((100 - kaynak.IskontoYuzde) * (100 - kampanya.EkIskontoYuzde) / 100m), 2);
            kaynak = kaynak with { IskontoYuzde = toplam, Kaynak = kaynak.Kaynak + $" · kampanya {kampanya.Ad} (+%{kampanya.EkIskontoYuzde:0.##})" };
        }
        return kaynak;
    }

    /// <summary>
    /// Only active campaigns whose start and end dates include today are loaded. Product-specific
    /// ones must match this product. Product-less ones match an empty or equal category, and the
    /// region must be empty or equal, both compared case-insensitively under the current culture.
    /// Quantity must reach MinMiktar, and the largest extra discount wins.
    /// </summary>
    private ToptanKampanya? KampanyaBul(Urun u, string bolge, decimal miktar)
    {
        var bugun = Bugun;
        return Db.ToptanKampanyalari.AsNoTracking()
            .Where(x => x.Aktif && x.Baslangic <= bugun && x.Bitis >= bugun).ToList()
            .Where(x => (x.UrunId == u.Id || (x.UrunId == null && (x.Kategori == "" || string.Equals(x.Kategori, u.Kategori, StringComparison.CurrentCultureIgnoreCase))))
                        && (x.Bolge == "" || string.Equals(x.Bolge, bolge, StringComparison.CurrentCultureIgnoreCase))
                        && miktar >= x.MinMiktar)
            .OrderByDescending(x => x.EkIskontoYuzde).FirstOrDefault();
    }

    // --- Kampanyalar ---
    public List<ToptanKampanya> Kampanyalar()
    {
        Gor();
        return Db.ToptanKampanyalari.AsNoTracking().OrderByDescending(x => x.Bitis).ToList();
    }

    public ToptanKampanya KampanyaKaydet(ToptanKampanya g)
    {
        // Saving a campaign requires both the general write permission and the price permission.
        Yaz();
        O.Yaz("toptan", "toptan.fiyat");
        if (string.IsNullOrWhiteSpace(g.Ad))
            throw Hata("Kampanyaya ad verin.");
        // Zero is rejected, so the accepted range is above 0 up to 50 inclusive.
        if (g.EkIskontoYuzde is <= 0 or > 50)
            throw Hata("Ek iskonto %0–50 arasında olmalı.");
        if (g.MinMiktar < 0)
            throw Hata("En az miktar eksi olamaz.");
        if (g.Bitis < g.Baslangic)
            throw Hata("Bitiş başlangıçtan önce olamaz.");
        if (g.UrunId is int uid)
            Bul<Urun>(uid, "Ürün");
        var kayit = g.Id == 0 ? Db.ToptanKampanyalari.Add(new ToptanKampanya()).Entity : Bul<ToptanKampanya>(g.Id, "Kampanya");
        kayit.Ad = Temiz(g.Ad, 120);
        kayit.UrunId = g.UrunId;
        // Category is kept only for product-less campaigns; a product-specific campaign stores an
        // empty category, which KampanyaBul ignores for it anyway.
        kayit.Kategori = g.UrunId == null ? Temiz(g.Kategori, 80) : "";
        kayit.Bolge = Temiz(g.Bolge, 60);
        kayit.MinMiktar = g.MinMiktar;
        kayit.EkIskontoYuzde = g.EkIskontoYuzde;
        kayit.Baslangic = g.Baslangic;
        kayit.Bitis = g.Bitis;
        kayit.Aktif = g.Aktif;
        Db.SaveChanges();
        return kayit;
    }

    /// <summary>
    /// Net amount in kuruş after discount, rounded half away from zero: 3 × 1250 at 10% gives 3375.
    /// </summary>
    private static long Tutar(decimal miktar, long fiyat, decimal isk) =>
        (long)Math.Round(miktar * fiyat * (100 - isk) / 100m, MidpointRounding.AwayFromZero);

    // --- Sipariş ---
    public ToptanSiparis SiparisAl(int cariId, IReadOnlyList<SiparisSatir> satirlar, string not = "")
    {
        Yaz();
        Bul<Cari>(cariId, "Bayi");
        if (satirlar.Count == 0)
            throw Hata("En az bir ürün ekleyin.");
        // FiyatKurus and IskontoYuzde are optional per-line overrides; null means the value from
        // FiyatBul is used.
        if (satirlar.Any(x => x.Miktar <= 0 || x.FiyatKurus is < 0 || x.IskontoYuzde is < 0 or > 100))
            throw Hata("Miktar / fiyat / iskonto geçersiz.");
        // Özel fiyat ya da iskonto girilen satır varsa fiyat yetkisi gerekir.
        if (satirlar.Any(x => x.FiyatKurus != null || x.IskontoYuzde != null))
            O.Yaz("toptan", "toptan.fiyat");
        var siparis = Db.Islem(() =>
        {
            // The order number comes from the "TS" sequence, and the date is today.
            var s = Db.ToptanSiparisleri.Add(new ToptanSiparis { No = Db.SiradakiNo("TS"), CariId = cariId, Tarih = Bugun, Not = Temiz(not, 1000) }).Entity;
            // Saved before the lines so the order's generated Id is available as SiparisId.
            Db.SaveChanges();
            long toplam = 0;
            foreach (var g in satirlar)
            {
                var u = Bul<Urun>(g.UrunId, "Ürün");
                var taban = FiyatBul(cariId, u.Id, g.Miktar);
                var fiyat = g.FiyatKurus ?? taban.FiyatKurus;
                var isk = g.IskontoYuzde ?? taban.IskontoYuzde;
                // A line that still has no price after the fallbacks throws inside the Islem call,
                // so no order is returned.
                if (fiyat <= 0)
                    throw Hata(u.Ad + " için fiyat yok (listede ya da ürün kartında).");
                Db.ToptanSiparisKalemleri.Add(new ToptanSiparisKalem { SiparisId = s.Id, UrunId = u.Id, Ad = u.Ad, Miktar = g.Miktar, BirimFiyatKurus = fiyat, IskontoYuzde = isk, KdvOran = u.KdvOran });
                toplam += Tutar(g.Miktar, fiyat, isk);
            }
            // The stored total excludes VAT; each line keeps its own KdvOran for later use.
            s.ToplamKurus = toplam;

            // Bayinin risk limiti var ve bu kullanıcı açık alacağı göremiyorsa onaysız geçmesin.
            if (O.ModulAcik("muhasebe") && !O.Var("muhasebe.gor")
                && Db.CariRiskLimitleri.Any(x => x.CariId == cariId))
            {
                s.RiskUyari = "Bayinin risk limiti var; açık alacak bu kullanıcının yetkisiyle görülemedi — onay gerekir.";
            }
            else if (O.ModulAcik("muhasebe"))
            {
                var risk = new FinansAnalizServisi(Db, O).Risk(cariId, toplam);
                if (risk.Asti)
                    s.RiskUyari = $"Risk limiti {Ortak.Para.Yaz(risk.Limit)} aşılıyor: açık alacak {Ortak.Para.Yaz(risk.AcikAlacak)} + çek/senet {Ortak.Para.Yaz(risk.Portfoy)} + bu sipariş {Ortak.Para.Yaz(toplam)} (KDV hariç).";
            }
            Db.SaveChanges();
            // The notification key includes the order Id, and it is only sent when a warning was
            // set.
            if (s.RiskUyari != "")
                Bildir($"toptan.risk:{s.Id}", "toptan", "Risk limiti aşan sipariş", s.No + ": onay bekliyor.");
            Db.SaveChanges();
            return s;
        });
        return siparis;
    }

    /// <summary>Onay: stok düşümü bu aşamada (sevkte) yapılır, onay uyarı/izin tarafı.</summary>
    public void Onayla(int id)
    {
        Yaz();
        var s = Bul<ToptanSiparis>(id, "Sipariş");
        // Only orders still in Alindi can be approved; approval itself changes no stock or
        // quantities.
        if (s.Durum != ToptanSiparisDurumu.Alindi)
            throw Hata("Sipariş onay beklemiyor.");
        if (s.RiskUyari != "")
            O.Yaz("toptan", "toptan.fiyat"); // risk aşan siparişi onaylamak parasal yetki
        s.Durum = ToptanSiparisDurumu.Onaylandi;
        // The approver's name and an audit entry record who approved and whether a risk warning
        // was present.
        s.Onaylayan = O.Kullanici.AdSoyad;
        Db.SaveChanges();
        Db.Kaydet("toptan.onay", "ToptanSiparis", s.No, s.RiskUyari == "" ? "" : "risk uyarısıyla");
    }

    /// <summary>Sevk: stok çıkışı + sevk faturası (ön muhasebe) birlikte; kısmi sevk desteklenir (bakiye kalır).
    /// Tarih boşsa bugün; ileri tarihli sevk girilemez.</summary>
    public ToptanSevk Sevk(int id, IReadOnlyDictionary<int, decimal> kalemMiktar, DateOnly? tarih = null)
    {
        Yaz();
        // The date defaults to today, and a future date is rejected.
        var gun = tarih ?? Bugun;
        if (gun > Bugun)
            throw Hata("İleri tarihli sevk girilemez.");
        // At least one quantity must be positive and none negative; zero entries are skipped in
        // the loop below.
        if (kalemMiktar.Count == 0 || kalemMiktar.Values.Any(x => x < 0) || kalemMiktar.Values.All(x => x == 0))
            throw Hata("Sevk miktarlarını yazın.");
        // A shipment always creates a sales document, so the accounting module and its write
        // permission are required.
        if (!O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz"))
            throw Hata("Sevk faturası için ön muhasebe yetkisi gerekir.");
        // The shipment date is checked before the Islem block, so a rejected date leaves nothing
        // changed.
        KilitDenetle(gun);
        return Db.Islem(() =>
        {
            var s = Bul<ToptanSiparis>(id, "Sipariş");
            // Only approved or partially shipped orders can ship.
            if (s.Durum is not (ToptanSiparisDurumu.Onaylandi or ToptanSiparisDurumu.KismiSevk))
                throw Hata("Sevk için sipariş onaylanmış olmalı.");
            var kalemler = Db.ToptanSiparisKalemleri.Where(x => x.SiparisId == s.Id).ToList();
            var fatura = new List<BelgeKalem>();
            foreach (var (kid, miktar) in kalemMiktar.Where(x => x.Value > 0))
            {
                var k = kalemler.FirstOrDefault(x => x.Id == kid) ?? throw Hata("Kalem bu siparişe ait değil.");
                // A line cannot ship more than is left: ordered 10 with 4 shipped allows at most
                // 6.
                if (miktar > k.Miktar - k.SevkMiktar)
                    throw Hata($"{k.Ad}: kalan {k.Miktar - k.SevkMiktar:0.##}.");
                k.SevkMiktar += miktar;
                // The document line carries gross price plus a separate discount, so the net
                // matches Tutar: 3 × 1250 at 10% gives gross 3750, IndirimKurus 375 and net 3375.
                var brut = (long)Math.Round(miktar * k.BirimFiyatKurus, MidpointRounding.AwayFromZero);
                fatura.Add(new BelgeKalem
                {
                    Aciklama = k.Ad,
                    UrunId = k.UrunId,
                    Miktar = miktar,
                    Birim = Db.Urunler.AsNoTracking().Where(x => x.Id == k.UrunId).Select(x => x.Birim).First(),
                    BirimFiyatKurus = k.BirimFiyatKurus,
                    IndirimKurus = brut - Tutar(miktar, k.BirimFiyatKurus, k.IskontoYuzde),
                    KdvOran = k.KdvOran
                });
            }

            // The due date is the shipment date plus the dealer's term; a 0 term or no condition
            // row leaves it empty.
            var vade = Bayi(s.CariId)?.VadeGun ?? 0;
            // KdvDahil is false because order prices exclude VAT; the shipment amount is the
            // document's GenelKurus.
            var belge = new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
            {
                Tur = BelgeTuru.Satis, CariId = s.CariId, Tarih = gun,
                Vade = vade > 0 ? gun.AddDays(vade) : null,
                KdvDahil = false, Aciklama = s.No + " sevk", Kalemler = fatura
            });
            var sevk = Db.ToptanSevkleri.Add(new ToptanSevk { No = Db.SiradakiNo("TV"), SiparisId = s.Id, Tarih = gun, BelgeId = belge.Id, TutarKurus = belge.GenelKurus, Yapan = O.Kullanici.AdSoyad }).Entity;
            // The order becomes Sevkedildi only when every line is fully shipped; otherwise it
            // stays KismiSevk.
            s.Durum = kalemler.All(x => x.SevkMiktar >= x.Miktar) ? ToptanSiparisDurumu.Sevkedildi : ToptanSiparisDurumu.KismiSevk;
            Db.SaveChanges();
            Db.Kaydet("toptan.sevk", "ToptanSiparis", s.No, $"{sevk.No} · {Ortak.Para.Yaz(belge.GenelKurus)}");
            return sevk;
        });
    }

    /// <summary>İptal: sevk edilmemişse iptal; kısmi sevk varsa kalan kapatılır (Sevkedildi olarak kapanır).</summary>
    public void Iptal(int id, string neden)
    {
        Yaz();
        if (string.IsNullOrWhiteSpace(neden))
            throw Hata("Nedeni yazın.");
        var s = Bul<ToptanSiparis>(id, "Sipariş");
        if (s.Durum is ToptanSiparisDurumu.Sevkedildi or ToptanSiparisDurumu.Iptal)
            throw Hata("Sipariş kapalı.");
        // For a partial shipment, each line's quantity is cut down to what was shipped, so nothing
        // remains open and the order closes as shipped, not cancelled.
        if (s.Durum == ToptanSiparisDurumu.KismiSevk)
        {
            foreach (var k in Db.ToptanSiparisKalemleri.Where(x => x.SiparisId == s.Id)) k.Miktar = k.SevkMiktar;
            s.Durum = ToptanSiparisDurumu.Sevkedildi;
            // 280 characters plus the 17-character prefix stays within the 300 used in the other
            // branch.
            s.IptalNedeni = "Kalan kapatıldı: " + Temiz(neden, 280);
        }
        else
        {
            s.Durum = ToptanSiparisDurumu.Iptal;
            s.IptalNedeni = Temiz(neden, 300);
        }
        Db.SaveChanges();
        Db.Kaydet("toptan.iptal", "ToptanSiparis", s.No, s.IptalNedeni);
    }

    public List<ToptanSiparis> Siparisler(bool kapali = false)
    {
        Gor();
        // With kapali false, only Alindi, Onaylandi and KismiSevk are returned; with true, every
        // order is returned.
        return Db.ToptanSiparisleri.AsNoTracking()
            .Where(x => kapali || x.Durum == ToptanSiparisDurumu.Alindi || x.Durum == ToptanSiparisDurumu.Onaylandi || x.Durum == ToptanSiparisDurumu.KismiSevk)
            .OrderByDescending(x => x.Id).ToList();
    }

    public List<ToptanSiparisKalem> Kalemler(int siparisId)
    {
        Gor();
        return Db.ToptanSiparisKalemleri.AsNoTracking().Where(x => x.SiparisId == siparisId).OrderBy(x => x.Id).ToList();
    }

    public List<ToptanSevk> Sevkler(int siparisId)
    {
        Gor();
        return Db.ToptanSevkleri.AsNoTracking().Where(x => x.SiparisId == siparisId).OrderBy(x => x.Id).ToList();
    }

    /// <summary>Açık siparişler + bekleme süreleri + kalan tutar (en bayat en üstte).</summary>
    public List<BekleyenSevk> Bekleyenler()
    {
        Gor();
        // Alindi orders are excluded, so only approved work waiting to ship is listed.
        var acik = Db.ToptanSiparisleri.AsNoTracking().Where(x => x.Durum == ToptanSiparisDurumu.Onaylandi || x.Durum == ToptanSiparisDurumu.KismiSevk).ToList();
        var ids = acik.Select(x => x.Id).ToList();
        var kalemler = Db.ToptanSiparisKalemleri.AsNoTracking().Where(x => ids.Contains(x.SiparisId)).ToList().ToLookup(x => x.SiparisId);
        var cariler = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Remaining quantity and net amount use what is still unshipped on each line, and Gun is
        // the number of days since the order date; for example, an order dated 12 days ago sorts
        // above one from 3 days ago.
        return acik.Select(s => new BekleyenSevk(s, cariler.GetValueOrDefault(s.CariId, ""),
                kalemler[s.Id].Sum(k => k.Miktar - k.SevkMiktar),
                kalemler[s.Id].Sum(k => Tutar(k.Miktar - k.SevkMiktar, k.BirimFiyatKurus, k.IskontoYuzde)),
                Bugun.DayNumber - s.Tarih.DayNumber))
            .OrderByDescending(x => x.Gun).ToList();
    }

    /// <summary>Bayi satış raporu: sipariş tutarı (KDV hariç) + sevk faturası toplamı (KDV dahil), dönem içindeki siparişlerden ve sevklerden.</summary>
    public RaporTablo BayiRaporu(DateOnly bas, DateOnly bit)
    {
        Gor();
        var cariler = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Orders are filtered by order date and shipments by shipment date, so a shipment can
        // count in a period whose order fell earlier.
        var siparisler = Db.ToptanSiparisleri.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit && x.Durum != ToptanSiparisDurumu.Iptal).ToList();
        var sevkler = Db.ToptanSevkleri.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit).ToList();
        // Maps every order, not only those in range, so a shipment can always be traced back to
        // its dealer.
        var sid = Db.ToptanSiparisleri.AsNoTracking().ToDictionary(x => x.Id, x => x.CariId);
        var t = new RaporTablo { Baslik = "Bayi satışları", AltBaslik = Ortak.Tarih.Yaz(bas) + " – " + Ortak.Tarih.Yaz(bit),
            Sutunlar =
            [
                new Sutun("Bayi", SutunTuru.Metin, 1.8),
                new Sutun("Bölge", SutunTuru.Metin, 1),
                new Sutun("Sipariş", SutunTuru.Sayi),
                new Sutun("Sipariş tutarı (KDV hariç)", SutunTuru.Para),
                new Sutun("Sevk faturası (KDV dahil)", SutunTuru.Para)
            ]
        };
        var kosullar = Db.BayiKosullari.AsNoTracking().ToDictionary(x => x.CariId);
        // One row for each dealer who had either an order or a shipment in the period.
        foreach (var g in siparisler.Select(x => x.CariId).Union(sevkler.Select(x => sid[x.SiparisId])).Distinct())
            t.Satirlar.Add([cariler.GetValueOrDefault(g, ""), kosullar.TryGetValue(g, out var k) ? k.Bolge : "",
                siparisler.Count(x => x.CariId == g), siparisler.Where(x => x.CariId == g).Sum(x => x.ToplamKurus), sevkler.Where(x => sid[x.SiparisId] == g).Sum(x => x.TutarKurus)]);
        return t;
    }
}
