/*
 * Holds two result records: a project summary carrying minute totals, billed and unbilled amounts,
 * cost and revenue, and a ZamanKaydi row with nullable name strings.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Zaman takip sonucu — proje maliyet + gelir özeti.</summary>
public sealed record ProjeOzet(
    Proje Proje,
    string Cari,
    int ToplamDk,
    int FaturalanirDk,
    long Faturalanmamis,
    long Faturalanan,
    long Maliyet,
    long Gelir,
    decimal? ButceSaatYuzde = null,
    decimal? ButceTutarYuzde = null)
{
    /// <summary>
    /// Recomputed from Gelir minus Maliyet on every read, so it is negative when cost exceeds
    /// revenue: 500 minus 800 gives -300.
    /// </summary>
    public long Kar => Gelir - Maliyet;
}

public sealed record ZamanSatir(ZamanKaydi Kayit, string? Proje, string? Kisi, string? Asama);
