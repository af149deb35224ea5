/*
 * Builds printable output models for appointments, memberships and course enrollments. Each public
 * method first runs the session permission check, then loads its record without change tracking
 * and throws the exception returned by Hata when the record is missing. It then fills header
 * fields, an optional table and paragraphs on a CiktiModeli. The model's Tur string selects the
 * signature block that Imza attaches as the last step. Private helpers resolve a customer name,
 * create tables stamped with the current user and time, and format kuruş amounts.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Cikti;

/// <summary>
/// Sektör modüllerinin (randevu, üyelik, kurs) çıktı üreticileri. Her biri
/// yazdırmadan önce YETKİ KONTROLÜNDEN geçer.
/// </summary>
public sealed partial class SektorBelgeleri(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Returns an empty string both when no customer id is given and when the id matches no row, so
    /// callers can put the result straight into a field.
    /// </summary>
    private string Cari(int? id) => id.HasValue
        ? Db.Cariler.AsNoTracking().Where(c => c.Id == id).Select(c => c.Ad).FirstOrDefault() ?? ""
        : "";

    /// <summary>
    /// Every table built here records the session user's full name and the time Simdi as its
    /// creator and creation time.
    /// </summary>
    private RaporTablo Tablo(string baslik, params Sutun[] s) => new()
    {
        Baslik = baslik,
        Sutunlar = [.. s],
        Olusturan = O.Kullanici.AdSoyad,
        Olusturma = Simdi,
    };

    /// <summary>
    /// Looks up the signature list registered for the model's Tur, so each Tur string set in this
    /// class must match a registered output type.
    /// </summary>
    private static CiktiModeli Imza(CiktiModeli m) => m.Imzalar(CiktiServisi.TurBul(m.Tur).Imzalar);

    private static string Para2(long k) => Para.Yaz(k);

    /// <summary>Randevu fişi — müşteriye verilen onay.</summary>
    public CiktiModeli RandevuFisi(int id)
    {
        // The permission check comes before any query, so a caller without rights never causes the
        // appointment to be read.
        O.Gor("randevu", "randevu.gor");
        var r = Db.Randevular.AsNoTracking().FirstOrDefault(x => x.Id == id)
                ?? throw Hata("Randevu bulunamadı.");
        // The resource may be missing, so the field below falls back to an empty string instead of
        // dereferencing null.
        var kaynak = Db.RandevuKaynaklari.AsNoTracking().FirstOrDefault(x => x.Id == r.KaynakId);

        var m = new CiktiModeli { Tur = "randevu-fisi", No = r.No };
        // Müşteri tanımlı ise cari adı; değilse serbest girilen ad.
        m.Alanlar(r.CariId.HasValue ? ("Müşteri", Cari(r.CariId)) : ("Müşteri", r.MusteriAd),
                  ("Personel / oda", kaynak?.Ad ?? ""), ("Tarih",
                  $"{r.Baslangic:dd.MM.yyyy HH\\:mm} – {r.Bitis:HH\\:mm}"),
                  ("Durum", RandevuServisi.DurumAd(r.Durum)));

        var t = Tablo("Hizmetler",
            new Sutun("Hizmet / ürün", SutunTuru.Metin, 3),
            new Sutun("Süre (dk)", SutunTuru.Sayi),
            new Sutun("Miktar", SutunTuru.Miktar),
            new Sutun("Tutar", SutunTuru.Para, 1, true));
        // Rows are ordered by Id so the printed order is the order the items were added.
        foreach (var k in Db.RandevuKalemleri.AsNoTracking().Where(x => x.RandevuId == r.Id).OrderBy(x => x.Id))
            t.Satirlar.Add([k.Ad, k.SureDk, k.Miktar == 0 ? 1m : k.Miktar, k.FiyatKurus * (k.Miktar == 0 ? 1m : k.Miktar)]);
        m.Tablo(t);

        // The discount line appears only for a positive discount.
        if (r.IndirimKurus > 0)
            m.Paragraf($"İndirim: {Para2(r.IndirimKurus)}");
        // The total is the stored ToplamKurus, not a sum of the table rows.
        m.Paragraf($"Toplam (KDV dahil): {Para2(r.ToplamKurus)}", true)
         .Paragraf(r.Not);
        return Imza(m);
    }

    /// <summary>Hizmet takip tutanağı / iş emri — hizmet yerinde doldurulur; yapılan
    /// işler, eksikler ve müşteri değerlendirmesi işaretlenir.</summary>
    public CiktiModeli HizmetTutanagi(int id)
    {
        O.Gor("randevu", "randevu.gor");
        var r = Db.Randevular.AsNoTracking().FirstOrDefault(x => x.Id == id)
                ?? throw Hata("Randevu bulunamadı.");
        var kaynak = Db.RandevuKaynaklari.AsNoTracking().FirstOrDefault(x => x.Id == r.KaynakId);

        var m = new CiktiModeli { Tur = "hizmet-tutanagi", No = r.No };
        // Start and end times are left as dotted blanks to be filled in by hand on site.
        m.Alanlar(r.CariId.HasValue ? ("Müşteri", Cari(r.CariId)) : ("Müşteri", r.MusteriAd),
                  ("Ekip / personel", kaynak?.Ad ?? ""),
                  ("Planlanan", $"{r.Baslangic:dd.MM.yyyy HH\\:mm} – {r.Bitis:HH\\:mm}"),
                  ("Başlama saati", "…… : ……"), ("Bitiş saati", "…… : ……"));

        var t = Tablo("Yapılacak işler",
            new Sutun("Hizmet", SutunTuru.Metin, 3), new Sutun("Miktar", SutunTuru.Miktar),
            new Sutun("Yapıldı", SutunTuru.Metin, 0.6), new Sutun("Not", SutunTuru.Metin, 1.6));
        // Unlike the appointment slip, this table has no prices. Each row gets an empty checkbox
        // and an empty note cell for handwriting.
        foreach (var k in Db.RandevuKalemleri.AsNoTracking().Where(x => x.RandevuId == r.Id).OrderBy(x => x.Id))
            t.Satirlar.Add([k.Ad, k.Miktar == 0 ? 1m : k.Miktar, "☐", ""]);
        m.Tablo(t);

        m.Bolum("Eksik / sonraki ziyarette yapılacak")
         .Paragraf("…………………………………………………………………………………………………………………………");
        m.Bolum("Müşteri değerlendirmesi")
         .Paragraf("☐ İş eksiksiz teslim alındı     ☐ Eksik var (yukarıda yazıldı)");
        return Imza(m.Paragraf(r.Not));
    }

    /// <summary>Üyelik belgesi.</summary>
    public CiktiModeli UyelikBelgesi(int id)
    {
        O.Gor("uyelik", "uyelik.gor");
        var u = Db.Uyelikler.AsNoTracking().FirstOrDefault(x => x.Id == id)
                ?? throw Hata("Üyelik bulunamadı.");

        var m = new CiktiModeli { Tur = "uyelik-belgesi", No = u.No };
        // Optional values become empty fields when unused. For example, SeansHakki 10 with
        // Kullanilan 3 prints "10 (kullanılan 3)", while SeansHakki 0 prints nothing.
        m.Alanlar(("Üye", Cari(u.CariId)), ("Paket", u.PaketAd),
                  ("Tür", UyelikServisi.TurAd(u.Tur)),
                  ("Başlangıç", Tarih.Yaz(u.Baslangic)),
                  ("Bitiş", Tarih.Yaz(u.Bitis)),
                  ("Seans hakkı", u.SeansHakki > 0 ? $"{u.SeansHakki} (kullanılan {u.Kullanilan})" : ""),
                  ("Dondurulan gün", u.DondurulanGun > 0 ? u.DondurulanGun.ToString() : ""),
                  ("Ücret", Para2(u.FiyatKurus)),
                  ("Durum", UyelikServisi.DurumAd(u.Durum)));
        return Imza(m.Paragraf(u.Not));
    }

    /// <summary>Kurs kayıt formu — altına kaydın taksit planı konur.</summary>
    public CiktiModeli KursKayitFormu(int kayitId)
    {
        O.Gor("egitim", "kurs.gor");
        var k = Db.KursKayitlari.AsNoTracking().FirstOrDefault(x => x.Id == kayitId)
                ?? throw Hata("Kayıt bulunamadı.");
        // First, not FirstOrDefault, is used here, so an enrollment whose group row is missing
        // throws instead of printing partial data.
        var g = Db.KursGruplari.AsNoTracking().First(x => x.Id == k.GrupId);

        var m = new CiktiModeli { Tur = "kurs-kayit", No = k.No };
        m.Alanlar(("Öğrenci", k.OgrenciAd), ("Veli / ödeyen", Cari(k.CariId)),
                  ("Grup", g.Kod + " " + g.Ad), ("Branş", g.Brans), ("Eğitmen", g.Egitmen),
                  ("Derslik", g.Derslik),
                  ("Dönem", Tarih.Yaz(g.Baslangic) + " – " + Tarih.Yaz(g.Bitis)),
                  ("Ders saati", $"{g.DersSaati:HH\\:mm} ({g.DersSureDk} dk)"),
                  ("Kayıt tarihi", Tarih.Yaz(k.KayitTarihi)),
                  ("Ücret", Para2(k.UcretKurus)),
                  ("İndirim", k.IndirimKurus > 0 ? Para2(k.IndirimKurus) : ""),
                  ("Durum", KursServisi.DurumAd(k.Durum)));

        var t = Tablo("Taksit planı",
            new Sutun("Taksit", SutunTuru.Sayi, 0.6), new Sutun("Vade"), new Sutun("Tutar", SutunTuru.Para, 1, true),
            new Sutun("Ödeme"));
        // Installments are listed by Sira, and an installment with no payment date shows a dash.
        foreach (var x in Db.KursTaksitleri.AsNoTracking().Where(x => x.KayitId == k.Id).OrderBy(x => x.Sira))
            t.Satirlar.Add([x.Sira, Tarih.Yaz(x.Vade), x.TutarKurus, x.OdemeTarihi is { } od ? Tarih.Yaz(od) : "—"]);

        return Imza(m.Tablo(t).Paragraf(k.Not));
    }

    /// <summary>Katılım belgesi — tamamlanan veya devam eden kayıt için,
    /// OLUŞTURULDUĞU ANIN devam durumuyla düzenlenir.</summary>
    public CiktiModeli KatilimBelgesi(int kayitId)
    {
        O.Gor("egitim", "kurs.gor");
        var k = Db.KursKayitlari.AsNoTracking().FirstOrDefault(x => x.Id == kayitId)
                ?? throw Hata("Kayıt bulunamadı.");
        // Enrollments that have left the course are refused outright. Both completed and ongoing
        // enrollments continue.
        if (k.Durum == KursKayitDurumu.Ayrildi)
            throw Hata("Kurstan ayrılan öğrenciye katılım belgesi düzenlenmez.");
        var g = Db.KursGruplari.AsNoTracking().First(x => x.Id == k.GrupId);
        // Devam returns attendance for the whole group, and the row for this enrollment is picked
        // out. No row is possible, giving null.
        var devam = new KursServisi(Db, O).Devam(g.Id).FirstOrDefault(x => x.KayitId == k.Id);

        var m = new CiktiModeli { Tur = "katilim-belgesi", No = k.No };
        // The attendance fields stay empty when there is no row or no lesson with attendance
        // taken. Attended lessons count present plus late, so Ders 20, Var 15, Gec 2 prints 17,
        // with the percentage shown without decimals.
        m.Alanlar(("Öğrenci", k.OgrenciAd), ("Kurs", g.Ad + (g.Brans != "" ? " (" + g.Brans + ")" : "")),
                  ("Dönem", Tarih.Yaz(g.Baslangic) + " – " + Tarih.Yaz(g.Bitis)),
                  ("Eğitmen", g.Egitmen),
                  ("Yoklama alınan ders", devam is { Ders: > 0 } ? devam.Ders.ToString() : ""),
                  ("Katıldığı ders", devam is { Ders: > 0 } ? (devam.Var + devam.Gec).ToString() : ""),
                  ("Devam", devam is { Ders: > 0 } ? $"%{devam.DevamYuzde:0}" : ""),
                  ("Durum", k.Durum == KursKayitDurumu.Tamamladi ? "Kursu tamamladı" : "Devam ediyor"));

        // The closing statement depends on status: Tamamladi gives the completion sentence with
        // both dates, and any other allowed status gives the ongoing sentence with the start date
        // only.
        return Imza(m.Paragraf(k.Durum == KursKayitDurumu.Tamamladi
            ? $"{k.OgrenciAd}, {Tarih.Yaz(g.Baslangic)} – {Tarih.Yaz(g.Bitis)} tarihleri arasında düzenlenen {g.Ad} kursunu tamamlamıştır."
            : $"{k.OgrenciAd}, {Tarih.Yaz(g.Baslangic)} tarihinde başlayan {g.Ad} kursuna devam etmektedir.", true));
    }
}
