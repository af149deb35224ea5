/*
 * Drives the rental service end to end on an Ortam test environment. A unit is registered,
 * contracts are reserved and checked out, and a return issues an invoice document and a cash
 * movement. Between steps the environment clock (o.Saat.Simdi) is moved forward, so the call order
 * matters: reserve, check out, advance the clock, return. Day counting, late returns, maintenance
 * blocks and driver eligibility are checked through the IsKuraliHatasi exceptions that the service
 * raises.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class KiralamaTestleri
{
    /// <summary>
    /// Shared unit with a daily rate of 1000_00, 200 km allowed per day, 5_00 per extra km and an
    /// odometer of 10000. The expected totals in the tests below are built from these numbers.
    /// </summary>
    private static KiralikBirim Arac(KiralamaServisi s) => s.BirimKaydet(new KiralikBirim
    {
        Kod = "34 ab-12", Ad = "Sedan", GunlukKurus = 1000_00, DepozitoKurus = 2000_00, GunlukKmSiniri = 200, FazlaKmKurus = 5_00, Sayac = 10000,
    });

    [Fact]
    public void RezervasyonCikisDonusGunVeFazlaKmHesabiylaFaturalanir()
    {
        using var o = new Ortam();
        var s = new KiralamaServisi(o.Db, o.O);
        var cari = o.Cari("Kiracı");
        var a = Arac(s);
        // The code is stored with spaces and punctuation removed and in upper case.
        Assert.Equal("34AB12", a.Kod);
        var t0 = o.Simdi();
        var k = s.Rezerve(new KiraSozlesme { BirimId = a.Id, CariId = cari.Id, Baslangic = t0, PlanlananBitis = t0.AddDays(3) });
        // Three planned days at 1000_00 give 3000_00.
        Assert.Equal((3, 3000_00L), (k.Gun, k.ToplamKurus));
        // Day 2 falls inside the first contract, which runs to day 3, so the overlap is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.Rezerve(new KiraSozlesme { BirimId = a.Id, CariId = cari.Id, Baslangic = t0.AddDays(2), PlanlananBitis = t0.AddDays(4) }));
        // A reservation that starts exactly at the previous planned end is accepted. Its 5000_00
        // discount is larger than the 1000_00 rent, and the total comes out as 0.
        var sonraki = s.Rezerve(new KiraSozlesme { BirimId = a.Id, CariId = cari.Id, Baslangic = t0.AddDays(3), PlanlananBitis = t0.AddDays(4), IndirimKurus = 5000_00 });
        Assert.Equal(0, sonraki.ToplamKurus);

        // Check-out is refused without a deposit, and also with an odometer reading below the
        // unit's recorded 10000.
        Assert.Throws<IsKuraliHatasi>(() => s.CikisYap(k.Id, 10000, "dolu", "", depozitoAlindi: false));
        Assert.Throws<IsKuraliHatasi>(() => s.CikisYap(k.Id, 9999, "dolu", "", true));
        s.CikisYap(k.Id, 10000, "dolu", "", true);
        Assert.Equal(KiralikDurumu.Kirada, s.Birimler().Single().Durum);

        // The return comes 30 minutes after the third day ends, which is within the tolerance that
        // GunSay allows.
        o.Saat.Simdi = t0.AddDays(3).AddMinutes(30);
        var (kapanan, h) = s.DonusYap(k.Id, 10750, "dolu", "", tahsilatHesapId: o.Kasa());
        // Worked numbers: 10750 − 10000 = 750 km driven, and 3 days × 200 km = 600 km allowed, so
        // 150 km extra × 5_00 = 750_00. Adding 3 days of rent at 3000_00 gives 3750_00.
        Assert.Equal(new KiraHesap(3, 3000_00, 150, 750_00, 0, 0, 0, 3750_00), h);
        Assert.Equal((KiraDurumu.Kapandi, true), (kapanan.Durum, kapanan.DepozitoIade));
        Assert.Equal(3750_00, o.Db.Belgeler.Single(x => x.Id == kapanan.BelgeId).GenelKurus);
        Assert.Equal(3750_00, o.Db.Hareketler.Single(x => x.BelgeId == kapanan.BelgeId).TutarKurus);
        Assert.Equal(k.No, o.Belge().KiraFormu(k.Id).No);
        // Kısmi gün dolu sayılır: 3 gün 30 dk → 4 gün, ertesi günkü rezervasyon 1 gün.
        var dol = s.Doluluk(o.Bugun().AddDays(-3), o.Bugun().AddDays(6)).Single();
        // The window from Bugun−3 to Bugun+6 spans 10 days. Revenue is 3750_00 because the
        // follow-on contract totals 0.
        Assert.Equal((5, 10, 3750_00L), (dol.KiraGun, dol.DonemGun, dol.Gelir));
        var birim = s.Birimler().Single();
        // The return frees the unit and stores the final odometer reading.
        Assert.Equal((KiralikDurumu.Musait, 10750), (birim.Durum, birim.Sayac));
    }

    [Fact]
    public void GunSayimi59DakikaToleransliVeEnAzBirGun()
    {
        var t = new DateTime(2026, 6, 15, 10, 0, 0);
        // 24 h 59 min still counts as one day, 25 h counts as two, and 10 minutes rounds up to the
        // minimum of one day.
        Assert.Equal(1, KiralamaServisi.GunSay(t, t.AddMinutes(24 * 60 + 59)));
        Assert.Equal(2, KiralamaServisi.GunSay(t, t.AddHours(25)));
        Assert.Equal(1, KiralamaServisi.GunSay(t, t.AddMinutes(10)));
    }

    [Fact]
    public void GecDonusGunEklerHasarliBirimBakimaAlinir()
    {
        using var o = new Ortam();
        var s = new KiralamaServisi(o.Db, o.O);
        var cari = o.Cari("Kiracı");
        var a = Arac(s);
        var t0 = o.Simdi();
        var k = s.Rezerve(new KiraSozlesme { BirimId = a.Id, CariId = cari.Id, Baslangic = t0, PlanlananBitis = t0.AddDays(1) });
        s.CikisYap(k.Id, 10000, "", "", true);
        // This is 26 hours into a one-day contract, beyond the tolerance, so the contract appears
        // under Geciken.
        o.Saat.Simdi = t0.AddHours(26);
        Assert.Equal([k.Id], s.Bugunku().Geciken.Select(x => x.Id));
        var (_, h) = s.DonusYap(k.Id, 10100, "", "", hasarKurus: 500_00, ekKurus: 100_00);
        // Two days give 2000_00. The 100 km driven is under the 400 km allowance, so no extra km
        // is charged. The total is 2000_00 + 500_00 damage + 100_00 extra = 2600_00.
        Assert.Equal((2, 2000_00L, 0, 2600_00L), (h.Gun, h.Kira, h.FazlaKm, h.Toplam));
        Assert.Equal(KiralikDurumu.Bakimda, s.Birimler().Single().Durum);

        var yeni = s.Rezerve(new KiraSozlesme { BirimId = a.Id, CariId = cari.Id, Baslangic = o.Simdi(), PlanlananBitis = o.Simdi().AddDays(1) });
        // A unit in maintenance can still be reserved, but check-out is refused until BakimBitti
        // returns it to service.
        Assert.Throws<IsKuraliHatasi>(() => s.CikisYap(yeni.Id, 10100, "", "", true));
        s.BakimBitti(a.Id);
        s.CikisYap(yeni.Id, 10100, "", "", true);
    }

    [Fact]
    public void KaraListedekiVeEhliyetiYeniSurucuyeKiralanmaz()
    {
        using var o = new Ortam();
        var s = new KiralamaServisi(o.Db, o.O);
        var cari = o.Cari("Kiracı");
        var a = Arac(s);
        var t0 = o.Simdi();
        s.SurucuKaydet(new KiraSurucu { AdSoyad = "Yeni Sürücü", EhliyetTarihi = o.Bugun().AddYears(-1) });
        s.SurucuKaydet(new KiraSurucu { AdSoyad = "Kara Liste", KaraListe = true, KaraNeden = "hasar ödemedi" });
        // A name that differs only in case and spacing counts as the same driver and is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.SurucuKaydet(new KiraSurucu { AdSoyad = "yeni  sürücü" }));
        KiraSozlesme Rez(string surucu) => s.Rezerve(new KiraSozlesme { BirimId = a.Id, CariId = cari.Id, Surucu = surucu, Baslangic = t0, PlanlananBitis = t0.AddDays(1) });
        // A licence one year old fails the default minimum until MinEhliyetYiliYaz(1) lowers it.
        // The blacklisted driver is refused in either case.
        Assert.Throws<IsKuraliHatasi>(() => Rez("Yeni Sürücü"));
        Assert.Throws<IsKuraliHatasi>(() => Rez("Kara Liste"));
        s.MinEhliyetYiliYaz(1);
        var k = Rez("Yeni Sürücü");
        // Cancelling needs a non-empty reason.
        Assert.Throws<IsKuraliHatasi>(() => s.Iptal(k.Id, ""));
        s.Iptal(k.Id, "vazgeçti");
        Assert.Equal(KiraDurumu.Iptal, s.Sozlesmeler().Single().Durum);
    }
}
