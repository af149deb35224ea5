/*
 * Tests EmlakServisi across property listings, buyer requests, showings and closing a sale with
 * one commission invoice per side. It also covers scored matching between requests and listings,
 * and rent tracking by monthly period. Ilan saves a listing with just the fields these tests vary.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class EmlakTestleri
{
    private static Portfoy Ilan(EmlakServisi s, string baslik, IlanTuru ilan, string tur, string ilce, string oda, decimal m2, long fiyat, int? sahip = null)
        => s.PortfoyKaydet(new Portfoy { Baslik = baslik, Ilan = ilan, Tur = tur, Ilce = ilce, Oda = oda, M2 = m2, FiyatKurus = fiyat, SahipCariId = sahip });

    [Fact]
    public void SatisKapanincaPortfoyVeAlicininTalebiKapanirTarafBasinaKomisyonFaturasiKesilir()
    {
        using var o = new Ortam();
        var s = new EmlakServisi(o.Db, o.O);
        var sahip = o.Cari("Mal sahibi");
        var alici = o.Cari("Alıcı");
        var p = Ilan(s, "Deniz manzaralı", IlanTuru.Satilik, "Daire", "Kadıköy", "3+1", 120, 5_000_000_00, sahip.Id);
        var satilikTalep = s.TalepKaydet(new EmlakTalep { CariId = alici.Id, Ilan = IlanTuru.Satilik });
        s.TalepKaydet(new EmlakTalep { CariId = alici.Id, Ilan = IlanTuru.Kiralik });
        // A showing two hours ahead with no request is refused. A past showing tied to the sale
        // request is accepted, and its document number is the listing No, then G, then the showing
        // id.
        Assert.Throws<IsKuraliHatasi>(() => s.GosterimKaydet(new Gosterim { PortfoyId = p.Id, CariId = alici.Id, Zaman = o.Simdi().AddHours(2), Sonuc = "Beğendi" }));
        var gos = s.GosterimKaydet(new Gosterim { PortfoyId = p.Id, CariId = alici.Id, TalepId = satilikTalep.Id, Zaman = o.Simdi().AddHours(-1), Sonuc = "Teklif verdi" });
        Assert.Equal($"{p.No}-G{gos.Id}", o.Belge().YerGostermeBelgesi(gos.Id).No);

        // On 5_000_000_00 the suggestion is 100_000_00 from each side, 2% of the price, with no
        // warning. Asking 150_000_00 from the buyer does raise one.
        var k = EmlakServisi.KomisyonOner(p, 5_000_000_00);
        Assert.Equal((100_000_00L, 100_000_00L, (string?)null), (k.Alici, k.Satici, k.Uyari));
        Assert.NotNull(EmlakServisi.KomisyonOner(p, 5_000_000_00, alici: 150_000_00).Uyari);
        // Closing with the owner as buyer is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.IslemKapat(p.Id, sahip.Id, 5_000_000_00, k.Alici, k.Satici));

        var islem = s.IslemKapat(p.Id, alici.Id, 5_000_000_00, k.Alici, k.Satici);
        // The buyer invoice totals 120_000_00, which is the 100_000_00 commission plus 20% VAT.
        // The seller invoice goes to the owner's account.
        Assert.Equal(120_000_00, o.Db.Belgeler.Single(x => x.Id == islem.AliciBelgeId).GenelKurus);
        Assert.Equal(sahip.Id, o.Db.Belgeler.Single(x => x.Id == islem.SaticiBelgeId).CariId);
        // Closing ends the sale request but leaves the same buyer's rental request open. It also
        // takes the listing off the active list and blocks further edits and showings on it.
        Assert.Equal([IlanTuru.Kiralik], s.Talepler().Select(x => x.Ilan));
        Assert.Empty(s.Portfoyler());
        Assert.Throws<IsKuraliHatasi>(() => s.PortfoyKaydet(new Portfoy { Id = p.Id, Baslik = "x", Tur = "Daire", Ilce = "Kadıköy", FiyatKurus = 1 }));
        Assert.Throws<IsKuraliHatasi>(() => s.GosterimKaydet(new Gosterim { PortfoyId = p.Id, CariId = alici.Id, Zaman = o.Simdi() }));
        var oz = s.Ozet();
        // This month's summary counts one deal, one showing and 200_000_00 commission from both
        // sides.
        Assert.Equal((1, 1, 200_000_00L), (oz.BuAyIslem, oz.BuAyGosterim, oz.BuAyKomisyon));
    }

    [Fact]
    public void TalepPortfoyleriPuanlaEslesirFiyatYuzdeOnUstuYarimPuanAlir()
    {
        using var o = new Ortam();
        var s = new EmlakServisi(o.Db, o.O);
        var tam = Ilan(s, "Tam", IlanTuru.Satilik, "Daire", "Kadıköy", "3+1", 120, 5_000_000_00);
        var pahali = Ilan(s, "Pahalı", IlanTuru.Satilik, "Daire", "Şişli", "2+1", 90, 5_400_000_00);
        Ilan(s, "Kiralık", IlanTuru.Kiralik, "Daire", "Kadıköy", "3+1", 120, 30_000_00);
        Ilan(s, "Arsa", IlanTuru.Satilik, "Arsa", "Kadıköy", "", 500, 6_000_000_00);
        // A request naming an unknown type (Kale) is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.TalepKaydet(new EmlakTalep { CariId = o.Cari("X").Id, Turler = "Daire, Kale" }));
        // Region names match regardless of case, and room counts regardless of spaces.
        var t = s.TalepKaydet(new EmlakTalep { CariId = o.Cari("Alıcı").Id, Ilan = IlanTuru.Satilik, Turler = "Daire",
            Bolgeler = "KADIKÖY, şişli", EnCokKurus = 5_000_000_00, EnAzM2 = 100, Odalar = "3 + 1, 2+1" });

        var e = s.Eslesmeler(talepId: t.Id);
        // The rental and land listings do not match. Tam fits fully and scores 100. Pahali is 8%
        // over the price ceiling and its 90 m² is under 100, so it scores 70 and lists both
        // misses.
        Assert.Equal([(tam.Id, 100), (pahali.Id, 70)], e.Select(x => (x.Portfoy.Id, x.Puan)));
        Assert.Equal(["fiyat (%10'a kadar üstünde)", "m²"], e[1].Uymayan);
        // Matching also works from the listing side.
        Assert.Equal([t.Id], s.Eslesmeler(portfoyId: tam.Id).Select(x => x.Talep.Id));
    }

    [Fact]
    public void KiraTakibiGecikenDonemleriVeBorcuGosterirFazlaOdemeAlmaz()
    {
        using var o = new Ortam();
        var s = new EmlakServisi(o.Db, o.O);
        var b = o.Bugun();
        var kiraci = o.Cari("Kiracı");
        var satilik = Ilan(s, "Satılık", IlanTuru.Satilik, "Daire", "Kadıköy", "2+1", 80, 1_000_000_00);
        // Rent tracking is refused for a sale listing.
        Assert.Throws<IsKuraliHatasi>(() => s.KiraTakipKaydet(new KiraTakip { PortfoyId = satilik.Id, KiraciCariId = kiraci.Id, AylikKurus = 1 }));
        var p = Ilan(s, "Kiralık", IlanTuru.Kiralik, "Daire", "Kadıköy", "2+1", 80, 10_000_00);
        var k = s.KiraTakipKaydet(new KiraTakip { PortfoyId = p.Id, KiraciCariId = kiraci.Id, AylikKurus = 10_000_00, OdemeGunu = 5, Baslangic = b.AddMonths(-2) });
        // A second tracking on the same listing is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.KiraTakipKaydet(new KiraTakip { PortfoyId = p.Id, KiraciCariId = kiraci.Id, AylikKurus = 1, Baslangic = b }));
        var ilkAy = new DateOnly(b.AddMonths(-2).Year, b.AddMonths(-2).Month, 1);
        s.KiraOdemeYaz(k.Id, b.AddMonths(-2), 10_000_00);
        s.KiraOdemeYaz(k.Id, ilkAy.AddMonths(1), 4_000_00);
        // The second month has 6_000_00 left, so 6_000_01 is one kuruş too much. A month before
        // the start is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.KiraOdemeYaz(k.Id, ilkAy.AddMonths(1), 6_000_01));
        Assert.Throws<IsKuraliHatasi>(() => s.KiraOdemeYaz(k.Id, ilkAy.AddMonths(-1), 1));

        var d = s.KiraDonemleri(k.Id);
        // The first period's due date is the start date itself, not day 5. Only the fully paid
        // first period is not late.
        Assert.Equal(k.Baslangic, d[0].Vade);
        Assert.Equal([false, true, true], d.Select(x => x.Gecikti));
        var satir = s.KiraTakipleri().Single();
        // The debt is the 6_000_00 left on month two plus the 10_000_00 current month, 16_000_00
        // in all, over two late months.
        Assert.Equal((16_000_00L, 2), (satir.Borc, satir.GecikenAy));
    }
}
