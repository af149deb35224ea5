/*
 * Builds the shell's three-level navigation tree (section, subgroup, screen) from an ordered list
 * of group-labelled screens. Kur walks the pairs once and sends each screen to a section. The
 * section comes from the fixed label table, or from a key derived from an unknown label. Screens
 * without a label wait for a second pass, which moves them to reports, to an existing section, or
 * to the tool list. Sections and subgroups are created on first use, so their order follows the
 * input. The resulting Gezinme gives the flat screen order and looks up a screen's section.
 */
using System.Globalization;

namespace WelvoLia.Core.Platform;

/// <summary>Kabuk gezinti yapısı: bölüm → alt grup → ekran.</summary>
public sealed record GezinmeBolumu(string Anahtar, string Ad, string Simge, List<GezinmeAltGrup> Gruplar)
{
    /// <summary>
    /// Concatenates subgroups in stored order, so the first subgroup's screens come first.
    /// </summary>
    public IEnumerable<string> Ekranlar => Gruplar.SelectMany(g => g.Ekranlar);
}

public sealed record GezinmeAltGrup(string Baslik, List<string> Ekranlar);

public sealed record Gezinme(string? AnaSayfa, List<GezinmeBolumu> Bolumler, List<string> Arac)
{
    /// <summary>
    /// Home page first when set, then each section's screens in section order, then the tool
    /// screens.
    /// </summary>
    public IEnumerable<string> Hepsi =>
        (AnaSayfa is null ? [] : new[] { AnaSayfa }).Concat(Bolumler.SelectMany(b => b.Ekranlar)).Concat(Arac);

    /// <summary>
    /// Null when no section lists the screen, as for the home page and tool screens that Kur
    /// produces.
    /// </summary>
    public GezinmeBolumu? BolumBul(string ekran) => Bolumler.FirstOrDefault(b => b.Ekranlar.Contains(ekran));
}

/// <summary>Grup etiketli ekran listesinden gezinme ağacı kurar.</summary>
public static class GezinmeDuzeni
{
    static readonly CultureInfo Tr = new("tr-TR");

    // Grup etiketi (büyük harf, boşluk) → bölüm / alt başlık
    static readonly Dictionary<string, (string Bolum, string Ad, string AltBaszik)> Esle = new()
    {
        ["FİNANS"] = ("finans", "Finans", ""),
        ["PERSONEL"] = ("personel", "Personel", ""),
        ["PERSONEL VE İŞÇİLİK"] = ("personel", "Personel", ""),
        ["STOK VE DEPO"] = ("stok", "Stok ve Depo", ""),
        ["MALZEME VE DEPO"] = ("stok", "Malzeme ve Depo", ""),
        ["STOK"] = ("stok", "Stok", ""),
        ["STOK VE PARÇA"] = ("stok", "Stok ve Parça", ""),
        ["ÜRÜN VE STOK"] = ("stok", "Ürün ve Stok", ""),
        ["MALZEME"] = ("stok", "Malzeme", ""),
        ["OPERASYON"] = ("proje", "Projeler ve Şantiyeler", "Saha"),
        ["ŞANTİYE"] = ("proje", "Projeler ve Şantiyeler", "Saha"),
        ["TEKLİF VE HAKEDİŞ"] = ("proje", "Projeler ve Şantiyeler", "Teklif ve hakediş"),
        ["MAKİNE VE DEMİRBAŞ"] = ("makine", "Makine ve Ekipman", ""),
        ["MAKİNE"] = ("makine", "Makine ve Ekipman", ""),
        ["ARAÇ VE FİLO"] = ("makine", "Araç ve Filo", ""),
    };

