/*
 * Covers the corporate layer: unit roll-up reports, unit budgets and headcount, per-user scopes,
 * multi-company consolidation and cost centres. Most tests build one unit tree with Birimler and
 * read it through a KurumsalServisi. A service built with another user's context applies that
 * user's scopes, limiting which units it reports or lets it change.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class KurumsalTestleri
{
    /// <summary>Marmara bölgesi altında Kadıköy (satış 100 TL, bir personel) ve Bursa (gider 30 TL) şubeleri.</summary>
    static (OrgBirim Bolge, OrgBirim Kadikoy, OrgBirim Bursa) Birimler(Ortam o)
    {
        var org = new OrganizasyonServisi(o.Db, o.O);
        var bolge = org.BirimKaydet(new OrgBirim { Tur = OrgTuru.Bolge, Ad = "Marmara" });
        var kadikoy = org.BirimKaydet(new OrgBirim { Tur = OrgTuru.Sube, Ad = "Kadıköy", UstId = bolge.Id });
        var bursa = org.BirimKaydet(new OrgBirim { Tur = OrgTuru.Sube, Ad = "Bursa", UstId = bolge.Id });
        org.BelgeBirimiYaz(o.Belge(BelgeTuru.Satis, o.Cari().Id, 10_000, 1).Id, kadikoy.Id);
        org.BelgeBirimiYaz(o.Belge(BelgeTuru.Gider, null, 3_000, 1).Id, bursa.Id);
        // A draft 50,000 expense on the branch, which the reports must leave out.
        org.BelgeBirimiYaz(o.Belge(BelgeTuru.Gider, null, 50_000, 1, taslak: true).Id, bursa.Id);
        var p = new PersonelServisi(o.Db, o.O).PersonelKaydet(new Personel { AdSoyad = "Ayşe Kaya", GirisTarihi = o.Gun(-100) }).Kayit;
        // This assignment gives the branch one active staff member.
        org.AtamaKaydet(new PersonelAtama { PersonelId = p.Id, BirimId = kadikoy.Id, Baslangic = o.Gun(-100) });
        return (bolge, kadikoy, bursa);
    }

    [Fact]
    public void BirimRaporuAltBirimleriUsteToplarPanoSubeleriOzetler()
    {
        using var o = new Ortam();
        var (bolge, kadikoy, bursa) = Birimler(o);
        var k = new KurumsalServisi(o.Db, o.O);

        var r = k.BirimRaporu(o.Gun(-30), o.Gun()).ToDictionary(x => x.BirimId);
        // The region sums its branches, 10,000 − 3,000 = 7,000, and counts their staff.
        Assert.Equal((10_000L, 3_000L, 7_000L, 1), (r[bolge.Id].Gelir, r[bolge.Id].Gider, r[bolge.Id].Fark, r[bolge.Id].Personel));
        // The draft is excluded, so the branch shows 3,000.
        Assert.Equal((0L, 3_000L, 0), (r[bursa.Id].Gelir, r[bursa.Id].Gider, r[bursa.Id].Personel));
        Assert.Equal("Marmara › Kadıköy", r[kadikoy.Id].Yol);
        // The dashboard for this role sums this month's unit income and counts active assignments.
        var pano = k.Pano("genel_mudur");
        Assert.Equal(Para.Yaz(10_000), pano.Single(x => x.Baslik == "Birim gelirleri (bu ay)").Deger);
        Assert.Equal("1", pano.Single(x => x.Baslik == "Personel (aktif atama)").Deger);
    }

    [Fact]
    public void BirimButcesiVeKadroGerceklesenleKarsilastirilir()
    {
        using var o = new Ortam();
        var (bolge, kadikoy, bursa) = Birimler(o);
        var k = new KurumsalServisi(o.Db, o.O);
        // A budget without an amount is refused.
        Assert.Throws<IsKuraliHatasi>(() => k.ButceKaydet(new KurumsalButce { BirimId = bursa.Id, Bas = o.Gun(-30), Bit = o.Gun() }));
        k.ButceKaydet(new KurumsalButce { BirimId = bursa.Id, Bas = o.Gun(-30), Bit = o.Gun(), TutarKurus = 2_500 });
        k.ButceKaydet(new KurumsalButce { BirimId = bolge.Id, Gelir = true, Bas = o.Gun(-30), Bit = o.Gun(), TutarKurus = 20_000 });

        // Bursa's 3,000 against a 2,500 expense budget is 120%, warned and exceeded, and the
        // region's 10,000 against a 20,000 income budget is 50%.
        Assert.Equal([("Bursa", 3_000L, 120.0m, true, true), ("Marmara", 10_000L, 50.0m, false, false)],
            k.ButceDurumu().Select(x => (x.Birim, x.Gercek, x.Yuzde, x.Uyari, x.Asildi)));
        k.KadroYaz(kadikoy.Id, 3);
        k.KadroYaz(bursa.Id, 1);
        // Missing staff is plan minus current: 3 − 1 and 1 − 0.
        Assert.Equal([(kadikoy.Id, 3, 1, 2), (bursa.Id, 1, 0, 1)], k.KadroDurumu().Select(x => (x.BirimId, x.Plan, x.Mevcut, x.Eksik)));
        // A negative headcount is refused.
        Assert.Throws<IsKuraliHatasi>(() => k.KadroYaz(bursa.Id, -1));
    }

    [Fact]
    public void KapsamAltBirimleriGosterirGozdenGecirmeKaldirir()
    {
        using var o = new Ortam();
        var (bolge, kadikoy, bursa) = Birimler(o);
        var k = new KurumsalServisi(o.Db, o.O);
        var mudurO = o.BaskaKullanici("Bölge Müdürü", "kurumsal.gor", "muhasebe.gor");
        var sefO = o.BaskaKullanici("Şube Şefi", "kurumsal.gor", "kurumsal.finans", "muhasebe.gor");
        var genis = k.KapsamKaydet(new KurumsalKapsam { KullaniciId = mudurO.Kullanici.Id, BirimId = bolge.Id, AltBirimler = true, Rol = KapsamRolu.BolgeMuduru });
        k.KapsamKaydet(new KurumsalKapsam { KullaniciId = sefO.Kullanici.Id, BirimId = kadikoy.Id, Rol = KapsamRolu.SubeMuduru });

        // With sub-units included, the manager sees all three units.
        Assert.Equal([bolge.Id, kadikoy.Id, bursa.Id], k.GorunurBirimler(mudurO.Kullanici.Id)!.Order());
        // Called without a user, it returns null rather than a list.
        Assert.Null(k.GorunurBirimler());
        var sef = new KurumsalServisi(o.Db, sefO);
        // A user scoped to one branch gets only that branch.
        Assert.Equal([kadikoy.Id], sef.BirimRaporu(o.Gun(-30), o.Gun()).Select(x => x.BirimId));
        // Comparing with a branch outside the scope raises a permission error.
        Assert.Throws<YetkiHatasi>(() => sef.Karsilastir([kadikoy.Id, bursa.Id], o.Gun(-30), o.Gun()));
        // A scoped user cannot widen their own scope.
        Assert.Throws<YetkiHatasi>(() => sef.KapsamKaydet(new KurumsalKapsam { KullaniciId = sefO.Kullanici.Id, BirimId = bolge.Id }));
        // Görmediği birimin bütçesi kendi birimine taşınamaz.
        var butce = k.ButceKaydet(new KurumsalButce { BirimId = bursa.Id, Bas = o.Gun(-30), Bit = o.Gun(), TutarKurus = 2_500 });
        // Editing a budget that belongs to an unseen branch is refused, even though the new target
        // unit is visible.
        Assert.Throws<YetkiHatasi>(() => sef.ButceKaydet(new KurumsalButce { Id = butce.Id, BirimId = kadikoy.Id, Bas = o.Gun(-30), Bit = o.Gun(), TutarKurus = 9_000 }));
        Assert.Equal(bursa.Id, o.Db.KurumsalButceler.Single().BirimId);

        // The listed scope is the one removed, and the remaining scope counts as approved.
        var g = k.GozdenGecir([genis.Id], "yıllık erişim gözden geçirmesi");
        Assert.Equal((1, 1), (g.Onaylanan, g.Kaldirilan));
        Assert.Empty(k.GorunurBirimler(mudurO.Kullanici.Id)!);
    }

    [Fact]
    public void KapsamAyniBirimeTekVeAltBirimliVerilinceAltBirimlerGorunur()
    {
        using var o = new Ortam();
        var (bolge, kadikoy, bursa) = Birimler(o);
        var k = new KurumsalServisi(o.Db, o.O);
        var mudurO = o.BaskaKullanici("Bölge Müdürü", "kurumsal.gor");
        // A plain scope and a sub-unit scope on the same unit combine, and the sub-unit one
        // decides what is visible.
        k.KapsamKaydet(new KurumsalKapsam { KullaniciId = mudurO.Kullanici.Id, BirimId = bolge.Id, Baslangic = o.Gun(-10), Rol = KapsamRolu.SubeMuduru });
        k.KapsamKaydet(new KurumsalKapsam { KullaniciId = mudurO.Kullanici.Id, BirimId = bolge.Id, AltBirimler = true, Rol = KapsamRolu.BolgeMuduru });
        // Applies this user's scopes to the shared context, filling KapsamBirim.
        VeriKapsami.Uygula(o.Db, mudurO);
        Assert.Equal([bolge.Id, kadikoy.Id, bursa.Id], o.Db.KapsamBirim!);
    }

    [Fact]
    public void KonsolidasyonGrupIciSatisiVeBakiyeyiEler()
    {
        using var a = new Ortam();
        using var b = new Ortam();
        // Company A sells 10,000 net (12,000 gross) to B, and B books that purchase at 9,000 net
        // (10,800 gross) and sells 5,000 net (6,000 gross) outside the group.
        var bCarisi = a.Cari("B Ticaret");
        new KurumsalServisi(a.Db, a.O).GrupSirketiYaz(bCarisi.Id, "firma-b", "B Ticaret");
        a.Belge(BelgeTuru.Satis, bCarisi.Id, 10_000, 1);
        var aCarisi = b.Cari("A Yapı");
        new KurumsalServisi(b.Db, b.O).GrupSirketiYaz(aCarisi.Id, "firma-a", "A Yapı");
        b.Belge(BelgeTuru.Alis, aCarisi.Id, 9_000, 1);
        b.Belge(BelgeTuru.Satis, b.Cari("Dış Müşteri").Id, 5_000, 1);

        // A third entry reuses B's data in USD with a zero rate.
        var s = Konsolidasyon.Hesapla([new KonsGirdi("firma-a", "A Yapı", a.Db, a.O), new KonsGirdi("firma-b", "B Ticaret", b.Db, b.O),
            new KonsGirdi("firma-c", "C", b.Db, b.O, "USD", 0m)], a.Gun(-30), a.Gun());
        // That entry fails with a missing-rate message and adds nothing to the totals.
        Assert.Equal("Çeviri kuru girilmemiş.", s.Sirketler[2].Hata);
        // The 10,000 intra-group sale is eliminated from 15,000, and B's only purchase is
        // intra-group, so consolidated cost is 0.
        Assert.Equal((15_000L, 10_000L, 5_000L, 9_000L, 0L), (s.ToplamGelir, s.ElenenGelir, s.KonsGelir, s.ToplamGider, s.KonsGider));
        // Of 12,000 + 6,000 in receivables only the external 6,000 remains, and 2,200 is left
        // unmatched.
        Assert.Equal((18_000L, 6_000L, 0L, 2_200L), (s.ToplamAlacak, s.KonsAlacak, s.KonsBorc, s.KonsolidasyonFarki));
        // Sale against purchase differs by 10,000 − 9,000, and receivable against payable by
        // 12,000 − 10,800.
        Assert.Equal([("Satış ↔ alış", 1_000L), ("Alacak ↔ borç", 1_200L)], s.Mutabakat.Select(x => (x.Kalem, x.Fark)));
    }

    [Fact]
    public void MaliyetMerkeziBelgeyiBirimdenAyriToplar()
    {
        using var o = new Ortam();
        var (_, _, bursa) = Birimler(o);
        var mm = new OrganizasyonServisi(o.Db, o.O).BirimKaydet(new OrgBirim { Tur = OrgTuru.MaliyetMerkezi, Ad = "Pazarlama" });
        var k = new KurumsalServisi(o.Db, o.O);
        var b = o.Belge(BelgeTuru.Gider, null, 4_000, 1);
        // Only a unit of cost-centre type can take the document.
        Assert.Throws<IsKuraliHatasi>(() => k.MaliyetMerkeziYaz(b.Id, bursa.Id));
        k.MaliyetMerkeziYaz(b.Id, mm.Id);
        // Row: id, name, income 0 and expense 4,000.
        Assert.Equal([(mm.Id, "Pazarlama", 0L, 4_000L)], k.MaliyetMerkeziRaporu(o.Gun(-30), o.Gun()));
        // Branch totals stay at 3,000.
        Assert.Equal(3_000, k.BirimRaporu(o.Gun(-30), o.Gun()).Single(x => x.BirimId == bursa.Id).Gider);
        k.MaliyetMerkeziYaz(b.Id, null);
        // Clearing with null leaves the cost centre with nothing.
        Assert.Equal(0, k.MaliyetMerkeziRaporu(o.Gun(-30), o.Gun()).Single().Gider);
    }
}
