using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// One booking line: Bakiye is carried alongside Toplam and Odenen rather than computed here, so
/// nothing in this record keeps Bakiye equal to Toplam minus Odenen.
/// </summary>
public sealed record RezSatir(Rezervasyon Rez, string Birim, string Misafir, long Toplam, long Odenen, long Bakiye);
public sealed record DolulukGun(DateOnly Gun, int Musait, int Dolu, long Gelir);
/// <summary>
/// Rates are zero when their divisor is zero; OrtalamaGecelik and MusaitOdaBasi use integer
/// division and truncate, e.g. Gelir 1000 over DoluGece 3 gives 333.
/// </summary>
public sealed record DolulukOzet(List<DolulukGun> Gunler, int MusaitGece, int DoluGece, long Gelir)
{
    /// <summary>Doluluk oranı %.</summary>
    public decimal Oran => MusaitGece == 0 ? 0 : Math.Round(100m * DoluGece / MusaitGece, 1);
    /// <summary>Ortalama Günlük Ücret: toplam gelir / dolu oda-gece.</summary>
    public long OrtalamaGecelik => DoluGece == 0 ? 0 : Gelir / DoluGece;
    /// <summary>Oda Başına Gelir: toplam gelir / müsait oda-gece (boş gece de "0" oda).</summary>
    public long MusaitOdaBasi => MusaitGece == 0 ? 0 : Gelir / MusaitGece;
}
public sealed record GunOzet(List<RezSatir> Gelecek, List<RezSatir> Ayrilacak, List<RezSatir> Konaklayan,
    List<KonaklamaBirim> Kirli, int BosBirim);
