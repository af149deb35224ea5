/*
 * Exercises ProjeServisi through a shared Ortam. Each test registers a project with Yeni, logs
 * time with Saat, then checks the service's summaries, invoices and refusals. Fixed-price projects
 * are billed stage by stage against the contract amount. Hourly projects are billed by billable
 * minutes at the team member's rate. Time entries are checked against date, team membership, the
 * daily total and project status, as well as against the caller's own permissions.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;
using static WelvoLia.Tests.InsaatIhale.InsaatIhaleVeri;

namespace WelvoLia.Tests.InsaatIhale;

public sealed class ProjeTestleri : IDisposable
{
    private readonly Ortam e = new();
    public void Dispose() => e.Dispose();

    /// <summary>
    /// Builds a new ProjeServisi over e.Db and e.O on each access.
    /// </summary>
    private ProjeServisi S => new(e.Db, e.O);

    /// <summary>
    /// Registers a project that started ten days ago with a project hourly rate of 10_000. bedel is
    /// the contract amount and butceSaat the hour budget; both are zero unless given.
    /// </summary>
    private Proje Yeni(ProjeUcretTuru tur, long bedel = 0, decimal butceSaat = 0) => S.ProjeKaydet(new Proje
    {
        Ad = "Web sitesi", CariId = e.Cari().Id, UcretTuru = tur, ButceKurus = bedel, SaatUcretKurus = 10_000, ButceSaat = butceSaat,
        KdvOran = 20, Baslangic = Bugun(e).AddDays(-10), Durum = ProjeDurumu.Aktif, SorumluId = e.Kullanici.Id
    });

    /// <summary>
    /// gunOnce counts days back from today, so -1 means tomorrow. kisi 0 leaves the user id at
    /// zero.
    /// </summary>
    private ZamanKaydi Saat(int proje, int dk, int gunOnce = 0, bool fatura = true, int kisi = 0) =>
        S.ZamanEkle(new ZamanKaydi { ProjeId = proje, Tarih = Bugun(e).AddDays(-gunOnce), Dakika = dk, Faturalanir = fatura, KullaniciId = kisi, Aciklama = "Tasarım" });

    [Fact]
    public void SabitUcretliProjeAsamalariSozlesmeyiAsamazBirKezFaturalanir()
    {
        // A fixed-price project with no contract amount is refused.
        Assert.Throws<IsKuraliHatasi>(() => Yeni(ProjeUcretTuru.Sabit));
        var p = Yeni(ProjeUcretTuru.Sabit, 100_000);
        Assert.StartsWith("PR", p.Kod);
        Assert.Equal(e.Kullanici.Id, Assert.Single(S.Ekip(p.Id)).E.KullaniciId);

        var a = S.AsamaKaydet(new ProjeAsama { ProjeId = p.Id, Ad = "Tasarım", TutarKurus = 60_000 });
        // The first stage already used 60_000 of the 100_000 contract, so another 50_000 would
        // total 110_000 and is refused.
        Assert.Contains("aşıyor", Assert.Throws<IsKuraliHatasi>(() => S.AsamaKaydet(new ProjeAsama { ProjeId = p.Id, Ad = "Yayın", TutarKurus = 50_000 })).Message);
        var b = S.AsamaFaturala(a.Id);
        // The stage becomes a sales document: a 60_000 base plus 20% KDV gives 72_000.
        Assert.Equal((BelgeTuru.Satis, 60_000L, 72_000L), (b.Tur, b.MatrahKurus, b.GenelKurus));
        Assert.Throws<IsKuraliHatasi>(() => S.AsamaFaturala(a.Id));
        // An invoiced stage can no longer be edited, here by raising it to 70_000.
        Assert.Throws<IsKuraliHatasi>(() => S.AsamaKaydet(new ProjeAsama { Id = a.Id, ProjeId = p.Id, Ad = "Tasarım", TutarKurus = 70_000 }));

        var o = S.Ozetler(true).Single();
        // 60_000 invoiced out of 100_000 income gives 60 percent of the budget amount.
        Assert.Equal((60_000L, 100_000L, (decimal?)60m), (o.Faturalanan, o.Gelir, o.ButceTutarYuzde));
        Assert.Equal(60_000L, Assert.Single(S.Rapor().Satirlar)[6]);
    }

    [Fact]
    public void SaatlikProjeSaatleriEkipUcretiyleFaturalanir()
    {
        var p = Yeni(ProjeUcretTuru.Saatlik, butceSaat: 2);
        // Sets this member's hourly rate to 15_000 and hourly cost to 5_000; the rate takes the
        // place of the project's 10_000 when billing.
        S.EkipKaydet(p.Id, e.Kullanici.Id, 15_000, 5_000);
        var faturali = Saat(p.Id, 90);
        var faturasiz = Saat(p.Id, 30, fatura: false);
        // 90 + 30 = 120 minutes fills the two-hour budget. That raises the 100 percent
        // notification even though 30 of those minutes are not billable.
        Assert.Contains(e.Db.Bildirimler, x => x.Anahtar == $"proje.butce:{p.Id}:100");

        var o = S.Ozetler().Single();
        // Only the 90 billable minutes are billed, 1.5 h × 15_000 = 22_500, while cost covers all
        // 120 minutes, 2 h × 5_000 = 10_000.
        Assert.Equal((120, 90, 22_500L, 10_000L), (o.ToplamDk, o.FaturalanirDk, o.Faturalanmamis, o.Maliyet));
        var b = S.SaatleriFaturala(p.Id, Bugun(e));
        var kalem = e.Db.BelgeKalemleri.Single(x => x.BelgeId == b.Id);
        Assert.Equal((1.5m, 15_000L, 22_500L), (kalem.Miktar, kalem.BirimFiyatKurus, b.MatrahKurus));
        // Once every billable entry is invoiced, there is nothing left to bill.
        Assert.Throws<IsKuraliHatasi>(() => S.SaatleriFaturala(p.Id, Bugun(e)));
        // Invoiced time is locked. Non-billable time stays deletable, and deleting it leaves the
        // invoiced total unchanged.
        Assert.Contains("Faturalanmış", Assert.Throws<IsKuraliHatasi>(() => S.ZamanSil(faturali.Id)).Message);
        S.ZamanSil(faturasiz.Id);
        Assert.Equal(22_500, S.Ozetler().Single().Faturalanan);
    }

    [Fact]
    public void ZamanKaydiGecersizGirisleriReddeder()
    {
        var p = Yeni(ProjeUcretTuru.Saatlik);
        int disari = e.BaskaKullanici("Dış Danışman").Kullanici.Id;
        // Four minutes is refused, as are tomorrow's date and a date eleven days back, which falls
        // before the project's start ten days ago.
        Assert.Throws<IsKuraliHatasi>(() => Saat(p.Id, 4));
        Assert.Throws<IsKuraliHatasi>(() => Saat(p.Id, 60, gunOnce: -1));
        Assert.Throws<IsKuraliHatasi>(() => Saat(p.Id, 60, gunOnce: 11));
        Assert.Contains("ekibinde değil", Assert.Throws<IsKuraliHatasi>(() => Saat(p.Id, 60, kisi: disari)).Message);
        // 800 minutes plus 700 more on the same day is 1500, over the 1440 minutes in a day.
        Saat(p.Id, 800);
        Assert.Contains("24 saati", Assert.Throws<IsKuraliHatasi>(() => Saat(p.Id, 700)).Message);
        // Moving the project to Beklemede stops further time entry, even for a valid past date.
        S.ProjeKaydet(new Proje { Id = p.Id, Ad = p.Ad, CariId = p.CariId, Baslangic = p.Baslangic, Durum = ProjeDurumu.Beklemede });
        Assert.Throws<IsKuraliHatasi>(() => Saat(p.Id, 60, gunOnce: 1));
    }

    [Fact]
    public void EkipUyesiYalnizKendiProjesiniVeKendiSaatiniYonetir()
    {
        var p = Yeni(ProjeUcretTuru.Saatlik);
        var yonetici = Saat(p.Id, 60);
        var ayse = e.BaskaKullanici("Ayşe", "zaman.gir");
        // A service for a user who holds only the zaman.gir permission.
        var s = new ProjeServisi(e.Db, ayse);
        // Such a user sees a project only once its team includes them.
        Assert.Empty(s.Projeler());
        S.EkipKaydet(p.Id, ayse.Kullanici.Id);
        Assert.Single(s.Projeler());
        var z = s.ZamanEkle(new ZamanKaydi { ProjeId = p.Id, Tarih = Bugun(e), Dakika = 30, KullaniciId = e.Kullanici.Id });
        // The entry is recorded under the caller, not under the user id passed in.
        Assert.Equal(ayse.Kullanici.Id, z.KullaniciId);
        Assert.Equal(z.Id, Assert.Single(s.Kayitlar()).Kayit.Id);
        // Deleting another user's entry raises YetkiHatasi, while the user's own entry can be
        // removed.
        Assert.Throws<YetkiHatasi>(() => s.ZamanSil(yonetici.Id));
        s.ZamanSil(z.Id);
    }
}
