namespace WelvoLia.Core.Veri;

/// <summary>Senaryo = ihale + kâr oranı + fiyatlar.</summary>
[Denetlenir]
public sealed class IhaleSenaryo : Varlik
{
    /// <summary>
    /// Stores a named scenario of a tender with its own profit rate and an Asil flag. The
    /// scenario's prices are held in SenaryoFiyat rows that point back to it through SenaryoId.
    /// </summary>
    public int IhaleId { get; set; }
    public string Ad { get; set; } = "";
    public decimal KarOrani { get; set; }
    public bool Asil { get; set; }
    public string Aciklama { get; set; } = "";
    public DateTime Olusturma { get; set; }
}
