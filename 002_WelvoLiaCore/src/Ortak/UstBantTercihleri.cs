using System.Globalization;

namespace WelvoLia.Core.Ortak;

/// <summary>
/// Bir listenin üst bandının kullanıcı düzeni — hangi sütunlar gizli, sayfa kaç
/// satırlı ve hangi aramalar kaydedilmiş.
///
/// <para>Anahtar tablo adı değil, <b>sütun başlık kümesi</b>dir
/// (<see cref="Anahtar"/>): aynı sütunları taşıyan listeler aynı tercihi bulur.</para>
/// </summary>
public sealed class TabloTercihi
{
    /// <summary>Saklanan kayıtlı aramaların en çok sayısı; fazlası en eskilerden atılır.</summary>
    public const int EnCokArama = 12;

    /// <summary>Sayfadaki satır sayısı; 0 hepsini gösterir.</summary>
    public int SayfaBoyutu { get; set; }

    /// <summary>Başlıkları 0x1F ile birleştirip FNV-1a 64-bit ile damgalar; sonuç 16 haneli onaltılık.</summary>
    public static string Anahtar(IEnumerable<string> basliklar)
    {
        // The separator keeps ["ab","c"] and ["a","bc"] from hashing the same text; the column
        // order changes the key.
        var metin = string.Join("\u001F", basliklar);
        ulong damga = 14695981039346656037;
        foreach (var c in metin)
        {
            // Each UTF-16 char is mixed in whole rather than byte by byte, so the result differs
            // from byte-based FNV-1a for non-ASCII titles.
            damga ^= c;
            damga *= 1099511628211;
        }
        return damga.ToString("x16");
    }

    /// <summary>
    /// Bir başlığı gizler ya da yeniden gösterir. Başlık tabloda yoksa ya da
    /// gizlenirse hiç görünür sütun kalmayacaksa <c>false</c> döner.
    /// </summary>
    public bool Gizle(string baslik, bool gizle, IReadOnlyCollection<string> tumu)
    {
        if (!tumu.Contains(baslik))
            return false;
        if (!gizle)
        {
            // Showing a column that is already visible is a no-op and still returns true.
            Gizli.Remove(baslik);
            return true;
        }
        if (Gizli.Contains(baslik))
            return true;
        // Counts visible columns before hiding; with exactly one left, hiding it is refused so the
        // list never ends up with no columns.
        if (tumu.Count(b => !Gizli.Contains(b)) <= 1)
            return false;
        Gizli.Add(baslik);
        return true;
    }

    /// <summary>Gizli sütun başlıkları.</summary>
    public List<string> Gizli { get; set; } = [];

    /// <summary>Kullanıcının adlandırıp kaydettiği aramalar, en yenisi başta.</summary>
    public List<KayitliArama> Aramalar { get; set; } = [];

    /// <summary>Boyut değiştiricide sunulan sayfa boyutları; 0 hepsini gösterir.</summary>
    public static readonly int[] Boyutlar = [0, 50, 100, 250, 500];

    /// <summary>
    /// Bir aramayı adıyla kaydeder. Ad ya da metin boşsa <c>false</c> döner; ad
    /// 40 karakterde kesilir.
    /// </summary>
    public bool AramaKaydet(string ad, string metin)
    {
        ad = (ad ?? "").Trim();
        metin = (metin ?? "").Trim();
        if (ad == "" || metin == "")
            return false;
        if (ad.Length > 40)
            ad = ad[..40];

        // Aynı ad varsa yenisi eskisinin yerini alır; büyük/küçük harf duyarsız.
        Aramalar.RemoveAll(a => string.Equals(a.Ad, ad, StringComparison.CurrentCultureIgnoreCase));
        // The newest search goes to the front, so trimming from EnCokArama onward drops the oldest
        // entries.
        Aramalar.Insert(0, new KayitliArama(ad, metin));
        if (Aramalar.Count > EnCokArama)
            Aramalar.RemoveRange(EnCokArama, Aramalar.Count - EnCokArama);
        return true;
    }

    /// <summary>
    /// İstenen sayfanın dilimi. <c>toplam</c> süzgeçlenmiş kayıt sayısıdır; boyut 0
    /// ise hepsi tek sayfadadır, sayfa geçerli aralığa çekilir.
    /// </summary>
    public static SayfaDilimi Sayfala(int toplam, int sayfa, int boyut)
    {
        toplam = Math.Max(0, toplam);
        if (boyut <= 0 || toplam == 0)
            return new SayfaDilimi(1, 1, 0, toplam);

        // Ceiling division: 101 rows at 50 per page gives 3 pages.
        var sayfaSayisi = (toplam + boyut - 1) / boyut;
        // An out-of-range page is pulled back, so a page past the end after filtering shows the
        // last page.
        sayfa = Math.Clamp(sayfa, 1, sayfaSayisi);
        var bas = (sayfa - 1) * boyut;
        // The last page may be short: 101 rows, page 3 starts at 100 and holds 1 row.
        return new SayfaDilimi(sayfa, sayfaSayisi, bas, Math.Min(boyut, toplam - bas));
    }

    /// <summary>
    /// Listenin altındaki yazı — örn. "1–50 / 5.847 kayıt"; süzgeç varsa tüm kayıt
    /// sayısı, seçim varsa seçili sayısı eklenir.
    /// </summary>
    public static string AltBilgi(SayfaDilimi d, int toplam, int tumKayit, int secili)
    {
        var tr = new CultureInfo("tr-TR");
        string N(int x) => x.ToString("N0", tr);

        var aralik = toplam == 0
            ? "Kayıt yok"
            : d.SayfaSayisi > 1
                ? $"{N(d.Bas + 1)}–{N(d.Bas + d.Adet)} / {N(toplam)} kayıt"
                : N(toplam) + " kayıt";

        // A difference between the filtered and full counts is taken to mean a search filter is
        // active.
        if (toplam != tumKayit)
            aralik += " (toplam " + N(tumKayit) + ", arama süzgeciyle)";

        if (secili <= 0)
            return aralik;

        return aralik + " · " + N(secili) + " seçili";
    }

}

/// <summary>Kaydedilmiş bir arama: adı ve arama kutusuna yazılan metin.</summary>
public sealed record KayitliArama(string Ad, string Metin);

/// <summary>Bir sayfanın dilimi: 1 tabanlı sayfa, sayfa sayısı, başlangıç indeksi ve satır adedi.</summary>
public sealed record SayfaDilimi(int Sayfa, int SayfaSayisi, int Bas, int Adet);
