using System.Globalization;
using System.Text;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Fiyat farkı hesabı — 4734 sayılı KİK'e göre ihale edilen yapım işlerinde uygulanacak
/// fiyat farkına ilişkin esaslar md. 5. Endeksleri kullanıcı girer.
///
/// Formül:
///   Pn = a × îₙ/îₒ + b1 × Ç̂ₙ/Ĉₒ + b2 × D̂ₙ/D̂ₒ + b3 × Aŷₙᴾᴾᴵ/Aŷₒᴾᴾᴵ + b4 × Ŷₙᴾᴾᴵ/Ŷₒᴾᴾᴵ
///       + b5 × K̂ₙᴾᴾᴵ/K̂ₒᴾᴾᴵ + b6 × Ĝₙᴾᴾᴵ/Ĝₒᴾᴾᴵ + c × M̂ₙ/M̂ₒ
/// Σ katsayılar = 1 (a+b1+b2+b3+b4+b5+b6+c = 1)
///
/// o = ihale tarihine ait endeks (temel).
/// n = hakediş dönemine ait endeks (güncel).
/// F = Aₙ × B × (Pn − 1).
/// </summary>
public sealed record FfGirdi(
    Dictionary<string, decimal> Katsayilar,   // a, b1..b6, c — toplam 1,0
    Dictionary<string, decimal> Temel,        // ihale tarihine ait endeksler (îₒ, Ĉₒ, ...)
    Dictionary<string, decimal> Guncel,       // hakediş dönemine ait endeksler (îₙ, Ĉₙ, ...)
    decimal B);                                // sabit etkilenme katsayısı (0 < B ≤ 1)

public static class FiyatFarki
{
    /// <summary>Kaynak dipnotu — fiyat farkı esasları md. 5.</summary>
    public const string Kaynak = "4734 sayılı KİK'e göre ihale edilen yapım işlerinde uygulanacak fiyat farkına ilişkin esaslar, md. 5 (Bakanlar Kurulu Kararı 2013/5577 ve değişiklikleri)";

    /// <summary>
    /// Fixes the order of the terms in Pn and in the trace, and every key here must also exist in
    /// Ad.
    /// </summary>
    public static readonly string[] Anahtarlar = { "a", "b1", "b2", "b3", "b4", "b5", "b6", "c" };
    public static readonly Dictionary<string, string> Ad = new()
    {
        ["a"] = "İşçilik (İ — TÜFE genel)",
        ["b1"] = "Metalik olmayan mineral ürünler (Ç)",
        ["b2"] = "Demir-çelik (D)",
        ["b3"] = "Akaryakıt (AY)",
        ["b4"] = "Diğer katı / sıvı yakıtlar (Y)",
        ["b5"] = "Ağaç ve mantar ürünleri (K)",
        ["b6"] = "Diğer malzemeler (G)",
        ["c"] = "Makine-ekipman amortismanı (M)"
    };

    /// <returns>(çarpan Pn, fark tutarı kuruş, izlenebilirlik açıklaması)</returns>
    public static (decimal Carpan, long FarkKurus, string Aciklama) Hesapla(long anKurus, FfGirdi g)
    {
        decimal toplam = g.Katsayilar.Values.Sum();
        // Allows a tolerance of 0,0001, so coefficients rounded to four places still pass; keys
        // outside Anahtarlar also count toward this sum.
        if (Math.Abs(toplam - 1m) > 0.0001m)
            throw new IsKuraliHatasi($"Fiyat farkı katsayılarının toplamı 1,00 olmalı (şu an {toplam.ToString("0.####", CultureInfo.GetCultureInfo("tr-TR"))}).");
        if (g.B <= 0m || g.B > 1m)
            throw new IsKuraliHatasi("B sabit katsayısı 0 ile 1 arasında olmalı.");

        decimal pn = 0m;
        var izler = new StringBuilder();
        foreach (string a in Anahtarlar)
        {
            decimal katsayi = g.Katsayilar.GetValueOrDefault(a);
            // A zero or absent coefficient drops out of Pn, so its indices may be left unentered;
            // only keys listed in Anahtarlar are ever read.
            if (katsayi == 0m) continue;
            if (katsayi < 0m) throw new IsKuraliHatasi($"{a} katsayısı negatif olamaz.");
            // Index values must be positive because they are divisors, and a missing one is
            // reported by its display name from Ad.
            if (!g.Temel.TryGetValue(a, out decimal temel) || temel <= 0m)
                throw new IsKuraliHatasi($"{Ad[a]} için temel (ihale tarihi) endeksi girilmedi.");
            if (!g.Guncel.TryGetValue(a, out decimal guncel) || guncel <= 0m)
                throw new IsKuraliHatasi($"{Ad[a]} için güncel (hakediş dönemi) endeksi girilmedi.");

            pn += katsayi * (guncel / temel);
            // Keeps each term in a trace that is later joined and stripped of the final "+" to
            // form the explanation's formula line.
            izler.Append($"{a} {katsayi:0.####} × ({guncel:0.####} / {temel:0.####}) + ");
        }

        // Rounds half away from zero to whole kuruş, so the difference can be negative when Pn is
        // below 1. Example: Aₙ 1 000 000 kuruş, B 0,90, Pn 1,05 gives 45 000 kuruş.
        long farkKurus = (long)Math.Round((decimal)anKurus * g.B * (pn - 1m), MidpointRounding.AwayFromZero);

        var trTr = CultureInfo.GetCultureInfo("tr-TR");
        string aciklama =
            $"Pₙ = {izler.ToString().TrimEnd(' ', '+')} = {pn.ToString("0.000000", trTr)}\n" +
            $"F = Aₙ × B × (Pₙ − 1) = {Para.Yaz(anKurus)} × {g.B.ToString("0.00", trTr)} × ({pn.ToString("0.000000", trTr)} − 1) = {Para.Yaz(farkKurus)}\n" +
            $"Kaynak: {Kaynak}. Endeksler kullanıcı tarafından girildi.";
        return (pn, farkKurus, aciklama);
    }
}
