using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Sipariş listesinde bir satır: KDV dahil tutar, kesin faturalanan, tahsil edilen (kuruş) ve iş emri sayısı.</summary>
public sealed record SiparisOzet(Siparis Siparis, string Cari, long ToplamKurus, long Faturalanan, long Tahsil, int IsEmri);
