/*
 * Entity classes for machine inventory: locations, inventory cards, handover slips, custody legs,
 * timeline entries and maintenance records. They hold no logic and link only through integer id
 * properties, such as Zimmet.MakineId and TeslimFisiId, MakineHareket.ZimmetId and
 * MakineBakim.MakineId. Money is kept as whole kuruş in long fields and calendar dates as
 * DateOnly, while event moments use DateTime.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Makinenin bulunabileceği yer: depo, atölye, şantiye, servis.</summary>
public sealed class MakineKonum : Varlik
{
    public string Ad { get; set; } = "";
    public KonumTuru Tur { get; set; }
    public int? SantiyeId { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Makine / ekipman / araç envanter kartı.</summary>
[Denetlenir]
public sealed class Makine : Varlik
{
    public string EnvanterNo { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Marka { get; set; } = "";
    public string Model { get; set; } = "";
    public string SeriNo { get; set; } = "";
    public string Kategori { get; set; } = "";
    public DateOnly? SatinAlmaTarihi { get; set; }
    /// <summary>
    /// Whole kuruş: a price of 12,500.75 lira is stored as 1250075.
    /// </summary>
    public long AlisFiyatKurus { get; set; }
    public int? FaturaBelgeId { get; set; }
    public DateOnly? GarantiBitis { get; set; }
    public DateOnly? SonBakim { get; set; }
    public DateOnly? SonrakiBakim { get; set; }
    public string FotoYollari { get; set; } = "";
    public string Aksesuarlar { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public MakineDurumu Durum { get; set; }
    /// <summary>
    /// Nullable, so a card can exist with no current location recorded.
    /// </summary>
    public int? KonumId { get; set; }
    public int? SorumluPersonelId { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Teslim / devir / iade fişi (tutanak).</summary>
public sealed class TeslimFisi : Varlik
{
    public string No { get; set; } = "";
    public string Tur { get; set; } = "";         // Cikis, Devir, Iade
    /// <summary>
    /// A full DateTime, unlike the DateOnly dates on the machine card, so slips on the same day can
    /// still be told apart by time.
    /// </summary>
    public DateTime Zaman { get; set; }
    public int? PersonelId { get; set; }
    public string TeslimEden { get; set; } = "";
    public string TeslimAlan { get; set; } = "";
    public int? KonumId { get; set; }
    public string Aciklama { get; set; } = "";
    public string Olusturan { get; set; } = "";
}

/// <summary>Zimmet bacağı: bir makinenin bir kişide kaldığı süre. Açık bacak: Bitis null.</summary>
[Denetlenir]
public sealed class Zimmet : Varlik
{
    public int MakineId { get; set; }
    public int PersonelId { get; set; }
    /// <summary>
    /// The opening slip is a required int, whereas BitisFisiId is nullable, matching an open leg
    /// that has no closing slip yet.
    /// </summary>
    public int TeslimFisiId { get; set; }
    public DateTime Baslangic { get; set; }
    public string TeslimEden { get; set; } = "";
    public int? CikisKonumId { get; set; }
    public int? HedefKonumId { get; set; }
    public int? SantiyeId { get; set; }
    public DateOnly? BeklenenIade { get; set; }
    public string TeslimDurumu { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public bool TeslimOnayi { get; set; }
    public DateTime? Bitis { get; set; }
    public string BitisTuru { get; set; } = "";   // Iade, Devir
    public int? BitisFisiId { get; set; }
    /// <summary>
    /// The Iade-prefixed fields and the condition, missing-accessory and damage texts describe the
    /// returning side of the leg, alongside the handover fields above.
    /// </summary>
    public string IadeGetiren { get; set; } = "";
    public string IadeTeslimAlan { get; set; } = "";
    public int? IadeKonumId { get; set; }
    public string IadeDurumu { get; set; } = "";
    public string EksikAksesuar { get; set; } = "";
    public string HasarAciklama { get; set; } = "";
    public string FotoYollari { get; set; } = "";
}

/// <summary>Makinenin zaman çizelgesi kaydı; silinmez.</summary>
[Silinemez]
public sealed class MakineHareket : Varlik
{
    public int MakineId { get; set; }
    public DateTime Zaman { get; set; }
    public MakineHareketTuru Tur { get; set; }
    public string Kimden { get; set; } = "";
    public string Kime { get; set; } = "";
    /// <summary>
    /// Source and target appear twice, as free text in Kimden and Kime and as nullable location
    /// ids, so either form can be left empty.
    /// </summary>
    public int? KonumdanId { get; set; }
    public int? KonumaId { get; set; }
    public string Durum { get; set; } = "";
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// Nullable links back to a custody leg and a slip; entries not tied to either leave them null.
    /// </summary>
    public int? ZimmetId { get; set; }
    public int? TeslimFisiId { get; set; }
    public string Olusturan { get; set; } = "";
}

/// <summary>
/// Maintenance or repair record for one machine; MakineId is its only required link.
/// </summary>
[Denetlenir]
public sealed class MakineBakim : Varlik
{
    public int MakineId { get; set; }
    public DateOnly Tarih { get; set; }
    public string Tur { get; set; } = "";
    public string Servis { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public string YapilanIslem { get; set; } = "";
    public string DegisenParcalar { get; set; } = "";
    public long MasrafKurus { get; set; }
    public DateOnly? SonrakiBakim { get; set; }
    /// <summary>
    /// Optional return date, kept apart from Tamamlandi, which flags completion independently of
    /// any date.
    /// </summary>
    public DateOnly? DonusTarihi { get; set; }
    public bool Tamamlandi { get; set; }
    public int? BelgeId { get; set; }             // gider belgesi
}
