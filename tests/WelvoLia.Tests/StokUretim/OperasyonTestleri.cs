/*
 * Tests the operations services. These cover the control tower, which collects problems from
 * several modules, sorts them by severity and filters them by the viewer's permissions. They also
 * cover the delivery lifecycle, the vehicle expense report, lot-tracked stock with expiry dates,
 * and the period lock on vehicle expenses.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

/// <summary>operasyon (kontrol kulesi), operasyon/teslimat, operasyon/filo, operasyon/lot.</summary>
public class OperasyonTestleri
{
    [Fact]
    public void KontrolKulesiDikkatIsteyenleriKritiktenBaslayarakVeYetkiyeGoreListeler()
    {
        using var o = new Ortam();
        var bugun = o.O.Saat.Bugun;
        var a = new AtolyeServisi(o.Db, o.O);
        a.IsEmriKaydet(new IsEmri { Aciklama = "Gecikmiş kapı", Baslangic = bugun.AddDays(-9), HedefTeslim = bugun.AddDays(-2) });
        a.IsEmriKaydet(new IsEmri { Aciklama = "Bugünkü kapı", HedefTeslim = bugun });
        o.Urun("Vida", minStok: 10);
        o.Urun("Somun", minStok: 10);
        var m = new MakineServisi(o.Db, o.O);
        m.DurumDegistir(m.MakineKaydet(new Makine { Ad = "Kaynak makinesi" }).Id, MakineDurumu.Arizali, "kablo yandı");

        var kule = new OperasyonServisi(o.Db, o.O).KontrolKulesi();
        // The first row is the single overdue work order at critical level. Both critical rows
        // come before both warnings.
        Assert.Equal(new KuleSatir("Atölye", "kritik", "teslim tarihi geçmiş iş emri", 1, "atolye/isemirleri"), kule[0]);
        Assert.Equal(["kritik", "kritik", "uyari", "uyari"], kule.Select(x => x.Seviye));
        // Vida and Somun have no stock and a minimum of 10, so both count as below the critical
        // level.
        Assert.Contains(new KuleSatir("Stok", "uyari", "kritik seviyenin altındaki ürün", 2, "stok/kritik"), kule);

        var atolyeci = o.BaskaKullanici("Atölyeci", "atolye.gor");
        var gorunen = new OperasyonServisi(o.Db, atolyeci).KontrolKulesi();
        // A user with only atolye.gor sees just the two workshop rows.
        Assert.Equal(["Atölye", "Atölye"], gorunen.Select(x => x.Alan));
    }

    [Fact]
    public void TeslimatFotografYaDaGerekceyleKapanirHazirIsEmriniTeslimEder()
    {
        using var o = new Ortam();
        var s = new SahaServisi(o.Db, o.O);
        var a = new AtolyeServisi(o.Db, o.O);
        var ie = a.IsEmriKaydet(new IsEmri { Aciklama = "Korkuluk" });
        a.Durum(ie.Id, IsEmriDurumu.Hazir);
        var cari = o.Cari("Müşteri");
        // A delivery without a customer is rejected. The first delivery gets the first number in
        // the sequence.
        Assert.Throws<IsKuraliHatasi>(() => s.TeslimatKaydet(new TeslimatKaydi { Icerik = "Korkuluk" }));
        var t = s.TeslimatKaydet(new TeslimatKaydi { CariId = cari.Id, IsEmriId = ie.Id, Icerik = "Korkuluk 12 m", PlanTarihi = o.O.Saat.Bugun });
        Assert.Equal("TS-2026-0001", t.No);
        s.Yola(t.Id);
        // A delivery already on the road cannot be sent again.
        Assert.Throws<IsKuraliHatasi>(() => s.Yola(t.Id));
        // Both calls are refused. The accepted call below has a non-empty second argument and a
        // longer reason; a recipient name as short as "Al" fails even with a photo.
        Assert.Throws<IsKuraliHatasi>(() => s.TeslimEt(t.Id, "Mehmet Yılmaz", "", "", "yok"));
        Assert.Throws<IsKuraliHatasi>(() => s.TeslimEt(t.Id, "Al", "", "/f/1.jpg"));
        s.TeslimEt(t.Id, "Mehmet Yılmaz", "Şef", "", "telefon bozuk");
        var k = s.Teslimatlar(true).Single();
        Assert.Equal((TeslimatDurumu.TeslimEdildi, "telefon bozuk"), (k.Durum, k.FotografsizGerekce));
        // The linked work order was Hazir and becomes TeslimEdildi. Delivered records leave the
        // default list and can no longer be cancelled.
        Assert.Equal(IsEmriDurumu.TeslimEdildi, o.Db.IsEmirleri.Single().Durum);
        Assert.Empty(s.Teslimatlar());
        Assert.Throws<IsKuraliHatasi>(() => s.Iptal(t.Id, "vazgeçildi"));
    }

    [Fact]
    public void SorunluTeslimatYenidenPlanlanincaSorunNotaGecer()
    {
        using var o = new Ortam();
        var s = new SahaServisi(o.Db, o.O);
        var t = s.TeslimatKaydet(new TeslimatKaydi { CariId = o.Cari("Müşteri").Id, Icerik = "Palet" });
        // Replanning with no date before any problem is recorded is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.YenidenPlanla(t.Id, null));
        s.Sorun(t.Id, "adres yanlış");
        Assert.Equal(TeslimatDurumu.Sorunlu, s.Teslimatlar()[0].Durum);
        s.YenidenPlanla(t.Id, o.O.Saat.Bugun.AddDays(1));
        var k = s.Teslimatlar().Single();
        // Replanning returns the delivery to Hazirlaniyor, clears the problem text and keeps it in
        // the note.
        Assert.Equal((TeslimatDurumu.Hazirlaniyor, ""), (k.Durum, k.SorunAciklama));
        Assert.Contains("adres yanlış", k.Not);
    }

    [Fact]
    public void AracRaporuYakitVerimiKmMaliyetiVeYaklasanGecerlilikVerirSayacGeriGitmez()
    {
        using var o = new Ortam();
        var s = new SahaServisi(o.Db, o.O);
        var arac = new MakineServisi(o.Db, o.O).MakineKaydet(new Makine { Ad = "Kamyonet" }).Id;
        var g = o.O.Saat.Bugun;
        AracGider Yaz(int gun, AracGiderTuru tur, long tutar, decimal? km = null, decimal? litre = null, DateOnly? bitis = null)
            => s.AracGiderKaydet(new AracGider { MakineId = arac, Tarih = g.AddDays(gun), Tur = tur, TutarKurus = tutar, Km = km, Litre = litre, GecerlilikBitis = bitis });
        // Fuel readings are 10_000, 10_400 and 10_800 km.
        Yaz(-20, AracGiderTuru.Yakit, 100_000, 10_000, 40);
        Yaz(-10, AracGiderTuru.Yakit, 90_000, 10_400, 30);
        Yaz(-1, AracGiderTuru.Yakit, 80_000, 10_800, 27);
        // 10_500 on day −15 falls below the 10_400 reading taken later, so the meter would go
        // back. A fuel entry with no litres is refused.
        Assert.Throws<IsKuraliHatasi>(() => Yaz(-15, AracGiderTuru.Yakit, 1_000, 10_500, 5));
        Assert.Throws<IsKuraliHatasi>(() => Yaz(-1, AracGiderTuru.Yakit, 1_000, 10_900));
        Yaz(-300, AracGiderTuru.Sigorta, 500_000, bitis: g.AddDays(20));
        Yaz(-5, AracGiderTuru.Muayene, 50_000, bitis: g.AddDays(10));
        Yaz(-4, AracGiderTuru.Muayene, 50_000, bitis: g.AddDays(400));

        // The 30-day window holds 270_000 of fuel plus 2 × 50_000 for inspections, 370_000 in all.
        // The insurance entry on day −300 is left out. Distance is 800 km, so the cost per km is
        // 370_000 ÷ 800 = 462.5 → 463. Litres per 100 km leave out the first fill: (30 + 27) ÷ 800
        // × 100 = 7.125 → 7.1.
        var r = Assert.Single(s.AracRaporu(g.AddDays(-30), g));
        Assert.Equal((370_000L, (decimal?)800m, (long?)463L, (decimal?)7.1m), (r.Toplam, r.Km, r.KmBasiKurus, r.Litre100Km));
        // Insurance ending in 20 days is listed. The inspection ending in 10 days is not, because
        // a later inspection runs for 400 days.
        Assert.Equal([(AracGiderTuru.Sigorta, g.AddDays(20))], r.Yaklasan);
        Assert.Equal(270_000, r.TureGore[AracGiderTuru.Yakit]);
    }

    [Fact]
    public void LotluCikisFefoIleDuserSktGecmisLotSatilmazLotIzlenir()
    {
        using var o = new Ortam();
        var s = new SahaServisi(o.Db, o.O);
        var u = o.Urun("İlaç");
        var depo = o.MerkezDepo();
        var g = o.O.Saat.Bugun;
        // Lot B expires in 40 days, A in 10, and C has no date.
        s.LotluGiris(u.Id, null, 5, 1_000, "B", g.AddDays(40));
        s.LotluGiris(u.Id, null, 5, 1_000, "A", g.AddDays(10));
        s.LotluGiris(u.Id, null, 5, 1_000, "C", null);
        // An entry with no lot and no serial number is rejected.
        Assert.Throws<IsKuraliHatasi>(() => s.LotluGiris(u.Id, null, 1, 1_000, "", null));

        // FEFO takes all 5 from A, then 2 from B, which makes two movements and leaves B 3 and C
        // 5.
        Assert.Equal(2, s.LotluCikis(u.Id, depo, 7, StokHareketTuru.SatisCikis).Count);
        Assert.Equal([("B", 3m), ("C", 5m)], s.LotBakiyeleri(u.Id).Select(x => (x.LotNo, x.Miktar)));
        Assert.Equal(8, o.Stok(u));
        // B holds only 3.
        Assert.Throws<IsKuraliHatasi>(() => s.LotluCikis(u.Id, depo, 4, StokHareketTuru.SatisCikis, "B"));
        Assert.Equal([5m, -5m], s.LotIzle("A").Select(x => x.Miktar));

        s.LotluGiris(u.Id, null, 2, 1_000, "ESKI", g.AddDays(-1));
        // The expired lot ESKI is listed before B. C has no date and A is empty, so neither
        // appears.
        Assert.Equal(["ESKI", "B"], s.SktYaklasan(60).Select(x => x.LotNo));
        // An automatic pick would reach the expired ESKI, so the sale is refused. A waste exit
        // naming ESKI is allowed.
        Assert.Throws<IsKuraliHatasi>(() => s.LotluCikis(u.Id, depo, 1, StokHareketTuru.SatisCikis));
        s.LotluCikis(u.Id, depo, 2, StokHareketTuru.Fire, "ESKI");
        Assert.DoesNotContain(s.LotBakiyeleri(u.Id), x => x.LotNo == "ESKI");

        var cihaz = o.Urun("Cihaz");
        // A serial number needs a quantity of 1 and must be unique.
        Assert.Throws<IsKuraliHatasi>(() => s.LotluGiris(cihaz.Id, null, 2, 1_000, "", null, "SN1"));
        s.LotluGiris(cihaz.Id, null, 1, 1_000, "", null, "SN1");
        Assert.Throws<IsKuraliHatasi>(() => s.LotluGiris(cihaz.Id, null, 1, 1_000, "", null, "SN1"));
    }

    [Fact]
    public void KilitliDonemdekiAracGideriAcikDonemeTasinamaz()
    {
        using var o = new Ortam();
        var s = new SahaServisi(o.Db, o.O);
        var arac = new MakineServisi(o.Db, o.O).MakineKaydet(new Makine { Ad = "Kamyonet" }).Id;
        // The expense is 20 days old and the lock covers everything up to 10 days ago, so moving
        // the expense to today is refused.
        var g = s.AracGiderKaydet(new AracGider { MakineId = arac, Tarih = o.O.Saat.Bugun.AddDays(-20), Tur = AracGiderTuru.Sigorta, TutarKurus = 50_000 });
        new AyarServisi(o.Db, o.O).DonemKilidiYaz(o.O.Saat.Bugun.AddDays(-10), "");
        Assert.Throws<IsKuraliHatasi>(() => s.AracGiderKaydet(new AracGider { Id = g.Id, MakineId = arac, Tarih = o.O.Saat.Bugun, Tur = AracGiderTuru.Sigorta, TutarKurus = 50_000 }));
    }
}
