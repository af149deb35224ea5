/*
 * Exercises the construction-site services. SantiyeServisi covers site records, expenses,
 * collections and material movements. SantiyeOperasyonServisi covers the work programme, daily
 * reports, subcontractors, safety records, risks and budget. The tests also use the report, print
 * and document services that read this data. Each test creates sites through Yeni in a fresh Ortam
 * and checks computed summaries against amounts traced by hand, alongside the input each service
 * refuses.
 */
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;
using static WelvoLia.Tests.InsaatIhale.InsaatIhaleVeri;

namespace WelvoLia.Tests.InsaatIhale;

public sealed class SantiyeTestleri : IDisposable
{
    private readonly Ortam e = new();
    public void Dispose() => e.Dispose();

    /// <summary>
    /// Registers an active site that started 30 days ago, ends in 300 days and has a 1_000_000
    /// contract at 20% KDV. Without cari the site has no customer.
    /// </summary>
    private Santiye Yeni(int? cari = null, string ad = "Okul inşaatı") => new SantiyeServisi(e.Db, e.O).Kaydet(new Santiye
    {
        Ad = ad, CariId = cari, Baslangic = Bugun(e).AddDays(-30), PlanlananBitis = Bugun(e).AddDays(300),
        SozlesmeKurus = 1_000_000, SozlesmeKdvOran = 20, Durum = SantiyeDurumu.Aktif
    });

    [Fact]
    public void SantiyeMasrafVeTahsilatOzeteYansir()
    {
        var s = new SantiyeServisi(e.Db, e.O);
        int cari = e.Cari().Id, nakliye = e.KategoriId("Nakliye");
        var st = Yeni(cari);
        Assert.StartsWith("ST", st.Kod);
        // Saving a site also opens a stock depot tied back to it.
        Assert.Equal(st.Id, e.Db.Depolar.Single(x => x.Id == st.StokDepoId).SantiyeId);

        // An expense with a supplier and a cash account becomes a purchase document paid in full:
        // 10_000 + 20% = 12_000.
        var b = s.MasrafEkle(st.Id, Bugun(e), nakliye, 10_000, 20, false, "Kum nakliyesi", cari, "F-1", e.Kasa());
        Assert.Equal(BelgeTuru.Alis, b.Tur);
        Assert.Equal(12_000, e.Db.Hareketler.Single(x => x.BelgeId == b.Id && x.Tur == HareketTuru.Odeme).TutarKurus);
        // Without a supplier, the 5_000 expense becomes a plain expense document. With no cash
        // account it is not counted as paid, so paid expenses stay at 12_000.
        Assert.Equal(BelgeTuru.Gider, s.MasrafEkle(st.Id, Bugun(e), nakliye, 5_000, 0, false, "Yol").Tur);
        s.TahsilatEkle(st.Id, Bugun(e), 500_000, e.Kasa(), "Hakediş", "");

        var o = s.Ozet(st.Id);
        // The 1_000_000 contract plus 20% KDV is 1_200_000; minus the 500_000 collected, 700_000
        // remains.
        Assert.Equal(1_200_000, o.SozlesmeKdvDahil);
        Assert.Equal(500_000, o.TahsilEdilen);
        Assert.Equal(700_000, o.KalanTahsilat);
        Assert.Equal(12_000, o.OdenenGider);
        // Costs are net of KDV: 10_000 + 5_000 = 15_000 under Nakliye.
        Assert.Equal(15_000, Assert.Single(o.Maliyetler, x => x.Kategori == "Nakliye").TutarKurus);
        // Estimated profit compares the net contract with net cost, 1_000_000 - 15_000 = 985_000.
        // The profit-loss report shows the same figure in column 7.
        Assert.Equal(1_000_000 - 15_000, o.TahminiKar);
        Assert.Contains(s.Liste(), x => x.Id == st.Id);
        var rapor = new RaporServisi(e.Db, e.O).Olustur("santiye-karzarar", new RaporFiltre());
        Assert.Equal(985_000L, Assert.Single(rapor.Satirlar)[7]);
    }

