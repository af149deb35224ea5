namespace WelvoLia.Core.Platform;

/// <summary>
/// Kabuk hedef ekranı: anahtar, ad, kısa ad, simge ve alt başlık.
/// </summary>
public sealed record KabukHedefi(
    string Anahtar,
    string Ad,
    string Kisa,
    string Simge,
    string AltBaslik);
