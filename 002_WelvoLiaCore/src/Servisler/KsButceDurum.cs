using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Budget status for one period; OncekiGercek is the previous month's spending and is null for a
/// budget that is not monthly.
/// </summary>
public sealed record KsButceDurum(KsButce Butce, DateOnly Bas, DateOnly Bit, long Plan, long Gercek, long Kalan,
    decimal Yuzde, bool Uyari, bool Asildi, long? OncekiGercek);
