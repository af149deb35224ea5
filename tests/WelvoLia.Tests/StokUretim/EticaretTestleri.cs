/*
 * Tests the e-commerce channel service. An order moves through entry, preparing, shipping and
 * delivery; shipping writes a sales document and an expense document. The tests also cover partial
 * returns at original cost, per-order profitability, and CSV import. Each test registers its
 * channel through the Kanal helper, which sets a 10% commission and a flat 3_000 kuruş shipping
 * fee.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

/// <summary>eticaret/siparisler: kanal siparişi, kargo faturaları, iade, kârlılık, CSV aktarımı.</summary>
public class EticaretTestleri
{
    static EtKanal Kanal(Ortam o) => new EticaretServisi(o.Db, o.O)
        .KanalKaydet(new EtKanal { Ad = "Pazaryeri", CariId = o.Cari("Pazaryeri A.Ş.").Id, KomisyonYuzde = 10, KargoKurus = 3_000 });

    [Fact]
    public void KargolananSiparisFaturalanirStoktanCikarIadeCikisMaliyetiyleDoner()
    {
        using var o = new Ortam();
        var s = new EticaretServisi(o.Db, o.O);
        var k = Kanal(o);
        var u = o.Urun("Kupa");
        o.Giris(u, 5, 5_000);
        var bugun = o.O.Saat.Bugun;
        // 2 × 15_000 = 30_000. The commission is 10% of that, 3_000, and shipping is the channel's
        // flat 3_000.
        var sp = s.SiparisGir(k.Id, "PY-1", bugun, "Ayşe", "İzmir", [new EtSatir(u.Id, 2, 15_000)]);
        Assert.Equal((30_000L, 3_000L, 3_000L), (sp.ToplamKurus, sp.KomisyonKurus, sp.KargoKurus));
        // A repeated channel order number is rejected, so is an order dated tomorrow, and so is
        // delivery before shipping.
        Assert.Throws<IsKuraliHatasi>(() => s.SiparisGir(k.Id, "PY-1", bugun, "", "", [new EtSatir(u.Id, 1, 100)]));
        Assert.Throws<IsKuraliHatasi>(() => s.SiparisGir(k.Id, "PY-2", bugun.AddDays(1), "", "", [new EtSatir(u.Id, 1, 100)]));
        Assert.Throws<IsKuraliHatasi>(() => s.Teslim(sp.Id));

        s.Hazirla(sp.Id);
        // The carrier name "Bilinmez" is rejected, while "Aras" is accepted.
        Assert.Throws<IsKuraliHatasi>(() => s.Kargola(sp.Id, "Bilinmez", "T1"));
        s.Kargola(sp.Id, "Aras", "T1");
        var satis = o.Db.Belgeler.Single(x => x.Id == sp.SatisBelgeId);
        var gider = o.Db.Belgeler.Single(x => x.Id == sp.GiderBelgeId);
        Assert.Equal((BelgeTuru.Satis, 30_000L, k.CariId), (satis.Tur, satis.GenelKurus, satis.CariId));
        // The expense document is commission plus shipping, 3_000 + 3_000 = 6_000. Stock goes from
        // 5 to 3, and a shipped order can no longer be cancelled.
        Assert.Equal((BelgeTuru.Gider, 6_000L), (gider.Tur, gider.GenelKurus));
        Assert.Equal(3, o.Stok(u));
        Assert.Throws<IsKuraliHatasi>(() => s.Iptal(sp.Id, "vazgeçti"));
        s.Teslim(sp.Id);

        var kalem = s.Kalemler(sp.Id).Single();
        // Returning 3 of the 2 ordered is refused. Returning 1 refunds 15_000 and brings the piece
        // back into stock at its purchase cost of 5_000. The order stays in Teslim status.
        Assert.Throws<IsKuraliHatasi>(() => s.Iade(sp.Id, new Dictionary<int, decimal> { [kalem.Id] = 3 }, "kırık"));
        Assert.Equal(15_000, s.Iade(sp.Id, new Dictionary<int, decimal> { [kalem.Id] = 1 }, "kırık"));
        Assert.Equal(4, o.Stok(u));
        Assert.Equal(5_000, o.Db.StokHareketleri.Single(x => x.Tur == StokHareketTuru.Iade).BirimMaliyetKurus);
        Assert.Equal(EtSiparisDurumu.Teslim, s.Siparisler(true).Single().Durum);

        // Profit is 12_500 − 2_500 − 2_500 − 5_000 = 2_500.
        var kar = Assert.Single(s.Karlilik(bugun, bugun));
        // 15.000 KDV'li satış → 12.500; komisyon ve kargo 3.000 KDV'li → 2.500'er; maliyet 5.000
        Assert.Equal((12_500L, 2_500L, 2_500L, 5_000L, 2_500L), (kar.SatisKdvHaric, kar.Komisyon, kar.Kargo, kar.UrunMaliyeti, kar.Kar));
    }

    [Fact]
    public void CsvAyniSiparisNoluSatirlariBirlestirirGirilmisiAtlarHataliyiBildirir()
    {
        using var o = new Ortam();
        var s = new EticaretServisi(o.Db, o.O);
        var k = Kanal(o);
        var st = new StokServisi(o.Db, o.O);
        var kupa = st.UrunKaydet(new Urun { Ad = "Kupa", Kod = "KUPA", Barkod = "8690000000005" });
        st.UrunKaydet(new Urun { Ad = "Tabak", Kod = "TBK" });
        s.SiparisGir(k.Id, "A-0", o.O.Saat.Bugun, "", "", [new EtSatir(kupa.Id, 1, 100)]);
        // The file starts with a byte-order mark and mixes CRLF and LF endings; it also has a
        // blank line. The two A-1 rows are merged into one order. The first row matches a barcode
        // and the second matches the lowercase code "tbk". The total is 2 × 129_990 + 5_000 =
        // 264_980, and the time "13:45" is dropped from the date. A-0 already exists and is
        // skipped. The unknown product "YOK" and the empty order number give the 2 errors.
        var csv = "\uFEFFSipariş No;Sipariş Tarihi;Alıcı;Şehir;Barkod;Adet;Birim Fiyat\r\n"
                + "A-1;14.06.2026 13:45;Ayşe;İzmir;8690000000005;2;\"1.299,90\"\n"
                + "A-1;14.06.2026;Ayşe;İzmir;tbk;1;50\n\n"
                + "A-0;14.06.2026;Ali;Bursa;KUPA;1;10\n"
                + "A-2;14.06.2026;Can;Van;YOK;1;10\n"
                + ";14.06.2026;Can;Van;KUPA;1;10\n";
        var r = s.CsvAktar(k.Id, csv);
        Assert.Equal((1, 1, 2), (r.Eklenen, r.Atlanan, r.Hatalar.Count));
        var a1 = s.Siparisler().Single(x => x.KanalNo == "A-1");
        Assert.Equal((264_980L, new DateOnly(2026, 6, 14), "İzmir"), (a1.ToplamKurus, a1.Tarih, a1.Il));
        Assert.Equal(2, s.Kalemler(a1.Id).Count);
        // Input that lacks the expected columns is rejected as a whole.
        Assert.Throws<IsKuraliHatasi>(() => s.CsvAktar(k.Id, "No;Ürün\nA-9;KUPA"));
    }
}
