/*
 * Tests the unit-price analysis services. Each test builds the Beton analysis through
 * AnalizServisi.Kaydet, then checks computed totals, prices with an overridden rate, sub-analysis
 * nesting, rejection of cycles, rate updates from poz sources, copying and archiving, and transfer
 * into a keşif and its approximate cost. A and M create a new service on every access over the
 * same database, so all state between steps lives in the database. All amounts are kuruş.
 */
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Xunit;
using static WelvoLia.Tests.InsaatIhale.InsaatIhaleVeri;

namespace WelvoLia.Tests.InsaatIhale;

public sealed class AnalizTestleri : IDisposable
{
    private readonly Ortam e = new();
    public void Dispose() => e.Dispose();

    private AnalizServisi A => new(e.Db, e.O);
    private AnalizMerkezi M => new(e.Db, e.O);

    /// <summary>
    /// Tanim just repeats the poz number, because these tests only depend on row type, quantity and
    /// price.
    /// </summary>
    private static AnalizSatir Satir(AnalizSatirTuru tur, string poz, decimal miktar, long fiyat) =>
        new() { Tur = tur, PozNo = poz, Tanim = poz, Miktar = miktar, BirimFiyatKurus = fiyat };

    /// <summary>Satırları 1000 kuruş, %15 genel gider + kâr, analiz miktarı 4.</summary>
    private BirimFiyatAnaliz Beton() => A.Kaydet(
        new BirimFiyatAnaliz { Kod = "AN.1", Ad = "Beton dökümü", Birim = "m³", AnalizMiktari = 4, GenelGiderKarOrani = 15 },
        [Satir(AnalizSatirTuru.Malzeme, "R.1", 2, 300), Satir(AnalizSatirTuru.Iscilik, "R.9", 0.5m, 800)]);

    [Fact]
    public void AnalizBirimFiyatiGenelGiderVeMiktarlaHesaplanir()
    {
        var a = Beton();
        var h = A.Hesapla(a.Id);
        // (2 × 300 + 0.5 × 800) = 1000; the 15% rate adds 150; (1000 + 150) / 4 = 287.5, which
        // comes out as 288.
        Assert.Equal((1000L, 150L, 288L), (h.Toplam, h.GenelGiderKar, h.BirimFiyat));
        Assert.Equal((600L, 400L), (h.Turler[AnalizSatirTuru.Malzeme], h.Turler[AnalizSatirTuru.Iscilik]));
        // Passing 25 replaces the stored 15% rate: 1000 × 1.25 / 4 = 312.5, which gives 313.
        Assert.Equal(313, M.BirimFiyat(a.Id, 25));
        var dokum = M.Dokum(a.Id).Satirlar[0];
        // Columns 5 and 6 of the first breakdown row hold R.1's unit price 300 and its amount 2 ×
        // 300.
        Assert.Equal((300L, 600L), ((long)dokum[5]!, (long)dokum[6]!));

        var ust = A.Kaydet(new BirimFiyatAnaliz { Kod = "AN.2", Ad = "Döşeme", AnalizMiktari = 1 },
            [new AnalizSatir { Tur = AnalizSatirTuru.AltAnaliz, Miktar = 2, AltAnalizId = a.Id }]);
        // A sub-analysis row costs its quantity times the sub-analysis unit price: 2 × 288 = 576.
        // AN.2 adds no overhead rate on top.
        Assert.Equal(576, A.Hesapla(ust.Id).BirimFiyat);
    }

    [Fact]
    public void AnalizKendiniAltAnalizOlarakKullanamaz()
    {
        var a = Beton();
        var satirlar = A.SatirlarOf(a.Id);
        satirlar.Add(new AnalizSatir { Tur = AnalizSatirTuru.AltAnaliz, Miktar = 1, AltAnalizId = a.Id });
        // A row that points back at its own analysis is refused with a message containing
        // "döngüsel", and the stored rows stay at 2.
        Assert.Contains("döngüsel", Assert.Throws<IsKuraliHatasi>(() => A.Kaydet(a, satirlar)).Message);
        Assert.Equal(2, A.SatirlarOf(a.Id).Count);
        // A sub-analysis row with no AltAnalizId is also refused.
        Assert.Throws<IsKuraliHatasi>(() => A.Kaydet(a, [new AnalizSatir { Tur = AnalizSatirTuru.AltAnaliz, Miktar = 1 }]));
    }

