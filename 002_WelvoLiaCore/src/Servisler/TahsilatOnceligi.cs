/*
 * Immutable value-equality record joining BelgeId and BelgeNo with Cari, long Kalan, int
 * GecikmeGun, decimal Puan and Gerekce.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed record TahsilatOnceligi(int BelgeId, string BelgeNo, string Cari, long Kalan, int GecikmeGun, decimal Puan, string Gerekce);