    [Fact]
    public void SantiyeMalzemesiGonderimTuketimFireVeIadeyleIzlenir()
    {
        var s = new SantiyeServisi(e.Db, e.O);
        var st = Yeni();
        var stok = new StokServisi(e.Db, e.O);
        int urun = stok.UrunKaydet(new Urun { Kod = "CMT", Ad = "Çimento", Birim = "torba" }).Id;
        int merkez = e.Db.Depolar.First(x => x.SantiyeId == null).Id;
        // 20 bags enter the central depot at 10_000 each.
        stok.Giris(urun, merkez, 20, "torba", 10_000);
        s.MalzemeGonder(st.Id, urun, merkez, 10, "torba", "Depocu", "Şef");
        s.MalzemeTuket(st.Id, urun, 3, "torba", "Temel");
        s.MalzemeTuket(st.Id, urun, 1, "torba", "Yırtık", fire: true);
        s.MalzemeIade(st.Id, urun, merkez, 2, "torba", "Şef", "Depocu", "Artan");

        var o = s.Ozet(st.Id);
        // Of the 10 bags sent, 3 were consumed, 1 was wasted and 2 were returned. The 40_000 cost
        // equals (3 + 1) × 10_000.
        Assert.Equal(new SantiyeMalzeme("Çimento", "torba", 10, 3, 2, 1, 4, 40_000), Assert.Single(o.Malzemeler));
        Assert.Equal(40_000, o.ToplamMaliyet);
        // The central depot holds 20 - 10 + 2 = 12.
        Assert.Equal(12m, stok.Stok(urun, merkez));
    }

    [Fact]
    public void SantiyeKaydiHataliGirdiyiReddeder()
    {
        var s = new SantiyeServisi(e.Db, e.O);
        // A planned end before the start is refused.
        var h = Assert.Throws<IsKuraliHatasi>(() => s.Kaydet(new Santiye { Ad = "X", Baslangic = Bugun(e), PlanlananBitis = Bugun(e).AddDays(-1) }));
        Assert.Contains("bitiş", h.Message);
        var st = Yeni();
        // The site from Yeni() has no customer, so a collection against it is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.TahsilatEkle(st.Id, Bugun(e), 100, e.Kasa(), "Avans", ""));
        // A second site that reuses an existing code is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.Kaydet(new Santiye { Ad = "Y", Kod = st.Kod }));
    }

    [Fact]
    public void MaliyetYetkisizOzetTutarGostermez()
    {
        var st = Yeni(e.Cari().Id);
        // A user holding only santiye.gor gets the summary with amounts zeroed and the cost list
        // empty.
        var o = new SantiyeServisi(e.Db, e.BaskaKullanici("Şef", "santiye.gor")).Ozet(st.Id);
        Assert.False(o.MaliyetGorunur);
        Assert.Equal(0, o.SozlesmeKdvDahil);
        Assert.Empty(o.Maliyetler);
    }

    [Fact]
    public void StokModuluKapaliykenSantiyeDeposuAcilmaz()
    {
        // An environment with every module except Stok.
        using var k = new Ortam(moduller: Ortam.TumModuller.Where(x => x != Modul.Stok).ToArray());
        var st = new SantiyeServisi(k.Db, k.O).Kaydet(new Santiye { Ad = "Köprü" });
        // No depot is opened, and material consumption on such a site is refused.
        Assert.Null(st.StokDepoId);
        Assert.Throws<IsKuraliHatasi>(() => new SantiyeServisi(k.Db, k.O).MalzemeTuket(st.Id, 1, 1, "adet", ""));
    }