    [Fact]
    public void AnalizRayicleriPozListesindenGuncellenir()
    {
        var p = new PozServisi(e.Db, e.O);
        int Kaynak(int yil, long fiyat)
        {
            int id = p.KaynakKaydet(new PozKaynak { Kurum = "ÇŞB", Ad = "Rayiçler", Yil = yil }).Id;
            p.OzelPozKaydet(new Poz { KaynakId = id, PozNo = "R.1", Birim = "Kg", BirimFiyatKurus = fiyat });
            return id;
        }
        // The two sources price R.1 at 250 and 350, and R.9 appears in neither.
        int eski = Kaynak(2025, 250), k = Kaynak(2026, 350);
        var a = Beton();
        // R.1 keeps its stored price of 300 but is flagged because the library price differs. R.9
        // has no library match and keeps its own 800.
        Assert.Equal(["Güncel fiyat farklı|600|300", "Kütüphanede yok|400|800"], M.SatirDurumlari(a.Id).Select(x => $"{x.Durum}|{x.Tutar}|{x.BirimFiyat}"));
        var y = M.YilKarsilastir(a.Id, eski, k);
        // 2025: 2 × 250 + 400 = 900, then 900 × 1.15 / 4 = 258.75 → 259. 2026: 2 × 350 + 400 =
        // 1100 → 316.25 → 316. The unmatched R.9 counts once on each side.
        Assert.Equal((900L, 1100L, 259L, 316L, 1, 1), (y.ToplamA, y.ToplamB, y.BirimA, y.BirimB, y.BulunamayanA, y.BulunamayanB));
        Assert.Equal("Güncelleme bekliyor", M.Liste().Single().DurumAd);

        // Updating from k changes only R.1 and reports R.9 as missing. The total becomes 1100, and
        // the analysis records k as its rate source.
        var (degisen, yok) = M.RayicleriGuncelle(a.Id, k);
        Assert.Equal((1, "R.9"), (degisen, Assert.Single(yok)));
        Assert.Equal(1100, A.Hesapla(a.Id).Toplam);
        Assert.Equal(k, M.Liste().Single().Bilgi!.RayicKaynakId);
        Assert.Equal("Güncel", M.Liste().Single().DurumAd);
    }

    [Fact]
    public void AnalizKopyalanirArsivlenirAltAnalizkenSilinmez()
    {
        var a = Beton();
        var kopya = M.Kopyala(a.Id);
        // The first copy takes the suffix -K and the next one -K2. Rows are copied along with the
        // analysis.
        Assert.Equal(("AN.1-K", 2), (kopya.Kod, A.SatirlarOf(kopya.Id).Count));
        Assert.Equal("AN.1-K2", M.Kopyala(a.Id).Kod);
        A.Kaydet(new BirimFiyatAnaliz { Kod = "AN.3", Ad = "Üst", AnalizMiktari = 1 },
            [new AnalizSatir { Tur = AnalizSatirTuru.AltAnaliz, Miktar = 1, AltAnalizId = a.Id }]);
        // Deleting AN.1 is refused while AN.3 uses it as a sub-analysis, but archiving it still
        // works and hides it from Liste(false).
        Assert.Throws<IsKuraliHatasi>(() => M.Sil(a.Id));
        M.Arsivle(a.Id, true);
        Assert.DoesNotContain(M.Liste(false), x => x.Analiz.Id == a.Id);
        M.Sil(kopya.Id);
        // AN.1 (archived), AN.1-K2 and AN.3 remain, and A.Liste still counts the archived one.
        Assert.Equal(3, A.Liste().Count);
    }

    [Fact]
    public void AnalizKesfeVeYaklasikMaliyeteTasinir()
    {
        var a = Beton();
        var (id, k) = Kesif(e, ("Y.1", 1_000, 10));
        // Added at a 25% rate, the keşif item gets the reference price 313 and takes the analysis
        // code as its poz number.
        var kalem = M.KesfeEkle(id, a.Id, 3, 25);
        Assert.Equal((313L, "AN.1"), (kalem.ReferansKurus ?? 0, kalem.PozNo));
        M.YaklasikMaliyeteUygula(id, k[0].Id, a.Id);
        var (satirlar, toplam, _) = new PozServisi(e.Db, e.O).YmSatirlari(id);
        // Y.1 takes the analysis price at the analysis's own 15% rate, 288 × 10, plus the new item
        // at 313 × 3.
        Assert.Equal(288 * 10 + 313 * 3, toplam);
        Assert.StartsWith("analiz AN.1", satirlar[0].Ym!.Kaynak);
        var (baska, _) = Kesif(e, ("Y.2", 1, 1));
        // An item id that belongs to another keşif is refused.
        Assert.Throws<IsKuraliHatasi>(() => M.YaklasikMaliyeteUygula(baska, k[0].Id, a.Id));
    }
}
