/*
 * Tests the restaurant bill service: table plan, kitchen queue, menu costing, closing a paid bill,
 * and the day-end report. Each test builds a fresh Ortam and sets up its menu through the Menu
 * helper, so stock and prices start the same every time.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

/// <summary>adisyon/masalar, adisyon/mutfak, adisyon/menu, adisyon/gunsonu.</summary>
public class AdisyonTestleri
{
    /// <summary>
    /// Puts 10 kg of minced meat in stock at 40_000 kuruş per kg and registers two menu items:
    /// köfte, which goes to the kitchen, and ayran, which does not. Only köfte gets a recipe, 0.2
    /// kg of meat per portion, so only köfte sales reduce stock.
    /// </summary>
    static (AdisyonServisi S, MenuKalem Kofte, MenuKalem Ayran, Urun Kiyma) Menu(Ortam o)
    {
        var s = new AdisyonServisi(o.Db, o.O);
        var kiyma = o.Urun("Kıyma", "kg");
        o.Giris(kiyma, 10, 40_000);
        var kofte = s.MenuKaydet(new MenuKalem { Ad = "Köfte", Kategori = "Ana yemek", FiyatKurus = 22_000, KdvOran = 10, Mutfak = true });
        var ayran = s.MenuKaydet(new MenuKalem { Ad = "Ayran", Kategori = "İçecek", FiyatKurus = 3_000, KdvOran = 10, Mutfak = false });
        s.ReceteYaz(kofte.Id, [(kiyma.Id, 0.2m)]);
        return (s, kofte, ayran, kiyma);
    }

    [Fact]
    public void MasaPlaniAcikAdisyonuTutariylaGosterirDoluMasayaIkinciAdisyonAcilmaz()
    {
        using var o = new Ortam();
        var (s, kofte, _, _) = Menu(o);
        var m1 = s.MasaKaydet(new Masa { Ad = "M1", Kapasite = 4 });
        s.MasaKaydet(new Masa { Ad = "M2", Kapasite = 2 });
        // A second table with an existing name is rejected.
        Assert.Throws<IsKuraliHatasi>(() => s.MasaKaydet(new Masa { Ad = "M1", Kapasite = 2 }));
        var a = s.Ac(AdisyonTuru.Masa, m1.Id, 3);
        // Once M1 holds an open bill, opening another bill on it fails. A Paket bill opened with
        // no further arguments is also rejected, and M1 cannot be deactivated while its bill is
        // open.
        Assert.Throws<IsKuraliHatasi>(() => s.Ac(AdisyonTuru.Masa, m1.Id));
        Assert.Throws<IsKuraliHatasi>(() => s.Ac(AdisyonTuru.Paket));
        Assert.Throws<IsKuraliHatasi>(() => s.MasaKaydet(new Masa { Id = m1.Id, Ad = "M1", Kapasite = 4, Aktif = false }));
        s.Ekle(a.Id, kofte.Id, 2);
        var plan = s.MasaPlani();
        // M1 shows 2 × 22_000 = 44_000. The empty table M2 is still listed, with 0.
        Assert.Equal([("M1", 44_000L), ("M2", 0L)], plan.Select(x => (x.Masa.Ad, x.Tutar)));
        Assert.Equal(a.Id, plan[0].Adisyon?.Id);
    }

    [Fact]
    public void MutfakListesiMutfagaGidenAcikKalemleriGosterirDurumGeriAlinmaz()
    {
        using var o = new Ortam();
        var (s, kofte, ayran, _) = Menu(o);
        var a = s.Ac(AdisyonTuru.GelAl, musteriAd: "Ayşe");
        var k1 = s.Ekle(a.Id, kofte.Id);
        var k2 = s.Ekle(a.Id, kofte.Id, 1, "soğansız");
        s.Ekle(a.Id, ayran.Id);
        s.KalemIptal(k2.Id, "yanlış giriş");
        // Only k1 remains in the kitchen list: k2 was cancelled, and ayran is not a kitchen item.
        var m = Assert.Single(s.MutfakListesi());
        Assert.Equal((k1.Id, "Gel-al · Ayşe"), (m.Kalem.Id, m.Yer));
        s.MutfakDurumYaz(k1.Id, MutfakDurumu.Hazir);
        // Going back from Hazir to Hazirlaniyor is refused. Moving on to Servis takes the line out
        // of the kitchen list.
        Assert.Throws<IsKuraliHatasi>(() => s.MutfakDurumYaz(k1.Id, MutfakDurumu.Hazirlaniyor));
        s.MutfakDurumYaz(k1.Id, MutfakDurumu.Servis);
        Assert.Empty(s.MutfakListesi());
    }

    [Fact]
    public void MenuMaliyetiReceteOrtalamaMaliyetindenMarjKdvHaricFiyattanHesaplanir()
    {
        using var o = new Ortam();
        var (s, kofte, ayran, kiyma) = Menu(o);
        // A recipe that lists the same product twice is rejected.
        Assert.Throws<IsKuraliHatasi>(() => s.ReceteYaz(kofte.Id, [(kiyma.Id, 0.1m), (kiyma.Id, 0.1m)]));
        // Yoğurt has no stock entry and so no average cost, which marks ayran as EksikMaliyet.
        s.ReceteYaz(ayran.Id, [(o.Urun("Yoğurt", "kg").Id, 0.1m)]);
        var l = s.MenuMaliyetleri();
        var k = l.Single(x => x.Kalem.Id == kofte.Id);
        // 0,2 kg × 400 TL = 80 TL; 220 TL KDV'li fiyat → 200 TL net → %60 marj
        Assert.Equal((8_000L, (decimal?)60m, 1, false), (k.Maliyet, k.MarjYuzde, k.ReceteSatir, k.EksikMaliyet));
        Assert.True(l.Single(x => x.Kalem.Id == ayran.Id).EksikMaliyet);
    }

    [Fact]
    public void OdenenAdisyonKapanincaSatisBelgesiTahsilatVeReceteStokCikisiYazilir()
    {
        using var o = new Ortam();
        var (s, kofte, ayran, kiyma) = Menu(o);
        var kasa = o.Kasa();
        var a = s.Ac(AdisyonTuru.Masa, s.MasaKaydet(new Masa { Ad = "M1" }).Id, 2);
        s.Ekle(a.Id, kofte.Id, 2);
        s.Ekle(a.Id, ayran.Id);
        // The subtotal is 2 × 22_000 + 3_000 = 47_000. Service is 10% of the discounted 45_000,
        // which is 4_500, so the grand total is 45_000 + 4_500 = 49_500. A 60_000 discount is
        // larger than the subtotal and is refused.
        s.IndirimServis(a.Id, 2_000, 10);
        Assert.Throws<IsKuraliHatasi>(() => s.IndirimServis(a.Id, 60_000, 0));
        var t = s.Toplam(a.Id);
        Assert.Equal((47_000L, 4_500L, 49_500L), (t.Ara, t.Servis, t.Genel));
        // Paying 50_000 against 49_500 is refused. Closing after only 30_000 has been paid also
        // fails.
        Assert.Throws<IsKuraliHatasi>(() => s.OdemeAl(a.Id, kasa, 50_000));
        s.OdemeAl(a.Id, kasa, 30_000, "Nakit");
        Assert.Throws<IsKuraliHatasi>(() => s.Kapat(a.Id));
        s.OdemeAl(a.Id, kasa, 19_500, "Kart");

        var (kapanan, uyari) = s.Kapat(a.Id);
        Assert.Empty(uyari);
        Assert.Equal(AdisyonDurumu.Kapandi, kapanan.Durum);
        var belge = o.Db.Belgeler.Single(x => x.Id == kapanan.BelgeId);
        Assert.Equal((BelgeTuru.Satis, 49_500L), (belge.Tur, belge.GenelKurus));
        // The cash movements tied to the sales document add up to 30_000 + 19_500.
        Assert.Equal(49_500, o.Db.Hareketler.Where(x => x.BelgeId == belge.Id).Sum(x => x.TutarKurus));
        // 10 − 2 × 0.2 = 9.6. Ayran has no recipe, so it takes nothing from stock.
        Assert.Equal(9.6m, o.Stok(kiyma));
        Assert.Throws<IsKuraliHatasi>(() => s.Ekle(a.Id, ayran.Id));
    }

    [Fact]
    public void GunSonuCiroIkramIptalVeOdemeSekliniToplar()
    {
        using var o = new Ortam();
        var (s, kofte, ayran, kiyma) = Menu(o);
        var kasa = o.Kasa();
        var a = s.Ac(AdisyonTuru.GelAl);
        s.Ekle(a.Id, kofte.Id, 2);
        s.Ikram(s.Ekle(a.Id, kofte.Id).Id);
        s.KalemIptal(s.Ekle(a.Id, ayran.Id, 2).Id, "müşteri vazgeçti");
        s.OdemeAl(a.Id, kasa, 44_000, "Kart");
        s.Kapat(a.Id);
        var b = s.Ac(AdisyonTuru.GelAl);
        s.Ekle(b.Id, kofte.Id);
        s.Iptal(b.Id, "gelmedi");

        // Only bill a closes, so the bill count is 1. Ciro is the 2 paid köfte (44_000), ikram is
        // one köfte (22_000), and the cancel total is 2 × 3_000 for ayran. There are two
        // cancellations: the ayran line and bill b. Stock is 10 − 3 × 0.2 = 9.4 (two sold, one
        // ikram); b's köfte is not deducted.
        var r = s.GunSonuRaporu(o.O.Saat.Bugun);
        Assert.Equal((1, 44_000L, 22_000L, 6_000L), (r.Adisyon, r.Ciro, r.Ikram, r.IptalTutar));
        Assert.Equal([("Kart", 44_000L)], r.Odemeler);
        Assert.Equal([("Ana yemek", 2m, 44_000L)], r.Kategoriler);
        Assert.Equal(2, r.Iptaller.Count);
        // ikram stoktan düşer, iptal düşmez
        Assert.Equal(9.4m, o.Stok(kiyma));
    }
}
