/*
 * Exercises reports and data-derived screens on seeded or small hand-built data. It covers the
 * sample company that OrnekVeri builds in a fresh FirmaDeposu database, and every report
 * RaporServisi exposes, run with screen-like default filters. Record search across types with
 * Turkish letter folding and the AI context builder's consent and column filtering are checked. So
 * are the owner summary metrics, decision-support suggestions with snooze and threshold, and the
 * audit of tax numbers and near-duplicate names. Most areas are also run as a user lacking a
 * needed permission, to show the data is hidden or refused.
 */
using System.Security.Cryptography;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Temel;

/// <summary>Örnek firma, raporlar ve veriden türeyen ekranlar (arama, patron, karar destek, akıllı denetim).</summary>
public class RaporTestleri
{
    [Fact]
    public void OrnekFirmaOrnekVeriVeKategoriKataloguylaAcilir()
    {
        using var o = new Ortam();
        var depo = new FirmaDeposu(o.Klasor, new DuzKasa());
        // The data key is taken from the store before the database is opened, and it feeds the
        // session's AlanSifreleme.
        var anahtar = depo.VeriAnahtari("ornek-firma");
        using var db = Kurulum.Ac(depo.DbYolu("ornek-firma"), o.Saat);
        // The user's password hash comes from random bytes that the test never reuses.
        var k = db.Kullanicilar.Add(new Kullanici
        {
            Eposta = "test@ornek.tr", AdSoyad = "Test Kullanıcı", RolId = db.Roller.First(r => r.Ad == "Firma yöneticisi").Id,
            SifreOzeti = Sifre.Ozet(Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))),
        }).Entity;
        db.SaveChanges();
        var oturum = new Oturum
        {
            Kullanici = k, Yetkiler = YerelKimlik.Yetkiler(db, k), Saat = o.Saat, Sifreleme = new AlanSifreleme(anahtar),
            Lisans = new LisansSonuc(LisansDurumu.Gecerli, new LisansIcerik { FirmaId = "ornek-firma", Tur = "ornek", Durum = "aktif", Moduller = Modul.Hepsi.ToList() }, ""),
        };
        db.Kullanici = (k.Id, k.AdSoyad);
        // VeriKapsami.Uygula runs with the session before OrnekVeri.Doldur fills the data.
        VeriKapsami.Uygula(db, oturum);
        OrnekVeri.Doldur(db, oturum);

        Assert.Equal("Örnek Yapı (deneme verisi)", db.Firma.Single().Ad);
        Assert.Equal((1, 4, 3), (db.Santiyeler.Count(), db.Personeller.Count(), db.Makineler.Count()));
        var m = new MuhasebeServisi(db, oturum);
        var hakedis = db.Belgeler.Single(x => x.Tur == BelgeTuru.Satis);
        // The sample progress invoice totals 18_000_000 kuruş, and 10_000_000 of it has been paid
        // against it.
        Assert.Equal((18_000_000L, 10_000_000L), (hakedis.GenelKurus, m.Odenen(hakedis.Id)));
        Assert.Equal(3_000_000, m.CariBakiye(hakedis.CariId!.Value));
        Assert.NotEmpty(new DashboardServisi(db, oturum).Olustur().Kartlar);

        var fg = new FinansGirisServisi(db, oturum);
        var kategori = db.Kategoriler.Count();
        // The first catalog run adds categories. Running again adds none, with either argument
        // value.
        Assert.True(fg.KatalogUygula(false) > 0);
        Assert.True(db.Kategoriler.Count() > kategori);
        Assert.Equal(0, fg.KatalogUygula(false));
        Assert.Equal(0, fg.KatalogUygula(true));
    }

    [Fact]
    public void ErisilebilenHerRaporUretilirRaporYetkisizKullaniciHicbiriniGormez()
    {
        using var o = new Ortam();
        OrnekVeri.Doldur(o.Db, o.O);
        var rs = new RaporServisi(o.Db, o.O);
        var bugun = o.Saat.Bugun;
        var raporlar = rs.Erisilebilir().ToList();
        // A session with full permissions can reach every defined report.
        Assert.Equal(RaporServisi.Tanimlar.Length, raporlar.Count);
        foreach (var t in raporlar)
        {
            // Raporlar ekranının varsayılanları; seçimli parametrelerde listenin ilk kaydı seçilir.
            var p = t.Parametreler;
            // Ilk returns the first row's id only when the report declares that parameter.
            // Otherwise it returns null, as the reports screen would.
            int? Ilk<T>(string ad, IQueryable<T> l) where T : Varlik => p.Contains(ad) ? l.First().Id : null;
            var f = new RaporFiltre(
                p.Contains("tarih") ? new DateOnly(bugun.Year, bugun.Month, 1).AddMonths(-1) : null, p.Contains("tarih") ? bugun : null,
                Ilk("santiye", o.Db.Santiyeler), Ilk("personel", o.Db.Personeller), Ilk("depo", o.Db.Depolar), Ilk("cari", o.Db.Cariler),
                Ilk("hesap", o.Db.Hesaplar), Ilk("makine", o.Db.Makineler),
                Yil: p.Contains("yil") || p.Contains("ay") ? bugun.Year : null, Ay: p.Contains("ay") ? bugun.Month : null,
                Gun: p.Contains("gun") ? bugun : null);
            var r = rs.Olustur(t.Anahtar, f);
            Assert.True(r.Sutunlar.Count > 0, t.Anahtar);
            // Every row must have exactly as many cells as there are columns.
            Assert.All(r.Satirlar, s => Assert.True(s.Length == r.Sutunlar.Count, t.Anahtar));
        }
        var kasa = rs.Olustur("kasa-banka", new RaporFiltre());
        Assert.Contains(kasa.Satirlar, s => s.Contains("Örnek Banka TL"));

        var k = o.BaskaKullanici("Muhasebe Elemanı", "muhasebe.gor");
        // A user without report permission sees no reports, and running one directly raises
        // YetkiHatasi.
        Assert.Empty(new RaporServisi(o.Db, k).Erisilebilir());
        Assert.Throws<YetkiHatasi>(() => new RaporServisi(o.Db, k).Olustur("kasa-banka", new RaporFiltre()));
        // An unknown report key is a business rule error, not a permission error.
        Assert.Throws<IsKuraliHatasi>(() => rs.Olustur("yok", new RaporFiltre()));
    }

    [Fact]
    public void KayitAramasiTurkceHarfleriSadelestirirYetkisizTuruAtlar()
    {
        using var o = new Ortam();
        var c = new MuhasebeServisi(o.Db, o.O).CariKaydet(new Cari { Ad = "Güneş İnşaat Ltd.", VergiNo = "1234567890" });
        var b = o.Satis("Güneş İnşaat Ltd.", 10_000);
        new PersonelServisi(o.Db, o.O).PersonelKaydet(new Personel { AdSoyad = "Ayşe Güneş" });

        var a = new KayitAramaServisi(o.Db, o.O);
        // The ASCII query matches the Turkish-lettered company name. Only the cari comes back, not
        // the sale document or the person.
        var sonuc = a.Ara("gunes insaat");
        var ilk = Assert.Single(sonuc);
        Assert.Equal(("cari", c.Id, "muhasebe/cariler"), (ilk.Tur, ilk.Id, ilk.Ekran));
        // An uppercase query matches both the cari and the personnel record, in that order.
        Assert.Equal(["cari", "personel"], a.Ara("GÜNEŞ").Select(x => x.Tur));
        Assert.Equal(["personel"], a.Ara("güneş", "personel").Select(x => x.Tur));
        Assert.Equal(b.Id, Assert.Single(a.Ara(b.No)).Id);
        Assert.Equal(c.Id, Assert.Single(a.Ara("1234567890")).Id);
        // A one-letter query returns nothing.
        Assert.Empty(a.Ara("g"));

        var k = o.BaskaKullanici("Personelci", "personel.gor");
        // A user with only personnel permission gets just the personnel result.
        Assert.Equal(["personel"], new KayitAramaServisi(o.Db, k).Ara("güneş").Select(x => x.Tur));
    }

    [Fact]
    public void AiBaglamiOnaysizHazirlanmazHassasSutunuVeYetkisizKonuyuGondermez()
    {
        using var o = new Ortam();
        o.Cari("Güneş İnşaat", "1234567890");
        var b = new AiBaglamServisi(o.Db, o.O);
        // Preparing context is refused until FirmaAyarla has been called.
        Assert.Throws<IsKuraliHatasi>(() => b.GonderimIcinHazirla("Carilerin borç durumu"));
        b.FirmaAyarla(false);
        var bg = b.GonderimIcinHazirla("Carilerin borç durumu");
        Assert.Equal(["Cari hesap bakiyeleri"], bg.Kullanilan);
        Assert.Contains("Güneş İnşaat", bg.Metin);
        // The cari name is sent, but its tax number column is left out of the text.
        Assert.DoesNotContain("1234567890", bg.Metin);

        var s = new AiBaglamServisi(o.Db, o.BaskaKullanici("Stokçu", "rapor.gor", "stok.gor")).GonderimIcinHazirla("Carilerin borç durumu");
        // A user without muhasebe permission gets the topic listed under Yetkisiz, and no cari
        // data appears in the text.
        Assert.Equal((0, "Cari hesap bakiyeleri"), (s.Kullanilan.Count, Assert.Single(s.Yetkisiz)));
        Assert.DoesNotContain("Güneş", s.Metin);
    }

    [Fact]
    public void PatronOzetiNakitAlacakVeGecikenRiskiGosterir()
    {
        using var o = new Ortam();
        // The sale is ten days overdue, and a 20_000 kuruş payment is recorded against it today.
        var b = o.Satis("Ak Yapı", 100_000, gunOnce: 20, vadeGun: 10);
        new MuhasebeServisi(o.Db, o.O).HareketKaydet(new Hareket
        { Tur = HareketTuru.Tahsilat, Tarih = o.Saat.Bugun, HesapId = o.Kasa(), BelgeId = b.Id, TutarKurus = 20_000 });

        var p = new PatronServisi(o.Db, o.O).Olustur();
        long? Metrik(string grup, string ad) => p.Metrikler.Single(x => x.Grup == grup && x.Ad == ad).Kurus;
        Assert.Equal(20_000, Metrik("Nakit", "Kasa + banka"));
        Assert.Equal(100_000, Metrik("Nakit", "Açık alacak"));
        Assert.Equal(20_000, Metrik("Bugün", "Tahsilat"));
        // Today's sales are zero because the sale is dated twenty days back.
        Assert.Equal(0, Metrik("Bugün", "Satış (KDV dahil)"));
        // The single overdue sale shows up as one high-level risk that points to the due-dates
        // screen.
        var risk = Assert.Single(p.Riskler, x => x.Baslik == "1 geciken alacak");
        Assert.Equal(("yuksek", "muhasebe/vade"), (risk.Seviye, risk.Ekran));
        Assert.NotEmpty(new PatronServisi(o.Db, o.O).AylikRapor().Tablolar);
        // A user with only muhasebe.gor cannot build the owner summary.
        Assert.Throws<YetkiHatasi>(() => new PatronServisi(o.Db, o.BaskaKullanici("Kişi", "muhasebe.gor")).Olustur());
    }

    [Fact]
    public void KararDestekMaliyetiFiyataYaklasanUrunuOnerirYanitlananGizlenir()
    {
        using var o = new Ortam();
        var st = new StokServisi(o.Db, o.O);
        var u = st.UrunKaydet(new Urun { Ad = "Profil", Birim = "adet", SatisFiyatKurus = 10_000 });
        // Stock comes in at 9_500 kuruş per unit against a 10_000 sale price, so cost is 95% of
        // price.
        st.Giris(u.Id, null, 10, "adet", 9_500);
        var k = new KararDestekServisi(o.Db, o.O);
        var oneri = Assert.Single(k.Oneriler(), x => x.Alan == "Fiyat");
        Assert.Equal(("stok/urunler", (int?)u.Id, 2), (oneri.Ekran, oneri.KayitId, oneri.Oncelik));

        // Rejecting with an empty note is refused.
        Assert.Throws<IsKuraliHatasi>(() => k.Yanitla(oneri, "reddedildi", ""));
        // Postponing for seven days hides the suggestion, and it returns after eight days.
        k.Yanitla(oneri, "ertelendi", "", 7);
        Assert.DoesNotContain(k.Oneriler(), x => x.Anahtar == oneri.Anahtar);
        o.Saat.Simdi = o.Saat.Simdi.AddDays(8);
        Assert.Contains(k.Oneriler(), x => x.Anahtar == oneri.Anahtar);
        // With the threshold raised to 96, the 95% ratio no longer produces a price suggestion.
        k.EsikYaz("fiyat_maliyet", 96);
        Assert.DoesNotContain(k.Oneriler(), x => x.Alan == "Fiyat");
    }

    [Fact]
    public void KayitDenetimiHataliVergiNoVeBenzerCariyiBulur()
    {
        using var o = new Ortam();
        o.Db.Cariler.AddRange(
            new Cari { Ad = "Yıldız İnşaat Ltd.", VergiNo = "1234567891" },
            new Cari { Ad = "Yıldız İnşaat Ltd. Şti.", VergiNo = "" },
            new Cari { Ad = "Doğru Vergili", VergiNo = "1234567890" });
        o.Db.SaveChanges();
        // VergiNoGecerli accepts valid 10- and 11-digit numbers and rejects an 11-digit one whose
        // check digit is off.
        Assert.True(AkilliIslemServisi.VergiNoGecerli("1234567890"));
        Assert.True(AkilliIslemServisi.VergiNoGecerli("10000000146"));
        Assert.False(AkilliIslemServisi.VergiNoGecerli("10000000147"));

        var b = new AkilliIslemServisi(o.Db, o.O).KayitDenetimi();
        // The invalid tax number is a warning, and the two near-identical names produce an info
        // item.
        Assert.Contains(b, x => x.Alan == "Cari" && x.Seviye == "uyari" && x.Metin.Contains("1234567891"));
        Assert.Contains(b, x => x.Alan == "Cari" && x.Seviye == "bilgi" && x.Metin.Contains("Adı çok benzer"));
        // The cari with a valid number and a distinct name is not mentioned at all.
        Assert.DoesNotContain(b, x => x.Metin.Contains("Doğru Vergili"));
        // A stock-only user gets no Cari findings.
        Assert.DoesNotContain(new AkilliIslemServisi(o.Db, o.BaskaKullanici("Stokçu", "stok.gor")).KayitDenetimi(), x => x.Alan == "Cari");
    }
}
