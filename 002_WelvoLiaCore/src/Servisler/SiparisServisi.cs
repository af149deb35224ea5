/*
 * Defines positional records for a price lookup result and an order line; a SiparisSatir leaves
 * FiyatKurus and IskontoYuzde null unless the caller supplies them.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace WelvoLia.Core.Servisler;

public sealed record BulunanFiyat(long FiyatKurus, decimal IskontoYuzde, string Kaynak);

// ---------- Siparis ----------

public sealed record SiparisSatir(
    int UrunId, decimal Miktar,
    long? FiyatKurus = null, decimal? IskontoYuzde = null);
