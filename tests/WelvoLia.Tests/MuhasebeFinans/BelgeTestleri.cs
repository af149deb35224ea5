/*
 * Tests document (Belge) rules in MuhasebeServisi. It covers drafts versus final documents and
 * their effect on cari balance, cancellation guarded by linked payments, approval chains and the
 * period lock. The static Hesapla tests trace how line discounts, a document discount and
 * KDV-inclusive prices become per-line matrah and KDV without losing kuruş.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class BelgeTestleri
{
    [Fact]
    public void TaslakBakiyeyeEtkiEtmezKesinlesinceEder()
    {
        using var o = new Ortam();
        var m = o.M();
        var c = o.Cari();
        var t = o.Belge(BelgeTuru.Satis, c.Id, taslak: true);
        // The default test document totals 20_000 matrah plus 20% KDV of 4_000, which is 24_000.
        // As a draft it leaves the balance at 0 and accepts no payment.
        Assert.Equal((20_000L, 4_000L, 24_000L, BelgeDurumu.Taslak), (t.MatrahKurus, t.KdvKurus, t.GenelKurus, t.Durum));
        Assert.Equal(0, m.CariBakiye(c.Id));
        Assert.Throws<IsKuraliHatasi>(() => o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 1_000, t.Id));

        // Saving over the draft's Id without the taslak flag finalizes the same record, and its
        // 24_000 now counts toward the balance.
        var k = m.BelgeKaydet(new Belge { Id = t.Id, CariId = c.Id, Tarih = o.Gun(), Kalemler = [MuhasebeFinansYardim.Kalem(10_000, 2)] });
        Assert.Equal((t.Id, BelgeDurumu.Kesin), (k.Id, k.Durum));
        Assert.Equal(24_000, m.CariBakiye(c.Id));
        // A final document cannot be turned back into a draft.
        Assert.Throws<IsKuraliHatasi>(() => m.BelgeKaydet(new Belge { Id = t.Id, CariId = c.Id, Tarih = o.Gun(), Kalemler = [MuhasebeFinansYardim.Kalem(10_000)] }, taslak: true));
        Assert.Throws<IsKuraliHatasi>(() => o.Belge(BelgeTuru.Satis, null));
    }

    [Fact]
    public void BagliOdemesiOlanBelgeIptalEdilemez()
    {
        using var o = new Ortam();
        var m = o.M();
        var c = o.Cari();
        var b = o.Belge(BelgeTuru.Satis, c.Id);
        var h = o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 1_000, b.Id);
        // Cancellation is refused while a payment is linked. It is refused again with a one-letter
        // reason after that payment is cancelled, and a third time once the document is already
        // cancelled.
        Assert.Throws<IsKuraliHatasi>(() => m.BelgeIptal(b.Id, "müşteri vazgeçti"));

        m.HareketIptal(h.Id, "yanlış kayıt");
        Assert.Throws<IsKuraliHatasi>(() => m.BelgeIptal(b.Id, "x"));
        m.BelgeIptal(b.Id, "müşteri vazgeçti");
        Assert.Equal(BelgeDurumu.Iptal, o.Db.Belgeler.Single().Durum);
        Assert.Equal(0, m.CariBakiye(c.Id));
        Assert.Throws<IsKuraliHatasi>(() => m.BelgeIptal(b.Id, "müşteri vazgeçti"));
    }

    [Fact]
    public void TutarliOnayZinciriKesinBelgeIptaliniTalebeCevirir()
    {
        using var o = new Ortam();
        var mudur = o.BaskaKullanici("Müdür", "*").Kullanici.Id;
        new KritikOnayServisi(o.Db, o.O).ZincirKaydet(new OnayZinciri { Ad = "Büyük iptal", Islem = "belge.iptal", EnAzTutar = 100_000 }, [new(null, mudur, "Müdür")]);
        var c = o.Cari();
        // A 100_000 document reaches the chain's EnAzTutar and throws OnayBekliyor instead of
        // cancelling. The default 24_000 document is below that amount and cancels directly.
        Assert.Throws<OnayBekliyor>(() => o.M().BelgeIptal(o.Belge(BelgeTuru.Satis, c.Id, 100_000, 1).Id, "müşteri vazgeçti"));
        o.M().BelgeIptal(o.Belge(BelgeTuru.Satis, c.Id).Id, "müşteri vazgeçti");
    }

    [Fact]
    public void KdvDahilFiyatMatrahaAyrilirKurusKaybolmaz()
    {
        // At KDV-inclusive 20%, 12_000 splits into 10_000 + 2_000 and 1_000 splits into 833 + 167.
        // The rounded matrah is 833 and KDV takes the remaining kuruş, so the totals add back to
        // exactly 14_000.
        var t = MuhasebeServisi.Hesapla([MuhasebeFinansYardim.Kalem(12_000), MuhasebeFinansYardim.Kalem(1_000), MuhasebeFinansYardim.Kalem(1_000)], true, 0);
        Assert.Equal((11_666L, 2_334L, 14_000L), (t.Matrah, t.Kdv, t.Genel));
        Assert.Equal([(10_000L, 2_000L), (833L, 167L), (833L, 167L)], t.Satirlar);
    }

    [Fact]
    public void BelgeIndirimiMatrahaOranlaDagitilirVeSinirlanir()
    {
        // Trace: Ara is 40_000. The 50_000 line discount is capped at 30_000, leaving 10_000, and
        // the 4_000 document discount then gives 6_000 matrah and 1_200 KDV.
        var t = MuhasebeServisi.Hesapla([MuhasebeFinansYardim.Kalem(10_000), MuhasebeFinansYardim.Kalem(30_000, indirim: 50_000)], false, 4_000);
        // İkinci satırın indirimi brütle sınırlanır; belge indirimi kalan tek matraha düşer.
        Assert.Equal((40_000L, 30_000L, 4_000L, 6_000L, 1_200L, 7_200L), (t.Ara, t.SatirIndirim, t.BelgeIndirim, t.Matrah, t.Kdv, t.Genel));
        // Without line discounts, the 4_000 is shared 1:3 by matrah as 1_000 and 3_000. That gives
        // 9_000 and 27_000, and Genel is 36_000 × 1.2 = 43_200.
        var d = MuhasebeServisi.Hesapla([MuhasebeFinansYardim.Kalem(10_000), MuhasebeFinansYardim.Kalem(30_000)], false, 4_000);
        Assert.Equal([(9_000L, 1_800L), (27_000L, 5_400L)], d.Satirlar);
        Assert.Equal(43_200, d.Genel);
        // A document discount larger than the matrah clamps the total to zero rather than letting
        // it go negative.
        Assert.Equal(0, MuhasebeServisi.Hesapla([MuhasebeFinansYardim.Kalem(10_000)], false, 99_999).Genel);
    }

    [Fact]
    public void SifirToplamliVeTanimsizKdvliBelgeKaydedilmez()
    {
        using var o = new Ortam();
        var c = o.Cari();
        // A 24_000 discount on a 20_000 matrah leaves a zero total, 18 is not an accepted KDV
        // rate, and a due date before the document date is refused. None of these documents is
        // stored.
        Assert.Throws<IsKuraliHatasi>(() => o.M().BelgeKaydet(new Belge { Tur = BelgeTuru.Satis, CariId = c.Id, Tarih = o.Gun(), IndirimKurus = 24_000, Kalemler = [MuhasebeFinansYardim.Kalem(10_000, 2)] }));
        Assert.Throws<IsKuraliHatasi>(() => o.Belge(BelgeTuru.Satis, c.Id, kdv: 18));
        Assert.Throws<IsKuraliHatasi>(() => o.Belge(BelgeTuru.Satis, c.Id, tarih: 0, vade: -1));
        Assert.Empty(o.Db.Belgeler);
    }

    [Fact]
    public void DonemKilidiKilitliTariheKayitVeIptaliEngeller()
    {
        using var o = new Ortam();
        var m = o.M();
        var c = o.Cari();
        var eski = o.Belge(BelgeTuru.Satis, c.Id, tarih: -20);
        var h = o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 1_000, cariId: c.Id, tarih: -20);
        // This locks the period up to day -10. Dates on or before that day reject new records and
        // cancellations.
        new AyarServisi(o.Db, o.O).DonemKilidiYaz(o.Gun(-10), "Ay kapandı");

        Assert.Throws<IsKuraliHatasi>(() => o.Belge(BelgeTuru.Satis, c.Id, tarih: -10));
        Assert.Throws<IsKuraliHatasi>(() => o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 1_000, cariId: c.Id, tarih: -10));
        Assert.Throws<IsKuraliHatasi>(() => m.BelgeIptal(eski.Id, "geç fark edildi"));
        Assert.Throws<IsKuraliHatasi>(() => m.HareketIptal(h.Id, "geç fark edildi"));
        // Kesin belge kilitsiz tarihe taşınsa da eski tarihi kilitli olduğundan değişmez.
        Assert.Throws<IsKuraliHatasi>(() => m.BelgeKaydet(new Belge { Id = eski.Id, CariId = c.Id, Tarih = o.Gun(), Kalemler = [MuhasebeFinansYardim.Kalem(1_000)] }));
        // Day -9, right after the lock date, is still open.
        Assert.Equal(BelgeDurumu.Kesin, o.Belge(BelgeTuru.Satis, c.Id, tarih: -9).Durum);
        // Açılış bakiyeleri de kilitli döneme aittir.
        Assert.Throws<IsKuraliHatasi>(() => m.CariKaydet(new Cari { Id = c.Id, Ad = c.Ad, AcilisKurus = 500 }));
        // An account opening date inside the locked period is refused, while one after it is
        // accepted.
        Assert.Throws<IsKuraliHatasi>(() => m.HesapKaydet(new Hesap { Ad = "Yeni banka", Tur = HesapTuru.Banka, AcilisKurus = 500, AcilisTarihi = o.Gun(-15) }));
        m.HesapKaydet(new Hesap { Ad = "Yeni banka", Tur = HesapTuru.Banka, AcilisKurus = 500, AcilisTarihi = o.Gun(-9) });
    }
}
