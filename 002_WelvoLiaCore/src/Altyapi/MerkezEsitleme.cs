/*
 * Sends each synchronization call as a JSON POST under the base address's "esitle/" path and turns
 * the reply into a JsonElement or an exception. Each public method builds a body dictionary and
 * passes it to Post. Post adds the token, device id and version, sends the request through
 * SenkronHttp.Gonder, parses the reply and maps the status code. The caller then reads its typed
 * result with Coz or GetProperty.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelvoLia.Core.Altyapi;

/// <summary>
/// <see cref="IEsitlemeSunucu"/>in HTTP gerçekleştirmesi (esitle/*). Ağ/erişim sorunları ve geçici sunucu hataları
/// <see cref="BaglantiHatasi"/>, sunucu kuralı reddi ise <see cref="WelvoLia.Core.Ortak.IsKuraliHatasi"/> olur.
/// Jeton, cihaz kimliği ve sürüm her isteğin gövdesine konur.
/// </summary>
public sealed class MerkezEsitleme : IEsitlemeSunucu
{
    private readonly HttpClient _h;
    private readonly string _taban;
    private readonly Func<string?> _jeton;
    private readonly string _cihaz;
    /// <summary>
    /// Body entries whose value is null are left out of the JSON.
    /// </summary>
    static readonly JsonSerializerOptions Js = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// Three components, such as "1.4.2"; "0.0.0" when the assembly has no version.
    /// </summary>
    static readonly string Surum = typeof(MerkezEsitleme).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary><paramref name="isleyici"/> verilmezse <c>SenkronHttp.Isleyici</c> kullanılır.</summary>
    public MerkezEsitleme(string taban, Func<string?> jeton, string cihaz, HttpMessageHandler? isleyici = null)
    {
        _jeton = jeton;
        _cihaz = cihaz;
        _h = new HttpClient(isleyici ?? SenkronHttp.Isleyici()) { Timeout = TimeSpan.FromSeconds(25) };
        // Ensures exactly one slash before "esitle/": a base of "x" or "x/" both give "x/esitle/".
        _taban = (taban.EndsWith('/') ? taban : taban + "/") + "esitle/";
    }

    JsonElement Post(string yol, Dictionary<string, object?> govde)
    {
        // Post writes into the caller's dictionary. A missing token throws before any request is
        // sent.
        govde["jeton"] = _jeton() ?? throw new BaglantiHatasi("Lisans jetonu yok; internete bağlanıp yeniden giriş yapın.");
        govde["cihaz"] = _cihaz;
        govde["surum"] = Surum;
        var json = JsonSerializer.Serialize(govde, Js);
        var (sc, metin) = SenkronHttp.Gonder(_h, () => new HttpRequestMessage(HttpMethod.Post, _taban + yol) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") }, "esitle/" + yol, "MIVODOR sunucusuna bağlanılamadı");
        // Boş gövde boş nesne sayılır; JSON olmayan gövde bağlantı hatasıdır.
        JsonElement doc;
        try { doc = JsonDocument.Parse(metin.Length == 0 ? "{}" : metin).RootElement.Clone(); }
        catch (JsonException) { SenkronHttp.Teshis?.Invoke($"esitle/{yol}: JSON olmayan yanıt, HTTP {sc}, {metin.Length} bayt"); throw new BaglantiHatasi($"Eşitleme sunucusundan beklenmeyen yanıt (HTTP {sc})."); }
        // The server's "error" string is used when present; otherwise a generic message with the
        // status code.
        var mesaj = doc.TryGetProperty("error", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : $"Eşitleme hatası (HTTP {sc}).";
        // For 409, "sifirla": true is checked first, so a reset wins over a conflict list in the
        // same reply. Without either, the reply is a rule rejection.
        if (sc == 409)
        {
            if (doc.TryGetProperty("sifirla", out var s) && s.ValueKind == JsonValueKind.True) throw new EsitlemeSifirlandi(mesaj);
            if (doc.TryGetProperty("cakisma", out var c)) throw new EsitlemeCakismasi(mesaj + " Ekran yenilendi; kontrol edip tekrar deneyin.", JsonSerializer.Deserialize<List<EsCakisma>>(c) ?? new List<EsCakisma>());
            throw new WelvoLia.Core.Ortak.IsKuraliHatasi(mesaj);
        }
        // 5xx and 429 are treated as transient, so callers see a connection error rather than a
        // rule error.
        if (sc >= 500 || sc == 429) throw new BaglantiHatasi(mesaj); // geçici
        // Any other status outside 200–299, such as 400 or a 3xx, is a rule rejection.
        if (sc is < 200 or > 299) throw new WelvoLia.Core.Ortak.IsKuraliHatasi(mesaj);
        return doc;
    }

    /// <summary>
    /// A reply that deserializes to null, such as a bare JSON null, counts as unreadable.
    /// </summary>
    static T Coz<T>(JsonElement j) => JsonSerializer.Deserialize<T>(j) ?? throw new BaglantiHatasi("Eşitleme yanıtı okunamadı.");

    public EsDurum Durum() => Coz<EsDurum>(Post("durum", []));
    public (long seq, bool kuruldu) Kur(string epoch, string anahtarB64, List<EsDegisiklik> satirlar, Dictionary<string, int> sayaclar, bool son, int enBuyukId)
    {
        var j = Post("kur", new() { ["epoch"] = epoch, ["anahtar"] = anahtarB64, ["satirlar"] = satirlar, ["sayaclar"] = sayaclar, ["son"] = son, ["enBuyukId"] = enBuyukId });
        // GetProperty throws if the server omits "seq" or "kuruldu".
        return (j.GetProperty("seq").GetInt64(), j.GetProperty("kuruldu").GetBoolean());
    }
    public (int bas, int bit) Kira(int adet) { var j = Post("kira", new() { ["adet"] = adet }); return (j.GetProperty("bas").GetInt32(), j.GetProperty("bit").GetInt32()); }
    /// <summary>Verilen anahtar için sunucudan bir sonraki sayaç değerini alır.</summary>
    public int Sayac(string anahtar) => Post("sayac", new() { ["anahtar"] = anahtar }).GetProperty("n").GetInt32();
    public EsGonderSonuc Gonder(string epoch, string paket, List<EsDegisiklik> degisiklikler, bool zorla) => Coz<EsGonderSonuc>(Post("gonder", new() { ["epoch"] = epoch, ["paket"] = paket, ["degisiklikler"] = degisiklikler, ["zorla"] = zorla }));
    public EsAlSonuc Al(string epoch, long sonra, int limit) => Coz<EsAlSonuc>(Post("al", new() { ["epoch"] = epoch, ["sonra"] = sonra, ["limit"] = limit }));
    /// <summary>
    /// "atla" is always sent as true; a null "kip" becomes an empty string.
    /// </summary>
    public string YetkiToplu(List<EsYetki> uyeler, bool etkinlestir) => Post("yetki/toplu", new() { ["uyeler"] = uyeler, ["etkinlestir"] = etkinlestir, ["atla"] = true }).GetProperty("kip").GetString() ?? "";
}
