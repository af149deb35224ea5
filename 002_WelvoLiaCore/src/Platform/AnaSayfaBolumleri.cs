namespace WelvoLia.Core.Platform;

/// <summary>Ekranda gösterilebilecek bölümlerin ortak listesi ve bunları bir metin olarak saklayan yapı. Sıra ve gizlilik "kod,-kod" biçiminde tek satır olarak tutulur.</summary>
public static class AnaSayfaBolumleri
{
    /// <summary>
    /// Codes must stay unique and stay out of the "-" prefix form used by Yaz and Oku.
    /// </summary>
    public static readonly (string Kod, string Ad)[] Hepsi =
    [
        ("oncelik", "Bugün ilgilenmeniz gerekenler"),
        ("islem", "Hızlı işlemler"),
        ("gosterge", "Ana göstergeler"),
        ("son", "Kaldığınız yerden"),
        ("yaklasan", "Önümüzdeki 14 gün"),
        ("santiye", "Şantiyeler"),
        ("nakit", "Gelir ve gider"),
    ];

    /// <summary>Profile göre bölümlerin varsayılan sırası ve gizliliği.</summary>
    public static List<(string Kod, bool Gizli)> Varsayilan(KullaniciProfili p) => p switch
    {
        KullaniciProfili.Muhasebe => [("islem", false), ("oncelik", false), ("yaklasan", false), ("gosterge", false), ("nakit", false), ("son", false), ("santiye", true)],
        KullaniciProfili.Operasyon => [("oncelik", false), ("islem", false), ("santiye", false), ("son", false), ("gosterge", false), ("yaklasan", false), ("nakit", true)],
        KullaniciProfili.Calisan => [("islem", false), ("son", false), ("oncelik", false), ("gosterge", true), ("yaklasan", true), ("santiye", true), ("nakit", true)],
        _ => [("oncelik", false), ("islem", false), ("gosterge", false), ("yaklasan", false), ("santiye", false), ("nakit", false), ("son", false)],
    };

    /// <summary>
    /// An empty or blank record gives the profile default. Unknown codes and repeated codes are
    /// skipped, and a repeat keeps its first position and visibility. For example,
    /// "son,-nakit,son,x" reads as son, hidden nakit, then the remaining defaults.
    /// </summary>
    public static List<(string Kod, bool Gizli)> Oku(string? kayit, KullaniciProfili p)
    {
        var varsayilan = Varsayilan(p);
        if (string.IsNullOrWhiteSpace(kayit)) return varsayilan;
        var sonuc = new List<(string, bool)>();
        foreach (var parca in kayit.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var gizli = parca.StartsWith('-');
            var kod = parca.TrimStart('-');
            if (Hepsi.Any(h => h.Kod == kod) && !sonuc.Any(y => y.Item1 == kod)) sonuc.Add((kod, gizli));
        }
        // Yeni eklenen bölümler kayıtta yoktur; sırasıyla sona eklenir.
        foreach (var v in varsayilan) if (!sonuc.Any(y => y.Item1 == v.Kod)) sonuc.Add(v);
        return sonuc;
    }

    /// <summary>
    /// Hidden sections are written with a leading "-". This is the exact format Oku parses back.
    /// </summary>
    public static string Yaz(IEnumerable<(string Kod, bool Gizli)> l)
        => string.Join(",", l.Select(x => (x.Gizli ? "-" : "") + x.Kod));

    /// <summary>Bir bölümü bir sıra yukarı veya aşağı taşır; sınırdaysa ya da yoksa liste aynen döner.</summary>
    public static List<(string Kod, bool Gizli)> Tasi(List<(string Kod, bool Gizli)> l, string kod, int yon)
    {
        // Works on a copy, so the caller's list is never changed.
        var liste = l.ToList();
        // yon is added as is. ±1 swaps with a neighbour, and larger values swap with a more
        // distant item if it is within range.
        int i = liste.FindIndex(x => x.Kod == kod), j = i + yon;
        if (i < 0 || j < 0 || j >= liste.Count) return liste;
        (liste[i], liste[j]) = (liste[j], liste[i]);
        return liste;
    }

    /// <summary>Bir bölümü gizler ya da gösterir; hepsi gizlenecekse liste aynen döner, en az bir bölüm her zaman görünür kalır.</summary>
    public static List<(string Kod, bool Gizli)> Gizle(List<(string Kod, bool Gizli)> l, string kod, bool gizli)
    {
        var sonuc = l.Select(x => x.Kod == kod ? (x.Kod, gizli) : x).ToList();
        // Returns the original list, not the changed copy, when no section would stay visible. An
        // unknown code leaves the content unchanged.
        return sonuc.Any(x => !x.Item2) ? sonuc : l;
    }
}
