/*
 * Turns pasted spreadsheet text into line-item drafts plus a list of warnings, and writes nothing.
 * Coz normalises line endings, drops blank lines, takes the separator from the first line, then
 * treats that line as a header if its cells match the synonym table. A header replaces the default
 * column order and is removed. Rows past the limit are dropped; each remaining row is read field
 * by field, and a row with a bad field adds a numbered warning and is skipped while parsing goes
 * on.
 */
using System.Globalization;

namespace WelvoLia.Core.Ortak;

/// <summary>
/// Excel'den kopyalanmış bir tabloyu kalem taslaklarına çevirir.
///
/// Hiçbir şey yazmaz. Satırları okur, geri verir; ekrana yerleştirmek ayrı iş.
///
/// Boş alan geçer. KDV 0, 1, 10 ya da 20 olmalı.
/// </summary>
public static class KalemYapistirma
{
    /// <summary>Bir yapıştırmada alınan en çok satır.</summary>
    public const int EnCokSatir = 500;

    /// <summary>
    /// Default column order when no header row is found; these names are also the keys of Esanlam
    /// and of the column map.
    /// </summary>
    private static readonly string[] Alanlar = { "aciklama", "miktar", "birim", "fiyat", "indirim", "kdv" };

    /// <summary>Kabul edilen başlıklar. Başlık satırı yoksa <see cref="Alanlar"/> sırası geçerli.</summary>
    private static readonly Dictionary<string, string[]> Esanlam = new()
    {
        ["aciklama"] = new[] { "açıklama", "aciklama", "ürün", "urun", "malzeme", "hizmet", "kalem", "ad", "ürün adı", "stok adı" },
        ["miktar"] = new[] { "miktar", "adet", "mik." },
        ["birim"] = new[] { "birim", "ölçü", "olcu", "ölçü birimi" },
        ["fiyat"] = new[] { "birim fiyat", "fiyat", "b.fiyat", "birim fiyatı", "b. fiyat" },
        ["indirim"] = new[] { "indirim", "isk.", "iskonto" },
        ["kdv"] = new[] { "kdv", "kdv %", "kdv oranı", "kdv orani" },
    };

    /// <param name="metin">Panodan gelen ham metin (sekme ya da noktalı virgülle ayrılmış satırlar).</param>
    /// <returns>Okunan kalemler ve uyarılar.</returns>
    public static (List<KalemTaslagi> Kalemler, List<string> Uyari) Coz(string metin)
    {
        List<KalemTaslagi> kalemler = [];
        List<string> uyari = [];

        List<string> satirlar = (metin ?? "").Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Where(x => x.Trim().Length > 0)
            .ToList();
        if (satirlar.Count == 0)
        {
            uyari.Add("Panoda yapıştırılacak satır yok.");
            return (kalemler, uyari);
        }

        // İlk satırda sekme varsa sekme, yoksa noktalı virgül varsa o.
        char ayirac = satirlar[0].Contains('\t') ? '\t' : satirlar[0].Contains(';') ? ';' : '\t';

        // Sıra varsayılanı: bilinen sıra. Başlık satırı varsa yenisi geçerli.
        Dictionary<string, int> sira = Alanlar.Select((a, i) => (a, i)).ToDictionary(x => x.a, x => x.i);
        // Header cells are lowercased with Turkish rules, so "ÜRÜN ADI" becomes "ürün adı" and
        // matches the synonym list.
        string[] ilk = satirlar[0].Split(ayirac).Select(x => x.Trim().ToLower(new CultureInfo("tr-TR"))).ToArray();
        Dictionary<string, int> baslik = new();
        // Each column takes the first meaning whose synonyms contain it. A meaning already taken
        // by an earlier column is not reassigned, so of two price columns the leftmost wins.
        for (int k = 0; k < ilk.Length; k++)
            foreach (var (anlam, es) in Esanlam)
                if (!baslik.ContainsKey(anlam) && es.Contains(ilk[k]))
                {
                    baslik[anlam] = k;
                    break;
                }

        // A header needs a description column plus at least one other known one. Fields missing
        // from a header get no index and read as empty, so their defaults apply.
        bool baslikSatiri = baslik.ContainsKey("aciklama") && baslik.Count >= 2;
        if (baslikSatiri)
        {
            sira = baslik;
            satirlar.RemoveAt(0);
        }

        // Applied after the header is removed, so up to 500 data rows are kept.
        if (satirlar.Count > EnCokSatir)
        {
            uyari.Add($"En çok {EnCokSatir} satır yapıştırılabilir; ilk {EnCokSatir} satır alındı.");
            satirlar = satirlar.Take(EnCokSatir).ToList();
        }

        for (int r = 0; r < satirlar.Count; r++)
        {
            string[] h = satirlar[r].Split(ayirac);
            // Empty for a field with no column or beyond this row's cell count; Excel's
            // surrounding quotes are stripped.
            string Al(string a) => sira.TryGetValue(a, out int i) && i < h.Length ? h[i].Trim().Trim('"') : "";
            // One-based and counts the header, so with a header the first data row is reported as
            // 2. Blank lines were removed earlier and are not counted.
            int satirNo = r + 1 + (baslikSatiri ? 1 : 0);

            string aciklama = Al("aciklama");
            if (aciklama == "") { uyari.Add($"{satirNo}. satır: açıklama boş."); continue; }

            // An empty quantity means 1; zero or negative is rejected.
            decimal miktar = 1m;
            if (Al("miktar") != "" && !Miktar.Oku(Al("miktar"), out miktar)) { uyari.Add($"{satirNo}. satır: miktar okunamadı (\"{Al("miktar")}\")."); continue; }
            if (miktar <= 0m) { uyari.Add($"{satirNo}. satır: miktar sıfırdan büyük olmalı."); continue; }

            long fiyat = 0;
            if (Al("fiyat") != "" && !Para.Oku(Al("fiyat"), out fiyat)) { uyari.Add($"{satirNo}. satır: birim fiyat okunamadı (\"{Al("fiyat")}\")."); continue; }
            if (fiyat < 0) { uyari.Add($"{satirNo}. satır: birim fiyat eksi olamaz."); continue; }

            long indirim = 0;
            if (Al("indirim") != "" && !Para.Oku(Al("indirim"), out indirim)) { uyari.Add($"{satirNo}. satır: indirim okunamadı."); continue; }

            int? kdv = null;
            if (Al("kdv") != "")
            {
                // "%20" and "20 %" both give 20. A value such as 8 rejects the row.
                if (!int.TryParse(Al("kdv").Replace("%", "").Trim(), out int k) || k is not (0 or 1 or 10 or 20))
                { uyari.Add($"{satirNo}. satır: KDV oranı 0, 1, 10 ya da 20 olmalı."); continue; }
                kdv = k;
            }

            // Description is cut to 300 characters, unit defaults to "adet", a negative discount
            // becomes 0, and an empty KDV stays null.
            kalemler.Add(new KalemTaslagi(
                aciklama.Length > 300 ? aciklama[..300] : aciklama,
                miktar,
                Al("birim") == "" ? "adet" : Al("birim"),
                fiyat, Math.Max(0, indirim), kdv));
        }

        return (kalemler, uyari);
    }
}

/// <summary>
/// Excel satırından gelen kalem taslağı; hesap ya da stok eşlemesi içermez.
/// </summary>
public sealed record KalemTaslagi(
    string Aciklama, decimal Miktar, string Birim,
    long BirimFiyatKurus, long IndirimKurus, int? KdvOran);
