/*
 * Builds the home dashboard from whichever business modules the current session may see. Olustur
 * checks each module in turn with Acik and, only when it passes, queries the database or that
 * module's own service and turns the results into summary cards and short lists. Cards added with
 * Add keep code order, but many blocks push theirs to the front with Insert, so later blocks end
 * up ahead of earlier ones. Unread notifications and the license message are added last.
 * HaftalikGelir builds a zero-filled weekly income series for the chart, behind the same
 * accounting check as the accounting cards.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Ana sayfa panosu: açık işler, stok, ödemeler.</summary>
public sealed class DashboardServisi : ServisTemeli
{
    /// <summary>
    /// Db and O come from ServisTemeli; the module services created below receive the same pair, so
    /// they read the same database and session.
    /// </summary>
    public DashboardServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// A block is shown only when both hold: the module is enabled for the session and the user has
    /// the given permission. Either one failing hides the whole block, cards and lists alike.
    /// </summary>
    private bool Acik(string modul, string yetki) => O.ModulAcik(modul) && O.Var(yetki);

    /// <summary>
    /// Each module block runs independently; a block whose check fails adds nothing. The final
    /// order of cards depends on Add versus Insert(0/1/...) in the blocks below.
    /// </summary>
    public DashboardVeri Olustur()
    {
        // Index positions matter here: Insert(0, ...) in a later block pushes every card already
        // added one place down.
        var kartlar = new List<DashboardKart>();
        var listeler = new List<DashboardListe>();
        // First day of the current month, used as the lower bound for this month's income,
        // expense, overtime and occupancy figures.
        var ayBas = new DateOnly(Bugun.Year, Bugun.Month, 1);

        if (Acik("muhasebe", "muhasebe.gor"))
        {
            var mh = new MuhasebeServisi(Db, O);
            // The account ids are loaded first, and then HesapBakiye is called in memory once per
            // active account. The result is the sum of those balances.
            var kasa = Db.Hesaplar.AsNoTracking().Where(x => x.Aktif).Select(x => x.Id).ToList()
                .Sum(id => mh.HesapBakiye(id));
            // Each current account's balance is kept as a signed list. Positive values are summed
            // as receivables and negative values, negated, as payables, so two cards come from a
            // single pass.
            var cariBakiye = Db.Cariler.AsNoTracking().Select(x => x.Id).ToList()
                .Select(id => mh.CariBakiye(id)).ToList();

            // Only final (Kesin) documents dated from the first of the month are taken. Their net
            // amounts are split into income and expense below by MuhasebeServisi.Giris.
            var btBakiye = Db.Belgeler.AsNoTracking()
                .Where(b => b.Durum == BelgeDurumu.Kesin && b.Tarih >= ayBas)
                .Select(b => new { b.Tur, b.MatrahKurus }).ToList();

            // Only open documents whose payment status is the string "Gecikti" count as overdue.
            // They feed both the count/remaining-amount card and the list below.
            var acik = mh.AcikBelgeler().Where(x => x.OdemeDurumu == "Gecikti").ToList();

            kartlar.Add(new DashboardKart("Kasa / banka", Para.Yaz(kasa), "Aktif hesapların toplamı", "muhasebe/hesaplar"));
            kartlar.Add(new DashboardKart("Toplam alacak", Para.Yaz(cariBakiye.Where(x => x > 0).Sum()), "Carilerden", "muhasebe/cariler"));
            // Negative balances are negated so debt shows as a positive amount. For example,
            // balances of -500 and -200 give a card reading 700.
            kartlar.Add(new DashboardKart("Toplam borç", Para.Yaz(-cariBakiye.Where(x => x < 0).Sum()), "Carilere", "muhasebe/cariler"));
            kartlar.Add(new DashboardKart("Bu ay gelir", Para.Yaz(btBakiye.Where(x => MuhasebeServisi.Giris(x.Tur)).Sum(x => x.MatrahKurus)), "KDV hariç, kesin belgeler", "muhasebe/belgeler", "olumlu"));
            kartlar.Add(new DashboardKart("Bu ay gider", Para.Yaz(btBakiye.Where(x => !MuhasebeServisi.Giris(x.Tur)).Sum(x => x.MatrahKurus)), "KDV hariç, kesin belgeler", "muhasebe/belgeler"));
            kartlar.Add(new DashboardKart("Geciken ödemeler", $"{acik.Count}", Para.Yaz(acik.Sum(x => x.Kalan)), "muhasebe/vade", acik.Count > 0 ? "uyari" : "normal"));
            if (acik.Count > 0)
                listeler.Add(new DashboardListe("Vadesi geçenler", acik.Take(8).Select(x =>
                    $"{(x.Alacak ? "Alacak" : "Borç")} · {x.Belge.No} · {Para.Yaz(x.Kalan)} · vade {Tarih.Yaz(x.Belge.Vade)}").ToList(), "muhasebe/vade"));
        }

        if (Acik("personel", "personel.gor"))
        {
            // Everyone whose status is not Ayrildi counts as an active employee.
            var aktifCalisan = Db.Personeller.AsNoTracking().Count(x => x.Durum != PersonelDurumu.Ayrildi);
            kartlar.Add(new DashboardKart("Personel", $"{aktifCalisan}", "Aktif çalışan", "personel/liste"));

            // The attendance card needs its own permission on top of personel.gor.
            if (O.Var("puantaj.gor"))
            {
                var bugun = Db.PuantajGunleri.AsNoTracking().Where(x => x.Tarih == Bugun).ToList();
                // A day counts as working when normal plus overtime minutes exceed zero. A row
                // with both at zero is not counted as working.
                var calisan = bugun.Count(x => x.NormalDk + x.FazlaDk > 0);
                // Attendance codes are loaded into a dictionary keyed by Id, so each of today's
                // rows can look up its code type in memory.
                var kod = Db.PuantajKodlari.AsNoTracking().ToDictionary(x => x.Id);
                // Because && binds tighter than ||, this reads as "code type is Izin" or "code
                // type is Rapor". Rows with no code, or a code missing from the dictionary, are
                // not counted.
                var izinli = bugun.Count(x => x.KodId is { } id && kod.TryGetValue(id, out var k)
                    && k.Tur == PuantajKoduTuru.Izin || x.KodId is { } id2 && kod.TryGetValue(id2, out var k2)
                    && k2.Tur == PuantajKoduTuru.Rapor);
                // Overtime minutes from the first of the month onward are summed in memory after
                // loading, then formatted by Tarih.Sure for the card.
                var fazla = Db.PuantajGunleri.AsNoTracking().Where(x => x.Tarih >= ayBas)
                    .Select(x => x.FazlaDk).ToList().Sum();
                kartlar.Add(new DashboardKart("Puantaj (bugün)", $"{calisan} çalışıyor",
                    $"{izinli} izinli/raporlu · bu ay {Tarih.Sure(fazla)} sa fazla mesai", "personel/puantaj"));
            }
        }

        if (Acik("stok", "stok.gor"))
        {
            // KritikStoklar supplies the items; the card shows their count and turns to "uyari"
            // when any exist.
            var kritik = new StokServisi(Db, O).KritikStoklar();
            kartlar.Add(new DashboardKart("Kritik stok", $"{kritik.Count}", "Minimum seviyede / altında",
                "stok/kritik", kritik.Count > 0 ? "uyari" : "normal"));
            if (kritik.Count > 0)
                listeler.Add(new DashboardListe("Kritik stoklar",
                    kritik.Take(8).Select(x => $"{x.Urun.Ad}: {Miktar.Yaz(x.Mevcut)} {x.Urun.Birim} (min {Miktar.Yaz(x.Urun.MinStok)})").ToList(),
                    "stok/kritik"));
        }

        if (Acik("atolye", "atolye.gor"))
        {
            // Work orders that are delivered or cancelled are excluded; everything else counts as
            // open.
            var isEmri = Db.IsEmirleri.AsNoTracking()
                .Where(x => x.Durum != IsEmriDurumu.TeslimEdildi && x.Durum != IsEmriDurumu.Iptal)
                .Select(x => new { x.No, x.Aciklama, x.Durum, x.HedefTeslim }).ToList();
            // Pending orders are those in the Alindi, Uretimde or Hazir states.
            int siparis = Db.Siparisler.AsNoTracking().Count(x => x.Durum == SiparisDurumu.Alindi ||
                x.Durum == SiparisDurumu.Uretimde || x.Durum == SiparisDurumu.Hazir);
            kartlar.Add(new DashboardKart("Atölye işleri", $"{isEmri.Count}",
                $"{isEmri.Count(x => x.Durum == IsEmriDurumu.Uretimde)} üretimde · {siparis} bekleyen sipariş",
                "atolye/isemirleri"));
            // Open work orders are late when their target date is before Bugun. Those already
            // Hazir are left out; orders with no target date never count as late.
            var gecikmis = isEmri.Where(x => x.HedefTeslim is { } h && h < Bugun && x.Durum != IsEmriDurumu.Hazir).ToList();
            if (gecikmis.Count > 0)
                listeler.Add(new DashboardListe("Teslimi geciken iş emirleri",
                    gecikmis.Take(8).Select(x => $"{x.No} · {x.Aciklama} · hedef {Tarih.Yaz(x.HedefTeslim)}").ToList(),
                    "atolye/isemirleri"));
        }

        if (Acik("makine", "makine.gor"))
        {
            var ba = new MakineServisi(Db, O);
            // AktifZimmetler supplies the current assignments; their Gecikti flag decides which
            // returns are overdue.
            var zimmetli = ba.AktifZimmetler();
            var geciken = zimmetli.Where(x => x.Gecikti).ToList();
            // Machines in Bakimda or Arizali state are counted together as "in service".
            var serviste = Db.Makineler.AsNoTracking().Count(x => x.Durum == MakineDurumu.Bakimda || x.Durum == MakineDurumu.Arizali);
            kartlar.Add(new DashboardKart("Zimmetteki makineler", $"{zimmetli.Count}",
                $"{geciken.Count} iadesi gecikti · {serviste} bakımda/arızalı", "makine/zimmetler",
                geciken.Count > 0 ? "uyari" : "normal"));
            if (geciken.Count > 0)
                listeler.Add(new DashboardListe("Geciken makine iadeleri",
                    geciken.Take(8).Select(x => $"{x.Makine.EnvanterNo} {x.Makine.Ad} · {x.Personel} · iade {Tarih.Yaz(x.Zimmet.BeklenenIade)}").ToList(),
                    "makine/zimmetler"));

            var yaklasan = Db.Makineler.AsNoTracking()
                .Where(x => x.Aktif && x.SonrakiBakim != null && x.SonrakiBakim <= Bugun.AddDays(14))
                .Select(x => x.EnvanterNo + " " + x.Ad + " · " + x.SonrakiBakim).ToList();
            if (yaklasan.Count > 0)
                listeler.Add(new DashboardListe("Bakımı yaklaşan makineler", yaklasan.Take(8).ToList(), "makine/bakim"));
        }

        if (Acik("santiye", "santiye.gor"))
        {
            var aktif = Db.Santiyeler.AsNoTracking().Where(x => x.Durum == SantiyeDurumu.Aktif)
                .Select(x => new { x.Id, x.Ad }).ToList();
            // The headcount is only computed when the personel module is open, otherwise it is 0.
            // Each person is counted once, however many site work parts they have today.
            int bugun = O.ModulAcik("personel")
                ? Db.CalismaParcalari.AsNoTracking().Where(x => x.Tarih == Bugun && x.SantiyeId != null)
                    .Select(x => x.PersonelId).Distinct().Count() : 0;
            kartlar.Add(new DashboardKart("Aktif şantiye", $"{aktif.Count}", $"Bugün şantiyelerde {bugun} kişi", "santiye/liste"));
        }

        // ---- konaklama ----
        if (Acik("konaklama", "konaklama.gor"))
        {
            var kon = new KonaklamaServisi(Db, O);
            var gun = kon.Bugunku();
            // ayBit is the first day of next month, so one day earlier is the last day of this
            // month. If ayBas is the 1st of February, the range passed to Doluluk ends on the last
            // day of February.
            var ayBit = ayBas.AddMonths(1);
            var ayDol = kon.Doluluk(ayBas, ayBit.AddDays(-1));
            // Reservations within 60 days either side of Bugun are kept when they still owe a
            // balance and the guest has checked in or out. These form the open folio total.
            var rez = kon.Rezervasyonlar(Bugun.AddDays(-60), Bugun.AddDays(60))
                .Where(x => x.Bakiye > 0 && x.Rez.Durum is RezervasyonDurumu.GirisYapildi or RezervasyonDurumu.CikisYapildi).ToList();
            // Tonight's occupancy is staying guests whose departure is after today, plus today's
            // expected arrivals. Guests leaving today are not counted.
            int aktifMisBugun = gun.Konaklayan.Count(x => x.Rez.Cikis > Bugun) + gun.Gelecek.Count;

            // Accommodation cards take slots 0–4 (and 5 below), ahead of everything added so far.
            // Later blocks that insert at 0 will push them down again.
            kartlar.Insert(0, new DashboardKart("Bugün giriş", $"{gun.Gelecek.Count}", "beklenen misafir", "konaklama/takvim", gun.Gelecek.Count > 0 ? "uyari" : "normal"));
            kartlar.Insert(1, new DashboardKart("Bugün çıkış", $"{gun.Ayrilacak.Count}", "ayrılacak / geciken", "konaklama/takvim", gun.Ayrilacak.Count > 0 ? "uyari" : "normal"));
            kartlar.Insert(2, new DashboardKart("Konaklayan", $"{gun.Konaklayan.Count}", $"bu gece {aktifMisBugun} dolu · {gun.BosBirim} boş birim", "konaklama/rezervasyonlar"));
            kartlar.Insert(3, new DashboardKart("Bu ay doluluk", $"%{ayDol.Oran:0.0}", "ortalama gecelik " + Para.Yaz(ayDol.OrtalamaGecelik), "raporlar"));
            kartlar.Insert(4, new DashboardKart("Temizlenecek", $"{gun.Kirli.Count}", "birim", "konaklama/kat", gun.Kirli.Count > 0 ? "uyari" : "normal"));
            // Inserting at 5 is valid because slots 0–4 were just filled; the open-balance card is
            // shown only with the collection permission.
            if (O.Var("konaklama.tahsilat"))
                kartlar.Insert(5, new DashboardKart("Açık bakiye", Para.Yaz(rez.Sum(x => x.Bakiye)), $"{rez.Count} folyo", "konaklama/rezervasyonlar", rez.Count > 0 ? "uyari" : "normal"));
            if (gun.Gelecek.Count > 0)
                listeler.Add(new DashboardListe("Bugün gelecek misafirler", gun.Gelecek.Take(10)
                    .Select(x => $"{x.Birim} · {x.Misafir} · {x.Rez.Gece} gece · {KonaklamaServisi.DurumAd(x.Rez.Durum)}").ToList(), "konaklama/takvim"));
            if (gun.Ayrilacak.Count > 0)
                listeler.Add(new DashboardListe("Bugün ayrılacaklar", gun.Ayrilacak.Take(10)
                    .Select(x => $"{x.Birim} · {x.Misafir}{(x.Rez.Cikis < Bugun ? " · GECİKTİ" : "")}{(x.Bakiye > 0 ? " · bakiye " + Para.Yaz(x.Bakiye) : "")}").ToList(), "konaklama/takvim"));
        }

        if (Acik("randevu", "randevu.gor"))
        {
            var ra = new RandevuServisi(Db, O);
            // Cancelled appointments are dropped before any counting. "Waiting" then means
            // Planlandi or Geldi, and completed ones are counted separately.
            var bugunR = ra.Gun(Bugun).Where(x => x.Durum != RandevuDurumu.Iptal).ToList();
            var bekleyen = bugunR.Where(x => x.Durum is RandevuDurumu.Planlandi or RandevuDurumu.Geldi).ToList();
            kartlar.Insert(0, new DashboardKart("Bugün randevu", $"{bugunR.Count}",
                $"{bekleyen.Count} bekliyor · {bugunR.Count(x => x.Durum == RandevuDurumu.Tamamlandi)} tamamlandı", "randevu/takvim",
                bekleyen.Count > 0 ? "uyari" : "normal"));
            if (bekleyen.Count > 0)
                listeler.Add(new DashboardListe("Sıradaki randevular", bekleyen.Take(10)
                    .Select(x => $"{x.Baslangic:HH\\:mm} · {x.MusteriAd} · {RandevuServisi.DurumAd(x.Durum)}").ToList(), "randevu/takvim"));
        }

        if (Acik("uyelik", "uyelik.gor"))
        {
            var ozet = new UyelikServisi(Db, O).Ozet();
            // The card turns to "uyari" when any membership ends this week.
            kartlar.Add(new DashboardKart("Aktif üye", $"{ozet.Aktif}", $"{ozet.BuHaftaBiten} bu hafta bitiyor · {ozet.Donduruldu} donmuş", "uyelik",
                ozet.BuHaftaBiten > 0 ? "uyari" : "normal"));
        }

        if (Acik("egitim", "kurs.gor"))
        {
            var ke = new KursServisi(Db, O);
            var gruplar = ke.GrupOzetleri(false);
            // Instalments with a positive delay in days count as overdue; their amounts are summed
            // for the card.
            var gecikenTaksit = ke.Vadeler(0).Where(x => x.GecikmeGun > 0).ToList();
            kartlar.Add(new DashboardKart("Aktif öğrenci", $"{gruplar.Sum(x => x.Kayitli)}", $"{gruplar.Count} grup", "kurs/gruplar"));
            kartlar.Add(new DashboardKart("Geciken taksit", Para.Yaz(gecikenTaksit.Sum(x => x.Taksit.TutarKurus)), $"{gecikenTaksit.Count} taksit", "kurs/taksitler",
                gecikenTaksit.Count > 0 ? "uyari" : "normal"));

            var bugunDersler = Db.KursDersleri.AsNoTracking().Where(x => x.Tarih == Bugun && !x.Iptal).ToList();
            if (bugunDersler.Count > 0)
            {
                // Maps group id to name so each lesson row can show its group. A lesson whose
                // group is missing from the summaries gets an empty name.
                var ad = gruplar.ToDictionary(x => x.Grup.Id, x => x.Grup.Ad);
                // Today's lessons that are not cancelled are listed by time, with a note once
                // attendance has been taken.
                listeler.Add(new DashboardListe("Bugünkü dersler", bugunDersler.OrderBy(x => x.Saat)
                    .Select(x => $"{x.Saat:HH\\:mm} · {ad.GetValueOrDefault(x.GrupId, "")}{(x.YoklamaAlindi ? " · yoklama alındı" : "")}").ToList(), "kurs/gruplar"));
            }
        }

        if (Acik("proje", "proje.gor"))
        {
            var oz = new ProjeServisi(Db, O).Ozetler(false);
            // The property pattern is >= 100 on a nullable percentage, so a project with no hour
            // budget (null) never counts as over budget.
            var butceAsan = oz.Where(x => x.ButceSaatYuzde is >= 100).ToList();
            // Unbilled amounts across all project summaries make up the subtitle; any positive
            // total turns the card to "uyari".
            kartlar.Add(new DashboardKart("Aktif proje", $"{oz.Count(x => x.Proje.Durum == ProjeDurumu.Aktif)}",
                "faturalanmamış " + Para.Yaz(oz.Sum(x => x.Faturalanmamis)), "proje/liste",
                oz.Sum(x => x.Faturalanmamis) > 0 ? "uyari" : "normal"));
            if (butceAsan.Count > 0)
                listeler.Add(new DashboardListe("Saat bütçesi aşılan projeler", butceAsan.Take(8)
                    .Select(x => $"{x.Proje.Kod} {x.Proje.Ad} · %{x.ButceSaatYuzde:0}").ToList(), "proje/liste"));
        }
        else if (Acik("proje", "zaman.gir"))
        {
            // Moves back to Monday of the current week. Sunday (0) gives (0+6)%7 = 6 days back,
            // and Monday (1) gives 0.
            var hafta = Bugun.AddDays(-(((int)Bugun.DayOfWeek + 6) % 7));
            var dk = new ProjeServisi(Db, O).Kayitlar(null, O.Kullanici.Id, hafta, Bugun)
                .Sum(x => x.Kayit.Dakika);
            kartlar.Add(new DashboardKart("Bu hafta saatim", ProjeServisi.Saat(dk), "zaman kaydı", "proje/zaman"));
        }

        if (Acik("adisyon", "adisyon.gor"))
        {
            var ad = new AdisyonServisi(Db, O);
            var gunSonu = ad.GunSonuRaporu(Bugun);
            var acik = ad.AcikAdisyonlar();
            var mutfak = ad.MutfakListesi();
            // The front three slots go to restaurant figures: day-end turnover, open checks split
            // into table and takeaway, and the kitchen queue.
            kartlar.Insert(0, new DashboardKart("Bugün ciro (adisyon)", Para.Yaz(gunSonu.Ciro), $"{gunSonu.Adisyon} adisyon · {gunSonu.Kisi} kişi", "adisyon/gunsonu"));
            kartlar.Insert(1, new DashboardKart("Açık adisyon", $"{acik.Count}", $"{acik.Count(x => x.MasaId != null)} masa · {acik.Count(x => x.MasaId == null)} paket / gel-al", "adisyon/masalar"));
            // The pattern captures the count in gec for the message. The card turns to "uyari"
            // when any kitchen order has waited 20 minutes or more.
            kartlar.Insert(2, new DashboardKart("Mutfakta bekleyen", $"{mutfak.Count}", mutfak.Count(x => x.Dakika >= 20) is var gec && gec > 0 ? $"{gec} sipariş 20 dk'yı geçti" : "gecikme yok", "adisyon/mutfak",
                mutfak.Any(x => x.Dakika >= 20) ? "uyari" : "normal"));
        }

        if (Acik("web", "web.gor"))
        {
            var web = new WebYonetimServisi(Db, O);
            var sayfalar = web.Sayfalar();
            var uyari = web.Denetle(null);
            kartlar.Insert(0, new DashboardKart("Web sitesi", $"{sayfalar.Count(x => x.Durum == WebSayfaDurumu.Yayinda)} sayfa yayında", $"{sayfalar.Count(x => x.Durum == WebSayfaDurumu.Taslak)} taslak", "web/sayfalar"));
            // The warning card is added only when Denetle reports at least one item, and it goes
            // directly after the web card.
            if (uyari.Count > 0) kartlar.Insert(1, new DashboardKart("SEO / bağlantı uyarısı", $"{uyari.Count}", "web sitesi", "web/sayfalar", "uyari"));
        }

        if (Acik("eticaret", "eticaret.gor"))
        {
            var siparis = new EticaretServisi(Db, O).Siparisler(false, null);
            kartlar.Insert(0, new DashboardKart("E-ticaret", $"{siparis.Count(x => x.Durum is EtSiparisDurumu.Yeni or EtSiparisDurumu.Hazirlaniyor)} sipariş kargolanacak", $"{siparis.Count(x => x.Durum == EtSiparisDurumu.Kargoda)} kargoda", "eticaret/siparisler"));
            // Counts only orders still in Yeni state whose date is earlier than one day before
            // Bugun.
            var eskiler = siparis.Count(x => x.Durum == EtSiparisDurumu.Yeni && x.Tarih < Bugun.AddDays(-1));
            if (eskiler > 0) kartlar.Insert(1, new DashboardKart("Bekleyen sipariş", eskiler.ToString(), "1 günü geçti", "eticaret/siparisler", "uyari"));
        }

        if (Acik("etkinlik", "etkinlik.gor"))
        {
            var e = new EtkinlikServisi(Db, O);
            var liste = e.Liste(false);
            var gecikenOdeme = e.GecikenOdemeler();
            // Firm events starting before Simdi plus 30 days are counted. There is no lower bound,
            // so earlier starts also count.
            kartlar.Insert(0, new DashboardKart("Etkinlik", $"{liste.Count(x => x.Durum == EtkinlikDurumu.Kesin && x.Baslangic < Simdi.AddDays(30))} etkinlik 30 gün içinde", $"{liste.Count(x => x.Durum == EtkinlikDurumu.Teklif)} teklif bekliyor", "etkinlik/liste"));
            // Item2 of each overdue payment entry is the amount summed for the card.
            if (gecikenOdeme.Count > 0) kartlar.Insert(1, new DashboardKart("Geciken etkinlik ödemesi", Para.Yaz(gecikenOdeme.Sum(x => x.Item2)), $"{gecikenOdeme.Count} etkinlik", "etkinlik/liste", "uyari"));
        }

        if (Acik("model", "model.gor"))
        {
            var liste = new ModelUretimServisi(Db, O).Emirler(false);
            kartlar.Insert(0, new DashboardKart("İmalat emri", $"{liste.Count(x => x.Durum == ModelEmirDurumu.Uretimde)} üretimde", $"{liste.Count(x => x.Durum == ModelEmirDurumu.Planlandi)} planlı", "model/emirler"));
            // Orders with a due date before Bugun count as late; orders without one never do.
            var gecikme = liste.Count(x => x.Termin is { } t && t < Bugun);
            if (gecikme > 0) kartlar.Insert(1, new DashboardKart("Termini geçen emir", gecikme.ToString(), "imalat", "model/emirler", "uyari"));
        }

        if (Acik("toptan", "toptan.gor"))
        {
            var t = new ToptanServisi(Db, O);
            var bekleyen = t.Bekleyenler();
            var onay = t.Siparisler(false).Count(x => x.Durum == ToptanSiparisDurumu.Alindi);
            // Any pending shipment waiting more than 7 days turns the card to "uyari".
            kartlar.Insert(0, new DashboardKart("Sevk bekleyen", $"{bekleyen.Count}", "kalan " + Para.Yaz(bekleyen.Sum(x => x.KalanTutar)) + " + KDV", "toptan/siparisler",
                bekleyen.Any(x => x.Gun > 7) ? "uyari" : "normal"));
            if (onay > 0) kartlar.Insert(1, new DashboardKart("Onay bekleyen sipariş", onay.ToString(), "bayi siparişi", "toptan/siparisler"));
        }

        if (Acik("tarim", "tarim.gor"))
        {
            var an = new TarimServisi(Db, O).Ozet();
            kartlar.Insert(0, new DashboardKart("Tarla", $"{Miktar.Yaz(an.AktifDekar)} / {Miktar.Yaz(an.ToplamDekar)} dekar ekili",
                $"{an.Acik} açık ekim", "tarim/ekimler"));
            // The warning card is shown only when some plots are still in the spray waiting
            // period.
            if (an.Bekleme > 0) kartlar.Insert(1, new DashboardKart("İlaç beklemesinde", an.Bekleme.ToString(), "bekleme bitmeden hasat yok", "tarim/ekimler", "uyari"));
        }

        if (Acik("hayvan", "hayvan.gor"))
        {
            var h = new HayvanServisi(Db, O);
            var ozet = h.Ozet();
            // Expected births are counted when 15 or fewer days remain.
            var dogum = h.BeklenenDogumlar().Count(x => x.KalanGun <= 15);
            kartlar.Insert(0, new DashboardKart("Sürü", $"{ozet.Toplam} baş", $"{ozet.Sagmal} sağmal · {ozet.Gebe} gebe · son 7 gün {Miktar.Yaz(ozet.Son7GunSut)} lt süt", "hayvan/suru"));
            if (dogum > 0) kartlar.Insert(1, new DashboardKart("Yaklaşan doğum", dogum.ToString(), "15 gün içinde (yaklaşık)", "hayvan/suru"));
            // This also inserts at slot 1, so when both exist the withdrawal card lands ahead of
            // the upcoming-birth card.
            if (ozet.ArinmadaOlan > 0) kartlar.Insert(1, new DashboardKart("İlaç arınmasında", ozet.ArinmadaOlan.ToString(), "satış / kesim yok, süt teslime katılmaz", "hayvan/suru", "uyari"));
        }

        if (Acik("emlak", "emlak.gor"))
        {
            var fr = new EmlakServisi(Db, O).Ozet();
            kartlar.Insert(0, new DashboardKart("Portföy", $"{fr.AktifSatilik} satılık · {fr.AktifKiralik} kiralık",
                $"{fr.AcikTalep} açık talep · bu ay {fr.BuAyGosterim} gösterim", "emlak/portfoy"));
            if (fr.YetkisiBitecek > 0) kartlar.Insert(1, new DashboardKart("Yetki sözleşmesi bitiyor", fr.YetkisiBitecek.ToString(), "15 gün içinde", "emlak/portfoy", "uyari"));
        }

        if (Acik("lojistik", "sefer.gor"))
        {
            // Gunluk returns three lists: today's planned trips, trips on the road, and trips late
            // to depart.
            var (bugun, yolda, riskli) = new LojistikServisi(Db, O).Gunluk();
            kartlar.Insert(0, new DashboardKart("Bugün sefer", $"{bugun.Count} planlı · {yolda.Count} yolda",
                bugun.Count(x => x.Tip == SeferTipi.Transfer) is var tr && tr > 0 ? $"{tr} transfer" : "", "sefer/liste"));
            if (riskli.Count > 0) kartlar.Insert(1, new DashboardKart("Yola çıkmamış sefer", riskli.Count.ToString(), "planlanan saatten 2 saat geçti", "sefer/liste", "uyari"));
        }

        if (Acik("kiralama", "kira.gor"))
        {
            var k = new KiralamaServisi(Db, O);
            // Bugunku returns three lists: today's check-outs, today's returns and late returns.
            var (cikan, donen, geciken) = k.Bugunku();
            var bir = k.Birimler(false);
            kartlar.Insert(0, new DashboardKart("Bugün kiralama", $"{cikan.Count} çıkış · {donen.Count} dönüş",
                $"{bir.Count(x => x.Durum == KiralikDurumu.Musait)} müsait · {bir.Count(x => x.Durum == KiralikDurumu.Kirada)} kirada", "kira/sozlesmeler"));
            if (geciken.Count > 0) kartlar.Insert(1, new DashboardKart("Geciken dönüş", geciken.Count.ToString(), "kira", "kira/sozlesmeler", "uyari"));
        }

        if (Acik("servis", "servis.gor"))
        {
            var s = new TeknikServisServisi(Db, O);
            var acik = s.Liste(true, null);
            var geciken = s.Gecikenler();
            // The card is marked "uyari" when Gecikenler is non-empty, not when some states have
            // waiting records.
            kartlar.Insert(0, new DashboardKart("Açık servis", $"{acik.Count}", $"{acik.Count(x => x.Kayit.Durum == ServisDurumu.Hazir)} teslime hazır · {acik.Count(x => x.Kayit.Durum == ServisDurumu.OnayBekliyor)} onay bekliyor · {acik.Count(x => x.Kayit.Durum == ServisDurumu.ParcaBekliyor)} parça bekliyor", "servis/kayitlar", geciken.Count > 0 ? "uyari" : "normal"));
            if (geciken.Count > 0)
                listeler.Add(new DashboardListe("Söz verilen tarihi geçen servisler", geciken.Take(10)
                    .Select(x => $"{x.Kayit.No} · {x.Musteri} · {x.Nesne} · söz {Tarih.Yaz(x.Kayit.SozVerilen)}").ToList(), "servis/kayitlar"));
        }

        if (Acik("tur", "tur.gor"))
        {
            var ih = new TurServisi(Db, O).Ozetler(false);
            // Tours starting from Bugun to 14 days ahead, both ends inclusive, count as upcoming.
            var yaklasan = ih.Where(x => x.Tur.Baslangic >= Bugun && x.Tur.Baslangic <= Bugun.AddDays(14)).ToList();
            kartlar.Add(new DashboardKart("Yaklaşan turlar", $"{yaklasan.Count}", $"{yaklasan.Sum(x => x.Kesin)} kesin yolcu · {yaklasan.Sum(x => x.EvrakEksik)} evrak eksik", "tur/turlar", yaklasan.Any(x => x.EvrakEksik > 0) ? "uyari" : "normal"));
            // The outstanding amount covers every tour summary, not only the upcoming ones.
            kartlar.Add(new DashboardKart("Tur tahsilatı bekleyen", Para.Yaz(ih.Sum(x => x.Satis - x.Tahsil)), "kesin rezervasyonlarda kalan", "tur/turlar"));
        }

        if (Acik("perakende", "pos.gor"))
        {
            var gs = new PerakendeServisi(Db, O).GunSonu(Bugun);
            kartlar.Insert(0, new DashboardKart("Bugün kasa", Para.Yaz(gs.Ciro), $"{gs.Satis} satış · {gs.Iade} iade", "pos/kasa"));
        }

        // ---- ihale / hakediş ----
        if (Acik("ihale", "ihale.gor"))
        {
            // Hazırlık ve teklif aşamasındaki ihaleler sayılır.
            var hazirlik = Db.Ihaleler.AsNoTracking()
                .Where(x => x.Durum == IhaleDurumu.Hazirlik || x.Durum == IhaleDurumu.TeklifHazir)
                .Select(x => new { x.No, x.Ad, x.IhaleTarihi }).ToList();
            // Tenders in preparation with a date from Bugun to 14 days ahead are kept, sorted
            // soonest first. Tenders without a date are never included.
            var yakin = hazirlik.Where(x => x.IhaleTarihi is { } t && t >= Bugun && t <= Bugun.AddDays(14))
                .OrderBy(x => x.IhaleTarihi).ToList();
            kartlar.Add(new DashboardKart("Hazırlıktaki ihaleler", $"{hazirlik.Count}",
                yakin.Count > 0 ? $"{yakin.Count} tanesi 14 gün içinde" : "teklif hazırlanıyor",
                "ihale/liste", yakin.Count > 0 ? "uyari" : "normal"));
            // Draft progress payments are counted straight from the database, independent of the
            // tender list above.
            int taslakH = Db.Hakedisler.AsNoTracking().Count(x => x.Durum == HakedisDurumu.Taslak);
            kartlar.Add(new DashboardKart("Taslak hakediş", $"{taslakH}", "onay bekliyor",
                "ihale/hakedis", taslakH > 0 ? "uyari" : "normal"));
            if (yakin.Count > 0)
                listeler.Add(new DashboardListe("Yaklaşan ihaleler", yakin.Take(8)
                    .Select(x => $"{x.No} · {x.Ad} · {Tarih.Yaz(x.IhaleTarihi)}").ToList(), "ihale/liste"));
        }

        // ---- bildirimler ----
        var bildirim = Db.Bildirimler.AsNoTracking().Where(x => !x.Okundu).OrderByDescending(x => x.Id).Take(6).ToList();
        // The six newest unread notifications, by descending Id, go at the top of the lists, above
        // every module list.
        if (bildirim.Count > 0)
            listeler.Insert(0, new DashboardListe("Bildirimler", bildirim.Select(x => x.Baslik + ": " + x.Metin).ToList(), "bildirimler"));

        // An empty string means no license warning; the message appears only when the license is
        // not writable.
        string lisansUyari = O.Lisans.Yazilabilir ? "" : O.Lisans.Mesaj;
        return new DashboardVeri(kartlar, listeler, lisansUyari);
    }

    /// <summary>Haftalık gelir serisi: son <paramref name="hafta"/> haftanın gelir belgelerinin KDV hariç
    /// toplamı, eskiden yeniye. Pano grafiği için. Her hafta Pazartesi başlar;
    /// gelir belgesi yoksa toplam 0 olan bir hafta döner — grafiğin boşlukları eksilmesin diye.
    /// Yetkisizse (muhasebe kapalı ya da gor yok) boş liste döner; ne gelir ne gider sızar.</summary>
    public List<(DateOnly Hafta, long Gelir)> HaftalikGelir(int hafta = 12)
    {
        // With fewer than one week, Enumerable.Range would get a non-positive count. With no
        // accounting access, an empty list is returned instead.
        if (!Acik("muhasebe", "muhasebe.gor") || hafta < 1) return new();

        // Monday of the current week, by the same arithmetic as the time card. bas then goes back
        // hafta−1 more weeks; for hafta = 12 that is 77 days before this Monday.
        var bu = Bugun.AddDays(-(((int)Bugun.DayOfWeek + 6) % 7));
        var bas = bu.AddDays(-7 * (hafta - 1));
        var belgeler = Db.Belgeler.AsNoTracking()
            .Where(b => b.Durum == BelgeDurumu.Kesin && b.Tarih >= bas && b.Tarih <= Bugun)
            .Select(b => new { b.Tur, b.Tarih, b.MatrahKurus })
            .ToList();

        // Every week is pre-filled with zero income, so the series always has exactly hafta
        // entries, oldest first.
        var sonuc = Enumerable.Range(0, hafta).Select(i => (Hafta: bas.AddDays(7 * i), Gelir: 0L)).ToList();
        foreach (var b in belgeler.Where(x => MuhasebeServisi.Giris(x.Tur)))
        {
            // Index is the whole number of weeks since bas. A document dated bas plus 10 days
            // gives 10/7 = 1, the second week. The range check keeps any index outside 0..hafta−1
            // out of the list.
            int ind = (b.Tarih.DayNumber - bas.DayNumber) / 7;
            if (ind >= 0 && ind < hafta)
                sonuc[ind] = (sonuc[ind].Hafta, sonuc[ind].Gelir + b.MatrahKurus);
        }
        return sonuc;
    }
}
