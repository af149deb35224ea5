/*
 * Reads text from image files and from the first pages of PDF files using the Windows built-in OCR
 * engine. Both public readers turn the path into a full path, open it as a StorageFile and hand a
 * random-access stream to Oku. For PDFs, each page is first rendered into an in-memory stream. Oku
 * scales the bitmap, recognizes it and joins the lines. Motor creates a new engine on every call,
 * preferring Turkish.
 */
using System.IO;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace WelvoLia.App.Hizmetler;

public static class BelgeOcr
{
    /// <summary>
    /// Returns null on Windows older than build 10240 or on any exception. Exceptions are also
    /// logged, so callers can test availability without catching.
    /// </summary>
    static OcrEngine? Motor()
    {
        try
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240, 0))
            {
                return null;
            }

            Language lang = new("tr");
            return OcrEngine.IsLanguageSupported(lang)
                ? OcrEngine.TryCreateFromLanguage(lang)
                : OcrEngine.TryCreateFromUserProfileLanguages();
        }
        catch (Exception ex)
        {
            Gunluk.Yaz("ocr: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Builds a new engine every time it is read.
    /// </summary>
    public static bool Var => Motor() != null;

    /// <summary>
    /// Reports Turkish support only; Var may still be true through the profile-language fallback.
    /// </summary>
    public static bool Turkce
    {
        get
        {
            try
            {
                return OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240, 0)
                    && OcrEngine.IsLanguageSupported(new Language("tr"));
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Bir görüntü akışından Windows yerleşik metin tanıma ile metin okur.</summary>
    static async Task<string> Oku(IRandomAccessStream st)
    {
        // A missing engine becomes a user-facing IsKuraliHatasi.
        OcrEngine? motor = Motor() ?? throw new IsKuraliHatasi("Bu bilgisayarda Windows metin tanıma (OCR) kullanılamıyor.");
        BitmapDecoder dec = await BitmapDecoder.CreateAsync(st);
        double buyuk = Math.Max(dec.PixelWidth, dec.PixelHeight);
        double enBuyuk = OcrEngine.MaxImageDimension;
        // Only shrinks, never enlarges: if the longer side is twice MaxImageDimension, oran is 0.5
        // and both sides halve. The inner Math.Max avoids dividing by zero on an empty image.
        double oran = Math.Min(1.0, enBuyuk / Math.Max(1, buyuk));
        BitmapTransform aktarim = new()
        {
            ScaledWidth = (uint)Math.Max(1, dec.PixelWidth * oran),
            ScaledHeight = (uint)Math.Max(1, dec.PixelHeight * oran),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        using SoftwareBitmap bmp = await dec.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, aktarim,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        OcrResult sonuc = await motor.RecognizeAsync(bmp);
        // An image with no recognized text yields an empty string.
        return string.Join("\n", sonuc.Lines.Select(l => l.Text));
    }

    public static async Task<string> GoruntuMetni(string yol)
    {
        StorageFile dosya = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(yol));
        using IRandomAccessStream st = await dosya.OpenAsync(FileAccessMode.Read);
        return await Oku(st);
    }

    /// <summary>PDF'in ilk sayfalarını görüntüye çizdirip Windows yerleşik metin tanıma ile okur.</summary>
    public static async Task<string> PdfGoruntuMetni(string yol, int enCokSayfa = 3)
    {
        StorageFile dosya = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(yol));
        PdfDocument belge = await PdfDocument.LoadFromFileAsync(dosya);
        var parcalar = new List<string>();
        // With the default of 3, a ten-page PDF has only pages 0 to 2 read.
        for (uint s = 0; s < Math.Min(belge.PageCount, (uint)enCokSayfa); s++)
        {
            using PdfPage? sayfa = belge.GetPage(s);
            using InMemoryRandomAccessStream akis = new();
            // Width is capped at 2400 or the engine limit. A tall page can still exceed the limit
            // in height, so Oku scales it.
            await sayfa!.RenderToStreamAsync(akis, new PdfPageRenderOptions { DestinationWidth = Math.Min(OcrEngine.MaxImageDimension, 2400) });
            // Rendering leaves the position at the end, so the stream is rewound before decoding.
            akis.Seek(0);
            parcalar.Add(await Oku(akis));
        }
        // Page texts are joined in page order.
        return string.Join("\n", parcalar);
    }
}
