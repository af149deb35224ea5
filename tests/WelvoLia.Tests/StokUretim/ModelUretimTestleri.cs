/*
 * Tests model-based production orders. An assortment line is parsed into colour and size cells.
 * Cutting consumes material with a waste allowance, and cut pieces go out to a subcontractor and
 * come back. Finished pieces enter variant stock at the total cost divided by the pieces cut.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

/// <summary>model/emirler: model emri, kesimde malzeme tüketimi, fason, biten girişi ve maliyet özeti.</summary>
public class ModelUretimTestleri
{
    [Fact]
    public void AsortiSatiriBedenBasiSeriyleCarpilir()
    {
        // Each size's ratio is multiplied by the series: S 1 × 10 and M 2 × 10. A size with no
        // ratio counts as 1. A repeated size, or a line with no size part, is rejected.
        Assert.Equal([new EmirHucre("Siyah", "S", 10), new EmirHucre("Siyah", "M", 20)], ModelUretimServisi.SatirCoz("Siyah; S:1 M:2; 10"));
        Assert.Equal([new EmirHucre("Beyaz", "L", 7)], ModelUretimServisi.SatirCoz("Beyaz; L; 7"));
        Assert.Throws<IsKuraliHatasi>(() => ModelUretimServisi.SatirCoz("Siyah; S:1 S:2; 3"));
        Assert.Throws<IsKuraliHatasi>(() => ModelUretimServisi.SatirCoz("Siyah; 10"));
    }

    [Fact]
    public void KesimMalzemeTuketirFasonBedelEklerBitenKesilenBasiMaliyetleStogaGirer()
    {
        using var o = new Ortam();
        var s = new ModelUretimServisi(o.Db, o.O);
        var grup = new PerakendeServisi(o.Db, o.O).VaryantOlustur("Gömlek", "Giyim", ["Siyah"], ["S", "M"], "adet", 50_000);
        var kumas = o.Urun("Kumaş", "m");
        o.Giris(kumas, 100, 2_000);
        // The model code is stored in uppercase.
        var model = s.ModelKaydet(new UretimModel { Kod = "gm-1", Ad = "Gömlek", VaryantGrupId = grup.Id, Aktif = true },
            [new ModelMalzeme { UrunId = kumas.Id, AdetBasi = 1.5m, FireYuzde = 10 }]);
        Assert.Equal("GM-1", model.Kod);
        // A colour that is not in the variant group cannot be ordered.
        Assert.Throws<IsKuraliHatasi>(() => s.EmirAc(model.Id, [new EmirHucre("Kırmızı", "S", 5)]));
        var emir = s.EmirAc(model.Id, ModelUretimServisi.SatirCoz("Siyah; S:1 M:2; 10"));
        // 30 pieces × 1.5 m × 1.10 = 49.5 m.
        Assert.Equal(49.5m, Assert.Single(s.MalzemeIhtiyaci(emir.Id)).Gerekli);

        var h = s.Hucreler(emir.Id).ToDictionary(x => x.Beden, x => x.Id);
        // Cutting 11 S against 10 planned is refused, and nothing can go to the subcontractor
        // before cutting.
        Assert.Throws<IsKuraliHatasi>(() => s.Kesim(emir.Id, new Dictionary<int, int> { [h["S"]] = 11 }));
        Assert.Throws<IsKuraliHatasi>(() => s.FasonGonder(emir.Id, "Dikim", o.Cari("Fasoncu").Id, 1, 500));
        s.Kesim(emir.Id, new Dictionary<int, int> { [h["S"]] = 10, [h["M"]] = 10 });
        // 20 adet × 1,5 m × %110 = 33 m
        Assert.Equal(67, o.Stok(kumas));

        var fasoncu = o.Db.Cariler.Single(x => x.Ad == "Fasoncu").Id;
        // Only the 20 pieces cut can be sent. Finishing is blocked while pieces are still out.
        Assert.Throws<IsKuraliHatasi>(() => s.FasonGonder(emir.Id, "Dikim", fasoncu, 21, 500));
        var f = s.FasonGonder(emir.Id, "Dikim", fasoncu, 20, 500);
        Assert.Throws<IsKuraliHatasi>(() => s.Bitir(emir.Id, new Dictionary<int, (int, int)> { [h["S"]] = (1, 0) }));
        // 18 pieces come back and 2 are waste. The subcontract charge is booked as an Alis
        // document.
        s.FasonDonus(f.Id, 18, 2);
        Assert.Equal(BelgeTuru.Alis, o.Db.Belgeler.Single(x => x.Id == s.Fasonlar(emir.Id)[0].BelgeId).Tur);

        // 10 + 9 = 19 is more than the 18 returned; 9 + 9 fits.
        Assert.Throws<IsKuraliHatasi>(() => s.Bitir(emir.Id, new Dictionary<int, (int, int)> { [h["S"]] = (10, 0), [h["M"]] = (9, 0) }));
        s.Bitir(emir.Id, new Dictionary<int, (int, int)> { [h["S"]] = (9, 0), [h["M"]] = (9, 0) });
        var siyahS = o.Db.Urunler.Single(x => x.Ad == "Gömlek Siyah S");
        Assert.Equal(9, o.Stok(siyahS));
        // (33 m × 20 TL + 18 × 5 TL) ÷ 20 kesilen
        Assert.Equal(3_750, new StokServisi(o.Db, o.O).OrtalamaMaliyet(siyahS.Id));
        // Maliyet is 66_000 of fabric + 18 × 500 = 75_000.
        var oz = s.Ozet(emir.Id);
        Assert.Equal((30, 20, 18, 2, 0, 75_000L, (long?)3_750), (oz.Planlanan, oz.Kesilen, oz.Biten, oz.Fire, oz.FasondaAcik, oz.Maliyet, oz.AdetMaliyet));

        // Closing with a reason sets Bitti, and the default list leaves finished orders out.
        s.Kapat(emir.Id, "kalan kesilmeyecek");
        Assert.Equal(ModelEmirDurumu.Bitti, s.Emirler(true).Single().Durum);
        Assert.Empty(s.Emirler());
    }
}
