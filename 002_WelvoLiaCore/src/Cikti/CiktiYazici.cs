/*
 * Turns a CiktiModeli into file bytes in one of four formats, chosen by Yaz. PDF, Excel and Word
 * follow the same order: firm identity (logo, name, contact lines), then title, subtitle and Kunye
 * line, then the model's parts in sequence, then the notes. CSV keeps only field lists and tables.
 * Table rows come from CiktiMetin.Satirlar and cell text from RaporTablo.Metin, so every format
 * shares the total-row and cell-colour handling. PDF layout is driven by PdfYazici's vertical
 * cursor and page breaks, with fonts mapped by the process-wide Yazitipi resolver.
 */
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using WelvoLia.Core.Rapor;
using W = DocumentFormat.OpenXml.Wordprocessing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace WelvoLia.Core.Cikti;

/// <summary>Çıktı modelini dosya baytlarına yazar: PDF, Excel (xlsx), Word (docx) ya da CSV.</summary>
public static class CiktiYazici
{
    /// <summary>
    /// Any value other than Pdf, Docx or Csv falls through to the Excel writer.
    /// </summary>
    public static byte[] Yaz(CiktiModeli m, CiktiBicimi b) => b switch
    {
        CiktiBicimi.Pdf => Pdf(m), CiktiBicimi.Docx => Docx(m), CiktiBicimi.Csv => Csv(m), _ => Xlsx(m)
    };

    // --- PDF -----------------------------------------------------------------

    private const double Kenar = 40;

    public static byte[] Pdf(CiktiModeli m)
    {
        // Registers the font resolver before PdfYazici is constructed, because its field
        // initializers create XFont instances in the family "Cikti", which only this resolver maps
        // to a font file.
        Yazitipi.Kur();
        var p = new PdfYazici(m);
        // Yaz must run before Bitir: Bitir disposes the current page's graphics and stamps footers
        // on every page Yaz created.
        p.Yaz();
        return p.Bitir();
    }

    /// <summary>Sayfa akışı: imleç aşağı iner, sığmayan parça yeni sayfaya geçer.</summary>
    private sealed class PdfYazici(CiktiModeli m)
    {
        private readonly PdfDocument _d = new();
        /// <summary>
        /// Null until the first YeniSayfa; afterwards it always draws on the most recently added
        /// page.
        /// </summary>
        private XGraphics _g = null!;
        /// <summary>
        /// _y is the cursor measured from the page top, _gen the usable width and _boy the lowest y
        /// content may reach; YeniSayfa resets all three.
        /// </summary>
        private double _y, _gen, _boy;
        private readonly XFont _normal = new("Cikti", 9), _kalin = new("Cikti", 9, XFontStyleEx.Bold), _italik = new("Cikti", 9, XFontStyleEx.Italic),
            _kucuk = new("Cikti", 7.5), _kucukKalin = new("Cikti", 7.5, XFontStyleEx.Bold), _baslik = new("Cikti", 15, XFontStyleEx.Bold),
            _firma = new("Cikti", 11, XFontStyleEx.Bold), _bolum = new("Cikti", 11, XFontStyleEx.Bold);

        private double Sag => Kenar + _gen;

        private void YeniSayfa()
        {
            // Releases the previous page's graphics before opening a new page; on the very first
            // call _g is still null, hence the null-conditional.
            _g?.Dispose();
            var s = _d.AddPage();
            // A4; yatay belgede genişlik ve yükseklik yer değiştirir.
            s.Width = XUnit.FromPoint(m.Yatay ? 841.89 : 595.28);
            s.Height = XUnit.FromPoint(m.Yatay ? 595.28 : 841.89);
            _g = XGraphics.FromPdfPage(s);
            // With the 40 pt margin, a portrait page leaves 595.28 − 80 = 515.28 pt of content
            // width.
            _gen = s.Width.Point - 2 * Kenar;
            // Content stops 64 pt above the bottom edge while Bitir draws the footer 34 pt above
            // it, so the footer stays clear of body text.
            _boy = s.Height.Point - Kenar - 24;
            _y = Kenar;
        }

        /// <summary>
        /// Moves to a fresh page when a block of height h would pass the bottom limit.
        /// </summary>
        private void Yer(double h) { if (_y + h > _boy) YeniSayfa(); }

