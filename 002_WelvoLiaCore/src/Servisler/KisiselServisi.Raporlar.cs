/*
 * Builds the personal-finance report tables and defines the fixed dashboard card list and default
 * category names. Each report method creates a RaporTablo through Tablo with its column set, fills
 * rows from the class's query helpers (Dagilim, Toplam, ButceDurumu, Hedefler, Borclar, Faturalar,
 * Yukumlulukler, Hesaplar, Varliklar, Islemler) and decides whether a total row is shown. NetDeger
 * sums accounts, receivables, estimated assets and debts per currency, and NetDegerRaporu turns
 * that list into a table.
 */
using System.Globalization;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Kişisel finans: kart, hesap, işlem, bütçe, hedef, abonelik, borç, bildirim.</summary>
public sealed partial class KisiselServisi : ServisTemeli
{
    /// <summary>
    /// Each entry pairs a short lowercase key with its Turkish display title.
    /// </summary>
    public static readonly (string Anahtar, string Baslik)[] Kartlar =
    [
        ("genel", "Finansal durum"), ("gelir", "Bu ayın geliri"), ("gider", "Bu ayın harcaması"),
        ("butce", "Kalan bütçe"), ("fatura", "Yaklaşan ödemeler"), ("geciken", "Gecikmiş ödemeler"),
        ("hedef", "Birikim hedefleri"), ("son", "Son hareketler"), ("gorev", "Önemli işler"),
        ("abonelik", "Abonelik yenilemeleri"), ("oneri", "Öneriler")
    ];

    // ---------- Varsayılan kategoriler ----------

    public static readonly string[] GelirKategorileri =
        { "Maaş", "Serbest çalışma", "Kira geliri", "Hediye", "İade", "Diğer gelir" };

    /// <summary>
    /// No name here also appears in GelirKategorileri.
    /// </summary>
    public static readonly string[] GiderKategorileri =
    {
        "Konut", "Market ve gıda", "Ulaşım", "Faturalar", "Eğitim", "Sağlık",
        "Alışveriş", "Eğlence", "Sigorta", "Vergi", "Abonelikler", "Diğer gider"
    };

    // ---------- Raporlar ----------

    /// <summary>Dönem içinde harcama/gelirin kategorilere dağılımı.</summary>
    public RaporTablo KategoriRaporu(DateOnly bas, DateOnly bit, bool gelir = false)
    {
        // Category names are loaded once, without tracking, so each row's name lookup is an
        // in-memory dictionary hit rather than a query.
        var ad = Db.KsKategoriler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Each key holds a currency and a nullable category id, and each value is a long sum;
        // gelir picks the income side instead of spending.
        var veri = Dagilim(bas, bit, gelir);
        // The last Sutun argument is true only for Tutar, so Pay never gets a total.
        var t = Tablo(gelir ? "Kategoriye göre gelir" : "Kategoriye göre harcama", $"{Tarih.Yaz(bas)} – {Tarih.Yaz(bit)}",
            new Sutun("Para birimi", SutunTuru.Metin, 1.0, false),
            new Sutun("Kategori", SutunTuru.Metin, 2.0, false),
            new Sutun("Tutar", SutunTuru.Para, 1.0, true),
            new Sutun("Pay", SutunTuru.Yuzde, 1.0, false));

        // Shares are computed within one currency, because adding amounts in different currencies
        // would give a meaningless base.
        foreach (var pbGrup in veri.GroupBy(x => x.Key.ParaBirimi))
        {
            // Example: amounts 300 and 100 give toplam 400 and shares 75.0 and 25.0. Rounding to
            // one decimal means three equal amounts show 33.3 each, not exactly 100 in sum. The
            // zero check avoids dividing by zero.
            long toplam = pbGrup.Sum(x => x.Value);
            // Rows run largest first within each currency. A category id with no name in the map
            // shows "?", and a null id shows "Kategorisiz".
            foreach (var x in pbGrup.OrderByDescending(x => x.Value))
                t.Satirlar.Add(new object[]
                {
                    pbGrup.Key,
                    x.Key.KategoriId is { } k ? ad.GetValueOrDefault(k, "?") : "Kategorisiz",
                    x.Value,
                    toplam == 0 ? 0m : Math.Round((decimal)x.Value * 100 / toplam, 1)
                });
        }
        // The total row is kept only for zero or one currency, so an empty period still counts as
        // totalable.
        t.ToplamSatiri = veri.Keys.Select(x => x.ParaBirimi).Distinct().Count() <= 1;
        if (!t.ToplamSatiri) t.Not = "Birden çok para birimi var; toplam satırı gösterilmez.";
        return t;
    }

