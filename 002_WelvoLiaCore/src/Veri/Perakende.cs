/*
 * Retail entities: colour and size variant groups, point-of-sale sales with their lines, payments
 * and refunds, campaigns, and loyalty point entries. Lines, payments and refunds refer to their
 * sale through SatisId. Each payment also carries a HareketId for its money movement, and each
 * refund carries the document and account it used.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Renk × beden varyantlarının grubu; her varyant ayrı bir stok kartıdır.</summary>
public sealed class VaryantGrup : Varlik
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Kategori { get; set; } = "";
    public bool Aktif { get; set; } = true;
}

/// <summary>
/// Joins one product card to a group under a colour and size pair.
/// </summary>
public sealed class UrunVaryant : Varlik
{
    public int UrunId { get; set; }
    public int GrupId { get; set; }
    public string Renk { get; set; } = "";
    public string Beden { get; set; } = "";
}

/// <summary>Kasa (POS) satışı; satış belgesi BelgeId.</summary>
[Denetlenir]
public sealed class PosSatis : Varlik
{
    public string No { get; set; } = "";
    public DateTime Zaman { get; set; }
    public int? CariId { get; set; }
    public int BelgeId { get; set; }
    public long ToplamKurus { get; set; }
    /// <summary>
    /// Change handed back, kept beside the total so that a cash payment larger than the sale can be
    /// recorded.
    /// </summary>
    public long ParaUstuKurus { get; set; }
    public string Kasiyer { get; set; } = "";
}

public sealed class PosSatisKalem : Varlik
{
    public int SatisId { get; set; }
    public int UrunId { get; set; }
    public string Ad { get; set; } = "";
    public decimal Miktar { get; set; }
    public long BirimFiyatKurus { get; set; }
    /// <summary>
    /// Quantity already returned from this line, in the same decimal unit as Miktar.
    /// </summary>
    public decimal IadeMiktar { get; set; }
}

public sealed class PosOdeme : Varlik
{
    public int SatisId { get; set; }
    public int HesapId { get; set; }
    public string Yontem { get; set; } = "";
    public long TutarKurus { get; set; }
    public int HareketId { get; set; }
}

[Denetlenir]
public sealed class PosIade : Varlik
{
    public string No { get; set; } = "";
    public int SatisId { get; set; }
    public DateTime Zaman { get; set; }
    public long TutarKurus { get; set; }
    public int BelgeId { get; set; }
    public int HesapId { get; set; }
    public string Neden { get; set; } = "";
    public string Yapan { get; set; } = "";
}

/// <summary>Perakende kampanyası: yüzde indirim ya da X al Y öde; ürüne, kategoriye ya da tüm satışa.</summary>
[Denetlenir]
public sealed class Kampanya : Varlik
{
    public string Ad { get; set; } = "";
    public KampanyaTuru Tur { get; set; }
    public int? UrunId { get; set; }
    public string Kategori { get; set; } = "";    // boş: tüm satış
    /// <summary>
    /// Yuzde serves percentage campaigns, while AlAdet and OdeAdet serve buy-X-pay-Y, so "3 al 2
    /// öde" is AlAdet 3 and OdeAdet 2.
    /// </summary>
    public int Yuzde { get; set; }
    public int AlAdet { get; set; }
    public int OdeAdet { get; set; }
    public DateOnly Baslangic { get; set; }
    public DateOnly Bitis { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Müşteri puan hareketi: kazanılan pozitif, kullanılan / geri alınan negatif.</summary>
public sealed class SadakatHareket : Varlik
{
    public int CariId { get; set; }
    public DateTime Zaman { get; set; }
    public long Puan { get; set; }
    /// <summary>
    /// Nullable, so points not tied to a POS sale can still be entered.
    /// </summary>
    public int? PosSatisId { get; set; }
    public string Aciklama { get; set; } = "";
}
