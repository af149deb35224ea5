namespace WelvoLia.Core.Servisler;

/// <summary>Üyelik özeti: aktif, dondurulmuş, bu hafta biten, seansı azalan üyelik sayısı ve bu ayın satışı.</summary>
public sealed record UyelikOzet(int Aktif, int Donduruldu, int BuHaftaBiten, int SeansiAzalan, long AylikGelir);
