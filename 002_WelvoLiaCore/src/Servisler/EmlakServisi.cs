/*
 * Runs a real-estate office's records on the firm database: listings, customer search requests,
 * viewings, listing photos, deal closings with commission, and rent collection. Each public method
 * first makes a view or write permission check, then validates its input, writes through Db and
 * saves. Requests and listings meet in Uyum, a static 0–100 score that Eslesmeler applies to every
 * active listing and open request pair. IslemKapat closes a listing and, when accounting is
 * enabled, issues one sales document per paying side. Rent tracking derives monthly periods from a
 * contract and matches them to payments stored against each period's first day.
 */
using System.Globalization;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Emlak ofisi: portföy, talep eşleştirme, gösterim, yetki sözleşmesi süreleri,
/// komisyon belgesi ve kira tahsilatı.
///
/// Portföy kapanınca alıcı/kiracı komisyonu ve mal sahibi komisyonu ayrı ayrı belgelenir.
///
/// Kira takibi: sözleşmeden dönemler üretilip tahsilat onlara yazılır; geciken dönem
/// tarih kıyasıyla bulunur.
/// </summary>
public sealed class EmlakServisi : ServisTemeli
{
    public EmlakServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>Emlak ekranlarına giriş — değişiklik hak ayrı denetlenir.</summary>
    private void Gor() => O.Gor("emlak", "emlak.gor");
    /// <summary>
    /// Write guard called first by the save, delete and close methods; IslemKapat also asks for the
    /// separate commission right.
    /// </summary>
    private void Yaz() => O.Yaz("emlak", "emlak.yaz");

    /// <summary>
    /// PortfoyKaydet and TalepKaydet accept only exact, case-sensitive matches from this list, so
    /// renaming an entry makes stored records that use the old name fail validation on their next
    /// save.
    /// </summary>
    public static readonly string[] Turler =
        ["Daire", "Müstakil ev", "Villa", "Rezidans", "Arsa", "Tarla", "Dükkân",
         "Ofis", "Depo", "Bina", "Diğer"];

    /// <summary>
    /// GosterimKaydet accepts one of these values or an empty string, which means no outcome has
    /// been recorded yet.
    /// </summary>
    public static readonly string[] Sonuclar =
        ["Beğendi", "Düşünüyor", "Beğenmedi", "Teklif verdi", "Gelmedi"];

    /// <summary>
    /// Any value other than Satilik is shown as a rental.
    /// </summary>
    public static string IlanAd(IlanTuru t) => t == IlanTuru.Satilik ? "Satılık" : "Kiralık";

    /// <summary>
    /// Pasif and any unlisted state fall to the default label.
    /// </summary>
    public static string DurumAd(PortfoyDurumu d) => d switch
    {
        PortfoyDurumu.Aktif => "Aktif", PortfoyDurumu.Opsiyonlu => "Opsiyonlu",
        PortfoyDurumu.Kapandi => "Kapandı", _ => "Pasif",
    };

    /// <summary>
    /// Every state other than open and closed is labelled as withdrawn.
    /// </summary>
    public static string TalepAd(EmlakTalepDurumu d) => d switch
    {
        EmlakTalepDurumu.Acik => "Açık", EmlakTalepDurumu.Kapandi => "Kapandı",
        _ => "Vazgeçti",
    };

    /// <summary>
    /// Splits the comma-separated lists stored on requests, trimming entries and dropping empty
    /// ones, so " Daire, ,Villa " gives two items and an empty string gives none.
    /// </summary>
    private static string[] Liste(string s) =>
        s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string Norm(string s) => s.Trim().ToLower(new CultureInfo("tr-TR"));

    // ---- Portföy --------------------------------------------------------

