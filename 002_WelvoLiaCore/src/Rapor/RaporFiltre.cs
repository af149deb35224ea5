using System;

namespace WelvoLia.Core.Rapor;

/// <summary>
/// Tek bir raporun parametre kümesi. Hepsi opsiyonel; bir uygulayıcı yalnızca kendi alanlarını okur.
/// </summary>
public sealed record RaporFiltre(
    DateOnly? Bas = null,
    DateOnly? Bit = null,
    int? SantiyeId = null,
    int? PersonelId = null,
    int? DepoId = null,
    int? CariId = null,
    int? HesapId = null,
    int? MakineId = null,
    int? Yil = null,
    int? Ay = null,
    DateOnly? Gun = null);
