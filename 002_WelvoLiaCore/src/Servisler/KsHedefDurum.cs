/*
 * Immutable record pairing a KsHedef with long totals, a decimal Yuzde and optional TahminiBitis.
 */
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record KsHedefDurum(KsHedef Hedef, long Ayrilan, long Kalan, decimal Yuzde, DateOnly? TahminiBitis, string TahminNotu);
