/*
 * Tests tender (ihale) handling. An administration's bill-of-quantities spreadsheet is uploaded,
 * previewed to locate the header, items and total row, imported as items, priced per scenario,
 * checked, and exported back into that workbook's price cells. Around this flow the tests cover
 * protection against re-import, item correction, copying scenarios with a bulk rate and undo,
 * reading sheets through TeklifCetveli, and helpers for amount rounding, number parsing, quantity
 * formulas, measurement (metraj) rows, price visibility by permission and filling the approximate
 * cost. Stored amounts are kuruş; prices in the sheets are TL.
 */
using ClosedXML.Excel;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Xunit;
using static WelvoLia.Tests.InsaatIhale.InsaatIhaleVeri;

namespace WelvoLia.Tests.InsaatIhale;

public sealed class IhaleTestleri : IDisposable
{
    private readonly Ortam e = new();
    public void Dispose() => e.Dispose();

    /// <summary>
    /// The header row as the administration lays it out: unit price in column 6 and amount in
    /// column 7.
    /// </summary>
    private static readonly object?[] Baslik = ["Sıra No", "Poz No", "İmalatın Cinsi", "Birimi", "Miktarı", "Teklif Edilen Birim Fiyat", "Tutarı"];

    /// <summary>İhale açılır, cetveli yüklenip aktarılır, fiyatlanır; sonuç idarenin cetvelinin fiyat hücrelerine yazılır.</summary>
    private (IhaleServisi S, int Id, int DosyaId, int Senaryo, List<IhaleKalem> Kalemler) CetvelliIhale()
    {
        var s = new IhaleServisi(e.Db, e.O);
        var ih = s.Kaydet(new Ihale { Ad = "Okul yapımı", Idare = "İl Özel İdaresi", VarsayilanKarOrani = 10 });
        // Row 1 is the header, row 2 a section title, rows 3–4 the items and row 5 the grand
        // total.
        var d = s.DosyaYukle(ih.Id, "cetvel.xlsx", Xlsx(Baslik,
            [null, null, "A - KAZI İŞLERİ"],
            [1, "15.100.1001", "Makineli kazı", "m3", 100],
            [2, "15.150.1003", "Beton", "m3", 20.5],
            [null, null, "Genel Toplam"]));
        var on = s.Onizle(d.Id);
        Assert.Equal((1, 2, 5), (on.BaslikSatiri, on.KalemSayisi, on.ToplamSatiri ?? 0));
        // IceAktar counts the two real items, but the section title still becomes item k[0] with
        // the Baslik status.
        Assert.Equal(2, s.IceAktar(d.Id, on.Sayfa, on.BaslikSatiri, on.Eslesme));
        return (s, ih.Id, d.Id, s.Senaryolar(ih.Id).Single(x => x.Asil).Id, s.Kalemler(ih.Id));
    }

    [Fact]
    public void IhaleCetveliAktarilirFiyatlanirVeDisaAktarilir()
    {
        var (s, id, _, sid, k) = CetvelliIhale();
        Assert.StartsWith("İH", s.Getir(id).No);
        Assert.Equal(KalemDurumu.Baslik, k[0].Durum);
        // A header item accepts no price.
        Assert.Throws<IsKuraliHatasi>(() => s.TeklifYaz(sid, k[0].Id, 1));

        s.TeklifYaz(sid, k[1].Id, 50_000);
        // Until k[2] has a price, Kontrol reports an error for it.
        Assert.Contains(s.Kontrol(sid), x => x.Seviye == "hata" && x.KalemId == k[2].Id);
        s.TeklifYaz(sid, k[2].Id, 200_000);
        s.MaliyetYaz(sid, k[2].Id, 250_000);
        var o = s.Ozet(sid);
        // 100 × 50 000 + 20.5 × 200 000 = 9 100 000.
        Assert.Equal((2, 0, 9_100_000L), (o.Fiyatli, o.EksikFiyat, o.TeklifToplam));
        Assert.DoesNotContain(s.Kontrol(sid), x => x.Seviye == "hata");
        // k[2], whose offer is below its 250 000 cost, gets an info-level entry rather than an
        // error.
        Assert.Contains(s.Kontrol(sid), x => x.Seviye == "bilgi" && x.KalemId == k[2].Id);

        var a = s.DisaAktar(sid);
        // Only the two item price cells are written, and comparing the result against the uploaded
        // sheet must show no differences.
        Assert.Equal(2, a.YazilanHucre);
        Assert.True(a.Karsilastirma.Sorunsuz, string.Join("; ", a.Karsilastirma.Farklar));
        using var wb = new XLWorkbook(new MemoryStream(a.Dosya));
        var ws = wb.Worksheet("Cetvel");
        // F3 = 500 TL, G3 = 100 × 500, F4 = 2 000 TL, G4 = 20.5 × 2 000 = 41 000.
        Assert.Equal((500d, 50_000d, 2_000d, 41_000d), (ws.Cell("F3").GetDouble(), ws.Cell("G3").GetDouble(), ws.Cell("F4").GetDouble(), ws.Cell("G4").GetDouble()));
        Assert.Equal(IhaleDurumu.TeklifHazir, s.Getir(id).Durum);
    }

