// Stand-in for the maker's central server (MIVODOR merkezi): start-up, account/licence refusal, unit-price lists, AI, updates, error reports.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelvoLia.Merkez;

/// <summary>
/// Programın merkez istemcilerinin (MerkezIstemci, MerkezEsitleme, MerkezMusteri, MerkezSite, MerkezBayi) konuştuğu
/// sunucunun yerel yerine geçeni. Hesap açmaz, giriş ve lisans vermez; jeton, anahtar ya da imza üretmez.
/// Ayarlar: --urls (varsayılan http://127.0.0.1:5080), --veri (saklananlar), --poz (birim fiyat listeleri, *.json).
/// </summary>
public static class MerkezSunucu
{
    internal const string Red = "Bu sunucu MIVODOR merkezinin yerel yerine geçenidir: hesap açmaz, giriş ve lisans vermez.";

    public static void Main(string[] args) => Kur(args).Run();

    public static WebApplication Kur(string[] args)
    {
        var b = WebApplication.CreateBuilder(args);
        if (b.Configuration["urls"] is null) b.WebHost.UseUrls("http://127.0.0.1:5080");
        // Anahtar adları yazıldığı gibi gider (istemcilerin okuduğu adlar).
        b.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        b.Services.AddSingleton<Depo>();
        var app = b.Build();
        var veri = Path.GetFullPath(b.Configuration["veri"] ?? Path.Combine(Path.GetTempPath(), "merkez-veri"));
        var poz = Path.GetFullPath(b.Configuration["poz"] ?? Path.Combine(veri, "poz"));
        Directory.CreateDirectory(veri);

        // Hesap, giriş, lisans, davet, sistem talebi: hepsi aynı açıklamayla reddedilir; çıkışlarda yapılacak iş yok.
        foreach (var yol in new[] { "kayit", "dogrula", "sifre-unuttum", "sifre-sifirla", "giris", "hatirla-giris", "hatirla-liste",
                     "hatirla-iptal", "yenile", "davet", "davetler", "davet-iptal", "davet-yenile", "sistem-talep" })
            app.Post(yol, (_, _) => Hata(403, Red));
        app.MapGet("anahtar", () => Hata(403, Red));
        app.Post("cikis", (_, _) => Tamam());
        app.Post("hatirla-cikis", (_, _) => Tamam());

        // Birim fiyat listeleri: klasördeki her *.json bir liste (poz/indir yanıtı biçiminde; turAd, sayfa, lisansAd, aciklama isteğe bağlı).
        app.MapGet("poz/kaynaklar", () => Results.Json(new { kaynaklar = PozKaynaklar(poz), yayinlar = Array.Empty<object>() }));
        app.Post("poz/indir", (g, _) =>
        {
            if (S(g, "jeton") == "") return Hata(401, "Oturum yok.");
            var l = PozListeleri(poz);
            var no = (int)L(g, "surum");
            if (no < 1 || no > l.Count) return Hata(404, "Poz listesi bulunamadı.");
            var d = l[no - 1];
            if (S(d, "lisans") != "izin_verildi") return Hata(403, "Bu liste merkezden dağıtılamaz (lisans izni yok).");
            return Results.Json(new { yil = L(d, "yil"), kurum = S(d, "kurum"), ad = S(d, "ad"), donem = S(d, "donem"), lisans = S(d, "lisans"), kalemler = d["kalemler"]?.DeepClone() ?? new JsonArray() });
        });

        // Bulut asistanı ve ses modeli yok; sürüm sorusuna istemcinin kendi sürümü döner (daha yenisi yok).
        const string AiYok = "Bulut asistanı bu sunucuda yok; program içi asistan çalışmaya devam eder.";
        app.Post("ai/durum", (_, _) => Results.Json(new { acik = false, kod = "kapali", mesaj = AiYok }));
        app.Post("ai/sor", (_, _) => Results.Json(new { ok = false, kod = "kapali", mesaj = AiYok }));
        app.Post("ai/ses", (_, _) => Results.Json(new { ok = false, kod = "kapali", mesaj = AiYok }));
        app.MapGet("ses/model", () => Hata(404, "Yerel ses modeli yayınlanmadı."));
        app.MapGet("surum", (HttpContext c) => Surum(c));
        app.Post("surum-kanal", (_, c) => Surum(c));

        // Hata raporları dosyaya satır satır eklenir.
        app.Post("hata", (g, _) =>
        {
            File.AppendAllText(Path.Combine(veri, "hata.jsonl"), new JsonObject { ["at"] = DateTime.UtcNow.ToString("o"), ["govde"] = g }.ToJsonString() + "\n");
            return Tamam();
        });

        Esitleme.Bagla(app);
        Portallar.Bagla(app);
        return app;
    }

