/*
 * Manages a company's website: pages with Markdown content and published snapshots, redirects
 * between paths, product pages, an image library stored in chunks, and upload of the assembled
 * site to a server. Pages are edited as a working copy, and publishing freezes a numbered
 * snapshot. The site package and the image list are built only from the latest snapshot of each
 * published page. Every public operation first checks the session's permission for the "web"
 * module: reads use web.gor, edits use web.yaz, and publishing, removal and domain actions use
 * web.yayin. Each change is written with SaveChanges, and most are also logged through Db.Kaydet.
 */
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Firma web sayfaları — firma sitesi için sayfa-ağaç modeli.
/// Sayfa = yol + Markdown tabanlı içerik.
/// Yazılırken durum = Taslak (ziyaretçi görmez); yayına alınınca sürüm atanır ve içerik donar (geri alınabilir).
/// </summary>
public sealed partial class WebYonetimServisi : ServisTemeli
{
    /// <summary>
    /// Per-image upload limit in bytes (2 × 1024 × 1024).
    /// </summary>
    public const long GorselSiniri = 2_097_152;
    /// <summary>
    /// Limit on the combined size of all images in one site package (20 × 1024 × 1024);
    /// PaketGorselleri enforces it.
    /// </summary>
    public const long SurumGorselSiniri = 20_971_520;
    /// <summary>
    /// Chunk size for stored image data; GorselEkle splits and GorselVeri reassembles with it.
    /// </summary>
    private const int GorselParca = 524_288;

    public WebYonetimServisi(FirmaDb db, Oturum o) : base(db, o) { }
    void Gor() => O.Gor("web", "web.gor"); void Yaz() => O.Yaz("web", "web.yaz");

    /// <summary>
    /// Any value other than Taslak or Yayinda is shown as "Kaldırıldı".
    /// </summary>
    public static string DurumAd(WebSayfaDurumu d) => d switch { WebSayfaDurumu.Taslak => "Taslak", WebSayfaDurumu.Yayinda => "Yayında", _ => "Kaldırıldı" };

