/*
 * Tests poz (unit price item) lists: importing xlsx, pdf and csv files with validation and
 * guessing of the source, comparing two years' sources by normalised poz number, adding pozes to a
 * keşif, saving lists from a central catalogue only with distribution permission, and detecting
 * new catalogue publications. PozServisi is created per test over the database, while
 * PozDosyaOkuyucu reads files without storing anything.
 */
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using static WelvoLia.Tests.InsaatIhale.InsaatIhaleVeri;

namespace WelvoLia.Tests.InsaatIhale;

public sealed class PozTestleri : IDisposable
{
    private readonly Ortam e = new();
    public void Dispose() => e.Dispose();

    /// <summary>
    /// Prepends a ministry title row carrying a year and a standard header row.
    /// </summary>
    private static byte[] Liste(params object?[][] satirlar) =>
        Xlsx([["ÇEVRE VE ŞEHİRCİLİK BAKANLIĞI 2026 YILI BİRİM FİYATLARI"], ["Poz No", "Tanımı", "Birimi", "Birim Fiyatı (TL)"], .. satirlar]);

    [Fact]
    public void PozListesiXlsxtenDenetlenerekIceAktarilir()
    {
        var p = new PozServisi(e.Db, e.O);
        var o = p.Onizle(Liste(
            ["15.100.1001", "Makine ile kazı", "m3", 123.45],
            ["15.100.1002", "El ile kazı", "m3", 300],
            ["15.100.1001", "Makine ile kazı", "m3", 130],
            ["15.100.1003", "Dolgu", "m3"],
            ["15.100.1004", "Taş", "kuzu", 10]), "cevre-2026.xlsx");
        // The institution and year are guessed from the title. The repeated 15.100.1001 and the
        // priceless Dolgu are left out, while Taş, with its unknown unit, is still taken.
        Assert.Equal(("ÇŞB — Yüksek Fen Kurulu", (int?)2026, 3, 2), (o.Tahmin.Kurum, o.Tahmin.Yil, o.Alinacak, o.Alinmayan));
        // m3 becomes m³, and 123.45 TL becomes 12 345 kuruş.
        Assert.Equal(("m³", (long?)12_345), (o.Satirlar[0].Birim, o.Satirlar[0].Fiyat));

        var hedef = new PozKaynak { Kurum = o.Tahmin.Kurum, Ad = "İnşaat birim fiyatları", Yil = 2026 };
        var a = p.IceAktar(o, hedef);
        Assert.Equal((3, 0, 2), (a.Eklenen, a.Guncellenen, a.Atlanan));
        Assert.Equal(3, Assert.Single(p.IceAktarimlar()).Eklenen);
        // The unknown unit is kept as an audit note on the imported poz.
        Assert.Contains("Tanınmayan birim", p.DenetimNotlari()[(a.Kaynak!.Id, "15.100.1004")]);

        var ikinci = Liste(["15.100.1001", "Makine ile kazı", "m3", 123.45], ["15.100.1002", "El ile kazı", "m3", 310], ["15.100.1005", "Blokaj", "m3", 50]);
        var b = p.IceAktar(p.Onizle(ikinci, "cevre-2026-2.xlsx"), hedef);
        // In the same target, 15.100.1001 matches its first-occurrence price of 123.45 and is not
        // updated, 1002 moves to 310 and 1005 is added. No new source is created.
        Assert.Equal((1, 1), (b.Eklenen, b.Guncellenen));
        Assert.Equal(a.Kaynak.Id, Assert.Single(p.Kaynaklar()).Id);
        Assert.Equal(31_000, p.Ara("15.100.1002").Single().Poz.BirimFiyatKurus);
        // Previewing the same file again gives an info-level warning that it was seen before.
        var tekrar = p.Onizle(ikinci, "cevre-2026-2.xlsx").Uyarilar[0];
        Assert.Equal(PozUyariSeviyesi.Bilgi, tekrar.Seviye);
        Assert.Contains("daha önce", tekrar.Metin);
    }

