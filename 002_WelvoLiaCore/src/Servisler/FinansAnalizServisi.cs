/*
 * Builds the finance analyses on top of the company database: it stores recurring expenses,
 * forecasts cash over 7, 30 or 91 days, compares budgets with actual figures, produces
 * reconciliation letters and tracks customer risk limits. The cash forecast draws open documents,
 * cheques and notes, recurring expenses and, if permitted, payroll into daily or weekly buckets.
 * It then rolls a running balance from today's cash and bank total. Balances, open documents and
 * statements come from a MuhasebeServisi built over the same database and session. Every public
 * method except Risk checks a view or write permission on the session first, and the writing
 * methods finish with SaveChanges.
 */
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>İşletme verisinden analizler: düzenli giderler, nakit akışı tahmini, bütçe gerçekleşmesi,
/// risk limiti, mutabakat mektubu. Hepsi kayıtlardaki tarih ve tutardan hesaplanır; tahmin olduğu her zaman belirtilir.</summary>
public sealed class FinansAnalizServisi : ServisTemeli
{
    /// <summary>
    /// Passes the database context and the session to the base, which exposes them as Db and O.
    /// </summary>
    public FinansAnalizServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Each access creates a fresh MuhasebeServisi over the same Db and session, so calling M
    /// inside a loop builds one per iteration.
    /// </summary>
    private MuhasebeServisi M => new(Db, O);

    // ───────────────────────── Düzenli giderler (kira, aidat, abonelik…) ─────────────────────────

    public DuzenliGider DuzenliGiderKaydet(DuzenliGider g)
    {
        // The write permission is checked before any validation, so an unauthorised caller never
        // reaches the input checks.
        O.Yaz("muhasebe", "muhasebe.yaz");
        if (string.IsNullOrWhiteSpace(g.Ad)) throw Hata("Gider adını yazın (ör. Ofis kirası).");
        if (g.TutarKurus <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        // The end date is optional, and an end equal to the start is accepted.
        if (g.Bitis is { } b && b < g.Baslangic) throw Hata("Bitiş, başlangıçtan önce olamaz.");
        // The result of this lookup is discarded; it only resolves the referenced category, and
        // the next line does the same for the account.
        if (g.KategoriId is { } ki) Bul<Kategori>(ki, "Kategori");
        if (g.CariId is { } cid) Bul<Cari>(cid, "Cari");
        // Id 0 adds a new entity; otherwise the stored record is loaded. The caller's object is
        // never attached; its fields are copied onto the tracked entity, and that entity is
        // returned.
        var e = g.Id == 0 ? Db.DuzenliGiderler.Add(new DuzenliGider()).Entity : Bul<DuzenliGider>(g.Id, "Düzenli gider");
        // The name goes through Temiz with a limit of 120 and the description with 500.
        e.Ad = Temiz(g.Ad, 120)!; e.KategoriId = g.KategoriId; e.CariId = g.CariId; e.TutarKurus = g.TutarKurus;
        e.Periyot = g.Periyot; e.Baslangic = g.Baslangic; e.Bitis = g.Bitis; e.Aktif = g.Aktif; e.Aciklama = Temiz(g.Aciklama, 500);
        Db.SaveChanges();
        return e;
    }

    public List<DuzenliGider> DuzenliGiderler()
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // The list is read without tracking, includes inactive entries and is sorted by name.
        return Db.DuzenliGiderler.AsNoTracking().OrderBy(x => x.Ad).ToList();
    }

    /// <summary>Bir düzenli giderin verilen aralıkta KESİN oluşacağı gün(ler) — bitiş kuralını da dikkate alır.</summary>
    public static IEnumerable<DateOnly> Tarihler(DuzenliGider g, DateOnly bas, DateOnly bit)
    {
        // An inactive expense yields no dates at all.
        if (!g.Aktif) yield break;
        // Occurrences are counted from the expense's own start, not from bas, and at most 2000 are
        // generated (about 38 years of weekly dates).
        for (var i = 0; i < 2000; i++)
        {
            // Each occurrence is computed from Baslangic with a multiplied offset rather than from
            // the previous date. A 31 Jan monthly start therefore gives 28 Feb and then 31 Mar,
            // not 28 Mar. Any unlisted period counts as monthly.
            var t = g.Periyot switch
            {
                Periyot.Haftalik => g.Baslangic.AddDays(7 * i),
                Periyot.UcAylik => AyEkle(g.Baslangic, 3 * i),
                Periyot.Yillik => AyEkle(g.Baslangic, 12 * i),
                _ => AyEkle(g.Baslangic, i)
            };
            // Both the range end and Bitis are inclusive; the first date beyond either ends the
            // sequence.
            if (t > bit || (g.Bitis is { } b && t > b)) yield break;
            // Dates before bas are skipped, but the loop keeps going until it reaches the range.
            if (t >= bas) yield return t;
        }
    }

