/*
 * Exercises the purchasing flow against a fresh Ortam fixture per test. Requests move through a
 * status machine and can be generated from critical stock. Quotation requests gather supplier
 * offers that are compared line by line and turned into one order per winning supplier. Orders
 * over set limits wait for another user's decision, and deliveries and returns post documents and
 * stock. A second service instance built with a different user over the same database is how the
 * two-person rules are checked.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

/// <summary>stok/talepler ve stok/satinalma: talep akışı, teklif karşılaştırma, onay limiti, teslim, iade.</summary>
public class SatinAlmaTestleri
{
    /// <summary>
    /// A hand-opened request gets the first sequential number and source "elle". A zero quantity is
    /// refused, and so is jumping from Bekliyor straight to SiparisVerildi without approval.
    /// </summary>
    [Fact]
    public void TalepAkisiGecersizGecisiVeKendiTalebiniOnaylamayiReddeder()
    {
        using var o = new Ortam();
        var s = new SatinAlmaServisi(o.Db, o.O);
        var u = o.Urun("Kontrplak");
        var t = s.TalepAc(u.Id, 10, o.MerkezDepo(), null, "acil");
        Assert.Equal(("ST-2026-0001", "elle"), (t.No, t.KaynakTur));
        Assert.Throws<IsKuraliHatasi>(() => s.TalepAc(u.Id, 0, null, null, ""));
        Assert.Throws<IsKuraliHatasi>(() => s.DurumDegistir(t.Id, TalepDurumu.SiparisVerildi));

        var mudur = o.BaskaKullanici("Müdür", "*");
        // The fixture user opened the request, so its own approval is refused. The separately
        // created user with the wildcard permission can approve it.
        Assert.Throws<IsKuraliHatasi>(() => s.DurumDegistir(t.Id, TalepDurumu.Onaylandi));
        new SatinAlmaServisi(o.Db, mudur).DurumDegistir(t.Id, TalepDurumu.Onaylandi);
        var ted = o.Cari("Kereste A.Ş.");
        // Ordering stores the supplier and appends this note to the opening note after a newline,
        // giving the combined value checked below.
        s.DurumDegistir(t.Id, TalepDurumu.SiparisVerildi, tedarikciId: ted.Id, not: "telefonla");
        var satir = Assert.Single(s.Talepler());
        Assert.Equal(("Müdür", ted.Id, "acil\ntelefonla"), (satir.Talep.Onaylayan, satir.Talep.TedarikciCariId, satir.Talep.Not));
        // Cancelling hides the request from the default list, but Talepler(true) still returns it,
        // and a cancelled request cannot go back to Bekliyor.
        s.DurumDegistir(t.Id, TalepDurumu.Iptal);
        Assert.Empty(s.Talepler());
        Assert.Single(s.Talepler(true));
        Assert.Throws<IsKuraliHatasi>(() => s.DurumDegistir(t.Id, TalepDurumu.Bekliyor));
    }

    /// <summary>
    /// The first product has 3 against a minimum of 10, so one request for 10 − 3 = 7 is opened.
    /// The second sits exactly at its minimum of 2 and gets none. A second run opens nothing while
    /// that request is still open.
    /// </summary>
    [Fact]
    public void KritiktenTalepMinStogaTamamlarAcikTalebiTekrarlamaz()
    {
        using var o = new Ortam();
        var s = new SatinAlmaServisi(o.Db, o.O);
        var u = o.Urun("Eldiven", minStok: 10);
        o.Urun("Baret", minStok: 2);
        o.Giris(u, 3);
        o.Giris(o.Db.Urunler.Single(x => x.Ad == "Baret"), 2);
        Assert.Equal(1, s.KritiktenTalep());
        Assert.Equal(7, Assert.Single(s.Talepler()).Talep.Miktar);
        Assert.Equal(0, s.KritiktenTalep());
    }

    [Fact]
    public void TeklifKarsilastirmasiEnUcuzuSecerTedarikciBasinaSiparisAcar()
    {
        using var o = new Ortam();
        var s = new SatinAlmaTamServisi(o.Db, o.O);
        var ts = new SatinAlmaServisi(o.Db, o.O);
        var u = o.Urun("Çivi", "kg");
        var talep = ts.TalepAc(u.Id, 50, null, null, "");
        ts.DurumDegistir(talep.Id, TalepDurumu.Onaylandi);
        // Attaching the approved request adds a product-linked line for it beside the free-text
        // line, and the free line's unit is stored lowercased. A deadline in the past is refused.
        var istek = s.IstekAc("Nalbur", o.O.Saat.Bugun.AddDays(3), [new TeklifIstegiKalem { Aciklama = "Tel", Miktar = 10, Birim = "M" }], [talep.Id]);
        Assert.Throws<IsKuraliHatasi>(() => s.IstekAc("Eski", o.O.Saat.Bugun.AddDays(-1), [new TeklifIstegiKalem { Aciklama = "x", Miktar = 1 }], []));
        var kalem = s.IstekKalemleri(istek.Id);
        int tel = kalem.Single(x => x.UrunId == null).Id, civi = kalem.Single(x => x.UrunId == u.Id).Id;
        Assert.Equal("m", kalem.Single(x => x.Id == tel).Birim);

        var a = o.Cari("A Nalbur");
        var b = o.Cari("B Nalbur");
        s.TeklifGir(istek.Id, a.Id, new() { [tel] = 500, [civi] = 9000 }, 20, 2, 30, null, "");
        s.TeklifGir(istek.Id, b.Id, new() { [tel] = 400 }, 20, 5, null, null, "");
        // A second offer from the same supplier replaces its first. Totals are 10 × 500 + 50 × 9
        // 000 = 455 000 and 10 × 450 + 50 × 9 500 = 479 500, so the earlier 400 no longer counts.
        // A line id not in the request is refused.
        s.TeklifGir(istek.Id, b.Id, new() { [tel] = 450, [civi] = 9500 }, 20, 5, null, null, "yenilendi");
        Assert.Throws<IsKuraliHatasi>(() => s.TeklifGir(istek.Id, a.Id, new() { [999] = 100 }, 20, null, null, null, ""));

        // The cheapest offer is chosen per line, not per supplier. The second supplier wins the
        // free line at 450 against 500, and the first wins the nails at 9 000 against 9 500.
        var k = s.Karsilastir(istek.Id);
        Assert.Equal([(a.Id, 455_000L), (b.Id, 479_500L)], k.Teklifler.Select(x => (x.T.CariId, x.Toplam)));
        Assert.Equal(b.Id, k.Satirlar.Single(x => x.IstekKalemId == tel).Hucreler.Single(h => h.EnUcuz).CariId);
        Assert.Equal(a.Id, k.Satirlar.Single(x => x.IstekKalemId == civi).Hucreler.Single(h => h.EnUcuz).CariId);

        // The split gives two orders. The first supplier's order holds only the nails: 50 × 9 000
        // = 450 000 kuruş, with the 30-day term and the two-day delivery taken from its offer.
        // Afterwards the linked request is SiparisVerildi, and new offers and a second ordering
        // are refused.
        var siparisler = s.TekliftenSiparis(istek.Id);
        Assert.Equal(2, siparisler.Count);
        var sa = siparisler.Single(x => x.CariId == a.Id);
        Assert.Equal((450_000L, 30, o.O.Saat.Bugun.AddDays(2)), (sa.MatrahKurus, sa.VadeGun, sa.BeklenenTeslim));
        Assert.Equal(TalepDurumu.SiparisVerildi, o.Db.SatinAlmaTalepleri.Single().Durum);
        Assert.Throws<IsKuraliHatasi>(() => s.TeklifGir(istek.Id, a.Id, new() { [tel] = 1 }, 20, null, null, null, ""));
        Assert.Throws<IsKuraliHatasi>(() => s.TekliftenSiparis(istek.Id));
    }

    /// <summary>
    /// LimitYaz refuses a second limit lower than the first. At 1 000 kuruş a unit, 99 units (99
    /// 000) are approved at once. 100 units hit the first limit exactly and 500 units hit the
    /// second, so both wait, which makes the bounds inclusive.
    /// </summary>
    [Fact]
    public void OnayLimitiUstundekiSiparisBaskasininKarariylaAcilir()
    {
        using var o = new Ortam();
        var s = new SatinAlmaTamServisi(o.Db, o.O);
        var ted = o.Cari("Demirci");
        var u = o.Urun("Demir", "kg");
        s.LimitYaz(100_000, 500_000);
        Assert.Throws<IsKuraliHatasi>(() => s.LimitYaz(100_000, 50_000));
        SatinAlmaSiparisi Ac(decimal miktar) => s.SiparisAc(ted.Id, [new SatinAlmaSiparisKalem { UrunId = u.Id, Aciklama = "Demir", Birim = "kg", Miktar = miktar, BirimFiyatKurus = 1000 }], null, null);
        Assert.Equal(SatinAlmaSiparisDurumu.Onaylandi, Ac(99).Durum);
        var orta = Ac(100);
        var buyuk = Ac(500);
        Assert.Equal(SatinAlmaSiparisDurumu.OnayBekliyor, orta.Durum);
        Assert.Throws<IsKuraliHatasi>(() => s.TeslimAl(orta.Id, new() { [s.SiparisKalemleri(orta.Id)[0].Id] = 1 }, o.O.Saat.Bugun, ""));

        var sef = new SatinAlmaTamServisi(o.Db, o.BaskaKullanici("Şef", "stok.gor", "stok.yaz"));
        // The opening user cannot decide its own order. A user with only stock permissions may
        // decide the order at the first limit but not the one at the second, which takes the
        // wildcard user. A decided order cannot be decided again.
        Assert.Throws<IsKuraliHatasi>(() => s.SiparisKarar(orta.Id, true));
        Assert.Throws<IsKuraliHatasi>(() => sef.SiparisKarar(buyuk.Id, true));
        sef.SiparisKarar(orta.Id, true);
        new SatinAlmaTamServisi(o.Db, o.BaskaKullanici("Patron", "*")).SiparisKarar(buyuk.Id, false, "pahalı");
        Assert.Equal(SatinAlmaSiparisDurumu.Onaylandi, o.Db.SatinAlmaSiparisleri.Single(x => x.Id == orta.Id).Durum);
        Assert.Equal(SatinAlmaSiparisDurumu.Reddedildi, o.Db.SatinAlmaSiparisleri.Single(x => x.Id == buyuk.Id).Durum);
        Assert.Throws<IsKuraliHatasi>(() => sef.SiparisKarar(orta.Id, false));
    }

    [Fact]
    public void KismiTeslimAlisBelgesiVeStokYazarIadeStoktanDuserKalanKapanir()
    {
        using var o = new Ortam();
        var s = new SatinAlmaTamServisi(o.Db, o.O);
        var ted = o.Cari("Çimentocu");
        var u = o.Urun("Çimento", "kg");
        var bugun = o.O.Saat.Bugun;
        // The order is priced per ton while the product is stocked in kg. Receiving 3 against 2
        // ordered is refused.
        var sp = s.SiparisAc(ted.Id, [new SatinAlmaSiparisKalem { UrunId = u.Id, Aciklama = "Çimento", Birim = "ton", Miktar = 2, BirimFiyatKurus = 300_000 }], bugun.AddDays(5), 30);
        var k = s.SiparisKalemleri(sp.Id).Single();
        Assert.Throws<IsKuraliHatasi>(() => s.TeslimAl(sp.Id, new() { [k.Id] = 3 }, bugun, ""));

        // Receiving 1 ton the next day posts a final purchase document of 300 000 kuruş, due on
        // the delivery day plus the 30-day term (day 31). It adds 1 000 kg and gives an average
        // cost of 300 000 / 1 000 = 300 kuruş per kg.
        var belge = s.TeslimAl(sp.Id, new() { [k.Id] = 1 }, bugun.AddDays(1), "A-1");
        Assert.Equal((BelgeTuru.Alis, BelgeDurumu.Kesin, 300_000L, bugun.AddDays(31)), (belge.Tur, belge.Durum, belge.MatrahKurus, belge.Vade));
        Assert.Equal(SatinAlmaSiparisDurumu.KismenTeslim, o.Db.SatinAlmaSiparisleri.Single().Durum);
        Assert.Equal(1000, o.Stok(u));
        Assert.Equal(300, new StokServisi(o.Db, o.O).OrtalamaMaliyet(u.Id));

        // Returning 1.5 of the 1 ton received is refused. A quarter ton comes back as an income
        // document of 0.25 × 300 000 = 75 000 kuruş and removes 250 kg, leaving 750, and the
        // return is listed beside the delivery.
        Assert.Throws<IsKuraliHatasi>(() => s.Iade(sp.Id, k.Id, 1.5m, "bozuk torba", bugun));
        var iade = s.Iade(sp.Id, k.Id, 0.25m, "bozuk torba", bugun.AddDays(2));
        Assert.Equal((BelgeTuru.Gelir, 75_000L), (iade.Tur, iade.MatrahKurus));
        Assert.Equal(750, o.Stok(u));
        Assert.Equal(2, s.Teslimler(sp.Id).Count);

        // With goods already received, the order can only have its remainder closed, not be
        // cancelled. Closing removes it from the open list and cannot be repeated.
        Assert.Throws<IsKuraliHatasi>(() => s.SiparisIptal(sp.Id, "vazgeçtik"));
        s.KalaniKapat(sp.Id, "gelmeyecek");
        Assert.Empty(s.Siparisler());
        Assert.Throws<IsKuraliHatasi>(() => s.KalaniKapat(sp.Id, "gelmeyecek"));
        var p = Assert.Single(s.TedarikciPerformansi());
        Assert.Equal(("Çimentocu", 1, 100m, 25m, 300_000L), p);
    }
}
