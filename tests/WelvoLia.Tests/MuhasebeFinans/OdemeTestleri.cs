/*
 * Exercises payment and collection recording against invoices through the accounting and
 * finance-entry services, each test in its own Ortam database. Collections are checked against a
 * document's remaining balance, and cancelling one reopens that balance. Open documents are listed
 * by due date. Payment blocks validate method, account and description, a split payment creates
 * one movement per paid part, and a card commission becomes a settled expense document.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class OdemeTestleri
{
    [Fact]
    public void TahsilatBelgeninKalaniniAsamazIptalKalaniGeriAcar()
    {
        using var o = new Ortam();
        var m = o.M();
        var c = o.Cari();
        var b = o.Belge(BelgeTuru.Satis, c.Id);
        // The sales document totals 24,000 kuruş: 10,000 here plus the 14,000 accepted later
        // closes it, so 14,001 exceeds the 14,000 left. The movement takes its account holder from
        // the document.
        var h = o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 10_000, b.Id);
        Assert.Equal(c.Id, h.CariId);
        Assert.Throws<IsKuraliHatasi>(() => o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 14_001, b.Id));
        // A payment (Odeme) against a sales document is rejected, as is a collection naming a
        // different account holder than the document's.
        Assert.Throws<IsKuraliHatasi>(() => o.Hareket(HareketTuru.Odeme, o.Kasa(), 1_000, b.Id));
        Assert.Throws<IsKuraliHatasi>(() => o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 1_000, b.Id, cariId: o.Cari("Başka").Id));
        o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 14_000, b.Id);
        Assert.Equal((0L, "Kapandı"), (m.Ozet(b).Kalan, m.Ozet(b).OdemeDurumu));
        Assert.Empty(m.AcikBelgeler());

        // Cancelling the first 10,000 collection leaves 10,000 unpaid and marks the document
        // partially paid, and the holder's balance rises to the same 10,000.
        m.HareketIptal(h.Id, "mükerrer");
        Assert.Equal((10_000L, "Kısmi"), (m.Ozet(b).Kalan, m.Ozet(b).OdemeDurumu));
        Assert.Equal(10_000, m.CariBakiye(c.Id));
    }

    [Fact]
    public void AcikBelgelerVadeyeGoreSiralanirVadesiGecenGecikir()
    {
        using var o = new Ortam();
        var c = o.Cari();
        // Dates and due dates are day offsets. The purchase fell due 10 days ago, so it sorts
        // first and reads Gecikti, while the sale due in 10 days reads Açık; the draft is left out
        // of the list.
        var ileri = o.Belge(BelgeTuru.Satis, c.Id, tarih: -5, vade: 10);
        var gecik = o.Belge(BelgeTuru.Alis, c.Id, tarih: -40, vade: -10);
        o.Belge(BelgeTuru.Satis, c.Id, taslak: true);
        var acik = o.M().AcikBelgeler();
        Assert.Equal([gecik.Id, ileri.Id], acik.Select(x => x.Belge.Id));
        Assert.Equal(["Gecikti", "Açık"], acik.Select(x => x.OdemeDurumu));
        // Alacak is true for the sale and false for the purchase.
        Assert.Equal([false, true], acik.Select(x => x.Alacak));
    }

    [Fact]
    public void OdemeBlokuYonteminHesabiniVeKartNumarasiniDenetler()
    {
        using var o = new Ortam();
        var fg = new FinansGirisServisi(o.Db, o.O);
        var banka = o.Banka();
        var b = o.Belge(BelgeTuru.Satis, o.Cari().Id);
        Hareket Tahsilat(string aciklama = "") => new() { Tur = HareketTuru.Tahsilat, Tarih = o.Gun(), BelgeId = b.Id, TutarKurus = 5_000, Aciklama = aciklama };

        // Cash may not go to a bank account, a description holding a card number is refused, and
        // the deferred method cannot be recorded as a single payment block.
        Assert.Throws<IsKuraliHatasi>(() => fg.OdemeKaydet(Tahsilat(), new OdemeParcasi { Yontem = "nakit", HesapId = banka.Id }));
        Assert.Throws<IsKuraliHatasi>(() => fg.OdemeKaydet(Tahsilat("kart 4111 1111 1111 1111"), new OdemeParcasi { Yontem = "nakit", HesapId = o.Kasa() }));
        Assert.Throws<IsKuraliHatasi>(() => fg.OdemeKaydet(Tahsilat(), new OdemeParcasi { Yontem = "vadeli", HesapId = o.Kasa() }));
        var h = fg.OdemeKaydet(Tahsilat("elden"), new OdemeParcasi { Yontem = "nakit", HesapId = o.Kasa() });
        // Yontem carries a display form of the method code kept in OdemeYontemi.
        Assert.Equal(("Nakit", "nakit", 5_000L), (h.Yontem, h.OdemeYontemi, o.M().HesapBakiye(o.Kasa())));
    }

    [Fact]
    public void ParcaliOdemeOdenenHerParcaIcinBirHareketAcar()
    {
        using var o = new Ortam();
        var fg = new FinansGirisServisi(o.Db, o.O);
        var banka = o.Banka();
        var b = o.Belge(BelgeTuru.Satis, o.Cari().Id);
        ParcaliOdemeGirdisi Girdi(params (string Yontem, int? Hesap, long Tutar)[] p) => new()
        {
            BelgeId = b.Id, Tarih = o.Gun(), Grup = "PO-1",
            Parcalar = p.Select(x => new OdemeParcasi { Yontem = x.Yontem, HesapId = x.Hesap, TutarKurus = x.Tutar }).ToList(),
        };

        // Parts totalling 25,000 exceed the 24,000 open on the document, and the balances checked
        // later show nothing from this call remains.
        Assert.Throws<IsKuraliHatasi>(() => fg.ParcaliOdemeKaydet(Girdi(("nakit", o.Kasa(), 20_000), ("havale", banka.Id, 5_000))));
        // 10,000 + 8,000 + 6,000 covers the document, but the deferred part has no account and
        // produces no movement. Only the two paid parts come back, sharing the group code, and the
        // 6,000 deferred amount stays open.
        var l = fg.ParcaliOdemeKaydet(Girdi(("nakit", o.Kasa(), 10_000), ("havale", banka.Id, 8_000), ("vadeli", null, 6_000)));
        Assert.Equal([("nakit", 10_000L, "PO-1"), ("havale", 8_000L, "PO-1")], l.Select(x => (x.OdemeYontemi, x.TutarKurus, x.OdemeGrubu)));
        Assert.Equal(6_000, o.M().Ozet(b).Kalan);
        Assert.Equal(8_000, o.M().HesapBakiye(banka.Id));
    }

    [Fact]
    public void KartlaTahsilatKomisyonuGiderBelgesiyleAyniHesaptanDuser()
    {
        using var o = new Ortam();
        var banka = o.Banka();
        var b = o.Belge(BelgeTuru.Satis, o.Cari().Id);
        var h = new FinansGirisServisi(o.Db, o.O).OdemeKaydet(
            new Hareket { Tur = HareketTuru.Tahsilat, Tarih = o.Gun(), BelgeId = b.Id, TutarKurus = 24_000 },
            new OdemeParcasi { Yontem = "kredi_karti", HesapId = banka.Id, KomisyonKurus = 500, Taksit = 3 });

        // A 500 kuruş commission on a 24,000 card collection creates a finalized expense document
        // of 500, already settled from the same bank account. The bank therefore holds 24,000 −
        // 500 = 23,500, while the sale itself is fully closed.
        var gider = o.Db.Belgeler.Single(x => x.Id == h.KomisyonBelgeId);
        Assert.Equal((BelgeTuru.Gider, BelgeDurumu.Kesin, 500L), (gider.Tur, gider.Durum, gider.GenelKurus));
        Assert.Equal(0, o.M().Ozet(gider).Kalan);
        Assert.Equal(23_500, o.M().HesapBakiye(banka.Id));
        Assert.Equal(0, o.M().Ozet(b).Kalan);
    }
}
