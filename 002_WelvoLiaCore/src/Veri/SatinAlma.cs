/*
 * Defines the purchasing chain. A SatinAlmaTalebi records a need, and a TeklifIstegi with its
 * TeklifIstegiKalem lines asks suppliers for prices. Each TedarikciTeklifi answers with
 * TedarikciTeklifKalem prices per request line, and a SatinAlmaSiparisi with SatinAlmaSiparisKalem
 * lines orders the goods. SatinAlmaTeslim logs each receipt or return against an order. Lines link
 * upward through IstekId, TeklifId and SiparisId, and back to a need through TalepId.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Satın alma talebi: bir ürün için ihtiyaç (elle, iş emrinden, kritik stoktan ya da öneriden).</summary>
[Denetlenir]
public sealed class SatinAlmaTalebi : Varlik
{
    public string No { get; set; } = "";
    public int UrunId { get; set; }
    public decimal Miktar { get; set; }
    public int? DepoId { get; set; }
    public string KaynakTur { get; set; } = "";   // elle, isemri, kritik, oneri
    public int? KaynakId { get; set; }
    /// <summary>
    /// Free text kept next to the coded KaynakTur and KaynakId.
    /// </summary>
    public string Kaynak { get; set; } = "";
    public int? TedarikciCariId { get; set; }
    public DateOnly? IhtiyacTarihi { get; set; }
    public string TalepEden { get; set; } = "";
    public DateTime Zaman { get; set; }
    public string Not { get; set; } = "";
    /// <summary>
    /// A new need takes the first member of TalepDurumu as its default value.
    /// </summary>
    public TalepDurumu Durum { get; set; }
    public string Onaylayan { get; set; } = "";
    public int? BelgeId { get; set; }             // alış belgesi
}

/// <summary>Tedarikçilerden teklif isteği (RFQ).</summary>
[Denetlenir]
public sealed class TeklifIstegi : Varlik
{
    public string No { get; set; } = "";
    public string Baslik { get; set; } = "";
    public DateOnly Tarih { get; set; }
    public DateOnly? SonTarih { get; set; }
    public TeklifIstegiDurumu Durum { get; set; }
}

/// <summary>
/// One requested item. UrunId is nullable, so a line can name its item only through Aciklama.
/// </summary>
public sealed class TeklifIstegiKalem : Varlik
{
    public int IstekId { get; set; }
    public int? UrunId { get; set; }
    public int? TalepId { get; set; }             // SatinAlmaTalebi
    public string Aciklama { get; set; } = "";
    public decimal Miktar { get; set; }
    public string Birim { get; set; } = "adet";
}

/// <summary>Bir tedarikçinin teklif isteğine verdiği teklif; fiyatlar KDV hariç.</summary>
[Denetlenir]
public sealed class TedarikciTeklifi : Varlik
{
    public int IstekId { get; set; }
    public int CariId { get; set; }
    public DateOnly Tarih { get; set; }
    public int KdvOran { get; set; } = 20;
    public int? TeslimGun { get; set; }
    public int? VadeGun { get; set; }
    public DateOnly? Gecerlilik { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>
/// The price offered for one request line: TeklifId gives the quote and IstekKalemId the line it
/// answers. The class holds no quantity of its own.
/// </summary>
public sealed class TedarikciTeklifKalem : Varlik
{
    public int TeklifId { get; set; }
    public int IstekKalemId { get; set; }
    /// <summary>
    /// A unit price in whole kuruş, excluding VAT like the rest of the quote.
    /// </summary>
    public long BirimFiyatKurus { get; set; }
}

[Denetlenir]
public sealed class SatinAlmaSiparisi : Varlik
{
    public string No { get; set; } = "";
    public int CariId { get; set; }
    public DateOnly Tarih { get; set; }
    public DateOnly? BeklenenTeslim { get; set; }
    public int? VadeGun { get; set; }
    public long MatrahKurus { get; set; }         // KDV hariç toplam
    public SatinAlmaSiparisDurumu Durum { get; set; }
    public int? TeklifIstegiId { get; set; }
    public string Olusturan { get; set; } = "";
    public string Onaylayan { get; set; } = "";
    public string Not { get; set; } = "";
}

/// <summary>
/// One ordered line. TeslimAlinan and Iade track the received and returned quantities against
/// Miktar.
/// </summary>
public sealed class SatinAlmaSiparisKalem : Varlik
{
    public int SiparisId { get; set; }
    public int? UrunId { get; set; }
    public int? TalepId { get; set; }
    public string Aciklama { get; set; } = "";
    public decimal Miktar { get; set; }
    public string Birim { get; set; } = "adet";
    public long BirimFiyatKurus { get; set; }
    /// <summary>
    /// Each line keeps its own VAT rate, defaulting to 20, so lines on one order can differ.
    /// </summary>
    public int KdvOran { get; set; } = 20;
    public int? DepoId { get; set; }
    public decimal TeslimAlinan { get; set; }
    public decimal Iade { get; set; }
}

/// <summary>Siparişe yapılan bir teslim ya da iade (belgesiyle).</summary>
public sealed class SatinAlmaTeslim : Varlik
{
    public int SiparisId { get; set; }
    /// <summary>
    /// The entry time, kept apart from the document date in Tarih.
    /// </summary>
    public DateTime Zaman { get; set; }
    public DateOnly Tarih { get; set; }           // belge tarihi
    /// <summary>
    /// True marks a return; false marks a receipt.
    /// </summary>
    public bool Iade { get; set; }
    public int? BelgeId { get; set; }
    public string Ozet { get; set; } = "";
    public string Yapan { get; set; } = "";
}
