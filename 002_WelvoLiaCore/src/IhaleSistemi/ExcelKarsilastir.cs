/*
 * Compares an original workbook (a) with its rewritten copy (b) and reports any difference outside
 * the cells listed in beklenen. Any extension other than ".xls" is read with ClosedXML, after
 * Parcalar checks the package's part names; ".xls" is read with NPOI. Both branches compare the
 * sheet count, merged-area counts and column widths. They then walk a's cells and count each
 * changed cell whose "Sheet!Cell" key is not in beklenen. Only cells present in a are visited, so
 * content added only in b goes unseen.
 */
using System.IO.Compression;
using ClosedXML.Excel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Üretilen Excel, okunan dosyadan YALNIZCA beklenen hücrelerde farklı olmalı:
/// o da gerçekten yazdığımız fiyat/tutar hücresi. Tek bir beklenmeyen hücre,
/// sütunlar kaymışsa veya farklı bir sayfaya yazmışsak olur; dosya *açılıyor*
/// olsa bile kullanılamaz.
/// </summary>
public static class ExcelKarsilastir
{
    /// <summary>
    /// Sorunsuz is true only when Farklar is empty. DegisenHucre counts every unexpected cell,
    /// Farklar lists at most 20 of them, and BeklenenHucre is just the size of the expected set.
    /// </summary>
    public sealed record Sonuc(bool Sorunsuz, List<string> Farklar, int DegisenHucre, int BeklenenHucre);

