/*
 * Tests CrmServisi opportunities from creation, through a linked quote, to won or lost, along with
 * the customer summary that service builds. It also tests KarlilikServisi profitability, where
 * stock cost is subtracted from product revenue and lines without a product are kept apart.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class CrmKarlilikTestleri
{
    [Fact]
    public void KazanilanFirsatinTeklifiTaslakKalirVeFirsataBaglanir()
    {
        using var o = new Ortam();
        var crm = new CrmServisi(o.Db, o.O);
        var c = o.Cari();
        var f = crm.FirsatKaydet(new Firsat { Baslik = "Okul restorasyonu", CariId = c.Id, TahminiTutarKurus = 100_000 });
        // A new opportunity starts at Yeni with probability 10.
        Assert.Equal((FirsatAsamasi.Yeni, 10), (f.Asama, f.Olasilik));
        var teklif = o.Belge(BelgeTuru.Satis, c.Id, tarih: -3, vade: -1, taslak: true);
        crm.TeklifEkle(f.Id, teklif.Id);
        // Linking a quote moves the stage to TeklifVerildi and replaces the 100_000 estimate with
        // the quote's 24_000 total.
        Assert.Equal((FirsatAsamasi.TeklifVerildi, 24_000L), (f.Asama, f.TahminiTutarKurus));

        f = crm.AsamaDegistir(f.Id, FirsatAsamasi.Kazanildi, "", true);
        // With the last argument true, winning records the quote as KazanilanBelgeId and sets
        // probability to 100.
        Assert.Equal((FirsatAsamasi.Kazanildi, 100, (int?)teklif.Id), (f.Asama, f.Olasilik, f.KazanilanBelgeId));
        var b = o.Db.Belgeler.Single();
        // Teklif bugüne alınır, geçmiş vadesi düşer; taslak kalır, cariyi borçlandırmaz.
        Assert.Equal((BelgeDurumu.Taslak, o.Gun(), (DateOnly?)null), (b.Durum, b.Tarih, b.Vade));
        Assert.Equal(0, o.M().CariBakiye(c.Id));
        // A won opportunity cannot be switched to lost.
        Assert.Throws<IsKuraliHatasi>(() => crm.AsamaDegistir(f.Id, FirsatAsamasi.Kaybedildi, "fiyat"));
    }

    [Fact]
    public void KaybedilenFirsatNedensizKapanmazMusteriKartiOzetler()
    {
        using var o = new Ortam();
        var crm = new CrmServisi(o.Db, o.O);
        var c = o.Cari();
        var f = crm.FirsatKaydet(new Firsat { Baslik = "Çatı onarımı", CariId = c.Id, TahminiTutarKurus = 50_000 });
        crm.FirsatKaydet(new Firsat { Baslik = "Cephe", CariId = c.Id, TahminiTutarKurus = 30_000 });
        // A whitespace-only reason is rejected.
        Assert.Throws<IsKuraliHatasi>(() => crm.AsamaDegistir(f.Id, FirsatAsamasi.Kaybedildi, " "));
        crm.AsamaDegistir(f.Id, FirsatAsamasi.Kaybedildi, "rakip ucuz");
        o.Belge(BelgeTuru.Satis, c.Id, tarih: -20, vade: -5);
        o.Belge(BelgeTuru.Satis, c.Id, 5_000, 1, kdv: 0, vade: 10);
        o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 1_000, cariId: c.Id);

        var m = crm.Musteri(c.Id);
        // Trace: the 24_000 sale is overdue (vade -5) and the 5_000 sale without KDV is not. The
        // unlinked 1_000 tahsilat lowers Bakiye to 28_000 but not AcikAlacak, which stays at
        // 29_000.
        Assert.Equal((28_000L, 29_000L, 24_000L, 29_000L, 1_000L), (m.Bakiye, m.AcikAlacak, m.VadesiGecen, m.Son12AySatis, m.Son12AyTahsilat));
        // Only the other, still open 30_000 opportunity counts as open, while Firsatlar lists
        // both.
        Assert.Equal((1, 30_000L, 2), (m.AcikFirsat, m.AcikFirsatTutari, m.Firsatlar.Count));
        Assert.Equal(29_000, m.Risk.AcikAlacak);
    }

    [Fact]
    public void MusteriVeUrunKarliligiStokMaliyetiniDuserHizmetiAyirir()
    {
        using var o = new Ortam();
        var k = new KarlilikServisi(o.Db, o.O);
        var urun = new StokServisi(o.Db, o.O).UrunKaydet(new Urun { Ad = "Çimento", Birim = "adet" });
        var tedarikci = o.Cari("Tedarikçi");
        var musteri = o.Cari("Müşteri");
        o.M().BelgeKaydet(new Belge { Tur = BelgeTuru.Alis, CariId = tedarikci.Id, Tarih = o.Gun(-2), Kalemler = [MuhasebeFinansYardim.Kalem(1_000, 10, urunId: urun.Id)] });
        o.M().BelgeKaydet(new Belge
        {
            Tur = BelgeTuru.Satis, CariId = musteri.Id, Tarih = o.Gun(-1),
            Kalemler = [MuhasebeFinansYardim.Kalem(2_500, 4, urunId: urun.Id), MuhasebeFinansYardim.Kalem(5_000)],
        });

        var ms = Assert.Single(k.MusteriKarliligi(o.Gun(-30), o.Gun()));
        // Trace: 10 units are bought at 1_000 each, then 4 × 2_500 = 10_000 of product is sold
        // plus a 5_000 line without a product. Maliyet is 4 × 1_000 = 4_000, and BrutKar is 10_000
        // - 4_000 = 6_000. Marj is 60% of product revenue only, and the 5_000 stays in
        // MaliyetsizGelir.
        Assert.Equal((musteri.Id, 15_000L, 4_000L, 5_000L, 6_000L, 60.0m), (ms.Id, ms.Gelir, ms.Maliyet, ms.MaliyetsizGelir, ms.BrutKar, ms.Marj));
        var us = Assert.Single(k.UrunKarliligi(o.Gun(-30), o.Gun()));
        Assert.Equal((urun.Id, 10_000L, 4_000L, 6_000L, 60.0m), (us.Id, us.Gelir, us.Maliyet, us.NetKar, us.Marj));
        // A start date after the end date is rejected.
        Assert.Throws<IsKuraliHatasi>(() => k.MusteriKarliligi(o.Gun(), o.Gun(-1)));
    }
}