    public Portfoy PortfoyKaydet(Portfoy g)
    {
        // Field checks run before the record is loaded or created; Id 0 means a new listing.
        Yaz();
        if (string.IsNullOrWhiteSpace(g.Baslik)) throw ServisTemeli.Hata("İlan başlığını yazın.");
        if (!Turler.Contains(g.Tur)) throw ServisTemeli.Hata("Mülk türü geçersiz.");
        if (string.IsNullOrWhiteSpace(g.Ilce)) throw ServisTemeli.Hata("İlçeyi yazın.");
        if (g.FiyatKurus <= 0) throw ServisTemeli.Hata(g.Ilan == IlanTuru.Satilik
            ? "Satış fiyatını yazın." : "Aylık kirayı yazın.");
        // Floor is accepted from -5 to 200, building age up to 300 and commission percent from 0
        // to 100; a zero percent later makes KomisyonOner fall back to 2%.
        if (g.M2 < 0 || g.Kat is < -5 or > 200 || g.BinaYasi is < 0 or > 300
            || g.KomisyonYuzde is < 0 or > 100)
            throw ServisTemeli.Hata("Değerlerden biri geçersiz.");
        if (g.SahipCariId is { } san) Bul<Cari>(san, "Mal sahibi");

        // A new listing takes its next "PF" number at creation, and an existing one keeps its
        // number.
        var p = g.Id == 0
            ? Db.Portfoyler.Add(new Portfoy { No = Db.SiradakiNo("PF") }).Entity
            : Bul<Portfoy>(g.Id, "Portföy");
        // Closed listings are frozen, and a listing cannot be closed through this method; only
        // IslemKapat sets Kapandi, together with the deal record.
        if (p.Durum == PortfoyDurumu.Kapandi) throw ServisTemeli.Hata("Kapanmış portföy değiştirilemez.");
        if (g.Durum == PortfoyDurumu.Kapandi)
            throw ServisTemeli.Hata("Kapanış işlem kaydıyla yapılır.");

        // Every editable field is copied from the incoming record, so callers must send the full
        // listing, not only the changed fields; text goes through Temiz with a length limit.
        p.Ilan = g.Ilan;
        p.Tur = g.Tur;
        p.Baslik = ServisTemeli.Temiz(g.Baslik, 160);
        p.Il = ServisTemeli.Temiz(g.Il, 60);
        p.Ilce = ServisTemeli.Temiz(g.Ilce, 60);
        p.Mahalle = ServisTemeli.Temiz(g.Mahalle, 80);
        p.Adres = ServisTemeli.Temiz(g.Adres, 300);
        p.M2 = g.M2;
        p.Oda = ServisTemeli.Temiz(g.Oda, 10);
        p.Kat = g.Kat;
        p.BinaYasi = g.BinaYasi;
        p.FiyatKurus = g.FiyatKurus;
        p.SahipCariId = g.SahipCariId;
        p.YetkiBitis = g.YetkiBitis;
        p.KomisyonYuzde = g.KomisyonYuzde;
        p.Durum = g.Durum;
        p.Not = ServisTemeli.Temiz(g.Not, 2000);
        Db.SaveChanges();
        return p;
    }

    /// <summary>
    /// By default only active and optioned listings are returned, newest id first; hepsi also
    /// includes closed and passive ones.
    /// </summary>
    public List<Portfoy> Portfoyler(bool hepsi = false)
    {
        Gor();
        return Db.Portfoyler.AsNoTracking()
            .Where(x => hepsi || x.Durum == PortfoyDurumu.Aktif || x.Durum == PortfoyDurumu.Opsiyonlu)
            .OrderByDescending(x => x.Id).ToList();
    }

    // ---- Talep ----------------------------------------------------------

    public EmlakTalep TalepKaydet(EmlakTalep g)
    {
        Yaz();
        Bul<Cari>(g.CariId, "Müşteri");
        if (g.EnAzKurus < 0 || g.EnCokKurus < 0 || g.EnAzM2 < 0)
            throw ServisTemeli.Hata("Değerlerden biri geçersiz.");
        // Either price bound may be left empty; the order check applies only when both are set.
        if (g.EnAzKurus is { } a && g.EnCokKurus is { } b && a > b)
            throw ServisTemeli.Hata("En az fiyat en çoktan büyük olamaz.");
        // Each listed type must appear in Turler, and all invalid names are reported together in
        // one message.
        var turler = Liste(g.Turler).Where(x => !Turler.Contains(x)).ToList();
        if (turler.Count > 0) throw ServisTemeli.Hata("Mülk türü geçersiz: " + string.Join(", ", turler));
        var k = g.Id == 0 ? Db.EmlakTalepleri.Add(new EmlakTalep { No = Db.SiradakiNo("ET") }).Entity
                          : Bul<EmlakTalep>(g.Id, "Talep");
        k.CariId = g.CariId;
        k.Ilan = g.Ilan;
        // Lists are stored re-joined without blanks or surrounding spaces. Rooms also lose their
        // inner spaces, so "3 + 1" is stored as "3+1", the same form Uyum compares against the
        // listing's room value.
        k.Turler = string.Join(",", Liste(g.Turler));
        k.Bolgeler = string.Join(",", Liste(g.Bolgeler));
        k.EnAzKurus = g.EnAzKurus;
        k.EnCokKurus = g.EnCokKurus;
        k.EnAzM2 = g.EnAzM2;
        k.Odalar = string.Join(",", Liste(g.Odalar).Select(x => x.Replace(" ", "")));
        k.Durum = g.Durum;
        k.Not = ServisTemeli.Temiz(g.Not, 1000);
        Db.SaveChanges();
        return k;
    }

    /// <summary>
    /// Returns only open requests by default; passing false returns all of them.
    /// </summary>
    public List<EmlakTalep> Talepler(bool acik = true)
    {
        Gor();
        return Db.EmlakTalepleri.AsNoTracking()
            .Where(x => !acik || x.Durum == EmlakTalepDurumu.Acik)
            .OrderByDescending(x => x.Id).ToList();
    }

