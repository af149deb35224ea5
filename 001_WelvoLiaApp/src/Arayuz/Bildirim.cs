/*
 * Shows toast notifications in a host panel and keeps a short text history of them. Goster logs
 * the message and records it in Gecmis. Then, on the panel's dispatcher, it either bumps an open
 * toast with the same type and text, drops a recently closed Bilgi or Hata repeat, or builds a new
 * tinted toast that fades out on a timer. Eylemli builds a separate toast with one button that
 * closes it and runs the given action. Nothing is shown until Kap is set.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace WelvoLia.App.Arayuz;

/// <summary>
/// Bildirim + onaylı eylem (ör. geri al).
///
/// Dört tür, her biri kendi rengiyle; otomatik kapanma; aynı anda en çok 4 bildirim görünür.
/// Aynı tür ve metindeki yineleme tek bildirimde sayılır; bastırılanlar
/// Bastirilan ile sayılır.
/// </summary>
public static class Bildirim
{
    /// <summary>
    /// While null, both methods only log, and Goster still updates Gecmis.
    /// </summary>
    public static Panel? Kap { get; set; }
    /// <summary>
    /// Newest first, each entry formatted "HH:mm text", capped at 50; it is locked because callers
    /// may be on any thread.
    /// </summary>
    public static readonly List<string> Gecmis = new();
    /// <summary>
    /// Counts both collapsed repeats and Bilgi/Hata repeats dropped within 45 seconds.
    /// </summary>
    public static int Bastirilan { get; private set; }
    /// <summary>
    /// Keyed by "type|text"; entries can outlive their toast after eviction, hence the Contains
    /// check before reuse.
    /// </summary>
    private static readonly Dictionary<string, Acik> _acik = new();
    /// <summary>
    /// Last close time per key, read only by the 45-second suppression check.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _kapandi = new();
    private sealed class Acik { public Border Dis = null!; public TextBlock Yazi = null!; public DispatcherTimer Zaman = null!; public int Sayi = 1; }

    /// <summary>
    /// Action toasts are not tracked in _acik or Gecmis, so identical calls stack; they close after
    /// 10 seconds without fading.
    /// </summary>
    public static void Eylemli(string metin, string eylemAd, Action eylem)
    {
        Gunluk.Yaz("[Olumlu] " + metin);
        if (Kap == null) return;
        Kap.Dispatcher.Invoke(() =>
        {
            // Declared early so Kapat can capture it; it stays null until the border is built
            // below.
            Border? dis = null;
            var yazi = Ui.Metin(metin, 13, "Olumlu", null, true);
            yazi.VerticalAlignment = VerticalAlignment.Center;
            yazi.Margin = new Thickness(0, 0, 12, 0);
            var z = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            void Kapat() { z.Stop(); if (dis != null) Kap?.Children.Remove(dis); }
            // The toast closes before the action runs, so it is gone even if the action fails.
            var geri = Ui.Dugme(eylemAd, new Action(() => { Kapat(); Ui.Guvenli(eylem); }), "HayaletDugme");
            geri.Margin = new Thickness(0);
            geri.Padding = new Thickness(10, 3, 10, 3);
            var govde = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 8, 10, 8), Child = Ui.Yatay(yazi, geri) };
            govde.SetResourceReference(Border.BackgroundProperty, "OlumluYumusak");
            dis = new Border { CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 8, 0, 0), MaxWidth = 460, BorderThickness = new Thickness(1), Child = govde };
            dis.SetResourceReference(Border.BackgroundProperty, "Yuzey");
            dis.SetResourceReference(Border.BorderBrushProperty, "Kenar2");
            AutomationProperties.SetLiveSetting(dis, AutomationLiveSetting.Polite);
            Kap.Children.Add(dis);
            Ui.Belir(dis);
            z.Tick += (_, _) => Kapat();
            z.Start();
        });
    }

    /// <summary>
    /// Dispatcher.Invoke blocks the caller until the UI work finishes, which lets background
    /// threads call this.
    /// </summary>
    public static void Goster(string metin, BildirimTuru tur = BildirimTuru.Olumlu)
    {
        Gunluk.Yaz($"[{tur}] {metin}");
        // Art arda aynı bildirim geçmişe tekrar yazılmaz.
        string anahtar = tur + "|" + metin;
        lock (Gecmis)
        {
            // Only the newest entry is compared, and type is ignored, so "A", "B", "A" records all
            // three.
            if (Gecmis.Count == 0 || !Gecmis[0].EndsWith(" " + metin))
            {
                Gecmis.Insert(0, $"{DateTime.Now:HH:mm} {metin}");
                if (Gecmis.Count > 50) Gecmis.RemoveAt(50);
            }
        }
        if (Kap == null) return;
        Kap.Dispatcher.Invoke(() =>
        {
            // YIĞMA DARALTMASI: aynı tür+metin açık bildirim varsa süresi
            // uzatılır (üst üste yığılmaz).
            if (_acik.TryGetValue(anahtar, out var mevcut) && Kap.Children.Contains(mevcut.Dis))
            {
                // Third identical call: Sayi becomes 3, text reads "text  (×3)", the timer
                // restarts and Bastirilan has grown by 2.
                mevcut.Sayi++;
                mevcut.Yazi.Text = $"{metin}  (×{mevcut.Sayi})";
                mevcut.Zaman.Stop(); mevcut.Zaman.Start();
                Bastirilan++;
                return;
            }
            // BASKILAMA: kapanan aynı bilgi/hata mesajı 45 sn içinde tekrar açılmaz.
            if (tur is BildirimTuru.Bilgi or BildirimTuru.Hata
                && _kapandi.TryGetValue(anahtar, out var son)
                && DateTime.Now - son < TimeSpan.FromSeconds(45))
            { Bastirilan++; return; }
            // Names are resource keys resolved against the current theme, not literal colors.
            var (arka, yaziAnahtar) = tur switch
            {
                BildirimTuru.Hata => ("HataYumusak", "Hata"),
                BildirimTuru.Uyari => ("UyariYumusak", "Uyari"),
                BildirimTuru.Bilgi => ("Yuzey3", "Metin"),
                _ => ("OlumluYumusak", "Olumlu")
            };
            var yazi = Ui.Metin(metin, 13, yaziAnahtar);
            var govde = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Child = yazi };
            govde.SetResourceReference(Border.BackgroundProperty, arka);
            var dis = new Border { CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 8, 0, 0), MaxWidth = 420, BorderThickness = new Thickness(1), Child = govde };
            dis.SetResourceReference(Border.BackgroundProperty, "Yuzey");
            dis.SetResourceReference(Border.BorderBrushProperty, "Kenar2");
            dis.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.25 };
            // Ekran okuyuculara duyurulur.
            AutomationProperties.SetLiveSetting(dis, AutomationLiveSetting.Polite);

            // Errors stay 7 seconds and the other types 4.
            var zaman = new DispatcherTimer { Interval = TimeSpan.FromSeconds(tur == BildirimTuru.Hata ? 7 : 4) };
            // Shared by the click and fade paths; it stamps _kapandi so a Bilgi/Hata repeat is
            // suppressed after either one.
            void Kapat()
            {
                _acik.Remove(anahtar);
                _kapandi[anahtar] = DateTime.Now;
                // Clearing all entries at once also ends every pending suppression.
                if (_kapandi.Count > 200) _kapandi.Clear();
                Kap?.Children.Remove(dis);
            }
            // A click skips the fade and closes at once.
            dis.MouseLeftButtonUp += (_, _) => { zaman.Stop(); Kapat(); };
            Kap.Children.Add(dis);
            Ui.Belir(dis);
            _acik[anahtar] = new Acik { Dis = dis, Yazi = yazi, Zaman = zaman };
            // AZAMİ 4 görünür: beşinciyle birinci çıkarılır.
            while (Kap.Children.Count > 4)
            {
                // Children are appended, so index 0 is the oldest toast; Eylemli toasts count
                // toward the limit too.
                var ilk = Kap.Children[0];
                Kap.Children.RemoveAt(0);
                // The evicted toast is untracked here, but its own timer still runs.
                foreach (var x in _acik.Where(x => x.Value.Dis == ilk).ToList()) _acik.Remove(x.Key);
            }
            // The 200 ms fade must complete before Kapat removes the toast.
            zaman.Tick += (_, _) =>
            {
                zaman.Stop();
                var sa = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
                sa.Completed += (_, _) => Kapat();
                dis.BeginAnimation(UIElement.OpacityProperty, sa);
            };
            zaman.Start();
        });
    }
}

/// <summary>Bildirimin türü; her birinin kendi rengi vardır.</summary>
public enum BildirimTuru { Olumlu, Bilgi, Uyari, Hata }
