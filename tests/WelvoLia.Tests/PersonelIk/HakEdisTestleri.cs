/*
 * Checks the monthly pay proposal built from recorded work days for the monthly, daily and hourly
 * wage types. It also checks the rules on recording wage payments for a period. Work entries go
 * through CalismaKaydiServisi first, then PersonelFinansServisi proposes or records pay for March
 * 2026.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.Tests.PersonelIk.PersonelIkYardim;

namespace WelvoLia.Tests.PersonelIk;

/// <summary>Puantajdan ücret önerisi (UcretTuru'na göre) ve ücret ödemesinin kuralları.</summary>
public class HakEdisTestleri
{
    /// <summary>
    /// Saves the work entries, fails the test on any rejected entry, and returns the proposed March
    /// 2026 amount in kuruş.
    /// </summary>
    static long Oneri(Ortam o, Personel p, params CalismaGirdisi[] girdiler)
    {
        var sonuc = new CalismaKaydiServisi(o.Db, o.O).Kaydet(girdiler);
        Assert.All(sonuc, x => Assert.True(x.Basarili, x.Mesaj));
        return new PersonelFinansServisi(o.Db, o.O).HakEdisOner(p.Id, 2026, 3).TutarKurus;
    }

    [Fact]
    public void AylikUcretDevamsizlikVeUcretsizIzinKadarDuserFazlaMesaiEklenir()
    {
        using var o = new Ortam();
        // Overtime adds 2 × 13,333.33 × 1.5 = 40,000, so the total is 3,000,000 − 200,000 + 40,000
        // = 2,840,000. The paid leave day deducts nothing.
        var p = o.Kisi("Aylıkçı", UcretTuru.Aylik, 3_000_000);
        // 3.000.000 − 2 gün × 100.000 + 2 saat × (100.000 / 7,5) × %150
        Assert.Equal(2_840_000, Oneri(o, p, new(p.Id, Mart(2), FazlaSaat: 2),
            new(p.Id, Mart(3), Durum: CalismaDurumu.Devamsiz), new(p.Id, Mart(4), Durum: CalismaDurumu.UcretsizIzin),
            new(p.Id, Mart(5), Durum: CalismaDurumu.UcretliIzin)));
    }

    [Fact]
    public void GunlukUcretGunKatsayisiVeUcretliIzinleOdenir()
    {
        using var o = new Ortam();
        var p = o.Kisi("Yevmiyeci", UcretTuru.Gunluk, 100_000);
        // 1 + 1.5 worked days plus one paid leave day make 3.5 × 100,000 = 350,000; the unpaid
        // leave day adds nothing.
        Assert.Equal(350_000, Oneri(o, p, new(p.Id, Mart(2), Gun: 1), new(p.Id, Mart(3), Gun: 1.5m),
            new(p.Id, Mart(4), Durum: CalismaDurumu.UcretliIzin), new(p.Id, Mart(5), Durum: CalismaDurumu.UcretsizIzin)));
    }

    [Fact]
    public void SaatlikUcretFazlaMesaiCarpaniylaOdenir()
    {
        using var o = new Ortam();
        // 75,000 + 7,500 + 75,000 = 157,500; the unpaid leave day adds nothing.
        var p = o.Kisi("Saatlikçi", UcretTuru.Saatlik, 10_000);
        // 7,5 saat × 10.000 + 0,5 saat × 10.000 × %150 + ücretli izin 7,5 saat × 10.000
        Assert.Equal(157_500, Oneri(o, p, new(p.Id, Mart(2), Saat: 8), new(p.Id, Mart(3), Durum: CalismaDurumu.UcretliIzin),
            new(p.Id, Mart(4), Durum: CalismaDurumu.UcretsizIzin)));
    }

    [Fact]
    public void AyIcindeUcretDegisinceHerDilimKendiUcretiyleHesaplanir()
    {
        using var o = new Ortam();
        var p = o.Kisi("Yevmiyeci", UcretTuru.Gunluk, 100_000);
        // From the 3rd the daily wage is 120,000, so the 2nd pays 100,000 and the 3rd 120,000,
        // totalling 220,000.
        new PersonelServisi(o.Db, o.O).UcretYaz(p.Id, UcretTuru.Gunluk, 120_000, Mart(3));
        Assert.Equal(220_000, Oneri(o, p, new(p.Id, Mart(2), Gun: 1), new(p.Id, Mart(3), Gun: 1)));
    }

    [Fact]
    public void AyniUcretOdemesiIkinciKezOnaysizKaydedilmez()
    {
        using var o = new Ortam();
        var f = new PersonelFinansServisi(o.Db, o.O);
        var kasa = o.Kasa();
        var bugun = o.O.Saat.Bugun;
        var p = o.Kisi("Aylıkçı", UcretTuru.Aylik, 3_000_000);

        f.UcretOde(p.Id, 2026, 3, 1_000_000, bugun, kasa);
        // An identical payment for the same period raises TekrarOdemeHatasi unless tekrarOnay is
        // passed.
        Assert.Throws<TekrarOdemeHatasi>(() => f.UcretOde(p.Id, 2026, 3, 1_000_000, bugun, kasa));
        f.UcretOde(p.Id, 2026, 3, 1_000_000, bugun, kasa, tekrarOnay: true);
        // After 2,000,000 paid against 3,000,000, a 1,500,000 payment is more than remains and is
        // refused.
        Assert.Throws<IsKuraliHatasi>(() => f.UcretOde(p.Id, 2026, 3, 1_500_000, bugun, kasa));

        var oz = f.Ozet(p.Id);
        Assert.Equal((3_000_000, 2_000_000, 1_000_000), (oz.HakEdis, oz.MaasOdemesi, oz.KalanUcret));
        var d = f.DonemUcretleri(2026, 3, p.Id).Single();
        Assert.Equal((true, 1_000_000), (d.KesinVar, d.Kalan));
        // The period now has a finalized entry, so entitlement for it cannot be written again.
        Assert.Throws<IsKuraliHatasi>(() => f.HakEdisKaydet(p.Id, 2026, 3, 3_000_000));
    }
}
