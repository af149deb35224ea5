namespace WelvoLia.Core.Veri;

/// <summary>Randevu hizmet kartı.</summary>
[Denetlenir]
public sealed class RandevuHizmet : Varlik
{
    public string Ad { get; set; } = "";
    public string Kategori { get; set; } = "";
    /// <summary>
    /// Duration in minutes, default 30.
    /// </summary>
    public int SureDk { get; set; } = 30;
    public long FiyatKurus { get; set; }
    /// <summary>
    /// VAT rate as a whole percent, default 20.
    /// </summary>
    public int KdvOran { get; set; } = 20;
    public bool Aktif { get; set; } = true;
}

/// <summary>Randevu kaynağı — personel ise PersonelId ile Personel kartına bağlanır.</summary>
[Denetlenir]
public sealed class RandevuKaynak : Varlik
{
    public string Ad { get; set; } = "";
    public string Tur { get; set; } = "Personel";
    /// <summary>
    /// Filled only when Tur is "Personel".
    /// </summary>
    public int? PersonelId { get; set; }            // Personel kartı (Tur=Personel ise)
    public TimeOnly CalismaBas { get; set; } = new(9, 0);
    public TimeOnly CalismaBit { get; set; } = new(19, 0);
    /// <summary>
    /// Comma-separated ISO weekdays where 1 is Monday and 7 is Sunday, so the default leaves out
    /// Sunday.
    /// </summary>
    public string CalismaGunleri { get; set; } = "1,2,3,4,5,6";   // ISO gün 1..7
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    public int Kapasite { get; set; } = 1;
    public bool Aktif { get; set; } = true;

    /// <summary>Personel prim oranı (%).</summary>
    public decimal PrimYuzde { get; set; }

    /// <summary>Ürün satışı için ayrı prim oranı (%).</summary>
    public decimal UrunPrimYuzde { get; set; }
}