    /// <summary>Bir portföyün bir taleple uyum dökümü (0–100 + eksikler); 60 ve üstü uygun sayılır.</summary>
    public static (bool EnAz, int Puan, List<string> Eksik) Uyum(Portfoy p, EmlakTalep t)
    {
        // A sale listing and a rental request never match: a different listing kind returns a
        // score of 0 with only that gap listed.
        if (p.Ilan != t.Ilan) return (false, 0, ["ilan türü"]);
        var eksik = new List<string>();
        var puan = 0;
        var turler = Liste(t.Turler);
        // The weights add up to 100: type 20, region 25, price 30, area 15 and rooms 10. An empty
        // criterion on the request counts as met.
        if (turler.Length == 0 || turler.Contains(p.Tur)) puan += 20; else eksik.Add("tür");
        var bolgeler = Liste(t.Bolgeler).Select(Norm).ToArray();
        // The region matches either the district or the neighbourhood after trimming and Turkish
        // lowercasing.
        if (bolgeler.Length == 0 || bolgeler.Contains(Norm(p.Ilce)) || bolgeler.Contains(Norm(p.Mahalle)))
            puan += 25;
        else eksik.Add("bölge");
        // A price inside both set bounds earns 30 points, and a price up to 10% above the maximum
        // earns 15. For example, a maximum of 1,000,000 kuruş allows up to 1,100,000 in integer
        // arithmetic, so 1,080,000 earns 15 with a note and 1,150,000 earns 0. A price below the
        // minimum never earns partial points.
        if ((t.EnAzKurus is not { } en1 || p.FiyatKurus >= en1)
            && (t.EnCokKurus is not { } en2 || p.FiyatKurus <= en2))
            puan += 30;
        else if (t.EnCokKurus is { } en3 && p.FiyatKurus > en3 && p.FiyatKurus <= en3 * 11 / 10) // biraz üstü
            { puan += 15; eksik.Add("fiyat (%10'a kadar üstünde)"); }
        else eksik.Add("fiyat");
        if (t.EnAzM2 is not { } m2 || p.M2 >= m2) puan += 15; else eksik.Add("m²");
        var odalar = Liste(t.Odalar);
        if (odalar.Length == 0 || odalar.Contains(p.Oda.Replace(" ", ""))) puan += 10; else eksik.Add("oda");
        // A listing that meets type, price and area but misses region and rooms scores 20+30+15 =
        // 65 and counts as a match. If its price is also slightly over the maximum, the score
        // drops to 50 and it does not.
        return (puan >= 60, puan, eksik);
    }

    /// <summary>Uygun portföy ↔ açık talep, puanlı.</summary>
    public List<Eslesme> Eslesmeler(int? portfoyId = null, int? talepId = null)
    {
        Gor();
        // Only active or optioned listings and open requests are paired, and the optional ids
        // narrow either side. Every remaining pair is scored in memory.
        var portfoyler = Db.Portfoyler.AsNoTracking()
            .Where(x => (portfoyId == null || x.Id == portfoyId)
                && (x.Durum == PortfoyDurumu.Aktif || x.Durum == PortfoyDurumu.Opsiyonlu)).ToList();
        var talepler = Db.EmlakTalepleri.AsNoTracking()
            .Where(x => (talepId == null || x.Id == talepId) && x.Durum == EmlakTalepDurumu.Acik).ToList();
        var liste = new List<Eslesme>();
        foreach (var p in portfoyler)
            foreach (var t in talepler)
            {
                var u = Uyum(p, t);
                if (u.EnAz) liste.Add(new Eslesme(p, t, u.Puan, u.Eksik));
            }
        // Highest scores come first, and ties are ordered by listing id.
        return liste.OrderByDescending(x => x.Puan).ThenBy(x => x.Portfoy.Id).ToList();
    }

    // ---- Gösterim -------------------------------------------------------

    /// <summary>Portföye gösterim kaydı — kapanmış/pasif portföye açılmaz, sonuç geleceğe
    /// yazılmaz.</summary>
    public Gosterim GosterimKaydet(Gosterim g)
    {
        Yaz();
        var p = Bul<Portfoy>(g.PortfoyId, "Portföy");
        Bul<Cari>(g.CariId, "Müşteri");
        // A linked request must belong to the same customer as the viewing.
        if (g.TalepId is { } san && Bul<EmlakTalep>(san, "Talep").CariId != g.CariId)
            throw ServisTemeli.Hata("Talep başka müşteriye ait.");
        // The pattern test binds before &&, so the state block applies only to new viewings; an
        // existing viewing on a listing that has since closed can still be edited.
        if (p.Durum is PortfoyDurumu.Kapandi or PortfoyDurumu.Pasif && g.Id == 0)
            throw ServisTemeli.Hata("Kapanmış / pasif portföye gösterim açılmaz.");
        if (g.Sonuc != "" && !Sonuclar.Contains(g.Sonuc)) throw ServisTemeli.Hata("Gösterim sonucu geçersiz.");
        // An outcome is accepted only when the viewing time is at most 30 minutes in the future. A
        // viewing without an outcome may be scheduled for any time.
        if (g.Sonuc != "" && g.Zaman > Simdi.AddMinutes(30)) throw ServisTemeli.Hata("Henüz yapılmamış gösterime sonuç yazılmaz.");
        var k = g.Id == 0 ? Db.Gosterimler.Add(new Gosterim()).Entity
                          : Bul<Gosterim>(g.Id, "Gösterim");
        k.PortfoyId = p.Id;
        k.CariId = g.CariId;
        k.TalepId = g.TalepId;
        k.Zaman = g.Zaman;
        k.Danisman = ServisTemeli.Temiz(g.Danisman, 120);
        k.Sonuc = g.Sonuc;
        k.Not = ServisTemeli.Temiz(g.Not, 1000);
        Db.SaveChanges();
        return k;
    }