    // sayfa yolu: /hizmetler, /hizmetler/web-sitesi ... küçük harf, rakam ve tire; kök hep /
    [GeneratedRegex(@"^/([a-z0-9]+(-[a-z0-9]+)*)(/[a-z0-9]+(-[a-z0-9]+)*)*$|^/$")] private static partial Regex YolKalibi();
    /// <summary>
    /// Captures a Markdown link target that starts with "/", stopping at ")", whitespace, "#" or
    /// "?"; "[x](/hizmetler/#a)" captures "/hizmetler/".
    /// </summary>
    [GeneratedRegex(@"\]\((/[^)\s#?]*)")] private static partial Regex IcBaglanti();
    /// <summary>
    /// Normalises free text into a path: Turkish lower-casing, Turkish letters folded to ASCII,
    /// each segment's non-alphanumeric runs turned into "-" with edge dashes trimmed, and empty
    /// segments dropped. "Hizmetler / Web Sitesi!" becomes "/hizmetler/web-sitesi", and null or
    /// blank input becomes "/".
    /// </summary>
    public static string YolYap(string s)
    {
        var parcalar = (s ?? "").Trim().ToLower(new System.Globalization.CultureInfo("tr-TR")).Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u').Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c')
            .Split('/', StringSplitOptions.RemoveEmptyEntries).Select(p => Regex.Replace(Regex.Replace(p, @"[^a-z0-9]+", "-"), @"^-+|-+$", "")).Where(p => p != "");
        return "/" + string.Join("/", parcalar);
    }

    /// <summary>
    /// Creates the page when Id is 0, otherwise updates it. Only the working copy changes; Durum
    /// and Surum stay as they are, so the published snapshot is unaffected until Yayinla runs
    /// again.
    /// </summary>
    public WebSayfa SayfaKaydet(WebSayfa g)
    {
        // A blank Yol falls back to the title, so a page titled "Hakkımızda" gets "/hakkimizda".
        Yaz(); var yol = YolYap(string.IsNullOrWhiteSpace(g.Yol) ? g.Baslik : g.Yol);
        if (!YolKalibi().IsMatch(yol)) throw Hata("Sayfa yolu geçersiz.");
        if (string.IsNullOrWhiteSpace(g.Baslik)) throw Hata("Sayfa başlığını yazın.");
        // Paths are unique across pages; the Id test lets a page keep its own path.
        if (Db.WebSayfalari.Any(x => x.Yol == yol && x.Id != g.Id)) throw Hata(yol + " yolu başka sayfada.");
        // An active redirect source cannot also be a page path, or the redirect would shadow the
        // page.
        if (Db.WebYonlendirmeleri.Any(x => x.Aktif && x.Eski == yol)) throw Hata(yol + " için yönlendirme var; önce yönlendirmeyi kaldırın.");
        if ((g.Icerik ?? "").Length > 100_000) throw Hata("İçerik çok uzun (100.000 karakter).");
        var e = g.Id == 0 ? Db.WebSayfalari.Add(new()).Entity : Bul<WebSayfa>(g.Id, "Sayfa");
        var eskiYol = e.Yol; e.Yol = yol; e.Baslik = Temiz(g.Baslik, 160); e.Icerik = g.Icerik ?? ""; e.SeoBaslik = Temiz(g.SeoBaslik, 120); e.SeoAciklama = Temiz(g.SeoAciklama, 320); e.Menude = g.Menude; e.Sira = g.Sira;
        Db.SaveChanges();
        // Runs after SaveChanges, so the page already has its new path and YonlendirmeEkle's
        // published-path check no longer matches the old one. A redirect is added only for
        // existing pages that have been published at least once (Surum > 0).
        if (g.Id != 0 && eskiYol != "" && eskiYol != yol && e.Surum > 0) YonlendirmeEkle(eskiYol, yol);  // yayındaki sayfa taşınınca otomatik yönlendirme
        return e;
    }

    /// <summary>Sayfayı yayına al: seo denetle (kritik), sonra sürüm dondur ve durum Yayında.</summary>
    public WebSayfaSurum Yayinla(int id)
    {
        // Publishing needs web.yayin rather than web.yaz.
        O.Yaz("web", "web.yayin");
        // Only warnings whose message starts with "Yok", meaning a missing SEO title or
        // description, block publishing. Length, broken-link and image warnings from Denetle do
        // not.
        var e = Bul<WebSayfa>(id, "Sayfa"); var uy = Denetle(e).Where(x => x.Mesaj.StartsWith("Yok")).ToList();
        if (uy.Count > 0) throw Hata("Yayın öncesi: " + string.Join("; ", uy.Select(x => x.Alan + " " + x.Mesaj.ToLowerInvariant())));
        // Surum is incremented before the snapshot, so a page at version 2 gets snapshot No 3 and
        // Surum 3.
        e.Surum += 1; e.Durum = WebSayfaDurumu.Yayinda; e.YayinZamani = Simdi;
        // The snapshot copies the current working fields; SitePaketi later reads only these
        // snapshot values.
        var s = Db.WebSayfaSurumleri.Add(new WebSayfaSurum { SayfaId = e.Id, No = e.Surum, Baslik = e.Baslik, Icerik = e.Icerik, SeoBaslik = e.SeoBaslik, SeoAciklama = e.SeoAciklama, Zaman = Simdi, Yapan = O.Kullanici.AdSoyad }).Entity;
        Db.SaveChanges(); Db.Kaydet("web.yayin", "WebSayfa", e.Yol, $"sürüm {e.Surum}"); return s;
    }

    /// <summary>
    /// Restores a snapshot's content into the working copy only. Surum and Durum are untouched, so
    /// the site keeps serving the latest snapshot until the page is published again.
    /// </summary>
    public void SurumeDon(int sayfaId, int surumNo)
    {
        Yaz(); var e = Bul<WebSayfa>(sayfaId, "Sayfa");
        var s = Db.WebSayfaSurumleri.AsNoTracking().FirstOrDefault(x => x.SayfaId == e.Id && x.No == surumNo) ?? throw Hata("Sürüm bulunamadı.");
        e.Baslik = s.Baslik; e.Icerik = s.Icerik; e.SeoBaslik = s.SeoBaslik; e.SeoAciklama = s.SeoAciklama; Db.SaveChanges();  // durum aynı kalır
    }
    /// <summary>
    /// Removal hides the page and takes it out of the menu; its snapshots and Surum stay.
    /// </summary>
    public void Kaldir(int id) { O.Yaz("web", "web.yayin"); var e = Bul<WebSayfa>(id, "Sayfa"); e.Durum = WebSayfaDurumu.Kaldirildi; e.Menude = false; Db.SaveChanges(); }

    /// <summary>
    /// Menu pages come first, then pages by Sira, then by path.
    /// </summary>
    public List<WebSayfa> Sayfalar() { Gor(); return Db.WebSayfalari.AsNoTracking().OrderBy(x => x.Menude ? 0 : 1).ThenBy(x => x.Sira).ThenBy(x => x.Yol).ToList(); }
    public List<WebSayfaSurum> Surumler(int sayfaId) { Gor(); return Db.WebSayfaSurumleri.AsNoTracking().Where(x => x.SayfaId == sayfaId).OrderByDescending(x => x.No).ToList(); }

    // ---- yönlendirme
    /// <summary>Eski yoldaki ziyaretçi yeniye gönderilir. Zincirler önlenir (a→b, b→c ise a→c); yayındaki bir yol kaynak olamaz (kayıp sayfa).</summary>
    public WebYonlendirme YonlendirmeEkle(string eski, string yeni)
    {
        // Both paths go through YolYap, so "Eski Sayfa" and "/eski-sayfa" are the same source.
        Yaz(); var eskiY = YolYap(eski); var yeniY = YolYap(yeni);
        if (!YolKalibi().IsMatch(eskiY) || !YolKalibi().IsMatch(yeniY)) throw Hata("Yol geçersiz.");
        if (eskiY == yeniY) throw Hata("Eski ve yeni yol aynı.");
        // A published page's path cannot redirect away, or that page would become unreachable.
        if (Db.WebSayfalari.Any(x => x.Yol == eskiY && x.Durum == WebSayfaDurumu.Yayinda)) throw Hata(eskiY + " yayındaki bir sayfa; yönlendirilemez.");
        // All active redirects are loaded once; the chain walk and the rewrites below work on this
        // in-memory list before a single SaveChanges.
        var tablo = Db.WebYonlendirmeleri.Where(x => x.Aktif).ToList(); var vaz = yeniY; int g = 0;
        // Follows the chain from the new target to its final destination. With a→b active, adding
        // c→a stores c→b. Reaching the source again, or more than 20 hops, is treated as a loop.
        while (true) { var var_ = tablo.FirstOrDefault(x => x.Eski == vaz); if (var_ == null) break; vaz = var_.Yeni; if (vaz == eskiY || g > 20) throw Hata("Yönlendirme döngüsü olur."); g++; }
        // Redirects that currently point at the new source are repointed to the final destination.
        // With x→c active, adding c→d turns x→c into x→d, so no chain forms.
        foreach (var z in tablo.Where(x => x.Yeni == eskiY)) z.Yeni = vaz;
        // An active redirect with the same source is reused, so each active source has one row.
        var kayit = tablo.FirstOrDefault(x => x.Eski == eskiY) ?? Db.WebYonlendirmeleri.Add(new() { Eski = eskiY }).Entity;
        kayit.Yeni = vaz; kayit.Aktif = true; Db.SaveChanges(); return kayit;
    }
    public List<WebYonlendirme> Yonlendirmeler() { Gor(); return Db.WebYonlendirmeleri.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Eski).ToList(); }

    /// <summary>Sitenin SEO denetimi: başlık/açıklama uzunlukları, kırık iç bağlantılar ve kütüphanede olmayan görseller; tek sayfa verilirse (tek=) yalnız o.</summary>
    public List<SeoUyari> Denetle(WebSayfa tek = null)
    {
        Gor();
        // Without an argument, every page not removed is checked. With one, only that page is
        // checked, including its unsaved working values.
        var sayfalar = tek == null ? Db.WebSayfalari.AsNoTracking().Where(x => x.Durum != WebSayfaDurumu.Kaldirildi).ToList() : new() { tek };
        // Valid link targets are published page paths, active product paths and active redirect
        // sources.
        var hedefler = Db.WebSayfalari.AsNoTracking().Where(x => x.Durum == WebSayfaDurumu.Yayinda).Select(x => x.Yol).ToHashSet();
        foreach (var y in Db.WebUrunleri.AsNoTracking().Where(x => x.Aktif).Select(x => x.Yol)) hedefler.Add(y);   // ürün sayfaları bağlantı hedefi
        foreach (var y in Db.WebYonlendirmeleri.AsNoTracking().Where(x => x.Aktif).Select(x => x.Eski)) hedefler.Add(y);   // eski yollar yönlendiriyor → bağlantı kırık değil
        var u = new List<SeoUyari>();
        foreach (var g in sayfalar)
        {
            // An empty value gives exactly "Yok.", which Yayinla relies on. Otherwise the
            // recommended range is 30–60 characters, so a 25-character title is reported.
            if (g.SeoBaslik == "") u.Add(new(g.Yol, "SEO başlığı", "Yok.")); else if (g.SeoBaslik.Length is < 30 or > 60) u.Add(new(g.Yol, "SEO başlığı", $"{g.SeoBaslik.Length} karakter (önerilen 30–60)."));
            if (g.SeoAciklama == "") u.Add(new(g.Yol, "SEO açıklaması", "Yok.")); else if (g.SeoAciklama.Length is < 70 or > 160) u.Add(new(g.Yol, "SEO açıklaması", $"{g.SeoAciklama.Length} karakter (önerilen 70–160)."));
            foreach (Match m in IcBaglanti().Matches(g.Icerik))
            {
                // A trailing slash is ignored. "/" trims to "" and is restored as the root.
                var h = m.Groups[1].Value.TrimEnd('/'); if (h == "") h = "/";
                // A page linking to itself is never reported, even when that page is not
                // published.
                if (!hedefler.Contains(h) && h != g.Yol) u.Add(new(g.Yol, "Bağlantı", $"{h} yayında değil (kırık bağlantı)."));
            }
            foreach (Match m in MedyaBaglanti().Matches(g.Icerik))
            {
                // The captured name is 64 hex characters, a dot, then the extension, so [..64] is
                // the hash and [65..] the extension.
                var ad = m.Groups[1].Value; var sha = ad[..64]; var uz = ad[65..];
                // Runs one database query per image link.
                if (!Db.WebMedyalari.Any(x => x.Sha256 == sha && x.Uzanti == uz))
                    u.Add(new(g.Yol, "Görsel", ad[..12] + "… görsel kütüphanesinde yok; sitede yayınlanamaz."));
            }
        }
        return u;
    }

    // ---- ürünler
    public WebUrun UrunYaz(int urunId, string yol = "", string aciklama = "", bool stokGoster = true, bool aktif = true)
    {
        // Creates or updates the single web entry for a stock product.
        Yaz(); var u = Bul<Urun>(urunId, "Ürün");
        // The default path comes from the product name under "urun/", so "Çelik Kapı" gives
        // "/urun/celik-kapi".
        var y = YolYap(string.IsNullOrWhiteSpace(yol) ? "urun/" + u.Ad : yol);
        if (!YolKalibi().IsMatch(y)) throw Hata("Ürün yolu geçersiz.");
        // A product path may not match another product's path or any page path, including drafts
        // and removed pages.
        if (Db.WebUrunleri.Any(x => x.Yol == y && x.UrunId != urunId) || Db.WebSayfalari.Any(x => x.Yol == y)) throw Hata(y + " yolu kullanılıyor.");
        var e = Db.WebUrunleri.FirstOrDefault(x => x.UrunId == urunId) ?? Db.WebUrunleri.Add(new() { UrunId = urunId }).Entity;
        e.Yol = y; e.Aciklama = Temiz(aciklama, 4000); e.StokGoster = stokGoster; e.Aktif = aktif; Db.SaveChanges();
        return e;
    }
    public List<WebUrun> Urunler() { Gor(); return Db.WebUrunleri.AsNoTracking().OrderBy(x => x.Yol).ToList(); }

    // ---- yayın paketi
    /// <summary>Yayındaki sayfaların son yayın sürümleri, menü, etkin yönlendirmeler ve etkin ürünler tek JSON paketinde.</summary>
    public string SitePaketi()
    {
        // Pages come from the latest snapshots while the menu uses working Baslik and Sira. A page
        // published then edited shows old content under its new menu title.
        Gor();
        var sayfalar = Db.WebSayfalari.AsNoTracking().Where(x => x.Durum == WebSayfaDurumu.Yayinda).ToList();
        // All snapshots are loaded and grouped in memory, keeping the highest No per page.
        var sv = Db.WebSayfaSurumleri.AsNoTracking().ToList().GroupBy(x => x.SayfaId).ToDictionary(x => x.Key, x => x.OrderByDescending(y => y.No).First());
        // Stock is looked up only when the "stok" module is open. Otherwise every product's stock
        // counts as 0 and shows as "yok".
        var st = O.ModulAcik("stok") ? new StokServisi(Db, O) : null;
        var ur = Db.WebUrunleri.AsNoTracking().Where(x => x.Aktif).ToList();
        // The product rows are loaded for active web entries only, keyed by product Id.
        var uk = Db.Urunler.AsNoTracking().Where(x => ur.Select(y => y.UrunId).Contains(x.Id)).ToDictionary(x => x.Id);
        // The package format is 1. The timestamp uses the sortable "s" form, for example
        // 2024-01-31T14:05:00.
        const int format = 1; var tarih = Simdi.ToString("s");
        // The trade title is used when set, otherwise the company name. An empty result gives "".
        var firmaAd = Db.Firma.AsNoTracking().Select(f => f.Unvan != "" ? f.Unvan : f.Ad).FirstOrDefault() ?? "";
        // Products appear only when both the web entry and the product are active. A hidden stock
        // value is written as null. The relaxed encoder keeps Turkish letters unescaped in the
        // JSON.
        return JsonSerializer.Serialize(new
        {
            format, tarih, firma = new { ad = firmaAd },
            sayfalar = sayfalar.Where(x => sv.ContainsKey(x.Id)).Select(x => new { yol = x.Yol, baslik = sv[x.Id].Baslik, icerik = sv[x.Id].Icerik, seoBaslik = sv[x.Id].SeoBaslik, seoAciklama = sv[x.Id].SeoAciklama, surum = x.Surum }),
            menu = sayfalar.Where(x => x.Menude).OrderBy(x => x.Sira).Select(x => new { yol = x.Yol, ad = x.Baslik }),
            yonlendirmeler = Db.WebYonlendirmeleri.AsNoTracking().Where(x => x.Aktif).Select(x => new { eski = x.Eski, @yeni = x.Yeni, kod = 301 }).ToList(),
            urunler = ur.Where(x => uk.ContainsKey(x.UrunId) && uk[x.UrunId].Aktif).Select(x => { var u = uk[x.UrunId]; var stok = st?.Stok(u.Id) ?? 0; return new
            {
                yol = x.Yol, adi = u.Ad, aciklama = x.Aciklama, fiyatKurus = u.SatisFiyatKurus, kdv = u.KdvOran,
                stok = x.StokGoster ? (stok > 0 ? "var" : "yok") : null
            }; })
        }, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    // ---- görsel kütüphanesi (her görsel 512 KB parçalar hâlinde saklanır)

    [GeneratedRegex(@"\]\(medya/([0-9a-f]{64}\.(?:png|jpg|webp|gif))\)")] private static partial Regex MedyaBaglanti();
    /// <summary>Dosyanın gerçek türü imzasından; raster görsel dışı (SVG, PDF, dizge…) reddedilir.</summary>
    public static string GorselTuru(byte[] b) => b.Length >= 8 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71 && b[4] == 13 && b[5] == 10 && b[6] == 26 && b[7] == 10 ? "png"
        : b.Length >= 3 && b[0] == 255 && b[1] == 216 && b[2] == 255 ? "jpg"
        : b.Length >= 12 && b[0] == 82 && b[1] == 73 && b[2] == 70 && b[3] == 70 && b[8] == 87 && b[9] == 69 && b[10] == 66 && b[11] == 80 ? "webp"
        : b.Length >= 6 && b[0] == 71 && b[1] == 73 && b[2] == 70 && b[3] == 56 && (b[4] == 55 || b[4] == 57) && b[5] == 97 ? "gif" : null;

    /// <summary>Aynı görsel tekrar eklenirse mevcut kayıt döner (içerik adı sha256). 2 MB üstü ya da raster değil ise reddedilir.</summary>
    public WebMedya GorselEkle(string ad, byte[] veri, string aciklama = "")
    {
        // Rejection order matters: empty files, then files over the size limit, then unrecognised
        // formats, all before hashing.
        O.Yaz("web", "web.yaz");
        if (veri.Length == 0) throw Hata("Dosya boş.");
        // The size is shown in MB with one decimal, so 3,145,728 bytes reads "3.0".
        if (veri.Length > GorselSiniri) throw Hata($"Görsel en çok 2 MB olabilir (bu dosya {veri.Length / 1048576.0:0.0} MB). Görseli küçültüp yeniden deneyin.");
        // The type comes from the file's content signature, never from its name or extension.
        var tur = GorselTuru(veri) ?? throw Hata("Yalnız PNG, JPEG, WEBP ya da GIF görsel eklenebilir. SVG, PDF ve diğer dosyalar güvenlik nedeniyle kabul edilmez.");
        // Lower-case hex matches the form MedyaBaglanti expects in page links.
        var sha = Convert.ToHexString(SHA256.HashData(veri)).ToLowerInvariant();
        // Deduplication is by hash alone. A repeat upload returns the existing record and ignores
        // the new name and description.
        var var_ = Db.WebMedyalari.FirstOrDefault(x => x.Sha256 == sha);
        if (var_ != null) return var_;                     // aynı içerik tek kez
        // metaveri + parçalar tek işlemde
        return Db.Islem(() =>
        {
            // ParcaSayisi is a ceiling division. 1,200,000 bytes gives (1,200,000 + 524,287) /
            // 524,288 = 3 chunks.
            var m = Db.WebMedyalari.Add(new() { Ad = Temiz(Path.GetFileName(ad ?? ""), 200), Sha256 = sha, Uzanti = tur, Boyut = veri.Length, Aciklama = Temiz(aciklama, 200), Yukleme = Simdi, ParcaSayisi = (veri.Length + GorselParca - 1) / GorselParca }).Entity;
            // This save assigns m.Id, which the chunk rows need.
            Db.SaveChanges();
            // Every chunk is full size except the last. In the 1,200,000-byte case the chunks are
            // 524,288, 524,288 and 151,424 bytes.
            for (var i = 0; i < m.ParcaSayisi; i++) Db.WebMedyaParcalari.Add(new() { MedyaId = m.Id, Sira = i, Veri = veri.AsSpan(i * GorselParca, Math.Min(GorselParca, veri.Length - i * GorselParca)).ToArray() });
            Db.SaveChanges();
            // The logged size is whole KB by integer division.
            Db.Kaydet("web.gorsel_ekle", "WebMedya", m.Id.ToString(), $"{m.Ad} · {m.Boyut / 1024} KB");
            Db.SaveChanges();
            return m;
        });
    }
    public List<WebMedya> Gorseller() { Gor(); return Db.WebMedyalari.AsNoTracking().OrderByDescending(x => x.Yukleme).ToList(); }
    /// <summary>
    /// Reassembles an image from its chunks in Sira order.
    /// </summary>
    public byte[] GorselVeri(int id)
    {
        Gor(); var x = Db.WebMedyalari.AsNoTracking().FirstOrDefault(y => y.Id == id) ?? throw Hata("Görsel bulunamadı.");
        var parcalar = Db.WebMedyaParcalari.AsNoTracking().Where(y => y.MedyaId == id).OrderBy(y => y.Sira).Select(y => y.Veri).ToList();
        var ham = parcalar.SelectMany(y => y).ToArray();
        // Both the chunk count and the SHA-256 of the joined bytes must match the metadata.
        // Otherwise an error is thrown instead of returning partial data.
        if (parcalar.Count != x.ParcaSayisi || Convert.ToHexString(SHA256.HashData(ham)).ToLowerInvariant() != x.Sha256)
            throw Hata("“" + x.Ad + "” görselinin verisi bu bilgisayarda eksik (eşitleme sürüyor olabilir). Biraz sonra yeniden deneyin.");
        return ham;
    }
    /// <summary>Bu görseli kullanan (kaldırılmamış) sayfaların yolları; silmeden önce gösterilir.</summary>
    public List<string> GorselKullanan(WebMedya m)
    {
        // Builds the exact link text MedyaBaglanti matches and searches the working content of
        // pages that are not removed; snapshots are not searched.
        Gor(); var k = "](medya/" + m.Sha256 + "." + m.Uzanti + ")";
        return Db.WebSayfalari.AsNoTracking().Where(x => x.Durum != WebSayfaDurumu.Kaldirildi && x.Icerik.Contains(k)).Select(x => x.Yol).ToList();
    }
    public void GorselSil(int id)
    {
        O.Yaz("web", "web.yaz"); var m = Bul<WebMedya>(id, "Görsel");
        var nerede = GorselKullanan(m);
        if (nerede.Count > 0) throw Hata("Bu görsel şu sayfalarda kullanılıyor: " + string.Join(", ", nerede) + ". Önce sayfalardan kaldırın.");
        // Chunks and metadata are removed inside one Db.Islem call, with the log entry written
        // afterwards.
        Db.Islem(() => { Db.WebMedyaParcalari.RemoveRange(Db.WebMedyaParcalari.Where(x => x.MedyaId == id)); Db.WebMedyalari.Remove(m); Db.SaveChanges(); Db.Kaydet("web.gorsel_sil", "WebMedya", id.ToString(), m.Ad); Db.SaveChanges(); return 0; });
    }

    /// <summary>Yayındaki sayfaların son sürümlerinde kullanılan görseller (dosya adı, veri); kütüphanede olmayan bir görselde ya da toplam SurumGorselSiniri
    /// (20 MB) aşılırsa reddedilir.</summary>
    public List<(string yol, byte[] veri)> PaketGorselleri()
    {
        var sayfalar = Db.WebSayfalari.AsNoTracking().Where(x => x.Durum == WebSayfaDurumu.Yayinda).ToList();
        // Uses the same latest-snapshot selection as SitePaketi, so the images match the packaged
        // content.
        var sv = Db.WebSayfaSurumleri.AsNoTracking().ToList().GroupBy(x => x.SayfaId).ToDictionary(x => x.Key, x => x.OrderByDescending(y => y.No).First());
        // Each file name is kept once, so an image used on several pages is read and counted only
        // once.
        var gerekli = new Dictionary<string, string>();   // dosyaAd → ilk kullanan sayfa (hata mesajı)
        // Images are scanned in snapshot content, not in the working copy.
        foreach (var s in sayfalar) if (sv.TryGetValue(s.Id, out var su)) foreach (Match m in MedyaBaglanti().Matches(su.Icerik)) gerekli.TryAdd(m.Groups[1].Value, s.Yol);
        var cikti = new List<(string, byte[])>(); long toplam = 0;
        foreach (var (ad, sayfa) in gerekli)
        {
            var sha = ad[..64]; var uz = ad[65..];
            var m = Db.WebMedyalari.AsNoTracking().FirstOrDefault(x => x.Sha256 == sha && x.Uzanti == uz)
                ?? throw Hata(sayfa + " sayfasındaki bir görsel bu bilgisayarın görsel kütüphanesinde yok (" + ad[..12] + "…). Görseli yeniden ekleyin ya da sayfadan kaldırıp sayfayı yeniden yayınlayın.");
            // GorselVeri verifies the hash, so an incomplete image stops the package.
            var veri = GorselVeri(m.Id); toplam += veri.Length;
            // The running total is checked after each image. Ten 2,097,152-byte images reach
            // exactly 20,971,520 and pass; an eleventh fails.
            if (toplam > SurumGorselSiniri) throw Hata("Yayındaki sayfaların görselleri toplam 20 MB'ı aşıyor. Görselleri küçültün ya da azaltın.");
            cikti.Add((ad, veri));
        }
        return cikti;
    }

    // ---- yayın ve sunucu denetimi
    public async Task<WsYukleme> SiteYukleAsync(IWebSiteSunucu sunucu, string not = "")
    {
        // Preconditions are checked and the package and images are built before the server is
        // called, so any failure stops the upload.
        O.Yaz("web", "web.yaz");
        if (!Db.WebSayfalari.Any(x => x.Durum == WebSayfaDurumu.Yayinda)) throw Hata("Önce en az bir sayfayı (ana sayfa / dahil) yayına alın.");
        // The root page "/" must be among the published pages.
        if (!Db.WebSayfalari.Any(x => x.Durum == WebSayfaDurumu.Yayinda && x.Yol == "/")) throw Hata("Ana sayfa (/) yayında olmalı.");
        var paket = SitePaketi();
        var medya = PaketGorselleri();
        not = Temiz(not, 300);
        // The synchronous server call runs on the thread pool.
        var y = await Task.Run(() => sunucu.Yukle(paket, medya, not));
        // The log entry uses the number and summary the server returned.
        Db.Kaydet("web.site_yukle", "WebSitesi", y.No.ToString(), y.Ozet); Db.SaveChanges(); return y;
    }
    public Task<WsDurum> SiteDurumAsync(IWebSiteSunucu sunucu) { Gor(); return Task.Run(() => sunucu.Durum()); }

    public Task<string> SiteOnizlemeAsync(IWebSiteSunucu sunucu, int no) { Gor(); return Task.Run(() => sunucu.Onizleme(no)); }

    public async Task SiteYayinlaAsync(IWebSiteSunucu sunucu, int no, bool geriAlma)
    {
        // The server call comes first and the log entry is written only after it completes;
        // geriAlma changes only the log text.
        O.Yaz("web", "web.yayin"); await Task.Run(() => sunucu.Yayinla(no));
        Db.Kaydet(geriAlma ? "web.site_geri_al" : "web.site_yayin", "WebSitesi", no.ToString(), geriAlma ? "önceki sürüm yeniden yayında" : "sürüm yayında"); Db.SaveChanges();
    }
    public async Task SiteKaldirAsync(IWebSiteSunucu sunucu) { O.Yaz("web", "web.yayin"); await Task.Run(() => sunucu.Kaldir()); Db.Kaydet("web.site_kaldir", "WebSitesi", "", "site yayından kaldırıldı"); Db.SaveChanges(); }

    /// <summary>
    /// After Temiz, names shorter than 4 characters are rejected before the server is called.
    /// </summary>
    public async Task<WsAlan> AlanEkleAsync(IWebSiteSunucu sunucu, string ad)
    { O.Yaz("web", "web.yayin"); ad = Temiz(ad, 190); if (ad.Length < 4) throw Hata("Alan adını yazın (örnek: www.firmaniz.com)."); var a = await Task.Run(() => sunucu.AlanEkle(ad)); Db.Kaydet("web.alan_ekle", "WebSitesi", a.Ad, "TXT doğrulaması bekleniyor"); Db.SaveChanges(); return a; }
    /// <summary>
    /// The log text records whether the TXT verification succeeded.
    /// </summary>
    public async Task<WsDogrulama> AlanDogrulaAsync(IWebSiteSunucu sunucu, string ad)
    { O.Yaz("web", "web.yayin"); var d = await Task.Run(() => sunucu.AlanDogrula(ad)); Db.Kaydet("web.alan_dogrula", "WebSitesi", ad, d.Ok ? "doğrulandı (SSL yönetici onayıyla)" : "TXT kaydı bulunamadı"); Db.SaveChanges(); return d; }
    public async Task AlanSilAsync(IWebSiteSunucu sunucu, string ad)
    { O.Yaz("web", "web.yayin"); await Task.Run(() => sunucu.AlanSil(ad)); Db.Kaydet("web.alan_sil", "WebSitesi", ad, ""); Db.SaveChanges(); }
    public Task<List<ByKayit>> SiteKayitlariAsync(IWebSiteSunucu sunucu)
    { Gor(); return Task.Run(() => sunucu.Kayitlar()); }
}
