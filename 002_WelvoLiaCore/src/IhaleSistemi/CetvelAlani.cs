namespace WelvoLia.Core.IhaleSistemi;

/// <summary>Teklif / keşif cetvelinin sütun alanları.</summary>
public enum CetvelAlani { SiraNo, PozNo, Aciklama, Birim, Miktar, Fiyat, Tutar }
