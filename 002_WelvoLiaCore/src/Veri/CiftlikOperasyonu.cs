namespace WelvoLia.Core.Veri;

/// <summary>Süt teslimi (cariye).</summary>
[Denetlenir]
public sealed class SutTeslim : Varlik
{
    public string No { get; set; } = "";
    public DateOnly Tarih { get; set; }
    public int CariId { get; set; }
    public decimal Litre { get; set; }
    /// <summary>
    /// The unit price is stored with each delivery, so a later price change does not alter the
    /// amounts of past deliveries.
    /// </summary>
    public long LitreFiyatKurus { get; set; }   // o teslimatın fiyatı kaydedilir
    public string Uyari { get; set; } = "";
    public int? BelgeId { get; set; }
}

/// <summary>Yem kaydı. Ürün ya da serbest ad.</summary>
[Denetlenir]
public sealed class YemKaydi : Varlik
{
    public DateOnly Tarih { get; set; }
    /// <summary>
    /// Optional stock link; Yem carries the free-text name when no product is linked.
    /// </summary>
    public int? UrunId { get; set; }   // stok bağı opsiyonel
    public string Yem { get; set; } = "";
    public string Bolme { get; set; } = "";
    public decimal Kg { get; set; }
    public int BasSayisi { get; set; }
    public long MaliyetKurus { get; set; }
    public string Not { get; set; } = "";
}