        /// <summary>Metni genişliğe göre satırlara böler; sığmayan uzun kelime harf harf bölünür.</summary>
        private List<string> Bol(string metin, XFont f, double gen)
        {
            var l = new List<string>();
            // Carriage returns are dropped and each newline starts a paragraph; an empty paragraph
            // still adds one empty line, so blank lines survive.
            foreach (var par in metin.Replace("\r", "").Split('\n'))
            {
                var satir = "";
                foreach (var k in par.Split(' '))
                {
                    var aday = satir.Length == 0 ? k : satir + " " + k;
                    // Words join the current line greedily while its measured width still fits.
                    if (_g.MeasureString(aday, f).Width <= gen) { satir = aday; continue; }
                    if (satir.Length > 0) l.Add(satir);
                    satir = k;
                    // A single word wider than gen is cut: n shrinks until the prefix fits, that
                    // prefix becomes a line and the remainder is tried again. Since n stops at 1,
                    // at least one character is emitted per pass, so the loop always progresses.
                    while (satir.Length > 1 && _g.MeasureString(satir, f).Width > gen)
                    {
                        var n = satir.Length - 1;
                        while (n > 1 && _g.MeasureString(satir[..n], f).Width > gen) n--;
                        l.Add(satir[..n]);
                        satir = satir[n..];
                    }
                }
                // Adds the last, partly filled line of each paragraph.
                l.Add(satir);
            }
            return l;
        }

        private void Metin(string metin, XFont f, double x = Kenar, double? gen = null, XBrush? renk = null)
        {
            // Line height is 1.15 × font height. Each line checks the page limit separately, so
            // long text can continue on the next page mid-paragraph.
            var h = f.GetHeight() * 1.15;
            foreach (var s in Bol(metin, f, gen ?? _gen))
            {
                Yer(h);
                _g.DrawString(s, f, renk ?? XBrushes.Black, new XRect(x, _y, gen ?? _gen, h), XStringFormats.TopLeft);
                _y += h;
            }
        }

        public void Yaz()
        {
            // A page must exist before anything is written, since Bol measures text through _g.
            YeniSayfa();
            Kimlik();
            Metin(m.Baslik, _baslik);
            if (m.AltBaslik.Length > 0) Metin(m.AltBaslik, _normal);
            Metin(CiktiMetin.Kunye(m), _kucuk, renk: XBrushes.DimGray);
            _y += 8;
            foreach (var p in m.Parcalar)
            {
                switch (p)
                {
                    case CiktiAltBaslik a: _y += 6; Metin(a.Metin, _bolum); _y += 2; break;
                    // Bold wins over italic when a paragraph has both flags set.
                    case CiktiParagraf pr: Metin(pr.Metin, pr.Kalin ? _kalin : pr.Italik ? _italik : _normal); _y += 4; break;
                    case CiktiAlanlar al: Alanlar(al); break;
                    case CiktiTablo t: Tablo(t.Tablo); break;
                    case CiktiImzalar im: Imzalar(im.Kisiler); break;
                }
            }
            if (m.ResmiNot.Length > 0) { _y += 6; Metin(m.ResmiNot, _kucuk, renk: XBrushes.DimGray); }
        }

        /// <summary>Logo ve firma kimliği; logo okunamazsa atlanır.</summary>
        private void Kimlik()
        {
            var x = Kenar;
            // ust remembers where the block started, so its height becomes the taller of the logo
            // and the text column.
            double ust = _y, logoBoy = 0;
            if (m.LogoGoster && m.Firma.Logo is { } logo)
            {
                // Any failure reading or drawing the logo resets logoBoy, and layout continues as
                // if there were no logo.
                try
                {
                    using var img = XImage.FromStream(new MemoryStream(logo));
                    logoBoy = 48;
                    // The logo is fixed at 48 pt high, with width following the pixel aspect
                    // ratio, capped at 140 pt. Math.Max prevents division by zero. A 200×100 image
                    // gets 96 pt.
                    var lg = Math.Min(140, logoBoy * img.PixelWidth / Math.Max(1, img.PixelHeight));
                    _g.DrawImage(img, Kenar, _y, lg, logoBoy);
                    x = Kenar + lg + 12;
                }
                catch { logoBoy = 0; }
            }
            if (m.Firma.Unvan.Length > 0)
            {
                // Firm name and contact lines wrap within the space to the right of the logo.
                Metin(m.Firma.Unvan, _firma, x, Sag - x);
                foreach (var s in m.Firma.IletisimSatirlari()) Metin(s, _kucuk, x, Sag - x, XBrushes.DimGray);
            }
            // The separator line is drawn only when a logo or firm text actually moved the cursor.
            _y = Math.Max(_y, ust + logoBoy);
            if (_y > ust)
            {
                _g.DrawLine(XPens.LightGray, Kenar, _y + 4, Sag, _y + 4);
                _y += 12;
            }
        }