    /// <summary>xlsx ClosedXML'le, xls NPOI ile okunup yazılır; tutar formülleri yerinde kalır.</summary>
    [Theory]
    [InlineData(".xlsx", 28_592_231L)]
    [InlineData(".xls", 28_582_231L)]
    public void OrnekCetvelFiyatlanipAyniBicimdeDisaAktarilir(string uzanti, long toplam)
    {
        var s = new IhaleServisi(e.Db, e.O);
        int id = s.Kaydet(new Ihale { Ad = "Örnek yol" }).Id;
        var d = s.DosyaYukle(id, "ornek" + uzanti, uzanti == ".xls" ? OrnekCetvel.Xls() : OrnekCetvel.Xlsx());
        var on = s.Onizle(d.Id);
        s.IceAktar(d.Id, on.Sayfa, on.BaslikSatiri, on.Eslesme);
        int sid = s.Senaryolar(id).Single().Id;
        foreach (var k in s.Kalemler(id).Where(x => x.Durum != KalemDurumu.Baslik))
            if (OrnekCetvel.OrnekFiyatlar[int.Parse(k.SiraNo) - 1] is { } f) s.TeklifYaz(sid, k.Id, Para.Kurus(f));
        Assert.Equal(toplam, s.Ozet(sid).TeklifToplam);

        var a = s.DisaAktar(sid);
        Assert.True(a.Karsilastirma.Sorunsuz, string.Join("; ", a.Karsilastirma.Farklar));
        using var kitap = ExcelKitap.Ac(a.Dosya, uzanti);
        var (sayfa, baslik, esl) = TeklifCetveli.Tani(kitap);
        var yeni = TeklifCetveli.Oku(sayfa!, baslik, esl).FiyatlanacakKalemler.ToList();
        // Reading the exported file again shows 85.50 written as the first price, with its amount
        // cell still holding a formula.
        Assert.Equal((85.50m, true), (yeni[0].MevcutFiyat ?? 0, yeni[0].TutarFormul));
    }

    [Fact]
    public void YenidenIceAktarmaOnaysizFiyatlariSilmez()
    {
        var (s, id, dosya, sid, k) = CetvelliIhale();
        s.TeklifYaz(sid, k[1].Id, 50_000);
        var d = s.Dosyalar(id).Single();
        Assert.True(d.IceAktarildi);
        // The preview is rebuilt from the stored sheet, header row and column mapping, and the
        // price column is 6.
        var on = s.Onizle(dosya, d.Sayfa, d.BaslikSatiri, SutunEslesme.JsondanOku(d.Eslesme));
        Assert.Equal((2, 6), (on.KalemSayisi, on.Eslesme[CetvelAlani.Fiyat]));
        // Re-import is refused while one item has a price, and that price survives the refusal.
        Assert.Contains("1 kaleme fiyat", Assert.Throws<IsKuraliHatasi>(() => s.IceAktar(dosya, on.Sayfa, on.BaslikSatiri, on.Eslesme)).Message);
        Assert.Equal(1, s.Ozet(sid).Fiyatli);
        // With yenidenOnay the import goes through and existing prices are cleared.
        s.IceAktar(dosya, on.Sayfa, on.BaslikSatiri, on.Eslesme, yenidenOnay: true);
        Assert.Equal(0, s.Ozet(sid).Fiyatli);
    }

