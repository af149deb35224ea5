/*
 * Covers hotel operations through two services, KonaklamaServisi for bookings, pricing, guests,
 * housekeeping and expenses and KonaklamaOperasyonServisi for groups, faults, day-end closing and
 * tax. The Otel fixture creates a fresh service instance on each property read, all over the same
 * Ortam database, so every piece of state lives in that database. Time-dependent rules (arrival
 * dates, early check-out, month grouping) are driven by moving O.Saat.Simdi. Most rule violations
 * surface as IsKuraliHatasi.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Sektorler;

public class KonaklamaTestleri
{
    /// <summary>
    /// Test hotel. Its constructor registers the single guest that every Rez books for. Rez takes
    /// day offsets from Bugun for arrival and departure.
    /// </summary>
    private sealed class Otel : IDisposable
    {
        public readonly Ortam O = new();
        /// <summary>
        /// Each read builds a new service over the shared database. Later tests read the Durum of
        /// an entity returned earlier (for example b.Durum after ArizaKapat), and the asserts show
        /// that the object reflects the changes.
        /// </summary>
        public KonaklamaServisi K => new(O.Db, O.O);
        public KonaklamaOperasyonServisi KO => new(O.Db, O.O);
        public DateOnly Bugun => O.O.Saat.Bugun;
        public Misafir Misafir;
        public Otel() => Misafir = K.MisafirKaydet(new Misafir { AdSoyad = "Ali Veli", Telefon = "555" });
        /// <summary>
        /// Defaults: 1000_00 per night, capacity 2, Temiz state. Passing a durum lets a test create
        /// a dirty or maintenance unit directly.
        /// </summary>
        public KonaklamaBirim Birim(string no, long gecelik = 1000_00, string tip = "", BirimDurumu durum = BirimDurumu.Temiz)
            => K.BirimKaydet(new KonaklamaBirim { No = no, Tip = tip, Kapasite = 2, GecelikKurus = gecelik, Durum = durum });
        public Rezervasyon Rez(int birimId, int g, int c)
            => K.RezervasyonKaydet(new Rezervasyon { BirimId = birimId, MisafirId = Misafir.Id, Giris = Bugun.AddDays(g), Cikis = Bugun.AddDays(c) });
        public void Dispose() => O.Dispose();
    }

    [Fact]
    public void RezervasyonGirisVeCikisTakvimdeGorunurFolyoBakiyesiDoner()
    {
        using var t = new Otel();
        var b = t.Birim("101");
        var r = t.Rez(b.Id, 0, 2);
        // Two nights × 1000_00 = 2000_00, and a new reservation starts confirmed.
        Assert.Equal((2000_00L, RezervasyonDurumu.Onayli), (r.KonaklamaKurus, r.Durum));
        Assert.StartsWith($"RZ-{t.Bugun.Year}-", r.No);
        var satir = Assert.Single(t.K.Takvim(t.Bugun, 7));
        Assert.Equal(r.No, Assert.Single(satir.Rezervasyonlar).No);
        Assert.Single(t.K.Bugunku().Gelecek);

        t.K.TahsilatEkle(r.Id, t.Bugun, 500_00, TahsilatYontemi.Nakit, "kapora");
        t.K.GirisYap(r.Id);
        Assert.Single(t.K.Bugunku().Konaklayan);
        // Check-out returns the open balance: 2000_00 stay − 500_00 deposit = 1500_00.
        Assert.Equal(1500_00, t.K.CikisYap(r.Id));
        Assert.Equal(RezervasyonDurumu.CikisYapildi, t.K.FolyoGetir(r.Id).Rez.Durum);
        // Temiz birim çıkışta temizlenecek olur ve kat defterine yazılır.
        Assert.Equal(BirimDurumu.Kirli, t.K.Birimler().Single().Durum);
        Assert.Equal(BirimDurumu.Kirli, Assert.Single(t.K.TemizlikGecmisi(b.Id)).YeniDurum);
        // Misafirler ekranının dışa aktardığı liste konaklama ve gece sayar.
        var rapor = new RaporServisi(t.O.Db, t.O.O).Olustur("konaklama-misafir", new RaporFiltre());
        // Column 4 of the report is the number of stays and column 5 the number of nights.
        Assert.Equal(("Ali Veli", 1, 2), ((string)rapor.Satirlar[0][0]!, (int)rapor.Satirlar[0][4]!, (int)rapor.Satirlar[0][5]!));
    }

    [Fact]
    public void ErkenCikistaKonaklamaFiiliGecelereGoreHesaplanir()
    {
        using var t = new Otel();
        var b = t.Birim("101");
        // The stay began yesterday and was planned to end in three days; check-out happens today.
        var r = t.Rez(b.Id, -1, 3);
        t.K.GirisYap(r.Id);
        Assert.Equal(1000_00, t.K.CikisYap(r.Id));
        // Early check-out moves Cikis to today, and only the one night actually stayed (1000_00)
        // is charged.
        Assert.Equal((t.Bugun, 1000_00L), (r.Cikis, t.K.FolyoGetir(r.Id).Konaklama));
    }

    [Fact]
    public void AyniBirimdeCakisanRezervasyonReddedilirArdArdaKonaklamaKabulEdilir()
    {
        using var t = new Otel();
        var b = t.Birim("101");
        var diger = t.Birim("102");
        t.Rez(b.Id, 0, 3);
        // Overlaps on either side are refused, while the stay starting on day 3, when the first
        // one leaves, is accepted.
        Assert.Throws<IsKuraliHatasi>(() => t.Rez(b.Id, 2, 4));
        Assert.Throws<IsKuraliHatasi>(() => t.Rez(b.Id, -1, 1));
        t.Rez(b.Id, 3, 5);
        t.Rez(diger.Id, 0, 3);
        // İptal edilen rezervasyon birimi boşaltır.
        var iptal = t.Rez(diger.Id, 5, 6);
        t.K.Iptal(iptal.Id, "vazgeçti");
        t.Rez(diger.Id, 5, 6);
        // For days 3–5, unit 101 is taken, while 102 has stays only on 0–3 and 5–6. The cancelled
        // booking no longer blocks 5–6.
        Assert.Equal([diger.Id], t.K.BosBirimler(t.Bugun.AddDays(3), t.Bugun.AddDays(5)).Select(x => x.Id));
    }

    [Fact]
    public void FiyatHesaplaTipDoneminiGenelDonemeTercihEderDonemsizGeceTabanFiyattir()
    {
        using var t = new Otel();
        var b = t.Birim("201", 900_00, "Suit");
        var g = t.Bugun;
        t.K.DonemKaydet(new FiyatDonemi { Ad = "Genel", Baslangic = g, Bitis = g.AddDays(3), GecelikKurus = 1000_00 });
        t.K.DonemKaydet(new FiyatDonemi { Ad = "Suit", Tip = "Suit", Baslangic = g.AddDays(1), Bitis = g.AddDays(2), GecelikKurus = 2000_00 });
        t.K.DonemKaydet(new FiyatDonemi { Ad = "Aile", Tip = "Aile", Baslangic = g, Bitis = g.AddDays(9), GecelikKurus = 5000_00 });

        var h = t.K.FiyatHesapla(b.Id, g, g.AddDays(5));
        // Night by night: night 0 uses the general period (1000_00). Nights 1–2 use the Suit-type
        // period (2000_00), which is preferred over the general one. Night 3 is still inside the
        // general period, whose Bitis day is included. Night 4 has no period and falls back to the
        // unit's 900_00. The "Aile" period never applies because the unit's type is Suit.
        Assert.Equal([1000_00L, 2000_00, 2000_00, 1000_00, 900_00], h.Geceler.Select(x => x.Kurus));
        Assert.Equal("Taban fiyat", h.Geceler[^1].Kaynak);
        Assert.Equal(6900_00, h.Toplam);
        // A stay of zero nights is refused.
        Assert.Throws<IsKuraliHatasi>(() => t.K.FiyatHesapla(b.Id, g, g));
    }

    [Fact]
    public void DonemlerAyniTipteCakisamazEnAzGeceKuraliUygulanir()
    {
        using var t = new Otel();
        var b = t.Birim("101");
        var g = t.Bugun;
        t.K.DonemKaydet(new FiyatDonemi { Ad = "Yaz", Baslangic = g, Bitis = g.AddDays(30), GecelikKurus = 1500_00, MinGece = 3 });
        Assert.Throws<IsKuraliHatasi>(() => t.K.DonemKaydet(new FiyatDonemi { Ad = "Yaz 2", Baslangic = g.AddDays(30), Bitis = g.AddDays(40), GecelikKurus = 1 }));
        t.K.DonemKaydet(new FiyatDonemi { Ad = "Suit yaz", Tip = "Suit", Baslangic = g, Bitis = g.AddDays(30), GecelikKurus = 1 });
        Assert.Equal(2, t.K.Donemler().Count);

        // The period's MinGece of 3 refuses a two-night stay; three nights cost 3 × 1500_00 =
        // 4500_00.
        Assert.Throws<IsKuraliHatasi>(() => t.Rez(b.Id, 0, 2));
        Assert.Equal(4500_00, t.Rez(b.Id, 0, 3).KonaklamaKurus);
    }

    [Fact]
    public void GirisBakimdakiBirimeYapilmazKirliBirimOnayIster()
    {
        using var t = new Otel();
        var bakim = t.Birim("101", durum: BirimDurumu.Bakimda);
        var kirli = t.Birim("102", durum: BirimDurumu.Kirli);
        var r1 = t.Rez(bakim.Id, 0, 1);
        var r2 = t.Rez(kirli.Id, 0, 1);
        // A unit in maintenance refuses check-in even with confirmation. A dirty unit needs the
        // confirmation flag set to true.
        Assert.Throws<IsKuraliHatasi>(() => t.K.GirisYap(r1.Id, true));
        Assert.Throws<IsKuraliHatasi>(() => t.K.GirisYap(r2.Id));
        t.K.GirisYap(r2.Id, true);
        Assert.Equal(RezervasyonDurumu.GirisYapildi, t.K.FolyoGetir(r2.Id).Rez.Durum);
        // Giriş tarihi gelmemiş rezervasyona giriş yapılmaz.
        Assert.Throws<IsKuraliHatasi>(() => t.K.GirisYap(t.Rez(t.Birim("103").Id, 2, 3).Id));
    }

    [Fact]
    public void MisafirKimlikNoSaglanirAramaylaBulunur()
    {
        using var t = new Otel();
        var m = t.K.MisafirKaydet(new Misafir { AdSoyad = "Ayşe Kaya", KimlikNo = "100 000 001 46", Eposta = "a@b.tr" });
        Assert.Equal("10000000146", m.KimlikNo);
        Assert.Throws<IsKuraliHatasi>(() => t.K.MisafirKaydet(new Misafir { AdSoyad = "Hatalı", KimlikNo = "10000000147" }));
        Assert.Throws<IsKuraliHatasi>(() => t.K.MisafirKaydet(new Misafir { AdSoyad = "Hatalı", Eposta = "yok" }));
        t.K.MisafirKaydet(new Misafir { AdSoyad = "Pasaportlu", KimlikNo = "U1234567" });
        Assert.Equal(["Ayşe Kaya"], t.K.Misafirler("Ayşe").Select(x => x.AdSoyad));
        // Kara listedeki misafire yeni rezervasyon açılmaz.
        t.K.MisafirKaydet(new Misafir { Id = t.Misafir.Id, AdSoyad = t.Misafir.AdSoyad, KaraListe = true });
        Assert.Throws<IsKuraliHatasi>(() => t.Rez(t.Birim("101").Id, 0, 1));
    }

    [Fact]
    public void BirimDurumuYalnizDegisinceKatDefterineYazilir()
    {
        using var t = new Otel();
        var b = t.Birim("101", durum: BirimDurumu.Kirli);
        Assert.Throws<IsKuraliHatasi>(() => t.Birim("101"));
        // Setting the state it already has writes no log entry, so only the change to Temiz is
        // recorded.
        t.K.BirimDurumDegistir(b.Id, BirimDurumu.Kirli, "Ayşe");
        t.K.BirimDurumDegistir(b.Id, BirimDurumu.Temiz, "Ayşe");
        var k = Assert.Single(t.K.TemizlikGecmisi(b.Id));
        Assert.Equal((BirimDurumu.Temiz, "Ayşe"), (k.YeniDurum, k.Gorevli));
        // Birim kaydı durumu değiştirmez; kapalı birim boş sayılmaz.
        t.K.BirimKaydet(new KonaklamaBirim { Id = b.Id, No = "101", Kapasite = 2, Durum = BirimDurumu.Kapali });
        Assert.Equal(BirimDurumu.Temiz, t.K.Birimler().Single().Durum);
        t.K.BirimDurumDegistir(b.Id, BirimDurumu.Kapali, "Ayşe");
        Assert.Empty(t.K.BosBirimler(t.Bugun, t.Bugun.AddDays(1)));
    }

    [Fact]
    public void GiderKaydedilirIptalEdilenDegistirilemez()
    {
        using var t = new Otel();
        var g = t.K.GiderKaydet(new KonaklamaGider { Tarih = t.Bugun, Kategori = "Çamaşırhane", TutarKurus = 250_00 });
        Assert.Single(t.K.Giderler(t.Bugun, t.Bugun));
        Assert.Throws<IsKuraliHatasi>(() => t.K.GiderKaydet(new KonaklamaGider { Tarih = t.Bugun, Kategori = "Diğer" }));
        t.K.GiderIptal(g.Id);
        Assert.True(t.K.Giderler().Single().Iptal);
        Assert.Throws<IsKuraliHatasi>(() => t.K.GiderKaydet(new KonaklamaGider { Id = g.Id, Tarih = t.Bugun, Kategori = "Diğer", TutarKurus = 1 }));
    }

    [Fact]
    public void GrupRezervasyonuBirBirimCakisirsaHicAcilmazTopluGirisYapilir()
    {
        using var t = new Otel();
        var b1 = t.Birim("101");
        var b2 = t.Birim("102");
        var b3 = t.Birim("103");
        t.Rez(b3.Id, 1, 2);
        // Unit 103 is already booked on day 1. The whole group is refused, and neither
        // reservations nor a group record are left behind.
        Assert.Throws<IsKuraliHatasi>(() => t.KO.GrupOlustur("Düğün", t.Misafir.Id, [(b1.Id, 2, 0), (b3.Id, 2, 0)], t.Bugun, t.Bugun.AddDays(2)));
        Assert.Single(t.K.Rezervasyonlar());
        Assert.Empty(t.KO.Gruplar());

        var grup = t.KO.GrupOlustur("Düğün", t.Misafir.Id, [(b1.Id, 2, 0), (b2.Id, 0, 0)], t.Bugun, t.Bugun.AddDays(2));
        var oz = t.KO.GrupGetir(grup.Id);
        // Two units × two nights × 1000_00 = 4000_00.
        Assert.Equal((2, 4000_00L), (oz.Rezervasyonlar.Count, oz.Toplam));
        Assert.Empty(t.KO.GrupGiris(grup.Id));
        Assert.All(t.KO.GrupGetir(grup.Id).Rezervasyonlar, x => Assert.Equal(RezervasyonDurumu.GirisYapildi, x.Rez.Durum));
    }

    [Fact]
    public void ArizaBirimiBakimaAlirKapanincaKirliOlurMaliyetGidereDuser()
    {
        using var t = new Otel();
        var b = t.Birim("101");
        var a1 = t.KO.ArizaAc(b.Id, "Klima", "", 1, birimiKapat: true);
        var a2 = t.KO.ArizaAc(b.Id, "Musluk", "", 2, birimiKapat: true);
        // Two open faults that close the unit put it in maintenance.
        Assert.Equal(BirimDurumu.Bakimda, b.Durum);
        Assert.Equal(2, t.KO.Arizalar(acikOlanlar: true).Count);
        t.KO.ArizaKapat(a1.Id, "gaz dolduruldu", 300_00);
        // Birimi kapatan başka açık arıza varken birim bakımda kalır.
        Assert.Equal(BirimDurumu.Bakimda, b.Durum);
        t.KO.ArizaKapat(a2.Id, "conta değişti");
        // Closing the last fault that blocked the unit moves it to Kirli, not Temiz.
        Assert.Equal(BirimDurumu.Kirli, b.Durum);
        Assert.Throws<IsKuraliHatasi>(() => t.KO.ArizaKapat(a2.Id, "yine"));
        // Only the 300_00 repair cost becomes an expense; a closing with no cost adds none.
        Assert.Equal(300_00, t.K.Giderler().Single().TutarKurus);

        // Konaklayan misafirin birimi bakıma alınmaz.
        var dolu = t.Birim("102");
        t.K.GirisYap(t.Rez(dolu.Id, 0, 1).Id);
        Assert.Throws<IsKuraliHatasi>(() => t.KO.ArizaAc(dolu.Id, "Kapı", "", 2, true));
    }

    [Fact]
    public void GunSonuGelmeyeniIsaretlerAyniGunIkinciKezKapanmaz()
    {
        using var t = new Otel();
        var b1 = t.Birim("101");
        var b2 = t.Birim("102");
        var gelmedi = t.Rez(b1.Id, 0, 2);
        var kalan = t.Rez(b2.Id, 0, 1);
        t.K.TahsilatEkle(kalan.Id, t.Bugun, 100_00, TahsilatYontemi.KrediKarti, "");
        t.K.GirisYap(kalan.Id);
        // The in-house list for the day has two rows: the arrival that checked in and the one that
        // has not.
        Assert.Equal(2, t.O.Belge().KonaklayanListesi(t.Bugun).SatirSayisi);
        var on = t.KO.GunSonuHazirla(t.Bugun);
        Assert.Equal(gelmedi.Id, Assert.Single(on.GelmeyenAdaylar).Rez.Id);
        Assert.Equal(100_00, on.TahsilatYontem[TahsilatYontemi.KrediKarti]);
        Assert.Null(on.Kapanmis);

        // Only the ids passed in are marked Gelmedi. The checked-in stay is untouched.
        var gs = t.KO.GunSonuKapat(t.Bugun, [gelmedi.Id], "not");
        Assert.Equal((1, 100_00L), (gs.Gelmedi, gs.TahsilatKurus));
        Assert.Equal(RezervasyonDurumu.Gelmedi, gelmedi.Durum);
        Assert.Equal(RezervasyonDurumu.GirisYapildi, kalan.Durum);
        Assert.NotNull(t.KO.GunSonuHazirla(t.Bugun).Kapanmis);
        Assert.Throws<IsKuraliHatasi>(() => t.KO.GunSonuKapat(t.Bugun, []));
        // Once the day is closed, a second close for the same day is refused, and so is a close
        // for the next day.
        Assert.Throws<IsKuraliHatasi>(() => t.KO.GunSonuKapat(t.Bugun.AddDays(1), []));
        Assert.Single(t.KO.GunSonlari());
    }

    [Fact]
    public void VergiRaporuCikisAyinaGoreGruplarVergiyiDahilTutardanAyirir()
    {
        // The tax contained in a gross amount: 11800 at 18% holds 11800 − 10000 = 1800. A rate of
        // 0 yields 0.
        Assert.Equal(1800, KonaklamaOperasyonServisi.VergiDahilden(11800, 18));
        Assert.Equal(0, KonaklamaOperasyonServisi.VergiDahilden(11800, 0));
        using var t = new Otel();
        t.KO.VergiOraniYaz(18);
        // A 60% rate is refused.
        Assert.Throws<IsKuraliHatasi>(() => t.KO.VergiOraniYaz(60));
        var b = t.Birim("101", 1180_00);
        // One complete stay. Check-in needs confirmation because the previous check-out left the
        // unit dirty, and the clock is advanced by the stay length before check-out.
        void Konakla(int gece)
        {
            var r = t.Rez(b.Id, 0, gece);
            t.K.GirisYap(r.Id, true);
            t.O.Saat.Simdi = t.O.Saat.Simdi.AddDays(gece);
            t.K.CikisYap(r.Id);
        }
        var haziran = new DateOnly(t.Bugun.Year, t.Bugun.Month, 1);
        Konakla(2);
        // Moves the clock to noon on the first day of the next month, so the later stays are
        // checked out in that month.
        t.O.Saat.Simdi = haziran.AddMonths(1).ToDateTime(new TimeOnly(12, 0));
        Konakla(2);
        Konakla(2);
        // An open reservation that has not been checked out does not count in the report.
        t.Rez(b.Id, 0, 2);

        var rapor = t.KO.VergiRaporu(haziran, haziran.AddMonths(2).AddDays(-1));
        Assert.Equal([haziran, haziran.AddMonths(1)], rapor.Select(x => x.Ay));
        // Stays are grouped by the month of check-out. The first month has one stay at 2 × 1180_00
        // = 2360_00 gross, which splits into 2000_00 base and 360_00 tax. The second month has two
        // such stays: 4000_00 and 720_00.
        Assert.Equal((2000_00L, 360_00L, 1), (rapor[0].Matrah, rapor[0].Vergi, rapor[0].Rezervasyon));
        Assert.Equal((4000_00L, 720_00L, 2), (rapor[1].Matrah, rapor[1].Vergi, rapor[1].Rezervasyon));
    }
}
