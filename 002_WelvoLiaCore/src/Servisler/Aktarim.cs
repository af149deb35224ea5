/*
 * Immutable records holding an import preview: per-row values, error lists and an outcome string,
 * plus sheet headers, a string-to-int mapping and integer tallies.
 */
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record AktarimSatiri(int SatirNo, Dictionary<string, string> Degerler, List<string> Hatalar, string Sonuc);

/// <summary>
/// Toplam is optional and defaults to an empty string.
/// </summary>
public sealed record AktarimOnizleme(
    AktarimTuru Tur,
    Dictionary<string, int> Eslesme,
    List<string> SayfaBasliklari,
    List<AktarimSatiri> Satirlar,
    int Gecerli,
    int Hatali,
    int Mevcut,
    string Toplam = "");
