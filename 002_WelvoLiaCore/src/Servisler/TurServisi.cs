/*
 * Runs a tour operator's bookings: tour programs with quota and prices, reservations with their
 * participants, visa records, room assignments, flight and hotel blocks, and tour staff. Seats are
 * counted by Dolu and Aktif under one rule: cancelled reservations never count, firm ones always
 * do, and options count until their expiry date has passed. Saving a reservation merges its
 * participants, recomputes the total with Hesapla, and a firm reservation gets a sales document
 * through MuhasebeServisi, whose Id is stored back on the reservation. Payments are recorded as
 * collection movements whose description starts with the reservation number, and Odenen finds them
 * by that prefix. The read methods build summaries, passenger and visa lists, and the warnings
 * that Uyarilar collects.
 */
namespace WelvoLia.Core.Servisler;

using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Tur operatörü işletmesi:
/// • tur programı: kontenjan, fiyat, opsiyon süresi, evrak gerekliliği;
/// • rezervasyon + katılımcı: kimlik/pasaport, doğum, çocuk indirimi, oda tipi ve oda ataması;
/// • vize takibi: her katılımcının vize durumu, tur bitişinden 6 ay sonrasına kadar pasaport geçerliliği;
/// • uçuş / otel blokları ve tur görevlileri;
/// • kesin rezervasyonda satış belgesi; ödemeler ön muhasebe modülüyle izlenir.
/// </summary>
public sealed class TurServisi : ServisTemeli
{
    /// <summary>
    /// Number of months added to the tour's end date to get the date a passport must still be valid
    /// on; VizeListesi uses it and it also appears in the warning text.
    /// </summary>
    public const int PasaportAyKurali = 6;

    public TurServisi(FirmaDb db, Oturum o) : base(db, o) { }
    /// <summary>
    /// Read permission check for the tour module; the public read methods call it before touching
    /// data.
    /// </summary>
    private void Gor() => O.Gor("tur", "tur.gor");
    /// <summary>
    /// Write permission check; price-related operations additionally ask for "tur.fiyat" through
    /// O.Yaz.
    /// </summary>
    private void Yaz() => O.Yaz("tur", "tur.yaz");

    /// <summary>
    /// Any status other than Opsiyon or Kesin is shown as "İptal".
    /// </summary>
    public static string DurumAd(TurRezDurumu d) => d switch
    {
        TurRezDurumu.Opsiyon => "Opsiyon",
        TurRezDurumu.Kesin => "Kesin",
        _ => "İptal"
    };

    /// <summary>
    /// Any room type other than Tek, Cift or Uc is shown as "Dört".
    /// </summary>
    public static string OdaAd(OdaTipi t) => t switch
    {
        OdaTipi.Tek => "Tek",
        OdaTipi.Cift => "Çift",
        OdaTipi.Uc => "Üç",
        _ => "Dört"
    };

    /// <summary>
    /// Room capacity is taken from the enum's underlying value plus one, so the capacity depends on
    /// the order in which OdaTipi declares its members; OdaSayisi uses its own explicit 1–4 table
    /// instead.
    /// </summary>
    private static int OdaKisi(OdaTipi t) => (int)t + 1;

    /// <summary>Tur programı (yeni ya da güncelleme); tur.fiyat yetkisi ister.</summary>
    public TurProgram TurKaydet(TurProgram t)
    {
        // Creating or changing a program, prices included, needs the "tur.fiyat" permission, not
        // only plain write.
        O.Yaz("tur", "tur.fiyat");
        if (string.IsNullOrWhiteSpace(t.Ad)) throw Hata("Tur adını yazın.");
        if (t.Bitis < t.Baslangic) throw Hata("Dönüş gidişten önce olamaz.");
        if (t.Kontenjan is < 1 or > 5000) throw Hata("Kontenjan 1–5000 olmalı.");
        // The child discount may not exceed the base price per person, so no single child can cost
        // less than zero before the reservation discount is applied.
        if (t.KisiFiyatKurus <= 0 || t.TekFarkKurus < 0 || t.CocukIndirimKurus < 0
            || t.CocukIndirimKurus > t.KisiFiyatKurus
            || t.KdvOran is < 0 or > 100
            || t.OpsiyonGun is < 0 or > 60) throw Hata("Fiyat / indirim / opsiyon geçersiz.");
        // A new program gets its code from the running number with the "TR" prefix; an existing
        // one is loaded, so the Id that comes in decides between insert and update.
        var e = t.Id == 0
            ? Db.TurProgramlari.Add(new TurProgram { Kod = Db.SiradakiNo("TR") }).Entity
            : Bul<TurProgram>(t.Id, "Tur");
        // When editing, the quota may not drop below the seats Dolu currently counts, so live
        // options and firm bookings are never pushed over capacity.
        if (t.Id != 0 && t.Kontenjan < Dolu(e.Id))
            throw Hata("Kontenjan mevcut katılımcı sayısından az olamaz.");
        // Text fields are passed through Temiz with a maximum length before storing; only the
        // fields listed here are copied, so Kod and Id of an existing program stay untouched.
        e.Ad = Temiz(t.Ad, 160); e.Kategori = Temiz(t.Kategori, 40);
        e.Baslangic = t.Baslangic; e.Bitis = t.Bitis; e.Kontenjan = t.Kontenjan;
        e.KisiFiyatKurus = t.KisiFiyatKurus; e.TekFarkKurus = t.TekFarkKurus;
        e.CocukIndirimKurus = t.CocukIndirimKurus; e.KdvOran = t.KdvOran;
        e.Kalkis = Temiz(t.Kalkis, 120); e.Rehber = Temiz(t.Rehber, 120);
        e.EvrakGerekli = t.EvrakGerekli; e.OpsiyonGun = t.OpsiyonGun;
        e.Durum = t.Durum; e.Program = Temiz(t.Program, 8000);
        Db.SaveChanges();
        return e;
    }

