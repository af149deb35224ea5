/*
 * Immutable record bundling a ToptanSiparis with Cari, KalanMiktar, KalanTutar and Gun values.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed record BekleyenSevk(
    ToptanSiparis Siparis, string Cari, decimal KalanMiktar, long KalanTutar, int Gun);
