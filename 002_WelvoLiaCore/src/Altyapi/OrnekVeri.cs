/*
 * Fills a newly opened company database with a linked set of sample records, all dated relative to
 * the session clock's today. Doldur writes the company row directly, then drives each domain
 * service with the same database and session, so every later record goes through that service's
 * own saving path. Records created early feed later steps through their Ids: the customer and site
 * tie together the progress invoice, collections, expenses and orders, and one staff list is
 * reused for timesheets, machine hand-overs and staff advances. Tl turns whole-lira sample amounts
 * into kuruş before they reach any service.
 */
using System;
using System.Linq;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.Core.Ortak.Para;

namespace WelvoLia.Core.Altyapi;

/// <summary>
/// Yeni açılışı canlı göstermek için örnek veri.
/// </summary>
public static class OrnekVeri
{
    /// <summary>
    /// Expects the database to already hold at least one account, one depot and expense categories
    /// named "Nakliye" and "Yemek"; First throws InvalidOperationException when any is missing,
    /// after the company row has already been saved.
    /// </summary>
    public static void Doldur(FirmaDb db, Oturum o)
    {
        var b = o.Saat.Bugun;                         // "bugün" — örnekler bugüne göre kurulur
        const int mas = 2;       // m · panel uzunluk
        const int max = 1;       // m · panel genişlik
        db.Firma.Add(new FirmaBilgi { MerkezId = "ornek", Ad = "Örnek Yapı (deneme verisi)",
            OlusturmaZamani = o.Saat.Simdi });
        // Saves the company row before any service is created, so every later service write starts
        // from a persisted company record.
        db.SaveChanges();

        var muh = new MuhasebeServisi(db, o);
        var stk = new StokServisi(db, o);
        var psv = new PersonelServisi(db, o);
        var mk = new MakineServisi(db, o);
        var sv = new SantiyeServisi(db, o);
        var atv = new AtolyeServisi(db, o);

        // Hesap + cariler + şantiye
        var banka = db.Hesaplar.First();
        var hesap = muh.HesapKaydet(new Hesap { Ad = "Örnek Banka TL", Tur = HesapTuru.Banka,
            AcilisKurus = Tl(250000), AcilisTarihi = b.AddDays(-60) });
        var musteri = muh.CariKaydet(new Cari { Ad = "Örnek Müşteri A.Ş.", VergiNo = "1234567890",
            VergiDairesi = "Kadıköy" });
        var tedarikci = muh.CariKaydet(new Cari { Ad = "Örnek Tedarikçi Ltd.", Tur = CariTuru.Tedarikci });
        var santiye = sv.Kaydet(new Santiye { Ad = "Örnek Villa İnşaatı", CariId = musteri.Id,
            SozlesmeKurus = Tl(500000), SozlesmeKdvOran = 20, Baslangic = b.AddDays(-30),
            PlanlananBitis = b.AddDays(90), Durum = SantiyeDurumu.Aktif, Adres = "Örnek Mah." });

        // Stok
        var bakir = stk.UrunKaydet(new Urun { Ad = "Örnek profil 40x40", Birim = "m",
            MinStok = 50, AlisFiyatKurus = Tl(80), TedarikciCariId = tedarikci.Id });
        var prefab = stk.UrunKaydet(new Urun { Ad = "Örnek panel", Tur = UrunTuru.Mamul, Birim = "m²",
            SatisFiyatKurus = Tl(450) });
        var vida = stk.UrunKaydet(new Urun { Ad = "Örnek vida", Tur = UrunTuru.SarfMalzemesi,
            Birim = "adet", MinStok = 1000 });
        // Registers a kutu unit with factor 100 for the screw product; it comes before the
        // purchase invoice, whose screw line is entered as 5 kutu rather than in adet.
        stk.DonusumKaydet(vida.Id, "kutu", 100);

        // Belgeler: alış faturası (stok girişi), hakediş + tahsilat (müşteri bakiyesi)
        muh.BelgeKaydet(new Belge
        {
            Tur = BelgeTuru.Alis, CariId = tedarikci.Id, Tarih = b.AddDays(-20),
            BelgeNo = "ORN-001", Vade = b.AddDays(10), Kalemler =
            [
                new() { Aciklama = "Profil", UrunId = bakir.Id, Miktar = 120, Birim = "m",
                    BirimFiyatKurus = Tl(80), KdvOran = 20 },
                new() { Aciklama = "Vida", UrunId = vida.Id, Miktar = 5, Birim = "kutu",
                    BirimFiyatKurus = Tl(150), KdvOran = 20 },
            ],
        }, false);

        // Sale document linked to the site; the collection that follows references its Id and
        // brings in 100000 TL against the 150000 TL line.
        var hakedis = muh.BelgeKaydet(new Belge
        {
            Tur = BelgeTuru.Satis, CariId = musteri.Id, Tarih = b.AddDays(-15),
            Vade = b.AddDays(-5), SantiyeId = santiye.Id,
            Kalemler =
            [
                new()
                {
                    Aciklama = "1. hakediş", Miktar = 1, BirimFiyatKurus = Tl(150000), KdvOran = 20
                },
            ],
        }, false);
        muh.HareketKaydet(new Hareket { Tur = HareketTuru.Tahsilat, Tarih = b.AddDays(-10),
            HesapId = hesap.Id, BelgeId = hakedis.Id, TutarKurus = Tl(100000),
            Yontem = "Havale/EFT" });

        // Şantiye masrafları
        sv.TahsilatEkle(santiye.Id, b.AddDays(-25), Tl(50000), banka.Id, "Avans", "Sözleşme avansı");
        sv.MasrafEkle(santiye.Id, b.AddDays(-12), db.Kategoriler.First(k => k.Ad == "Nakliye").Id,
            Tl(7500), 20, true, "Malzeme nakliyesi", hesapId: banka.Id);
        // Unlike the freight expense, this meal expense passes no hesapId, so no account is given
        // for it.
        sv.MasrafEkle(santiye.Id, b.AddDays(-8), db.Kategoriler.First(k => k.Ad == "Yemek").Id,
            Tl(1200), 10, true, "Ekip yemeği");

        // Saha hareketleri
        sv.MalzemeGonder(santiye.Id, bakir.Id, db.Depolar.First().Id, 40, "m", "Depo sorumlusu",
            "Şantiye şefi");
        // Consumes 25 of the 40 m of profile sent to the site just above.
        sv.MalzemeTuket(santiye.Id, bakir.Id, 25, "m", "Çatı karkası");

        // Personel + puantaj
        var ekip = new[] { "Örnek Personel 1", "Örnek Personel 2", "Örnek Personel 3",
            "Örnek Depocu" }.Select((x, i) => psv.PersonelKaydet(new Personel
        {
            AdSoyad = x, Gorev = i == 3 ? "Depo sorumlusu" : "Usta", Departman = "Saha",
            GirisTarihi = b.AddDays(-200)
        }).Kayit).ToList();
        // ekip was built with ToList, so each person was saved once; the Select lambda is lazy,
        // and enumerating it again would run PersonelKaydet again. Index 3, the depot worker, got
        // a different job title. Every person gets a daily wage of 1500 TL.
        foreach (var p in ekip)
            psv.UcretYaz(p.Id, UcretTuru.Gunluk, Tl(1500), null);
        var atolye = atv.AtolyeKaydet(new Atolye { Ad = "Örnek Atölye" });
        // Walks the current month's days before today, capped at 14: with today the 10th it covers
        // days 1–9, with the 20th days 1–14, and on the 1st the loop writes nothing.
        for (var gun = 1; gun <= Math.Min(b.Day - 1, 14); gun++)
        {
            var t = new DateOnly(b.Year, b.Month, gun);
            // Sundays get "HT" for all four people and skip the work parts.
            if (t.DayOfWeek == DayOfWeek.Sunday) { foreach (var p in ekip) psv.HucreYaz(p.Id, t, "HT"); continue; }
            // The first person works one full-day part at the site with factor 1, while the second
            // person's day is split into two 0.5 parts, the site in the morning and the workshop
            // in the afternoon.
            psv.ParcaKaydet(new CalismaParcasi { PersonelId = ekip[0].Id, Tarih = t, SantiyeId = santiye.Id,
                Baslangic = new(8, 0), Bitis = new(17, 30), MolaDk = 60, YapilanIs = "Kaba inşaat" }, 1m);
            psv.ParcaKaydet(new CalismaParcasi { PersonelId = ekip[1].Id, Tarih = t, SantiyeId = santiye.Id,
                Baslangic = new(8, 0), Bitis = new(12, 0) }, 0.5m);
            psv.ParcaKaydet(new CalismaParcasi { PersonelId = ekip[1].Id, Tarih = t, AtolyeId = atolye.Id,
                Baslangic = new(13, 0), Bitis = new(17, 0) }, 0.5m);     // aynı gün ikinci yer
            // The third person's cell is "İ" on days divisible by 6 (the 6th and 12th) and "Ç"
            // otherwise; the fourth person always gets "Ç".
            psv.HucreYaz(ekip[2].Id, t, t.Day % 6 == 0 ? "İ" : "Ç");   // arada izin
            psv.HucreYaz(ekip[3].Id, t, "Ç");
        }

        // Makineler
        var kirici = mk.MakineKaydet(new Makine { Ad = "Örnek kırıcı", Marka = "Bosch",
            Model = "GSH 11", SeriNo = "ORN-1", Kategori = "Kırıcı" });
        var matkap = mk.MakineKaydet(new Makine { Ad = "Örnek matkap", Marka = "Makita", Kategori = "Matkap" });
        var kompresor = mk.MakineKaydet(new Makine { Ad = "Örnek kompresör", Kategori = "Kompresör", SonrakiBakim = b.AddDays(7) });
        // Hands both machines to the first staff member with a time five days ago, so this
        // hand-over runs first and is dated before the drill's transfer three days ago.
        mk.Teslim(new TeslimGirdi([kirici.Id, matkap.Id], ekip[0].Id, "Örnek Depocu", null, null,
            santiye.Id, b.AddDays(-2), "Sağlam", "Şantiye işi", true, o.Saat.Simdi.AddDays(-5)));
        mk.Devir(new DevirGirdi(matkap.Id, ekip[1].Id, null, null, "Sağlam", "Personel değişimi", true,
            b.AddDays(3), o.Saat.Simdi.AddDays(-3)));
        // Sends the compressor, whose next maintenance was set a week ahead, to service.
        mk.BakimaGonder(kompresor.Id, "Örnek Servis", "Periyodik bakım", "Yağ değişimi");
// Atölye — 200 x 100 panel siparişi ve iş emri
var siparis = atv.SiparisKaydet(new Siparis { CariId = musteri.Id, Tarih = b.AddDays(-6),
    TeslimTarihi = b.AddDays(8), Kalemler = [
        new() { UrunId = prefab.Id, Aciklama = "Panel 200x100", Uzunluk = mas, Genislik = max, Adet = 10,
            Miktar = 20, Birim = "m²", BirimFiyatKurus = Tl(450) } ] });
        // Creates a work order from the first order line; the next call saves it again under the
        // same Id with dimensions, dates and material needs, so the Ayir call can only follow once
        // those needs exist.
        var emir = atv.SiparistenIsEmri(siparis.Kalemler[0].Id, atolye.Id, ekip[1].Id);
        // Uzunluk 2 × Genislik 1 × Adet 10 gives the Miktar of 20 m², the same as the order line.
        atv.IsEmriKaydet(new IsEmri { Id = emir.Id, SiparisId = emir.SiparisId, CariId = emir.CariId,
            UrunId = emir.UrunId, Aciklama = emir.Aciklama, Uzunluk = mas, Genislik = max, Adet = 10,
            Miktar = 20, Birim = "m²", Baslangic = b.AddDays(-5), HedefTeslim = b.AddDays(8),
            AtolyeId = atolye.Id, SorumluPersonelId = ekip[1].Id,
            Malzemeler = [
                new() { UrunId = bakir.Id, DepoId = db.Depolar.First().Id, Gereken = 60 },
                new() { UrunId = vida.Id, DepoId = db.Depolar.First().Id, Gereken = 200 } ] });
        // Runs only after the needs of 60 m of profile and 200 screws have been saved on the work
        // order.
        atv.Ayir(emir.Id);

        // Personel masrafı
        var pf = new PersonelFinansServisi(db, o);
        // A 5000 TL expense advance; the two expenses marked Avanstan (1800 TL and 450 TL) are
        // drawn against it, while the 1200 TL fuel expense is paid out of pocket.
        pf.AvansVer(ekip[0].Id, PfTur.MasrafAvansi, b.AddDays(-10), Tl(5000), hesapId: banka.Id,
            odeyen: o.Kullanici.AdSoyad, santiyeId: santiye.Id, aciklama: "Şantiye küçük alımları");
        var m1 = pf.MasrafKaydet(new PersonelMasraf { PersonelId = ekip[0].Id, Tarih = b.AddDays(-8),
            Kategori = MasrafKategori.Malzeme, TutarKurus = Tl(1800), KdvOran = 20,
            Satici = "Örnek Hırdavat", Aciklama = "Vida, dübel, silikon", SantiyeId = santiye.Id,
            Kaynak = MasrafKaynak.Avanstan });
        pf.MasrafOnayla(m1.Id);
        var m2 = pf.MasrafKaydet(new PersonelMasraf { PersonelId = ekip[0].Id, Tarih = b.AddDays(-6),
            Kategori = MasrafKategori.Yakit, TutarKurus = Tl(1200), KdvOran = 20,
            Satici = "Örnek Akaryakıt", Aciklama = "Jeneratör yakıtı", SantiyeId = santiye.Id,
            Kaynak = MasrafKaynak.Cebinden });
        pf.MasrafOnayla(m2.Id);
        // Left unapproved, unlike the two expenses before it.
        pf.MasrafKaydet(new PersonelMasraf { PersonelId = ekip[0].Id, Tarih = b.AddDays(-1),
            Kategori = MasrafKategori.Yemek, TutarKurus = Tl(450), KdvOran = 10,
            Satici = "Örnek Lokanta", Aciklama = "Ekip öğle yemeği", SantiyeId = santiye.Id,
            Kaynak = MasrafKaynak.Avanstan });
        // A 3000 TL salary advance to the second person, paid from the new sample account.
        pf.AvansVer(ekip[1].Id, PfTur.MaasAvansi, b.AddDays(-5), Tl(3000), hesapId: hesap.Id,
            yontem: "Havale / EFT", odeyen: o.Kullanici.AdSoyad);
        // Asks for a proposed entitlement for the current month; it is saved only when positive
        // and when no record exists yet, so an existing record for that month is not duplicated.
        var onericek = pf.HakEdisOner(ekip[1].Id, b.Year, b.Month);
        if (onericek.TutarKurus > 0 && !onericek.KayitVar)
            pf.HakEdisKaydet(ekip[1].Id, b.Year, b.Month, onericek.TutarKurus, true);
    }

    /// <summary>Örneklerdeki tutarlar TL; kayıtlar kuruş tutar.</summary>
    private static long Tl(long tl) => Kurus(tl);
}
