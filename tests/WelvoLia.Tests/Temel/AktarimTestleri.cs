/*
 * Round-trips data through the import wizard and the exporters. Imports follow Sablon, then
 * Onizle, then Uygula with confirmation, then GeriAl. Exports are read back with ClosedXML,
 * OpenXML and PdfPig, and CSV is split by hand to check amounts, totals, encoding, audit records
 * and permission checks.
 */
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Temel;

/// <summary>Excel/CSV'den içe aktarma sihirbazı ve listelerin / belgelerin dışa aktarılması.</summary>
public class AktarimTestleri
{
    [Fact]
    public void SablonDoldurulupOnizlenirUygulanirGeriAlinir()
    {
        using var o = new Ortam();
        var s = new IceAktarimServisi(o.Db, o.O);
        new MuhasebeServisi(o.Db, o.O).CariKaydet(new Cari { Ad = "Eski Müşteri" });
        using var wb = new XLWorkbook(new MemoryStream(s.Sablon(AktarimTuru.Cari)));
        var ws = wb.Worksheet(1);
        Assert.Equal("Ad / unvan", ws.Cell(1, 1).GetString());
        // Of the four rows, the first and last are added, the existing name is skipped, and the
        // second is reported as an error. Applying without the confirm flag is refused and changes
        // nothing.
        string[][] satirlar = [["Ak Yapı", "Tedarikçi", "1234567890"], ["Bora Ltd.", "Bayi", ""], ["Eski Müşteri", "", ""], ["Cem Tic.", "", ""]];
        for (var r = 0; r < satirlar.Length; r++)
            for (var c = 0; c < 3; c++) ws.Cell(r + 2, c + 1).Value = satirlar[r][c];
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        var veri = ms.ToArray();

        var on = s.Onizle(AktarimTuru.Cari, veri, "cariler.xlsx");
        Assert.Equal((2, 1, 1), (on.Gecerli, on.Hatali, on.Mevcut));
        Assert.Equal(["Eklenecek", "Hatalı", "Var — atlanacak", "Eklenecek"], on.Satirlar.Select(x => x.Sonuc));
        Assert.Equal(2, IceAktarimServisi.HataRaporu(on).Satirlar.Count);
        Assert.Throws<IsKuraliHatasi>(() => s.Uygula(AktarimTuru.Cari, veri, "cariler.xlsx", on.Eslesme, false));
        Assert.Equal(1, o.Db.Cariler.Count());

        var k = s.Uygula(AktarimTuru.Cari, veri, "cariler.xlsx", on.Eslesme, true);
        Assert.Equal(2, k.Eklenen);
        Assert.Equal(CariTuru.Tedarikci, o.Db.Cariler.Single(x => x.Ad == "Ak Yapı").Tur);
        // Undoing deletes the account with no activity but only deactivates the one that now has a
        // sale, hence (1, 1). A second undo is refused.
        o.Satis("Cem Tic.", 10_000);
        Assert.Equal((1, 1), s.GeriAl(k.Id));
        Assert.Equal(["Cem Tic.", "Eski Müşteri"], o.Db.Cariler.OrderBy(x => x.Ad).Select(x => x.Ad));
        Assert.False(o.Db.Cariler.Single(x => x.Ad == "Cem Tic.").Aktif);
        Assert.Throws<IsKuraliHatasi>(() => s.GeriAl(k.Id));
    }

    [Fact]
    public void CsvTahsilatGecmisiToplamlaSinanirGeriAlinincaIptalEdilir()
    {
        using var o = new Ortam();
        var m = new MuhasebeServisi(o.Db, o.O);
        var a = m.CariKaydet(new Cari { Ad = "Ak Yapı" });
        m.CariKaydet(new Cari { Ad = "Bora Ltd." });
        // The file uses semicolons and amounts with dot thousands and comma decimals. Preview
        // accepts two of the four rows, as its totals text shows.
        var csv = Encoding.UTF8.GetBytes("Tarih;Cari adı;İşlem;Tutar (TL);Belge no\r\n"
            + "01.06.2026;Ak Yapı;Tahsilat;1.250,50;M-1\r\n"
            + "02.06.2026;Bora Ltd.;Ödeme;300;M-2\r\n"
            + "03.06.2026;Ak Yapı;Tahsilat;1.250;M-3\r\n"
            + "20.06.2026;Ak Yapı;Tahsilat;10;M-4\r\n");
        var s = new IceAktarimServisi(o.Db, o.O);
        var on = s.Onizle(AktarimTuru.CariHareket, csv, "gecmis.csv");
        Assert.Equal((2, 2), (on.Gecerli, on.Hatali));
        Assert.Equal("Tahsilat toplamı: 1.250,50 ₺ · ödeme toplamı: 300,00 ₺", on.Toplam);

        // Importing the 1.250,50 collection lowers the balance by 125 050 kuruş.
        var k = s.Uygula(AktarimTuru.CariHareket, csv, "gecmis.csv", on.Eslesme, true);
        Assert.Equal(2, o.Db.Hareketler.Count());
        Assert.Equal(-125_050, m.CariBakiye(a.Id));
        Assert.Contains(o.Db.IslemKayitlari, x => x.Islem == "iceaktarim.gecis" && x.Aciklama.Contains("kaydedilen Tahsilat toplamı: 1.250,50 ₺"));
        // Aynı dosya ikinci kez: satırlar zaten var, yeni kayıt yok.
        Assert.Equal(2, s.Onizle(AktarimTuru.CariHareket, csv, "gecmis.csv").Mevcut);

        // Undo marks both movements cancelled instead of deleting them, so the balance returns to
        // 0.
        Assert.Equal((2, 0), s.GeriAl(k.Id));
        Assert.All(o.Db.Hareketler, x => Assert.True(x.Iptal));
        Assert.Equal(0, m.CariBakiye(a.Id));
    }

