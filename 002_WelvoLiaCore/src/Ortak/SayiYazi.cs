/*
 * Spells integers and kuruş amounts as Turkish words. Sayi peels off three-digit groups from the
 * lowest, spells each with Uclu, adds the group name and prepends it, so the highest group ends up
 * first. Tutar splits kuruş into lira and kuruş and spells both parts through Sayi.
 */
using System.Globalization;

namespace WelvoLia.Core.Ortak;

/// <summary>Sayı ve tutarın Türkçe sözcükle yazımı.</summary>
public static class SayiYazi
{
    private static readonly string[] Birler =
        ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];

    private static readonly string[] Onlar =
        ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];

    private static readonly string[] Gruplar =
        ["", "bin", "milyon", "milyar", "trilyon", "katrilyon"];

    /// <summary>
    /// Expects 0–999. Hundreds take no "bir", so 115 → "yüz on beş".
    /// </summary>
    private static string Uclu(int n)
    {
        var p = new List<string>();
        var y = n / 100;
        int o = n / 10 % 10, b = n % 10;
        if (y > 0)
        {
            if (y > 1) p.Add(Birler[y]);
            p.Add("yüz");
        }
        if (o > 0) p.Add(Onlar[o]);
        if (b > 0) p.Add(Birler[b]);
        return string.Join(" ", p);
    }

    public static string Sayi(long n)
    {
        if (n == 0) return "sıfır";
        if (n < 0) return "eksi " + Sayi(-n);
        var p = new List<string>();
        int g = 0;
        while (n > 0)
        {
            int u = (int)(n % 1000);
            if (u > 0)
            {
                // A lone one in the thousands group is just "bin": 1001 → "bin bir", but 2000 →
                // "iki bin".
                var yaz = (g == 1 && u == 1) ? "bin" : Uclu(u) + (g > 0 ? " " + Gruplar[g] : "");
                p.Insert(0, yaz);
            }
            n /= 1000;
            g++;
        }
        return string.Join(" ", p);
    }

    /// <summary>Kuruşlu tutar sözcükle, büyük harfle başlayan metin.</summary>
    public static string Tutar(long kurus)
    {
        var eksi = kurus < 0;
        kurus = Math.Abs(kurus);
        // Example: 123456 kuruş → lira 1234, k 56 → "Bin iki yüz otuz dört Türk lirası elli altı
        // kuruş".
        long lira = kurus / 100, k = kurus % 100;
        var yazi = Sayi(lira) + " Türk lirası" + (k > 0 ? " " + Sayi(k) + " kuruş" : "");
        if (eksi) yazi = "eksi " + yazi;
        // tr-TR casing turns a leading "i" into dotted "İ", e.g. "iki" → "İki".
        return char.ToUpper(yazi[0], new CultureInfo("tr-TR")) + yazi[1..];
    }
}
