namespace WelvoLia.Core.Servisler;

/// <summary>Asistan aracının risk düzeyi; Kisitli = asistanın yapmadığı işlem.</summary>
public enum AracRisk { Dusuk, Orta, Yuksek, Kisitli }
