/*
 * Computes per-month staff wage figures from the monthly timesheet and the finance movement
 * ledger, and records wage payments against a chosen period. `Aylar` picks which months to show,
 * and `DonemUcretleri` builds one row per person for a month. `UcretDurumu` and `Hesaplar` add
 * those rows into open balances for one card or for every person. `UcretOde` reuses the same row,
 * first booking an accrual (hak ediş) when the period has none. That accrual decides how much may
 * be paid for the period.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Personel finans servisi: bordro (hak ediş) - maaş ödemesi - bakiye - ödeme takvimi,
/// aylık personel gideri, ödenmemiş bordro uyarısı ve personel kartı özeti.</summary>
public sealed partial class PersonelFinansServisi : ServisTemeli
{
    /// <summary>Personele ait ücretsiz izin gün sayısı (hafta tatili sayılmaz).</summary>
    int UcretsizIzinGun(int personelId, DateOnly gb, DateOnly gs)
    {
        // Any setting value other than "Cumartesi" or "Pazartesi", including a missing setting,
        // falls back to Sunday.
        var tatil = Db.AyarAl("hafta_tatili", "Pazar") switch
        {
            "Cumartesi" => DayOfWeek.Saturday, "Pazartesi" => DayOfWeek.Monday, _ => DayOfWeek.Sunday
        };
        // Only the date overlap is filtered in the database; the "Ücretsiz" type match runs in
        // memory after ToList. Each leave day is counted if it lies inside gb..gs and is not the
        // weekly holiday. For example, a Monday–Sunday leave fully inside the range with Sunday as
        // the holiday adds 6.
        return Db.Izinler.AsNoTracking().Where(x => x.PersonelId == personelId && x.Baslangic <= gs && x.Bitis >= gb)
            .ToList().Where(x => x.Tur.Contains("Ücretsiz", StringComparison.OrdinalIgnoreCase))
            .Sum(x => Enumerable.Range(0, x.Bitis.DayNumber - x.Baslangic.DayNumber + 1)
                .Select(i => x.Baslangic.AddDays(i)).Count(z => (z >= gb && z <= gs) && z.DayOfWeek != tatil));
    }

    /// <summary>
    /// Both salary payments and salary advances reduce what is still owed for a period.
    /// </summary>
    static bool UcretOdemesi(PfTur t) => t == PfTur.MaasOdemesi || t == PfTur.MaasAvansi;

    /// <summary>Puantajdaki her dönemin ücreti. Bordro atlandıysa puantaj dönem sonundaki
    /// ücretle canlı okunur; hak ediş varsa kayıtlı tutarı gösterir.</summary>
    public List<DonemUcret> DonemUcretleri(int yil, int ay, int? personelId = null)
    {
        O.Gor("personel", "personel.finans.gor"); O.Gor("personel", "personel.ucret");
        // Both the month and the year range are checked before any date is built from them.
        if (ay is < 1 or > 12 || yil is < 2000 or > 2100)
            throw Hata("Geçerli bir dönem seçin.");
        var ps = new PersonelServisi(Db, O);
        PuantajTablo tablo;
        tablo = ps.AylikTablo(yil, ay);
        // All accrual and payment movements of the month are loaded in one query and then split
        // per person in memory.
        var hr = Db.PersonelFinansHareketleri.AsNoTracking()
            .Where(x => !x.Iptal && x.DonemYil == yil && x.DonemAy == ay
                && (x.Tur == PfTur.HakEdis || x.Tur == PfTur.MaasOdemesi || x.Tur == PfTur.MaasAvansi))
            .Select(x => new { x.PersonelId, x.Tur, x.TutarKurus }).ToList();

        return tablo.Satirlar.Where(s => personelId == null || s.Personel.Id == personelId).Select(s =>
        {
            // The wage is read at the last day of the month (e.g. 29 February in 2024), and a
            // missing wage becomes 0.
            var ucret = ps.UcretTarihte(s.Personel, new DateOnly(yil, ay, DateTime.DaysInMonth(yil, ay))) ?? 0;
            var (dilimi, dokum) = HesaplaDilimli(s.Personel, s, yil, ay, ps);
            var its = hr.Where(x => x.PersonelId == s.Personel.Id).ToList();
            var h = its.Where(x => x.Tur == PfTur.HakEdis).ToList();
            var tur = PersonelServisi.UcretTuruTarihte(s.Personel, new DateOnly(yil, ay, DateTime.DaysInMonth(yil, ay)));
            // Daily-wage staff get the timesheet day coefficient as their day count, and others
            // get the worked-day count. The final flag is true only when a wage above zero exists.
            return new DonemUcret(s.Personel.Id, s.Personel.AdSoyad, tur, yil, ay, ucret,
                tur == Veri.UcretTuru.Gunluk ? s.GunKatsayi : s.CalisilanGun, s.CalisilanDk,
                dilimi, h.Sum(x => x.TutarKurus), h.Count > 0,
                its.Where(x => UcretOdemesi(x.Tur)).Sum(x => x.TutarKurus), dokum, ucret > 0);
        }).ToList();
    }

    /// <summary>Personel kartındaki ücret bölümü: dönem dönem dağılım + alacak özeti.</summary>
    public UcretKarti UcretDurumu(int personelId, int adet = 12)
    {
        GorDenetle(personelId);
        var ozet = Ozet(personelId);
        // Without visibility or any one of the three permissions, the card carries no periods and
        // zero totals, and the balance is the summary balance alone.
        if (!ozet.UcretGorunur || !O.Var("personel.finans.gor") || !O.Var("personel.ucret") || !O.Var("puantaj.gor"))
            return new UcretKarti(personelId, [], ozet, 0, 0, ozet.KalanUcret);

        var p = Bul<Personel>(personelId, "Personel");
        var donemler = new List<DonemUcret>();
        foreach (var (y, a) in Aylar(p, adet))
        {
            // Each call builds the whole month's timesheet and keeps only this person's row.
            var s = DonemUcretleri(y, a, p.Id).FirstOrDefault();
            if (s is not null) donemler.Add(s);
        }
        // Payments without a period (DonemYil null) are summed separately as advances.
        var avans = Db.PersonelFinansHareketleri.AsNoTracking()
            .Where(x => x.PersonelId == p.Id && !x.Iptal && x.DonemYil == null
                && (x.Tur == PfTur.MaasOdemesi || x.Tur == PfTur.MaasAvansi))
            .Sum(x => x.TutarKurus);
        // A finalized period adds only its Fark, while an unfinalized one adds the whole computed
        // wage. This keeps an amount already in the summary balance from being counted twice.
        var hakEdilen = donemler.Sum(x => x.KesinVar ? x.Fark : x.Hesaplanan);
        return new UcretKarti(p.Id, donemler, ozet, avans, hakEdilen, ozet.KalanUcret + hakEdilen);
    }

    /// <summary>Personel hesapları listesi: her personelin özeti ve UcretDurumu'ndaki gibi puantajdan
    /// hesaplanıp kesinleşmemiş ücret. <paramref name="yalnizAcik"/> ise bakiyesi ya da bekleyen masrafı olmayanlar çıkar.</summary>
    public List<PfHesapSatir> Hesaplar(bool yalnizAcik)
    {
        O.Gor("personel", "personel.finans.gor");
        var ucret = O.Var("personel.ucret") && O.Var("puantaj.gor");
        var personeller = Db.Personeller.AsNoTracking().OrderBy(x => x.AdSoyad).ToList();
        // Her ayın puantajı bir kez hesaplanır; kişinin ayları kartındakiyle aynı (son 12 ay).
        var aylar = ucret ? personeller.ToDictionary(p => p.Id, p => Aylar(p, 12)) : new();
        // Months shared by several people are computed once, with all staff included, and indexed
        // by person id.
        var donem = aylar.Values.SelectMany(x => x).Distinct()
            .ToDictionary(x => x, x => DonemUcretleri(x.Yil, x.Ay).ToDictionary(d => d.PersonelId));
        var sonuc = new List<PfHesapSatir>();
        foreach (var p in personeller)
        {
            var oz = OzetHesapla(p.Id, UcretGorur(p.Id));
            var hesaplanan = aylar.GetValueOrDefault(p.Id)?.Sum(a => donem[a].GetValueOrDefault(p.Id) is { } d
                ? (d.KesinVar ? d.Fark : d.Hesaplanan) : 0) ?? 0;
            // With yalnizAcik, a person is dropped only when the balance, computed wage, open
            // advance, expense receivable and pending expense count are all zero.
            if (yalnizAcik && oz.KalanUcret == 0 && hesaplanan == 0 && oz.AcikAvans == 0 && oz.MasrafAlacagi == 0
                && oz.BekleyenMasrafSayisi == 0) continue;
            sonuc.Add(new PfHesapSatir(p, oz, hesaplanan, oz.KalanUcret + hesaplanan));
        }
        return sonuc;
    }

    /// <summary>Personelin çalışma dönemleri: yeniden eskiye ay listesi.</summary>
    List<(int Yil, int Ay)> Aylar(Personel p, int adet)
    {
        var bugun = Bugun;
        var bu = new DateOnly(bugun.Year, bugun.Month, 1);
        // The first timesheet day and the first period-bound payment are compared, and the earlier
        // one is used as the start.
        var enEski = Db.PuantajGunleri.AsNoTracking().Where(x => x.PersonelId == p.Id)
            .OrderBy(x => x.Tarih).Select(x => (DateOnly?)x.Tarih).FirstOrDefault();
        var ilkOdeme = Db.PersonelFinansHareketleri.AsNoTracking()
            .Where(x => x.PersonelId == p.Id && !x.Iptal && x.DonemYil != null
                && (x.Tur == PfTur.MaasOdemesi || x.Tur == PfTur.MaasAvansi))
            .OrderBy(x => x.DonemYil).ThenBy(x => x.DonemAy)
            .Select(x => new { x.DonemYil, x.DonemAy }).FirstOrDefault();
        if (ilkOdeme?.DonemYil is int py && ilkOdeme.DonemAy is int pa)
        {
            var o = new DateOnly(py, pa, 1);
            if (enEski is null || o < enEski) enEski = o;
        }
        // With neither, the list starts at the current month.
        DateOnly ilk = enEski is { } e ? new DateOnly(e.Year, e.Month, 1) : bu;
        if (p.GirisTarihi is { } g) { var gb = new DateOnly(g.Year, g.Month, 1); if (gb > ilk) ilk = gb; }
        // For example, with today 2024-05-15 and adet 12, the limit is 2023-06-01. With adet 0 the
        // limit is next month, so the list is empty.
        var sinir = bu.AddMonths(-(adet - 1));          // en çok son adet ay
        if (ilk < sinir) ilk = sinir;
        // An exit date ends the list at the exit month, and a future exit is capped at the current
        // month. If the start falls after the end, the list is empty.
        var son = p.CikisTarihi is { } ck ? new DateOnly(ck.Year, ck.Month, 1) : bu;
        if (son > bu) son = bu;
        var liste = new List<(int, int)>();
        for (var d = son; d >= ilk; d = d.AddMonths(-1)) liste.Add((d.Year, d.Month));
        return liste;
    }

    /// <summary>
    /// Invariant culture keeps the date text in the approval payload independent of the machine's
    /// locale.
    /// </summary>
    static string TS(DateOnly t) => t.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Maaş ödemesi — "önce hak ediş" kısayolu. Seçilen dönemin bordrosu hak
    /// edilmemişse önce bordro oluşturulur, ardından ödeme işlenir.
    /// Hak edişten önce verilen para bordroya değil "Maaş avansı"na düşer.</summary>
    public PersonelFinansHareket UcretOde(int personelId, int yil, int ay, long tutar,
        DateOnly tarih, int? hesapId, string yontem = "", string odeyen = "",
        string aciklama = "", bool giderBelgesi = true, bool tekrarOnay = false)
    {
        YazDenetle();
        // The threshold check gets every argument as text, so the approval record holds the full
        // payment request.
        KritikOnayServisi.EsikDenetle(Db, O, "ucret", tutar, "ucret.esik",
            $"Ücret ödemesi {Para.Yaz(tutar)} · personel #{personelId} · {ay:00}.{yil}",
            new()
            {
                ["pid"] = personelId.ToString(), ["yil"] = yil.ToString(), ["ay"] = ay.ToString(),
                ["tutar"] = tutar.ToString(), ["tarih"] = TS(tarih), ["hesap"] = $"{hesapId}",
                ["yontem"] = yontem, ["odeyen"] = odeyen, ["aciklama"] = aciklama,
                ["gider"] = giderBelgesi ? "1" : "0", ["tekrar"] = tekrarOnay ? "1" : "0"
            });
        var p = Bul<Personel>(personelId, "Personel");
        if (tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        // Aynı ay-donemli maaş ödemesinin aynı tutarla kısa aralıkla kaydı, mükerrerlik taşıyabilir.
        // Kullanıcı onaylarsa denetim atlanır; aksi hâlde uyarı hatası fırlatılır.
        if (!tekrarOnay)
        {
            // A duplicate is a non-cancelled salary payment for the same person, period and kuruş
            // amount created within the last 10 minutes. Advances are not checked.
            var sinir = Simdi.AddMinutes(-10);
            var mukerrer = Db.PersonelFinansHareketleri.AsNoTracking()
                .Where(x => x.PersonelId == p.Id && !x.Iptal
                    && x.Tur == PfTur.MaasOdemesi && x.TutarKurus == tutar
                    && x.DonemYil == yil && x.DonemAy == ay
                    && x.OlusturmaZamani >= sinir)
                .FirstOrDefault();
            if (mukerrer is not null)
                throw new TekrarOdemeHatasi(
                    $"{mukerrer.No}: aynı tutarda ({Para.Yaz(tutar)}) {Tarih.AyAdi(ay)} {yil} ücret ödemesi {mukerrer.OlusturmaZamani:HH:mm}'de kaydedildi. Gerçekten ikinci bir ödemeyse onaylayın.");
        }
        // A person whose timesheet has no row for the month cannot be paid for it.
        var d = DonemUcretleri(yil, ay, p.Id).FirstOrDefault()
            ?? throw Hata($"{Tarih.AyAdi(ay)} {yil} döneminde personelin çalışma dönemi yok.");
        if (giderBelgesi && MuhasebeBagli) MuhasebeYazDenetle();

        return Db.Islem(() =>
        {
            var hakEdilen = d.HakEdilen;
            if (!d.KesinVar)
            {
                // An unfinalized period is finalized here with the timesheet amount. When that
                // amount is zero, the first breakdown line is shown as the reason.
                if (d.Hesaplanan <= 0)
                    throw Hata($"{Tarih.AyAdi(ay)} {yil} için hesaplanan ücret yok ({string.Join(" ", d.Dokum.Take(1))}). Önce puantajı ya da personel kartındaki ücreti kontrol edin.");
                HakEdisKaydet(p.Id, yil, ay, d.Hesaplanan, giderBelgesi, "", "Ücret ödemesiyle kesinleşti (puantajdan)");
                hakEdilen = d.Hesaplanan;
            }
            else if (d.Fark > 0 && tutar > d.Kalan)
            {
                // ödeme puantaj fazlasını da içeriyor: ödemeden önce bordroya işle
                HakEdisFarkKaydet(p, d, giderBelgesi, "Ödeme sırasında puantaj farkı kesinleşti");
                hakEdilen = d.Hesaplanan;
            }
            // For example, with 3,000,000 kuruş accrued and 2,000,000 already paid, a 1,500,000
            // payment fails with a remainder of 1,000,000.
            var kalan = hakEdilen - d.Odenen;
            if (tutar > kalan)
                throw Hata(kalan <= 0
                    ? $"{Tarih.AyAdi(ay)} {yil} döneminin kalan alacağı yok. Başka bir dönem seçin; hak edişten önce verilen para \"Maaş avansı\"dır."
                    : $"{Tarih.AyAdi(ay)} {yil} döneminin kalan alacağı {Para.Yaz(kalan)}. Fazlası için önceki dönemi seçin ya da maaş avansı verin.");
            // The payment is written only after the accrual steps above, in the same Db.Islem
            // callback.
            return MaasOde(p.Id, tarih, tutar, hesapId, yontem, odeyen, yil, ay, aciklama);
        });
    }
}