        private void Alanlar(CiktiAlanlar a)
        {
            // The label column takes 30% of the width, but at most 150 pt; values wrap in the rest
            // after a 6 pt gap. For 515 pt, that gives a 150 pt label and a 359 pt value.
            var eg = Math.Min(150, _gen * .3);
            foreach (var (etiket, deger) in a.Liste)
            {
                var satir = Bol(deger, _normal, _gen - eg - 6);
                var h = _normal.GetHeight() * 1.15;
                // Space for all of a field's value lines is reserved before drawing, so one field
                // never splits across pages.
                Yer(h * satir.Count);
                _g.DrawString(etiket, _kalin, XBrushes.Black, new XRect(Kenar, _y, eg, h), XStringFormats.TopLeft);
                foreach (var s in satir)
                {
                    _g.DrawString(s, _normal, XBrushes.Black, new XRect(Kenar + eg + 6, _y, _gen - eg - 6, h), XStringFormats.TopLeft);
                    _y += h;
                }
            }
            _y += 6;
        }

        private void Tablo(RaporTablo t)
        {
            // Table titles equal to the document title or subtitle are skipped, since those are
            // already printed above.
            if (t.Baslik.Length > 0 && t.Baslik != m.Baslik) { _y += 4; Metin(t.Baslik, _kalin); }
            if (t.AltBaslik.Length > 0 && t.AltBaslik != m.AltBaslik) Metin(t.AltBaslik, _kucuk, renk: XBrushes.DimGray);
            // A table without columns draws nothing further, not even its note.
            if (t.Sutunlar.Count == 0) return;
            var top = t.Sutunlar.Sum(s => s.Genislik > 0 ? s.Genislik : 1);
            // Column widths are proportional, and non-positive widths count as 1. For Genislik 2,
            // 0, 1, the sum is 4, giving 50%, 25% and 25% of _gen.
            var gen = t.Sutunlar.Select(s => _gen * (s.Genislik > 0 ? s.Genislik : 1) / top).ToArray();
            var bas = t.Sutunlar.Select(s => s.Ad).ToArray<object?>();
            // Header row is drawn without a repeat header of its own.
            Satir(t, bas, gen, _kucukKalin, XBrushes.Gainsboro, true);
            foreach (var (satir, toplam, renk) in CiktiMetin.Satirlar(t))
            {
                // Passing bas lets Satir reprint the header when a data row starts a new page; the
                // total row is bold on a light background.
                Satir(t, satir, gen, toplam ? _kucukKalin : _kucuk, toplam ? XBrushes.WhiteSmoke : null, false, renk, bas);
            }
            if (t.Not.Length > 0) { _y += 3; Metin(t.Not, new XFont("Cikti", 7.5, XFontStyleEx.Italic), renk: XBrushes.DimGray); }
            _y += 8;
        }

