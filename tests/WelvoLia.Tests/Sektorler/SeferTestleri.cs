/*
 * Tests the logistics service for freight trips and passenger transfers. A trip takes ordered
 * stops, departs with a start km, has stops marked delivered or failed, and on completion issues
 * one invoice per customer for delivered stops. Departure and completion check the odometer
 * against earlier records, and a vehicle cannot be on two active trips. Transfer pricing picks the
 * most specific saved price, and expenses may also create a vehicle cost and a cash movement.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class SeferTestleri
{
    /// <summary>
    /// Helper for a freight trip whose plate is normalized on save and whose plan time is one hour
    /// ahead.
    /// </summary>
    private static Sefer Sefer(LojistikServisi s, Ortam o, string plaka = "34 abc 12", int? aracId = null)
        => s.Kaydet(new Sefer { Tip = SeferTipi.Yuk, Plaka = plaka, AracId = aracId, Sofor = "Hasan", Guzergah = "İstanbul → Ankara", PlanZamani = o.Simdi().AddHours(1) });

    [Fact]
    public void YukSeferiDurakYolaTeslimVeMusteriBasinaTekFatura()
    {
        using var o = new Ortam();
        var s = new LojistikServisi(o.Db, o.O);
        var a = o.Cari("Alıcı A");
        var b = o.Cari("Alıcı B");
        var sf = Sefer(s, o);
        // Trip numbers combine the SF prefix, the year and a four-digit sequence.
        Assert.Equal(("34ABC12", $"SF-{o.Bugun().Year}-0001"), (sf.Plaka, sf.No));
        Assert.Throws<IsKuraliHatasi>(() => s.Yola(sf.Id, 1000));
        Assert.Throws<IsKuraliHatasi>(() => s.DurakKaydet(new SeferDurak { SeferId = sf.Id, Adres = "Gebze", NavlunKurus = 100_00 }));
        var d1 = s.DurakKaydet(new SeferDurak { SeferId = sf.Id, CariId = a.Id, Adres = "Gebze", NavlunKurus = 1000_00, KdvOran = 20 });
        var d2 = s.DurakKaydet(new SeferDurak { SeferId = sf.Id, CariId = b.Id, Adres = "Bolu", NavlunKurus = 500_00, KdvOran = 20 });
        var d3 = s.DurakKaydet(new SeferDurak { SeferId = sf.Id, CariId = a.Id, Adres = "Ankara", NavlunKurus = 2000_00, KdvOran = 20 });
        // Moving the Ankara stop up one place puts it ahead of Bolu.
        s.DurakTasi(d3.Id, -1);
        Assert.Equal(["Gebze", "Ankara", "Bolu"], s.Detay(sf.Id).Duraklar.Select(x => x.Adres));

        s.Yola(sf.Id, 1000);
        s.Teslim(d1.Id, "Depo");
        s.Teslim(d3.Id, "Mehmet");
        Assert.Throws<IsKuraliHatasi>(() => s.Tamamla(sf.Id, 1500));
        s.Sorun(d2.Id, "alıcı yok");
        Assert.Throws<IsKuraliHatasi>(() => s.Tamamla(sf.Id, 900));
        Assert.Equal(3, o.Belge().SeferBelgesi(sf.Id).SatirSayisi);
        var det = s.Tamamla(sf.Id, 1500);
        // Distance is 1500 − 1000 = 500 km.
        Assert.Equal((SeferDurumu.Tamamlandi, (int?)500), (det.Sefer.Durum, det.Km));

        // Sorunlu durak faturalanmaz; A'nın iki durağı tek faturada.
        var belge = o.Db.Belgeler.Single(x => x.Aciklama.StartsWith(sf.No));
        // Customer A's two delivered stops are 1000_00 + 2000_00 = 3000_00 net. With 20% KDV the
        // total is 3600_00.
        Assert.Equal((a.Id, 3000_00L, 3600_00L), (belge.CariId, belge.AraKurus, belge.GenelKurus));
        Assert.Null(det.Duraklar.Single(x => x.Id == d2.Id).BelgeId);
        var k = Assert.Single(s.Karlilik(o.Bugun(), o.Bugun()));
        // Profit equals freight because the trip has no expenses.
        Assert.Equal((3000_00L, 3000_00L, (int?)500), (k.Navlun, k.Kar, k.Km));
    }

    [Fact]
    public void YolaCikisKmSonKayittanKucukOlamazAracIkiSeferdeBirdenYoldaOlamaz()
    {
        using var o = new Ortam();
        var s = new LojistikServisi(o.Db, o.O);
        var ilk = Sefer(s, o);
        s.DurakKaydet(new SeferDurak { SeferId = ilk.Id, Adres = "Gebze" });
        s.Yola(ilk.Id, 1000);
        // "34-ABC-12" normalizes to the same plate as the first trip, so it is the same vehicle,
        // which is already on the road.
        var ikinci = Sefer(s, o, "34-ABC-12");
        s.DurakKaydet(new SeferDurak { SeferId = ikinci.Id, Adres = "Bolu" });
        Assert.Throws<IsKuraliHatasi>(() => s.Yola(ikinci.Id, 2000));
        s.Sorun(s.Detay(ilk.Id).Duraklar[0].Id, "kapalı");
        s.Tamamla(ilk.Id, 1500);
        // SonKm returns the end km of the vehicle's last completed trip, so departing at 1499 is
        // refused and 1500 is accepted.
        Assert.Equal(1500, s.SonKm(ikinci));
        Assert.Throws<IsKuraliHatasi>(() => s.Yola(ikinci.Id, 1499));
        s.Yola(ikinci.Id, 1500);
        // Once on the road, the trip can no longer be edited or cancelled.
        Assert.Throws<IsKuraliHatasi>(() => s.Kaydet(new Sefer { Id = ikinci.Id, Plaka = "34ABC12", Sofor = "X", Guzergah = "Y" }));
        Assert.Throws<IsKuraliHatasi>(() => s.Iptal(ikinci.Id, "vazgeçildi"));
    }

    [Fact]
    public void TransferFiyatiMusteriyeOzelOnceGelirKisiBasiYolcuylaCarpilir()
    {
        using var o = new Ortam();
        var s = new LojistikServisi(o.Db, o.O);
        var otel = o.Cari("Otel");
        // A transfer without YolcuSayisi is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.Kaydet(new Sefer { Tip = SeferTipi.Transfer, Plaka = "07AB123", Sofor = "Ali", Guzergah = "Havalimanı → Otel", PlanZamani = o.Simdi().AddHours(1) }));
        var tr = s.Kaydet(new Sefer { Tip = SeferTipi.Transfer, Plaka = "07AB123", Sofor = "Ali", Guzergah = "Havalimanı → Otel", YolcuSayisi = 3, PlanZamani = o.Simdi().AddHours(1) });
        Assert.StartsWith("TR-", tr.No);

        s.FiyatKaydet(new TransferFiyat { Nereden = "İstanbul", Nereye = "Ankara", FiyatKurus = 500_00 });
        s.FiyatKaydet(new TransferFiyat { Nereden = "İstanbul", Nereye = "Ankara", AracTipi = "Minibüs", FiyatKurus = 700_00 });
        s.FiyatKaydet(new TransferFiyat { CariId = otel.Id, Nereden = "İstanbul", Nereye = "Ankara", FiyatKurus = 250_00, KisiBasi = true, KdvOran = 10 });
        // A price for the same route under different casing counts as a duplicate.
        Assert.Throws<IsKuraliHatasi>(() => s.FiyatKaydet(new TransferFiyat { Nereden = "istanbul", Nereye = "ANKARA", FiyatKurus = 1 }));

        // Only the first and last legs of the route are kept: İstanbul and Ankara.
        var (nereden, nereye) = LojistikServisi.GuzergahAyir("İstanbul → Bolu → Ankara");
        // The customer's own per-person price wins over the vehicle-type price: 250_00 × 3 =
        // 750_00, with that price's 10% KDV.
        Assert.Equal((750_00L, 10), s.FiyatBul(otel.Id, nereden, nereye, "Minibüs", 3) is { } f ? (f.Kurus, f.Kdv) : default);
        // Vehicle type matches case-insensitively. An unknown type falls back to the general
        // 500_00.
        Assert.Equal(700_00, s.FiyatBul(null, nereden, nereye, "minibüs", 3)!.Value.Kurus);
        Assert.Equal(500_00, s.FiyatBul(null, nereden, nereye, "Otobüs", 3)!.Value.Kurus);
        // With 0 passengers the per-person price comes back as a single 250_00. The reverse
        // direction has no price and yields null.
        Assert.Equal(250_00, s.FiyatBul(otel.Id, nereden, nereye, "", 0)!.Value.Kurus);
        Assert.Null(s.FiyatBul(null, "Ankara", "İstanbul", "", 1));
    }

    [Fact]
    public void YakitMasrafiAracGideriVeKasaHareketiYazarHarcirahAracaYazilmaz()
    {
        using var o = new Ortam();
        var s = new LojistikServisi(o.Db, o.O);
        var arac = o.Db.Makineler.Add(new Makine { EnvanterNo = "K-1", Ad = "Kamyon" }).Entity;
        o.Db.SaveChanges();
        var sf = Sefer(s, o, "", arac.Id);
        Assert.Throws<IsKuraliHatasi>(() => s.MasrafEkle(sf.Id, "Yakıt", 100_00, null));
        var yakit = s.MasrafEkle(sf.Id, "Yakıt", 3000_00, o.Kasa(), 60m);
        s.MasrafEkle(sf.Id, "Harcırah", 500_00, o.Kasa());
        Assert.Throws<IsKuraliHatasi>(() => s.MasrafEkle(sf.Id, "Çay", 10_00, o.Kasa()));

        var ag = o.Db.AracGiderleri.Single();
        // Fuel also writes a vehicle expense for the trip's machine with its litres, linked from
        // the trip expense. Harcırah does not, which is why exactly one vehicle expense exists.
        Assert.Equal((arac.Id, AracGiderTuru.Yakit, 3000_00L, (decimal?)60m, ag.Id), (ag.MakineId, ag.Tur, ag.TutarKurus, ag.Litre, yakit.AracGiderId));
        Assert.Equal(3000_00, o.Db.Hareketler.Single(x => x.Id == yakit.HareketId).TutarKurus);
        // Both expenses add up: 3000_00 + 500_00.
        Assert.Equal(3500_00, s.Detay(sf.Id).Masraf);
        // With an empty plate the vehicle label comes from the machine's inventory number and
        // name.
        Assert.Equal("K-1 Kamyon", s.AracAd(sf));
    }
}