    /// <summary>
    /// Adds whole months and clamps the day to the target month's length.
    /// </summary>
    private static DateOnly AyEkle(DateOnly t, int ay)
    {
        // Starting from the 1st avoids an invalid intermediate date. For example, 31 Jan plus 1
        // becomes 1 Feb, and the next line sets the day to min(31, 28) = 28 in a non-leap year.
        var h = new DateOnly(t.Year, t.Month, 1).AddMonths(ay);
        return new DateOnly(h.Year, h.Month, Math.Min(t.Day, DateTime.DaysInMonth(h.Year, h.Month)));
    }

    // ─────────────────────────────── Nakit akışı tahmini ───────────────────────────────

    /// <summary>Geri uyum: normal senaryo, 13 hafta.</summary>
    public NakitTahmini NakitAkisi13Hafta() => NakitAkisi(new NakitSecenek(91, NakitSenaryo.Normal, false));

    /// <summary>
    /// Reports whether any active recurring expense has a name that, after KomutArama.Sadele,
    /// contains "maas", "ucret" or "personel gider". Names are loaded first and matched in memory.
    /// </summary>
    public bool UcretDuzenliGiderdeVar() => Db.DuzenliGiderler.AsNoTracking().Where(x => x.Aktif).Select(x => x.Ad).ToList()
        .Any(a => { var s = KomutArama.Sadele(a); return s.Contains("maas") || s.Contains("ucret") || s.Contains("personel gider"); });

    public NakitTahmini NakitAkisi(NakitSecenek s)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // The requested day count is snapped to one of three horizons: up to 7 gives 7, up to 31
        // gives 30, and anything else gives 91. A request of 14 therefore becomes 30.
        var gun = s.Gun <= 7 ? 7 : s.Gun <= 31 ? 30 : 91;
        var adim = gun <= 7 ? 1 : gun <= 31 ? 7 : 7;   // her sekme gerçekten farklı: 7 GÜN=günlük, 30/91=haftalık
        // Number of buckets, rounded up. 30 days at a 7-day step gives (30+6)/7 = 5 buckets with a
        // shortened last one, 91 days gives 13, and 7 days at a 1-day step gives 7.
        var hafta = (gun + adim - 1) / adim;
        // son is the inclusive last day of the horizon: today plus gun−1.
        var b = Bugun; var son = b.AddDays(gun - 1);
        // The opening balance sums HesapBakiye over active cash and bank accounts; ids are loaded
        // first and balances are computed one account at a time.
        var baslangic = Db.Hesaplar.AsNoTracking().Where(h => h.Aktif && (h.Tur == HesapTuru.Kasa || h.Tur == HesapTuru.Banka)).Select(h => h.Id).ToList()
            .Sum(h => M.HesapBakiye(h));

