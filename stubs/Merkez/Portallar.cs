// Stand-in for the maker's central server (MIVODOR merkezi): customer portal (musteri/…), web site (site/…), dealer portal, and their other side (karsi/…).
using System.Text.Json.Nodes;
using static WelvoLia.Merkez.MerkezSunucu;

namespace WelvoLia.Merkez;

internal sealed class MusteriPortal
{
    public bool Acik;
    public long Surum, YayinAt;
    public JsonArray Cariler = [];
    /// <summary>Cari → hesap (MpHesap biçiminde).</summary>
    public readonly Dictionary<int, JsonObject> Hesaplar = new();
    public readonly List<JsonObject> Talepler = new();
}

internal sealed class WebSite
{
    public int YayinNo;
    public long YayinAt;
    public bool UyeYayin;
    public readonly List<SiteSurumu> Surumler = new();
    public readonly List<JsonObject> Alanlar = new();
    public readonly List<JsonObject> Kayitlar = new();
}

internal sealed class BayiPortal
{
    public long Surum, YayinAt;
    public JsonArray Urunler = [], Fiyatlar = [];
    public string IptalAsama = "alindi";
    /// <summary>Cari → hesap (ByHesap biçiminde).</summary>
    public readonly Dictionary<int, JsonObject> Hesaplar = new();
    /// <summary>Siparişler (BySiparis biçiminde; "sahip" alanı sahiplenen cihazdır, istemciye sahipBen olarak gider).</summary>
    public readonly List<JsonObject> Siparisler = new();
    /// <summary>Sipariş numarası → açık iptal talebi.</summary>
    public readonly Dictionary<long, JsonObject> IptalTalepleri = new();
    public readonly List<JsonObject> Kayitlar = new();

    public void Kayit(string kim, string olay, string ayrinti) =>
        Kayitlar.Add(new JsonObject { ["at"] = Simdi, ["kim"] = kim, ["olay"] = olay, ["ayrinti"] = ayrinti });
}

internal sealed record SiteSurumu(int No, string Ozet, string Not, long At, long Boyut, JsonObject Paket, Dictionary<string, byte[]> Medya);

internal static class Portallar
{
    const long Gun = 86_400_000;

    public static void Bagla(WebApplication app)
    {
        Musteri(app);
        Site(app);
        Bayi(app);

        // Davet bağlantısı (tek kullanımlık, 7 gün): müşteri ya da bayi açınca hesabı kurulmuş sayılır.
        Get(app, "karsi/{no:int}/davet/{kod}", (f, c) =>
        {
            var kod = (string)c.Request.RouteValues["kod"]!;
            var davetler = c.RequestServices.GetRequiredService<Depo>().Davetler;
            if (!davetler.TryGetValue(kod, out var d) || d.F != f) return Hata(404, "Davet bulunamadı.");
            var h = d.Portal == "musteri" ? f.Musteri.Hesaplar.GetValueOrDefault(d.Cari) : f.Bayi.Hesaplar.GetValueOrDefault(d.Cari);
            if (h is null || L(h, "davetBitis") < Simdi) return Hata(404, "Davetin süresi doldu.");
            davetler.Remove(kod);
            h["kuruldu"] = 1; h["sonGiris"] = Simdi;
            if (d.Portal == "bayi") f.Bayi.Kayit($"bayi:{d.Cari}", "davet", "hesap kuruldu");
            return Tamam();
        });
    }

    /// <summary>Hesabı açar ya da günceller; yeni hesapta ya da istenince yeni davet bağlantısı döner (eskisi geçersiz olur).</summary>
    static string? HesapYaz(Firma f, string portal, Dictionary<int, JsonObject> hesaplar, int cari, JsonObject alanlar, bool davetYenile, HttpContext c)
    {
        var yeni = !hesaplar.TryGetValue(cari, out var h);
        if (yeni) hesaplar[cari] = h = new JsonObject { ["cari"] = cari, ["kuruldu"] = 0, ["davetBitis"] = 0L, ["sonGiris"] = 0L };
        foreach (var (k, v) in alanlar) h![k] = v?.DeepClone();
        if (!yeni && !davetYenile) return null;
        var davetler = c.RequestServices.GetRequiredService<Depo>().Davetler;
        foreach (var eski in davetler.Where(x => x.Value.F == f && x.Value.Portal == portal && x.Value.Cari == cari).Select(x => x.Key).ToList())
            davetler.Remove(eski);
        // Kod gizli değildir: bu sunucu jeton üretmez.
        var kod = $"{f.No}-{portal}-{cari}-{Simdi}";
        davetler[kod] = (f, portal, cari);
        h!["davetBitis"] = Simdi + 7 * Gun;
        return $"{Taban(c)}karsi/{f.No}/davet/{kod}";
    }

