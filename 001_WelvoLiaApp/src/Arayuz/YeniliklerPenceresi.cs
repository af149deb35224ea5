/*
 * Shows release notes after an update in a modal window. Ac skips empty lists, and the constructor
 * lists each note's version as a heading followed by its bullet items in a scrolling panel, with
 * one button that closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelvoLia.Core.Altyapi;

namespace WelvoLia.App.Arayuz;

/// <summary>Güncelleme sonrası yeni sürüm notları</summary>
public sealed class YeniliklerPenceresi : Window
{
    public static void Ac(IReadOnlyList<SurumNotu> notlar, string baslik)
    {
        // With zero notes no window is created; otherwise ShowDialog blocks the caller until the
        // window closes.
        if (notlar.Count == 0) return;
        new YeniliklerPenceresi(notlar, baslik).ShowDialog();
    }

    private YeniliklerPenceresi(IReadOnlyList<SurumNotu> notlar, string baslik)
    {
        Title = "Yenilikler — MIVODOR ONE Business";
        Width = 720;
        Height = 560;
        MinWidth = 480;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var ana = Application.Current.MainWindow;
        // The owner is the main window only when that window is visible and is not this one.
        Owner = ana is { IsVisible: true } && !ReferenceEquals(ana, this) ? ana : null;
        SetResourceReference(BackgroundProperty, "Zemin");
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");

        var icerik = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        icerik.Children.Add(Ui.Metin(baslik, 18, "Metin", FontWeights.SemiBold));
        icerik.Children.Add(Ui.Bosluk(10));
        foreach (var n in notlar)
        {
            icerik.Children.Add(Ui.Metin("Sürüm " + n.Surum, 14, "Metin", FontWeights.SemiBold));
            foreach (var m in n.Maddeler)
            {
                // Each item gets a bullet prefix, wraps, and is indented 8 pixels.
                var satir = Ui.Metin("• " + m, 12.5, "Metin2", sar: true);
                satir.Margin = new Thickness(8, 4, 0, 0);
                icerik.Children.Add(satir);
            }
            icerik.Children.Add(Ui.Bosluk(12));
        }

        var tamam = Ui.Dugme("Tamam", Close, "BirincilDugme");
        // The button is both default and cancel, so Enter and Escape both close the window.
        tamam.IsDefault = true;
        tamam.IsCancel = true;
        tamam.HorizontalAlignment = HorizontalAlignment.Right;
        tamam.Margin = new Thickness(0, 0, 22, 16);
        var alt = new DockPanel();
        // The button is docked at the bottom before the ScrollViewer is added, so the ScrollViewer
        // fills the rest and long lists scroll while the button stays visible.
        DockPanel.SetDock(tamam, Dock.Bottom);
        alt.Children.Add(tamam);
        alt.Children.Add(new ScrollViewer { Content = icerik, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = alt;
    }
}
