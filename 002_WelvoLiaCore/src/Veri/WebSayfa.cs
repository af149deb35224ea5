/*
 * Defines the company website's data. WebSayfa is the editable page, and WebSayfaSurum is a copy
 * of it taken at publishing. WebYonlendirme is a redirect from an old path to a new one, and
 * WebUrun is a product page tied to an Urun. WebMedya and its WebMedyaParca rows store an image as
 * ordered byte chunks.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Firma sitesinin sayfası — yol + Markdown içerik; yayınlanınca sürümü dondurulur.</summary>
[Denetlenir]
public sealed class WebSayfa : Varlik
{
    public string Yol { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string Icerik { get; set; } = "";
    public string SeoBaslik { get; set; } = "";
    public string SeoAciklama { get; set; } = "";
    public bool Menude { get; set; }
    public int Sira { get; set; }
    public WebSayfaDurumu Durum { get; set; }
    /// <summary>Son yayınlanan sürümün numarası; 0 = hiç yayınlanmadı.</summary>
    public int Surum { get; set; }
    /// <summary>
    /// Nullable, for pages whose Surum is still 0.
    /// </summary>
    public DateTime? YayinZamani { get; set; }
}

/// <summary>Yayın anında dondurulan sayfa içeriği.</summary>
public sealed class WebSayfaSurum : Varlik
{
    public int SayfaId { get; set; }
    /// <summary>
    /// The version number within one page; WebSayfa.Surum holds the latest published one.
    /// </summary>
    public int No { get; set; }
    public string Baslik { get; set; } = "";
    public string Icerik { get; set; } = "";
    public string SeoBaslik { get; set; } = "";
    public string SeoAciklama { get; set; } = "";
    public DateTime Zaman { get; set; }
    public string Yapan { get; set; } = "";
}

/// <summary>Eski yoldan yeni yola kalıcı (301) yönlendirme.</summary>
[Denetlenir]
public sealed class WebYonlendirme : Varlik
{
    public string Eski { get; set; } = "";
    public string Yeni { get; set; } = "";
    public bool Aktif { get; set; } = true;
}

/// <summary>Sitede gösterilen ürün sayfası.</summary>
[Denetlenir]
public sealed class WebUrun : Varlik
{
    public int UrunId { get; set; }
    public string Yol { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public bool StokGoster { get; set; } = true;
    public bool Aktif { get; set; } = true;
}

/// <summary>Görsel kütüphanesi kaydı; içerik WebMedyaParca satırlarında, adı sha256.</summary>
public sealed class WebMedya : Varlik
{
    public string Ad { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Uzanti { get; set; } = "";
    public long Boyut { get; set; }
    public string Aciklama { get; set; } = "";
    public DateTime Yukleme { get; set; }
    /// <summary>
    /// The number of WebMedyaParca rows recorded for this image.
    /// </summary>
    public int ParcaSayisi { get; set; }
}

public sealed class WebMedyaParca : Varlik
{
    public int MedyaId { get; set; }
    /// <summary>
    /// The position of this chunk within its image.
    /// </summary>
    public int Sira { get; set; }
    /// <summary>
    /// Starts as an empty array, not null.
    /// </summary>
    public byte[] Veri { get; set; } = [];
}
