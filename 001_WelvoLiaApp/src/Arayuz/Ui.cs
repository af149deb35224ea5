/*
 * Static helpers that build themed WPF controls by code and run UI actions with uniform error
 * handling. Most controls take colors and styles through SetResourceReference, so they follow
 * later theme resource changes. Guvenli and GuvenliAsync wrap handlers: on an exception they call
 * HataSonrasi to discard pending database changes, record the message in Hatalar and, when the
 * error is unexpected, in Gunluk. They then show a notification. Sor and Onayla forward to
 * SorPenceresi.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;

namespace WelvoLia.App.Arayuz;

public static class Ui
{
    /// <summary>
    /// Holds the "is: " and "BEKLENMEYEN: " entries added by both wrappers, in the order they
    /// happen.
    /// </summary>
    public static readonly List<string> Hatalar = new();

    /// <summary>
    /// FindResource returns the value as it is now and throws when the key is missing. Unlike the
    /// resource references below, the result does not follow theme changes.
    /// </summary>
    public static System.Windows.Media.Brush Firca(string anahtar) =>
        (System.Windows.Media.Brush)Application.Current.FindResource(anahtar);

    public static void Kaynak(FrameworkElement e, DependencyProperty p, string anahtar) =>
        e.SetResourceReference(p, anahtar);

    public static TextBlock Metin(string metin, double boyut = 13, string renk = "Metin",
        FontWeight? kalinlik = null, bool sar = true)
    {
        var t = new TextBlock
        {
            Text = metin,
            FontSize = boyut,
            FontWeight = kalinlik ?? FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = sar ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, renk);
        return t;
    }

    public static TextBlock Stil(string metin, string stil)
    {
        var t = new TextBlock { Text = metin };
        t.SetResourceReference(FrameworkElement.StyleProperty, stil);
        return t;
    }

    public static Button Dugme(string metin, Action tik, string stil = "", string ipucu = "", Key? kisayol = null)
    {
        var d = new Button { Content = metin, ToolTip = string.IsNullOrEmpty(ipucu) ? null : ipucu,
            Margin = new Thickness(0, 0, 8, 0) };
        // An empty style name leaves the button's default style in place.
        if (stil != "") d.SetResourceReference(FrameworkElement.StyleProperty, stil);
        d.Click += (_, _) => Guvenli(tik);
        AutomationAdi(d, metin);
        return d;
    }

    public static void AutomationAdi(DependencyObject d, string ad) =>
        System.Windows.Automation.AutomationProperties.SetName(d, ad);

    /// <summary>Her tıklama işleyicisini güvenli sarar: hata → iptal + kullanıcıya düzgün ileti.</summary>
    public static void Guvenli(Action a)
    {
        // Catch order matters here. OnayBekliyor is shown as information and is not recorded.
        // IsKuraliHatasi shows its own message. Anything else is logged in full and also reported
        // to the application. Only the business-rule branch passes the exception to HataSonrasi,
        // so sync-conflict handling can start only from there.
        try { a(); }
        catch (OnayBekliyor x) { HataSonrasi(null); Bildirim.Goster(x.Message, BildirimTuru.Bilgi); }
        catch (IsKuraliHatasi x) { HataSonrasi(x); Hatalar.Add("is: " + x.Message); Bildirim.Goster(x.Message, BildirimTuru.Hata); }
        catch (Exception x)
        {
            HataSonrasi(null);
            Hatalar.Add("BEKLENMEYEN: " + x);
            Gunluk.Yaz("HATA " + x);
            // Reporting is wrapped in its own try so that a failure there does not hide the
            // original error or skip the notification.
            try { Hizmetler.Uygulama.Mevcut?.HataBildir(x); } catch { }
            Bildirim.Goster("Beklenmeyen bir hata oluştu. Ayrıntı günlüğe yazıldı: " + x.Message, BildirimTuru.Hata);
        }
    }

    /// <summary>Veritabanındaki bekleyen kayıtları atar; eşitleme çakışmasında eşitleyip etkin sayfayı yeniler.</summary>
    public static void HataSonrasi(Exception? e = null)
    {
        // Pending database changes are discarded first, and errors are swallowed. The
        // null-conditional chain skips this when there is no application or no open firm.
        try { Hizmetler.Uygulama.Mevcut?.Firma?.Db.BekleyenleriAt(); } catch { }
        if (e is EsitlemeCakismasi)
        {
            // After a sync conflict, a sync runs. Its continuation runs on the thread pool
            // whatever the sync's outcome, and it hands the page refresh back to the UI thread
            // through the Dispatcher.
            Hizmetler.Uygulama.Mevcut?.EsitleSimdi().ContinueWith(_ =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    AnaPencere.Mevcut?.AktifSayfa?.Yenile())), TaskScheduler.Default);
        }
    }

    public static async Task GuvenliAsync(Func<Task> a)
    {
        // The async variant has no separate OnayBekliyor case. Any exception that is not an
        // IsKuraliHatasi goes through the unexpected-error path, and its message does not mention
        // the log.
        try { await a(); }
        catch (IsKuraliHatasi x) { HataSonrasi(x); Hatalar.Add("is: " + x.Message); Bildirim.Goster(x.Message, BildirimTuru.Hata); }
        catch (Exception x)
        {
            HataSonrasi(null);
            Hatalar.Add("BEKLENMEYEN: " + x);
            Gunluk.Yaz("HATA " + x);
            try { Hizmetler.Uygulama.Mevcut?.HataBildir(x); } catch { }
            Bildirim.Goster("Beklenmeyen bir hata oluştu: " + x.Message, BildirimTuru.Hata);
        }
    }

    /// <summary>TextBox'a silik yer tutucu ekler.</summary>
    public static Grid IpucluKutu(TextBox k, string ipucu)
    {
        // The placeholder sits over the box in the same Grid cell. Because it ignores hit testing,
        // clicks go through to the TextBox.
        var tb = Metin("  " + ipucu, renk: "Metin3");
        tb.IsHitTestVisible = false;
        tb.VerticalAlignment = VerticalAlignment.Center;
        // The Grid takes over the box's margin and the box's own margin becomes zero, so the pair
        // stays where the box alone would have been.
        var g = new Grid { Margin = k.Margin };
        k.Margin = new Thickness(0);
        g.Children.Add(k);
        g.Children.Add(tb);
        // The hint is hidden whenever the box has text, and this check runs only when the text
        // changes.
        k.TextChanged += (_, _) => tb.Visibility = k.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        return g;
    }

    public static Border Kart(UIElement icerik, double padding = 18)
    {
        var b = new Border { Child = icerik, Padding = new Thickness(padding),
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1) };
        b.SetResourceReference(Border.BackgroundProperty, "Yuzey");
        b.SetResourceReference(Border.BorderBrushProperty, "Kenar");
        return b;
    }

    public static StackPanel Yatay(params UIElement[] l)
    { var s = new StackPanel { Orientation = Orientation.Horizontal }; foreach (var x in l) s.Children.Add(x); return s; }

    public static StackPanel Dikey(params UIElement[] l)
    { var s = new StackPanel(); foreach (var x in l) s.Children.Add(x); return s; }

    public static FrameworkElement Bosluk(double y = 12) => new Border { Height = y };

    /// <summary>Hap rozet (durum etiketi): nötr / olumlu / uyarı / hata / vurgu.</summary>
    public static Border Rozet(string metin, string ton = "")
    {
        // Any unknown or empty tone gives the neutral surface and secondary text colors.
        var (zemin, yazi) = ton switch
        {
            "olumlu" => ("OlumluYumusak", "Olumlu"),
            "uyari" => ("UyariYumusak", "Uyari"),
            "hata" => ("HataYumusak", "Hata"),
            "vurgu" => ("VurguYumusak", "VurguKoyu"),
            _ => ("Yuzey3", "Metin2"),
        };
        var b = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = Metin(metin, 11.5, yazi, FontWeights.SemiBold, false),
        };
        b.SetResourceReference(Border.BackgroundProperty, zemin);
        return b;
    }

    /// <summary>Canlı uyarı şeridi (hata / uyarı / bilgi).</summary>
    public static Border Uyari(string metin, string ton = "uyari")
    {
        var (zemin, yazi) = ton switch
        {
            "hata" => ("HataYumusak", "Hata"),
            "olumlu" => ("OlumluYumusak", "Olumlu"),
            "bilgi" => ("Yuzey3", "Metin2"),
            _ => ("UyariYumusak", "Uyari"),
        };
        var b = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 12),
            Child = Metin(metin, 12.5, yazi),
        };
        b.SetResourceReference(Border.BackgroundProperty, zemin);
        return b;
    }

    /// <summary>Sayfaya yumuşak giriş (çok düşük hareket; sistem animasyonu kapalıysa atlanır).</summary>
    public static void Belir(FrameworkElement e, int gecikmeMs = 0)
    {
        // When the system turns animations off, the element keeps its normal opacity and position.
        if (!SystemParameters.ClientAreaAnimation) return;
        e.Opacity = 0;
        var ofset = new System.Windows.Media.TranslateTransform(0, 8);
        e.RenderTransform = ofset;
        var sure = TimeSpan.FromMilliseconds(180);
        var gec = TimeSpan.FromMilliseconds(gecikmeMs);
        var ease = new System.Windows.Media.Animation.CubicEase
        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        // Both animations share the same delay, 180 ms duration and ease-out, so the fade-in and
        // the 8-pixel upward slide end together.
        e.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, sure) { BeginTime = gec, EasingFunction = ease });
        ofset.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(8, 0, sure) { BeginTime = gec, EasingFunction = ease });
    }

    public static string? Sor(string baslik, string mesaj, string varsayilan = "", bool parola = false) =>
        SorPenceresi.Ac(baslik, mesaj, varsayilan, parola);

    public static bool Onayla(string baslik, string mesaj, string evet = "Onayla", bool tehlike = false) =>
        SorPenceresi.Onay(baslik, mesaj, evet, tehlike);
}
