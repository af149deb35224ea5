/*
 * Walks repair records through intake, diagnosis, approval, repair, ready and delivery. Along the
 * way it checks the status rules, the document and payment written on delivery, warranty returns,
 * maintenance-contract visits and vehicle service reminders. Kur registers one customer and one
 * laptop, and Kabul opens a record for them. Each test then calls TeknikServisServisi in the order
 * the status rules demand.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class TeknikServisTestleri
{
    private static (TeknikServisServisi S, Cari Cari, MusteriCihaz Cihaz) Kur(Ortam o)
    {
        var s = new TeknikServisServisi(o.Db, o.O);
        var cari = o.Cari("Müşteri");
        return (s, cari, s.CihazKaydet(new MusteriCihaz { CariId = cari.Id, Tur = "Laptop", Marka = "Acme", SeriNo = "sn-1" }));
    }

    private static ServisKaydi Kabul(TeknikServisServisi s, Cari c, MusteriCihaz d)
        => s.KabulEt(new ServisKaydi { CariId = c.Id, CihazId = d.Id, Sikayet = "Açılmıyor" });

    [Fact]
    public void KabuldenTeslimeOnayliIsBelgeTahsilatVeStokDusumuYazar()
    {
        using var o = new Ortam();
        var (s, cari, cihaz) = Kur(o);
        // The serial, entered as "sn-1", is stored upper-cased.
        Assert.Equal("SN-1", cihaz.SeriNo);
        var k = Kabul(s, cari, cihaz);
        // A second intake for the same device is refused while the first record is still open.
        Assert.Throws<IsKuraliHatasi>(() => Kabul(s, cari, cihaz));
        s.TeshisYaz(k.Id, "Anakart", 1000_00);
        Assert.Equal(ServisDurumu.Teshis, k.Durum);
        // Once a diagnosis estimate exists, repair can't start until Onayla records the customer's
        // approval.
        Assert.Throws<IsKuraliHatasi>(() => s.DurumYaz(k.Id, ServisDurumu.Onarimda));
        s.Onayla(k.Id, "telefonla");
        s.DurumYaz(k.Id, ServisDurumu.Onarimda);

        var parca = o.Db.Urunler.Add(new Urun { Ad = "Fan", SatisFiyatKurus = 300_00 }).Entity;
        o.Db.SaveChanges();
        s.KalemEkle(k.Id, new ServisKalem { Tur = ServisKalemTuru.Iscilik, Aciklama = "Lehim", Miktar = 1, BirimFiyatKurus = 800_00, KdvOran = 20 });
        s.KalemEkle(k.Id, new ServisKalem { Tur = ServisKalemTuru.Parca, UrunId = parca.Id, Miktar = 1, BirimFiyatKurus = 300_00, KdvOran = 20 });
        // A part line given no description takes the product's name.
        Assert.Equal("Fan", s.Kalemler(k.Id)[1].Aciklama);
        // Delivery is refused while the record is still in repair.
        Assert.Throws<IsKuraliHatasi>(() => s.TeslimEt(k.Id, "Ali"));
        s.DurumYaz(k.Id, ServisDurumu.Hazir);
        Assert.Equal(2, o.Belge().ServisFisi(k.Id).SatirSayisi);

        var t = s.TeslimEt(k.Id, "Ali", o.Kasa());
        Assert.Equal(ServisDurumu.TeslimEdildi, t.Durum);
        // The total is 800_00 + 300_00 = 1100_00, so the 20% VAT is not added on top of the unit
        // prices. The same amount is collected into the cash account.
        Assert.Equal(1100_00, o.Db.Belgeler.Single(x => x.Id == t.BelgeId).GenelKurus);
        Assert.Equal(1100_00, o.Db.Hareketler.Single(x => x.BelgeId == t.BelgeId).TutarKurus);
        // The part line takes one unit out of stock, leaving −1.
        Assert.Equal(-1, new StokServisi(o.Db, o.O).Stok(parca.Id));
        // Approval writes a second Teshis entry into the history.
        Assert.Equal([ServisDurumu.Kabul, ServisDurumu.Teshis, ServisDurumu.Teshis, ServisDurumu.Onarimda, ServisDurumu.Hazir, ServisDurumu.TeslimEdildi],
            s.GecmisListesi(k.Id).Select(x => x.Durum));
        // Delivered records leave the open list, and their lines can no longer be added to.
        Assert.Empty(s.Liste());
        Assert.Throws<IsKuraliHatasi>(() => s.KalemEkle(k.Id, new ServisKalem { Aciklama = "Ek", Miktar = 1 }));
    }

    [Fact]
    public void OnaylananTutarYuzdeOnDanFazlaAsilirsaYenidenOnayGerekir()
    {
        using var o = new Ortam();
        var (s, cari, cihaz) = Kur(o);
        var k = Kabul(s, cari, cihaz);
        // Ready can't be reached straight from intake.
        Assert.Throws<IsKuraliHatasi>(() => s.DurumYaz(k.Id, ServisDurumu.Hazir));
        s.TeshisYaz(k.Id, "Ekran", 1000_00);
        s.Onayla(k.Id, "yazılı");
        s.DurumYaz(k.Id, ServisDurumu.Onarimda);
        // 1100_01 is more than 10% above the approved 1000_00, so ready is refused. Exactly
        // 1100_00 passes.
        var kalem = s.KalemEkle(k.Id, new ServisKalem { Aciklama = "Ekran", Miktar = 1, BirimFiyatKurus = 1100_01 });
        Assert.Throws<IsKuraliHatasi>(() => s.DurumYaz(k.Id, ServisDurumu.Hazir));
        s.KalemSil(kalem.Id);
        s.KalemEkle(k.Id, new ServisKalem { Aciklama = "Ekran", Miktar = 1, BirimFiyatKurus = 1100_00 });
        s.DurumYaz(k.Id, ServisDurumu.Hazir);
        // Tahmin onaylananın üstüne çıkınca onay düşer.
        s.DurumYaz(k.Id, ServisDurumu.Onarimda);
        s.TeshisYaz(k.Id, "Ekran + kasa", 1500_00);
        Assert.Throws<IsKuraliHatasi>(() => s.DurumYaz(k.Id, ServisDurumu.Hazir));
    }

    [Fact]
    public void OtuzGunIcindeGeriGelenCihazGarantidenUcretsizOnarilir()
    {
        using var o = new Ortam();
        var (s, cari, cihaz) = Kur(o);
        // SN-1 is already registered to the first customer, so registering the same serial for
        // another customer is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.CihazKaydet(new MusteriCihaz { CariId = o.Cari("Başkası").Id, Tur = "Laptop", SeriNo = "SN-1" }));
        var ilk = Kabul(s, cari, cihaz);
        // With no diagnosis estimate, repair starts without any approval.
        s.DurumYaz(ilk.Id, ServisDurumu.Onarimda);
        s.DurumYaz(ilk.Id, ServisDurumu.Hazir);
        s.TeslimEt(ilk.Id, "Ali");

        var donus = Kabul(s, cari, cihaz);
        // A return within 30 days of delivery is marked as under warranty and linked to the
        // earlier record.
        Assert.Equal((true, (int?)ilk.Id), (donus.GarantiKapsaminda, donus.OncekiServisId));
        s.KalemEkle(donus.Id, new ServisKalem { Aciklama = "Fan", Miktar = 1, BirimFiyatKurus = 300_00 });
        s.DurumYaz(donus.Id, ServisDurumu.Onarimda);
        s.DurumYaz(donus.Id, ServisDurumu.Hazir);
        // Under warranty, delivery writes no document, even with a 300_00 line and a cash account.
        Assert.Null(s.TeslimEt(donus.Id, "Ali", o.Kasa()).BelgeId);
        // The technician report for today counts the return as one repeat fault.
        Assert.Equal(1, s.TeknisyenRaporu(o.Bugun(), o.Bugun()).Single().TekrarAriza);

        // Teslimden 31 gün sonra gelen cihaz garanti dışıdır.
        o.Saat.Simdi = o.Saat.Simdi.AddDays(31).AddMinutes(1);
        Assert.False(Kabul(s, cari, cihaz).GarantiKapsaminda);
    }

    [Fact]
    public void BakimSozlesmesiZiyaretAcarAracBakimiAralikGelinceHatirlatilir()
    {
        using var o = new Ortam();
        var (s, cari, cihaz) = Kur(o);
        var b = o.Bugun();
        var bs = s.SozlesmeKaydet(new BakimSozlesmesi { CariId = cari.Id, CihazId = cihaz.Id, Kapsam = "Filtre değişimi", Baslangic = b.AddDays(10), Bitis = b.AddMonths(7), PeriyotAy = 6 });
        // The first visit, due on the start date 10 days ahead, is already listed as upcoming.
        Assert.Equal(b.AddDays(10), Assert.Single(s.ZiyaretiGelenler()).Planlanan);
        var k = s.ZiyaretAc(bs.Id);
        // The opened record carries the contract's device and uses the planned date as its
        // promised date.
        Assert.Equal((cihaz.Id, (DateOnly?)b.AddDays(10)), (k.CihazId, k.SozVerilen));
        // The next visit moves one period on: start + 6 months, which is still before the
        // contract's end at 7 months.
        Assert.Equal(b.AddDays(10).AddMonths(6), TeknikServisServisi.SiradakiZiyaret(s.Sozlesmeler().Single()));
        Assert.Empty(s.ZiyaretiGelenler());
        Assert.Equal(bs.No, o.Belge().BakimSozlesmesiBelgesi(bs.Id).No);

        // Araç servisi teslim edilince bakım aralığı (ay, km) dolmaya yaklaşınca hatırlatılır.
        var arac = new RandevuServisi(o.Db, o.O).AracKaydet(new MusteriArac { CariId = cari.Id, Plaka = "34ABC12" });
        // Maintenance interval is 6 months or 10000 km.
        s.BakimAraligiYaz(6, 10000);
        var sv = s.KabulEt(new ServisKaydi { CariId = cari.Id, AracId = arac.Id, Sayac = 50000, Sikayet = "Periyodik bakım" });
        // A second intake for the vehicle at 40000 km is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.KabulEt(new ServisKaydi { CariId = cari.Id, AracId = arac.Id, Sayac = 40000, Sikayet = "Fren" }));
        s.DurumYaz(sv.Id, ServisDurumu.Onarimda);
        s.DurumYaz(sv.Id, ServisDurumu.Hazir);
        s.TeslimEt(sv.Id, "Ali");
        // Right after delivery, no reminder is due yet.
        Assert.Empty(s.BakimHatirlatmalari());
        o.Saat.Simdi = o.Saat.Simdi.AddMonths(6).AddDays(-20);
        var h = Assert.Single(s.BakimHatirlatmalari());
        // Next date = delivery day + 6 months, and next km = 50000 + 10000. The clock now stands
        // 20 days short of that date.
        Assert.Equal((b.AddMonths(6), (int?)60000, 20), (h.SonrakiTarih, h.SonrakiKm, h.KalanGun));
        // After delivery, a reading of 49000, below the recorded 50000, is refused.
        Assert.Throws<IsKuraliHatasi>(() => s.KabulEt(new ServisKaydi { CariId = cari.Id, AracId = arac.Id, Sayac = 49000, Sikayet = "Fren" }));
    }
}
