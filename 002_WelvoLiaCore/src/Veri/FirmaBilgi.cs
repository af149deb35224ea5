/*
 * Entities for the firm's identity record, its branches and key/value settings rows. FirmaBilgi
 * and Sube carry Denetlenir; Ayar does not.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Firma kimlik bilgileri (tek satır).</summary>
[Denetlenir]
public sealed class FirmaBilgi : Varlik
{
    /// <summary>MIVODOR merkezindeki firma kimliği.</summary>
    public string MerkezId { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Unvan { get; set; } = "";
    public string VergiDairesi { get; set; } = "";
    public string VergiNo { get; set; } = "";
    public string Adres { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string Eposta { get; set; } = "";
    public string Iban { get; set; } = "";
    public DateTime OlusturmaZamani { get; set; }
}

/// <summary>Şube / iş yeri.</summary>
[Denetlenir]
public sealed class Sube : Varlik
{
    public string Ad { get; set; } = "";
    public string Adres { get; set; } = "";
    public string Telefon { get; set; } = "";
    /// <summary>
    /// New branches start active.
    /// </summary>
    public bool Aktif { get; set; } = true;
}

/// <summary>Anahtar/değer ayarı.</summary>
public sealed class Ayar : Varlik
{
    public string Anahtar { get; set; } = "";
    /// <summary>
    /// The value is stored as a string; the purchasing limits, for example, are read back with
    /// long.TryParse.
    /// </summary>
    public string Deger { get; set; } = "";
}