    /// <param name="beklenen">"Sayfa!Hücre" — bilerek değiştirdiğimiz hücreler.</param>
    public static Sonuc Karsilastir(byte[] a, byte[] b, string uzanti, ISet<string> beklenen)
    {
        var farklar = new List<string>();
        var sayac = 0;

        if (uzanti.ToLowerInvariant() != ".xls")
        {
            // .xlsx: önce dosya parçalarından kaybolan var mı?
            var parcalarA = Parcalar(a);
            var parcalarB = Parcalar(b);
            // Only parts missing from b are reported; parts that exist only in b are not flagged.
            foreach (var kayip in parcalarA.Except(parcalarB))
                farklar.Add($"Dosya parçası kayboldu: {kayip}");

            using var wb1 = new ClosedXML.Excel.XLWorkbook(new MemoryStream(a));
            using var wb2 = new ClosedXML.Excel.XLWorkbook(new MemoryStream(b));

            if (wb1.Worksheets.Count != wb2.Worksheets.Count)
                farklar.Add($"Sayfa sayısı değişti: {wb1.Worksheets.Count} → {wb2.Worksheets.Count}");

            foreach (var s1 in wb1.Worksheets)
            {
                // Sheets are matched by name here, so a renamed sheet is reported as lost and its
                // cells are skipped.
                if (!wb2.TryGetWorksheet(s1.Name, out var s2)) { farklar.Add($"Sayfa kayboldu: {s1.Name}"); continue; }

                if (s1.MergedRanges.Count != s2.MergedRanges.Count)
                    farklar.Add($"{s1.Name}: birleştirilmiş alan sayısı {s1.MergedRanges.Count} → {s2.MergedRanges.Count}");

                // Sütun genişlikleri değişti mi?
                var sonSutun = Math.Max(s1.LastColumnUsed()?.ColumnNumber() ?? 0, 1);
                // Widths are checked from column 1 to a's last used column, or column 1 when a has
                // none. The first mismatch ends the loop, so each sheet gets at most one width
                // message.
                for (var c = 1; c <= sonSutun; c++)
                {
                    var w1 = s1.Column(c).Width; var w2 = s2.Column(c).Width;
                    if (Math.Abs(w1 - w2) > 0.01)
                    { farklar.Add($"{s1.Name}: {ExcelKitap.SutunHarf(c)} sütun genişliği değişti"); break; }
                }

                // Yazdırma ayarları
                if (s1.PageSetup.PrintAreas.Count() != s2.PageSetup.PrintAreas.Count())
                    farklar.Add($"{s1.Name}: yazdırma alanı değişti");
                if (s1.IsProtected != s2.IsProtected)
                    farklar.Add($"{s1.Name}: sayfa koruması değişti");

                // Hücre hücre
                foreach (var (adr, c1) in s1.CellsUsed(XLCellsUsedOptions.All).ToDictionary(c => c.Address.ToString(), c => c))
                {
                    var c2 = s2.Cell(adr);
                    // Formula cells match on their A1 text alone, so a recalculated result is not
                    // a change. A value cell matches only when b's cell has no formula and an
                    // equal value.
                    var ayniMi = c1.HasFormula
                        ? c2.HasFormula && c1.FormulaA1 == c2.FormulaA1
                        : !c2.HasFormula && Equals(c1.Value, c2.Value);
                    if (ayniMi) continue;
                    if (!beklenen.Contains($"{s1.Name}!{adr}"))
                    {
                        sayac++;
                        // Example: with 25 unexpected cells, sayac ends at 25, but only the first
                        // 20 get a message.
                        if (sayac <= 20)
                            farklar.Add($"{s1.Name}!{adr}: beklenmeyen değişiklik");
                    }
                }
            }
            return new Sonuc(farklar.Count == 0, farklar, sayac, beklenen.Count);
        }

        // .xls — NPOI.
        var X1 = new HSSFWorkbook(new MemoryStream(a));
        var X2 = new HSSFWorkbook(new MemoryStream(b));
        if (X1.NumberOfSheets != X2.NumberOfSheets)
            farklar.Add($"Sayfa sayısı değişti: {X1.NumberOfSheets} → {X2.NumberOfSheets}");

        // Sheets are paired by position, not by name, up to the smaller of the two counts.
        for (var si = 0; si < X1.NumberOfSheets && si < X2.NumberOfSheets; si++)
        {
            var s1 = X1.GetSheetAt(si);
            var s2 = X2.GetSheetAt(si);

            if (s1.NumMergedRegions != s2.NumMergedRegions)
                farklar.Add($"{s1.SheetName}: birleştirilmiş alan sayısı değişti");

            // Sütun genişlikleri
            for (var c = 0; c < 60; c++)
            {
                // Only column indexes 0 to 59 are compared, however wide the sheet is.
                if (s1.GetColumnWidth(c) != s2.GetColumnWidth(c))
                { farklar.Add($"{s1.SheetName}: {ExcelKitap.SutunHarf(c + 1)} sütun genişliği değişti"); break; }
            }

            for (var satir = s1.FirstRowNum; satir <= s1.LastRowNum; satir++)
            {
                var r1 = s1.GetRow(satir);
                if (r1 is null) continue;
                var r2 = s2.GetRow(satir);
                // LastCellNum is one past the last cell, hence the strict less-than. A negative
                // FirstCellNum is clamped to 0.
                for (var sut = Math.Max((int)r1.FirstCellNum, 0); sut < r1.LastCellNum; sut++)
                {
                    var c1 = r1.GetCell(sut);
                    if (c1 is null) continue;
                    var c2 = r2?.GetCell(sut);
                    var adr = ExcelKitap.Adres(satir + 1, sut + 1);

                    // A missing row or cell in b makes c2 null, which counts as a change. The cell
                    // types must match; formulas are compared by their text and other cells by
                    // their ToString form.
                    var ayniMi = c2 is not null && (c1.CellType == c2.CellType) &&
                                 (c1.CellType == CellType.Formula
                                    ? c1.CellFormula == c2.CellFormula
                                    : c1.ToString() == c2.ToString());
                    if (ayniMi) continue;
                    if (!beklenen.Contains($"{s1.SheetName}!{adr}"))
                    {
                        sayac++;
                        if (sayac <= 20)
                            farklar.Add($"{s1.SheetName}!{adr}: beklenmeyen değişiklik");
                    }
                }
            }
        }

        return new Sonuc(farklar.Count == 0, farklar, sayac, beklenen.Count);
    }

    /// <summary>
    /// Tüm XLSX parçalarının (OPC bölümlerinin) adları; calcChain.xml hariç.
    /// </summary>
    private static HashSet<string> Parcalar(byte[] v)
    {
        using var zip = new ZipArchive(new MemoryStream(v), ZipArchiveMode.Read);
        // calcChain.xml is left out so that dropping it in b is not reported as a lost part. The
        // test matches the end of the name, so it applies in any folder.
        return zip.Entries.Select(e => e.FullName).Where(n => !n.EndsWith("calcChain.xml")).ToHashSet();
    }

}
