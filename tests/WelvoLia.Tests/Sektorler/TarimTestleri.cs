/*
 * Exercises the farming service on a fresh Ortam per test: field area limits, field operations and
 * spraying waits, harvests that feed stock and cost, and subsidy totals. Later assertions rely on
 * earlier calls in the same test, so steps can't be reordered freely. Amounts are in kuruş and
 * areas in dekar.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class TarimTestleri
{
    [Fact]
    public void EkimIslemHasatVeKiraPayliMaliyet()
    {
        using var o = new Ortam();
        var s = new TarimServisi(o.Db, o.O);
        var b = o.Bugun();
        var tarla = s.TarlaKaydet(new Tarla { Ad = "Dere", AlanDekar = 10, Kiralik = true, YillikKiraKurus = 1000_00 });
        // The field has 10 dekar and this wheat takes 6, leaving 4. So the 5-dekar barley below
        // overflows and the 4-dekar one fits.
        var e = s.EkimKaydet(new Ekim { TarlaId = tarla.Id, Urun = "Buğday", EkimTarihi = b.AddDays(-60), AlanDekar = 6 });
        Assert.Equal(b.AddDays(-60).Year, e.Sezon);
        // Ekili alan tarla alanını aşamaz; tarla ekili alanın altına küçülemez.
        Assert.Throws<IsKuraliHatasi>(() => s.EkimKaydet(new Ekim { TarlaId = tarla.Id, Urun = "Arpa", EkimTarihi = b, AlanDekar = 5 }));
        Assert.Throws<IsKuraliHatasi>(() => s.TarlaKaydet(new Tarla { Id = tarla.Id, Ad = "Dere", AlanDekar = 5, Kiralik = true }));
        var arpa = s.EkimKaydet(new Ekim { TarlaId = tarla.Id, Urun = "Arpa", EkimTarihi = b, AlanDekar = 4 });
        s.Iptal(arpa.Id, "dolu");
        // The cancelled barley frees its 4 dekar: total 10, active 6, empty 10 − 6 = 4, and one
        // open planting.
        Assert.Equal((10m, 6m, 4m, 1), s.Ozet() is var z ? (z.ToplamDekar, z.AktifDekar, z.Bos, z.Acik) : default);

        s.IslemEkle(e.Id, "Gübreleme", b.AddDays(-30), "DAP", maliyet: 300_00);
        // This operation is dated one day before the sowing date (today − 60), so it is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.IslemEkle(e.Id, "Sulama", b.AddDays(-61), ""));
        s.HasatGir(e.Id, b, 200, son: false);
        // The first harvest was marked non-final. This one closes the planting, so a third harvest
        // is refused.
        s.HasatGir(e.Id, b, 1000, iscilik: 200_00);
        Assert.Throws<IsKuraliHatasi>(() => s.HasatGir(e.Id, b, 1));

        Assert.Equal(1, o.Belge().EkimKarti(e.Id).SatirSayisi);
        var m = s.MaliyetGor(e.Id);
        // Rent share = yearly 1000_00 × 6/10 of the field = 600_00. Total = 300_00 inputs + 200_00
        // labour + 600_00 rent = 1100_00.
        Assert.Equal((300_00L, 200_00L, 600_00L, 1100_00L), (m.Girdi, m.Iscilik, m.KiraPayi, m.Toplam));
        // Harvest is 200 + 1000 = 1200 kg. Yield is 1200 / 6 = 200 kg per dekar. Cost is 110000 /
        // 1200 ≈ 91.67, shown as 92 kuruş per kg.
        Assert.Equal((1200m, (decimal?)200m, (long?)92), (m.HasatKg, m.VerimKgDekar, m.KgMaliyet));
        // The cancelled barley is not in the season list.
        Assert.Equal([e.Id], s.SezonMaliyetleri(e.Sezon).Select(x => x.Ekim.Id));
    }

    [Fact]
    public void IlaclamaBeklemesiDolmadanHasatYapilmazHasatStogaGirer()
    {
        using var o = new Ortam();
        var s = new TarimServisi(o.Db, o.O);
        var stok = new StokServisi(o.Db, o.O);
        var b = o.Bugun();
        var domates = o.Db.Urunler.Add(new Urun { Ad = "Domates", Birim = "kg" }).Entity;
        var ilac = o.Db.Urunler.Add(new Urun { Ad = "Fungisit", Birim = "lt" }).Entity;
        o.Db.SaveChanges();
        var tarla = s.TarlaKaydet(new Tarla { Ad = "Sera", AlanDekar = 2 });
        var e = s.EkimKaydet(new Ekim { TarlaId = tarla.Id, Urun = "Domates", EkimTarihi = b.AddDays(-90), AlanDekar = 2, HasatUrunId = domates.Id });

        Assert.Throws<IsKuraliHatasi>(() => s.IslemEkle(e.Id, "İlaçlama", b, ""));
        s.IslemEkle(e.Id, "İlaçlama", b.AddDays(-2), "", urunId: ilac.Id, miktar: 1.5m, beklemeGun: 7);
        // The spraying issues 1.5 of the chemical. With no earlier receipt, its stock goes to
        // −1.5.
        Assert.Equal(-1.5m, stok.Stok(ilac.Id));
        // The empty description is filled with the product's name.
        Assert.Equal("Fungisit", s.Islemler(e.Id).Single().Aciklama);
        var bekleme = Assert.Single(s.BeklemedekiEkimler());
        // Earliest harvest = spray date (today − 2) + 7 waiting days = today + 5.
        Assert.Equal(b.AddDays(5), bekleme.HasatEnErken);
        Assert.Throws<IsKuraliHatasi>(() => s.HasatGir(e.Id, b, 500));

        o.Saat.Simdi = o.Saat.Simdi.AddDays(5);
        // Moving the shared clock forward makes today equal the earliest date. The harvest passes,
        // puts 500 kg into stock and removes the planting from the open list.
        s.HasatGir(e.Id, o.Bugun(), 500);
        Assert.Equal(500m, stok.Stok(domates.Id));
        Assert.Empty(s.Ekimler());
    }

    [Fact]
    public void HasatStogaKgMaliyetiyleUretimGirisiOlarakGirer()
    {
        using var o = new Ortam();
        var s = new TarimServisi(o.Db, o.O);
        var domates = o.Db.Urunler.Add(new Urun { Ad = "Domates", Birim = "kg" }).Entity;
        o.Db.SaveChanges();
        var tarla = s.TarlaKaydet(new Tarla { Ad = "Sera", AlanDekar = 2 });
        var e = s.EkimKaydet(new Ekim { TarlaId = tarla.Id, Urun = "Domates", EkimTarihi = o.Bugun().AddDays(-90), AlanDekar = 2, HasatUrunId = domates.Id });
        s.IslemEkle(e.Id, "Gübreleme", o.Bugun().AddDays(-30), "", maliyet: 1000_00);
        s.HasatGir(e.Id, o.Bugun(), 500);
        // The field is not rented, so the only cost is the fertiliser: 100000 kuruş / 500 kg = 200
        // kuruş average cost per kg.
        Assert.Equal(200, new StokServisi(o.Db, o.O).OrtalamaMaliyet(domates.Id));
    }

    [Fact]
    public void DestekOzetiReddedileniSaymazOdendiTarihIster()
    {
        using var o = new Ortam();
        var s = new TarimServisi(o.Db, o.O);
        var b = o.Bugun();
        // A subsidy marked paid without a payment date is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.DestekKaydet(new TarimDestek { Sezon = b.Year, Tur = "Diğer", BasvuruTarihi = b, Durum = DestekDurumu.Odendi, OdenenKurus = 1 }));
        s.DestekKaydet(new TarimDestek { Sezon = b.Year, Tur = "ÇKS mazot / gübre", BasvuruTarihi = b, BeklenenKurus = 5000_00, OdenenKurus = 6000_00, OdemeTarihi = b, Durum = DestekDurumu.Odendi });
        s.DestekKaydet(new TarimDestek { Sezon = b.Year, Tur = "Sertifikalı tohum", BasvuruTarihi = b, BeklenenKurus = 2000_00, OdenenKurus = 500_00, Durum = DestekDurumu.Onaylandi });
        var red = s.DestekKaydet(new TarimDestek { Sezon = b.Year, Tur = "Diğer", BasvuruTarihi = b, BeklenenKurus = 9000_00, OdenenKurus = 100_00, Durum = DestekDurumu.Reddedildi });
        Assert.Equal(0, red.OdenenKurus);
        // The rejected record is left out. Expected = 5000_00 + 2000_00 = 7000_00, and paid =
        // 6000_00 + 500_00 = 6500_00. The third figure, 1500_00, equals the approved record's
        // 2000_00 − 500_00; the overpaid record adds nothing to it.
        Assert.Equal((7000_00L, 6500_00L, 1500_00L), s.DestekOzeti(b.Year));
    }
}
