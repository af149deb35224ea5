/*
 * Defines the wholesale records: price lists with quantity tiers, each dealer's terms, campaigns
 * that add extra discount, and wholesale orders with their lines and shipments. It also keeps a
 * local trace of orders that arrive from the dealer portal. BayiKosul points a dealer to a
 * FiyatListesi through ListeId, and order lines and shipments hang off ToptanSiparis through
 * SiparisId.
 */
namespace WelvoLia.Core.Veri;

public sealed class FiyatListesi : Varlik
{
    public string Ad { get; set; } = "";
    public bool Aktif { get; set; } = true;
    public string Not { get; set; } = "";
}

/// <summary>Listede bir ürünün kademe fiyatı: <see cref="MinMiktar"/> ve üzeri.</summary>
public sealed class FiyatListeKalem : Varlik
{
    public int ListeId { get; set; }
    public int UrunId { get; set; }
    /// <summary>
    /// The tier starts at 1 by default; with rows at MinMiktar 1 and 100, a quantity of 150 falls
    /// in the 100 tier.
    /// </summary>
    public decimal MinMiktar { get; set; } = 1;
    public long FiyatKurus { get; set; }
}

/// <summary>Bayinin koşulu: fiyat listesi, iskonto, vade, bölge.</summary>
[Denetlenir]
public sealed class BayiKosul : Varlik
{
    public int CariId { get; set; }
    /// <summary>
    /// Nullable, so a dealer can have terms without an assigned list.
    /// </summary>
    public int? ListeId { get; set; }
    public decimal IskontoYuzde { get; set; }
    public int VadeGun { get; set; }
    public string Bolge { get; set; } = "";
    public string SevkAdresi { get; set; } = "";
}

[Denetlenir]
public sealed class ToptanKampanya : Varlik
{
    public string Ad { get; set; } = "";
    public int? UrunId { get; set; }
    public string Kategori { get; set; } = "";
    public string Bolge { get; set; } = "";
    public decimal MinMiktar { get; set; }
    /// <summary>
    /// A percentage, like IskontoYuzde on the order line, applied on top of the dealer's own
    /// discount.
    /// </summary>
    public decimal EkIskontoYuzde { get; set; }
    public DateOnly Baslangic { get; set; }
    public DateOnly Bitis { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Bayi portalından gelen siparişin yerel izi.</summary>
public sealed class BayiPortalSiparis : Varlik
{
    public long PortalId { get; set; }
    public int CariId { get; set; }
    public int? ToptanSiparisId { get; set; }     // açılamadıysa boş
    public string SonDurum { get; set; } = "";    // portala en son yazılan durum
    public string Hata { get; set; } = "";
    public string IptalTalep { get; set; } = "";
    /// <summary>
    /// Held as a long, unlike the DateTime fields used elsewhere in these records.
    /// </summary>
    public long IptalTalepAt { get; set; }
}

[Denetlenir]
public sealed class ToptanSiparis : Varlik
{
    public string No { get; set; } = "";
    public int CariId { get; set; }
    public DateOnly Tarih { get; set; }
    public ToptanSiparisDurumu Durum { get; set; }
    public long ToplamKurus { get; set; }         // KDV hariç, iskontolu
    public string RiskUyari { get; set; } = "";
    public string Onaylayan { get; set; } = "";
    public string IptalNedeni { get; set; } = "";
    public string Not { get; set; } = "";
}

public sealed class ToptanSiparisKalem : Varlik
{
    public int SiparisId { get; set; }
    public int UrunId { get; set; }
    public string Ad { get; set; } = "";
    public decimal Miktar { get; set; }
    public long BirimFiyatKurus { get; set; }
    /// <summary>
    /// The price, discount and VAT rate are held on the line itself.
    /// </summary>
    public decimal IskontoYuzde { get; set; }
    public int KdvOran { get; set; }
    /// <summary>
    /// The quantity shipped so far against Miktar: a line of 10 with SevkMiktar 4 has 6 left.
    /// </summary>
    public decimal SevkMiktar { get; set; }
}

public sealed class ToptanSevk : Varlik
{
    public string No { get; set; } = "";
    public int SiparisId { get; set; }
    public DateOnly Tarih { get; set; }
    /// <summary>
    /// Not nullable, so every shipment carries a document Id.
    /// </summary>
    public int BelgeId { get; set; }
    public long TutarKurus { get; set; }
    public string Yapan { get; set; } = "";
}
