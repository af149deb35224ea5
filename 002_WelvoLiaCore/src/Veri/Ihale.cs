/*
 * Holds a tender record with its dates, offer type, status and default profit rate. DosyaParca
 * stores an uploaded file's bytes as separate pieces, keyed by DosyaId and ordered by Sira.
 */
namespace WelvoLia.Core.Veri;

/// <summary>İhale kaydı.</summary>
[Denetlenir]
public sealed class Ihale : Varlik
{
    public string No { get; set; } = "";            // kayıt numarası; Ikn = İKN
    public string Ikn { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Idare { get; set; } = "";
    public DateOnly? IhaleTarihi { get; set; }
    public DateOnly? IlanTarihi { get; set; }
    public IhaleTeklifTuru TeklifTuru { get; set; }
    public IhaleDurumu Durum { get; set; }
    /// <summary>
    /// Starts at 1 on a new record, while the other int fields start at 0.
    /// </summary>
    public int SihirbazAdim { get; set; } = 1;
    public decimal VarsayilanKarOrani { get; set; }
    public string Aciklama { get; set; } = "";
    public DateTime Olusturma { get; set; }
}

/// <summary>Yüklenen dosyanın bayt parçası.</summary>
public sealed class DosyaParca : Varlik
{
    public int DosyaId { get; set; }
    public int Sira { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a new piece never holds a null Veri.
    /// </summary>
    public byte[] Veri { get; set; } = Array.Empty<byte>();
}
