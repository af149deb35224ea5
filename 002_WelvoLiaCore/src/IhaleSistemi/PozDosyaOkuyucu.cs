/*
 * Reads an official item and unit price list from PDF or spreadsheet bytes into a PozOkuma. The
 * result holds the file's SHA-256, its format, candidate rows with item number, description,
 * normalized unit and price in kuruş, and a guess at issuing body, list name, year and period. The
 * format comes from the "%PDF" header, not the extension. Other files go to ExcelOku, with ".txt"
 * handled as CSV. Both readers fill o.Satirlar and return heading text for Tahmin, and
 * PozDenetim.Denetle checks the result last.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Resmî poz / birim fiyat listesini (PDF, Excel, CSV) okur ve denetler; hiçbir şey kaydetmez.
/// Fiyatlar kuruşa çevrilir, birimler tek yazıma getirilir.
/// </summary>
public static class PozDosyaOkuyucu
{
    /// <summary>
    /// Turkish culture for lowercasing, so that "I" and "İ" fold the Turkish way in BirimNorm and
    /// Tahmin.
    /// </summary>
    private static readonly CultureInfo Tr = new("tr-TR");

    // Satır başındaki poz numarası: 15.100.1001, Y.16.050/01, 04.613/1A…
    private static readonly Regex PozBas = new(@"^(?=\S*\d)[0-9A-ZÇĞİÖŞÜ][0-9A-Za-zÇĞİÖŞÜ]*(?:[./\-][0-9A-Za-z]+)+$");
    // Satır sonundaki "birim fiyat": … m³ 1.234,56
    private static readonly Regex BirimFiyat = new(@"^(?<on>.*?)\s*(?<birim>\S+)\s+(?<fiyat>\d{1,3}(?:\.\d{3})+,\d{2}|\d+,\d{2})$");

    public static PozOkuma Oku(byte[] veri, string dosyaAd)
    {
        if (veri.Length == 0) throw new IsKuraliHatasi("Dosya boş.");
        var o = new PozOkuma
        {
            DosyaAd = dosyaAd,
            Sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(veri)).ToLowerInvariant()
        };
        var uzanti = Path.GetExtension(dosyaAd).ToLowerInvariant();
        // The header check needs more than 4 bytes, so a tiny file goes to the spreadsheet reader.
        var basMetin = veri.Length > 4 && veri[0] == '%' && veri[1] == 'P' && veri[2] == 'D' && veri[3] == 'F'
            ? PdfOku(veri, o) : ExcelOku(veri, uzanti is ".txt" ? ".csv" : uzanti, o);
        o.Tahmin = Tahmin(dosyaAd, basMetin);
        PozDenetim.Denetle(o);
        return o;
    }

    /// <summary>Birim yazımını birleştirir: m2 → m², adet → Ad, kg → Kg…</summary>
    public static string BirimNorm(string birim)
    {
        // Trailing dots are removed first, so "Adet." becomes "Adet", lowercases to "adet" and
        // maps to "Ad"; unknown units come back trimmed in their original case.
        var b = birim.Trim().TrimEnd('.');
        return b.ToLower(Tr) switch
        {
            "m2" or "m^2" => "m²", "m3" or "m^3" => "m³", "mt" or "metre" => "m",
            "ad" or "adet" => "Ad", "kg" => "Kg", "ton" or "t" => "Ton", "lt" or "l" or "litre" => "Lt",
            "sa" or "saat" => "Sa",
            _ => b
        };
    }

    /// <summary>TL yazısını kuruşa çevirir ("1.234,56" → 123456); okunamazsa null.</summary>
    public static long? Kurus(string metin) => Para.Oku(metin, out var k) ? k : null;

    /// <summary>"Poz No" ve "Birim Fiyat" başlıklı her sayfayı okur; başlıktan önceki metni döndürür.</summary>
    private static List<string> ExcelOku(byte[] veri, string uzanti, PozOkuma o)
    {
        using var k = ExcelKitap.Ac(veri, uzanti, true);
        // The format recorded is the workbook type reported by ExcelKitap, so a ".txt" file is not
        // recorded as "txt".
        o.Bicim = k.Tur;
        var basMetin = new List<string>();
        foreach (var sh in k.Sayfalar)
        {
            int bas = 0;
            var sut = new Dictionary<string, int>();
            // The header search stops at the first row, within the first 40 rows and columns, that
            // has both an item column and a price column. The else-if chain gives each cell at
            // most one role, and the first cell wins for each role. The unit column needs an exact
            // "birim" or "birimi", so a "Birim Fiyat" heading becomes the price column.
            for (int r = 1; r <= Math.Min(sh.SonSatir, 40) && bas == 0; r++)
            {
                var baslik = new Dictionary<string, int>();
                var satir = new List<string>();
                for (int c = 1; c <= Math.Min(sh.SonSutun, 40); c++)
                {
                    var m = sh.Al(r, c).Metin;
                    if (m != "") satir.Add(m);
                    var v = TeklifCetveli.Norm(m);
                    if (v.Contains("poz") && !baslik.ContainsKey("poz")) baslik["poz"] = c;
                    else if ((v.Contains("tanım") || v.Contains("tanimi") || v.Contains("açıklama")
                              || v.Contains("iş kalemi") || v.Contains("adı")) && !baslik.ContainsKey("tanim")) baslik["tanim"] = c;
                    else if ((v == "birim" || v == "birimi" || v.Contains("ölçü")) && !baslik.ContainsKey("birim")) baslik["birim"] = c;
                    else if (v.Contains("fiyat") && !baslik.ContainsKey("fiyat")) baslik["fiyat"] = c;
                }
                // Non-empty rows above the header are kept as heading text for Tahmin.
                if (baslik.ContainsKey("poz") && baslik.ContainsKey("fiyat")) { bas = r; sut = baslik; }
                else if (satir.Count > 0) basMetin.Add(string.Join(" ", satir));
            }
            // A sheet without a header row is skipped; if no sheet yields rows, the check after
            // the loop throws.
            if (bas == 0) continue;
            int bosArda = 0;
            for (int r = bas + 1; r <= sh.SonSatir; r++)
            {
                var no = sh.Al(r, sut["poz"]).Metin.Trim();
                // 30'dan fazla ardışık boş satırda sayfa biter
                if (no == "") { if (++bosArda > 30) break; continue; }
                bosArda = 0;
                var fh = sh.Al(r, sut["fiyat"]);
                var fiyat = fh.Sayi is { } f ? Para.Kurus(f) : Kurus(fh.Metin);   // CSV hücresi yalnız metindir
                // The location gets the sheet name only when the workbook has more than one sheet;
                // a negative or unreadable price is stored as null.
                o.Satirlar.Add(new PozAday
                {
                    Satir = r, Yer = k.Sayfalar.Count > 1 ? sh.Ad + ":" + r : r.ToString(), PozNo = no,
                    Tanim = sut.TryGetValue("tanim", out var tc) ? sh.Al(r, tc).Metin : "",
                    Birim = sut.TryGetValue("birim", out var bc) ? BirimNorm(sh.Al(r, bc).Metin) : "",
                    Fiyat = fiyat is >= 0 ? fiyat : null
                });
            }
        }
        if (o.Satirlar.Count == 0)
            throw new IsKuraliHatasi("Dosyada \"Poz No\" ve \"Birim Fiyat\" başlıkları bulunamadı.");
        return basMetin;
    }

    /// <summary>PDF metnini satırlara dizer; poz numarasıyla başlayan satır yeni pozdur,
    /// tanım alt satırlara taşabilir, birim ve fiyat satır sonundadır. İlk sayfanın ilk satırlarını döndürür.</summary>
    private static List<string> PdfOku(byte[] veri, PozOkuma o)
    {
        o.Bicim = "pdf";
        var basMetin = new List<string>();
        PdfDocument pdf;
        // Any open failure becomes a business-rule error that carries the library's message.
        try { pdf = PdfDocument.Open(veri); }
        catch (Exception e) { throw new IsKuraliHatasi("PDF okunamadı (bozuk ya da parola korumalı): " + e.Message); }
        using (pdf)
        {
            o.SayfaSayisi = pdf.NumberOfPages;
            int n = 0;
            foreach (var sayfa in pdf.GetPages())
            {
                // Reset for each page, so a description never continues onto the next page.
                PozAday? acik = null;
                // Aynı taban çizgisindeki kelimeler bir satırdır.
                var satirlar = new List<(double Y, List<UglyToad.PdfPig.Content.Word> Kelimeler)>();
                // Words go top to bottom. A word joins the current line when its baseline is
                // within max(2, half its height) of the line's first word, so a 10-unit-high word
                // allows 5 units.
                foreach (var w in sayfa.GetWords().OrderByDescending(w => w.BoundingBox.Bottom))
                {
                    if (satirlar.Count > 0 && Math.Abs(satirlar[^1].Y - w.BoundingBox.Bottom) <= Math.Max(2, w.BoundingBox.Height / 2))
                        satirlar[^1].Kelimeler.Add(w);
                    else satirlar.Add((w.BoundingBox.Bottom, [w]));
                }
                foreach (var (_, kelimeler) in satirlar)
                {
                    var satir = string.Join(" ", kelimeler.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)).Trim();
                    // The first 30 lines of page 1 serve as heading text for Tahmin.
                    if (sayfa.Number == 1 && basMetin.Count < 30) basMetin.Add(satir);
                    var ilk = satir.Split(' ')[0];
                    string kalan;
                    // A new item starts when the first token contains a digit, begins with a digit
                    // or capital letter and has at least one part joined by ".", "/" or "-", as in
                    // "15.100.1001".
                    if (PozBas.IsMatch(ilk))
                    {
                        acik = new PozAday { Satir = ++n, Yer = "s." + sayfa.Number, PozNo = ilk };
                        o.Satirlar.Add(acik);
                        kalan = satir[ilk.Length..].Trim();
                    }
                    else if (acik != null) kalan = satir;
                    else continue;
                    // The last two tokens must be a unit and a price with exactly two decimals,
                    // optionally with thousand dots. Until they appear, each line extends the
                    // description of the open item.
                    var m = BirimFiyat.Match(kalan);
                    if (!m.Success) { acik.Tanim = (acik.Tanim + " " + kalan).Trim(); continue; }
                    acik.Tanim = (acik.Tanim + " " + m.Groups["on"].Value).Trim();
                    acik.Birim = BirimNorm(m.Groups["birim"].Value);
                    acik.Fiyat = Kurus(m.Groups["fiyat"].Value);
                    // Closing the item makes the lines that follow, up to the next item number, be
                    // ignored.
                    acik = null;
                }
            }
        }
        if (o.Satirlar.Count == 0)
            throw new IsKuraliHatasi("PDF'te poz satırı bulunamadı (taranmış görüntü olabilir; metin içeren PDF gerekir).");
        return basMetin;
    }

    /// <summary>Dosya adından ve başlık metninden kurum, liste adı, yıl ve dönem tahmini.</summary>
    private static PozTahmin Tahmin(string dosyaAd, List<string> basMetin)
    {
        var t = (dosyaAd + "\n" + string.Join("\n", basMetin)).ToLower(Tr);
        string kurum = t.Contains("çşb") || t.Contains("yüksek fen") || (t.Contains("çevre") && t.Contains("şehircilik"))
            ? "ÇŞB — Yüksek Fen Kurulu"
            : t.Contains("karayolları") ? "Karayolları Genel Müdürlüğü"
            : t.Contains("devlet su işleri") || Regex.IsMatch(t, @"\bdsi\b") ? "Devlet Su İşleri"
            : t.Contains("iller bankası") ? "İller Bankası" : "";
        // The first year from 1990 to 2099 found in the file name or heading becomes the year.
        var y = Regex.Match(t, @"\b(199\d|20\d{2})\b");
        // A month name from Tarih.AyAdi is used as the period first, then "N. dönem", and
        // otherwise the period is empty.
        var ay = Enumerable.Range(1, 12).Select(Tarih.AyAdi).FirstOrDefault(a => Regex.IsMatch(t, @"\b" + a.ToLower(Tr) + @"\b"));
        var d = Regex.Match(t, @"\b(\d)\s*\.\s*dönem");
        // The list name is the first heading line that mentions "fiyat" but not "poz", cut to 160
        // characters.
        var ad = basMetin.FirstOrDefault(x => x.ToLower(Tr).Contains("fiyat") && !x.ToLower(Tr).Contains("poz")) ?? "";
        return new PozTahmin(kurum, ad.Length > 160 ? ad[..160] : ad, y.Success ? int.Parse(y.Value) : null,
            ay ?? (d.Success ? d.Groups[1].Value + ". dönem" : ""));
    }
}