    // ---- müşteri portalı

    static void Musteri(WebApplication app)
    {
        app.FirmaPost("musteri/durum", (g, f, c) =>
        {
            var m = f.Musteri;
            return Results.Json(new { acik = m.Acik, surum = m.Surum, yayinAt = m.YayinAt, adres = $"{Taban(c)}karsi/{f.No}/musteri",
                hesap = m.Hesaplar.Count, acikTalep = m.Talepler.Count(t => S(t, "durum") == "acik") });
        });
        app.FirmaPost("musteri/yayinla", (g, f, _) =>
        {
            var m = f.Musteri;
            if (!B(g, "onay")) return Hata(400, "Yayın için açık onay gerekir.");
            if (L(g, "surum") <= m.Surum) return Hata(409, "Sunucuda daha yeni bir yayın var; yeniden yayınlayın.");
            m.Acik = true; m.Surum = L(g, "surum"); m.YayinAt = Simdi;
            m.Cariler = g["cariler"]?.DeepClone() as JsonArray ?? [];
            return Tamam();
        });
        app.FirmaPost("musteri/kapat", (g, f, _) =>
        {
            f.Musteri.Acik = false; f.Musteri.Cariler = [];
            return Tamam();
        });
        app.FirmaPost("musteri/hesap", (g, f, c) =>
        {
            var alanlar = new JsonObject { ["ad"] = S(g, "ad"), ["eposta"] = S(g, "eposta"), ["aktif"] = B(g, "aktif") ? 1 : 0, ["talep"] = B(g, "talep") ? 1 : 0 };
            return Results.Json(new { davet = HesapYaz(f, "musteri", f.Musteri.Hesaplar, (int)L(g, "cari"), alanlar, B(g, "davetYenile"), c) });
        });
        app.FirmaPost("musteri/hesaplar", (g, f, _) => Results.Json(new { hesaplar = f.Musteri.Hesaplar.Values.OrderBy(h => L(h, "cari")) }));
        app.FirmaPost("musteri/talepler", (g, f, _) => Results.Json(new { talepler = f.Musteri.Talepler.Where(t => L(t, "id") > L(g, "sonra")) }));
        app.FirmaPost("musteri/talep-yanit", (g, f, _) =>
        {
            var t = f.Musteri.Talepler.FirstOrDefault(x => L(x, "id") == L(g, "id"));
            if (t is null) return Hata(404, "Talep bulunamadı.");
            t["durum"] = S(g, "durum"); t["yanit"] = S(g, "yanit");
            return Tamam();
        });

        // Karşı taraf: müşterinin gördüğü yayın ve talepleri; yeni talep.
        Get(app, "karsi/{no:int}/musteri/{cari:int}", (f, c) =>
        {
            var cari = Rota(c, "cari");
            if (!f.Musteri.Acik) return Hata(404, "Portal yayında değil.");
            if (f.Musteri.Hesaplar.GetValueOrDefault(cari) is not { } h || L(h, "aktif") != 1) return Hata(404, "Hesap yok.");
            return Results.Json(new { cari = f.Musteri.Cariler.FirstOrDefault(x => L(x, "cari") == cari), talepler = f.Musteri.Talepler.Where(t => L(t, "cari") == cari) });
        });
        KarsiPost(app, "karsi/{no:int}/musteri/{cari:int}/talep", (f, cari, g) =>
        {
            if (f.Musteri.Hesaplar.GetValueOrDefault(cari) is not { } h || L(h, "aktif") != 1 || L(h, "talep") != 1)
                return Hata(403, "Bu müşteri talep açamaz.");
            var id = f.Musteri.Talepler.Count + 1;
            f.Musteri.Talepler.Add(new JsonObject { ["id"] = id, ["cari"] = cari, ["at"] = Simdi, ["konu"] = S(g, "konu"), ["metin"] = S(g, "metin"),
                ["ilgili"] = S(g, "ilgili"), ["durum"] = "acik", ["yanit"] = "" });
            return Results.Json(new { id });
        });
    }

