/*
 * Tests the organization service across three areas. First, a tree of branches, departments and
 * teams, with rules on cycles, names and deactivation. Second, personnel assignments to units,
 * with overlap and date checks, and third, a cost report summing finalized documents per unit.
 * Agac returns the tree flattened in order with each unit's depth, full path and count of people
 * assigned today.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.PersonelIk;

/// <summary>sirket/organizasyon ve personel/atama.</summary>
public class OrganizasyonTestleri
{
    [Fact]
    public void BirimAgaciDuzlenirDonguVeAyniAdReddedilir()
    {
        using var o = new Ortam();
        var s = new OrganizasyonServisi(o.Db, o.O);
        var a = s.BirimKaydet(new OrgBirim { Tur = OrgTuru.Sube, Ad = "Ankara" });
        var b = s.BirimKaydet(new OrgBirim { Tur = OrgTuru.Departman, Ad = "Satış", UstId = a.Id });
        var c = s.BirimKaydet(new OrgBirim { Tur = OrgTuru.Ekip, Ad = "Saha", UstId = b.Id });
        s.BirimKaydet(new OrgBirim { Tur = OrgTuru.Sube, Ad = "Bursa" });

        // Moving Ankara under its own grandchild Saha, or making Satış its own parent, would form
        // a cycle and is rejected.
        Assert.Throws<IsKuraliHatasi>(() => s.BirimKaydet(new OrgBirim { Id = a.Id, Tur = OrgTuru.Sube, Ad = "Ankara", UstId = c.Id }));
        Assert.Throws<IsKuraliHatasi>(() => s.BirimKaydet(new OrgBirim { Id = b.Id, Tur = OrgTuru.Departman, Ad = "Satış", UstId = b.Id }));
        // A second Saha under the same parent is rejected.
        Assert.Throws<IsKuraliHatasi>(() => s.BirimKaydet(new OrgBirim { Tur = OrgTuru.Ekip, Ad = "Saha", UstId = b.Id }));
        // Ankara cannot be made inactive while Satış and Saha sit below it.
        Assert.Throws<IsKuraliHatasi>(() => s.BirimKaydet(new OrgBirim { Id = a.Id, Tur = OrgTuru.Sube, Ad = "Ankara", Aktif = false }));

        // The tree is flattened depth-first, each child right after its parent, with the path
        // joined by ›.
        Assert.Equal([(0, "Ankara"), (1, "Ankara › Satış"), (2, "Ankara › Satış › Saha"), (0, "Bursa")],
            s.Agac().Select(x => (x.Derinlik, x.Yol)));
        // The rejected move left Ankara's parent unset.
        Assert.Null(o.Db.OrgBirimler.Single(x => x.Id == a.Id).UstId);
    }

    [Fact]
    public void AtamaCakismasiReddedilirAgacBugunkuKisileriSayar()
    {
        using var o = new Ortam();
        var s = new OrganizasyonServisi(o.Db, o.O);
        var bugun = o.O.Saat.Bugun;
        var birim = s.BirimKaydet(new OrgBirim { Tur = OrgTuru.Departman, Ad = "Satış" });
        var pasif = s.BirimKaydet(new OrgBirim { Tur = OrgTuru.Departman, Ad = "Eski", Aktif = false });
        var p = o.Kisi("Ali Usta");
        var q = o.Kisi("Veli Can");
        PersonelAtama Ata(int pid, int? bid, int bas, int? bit = null) => s.AtamaKaydet(new PersonelAtama
            { PersonelId = pid, BirimId = bid, Gorev = "Satış temsilcisi", Baslangic = bugun.AddDays(bas), Bitis = bit is { } x ? bugun.AddDays(x) : null });

        Ata(p.Id, birim.Id, -30);
        var eski = Ata(q.Id, birim.Id, -60, -40);
        // Ali's open assignment from 30 days ago overlaps one starting 5 days ago, and Veli's −50
        // to −45 falls inside his −60 to −40. Inactive units and a missing unit are also refused.
        Assert.Throws<IsKuraliHatasi>(() => Ata(p.Id, birim.Id, -5));
        Assert.Throws<IsKuraliHatasi>(() => Ata(q.Id, birim.Id, -50, -45));
        Assert.Throws<IsKuraliHatasi>(() => Ata(q.Id, pasif.Id, -5));
        Assert.Throws<IsKuraliHatasi>(() => Ata(q.Id, null, -5));
        // Starting on day −39 follows Veli's old assignment, which ended on day −40, so it is
        // accepted.
        Ata(q.Id, birim.Id, -39);

        Assert.Equal(2, s.Agac().Single(x => x.Birim.Id == birim.Id).AktifPersonel);
        var liste = s.Atamalar(birimId: birim.Id);
        // Current assignments come first and the ended one last.
        Assert.Equal([true, true, false], liste.Select(x => x.Aktif));
        Assert.Equal(eski.Id, liste[^1].Atama.Id);
        Assert.Equal(["Veli Can"], s.Atamalar(tarih: bugun.AddDays(-50)).Select(x => x.Personel));
        // On day −50 only Veli's old assignment applies; on day −20 both open assignments do.
        Assert.Equal(2, s.Atamalar(tarih: bugun.AddDays(-20)).Count);

        new PersonelServisi(o.Db, o.O).PersonelKaydet(new Personel { Id = p.Id, AdSoyad = p.AdSoyad, CikisTarihi = bugun.AddDays(-1) });
        var depo = s.BirimKaydet(new OrgBirim { Tur = OrgTuru.Departman, Ad = "Depo" });
        // With the exit date set to yesterday, an assignment starting tomorrow is refused, while
        // one starting yesterday is accepted.
        Assert.Throws<IsKuraliHatasi>(() => Ata(p.Id, depo.Id, 1));
        Ata(p.Id, depo.Id, -1);
    }

    [Fact]
    public void BirimMaliyetiKesinBelgelerdenBirimeGoreToplanir()
    {
        using var o = new Ortam();
        var s = new OrganizasyonServisi(o.Db, o.O);
        var m = new MuhasebeServisi(o.Db, o.O);
        var bugun = o.O.Saat.Bugun;
        var birim = s.BirimKaydet(new OrgBirim { Tur = OrgTuru.Sube, Ad = "Ankara" });
        Belge Yaz(BelgeTuru tur, long tutar, bool taslak = false) => m.BelgeKaydet(new Belge { Tur = tur, Tarih = bugun,
            Kalemler = [new BelgeKalem { Aciklama = "Kalem", Miktar = 1, BirimFiyatKurus = tutar, KdvOran = 20 }] }, taslak);

        s.BelgeBirimiYaz(Yaz(BelgeTuru.Gider, 10_000).Id, birim.Id);
        s.BelgeBirimiYaz(Yaz(BelgeTuru.Gelir, 50_000).Id, birim.Id);
        s.BelgeBirimiYaz(Yaz(BelgeTuru.Gider, 70_000, true).Id, birim.Id);
        Yaz(BelgeTuru.Gider, 3_000);

        // Only finalized documents count, so the 70,000 draft is left out. Amounts are before VAT,
        // so the 10,000 line at 20% counts as 10,000. The document with no unit is grouped under
        // Atanmamış with a null id.
        Assert.Equal([(birim.Id, "Ankara", 50_000L, 10_000L), (null, "Atanmamış", 0L, 3_000L)],
            s.BirimMaliyetleri(bugun.AddDays(-1), bugun).Select(x => ((int?)x.BirimId, x.Birim, x.Gelir, x.Gider)));
    }
}
