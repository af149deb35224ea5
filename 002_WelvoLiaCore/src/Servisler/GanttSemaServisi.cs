/*
 * Declares four immutable positional records with value equality that carry row and summary data,
 * such as per-item day spans and progress, schedule totals, contract payment amounts, and planned
 * versus actual category amounts.
 */
using System.Text.Json;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Day spans before, during and after the item sit beside a start and end week, so one row can be
/// drawn in days or weeks.
/// </summary>
public sealed record GanttSatir(string Ad, int OnceGun, int SureGun, int SonraGun, int BasHafta, int BitHafta,
                                decimal Ilerleme, bool Gecikti);

public sealed record IsProgramiOzet(List<IsProgramiKalemi> Kalemler, decimal GenelIlerleme, decimal PlanlananIlerleme,
                                    List<IsProgramiKalemi> Geciken);

/// <summary>
/// Invoiced and paid amounts are long integers.
/// </summary>
public sealed record TaseronSatir(TaseronSozlesme Sozlesme, string Cari, long Faturalanan, long Odenen);

public sealed record ButceSatir(int KategoriId, string Kategori, long Plan, long Gerceklesen);
