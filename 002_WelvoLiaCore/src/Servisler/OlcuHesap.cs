using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Bir ölçü hesabının sonucu: birim başına değer, adetle toplam, sonucun birimi,
/// okunabilir açıklama ve kuruş cinsinden toplam tutar.
/// </summary>
public sealed record OlcuSonuc(decimal BirimBasina, decimal Toplam, string Birim, string Aciklama,
    long ToplamTutarKurus);

/// <summary>Kullanıcıya sunulan, kendi adı ve birimi olan bir hesap.</summary>
public interface IOlcuFormulu
{
    string Ad { get; }
    string SonucBirimi { get; }
    string[] Girdiler { get; }
    decimal Hesapla(IReadOnlyList<decimal> metreCinsinden);
}

public static class OlcuHesap
{
    /// <summary>
    /// "2 m", "30mm", "0.5 m" → metre. Metinde birim yoksa <paramref name="varsayilanBirim"/>
    /// varsayılır — verilmezse metre (m).
    /// </summary>
    public static decimal Metre(string metin, string varsayilanBirim = "m")
    {
        // Spaces are removed everywhere, so "2 m" and "2m" read the same.
        var t = (metin ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        var birim = varsayilanBirim;
        foreach (var b in new[] { "mm", "cm", "m" })
        {
            // Uzun sonekler önce denenir ki "mm" yanlışlıkla "m" sanılmasın.
            if (t.EndsWith(b))
            {
                birim = b;
                t = t[..^b.Length];
                break;
            }
        }
        // Negative sizes are rejected.
        if (!Miktar.Oku(t, out var sayi) || sayi < 0)
        {
            throw new IsKuraliHatasi($"\"{metin}\" geçerli bir ölçü değil.");
        }
        // Example: "30mm" → 30 × 0.001 = 0.03 m. Text without a suffix uses the default unit,
        // which must be a length unit or Cevir throws.
        return Birimler.Cevir(sayi, birim, "m");
    }

    /// <summary>Sunulan formüller. Metre cinsinden — kullanıcı cm/mm girdi bile.</summary>
    public static readonly List<IOlcuFormulu> Formuller =
    [
        new Formul("Alan (m²)", "m²",
            ["Uzunluk", "Genişlik"],
            m => m[0] * m[1]),
        new Formul("Hacim (m³)", "m³",
            ["Uzunluk", "Genişlik", "Yükseklik / kalınlık"],
            m => m[0] * m[1] * m[2]),
        new Formul("Uzunluk (m)", "m",
            ["Uzunluk"],
            m => m[0]),
        new Formul("Çevre (m)", "m",
            ["Uzunluk", "Genişlik"],
            m => 2 * (m[0] + m[1])),
    ];

    /// <summary>
    /// Hesap + tutar. Sonuç birimle birlikte verilir — "12" tek başına açıklamaya
    /// yetmez; 12 m².
    /// </summary>
    public static OlcuSonuc Hesapla(IOlcuFormulu f, IReadOnlyList<decimal> metreCinsinden,
        decimal adet = 1m, long birimFiyatKurus = 0)
    {
        // The formula lambdas index the list directly. A count check here turns a wrong count into
        // a business error instead of an index failure.
        if (metreCinsinden.Count != f.Girdiler.Length)
        {
            throw new IsKuraliHatasi($"{f.Ad} için {f.Girdiler.Length} ölçü gerekir.");
        }

        // Zero or negative quantity is rejected, so the total never flips sign or vanishes.
        if (adet <= 0)
        {
            throw new IsKuraliHatasi("Adet sıfırdan büyük olmalı.");
        }
        // The per-unit value is rounded before multiplying by the quantity. Example: 0.12345 →
        // 0.1235, and × 3 gives 0.3705, not 0.37035.
        var birimBasina = Math.Round(f.Hesapla(metreCinsinden), 4, MidpointRounding.AwayFromZero);
        var toplam = Math.Round(birimBasina * adet, 4, MidpointRounding.AwayFromZero);
        var ifade = f.Ad == "Çevre (m)"
            ? $"2 × ({string.Join(" + ", metreCinsinden.Select(x => Miktar.Yaz(x) + " m"))})"
            : string.Join(" × ", metreCinsinden.Select(x => Miktar.Yaz(x) + " m"));
        var aciklama = $"{ifade} = {Miktar.Yaz(birimBasina)} {f.SonucBirimi}";
        // With quantity 1 the second "× adet" part is omitted, since it would repeat the same
        // figure.
        aciklama += adet == 1 ? "" : $" × {Miktar.Yaz(adet)} adet = {Miktar.Yaz(toplam)} {f.SonucBirimi}";
        // The price uses the rounded total times the unit price converted from kuruş to lira, then
        // converted back to kuruş. A price of 0 yields an amount from Para.Kurus(0).
        return new OlcuSonuc(birimBasina, toplam, f.SonucBirimi, aciklama,
            Para.Kurus(toplam * Para.Tl(birimFiyatKurus)));
    }

    /// <summary>Hızlı: m² ya da m³ doğrudan.</summary>
    public static OlcuSonuc Alan(decimal uzunlukM, decimal genislikM, decimal adet = 1m,
        long fiyat = 0) =>
        Hesapla(Formuller[0], [uzunlukM, genislikM], adet, fiyat);

    /// <summary>
    /// Uses the second formula, so the three sizes are length, width and thickness, in metres.
    /// </summary>
    public static OlcuSonuc Hacim(decimal uzunlukM, decimal genislikM, decimal kalinlikM,
        decimal adet = 1m, long fiyat = 0) =>
        Hesapla(Formuller[1], [uzunlukM, genislikM, kalinlikM], adet, fiyat);
}

/// <summary>
/// Holds its formula as a delegate. Input counts are checked in OlcuHesap.Hesapla, not here.
/// </summary>
internal sealed class Formul : IOlcuFormulu
{
    public string Ad { get; }
    public string SonucBirimi { get; }
    public string[] Girdiler { get; }
    readonly Func<IReadOnlyList<decimal>, decimal> f;

    public Formul(string ad, string birim, string[] girdi, Func<IReadOnlyList<decimal>, decimal> f)
    {
        Ad = ad;
        SonucBirimi = birim;
        Girdiler = girdi;
        this.f = f;
    }

    public decimal Hesapla(IReadOnlyList<decimal> m) => f(m);
}
