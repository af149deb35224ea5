/*
 * Runs the membership lifecycle for a gym-style business. Packages define a length in days, a
 * session count, or both. Sat creates a membership and, when accounting is enabled, posts a sales
 * document and an optional collection inside the same Db.Islem call. Giris, SeansDus, Dondur,
 * DondurmaAc and Iptal then change its counters and status. Guncelle moves an Active membership to
 * Bitti whenever a method reads it, and Liste saves those changes, so Gecerli, Bitecekler, Ozet
 * and Rapor all see refreshed statuses. Yenile links a follow-up membership through OncekiId, and
 * body measurements with a BMI helper are stored per customer.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Spor salonu / fitness üyelik süreçleri: paket → müşteriye üyelik satışı (süreli ve/veya
/// seanslı) → giriş kullanım (giriş sayacı) → uyarı → yenileme. Randevu altyapısı
/// üyelik FK’sı taşırsa seans otomatik düşer.
/// </summary>
public sealed class UyelikServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Read and write permission guards for the "uyelik" module.
    /// </summary>
    private void Gor() => O.Gor("uyelik", "uyelik.gor");
    private void Yaz() => O.Yaz("uyelik", "uyelik.yaz");

    /// <summary>
    /// Any value other than Sureli or Seansli, including the combined type, is shown as "Süreli +
    /// seanslı".
    /// </summary>
    public static string TurAd(UyelikTuru t) => t switch
    {
        UyelikTuru.Sureli => "Süreli",
        UyelikTuru.Seansli => "Seanslı",
        _ => "Süreli + seanslı",
    };

    /// <summary>
    /// Any status other than the three named ones is shown as İptal.
    /// </summary>
    public static string DurumAd(UyelikDurumu d) => d switch
    {
        UyelikDurumu.Aktif => "Aktif",
        UyelikDurumu.Donduruldu => "Donduruldu",
        UyelikDurumu.Bitti => "Bitti",
        _ => "İptal",
    };

    /// <summary>
    /// The combined type is both timed and session-based, so a combined package must pass both the
    /// day-count and the session-count validation.
    /// </summary>
    private static bool Sureli(UyelikTuru t) => t != UyelikTuru.Seansli;
    private static bool Seansli(UyelikTuru t) => t != UyelikTuru.Sureli;

    // ---------------- Paketler ----------------

    public UyelikPaketi PaketKaydet(UyelikPaketi p)
    {
        Yaz();
        if (string.IsNullOrWhiteSpace(p.Ad))
            throw Hata("Paket adını yazın.");
        if (Sureli(p.Tur) && (p.GunSayisi < 1 || p.GunSayisi > 3660))
            throw Hata("Gün sayısı 1–3660 olmalı.");
        if (Seansli(p.Tur) && (p.SeansSayisi < 1 || p.SeansSayisi > 10000))
            throw Hata("Seans sayısı 1–10000 olmalı.");
        // Price is in kuruş, the VAT rate is a percentage from 0 to 100, and the freeze allowance
        // runs from 0 to 365 days.
        if (p.FiyatKurus < 0 || p.KdvOran is < 0 or > 100 || p.DondurmaHakkiGun is < 0 or > 365)
            throw Hata("Fiyat / KDV / dondurma hakkı geçersiz.");
        // Hizmetler is a comma-separated id list. Entries are trimmed, blanks are dropped, any
        // non-integer throws and duplicates are removed, so " 3, 5,,3" is stored as "3,5". An
        // empty list stays empty, and SeansDus treats that as "all services allowed".
        var hizmetler = p.Hizmetler.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => int.TryParse(x, out var v) ? v : throw Hata("Hizmet listesi geçersiz.")).Distinct().ToList();
        // Each service id must exist; Bul throws otherwise.
        foreach (var h in hizmetler)
            Bul<RandevuHizmet>(h, "Hizmet");
        // Id 0 adds a new entity; otherwise the stored package is loaded and overwritten field by
        // field, and the incoming object itself is never attached.
        var e = p.Id == 0 ? Db.UyelikPaketleri.Add(new()).Entity : Bul<UyelikPaketi>(p.Id, "Paket");
        e.Ad = Temiz(p.Ad, 120);
        e.Tur = p.Tur;
        // Fields that do not apply to the type are zeroed, so later code can read GunSayisi and
        // SeansSayisi without checking the type again.
        e.GunSayisi = Sureli(p.Tur) ? p.GunSayisi : 0;
        e.SeansSayisi = Seansli(p.Tur) ? p.SeansSayisi : 0;
        e.FiyatKurus = p.FiyatKurus;
        e.KdvOran = p.KdvOran;
        e.Hizmetler = string.Join(",", hizmetler);
        e.DondurmaHakkiGun = p.DondurmaHakkiGun;
        e.Aktif = p.Aktif;
        Db.SaveChanges();
        return e;
    }

    /// <summary>
    /// hepsi = true also returns inactive packages.
    /// </summary>
    public List<UyelikPaketi> Paketler(bool hepsi = false)
    {
        Gor();
        return Db.UyelikPaketleri.AsNoTracking().Where(x => hepsi || x.Aktif).OrderBy(x => x.Ad).ToList();
    }

    // ---------------- Satış / yenileme ----------------

    /// <summary>Yeni üyelik satışı. Tahsilat hesabı verilirse satış + tahsilat tek işlemde.</summary>
    public Uyelik Sat(int cariId, int paketId, DateOnly baslangic, long? fiyatKurus = null,
        int? tahsilatHesapId = null, string yontem = "Nakit", int? oncekiId = null, int? aracId = null)
    {
        Yaz();
        var p = Bul<UyelikPaketi>(paketId, "Paket");
        if (!p.Aktif) throw Hata("Paket satışta değil.");
        var c = Bul<Cari>(cariId, "Müşteri");
        // An explicit price, such as a discount, overrides the package's list price; null falls
        // back to the list price.
        var fiyat = fiyatKurus ?? p.FiyatKurus;
        if (fiyat < 0) throw Hata("Fiyat geçersiz.");
        // The start may be back-dated by up to 31 days, or set to any future date.
        if (baslangic < Bugun.AddDays(-31))
            throw Hata("Başlangıç bir aydan eski olamaz.");
        // An optional vehicle must belong to the same customer.
        if (aracId is not null)
        {
            var arac = Bul<MusteriArac>(aracId, "Araç");
            if (arac.CariId != c.Id) throw Hata("Araç bu müşteriye kayıtlı değil.");
        }
        // Db.Islem wraps the membership insert and any accounting records, so they are saved
        // together.
        return Db.Islem(() =>
        {
            // Bitis is inclusive: start + days − 1, so a 30-day package starting on the 1st ends
            // on the 30th. Session-only packages get a 365-day window. PaketAd and Tur are copied
            // so later package edits do not change this record.
            var u = Db.Uyelikler.Add(new Uyelik
            {
                No = Db.SiradakiNo("UY"),
                CariId = c.Id,
                PaketId = p.Id,
                PaketAd = p.Ad,
                Tur = p.Tur,
                Baslangic = baslangic,
                Bitis = baslangic.AddDays((Sureli(p.Tur) ? p.GunSayisi : 365) - 1),
                SeansHakki = p.SeansSayisi,
                FiyatKurus = fiyat,
                OncekiId = oncekiId,
                AracId = aracId,
            }).Entity;
            // The accounting document is created only when the price is positive, the muhasebe
            // module is on and the user holds muhasebe.yaz; otherwise the membership has no
            // BelgeId.
            if (fiyat > 0 && O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
            {
                var ms = new MuhasebeServisi(Db, O);
                // The line is VAT-inclusive, so fiyat is the gross amount; the collection below
                // uses the saved document's GenelKurus rather than fiyat.
                var b = ms.BelgeKaydet(new()
                {
                    Tur = BelgeTuru.Satis,
                    CariId = c.Id,
                    Tarih = Bugun,
                    KdvDahil = true,
                    Aciklama = "Üyelik: " + p.Ad,
                    Kalemler =
                    [
                        new()
                        {
                            Aciklama = p.Ad, Miktar = 1, Birim = "paket",
                            BirimFiyatKurus = fiyat, KdvOran = p.KdvOran,
                        },
                    ],
                }, false);
                u.BelgeId = b.Id;
                // A collection is posted only when an account id is passed.
                if (tahsilatHesapId is int h)
                    ms.HareketKaydet(new()
                    {
                        Tur = HareketTuru.Tahsilat,
                        Tarih = Bugun,
                        HesapId = h,
                        CariId = c.Id,
                        BelgeId = b.Id,
                        TutarKurus = b.GenelKurus,
                        Yontem = Temiz(yontem, 30),
                        Aciklama = "Üyelik " + p.Ad,
                    });
            }
            Db.SaveChanges();
            // The audit entry uses the membership number that was generated on insert.
            Db.Kaydet("uyelik.sat", "Uyelik", u.No, c.Ad + " · " + p.Ad);
            return u;
        });
    }

    /// <summary>Yenileme = aynı müşteri + paket ile YENİ üyelik (eski biterken ya da bittikten sonra başlatılır).</summary>
    public Uyelik Yenile(int uyelikId, int? paketId = null, int? tahsilatHesapId = null)
    {
        Yaz();
        var eski = Bul<Uyelik>(uyelikId, "Üyelik");
        if (eski.Durum == UyelikDurumu.Iptal) throw Hata("İptal edilmiş üyelik yenilenemez.");
        // araya boşluk kalmasın: bitiyorsa+aktifse mevcut bitişten, değilse bugünden
        var baslangic = eski.Bitis >= Bugun && eski.Durum == UyelikDurumu.Aktif ? eski.Bitis.AddDays(1) : Bugun;
        // A null price means the current list price; Sat re-checks that the package is still
        // active, and the old membership is left unchanged apart from the OncekiId link.
        return Sat(eski.CariId, paketId ?? eski.PaketId, baslangic, null, tahsilatHesapId, oncekiId: eski.Id, aracId: eski.AracId);
    }

    // ---------------- Durum takibi ----------------

    /// <summary>Süre/seans dolduysa "Bitti" durumunu kalıcılaştırır.</summary>
    private void Guncelle(Uyelik u)
    {
        // Only Active memberships are moved; frozen, finished and cancelled ones stay as they are.
        // Only the tracked entity changes, and the caller saves it.
        if (u.Durum != UyelikDurumu.Aktif) return;
        // A membership ends once Bitis is before today (the end day itself is still valid), or,
        // for session types, once Kullanilan reaches SeansHakki; a combined membership ends at
        // whichever comes first.
        if (u.Bitis < Bugun || (Seansli(u.Tur) && u.Kullanilan >= u.SeansHakki))
            u.Durum = UyelikDurumu.Bitti;
    }

    /// <summary>Giriş/seans: hak tüketir ve kayıt döner.</summary>
    public UyelikKullanim Giris(int uyelikId, string not = "")
    {
        Yaz();
        return Db.Islem(() =>
        {
            var u = Bul<Uyelik>(uyelikId, "Üyelik");
            // Refreshed first so an expired membership is rejected as Bitti rather than allowed
            // in.
            Guncelle(u);
            if (u.Durum == UyelikDurumu.Donduruldu)
                throw Hata(u.No + " dondurulmuş.");
            if (u.Durum != UyelikDurumu.Aktif)
                throw Hata(u.No + " aktif değil (" + DurumAd(u.Durum) + ").");
            // An Active membership whose start date is still in the future is refused.
            if (u.Baslangic > Bugun)
                throw Hata("Üyelik " + Tarih.Yaz(u.Baslangic) + " tarihinde başlıyor.");
            // Time-only memberships log the visit without consuming anything.
            if (Seansli(u.Tur))
                u.Kullanilan++;
            var uu = Db.UyelikKullanimlari.Add(new UyelikKullanim
            {
                UyelikId = u.Id, Zaman = Simdi, Tur = "giris", Not = Temiz(not, 200), Kullanici = O.Kullanici.AdSoyad,
            }).Entity;
            // Re-evaluated after the increment so the last session closes the membership at once:
            // with an allowance of 10 and 9 used, this entry makes it 10, and the status becomes
            // Bitti.
            Guncelle(u);
            Db.SaveChanges();
            return uu;
        });
    }

    /// <summary>Randevu tamamlanınca çağrılan seans düşümü: randevunun üyelik bağı varsa + hizmet paket içindeyse 1 hak düşer.</summary>
    public void SeansDus(int uyelikId, IReadOnlyList<int> hizmetler, int randevuId)
    {
        Yaz();
        var u = Bul<Uyelik>(uyelikId, "Üyelik");
        Guncelle(u);
        if (u.Durum != UyelikDurumu.Aktif)
            throw Hata(u.No + " aktif değil (" + DurumAd(u.Durum) + ").");
        // The package is read fresh; if it is missing, the allowed list is empty and no
        // restriction applies.
        var paket = Db.UyelikPaketleri.AsNoTracking().FirstOrDefault(x => x.Id == u.PaketId);
        var izinli = (paket?.Hizmetler ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
        // An empty list allows every service; otherwise every service on the appointment must be
        // in the package.
        if (izinli.Count > 0 && hizmetler.Any(h => !izinli.Contains(h)))
            throw Hata("Randevudaki hizmet " + u.PaketAd + " paketine dahil değil.");
        // aynı randevuyu iki kez düşme (tamamla → geri al → tekrar tamamla) savunması
        if (Db.UyelikKullanimlari.Any(x => x.RandevuId == randevuId)) return;
        if (Seansli(u.Tur)) u.Kullanilan++;
        Db.UyelikKullanimlari.Add(new UyelikKullanim
        {
            UyelikId = u.Id, Zaman = Simdi, Tur = "seans", RandevuId = randevuId, Kullanici = O.Kullanici.AdSoyad,
        });
        Guncelle(u);
        Db.SaveChanges();
    }

    /// <summary>Dondurma (sağlık/sezon). Aktifken başlatılır, DondurmaAc ile biter.</summary>
    public void Dondur(int uyelikId, string neden)
    {
        Yaz();
        var u = Bul<Uyelik>(uyelikId, "Üyelik");
        Guncelle(u);
        if (u.Durum != UyelikDurumu.Aktif) throw Hata("Yalnız aktif üyelik dondurulur.");
        // The freeze allowance comes from the current package; a missing package yields 0 and is
        // rejected on the next line.
        var hak = Db.UyelikPaketleri.AsNoTracking().Where(x => x.Id == u.PaketId).Select(x => x.DondurmaHakkiGun).FirstOrDefault();
        // Remaining allowance = package days − days already frozen; with 30 allowed and 30 used,
        // the freeze is refused.
        if (hak - u.DondurulanGun <= 0) throw Hata("Bu üyeliğin dondurma hakkı yok ya da bitti.");
        u.Durum = UyelikDurumu.Donduruldu;
        // DondurmaBas marks when the freeze began; DondurmaAc requires it.
        u.DondurmaBas = Bugun;
        Db.UyelikKullanimlari.Add(new UyelikKullanim
        {
            UyelikId = u.Id, Zaman = Simdi, Tur = "dondurma", Not = Temiz(neden, 200), Kullanici = O.Kullanici.AdSoyad,
        });
        Db.SaveChanges();
    }

    /// <summary>Dondurmayı kapatır; geçen gün kadar üyelik süresi uzar.</summary>
    public int DondurmaAc(int uyelikId)
    {
        Yaz();
        var u = Bul<Uyelik>(uyelikId, "Üyelik");
        if (u.Durum != UyelikDurumu.Donduruldu || u.DondurmaBas is not { } bas)
            throw Hata("Üyelik dondurulmuş değil.");
        var hak = Db.UyelikPaketleri.AsNoTracking().Where(x => x.Id == u.PaketId).Select(x => x.DondurmaHakkiGun).FirstOrDefault();
        // Credited days are the elapsed days, clamped between 0 and the remaining allowance. With
        // 20 allowed, 5 used and 30 days frozen, min(30, 15) = 15 days are added to Bitis.
        // Unfreezing on the same day credits 0.
        var gecen = Math.Min(Math.Max(0, Bugun.DayNumber - bas.DayNumber), Math.Max(0, hak - u.DondurulanGun));
        u.DondurulanGun += gecen;
        u.Bitis = u.Bitis.AddDays(gecen);
        u.DondurmaBas = null;
        u.Durum = UyelikDurumu.Aktif;
        Db.UyelikKullanimlari.Add(new UyelikKullanim
        {
            UyelikId = u.Id, Zaman = Simdi, Tur = "acma", Not = $"{gecen} gün uzadı", Kullanici = O.Kullanici.AdSoyad,
        });
        // If the freeze outlasted the allowance, the extended Bitis can still be in the past, and
        // Guncelle then marks the membership Bitti.
        Guncelle(u);
        Db.SaveChanges();
        return gecen;
    }

    public void Iptal(int uyelikId, string neden)
    {
        Yaz();
        var u = Bul<Uyelik>(uyelikId, "Üyelik");
        // Cancelling is allowed from any status except İptal, including frozen or finished
        // memberships.
        if (u.Durum == UyelikDurumu.Iptal) throw Hata("Zaten iptal.");
        neden = Temiz(neden, 300);
        // The length is checked after Temiz with a 300-character limit.
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        u.Durum = UyelikDurumu.Iptal;
        // The reason is appended to any existing note rather than replacing it.
        u.Not = (u.Not + " İptal: " + neden).Trim();
        // The sales document is not reversed here; the audit text only flags that it must be
        // refunded separately.
        Db.Kaydet("uyelik.iptal", "Uyelik", u.No, neden + (u.BelgeId is not null ? " (satış belgesi ayrıca iade/iptal edilmeli)" : ""));
        Db.SaveChanges();
    }

    // ---------------- Sorgular / raporlar ----------------

    public List<Uyelik> Liste(int? cariId = null, bool sadeceAktif = false)
    {
        Gor();
        // A tracked query, so status changes made by Guncelle can be saved; results are ordered
        // newest first by Id.
        var l = Db.Uyelikler.Where(x => cariId == null || x.CariId == cariId).OrderByDescending(x => x.Id).ToList();
        // gösterilirken canlı durum (sayaç/süre aşımı) hesaplanır
        var degisen = false;
        foreach (var u in l)
        {
            var d = u.Durum;
            Guncelle(u);
            degisen |= d != u.Durum;
        }
        // Saves only when a status changed and the user has write rights; otherwise the refreshed
        // statuses are only returned in memory.
        if (degisen && O.Var("uyelik.yaz")) Db.SaveChanges();
        // sadeceAktif keeps both Active and frozen memberships.
        return sadeceAktif ? l.Where(x => x.Durum is UyelikDurumu.Aktif or UyelikDurumu.Donduruldu).ToList() : l;
    }

    /// <summary>Müşterinin şu an geçerli, başlamış aktif üyeliği.
    /// Araca bağlı üyelik önce gelir, sonra bitişi en yakın olan seçilir.</summary>
    public Uyelik? Gecerli(int cariId, int? aracId = null) =>
        Liste(cariId, true)
            .Where(x => x.Durum == UyelikDurumu.Aktif && x.Baslangic <= Bugun
                && (x.AracId is null || x.AracId == aracId))
            .OrderBy(x => x.AracId is not null ? 0 : 1).ThenBy(x => x.Bitis)
            .FirstOrDefault();

    /// <summary>Plaka ile hızlı giriş: aracın müşterisinin geçerli üyeliğiyle giriş sayılır.</summary>
    public (Uyelik? Uyelik, string Ozet) PlakaGiris(string plaka)
    {
        // The plate is normalised with the same routine the appointment service uses, so the
        // lookup matches the stored form.
        var pl = RandevuServisi.PlakaNormal(plaka);
        var a = Db.MusteriAraclari.AsNoTracking().FirstOrDefault(x => x.Plaka == pl)
            ?? throw Hata(pl + " kayıtlı değil.");
        // HizliGiris performs the write-permission check.
        return HizliGiris(a.CariId, a.Id);
    }

    public List<UyelikKullanim> Kullanimlar(int uyelikId)
    {
        Gor();
        return Db.UyelikKullanimlari.AsNoTracking().Where(x => x.UyelikId == uyelikId)
            .OrderByDescending(x => x.Zaman).ToList();
    }

    /// <summary>Bitişi yaklaşan (gün) veya kalan seansı azalan aktif üyelikler.</summary>
    public List<Uyelik> Bitecekler(int gun = 7, int kalanSeans = 2)
    {
        // A membership qualifies if it ends within gun days, or, for session types, has at most
        // kalanSeans sessions left.
        var l = Liste(null, true).Where(x => x.Durum == UyelikDurumu.Aktif
            && (x.Bitis <= Bugun.AddDays(gun) || (Seansli(x.Tur) && x.SeansHakki - x.Kullanilan <= kalanSeans)))
            .OrderBy(x => x.Bitis).ToList();
        // Notifications are sent only for users with write rights. The key includes the id and end
        // date, so a membership extended by unfreezing gets a new key.
        if (O.Var("uyelik.yaz"))
        {
            // Customer names are loaded in one query to build the notification text.
            var ak = Db.Cariler.AsNoTracking().Where(c => l.Select(x => x.CariId).Contains(c.Id))
                .ToDictionary(c => c.Id, c => c.Ad);
            foreach (var u in l)
                Bildir($"uyelik.bitis:{u.Id}:{u.Bitis:yyyyMMdd}", "uyelik",
                    "Üyelik bitiyor", ak.GetValueOrDefault(u.CariId) + " · " + u.PaketAd + " · "
                    + Tarih.Yaz(u.Bitis) + (Seansli(u.Tur) ? $" · kalan seans {u.SeansHakki - u.Kullanilan}" : ""));
            Db.SaveChanges();
        }
        return l;
    }

    /// <summary>Müşteri girişi: geçerli üyelik varsa giriş sayar ve özeti döndürür.</summary>
    public (Uyelik? Uyelik, string Ozet) HizliGiris(int cariId, int? aracId = null)
    {
        Yaz();
        // Gecerli skips frozen memberships, ones not yet started, and ones tied to a different
        // vehicle.
        var u = Gecerli(cariId, aracId);
        if (u is null)
        {
            // When entry is refused, the newest membership by Id explains why.
            var son = Liste(cariId).FirstOrDefault();
            throw Hata(son is null ? "Bu müşterinin üyeliği yok."
                : son.Durum == UyelikDurumu.Donduruldu ? son.No + " dondurulmuş."
                : son.Baslangic > Bugun ? son.No + " " + Tarih.Yaz(son.Baslangic) + " tarihinde başlıyor."
                : $"{son.No} {DurumAd(son.Durum).ToLowerInvariant()} ({Tarih.Yaz(son.Bitis)}).");
        }
        // Giris re-validates, throws on any problem and consumes a session where the type has
        // sessions.
        Giris(u.Id);
        // Re-read from the database to report the counters as they stand after Giris.
        var fresh = Db.Uyelikler.AsNoTracking().First(x => x.Id == u.Id);
        // A membership ending tomorrow shows 1 day; one ending today shows 0.
        var kalanGun = fresh.Bitis.DayNumber - Bugun.DayNumber;
        return (fresh, $"{fresh.PaketAd} · bitiş {Tarih.Yaz(fresh.Bitis)} ({kalanGun} gün)"
            + (Seansli(fresh.Tur) ? $" · kalan seans {fresh.SeansHakki - fresh.Kullanilan}" : ""));
    }

    // ---------------- Ölçümler ----------------

    public UyeOlcum OlcumEkle(UyeOlcum m)
    {
        Yaz();
        Bul<Cari>(m.CariId, "Müşteri");
        // Measurements dated in the future are rejected.
        if (m.Tarih > Bugun) throw Hata("İleri tarihli ölçüm girilemez.");
        // These `is < x or > y` patterns are false for null, so empty fields pass the range check.
        if (m.Kilo is < 10 or > 400 || m.Boy is < 50 or > 260 || m.YagYuzde is < 1 or > 80
            || new[] { m.Bel, m.Kalca, m.Gogus }.Any(x => x is < 20 or > 300))
            throw Hata("Ölçüm değerlerinden biri geçersiz.");
        // Boy alone does not count as a measurement.
        if (m.Kilo is null && m.YagYuzde is null && m.Bel is null && m.Kalca is null && m.Gogus is null)
            throw Hata("En az bir ölçüm girin.");
        // Only the listed fields are copied, and Olcen is taken from the session user.
        var e = Db.UyeOlcumleri.Add(new UyeOlcum
        {
            CariId = m.CariId, Tarih = m.Tarih, Kilo = m.Kilo, Boy = m.Boy, YagYuzde = m.YagYuzde,
            Bel = m.Bel, Kalca = m.Kalca, Gogus = m.Gogus, Not = Temiz(m.Not, 300), Olcen = O.Kullanici.AdSoyad,
        }).Entity;
        Db.SaveChanges();
        return e;
    }

    public List<UyeOlcum> Olcumler(int cariId)
    {
        Gor();
        // Newest first; measurements on the same date are ordered by Id, descending.
        return Db.UyeOlcumleri.AsNoTracking().Where(x => x.CariId == cariId)
            .OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).ToList();
    }

    /// <summary>VKİ (kg / m²). Boy veya kilo yoksa null.</summary>
    public static decimal? Vki(decimal? kilo, decimal? boyCm)
    {
        // A zero or negative height returns null, which avoids dividing by zero.
        if (kilo is null || boyCm is null or <= 0) return null;
        var m = boyCm.Value / 100m;
        // For 80 kg and 180 cm: 80 / 3.24 = 24.69, shown as 24.7.
        return Math.Round(kilo.Value / (m * m), 1);
    }

    public UyelikOzet Ozet()
    {
        var l = Liste();
        // The first day of the current month.
        var ay = new DateOnly(Bugun.Year, Bugun.Month, 1);
        // Counts active, frozen, active ending within 7 days, and session types with 2 or fewer
        // sessions left. Revenue sums the prices of non-cancelled memberships whose Baslangic
        // falls in this month.
        return new(
            l.Count(x => x.Durum == UyelikDurumu.Aktif),
            l.Count(x => x.Durum == UyelikDurumu.Donduruldu),
            l.Count(x => x.Durum == UyelikDurumu.Aktif && x.Bitis <= Bugun.AddDays(7)),
            l.Count(x => x.Durum == UyelikDurumu.Aktif && Seansli(x.Tur) && x.SeansHakki - x.Kullanilan <= 2),
            l.Where(x => x.Durum != UyelikDurumu.Iptal && x.Baslangic >= ay && x.Baslangic < ay.AddMonths(1))
                .Sum(x => x.FiyatKurus));
    }

    public RaporTablo Rapor()
    {
        // Every customer name is loaded; a missing customer shows as an empty string.
        var ad = Db.Cariler.AsNoTracking().ToDictionary(c => c.Id, c => c.Ad);
        var r = new RaporTablo
        {
            Baslik = "Üyelikler",
            Sutunlar =
            [
                new("No"), new("Müşteri", SutunTuru.Metin, 1.6), new("Paket", SutunTuru.Metin, 1.4),
                new("Tür"), new("Başlangıç"), new("Bitiş"), new("Seans"), new("Durum"),
                new("Tutar", SutunTuru.Para, 1, true),
            ],
        };
        // Liste refreshes statuses first; the session column shows used/allowance, or a dash for
        // time-only memberships.
        foreach (var u in Liste())
            r.Satirlar.Add([u.No, ad.GetValueOrDefault(u.CariId, ""), u.PaketAd, TurAd(u.Tur), Tarih.Yaz(u.Baslangic),
                Tarih.Yaz(u.Bitis), Seansli(u.Tur) ? $"{u.Kullanilan}/{u.SeansHakki}" : "—", DurumAd(u.Durum), u.FiyatKurus]);
        return r;
    }
}
