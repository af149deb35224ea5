/*
 * Declares three positional records that only carry data, with value-based equality and init-only
 * properties; nothing here computes their values.
 */
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Supplier, depot and reason fields are nullable and may be absent.
/// </summary>
public sealed record OneriSatir(
    int UrunId,
    string Urun,
    string Birim,
    decimal Mevcut,
    decimal Ayrilan,
    decimal GunlukTuketim,
    decimal MinStok,
    decimal Hedef,
    decimal Onerilen,
    int? TedarikciId,
    string? Tedarikci,
    int? DepoId,
    string? Gerekce,
    bool AcikTalepVar);

/// <summary>
/// FireMaliyetKurus is a long, so it holds whole units only.
/// </summary>
public sealed record FireSatir(
    int UrunId,
    string Urun,
    string Birim,
    decimal Tuketim,
    decimal Fire,
    decimal FireOrani,
    long FireMaliyetKurus);

/// <summary>
/// HaftaBasi is a DateOnly, with no time of day.
/// </summary>
public sealed record KapasiteHafta(
    int AtolyeId,
    string Atolye,
    DateOnly HaftaBasi,
    int Yuk,
    int Kapasite,
    decimal Doluluk);
