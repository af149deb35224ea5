namespace WelvoLia.Core.Veri;

/// <summary>Hayvan kartı. AnneId kendi tablosuna işaret eder (soy ağacı).</summary>
[Denetlenir]
public sealed class Hayvan : Varlik
{
    public string KupeNo { get; set; } = "";      // kulak küpesi numarası
    public string Ad { get; set; } = "";
    public string Tur { get; set; } = "Sığır";
    public string Irk { get; set; } = "";
    public DateOnly? DogumTarihi { get; set; }
    public bool Disi { get; set; } = true;
    /// <summary>
    /// Points back into the Hayvan table to build the lineage, and is null when the mother is not
    /// recorded.
    /// </summary>
    public int? AnneId { get; set; }
    public string Bolme { get; set; } = "";
    /// <summary>
    /// Purchase price in kuruş as a whole number, so money values carry no fractional rounding.
    /// </summary>
    public long AlisKurus { get; set; }
    public string Not { get; set; } = "";
    public HayvanDurumu Durum { get; set; }
    public DateOnly? CikisTarihi { get; set; }
    /// <summary>
    /// Exit document, kept alongside CikisTarihi.
    /// </summary>
    public int? BelgeId { get; set; }             // çıkış belgesi
}

/// <summary>Hayvan olayı.</summary>
[Denetlenir]
public sealed class HayvanOlay : Varlik
{
    public int HayvanId { get; set; }
    public DateOnly Tarih { get; set; }
    public HayvanOlayTuru Tur { get; set; }
    public string Aciklama { get; set; } = "";
    public decimal? Deger { get; set; }
    /// <summary>
    /// Withdrawal period in days following the event.
    /// </summary>
    public int ArinmaGun { get; set; }        // arınma süresi
    public long MaliyetKurus { get; set; }
    /// <summary>
    /// On a birth event, the id of the newly created animal.
    /// </summary>
    public int? YavruId { get; set; }         // doğumda yeni hayvan
}

/// <summary>Süt kaydı (sağım). HayvanId boşsa toplu girdi.</summary>
public sealed class SutKaydi : Varlik
{
    public DateOnly Tarih { get; set; }
    /// <summary>
    /// Null means a bulk entry for the whole herd rather than one animal, as the class summary
    /// states.
    /// </summary>
    public int? HayvanId { get; set; }
    public decimal Litre { get; set; }
    public string Sagim { get; set; } = "";
}