    /// <summary>(grup, ekran) çiftlerinden gezinme ağacı kurar; aynı ekran ikinci kez eklenmez.</summary>
    public static Gezinme Kur(IEnumerable<(string Grup, string Ekran)> duzen)
    {
        string? anaSayfa = null;
        var bolumler = new List<GezinmeBolumu>();
        // Reuses the section with this key or appends a new one with the key's icon; on reuse the
        // given name is ignored.
        GezinmeBolumu Bolum(string anahtar, string ad)
        {
            var bg = bolumler.FirstOrDefault(x => x.Anahtar == anahtar);
            if (bg is null)
            {
                bg = new GezinmeBolumu(anahtar, ad, Simgeler.GetValueOrDefault(anahtar, "\uE8A5"), new());
                bolumler.Add(bg);
            }
            return bg;
        }
        // An empty title is an ordinary subgroup, matched like any other.
        void Ekle(GezinmeBolumu bg, string alt, string ekran)
        {
            var bi = bg.Gruplar.FirstOrDefault(x => x.Baslik == alt);
            if (bi is null)
            {
                bi = new GezinmeAltGrup(alt, new());
                bg.Gruplar.Add(bi);
            }
            bi.Ekranlar.Add(ekran);
        }

        var gorulen = new HashSet<string>();
        var digerGrupsuz = new List<string>();
        foreach (var (grup, ekran) in duzen)
        {
            // Only a screen's first occurrence counts, so later duplicates never move it.
            if (!gorulen.Add(ekran)) continue;
            // "genel" becomes the home page whatever its group label.
            if (ekran == "genel") { anaSayfa = ekran; continue; }
            if (grup is "" or "GENEL") { digerGrupsuz.Add(ekran); continue; }
            // Example: unknown "BAKIM VE ONARIM" gets key "bakımveonarım" and name "Bakım ve
            // Onarım", with no subgroup title.
            if (!Esle.TryGetValue(grup, out var m))
            {
                // Bilinmeyen grup — adı kendi bölümüne çevir
                var anahtar = Anahtar(grup);
                m = (anahtar, Baslik(grup), "");
            }
            Ekle(Bolum(m.Bolum, m.Ad), m.AltBaszik, ekran);
        }

        // Grupsuzlar: rapor/denetim ekranları raporlara, taşınacaklar hedef bölümün son alt grubuna, kalanlar araçlara
        var arac = new List<string>();
        var rapor = new List<string>();
        // Runs after every grouped screen is placed. A move target counts only if a grouped screen
        // created that section; otherwise the screen falls to tools.
        foreach (var e in digerGrupsuz)
            if (Rapor.Contains(e)) rapor.Add(e);
            else if (Tasi.TryGetValue(e, out var hedef) && bolumler.FirstOrDefault(x => x.Anahtar == hedef) is { } b)
                Ekle(b, b.Gruplar.Last().Baslik, e);
            else arac.Add(e);
        // If an unknown "RAPORLAR" label already made this section, this adds a second, untitled
        // subgroup.
        if (rapor.Count > 0) Bolum("raporlar", "Raporlar ve Analiz").Gruplar.Add(new GezinmeAltGrup("", rapor));

        // Tek alt grubu adı olan bölüm — üst düğümün altında tek alt çizgisi olmasın: doğrudan ekranları listele
        foreach (var w in bolumler.Where(x => x.Gruplar.Count == 1 && x.Gruplar[0].Baslik != "").ToList())
        {
            // ToList is needed because writing through the List indexer would break a live
            // enumeration. Example: only OPERASYON/ŞANTİYE screens give proje one "Saha" subgroup,
            // which becomes untitled.
            bolumler[bolumler.IndexOf(w)] = w with { Gruplar = [new("", w.Gruplar[0].Ekranlar)] };
        }
        return new Gezinme(anaSayfa, bolumler, arac);
    }

    /// <summary>
    /// Keeps only the letters and digits of the lower-cased label, dropping spaces.
    /// </summary>
    static string Anahtar(string grup) => new(grup.ToLower(Tr).Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Repeated spaces collapse, and one-letter words stay as given.
    /// </summary>
    public static string Baslik(string grup) =>
        string.Join(' ', grup.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(
            w => w == "VE" ? "ve" : w.Length > 1 ? char.ToUpper(w[0], Tr) + w[1..].ToLower(Tr) : w));

    /// <summary>
    /// Keys missing here get the fallback icon, which equals the "teklif" icon.
    /// </summary>
    static readonly Dictionary<string, string> Simgeler = new()
    {
        ["finans"] = "\uE825", ["personel"] = "\uE716", ["stok"] = "\uE7B8",
        ["proje"] = "\uE90F", ["makine"] = "\uE950", ["raporlar"] = "\uE9F9",
        ["teklif"] = "\uE8A5", ["konaklama"] = "\uE787", ["randevu"] = "\uE787"
    };

    // Grupsuz rapor/denetim ekranları — "Raporlar ve Analiz" bölümüne gider
    static readonly string[] Rapor = ["patron", "raporlar", "karar", "operasyon", "ai"];

    // Grupsuz ekranların taşındığı bölümler
    static readonly Dictionary<string, string> Tasi = new()
    {
        ["sirket/organizasyon"] = "personel", ["operasyon/teslimat"] = "proje",
        ["operasyon/filo"] = "makine", ["operasyon/lot"] = "stok", ["tanim/depolar"] = "stok"
    };
}
