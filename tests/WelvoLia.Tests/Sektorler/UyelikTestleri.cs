/*
 * Covers memberships: package rules, sales with a document and payment, and check-ins by
 * membership, customer or plate. It also covers freezing, use through appointments and the summary
 * counts. Each test builds an UyelikServisi, sometimes next to a RandevuServisi on the same
 * database, then sells to one customer and checks which later actions are accepted or refused.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class UyelikTestleri
{
    [Fact]
    public void UyelikSatilirBelgeVeTahsilatYazilirSonSeansUyeligiBitirir()
    {
        using var o = new Ortam();
        var s = new UyelikServisi(o.Db, o.O);
        var cari = o.Cari("Deniz");
        var p = s.PaketKaydet(new UyelikPaketi { Ad = "2 seans", Tur = UyelikTuru.Seansli, SeansSayisi = 2, GunSayisi = 99, FiyatKurus = 1200_00 });
        // A session-only package keeps no day count, so the 99 is cleared.
        Assert.Equal(0, p.GunSayisi);
        var u = s.Sat(cari.Id, p.Id, o.Bugun(), tahsilatHesapId: o.Kasa());
        // The membership number carries the sale year.
        Assert.StartsWith($"UY-{o.Bugun().Year}-", u.No);
        // With no day count, the membership still ends on today + 364.
        Assert.Equal(o.Bugun().AddDays(364), u.Bitis);
        Assert.Equal(1200_00, o.Db.Belgeler.Single(x => x.Id == u.BelgeId).GenelKurus);
        // Collecting into the cash account writes a movement equal to the 1200_00 price.
        Assert.Equal(1200_00, o.Db.Hareketler.Single(x => x.BelgeId == u.BelgeId).TutarKurus);

        Assert.Equal(u.No, o.Belge().UyelikBelgesi(u.Id).No);
        s.Giris(u.Id);
        // The second use comes through the customer-level check-in, which finds the membership by
        // itself.
        var (_, ozet) = s.HizliGiris(cari.Id);
        Assert.Contains("kalan seans 0", ozet);
        // Using the last of the 2 sessions ends the membership, so a further check-in is refused.
        Assert.Equal(UyelikDurumu.Bitti, s.Liste(cari.Id).Single().Durum);
        Assert.Throws<IsKuraliHatasi>(() => s.Giris(u.Id));
        Assert.Equal(2, s.Kullanimlar(u.Id).Count);
    }

    [Fact]
    public void DondurulanUyelikGirisAlmazHakkiOlmayanDondurulamaz()
    {
        using var o = new Ortam();
        var s = new UyelikServisi(o.Db, o.O);
        var cari = o.Cari("Deniz");
        var hakli = s.PaketKaydet(new UyelikPaketi { Ad = "Aylık", Tur = UyelikTuru.Sureli, GunSayisi = 30, DondurmaHakkiGun = 10 });
        var haksiz = s.PaketKaydet(new UyelikPaketi { Ad = "Haftalık", Tur = UyelikTuru.Sureli, GunSayisi = 7 });
        var u = s.Sat(cari.Id, hakli.Id, o.Bugun());
        // Sold with no price and no collection account, the membership gets no document.
        Assert.Null(u.BelgeId);
        s.Dondur(u.Id, "sakatlık");
        // A frozen membership takes no check-in, whether by membership or by customer.
        Assert.Throws<IsKuraliHatasi>(() => s.Giris(u.Id));
        Assert.Throws<IsKuraliHatasi>(() => s.HizliGiris(cari.Id));
        // Unfreezing on the same day returns 0.
        Assert.Equal(0, s.DondurmaAc(u.Id));
        s.Giris(u.Id);
        // The weekly package has no freeze allowance, so freezing it is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.Dondur(s.Sat(cari.Id, haksiz.Id, o.Bugun()).Id, "tatil"));
        // İleri tarihli üyelik başlamadan giriş almaz; bir aydan eski başlangıç reddedilir.
        Assert.Throws<IsKuraliHatasi>(() => s.Giris(s.Sat(cari.Id, haksiz.Id, o.Bugun().AddDays(3)).Id));
        Assert.Throws<IsKuraliHatasi>(() => s.Sat(cari.Id, haksiz.Id, o.Bugun().AddDays(-40)));
    }

    [Fact]
    public void UyelikliRandevuSeansDuserBelgeKesilmezPaketDisiHizmetReddedilir()
    {
        using var o = new Ortam();
        var us = new UyelikServisi(o.Db, o.O);
        var rs = new RandevuServisi(o.Db, o.O);
        var cari = o.Cari("Deniz");
        var k = rs.KaynakKaydet(new RandevuKaynak { Ad = "Hoca", CalismaGunleri = "1,2,3,4,5,6,7" });
        var pilates = rs.HizmetKaydet(new RandevuHizmet { Ad = "Pilates", SureDk = 60, FiyatKurus = 500_00 });
        var masaj = rs.HizmetKaydet(new RandevuHizmet { Ad = "Masaj", SureDk = 60, FiyatKurus = 800_00 });
        // The package's service list holds only the Pilates Id.
        var p = us.PaketKaydet(new UyelikPaketi { Ad = "Pilates 8", Tur = UyelikTuru.SureliSeansli, SeansSayisi = 8, Hizmetler = $"{pilates.Id}" });
        var u = us.Sat(cari.Id, p.Id, o.Bugun());
        var yarin = o.Bugun().AddDays(1).ToDateTime(new TimeOnly(10, 0));

        var r = rs.Kaydet(new Randevu { KaynakId = k.Id, Baslangic = yarin, CariId = cari.Id, UyelikId = u.Id }, [pilates.Id]);
        var t = rs.Tamamla(r.Id);
        // Completing an appointment tied to a membership writes no amount and no document, and
        // uses one session.
        Assert.Equal((0L, (int?)null), (t.ToplamKurus, t.BelgeId));
        Assert.Equal(1, us.Liste(cari.Id).Single().Kullanilan);

        var r2 = rs.Kaydet(new Randevu { KaynakId = k.Id, Baslangic = yarin.AddHours(2), CariId = cari.Id, UyelikId = u.Id }, [masaj.Id]);
        // Massage is not in the package, so completion is refused and the appointment stays
        // planned.
        Assert.Throws<IsKuraliHatasi>(() => rs.Tamamla(r2.Id));
        Assert.Equal(RandevuDurumu.Planlandi, rs.Gun(DateOnly.FromDateTime(yarin)).Single(x => x.Id == r2.Id).Durum);
        // Başka müşterinin üyeliği randevuya bağlanamaz.
        Assert.Throws<IsKuraliHatasi>(() => rs.Kaydet(new Randevu { KaynakId = k.Id, Baslangic = yarin.AddHours(4), CariId = o.Cari("Ece").Id, UyelikId = u.Id }, [pilates.Id]));
    }

    [Fact]
    public void OzetAktifDonmusBitecekSeansiAzalanVeAylikSatisiSayar()
    {
        using var o = new Ortam();
        var s = new UyelikServisi(o.Db, o.O);
        var cari = o.Cari("Deniz");
        var hafta = s.PaketKaydet(new UyelikPaketi { Ad = "Haftalık", Tur = UyelikTuru.Sureli, GunSayisi = 7, FiyatKurus = 100_00, DondurmaHakkiGun = 3 });
        var seans = s.PaketKaydet(new UyelikPaketi { Ad = "2 seans", Tur = UyelikTuru.Seansli, SeansSayisi = 2, FiyatKurus = 300_00 });
        var yil = s.PaketKaydet(new UyelikPaketi { Ad = "Yıllık", Tur = UyelikTuru.Sureli, GunSayisi = 365, FiyatKurus = 5000_00 });
        s.Sat(cari.Id, hafta.Id, o.Bugun());
        s.Sat(cari.Id, seans.Id, o.Bugun());
        s.Dondur(s.Sat(cari.Id, hafta.Id, o.Bugun()).Id, "izin");
        s.Iptal(s.Sat(cari.Id, yil.Id, o.Bugun()).Id, "vazgeçti");

        var oz = s.Ozet();
        // Of the four sales, two are active, one is frozen and one is cancelled.
        Assert.Equal((2, 1, 1, 1), (oz.Aktif, oz.Donduruldu, oz.BuHaftaBiten, oz.SeansiAzalan));
        // Monthly income = 100_00 + 300_00 + 100_00 = 500_00. The cancelled 5000_00 yearly sale is
        // left out.
        Assert.Equal(500_00, oz.AylikGelir);
        Assert.Equal(2, s.Bitecekler().Count);
    }

    [Fact]
    public void PlakaGirisiAracaBagliUyeligiKullanirYenilemeBitistenSonraBaslar()
    {
        using var o = new Ortam();
        var s = new UyelikServisi(o.Db, o.O);
        var cari = o.Cari("Deniz");
        var arac = new RandevuServisi(o.Db, o.O).AracKaydet(new MusteriArac { CariId = cari.Id, Plaka = "34 ABC 12" });
        var yikama = s.PaketKaydet(new UyelikPaketi { Ad = "Yıkama 5", Tur = UyelikTuru.Seansli, SeansSayisi = 5 });
        var aylik = s.PaketKaydet(new UyelikPaketi { Ad = "Aylık", Tur = UyelikTuru.Sureli, GunSayisi = 30 });
        var genel = s.Sat(cari.Id, aylik.Id, o.Bugun());
        var aracli = s.Sat(cari.Id, yikama.Id, o.Bugun(), aracId: arac.Id);
        // The plate matches despite different spaces and case. The check-in uses the membership
        // tied to that vehicle, not the general one.
        var (u, _) = s.PlakaGiris("34abc12");
        Assert.Equal((aracli.Id, 1), (u!.Id, u.Kullanilan));
        Assert.Throws<IsKuraliHatasi>(() => s.PlakaGiris("06XYZ99"));

        var yeni = s.Yenile(genel.Id);
        // The renewal starts the day after the old end date and points back to the old membership.
        Assert.Equal((genel.Bitis.AddDays(1), (int?)genel.Id), (yeni.Baslangic, yeni.OncekiId));
    }
}