        // Each bucket holds its start, its end clipped to son, inflow and outflow totals, the firm
        // (non-estimated) part of each, and up to 40 description lines.
        var dl = Enumerable.Range(0, hafta).Select(i => (Bas: b.AddDays(adim * i), Bit: Min(b.AddDays(adim * i + adim - 1), son), Giris: 0L, Cikis: 0L, Kesin: 0L, KesinC: 0L, Ac: new List<string>())).ToArray();
        // Dates on or before today fall into the first bucket; later dates fall in by day distance
        // over the step, clamped to the last bucket. With a 7-day step, today+10 goes to bucket 1.
        long Idx(DateOnly t) => t <= b ? 0 : Math.Min(hafta - 1, (t.DayNumber - b.DayNumber) / adim);
        void Ekle(DateOnly t, long tutar, bool giris, string ad, bool kesin)
        {
            // Amounts after son and non-positive amounts are dropped, so a zero payroll sum or a
            // date shifted past the horizon adds nothing.
            if (t > son || tutar <= 0) return;
            var i = Idx(t);
            if (giris) { dl[i].Giris += tutar; if (kesin) dl[i].Kesin += tutar; }
            else { dl[i].Cikis += tutar; if (kesin) dl[i].KesinC += tutar; }
            // After 40 lines a bucket stops collecting descriptions, but its totals still grow.
            // Estimated entries are marked "(tahmini)".
            if (dl[i].Ac.Count < 40) dl[i].Ac.Add($"{(giris ? "+" : "−")} {Para.Yaz(tutar)} {ad}{(kesin ? "" : " (tahmini)")}");
        }
        // Collects overdue receivables from documents and received cheques or notes; they stay out
        // of the buckets and are reported separately.
        var vadeGecen = 0L;
        var cariAd = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var kotu = s.Senaryo == NakitSenaryo.Kotumser;
        foreach (var o in M.AcikBelgeler())
        {
            // A document without a due date is treated as due on its own date.
            var vade = o.Belge.Vade ?? o.Belge.Tarih;
            var ad = ((o.Belge.No + " " + (o.Belge.CariId is { } ci ? cariAd.GetValueOrDefault(ci) : "")).Trim());
            // Payables are always firm and follow the same path in every scenario; an overdue
            // payable is placed on today.
            if (o.Alacak)
            {
                if (vade < b) { vadeGecen += o.Kalan; continue; }          // kural: VADESİ GEÇMİŞ ALACAK TAHMİNE KATILMAZ
                if (!kotu) Ekle(vade, o.Kalan, true, ad, true);
                else Ekle(vade.AddDays(15), o.Kalan * 80 / 100, true, ad + " (%80, 15 gün gecikmeli)", false);
            }
            else Ekle(vade < b ? b : vade, o.Kalan, false, ad + (vade < b ? " (vadesi geçmiş)" : ""), true);
        }
        // Only cheques and notes in the portfolio, sent for collection or given out are still
        // expected to move cash.
        foreach (var c in Db.CekSenetler.AsNoTracking().Where(x => x.Durum == CekSenetDurumu.Portfoyde || x.Durum == CekSenetDurumu.TahsileVerildi || x.Durum == CekSenetDurumu.Verildi).ToList())
        {
            // Received items count as inflows and issued ones as outflows.
            var alinan = CekSenetServisi.Alinan(c.Tur);
            // Overdue received items join vadeGecen like overdue receivable documents; overdue
            // issued items move to today in the line below.
            if (alinan && c.Vade < b) { vadeGecen += c.TutarKurus; continue; }
            var ad = $"{c.No} {CekSenetServisi.TurAd(c.Tur).ToLower(new System.Globalization.CultureInfo("tr-TR"))} {c.SeriNo}";
            if (alinan && kotu) Ekle(c.Vade.AddDays(15), c.TutarKurus * 80 / 100, true, ad + " (%80, 15 gün gecikmeli)", false);
            else Ekle(c.Vade < b ? b : c.Vade, c.TutarKurus, alinan, ad, true);
        }
        // Optimistic case: half the overdue total, halved with integer division, arrives on day
        // 13, the last day of a 14-day window, or on son if the horizon is shorter.
        if (s.Senaryo == NakitSenaryo.Iyimser && vadeGecen > 0) Ekle(Min(b.AddDays(13), son), vadeGecen / 2, true, "vadesi geçmiş alacakların yarısı (iyimser varsayım)", false);
        // Recurring expenses enter as estimated outflows on each of their dates between today and
        // son.
        foreach (var g in Db.DuzenliGiderler.AsNoTracking().Where(x => x.Aktif).ToList())
            foreach (var t in Tarihler(g, b, son)) Ekle(t, g.TutarKurus, false, g.Ad + " (düzenli)", false);

