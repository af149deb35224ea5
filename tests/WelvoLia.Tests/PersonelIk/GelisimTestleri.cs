/*
 * Covers the development side of the internal HR service. It tests skills and their levels with
 * the matrix and the single-master risk report, trainings that raise missing skill levels, and
 * certificate expiry tracking. It also tests shift assignment and week copying around approved
 * leave, and the exit checklist tied to asset records and user access. Each test builds people
 * through Ortam.Kisi and works on one PersonelIcServisi instance.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.Tests.PersonelIk.PersonelIkYardim;

namespace WelvoLia.Tests.PersonelIk;

/// <summary>personel/gelisim: yetkinlik, eğitim, sertifika, vardiya, giriş / ayrılış süreci.</summary>
public class GelisimTestleri
{
    [Fact]
    public void YetkinlikMatrisiTekUstayaBagliIsiRiskSayar()
    {
        using var o = new Ortam();
        var s = new PersonelIcServisi(o.Db, o.O);
        var a = o.Kisi("Ali Usta");
        var b = o.Kisi("Veli Can");
        var kaynak = s.YetkinlikKaydet(new Yetkinlik { Ad = "Kaynak" });
        var forklift = s.YetkinlikKaydet(new Yetkinlik { Ad = "Forklift" });
        // Skill names are unique; level 5 is refused while 3 and 4 are accepted.
        Assert.Throws<IsKuraliHatasi>(() => s.YetkinlikKaydet(new Yetkinlik { Ad = "Kaynak" }));
        Assert.Throws<IsKuraliHatasi>(() => s.SeviyeYaz(a.Id, kaynak.Id, 5));
        s.SeviyeYaz(a.Id, kaynak.Id, 3);
        s.SeviyeYaz(b.Id, kaynak.Id, 4);
        s.SeviyeYaz(b.Id, forklift.Id, 2);
        // Writing the same person and skill again replaces the level: Ali's Forklift goes from 4
        // to 1, as the matrix shows.
        s.SeviyeYaz(a.Id, forklift.Id, 4);
        s.SeviyeYaz(a.Id, forklift.Id, 1);

        var (sutun, satir) = s.Matris();
        Assert.Equal(2, sutun.Count);
        Assert.Equal(1, satir.Single(x => x.PersonelId == a.Id).Seviyeler[forklift.Id]);
        // Kaynak, held at levels 3 and 4, is not reported. Forklift, held only at 2 and 1, is the
        // single risk, with zero masters.
        var risk = Assert.Single(s.Riskler());
        Assert.Equal(("Forklift", 0), (risk.Yetkinlik, risk.Ustalar));
    }

    [Fact]
    public void EgitimeKatilanEksikYetkinligiEgitimdeSeviyesineCikar()
    {
        using var o = new Ortam();
        var s = new PersonelIcServisi(o.Db, o.O);
        var a = o.Kisi("Ali Usta");
        var b = o.Kisi("Veli Can");
        var y = s.YetkinlikKaydet(new Yetkinlik { Ad = "İSG" });
        s.SeviyeYaz(b.Id, y.Id, 3);
        // The repeated participant id is stored once, giving two rows.
        var e = s.EgitimKaydet(new Egitim { Ad = "İSG temel", Tarih = Mart(10), Saat = 8, YetkinlikId = y.Id }, [a.Id, b.Id, a.Id]);
        Assert.Equal(2, o.Db.EgitimKatilimlari.Count(x => x.EgitimId == e.Id));
        // An unknown person id fails the whole save, and the training record itself is not kept.
        Assert.Throws<IsKuraliHatasi>(() => s.EgitimKaydet(new Egitim { Ad = "Bozuk", Saat = 8 }, [999]));
        Assert.DoesNotContain(o.Db.Egitimler, x => x.Ad == "Bozuk");

        s.KatilimYaz(e.Id, a.Id, true, "başarılı");
        s.KatilimYaz(e.Id, b.Id, true);
        var (_, satir) = s.Matris();
        // Completion lifts Ali from no level to 1, while Veli's existing 3 is left as it is rather
        // than lowered.
        Assert.Equal((1, 3), (satir.Single(x => x.PersonelId == a.Id).Seviyeler[y.Id], satir.Single(x => x.PersonelId == b.Id).Seviyeler[y.Id]));
        // Attendance can only be written for people enrolled in the training.
        Assert.Throws<IsKuraliHatasi>(() => s.KatilimYaz(e.Id, o.Kisi("Yeni").Id, true));
    }

    [Fact]
    public void YenilenmemisSertifikaBitecekListesindeGorunur()
    {
        using var o = new Ortam();
        var s = new PersonelIcServisi(o.Db, o.O);
        var bugun = o.O.Saat.Bugun;
        var a = o.Kisi("Ali Usta");
        Sertifika Yaz(string ad, int gun) => s.SertifikaKaydet(new Sertifika { PersonelId = a.Id, Ad = ad, Alis = bugun.AddYears(-1), Bitis = bugun.AddDays(gun) });
        Yaz("Forklift", 10);
        // Forklift was renewed with a certificate running 400 days, so the one ending in 10 days
        // is not listed. İlk yardım at 200 days is also outside the list, and the expired
        // certificate shows a negative remaining day count.
        Yaz("Forklift", 400);
        Yaz("Yüksekte çalışma", -5);
        Yaz("İlk yardım", 200);
        // An end date before the start date is rejected.
        Assert.Throws<IsKuraliHatasi>(() => s.SertifikaKaydet(new Sertifika { PersonelId = a.Id, Ad = "Ters", Alis = bugun, Bitis = bugun.AddDays(-1) }));

        var u = Assert.Single(s.BitecekSertifikalar());
        Assert.Equal(("Yüksekte çalışma", -5), (u.Sertifika, u.KalanGun));
    }

    [Fact]
    public void VardiyaIzinliGuneAtanmazHaftaKopyalanirkenAtlanir()
    {
        using var o = new Ortam();
        var s = new PersonelIcServisi(o.Db, o.O);
        var a = o.Kisi("Ali Usta");
        var b = o.Kisi("Veli Can");
        var v = s.VardiyaKaydet(new VardiyaTanimi { Ad = "Sabah", Baslangic = new(7, 0), Bitis = new(15, 0) });
        new PersonelServisi(o.Db, o.O).IzinKaydet(new PersonelIzin { PersonelId = a.Id, Tur = "Yıllık izin", Baslangic = Mart(16), Bitis = Mart(16) });

        // Ali's approved leave on the 16th blocks a shift on that day.
        Assert.Throws<IsKuraliHatasi>(() => s.VardiyaAta(a.Id, Mart(16), v.Id));
        s.VardiyaAta(a.Id, Mart(2), v.Id);
        s.VardiyaAta(b.Id, Mart(3), v.Id);
        s.VardiyaAta(b.Id, Mart(10), v.Id);
        // Copying the week from the 2nd twice repeats it over the following two weeks. Ali's 2nd
        // gives the 9th and would give the 16th, which is skipped for leave; Veli's 3rd gives the
        // 17th and the 10th, which is already assigned. Two new assignments are counted.
        Assert.Equal(2, s.HaftayiKopyala(Mart(2), 2));

        var plan = s.VardiyaPlani(Mart(1), Mart(31));
        Assert.Equal([(2, a.Id), (3, b.Id), (9, a.Id), (10, b.Id), (17, b.Id)], plan.Select(x => (x.Tarih.Day, x.PersonelId)));
        // Each row carries the shift name and its hours joined by an en dash.
        Assert.All(plan, x => Assert.Equal(("Sabah", "07:00–15:00"), (x.Vardiya, x.Saat)));
        // Assigning null clears the assignment, dropping the plan to four rows.
        s.VardiyaAta(a.Id, Mart(9), null);
        Assert.Equal(4, s.VardiyaPlani(Mart(1), Mart(31)).Count);
    }

    [Fact]
    public void AyrilisSureciZimmetVeErisimAdimlariniDenetler()
    {
        using var o = new Ortam();
        var s = new PersonelIcServisi(o.Db, o.O);
        var a = o.Kisi("Ali Usta");
        var ali = o.BaskaKullanici("Ali");
        new OrganizasyonServisi(o.Db, o.O).HesapBagla(a.Id, ali.Kullanici.Id);
        var zimmet = o.Db.Zimmetler.Add(new Zimmet { PersonelId = a.Id }).Entity;
        o.Db.SaveChanges();

        var adimlar = s.SurecBaslat(a.Id, SurecTuru.Ayrilis);
        // Besides the default exit steps, two system steps appear, marked zimmet and erisim.
        // Starting again returns the same step ids instead of a second process.
        Assert.Equal(PersonelIcServisi.VarsayilanAyrilis.Length + 2, adimlar.Count);
        Assert.Equal(adimlar.Select(x => x.Id), s.SurecBaslat(a.Id, SurecTuru.Ayrilis).Select(x => x.Id));
        var zAdim = adimlar.Single(x => x.Sistem == "zimmet");
        var eAdim = adimlar.Single(x => x.Sistem == "erisim");

        s.AdimTamamla(adimlar[0].Id);
        // The asset step cannot be completed while the asset record has no end date. Once Bitis is
        // set it passes, and afterwards it cannot be reopened.
        Assert.Throws<IsKuraliHatasi>(() => s.AdimTamamla(zAdim.Id));
        zimmet.Bitis = DateTime.Now;
        o.Db.SaveChanges();
        s.AdimTamamla(zAdim.Id);
        Assert.Throws<IsKuraliHatasi>(() => s.AdimTamamla(zAdim.Id, false));
        // Completing the access step deactivates the user account linked to the person.
        s.AdimTamamla(eAdim.Id);

        Assert.False(o.Db.Kullanicilar.Single(x => x.Id == ali.Kullanici.Id).Aktif);
        var (_, tur, tamam, toplam) = Assert.Single(s.AcikSurecler());
        // Three steps are done: the first default step plus the two system steps.
        Assert.Equal((SurecTuru.Ayrilis, 3, adimlar.Count), (tur, tamam, toplam));
    }
}
