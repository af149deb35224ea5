namespace WelvoLia.Core.Veri;

/// <summary>Poz kaynağı (birim fiyat listesi).</summary>
[Denetlenir]
public sealed class PozKaynak : Varlik
{
    /// <summary>
    /// Year and Donem identify the edition of the price list.
    /// </summary>
    public int Yil { get; set; }
    public string Kurum { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Donem { get; set; } = "";
    public DateOnly? Gecerlilik { get; set; }
    public string Url { get; set; } = "";
    public KaynakLisans Lisans { get; set; }
    public string DosyaAd { get; set; } = "";
    /// <summary>
    /// Hash of the imported file.
    /// </summary>
    public string DosyaSha { get; set; } = "";
    public DateTime IceAktarim { get; set; }
    public string Not { get; set; } = "";
}

[Denetlenir]
public sealed class Poz : Varlik
{
    /// <summary>
    /// The price list this item belongs to.
    /// </summary>
    public int KaynakId { get; set; }
    public string PozNo { get; set; } = "";
    public string Tanim { get; set; } = "";
    public string Birim { get; set; } = "";
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// Unit price in kuruş.
    /// </summary>
    public long BirimFiyatKurus { get; set; }
}