        // ÜCRETLER: son 3 ayın ödenmemiş kalanı BUGÜN, bu ayın kesinleşmişi ve kesinleşmemişi ayrı ayrı bu ayın sonunda,
        // sonraki aylar geçen ayın hak edişi kadar.
        var ucretler = false;
        // Payroll is included only when requested, the personel module is on and the session holds
        // both payroll permissions.
        if (s.Ucretler && O.ModulAcik("personel") && O.Var("personel.finans.gor") && O.Var("personel.ucret"))
        {
            ucretler = true;
            var pf = new PersonelFinansServisi(Db, O);
            var ilkAyBasi = new DateOnly(b.Year, b.Month, 1);
            // For each of the previous three months, the unpaid remainder is booked today as a
            // firm outflow; negative remainders count as zero.
            for (var i = 3; i >= 1; i--) { var ay = ilkAyBasi.AddMonths(-i); var borc = pf.DonemUcretleri(ay.Year, ay.Month).Sum(x => Math.Max(0, x.Kalan)); Ekle(b, borc, false, $"{ay.Month:00}.{ay.Year} ödenmemiş ücretler", true); }
            var bu = pf.DonemUcretleri(b.Year, b.Month);
            // Despite its name, this is the last day of the current month; on a 7-day horizon it
            // can fall after son and be dropped.
            var ayIlk = new DateOnly(b.Year, b.Month, DateTime.DaysInMonth(b.Year, b.Month));
            Ekle(ayIlk, bu.Where(x => x.KesinVar).Sum(x => Math.Max(0, x.Kalan)), false, "bu ayın kesinleşmiş ücretleri (ay sonu)", true);
            Ekle(ayIlk, bu.Where(x => !x.KesinVar).Sum(x => Math.Max(0, x.Kalan)), false, "bu ayın hesaplanan ücretleri (ay sonu, kesinleşmedi)", false);
            var gecenAy = ilkAyBasi.AddMonths(-1);
            // Last month's earned total is the estimate repeated for every later month-end.
            var gecenHE = pf.DonemUcretleri(gecenAy.Year, gecenAy.Month).Sum(x => x.HakEdilen);
            // Walks month starts from next month while they are within son; a month-end past son
            // is then discarded by Ekle.
            for (var t = ilkAyBasi.AddMonths(1); t <= son; t = t.AddMonths(1))
                Ekle(new DateOnly(t.Year, t.Month, DateTime.DaysInMonth(t.Year, t.Month)), gecenHE, false, $"{t.Month:00}.{t.Year} ücretleri (geçen ayın hak edişi kadar)", false);
        }

