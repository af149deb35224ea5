/*
 * Entities for workshop work: customer orders with their lines, work orders with their materials
 * and stages, and workshops. They link to each other by plain int ids. Only Siparis.Kalemler and
 * IsEmri.Malzemeler hold child lists. Siparis and IsEmri carry Denetlenir; the other classes do
 * not.
 */
namespace WelvoLia.Core.Veri;

public sealed class Atolye : Varlik
{
    public string Ad { get; set; } = "";
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// New workshops start active.
    /// </summary>
    public bool Aktif { get; set; } = true;
}

/// <summary>Atölye siparişi (müşteriden alınan iş).</summary>
[Denetlenir]
public sealed class Siparis : Varlik
{
    public string No { get; set; } = "";
    public int CariId { get; set; }
    public DateOnly Tarih { get; set; }
    public DateOnly? TeslimTarihi { get; set; }
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// Status type defined outside these classes.
    /// </summary>
    public SiparisDurumu Durum { get; set; }
    public List<SiparisKalem> Kalemler { get; set; } = [];
}

public sealed class SiparisKalem : Varlik
{
    public int SiparisId { get; set; }
    public int? UrunId { get; set; }
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// The three dimensions are nullable and kept apart from Adet and Miktar, which both default to
    /// 1.
    /// </summary>
    public decimal? Uzunluk { get; set; }
    public decimal? Genislik { get; set; }
    public decimal? Yukseklik { get; set; }
    public decimal Adet { get; set; } = 1;
    public decimal Miktar { get; set; } = 1;
    public string Birim { get; set; } = "adet";
    public long BirimFiyatKurus { get; set; }
    /// <summary>
    /// VAT rate defaults to 20.
    /// </summary>
    public int KdvOran { get; set; } = 20;
    /// <summary>
    /// Nullable link to an IsEmri.
    /// </summary>
    public int? IsEmriId { get; set; }
}

/// <summary>
/// Order, customer and product links are all nullable, so a work order can exist with no customer
/// order behind it.
/// </summary>
[Denetlenir]
public sealed class IsEmri : Varlik
{
    public string No { get; set; } = "";
    public int? SiparisId { get; set; }
    public int? CariId { get; set; }
    public int? UrunId { get; set; }              // üretilecek mamul
    public int? GirisDepoId { get; set; }         // mamul giriş deposu
    public string Aciklama { get; set; } = "";
    public decimal? Uzunluk { get; set; }
    public decimal? Genislik { get; set; }
    public decimal? Yukseklik { get; set; }
    public decimal Adet { get; set; } = 1;
    public decimal Miktar { get; set; } = 1;
    public string Birim { get; set; } = "adet";
    public DateOnly? Baslangic { get; set; }
    public DateOnly? HedefTeslim { get; set; }
    /// <summary>
    /// Nullable link to an Atolye.
    /// </summary>
    public int? AtolyeId { get; set; }
    public int? SorumluPersonelId { get; set; }
    public string GorselYollari { get; set; } = "";   // satır başına bir yol
    public IsEmriDurumu Durum { get; set; }
    /// <summary>
    /// Flag kept on the work order; it starts false.
    /// </summary>
    public bool UretimGirisiYapildi { get; set; }
    public List<IsEmriMalzeme> Malzemeler { get; set; } = [];
}

/// <summary>İş emrinin malzeme satırı; miktarlar ürünün stok biriminde.</summary>
public sealed class IsEmriMalzeme : Varlik
{
    public int IsEmriId { get; set; }
    public int UrunId { get; set; }
    public int DepoId { get; set; }
    /// <summary>
    /// Gereken, Ayrilan, Tuketilen and Fire are four separate quantities kept for each material
    /// line.
    /// </summary>
    public decimal Gereken { get; set; }
    public decimal Ayrilan { get; set; }
    public decimal Tuketilen { get; set; }
    public decimal Fire { get; set; }
}

public sealed class IsEmriAsama : Varlik
{
    public int IsEmriId { get; set; }
    /// <summary>
    /// Sira orders the stages of one work order.
    /// </summary>
    public int Sira { get; set; }
    public string Ad { get; set; } = "";
    public AsamaDurumu Durum { get; set; }
    public DateTime? Baslangic { get; set; }
    public DateTime? Bitis { get; set; }
    public string Sorumlu { get; set; } = "";
}

/// <summary>
/// Status values for IsEmriAsama.Durum.
/// </summary>
public enum AsamaDurumu { Bekliyor, Surdu, Bitti }
