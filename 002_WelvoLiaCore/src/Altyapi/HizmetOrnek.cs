/*
 * Seeds a company database with sample records for each enabled module, so a fresh setup has
 * screens with data in them. Two synthetic customers are looked up or created first, and most
 * blocks reuse them. Each block runs only when its module is on, tested with o.ModulAcik, and some
 * also depend on the sector or on an o.Var flag. Dates and times all come from the session clock,
 * so the sample data always sits around today. The blocks do not depend on each other, except that
 * several take payments into the first account in db.Hesaplar.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Altyapi;

// Hizmet modüllerinin örnek (başlangıç) verisi burada. Bir hizmet tablo ekleyince
// örnek verinin gideceği yer burasıdır.
public static class HizmetOrnek
{
    /// <summary>
    /// sektor selects which variant of a block runs, for example sport or hairdresser services, bag
    /// or shirt production, and transfer or freight trips. It also gates the appointment and CRM
    /// blocks entirely.
    /// </summary>
    public static void Kur(FirmaDb db, Oturum o, string sektor)
    {
        // The customers are created through the accounting service whether or not the accounting
        // module is on, because almost every later block needs cari1 and cari2.
        var muhasebe = new MuhasebeServisi(db, o);
        // bg is today's date and simdi is the current moment. Every sample date is an offset from
        // one of them, so the data moves with the day the seeding runs.
        var bg = o.Saat.Bugun;
        var simdi = o.Saat.Simdi;

        // Cari adları ÖRNEK olduğu bellidir ("(SENTETİK)") — yanlışlıkla gerçek müşteri
        // sayılmasın. Var olanı getir: örnek veri yeniden üretilse de aynı cari.
        Cari CariGetir(string ad, string tel) =>
            db.Cariler.FirstOrDefault(x => x.Ad == ad) ?? muhasebe.CariKaydet(new Cari { Ad = ad, Telefon = tel });
        // The lookup matches on the exact name only and ignores the phone. If a customer with this
        // name already exists, it is returned unchanged.
        var cari1 = CariGetir("Örnek Müşteri Ayşe (SENTETİK)", "0500 000 00 01");
        var cari2 = CariGetir("Örnek Müşteri Mehmet (SENTETİK)", "0500 000 00 02");

        // Randevu — kuaför/spor/oto yıkama.
        if (o.ModulAcik("randevu") && (sektor is "kuafor" or "spor" or "oto_yikama"))
        {
            // Both branches build the service array before the resource array. Later code indexes
            // hiz[0], hiz[1] and hiz[^1], so reordering the entries changes which service each
            // appointment gets.
            var rz = new RandevuServisi(db, o);
            bool spor = sektor == "spor";
            // Hizmetler ve randevu alan kaynaklar (personel, salon)
            var hiz = spor ? new[]
            {
                rz.HizmetKaydet(new RandevuHizmet { Ad = "Özel ders (PT)", Kategori = "Ders", SureDk = 60, FiyatKurus = 75000 }),
                rz.HizmetKaydet(new RandevuHizmet { Ad = "Pilates grup dersi", Kategori = "Grup", SureDk = 50, FiyatKurus = 30000 }),
            } : new[]
            {
                rz.HizmetKaydet(new RandevuHizmet { Ad = "Saç kesimi", Kategori = "Saç", SureDk = 30, FiyatKurus = 40000 }),
                rz.HizmetKaydet(new RandevuHizmet { Ad = "Fön", Kategori = "Saç", SureDk = 20, FiyatKurus = 20000 }),
                rz.HizmetKaydet(new RandevuHizmet { Ad = "Boya", Kategori = "Renk", SureDk = 90, FiyatKurus = 150000 }),
                rz.HizmetKaydet(new RandevuHizmet { Ad = "Manikür", Kategori = "Bakım", SureDk = 40, FiyatKurus = 35000 }),
            };
            // The working hours set here bound the appointment times chosen below: 07:00–22:00 for
            // sport and 09:00–21:00 otherwise.
            var kaynak = spor ? new[]
            {
                rz.KaynakKaydet(new RandevuKaynak { Ad = "Eğitmen 1 (SENTETİK)", Tur = "Personel",
                    CalismaBas = new TimeOnly(7, 0), CalismaBit = new TimeOnly(22, 0),
                    CalismaGunleri = "1,2,3,4,5,6,7", PrimYuzde = 30 }),
                rz.KaynakKaydet(new RandevuKaynak { Ad = "Stüdyo (grup)", Tur = "Salon",
                    CalismaBas = new TimeOnly(7, 0), CalismaBit = new TimeOnly(22, 0),
                    CalismaGunleri = "1,2,3,4,5,6,7", Kapasite = 12 }),
            } : new[]
            {
                rz.KaynakKaydet(new RandevuKaynak { Ad = "Usta 1 (SENTETİK)", Tur = "Personel",
                    CalismaBas = new TimeOnly(9, 0), CalismaBit = new TimeOnly(21, 0),
                    CalismaGunleri = "1,2,3,4,5,6,7", PrimYuzde = 20, UrunPrimYuzde = 5 }),
                rz.KaynakKaydet(new RandevuKaynak { Ad = "Usta 2 (SENTETİK)", Tur = "Personel",
                    CalismaBas = new TimeOnly(9, 0), CalismaBit = new TimeOnly(21, 0),
                    CalismaGunleri = "1,2,3,4,5,6,7", PrimYuzde = 15 }),
            };
            // Tomorrow's appointments start at 16:00 for sport and at 10:00 otherwise. The later
            // two follow 2 and 4 hours after that, so the sport ones are at 16:00, 18:00 and
            // 20:00, and the others at 10:00, 12:00 and 14:00.
            var yarin = bg.AddDays(1);
            var p = yarin.ToDateTime(new TimeOnly(spor ? 16 : 10, 0));
            rz.Kaydet(new Randevu { CariId = cari1.Id, MusteriAd = cari1.Ad, Telefon = cari1.Telefon,
                KaynakId = kaynak[0].Id, Baslangic = p }, new[] { hiz[0].Id });
            // A walk-in customer is given no CariId, only a name. It is booked on the second
            // resource.
            rz.Kaydet(new Randevu { MusteriAd = "Kapıdan gelen (SENTETİK)", KaynakId = kaynak[1].Id,
                Baslangic = p.AddHours(2) }, new[] { hiz[1].Id });
            // Aynı kaynakta saat farkıyla ikinci randevu.
            rz.Kaydet(new Randevu { CariId = cari2.Id, MusteriAd = cari2.Ad, Telefon = cari2.Telefon, KaynakId = kaynak[0].Id,
                Baslangic = p.AddHours(4) }, new[] { hiz[^1].Id });
            // Bugünün takvimi boş görünmesin: bugüne bir randevu.
            if (!spor && simdi.Hour < 19)
                rz.Kaydet(new Randevu { CariId = cari2.Id, MusteriAd = cari2.Ad, KaynakId = kaynak[1].Id,
                    Baslangic = simdi.Date.AddHours(Math.Max(simdi.Hour + 1, 10)) }, new[] { hiz[0].Id });
        }

        // Perakende — mod açıksa çok varyantlı bir örnek ürün + bir hızlı satış. Matris
        // hücreleri ayrı stok kartı.
        if (o.ModulAcik("perakende"))
        {
            var pr = new PerakendeServisi(db, o);
            // Three colours times three sizes give a 3×3 matrix, so nine separate stock items are
            // created for one product group.
            var grup = pr.VaryantOlustur("Örnek tişört (SENTETİK)", "Giyim",
                new[] { "Siyah", "Beyaz", "Lacivert" }, new[] { "S", "M", "L" }, "adet", 45000, 18000, 20);
            // The matrix cells are keyed by a (colour, size) tuple. The sale below therefore has
            // to use exactly the colour and size strings passed to VaryantOlustur.
            var matris = pr.Matris(grup.Id);
            if (o.ModulAcik("stok"))
            {
                var stk = new StokServisi(db, o);
                // When stock is on, each of the nine cells gets 6 units, 54 in total, at the unit
                // cost 18000.
                foreach (var hucre in matris.Hucre.Values)
                    stk.Giris(hucre.UrunId, null, 6, null, 18000, StokHareketTuru.SatinAlmaGiris);
            }
            // Kasaya işleyen bir örnek satış — bugünün cirosu/kasası dolu görünsün.
            if (o.ModulAcik("muhasebe"))
                pr.Satis(new[] { new SepetSatir(matris.Hucre[("Siyah", "M")].UrunId, 2),
                                 new SepetSatir(matris.Hucre[("Beyaz", "L")].UrunId, 1) },
                    new[] { new OdemeGirdi(db.Hesaplar.First().Id, 150000, "Nakit") });
        }

        // Tur — paket program + bir ön kayıt + bir yolcu onaylı/fiyatlı satış örneği.
        if (o.ModulAcik("tur"))
        {
            var tz = new TurServisi(db, o);
            // The first programme starts in 10 days and the second in 25. The second requires
            // documents and has a longer option period.
            var prog = tz.TurKaydet(new TurProgram { Ad = "Kapadokya 3 gün (SENTETİK)", Kategori = "Kültür",
                Baslangic = bg.AddDays(10), Bitis = bg.AddDays(12), Kontenjan = 30,
                KisiFiyatKurus = 950000, TekFarkKurus = 200000, CocukIndirimKurus = 250000,
                Kalkis = "Örnek otogar", Rehber = "Örnek Rehber", OpsiyonGun = 3 });
            var prog2 = tz.TurKaydet(new TurProgram { Ad = "Örnek yurt dışı turu (SENTETİK)", Kategori = "Yurt dışı",
                Baslangic = bg.AddDays(25), Bitis = bg.AddDays(31), Kontenjan = 20,
                KisiFiyatKurus = 4500000, TekFarkKurus = 800000, EvrakGerekli = true, OpsiyonGun = 5 });
            // Only this first booking, two travellers on the first programme, is confirmed and
            // paid later. The second booking has one single-room traveller and stays unconfirmed.
            var rz = tz.RezervasyonKaydet(new TurRezervasyon { TurId = prog.Id, CariId = cari1.Id },
                new[] { new TurKatilimci { AdSoyad = "Örnek Yolcu 1" }, new TurKatilimci { AdSoyad = "Örnek Yolcu 2" } });
            tz.RezervasyonKaydet(new TurRezervasyon { TurId = prog2.Id, CariId = cari2.Id },
                new[] { new TurKatilimci { AdSoyad = "Örnek Yolcu 3", Oda = OdaTipi.Tek } });
            // Confirming and taking payment depend on the tur.fiyat flag. The payment of 500000 by
            // transfer is taken only after the booking is confirmed, and only when accounting is
            // on.
            if (o.Var("tur.fiyat"))
            {
                tz.Kesinlestir(rz.Id);
                if (o.ModulAcik("muhasebe"))
                    tz.OdemeAl(rz.Id, db.Hesaplar.First().Id, 500000, "Havale");
            }
        }

        // Teknik servis örnek açık servis işi — seri no, teşhis, işçilik, onay, onarımda.
        if (o.ModulAcik("servis"))
        {
            var sz = new TeknikServisServisi(db, o);
            var cih = sz.CihazKaydet(new MusteriCihaz { CariId = cari1.Id, Tur = "Dizüstü bilgisayar",
                Marka = "Örnek", Model = "X15", SeriNo = "ORN-SN-001" });
            var cih2 = sz.CihazKaydet(new MusteriCihaz { CariId = cari2.Id, Tur = "Çamaşır makinesi",
                Marka = "Örnek", Model = "CM-7" });
            // The first job is walked through the whole intake flow: intake, diagnosis with a
            // 250000 estimate, a labour line at the same price, approval by phone, then status set
            // to under repair.
            var k = sz.KabulEt(new ServisKaydi { CariId = cari1.Id, CihazId = cih.Id,
                Sikayet = "Açılmıyor (SENTETİK)", Aksesuar = "Şarj aleti",
                SozVerilen = bg.AddDays(2), TeknisyenId = o.Kullanici.Id });
            sz.TeshisYaz(k.Id, "Güç kartı arızalı", 250000);
            sz.KalemEkle(k.Id, new ServisKalem { Tur = ServisKalemTuru.Iscilik, Aciklama = "Güç kartı onarımı", BirimFiyatKurus = 250000 });
            sz.Onayla(k.Id, "telefonla");
            sz.DurumYaz(k.Id, ServisDurumu.Onarimda);
            // Bir de teşhisiyle fiyatı bekleyen kayıt — kuyruk dolu görünsün.
            sz.KabulEt(new ServisKaydi { CariId = cari2.Id, CihazId = cih2.Id,
                Sikayet = "Su boşaltmıyor (SENTETİK)", SozVerilen = bg.AddDays(-1) });
        }

        // Web — açılış sayfası + hakkımızda (yayında) + menüde duran bir taslak.
        if (o.ModulAcik("web"))
        {
            var wv = new WebYonetimServisi(db, o);
            // Only the home page sets Yol explicitly, to "/". Its Markdown content links to
            // /hakkimizda and /iletisim.
            var ana = wv.SayfaKaydet(new WebSayfa { Baslik = "Ana sayfa", Yol = "/",
                Icerik = "# Örnek firma (SENTETİK)\n\n[Hakkımızda](/hakkimizda) · [İletişim](/iletisim)",
                Menude = true, Sira = 0, SeoBaslik = "Örnek Firma | Ürünler ve hizmetler (SENTETİK)",
                SeoAciklama = "Örnek firmanın ürünleri, hizmetleri ve iletişim bilgileri. Bu metin örnek veridir ve gerçek bir firmaya ait değildir." });
            var hak = wv.SayfaKaydet(new WebSayfa { Baslik = "Hakkımızda", Icerik = "Örnek hakkımızda metni (SENTETİK).", Menude = true, Sira = 1,
                SeoBaslik = "Hakkımızda | Örnek Firma (SENTETİK)", SeoAciklama = "Kısa" });
            // Only the first two pages are published. The third is saved as a draft that still has
            // its menu flag set.
            wv.Yayinla(ana.Id);
            wv.Yayinla(hak.Id);
            wv.SayfaKaydet(new WebSayfa { Baslik = "İletişim", Icerik = "Adres ve telefon (SENTETİK).",
                Menude = true, Sira = 2 }); // yayınlanmamış taslak
            // This redirect sends /kurumsal to the about-page link used in the home page content.
            wv.YonlendirmeEkle("/kurumsal", "/hakkimizda");
        }

        // E-ticaret — pazaryeri + kendi sitesi kanalı, üç örnek sipariş; muhasebe açıksa
        // biri hazırlanıp kargolanır.
        if (o.ModulAcik("eticaret") && o.ModulAcik("stok"))
        {
            var et = new EticaretServisi(db, o);
            var skt = new StokServisi(db, o);
            // Unlike cari1 and cari2, this marketplace account is created directly, without a
            // lookup by name first.
            var pazar = new MuhasebeServisi(db, o).CariKaydet(new Cari { Ad = "Örnek pazaryeri (SENTETİK)" });
            var u1 = skt.UrunKaydet(new Urun { Ad = "Örnek kupa (SENTETİK)", Birim = "adet",
                Tur = UrunTuru.TicariUrun, SatisFiyatKurus = 24000, KdvOran = 20 });
            var u2 = skt.UrunKaydet(new Urun { Ad = "Örnek tabak seti (SENTETİK)", Birim = "adet",
                Tur = UrunTuru.TicariUrun, SatisFiyatKurus = 89000, KdvOran = 20 });
            // Stock is entered before any orders: 200 cups and 40 plate sets.
            skt.Giris(u1.Id, null, 200, null, 8000);
            skt.Giris(u2.Id, null, 40, null, 42000);

            // The marketplace channel carries an 18% commission and a 6500 shipping charge. The
            // own-site channel uses 3% and is tied to cari2.
            var k1 = et.KanalKaydet(new EtKanal { Ad = "Örnek pazaryeri", CariId = pazar.Id,
                KomisyonYuzde = 18, KargoKurus = 6500, Aktif = true });
            var k2 = et.KanalKaydet(new EtKanal { Ad = "Kendi sitem", CariId = cari2.Id,
                KomisyonYuzde = 3, Aktif = true });
            var s1 = et.SiparisGir(k1.Id, "ORN-1001", bg, "Örnek alıcı 1", "İzmir",
                new[] { new EtSatir(u1.Id, 2, 24000) });
            et.SiparisGir(k1.Id, "ORN-1002", bg, "Örnek alıcı 2", "Ankara",
                new[] { new EtSatir(u2.Id, 1, 89000), new EtSatir(u1.Id, 1, 24000) });
            // The own-site order prices the plate set at 85000, below the product's 89000 list
            // price, so order lines carry their own unit price.
            et.SiparisGir(k2.Id, "WEB-501", bg, "Örnek alıcı 3", "Bursa",
                new[] { new EtSatir(u2.Id, 1, 85000) });
            // Only the first marketplace order goes through preparing and then shipping, in that
            // order. The other two stay open.
            if (o.ModulAcik("muhasebe")) // defter açıksa: hazırla → kargola
            {
                et.Hazirla(s1.Id);
                et.Kargola(s1.Id, "Aras", "ORNEK000001", 20);
            }
        }

        // Etkinlik yönetimi — kesinleşmiş bir örnek etkinlik: maliyet kalemleri, kapora +
        // ödeme planı, görevler; bir de taslak lansman.
        if (o.ModulAcik("etkinlik"))
        {
            var ez = new EtkinlikServisi(db, o);
            // etg is midnight 21 days from today. The wedding runs from 19:00 to AddHours(24),
            // which is the following midnight.
            var etg = simdi.Date.AddDays(21);
            var dugun = ez.Kaydet(new Etkinlik { CariId = cari1.Id, Ad = "Örnek düğün (SENTETİK)",
                Tur = "Düğün", Baslangic = etg.AddHours(19), Bitis = etg.AddHours(24), Mekan = "Örnek salon", KisiSayisi = 200 });
            ez.KalemKaydet(new EtkinlikKalem { EtkinlikId = dugun.Id, Ad = "Yemek menüsü",
                Miktar = 200, Birim = "kişi", SatisKurus = 75000, MaliyetKurus = 52000, TedarikciCariId = cari2.Id });
            ez.KalemKaydet(new EtkinlikKalem { EtkinlikId = dugun.Id, Ad = "Süsleme ve çiçek",
                SatisKurus = 2500000, MaliyetKurus = 1500000 });
            // The payment plan is built from the computed total after both cost lines exist, so
            // adding items later does not update the plan.
            var toplamSatis = ez.Hesap(dugun.Id).Genel;
            // kapora is a quarter of the total, using integer division. The final payment is total
            // minus kapora, so both rows always add up to the total. A total of 17500001 gives
            // 4375000 and 13125001.
            var kapora = toplamSatis / 4;
            ez.PlanYaz(dugun.Id, new (DateOnly Tarih, long KurusSatis, string Aciklama)[]
            { (bg, kapora, "Kapora"), (bg.AddDays(14), toplamSatis - kapora, "Son ödeme") });
            // The wedding is confirmed after its items and plan are written. Its tasks are due 14
            // and 18 days out, before the event on day 21.
            ez.Kesinlestir(dugun.Id);
            ez.GorevEkle(dugun.Id, "Masa planı", bg.AddDays(14), "Örnek sorumlu");
            ez.GorevEkle(dugun.Id, "Müzik listesi", bg.AddDays(18), "");

            // The launch, 10 days after the wedding, gets one cost line and is never confirmed, so
            // it remains a draft.
            var lansman = ez.Kaydet(new Etkinlik { CariId = cari2.Id, Ad = "Örnek lansman (SENTETİK)",
                Tur = "Lansman", Baslangic = etg.AddDays(10).AddHours(19), Bitis = etg.AddDays(10).AddHours(22), KisiSayisi = 80 });
            ez.KalemKaydet(new EtkinlikKalem { EtkinlikId = lansman.Id, Ad = "Ses ve ışık",
                SatisKurus = 4000000, MaliyetKurus = 2800000 });
        }

        // Üretim modeli + emir akışı — kesilip fasona gönderilmiş bir emir, bir de bekleyen emir.
        if (o.ModulAcik("model") && o.ModulAcik("stok"))
        {
            var mz = new ModelUretimServisi(db, o);
            var stk = new StokServisi(db, o);
            bool canta = sektor == "canta";
            // The variant group exists only when retail is on, otherwise mgrup is null. Bags use a
            // single empty size "", which is why the bag cells below use "" as their size.
            int? mgrup = o.ModulAcik("perakende") ? new PerakendeServisi(db, o).VaryantOlustur(
                canta ? "Örnek omuz çantası (SENTETİK)" : "Örnek gömlek (SENTETİK)",
                canta ? "Çanta" : "Giyim",
                canta ? new[] { "Siyah", "Taba" } : new[] { "Beyaz", "Mavi" },
                canta ? new[] { "" } : new[] { "M", "L" }, "adet",
                canta ? 180000 : 90000, 0, 20).Id : null;
            var ham = stk.UrunKaydet(new Urun { Ad = canta ? "Örnek deri (SENTETİK)" : "Örnek kumaş (SENTETİK)", Birim = "m²", Tur = UrunTuru.HamMadde });
            var aks = stk.UrunKaydet(new Urun { Ad = canta ? "Örnek fermuar (SENTETİK)" : "Örnek düğme (SENTETİK)", Birim = "adet", Tur = UrunTuru.HamMadde });
            // Raw materials are stocked before the model is saved: 200 m² of the main material and
            // 2000 accessories.
            stk.Giris(ham.Id, null, 200, null, 25000);
            stk.Giris(aks.Id, null, 2000, null, 200);
            // Per unit, the model uses 0.8 m² (bag) or 1.6 m² (shirt) of the main material with 8%
            // waste, plus 2 or 8 accessories.
            var model = mz.ModelKaydet(new UretimModel { Kod = canta ? "CT-01" : "GM-01",
                Ad = canta ? "Örnek omuz çantası" : "Örnek gömlek", Sezon = "2026 K/K",
                VaryantGrupId = mgrup, HedefMaliyetKurus = 60000 },
                new[] { new ModelMalzeme { UrunId = ham.Id, AdetBasi = canta ? 0.8m : 1.6m, FireYuzde = 8 },
                        new ModelMalzeme { UrunId = aks.Id, AdetBasi = canta ? 2 : 8 } });
            // Colour and size pairs here must match the variant group above. Planned quantities
            // total 60 for bags (40+20) and 75 for shirts (30+20+25). The shirt total needs 75×1.6
            // = 120 m² before waste.
            List<EmirHucre> kanal = canta
                ? new() { new EmirHucre("Siyah", "", 40), new EmirHucre("Taba", "", 20) }
                : new() { new EmirHucre("Beyaz", "M", 30), new EmirHucre("Beyaz", "L", 20), new EmirHucre("Mavi", "M", 25) };
            var e1 = mz.EmirAc(model.Id, kanal, null, bg.AddDays(14));
            // Bir emir kesilip fasona gönderilsin: varyant hücreleri + fason örneği
            var hucre = mz.Hucreler(e1.Id);
            // Each cell is cut at its full planned quantity, keyed by cell Id.
            mz.Kesim(e1.Id, hucre.ToDictionary(x => x.Id, x => x.Planlanan));
            // The whole cut quantity, 60 or 75, goes to cari2 for the outsourced step, named
            // Montaj for bags and Dikim for shirts.
            mz.FasonGonder(e1.Id, canta ? "Montaj" : "Dikim", cari2.Id, hucre.Sum(x => x.Planlanan), 12000, 20);
            // The same cell list opens a second order due in 30 days. That order is left uncut.
            mz.EmirAc(model.Id, kanal, null, bg.AddDays(30)); // ikinci, bekleyen emir
        }

        // Toptan — iki koli ürün, kademeli bayi fiyat listesi, bayi koşulu ve iki sipariş.
        if (o.ModulAcik("toptan") && o.ModulAcik("stok"))
        {
            var tz = new ToptanServisi(db, o);
            var stk = new StokServisi(db, o);
            var u1 = stk.UrunKaydet(new Urun { Ad = "Örnek koli ürün A (SENTETİK)", Birim = "kutu", Tur = UrunTuru.TicariUrun, SatisFiyatKurus = 30000, KdvOran = 20 });
            var u2 = stk.UrunKaydet(new Urun { Ad = "Örnek koli ürün B (SENTETİK)", Birim = "kutu", Tur = UrunTuru.TicariUrun, SatisFiyatKurus = 18000, KdvOran = 20 });
            stk.Giris(u1.Id, null, 400, null, 15000);
            stk.Giris(u2.Id, null, 300, null, 9000);

            // Writing a second price for u1 with a minimum of 100 adds a quantity tier. With tiers
            // of 24000 from 1 and 22000 from 100, the 120-box line below falls in the 100-and-over
            // tier.
            var liste = tz.ListeKaydet(new FiyatListesi { Ad = "Örnek bayi listesi" });
            tz.FiyatYaz(liste.Id, u1.Id, 24000);                  // listenin alt eşiği (adet≥1)
            tz.FiyatYaz(liste.Id, u1.Id, 22000, 100);             // 100 adet ve üstü için
            tz.FiyatYaz(liste.Id, u2.Id, 14000);
            // cari1 is tied to this list with a 3% discount and 30-day terms, so its orders below
            // are priced from this list.
            tz.BayiYaz(new BayiKosul { CariId = cari1.Id, ListeId = liste.Id, IskontoYuzde = 3, VadeGun = 30,
                Bolge = "Örnek bölge" });

            // Onaylanan sipariş
            var s1 = tz.SiparisAl(cari1.Id, new[] { new SiparisSatir(u1.Id, 120), new SiparisSatir(u2.Id, 50) });
            // The first order is confirmed before any shipment. It starts with 400 boxes of A and
            // 300 of B in stock.
            tz.Onayla(s1.Id);
            if (o.ModulAcik("muhasebe"))
            {
                // Only the first line returned by Kalemler ships, 60 units of it, so the order
                // stays partially shipped.
                var k = tz.Kalemler(s1.Id);
                tz.Sevk(s1.Id, new Dictionary<int, decimal> { { k[0].Id, 60 } }); // parça sevk örneği
            }
            // The second order is never confirmed and stays awaiting approval.
            tz.SiparisAl(cari1.Id, new[] { new SiparisSatir(u2.Id, 30) });        // onay bekleyen sipariş
        }

        // Tarım — iki tarla, iki ekim ve tarla işlemleri.
        if (o.ModulAcik("tarim"))
        {
            var tz = new TarimServisi(db, o);
            // The first field is rented and 25 decares, with 20 of them sown. The second field is
            // 12 decares and fully sown with wheat.
            var tarla = tz.TarlaKaydet(new Tarla { Ad = "Örnek dere tarlası (SENTETİK)", AdaParsel = "101/5", AlanDekar = 25, Kiralik = true, YillikKiraKurus = 5000000 });
            var tarla2 = tz.TarlaKaydet(new Tarla { Ad = "Örnek yamaç (SENTETİK)", AlanDekar = 12 });
            // The tomato planting is dated 120 days ago. Its operations at −100, −60 and −2 days
            // all fall after the sowing date.
            var ekim = tz.EkimKaydet(new Ekim { TarlaId = tarla.Id, Urun = "Domates", Cesit = "Örnek", EkimTarihi = bg.AddDays(-120), AlanDekar = 20 });
            tz.IslemEkle(ekim.Id, "Gübreleme", bg.AddDays(-100), "Örnek gübre (SENTETİK)", null, 0, 800000, 0);
            tz.IslemEkle(ekim.Id, "Sulama", bg.AddDays(-60), "Damla sulama", null, 0, 350000, 0);
            tz.IslemEkle(ekim.Id, "İlaçlama", bg.AddDays(-2), "Örnek ilaç (SENTETİK)", null, 0, 120000, 7);
            var ekim2 = tz.EkimKaydet(new Ekim { TarlaId = tarla2.Id, Urun = "Buğday", EkimTarihi = bg.AddDays(-30), AlanDekar = 12 });
            tz.IslemEkle(ekim2.Id, "Ekim / dikim", bg.AddDays(-30), "Tohum", null, 0, 600000, 0);
        }
        if (o.ModulAcik("hayvan"))
        {
            // The animals are created first, because every event below refers to an animal Id.
            var hz = new HayvanServisi(db, o);
            // 001: doğum yapmış sağmal inek (yavru + tedavi + süt); 002: tohumlama + kontrol; 003: tartılan dana
            var inek1 = hz.Kaydet(new Hayvan { KupeNo = "TR00ORN001", Ad = "Örnek inek 1 (SENTETİK)", Tur = "Sığır", Irk = "Holstein", Disi = true, DogumTarihi = bg.AddYears(-4), Bolme = "Ahır A" });
            var inek2 = hz.Kaydet(new Hayvan { KupeNo = "TR00ORN002", Ad = "Örnek inek 2 (SENTETİK)", Tur = "Sığır", Irk = "Simental", Disi = true, DogumTarihi = bg.AddYears(-3), Bolme = "Ahır A" });
            var buzagi = hz.Kaydet(new Hayvan { KupeNo = "TR00ORN003", Ad = "Örnek dana (SENTETİK)", Tur = "Sığır", Irk = "Simental", Disi = false, DogumTarihi = bg.AddMonths(-8), Bolme = "Besi" });
            // The birth event passes a new Hayvan describing the calf, ear tag 004 and female,
            // along with the value 38.
            hz.OlayEkle(inek1.Id, HayvanOlayTuru.Dogum, bg.AddDays(-60), "", null, 0, 0,
                new Hayvan { KupeNo = "TR00ORN004", Disi = true }, 38);
            hz.OlayEkle(inek2.Id, HayvanOlayTuru.Tohumlama, bg.AddDays(-200), "Örnek sperma (SENTETİK)");
            hz.OlayEkle(inek2.Id, HayvanOlayTuru.GebelikPozitif, bg.AddDays(-160));
            // The two weighings, 59 days apart, go from 210 to 282, a gain of 72, about 1.22 per
            // day.
            hz.OlayEkle(buzagi.Id, HayvanOlayTuru.Tartim, bg.AddDays(-60), "", 210);
            hz.OlayEkle(buzagi.Id, HayvanOlayTuru.Tartim, bg.AddDays(-1), "", 282);
            hz.OlayEkle(inek1.Id, HayvanOlayTuru.Tedavi, bg.AddDays(-1), "Örnek ilaç (SENTETİK)", null, 4);
            // Milk is recorded for inek1 for each of the last seven days, from yesterday back to 7
            // days ago. The amount is 26 + i % 3, giving 27, 28, 26, 27, 28, 26, 27.
            for (int i = 1; i <= 7; i++) // son 7 gün sağım — ekranlar dolsun
                hz.SutYaz(bg.AddDays(-i), 26 + i % 3, inek1.Id);
        }

        // Emlak — portföy ilanları + eşleşecek bir talep
        if (o.ModulAcik("emlak"))
        {
            var ez = new EmlakServisi(db, o);
            // The first listing has a mandate that ends in 10 days.
            ez.PortfoyKaydet(new Portfoy { Ilan = IlanTuru.Satilik, Tur = "Daire", Baslik = "Örnek 3+1 daire (SENTETİK)", Il = "İstanbul", Ilce = "Kadıköy", Mahalle = "Örnek", M2 = 120, Oda = "3+1", Kat = 3, BinaYasi = 8, FiyatKurus = 900000000, SahipCariId = cari2.Id, YetkiBitis = bg.AddDays(10) });
            ez.PortfoyKaydet(new Portfoy { Ilan = IlanTuru.Satilik, Tur = "Daire", Baslik = "Örnek 2+1 daire (SENTETİK)", Il = "İstanbul", Ilce = "Ataşehir", M2 = 90, Oda = "2+1", FiyatKurus = 650000000 });
            ez.PortfoyKaydet(new Portfoy { Ilan = IlanTuru.Kiralik, Tur = "Dükkân", Baslik = "Örnek cadde dükkânı (SENTETİK)", Il = "İstanbul", Ilce = "Kadıköy", M2 = 60, FiyatKurus = 4500000, SahipCariId = cari2.Id });
            // On every field it states, the request is met by the first listing only: for sale, a
            // flat, Kadıköy, 900000000 ≤ 950000000, 120 ≥ 100 m², 3+1. The second listing is in
            // Ataşehir, 90 m², 2+1, and the third is for rent.
            ez.TalepKaydet(new EmlakTalep { CariId = cari1.Id, Ilan = IlanTuru.Satilik, Turler = "Daire", Bolgeler = "Kadıköy", EnCokKurus = 950000000, EnAzM2 = 100, Odalar = "3+1" });
        }
        // The trip type is decided once and every later field follows it. Transfer trips carry
        // passengers and hotels, freight trips carry pallets and depots.
        if (o.ModulAcik("lojistik"))
        {
            var lz = new LojistikServisi(db, o);
            // Transfer sektöründe yolcu transferi, diğerlerinde parti yük seferi.
            var tip = sektor == "transfer" ? SeferTipi.Transfer : SeferTipi.Yuk;
            // Only a transfer trip fills flight number and passenger count. A load trip leaves Tip
            // at its default, Yuk.
            var sefer = lz.Kaydet(tip == SeferTipi.Transfer
                ? new Sefer { Tip = SeferTipi.Transfer, PlanZamani = simdi.AddMinutes(30),
                    Plaka = "07ORN200", Sofor = "Örnek Şoför (SENTETİK)", Guzergah = "Havalimanı → Otel", YolcuSayisi = 4, UcusNo = "XX1234" }
                : new Sefer { PlanZamani = simdi.AddMinutes(30), Plaka = "34ORN100", Sofor = "Örnek Şoför (SENTETİK)", Guzergah = "İstanbul → Ankara" });
            // Freight stops set Icerik and Adet, and freight charges are higher than transfer
            // charges. The second stop carries only an address and a charge.
            lz.DurakKaydet(new SeferDurak { SeferId = sefer.Id, CariId = cari1.Id, Adres = tip == SeferTipi.Yuk ? "Ankara depo (SENTETİK)" : "Örnek otel (SENTETİK)", Icerik = tip == SeferTipi.Yuk ? "8 palet" : "4 yolcu", Adet = tip == SeferTipi.Yuk ? 8 : 4, NavlunKurus = tip == SeferTipi.Yuk ? 1200000 : 180000 });
            lz.DurakKaydet(new SeferDurak { SeferId = sefer.Id, CariId = cari2.Id, Adres = tip == SeferTipi.Yuk ? "Kırıkkale (SENTETİK)" : "İkinci otel (SENTETİK)", NavlunKurus = tip == SeferTipi.Yuk ? 400000 : 90000 });
            lz.Yola(sefer.Id, 120000); // ilk sefer yola çıkar
            // Bekleyen (henüz yola çıkmamış) ikinci sefer — rota ekranı boş görünmesin
            var sefer2 = lz.Kaydet(new Sefer { Tip = tip, PlanZamani = simdi.Date.AddDays(1).AddHours(7),
                Plaka = "34ORN101", Sofor = "İkinci Şoför (SENTETİK)", Guzergah = tip == SeferTipi.Yuk ? "İstanbul → İzmir" : "Otel → Havalimanı", YolcuSayisi = tip == SeferTipi.Transfer ? 2 : 0 });
            // The second trip is planned for 07:00 tomorrow and is never dispatched. Its only stop
            // charges 650000 whichever type is used.
            lz.DurakKaydet(new SeferDurak { SeferId = sefer2.Id, CariId = cari1.Id, Adres = tip == SeferTipi.Yuk ? "İzmir (SENTETİK)" : "Havalimanı", NavlunKurus = 650000 });
        }

        // Kiralama — iki araç + bir ekipman; biri teslim edilmiş, biri ileri tarihli rezervasyon.
        if (o.ModulAcik("kiralama"))
        {
            var kz = new KiralamaServisi(db, o);
            // Only the sedan has a daily km limit and an excess-km charge. The SUV and the
            // generator set neither.
            var a1 = kz.BirimKaydet(new KiralikBirim { Kod = "34ORN001", Ad = "Örnek sedan (SENTETİK)", Sinif = "C",
                GunlukKurus = 180000, DepozitoKurus = 500000, GunlukKmSiniri = 300, FazlaKmKurus = 600, Sayac = 25000 });
            var a2 = kz.BirimKaydet(new KiralikBirim { Kod = "34ORN002", Ad = "Örnek SUV (SENTETİK)", Sinif = "D",
                GunlukKurus = 290000, DepozitoKurus = 800000, Sayac = 61000 }); // km sınırsız
            kz.BirimKaydet(new KiralikBirim { Kod = "JEN-01", Ad = "Örnek jeneratör 20 kVA (SENTETİK)", Tur = "Ekipman", GunlukKurus = 120000 });
            // The sedan's contract starts 5 minutes from now and is planned for 3 days.
            var sz = kz.Rezerve(new KiraSozlesme { BirimId = a1.Id, CariId = cari1.Id, Surucu = "Örnek Sürücü",
                Baslangic = simdi.AddMinutes(5), PlanlananBitis = simdi.AddDays(3) });
            // The checkout meter reading, 25000, equals the sedan's recorded Sayac, so the rental
            // starts from the unit's current counter.
            kz.CikisYap(sz.Id, 25000, "dolu", "Örnek çıkış notu (SENTETİK)", true);
            // The SUV's booking runs from 10:00 the day after tomorrow to 10:00 six days out, four
            // days in total. It is left as a reservation only. The generator is never rented.
            kz.Rezerve(new KiraSozlesme { BirimId = a2.Id, CariId = cari2.Id,
                Baslangic = simdi.Date.AddDays(2).AddHours(10), PlanlananBitis = simdi.Date.AddDays(6).AddHours(10) });
        }

        // Adisyon — sekiz masa, menü, iki açık masa ve ödenip kapanmış bir gel-al.
        if (o.ModulAcik("adisyon"))
        {
            var az = new AdisyonServisi(db, o);
            // The loop numbers tables continuously, so the garden tables are B7 and B8, not B1 and
            // B2. S3 and S6 (i % 3 == 0) seat 6, the others 4.
            for (int i = 1; i <= 8; i++)
                az.MasaKaydet(new Masa { Ad = (i <= 6 ? "S" : "B") + i, Bolum = i <= 6 ? "Salon" : "Bahçe", Kapasite = i % 3 == 0 ? 6 : 4 });
            var menu = new List<MenuKalem>();
            // Mn adds each saved item to menu in call order. The menu[n] indexes below rely on it:
            // 0 soup, 1 köfte, 2 chicken, 3 salad, 4 künefe, 5 ayran, 6 tea. Reordering the calls
            // shifts every order.
            void Mn(string ad, string kat, long fiy, int kdv, bool mt = true) =>
                menu.Add(az.MenuKaydet(new MenuKalem { Ad = ad + " (SENTETİK)", Kategori = kat, FiyatKurus = fiy, KdvOran = kdv, Mutfak = mt }));
            Mn("Mercimek çorbası", "Çorba", 12000, 10);
            Mn("Izgara köfte", "Ana yemek", 38000, 10);
            Mn("Tavuk şiş", "Ana yemek", 34000, 10);
            Mn("Çoban salata", "Salata", 15000, 10);
            Mn("Künefe", "Tatlı", 22000, 10);
            // The two drinks pass false for Mutfak, while every food item keeps the default true.
            Mn("Ayran", "İçecek", 5000, 10, false);
            Mn("Çay", "İçecek", 2500, 10, false);
            if (o.ModulAcik("stok")) // reçete örneği: köftede kıyma düşer
            {
                var sk = new StokServisi(db, o);
                var kiyma = sk.UrunKaydet(new Urun { Ad = "Kıyma (SENTETİK)", Birim = "kg", Aktif = true });
                sk.Giris(kiyma.Id, null, 15, null, 45000);
                // Each köfte consumes 0.18 kg from 15 kg of mince in stock.
                az.ReceteYaz(menu[1].Id, new[] { (kiyma.Id, 0.18m) });
            }
            int km = db.Hesaplar.First().Id;
            // Tables are found by name, so this relies on the S1 and B7 names produced by the loop
            // above.
            var a1 = az.Ac(AdisyonTuru.Masa, db.Masalar.First(x => x.Ad == "S1").Id, 3);
            az.Ekle(a1.Id, menu[0].Id, 3);
            az.Ekle(a1.Id, menu[1].Id, 2, "biri az pişmiş"); // notlu kalem
            az.Ekle(a1.Id, menu[5].Id, 3);
            var a2 = az.Ac(AdisyonTuru.Masa, db.Masalar.First(x => x.Ad == "B7").Id, 2);
            az.Ekle(a2.Id, menu[2].Id, 2);
            az.Ekle(a2.Id, menu[4].Id, 1);
            az.Ekle(a2.Id, menu[6].Id, 2);
            // The takeaway ticket is opened without a table.
            var gel = az.Ac(AdisyonTuru.GelAl, null, 1, null, "Örnek gel-al (SENTETİK)");
            az.Ekle(gel.Id, menu[1].Id, 1);
            az.Ekle(gel.Id, menu[6].Id, 1);
            // The takeaway is paid its own computed total into the first account, then closed.
            // Payment comes before Kapat.
            az.OdemeAl(gel.Id, km, az.Toplam(gel.Id).Genel, "Kart"); // gel-al anında kapanır
            az.Kapat(gel.Id);
        }

        // Proje — saat ücretli bir danışmanlık projesi (ekip + zaman kayıtları) ve aşamalı,
        // sabit ücretli bir proje.
        if (o.ModulAcik("proje"))
        {
            var pz = new ProjeServisi(db, o);
            var saatli = pz.ProjeKaydet(new Proje { Ad = "Kurumsal dönüşüm danışmanlığı (SENTETİK)",
                CariId = cari1.Id, SaatUcretKurus = 250000, ButceSaat = 40, Baslangic = bg.AddDays(-20), SorumluId = o.Kullanici.Id });
            // The user joins the hourly project's team with the values 0 and 90000.
            pz.EkipKaydet(saatli.Id, o.Kullanici.Id, 0, 90000);
            var sabitli = pz.ProjeKaydet(new Proje { Ad = "Fizibilite raporu (SENTETİK)",
                CariId = cari2.Id, UcretTuru = ProjeUcretTuru.Sabit, ButceKurus = 6000000,
                Baslangic = bg.AddDays(-10), SorumluId = o.Kullanici.Id });
            // The two stage amounts, 2000000 and 4000000, add up to the fixed project's 6000000
            // budget.
            pz.AsamaKaydet(new ProjeAsama { ProjeId = sabitli.Id, Ad = "Ön rapor", Teslim = bg.AddDays(5), TutarKurus = 2000000 });
            pz.AsamaKaydet(new ProjeAsama { ProjeId = sabitli.Id, Ad = "Nihai rapor", Teslim = bg.AddDays(30), TutarKurus = 4000000 });
            // Entries with i % 3 == 0 (i = 3, 6) go to the fixed project, and the rest go to the
            // hourly one. Minutes are 60 + 30i, so the hourly project gets 90+120+180+210 = 600
            // minutes and the fixed one 150+240 = 390.
            for (int i = 1; i <= 6; i++)
                pz.ZamanEkle(new ZamanKaydi { ProjeId = i % 3 == 0 ? sabitli.Id : saatli.Id, Tarih = bg.AddDays(-i), Dakika = 60 + i * 30, Aciklama = "Örnek çalışma (SENTETİK)" });
            // Billing needs both accounting and the proje.fatura flag. The cutoff is bg−4, and the
            // hourly entries dated then or earlier are i = 4 and 5, 180+210 minutes.
            if (o.ModulAcik("muhasebe") && o.Var("proje.fatura"))
                pz.SaatleriFaturala(saatli.Id, bg.AddDays(-4));
        }
        if (o.ModulAcik("egitim"))
        {
            var kz = new KursServisi(db, o);
            var ng = kz.GrupKaydet(new KursGrup { Ad = "İngilizce A2 (SENTETİK)", Brans = "Dil", Egitmen = "Örnek Eğitmen",
                Derslik = "Sınıf 1", Baslangic = bg.AddDays(-21), Bitis = bg.AddDays(60), Gunler = "2,4",
                DersSaati = new TimeOnly(18, 30), DersSureDk = 90, Kapasite = 12, UcretKurus = 900000,
                KdvOran = 10, TaksitSayisi = 3, DevamsizlikSiniri = 4 });
            var ng2 = kz.GrupKaydet(new KursGrup { Ad = "Resim atölyesi (SENTETİK)", Brans = "Sanat", Egitmen = "Örnek Eğitmen 2",
                Baslangic = bg.AddDays(-7), Bitis = bg.AddDays(80), Gunler = "6", DersSaati = new TimeOnly(11, 0),
                DersSureDk = 120, Kapasite = 8, UcretKurus = 450000, KdvOran = 10, TaksitSayisi = 2 });
            // Lessons are generated right after the groups are saved and before anyone enrols. The
            // attendance loop below reads these lessons.
            kz.DersleriOlustur(ng.Id); kz.DersleriOlustur(ng2.Id);
            var k1 = kz.Kaydol(ng.Id, cari1.Id, "Örnek Öğrenci 1 (SENTETİK)", "", bg.AddDays(-14));
            // The second student enrols 5 days from now and passes the extra value 50000.
            var k2 = kz.Kaydol(ng.Id, cari2.Id, "Örnek Öğrenci 2 (SENTETİK)", "", bg.AddDays(5), 50000);
            kz.Kaydol(ng2.Id, cari1.Id, "Örnek Öğrenci 3 (SENTETİK)", "", bg);
            // Only the first instalment of the second student is collected into the first account,
            // and only with accounting on and the kurs.tahsilat flag set.
            if (o.ModulAcik("muhasebe") && o.Var("kurs.tahsilat"))
                kz.TaksitTahsil(kz.Taksitler(k2.Id)[0].Id, db.Hesaplar.First().Id, null);
            // At most three lessons dated today or earlier with a non-empty roll are marked.
            // Student k1 is absent on even day-of-month lessons, and everyone else is present.
            foreach (var d in kz.Dersler(ng.Id).Where(x => x.Tarih <= bg && kz.YoklamaListesi(x.Id).Count > 0).Take(3))
                kz.YoklamaYaz(d.Id, kz.YoklamaListesi(d.Id).ToDictionary(x => x.Id, x => x.Id == k1.Id && d.Tarih.Day % 2 == 0 ? YoklamaDurumu.Yok : YoklamaDurumu.Var));
        }
        // Üyelik — spor salonu ya da kuaför için paketler, iki satış ve bir giriş.
        if (o.ModulAcik("uyelik"))
        {
            var uz = new UyelikServisi(db, o);
            // Both GunSayisi and SeansSayisi are set whatever the type. Sport gets a 30-day time
            // package, and other sectors get a 5-session package.
            var pk = uz.PaketKaydet(new UyelikPaketi { Ad = sektor == "spor" ? "Aylık sınırsız" : "5 seans fön paketi",
                Tur = sektor == "spor" ? UyelikTuru.Sureli : UyelikTuru.Seansli, GunSayisi = 30,
                SeansSayisi = 5, FiyatKurus = sektor == "spor" ? 150000 : 85000, DondurmaHakkiGun = 10 });
            uz.PaketKaydet(new UyelikPaketi { Ad = sektor == "spor" ? "3 aylık + 8 PT" : "Bakım paketi (10 seans)",
                Tur = UyelikTuru.SureliSeansli, GunSayisi = 90, SeansSayisi = sektor == "spor" ? 8 : 10, FiyatKurus = sektor == "spor" ? 600000 : 300000, DondurmaHakkiGun = 15 });
            // The first membership started 20 days ago, so the check-in falls within its 30 days.
            // The second starts today and has no check-in.
            var uye = uz.Sat(cari1.Id, pk.Id, bg.AddDays(-20));
            uz.Giris(uye.Id);
            uz.Sat(cari2.Id, pk.Id, bg); // bugün başlayan üyelik
            if (sektor == "spor") // ölçüm raporu örneği
                uz.OlcumEkle(new UyeOlcum { CariId = cari1.Id, Tarih = bg, Kilo = 72, Boy = 168, YagYuzde = 26 });
        }

        // CRM — satış sektöründe henüz fırsat yoksa üç örnek fırsat: biri görüşmede,
        // biri yeni, biri kaybedilmiş.
        if (sektor == "satis_crm" && o.ModulAcik("muhasebe") && !db.Firsatlar.Any())
        {
            var cz = new CrmServisi(db, o);
            var f1 = cz.FirsatKaydet(new Firsat { CariId = cari1.Id, Baslik = "Örnek yıllık bakım anlaşması (SENTETİK)",
                TahminiTutarKurus = 12000000, BeklenenTarih = bg.AddDays(20), Kaynak = "Tavsiye" });
            // The first opportunity is moved to meeting, the second keeps the stage it is saved
            // with, and the third is marked lost with a reason.
            cz.AsamaDegistir(f1.Id, FirsatAsamasi.Gorusme, "", true);
            cz.FirsatKaydet(new Firsat { CariId = cari2.Id, Baslik = "Örnek ürün tedariki teklifi (SENTETİK)",
                TahminiTutarKurus = 4500000, BeklenenTarih = bg.AddDays(10), Kaynak = "Web" });
            var f3 = cz.FirsatKaydet(new Firsat { CariId = cari2.Id, Baslik = "Örnek kaybedilen ihale (SENTETİK)",
                TahminiTutarKurus = 30000000, Kaynak = "Fuar" });
            cz.AsamaDegistir(f3.Id, FirsatAsamasi.Kaybedildi, "Fiyat yüksek bulundu (örnek)", true);
        }
    }
}
