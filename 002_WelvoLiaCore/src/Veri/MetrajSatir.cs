/*
 * Holds one quantity take-off line of a tender, with an optional link to an offer item. It keeps
 * location fields, a count and dimensions, a stored result, a deducted flag and formula text.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Metraj satırı.</summary>
[Denetlenir]
public sealed class MetrajSatir : Varlik
{
    public int IhaleId { get; set; }
    public int? KalemId { get; set; }   // teklif kalemine bağ
    public int Sira { get; set; }
    public string Blok { get; set; } = "";
    public string Kat { get; set; } = "";
    public string Mahal { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public MetrajTuru Tur { get; set; }
    /// <summary>
    /// Defaults to 1, while En, Boy and Yukseklik default to 0.
    /// </summary>
    public decimal Adet { get; set; } = 1m;
    public decimal En { get; set; }
    public decimal Boy { get; set; }
    public decimal Yukseklik { get; set; }
    public decimal Sonuc { get; set; }
    public bool Dusulen { get; set; }
    public string Formul { get; set; } = "";
}
