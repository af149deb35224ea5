/*
 * Immutable statement-row records and a per-document summary record, with all amounts held as long
 * values.
 */
using System;

namespace WelvoLia.Core.Servisler;

using WelvoLia.Core.Veri;

public sealed record EkstreSatir(DateOnly Tarih, string No, string Tur, string Aciklama, long Borc, long Alacak, long Bakiye, int Id, bool Belge);
/// <summary>
/// Same shape as EkstreSatir, but with Giris and Cikis in place of Borc and Alacak, and no Belge
/// flag.
/// </summary>
public sealed record HesapEkstreSatir(DateOnly Tarih, string No, string Tur, string Aciklama, long Giris, long Cikis, long Bakiye, int Id);

/// <summary>Belge bazlı ödenen/kalan özeti.</summary>
public sealed record BelgeOzet(Belge Belge, long Odenen, long Kalan, string OdemeDurumu, bool Alacak)
{
}
