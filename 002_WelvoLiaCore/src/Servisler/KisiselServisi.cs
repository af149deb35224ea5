/*
 * Runs a personal finance module: it turns account, transaction and period enums into Turkish
 * labels, steps dates by period, seeds starting categories and a wallet account, and validates and
 * saves accounts and categories. Balances are not stored: Bakiye rebuilds them from the opening
 * amount plus every non-cancelled transaction. Hesaplar then subtracts the contributions reserved
 * for active goals to get a spendable figure. Benzerler looks for likely duplicate transactions.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Kişisel hesap modülü.</summary>
public sealed partial class KisiselServisi : ServisTemeli
{
    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes.
    /// </summary>
    public const int EnBuyukBelgeBayt = 20 * 1024 * 1024;
    public const string PanoAnahtar = "ks.pano";

    public KisiselServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Passes the module key and a right name to the session's Gor or Yaz; public methods call
    /// these before touching data.
    /// </summary>
    private void Gor() => O.Gor("kisisel", "kisisel.gor");
    private void Yaz() => O.Yaz("kisisel", "kisisel.yaz");

    public static string TurAd(KsHesapTuru t) => t switch
    {
        KsHesapTuru.Nakit => "Nakit / cüzdan",
        KsHesapTuru.Banka => "Banka hesabı",
        KsHesapTuru.Birikim => "Birikim hesabı",
        KsHesapTuru.KrediKarti => "Kredi kartı",
        _ => "Diğer",
    };

    /// <summary>
    /// The default arm labels every remaining value, including BorcCikis, as a debt/receivable
    /// payment.
    /// </summary>
    public static string TurAd(KsIslemTuru t) => t switch
    {
        KsIslemTuru.Gelir => "Gelir",
        KsIslemTuru.Gider => "Gider",
        KsIslemTuru.Transfer => "Transfer",
        KsIslemTuru.BorcGiris => "Borç / alacak girişi",
        _ => "Borç / alacak ödemesi",
    };

    public static string PeriyotAd(KsPeriyot p) => p switch
    {
        KsPeriyot.Haftalik => "Haftalık",
        KsPeriyot.Aylik => "Aylık",
        KsPeriyot.IkiAylik => "İki ayda bir",
        KsPeriyot.UcAylik => "Üç ayda bir",
        _ => "Yıllık",
    };

    /// <summary>
    /// AddMonths clamps to the last valid day, so 31 January plus one month gives the end of
    /// February, and later steps start from that earlier day.
    /// </summary>
    public static DateOnly Ileri(DateOnly d, KsPeriyot p) => p switch
    {
        KsPeriyot.Haftalik => d.AddDays(7),
        KsPeriyot.Aylik => d.AddMonths(1),
        KsPeriyot.IkiAylik => d.AddMonths(2),
        KsPeriyot.UcAylik => d.AddMonths(3),
        _ => d.AddYears(1),
    };

    /// <summary>Bir taksidin aylık karşılığı.</summary>
    public static long AylikKarsilik(long tutar, KsPeriyot p) => p switch
    {
        KsPeriyot.Haftalik => (long)Math.Round((decimal)tutar * 52 / 12),
        KsPeriyot.Aylik => tutar,
        KsPeriyot.IkiAylik => tutar / 2,
        KsPeriyot.UcAylik => tutar / 3,
        _ => tutar / 12,
    };

    private static string ParaKodu(string? p)
    {
        // A null code defaults to TRY, and " usd " becomes "USD"; only then is the three-letter
        // rule checked.
        var k = (p ?? "TRY").Trim().ToUpperInvariant();
        if (k.Length != 3 || !k.All(char.IsLetter))
            throw new IsKuraliHatasi("Para birimi üç harfli kod olmalı (TRY, USD, EUR…).");
        return k;
    }

    // ================================================================== idare

    /// <summary>Bir firmada modül ilk açıldığında kendi başlangıç verisi.</summary>
    public void Hazirla()
    {
        // If the module is not enabled for this firm, nothing is seeded.
        if (!O.ModulAcik("kisisel")) return;
        // Categories are seeded only into an empty table. Sira keeps counting across both loops,
        // so income categories sort ahead of expense ones.
        if (!Db.KsKategoriler.Any())
        {
            var sira = 0;
            foreach (var k in GelirKategorileri)
                Db.KsKategoriler.Add(new KsKategori { Ad = k, Gelir = true, Sira = sira++ });
            foreach (var k in GiderKategorileri)
                Db.KsKategoriler.Add(new KsKategori { Ad = k, Gelir = false, Sira = sira++ });
        }
        if (!Db.KsHesaplar.Any())
            Db.KsHesaplar.Add(new KsHesap { Ad = "Cüzdan", Tur = KsHesapTuru.Nakit });
        // One SaveChanges call stores both seeded sets together.
        Db.SaveChanges();
    }

    public KsHesap HesapKaydet(KsHesap h)
    {
        Yaz();
        h.Ad = Temiz(h.Ad, 80)!;
        if (h.Ad.Length < 2) throw Hata("Hesaba bir ad verin.");
        h.ParaBirimi = ParaKodu(h.ParaBirimi);
        // The account itself is excluded by Id; a new account has Id 0, so it is compared against
        // every existing name.
        if (Db.KsHesaplar.Any(x => x.Id != h.Id && x.Ad == h.Ad))
            throw Hata("Bu adla bir hesap zaten var.");

        KsHesap v;
        // An Id of 0 means a new account; any other Id must already exist.
        if (h.Id == 0)
        {
            v = new KsHesap();
            Db.KsHesaplar.Add(v);
        }
        else
        {
            v = Bul<KsHesap>(h.Id, "Hesap");
            // Cancelled transactions count here too, so any movement ever recorded locks the
            // currency.
            if (v.ParaBirimi != h.ParaBirimi && Db.KsIslemler.Any(x => x.HesapId == v.Id || x.HedefHesapId == v.Id))
                throw Hata("Hareketi olan hesabın para birimi değiştirilemez.");
        }
        v.Ad = h.Ad;
        v.Tur = h.Tur;
        v.ParaBirimi = h.ParaBirimi;
        v.AcilisKurus = h.AcilisKurus;
        v.Kurum = Temiz(h.Kurum, 80);
        v.Aktif = h.Aktif;
        v.Not = Temiz(h.Not, 500);
        Db.SaveChanges();
        return v;
    }

    // ------------------------------------------------------------ bakiye

    /// <summary>Bir hesabın bakiyesi — açılış tutarı ve hareketlerden hesaplanır.</summary>
    public long Bakiye(int hesapId, DateOnly? tarih = null)
    {
        Gor();
        var hesap = Db.KsHesaplar.AsNoTracking().FirstOrDefault(x => x.Id == hesapId)
            ?? throw Hata("Hesap bulunamadı.");
        var q = Db.KsIslemler.AsNoTracking()
            .Where(x => !x.Iptal && (x.HesapId == hesapId || x.HedefHesapId == hesapId));
        // The date cutoff is inclusive, giving the balance at the end of that day.
        if (tarih is not null) q = q.Where(x => x.Tarih <= tarih);
        // Only the needed columns are loaded, and the sum is done in memory.
        var kayitlar = q.Select(x => new { x.Tur, x.HesapId, x.HedefHesapId, x.TutarKurus, x.HedefTutarKurus })
            .ToList();

        long b = hesap.AcilisKurus;
        // Example: opening 10000, Gelir 5000, Gider 2000 and an outgoing transfer of 3000 give
        // 10000. An incoming transfer adds HedefTutarKurus, falling back to TutarKurus, so
        // cross-currency transfers credit the converted amount.
        foreach (var k in kayitlar)
            b += k.Tur switch
            {
                KsIslemTuru.Gelir or KsIslemTuru.BorcGiris => k.TutarKurus,
                KsIslemTuru.Gider or KsIslemTuru.BorcCikis => -k.TutarKurus,
                // Transfer: çıkan tarafta tutar düşer, giren tarafta hedef tutar (yoksa tutar) eklenir.
                _ => k.HesapId == hesapId ? -k.TutarKurus : k.HedefTutarKurus ?? k.TutarKurus,
            };
        return b;
    }

    /// <summary>O hesaba ayrılan amaç katkısı toplamı (kumbara).</summary>
    public long Ayrilan(int hesapId) =>
        Db.KsHedefKatkilari.AsNoTracking()
            .Where(x => x.HesapId == hesapId && Db.KsHedefler.Any(h => h.Id == x.HedefId && h.Aktif))
            .Sum(x => (long?)x.TutarKurus) ?? 0;

    public List<KsHesapDurum> Hesaplar(bool pasifler = false)
    {
        Gor();
        return Db.KsHesaplar.AsNoTracking().Where(x => pasifler || x.Aktif)
            .OrderBy(x => x.Tur).ThenBy(x => x.Ad).ToList()
            .Select(h =>
            {
                // Each account runs its own balance and reserve queries. For example, a balance of
                // 8000 with 3000 reserved leaves 5000 available.
                var b = Bakiye(h.Id);
                var a = Ayrilan(h.Id);
                return new KsHesapDurum(h, b, a, b - a);
            }).ToList();
    }

    /// <summary>
    /// Totals are kept per currency code and cover active accounts only, because Hesaplar is called
    /// without pasifler.
    /// </summary>
    public Dictionary<string, long> ToplamBakiye() =>
        Hesaplar().GroupBy(x => x.Hesap.ParaBirimi).ToDictionary(g => g.Key, g => g.Sum(x => x.Bakiye));

    // ------------------------------------------------------------ kategori

    public List<KsKategori> Kategoriler(bool? gelir = null)
    {
        Gor();
        // A null gelir returns both income and expense categories.
        return Db.KsKategoriler.AsNoTracking().Where(x => x.Aktif && (gelir == null || x.Gelir == gelir))
            .OrderBy(x => x.Sira).ThenBy(x => x.Ad).ToList();
    }

    public KsKategori KategoriKaydet(KsKategori k)
    {
        Yaz();
        k.Ad = Temiz(k.Ad, 60)!;
        if (k.Ad.Length < 2) throw Hata("Kategori adı yazın.");
        // The same name may exist once as an income category and once as an expense category.
        if (Db.KsKategoriler.Any(x => x.Id != k.Id && x.Ad == k.Ad && x.Gelir == k.Gelir))
            throw Hata("Bu kategori zaten var.");
        // A new category is placed after the current highest Sira, or at 1 when the table is
        // empty.
        var v = k.Id != 0 ? Bul<KsKategori>(k.Id, "Kategori")
            : Db.KsKategoriler.Add(new KsKategori { Sira = (Db.KsKategoriler.Max(x => (int?)x.Sira) ?? 0) + 1 }).Entity;
        v.Ad = k.Ad;
        v.Gelir = k.Gelir;
        v.Aktif = k.Aktif;
        Db.SaveChanges();
        return v;
    }

    /// <summary>Az önce kaydedilene benzeyen, gereksiz çift kaydı ele veren son kayıtlar.</summary>
    public List<KsIslem> Benzerler(KsIslem i)
    {
        // The match needs the same account, type and exact amount within one day either side,
        // inclusive. The record itself is excluded by Id, and at most five results come back in no
        // set order.
        return Db.KsIslemler.AsNoTracking()
            .Where(x => x.Id != i.Id && !x.Iptal && x.HesapId == i.HesapId && x.Tur == i.Tur
                        && x.TutarKurus == i.TutarKurus && x.Tarih >= i.Tarih.AddDays(-1) && x.Tarih <= i.Tarih.AddDays(1))
            .Take(5).ToList();
    }
}
