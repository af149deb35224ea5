/*
 * Checks the shell's catalogs and helpers. These are EkranKatalogu keys and menu links, MenuSecimi
 * choosing the active system and the screens a session may open, and Islemler filtering the
 * new-item menu. Profile defaults, KomutArama text normalisation and scoring, and SurumNotlari
 * picking unseen release notes are covered too. YardimIstemcisi is shown falling back to its cache
 * and to local search once the network fails. Only the menu test needs an Ortam. The help test
 * uses a temporary folder and a handler that answers a single time.
 */
using System.Net;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Platform;
using Xunit;

namespace WelvoLia.Tests.Temel;

/// <summary>Ana pencerenin menü, sistem seçimi, yeni işlem menüsü, komut araması, yardım ve yenilikler kuralları.</summary>
public class KabukTestleri
{
    [Fact]
    public void Katalog112EkraniTekAnahtarlaTutarMenulerKatalogaBaglidir()
    {
        // The count of distinct keys equals the array length, so no two screens share a key.
        Assert.Equal(112, EkranKatalogu.Hepsi.Select(x => x.Anahtar).Distinct().Count());
        Assert.Equal(112, EkranKatalogu.Hepsi.Length);
        // Every key in every group of every system menu must resolve to a catalog entry.
        Assert.All(EkranKatalogu.SistemMenu.Values.SelectMany(g => g).SelectMany(g => g.Anahtar),
            k => Assert.NotNull(EkranKatalogu.Bul(k)));
        // Bul returns null for a key that is not in the catalog.
        Assert.Null(EkranKatalogu.Bul("Ayarlar"));
    }

    [Fact]
    public void MenuLisanstakiSistemeVeIzneGoreKurulur()
    {
        using var o = new Ortam(yetkiler: ["muhasebe.gor"], moduller: ["muhasebe", "stok"]);
        // The license is narrowed to a single active system before the menu is computed.
        o.O.Lisans.Icerik!.Sistemler = [new SistemHakki { Kod = "on_muhasebe", Durum = "aktif" }];
        var (kabuk, aktif, ekranlar) = MenuSecimi.Hesapla(o.O, false);
        Assert.Equal("on_muhasebe", aktif!.Sistem.Kod);
        Assert.Contains("genel", ekranlar);
        Assert.Contains("muhasebe/cariler", ekranlar);
        // The stok module is licensed but the session lacks stok.gor, so its screens are left out
        // just like the unlicensed personnel screens.
        Assert.DoesNotContain("stok/urunler", ekranlar);
        Assert.DoesNotContain("personel/liste", ekranlar);
        Assert.NotNull(kabuk.Bul("muhasebe/cariler"));

        var hesabim = EkranKatalogu.Bul("personel/hesabim")!;
        var tam = Ortam.Oturum(o.Kullanici, ["*"], Ortam.TumModuller);
        Assert.False(MenuSecimi.Yetkili(hesabim, tam, false));
        // Even with "*" permissions, this screen is reachable only when the third argument of
        // Yetkili is true.
        Assert.True(MenuSecimi.Yetkili(hesabim, tam, true));
        // With only the muhasebe module licensed, "*" permissions still do not open tanim/depolar.
        Assert.False(MenuSecimi.Yetkili(EkranKatalogu.Bul("tanim/depolar")!, Ortam.Oturum(o.Kullanici, ["*"], ["muhasebe"]), false));

        // Lisansında sistem olmayan ama modül olan firma "Tüm modüller" görünümüyle açılır.
        var klasik = MenuSecimi.Hesapla(tam, false);
        Assert.Equal(Sistemler.KlasikSistem.Kod, klasik.Aktif!.Sistem.Kod);
        Assert.Contains("stok/urunler", klasik.EkranAnahtarlari);
    }

    [Fact]
    public void YeniIslemMenusuEkranVeYetkiyleSuzulurProfilIslemleriKatalogdaVardir()
    {
        // Ana pencerenin KullanilabilirIslemler'i gibi: ekran açık mı, yazma izni var mı.
        var l = Islemler.Kullanilabilir(e => e.StartsWith("muhasebe/") || e == "gorevler", y => y == "muhasebe.yaz");
        Assert.Contains(l, x => x.Kod == "yeni-gorev");
        // Each item that comes back either needs no permission or needs muhasebe.yaz, and it sits
        // on a screen the first predicate allows.
        Assert.All(l, x => Assert.True(x.Yetki is "" or "muhasebe.yaz" && (x.Ekran.StartsWith("muhasebe/") || x.Ekran == "gorevler"), x.Kod));
        Assert.All(Islemler.Hepsi, x => Assert.NotNull(EkranKatalogu.Bul(x.Ekran)));

        Assert.Equal(KullaniciProfili.Muhasebe, ProfilSecimi.Belirle(y => y is "muhasebe.yaz" or "stok.yaz" or "rapor.gor"));
        Assert.Equal(KullaniciProfili.Calisan, ProfilSecimi.Belirle(y => y == "stok.yaz"));
        // Every default action for every profile and system pair must exist in Islemler.
        foreach (var p in Enum.GetValues<KullaniciProfili>())
            foreach (var s in Sistemler.Katalog)
                Assert.All(ProfilSecimi.VarsayilanIslemler(p, s.Kod), k => Assert.NotNull(Islemler.Bul(k)));
    }

