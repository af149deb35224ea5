/*
 * Manages debts and receivables with their payments, savings goals with per-account contributions,
 * and recurring bills or subscriptions with their paid periods and price history, all as long
 * kuruş amounts. Read methods call Gor() first and write methods call Yaz() first; multi-step
 * writes run as a lambda passed to Db.Islem. A payment can create a linked KsIslem, with ids
 * pointing both ways (BorcOdemeId/IslemId, FaturaOdemeId/IslemId). That forces an order: save the
 * payment, save the transaction, then store the transaction's id on the payment. Undoing a payment
 * flags its linked transaction Iptal instead of removing it.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Servisler;

public sealed partial class KisiselServisi : ServisTemeli
{
    // ------------------------- Borç / alacak -------------------------
    public List<KsBorcDurum> Borclar(bool kapananlar = false)
    {
        Gor();
        // Only ids are fetched here, ordered by Vade; each debt's status then comes from a
        // separate BorcDurumu call. Unless kapananlar is true, debts that are fully paid (Kalan 0)
        // or cancelled are dropped.
        return Db.KsBorclar.AsNoTracking().OrderBy(x => x.Vade).Select(x => x.Id).ToList()
            .Select(id => BorcDurumu(id))
            .Where(x => kapananlar || (x.Kalan > 0 && !x.Borc.Iptal))
            .ToList();
    }

    public KsBorcOdeme BorcOde(int borcId, long tutar, DateOnly tarih, int? hesapId, string not = "")
    {
        Yaz();
        if (tutar <= 0) throw Hata("Ödeme tutarı sıfırdan büyük olmalı.");
        return Db.Islem(() =>
        {
            // yazma kilidi alınır
            Db.Database.ExecuteSqlRaw("UPDATE Ayarlar SET Deger = Deger WHERE 0");
            var borc = Bul<KsBorc>(borcId, "Borç / alacak");
            if (borc.Iptal) throw Hata("İptal edilmiş kayda ödeme girilemez.");
            // Cancelled payments are excluded. The nullable cast makes an empty set sum to null,
            // which becomes 0.
            var odenen = Db.KsBorcOdemeleri.Where(x => x.BorcId == borcId && !x.Iptal).Sum(x => (long?)x.TutarKurus) ?? 0;
            // Example: TutarKurus 10000 with 7000 already paid leaves 3000, so a payment of 3500
            // is rejected and one of 3000 is accepted.
            if (tutar > borc.TutarKurus - odenen)
                throw Hata("Ödeme kalan tutardan (" + Para.Yaz(borc.TutarKurus - odenen) + ") fazla olamaz.");
            var o = Db.KsBorcOdemeleri.Add(new KsBorcOdeme
            {
                BorcId = borcId, Tarih = tarih, TutarKurus = tutar, HesapId = hesapId, Not = Temiz(not, 300),
            }).Entity;
            // This save gives o its Id, which the transaction below needs for BorcOdemeId.
            Db.SaveChanges();
            if (hesapId is int hid)
            {
                var hesap = Db.KsHesaplar.FirstOrDefault(x => x.Id == hid) ?? throw Hata("Hesap bulunamadı.");
                if (hesap.ParaBirimi != borc.ParaBirimi)
                    throw Hata($"Hesabın para birimi ({hesap.ParaBirimi}) kaydın para birimiyle ({borc.ParaBirimi}) aynı olmalı.");
                var islem = Db.KsIslemler.Add(new KsIslem
                {
                    Tur = borc.Yon == KsBorcYonu.Alacagim ? KsIslemTuru.BorcGiris : KsIslemTuru.BorcCikis,
                    Tarih = tarih, HesapId = hid, TutarKurus = tutar,
                    Aciklama = borc.Karsi + " · " + (borc.Yon == KsBorcYonu.Alacagim ? "alacak tahsili" : "borç ödemesi"),
                    BorcOdemeId = o.Id, Zaman = Simdi,
                }).Entity;
                Db.SaveChanges();
                // The link back to the transaction is only possible once the transaction has been
                // saved and has an Id.
                o.IslemId = islem.Id;
                Db.SaveChanges();
            }
            return o;
        });
    }

    /// <summary>Ödemeyi iptal eder; bağlı hesap işlemini de iptal eder.</summary>
    public void BorcOdemeIptal(int odemeId)
    {
        Yaz();
        Db.Islem(() =>
        {
            var o = Bul<KsBorcOdeme>(odemeId, "Ödeme");
            // A repeated cancel does nothing. The row is only flagged, so BorcOde's paid total
            // stops counting it and the amount becomes payable again.
            if (o.Iptal) return;
            o.Iptal = true;
            if (o.IslemId is int iid)
            {
                var islem = Db.KsIslemler.FirstOrDefault(x => x.Id == iid);
                // A linked id whose transaction no longer exists is skipped without error.
                if (islem is not null) { islem.Iptal = true; islem.IptalNedeni = "Ödeme iptal edildi"; }
            }
            Db.SaveChanges();
        });
    }

    public List<KsBorcOdeme> BorcOdemeleri(int borcId)
    {
        Gor();
        // Cancelled payments are included here; Id breaks ties between payments on the same date.
        return Db.KsBorcOdemeleri.AsNoTracking().Where(x => x.BorcId == borcId).OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList();
    }

    public List<KsTaksit> Taksitler(int borcId)
    {
        Gor();
        return Db.KsTaksitler.AsNoTracking().Where(x => x.BorcId == borcId).OrderBy(x => x.Sira).ToList();
    }

    // ------------------------- Hedefler -------------------------
    public KsHedef HedefKaydet(KsHedef h)
    {
        Yaz();
        h.Ad = Temiz(h.Ad, 80);
        // The length check runs on the trimmed, capped name.
        if (h.Ad.Length < 2) throw Hata("Hedefe ad verin.");
        if (h.HedefKurus <= 0) throw Hata("Hedef tutarı sıfırdan büyük olmalı.");
        h.ParaBirimi = ParaKodu(h.ParaBirimi);
        // Id 0 creates a new row. Otherwise the stored goal is loaded and updated, and that entity
        // is returned, not h.
        var s = h.Id == 0 ? Db.KsHedefler.Add(new KsHedef()).Entity
                          : Bul<KsHedef>(h.Id, "Hedef");
        // This check is skipped for a new goal, because its Id is still 0 before saving.
        if (s.Id != 0 && s.ParaBirimi != h.ParaBirimi && Db.KsHedefKatkilari.Any(x => x.HedefId == s.Id))
            throw Hata("Katkısı olan hedefin para birimi değiştirilemez.");
        s.Ad = h.Ad; s.Tur = Temiz(h.Tur, 40); s.HedefKurus = h.HedefKurus; s.ParaBirimi = h.ParaBirimi;
        s.HedefTarih = h.HedefTarih; s.Aktif = h.Aktif;
        Db.SaveChanges();
        return s;
    }

    /// <summary>
    /// Pozitif: hedefe ayır (hesaptaki ayrılmamış kalan aşılmaz); negatif: geri al.
    /// </summary>
    public KsHedefKatki Katki(int hedefId, int hesapId, long tutar, DateOnly tarih, string not = "")
    {
        Yaz();
        if (tutar == 0) throw Hata("Tutar sıfır olamaz.");
        return Db.Islem(() =>
        {
            var hedef = Bul<KsHedef>(hedefId, "Hedef");
            var hesap = Db.KsHesaplar.FirstOrDefault(x => x.Id == hesapId) ?? throw Hata("Hesap seçin.");
            if (hesap.ParaBirimi != hedef.ParaBirimi) throw Hata("Hesabın para birimi hedefinkiyle aynı olmalı.");
            // bu hesaptan hedefe ayrılmış toplam eksiye inemez
            var mevcut = Db.KsHedefKatkilari.Where(x => x.HedefId == hedefId && x.HesapId == hesapId).Sum(x => (long?)x.TutarKurus) ?? 0;
            // Example: mevcut 5000 with tutar -6000 gives -1000, so the request is rejected.
            if (mevcut + tutar < 0)
                throw Hata("Bu hesaptan hedefe ayrılmış " + Para.Yaz(mevcut) + " var; daha fazlası geri alınamaz.");
            if (tutar > 0)
            {
                // Only additions are checked against the balance. Example: Bakiye 10000 and
                // Ayrilan 8000 with tutar 3000 gives 11000, so it is rejected and the message
                // shows 2000.
                var kalan = Ayrilan(hesapId) + tutar;
                if (kalan > Bakiye(hesapId)) throw Hata($"{hesap.Ad} hesabının ayrılmamış bakiyesi ({Para.Yaz(Bakiye(hesapId) - Ayrilan(hesapId))}) yetmiyor.");
            }
            var k = Db.KsHedefKatkilari.Add(new KsHedefKatki { HedefId = hedefId, HesapId = hesapId, TutarKurus = tutar, Tarih = tarih, Not = Temiz(not, 200) }).Entity;
            Db.SaveChanges();
            return k;
        });
    }

    /// <summary>Biriken, kalan, yüzde ve son 90 günün katkı hızına göre tahmini ulaşma tarihi.</summary>
    public KsHedefDurum HedefDurumu(int hedefId, DateOnly? bugun = null)
    {
        Gor();
        var gun = bugun ?? Bugun;
        var hedef = Db.KsHedefler.AsNoTracking().FirstOrDefault(x => x.Id == hedefId) ?? throw Hata("Hedef bulunamadı.");
        var katkilar = Db.KsHedefKatkilari.AsNoTracking().Where(x => x.HedefId == hedefId).ToList();
        // Negative contributions lower the total, so it can fall below zero.
        var biriken = katkilar.Sum(x => x.TutarKurus);
        // Clamped so that overshooting the goal reports 0 remaining.
        var kalan = Math.Max(0L, hedef.HedefKurus - biriken);
        DateOnly? tahmin = null;
        var aciklama = "";
        if (kalan == 0)
        {
            aciklama = "Hedefe ulaşıldı.";
        }
        else
        {
            // The window holds dates after gun minus 90 days, so the day exactly 90 days back is
            // excluded.
            var son90 = katkilar.Where(x => x.Tarih > gun.AddDays(-90)).Sum(x => x.TutarKurus);
            // A net zero or negative amount in the window gives no estimate.
            if (son90 > 0)
            {
                var gunluk = (decimal)son90 / 90m;
                // Example: kalan 9000 and son90 4500 give a daily rate of 50, which is 180 days,
                // so tahmin is gun plus 180. Ceiling rounds any fraction of a day up.
                tahmin = gun.AddDays((int)Math.Ceiling(kalan / gunluk));
                aciklama = "Son 90 günün katkı hızıyla tahmin; garanti değildir.";
            }
            else
            {
                aciklama = "Son 90 günde katkı yok; tahmin yapılamıyor.";
            }
        }
        // HedefKaydet rejects HedefKurus ≤ 0. Example: 3333 of 10000 gives 33.33, shown as 33.3.
        // Only the upper end is capped, so a negative total gives a negative percentage.
        var yuzde = Math.Round(Math.Min(100m, biriken * 100m / hedef.HedefKurus), 1);
        return new KsHedefDurum(hedef, biriken, kalan, yuzde, tahmin, aciklama);
    }

    public List<KsHedefDurum> Hedefler()
    {
        Gor();
        // Only active goals, ordered by HedefTarih; each goal's status is computed with its own
        // HedefDurumu call, using today.
        return Db.KsHedefler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.HedefTarih).Select(x => x.Id).ToList()
            .Select(id => HedefDurumu(id))
            .ToList();
    }

    public List<KsHedefKatki> Katkilar(int hedefId)
    {
        Gor();
        return Db.KsHedefKatkilari.AsNoTracking().Where(x => x.HedefId == hedefId).OrderBy(x => x.Tarih).ToList();
    }

    // ------------------------- Faturalar / abonelikler -------------------------
    public KsFatura FaturaKaydet(KsFatura f)
    {
        Yaz();
        f.Ad = Temiz(f.Ad, 80);
        if (f.Ad.Length < 2) throw Hata("Ad yazın.");
        if (f.BeklenenKurus < 0) throw Hata("Tutar eksi olamaz.");
        if (f.SonrakiTarih == default) throw Hata("Sonraki ödeme / yenileme tarihini seçin.");
        if (f.HatirlatGun is < 0 or > 60) throw Hata("Hatırlatma 0–60 gün önce olabilir.");
        f.ParaBirimi = ParaKodu(f.ParaBirimi);
        var s = f.Id == 0 ? Db.KsFaturalar.Add(new KsFatura()).Entity : Bul<KsFatura>(f.Id, "Fatura / abonelik");
        // This is computed before the fields are copied. After the copy, the two amounts would
        // always be equal.
        var fiyatDegisti = s.Id == 0 || s.BeklenenKurus != f.BeklenenKurus;
        s.Ad = f.Ad; s.Tur = f.Tur; s.Periyot = f.Periyot; s.SonrakiTarih = f.SonrakiTarih;
        s.BeklenenKurus = f.BeklenenKurus; s.ParaBirimi = f.ParaBirimi; s.HesapId = f.HesapId; s.KategoriId = f.KategoriId;
        s.HatirlatGun = f.HatirlatGun; s.Not = Temiz(f.Not, 500);
        // An already cancelled bill keeps its original IptalTarihi; clearing the flag also clears
        // the date.
        if (f.IptalEdildi && !s.IptalEdildi) { s.IptalEdildi = true; s.IptalTarihi = f.IptalTarihi ?? Bugun; }
        else if (!f.IptalEdildi) { s.IptalEdildi = false; s.IptalTarihi = null; }
        Db.SaveChanges();
        // A new bill always gets its first price row. The row is added after the first save so
        // that a new s has a real Id.
        if (fiyatDegisti)
        {
            Db.KsFaturaFiyatlari.Add(new KsFaturaFiyat { FaturaId = s.Id, Tarih = Bugun, TutarKurus = s.BeklenenKurus });
            Db.SaveChanges();
        }
        return s;
    }

    /// <summary>
    /// Ödemeyi işaretler; "gider olarak da kaydet" istenirse ÇIKIŞ işlemi de açılır (bankadan düşer — hesap
    /// yoksa reddeder). Sonraki tarih periyotla öne alınır.
    /// </summary>
    public KsFaturaOdeme FaturaOde(int faturaId, long tutar, DateOnly tarih, bool giderKaydet)
    {
        Yaz();
        if (tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        return Db.Islem(() =>
        {
            var f = Bul<KsFatura>(faturaId, "Fatura / abonelik");
            if (f.IptalEdildi) throw Hata("İptal edilmiş abonelik / fatura için ödeme girilemez.");
            // The period being paid is the current SonrakiTarih, and each period can be paid only
            // once.
            var donem = f.SonrakiTarih;
            if (Db.KsFaturaOdemeleri.Any(x => x.FaturaId == faturaId && x.Donem == donem))
                throw Hata(Tarih.Yaz(donem) + " dönemi zaten ödendi olarak işaretli.");
            var o = Db.KsFaturaOdemeleri.Add(new KsFaturaOdeme { FaturaId = faturaId, Donem = donem, Tarih = tarih, TutarKurus = tutar }).Entity;
            Db.SaveChanges();
            if (giderKaydet)
            {
                // The payment row is already added when this check runs.
                if (f.HesapId is not int hid) throw Hata("Gider kaydı için faturanın ödeme hesabını seçin.");
                var islem = Db.KsIslemler.Add(new KsIslem
                {
                    Tur = KsIslemTuru.Gider, Tarih = tarih, HesapId = hid, KategoriId = f.KategoriId, TutarKurus = tutar,
                    Aciklama = f.Ad, FaturaOdemeId = o.Id, Zaman = Simdi,
                }).Entity;
                Db.SaveChanges();
                // This link is written by the final SaveChanges below.
                o.IslemId = islem.Id;
            }
            // A differing amount becomes the new expected price and is logged with the payment
            // date.
            if (tutar != f.BeklenenKurus)
            {
                Db.KsFaturaFiyatlari.Add(new KsFaturaFiyat { FaturaId = f.Id, Tarih = tarih, TutarKurus = tutar });
                f.BeklenenKurus = tutar;
            }
            // Advancing SonrakiTarih means the next call pays the following period.
            f.SonrakiTarih = Ileri(f.SonrakiTarih, f.Periyot);
            Db.SaveChanges();
            return o;
        });
    }

    /// <summary>İptal: ödeme silinir, sonraki tarih geri alınır; finans işlemi de iptal edilir.</summary>
    public void FaturaOdemeIptal(int odemeId)
    {
        Yaz();
        Db.Islem(() =>
        {
            var od = Bul<KsFaturaOdeme>(odemeId, "Ödeme");
            var f = Bul<KsFatura>(od.FaturaId, "Fatura / abonelik");
            // Only the latest paid period can be undone, so that SonrakiTarih can be stepped back
            // one period without a gap.
            if (Db.KsFaturaOdemeleri.Any(x => x.FaturaId == f.Id && x.Donem > od.Donem))
                throw Hata("Yalnız son ödenen dönemin ödemesi geri alınabilir.");
            if (od.IslemId is int iid)
            {
                var islem = Db.KsIslemler.FirstOrDefault(x => x.Id == iid);
                if (islem is not null) { islem.Iptal = true; islem.IptalNedeni = "Fatura ödemesi geri alındı"; }
            }
            // Unlike debt payments, which are only flagged, bill payments are deleted, which frees
            // the period to be paid again.
            Db.KsFaturaOdemeleri.Remove(od);
            f.SonrakiTarih = od.Donem; // dönem geri: yine o ödeme gösterilir, tekrar "öde" denebilir
            // Db.Kaydet is passed an action key, the entity type name, the bill id and a readable
            // description.
            Db.Kaydet("kisisel.fatura_odeme_geri", nameof(KsFatura), f.Id.ToString(), f.Ad + " " + Tarih.Yaz(od.Donem) + " ödemesi geri alındı");
            Db.SaveChanges();
        });
    }
}