    /// <summary>
    /// Both filters are optional and combine with each other; results are ordered with the latest
    /// viewing time first.
    /// </summary>
    public List<Gosterim> Gosterimler(int? portfoyId = null, int? cariId = null)
    {
        Gor();
        return Db.Gosterimler.AsNoTracking()
            .Where(x => (portfoyId == null || x.PortfoyId == portfoyId)
                && (cariId == null || x.CariId == cariId))
            .OrderByDescending(x => x.Zaman).ToList();
    }

    // ---- Komisyon hesap --------------------------------------------------

    /// <summary>Komisyon önerisi: satışta taraf başına yüzde, kirada bir aylık kira;
    /// olağan sınır aşılırsa uyarı döner.</summary>
    public static KomisyonOnerisi KomisyonOner(Portfoy p, long bedel, long? alici = null, long? satici = null)
    {
        // A zero or negative listing percent falls back to 2%.
        var oran = p.KomisyonYuzde > 0 ? p.KomisyonYuzde : 2m;
        long a, s;
        string not_;
        if (p.Ilan == IlanTuru.Satilik)
        {
            // For a sale, each side defaults to the same percent of the price, rounded with
            // Math.Round's default to-even rule. For example, a price of 500,000,000 kuruş at 2%
            // gives 10,000,000 kuruş to each side. Explicit alici or satici values replace the
            // computed ones.
            a = alici ?? (long)Math.Round(bedel * oran / 100m);
            s = satici ?? (long)Math.Round(bedel * oran / 100m);
            not_ = $"Satış bedelinin %{oran:0.##} (alıcı ve satıcıdan ayrı)";
        }
        else
        {
            a = alici ?? bedel; // kiracı bir aylık komisyon öder
            s = satici ?? 0;    // mal sahibinden ayrı komisyon yok
            not_ = "Bir aylık kira (kiracıdan)";
        }
        string? uyari = null;
        // The limit is a fixed 2% per side, whatever percent the listing itself uses, so a listing
        // set above 2% can trigger this warning from its own default amounts.
        if (p.Ilan == IlanTuru.Satilik && (a > bedel * 2 / 100 || s > bedel * 2 / 100))
            uyari = "Taraf başına %2 sınırını aşıyor — sözleşmenizi kontrol edin.";
        // For a rental, the two amounts together are compared with one month's rent. Only one of
        // the two tests can apply to a given listing kind.
        if (p.Ilan == IlanTuru.Kiralik && a + s > bedel)
            uyari = "Toplam bir aylık kirayı aşıyor — sözleşmenizi kontrol edin.";
        return new KomisyonOnerisi(a, s, not_, uyari);
    }

