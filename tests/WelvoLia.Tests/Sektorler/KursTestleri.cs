/*
 * Checks the course service: a group defined by a list of weekdays, lessons generated over its
 * date range, enrollment split into installments with an invoice document, installment collection,
 * leaving the course, and attendance. The Grup helper spans Bugun−14 to Bugun+15 with a day list
 * containing duplicates and out of order, which the service normalizes. Enrollment dates and the
 * moving clock decide which installments are overdue and which lessons may get attendance.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class KursTestleri
{
    // Ortam'ın günü 15.06.2026 Pazartesi; grup 01–30.06, Pazartesi ve Çarşamba.
    private static KursGrup Grup(KursServisi s, Ortam o, int kapasite = 2) => s.GrupKaydet(new KursGrup
    {
        Ad = "İngilizce A1", Baslangic = o.Bugun().AddDays(-14), Bitis = o.Bugun().AddDays(15), Gunler = "3,1,1",
        Kapasite = kapasite, UcretKurus = 1000_00, TaksitSayisi = 3, DevamsizlikSiniri = 1,
    });

    [Fact]
    public void KayitUcretiEsitTaksitlereBolerKalanSonTaksitteKapasiteVeMukerrerDenetlenir()
    {
        using var o = new Ortam();
        var s = new KursServisi(o.Db, o.O);
        var g = Grup(s, o);
        // The day list is sorted and its duplicates are dropped.
        Assert.Equal("1,3", g.Gunler);
        // Nine lessons fall on those weekdays within the span. A second call creates none, so
        // generation can be repeated.
        Assert.Equal(9, s.DersleriOlustur(g.Id));
        Assert.Equal(0, s.DersleriOlustur(g.Id));
        var veli = o.Cari("Veli");

        var k = s.Kaydol(g.Id, veli.Id, "IŞIK", "", o.Bugun());
        // 1000_00 / 3 = 333_33 with 1 kuruş left over, which goes on the last installment.
        Assert.Equal([333_33L, 333_33, 333_34], s.Taksitler(k.Id).Select(x => x.TutarKurus));
        // Due dates are a month apart, so the third is two months after enrollment.
        Assert.Equal(o.Bugun().AddMonths(2), s.Taksitler(k.Id)[2].Vade);
        Assert.Equal(1000_00, o.Db.Belgeler.Single(x => x.Id == k.BelgeId).GenelKurus);
        Assert.Equal(3, o.Belge().KursKayitFormu(k.Id).SatirSayisi);
        // Student names are compared case-insensitively under Turkish casing, and the same name in
        // the group is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.Kaydol(g.Id, veli.Id, "ışık", "", o.Bugun()));
        // A discount above the 1000_00 fee is refused. The 400_00 discount in one installment
        // leaves 600_00.
        Assert.Throws<IsKuraliHatasi>(() => s.Kaydol(g.Id, veli.Id, "Ela", "", o.Bugun(), indirimKurus: 1000_01));
        var indirimli = s.Kaydol(g.Id, veli.Id, "Ela", "", o.Bugun(), indirimKurus: 400_00, taksitSayisi: 1);
        Assert.Equal(600_00, s.Taksitler(indirimli.Id).Single().TutarKurus);
        // Capacity 2 is already used, so a third enrollment is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.Kaydol(g.Id, o.Cari("Başka").Id, "Can", "", o.Bugun()));

        var oz = s.GrupOzetleri().Single();
        // Accrued 1000_00 + 600_00 = 1600_00, with nothing collected yet.
        Assert.Equal((2, 9, 1600_00L, 0L), (oz.Kayitli, oz.Ders, oz.Tahakkuk, oz.Tahsil));
    }

    [Fact]
    public void TaksitBirKezTahsilEdilirGecikenlerListelenirAyrilistaOdenmemislerSilinir()
    {
        using var o = new Ortam();
        var s = new KursServisi(o.Db, o.O);
        var g = Grup(s, o);
        var k = s.Kaydol(g.Id, o.Cari("Veli").Id, "Ali", "", o.Bugun().AddDays(-20));
        var v = s.Vadeler(30);
        // With enrollment 20 days ago, the first installment is 20 days late and the second is due
        // today. The third lies outside the 30-day window and is not listed.
        Assert.Equal([20, 0], v.Select(x => x.GecikmeGun));

        var t1 = v[0].Taksit;
        Assert.Equal(333_33, s.TaksitTahsil(t1.Id, o.Kasa()).TutarKurus);
        Assert.Throws<IsKuraliHatasi>(() => s.TaksitTahsil(t1.Id, o.Kasa()));
        Assert.Single(s.Vadeler(30));
        Assert.Equal(333_33, s.GrupOzetleri().Single().Tahsil);

        // Leaving with removal set deletes only the unpaid installments and keeps the paid one.
        // Leaving a second time is refused.
        Assert.Contains("ödenmemiş taksit kaldırıldı", s.Ayril(k.Id, o.Bugun(), "taşındı", true));
        Assert.Equal([t1.Id], s.Taksitler(k.Id).Select(x => x.Id));
        Assert.Throws<IsKuraliHatasi>(() => s.Ayril(k.Id, o.Bugun(), "yine", true));
    }

    [Fact]
    public void YoklamaYalnizListedekiOgrenciyeVeGelmisDerseYazilirDevamYuzdesiHesaplanir()
    {
        using var o = new Ortam();
        var s = new KursServisi(o.Db, o.O);
        var g = Grup(s, o);
        s.DersleriOlustur(g.Id);
        var k = s.Kaydol(g.Id, o.Cari("Veli").Id, "Ali", "", o.Bugun());
        var d = s.Dersler(g.Id).ToDictionary(x => x.Tarih);
        var b = o.Bugun();
        // A lesson before the enrollment date and a lesson not yet reached are both refused for
        // attendance.
        Assert.Throws<IsKuraliHatasi>(() => s.YoklamaYaz(d[b.AddDays(-7)].Id, new Dictionary<int, YoklamaDurumu> { [k.Id] = YoklamaDurumu.Var }));
        Assert.Throws<IsKuraliHatasi>(() => s.YoklamaYaz(d[b.AddDays(2)].Id, new Dictionary<int, YoklamaDurumu> { [k.Id] = YoklamaDurumu.Var }));
        s.YoklamaYaz(d[b].Id, new Dictionary<int, YoklamaDurumu> { [k.Id] = YoklamaDurumu.Var });
        // A lesson that already has attendance cannot be cancelled.
        Assert.Throws<IsKuraliHatasi>(() => s.DersIptal(d[b].Id));

        o.Saat.Simdi = o.Saat.Simdi.AddDays(2);
        s.YoklamaYaz(d[b.AddDays(2)].Id, new Dictionary<int, YoklamaDurumu> { [k.Id] = YoklamaDurumu.Yok });
        var dv = s.Devam(g.Id).Single();
        Assert.Equal(k.No, o.Belge().KatilimBelgesi(k.Id).No);
        Assert.Equal((2, 1, 1, 50.0m), (dv.Ders, dv.Var, dv.Yok, dv.DevamYuzde));
        // DevamsizlikSiniri is 1, so the single absence creates exactly one absence notification.
        Assert.Equal(1, o.Db.Bildirimler.Count(x => x.Anahtar.StartsWith("kurs.devamsiz:")));
    }
}
