using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Kârlılık raporları (müşteri, ürün, iş emri, proje). Satış kalemleri, belgeye bağlı stok çıkışlarının kayıtlı birim maliyetiyle eşleştirilir.
/// Ürünsüz satırların geliri "maliyeti bilinmeyen gelir" olarak ayrıca gösterilir ve brüt kâr ile marj hesabının dışında tutulur. Yönetim hesabıdır, resmî kâr değildir.</summary>
public sealed class KarlilikServisi : ServisTemeli
{
    public KarlilikServisi(FirmaDb db, Oturum o) : base(db, o) { }
    /// <summary>
    /// Returns null for zero or negative revenue to avoid dividing by zero. The sorts place null
    /// margins last through decimal.MaxValue. Example: 250 profit on 1,000 revenue gives 25.0.
    /// </summary>
    private static decimal? Marj(long gelir, long kar) => gelir > 0 ? Math.Round((decimal)kar * 100 / gelir, 1) : null;

    private void Donem(DateOnly bas, DateOnly bit)
    {
        if (bit < bas) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // 3700 days is a little over ten years of leap-adjusted calendar, so that is the cap the
        // message states.
        if (bit.DayNumber - bas.DayNumber > 3700) throw Hata("En çok 10 yıllık dönem.");
    }
    /// <summary>Belgeler, kalemler ve stok çıkışları ayrı sorgularla yüklenir; eşleme bellekte yapılır.</summary>
    private (List<SatisKalem> Satirlar, Dictionary<(int BelgeId, int UrunId), long> MaliyetMiktar) Satislar(DateOnly bas, DateOnly bit)
    {
        // Only final sales documents that have a customer are taken. The CariId!.Value further
        // down relies on this filter.
        var belge = Db.Belgeler.AsNoTracking()
            .Where(x => x.Tur == BelgeTuru.Satis && x.Durum == BelgeDurumu.Kesin && x.Tarih >= bas && x.Tarih <= bit && x.CariId != null)
            .Select(x => new { x.Id, x.CariId }).ToList();
        var bid = belge.Select(x => x.Id).ToList();
        var klm = Db.BelgeKalemleri.AsNoTracking().Where(x => bid.Contains(x.BelgeId))
            .Select(x => new { x.BelgeId, x.UrunId, x.MatrahKurus, x.Miktar }).ToList();
        var cariOf = belge.ToDictionary(x => x.Id, x => x.CariId!.Value);
        // Every item's BelgeId comes from the bid list, so the cariOf lookup cannot miss.
        var satirlar = klm.Select(k => new SatisKalem(k.BelgeId, cariOf[k.BelgeId], k.UrunId, k.MatrahKurus, k.Miktar)).ToList();
        // Maliyet tarafı belge+ürün bileşik anahtarıyla: yalnızca belgeye bağlı, ters kaydı olmayan satış çıkışları.
        var maliyet = Db.StokHareketleri.AsNoTracking()
            .Where(x => x.BelgeId != null && bid.Contains(x.BelgeId.Value) && x.Tur == StokHareketTuru.SatisCikis && x.TersKayitId == null)
            .Select(x => new { BelgeId = x.BelgeId, x.UrunId, x.Miktar, x.BirimMaliyetKurus }).ToList()
            .GroupBy(x => (x.BelgeId!.Value, x.UrunId))
            .ToDictionary(x => x.Key, x => x.Sum(m => (long)Math.Round(-m.Miktar * (decimal)m.BirimMaliyetKurus, MidpointRounding.AwayFromZero)));
        return (satirlar, maliyet);
    }

