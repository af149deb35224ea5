using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WelvoLia.App.Hizmetler;

namespace WelvoLia.App.Arayuz;

/// ---------------------------------------------------------------------------
/// Ekran geçiş animasyonu.
///
/// Girişte opaklık (0→1) ile hafif kayma birlikte uygulanır; çıkışta opaklık
/// sıfıra iner ve bitince verilen eylem çağrılır.
///
/// Animasyon azaltılmışsa (ya da uygulama henüz yoksa) animasyon verilmiyor.
public static class Gecis
{
    private static readonly IEasingFunction Cik = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// Animasyon azaltılmışsa ya da uygulama yoksa animasyon hiç verilmiyor.
    private static bool Kapali => Uygulama.Mevcut?.AnimasyonAz ?? true;

    private static TranslateTransform Kaydir(UIElement e)
    {
        // Reuses an existing TranslateTransform so repeated entries keep animating the same
        // object; any other RenderTransform is replaced, which drops its scale or rotation.
        if (e.RenderTransform is TranslateTransform t) return t;
        t = new TranslateTransform();
        e.RenderTransform = t;
        return t;
    }

    /// Öğeyi belirginleştirip verilen kaymadan yerine kaydırarak görünür yapar.
    public static void Gir(UIElement e, double dy = 8, int ms = 180, double dx = 0)
    {
        // With animation off, any running opacity animation is cleared as well, otherwise its held
        // value would override the Opacity set here.
        if (Kapali) { e.Opacity = 1; e.BeginAnimation(UIElement.OpacityProperty, null); return; }
        var sure = TimeSpan.FromMilliseconds(ms);
        e.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, sure) { EasingFunction = Cik });
        var t = Kaydir(e);
        // A zero offset passes null, which removes an earlier slide on that axis instead of
        // leaving a stale animation holding its end value.
        t.BeginAnimation(TranslateTransform.YProperty, dy == 0 ? null
            : new DoubleAnimation(dy, 0, sure) { EasingFunction = Cik });
        t.BeginAnimation(TranslateTransform.XProperty, dx == 0 ? null
            : new DoubleAnimation(dx, 0, sure) { EasingFunction = Cik });
    }

    /// Öğeyi gizler; bittiğinde [bitti] çağrılır (ör. Visibility = Collapsed).
    public static void Cikar(UIElement e, Action bitti, int ms = 140)
    {
        // With animation off the callback runs synchronously, before this method returns.
        if (Kapali) { bitti(); return; }
        // Starts from the current opacity, so exiting halfway through an entry fades from where it
        // is instead of jumping to 1.
        var d = new DoubleAnimation(e.Opacity, 0, TimeSpan.FromMilliseconds(ms))
        { EasingFunction = Cik };
        d.Completed += (_, _) =>
        {
            // Animasyon bitince kaldırılır — yoksa Opacity 0 olarak kalır ve
            // öğe, Visibility sonradan Visible'a dönse bile hiç görünmez.
            e.BeginAnimation(UIElement.OpacityProperty, null);
            bitti();
        };
        e.BeginAnimation(UIElement.OpacityProperty, d);
    }
}
