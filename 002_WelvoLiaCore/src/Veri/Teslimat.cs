/*
 * Holds one delivery record or site record, told apart by the SahaTutanagi flag. It carries
 * optional links to a cari, order, work order and site, along with the vehicle, driver, photos and
 * the person who received the goods.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Teslimat ya da saha tutanağı (<see cref="SahaTutanagi"/>).</summary>
[Denetlenir]
public sealed class TeslimatKaydi : Varlik
{
    public string No { get; set; } = "";
    public bool SahaTutanagi { get; set; }
    public DateTime Zaman { get; set; }
    public string Olusturan { get; set; } = "";
    public TeslimatDurumu Durum { get; set; }
    public DateOnly? PlanTarihi { get; set; }
    public int? CariId { get; set; }
    public int? SiparisId { get; set; }
    public int? IsEmriId { get; set; }
    public int? SantiyeId { get; set; }
    public string Adres { get; set; } = "";
    /// <summary>
    /// Nullable: when no vehicle is linked, only Sofor is kept as free text.
    /// </summary>
    public int? AracId { get; set; }              // Makine
    public string Sofor { get; set; } = "";
    public string Icerik { get; set; } = "";
    public string Not { get; set; } = "";
    public string FotoYollari { get; set; } = "";
    public string FotografsizGerekce { get; set; } = "";
    public string TeslimAlan { get; set; } = "";
    public string TeslimAlanUnvan { get; set; } = "";
    /// <summary>
    /// Nullable until a handover time is stored.
    /// </summary>
    public DateTime? TeslimZamani { get; set; }
    public string SorunAciklama { get; set; } = "";
}
