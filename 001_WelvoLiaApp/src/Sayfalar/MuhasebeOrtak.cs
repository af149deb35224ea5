using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Faturalar ve kasa/banka sayfaları arasında ortak yardımcılarımız.</summary>
internal static class MuhasebeOrtak
{
    /// <summary>Bir faturanın ödeme durumuna göre satır tonu; bilinmeyen durumda boş döner.</summary>
    public static string Ton(string odeme) => odeme switch
    {
        "Kapand\u0131" => "#263FBF7F", // iyi renk, yumuşak
        "Gecikti"      => "#33EF5F57", // uyarı, yumuşak
        "K\u0131smi"   => "#33E2B33C", // "bitmedi ama durmuyor" tonu
        "A\u00e7\u0131k" => "#22F0782F",// ödeme hiç gelmedi — sadece bilgi
        _              => ""
    };
}
