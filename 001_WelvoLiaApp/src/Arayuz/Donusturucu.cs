/*
 * Turns color strings into WPF brushes for bindings. RenkCevirici paints the color itself, or a
 * transparent brush when the string cannot be used. KontrastCevirici chooses a text brush for a
 * badge placed on that color. It first blends the color onto the theme's "Yuzey" surface. It then
 * picks, from the theme text brush, a fixed dark brush and white, the one whose rounded contrast
 * ratio is highest. Both converters work in one direction only, and ConvertBack throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using WelvoLia.Core.Ortak;

namespace WelvoLia.App.Arayuz;

/// <summary>Renk dizgesi ("#RRGGBB" veya "#AARRGGBB") → fırça. 7 veya 9 karakter kabul edilir.</summary>
public sealed class RenkCevirici : IValueConverter
{
    public static readonly RenkCevirici Ornek = new();
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Only strings of 7 or 9 characters that start with '#' reach the parser. For example
        // "#3366CC" is parsed, while "#36C" or "red" go straight to Transparent. An invalid hex
        // body makes the parse throw, and that also ends in Transparent.
        if (value is string s && (s.Length is 7 or 9) && s[0] == '#')
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(s)); }
            catch { /* geçersiz hex: şeffaf */ }
        return Brushes.Transparent;
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Renk dizgesi → en yüksek kontrastlı rozet metin rengi (tema `Metin`, Koyu veya Acik).</summary>
public sealed class KontrastCevirici : IValueConverter, IMultiValueConverter
{
    public static readonly KontrastCevirici Ornek = new();
    /// <summary>
    /// The fixed brushes are frozen because they are shared static instances used by many elements.
    /// A frozen brush cannot be changed and can be used across threads.
    /// </summary>
    private static readonly SolidColorBrush Koyu = Dondur(Color.FromRgb(0x17, 0x1B, 0x24)), Acik = Dondur(Colors.White);

    private static SolidColorBrush Dondur(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Kontrast.Renk K(Color c) => new(c.R, c.G, c.B);

    /// <summary>
    /// The single-value form reads the current "Metin" brush from application resources as the
    /// theme candidate. It returns UnsetValue when no choice is made, so the binding falls back to
    /// its FallbackValue or default.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        Sec(value, Application.Current?.TryFindResource("Metin") as SolidColorBrush)
        ?? DependencyProperty.UnsetValue;

    // values[0] = renk dizgesi, values[1] = tema fırçası.
    public object Convert(object[] values, Type t, object p, CultureInfo c)
    {
        // In the multi-binding form, a missing or unusable color makes the converter return the
        // theme brush itself, which may be any Brush. Only when that brush is also absent does it
        // return UnsetValue.
        var tema = values.Length > 1 ? values[1] as Brush : null;
        return Sec(values.Length > 0 ? values[0] : null, tema as SolidColorBrush)
            ?? tema ?? (object)DependencyProperty.UnsetValue;
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();

    public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();

    /// <summary>Zemin: renk; adaylar `tema`, Koyu ve Acik; eşit kontrastta tema öne geçer.</summary>
    private static Brush? Sec(object? value, SolidColorBrush? tema)
    {
        if (value is not string s || !(s.Length is 7 or 9) || s[0] != '#') return null;
        try
        {
            var bg = (Color)ColorConverter.ConvertFromString(s);
            var nötr = (Application.Current?.TryFindResource("Yuzey") as SolidColorBrush)?.Color ?? Colors.White;
            // The alpha byte becomes a 0–1 fraction before the color is mixed with the surface
            // color. For example A=128 gives about 0.502, and a 7-character string gives A=255,
            // which is 1.0.
            var zemin = Kontrast.Karistir(K(bg), bg.A / 255.0, K(nötr));
            var aday = new System.Collections.Generic.List<SolidColorBrush> { Koyu, Acik };
            // The theme brush goes to the front of the list. OrderByDescending is a stable sort,
            // so when rounded ratios tie, the earlier candidate wins. Rounding to one decimal
            // counts close values as ties: 4.46 and 4.54 both become 4.5, and the theme brush is
            // kept.
            if (tema is not null) aday.Insert(0, tema);
            return System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(aday,
                b => Math.Round(Kontrast.Oran(K(b.Color), zemin), 1)));
        }
        catch { return null; }
    }
}
