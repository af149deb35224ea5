/*
 * Tests the point-of-sale service: building a variant matrix, picking the best campaign discount,
 * splitting a payment with change given from cash, and earning and spending loyalty points. It
 * also covers returns that reverse stock and points, and the day-end totals of sales, payments and
 * returns.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

/// <summary>pos/kasa ve pos/varyant: satış, kampanya, para üstü, müşteri puanı, iade, gün sonu, varyant matrisi.</summary>
public class PerakendeTestleri
{
    [Fact]
    public void VaryantMatrisiHerRenkBedenIcinKartAcarEkYalnizYenileriEkler()
    {
        using var o = new Ortam();
        var s = new PerakendeServisi(o.Db, o.O);
        // Repeated colours and blank sizes are dropped, which gives 2 × 2 = 4 cards. No colours at
        // all is rejected. Adding L to the same group gives 2 more, 6 in total.
        var g = s.VaryantOlustur("Tişört", "Giyim", ["Siyah", "Beyaz", "Siyah"], ["M", "", "S"], "adet", 10_000);
        Assert.Throws<IsKuraliHatasi>(() => s.VaryantOlustur("Düz", "", [], [" "], "adet", 100));
        s.VaryantOlustur("Tişört", "Giyim", ["Siyah", "Beyaz"], ["L"], "adet", 10_000, grupId: g.Id);
        Assert.Equal(6, o.Db.Urunler.Count());
        var siyahM = o.Db.Urunler.Single(x => x.Ad == "Tişört Siyah M");
        o.Giris(siyahM, 4);
        // Colours and sizes keep their entry order; the cell holds the product and its stock.
        var m = s.Matris(g.Id);
        Assert.Equal(["Siyah", "Beyaz"], m.Renkler);
        Assert.Equal(["M", "S", "L"], m.Bedenler);
        Assert.Equal((siyahM.Id, 4m), m.Hucre[("Siyah", "M")]);
        Assert.Equal(6, s.VaryantStokRaporu().Satirlar.Count);
    }

    [Fact]
    public void UcAlIkiOdeKampanyasiEnIyiIndirimOlarakUygulanirParaUstuNakittenVerilir()
    {
        using var o = new Ortam();
        var s = new PerakendeServisi(o.Db, o.O);
        var u = o.Urun("Çorap", satis: 10_000);
        o.Giris(u, 10);
        var bugun = o.O.Saat.Bugun;
        Assert.Throws<IsKuraliHatasi>(() => s.KampanyaKaydet(new Kampanya { Ad = "Bozuk", Tur = KampanyaTuru.XAlYOde, AlAdet = 2, OdeAdet = 2, Baslangic = bugun, Bitis = bugun }));
        s.KampanyaKaydet(new Kampanya { Ad = "3 al 2 öde", Tur = KampanyaTuru.XAlYOde, UrunId = u.Id, AlAdet = 3, OdeAdet = 2, Baslangic = bugun, Bitis = bugun.AddDays(7) });
        s.KampanyaKaydet(new Kampanya { Ad = "Yüzde 10", Tur = KampanyaTuru.Yuzde, Yuzde = 10, Baslangic = bugun, Bitis = bugun.AddDays(7) });
        s.KampanyaKaydet(new Kampanya { Ad = "Bitti", Tur = KampanyaTuru.Yuzde, Yuzde = 90, Baslangic = bugun.AddDays(-9), Bitis = bugun.AddDays(-1) });
        // For 3 × 10_000, "3 al 2 öde" saves 10_000, more than 10% (3_000). The expired 90%
        // campaign is ignored.
        Assert.Equal([new KampanyaSatir(u.Id, "3 al 2 öde", 10_000)], s.KampanyaHesapla([(u.Id, 3m, 10_000L)]));
        // With 2 pieces the 3-for-2 deal does not apply, so 10% of 20_000 = 2_000 is used.
        Assert.Equal(2_000, s.KampanyaHesapla([(u.Id, 2m, 10_000L)]).Single().Indirim);

        var sepet = new[] { new SepetSatir(u.Id, 3, u.SatisFiyatKurus) };
        // The total is 20_000. A 25_000 card payment is refused because change comes only from
        // cash, and 15_000 is not enough. Paying 5_000 by card and 20_000 in cash gives 5_000
        // change.
        Assert.Throws<IsKuraliHatasi>(() => s.Satis(sepet, [new(o.Kasa(), 25_000, "Kart")]));
        Assert.Throws<IsKuraliHatasi>(() => s.Satis(sepet, [new(o.Kasa(), 15_000)]));
        var satis = s.Satis(sepet, [new(o.Kasa(), 5_000, "Kart"), new(o.Kasa(), 20_000)]);
        Assert.Equal((20_000L, 5_000L), (satis.ToplamKurus, satis.ParaUstuKurus));
        Assert.Equal(20_000, o.Db.Hareketler.Where(x => x.BelgeId == satis.BelgeId).Sum(x => x.TutarKurus));
        Assert.Equal(7, o.Stok(u));
        var gs = s.GunSonu(bugun);
        Assert.Equal((1, 20_000L), (gs.Satis, gs.Ciro));
        // The cash line is net of change: 20_000 − 5_000.
        Assert.Equal([("Nakit", 15_000L), ("Kart", 5_000L)], gs.Odemeler);
    }

    [Fact]
    public void IadeStoguGeriAlirKazanilanPuaniOraniylaDuser()
    {
        using var o = new Ortam();
        var s = new PerakendeServisi(o.Db, o.O);
        var u = o.Urun("Ayakkabı", satis: 10_000);
        o.Giris(u, 5);
        var c = o.Cari("Sadık Müşteri");
        s.SadakatAyariYaz(5, 100);
        // At 5%, 20_000 earns 1_000 kuruş, which is 10 points at 100 kuruş per point.
        var ilk = s.Satis([new SepetSatir(u.Id, 2, 10_000)], [new(o.Kasa(), 20_000)], c.Id);
        Assert.Equal(10, s.PuanBakiye(c.Id));
        // 11 points is more than the balance of 10.
        Assert.Throws<IsKuraliHatasi>(() => s.Satis([new SepetSatir(u.Id, 1, 10_000)], [new(o.Kasa(), 10_000)], c.Id, puanKullan: 11));
        // 3 points take 300 off 10_000. The balance of 10 − 3 = 7 shows this sale added no points.
        var ikinci = s.Satis([new SepetSatir(u.Id, 1, 10_000)], [new(o.Kasa(), 9_700)], c.Id, puanKullan: 3);
        Assert.Equal((9_700L, 7L), (ikinci.ToplamKurus, s.PuanBakiye(c.Id)));

        // Returning 1 of 2 removes half of the 10 points earned, so 7 − 5 = 2. Stock is 5 − 2 − 1
        // + 1 = 3.
        var iade = s.Iade(ilk.Id, [(u.Id, 1m)], o.Kasa(), "numara küçük");
        Assert.Equal(10_000, iade.TutarKurus);
        Assert.Equal(2, s.PuanBakiye(c.Id));
        Assert.Equal(3, o.Stok(u));
        // Only 1 piece from that sale is left to return, and an empty reason is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.Iade(ilk.Id, [(u.Id, 2m)], o.Kasa(), "numara küçük"));
        Assert.Throws<IsKuraliHatasi>(() => s.Iade(ilk.Id, [(u.Id, 1m)], o.Kasa(), ""));
        var gs = s.GunSonu(o.O.Saat.Bugun);
        // Ciro counts both sales, 20_000 + 9_700, and does not net off the return.
        Assert.Equal((2, 29_700L, 1, 10_000L), (gs.Satis, gs.Ciro, gs.Iade, gs.IadeTutar));
    }
}
