/*
 * Runs the course side of the business: groups with a weekly lesson calendar, enrollments that
 * split a fee into monthly installments, collection of those installments, and attendance with
 * absence tracking. Writing methods call Yaz() and reading methods call Gor() before touching the
 * database. Enrollment and installment collection run inside Db.Islem, so that records,
 * installments and ledger entries are written together. An installment counts as paid only through
 * its HareketId, which TaksitTahsil sets and which GrupOzetleri, Ayril and Vadeler read. Vadeler
 * and YoklamaYaz raise notifications through Bildir, using keys built from the installment or
 * enrollment id.
 */
using System.Globalization;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Kurs / eğitim merkezi: grup ve ders takvimi, yoklama ve devamsızlık, kayıt → ücret
/// taksitleri (yetki varsa ön muhasebe satış belgesiyle), vade / gecikme takibi.
/// Kayıt, taksitleri ve belgeyi tek transaction içinde oluşturur; taksit tahsilatı
/// ön muhasebe Hareket'i olarak yazılır.
/// </summary>
public sealed class KursServisi : ServisTemeli
{
    private static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");

    public KursServisi(FirmaDb db, Oturum o) : base(db, o) { }
    /// <summary>
    /// Permission guards for the "egitim" module: Gor for reading, Yaz for writing. Public methods
    /// call one of them before any query.
    /// </summary>
    private void Gor() => O.Gor("egitim", "kurs.gor");
    private void Yaz() => O.Yaz("egitim", "kurs.yaz");

    /// <summary>
    /// Any state other than Aktif or Tamamladi falls through to "Ayrıldı", and in YoklamaAd any
    /// state other than Var, Yok or Izinli falls through to "Geç".
    /// </summary>
    public static string DurumAd(KursKayitDurumu d) => d switch { KursKayitDurumu.Aktif => "Aktif", KursKayitDurumu.Tamamladi => "Tamamladı", _ => "Ayrıldı" };
    public static string YoklamaAd(YoklamaDurumu d) => d switch { YoklamaDurumu.Var => "Var", YoklamaDurumu.Yok => "Yok", YoklamaDurumu.Izinli => "İzinli", _ => "Geç" };
    /// <summary>
    /// DayOfWeek counts Sunday as 0, so Sunday gives (0+6)%7+1 = 7 and Monday gives (1+6)%7+1 = 1,
    /// which matches the digits stored in KursGrup.Gunler.
    /// </summary>
    private static int GunNo(DateOnly g) => ((int)g.DayOfWeek + 6) % 7 + 1; // Pzt=1 … Paz=7

    // ============================= Gruplar ve ders takvimi =============================

    public KursGrup GrupKaydet(KursGrup g)
    {
        // Creates the group when g.Id is 0 and otherwise updates the tracked entity field by
        // field. Validation runs first, so a rejected input changes nothing.
        Yaz();
        if (string.IsNullOrWhiteSpace(g.Ad)) throw Hata("Grup / sınıf adını yazın.");
        if (g.Bitis < g.Baslangic) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // Compares DayNumber values, so a group running 1 January to 31 December of the next year
        // (729 days) passes and one more day still passes, while a longer span fails.
        if ((g.Bitis.DayNumber - g.Baslangic.DayNumber) > 730) throw Hata("Bir grup en çok 2 yıl sürebilir.");
        if (g.Kapasite < 1 || g.Kapasite > 1000 || g.DersSureDk is < 10 or > 600
            || g.TaksitSayisi is < 1 or > 36 || g.UcretKurus < 0 || g.KdvOran is < 0 or > 100
            || g.DevamsizlikSiniri < 0) throw Hata("Kapasite / süre / taksit / ücret geçersiz.");
        // Gunler arrives as a comma-separated list of weekday digits. Empty pieces are dropped and
        // spaces trimmed, so " 1, ,3" gives ["1","3"].
        var gunler = g.Gunler.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (gunler.Length == 0 || gunler.Any(x => x is not ("1" or "2" or "3" or "4" or "5" or "6" or "7")))
            throw Hata("Ders günlerini seçin.");
        if (g.PersonelId is not null) Bul<Personel>(g.PersonelId, "Eğitmen");
        // A new group gets a fresh code from SiradakiNo("KG"), and an existing one is loaded, so
        // the fields below are written onto the tracked entity.
        var sinir = g.Id == 0
            ? Db.KursGruplari.Add(new KursGrup { Kod = Db.SiradakiNo("KG") }).Entity
            : Bul<KursGrup>(g.Id, "Grup");
        // This applies only on update: capacity may not fall below the number of active
        // enrollments. A new group has none, so the check is skipped.
        if (g.Id != 0 && g.Kapasite < Db.KursKayitlari.Count(x => x.GrupId == sinir.Id && x.Durum == KursKayitDurumu.Aktif))
            throw Hata("Kapasite kayıtlı öğrenci sayısından az olamaz.");
        sinir.Ad = Temiz(g.Ad, 120); sinir.Brans = Temiz(g.Brans, 60); sinir.Egitmen = Temiz(g.Egitmen, 120);
        sinir.PersonelId = g.PersonelId; sinir.Derslik = Temiz(g.Derslik, 60);
        sinir.Baslangic = g.Baslangic; sinir.Bitis = g.Bitis;
        // Stored without duplicates and in order, so "3,1,3" is saved as "1,3". DersleriOlustur
        // relies on this clean form when it parses each piece.
        sinir.Gunler = string.Join(",", gunler.Distinct().OrderBy(x => x));
        sinir.DersSaati = g.DersSaati; sinir.DersSureDk = g.DersSureDk;
        sinir.Kapasite = g.Kapasite; sinir.UcretKurus = g.UcretKurus; sinir.KdvOran = g.KdvOran;
        sinir.TaksitSayisi = g.TaksitSayisi; sinir.DevamsizlikSiniri = g.DevamsizlikSiniri; sinir.Aktif = g.Aktif;
        Db.SaveChanges();
        return sinir;
    }

