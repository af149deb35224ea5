/*
 * Builds synthetic bid-price spreadsheets as byte arrays for tests: a formatted .xlsx and a
 * smaller .xls from the same Kalemler rows, plus a header-less sheet of plain numbers.
 * OrnekFiyatlar lines up with Kalemler by index. BeklenenToplamKurus is their summed quantity ×
 * price in kuruş. Neither workbook writes prices; their Tutar cells hold E×F formulas, with a SUM
 * below them.
 */
namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Sentetik örnek birim fiyat teklif cetveli (.xlsx): toplam 285.922,31 ₺ (tutarlar formülle: E×F).
/// Gerçek ihale verisi değildir; yalnız testlerde kullanılır.
/// </summary>
public static class OrnekCetvel
{
    /// <summary>
    /// 10,302.75 + 30,000 + 147,519.5625 + 92,000 + 6,000 + 100 = 285,922.3125, which rounds to
    /// 285,922.31, that is 28,592,231 kuruş. Item 6 has no price and adds nothing.
    /// </summary>
    public const long BeklenenToplamKurus = 28592231;

    /// <summary>
    /// Items 6 and 7 carry edge cases: a null quantity, and a unit string that no standard unit
    /// matches.
    /// </summary>
    public static readonly (string SiraNo, string PozNo, string PozAdi, string Birim, double? Miktar)[] Kalemler =
    [
        ("1", "15.150.1003", "Makine ile her derinlik ve genişlikte yumuşak ve sert toprak kazılması (örnek)", "m³", 120.5),
        ("2", "15.160.1003", "Bitümlü sıcak karışım aşınma tabakası yapılması (örnek)", "m²", 250.0),
        ("3", "Y.16.050/03", "C 25/30 hazır beton dökülmesi (örnek)", "m³", 42.75),
        ("4", "15.185.1005", "Nervürlü beton çelik çubuğu (örnek)", "ton", 3.2),
        ("5", "ÖZEL-01", "Firmaya özel kalem (örnek)", "adet", 4),
        ("6", "15.275.1101", "Seramik kaplama — miktarı boş bırakılmış satır (örnek)", "m2", null),
        ("7", "15.999.0001", "Tanınmayan birimli kalem (örnek)", "kutu5", 10),
    ];

    /// <summary>
    /// Index i prices Kalemler[i], so both arrays must keep the same length and order.
    /// </summary>
    public static readonly decimal?[] OrnekFiyatlar =
    [
        85.50m,      // 1: 120.5 × 85.50 = 10.302,75
        120.00m,     // 2: 250 × 120.00 = 30.000,00
        3450.75m,    // 3: 42.75 × 3450.75 = 147.519,56
        28750.00m,   // 4: 3.2 × 28750 = 92.000,00
        1500.00m,    // 5: 4 × 1500 = 6.000,00
        null,        // 6: miktar ve fiyat boş
               10.00m,      // 7: 10 × 10.00 = 100,00
    ];