        var haftalar = new List<NakitHafta>(); long bakiye = baslangic;
        // The running balance after each bucket becomes that period's closing balance; periods are
        // numbered from 1.
        for (var i = 0; i < hafta; i++) { bakiye += dl[i].Giris - dl[i].Cikis; haftalar.Add(new NakitHafta(i + 1, dl[i].Bas, dl[i].Bit, dl[i].Giris, dl[i].Cikis, bakiye, dl[i].Ac, dl[i].Kesin, dl[i].KesinC)); }
        // The assumption texts change with the scenario and with whether payroll was included or
        // refused for lack of permission.
        var varsayim = new List<string> { "TAHMİNDİR: kayıtlardaki vadelerle hesaplanır; gerçekleşen nakit ya da muhasebe kârı değildir.",
            "Başlangıç (gerçekleşmiş) = aktif kasa ve banka hesaplarının bugünkü bakiyesi (kredi kartı / sanal POS / çek portföyü dahil değil).",
            s.Senaryo == NakitSenaryo.Iyimser ? "İYİMSER: alacaklar vadesinde tam tahsil edilir; ayrıca vadesi geçmiş alacakların yarısı önümüzdeki 14 gün içinde tahsil edilir."
            : s.Senaryo == NakitSenaryo.Kotumser ? "KÖTÜMSER: vadesi gelen alacakların ve alınan çek/senetlerin %80'i vadesinden 15 gün sonra tahsil edilir, %20'si edilmez; borçlar vadesinde ödenir."
            : "NORMAL: açık alacaklar ve alınan çek/senetler vadesinde TAM tahsil edilir; vadesi GEÇMİŞ alacaklar tahmine KATILMAZ (ayrıca gösterilir).",
            "Açık borçlar ve verilen çek/senetler vadesinde ödenir; vadesi geçmiş borçlar ilk döneme yazılır.",
            "Düzenli giderler tanımlı periyotla tekrarlanır. Yeni satış/alış, vergi ve kredi taksitleri (düzenli gider olarak girilmediyse) dahil değildir.",
            ucretler ? "Ücretler: son 3 ayın ödenmemişi bugün; bu ayınki ay sonunda; sonraki aylar geçen ayın hak edişi kadar (tahmini). Maaş ayrıca düzenli gider olarak girildiyse iki kez sayılır." : "Personel ücretleri dahil değildir" + (s.Ucretler ? " (görme yetkiniz yok)." : ".") };
        return new NakitTahmini(baslangic, haftalar, varsayim, vadeGecen, gun, s.Senaryo, ucretler);
    }

    /// <summary>
    /// Returns the earlier of two dates.
    /// </summary>
    private static DateOnly Min(DateOnly a, DateOnly c) => a < c ? a : c;

    /// <summary>
    /// Turns a forecast into a report table. The title follows the horizon and scenario, and any
    /// period whose closing balance is negative is shaded.
    /// </summary>
    public RaporTablo NakitRaporu(NakitTahmini n) => new()
    {
        Baslik = (n.Gun == 7 ? "7 günlük" : n.Gun == 30 ? "30 günlük" : "13 haftalık") + " nakit akışı tahmini" + (n.Senaryo == NakitSenaryo.Normal ? "" : n.Senaryo == NakitSenaryo.Iyimser ? " (iyimser)" : " (kötümser)"),
        AltBaslik = $"Başlangıç nakit {Para.Yaz(n.Baslangic)} · vadesi geçmiş (tahmine katılmayan) alacak {Para.Yaz(n.VadesiGecenAlacak)}",
        Not = string.Join(" ", n.Varsayimlar),
        Sutunlar = [new("Hafta", SutunTuru.Metin), new("Başlangıç", SutunTuru.Tarih), new("Bitiş", SutunTuru.Tarih),
            new("Giriş", SutunTuru.Para, 1, true), new("Çıkış", SutunTuru.Para, 1, true), new("Dönem sonu bakiye", SutunTuru.Para, 1.2, false)],
        Satirlar = n.Haftalar.Select(h => (object[])[h.No.ToString(), h.Bas, h.Bit, h.Giris, h.Cikis, h.Bakiye]).ToList(),
        Renkler = n.Haftalar.Select(h => (string?[])[null, null, null, null, null, h.Bakiye < 0 ? "#F8D7D5" : null]).ToList()
    };

    // ───────────────────────────────────── Bütçe gerçekleşmesi ─────────────────────────────────────

    public void ButceYaz(int yil, int ay, int kategoriId, long tutar)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        // Year must be 2000–2100 and month 1–12.
        if (yil is < 2000 or > 2100 || ay is < 1 or > 12) throw Hata("Yıl / ay geçersiz.");
        if (tutar < 0) throw Hata("Bütçe eksi olamaz.");
        Bul<Kategori>(kategoriId, "Kategori");
        var b = Db.ButceKalemleri.FirstOrDefault(x => x.Yil == yil && x.Ay == ay && x.KategoriId == kategoriId);
        // A zero amount with no existing row stores nothing; an existing row is overwritten, even
        // with zero, and kept.
        if (b is null) { if (tutar != 0) Db.ButceKalemleri.Add(new ButceKalemi { Yil = yil, Ay = ay, KategoriId = kategoriId, TutarKurus = tutar }); }
        else b.TutarKurus = tutar;
        Db.SaveChanges();
    }

    /// <summary>Ay ya da yıl için kategori bazında bütçe / gerçekleşen (kesin belgelerin KDV hariç tutarı) / fark.</summary>
    public RaporTablo ButceGerceklesme(int yil, int? ay = null)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var cats = Db.Kategoriler.AsNoTracking().ToList();
        // With no month given, all twelve months of the year are read and later summed per
        // category.
        var butce = Db.ButceKalemleri.AsNoTracking().Where(x => x.Yil == yil && (ay == null || x.Ay == ay)).ToList();
        // A null month makes the period the whole calendar year.
        var bas = new DateOnly(yil, ay ?? 1, 1);
        var bit = ay is { } a ? new DateOnly(yil, a, DateTime.DaysInMonth(yil, a)) : new DateOnly(yil, 12, 31);
        // Actual means the net (VAT-excluded) amount of final documents with a category in the
        // period. Grouping happens in memory after the rows are loaded.
        var gercek = Db.Belgeler.AsNoTracking().Where(b => b.Durum == BelgeDurumu.Kesin && b.KategoriId != null && b.Tarih >= bas && b.Tarih <= bit)
            .Select(b => new { b.KategoriId, b.MatrahKurus }).ToList()
            .GroupBy(x => x.KategoriId!.Value).ToDictionary(g => g.Key, g => g.Sum(x => x.MatrahKurus));
        var r = new RaporTablo
        {
            Baslik = "Bütçe ve gerçekleşme",
            AltBaslik = ay is { } a2 ? $"{Tarih.AyAdi(a2)} {yil}" : $"{yil}",
            Not = "Gerçekleşen: kesinleşmiş belgelerin KDV hariç tutarı (kategori seçilmiş belgeler).",
            Sutunlar =
            [
                new("Tür", SutunTuru.Metin), new("Kategori", SutunTuru.Metin, 1.6),
                new("Bütçe", SutunTuru.Para, 1, true), new("Gerçekleşen", SutunTuru.Para, 1, true), new("Fark", SutunTuru.Para, 1, true),
                new("Gerçekleşme", SutunTuru.Yuzde)
            ]
        };
        var renk = new List<string?[]>();
        // Only categories with a budget or an actual figure get a row, ordered by category type
        // and then Sira.
        foreach (var k in cats.Where(k => butce.Any(x => x.KategoriId == k.Id) || gercek.ContainsKey(k.Id)).OrderBy(k => k.Tur).ThenBy(k => k.Sira))
        {
            var plan = butce.Where(x => x.KategoriId == k.Id).Sum(x => x.TutarKurus);
            var fiili = gercek.GetValueOrDefault(k.Id);
            // Percentage to one decimal, or null when nothing is budgeted. For example, an actual
            // of 1500 against a plan of 1200 gives 125.0.
            var oran = plan > 0 ? Math.Round((decimal)fiili * 100 / plan, 1) : (decimal?)null;
            r.Satirlar.Add([k.Tur == KategoriTuru.Gider ? "Gider" : "Gelir", k.Ad, plan, fiili, fiili - plan, oran]);
            // Only expense categories that overran a positive budget are shaded.
            renk.Add([null, null, null, null, null, k.Tur == KategoriTuru.Gider && plan > 0 && fiili > plan ? "#F8D7D5" : null]);
        }
        r.Renkler = renk; return r;
    }

    // ──────────────────────────────────────── Mutabakat mektubu ────────────────────────────────────────

    public CiktiModeli MutabakatMektubu(int cariId, DateOnly tarih)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var c = Bul<Cari>(cariId, "Cari");
        // The balance is taken from the last row of the account statement up to tarih.
        var son = M.CariEkstre(cariId, null, tarih).Last().Bakiye;
        // Open documents of this account in both directions, dated on or before tarih, are listed.
        var acik = M.AcikBelgeler().Where(x => x.Belge.CariId == cariId && x.Belge.Tarih <= tarih).ToList();
        var r = new RaporTablo { Baslik = "Açık belgeler", ToplamSatiri = true,
            Sutunlar = [new("Belge", SutunTuru.Metin), new("Belge no", SutunTuru.Metin), new("Tarih", SutunTuru.Tarih), new("Vade", SutunTuru.Tarih), new("Kalan", SutunTuru.Para, 1, true)] };
        foreach (var o in acik) r.Satirlar.Add([o.Belge.No, o.Belge.BelgeNo, o.Belge.Tarih, o.Belge.Vade, o.Kalan]);
        var m = new CiktiModeli
        {
            Tur = "mutabakat", Baslik = "Cari Hesap Mutabakat Mektubu",
            AltBaslik = $"{Tarih.Yaz(tarih)} itibarıyla",
            Firma = new CiktiServisi(Db, O).Kimlik(),
            ResmiNot = "Bu mektup yönetim kayıtlarından hazırlanmıştır; resmî BA/BS formu yerine geçmez."
        };
        m.Alanlar(("Sayın", c.Ad), ("Vergi no", c.VergiNo), ("Cari kodu", c.Kod));
        // A positive balance means the account owes us and a negative one means we owe it; the
        // amount is printed without its sign.
        m.Paragraf($"Kayıtlarımıza göre {Tarih.Yaz(tarih)} tarihi itibarıyla hesabınız {Para.Yaz(Math.Abs(son))} " +
            (son > 0 ? "BORÇ (tarafımıza borçlusunuz)" : son < 0 ? "ALACAK (tarafınıza borçluyuz)" : "SIFIR") + " bakiye vermektedir.");
        m.Paragraf("Mutabık olup olmadığınızı, mutabık değilseniz kendi kayıtlarınızdaki bakiyeyi ve hesap ekstrenizi en kısa sürede bildirmenizi rica ederiz.");
        // The open-documents section appears only when there is at least one such document.
        if (acik.Count > 0) m.Bolum("Açık belgeler").Tablo(r);
        m.Paragraf("☐ Mutabıkız        ☐ Mutabık değiliz — bizim kayıtlarımızdaki bakiye: ........................................");
        m.Imzalar("Gönderen (kaşe / imza)", "Cari (kaşe / imza)");
        // Each letter produced is logged with status Gonderildi and the balance stated in it, so
        // producing it twice creates two records.
        Db.Mutabakatlar.Add(new MutabakatKaydi { CariId = cariId, Tarih = tarih, BakiyeKurus = son, Durum = MutabakatDurumu.Gonderildi, Kullanici = O.Kullanici.AdSoyad, Zaman = Simdi });
        Db.SaveChanges();
        return m;
    }

    public void MutabakatSonuc(int kayitId, bool mutabik, long? karsiBakiye = null, string? not = null)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        var k = Bul<MutabakatKaydi>(kayitId, "Mutabakat kaydı");
        // A dispute must state the balance the other party reported; an agreement needs none.
        if (!mutabik && karsiBakiye is null) throw Hata("İtirazda karşı tarafın bildirdiği bakiyeyi yazın.");
        k.Durum = mutabik ? MutabakatDurumu.Mutabik : MutabakatDurumu.Itiraz;
        // On agreement, the counter balance is set equal to our own.
        k.KarsiBakiyeKurus = mutabik ? k.BakiyeKurus : karsiBakiye;
        k.Not = Temiz(not, 500);
        // The audit text for a dispute includes the difference, ours minus theirs: 1000 against
        // 800 gives 200.
        Db.Kaydet("mutabakat", nameof(MutabakatKaydi), k.Id.ToString(), mutabik ? "Mutabık" : $"İtiraz: bizde {Para.Yaz(k.BakiyeKurus)}, karşı tarafta {Para.Yaz(karsiBakiye!.Value)} (fark {Para.Yaz(k.BakiyeKurus - karsiBakiye.Value)})");
        Db.SaveChanges();
    }

    public List<MutabakatKaydi> Mutabakatlar(int? cariId = null)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // A null account returns records for all accounts, newest first by Id, up to 500.
        return Db.Mutabakatlar.AsNoTracking().Where(x => cariId == null || x.CariId == cariId).OrderByDescending(x => x.Id).Take(500).ToList();
    }

    // ───────────────────────────────────── Cari risk limiti ─────────────────────────────────────

    public void RiskLimitiYaz(int cariId, long limit)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        Bul<Cari>(cariId, "Cari");
        if (limit < 0) throw Hata("Limit eksi olamaz.");
        var e = Db.CariRiskLimitleri.FirstOrDefault(x => x.CariId == cariId);
        // A limit of zero means no limit: no row is created, and an existing row is removed.
        if (e is null) { if (limit > 0) Db.CariRiskLimitleri.Add(new CariRiskLimiti { CariId = cariId, LimitKurus = limit }); }
        else if (limit == 0) Db.CariRiskLimitleri.Remove(e);
        else e.LimitKurus = limit;
        Db.SaveChanges();
    }

    public RiskDurumu Risk(int cariId, long eklenecek = 0)
    {
        var c = Bul<Cari>(cariId, "Cari");
        // An account without a limit row reports a limit of 0.
        var limit = Db.CariRiskLimitleri.AsNoTracking().FirstOrDefault(x => x.CariId == cariId)?.LimitKurus ?? 0;
        var acik = M.AcikBelgeler().Where(x => x.Alacak && x.Belge.CariId == cariId).Sum(x => x.Kalan);   // cariden gelen açık belgeler
        // Only cheques and notes still held or sent for collection count toward the exposure.
        var cekler = Db.CekSenetler.AsNoTracking().Where(x => x.CariId == cariId && (x.Durum == CekSenetDurumu.Portfoyde || x.Durum == CekSenetDurumu.TahsileVerildi)).Sum(x => x.TutarKurus);
        // The total adds a prospective amount, such as a new sale, to open receivables and held
        // cheques.
        return new RiskDurumu(cariId, c.Ad, limit, acik, cekler, acik + cekler + eklenecek);
    }

    public List<RiskDurumu> RiskListesi()
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // Only accounts that have a limit row are listed, sorted by Asti and then by total
        // exposure, both descending.
        return Db.CariRiskLimitleri.AsNoTracking().Select(x => x.CariId).ToList().Select(id => Risk(id)).OrderByDescending(x => x.Asti).ThenByDescending(x => x.Toplam).ToList();
    }
}
