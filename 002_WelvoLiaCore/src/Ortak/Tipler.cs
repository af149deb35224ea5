using System.Globalization;
using System.Text.RegularExpressions;

namespace WelvoLia.Core.Ortak;

/// <summary>
/// Parasal değer = kuruş (<c>long</c>). <see cref="Para.Tl"/> yalnızca gösterim ve
/// dışa aktarım içindir.
/// </summary>
public static class Para
{
    /// <summary>Gösterim: <c>1.234,56 ₺</c></summary>
    public static string Yaz(long kurus) => ((decimal)kurus / 100).ToString("#,##0.00", Tr) + " ₺";

    /// <summary>Gösterim: <c>1.234,56</c></summary>
    public static string Sayi(long kurus) => ((decimal)kurus / 100).ToString("#,##0.00", Tr);

    public static decimal Tl(long kurus) => (decimal)kurus / 100;
    /// <summary>
    /// Rounds half away from zero: 1,005 TL becomes 101 kuruş and -1,005 TL becomes -101.
    /// </summary>
    public static long Kurus(decimal tl) => (long)Math.Round(tl * 100, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Kullanıcının yazdığı tutarı kuruşa çevirir. "₺", "TL" ve boşluklar atılır;
    /// virgül varsa ondalık ayırıcıdır, yoksa "5.500.000" gibi bin ayırıcılı yazım da kabul edilir.
    /// </summary>
    /// <returns>Geçerli bir tutar okunduysa <c>true</c>.</returns>
    public static bool Oku(string metin, out long kurus)
    {
        kurus = 0;
        var t = (metin ?? "").Replace("₺", "").Replace("TL", "", StringComparison.OrdinalIgnoreCase)
                             .Replace(" ", "").Trim();
        if (t.Length == 0) return false;

        // A comma marks Turkish notation, so every dot is a thousands separator: "1.234,56"
        // becomes 1234.56.
        if (t.Contains(','))
            t = t.Replace(".", "").Replace(',', '.');        // 1.234,56 (tr)
        else if (t.Count(c => c == '.') > 1 || Regex.IsMatch(t, @"^\d{1,3}(\.\d{3})+$"))
            t = t.Replace(".", "");                         // 5.500.000

        if (!decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                              CultureInfo.InvariantCulture, out var tl))
            return false;
        // The range is checked on the decimal before it becomes kuruş, so Kurus never overflows
        // long.
        if (Math.Abs(tl) > 100_000_000_000m) return false;   // kuruşa çevrilmeden sınan; 1e11 TL ~ 10^13 kuruş, long'a sığar
        kurus = Kurus(tl);
        return true;
    }

    /// <summary><see cref="Oku"/>; geçersizse alan adıyla <see cref="IsKuraliHatasi"/> fırlatır.</summary>
    public static long OkuZorunlu(string metin, string alan)
        => Oku(metin, out var kurus) ? kurus : throw new IsKuraliHatasi(alan + " geçerli bir tutar değil.");

    /// <summary>
    /// Toplamı ağırlıklara oranla dağıtır; her parça kuruşa yuvarlanır, yuvarlama
    /// farkı son parçaya kalır. Ağırlıkların toplamı sıfırsa hepsi sıfırdır.
    /// </summary>
    public static long[] Dagit(long toplam, IReadOnlyList<long> agirliklar)
    {
        var parcalar = new long[agirliklar.Count];
        var agirlikToplami = agirliklar.Sum();
        // With zero total weight every share stays zero, and the total is not distributed.
        if (agirlikToplami == 0 || agirliklar.Count == 0) return parcalar;

        var dagitilan = 0L;
        for (int i = 0; i < agirliklar.Count; i++)
        {
            // The last share takes the remainder, so the shares always add up to the total: 100
            // over weights 1,1,1 gives 33, 33, 34.
            parcalar[i] = i == agirliklar.Count - 1
                ? toplam - dagitilan
                : (long)Math.Round((decimal)toplam * agirliklar[i] / agirlikToplami, MidpointRounding.AwayFromZero);
            dagitilan += parcalar[i];
        }
        return parcalar;
    }

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}

/// <summary>
/// Miktarlar 4 hane ondalıkla tutulur.
/// </summary>
public static class Miktar
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static string Yaz(decimal m) => m.ToString("#,##0.####", Tr);

    /// <summary><see cref="Para.Oku"/>'nun miktar eki. Bin ayırıcı nokta, ondalık virgül.</summary>
    public static bool Oku(string metin, out decimal m)
    {
        m = 0;
        var t = (metin ?? "").Trim().Replace(" ", "");
        if (t.Length == 0) return false;
        // With no comma a dot is read as a decimal point, so "1.000" is 1, unlike Para.Oku.
        if (t.Contains(',')) t = t.Replace(".", "").Replace(',', '.');
        if (!decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                              CultureInfo.InvariantCulture, out m))
            return false;
        // Rounds to the 4 decimals stored before checking the limit.
        m = Math.Round(m, 4, MidpointRounding.AwayFromZero);
        return Math.Abs(m) <= 1_000_000_000;
    }
}

/// <summary>Tarih ve süre gösterimi.</summary>
public static class Tarih
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static string Yaz(DateOnly? t) => t?.ToString("dd.MM.yyyy", Tr) ?? "";
    public static string Yaz(DateTime? t) => t?.ToString("dd.MM.yyyy HH:mm", Tr) ?? "";
    /// <summary>
    /// ay must be between 1 and 12; GetMonthName throws otherwise.
    /// </summary>
    public static string AyAdi(int ay) => Tr.DateTimeFormat.GetMonthName(ay);

    /// <summary>Dakika → <c>s:dd</c>. Sıfır veya negatifse <c>0:00</c>.</summary>
    public static string Sure(int dakika) => dakika > 0 ? $"{dakika / 60}:{dakika % 60:00}" : "0:00";
}
