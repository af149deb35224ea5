/*
 * Builds a clickable statistic card: a small title, a large value colored by tone, and an optional
 * footnote line, all inside a fixed-width Ui.Kart.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoLia.Core.Ortak;

namespace WelvoLia.App.Arayuz;

public static class KartUret
{
    public static Border Sayi(string baslik, string deger, string alt, string ton = "normal", Action? tik = null)
    {
        var sp = new StackPanel();
        sp.Children.Add(Ui.Metin(baslik, 12.5, "Metin2"));
        // Tones other than "uyari", "olumlu" and "hata" use the plain "Metin" color.
        sp.Children.Add(Ui.Metin(deger, 22, ton switch { "uyari" => "Uyari", "olumlu" => "Olumlu", "hata" => "Hata", _ => "Metin" }, FontWeights.SemiBold));
        // An empty footnote adds no third line, and MinHeight keeps such cards the same height as
        // others.
        if (alt != "") sp.Children.Add(Ui.Metin(alt, 11.5, "Metin3"));
        var kart = Ui.Kart(sp, 16);
        kart.Margin = new Thickness(0, 0, 12, 12);
        kart.Width = 236;
        kart.MinHeight = 108;
        // The card reacts to input only when an action is given. It becomes focusable so Enter
        // works from the keyboard, and both mouse and Enter run the action through Ui.Guvenli.
        if (tik is not null)
        {
            kart.Cursor = System.Windows.Input.Cursors.Hand;
            kart.MouseLeftButtonUp += (_, _) => Ui.Guvenli(tik);
            kart.ToolTip = "Ayrıntılar";
            kart.Focusable = true;
            kart.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Ui.Guvenli(tik); };
        }
        return kart;
    }
}
