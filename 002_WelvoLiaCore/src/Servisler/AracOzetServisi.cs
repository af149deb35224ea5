using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Bir aracın/ekipmanın özet bilgisi.</summary>
public sealed record AracOzet(int MakineId, string Arac, long Toplam,
    Dictionary<AracGiderTuru, long> TureGore, decimal? Km, long? KmBasiKurus,
    decimal? Litre100Km, List<(AracGiderTuru Tur, DateOnly Tarih)> Yaklasan);

/// <summary>Araç/ekipman toplu rapor satırı.</summary>
public sealed record EkipmanSatir(int MakineId, string Makine, string Durum,
    int Gun, int KullanimGun, decimal KullanimOrani, int BakimGun,
    long BakimMasraf, long AracGider, int ZimmetSayisi);
