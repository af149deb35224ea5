/*
 * Tests progress payments (hakediş) and price difference. A priced tender scenario is turned into
 * a contract, and then periods are opened, given quantities, computed, approved and revised
 * through HakedisServisi, which H rebuilds on every access over the shared database. Price
 * difference is checked both through the standalone FiyatFarki formula and inside a contract that
 * requires it before approval. All amounts are kuruş.
 */
using System.Text.Json;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Xunit;
using static WelvoLia.Tests.InsaatIhale.InsaatIhaleVeri;

namespace WelvoLia.Tests.InsaatIhale;

public sealed class HakedisTestleri : IDisposable
{
    private readonly Ortam e = new();
    public void Dispose() => e.Dispose();

    private HakedisServisi H => new(e.Db, e.O);
    private static readonly DateOnly Ocak = new(2026, 1, 1);

    /// <summary>Keşif A senaryosunda fiyatlanır ve sözleşmeye çevrilir: 10 × 1000 TL + 20 × 500 TL.</summary>
    private (Sozlesme S, List<SozlesmeKalem> K) IhaledenSozlesme(int ihaleId, List<IhaleKalem> k)
    {
        var i = new IhaleServisi(e.Db, e.O);
        int sid = i.Senaryolar(ihaleId).Single().Id;
        i.TeklifYaz(sid, k[0].Id, 100_000);
        // Creating the contract is refused while the second item still has no offer price.
        Assert.Throws<IsKuraliHatasi>(() => H.IhaledenOlustur(ihaleId, sid));
        i.TeklifYaz(sid, k[1].Id, 50_000);
        var s = H.IhaledenOlustur(ihaleId, sid);
        return (s, H.Kalemler(s.Id));
    }

    [Fact]
    public void HakedisDonemleriKesintilerleHesaplanirOnaylanirRevizeEdilir()
    {
        var (ihale, kalemler) = Kesif(e, ("H.1", 1, 10), ("H.2", 1, 20));
        var (s, k) = IhaledenSozlesme(ihale, kalemler);
        // 10 × 100 000 + 20 × 50 000 = 2 000 000, and the tender is marked as won.
        Assert.Equal(2_000_000, s.SozlesmeBedeliKurus);
        Assert.Equal(IhaleDurumu.Kazanildi, new IhaleServisi(e.Db, e.O).Getir(ihale).Durum);
        s = H.Sozlesmeler().Single();
        s.AvansKurus = 300_000; s.AvansMahsupOrani = 20; s.TeminatKesintiOrani = 5; s.DigerKesintiOrani = 1; s.KdvOrani = 20;
        H.Kaydet(s);

        var h1 = H.Yeni(s.Id, Ocak, Ocak.AddDays(30));
        H.MiktarYaz(h1.Id, k[0].Id, 4);
        H.MiktarYaz(h1.Id, k[1].Id, 10);
        var r = H.Hesapla(h1.Id);
        // 4 × 100 000 + 10 × 50 000 = 900 000. Advance offset 20% = 180 000, retention 5% = 45
        // 000, other 1% = 9 000, VAT 20% = 180 000. Payable: 900 000 + 180 000 − 180 000 − 45 000
        // − 9 000 = 846 000.
        Assert.Equal((900_000L, 180_000L, 45_000L, 9_000L, 180_000L, 846_000L), (r.BuDonemTutar, r.AvansMahsup, r.TeminatKesinti, r.DigerKesinti, r.Kdv, r.Odenecek));
        // A new period that overlaps the draft h1 is refused.
        Assert.Throws<IsKuraliHatasi>(() => H.Yeni(s.Id, Ocak, Ocak.AddDays(10)));
        H.Onayla(h1.Id);
        // An approved period accepts no more quantities.
        Assert.Throws<IsKuraliHatasi>(() => H.MiktarYaz(h1.Id, k[0].Id, 5));
        // A period starting on h1's last day already counts as an overlap.
        Assert.Contains("çakışıyor", Assert.Throws<IsKuraliHatasi>(() => H.Yeni(s.Id, Ocak.AddDays(30), Ocak.AddDays(60))).Message);

        // Mahsup oranı %20 (240.000) kalan avansla (120.000) sınırlanır.
        var h2 = H.Yeni(s.Id, Ocak.AddDays(31), Ocak.AddDays(60));
        H.MiktarYaz(h2.Id, k[0].Id, 6);
        H.MiktarYaz(h2.Id, k[1].Id, 12);
        r = H.Hesapla(h2.Id);
        // h2: 6 × 100 000 + 12 × 50 000 = 1 200 000, making the cumulative total 900 000 + 1 200
        // 000 = 2 100 000.
        Assert.Equal((2, 900_000L, 1_200_000L, 2_100_000L, 120_000L), (h2.No, r.OncekiToplam, r.BuDonemTutar, r.KumulatifTutar, r.AvansMahsup));
        // Item 1 reaches exactly 10 of its 10 and is not flagged. Item 2 reaches 22 of its 20 and
        // is flagged.
        Assert.Equal([false, true], r.Satirlar.Select(x => x.SozlesmeAsimi));
        H.Onayla(h2.Id);

        var rev = H.Revize(h1.Id);
        // The revision keeps period number 1, gets revision number 1, starts as a draft and
        // carries over h1's quantities.
        Assert.Equal((1, 1, HakedisDurumu.Taslak), (rev.No, rev.Revizyon, rev.Durum));
        Assert.Equal(900_000, H.Hesapla(rev.Id).BuDonemTutar);
        H.MiktarYaz(rev.Id, k[0].Id, -1);
        // After its quantity is set to −1, the revision cannot be approved.
        Assert.Throws<IsKuraliHatasi>(() => H.Onayla(rev.Id));
        // Revising h2 is refused in this state.
        Assert.Throws<IsKuraliHatasi>(() => H.Revize(h2.Id));
    }

