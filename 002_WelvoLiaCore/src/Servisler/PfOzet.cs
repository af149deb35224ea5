/*
 * Declares two immutable positional records that carry data only, with value equality and no
 * logic: a summary of long totals with one count and a flag, and a statement row.
 */
namespace WelvoLia.Core.Servisler;

public sealed record PfOzet(
    long HakEdis,
    long Yardim,
    long MaasAvansi,
    long MaasOdemesi,
    long Kesinti,
    long KalanUcret,
    long VerilenAvans,
    long AvanstanMasraf,
    long AvansIadesi,
    long AvansMahsup,
    long AvansKesinti,
    long AcikAvans,
    long CebindenMasraf,
    long SirketOdediMasraf,
    long MasrafOdemesi,
    long MasrafAlacagi,
    long BekleyenMasraf,
    int BekleyenMasrafSayisi,
    bool UcretGorunur);

/// <summary>
/// The Ucret, Avans and Masraf amounts are nullable, but their three matching balance fields are
/// not, so each row always carries all three balances.
/// </summary>
public sealed record PfEkstreSatir(
    DateOnly Tarih,
    string No,
    string Islem,
    string Aciklama,
    long Tutar,
    long? Ucret,
    long? Avans,
    long? Masraf,
    long UcretBakiye,
    long AvansBakiye,
    long MasrafBakiye,
    string Durum,
    string Muhasebe,
    int? FinansId,
    int? MasrafId,
    bool Iptal);
