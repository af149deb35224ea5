namespace WelvoLia.Core.Servisler;

/// <summary>Birimin ölçü türü; aynı türdeki birimler birbirine çevrilir.</summary>
public enum OlcuBoyutu { Adet, Uzunluk, Alan, Hacim, Agirlik }
