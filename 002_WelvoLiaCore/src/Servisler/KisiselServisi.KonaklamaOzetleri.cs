/*
 * Declares positional records of long amounts plus their detail lists, beside an empty
 * KisiselServisi part.
 */
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed partial class KisiselServisi : ServisTemeli
{
}

public sealed record DepozitoOzet(long Alinan, long Iade, long Mahsup, long Kalan,
    List<KonaklamaDepozito> Hareketler);

public sealed record GrupOzet(RezervasyonGrup Grup, string Sorumlu, List<RezSatir> Rezervasyonlar,
    long Toplam, long Odenen, long Bakiye);

/// <summary>
/// Ay is a DateOnly, and Rezervasyon is an int rather than a long.
/// </summary>
public sealed record VergiSatir(DateOnly Ay, long Matrah, long Vergi, int Rezervasyon);
