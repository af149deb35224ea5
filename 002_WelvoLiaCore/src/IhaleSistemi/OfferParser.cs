/*
 * Turns uploaded spreadsheet bytes (XLSX/XLSM through ClosedXML, XLS through NPOI, and CSV when
 * the caller allows it) into a uniform grid of Hucre values, exposed as IExcelSayfa sheets. Ac
 * first checks the size, then checks that the leading bytes match the extension. For zip content
 * it also checks entry count and unpacked size before loading, and it wraps each worksheet in a
 * reader class. Sheet readers take 1-based row and column numbers and read the workbook cell by
 * cell, so the ExcelKitap that owns the workbook must stay undisposed while sheets are used. Every
 * reader fills Sayi from native numbers or from SayiOku on text, except the CSV reader, which
 * leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>Bir Excel hücresinin okunabilir (biçimden bağımsız) gösterimi.</summary>
public sealed record Hucre(
    string Metin, decimal? Sayi, bool Formul, string FormulMetni, bool Birlesik)
{
    /// <summary>
    /// Shared empty cell returned for missing or out-of-range positions.
    /// </summary>
    public static readonly Hucre Bos = new("", null, false, "", false);
    /// <summary>
    /// A formula cell whose result is blank still counts as non-empty.
    /// </summary>
    public bool BosMu => Metin.Trim().Length == 0 && Sayi is null && !Formul;
}

/// <summary>XLSX / XLS / CSV açar; tüm içeriği <see cref="Hucre"/> gridi olarak sunar.
/// Boyut sınırı ve sıkıştırma-bombası denetimleri.</summary>
public sealed class ExcelKitap : IDisposable
{
    /// <summary>
    /// Checked before any parsing, so oversized uploads never reach a library.
    /// </summary>
    public const long EnBuyuk = 20L * 1024 * 1024; // 20 MB
    public string Tur { get; }
    public List<IExcelSayfa> Sayfalar { get; } = new();
    /// <summary>
    /// The opened workbook that Dispose releases; null for CSV, whose rows are already in memory.
    /// </summary>
    private readonly IDisposable? _kaynak;

    private ExcelKitap(string tur, IDisposable? kaynak) { Tur = tur; _kaynak = kaynak; }
    public void Dispose() => _kaynak?.Dispose();

    public static ExcelKitap Ac(byte[] veri, string uzanti, bool csvKabul = false)
    {
        if (veri.Length == 0) throw new IsKuraliHatasi("Dosya boş.");
        if (veri.Length > EnBuyuk) throw new IsKuraliHatasi("Dosya 20 MB'tan büyük; desteklenmiyor.");
        uzanti = uzanti.ToLowerInvariant();
        // Zip signature bytes; xlsx and xlsm are zip packages.
        var xlsx = veri.Length > 4 && veri[0] == 0x50 && veri[1] == 0x4B;
        // OLE compound-file signature used by legacy .xls.
        var xls = veri.Length > 8 && veri[0] == 0xD0 && veri[1] == 0xCF && veri[2] == 0x11 && veri[3] == 0xE0;
        // Without csvKabul a .csv extension falls through to the rejection below.
        if (uzanti == ".csv" && csvKabul)
        {
            if (xlsx || xls) throw new IsKuraliHatasi("Dosya uzantısı .csv ama içerik Excel.");
            var k = new ExcelKitap("csv", null);
            k.Sayfalar.Add(CsvSayfa.Oku(veri));
            return k;
        }
        // Uzantı-içerik uyuşmazlığı ve tanınmayan uzantı reddedilir.
        if (uzanti == ".xlsx" || uzanti == ".xlsm") { if (!xlsx) throw new IsKuraliHatasi("Dosya uzantısı .xlsx ama içerik Excel (xlsx) değil."); }
        if (uzanti == ".xls") { if (!xls) throw new IsKuraliHatasi("Dosya uzantısı .xls ama içerik eski Excel biçiminde değil."); }
        // Past this point the extension matches the content, so the else branch below only ever
        // sees xls.
        if (uzanti != ".xlsx" && uzanti != ".xlsm" && uzanti != ".xls") throw new IsKuraliHatasi(csvKabul ? "Yalnız Excel (.xlsx, .xlsm, .xls) ve CSV dosyaları içe aktarılabilir." : "Yalnız Excel dosyaları (.xlsx, .xlsm, .xls) içe aktarılabilir.");
        try
        {
            if (xlsx)
            {
                // Runs before ClosedXML opens anything, so an oversized package is rejected
                // without being expanded.
                ZipDenetle(veri);
                var wb = new XLWorkbook(new MemoryStream(veri));
                var k = new ExcelKitap("xlsx", wb);
                foreach (var s in wb.Worksheets) k.Sayfalar.Add(new XlSayfa(s));
                return k;
            }
            else
            {
                var wb = new HSSFWorkbook(new MemoryStream(veri));
                var k = new ExcelKitap("xls", wb);
                for (var i = 0; i < wb.NumberOfSheets; i++) k.Sayfalar.Add(new HssfSayfa(wb.GetSheetAt(i)));
                return k;
            }
        }
        catch (IsKuraliHatasi) { throw; }
        catch (Exception e) { throw new IsKuraliHatasi("Excel dosyası okunamadı (bozuk, parola korumalı ya da desteklenmeyen biçim): " + e.Message); }
    }

    /// <summary>Sıkıştırma-bombasına karşı: parça sayısı + açılmış toplam tavanı.</summary>
    private static void ZipDenetle(byte[] veri)
    {
        using var zip = new ZipArchive(new MemoryStream(veri), ZipArchiveMode.Read);
        if (zip.Entries.Count > 5000) throw new IsKuraliHatasi("Dosyada çok fazla parça var; içe aktarılmadı.");
        long toplam = 0;
        // Sums the uncompressed sizes declared in the archive directory without decompressing
        // anything.
        foreach (var e in zip.Entries) toplam += e.Length;
        if (toplam > 300L * 1024 * 1024) throw new IsKuraliHatasi("Dosya açıldığında çok büyük (300 MB üstü); içe aktarılmadı.");
    }

    /// <summary>1 → A, 27 → AA</summary>
    public static string SutunHarf(int c)
    {
        var s = "";
        // Bijective base 26. For 28: r=27%26=1 gives 'B' and c=1; then r=0 gives 'A', so the
        // result is "AB". Zero or negative input gives "".
        while (c > 0) { var r = (c - 1) % 26; s = (char)('A' + r) + s; c = (c - 1) / 26; }
        return s;
    }
    /// <summary>A → 1, AA → 27</summary>
    public static int SutunNo(string harf)
    {
        var n = 0;
        // Non-letters are skipped, so "AB12" gives 1*26+2=28.
        foreach (var ch in harf.ToUpperInvariant()) { if (ch >= 'A' && ch <= 'Z') n = n * 26 + (ch - 'A' + 1); }
        return n;
    }
    public static string Adres(int satir, int sutun) => SutunHarf(sutun) + satir;

    /// <summary>Sayı metnini (TR/EN ayırıcı karışık) Invariant decimal'a çevirir.</summary>
    public static decimal? SayiOku(string s)
    {
        // Removes ordinary and non-breaking spaces used as thousands separators.
        s = s.Trim().Replace("\u00A0", "").Replace(" ", "");
        // Any other character, such as a currency sign, makes the value non-numeric.
        if (s.Length == 0 || s.Any(ch => !char.IsDigit(ch) && ch != ',' && ch != '.' && ch != '-' && ch != '+')) return null;
        // son ayırıcı virgülse TR (9.100,33); virgülden sonra nokta varsa EN (9,100.33); birden çok nokta binlik ayırıcı
        var virgul = s.LastIndexOf(',');
        var nokta = s.LastIndexOf('.');
        string inv;
        // Comma is the last separator. "9.100,33" drops dots, then the comma becomes a dot:
        // "9100.33".
        if (virgul > nokta) inv = s.Replace(".", "").Replace(',', '.');
        else if (nokta > virgul && virgul >= 0) inv = s.Replace(",", "");
        else inv = (nokta >= 0 && s.Count(ch => ch == '.') > 1) ? s.Replace(".", "") : s;
        // Malformed sign sequences such as "+-5" fail TryParse and yield null.
        return decimal.TryParse(inv, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    // ==================== CSV ====================
    internal sealed class CsvSayfa : IExcelSayfa
    {
        private readonly List<string[]> _s;
        private CsvSayfa(List<string[]> s) => _s = s;
        public string Ad => "CSV";
        public int SonSatir => _s.Count;
        /// <summary>
        /// Rows can differ in length, so the widest row sets the column count.
        /// </summary>
        public int SonSutun => _s.Count == 0 ? 0 : _s.Max(x => x.Length);
        public Hucre Al(int r, int c)
        {
            // Short rows return Bos for columns they lack.
            if (r < 1 || r > _s.Count || c < 1 || c > _s[r - 1].Length) return Hucre.Bos;
            // Text only; callers must parse numbers from CSV cells themselves.
            return new Hucre(_s[r - 1][c - 1].Trim(), null, false, "", false);
        }
        public static CsvSayfa Oku(byte[] veri)
        {
            // UTF-8 dene; olmazsa Windows-1254
            string t;
            // Strict UTF-8 throws on invalid bytes, which triggers the Windows-1254 fallback.
            try { t = new UTF8Encoding(false, true).GetString(veri); }
            catch (DecoderFallbackException)
            {
                // Code page 1254 is only available on .NET Core after this provider is registered.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                t = System.Text.Encoding.GetEncoding(1254).GetString(veri);
            }
            // Drops a UTF-8 byte-order mark so it does not pollute the first header.
            if (t.Length > 0 && t[0] == '\uFEFF') t = t[1..];
            // ayırıcı: ; \t , — ilk satırda en çok tekrar eden
            var ilk = t.Split('\n')[0];
            // Ties keep the listed order, since OrderByDescending is stable, so ';' wins an even
            // count. Quoted text in the first line is counted too.
            var ayirici = new[] { ';', '\t', ',' }
                .OrderByDescending(a => ilk.Count(x => x == a)).First();
            var satirlar = new List<string[]>();
            var alan = new StringBuilder();
            var satir = new List<string>();
            var tirnakli = false;
            for (var i = 0; i < t.Length; i++)
            {
                var ch = t[i];
                if (tirnakli)
                {
                    // Inside quotes, a doubled quote is a literal quote and a single one closes
                    // the field. Line breaks here stay in the field.
                    if (ch == '"') { if (i + 1 < t.Length && t[i + 1] == '"') { alan.Append('"'); i++; } else tirnakli = false; }
                    else alan.Append(ch);
                    continue;
                }
                // A quote opens quoting only at the start of a field; elsewhere it is kept
                // literally.
                if (ch == '"' && alan.Length == 0) { tirnakli = true; continue; }
                if (ch == ayirici) { satir.Add(alan.ToString()); alan.Clear(); continue; }
                if (ch == '\n' || ch == '\r')
                {
                    // CRLF counts as one break, and a lone CR also ends a row.
                    if (ch == '\r' && i + 1 < t.Length && t[i + 1] == '\n') i++;
                    satir.Add(alan.ToString()); alan.Clear();
                    satirlar.Add(satir.ToArray()); satir.Clear();
                    // Caps memory use on huge files; the count includes blank rows.
                    if (satirlar.Count > 200_000) throw new IsKuraliHatasi("CSV dosyasında 200.000'den fazla satır var.");
                    continue;
                }
                alan.Append(ch);
            }
            // Flushes a last row that has no trailing newline.
            if (alan.Length > 0 || satir.Count > 0) { satir.Add(alan.ToString()); satirlar.Add(satir.ToArray()); }
            while (satirlar.Count > 0 && satirlar[^1].All(x => x.Trim() == "")) satirlar.RemoveAt(satirlar.Count - 1);
            // Checked after the scan, since an unclosed quote absorbs the rest of the file into
            // one field.
            if (tirnakli) throw new IsKuraliHatasi("CSV dosyasında kapanmamış tırnak var; dosya bozuk görünüyor.");
            return new CsvSayfa(satirlar);
        }
    }

    // ==================== XLSX ====================
    private sealed class XlSayfa : IExcelSayfa
    {
        private IXLWorksheet ws;
        private readonly List<IXLRange> _birlesik;
        public XlSayfa(IXLWorksheet ws) { this.ws = ws; _birlesik = ws.MergedRanges.ToList(); }
        public string Ad => ws.Name;
        /// <summary>
        /// 0 for an empty sheet.
        /// </summary>
        public int SonSatir => ws.LastRowUsed()?.RowNumber() ?? 0;
        public int SonSutun => ws.LastColumnUsed()?.ColumnNumber() ?? 0;
        public Hucre Al(int r, int c)
        {
            var cell = ws.Cell(r, c);
            var form = cell.HasFormula;
            XLCellValue v;
            // Formula cells use the last cached result, with no recalculation. Values that fail to
            // read become blank.
            try { v = form ? cell.CachedValue : cell.Value; } catch { v = Blank.Value; }
            decimal? sayi = v.IsNumber ? (decimal?)v.GetNumber() : null;
            string metin;
            try
            {
                // Numbers use invariant text and dates use day.month.year, so output does not
                // depend on server culture.
                metin = v.IsBlank ? "" : v.IsNumber ? v.GetNumber().ToString(CultureInfo.InvariantCulture)
                    : v.IsDateTime ? TarihMetni(v.GetDateTime()) : v.ToString();
            }
            catch { metin = ""; }
            // metin sayıya çevrilebiliyorsa sayi doldur
            if (sayi is null && metin.Length > 0)
            {
                var d = ExcelKitap.SayiOku(metin);
                if (d is not null) sayi = d.Value;
            }
            var birlesik = cell.IsMerged();
            return new Hucre(metin.Trim(), sayi, form, form ? cell.FormulaA1 : "", birlesik);
        }
        /// <summary>
        /// The time is appended only when it is not midnight.
        /// </summary>
        private static string TarihMetni(DateTime t)
            => t.TimeOfDay == TimeSpan.Zero ? t.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
                : t.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    // ==================== XLS ====================
    private sealed class HssfSayfa : IExcelSayfa
    {
        private ISheet sh;
        public HssfSayfa(ISheet sh) => this.sh = sh;
        public string Ad => sh.SheetName;
        /// <summary>
        /// NPOI row indexes are zero-based, so adding one gives the 1-based last row.
        /// </summary>
        public int SonSatir => sh.LastRowNum + 1;
        public int SonSutun
        {
            get
            {
                var m = 0;
                for (var r = sh.FirstRowNum; r <= sh.LastRowNum; r++)
                { var row = sh.GetRow(r); if (row is not null) m = Math.Max(m, row.LastCellNum); }
                return m;
            }
        }
        public Hucre Al(int r, int c)
        {
            // Converts the 1-based arguments to NPOI's zero-based indexes.
            var row = sh.GetRow(r - 1);
            var cell = row?.GetCell(c - 1);
            if (cell is null) return Hucre.Bos;
            var form = cell.CellType == CellType.Formula;
            // Formula cells are classified by their cached result type.
            var tip = form ? cell.CachedFormulaResultType : cell.CellType;
            decimal? sayi = null;
            string metin = "";
            try
            {
                switch (tip)
                {
                    // A double too large for decimal throws here. The catch below leaves both text
                    // and number empty.
                    case CellType.Numeric: sayi = (decimal)cell.NumericCellValue; metin = cell.NumericCellValue.ToString(CultureInfo.InvariantCulture); break;
                    case CellType.String: metin = cell.StringCellValue ?? ""; break;
                    // Booleans are shown as Turkish words; error and blank cells leave the text
                    // empty.
                    case CellType.Boolean: metin = cell.BooleanCellValue ? "DOĞRU" : "YANLIŞ"; break;
                }
            }
            catch { }
            if (sayi is null && metin.Length > 0) { var d = ExcelKitap.SayiOku(metin); if (d is not null) sayi = d.Value; }
            var birlesik = false;
            // Scans every merged region for each cell read.
            for (var k = 0; k < sh.NumMergedRegions; k++)
            {
                if (sh.GetMergedRegion(k).IsInRange(r - 1, c - 1)) { birlesik = true; break; }
            }
            return new Hucre(metin.Trim(), sayi, cell.CellType == CellType.Formula, cell.CellType == CellType.Formula ? cell.CellFormula : "", birlesik);
        }
    }
}
