using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Account status; Serbest is the balance minus the amount set aside for goals and can be negative.
/// </summary>
public sealed record KsHesapDurum(KsHesap Hesap, long Bakiye, long Ayrilan, long Serbest);
