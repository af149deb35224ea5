/*
 * Describes a file uploaded to a tender: its name, extension, size, SHA-256 text, piece count and
 * upload time. It also holds the sheet, header row and column mapping chosen for reading it, and
 * whether it has been imported.
 */
namespace WelvoLia.Core.Veri;

/// <summary>İhaleye yüklenen dosya.</summary>
[Denetlenir]
public sealed class IhaleDosya : Varlik
{
    public int IhaleId { get; set; }
    public string Ad { get; set; } = "";
    public string Uzanti { get; set; } = "";
    public long Boyut { get; set; }
    public string Sha256 { get; set; } = "";
    public int ParcaSayisi { get; set; }
    public DateTime Yukleme { get; set; }
    public string Sayfa { get; set; } = "";          // seçili sayfa(lar)
    public int BaslikSatiri { get; set; }
    public string Eslesme { get; set; } = "";        // kolon eşleşmeleri
    public bool IceAktarildi { get; set; }
}
