/*
 * Manages rental units, drivers and rental contracts, and reports occupancy. A contract goes from
 * Rezerve to Aktif through CikisYap and then to Kapandi through DonusYap, or from Rezerve to
 * Iptal. Alongside it the unit goes from Musait to Kirada at checkout, then back to Musait or to
 * Bakimda at return, and BakimBitti releases Bakimda. Price fields are copied from the unit when
 * the reservation is saved. At return, Hesapla recomputes days and charges and, when accounting is
 * open and permitted, MuhasebeServisi writes a sales document and an optional collection.
 * Reservation, checkout and return run their checks and saves inside Db.Islem.
 */
using System.Globalization;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Araç ve ekipman kiralama — rent-a-car / makine kiralama.
///
/// Birimler, sürücüler, rezervasyon, çıkış, dönüş ve doluluk. Rezervasyonda
/// tahsilat açılmaz; satış belgesi ve varsa tahsilat dönüşte, sözleşme
/// kapanırken yazılır.
/// </summary>
public sealed class KiralamaServisi : ServisTemeli
{
    /// <summary>
    /// Settings key read by MinEhliyetYili and written by MinEhliyetYiliYaz.
    /// </summary>
    public const string MinEhliyetAnahtar = "kira.min_ehliyet_yil";

    public KiralamaServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Session permission checks for the "kiralama" module: Gor guards the listing methods and Yaz
    /// guards driver and contract writes. Price-related actions check "kira.fiyat" directly.
    /// </summary>
    private void Gor() => O.Gor("kiralama", "kira.gor");
    private void Yaz() => O.Yaz("kiralama", "kira.yaz");

    /// <summary>
    /// Any value not listed, Iptal included, falls through to "İptal".
    /// </summary>
    public static string DurumAd(KiraDurumu d) => d switch
    {
        KiraDurumu.Rezerve => "Rezerve", KiraDurumu.Aktif => "Kirada",
        KiraDurumu.Kapandi => "Kapandı", _ => "İptal",
    };
    public static string BirimDurumAd(KiralikDurumu d) => d switch
    {
        KiralikDurumu.Musait => "Müsait", KiralikDurumu.Kirada => "Kirada",
        KiralikDurumu.Bakimda => "Bakımda", _ => "Pasif",
    };

    /// <summary>Kiralanan gün sayısı — en az 1 gün.</summary>
    public static int GunSay(DateTime bas, DateTime bit)
    {
        // 59 dakikalık gecikme toleransı: 24 saat 59 dakikaya kadar 1 gün sayılır.
        double dk = (bit - bas).TotalMinutes;
        // Trace: 1499 minutes gives (1499-59)/1440 = 1, so 1 day. 1500 minutes gives ceiling of
        // 1441/1440 = 2 days. 2880 minutes (48 h) gives ceiling of 1.96 = 2. Zero or negative
        // spans still return 1.
        return Math.Max(1, (int)Math.Ceiling((dk - 59) / 1440.0));
    }

    // --- birimler ------------------------------------------------------

