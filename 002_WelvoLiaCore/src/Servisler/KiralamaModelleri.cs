using System.Security.Cryptography;
using System.Text.Json;
using WelvoLia.Core.Veri;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Bir kiralamanın atanmış kira tutarı ve kırılımı.</summary>
public sealed record KiraHesap(
    int Gun,
    long Kira,
    int FazlaKm,
    long FazlaKmTutar,
    long Hasar,
    long Ek,
    long Indirim,
    long Toplam);

/// <summary>Bir birimin dönemdeki doluluk ölçümü (gün cinsinden).</summary>
public sealed record BirimDoluluk(KiralikBirim Birim, int KiraGun, int DonemGun, long Gelir)
{
    /// <summary>% doluluk = dolu gün / dönem günü.</summary>
    public decimal Yuzde => DonemGun != 0 ? Math.Round(KiraGun * 100m / DonemGun, 1) : 0m;
}
