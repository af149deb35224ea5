namespace WelvoLia.Core.Veri;

/// <summary>Şantiye / proje kartı.</summary>
[Denetlenir]
public sealed class Santiye : Varlik
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public int? CariId { get; set; }
    public string Adres { get; set; } = "";
    public DateOnly? Baslangic { get; set; }
    public DateOnly? PlanlananBitis { get; set; }
    public DateOnly? GercekBitis { get; set; }
    public int? SorumluPersonelId { get; set; }
    public long SozlesmeKurus { get; set; }          // KDV hariç
    public int SozlesmeKdvOran { get; set; }
    public SantiyeDurumu Durum { get; set; }
    public string DosyaYollari { get; set; } = "";   // satır başına bir yol
    public string Aciklama { get; set; } = "";
    /// <summary>Şantiyenin malzeme deposu (Stok modülü açıkken kayıtta açılır).</summary>
    public int? StokDepoId { get; set; }
    /// <summary>Şantiyenin makine konumu (Makine modülü açıkken kayıtta açılır).</summary>
    public int? MakineKonumId { get; set; }
}
