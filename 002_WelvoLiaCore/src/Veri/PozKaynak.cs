/*
 * Holds unit-price lists. A source record keeps the year, institution, period, validity date,
 * licence, and the name and hash of the imported file. Price items belong to a source through
 * KaynakId. A history row records each import of a source's file with its read, added, updated,
 * skipped and warning counts. Review notes name an item by source and PozNo text rather than by
 * its row id.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Poz kaynağı (birim fiyat listesi).</summary>
[Denetlenir]
public sealed class PozKaynak : Varlik
{
    public int Yil { get; set; }
    public string Kurum { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Donem { get; set; } = "";
    public DateOnly? Gecerlilik { get; set; }
    public string Url { get; set; } = "";
    public KaynakLisans Lisans { get; set; }
    public string DosyaAd { get; set; } = "";
    public string DosyaSha { get; set; } = "";
    public DateTime IceAktarim { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>
/// One priced item within a source list.
/// </summary>
[Denetlenir]
public sealed class Poz : Varlik
{
    public int KaynakId { get; set; }
    public string PozNo { get; set; } = "";
    public string Tanim { get; set; } = "";
    public string Birim { get; set; } = "";
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// The unit price is a long integer amount, as in the other records here.
    /// </summary>
    public long BirimFiyatKurus { get; set; }
}

/// <summary>Poz listesi dosyasının bir içe aktarımı (geçmiş).</summary>
public sealed class PozIceAktarim : Varlik
{
    public int KaynakId { get; set; }
    public DateTime Zaman { get; set; }
    public string DosyaAd { get; set; } = "";
    public string DosyaSha { get; set; } = "";
    public string Bicim { get; set; } = "";
    public int Okunan { get; set; }
    public int Eklenen { get; set; }
    public int Guncellenen { get; set; }
    public int Atlanan { get; set; }
    public int UyariSayisi { get; set; }
    public string Ozet { get; set; } = "";
    public string Kullanici { get; set; } = "";
}

/// <summary>İçe aktarımda bir poza düşülen denetim notu.</summary>
public sealed class PozDenetimNotu : Varlik
{
    public int KaynakId { get; set; }
    /// <summary>
    /// Matched by PozNo text, so a note does not need a Poz row id.
    /// </summary>
    public string PozNo { get; set; } = "";
    public string Metin { get; set; } = "";
}
