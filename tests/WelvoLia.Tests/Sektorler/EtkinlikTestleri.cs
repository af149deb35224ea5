/*
 * Tests EtkinlikServisi through an event's life, from Teklif through Kesinlestir to Yapildi or
 * Iptal. Along the way it checks totals, collections, a payment plan, supplier invoices and
 * printed documents. Kur builds the shared setup: one event at 20% VAT with a 100-person menu and
 * a decor line linked to a supplier.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class EtkinlikTestleri
{
    private static (EtkinlikServisi S, Etkinlik E, EtkinlikKalem Dekor) Kur(Ortam o)
    {
        var s = new EtkinlikServisi(o.Db, o.O);
        var e = s.Kaydet(new Etkinlik { CariId = o.Cari("Gelin ailesi").Id, Ad = "Düğün", Tur = "Düğün",
            Baslangic = o.Simdi().AddHours(-2), Bitis = o.Simdi().AddHours(3), KdvOran = 20 });
        s.KalemKaydet(new EtkinlikKalem { EtkinlikId = e.Id, Ad = "Menü", Miktar = 100, Birim = "kişi", SatisKurus = 500_00, MaliyetKurus = 300_00 });
        var dekor = s.KalemKaydet(new EtkinlikKalem { EtkinlikId = e.Id, Ad = "Dekor", SatisKurus = 10000_00, MaliyetKurus = 6000_00, TedarikciCariId = o.Cari("Çiçekçi").Id });
        return (s, e, dekor);
    }

    [Fact]
    public void TekliftenYapildiyaHesapTahsilatVeSatisFaturasi()
    {
        using var o = new Ortam();
        var (s, e, _) = Kur(o);
        Assert.Equal(EtkinlikDurumu.Teklif, e.Durum);
        // Totals from Kur: net is 100 × 500_00 + 10000_00 = 60000_00, VAT is 12000_00 and gross is
        // 72000_00. Costs are 100 × 300_00 + 6000_00 = 36000_00, leaving 24000_00, which is 40% of
        // net. Nothing is paid, so all 72000_00 is due.
        Assert.Equal(new EtkinlikHesap(60000_00, 12000_00, 72000_00, 36000_00, 24000_00, 40.0m, 0, 72000_00), s.Hesap(e.Id));
        // While still a quote, the event takes no payment, cannot be marked done and has no
        // contract. The quote itself prints with its two lines.
        Assert.Throws<IsKuraliHatasi>(() => s.Tahsilat(e.Id, o.Kasa(), 1000_00));
        Assert.Throws<IsKuraliHatasi>(() => s.Yapildi(e.Id));

        Assert.Throws<IsKuraliHatasi>(() => o.Belge().EtkinlikSozlesmesi(e.Id));
        Assert.Equal(2, o.Belge().EtkinlikTeklifi(e.Id).SatirSayisi);
        s.Kesinlestir(e.Id);
        Assert.Equal(e.No, o.Belge().EtkinlikSozlesmesi(e.Id).No);
        s.Tahsilat(e.Id, o.Kasa(), 30000_00);
        // After 30000_00 is paid, 42000_00 is left, so one kuruş more is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.Tahsilat(e.Id, o.Kasa(), 42000_01));
        s.Yapildi(e.Id);
        var y = s.Liste(hepsi: true).Single();
        Assert.Equal(EtkinlikDurumu.Yapildi, y.Durum);
        // Marking the event done issues a sales invoice for the full gross total.
        Assert.Equal(72000_00, o.Db.Belgeler.Single(x => x.Id == y.BelgeId).GenelKurus);
        // Yapıldı faturasına bağlanan tahsilat da ödenen sayılır; etkinlikten tahsilat artık alınmaz.
        new MuhasebeServisi(o.Db, o.O).HareketKaydet(new Hareket { Tur = HareketTuru.Tahsilat, Tarih = o.Bugun(), HesapId = o.Kasa(),
            CariId = y.CariId, BelgeId = y.BelgeId, TutarKurus = 2000_00, Yontem = "Nakit", Aciklama = "fatura tahsilatı" });
        Assert.Throws<IsKuraliHatasi>(() => s.Tahsilat(e.Id, o.Kasa(), 1));
        // The 2000_00 posted against that invoice counts as paid: 30000_00 + 2000_00 = 32000_00,
        // leaving 40000_00. A done event drops out of the default list and cannot be cancelled.
        Assert.Equal((32000_00L, 40000_00L), (s.Hesap(e.Id).Odenen, s.Hesap(e.Id).Kalan));
        Assert.Empty(s.Liste());
        Assert.Throws<IsKuraliHatasi>(() => s.Iptal(e.Id, "vazgeçildi"));
    }

    [Fact]
    public void OdemePlaniTahsilatlariVadeSirasiylaDagitirGecikenleriGosterir()
    {
        using var o = new Ortam();
        var (s, e, _) = Kur(o);
        var b = o.Bugun();
        s.Kesinlestir(e.Id);
        // The lines are given out of date order, and the 20000_00 deposit due five days ago is
        // overdue.
        s.PlanYaz(e.Id, [(b.AddDays(10), 52000_00, "Kalan"), (b.AddDays(-5), 20000_00, "Kapora")]);
        Assert.Equal(20000_00, Assert.Single(s.GecikenOdemeler()).Geciken);

        s.Tahsilat(e.Id, o.Kasa(), 30000_00);
        // The 30000_00 fills the earliest-due deposit first and puts 10000_00 on the later line,
        // so nothing is overdue.
        Assert.Equal([20000_00L, 10000_00], s.Plan(e.Id).Select(x => x.OdenenKurus));
        Assert.Empty(s.GecikenOdemeler());

        // Plan yeniden yazılınca alınmış ödemeler yeni satırlara dağıtılır.
        s.PlanYaz(e.Id, [(b.AddDays(-5), 10000_00, "Kapora"), (b.AddDays(-1), 25000_00, "Ara"), (b.AddDays(10), 37000_00, "Kalan")]);
        // The rewrite spreads the same 30000_00 as 10000_00 on the deposit, 20000_00 of the
        // 25000_00 Ara line and none on Kalan. That leaves 5000_00 of Ara overdue.
        Assert.Equal([10000_00L, 20000_00, 0], s.Plan(e.Id).Select(x => x.OdenenKurus));
        Assert.Equal(5000_00, Assert.Single(s.GecikenOdemeler()).Geciken);
        // A plan made of a single zero line is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.PlanYaz(e.Id, [(b, 0, "")]));
    }

    [Fact]
    public void FaturayaAlinanTahsilatPlaniKapatirGecikmeKalmaz()
    {
        using var o = new Ortam();
        var (s, e, _) = Kur(o);
        s.Kesinlestir(e.Id);
        s.PlanYaz(e.Id, [(o.Bugun().AddDays(-5), 72000_00, "Tümü")]);
        s.Yapildi(e.Id);
        var y = s.Liste(hepsi: true).Single();
        new MuhasebeServisi(o.Db, o.O).HareketKaydet(new Hareket { Tur = HareketTuru.Tahsilat, Tarih = o.Bugun(), HesapId = o.Kasa(),
            CariId = y.CariId, BelgeId = y.BelgeId, TutarKurus = 72000_00, Yontem = "Nakit", Aciklama = "fatura tahsilatı" });
        // A collection posted on the invoice, not through the event, still fills the plan line.
        Assert.Equal(72000_00, Assert.Single(s.Plan(e.Id)).OdenenKurus);
        Assert.Empty(s.GecikenOdemeler());
    }

    [Fact]
    public void TedarikciFaturasiKesinEtkinlikteKesilirKalemiKilitler()
    {
        using var o = new Ortam();
        var (s, e, dekor) = Kur(o);
        // Ordering a supplier line is refused before the event is confirmed.
        Assert.Throws<IsKuraliHatasi>(() => s.SiparisVerildi(dekor.Id));
        s.Kesinlestir(e.Id);
        s.TedarikciFaturasi(dekor.Id);
        var k = s.Kalemler(e.Id).Single(x => x.Id == dekor.Id);
        Assert.True(k.Siparis);
        var alis = o.Db.Belgeler.Single(x => x.Id == k.AlisBelgeId);
        // The supplier invoice marks the line as ordered and is a purchase document for the
        // 6000_00 cost plus 20% VAT = 7200_00. Invoicing again or editing the line is then
        // refused.
        Assert.Equal((BelgeTuru.Alis, 7200_00L), (alis.Tur, alis.GenelKurus));
        Assert.Throws<IsKuraliHatasi>(() => s.TedarikciFaturasi(dekor.Id));
        Assert.Throws<IsKuraliHatasi>(() => s.KalemKaydet(new EtkinlikKalem { Id = dekor.Id, EtkinlikId = e.Id, Ad = "Dekor", SatisKurus = 1 }));
        // İptal neden ister; iptal edilen etkinliğe görev eklenmez.
        Assert.Throws<IsKuraliHatasi>(() => s.Iptal(e.Id, "  "));
        s.Iptal(e.Id, "tarih değişti");
        Assert.Throws<IsKuraliHatasi>(() => s.GorevEkle(e.Id, "Masa düzeni", null, ""));
    }
}
