namespace WelvoLia.Core.Veri;

/// <summary>Birim fiyat analizi.</summary>
[Denetlenir]
public sealed class BirimFiyatAnaliz : Varlik
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Birim { get; set; } = "";
    /// <summary>
    /// Quantity the analysis is made for, default 1.
    /// </summary>
    public decimal AnalizMiktari { get; set; } = 1m;
    public decimal GenelGiderKarOrani { get; set; }
    public string Aciklama { get; set; } = "";
}

[Denetlenir]
public sealed class AnalizSatir : Varlik
{
    public int AnalizId { get; set; }
    public int Sira { get; set; }
    public AnalizSatirTuru Tur { get; set; }
    public string PozNo { get; set; } = "";
    public string Tanim { get; set; } = "";
    public string Birim { get; set; } = "";
    public decimal Miktar { get; set; }
    public long BirimFiyatKurus { get; set; }
    /// <summary>
    /// Reference to a nested analysis used as one row of this analysis.
    /// </summary>
    public int? AltAnalizId { get; set; }
}
