/*
 * Tests HayvanServisi for livestock records. It covers ear-tag normalisation and breeding and
 * birth events. It also covers withdrawal periods after treatment, which block sale and flag milk,
 * and a feed report per pen. Each test uses a fresh Ortam and its current date.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class HayvanTestleri
{
    [Fact]
    public void TohumlamaBeklenenDogumVerirDogumYavruyuAnneyeBaglar()
    {
        using var o = new Ortam();
        var s = new HayvanServisi(o.Db, o.O);
        var b = o.Bugun();
        var inek = s.Kaydet(new Hayvan { KupeNo = "tr-12 34", Tur = "Sığır", Disi = true, DogumTarihi = b.AddYears(-3), Bolme = "A" });
        var boga = s.Kaydet(new Hayvan { KupeNo = "TR9999", Tur = "Sığır", Disi = false });
        // Ear tags are stored upper-cased with spaces and dashes removed, so "TR 1234" clashes
        // with the existing tag.
        Assert.Equal("TR1234", inek.KupeNo);
        Assert.Throws<IsKuraliHatasi>(() => s.Kaydet(new Hayvan { KupeNo = "TR 1234", Tur = "Sığır" }));
        // A male cannot be a mother or be inseminated, and pregnancy cannot be confirmed without a
        // prior insemination.
        Assert.Throws<IsKuraliHatasi>(() => s.Kaydet(new Hayvan { KupeNo = "TR5555", Tur = "Sığır", AnneId = boga.Id }));
        Assert.Throws<IsKuraliHatasi>(() => s.OlayEkle(inek.Id, HayvanOlayTuru.GebelikPozitif, b));
        Assert.Throws<IsKuraliHatasi>(() => s.OlayEkle(boga.Id, HayvanOlayTuru.Tohumlama, b));

        s.OlayEkle(inek.Id, HayvanOlayTuru.Tohumlama, b.AddDays(-280));
        s.OlayEkle(inek.Id, HayvanOlayTuru.GebelikPozitif, b.AddDays(-240));
        var bek = Assert.Single(s.BeklenenDogumlar());
        // Insemination 280 days ago gives an expected birth 3 days ahead, 283 days after
        // insemination, and the positive check marks it confirmed.
        Assert.Equal((b.AddDays(3), 3, true), (bek.Beklenen, bek.KalanGun, bek.GebelikDogrulandi));
        Assert.Equal(1, s.Ozet().Gebe);

        // The calf takes the mother's species, pen and id as AnneId, plus the birth date, and its
        // 38 kg is kept as the value of its own event. The mother's card now lists three events.
        s.OlayEkle(inek.Id, HayvanOlayTuru.Dogum, b, yavru: new Hayvan { KupeNo = "TR7777", Disi = true }, yavruKg: 38);
        var yavru = s.Liste().Single(x => x.KupeNo == "TR7777");
        Assert.Equal((inek.Id, "Sığır", "A", (DateOnly?)b), (yavru.AnneId, yavru.Tur, yavru.Bolme, yavru.DogumTarihi));
        Assert.Equal(38m, s.Olaylar(yavru.Id).Single().Deger);
        Assert.Equal(3, o.Belge().HayvanKarti(inek.Id).SatirSayisi);
        Assert.Empty(s.BeklenenDogumlar());
        var oz = s.Ozet();
        // After the birth there are three animals, two female and one male, and only the mother
        // counts as milking.
        Assert.Equal((3, 2, 1, 1), (oz.Toplam, oz.Disi, oz.Erkek, oz.Sagmal));
    }

    [Fact]
    public void ArinmadakiHayvanSatilamazSutTeslimindeUyariVerir()
    {
        using var o = new Ortam();
        var s = new HayvanServisi(o.Db, o.O);
        var b = o.Bugun();
        var alici = o.Cari("Mandıra");
        var inek = s.Kaydet(new Hayvan { KupeNo = "TR1234", Tur = "Sığır", Disi = true });
        // A treatment with no description or withdrawal days is refused. Five withdrawal days from
        // yesterday end four days from today.
        Assert.Throws<IsKuraliHatasi>(() => s.OlayEkle(inek.Id, HayvanOlayTuru.Tedavi, b));
        s.OlayEkle(inek.Id, HayvanOlayTuru.Tedavi, b.AddDays(-1), "Antibiyotik", arinmaGun: 5);
        Assert.Equal(b.AddDays(4), Assert.Single(s.Arinmadakiler()).Bitis);
        // Sale is refused during withdrawal, and also without buyer and price. Milk delivery still
        // goes through but warns with the ear tag.
        Assert.Throws<IsKuraliHatasi>(() => s.Cikar(inek.Id, HayvanDurumu.Satildi, b, alici.Id, 50000_00));
        Assert.Throws<IsKuraliHatasi>(() => s.Cikar(inek.Id, HayvanDurumu.Satildi, b));
        Assert.Contains("TR1234", s.SutTeslimEt(b, alici.Id, 100, 20_00).Uyari);

        o.Saat.Simdi = o.Saat.Simdi.AddDays(4);
        // Four days later, on the end day, the warning is empty and the sale produces a 50000_00
        // invoice. Sold animals leave the default list and take no further events.
        Assert.Equal("", s.SutTeslimEt(o.Bugun(), alici.Id, 100, 20_00).Uyari);
        s.Cikar(inek.Id, HayvanDurumu.Satildi, o.Bugun(), alici.Id, 50000_00);
        var h = s.Liste(hepsi: true).Single();
        Assert.Equal(HayvanDurumu.Satildi, h.Durum);
        Assert.Equal(50000_00, o.Db.Belgeler.Single(x => x.Id == h.BelgeId).GenelKurus);
        Assert.Empty(s.Liste());
        Assert.Throws<IsKuraliHatasi>(() => s.OlayEkle(h.Id, HayvanOlayTuru.Asi, o.Bugun(), "Şap"));
    }

    [Fact]
    public void YemRaporuHayvanBasiGunlukKgVeLitreBasiMaliyetVerir()
    {
        using var o = new Ortam();
        var s = new HayvanServisi(o.Db, o.O);
        var b = o.Bugun();
        // Feeding is refused without a pen, and also without a feed name and cost.
        Assert.Throws<IsKuraliHatasi>(() => s.YemVer(b, "", 10, yem: "Saman"));
        s.Kaydet(new Hayvan { KupeNo = "TR0001", Tur = "Koyun", Disi = true, Bolme = "Ağıl" });
        s.Kaydet(new Hayvan { KupeNo = "TR0002", Tur = "Koyun", Disi = true, Bolme = "Ağıl" });
        Assert.Throws<IsKuraliHatasi>(() => s.YemVer(b, "Ağıl", 10));
        s.YemVer(b.AddDays(-1), "Ağıl", 20, yem: "Arpa", maliyet: 300_00);
        s.YemVer(b, "Ağıl", 20, yem: "Arpa", maliyet: 300_00);
        s.SutYaz(b, 40);
        var (satirlar, toplam, litre, litreBasi) = s.YemRaporu(b.AddDays(-4), b);
        var r = Assert.Single(satirlar);
        // Two days of 20 kg give 40 kg for two sheep over the five days from b−4 to b: 40 / 2 / 5
        // = 4 kg per head per day. A cost of 2 × 300_00 = 600_00 over 40 litres gives 15_00 per
        // litre.
        Assert.Equal((40m, 2.0, 4m), (r.Kg, r.OrtBas, r.BasGunlukKg));
        Assert.Equal((600_00L, 40m, (long?)15_00), (toplam, litre, litreBasi));
    }
}
