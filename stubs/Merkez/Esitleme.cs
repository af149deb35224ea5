// Stand-in for the maker's central server (MIVODOR merkezi): the shared ledger for sync (esitle/…), as MerkezEsitleme reads it.
using System.Text.Json.Nodes;
using static WelvoLia.Merkez.MerkezSunucu;

namespace WelvoLia.Merkez;

/// <summary>Bir firmanın ortak defteri: her kaydın son hâli (şifreli, sunucu okumaz), sıra numarası, kimlik kirası ve sayaçlar.</summary>
internal sealed class Defter
{
    public string Epoch = "";
    public bool Kuruldu;
    public string? Anahtar;
    /// <summary>Süren ilk kurulumu yapan cihaz ve başlama anı.</summary>
    public string KuranCihaz = "";
    public long KurulumAt;
    public long Seq;
    public int SonrakiId = 1;
    public readonly Dictionary<(string T, int Id), DefterKaydi> Kayitlar = new();
    /// <summary>Tekil dizin anahtarı → onu tutan kayıt.</summary>
    public readonly Dictionary<string, (string T, int Id)> Tekil = new();
    public readonly Dictionary<string, int> Sayaclar = new();
    /// <summary>İşlenmiş paketlerin yanıtı: aynı paket yeniden gelirse aynı yanıt döner.</summary>
    public readonly Dictionary<string, JsonObject> Paketler = new();
    public JsonNode? Uyeler;
    public string Kip = "";

    public bool KurulumSuruyor(string cihaz) =>
        KuranCihaz != "" && KuranCihaz != cihaz && Simdi - KurulumAt < 600_000;

    public void Yaz(JsonNode d, long rev)
    {
        var k = (S(d, "t"), (int)L(d, "id"));
        if (Kayitlar.TryGetValue(k, out var eski)) foreach (var a in eski.Anahtarlar) Tekil.Remove(a);
        var y = new DefterKaydi(k.Item1, k.Item2, rev, B(d, "sil"), B(d, "sil") ? null : S(d, "veri"),
            B(d, "sil") ? [] : (d["anahtarlar"] as JsonArray ?? []).Select(a => a?.GetValue<string>() ?? "").Where(a => a != "").ToList());
        Kayitlar[k] = y;
        foreach (var a in y.Anahtarlar) Tekil[a] = k;
    }
}

internal sealed record DefterKaydi(string T, int Id, long Rev, bool Sil, string? Veri, List<string> Anahtarlar);

internal static class Esitleme
{
    const string Sifirlandi = "Ortak veri sunucuda yeniden kuruldu.";