    /// <summary>PDF satırı poz numarasıyla başlar; tanım alt satıra taşabilir, birim ve fiyat satır sonundadır.</summary>
    [Fact]
    public void PozListesiPdftenOkunur()
    {
        var b = new PdfDocumentBuilder();
        var sayfa = b.AddPage(PageSize.A4);
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        string[] satirlar = ["2026 YILI BIRIM FIYAT LISTESI", "15.100.1001 Makine ile kazi m3 123,45", "15.100.1002 Elle kazi yapilmasi,",
            "sert zeminde m3 1.234,56", "15.100.1003 Dolgu", "15.100.1004 Blokaj Ton 50,00"];
        // Lines run top-down, 20 points apart, starting at y = 780.
        for (int i = 0; i < satirlar.Length; i++) sayfa.AddText(satirlar[i], 10, new PdfPoint(40, 780 - i * 20), font);
        var o = PozDosyaOkuyucu.Oku(b.Build(), "liste.pdf");
        // The title line is skipped. Dolgu has no unit or price, so it is read but not taken.
        Assert.Equal(("pdf", 1, 3, 1), (o.Bicim, o.SayfaSayisi, o.Alinacak, o.Alinmayan));
        Assert.Equal(["15.100.1001|m³|12345", "15.100.1002|m³|123456", "15.100.1003||", "15.100.1004|Ton|5000"],
            o.Satirlar.Select(x => $"{x.PozNo}|{x.Birim}|{x.Fiyat}"));
        // The continuation line is joined to the description, which stops before the unit.
        Assert.Equal("Elle kazi yapilmasi, sert zeminde", o.Satirlar[1].Tanim);
    }

    /// <summary>CSV hücresi yalnız metin taşır; fiyat Türkçe yazımından okunur.</summary>
    [Fact]
    public void PozListesiCsvdenOkunur()
    {
        // A .txt name with semicolon separators is read as csv, and 1.234,56 → 123 456 kuruş.
        var o = PozDosyaOkuyucu.Oku(System.Text.Encoding.UTF8.GetBytes("Poz No;Tanımı;Birimi;Birim Fiyatı\n15.100.1001;Kazı;m3;1.234,56\n"), "liste.txt");
        Assert.Equal(("csv", "m³", (long?)123_456, 1), (o.Bicim, o.Satirlar[0].Birim, o.Satirlar[0].Fiyat, o.Alinacak));
        // A sheet with no poz number or price columns is refused.
        Assert.Throws<IsKuraliHatasi>(() => PozDosyaOkuyucu.Oku(Xlsx(["Kod", "Ad"], ["1", "x"]), "x.xlsx"));
    }

    [Fact]
    public void KarsilastirmaPozNoYazimFarkiniAyniPozSayar()
    {
        var p = new PozServisi(e.Db, e.O);
        // Spaces and dots are dropped and letters are upper-cased.
        Assert.Equal("11422PR", PozServisi.PozNorm(" 11 422 pr."));
        int Kaynak(int yil, params (string No, long Fiyat)[] pozlar)
        {
            var k = p.KaynakKaydet(new PozKaynak { Kurum = "Karayolları", Ad = "Birim fiyatlar", Yil = yil });
            foreach (var (no, f) in pozlar) p.OzelPozKaydet(new Poz { KaynakId = k.Id, PozNo = no, Tanim = "İş", Birim = "m", BirimFiyatKurus = f });
            return k.Id;
        }
        int eski = Kaynak(2025, ("11 422 Pr", 100), ("X.1", 200), ("Z.1", 50));
        int yeni = Kaynak(2026, ("11422 PR.", 110), ("Y.1", 300), ("Z.1", 50));
        var k = p.Karsilastir(eski, yeni);
        // "11 422 Pr" and "11422 PR." match, and 100 → 110 is a 10% change.
        Assert.Equal(10m, Assert.Single(k.Degisen).OranYuzde);
        Assert.Equal(("Y.1", "X.1", 1), (Assert.Single(k.Eklenen).PozNo, Assert.Single(k.Kaldirilan).PozNo, k.Ayni));
        // Using the same source on both sides is refused.
        Assert.Throws<IsKuraliHatasi>(() => p.Karsilastir(eski, eski));
    }

