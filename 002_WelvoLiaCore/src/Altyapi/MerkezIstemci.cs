/*
 * Wraps every call to the central server behind one HttpClient. Each public endpoint method builds
 * an anonymous request object and passes it, with a relative path, to Gonder. Gonder sends a GET
 * when there is no body and a JSON POST otherwise, then turns transport failures, non-JSON replies
 * and HTTP error codes into BaglantiHatasi or IsKuraliHatasi. Typed results are read from the
 * returned JsonElement by Coz or by picking out one property. Downloads first require a valid
 * signature on the server's description, then stream the file to a temporary name and keep it only
 * if its size and SHA-256 match.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace WelvoLia.Core.Altyapi;

/// <summary>
/// MIVODOR merkezine giden tek istemci. Taban adresi parametreyle verilir;
/// canlı değilse yalnız yerel (http) adrese izin verilir.
/// </summary>
public sealed class MerkezIstemci {
    /// <summary>
    /// Created once per instance in the constructor and shared by every request and download, so
    /// its 20-second timeout and User-Agent apply to all of them.
    /// </summary>
    private readonly HttpClient _h;

    /// <summary>Aktif merkez tabanı (her zaman "/" ile biter).</summary>
    public string Taban { get; }
    public MerkezIstemci(string taban = "https://mivodor.com/api/ym/v1/", HttpMessageHandler? isleyici = null) {
        // Canlı değil; geliştirme amaçlı yerel adrese (http) izin verilir.
        if (!taban.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !taban.StartsWith("http://127.0.0.1", StringComparison.Ordinal) &&
            !taban.StartsWith("http://localhost", StringComparison.Ordinal))
            throw new ArgumentException("Merkez adresi HTTPS olmalı.");
        // Paths are appended by string concatenation, so the trailing slash is required: a base
        // ending in "/api" becomes "/api/", and Taban + "giris" then ends in "/api/giris". It also
        // makes relative download URLs resolve beneath the base instead of replacing its last
        // segment.
        Taban = taban.EndsWith('/') ? taban : taban + "/";
        // An injected handler replaces the default network stack, so a test or custom handler can
        // serve every request without other changes.
        _h = isleyici is null ? new HttpClient() : new HttpClient(isleyici);
        _h.Timeout = TimeSpan.FromSeconds(20);
        _h.DefaultRequestHeaders.UserAgent.ParseAdd("WelvoLia/" + (typeof(MerkezIstemci).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"));
    }

    /// <summary>Merkeze istek: gövde yoksa GET, varsa JSON gövdeli POST.</summary>
    private async Task<JsonElement> Gonder(string yol, object? govde, CancellationToken ct) {
        HttpResponseMessage r;
        try {
            // A null govde selects GET; any object, even one with no properties, is serialized as
            // JSON and POSTed.
            r = govde is null
                ? await _h.GetAsync(Taban + yol, ct)
                : await _h.PostAsJsonAsync(Taban + yol, govde, ct);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            // Cancellation the caller asked for passes through unchanged. An
            // OperationCanceledException without a cancelled token, such as the 20-second timeout,
            // falls to the next handler and becomes BaglantiHatasi.
            throw;
        } catch (Exception ex) when (ex is not Ortak.IsKuraliHatasi) {
            // Tüm taşıma hataları tek ve net bir mesaja indirgenir; asıl neden günlüğe düşürülür.
            SenkronHttp.Teshis?.Invoke($"ağ ({yol}): {ex.GetType().FullName}: {ex.Message}" + (ex.InnerException is null ? "" : " ← " + ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message));
            // Every other exception except IsKuraliHatasi becomes a single BaglantiHatasi. Before
            // that, its full type and message, plus one inner exception, go to the optional Teshis
            // callback, so callers see one connection-error type for all network failures.
            throw new BaglantiHatasi("MIVODOR sunucusuna bağlanılamadı (" + SenkronHttp.Neden(ex) + "). İnternet bağlantınızı kontrol edin.");
        }
        // The body is read before the status is checked because error replies also carry JSON,
        // whose error field becomes the message further down.
        var icerik = await r.Content.ReadAsStringAsync(ct);
        // Merkez yanıtı JSON olmayabilir; okunaklı bir iletiyle bildirilir.
        JsonElement j;
        try {
            // An empty body is treated as {}, so an empty success reply returns an empty object.
            // Clone detaches the root element from its JsonDocument so it stays valid after this
            // method returns.
            j = JsonDocument.Parse(icerik.Length == 0 ? "{}" : icerik).RootElement.Clone();
        } catch (JsonException) {
            SenkronHttp.Teshis?.Invoke($"{yol}: JSON olmayan yanıt, HTTP {(int)r.StatusCode}, {icerik.Length} bayt");
            // Parsing happens before any status check, so a non-JSON reply is reported as an
            // unexpected response whatever its status, for example "(HTTP 502)".
            throw new BaglantiHatasi($"Sunucudan beklenmeyen yanıt (HTTP {(int)r.StatusCode}).");
        }
        // Sınır (429) veya sunucu tarafı geçici hata: bağlantı hatası olarak bildirilir.
        if (r.StatusCode == System.Net.HttpStatusCode.TooManyRequests || (int)r.StatusCode >= 500)
            throw new BaglantiHatasi("MIVODOR sunucusu şu an yanıt veremiyor; biraz sonra tekrar denenecek.");
        // Any remaining non-2xx code is a business-rule failure. A string error field is shown as
        // it is; otherwise the code is quoted, so a 403 without an error field gives "İşlem
        // yapılamadı (403)."
        if (!r.IsSuccessStatusCode) {
            throw new Ortak.IsKuraliHatasi(j.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()!
                : $"İşlem yapılamadı ({(int)r.StatusCode}).");
        }
        // Only 2xx replies with a parseable JSON body reach this return.
        return j;
    }

    /// <summary>
    /// A JSON null deserializes to null and becomes BaglantiHatasi; a shape mismatch throws
    /// JsonException from the serializer, which is not wrapped here.
    /// </summary>
    private static T Coz<T>(JsonElement j) => JsonSerializer.Deserialize<T>(j) ?? throw new BaglantiHatasi("Sunucu yanıtı okunamadı.");

    /// <summary>Firma hesabı kaydı.</summary>
    public Task<JsonElement> Kayit(string ad, string eposta, string sifre, string firma, string telefon, string davetKodu = "",
        CancellationToken ct = default)
        => Gonder("kayit", new { ad, eposta, sifre, firma, telefon, davetKodu }, ct);

    /// <summary>E-postadaki kodla doğrulama.</summary>
    public Task<JsonElement> EpostaDogrula(string eposta, string kod, string sifre, CancellationToken ct = default)
        => Gonder("dogrula", new { eposta, kod, sifre }, ct);

    /// <summary>Şifresi unutulmuş: e-postaya kod gönderilmesini ister.</summary>
    public Task<JsonElement> SifreUnuttum(string eposta, CancellationToken ct = default)
        => Gonder("sifre-unuttum", new { eposta }, ct);

    /// <summary>Kodla yeni şifre belirleme.</summary>
    public Task<JsonElement> SifreSifirla(string eposta, string kod, string yeni, CancellationToken ct = default)
        => Gonder("sifre-sifirla", new { eposta, kod, yeni }, ct);

    /// <summary>Giriş (MFA açık hesapta mfa kodu ile).</summary>
    public async Task<MerkezGirisSonuc> Giris(string eposta, string sifre, string cihaz, string cihazAd, string surum, string? mfa,
        CancellationToken ct = default, bool hatirla = false)
        => Coz<MerkezGirisSonuc>(await Gonder("giris", new { eposta, sifre, cihaz, cihazAd, surum, mfa, hatirla }, ct));

    // ── "Beni hatırla": belirteçle cihaz hatırlama.

    /// <summary>Hatırlanan girişle oturum.</summary>
    public async Task<MerkezGirisSonuc> HatirlaGiris(string belirtec, string cihaz, string cihazAd, string surum,
        CancellationToken ct = default)
        => Coz<MerkezGirisSonuc>(await Gonder("hatirla-giris", new { belirtec, cihaz, cihazAd, surum }, ct));

    /// <summary>Bu cihazın hatırlama kaydından çıkış.</summary>
    public Task<JsonElement> HatirlaCikis(string belirtec, string cihaz, CancellationToken ct = default)
        => Gonder("hatirla-cikis", new { belirtec, cihaz }, ct);

    /// <summary>Bu hesabın hatırlanan cihazları (ayarlar listesi).</summary>
    public async Task<List<MerkezHatirlaKayit>> HatirlaListe(string jeton, CancellationToken ct = default) {
        var j = await Gonder("hatirla-liste", new { jeton }, ct);
        // GetProperty throws KeyNotFoundException when the reply has no kayitlar field; a JSON
        // null there yields an empty list instead.
        return JsonSerializer.Deserialize<List<MerkezHatirlaKayit>>(j.GetProperty("kayitlar")) ?? new();
    }

    /// <summary>Tek cihazı (id) veya tüm cihazları (id=null) hatırlamayı iptal eder.</summary>
    public Task<JsonElement> HatirlaIptal(string jeton, int? id, string? kullanici = null, CancellationToken ct = default)
        => Gonder("hatirla-iptal", new { jeton, id, kullanici }, ct);

    /// <summary>Jeton yenile.</summary>
    public async Task<string> Yenile(string jeton, string cihaz, CancellationToken ct = default) {
        var j = await Gonder("yenile", new { jeton, cihaz }, ct);
        // A missing jeton field throws KeyNotFoundException; a JSON null value becomes
        // BaglantiHatasi.
        return j.GetProperty("jeton").GetString() ?? throw new BaglantiHatasi("Jeton alınamadı.");
    }

    /// <summary>Kullanıcı davet eder.</summary>
    public Task<JsonElement> Davet(string jeton, string eposta, string? ad, CancellationToken ct = default)
        => Gonder("davet", new { jeton, eposta, ad }, ct);
    /// <summary>
    /// Follows the same pattern as HatirlaListe: the davetler field must exist, and a JSON null
    /// becomes an empty list.
    /// </summary>
    public async Task<List<MerkezDavet>> Davetler(string jeton, CancellationToken ct = default) {
        var j = await Gonder("davetler", new { jeton }, ct);
        return JsonSerializer.Deserialize<List<MerkezDavet>>(j.GetProperty("davetler")) ?? new();
    }
    /// <summary>
    /// DavetIptal and DavetYenile both send the session token with the numeric invitation id and
    /// return the raw reply.
    /// </summary>
    public Task<JsonElement> DavetIptal(string jeton, int id, CancellationToken ct = default)
        => Gonder("davet-iptal", new { jeton, id }, ct);
    public Task<JsonElement> DavetYenile(string jeton, int id, CancellationToken ct = default)
        => Gonder("davet-yenile", new { jeton, id }, ct);

    /// <summary>Davet yanıtından e-posta durumunu okur: <c>eposta==false</c> ise <c>mesaj</c> döner.</summary>
    public static (bool Gitti, string Mesaj) DavetSonucu(JsonElement j, string eposta) {
        // Only an explicit JSON false in eposta counts as a failed mail. A missing field or any
        // other value reports success, with the given address appended to the message.
        if (!(j.TryGetProperty("eposta", out var e) && e.ValueKind == JsonValueKind.False)) return (true, "Davet e-postası gönderildi: " + eposta);
        // When the mail failed, the server's mesaj is used if present, and a JSON null there gives
        // an empty string; without mesaj a fixed "saved but not sent" text is returned.
        var mMesaj = j.TryGetProperty("mesaj", out var mv) ? mv.GetString() ?? "" : "Davet kaydedildi ama e-posta gönderilemedi.";
        return (false, mMesaj);
    }

    /// <summary>Çıkış (jeton iptal).</summary>
    public Task<JsonElement> Cikis(string jeton, string cihaz, CancellationToken ct = default)
        => Gonder("cikis", new { jeton, cihaz }, ct);

    /// <summary>Sistem/modül talebi.</summary>
    public Task<JsonElement> SistemTalep(string jeton, string sistem, string not = "", CancellationToken ct = default)
        => Gonder("sistem-talep", new { jeton, sistem, not }, ct);

    /// <summary>Poz kaynak kataloğu.</summary>
    public async Task<MerkezPozKatalog> PozKaynaklari(CancellationToken ct = default)
        => Coz<MerkezPozKatalog>(await Gonder("poz/kaynaklar", null, ct));

    /// <summary>Poz listesi indirme (sürümlü).</summary>
    public async Task<MerkezPozListe> PozIndir(string jeton, int surum, CancellationToken ct = default)
        => Coz<MerkezPozListe>(await Gonder("poz/indir", new { jeton, surum }, ct));

    /// <summary>AI durumu.</summary>
    public async Task<AiDurum> AiDurumu(string jeton, string cihaz, CancellationToken ct = default)
        => Coz<AiDurum>(await Gonder("ai/durum", new { jeton, cihaz }, ct));

    /// <summary>AI sorgusu. <c>guclu=true</c> zor soru bayrağı.</summary>
    public async Task<AiYanit> AiSor(string jeton, string cihaz, string soru, string baglam, bool guclu = false, CancellationToken ct = default)
        => Coz<AiYanit>(await Gonder("ai/sor", new { jeton, cihaz, soru, baglam, akis = "asistan", guclu }, ct));

    /// <summary>Hata bildirimi.</summary>
    public Task<JsonElement> HataBildir(object govde, CancellationToken ct = default)
        => Gonder("hata", govde, ct);
    /// <summary>Sürüm bilgisi (herkese açık).</summary>
    public async Task<SurumBilgisi> Surum(CancellationToken ct = default)
        => Coz<SurumBilgisi>(await Gonder("surum", null, ct));

    /// <summary>Kanala göre sürüm bilgisi; merkez iş kuralı hatası verirse genel sürüm bilgisine düşer.</summary>
    public async Task<SurumBilgisi> SurumKanal(string jeton, string cihaz, CancellationToken ct = default) {
        // Business-rule failures from the channel endpoint fall back to the public Surum call.
        // BaglantiHatasi derives from IsKuraliHatasi, so the filter is what lets connection errors
        // propagate instead of triggering the fallback.
        try { return Coz<SurumBilgisi>(await Gonder("surum-kanal", new { jeton, cihaz }, ct)); }
        catch (WelvoLia.Core.Ortak.IsKuraliHatasi ex) when (ex is not BaglantiHatasi) {
            return await Surum(ct);
        }
    }

    /// <summary>Merkezin ortak açık anahtarı.</summary>
    public async Task<string> OrtakAnahtar(CancellationToken ct = default) {
        var j = await Gonder("anahtar", null, ct);
        // A JSON null key is returned as an empty string, which ImzaDogru rejects; a missing
        // anahtar field throws KeyNotFoundException.
        return j.GetProperty("anahtar").GetString() ?? "";
    }

    /// <summary>ECDSA (SHA-256) imza doğrulaması; anahtar SPKI base64, imza base64url.</summary>
    public static bool ImzaDogru(string sabitAnahtarSpkiB64, string govde, string imza, long boyut, string sha256) {
        // An empty key or signature, a non-positive boyut or a sha256 that is not 64 characters
        // returns false before any crypto work. boyut and sha256 are only shape-checked here; the
        // signed bytes are the UTF-8 encoding of govde.
        if (string.IsNullOrEmpty(sabitAnahtarSpkiB64) || string.IsNullOrEmpty(imza) || boyut <= 0 || sha256.Length != 64) return false;
        try {
            using var e = System.Security.Cryptography.ECDsa.Create();
            // The key is base64 SubjectPublicKeyInfo and carries its own curve, so an ECDsa
            // created with defaults can import it.
            e.ImportSubjectPublicKeyInfo(Convert.FromBase64String(sabitAnahtarSpkiB64), out _);
            return e.VerifyData(System.Text.Encoding.UTF8.GetBytes(govde), Guvenlik.LisansDogrulayici.B64UrlCoz(imza),
                System.Security.Cryptography.HashAlgorithmName.SHA256);
        } catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException or ArgumentException) {
            return false; // her türlü bozuk/sahte imza = ret
        }
    }

    /// <summary>Sesli sorgu: WAV → metin.</summary>
    public async Task<AiSesYanit> AiSes(string jeton, string cihaz, byte[] wav, CancellationToken ct = default)
        => Coz<AiSesYanit>(await Gonder("ai/ses", new { jeton, cihaz, sesBase64 = Convert.ToBase64String(wav) }, ct));

    /// <summary>Ses modeli bilgisi; merkez iş kuralı hatası verirse null.</summary>
    public async Task<SesModeliBilgisi?> SesModeli(CancellationToken ct = default) {
        // Returns null only for business-rule errors. BaglantiHatasi is excluded by the filter and
        // still throws, so null means the server answered with an error.
        try { return Coz<SesModeliBilgisi>(await Gonder("ses/model", null, ct)); }
        catch (WelvoLia.Core.Ortak.IsKuraliHatasi ex) when (ex is not BaglantiHatasi) { return null; }
    }

    /// <summary>Ses modelini imza doğrulamasından sonra indirir.</summary>
    public async Task<string> SesModeliIndir(SesModeliBilgisi m, string hedef, string sabitAnahtar,
        IProgress<double>? ilerleme = null, CancellationToken ct = default) {
        // The signature is checked before any network request, so a description that fails
        // verification never leads to a download.
        if (!m.ImzaGecerli(sabitAnahtar))
            throw new WelvoLia.Core.Ortak.IsKuraliHatasi("Ses modeli bilgisinin imzası doğrulanamadı; indirilmedi.");
        return await DosyaIndir(m.Url, m.Boyut, m.Sha256, hedef, ilerleme, ct, "Ses modeli");
    }

    /// <summary>Ortak indirici: HTTPS ile geçici dosyaya indirir; boyut ve SHA-256 tutarsa hedefe taşır, tutmazsa siler.</summary>
    private async Task<string> DosyaIndir(string url, long boyut, string sha256, string hedef,
        IProgress<double>? ilerleme, CancellationToken ct, string ad) {
        // url may be relative, resolving beneath Taban, or absolute, replacing it. With a Taban
        // ending in /api/v1/, "files/m.bin" resolves to .../api/v1/files/m.bin, while "/m.bin"
        // resolves to the host root.
        var hedefUri = new Uri(new Uri(Taban), url);
        // Plain http is allowed only for loopback hosts, in line with the constructor's
        // local-development allowance.
        if (hedefUri.Scheme != "https" && !hedefUri.IsLoopback)
            throw new WelvoLia.Core.Ortak.IsKuraliHatasi(ad + " yalnız HTTPS ile indirilir.");
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // rather than buffered. A non-2xx status throws HttpRequestException here, not
        // BaglantiHatasi, since Gonder is not involved.
        using var r = await _h.GetAsync(hedefUri, HttpCompletionOption.ResponseHeadersRead, ct);
        r.EnsureSuccessStatusCode();
        // Bytes go to hedef + ".indiriliyor" first, so an interrupted or rejected download never
        // leaves a partial file at hedef; File.Create overwrites any leftover temp file.
        var gec = hedef + ".indiriliyor";
        await using (var akis = File.Create(gec))
        await using (var gelen = await r.Content.ReadAsStreamAsync(ct)) {
            // Data is read in 81,920-byte chunks. Progress is the fraction of boyut received, so
            // 40,960 of 81,920 bytes reports 0.5, and nothing is reported when boyut is 0 or less.
            var tampon = new byte[81920];
            long top = 0;
            int n;
            while ((n = await gelen.ReadAsync(tampon, ct)) > 0) {
                await akis.WriteAsync(tampon.AsMemory(0, n), ct);
                top += n;
                if (boyut > 0) ilerleme?.Report(top / (double)boyut);
            }
        }
        // The hash is computed after the write streams are closed, by reading the whole temp file
        // into memory. The hex output is uppercase, hence the case-insensitive compare.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(gec)));
        // The size check applies only when boyut is positive, but the hash must always match; on a
        // mismatch the temp file is deleted before throwing.
        if ((boyut > 0 && new FileInfo(gec).Length != boyut) || !string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase)) {
            File.Delete(gec);
            throw new WelvoLia.Core.Ortak.IsKuraliHatasi(ad + " doğrulanamadı (SHA-256 tutmuyor); kullanılmadı.");
        }
        // Overwrites any existing hedef; the returned path is hedef itself.
        File.Move(gec, hedef, true);
        return hedef;
    }

    /// <summary>Güncellemeyi imza doğrulamasından sonra indirir; boyut ve SHA-256 tutarsa hedefe taşır.</summary>
    public async Task<string> Indir(SurumBilgisi s, string hedef, string sabitAnahtar,
        IProgress<double>? ilerleme = null, CancellationToken ct = default) {
        // Runs the same steps as DosyaIndir with the SurumBilgisi's Url, Boyut and Sha256.
        // ImzaGecerli already requires Boyut > 0 and a 64-character Sha256, so the size and hash
        // checks below always have values to compare.
        if (!s.ImzaGecerli(sabitAnahtar))
            throw new WelvoLia.Core.Ortak.IsKuraliHatasi(
                "Güncelleme bilgisinin imzası doğrulanamadı; güvenlik için indirilmedi. mivodor.com'dan elle indirebilirsiniz.");
        var hedefUri = new Uri(new Uri(Taban), s.Url);
        if (hedefUri.Scheme != "https" && !hedefUri.IsLoopback)
            throw new WelvoLia.Core.Ortak.IsKuraliHatasi("Güncelleme yalnız HTTPS ile indirilir.");
        using var r = await _h.GetAsync(hedefUri, HttpCompletionOption.ResponseHeadersRead, ct);
        r.EnsureSuccessStatusCode();
        var gec = hedef + ".indiriliyor";
        await using (var akis = File.Create(gec))
        await using (var gelen = await r.Content.ReadAsStreamAsync(ct)) {
            var tampon = new byte[81920];
            long top = 0;
            int n;
            while ((n = await gelen.ReadAsync(tampon, ct)) > 0) {
                await akis.WriteAsync(tampon.AsMemory(0, n), ct);
                top += n;
                if (s.Boyut > 0) ilerleme?.Report(top / (double)s.Boyut);
            }
        }
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(gec)));
        // Because the signature covers Sha256 and Boyut, matching both ties the downloaded bytes
        // to the signed description.
        if ((s.Boyut > 0 && new FileInfo(gec).Length != s.Boyut) || !string.Equals(hash, s.Sha256, StringComparison.OrdinalIgnoreCase)) {
            File.Delete(gec);
            throw new WelvoLia.Core.Ortak.IsKuraliHatasi("İndirilen güncelleme doğrulanamadı (SHA-256 tutmuyor). Kurulmadı.");
        }
        File.Move(gec, hedef, true);
        return hedef;
    }
    /// <summary>Sürüm karşılaştırması (ör. "1.10.0" vs "1.9.2"): parçalar sayıca karşılaştırılır.</summary>
    public static bool YeniMi(string mevcut, string sunucu)
        => Version.TryParse(mevcut, out var m) && Version.TryParse(sunucu, out var s) && s > m;
}

/// <summary>Merkeze erişilemediğini diğer iş kuralı hatalarından ayırt eden tip.</summary>
public sealed class BaglantiHatasi(string m) : WelvoLia.Core.Ortak.IsKuraliHatasi(m);