    /// <summary>Son N ayın geliri–gideri (transfer ve borç ödemeleri hariç).</summary>
    public RaporTablo GelirGiderRaporu(int ay = 12, string pb = "TRY", DateOnly? bugun = null)
    {
        // Passing bugun fixes the reference day; otherwise Bugun is used.
        var bug = bugun ?? Bugun;
        // The window ends with the reference month: ay = 12 starts on the first day of the month
        // eleven months earlier, and ay = 1 covers only the current month. With ay of zero or less
        // the loop adds no rows.
        var bas = new DateOnly(bug.Year, bug.Month, 1).AddMonths(-(ay - 1));
        var t = Tablo("Gelir ve gider", $"Son {ay} ay · {pb} · transferler ve borç ödemeleri hariç",
            new Sutun("Ay", SutunTuru.Metin, 1.0, false),
            new Sutun("Gelir", SutunTuru.Para, 1.0, true),
            new Sutun("Gider", SutunTuru.Para, 1.0, true),
            new Sutun("Fark", SutunTuru.Para, 1.0, true));
        for (int i = 0; i < ay; i++)
        {
            var basA = bas.AddMonths(i);
            // Going one month ahead and one day back gives the real last day, whatever the month's
            // length.
            var bitA = basA.AddMonths(1).AddDays(-1);
            // Only amounts in pb are summed. Fark is negative when spending exceeds income.
            long gl = Toplam(basA, bitA, true, pb), gd = Toplam(basA, bitA, false, pb);
            // Month names always use Turkish culture, whatever the thread's culture is.
            t.Satirlar.Add(new object[] { basA.ToString("MMMM yyyy", new CultureInfo("tr-TR")), gl, gd, gl - gd });
        }
        return t;
    }

    /// <summary>Bütçe plan/gerçekleşene.</summary>
    public RaporTablo ButceRaporu(DateOnly? bugun = null)
    {
        // Rows come from ButceDurumu, which supplies each budget's period bounds, plan, actual,
        // remaining, percentage and previous-period actual.
        var t = Tablo("Bütçe performansı", "",
            new Sutun("Bütçe", SutunTuru.Metin, 1.6, false),
            new Sutun("Dönem", SutunTuru.Metin, 1.0, false),
            new Sutun("Plan", SutunTuru.Para, 1.0, false),
            new Sutun("Gerçekleşen", SutunTuru.Para, 1.0, false),
            new Sutun("Kalan", SutunTuru.Para, 1.0, false),
            new Sutun("Kullanım", SutunTuru.Yuzde, 1.0, false),
            new Sutun("Önceki dönem", SutunTuru.Para, 1.0, false));
        foreach (var d in ButceDurumu(bugun))
            t.Satirlar.Add(new object[]
            {
                d.Butce.Ad + (d.Butce.ParaBirimi != "TRY" ? " (" + d.Butce.ParaBirimi + ")" : ""),
                Tarih.Yaz(d.Bas) + " – " + Tarih.Yaz(d.Bit),
                d.Plan, d.Gercek, d.Kalan, d.Yuzde, d.OncekiGercek
            });
        // No total row, since rows may differ in currency and period.
        t.ToplamSatiri = false;
        return t;
    }

    /// <summary>Hedef ve ilerleme.</summary>
    public RaporTablo BirikimRaporu()
    {
        // Hedefler supplies allocated and remaining amounts, progress and an estimated finish date
        // for each goal.
        var t = Tablo("Birikim hedefleri", "Ayrılan para hesaplarda durur; hedefler hesap bakiyesine ek değildir.",
            new Sutun("Hedef", SutunTuru.Metin, 1.6, false),
            new Sutun("Hedef tutar", SutunTuru.Para, 1.0, false),
            new Sutun("Ayrılan", SutunTuru.Para, 1.0, false),
            new Sutun("Kalan", SutunTuru.Para, 1.0, false),
            new Sutun("İlerleme", SutunTuru.Yuzde, 1.0, false),
            new Sutun("Tahmini bitiş", SutunTuru.Tarih, 1.0, false));
        foreach (var h in Hedefler())
            t.Satirlar.Add(new object[]
                { h.Hedef.Ad, h.Hedef.HedefKurus, h.Ayrilan, h.Kalan, h.Yuzde, h.TahminiBitis });
        t.ToplamSatiri = false;
        return t;
    }

