using System.Globalization;

namespace WelvoLia.Core.Platform;

/// <summary>Komut penceresinin ve ekrandaki saf eşleştirmelerin kullandığı arama yardımcılarıdır. Aradığını her zaman birebir yazmaz; bu yüzden küçük yazım hatalarını, biçim farklarını, hem 'ö' hem 'o' ile yazılanları karşılayan sadeleştirme buradadır.</summary>
public static class KomutArama
{
    private static readonly CultureInfo Tr = new("tr-TR");
    private static readonly string[] Dolgu = ["ve", "ile", "icin", "bir", "bu", "su", "olan", "listesi", "liste", "ekrani", "sayfasi", "goster", "ac", "git", "nerede", "hangi"];

    /// <summary>Türkçe özel biçimleri sadeleştirir; noktalama ve büyük-küçük harf farkı kalmaz.</summary>
    public static string Sadele(string s)
    {
        // Lowercasing uses tr-TR so that 'I' becomes 'ı' and 'İ' becomes 'i'. Both then fold to
        // 'i' below, which makes "IŞIK" and "ışık" both become "isik".
        var b = new System.Text.StringBuilder(s.Length);
        var k = s.ToLower(Tr);
        foreach (var ch in k)
        {
            b.Append(ch switch
            {
                'ç' => 'c', 'ğ' => 'g', 'ı' or 'i' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u',
                _ => char.IsLetterOrDigit(ch) ? ch : ' ',
            });
        }
        // Punctuation was replaced with spaces, so runs of spaces collapse to one and the ends are
        // trimmed. An all-punctuation input gives "".
        return string.Join(' ', b.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Sorgudaki anlamlı sözcükler; bağlaç ve dolgu sözcükler atılır.</summary>
    public static string[] Kelimeler(string s)
        => Sadele(s).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !Dolgu.Contains(w)).ToArray();

    /// <summary>İki sözcük arasında en fazla tek harf farkı varsa yakındır. Çok kısa sözcüklerde yanlış eşleşme riski olduğundan en az dört harflik sözcüklerde çalışır.</summary>
    private static bool YakinMi(string a, string b)
    {
        // Words shorter than four letters, or whose lengths differ by more than one, never count
        // as near. For example "kasa" against "kas" is false, while "tahsilat" against "tahsilta"
        // is checked further.
        if (a.Length < 4 || b.Length < 4 || Math.Abs(a.Length - b.Length) > 1) return false;
        int i = 0, j = 0, fark = 0;
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j]) { i++; j++; continue; }
            // A second mismatch ends the check at once. On the first one, the longer word skips a
            // letter (an insertion) or both advance (a substitution).
            if (++fark > 1) return false;
            if (a.Length > b.Length) i++;
            else if (b.Length > a.Length) j++;
            else { i++; j++; }
        }
        // Letters left over in either word count as differences too. So "fatura" against "faturas"
        // gives 0 + 0 + 1 = 1, which is near.
        return fark + (a.Length - i) + (b.Length - j) <= 1;
    }

    /// <summary>Aranan sözcük hedefte bir sözcüğün başındaysa, ilk beş harfi tutuyorsa ya da ona yakınsa vardır. Dört harften kısa sözcüklerde yazım hatası payı tanınmaz.</summary>
    private static bool KelimeVar(string kelime, string[] hedef)
        => hedef.Any(h => h.StartsWith(kelime, StringComparison.Ordinal)
            || (kelime.Length >= 5 && h.Length >= 5 && h.StartsWith(kelime[..5], StringComparison.Ordinal))
            || YakinMi(kelime, h));

    /// <summary>Bir adın bu sorguya uygunluğunu verir. Tüm sözcükler geçmek zorunda; sonuçlar önce adında geçenleri, sonra anahtarlardan gelenleri öne alır. Hem arama hem de ekrandaki terim eşleştirmesi bunu kullanır.</summary>
    public static int Puan(string sorgu, string ad, string anahtarlar)
    {
        var kelimeler = Kelimeler(sorgu);
        // A query made only of filler words scores 0, the same as no match.
        if (kelimeler.Length == 0) return 0;
        var a = Sadele(ad);
        // This split keeps empty entries, but Sadele never leaves doubled spaces, so the only
        // empty case is an empty name.
        var adSozcukleri = a.Split(' ');
        var anahtarSozcukleri = Sadele(anahtarlar).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int puan = 0;
        foreach (var k in kelimeler)
        {
            // Every query word must hit the name (30) or the keywords (14), otherwise the score is
            // 0. For example, "tahsilat al" on "Yeni tahsilat" with keywords "tahsilat al ...":
            // tahsilat 30 + al 14 = 44. "tahsilat al" is not inside "yeni tahsilat", so no bonus
            // is added.
            if (KelimeVar(k, adSozcukleri)) puan += 30;
            else if (KelimeVar(k, anahtarSozcukleri)) puan += 14;
            else return 0;
        }
        var tam = string.Join(' ', kelimeler);
        // The bonus is 40 when the whole cleaned query starts the name and 20 when it appears
        // anywhere in it. "yeni urun" on "Yeni ürün" gives 30 + 30 + 40 = 100.
        if (a.StartsWith(tam, StringComparison.Ordinal)) puan += 40;
        else if (a.Contains(tam, StringComparison.Ordinal)) puan += 20;
        return puan;
    }

    /// <summary>Sorgunun hangi kayıttan konuştuğu anlaşılıyorsa onu ve adın geri kalanını ayırır.</summary>
    public static (string Kalan, string Ekran) KayitTerimi(string sorgu)
    {
        var terim = new Dictionary<string, string>
        {
            ["cari"] = "cari", ["musteri"] = "cari", ["tedarikci"] = "cari", ["personel"] = "personel", ["calisan"] = "personel",
            ["urun"] = "urun", ["stok"] = "urun", ["makine"] = "makine", ["santiye"] = "santiye", ["belge"] = "belge", ["fatura"] = "belge",
            ["rezervasyon"] = "rezervasyon", ["arac"] = "arac", ["plaka"] = "arac", ["dokuman"] = "dokuman", ["evrak"] = "dokuman", ["makale"] = "dokuman",
        };
        var edatlar = new[] { "hesabi", "hesap", "kart", "karti", "kaydi", "kayit", "bilgisi", "bilgileri", "detayi", "ekstresi", "ekstre", "bakiyesi" };
        string ekran = "";
        var kalan = new List<string>();
        foreach (var parca in sorgu.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The apostrophe suffix is cut before matching, so "Ahmet'in" keeps "Ahmet".
            var ham = parca.Split('\'', '’')[0];
            var s = Sadele(ham);
            if (s == "") continue;
            // A term followed only by i/u/n letters counts, so inflected forms such as "musterin" or
            // "carinin" hit the table. Only the first recognised term sets Ekran; later terms are dropped.
            if (terim.Keys.FirstOrDefault(t => s.StartsWith(t, StringComparison.Ordinal) && s[t.Length..].Trim('i', 'u', 'n') == "") is { } kok)
            { if (ekran == "") ekran = terim[kok]; continue; }
            if (edatlar.Contains(s) || Dolgu.Contains(s)) continue;
            // The raw form, minus trailing punctuation, is kept so the remaining name keeps its
            // original letters and case.
            kalan.Add(ham.Trim(',', '.', '?', '!'));
        }
        return (string.Join(' ', kalan), ekran);
    }
}