    /// <summary>Müşteri kârlılığı: ürün satırlarının maliyeti belgeye bağlı satış çıkışlarından gelir; stok hareketi olmayan ürün satırında maliyet 0 sayılır.
    /// Ürünsüz (UrunId null) satırların geliri ayrıca gösterilir, brüt kârdan düşülür ve marj bu gelir hariç hesaplanır.
    /// aylikFinansmanYuzde (isteğe bağlı): müşterinin ortalama ödeme gecikmesine göre gelir × oran × gün / 30 finansman maliyeti; Net Kâr = Brüt Kâr − Finansman. Gecikmesi olmayan müşteride maliyet 0.</summary>
    public List<KarSatir> MusteriKarliligi(DateOnly bas, DateOnly bit, decimal aylikFinansmanYuzde = 0m)
    {
        O.Gor("muhasebe", "muhasebe.gor"); Donem(bas, bit);
        if (aylikFinansmanYuzde is < 0 or > 20) throw Hata("Aylık finansman oranı 0–20 arası olmalı.");
        var (satirlar, mal) = Satislar(bas, bit);
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Payment behaviour is loaded only when a financing rate is given. With a rate of 0 the
        // empty dictionary keeps every financing cost at 0.
        var gecikme = aylikFinansmanYuzde > 0 ? new FinansIzlemServisi(Db, O).OdemeDavranislari().ToDictionary(x => x.CariId, x => x.OrtalamaGecikmeGun) : new Dictionary<int, decimal>();
        return satirlar.GroupBy(k => k.CariId)
            .Select(g =>
            {
                long gelir = g.Sum(k => k.Matrah);
                // Aynı belgede aynı üründen birden çok satır varsa maliyet BELGE BAŞI bir kez toplanır, satır başı değil.
                long urunMaliyet = g.Where(k => k.UrunId != null).ToList().Select(k => (k.BelgeId, k.UrunId!.Value)).Distinct().Sum(k => mal.GetValueOrDefault(k));
                long maliyetsizGelir = g.Where(k => k.UrunId == null).Sum(k => k.Matrah);
                // Revenue from lines without a product is taken out of gross profit because its
                // cost is unknown. Example: revenue 1,000, of which 200 has no product and product
                // cost 500, gives gross 300 and margin 300/800 = 37.5%.
                long brut = gelir - maliyetsizGelir - urunMaliyet;
                // Financing = revenue × monthly % / 100 × average delay days / 30. Example:
                // 100,000 kuruş at 2% with a 45-day delay gives 100,000 × 0.02 × 1.5 = 3,000.
                // Customers with no delay entry, or with zero or negative delay, get 0.
                long fin = gecikme.TryGetValue(g.Key, out var gun) && gun > 0
                    ? (long)Math.Round((decimal)gelir * aylikFinansmanYuzde / 100 * gun / 30, MidpointRounding.AwayFromZero) : 0;
                return new KarSatir(g.Key, cari.GetValueOrDefault(g.Key, "?"), gelir, urunMaliyet, maliyetsizGelir, brut, Marj(gelir - maliyetsizGelir, brut), fin, brut - fin,
                    maliyetsizGelir > 0 ? $"{Para.Yaz(maliyetsizGelir)} hizmet/stoksuz satışın maliyeti bilinmiyor" : "");
            }).OrderByDescending(x => x.NetKar).ToList();
    }

