/*
 * Tests the appointment service in a Salon fixture with a staff resource and a room resource of
 * capacity 2, plus two services. Booking computes the end time and total from the chosen services
 * and checks overlaps per resource, per customer phone and against working hours. Completion
 * issues an invoice document and a cash movement, and reports derive performance and commission
 * only from completed appointments. Customer vehicles link a normalized plate to one customer.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class RandevuTestleri
{
    private sealed class Salon : IDisposable
    {
        public readonly Ortam O = new();
        public RandevuServisi S => new(O.Db, O.O);
        public readonly RandevuKaynak Ayse, Oda;
        public readonly RandevuHizmet Kesim, Boya;
        public readonly DateTime Yarin;
        public Salon()
        {
            Ayse = S.KaynakKaydet(new RandevuKaynak { Ad = "Ayşe", CalismaGunleri = "7,1,2,3,4,5,6,1", PrimYuzde = 10, UrunPrimYuzde = 5 });
            // Capacity 2 lets two overlapping appointments share the room.
            Oda = S.KaynakKaydet(new RandevuKaynak { Ad = "Oda", Tur = "Oda", CalismaGunleri = "1,2,3,4,5,6,7", Kapasite = 2 });
            Kesim = S.HizmetKaydet(new RandevuHizmet { Ad = "Kesim", SureDk = 30, FiyatKurus = 300_00 });
            Boya = S.HizmetKaydet(new RandevuHizmet { Ad = "Boya", SureDk = 45, FiyatKurus = 200_00 });
            Yarin = O.Bugun().AddDays(1).ToDateTime(new TimeOnly(10, 0));
        }
        /// <summary>
        /// With no services given, the appointment books Kesim alone.
        /// </summary>
        public Randevu Ac(RandevuKaynak k, DateTime bas, string ad = "Müşteri", string tel = "", int? cari = null, params int[] hizmet)
            => S.Kaydet(new Randevu { KaynakId = k.Id, Baslangic = bas, MusteriAd = ad, Telefon = tel, CariId = cari },
                hizmet.Length == 0 ? [Kesim.Id] : hizmet);
        public void Dispose() => O.Dispose();
    }

    [Fact]
    public void RandevuHizmetSuresiKadarSurerTamamlanincaIndirimDagitilmisBelgeKesilir()
    {
        using var s = new Salon();
        Assert.Equal("1,2,3,4,5,6,7", s.Ayse.CalismaGunleri);
        var cari = s.O.Cari("Zeynep");
        var r = s.S.Kaydet(new Randevu { KaynakId = s.Ayse.Id, Baslangic = s.Yarin, CariId = cari.Id, IndirimKurus = 50_00 }, [s.Kesim.Id, s.Boya.Id]);
        // 30 + 45 min gives an end 75 minutes later. 300_00 + 200_00 − 50_00 discount = 450_00.
        Assert.Equal((s.Yarin.AddMinutes(75), 450_00L), (r.Bitis, r.ToplamKurus));
        Assert.Equal([r.Id], s.S.Gun(DateOnly.FromDateTime(s.Yarin)).Select(x => x.Id));

        Assert.Equal((r.No, 2), s.O.Belge().RandevuFisi(r.Id) is var f ? (f.No, f.SatirSayisi) : default);
        s.S.Geldi(r.Id);
        var t = s.S.Tamamla(r.Id, s.O.Kasa());
        var belge = s.O.Db.Belgeler.Single(x => x.Id == t.BelgeId);
        // The discount is spread in proportion to the line prices: 10% off each, so 300_00 →
        // 270_00 and 200_00 → 180_00.
        Assert.Equal([270_00L, 180_00], s.O.Db.Set<BelgeKalem>().Where(x => x.BelgeId == belge.Id).Select(x => x.BirimFiyatKurus).ToList());
        Assert.Equal((RandevuDurumu.Tamamlandi, 450_00L), (t.Durum, belge.GenelKurus));
        Assert.Equal(450_00, s.O.Db.Hareketler.Single(x => x.BelgeId == belge.Id).TutarKurus);
        // A completed appointment can be neither completed again nor cancelled.
        Assert.Throws<IsKuraliHatasi>(() => s.S.Tamamla(r.Id));
        Assert.Throws<IsKuraliHatasi>(() => s.S.Iptal(r.Id, "geç kaldı"));
    }

    [Fact]
    public void KaynakVeHizmetTanimiDenetlenir()
    {
        using var s = new Salon();
        // A day number outside 1–7, a start after the end, and a 3-minute duration are each
        // refused.
        Assert.Throws<IsKuraliHatasi>(() => s.S.KaynakKaydet(new RandevuKaynak { Ad = "X", CalismaGunleri = "1,8" }));
        Assert.Throws<IsKuraliHatasi>(() => s.S.KaynakKaydet(new RandevuKaynak { Ad = "X", CalismaBas = new(18, 0), CalismaBit = new(9, 0) }));
        Assert.Throws<IsKuraliHatasi>(() => s.S.HizmetKaydet(new RandevuHizmet { Ad = "Y", SureDk = 3 }));
        s.S.HizmetKaydet(new RandevuHizmet { Id = s.Boya.Id, Ad = "Boya", SureDk = 45, Aktif = false });
        // An inactive service drops out of the default list; Hizmetler(true) includes it.
        Assert.Equal(["Kesim"], s.S.Hizmetler().Select(x => x.Ad));
        Assert.Equal(2, s.S.Hizmetler(true).Count);
    }

    [Fact]
    public void AyniKaynakVeAyniMusteriAyniSaatteIkiRandevuAlamaz()
    {
        using var s = new Salon();
        var ilk = s.Ac(s.Ayse, s.Yarin, tel: "0532 111 22 33");
        // 15 minutes into a 30-minute appointment is refused; starting at minute 30 fits right
        // after it.
        Assert.Throws<IsKuraliHatasi>(() => s.Ac(s.Ayse, s.Yarin.AddMinutes(15)));
        s.Ac(s.Ayse, s.Yarin.AddMinutes(30));
        // Aynı telefon başka kaynakta da aynı saate yazılamaz.
        Assert.Throws<IsKuraliHatasi>(() => s.Ac(s.Oda, s.Yarin.AddMinutes(10), tel: "05321112233"));
        // Kapasite 2: iki randevu sığar, üçüncüsü reddedilir.
        s.Ac(s.Oda, s.Yarin);
        s.Ac(s.Oda, s.Yarin.AddMinutes(10));
        // The room already holds two overlapping appointments, so a third is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.Ac(s.Oda, s.Yarin.AddMinutes(20)));
        // Çalışma saati dışı ve geçmiş saat reddedilir; iptal edilen randevu yeri boşaltır.
        Assert.Throws<IsKuraliHatasi>(() => s.Ac(s.Ayse, s.Yarin.Date.AddHours(18).AddMinutes(45)));
        Assert.Throws<IsKuraliHatasi>(() => s.Ac(s.Ayse, s.O.Simdi().AddHours(-1)));
        s.S.Iptal(ilk.Id, "hasta");
        s.Ac(s.Ayse, s.Yarin);
    }

    [Fact]
    public void BosSaatlerDoluDilimiAtlar()
    {
        using var s = new Salon();
        s.Ac(s.Ayse, s.Yarin);
        var bos = s.S.BosSaatler(DateOnly.FromDateTime(s.Yarin), 30, s.Ayse.Id, 30);
        // Slots are 30 minutes apart; the booked 10:00 slot is left out, leaving 19.
        Assert.Equal(19, bos.Count);
        Assert.DoesNotContain(bos, x => x.Baslangic == s.Yarin);
        Assert.Equal(s.Yarin.Date.AddHours(18.5), bos[^1].Baslangic);
    }

    [Fact]
    public void TekrarliRandevuDoluTarihiAtlar()
    {
        using var s = new Salon();
        s.Ac(s.Ayse, s.Yarin.AddDays(7));
        // Three weekly occurrences. The one a week later collides with an existing appointment and
        // comes back under atlanan rather than failing the rest.
        var (acilan, atlanan) = s.S.Tekrarla(new Randevu { KaynakId = s.Ayse.Id, Baslangic = s.Yarin, MusteriAd = "Haftalık" }, [s.Kesim.Id], 7, 3);
        Assert.Equal([s.Yarin, s.Yarin.AddDays(14)], acilan.Select(x => x.Baslangic));
        Assert.Equal(s.Yarin.AddDays(7), Assert.Single(atlanan).Saat);
    }

    [Fact]
    public void HatirlatmaSifirlaBaslayanNumarayiUluslararasiWhatsAppBaglantisinaCevirir()
    {
        using var s = new Salon();
        s.Ac(s.Ayse, s.Yarin, "Can", "0532 111 22 33");
        s.Ac(s.Oda, s.Yarin, "Ece", "532 444 55 66");
        s.Ac(s.Oda, s.Yarin.AddHours(1), "Telefonsuz");
        var h = s.S.Hatirlatmalar(DateOnly.FromDateTime(s.Yarin)).ToDictionary(x => x.Randevu.MusteriAd);
        // A number with a leading 0 has it replaced by the 90 country prefix. A number without one
        // gets 90 prepended. No phone gives a null link.
        Assert.StartsWith("https://wa.me/905321112233?text=", h["Can"].WhatsApp);
        Assert.StartsWith("https://wa.me/905324445566?text=", h["Ece"].WhatsApp);
        Assert.Null(h["Telefonsuz"].WhatsApp);
        Assert.Equal("Kesim", h["Can"].Hizmetler);
    }

    [Fact]
    public void PerformansVePrimTamamlananRandevulardanHesaplanir()
    {
        using var s = new Salon();
        var u = s.O.Db.Urunler.Add(new Urun { Ad = "Şampuan", SatisFiyatKurus = 100_00, KdvOran = 20 }).Entity;
        s.O.Db.SaveChanges();
        var a = s.Ac(s.Ayse, s.Yarin);
        var b = s.Ac(s.Ayse, s.Yarin.AddHours(1));
        s.S.Tamamla(a.Id, urunler: [new RandevuUrunGirdi(u.Id, 2)]);
        s.S.Iptal(b.Id, "gelemeyecek");
        var gun = DateOnly.FromDateTime(s.Yarin);

        var p = s.S.Performans(gun, gun).Single(x => x.KaynakId == s.Ayse.Id);
        // The cancelled appointment counts under Iptal. Revenue is 300_00 of service plus 2 ×
        // 100_00 of product = 500_00.
        Assert.Equal((1, 0, 1, 500_00L), (p.Tamamlanan, p.Gelmedi, p.Iptal, p.Ciro));
        Assert.Equal(5.0m, p.DolulukYuzde);
        var prim = Assert.Single(s.S.PrimRaporu(gun, gun));
        // 10% of 300_00 plus 5% of 200_00 = 30_00 + 10_00 = 40_00.
        Assert.Equal((300_00L, 200_00L, 40_00L), (prim.HizmetCiro, prim.UrunCiro, prim.Prim));
    }

    [Fact]
    public void AracPlakasiTekildirBaskaMusterininAraciylaRandevuAcilmaz()
    {
        using var s = new Salon();
        var ali = s.O.Cari("Ali");
        var veli = s.O.Cari("Veli");
        var arac = s.S.AracKaydet(new MusteriArac { CariId = ali.Id, Plaka = "34 abc 12", Marka = "Fiat" });
        // Plates are stored without spaces or dashes and in upper case, so "34-ABC-12" for another
        // customer is a duplicate, and a search in mixed case finds the vehicle.
        Assert.Equal("34ABC12", arac.Plaka);
        Assert.Throws<IsKuraliHatasi>(() => s.S.AracKaydet(new MusteriArac { CariId = veli.Id, Plaka = "34-ABC-12" }));
        Assert.Equal(arac.Id, s.S.AracBul("34 Abc 12")!.Id);
        // A vehicle cannot be booked under a customer who does not own it.
        Assert.Throws<IsKuraliHatasi>(() => s.S.Kaydet(new Randevu { KaynakId = s.Ayse.Id, Baslangic = s.Yarin, CariId = veli.Id, AracId = arac.Id }, [s.Kesim.Id]));
        var r = s.S.Kaydet(new Randevu { KaynakId = s.Ayse.Id, Baslangic = s.Yarin, AracId = arac.Id }, [s.Kesim.Id]);
        // With no CariId the appointment takes the vehicle's owner, and the customer name is built
        // from the plate and the owner's name.
        Assert.Equal((ali.Id, "34ABC12 · Ali"), (r.CariId, r.MusteriAd));
        Assert.Equal([r.Id], s.S.AracGecmisi(arac.Id).Select(x => x.Id));
        Assert.Single(s.S.Araclar(ali.Id));
    }
}