    /// <summary>İşlemi kapat: portföy kapanır, alıcının açık talepleri kapanır; muhasebe
    /// açıksa komisyon taraf başına ayrı satış belgesiyle kesilir.</summary>
    public EmlakIslem IslemKapat(int portfoyId, int aliciCariId, long bedelKurus,
        long aliciKomisyon, long saticiKomisyon, int kdvOran = 20, string not = "",
        DateOnly? tarih = null)
    {
        Yaz();
        O.Yaz("emlak", "emlak.komisyon");
        // Amounts and the VAT rate are checked, and the date is checked against today and
        // KilitDenetle, before Db.Islem is entered.
        if (bedelKurus <= 0 || aliciKomisyon < 0 || saticiKomisyon < 0 || kdvOran is < 0 or > 100)
            throw ServisTemeli.Hata("Tutarlardan biri geçersiz.");
        var gun = tarih ?? Bugun;
        if (gun > Bugun) throw ServisTemeli.Hata("İleri tarihli işlem kapatılamaz.");
        KilitDenetle(gun);
        return Db.Islem(() =>
        {
            // The listing checks run after loading: a closed or passive listing cannot close
            // again, and the buyer cannot be the listing's owner.
            var p = Bul<Portfoy>(portfoyId, "Portföy");
            if (p.Durum is PortfoyDurumu.Kapandi or PortfoyDurumu.Pasif)
                throw ServisTemeli.Hata("Portföy aktif değil.");
            Bul<Cari>(aliciCariId, "Alıcı / kiracı");
            if (aliciCariId == p.SahipCariId) throw ServisTemeli.Hata("Alıcı ile mal sahibi aynı olamaz.");
            // An owner commission needs an owner customer to bill; a buyer commission has no such
            // requirement.
            if (saticiKomisyon > 0 && p.SahipCariId is null)
                throw ServisTemeli.Hata("Mal sahibinden komisyon için portföyde mal sahibini seçin.");

            var islem = Db.EmlakIslemleri.Add(new EmlakIslem
            {
                No = Db.SiradakiNo("EI"), PortfoyId = p.Id, AliciCariId = aliciCariId, Tarih = gun,
                BedelKurus = bedelKurus, AliciKomisyonKurus = aliciKomisyon,
                SaticiKomisyonKurus = saticiKomisyon, KdvOran = kdvOran,
                Not = ServisTemeli.Temiz(not, 1000),
            }).Entity;
            // Closing also closes the buyer's open requests of the same kind, sale or rent, and
            // leaves their requests of the other kind open.
            p.Durum = PortfoyDurumu.Kapandi;
            foreach (var talep in Db.EmlakTalepleri.Where(x => x.CariId == aliciCariId
                && x.Durum == EmlakTalepDurumu.Acik && x.Ilan == p.Ilan))
                talep.Durum = EmlakTalepDurumu.Kapandi;
            // The deal and the closures are saved before any document is created. A second save
            // after the documents stores their ids on the deal.
            Db.SaveChanges();

            // Documents are created only when the accounting module is enabled and the user may
            // write there. Otherwise the deal is recorded without AliciBelgeId or SaticiBelgeId.
            if (O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
            {
                var muhasebe = new MuhasebeServisi(Db, O);
                // Builds one VAT-exclusive service line per paying side; the label says buyer or
                // tenant depending on the listing kind.
                BelgeKalem Kalem(string kim, long tutar) => new()
                {
                    Aciklama = $"Emlak komisyonu ({kim}) — {p.No} {p.Baslik}",
                    Miktar = 1, Birim = "hizmet", BirimFiyatKurus = tutar, KdvOran = kdvOran,
                };
                if (aliciKomisyon > 0)
                {
                    var belge = new Belge
                    {
                        Tur = BelgeTuru.Satis, CariId = aliciCariId, Tarih = gun, KdvDahil = false,
                        Aciklama = islem.No + " " + p.No,
                    };
                    belge.Kalemler = [Kalem(p.Ilan == IlanTuru.Satilik ? "alıcı" : "kiracı", aliciKomisyon)];
                    islem.AliciBelgeId = muhasebe.BelgeKaydet(belge, false).Id;
                }
                // A positive owner amount here implies the listing has an owner, because of the
                // check made before the deal was added.
                if (saticiKomisyon > 0)
                {
                    var belge = new Belge
                    {
                        Tur = BelgeTuru.Satis, CariId = p.SahipCariId, Tarih = gun, KdvDahil = false,
                        Aciklama = islem.No + " " + p.No,
                    };
                    belge.Kalemler = [Kalem("mal sahibi", saticiKomisyon)];
                    islem.SaticiBelgeId = muhasebe.BelgeKaydet(belge, false).Id;
                }
                Db.SaveChanges();
            }
            // The log entry records the total of both commissions against the listing number.
            Db.Kaydet("emlak.islem", "Portfoy", p.No,
                $"{IlanAd(p.Ilan)} · {Para.Yaz(bedelKurus)} · komisyon {Para.Yaz(aliciKomisyon + saticiKomisyon)}");
            return islem;
        });
    }

    // ---- Görseller & kira -----------------------------------------------

    private static readonly string[] GorselUzanti =
        [".jpg", ".jpeg", ".png", ".webp", ".heic"];

    /// <summary>
    /// Photos come in display order; equal Sira values fall back to id.
    /// </summary>
    public List<PortfoyGorsel> Gorseller(int portfoyId)
    {
        Gor();
        return Db.PortfoyGorselleri.AsNoTracking().Where(x => x.PortfoyId == portfoyId)
            .OrderBy(x => x.Sira).ThenBy(x => x.Id).ToList();
    }

    /// <summary>Görsel yollarını portföye kaydeder; aynı yol iki kez eklenmez, en çok 40.</summary>
    public int GorselEkle(int portfoyId, IEnumerable<string> yollar)
    {
        Yaz();
        Bul<Portfoy>(portfoyId, "Portföy");
        var mevcut = Db.PortfoyGorselleri.Where(x => x.PortfoyId == portfoyId).ToList();
        var n = 0;
        // Numbering continues after the highest existing Sira, so new photos go after the current
        // ones even when deletions have left gaps.
        var sira = mevcut.Count == 0 ? 0 : mevcut.Max(x => x.Sira);
        foreach (var y in yollar)
        {
            // Null or blank paths are skipped silently. A path with any other extension stops the
            // whole call with an error before SaveChanges is reached.
            var yol = (y ?? "").Trim();
            if (yol == "") continue;
            if (!GorselUzanti.Contains(Path.GetExtension(yol).ToLowerInvariant()))
                throw ServisTemeli.Hata($"Görsel değil: {Path.GetFileName(yol)} (jpg, png, webp, heic).");
            // The duplicate check ignores case and also covers paths added earlier in the same
            // call, because each new photo is appended to mevcut.
            if (mevcut.Any(x => string.Equals(x.Yol, yol, StringComparison.OrdinalIgnoreCase))) continue;
            // The limit of 40 counts existing photos plus those added in this call. A duplicate
            // path is skipped before this test, so it never hits the limit.
            if (mevcut.Count >= 40) throw ServisTemeli.Hata("Bir portföye en çok 40 görsel eklenir.");
            var k = new PortfoyGorsel { PortfoyId = portfoyId, Yol = ServisTemeli.Temiz(yol, 500), Sira = ++sira };
            Db.PortfoyGorselleri.Add(k);
            mevcut.Add(k);
            n++;
        }
        Db.SaveChanges();
        // Returns how many photos were actually added, leaving out skipped blanks and duplicates.
        return n;
    }

    public void GorselSil(int id)
    {
        Yaz();
        // Deleting a photo leaves a gap in the Sira values; readers still sort correctly, and
        // GorselKapak renumbers from 1.
        Db.PortfoyGorselleri.Remove(Bul<PortfoyGorsel>(id, "Görsel"));
        Db.SaveChanges();
    }

    /// <summary>Seçili görseli kapak yapar: sıranın başına alır.</summary>
    public void GorselKapak(int id)
    {
        Yaz();
        var secili = Bul<PortfoyGorsel>(id, "Görsel");
        var liste = Db.PortfoyGorselleri.Where(x => x.PortfoyId == secili.PortfoyId)
            .OrderBy(x => x.Sira).ThenBy(x => x.Id).ToList();
        // The selected photo moves to the front and all photos are renumbered 1..n. With the order
        // A, B, C and C selected, the result is C=1, A=2, B=3.
        liste.Remove(liste.First(x => x.Id == id));
        liste.Insert(0, secili);
        for (int sira = 0; sira < liste.Count; sira++) liste[sira].Sira = sira + 1;
        Db.SaveChanges();
    }

    public KiraTakip KiraTakipKaydet(KiraTakip g)
    {
        Yaz();
        var p = Bul<Portfoy>(g.PortfoyId, "Portföy");
        if (p.Ilan != IlanTuru.Kiralik) throw ServisTemeli.Hata("Kira takibi yalnız kiralık portföyde açılır.");
        Bul<Cari>(g.KiraciCariId, "Kiracı");
        if (g.AylikKurus <= 0) throw ServisTemeli.Hata("Aylık kira sıfırdan büyük olmalı.");
        // The payment day is capped at 28 so KiraDonemleri can build a due date in every month,
        // including February.
        if (g.OdemeGunu < 1 || g.OdemeGunu > 28) throw ServisTemeli.Hata("Ödeme günü 1–28 olmalı.");
        if (g.Bitis is { } b && b <= g.Baslangic)
            throw ServisTemeli.Hata("Sözleşme bitişi başlangıçtan sonra olmalı.");
        // A listing may have at most one active tracking; the record being edited is excluded from
        // this check.
        if (g.Aktif && Db.KiraTakipleri.Any(x => x.PortfoyId == p.Id && x.Aktif && x.Id != g.Id))
            throw ServisTemeli.Hata("Bu mülkte aktif bir kira takibi zaten var.");

        // A new tracking is tied to the loaded listing at creation; the update path leaves
        // PortfoyId unchanged.
        var k = g.Id == 0 ? Db.KiraTakipleri.Add(new KiraTakip { PortfoyId = p.Id }).Entity
                          : Bul<KiraTakip>(g.Id, "Kira takibi");
        k.KiraciCariId = g.KiraciCariId;
        k.AylikKurus = g.AylikKurus;
        k.OdemeGunu = g.OdemeGunu;
        k.Baslangic = g.Baslangic;
        k.Bitis = g.Bitis;
        k.Aktif = g.Aktif;
        k.Not = ServisTemeli.Temiz(g.Not, 500);
        Db.SaveChanges();
        return k;
    }

    /// <summary>Sözleşme başlangıcından bugüne dönem listesi: beklenen / ödenen / kalan.</summary>
    public List<KiraDonem> KiraDonemleri(int takipId)
    {
        Gor();
        var k = Bul<KiraTakip>(takipId, "Kira takibi");
        // Payments are summed per period key, which is the first day of the month as written by
        // KiraOdemeYaz.
        var odemeler = Db.KiraOdemeleri.AsNoTracking().Where(x => x.TakipId == k.Id).ToList()
            .GroupBy(x => x.Donem).ToDictionary(g => g.Key, g => g.Sum(x => x.TutarKurus));
        // Periods run up to today, or up to the contract end when that date has already passed.
        var sinir = k.Bitis is { } b && b < Bugun ? b : Bugun;
        var liste = new List<KiraDonem>();
        // One period is created per calendar month from the start month; the cap of 600 stops the
        // loop after 50 years.
        for (var ay = new DateOnly(k.Baslangic.Year, k.Baslangic.Month, 1);
             ay <= sinir && liste.Count < 600; ay = ay.AddMonths(1))
        {
            var vade = new DateOnly(ay.Year, ay.Month, k.OdemeGunu);
            // In the start month the due date cannot fall before the contract start. With a start
            // on day 20 and payment day 5, the first due date becomes day 20, and later months use
            // day 5.
            if (vade < k.Baslangic && ay.Month == k.Baslangic.Month && ay.Year == k.Baslangic.Year)
                vade = k.Baslangic;
            var odenen = odemeler.GetValueOrDefault(ay);
            // A period is late only when it is underpaid and its due date is before today, so a
            // period due today is not yet late.
            liste.Add(new KiraDonem(ay, vade, k.AylikKurus, odenen,
                odenen < k.AylikKurus && vade < Bugun));
        }
        return liste;
    }

    public KiraOdeme KiraOdemeYaz(int takipId, DateOnly donem, long tutar,
        DateOnly? tarih = null, string yontem = "", string not = "")
    {
        Yaz();
        var k = Bul<KiraTakip>(takipId, "Kira takibi");
        if (tutar <= 0) throw ServisTemeli.Hata("Tutar sıfırdan büyük olmalı.");
        // Any day in a month is normalised to the first day, the same key used when periods are
        // summed.
        donem = new DateOnly(donem.Year, donem.Month, 1);
        // The month must not be before the start month or after the contract end.
        if (donem < new DateOnly(k.Baslangic.Year, k.Baslangic.Month, 1)
            || (k.Bitis is { } b && donem > b))
            throw ServisTemeli.Hata("Dönem sözleşme süresi dışında.");
        // Payments for one period may not exceed the monthly rent in total. With a rent of
        // 1,500,000 kuruş and 1,000,000 already paid, at most 500,000 is accepted; anything more
        // is rejected.
        var var_ = Db.KiraOdemeleri.Where(x => x.TakipId == k.Id && x.Donem == donem).Sum(x => (long?)x.TutarKurus) ?? 0;
        if (var_ + tutar > k.AylikKurus)
            throw ServisTemeli.Hata($"Bu döneme en çok {Para.Yaz(k.AylikKurus - var_)} yazılabilir.");
        var k2 = Db.KiraOdemeleri.Add(new KiraOdeme
        {
            TakipId = k.Id, Donem = donem, TutarKurus = tutar, Tarih = tarih ?? Bugun,
            Yontem = ServisTemeli.Temiz(yontem, 30), Not = ServisTemeli.Temiz(not, 300),
        }).Entity;
        Db.SaveChanges();
        return k2;
    }

    public List<KiraTakipSatir> KiraTakipleri()
    {
        Gor();
        // A missing customer or listing name is shown as an empty string.
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var por = Db.Portfoyler.AsNoTracking().ToDictionary(x => x.Id, x => x.No + " " + x.Baslik);
        return Db.KiraTakipleri.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Id).ToList()
            .Select(k =>
            {
                // Debt is the unpaid remainder summed over late periods only; periods not yet due
                // add nothing, even if unpaid.
                var donemler = KiraDonemleri(k.Id).Where(x => x.Gecikti).ToList();
                var uyari = new List<string>();
                // Warns when the contract ends within the next 30 days, today included.
                if (k.Bitis is { } bt && bt >= Bugun && bt <= Bugun.AddDays(30))
                    uyari.Add("sözleşme " + Tarih.Yaz(bt) + " bitiyor");
                // Kira artışı: sözleşmenin yıldönümü.
                var yil_oncesi = new DateOnly(Bugun.Year, k.Baslangic.Month,
                    Math.Min(k.Baslangic.Day, DateTime.DaysInMonth(Bugun.Year, k.Baslangic.Month)));
                // The anniversary is this year's start month and day, clamped to the length of the
                // month, and it moves to next year if already past. The year test excludes the
                // start itself, and the warning shows when the anniversary is within 30 days.
                if (yil_oncesi < Bugun) yil_oncesi = yil_oncesi.AddYears(1);
                if (yil_oncesi.Year > k.Baslangic.Year && yil_oncesi <= Bugun.AddDays(30))
                    uyari.Add("yıllık kira artışı " + Tarih.Yaz(yil_oncesi));
                // An empty warning list joins to an empty string, not null.
                return new KiraTakipSatir(k, por.GetValueOrDefault(k.PortfoyId, ""),
                    cari.GetValueOrDefault(k.KiraciCariId, ""),
                    donemler.Sum(x => x.Beklenen - x.Odenen), donemler.Count, string.Join(" · ", uyari));
            }).ToList();
    }

