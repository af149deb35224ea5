/*
 * Checks tour bookings: pricing, option expiry and confirmation, capacity counted per participant,
 * payments, room assignment, supplier blocks and visa checks. Tur registers a tour running from
 * day 30 to day 33, with fixed prices and an adjustable quota and option length. Kisi builds n
 * adult guests in double rooms. Each test chains TurServisi calls whose results feed later
 * assertions.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class TurTestleri
{
    private static TurProgram Tur(Ortam o, int kontenjan = 10, int opsiyonGun = 3) => new TurServisi(o.Db, o.O).TurKaydet(new TurProgram
    {
        Ad = "Kapadokya", Baslangic = o.Bugun().AddDays(30), Bitis = o.Bugun().AddDays(33), Kontenjan = kontenjan,
        KisiFiyatKurus = 10000_00, TekFarkKurus = 2000_00, CocukIndirimKurus = 3000_00, KdvOran = 20, OpsiyonGun = opsiyonGun,
    });

    private static TurKatilimci[] Kisi(int n) => Enumerable.Range(1, n).Select(i => new TurKatilimci { AdSoyad = "Yolcu " + i, Oda = OdaTipi.Cift }).ToArray();

    [Fact]
    public void OpsiyonKesinlesinceFaturaKesilirOdemeKalaniAsamaz()
    {
        using var o = new Ortam();
        var s = new TurServisi(o.Db, o.O);
        var t = Tur(o);
        var cari = o.Cari("Aile");
        // This booking has two guests: an adult in a single room and a child in a double room.
        var r = s.RezervasyonKaydet(new TurRezervasyon { TurId = t.Id, CariId = cari.Id, IndirimKurus = 1000_00 },
            [new TurKatilimci { AdSoyad = "Anne", Oda = OdaTipi.Tek }, new TurKatilimci { AdSoyad = "Çocuk", Cocuk = true, Oda = OdaTipi.Cift }]);
        // Adult single = 10000_00 + 2000_00 = 12000_00, and child = 10000_00 − 3000_00 = 7000_00.
        // Minus the 1000_00 discount, the total is 18000_00. The option ends after the 3 option
        // days.
        Assert.Equal((TurRezDurumu.Opsiyon, o.Bugun().AddDays(3), 18000_00L), (r.Durum, r.OpsiyonBitis, r.ToplamKurus));
        // An option booking carries no invoice yet. Confirming it writes one for the full
        // 18000_00, with VAT not added on top.
        Assert.Null(r.BelgeId);

        Assert.Equal(2, o.Belge().TurVoucher(r.Id).SatirSayisi);
        s.Kesinlestir(r.Id);
        var satir = s.Rezervasyonlar(t.Id).Single();
        Assert.Equal(TurRezDurumu.Kesin, satir.Rez.Durum);
        Assert.Equal(18000_00, o.Db.Belgeler.Single(x => x.Id == satir.Rez.BelgeId).GenelKurus);
        // A booking that is already confirmed can't be confirmed again.
        Assert.Throws<IsKuraliHatasi>(() => s.Kesinlestir(r.Id));

        s.OdemeAl(r.Id, o.Kasa(), 15000_00);
        // After 15000_00, only 3000_00 is left, so 3000_01 is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.OdemeAl(r.Id, o.Kasa(), 3000_01));
        s.OdemeAl(r.Id, o.Kasa(), 3000_00);
        var oz = s.Ozetler().Single();
        // Counts are in participants: 2 confirmed and 10 − 2 = 8 free. Sales and collections are
        // both 18000_00.
        Assert.Equal((2, 0, 8, 18000_00L, 18000_00L), (oz.Kesin, oz.Opsiyon, oz.Bos, oz.Satis, oz.Tahsil));
        // Cancelling after payments returns a message noting that money had been taken.
        Assert.Contains("ödeme alınmıştı", s.Iptal(r.Id, "vazgeçtiler"));
    }

    [Fact]
    public void KontenjanKatilimciSayarSuresiDolanOpsiyonSayilmaz()
    {
        using var o = new Ortam();
        var s = new TurServisi(o.Db, o.O);
        var t = Tur(o, kontenjan: 5);
        var cari = o.Cari("Acente");
        var a = s.RezervasyonKaydet(new TurRezervasyon { TurId = t.Id, CariId = cari.Id }, Kisi(3));
        // 3 + 3 = 6 guests would exceed the quota of 5.
        Assert.Throws<IsKuraliHatasi>(() => s.RezervasyonKaydet(new TurRezervasyon { TurId = t.Id, CariId = cari.Id }, Kisi(3)));
        // Kendi katılımcıları sayılmadan yeniden kaydedilir.
        s.RezervasyonKaydet(new TurRezervasyon { Id = a.Id, TurId = t.Id, CariId = cari.Id }, Kisi(3));

        // After four days, a's 3-day option has expired and no longer holds seats. So b's 3 guests
        // fit, and 5 − 3 = 2 seats remain.
        o.Saat.Simdi = o.Saat.Simdi.AddDays(4);
        var b = s.RezervasyonKaydet(new TurRezervasyon { TurId = t.Id, CariId = cari.Id }, Kisi(3));
        Assert.Equal(2, s.Ozetler().Single().Bos);
        // Süresi dolmuş opsiyon yer kalmadıysa kesinleşmez; iptalle yer açılınca kesinleşir.
        Assert.Throws<IsKuraliHatasi>(() => s.Kesinlestir(a.Id));
        s.Iptal(b.Id, "iptal");
        s.Kesinlestir(a.Id);
        Assert.Equal(TurRezDurumu.Kesin, s.Rezervasyonlar(t.Id).Single(x => x.Rez.Id == a.Id).Rez.Durum);
    }

    [Fact]
    public void OdaKapasitesiVeTipiDenetlenirBlokKontenjaniUyarir()
    {
        using var o = new Ortam();
        var s = new TurServisi(o.Db, o.O);
        // With 0 option days, the booking is confirmed at once and invoiced.
        var t = Tur(o, opsiyonGun: 0);
        var cari = o.Cari("Acente");
        var r = s.RezervasyonKaydet(new TurRezervasyon { TurId = t.Id, CariId = cari.Id },
            [.. Kisi(3), new TurKatilimci { AdSoyad = "Tek", Oda = OdaTipi.Tek }]);
        Assert.Equal(TurRezDurumu.Kesin, r.Durum);
        Assert.NotNull(r.BelgeId);
        var k = s.Katilimcilar(r.Id);
        s.OdaYaz(k[0].Id, "101");
        s.OdaYaz(k[1].Id, "101");
        // Room 101 already holds the two double-room guests. A third guest is refused, and so is
        // the single-room guest.
        Assert.Throws<IsKuraliHatasi>(() => s.OdaYaz(k[2].Id, "101"));
        Assert.Throws<IsKuraliHatasi>(() => s.OdaYaz(k[3].Id, "101"));
        s.OdaYaz(k[2].Id, "102");

        // The four guests count as three rooms.
        Assert.Equal(3, TurServisi.OdaSayisi(k));
        s.BlokKaydet(new TurBlok { TurId = t.Id, Tur = BlokTuru.Otel, Ad = "Otel", Kontenjan = 2 });
        s.BlokKaydet(new TurBlok { TurId = t.Id, Tur = BlokTuru.Ucus, Ad = "THY", Kontenjan = 4 });
        var bl = s.Bloklar(t.Id).ToDictionary(x => x.Blok.Ad);
        // The hotel block's usage is 3, the room count, which exceeds its quota of 2 and warns.
        // The flight block's usage is 4, the guest count, which fits exactly.
        Assert.Equal((3, "kontenjan aşıldı (3/2)"), (bl["Otel"].Kullanilan, bl["Otel"].Uyari));
        Assert.Equal((4, ""), (bl["THY"].Kullanilan, bl["THY"].Uyari));
        // A block starting 4 days before the tour begins is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.BlokKaydet(new TurBlok { TurId = t.Id, Ad = "Erken", Kontenjan = 1, Baslangic = t.Baslangic.AddDays(-4) }));
    }

    [Fact]
    public void VizeListesiAltiAyKuraliniVeRetleriIsaretler()
    {
        using var o = new Ortam();
        var s = new TurServisi(o.Db, o.O);
        var t = Tur(o);
        var r = s.RezervasyonKaydet(new TurRezervasyon { TurId = t.Id, CariId = o.Cari("Aile").Id }, Kisi(3));
        var k = s.Katilimcilar(r.Id);
        // Passports are checked against six months after the tour ends. One day short gets a
        // warning; the threshold date itself passes.
        var esik = t.Bitis.AddMonths(6);
        s.VizeKaydet(new TurVize { KatilimciId = k[0].Id, Durum = VizeDurumu.Onaylandi, SonucTarihi = o.Bugun(), PasaportBitis = esik.AddDays(-1) });
        s.VizeKaydet(new TurVize { KatilimciId = k[1].Id, Durum = VizeDurumu.Onaylandi, SonucTarihi = o.Bugun(), PasaportBitis = esik });
        s.VizeKaydet(new TurVize { KatilimciId = k[2].Id, Durum = VizeDurumu.Reddedildi, SonucTarihi = o.Bugun() });
        // Re-saving the refused participant's visa as approved, with no result date, is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.VizeKaydet(new TurVize { KatilimciId = k[2].Id, Durum = VizeDurumu.Onaylandi }));

        var l = s.VizeListesi(t.Id);
        Assert.StartsWith("pasaport", l[0].Uyari);
        Assert.Equal("", l[1].Uyari);
        // Warnings come back in participant order.
        Assert.Equal("vize reddedildi", l[2].Uyari);
    }

    [Fact]
    public void RezervasyonKatilimciIdleriyleYenidenKaydedilinceVizeKalir()
    {
        using var o = new Ortam();
        var s = new TurServisi(o.Db, o.O);
        var t = Tur(o);
        var cari = o.Cari("Aile").Id;
        var r = s.RezervasyonKaydet(new TurRezervasyon { TurId = t.Id, CariId = cari }, Kisi(1));
        var k = s.Katilimcilar(r.Id).Single();
        s.VizeKaydet(new TurVize { KatilimciId = k.Id, Durum = VizeDurumu.Basvuruldu });
        // The existing participant is passed with its Id, so its row is kept along with the visa
        // tied to it.
        s.RezervasyonKaydet(new TurRezervasyon { Id = r.Id, TurId = t.Id, CariId = cari }, [k, new TurKatilimci { AdSoyad = "Baba", Oda = OdaTipi.Cift }]);
        Assert.Contains(s.Katilimcilar(r.Id), x => x.Id == k.Id);
    }
}
