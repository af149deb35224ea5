using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Ölçü birimi çevrimi. Yalnızca aynı ölçü türündeki birimler birbirine çevrilir;
/// uzunluk ağırlığa, alan hacme çevrilemez.
/// </summary>
public static class Birimler
{
    /// <summary>Ölçü cinsi: biri başkasına çevrilemez. Alanı hacme eklemek anlamsızdır.</summary>
    static readonly Dictionary<string, (OlcuBoyutu Boyut, decimal Carpan)> T =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["adet"] = (OlcuBoyutu.Adet, 1m),

            ["mm"]   = (OlcuBoyutu.Uzunluk, 0.001m),
            ["cm"]   = (OlcuBoyutu.Uzunluk, 0.01m),
            ["m"]    = (OlcuBoyutu.Uzunluk, 1m),

            ["cm²"]  = (OlcuBoyutu.Alan, 0.0001m),
            ["m²"]   = (OlcuBoyutu.Alan, 1m),

            ["cm³"]  = (OlcuBoyutu.Hacim, 0.000001m),
            ["l"]    = (OlcuBoyutu.Hacim, 0.001m),
            ["litre"] = (OlcuBoyutu.Hacim, 0.001m),
            ["m³"]   = (OlcuBoyutu.Hacim, 1m),

            ["g"]    = (OlcuBoyutu.Agirlik, 0.001m),
            ["gram"] = (OlcuBoyutu.Agirlik, 0.001m),
            ["kg"]   = (OlcuBoyutu.Agirlik, 1m),
            ["ton"]  = (OlcuBoyutu.Agirlik, 1000m),
        };

    /// <summary>Kabul edilen birimler.</summary>
    public static readonly string[] Liste =
        ["adet", "m", "m²", "m³", "cm", "mm", "kg", "g", "litre", "ton", "kutu", "paket", "takım"];

    /// <summary>Birimi tanır: "kg"/"KG"/"Kg" aynı sayılır, normalleştirilmiş halini döndürür.
    /// Tanımsız birim olduğu gibi döner (kutu, paket, takım) — bunlar dışarı çevrilemez.</summary>
    public static string Normal(string birim)
    {
        // Replacing "m2" first also turns "cm2" into "cm²" and "cm3" into "cm³", because "m2" sits
        // inside "cm2". The output is always trimmed and lower-case.
        birim = (birim ?? "").Trim().ToLowerInvariant()
            .Replace("m2", "m²").Replace("m3", "m³")
            .Replace("cm2", "cm²").Replace("cm3", "cm³");
        // Aliases are folded onto table keys. Any other text comes back as-is, so "kutu" stays
        // "kutu" and has no table entry.
        return birim switch
        {
            "lt" or "l" => "litre",
            "kilogram" => "kg",
            "metre" => "m",
            "metrekare" => "m²",
            "metreküp" => "m³",
            "adet" or "ad." or "ad" => "adet",
            _ => birim,
        };
    }

    /// <summary>Ölçü cinslerinden hangisine ait? Tanımlı değilse <c>null</c>.</summary>
    public static OlcuBoyutu? Boyut(string birim) =>
        T.TryGetValue(Normal(birim), out var x) ? x.Boyut : null;

    /// <summary>Bir değeri bir birimden aynı türdeki başka bir birime çevirir; tanımsız ya da
    /// farklı türdeki birimlerde hata verir.</summary>
    public static decimal Cevir(decimal deger, string kaynak, string hedef)
    {
        kaynak = Normal(kaynak);
        hedef = Normal(hedef);
        // Identical units return the value untouched and unrounded. This holds even for units
        // missing from the table, so "kutu" → "kutu" does not throw.
        if (kaynak == hedef)
        {
            return deger;
        }
        // Either unit missing from the table is an error rather than a silent factor of 1.
        if (!T.TryGetValue(kaynak, out var k) || !T.TryGetValue(hedef, out var h))
        {
            throw new IsKuraliHatasi($"{kaynak} → {hedef} için dönüşüm tanımlı değil.");
        }
        if (k.Boyut != h.Boyut)
        {
            throw new IsKuraliHatasi(
                $"{kaynak} ile {hedef} farklı ölçü türleri; birbirine çevrilemez.");
        }

        // The value is taken to the base unit of its kind, then divided into the target unit.
        // Example: 250 cm → m is 250 × 0.01 / 1 = 2.5. Rounding to 6 decimals keeps 1 g → ton
        // (0.000001) but rounds anything smaller to 0.
        return Math.Round(deger * k.Carpan / h.Carpan, 6, MidpointRounding.AwayFromZero);
    }
}
