/*
 * Computes per-currency, per-category income and expense totals from the personal ledger, and
 * manages recurring entries, budgets and debts with instalment plans. Dagilim is the base query:
 * it groups each non-cancelled transaction of one type in a date range by its account's currency
 * and by its own category, or by its split parts' categories. Toplam and Harcama filter and sum
 * that map, and ButceDurumu and ButceOnerisi build on Harcama. TekrarlariUret writes due recurring
 * entries into the ledger and moves each entry's next date forward. TaksitPlani splits an amount
 * into instalments that BorcKaydet can store, and BorcDurumu applies payments to those instalments
 * in order.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Kişisel defter: düzenli hareketler, bütçeler, borç/alacak ve taksitler.
/// </summary>
public sealed partial class KisiselServisi : ServisTemeli
{
    /// <summary>Tarih aralığındaki gelir/giderin (kategoriye göre) para birimi bazında dağılımı.</summary>
    public Dictionary<(string ParaBirimi, int? KategoriId), long> Dagilim(DateOnly bas, DateOnly bit, bool gelir, int? hesapId = null)
    {
        Gor();
        var tur = gelir ? KsIslemTuru.Gelir : KsIslemTuru.Gider;
        // Transactions carry only HesapId, so account currencies are loaded once into memory and
        // looked up per transaction.
        var hesapPb = Db.KsHesaplar.AsNoTracking().ToDictionary(x => x.Id, x => x.ParaBirimi);
        // Both date bounds are inclusive and cancelled rows are skipped; a null hesapId covers
        // every account.
        var islemler = Db.KsIslemler.AsNoTracking().Where(x => !x.Iptal && x.Tur == tur && x.Tarih >= bas
            && x.Tarih <= bit && (hesapId == null || x.HesapId == hesapId)).ToList();
        var ids = islemler.Select(x => x.Id).ToList();
        // parçalı işlemler kendi kategori dağılımıyla katılır.
        var parcalar = Db.KsIslemParcalari.AsNoTracking().Where(p => ids.Contains(p.IslemId)).ToList()
            .GroupBy(p => p.IslemId).ToDictionary(g => g.Key, g => g.ToList());
        var d = new Dictionary<(string, int?), long>();
        // Adds t to the running total for the (currency, category) key, starting from 0 when the
        // key is new; for example, TRY expenses of 1500 and 2500 in category 3 give 4000.
        void ity(string pb, int? k, long t) => d[(pb, k)] = (d.TryGetValue((pb, k), out var o) ? o : 0L) + t;
        foreach (var x in islemler)
        {
            // An account id missing from hesapPb falls back to "TRY".
            var pb = hesapPb.GetValueOrDefault(x.HesapId, "TRY");
            // A split transaction contributes its parts instead of its own amount and category, so
            // the whole amount is not counted a second time.
            if (parcalar.TryGetValue(x.Id, out var ps))
            {
                foreach (var p in ps) ity(pb, p.KategoriId, p.TutarKurus);
                continue;
            }
            ity(pb, x.KategoriId, x.TutarKurus);
        }
        return d;
    }

    /// <summary>
    /// Sums every category of one currency across all accounts; amounts in other currencies are
    /// left out, not converted.
    /// </summary>
    public long Toplam(DateOnly bas, DateOnly bit, bool gelir, string paraBirimi = "TRY")
        => Dagilim(bas, bit, gelir).Where(x => x.Key.ParaBirimi == paraBirimi).Sum(x => x.Value);

    // ─── düzenli hareketler ───

    public KsTekrar TekrarKaydet(KsTekrar t)
    {
        Yaz();
        // The value returned by Temiz is what gets checked and stored.
        t.Ad = Temiz(t.Ad, 80);
        if (t.Ad.Length < 2) throw Hata("Ad yazın.");
        if (t.Tur is not (KsIslemTuru.Gelir or KsIslemTuru.Gider)) throw Hata("Düzenli hareket gelir ya da gider olmalı.");
        if (t.TutarKurus <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        if (!Db.KsHesaplar.Any(x => x.Id == t.HesapId)) throw Hata("Hesap seçin.");
        if (t.Sonraki == default) throw Hata("İlk tarihi seçin.");
        // Id 0 adds a new tracked entity, otherwise Bul loads the existing one; fields are then
        // copied onto it one by one, so only the listed fields change.
        var e = t.Id == 0 ? Db.KsTekrarlar.Add(new KsTekrar()).Entity : Bul<KsTekrar>(t.Id, "Düzenli hareket");
        e.Ad = t.Ad; e.Tur = t.Tur; e.HesapId = t.HesapId; e.KategoriId = t.KategoriId; e.TutarKurus = t.TutarKurus;
        e.Periyot = t.Periyot; e.Sonraki = t.Sonraki; e.Bitis = t.Bitis; e.Aktif = t.Aktif;
        Db.SaveChanges();
        return e;
    }

    public List<KsTekrar> Tekrarlar()
    {
        Gor();
        return Db.KsTekrarlar.AsNoTracking().OrderBy(x => x.Sonraki).ToList();
    }

    /// <summary>Vadesi gelen düzenli hareketleri işlem defterine açar (<c>TekrarId + tarih</c> ile aynı gün iki kez açılmaz).</summary>
    public int TekrarlariUret(DateOnly? bugun = null)
    {
        Yaz();
        var g = bugun ?? Bugun;
        var n = 0;
        // The query is tracked, so the Sonraki and Aktif changes made in the loop are persisted by
        // the SaveChanges call at the end.
        foreach (var t in Db.KsTekrarlar.Where(x => x.Aktif && x.Sonraki <= g).ToList())
        {
            var sayac = 0;
            // At most 24 occurrences are produced per entry per call; Sonraki is left at the first
            // unproduced date, so later calls continue from there. g and Bitis are both inclusive.
            while (sayac < 24 && t.Sonraki <= g && (t.Bitis == null || t.Sonraki <= t.Bitis))
            {
                var tarih = t.Sonraki;
                // If a transaction for this entry and date already exists, none is added, but
                // Sonraki still advances.
                if (!Db.KsIslemler.Any(x => x.TekrarId == t.Id && x.Tarih == tarih))
                {
                    Db.KsIslemler.Add(new KsIslem
                    {
                        Tur = t.Tur, Tarih = tarih, HesapId = t.HesapId, KategoriId = t.KategoriId,
                        TutarKurus = t.TutarKurus, Aciklama = t.Ad, TekrarId = t.Id, Zaman = Simdi,
                    });
                    n++;
                }
                t.Sonraki = Ileri(t.Sonraki, t.Periyot);
                sayac++;
            }

            // The entry is switched off only once its next date passes Bitis; if the 24 cap
            // stopped the loop first, it stays active.
            if (t.Bitis is { } bitis && t.Sonraki > bitis) t.Aktif = false;
        }

        if (n > 0) Db.Kaydet("kisisel.tekrar", nameof(KsTekrar), "", $"{n} düzenli hareket oluşturuldu");
        // Runs even when n is 0, because advanced Sonraki values still need saving.
        Db.SaveChanges();
        return n;
    }

    // ─── bütçeler ───

    public KsButce ButceKaydet(KsButce b)
    {
        Yaz();
        b.Ad = Temiz(b.Ad, 80);
        if (b.Ad.Length < 2) throw Hata("Bütçeye ad verin.");
        if (b.TutarKurus <= 0) throw Hata("Planlanan tutar sıfırdan büyük olmalı.");
        if (b.Bit < b.Bas) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // The warning threshold must be 1 to 100, inclusive.
        if (b.UyariYuzde is < 1 or > 100) throw Hata("Uyarı eşiği %1–100 olmalı.");
        b.ParaBirimi = ParaKodu(b.ParaBirimi);
        // A given category must exist and be an expense category.
        if (b.KategoriId is { } k && !Db.KsKategoriler.Any(x => x.Id == k && !x.Gelir))
            throw Hata("Bütçe kategorisi gider kategorisi olmalı.");
        var e = b.Id == 0 ? Db.KsButceler.Add(new KsButce()).Entity : Bul<KsButce>(b.Id, "Bütçe");
        e.Ad = b.Ad; e.Bas = b.Bas; e.Bit = b.Bit; e.KategoriId = b.KategoriId; e.HesapId = b.HesapId;
        e.ParaBirimi = b.ParaBirimi; e.TutarKurus = b.TutarKurus; e.UyariYuzde = b.UyariYuzde; e.Aylik = b.Aylik; e.Aktif = b.Aktif;
        Db.SaveChanges();
        return e;
    }

    /// <summary>
    /// Expense total for one currency and account filter; a null kategoriId sums all categories,
    /// including uncategorised amounts.
    /// </summary>
    private long Harcama(DateOnly bas, DateOnly bit, string pb, int? kategoriId, int? hesapId)
        => Dagilim(bas, bit, false, hesapId)
            .Where(x => x.Key.ParaBirimi == pb && (kategoriId == null || x.Key.KategoriId == kategoriId))
            .Sum(x => x.Value);

    /// <summary>Aktif bütçelerin harcama durumu (aylık bütçeler içinde bulunulan aya göre dilimlenir).</summary>
    public List<KsButceDurum> ButceDurumu(DateOnly? bugun = null)
    {
        Gor();
        var g = bugun ?? Bugun;
        var liste = new List<KsButceDurum>();
        foreach (var b in Db.KsButceler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).ToList())
        {
            var bas = b.Bas;
            var bit = b.Bit;
            DateOnly? disBas = null;
            DateOnly? disBit = null;
            // Monthly budgets ignore the stored Bas and Bit and use the calendar month that
            // contains g; if g falls in March, that means March 1–31, with February compared
            // alongside as the previous month.
            if (b.Aylik)
            {
                bas = new DateOnly(g.Year, g.Month, 1);
                bit = bas.AddMonths(1).AddDays(-1);
                disBas = bas.AddMonths(-1);
                disBit = bas.AddDays(-1);
            }

            var harcanan = Harcama(bas, bit, b.ParaBirimi, b.KategoriId, b.HesapId);
            // Stays null for budgets that are not monthly.
            long? gecen = disBas is { } db ? Harcama(db, disBit!.Value, b.ParaBirimi, b.KategoriId, b.HesapId) : null;
            // Percentage with one decimal: 7550 spent of 10000 gives 75.5. ButceKaydet rejects a
            // planned amount of zero or less.
            var pct = Math.Round(harcanan * 100m / b.TutarKurus, 1);
            // The warning applies from the threshold upward, over-budget only when spending is
            // strictly greater than the plan, and the remaining amount goes negative once the
            // budget is overspent.
            liste.Add(new KsButceDurum(b, bas, bit, b.TutarKurus, harcanan, b.TutarKurus - harcanan, pct, pct >= b.UyariYuzde, harcanan > b.TutarKurus, gecen));
        }

        return liste;
    }

    /// <summary>
    /// Bir sonraki aylık bütçe önerisi: son üç tam ayın harcama ortalaması.
    /// Son üç ayda hiçbir tutar yoksa öneri üretilmez.
    /// </summary>
    public long? ButceOnerisi(int? kategoriId, string pb = "TRY")
    {
        Gor();
        var bas = new DateOnly(Bugun.Year, Bugun.Month, 1);
        // i = 1..3 covers the three full months before the current one, each from its first to its
        // last day.
        var tutarlar = Enumerable.Range(1, 3).Select(i => Harcama(bas.AddMonths(-i), bas.AddMonths(-i + 1).AddDays(-1), pb, kategoriId, null)).ToList();
        // Months with no spending still count in the average: 0, 3000 and 6000 give 3000.
        return tutarlar.All(x => x == 0) ? null : (long)Math.Round(tutarlar.Average());
    }

    // ─── borç / alacak / taksitler ───

    /// <summary>Tutarı eşit payla taksitlere böler. <paramref name="adet"/>: 1–360; kalan kuruş son taksite yazılır.</summary>
    public static List<KsTaksit> TaksitPlani(long tutar, int adet, DateOnly ilk, KsPeriyot p = KsPeriyot.Aylik)
    {
        if (adet is < 1 or > 360) throw new IsKuraliHatasi("Taksit sayısı 1–360 olmalı.");
        // Integer division; for example, 10000 split into 3 gives 3333, 3333 and 3334, so the
        // instalments add up exactly to tutar.
        var pay = tutar / adet;
        var liste = new List<KsTaksit>();
        var vade = ilk;
        for (var i = 1; i <= adet; i++)
        {
            liste.Add(new KsTaksit { Sira = i, Vade = vade, TutarKurus = i == adet ? tutar - pay * (adet - 1) : pay });
            vade = Ileri(vade, p);
        }

        return liste;
    }

    public KsBorc BorcKaydet(KsBorc b, List<KsTaksit>? taksitler = null)
    {
        Yaz();
        b.Karsi = Temiz(b.Karsi, 120);
        if (b.Karsi.Length < 2) throw Hata("Kişi ya da kurumun adını yazın.");
        if (b.TutarKurus <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        b.ParaBirimi = ParaKodu(b.ParaBirimi);
        // A non-empty list must add up exactly to the amount. An empty list passes this check and
        // still replaces the plan below, which clears it; null leaves the existing instalments
        // alone.
        if (taksitler is { Count: > 0 } && taksitler.Sum(x => x.TutarKurus) != b.TutarKurus)
            throw Hata("Taksitlerin toplamı borç tutarına eşit olmalı.");
        return Db.Islem(() =>
        {
            var e = b.Id == 0 ? Db.KsBorclar.Add(new KsBorc()).Entity : Bul<KsBorc>(b.Id, "Borç / alacak");
            // Existing records cannot drop below what has already been paid (non-cancelled
            // payments), and their currency is locked once any payment exists.
            if (e.Id != 0)
            {
                var odenen = Db.KsBorcOdemeleri.Where(x => x.BorcId == e.Id && !x.Iptal).Sum(x => (long?)x.TutarKurus) ?? 0L;
                if (b.TutarKurus < odenen)
                    throw Hata("Tutar şimdiye kadar ödenenden (" + Para.Yaz(odenen) + ") az olamaz.");
                if (e.ParaBirimi != b.ParaBirimi && odenen > 0) throw Hata("Ödemesi olan kaydın para birimi değiştirilemez.");
            }

            e.Yon = b.Yon;
            e.Karsi = b.Karsi;
            e.TutarKurus = b.TutarKurus;
            e.ParaBirimi = b.ParaBirimi;
            e.Tarih = b.Tarih == default ? Bugun : b.Tarih;
            e.Vade = b.Vade;
            e.Not = Temiz(b.Not, 1000);
            e.Iptal = b.Iptal;
            // Saving first gives a new record its Id before instalments reference it through
            // BorcId.
            Db.SaveChanges();
            if (taksitler is not null)
            {
                // The whole plan is replaced: old rows are removed and copies of the given
                // instalments are added, without their Ids.
                Db.KsTaksitler.RemoveRange(Db.KsTaksitler.Where(x => x.BorcId == e.Id));
                foreach (var t in taksitler)
                    Db.KsTaksitler.Add(new KsTaksit { BorcId = e.Id, Sira = t.Sira, Vade = t.Vade, TutarKurus = t.TutarKurus });
                Db.SaveChanges();
            }

            return e;
        });
    }

    /// <summary>
    /// Bir borcun ödeme, kalan ve gecikme özeti.
    /// Planlı borçta <b>vadesi geçmiş</b> taksit tutarı <see cref="KsBorcDurum.GecikenKurus"/>'tadır.
    /// </summary>
    public KsBorcDurum BorcDurumu(int borcId, DateOnly? bugun = null)
    {
        Gor();
        var g = bugun ?? Bugun;
        var borc = Db.KsBorclar.AsNoTracking().FirstOrDefault(x => x.Id == borcId) ?? throw Hata("Kayıt bulunamadı.");
        var odenen = Db.KsBorcOdemeleri.AsNoTracking().Where(x => x.BorcId == borcId && !x.Iptal).Sum(x => (long?)x.TutarKurus) ?? 0L;
        var taksitler = Db.KsTaksitler.AsNoTracking().Where(x => x.BorcId == borcId).OrderBy(x => x.Sira).ToList();
        KsTaksit? sonraki = null;
        long geciken = 0, kum = 0;
        // Payments fill instalments in Sira order. With 3000, 3000 and 4000 and 4000 paid, the
        // first is covered, the second becomes sonraki with 2000 unpaid, and the third is fully
        // unpaid.
        foreach (var tk in taksitler)
        {
            kum += tk.TutarKurus;
            if (kum <= odenen) continue;
            sonraki ??= tk;
            // Only instalments due strictly before g count as late.
            if (tk.Vade < g) geciken += Math.Min(tk.TutarKurus, kum - odenen);
        }

        // Without a plan, the whole unpaid amount is late once the debt's own Vade has passed.
        if (taksitler.Count == 0 && borc.Vade is { } v && v < g && odenen < borc.TutarKurus)
            geciken = borc.TutarKurus - odenen;
        var kalan = borc.TutarKurus - odenen;
        // Checked in order: cancelled, closed (including overpaid), late, partly paid, open.
        var durum = borc.Iptal ? "İptal" : kalan <= 0 ? "Kapandı" : geciken > 0 ? "Gecikmiş" : odenen > 0 ? "Kısmen ödendi" : "Açık";
        return new KsBorcDurum(borc, odenen, kalan, sonraki, geciken, durum);
    }
}