    // ---- web sitesi

    static void Site(WebApplication app)
    {
        static void Kayit(WebSite s, string olay, string ayrinti) =>
            s.Kayitlar.Add(new JsonObject { ["at"] = Simdi, ["kim"] = "firma", ["olay"] = olay, ["ayrinti"] = ayrinti });
        static JsonObject? Alan(WebSite s, string ad) => s.Alanlar.FirstOrDefault(a => S(a, "ad") == ad.Trim().ToLowerInvariant());

        app.FirmaPost("site/durum", (g, f, c) =>
        {
            var s = f.Site;
            return Results.Json(new
            {
                adres = $"{Taban(c)}karsi/{f.No}/site", yayinNo = s.YayinNo, yayinAt = s.YayinAt, uyeYayin = s.UyeYayin,
                surumler = s.Surumler.Select(v => new { no = v.No, ozet = v.Ozet, not = v.Not, at = v.At, boyut = v.Boyut, yayinda = v.No == s.YayinNo }),
                alanlar = s.Alanlar,
            });
        });
        app.FirmaPost("site/yukle", (g, f, c) =>
        {
            if (g["paket"] is not JsonObject paket) return Hata(400, "Site paketi okunamadı.");
            var medya = new Dictionary<string, byte[]>();
            try { foreach (var m in g["medya"] as JsonArray ?? []) medya[S(m, "ad")] = Convert.FromBase64String(S(m, "veri")); }
            catch (FormatException) { return Hata(400, "Görsel verisi okunamadı."); }
            var s = f.Site;
            var no = s.Surumler.Count + 1;
            var ozet = $"{(paket["sayfalar"] as JsonArray)?.Count ?? 0} sayfa, {(paket["urunler"] as JsonArray)?.Count ?? 0} ürün, {medya.Count} görsel";
            s.Surumler.Add(new SiteSurumu(no, ozet, S(g, "not"), Simdi, paket.ToJsonString().Length + medya.Values.Sum(v => (long)v.Length), (JsonObject)paket.DeepClone(), medya));
            Kayit(s, "yukle", $"sürüm {no}: {ozet}");
            return Results.Json(new { no, ozet, onizleme = $"{Taban(c)}karsi/{f.No}/site/{no}" });
        });
        app.FirmaPost("site/onizleme", (g, f, c) => f.Site.Surumler.Any(v => v.No == L(g, "no"))
            ? Results.Json(new { onizleme = $"{Taban(c)}karsi/{f.No}/site/{L(g, "no")}" }) : Hata(404, "Sürüm bulunamadı."));
        app.FirmaPost("site/yayinla", (g, f, _) =>
        {
            var s = f.Site;
            if (!s.Surumler.Any(v => v.No == L(g, "no"))) return Hata(404, "Sürüm bulunamadı.");
            s.YayinNo = (int)L(g, "no"); s.YayinAt = Simdi;
            Kayit(s, "yayinla", $"sürüm {s.YayinNo} yayında");
            return Results.Json(new { yayinNo = s.YayinNo });
        });
        app.FirmaPost("site/kaldir", (g, f, _) =>
        {
            f.Site.YayinNo = 0;
            Kayit(f.Site, "kaldir", "site yayından kaldırıldı");
            return Tamam();
        });
        app.FirmaPost("site/alan-ekle", (g, f, _) =>
        {
            var a = Alan(f.Site, S(g, "ad"));
            if (a is null)
            {
                var ad = S(g, "ad").Trim().ToLowerInvariant();
                f.Site.Alanlar.Add(a = new JsonObject { ["ad"] = ad, ["ssl"] = "", ["sslNot"] = "", ["txtAd"] = "_mivodor." + ad,
                    ["txtDeger"] = $"mivodor-dogrulama={f.No}-{ad}", ["dogrulandi"] = false });
                Kayit(f.Site, "alan-ekle", ad);
            }
            return Results.Json(new { ad = S(a, "ad"), txtAd = S(a, "txtAd"), txtDeger = S(a, "txtDeger") });
        });
        // Bu sunucu DNS sorgulamaz: TXT kaydı hiç bulunmuş sayılmaz.
        app.FirmaPost("site/alan-dogrula", (g, f, _) => Alan(f.Site, S(g, "ad")) is null ? Hata(404, "Alan bulunamadı.")
            : Results.Json(new { ok = false, mesaj = "TXT kaydı bulunamadı (bu sunucu DNS sorgulamaz)." }));
        app.FirmaPost("site/alan-sil", (g, f, _) =>
        {
            if (Alan(f.Site, S(g, "ad")) is not { } a) return Hata(404, "Alan bulunamadı.");
            f.Site.Alanlar.Remove(a);
            Kayit(f.Site, "alan-sil", S(a, "ad"));
            return Tamam();
        });
        app.FirmaPost("site/ayar", (g, f, _) =>
        {
            f.Site.UyeYayin = B(g, "uyeYayin");
            return Tamam();
        });
        app.FirmaPost("site/kayitlar", (g, f, _) => Results.Json(new { kayitlar = f.Site.Kayitlar }));

        // Karşı taraf: ziyaretçinin gördüğü yayındaki paket, önizlemede yüklenmiş sürüm ve görselleri.
        Get(app, "karsi/{no:int}/site", (f, _) => f.Site.Surumler.FirstOrDefault(v => v.No == f.Site.YayinNo) is { } v
            ? Results.Json(v.Paket) : Hata(404, "Site yayında değil."));
        Get(app, "karsi/{no:int}/site/{surum:int}", (f, c) => f.Site.Surumler.FirstOrDefault(v => v.No == Rota(c, "surum")) is { } v
            ? Results.Json(v.Paket) : Hata(404, "Sürüm bulunamadı."));
        Get(app, "karsi/{no:int}/site/{surum:int}/medya/{ad}", (f, c) =>
            f.Site.Surumler.FirstOrDefault(v => v.No == Rota(c, "surum"))?.Medya.GetValueOrDefault((string)c.Request.RouteValues["ad"]!) is { } b
                ? Results.Bytes(b, "application/octet-stream") : Hata(404, "Görsel bulunamadı."));
    }

