/*
 * Runs retail point-of-sale work: it builds colour-by-size product variants, rings up baskets,
 * applies campaign and loyalty-point discounts, takes refunds and reports daily totals. A sale
 * runs inside one Db.Islem: it prices the lines, resolves the best campaign per line, and spreads
 * the manual and point discount across the lines. It then writes a KDV-inclusive sales document
 * through MuhasebeServisi, records the POS sale, posts each payment as a cash-desk collection and
 * books loyalty points. A refund reverses this. It raises the per-line refunded quantity, returns
 * the stock, writes an expense document and a payment, and takes back a share of the earned
 * points. The reports read the POS sale, payment and refund tables by calendar day.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Hazır İş Yeri (perakende): varyant matrisi + kasa (POS) satışı.</summary>
public sealed class PerakendeServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Settings key for how many loyalty points each full 100 TL spent earns; 0 turns the point
    /// system off.
    /// </summary>
    public const string SadakatOranAnahtar = "sadakat.puan_100tl";
    /// <summary>
    /// Settings key for how many kuruş one point is worth when it is spent as a discount.
    /// </summary>
    public const string SadakatDegerAnahtar = "sadakat.puan_kurus";

    /// <summary>
    /// Read-permission check on the perakende module that the listing and report methods call
    /// first.
    /// </summary>
    void Gor() => O.Gor("perakende", "pos.gor");

    /// <summary>Satış/iade kasada STOK + faturayla birlikte çıkar — ön muhasebe açık ve yazma yetkisi şart.</summary>
    void MuhasebeSart()
    {
        // Both conditions are required: the muhasebe module must be on and the user must have its
        // write permission, because each sale and refund also writes an accounting document and
        // cash movement.
        if (!O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz"))
            throw Hata("Kasada satış / iade için ön muhasebe yetkisi gerekir.");
    }

    #region Varyant matrisi

    /// <summary>Renk × beden matrisinden toplu kartlar: (grup altyapısı + her kombinasyon için bir stokkart).
    /// <paramref name="grupId"/> verilirse mevcut gruba ekler.</summary>
    public VaryantGrup VaryantOlustur(string ad, string kategori, IReadOnlyList<string> renkler,
        IReadOnlyList<string> bedenler, string birim, long satisFiyat, long alisFiyat = 0, int kdv = 20, int? grupId = null)
    {
        // Needs the variant-management write permission, not just POS access.
        O.Yaz("perakende", "varyant.yonet");
        ad = Temiz(ad, 120);
        if (ad.Length == 0) throw Hata("Ürün adını yazın.");
        var r = renkler.Select(x => Temiz(x, 30)).Where(x => x != "").Distinct().ToList();
        // An empty colour list becomes a single blank colour, so a product with sizes only still
        // gets one row per size.
        if (r.Count == 0) r.Add("");
        var b = bedenler.Select(x => Temiz(x, 20)).Where(x => x != "").Distinct().ToList();
        if (b.Count == 0) b.Add("");
        // The cap applies to the full cross product, so 20 colours × 20 sizes is the largest
        // square matrix allowed.
        if (r.Count * b.Count > 400) throw Hata("En çok 400 varyant.");
        // Both lists empty leaves only the blank-by-blank combination, which would be a single
        // unnamed variant, so it is rejected.
        if (r.Count * b.Count == 1 && r[0] == "" && b[0] == "") throw Hata("En az bir renk ya da beden yazın.");
        if (satisFiyat < 0 || alisFiyat < 0) throw Hata("Fiyat geçersiz.");
        return Db.Islem(() =>
        {
            // With grupId, the existing group's Ad and Kategori name the new cards, and the ad and
            // kategori arguments are used only for validation.
            var g = grupId is { } v ? Bul<VaryantGrup>(v, "Varyant grubu")
                : Db.VaryantGruplari.Add(new VaryantGrup { Kod = Db.SiradakiNo("VG"), Ad = ad, Kategori = Temiz(kategori, 80) }).Entity;
            // Saving here gives a new group its Id before the existing-combination query and the
            // UrunVaryant rows use g.Id.
            Db.SaveChanges();
            StokServisi st = new(Db, O);
            // Combinations already in the group are skipped, so calling again with overlapping
            // colours or sizes only adds the missing ones.
            var mevcut = Db.UrunVaryantlari.Where(x => x.GrupId == g.Id)
                .Select(x => new { x.Renk, x.Beden }).ToList();
            foreach (var rr in r)
                foreach (var bb in b)
                    if (!mevcut.Any(x => x.Renk == rr && x.Beden == bb))
                    {
                        // Each combination becomes its own stock card through
                        // StokServisi.UrunKaydet, with the same prices, unit and KDV rate for all
                        // of them.
                        var u = st.UrunKaydet(new Urun
                        {
                            Ad = $"{g.Ad} {rr} {bb}".Replace("  ", " ").Trim(), Kategori = g.Kategori, Tur = UrunTuru.TicariUrun,
                            Birim = birim, SatisFiyatKurus = satisFiyat, AlisFiyatKurus = alisFiyat, KdvOran = kdv, Aktif = true
                        });
                        // The link row ties the new card to its group and to its colour and size
                        // cell.
                        Db.UrunVaryantlari.Add(new UrunVaryant { UrunId = u.Id, GrupId = g.Id, Renk = rr, Beden = bb });
                    }
            Db.SaveChanges();
            return g;
        });
    }

    public List<VaryantGrup> VaryantGruplari()
    {
        Gor();
        // Only active groups are listed, sorted by name.
        return Db.VaryantGruplari.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).ToList();
    }

    public VaryantMatris Matris(int grupId)
    {
        Gor();
        var g = Bul<VaryantGrup>(grupId, "Varyant grubu");
        // Variant rows are ordered by UrunId, so the colour and size headers keep the order in
        // which the cards were created.
        var satir = Db.UrunVaryantlari.AsNoTracking().Where(x => x.GrupId == g.Id).OrderBy(x => x.UrunId).ToList();
        StokServisi st = new(Db, O);      // stok yalnız stok modülü açıkken — kapalıysa sorgu yok
        bool stokAcik = O.ModulAcik("stok");
        // The cell key is the (Renk, Beden) pair, and ToDictionary throws if a group holds the
        // same pair twice. Stock is reported as 0 when the stock module is off.
        var hucre = satir.ToDictionary(x => (x.Renk, x.Beden), x => (x.UrunId, Stok: stokAcik ? st.Stok(x.UrunId) : 0m));
        // Row and column headers are the distinct colours and sizes actually present, so a
        // combination that was never created is simply absent from the cell dictionary.
        return new VaryantMatris(g, satir.Select(x => x.Renk).Distinct().ToList(), satir.Select(x => x.Beden).Distinct().ToList(), hucre);
    }

    #endregion

    #region Satış

    /// <summary>Barkod ya da ürün koduyla bul (varyant senaryosu: BT-TISORT-SIYAH-M → kart).</summary>
    public Urun? UrunBul(string anahtar)
    {
        Gor();
        // A null key is treated as empty, and an empty key returns null without querying.
        anahtar = (anahtar ?? "").Trim();
        if (anahtar.Length == 0) return null;
        // An exact barcode or product-code match wins. Only when neither matches is an exact name
        // tried, and inactive cards are never returned.
        return Db.Urunler.AsNoTracking().FirstOrDefault(x => x.Aktif && (x.Barkod == anahtar || x.Kod == anahtar))
            ?? Db.Urunler.AsNoTracking().FirstOrDefault(x => x.Aktif && x.Ad == anahtar);
    }

    /// <summary>Sepeti tek satışta işle — Satış belgesi (stok + fatura + gelir kaydı) otomatik, ödemeler kasalara.
    /// <paramref name="puanKullan"/>: müşterinin puanını indirime (1 puan = ayarlı kuruş) çevir.</summary>
    public PosSatis Satis(IReadOnlyList<SepetSatir> sepet, IReadOnlyList<OdemeGirdi> odemeler, int? cariId = null, long indirimKurus = 0, long puanKullan = 0)
    {
        // Requires the POS sale write permission plus the accounting check below. All input
        // validation happens before the transaction opens.
        O.Yaz("perakende", "pos.satis");
        MuhasebeSart();
        if (sepet.Count == 0) throw Hata("Sepet boş.");
        // A zero or negative quantity is rejected. A null unit price passes here and falls back to
        // the card price later.
        if (sepet.Any(x => x.Miktar <= 0 || x.BirimFiyatKurus < 0)) throw Hata("Miktar / fiyat geçersiz.");
        if (odemeler.Any(x => x.TutarKurus <= 0)) throw Hata("Ödeme tutarı sıfırdan büyük olmalı.");
        if (indirimKurus < 0 || puanKullan < 0) throw Hata("İndirim geçersiz.");
        // Loyalty settings are read once; oran controls earning and the point-balance check, and
        // deger converts spent points to kuruş.
        var (oran, deger) = SadakatAyari();
        if (puanKullan > 0)
        {
            if (cariId is null) throw Hata("Puan kullanmak için müşteriyi seçin.");
            if (oran <= 0) throw Hata("Müşteri puanı kapalı (Kampanyalar › Müşteri puanı).");
            // Points can only be spent by a chosen customer, while earning is on, and up to the
            // balance summed from their point movements.
            if (puanKullan > PuanBakiye(cariId.Value)) throw Hata($"Müşterinin puanı yetmiyor (bakiye {PuanBakiye(cariId.Value):N0}).");
        }
        return Db.Islem(() =>
        {
            // Each distinct product is loaded once; Bul is called for every id in the basket
            // before any pricing.
            var urun = sepet.Select(x => x.UrunId).Distinct().ToDictionary(i => i, i => Bul<Urun>(i, "Ürün"));
            // A line's own BirimFiyatKurus overrides the card's SatisFiyatKurus only when it is
            // given.
            var satirFiyat = sepet.Select(x => (x, Fiyat: x.BirimFiyatKurus ?? urun[x.UrunId].SatisFiyatKurus)).ToList();
            // The error names the first line whose resolved price is zero or below.
            if (satirFiyat.Any(x => x.Fiyat <= 0)) throw Hata(urun[satirFiyat.First(x => x.Fiyat <= 0).x.UrunId].Ad + " için satış fiyatı yok.");
            // kampanya çözümü (perakende): satır başına en iyi kural
            var indirimler = KampanyaDizi(satirFiyat.Select(x => (x.x.UrunId, x.x.Miktar, x.Fiyat)).ToList(), urun);
            // hamlar holds the campaign discount per line, by basket index; a line without a
            // campaign contributes 0.
            var hamlar = indirimler.Select(x => x.IndirimTutar).ToList();
            // tutar is the sum of rounded line totals minus the campaign discounts. For example, 2
            // × 1 250 kuruş plus 1 × 800 kuruş less a 250 kuruş campaign gives 3 050.
            long tutar = satirFiyat.Sum(x => (long)Math.Round(x.x.Miktar * x.Fiyat, MidpointRounding.AwayFromZero)) - hamlar.Sum();
            // For example, spending 150 points at 5 kuruş each adds 750 kuruş to the manual
            // discount.
            long puanIndirim = puanKullan * deger;          // puanın TL karşılığı
            indirimKurus += puanIndirim;
            // The combined discount must stay strictly below tutar, so the amount to pay is at
            // least 1 kuruş.
            if (indirimKurus >= tutar) throw Hata(puanIndirim > 0 ? "İndirim + puan tutardan büyük olamaz." : "İndirim tutardan büyük olamaz.");
            long odenecek = tutar - indirimKurus;           // müşterinin ödemesi gereken
            long nakitVerilen = odemeler.Sum(x => x.TutarKurus);
            // Only payments whose method is "Nakit" are summed here; change can come only out of
            // cash.
            long nakitDisi = odemeler.Where(x => x.Yontem == "Nakit").Sum(x => x.TutarKurus);
            long paraUstu = nakitVerilen - odenecek;
            // Overpayment is allowed only up to the cash handed over. With 1 000 kuruş due, a 1
            // 200 kuruş card payment alone is refused, while 200 card plus 1 000 cash gives 200
            // change.
            if (paraUstu > nakitDisi) throw Hata("Kart / havale ödemesi tutarı aşamaz; fazlası yalnız nakitte para üstü olur.");
            // A shortfall is accepted only when a customer is chosen, because the unpaid part
            // stays on that customer's account.
            if (paraUstu < 0 && cariId is null) throw Hata("Eksik ödeme " + Para.Yaz(-paraUstu) + ". Veresiye için müşteri seçin.");
            MuhasebeServisi mu = new(Db, O);
            // Without a chosen customer, the document and collections go to the shared walk-in
            // customer. PosSatis.CariId stays null, so no points are earned.
            var perakende = cariId ?? RandevuServisi.PerakendeCari(Db, mu).Id;
            // 1) Satış belgesi (fatura + cari + stok hareketi) — KDV oranı ürün kartından
            var kalemler = new List<BelgeKalem>();
            long indirimKalan = indirimKurus;        // toplam indirim satırlara orantılı dağılır (belge geçerliliği)
            for (int t = 0; t < satirFiyat.Count; t++)
            {
                var (x, fiyat) = satirFiyat[t];
                long tutaS = (long)Math.Round(x.Miktar * fiyat, MidpointRounding.AwayFromZero) - hamlar[t];
                // Each line except the last gets indirimKurus × line total / tutar, rounded down,
                // and the last line takes what is left so the shares add up exactly. For example,
                // 1 000 over lines of 6 000 and 4 000 gives 600, then 400.
                long payi = t == satirFiyat.Count - 1 ? indirimKalan : (tutar > 0 ? indirimKurus * tutaS / tutar : 0);
                indirimKalan -= payi;
                // The winning campaign's name is shown in brackets after the product name on the
                // document line.
                string? kk = indirimler[t].Ad;
                kalemler.Add(new BelgeKalem
                {
                    Aciklama = urun[x.UrunId].Ad + (kk is null ? "" : " (" + kk + ")"), UrunId = x.UrunId,
                    Miktar = x.Miktar, Birim = urun[x.UrunId].Birim, BirimFiyatKurus = fiyat, IndirimKurus = payi + hamlar[t],
                    KdvOran = urun[x.UrunId].KdvOran
                });
            }
            // The document is KDV-inclusive and dated today. Each line carries both the campaign
            // discount and its share of the manual and point discount.
            var belge = mu.BelgeKaydet(new Belge { Tur = BelgeTuru.Satis, CariId = perakende, Tarih = Bugun, KdvDahil = true,
                Aciklama = "Kasa satışı", Kalemler = kalemler }, false);
            // The sale total is taken from the document's GenelKurus, and negative paraUstu (a
            // shortfall) is stored as zero change.
            PosSatis satis = Db.PosSatislari.Add(new PosSatis
            {
                No = Db.SiradakiNo("PS"), Zaman = Simdi, CariId = cariId, BelgeId = belge.Id,
                ToplamKurus = belge.GenelKurus, ParaUstuKurus = Math.Max(0, paraUstu), Kasiyer = O.Kullanici.AdSoyad
            }).Entity;
            Db.SaveChanges();                               // PosSatis Id'si FK'lar için gerekli
            // POS lines keep the undiscounted unit price; Iade later raises their IadeMiktar to
            // track what has already been returned.
            foreach (var (x, fiyat) in satirFiyat)
                Db.PosSatisKalemleri.Add(new PosSatisKalem { SatisId = satis.Id, UrunId = x.UrunId, Ad = urun[x.UrunId].Ad, Miktar = x.Miktar, BirimFiyatKurus = fiyat });
            // 3) Ödemeler → kasa Tahsilat (nakitte para üstü düşülür)
            long padup = Math.Max(0, paraUstu);
            // Non-cash payments come first and cash last, so the change is deducted only from
            // cash.
            foreach (var o in odemeler.OrderBy(x => x.Yontem == "Nakit" ? 1 : 0))
            {
                long k = o.TutarKurus;
                // For example, with 300 change and cash payments of 200 and 500, the first drops
                // to 0 and is skipped, and the second is posted as 400.
                if (o.Yontem == "Nakit" && padup > 0) { long ust = Math.Min(padup, k); k -= ust; padup -= ust; }
                if (k > 0)
                {
                    var h = mu.HareketKaydet(new Hareket { Tur = HareketTuru.Tahsilat, Tarih = Bugun, HesapId = o.HesapId,
                        CariId = perakende, BelgeId = belge.Id, TutarKurus = k, Yontem = Temiz(o.Yontem, 30), Aciklama = satis.No });
                    // PosOdeme stores the net amount after change, which is what GunSonu later
                    // totals per method.
                    Db.PosOdemeleri.Add(new PosOdeme { SatisId = satis.Id, HesapId = o.HesapId, Yontem = Temiz(o.Yontem, 30), TutarKurus = k, HareketId = h.Id });
                }
            }
            // Sadakat: 100 TL'ye X puan (yalnız seçili müşteri; “Perakende müşteri” hariç)
            // Puan: kullanılan düşer, alışveriş sonrası kazanılanı eklenir
            if (cariId is int scar)
            {
                // Spent points are stored as a negative movement tied to this sale, with their
                // kuruş value in the description.
                if (puanKullan > 0)
                    Db.SadakatHareketleri.Add(new SadakatHareket { CariId = scar, Zaman = Simdi, Puan = -puanKullan, PosSatisId = satis.Id,
                        Aciklama = satis.No + " puan kullanımı (" + Para.Yaz(puanIndirim) + ")" });
                // Points are earned on the paid amount in whole 100 TL steps: 25 000 kuruş paid
                // with oran 5 gives 25 000 / 10 000 = 2 steps, so 10 points. The discount from
                // spent points lowers this base.
                long hedef = oran > 0 ? (tutar - indirimKurus) / 10_000 * oran : 0;
                if (hedef > 0)
                    Db.SadakatHareketleri.Add(new SadakatHareket { CariId = scar, Zaman = Simdi, Puan = hedef, PosSatisId = satis.Id,
                        Aciklama = satis.No + " alışveriş" });
            }
            // Lines, payments and point movements are saved together before the transaction
            // returns.
            Db.SaveChanges();
            return satis;
        });
    }

    /// <summary>Kampanyanın gösterim adı (ekran, yazdırma).</summary>
    public static string KampanyaTurAd(KampanyaTuru t) => t == KampanyaTuru.Yuzde ? "Yüzde indirim" : "X al Y öde";

    /// <summary>Satış kampanyaları. Bugünün geçerli olanı varsayılan; <paramref name="hepsi"/> süresi geçenleri de (Kampanyalar ekranı).</summary>
    public List<Kampanya> Kampanyalar(bool hepsi = false)
    {
        Gor();
        var bugun = Bugun;
        // By default the list has active campaigns that have not yet ended, including ones that
        // start later. With hepsi it has every campaign, inactive ones too.
        return Db.Kampanyalar.AsNoTracking().Where(x => hepsi || (x.Aktif && x.Bitis >= bugun)).OrderBy(x => x.Baslangic).ToList();
    }

    /// <summary>Kampanyayı kaydet. Yüzde 1–90 ("X al Y öde": X ≥ 2, 1 ≤ Y &lt; X); tarih aralığı; ürün ya da kategoriye bağlı (boş → tüm satış).
    /// <paramref name="g"/>.Id 0 → yeni; dolu → O kampanya.</summary>
    public Kampanya KampanyaKaydet(Kampanya g)
    {
        // Editing campaigns needs the pos.kampanya write permission, which also guards the loyalty
        // settings.
        O.Yaz("perakende", "pos.kampanya");
        if (string.IsNullOrWhiteSpace(g.Ad)) throw Hata("Kampanyaya ad verin.");
        if (g.Bitis < g.Baslangic) throw Hata("Bitiş başlangıçtan önce olamaz.");
        if (g.Tur == KampanyaTuru.Yuzde && (g.Yuzde is < 1 or > 90)) throw Hata("İndirim yüzdesi 1–90 olmalı.");
        // For example, "3 al 2 öde" passes, while 2 al 2 or 1 al 0 fail.
        if (g.Tur == KampanyaTuru.XAlYOde && (g.AlAdet < 2 || g.OdeAdet < 1 || g.OdeAdet >= g.AlAdet))
            throw Hata("“X al Y öde” için X ≥ 2 ve 1 ≤ Y < X olmalı (ör. 3 al 2 öde).");
        // Bul is called only for its check on the given product id; its result is not used.
        if (g.UrunId is { } u) Bul<Urun>(u, "Ürün");
        var k = g.Id == 0 ? Db.Kampanyalar.Add(new Kampanya()).Entity : Bul<Kampanya>(g.Id, "Kampanya");
        // A product-specific campaign clears its category, so matching goes by product alone.
        k.Ad = Temiz(g.Ad, 120); k.Tur = g.Tur; k.UrunId = g.UrunId; k.Kategori = g.UrunId is null ? Temiz(g.Kategori, 80) : "";
        // Fields of the other campaign type are zeroed, so a stale Yuzde or AlAdet/OdeAdet from an
        // earlier type cannot leak into KampanyaDizi.
        k.Yuzde = g.Tur == KampanyaTuru.Yuzde ? g.Yuzde : 0;
        k.AlAdet = g.Tur == KampanyaTuru.XAlYOde ? g.AlAdet : 0; k.OdeAdet = g.Tur == KampanyaTuru.XAlYOde ? g.OdeAdet : 0;
        k.Baslangic = g.Baslangic; k.Bitis = g.Bitis; k.Aktif = g.Aktif;
        Db.SaveChanges(); return k;
    }

    /// <summary>Sepet (ürün, miktar, satır tutarı kuruş) için kampanya indirimi — satır başına. Satış ekranı
    /// (gösterim) ve <see cref="Satis"/> (belge) aynı kuralı çalıştırır, böylece fiş ile belge uyuşur.</summary>
    public List<KampanyaSatir> KampanyaHesapla(IReadOnlyList<(int UrunId, decimal Miktar, long Fiyat)> satirlar)
    {
        Gor();
        // No product dictionary is passed, so KampanyaDizi loads each product from the database.
        var dizi = KampanyaDizi(satirlar);
        // Only lines that received a campaign are returned, each with its UrunId, campaign name
        // and discount amount.
        return satirlar.Select((x, i) => (x, dizi[i])).Where(p => p.Item2.Ad != null)
            .Select(p => new KampanyaSatir(p.x.Item1, p.Item2.Ad!, p.Item2.IndirimTutar)).ToList();
    }

    /// <summary>Sepetin kampanya sonucu, satır sırasıyla (indirimsiz satır: null). Süresi geçenler elenir.</summary>
    private (string? Ad, long IndirimTutar)[] KampanyaDizi(IReadOnlyList<(int UrunId, decimal Miktar, long Fiyat)> satirlar,
        IReadOnlyDictionary<int, Urun>? urunler = null)
    {
        var bugun = Bugun;
        var sonuc = new (string?, long)[satirlar.Count];
        // Only campaigns that are active and include today's date are considered.
        var kampanyalar = Db.Kampanyalar.AsNoTracking().Where(x => x.Aktif && x.Baslangic <= bugun && x.Bitis >= bugun).ToList();
        // With no campaign, every element keeps its default, with a null name and a 0 discount.
        if (kampanyalar.Count == 0) return sonuc;
        for (int t = 0; t < satirlar.Count; t++)
        {
            var (uid, mik, fiyat) = satirlar[t];
            // The product comes from the caller's dictionary when given, otherwise from the
            // database; First throws for an unknown id.
            var u = urunler?.GetValueOrDefault(uid) ?? Db.Urunler.AsNoTracking().First(x => x.Id == uid);
            long tutar = (long)Math.Round(mik * fiyat, MidpointRounding.AwayFromZero);
            // A campaign applies when it names this product, or names no product and has either an
            // empty category (the whole shop) or the product's category, compared without case in
            // the current culture. Among those, only the single largest discount is kept, so
            // campaigns never stack.
            var en = kampanyalar.Where(k => k.UrunId == uid || (k.UrunId is null && (k.Kategori == "" || string.Equals(k.Kategori, u.Kategori, StringComparison.CurrentCultureIgnoreCase))))
                .Select(k => (Kampanya: k, Deger: k.Tur == KampanyaTuru.Yuzde ? tutar * k.Yuzde / 100
                    : (long)Math.Floor(mik / k.AlAdet) * (k.AlAdet - k.OdeAdet) * fiyat))
                .Where(x => x.Deger > 0).OrderByDescending(x => x.Deger).FirstOrDefault();
            // The discount is capped at the line total minus 1 kuruş. For X al Y öde with 7 units
            // on "3 al 2 öde", floor(7/3) = 2 free units at the unit price.
            if (en.Kampanya is not null) sonuc[t] = (en.Kampanya.Ad, Math.Min(en.Deger, tutar - 1));
        }
        return sonuc;
    }

    #endregion

    #region Sadakat (müşteri puanı)

    /// <summary>100 TL'ye kaç puan + 1 puan kaç kuruş (ayarlar — kasa yetkilisi yönetir).</summary>
    public (int Oran, int Deger) SadakatAyari() => (
        Math.Clamp(Db.AyarSayi(SadakatOranAnahtar, 0), 0, 10_000), Math.Clamp(Db.AyarSayi(SadakatDegerAnahtar, 1), 1, 10_000));

    public void SadakatAyariYaz(int oran, int deger)
    {
        O.Yaz("perakende", "pos.kampanya");
        // The same ranges as the clamps in SadakatAyari, so a saved value reads back unchanged.
        if (oran is < 0 or > 10_000 || deger is < 1 or > 10_000) throw Hata("Değerler geçersiz.");
        Db.AyarYaz(SadakatOranAnahtar, oran.ToString());
        Db.AyarYaz(SadakatDegerAnahtar, deger.ToString());
        // An audit entry records the new rate pair before everything is saved.
        Db.Kaydet("sadakat.ayar", "Ayar", SadakatOranAnahtar, $"100 TL = {oran} puan, 1 puan = {deger} kuruş");
        Db.SaveChanges();
    }

    /// <summary>Müşteri puan bakiyesi (hareket toplamı — tek doğruluk kaynağı).</summary>
    public long PuanBakiye(int cariId) =>
        Db.SadakatHareketleri.AsNoTracking().Where(x => x.CariId == cariId).Sum(x => (long?)x.Puan) ?? 0;

    public List<SadakatHareket> PuanHareketleri(int cariId)
    {
        Gor();
        // Newest first; Id breaks ties between movements with the same timestamp, such as a sale's
        // spend and earn rows.
        return Db.SadakatHareketleri.AsNoTracking().Where(x => x.CariId == cariId).OrderByDescending(x => x.Zaman).ThenByDescending(x => x.Id).ToList();
    }

    /// <summary>Puanlı müşteriler (bakiye sıfır değil): büyükten küçüğe.</summary>
    public List<(int CariId, string Ad, long Bakiye)> PuanListesi()
    {
        Gor();
        // All customer names are loaded once; a balance whose customer is not found is listed with
        // an empty name.
        var ad = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Balances are summed in the database, customers at exactly zero are dropped, and the rest
        // are sorted in memory by balance.
        return Db.SadakatHareketleri.AsNoTracking().GroupBy(x => x.CariId)
            .Select(g => new { g.Key, P = g.Sum(x => x.Puan) }).Where(x => x.P != 0).ToList()
            .Select(x => (x.Key, ad.GetValueOrDefault(x.Key, ""), x.P)).OrderByDescending(x => x.Item3).ToList();
    }

    #endregion

    #region İade

    /// <summary>Müşteri iadesi — kasa üzeri (faturadan: Satış→Gelir post, İade→Gider). İade edilen miktar
    /// stoka geri girer (varsayılan depoya). <paramref name="satirlar"/>: satıştaki kalem + miktar.
    /// <paramref name="hesapId"/>: para hangi kasadan/bankadan verildi?</summary>
    public PosIade Iade(int satisId, IReadOnlyList<(int UrunId, decimal Miktar)> satirlar, int hesapId, string neden)
    {
        // Requires the refund permission and the same accounting check as a sale.
        O.Yaz("perakende", "pos.iade");
        MuhasebeSart();
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("İade nedenini yazın.");
        // Every requested line must have a positive quantity; validation ends before the
        // transaction starts.
        if (satirlar.Count == 0 || satirlar.Any(x => x.Miktar <= 0)) throw Hata("İade edilecek ürünleri seçin.");
        return Db.Islem(() =>
        {
            var s = Bul<PosSatis>(satisId, "Satış");
            var orjinal = Db.PosSatisKalemleri.Where(x => x.SatisId == s.Id).ToList();
            var belgeKalem = Db.BelgeKalemleri.AsNoTracking().Where(x => x.BelgeId == s.BelgeId).ToList();
            long toplam = 0;
            StokServisi st = new(Db, O);
            MuhasebeServisi mu = new(Db, O);
            foreach (var (uid, mik) in satirlar)
            {
                // The first POS line for this product whose remaining quantity, sold minus already
                // refunded, covers the request is used. For example, after 3 of 5 were returned, a
                // request for 3 fails.
                var satirim = orjinal.FirstOrDefault(x => x.UrunId == uid && x.Miktar - x.IadeMiktar >= mik)
                    ?? throw Hata("İade miktarı satılandan (önceki iadeler düşülünce) fazla.");
                // The refunded quantity is raised on the tracked entity and saved with the rest of
                // the transaction, so repeated refunds draw from what remains.
                satirim.IadeMiktar += mik;
                var bk = belgeKalem.First(x => x.UrunId == uid);
                // The refund price comes from the document line's matrah plus KDV divided by its
                // quantity, so it already reflects campaign and basket discounts. The POS unit
                // price is used only when that quantity is 0.
                decimal birimFiyat = bk.Miktar > 0 ? (decimal)(bk.MatrahKurus + bk.KdvKurus) / bk.Miktar : satirim.BirimFiyatKurus;
                toplam += (long)Math.Round(birimFiyat * mik, MidpointRounding.AwayFromZero);
                var urun = Db.Urunler.First(x => x.Id == uid);
                // Returned goods go back into the product's default depot at its current average
                // cost under a new SG number.
                st.Ekle(StokHareketTuru.Iade, urun, st.VarsayilanDepo(urun), mik, Db.SiradakiNo("SG"), st.OrtalamaMaliyet(urun.Id), s.No + " müşteri iadesi");
            }
            // Ters fatura (Gider belgesi → gelir geri alınır), Islem sonunda yazılır
            int? cariId = Db.Belgeler.AsNoTracking().Where(x => x.Id == s.BelgeId).Select(x => x.CariId).First();
            // The whole refund becomes one KDV-inclusive expense line, taking the KDV rate of the
            // first original document line, or 20 when there is none.
            var belge = mu.BelgeKaydet(new Belge { Tur = BelgeTuru.Gider, CariId = cariId, Tarih = Bugun, KdvDahil = true,
                Aciklama = s.No + " müşteri iadesi: " + neden,
                Kalemler = [new BelgeKalem { Aciklama = "Satış iadesi (" + s.No + ")", Miktar = 1, Birim = "adet",
                    BirimFiyatKurus = toplam, KdvOran = belgeKalem.FirstOrDefault()?.KdvOran ?? 20 }] }, false);
            // The money goes out of the chosen cash or bank account as a payment linked to the
            // expense document.
            mu.HareketKaydet(new Hareket { Tur = HareketTuru.Odeme, Tarih = Bugun, HesapId = hesapId,
                CariId = cariId, BelgeId = belge.Id, TutarKurus = toplam, Yontem = "İade", Aciklama = s.No + " iade" });
            // Sadakat: kazanılan puan, iade tutarının satış toplamına oranıyla geri alınır
            var hareketler = Db.SadakatHareketleri.AsNoTracking().Where(x => x.PosSatisId == s.Id).ToList();
            if (s.CariId is int iCari && s.ToplamKurus > 0 && hareketler.Count > 0)
            {
                long kazanilan = hareketler.Where(x => x.Puan > 0).Sum(x => x.Puan);
                // Earlier take-backs are recognised by "iade" in their description, which the
                // entries added below contain; spent-point entries do not count here.
                long iadeBuAlisveriste = -hareketler.Where(x => x.Puan < 0 && x.Aciklama.Contains("iade")).Sum(x => x.Puan);
                // The take-back is proportional, but never more than what remains untaken. For
                // example, 10 points earned on 50 000 with a 20 000 refund gives 10 × 20 000 / 50
                // 000 = 4.
                long geriAl = Math.Min(kazanilan - iadeBuAlisveriste, kazanilan * toplam / s.ToplamKurus);
                if (geriAl > 0) Db.SadakatHareketleri.Add(new SadakatHareket { CariId = iCari, Zaman = Simdi, Puan = -geriAl,
                    PosSatisId = s.Id, Aciklama = s.No + " iade: kazanılan puan geri alındı" });
            }
            // The refund record gets a PI number, the amount, the document, the account and the
            // user's name.
            var iade = Db.PosIadeleri.Add(new PosIade { No = Db.SiradakiNo("PI"), SatisId = s.Id, Zaman = Simdi, TutarKurus = toplam,
                BelgeId = belge.Id, HesapId = hesapId, Neden = neden, Yapan = O.Kullanici.AdSoyad }).Entity;
            Db.SaveChanges();
            // The audit entry is written after the save, with the amount and reason.
            Db.Kaydet("pos.iade", "PosSatis", s.No, Para.Yaz(toplam) + " · " + neden);
            return iade;
        });
    }

    #endregion

    #region Raporlar

    /// <summary>Bir günün satışları (en yeni üstte).</summary>
    public List<PosSatis> Satislar(DateOnly gun)
    {
        Gor();
        // The day runs from midnight inclusive to the next midnight exclusive.
        DateTime a = gun.ToDateTime(TimeOnly.MinValue), z = a.AddDays(1);
        return Db.PosSatislari.AsNoTracking().Where(x => x.Zaman >= a && x.Zaman < z).OrderByDescending(x => x.Zaman).ToList();
    }

    public List<PosSatisKalem> SatisKalemleri(int satisId)
    {
        Gor();
        // Returns the lines with their IadeMiktar, so a caller can see what is still refundable.
        return Db.PosSatisKalemleri.AsNoTracking().Where(x => x.SatisId == satisId).ToList();
    }

    public PosGunSonu GunSonu(DateOnly gun)
    {
        Gor();
        DateTime a = gun.ToDateTime(TimeOnly.MinValue), z = a.AddDays(1);
        var satis = Satislar(gun);
        var ids = satis.Select(x => x.Id).ToList();
        var odemeler = Db.PosOdemeleri.AsNoTracking().Where(x => ids.Contains(x.SatisId)).ToList();
        // Refunds are counted by their own timestamp, not by the day of the original sale.
        var iadeler = Db.PosIadeleri.AsNoTracking().Where(x => x.Zaman >= a && x.Zaman < z).ToList();
        // Payment totals per method are net of change. Per-cashier rows give the sale count and
        // total, using the name stored on each sale.
        return new PosGunSonu(gun, satis.Count, satis.Sum(x => x.ToplamKurus), iadeler.Count, iadeler.Sum(x => x.TutarKurus),
            odemeler.GroupBy(x => x.Yontem).Select(g => (g.Key, g.Sum(x => x.TutarKurus))).OrderByDescending(x => x.Item2).ToList(),
            satis.GroupBy(x => x.Kasiyer).Select(g => (g.Key, g.Count(), g.Sum(x => x.ToplamKurus))).ToList());
    }

    /// <summary>Varyant stok matrisi raporu — tüm gruplar, renk×beden stokları.</summary>
    public RaporTablo VaryantStokRaporu()
    {
        Gor();
        RaporTablo r = new() { Baslik = "Varyant stokları", Sutunlar = [
            new("Ürün", SutunTuru.Metin, 2, false), new("Renk", SutunTuru.Metin, 1, false), new("Beden", SutunTuru.Metin, 1, false),
            new("Stok", SutunTuru.Miktar, 1, true)] };
        foreach (var g in VaryantGruplari())
        {
            // Matris is reused for each group, so stock shows 0 for every cell while the stock
            // module is off.
            var m = Matris(g.Id);
            // Rows are sorted by colour, then size, and a blank colour or size sorts first.
            foreach (var h in m.Hucre.OrderBy(x => x.Key.Renk).ThenBy(x => x.Key.Beden))
                r.Satirlar.Add([g.Ad, h.Key.Renk, h.Key.Beden, h.Value.Stok]);
        }
        return r;
    }

    #endregion
}
