/*
 * Tests the personal-finance service across transactions, accounts, budgets, instalment debts,
 * savings goals, bills, the document vault, assets, reports and recurring entries. Every test
 * starts from Ks, which seeds default categories and the wallet account. The small builders look
 * categories up by name and default the account to the wallet. Amounts are in kuruş and dates are
 * offsets from the test clock.
 */
using System.Text;
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class KisiselTestleri
{
    /// <summary>Pano ekranının ilk açılıştaki hazırlığından sonra servis.</summary>
    static KisiselServisi Ks(Ortam o)
    {
        var s = new KisiselServisi(o.Db, o.O);
        // Seeds the default categories and the wallet before any lookup by name.
        s.Hazirla();
        return s;
    }

    /// <summary>
    /// First throws if the seed lacks a category with this exact name.
    /// </summary>
    static int Kat(KisiselServisi s, string ad) => s.Kategoriler().First(x => x.Ad == ad).Id;
    /// <summary>
    /// Single fails unless exactly one account carries the wallet's name.
    /// </summary>
    static int Cuzdan(KisiselServisi s) => s.Hesaplar().Single(x => x.Hesap.Ad == "Cüzdan").Hesap.Id;

    /// <summary>
    /// Defaults to today and to the wallet when no day or account is given.
    /// </summary>
    static KsIslem Islem(Ortam o, KisiselServisi s, KsIslemTuru tur, long tutar, string kategori, string aciklama = "", int gun = 0, int? hesap = null)
        => new() { Tur = tur, Tarih = o.Gun(gun), HesapId = hesap ?? Cuzdan(s), TutarKurus = tutar, KategoriId = Kat(s, kategori), Aciklama = aciklama };

    /// <summary>
    /// Leaves every optional criterion null and sets only the search text.
    /// </summary>
    static KsFiltre Filtre(string ara = "") => new(null, null, null, null, null, null, null, ara, false, "tarih_azalan", 0, 500);

    [Fact]
    public void IslemKaydedilirBenzeriOnaysizGecmezAranirIptalEdilir()
    {
        using var o = new Ortam();
        var s = Ks(o);
        // Running Hazirla a second time must not duplicate the seed: there are still 18 categories
        // and one account.
        s.Hazirla();
        Assert.Equal((18, 1), (s.Kategoriler().Count, s.Hesaplar().Count));
        s.IslemKaydet(Islem(o, s, KsIslemTuru.Gelir, 500_000, "Maaş", "Haziran maaşı"));
        var i = s.IslemKaydet(Islem(o, s, KsIslemTuru.Gider, 15_000, "Market ve gıda", "Migros alışveriş"));
        // An expense matching the previous one in type, amount and category on the same day is
        // refused unless confirmed.
        Assert.Throws<IsKuraliHatasi>(() => s.IslemKaydet(Islem(o, s, KsIslemTuru.Gider, 15_000, "Market ve gıda")));
        // The true argument confirms the near-duplicate.
        s.IslemKaydet(Islem(o, s, KsIslemTuru.Gider, 15_000, "Market ve gıda", "Migros ikinci"), null, true);
        // An income cannot use an expense category.
        Assert.Throws<IsKuraliHatasi>(() => s.IslemKaydet(Islem(o, s, KsIslemTuru.Gelir, 1_000, "Market ve gıda")));

        // Search is case-insensitive, including the Turkish dotted capital I, and finds both
        // grocery expenses.
        Assert.Equal(2, s.Islemler(Filtre("MİGROS")).Toplam);
        s.IslemIptal(i.Id, "yanlış");
        var (l, n) = s.Islemler(Filtre());
        // After the cancellation two entries remain, and the confirmed second expense is listed
        // first.
        Assert.Equal((2, "Migros ikinci"), (n, l[0].Aciklama));
        // 500,000 − 15,000 = 485,000, since the cancelled expense no longer counts.
        Assert.Equal(485_000, s.Bakiye(Cuzdan(s)));
    }

    [Fact]
    public void HesapBakiyesiTransferlerleVeParaBirimleriyleYurur()
    {
        using var o = new Ortam();
        var s = Ks(o);
        var tl = s.HesapKaydet(new KsHesap { Ad = "Banka", Tur = KsHesapTuru.Banka, AcilisKurus = 100_000 });
        // The currency code is trimmed and upper-cased to USD.
        var usd = s.HesapKaydet(new KsHesap { Ad = "Dolar", Tur = KsHesapTuru.Birikim, ParaBirimi = " usd " });
        var t = new KsIslem { Tur = KsIslemTuru.Transfer, Tarih = o.Gun(), HesapId = tl.Id, HedefHesapId = usd.Id, TutarKurus = 30_000 };
        // A transfer between different currencies needs the target amount.
        Assert.Throws<IsKuraliHatasi>(() => s.IslemKaydet(t));
        t.HedefTutarKurus = 1_000;
        s.IslemKaydet(t);

        // The source loses 30,000 lira and the target gains the 1,000 given in its own currency.
        Assert.Equal((70_000L, 1_000L), (s.Bakiye(tl.Id), s.Bakiye(usd.Id)));
        // The balance as of yesterday ignores today's transfer.
        Assert.Equal(100_000, s.Bakiye(tl.Id, o.Gun(-1)));
        // Totals are kept per currency and never summed across currencies.
        Assert.Equal(new Dictionary<string, long> { ["TRY"] = 70_000, ["USD"] = 1_000 }, s.ToplamBakiye());
        // The currency of an existing account cannot be changed.
        Assert.Throws<IsKuraliHatasi>(() => s.HesapKaydet(new KsHesap { Id = usd.Id, Ad = "Dolar", ParaBirimi = "EUR" }));
    }

    [Fact]
    public void AylikButceUyarirAsilincaIsaretlenir()
    {
        using var o = new Ortam();
        var s = Ks(o);
        var market = Kat(s, "Market ve gıda");
        // Budgets on an income category are refused.
        Assert.Throws<IsKuraliHatasi>(() => s.ButceKaydet(new KsButce { Ad = "Maaş", KategoriId = Kat(s, "Maaş"), TutarKurus = 1, Bas = o.Gun(), Bit = o.Gun() }));
        // A monthly 10,000 budget that warns at 80%.
        s.ButceKaydet(new KsButce { Ad = "Market", Aylik = true, KategoriId = market, TutarKurus = 10_000, UyariYuzde = 80, Bas = o.Gun(), Bit = o.Gun() });
        s.IslemKaydet(Islem(o, s, KsIslemTuru.Gider, 3_000, "Market ve gıda", gun: -30));
        s.IslemKaydet(Islem(o, s, KsIslemTuru.Gider, 9_000, "Market ve gıda", gun: -1));
        // A different category that the market budget ignores.
        s.IslemKaydet(Islem(o, s, KsIslemTuru.Gider, 5_000, "Ulaşım"));

        var b = Assert.Single(s.ButceDurumu());
        // 9,000 of 10,000 is 90%, past the warning line but not over, and the expense from 30 days
        // ago shows as the previous period's 3,000.
        Assert.Equal((9_000L, 90.0m, true, false, (long?)3_000), (b.Gercek, b.Yuzde, b.Uyari, b.Asildi, b.OncekiGercek));
        s.IslemKaydet(Islem(o, s, KsIslemTuru.Gider, 2_000, "Market ve gıda"));
        b = Assert.Single(s.ButceDurumu());
        // Another 2,000 makes 11,000, which leaves −1,000 and sets the overrun flag.
        Assert.Equal((-1_000L, true), (b.Kalan, b.Asildi));
    }

    [Fact]
    public void TaksitliBorcGecikeniKalanaGoreHesaplarOdemeHesaptanDuser()
    {
        using var o = new Ortam();
        var s = Ks(o);
        var cuzdan = Cuzdan(s);
        // 90,000 in three instalments starting 40 days ago.
        var plan = KisiselServisi.TaksitPlani(90_000, 3, o.Gun(-40));
        // Refused: the record's 80,000 differs from the plan total and it sets no direction.
        Assert.Throws<IsKuraliHatasi>(() => s.BorcKaydet(new KsBorc { Karsi = "Ahmet", TutarKurus = 80_000 }, plan));
        var borc = s.BorcKaydet(new KsBorc { Karsi = "Ahmet", Yon = KsBorcYonu.Borcum, TutarKurus = 90_000 }, plan);
        // 60,000 overdue means two of the 30,000 instalments are past their dates.
        Assert.Equal((60_000L, "Gecikmiş"), (s.BorcDurumu(borc.Id).GecikenKurus, s.BorcDurumu(borc.Id).Durum));

        var od = s.BorcOde(borc.Id, 40_000, o.Gun(), cuzdan);
        var d = s.BorcDurumu(borc.Id);
        // The 40,000 clears instalment 1 and 10,000 of instalment 2, so 20,000 stays overdue and
        // number 2 is next.
        Assert.Equal((40_000L, 50_000L, 20_000L, 2), (d.Odenen, d.Kalan, d.GecikenKurus, d.SonrakiTaksit!.Sira));
        // Paying from the wallet takes it below zero.
        Assert.Equal(-40_000, s.Bakiye(cuzdan));
        // Paying more than the remaining 50,000 is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.BorcOde(borc.Id, 50_001, o.Gun(), null));
        s.BorcOdemeIptal(od.Id);
        // Cancelling the payment restores both the debt and the wallet.
        Assert.Equal((0L, 0L), (s.BorcDurumu(borc.Id).Odenen, s.Bakiye(cuzdan)));
    }

    [Fact]
    public void HedefKatkisiSerbestBakiyeyleSinirliTahminHizdanGelir()
    {
        using var o = new Ortam();
        var s = Ks(o);
        var h = s.HesapKaydet(new KsHesap { Ad = "Birikim", Tur = KsHesapTuru.Birikim, AcilisKurus = 100_000 });
        var hedef = s.HedefKaydet(new KsHedef { Ad = "Tatil", HedefKurus = 100_000 });
        // Sets aside 30,000 of the account's 100,000 for the goal.
        s.Katki(hedef.Id, h.Id, 30_000, o.Gun());

        var d = s.HedefDurumu(hedef.Id);
        // 30% done with 70,000 left, and the finish is estimated 210 days out.
        Assert.Equal((30_000L, 70_000L, 30.0m, (DateOnly?)o.Gun(210)), (d.Ayrilan, d.Kalan, d.Yuzde, d.TahminiBitis));
        // An allocation cannot exceed the account's free 70,000.
        Assert.Throws<IsKuraliHatasi>(() => s.Katki(hedef.Id, h.Id, 70_001, o.Gun()));
        // A negative amount releases money, but no more than the 30,000 allocated.
        Assert.Throws<IsKuraliHatasi>(() => s.Katki(hedef.Id, h.Id, -30_001, o.Gun()));
        // Free balance here is 100,000 minus the 30,000 allocated.
        Assert.Equal(70_000, s.Hesaplar().Single(x => x.Hesap.Id == h.Id).Serbest);
    }

    [Fact]
    public void FaturaOdenincePeriyotIlerlerGiderYazilirGeriAlinabilir()
    {
        using var o = new Ortam();
        var s = Ks(o);
        var cuzdan = Cuzdan(s);
        var f = s.FaturaKaydet(new KsFatura { Ad = "Elektrik", Periyot = KsPeriyot.Aylik, SonrakiTarih = o.Gun(), BeklenenKurus = 50_000, HesapId = cuzdan, KategoriId = Kat(s, "Faturalar") });
        // Paying 55,000 with the flag set also moves the expected amount to 55,000.
        var od = s.FaturaOde(f.Id, 55_000, o.Gun(), true);
        f = s.Faturalar().Single();
        // The monthly bill moves one month ahead, and the payment is booked as a wallet expense.
        Assert.Equal((o.Gun().AddMonths(1), 55_000L, -55_000L), (f.SonrakiTarih, f.BeklenenKurus, s.Bakiye(cuzdan)));
        // The price history keeps both the old and the new amount.
        Assert.Equal([50_000L, 55_000L], s.FiyatGecmisi(f.Id).Select(x => x.TutarKurus).OrderBy(x => x));

        s.FaturaOdemeIptal(od.Id);
        // Undoing the payment rolls the due date back and refunds the wallet.
        Assert.Equal((o.Gun(), 0L), (s.Faturalar().Single().SonrakiTarih, s.Bakiye(cuzdan)));
        var hesapsiz = s.FaturaKaydet(new KsFatura { Ad = "Su", SonrakiTarih = o.Gun(), BeklenenKurus = 1_000 });
        // A bill with no account cannot be paid with the expense flag set.
        Assert.Throws<IsKuraliHatasi>(() => s.FaturaOde(hesapsiz.Id, 1_000, o.Gun(), true));
        // The refused payment leaves no record.
        Assert.Empty(s.FaturaOdemeleri(hesapsiz.Id));
    }

    [Fact]
    public void BelgeKasasiYalnizPdfVeResimAlirSifreliSaklar()
    {
        using var o = new Ortam();
        var s = Ks(o);
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n% kira sözleşmesi\n%%EOF");
        var b = s.BelgeEkle(new KsBelge { Ad = "Kira sözleşmesi", DosyaAd = "kira.pdf", Kategori = "Diger" }, pdf);
        // The stored bytes differ from the input, yet reading returns the original.
        Assert.True(b.Sifreli);
        Assert.NotEqual(pdf, o.Db.KsBelgeIcerikleri.Single().Veri);
        Assert.Equal(pdf, s.BelgeOku(b.Id));
        // Plain text is refused, and only PDF or image content is accepted.
        Assert.Throws<IsKuraliHatasi>(() => s.BelgeEkle(new KsBelge { Ad = "Not", DosyaAd = "not.txt" }, Encoding.ASCII.GetBytes("düz metin")));
        // The same content is refused again, even under another name.
        Assert.Throws<IsKuraliHatasi>(() => s.BelgeEkle(new KsBelge { Ad = "Kopya", DosyaAd = "kopya.pdf" }, pdf));
        // Search ignores Turkish diacritics, so the plain query finds the accented title.
        Assert.Equal([b.Id], s.Belgeler("sozlesme").Select(x => x.Id));
    }

    [Fact]
    public void VarlikDegerTarihiBugunOlurEksiTutarReddedilir()
    {
        using var o = new Ortam();
        var s = Ks(o);
        // A negative purchase price is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.VarlikKaydet(new KsVarlik { Ad = "Araba", AlisKurus = -1 }));
        var v = s.VarlikKaydet(new KsVarlik { Ad = "Araba", Tur = "Araba", TahminiDegerKurus = 50_000_000 });
        // The value date defaults to today when not set.
        Assert.Equal(o.Gun(), v.DegerTarihi);
        Assert.Equal([v.Id], s.Varliklar().Select(x => x.Id));
    }

    [Fact]
    public void RaporlarBolunmusGideriKategorilereDagitirPanoOzetler()
    {
        using var o = new Ortam();
        var s = Ks(o);
        var gider = Islem(o, s, KsIslemTuru.Gider, 10_000, "Market ve gıda", "Haftalık");
        var parcalar = new List<KsIslemParca> { new() { KategoriId = Kat(s, "Market ve gıda"), TutarKurus = 6_000 }, new() { KategoriId = Kat(s, "Ulaşım"), TutarKurus = 3_000 } };
        // Parts totalling 9,000 against a 10,000 expense are refused.
        Assert.Throws<IsKuraliHatasi>(() => s.IslemKaydet(gider, parcalar));
        parcalar[1].TutarKurus = 4_000;
        s.IslemKaydet(gider, parcalar);
        s.IslemKaydet(Islem(o, s, KsIslemTuru.Gelir, 30_000, "Maaş"));

        var k = s.KategoriRaporu(o.Gun(-1), o.Gun());
        // The split expense is reported per part, 6,000 and 4,000 or 60% and 40%, and income stays
        // out of this report.
        Assert.Equal([["TRY", "Market ve gıda", 6_000L, 60.0m], ["TRY", "Ulaşım", 4_000L, 40.0m]], k.Satirlar);
        var gg = s.GelirGiderRaporu(12);
        // Twelve monthly rows, the last showing income 30,000, expense 10,000 and net 20,000.
        Assert.Equal((12, 30_000L, 10_000L, 20_000L), (gg.Satirlar.Count, gg.Satirlar[^1][1], gg.Satirlar[^1][2], gg.Satirlar[^1][3]));
        var pano = s.Pano();
        // One card per entry in Kartlar.
        Assert.Equal(KisiselServisi.Kartlar.Length, pano.Count);
        Assert.Equal(Para.Yaz(10_000), pano.Single(x => x.Anahtar == "gider").Deger);
    }

    [Fact]
    public void DuzenliHareketVadesiGelenDonemleriBirKezAcar()
    {
        using var o = new Ortam();
        var s = Ks(o);
        // Transfers cannot recur.
        Assert.Throws<IsKuraliHatasi>(() => s.TekrarKaydet(new KsTekrar { Ad = "Virman", Tur = KsIslemTuru.Transfer, HesapId = Cuzdan(s), TutarKurus = 1, Sonraki = o.Gun() }));
        s.TekrarKaydet(new KsTekrar { Ad = "Kira", Tur = KsIslemTuru.Gider, HesapId = Cuzdan(s), KategoriId = Kat(s, "Konut"), TutarKurus = 20_000, Sonraki = o.Gun(-65) });
        s.TekrarKaydet(new KsTekrar { Ad = "Aidat", Tur = KsIslemTuru.Gider, HesapId = Cuzdan(s), TutarKurus = 1_000, Sonraki = o.Gun(-65), Bitis = o.Gun(-30) });

        // Rent due from 65 days ago gives three monthly entries up to today and the dues give two
        // before their end date, five in all, and a rerun creates none.
        Assert.Equal(5, s.TekrarlariUret());
        Assert.Equal(0, s.TekrarlariUret());
        // 3 × 20,000 + 2 × 1,000 = 62,000 taken from the wallet.
        Assert.Equal(-62_000, s.Bakiye(Cuzdan(s)));
        var t = s.Tekrarlar();
        // Ordered by next date: the dues go inactive past their end, while the rent stays active
        // one month ahead.
        Assert.Equal([(o.Gun(-65).AddMonths(2), false), (o.Gun(-65).AddMonths(3), true)], t.Select(x => (x.Sonraki, x.Aktif)));
    }
}
