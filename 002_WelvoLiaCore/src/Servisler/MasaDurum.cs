using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Masa planında bir masa; boş masada Adisyon null, tutar ve süre 0.</summary>
public sealed record MasaDurum(Masa Masa, Adisyon? Adisyon, long Tutar, int DakikaAcik);
