/*
 * Builds a bounded plain-text context for a natural-language question from the program's own
 * reports, and manages the company-level on/off and consent settings that gate it. Hazirla
 * normalizes the question with Norm, scores each topic's keyword list against it, and splits the
 * matches into accessible reports and unauthorized topic names. It then runs up to three reports
 * through RaporServisi with a current-period filter from Filtre and appends each Ozet summary
 * until the character cap is reached. FirmaAyarla, FirmaKapali and Izinli share the "ai.kapali"
 * and "ai.izin" settings, and GonderimIcinHazirla adds the consent check in front of Hazirla.
 */
namespace WelvoLia.Core.Rapor;

using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using System.Globalization;
using System.Text;

/// <summary>
/// Bir sorudan çıkan kanıt + atıf. Metin, sabit büyüklükte bir bağlamdır
/// (<see cref="AiBaglamServisi.AzamiKarakter"/>); Kullanilan ve Yetkisiz, yanıtta
/// hangi verinin kullanıldığının ve hangi konulara erişim
/// olmadığının gösterilebilmesi için ayrı tutulur.
/// </summary>
public sealed record AiBaglam(string Metin, IReadOnlyList<string> Kullanilan,
    IReadOnlyList<string> Yetkisiz,
    // Bu bağlamda KULLANILAN raporlar ve onlara uygulanan filtre (bkz. AiBaglamServisi.Filtre)
    IReadOnlyList<(string Anahtar, RaporFiltre Filtre)> Raporlar,
    // Soru açık bir belge/dosya niyeti taşıyor mu
    bool BelgeIstegi);

/// <summary>
/// Doğal dilde sorulan soruya, bu kullanıcının ERİŞTİĞİ programın kendi raporlarından
/// kanıt metni çıkarır. Her rapor RaporServisi.Olustur'dan geçer; hassas sütunlar
/// (IBAN/VKN/TCKN/telefon/e-posta/adres) metne girmez; yetkisi olmayan konular yalnız
/// adıyla bildirilir. Her hazırlanan bağlam kayda geçirilir.
/// </summary>
public sealed class AiBaglamServisi : ServisTemeli
{
    /// <summary>
    /// AzamiKarakter bounds the header plus summaries, AzamiSatir bounds the rows printed per
    /// report, and AzamiRapor bounds the reports per question.
    /// </summary>
    public const int AzamiKarakter = 11000;
    public const int AzamiSatir = 20;
    public const int AzamiRapor = 3;