    /// <summary>Grubun takvimindeki ders günlerini (var olanlara dokunmadan) üretir. Mevcut
    /// dersi silmez — gelecekteki plan bu yolla genişletilir.</summary>
    public int DersleriOlustur(int grupId)
    {
        Yaz();
        var grup = Bul<KursGrup>(grupId, "Grup");
        // int.Parse succeeds only because GrupKaydet stores nothing but the digits 1–7.
        var gunler = grup.Gunler.Split(',').Select(int.Parse).ToHashSet();
        // Dates that already hold a lesson, including cancelled ones, are skipped. Running this
        // again adds only dates that are still missing.
        var dolu = Db.KursDersleri.Where(x => x.GrupId == grup.Id).Select(x => x.Tarih).ToHashSet();
        int ekti = 0;
        // Walks every calendar day from start to end inclusive. For Gunler "1,3", a two-week group
        // gets four lessons, on each Monday and Wednesday, all at the group's DersSaati.
        for (var t = grup.Baslangic; t <= grup.Bitis; t = t.AddDays(1))
            if (gunler.Contains(GunNo(t)) && !dolu.Contains(t))
            { Db.KursDersleri.Add(new KursDers { GrupId = grup.Id, Tarih = t, Saat = grup.DersSaati }); ekti++; }
        Db.SaveChanges();
        return ekti;
    }

    /// <summary>Takvim dışı tek seferlik ders (sınav, tanıtım vb.).</summary>
    public KursDers DersEkle(int grupId, DateOnly tarih, TimeOnly saat, string konu)
    {
        Yaz();
        var grup = Bul<KursGrup>(grupId, "Grup");
        // A duplicate means the same date and the same time. An extra lesson on a day the calendar
        // already uses is allowed at a different hour.
        if (Db.KursDersleri.Any(x => x.GrupId == grup.Id && x.Tarih == tarih && x.Saat == saat))
            throw Hata("Bu gün ve saatte zaten ders var.");
        var d = Db.KursDersleri.Add(new KursDers { GrupId = grup.Id, Tarih = tarih, Saat = saat, Konu = Temiz(konu, 200) }).Entity;
        Db.SaveChanges();
        return d;
    }

    /// <summary>
    /// Passing iptal = false restores a cancelled lesson. Only cancelling is blocked once
    /// attendance has been taken, so recorded attendance never ends up on a cancelled lesson.
    /// </summary>
    public void DersIptal(int dersId, bool iptal = true)
    {
        Yaz();
        var d = Bul<KursDers>(dersId, "Ders");
        if (iptal && d.YoklamaAlindi) throw Hata("Yoklaması alınmış ders iptal edilemez.");
        d.Iptal = iptal;
        Db.SaveChanges();
    }

