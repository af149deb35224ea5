/*
 * Immutable records that make up an offer comparison table. Each row holds one cell per offer,
 * with nullable prices and a cheapest flag. Offers are listed with a total and a count of missing
 * items.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed record KarsilastirmaHucre(
    int TeklifId,
    int CariId,
    long? BirimFiyatKurus,
    long? TutarKurus,
    bool EnUcuz);

public sealed record KarsilastirmaSatir(
    int IstekKalemId,
    string Kalem,
    decimal Miktar,
    string Birim,
    List<KarsilastirmaHucre> Hucreler,
    long? SonAlisKurus);

/// <summary>Teklif karşılaştırma tablosu: satırlar = istek kalemleri, sütunlar = teklifler.</summary>
public sealed record Karsilastirma(
    TeklifIstegi Istek,
    List<(TedarikciTeklifi T, string Ad, long Toplam, int EksikKalem)> Teklifler,
    List<KarsilastirmaSatir> Satirlar);