    [Fact]
    public void KomutAramasiHarfVeYazimFarkiniTolereEder()
    {
        // Sadele lowercases the text, folds Turkish letters to ASCII and drops punctuation, so
        // "IŞIK, Çağrı!" becomes "isik cagri".
        Assert.Equal("isik cagri", KomutArama.Sadele("IŞIK, Çağrı!"));
        Assert.Equal(100, KomutArama.Puan("yeni urun", "Yeni ürün", ""));
        Assert.Equal(44, KomutArama.Puan("tahsilat al", "Yeni tahsilat", "tahsilat al ödeme"));
        // A transposed-letter typo still scores above zero.
        Assert.True(KomutArama.Puan("tahsilta", "Tahsilat ve ödemeler", "") > 0);
        Assert.Equal(0, KomutArama.Puan("kasa", "Tahsilat ve ödemeler", "virman"));
        // A query made only of filler words such as "ve ile" scores zero, even though "ve" appears
        // in the title.
        Assert.Equal(0, KomutArama.Puan("ve ile", "Tahsilat ve ödemeler", ""));
        // The possessive suffix is stripped from the name, and "cari" is detected as the record
        // type.
        Assert.Equal(("Ahmet", "cari"), KomutArama.KayitTerimi("Ahmet'in cari ekstresi"));
        // The "plaka" keyword maps to the arac type, and the rest of the text is kept as the term.
        Assert.Equal(("34 ABC 12", "arac"), KomutArama.KayitTerimi("plaka 34 ABC 12"));
    }

    [Fact]
    public void KomutAramasiCekimliKayitSozcugunuTanir()
    {
        Assert.Equal(("Atlas", "cari"), KomutArama.KayitTerimi("Atlas carinin ekstresi"));
    }

    [Fact]
    public void GuncellemedenSonraYalnizGorulmemisSurumlerinNotlariGelir()
    {
        // Only versions newer than the last seen one, up to the current version, are returned.
        Assert.Equal(["1.0.0"], SurumNotlari.Yeniler("0.9.5", "1.0.0").Select(x => x.Surum));
        Assert.NotEmpty(SurumNotlari.Yeniler("0.9.5", "1.0.0")[0].Maddeler);
        Assert.Empty(SurumNotlari.Yeniler("1.0.0", "1.0.0"));
        Assert.Empty(SurumNotlari.Yeniler("1.0.0", "0.9.5"));
        // Downgrades, the same version and an unknown (null) previous version all yield no notes.
        Assert.Empty(SurumNotlari.Yeniler(null, "1.0.0"));
    }

    /// <summary>İlk isteğe makale listesi döner, sonrakilerde ağ yokmuş gibi davranır.</summary>
    sealed class BirKezYanit(string json) : HttpMessageHandler
    {
        /// <summary>
        /// _n counts requests. The first one gets a 200 with the JSON, and every later one fails
        /// with HttpRequestException.
        /// </summary>
        int _n;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) => _n++ == 0
            ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) })
            : Task.FromException<HttpResponseMessage>(new HttpRequestException("bağlantı yok"));
    }

    [Fact]
    public async Task YardimCevrimdisiykenOnbellektenVeYerelAramadanGelir()
    {
        // The help cache lives in a fresh temporary folder that the finally block removes.
        var k = Directory.CreateTempSubdirectory("welvolia-").FullName;
        try
        {
            var y = new YardimIstemcisi(k, "http://127.0.0.1/", new BirKezYanit(
                """{"makaleler":[{"baslik":"Fatura iptali","ozet":"Kesin belge nasıl iptal edilir","govde":"Belgeyi açın.","url":"/y/fatura-iptal"}]}"""));
            var canli = await y.Ekran("muhasebe/belgeler");
            Assert.False(canli.Cevrimdisi);
            // The second call hits the network failure and is answered from the cache, marked
            // Cevrimdisi.
            var onbellek = await y.Ekran("muhasebe/belgeler");
            Assert.Equal((true, "Fatura iptali"), (onbellek.Cevrimdisi, Assert.Single(onbellek.Makaleler).Baslik));
            // The local search finds the cached article even with uppercase Turkish letters and
            // inflected words in the query.
            Assert.Equal("/y/fatura-iptal", Assert.Single((await y.Ara("FATURANIN İPTALİ")).Makaleler).Url);
            Assert.Empty((await y.Ara("stok sayımı")).Makaleler);
            Assert.Empty((await y.Ekran("stok/urunler")).Makaleler);
        }
        finally { Directory.Delete(k, true); }
    }
}