    public List<KursGrup> Gruplar(bool hepsi = false)
    {
        Gor();
        // Without hepsi, only groups with Aktif set are listed. Tamamla clears that flag, so
        // finished groups drop out of the default list.
        return Db.KursGruplari.AsNoTracking().Where(x => hepsi || x.Aktif).OrderByDescending(x => x.Baslangic).ToList();
    }

    public List<KursDers> Dersler(int grupId) { Gor(); return Db.KursDersleri.AsNoTracking().Where(x => x.GrupId == grupId).OrderBy(x => x.Tarih).ThenBy(x => x.Saat).ToList(); }

    /// <summary>Liste satırı özeti. N+1 yok: kayıt, ders ve taksitler birer sorguyla
    /// belleğe alınıp gruplanır.</summary>
    public List<KursGrupOzet> GrupOzetleri(bool hepsi = false)
    {
        // Gruplar performs the Gor check. The queries below fetch enrollments, installments and
        // non-cancelled lessons in bulk for all listed groups, and the per-group figures are then
        // counted in memory.
        var gruplar = Gruplar(hepsi);
        var ids = gruplar.Select(x => x.Id).ToList();
        var kayitlar = Db.KursKayitlari.AsNoTracking().Where(x => ids.Contains(x.GrupId)).ToList();
        var kid = kayitlar.Select(x => x.Id).ToList();
        var taksitler = Db.KursTaksitleri.AsNoTracking().Where(x => kid.Contains(x.KayitId)).ToList();
        var dersler = Db.KursDersleri.AsNoTracking().Where(x => ids.Contains(x.GrupId) && !x.Iptal).ToList();
        return gruplar.Select(x =>
        {
            // Tahakkuk and Tahsil cover the installments of every enrollment in the group,
            // including ones that left or finished, while Kayitli counts only active enrollments.
            var kk = kayitlar.Where(y => y.GrupId == x.Id).Select(y => y.Id).ToHashSet();
            var tk = taksitler.Where(y => kk.Contains(y.KayitId)).ToList();
            return new KursGrupOzet(x,
                Kayitli: kayitlar.Count(y => y.GrupId == x.Id && y.Durum == KursKayitDurumu.Aktif),
                Ders: dersler.Count(y => y.GrupId == x.Id),
                YapilanDers: dersler.Count(y => y.GrupId == x.Id && y.YoklamaAlindi),
                Tahakkuk: tk.Sum(y => y.TutarKurus),
                Tahsil: tk.Where(y => y.HareketId != null).Sum(y => y.TutarKurus));
        }).ToList();
    }

    // ============================= Kayıt ve taksitler =============================