    /// <summary>Yetki sözleşmesi bitişi yaklaşan portföyler; yazma hakkı varsa her biri için bildirim düşer.</summary>
    public List<Portfoy> YetkisiBitecekler(int gun = 15)
    {
        Gor();
        var son = Bugun.AddDays(gun);
        // Only an upper bound is tested, so authorisations that have already expired are included
        // as well.
        var liste = Db.Portfoyler.AsNoTracking().Where(x =>
            (x.Durum == PortfoyDurumu.Aktif || x.Durum == PortfoyDurumu.Opsiyonlu)
            && x.YetkiBitis != null && x.YetkiBitis <= son)
            .OrderBy(x => x.YetkiBitis).ToList();
        // Notifications are written only when the user has the write right and the licence allows
        // writing; otherwise the list is returned without saving.
        if (O.Var("emlak.yaz") && O.Lisans.Yazilabilir)
        {
            // The notification key combines the listing id and the authorisation end date.
            foreach (var p in liste)
                Bildir($"emlak.yetki:{p.Id}:{p.YetkiBitis}", "emlak", "Yetki sözleşmesi bitiyor",
                    $"{p.No} {p.Baslik} · {Tarih.Yaz(p.YetkiBitis.Value)}");
            Db.SaveChanges();
        }
        return liste;
    }

