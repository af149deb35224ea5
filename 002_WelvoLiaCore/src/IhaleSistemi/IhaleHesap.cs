namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Ihale kalemleri icin kurus cinsinden tutar hesaplari.
/// </summary>
public static class IhaleHesap
{
    /// <summary>
    /// Miktar × birim fiyat = tutar; banker degil, AwayFromZero yuvarlama.
    /// Negatif tutar serbest.
    /// </summary>
    public static long Tutar(decimal miktar, long birimKurus) =>
        (long)Math.Round(miktar * birimKurus, MidpointRounding.AwayFromZero);

    /// <summary>Tutar üzerine yüzdelik artis — örn. <c>Oranla(kurus, 5)</c> = %5 artis.</summary>
    public static long Oranla(long kurus, decimal yuzde) =>
        (long)Math.Round(kurus * (1m + yuzde / 100m), MidpointRounding.AwayFromZero);
}
