/*
 * Tests announcements, the knowledge base and the personal page of the internal HR service. Each
 * test compares an administrator session holding all permissions with a linked employee session
 * holding none. Announcements are targeted by department and end date and track who has read them,
 * articles are searched and versioned, and the personal page gathers the linked person's own
 * records.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.PersonelIk;

/// <summary>kurum/duyurular, kurum/bilgi ve kurum/benim.</summary>
public class KurumTestleri
{
    [Fact]
    public void DuyuruHedefKitlesineGiderOkunmaSayilir()
    {
        using var o = new Ortam();
        var ik = new PersonelIcServisi(o.Db, o.O);
        var bugun = o.O.Saat.Bugun;
        var ali = o.BaskaKullanici("Ali");
        var p = new PersonelServisi(o.Db, o.O).PersonelKaydet(new Personel { AdSoyad = "Ali Usta", Departman = "Saha" }).Kayit;
        new OrganizasyonServisi(o.Db, o.O).HesapBagla(p.Id, ali.Kullanici.Id);
        var kendi = new PersonelIcServisi(o.Db, ali);
        Duyuru Yayinla(string baslik, string dep = "", DateOnly? bitis = null, bool onay = false) =>
            ik.DuyuruYayinla(new Duyuru { Baslik = baslik, Metin = "Metin", Departman = dep, Bitis = bitis, OnayGerekli = onay });

        // A session without permissions cannot publish.
        Assert.Throws<IsKuraliHatasi>(() => kendi.DuyuruYayinla(new Duyuru { Baslik = "B", Metin = "M" }));
        var genel = Yayinla("Bayram tatili", onay: true);
        Yayinla("Saha toplantısı", "Saha");
        Yayinla("Muhasebe kapanışı", "Muhasebe");
        Yayinla("Eski duyuru", bitis: bugun.AddDays(-1));

        // Ali's department is Saha, so he sees the general and Saha announcements but not the
        // Muhasebe one or the one that ended yesterday.
        Assert.Equal(["Saha toplantısı", "Bayram tatili"], kendi.Duyurular().Select(x => x.Duyuru.Baslik).OrderByDescending(x => x));
        Assert.Equal(1, kendi.OkunmamisOnayli());
        kendi.Okudum(genel.Id);
        // Marking the same announcement twice counts as one read.
        kendi.Okudum(genel.Id);
        Assert.Equal(0, kendi.OkunmamisOnayli());

        var y = ik.Duyurular().Single(x => x.Duyuru.Id == genel.Id);
        // The target audience is two users, the test user and Ali, and only Ali has read it. The
        // Muhasebe announcement targets nobody, so its count is zero.
        Assert.Equal((1, 2), (y.Okuyan, y.Hedef));
        Assert.Equal(["Test Kullanıcı"], y.Okumayanlar);
        Assert.Equal(0, ik.Duyurular().Single(x => x.Duyuru.Baslik == "Muhasebe kapanışı").Hedef);
        Assert.Equal(3, ik.Duyurular().Count);
        // Expired announcements are left out unless true is passed.
        Assert.Equal(4, ik.Duyurular(true).Count);
    }

    [Fact]
    public void BilgiBankasiBaslikEtiketMetinSirasiylaBulur()
    {
        using var o = new Ortam();
        var ik = new PersonelIcServisi(o.Db, o.O);
        BilgiMakale Yaz(string baslik, string etiket = "", string metin = "Metin", bool aktif = true, int id = 0) =>
            ik.MakaleKaydet(new BilgiMakale { Id = id, Baslik = baslik, Kategori = "İSG", Etiketler = etiket, Metin = metin, Aktif = aktif });

        var a = Yaz("İş güvenliği", metin: "FORKLİFT yalnız ehliyetli kullanılır");
        Yaz("Depo düzeni", "forklift, raf");
        Yaz("Forklift kullanımı");
        Yaz("Eski forklift talimatı", aktif: false);
        // Saving an existing id with changed text raises Surum to 2; the next save restores the
        // original text.
        Assert.Equal(2, Yaz("İş güvenliği", metin: "Yeni metin", id: a.Id).Surum);
        Yaz("İş güvenliği", metin: "FORKLİFT yalnız ehliyetli kullanılır", id: a.Id);

        var kendi = new PersonelIcServisi(o.Db, o.BaskaKullanici("Ali"));
        // Matches rank by title first, then tags, then text. The text match on upper-case FORKLİFT
        // shows the search ignores case, and the inactive article is left out.
        Assert.Equal(["Forklift kullanımı", "Depo düzeni", "İş güvenliği"], kendi.Makaleler("forklift").Select(x => x.Baslik));
        // The category filter also returns only the three active articles.
        Assert.Equal(3, kendi.Makaleler(kategori: "İSG").Count);
        Assert.Throws<IsKuraliHatasi>(() => kendi.MakaleKaydet(new BilgiMakale { Baslik = "B", Metin = "M" }));
    }

    [Fact]
    public void BenimSayfamBagliPersonelinKendiKayitlariniGosterir()
    {
        using var o = new Ortam();
        var ik = new PersonelIcServisi(o.Db, o.O);
        var bugun = o.O.Saat.Bugun;
        var p = o.Kisi("Ali Usta");
        var ali = o.BaskaKullanici("Ali");
        var kendi = new PersonelIcServisi(o.Db, ali);
        // Before linking, the user has no person and Kartim throws.
        Assert.Null(kendi.BenimPersonelim());
        Assert.Throws<IsKuraliHatasi>(() => kendi.Kartim());

        new OrganizasyonServisi(o.Db, o.O).HesapBagla(p.Id, ali.Kullanici.Id);
        new PersonelServisi(o.Db, o.O).IzinKaydet(new PersonelIzin { PersonelId = p.Id, Tur = "Yıllık izin", Baslangic = bugun.AddDays(30), Bitis = bugun.AddDays(31) });
        kendi.IzinTalepEt("Mazeret izni", bugun.AddDays(40), bugun.AddDays(40), "");
        ik.SertifikaKaydet(new Sertifika { PersonelId = p.Id, Ad = "Forklift", Bitis = bugun.AddDays(100) });
        var y = ik.YetkinlikKaydet(new Yetkinlik { Ad = "Kaynak" });
        ik.SeviyeYaz(p.Id, y.Id, 3);
        var v = ik.VardiyaKaydet(new VardiyaTanimi { Ad = "Sabah", Baslangic = new(7, 0), Bitis = new(15, 0) });
        ik.VardiyaAta(p.Id, bugun.AddDays(1), v.Id);
        ik.VardiyaAta(p.Id, bugun.AddDays(20), v.Id);
        ik.EgitimKaydet(new Egitim { Ad = "İSG temel", Tarih = bugun, Saat = 8 }, [p.Id]);
        ik.DuyuruYayinla(new Duyuru { Baslik = "Bayram", Metin = "Tatil" });

        Assert.Equal(p.Id, kendi.BenimPersonelim());
        var k = kendi.Kartim();
        Assert.Equal(p.Id, k.Personel.Id);
        // The page holds one leave, one request, one certificate and one unread announcement.
        Assert.Equal((1, 1, 1, 1), (k.Izinler.Count, k.Talepler.Count, k.Sertifikalar.Count, k.OkunmamisDuyuru));
        Assert.Equal([("Kaynak", 3)], k.Yetkinlikler);
        // Only tomorrow's shift is listed, not the one 20 days out.
        Assert.Equal([bugun.AddDays(1)], k.Vardiyalar.Select(x => x.Tarih));
        // The training shows as not completed because no attendance was written.
        Assert.Equal([("İSG temel", bugun, false)], k.Egitimler);
    }
}