    // ---- Özet ------------------------------------------------------------

    public EmlakOzet Ozet()
    {
        Gor();
        var ay = new DateOnly(Bugun.Year, Bugun.Month, 1);
        // Viewing times are compared as date-times from midnight on the first day of the month.
        var bz = ay.ToDateTime(TimeOnly.MinValue);
        var portfoyler = Db.Portfoyler.AsNoTracking().Where(x => x.Durum == PortfoyDurumu.Aktif || x.Durum == PortfoyDurumu.Opsiyonlu)
            .Select(x => new { x.Ilan, x.YetkiBitis }).ToList();
        // Counts deals dated from the first of the month onward; IslemKapat does not accept future
        // dates.
        var islemler = Db.EmlakIslemleri.AsNoTracking().Where(x => x.Tarih >= ay).ToList();
        // The expiring count uses the same 15-day window as YetkisiBitecekler's default and, like
        // it, includes authorisations that have already expired. The commission total adds both
        // sides.
        return new EmlakOzet(
            portfoyler.Count(x => x.Ilan == IlanTuru.Satilik),
            portfoyler.Count(x => x.Ilan == IlanTuru.Kiralik),
            Db.EmlakTalepleri.Count(x => x.Durum == EmlakTalepDurumu.Acik),
            Db.Gosterimler.Count(x => x.Zaman >= bz),
            islemler.Count,
            islemler.Sum(x => x.AliciKomisyonKurus + x.SaticiKomisyonKurus),
            portfoyler.Count(x => x.YetkiBitis is { } b && b <= Bugun.AddDays(15)));
    }