    [Fact]
    public void FiyatFarkiFormulIleHesaplanir()
    {
        // G builds weights for a and c, base indices of 100, current indices a = 110 and c = 100,
        // and B, which defaults to 0.90.
        FfGirdi G(decimal a, decimal c, decimal b = 0.90m) =>
            new(new() { ["a"] = a, ["c"] = c }, new() { ["a"] = 100, ["c"] = 100 }, new() { ["a"] = 110, ["c"] = 100 }, b);
        var (pn, fark, aciklama) = FiyatFarki.Hesapla(1_000_000, G(0.5m, 0.5m));
        // Pn = 0.5 × 110/100 + 0.5 × 100/100 = 1.05, and F = 1 000 000 × 0.9 × 0.05 = 45 000.
        Assert.Equal((1.05m, 45_000L), (pn, fark));
        Assert.Contains("F = Aₙ × B × (Pₙ − 1)", aciklama);
        // Each of these is refused: weights summing to 0.9, B = 0, and an index with no base
        // value.
        Assert.Throws<IsKuraliHatasi>(() => FiyatFarki.Hesapla(1_000_000, G(0.5m, 0.4m)));
        Assert.Throws<IsKuraliHatasi>(() => FiyatFarki.Hesapla(1_000_000, G(0.5m, 0.5m, b: 0)));
        Assert.Throws<IsKuraliHatasi>(() => FiyatFarki.Hesapla(1_000_000, new FfGirdi(new() { ["a"] = 1 }, new(), new() { ["a"] = 1 }, 0.9m)));
    }

    [Fact]
    public void FiyatFarkliSozlesmedeFarkOnaydanOnceHesaplanir()
    {
        var kat = JsonSerializer.Serialize(new Dictionary<string, decimal> { ["a"] = 0.6m, ["c"] = 0.3m });
        // This incomplete setup is refused: weights 0.6 + 0.3, no B and no base indices.
        Assert.Throws<IsKuraliHatasi>(() => H.Kaydet(new Sozlesme { Ad = "Yol", FiyatFarkiVar = true, FfKatsayilar = kat }));
        var s = H.Kaydet(new Sozlesme
        {
            Ad = "Yol yapımı", FiyatFarkiVar = true, FfB = 0.9m, KdvOrani = 20,
            FfKatsayilar = JsonSerializer.Serialize(new Dictionary<string, decimal> { ["a"] = 0.5m, ["c"] = 0.5m }),
            FfTemel = JsonSerializer.Serialize(new Dictionary<string, decimal> { ["a"] = 100, ["c"] = 100 })
        });
        var k = H.KalemKaydet(new SozlesmeKalem { SozlesmeId = s.Id, PozNo = "Y.1", Birim = "m", SozlesmeMiktari = 100, BirimFiyatKurus = 100_000 });
        var h = H.Yeni(s.Id, Ocak, Ocak.AddDays(30));
        H.MiktarYaz(h.Id, k.Id, 10);
        // Approval requires the price difference to be computed first.
        Assert.Throws<IsKuraliHatasi>(() => H.Onayla(h.Id));
        // 10 units × 100 000 = 1 000 000 of work gives the same 45 000 as the formula test.
        Assert.Equal(45_000, H.FiyatFarkiHesapla(h.Id, new() { ["a"] = 110, ["c"] = 100 }));
        var r = H.Hesapla(h.Id);
        // The VAT base includes the difference, 1 000 000 + 45 000, and 20% of that is 209 000.
        Assert.Equal((1_045_000L, 209_000L), (r.KdvMatrah, r.Kdv));
        // Miktar değişince eski fark silinir; yeniden hesaplanmadan onaylanmaz.
        H.MiktarYaz(h.Id, k.Id, 20);
        // Changing the quantity drops the computed difference, so approval is blocked again.
        Assert.Throws<IsKuraliHatasi>(() => H.Onayla(h.Id));
        // 20 units double the work, so the difference doubles to 90 000.
        Assert.Equal(90_000, H.FiyatFarkiHesapla(h.Id, new() { ["a"] = 110, ["c"] = 100 }));
        H.Onayla(h.Id);
        // After approval, changing the item's contract quantity is refused.
        Assert.Throws<IsKuraliHatasi>(() => H.KalemKaydet(new SozlesmeKalem { Id = k.Id, SozlesmeId = s.Id, SozlesmeMiktari = 1 }));
    }
}