    [Fact]
    public void KalemDuzeltmesiDurumuYenidenBelirler()
    {
        var (s, _, _, _, k) = CetvelliIhale();
        IhaleKalem Duzelt(IhaleKalem x, string birim, decimal miktar) =>
            s.KalemDuzelt(new IhaleKalem { Id = x.Id, PozNo = x.PozNo, Aciklama = x.Aciklama, Birim = birim, Miktar = miktar, Durum = x.Durum });
        // An empty unit makes the item Belirsiz, a zero quantity makes it Iptal, and a unit with a
        // positive quantity gives Tamam with no warning.
        Assert.Equal(KalemDurumu.Belirsiz, Duzelt(k[1], "", 100).Durum);
        Assert.Equal(KalemDurumu.Iptal, Duzelt(k[1], "m3", 0).Durum);
        var t = Duzelt(k[1], "m3", 90);
        Assert.Equal((KalemDurumu.Tamam, ""), (t.Durum, t.Uyari));
        // A header stays Baslik even with an empty unit and zero quantity, and a negative quantity
        // is refused.
        Assert.Equal(KalemDurumu.Baslik, Duzelt(k[0], "", 0).Durum);
        Assert.Throws<IsKuraliHatasi>(() => Duzelt(k[2], "m3", -1));
    }

    [Fact]
    public void SenaryoKopyalanirTopluOranGeriAlinir()
    {
        var (s, id, _, sid, k) = CetvelliIhale();
        s.TeklifYaz(sid, k[1].Id, 50_000);
        s.TeklifYaz(sid, k[2].Id, 200_000);
        // The new scenario copies the source scenario's prices.
        var b = s.SenaryoEkle(id, "İndirimli", sid);
        Assert.Equal(9_100_000, s.Ozet(b.Id).TeklifToplam);
        // Of the three ids the header is skipped, so 2 items change: 9 100 000 × 0.9 = 8 190 000.
        // The source scenario keeps its own total.
        Assert.Equal(2, s.TopluOran(b.Id, [k[0].Id, k[1].Id, k[2].Id], -10, IhaleServisi.OranTabani.Teklif));
        Assert.Equal(8_190_000, s.Ozet(b.Id).TeklifToplam);
        Assert.Equal(9_100_000, s.Ozet(sid).TeklifToplam);
        s.GeriAl(s.Islemler(b.Id).Single().Id);
        Assert.Equal(9_100_000, s.Ozet(b.Id).TeklifToplam);
        // Undo restores the total, and the same operation cannot be undone twice.
        Assert.Throws<IsKuraliHatasi>(() => s.GeriAl(s.Islemler(b.Id).Single().Id));
    }

    [Fact]
    public void TeklifCetveliBaslikBulurVeSatirlariSiniflandirir()
    {
        // Row 1 is a title, row 2 the header and row 3 column numbers. Items follow, with Ara
        // Toplam at row 8, Fayans at row 9 with a formula as its price, Genel Toplam at row 10 and
        // one item after that.
        var x = Xlsx(["İDARE: Örnek Belediyesi"],
            ["Sıra No", "Poz No", "İş Kaleminin Adı", "Ölçü Birimi", "Miktarı", "Birim Fiyatı", "Tutarı"],
            [1, 2, 3, 4, 5, 6, 7],
            [1, "Y.16.050/01", "Beton", "m3", 10],
            [2, "Y.23.176", "Demir", "kuzu", 5],
            [3, "Y.27.501", "Boya", "m2"],
            [4, "", "Sıva", "", 3],
            [null, null, "Ara Toplam"],
            [5, "Y.25.003", "Fayans", "m2", 8, "=2*3"],
            [null, null, "Genel Toplam"],
            [6, "Y.99.001", "Sonrası", "m2", 1]);
        using var kitap = ExcelKitap.Ac(x, ".xlsx");
        var (sayfa, baslik, esl) = TeklifCetveli.Tani(kitap);
        Assert.Equal((2, 2, 3, 6), (baslik, esl[CetvelAlani.PozNo], esl[CetvelAlani.Aciklama], esl[CetvelAlani.Fiyat]));
        var on = TeklifCetveli.Oku(sayfa!, baslik, esl);
        // Beton is complete; the unit "kuzu" is not recognised, so Demir is Belirsiz; Boya has no
        // quantity; Sıva has an empty unit; Fayans is Belirsiz because of its formula price.
        // Fayans, below Ara Toplam, is still read, but Sonrası, below Genel Toplam, is not.
        Assert.Equal([KalemDurumu.Tamam, KalemDurumu.Belirsiz, KalemDurumu.EksikMiktar, KalemDurumu.EksikBirim, KalemDurumu.Belirsiz],
            on.Kalemler.Select(k => k.Durum));
        // ToplamSatiri reports 8, which is the Ara Toplam row.
        Assert.Equal(("F4", "G4", 8), (on.Kalemler[0].FiyatHucre, on.Kalemler[0].TutarHucre, on.ToplamSatiri ?? 0));
        Assert.Contains("formül", on.Kalemler[4].Uyari);
        // xlsx bytes cannot be opened as .xls.
        Assert.Throws<IsKuraliHatasi>(() => ExcelKitap.Ac(x, ".xls"));
    }