    /// <summary>
    /// Para amounts are held in kuruş: 125 050 and 2 000 export as 1 250,50 and 20,00, and the
    /// total as 127 050, i.e. 1 270,50.
    /// </summary>
    static RaporTablo Liste() => new()
    {
        Baslik = "Cari listesi", Firma = "Örnek Firma",
        Sutunlar = [new("Ad"), new("Tarih", SutunTuru.Tarih), new("Bakiye", SutunTuru.Para, 1, true)],
        Satirlar = [["Ayşe Çelik", new DateOnly(2026, 6, 1), 125_050L], ["Şükrü Öz", new DateOnly(2026, 6, 2), 2_000L]],
    };

    [Fact]
    public void ListeHerBicimdeDisaAktarilirVeGeriOkunur()
    {
        using var o = new Ortam();
        var c = new CiktiServisi(o.Db, o.O);
        byte[] Uret(CiktiBicimi b) => c.Uret(CiktiModeli.Rapor(Liste()), b, CiktiBicimleri.KapsamAd(DisaKapsam.Gorunen));

        // The sheet takes the report title as its name. The total row sits two rows below the
        // first data row, after the second row.
        using (var wb = new XLWorkbook(new MemoryStream(Uret(CiktiBicimi.Xlsx))))
        {
            var ws = wb.Worksheet(1);
            Assert.Equal("Cari listesi", ws.Name);
            var satir = ws.Column(1).CellsUsed().First(x => x.GetString() == "Ayşe Çelik").Address.RowNumber;
            Assert.Equal(1250.5, ws.Cell(satir, 3).GetDouble());
            Assert.Equal(new DateTime(2026, 6, 1), ws.Cell(satir, 2).GetDateTime());
            Assert.Equal(("TOPLAM", 1270.5), (ws.Cell(satir + 2, 1).GetString(), ws.Cell(satir + 2, 3).GetDouble()));
        }

        using (var d = WordprocessingDocument.Open(new MemoryStream(Uret(CiktiBicimi.Docx)), false))
        {
            var metin = d.MainDocumentPart!.Document.Body!.InnerText;
            Assert.Contains("Örnek Firma", metin);
            Assert.Contains("Şükrü Öz02.06.202620,00 ₺", metin);
            Assert.Contains("TOPLAM", metin);
        }

        using (var p = PdfDocument.Open(Uret(CiktiBicimi.Pdf)))
        {
            var metin = string.Join(" ", p.GetPages().SelectMany(x => x.GetWords()).Select(w => w.Text));
            Assert.Contains("Çelik", metin);
            Assert.Contains("1.250,50", metin);
            Assert.Contains("1/", metin.Replace(" ", ""));
        }

        // The CSV begins with a UTF-8 byte order mark, uses semicolons and CRLF, and its final
        // CRLF leaves an empty last piece. Each of the four exports wrote one audit entry naming
        // the visible-rows scope.
        var csv = Uret(CiktiBicimi.Csv);
        Assert.Equal(Encoding.UTF8.GetPreamble(), csv[..3]);
        Assert.Equal(["Ad;Tarih;Bakiye", "Ayşe Çelik;01.06.2026;1.250,50", "Şükrü Öz;02.06.2026;20,00", "TOPLAM;;1.270,50", ""],
            Encoding.UTF8.GetString(csv[3..]).Split("\r\n"));
        Assert.Equal(4, o.Db.IslemKayitlari.Count(x => x.Islem == "disa.aktar" && x.Aciklama.Contains("Filtrelenmiş sonuçlar")));

        // A user with only muhasebe.gor cannot export.
        using var y = new Ortam(yetkiler: ["muhasebe.gor"]);
        Assert.Throws<YetkiHatasi>(() => new CiktiServisi(y.Db, y.O).Uret(CiktiModeli.Rapor(Liste()), CiktiBicimi.Csv));
    }

    [Fact]
    public void SatisBelgesiFirmaKimligiVeToplamlarlaYazilir()
    {
        using var o = new Ortam();
        new AyarServisi(o.Db, o.O).FirmaBilgisiYaz(new FirmaBilgi { Ad = "Örnek", Unvan = "Örnek Yapı A.Ş.", VergiNo = "1234567890" });
        var b = o.Satis("Ayşe Çelik", 100_000);
        var c = new CiktiServisi(o.Db, o.O);
        // The PDF carries the company name, title and tax number, plus the document number,
        // customer and grand total.
        var pdf = c.Uret(c.SatisBelgesi(b.Id), CiktiBicimi.Pdf);
        using (var p = PdfDocument.Open(pdf))
        {
            var metin = string.Join(" ", p.GetPages().SelectMany(x => x.GetWords()).Select(w => w.Text));
            foreach (var parca in new[] { "Örnek", "A.Ş.", b.No, "Ayşe", "1.200,00" }) Assert.Contains(parca, metin);
        }
        using var d = WordprocessingDocument.Open(new MemoryStream(c.Uret(c.SatisBelgesi(b.Id), CiktiBicimi.Docx)), false);
        var dm = d.MainDocumentPart!.Document.Body!.InnerText;
        Assert.Contains("GENEL TOPLAM1.200,00 ₺", dm);
        Assert.Contains("Hizmet bedeli", dm);
    }
}