    /// <summary>Borç ve alacaklar.</summary>
    public RaporTablo BorcRaporu()
    {
        // Borclar is called with true here, while NetDeger passes false.
        var t = Tablo("Borç ve alacaklar", "Kayıtlar ödeme talimatı değildir.",
            new Sutun("Yön", SutunTuru.Metin, 1.0, false),
            new Sutun("Kişi / kurum", SutunTuru.Metin, 1.6, false),
            new Sutun("Tutar", SutunTuru.Para, 1.0, false),
            new Sutun("Ödenen", SutunTuru.Para, 1.0, false),
            new Sutun("Kalan", SutunTuru.Para, 1.0, false),
            new Sutun("Geciken", SutunTuru.Para, 1.0, false),
            new Sutun("Durum", SutunTuru.Metin, 1.0, false));
        foreach (var b in Borclar(true))
            t.Satirlar.Add(new object[]
            {
                b.Borc.Yon == KsBorcYonu.Borcum ? "Borcum" : "Alacağım",
                b.Borc.Karsi + (b.Borc.ParaBirimi != "TRY" ? " (" + b.Borc.ParaBirimi + ")" : ""),
                b.Borc.TutarKurus, b.Odenen, b.Kalan, b.GecikenKurus, b.Durum
            });
        t.ToplamSatiri = false;
        return t;
    }

    /// <summary>Aktif aboneliklerin aylık ve yıllık maliyeti.</summary>
    public RaporTablo AbonelikRaporu()
    {
        var t = Tablo("Abonelik maliyeti", "Aylık ve yıllık karşılık beklenen tutara göre",
            new Sutun("Ad", SutunTuru.Metin, 1.6, false),
            new Sutun("Periyot", SutunTuru.Metin, 1.0, false),
            new Sutun("Tutar", SutunTuru.Para, 1.0, false),
            new Sutun("Aylık", SutunTuru.Para, 1.0, true),
            new Sutun("Yıllık", SutunTuru.Para, 1.0, true),
            new Sutun("Fiyat değişimi", SutunTuru.Metin, 1.0, false));
        // Only TRY subscriptions are included, so the totalled Aylık and Yıllık columns never mix
        // currencies. Subscriptions in other currencies do not appear in this report at all.
        foreach (var f in Faturalar(false).Where(x => x.Tur == KsFaturaTuru.Abonelik && x.ParaBirimi == "TRY"))
        {
            // The first price-history entry is taken as the previous price. It is null when there
            // is no history.
            var onceki = FiyatGecmisi(f.Id).FirstOrDefault()?.TutarKurus;
            t.Satirlar.Add(new object[]
            {
                f.Ad, PeriyotAd(f.Periyot), f.BeklenenKurus,
                AylikKarsilik(f.BeklenenKurus, f.Periyot), AylikKarsilik(f.BeklenenKurus, f.Periyot) * 12,
                onceki is > 0 && onceki != f.BeklenenKurus
                    ? "%" + Math.Round((decimal)(f.BeklenenKurus - onceki.Value) * 100 / onceki.Value, 1)
                    : "—"
            });
        }
        return t;
    }

    /// <summary>Yaklaşan ödemeler ve borç vadeleri.</summary>
    public RaporTablo YukumlulukRaporu(int gun = 30)
    {
        // Each item from Yukumlulukler brings its own date, type, name, amount, currency and
        // overdue flag. An overdue item shows "Gecikti" and all others show an empty status.
        var t = Tablo("Yaklaşan yükümlülükler", $"{gun} gün · hatırlatmalar ödeme değildir",
            new Sutun("Tarih", SutunTuru.Tarih, 1.0, false),
            new Sutun("Tür", SutunTuru.Metin, 1.0, false),
            new Sutun("Ad", SutunTuru.Metin, 1.8, false),
            new Sutun("Tutar", SutunTuru.Para, 1.0, false),
            new Sutun("Para birimi", SutunTuru.Metin, 1.0, false),
            new Sutun("Durum", SutunTuru.Metin, 1.0, false));
        foreach (var y in Yukumlulukler(gun))
            t.Satirlar.Add(new object[] { y.Tarih, y.Tur, y.Ad, y.TutarKurus, y.ParaBirimi, y.Geciken ? "Gecikti" : "" });
        // No total row, since rows carry their own currencies.
        t.ToplamSatiri = false;
        return t;
    }