    [Fact]
    public void KesifeAyniPozIkiKezEklenirseMiktarToplanir()
    {
        var (id, k) = Kesif(e, ("K.1", 1_000, 10));
        var ks = new KesifServisi(e.Db, e.O);
        // Adding the same poz again merges it: 10 + 5 = 15, still one item with a reference price
        // of 1 000.
        Assert.Equal(1, ks.PozlariEkle(id, [(k[0].ReferansPozId!.Value, 5)]));
        var kalem = Assert.Single(new IhaleServisi(e.Db, e.O).Kalemler(id));
        Assert.Equal((15m, 1_000L), (kalem.Miktar, kalem.ReferansKurus ?? 0));
        // A negative quantity is refused.
        Assert.Throws<IsKuraliHatasi>(() => ks.PozlariEkle(id, [(k[0].ReferansPozId!.Value, -1)]));

        // Fiyat izni olmayan kullanıcı pozu ekler ama yaklaşık maliyete fiyat yazılmaz.
        var p = new PozServisi(e.Db, e.O);
        int poz = p.OzelPozKaydet(new Poz { KaynakId = p.OzelKaynak().Id, PozNo = "K.2", Birim = "m", BirimFiyatKurus = 500 }).Id;
        // A user with only view and write permissions adds the poz, but its approximate-cost row
        // gets no price and is counted as empty.
        new KesifServisi(e.Db, e.BaskaKullanici("Metrajcı", "ihale.gor", "ihale.yaz")).PozlariEkle(id, [(poz, 2)]);
        var (satirlar, _, bos) = p.YmSatirlari(id);
        Assert.Equal((2, 1), (satirlar.Count, bos));
    }

    [Fact]
    public void MerkezListesiYalnizDagitimIzniyleKaydedilir()
    {
        var p = new PozServisi(e.Db, e.O);
        MerkezPozListe L(string lisans, long fiyat) => new()
        {
            Kurum = "DSİ", Ad = "Birim fiyatlar", Yil = 2026, Lisans = lisans,
            Kalemler = [new() { PozNo = "D.1", Birim = "m", Fiyat = fiyat }, new() { PozNo = "D.2", Fiyat = 10 }, new() { PozNo = " ", Fiyat = 5 }, new() { PozNo = "D.3", Fiyat = -1 }]
        };
        // The licence "belirsiz" is refused.
        Assert.Throws<IsKuraliHatasi>(() => p.MerkezdenKaydet(L("belirsiz", 100), ""));
        var (k, ekle, guncel) = p.MerkezdenKaydet(L("izin_verildi", 100), "https://dsi.gov.tr");
        // The blank poz number and the negative price are skipped, so only D.1 and D.2 are added.
        Assert.Equal((2, 0, KaynakLisans.Izinli), (ekle, guncel, k.Lisans));
        var (k2, ekle2, guncel2) = p.MerkezdenKaydet(L("izin_verildi", 120), "https://dsi.gov.tr");
        // Saving again reuses the same source. Only D.1's price changed, giving one update and no
        // additions.
        Assert.Equal((k.Id, 0, 1), (k2.Id, ekle2, guncel2));
    }

    [Fact]
    public void YeniYayinlarIlkTaramadaBosSonraYalnizYeniyiDoner()
    {
        var p = new PozServisi(e.Db, e.O);
        MerkezPozKatalog Katalog(params int[] idler) => new() { Yayinlar = idler.Select(i => new MerkezPozYayin { Id = i, Kurum = "ÇŞB", Baslik = "Liste " + i }).ToList() };
        // The first scan returns nothing and only records ids 1 and 2 in the setting
        // poz_yayin_gorulen.
        Assert.Empty(p.YeniYayinlar(Katalog(1, 2)));
        Assert.Equal("1,2", e.Db.AyarAl("poz_yayin_gorulen", ""));
        // Later scans return only unseen ids and raise a notification keyed poz_yayin:3.
        Assert.Equal(3, Assert.Single(p.YeniYayinlar(Katalog(1, 2, 3))).Id);
        Assert.Empty(p.YeniYayinlar(Katalog(1, 2, 3)));
        Assert.Contains(e.Db.Bildirimler, b => b.Anahtar == "poz_yayin:3");
    }
}
