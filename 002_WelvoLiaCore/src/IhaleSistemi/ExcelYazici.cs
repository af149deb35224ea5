using WelvoLia.Core.Ortak;
using NPOI.HSSF.UserModel;
using NPOI.SS.Util;
using NPOI.SS.UserModel;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Birim fiyatı (ve varsa tutar hücresini) metraj dosyasına yazar.
/// Dosyanın başka hiçbir yeri değişmez.
/// </summary>
public static class ExcelYazici
{
    /// <summary>
    /// TutarHucre is "" when the row has no amount cell; Tutar is ignored in that case and also
    /// when TutarFormul is true.
    /// </summary>
    public sealed record Yazim(string Sayfa, string FiyatHucre, decimal BirimFiyat,
        string TutarHucre, bool TutarFormul, decimal Tutar);

    public static byte[] Yaz(byte[] ozgun, string uzanti, IReadOnlyList<Yazim> yazimlar)
    {
        uzanti = uzanti.ToLowerInvariant();
        using var ms = new MemoryStream();
        // Only ".xls" goes through NPOI; every other extension, matched case-insensitively, is
        // opened with ClosedXML as the newer format.
        if (uzanti == ".xls")
        {
            // .xls (eski biçim): salt hücre değerini değiştirip dosyanın geri
            // kalanına hiç dokunmuyoruz.
            var wb = new HSSFWorkbook(new MemoryStream(ozgun));
            foreach (var g in yazimlar.GroupBy(y => y.Sayfa))
            {
                var sh = wb.GetSheet(g.Key)
                         ?? throw new IsKuraliHatasi($"Dosyada \"{g.Key}\" sayfası yok.");
                foreach (var y in g)
                {
                    // Unlike the newer-format branch, an existing formula in the price cell is not
                    // rejected here; SetCellValue replaces it with a constant.
                    Hucre(sh, y.FiyatHucre).SetCellValue((double)y.BirimFiyat);
                    if (y.TutarHucre != "" && !y.TutarFormul)
                        Hucre(sh, y.TutarHucre).SetCellValue((double)y.Tutar);
                    // TutarFormul == true iken bu hücre formül kalıyor; asla
                    // sabite dönüştürülmüyor.
                }
                // Formüller kendiliğinden yenilensin diye hesaplamayı zorluyoruz.
                sh.ForceFormulaRecalculation = true;
            }
            // leaveOpen keeps ms usable so ToArray can read the written bytes afterwards.
            wb.Write(ms, leaveOpen: true);
            return ms.ToArray();
        }

        using var book = new ClosedXML.Excel.XLWorkbook(new MemoryStream(ozgun));
        foreach (var g in yazimlar.GroupBy(y => y.Sayfa))
        {
            if (!book.TryGetWorksheet(g.Key, out var ws))
                throw new IsKuraliHatasi($"Dosyada \"{g.Key}\" sayfası yok.");
            foreach (var y in g)
            {
                var fiyat = ws.Cell(y.FiyatHucre);
                // Refuse rather than overwrite: a formula in the price cell usually means the
                // column mapping points at a computed column.
                if (fiyat.HasFormula)
                    throw new IsKuraliHatasi(
                        $"{g.Key}!{y.FiyatHucre} hücresinde formül var; teklif fiyatı formülün üzerine " +
                        $"yazılmaz. Sütun eşleştirmesini kontrol edin.");
                fiyat.Value = (double)y.BirimFiyat;

                if (y.TutarHucre != "" && !y.TutarFormul)
                    ws.Cell(y.TutarHucre).Value = (double)y.Tutar;
                // TutarFormul == true iken bu hücre bilerek dokunulmadan bırakılıyor.
            }
        }
        // Both flags make Excel recompute on open, so formula amount cells left untouched pick up
        // the new unit prices.
        book.ForceFullCalculation = true;
        book.FullCalculationOnLoad = true;
        book.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>NPOI'de hücreyi güvenli şekilde almak/oluşturmak.</summary>
    private static ICell Hucre(ISheet sh, string adres)
    {
        var cr = new CellReference(adres);
        // Missing rows and cells are created, so writing to an empty address still works in the
        // old format.
        var row = sh.GetRow(cr.Row) ?? sh.CreateRow(cr.Row);
        return row.GetCell(cr.Col) ?? row.CreateCell(cr.Col);
    }
}
