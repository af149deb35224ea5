using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

/// <summary>Otel / pansiyon / kamp tesisi ekranlarının ortak yardımcıları.</summary>
public static class KonaklamaOrtak
{
    /// <summary>Rezervasyon durumuna göre renk (hex).</summary>
    public static string Renk(RezervasyonDurumu d) => d switch
    {
        RezervasyonDurumu.Opsiyon => "#33E8B339",
        RezervasyonDurumu.Onayli => "#33F0782F",
        RezervasyonDurumu.CikisYapildi => "#333FBF7F",
        RezervasyonDurumu.Iptal => "#22808080",
        _ => "#22EF5F57",
    };

    /// <summary>Oda/bölüm durumuna göre renk (hex).</summary>
    public static string BirimRenk(BirimDurumu d) => d switch
    {
        BirimDurumu.Temiz => "#223FBF7F",
        BirimDurumu.Kirli => "#33EF5F57",
        _ => "#22808080",
    };
}
