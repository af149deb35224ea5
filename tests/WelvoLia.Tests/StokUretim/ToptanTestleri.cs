/*
 * Checks wholesale pricing and the order flow through ToptanServisi. Hazirla builds one dealer
 * list with quantity tiers, a dealer with a 10% discount, a 30-day term and a region, plus two
 * products. The tests then check price lookup, campaign compounding, approval, partial shipment,
 * cancellation of the rest and the risk-limit permission rule.
 */
using Xunit;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

/// <summary>toptan/siparisler: fiyat kademesi, bayi iskontosu, kampanya, sipariş → onay → kısmi sevk.</summary>
public class ToptanTestleri
{
    static (ToptanServisi S, Cari Bayi, Urun Sampuan, Urun Krem, FiyatListesi Liste) Hazirla(Ortam o)
    {
        var s = new ToptanServisi(o.Db, o.O);
        var st = new StokServisi(o.Db, o.O);
        var sampuan = st.UrunKaydet(new Urun { Ad = "Şampuan", Kategori = "Kozmetik", SatisFiyatKurus = 1_200 });
        var krem = st.UrunKaydet(new Urun { Ad = "Krem", Kategori = "Kozmetik", SatisFiyatKurus = 500 });
        var liste = s.ListeKaydet(new FiyatListesi { Ad = "Bayi", Aktif = true });
        s.FiyatYaz(liste.Id, sampuan.Id, 1_000);
        // Tiers start at 10 and 50 units. Writing price 0 at tier 50 takes the 800 tier out of
        // use, so 60 units still price at 900. The second product has no list price and falls back
        // to its card price.
        s.FiyatYaz(liste.Id, sampuan.Id, 900, 10);
        s.FiyatYaz(liste.Id, sampuan.Id, 800, 50);
        s.FiyatYaz(liste.Id, sampuan.Id, 0, 50);
        var bayi = o.Cari("Ege Bayi");
        s.BayiYaz(new BayiKosul { CariId = bayi.Id, ListeId = liste.Id, IskontoYuzde = 10, VadeGun = 30, Bolge = "Ege" });
        return (s, bayi, sampuan, krem, liste);
    }

    [Fact]
    public void FiyatKademeyeGoreBulunurBayiIskontosunaKampanyaBilesikEklenir()
    {
        using var o = new Ortam();
        var (s, bayi, sampuan, krem, liste) = Hazirla(o);
        // A non-dealer gets the card price with no discount.
        Assert.Equal(new BulunanFiyat(1_000, 10, "liste"), s.FiyatBul(bayi.Id, sampuan.Id, 5));
        Assert.Equal((900L, 10m), (s.FiyatBul(bayi.Id, sampuan.Id, 60).FiyatKurus, s.FiyatBul(bayi.Id, sampuan.Id, 60).IskontoYuzde));
        Assert.Equal((500L, 10m), (s.FiyatBul(bayi.Id, krem.Id, 5).FiyatKurus, s.FiyatBul(bayi.Id, krem.Id, 5).IskontoYuzde));
        Assert.Equal((1_200L, 0m), (s.FiyatBul(o.Cari("Perakendeci").Id, sampuan.Id, 5).FiyatKurus, s.FiyatBul(o.Cari("Perakendeci").Id, sampuan.Id, 5).IskontoYuzde));

        var bugun = o.O.Saat.Bugun;
        // A 60% extra discount is refused. Campaign category and region match regardless of case,
        // and the other region's campaign never applies to this dealer.
        Assert.Throws<IsKuraliHatasi>(() => s.KampanyaKaydet(new ToptanKampanya { Ad = "Fazla", EkIskontoYuzde = 60, Baslangic = bugun, Bitis = bugun }));
        s.KampanyaKaydet(new ToptanKampanya { Ad = "Ege yazı", Kategori = "kozmetik", Bolge = "EGE", MinMiktar = 20, EkIskontoYuzde = 5, Baslangic = bugun, Bitis = bugun.AddDays(30) });
        s.KampanyaKaydet(new ToptanKampanya { Ad = "Genel", EkIskontoYuzde = 3, Baslangic = bugun, Bitis = bugun.AddDays(30) });
        s.KampanyaKaydet(new ToptanKampanya { Ad = "Marmara", EkIskontoYuzde = 20, Bolge = "Marmara", Baslangic = bugun, Bitis = bugun.AddDays(30) });
        // 100 − 90 × 95 / 100
        Assert.Equal(14.5m, s.FiyatBul(bayi.Id, sampuan.Id, 20).IskontoYuzde);
        // At 19 units the regional minimum of 20 is missed, so the general 3% compounds instead:
        // 100 − 90 × 97 / 100 = 12.7. At 20 only the 5% one is used, not both. Deactivating the
        // list drops back to the card price.
        Assert.Equal(12.7m, s.FiyatBul(bayi.Id, sampuan.Id, 19).IskontoYuzde);

        s.ListeKaydet(new FiyatListesi { Id = liste.Id, Ad = "Bayi", Aktif = false });
        Assert.Equal(1_200, s.FiyatBul(bayi.Id, sampuan.Id, 5).FiyatKurus);
    }