    // ---- bayi portalı

    static void Bayi(WebApplication app)
    {
        app.FirmaPost("bayi/durum", (g, f, c) =>
        {
            var b = f.Bayi;
            return Results.Json(new { surum = b.Surum, yayinAt = b.YayinAt, urun = b.Urunler.Count, hesap = b.Hesaplar.Count,
                bekleyen = b.Siparisler.Count(x => S(x, "durum") == "gonderildi"), adres = $"{Taban(c)}karsi/{f.No}/bayi" });
        });
        app.FirmaPost("bayi/yayinla", (g, f, _) =>
        {
            var b = f.Bayi;
            if (L(g, "surum") <= b.Surum) return Hata(409, "Sunucuda daha yeni bir yayın var; yeniden yayınlayın.");
            b.Surum = L(g, "surum"); b.YayinAt = Simdi; b.IptalAsama = S(g, "iptalAsama");
            b.Urunler = g["urunler"]?.DeepClone() as JsonArray ?? [];
            b.Fiyatlar = g["fiyatlar"]?.DeepClone() as JsonArray ?? [];
            b.Kayit("firma", "yayin", $"{b.Urunler.Count} ürün, {b.Fiyatlar.Count} fiyat");
            return Tamam();
        });
        app.FirmaPost("bayi/hesaplar", (g, f, _) => Results.Json(new { hesaplar = f.Bayi.Hesaplar.Values.OrderBy(h => L(h, "cari")) }));
        app.FirmaPost("bayi/hesap", (g, f, c) =>
        {
            var alanlar = new JsonObject { ["ad"] = S(g, "ad"), ["eposta"] = S(g, "eposta"), ["yetki"] = S(g, "yetki"),
                ["stokGoster"] = B(g, "stokGoster") ? 1 : 0, ["aktif"] = B(g, "aktif") ? 1 : 0 };
            f.Bayi.Kayit("firma", "hesap", $"bayi:{L(g, "cari")} · {S(g, "eposta")}");
            return Results.Json(new { davet = HesapYaz(f, "bayi", f.Bayi.Hesaplar, (int)L(g, "cari"), alanlar, B(g, "davetYenile"), c) });
        });
        app.FirmaPost("bayi/siparisler", (g, f, _) =>
        {
            var siparisler = f.Bayi.Siparisler.Where(x => L(x, "id") > L(g, "sonra")).Take(500).Select(x =>
            {
                var y = (JsonObject)x.DeepClone();
                y.Remove("sahip");
                y["sahipBen"] = S(x, "sahip") == S(g, "cihaz");
                return y;
            }).ToList();
            return Results.Json(new { siparisler, iptalTalepleri = f.Bayi.IptalTalepleri.Values });
        });
        // Gönderilmiş sipariş ilk isteyen cihaza geçer; aynı cihaz yeniden isterse yine onundur.
        app.FirmaPost("bayi/sahiplen", (g, f, _) =>
        {
            var x = f.Bayi.Siparisler.FirstOrDefault(y => L(y, "id") == L(g, "id"));
            if (x is null) return Hata(404, "Sipariş bulunamadı.");
            if (S(x, "durum") == "gonderildi") { x["durum"] = "alindi"; x["sahip"] = S(g, "cihaz"); f.Bayi.Kayit("firma", "sahiplen", $"#{L(x, "id")}"); }
            return Results.Json(new { ok = S(x, "sahip") == S(g, "cihaz") });
        });
        app.FirmaPost("bayi/durum-yaz", (g, f, _) =>
        {
            foreach (var d in g["durumlar"] as JsonArray ?? [])
            {
                if (f.Bayi.Siparisler.FirstOrDefault(y => L(y, "id") == L(d, "id")) is not { } x) continue;
                x["durum"] = S(d, "durum"); x["no"] = S(d, "no"); x["not"] = S(d, "not");
                if (B(d, "iptalTalepKapat")) f.Bayi.IptalTalepleri.Remove(L(d, "id"));
                f.Bayi.Kayit("firma", "durum", $"#{L(d, "id")} → {S(d, "durum")}");
            }
            return Tamam();
        });
        app.FirmaPost("bayi/kayitlar", (g, f, _) => Results.Json(new { kayitlar = f.Bayi.Kayitlar }));

        // Karşı taraf: bayinin gördüğü katalog (kendi fiyatıyla) ve siparişleri; yeni sipariş ve iptal talebi.
        static JsonObject? Hesap(Firma f, int cari) => f.Bayi.Hesaplar.GetValueOrDefault(cari) is { } h && L(h, "aktif") == 1 ? h : null;
        static JsonNode? Fiyat(Firma f, int cari, long urun) => f.Bayi.Fiyatlar.FirstOrDefault(x => L(x, "cari") == cari && L(x, "urun") == urun);
        Get(app, "karsi/{no:int}/bayi/{cari:int}", (f, c) =>
        {
            var cari = Rota(c, "cari");
            if (Hesap(f, cari) is not { } h) return Hata(404, "Hesap yok.");
            var urunler = f.Bayi.Urunler.Where(u => Fiyat(f, cari, L(u, "id")) is not null).Select(u =>
            {
                var y = (JsonObject)u!.DeepClone();
                if (L(h, "stokGoster") != 1) { y.Remove("stok"); y.Remove("stokMiktar"); }
                y["fiyat"] = Fiyat(f, cari, L(u, "id"))!.DeepClone();
                return y;
            });
            return Results.Json(new { urunler, siparisler = f.Bayi.Siparisler.Where(x => L(x, "cari") == cari).Select(x => { var y = (JsonObject)x.DeepClone(); y.Remove("sahip"); return y; }) });
        });
        KarsiPost(app, "karsi/{no:int}/bayi/{cari:int}/siparis", (f, cari, g) =>
        {
            if (Hesap(f, cari) is not { } h || S(h, "yetki") != "siparis") return Hata(403, "Bu bayi sipariş veremez.");
            var satirlar = new JsonArray();
            long toplam = 0;
            foreach (var s in g["satirlar"] as JsonArray ?? [])
            {
                var miktar = s?["miktar"] is JsonValue m && m.TryGetValue<decimal>(out var md) ? md : 0;
                if (Fiyat(f, cari, L(s, "urun")) is not { } fy || miktar <= 0) return Hata(400, $"Ürün {L(s, "urun")} bu bayiye yayında değil ya da miktar geçersiz.");
                toplam += (long)Math.Round(L(fy, "net") * miktar, MidpointRounding.AwayFromZero);
                satirlar.Add(new JsonObject { ["urun"] = L(s, "urun"), ["miktar"] = miktar });
            }
            if (satirlar.Count == 0) return Hata(400, "Sipariş boş.");
            var id = f.Bayi.Siparisler.Count + 1L;
            f.Bayi.Siparisler.Add(new JsonObject { ["id"] = id, ["cari"] = cari, ["durum"] = "gonderildi", ["sahip"] = "", ["toplam"] = toplam,
                ["aciklama"] = S(g, "aciklama"), ["satirlar"] = satirlar, ["no"] = "", ["not"] = "" });
            f.Bayi.Kayit($"bayi:{cari}", "siparis", $"#{id} · {satirlar.Count} satır · {toplam} kuruş");
            return Results.Json(new { id, toplam });
        });
        // İptal talebi firmanın koyduğu aşamaya kadar açılabilir: "yok" hiç, "alindi" firma onaylayana, "onaylandi" sevke kadar.
        KarsiPost(app, "karsi/{no:int}/bayi/{cari:int}/iptal", (f, cari, g) =>
        {
            var x = f.Bayi.Siparisler.FirstOrDefault(y => L(y, "id") == L(g, "id") && L(y, "cari") == cari);
            if (x is null) return Hata(404, "Sipariş bulunamadı.");
            string[] acik = f.Bayi.IptalAsama switch
            {
                "alindi" => ["gonderildi", "alindi", "onay_bekliyor"],
                "onaylandi" => ["gonderildi", "alindi", "onay_bekliyor", "onaylandi"],
                _ => [],
            };
            if (!acik.Contains(S(x, "durum"))) return Hata(403, "Bu aşamada iptal talebi gönderilemez.");
            f.Bayi.IptalTalepleri[L(x, "id")] = new JsonObject { ["id"] = L(x, "id"), ["at"] = Simdi, ["neden"] = S(g, "neden") };
            f.Bayi.Kayit($"bayi:{cari}", "iptal-talebi", $"#{L(x, "id")}: {S(g, "neden")}");
            return Tamam();
        });
    }

    // ---- karşı taraf yardımcıları: firma yol içindeki numarasıyla bilinir

    static int Rota(HttpContext c, string ad) => int.Parse((string)c.Request.RouteValues[ad]!);

    static Firma? Numarali(HttpContext c) => c.RequestServices.GetRequiredService<Depo>().Firmalar.Values.FirstOrDefault(f => f.No == Rota(c, "no"));

    static void Get(WebApplication app, string yol, Func<Firma, HttpContext, IResult> isle) =>
        app.MapGet(yol, (HttpContext c) => { lock (c.RequestServices.GetRequiredService<Depo>()) return Numarali(c) is { } f ? isle(f, c) : Hata(404, "Firma bulunamadı."); });

    static void KarsiPost(WebApplication app, string yol, Func<Firma, int, JsonObject, IResult> isle) =>
        app.Post(yol, (g, c) => Numarali(c) is { } f ? isle(f, Rota(c, "cari"), g) : Hata(404, "Firma bulunamadı."));
}