    /// <summary>Tarih aralığında kapanan emlak işlemleri ve komisyonları.</summary>
    public RaporTablo IslemRaporu(DateOnly bas, DateOnly bit)
    {
        // Requires the commission view right rather than the general view check.
        O.Gor("emlak", "emlak.komisyon");
        var por = Db.Portfoyler.AsNoTracking().ToDictionary(x => x.Id);
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var t = new RaporTablo
        {
            Baslik = "Emlak işlemleri ve komisyon",
            AltBaslik = Tarih.Yaz(bas) + " – " + Tarih.Yaz(bit)
                + " · komisyon KDV hariç",
            Sutunlar =
            [
                new("İşlem", SutunTuru.Metin),
                new("Tarih", SutunTuru.Metin),
                new("Portföy", SutunTuru.Metin, 1.8),
                new("Tür", SutunTuru.Metin),
                new("Alıcı / kiracı", SutunTuru.Metin, 1.4),
                new("Bedel", SutunTuru.Para, 1, true),
                new("Alıcı komisyonu", SutunTuru.Para, 1, true),
                new("Satıcı komisyonu", SutunTuru.Para, 1, true),
            ],
        };
        // Both bounds are inclusive, and rows are ordered by deal date.
        foreach (var x in Db.EmlakIslemleri.AsNoTracking()
            .Where(x => x.Tarih >= bas && x.Tarih <= bit).OrderBy(x => x.Tarih).ToList())
        {
            // A deal whose listing is not in the dictionary gets blank listing and type cells.
            por.TryGetValue(x.PortfoyId, out var p);
            t.Satirlar.Add([x.No, Tarih.Yaz(x.Tarih), p is null ? "" : p.No + " " + p.Baslik,
                p is null ? "" : IlanAd(p.Ilan), cari.GetValueOrDefault(x.AliciCariId, ""),
                x.BedelKurus, x.AliciKomisyonKurus, x.SaticiKomisyonKurus]);
        }
        return t;
    }
}
