/*
 * Checks rows read from a poz list and marks rows that cannot be taken, while recording findings
 * rather than rejecting the file. Denetle first finds the list's dominant number format, then
 * tidies each row and drops rows whose number is invalid or whose price is missing or huge. It
 * also drops later duplicates, then adds warnings for values that are suspicious but still taken.
 * Each finding goes through Bp into both the row's notes and the file's warning list, and
 * file-level summaries are inserted at the front afterwards.
 */
using System.Text.RegularExpressions;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.IhaleSistemi;

// Okunan pozları denetler — bulgu bırakır, reddetmez.
public static class PozDenetim
{
    // Poz biçiminin şablonu: rakamlar 9, harfler A, geri kalan karakter
    // (., /, -…) aynen.
    public static string Bicim(string poz)
        => new(poz.Select(ch => char.IsDigit(ch) ? '9' : char.IsLetter(ch) ? 'A' : ch).ToArray());

    public static void Denetle(PozOkuma o)
    {
        var ciftBahisliSK = o.Tahmin.Kurum.StartsWith("ÇŞB");

        // Listenin ağırlık verildiği poz biçimi: çoğunluk kümesi (≥%80).
        var baskinBicim = o.Satirlar.Where(x => x.PozNo != "")
            .GroupBy(x => Bicim(x.PozNo)).OrderByDescending(g => g.Count()).ToList();
        // A dominant format counts only with at least 10 rows, and its group must reach 80% of all
        // rows, including those with an empty number; with 12 rows, 10 matching pass since 10 ≥
        // 9.6.
        var ana = baskinBicim.Count > 0 && baskinBicim[0].Count() >= o.Satirlar.Count * 0.8 && o.Satirlar.Count >= 10
            ? baskinBicim[0].Key : null;

        var gorulen = new Dictionary<string, PozAday>();
        foreach (var a in o.Satirlar)
        {
            a.PozNo = Regex.Replace(a.PozNo.Trim(), @"\s+", "");
            a.Tanim = Regex.Replace(a.Tanim ?? "", @"\s+", " ").Trim();

            // Rejects a number that is empty, longer than 40 characters, or has no digit at all.
            if (a.PozNo.Length is > 40 or 0 || !a.PozNo.Any(char.IsDigit))
            {
                a.Alinir = false;
                Bp(PozUyariSeviyesi.Hata, a, "Poz numarası geçersiz");
                continue;
            }
            if (a.Fiyat is null)
            {
                a.Alinir = false;
                Bp(PozUyariSeviyesi.Hata, a, "Birim fiyat okunamadı — alınmadı"); continue;
            }
            // With these limits, prices are held in hundredths of a lira.
            if (a.Fiyat > 50_000_000_000L) // 500 milyon TL üstü, olağandışı
            {
                a.Alinir = false;
                Bp(PozUyariSeviyesi.Hata, a, "Fiyat olağandışı büyük (500 milyon TL üstü) — alınmadı"); continue;
            }

            var anahtar = PozServisi.PozNorm(a.PozNo);
            // A repeat is matched on the normalized key, and the first kept row wins. The same
            // price and unit gives only info, while a difference is an error.
            if (gorulen.TryGetValue(anahtar, out var onceki))
            {
                a.Alinir = false;
                if (onceki.Fiyat == a.Fiyat && onceki.Birim == a.Birim)
                    Bp(PozUyariSeviyesi.Bilgi, a, $"Tekrar eden satır ({onceki.Yer} ile aynı) — bir kez alındı");
                else
                    Bp(PozUyariSeviyesi.Hata, a,
                        $"Aynı poz farklı fiyat/birimle tekrar ediyor ({onceki.Yer}: {Para.Yaz(onceki.Fiyat.GetValueOrDefault())}) — ilki alındı, bu satır alınmadı");
                continue;
            }
            // Only rows that passed the checks above are registered, so a rejected row never
            // blocks a later one.
            gorulen[anahtar] = a;

            // The checks from here on only warn, and the row stays taken.
            if (a.Fiyat == 0) Bp(PozUyariSeviyesi.Uyari, a, "Fiyat sıfır");
            else if (a.Fiyat > 1_000_000_000L) Bp(PozUyariSeviyesi.Uyari, a, "Fiyat çok yüksek (10 milyon TL üstü) — kontrol edin");
            if (a.Birim == "") Bp(PozUyariSeviyesi.Uyari, a, "Birim okunamadı");
            else if (!TeklifCetveli.BirimTaninir(a.Birim)) Bp(PozUyariSeviyesi.Uyari, a, $"Tanınmayan birim \"{a.Birim}\"");
            if (a.Tanim == "") Bp(PozUyariSeviyesi.Uyari, a, "Tanım boş");
            else if (Bozuk.IsMatch(a.Tanim)) Bp(PozUyariSeviyesi.Uyari, a, "Türkçe karakterler bozuk görünüyor (dosya kodlaması)");

            // ÇŞB lists use the fixed pattern, such as 15.120.1001 or 15.120.1001/A. Other lists
            // compare against the dominant format, and that check is skipped when there is none.
            if (ciftBahisliSK && !Regex.IsMatch(a.PozNo, @"^\d{2}\.\d{3}\.\d{4}(?:[./\-][0-9A-Z]{1,4})?$"))
                Bp(PozUyariSeviyesi.Uyari, a, "Poz numarası ÇŞB biçiminde (00.000.0000) değil");
            else if (!ciftBahisliSK && ana != null && Bicim(a.PozNo) != ana)
                Bp(PozUyariSeviyesi.Uyari, a, "Poz numarası biçimi listenin geri kalanından farklı");
        }

        // Integer percentage: with 5 of 20 rows not taken, this reports 25%.
        if (o.Satirlar.Count > 0 && o.Alinmayan > o.Satirlar.Count * 0.2)
            o.Uyarilar.Insert(0, new PozDosyaUyari(PozUyariSeviyesi.Uyari, 0, "",
                $"Satırların %{o.Alinmayan * 100 / o.Satirlar.Count}'i alınamıyor. Dosyanın doğru liste olduğunu ve fiyat kolonunu kontrol edin."));

        // Hiç alınabilir poz kalmadıysa bunu söylemek gerek.
        if (o.Satirlar.Count > 0 && o.Alinacak == 0)
            o.Uyarilar.Insert(0, new PozDosyaUyari(PozUyariSeviyesi.Hata, 0, "", "Alınabilecek poz yok."));

        // Each summary is inserted at index 0, so this one, added last, ends up first.
        if (o.Bicim == "pdf" && o.Alinacak > 0)
            o.Uyarilar.Insert(0, new PozDosyaUyari(PozUyariSeviyesi.Bilgi, 0, "",
                "PDF'ten okundu: ilk satırları resmî dosyayla karşılaştırıp kontrol edin (PDF tablo yapısı saklamaz)."));

        // Without a row, the finding is filed under row 0 with an empty number.
        void Bp(PozUyariSeviyesi s, PozAday? a, string m) { a?.Notlar.Add(m); o.Uyarilar.Add(new(s, a?.Satir ?? 0, a?.PozNo ?? "", m)); }
    }

    /// <summary>
    /// Matches the replacement character and mis-decoded letter pairs.
    /// </summary>
    static readonly Regex Bozuk = new("�|Ã.|Ä±|Å[Ÿž]|Ä°|Ä[Ÿž]", RegexOptions.Compiled);
}
