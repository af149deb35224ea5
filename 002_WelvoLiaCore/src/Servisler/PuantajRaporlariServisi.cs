/*
 * Immutable records for a monthly grid: a table holds year, month, day count, per-day holiday
 * flags and rows, and each row pairs a person with per-day cells and totals.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed record PuantajHucre(string Metin, string Renk, int CalismaDk, int FazlaDk, bool TatilGunu, string Kod);

/// <summary>
/// GunKatsayi defaults to zero when a caller omits it.
/// </summary>
public sealed record PuantajSatir(Personel Personel, PuantajHucre[] Gunler, int CalisilanGun, int CalisilanDk,
    int FazlaDk, int Izin, int Rapor, int Devamsiz, int TatilCalisma, decimal GunKatsayi = 0m);

public sealed record PuantajTablo(int Yil, int Ay, int GunSayisi, bool[] TatilGunleri, List<PuantajSatir> Satirlar);

/// <summary>
/// MaliyetKurus holds cost as a whole number of kuruş in a long, not a decimal.
/// </summary>
public sealed record IscilikSatir(int PersonelId, string Personel, DateOnly Tarih, int? SantiyeId, int? AtolyeId,
    int SureDk, int FazlaDk, long MaliyetKurus);
