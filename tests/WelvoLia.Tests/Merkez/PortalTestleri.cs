/*
 * Drives the customer portal, dealer portal and web site services against the MerkezSunucusu
 * fixture, with a plain HttpClient playing the outside party. Each test publishes from the local
 * database and acts through the server's JSON endpoints. It then pulls the results back through
 * the service and checks that both sides agree.
 */
using System.Net.Http.Json;
using System.Text.Json;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Merkez;

/// <summary>Müşteri portalı, bayi portalı ve web sitesi; karşı taraf (müşteri, bayi, ziyaretçi) sunucunun karsi/… yollarından.</summary>
public sealed class PortalTestleri(MerkezSunucusu m) : IClassFixture<MerkezSunucusu>, IDisposable
{
    readonly Ortam _o = new();
    /// <summary>
    /// A fresh firm id per test instance keeps each test's published data apart on the shared
    /// server.
    /// </summary>
    readonly string _firma = MerkezSunucusu.YeniFirma();
    readonly HttpClient _karsi = new();

    [Fact]
    public async Task MusteriPortaliYayinlarVeTalebiYanitlar()
    {
        var mp = new MusteriPortalServisi(_o.Db, _o.O, new MerkezMusteri(m.Taban, () => _firma, "cihaz-a"));
        // The customer starts with an opening balance of 12_500, which the portal shows as its
        // balance.
        var cari = _o.Cari("Portal müşterisi", acilis: 12_500);
        Assert.NotNull(mp.PaylasimKaydet(new PortalPaylasim { CariId = cari.Id, Eposta = "Musteri@Ornek.tr", Bakiye = true, TalepAcabilir = true }));
        // Publishing shares exactly one customer.
        Assert.Equal(1, mp.Yayinla(true).Cari);

        var adres = $"{mp.Durum().Adres}/{cari.Id}";
        var gorunen = await _karsi.GetFromJsonAsync<JsonElement>(adres);
        Assert.Equal(12_500, gorunen.GetProperty("cari").GetProperty("bakiye").GetInt64());
        (await _karsi.PostAsJsonAsync(adres + "/talep", new { konu = "Fatura", metin = "Kopyasını rica ederim." })).EnsureSuccessStatusCode();

        // The first fetch brings in the posted request, and a second fetch finds nothing new.
        Assert.Equal(1, mp.TalepleriAl());
        Assert.Equal(0, mp.TalepleriAl());
        // The reply is sent back, and the portal then shows the request as answered along with its
        // text.
        mp.Yanitla(mp.Talepler().Single().Id, "E-postanıza gönderildi.", false);
        var talep = (await _karsi.GetFromJsonAsync<JsonElement>(adres)).GetProperty("talepler")[0];
        Assert.Equal("yanitlandi", talep.GetProperty("durum").GetString());
        Assert.Equal("E-postanıza gönderildi.", talep.GetProperty("yanit").GetString());
    }

    [Fact]
    public async Task BayiPortaliUrunYayinlarVeSiparisiAlir()
    {
        var bp = new BayiPortalServisi(_o.Db, _o.O, new MerkezBayi(m.Taban, () => _firma, "cihaz-a"));
        var cari = _o.Cari("Bayi");
        var urun = new StokServisi(_o.Db, _o.O).UrunKaydet(new Urun { Ad = "Vida", Birim = "adet", Tur = UrunTuru.TicariUrun, SatisFiyatKurus = 1_000, KdvOran = 20 });
        // The dealer gets a 10% discount.
        new ToptanServisi(_o.Db, _o.O).BayiYaz(new BayiKosul { CariId = cari.Id, IskontoYuzde = 10 });
        bp.HesapKaydet(cari.Id, "bayi@ornek.tr", true, true, true);
        var yayin = bp.Yayinla();
        Assert.Equal((1, 1), (yayin.Urun, yayin.Fiyat));

        var adres = $"{bp.Durum().Adres}/{cari.Id}";
        var r = await _karsi.PostAsJsonAsync(adres + "/siparis", new { satirlar = new[] { new { urun = urun.Id, miktar = 5 } } });
        // Five units at 1_000 less 10% is 5 × 900 = 4_500; the total leaves out the 20% KDV.
        Assert.Equal(4_500, (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("toplam").GetInt64());

        // Fetching creates one local wholesale order with the same total, and fetching again
        // brings nothing new.
        Assert.Equal(1, bp.SiparisleriAl().Yeni);
        var s = _o.Db.ToptanSiparisleri.Single();
        Assert.Equal((cari.Id, 4_500L), (s.CariId, s.ToplamKurus));
        var portalda = (await _karsi.GetFromJsonAsync<JsonElement>(adres)).GetProperty("siparisler")[0];
        // The portal shows the order as received, under the local order number.
        Assert.Equal(("alindi", s.No), (portalda.GetProperty("durum").GetString(), portalda.GetProperty("no").GetString()));
        Assert.Equal(0, bp.SiparisleriAl().Yeni);
    }

    [Fact]
    public async Task WebSitesiYuklenirVeYayinlanir()
    {
        var w = new WebYonetimServisi(_o.Db, _o.O);
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        var g = w.GorselEkle("logo.png", png);
        // Uploaded images are named by their SHA-256 hash and extension, and the page links to
        // them under medya/.
        var gorsel = $"{g.Sha256}.{g.Uzanti}";
        var sayfa = w.SayfaKaydet(new WebSayfa { Yol = "/", Baslik = "Ana sayfa", Icerik = $"Hoş geldiniz ![logo](medya/{gorsel})",
            SeoBaslik = "Örnek Firma — yapı ve tadilat işleri", SeoAciklama = "Örnek Firma: konut ve iş yeri tadilatı, yalıtım ve boya işleri; keşif ve teklif için bize yazın." });
        w.Yayinla(sayfa.Id);

        // Uygulama.WebSitesi gibi.
        var site = new MerkezSite(m.Taban, () => _firma, "cihaz-a");
        var y = await w.SiteYukleAsync(site, "ilk sürüm");
        // The preview serves the uploaded image byte for byte.
        Assert.Equal(png, await _karsi.GetByteArrayAsync($"{y.Onizleme}/medya/{gorsel}"));
        await w.SiteYayinlaAsync(site, y.No, false);

        var d = await w.SiteDurumAsync(site);
        // After publishing, the status reports the uploaded release number, and its address serves
        // the published page.
        Assert.Equal(y.No, d.YayinNo);
        var yayinda = await _karsi.GetFromJsonAsync<JsonElement>(d.Adres);
        Assert.Equal("Ana sayfa", yayinda.GetProperty("sayfalar")[0].GetProperty("baslik").GetString());
    }

    public void Dispose()
    {
        _karsi.Dispose();
        _o.Dispose();
    }
}