    [Fact]
    public void KalemTutariYukariYuvarlanir()
    {
        // Halves round away from zero: 2.5 → 3 and −2.5 → −3, while 33.3 → 33. Oranla adds the
        // percentage: 1 000 + 5% = 1 050.
        Assert.Equal((3L, -3L, 33L), (IhaleHesap.Tutar(2.5m, 1), IhaleHesap.Tutar(-2.5m, 1), IhaleHesap.Tutar(0.333m, 100)));
        Assert.Equal(1_050L, IhaleHesap.Oranla(1_000, 5));
    }

    /// <summary>
    /// When both separators appear, the later one is the decimal mark; repeated dots are thousands
    /// separators; a lone comma is decimal; trailing text gives null.
    /// </summary>
    [Theory]
    [InlineData("9.100,33", 9100.33)]
    [InlineData("9,100.33", 9100.33)]
    [InlineData("1.234.567", 1234567d)]
    [InlineData("1,5", 1.5)]
    [InlineData("12 TL", null)]
    public void SayiOkuTurkceVeIngilizceAyiricilariAyirir(string metin, double? beklenen) =>
        Assert.Equal((decimal?)beklenen, ExcelKitap.SayiOku(metin));

    /// <summary>
    /// Multiplication binds before addition, "x" means multiply, a comma is a decimal mark,
    /// subtraction runs left to right, and a leading minus is allowed.
    /// </summary>
    [Theory]
    [InlineData("2*(3+4)", 14)]
    [InlineData("2+3*4", 14)]
    [InlineData("2 x 3,5", 7)]
    [InlineData("10-2-3", 5)]
    [InlineData("-2*3", -6)]
    public void MetrajFormuluHesaplanir(string formul, double beklenen) =>
        Assert.Equal((decimal)beklenen, Ifade.Hesapla(formul));

    /// <summary>
    /// Division by zero, unbalanced parentheses and letters are all refused.
    /// </summary>
    [Theory]
    [InlineData("1/0")]
    [InlineData("(2+3")]
    [InlineData("2)")]
    [InlineData("2+a")]
    public void HataliMetrajFormuluReddedilir(string formul) =>
        Assert.Throws<IsKuraliHatasi>(() => Ifade.Hesapla(formul));

    [Fact]
    public void MetrajSatiriTuruneGoreHesaplanirDusulenEksiOlur()
    {
        // Adet 0 counts as 1 here: 2 × 3 = 6.
        Assert.Equal(6m, MetrajServisi.Hesapla(new MetrajSatir { Tur = MetrajTuru.Alan, Adet = 0, En = 2, Boy = 3 }));
        // 2 × 2 × 3 × 2 = 24, made negative because the row is deducted. The −3 boy does not turn
        // it positive.
        Assert.Equal(-24m, MetrajServisi.Hesapla(new MetrajSatir { Tur = MetrajTuru.Hacim, Adet = 2, En = 2, Boy = -3, Yukseklik = 2, Dusulen = true }));
        // The result is rounded to three decimals: 1.0005 → 1.001.
        Assert.Equal(1.001m, MetrajServisi.Hesapla(new MetrajSatir { Tur = MetrajTuru.Uzunluk, Boy = 1.0005m }));
    }

