/*
 * Shared helpers for the machine pages: Turkish labels for location types, a color string per
 * machine status, a fixed list of condition labels, and exporting a numbered handover report as
 * PDF.
 */
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;

namespace WelvoLia.App.Sayfalar;

internal static class MakineOrtak
{
    /// <summary>
    /// Any value not listed maps to "Diğer" rather than throwing.
    /// </summary>
    public static string KonumTurAd(KonumTuru t) => t switch
    {
        KonumTuru.Depo => "Makine deposu",
        KonumTuru.Atolye => "Atölye",
        KonumTuru.Santiye => "Şantiye",
        KonumTuru.Servis => "Servis",
        _ => "Diğer"
    };

    /// <summary>
    /// Personelde and Santiyede share one color, and any other status falls to the default string.
    /// </summary>
    public static string DurumRenk(MakineDurumu d) => d switch
    {
        MakineDurumu.Personelde or MakineDurumu.Santiyede => "#22F0782F",
        MakineDurumu.Arizali => "#33EF5F57",
        MakineDurumu.Bakimda => "#33E8B339",
        MakineDurumu.Kayip => "#22808080",
        _ => "#183FBF7F",
    };

    public static readonly string[] Durumlar = { "Sağlam", "Kullanılmış / sağlam", "Eksik aksesuarlı", "Hasarlı", "Arızalı" };

    /// <summary>
    /// The report service and model are built inside the lambda, so nothing is created until
    /// BelgeAktar invokes it.
    /// </summary>
    public static void TutanakKaydet(int fisId, string no) =>
        Sayfa.BelgeAktar(() => new RaporServisi(Uygulama.Mevcut.Db, Uygulama.Mevcut.O).TutanakModeli(fisId), "Tutanak " + no, "pdf");
}
