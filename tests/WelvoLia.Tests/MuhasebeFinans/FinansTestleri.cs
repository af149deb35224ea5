/*
 * Tests the cash-flow, budget, collection-tracking, currency and reconciliation services. Each
 * test builds on a fresh Ortam, creates documents and payments through the helper extensions, then
 * reads the reports back. All services in a test share o.Db and o.O, so records written by one are
 * visible to the next. Amounts are in kuruş and day offsets count from the test clock's today. A
 * stub HttpMessageHandler feeds a fixed rate bulletin to the currency service, so fetching needs
 * no network.
 */
using System.Net;
using Xunit;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class FinansTestleri
{
    [Fact]
    public void NakitAkisiVadesiGecenAlacagiKatmazSenaryoyaGoreDegisir()
    {
        using var o = new Ortam();
        var f = new FinansAnalizServisi(o.Db, o.O);
        o.Banka(100_000);
        var c = o.Cari();
        // Setup on a 100,000 bank opening: a 24,000 gross sale due in 10 days, a 12,000 sale
        // already 5 days overdue, and a 6,000 purchase due in 3 days.
        o.Belge(BelgeTuru.Satis, c.Id, vade: 10);
        o.Belge(BelgeTuru.Satis, c.Id, 12_000, 1, tarih: -20, vade: -5, kdv: 0);
        o.Belge(BelgeTuru.Alis, c.Id, 6_000, 1, vade: 3, kdv: 0);

        var n = f.NakitAkisi(new NakitSecenek(30, NakitSenaryo.Normal));
        // The overdue 12,000 is reported separately rather than added to inflows, and a 30-day
        // horizon gives five rows.
        Assert.Equal((100_000L, 12_000L, 30, 5), (n.Baslangic, n.VadesiGecenAlacak, n.Gun, n.Haftalar.Count));
        // End balance 118,000 = 100,000 opening + 24,000 in − 6,000 out.
        Assert.Equal((24_000L, 6_000L, 118_000L), (n.Haftalar.Sum(x => x.Giris), n.Haftalar.Sum(x => x.Cikis), n.Haftalar[^1].Bakiye));
        // The day-10 due date puts the sale in the second row as a firm inflow.
        Assert.Equal(24_000, n.Haftalar[1].KesinGiris);
        // On the same data, the optimistic scenario ends 6,000 above the normal one.
        Assert.Equal(124_000, f.NakitAkisi(new NakitSecenek(30, NakitSenaryo.Iyimser)).Haftalar[^1].Bakiye);
        var k = f.NakitAkisi(new NakitSecenek(30, NakitSenaryo.Kotumser));
        // In the pessimistic case, 19,200 is 80% of the 24,000 sale and sits in row 3 instead of
        // row 1, and nothing counts as firm.
        Assert.Equal((19_200L, 0L), (k.Haftalar[3].Giris, k.Haftalar.Sum(x => x.KesinGiris)));
        // A 5-day horizon yields seven rows, not one per week.
        Assert.Equal(7, f.NakitAkisi(new NakitSecenek(5)).Haftalar.Count);
    }

    [Fact]
    public void ButceGerceklesmeYalnizKesinBelgeMatrahiniSayar()
    {
        using var o = new Ortam();
        var f = new FinansAnalizServisi(o.Db, o.O);
        var bugun = o.Gun();
        var malzeme = o.KategoriId("Malzeme");
        // A 10,000 budget for the current month on an expense category.
        f.ButceYaz(bugun.Year, bugun.Month, malzeme, 10_000);
        // Actuals use the net amount, 12,000, although the helper's default 20% VAT makes the
        // gross 14,400.
        o.Belge(BelgeTuru.Gider, null, 12_000, 1, kategoriId: malzeme);
        // The draft expense must not reach the actuals.
        o.Belge(BelgeTuru.Gider, null, 5_000, 1, kategoriId: malzeme, taslak: true);
        // An income document carrying an expense category is rejected.
        Assert.Throws<WelvoLia.Core.Ortak.IsKuraliHatasi>(() => o.Belge(BelgeTuru.Gelir, null, kategoriId: malzeme));

        var r = f.ButceGerceklesme(bugun.Year, bugun.Month);
        // Columns are type, category, budget, actual, overrun and percent, so 12,000 against
        // 10,000 is 2,000 over and 120.0%.
        Assert.Equal(["Gider", "Malzeme", 10_000L, 12_000L, 2_000L, 120.0m], Assert.Single(r.Satirlar));
        // The percent cell of an overrun row carries a colour.
        Assert.Equal("#F8D7D5", r.Renkler![0][5]);
        // Omitting the month covers the whole year and still counts only the final 12,000.
        Assert.Equal(12_000L, Assert.Single(f.ButceGerceklesme(bugun.Year).Satirlar)[3]);
    }

    [Fact]
    public void FinansIzlemGecikeniOneAlirGecOdemeyiVeCiftTahsilatiGosterir()
    {
        using var o = new Ortam();
        var s = new FinansIzlemServisi(o.Db, o.O);
        var gec = o.Cari("Geç Öder");
        var zamaninda = o.Cari("Vadeli Alıcı");
        var kapanan = o.Cari("Kapanan");
        var cift = o.Cari("Çift Yatıran");
        // Four customers: one 30 days overdue and unpaid, one not yet due, one due 20 days ago and
        // paid in full 10 days ago, and one paying 7,000 twice two days apart.
        var g = o.Belge(BelgeTuru.Satis, gec.Id, 50_000, 1, tarih: -40, vade: -30, kdv: 0);
        var z = o.Belge(BelgeTuru.Satis, zamaninda.Id, 60_000, 1, vade: 10, kdv: 0);
        var k = o.Belge(BelgeTuru.Satis, kapanan.Id, 20_000, 1, tarih: -40, vade: -20, kdv: 0);
        o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 20_000, k.Id, tarih: -10);
        o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 7_000, cariId: cift.Id, tarih: -3);
        var ikinci = o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 7_000, cariId: cift.Id, tarih: -1);

        var t = s.TahsilatOncelikleri();
        // The paid invoice drops out, and the 30-day overdue one scores 1.0, ahead of the
        // not-yet-due one at 0.6.
        Assert.Equal([(g.Id, 30, 1.0m), (z.Id, 0, 0.6m)], t.Select(x => (x.BelgeId, x.GecikmeGun, x.Puan)));
        var d = s.OdemeDavranislari();
        // The late payer has 50,000 open and nothing closed, while the paid customer has one
        // closed invoice that was 10 days late on average.
        Assert.Equal([(gec.Id, 0, 0m, 50_000L), (kapanan.Id, 1, 10m, 0L)], d.Select(x => (x.CariId, x.KapananBelge, x.OrtalamaGecikmeGun, x.AcikGecikmis)));
        var u = Assert.Single(s.Uyarilar());
        // The repeated same-amount collection raises a single cift warning that points at the
        // later record.
        Assert.Equal(("cift", (int?)ikinci.Id), (u.Tur, u.KayitId));
    }

    /// <summary>
    /// Answers every request with 200 and the fixed body, and keeps the last request URI in Adres
    /// so the test can check the called address.
    /// </summary>
    sealed class SabitYanit(string icerik) : HttpMessageHandler
    {
        public Uri? Adres;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Adres = r.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(icerik) });
        }
    }

    [Fact]
    public async Task TcmbKurlariBirimeBolunerekYazilirVeGeriyeDonukOkunur()
    {
        using var o = new Ortam();
        var d = new DovizServisi(o.Db, o.O);
        // The bulletin lists three currencies with units of 1, 100 and 10, and the asserts below
        // read back rates per single unit.
        var isleyici = new SabitYanit("""
            <?xml version="1.0" encoding="UTF-8"?>
            <Tarih_Date Tarih="12.06.2026" Date="06/12/2026" Bulten_No="2026/110">
              <Currency Kod="USD" CurrencyCode="USD"><Unit>1</Unit><ForexBuying>38.5012</ForexBuying><ForexSelling>38.5706</ForexSelling></Currency>
              <Currency Kod="JPY" CurrencyCode="JPY"><Unit>100</Unit><ForexBuying>26.5</ForexBuying><ForexSelling>26.7</ForexSelling></Currency>
              <Currency Kod="GBP" CurrencyCode="GBP"><Unit>10</Unit><ForexBuying>520</ForexBuying><ForexSelling>521.5</ForexSelling></Currency>
            </Tarih_Date>
            """);
        var gun = new DateOnly(2026, 6, 12);

        // Returns the bulletin day and a count of 2.
        Assert.Equal((gun, 2), await d.TcmbAl(isleyici));
        Assert.Equal(DovizServisi.TcmbAdres, isleyici.Adres!.ToString());
        // The currency code is matched case-insensitively, and a later day falls back to the
        // latest earlier rate, here the USD selling rate.
        Assert.Equal(38.5706m, d.Kur(gun.AddDays(8), "usd"));
        // 521.5 selling per 10 units gives 52.15.
        Assert.Equal(52.15m, d.Kur(gun, "GBP"));
        // There is no rate before the bulletin day, so the result is null.
        Assert.Null(d.Kur(gun.AddDays(-1), "USD"));
        await d.TcmbAl(isleyici);
        // Fetching the same bulletin again adds no rows.
        Assert.Equal(2, o.Db.Kurlar.Count());
    }

    [Fact]
    public void DovizliBelgeninKurFarkiTahsilatKurundanHesaplanirBirKezBelgelenir()
    {
        using var o = new Ortam();
        var d = new DovizServisi(o.Db, o.O);
        var c = o.Cari();
        // 350,000 kuruş is 3,500 TL, so at a rate of 35 it binds as 100 USD.
        var b = o.Belge(BelgeTuru.Satis, c.Id, 350_000, 1, kdv: 0);
        Assert.Equal(100m, d.Bagla("belge", b.Id, "usd", 35m).DovizTutar);
        // Collecting 176,000 kuruş at 35.20 closes 1,760 / 35.20 = 50 USD.
        var h = o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 176_000, b.Id);
        d.Bagla("hareket", h.Id, "USD", 35.20m);

        var kf = d.KurFarkiHesapla(b.Id)!;
        // 50 USD × (35.20 − 35) = 10 TL = 1,000 kuruş, in our favour.
        Assert.Equal((50m, 1_000L, true), (kf.KapananDoviz, kf.KurFarkiKurus, kf.Lehimize));
        // With 20% VAT the generated sale totals 1,200 for the same customer, under the
        // other-income category.
        var kb = d.KurFarkiBelgesi(b.Id, 20, o.Gun());
        Assert.Equal((BelgeTuru.Satis, c.Id, 1_200L, (int?)o.KategoriId("Diğer gelir")), (kb.Tur, kb.CariId, kb.GenelKurus, kb.KategoriId));
        // A second difference document for the same invoice is refused.
        Assert.Throws<WelvoLia.Core.Ortak.IsKuraliHatasi>(() => d.KurFarkiBelgesi(b.Id, 20, o.Gun()));
        // Column 6 is the running USD balance: 100 after the invoice and 50 after the collection.
        Assert.Equal([100m, 50m], d.CariDovizEkstre(c.Id, "USD").Satirlar.Select(x => (decimal)x[6]!));
    }

    [Fact]
    public void KarSimulasyonuKurDegisiminiYalnizDovizliBelgeyeUygular()
    {
        using var o = new Ortam();
        var c = o.Cari();
        o.Belge(BelgeTuru.Satis, c.Id, 100_000, 1, kdv: 0);
        // Only this 50,000 sale is bound to USD, and the 100,000 one stays in lira.
        new DovizServisi(o.Db, o.O).Bagla("belge", o.Belge(BelgeTuru.Satis, c.Id, 50_000, 1, kdv: 0).Id, "USD", 40m);
        o.Belge(BelgeTuru.Gider, null, 60_000, 1);

        var (g, s) = new FinansIzlemServisi(o.Db, o.O).KarSimulasyonu(10, -5, 20);
        // Baseline: 150,000 revenue, 60,000 cost, 90,000 profit and a 60.0% margin.
        Assert.Equal(new KarSenaryo(150_000, 60_000, 90_000, 60.0m), g);
        // Revenue rises by 25,000 and cost falls 5% to 57,000, so profit is 118,000 and the margin
        // 118,000 / 175,000 ≈ 67.4%.
        Assert.Equal(new KarSenaryo(175_000, 57_000, 118_000, 67.4m), s);
    }

    [Fact]
    public void KapanisKontroluAcikKalanlariGosterir()
    {
        using var o = new Ortam();
        var iz = new FinansIzlemServisi(o.Db, o.O);
        var f = new FinansAnalizServisi(o.Db, o.O);
        var c = o.Cari();
        // Leaves a draft sale open, sends a reconciliation letter that gets no answer, and locks
        // the period through today.
        o.Belge(BelgeTuru.Satis, c.Id, taslak: true);
        f.MutabakatMektubu(c.Id, o.Gun());
        new WelvoLia.Core.Servisler.AyarServisi(o.Db, o.O).DonemKilidiYaz(o.Gun(), "Haziran kapandı");
        // Results are positional, and with this setup items 0 and 4 fail.
        Assert.Equal([false, true, true, true, false, true], iz.KapanisKontrolu(o.Gun()).Select(x => x.Tamam));

        var m = f.Mutabakatlar(c.Id).Single();
        // A dispute without the counterparty's balance is refused.
        Assert.Throws<WelvoLia.Core.Ortak.IsKuraliHatasi>(() => f.MutabakatSonuc(m.Id, false));
        f.MutabakatSonuc(m.Id, false, 20_000, "fatura bizde yok");
        Assert.Equal((MutabakatDurumu.Itiraz, (long?)20_000), (f.Mutabakatlar().Single().Durum, f.Mutabakatlar().Single().KarsiBakiyeKurus));
        // Once the letter is answered, even with a dispute, item 4 passes.
        Assert.True(iz.KapanisKontrolu(o.Gun())[4].Tamam);
        // The lock reaches only today, so checking tomorrow fails item 5.
        Assert.False(iz.KapanisKontrolu(o.Gun().AddDays(1))[5].Tamam);
    }

    [Fact]
    public void HareketDuzenleninceYerindeDegisirYeniKayitAcilmaz()
    {
        using var o = new Ortam();
        var m = o.M();
        var b = o.Belge(BelgeTuru.Satis, o.Cari().Id);
        var h = o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 10_000, belgeId: b.Id);
        // Passing the existing Id updates the row, changing the amount from 10,000 to 24,000.
        var d = m.HareketKaydet(new Hareket { Id = h.Id, Tur = HareketTuru.Tahsilat, Tarih = h.Tarih, HesapId = o.Kasa(), BelgeId = b.Id, TutarKurus = 24_000 });
        Assert.Equal((h.Id, h.No), (d.Id, d.No));
        Assert.Equal(24_000, m.Odenen(b.Id));
        // Editing leaves a single row.
        Assert.Equal(1, o.Db.Hareketler.Count());
    }
}