    /// <summary>Net değer: para cinsine göre hesapların, alacakların ve varlıkların toplamından borçlar düşülür. Sayılar kuruş cinsindendir.</summary>
    public List<(string Pb, long Hesap, long Alacak, long Varlik, long Borc, long Net)> NetDeger()
    {
        // Gor() runs before any data is read.
        Gor();
        // This holds one running tuple per currency. For a new currency GetValueOrDefault returns
        // an all-zero tuple, so the first K call simply stores its values.
        var pb = new Dictionary<string, (long hesap, long alacak, long varlik, long borc)>();
        void K(string p, long hesap, long alacak, long varlik, long borc)
        {
            var x = pb.GetValueOrDefault(p);
            pb[p] = (x.hesap + hesap, x.alacak + alacak, x.varlik + varlik, x.borc + borc);
        }
        // Each account balance is booked under the account's own currency.
        foreach (var h in Hesaplar()) K(h.Hesap.ParaBirimi, h.Bakiye, 0, 0, 0);
        foreach (var bd in Borclar(false))
        {
            // Receivables add their remaining amount to alacak. Every other direction counts as
            // debt.
            if (bd.Borc.Yon == KsBorcYonu.Alacagim) K(bd.Borc.ParaBirimi, 0, bd.Kalan, 0, 0);
            else K(bd.Borc.ParaBirimi, 0, 0, 0, bd.Kalan);
        }
        // Only assets with a positive estimate are counted, and all of them are booked under TRY.
        foreach (var v in Varliklar().Where(x => x.TahminiDegerKurus > 0))
            K("TRY", 0, 0, v.TahminiDegerKurus!.Value, 0);

        // TRY sorts first because false orders before true, and the other codes follow
        // alphabetically. Example: hesap 50000, alacak 10000, varlik 0 and borc 20000 give Net
        // 40000.
        return pb.OrderBy(x => x.Key != "TRY").ThenBy(x => x.Key)
            .Select(x => (x.Key, x.Value.hesap, x.Value.alacak, x.Value.varlik, x.Value.borc,
                          x.Value.hesap + x.Value.alacak + x.Value.varlik - x.Value.borc)).ToList();
    }

    /// <summary>Net değer raporu. Varlık değerleri kullanıcının girdiği tahmindir; hedeflere ayrılan para zaten hesap bakiyesinin içindedir (ikinci kez sayılmaz).</summary>
    public RaporTablo NetDegerRaporu()
    {
        var t = Tablo("Net değer", "Varlık değerleri sizin girdiğiniz tahmindir; hedeflere ayrılan para hesap bakiyesinin içindedir.",
            new Sutun("Para birimi", SutunTuru.Metin, 1.0, false),
            new Sutun("Hesaplar", SutunTuru.Para, 1.0, false),
            new Sutun("Alacaklar", SutunTuru.Para, 1.0, false),
            new Sutun("Varlıklar (tahmini)", SutunTuru.Para, 1.0, false),
            new Sutun("Borçlar", SutunTuru.Para, 1.0, false),
            new Sutun("Net", SutunTuru.Para, 1.0, false));
        // Each currency's tuple becomes one row, in NetDeger's order.
        foreach (var (pb, hesap, alacak, varlik, borc, net) in NetDeger())
            t.Satirlar.Add(new object[] { pb, hesap, alacak, varlik, borc, net });
        t.ToplamSatiri = false;
        return t;
    }

    /// <summary>Filtrelenmiş hareket listesi.</summary>
    public RaporTablo HareketListesi(KsFiltre f)
    {
        // Both lookups are loaded once so rows never query per transaction. Accounts keep the
        // whole entity because both the name and the currency are needed.
        var cat = Db.KsKategoriler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var hes = Db.KsHesaplar.AsNoTracking().ToDictionary(x => x.Id, x => x);
        var t = Tablo("Hareketler", "",
            new Sutun("Tarih", SutunTuru.Tarih, 1.0, false),
            new Sutun("Tür", SutunTuru.Metin, 1.0, false),
            new Sutun("Hesap", SutunTuru.Metin, 1.0, false),
            new Sutun("Kategori", SutunTuru.Metin, 1.0, false),
            new Sutun("Açıklama", SutunTuru.Metin, 2.0, false),
            new Sutun("Tutar", SutunTuru.Para, 1.0, false),
            new Sutun("Para birimi", SutunTuru.Metin, 1.0, false),
            new Sutun("Durum", SutunTuru.Metin, 1.0, false));
        // The very large page size makes the list effectively unpaged for the report. The count
        // part of the result is ignored.
        var (liste, _) = Islemler(f with { SayfaBoyu = 100_000 });
        // A transfer shows "source → target". A missing account's null name concatenates as empty
        // text. The currency always comes from the source account, and cancelled entries show
        // "İptal".
        foreach (var i in liste)
            t.Satirlar.Add(new object[]
            {
                i.Tarih, TurAd(i.Tur),
                hes.GetValueOrDefault(i.HesapId)?.Ad + (i.HedefHesapId is { } h ? " → " + hes.GetValueOrDefault(h)?.Ad : ""),
                i.KategoriId is { } k ? cat.GetValueOrDefault(k, "") : "",
                i.Aciklama, i.TutarKurus, hes.GetValueOrDefault(i.HesapId)?.ParaBirimi, i.Iptal ? "İptal" : ""
            });
        t.ToplamSatiri = false;
        return t;
    }

    /// <summary>
    /// Lowercase extension names, without dots.
    /// </summary>
    private static readonly string[] IzinliTur = ["pdf", "png", "jpg"];
}
