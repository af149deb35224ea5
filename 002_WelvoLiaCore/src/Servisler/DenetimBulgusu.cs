/*
 * Positional record of four strings and a nullable int KayitId; equality compares all five values.
 */
namespace WelvoLia.Core.Servisler;

public sealed record DenetimBulgusu(
    string Alan,
    string Seviye,
    string Metin,
    string Ekran,
    int? KayitId);
