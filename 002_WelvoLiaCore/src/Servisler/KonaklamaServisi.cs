// Otel / pansiyon / konaklama modülü.
//
//  • Rezervasyonlar sıralı numaralıdır; iptal edilir (neden ile), silinmez.
//  • Folyo: konaklama bedeli, indirim, ek hizmetler ve tahsilatlar; iptal edilen hareketler işaretlenir.
//  • Gece bedeli fiyat döneminden gelir (FiyatDonemi), dönem yoksa birimin taban fiyatından.
//    Tarih aralığı = [Giriş, Çıkış) — çıkış gününün gecesi sayılmaz.
//  • Yetki: konaklama.gor (panel) · rezervasyon.yaz (misafir / rezervasyon) · konaklama.tahsilat ·
//    konaklama.gider · konaklama.fiyat (birim, dönem, indirim ve elle fiyat) · kat.hizmet (kat hizmetleri).
//  • Tarihli hareketlerde dönem kilidi KilitDenetle ile denetlenir.

using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Otel / kısa dönem konaklama işlerinin tamamı: birimler, fiyat dönemleri, misafirler, rezervasyon,
/// folyo (ek hizmet ve tahsilat), giderler, takvim / doluluk ve kat hizmetleri.
/// </summary>
public sealed class KonaklamaServisi : ServisTemeli
{
    /// <summary>Etkin (çakışma denetimine giren) durumlar — Gelmedi/Ayrıldı/İptal değil.</summary>
    public static readonly RezervasyonDurumu[] Etkin = [RezervasyonDurumu.Opsiyon, RezervasyonDurumu.Onayli, RezervasyonDurumu.GirisYapildi];

    public static string DurumAd(RezervasyonDurumu d) => d switch
    {
        RezervasyonDurumu.Opsiyon => "Opsiyon",
        RezervasyonDurumu.Onayli => "Onaylı",
        RezervasyonDurumu.GirisYapildi => "Konaklıyor",
        RezervasyonDurumu.CikisYapildi => "Ayrıldı",
        RezervasyonDurumu.Iptal => "İptal",
        _ => "Gelmedi",
    };

    public static string BirimDurumAd(BirimDurumu d) => d switch
    {
        BirimDurumu.Temiz => "Temiz",
        BirimDurumu.Kirli => "Temizlenecek",
        BirimDurumu.Bakimda => "Bakımda",
        _ => "Satışa kapalı",
    };

    public static string YontemAd(TahsilatYontemi y) => y switch
    {
        TahsilatYontemi.Nakit => "Nakit",
        TahsilatYontemi.KrediKarti => "Kredi kartı",
        TahsilatYontemi.Havale => "Havale / EFT",
        _ => "Diğer",
    };

    public static readonly string[] Kanallar = ["Doğrudan", "Telefon", "Web sitesi", "Acente", "Online kanal", "Kurumsal", "Diğer"];
    public static readonly string[] GiderKategorileri = ["Temizlik malzemesi", "Kahvaltı / mutfak", "Elektrik / su / doğalgaz", "Bakım / onarım", "Çamaşırhane", "Komisyon (acente / kanal)", "Personel", "Kira", "Vergi / harç", "Diğer"];

    public KonaklamaServisi(FirmaDb db, Oturum o) : base(db, o) { }

    void Gor() => O.Gor("konaklama", "konaklama.gor");
    void Yaz(string yetki) => O.Yaz("konaklama", yetki);

    // ==================== BİRİMLER ====================

    public List<KonaklamaBirim> Birimler(bool hepsi = false)
    {
        // Passing hepsi = true also returns inactive units; otherwise only active ones are listed.
        // Results are ordered by unit number.
        Gor();
        return Db.Birimler.AsNoTracking().Where(b => hepsi || b.Aktif).OrderBy(b => b.No).ToList();
    }

    public KonaklamaBirim BirimKaydet(KonaklamaBirim b)
    {
        // Writing a unit needs the pricing permission rather than the reservation one, because the
        // unit carries GecelikKurus, the base price that FiyatHesapla falls back to when no period
        // applies.
        Yaz("konaklama.fiyat"); // birim fiyata bağlıdır
        var no = Temiz(b.No, 30);
        if (no == "") throw Hata("Oda / birim numarasını yazın.");
        if (b.Kapasite is < 1 or > 50) throw Hata("Kapasite 1–50 kişi olmalı.");
        if (b.EkYatak is < 0 or > 10) throw Hata("Ek yatak 0–10 olmalı.");
        if (b.GecelikKurus < 0) throw Hata("Gecelik fiyat eksi olamaz.");
        // The number must be unique across all units, active or not. Excluding b.Id lets an
        // existing unit keep its own number, and for a new unit (Id 0) any match is rejected.
        if (Db.Birimler.Any(x => x.No == no && x.Id != b.Id)) throw Hata(no + " numaralı birim zaten var.");
        // For a new unit, the entity is only added to the context here; its fields are filled in
        // below and saved by the single SaveChanges at the end.
        var v = b.Id == 0 ? Db.Birimler.Add(new KonaklamaBirim()).Entity : Bul<KonaklamaBirim>(b.Id, "Birim");
        // Gelecek / süren rezervasyonu olan birim pasif edilemez; önce rezervasyonu başka birime
        // taşıyın ya da iptal edin.
        if (b.Id != 0 && !b.Aktif && v.Aktif && Db.Rezervasyonlar.Any(r => r.BirimId == v.Id && Etkin.Contains(r.Durum)
            && r.Cikis > Bugun))
            throw Hata("Bu birimde gelecek / süren rezervasyon var. Önce rezervasyonları başka birime taşıyın ya da iptal edin.");
        v.No = no;
        v.Tip = Temiz(b.Tip, 80);
        v.Kat = Temiz(b.Kat, 20);
        v.Kapasite = b.Kapasite;
        v.EkYatak = b.EkYatak;
        v.GecelikKurus = b.GecelikKurus;
        v.Aktif = b.Aktif;
        v.Ozellikler = Temiz(b.Ozellikler, 500);
        v.Aciklama = Temiz(b.Aciklama, 1000);
        // Durum is taken from the input only when the unit is created. After that, changes go
        // through BirimDurumDegistir so that each one is written to the housekeeping log.
        if (b.Id == 0) v.Durum = b.Durum;
        Db.SaveChanges();
        return v;
    }

    /// <summary>Oda durum değişikliği (temiz/kirli/bakımda). Her değişiklik kat hizmetleri
    /// defterine yazılır (<see cref="TemizlikKaydi"/>).</summary>
    public void BirimDurumDegistir(int birimId, BirimDurumu durum, string gorevli, string not = "")
    {
        Yaz("kat.hizmet");
        var b = Bul<KonaklamaBirim>(birimId, "Birim");
        // Setting the same state again returns without writing anything, so the housekeeping log
        // never gets no-op entries.
        if (b.Durum == durum) return;
        // The state change and its TemizlikKaydi entry are staged together and saved by one
        // SaveChanges inside Db.Islem.
        Db.Islem(() =>
        {
            b.Durum = durum;
            Db.TemizlikKayitlari.Add(new TemizlikKaydi
            {
                BirimId = b.Id,
                Zaman = Simdi,
                Gorevli = Temiz(gorevli, 120),
                YeniDurum = durum,
                Not = Temiz(not, 500),
            });
            Db.SaveChanges();
        });
    }