    /// <summary>Gruba kayıt: kapasite / mükerrer öğrenci kontrolü, indirim, taksit planı ve
    /// (ön muhasebe yetkisi varsa) satış belgesi. Ödeyen cari (veli olabilir) seçilmiş olmalı.</summary>
    public KursKayit Kaydol(int grupId, int cariId, string ogrenciAd, string telefon,
        DateOnly ilkVade, long indirimKurus = 0, int? taksitSayisi = null, string not = "")
    {
        Yaz();
        var grup = Bul<KursGrup>(grupId, "Grup");
        var cari = Bul<Cari>(cariId, "Ödeyen cari");
        ogrenciAd = Temiz(ogrenciAd, 120);
        // When the student name is left blank, the paying account's name is used, for example when
        // an adult enrolls themselves.
        if (ogrenciAd.Length == 0) ogrenciAd = cari.Ad;
        if (!grup.Aktif) throw Hata("Grup kayda kapalı.");
        if (Bugun > grup.Bitis) throw Hata("Grup bitmiş.");
        // Capacity counts only active enrollments, so students who left or finished free up
        // places.
        if (Db.KursKayitlari.Count(x => x.GrupId == grup.Id && x.Durum == KursKayitDurumu.Aktif) >= grup.Kapasite)
            throw Hata($"Grup dolu ({grup.Kapasite}).");
        // A duplicate is the same paying account and the same student name, compared
        // case-insensitively in Turkish culture and only among active enrollments in this group.
        // The comparison runs in memory after the account filter.
        var kucuk = ogrenciAd.ToLower(TR);
        if (Db.KursKayitlari.Where(x => x.GrupId == grup.Id && x.Durum == KursKayitDurumu.Aktif && x.CariId == cari.Id)
            .AsEnumerable().Any(x => x.OgrenciAd.ToLower(TR) == kucuk))
            throw Hata($"{ogrenciAd} bu gruba zaten kayıtlı.");
        // A discount may equal the full fee, which gives a zero amount. No sales document is then
        // issued, and every installment is zero.
        if (indirimKurus < 0 || indirimKurus > grup.UcretKurus) throw Hata("İndirim ücretten büyük olamaz.");
        var ts = taksitSayisi ?? grup.TaksitSayisi;
        if (ts is < 1 or > 36) throw Hata("Taksit sayısı 1–36 olmalı.");
        // The first due date may lie up to 31 days in the past, so late enrollments can start from
        // an earlier month.
        if (ilkVade < Bugun.AddDays(-31)) throw Hata("İlk vade bir aydan eski olamaz.");

        return Db.Islem(() =>
        {
            long tutar = grup.UcretKurus - indirimKurus;
            var kayit = Db.KursKayitlari.Add(new KursKayit
            { No = Db.SiradakiNo("KK"), GrupId = grup.Id, CariId = cari.Id, OgrenciAd = ogrenciAd,
              OgrenciTelefon = Temiz(telefon, 30), KayitTarihi = Bugun, UcretKurus = tutar,
              IndirimKurus = indirimKurus, Not = Temiz(not, 500) }).Entity;
            // Saved here so that kayit.Id exists before the installments that reference it are
            // added.
            Db.SaveChanges();
            // taksitler: kuruşa göre eşit böl, artan son taksite
            var pay = tutar / ts;
            for (int i = 0; i < ts; i++)
                Db.KursTaksitleri.Add(new KursTaksit
                { KayitId = kayit.Id, Sira = i + 1, Vade = ilkVade.AddMonths(i),
                  TutarKurus = i == ts - 1 ? tutar - pay * (ts - 1) : pay });

            // Ön muhasebe satış belgesi (KDV dahil, tek kalem); yetki yoksa belge kesilmez.
            if (tutar > 0 && O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
            {
                // One line, VAT-inclusive, for the net fee. The document's due date is the last
                // installment's due date. Without accounting rights the enrollment is saved with a
                // null BelgeId.
                var muh = new MuhasebeServisi(Db, O);
                var belge = muh.BelgeKaydet(new Belge
                {
                    Tur = BelgeTuru.Satis, CariId = cari.Id, Tarih = Bugun, Vade = ilkVade.AddMonths(ts - 1),
                    KdvDahil = true, Aciklama = $"{kayit.No} {grup.Ad} · {ogrenciAd}",
                    Kalemler = [new BelgeKalem
                    {
                        Aciklama = $"{grup.Ad} kurs ücreti ({ogrenciAd})", Miktar = 1, Birim = "kişi",
                        BirimFiyatKurus = tutar, KdvOran = grup.KdvOran
                    }]
                }, false);
                // Stored so that later collections and Ayril can link back to this sales document.
                kayit.BelgeId = belge.Id;
            }
            Db.SaveChanges();
            // The audit entry is written after the final SaveChanges, carrying the number,
            // student, group and installment count.
            Db.Kaydet("kurs.kayit", "KursKayit", kayit.No, $"{ogrenciAd} · {grup.Ad} · {ts} taksit");
            return kayit;
        });
    }

    /// <summary>Taksit tahsilatı: Hareket(Tahsilat) yazılır, taksit ödendi işaretlenir.</summary>
    public Hareket TaksitTahsil(int taksitId, int hesapId, DateOnly? tarih = null,
        string yontem = "Nakit")
    {
        // Tahsilat hareketi için kurs izninin yanında ön muhasebe yazma yetkisi de gerekir.
        O.Yaz("egitim", "kurs.tahsilat");
        // The accounting check runs before the transaction starts, so a user without accounting
        // write rights is stopped before anything is loaded.
        if (!O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz"))
            throw Hata("Tahsilat için ön muhasebe yetkisi gerekir.");
        return Db.Islem(() =>
        {
            var taksit = Bul<KursTaksit>(taksitId, "Taksit");
            // A non-null HareketId is the only marker of a paid installment, and it blocks
            // collecting the same installment twice.
            if (taksit.HareketId is not null) throw Hata("Bu taksit zaten tahsil edildi.");
            var kayit = Bul<KursKayit>(taksit.KayitId, "Kayıt");
            var muh = new MuhasebeServisi(Db, O);
            var h = muh.HareketKaydet(new Hareket
            {
                Tur = HareketTuru.Tahsilat, Tarih = tarih ?? Bugun, HesapId = hesapId,
                CariId = kayit.CariId, BelgeId = kayit.BelgeId,
                TutarKurus = taksit.TutarKurus, Yontem = Temiz(yontem, 30),
                Aciklama = $"{kayit.No} {taksit.Sira}. taksit · {kayit.OgrenciAd}"
            });
            // Linking the movement and copying its date marks the installment paid. GrupOzetleri
            // and Vadeler read this field.
            taksit.HareketId = h.Id;
            taksit.OdemeTarihi = h.Tarih;
            Db.SaveChanges();
            return h;
        });
    }

    /// <summary>Ayrılış: kayıt Ayrıldı; istenirse ödenmemiş taksitler silinir. Satış belgesi
    /// varsa silinen tutar için iade / iptal belgesi ayrıca düzenlenmelidir.</summary>
    public string Ayril(int kayitId, DateOnly tarih, string neden, bool odenmemisTaksitleriSil)
    {
        Yaz();
        var k = Bul<KursKayit>(kayitId, "Kayıt");
        // Only active enrollments can leave. A finished or already departed enrollment is
        // rejected.
        if (k.Durum != KursKayitDurumu.Aktif) throw Hata("Kayıt aktif değil.");
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("Ayrılış nedenini yazın.");
        k.Durum = KursKayitDurumu.Ayrildi; k.AyrilisTarihi = tarih; k.AyrilisNedeni = neden;
        long silinen = 0;
        if (odenmemisTaksitleriSil)
        {
            // Only unpaid installments are removed. Paid ones stay, together with their movements.
            var odenmemis = Db.KursTaksitleri.Where(x => x.KayitId == k.Id && x.HareketId == null).ToList();
            silinen = odenmemis.Sum(x => x.TutarKurus);
            Db.KursTaksitleri.RemoveRange(odenmemis);
        }
        // The audit entry is added before SaveChanges, so it is saved together with the state
        // change.
        Db.Kaydet("kurs.ayrilis", "KursKayit", k.No, neden);
        Db.SaveChanges();
        // The warning appears only when something was removed and a sales document exists. The
        // document itself is left unchanged here.
        return silinen > 0 && k.BelgeId != null
            ? $"{Para.Yaz(silinen)} ödenmemiş taksit kaldırıldı. Satış belgesindeki bu tutar için " +
              "iade / iptal belgesi ayrıca düzenlenmeli."
            : "Kayıt kapatıldı.";
    }

    /// <summary>Grup dönemi bitince: kalan aktif kayıtlar Tamamladı.</summary>
    public void Tamamla(int grupId)
    {
        Yaz();
        // Every active enrollment becomes Tamamladi, and enrollments that already left keep
        // Ayrildi.
        foreach (var k in Db.KursKayitlari.Where(x => x.GrupId == grupId && x.Durum == KursKayitDurumu.Aktif))
            k.Durum = KursKayitDurumu.Tamamladi;
        // Closing the group also makes Kaydol reject new enrollments, because Kaydol requires
        // grup.Aktif.
        Bul<KursGrup>(grupId, "Grup").Aktif = false;
        Db.SaveChanges();
    }

    public List<KursKayit> Kayitlar(int? grupId = null, int? cariId = null, bool sadeceAktif = false)
    {
        Gor();
        // Each filter is optional. A null grupId or cariId disables that condition, and the
        // results are sorted by student name.
        return Db.KursKayitlari.AsNoTracking()
            .Where(x => (grupId == null || x.GrupId == grupId) && (cariId == null || x.CariId == cariId)
                        && (!sadeceAktif || x.Durum == KursKayitDurumu.Aktif))
            .OrderBy(x => x.OgrenciAd).ToList();
    }

    public List<KursTaksit> Taksitler(int kayitId)
    {
        Gor();
        return Db.KursTaksitleri.AsNoTracking().Where(x => x.KayitId == kayitId).OrderBy(x => x.Sira).ToList();
    }

    /// <summary>Açık taksitler (tahsil edilmemiş), vadesi bugüne+<paramref name="ileriGun"/>
    /// kadar olanlar; kayıt ve cari bilgisiyle. Geciken = Vade &lt; bugün.</summary>
    public List<TaksitSatir> Vadeler(int ileriGun = 7)
    {
        Gor();
        // With the default of 7 days, this takes every unpaid installment due up to a week from
        // today, including all overdue ones.
        var son = Bugun.AddDays(ileriGun);
        var tp = Db.KursTaksitleri.AsNoTracking()
            .Where(x => x.HareketId == null && x.Vade <= son).OrderBy(x => x.Vade).ToList();
        var kid = tp.Select(x => x.KayitId).Distinct().ToList();
        var kayit = Db.KursKayitlari.AsNoTracking().Where(x => kid.Contains(x.Id)).ToDictionary(x => x.Id);
        // All groups and accounts are loaded as id-to-name maps. A missing entry shows as an empty
        // string.
        var gr = Db.KursGruplari.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var ca = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Installments whose enrollment is not found in the loaded map are skipped.
        var liste = tp.Where(x => kayit.ContainsKey(x.KayitId)).Select(x =>
        {
            var k = kayit[x.KayitId];
            // The delay is today minus the due date, floored at 0: a due date 5 days ago gives 5,
            // and a future date gives 0.
            return new TaksitSatir(x, k.No, k.OgrenciAd, ca.GetValueOrDefault(k.CariId, ""), gr.GetValueOrDefault(k.GrupId, ""),
                Math.Max(0, Bugun.DayNumber - x.Vade.DayNumber));
        }).ToList();
        // gecikenler için Bildirim (dedup) — kurs.taksit:{id}
        if (O.Var("kurs.yaz") && O.Lisans.Yazilabilir)
        {
            // Only overdue rows create a notification, and only when the user may write and the
            // licence allows writing. Each key carries the installment id.
            foreach (var s in liste.Where(x => x.GecikmeGun > 0))
                Bildir($"kurs.taksit:{s.Taksit.Id}", "kurs", "Geciken taksit",
                    $"{s.Ogrenci} ({s.Odeyen}) · {s.Grup} · {s.Taksit.Sira}. taksit {Para.Yaz(s.Taksit.TutarKurus)} · vade {Tarih.Yaz(s.Taksit.Vade)}");
            Db.SaveChanges();
        }
        return liste;
    }

    // ============================= Yoklama ve devamsızlık =============================

    /// <summary>Dersin yoklamasını yazar; yalnız o gün listede olan (o gün ya da önce kayıtlı,
    /// o tarihte ayrılmamış) öğrenciler için.</summary>
    public void YoklamaYaz(int dersId, IReadOnlyDictionary<int, YoklamaDurumu> durumlar)
    {
        Yaz();
        Db.Islem(() =>
        {
            var d = Bul<KursDers>(dersId, "Ders");
            if (d.Iptal) throw Hata("İptal edilen derste yoklama alınmaz.");
            // Attendance can be taken on the lesson day or later, never ahead of time.
            if (d.Tarih > Bugun) throw Hata("Ders günü gelmeden yoklama alınamaz.");
            // The allowed students come from Liste, which depends on each student's enrollment and
            // leaving dates relative to this lesson.
            var ogrenciler = Liste(d).Select(x => x.Id).ToHashSet();
            foreach (var (kid, e) in durumlar)
            {
                if (!ogrenciler.Contains(kid)) throw Hata("Listede olmayan öğrenci için yoklama yazılamaz.");
                // Reuses the existing row for this lesson and student, so writing attendance again
                // overwrites the earlier state instead of adding a duplicate.
                var y = Db.KursYoklamalari.FirstOrDefault(x => x.DersId == d.Id && x.KayitId == kid)
                        ?? Db.KursYoklamalari.Add(new KursYoklama { DersId = d.Id, KayitId = kid }).Entity;
                y.Durum = e; y.Kullanici = O.Kullanici.AdSoyad;
            }
            // Saving before the check is needed because Devam reads attendance from the database
            // and must see the rows just written.
            d.YoklamaAlindi = true;
            Db.SaveChanges();
            // devamsızlık sınırı → Bildirim (dedup) — kurs.devamsiz:{kayıt}:{sınır}
            var g = Bul<KursGrup>(d.GrupId, "Grup");
            // Only Yok counts toward the limit, and Izinli and Geç do not. The key includes the
            // limit, so raising it creates a new key for the same enrollment.
            if (g.DevamsizlikSiniri > 0)
                foreach (var s in Devam(g.Id).Where(x => x.Yok >= g.DevamsizlikSiniri))
                    Bildir($"kurs.devamsiz:{s.KayitId}:{g.DevamsizlikSiniri}", "kurs",
                        "Devamsızlık sınırı",
                        $"{s.Ogrenci} · {g.Ad} · {s.Yok} derse gelmedi (sınır {g.DevamsizlikSiniri})");
            Db.SaveChanges();
        });
    }

    public List<KursKayit> YoklamaListesi(int dersId) { Gor(); return Liste(Bul<KursDers>(dersId, "Ders")); }

    /// <summary>
    /// A student appears if they enrolled on or before the lesson date and either has not left or
    /// left after that date. Someone leaving on the lesson day itself is excluded, and Tamamladi
    /// enrollments stay on the list.
    /// </summary>
    private List<KursKayit> Liste(KursDers d) => Db.KursKayitlari.AsNoTracking()
        .Where(x => x.GrupId == d.GrupId && x.KayitTarihi <= d.Tarih && (x.Durum != KursKayitDurumu.Ayrildi || x.AyrilisTarihi > d.Tarih))
        .OrderBy(x => x.OgrenciAd).ToList();

    public Dictionary<int, YoklamaDurumu> Yoklama(int dersId)
    {
        Gor();
        // Keyed by enrollment id. Students with no attendance row are simply absent from the
        // result.
        return Db.KursYoklamalari.AsNoTracking().Where(x => x.DersId == dersId).ToDictionary(x => x.KayitId, x => x.Durum);
    }

    /// <summary>Grup devam matrisi: öğrenci × ders. Yalnız yoklaması alınmış,
    /// iptal edilmemiş dersler sayılır (planlanan ama yapılmamış ders devamsızlık değildir).</summary>
    public List<DevamSatir> Devam(int grupId)
    {
        Gor();
        // Only lessons with attendance taken and not cancelled count, so planned future lessons do
        // not add to absence.
        var dersler = Db.KursDersleri.AsNoTracking()
            .Where(x => x.GrupId == grupId && x.YoklamaAlindi && !x.Iptal).Select(x => x.Id).ToList();
        var yoklama = Db.KursYoklamalari.AsNoTracking().Where(x => dersler.Contains(x.DersId)).ToList();
        // Every enrollment of the group is listed, whatever its state, so students who left still
        // show their past attendance.
        return Db.KursKayitlari.AsNoTracking().Where(x => x.GrupId == grupId)
            .OrderBy(x => x.OgrenciAd).ToList().Select(k =>
            {
                var li = yoklama.Where(x => x.KayitId == k.Id).ToList();
                int say(YoklamaDurumu d) => li.Count(x => x.Durum == d);
                // Geç counts as present. 7 Var, 1 Geç and 2 Yok out of 10 rows give 8 × 100 / 10 =
                // 80.0, and a student with no rows gets 0.
                int gelen = say(YoklamaDurumu.Var) + say(YoklamaDurumu.Gec);
                return new DevamSatir(k.Id, k.OgrenciAd, li.Count, say(YoklamaDurumu.Var), say(YoklamaDurumu.Yok),
                    say(YoklamaDurumu.Izinli), say(YoklamaDurumu.Gec),
                    li.Count == 0 ? 0 : Math.Round((decimal)gelen * 100 / li.Count, 1));
            }).ToList();
    }

    public RaporTablo DevamRaporu(int grupId)
    {
        // The Gor check happens inside Devam. Loading the group first makes an unknown id fail
        // before the table is built.
        var g = Bul<KursGrup>(grupId, "Grup");
        var t = new RaporTablo
        {
            Baslik = "Devam durumu — " + g.Kod + " " + g.Ad,
            Sutunlar =
            [
                new("Öğrenci", SutunTuru.Metin, 2), new("Ders", SutunTuru.Sayi), new("Var", SutunTuru.Sayi),
                new("Yok", SutunTuru.Sayi), new("İzinli", SutunTuru.Sayi), new("Geç", SutunTuru.Sayi),
                new("Devam %", SutunTuru.Yuzde)
            ]
        };
        // Each row's values follow the column order declared above, one to one.
        foreach (var s in Devam(grupId))
            t.Satirlar.Add([s.Ogrenci, s.Ders, s.Var, s.Yok, s.Izinli, s.Gec, s.DevamYuzde]);
        return t;
    }
}
