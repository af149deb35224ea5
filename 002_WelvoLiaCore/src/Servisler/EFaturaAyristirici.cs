/*
 * Three positional records nest by composition: EFaturaSatir values sit in EFatura's Satirlar
 * list, and EFaturaSonuc wraps an EFatura with a BelgeTuru, a Cari, an optional Cari and Belge,
 * and a string list.
 */
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record EFaturaSatir(
    string Ad,
    decimal Miktar,
    string Birim,
    long BirimFiyatKurus,
    int KdvOran,
    long MatrahKurus);

/// <summary>
/// Record equality compares the Satirlar list by reference, so equal lines in separate lists make
/// instances unequal.
/// </summary>
public sealed record EFatura(
    string No,
    string Ettn,
    DateOnly Tarih,
    DateOnly? Vade,
    string Profil,
    string SaticiVkn,
    string SaticiAd,
    string AliciVkn,
    string AliciAd,
    string ParaBirimi,
    List<EFaturaSatir> Satirlar,
    long MatrahKurus,
    long KdvKurus,
    long OdenecekKurus,
    long IndirimKurus);

public sealed record EFaturaSonuc(
    EFatura Fatura,
    BelgeTuru Tur,
    Cari Cari,
    Cari? CariOnerisi,
    Belge? Taslak,
    List<string> Uyarilar);
