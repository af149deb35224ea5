/*
 * Immutable records that pair tour entities with derived counts, money totals and warning text,
 * for listing tours, reservations, blocks and visas.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed record TurOzet(TurProgram Tur, int Kesin, int Opsiyon, int Bos, long Satis, long Tahsil, int EvrakEksik);

public sealed record TurRezSatir(TurRezervasyon Rez, string Odeyen, int Kisi, long Odenen)
{
    /// <summary>İptal edilen rezervasyonda kalan açık tutar <b>yoktur</b>:
    /// kalan 0 görünür.</summary>
    public long Kalan => Rez.Durum == TurRezDurumu.Iptal ? 0 : Rez.ToplamKurus - Odenen;
}

public sealed record BlokSatir(TurBlok Blok, int Kullanilan, string Uyari);

public sealed record VizeSatir(TurKatilimci Katilimci, string? Rezervasyon, TurVize Vize, string Uyari);
