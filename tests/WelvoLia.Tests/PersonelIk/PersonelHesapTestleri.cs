/*
 * Exercises PersonelFinansServisi end to end against an Ortam fixture. It covers advances and
 * their returns, the per-person summary, statement and account list, binding a login user to a
 * personnel record, expense attachments, and approving and cancelling expenses. Each test builds a
 * fresh Ortam and creates a service from its Db and O. A second service built for another user
 * acts as that user's own view. All amounts are in kuruş.
 */
using Microsoft.EntityFrameworkCore;
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.PersonelIk;

/// <summary>Personel hesapları, Hesabım ve personel masrafları.</summary>
public class PersonelHesapTestleri
{
    [Fact]
    public void AvansVeIadeOzetteEkstredeVeHesaplardaGorunur()
    {
        using var o = new Ortam();
        var f = new PersonelFinansServisi(o.Db, o.O);
        var bugun = o.O.Saat.Bugun;
        var p = o.Kisi("Ali Usta");

        // An advance dated tomorrow is refused, and so is one given with the Kesinti type.
        Assert.Throws<IsKuraliHatasi>(() => f.AvansVer(p.Id, PfTur.MasrafAvansi, bugun.AddDays(1), 100_000, o.Kasa()));
        Assert.Throws<IsKuraliHatasi>(() => f.AvansVer(p.Id, PfTur.Kesinti, bugun, 100_000, o.Kasa()));
        f.AvansVer(p.Id, PfTur.MasrafAvansi, bugun.AddDays(-2), 100_000, o.Kasa());
        // Returning 150_000 against the 100_000 open advance is refused, but the later 30_000
        // return fits.
        Assert.Throws<IsKuraliHatasi>(() => f.AvansIadesi(p.Id, bugun, 150_000, o.Kasa()));
        f.AvansIadesi(p.Id, bugun.AddDays(-1), 30_000, o.Kasa());

        // After both steps the summary reads 100_000 given − 30_000 returned = 70_000 still open.
        Assert.Equal((100_000, 30_000, 70_000), (f.Ozet(p.Id).VerilenAvans, f.Ozet(p.Id).AvansIadesi, f.Ozet(p.Id).AcikAvans));
        // The full statement has one row per movement with a running advance balance: 100_000
        // after the advance, 70_000 after the return.
        Assert.Equal([100_000L, 70_000L], f.Ekstre(p.Id).Select(x => x.AvansBakiye));
        // With yesterday as the start date, the earlier advance collapses into an opening Devir
        // row carrying its 100_000 balance, followed by the return inside the range.
        var donem = f.Ekstre(p.Id, bugun.AddDays(-1));
        Assert.Equal([("Devir", 100_000L), (PersonelFinansServisi.TurAd(PfTur.AvansIadesi), 70_000L)], donem.Select(x => (x.Islem, x.AvansBakiye)));
        // Hesaplar(false) lists this person with the same open balance.
        Assert.Equal(70_000, Assert.Single(f.Hesaplar(false), x => x.Personel.Id == p.Id).Ozet.AcikAvans);
        // Ön Muhasebe: kasa → avans hesabı ve geri virman.
        var avansHesabi = f.AvansHesabi();
        // Each step also posts a Virman movement. The advance moves 100_000 from the cash account
        // to the advance account, and the return moves 30_000 back; ordering by Id keeps that
        // sequence.
        Assert.Equal([(o.Kasa(), (int?)avansHesabi, 100_000L), (avansHesabi, (int?)o.Kasa(), 30_000L)],
            o.Db.Hareketler.Where(x => x.Tur == HareketTuru.Virman).OrderBy(x => x.Id).Select(x => new { x.HesapId, x.HedefHesapId, x.TutarKurus })
                .AsEnumerable().Select(x => (x.HesapId, x.HedefHesapId, x.TutarKurus)));
    }

    [Fact]
    public void HesabimBagliKullaniciyaYalnizKendiHesabiniGosterir()
    {
        using var o = new Ortam();
        var f = new PersonelFinansServisi(o.Db, o.O);
        var p = o.Kisi("Ali Usta");
        var q = o.Kisi("Veli Can");
        f.AvansVer(p.Id, PfTur.MasrafAvansi, o.O.Saat.Bugun, 50_000, o.Kasa());
        var ben = o.BaskaKullanici("Ali");
        var kf = new PersonelFinansServisi(o.Db, ben);
        // Before any binding, the other user resolves to no personnel record.
        Assert.Null(kf.KendiPersonelId());

        f.KullaniciBagla(p.Id, ben.Kullanici.Id);
        Assert.Equal(p.Id, kf.KendiPersonelId());
        // Once bound, the user can read its own summary and statement but gets YetkiHatasi for
        // another person and for the full account list.
        Assert.Equal(50_000, kf.Ozet(p.Id).AcikAvans);
        Assert.Single(kf.Ekstre(p.Id));
        Assert.Throws<YetkiHatasi>(() => kf.Ozet(q.Id));
        Assert.Throws<YetkiHatasi>(() => kf.Hesaplar(false));

        // Kullanıcı başka personele bağlanınca eski bağ kalkar.
        f.KullaniciBagla(q.Id, ben.Kullanici.Id);
        // Rebinding to q moves the link: the user now resolves to q and p has no bound user left.
        Assert.Equal((q.Id, (int?)null), (kf.KendiPersonelId()!.Value, f.BagliKullanici(p.Id)));
    }