    /// <summary>Bir turda dolu koltuk: opsiyonu süresi dolmuşlar düşer; hariç tutulan kayıt kendi.</summary>
    private int Dolu(int turId, int? haricRez = null)
    {
        // The first Where runs in the database and drops cancelled rows and the excluded
        // reservation; passing null filters on Id 0. After ToList, the second Where keeps firm
        // rows and options whose expiry is today or later. An option with no expiry date also
        // counts, because comparing a null date with Bugun yields false.
        var rez = Db.TurRezervasyonlari.AsNoTracking()
            .Where(x => x.TurId == turId && x.Id != (haricRez ?? 0) && x.Durum != TurRezDurumu.Iptal)
            .ToList()
            .Where(x => x.Durum == TurRezDurumu.Kesin || !(x.OpsiyonBitis < Bugun))
            .Select(x => x.Id).ToList();
        // Seats are participant rows, not reservations: a reservation with three participants
        // takes three seats.
        return Db.TurKatilimcilari.Count(x => rez.Contains(x.RezervasyonId));
    }

    /// <summary>
    /// Each participant pays the base price, plus the single-room supplement if in a single room,
    /// minus the child discount if a child; the reservation discount is then subtracted once and
    /// the result is floored at zero. For example, with a base price of 100000, a supplement of
    /// 20000 and a child discount of 30000, one adult in a single room plus one child gives 120000
    /// + 70000 = 190000, and a discount of 10000 leaves 180000.
    /// </summary>
    private long Hesapla(TurProgram t, IEnumerable<TurKatilimci> k, long indirim) =>
        Math.Max(0, k.Sum(x => t.KisiFiyatKurus + (x.Oda == OdaTipi.Tek ? t.TekFarkKurus : 0)
                               - (x.Cocuk ? t.CocukIndirimKurus : 0)) - indirim);

    /// <summary>Rezervasyon: bir cari için bir ya da birden çok katılımcı. Kesin ise ve tutarı varsa
    /// satış belgesi kesilir. Opsiyon kontenjandan düşülür; süresi dolunca sayılmaz.</summary>
    public TurRezervasyon RezervasyonKaydet(TurRezervasyon r, IReadOnlyList<TurKatilimci> katilimcilar)
    {
        // Checks run before the transaction: tour on sale and not yet started, payer exists, at
        // least one participant, and every participant named.
        Yaz();
        var t = Bul<TurProgram>(r.TurId, "Tur");
        Bul<Cari>(r.CariId, "Ödeyen");
        if (t.Durum != TurDurumu.Satista) throw Hata(t.Ad + " satışta değil.");
        if (t.Baslangic < Bugun) throw Hata("Başlamış tura rezervasyon yapılamaz.");
        if (katilimcilar.Count == 0) throw Hata("En az bir katılımcı yazın.");
        if (katilimcilar.Any(x => string.IsNullOrWhiteSpace(x.AdSoyad))) throw Hata("Katılımcı adlarını yazın.");
        // A non-zero discount changes the price, so it needs the "tur.fiyat" permission as well.
        if (r.IndirimKurus != 0) O.Yaz("tur", "tur.fiyat");
        return Db.Islem(() =>
        {
            // A new reservation starts as an option that expires OpsiyonGun days from today, or as
            // firm when the program allows no option days. An existing reservation keeps its
            // status; only Kesinlestir and Iptal change it.
            var v = r.Id == 0
                ? Db.TurRezervasyonlari.Add(new TurRezervasyon
                {
                    No = Db.SiradakiNo("TRZ"),
                    OpsiyonBitis = t.OpsiyonGun > 0 ? Bugun.AddDays(t.OpsiyonGun) : null,
                    Durum = t.OpsiyonGun > 0 ? TurRezDurumu.Opsiyon : TurRezDurumu.Kesin
                }).Entity
                : Bul<TurRezervasyon>(r.Id, "Rezervasyon");
            // The status and invoice checks run inside Db.Islem, so a throw here leaves nothing
            // saved from this call.
            if (v.Durum == TurRezDurumu.Iptal) throw Hata("İptal edilmiş rezervasyon değiştirilemez.");
            if (v.BelgeId != null)
                throw Hata("Faturası kesilmiş rezervasyonda katılımcı değişmez; iptal edip yenisini açın.");
            // Capacity is checked as the seats of all other reservations plus the full incoming
            // participant list, so on an edit this reservation's own old participants are not
            // counted twice.
            if (Dolu(t.Id, v.Id == 0 ? null : v.Id) + katilimcilar.Count > t.Kontenjan)
                throw Hata($"Kontenjan yetersiz: {t.Kontenjan - Dolu(t.Id, v.Id == 0 ? null : v.Id)} yer kaldı.");
            v.TurId = t.Id; v.CariId = r.CariId;
            v.IndirimKurus = Math.Max(0, r.IndirimKurus); v.Not = Temiz(r.Not, 500);
            // Saving here gives a new reservation its Id before the participant rows are created,
            // since they need it in RezervasyonId.
            Db.SaveChanges();
            // Participants are merged by Id: rows sent back with their Id are updated in place, so
            // their Ids and the TurVizeleri rows pointing at them stay; rows not sent are removed
            // and rows without an Id are added.
            var eski = Db.TurKatilimcilari.Where(x => x.RezervasyonId == v.Id).ToList();
            Db.TurKatilimcilari.RemoveRange(eski.Where(e => !katilimcilar.Any(k => k.Id == e.Id)));
            var kat = katilimcilar.Select(k =>
            {
                // A participant whose Id matches an existing row updates that tracked row;
                // anything else becomes a new row.
                var e = eski.FirstOrDefault(x => x.Id == k.Id) ?? new TurKatilimci { RezervasyonId = v.Id };
                e.AdSoyad = Temiz(k.AdSoyad, 120);
                // Spaces are removed from the identity number so it is stored in one form.
                e.KimlikNo = Temiz(k.KimlikNo, 40).Replace(" ", ""); e.DogumTarihi = k.DogumTarihi;
                e.Cocuk = k.Cocuk; e.Telefon = Temiz(k.Telefon, 30); e.Oda = k.Oda;
                // When the tour does not require documents, every participant is marked as
                // complete, so the missing-document warnings stay quiet.
                e.OdaNo = Temiz(k.OdaNo, 20); e.EvrakTamam = k.EvrakTamam || !t.EvrakGerekli;
                e.Not = Temiz(k.Not, 300);
                return e;
            }).ToList();
            // Only rows with Id 0 are added; matched rows are already tracked and are saved by the
            // following SaveChanges.
            Db.TurKatilimcilari.AddRange(kat.Where(x => x.Id == 0));
            // The total is recomputed from the merged list every time, so it follows any change in
            // participants, room types or discount.
            v.ToplamKurus = Hesapla(t, kat, v.IndirimKurus);
            Db.SaveChanges();
            // Only firm reservations without a document are invoiced here; options are invoiced
            // when Kesinlestir makes them firm.
            if (v.Durum == TurRezDurumu.Kesin && v.BelgeId == null) Faturala(v, t);
            return v;
        });
    }

