/*
 * Defines the tour records. TurProgram holds the quota and per-person pricing, and TurRezervasyon
 * is a booking paid by one cari. TurKatilimci lists the participants of a booking, and TurVize
 * tracks visa status per participant. TurBlok holds reserved flight or hotel blocks, and
 * TurGorevli lists the staff on a tour. Records link through TurId, RezervasyonId and KatilimciId.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Tur programı — kontenjan, kişi fiyatı, opsiyon süresi, evrak gerekliliği.</summary>
[Denetlenir]
public sealed class TurProgram : Varlik
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Kategori { get; set; } = "";
    public DateOnly Baslangic { get; set; }
    public DateOnly Bitis { get; set; }
    public int Kontenjan { get; set; }
    public long KisiFiyatKurus { get; set; }
    /// <summary>Tek kişilik oda farkı.</summary>
    public long TekFarkKurus { get; set; }
    /// <summary>
    /// The child discount is an amount in kuruş, not a percentage.
    /// </summary>
    public long CocukIndirimKurus { get; set; }
    /// <summary>
    /// There is no default here, unlike the 20 set on Proje and Urun, so a new program starts at 0.
    /// </summary>
    public int KdvOran { get; set; }
    public string Kalkis { get; set; } = "";
    public string Rehber { get; set; } = "";
    public bool EvrakGerekli { get; set; }
    /// <summary>0 ise rezervasyon doğrudan kesin açılır.</summary>
    public int OpsiyonGun { get; set; }
    public TurDurumu Durum { get; set; }
    public string Program { get; set; } = "";
}

/// <summary>Tur rezervasyonu — bir ödeyen cari, bir ya da birden çok katılımcı.</summary>
[Denetlenir]
[Silinemez]
public sealed class TurRezervasyon : Varlik
{
    public string No { get; set; } = "";
    public int TurId { get; set; }
    public int CariId { get; set; }
    public TurRezDurumu Durum { get; set; }
    public DateOnly? OpsiyonBitis { get; set; }
    public long IndirimKurus { get; set; }
    /// <summary>
    /// A stored total in kuruş, with IndirimKurus kept beside it.
    /// </summary>
    public long ToplamKurus { get; set; }
    public int? BelgeId { get; set; }
    public string Not { get; set; } = "";
    public string IptalNedeni { get; set; } = "";
}

[Denetlenir]
public sealed class TurKatilimci : Varlik
{
    public int RezervasyonId { get; set; }
    public string AdSoyad { get; set; } = "";
    /// <summary>
    /// In this class only KimlikNo carries GizliAlan; DogumTarihi and Telefon do not.
    /// </summary>
    [GizliAlan]
    public string KimlikNo { get; set; } = "";
    public DateOnly? DogumTarihi { get; set; }
    public bool Cocuk { get; set; }
    public string Telefon { get; set; } = "";
    public OdaTipi Oda { get; set; }
    public string OdaNo { get; set; } = "";
    public bool EvrakTamam { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Katılımcının vize ve pasaport durumu; katılımcı başına bir satır.</summary>
[Denetlenir]
public sealed class TurVize : Varlik
{
    public int KatilimciId { get; set; }
    public VizeDurumu Durum { get; set; }
    public DateOnly? PasaportBitis { get; set; }
    public DateOnly? BasvuruTarihi { get; set; }
    public DateOnly? SonucTarihi { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Tura ayrılmış uçuş koltuğu ya da otel odası bloğu.</summary>
[Denetlenir]
public sealed class TurBlok : Varlik
{
    public int TurId { get; set; }
    public BlokTuru Tur { get; set; }
    public string Ad { get; set; } = "";
    public string Detay { get; set; } = "";
    public DateOnly? Baslangic { get; set; }
    public DateOnly? Bitis { get; set; }
    /// <summary>
    /// Seats or rooms held in this block, separate from the program's own Kontenjan.
    /// </summary>
    public int Kontenjan { get; set; }
    public DateOnly? OpsiyonTarihi { get; set; }
    public string Not { get; set; } = "";
}

[Denetlenir]
public sealed class TurGorevli : Varlik
{
    public int TurId { get; set; }
    /// <summary>
    /// Nullable, so a staff member can be recorded by AdSoyad and Telefon alone.
    /// </summary>
    public int? PersonelId { get; set; }
    public string AdSoyad { get; set; } = "";
    public string Gorev { get; set; } = "";
    public string Telefon { get; set; } = "";
}

/// <summary>
/// Ucus is 0, so a TurBlok with no type set reads as a flight block.
/// </summary>
public enum BlokTuru { Ucus, Otel }
