namespace WelvoLia.Core.Veri;

/// <summary>Metin şablonu — {{alan}} yer tutuculu sözleşme / tutanak metni; metin değişince sürümü artar.</summary>
[Denetlenir]
public sealed class MetinSablonu : Varlik
{
    /// <summary>Hazır şablonun anahtarı; kullanıcı şablonunda boş.</summary>
    public string Anahtar { get; set; } = "";
    public string Ad { get; set; } = "";
    /// <summary>cari | proje | personel | genel.</summary>
    public string Konu { get; set; } = "";
    public string Govde { get; set; } = "";
    public int Surum { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Şablon metninin bir sürümü.</summary>
public sealed class MetinSablonSurumu : Varlik
{
    public int SablonId { get; set; }
    public int Surum { get; set; }
    public string Govde { get; set; } = "";
    public DateTime Zaman { get; set; }
    public string Kaydeden { get; set; } = "";
}

/// <summary>Şablondan üretilmiş belge; metni sha256 ile mühürlenir.</summary>
[Silinemez]
public sealed class UretilenMetinBelgesi : Varlik
{
    public int SablonId { get; set; }
    public int Surum { get; set; }
    public string Konu { get; set; } = "";
    public int? KayitId { get; set; }
    public string Baslik { get; set; } = "";
    public string Metin { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public DateTime Zaman { get; set; }
    public string Olusturan { get; set; } = "";
}
