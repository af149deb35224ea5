using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Personal transaction filter; null fields do not filter. Sayfa starts at zero, Sirala is one of
/// "tarih_azalan", "tarih_artan", "tutar_azalan", "tutar_artan".
/// </summary>
public sealed record KsFiltre(
    DateOnly? Bas,
    DateOnly? Bit,
    int? HesapId,
    int? KategoriId,
    KsIslemTuru? Tur,
    long? EnAz,
    long? EnCok,
    string Ara,
    bool IptalDahil,
    string Sirala,
    int Sayfa,
    int SayfaBoyu);
