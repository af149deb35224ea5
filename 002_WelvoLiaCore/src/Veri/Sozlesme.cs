/*
 * Holds a contract, optionally linked to the tender it came from, with its VAT rate, contract
 * amount, price-difference settings, advance, and deduction rates. SozlesmeKalem rows hold the
 * contract's items with their contract quantity and unit price.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Sözleşme kaydı.</summary>
[Denetlenir]
public sealed class Sozlesme : Varlik
{
    public string No { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Idare { get; set; } = "";
    public int? IhaleId { get; set; }
    public DateOnly? IhaleTarihi { get; set; }
    public DateOnly? SozlesmeTarihi { get; set; }
    public IhaleTeklifTuru TeklifTuru { get; set; }
    /// <summary>
    /// A decimal defaulting to 20, unlike the integer KdvOran fields in the rental and membership
    /// records.
    /// </summary>
    public decimal KdvOrani { get; set; } = 20m;
    public long SozlesmeBedeliKurus { get; set; }
    /// <summary>
    /// The price-difference coefficients and base values are held as text, not as typed fields.
    /// </summary>
    public string FfKatsayilar { get; set; } = "";
    public string FfTemel { get; set; } = "";
    /// <summary>
    /// Defaults to 0.90, while FiyatFarkiVar is a separate switch for whether price difference
    /// applies.
    /// </summary>
    public decimal FfB { get; set; } = 0.90m;
    public bool FiyatFarkiVar { get; set; }
    public long AvansKurus { get; set; }
    public decimal AvansMahsupOrani { get; set; }
    public decimal TeminatKesintiOrani { get; set; }
    public decimal DigerKesintiOrani { get; set; }
    public string Aciklama { get; set; } = "";
}

/// <summary>Sözleşme kalemi.</summary>
[Denetlenir]
public sealed class SozlesmeKalem : Varlik
{
    public int SozlesmeId { get; set; }
    public int Sira { get; set; }
    public string PozNo { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public string Birim { get; set; } = "";
    public decimal SozlesmeMiktari { get; set; }
    public long BirimFiyatKurus { get; set; }
}
