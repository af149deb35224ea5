/*
 * Gathers a Cari with derived totals, related lists and risk values into one immutable record.
 */
namespace WelvoLia.Core.Servisler;

using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Record equality compares the lists by reference, not by contents, and the list contents stay
/// mutable.
/// </summary>
public sealed record Musteri360(
    Cari Cari,
    long Bakiye,
    long AcikAlacak,
    long VadesiGecen,
    long Son12AySatis,
    long Son12AyTahsilat,
    int AcikFirsat,
    long AcikFirsatTutari,
    List<Firsat> Firsatlar,
    List<Aktivite> SonAktiviteler,
    List<Garanti> Garantiler,
    List<ServisTalebi> ServisTalepleri,
    OdemeDavranisi Davranis,
    RiskDurumu Risk,
    DateOnly? SonSatis);
