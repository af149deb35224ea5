namespace WelvoLia.Core.Veri;

/// <summary>Konaklama biriminin kat hizmetleri durumu; doluluk rezervasyondan okunur.</summary>
public enum BirimDurumu { Temiz, Kirli, Bakimda, Kapali }

/// <summary>Birim arızasının durumu.</summary>
public enum ArizaDurumu { Acik, Kapandi }
