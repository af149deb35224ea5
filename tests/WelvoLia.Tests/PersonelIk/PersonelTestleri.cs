/*
 * Covers PersonelServisi and KvkkServisi. It tests saving personnel records and how exit date and
 * status set each other, and the warning for equipment still assigned on leaving. It also tests
 * dated wage periods, which are kept encrypted and hidden from users without wage rights. Finally
 * it tests the personal-data report and contact erasure, each of which writes an audit row. Every
 * test runs on a fresh Ortam.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.PersonelIk;

public class PersonelTestleri
{
    [Fact]
    public void PersonelKaydedilirCikisiGelenAyrilirVeListedenDuser()
    {
        using var o = new Ortam();
        var ps = new PersonelServisi(o.Db, o.O);
        var bugun = o.O.Saat.Bugun;
        // b has an exit date in the past and is saved as Ayrildi. c is marked Ayrildi but its exit
        // lies five days ahead, so it stays Aktif. No is filled in automatically and differs
        // between records.
        var a = ps.PersonelKaydet(new Personel { AdSoyad = "Ayşe Kaya", Telefon = "555" }).Kayit;
        var b = ps.PersonelKaydet(new Personel { AdSoyad = "Veli Can", CikisTarihi = bugun.AddDays(-1) }).Kayit;
        var c = ps.PersonelKaydet(new Personel { AdSoyad = "Can Er", Durum = PersonelDurumu.Ayrildi, CikisTarihi = bugun.AddDays(5) }).Kayit;

        Assert.Equal(PersonelDurumu.Ayrildi, b.Durum);
        Assert.Equal(PersonelDurumu.Aktif, c.Durum);
        Assert.NotEqual(a.No, b.No);
        // The default list drops the person who has left; passing true brings all three back.
        Assert.Equal(["Ayşe Kaya", "Can Er"], ps.Personeller().Select(x => x.AdSoyad));
        Assert.Equal(3, ps.Personeller(true).Count);

        // Ayrıldı işaretlenip çıkış tarihi boş bırakılınca çıkış bugün olur.
        var a2 = ps.PersonelKaydet(new Personel { Id = a.Id, AdSoyad = "Ayşe Kaya", Durum = PersonelDurumu.Ayrildi }).Kayit;
        Assert.Equal((PersonelDurumu.Ayrildi, (DateOnly?)bugun), (a2.Durum, a2.CikisTarihi));
        // A new record reusing b's No is refused.
        Assert.Throws<IsKuraliHatasi>(() => ps.PersonelKaydet(new Personel { AdSoyad = "Başka", No = b.No }));
    }

    [Fact]
    public void ZimmetliPersonelAyrilincaUyariDoner()
    {
        using var o = new Ortam();
        var p = o.Kisi("Ali Usta");
        var m = o.Db.Makineler.Add(new Makine { EnvanterNo = "M-1", Ad = "Kırıcı" }).Entity;
        o.Db.SaveChanges();
        o.Db.Zimmetler.Add(new Zimmet { MakineId = m.Id, PersonelId = p.Id });
        o.Db.SaveChanges();

        // Leaving still succeeds while a machine is assigned; PersonelKaydet returns one warning
        // naming the machine by inventory number and name.
        var (k, uyarilar) = new PersonelServisi(o.Db, o.O).PersonelKaydet(new Personel { Id = p.Id, AdSoyad = p.AdSoyad, Durum = PersonelDurumu.Ayrildi });
        Assert.Equal(PersonelDurumu.Ayrildi, k.Durum);
        Assert.Contains("M-1 Kırıcı", Assert.Single(uyarilar));
    }

    [Fact]
    public void UcretDonemleriTariheGoreOkunurYetkisizeGizlenir()
    {
        using var o = new Ortam();
        var ps = new PersonelServisi(o.Db, o.O);
        var bugun = o.O.Saat.Bugun;
        var p = o.Kisi("Ali Usta");
        // This sets two periods: monthly 3_000_000 from six months ago, then daily 150_000 from
        // ten days ago.
        ps.UcretYaz(p.Id, UcretTuru.Aylik, 3_000_000, bugun.AddMonths(-6));
        ps.UcretYaz(p.Id, UcretTuru.Gunluk, 150_000, bugun.AddDays(-10));

        // The current wage and p.UcretTuru follow the latest period, while a date eleven days back
        // still falls in the monthly one.
        Assert.Equal(150_000, ps.Ucret(p));
        Assert.Equal(UcretTuru.Gunluk, p.UcretTuru);
        Assert.Equal(3_000_000, ps.UcretTarihte(p, bugun.AddDays(-11)));
        Assert.Equal(UcretTuru.Aylik, PersonelServisi.UcretTuruTarihte(p, bugun.AddDays(-11)));
        // The history lists periods in start order, and the first one is reported from
        // DateOnly.MinValue rather than the date it was written with.
        Assert.Equal([(DateOnly.MinValue, UcretTuru.Aylik, (long?)3_000_000), (bugun.AddDays(-10), UcretTuru.Gunluk, 150_000)],
            ps.UcretGecmisi(p));
        // The stored encrypted fields do not contain the plain amount.
        Assert.DoesNotContain("150000", p.UcretSifreli + p.UcretGecmisiSifreli);

        // A user holding only personel.gor gets null for every amount and YetkiHatasi on writing.
        var sef = new PersonelServisi(o.Db, o.BaskaKullanici("Şef", "personel.gor"));
        Assert.Null(sef.Ucret(p));
        Assert.All(sef.UcretGecmisi(p), x => Assert.Null(x.Kurus));
        Assert.Throws<YetkiHatasi>(() => sef.UcretYaz(p.Id, UcretTuru.Aylik, 1));
    }

    [Fact]
    public void KvkkRaporuKayitSayilariniVerirVeIzBirakir()
    {
        using var o = new Ortam();
        var p = o.Kisi("Ali Usta");
        new PersonelServisi(o.Db, o.O).IzinKaydet(new PersonelIzin { PersonelId = p.Id, Tur = "Yıllık izin", Baslangic = PersonelIkYardim.Mart(2), Bitis = PersonelIkYardim.Mart(3) });

        var r = new KvkkServisi(o.Db, o.O).PersonelRaporu(p.Id);
        // The report counts one leave record and two puantaj days for the two-day leave. Producing
        // it is logged as kvkk.rapor under the person's id.
        Assert.Contains(r.Satirlar, s => (string?)s[0] == "İzin kaydı" && (string?)s[1] == "1");
        Assert.Contains(r.Satirlar, s => (string?)s[0] == "Puantaj günü" && (string?)s[1] == "2");
        Assert.Contains(o.Db.IslemKayitlari, x => x.Islem == "kvkk.rapor" && x.KayitId == p.Id.ToString());
    }

    [Fact]
    public void KvkkIletisimYalnizAyrilandaSilinir()
    {
        using var o = new Ortam();
        var ps = new PersonelServisi(o.Db, o.O);
        var kv = new KvkkServisi(o.Db, o.O);
        var p = ps.PersonelKaydet(new Personel { AdSoyad = "Ali Usta", Telefon = "555", Eposta = "a@b.tr", Adres = "Ankara" }).Kayit;

        // Erasing contact data is refused while the person is active. After leaving, the reason
        // "yok" is still refused and a real reason succeeds.
        Assert.Throws<IsKuraliHatasi>(() => kv.PersonelIletisimSil(p.Id, "ilgili kişinin talebi"));
        ps.PersonelKaydet(new Personel { Id = p.Id, AdSoyad = p.AdSoyad, Telefon = "555", Eposta = "a@b.tr", Adres = "Ankara", Durum = PersonelDurumu.Ayrildi });
        Assert.Throws<IsKuraliHatasi>(() => kv.PersonelIletisimSil(p.Id, "yok"));
        kv.PersonelIletisimSil(p.Id, "ilgili kişinin talebi");

        var k = o.Db.Personeller.Single(x => x.Id == p.Id);
        // Phone, email and address are emptied while the name stays, and kvkk.sil is logged.
        Assert.Equal(("", "", "", "Ali Usta"), (k.Telefon, k.Eposta, k.Adres, k.AdSoyad));
        Assert.Contains(o.Db.IslemKayitlari, x => x.Islem == "kvkk.sil");
    }
}
