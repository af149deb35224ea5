/*
 * Builds the personal-finance dashboard and its suggestion lines. Pano computes every card into a
 * dictionary keyed by a short string, then returns them in the order PanoDuzeni gives, keeping
 * only entries marked visible. Each PanoDuzeni key must match a key built here, or the dictionary
 * lookup throws. Oneriler turns budget warnings, category spending jumps against the same span of
 * last month, and overdue payments into sentences; Pano shows their count and the first one. Both
 * methods call Gor first and fall back to Bugun when no date is passed.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Kişisel finans — iş muhasebesinden ayrı: hesaplar, hedefler, bütçeler,
/// ödemeler, özet panosu ve öneriler.
/// </summary>
public sealed partial class KisiselServisi : ServisTemeli
{
    /// <summary>Kişisel finans panosu — her kart özelliği taşıyan kayıt;
    /// sıra ve görünürlük <c>PanoDuzeni</c>'nden gelir, kapatılanlar sonuçtan çıkarılır.</summary>
    public List<KsPanoKarti> Pano(DateOnly? bugun = null)
    {
        Gor();
        var buguun = bugun ?? Bugun;
        var ay = new DateOnly(buguun.Year, buguun.Month, 1);
        // The month window runs from day 1 to the day before the next month's first day, so the
        // 15th of a 30-day month gives days 1 through 30.
        var aySon = ay.AddMonths(1).AddDays(-1);
        // Formats per-currency totals and returns a dash when there are none. Ordering by Key !=
        // "TRY" puts TRY first, because false sorts before true. TRY is written with Para.Yaz and
        // other currencies as a number plus their code.
        string Pb(Dictionary<string, long> t) => t.Count == 0 ? "—"
            : string.Join(" · ", t.OrderBy(x => x.Key != "TRY").Select(x => x.Key == "TRY"
                ? Para.Yaz(x.Value) : Para.Sayi(x.Value) + " " + x.Key));
        var kartlar = new Dictionary<string, KsPanoKarti>();
        // Finansal durum: bakiyeler para birimi başına ayrı gösterilir.
        var hesaplar = Hesaplar();
        // The balance line covers every currency, but the goal-allocation sum counts only TRY
        // accounts. The last argument is set when there are no accounts.
        kartlar["genel"] = new KsPanoKarti("genel", "Finansal durum",
            Pb(ToplamBakiye()), $"{hesaplar.Count} hesap · hedeflere ayrılan {Para.Yaz(hesaplar.Where(x => x.Hesap.ParaBirimi == "TRY").Sum(x => x.Ayrilan))}", "kisisel/hesaplar", hesaplar.Count == 0);
        var gelir = Toplam(ay, aySon, true, "TRY");
        var gider = Toplam(ay, aySon, false, "TRY");
        // Any non-cancelled transaction in the month, in any currency, clears this flag, and it is
        // shared by both the income and the spending card.
        var bosAy = !Db.KsIslemler.Any(x => !x.Iptal && x.Tarih >= ay && x.Tarih <= aySon);
        kartlar["gelir"] = new KsPanoKarti("gelir", "Bu ayın geliri", Para.Yaz(gelir), "TRY hesaplar", "kisisel/islemler", bosAy);
        kartlar["gider"] = new KsPanoKarti("gider", "Bu ayın harcaması", Para.Yaz(gider), "transferler hariç", "kisisel/islemler", bosAy);
        var butceler = ButceDurumu(buguun);
        // The remaining amount sums only TRY budgets, while the exceeded and warning counts cover
        // all budgets.
        kartlar["butce"] = new KsPanoKarti("butce", "Kalan bütçe", butceler.Count == 0 ? "—" : Para.Yaz(butceler.Where(x => x.Butce.ParaBirimi == "TRY").Sum(x => x.Kalan)),
            butceler.Count == 0 ? "Bütçe tanımlı değil" : $"{butceler.Count(x => x.Asildi)} bütçe aşıldı · {butceler.Count(x => x.Uyari && !x.Asildi)} uyarıda", "kisisel/butce", butceler.Count == 0);
        var yukl = Yukumlulukler(30, buguun);
        // DefaultIfEmpty supplies a fallback text so the seedless Aggregate never runs on an empty
        // sequence, which would throw.
        kartlar["fatura"] = new KsPanoKarti("fatura", "Yaklaşan ödemeler", yukl.Count(x => !x.Geciken).ToString(),
            yukl.Where(x => !x.Geciken).Take(3).Select(x => $"{x.Tarih:dd.MM} {x.Ad}").DefaultIfEmpty("30 gün içinde ödeme yok").Aggregate((a, b) => a + " · " + b), "kisisel/faturalar", yukl.Count == 0);
        kartlar["geciken"] = new KsPanoKarti("geciken", "Gecikmiş ödemeler", yukl.Count(x => x.Geciken).ToString(),
            yukl.Count(x => x.Geciken) == 0 ? "Gecikme yok" : string.Join(" · ", yukl.Where(x => x.Geciken).Take(3).Select(x => x.Ad)), "kisisel/faturalar", false);
        var hedefler = Hedefler();
        // Overall progress is total allocated over total targets across all goals. For example,
        // 500 of 2000 gives %25. A zero target sum yields 0 instead of dividing by zero.
        kartlar["hedef"] = new KsPanoKarti("hedef", "Birikim hedefleri",
            hedefler.Count == 0 ? "—" : $"%{(hedefler.Sum(x => x.Hedef.HedefKurus) == 0 ? 0m : Math.Round(hedefler.Sum(x => x.Ayrilan) * 100m / hedefler.Sum(x => x.Hedef.HedefKurus)))}",
            hedefler.Count == 0 ? "Hedef tanımlı değil" : string.Join(" · ", hedefler.Take(3).Select(x => $"{x.Hedef.Ad} %{x.Yuzde}")), "kisisel/hedefler", hedefler.Count == 0);
        // Only Item1 of the tuple Islemler returns is used, requested with the "tarih_azalan" sort
        // and 0 and 5 as the final arguments.
        var son = Islemler(new KsFiltre(null, null, null, null, null, null, null, "", false, "tarih_azalan", 0, 5)).Item1;
        kartlar["son"] = new KsPanoKarti("son", "Son hareketler", son.Count.ToString(), son.Count == 0 ? "Henüz hareket yok"
            : string.Join(" · ", son.Select(x => (x.Tur == KsIslemTuru.Gelir ? "+" : x.Tur == KsIslemTuru.Gider ? "−" : "↔") + Para.Sayi(x.TutarKurus) + " " + x.Aciklama)), "kisisel/islemler", son.Count == 0);
        // Takes the current user's tasks that are neither completed nor cancelled, earliest Son
        // first, at most three.
        var gorevler = Db.Gorevler.AsNoTracking()
            .Where(x => x.AtananId == O.Kullanici.Id && x.Durum != GorevDurumu.Tamamlandi && x.Durum != GorevDurumu.Iptal)
            .OrderBy(x => x.Son).Take(3).ToList();
        kartlar["gorev"] = new KsPanoKarti("gorev", "Önemli işler", gorevler.Count.ToString(),
            gorevler.Count == 0 ? "Açık iş yok" : string.Join(" · ", gorevler.Select(x => x.Baslik)), "gorevler", gorevler.Count == 0);
        var abonelikler = Db.KsFaturalar.AsNoTracking().Where(x => !x.IptalEdildi && x.Tur == KsFaturaTuru.Abonelik).ToList();
        // The count uses <= aySon, so renewals already past due are included alongside those later
        // this month.
        kartlar["abonelik"] = new KsPanoKarti("abonelik", "Abonelik yenilemeleri",
            abonelikler.Count(x => x.SonrakiTarih <= aySon).ToString(),
            abonelikler.Count == 0 ? "Abonelik yok" : "aylık karşılık " + Para.Yaz(abonelikler.Where(x => x.ParaBirimi == "TRY").Sum(x => AylikKarsilik(x.BeklenenKurus, x.Periyot))), "kisisel/faturalar", abonelikler.Count == 0);
        var oneriler = Oneriler(buguun);
        kartlar["oneri"] = new KsPanoKarti("oneri", "Öneriler", oneriler.Count.ToString(), oneriler.Count == 0 ? "Şimdilik öneri yok" : oneriler[0], "kisisel/raporlar", oneriler.Count == 0);
        // Düzen: PanoDuzeni'ndeki sıra, gizlenmişler çıkarılmış.
        return PanoDuzeni().Where(x => x.Gorunsun).Select(x => kartlar[x.Anahtar]).ToList();
    }

    /// <summary>Öneriler: bütçe kurallarından doğan uyarılar,
    /// geçen aya göre saptanan sıçramalar (en çok 2 satır), gecikmiş
    /// ödemelerin sayısı.</summary>
    public List<string> Oneriler(DateOnly? bugun = null)
    {
        Gor();
        var buguun = bugun ?? Bugun;
        var list = new List<string>();
        // 1) Bütçe kurallarından uyarılar — model kendi eşiğini tutar.
        foreach (var u in ButceDurumu(buguun).Where(x => x.Uyari))
            list.Add(u.Asildi ? u.Butce.Ad + " bütçesi " + Para.Yaz(-u.Kalan) + " aşıldı."
                : $"{u.Butce.Ad} bütçesinin %{u.Yuzde}'i kullanıldı.");
        // 2) Geçen ayın aynı dönemine göre sıçrama (%30+ ise en çok 2 satır),
        //    gerçek kategoriler üzerinden — kategorisiz satırlar kendi adıyla.
        var ay = new DateOnly(buguun.Year, buguun.Month, 1);
        var cari = Dagilim(ay, buguun, false).Where(x => x.Key.ParaBirimi == "TRY").ToDictionary(x => x.Key.KategoriId ?? 0, x => x.Value);
        var onceAy = ay.AddMonths(-1);
        // The previous-month span ends on today's day number, clamped to that month's length. On a
        // 31st with a 28-day previous month, it adds 27 days and stops on the 28th.
        var once = Dagilim(onceAy, onceAy.AddDays(Math.Min(buguun.Day, DateTime.DaysInMonth(onceAy.Year, onceAy.Month)) - 1), false).Where(x => x.Key.ParaBirimi == "TRY")
            .ToDictionary(x => x.Key.KategoriId ?? 0, x => x.Value);
        var adlar = Db.KsKategoriler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // A category counts as a jump only if it had spending last month and now exceeds 130% of
        // it. For example, 1000 then 1400 passes and reports 40%. The two largest absolute
        // increases are kept. Category 0 or an unknown id is shown as Kategorisiz.
        foreach (var (kid, tutar) in cari.Where(x => once.GetValueOrDefault(x.Key) > 0 && x.Value > once[x.Key] * 13 / 10)
                     .OrderByDescending(x => x.Value - once[x.Key]).Take(2))
            list.Add($"{(kid != 0 ? adlar.GetValueOrDefault(kid, "Kategorisiz") : "Kategorisiz")} harcaması geçen ayın aynı dönemine göre %{Math.Round((tutar - once[kid]) * 100m / once[kid])} arttı.");
        // 3) Gecikmiş ödemeler varsa uyarı.
        var geciken = Yukumlulukler(0, buguun).Count(x => x.Geciken);
        // Yukumlulukler is called with a horizon of 0 because only the overdue entries are counted
        // here.
        if (geciken > 0) list.Add($"{geciken} gecikmiş ödeme var.");
        return list;
    }

    /// <summary>
    /// Builds a report table from the given title, subtitle and columns, stamping the current
    /// user's full name as its creator.
    /// </summary>
    private RaporTablo Tablo(string baslik, string alt, params Sutun[] s) =>
        new() { Baslik = baslik, AltBaslik = alt, Sutunlar = [.. s], Olusturan = O.Kullanici.AdSoyad };
}
