/*
 * Checks a signed license token and turns it into a status plus a user-facing message, with
 * helpers for remaining trial time and base64url. Dogrula splits the token into a base64url body
 * and signature, verifies the ECDSA SHA-256 signature over the body text, and only then parses the
 * JSON into LisansIcerik. It then applies device, clock, status and expiry checks in a fixed
 * order, and the first failure wins. LisansSonuc exposes the outcome, allowing writes only for
 * Gecerli and separating writable modules from read-only ones.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Guvenlik;

/// <summary>Lisans sunucusunda imzalanan jetonun içeriği.
/// &lt;b64u(ic)&gt;.&lt;b64u(imza)&gt; biçimindedir; imza ECDSA (SHA-256) ile doğrulanır.</summary>
public sealed class LisansIcerik
{
    [JsonPropertyName("v")]
    public int Surum { get; set; } = 1;
    [JsonPropertyName("firma")]
    public string FirmaId { get; set; } = "";
    [JsonPropertyName("firmaAd")]
    public string FirmaAd { get; set; } = "";
    [JsonPropertyName("kullanici")]
    public string KullaniciId { get; set; } = "";
    [JsonPropertyName("eposta")]
    public string Eposta { get; set; } = "";
    /// <summary>Merkezdeki rol — yerel rol değil.</summary>
    [JsonPropertyName("rol")]
    public string MerkezRol { get; set; } = "";
    [JsonPropertyName("kullaniciSinir")]
    public int KullaniciSinir { get; set; }
    [JsonPropertyName("cihazSinir")]
    public int CihazSinir { get; set; }
    [JsonPropertyName("tur")]
    public string Tur { get; set; } = "";
    [JsonPropertyName("moduller")]
    public List<string> Moduller { get; set; } = new();
    /// <summary>Jetonun bağlandığı cihaz kimliği; doğrulamada bu bilgisayarın kimliğiyle birebir eşleşmelidir.</summary>
    [JsonPropertyName("cihaz")]
    public string Cihaz { get; set; } = "";
    [JsonPropertyName("baslangic")]
    public string Baslangic { get; set; } = "";
    /// <summary>Lisansın bitiş günü.</summary>
    [JsonPropertyName("bitis")]
    public string? Bitis { get; set; }
    /// <summary>Bitiş anı (unix saniye); 0 ise kullanılmaz.</summary>
    [JsonPropertyName("bitisAn")]
    public long BitisAn { get; set; }
    [JsonPropertyName("durum")]
    public string Durum { get; set; } = "";
    [JsonPropertyName("verildi")]
    public long Verildi { get; set; }
    [JsonPropertyName("gecerlilik")]
    public long Gecerlilik { get; set; }
    [JsonPropertyName("yetki")]
    public JetonYetki? Yetki { get; set; }

    /// <summary>Jetondaki ürün lisansları.</summary>
    [JsonPropertyName("sistemler")]
    public List<SistemHakki> Sistemler { get; set; } = new();

    /// <summary>Yalnızca okunabilen modüller.</summary>
    [JsonPropertyName("saltModuller")]
    public List<string> SaltModuller { get; set; } = new();
}

/// <summary>Jetonun yetki bölümü; eski jetonlarda bulunmayabilir.</summary>
public sealed class JetonYetki
{
    [JsonPropertyName("kip")]
    public string Kip { get; set; } = "";
    [JsonPropertyName("personel")]
    public int Personel { get; set; }
    [JsonPropertyName("yetkiler")]
    public List<string> Yetkiler { get; set; } = new();
    [JsonPropertyName("surum")]
    public string Surum { get; set; } = "";
    [JsonPropertyName("kaynak")]
    public string Kaynak { get; set; } = "";

    [JsonIgnore]
    private HashSet<string>? _kume;
    /// <summary>
    /// Built from Yetkiler on first access and cached, so later edits to Yetkiler are not reflected
    /// in Kume.
    /// </summary>
    [JsonIgnore]
    public HashSet<string> Kume => _kume ??= Yetkiler.ToHashSet();

    /// <summary>Yetkiler sunucu kipinde mi verilmiş.</summary>
    [JsonIgnore]
    public bool Sunucuda => Kip == "sunucu";
}

public sealed class SistemHakki
{
    [JsonPropertyName("kod")]
    public string Kod { get; set; } = "";
    [JsonPropertyName("durum")]
    public string Durum { get; set; } = "";
    [JsonPropertyName("bitis")]
    public string? Bitis { get; set; }
}

/// <summary>
/// Dogrula returns Yok for a blank token, Gecersiz for malformed, unsigned or other-device tokens,
/// SaatGeriAlindi for a rolled-back clock, Askida for inactive or expired licenses, and
/// CevrimiciGerekli once the offline window ends.
/// </summary>
public enum LisansDurumu
{
    Yok,
    Gecerli,
    CevrimiciGerekli,
    Askida,
    Gecersiz,
    SaatGeriAlindi,
}

public sealed record LisansSonuc(LisansDurumu Durum, LisansIcerik? Icerik, string Mesaj)
{
    public bool Yazilabilir => Durum == LisansDurumu.Gecerli;
    /// <summary>
    /// Read-only modules count as open but not writable; with no content, both checks are false.
    /// </summary>
    public bool ModulAcik(string modul) => Icerik?.Moduller.Contains(modul) == true || Icerik?.SaltModuller.Contains(modul) == true;
    public bool ModulYazilir(string modul) => Icerik?.Moduller.Contains(modul) == true;
}

/// <summary>Lisans jetonunun imza, cihaz, saat ve süre denetimleri.</summary>
public static class LisansDogrulayici
{
    /// <summary>
    /// Matches JSON keys regardless of letter case when reading the token body.
    /// </summary>
    static readonly JsonSerializerOptions Js = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Jetonu doğrular ve lisans durumunu kullanıcıya gösterilecek mesajla döndürür.</summary>
    public static LisansSonuc Dogrula(
        string? jeton,
        string ortakAnahtarSpkiB64,
        string cihazId,
        DateTime simdiUtc,
        DateTime? sonGorulenUtc)
    {
        // Results from this helper carry no content, because the token could not be read or its
        // signature did not hold.
        LisansSonuc Gecersiz(string m) => new(LisansDurumu.Gecersiz, null, m);

        if (string.IsNullOrWhiteSpace(jeton))
        {
            return new(LisansDurumu.Yok, null, "Bu bilgisayarda etkin lisans yok. İnternete bağlanıp MIVODOR hesabınızla giriş yapın.");
        }

        LisansIcerik? ic;
        try
        {
            var parca = jeton.Split('.');
            if (parca.Length != 2)
            {
                return Gecersiz("Lisans jetonu bozuk.");
            }
            var govde = B64UrlCoz(parca[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ortakAnahtarSpkiB64), out _);
            // The signature covers the ASCII of the encoded body part, not the decoded bytes, so
            // the body is parsed only after this check passes.
            var imzaVar = ecdsa.VerifyData(
                Encoding.ASCII.GetBytes(parca[0]),
                B64UrlCoz(parca[1]),
                HashAlgorithmName.SHA256);
            if (!imzaVar)
            {
                return Gecersiz("Lisans imzası doğrulanamadı.");
            }
            ic = JsonSerializer.Deserialize<LisansIcerik>(govde, Js);
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException or JsonException or ArgumentException)
        {
            // Bad base64, a bad public key, malformed JSON and argument errors all end here as an
            // unreadable token.
            return Gecersiz("Lisans jetonu okunamadı.");
        }

        if (ic is null)
        {
            return Gecersiz("Lisans jetonu boş.");
        }
        if (!string.Equals(ic.Cihaz, cihazId, StringComparison.Ordinal))
        {
            // Unlike the earlier failures, this result carries the parsed content along with the
            // Gecersiz status.
            return new(LisansDurumu.Gecersiz, ic, "Lisans bu bilgisayar için verilmemiş. Yeniden giriş yapın.");
        }
        // A 24-hour tolerance applies: with sonGorulenUtc at 10:00 on the 2nd, a clock reading
        // 09:00 on the 1st is flagged, while 11:00 on the 1st passes.
        if (sonGorulenUtc.HasValue && simdiUtc < sonGorulenUtc.Value.AddHours(-24))
        {
            return new(LisansDurumu.SaatGeriAlindi, ic, "Bilgisayarın saati geri alınmış görünüyor. Saati düzeltip internete bağlanın; bu sırada program salt okunur çalışır.");
        }
        // Any status text other than exactly aktif stops here, before the expiry dates are
        // considered.
        if (ic.Durum != "aktif")
        {
            return new(
                LisansDurumu.Askida,
                ic,
                "Bu firmanın lisansı askıya alındı ya da iptal edildi. Program kullanılamaz; veriler bu bilgisayarda korunur. Mivodor ile iletişime geçin.");
        }

        // Sıra: önce mutlak bitiş anı, sonra bitiş günü, en son çevrimdışı geçerlilik.
        if (ic.BitisAn > 0 && simdiUtc > DateTimeOffset.FromUnixTimeSeconds(ic.BitisAn).UtcDateTime)
        {
            // The expiry moment is shown at a fixed UTC+3 offset, and the wording depends on
            // whether Tur is deneme.
            return new(LisansDurumu.Askida, ic, ic.Tur == "deneme"
                ? $"Deneme süresi {DateTimeOffset.FromUnixTimeSeconds(ic.BitisAn).ToOffset(TimeSpan.FromHours(3)):dd.MM.yyyy HH:mm} itibarıyla doldu. Veriler silinmez; görüntüleme, yedek ve dışa aktarma açıktır. Devam etmek için Mivodor ile iletişime geçin."
                : $"Lisans süresi {DateTimeOffset.FromUnixTimeSeconds(ic.BitisAn).ToOffset(TimeSpan.FromHours(3)):dd.MM.yyyy HH:mm} itibarıyla doldu. Veriler silinmez; görüntüleme, yedek ve dışa aktarma açıktır. Devam etmek için Mivodor ile iletişime geçin.");
        }
        // Today is taken as the UTC+3 calendar day: 22:00 UTC on the 1st becomes the 2nd, so a
        // Bitis of the 1st has already passed.
        var bugun = DateOnly.FromDateTime(simdiUtc.AddHours(3));
        // A Bitis that does not parse as a date skips this check.
        if (ic.Bitis is not null && DateOnly.TryParse(ic.Bitis, out var son) && bugun > son)
        {
            return new(LisansDurumu.Askida, ic, $"Lisans süresi {son:dd.MM.yyyy} tarihinde doldu. Veriler silinmez; görüntüleme, yedek ve dışa aktarma açıktır.");
        }
        // Gecerlilik is in unix seconds; a value of 0 maps to 1970, so for any present-day clock
        // such a token ends in CevrimiciGerekli.
        var gecerlilikAn = DateTimeOffset.FromUnixTimeSeconds(ic.Gecerlilik).UtcDateTime;
        if (simdiUtc > gecerlilikAn)
        {
            return new(LisansDurumu.CevrimiciGerekli, ic, "Çevrimdışı çalışma süresi doldu. Lisansı yenilemek için internete bağlanın (veriler güvende; şimdilik salt okunur).");
        }
        return new(LisansDurumu.Gecerli, ic, "");
    }

    /// <summary>Deneme için kalan süreyi okunaklı metne çevirir; deneme sayılmayan/bitmiş jeton için null.</summary>
    public static string? DenemeKalan(LisansIcerik? ic, DateTime simdiUtc)
    {
        // Only trial tokens with a positive BitisAn get a countdown; already expired ones also
        // yield null below.
        if (ic is null || ic.Tur != "deneme" || ic.BitisAn <= 0)
        {
            return null;
        }
        var kalan = DateTimeOffset.FromUnixTimeSeconds(ic.BitisAn).UtcDateTime - simdiUtc;
        if (kalan <= TimeSpan.Zero)
        {
            return null;
        }
        if (kalan.TotalHours < 1)
        {
            // Under an hour, minutes are shown with a floor of 1: 20 seconds left reads as 1
            // dakika, and 30.5 minutes reads as 30 dakika.
            return $"{Math.Max(1, (int)kalan.TotalMinutes)} dakika";
        }
        // Days and Hours are components, not totals: 2 days 5.5 hours reads as 2 gün 5 saat, and
        // 5.5 hours reads as 5 saat.
        return kalan.Days <= 0 ? $"{kalan.Hours} saat" : $"{kalan.Days} gün {kalan.Hours} saat";
    }

    /// <summary>Base64url metni çözer; eksik "=" dolgusunu tamamlar.</summary>
    public static byte[] B64UrlCoz(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding brings the length to a multiple of four: 6 characters get two = signs, and 8 get
        // none.
        int pad = (4 - s.Length % 4) % 4;
        return Convert.FromBase64String(s.PadRight(s.Length + pad, '='));
    }

    /// <summary>
    /// The reverse of B64UrlCoz: standard base64 with the padding removed and + and / swapped for -
    /// and _.
    /// </summary>
    public static string B64Url(byte[] b)
    {
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