    public KiralikBirim BirimKaydet(KiralikBirim b)
    {
        // Saving a unit needs the "kira.fiyat" write right, not the general Yaz right, because it
        // sets prices.
        O.Yaz("kiralama", "kira.fiyat");
        // The code is upper-cased and stripped to letters and digits, so "34 ab-123" becomes
        // "34AB123". A null code counts as empty and fails the length check.
        string kod = new(((b.Kod ?? "").ToUpperInvariant()).Where(char.IsLetterOrDigit).ToArray());
        if (kod.Length < 2) throw Hata("Plaka / seri no yazın.");
        if (string.IsNullOrWhiteSpace(b.Ad)) throw Hata("Birim adını yazın.");
        if (b.GunlukKurus <= 0) throw Hata("Günlük fiyatı yazın.");
        if (b.DepozitoKurus < 0 || b.FazlaKmKurus < 0 || b.GunlukKmSiniri < 0
            || b.KdvOran is < 0 or > 100 || b.Sayac < 0)
            throw Hata("Değerlerden biri geçersiz.");
        // Uniqueness is tested on the normalized code, and the record's own Id is excluded so an
        // update does not collide with itself.
        if (Db.KiralikBirimler.Any(x => x.Kod == kod && x.Id != b.Id))
            throw Hata($"{kod} zaten kayıtlı.");

        // Id 0 adds a new tracked entity; any other Id loads the existing one. The status checks
        // below compare against this stored status.
        var e = b.Id == 0 ? Db.KiralikBirimler.Add(new KiralikBirim()).Entity : Bul<KiralikBirim>(b.Id, "Birim");
        // Kiradaki birimin durumu yalnız dönüşle, kirada durumu yalnız çıkışla değişir.
        if (e.Durum == KiralikDurumu.Kirada && b.Durum != KiralikDurumu.Kirada)
            throw Hata("Kiradaki birimin durumu dönüşle değişir.");
        if (b.Durum == KiralikDurumu.Kirada && e.Durum != KiralikDurumu.Kirada)
            throw Hata("Kirada durumu çıkışla verilir.");

        e.Kod = kod;
        e.Ad = Temiz(b.Ad, 120);
        e.Tur = Temiz(b.Tur, 40);
        e.Sinif = Temiz(b.Sinif, 40);
        e.GunlukKurus = b.GunlukKurus;
        e.DepozitoKurus = b.DepozitoKurus;
        e.GunlukKmSiniri = b.GunlukKmSiniri;
        e.FazlaKmKurus = b.FazlaKmKurus;
        e.KdvOran = b.KdvOran;
        // Sayaç yalnız artar — elle daha küçük yazılsa bile eski değer korunur.
        e.Sayac = Math.Max(e.Sayac, b.Sayac);
        // Any status other than Kirada, such as Bakimda or Pasif, can be set here while the unit
        // is not rented.
        e.Durum = b.Durum;
        e.Not = Temiz(b.Not, 500);
        Db.SaveChanges();
        return e;
    }

    public List<KiralikBirim> Birimler(bool hepsi = false)
    {
        Gor();
        // With hepsi false, Pasif units are hidden. Doluluk passes true so passive units still
        // appear in reports.
        return [.. Db.KiralikBirimler.AsNoTracking().Where(x => hepsi || x.Durum != KiralikDurumu.Pasif)
            .OrderBy(x => x.Tur).ThenBy(x => x.Kod)];
    }

    // --- sözleşmeler ---------------------------------------------------

    /// <summary>Aynı birimde tarih aralığı örtüşen açık rezervasyon ya da kira varsa
    /// hata verir.</summary>
    private void Cakisma(int birimId, DateTime bas, DateTime bit, int? haric)
    {
        // Only Rezerve and Aktif contracts block, and the test uses planned end, not actual
        // return. Intervals touch without clashing: an existing 10:00–18:00 booking and a new
        // 18:00–20:00 one give 18 < 18 false. A null haric compares against 0, so nothing is
        // excluded for new records.
        var c = Db.KiraSozlesmeleri.AsNoTracking().FirstOrDefault(x => x.BirimId == birimId
            && x.Id != (haric ?? 0)
            && (x.Durum == KiraDurumu.Rezerve || x.Durum == KiraDurumu.Aktif)
            && x.Baslangic < bit && x.PlanlananBitis > bas);
        if (c != null) throw Hata(
            $"Birim bu tarihlerde dolu ({c.No}: {c.Baslangic:dd.MM HH\\:mm} – {c.PlanlananBitis:dd.MM HH\\:mm}).");
    }

    /// <summary>Bu yaştan düşük ehliyetlinin kira sözleşmesi açılamaz
    /// (0 = denetim yok, varsayılan 2). Yazılıma gömülmüyor — ayar.</summary>
    public int MinEhliyetYili() => Math.Clamp(Db.AyarSayi(MinEhliyetAnahtar, 2), 0, 30);

    public void MinEhliyetYiliYaz(int yil)
    {
        Yaz();
        // Same range as the clamp applied on read.
        if (yil is < 0 or > 30) throw Hata("En az ehliyet yılı 0–30 olmalı.");
        Db.AyarYaz(MinEhliyetAnahtar, yil.ToString());
        // The audit entry is added before SaveChanges, so it is saved together with the setting.
        Db.Kaydet("kira.min_ehliyet", "Ayar", MinEhliyetAnahtar, yil.ToString());
        Db.SaveChanges();
    }

