/*
 * Declares immutable records for order lines, CSV import tallies with error messages, and
 * per-order profitability amounts.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Quantity may be fractional; unit price is a whole long.
/// </summary>
public sealed record EtSatir(int UrunId, decimal Miktar, long BirimFiyatKurus);

public sealed record EtCsvSonuc(int Eklenen, int Atlanan, List<string> Hatalar);

public sealed record EtKarlilik(EtSiparis Siparis, string Kanal,
    long SatisKdvHaric, long Komisyon, long Kargo,
    long UrunMaliyeti, long Iade, long Kar);
