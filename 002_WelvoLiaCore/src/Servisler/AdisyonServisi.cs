/*
 * Runs the restaurant ticket (adisyon) workflow on the shared FirmaDb context and the session
 * object O: defining tables, menu items and recipes; opening tickets; adding, cancelling and
 * comping lines; tracking kitchen state; taking payments; closing; and reporting. Money is kept as
 * whole kuruş in long values. Toplam is the single place where totals are derived, and
 * IndirimServis, OdemeAl, Kapat, MasaPlani and GunSonuRaporu all reuse it. Most changing methods
 * first check a permission key through O and then load the ticket through Acik, which refuses
 * tickets that are not open. Kapat builds a MuhasebeServisi, and StokDus builds a StokServisi, on
 * the same Db and O, so the work of those services goes through this context.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Adisyon modülü. Alt modül yetkileri: "adisyon.kasa" kapatma/indirim/ödeme,
/// "adisyon.iptal" iptal/ikram, "menu.yonet" masa/menü/reçete tanımı.
/// </summary>
public sealed class AdisyonServisi : ServisTemeli
{
    public AdisyonServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Read permission check; every listing and report method calls it, while Toplam has no
    /// permission check of its own.
    /// </summary>
    private void Gor() => O.Gor("adisyon", "adisyon.gor");
    private void Yaz() => O.Yaz("adisyon", "adisyon.yaz");

    /// <summary>
    /// Any value other than Masa or Paket, including an undefined enum value, is labelled "Gel-al".
    /// </summary>
    public static string TurAd(AdisyonTuru t) => t switch
    {
        AdisyonTuru.Masa => "Masa",
        AdisyonTuru.Paket => "Paket",
        _ => "Gel-al"
    };

    /// <summary>
    /// The discard arm labels every other value, including the served state, as "Servis edildi".
    /// </summary>
    public static string MutfakAd(MutfakDurumu d) => d switch
    {
        MutfakDurumu.Bekliyor => "Bekliyor",
        MutfakDurumu.Hazirlaniyor => "Hazırlanıyor",
        MutfakDurumu.Hazir => "Hazır",
        _ => "Servis edildi"
    };

    // ———————————————————————— ayar ————————————————————————

    /// <summary>Masa kaydet (ad/bölüm/kapasite/aktif).</summary>
    public Masa MasaKaydet(Masa m)
    {
        O.Yaz("adisyon", "menu.yonet");
        if (string.IsNullOrWhiteSpace(m.Ad)) throw Hata("Masa adını yazın.");
        // The range pattern rejects 0 and anything above 200, e.g. 201.
        if (m.Kapasite is < 1 or > 200) throw Hata("Kapasite 1–200 olmalı.");
        var ad = Temiz(m.Ad, 30);
        // Names must be unique only among active tables, and the record's own Id is excluded so it
        // can keep its name; a passive table may share a name with an active one.
        if (Db.Masalar.Any(x => x.Ad == ad && x.Id != m.Id && x.Aktif)) throw Hata(ad + " adında masa var.");
        // Id 0 means a new table, placed after the current highest Sira; the nullable cast makes
        // Max yield null on an empty set, so the first table gets Sira 1.
        var kayit = m.Id != 0 ? Bul<Masa>(m.Id, "Masa")
            : Db.Masalar.Add(new Masa { Sira = (Db.Masalar.Max(x => (int?)x.Sira) ?? 0) + 1 }).Entity;
        // For a new table kayit.Id is still 0 at this point, so no ticket matches; only an
        // existing table with an open ticket is kept from being deactivated.
        if (!m.Aktif && Db.Adisyonlar.Any(x => x.MasaId == kayit.Id && x.Durum == AdisyonDurumu.Acik))
            throw Hata("Açık adisyonu olan masa pasif yapılamaz.");
        kayit.Ad = ad;
        kayit.Bolum = Temiz(m.Bolum, 30);
        kayit.Kapasite = m.Kapasite;
        kayit.Aktif = m.Aktif;
        Db.SaveChanges();
        return kayit;
    }

    /// <summary>Menü kalemi kaydet.</summary>
    public MenuKalem MenuKaydet(MenuKalem k)
    {
        O.Yaz("adisyon", "menu.yonet");
        if (string.IsNullOrWhiteSpace(k.Ad)) throw Hata("Ürün adını yazın.");
        // A price of zero kuruş is allowed; the VAT rate must lie in 0–100.
        if (k.FiyatKurus < 0 || k.KdvOran is < 0 or > 100) throw Hata("Fiyat / KDV geçersiz.");
        // The lookup result is discarded; this only confirms that the linked stock product id
        // resolves before anything is written.
        if (k.UrunId is int uid) Bul<Urun>(uid, "Stok ürünü");
        var e = k.Id != 0 ? Bul<MenuKalem>(k.Id, "Menü ürünü")
            : Db.MenuKalemleri.Add(new MenuKalem { Sira = (Db.MenuKalemleri.Max(x => (int?)x.Sira) ?? 0) + 1 }).Entity;
        e.Ad = Temiz(k.Ad, 120);
        e.Kategori = Temiz(k.Kategori, 60);
        e.FiyatKurus = k.FiyatKurus;
        e.KdvOran = k.KdvOran;
        // A linked UrunId makes StokDus take one unit of that product per portion sold, and
        // MenuMaliyetleri costs it in the same way.
        e.UrunId = k.UrunId;
        e.Mutfak = k.Mutfak;
        e.Aktif = k.Aktif;
        Db.SaveChanges();
        return e;
    }

    /// <summary>Reçete: bir menü ürününün stoktan düşeceği malzemeler (adisyon kapanınca).</summary>
    public void ReceteYaz(int menuKalemId, IReadOnlyList<(int urunId, decimal miktar)> satirlar)
    {
        O.Yaz("adisyon", "menu.yonet");
        var mk = Bul<MenuKalem>(menuKalemId, "Menü ürünü");
        // All validation runs before any row is removed, so a rejected call leaves the old recipe
        // untouched.
        if (satirlar.Any(x => x.miktar <= 0)) throw Hata("Malzeme miktarı sıfırdan büyük olmalı.");
        // Repeated product ids are refused: [(5, 1), (5, 2)] gives 2 rows but 1 distinct id.
        if (satirlar.Select(x => x.urunId).Distinct().Count() != satirlar.Count) throw Hata("Aynı malzeme reçetede iki kez var.");
        foreach (var (urunId, _) in satirlar) Bul<Urun>(urunId, "Malzeme");
        // Replace-all: old rows are removed and the new ones added, and a single SaveChanges
        // writes both; an empty list clears the recipe.
        Db.ReceteSatirlari.RemoveRange(Db.ReceteSatirlari.Where(x => x.MenuKalemId == mk.Id));
        foreach (var (urunId, miktar) in satirlar)
            Db.ReceteSatirlari.Add(new ReceteSatir { MenuKalemId = mk.Id, UrunId = urunId, Miktar = miktar });
        Db.SaveChanges();
    }

    public List<Masa> Masalar(bool hepsi = false)
    {
        Gor();
        return Db.Masalar.AsNoTracking().Where(x => hepsi || x.Aktif)
            .OrderBy(x => x.Bolum).ThenBy(x => x.Sira).ToList();
    }

    public List<MenuKalem> Menu(bool hepsi = false)
    {
        Gor();
        return Db.MenuKalemleri.AsNoTracking().Where(x => hepsi || x.Aktif)
            .OrderBy(x => x.Kategori).ThenBy(x => x.Sira).ToList();
    }

    /// <summary>
    /// The menu item id is not looked up, so an unknown id simply returns an empty list.
    /// </summary>
    public List<ReceteSatir> Recete(int menuKalemId)
    {
        Gor();
        return Db.ReceteSatirlari.AsNoTracking().Where(x => x.MenuKalemId == menuKalemId).ToList();
    }

    // ———————————————————————— adisyon ————————————————————————

    /// <summary>Adisyon aç. Masa tipinde masanın açık adisyonu varsa reddedilir.</summary>
    public Adisyon Ac(AdisyonTuru tur, int? masaId = null, int kisi = 1, int? cariId = null,
        string musteriAd = "", string telefon = "", string adres = "")
    {
        Yaz();
        // A Masa ticket needs an existing, active table with no open ticket; for other types any
        // masaId passed in is dropped.
        if (tur == AdisyonTuru.Masa)
        {
            var m = Bul<Masa>(masaId, "Masa");
            if (!m.Aktif) throw Hata(m.Ad + " pasif.");
            if (Db.Adisyonlar.Any(x => x.MasaId == m.Id && x.Durum == AdisyonDurumu.Acik))
                throw Hata(m.Ad + " masasında açık adisyon var.");
        }
        else masaId = null;
        // A delivery order needs either an address or a registered customer.
        if (tur == AdisyonTuru.Paket && string.IsNullOrWhiteSpace(adres) && cariId is null)
            throw Hata("Paket siparişte adres ya da kayıtlı müşteri gerekir.");
        if (cariId is int cid) Bul<Cari>(cid, "Müşteri");
        if (kisi is < 1 or > 500) throw Hata("Kişi sayısı geçersiz.");
        // The ticket number comes from Db.SiradakiNo with the "AD" prefix, and Acan stores the
        // current user's name.
        var e = Db.Adisyonlar.Add(new Adisyon
        {
            No = Db.SiradakiNo("AD"), Tur = tur, MasaId = masaId, KisiSayisi = kisi,
            CariId = cariId, MusteriAd = Temiz(musteriAd, 120), Telefon = Temiz(telefon, 30),
            Adres = Temiz(adres, 300), Acilis = Simdi, Acan = O.Kullanici.AdSoyad
        });
        Db.SaveChanges();
        return e.Entity;
    }

    /// <summary>
    /// Guard used by Ekle, KalemIptal, Ikram, MasaTasi, Birlestir, IndirimServis, OdemeAl, Kapat,
    /// Iptal and OdemeSil; it returns the ticket only when its state is Acik.
    /// </summary>
    private Adisyon Acik(int id)
    {
        var a = Bul<Adisyon>(id, "Adisyon");
        if (a.Durum != AdisyonDurumu.Acik) throw Hata(a.No + " kapalı.");
        return a;
    }

    /// <summary>Kalem ekle. Mutfağa gitmeyen ürün direkt "servis edildi" doğar.</summary>
    public AdisyonKalem Ekle(int adisyonId, int menuKalemId, decimal miktar = 1, string not = "")
    {
        Yaz();
        var a = Acik(adisyonId);
        var mk = Bul<MenuKalem>(menuKalemId, "Menü ürünü");
        if (!mk.Aktif) throw Hata(mk.Ad + " satışta değil.");
        // Quantity is decimal, so fractional portions such as 0.5 pass; the allowed range is (0,
        // 1000].
        if (miktar <= 0 || miktar > 1000) throw Hata("Miktar geçersiz.");
        // Name, unit price and VAT rate are copied from the menu item at order time, so later menu
        // edits do not change lines already on a ticket.
        var k = Db.AdisyonKalemleri.Add(new AdisyonKalem
        {
            AdisyonId = a.Id, MenuKalemId = mk.Id, Ad = mk.Ad, Miktar = miktar,
            BirimFiyatKurus = mk.FiyatKurus, KdvOran = mk.KdvOran, Not = Temiz(not, 200),
            MutfakaGider = mk.Mutfak, Mutfak = mk.Mutfak ? MutfakDurumu.Bekliyor : MutfakDurumu.Servis,
            Zaman = Simdi, Kullanici = O.Kullanici.AdSoyad
        });
        Db.SaveChanges();
        return k.Entity;
    }

    /// <summary>Kalem iptali — nedenli ve izli.</summary>
    public void KalemIptal(int kalemId, string neden)
    {
        O.Yaz("adisyon", "adisyon.iptal");
        var k = Bul<AdisyonKalem>(kalemId, "Kalem");
        // The returned ticket is unused; the call only ensures the ticket is still open.
        Acik(k.AdisyonId);
        neden = Temiz(neden, 200);
        // The reason is checked after Temiz, so it must have at least 3 characters in its stored
        // form.
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        if (k.Iptal) throw Hata("Kalem zaten iptal.");
        // The line stays in the table with a flag; Toplam, Kapat and the reports skip flagged
        // lines, and GunSonuRaporu lists them with their reason.
        k.Iptal = true;
        k.IptalNedeni = neden;
        Db.Kaydet("adisyon.kalem.iptal", "Adisyon", k.AdisyonId.ToString(), $"{k.Ad} × {k.Miktar} · {neden}");
        Db.SaveChanges();
    }

    /// <summary>İkram: cirodan düşer, stoğa gider, izli.</summary>
    public void Ikram(int kalemId, bool ikram = true)
    {
        O.Yaz("adisyon", "adisyon.iptal");
        var k = Bul<AdisyonKalem>(kalemId, "Kalem");
        Acik(k.AdisyonId);
        if (k.Iptal) throw Hata("İptal edilmiş kalem ikram yapılamaz.");
        // Passing false reverses a comp. Comped lines leave the charged total but are still
        // counted in the ikram sum and still reach StokDus.
        k.Ikram = ikram;
        Db.Kaydet("adisyon.ikram", "Adisyon", k.AdisyonId.ToString(), $"{k.Ad} × {k.Miktar} · {(ikram ? "ikram" : "ikram geri alındı")}");
        Db.SaveChanges();
    }

    public void MutfakDurumYaz(int kalemId, MutfakDurumu d)
    {
        Yaz();
        var k = Bul<AdisyonKalem>(kalemId, "Kalem");
        if (k.Iptal) throw Hata("İptal edilen kalem.");
        // The underlying enum values are compared, so a line may only move to a state that is not
        // lower than its current one; writing the same state again passes.
        if (d < k.Mutfak) throw Hata("Mutfak durumu geri alınamaz.");
        k.Mutfak = d;
        Db.SaveChanges();
    }

    public void MasaTasi(int adisyonId, int yeniMasaId)
    {
        Yaz();
        var a = Acik(adisyonId);
        var m = Bul<Masa>(yeniMasaId, "Masa");
        // The target table must not hold another open ticket; moving to the table the ticket is
        // already on passes.
        if (Db.Adisyonlar.Any(x => x.MasaId == m.Id && x.Durum == AdisyonDurumu.Acik && x.Id != a.Id))
            throw Hata(m.Ad + " dolu; birleştirmeyi kullanın.");
        // Any ticket type becomes a Masa ticket when moved to a table.
        a.Tur = AdisyonTuru.Masa; a.MasaId = m.Id;
        Db.SaveChanges();
    }

    /// <summary>İki adisyonu birleştirir: kaynaktaki kalemler ve ödemeler hedefe taşınır, kaynak "iptal" diye kapanır (gerekçeli).</summary>
    public void Birlestir(int kaynakId, int hedefId)
    {
        Yaz();
        if (kaynakId == hedefId) throw Hata("Aynı adisyon.");
        Db.Islem(() =>
        {
            // Both tickets are loaded inside the Db.Islem callback, and both must be open.
            var k = Acik(kaynakId); var h = Acik(hedefId);
            // Every line is moved, cancelled ones included, and so is every payment, so the
            // target's totals and audit trail contain everything from the source.
            foreach (var kl in Db.AdisyonKalemleri.Where(x => x.AdisyonId == k.Id)) kl.AdisyonId = h.Id;
            foreach (var od in Db.AdisyonOdemeleri.Where(x => x.AdisyonId == k.Id)) od.AdisyonId = h.Id;
            // Guest counts add up: 2 + 3 gives 5.
            h.KisiSayisi += k.KisiSayisi;
            // The source ends as Iptal rather than Kapandi, so it never counts toward revenue;
            // GunSonuRaporu lists it among the cancellations with this reason.
            k.Durum = AdisyonDurumu.Iptal;
            k.IptalNedeni = h.No + " ile birleştirildi";
            k.Kapanis = Simdi;
            Db.SaveChanges();
        });
    }

    public void IndirimServis(int adisyonId, long indirimKurus, int servisYuzde)
    {
        O.Yaz("adisyon", "adisyon.kasa");
        var a = Acik(adisyonId);
        // The service rate must be 0–30 percent, and a discount cannot be negative.
        if (indirimKurus < 0 || servisYuzde is < 0 or > 30) throw Hata("İndirim / servis oranı geçersiz.");
        a.IndirimKurus = indirimKurus;
        a.ServisYuzde = servisYuzde;
        // The new values are set on the tracked ticket before this check; a refused discount is
        // reloaded away so that the next save on the shared context does not write it.
        if (Toplam(a.Id).Genel < 0) { Db.Entry(a).Reload(); throw Hata("İndirim adisyon tutarından büyük olamaz."); }
        Db.SaveChanges();
    }

    public List<AdisyonKalem> Kalemler(int adisyonId)
    {
        Gor();
        return Db.AdisyonKalemleri.AsNoTracking().Where(x => x.AdisyonId == adisyonId)
            .OrderBy(x => x.Zaman).ThenBy(x => x.Id).ToList();
    }

    public List<AdisyonOdeme> Odemeler(int adisyonId)
    {
        Gor();
        return Db.AdisyonOdemeleri.AsNoTracking().Where(x => x.AdisyonId == adisyonId).OrderBy(x => x.Zaman).ToList();
    }

    /// <summary>
    /// Line amount rounded half away from zero to whole kuruş: 1.5 × 2,999 = 4,498.5, which becomes
    /// 4,499.
    /// </summary>
    private static long Tutar(AdisyonKalem k) => (long)Math.Round(k.Miktar * k.BirimFiyatKurus, MidpointRounding.AwayFromZero);

    /// <summary>Ödenecek tutarı hesaplar (yazma; önizleme için).</summary>
    public AdisyonToplam Toplam(int adisyonId)
    {
        // The tracked instance is preferred, so unsaved discount or service values set by
        // IndirimServis are included; otherwise it falls back to a no-tracking read, and First
        // throws when the id does not exist.
        var a = Db.Adisyonlar.Local.FirstOrDefault(x => x.Id == adisyonId) ?? Db.Adisyonlar.AsNoTracking().First(x => x.Id == adisyonId);
        var kl = Db.AdisyonKalemleri.Where(x => x.AdisyonId == adisyonId && !x.Iptal).ToList();
        var kalem = kl.Where(x => !x.Ikram).Sum(Tutar);
        var ikram = kl.Where(x => x.Ikram).Sum(Tutar);
        var net = kalem - a.IndirimKurus;
        // Service is charged on the net after discount, floored at zero: items 10,000, discount
        // 1,000, 10 % gives net 9,000, service 900, grand total 9,900.
        var servis = (long)Math.Round(Math.Max(0, net) * a.ServisYuzde / 100m, MidpointRounding.AwayFromZero);
        var genel = net + servis;
        // The nullable sum yields 0 instead of throwing when there are no payments.
        var odenen = Db.AdisyonOdemeleri.Where(x => x.AdisyonId == adisyonId).Sum(x => (long?)x.TutarKurus) ?? 0;
        return new AdisyonToplam(kalem, ikram, a.IndirimKurus, servis, genel, odenen);
    }

    /// <summary>Tahsilat. Hesap hareketi adisyon kapanınca yazılır.</summary>
    public AdisyonOdeme OdemeAl(int adisyonId, int hesapId, long tutarKurus, string yontem = "Nakit")
    {
        O.Yaz("adisyon", "adisyon.kasa");
        var a = Acik(adisyonId);
        // The cash or bank account must exist and be active.
        if (!Db.Hesaplar.Any(x => x.Id == hesapId && x.Aktif)) throw Hata("Kasa / banka bulunamadı.");
        if (tutarKurus <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        var top = Toplam(a.Id);
        // Payments above the remaining amount are refused, so the sum of payments never exceeds
        // the grand total.
        if (tutarKurus > top.Kalan) throw Hata("Kalan tutar " + Para.Yaz(top.Kalan) + "; fazla ödeme alınamaz (para üstü elde verilir).");
        // No account movement is written here; Kapat turns each payment into a Tahsilat movement.
        var o = Db.AdisyonOdemeleri.Add(new AdisyonOdeme
        { AdisyonId = a.Id, HesapId = hesapId, TutarKurus = tutarKurus, Yontem = Temiz(yontem, 30), Zaman = Simdi });
        Db.SaveChanges();
        return o.Entity;
    }

    /// <summary>Adisyonu kapat. Tamamı ödenmemişse veresiye için kayıtlı müşteri zorunlu.</summary>
    public (Adisyon adisyon, List<string> uyari) Kapat(int adisyonId)
    {
        O.Yaz("adisyon", "adisyon.kasa");
        var uyari = new List<string>();
        // The body runs through Db.Islem, and the ticket returned by the callback becomes a; the
        // warnings collected inside are read after it finishes.
        var a = Db.Islem(() =>
        {
            var a = Acik(adisyonId);
            var top = Toplam(a.Id);
            var kl = Db.AdisyonKalemleri.Where(x => x.AdisyonId == a.Id && !x.Iptal).ToList();
            // Only non-cancelled lines count, so a ticket with nothing left must be cancelled
            // instead of closed.
            if (kl.Count == 0) throw Hata("Adisyon boş; iptal edin.");
            // An unpaid balance is accepted only as credit against a registered customer.
            if (top.Kalan > 0 && a.CariId is null)
                throw Hata("Ödenmemiş " + Para.Yaz(top.Kalan) + " var. Ödeme alın ya da veresiye için kayıtlı müşteri seçin.");
            // A sales document is written only when the module is on, the permission is held and
            // the total is positive; with permission but a zero total (e.g. everything comped),
            // neither a document nor a warning is produced.
            if (O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz") && top.Genel > 0)
            {
                var m = new MuhasebeServisi(Db, O);
                // Without a customer on the ticket, the id returned by
                // RandevuServisi.PerakendeCari is used.
                var cari = a.CariId ?? RandevuServisi.PerakendeCari(Db, m).Id;
                var kalems = new List<BelgeKalem>();
                // KDV'yi satırda ver: dağıtılmış indirim satır tutarlarından düşülür (adisyon kalem×birim mantığı muaf/karma KDV'yi ayırır).
                var akalem = kl.Where(x => !x.Ikram).ToList();
                var kalemNet = akalem.Sum(Tutar);
                var indKalan = a.IndirimKurus;
                for (var i = 0; i < akalem.Count; i++)
                {
                    var k = akalem[i];
                    var t = Tutar(k);
                    // The discount is shared in proportion to each line's amount by integer
                    // division, and the last line takes what is left, so the shares add up
                    // exactly: 100 kuruş over three lines of 1,000 gives 33, 33 and 34.
                    var pay = i == akalem.Count - 1 ? indKalan : kalemNet > 0 ? a.IndirimKurus * t / kalemNet : 0;
                    indKalan -= pay;
                    var net = t - pay;
                    // The portion count goes into the unit text with Miktar 1 and the discounted
                    // net as the price; lines whose net reaches zero or below are left out.
                    if (net > 0) kalems.Add(new BelgeKalem
                    {
                        Aciklama = k.Ad, Miktar = 1m, Birim = $"{k.Miktar:0.##} porsiyon",
                        BirimFiyatKurus = net, KdvOran = k.KdvOran
                    });
                }
                // Service becomes its own document line with a fixed VAT rate of 10.
                if (top.Servis > 0) kalems.Add(new BelgeKalem
                {
                    Aciklama = $"Servis ücreti %{a.ServisYuzde}", Miktar = 1m, Birim = "hizmet",
                    BirimFiyatKurus = top.Servis, KdvOran = 10
                });
                // KdvDahil is true because the ticket prices already include VAT.
                var belge = m.BelgeKaydet(new Belge
                {
                    Tur = BelgeTuru.Satis, CariId = cari, Tarih = Bugun, KdvDahil = true,
                    Aciklama = (a.No + " " + TurAd(a.Tur)).Trim(), Kalemler = kalems
                }, false);
                a.BelgeId = belge.Id;
                // The payments are materialised first, and then each one becomes a collection
                // movement tied to the document, with the movement id stored back on the payment.
                foreach (var od in Db.AdisyonOdemeleri.Where(x => x.AdisyonId == a.Id).ToList())
                    od.HareketId = m.HareketKaydet(new Hareket
                    {
                        Tur = HareketTuru.Tahsilat, Tarih = Bugun, HesapId = od.HesapId, CariId = cari,
                        BelgeId = belge.Id, TutarKurus = od.TutarKurus, Yontem = od.Yontem, Aciklama = a.No
                    }).Id;
            }
            else if (!O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz"))
                uyari.Add("Ön muhasebe yetkisi olmadığı için satış belgesi kesilmedi.");
            // Stock is deducted whether or not a document was written; deduction failures only add
            // warnings.
            StokDus(a, kl, uyari);
            a.Durum = AdisyonDurumu.Kapandi;
            a.Kapanis = Simdi;
            Db.SaveChanges();
            return a;
        });
        // Stock warnings are picked out by the "stoktan" text that StokDus puts in its messages;
        // the accounting warning does not contain it, so it is not part of this notification.
        var stokPend = uyari.Where(x => x.Contains("stoktan")).ToList();
        if (stokPend.Count > 0)
        {
            Bildir($"adisyon.stok:{a.Id}", "adisyon", "Reçete stoğu eksik", a.No + ": " + string.Join(" · ", stokPend));
            // The notification is saved separately, after the close has already been committed
            // through Db.Islem.
            Db.SaveChanges();
        }
        return (a, uyari);
    }

    /// <summary>Reçete stok düşümü. Adisyonu engellemez: stok modülü kapalıysa atlanır,
    /// düşülemeyen malzeme için uyarı eklenir ve kapanış devam eder.</summary>
    private void StokDus(Adisyon a, List<AdisyonKalem> kal, List<string> uyari)
    {
        // With the stock module off, nothing is deducted and no warning is added.
        if (!O.ModulAcik("stok")) return;
        var st = new StokServisi(Db, O);
        var mals = Db.MenuKalemleri.AsNoTracking().Where(x => kal.Select(k => k.MenuKalemId).Contains(x.Id)).ToDictionary(x => x.Id);
        var recs = Db.ReceteSatirlari.AsNoTracking().Where(x => kal.Select(k => k.MenuKalemId).Contains(x.MenuKalemId)).ToList();
        var toplam = new Dictionary<int, decimal>();
        foreach (var k in kal)
        {
            // Per product, the needed amounts are summed across all lines: one unit per portion
            // for a linked product, plus the recipe amount times the quantity, e.g. 2 portions of
            // a recipe using 0.15 of product 7 add 0.30. Comped lines are included.
            if (mals.TryGetValue(k.MenuKalemId, out var mk) && mk.UrunId is int uid)
                toplam[uid] = toplam.GetValueOrDefault(uid) + k.Miktar;
            foreach (var rs in recs.Where(x => x.MenuKalemId == k.MenuKalemId))
                toplam[rs.UrunId] = toplam.GetValueOrDefault(rs.UrunId) + rs.Miktar * k.Miktar;
        }
        // With nothing to deduct, no "SC" document number is drawn.
        if (toplam.Count == 0) return;
        // All movements from this close share one stock document number.
        var belge = Db.SiradakiNo("SC");
        foreach (var (uid, mik) in toplam)
        {
            var gg = Db.Urunler.First(x => x.Id == uid);
            try
            {
                // A negative quantity records the outflow at the current average cost. Only
                // IsKuraliHatasi is caught and turned into a warning; any other exception leaves
                // Kapat.
                st.Ekle(StokHareketTuru.SatisCikis, gg, st.VarsayilanDepo(gg), -mik, belge, st.OrtalamaMaliyet(gg.Id), a.No + " reçete");
            }
            catch (IsKuraliHatasi ex) { uyari.Add(gg.Ad + ": stoktan düşülemedi (" + ex.Message + ")"); }
        }
    }

    /// <summary>İptal: gerekçesiz olmaz, ödeme alınmışsa tek tıkla geçemez (önce ödeme geri verilmeli).</summary>
    public void Iptal(int adisyonId, string neden)
    {
        O.Yaz("adisyon", "adisyon.iptal");
        var a = Acik(adisyonId);
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        // Any payment blocks cancellation; OdemeSil removes payments while the ticket is still
        // open.
        if (Db.AdisyonOdemeleri.Any(x => x.AdisyonId == a.Id))
            throw Hata("Ödeme alınmış adisyon iptal edilemez; önce ödemeyi geri verin.");
        a.Durum = AdisyonDurumu.Iptal;
        a.IptalNedeni = neden;
        a.Kapanis = Simdi;
        // This log entry is keyed by the ticket number, whereas the line-level entries use the
        // numeric ticket id.
        Db.Kaydet("adisyon.iptal", "Adisyon", a.No, neden);
        Db.SaveChanges();
    }

    /// <summary>
    /// Works only on open tickets, so payments on a closed ticket, which Kapat has already turned
    /// into movements, cannot be removed here.
    /// </summary>
    public void OdemeSil(int odemeId)
    {
        O.Yaz("adisyon", "adisyon.kasa");
        var od = Bul<AdisyonOdeme>(odemeId, "Ödeme");
        Acik(od.AdisyonId);
        Db.AdisyonOdemeleri.Remove(od);
        Db.Kaydet("adisyon.odeme.sil", "Adisyon", od.AdisyonId.ToString(), Para.Yaz(od.TutarKurus));
        Db.SaveChanges();
    }

    /// <summary>Masa planı: her aktif masa ve varsa açık adisyonu (toplamı, süre).</summary>
    public List<MasaDurum> MasaPlani()
    {
        Gor();
        // Keyed by table id; ToDictionary relies on Ac and MasaTasi allowing at most one open
        // ticket per table, and it throws on a duplicate.
        var acik = Db.Adisyonlar.AsNoTracking().Where(x => x.Durum == AdisyonDurumu.Acik && x.MasaId != null)
            .ToList().ToDictionary(x => x.MasaId!.Value);
        // Masalar() returns only active tables. Each occupied table costs one Toplam call, and the
        // minutes open are truncated to whole minutes.
        return Masalar().Select(m => acik.TryGetValue(m.Id, out var a)
            ? new MasaDurum(m, a, Toplam(a.Id).Genel, (int)(Simdi - a.Acilis).TotalMinutes)
            : new MasaDurum(m, null, 0, 0)).ToList();
    }

    public List<Adisyon> AcikAdisyonlar()
    {
        Gor();
        return Db.Adisyonlar.AsNoTracking().Where(x => x.Durum == AdisyonDurumu.Acik).OrderBy(x => x.Acilis).ToList();
    }

    /// <summary>Mutfak ekranı: "servis edildi" olmayan açık kalemler, eskiden yeniye.</summary>
    public List<MutfakSatir> MutfakListesi()
    {
        Gor();
        var adi = Db.Adisyonlar.AsNoTracking().Where(x => x.Durum == AdisyonDurumu.Acik).ToDictionary(x => x.Id);
        var ma = Db.Masalar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var ids = adi.Keys.ToList();
        // Lines sent to the kitchen, neither cancelled nor served, on open tickets only, oldest
        // first.
        return Db.AdisyonKalemleri.AsNoTracking()
            .Where(x => ids.Contains(x.AdisyonId) && x.MutfakaGider && !x.Iptal && x.Mutfak != MutfakDurumu.Servis)
            .OrderBy(x => x.Zaman).ToList()
            .Select(x =>
            {
                var a = adi[x.AdisyonId];
                // The label is the table name (empty if that table is gone), or for other ticket
                // types the type name plus " · customer" when a customer name is set.
                return new MutfakSatir(x, a.No, a.MasaId is int m ? ma.GetValueOrDefault(m, "") : TurAd(a.Tur) + (a.MusteriAd != "" ? " · " + a.MusteriAd : ""),
                    (int)(Simdi - x.Zaman).TotalMinutes);
            }).ToList();
    }

    /// <summary>
    /// Menü maliyet özeti: kalem fiyatına (KDV hariç) karşı reçetedeki malzemelerin
    /// ortalama maliyeti. Stok modülü kapalıysa maliyet 0 çıkar. Stoktaki ortalama maliyet anlık alınır.
    /// </summary>
    public List<MenuMaliyet> MenuMaliyetleri()
    {
        Gor();
        var st = new StokServisi(Db, O);
        var stokAcik = O.ModulAcik("stok");
        // All recipe rows are loaded once; mal caches each product's average cost so it is fetched
        // at most once, or set to 0 when the stock module is off.
        var rec = Db.ReceteSatirlari.AsNoTracking().ToList();
        var mal = new Dictionary<int, long>();
        return Menu(hepsi: true).Select(k =>
        {
            var malz = rec.Where(x => x.MenuKalemId == k.Id).ToList();
            var cost = malz.Select(x => (rs: x, mal: mal.TryGetValue(x.UrunId, out var m) ? m : (mal[x.UrunId] = stokAcik ? st.OrtalamaMaliyet(x.UrunId) : 0L))).ToList();
            // A linked stock product counts as one unit per portion, matching StokDus.
            if (k.UrunId is int uid)
                cost.Add((new ReceteSatir { UrunId = uid, Miktar = 1m }, mal.TryGetValue(uid, out var m2) ? m2 : (mal[uid] = stokAcik ? st.OrtalamaMaliyet(uid) : 0L)));
            var maliyet = (long)Math.Round(cost.Sum(x => x.rs.Miktar * x.mal), MidpointRounding.AwayFromZero);
            // The VAT-exclusive price: 11,800 at 18 % gives 10,000. With a cost of 4,000 the
            // margin is (10,000 − 4,000) × 100 / 10,000 = 60.0. It is null when the net is 0 or
            // there are no cost parts, and the last flag marks any part costed at 0.
            var net = (decimal)k.FiyatKurus * 100m / (100 + k.KdvOran);
            return new MenuMaliyet(k, maliyet, net > 0 && cost.Count > 0 ? Math.Round((net - maliyet) * 100m / net, 1) : null, malz.Count, cost.Any(x => x.mal == 0));
        }).ToList();
    }

    /// <summary>Gün sonu raporu: o günün kapanan adisyonları, ikramlar, iptaller ve ödeme şekli dökümü.</summary>
    public AdisyonGunSonu GunSonuRaporu(DateOnly gun)
    {
        Gor();
        // A day covers [00:00, next day 00:00).
        var a0 = gun.ToDateTime(TimeOnly.MinValue); var a1 = a0.AddDays(1);
        // Tickets are chosen by Kapanis, so both closed and cancelled tickets from that day
        // appear, including merged-away sources.
        var adl = Db.Adisyonlar.AsNoTracking().Where(x => x.Kapanis >= a0 && x.Kapanis < a1).ToList();
        var kap = adl.Where(x => x.Durum == AdisyonDurumu.Kapandi).ToList();
        var kid = kap.Select(x => x.Id).ToList();
        var hepsiId = adl.Select(x => x.Id).ToList();
        var kl = Db.AdisyonKalemleri.AsNoTracking().Where(x => hepsiId.Contains(x.AdisyonId)).ToList();
        var menu = Db.MenuKalemleri.AsNoTracking().ToDictionary(x => x.Id, x => x.Kategori);
        // Payment methods are broken down only for closed tickets.
        var od = Db.AdisyonOdemeleri.AsNoTracking().Where(x => kid.Contains(x.AdisyonId)).ToList();
        // Revenue is the sum of each closed ticket's grand total, recomputed through Toplam one
        // ticket at a time.
        var ciro = kap.Sum(x => Toplam(x.Id).Genel);
        var netKalem = kl.Where(x => kid.Contains(x.AdisyonId) && !x.Iptal && !x.Ikram).ToList();
        // Cancelled lines come from both closed and cancelled tickets of the day.
        var iptalKalem = kl.Where(x => x.Iptal).ToList();
        return new AdisyonGunSonu(
            gun, kap.Count, kap.Sum(x => x.KisiSayisi), ciro,
            kl.Where(x => kid.Contains(x.AdisyonId) && x.Ikram && !x.Iptal).Sum(Tutar),
            kap.Sum(x => x.IndirimKurus), iptalKalem.Sum(Tutar),
            od.GroupBy(x => x.Yontem).Select(g => (g.Key, g.Sum(x => x.TutarKurus))).OrderByDescending(x => x.Item2).ToList(),
            netKalem.GroupBy(x => menu.GetValueOrDefault(x.MenuKalemId, "")).Select(g => ((g.Key == "" ? "Diğer" : g.Key), g.Sum(x => x.Miktar), g.Sum(Tutar))).OrderByDescending(x => x.Item3).ToList(),
            iptalKalem.Select(x => $"{x.Ad} × {x.Miktar:0.##} · {x.IptalNedeni} · {x.Kullanici}")
                .Concat(adl.Where(x => x.Durum == AdisyonDurumu.Iptal).Select(x => $"{x.No} adisyon iptali · {x.IptalNedeni}")).ToList());
    }

    public Rapor.RaporTablo EnCokSatanlar(DateOnly bas, DateOnly bit)
    {
        Gor();
        // The end date is inclusive: the bound is midnight after bit.
        var a0 = bas.ToDateTime(TimeOnly.MinValue); var a1 = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var kid = Db.Adisyonlar.AsNoTracking().Where(x => x.Durum == AdisyonDurumu.Kapandi && x.Kapanis >= a0 && x.Kapanis < a1).Select(x => x.Id).ToList();
        var kl = Db.AdisyonKalemleri.AsNoTracking().Where(x => kid.Contains(x.AdisyonId) && !x.Iptal).ToList();
        var t = new Rapor.RaporTablo
        {
            Baslik = "En çok satan ürünler",
            AltBaslik = Tarih.Yaz(bas) + " – " + Tarih.Yaz(bit) + " · KDV dahil",
            Sutunlar = [new("Ürün", Rapor.SutunTuru.Metin, 2, false), new("Adet", Rapor.SutunTuru.Miktar, 1, true), new("Tutar", Rapor.SutunTuru.Para, 1, true), new("İkram adet", Rapor.SutunTuru.Miktar, 1, true)]
        };
        // Grouped by the line name stored at order time and sorted by charged amount; comped
        // quantities are shown in a separate column and leave the amount unchanged.
        foreach (var g in kl.GroupBy(x => x.Ad).OrderByDescending(g => g.Where(x => !x.Ikram).Sum(Tutar)))
            t.Satirlar.Add([g.Key, g.Where(x => !x.Ikram).Sum(x => x.Miktar), g.Where(x => !x.Ikram).Sum(Tutar), g.Where(x => x.Ikram).Sum(x => x.Miktar)]);
        return t;
    }
}