    public AiBaglamServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>Küçük harfe çevirir, Türkçe karakterleri sadeleştirir, harf/rakam dışını
    /// boşluğa çevirir; sonuç başında ve sonunda tek boşluk taşır.</summary>
    public static string Norm(string s)
    {
        // Lowercasing uses the Turkish culture, so 'I' becomes 'ı' and is then mapped to 'i'. For
        // example, "İş Emri?" becomes " is emri ".
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s.ToLower(Tr))
        {
            sb.Append(ch switch
            {
                'ı' or 'î' => 'i',
                'ş' => 's',
                'ğ' => 'g',
                'ü' or 'û' => 'u',
                'ö' => 'o',
                'ç' => 'c',
                'â' => 'a',
                _ => char.IsLetterOrDigit(ch) ? ch : ' '
            });
        }
        // Runs of spaces collapse to one, and the added outer spaces let callers test " " + word
        // as a word-start match even on the first word. Empty input yields two spaces.
        return " " + string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";
    }

    /// <summary>
    /// A missing setting reads as "" and therefore as open; only "1" closes the feature.
    /// </summary>
    public bool FirmaKapali => Db.AyarAl("ai.kapali", "") == "1";

    /// <summary>
    /// Both keys are written together, so closing also revokes consent and reopening grants it. The
    /// change and its log entry are persisted in one SaveChanges call.
    /// </summary>
    public void FirmaAyarla(bool kapali)
    {
        O.Genel("ayar.yonet");
        Db.AyarYaz("ai.kapali", kapali ? "1" : "0");
        Db.AyarYaz("ai.izin", kapali ? "0" : "1");
        Db.Kaydet("ayar", "ai", "", kapali
            ? "MIVODOR AI firma için kapatıldı"
            : "MIVODOR AI firma için açıldı (yönetici, özet gönderimine onay verdi)");
        Db.SaveChanges();
    }

    /// <summary>
    /// Consent must be an explicit "1", so a company that has never set it is not permitted.
    /// </summary>
    public bool Izinli => Db.AyarAl("ai.izin", "") == "1" && !FirmaKapali;

    public bool Kullanabilir => O.Var("rapor.gor") && Izinli;

    /// <summary>
    /// Hazirla checks only the closed flag, so this wrapper is the path that also enforces consent
    /// before anything is prepared for sending.
    /// </summary>
    public AiBaglam GonderimIcinHazirla(string soru)
    {
        if (!Izinli)
            throw Hata("MIVODOR AI için firma yöneticisinin onayı gerekir (Ayarlar › MIVODOR AI). Onay verilene kadar hiçbir veri gönderilmez.");
        return Hazirla(soru);
    }

    public AiBaglam Hazirla(string soru)
    {
        if (FirmaKapali)
            throw Hata("MIVODOR AI bu firma için kapatılmış (Ayarlar › MIVODOR AI).");
        O.Genel("rapor.gor");
        // A null question is treated as empty. Nothing then matches, and the general fallback
        // below applies.
        string n = Norm(soru ?? "");
        var rs = new RaporServisi(Db, O);
        var erisilen = rs.Erisilebilir().Select(t => t.Anahtar).ToHashSet();

        // Each score counts keywords found at a word start, so "banka bakiyesi" gives kasa-banka
        // 2, because "bakiye" prefixes "bakiyesi". The sort is stable, so tied topics keep their
        // order in Konular.
        var puanlar = Konular
            .Select(k => (k.Taban, Puan: k.Kelime.Count(w => n.Contains(" " + w))))
            .Where(x => x.Puan > 0)
            .OrderByDescending(x => x.Puan)
            .ToList();
        var yetkisiz = puanlar
            .Where(x => !erisilen.Contains(x.Taban))
            .Select(x => RaporServisi.Tanimlar.First(t => t.Anahtar == x.Taban).Ad)
            .Distinct()
            .ToList();
        var secilen = puanlar
            .Where(x => erisilen.Contains(x.Taban))
            .Select(x => x.Taban)
            .Distinct()
            .Take(AzamiRapor)
            .ToList();
        // The fallback runs only when nothing matched at all. If only unauthorized topics matched,
        // no general reports are added, and the text carries the no-data and no-permission notes.
        if (secilen.Count == 0 && yetkisiz.Count == 0)
            secilen = Genel.Where(erisilen.Contains).Take(AzamiRapor).ToList();

        var sb = new StringBuilder();
        sb.Append("Tarih: ").Append(Tarih.Yaz(Bugun)).Append(". Tutarlar Türk lirası. Veriler programın kendi raporlarından alınmıştır.\n");
        var kullanilan = new List<string>();
        var raporlar = new List<(string Anahtar, RaporFiltre Filtre)>();
        foreach (string anahtar in secilen)
        {
            RaporFiltre filtre = Filtre(anahtar);
            RaporTablo tablo;
            try
            {
                // A report that raises IsKuraliHatasi is skipped and is not listed as used.
                tablo = rs.Olustur(anahtar, filtre);
            }
            catch (IsKuraliHatasi)
            {
                continue;
            }
            string ozet = Ozet(tablo);
            // Stopping here means that every later, lower-scored report is dropped once one
            // summary would overflow, even if a later one is smaller. The notes appended after the
            // loop are not counted against the cap.
            if (sb.Length + ozet.Length > AzamiKarakter)
                break;
            sb.Append(ozet);
            kullanilan.Add(tablo.Baslik);
            raporlar.Add((anahtar, filtre));
        }
        if (kullanilan.Count == 0)
            sb.Append("[VERİ YOK] Bu soruyla ilgili, kullanıcının görebileceği rapor verisi bulunamadı.\n");
        if (yetkisiz.Count > 0)
            sb.Append("[YETKİ YOK] Kullanıcının şu konularda yetkisi yok; bu veriler gönderilmedi, yanıtta tahmin etme: ")
              .Append(string.Join(", ", yetkisiz)).Append('\n');

        // Every prepared context is logged and saved, including ones that found no data.
        Db.Kaydet("ai.soru", "ai", "", "MIVODOR AI bağlamı: " + (kullanilan.Count > 0 ? string.Join(", ", kullanilan) : "veri yok"));
        Db.SaveChanges();
        // The document-intent flag uses the same word-start matching against BelgeKelime.
        return new AiBaglam(sb.ToString(), kullanilan, yetkisiz, raporlar, BelgeKelime.Any(w => n.Contains(" " + w)));
    }

    /// <summary>
    /// Reports that take a "tarih" parameter get the range from the 1st of the current month to
    /// today. Every report gets the current year and month, "gun" reports get today, and the other
    /// six fields stay null.
    /// </summary>
    private RaporFiltre Filtre(string anahtar)
    {
        string[] parametreler = RaporServisi.Tanimlar.First(t => t.Anahtar == anahtar).Parametreler;
        DateOnly bugun = Bugun;
        bool tarihli = parametreler.Contains("tarih");
        return new RaporFiltre(
            tarihli ? new DateOnly(bugun.Year, bugun.Month, 1) : (DateOnly?)null,
            tarihli ? bugun : (DateOnly?)null,
            null, null, null, null, null, null,
            bugun.Year, bugun.Month,
            parametreler.Contains("gun") ? bugun : (DateOnly?)null);
    }

    public static string Ozet(RaporTablo r)
    {
        // Sensitive columns are matched on normalized names. "Müşteri Telefonu" becomes " musteri
        // telefonu " and contains " telefon", and "e-posta" normalizes to "e posta". Each kept
        // column remembers its original index for row and total lookup.
        var sutunlar = r.Sutunlar
            .Select((s, i) => (Kolon: s, Sira: i))
            .Where(x => !HassasSutun.Any(h => Norm(x.Kolon.Ad).Contains(" " + Norm(h).Trim())))
            .ToList();
        var sb = new StringBuilder();
        sb.Append('[').Append(r.Baslik.ToUpper(Tr)).Append("] ");
        // Only the first line of a multi-line subtitle is included.
        if (r.AltBaslik != "")
            sb.Append(r.AltBaslik.Split('\n')[0]).Append(". ");
        sb.Append(r.Satirlar.Count).Append(" satır")
          .Append(r.Satirlar.Count > AzamiSatir ? $" (ilk {AzamiSatir} gösteriliyor)" : "")
          .Append('\n');
        sb.Append(string.Join(" | ", sutunlar.Select(x => x.Kolon.Ad))).Append('\n');
        // Only the first AzamiSatir rows are printed, while the row count above and the totals
        // below cover all rows.
        foreach (object[] satir in r.Satirlar.Take(AzamiSatir))
            sb.Append(string.Join(" | ", sutunlar.Select(x => Hucre(satir[x.Sira], x.Kolon.Tur)))).Append('\n');
        object[] toplam = r.Toplamlar();
        // Toplamlar may return null, and then no total line is written. Only summable columns that
        // survived the sensitivity filter appear.
        if (toplam != null)
        {
            sb.Append("TOPLAM (tüm satırlar): ")
              .Append(string.Join(" | ", sutunlar
                  .Where(x => r.Sutunlar[x.Sira].Toplanir)
                  .Select(x => x.Kolon.Ad + " " + Hucre(toplam[x.Sira], x.Kolon.Tur))))
              .Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Pipes and newlines are replaced so that a cell value cannot break the pipe-separated,
    /// one-row-per-line layout.
    /// </summary>
    private static string Hucre(object v, SutunTuru t) =>
        RaporTablo.Metin(v, t, true).Replace("|", "/").Replace("\n", " ");

    /// <summary>
    /// The Turkish culture is needed so that dotted and dotless i are handled correctly in ToLower
    /// and ToUpper.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>"Konu" (rapor anahtarı) → anlatıldığı kelimeler (normalize edilmiş soruda
    /// kelime başı olarak aranır).</summary>
    private static readonly (string Taban, string[] Kelime)[] Konular = [
        ("kasa-banka", ["kasa", "banka", "nakit", "bakiye", "param"]),
        ("cari-bakiye", ["cari", "alacak", "borc", "musteri", "tedarikci"]),
        ("vade", ["vade", "gecik", "tahsil", "yaklasan", "odenecek"]),
        ("gelir-gider", ["gelir", "gider", "kar", "zarar", "ciro", "satis"]),
        ("kdv", ["kdv"]),
        ("stok-kritik", ["kritik", "azalan", "biten", "eksik stok"]),
        ("stok-mevcut", ["stok", "depo", "malzeme"]),
        ("is-emirleri", ["is emri", "uretim", "atolye"]),
        ("siparisler", ["siparis"]),
        ("malzeme-ihtiyac", ["ihtiyac"]),
        ("pf-acik-avans", ["avans"]),
        ("pf-odenmemis", ["maas", "ucret", "odenmemis"]),
        ("izin", ["izin"]),
        ("makine-geciken", ["makine", "zimmet", "iade"]),
        ("arizalar", ["ariza", "bakim"]),
        ("santiye-karzarar", ["santiye", "proje"]),
        ("konaklama-doluluk", ["doluluk", "oda", "otel", "konaklama"]),
        ("konaklama-rezervasyon", ["rezervasyon"]),
        ("konaklama-bakiye", ["folyo", "misafir bakiye"])];

    /// <summary>Hiçbir anahtar kelime eşleşmezse (ve yetkisiz konu da yoksa) kullanılan genel raporlar.</summary>
    private static readonly string[] Genel = ["kasa-banka", "vade", "cari-bakiye", "stok-kritik", "is-emirleri", "konaklama-doluluk", "santiye-karzarar"];

    /// <summary>
    /// These phrases are matched at word starts in the normalized question, so multi-word entries
    /// such as "disa aktar" must appear as consecutive words.
    /// </summary>
    private static readonly string[] BelgeKelime = ["excel", "pdf", "word", "csv", "disa aktar", "belge hazirla", "rapor hazirla", "rapor cikar", "dosya"];

    /// <summary>Adında bu kelimeler geçen sütunlar bağlama girmez.</summary>
    private static readonly string[] HassasSutun = ["iban", "vkn", "tckn", "kimlik", "telefon", "e-posta", "eposta", "adres"];
}