    /// <summary>Ürün kârlılığı: yalnızca ürün satırları; stok hareketi olmayan satırda maliyet 0 sayılır, notta satılan miktar yazılır. Marjı olmayanlar sona gelir.</summary>
    public List<KarSatir> UrunKarliligi(DateOnly bas, DateOnly bit)
    {
        O.Gor("muhasebe", "muhasebe.gor"); Donem(bas, bit);
        var (satirlar, mal) = Satislar(bas, bit);
        var urun = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id, x => $"{x.Ad} ({x.Birim})");
        return satirlar.Where(k => k.UrunId != null).GroupBy(k => k.UrunId!.Value)
            .Select(g =>
            {
                long gelir = g.Sum(k => k.Matrah);
                // Same rule per product: each document contributes its (document, product) cost
                // once, so repeated lines of one product on a document do not double the cost.
                long maliyet = g.Select(k => k.BelgeId).Distinct().Sum(b => mal.GetValueOrDefault((b, g.Key)));
                long kar = gelir - maliyet;
                return new KarSatir(g.Key, urun.GetValueOrDefault(g.Key, "?"), gelir, maliyet, 0, kar, Marj(gelir, kar), 0, kar, $"{g.Sum(k => k.Miktar):0.##} satıldı");
            }).OrderBy(x => x.Marj ?? decimal.MaxValue).ToList();
    }

    /// <summary>İş emri kârlılığı: gelir = iş emrine bağlı sipariş kalemlerinin tutarı; maliyet = iş emrinin üretim tüketimi ve fire hareketleri, kayıtlı birim maliyetiyle. İşçilik dahil değildir.</summary>
    public List<KarSatir> IsEmriKarliligi(DateOnly bas, DateOnly bit)
    {
        O.Gor("atolye", "atolye.gor"); Donem(bas, bit);
        // Work orders with no target delivery date are included in every period. Only those with a
        // date are filtered by the range.
        var ie = Db.IsEmirleri.AsNoTracking().Where(x => x.Durum != IsEmriDurumu.Iptal && (x.HedefTeslim == null || (x.HedefTeslim >= bas && x.HedefTeslim <= bit))).ToList();
        var ids = ie.Select(x => x.Id).ToList();
        var sk = Db.Set<SiparisKalem>().AsNoTracking().Where(x => x.IsEmriId != null && ids.Contains(x.IsEmriId.Value)).ToList();
        // Tüketim, hareketin kaydedildiği birim maliyetle değerlenir (BirimMaliyetKurus), güncel maliyet kartıyla değil.
        var tuk = Db.StokHareketleri.AsNoTracking()
            .Where(x => x.IsEmriId != null && ids.Contains(x.IsEmriId.Value) && x.TersKayitId == null
                        && (x.Tur == StokHareketTuru.UretimTuketim || x.Tur == StokHareketTuru.Fire))
            .Select(x => new { x.IsEmriId, x.Miktar, x.BirimMaliyetKurus }).ToList();
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        return ie.Select(e =>
            {
                // Each order line amount is rounded to whole kuruş before summing, the same way
                // stock costs are rounded.
                long gelir = sk.Where(x => x.IsEmriId == e.Id).Sum(x => (long)Math.Round(x.Miktar * (decimal)x.BirimFiyatKurus, MidpointRounding.AwayFromZero));
                // Consumption and scrap quantities are stored negative, so negating them gives a
                // positive cost. Reversed movements are excluded by TersKayitId.
                long maliyet = tuk.Where(x => x.IsEmriId == e.Id).Sum(x => (long)Math.Round(-x.Miktar * (decimal)x.BirimMaliyetKurus, MidpointRounding.AwayFromZero));
                long kar = gelir - maliyet;
                return new KarSatir(e.Id, $"{e.No} {e.Aciklama}".Trim() + (e.CariId != null ? $" · {cari.GetValueOrDefault(e.CariId.Value, "")}" : ""), gelir, maliyet, 0, kar, Marj(gelir, kar), 0, kar,
                    gelir == 0 ? "siparişe bağlı değil (gelir yok)" : "işçilik dahil değil");
            }).Where(x => x.Gelir != 0 || x.Maliyet != 0).OrderBy(x => x.Marj ?? decimal.MaxValue).ToList();
    }

    /// <summary>Proje kârlılığı: her şantiyenin özetinden (SantiyeServisi.Ozet) faturalanan tutar, toplam maliyet ve gerçekleşen kâr; sözleşme bedeli varsa faturalanma oranı notta yazılır.
    /// Şantiye maliyetlerini görme yetkisi gerekir. Resmî kâr DEĞİLDİR.</summary>
    public List<KarSatir> ProjeKarliligi(bool tamamlananlarDahil = true)
    {
        O.Gor("santiye", "santiye.gor");
        // The project summary exposes site costs, so viewing sites alone is not enough. The
        // separate cost permission is checked before any summary is built.
        if (!O.Var("santiye.maliyet")) throw Hata("Proje kârlılığı için şantiye maliyetlerini görme yetkisi gerekir.");
        var ss = new SantiyeServisi(Db, O);
        var ids = Db.Santiyeler.AsNoTracking().Where(x => x.Durum != SantiyeDurumu.Iptal && (tamamlananlarDahil || x.Durum != SantiyeDurumu.Tamamlandi)).Select(x => x.Id).ToList();
        return ids.Select(id =>
        {
            // One summary call per site. Cost and permission rules come from SantiyeServisi.
            var o = ss.Ozet(id);
            return new KarSatir(id, o.Santiye.Ad + (o.Musteri != "" ? " · " + o.Musteri : ""), o.Faturalanan, o.ToplamMaliyet, 0, o.GerceklesenKar,
                Marj(o.Faturalanan, o.GerceklesenKar), 0, o.GerceklesenKar,
                o.SozlesmeKdvHaric > 0 ? $"sözleşme {Para.Yaz(o.SozlesmeKdvHaric)}, faturalanan %{Math.Round((decimal)o.Faturalanan * 100 / o.SozlesmeKdvHaric, 0)}" : "");
        }).OrderBy(x => x.Marj ?? decimal.MaxValue).ToList();
    }

    public RaporTablo Rapor(string baslik, List<KarSatir> l, bool finansman = false)
    {
        RaporTablo r = new() { Baslik = baslik, Sutunlar =
        [
            new("Ad", SutunTuru.Metin, 2.2, false), new("Gelir (KDV hariç)", SutunTuru.Para, 1, true), new("Maliyet", SutunTuru.Para, 1, true),
            new("Maliyeti bilinmeyen gelir", SutunTuru.Para, 1, true), new("Brüt kâr", SutunTuru.Para, 1, true), new("Marj %", SutunTuru.Yuzde, 1, false),
            .. finansman ? new Sutun[] { new("Finansman", SutunTuru.Para, 1, true), new("Net kâr", SutunTuru.Para, 1, true) } : Array.Empty<Sutun>(),
            new("Not", SutunTuru.Metin, 2, false)
        ]};
        // The cells must follow the same order as Sutunlar, including the optional financing pair,
        // or values shift under the wrong headers.
        foreach (var x in l) r.Satirlar.Add([x.Ad, x.Gelir, x.Maliyet, x.MaliyetsizGelir, x.BrutKar, x.Marj, .. finansman ? new object[] { x.FinansmanMaliyeti, x.NetKar } : Array.Empty<object>(), x.Not]);
        r.Not = "Yönetim hesabıdır; resmî kâr / vergi matrahı yerine geçmez. Maliyet kayıtlı stok maliyetinden gelir.";
        return r;
    }
    private sealed record SatisKalem(int BelgeId, int CariId, int? UrunId, long Matrah, decimal Miktar);
}
