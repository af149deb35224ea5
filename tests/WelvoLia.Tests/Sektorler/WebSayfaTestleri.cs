/*
 * Tests the website manager: page paths and versions, publishing rules, redirects, content audits
 * and the image library. Sayfa saves a page with or without the two SEO texts. PaketIcerik reads a
 * page's content back from the JSON site package, which keeps showing the last published version
 * until the next publish.
 */
using System.Security.Cryptography;
using System.Text.Json;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class WebSayfaTestleri
{
    private const string SeoB = "Web sitesi hizmetleri ve fiyatları";
    private const string SeoA = "Kurumsal web sitesi, e-ticaret ve bakım hizmetlerimizle ilgili ayrıntılı bilgi ve fiyat listesi.";

    private static WebSayfa Sayfa(WebYonetimServisi s, string baslik, string yol = "", string icerik = "", int id = 0, bool seo = true)
        => s.SayfaKaydet(new WebSayfa { Id = id, Baslik = baslik, Yol = yol, Icerik = icerik, SeoBaslik = seo ? SeoB : "", SeoAciklama = seo ? SeoA : "" });

    private static string PaketIcerik(WebYonetimServisi s, string yol)
        => JsonDocument.Parse(s.SitePaketi()).RootElement.GetProperty("sayfalar").EnumerateArray()
            .Single(x => x.GetProperty("yol").GetString() == yol).GetProperty("icerik").GetString()!;

    [Fact]
    public void TaslakSeoOlmadanYayinlanmazYayinSurumDondururSurumeDonusYayinlamaz()
    {
        using var o = new Ortam();
        var s = new WebYonetimServisi(o.Db, o.O);
        var p = Sayfa(s, "Hizmetlerimiz / Web Sitesi!", icerik: "ilk", seo: false);
        // Given an empty path, one is built from the title: lower-cased, the slash kept as a
        // separator, spaces turned into hyphens and the "!" dropped.
        Assert.Equal(("/hizmetlerimiz/web-sitesi", WebSayfaDurumu.Taslak), (p.Yol, p.Durum));
        // Publishing without SEO texts is refused, and so is a second page on the same path.
        Assert.Throws<IsKuraliHatasi>(() => s.Yayinla(p.Id));
        Assert.Throws<IsKuraliHatasi>(() => Sayfa(s, "Başka", "/hizmetlerimiz/web-sitesi"));

        Sayfa(s, "Web sitesi", p.Yol, "ilk", p.Id);
        // Each publish returns the next version number.
        Assert.Equal(1, s.Yayinla(p.Id).No);
        Sayfa(s, "Web sitesi", p.Yol, "ikinci", p.Id);
        // Kaydedilen metin yayınlanana dek sitede eski sürüm kalır.
        Assert.Equal("ilk", PaketIcerik(s, p.Yol));
        Assert.Equal(2, s.Yayinla(p.Id).No);
        Assert.Equal("ikinci", PaketIcerik(s, p.Yol));

        s.SurumeDon(p.Id, 1);
        var geri = s.Sayfalar().Single();
        // Going back to version 1 copies its content into the page, but version 2 stays live until
        // the next publish.
        Assert.Equal(("ilk", 2, WebSayfaDurumu.Yayinda), (geri.Icerik, geri.Surum, geri.Durum));
        Assert.Equal("ikinci", PaketIcerik(s, p.Yol));
        // Versions are listed newest first. Version 3 does not exist.
        Assert.Equal([2, 1], s.Surumler(p.Id).Select(x => x.No));
        Assert.Throws<IsKuraliHatasi>(() => s.SurumeDon(p.Id, 3));

        s.Kaldir(p.Id);
        Assert.Equal(0, JsonDocument.Parse(s.SitePaketi()).RootElement.GetProperty("sayfalar").GetArrayLength());
    }

    [Fact]
    public void YayindakiSayfaTasinincaYonlendirmeKalirZincirKisalirDonguReddedilir()
    {
        using var o = new Ortam();
        var s = new WebYonetimServisi(o.Db, o.O);
        var taslak = Sayfa(s, "Taslak", "/taslak");
        Sayfa(s, "Taslak", "/taslak-yeni", id: taslak.Id);
        // Moving an unpublished page leaves no redirect behind.
        Assert.Empty(s.Yonlendirmeler());

        var p = Sayfa(s, "Hakkımızda", "/hakkimizda");
        s.Yayinla(p.Id);
        // A redirect can't start from the path of a live page.
        Assert.Throws<IsKuraliHatasi>(() => s.YonlendirmeEkle("/hakkimizda", "/biz"));
        s.YonlendirmeEkle("/eski-hakkimizda", "/hakkimizda");
        Sayfa(s, "Hakkımızda", "/kurumsal", id: p.Id);
        Sayfa(s, "Hakkımızda", "/kurumsal/biz", id: p.Id);
        // Each move of the published page adds a redirect from its old path. Earlier redirects are
        // repointed to the newest path, so no chain has two hops.
        Assert.Equal([("/eski-hakkimizda", "/kurumsal/biz"), ("/hakkimizda", "/kurumsal/biz"), ("/kurumsal", "/kurumsal/biz")],
            s.Yonlendirmeler().Select(x => (x.Eski, x.Yeni)));
        // Yönlendirilen yol yeni sayfaya verilmez.
        Assert.Throws<IsKuraliHatasi>(() => Sayfa(s, "Yeni", "/hakkimizda"));

        s.YonlendirmeEkle("/x", "/y");
        // Redirects that would form a loop, or point to themselves, are refused.
        Assert.Throws<IsKuraliHatasi>(() => s.YonlendirmeEkle("/y", "/x"));
        Assert.Throws<IsKuraliHatasi>(() => s.YonlendirmeEkle("/z", "/z"));
    }

    [Fact]
    public void DenetimKirikBaglantiyiKisaSeoyuVeKutuphanedeOlmayanGorseliBildirir()
    {
        using var o = new Ortam();
        var s = new WebYonetimServisi(o.Db, o.O);
        var urun = o.Db.Urunler.Add(new Urun { Ad = "Kalem" }).Entity;
        o.Db.SaveChanges();
        // The product page path is built from the product name.
        Assert.Equal("/urun/kalem", s.UrunYaz(urun.Id).Yol);
        s.Yayinla(Sayfa(s, "Ana sayfa", "/").Id);
        s.YonlendirmeEkle("/eski", "/");

        var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3 };
        // Library images are named by the lower-case hex SHA-256 of their bytes.
        var sha = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();
        // Here / is live, /eski/ redirects (the trailing slash is accepted), /urun/kalem is the
        // product page and /yok is broken. The image is not in the library yet.
        var icerik = $"[a](/) [b](/eski/) [c](/urun/kalem) [d](/yok) ![g](medya/{sha}.png)";
        var p = s.SayfaKaydet(new WebSayfa { Baslik = "İletişim", Icerik = icerik, SeoBaslik = "Kısa", SeoAciklama = SeoA });
        var u = s.Denetle(p);
        // Warnings come in this order: short SEO title, broken link, missing image.
        Assert.Equal(["SEO başlığı", "Bağlantı", "Görsel"], u.Select(x => x.Alan));
        Assert.Contains("/yok", u[1].Mesaj);
        // Uzunluk uyarısı yayını durdurmaz.
        s.Yayinla(p.Id);

        var m = s.GorselEkle("logo.png", png);
        // Adding the same bytes again returns the existing image.
        Assert.Equal(m.Id, s.GorselEkle("kopya.png", png).Id);
        Assert.Equal(png, s.GorselVeri(m.Id));
        // SVG content is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.GorselEkle("x.svg", "<svg/>"u8.ToArray()));
        Assert.DoesNotContain(s.Denetle(), x => x.Alan == "Görsel");
        // Deleting the image is refused; the published page still refers to it.
        Assert.Throws<IsKuraliHatasi>(() => s.GorselSil(m.Id));
        Assert.Equal($"{sha}.png", s.PaketGorselleri().Single().yol);
    }
}
