/*
 * Handles work on lodging reservations after booking: a deposit account kept apart from the folio,
 * early or late surcharges, group bookings, maintenance tickets, a stay-tax rate and monthly
 * report, posting of payments into the general ledger, and day-end closing. Writes usually begin
 * with a permission call, validate input, then persist with SaveChanges, and multi-step writes run
 * inside Db.Islem. Reservation, extra-charge, check-in, cancel and unit-status work is handed to
 * KonaklamaServisi through K. The deposit balance from Depozito drives DepozitoIade and
 * DepozitoIptal, and GunSonuKapat builds its stored snapshot from GunSonuHazirla after cancelling
 * the no-shows. All amounts are integer kuruş.
 */
using System.Globalization;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Ödeme-sonrası servisi: depozito, erken giriş/geç çıkış ücreti, gün sonu, grup rezervasyonu,
/// bakım/arıza, aylık konaklama vergisi raporu ve ön muhasebeye aktarım. Hepsi ayrı sınıfa — KonaklamaServisi şişmesin.</summary>
public sealed class KonaklamaOperasyonServisi : ServisTemeli
{
    public KonaklamaOperasyonServisi(FirmaDb db, Oturum o) : base(db, o) { }
    /// <summary>
    /// Each access constructs a new KonaklamaServisi over the same Db and O, so no state is carried
    /// between uses through it.
    /// </summary>
    private KonaklamaServisi K => new(Db, O);
    /// <summary>
    /// Read-permission check used by the query methods; the write helper below takes the specific
    /// permission key for each operation.
    /// </summary>
    private void Gor() => O.Gor("konaklama", "konaklama.gor");
    private void Yaz(string yetki) => O.Yaz("konaklama", yetki);

    // =================================================================== depozito / kefalet
    /// <summary>Bir rezervasyonun depozito hareketleri + özet. Depozito folyoya dahil
    /// DEĞİLDİR; ayrı bir depozito/kefalet hesabı tutulur.</summary>
    public DepozitoOzet Depozito(int rezId)
    {
        Gor();
        // All rows, cancelled ones included, come back in date then Id order, so the listing is
        // stable and DepozitoIade can take the latest receipt from the end.
        var liste = Db.KonaklamaDepozitolari.AsNoTracking().Where(x => x.RezervasyonId == rezId).OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList();
        // Receipts are rows with neither Iptal nor Iade; the next two sums split non-cancelled
        // Iade rows into cash refunds and offsets. Example: receipts 1000 and 500, refund 300,
        // offset 200 give Kalan 1500 − 300 − 200 = 1000.
        long alinan = liste.Where(x => !x.Iptal && !x.Iade).Sum(x => x.TutarKurus);
        long iade = liste.Where(x => !x.Iptal && x.Iade && !x.Mahsup).Sum(x => x.TutarKurus);
        long mahsup = liste.Where(x => !x.Iptal && x.Iade && x.Mahsup).Sum(x => x.TutarKurus);
        return new DepozitoOzet(alinan, iade, mahsup, alinan - iade - mahsup, liste);
    }

    /// <summary>Depozito/kefalet al. Tahsilatla aynı yöntem alanını kullanır.</summary>
    public KonaklamaDepozito DepozitoAl(int rezId, long tutar, TahsilatYontemi yontem, string aciklama = "")
    {
        Yaz("konaklama.tahsilat");
        var r = Bul<Rezervasyon>(rezId, "Rezervasyon");
        // Deposits are accepted only while the stay is still open; checked-out, cancelled and
        // no-show bookings are refused.
        if (r.Durum is RezervasyonDurumu.CikisYapildi or RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi)
            throw Hata("Bu rezervasyona depozito alınamaz.");
        if (tutar <= 0) throw Hata("Depozito tutarı sıfırdan büyük olmalı.");
        // The lock check uses today, and the row is dated Bugun rather than a caller-supplied
        // date.
        KilitDenetle(Bugun);
        var d = Db.KonaklamaDepozitolari.Add(new KonaklamaDepozito
        {
            RezervasyonId = r.Id, Tarih = Bugun, TutarKurus = tutar, Yontem = yontem,
            Aciklama = Temiz(aciklama, 300), Kaydeden = O.Kullanici.AdSoyad,
        }).Entity;
        Db.SaveChanges();
        return d;
    }

