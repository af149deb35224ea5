/*
 * Manages a booking system: a catalog of services, bookable resources with working days, hours and
 * capacity, customer vehicles, and appointments from booking to closing. Kaydet turns the chosen
 * service Ids into an end time and a price, runs the overlap check in Denetle inside a Db.Islem
 * call, and then rewrites the appointment's service lines. Tamamla closes an appointment either by
 * drawing sessions from a membership or by building a sales document through MuhasebeServisi,
 * optionally with a payment record. Tekrarla, HemenIslem and BosSaatler all reuse Kaydet or
 * Denetle, so the booking rules live in one place. The remaining methods are read-only lists and
 * reports built from the appointment and line tables.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;

using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Randevu: hizmet ve kaynak (personel, oda, koltuk, hat) tanımı, randevu kaydı ve kapanışı.
/// Randevu süresi seçilen hizmetlerin süresinden gelir. Her kayıt "bu saat çakışır mı" sorusuyla
/// sınanır: kaynak kapasitesi aşılamaz, müşteri aynı saatte iki randevuda olamaz.
/// </summary>
public sealed class RandevuServisi : ServisTemeli
{
    /// <summary>
    /// Passes the database context and the session to ServisTemeli, which provides Db, O, Hata,
    /// Bul, Temiz, Simdi and Bugun to the members below.
    /// </summary>
    public RandevuServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Read guard for the "randevu" area. Listing and report methods call it first.
    /// </summary>
    private void Gor() => O.Gor("randevu", "randevu.gor");
    /// <summary>
    /// Write guard for the "randevu" area. Appointment-changing methods call it first, while
    /// catalog edits use the separate "hizmet.yonet" right.
    /// </summary>
    private void Yaz() => O.Yaz("randevu", "randevu.yaz");

    /// <summary>Durumun Türkçesi — ekran ve rapor aynı yazıyı göstersin diye tek yerde.</summary>
    public static string DurumAd(RandevuDurumu d) => d switch
    {
        RandevuDurumu.Planlandi  => "Planlandı",
        RandevuDurumu.Geldi      => "Geldi",
        RandevuDurumu.Tamamlandi => "Tamamlandı",
        RandevuDurumu.Gelmedi    => "Gelmedi",
        _ => "İptal"
    };

    /// <summary>
    /// Hafta günü "1"(Pzt)–"7"(Paz). DayOfWeek Pazar=0 ile başlar; biz Pzt=1 kullanıyoruz ki
    /// "1,2,3,4,5" = hafta içi olsun.
    /// </summary>
    private static bool Gunde(RandevuKaynak k, DateOnly g)
    {
        // Maps DayOfWeek (Sunday=0) to a Monday-first number. Sunday gives (0+6)%7+1 = 7 and
        // Monday gives (1+6)%7+1 = 1.
        var no = ((int)g.DayOfWeek + 6) % 7 + 1;
        // Entries are trimmed and empties dropped, so "1, 2,,3" still matches day 2.
        return k.CalismaGunleri.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                               .Contains(no.ToString());
    }

    public RandevuHizmet HizmetKaydet(RandevuHizmet h)
    {
        // Catalog changes need the "hizmet.yonet" right rather than the general appointment write
        // right.
        O.Yaz("randevu", "hizmet.yonet");
        if (string.IsNullOrWhiteSpace(h.Ad)) throw Hata("Hizmet adını yazın.");
        // The duration range is 5 to 1440 minutes. The same bounds are applied to sureDk in
        // BosSaatler.
        if (h.SureDk is < 5 or > 24 * 60) throw Hata("Süre 5 dakika – 24 saat olmalı.");
        if (h.FiyatKurus < 0 || h.KdvOran is < 0 or > 100) throw Hata("Fiyat / KDV geçersiz.");
        // An Id of 0 creates a new row. Any other Id loads the existing row and overwrites every
        // field with the incoming values.
        var r = h.Id == 0 ? Db.RandevuHizmetleri.Add(new()).Entity : Bul<RandevuHizmet>(h.Id, "Hizmet");
        r.Ad = Temiz(h.Ad, 120); r.Kategori = Temiz(h.Kategori, 60); r.SureDk = h.SureDk;
        r.FiyatKurus = h.FiyatKurus; r.KdvOran = h.KdvOran; r.Aktif = h.Aktif;
        Db.SaveChanges();
        return r;
    }

    public RandevuKaynak KaynakKaydet(RandevuKaynak k)
    {
        O.Yaz("randevu", "hizmet.yonet");
        if (string.IsNullOrWhiteSpace(k.Ad)) throw Hata("Kaynak adını yazın (personel adı, oda, koltuk, hat …).");
        // End must be strictly after start, so a shift cannot span midnight. Denetle relies on
        // this when it requires start and end on the same day.
        if (k.CalismaBit <= k.CalismaBas) throw Hata("Çalışma bitişi başlangıçtan sonra olmalı.");
        if (k.Kapasite is < 1 or > 500) throw Hata("Kapasite 1–500 olmalı.");
        var gunler = k.CalismaGunleri.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Accepts only the tokens "1" to "7". Any other text, such as "8" or "Mon", rejects the
        // whole list.
        if (gunler.Length == 0 || gunler.Any(x => x is not ("1" or "2" or "3" or "4" or "5" or "6" or "7")))
            throw Hata("Çalışma günleri 1 (Pazartesi) – 7 (Pazar) arası virgüllü olmalı.");
        // Called only to confirm the linked staff record exists. Its result is not used.
        if (k.PersonelId is not null) Bul<Personel>(k.PersonelId, "Personel");
        var r = k.Id == 0 ? Db.RandevuKaynaklari.Add(new()).Entity : Bul<RandevuKaynak>(k.Id, "Kaynak");
        r.Ad = Temiz(k.Ad, 80); r.Tur = Temiz(k.Tur, 30); r.PersonelId = k.PersonelId;
        r.CalismaBas = k.CalismaBas; r.CalismaBit = k.CalismaBit;
        // Removes duplicates and sorts the days before storing them, so input "5,1,1,3" is saved
        // as "1,3,5".
        r.CalismaGunleri = string.Join(",", gunler.Distinct().OrderBy(x => x));
        r.Kapasite = k.Kapasite; r.Aktif = k.Aktif;
        // This check runs after the tracked entity has been filled but before SaveChanges, so a
        // rejected percentage is never written.
        if (k.PrimYuzde is < 0 or > 100 || k.UrunPrimYuzde is < 0 or > 100) throw Hata("Prim yüzdesi 0–100 olmalı.");
        r.PrimYuzde = k.PrimYuzde; r.UrunPrimYuzde = k.UrunPrimYuzde;
        Db.SaveChanges();
        return r;
    }

    public List<RandevuHizmet> Hizmetler(bool hepsi = false)
    {
        Gor();
        // With hepsi false, only active services are returned. Kaydet itself does not filter on
        // Aktif.
        return [.. Db.RandevuHizmetleri.AsNoTracking().Where(x => hepsi || x.Aktif).OrderBy(x => x.Kategori).ThenBy(x => x.Ad)];
    }

    public List<RandevuKaynak> Kaynaklar(bool hepsi = false)
    {
        Gor();
        // BosSaatler uses the default (active only). Performans, PrimRaporu and the reports pass
        // true so they also cover inactive resources.
        return [.. Db.RandevuKaynaklari.AsNoTracking().Where(x => hepsi || x.Aktif).OrderBy(x => x.Ad)];
    }

    /// <summary>
    /// Çakışma denetimi — her randevu kaydetmede ve boş saat aramada: kaynağın çalışma günü ve
    /// saati, kapasitesi ve müşterinin aynı saatteki başka randevusu.
    /// </summary>
    private void Denetle(RandevuKaynak k, DateTime bas, DateTime bit, int? haricId,
                         int? cariId, string telefon)
    {
        // The booking day is taken from the start. Gunde and the hours check below both test
        // against this single day.
        var gun = DateOnly.FromDateTime(bas);
        if (!k.Aktif) throw Hata($"{k.Ad} pasif.");
        if (!Gunde(k, gun)) throw Hata($"{k.Ad} {gun:dddd} günü çalışmıyor.");
        var calismaBas = TimeOnly.FromDateTime(bas);
        var calismaBit = TimeOnly.FromDateTime(bit);
        // Also rejects an appointment whose end falls on the next day, including an end of exactly
        // midnight.
        if (calismaBas < k.CalismaBas || calismaBit > k.CalismaBit || DateOnly.FromDateTime(bit) != gun)
            throw Hata($"{k.Ad} çalışma saati {k.CalismaBas:HH\\:mm}–{k.CalismaBit:HH\\:mm}; randevu bu aralıkta olmalı.");

        // Cancelled and no-show appointments free their slot. They are skipped in both the
        // capacity check and the customer check.
        var iptaller = new[] { RandevuDurumu.Iptal, RandevuDurumu.Gelmedi };
        // Subtracting haricId excludes the appointment being edited from its own overlap list. A
        // new appointment passes null and compares against 0.
        var cakisan = Db.Randevular.AsNoTracking()
            .Where(x => x.KaynakId == k.Id && x.Id != (haricId ?? 0) && !iptaller.Contains(x.Durum)
                        && x.Baslangic < bit && x.Bitis > bas)
            .ToList();
        // Kapasite, aralıktaki olay noktalarında (yeni randevunun ve çakışanların başlangıçlarında) sayılır.
        // Örnek: kapasite 2, 09:00-09:15 ve 09:10-09:25 iki kişi; 09:12-09:27 eklenirse 09:12'de
        // zaten 2 kişi vardır, kapasite dolu sayılır.
        if (cakisan.Select(x => x.Baslangic).Append(bas).Where(t => t >= bas && t < bit).Distinct()
                .Any(t => cakisan.Count(x => x.Baslangic <= t && x.Bitis > t) >= k.Kapasite))
            throw Hata(k.Kapasite == 1
                ? $"{k.Ad} bu saatte dolu (" + string.Join(", ", cakisan.Select(x => $"{x.Baslangic:HH\\:mm}–{x.Bitis:HH\\:mm}")) + ")."
                : $"{k.Ad} bu saatte kapasite dolu ({k.Kapasite}).");

        // Müşteri (kartı ya da telefonu ile) aynı saatte iki ayrı randevuya yazılamaz.
        var tel = new string((telefon ?? "").Where(char.IsDigit).ToArray());
        // With no customer card and fewer than 10 phone digits, there is nothing to identify the
        // customer, so only the resource rules apply. BosSaatler relies on this by passing null
        // and an empty phone.
        if (cariId is null && tel.Length < 10) return;
        // The phone comparison strips non-digits from stored numbers. This cannot run in the
        // database query, so rows overlapping in time are loaded and matched in memory after
        // AsEnumerable. The search covers every resource, not just k.
        var baskaBir = Db.Randevular.AsNoTracking()
            .Where(x => x.Id != (haricId ?? 0) && !iptaller.Contains(x.Durum)
                        && x.Baslangic < bit && x.Bitis > bas)
            .AsEnumerable()
            .FirstOrDefault(x => (cariId is not null && x.CariId == cariId)
                || (tel.Length >= 10 && x.Telefon.Where(char.IsDigit).ToArray().SequenceEqual(tel)));
        if (baskaBir is not null)
            throw Hata($"Müşterinin aynı saatte başka randevusu var ({baskaBir.No} {baskaBir.Baslangic:HH\\:mm}).");
    }

    /// <summary>
    /// Aynı hizmeti / aynı müşteriyi birden çok tarihe kaydet — düzenli kuaför, haftalık
    /// özel ders. Uygun saatler açılır; kurala takılanlar nedeniyle birlikte atlanır. Her
    /// tekrar ayrı bir randevu no'su alır ki tek tek iptal / geldi yapılabilsin.
    /// </summary>
    public (List<Randevu> Açıldı, List<(DateTime Saat, string Neden)> Atlandı) Tekrarla(Randevu g,
        IReadOnlyList<int> hizmetIdler, int aralikGun, int adet)
    {
        Yaz();
        // Only an unsaved template is accepted. Each copy is sent to Kaydet as a brand-new
        // appointment.
        if (g.Id != 0) throw Hata("Tekrar yalnız yeni randevuda kurulur.");
        if (aralikGun is < 1 or > 90) throw Hata("Tekrar aralığı 1–90 gün olmalı.");
        if (adet is < 2 or > 52) throw Hata("Tekrar sayısı 2–52 olmalı.");
        var açılan = new List<Randevu>(); var atlanan = new List<(DateTime Saat, string Neden)>();
        for (var i = 0; i < adet; i++)
        {
            // The i-th copy starts i × aralikGun days after the template. With an interval of 7
            // and a count of 4, copies start at +0, +7, +14 and +21 days, all at the same clock
            // time.
            var saat = g.Baslangic.AddDays(i * aralikGun);
            try
            {
                // Each copy goes through the full Kaydet path: past-time check, overlap check and
                // its own number. A date that breaks a rule is caught below and recorded with its
                // message.
                açılan.Add(Kaydet(new Randevu
                {
                    CariId = g.CariId, MusteriAd = g.MusteriAd, Telefon = g.Telefon,
                    KaynakId = g.KaynakId, Baslangic = saat,
                    Not = Temiz($"{g.Not} (tekrar {i + 1}/{adet})".Trim(), 500),
                    IndirimKurus = g.IndirimKurus, UyelikId = g.UyelikId, AracId = g.AracId
                }, hizmetIdler));
            }
            catch (YetkiHatasi) { throw; }
            catch (IsKuraliHatasi ex) { atlanan.Add((saat, ex.Message)); }
        }
        // The call fails only when every date was skipped, and it reports the first skip reason.
        if (açılan.Count == 0)
            throw Hata("Hiçbir tarih açılamadı: " + atlanan.First().Neden);
        Db.Kaydet("randevu.tekrar", "Randevu", açılan[0].No,
            $"{açılan.Count} açıldı, {atlanan.Count} atlandı · {aralikGun} günde bir");
        return (açılan, atlanan);
    }

    /// <summary>
    /// Randevu kaydı — muhasebe belgesi doğurmaz. Alınan hizmetlerin adı/süresi/fiyatı
    /// kalem olarak yazılır ki hizmet kataloğu sonradan değişse de randevu kendi değerlerini korusun.
    /// </summary>
    public Randevu Kaydet(Randevu g, IReadOnlyList<int> hizmetIdler)
    {
        Yaz();
        // Duplicate Ids are kept. Selecting the same service twice doubles both its duration and
        // its price.
        if (hizmetIdler.Count == 0) throw Hata("En az bir hizmet seçin.");
        // Araçlı randevu — müşteri aracın sahibidir, başkasına yazılamaz.
        if (g.AracId is int aid)
        {
            var arac = Bul<MusteriArac>(aid, "Araç");
            if (g.CariId is not null && g.CariId != arac.CariId)
                throw Hata($"{arac.Plaka} bu müşteriye kayıtlı değil.");
            // When a vehicle is given, the customer always becomes the vehicle's owner. A
            // different customer passed in is rejected just above.
            g.CariId = arac.CariId;
            if (string.IsNullOrWhiteSpace(g.MusteriAd))
                g.MusteriAd = arac.Plaka + " · " + Db.Cariler.AsNoTracking().Where(x => x.Id == arac.CariId)
                    .Select(x => x.Ad).FirstOrDefault();
        }
        if (g.CariId is null && string.IsNullOrWhiteSpace(g.MusteriAd))
            throw Hata("Müşteriyi seçin ya da adını yazın.");
        if (g.CariId is not null) Bul<Cari>(g.CariId, "Müşteri");
        // Each Id is looked up on its own, including inactive services. A single unknown Id fails
        // the whole booking.
        var hiz = hizmetIdler.Select(i => Db.RandevuHizmetleri.AsNoTracking().FirstOrDefault(x => x.Id == i)
            ?? throw Hata("Hizmet bulunamadı.")).ToList();
        var k = Bul<RandevuKaynak>(g.KaynakId, "Kaynak");
        // The end time is the start plus the summed durations. For example, 30 and 45 minute
        // services starting at 10:00 end at 11:15.
        var bit = g.Baslangic.AddMinutes(hiz.Sum(x => x.SureDk));
        // New bookings may start up to 30 minutes in the past. Edits to existing appointments skip
        // this check.
        if (g.Id == 0 && g.Baslangic < Simdi.AddMinutes(-30))
            throw Hata("Geçmiş saate randevu açılamaz.");
        if (g.UyelikId is int uid)
        {
            var u = Db.Uyelikler.AsNoTracking().FirstOrDefault(x => x.Id == uid);
            // A membership is accepted only if it belongs to the same customer card. With no card
            // (CariId null), any membership fails here.
            if (u is null || u.CariId != g.CariId) throw Hata("Seçilen üyelik bu müşteriye ait değil.");
        }
        return Db.Islem(() =>
        {
            // The overlap check runs inside the same Db.Islem call as the write, ahead of any
            // change.
            Denetle(k, g.Baslangic, bit, g.Id == 0 ? null : g.Id, g.CariId, g.Telefon);
            var r = g.Id == 0 ? Db.Randevular.Add(new() { No = Db.SiradakiNo("RV"),
                                                          Olusturan = O.Kullanici.AdSoyad }).Entity
                              : Bul<Randevu>(g.Id, "Randevu");
            // On edits, only Planned or Arrived appointments can change. A newly added row passes
            // this check through its default status.
            if (r.Durum is not (RandevuDurumu.Planlandi or RandevuDurumu.Geldi))
                throw Hata("Kapanmış randevu değiştirilemez.");
            r.CariId = g.CariId; r.MusteriAd = Temiz(g.MusteriAd, 120); r.Telefon = Temiz(g.Telefon, 30);
            r.KaynakId = k.Id; r.Baslangic = g.Baslangic; r.Bitis = bit; r.Not = Temiz(g.Not, 500);
            r.IndirimKurus = Math.Max(0, g.IndirimKurus);
            // The stored total is the service prices minus the discount, floored at zero. For
            // example, 15000 + 5000 − 3000 = 17000 kuruş.
            r.ToplamKurus = Math.Max(0, hiz.Sum(x => x.FiyatKurus) - r.IndirimKurus);
            r.UyelikId = g.UyelikId;
            r.AracId = g.AracId;
            // Saving here gives a new appointment its generated Id before the line rows below
            // refer to it.
            Db.SaveChanges();
            // Only service lines (UrunId null) are replaced. Product lines added by Tamamla are
            // kept.
            Db.RandevuKalemleri.RemoveRange(Db.RandevuKalemleri.Where(x => x.RandevuId == r.Id && x.UrunId == null));
            foreach (var h in hiz)
                Db.RandevuKalemleri.Add(new() { RandevuId = r.Id, HizmetId = h.Id, Ad = h.Ad,
                                                SureDk = h.SureDk, FiyatKurus = h.FiyatKurus, KdvOran = h.KdvOran });
            return r;
        });
    }

    /// <summary>
    /// Randevusuz gelen müşteri — randevu şu dakikaya (saniyesiz) açılır ve aynı işlemde
    /// tamamlanır; belge ve tahsilat Tamamla ile oluşur.
    /// </summary>
    public Randevu HemenIslem(Randevu g, IReadOnlyList<int> hizmetIdler, int? tahsilatHesapId = null,
                              string yontem = "Nakit",
                              IReadOnlyList<RandevuUrunGirdi>? urunler = null)
    {
        Yaz();
        return Db.Islem(() =>
        {
            // Forces a new appointment, so any Id on the incoming object is ignored.
            g.Id = 0;
            // Seconds are dropped so the walk-in starts on the current minute. Kaydet's 30-minute
            // past limit therefore never triggers.
            g.Baslangic = new(Simdi.Year, Simdi.Month, Simdi.Day, Simdi.Hour, Simdi.Minute, 0);
            var r = Kaydet(g, hizmetIdler);
            Db.SaveChanges();
            // Booking and closing run in one Db.Islem call, and the return value is the
            // appointment as closed by Tamamla.
            return Tamamla(r.Id, tahsilatHesapId, yontem, urunler);
        });
    }

    /// <summary>Plaka aramada farklı yazılsın diye saklamadan önce sade büyük harf + rakam — boşluk, tire, nokta atılmış.</summary>
    public static string PlakaNormal(string p)
        => new string((p ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray()).Replace('İ', 'I');

    /// <summary>Müşteri aracı kaydet/güncelle — aynı plaka başka bir kayıtta varsa reddedilir.</summary>
    public MusteriArac AracKaydet(MusteriArac a)
    {
        Yaz();
        Bul<Cari>(a.CariId, "Müşteri");
        // Plates are normalized before validation, storage and search. For example, "34 abc-123"
        // becomes "34ABC123".
        var plaka = PlakaNormal(a.Plaka);
        if (plaka.Length is < 4 or > 12) throw Hata("Plakayı yazın (4–12 harf/rakam).");
        // Compares normalized plates, excluding this record's own Id. A new record (Id 0) clashes
        // with any existing vehicle that has the same plate.
        if (Db.MusteriAraclari.Any(x => x.Plaka == plaka && x.Id != a.Id)) throw Hata($"{plaka} başka bir müşteriye kayıtlı.");
        // A null year is allowed. Only a given year outside 1950–2100 is rejected.
        if (a.Yil is int yil && yil is < 1950 or > 2100) throw Hata("Model yılı geçersiz.");
        var r = a.Id == 0 ? Db.MusteriAraclari.Add(new()).Entity : Bul<MusteriArac>(a.Id, "Araç");
        r.CariId = a.CariId; r.Plaka = plaka; r.Marka = Temiz(a.Marka, 40); r.Model = Temiz(a.Model, 60);
        r.Renk = Temiz(a.Renk, 30); r.Yil = a.Yil; r.Not = Temiz(a.Not, 300); r.Aktif = a.Aktif;
        Db.SaveChanges();
        return r;
    }

    /// <summary>Plakayla araç ara.</summary>
    public MusteriArac? AracBul(string plaka)
    {
        Gor();
        var p = PlakaNormal(plaka);
        // Normalizes the search text the same way as stored plates, so spacing or dashes in the
        // query do not matter.
        return Db.MusteriAraclari.AsNoTracking().FirstOrDefault(x => x.Plaka == p);
    }

    /// <summary>Bir müşterinin araçları (cariId=null ise hepsi).</summary>
    public List<MusteriArac> Araclar(int? cariId = null)
    {
        Gor();
        // A null cariId disables the owner filter and returns all vehicles sorted by plate.
        return [.. Db.MusteriAraclari.AsNoTracking().Where(x => cariId == null || x.CariId == cariId).OrderBy(x => x.Plaka)];
    }

    /// <summary>Aracın randevu geçmişi, yeniden eskiye.</summary>
    public List<Randevu> AracGecmisi(int aracId)
    {
        Gor();
        // Looks only at AracId, so it includes appointments in every status.
        return [.. Db.Randevular.AsNoTracking().Where(x => x.AracId == aracId).OrderByDescending(x => x.Baslangic)];
    }

    /// <summary>Müşteri geldi — henüz tahsilat/belge yok.</summary>
    public void Geldi(int id)
    {
        Yaz();
        var r = Bul<Randevu>(id, "Randevu");
        // Arrived is reachable only from Planned. Once set, it still lets Kaydet, Iptal and
        // Tamamla act on the appointment.
        if (r.Durum != RandevuDurumu.Planlandi)
            throw Hata("Yalnız planlanan randevu \"geldi\" işaretlenir.");
        r.Durum = RandevuDurumu.Geldi;
        Db.SaveChanges();
    }

    /// <summary>
    /// Müşteri gelmedi — saat geçtikten sonra işaretlenir ve günlüğe yazılır; raporlarda
    /// gelmedi sayısı bu durumdan çıkar.
    /// </summary>
    public void Gelmedi(int id)
    {
        Yaz();
        var r = Bul<Randevu>(id, "Randevu");
        if (r.Durum != RandevuDurumu.Planlandi)
            throw Hata("Yalnız planlanan randevu \"gelmedi\" işaretlenir.");
        // A no-show can be recorded only once the start time has passed, compared against Simdi.
        if (r.Baslangic > Simdi)
            throw Hata("Randevu saati gelmeden \"gelmedi\" işaretlenemez.");
        r.Durum = RandevuDurumu.Gelmedi;
        Db.Kaydet("randevu.gelmedi", "Randevu", r.No, r.MusteriAd);
        Db.SaveChanges();
    }

    public void Iptal(int id, string neden)
    {
        Yaz();
        var r = Bul<Randevu>(id, "Randevu");
        // Planned and Arrived appointments can be cancelled. Completed, no-show and cancelled ones
        // cannot.
        if (r.Durum is not (RandevuDurumu.Planlandi or RandevuDurumu.Geldi))
            throw Hata("Kapanmış randevu iptal edilemez.");
        neden = Temiz(neden, 300);
        // The length is checked after Temiz, so the reason must be at least 3 characters once
        // cleaned, and it is capped at 300.
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        r.Durum = RandevuDurumu.Iptal; r.IptalNedeni = neden;
        Db.Kaydet("randevu.iptal", "Randevu", r.No, neden);
        Db.SaveChanges();
    }

    /// <summary>
    /// Randevuyu kapatır. Üyelikli randevuda hizmetler üyelikten seans olarak düşülür ve hizmet
    /// belgeye girmez; üyeliksizde hizmetler indirim orantıyla dağıtılarak belge kalemi olur.
    /// Satılan ürünler hem randevu kalemine hem belgeye eklenir. Belge, ön muhasebe yetkisi
    /// varsa kesilir; müşteri kartı yoksa "Perakende müşteri" kartına yazılır. Tahsilat hesabı
    /// verilirse belge tutarı kadar tahsilat da kaydedilir.
    /// </summary>
    public Randevu Tamamla(int id, int? tahsilatHesapId = null, string yontem = "Nakit",
                           IReadOnlyList<RandevuUrunGirdi>? urunler = null)
    {
        Yaz();
        urunler ??= Array.Empty<RandevuUrunGirdi>();
        // A null unit price is allowed here and means the catalog sale price is used below.
        // Quantities must be positive.
        if (urunler.Any(x => x.Miktar <= 0 || x.BirimFiyatKurus is < 0))
            throw Hata("Ürün miktarı / fiyatı geçersiz.");
        // Accounting access needs both the module and the write right. Without it, services still
        // close but no document is issued, and products are refused.
        var muh = O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz");
        if (urunler.Count > 0 && !muh)
            throw Hata("Ürün satışı için ön muhasebe yetkisi gerekir.");
        return Db.Islem(() =>
        {
            var r = Bul<Randevu>(id, "Randevu");
            if (r.Durum is not (RandevuDurumu.Planlandi or RandevuDurumu.Geldi))
                throw Hata("Randevu zaten kapanmış.");
            // Reads only service lines. Product lines sold at this closing are added later from
            // urunler.
            var kal = Db.RandevuKalemleri.Where(x => x.RandevuId == id && x.UrunId == null).AsNoTracking().ToList();
            var belgeKalemleri = new List<BelgeKalem>();
            if (r.UyelikId is int uyeId)
            {
                // Hizmetler üyelikten seans olarak düşülür; belgeye hizmet satırı girmez.
                new UyelikServisi(Db, O).SeansDus(uyeId, kal.Select(x => x.HizmetId).ToList(), r.Id);
                // With a membership, the service value is zero. If products are sold, the document
                // total below replaces this zero.
                r.ToplamKurus = 0;
            }
            else
            {
                // The discount is spread over the service lines in proportion to their prices.
                var ara = kal.Sum(x => x.FiyatKurus);
                var kalan = r.IndirimKurus;
                belgeKalemleri.AddRange(kal.Select((x, i) =>
                {
                    // İndirim hizmetlere fiyatla orantılı yayılır; yuvarlama artığı son satıra kalır.
                    var pay = i == kal.Count - 1 ? kalan
                              : ara > 0 ? r.IndirimKurus * x.FiyatKurus / ara : 0;
                    kalan -= pay;
                    // A line priced at or below its share ends at zero and is dropped by the
                    // filter below.
                    return new BelgeKalem { Aciklama = x.Ad, Miktar = 1, Birim = "hizmet",
                                            BirimFiyatKurus = Math.Max(0, x.FiyatKurus - pay),
                                            KdvOran = x.KdvOran};
                }).Where(x => x.BirimFiyatKurus > 0));
            }
            foreach (var u in urunler)
            {
                var k = Bul<Urun>(u.UrunId, "Ürün");
                // The given unit price wins. Otherwise the product's current sale price is used.
                var fiyat = u.BirimFiyatKurus ?? k.SatisFiyatKurus;
                belgeKalemleri.Add(new() { Aciklama = k.Ad, UrunId = k.Id, Miktar = u.Miktar,
                                           Birim = k.Birim, BirimFiyatKurus = fiyat, KdvOran = k.KdvOran });
                // The product line's amount is unit price × quantity, rounded away from zero. For
                // example, 1250 × 1.5 gives 1875 kuruş.
                Db.RandevuKalemleri.Add(new()
                {
                    RandevuId = r.Id, UrunId = k.Id, Ad = k.Ad, Miktar = u.Miktar,
                    FiyatKurus = (long)Math.Round(fiyat * u.Miktar, MidpointRounding.AwayFromZero), KdvOran = k.KdvOran
                });
            }

            // A document is issued only when there are lines and accounting access. A fully
            // membership-covered visit with no products issues no document.
            if (belgeKalemleri.Count > 0 && muh)
            {
                var m = new MuhasebeServisi(Db, O);
                // Walk-ins without a card are billed to the shared retail card, which
                // PerakendeCari creates on first use.
                var cariId = r.CariId ?? PerakendeCari(Db, m).Id;
                var belge = m.BelgeKaydet(new Belge
                {
                    Tur = BelgeTuru.Satis, CariId = cariId, Tarih = Bugun, KdvDahil = true,
                    Aciklama = (r.No + " " + r.MusteriAd).Trim(),
                    Kalemler = belgeKalemleri
                }, false);
                // The appointment total becomes the document's grand total, which includes
                // products. PrimRaporu relies on this when it splits service from product.
                r.BelgeId = belge.Id; r.ToplamKurus = belge.GenelKurus;
                // The payment amount always equals the document's grand total. No payment is
                // recorded without a document.
                if (tahsilatHesapId is int hid)
                    m.HareketKaydet(new()
                    {
                        Tur = HareketTuru.Tahsilat, Tarih = Bugun, HesapId = hid, CariId = cariId,
                        BelgeId = belge.Id, TutarKurus = belge.GenelKurus,
                        Yontem = Temiz(yontem, 30), Aciklama = r.No
                    });
            }
            r.Durum = RandevuDurumu.Tamamlandi;
            // The log label tells whether this closing produced a document, drew on a membership,
            // or neither.
            Db.Kaydet("randevu.tamam", "Randevu", r.No,
                r.BelgeId is not null ? "belge" : r.UyelikId is not null ? "üyelik" : "ücretsiz/muhasebesiz");
            Db.SaveChanges();
            return r;
        });
    }

    /// <summary>Kartı olmayan müşterinin belgesi için ortak "Perakende müşteri" kartı; yoksa açılır.</summary>
    internal static Cari PerakendeCari(FirmaDb db, MuhasebeServisi m)
        => db.Cariler.FirstOrDefault(x => x.Ad == "Perakende müşteri")
           ?? m.CariKaydet(new Cari { Ad = "Perakende müşteri", Tur = CariTuru.Musteri });

    /// <summary>Bir günün randevuları (isteğe bağlı tek kaynağa göre).</summary>
    public List<Randevu> Gun(DateOnly g, int? kaynakId = null)
    {
        Gor();
        // The day runs from midnight to the next midnight, start inclusive and end exclusive, and
        // appointments are grouped by their start time.
        var bas = g.ToDateTime(TimeOnly.MinValue); var bit = bas.AddDays(1);
        return [.. Db.Randevular.AsNoTracking()
            .Where(x => x.Baslangic >= bas && x.Baslangic < bit && (kaynakId == null || x.KaynakId == kaynakId))
            .OrderBy(x => x.Baslangic)];
    }

    public List<RandevuKalem> Kalemler(int randevuId)
    {
        Gor();
        // Returns both service and product lines. The reminder and day report choose between them.
        return [.. Db.RandevuKalemleri.AsNoTracking().Where(x => x.RandevuId == randevuId)];
    }

    /// <summary>
    /// Boş saatler — "Bugün saat kaçta gelsem?" sorusunun cevabı. Her adımı denetim
    /// metodundan geçirerek çıkarır ki kural tek yerde kalsın.
    /// </summary>
    public List<BosSaat> BosSaatler(DateOnly g, int sureDk, int? kaynakId = null, int adimDk = 15)
    {
        Gor();
        // Duration must be 5–1440 minutes and the step 5–120 minutes. Otherwise no search runs.
        if (sureDk is < 5 or > 24 * 60 || adimDk is < 5 or > 120)
            throw Hata("Süre / adım geçersiz.");
        var sonDeger = new List<BosSaat>();
        // Only active resources are searched (Kaynaklar defaults to active), and only those that
        // work on the requested weekday.
        foreach (var k in Kaynaklar().Where(k => (kaynakId is null || k.Id == kaynakId) && Gunde(k, g)))
            for (var saat = g.ToDateTime(k.CalismaBas); saat.AddMinutes(sureDk) <= g.ToDateTime(k.CalismaBit);
                 saat = saat.AddMinutes(adimDk))
            {
                // Slots start at the shift start and move forward by adimDk while the slot still
                // ends by the shift end. For example, with a 09:00–18:00 shift, 60 minutes and a
                // 15-minute step, the last slot is 17:00. Slots already in the past are skipped.
                if (saat < Simdi) continue;
                // Each candidate goes through the same Denetle used when booking. With no customer
                // given, only resource rules apply, and a rule failure just drops that slot.
                try { Denetle(k, saat, saat.AddMinutes(sureDk), null, null, ""); }
                catch (IsKuraliHatasi) { continue; }
                sonDeger.Add(new BosSaat(k.Id, k.Ad, saat, saat.AddMinutes(sureDk)));
            }
        return sonDeger;
    }

    /// <summary>
    /// Müşterinin randevu geçmişi — müşteri kartına ya da (en az 10 haneli) telefona göre;
    /// tamamlananların toplam tutarı ve gelmedi sayısıyla birlikte.
    /// </summary>
    public (List<Randevu> Liste, long ToplamKurus, int Gelmedi) MusteriGecmisi(int? cariId,
                                                                               string telefon = "")
    {
        Gor();
        // A phone number counts only with at least 10 digits. With no card and a shorter phone,
        // the list is empty and both totals are zero.
        var tel = new string((telefon ?? "").Where(char.IsDigit).ToArray());
        // Loads every appointment and filters in memory, because stored phones are reduced to
        // digits before comparing.
        var liste = Db.Randevular.AsNoTracking()
            .AsEnumerable()
            .Where(x => (cariId is not null && x.CariId == cariId)
                        || (tel.Length >= 10 && x.Telefon.Where(char.IsDigit).ToArray().SequenceEqual(tel)))
            .OrderByDescending(x => x.Baslangic)
            .ToList();
        // Only completed appointments add to the money total. No-shows are counted separately.
        return (liste, liste.Where(x => x.Durum == RandevuDurumu.Tamamlandi).Sum(x => x.ToplamKurus),
                liste.Count(x => x.Durum == RandevuDurumu.Gelmedi));
    }

    /// <summary>
    /// Kaynak performansı — kaynak başına tamamlanan/gelmedi/iptal sayısı, kazanılan tutar ve
    /// çalışma süresine göre doluluk yüzdesi.
    /// </summary>
    public List<KaynakPerformans> Performans(DateOnly bas, DateOnly bit)
    {
        Gor();
        if (bit < bas) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // Both dates are inclusive, so the query's end is midnight after bit.
        var baslangic = bas.ToDateTime(TimeOnly.MinValue); var son = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var sec = Db.Randevular.AsNoTracking()
            .Where(x => x.Baslangic >= baslangic && x.Baslangic < son).ToList();
        return [.. Kaynaklar(true).Select(k =>
        {
            var l = sec.Where(x => x.KaynakId == k.Id).ToList();
            // Available minutes are working days in the range × shift length × capacity. For
            // example, 5 days × 480 minutes × 2 = 4800.
            var dolu = Enumerable.Range(0, bit.DayNumber - bas.DayNumber + 1).Select(i => bas.AddDays(i))
                       .Count(gg => Gunde(k, gg)) * (k.CalismaBit - k.CalismaBas).TotalMinutes * k.Kapasite;
            // Booked minutes count only completed appointments. Continuing the example, 1200
            // completed minutes give 25.0% occupancy. A zero denominator reports 0.
            var satis = l.Where(x => x.Durum == RandevuDurumu.Tamamlandi).Sum(x => (x.Bitis - x.Baslangic).TotalMinutes);
            return new KaynakPerformans(k.Id, k.Ad, l.Count(x => x.Durum == RandevuDurumu.Tamamlandi),
                l.Count(x => x.Durum == RandevuDurumu.Gelmedi), l.Count(x => x.Durum == RandevuDurumu.Iptal),
                l.Where(x => x.Durum == RandevuDurumu.Tamamlandi).Sum(x => x.ToplamKurus),
                dolu > 0 ? Math.Round((decimal)(satis * 100 / dolu), 1) : 0m);
        })];
    }

    /// <summary>
    /// Prim raporu — tamamlanan randevularda kaynak başına hizmet ve ürün tutarı; prim, hizmete
    /// hizmet yüzdesi, ürüne ürün yüzdesi uygulanarak hesaplanır.
    /// </summary>
    public List<PrimSatir> PrimRaporu(DateOnly bas, DateOnly bit)
    {
        Gor();
        var baslangic = bas.ToDateTime(TimeOnly.MinValue); var son = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var r = Db.Randevular.AsNoTracking().Where(x => x.Baslangic >= baslangic && x.Baslangic < son
                                                        && x.Durum == RandevuDurumu.Tamamlandi).ToList();
        var ids = r.Select(x => x.Id).ToList();
        var kal = Db.RandevuKalemleri.AsNoTracking().Where(x => ids.Contains(x.RandevuId)).ToList();
        return [.. Kaynaklar(true).Select(k =>
        {
            var l = r.Where(x => x.KaynakId == k.Id).ToList();
            // Product value comes from product lines of this resource's completed appointments.
            var urun = kal.Where(y => y.UrunId is not null && l.Any(rr => rr.Id == y.RandevuId)).Sum(y => y.FiyatKurus);
            // Service value is the appointment totals minus products, floored at zero. Tamamla set
            // those totals to the document total, which includes products.
            var hizmet = Math.Max(0, l.Sum(x => x.ToplamKurus) - urun);
            // For example, 10% on 20000 service and 5% on 4000 product gives 2000 + 200 = 2200
            // kuruş, rounded away from zero.
            var hesap = hizmet * k.PrimYuzde / 100 + urun * k.UrunPrimYuzde / 100;
            return new PrimSatir(k.Id, k.Ad, l.Count, hizmet, urun, (long)Math.Round(hesap, MidpointRounding.AwayFromZero));
        }).Where(x => x.Randevu > 0)];
    }

    /// <summary>Bir günün planlanan randevuları için hatırlatma metni ve WhatsApp bağlantısı.</summary>
    public List<Hatirlatma> Hatirlatmalar(DateOnly gun)
    {
        // The company name ends the message. An empty name only leaves the trimmed text without
        // it.
        var firma = Db.Firma.AsNoTracking().Select(x => x.Ad).FirstOrDefault() ?? "";
        var kay = Kaynaklar(true).ToDictionary(x => x.Id, x => x.Ad);
        // Read rights are checked through Kaynaklar and Gun. Only appointments still in Planned
        // status get a reminder.
        return Gun(gun).Where(x => x.Durum == RandevuDurumu.Planlandi).Select(x =>
        {
            // Product lines are left out, so the message names only the booked services.
            var hizmetler = string.Join(", ", Kalemler(x.Id).Where(k => k.UrunId is null).Select(k => k.Ad));
            var yazi = $"Merhaba {x.MusteriAd}, {Tarih.Yaz(DateOnly.FromDateTime(x.Baslangic))} saat {x.Baslangic:HH\\:mm} randevunuzu hatırlatırız ({hizmetler}{(kay.TryGetValue(x.KaynakId, out var s) ? " · " + s : "")}). {firma}".Trim();
            var t = new string(x.Telefon.Where(char.IsDigit).ToArray());
            // Adds the country prefix to local numbers. An 11-digit number starting with 0 gains
            // "9", and a 10-digit number starting with 5 gains "90", giving 12 digits either way.
            if (t.Length == 11 && t[0] == '0') t = "9" + t; else if (t.Length == 10 && t[0] == '5') t = "90" + t;
            // The WhatsApp link is built only for 11–15 digits, with the message URL-escaped.
            // Other numbers get a null link but still get the text.
            return new Hatirlatma(x, kay.GetValueOrDefault(x.KaynakId, ""), hizmetler, yazi,
                t.Length is >= 11 and <= 15 ? "https://wa.me/" + t + "?text=" + Uri.EscapeDataString(yazi) : null);
        }).ToList();
    }

    /// <summary>
    /// Lists every appointment of the day in every status. The "Hizmet" column joins all line
    /// names, including products.
    /// </summary>
    public RaporTablo GunRaporu(DateOnly g)
    {
        // Uses all resources, including inactive ones, so past appointments on a deactivated
        // resource still show its name.
        var kay = Kaynaklar(true).ToDictionary(x => x.Id, x => x.Ad);
        var r = new RaporTablo { Baslik = "Randevular — " + Tarih.Yaz(g) };
        r.Sutunlar = [ new("Saat", SutunTuru.Metin), new("Kaynak", SutunTuru.Metin),
            new("Müşteri", SutunTuru.Metin, 1.6), new("Telefon", SutunTuru.Metin),
            new("Hizmet", SutunTuru.Metin, 2), new("Tutar", SutunTuru.Para, 1, true), new("Durum", SutunTuru.Metin) ];
        foreach (var x in Gun(g))
            r.Satirlar.Add(new object?[] { $"{x.Baslangic:HH\\:mm}–{x.Bitis:HH\\:mm}", kay.GetValueOrDefault(x.KaynakId, ""),
                x.MusteriAd, x.Telefon, string.Join(", ", Kalemler(x.Id).Select(k => k.Ad)), x.ToplamKurus, DurumAd(x.Durum) });
        return r;
    }
}

