using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Servisler;

/// <summary>Fiş / fatura dosyasının türü, PDF metni ve metinden alan okuma. Her şey bu bilgisayarda
/// yapılır; okunan her alan güven ve bulunduğu satırla döner, kullanıcı onaylamadan kayda geçmez.</summary>
public static class BelgeCozucu
{
    /// <summary>İmzadan dosya türü: "pdf", "jpg", "png", "bmp", "tiff"; başka bir şeyse null.</summary>
    public static string? Tur(byte[] v) => v switch
    {
        [0x25, 0x50, 0x44, 0x46, ..] => "pdf",
        [0xFF, 0xD8, 0xFF, ..] => "jpg",
        [0x89, 0x50, 0x4E, 0x47, ..] => "png",
        [0x42, 0x4D, ..] => "bmp",
        [0x49, 0x49, 0x2A, 0x00, ..] or [0x4D, 0x4D, 0x00, 0x2A, ..] => "tiff",
        _ => null,
    };

    /// <summary>PDF'in metin katmanı, sayfa sayfa ve satırlarıyla; taranmış PDF'te boş ya da çok kısa döner.</summary>
    public static string PdfMetni(byte[] pdf)
    {
        try
        {
            using var d = PdfDocument.Open(pdf);
            return string.Join("\n", d.GetPages().Select(p => ContentOrderTextExtractor.GetText(p)));
        }
        catch (Exception ex) when (ex is not IsKuraliHatasi)
        {
            throw new IsKuraliHatasi("PDF okunamadı: " + ex.Message);
        }
    }

    /// <summary>"1.234,56" / "1234.56" biçimli tutarın kuruşu; okunamazsa null.</summary>
    public static long? TutarKurus(string s) => Para.Oku(s.Replace("*", ""), out var k) ? k : null;

    private const string Tutar = @"\*?\s*(\d{1,3}(?:[.\s]\d{3})+,\d{2}|\d+[.,]\d{2})\b";
    private static readonly int[] Oranlar = [1, 8, 10, 18, 20];

    /// <summary>Fiş / fatura metninden no, tarih, VKN, satıcı, toplam, KDV, KDV oranı, ETTN ve KDV dökümü.</summary>
    public static BelgeOkuma Coz(string metin)
    {
        var satirlar = metin.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x != "").ToList();
        // Büyük harfe çevrilmiş, Türkçe harfleri sadeleşmiş kopya; uzunluk aynı kalır.
        var buyuk = satirlar.Select(Sade).ToList();
        var uyarilar = new List<string>();

        // İlk eşleşen satır (etiketli aramalar önce); grup 1 değerdir.
        TaninanAlan? Bul(string desen, double guven, Func<string, string?>? donustur = null)
        {
            for (var i = 0; i < satirlar.Count; i++)
            {
                var m = Regex.Match(buyuk[i], desen);
                if (!m.Success) continue;
                var d = satirlar[i].Substring(m.Groups[1].Index, m.Groups[1].Length);
                if (donustur != null)
                {
                    if (donustur(d) is not { } dd) continue;
                    d = dd;
                }
                return new TaninanAlan(d, guven, satirlar[i]);
            }
            return null;
        }

        var ettn = Bul(@"\b([0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12})\b", 0.95);
        var no = Bul(@"\b([A-Z0-9]{3}20\d{2}\d{9})\b", 0.95)
                 ?? Bul(@"(?:FATURA|FIS|BELGE|SERI SIRA)\s*(?:NO|NUMARASI)\s*[:.]?\s*([A-Z0-9][A-Z0-9/\-]{2,})", 0.8);
        var vkn = Bul(@"(?:V\.?\s?K\.?\s?N|VERGI\s*(?:KIMLIK\s*)?NO|\bV\.?\s?N\b|TCKN|T\.?C\.?\s*KIMLIK\s*NO)\.?\s*[:.]?\s*(\d{10,11})\b", 0.9)
                  ?? Bul(@"(?<!\d)(\d{10})(?!\d)", 0.4);
        var tarih = Bul(@"TARIH[^\d]{0,12}(\d{1,2}[./-]\d{1,2}[./-]\d{2,4})", 0.9, TarihYaz)
                    ?? Bul(@"(?<!\d)(\d{1,2}[./-]\d{1,2}[./-](?:\d{4}|\d{2}))(?!\d)", 0.6, TarihYaz);
        var toplam = Bul(@"(?:ODENECEK\s*TUTAR|GENEL\s*TOPLAM|VERGILER\s*DAHIL\s*TOPLAM)[^\d]{0,20}" + Tutar, 0.9, Tutari)
                     ?? SonToplam();
        var kdv = Bul(@"(?:TOPKDV|TOPLAM\s*KDV|KDV\s*TOPLAMI?|HESAPLANAN\s*KDV(?!\s*\(?\s*%))[^\d]{0,20}" + Tutar, 0.8, Tutari);