        private void Satir(RaporTablo t, object?[] hucre, double[] gen, XFont f, XBrush? zemin, bool baslik, string?[]? renk = null, object?[]? basSatiri = null)
        {
            const double bosluk = 2.5;
            var h = f.GetHeight() * 1.1;
            // Header cells print their text as is. Data cells are formatted by RaporTablo.Metin
            // for the column type, and a row shorter than the column list yields null for the
            // missing cells.
            var metin = gen.Select((g, i) => Bol(baslik ? hucre[i]?.ToString() ?? "" : RaporTablo.Metin(i < hucre.Length ? hucre[i] : null, t.Sutunlar[i].Tur, true), f, g - 2 * bosluk)).ToList();
            // All cells share one height: the tallest cell's line count × 1.1 × font height, plus
            // top and bottom padding.
            var boy = metin.Max(x => x.Count) * h + 2 * bosluk;
            // A row that does not fit moves whole to a new page. The nested header call passes no
            // basSatiri, so it cannot recurse again.
            if (_y + boy > _boy)
            {
                YeniSayfa();
                // Yeni sayfada sütun başlıkları yinelenir.
                if (basSatiri is not null) Satir(t, basSatiri, gen, _kucukKalin, XBrushes.Gainsboro, true);
            }
            var x = Kenar;
            for (var i = 0; i < gen.Length; i++)
            {
                var r = new XRect(x, _y, gen[i], boy);
                // A readable per-cell colour overrides the row background; a missing or unreadable
                // one falls back to zemin, and a null zemin leaves the cell unfilled.
                var z = CiktiMetin.Renk(renk is not null && i < renk.Length ? renk[i] : null) is { } c ? new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B)) : zemin;
                if (z is not null) _g.DrawRectangle(z, r);
                _g.DrawRectangle(XPens.Silver, r);
                // Only data cells of numeric column types are right-aligned; headers stay left.
                var sag = !baslik && CiktiMetin.Sayisal(t.Sutunlar[i].Tur);
                var y = _y + bosluk;
                foreach (var s in metin[i])
                {
                    _g.DrawString(s, f, XBrushes.Black, new XRect(x + bosluk, y, gen[i] - 2 * bosluk, h), sag ? XStringFormats.TopRight : XStringFormats.TopLeft);
                    y += h;
                }
                x += gen[i];
            }
            _y += boy;
        }

        private void Imzalar(IReadOnlyList<string> kisiler)
        {
            _y += 10;
            // The whole 70 pt signature block is kept on one page.
            Yer(70);
            // Each person gets an equal share of the width; Math.Max keeps an empty list from
            // dividing by zero.
            var g = _gen / Math.Max(1, kisiler.Count);
            for (var i = 0; i < kisiler.Count; i++)
            {
                var x = Kenar + i * g;
                _g.DrawString(kisiler[i], _kalin, XBrushes.Black, new XRect(x, _y, g - 12, 14), XStringFormats.TopCenter);
                _g.DrawString("Ad Soyad / İmza", _kucuk, XBrushes.DimGray, new XRect(x, _y + 14, g - 12, 12), XStringFormats.TopCenter);
                _g.DrawLine(XPens.Gray, x + 10, _y + 58, x + g - 22, _y + 58);
            }
            _y += 70;
        }

        /// <summary>Her sayfanın altına firma alt notu ve sayfa numarası yazılır.</summary>
        public byte[] Bitir()
        {
            // The last page's graphics are disposed first, since each page is reopened below for
            // its footer and the total page count is only known now.
            _g.Dispose();
            for (var i = 0; i < _d.PageCount; i++)
            {
                var s = _d.Pages[i];
                using var g = XGraphics.FromPdfPage(s);
                var y = s.Height.Point - Kenar + 6;
                var gen = s.Width.Point - 2 * Kenar;
                // Newlines in the footer note are flattened so it stays on one line. It gets the
                // width minus 70 pt to keep it clear of the right-aligned page number.
                if (m.Firma.AltNot.Length > 0)
                    g.DrawString(m.Firma.AltNot.Replace("\n", " "), _kucuk, XBrushes.DimGray, new XRect(Kenar, y, gen - 70, 10), XStringFormats.TopLeft);
                g.DrawString($"Sayfa {i + 1} / {_d.PageCount}", _kucuk, XBrushes.DimGray, new XRect(Kenar, y, gen, 10), XStringFormats.TopRight);
            }
            using var ms = new MemoryStream();
            _d.Save(ms);
            return ms.ToArray();
        }
    }

    /// <summary>PDF yazı tipi: Windows'ta Arial, Linux'ta DejaVu Sans (Türkçe harfler için gömülür).</summary>
    private sealed class Yazitipi : IFontResolver
    {
        private static readonly object Kilit = new();
        private static readonly Yazitipi Tek = new();

        public static void Kur()
        {
            // Registration is process-wide. The lock and null check make concurrent first calls
            // set it once, and a resolver already installed is left in place.
            lock (Kilit) if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = Tek;
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            => new(bold ? italic ? "kalin-italik" : "kalin" : italic ? "italik" : "normal");

        public byte[] GetFont(string faceName)
        {
            var (win, lin) = faceName switch
            {
                "kalin" => ("arialbd.ttf", "DejaVuSans-Bold.ttf"),
                "italik" => ("ariali.ttf", "DejaVuSans-Oblique.ttf"),
                "kalin-italik" => ("arialbi.ttf", "DejaVuSans-BoldOblique.ttf"),
                _ => ("arial.ttf", "DejaVuSans.ttf"),
            };
            var yol = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), win)
                : Path.Combine("/usr/share/fonts/truetype/dejavu", lin);
            // A missing styled file falls back to the regular face of the same platform.
            if (!File.Exists(yol)) yol = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf")
                : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
            // Without any usable font file, PDF output fails with an IsKuraliHatasi naming the
            // path.
            return File.Exists(yol) ? File.ReadAllBytes(yol) : throw new Ortak.IsKuraliHatasi("PDF için yazı tipi bulunamadı: " + yol);
        }
    }

    // --- Excel ---------------------------------------------------------------

    private static byte[] Xlsx(CiktiModeli m)
    {
        using var wb = new XLWorkbook();
        // Characters Excel rejects in sheet names are removed and the name is cut to 31
        // characters; an empty result becomes "Rapor".
        var ad = new string(m.Baslik.Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim();
        var ws = wb.Worksheets.Add(ad.Length == 0 ? "Rapor" : ad.Length > 31 ? ad[..31] : ad);
        if (m.Yatay) ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        var r = 1;
        // The logo is placed only when its header reads as PNG or JPEG, since that pixel size sets
        // the width at 48 height. A 300×150 logo becomes 96×48.
        if (m.LogoGoster && m.Firma.Logo is { } logo && CiktiMetin.Gorsel(logo) is { } gb)
        {
            // If adding the picture fails, the sheet is written without a logo and text starts in
            // row 1.
            try
            {
                ws.AddPicture(new MemoryStream(logo)).MoveTo(ws.Cell(1, 1)).WithSize(gb.Genislik * 48 / gb.Yukseklik, 48);
                ws.Row(1).Height = 40;
                r = 2;
            }
            catch { }
        }
        // Writes one text cell in column A at row r and advances r; titles, paragraphs and notes
        // all use it.
        void Satir(string metin, bool kalin = false, double boy = 10, bool italik = false)
        {
            var c = ws.Cell(r++, 1);
            c.Value = metin;
            c.Style.Font.Bold = kalin; c.Style.Font.Italic = italik; c.Style.Font.FontSize = boy;
        }
        if (m.Firma.Unvan.Length > 0) Satir(m.Firma.Unvan, true, 12);
        foreach (var s in m.Firma.IletisimSatirlari()) Satir(s, boy: 9);
        Satir(m.Baslik, true, 14);
        if (m.AltBaslik.Length > 0) Satir(m.AltBaslik);
        Satir(CiktiMetin.Kunye(m), boy: 9);
        r++;
        var enCok = 2;
        foreach (var p in m.Parcalar)
        {
            switch (p)
            {
                case CiktiAltBaslik a: Satir(a.Metin, true, 12); break;
                case CiktiParagraf pr: Satir(pr.Metin, pr.Kalin, italik: pr.Italik); break;
                case CiktiAlanlar al:
                    // Field labels go bold in column A, with values in column B.
                    foreach (var (e, d) in al.Liste) { ws.Cell(r, 1).Value = e; ws.Cell(r, 1).Style.Font.Bold = true; ws.Cell(r++, 2).Value = d; }
                    r++;
                    break;
                case CiktiImzalar im: r++; Satir(string.Join("        ", im.Kisiler.Select(k => k + ": ....................")), true); break;
                case CiktiTablo t:
                    var tb = t.Tablo;
                    if (tb.Baslik.Length > 0 && tb.Baslik != m.Baslik) Satir(tb.Baslik, true, 11);
                    if (tb.AltBaslik.Length > 0 && tb.AltBaslik != m.AltBaslik) Satir(tb.AltBaslik, boy: 9);
                    enCok = Math.Max(enCok, tb.Sutunlar.Count);
                    for (var i = 0; i < tb.Sutunlar.Count; i++)
                    {
                        var c = ws.Cell(r, i + 1);
                        c.Value = tb.Sutunlar[i].Ad;
                        c.Style.Font.Bold = true; c.Style.Fill.BackgroundColor = XLColor.LightGray;
                        // Column widths only grow, so a column shared by several tables fits the
                        // widest need: 14 units per width step, clamped to 8–60.
                        ws.Column(i + 1).Width = Math.Max(ws.Column(i + 1).Width, Math.Clamp(14 * tb.Sutunlar[i].Genislik, 8, 60));
                    }
                    r++;
                    foreach (var (satir, toplam, renk) in CiktiMetin.Satirlar(tb))
                    {
                        for (var i = 0; i < tb.Sutunlar.Count; i++)
                        {
                            var c = ws.Cell(r, i + 1);
                            // Cells past the end of a short row get null and stay empty.
                            Hucre(c, i < satir.Length ? satir[i] : null, tb.Sutunlar[i].Tur);
                            if (toplam) c.Style.Font.Bold = true;
                            if (CiktiMetin.Renk(renk is not null && i < renk.Length ? renk[i] : null) is { } rk)
                                c.Style.Fill.BackgroundColor = XLColor.FromArgb(rk.A, rk.R, rk.G, rk.B);
                        }
                        r++;
                    }
                    if (tb.Not.Length > 0) Satir(tb.Not, italik: true, boy: 9);
                    r++;
                    break;
            }
        }
        if (m.ResmiNot.Length > 0) Satir(m.ResmiNot, italik: true, boy: 8);
        if (m.Firma.AltNot.Length > 0) Satir(m.Firma.AltNot, italik: true, boy: 8);
        // Column A holds headings and labels, so it is kept at least 18 wide.
        if (ws.Column(1).Width < 18) ws.Column(1).Width = 18;
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>Hücreye ham değer yazılır (sayı sayı, tarih tarih kalır); biçim sütun türünden.</summary>
    private static void Hucre(IXLCell c, object? v, SutunTuru t)
    {
        switch (v)
        {
            case null: return;
            // Para integers are stored in hundredths, so 12345 becomes 123.45. These typed cases
            // must stay above the general numeric case, which would otherwise catch them.
            case long or int when t == SutunTuru.Para:
                c.Value = Convert.ToDouble(v) / 100; c.Style.NumberFormat.Format = "#,##0.00"; break;
            case long or int when t == SutunTuru.Sure:
                c.Value = Ortak.Tarih.Sure(Convert.ToInt32(v)); c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right; break;
            case decimal or double or float or int or long:
                c.Value = Convert.ToDouble(v);
                // Percentages show one decimal, fractional types up to four, and integers none.
                c.Style.NumberFormat.Format = t == SutunTuru.Yuzde ? "0.0" : v is decimal or double or float ? "#,##0.####" : "#,##0";
                break;
            // DateOnly is written as midnight of that day with a date-only format.
            case DateOnly d: c.Value = d.ToDateTime(TimeOnly.MinValue); c.Style.NumberFormat.Format = "dd.MM.yyyy"; break;
            // DateTime shows the time unless the column type is Tarih.
            case DateTime dt: c.Value = dt; c.Style.NumberFormat.Format = t == SutunTuru.Tarih ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm"; break;
            // Anything else is written as the text RaporTablo.Metin produces.
            default: c.Value = RaporTablo.Metin(v, t); break;
        }
    }

    // --- Word ----------------------------------------------------------------

    private static byte[] Docx(CiktiModeli m)
    {
        using var ms = new MemoryStream();
        // Disposing the document at the end of this block writes the package into ms before
        // ToArray reads it.
        using (var d = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            var ana = d.AddMainDocumentPart();
            var govde = new W.Body();
            ana.Document = new W.Document(govde);
            // As in Excel, the logo is embedded only when Gorsel can read its type and size.
            if (m.LogoGoster && m.Firma.Logo is { } logo && CiktiMetin.Gorsel(logo) is { } gb)
                govde.Append(new W.Paragraph(new W.Run(Logo(ana, logo, gb))));
            if (m.Firma.Unvan.Length > 0) govde.Append(Par(m.Firma.Unvan, true, boy: 12));
            foreach (var s in m.Firma.IletisimSatirlari()) govde.Append(Par(s, boy: 8));
            govde.Append(Par(m.Baslik, true, boy: 16));
            if (m.AltBaslik.Length > 0) govde.Append(Par(m.AltBaslik));
            govde.Append(Par(CiktiMetin.Kunye(m), boy: 8));
            foreach (var p in m.Parcalar)
            {
                switch (p)
                {
                    case CiktiAltBaslik a: govde.Append(Par(a.Metin, true, boy: 12)); break;
                    case CiktiParagraf pr: govde.Append(Par(pr.Metin, pr.Kalin, pr.Italik)); break;
                    case CiktiAlanlar al:
                        // Fields become a borderless two-column table with label and value widths
                        // in a 1:2.5 ratio.
                        govde.Append(Tablo([.. al.Liste.Select(x => new[] { Goz(x.Etiket, true), Goz(x.Deger) })], [1, 2.5], false));
                        break;
                    case CiktiTablo t:
                        var tb = t.Tablo;
                        if (tb.Baslik.Length > 0 && tb.Baslik != m.Baslik) govde.Append(Par(tb.Baslik, true, boy: 11));
                        if (tb.AltBaslik.Length > 0 && tb.AltBaslik != m.AltBaslik) govde.Append(Par(tb.AltBaslik, boy: 8));
                        var satirlar = new List<W.TableCell[]> { tb.Sutunlar.Select(s => Goz(s.Ad, true, golge: "D9D9D9")).ToArray() };
                        // Cell text is formatted as in the PDF; a readable cell colour becomes an
                        // RRGGBB shading, dropping alpha.
                        foreach (var (satir, toplam, renk) in CiktiMetin.Satirlar(tb))
                            satirlar.Add(tb.Sutunlar.Select((s, i) => Goz(RaporTablo.Metin(i < satir.Length ? satir[i] : null, s.Tur, true), toplam,
                                sag: CiktiMetin.Sayisal(s.Tur), golge: renk is not null && i < renk.Length && CiktiMetin.Renk(renk[i]) is { } c ? $"{c.R:X2}{c.G:X2}{c.B:X2}" : null)).ToArray());
                        govde.Append(Tablo(satirlar, tb.Sutunlar.Select(s => s.Genislik).ToArray(), true));
                        if (tb.Not.Length > 0) govde.Append(Par(tb.Not, italik: true, boy: 8));
                        break;
                    case CiktiImzalar im:
                        govde.Append(Par(""));
                        // Signatures form a borderless two-row table: names, then a caption pushed
                        // down by three line breaks to leave room for signing.
                        govde.Append(Tablo([im.Kisiler.Select(k => Goz(k, true)).ToArray(), im.Kisiler.Select(_ => Goz("\n\n\nAd Soyad / İmza")).ToArray()],
                            im.Kisiler.Select(_ => 1d).ToArray(), false));
                        break;
                }
            }
            if (m.ResmiNot.Length > 0) govde.Append(Par(m.ResmiNot, italik: true, boy: 8));
            // A4 in twentieths of a point, with width and height swapped for landscape; margins
            // are 1000 on each side.
            var bolum = new W.SectionProperties(
                new W.PageSize { Width = m.Yatay ? 16838U : 11906U, Height = m.Yatay ? 11906U : 16838U, Orient = m.Yatay ? W.PageOrientationValues.Landscape : W.PageOrientationValues.Portrait },
                new W.PageMargin { Top = 1000, Bottom = 1000, Left = 1000U, Right = 1000U });
            // A footer part is created only when the firm has a footer note.
            if (m.Firma.AltNot.Length > 0)
            {
                var alt = ana.AddNewPart<FooterPart>();
                alt.Footer = new W.Footer(Par(m.Firma.AltNot, italik: true, boy: 8));
                bolum.PrependChild(new W.FooterReference { Type = W.HeaderFooterValues.Default, Id = ana.GetIdOfPart(alt) });
            }
            // Section properties are appended last, after all body content.
            govde.Append(bolum);
        }
        return ms.ToArray();
    }

    private static W.Paragraph Par(string metin, bool kalin = false, bool italik = false, double boy = 10, bool sag = false)
    {
        var rp = new W.RunProperties();
        if (kalin) rp.Append(new W.Bold());
        if (italik) rp.Append(new W.Italic());
        // Word sizes are in half-points, so 8.5 pt becomes 17.
        rp.Append(new W.FontSize { Val = ((int)(boy * 2)).ToString() });
        var run = new W.Run(rp);
        // Newlines become line breaks inside one run; preserved spacing keeps leading and trailing
        // spaces.
        var satirlar = metin.Replace("\r", "").Split('\n');
        for (var i = 0; i < satirlar.Length; i++)
        {
            if (i > 0) run.Append(new W.Break());
            run.Append(new W.Text(satirlar[i]) { Space = SpaceProcessingModeValues.Preserve });
        }
        // Adds 3 pt (60 twentieths) after each paragraph.
        var pp = new W.ParagraphProperties(new W.SpacingBetweenLines { After = "60" });
        if (sag) pp.Append(new W.Justification { Val = W.JustificationValues.Right });
        return new W.Paragraph(pp, run);
    }

    private static W.TableCell Goz(string metin, bool kalin = false, bool sag = false, string? golge = null)
    {
        var tc = new W.TableCell();
        if (golge is not null) tc.Append(new W.TableCellProperties(new W.Shading { Val = W.ShadingPatternValues.Clear, Fill = golge }));
        tc.Append(Par(metin, kalin, boy: 8.5, sag: sag));
        return tc;
    }

    private static W.Table Tablo(List<W.TableCell[]> satirlar, double[] oran, bool cizgili)
    {
        // Builds each border edge, either single grey lines or none, depending on cizgili.
        W.BorderType K<T>() where T : W.BorderType, new() => new T { Val = cizgili ? W.BorderValues.Single : W.BorderValues.None, Size = 4, Color = "A0A0A0" };
        // Width 5000 in fiftieths of a percent spans the full text width.
        var t = new W.Table(new W.TableProperties(
            new W.TableWidth { Type = W.TableWidthUnitValues.Pct, Width = "5000" },
            new W.TableBorders(K<W.TopBorder>(), K<W.LeftBorder>(), K<W.BottomBorder>(), K<W.RightBorder>(), K<W.InsideHorizontalBorder>(), K<W.InsideVerticalBorder>())));
        var top = oran.Sum(x => x > 0 ? x : 1);
        // Grid columns share 9900 twips, close to the 11906-twip portrait width minus the two
        // 1000-twip margins. Non-positive ratios count as 1, so ratios 1 and 2.5 give 2828 and
        // 7071.
        t.Append(new W.TableGrid(oran.Select(o => new W.GridColumn { Width = ((int)(9900 * (o > 0 ? o : 1) / top)).ToString() })));
        foreach (var s in satirlar) t.Append(new W.TableRow(s));
        return t;
    }

    /// <summary>Logoyu 48 pt yüksekliğinde satır içi görsel olarak ekler.</summary>
    private static W.Drawing Logo(MainDocumentPart ana, byte[] logo, GorselBilgi gb)
    {
        // The image part type follows the format Gorsel detected.
        var parca = ana.AddImagePart(gb.Tur == "PNG" ? ImagePartType.Png : ImagePartType.Jpeg);
        parca.FeedData(new MemoryStream(logo));
        var id = ana.GetIdOfPart(parca);
        // 12700 EMUs per point makes 48 pt equal 609600; width follows the aspect ratio, so a
        // 200×100 logo gets 1219200.
        long boy = 48 * 12700, gen = boy * gb.Genislik / gb.Yukseklik;
        return new W.Drawing(new DW.Inline(
            new DW.Extent { Cx = gen, Cy = boy },
            new DW.DocProperties { Id = 1U, Name = "Logo" },
            new A.Graphic(new A.GraphicData(new PIC.Picture(
                new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = "logo" }, new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(new A.Blip { Embed = id }, new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = gen, Cy = boy }),
                    new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
        { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });
    }

    // --- CSV -----------------------------------------------------------------

    /// <summary>Excel'in Türkçe ayarına uygun: ";" ayraç, virgüllü sayı, UTF-8 BOM. Alanlar ve tablolar sırayla.</summary>
    private static byte[] Csv(CiktiModeli m)
    {
        var sb = new StringBuilder();
        // Fields containing a separator, quote or line break are quoted, with inner quotes
        // doubled.
        static string A(string s) => s.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        void Satir(IEnumerable<string> l) => sb.Append(string.Join(";", l.Select(A))).Append("\r\n");
        foreach (var p in m.Parcalar)
        {
            // Field lists become two-column rows without a header.
            if (p is CiktiAlanlar al) foreach (var (e, d) in al.Liste) Satir([e, d]);
            if (p is not CiktiTablo { Tablo: var t }) continue;
            // A blank line separates a table from anything written before it.
            if (sb.Length > 0) sb.Append("\r\n");
            Satir(t.Sutunlar.Select(s => s.Ad));
            // The total row from Satirlar is written too, with its flags ignored.
            foreach (var (satir, _, _) in CiktiMetin.Satirlar(t))
                Satir(t.Sutunlar.Select((s, i) => RaporTablo.Metin(i < satir.Length ? satir[i] : null, s.Tur)));
        }
        // The UTF-8 BOM is prepended ahead of the text bytes.
        return [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(sb.ToString())];
    }
}