    public static void Bagla(WebApplication app)
    {
        app.FirmaPost("esitle/durum", (g, f, _) =>
        {
            var d = f.Defter;
            if (d.Kuruldu) return Results.Json(new { kuruldu = true, epoch = d.Epoch, anahtar = d.Anahtar });
            return Results.Json(new { kuruldu = false, epoch = "", kurulum = new { baskaCihaz = d.KurulumSuruyor(S(g, "cihaz")) } });
        });

        // İlk kurulum paketlerle gelir: anahtarlı ilk paket defteri baştan başlatır, "son" paket kurar.
        app.FirmaPost("esitle/kur", (g, f, _) =>
        {
            var d = f.Defter; var cihaz = S(g, "cihaz");
            if (g["anahtar"] is not null)
            {
                if (d.KurulumSuruyor(cihaz)) return Hata(409, "Başka bir bilgisayar bu firmanın ortak verisini şu an kuruyor.");
                d.Kayitlar.Clear(); d.Tekil.Clear(); d.Paketler.Clear(); d.Sayaclar.Clear();
                d.Epoch = S(g, "epoch"); d.Anahtar = S(g, "anahtar"); d.Kuruldu = false; d.Seq = 0; d.SonrakiId = 1;
                d.KuranCihaz = cihaz; d.KurulumAt = Simdi;
                if (g["sayaclar"] is JsonObject sy) foreach (var (k, _) in sy) d.Sayaclar[k] = (int)L(sy, k);
            }
            else if (d.KuranCihaz != cihaz || d.Epoch != S(g, "epoch"))
                return Hata(409, "Süren bir kurulum yok; kurulumu baştan başlatın.");
            foreach (var s in g["satirlar"] as JsonArray ?? []) d.Yaz(s!, ++d.Seq);
            d.SonrakiId = Math.Max(d.SonrakiId, (int)L(g, "enBuyukId") + 1);
            if (B(g, "son")) { d.Kuruldu = true; d.KuranCihaz = ""; }
            return Results.Json(new { seq = d.Seq, kuruldu = d.Kuruldu });
        });

        app.FirmaPost("esitle/kira", (g, f, _) =>
        {
            var d = f.Defter;
            if (!d.Kuruldu) return Hata(409, "Ortak defter kurulu değil.");
            var bas = d.SonrakiId;
            d.SonrakiId += (int)Math.Clamp(L(g, "adet"), 1, 100_000);
            return Results.Json(new { bas, bit = d.SonrakiId });
        });

        app.FirmaPost("esitle/sayac", (g, f, _) =>
        {
            var d = f.Defter;
            if (!d.Kuruldu) return Hata(409, "Ortak defter kurulu değil.");
            var a = S(g, "anahtar");
            return Results.Json(new { n = d.Sayaclar[a] = d.Sayaclar.GetValueOrDefault(a) + 1 });
        });

        // Gönderim: doğrudan gönderimde (zorla=false) başka cihazın değiştirdiği kayıt ya da tutulmuş tekil anahtar
        // paketin tamamını 409 ile geri çevirir; kuyruktan gönderimde (zorla=true) kayıt üzerine yazılır (ezdi),
        // tekil anahtar çakışması ise yalnız o kaydı reddeder.
        app.FirmaPost("esitle/gonder", (g, f, _) =>
        {
            var d = f.Defter;
            if (!d.Kuruldu || S(g, "epoch") != d.Epoch) return Results.Json(new { error = Sifirlandi, sifirla = true }, statusCode: 409);
            var paket = S(g, "paket");
            if (d.Paketler.TryGetValue(paket, out var onceki)) return Results.Json(onceki);
            var liste = (g["degisiklikler"] as JsonArray ?? []).Select(x => x!).ToList();
            bool Degisti(JsonNode x) => (d.Kayitlar.TryGetValue((S(x, "t"), (int)L(x, "id")), out var k) ? k.Rev : 0) != L(x, "taban");
            bool AnahtarTutulu(JsonNode x) => !B(x, "sil") && (x["anahtarlar"] as JsonArray ?? []).Any(a =>
                d.Tekil.TryGetValue(a?.GetValue<string>() ?? "", out var sahip) && sahip != (S(x, "t"), (int)L(x, "id")));
            var zorla = B(g, "zorla");
            if (!zorla)
            {
                var cakisan = liste.Where(x => Degisti(x) || AnahtarTutulu(x)).Select(x => new { t = S(x, "t"), id = L(x, "id") }).ToList();
                if (cakisan.Count > 0)
                    return Results.Json(new { error = "Kayıt başka bir bilgisayarda değişti ya da aynı kod / numara orada kullanıldı.", cakisma = cakisan }, statusCode: 409);
            }
            var sonuc = new JsonArray();
            foreach (var x in liste)
            {
                if (AnahtarTutulu(x)) { sonuc.Add(new JsonObject { ["red"] = "anahtar" }); continue; }
                var ezdi = Degisti(x);
                d.Yaz(x, ++d.Seq);
                var s = new JsonObject { ["rev"] = d.Seq };
                if (ezdi) s["ezdi"] = true;
                sonuc.Add(s);
            }
            return Results.Json(d.Paketler[paket] = new JsonObject { ["sonuc"] = sonuc });
        });

        // Alış: "sonra"dan yeni sürümlü kayıtlar sırayla; cihaz elindekileri sürümünden tanıyıp atlar.
        app.FirmaPost("esitle/al", (g, f, _) =>
        {
            var d = f.Defter;
            if (!d.Kuruldu || S(g, "epoch") != d.Epoch) return Results.Json(new { error = Sifirlandi, sifirla = true }, statusCode: 409);
            var limit = (int)Math.Clamp(L(g, "limit"), 1, 5000);
            var yeni = d.Kayitlar.Values.Where(k => k.Rev > L(g, "sonra")).OrderBy(k => k.Rev).Take(limit + 1).ToList();
            var devam = yeni.Count > limit;
            var sayfa = yeni.Take(limit).ToList();
            return Results.Json(new
            {
                satirlar = sayfa.Select(k => new { t = k.T, id = k.Id, rev = k.Rev, sil = k.Sil, veri = k.Veri }),
                seq = devam ? sayfa[^1].Rev : d.Seq,
                devam,
            });
        });

        // Üye yetkileri saklanır; bu sunucu yetki denetlemez, kipi yalnız bildirir.
        app.FirmaPost("esitle/yetki/toplu", (g, f, _) =>
        {
            f.Defter.Uyeler = g["uyeler"]?.DeepClone();
            if (B(g, "etkinlestir")) f.Defter.Kip = "sunucu";
            return Results.Json(new { kip = f.Defter.Kip });
        });
    }
}
