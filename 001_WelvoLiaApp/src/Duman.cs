using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.App.Sayfalar;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;

namespace WelvoLia.App;

public static partial class Duman
{
    /// <summary>
    /// Ekran ve yazıcı çıktılarını gözle denetler. Beklenmeyen bir hatada
    /// çıkış kodu 2'dir.
    /// </summary>
    public static int Calistir(Application app, string klasor)
    {
        Directory.CreateDirectory(klasor);
        Gunluk.Klasor = Path.Combine(klasor, "gunluk");

        // Start at 1 so an exit with no result assigned is not reported as success.
        int kod = 1;
        var beklenmeyen = new List<string>();
        // Dispatcher errors are marked handled so the run goes on to later pages; they are
        // collected here and also shown in Ui.Hatalar.
        app.DispatcherUnhandledException += (_, e) =>
        {
            beklenmeyen.Add(e.Exception.ToString());
            Ui.Hatalar.Add("YAKALANMAYAN: " + e.Exception);
            e.Handled = true;
        };

        // The whole run happens inside Startup so it has a live dispatcher; Shutdown in finally
        // always ends app.Run, even when Yurut throws.
        app.Startup += async (_, _) =>
        {
            try { kod = await Yurut(klasor); }
            catch (Exception e)
            {
                File.WriteAllText(Path.Combine(klasor, "hata.txt"), e.ToString());
                kod = 2;
            }
            finally { app.Shutdown(kod); }
        };
        app.Run();
        return kod;
    }

    private static async Task Bekle(int ms = 450)
    {
        await Task.Delay(ms);
        // Waiting at ApplicationIdle lets pending layout and render work finish, so a screenshot
        // taken next sees the settled page; the delay alone does not guarantee that.
        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private static void Sabitle(Window w, double gen, double yuk)
    {
        if (w.Content is FrameworkElement k)
        {
            k.Width = gen;
            k.Height = yuk;
            k.HorizontalAlignment = HorizontalAlignment.Left;
            k.VerticalAlignment = VerticalAlignment.Top;
        }
    }

    private static readonly List<Arayuz.KontrastDenetimi.Sorun> _kontrast = [];

    private static void KontrastOlc(Window w, string ekran)
    {
        try
        {
            w.UpdateLayout();
            _kontrast.AddRange(Arayuz.KontrastDenetimi.Denetle(w, Hizmetler.Uygulama.Mevcut.Tema, ekran));
        }
        catch (Exception e)
        {
            Arayuz.Ui.Hatalar.Add("BEKLENMEYEN: kontrast denetimi " + ekran + ": " + e.Message);
        }
    }

    /// <summary>Ciddi: pasif olmayan ve oranı eşiğin belirgin biçimde altında kalan sorun.</summary>
    private static bool Ciddi(Arayuz.KontrastDenetimi.Sorun k) =>
        !k.Pasif && k.Oran < (k.Esik >= 4.5 ? 3.0 : 2.2);

    /// <summary>scale ile değil RenderTargetBitmap DPI'ı ile büyütür:
    /// scale vektörleri piksele yuvarlayınca ince çizgiler kalın görünür.</summary>
    private static void Cek(Window w, string dosya, double olcek = 0.75)
    {
        KontrastOlc(w, Path.GetFileNameWithoutExtension(dosya));
        w.UpdateLayout();
        var k = (FrameworkElement)w.Content;
        // Sabitlenmiş içerik (ör. 1250x720) açık genişlikte yeniden ölçülür
        if (!double.IsNaN(k.Width) && !double.IsNaN(k.Height))
        {
            var oz = new Size(k.Width, k.Height);
            k.Measure(oz);
            k.Arrange(new Rect(oz));
        }

        int en = (int)Math.Max(1, k.ActualWidth), boy = (int)Math.Max(1, k.ActualHeight);
        // DPI is raised only when enlarging; for olcek below 1 the bitmap is taken at 96 and
        // shrunk afterwards, e.g. 0.75 turns 1250x720 into about 938x540.
        double dpi = olcek > 1 ? 96 * olcek : 96;
        var rtb = new RenderTargetBitmap((int)(en * dpi / 96.0), (int)(boy * dpi / 96.0), dpi, dpi,
            PixelFormats.Pbgra32);
        // RenderTargetBitmap starts transparent, so the window background is drawn first; without
        // it, pages with no background of their own come out see-through in the PNG.
        var zemin = new DrawingVisual();
        using (var c = zemin.RenderOpen())
            c.DrawRectangle(w.Background, null, new Rect(0, 0, en, boy));
        rtb.Render(zemin);
        rtb.Render(k);

        BitmapSource sonuc = olcek < 1
            ? new TransformedBitmap(rtb, new ScaleTransform(olcek, olcek)) : rtb;
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(sonuc));
        using (var fs = File.Create(dosya)) enc.Save(fs);

        // The manual Measure/Arrange above bypasses normal layout; invalidating hands the element
        // back to the layout system for the next pass.
        k.InvalidateMeasure();
    }

    private static string tanitimKlasor(string klasor)
    {
        string d = Path.Combine(klasor, "tanitim");
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Prices are multiplied by k and written in tr-TR format, e.g. 250 with k = 1.1 gives
    /// "275,00"; y is not used here.
    /// </summary>
    internal static string OrnekPozListesi(int y, decimal k) =>
        "Poz No;Tanımı;Birimi;Birim Fiyatı\r\n" + string.Join("\r\n", new (string, string, string, decimal)[]
        {
            ("10.100.1001", "Usta (SENTETİK)", "Sa", 250m),
            ("10.100.1062", "Düz işçi (SENTETİK)", "Sa", 180m),
            ("10.130.1002", "Çimento (SENTETİK)", "ton", 3600m),
            ("10.130.1501", "Kum (SENTETİK)", "m³", 650m),
            ("19.100.1013", "Beton pompası (SENTETİK)", "Sa", 4200m),
        }.Select(x => $"{x.Item1};{x.Item2};{x.Item3};{(x.Item4 * k).ToString("#,##0.00", new CultureInfo("tr-TR"))}")) + "\r\n";

    private sealed record SayfaSonuc(string Anahtar, string Ad, long Ms, List<string> Hatalar);
}