    [Fact]
    public void IsProgramiAgirlikliIlerlemeVeGantt()
    {
        var op = new SantiyeOperasyonServisi(e.Db, e.O);
        var st = Yeni();
        var g = Bugun(e);
        op.KalemKaydet(new IsProgramiKalemi { SantiyeId = st.Id, Ad = "Kaba inşaat", PlanBaslangic = g.AddDays(-20), PlanBitis = g.AddDays(-1), Agirlik = 2, Ilerleme = 50 });
        op.KalemKaydet(new IsProgramiKalemi { SantiyeId = st.Id, Ad = "Hafriyat", PlanBaslangic = g.AddDays(-6), PlanBitis = g.AddDays(8), Agirlik = 1, Ilerleme = 100 });
        // A plan end before its start is refused.
        Assert.Throws<IsKuraliHatasi>(() => op.KalemKaydet(new IsProgramiKalemi { SantiyeId = st.Id, Ad = "Z", PlanBaslangic = g, PlanBitis = g.AddDays(-1) }));

        var o = op.IsProgrami(st.Id);
        // Actual progress is weighted by Agirlik: (2×50 + 1×100) / 3 = 66.7. Planned progress
        // counts Kaba inşaat, already past its end, at 100. Hafriyat counts at 7 of its 15
        // inclusive days, about 46.7, giving (200 + 46.7) / 3 = 82.2.
        Assert.Equal((66.7m, 82.2m), (o.GenelIlerleme, o.PlanlananIlerleme));
        // Items come back ordered by plan start. Only the unfinished item that is past its end
        // counts as late.
        Assert.Equal(new[] { "Kaba inşaat", "Hafriyat" }, o.Kalemler.Select(x => x.Ad));
        Assert.Equal("Kaba inşaat", Assert.Single(o.Geciken).Ad);

        var gantt = SantiyeOperasyonServisi.Gantt(o.Kalemler, g);
        // For Hafriyat, 14 matches the days from the earliest plan start (-20) to its own (-6),
        // and 15 matches the inclusive span from -6 to +8.
        Assert.Equal(new GanttSatir("Hafriyat", 14, 15, 0, 3, 5, 100, false), gantt[1]);
        Assert.True(gantt[0].Gecikti);
        // The printed work programme has one row per item.
        Assert.Equal(2, new SektorBelgeleri(e.Db, e.O).IsProgramiBelgesi(st.Id).Tablolar.Single().Satirlar.Count);
    }

    [Fact]
    public void GunlukRaporGundeBirTaneVeIleriTarihsizOlur()
    {
        var op = new SantiyeOperasyonServisi(e.Db, e.O);
        var st = Yeni();
        // The preparer is filled in from the current user.
        var r = op.GunlukKaydet(new GunlukRapor { SantiyeId = st.Id, Tarih = Bugun(e), Hava = "Açık", CalisanSayisi = 12, YapilanIsler = "Temel betonu", Fotograflar = "a.jpg\nb.jpg" });
        Assert.Equal(e.Kullanici.AdSoyad, r.Hazirlayan);
        // A second report for the same site and day is refused, as is a date after today.
        Assert.Contains("raporu var", Assert.Throws<IsKuraliHatasi>(() => op.GunlukKaydet(new GunlukRapor { SantiyeId = st.Id, Tarih = Bugun(e), YapilanIsler = "Kalıp" })).Message);
        Assert.Contains("İleri", Assert.Throws<IsKuraliHatasi>(() => op.GunlukKaydet(new GunlukRapor { SantiyeId = st.Id, Tarih = Bugun(e).AddDays(1), YapilanIsler = "Kalıp" })).Message);
        // Saving with the existing Id updates that report instead of counting as a second one.
        op.GunlukKaydet(new GunlukRapor { Id = r.Id, SantiyeId = st.Id, Tarih = Bugun(e), YapilanIsler = "Temel betonu, kalıp" });

        var m = new CiktiServisi(e.Db, e.O).GunlukSantiyeRaporu(r.Id);
        // The printout number is the site code, a dash and the date as yyyyMMdd.
        Assert.Equal(st.Kod + "-" + Bugun(e).ToString("yyyyMMdd"), m.No);
        Assert.Single(op.GunlukRaporlar(st.Id));
    }

    [Fact]
    public void TaseronFaturaVeOdemesiAyriIzlenir()
    {
        var op = new SantiyeOperasyonServisi(e.Db, e.O);
        var st = Yeni();
        int taseron = e.Cari("Demirci Ltd.").Id;
        var t = op.TaseronKaydet(new TaseronSozlesme { SantiyeId = st.Id, CariId = taseron, Kapsam = "Demir işleri", TutarKurus = 500_000 });
        // Two expenses go against the subcontractor, each with 20% KDV: 100_000 left unpaid and
        // 50_000 paid from cash.
        new SantiyeServisi(e.Db, e.O).MasrafEkle(st.Id, Bugun(e), e.KategoriId("Malzeme"), 100_000, 20, false, "1. hakediş", taseron, "T-1");
        var mb = new SantiyeServisi(e.Db, e.O).MasrafEkle(st.Id, Bugun(e), e.KategoriId("Malzeme"), 50_000, 20, false, "2. hakediş", taseron, "T-2", e.Kasa());

        var satir = Assert.Single(op.Taseronlar(st.Id));
        // Invoiced is the net 150_000, while paid is only the second document's gross total.
        Assert.Equal(("Demirci Ltd.", 150_000L, mb.GenelKurus), (satir.Cari, satir.Faturalanan, satir.Odenen));
        // A work item on another site cannot point at this site's subcontractor contract.
        Assert.Throws<IsKuraliHatasi>(() => op.KalemKaydet(new IsProgramiKalemi { SantiyeId = Yeni(ad: "Başka").Id, Ad = "Demir", PlanBaslangic = Bugun(e), PlanBitis = Bugun(e), TaseronId = t.Id }));
        Assert.NotEmpty(new SektorBelgeleri(e.Db, e.O).TaseronOzeti(t.Id).Tablolar);
    }

