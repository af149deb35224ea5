using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WelvoLia.Core.Ortak;
using static WelvoLia.Core.Ortak.Kontrast;

namespace WelvoLia.App.Arayuz;

/// ---------------------------------------------------------------------------
/// Çalışma anında gerçek ağaçtan işlenmiş renkleri ölçen denetçi.
///
/// Görsel ağaçtaki görünür metinlerin yazı rengini, altındaki zemin katmanlarıyla
/// karıştırıp kontrast oranını ölçer. Formülü [Kontrast.cs]'te.
public static class KontrastDenetimi
{
    public sealed record Sorun(string Tema, string Ekran, string Metin,
        string Yazi, string Zemin, double Oran, double Esik, bool Pasif, string Yol);

    private static Renk C(Color c) => new(c.R, c.G, c.B);

    private static string Hex(Renk c)
        => $"#{(int)Math.Round(c.R):X2}{(int)Math.Round(c.G):X2}{(int)Math.Round(c.B):X2}";

    /// Penceredeki görünür TextBlock'ları tarar; eşiğin altında kalanları döner.
    public static List<Sorun> Denetle(Window w, string tema, string ekran)
    {
        var ss = new List<Sorun>();
        var gecici = new List<Expander>();

        // Daraltılmış Expander'lar geçici olarak açılır ki içerikleri de ölçülsün;
        // sonda geri kapatılır.
        // ÖNCE TOPLA (ToList), sonra aç: yinelenirken görsel ağaç sayısı değişirse
        // .NET InvalidOperationException fırlatır ve döngü de kapatmayı atlardı.
        foreach (Expander ex in Altlar<Expander>(w).ToList())
            if (!ex.IsExpanded && ex.IsVisible) { ex.IsExpanded = true; gecici.Add(ex); }
        // Layout is forced so the newly opened content has visibility and actual sizes before it
        // is measured.
        if (gecici.Count > 0) w.UpdateLayout();

        // The finally block closes the opened Expanders even if measuring throws.
        try
        {
            // 1) Pencere zemini; düz renk değilse beyaz sayılır
            Renk pencere;
            if (w.Background is SolidColorBrush pz) pencere = C(pz.Color);
            else pencere = new Renk(255, 255, 255);

            // Listed first so the traversal is not running while text blocks are read.
            foreach (TextBlock tb in Altlar<TextBlock>(w).ToList())
            {
                if (!tb.IsVisible || tb.ActualWidth < 1 || tb.ActualHeight < 1) continue;
                string yazi = Yazi(tb);
                if (string.IsNullOrWhiteSpace(yazi)) continue;
                if (tb.Foreground is not SolidColorBrush ys) continue;

                Renk? zemin = Zemin(tb, pencere, out double dis);
                if (zemin is not { } z) continue;

                // Yazı rengi, kendi saydamlığı ve ara öğelerin opaklığıyla zemine karıştırılır.
                Renk fon = Karistir(
                    C(ys.Color), ys.Color.A / 255.0 * ((Brush)ys).Opacity * dis, z);
                // Icon fonts are detected by family name and get a different threshold.
                bool ikon = tb.FontFamily.Source.Contains("Icons", StringComparison.OrdinalIgnoreCase)
                            || tb.FontFamily.Source.Contains("MDL2", StringComparison.OrdinalIgnoreCase);
                double esik = Kontrast.Esik(tb.FontSize,
                    tb.FontWeight.ToOpenTypeWeight() >= 600, ikon);
                double oran = Kontrast.Oran(fon, z);
                // A 0.005 tolerance keeps ratios that round up to the threshold from being
                // reported.
                if (oran + 0.005 < esik)
                    ss.Add(new Sorun(tema, ekran,
                        yazi.Length > 60 ? yazi[..60] + "…" : yazi,
                        Hex(fon), Hex(z), Math.Round(oran, 2), esik,
                        Pasif: !tb.IsEnabled || dis < 0.99, Yol(tb)));
            }
        }
        finally
        {
            foreach (Expander ex in gecici) ex.IsExpanded = false;
        }
        return ss;
    }

    /// <summary>
    /// When Text is empty, only Run inlines are joined; other inline kinds are ignored.
    /// </summary>
    private static string Yazi(TextBlock tb)
        => !string.IsNullOrEmpty(tb.Text) ? tb.Text : string.Concat(tb.Inlines.OfType<Run>().Select(r => r.Text));

    /// Saydam katmanları öğeden yukarı doğru toplar, opak bir katmanda ya da
    /// pencerede durur ve alttan üste pencere zeminiyle karıştırır. Yol üzerindeki
    /// öğelerin Opacity çarpımı [opaklik] ile döner. Düz renk olmayan bir zeminde
    /// ölçüm yapılamaz ve null döner.
    private static Renk? Zemin(DependencyObject d, Renk pencere, out double opaklik)
    {
        opaklik = 1;
        var katmanlar = new List<(Color r, double a)>();
        for (DependencyObject? x = d; x != null; x = Ust(x))
        {
            if (x is UIElement ue) opaklik *= ue.Opacity;
            Brush? f = x switch { Border b => b.Background, Panel p => p.Background,
                                  TextBlock t => t.Background, _ => null };
            if (f == null) continue;
            // A layer that is not a solid colour stops the measurement, even if an opaque layer
            // lies beneath it.
            if (f is not SolidColorBrush sf) return null;     // gradyan ya da görsel: ölçülemez
            double a = sf.Color.A / 255.0 * sf.Opacity;
            // Nearly transparent layers are skipped and do not end the search.
            if (a <= 0.001) continue;
            katmanlar.Add((sf.Color, a));
            // An almost opaque layer hides everything beneath it, so collection stops there.
            if (a >= 0.999 || x is Window) break;
        }
        Renk fonD = pencere;
        // Blending runs from the topmost ancestor collected down to the element, starting over the
        // window background.
        for (int i = katmanlar.Count - 1; i >= 0; i--)
            fonD = Karistir(C(katmanlar[i].r), katmanlar[i].a, fonD);
        return fonD;
    }

    /// <summary>
    /// Falls back to the logical parent for content elements and popups that have no visual parent.
    /// </summary>
    private static DependencyObject? Ust(DependencyObject x)
        => x is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(x) ?? LogicalTreeHelper.GetParent(x)
            : LogicalTreeHelper.GetParent(x);

    private static string Yol(DependencyObject d)
    {
        var p = new List<string>();
        // The path is capped at six named types, so it stays short.
        for (DependencyObject? x = d; x != null && p.Count < 6; x = Ust(x))
            if (x is FrameworkElement f)
                p.Add(f.GetType().Name + (string.IsNullOrEmpty(f.Name) ? "" : "#" + f.Name));
        return string.Join(" < ", p);
    }

    /// <summary>
    /// Depth-first over the visual tree only; the root itself is never yielded.
    /// </summary>
    private static IEnumerable<T> Altlar<T>(DependencyObject kok) where T : DependencyObject
    {
        int n = VisualTreeHelper.GetChildrenCount(kok);
        for (int i = 0; i < n; i++)
        {
            DependencyObject c = VisualTreeHelper.GetChild(kok, i);
            if (c is T t) yield return t;
            foreach (T o in Altlar<T>(c)) yield return o;
        }
    }
}
