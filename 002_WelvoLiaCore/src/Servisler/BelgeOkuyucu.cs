using System.Collections.Generic;
using System.Globalization;

namespace WelvoLia.Core.Servisler;

/// <summary>Okunan (alan) bir değer - güven + kaynak.</summary>
public sealed record TaninanAlan(string Deger, double Guven, string Kaynak);

/// <summary>
/// Toplanmış bir belgenin okuma sonucu: düz metin + ayrıştırılan alanlar + güven + uyarılar.
/// </summary>
public sealed record BelgeOkuma(string Metin, TaninanAlan? No, TaninanAlan? Tarih, TaninanAlan? Vkn, TaninanAlan? Satici,
    TaninanAlan? Toplam, TaninanAlan? Kdv, TaninanAlan? KdvOran, TaninanAlan? Ettn, List<string> Uyarilar)
{
    /// <summary>Toplam tutarın kuruş değeri.</summary>
    public long? ToplamKurus => Toplam is null ? null : BelgeCozucu.TutarKurus(Toplam.Deger);
    /// <summary>KDV tutarının kuruş değeri.</summary>
    public long? KdvKurus => Kdv is null ? null : BelgeCozucu.TutarKurus(Kdv.Deger);
    /// <summary>Tarih değeri (gg.aa.yyyy).</summary>
    public DateOnly? TarihDeger => Tarih is null ? null : DateOnly.TryParseExact(Tarih.Deger, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// KDV ORANI başına (oran: KDV kuruş) dökümü.
    /// </summary>
    public List<(int oran, long tutar)> KdvDokum { get; init; } = new();

    /// <summary>Güven kovaları: yüksek (p≥0.8) / orta (≥0.5) / düşük.</summary>
    public static string GuvenAd(double g) => g >= 0.8 ? "yüksek" : g >= 0.5 ? "orta" : "düşük";
}
