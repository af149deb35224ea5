/*
 * Defines the stock records. Urun is the item card with prices, VAT and minimum stock, and
 * UrunBirimDonusum converts other units into its stock unit. StokDepo is a warehouse, which may
 * belong to a site. StokHareket is a signed movement of one item in one depot, and StokLot splits
 * a movement across lot or serial numbers.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Stok kartı. Miktarlar <see cref="Birim"/> (stok birimi) cinsinden tutulur.</summary>
[Denetlenir]
public sealed class Urun : Varlik
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public UrunTuru Tur { get; set; } = UrunTuru.TicariUrun;
    public string Kategori { get; set; } = "";
    public string Barkod { get; set; } = "";
    /// <summary>
    /// A new card's stock unit is "adet" until it is changed.
    /// </summary>
    public string Birim { get; set; } = "adet";
    public long AlisFiyatKurus { get; set; }
    public long SatisFiyatKurus { get; set; }
    public int KdvOran { get; set; } = 20;
    /// <summary>
    /// Measured in the stock unit, like every quantity on this card.
    /// </summary>
    public decimal MinStok { get; set; }
    public int? VarsayilanDepoId { get; set; }
    public string Raf { get; set; } = "";
    public int? TedarikciCariId { get; set; }
    public decimal? Kalinlik { get; set; }
    public string FotoYolu { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public bool Aktif { get; set; } = true;
}

/// <summary>Ürüne özel birim katsayısı: 1 <see cref="Birim"/> = Katsayi stok birimi.</summary>
public sealed class UrunBirimDonusum : Varlik
{
    public int UrunId { get; set; }
    public string Birim { get; set; } = "";
    /// <summary>
    /// Multiply by Katsayi to reach stock units: with Birim "koli" and Katsayi 12, 3 koli is 36
    /// stock units.
    /// </summary>
    public decimal Katsayi { get; set; }
}

[Denetlenir]
public sealed class StokDepo : Varlik
{
    public string Ad { get; set; } = "";
    public string Tur { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public int? SantiyeId { get; set; }           // şantiye deposu
    public bool Aktif { get; set; } = true;
}

/// <summary>Stok hareketi: giriş pozitif, çıkış negatif miktar. Silinmez; ters kayıtla geri alınır.</summary>
[Silinemez]
public sealed class StokHareket : Varlik
{
    public string FisNo { get; set; } = "";
    public DateTime Zaman { get; set; }
    public StokHareketTuru Tur { get; set; }
    public int UrunId { get; set; }
    public int DepoId { get; set; }
    /// <summary>
    /// The sign gives the direction: +5 is five units in and −5 is five units out, so a reversal
    /// carries the opposite sign of the movement it undoes.
    /// </summary>
    public decimal Miktar { get; set; }
    /// <summary>
    /// The unit cost in whole kuruş, held on each movement.
    /// </summary>
    public long BirimMaliyetKurus { get; set; }
    public int? BelgeId { get; set; }
    public int? IsEmriId { get; set; }
    public int? SantiyeId { get; set; }
    public string TeslimEden { get; set; } = "";
    public string TeslimAlan { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public string Olusturan { get; set; } = "";
    public int? TersKayitId { get; set; }         // bu hareketi geri alan ters kayıt
}

/// <summary>Bir stok hareketinin lot / seri payı (giriş pozitif, çıkış negatif).</summary>
public sealed class StokLot : Varlik
{
    public int StokHareketId { get; set; }
    public int UrunId { get; set; }
    public int DepoId { get; set; }
    public string LotNo { get; set; } = "";
    public string SeriNo { get; set; } = "";
    public DateOnly? SonKullanma { get; set; }
    /// <summary>
    /// Signed in the same way as the movement it belongs to.
    /// </summary>
    public decimal Miktar { get; set; }
    public DateTime Zaman { get; set; }
}
