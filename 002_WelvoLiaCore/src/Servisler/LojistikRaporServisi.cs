/*
 * Records for trip reporting: SeferDetay bundles a trip with its stops and expenses and derives
 * totals, while the other records are flat per-trip, per-vehicle and per-driver summary rows.
 */
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record SeferDetay(Sefer Sefer, List<SeferDurak> Duraklar, List<SeferMasraf> Masraflar)
{
    /// <summary>
    /// Sums NavlunKurus over all stops; an empty list gives 0.
    /// </summary>
    public long Navlun => Duraklar.Sum(x => x.NavlunKurus);
    public long Masraf => Masraflar.Sum(x => x.TutarKurus);
    /// <summary>
    /// Null unless both odometer readings exist; for example, BitisKm 1250 and CikisKm 1000 give
    /// 250.
    /// </summary>
    public int? Km => Sefer.BitisKm is { } b && Sefer.CikisKm is { } a ? b - a : null;
}

public sealed record SeferKarlilik(
    string No,
    DateTime Zaman,
    string Arac,
    string Sofor,
    string Guzergah,
    int? Km,
    long Navlun,
    long Masraf,
    long Kar,
    long? KmBasiMasraf);

public sealed record AracSeferOzet(
    string Arac,
    int Sefer,
    int Km,
    long Navlun,
    long Masraf,
    long Kar);

public sealed record SoforOzet(
    string Sofor,
    int Sefer,
    int Km,
    int Durak,
    int Sorunlu);
