using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Servisler;

/// <summary>Bir patron metriği: kuruşsa tutar, değilse sayı, ikisi de yoksa "—".
/// <see cref="OncekiKurus"/> doluysa bir önceki döneme göre % DEĞİŞİM türetilir;
/// yüzde, iki anlık görüntünün Kurus'undan türetildiği için ayrıca TUTULMAZ (çiftlenmez).</summary>
public sealed record PatronMetrik(string Grup, string Ad, long? Kurus, decimal? Sayi,
    string? Kaynak, string Donem, string Varsayim, string Ekran, string Ton = "normal", long? OncekiKurus = null)
{
    /// <summary>
    /// Prefers the amount over the count: when Kurus is set, Sayi is never shown, even if it is
    /// also filled.
    /// </summary>
    public string Deger => Kurus is { } k ? Para.Yaz(k) : Sayi is { } s ? Miktar.Yaz(s) : "—";

    /// <summary>Önceki dönemle kıyas yüzdesi, %1 ondalık — kurus ya da önceki yoksa veya önceki sıfırsa null.</summary>
    public decimal? Degisim => Kurus is { } k && OncekiKurus is { } onceki && onceki != 0
        ? Math.Round((k - onceki) * 100m / Math.Abs(onceki), 1)
        : null;
}
/// <summary>
/// Plain value records; none of them validate their strings or counts.
/// </summary>
public sealed record PatronRisk(string Seviye, string Baslik, string Aciklama, string Ekran);
public sealed record PatronOnay(string Baslik, int Sayi, string Ekran);
/// <summary>
/// Fark is computed on each read, so it cannot drift from Gelir and Gider; with Gelir 500 and Gider
/// 800 it is -300.
/// </summary>
public sealed record PatronBirim(string Birim, long Gelir, long Gider) { public long Fark => Gelir - Gider; }

/// <summary>
/// Record equality on these List members compares list references, not their contents.
/// </summary>
public sealed record PatronOzet(DateOnly Bugun, List<PatronMetrik> Metrikler,
    List<PatronRisk> Riskler, List<PatronOnay> Onaylar, List<PatronBirim> Birimler, string Brifing);