    /// <summary>Tanımlı oda tipleri listesi</summary>
    public List<string> Tipler()
    {
        Gor();
        // Collects the distinct non-empty Tip values of all units, including inactive ones, in
        // alphabetical order.
        return Db.Birimler.AsNoTracking().Where(b => b.Tip != "").Select(b => b.Tip).Distinct().OrderBy(x => x).ToList();
    }

    // ==================== DÖNEMLER ====================

    public List<FiyatDonemi> Donemler()
    {
        Gor();
        // Newest periods come first because the list is ordered by start date, descending.
        return Db.FiyatDonemleri.AsNoTracking().OrderByDescending(x => x.Baslangic).ToList();
    }

    /// <summary>Dönem kaydet. Aynı birim tipi için aktif dönemlerin tarihleri çakışamaz.</summary>
    public FiyatDonemi DonemKaydet(FiyatDonemi d)
    {
        Yaz("konaklama.fiyat");
        if (string.IsNullOrWhiteSpace(d.Ad)) throw Hata("Dönem adını yazın (ör. Yaz sezonu 2027).");
        if (d.Bitis < d.Baslangic) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // DayNumber is a day count, so the difference is the span in days. A period may span at
        // most 730 days between its start and end dates.
        if (d.Bitis.DayNumber - d.Baslangic.DayNumber > 730) throw Hata("Bir dönem en çok 2 yıl olabilir.");
        if (d.GecelikKurus <= 0) throw Hata("Gecelik fiyatı yazın.");
        if (d.MinGece is < 1 or > 60) throw Hata("En az gece 1–60 olmalı.");
        var tip = Temiz(d.Tip, 80);
        // Two periods clash only when both are active and share the same Tip. Both ends are
        // inclusive, so a period ending on day 10 and another starting on day 10 do clash. A
        // generic period (empty Tip) is compared only with other generic ones, so a typed period
        // may overlap a generic one; FiyatHesapla then prefers the typed one.
        var cakisan = Db.FiyatDonemleri.AsNoTracking().FirstOrDefault(x => x.Id != d.Id && x.Aktif && d.Aktif
            && x.Tip == tip && x.Baslangic <= d.Bitis && d.Baslangic <= x.Bitis);
        if (cakisan != null)
            throw Hata($"Bu tarihler \"{cakisan.Ad}\" dönemiyle ({Tarih.Yaz(cakisan.Baslangic)} – {Tarih.Yaz(cakisan.Bitis)}) çakışıyor{(tip == "" ? "" : " (" + tip + ")")}. Aynı birim tipi için dönemler çakışamaz.");
        // The clash check runs before any entity is touched, so a rejected period leaves the
        // context unchanged.
        var v = d.Id == 0 ? Db.FiyatDonemleri.Add(new FiyatDonemi()).Entity : Bul<FiyatDonemi>(d.Id, "Fiyat dönemi");
        v.Ad = Temiz(d.Ad, 120);
        v.Baslangic = d.Baslangic;
        v.Bitis = d.Bitis;
        v.Tip = tip;
        v.GecelikKurus = d.GecelikKurus;
        v.MinGece = d.MinGece;
        v.Aktif = d.Aktif;
        Db.SaveChanges();
        return v;
    }

    /// <summary>Bir birimde tarih aralığının gece gece fiyatını ve toplamını hesaplar.
    /// [Giriş, Çıkış) — çıkış tarihinin kendi gecesi sayılmaz.</summary>
    public FiyatHesap FiyatHesapla(int birimId, DateOnly giris, DateOnly cikis)
    {
        Gor();
        // Nights are counted in the half-open range [giris, cikis), so at least one night is
        // required. For example, giris on the 1st and cikis on the 4th prices the nights of the
        // 1st, 2nd and 3rd.
        if (cikis <= giris) throw Hata("Çıkış tarihi girişten sonra olmalı.");
        if (cikis.DayNumber - giris.DayNumber > 365) throw Hata("Bir rezervasyon en çok 365 gece olabilir.");
        // The unit is read once for its Tip, which filters periods, and for its GecelikKurus,
        // which is the fallback price.
        var b = Db.Birimler.AsNoTracking().FirstOrDefault(x => x.Id == birimId) ?? throw Hata("Birim bulunamadı.");
        // All periods that touch the stay are loaded once, then chosen per night in memory. The
        // end dates of periods are inclusive (Bitis >= giris), unlike the stay's checkout day.
        var donemler = Db.FiyatDonemleri.AsNoTracking().Where(x => x.Aktif
            && (x.Tip == "" || x.Tip == b.Tip) && x.Baslangic < cikis && x.Bitis >= giris).ToList();
        var liste = new List<GeceFiyat>();
        var minGece = 1;
        var minDonem = "";
        var d = giris;
        while (d < cikis)
        {
            // En yüksek öncelikli (daha spesifik tip, büyük Id) dönemi alın.
            var donem = donemler.Where(x => x.Baslangic <= d && x.Bitis >= d)
                .OrderByDescending(x => x.Tip == "" ? 0 : 1)
                .ThenByDescending(x => x.Id).FirstOrDefault();
            if (donem != null)
            {
                liste.Add(new GeceFiyat(d, donem.GecelikKurus, donem.Ad));
                // The minimum stay is the largest MinGece among the periods that priced any night,
                // and minDonem keeps the name of that period for the error message. Nights priced
                // at the base rate leave it at 1.
                if (donem.MinGece > minGece) { minGece = donem.MinGece; minDonem = donem.Ad; }
            }
            else
                liste.Add(new GeceFiyat(d, b.GecelikKurus, "Taban fiyat"));
            d = d.AddDays(1);
        }
        // Toplam is the plain sum of the per-night kuruş prices. Discounts are not applied here;
        // they are kept separately on the reservation.
        return new FiyatHesap(liste, liste.Sum(x => x.Kurus), minGece, minDonem);
    }

    // ==================== MİSAFİR ====================

    public List<Misafir> Misafirler(string ara = "")
    {
        Gor();
        IQueryable<Misafir> q = Db.Misafirler.AsNoTracking();
        ara = ara.Trim();
        // The search matches the trimmed text as a substring of the name, phone or e-mail. An
        // empty search returns everyone, up to 5000 guests in name order.
        if (ara.Length > 0) q = q.Where(m => m.AdSoyad.Contains(ara) || m.Telefon.Contains(ara) || m.Eposta.Contains(ara));
        return q.OrderBy(m => m.AdSoyad).Take(5000).ToList();
    }

