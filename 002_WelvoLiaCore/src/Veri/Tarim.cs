/*
 * Defines the farming records. Tarla is a piece of land, and Ekim is a planting on part of it in
 * one season. TarlaIslem records the field work and inputs on a planting, Hasat records its
 * harvests, and TarimDestek holds a subsidy application and its payment. Ekim links to Tarla
 * through TarlaId, while TarlaIslem and Hasat link to Ekim through EkimId.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Tarla — ekimlerin yapıldığı arazi.</summary>
[Denetlenir]
public sealed class Tarla : Varlik
{
    public string Ad { get; set; } = "";
    public string AdaParsel { get; set; } = "";
    public string Konum { get; set; } = "";
    public decimal AlanDekar { get; set; }
    public bool Kiralik { get; set; }
    /// <summary>Yalnız kiralık tarlada; ekim maliyetine alan payıyla girer.</summary>
    public long YillikKiraKurus { get; set; }
    public bool Aktif { get; set; } = true;
    public string Not { get; set; } = "";
}

/// <summary>Ekim — bir tarlanın bir bölümüne bir sezonda ekilen ürün.</summary>
[Denetlenir]
public sealed class Ekim : Varlik
{
    public string No { get; set; } = "";
    public int TarlaId { get; set; }
    public string Urun { get; set; } = "";
    public string Cesit { get; set; } = "";
    public int Sezon { get; set; }
    public DateOnly EkimTarihi { get; set; }
    /// <summary>
    /// The planted area in dekar, a part of the field's own AlanDekar.
    /// </summary>
    public decimal AlanDekar { get; set; }
    /// <summary>Hasadın stoğa gireceği ürün kartı; boşsa hasat stoğa girmez.</summary>
    public int? HasatUrunId { get; set; }
    public EkimDurumu Durum { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Tarla işlemi — gübreleme, ilaçlama, sulama…</summary>
[Denetlenir]
public sealed class TarlaIslem : Varlik
{
    public int EkimId { get; set; }
    public DateOnly Tarih { get; set; }
    public string Tur { get; set; } = "";
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// Nullable, so a task can be logged without a stock item.
    /// </summary>
    public int? UrunId { get; set; }
    public decimal Miktar { get; set; }
    public long MaliyetKurus { get; set; }
    /// <summary>İlaçlamada hasat öncesi bekleme süresi (gün).</summary>
    public int BeklemeGun { get; set; }
}

[Denetlenir]
public sealed class Hasat : Varlik
{
    public int EkimId { get; set; }
    public DateOnly Tarih { get; set; }
    /// <summary>
    /// The yield in kilograms as a decimal; IscilikKurus is the labour cost in whole kuruş.
    /// </summary>
    public decimal MiktarKg { get; set; }
    public long IscilikKurus { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Tarım desteği başvurusu ve ödemesi.</summary>
[Denetlenir]
public sealed class TarimDestek : Varlik
{
    public int Sezon { get; set; }
    public string Tur { get; set; } = "";
    public int? TarlaId { get; set; }
    public string Urun { get; set; } = "";
    public DateOnly BasvuruTarihi { get; set; }
    public string BasvuruNo { get; set; } = "";
    public long BeklenenKurus { get; set; }
    /// <summary>
    /// Kept apart from BeklenenKurus, so a partial payment shows as a smaller OdenenKurus.
    /// </summary>
    public long OdenenKurus { get; set; }
    public DateOnly? OdemeTarihi { get; set; }
    public DestekDurumu Durum { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>
/// Basvuruldu is member 0, so a new TarimDestek starts in that state.
/// </summary>
public enum DestekDurumu { Basvuruldu, Onaylandi, Odendi, Reddedildi }