    /// <summary>Kesin rezervasyona satış belgesi: toplam tutar tek kalemde, vade tur başlangıcı.
    /// Muhasebe modülü ya da yetkisi yoksa belge kesilmez.</summary>
    private void Faturala(TurRezervasyon v, TurProgram t)
    {
        // Without a positive total, an open accounting module and the "muhasebe.yaz" permission,
        // no document is created and BelgeId stays null.
        if (v.ToplamKurus <= 0 || !O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz")) return;
        var ma = new MuhasebeServisi(Db, O);
        // The whole reservation goes on as one line with quantity 1 and the total as unit price,
        // with VAT counted as included. The unit text carries the head count, and the due date is
        // the tour's start.
        var b = ma.BelgeKaydet(new Belge
        {
            Tur = BelgeTuru.Satis, CariId = v.CariId, Tarih = Bugun, Vade = t.Baslangic, KdvDahil = true,
            Aciklama = $"{v.No} {t.Kod} {t.Ad}",
            Kalemler =
            [
                new BelgeKalem
                {
                    Aciklama = $"{t.Ad} ({Tarih.Yaz(t.Baslangic)} – {Tarih.Yaz(t.Bitis)})", Miktar = 1,
                    Birim = $"{Db.TurKatilimcilari.Count(x => x.RezervasyonId == v.Id)} kişi",
                    BirimFiyatKurus = v.ToplamKurus, KdvOran = t.KdvOran
                }
            ]
        }, false);
        // Storing the document Id on the reservation blocks later participant edits in
        // RezervasyonKaydet and keeps this method from invoicing it again.
        v.BelgeId = b.Id;
        Db.SaveChanges();
    }

    /// <summary>Opsiyonu kesin bir rezervasyona çevir: süresi dolmuş opsiyonda kontenjan yeniden
    /// denetlenir.</summary>
    public void Kesinlestir(int rezId)
    {
        O.Yaz("tur", "tur.fiyat");
        Db.Islem(() =>
        {
            var v = Bul<TurRezervasyon>(rezId, "Rezervasyon");
            if (v.Durum != TurRezDurumu.Opsiyon) throw Hata("Yalnız opsiyon kesinleştirilir.");
            var t = Bul<TurProgram>(v.TurId, "Tur");
            // An option that has not expired still holds its seats, so no check is needed. Once it
            // has expired its seats were released, so it must fit again: other seats plus its own
            // participants must not exceed the quota.
            if (v.OpsiyonBitis < Bugun
                && Dolu(t.Id, v.Id) + Db.TurKatilimcilari.Count(x => x.RezervasyonId == v.Id) > t.Kontenjan)
                throw Hata("Opsiyon süresi dolmuş ve kontenjan doldu.");
            // Clearing OpsiyonBitis makes the reservation firm without any expiry, after which
            // Dolu and Aktif always count it.
            v.Durum = TurRezDurumu.Kesin; v.OpsiyonBitis = null;
            Db.SaveChanges();
            Faturala(v, t);
        });
    }

    /// <summary>Tur ödemesi alır (ön muhasebe modülüyle). Tutar kalan bakiyeyi aşamaz.</summary>
    public Hareket OdemeAl(int rezId, int hesapId, long tutar, string yontem = "Nakit")
    {
        Yaz();
        // Payments are recorded as accounting movements, so without the module and its write
        // permission nothing can be taken.
        if (!O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz"))
            throw Hata("Ödeme için ön muhasebe yetkisi gerekir.");
        var v = Bul<TurRezervasyon>(rezId, "Rezervasyon");
        if (v.Durum == TurRezDurumu.Iptal) throw Hata("İptal edilmiş rezervasyon.");
        if (tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        // The remaining balance is the stored total minus the collections found by Odenen. For
        // example, with a total of 50000 and 30000 already paid, 20000 remains, so a payment of
        // 25000 is rejected.
        var kalan = v.ToplamKurus - Odenen(v.Id);
        if (tutar > kalan) throw Hata("Kalan " + Para.Yaz(kalan) + "; fazla ödeme alınamaz.");
        // The description starts with the reservation number followed by a space; Odenen relies on
        // that prefix to add this payment to the paid amount.
        return new MuhasebeServisi(Db, O).HareketKaydet(new Hareket
        {
            Tur = HareketTuru.Tahsilat, Tarih = Bugun, HesapId = hesapId, CariId = v.CariId,
            BelgeId = v.BelgeId, TutarKurus = tutar, Yontem = Temiz(yontem, 30),
            Aciklama = v.No + " tur ödemesi"
        });
    }

    private long Odenen(int rezId)
    {
        // The reservation number is read first; First throws when no reservation has this Id.
        var no = Db.TurRezervasyonlari.AsNoTracking().Where(x => x.Id == rezId).Select(x => x.No).First();
        // Paid is the sum of non-cancelled collection movements whose description starts with the
        // number plus a space. The nullable cast makes an empty set give 0 instead of failing.
        return Db.Hareketler.AsNoTracking()
            .Where(x => !x.Iptal && x.Tur == HareketTuru.Tahsilat && x.Aciklama.StartsWith(no + " "))
            .Sum(x => (long?)x.TutarKurus) ?? 0;
    }

    /// <summary>İptal: kontenjan serbest kalır; ödeme ya da fatura varsa kullanıcı uyarılır
    /// (iade ayrı bir belge/hareketle yapılır).</summary>
    public string Iptal(int rezId, string neden)
    {
        Yaz();
        var v = Bul<TurRezervasyon>(rezId, "Rezervasyon");
        if (v.Durum == TurRezDurumu.Iptal) throw Hata("Zaten iptal.");
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        // Cancelling a firm reservation needs the "tur.fiyat" permission; an option needs only
        // plain write.
        if (v.Durum == TurRezDurumu.Kesin) O.Yaz("tur", "tur.fiyat");
        // The paid amount is read before the status changes so the returned message can report it.
        var odenen = Odenen(v.Id);
        v.Durum = TurRezDurumu.Iptal; v.IptalNedeni = neden;
        // The cancellation is logged with the reservation number and the reason before saving.
        Db.Kaydet("tur.iptal", "TurRezervasyon", v.No, neden);
        Db.SaveChanges();
        // Nothing is refunded or reversed here; the message only reports a payment or an existing
        // document so the user handles them separately.
        return odenen <= 0 && v.BelgeId == null
            ? "İptal edildi."
            : "İptal edildi. " + (odenen > 0 ? Para.Yaz(odenen) + " ödeme alınmıştı; " : "")
              + "iade ve satış belgesinin iptali / iade faturası ayrıca yapılmalı.";
    }

    /// <summary>Oda ataması: bir odaya oda tipinin kişi sayısından fazla ya da farklı oda tipinde
    /// katılımcı yazılamaz.</summary>
    public void OdaYaz(int katilimciId, string odaNo)
    {
        Yaz();
        var k = Bul<TurKatilimci>(katilimciId, "Katılımcı");
        var r = Bul<TurRezervasyon>(k.RezervasyonId, "Rezervasyon");
        odaNo = Temiz(odaNo, 20);
        // An empty room number clears the assignment without any check.
        if (odaNo != "")
        {
            // Room numbers are shared across the whole tour: every non-cancelled reservation
            // counts here, expired options included.
            var rez = Db.TurRezervasyonlari.Where(x => x.TurId == r.TurId && x.Durum != TurRezDurumu.Iptal)
                .Select(x => x.Id).ToList();
            var ayni = Db.TurKatilimcilari.Where(x => rez.Contains(x.RezervasyonId) && x.OdaNo == odaNo
                && x.Id != k.Id).ToList();
            // The participant is rejected if adding them would exceed the room's capacity for
            // their own room type, or if anyone already in that room has a different type. For
            // example, if a double room holds two, two others already in it give 2 + 1 = 3 > 2.
            if (ayni.Count + 1 > OdaKisi(k.Oda) || ayni.Any(x => x.Oda != k.Oda))
                throw Hata($"{odaNo} numaralı oda {OdaAd(k.Oda).ToLowerInvariant()} kişilik ve dolu ya da " +
                    "farklı oda tipinde.");
        }
        k.OdaNo = odaNo;
        Db.SaveChanges();
    }

    public void EvrakYaz(int katilimciId, bool tamam)
    {
        Yaz();
        var k = Bul<TurKatilimci>(katilimciId, "Katılımcı");
        // The flag is set directly, even for tours that do not require documents.
        k.EvrakTamam = tamam; Db.SaveChanges();
    }

    // --- okuma / satış özeti ---------------------------------------------------------------

    public List<TurProgram> Turlar(bool hepsi = false)
    {
        Gor();
        // By default, a program is listed if it is on sale or if it ended no more than 30 days
        // ago, whatever its status; hepsi lists every program. Programs are ordered by start date.
        return Db.TurProgramlari.AsNoTracking()
            .Where(x => hepsi || x.Durum == TurDurumu.Satista || x.Bitis >= Bugun.AddDays(-30))
            .OrderBy(x => x.Baslangic).ToList();
    }

    public List<TurOzet> Ozetler(bool hepsi = false)
    {
        // Reads go through Turlar, so the read permission is checked there.
        return Turlar(hepsi).Select(OzetCikar).ToList();
    }

    private TurOzet OzetCikar(TurProgram x)
        {
            // Each summary reloads that tour's reservations through Rezervasyonlar, which also
            // computes the paid amount per reservation.
            var rez = Rezervasyonlar(x.Id);
            var aktif = rez.Where(y => Aktif(y)).ToList();
            var kat = Db.TurKatilimcilari.AsNoTracking()
                .Where(k => aktif.Select(a => a.Rez.Id).Contains(k.RezervasyonId)).ToList();
            var kesin = aktif.Where(y => y.Rez.Durum == TurRezDurumu.Kesin).Sum(y => y.Kisi);
            // Firm persons, option persons (active minus firm), free seats (quota minus active
            // persons), revenue from firm totals, the paid amounts summed over all rows in rez,
            // and the number of participants with incomplete documents.
            return new TurOzet(x, kesin, aktif.Sum(y => y.Kisi) - kesin, x.Kontenjan - aktif.Sum(y => y.Kisi),
                aktif.Where(y => y.Rez.Durum == TurRezDurumu.Kesin).Sum(y => y.Rez.ToplamKurus),
                rez.Sum(y => y.Odenen), kat.Count(k => !k.EvrakTamam));
        }

    /// <summary>
    /// Uses the same rule as Dolu, applied in memory to already loaded rows.
    /// </summary>
    private bool Aktif(TurRezSatir y)
    {
        if (y.Rez.Durum == TurRezDurumu.Iptal) return false;
        return y.Rez.Durum == TurRezDurumu.Kesin || !(y.Rez.OpsiyonBitis < Bugun);
    }

    public List<TurRezSatir> Rezervasyonlar(int turId)
    {
        Gor();
        var b = Db.TurRezervasyonlari.AsNoTracking().Where(x => x.TurId == turId).OrderBy(x => x.Id).ToList();
        // All accounts are loaded into a name map; a reservation whose account is missing gets an
        // empty name.
        var ca = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var ids = b.Select(x => x.Id).ToList();
        // Participants are counted per reservation in one grouped query; a reservation with no
        // participants gets 0 from GetValueOrDefault.
        var kisi = Db.TurKatilimcilari.AsNoTracking().Where(x => ids.Contains(x.RezervasyonId))
            .GroupBy(x => x.RezervasyonId).Select(g => new { g.Key, n = g.Count() })
            .ToDictionary(x => x.Key, x => x.n);
        // Odenen runs one pair of queries per reservation, so the cost grows with the number of
        // reservations on the tour.
        return b.Select(x => new TurRezSatir(x, ca.GetValueOrDefault(x.CariId, ""),
            kisi.GetValueOrDefault(x.Id), Odenen(x.Id))).ToList();
    }

    public List<TurKatilimci> Katilimcilar(int rezId)
    {
        Gor();
        return Db.TurKatilimcilari.AsNoTracking().Where(x => x.RezervasyonId == rezId)
            .OrderBy(x => x.Id).ToList();
    }

    public static string VizeAd(VizeDurumu d) => d switch
    {
        VizeDurumu.Gerekmez => "Gerekmez",
        VizeDurumu.Bekliyor => "Bekliyor",
        VizeDurumu.Basvuruldu => "Başvuruldu",
        VizeDurumu.Onaylandi => "Onaylandı",
        _ => "Reddedildi"
    };

    public TurVize VizeKaydet(TurVize g)
    {
        Yaz();
        Bul<TurKatilimci>(g.KatilimciId, "Katılımcı");
        // The order of the two dates is checked only when both are filled in.
        if (g.SonucTarihi is { } st && g.BasvuruTarihi is { } bt && st < bt)
            throw Hata("Sonuç tarihi başvurudan önce olamaz.");
        // A final decision, approved or rejected, must have a result date.
        if (g.Durum is VizeDurumu.Onaylandi or VizeDurumu.Reddedildi && g.SonucTarihi == null)
            throw Hata("Onay / ret için sonuç tarihini girin.");
        // A participant keeps at most one visa row: an existing row is overwritten, otherwise a
        // new one is added.
        var e = Db.TurVizeleri.FirstOrDefault(x => x.KatilimciId == g.KatilimciId)
            ?? Db.TurVizeleri.Add(new TurVize { KatilimciId = g.KatilimciId }).Entity;
        e.Durum = g.Durum; e.PasaportBitis = g.PasaportBitis;
        e.BasvuruTarihi = g.BasvuruTarihi; e.SonucTarihi = g.SonucTarihi;
        e.Not = Temiz(g.Not, 500);
        Db.SaveChanges();
        return e;
    }

    /// <summary>Tur vizesi: pasaportu tur bitişinden 6 ay sonrasından önce biten, vizesi reddedilmiş ya da
    /// kalkışa 14 gün kala vizesi onaylanmamış katılımcılar uyarıyla listelenir.</summary>
    public List<VizeSatir> VizeListesi(int turId)
    {
        Gor();
        var tur = Bul<TurProgram>(turId, "Tur");
        // Participants of cancelled reservations are left out; expired options stay in the list.
        var rez = Db.TurRezervasyonlari.AsNoTracking()
            .Where(x => x.TurId == turId && x.Durum != TurRezDurumu.Iptal).ToDictionary(x => x.Id, x => x.No);
        var kat = Db.TurKatilimcilari.AsNoTracking().Where(x => rez.Keys.Contains(x.RezervasyonId))
            .OrderBy(x => x.RezervasyonId).ThenBy(x => x.Id).ToList();
        var ids = kat.Select(x => x.Id).ToHashSet();
        var vz = Db.TurVizeleri.AsNoTracking().Where(x => ids.Contains(x.KatilimciId))
            .ToDictionary(x => x.KatilimciId);
        // The passport threshold is the tour's end plus PasaportAyKurali months;
        // DateOnly.AddMonths moves an end on the 31st to the last day of a shorter target month.
        var esik = tur.Bitis.AddMonths(PasaportAyKurali);
        return (from k in kat
                let v = vz.GetValueOrDefault(k.Id)
                let u = vizeUyari(k, v, tur, esik)
                select new VizeSatir(k, rez.GetValueOrDefault(k.RezervasyonId, ""), v, u)).ToList();
    }

    /// <summary>Yolcu listesi: kesin rezervasyonlardaki her yolcu, oda ve rezervasyon bilgisiyle.</summary>
    public Rapor.RaporTablo YolcuListesi(int turId, bool kimlikDahil = false)
    {
        Gor();
        var t = Bul<TurProgram>(turId, "Tur");
        // Only firm reservations appear on the passenger list; options are left out.
        var rez = Db.TurRezervasyonlari.AsNoTracking().Where(x => x.TurId == turId
            && x.Durum == TurRezDurumu.Kesin).ToList().ToDictionary(x => x.Id);
        // Rows are sorted by room number and then by name, so people sharing a room are listed
        // together.
        var kat = Db.TurKatilimcilari.AsNoTracking().Where(x => rez.Keys.Contains(x.RezervasyonId))
            .OrderBy(x => x.OdaNo).ThenBy(x => x.AdSoyad).ToList();
        // The identity column is optional, so the columns are built up in the same order the row
        // values are added below.
        var sut = new List<Rapor.Sutun> { new("Sıra", Rapor.SutunTuru.Sayi, 0.4), new("Ad soyad", Rapor.SutunTuru.Metin, 2.0) };
        if (kimlikDahil) sut.Add(new("T.C. / pasaport", Rapor.SutunTuru.Metin, 1.4));
        sut.AddRange(new Rapor.Sutun[]
        {
            new("Doğum", Rapor.SutunTuru.Tarih, 1.0), new("Telefon", Rapor.SutunTuru.Metin, 1.0),
            new("Oda", Rapor.SutunTuru.Metin, 1.0), new("Oda no", Rapor.SutunTuru.Metin, 1.0),
            new("Evrak", Rapor.SutunTuru.Metin, 1.0), new("Rezervasyon", Rapor.SutunTuru.Metin, 1.0)
        });
        var r = new Rapor.RaporTablo
        {
            Baslik = "Yolcu listesi — " + t.Kod + " " + t.Ad,
            AltBaslik = $"{Tarih.Yaz(t.Baslangic)} – {Tarih.Yaz(t.Bitis)} · {t.Kalkis} · rehber {t.Rehber}",
            Sutunlar = sut
        };
        var sıra = 0;
        foreach (var k in kat)
        {
            // Children are marked in the name cell rather than in a separate column.
            var satir = new List<object?> { ++sıra, k.AdSoyad + (k.Cocuk ? " (çocuk)" : "") };
            if (kimlikDahil) satir.Add(k.KimlikNo);
            // These values must stay in the same order as the columns added after the optional
            // identity column.
            satir.AddRange(new object?[]
            {
                k.DogumTarihi, k.Telefon, OdaAd(k.Oda), k.OdaNo,
                k.EvrakTamam ? "Tamam" : "EKSİK", rez[k.RezervasyonId].No
            });
            r.Satirlar.Add(satir.ToArray());
        }
        return r;
    }

    private string vizeUyari(TurKatilimci k, TurVize? v, TurProgram t, DateOnly esik)
    {
        var u = new List<string>();
        // A warning is raised when the passport ends before the threshold; without a visa row
        // there is no passport date and no passport warning.
        if (v?.PasaportBitis is { } pb && pb < esik)
            u.Add($"pasaport {Tarih.Yaz(pb)}'de bitiyor (tur bitişi + {PasaportAyKurali} ay: {Tarih.Yaz(esik)})");
        // A rejection always warns. Otherwise, a missing visa row or any status other than
        // not-needed or approved warns once the start is 14 days away or less, which includes
        // tours that have already started.
        if (v?.Durum == VizeDurumu.Reddedildi) u.Add("vize reddedildi");
        else if ((v == null || v.Durum is not (VizeDurumu.Gerekmez or VizeDurumu.Onaylandi))
            && t.Baslangic.DayNumber - Bugun.DayNumber <= 14)
            u.Add("kalkışa 14 gün kaldı, vize onaylanmadı");
        // Several warnings are joined with " · "; an empty string means no warning.
        return string.Join(" · ", u);
    }

    // --- blok / görevli --------------------------------------------------------------------

    public static string BlokAd(BlokTuru t) => t == BlokTuru.Ucus ? "Uçuş" : "Otel";

    public TurBlok BlokKaydet(TurBlok g)
    {
        Yaz();
        var t = Bul<TurProgram>(g.TurId, "Tur");
        if (string.IsNullOrWhiteSpace(g.Ad))
            throw Hata(g.Tur == BlokTuru.Ucus ? "Havayolunu yazın." : "Otel adını yazın.");
        if (g.Kontenjan <= 0) throw Hata("Kontenjan (koltuk / oda) sıfırdan büyük olmalı.");
        // For hotels, checkout must come after check-in when both dates are given; flight blocks
        // have no end date.
        if (g.Tur == BlokTuru.Otel && g.Baslangic != null && g.Bitis != null && g.Bitis <= g.Baslangic)
            throw Hata("Otel çıkışı girişten sonra olmalı.");
        // A block's start date may fall from three days before the tour starts to three days after
        // it ends.
        if (g.Baslangic is { } bt && (bt < t.Baslangic.AddDays(-3) || bt > t.Bitis.AddDays(3)))
            throw Hata("Blok tarihi tur tarihlerinin dışında.");
        // An existing block is loaded by Id and must belong to the given tour; a new one is tied
        // to that tour.
        var e = g.Id != 0 ? Bul<TurBlok>(g.Id, "Blok")
            : Db.TurBloklari.Add(new TurBlok { TurId = t.Id }).Entity;
        if (e.TurId != t.Id) throw Hata("Blok başka tura ait.");
        e.Tur = g.Tur; e.Ad = Temiz(g.Ad, 120); e.Detay = Temiz(g.Detay, 200);
        // The end date is kept only for hotel blocks and cleared for flights.
        e.Baslangic = g.Baslangic; e.Bitis = g.Tur == BlokTuru.Otel ? g.Bitis : null;
        e.Kontenjan = g.Kontenjan; e.OpsiyonTarihi = g.OpsiyonTarihi;
        e.Not = Temiz(g.Not, 500);
        Db.SaveChanges();
        return e;
    }

    public void BlokSil(int id)
    {
        Yaz();
        Db.TurBloklari.Remove(Bul<TurBlok>(id, "Blok"));
        Db.SaveChanges();
    }

    /// <summary>Oda sayısı: her rezervasyonda oda tipi başına kişi sayısı oda kapasitesine bölünüp yukarı
    /// yuvarlanır. Tek kişilik oda = 1, çift = 2, üç kişilik = 3, dört kişilik = 4 yatak.</summary>
    public static int OdaSayisi(IEnumerable<TurKatilimci> k) =>
        k.GroupBy(x => (x.RezervasyonId, x.Oda)).Sum(g =>
        {
            // Participants are grouped by reservation and room type, so people from different
            // reservations never share a computed room. For example, three participants of one
            // reservation in double rooms need ceil(3 / 2) = 2 rooms.
            var kap = g.Key.Oda switch { OdaTipi.Tek => 1, OdaTipi.Cift => 2, OdaTipi.Uc => 3, _ => 4 };
            return (int)Math.Ceiling(g.Count() / (double)kap);
        });

    public List<BlokSatir> Bloklar(int turId)
    {
        Gor();
        // Cancelled reservations are left out, but expired options still count toward block usage.
        var rez = Db.TurRezervasyonlari.AsNoTracking()
            .Where(x => x.TurId == turId && x.Durum != TurRezDurumu.Iptal).Select(x => x.Id).ToList();
        var kat = Db.TurKatilimcilari.AsNoTracking().Where(x => rez.Contains(x.RezervasyonId)).ToList();
        var oda = OdaSayisi(kat);
        return Db.TurBloklari.AsNoTracking().Where(x => x.TurId == turId)
            .OrderBy(x => x.Tur).ThenBy(x => x.Baslangic).ToList()
            .Select(b =>
            {
                // Flight blocks are compared with the number of participants, hotel blocks with
                // the computed room count.
                var dolu = b.Tur == BlokTuru.Ucus ? kat.Count : oda;
                var u = new List<string>();
                if (dolu > b.Kontenjan) u.Add($"kontenjan aşıldı ({dolu}/{b.Kontenjan})");
                if (b.OpsiyonTarihi is { } op)
                {
                    // A past option date warns that it has passed; a date within seven days
                    // reports the days left, so a date three days away shows "3 gün kaldı".
                    if (op < Bugun) u.Add("opsiyon " + Tarih.Yaz(op) + " geçti");
                    else if (op <= Bugun.AddDays(7)) u.Add($"opsiyon {Tarih.Yaz(op)} — {op.DayNumber - Bugun.DayNumber} gün kaldı");
                }
                return new BlokSatir(b, dolu, string.Join(" · ", u));
            }).ToList();
    }

    public static readonly string[] Gorevler =
        ["Kafile başkanı", "Rehber", "Din görevlisi", "Sağlık görevlisi", "Şoför", "Diğer"];

    public TurGorevli GorevliKaydet(TurGorevli g)
    {
        Yaz();
        Bul<TurProgram>(g.TurId, "Tur");
        // When a staff member is chosen and no name is given, the name is copied from the
        // personnel record into the incoming object before the checks.
        if (g.PersonelId is { } pid)
        {
            var p = Bul<Personel>(pid, "Personel");
            if (string.IsNullOrWhiteSpace(g.AdSoyad)) g.AdSoyad = p.AdSoyad;
        }
        if (string.IsNullOrWhiteSpace(g.AdSoyad)) throw Hata("Görevlinin adını yazın ya da personel seçin.");
        if (string.IsNullOrWhiteSpace(g.Gorev)) throw Hata("Görevi seçin.");
        // An existing entry must belong to the same tour; a new one is tied to g.TurId.
        var e = g.Id != 0 ? Bul<TurGorevli>(g.Id, "Görevli")
            : Db.TurGorevlileri.Add(new TurGorevli { TurId = g.TurId }).Entity;
        if (e.TurId != g.TurId) throw Hata("Görevli başka tura ait.");
        e.PersonelId = g.PersonelId; e.AdSoyad = Temiz(g.AdSoyad, 120);
        e.Gorev = Temiz(g.Gorev, 60); e.Telefon = Temiz(g.Telefon, 30);
        Db.SaveChanges();
        return e;
    }

    public void GorevliSil(int id)
    {
        Yaz();
        Db.TurGorevlileri.Remove(Bul<TurGorevli>(id, "Görevli"));
        Db.SaveChanges();
    }

    public List<TurGorevli> Gorevliler(int turId)
    {
        Gor();
        return Db.TurGorevlileri.AsNoTracking().Where(x => x.TurId == turId).OrderBy(x => x.Id).ToList();
    }

    /// <summary>Tur uyarıları: opsiyon süresi dolmak üzere, kesinde ödeme eksik, evrak eksik, blok
    /// kontenjanı aşılmış ya da blok opsiyonu yaklaşmış. Yazma yetkisi varsa uyarılar günlük anahtarla
    /// hatırlatma olarak bildirilir.</summary>
    public List<string> Uyarilar()
    {
        Gor();
        var u = new List<string>();
        // Only the tours Turlar lists by default are scanned, and for each one every non-cancelled
        // reservation is checked.
        foreach (var x in Turlar())
        {
            foreach (var y in Rezervasyonlar(x.Id).Where(y => y.Rez.Durum != TurRezDurumu.Iptal))
            {
                // An option is flagged when its expiry is tomorrow or earlier; a date already past
                // is shown as "DOLDU".
                if (y.Rez.Durum == TurRezDurumu.Opsiyon && y.Rez.OpsiyonBitis is { } f && f <= Bugun.AddDays(1))
                    u.Add($"{y.Rez.No} · {y.Odeyen}: opsiyon {(f < Bugun ? "DOLDU" : "yarın doluyor")} ({x.Ad})");
                // An unpaid balance is flagged only on firm reservations whose tour starts between
                // today and seven days from now.
                if (x.Baslangic <= Bugun.AddDays(7) && x.Baslangic >= Bugun
                    && y.Rez.Durum == TurRezDurumu.Kesin && y.Kalan > 0)
                    u.Add($"{y.Rez.No} · {y.Odeyen}: {Para.Yaz(y.Kalan)} ödeme eksik, tur {Tarih.Yaz(x.Baslangic)}");
                // Missing documents are flagged from 14 days before the start onward, with one
                // query per reservation through Katilimcilar.
                if (x.EvrakGerekli && x.Baslangic <= Bugun.AddDays(14)
                    && Katilimcilar(y.Rez.Id).Any(k => !k.EvrakTamam))
                    u.Add($"{y.Rez.No} · {y.Odeyen}: evrak eksik ({x.Ad})");
            }
        }
        // Block warnings come from Bloklar for tours that are not cancelled and have not yet
        // ended.
        foreach (var t in Turlar().Where(x => x.Durum != TurDurumu.Iptal && x.Bitis >= Bugun))
            foreach (var b in Bloklar(t.Id).Where(x => x.Uyari != ""))
                u.Add($"{t.Kod} · {BlokAd(b.Blok.Tur)} {b.Blok.Ad}: {b.Uyari}");
        // Notifications are sent only with write permission and a writable licence; the key
        // combines today's date and the warning text, so it changes every day.
        if (O.Var("tur.yaz") && O.Lisans.Yazilabilir)
        {
            // The notifications are saved in one SaveChanges after the loop.
            foreach (var x in u) Bildir($"tur:{Bugun:yyyyMMdd}:{x}", "tur", "Tur hatırlatması", x);
            Db.SaveChanges();
        }
        return u;
    }
}