    [Fact]
    public void OnaylananSiparisKismenSevkEdilirFaturaStokVeBekleyenKalanTutarYazilir()
    {
        using var o = new Ortam();
        var (s, bayi, sampuan, krem, _) = Hazirla(o);
        o.Giris(sampuan, 100);
        o.Giris(krem, 100);
        // 30 units fall in the 10 tier at 900: 30 × 900 × 0.9 = 24 300, plus 10 × 500 × 0.9 = 4
        // 500, giving 28 800 with no risk warning. Shipping before approval, approving twice and
        // shipping 31 of 30 are refused.
        var sp = s.SiparisAl(bayi.Id, [new SiparisSatir(sampuan.Id, 30), new SiparisSatir(krem.Id, 10)]);
        Assert.Equal((28_800L, ""), (sp.ToplamKurus, sp.RiskUyari));
        var k = s.Kalemler(sp.Id).ToDictionary(x => x.UrunId, x => x.Id);
        Assert.Throws<IsKuraliHatasi>(() => s.Sevk(sp.Id, new Dictionary<int, decimal> { [k[sampuan.Id]] = 1 }));
        s.Onayla(sp.Id);
        Assert.Throws<IsKuraliHatasi>(() => s.Onayla(sp.Id));
        Assert.Throws<IsKuraliHatasi>(() => s.Sevk(sp.Id, new Dictionary<int, decimal> { [k[sampuan.Id]] = 31 }));

        // Shipping 20 units bills 20 × 810 = 16 200, due in the dealer's 30 days, and stock falls
        // to 80. The remainder is 10 + 10 = 20 units worth 10 × 810 + 10 × 450 = 12 600.
        var sevk = s.Sevk(sp.Id, new Dictionary<int, decimal> { [k[sampuan.Id]] = 20, [k[krem.Id]] = 0 });
        var belge = o.Db.Belgeler.Single(x => x.Id == sevk.BelgeId);
        Assert.Equal((BelgeTuru.Satis, 16_200L, (DateOnly?)o.O.Saat.Bugun.AddDays(30)), (belge.Tur, belge.MatrahKurus, belge.Vade));
        Assert.Equal(80, o.Stok(sampuan));
        var b = Assert.Single(s.Bekleyenler());
        Assert.Equal((ToptanSiparisDurumu.KismiSevk, 20m, 12_600L), (b.Siparis.Durum, b.KalanMiktar, b.KalanTutar));

        // Cancelling after a partial shipment drops the rest and leaves the order Sevkedildi, out
        // of the waiting list. A second cancellation is refused.
        s.Iptal(sp.Id, "bayi vazgeçti");
        Assert.Empty(s.Bekleyenler());
        Assert.Equal(ToptanSiparisDurumu.Sevkedildi, s.Siparisler(true).Single().Durum);
        Assert.Throws<IsKuraliHatasi>(() => s.Iptal(sp.Id, "yine"));
    }

    [Fact]
    public void RiskLimitiniAsanSiparisiFiyatYetkisiOlmayanOnaylayamaz()
    {
        using var o = new Ortam();
        var (s, bayi, sampuan, _, _) = Hazirla(o);
        // 10 × 900 × 0.9 = 8 100 exceeds the 5 000 limit, so the order carries a warning. A user
        // with only wholesale permissions can neither approve it nor open an order with a third
        // SiparisSatir value; the fixture user can approve it.
        new FinansAnalizServisi(o.Db, o.O).RiskLimitiYaz(bayi.Id, 5_000);
        var sp = s.SiparisAl(bayi.Id, [new SiparisSatir(sampuan.Id, 10)]);
        Assert.NotEqual("", sp.RiskUyari);
        var satici = new ToptanServisi(o.Db, o.BaskaKullanici("Satıcı", "toptan.gor", "toptan.yaz"));
        Assert.Throws<YetkiHatasi>(() => satici.Onayla(sp.Id));
        Assert.Throws<YetkiHatasi>(() => satici.SiparisAl(bayi.Id, [new SiparisSatir(sampuan.Id, 1, 1)]));
        s.Onayla(sp.Id);
        Assert.Equal(ToptanSiparisDurumu.Onaylandi, s.Siparisler().Single().Durum);
    }
}
