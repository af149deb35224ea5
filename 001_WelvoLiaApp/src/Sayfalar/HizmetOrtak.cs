/*
 * Static helpers that build pick lists and display values shared across pages. They query active
 * Cariler and Hesaplar through the current Uygulama's Db as Secenek lists. They map appointment
 * and membership states to ARGB colour strings, where unlisted appointment states get null. They
 * also supply a Turkish culture.
 */
using System.Linq;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>Modüller arası paylaşılan küçük yardımcılar (DRY).</summary>
internal static class HizmetOrtak
{
    /// <summary>
    /// Runs a fresh untracked query on every call and returns only Aktif rows, ordered by Ad.
    /// </summary>
    public static System.Collections.Generic.List<Secenek> Cariler()
        => U.Db.Cariler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
            .Select(x => new Secenek(x.Id, x.Ad)).ToList();

    /// <summary>
    /// Same shape as Cariler, applied to Hesaplar.
    /// </summary>
    public static System.Collections.Generic.List<Secenek> Hesaplar()
        => U.Db.Hesaplar.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
            .Select(x => new Secenek(x.Id, x.Ad)).ToList();

    /// <summary>
    /// Read on every access, so queries use whichever Uygulama.Mevcut is current at call time.
    /// </summary>
    private static Uygulama U => Uygulama.Mevcut;

    /// <summary>Randevu durumu renkleri.</summary>
    public static string RandevuRenk(RandevuDurumu d) => d switch
    {
        RandevuDurumu.Geldi => "#3322C55E", RandevuDurumu.Gelmedi => "#33EF5F57",
        RandevuDurumu.Tamamlandi => "#33888888", RandevuDurumu.Planlandi => "#333B82F6",
        _ => null
    };

    /// <summary>Üyelik durumu renkleri.</summary>
    public static string UyelikRenk(WelvoLia.Core.Veri.UyelikDurumu d) => d switch
    {
        WelvoLia.Core.Veri.UyelikDurumu.Aktif => "#3322C55E",
        WelvoLia.Core.Veri.UyelikDurumu.Donduruldu => "#33FFC83D", _ => "#33888888"
    };

    /// <summary>
    /// Created once, read-only, for Turkish formatting.
    /// </summary>
    public static readonly System.Globalization.CultureInfo Tr
        = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
}
