/*
 * Holds three rental records. A rentable unit carries its daily price, VAT rate, deposit, daily km
 * limit and excess-km charge. A rental contract links a unit (BirimId) to a customer (CariId), and
 * a driver card holds licence data and a blacklist flag with its reason. The contract has its own
 * daily price and deposit fields, separate from the unit's, so its values can differ from the
 * unit's. Paired counter, fuel and note fields record the state at pickup and at return.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Kiralık birim kartı (araç vb.).</summary>
[Denetlenir]
public sealed class KiralikBirim : Varlik
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Tur { get; set; } = "Araç";
    public string Sinif { get; set; } = "";
    public long GunlukKurus { get; set; }
    /// <summary>
    /// An integer percentage defaulting to 20, the same default used by RandevuHizmet and
    /// UyelikPaketi.
    /// </summary>
    public int KdvOran { get; set; } = 20;
    public long DepozitoKurus { get; set; }
    public int GunlukKmSiniri { get; set; }
    public long FazlaKmKurus { get; set; }
    public int Sayac { get; set; }
    public KiralikDurumu Durum { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Kira sözleşmesi.</summary>
[Denetlenir]
public sealed class KiraSozlesme : Varlik
{
    public string No { get; set; } = "";
    public int BirimId { get; set; }
    public int CariId { get; set; }
    public string Surucu { get; set; } = "";
    public DateTime Baslangic { get; set; }
    public DateTime PlanlananBitis { get; set; }
    /// <summary>
    /// Nullable, so a contract can exist before the unit goes out or comes back. Baslangic and
    /// PlanlananBitis are non-nullable.
    /// </summary>
    public DateTime? Cikis { get; set; }
    public DateTime? Donus { get; set; }
    public int CikisSayac { get; set; }
    public int DonusSayac { get; set; }
    public string CikisYakit { get; set; } = "";
    public string DonusYakit { get; set; } = "";
    public string CikisNot { get; set; } = "";
    public string DonusNot { get; set; } = "";
    public long GunlukKurus { get; set; }
    public long IndirimKurus { get; set; }
    public long DepozitoKurus { get; set; }
    public bool DepozitoAlindi { get; set; }
    public bool DepozitoIade { get; set; }
    public long HasarKurus { get; set; }
    public long EkKurus { get; set; }
    /// <summary>
    /// Gun and ToplamKurus are stored on the contract as plain values, and nothing in this class
    /// derives them.
    /// </summary>
    public int Gun { get; set; }
    public long ToplamKurus { get; set; }
    public KiraDurumu Durum { get; set; }
    public int? BelgeId { get; set; }
    public string IptalNedeni { get; set; } = "";
}

/// <summary>Kira sürücüsü.</summary>
[Denetlenir]
public sealed class KiraSurucu : Varlik
{
    /// <summary>
    /// Nullable, so a driver can be recorded without a customer record.
    /// </summary>
    public int? CariId { get; set; }
    public string AdSoyad { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string EhliyetSinif { get; set; } = "";
    public string EhliyetNo { get; set; } = "";
    public DateOnly? EhliyetTarihi { get; set; }
    public bool KaraListe { get; set; }
    public string KaraNeden { get; set; } = "";
    public string Not { get; set; } = "";
}
