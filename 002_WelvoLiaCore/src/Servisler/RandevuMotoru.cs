using System;

namespace WelvoLia.Core.Servisler;

/// <summary>Boş zaman dilimi.</summary>
public sealed record BosSaat(
    int KaynakId,
    string Kaynak,
    DateTime Baslangic,
    DateTime Bitis);

/// <summary>
/// Randevuya eklenen ürün — birim fiyat isteğe bağlıdır.
/// </summary>
public sealed record RandevuUrunGirdi(
    int UrunId,
    decimal Miktar,
    long? BirimFiyatKurus = null);

/// <summary>
/// Prim satırı — bir kaynağın randevu sayısı, hizmet ve ürün cirosu ile primi.
/// </summary>
public sealed record PrimSatir(
    int KaynakId,
    string Kaynak,
    int Randevu,
    long HizmetCiro,
    long UrunCiro,
    long Prim);

/// <summary>Hatırlatma satırı — randevu için mesaj ve WhatsApp bağlantısı.</summary>
public sealed record Hatirlatma(
    Veri.Randevu Randevu,
    string Kaynak,
    string Hizmetler,
    string Mesaj,
    string WhatsApp);

/// <summary>Bir kaynağın performans özeti — doluluk yüzdesi.</summary>
public sealed record KaynakPerformans(
    int KaynakId,
    string Kaynak,
    int Tamamlanan,
    int Gelmedi,
    int Iptal,
    long Ciro,
    decimal DolulukYuzde);
