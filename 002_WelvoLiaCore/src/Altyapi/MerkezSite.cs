/*
 * Wraps a set of site operations as JSON POSTs to the given base address plus "site/" and an
 * endpoint path. Each public method builds a body, hands it to Post, and reads named properties
 * from the parsed reply. Post adds the current jeton and the cihaz value to every body, sends it
 * through SenkronHttp.Gonder, and turns status codes into BaglantiHatasi or IsKuraliHatasi. The
 * jeton delegate is called on every request, so its value can change between calls.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Altyapi;

public sealed record WsDogrulama(bool Ok, string Mesaj);

public sealed class MerkezSite : IWebSiteSunucu
{
    private readonly HttpClient _h; private readonly string _taban;
    private Func<string?> _jeton; private string _cihaz;
    private const string Etkin = "Bu özellik MIVODOR sunucusunda henüz etkin değil (sunucu güncellemesi bekleniyor). Program normal çalışmaya devam eder.";

    public MerkezSite(string taban, Func<string?> jeton, string cihaz, HttpMessageHandler? isleyici = null)
    {
        _jeton = jeton; _cihaz = cihaz;
        // With no handler given, SenkronHttp.Isleyici() supplies one.
        _h = new HttpClient(isleyici ?? SenkronHttp.Isleyici()) { Timeout = TimeSpan.FromSeconds(90) };
        // Example: "api" and "api/" both become "api/site/", so Post("durum") targets
        // "api/site/durum".
        _taban = (taban.EndsWith('/') ? taban : taban + "/") + "site/";
    }

    private JsonElement Post(string yol, Dictionary<string, object?> govde)
    {
        // This writes into the caller's dictionary. A null jeton throws before anything is sent.
        govde["jeton"] = _jeton() ?? throw new BaglantiHatasi("Lisans jetonu yok; internete bağlanıp yeniden giriş yapın.");
        govde["cihaz"] = _cihaz;
        var json = JsonSerializer.Serialize(govde);
        var (kod, cevap) = SenkronHttp.Gonder(_h, () => new HttpRequestMessage(HttpMethod.Post, _taban + yol)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        }, "WebSitesi", "MIVODOR sunucusuna bağlanılamadı (web sitesi); program çalışmaya devam eder");
        JsonElement j;
        // An empty body counts as "{}". A body that will not parse gives the Etkin message on 404
        // and BaglantiHatasi on any other code.
        try { j = JsonDocument.Parse(cevap.Length == 0 ? "{}" : cevap).RootElement.Clone(); }
        catch (JsonException) when (kod == 404) { throw new IsKuraliHatasi(Etkin); }
        catch (JsonException) { throw new BaglantiHatasi($"Web sitesi sunucusundan anlaşılamayan yanıt geldi (kod {kod}); biraz sonra yeniden deneyin."); }
        // Uses the reply's "error" text only when it is a JSON string; otherwise the text carries
        // the code, e.g. "(400)".
        var hata = j.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : $"Web sitesi hatası ({kod}).";
        // Order matters: 429 and 5xx become BaglantiHatasi, while 404, 401, 413 and other non-2xx
        // codes become IsKuraliHatasi.
        if (kod == 429) throw new BaglantiHatasi(j.TryGetProperty("error", out _) ? hata : "Kısa sürede çok fazla istek gönderildi; birkaç dakika sonra kendiliğinden yeniden denenecek.");
        if (kod >= 500) throw new BaglantiHatasi("MIVODOR sunucusu şu an yanıt veremiyor; biraz sonra yeniden denenecek. Verileriniz bu bilgisayarda güvende.");
        // A 404 whose error text is not "Bulunamadı" skips this branch and is thrown with that
        // text.
        if (kod == 404 && (!j.TryGetProperty("error", out _) || hata == "Bulunamadı")) throw new IsKuraliHatasi(Etkin);
        if (kod == 401) throw new IsKuraliHatasi("MIVODOR oturumunuz sona erdi. İnternete bağlıyken programdan çıkıp yeniden giriş yapın." + (j.TryGetProperty("error", out _) ? " (" + hata + ")" : ""));
        if (kod == 413) throw new IsKuraliHatasi(j.TryGetProperty("error", out _) ? hata : "Gönderilen veri çok büyük.");
        if (kod < 200 || kod > 299) throw new IsKuraliHatasi(hata);
        return j;
    }

    /// <summary>
    /// Returns "" when the property is missing or not a string.
    /// </summary>
    private static string S(JsonElement j, string ad) =>
        j.TryGetProperty(ad, out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()! : "";

    public WsDurum Durum() => JsonSerializer.Deserialize<WsDurum>(Post("durum", [])) ?? new WsDurum();

    public WsYukleme Yukle(string paketJson, IReadOnlyList<(string Ad, byte[] Icerik)> medya, string not)
    {
        // Invalid paketJson throws here, before any request. Clone detaches the element from doc,
        // which is disposed on return.
        using var doc = JsonDocument.Parse(paketJson);
        var j = Post("yukle", new()
        {
            ["paket"] = doc.RootElement.Clone(),
            ["medya"] = medya.Select(m => new Dictionary<string, string> { ["ad"] = m.Ad, ["veri"] = Convert.ToBase64String(m.Icerik) }).ToList(),
            ["not"] = not,
        });
        // "no" must be present; "ozet" and "onizleme" fall back to "".
        return new WsYukleme(j.GetProperty("no").GetInt32(), S(j, "ozet"), S(j, "onizleme"));
    }

    public string Onizleme(int no) => S(Post("onizleme", new() { ["no"] = no }), "onizleme");

    public int Yayinla(int no) => Post("yayinla", new() { ["no"] = no }).GetProperty("yayinNo").GetInt32();

    public void Kaldir() => Post("kaldir", []);

    public WsAlan AlanEkle(string ad)
    {
        var j = Post("alan-ekle", new() { ["ad"] = ad });
        return new WsAlan { Ad = S(j, "ad"), TxtAd = S(j, "txtAd"), TxtDeger = S(j, "txtDeger") };
    }

    public WsDogrulama AlanDogrula(string ad)
    {
        var j = Post("alan-dogrula", new() { ["ad"] = ad });
        // "ok" must be present and boolean.
        return new WsDogrulama(j.GetProperty("ok").GetBoolean(), S(j, "mesaj"));
    }

    public void AlanSil(string ad) => Post("alan-sil", new() { ["ad"] = ad });

    public void UyeYayin(bool izin) => Post("ayar", new() { ["uyeYayin"] = izin });

    public List<ByKayit> Kayitlar() =>
        JsonSerializer.Deserialize<List<ByKayit>>(Post("kayitlar", []).GetProperty("kayitlar")) ?? new();
}
