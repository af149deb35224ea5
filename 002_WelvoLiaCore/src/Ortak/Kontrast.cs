namespace WelvoLia.Core.Ortak;

/// <summary>
/// Renk karşıtlık oranı. Ölçüt WCAG'ın eşikleri: 4,5:1 normal yazı, 3:1 iri ya da kalın
/// yazı ve simge.
/// </summary>
public static class Kontrast
{
    /// <summary>Sırasıyla R, G, B 0–255.</summary>
    public readonly record struct Renk(double R, double G, double B)
    {
        /// <summary>#RRGGBB ya da #AARRGGBB okur; alfalı renk zeminle (varsayılan beyaz) karıştırılır.</summary>
        public static Renk Oku(string hex, Renk? zemin = null)
        {
            string h = hex.TrimStart('#');
            if (h.Length is not (6 or 8)) throw new FormatException("Renk #RRGGBB ya da #AARRGGBB olmalı: " + hex);
            if (h.Length == 6) return new Renk(B(0), B(2), B(4));
            // In #AARRGGBB the first byte is alpha, e.g. #80000000 over white gives about 127 per
            // channel.
            var ust = new Renk(B(2), B(4), B(6));
            double alfa = B(0) / 255.0;
            // The colour is blended over the background because contrast is only defined for
            // opaque colours.
            return Karistir(ust, alfa, zemin ?? new Renk(255, 255, 255));

            byte B(int i) => Convert.ToByte(h.Substring(i, 2), 16);
        }
    }

    public static Renk Karistir(Renk ust, double alfa, Renk alt)
    {
        alfa = Math.Clamp(alfa, 0, 1);
        return new Renk(
            ust.R * alfa + alt.R * (1 - alfa),
            ust.G * alfa + alt.G * (1 - alfa),
            ust.B * alfa + alt.B * (1 - alfa));
    }

    public static double Parlaklik(Renk c)
    {
        static double K(double x)
        {
            x /= 255.0;
            // Channel values are linearised from sRGB before weighting; 0.03928 is the cut-off
            // between the linear and power segments.
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * K(c.R) + 0.7152 * K(c.G) + 0.0722 * K(c.B);
    }

    /// <summary>Her zaman ≥1; 21:1 siyah üstüne beyaz.</summary>
    public static double Oran(Renk a, Renk b)
    {
        double l1 = Parlaklik(a), l2 = Parlaklik(b);
        // Adding 0.05 to both sides keeps black from dividing by zero: white on black is 1.05 /
        // 0.05 = 21.
        return (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
    }

    /// <summary>WCAG: normal 4,5; 24 px ve üstü ya da 18,66 px ve üstü kalın 3; simge 3.</summary>
    public static double Esik(double pikselBoyut, bool kalin, bool simge = false)
    {
        // 18.66 px is the 14 pt bold size and 24 px the 18 pt size at 96 px per inch.
        bool buyuk = pikselBoyut >= 24.0 || (kalin && pikselBoyut >= 18.66);
        return simge || buyuk ? 3.0 : 4.5;
    }
}
