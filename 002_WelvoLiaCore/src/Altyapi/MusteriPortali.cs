/*
 * Defines the items, accounts, requests and status exchanged with the customer portal, together
 * with a client that sends every portal operation as a JSON POST. Post adds the license token and
 * device id to each body, sends it through SenkronHttp.Gonder and parses the reply. It then maps
 * status codes to BaglantiHatasi for connection or transient problems and to IsKuraliHatasi for
 * messages shown to the user. The public methods wrap Post: some ignore the reply, and others
 * deserialize it or one named property of it.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Altyapi;

/// <summary>Müşteri portalına gönderilecek bir öğe.</summary>
public sealed class MpOge
{
    [JsonPropertyName("tur")] public string Tur { get; set; } = "";
    [JsonPropertyName("ref")] public string Ref { get; set; } = "";
    [JsonPropertyName("baslik")] public string Baslik { get; set; } = "";
    [JsonPropertyName("tarih")] public string Tarih { get; set; } = "";
    /// <summary>
    /// Nullable so that, when serialized with Js, an item without an amount omits the key entirely;
    /// the same holds for Ilerleme, Dosya, DosyaAd and MpCari.Bakiye.
    /// </summary>
    [JsonPropertyName("tutar")] public long? Tutar { get; set; }
    [JsonPropertyName("durum")] public string Durum { get; set; } = "";
    [JsonPropertyName("ilerleme")] public int? Ilerleme { get; set; }
    /// <summary>
    /// Each row is a string array, sent as a JSON array of arrays.
    /// </summary>
    [JsonPropertyName("satirlar")] public List<string[]> Satirlar { get; set; } = new();
    [JsonPropertyName("dosya")] public string? Dosya { get; set; }
    [JsonPropertyName("dosyaAd")] public string? DosyaAd { get; set; }
}

public sealed class MpCari
{
    [JsonPropertyName("cari")] public int Cari { get; set; }
    [JsonPropertyName("bakiye")] public long? Bakiye { get; set; }
    [JsonPropertyName("not")] public string Not { get; set; } = "";
    [JsonPropertyName("ogeler")] public List<MpOge> Ogeler { get; set; } = new();
}

public sealed class MpDurum
{
    [JsonPropertyName("acik")] public bool Acik { get; set; }
    [JsonPropertyName("surum")] public long Surum { get; set; }
    [JsonPropertyName("yayinAt")] public long YayinAt { get; set; }
    [JsonPropertyName("adres")] public string Adres { get; set; } = "";
    [JsonPropertyName("hesap")] public int Hesap { get; set; }
    [JsonPropertyName("acikTalep")] public int AcikTalep { get; set; }
}

public sealed class MpHesap
{
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    [JsonPropertyName("eposta")] public string Eposta { get; set; } = "";
    [JsonPropertyName("cari")] public int Cari { get; set; }
    [JsonPropertyName("aktif")] public int Aktif { get; set; }
    [JsonPropertyName("talep")] public int Talep { get; set; }
    [JsonPropertyName("kuruldu")] public int Kuruldu { get; set; }
    [JsonPropertyName("davetBitis")] public long DavetBitis { get; set; }
    [JsonPropertyName("sonGiris")] public long SonGiris { get; set; }
}

public sealed class MpTalep
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("cari")] public int Cari { get; set; }
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("konu")] public string Konu { get; set; } = "";
    [JsonPropertyName("metin")] public string Metin { get; set; } = "";
    [JsonPropertyName("ilgili")] public string Ilgili { get; set; } = "";
    [JsonPropertyName("durum")] public string Durum { get; set; } = "";
    [JsonPropertyName("yanit")] public string Yanit { get; set; } = "";
}

public sealed class MerkezMusteri : IMusteriSunucu
{
    /// <summary>
    /// Dropping nulls applies to nested objects too, because the whole request body is serialized
    /// with these options.
    /// </summary>
    private static readonly JsonSerializerOptions Js = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private const string Etkin = "Müşteri portalı MIVODOR sunucusunda henüz etkin değil (sunucu güncellemesi bekleniyor). Program normal çalışmaya devam eder.";
    private readonly HttpClient _h;
    private readonly string _taban;
    /// <summary>
    /// The token getter is called on every request, so a renewed token is used without rebuilding
    /// the client.
    /// </summary>
    private readonly Func<string?> _jeton;
    private readonly string _cihaz;

    public MerkezMusteri(string taban, Func<string?> jeton, string cihaz, HttpMessageHandler? isleyici = null)
    {
        _jeton = jeton;
        _cihaz = cihaz;
        // A handler can be injected; otherwise SenkronHttp.Isleyici supplies one. Requests time
        // out after 60 seconds.
        _h = new HttpClient(isleyici ?? SenkronHttp.Isleyici()) { Timeout = TimeSpan.FromSeconds(60) };
        // A trailing slash is ensured first, so both "srv/api" and "srv/api/" become
        // "srv/api/musteri/", and Post then appends paths such as "durum".
        _taban = (taban.EndsWith('/') ? taban : taban + "/") + "musteri/";
    }

    private JsonElement Post(string yol, Dictionary<string, object?> govde)
    {
        // This changes the caller's dictionary and overrides any jeton or cihaz keys already in
        // it. With no token, it throws before any network call.
        govde["jeton"] = _jeton() ?? throw new BaglantiHatasi("Lisans jetonu yok; internete bağlanıp yeniden giriş yapın.");
        govde["cihaz"] = _cihaz;
        var json = JsonSerializer.Serialize(govde, Js);
        // A factory is passed rather than a message because an HttpRequestMessage cannot be sent
        // twice. The call returns the status code and body text.
        var (kod, jt) = SenkronHttp.Gonder(_h,
            () => new HttpRequestMessage(HttpMethod.Post, _taban + yol) { Content = new StringContent(json, Encoding.UTF8, "application/json") },
            "MusteriPortali", "MIVODOR sunucusuna bağlanılamadı (müşteri portalı); program çalışmaya devam eder");
        JsonElement v;
        // An empty body is parsed as {}. Clone detaches the root from its document.
        try { v = JsonDocument.Parse(jt.Length == 0 ? "{}" : jt).RootElement.Clone(); }
        catch (JsonException) when (kod == 404) { throw new IsKuraliHatasi(Etkin); }
        catch (JsonException) { throw new BaglantiHatasi($"Müşteri portalı sunucusundan anlaşılamayan yanıt geldi (kod {kod})."); }
        // The server's error text is used only when "error" is a string.
        var hata = v.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() : null;
        var mesaj = hata ?? $"Müşteri portalı hatası ({kod}).";
        // The checks run in order: 429, then 5xx (whose server text is ignored), then 404, then
        // 401, then any other non-2xx. A 404 carrying a different error string falls through to
        // the last check and shows that text.
        if (kod == 429) throw new BaglantiHatasi(hata ?? "Kısa sürede çok fazla istek gönderildi.");
        if (kod >= 500) throw new BaglantiHatasi("MIVODOR sunucusu şu an yanıt veremiyor; biraz sonra yeniden deneyin.");
        // Portal sunucuda henüz etkin değilse açıklayıcı bir kullanıcı mesajı gösterilir.
        if (kod == 404 && (hata is null || hata == "Bulunamadı")) throw new IsKuraliHatasi(Etkin);
        if (kod == 401) throw new IsKuraliHatasi("MIVODOR oturumunuz sona erdi. İnternete bağlıyken programdan çıkıp yeniden giriş yapın.");
        if (kod is < 200 or > 299) throw new IsKuraliHatasi(mesaj);
        return v;
    }

    /// <summary>
    /// A missing property throws from GetProperty; a JSON null value becomes BaglantiHatasi.
    /// </summary>
    private static T Coz<T>(JsonElement j, string ad)
        => JsonSerializer.Deserialize<T>(j.GetProperty(ad)) ?? throw new BaglantiHatasi("Müşteri portalı yanıtı okunamadı.");

    /// <summary>
    /// The whole root is deserialized; a literal null reply gives a default MpDurum.
    /// </summary>
    public MpDurum Durum() => JsonSerializer.Deserialize<MpDurum>(Post("durum", new())) ?? new MpDurum();
    /// <summary>
    /// Success means only that no exception was thrown; the reply body is discarded.
    /// </summary>
    public void Yayinla(long surum, List<MpCari> cariler, bool onay) => Post("yayinla", new() { ["surum"] = surum, ["cariler"] = cariler, ["onay"] = onay });
    public void Kapat() => Post("kapat", new());
    public string? Hesap(int cari, string ad, string eposta, bool aktif, bool talep, bool davetYenile)
    {
        var v = Post("hesap", new() { ["cari"] = cari, ["ad"] = ad, ["eposta"] = eposta, ["aktif"] = aktif, ["talep"] = talep, ["davetYenile"] = davetYenile });
        // Returns the invitation only when "davet" is a string, and otherwise null.
        return v.TryGetProperty("davet", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
    }
    public List<MpHesap> Hesaplar() => Coz<List<MpHesap>>(Post("hesaplar", new()), "hesaplar");
    public List<MpTalep> Talepler(long sonra) => Coz<List<MpTalep>>(Post("talepler", new() { ["sonra"] = sonra }), "talepler");
    public void TalepYanit(long id, string durum, string yanit) => Post("talep-yanit", new() { ["id"] = id, ["durum"] = durum, ["yanit"] = yanit });
}