    static IResult Surum(HttpContext c)
    {
        var ua = c.Request.Headers.UserAgent.ToString();
        var s = ua.StartsWith("WelvoLia/", StringComparison.Ordinal) ? ua["WelvoLia/".Length..].Split(' ')[0] : "0.0.0";
        return Results.Json(new { surum = s, notlar = "", url = "", sha256 = "", boyut = 0, imza = "", kanal = "", zorunlu = false });
    }

    static List<JsonObject> PozListeleri(string klasor) => !Directory.Exists(klasor) ? [] :
        Directory.GetFiles(klasor, "*.json").Order(StringComparer.Ordinal)
            .Select(d => JsonNode.Parse(File.ReadAllText(d)) as JsonObject ?? new JsonObject()).ToList();

    /// <summary>Aynı kurum ve addaki listeler tek kaynağın sürümleridir; sürüm numarası dosyanın sıradaki yeri (1'den).</summary>
    static List<object> PozKaynaklar(string klasor) =>
        PozListeleri(klasor).Select((d, i) => (d, no: i + 1)).GroupBy(x => (S(x.d, "kurum"), S(x.d, "ad")))
            .Select((k, i) =>
            {
                var d = k.First().d;
                return (object)new
                {
                    id = i + 1, kurum = S(d, "kurum"), ad = S(d, "ad"), turAd = S(d, "turAd"), sayfa = S(d, "sayfa"),
                    lisans = S(d, "lisans"), lisansAd = S(d, "lisansAd"), dagitilabilir = S(d, "lisans") == "izin_verildi",
                    aciklama = S(d, "aciklama"), kontrol = "",
                    surumler = k.Select(x => new { id = x.no, yil = L(x.d, "yil"), donem = S(x.d, "donem"), kayit = (x.d["kalemler"] as JsonArray)?.Count ?? 0 }),
                };
            }).ToList();

    // ---- ortak yardımcılar

    /// <summary>JSON gövdeli POST; işleyiciler sunucunun deposu kilitliyken çalışır.</summary>
    internal static void Post(this WebApplication app, string yol, Func<JsonObject, HttpContext, IResult> isle) =>
        app.MapPost(yol, async (HttpContext c) =>
        {
            JsonObject g;
            try { g = await JsonNode.ParseAsync(c.Request.Body) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { return Hata(400, "Gövde JSON değil."); }
            lock (c.RequestServices.GetRequiredService<Depo>()) return isle(g, c);
        });

    /// <summary>Firma, isteğin jetonuyla bilinir (jeton doğrulanmaz, yalnız firmaları ayırır); jetonsuz istek 401 alır.</summary>
    internal static void FirmaPost(this WebApplication app, string yol, Func<JsonObject, Firma, HttpContext, IResult> isle) =>
        app.Post(yol, (g, c) =>
        {
            var j = S(g, "jeton");
            if (j == "") return Hata(401, "Oturum yok.");
            var d = c.RequestServices.GetRequiredService<Depo>();
            if (!d.Firmalar.TryGetValue(j, out var f)) d.Firmalar[j] = f = new Firma(d.Firmalar.Count + 1);
            return isle(g, f, c);
        });

    internal static IResult Hata(int kod, string mesaj) => Results.Json(new { error = mesaj }, statusCode: kod);
    internal static IResult Tamam() => Results.Json(new { ok = true });

    internal static string S(JsonNode? g, string ad) => g?[ad] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    internal static long L(JsonNode? g, string ad) =>
        g?[ad] is JsonValue v ? v.TryGetValue<long>(out var n) ? n : v.TryGetValue<int>(out var i) ? i : 0 : 0;
    internal static bool B(JsonNode? g, string ad) => g?[ad] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    internal static long Simdi => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    internal static string Taban(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}/";
}

/// <summary>Sunucunun bellekte tuttuğu her şey (hata raporları dışında).</summary>
internal sealed class Depo
{
    public readonly Dictionary<string, Firma> Firmalar = new();
    /// <summary>Davet bağlantısının kodu → (firma, portal, cari).</summary>
    public readonly Dictionary<string, (Firma F, string Portal, int Cari)> Davetler = new();
}

/// <summary>Numara, karşı taraf yollarında (karsi/{no}/…) firmayı gösterir.</summary>
internal sealed class Firma(int no)
{
    public int No { get; } = no;
    public Defter Defter { get; } = new();
    public MusteriPortal Musteri { get; } = new();
    public WebSite Site { get; } = new();
    public BayiPortal Bayi { get; } = new();
}
