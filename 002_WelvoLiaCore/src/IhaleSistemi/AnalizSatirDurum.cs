using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>Analiz listesinde gösterilen tek bir satırın hesaplanmış hâli.</summary>
public sealed record AnalizSatirDurum(
    AnalizSatir Satir,
    long Tutar,
    long BirimFiyat,
    Poz? KutuphanePoz,
    PozKaynak? KutuphaneKaynak,
    string Durum);