    [Fact]
    public void IsgKaydiOnlemleBirKezKapanir()
    {
        var op = new SantiyeOperasyonServisi(e.Db, e.O);
        var st = Yeni();
        // A record dated tomorrow is refused.
        Assert.Throws<IsKuraliHatasi>(() => op.IsgKaydet(new IsgKaydi { SantiyeId = st.Id, Tarih = Bugun(e).AddDays(1), Aciklama = "Düşme" }));
        var k = op.IsgKaydet(new IsgKaydi { SantiyeId = st.Id, Tarih = Bugun(e), Tur = IsgTuru.RamakKala, Aciklama = "İskeleden malzeme düştü" });
        // The closing note " a " is refused.
        Assert.Throws<IsKuraliHatasi>(() => op.IsgKapat(k.Id, " a "));
        op.IsgKapat(k.Id, "Topuk levhası takıldı");
        var kayit = Assert.Single(op.Isg(st.Id));
        Assert.True(kayit.Kapandi);
        // Closing stamps today's date, and a closed record cannot be closed again.
        Assert.Equal(Bugun(e), kayit.KapanisTarihi);
        Assert.Throws<IsKuraliHatasi>(() => op.IsgKapat(k.Id, "Tekrar"));
        Assert.NotNull(new SektorBelgeleri(e.Db, e.O).IsgTutanagi(k.Id));
    }

    [Fact]
    public void RiskSeviyesiPuanEsiklerindenGelir()
    {
        // A score of 15 is high, 8 through 14 is medium and 7 is low.
        Assert.Equal(("Yüksek", "Orta", "Orta", "Düşük"), (SantiyeOperasyonServisi.RiskSeviye(15), SantiyeOperasyonServisi.RiskSeviye(14),
            SantiyeOperasyonServisi.RiskSeviye(8), SantiyeOperasyonServisi.RiskSeviye(7)));
        var op = new SantiyeOperasyonServisi(e.Db, e.O);
        var st = Yeni();
        // A probability of 6 is out of range.
        Assert.Throws<IsKuraliHatasi>(() => op.RiskKaydet(new SantiyeRisk { SantiyeId = st.Id, Baslik = "Sel", Olasilik = 6, Etki = 1 }));
        op.RiskKaydet(new SantiyeRisk { SantiyeId = st.Id, Baslik = "Gecikme", Olasilik = 2, Etki = 2 });
        op.RiskKaydet(new SantiyeRisk { SantiyeId = st.Id, Baslik = "Vinç devrilmesi", Olasilik = 3, Etki = 5 });
        // The 3 × 5 risk is listed before the 2 × 2 one.
        Assert.Equal("Vinç devrilmesi", op.Riskler(st.Id)[0].Baslik);
    }

    [Fact]
    public void ButceGercegiKesinGiderBelgelerindenAlir()
    {
        var op = new SantiyeOperasyonServisi(e.Db, e.O);
        var st = Yeni();
        int nakliye = e.KategoriId("Nakliye");
        op.ButceYaz(st.Id, nakliye, 40_000);
        // Writing the same category again replaces the earlier 40_000 rather than adding a second
        // row.
        op.ButceYaz(st.Id, nakliye, 50_000);
        // The Satış category is refused as a site budget line.
        Assert.Throws<IsKuraliHatasi>(() => op.ButceYaz(st.Id, e.KategoriId("Satış"), 1));
        new SantiyeServisi(e.Db, e.O).MasrafEkle(st.Id, Bugun(e), nakliye, 10_000, 20, false, "Nakliye");
        // The actual figure is the expense's net 10_000, without KDV.
        Assert.Equal(new ButceSatir(nakliye, "Nakliye", 50_000, 10_000), Assert.Single(op.Butce(st.Id)));
    }
}