        // KDV dökümü: "KDV %20 ... 12,34" ya da "%10 *5,00" satırları; her oran bir kez.
        var dokum = new List<(int oran, long tutar)>();
        for (var i = 0; i < satirlar.Count; i++)
        {
            var m = Regex.Match(buyuk[i], @"(?:KDV\s*\(?\s*%\s*(\d{1,2})\)?|^%\s*(\d{1,2}))[^\d%]{0,25}" + Tutar);
            if (!m.Success) continue;
            var oran = int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, CultureInfo.InvariantCulture);
            var t = TutarKurus(satirlar[i].Substring(m.Groups[3].Index, m.Groups[3].Length).Replace(" ", ""));
            if (Oranlar.Contains(oran) && t > 0 && dokum.All(x => x.oran != oran)) dokum.Add((oran, t.Value));
        }

        // Oran: dökümde tek oran varsa o, yoksa metinde en sık geçen geçerli oran.
        TaninanAlan? kdvOran = dokum.Count == 1 ? new(dokum[0].oran.ToString(CultureInfo.InvariantCulture), 0.8, "KDV dökümü") : null;
        if (kdvOran == null && dokum.Count == 0)
        {
            var sik = satirlar.SelectMany(s => Regex.Matches(Sade(s), @"%\s*(\d{1,2})\b").Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)))
                .Where(Oranlar.Contains).GroupBy(x => x).OrderByDescending(g => g.Count()).FirstOrDefault();
            if (sik != null) kdvOran = new(sik.Key.ToString(CultureInfo.InvariantCulture), 0.5, $"metinde %{sik.Key}");
        }
        if (kdv == null && dokum.Count > 0)
            kdv = new(Para.Sayi(dokum.Sum(x => x.tutar)), 0.6, "KDV dökümünün toplamı");

        // Satıcı: ilk satırlardan şirket unvanı taşıyan, yoksa ilk harfli satır.
        TaninanAlan? satici = null;
        var bas = Enumerable.Range(0, Math.Min(6, satirlar.Count)).Where(i => satirlar[i].Count(char.IsLetter) >= 3 && !Regex.IsMatch(buyuk[i], @"\d{2}[./-]\d{2}[./-]\d{2}|FATURA|FIS|TARIH")).ToList();
        var unvan = bas.FirstOrDefault(i => Regex.IsMatch(buyuk[i], @"\b(LTD|A\.?\s?S|STI|TIC|SAN|AS)\b\.?"), -1);
        if (unvan >= 0) satici = new(satirlar[unvan], 0.8, satirlar[unvan]);
        else if (bas.Count > 0) satici = new(satirlar[bas[0]], 0.4, satirlar[bas[0]]);

        if (toplam == null) uyarilar.Add("Toplam tutar okunamadı.");
        if (tarih == null) uyarilar.Add("Tarih okunamadı.");
        if (vkn == null) uyarilar.Add("VKN / TCKN okunamadı.");
        if (kdv != null && toplam != null && TutarKurus(kdv.Deger) >= TutarKurus(toplam.Deger))
            uyarilar.Add("Okunan KDV toplamdan küçük değil; ikisini de kontrol edin.");
        if (dokum.Count >= 2 && kdv is { Guven: >= 0.8 } && TutarKurus(kdv.Deger) is { } kk && Math.Abs(kk - dokum.Sum(x => x.tutar)) > 1)
            uyarilar.Add("KDV dökümü KDV toplamıyla tutmuyor.");
        return new BelgeOkuma(metin, no, tarih, vkn, satici, toplam, kdv, kdvOran, ettn, uyarilar) { KdvDokum = dokum };

        // Etiketsiz "TOPLAM" satırlarından sonuncusu (ara toplam, KDV ve matrah satırları hariç).
        TaninanAlan? SonToplam()
        {
            for (var i = satirlar.Count - 1; i >= 0; i--)
            {
                if (Regex.IsMatch(buyuk[i], @"ARA\s*TOPLAM|KDV|MATRAH")) continue;
                var m = Regex.Match(buyuk[i], @"\bTOP(?:LAM)?\b[^\d]{0,20}" + Tutar);
                if (m.Success && Tutari(satirlar[i].Substring(m.Groups[1].Index, m.Groups[1].Length)) is { } t)
                    return new TaninanAlan(t, 0.7, satirlar[i]);
            }
            return null;
        }
    }

    private static string? Tutari(string s) => TutarKurus(s.Replace(" ", "")) is { } k and > 0 ? Para.Sayi(k) : null;

    /// <summary>Tarihi gg.aa.yyyy yazar; iki haneli yıl 2000'lere alınır, geçersiz tarih null.</summary>
    private static string? TarihYaz(string s)
    {
        var p = s.Split('.', '/', '-');
        if (!int.TryParse(p[0], out var g) || !int.TryParse(p[1], out var a) || !int.TryParse(p[2], out var y)) return null;
        if (y < 100) y += 2000;
        if (y is < 2000 or > 2100 || a is < 1 or > 12 || g < 1 || g > DateTime.DaysInMonth(y, a)) return null;
        return Tarih.Yaz(new DateOnly(y, a, g));
    }

    private static string Sade(string s) => new(s.ToUpper(CultureInfo.GetCultureInfo("tr-TR")).Select(c => c switch
    {
        'İ' => 'I', 'Ş' => 'S', 'Ğ' => 'G', 'Ü' => 'U', 'Ö' => 'O', 'Ç' => 'C', _ => c,
    }).ToArray());
}
