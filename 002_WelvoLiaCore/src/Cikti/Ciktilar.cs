/*
 * Provides the shared, format-neutral content of an exported document, plus display helpers for
 * output formats and export scopes. A CiktiModeli carries header fields and an ordered list of
 * parts, and its fluent methods append parts while silently skipping empty input. FirmaKimlik
 * turns company identity fields into header lines. Rapor wraps a single report table into a model.
 */
using WelvoLia.Core.Rapor;

namespace WelvoLia.Core.Cikti;

/// <summary>Çıktı biçimlerinin uzantısı, görünen adı ve dosya süzgeci; dışa aktarma kapsamının adı.</summary>
public static class CiktiBicimleri
{
    /// <summary>
    /// Any value other than Docx, Pdf or Csv falls through to the Excel branch here, in Ad and in
    /// Suzgec, so xlsx is the default.
    /// </summary>
    public static string Uzanti(CiktiBicimi b) => b switch
    {
        CiktiBicimi.Docx => "docx", CiktiBicimi.Pdf => "pdf", CiktiBicimi.Csv => "csv", _ => "xlsx"
    };
    public static string Ad(CiktiBicimi b) => b switch
    {
        CiktiBicimi.Docx => "Word (.docx)", CiktiBicimi.Pdf => "PDF (.pdf)",
        CiktiBicimi.Csv => "CSV (.csv)", _ => "Excel (.xlsx)"
    };
    /// <summary>
    /// Each filter is in the "label|pattern" form that file dialogs expect.
    /// </summary>
    public static string Suzgec(CiktiBicimi b) => b switch
    {
        CiktiBicimi.Docx => "Word belgesi|*.docx", CiktiBicimi.Pdf => "PDF|*.pdf",
        CiktiBicimi.Csv => "CSV (Excel)|*.csv", _ => "Excel çalışma kitabı|*.xlsx"
    };
    /// <summary>
    /// Only Secililer and Tumu are matched by name, and every other scope gets the filtered-results
    /// label.
    /// </summary>
    public static string KapsamAd(DisaKapsam k) => k switch
    {
        DisaKapsam.Secililer => "Seçili kayıtlar",
        DisaKapsam.Tumu => "Tüm yetkili kayıtlar",
        _ => "Filtrelenmiş sonuçlar"
    };
}

/// <summary>Kurumsal kimlik: firma unvanı, iletişim ve vergi bilgileri, logo.</summary>
public sealed record FirmaKimlik(
    string Unvan,
    string Adres = "",
    string Telefon = "",
    string Eposta = "",
    string VergiDairesi = "",
    string VergiNo = "",
    byte[]? Logo = null,
    string AltNot = "")
{
    /// <summary>
    /// All fields are empty and there is no logo, so IletisimSatirlari yields no lines for this
    /// instance.
    /// </summary>
    public static readonly FirmaKimlik Bos = new("", "", "", "", "", "", null, "");

    /// <summary>Çıktı başlığının adres/iletişim/vergi satırları — sıra sabit, boşlar atlanır.</summary>
    public IEnumerable<string> IletisimSatirlari()
    {
        if (Adres.Length > 0) yield return Adres;
        // Empty parts are dropped before joining, so a phone number with no e-mail gives just the
        // number, with no separator.
        var tel = string.Join(" · ", new[] { Telefon, Eposta }.Where(x => x.Length > 0));
        if (tel.Length > 0) yield return tel;
        // With both parts present the line reads "X V.D. · VKN/TCKN 123", and if either part is
        // empty only the other is shown.
        var vergi = string.Join(" · ", new[]
        {
            VergiDairesi.Length > 0 ? VergiDairesi + " V.D." : "",
            VergiNo.Length > 0 ? "VKN/TCKN " + VergiNo : ""
        }.Where(x => x.Length > 0));
        if (vergi.Length > 0) yield return vergi;
    }
}

