/*
 * Tests the workshop flow from order to work order, material reservation and consumption,
 * finished-goods intake and production stages, using the services directly. Every test opens its
 * own Ortam, so no state passes between tests. Hazirla builds the shared starting point that each
 * test then drives through a different path: full production, cancellation, or stage tracking.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

/// <summary>atolye/siparisler ve atolye/isemirleri: sipariş → iş emri → malzeme → üretim → aşamalar.</summary>
public class AtolyeTestleri
{
    /// <summary>
    /// Builds an order for two cabinets and turns its line into a work order at a new workshop. It
    /// then saves that work order again under the same Id, keeping its generated start and target
    /// dates, to add one material line: 4 kg of sheet from the central depot.
    /// </summary>
    static (Siparis S, IsEmri E, Urun Sac, Urun Dolap) Hazirla(Ortam o)
    {
        var a = new AtolyeServisi(o.Db, o.O);
        var sac = o.Urun("Sac", "kg");
        var dolap = o.Urun("Dolap");
        var s = a.SiparisKaydet(new Siparis
        {
            CariId = o.Cari("Müşteri").Id, Tarih = o.O.Saat.Bugun, TeslimTarihi = o.O.Saat.Bugun.AddDays(10),
            Kalemler = [new SiparisKalem { UrunId = dolap.Id, Aciklama = "Dolap", Adet = 2, Miktar = 2, BirimFiyatKurus = 15_000, KdvOran = 20 }]
        });
        var e = a.SiparistenIsEmri(s.Kalemler[0].Id, a.AtolyeKaydet(new Atolye { Ad = "Kaynakhane" }).Id, null);
        e = a.IsEmriKaydet(new IsEmri
        {
            Id = e.Id, SiparisId = s.Id, UrunId = dolap.Id, Adet = 2, Miktar = 2, Birim = "adet", Baslangic = e.Baslangic, HedefTeslim = e.HedefTeslim,
            Malzemeler = [new IsEmriMalzeme { UrunId = sac.Id, DepoId = o.MerkezDepo(), Gereken = 4 }]
        });
        return (s, e, sac, dolap);
    }

    [Fact]
    public void SiparistenUretimeMalzemeTuketilirMamulOrtalamaMaliyetleStogaGirer()
    {
        using var o = new Ortam();
        var a = new AtolyeServisi(o.Db, o.O);
        var (s, e, sac, dolap) = Hazirla(o);
        var ozet = Assert.Single(a.Siparisler());
        // 2 × 15,000 = 30,000 kuruş plus 20% VAT of 6,000 gives 36,000. The test expects a second
        // work order for an order line that already has one to be refused.
        Assert.Equal((SiparisDurumu.Uretimde, 36_000L, 1), (ozet.Siparis.Durum, ozet.ToplamKurus, ozet.IsEmri));
        Assert.Throws<IsKuraliHatasi>(() => a.SiparistenIsEmri(s.Kalemler[0].Id, null, null));

        o.Giris(sac, 3, 2000);
        a.Ayir(e.Id);
        var ih = Assert.Single(a.MalzemeIhtiyaci(e.Id));
        // Only 3 of the 4 kg are in stock, so 3 are reserved and 1 is missing. The work order
        // stays Planlandi, and one purchase request is raised for the shortage.
        Assert.Equal((3m, 1m), (ih.Satir.Ayrilan, ih.Eksik));
        Assert.Equal(IsEmriDurumu.Planlandi, a.IsEmirleri().Single().Durum);
        Assert.Equal(1, new SatinAlmaServisi(o.Db, o.O).IsEmrindenTalep(e.Id));
        Assert.Equal(3, new StokServisi(o.Db, o.O).Ayrilan(sac.Id));

        o.Giris(sac, 7, 2000);
        a.Tuket(ih.Satir.Id, 1);
        a.Tuket(ih.Satir.Id, 0.5m, fire: true);
        // A quantity of 5 is more than this line still needs, so the test expects it to be
        // refused. Moving to Hazir is also refused while production is unfinished.
        Assert.Throws<IsKuraliHatasi>(() => a.Tuket(ih.Satir.Id, 5));
        Assert.Equal(IsEmriDurumu.Uretimde, a.IsEmirleri().Single().Durum);
        Assert.Throws<IsKuraliHatasi>(() => a.Durum(e.Id, IsEmriDurumu.Hazir));

        a.UretimiTamamla(e.Id, kalaniTuket: true);
        // 10 kg entered, minus 4 consumed (1 by hand and 3 through kalaniTuket) and 0.5 scrap,
        // leaves 5.5.
        Assert.Equal(5.5m, o.Stok(sac));
        Assert.Equal(2, o.Stok(dolap));
        // (4 tüketim + 0,5 fire) × 20 TL ÷ 2 adet
        Assert.Equal(4500, new StokServisi(o.Db, o.O).OrtalamaMaliyet(dolap.Id));
        Assert.Equal(SiparisDurumu.Hazir, o.Db.Siparisler.Single().Durum);
        // Completing a second time is refused, and the cabinet stock does not grow.
        Assert.Throws<IsKuraliHatasi>(() => a.UretimiTamamla(e.Id, true));
        Assert.Equal(2, o.Stok(dolap));

        // Tamamlanan işler raporu teslim tarihi (bugün + 10) aralıktaysa listeler.
        a.Durum(e.Id, IsEmriDurumu.TeslimEdildi);
        var rs = new RaporServisi(o.Db, o.O);
        var bugun = o.O.Saat.Bugun;
        // The delivery date is today + 10, so it falls outside [today − 30, today] and inside
        // [today, today + 30].
        Assert.Empty(rs.Olustur("tamamlanan-isler", new RaporFiltre(bugun.AddDays(-30), bugun)).Satirlar);
        Assert.Single(rs.Olustur("tamamlanan-isler", new RaporFiltre(bugun, bugun.AddDays(30))).Satirlar);
    }

    [Fact]
    public void IptalAyrilaniSerbestBirakirUretimdekiSiparisIptalEdilemez()
    {
        using var o = new Ortam();
        var a = new AtolyeServisi(o.Db, o.O);
        var (s, e, sac, _) = Hazirla(o);
        o.Giris(sac, 10);
        a.Ayir(e.Id);
        a.Tuket(e.Malzemeler[0].Id, 1);
        // After 1 kg is consumed, the order cannot be cancelled and the work order cannot be
        // rewritten.
        Assert.Throws<IsKuraliHatasi>(() => a.SiparisDurum(s.Id, SiparisDurumu.Iptal));
        Assert.Throws<IsKuraliHatasi>(() => a.IsEmriKaydet(new IsEmri { Id = e.Id, UrunId = e.UrunId, Adet = 2, Miktar = 2 }));
        // Cancelling the work order releases the reservation to 0 and drops it from the list.
        // Further consumption is then refused, and only after that is the order cancellable; a
        // cancelled order cannot be edited.
        a.Durum(e.Id, IsEmriDurumu.Iptal);
        Assert.Equal(0, new StokServisi(o.Db, o.O).Ayrilan(sac.Id));
        Assert.Empty(a.IsEmirleri());
        Assert.Throws<IsKuraliHatasi>(() => a.Tuket(e.Malzemeler[0].Id, 1));
        a.SiparisDurum(s.Id, SiparisDurumu.Iptal);
        Assert.Throws<IsKuraliHatasi>(() => a.SiparisKaydet(new Siparis { Id = s.Id, CariId = s.CariId, Kalemler = [new SiparisKalem { Aciklama = "x" }] }));
    }

    [Fact]
    public void AsamalarSiraylaBiterHepsiBitinceIsEmriKontroldeOlur()
    {
        using var o = new Ortam();
        var u = new UretimAsamaServisi(o.Db, o.O);
        var (_, e, _, _) = Hazirla(o);
        u.SablonYaz(["Kesim", " ", "Kaynak", "Kesim"]);
        // The blank name and the repeated "Kesim" are dropped, so 2 stages are added in template
        // order. Adding them again is refused.
        Assert.Equal(2, u.SablondanEkle(e.Id));
        Assert.Throws<IsKuraliHatasi>(() => u.SablondanEkle(e.Id));
        var l = u.Asamalar(e.Id);
        Assert.Equal(["Kesim", "Kaynak"], l.Select(x => x.Ad));
        // A stage cannot be finished before the one ahead of it. Starting the first stage moves
        // the work order to Uretimde, and finishing every stage moves it to Kontrolde.
        Assert.Throws<IsKuraliHatasi>(() => u.Ilerle(l[1].Id, AsamaDurumu.Bitti));
        u.Ilerle(l[0].Id, AsamaDurumu.Surdu, "Usta");
        Assert.Equal(IsEmriDurumu.Uretimde, o.Db.IsEmirleri.Single().Durum);
        u.Ilerle(l[0].Id, AsamaDurumu.Bitti);
        u.Ilerle(l[1].Id, AsamaDurumu.Bitti);
        Assert.Equal(IsEmriDurumu.Kontrolde, o.Db.IsEmirleri.Single().Durum);
        // The second stage went straight to Bitti, yet it still gets a start time.
        Assert.All(u.Asamalar(e.Id), x => Assert.NotNull(x.Baslangic));
    }
}