    /// <summary>Misafir kaydet. 11 haneli rakamdan oluşan kimlik no T.C. kimlik sağlamasından geçer;
    /// başka biçimdeki (ör. pasaport) numaralar denetlenmez.</summary>
    public Misafir MisafirKaydet(Misafir m)
    {
        Yaz("rezervasyon.yaz");
        var ad = Temiz(m.AdSoyad, 160);
        if (ad.Length < 2) throw Hata("Misafirin adını soyadını yazın.");
        var eposta = Temiz(m.Eposta, 190);
        // The check is only a shape test: text without spaces or @ on both sides of an @, and a
        // dot after it. An empty e-mail is allowed.
        if (eposta != "" && !System.Text.RegularExpressions.Regex.IsMatch(eposta,
                @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw Hata("E-posta adresi geçersiz.");
        // Spaces are removed before the length test, so a number typed in groups still counts as
        // 11 digits.
        var kimlik = Temiz(m.KimlikNo, 40).Replace(" ", "");
        // Only an 11-digit, all-numeric number is put through TcGecerli. Any other value, such as
        // one containing letters, is stored as entered.
        if (kimlik.Length == 11 && kimlik.All(char.IsDigit) && !TcGecerli(kimlik))
            throw Hata("T.C. kimlik numarası geçersiz.");
        // A new guest gets Olusturma set once, at creation; edits keep the original value.
        var v = m.Id != 0 ? Bul<Misafir>(m.Id, "Misafir")
            : Db.Misafirler.Add(new Misafir { Olusturma = Simdi }).Entity;
        v.AdSoyad = ad;
        v.KimlikNo = kimlik;
        v.Uyruk = Temiz(m.Uyruk, 60);
        v.Telefon = Temiz(m.Telefon, 40);
        v.Eposta = eposta;
        v.DogumTarihi = m.DogumTarihi;
        v.Not = Temiz(m.Not, 1000);
        v.KaraListe = m.KaraListe;
        Db.SaveChanges();
        return v;
    }

    /// <summary>T.C. kimlik no 11 hane sağlaması (10. ve 11. hane kontrolü).</summary>
    public static bool TcGecerli(string tc)
    {
        // Eleven digits with a non-zero first digit are required before the arithmetic runs.
        if (tc.Length != 11 || !tc.All(char.IsDigit) || tc[0] == '0') return false;
        var d = tc.Select(c => c - '0').ToArray();
        // The odd-position digits (1st, 3rd, 5th, 7th, 9th) are summed and times seven, then the
        // even-position sum (2nd, 4th, 6th, 8th) is taken away. The result mod 10 must equal the
        // 10th digit. For example, digits 1,0,0,0,0,0,0,0,1 give (2·7 − 0) % 10 = 4.
        var h10 = ((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10;
        // C# % keeps the sign of the left operand. For example, an odd sum of 1 and an even sum of
        // 36 gives (7 − 36) % 10 = −9, which is corrected to 1.
        if (h10 < 0) h10 += 10;
        // The 11th digit must equal the sum of the first ten digits mod 10. Continuing the
        // example, 1+0+…+1+4 = 6, so 10000000146 passes.
        return h10 == d[9] && d.Take(10).Sum() % 10 == d[10];
    }

    // ==================== REZERVASYON ====================

    /// <summary>Rezervasyon no (RZ-yyyy-00001; yıllık sırayla artar, iptaller de numara alır — silinmez)</summary>
    private string YeniNo(DateOnly giris)
    {
        // The counter is kept per year of the check-in date, not the year the booking is made,
        // under a key in Ayarlar.
        var anahtar = $"sayac:rez:{giris.Year}";
        var son = Db.Ayarlar.FirstOrDefault(x => x.Anahtar == anahtar);
        // The stored value is the last number handed out. For example, a stored "41" starts the
        // search at 42.
        var n = son == null ? 1 : int.Parse(son.Deger) + 1;
        string no;
        // The loop skips numbers already used by a reservation. For example, if RZ-yyyy-00042
        // exists, it moves on to 00043. The 00000 format pads to five digits; larger numbers print
        // in full.
        do
        {
            no = $"RZ-{giris.Year}-{n:00000}";
            n++;
        } while (Db.Rezervasyonlar.Any(x => x.No == no));
        // After the loop, n is one past the number returned, so n − 1 is stored. Nothing is saved
        // here: the caller's SaveChanges persists both the counter and the reservation.
        var deger = (n - 1).ToString();
        if (son == null) Db.Ayarlar.Add(new Ayar { Anahtar = anahtar, Deger = deger });
        else son.Deger = deger;
        return no;
    }

    /// <summary>Çakışma denetimi: rezId dışında aynı birimde tarihi örtüşen etkin rezervasyon var mı?
    /// Aralıklar [Giris, Cikis); birinin çıkış günü diğerinin giriş günü olabilir.</summary>
    private void CakismaDenetle(int rezId, int birimId, DateOnly giris, DateOnly cikis)
    {
        // The overlap test uses half-open ranges. For example, an existing [3, 5) and a new [5,
        // 7): 3 < 7 holds but 5 < 5 does not, so there is no clash. Leaving out rezId stops a
        // reservation from clashing with itself when it is edited; a new one passes Id 0.
        var c = Db.Rezervasyonlar.AsNoTracking().Where(r => r.Id != rezId && r.BirimId == birimId
            && Etkin.Contains(r.Durum) && r.Giris < cikis && giris < r.Cikis)
            .Select(r => new { r.No, r.Giris, r.Cikis, r.MisafirId }).FirstOrDefault();
        if (c != null)
        {
            // The guest's name is looked up only after a clash is found, to build the message.
            var misafir = Db.Misafirler.AsNoTracking().Where(m => m.Id == c.MisafirId).Select(m => m.AdSoyad).FirstOrDefault();
            throw Hata($"Bu birim {Tarih.Yaz(c.Giris)} – {Tarih.Yaz(c.Cikis)} arasında dolu ({c.No} · {misafir}). Başka birim ya da tarih seçin.");
        }
    }

    /// <summary>Rezervasyon kaydet — fiyat tarihlere göre dönemden hesaplanır; "elle fiyat" seçilirse
    /// yazılan tutar kullanılır.</summary>
    public Rezervasyon RezervasyonKaydet(Rezervasyon r)
    {
        Yaz("rezervasyon.yaz");
        return Db.Islem(() =>
        {
            var yeni = r.Id == 0;
            // A new reservation starts as Opsiyon only if Opsiyon was requested; any other
            // requested state becomes Onayli. Check-in, checkout and cancellation each go through
            // their own methods.
            var v = yeni ? new Rezervasyon { Olusturma = Simdi, Durum = r.Durum == RezervasyonDurumu.Opsiyon ? RezervasyonDurumu.Opsiyon : RezervasyonDurumu.Onayli }
                : Bul<Rezervasyon>(r.Id, "Rezervasyon");
            if (!yeni && (v.Durum is RezervasyonDurumu.CikisYapildi or RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi))
                throw Hata(DurumAd(v.Durum) + " durumundaki rezervasyon değiştirilemez.");
            var b = Db.Birimler.FirstOrDefault(x => x.Id == r.BirimId) ?? throw Hata("Birim seçin.");
            if (!b.Aktif) throw Hata(b.No + " satışa kapalı (pasif birim).");
            // A closed unit blocks only new bookings and moves into it. An existing reservation
            // that stays in a unit closed later can still be edited.
            if (b.Durum == BirimDurumu.Kapali && (yeni || v.BirimId != b.Id)) throw Hata(b.No + " satışa kapalı.");
            var misafir = Db.Misafirler.FirstOrDefault(x => x.Id == r.MisafirId) ?? throw Hata("Misafir seçin.");
            // The blacklist blocks only new reservations, so bookings made before the flag was set
            // stay editable.
            if (misafir.KaraListe && yeni) throw Hata(misafir.AdSoyad + " kara listede. Rezervasyon için önce misafir kartındaki kara liste işaretini kaldırın.");
            if (r.Cikis <= r.Giris) throw Hata("Çıkış tarihi girişten sonra olmalı.");
            if (r.Yetiskin < 1) throw Hata("En az 1 yetişkin olmalı.");
            if (r.Cocuk < 0) throw Hata("Çocuk sayısı eksi olamaz.");
            if (r.Yetiskin + r.Cocuk > b.Kapasite + b.EkYatak)
                throw Hata($"{b.No} en çok {b.Kapasite + b.EkYatak} kişi alır (kapasite {b.Kapasite} + ek yatak {b.EkYatak}).");
            // A new booking may start as early as yesterday; anything earlier is rejected.
            if (yeni && r.Giris < Bugun.AddDays(-1)) throw Hata("Geçmiş tarihe yeni rezervasyon açılamaz (en çok dün).");
            // Giriş yapılmış rezervasyonda giriş tarihi ve birim buradan değişmez; oda değişikliği "OdaDegistir" ile yapılır.
            if (v.Durum == RezervasyonDurumu.GirisYapildi && (r.Giris != v.Giris || r.BirimId != v.BirimId))
                throw Hata("Konaklayan misafirin giriş tarihi ve birimi buradan değiştirilemez; oda değişikliği için \"Oda değiştir\" kullanın.");
            // Clashes are checked before pricing, with v.Id so the edited reservation is skipped.
            CakismaDenetle(v.Id, b.Id, r.Giris, r.Cikis);
            // The price is recalculated only when the dates, the unit or the manual-price choice
            // change, or when the typed manual amount changes. Otherwise the stored KonaklamaKurus
            // is kept, even if period prices have changed since booking.
            var degisti = yeni || r.Giris != v.Giris || r.Cikis != v.Cikis || r.BirimId != v.BirimId || r.ElleFiyat != v.ElleFiyat
                || (r.ElleFiyat && r.KonaklamaKurus != v.KonaklamaKurus);
            if (r.IndirimKurus < 0) throw Hata("İndirim eksi olamaz.");
            // && binds tighter than ||, so the pricing permission is needed when the discount
            // changes, or when a manual price is in use and something that affects price changed.
            if (r.IndirimKurus != v.IndirimKurus || r.ElleFiyat && degisti)
                if (!O.Var("konaklama.fiyat")) throw Hata("Fiyatı elle değiştirme / indirim yetkiniz yok.");
            if (degisti)
            {
                var hesap = FiyatHesapla(b.Id, r.Giris, r.Cikis);
                // The minimum-night rule of the periods is enforced only for computed prices. A
                // manual price bypasses it.
                if (r.Cikis.DayNumber - r.Giris.DayNumber < hesap.MinGece && !r.ElleFiyat)
                    throw Hata($"\"{hesap.MinGeceDonem}\" döneminde en az {hesap.MinGece} gece konaklama gerekir.");
                // A manual price is floored at 0; otherwise the period total from FiyatHesapla is
                // used.
                v.KonaklamaKurus = r.ElleFiyat ? Math.Max(0, r.KonaklamaKurus) : hesap.Toplam;
            }
            v.ElleFiyat = r.ElleFiyat;
            v.IndirimKurus = r.IndirimKurus;
            // The discount is compared with the price just set, so it can never make the net stay
            // amount negative.
            if (v.IndirimKurus > v.KonaklamaKurus) throw Hata("İndirim konaklama tutarını aşamaz.");
            v.BirimId = b.Id;
            v.MisafirId = misafir.Id;
            v.Giris = r.Giris;
            v.Cikis = r.Cikis;
            v.Yetiskin = r.Yetiskin;
            v.Cocuk = r.Cocuk;
            // A channel from Kanallar is stored as-is; any other text is passed through Temiz with
            // a 60-character limit.
            v.Kanal = Kanallar.Contains(r.Kanal) ? r.Kanal : Temiz(r.Kanal, 60);
            v.Not = Temiz(r.Not, 2000);
            // Through this method an existing booking can only switch between Opsiyon and Onayli.
            // Other transitions are ignored here.
            if (!yeni && v.Durum is RezervasyonDurumu.Opsiyon or RezervasyonDurumu.Onayli
                && r.Durum is RezervasyonDurumu.Opsiyon or RezervasyonDurumu.Onayli) v.Durum = r.Durum;
            if (yeni)
            {
                // The number is assigned only after every check has passed, so a rejected save
                // never uses up a counter value.
                v.No = YeniNo(r.Giris);
                Db.Rezervasyonlar.Add(v);
            }
            Db.SaveChanges();
            return v;
        });
    }

    /// <summary>Giriş yap: Opsiyon|Onaylı → GirisYapildi. Giriş tarihi bugün ya da önce olmalı,
    /// çıkış tarihi geçmemiş olmalı; kirli odaya giriş onay ister.</summary>
    public void GirisYap(int id, bool kirliOnay = false)
    {
        Yaz("rezervasyon.yaz");
        Db.Islem(() =>
        {
            var r = Bul<Rezervasyon>(id, "Rezervasyon");
            // Only Opsiyon or Onayli bookings can be checked in. Because the test is on the state
            // itself, calling this twice fails on the second call.
            if (r.Durum is not (RezervasyonDurumu.Opsiyon or RezervasyonDurumu.Onayli))
                throw Hata(DurumAd(r.Durum) + " durumunda giriş yapılamaz.");
            // Early arrival is not allowed here; the check-in date must first be moved to today
            // with RezervasyonKaydet, which reprices the stay.
            if (r.Giris > Bugun) throw Hata("Giriş tarihi " + Tarih.Yaz(r.Giris) + ". Erken giriş için önce rezervasyonun giriş tarihini bugüne alın.");
            if (r.Cikis <= Bugun) throw Hata("Çıkış tarihi geçmiş; rezervasyonu düzenleyin ya da \"Gelmedi\" olarak işaretleyin.");
            var b = Bul<KonaklamaBirim>(r.BirimId, "Birim");
            // Bakimda and Kapali block check-in outright. Kirli only needs kirliOnay.
            if (b.Durum is BirimDurumu.Bakimda or BirimDurumu.Kapali) throw Hata(b.No + " " + BirimDurumAd(b.Durum).ToLowerInvariant() + ". Misafiri başka birime alın.");
            if (b.Durum == BirimDurumu.Kirli && !kirliOnay) throw Hata(b.No + " henüz temizlenmedi. Yine de giriş yapmak için onaylayın.");
            // Any other reservation already checked in to this unit blocks check-in, whatever its
            // dates, so the unit never has two guests staying at the same time.
            var dolu = Db.Rezervasyonlar.AsNoTracking().FirstOrDefault(x => x.Id != r.Id && x.BirimId == r.BirimId
                && x.Durum == RezervasyonDurumu.GirisYapildi);
            if (dolu != null) throw Hata(b.No + " şu an dolu (" + dolu.No + "). Önce o misafirin çıkışını yapın.");
            r.Durum = RezervasyonDurumu.GirisYapildi;
            r.GirisZamani = Simdi;
            Db.SaveChanges();
        });
    }

    /// <summary>Çıkış yap: Ayrıldı; temiz oda Temizlenecek'e düşer. Folyo bakiyesini döndürür.</summary>
    public long CikisYap(int id)
    {
        Yaz("rezervasyon.yaz");
        return Db.Islem(() =>
        {
            var r = Bul<Rezervasyon>(id, "Rezervasyon");
            if (r.Durum != RezervasyonDurumu.GirisYapildi) throw Hata("Yalnız konaklayan misafirin çıkışı yapılır.");
            // Erken ayrılışta çıkış tarihi bugüne çekilir ve konaklama bedeli fiili gecelere göre yeniden hesaplanır.
            if (r.Cikis > Bugun && Bugun > r.Giris)
            {
                r.Cikis = Bugun;
                // A manual price is kept as is. A computed one is repriced for the nights actually
                // stayed. For example, a 5-night stay that leaves after 2 nights is charged for
                // those 2 nights only.
                if (!r.ElleFiyat) r.KonaklamaKurus = FiyatHesapla(r.BirimId, r.Giris, r.Cikis).Toplam;
                // The discount is capped so it never exceeds the reduced stay amount.
                if (r.IndirimKurus > r.KonaklamaKurus) r.IndirimKurus = r.KonaklamaKurus;
            }
            r.Durum = RezervasyonDurumu.CikisYapildi;
            r.CikisZamani = Simdi;
            var b = Bul<KonaklamaBirim>(r.BirimId, "Birim");
            // Only a Temiz unit is set to Kirli and logged. A unit already Kirli, Bakimda or
            // Kapali keeps its state.
            if (b.Durum == BirimDurumu.Temiz)
            {
                b.Durum = BirimDurumu.Kirli;
                Db.TemizlikKayitlari.Add(new TemizlikKaydi
                {
                    BirimId = b.Id, Zaman = Simdi, Gorevli = O.Kullanici.AdSoyad,
                    YeniDurum = BirimDurumu.Kirli, Not = r.No + " çıkışı",
                });
            }
            Db.SaveChanges();
            // The balance is computed from the tracked r, so it reflects the shortened dates and
            // new price. Tahsilat and extras are read after SaveChanges.
            return FolyoHesapla(r).Bakiye;
        });
    }

    /// <summary>İptal / gelmedi — silinmez, durumu ve nedeni kayıtta kalır.</summary>
    public void Iptal(int id, string neden, bool gelmedi = false)
    {
        Yaz("rezervasyon.yaz");
        neden = Temiz(neden, 500);
        // After Temiz, the reason must be at least 3 characters.
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        var r = Bul<Rezervasyon>(id, "Rezervasyon");
        if (r.Durum is not (RezervasyonDurumu.Opsiyon or RezervasyonDurumu.Onayli))
            throw Hata(DurumAd(r.Durum) + " durumundaki rezervasyon iptal edilemez.");
        // No-show is allowed only from the check-in day on. A plain cancellation can be made at
        // any time.
        if (gelmedi && r.Giris > Bugun) throw Hata("Giriş günü gelmeden \"Gelmedi\" işaretlenemez.");
        // The reservation row stays. FolyoHesapla and Satirlar then count its stay, discount and
        // extras as zero, while payments already taken remain and show as a negative balance.
        r.Durum = gelmedi ? RezervasyonDurumu.Gelmedi : RezervasyonDurumu.Iptal;
        r.IptalNedeni = neden;
        Db.SaveChanges();
    }

    /// <summary>Oda değişikliği. Folyodaki hareketler aynı rezervasyonda kaldığı için geçmiş bozulmaz;
    /// yalnız BirimId değişir. Yeni birim için çakışma denetimi yapılır.</summary>
    public void OdaDegistir(int id, int yeniBirimId, string neden)
    {
        Yaz("rezervasyon.yaz");
        Db.Islem(() =>
        {
            var r = Bul<Rezervasyon>(id, "Rezervasyon");
            if (!Etkin.Contains(r.Durum)) throw Hata("Bu rezervasyonda oda değiştirilemez.");
            var b = Bul<KonaklamaBirim>(yeniBirimId, "Birim");
            // An inactive, closed or under-maintenance unit is refused. A Kirli unit is accepted.
            if (!b.Aktif || b.Durum is BirimDurumu.Kapali or BirimDurumu.Bakimda) throw Hata(b.No + " şu an kullanılamaz (" + BirimDurumAd(b.Durum) + ").");
            if (r.Yetiskin + r.Cocuk > b.Kapasite + b.EkYatak) throw Hata(b.No + " kapasitesi yetmez.");
            // For a guest already staying, the clash check starts from today (or the check-in day,
            // if later), because the past nights were spent in the old unit. For example, with
            // Giris on the 1st, today the 5th and Cikis the 8th, [5th, 8th) is checked in the new
            // unit.
            var denetle = r.Durum == RezervasyonDurumu.GirisYapildi ? (Bugun > r.Giris ? Bugun : r.Giris) : r.Giris;
            CakismaDenetle(r.Id, b.Id, denetle, r.Cikis);
            var eski = Bul<KonaklamaBirim>(r.BirimId, "Birim");
            // The old unit is marked Kirli and logged only if the guest was actually staying in it
            // and it was Temiz. For a booking not yet checked in, the old unit is left as it is.
            if (r.Durum == RezervasyonDurumu.GirisYapildi && eski.Durum == BirimDurumu.Temiz)
            {
                eski.Durum = BirimDurumu.Kirli;
                Db.TemizlikKayitlari.Add(new TemizlikKaydi
                {
                    BirimId = eski.Id, Zaman = Simdi, Gorevli = O.Kullanici.AdSoyad,
                    YeniDurum = BirimDurumu.Kirli, Not = r.No + " oda değişikliği",
                });
            }
            // Only the unit changes. KonaklamaKurus is not repriced, even if the new unit's type
            // or base price differs.
            r.BirimId = b.Id;
            // A dated line with the old and new unit numbers and the reason is added to the note,
            // and the whole note is passed through Temiz with the 2000 limit.
            r.Not = Temiz((r.Not + $"\n{Tarih.Yaz(Simdi)} oda değişikliği {eski.No} → {b.No}: {Temiz(neden, 200)}").Trim(), 2000);
            Db.SaveChanges();
        });
    }

    // ==================== FOLYO ====================

    /// <summary>Rezervasyon folyosu özeti. İptal / gelmedi rezervasyonda konaklama, indirim ve ek hizmet
    /// sıfır sayılır; tahsilatlar kalır.</summary>
    private Folyo FolyoHesapla(Rezervasyon r)
    {
        // Both lists come back in date order, with Id as the tie-breaker, so the folyo lines
        // appear in a stable order.
        var ek = Db.RezervasyonEkstralari.AsNoTracking().Where(x => x.RezervasyonId == r.Id)
            .OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList();
        var tah = Db.KonaklamaTahsilatlari.AsNoTracking().Where(x => x.RezervasyonId == r.Id)
            .OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList();
        // A missing unit or guest is replaced by a "?" placeholder instead of failing, so the
        // folyo still builds.
        var b = Db.Birimler.AsNoTracking().FirstOrDefault(x => x.Id == r.BirimId) ?? new KonaklamaBirim { No = "?" };
        var m = Db.Misafirler.AsNoTracking().FirstOrDefault(x => x.Id == r.MisafirId) ?? new Misafir { AdSoyad = "?" };
        var iptal = r.Durum is RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi;
        var konaklama = iptal ? 0 : r.KonaklamaKurus;
        var indirim = iptal ? 0 : r.IndirimKurus;
        // Cancelled extras are left out. For a cancelled or no-show booking, all extras count as
        // zero.
        var ekToplam = iptal ? 0 : ek.Where(x => !x.Iptal).Sum(x => x.TutarKurus);
        // Payments are counted in every state; only payments marked Iptal are left out.
        var tahToplam = tah.Where(x => !x.Iptal).Sum(x => x.TutarKurus);
        // Total = stay − discount + extras, and the balance is total − paid. For example, 600000 −
        // 50000 + 20000 = 570000 kuruş; with 300000 paid, the balance is 270000. Satirlar repeats
        // this arithmetic in its own query, so the two must change together.
        var toplam = konaklama - indirim + ekToplam;
        return new Folyo(r, b, m, ek, tah, konaklama, indirim, ekToplam, toplam, tahToplam, toplam - tahToplam);
    }

    public Folyo FolyoGetir(int rezervasyonId)
    {
        Gor();
        // Reads the reservation without tracking and builds the folyo from it; nothing is written.
        var r = Db.Rezervasyonlar.AsNoTracking().FirstOrDefault(x => x.Id == rezervasyonId) ?? throw Hata("Rezervasyon bulunamadı.");
        return FolyoHesapla(r);
    }

    /// <summary>Bar/restoran/minibar/otopark gibi ek hizmet folyoya eklenir.</summary>
    public RezervasyonEkstra EkstraEkle(int rezId, DateOnly tarih, string aciklama, long tutar)
    {
        // Extras need the collection permission, not the pricing one.
        Yaz("konaklama.tahsilat"); // gelir hareketidir
        var r = Bul<Rezervasyon>(rezId, "Rezervasyon");
        if (r.Durum is RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi)
            throw Hata("İptal edilmiş rezervasyona ek hizmet eklenemez.");
        aciklama = Temiz(aciklama, 200);
        if (aciklama == "") throw Hata("Ek hizmetin açıklamasını yazın.");
        if (tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        // The lock is checked against the service date, not against the reservation's dates.
        KilitDenetle(tarih); // dönem kilidi
        var v = Db.RezervasyonEkstralari.Add(new RezervasyonEkstra { RezervasyonId = r.Id, Tarih = tarih, Aciklama = aciklama, TutarKurus = tutar }).Entity;
        Db.SaveChanges();
        return v;
    }

    /// <summary>Ek hizmeti iptal et (silinmez, işaretlenir).</summary>
    public void EkstraIptal(int id)
    {
        // The reservation's state is not checked, and the lock is tested against the extra's own
        // date. Calling this on an extra that is already cancelled just sets the flag again.
        Yaz("konaklama.tahsilat");
        var v = Bul<RezervasyonEkstra>(id, "Ek hizmet");
        KilitDenetle(v.Tarih);
        v.Iptal = true;
        Db.SaveChanges();
    }

    /// <summary>Folyoya tahsilat. İleri tarihli, kilitli dönemdeki, iptal edilmiş rezervasyona ya da
    /// folyo toplamını çok aşan tahsilat girilemez.</summary>
    public KonaklamaTahsilat TahsilatEkle(int rezId, DateOnly tarih, long tutar, TahsilatYontemi yontem, string aciklama)
    {
        Yaz("konaklama.tahsilat");
        var r = Bul<Rezervasyon>(rezId, "Rezervasyon");
        if (tutar <= 0) throw Hata("Tahsilat tutarı sıfırdan büyük olmalı.");
        // Payments dated in the future are rejected; the check is against Bugun.
        if (tarih > Bugun) throw Hata("İleri tarihli tahsilat girilemez.");
        KilitDenetle(tarih);
        // The folyo is built before the payment is added, so Odenen holds only the earlier
        // payments.
        var f = FolyoHesapla(r);
        if (r.Durum is RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi)
            throw Hata("İptal edilmiş rezervasyona tahsilat girilemez (alınmış kapora için gider / iade kaydını muhasebeden yapın).");
        // The ceiling is one and a half times the folyo total plus a fixed 100_000_00 kuruş. For
        // example, a total of 400000 allows payments up to 400000 + 200000 + 10000000 = 10600000
        // kuruş in all.
        if (f.Odenen + tutar > f.Toplam + f.Toplam / 2 + 100_000_00)
            throw Hata("Tahsilat folyo toplamını çok aşıyor; tutarı kontrol edin.");
        var v = Db.KonaklamaTahsilatlari.Add(new KonaklamaTahsilat
        {
            RezervasyonId = r.Id, Tarih = tarih, TutarKurus = tutar, Yontem = yontem, Aciklama = Temiz(aciklama, 300),
        }).Entity;
        Db.SaveChanges();
        return v;
    }

    /// <summary>Tahsilat iptali; iptal nedeni zorunlu, kilitli dönemdeki tahsilat iptal edilemez.</summary>
    public void TahsilatIptal(int id, string neden)
    {
        Yaz("konaklama.tahsilat");
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        var v = Bul<KonaklamaTahsilat>(id, "Tahsilat");
        // A payment already cancelled returns without changes, but only after the reason has been
        // validated, so the original IptalNedeni is never overwritten.
        if (v.Iptal) return;
        KilitDenetle(v.Tarih);
        v.Iptal = true;
        v.IptalNedeni = neden;
        Db.SaveChanges();
    }

    // ==================== GİDER ====================

    public List<KonaklamaGider> Giderler(DateOnly? bas = null, DateOnly? bit = null)
    {
        // Expenses have their own view permission, so a user may see bookings without seeing
        // costs. Both date bounds are inclusive.
        O.Gor("konaklama", "konaklama.gider");
        IQueryable<KonaklamaGider> q = Db.KonaklamaGiderleri.AsNoTracking();
        if (bas.HasValue) q = q.Where(x => x.Tarih >= bas.Value);
        if (bit.HasValue) q = q.Where(x => x.Tarih <= bit.Value);
        return q.OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).ToList();
    }

    /// <summary>Konaklama işletmesinin giderleri; kendi yetkisi (konaklama.gider) ile yazılır.</summary>
    public KonaklamaGider GiderKaydet(KonaklamaGider g)
    {
        Yaz("konaklama.gider");
        if (g.TutarKurus <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        if (string.IsNullOrWhiteSpace(g.Kategori)) throw Hata("Kategori seçin.");
        // The new date must be in an open period.
        KilitDenetle(g.Tarih);
        var v = g.Id == 0 ? Db.KonaklamaGiderleri.Add(new KonaklamaGider()).Entity
            : Bul<KonaklamaGider>(g.Id, "Gider");
        if (v.Iptal) throw Hata("İptal edilmiş gider değiştirilemez.");
        // When an expense is edited, its stored date must also be in an open period. This stops a
        // locked expense from being moved out of a locked period.
        if (g.Id != 0) KilitDenetle(v.Tarih);
        v.Tarih = g.Tarih;
        v.Kategori = Temiz(g.Kategori, 80);
        v.TutarKurus = g.TutarKurus;
        v.Aciklama = Temiz(g.Aciklama, 500);
        Db.SaveChanges();
        return v;
    }

    /// <summary>Gider iptal — silinmez, işaretlenir (denetim izi).</summary>
    public void GiderIptal(int id)
    {
        Yaz("konaklama.gider");
        var v = Bul<KonaklamaGider>(id, "Gider");
        // The lock is tested against the expense's own date before it is flagged.
        KilitDenetle(v.Tarih);
        v.Iptal = true;
        Db.SaveChanges();
    }

    // ==================== REZERVASYON LİSTESİ ====================

    /// <summary>Rezervasyon listesi; tarih aralığı, durum ve misafire göre süzülür (en çok 5000 satır).</summary>
    public List<RezSatir> Rezervasyonlar(DateOnly? bas = null, DateOnly? bit = null, RezervasyonDurumu? durum = null,
        int? misafirId = null)
    {
        Gor();
        IQueryable<Rezervasyon> q = Db.Rezervasyonlar.AsNoTracking();
        // The filter keeps stays that overlap the range. A stay that checks out on bas is left
        // out; bit is inclusive for the check-in day.
        if (bas.HasValue) q = q.Where(r => r.Cikis > bas.Value);
        if (bit.HasValue) q = q.Where(r => r.Giris <= bit.Value);
        if (durum.HasValue) q = q.Where(r => r.Durum == durum.Value);
        if (misafirId.HasValue) q = q.Where(r => r.MisafirId == misafirId.Value);
        // Newest check-ins come first, with a cap of 5000 rows.
        var l = q.OrderByDescending(r => r.Giris).ThenByDescending(r => r.Id).Take(5000).ToList();
        return Satirlar(l);
    }

    /// <summary>Rezervasyonlara birim no, misafir adı, folyo toplamı, ödenen ve bakiye eklenir.</summary>
    private List<RezSatir> Satirlar(List<Rezervasyon> l)
    {
        // An empty list returns early, so no Contains query with an empty id list is sent.
        if (l.Count == 0) return [];
        var ids = l.Select(r => r.Id).ToList();
        var bIds = l.Select(r => r.BirimId).Distinct().ToList();
        var mIds = l.Select(r => r.MisafirId).Distinct().ToList();
        // Units, guests, extras and payments are each loaded in one query for the whole list and
        // then looked up in memory per row.
        var b = Db.Birimler.AsNoTracking().Where(x => bIds.Contains(x.Id)).ToDictionary(x => x.Id, x => x.No);
        var m = Db.Misafirler.AsNoTracking().Where(x => mIds.Contains(x.Id)).ToDictionary(x => x.Id, x => x.AdSoyad);
        var ek = Db.RezervasyonEkstralari.AsNoTracking().Where(x => ids.Contains(x.RezervasyonId) && !x.Iptal)
            .Select(x => new { x.RezervasyonId, x.TutarKurus }).ToList()
            .GroupBy(x => x.RezervasyonId).ToDictionary(g => g.Key, g => g.Sum(x => x.TutarKurus));
        var od = Db.KonaklamaTahsilatlari.AsNoTracking().Where(x => ids.Contains(x.RezervasyonId) && !x.Iptal)
            .Select(x => new { x.RezervasyonId, x.TutarKurus }).ToList()
            .GroupBy(x => x.RezervasyonId).ToDictionary(g => g.Key, g => g.Sum(x => x.TutarKurus));
        return l.Select(r =>
        {
            // This uses the same rules as FolyoHesapla: cancelled and no-show bookings have a
            // total of 0 but keep their payments.
            var toplam = r.Durum is RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi ? 0
                : r.KonaklamaKurus - r.IndirimKurus + ek.GetValueOrDefault(r.Id);
            var odenen = od.GetValueOrDefault(r.Id);
            return new RezSatir(r, b.GetValueOrDefault(r.BirimId, "?"), m.GetValueOrDefault(r.MisafirId, "?"),
                toplam, odenen, toplam - odenen);
        }).ToList();
    }

    // ==================== TAKVİM / DOLULUK ====================

    /// <summary>Birim × tarih takvim verisi; `gun` 1–62 arasına sınırlanır.</summary>
    public List<TakvimSatir> Takvim(DateOnly bas, int gun)
    {
        Gor();
        // For example, gun 100 becomes 62, and 0 or a negative value becomes 1. The window is
        // [bas, bas + gun).
        gun = Math.Clamp(gun, 1, 62);
        var bit = bas.AddDays(gun);
        var birimler = Db.Birimler.AsNoTracking().Where(b => b.Aktif).OrderBy(b => b.No).ToList();
        // Checked-out stays are included along with active ones, so past occupancy still shows on
        // the calendar. Cancelled and no-show bookings are left out.
        var rez = Satirlar(Db.Rezervasyonlar.AsNoTracking()
            .Where(r => Etkin.Contains(r.Durum) || r.Durum == RezervasyonDurumu.CikisYapildi)
            .Where(r => r.Giris < bit && r.Cikis > bas).ToList());
        // Only active units get a row, so reservations in inactive units do not appear.
        return birimler.Select(b => new TakvimSatir(b, rez.Where(x => x.Rez.BirimId == b.Id).OrderBy(x => x.Rez.Giris)
            .Select(x => new TakvimRez(x.Rez.Id, x.Rez.No, x.Misafir, x.Rez.Giris, x.Rez.Cikis, x.Rez.Durum, x.Bakiye)).ToList())).ToList();
    }

    /// <summary>Verilen tarih aralığında boş olan ve kişi sayısını alan aktif birimler.</summary>
    public List<KonaklamaBirim> BosBirimler(DateOnly giris, DateOnly cikis, int kisi = 1)
    {
        Gor();
        // A unit is busy if any active booking overlaps [giris, cikis) in the half-open sense, so
        // a stay checking out on giris does not block it.
        var dolu = Db.Rezervasyonlar.AsNoTracking()
            .Where(r => Etkin.Contains(r.Durum) && r.Giris < cikis && giris < r.Cikis)
            .Select(r => r.BirimId).Distinct().ToList();
        // Only Kapali units are excluded by state, so Kirli and Bakimda units can appear as free.
        return Db.Birimler.AsNoTracking()
            .Where(b => b.Aktif && b.Durum != BirimDurumu.Kapali && !dolu.Contains(b.Id) && b.Kapasite + b.EkYatak >= kisi)
            .OrderBy(b => b.No).ToList();
    }

    /// <summary>Günün özeti: bugün gelecekler, çıkışı gelmiş konaklayanlar, konaklayanlar,
    /// temizlenecek birimler ve bu gece boş birim sayısı.</summary>
    public GunOzet Bugunku()
    {
        Gor();
        // The query takes active bookings that have started and either end today or later, or are
        // still checked in past their checkout date.
        var w = Satirlar(Db.Rezervasyonlar.AsNoTracking()
            .Where(r => Etkin.Contains(r.Durum) && r.Giris <= Bugun && (r.Cikis >= Bugun || r.Durum == RezervasyonDurumu.GirisYapildi))
            .ToList());
        // Arrivals due today that have not checked in yet.
        var bekleyen = w.Where(x => x.Rez.Giris == Bugun && x.Rez.Durum != RezervasyonDurumu.GirisYapildi).ToList();
        // Guests still checked in whose checkout day is today or already past.
        var ayrilan = w.Where(x => x.Rez.Durum == RezervasyonDurumu.GirisYapildi && x.Rez.Cikis <= Bugun).ToList();
        var kalan = w.Where(x => x.Rez.Durum == RezervasyonDurumu.GirisYapildi).ToList();
        var birimler = Db.Birimler.AsNoTracking().Where(b => b.Aktif).ToList();
        // Checkout is exclusive, so a stay ending today does not occupy tonight.
        var doluBugece = w.Where(x => x.Rez.Cikis > Bugun).Select(x => x.Rez.BirimId).ToHashSet();
        // The free count covers active units that are not Kapali and have no booking tonight;
        // Kirli and Bakimda units are counted as free.
        return new GunOzet(bekleyen, ayrilan, kalan,
            birimler.Where(b => b.Durum == BirimDurumu.Kirli).OrderBy(b => b.No).ToList(),
            birimler.Count(b => b.Durum != BirimDurumu.Kapali && !doluBugece.Contains(b.Id)));
    }

    /// <summary>Doluluk raporu — gün gün (müsait / dolu) + o günkü konaklama gelir payı.
    /// Rezervasyonun net konaklama bedeli [Giriş, Çıkış) gecelerine eşit bölünür; kalan kuruş son geceye
    /// eklenir.</summary>
    public DolulukOzet Doluluk(DateOnly bas, DateOnly bit)
    {
        Gor();
        if (bit < bas) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // The range may span at most 731 days, and both ends are inclusive.
        if (bit.DayNumber - bas.DayNumber > 731) throw Hata("En çok 2 yıllık doluluk hesaplanır.");
        // The count of active, not-closed units is passed to every day in the report as its unit
        // count.
        var birimSayisi = Db.Birimler.AsNoTracking().Count(b => b.Aktif && b.Durum != BirimDurumu.Kapali);
        var bGun = birimSayisi;
        // son is one day after bit, so Giris < son includes stays that start on bit.
        var son = bit.AddDays(1);
        // Only Onayli, GirisYapildi and CikisYapildi bookings count. Opsiyon, cancelled and
        // no-show bookings add neither occupancy nor revenue.
        var rezler = Db.Rezervasyonlar.AsNoTracking()
            .Where(r => (r.Durum == RezervasyonDurumu.Onayli || r.Durum == RezervasyonDurumu.GirisYapildi
                        || r.Durum == RezervasyonDurumu.CikisYapildi)
                && r.Giris < son && r.Cikis > bas)
            .Select(r => new { r.Giris, r.Cikis, Net = r.KonaklamaKurus - r.IndirimKurus }).ToList();
        var gelir = new Dictionary<DateOnly, (int Dolu, long Kurus)>();
        foreach (var r in rezler)
        {
            var gece = r.Cikis.DayNumber - r.Giris.DayNumber;
            if (gece <= 0) continue;
            // Integer division spreads the net amount evenly, and the remainder goes to the last
            // night. For example, 1000 kuruş over 3 nights gives 333, 333 and 334.
            var pay = r.Net / gece;
            var kalan = r.Net - pay * gece;
            for (var i = 0; i < gece; i++)
            {
                var tarih = r.Giris.AddDays(i);
                // The share is computed over the whole stay, and nights outside [bas, bit] are
                // then dropped, so a stay crossing the edge contributes only its in-range nights.
                if (tarih < bas || tarih > bit) continue;
                var buGun = pay + (i == gece - 1 ? kalan : 0);
                // Each in-range night adds one occupied unit and that night's share to the day's
                // totals.
                gelir[tarih] = gelir.TryGetValue(tarih, out var o) ? (o.Dolu + 1, o.Kurus + buGun) : (1, buGun);
            }
        }
        var liste = new List<DolulukGun>();
        for (var gun = bas; gun <= bit; gun = gun.AddDays(1))
        {
            // A day with no stays falls back to the default tuple, which is zero occupied and zero
            // revenue.
            var g = gelir.GetValueOrDefault(gun);
            liste.Add(new DolulukGun(gun, bGun, g.Dolu, g.Kurus));
        }
        return new DolulukOzet(liste, liste.Sum(x => x.Musait), liste.Sum(x => x.Dolu), liste.Sum(x => x.Gelir));
    }

    // ==================== TEMİZLİK KAYDI ====================

    /// <summary>Kat hizmetleri defteri (oda başına durum geçmişi)</summary>
    public List<TemizlikKaydi> TemizlikGecmisi(int? birimId = null, int adet = 300)
    {
        Gor();
        IQueryable<TemizlikKaydi> q = Db.TemizlikKayitlari.AsNoTracking();
        if (birimId.HasValue) q = q.Where(x => x.BirimId == birimId.Value);
        // Newest entries come first, limited to adet rows, optionally for a single unit.
        return q.OrderByDescending(x => x.Zaman).Take(adet).ToList();
    }

    // ==================== ÖRNEK VERİ ====================

    /// <summary>Hiç birimi olmayan firmada 5 örnek birim oluşturur; oluşturulan birim sayısını döndürür.</summary>
    public int OrnekKur()
    {
        Yaz("konaklama.fiyat");
        // The emptiness check counts inactive units too, so any unit at all blocks the sample
        // setup.
        if (Db.Birimler.Any()) throw Hata("Örnek birimler yalnız hiç birim tanımlanmamış firmada oluşturulur.");
        return Db.Islem(() =>
        {
            var listem = new List<KonaklamaBirim>();
            // Prices are in kuruş; for example, 2_000_00L is 2,000.00 a night.
            foreach (var (no, tip, kap, ek, gece) in new[]
            {
                ("101", "Standart oda", 2, 1, 2_000_00L), ("102", "Standart oda", 2, 1, 2_000_00L),
                ("103", "Aile odası", 4, 1, 3_200_00L), ("201", "Standart oda", 2, 0, 2_100_00L),
                ("202", "Suit", 3, 1, 4_500_00L),
            })
                listem.Add(Db.Birimler.Add(new KonaklamaBirim { No = no, Tip = tip, Kat = no[..1], Kapasite = kap,
                    EkYatak = ek, GecelikKurus = gece, Aciklama = "Örnek birim — kendi odalarınızla değiştirin." })
                    .Entity);
            // All five units are saved by a single SaveChanges inside Db.Islem, and the count of
            // created units is returned.
            Db.SaveChanges();
            return listem.Count;
        });
    }
}
