/*
 * Immutable records that carry point-of-sale data: cart lines, payment inputs, a colour-by-size
 * variant grid, campaign discount rows and an end-of-day summary. Money is held as whole kuruş in
 * long values; quantities and stock use decimal.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Miktar is decimal, so fractional quantities such as 1.5 fit. The optional unit price is in
/// kuruş.
/// </summary>
public sealed record SepetSatir(int UrunId, decimal Miktar, long? BirimFiyatKurus = null);

/// <summary>
/// TutarKurus is whole kuruş, so 12.50 is passed as 1250. Yontem is "Nakit" when omitted.
/// </summary>
public sealed record OdemeGirdi(int HesapId, long TutarKurus, string Yontem = "Nakit");

/// <summary>ERP VaryantMatris tipi — renk+beden grid + hücre.</summary>
public sealed record VaryantMatris(
    VaryantGrup Grup,
    List<string> Renkler,
    List<string> Bedenler,
    Dictionary<(string Renk, string Beden), (int UrunId, decimal Stok)> Hucre);

/// <summary>Fiyat/Kampanya raporu.</summary>
public sealed record KampanyaSatir(int UrunId, string Kampanya, long Indirim);

/// <summary>POS Gün sonu özeti.</summary>
public sealed record PosGunSonu(
    DateOnly Gun,
    int Satis, long Ciro, int Iade, long IadeTutar,
    List<(string Yontem, long Tutar)> Odemeler,
    List<(string KullaniciAdi, int Fis, long Tutar)> Kasiyerler);