    /// <summary>Depozitoyu iade et veya folyo hesabından mahsup et. Tutar, kalandan fazla olamaz;
    /// mahsupta tutar folyoya tahsilat olarak da işlenir.</summary>
    public void DepozitoIade(int rezId, long tutar, bool mahsup, string aciklama = "")
    {
        Yaz("konaklama.tahsilat");
        // The balance read, the checks and the new rows all happen within one Db.Islem call.
        Db.Islem(() =>
        {
            var r = Bul<Rezervasyon>(rezId, "Rezervasyon");
            // Kalan already nets out earlier refunds and offsets, so repeated partial refunds
            // cannot together exceed what was received.
            var ozet = Depozito(rezId);
            if (tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
            if (tutar > ozet.Kalan) throw Hata($"Kalan depozito {Para.Yaz(ozet.Kalan)}; daha fazlası {(mahsup ? "mahsup edilemez" : "iade edilemez")}.");
            KilitDenetle(Bugun);
            // The refund takes the payment method of the most recent non-cancelled receipt, or
            // Nakit when there is none; an offset's folio payment gets the same method.
            var kaynak = ozet.Hareketler.LastOrDefault(x => !x.Iade && !x.Iptal)?.Yontem ?? TahsilatYontemi.Nakit;
            Db.KonaklamaDepozitolari.Add(new KonaklamaDepozito
            {
                RezervasyonId = r.Id, Tarih = Bugun, TutarKurus = tutar, Yontem = kaynak, Iade = true,
                Mahsup = mahsup, Aciklama = Temiz(aciklama, 300), Kaydeden = O.Kullanici.AdSoyad,
            });
            // An offset also posts a folio payment of the same amount, which is why DepozitoIptal
            // refuses to cancel offset rows.
            if (mahsup)
                Db.KonaklamaTahsilatlari.Add(new KonaklamaTahsilat
                {
                    RezervasyonId = r.Id, Tarih = Bugun, TutarKurus = tutar, Yontem = kaynak,
                    Aciklama = "Depozitodan mahsup" + (aciklama != "" ? ": " + Temiz(aciklama, 200) : ""),
                });
            Db.SaveChanges();
        });
    }

    /// <summary>Yanlış girilen depozito kaydını iptal eder. Mahsup edilmiş depozito iptal edilmez.</summary>
    public void DepozitoIptal(int id, string neden)
    {
        Yaz("konaklama.tahsilat");
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        var d = Bul<KonaklamaDepozito>(id, "Depozito");
        // Cancelling an already cancelled row returns silently, so repeating the call changes
        // nothing.
        if (d.Iptal) return;
        if (d.Mahsup) throw Hata("Mahsup edilen depozito iptal edilemez; ilgili tahsilatı folyodan iptal edin, sonra yeni depozito kaydı girin.");
        // A receipt can be cancelled only while the remaining balance still covers it. Example:
        // received 1000, refunded 400, Kalan 600 < 1000, so the refund must be corrected first.
        // Refund rows skip this check.
        if (!d.Iade && Depozito(d.RezervasyonId).Kalan < d.TutarKurus)
            throw Hata("Bu depozitonun bir kısmı iade / mahsup edilmiş; önce o kayıtları düzeltin.");
        // Unlike the other deposit writes, the lock check here uses the row's own date.
        KilitDenetle(d.Tarih);
        d.Iptal = true;
        // The reason is appended after a dot separator; Trim removes the separator when the old
        // note was empty, and the result is cut back to 300 characters.
        d.Aciklama = Temiz((d.Aciklama + " · iptal: " + neden).Trim(' ', '·'), 300);
        Db.SaveChanges();
    }

    // =================================================================== erken giriş / geç çıkış ücreti
    /// <summary>Erken giriş veya geç çıkış ücretini ekstra olarak folyoya ekler.</summary>
    public RezervasyonEkstra ErkenGecUcret(int rezId, bool erkenGiris, long tutar, string saat = "")
    {
        var r = Bul<Rezervasyon>(rezId, "Rezervasyon");
        if (r.Durum is RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi or RezervasyonDurumu.CikisYapildi)
            throw Hata("Bu rezervasyona ücret eklenemez.");
        var aciklama = (erkenGiris ? "Erken giriş" : "Geç çıkış") + (string.IsNullOrWhiteSpace(saat) ? "" : " (" + Temiz(saat, 20) + ")");
        // Early check-in is charged on the arrival date. Late check-out is charged on the last
        // night (Cikis minus one day) unless that is already past, then on today: Cikis on the
        // 15th gives the 14th, but if today is the 16th the charge lands on the 16th.
        return K.EkstraEkle(rezId, erkenGiris ? r.Giris : (r.Cikis.AddDays(-1) < Bugun ? Bugun : r.Cikis.AddDays(-1)), aciklama, tutar);
    }

    // =================================================================== grup rezervasyonu
    /// <summary>Aynı misafir adına çok birim tek seferde: her birim için ayrı Rezervasyon satırı (çakışma
    /// denetlenir; herhangi biri çakışırsa hiçbiri alınmaz) + ortak grup adı/numarası ile gruba üye.</summary>
    public RezervasyonGrup GrupOlustur(string ad, int sorumluMisafirId,
        IReadOnlyList<(int birimId, int yetiskin, int cocuk)> birimler, DateOnly giris, DateOnly cikis,
        RezervasyonDurumu durum = RezervasyonDurumu.Onayli, string kanal = "Doğrudan", string not = "")
    {
        Yaz("rezervasyon.yaz");
        ad = Temiz(ad, 120);
        if (ad == "") throw Hata("Grup adını yazın.");
        // Checks that need no database (name, at least two units, no unit twice) run before
        // Db.Islem starts.
        if (birimler.Count < 2) throw Hata("Grup rezervasyonu için en az iki birim seçin.");
        if (birimler.Select(b => b.birimId).Distinct().Count() != birimler.Count)
            throw Hata("Aynı birim iki kez seçilmiş.");
        // The group header, every reservation and every membership row are created inside a single
        // Db.Islem call.
        return Db.Islem(() =>
        {
            Bul<Misafir>(sorumluMisafirId, "Misafir");
            var grup = Db.RezervasyonGruplari.Add(new RezervasyonGrup
            { No = Db.SiradakiNo("GR"), Ad = ad, MisafirId = sorumluMisafirId, Not = Temiz(not, 1000), Olusturma = Simdi }).Entity;
            // The group is saved first so grup.Id and grup.No exist before members are linked and
            // noted.
            Db.SaveChanges();
            foreach (var b in birimler)
            {
                var rz = K.RezervasyonKaydet(new Rezervasyon
                {
                    BirimId = b.birimId, MisafirId = sorumluMisafirId, Giris = giris, Cikis = cikis,
                    Yetiskin = Math.Max(1, b.yetiskin), Cocuk = Math.Max(0, b.cocuk), Durum = durum,
                    Kanal = kanal, Not = "Grup " + grup.No + " · " + ad,
                });
                Db.RezervasyonGrupUyeleri.Add(new RezervasyonGrupUye { GrupId = grup.Id, RezervasyonId = rz.Id });
            }
            Db.SaveChanges();
            return grup;
        });
    }

    public List<RezervasyonGrup> Gruplar()
    {
        Gor();
        // Newest groups first, ordered by Id.
        return Db.RezervasyonGruplari.AsNoTracking().OrderByDescending(x => x.Id).ToList();
    }

    /// <summary>Grubun üyelerini ve toplam folyo/bakiye özetini döndürür.</summary>
    public GrupOzet GrupGetir(int grupId)
    {
        Gor();
        var g = Db.RezervasyonGruplari.AsNoTracking().FirstOrDefault(x => x.Id == grupId) ?? throw Hata("Grup bulunamadı.");
        // Member Ids are loaded first, then matched against the full KonaklamaServisi listing,
        // which supplies the per-booking totals summed below.
        var ids = Db.RezervasyonGrupUyeleri.AsNoTracking().Where(x => x.GrupId == grupId).Select(x => x.RezervasyonId).ToList();
        var li = K.Rezervasyonlar().Where(x => ids.Contains(x.Rez.Id)).OrderBy(x => x.Birim).ToList();
        // A missing responsible guest shows as "?" instead of failing.
        var sorumlu = Db.Misafirler.AsNoTracking().FirstOrDefault(x => x.Id == g.MisafirId)?.AdSoyad ?? "?";
        return new GrupOzet(g, sorumlu, li, li.Sum(x => x.Toplam), li.Sum(x => x.Odenen), li.Sum(x => x.Bakiye));
    }

    /// <summary>Grubun bekleyen/onaylı tüm üyelerini tek seferde girişe çeker. Hata alan üye atlanır
    /// (liste olarak döner) — toplu giriş bir üyenin yüzünden tümünü durdurmamalı.</summary>
    public List<string> GrupGiris(int grupId)
    {
        var hatalar = new List<string>();
        // Only option and confirmed members are attempted; checked-in or closed ones are skipped.
        foreach (var li in GrupGetir(grupId).Rezervasyonlar.Where(x => x.Rez.Durum is RezervasyonDurumu.Opsiyon or RezervasyonDurumu.Onayli))
        {
            // Only IsKuraliHatasi is caught and reported as "unit: message"; any other exception
            // ends the loop.
            try { K.GirisYap(li.Rez.Id, false); }
            catch (IsKuraliHatasi ex) { hatalar.Add(li.Birim + ": " + ex.Message); }
        }
        return hatalar;
    }

    // =================================================================== bakım / arıza
    public List<BakimAriza> Arizalar(bool acikOlanlar = false)
    {
        Gor();
        // With acikOlanlar false the filter passes every row. Sorting is by status, then priority,
        // then newest opening first.
        return Db.BakimArizalar.AsNoTracking().Where(x => !acikOlanlar || x.Durum == ArizaDurumu.Acik)
            .OrderBy(x => x.Durum).ThenBy(x => x.Oncelik).ThenByDescending(x => x.Acilis).ToList();
    }

    /// <summary>
    /// Opens a fault ticket for a unit, optionally taking the unit out of service first.
    /// </summary>
    public BakimAriza ArizaAc(int birimId, string baslik, string aciklama, int oncelik, bool birimiKapat)
    {
        Yaz("kat.hizmet");
        baslik = Temiz(baslik, 160);
        if (baslik == "") throw Hata("Arızanın kısa başlığını yazın.");
        return Db.Islem(() =>
        {
            var brm = Bul<KonaklamaBirim>(birimId, "Birim");
            // Dolu bir birim (şu an misafirin olduğu) bakıma kapatılamaz — misafir önce
            // "Oda değiştir" ile başka birime alınır.
            if (birimiKapat)
            {
                // Only a reservation in GirisYapildi state blocks closing the unit; future
                // bookings on it are not checked here.
                var aktif = Db.Rezervasyonlar.AsNoTracking().FirstOrDefault(x => x.BirimId == brm.Id && x.Durum == RezervasyonDurumu.GirisYapildi);
                if (aktif != null)
                    throw Hata($"{brm.No} şu an dolu ({aktif.No}). Önce misafiri başka birime alın (\"Oda değiştir\") ya da birimi satışta bırakın.");
                K.BirimDurumDegistir(brm.Id, BirimDurumu.Bakimda, O.Kullanici.AdSoyad, "Arıza: " + baslik);
            }
            var a = Db.BakimArizalar.Add(new BakimAriza
            { BirimId = brm.Id, Baslik = baslik, Aciklama = Temiz(aciklama, 2000),
              Oncelik = Math.Clamp(oncelik, 1, 3), BirimKapatildi = birimiKapat, Acilis = Simdi, Bildiren = O.Kullanici.AdSoyad }).Entity;
            Db.SaveChanges();
            return a;
        });
    }

    /// <summary>Arızayı kapatır; birimi kapatan başka açık arıza yoksa bakımdaki birim kirli
    /// duruma çekilir.</summary>
    public void ArizaKapat(int id, string cozum, long maliyet = 0)
    {
        Yaz("kat.hizmet");
        Db.Islem(() =>
        {
            var a = Bul<BakimAriza>(id, "Arıza kaydı");
            // Closing an already closed ticket raises an error rather than returning.
            if (a.Durum == ArizaDurumu.Kapandi) throw Hata("Kayıt zaten kapalı.");
            cozum = Temiz(cozum, 1000);
            if (cozum.Length < 3) throw Hata("Ne yapıldığını yazın.");
            if (maliyet < 0) throw Hata("Maliyet eksi olamaz.");
            a.Durum = ArizaDurumu.Kapandi; a.Kapanis = Simdi; a.Cozum = cozum; a.MaliyetKurus = maliyet;
            if (a.BirimKapatildi)
            {
                // The unit is released only when no other open ticket that also closed it remains;
                // with two such tickets, closing the first keeps the unit Bakimda.
                bool baskaAcikVar = Db.BakimArizalar.Any(x => x.Id != a.Id && x.BirimId == a.BirimId && x.Durum == ArizaDurumu.Acik && x.BirimKapatildi);
                if (!baskaAcikVar)
                {
                    var b = Bul<KonaklamaBirim>(a.BirimId, "Birim");
                    // The unit moves to Kirli only if it is still Bakimda, so a status changed
                    // meanwhile is left alone.
                    if (b.Durum == BirimDurumu.Bakimda)
                        K.BirimDurumDegistir(b.Id, BirimDurumu.Kirli, O.Kullanici.AdSoyad, "Arıza giderildi: " + a.Baslik);
                }
            }
            // Parça/iş maliyeti verilmişse otelin giderlerine de düş — bakımın yük etkisi raporlara girsin.
            if (maliyet > 0 && O.Var("konaklama.gider"))
                Db.KonaklamaGiderleri.Add(new KonaklamaGider { Tarih = Bugun, Kategori = "Bakım / onarım",
                    TutarKurus = maliyet, Aciklama = "Arıza: " + a.Baslik });
            // The cost is kept on the ticket in every case; the expense row added just above
            // depends on the caller holding konaklama.gider.
            Db.SaveChanges();
        });
    }

    // =================================================================== konaklama vergisi
    /// <summary>Ayarlardaki konaklama vergisi oranı (yüzde); okunamazsa 0.</summary>
    public decimal VergiOrani
        => decimal.TryParse(Db.AyarAl("konaklama_vergi_oran", "0"), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>
    /// Needs the general settings permission; the rate must be within 0..50 inclusive and is stored
    /// in invariant culture so VergiOrani parses it back the same way, then Db.Kaydet is called
    /// with a description of the change.
    /// </summary>
    public void VergiOraniYaz(decimal oran)
    {
        O.GenelYaz("ayar.yonet");
        if (oran < 0 || oran > 50) throw Hata("Oran 0 ile 50 arasında olmalı.");
        Db.AyarYaz("konaklama_vergi_oran", oran.ToString(CultureInfo.InvariantCulture));
        Db.Kaydet("konaklama.vergi_oran", "Ayar", "konaklama_vergi_oran", $"Konaklama vergisi oranı %{oran}");
        Db.SaveChanges();
    }

    /// <summary>Vergi dahil bir tutarın içindeki vergi payını hesaplar.</summary>
    public static long VergiDahilden(long net, decimal oran)
    {
        // A zero or negative rate or amount yields no tax.
        if (oran <= 0 || net <= 0) return 0;
        // Takes the tax share out of a tax-inclusive amount as amount × rate / (100 + rate),
        // rounded half away from zero. Example: 11800 at 18 gives 11800 × 18 / 118 = 1800.
        return (long)Math.Round(net * oran / (100m + oran), MidpointRounding.AwayFromZero);
    }

    /// <summary>Çıkış tarihi ayına göre gruplanmış, çıkış yapmış rezervasyonların aylık matrah ve vergi özeti.</summary>
    public List<VergiSatir> VergiRaporu(DateOnly bas, DateOnly bit)
    {
        // Requires the lodging expense permission rather than the plain read permission.
        O.Gor("konaklama", "konaklama.gider");
        var oran = VergiOrani;
        // Only checked-out stays with Cikis inside the inclusive range count; filtering runs in
        // the database, grouping in memory after ToList.
        return Db.Rezervasyonlar.AsNoTracking()
            .Where(r => r.Durum == RezervasyonDurumu.CikisYapildi && r.Cikis >= bas && r.Cikis <= bit).ToList()
            .GroupBy(r => new DateOnly(r.Cikis.Year, r.Cikis.Month, 1)).OrderBy(g => g.Key)
            .Select(g =>
            {
                // The base is accommodation minus discount, treated as tax-inclusive; extras are
                // not part of it. Base 11800 at rate 18 gives a row of 10000 net and 1800 tax.
                long mat = g.Sum(r => r.KonaklamaKurus - r.IndirimKurus);
                long net = mat - VergiDahilden(mat, oran);
                return new VergiSatir(g.Key, net, VergiDahilden(mat, oran), g.Count());
            }).ToList();
    }

    // =================================================================== ön muhasebeye aktar
    /// <summary>Bu tahsilat daha önce muhasebeye aktarılmış mı?</summary>
    public bool Aktarildi(int tahsilatId) => Db.KonaklamaMuhasebeBaglari.AsNoTracking().Any(x => x.TahsilatId == tahsilatId);

    /// <summary>Tek tahsilatı ortak misafir carisi üzerinden ön muhasebe tahsilat hareketi yapar.</summary>
    public Hareket MuhasebeyeAktar(int tahsilatId, int hesapId)
    {
        // Both the lodging payment permission and the accounting write permission are required.
        Yaz("konaklama.tahsilat");
        O.Yaz("muhasebe", "muhasebe.yaz");
        return Db.Islem(() =>
        {
            var t = Bul<KonaklamaTahsilat>(tahsilatId, "Tahsilat");
            if (t.Iptal) throw Hata("İptal edilmiş tahsilat aktarılamaz.");
            // A payment maps to at most one ledger movement; the link table is checked before
            // posting.
            if (Aktarildi(t.Id)) throw Hata("Bu tahsilat ön muhasebeye zaten aktarıldı.");
            var r = Bul<Rezervasyon>(t.RezervasyonId, "Rezervasyon");
            var muh = new MuhasebeServisi(Db, O);
            // Tek ortak cari — daha önceki eşleri tekrar yaratmasın diye adla bul, yoksa yarat.
            var ortak = Db.Cariler.FirstOrDefault(c => c.Ad == "Konaklama misafirleri")
                        ?? muh.CariKaydet(new Cari { Ad = "Konaklama misafirleri", Tur = CariTuru.Musteri, Aciklama = "Konaklama tahsilatları için ortak cari (MIVODOR ONE)" });
            // An unknown guest leaves the name empty in the movement description.
            var misafirAd = Db.Misafirler.AsNoTracking().FirstOrDefault(x => x.Id == r.MisafirId)?.AdSoyad ?? "";
            var h = muh.HareketKaydet(new Hareket
            {
                Tur = HareketTuru.Tahsilat, Tarih = t.Tarih, HesapId = hesapId,
                CariId = ortak.Id, TutarKurus = t.TutarKurus,
                Yontem = KonaklamaServisi.YontemAd(t.Yontem),
                Aciklama = r.No + " · " + misafirAd + " · konaklama tahsilatı",
            });
            // The link row pairs the payment and movement Ids, which Aktarildi and TopluAktar look
            // up.
            Db.KonaklamaMuhasebeBaglari.Add(new KonaklamaMuhasebeBag { TahsilatId = t.Id, HareketId = h.Id });
            Db.SaveChanges();
            return h;
        });
    }

    /// <summary>Tarih aralığındaki tüm aktarılmamış tahsilatları tek seferde ön muhasebeye atar; atılan adet.</summary>
    public int TopluAktar(DateOnly bas, DateOnly bit, int hesapId)
    {
        // Linked payment Ids are loaded into a set once; candidates are non-cancelled payments
        // dated within the inclusive range that are not in it.
        var bagli = Db.KonaklamaMuhasebeBaglari.AsNoTracking().Select(x => x.TahsilatId).ToHashSet();
        var adaylar = Db.KonaklamaTahsilatlari.AsNoTracking()
            .Where(x => !x.Iptal && x.Tarih >= bas && x.Tarih <= bit).Select(x => x.Id).ToList()
            .Where(id => !bagli.Contains(id)).ToList();
        return Db.Islem(() =>
        {
            // Each candidate goes through MuhasebeyeAktar, which repeats the permission and
            // duplicate checks; an exception from any of them leaves without returning a count.
            foreach (var id in adaylar) MuhasebeyeAktar(id, hesapId);
            return adaylar.Count;
        });
    }

    // =================================================================== gün sonu
    /// <summary>Belirli bir iş gününü özetler: giriş/çıkış/konaklayan/boş, gelmesi beklenenler, o günkü
    /// tahsilat/depozito, açık bakiyeler, açık bakım kayıtları.</summary>
    public GunSonuOnizleme GunSonuHazirla(DateOnly tarih)
    {
        Gor();
        // The whole reservation table is loaded once and counted in memory; rezSat is the
        // KonaklamaServisi listing carrying balances.
        var rezler = Db.Rezervasyonlar.AsNoTracking().ToList();
        var rezSat = K.Rezervasyonlar();
        // Any option or confirmed booking due on or before the day is listed, so overdue arrivals
        // from earlier days also appear as no-show candidates.
        var gelmesiBeklenen = rezSat.Where(x => x.Rez.Giris <= tarih && x.Rez.Durum is RezervasyonDurumu.Opsiyon or RezervasyonDurumu.Onayli).OrderBy(x => x.Rez.Giris).ToList();
        var tah = Db.KonaklamaTahsilatlari.AsNoTracking().Where(x => !x.Iptal && x.Tarih == tarih).ToList();
        var dep = Db.KonaklamaDepozitolari.AsNoTracking().Where(x => !x.Iptal && x.Tarih == tarih).ToList();
        var birimler = Db.Birimler.AsNoTracking().Where(b => b.Aktif).ToList();
        // A unit is occupied when someone is checked in or a confirmed booking covers the night
        // (Giris ≤ tarih < Cikis); option bookings do not occupy it.
        var doluBirimler = rezler.Where(r => r.Durum == RezervasyonDurumu.GirisYapildi ||
            (r.Durum == RezervasyonDurumu.Onayli && r.Giris <= tarih && r.Cikis > tarih)).Select(r => r.BirimId).ToHashSet();
        // Arrivals and departures count actual check-in and check-out timestamps on that date, not
        // planned dates. Free units exclude Bakimda, Kapali and occupied ones. Depozito is that
        // day's receipts minus cash refunds; offsets are not subtracted. AcikBakiye sums positive
        // balances of checked-in and checked-out stays. Kapanmis is null while the day is open.
        return new GunSonuOnizleme(
            tarih,
            Giris: rezler.Count(r => r.GirisZamani.HasValue && DateOnly.FromDateTime(r.GirisZamani.Value) == tarih),
            Cikis: rezler.Count(r => r.CikisZamani.HasValue && DateOnly.FromDateTime(r.CikisZamani.Value) == tarih),
            Konaklayan: rezler.Count(r => r.Durum == RezervasyonDurumu.GirisYapildi),
            BosBirim: birimler.Count(b => b.Durum is not (BirimDurumu.Bakimda or BirimDurumu.Kapali) && !doluBirimler.Contains(b.Id)),
            GelmeyenAdaylar: gelmesiBeklenen,
            Tahsilat: tah.Sum(x => x.TutarKurus),
            TahsilatYontem: tah.GroupBy(x => x.Yontem).ToDictionary(g => g.Key, g => g.Sum(x => x.TutarKurus)),
            Depozito: dep.Where(x => !x.Iade).Sum(x => x.TutarKurus) - dep.Where(x => x.Iade && !x.Mahsup).Sum(x => x.TutarKurus),
            AcikBakiye: rezSat.Where(x => (x.Rez.Durum is RezervasyonDurumu.GirisYapildi or RezervasyonDurumu.CikisYapildi) && x.Bakiye > 0).Sum(x => x.Bakiye),
            AcikAriza: Db.BakimArizalar.AsNoTracking().Count(a => a.Durum == ArizaDurumu.Acik),
            Kirli: birimler.Count(b => b.Durum == BirimDurumu.Kirli),
            Kapanmis: Db.GunSonlari.AsNoTracking().FirstOrDefault(x => x.Tarih == tarih));
    }

    /// <summary>Günü kapatır: <paramref name="gelmediIsaretle"/> içindeki rezervasyonlar "misafir gelmedi"
    /// olarak iptal edilir, ardından günün özeti kaydedilir. Gelecek bir gün ya da zaten kapatılmış bir gün
    /// kapatılamaz.</summary>
    public GunSonu GunSonuKapat(DateOnly tarih, IReadOnlyCollection<int> gelmediIsaretle, string not = "")
    {
        // Future dates are refused before Db.Islem; an already closed day is checked inside it.
        Yaz("rezervasyon.yaz");
        if (tarih > Bugun) throw Hata("Gelecek bir gün kapatılamaz.");
        return Db.Islem(() =>
        {
            if (Db.GunSonlari.Any(x => x.Tarih == tarih)) throw Hata(Tarih.Yaz(tarih) + " günü zaten kapatıldı.");
            // No-shows are cancelled before the preview is built, so they no longer count as
            // expected arrivals or occupied units in the stored figures.
            foreach (var id in gelmediIsaretle) K.Iptal(id, "Gün sonu: misafir gelmedi", true);
            var ozet = GunSonuHazirla(tarih);
            // The snapshot copies the preview's counts and totals; Gelmedi is the size of the
            // collection passed in.
            var gs = Db.GunSonlari.Add(new GunSonu
            {
                Tarih = tarih, Zaman = Simdi, Kapatan = O.Kullanici.AdSoyad,
                Giris = ozet.Giris, Cikis = ozet.Cikis, Konaklayan = ozet.Konaklayan, BosBirim = ozet.BosBirim,
                Gelmedi = gelmediIsaretle.Count, TahsilatKurus = ozet.Tahsilat, DepozitoKurus = ozet.Depozito,
                AcikBakiyeKurus = ozet.AcikBakiye, Not = Temiz(not, 1000),
            }).Entity;
            Db.SaveChanges();
            return gs;
        });
    }

    public List<GunSonu> GunSonlari(int adet = 60)
    {
        Gor();
        // Newest days first, at most adet rows, 60 by default.
        return Db.GunSonlari.AsNoTracking().OrderByDescending(x => x.Tarih).Take(adet).ToList();
    }
}