    [Fact]
    public void MasrafEkiParcalanipAynenOkunurSahteVeTekrarEkReddedilir()
    {
        using var o = new Ortam();
        var f = new PersonelFinansServisi(o.Db, o.O);
        var p = o.Kisi("Ali Usta");
        var ben = o.BaskaKullanici("Ali");
        f.KullaniciBagla(p.Id, ben.Kullanici.Id);
        var kf = new PersonelFinansServisi(o.Db, ben);

        var m = kf.MasrafKaydet(new PersonelMasraf { PersonelId = p.Id, Tarih = o.O.Saat.Bugun, Kategori = MasrafKategori.Yemek,
            TutarKurus = 25_000, KdvOran = 10, Kaynak = MasrafKaynak.Cebinden, Satici = "Lokanta" });
        // An expense entered by the bound user through kf is flagged as self-entered and raises a
        // notification keyed by its id.
        Assert.True(m.KendiGirdi);
        Assert.Contains(o.Db.Bildirimler, x => x.Anahtar == $"pf-masraf:{m.Id}");

        // The buffer is 700_000 bytes with a PDF header and a non-zero last byte, so the
        // round-trip check would catch a truncated final part.
        var pdf = new byte[700_000];
        "%PDF-1.4"u8.CopyTo(pdf);
        pdf[^1] = 7;
        var ek = kf.EkEkle(m.Id, "fis.pdf", pdf);
        // The attachment is stored split into two part rows, and EkOku joins them back to the same
        // name and identical bytes.
        Assert.Equal(2, o.Db.PersonelEkParcalari.Count(x => x.EkId == ek.Id));
        var (ad, veri) = kf.EkOku(ek.Id);
        Assert.Equal("fis.pdf", ad);
        Assert.Equal(pdf, veri);
        // The same bytes are refused even under a new name. A .png name over PDF content is
        // refused, as is an .exe starting with MZ, and a user not linked to the person cannot read
        // the attachment.
        Assert.Throws<IsKuraliHatasi>(() => kf.EkEkle(m.Id, "ayni.pdf", pdf));
        Assert.Throws<IsKuraliHatasi>(() => kf.EkEkle(m.Id, "fis.png", [.. "%PDF-1.4 sahte png"u8]));
        Assert.Throws<IsKuraliHatasi>(() => kf.EkEkle(m.Id, "fis.exe", [.. "MZ..............."u8]));
        Assert.Throws<YetkiHatasi>(() => new PersonelFinansServisi(o.Db, o.BaskaKullanici("Başka")).EkOku(ek.Id));
    }

    [Fact]
    public void KendiMasrafiniOnaylayamazOnaylananMasrafBorcOlurIptalleKapanir()
    {
        using var o = new Ortam();
        var f = new PersonelFinansServisi(o.Db, o.O);
        var p = o.Kisi("Ali Usta");
        var bugun = o.O.Saat.Bugun;
        PersonelMasraf Masraf(long tutar) => f.MasrafKaydet(new PersonelMasraf { PersonelId = p.Id, Tarih = bugun,
            Kategori = MasrafKategori.Yakit, TutarKurus = tutar, KdvOran = 20, Kaynak = MasrafKaynak.Cebinden, Aciklama = "Şantiye yakıtı" });
        var m1 = Masraf(40_000);
        var m2 = Masraf(10_000);
        // There are two pending expenses: 40_000 + 10_000 = 50_000 waiting, count 2.
        Assert.Equal((50_000, 2), (f.Ozet(p.Id).BekleyenMasraf, f.Ozet(p.Id).BekleyenMasrafSayisi));

        // Binding p to the Ortam's own user makes f's user the owner, so its own approval is
        // refused. A user granted "*" approves and cancels instead.
        f.KullaniciBagla(p.Id, o.Kullanici.Id);
        Assert.Throws<IsKuraliHatasi>(() => f.MasrafOnayla(m1.Id));
        var sef = new PersonelFinansServisi(o.Db, o.BaskaKullanici("Müdür", "*"));
        sef.MasrafOnayla(m1.Id);
        sef.MasrafIptal(m2.Id, "mükerrer fiş");

        // Approval turns the 40_000 into money owed to the person and leaves nothing pending; the
        // cancelled 10_000 counts nowhere.
        var oz = f.Ozet(p.Id);
        Assert.Equal((40_000, 0), (oz.MasrafAlacagi, oz.BekleyenMasrafSayisi));
        // Approval created a Kesin expense document for the gross 40_000, reached through
        // GiderBelgeId.
        var belge = o.Db.Belgeler.Single(x => x.Id == o.Db.PersonelMasraflari.Single(y => y.Id == m1.Id).GiderBelgeId);
        Assert.Equal((BelgeTuru.Gider, BelgeDurumu.Kesin, 40_000L), (belge.Tur, belge.Durum, belge.GenelKurus));
        Assert.Equal([MasrafDurum.Onaylandi, MasrafDurum.Iptal], f.Masraflar(p.Id).OrderBy(x => x.Id).Select(x => x.Durum));

        // Onaylanmış masrafın iptali gider belgesini de iptal eder.
        sef.MasrafIptal(m1.Id, "yanlış personel");
        Assert.Equal(0, f.Ozet(p.Id).MasrafAlacagi);
        // AsNoTracking reads the document as stored instead of through the tracked instance held
        // in belge.
        Assert.Equal(BelgeDurumu.Iptal, o.Db.Belgeler.AsNoTracking().Single(x => x.Id == belge.Id).Durum);
    }
}
