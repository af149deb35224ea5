namespace WelvoLia.Core.Platform;

/// <summary>Yetkilerden çıkarılan kullanıcı profili (<see cref="ProfilSecimi.Belirle"/>).</summary>
public enum KullaniciProfili { Sahip, Muhasebe, Operasyon, Calisan }