    [Fact]
    public void MetrajFarkiKalemMiktarinaAktarilir()
    {
        var (id, k) = Kesif(e, ("M.1", 1_000, 10), ("M.2", 2_000, 5));
        var m = new MetrajServisi(e.Db, e.O);
        Assert.Equal(14m, m.Kaydet(new MetrajSatir { IhaleId = id, KalemId = k[0].Id, Tur = MetrajTuru.Formul, Formul = "2*(3+4)", Mahal = "Z01" }).Sonuc);
        // A deducted 2 × 3 area counts as −6 against k[0].
        m.Kaydet(new MetrajSatir { IhaleId = id, KalemId = k[0].Id, Tur = MetrajTuru.Alan, En = 2, Boy = 3, Dusulen = true, Mahal = "Kapı" });
        // A row with no item shows up in Liste but not in Farklar.
        m.Kaydet(new MetrajSatir { IhaleId = id, Tur = MetrajTuru.Adet, Adet = 4 });
        var (baska, bk) = Kesif(e, ("M.3", 1, 1));
        // An item from another tender is refused.
        Assert.Throws<IsKuraliHatasi>(() => m.Kaydet(new MetrajSatir { IhaleId = id, KalemId = bk[0].Id, Tur = MetrajTuru.Adet }));

        var f = Assert.Single(m.Farklar(id));
        // k[0]: 14 − 6 = 8 against a quantity of 10, a difference of −2. k[1] has no rows, so it
        // shows no difference.
        Assert.Equal((k[0].Id, 8m, -2m), (f.Kalem.Id, f.Metraj, f.Fark));
        // Only k[0] is updated, to 8.
        Assert.Equal(1, m.MiktarlariGuncelle(id, [k[0].Id, k[1].Id]));
        Assert.Equal(8m, new IhaleServisi(e.Db, e.O).Kalemler(id)[0].Miktar);
        Assert.Equal(3, m.Liste(id).Count);
    }

    [Fact]
    public void FiyatIzniOlmayanKalemlerdeReferansFiyatiGormez()
    {
        var (id, _) = Kesif(e, ("R.1", 1_000, 10));
        Assert.Equal(1_000L, new IhaleServisi(e.Db, e.O).Kalemler(id).Single().ReferansKurus);
        // A user with only "ihale.gor" permission gets a null ReferansKurus.
        Assert.Null(new IhaleServisi(e.Db, e.BaskaKullanici("Metrajcı", "ihale.gor")).Kalemler(id).Single().ReferansKurus);
    }

    [Fact]
    public void YaklasikMaliyetPozlaDolarElleGirileniKorur()
    {
        var (id, k) = Kesif(e, ("Y.1", 1_000, 10), ("Y.2", 2_000, 5));
        var p = new PozServisi(e.Db, e.O);
        var kaynak = p.OzelKaynak();
        // k[0] gets a manual price of 999.
        p.YaklasikMaliyetYaz(id, k[0].Id, 999);
        // Saving with each item's ReferansPozId rewrites those same pozes at 3 000.
        foreach (var x in k)
            p.OzelPozKaydet(new Poz { Id = x.ReferansPozId!.Value, KaynakId = kaynak.Id, PozNo = x.PozNo, Tanim = x.Aciklama, Birim = x.Birim, BirimFiyatKurus = 3_000 });
        // Filling touches only k[1], and the manual price on k[0] is kept.
        Assert.Equal(1, p.YaklasikMaliyetDoldur(id, kaynak.Id));
        var (satirlar, toplam, bos) = p.YmSatirlari(id);
        Assert.Equal("elle", satirlar[0].Ym!.Kaynak);
        // 999 × 10 + 3 000 × 5 = 24 990, with no rows left empty.
        Assert.Equal((9_990L + 15_000L, 0), (toplam, bos));
        Assert.EndsWith("/ Y.2", satirlar[1].Ym!.Kaynak);
    }
}
