/*
 * JSON contracts for a dealer portal and an HTTP client that implements `IBayiSunucu` against it.
 * Every public method goes through `Post`, which adds the licence token and device id to the body
 * and sends it synchronously to the base address plus "bayi/" plus an endpoint. `Post` then parses
 * the reply and turns status codes into `BaglantiHatasi` for connection-type failures or
 * `IsKuraliHatasi` for rule-type ones. Results are read either by deserializing the whole reply
 * or, through `Coz`, one named property of it. `ByKayit` is also used by the web site page's log
 * table.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Altyapi;

/// <summary>Bayinin portal hesabı.</summary>
public sealed class ByHesap
{
    /// <summary>
    /// The JSON names are fixed by the attributes, so C# property names can change while the
    /// strings must match the server.
    /// </summary>
    [JsonPropertyName("cari")] public int Cari { get; set; }
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    [JsonPropertyName("eposta")] public string Eposta { get; set; } = "";
    /// <summary>"siparis" ya da "gor".</summary>
    [JsonPropertyName("yetki")] public string Yetki { get; set; } = "";
    /// <summary>
    /// These flags arrive as integers, while `Hesap` sends stokGoster and aktif as JSON booleans.
    /// </summary>
    [JsonPropertyName("stokGoster")] public int StokGoster { get; set; }
    [JsonPropertyName("aktif")] public int Aktif { get; set; }
    [JsonPropertyName("kuruldu")] public int Kuruldu { get; set; }
    [JsonPropertyName("davetBitis")] public long DavetBitis { get; set; }
    [JsonPropertyName("sonGiris")] public long SonGiris { get; set; }
}

/// <summary>Sunucudaki işlem kaydı (bayi portalı, web sitesi).</summary>
public sealed class ByKayit
{
    /// <summary>
    /// The web site page formats this value as Unix milliseconds.
    /// </summary>
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("kim")] public string Kim { get; set; } = "";
    [JsonPropertyName("olay")] public string Olay { get; set; } = "";
    [JsonPropertyName("ayrinti")] public string Ayrinti { get; set; } = "";
}

/// <summary>Portaldaki siparişe yazılan durum.</summary>
public sealed record ByDurumYaz(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("durum")] string Durum,
    [property: JsonPropertyName("no")] string No,
    [property: JsonPropertyName("not")] string Not,
    [property: JsonPropertyName("iptalTalepKapat")] bool? IptalTalepKapat);

/// <summary>Bayinin bekleyen iptal talebi.</summary>
public sealed class ByIptalTalep
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("neden")] public string Neden { get; set; } = "";
}

/// <summary>Bayinin portalda verdiği sipariş.</summary>
public sealed class BySiparis
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("cari")] public int Cari { get; set; }
    [JsonPropertyName("durum")] public string Durum { get; set; } = "";
    /// <summary>Sipariş bu cihazca sahiplenildi.</summary>
    [JsonPropertyName("sahipBen")] public bool SahipBen { get; set; }
    /// <summary>Bayinin gördüğü KDV hariç toplam (kuruş).</summary>
    [JsonPropertyName("toplam")] public long Toplam { get; set; }
    [JsonPropertyName("aciklama")] public string Aciklama { get; set; } = "";
    /// <summary>
    /// The initializer keeps an empty list when a reply omits "satirlar".
    /// </summary>
    [JsonPropertyName("satirlar")] public List<BySatir> Satirlar { get; set; } = new();
}

public sealed class BySatir
{
    [JsonPropertyName("urun")] public int Urun { get; set; }
    [JsonPropertyName("miktar")] public decimal Miktar { get; set; }
}

/// <summary>Bir çekişte gelen siparişler ve açık iptal talepleri.</summary>
public sealed class BySiparisPaketi
{
    [JsonPropertyName("siparisler")] public List<BySiparis> Siparisler { get; set; } = new();
    [JsonPropertyName("iptalTalepleri")] public List<ByIptalTalep> IptalTalepleri { get; set; } = new();
}

/// <summary>Bayi portalı sunucusu (<see cref="MerkezBayi"/>).</summary>
public interface IBayiSunucu
{
    ByDurum Durum();
    void Yayinla(long surum, List<ByUrun> urunler, List<ByFiyat> fiyatlar, string iptalAsama);
    List<ByHesap> Hesaplar();
    /// <summary>
    /// The implementation returns the reply's "davet" string, or null when the reply has none.
    /// </summary>
    string? Hesap(int cari, string ad, string eposta, string yetki, bool stokGoster, bool aktif, bool davetYenile);
    /// <summary>Numarası <paramref name="sonra"/>dan büyük siparişler (en çok 500).</summary>
    BySiparisPaketi Siparisler(long sonra);
    /// <summary>Gönderilmiş siparişi bu cihaza alır; başka cihaz aldıysa false.</summary>
    bool Sahiplen(long id);
    void DurumYaz(List<ByDurumYaz> durumlar);
    List<ByKayit> Kayitlar();
}

public sealed class MerkezBayi : IBayiSunucu
{
    /// <summary>
    /// Used only for request bodies. Null values are left out, so a `ByDurumYaz` whose
    /// `IptalTalepKapat` is null is sent without "iptalTalepKapat". Replies are read with default
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions Js = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// Shown when the endpoint is missing (404 with no usable error), so the rest of the program
    /// keeps running.
    /// </summary>
    private const string Etkin = "Bayi portalı MIVODOR sunucusunda henüz etkin değil (sunucu güncellemesi bekleniyor). Program normal çalışmaya devam eder.";
    private readonly HttpClient _h;
    private readonly string _taban;
    /// <summary>
    /// The token is fetched on every request, so a renewed token is used without recreating the
    /// client.
    /// </summary>
    private readonly Func<string?> _jeton;
    private readonly string _cihaz;

    public MerkezBayi(string taban, Func<string?> jeton, string cihaz, HttpMessageHandler? isleyici = null)
    {
        _jeton = jeton;
        _cihaz = cihaz;
        // Without a supplied handler the shared one from `SenkronHttp` is used; each request may
        // take up to 60 seconds.
        _h = new HttpClient(isleyici ?? SenkronHttp.Isleyici()) { Timeout = TimeSpan.FromSeconds(60) };
        // The base gets exactly one slash before "bayi/", so both "srv" and "srv/" become
        // "srv/bayi/".
        _taban = (taban.EndsWith('/') ? taban : taban + "/") + "bayi/";
    }

    private JsonElement Post(string yol, Dictionary<string, object?> govde)
    {
        // The token and device id overwrite any same-named keys from the caller. A missing token
        // throws before any request is made.
        govde["jeton"] = _jeton() ?? throw new BaglantiHatasi("Lisans jetonu yok; internete bağlanıp yeniden giriş yapın.");
        govde["cihaz"] = _cihaz;
        // The body is serialized once, and a factory is passed so a fresh request message can be
        // built for each send.
        var json = JsonSerializer.Serialize(govde, Js);
        var (kod, jt) = SenkronHttp.Gonder(_h,
            () => new HttpRequestMessage(HttpMethod.Post, _taban + yol) { Content = new StringContent(json, Encoding.UTF8, "application/json") },
            "BayiPortali", "MIVODOR sunucusuna bağlanılamadı (bayi portalı); program çalışmaya devam eder");
        JsonElement v;
        // An empty body counts as "{}". `Clone` detaches the root from the `JsonDocument` so the
        // element stays usable after return.
        try { v = JsonDocument.Parse(jt.Length == 0 ? "{}" : jt).RootElement.Clone(); }
        catch (JsonException) when (kod == 404) { throw new IsKuraliHatasi(Etkin); }
        catch (JsonException) { throw new BaglantiHatasi($"Bayi portalı sunucusundan anlaşılamayan yanıt geldi (kod {kod})."); }
        // The server's message is used only when "error" is a string.
        var hata = v.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() : null;
        if (kod == 429) throw new BaglantiHatasi(hata ?? "Kısa sürede çok fazla istek gönderildi.");
        if (kod >= 500) throw new BaglantiHatasi("MIVODOR sunucusu şu an yanıt veremiyor; biraz sonra yeniden deneyin.");
        // These checks run in order. A 404 with no message or the generic "Bulunamadı" means the
        // portal is inactive, while a 404 carrying any other message falls through to the last
        // check and shows that message.
        if (kod == 404 && (hata is null || hata == "Bulunamadı")) throw new IsKuraliHatasi(Etkin);
        if (kod == 401) throw new IsKuraliHatasi("MIVODOR oturumunuz sona erdi. İnternete bağlıyken programdan çıkıp yeniden giriş yapın.");
        if (kod is < 200 or > 299) throw new IsKuraliHatasi(hata ?? $"Bayi portalı hatası ({kod}).");
        return v;
    }

    /// <summary>
    /// `GetProperty` throws when the property is missing; a JSON null value becomes
    /// `BaglantiHatasi`.
    /// </summary>
    private static T Coz<T>(JsonElement j, string ad)
        => JsonSerializer.Deserialize<T>(j.GetProperty(ad)) ?? throw new BaglantiHatasi("Bayi portalı yanıtı okunamadı.");

    /// <summary>
    /// The status reply is the whole root object; a literal null gives an empty `ByDurum`.
    /// </summary>
    public ByDurum Durum() => JsonSerializer.Deserialize<ByDurum>(Post("durum", new())) ?? new ByDurum();
    /// <summary>
    /// The reply body is ignored; only the errors thrown by `Post` matter.
    /// </summary>
    public void Yayinla(long surum, List<ByUrun> urunler, List<ByFiyat> fiyatlar, string iptalAsama)
        => Post("yayinla", new() { ["surum"] = surum, ["urunler"] = urunler, ["fiyatlar"] = fiyatlar, ["iptalAsama"] = iptalAsama });
    public List<ByHesap> Hesaplar() => Coz<List<ByHesap>>(Post("hesaplar", new()), "hesaplar");
    public string? Hesap(int cari, string ad, string eposta, string yetki, bool stokGoster, bool aktif, bool davetYenile)
    {
        var v = Post("hesap", new() { ["cari"] = cari, ["ad"] = ad, ["eposta"] = eposta, ["yetki"] = yetki, ["stokGoster"] = stokGoster, ["aktif"] = aktif, ["davetYenile"] = davetYenile });
        return v.TryGetProperty("davet", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
    }
    public BySiparisPaketi Siparisler(long sonra)
        => JsonSerializer.Deserialize<BySiparisPaketi>(Post("siparisler", new() { ["sonra"] = sonra })) ?? new BySiparisPaketi();
    /// <summary>
    /// Only a literal JSON true counts as success; a missing "ok" or any other value gives false.
    /// </summary>
    public bool Sahiplen(long id)
        => Post("sahiplen", new() { ["id"] = id }).TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
    public void DurumYaz(List<ByDurumYaz> durumlar) => Post("durum-yaz", new() { ["durumlar"] = durumlar });
    public List<ByKayit> Kayitlar() => Coz<List<ByKayit>>(Post("kayitlar", new()), "kayitlar");
}