/// <summary>Çıktı modeli parçaları — bir belgenin içeriği.</summary>
public abstract record CiktiParca;
public sealed record CiktiAltBaslik(string Metin) : CiktiParca;
public sealed record CiktiParagraf(string Metin, bool Kalin = false, bool Italik = false) : CiktiParca;
public sealed record CiktiAlanlar(IReadOnlyList<(string Etiket, string Deger)> Liste) : CiktiParca;
public sealed record CiktiTablo(RaporTablo Tablo) : CiktiParca;
public sealed record CiktiImzalar(IReadOnlyList<string> Kisiler) : CiktiParca;

/// <summary>Belgeye dönüştürülebilen ortak içerik modeli. <see cref="Rapor(RaporTablo, string)"/>
/// bir rapor tablosunu modele çevirir.</summary>
public sealed class CiktiModeli
{
    public bool Yatay { get; set; }
    /// <summary>
    /// Recomputed from Parcalar on every access, in part order.
    /// </summary>
    public IEnumerable<RaporTablo> Tablolar => Parcalar.OfType<CiktiTablo>().Select(t => t.Tablo);
    /// <summary>
    /// Adds up the rows of every table part, not only the first table.
    /// </summary>
    public int SatirSayisi => Tablolar.Sum(t => t.Satirlar.Count);

    /// <summary>Belge kimliği (ör. faturanın No'su).</summary>
    public string No { get; set; } = "";
    public string Tur { get; set; } = "rapor";
    public string Baslik { get; set; } = "";
    public string AltBaslik { get; set; } = "";
    public DateTime Tarih { get; set; } = DateTime.Now;
    public string Hazirlayan { get; set; } = "";
    public FirmaKimlik Firma { get; set; } = FirmaKimlik.Bos;
    public bool LogoGoster { get; set; } = true;
    public string ResmiNot { get; set; } = "";
    public List<CiktiParca> Parcalar { get; } = new();

    /// <summary>Parçayı ekler.</summary>
    public CiktiModeli Ekle(CiktiParca p) { Parcalar.Add(p); return this; }

    public CiktiModeli Alanlar(params (string Etiket, string? Deger)[] l)
    {
        // Drops pairs whose value is null or empty but keeps whitespace-only values. If nothing is
        // left, no part is added, and the ! only silences nullability already ruled out by the
        // filter.
        var dolu = l.Where(a => a.Deger is { Length: > 0 }).ToList();
        if (dolu.Count > 0) Parcalar.Add(new CiktiAlanlar(dolu!));
        return this;
    }

    public CiktiModeli Paragraf(string? m, bool kalin = false, bool italik = false)
    {
        // Unlike Alanlar, this also skips text that is only whitespace.
        if (!string.IsNullOrWhiteSpace(m)) Parcalar.Add(new CiktiParagraf(m!, kalin, italik));
        return this;
    }

    /// <summary>
    /// Bolum and Tablo add their part unconditionally, even when the text is empty.
    /// </summary>
    public CiktiModeli Bolum(string m) { Parcalar.Add(new CiktiAltBaslik(m)); return this; }

    public CiktiModeli Tablo(RaporTablo t) { Parcalar.Add(new CiktiTablo(t)); return this; }

    public CiktiModeli Imzalar(params string[] k)
    {
        // A call with no names adds no signature part.
        if (k.Length > 0) Parcalar.Add(new CiktiImzalar(k));
        return this;
    }

    public static CiktiModeli Rapor(RaporTablo r, string tur = "rapor")
    {
        // The page turns landscape if the report asks for it or has more than 7 columns, so 8
        // columns means Yatay is true.
        var m = new CiktiModeli
        {
            Tur = tur, Baslik = r.Baslik, AltBaslik = r.AltBaslik,
            Tarih = r.Olusturma, Hazirlayan = r.Olusturan,
            Yatay = r.Yatay || r.Sutunlar.Count > 7,   // geniş tablo yatay kâğıda
            LogoGoster = false
        };
        // Only the company title is carried over, and an empty title leaves the model on Bos.
        if (r.Firma.Length > 0) m.Firma = new FirmaKimlik(r.Firma);
        m.Tablo(r);
        return m;
    }
}