    /// <summary>
    /// Name key for driver matching: trims, lower-cases with Turkish rules ("I" becomes "ı", "İ"
    /// becomes "i") and collapses runs of spaces. For example, "  KIRMIZI   ARAÇ " becomes "kırmızı
    /// araç".
    /// </summary>
    private static string Ad(string? s) => string.Join(' ',
        (s ?? "").Trim().ToLower(new CultureInfo("tr-TR")).Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Ehliyet numarasının yalnız son dört hanesi gösterilir.</summary>
    public static string Maske(string? no)
    {
        if (string.IsNullOrWhiteSpace(no)) return "";
        string t = no.Trim();
        // Trims first, so "123456" becomes "**3456". Values of four characters or fewer all show
        // "****".
        return t.Length > 4 ? new string('*', t.Length - 4) + t[^4..] : "****";
    }

    public KiraSurucu SurucuKaydet(KiraSurucu g)
    {
        Yaz();
        string ad = Temiz(g.AdSoyad, 120);
        if (ad.Length < 3) throw Hata("Sürücünün adını soyadını yazın.");
        // Called only to confirm the linked customer exists; Bul's result is discarded.
        if (g.CariId is { } cid) Bul<Cari>(cid, "Müşteri");
        if (g.EhliyetTarihi is { } eh && eh > Bugun) throw Hata("Ehliyet tarihi bugünden ileri olamaz.");
        // Blacklisting needs a reason of at least three characters after Temiz.
        if (g.KaraListe && Temiz(g.KaraNeden, 300).Length < 3) throw Hata("Kara liste nedenini yazın.");
        // All drivers are loaded and compared in memory, because the match goes through the C# Ad
        // normalizer, which a database query cannot use.
        if (Db.KiraSuruculeri.AsNoTracking().ToList().Any(x => x.Id != g.Id && Ad(x.AdSoyad) == Ad(ad)))
            throw Hata("Bu adla kayıtlı sürücü var.");

        var e = g.Id == 0 ? Db.KiraSuruculeri.Add(new KiraSurucu()).Entity : Bul<KiraSurucu>(g.Id, "Sürücü");
        e.AdSoyad = ad;
        e.CariId = g.CariId;
        e.Telefon = Temiz(g.Telefon, 40);
        e.EhliyetSinif = Temiz(g.EhliyetSinif, 20);
        e.EhliyetTarihi = g.EhliyetTarihi;
        e.EhliyetNo = Temiz(g.EhliyetNo, 40);
        e.KaraListe = g.KaraListe;
        // Removing a driver from the blacklist clears the stored reason.
        e.KaraNeden = g.KaraListe ? Temiz(g.KaraNeden, 300) : "";
        e.Not = Temiz(g.Not, 1000);
        Db.SaveChanges();
        return e;
    }

    public List<KiraSurucu> Suruculer()
    {
        Gor();
        return [.. Db.KiraSuruculeri.AsNoTracking().OrderBy(x => x.AdSoyad)];
    }

    /// <summary>Kara liste + minimum ehliyet denetimi. Rezervasyonda çağrılır.</summary>
    public void SurucuDenetle(string surucu, DateOnly tarih)
    {
        if (string.IsNullOrWhiteSpace(surucu)) return;
        // Drivers are matched by the normalized name, so case and spacing differences still find
        // the record.
        string a = Ad(surucu);
        var s = Db.KiraSuruculeri.AsNoTracking().ToList().FirstOrDefault(x => Ad(x.AdSoyad) == a);
        if (s == null) return; // kayıtsız sürücü denetlenmez
        if (s.KaraListe) throw Hata($"{s.AdSoyad} kara listede: {s.KaraNeden}");
        int min = MinEhliyetYili();
        // The licence age is checked on the reservation start date. A licence issued one year and
        // eleven months before the start, with min 2, gives AddYears(2) after the start and is
        // rejected. A driver with no licence date passes.
        if (min > 0 && s.EhliyetTarihi is { } eh && eh.AddYears(min) > tarih)
            throw Hata($"{s.AdSoyad} ehliyeti {min} yıllık değil (ehliyet tarihi {Tarih.Yaz(eh)}).");
    }

    public KiraSozlesme Rezerve(KiraSozlesme g)
    {
        Yaz();
        var b = Bul<KiralikBirim>(g.BirimId, "Birim");
        Bul<Cari>(g.CariId, "Müşteri");
        // Geçmişe rezervasyon açılamaz — bir saatlik fark tolere edilir.
        if (b.Durum == KiralikDurumu.Pasif) throw Hata($"{b.Kod} pasif.");
        if (g.PlanlananBitis <= g.Baslangic) throw Hata("Dönüş, çıkıştan sonra olmalı.");
        // The past-start check applies only to new reservations; an existing one can be edited
        // after its start has passed.
        if (g.Id == 0 && g.Baslangic < Simdi.AddHours(-1)) throw Hata("Geçmiş tarihe rezervasyon açılamaz.");
        // A discount needs "kira.fiyat"; negative values are later floored to 0.
        if (g.IndirimKurus != 0) O.Yaz("kiralama", "kira.fiyat");
        SurucuDenetle(g.Surucu, DateOnly.FromDateTime(g.Baslangic));
        return Db.Islem(() =>
        {
            int birimId = b.Id;
            DateTime bas = g.Baslangic, bit = g.PlanlananBitis;
            // On an edit, the contract's own Id is excluded so moving its dates does not clash
            // with itself.
            int? haric = g.Id == 0 ? null : g.Id;
            Cakisma(birimId, bas, bit, haric);
            var e = g.Id == 0
                ? Db.KiraSozlesmeleri.Add(new KiraSozlesme { No = Db.SiradakiNo("KS") }).Entity
                : Bul<KiraSozlesme>(g.Id, "Sözleşme");
            // On an edit, any contract that has left Rezerve is rejected.
            if (e.Durum != KiraDurumu.Rezerve) throw Hata("Yalnız rezervasyon değiştirilebilir.");
            e.BirimId = b.Id;
            e.CariId = g.CariId;
            e.Surucu = Temiz(g.Surucu, 120);
            e.Baslangic = g.Baslangic;
            e.PlanlananBitis = g.PlanlananBitis;
            // Fiyat rezervasyon anında birimden alınır.
            e.GunlukKurus = b.GunlukKurus;
            e.DepozitoKurus = b.DepozitoKurus;
            e.IndirimKurus = Math.Max(0, g.IndirimKurus);
            e.Gun = GunSay(g.Baslangic, g.PlanlananBitis);
            // Trace: 3 days × 50000 kuruş − 20000 discount = 130000 kuruş, floored at 0. The
            // deposit is never part of the total.
            e.ToplamKurus = Math.Max(0, e.Gun * e.GunlukKurus - e.IndirimKurus);
            Db.SaveChanges();
            return e;
        });
    }

    /// <summary>Çıkış: rezervasyon kiraya çevrilir, başlangıç sayacı ve yakıt alınır.</summary>
    public void CikisYap(int id, int sayac, string? yakit, string? not, bool depozitoAlindi)
    {
        Yaz();
        Db.Islem(() =>
        {
            var k = Bul<KiraSozlesme>(id, "Sözleşme");
            if (k.Durum != KiraDurumu.Rezerve) throw Hata("Yalnız rezervasyondan çıkış yapılır.");
            var b = Bul<KiralikBirim>(k.BirimId, "Birim");
            // A reserved unit that is in Bakimda cannot be checked out until BakimBitti makes it
            // Musait.
            if (b.Durum != KiralikDurumu.Musait)
                throw Hata($"{b.Kod} şu an {BirimDurumAd(b.Durum).ToLowerInvariant()}.");
            // The odometer may not go below the unit's last recorded reading.
            if (sayac < b.Sayac) throw Hata($"Sayaç son kayıttan ({b.Sayac}) küçük olamaz.");
            if (k.DepozitoKurus > 0 && !depozitoAlindi) throw Hata("Depozito alınmadan çıkış yapılamaz.");
            // Cikis records the actual departure time, which Hesapla prefers over the planned
            // start.
            k.Cikis = Simdi; k.CikisSayac = sayac; k.CikisYakit = Temiz(yakit, 30);
            k.CikisNot = Temiz(not, 1000); k.DepozitoAlindi = depozitoAlindi;
            k.Durum = KiraDurumu.Aktif;
            b.Durum = KiralikDurumu.Kirada; b.Sayac = sayac;
            Db.SaveChanges();
            // The audit entry follows SaveChanges but runs inside the same Islem call.
            Db.Kaydet("kira.cikis", "KiraSozlesme", k.No, $"{b.Kod} · sayaç {sayac}");
        });
    }

    /// <summary>Dönüş ücreti — dönen sayaç ve varsa hasar ile.</summary>
    public KiraHesap Hesapla(KiraSozlesme k, KiralikBirim b, DateTime donus, int donusSayac,
        long hasar, long ek)
    {
        // Early returns still pay the reserved days. Reserved 3 and returned after 26 hours gives
        // GunSay = 2, so 3 days are charged; a late return at 5 days charges 5.
        int gun = Math.Max(k.Gun, GunSay(k.Cikis ?? k.Baslangic, donus));
        int km = donusSayac - k.CikisSayac;
        // The allowance is the daily limit times the charged days, and a limit of 0 turns off
        // overage. With limit 200, 3 days and 750 km, 150 km are charged at FazlaKmKurus.
        int fazla = b.GunlukKmSiniri > 0 ? Math.Max(0, km - b.GunlukKmSiniri * gun) : 0;
        long fazlaTutar = fazla * b.FazlaKmKurus;
        long kira = gun * k.GunlukKurus;
        // The discount is subtracted once from the combined amount and the total is floored at 0.
        // The deposit is not included.
        return new KiraHesap(gun, kira, fazla, fazlaTutar, hasar, ek, k.IndirimKurus,
            Math.Max(0, kira + fazlaTutar + hasar + ek - k.IndirimKurus));
    }

    public (KiraSozlesme, KiraHesap) DonusYap(int id, int sayac, string? yakit, string? not,
        long hasarKurus = 0, long ekKurus = 0, bool depozitoIade = true,
        int? tahsilatHesapId = null, string yontem = "Nakit")
    {
        Yaz();
        if (hasarKurus < 0 || ekKurus < 0) throw Hata("Tutar geçersiz.");
        if (hasarKurus > 0 || ekKurus > 0) O.Yaz("kiralama", "kira.fiyat");
        return Db.Islem(() =>
        {
            var k = Bul<KiraSozlesme>(id, "Sözleşme");
            if (k.Durum != KiraDurumu.Aktif) throw Hata("Sözleşme kirada değil.");
            var b = Bul<KiralikBirim>(k.BirimId, "Birim");
            // Compared to the contract's checkout reading, not the unit's current counter.
            if (sayac < k.CikisSayac) throw Hata($"Dönüş sayacı çıkıştan ({k.CikisSayac}) küçük olamaz.");
            var h = Hesapla(k, b, Simdi, sayac, hasarKurus, ekKurus);
            k.Donus = Simdi; k.DonusSayac = sayac; k.DonusYakit = Temiz(yakit, 30);
            k.DonusNot = Temiz(not, 1000); k.HasarKurus = hasarKurus; k.EkKurus = ekKurus;
            // Days and total replace the estimate stored at reservation.
            k.Gun = h.Gun; k.ToplamKurus = h.Toplam;
            // Depozito yalnız alındıysa iade edilir.
            k.DepozitoIade = k.DepozitoAlindi && depozitoIade;
            k.Durum = KiraDurumu.Kapandi;
            b.Sayac = sayac;
            // Hasarlı birim bakıma alınır.
            b.Durum = hasarKurus > 0 ? KiralikDurumu.Bakimda : KiralikDurumu.Musait;

            // Muhasebe açıksa dönüşte satış belgesi yazılır; tahsilat hesabı
            // verildiyse belge tutarı kadar tahsilat eklenir.
            if (h.Toplam > 0 && O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
            {
                var m = new MuhasebeServisi(Db, O);
                var kalemler = new List<BelgeKalem>();
                // The discount is netted into the rental line rather than shown as its own line:
                // 150000 rent − 20000 gives a 130000 line.
                long segment = h.Kira - h.Indirim;
                if (segment > 0)
                    kalemler.Add(new BelgeKalem { Aciklama = $"{b.Kod} {b.Ad} kira ({h.Gun} gün)",
                        Miktar = 1, Birim = $"{h.Gun} gün", BirimFiyatKurus = segment, KdvOran = b.KdvOran });
                if (h.FazlaKmTutar > 0)
                    kalemler.Add(new BelgeKalem { Aciklama = $"Fazla kullanım {h.FazlaKm}",
                        Miktar = h.FazlaKm, Birim = "km", BirimFiyatKurus = b.FazlaKmKurus, KdvOran = b.KdvOran });
                if (h.Hasar > 0) kalemler.Add(new BelgeKalem { Aciklama = "Hasar bedeli", Miktar = 1,
                    Birim = "adet", BirimFiyatKurus = h.Hasar, KdvOran = b.KdvOran });
                if (h.Ek > 0) kalemler.Add(new BelgeKalem { Aciklama = "Ek ücret (yakıt / temizlik)", Miktar = 1,
                    Birim = "adet", BirimFiyatKurus = h.Ek, KdvOran = b.KdvOran });
                // KdvDahil is true, so the line prices above are treated as VAT-inclusive.
                var belge = m.BelgeKaydet(new Belge
                {
                    Tur = BelgeTuru.Satis, CariId = k.CariId, Tarih = Bugun,
                    KdvDahil = true, Aciklama = k.No + " " + b.Kod, Kalemler = kalemler,
                }, false);
                k.BelgeId = belge.Id; // sözleşmeden belgeye bağ
                // The collection amount is the document's GenelKurus, not h.Toplam.
                if (tahsilatHesapId is { } hid) // dönüşte eldeki para → hareket
                    m.HareketKaydet(new Hareket { Tur = HareketTuru.Tahsilat, Tarih = Bugun, HesapId = hid,
                        CariId = k.CariId, BelgeId = belge.Id, TutarKurus = belge.GenelKurus,
                        Yontem = Temiz(yontem, 30), Aciklama = k.No });
            }
            // Contract, unit and document link are saved in the same transaction.
            Db.SaveChanges();
            Db.Kaydet("kira.donus", "KiraSozlesme", k.No, $"{b.Kod} · {h.Gun} gün · {Para.Yaz(h.Toplam)}");
            return (k, h);
        });
    }

    public void Iptal(int id, string? neden)
    {
        Yaz();
        var k = Bul<KiraSozlesme>(id, "Sözleşme");
        // Only Rezerve can be cancelled. The unit status is left alone because reserving never
        // changed it.
        if (k.Durum != KiraDurumu.Rezerve) throw Hata("Yalnız rezervasyon iptal edilir.");
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        k.Durum = KiraDurumu.Iptal;
        k.IptalNedeni = neden;
        Db.SaveChanges();
    }

    /// <summary>Bakımı biten birimi müsait yapar.</summary>
    public void BakimBitti(int birimId)
    {
        // Releasing a unit from maintenance needs the "kira.fiyat" right, and only a Bakimda unit
        // can be released.
        O.Yaz("kiralama", "kira.fiyat");
        var b = Bul<KiralikBirim>(birimId, "Birim");
        if (b.Durum != KiralikDurumu.Bakimda) throw Hata("Birim bakımda değil.");
        b.Durum = KiralikDurumu.Musait;
        Db.SaveChanges();
    }

    public List<KiraSozlesme> Sozlesmeler(DateTime? bas = null, DateTime? bit = null, int? birimId = null)
    {
        Gor();
        // Returns contracts of any status whose planned span overlaps the range, newest start
        // first. It uses the planned end, not the actual return.
        return [.. Db.KiraSozlesmeleri.AsNoTracking()
            .Where(x => (birimId == null || x.BirimId == birimId)
                && (bas == null || x.PlanlananBitis >= bas) && (bit == null || x.Baslangic <= bit))
            .OrderByDescending(x => x.Baslangic)];
    }

    /// <summary>Bugün çıkacaklar, bugün dönecekler, gecikenler.</summary>
    public (List<KiraSozlesme> Cikan, List<KiraSozlesme> Dönen, List<KiraSozlesme> Geciken) Bugunku()
    {
        Gor();
        // Today's window is the half-open range from midnight to the next midnight.
        var bas = Bugun.ToDateTime(TimeOnly.MinValue);
        var bit = bas.AddDays(1);
        var acik = Db.KiraSozlesmeleri.AsNoTracking()
            .Where(x => x.Durum == KiraDurumu.Rezerve || x.Durum == KiraDurumu.Aktif).ToList();
        // Overdue means Aktif and more than 59 minutes past the planned end, the same tolerance
        // GunSay uses.
        var geciken = acik.Where(x => x.Durum == KiraDurumu.Aktif && x.PlanlananBitis < Simdi.AddMinutes(-59)).ToList();
        // Notifications, keyed by contract Id, are written only when the user holds "kira.yaz" and
        // the licence allows writing.
        if (O.Var("kira.yaz") && O.Lisans.Yazilabilir)
        {
            foreach (var g in geciken)
                Bildir($"kira.gecikme:{g.Id}", "kira", "Kira dönüşü gecikti", $"{g.No} · planlanan dönüş {g.PlanlananBitis:dd.MM.yyyy HH\\:mm}");
            Db.SaveChanges();
        }
        // Departures are Rezerve contracts starting today; returns are Aktif contracts due today.
        return (acik.Where(x => x.Durum == KiraDurumu.Rezerve && x.Baslangic >= bas && x.Baslangic < bit).ToList(),
            acik.Where(x => x.Durum == KiraDurumu.Aktif && x.PlanlananBitis >= bas && x.PlanlananBitis < bit).ToList(), geciken);
    }

    /// <summary>Tarih aralığı için birim başına dolu gün ve doluluk oranı.</summary>
    public List<BirimDoluluk> Doluluk(DateOnly bas, DateOnly bit)
    {
        Gor();
        var ilk = bas.ToDateTime(TimeOnly.MinValue);
        var son = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Both ends count: bas and bit on the same day give 1.
        int gunSay = bit.DayNumber - bas.DayNumber + 1;
        var kiralar = Db.KiraSozlesmeleri.AsNoTracking()
            .Where(x => x.Durum != KiraDurumu.Iptal && x.Baslangic < son && (x.Donus ?? x.PlanlananBitis) > ilk).ToList();
        return [.. Birimler(true).Select(b =>
        {
            var ks = kiralar.Where(x => x.BirimId == b.Id).ToList();
            // Dolu gün, dönemin gün sayısını geçmez.
            int dolu = ks.Sum(x => Math.Max(0, (int)Math.Ceiling(
                        (((x.Donus ?? x.PlanlananBitis) < son ? (x.Donus ?? x.PlanlananBitis) : son) -
                        (x.Baslangic > ilk ? x.Baslangic : ilk)).TotalDays)));
            return new BirimDoluluk(b, Math.Min(dolu, gunSay), gunSay,
                ks.Where(x => x.Durum == KiraDurumu.Kapandi && x.Donus is { } d && d >= ilk && d < son).Sum(x => x.ToplamKurus));
        })];
    }

    public RaporTablo DolulukRaporu(DateOnly bas, DateOnly bit)
    {
        var t = new RaporTablo
        {
            Baslik = "Kiralama doluluğu",
            AltBaslik = $"{Tarih.Yaz(bas)} – {Tarih.Yaz(bit)}",
            Sutunlar = [new("Kod", SutunTuru.Metin, 1), new("Birim", SutunTuru.Metin, 1.8),
                new("Tür", SutunTuru.Metin, 1), new("Kirada gün", SutunTuru.Sayi, 1, true),
                new("Doluluk %", SutunTuru.Yuzde, 1), new("Gelir", SutunTuru.Para, 1, true)],
        };
        // Row values follow the column order above; the read check happens inside Doluluk.
        foreach (var r in Doluluk(bas, bit))
            t.Satirlar.Add([r.Birim.Kod, r.Birim.Ad, r.Birim.Tur, r.KiraGun, r.Yuzde, r.Gelir]);
        return t;
    }
}
