/*
 * Declares immutable positional records holding integer counts, decimal quantities and long
 * totals; they carry data only, with value-based equality and no behavior.
 */
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record EmirHucre(string Renk, string Beden, int Adet);

public sealed record MalzemePlan(Urun Urun, decimal Gerekli, decimal Stok, decimal Eksik);

/// <summary>
/// AdetMaliyet is the only nullable total here.
/// </summary>
public sealed record EmirOzet(
    ModelEmir Emir,
    string Model,
    int Planlanan,
    int Kesilen,
    int Biten,
    int Fire,
    int FasondaAcik,
    long Maliyet,
    long? AdetMaliyet,
    long Hedef);
