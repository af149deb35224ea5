// Stand-in for the maker's central server (MIVODOR merkezi): start-up, account/licence refusal, unit-price lists, help articles, AI, updates, error reports.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelvoLia.Merkez;

/// <summary>
/// Programın merkez istemcilerinin (MerkezIstemci, MerkezEsitleme, MerkezMusteri, MerkezSite, MerkezBayi) konuştuğu
/// sunucunun yerel yerine geçeni. Hesap açmaz, giriş ve lisans vermez; jeton, anahtar ya da imza üretmez.
/// Ayarlar: --urls (varsayılan http://127.0.0.1:5080), --veri (saklananlar), --poz (birim fiyat listeleri, *.json),
/// --yardim (Yardım Merkezi makaleleri, *.json).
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
        var yardim = Path.GetFullPath(b.Configuration["yardim"] ?? Path.Combine(veri, "yardim"));
        Directory.CreateDirectory(veri);

        // Hesap, giriş, lisans, davet, sistem talebi: hepsi aynı açıklamayla reddedilir; çıkışlarda yapılacak iş yok.
        foreach (var yol in new[] { "kayit", "dogrula", "sifre-unuttum", "sifre-sifirla", "giris", "hatirla-giris", "hatirla-liste",
                     "hatirla-iptal", "yenile", "davet", "davetler", "davet-iptal", "davet-yenile", "sistem-talep" })
            app.Post(yol, (_, _) => Hata(403, Red));
        app.MapGet("anahtar", () => Hata(403, Red));
        app.Post("cikis", (_, _) => Tamam());
        app.Post("hatirla-cikis", (_, _) => Tamam());

        // Birim fiyat listeleri: klasördeki her *.json bir liste ve onun yayını (poz/indir yanıtı biçiminde; turAd, sayfa, lisansAd,
        // aciklama ile yayının url, dosyaTuru, gecerlilik, yayin, nasil alanları isteğe bağlı).
        app.MapGet("poz/kaynaklar", () => Results.Json(PozKatalog(poz)));
        app.Post("poz/indir", (g, _) =>
        {
            if (S(g, "jeton") == "") return Hata(401, "Oturum yok.");
            var d = PozListeleri(poz).FirstOrDefault(x => x.No == L(g, "surum")).D;
            if (d is null) return Hata(404, "Poz listesi bulunamadı.");
            if (S(d, "lisans") != "izin_verildi") return Hata(403, "Bu liste merkezden dağıtılamaz (lisans izni yok).");
            return Results.Json(new { yil = L(d, "yil"), kurum = S(d, "kurum"), ad = S(d, "ad"), donem = S(d, "donem"), lisans = S(d, "lisans"), kalemler = d["kalemler"]?.DeepClone() ?? new JsonArray() });
        });

        // Yardım Merkezi: klasördeki her *.json bir makale (YardimMakale alanları ve gösterildiği ekranların anahtarları, "ekranlar").
        app.MapGet("api/ym/v1/yardim", (string? ekran, string? q) => Results.Json(new { makaleler = Makaleler(yardim, ekran, q) }));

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

    /// <summary>Listenin numarası dosya adından türer (başka dosya eklenince değişmez); Zaman dosyanın son yazıldığı an.</summary>
    static List<(int No, JsonObject D, long Zaman)> PozListeleri(string klasor) => !Directory.Exists(klasor) ? [] :
        Directory.GetFiles(klasor, "*.json").Order(StringComparer.Ordinal)
            .Select(d => (No(Path.GetFileName(d)), JsonNode.Parse(File.ReadAllText(d)) as JsonObject ?? new JsonObject(), Zaman(d))).ToList();

    /// <summary>Aynı kurum ve addaki listeler tek kaynağın sürümleridir (kaynak numarası kurum ve addan); her liste bir yayındır,
    /// yayının ve sürümün numarası listenin numarası.</summary>
    static object PozKatalog(string klasor)
    {
        var l = PozListeleri(klasor);
        int Kaynak(JsonObject d) => No(S(d, "kurum") + "\n" + S(d, "ad"));
        return new
        {
            kaynaklar = l.GroupBy(x => Kaynak(x.D)).Select(k =>
            {
                var d = k.First().D;
                return new
                {
                    id = k.Key, kurum = S(d, "kurum"), ad = S(d, "ad"), turAd = S(d, "turAd"), sayfa = S(d, "sayfa"),
                    lisans = S(d, "lisans"), lisansAd = S(d, "lisansAd"), dagitilabilir = S(d, "lisans") == "izin_verildi",
                    aciklama = S(d, "aciklama"), kontrol = "",
                    surumler = k.Select(x => new { id = x.No, yil = L(x.D, "yil"), donem = S(x.D, "donem"), kayit = (x.D["kalemler"] as JsonArray)?.Count ?? 0 }),
                };
            }),
            yayinlar = l.Select(x => new
            {
                id = x.No, kaynak = Kaynak(x.D), kurum = S(x.D, "kurum"), baslik = S(x.D, "ad"), tur = S(x.D, "turAd"),
                yil = x.D["yil"] is null ? (long?)null : L(x.D, "yil"), donem = S(x.D, "donem"), dosyaTuru = S(x.D, "dosyaTuru"),
                url = S(x.D, "url"), sayfa = S(x.D, "sayfa"), gecerlilik = S(x.D, "gecerlilik"), yayin = S(x.D, "yayin"),
                lisans = S(x.D, "lisans"), lisansAd = S(x.D, "lisansAd"), nasil = S(x.D, "nasil"), bulundu = x.Zaman,
            }),
        };
    }

    /// <summary>ekran verilince o ekranın makaleleri; q verilince başlık, özet ya da gövdesinde q'nun her sözcüğü geçenler
    /// (büyük/küçük harf ayrılmaz). Adresi olmayan makalenin adresi yardim/&lt;dosya adı&gt;.</summary>
    static IEnumerable<object> Makaleler(string klasor, string? ekran, string? q)
    {
        var tr = new CultureInfo("tr-TR").CompareInfo;
        var sozcukler = (q ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return (Directory.Exists(klasor) ? Directory.GetFiles(klasor, "*.json") : []).Order(StringComparer.Ordinal)
            .Select(d => (d, m: JsonNode.Parse(File.ReadAllText(d)) as JsonObject ?? new JsonObject()))
            .Where(x => ekran is not null ? (x.m["ekranlar"] as JsonArray)?.Any(e => (string?)e == ekran) == true
                : sozcukler.Length > 0 && sozcukler.All(s => tr.IndexOf($"{S(x.m, "baslik")} {S(x.m, "ozet")} {S(x.m, "govde")}", s, CompareOptions.IgnoreCase) >= 0))
            .Select(x => new
            {
                baslik = S(x.m, "baslik"), ozet = S(x.m, "ozet"), govde = S(x.m, "govde"),
                url = S(x.m, "url") is { Length: > 0 } u ? u : "yardim/" + Path.GetFileNameWithoutExtension(x.d),
                kategori = S(x.m, "kategori"), guncelleme = L(x.m, "guncelleme") is > 0 and var g ? g : Zaman(x.d),
            });
    }

    /// <summary>Metinden kalıcı numara (1…int.MaxValue): aynı metin her çalışmada aynı numarayı verir.</summary>
    static int No(string s) => (int)(BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(s))) % int.MaxValue) + 1;
    static long Zaman(string dosya) => new DateTimeOffset(File.GetLastWriteTimeUtc(dosya)).ToUnixTimeMilliseconds();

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