    public static byte[] Xlsx()
    {
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.AddWorksheet("Teklif Cetveli");
        ws.Cell("A1").Value = "BİRİM FİYAT TEKLİF CETVELİ (SENTETİK ÖRNEK — GERÇEK İHALE DEĞİLDİR)";
        ws.Range("A1:G1").Merge().Style.Font.SetBold().Alignment.SetHorizontal(ClosedXML.Excel.XLAlignmentHorizontalValues.Center);
        ws.Cell("A2").Value = "İhale kayıt numarası: 2026/000000 (örnek)";
        ws.Range("A2:G2").Merge();

        string[] baslik = ["Sıra No", "İş Kalemi No", "İş Kaleminin Adı ve Kısa Açıklaması", "Birimi", "Miktarı", "Teklif Edilen Birim Fiyat", "Tutarı"];
        for (var i = 0; i < baslik.Length; i++)
        {
            ws.Cell(4, i + 1).Value = baslik[i];
            ws.Cell(5, i + 1).Value = i + 1;
        }
        ws.Range("A4:G5").Style.Font.SetBold().Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.LightGray)
          .Border.SetOutsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin);

        // Row 6 holds only a heading in C and no G formula, and the total's SUM starts at row 7,
        // so this row never enters the total.
        ws.Cell("C6").Value = "A — İNŞAAT İŞLERİ"; // madde başlığı, toplamlara dahil değil
        ws.Cell("C6").Style.Font.SetBold();
        var satir = 7;
        foreach (var k in Kalemler)
        {
            ws.Cell(satir, 1).Value = k.SiraNo;
            ws.Cell(satir, 2).Value = k.PozNo;
            ws.Cell(satir, 3).Value = k.PozAdi;
            ws.Cell(satir, 4).Value = k.Birim;
            // A null quantity leaves E empty, so that row's E×F product counts as zero.
            if (k.Miktar is { } mik) ws.Cell(satir, 5).Value = mik;
            // Tutar is a formula, not a value, so it follows whatever price is later entered in F.
            ws.Cell(satir, 7).FormulaA1 = $"E{satir}*F{satir}";
            ws.Range(satir, 5, satir, 7).Style.NumberFormat.Format = "#,##0.00";
            satir++;
        }
        ws.Cell(satir, 3).Value = "TOPLAM TUTAR (K.D.V. Hariç)";
        // With seven items on rows 7 to 13, the total lands on row 14 as SUM(G7:G13), and the
        // print area ends on that row.
        ws.Cell(satir, 7).FormulaA1 = $"SUM(G7:G{satir - 1})";
        ws.Cell(satir, 3).Style.Font.SetBold();

        ws.Column(1).Width = 8;
        ws.Column(2).Width = 16;
        ws.Column(3).Width = 60;
        ws.Column(4).Width = 9;
        ws.Column(5).Width = 12;
        ws.Column(6).Width = 18;
        ws.Column(7).Width = 18;
        ws.PageSetup.PrintAreas.Add($"A1:G{satir}");
        ws.PageSetup.PageOrientation = ClosedXML.Excel.XLPageOrientation.Landscape;

        var aciklamalar = wb.AddWorksheet("Açıklamalar");
        aciklamalar.Cell("A1").Value = "Bu dosya MIVODOR ONE testleri için üretilmiş sentetik bir örnektir.";

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>İçe çeviri akışı için ilk beş kalemi içeren küçük sentetik bir .xls.</summary>
    public static byte[] Xls()
    {
        var wb = new NPOI.HSSF.UserModel.HSSFWorkbook();
        var ws = wb.CreateSheet("Teklif Cetveli");
        ws.CreateRow(0).CreateCell(0).SetCellValue("BİRİM FİYAT TEKLİF CETVELİ (SENTETİK ÖRNEK)");
        ws.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(0, 0, 0, 6));
        string[] baslik = ["Sıra No", "İş Kalemi No", "İş Kaleminin Adı ve Kısa Açıklaması", "Birimi", "Miktarı", "Teklif Edilen Birim Fiyat", "Tutarı"];
        var bas = ws.CreateRow(2);
        for (var i = 0; i < baslik.Length; i++) bas.CreateCell(i).SetCellValue(baslik[i]);
        var satir = 3;
        // Only the first five items are used, and all of them have quantities, so Miktar!.Value
        // always has a value here.
        foreach (var k in Kalemler.Take(5))
        {
            var r = ws.CreateRow(satir);
            r.CreateCell(0).SetCellValue(k.SiraNo);
            r.CreateCell(1).SetCellValue(k.PozNo);
            r.CreateCell(2).SetCellValue(k.PozAdi);
            r.CreateCell(3).SetCellValue(k.Birim);
            r.CreateCell(4).SetCellValue(k.Miktar!.Value);
            // NPOI row indexes are zero-based while A1 references are one-based, hence satir + 1:
            // index 3 is sheet row 4.
            r.CreateCell(6).SetCellFormula($"E{satir + 1}*F{satir + 1}");
            satir++;
        }
        var top = ws.CreateRow(satir);
        top.CreateCell(2).SetCellValue("TOPLAM TUTAR (K.D.V. Hariç)");
        // After the loop satir is 8, the index of the total row and also the one-based row of the
        // last item, so the range is G4:G8.
        top.CreateCell(6).SetCellFormula($"SUM(G4:G{satir})");
        // NPOI widths are in 1/256 of a character, so this column is 60 characters wide.
        ws.SetColumnWidth(2, 60 * 256);

        using var ms = new MemoryStream();
        // leaveOpen keeps the stream open after the write so that ToArray can still read it.
        wb.Write(ms, leaveOpen: true);
        return ms.ToArray();
    }

    /// <summary>Kasıtlı bozuk örnek: başlıksız, yalnız sayılardan oluşan 10×4'lük bir sayfa.</summary>
    public static byte[] HataliXlsx()
    {
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.AddWorksheet("Sayfa1");
        // Each cell holds row × column, for example D10 holds 40, and no header text is written at
        // all.
        for (var r2 = 1; r2 <= 10; r2++)
            for (var c2 = 1; c2 <= 4; c2++)
                ws.Cell(r2, c2).Value = r2 * c2;
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }
}
