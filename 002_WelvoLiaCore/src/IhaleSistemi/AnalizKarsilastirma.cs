using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>İki analizin karşılaştırması: satırlar (satır, link, birim), A/B toplamları, birim toplamları ve bulunamayan satır sayıları.</summary>
public sealed record AnalizKarsilastirma(
    List<(AnalizSatir Satir, long? Link, long? Birim)> Satirlar,
    long ToplamA, long ToplamB, long BirimA, long BirimB, int BulunamayanA, int BulunamayanB);
