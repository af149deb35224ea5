/*
 * Builds a list of decision-support suggestions from other analysis services: cash flow, credit
 * risk, profitability, product cost against price, slow stock, supplier delivery, workshop load
 * and machine usage. Each check runs only when its module is enabled and the user may view it.
 * Each check compares the data against a threshold stored in settings under the "karar." prefix,
 * or against a default when none is stored. Oneriler gathers all suggestions, then drops those
 * whose key has a response record still inside its hide period. Yanitla writes that record, and
 * Gecmis lists recent records.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Karar destek önerisi; Ekran + KayitId ilgili sayfayı ve kaydı gösterir.</summary>
public sealed record KararOnerisi(
    string Anahtar, string Alan, int Oncelik, string Baslik, string Gerekce,
    string Eylem, string Ekran, int? KayitId = null);

/// <summary>Karar destek: veriden öneri üretir, eşikleri kural setine bağlar.
/// Her öneri Ekran + KayitId taşır; istemci ilgili sayfayı kayıt açık açar.</summary>
public sealed class KararDestekServisi : ServisTemeli
{
    public KararDestekServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// A check runs only when both the module is enabled and the user holds the view permission.
    /// </summary>
    private bool Acik(string m, string y) => O.ModulAcik(m) && O.Var(y);

    /// <summary>(Anahtar, Tanım, Varsayılan) — ayarlarda "karar." önekiyle saklanır.</summary>
    public static readonly (string Anahtar, string Tanim, decimal Varsayilan)[] Esikler =
    {
        ("dusuk_marj", "Bu marjın (%) altındaki müşteri / ürün", 10m),
        ("fiyat_maliyet", "Maliyet satış fiyatının bu yüzdesini aşarsa fiyat uyarısı", 90m),
        ("yavas_stok_gun", "Bu günden uzun bekleyen stok", 180m),
        ("kapasite", "Atölye doluluğu (%) bunu aşarsa", 100m),
        ("tedarikci_zaman", "Zamanında teslim oranı (%) bunun altındaki tedarikçi", 70m),
        ("makine_kullanim", "Kullanımı (%) bunun altındaki makine (90 gün)", 15m),
    };

    /// <summary>
    /// Parses the stored setting with invariant culture, so "12.5" reads as 12.5. A missing, empty
    /// or unparseable value returns the default the caller passes, not the one in Esikler.
    /// </summary>
    private decimal Esik(string ad, decimal varsayilan) =>
        decimal.TryParse(Db.AyarAl("karar." + ad, ""), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : varsayilan;

    /// <summary>
    /// Requires the ayar.yonet write permission. The value is written in invariant culture, so Esik
    /// can parse it back regardless of the user's locale.
    /// </summary>
    public void EsikYaz(string ad, decimal deger)
    {
        O.GenelYaz("ayar.yonet");
        // Only names listed in Esikler are accepted, which keeps stray settings from being created
        // under the prefix.
        if (!Esikler.Any(x => x.Anahtar == ad)) throw Hata("Bilinmeyen eşik.");
        if (deger < 0 || deger > 1000) throw Hata("Eşik 0–1000 arası olmalı.");
        Db.AyarYaz("karar." + ad, deger.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public List<KararOnerisi> Oneriler()
    {
        // Swallows only IsKuraliHatasi, so a check that hits a business-rule error adds nothing
        // further and the remaining checks still run. Suggestions it added before throwing are
        // kept. Any other exception ends the whole call.
        void G(Action a) { try { a(); } catch (Ortak.IsKuraliHatasi) { } }
        var f = new FinansAnalizServisi(Db, O);
        var sonuc = new List<KararOnerisi>();

        if (Acik("muhasebe", "muhasebe.gor"))
        {
            G(() =>
            {
                var n = f.NakitAkisi13Hafta();
                // Takes the earliest week whose projected balance is negative. If no week is
                // negative, the result is null and no suggestion is made.
                var negatif = n.Haftalar.FirstOrDefault(h => h.Bakiye < 0)!;
                if (negatif is not null)
                {
                    // Kapatmak için: önce hangi müşterilerden tahsil edilmeli.
                    var oncelik = new FinansIzlemServisi(Db, O).TahsilatOncelikleri().Take(3).ToList();
                    var gerekce = $"13 haftalık tahmin vadelere ve düzenli giderlere dayanır. " +
                        $"Vadesi geçmiş alacak {Para.Yaz(n.VadesiGecenAlacak)}.";
                    var eylem = oncelik.Count > 0
                        ? "Önce bu alacakları tahsil edin: " + string.Join(", ",
                            oncelik.Select(x => x.Cari + " " + Para.Yaz(x.Kalan))) +
                          ". Ertelenebilir ödemeleri tedarikçiyle konuşun."
                        : "Ödemeleri erteleme ya da kısa vadeli finansman seçeneklerini değerlendirin.";
                    // The key holds the week's start date, so a different first negative week
                    // gives a new key that a hidden older one does not cover. Priority is 1 when
                    // the week number is 4 or lower, for example week 3, and 2 otherwise, for
                    // example week 6.
                    sonuc.Add(new KararOnerisi($"nakit:{negatif.Bas:yyyyMMdd}", "Nakit",
                        negatif.No <= 4 ? 1 : 2,
                        $"{negatif.No}. haftada ({Tarih.Yaz(negatif.Bas)}) nakit eksiye düşüyor: {Para.Yaz(negatif.Bakiye)} (tahmin)",
                        gerekce, eylem, "muhasebe/finans"));
                }
            });

            G(() =>
            {
                // Only rows where Asti is set are used. The key holds the current month, so a
                // suggestion hidden this month comes back under a new key next month even if its
                // hide period has not ended.
                foreach (var r in f.RiskListesi().Where(x => x.Asti))
                    sonuc.Add(new KararOnerisi($"risk:{r.CariId}:{Bugun:yyyyMM}", "Risk", 1,
                        $"{r.Cari}: risk limiti aşıldı ({Para.Yaz(r.Toplam)} / {Para.Yaz(r.Limit)})",
                        "Açık alacak + portföydeki çek/senet limiti geçiyor.",
                        "Yeni satışta peşin ya da teminat isteyin; mevcut alacak için tahsilat planı yapın.",
                        "muhasebe/cariler", r.CariId));
            });

            G(() =>
            {
                var esik = Esik("dusuk_marj", 10m);
                var k = new KarlilikServisi(Db, O);
                // Covers the last 180 days and keeps customers under the margin threshold whose
                // Gelir exceeds MaliyetsizGelir. At most five are taken, in the order the service
                // returns them.
                foreach (var s in k.MusteriKarliligi(Bugun.AddDays(-180), Bugun)
                             .Where(x => x.Marj < esik && x.Gelir - x.MaliyetsizGelir > 0).Take(5))
                    sonuc.Add(new KararOnerisi($"marj-musteri:{s.Id}:{Bugun:yyyyMM}", "Kârlılık", 2,
                        $"{s.Ad}: son 6 ayda marj %{s.Marj} ({Para.Yaz(s.BrutKar)} kâr / {Para.Yaz(s.Gelir)} satış)",
                        $"Eşik %{esik}. Maliyet kayıtlı stok maliyetinden.",
                        "Bu müşteriye fiyat / iskonto politikasını gözden geçirin; düşük marjlı kalemleri ayırın.",
                        "muhasebe/karlilik", s.Id));
                // Products get the same threshold and five-item limit, but without the revenue
                // condition used for customers.
                foreach (var s in k.UrunKarliligi(Bugun.AddDays(-180), Bugun).Where(x => x.Marj < esik).Take(5))
                    sonuc.Add(new KararOnerisi($"marj-urun:{s.Id}:{Bugun:yyyyMM}", "Kârlılık", 2,
                        $"{s.Ad}: son 6 ayda marj %{s.Marj}", $"Eşik %{esik}; {s.Not}.",
                        "Satış fiyatını maliyete göre güncelleyin ya da tedarikçi alternatifine bakın.",
                        "muhasebe/karlilik", s.Id));
            });
        }

        if (Acik("stok", "stok.gor"))
        {
            G(() =>
            {
                var esik = Esik("fiyat_maliyet", 90m);
                var stok = new StokServisi(Db, O);
                // Loads every active product with a positive price into memory, then asks for each
                // one's average cost separately.
                foreach (var u in Db.Urunler.AsNoTracking().Where(x => x.Aktif && x.SatisFiyatKurus > 0).ToList())
                {
                    var maliyet = stok.OrtalamaMaliyet(u.Id);
                    // Compares without dividing: cost × 100 ≥ price × threshold. With a price of
                    // 10000, a threshold of 90 and a cost of 9200, 920000 ≥ 900000, so the product
                    // is flagged with priority 2 and the text "%92". The suggested price is 9200 /
                    // 0.8 = 11500. A cost at or above the price gives priority 1. The key includes
                    // the cost, so a cost change forms a new key.
                    if (maliyet > 0 && maliyet * 100 >= u.SatisFiyatKurus * esik)
                        sonuc.Add(new KararOnerisi($"fiyat:{u.Id}:{maliyet}", "Fiyat",
                            maliyet >= u.SatisFiyatKurus ? 1 : 2,
                            $"{u.Ad}: maliyet {Para.Yaz(maliyet)}, kartteki satış fiyatı {Para.Yaz(u.SatisFiyatKurus)} (KDV hariç)",
                            maliyet >= u.SatisFiyatKurus
                                ? "Satış fiyatı maliyetin altında."
                                : $"Maliyet satış fiyatının %{Math.Round((decimal)maliyet * 100 / u.SatisFiyatKurus, 0)}'i.",
                            "Satış fiyatını güncelleyin (ör. %20 marjla " + Para.Yaz((long)Math.Round(maliyet / 0.8m)) + ").",
                            "stok/urunler", u.Id));
                }
            });

            G(() =>
            {
                // The threshold is truncated to whole days, so 180.9 becomes 180. Only items
                // strictly older than that with positive value count, and the five highest by
                // value form one combined suggestion.
                var gun = (int)Esik("yavas_stok_gun", 180m);
                var y = new OperasyonServisi(Db, O).StokYaslandirma()
                    .Where(x => x.EnEskiGun > gun && x.DegerKurus > 0)
                    .OrderByDescending(x => x.DegerKurus).Take(5).ToList();
                if (y.Count > 0)
                    sonuc.Add(new KararOnerisi($"yavas-stok:{Bugun:yyyyMM}", "Stok", 3,
                        $"{y.Count} üründe {gun} günden uzun bekleyen stok var ({Para.Yaz(y.Sum(x => x.DegerKurus))} bağlı değer)",
                        string.Join(", ", y.Select(x => $"{x.Urun} ({x.EnEskiGun} gün)")),
                        "Kampanya, tedarikçiye iade ya da başka projede kullanım değerlendirin; " +
                        "bu ürünlerde yeni alımı durdurun.",
                        "operasyon"));
            });

            G(() =>
            {
                var esik = Esik("tedarikci_zaman", 70m);
                // Suppliers with fewer than 3 orders are skipped, so a single late delivery cannot
                // trigger a warning. The key uses the supplier's name field.
                foreach (var t in new SatinAlmaTamServisi(Db, O).TedarikciPerformansi()
                             .Where(x => x.siparis >= 3 && x.zamanindaOran < esik))
                    sonuc.Add(new KararOnerisi($"tedarikci:{t.tedarikci}:{Bugun:yyyyMM}", "Satın alma", 2,
                        $"{t.tedarikci}: zamanında teslim %{t.zamanindaOran} ({t.siparis} sipariş)",
                        $"Eşik %{esik}; iade oranı %{t.iadeOran}.",
                        "Kritik malzemelerde ikinci tedarikçiden teklif alın; siparişte teslim tarihini yazılı taahhüt ettirin.",
                        "stok/satinalma"));
            });
        }

        if (Acik("atolye", "atolye.gor"))
        {
            G(() =>
            {
                var esik = Esik("kapasite", 100m);
                // Rows with zero capacity are skipped. Grouping by workshop keeps only the first
                // overloaded row the service returns for each one, giving at most one suggestion
                // per workshop. The key holds that row's week start.
                foreach (var h in new OperasyonServisi(Db, O).KapasitePlani(4)
                             .Where(x => x.Kapasite > 0 && x.Doluluk > esik)
                             .GroupBy(x => x.AtolyeId).Select(g => g.First()))
                    sonuc.Add(new KararOnerisi($"kapasite:{h.AtolyeId}:{h.HaftaBasi:yyyyMMdd}", "Atölye",
                        2, $"{h.Atolye}: {Tarih.Yaz(h.HaftaBasi)} haftası %{h.Doluluk} dolu ({h.Yuk} iş / kapasite {h.Kapasite})",
                        $"Eşik %{esik}.",
                        "Yeni iş kabulünde teslim tarihini öteleyin, fazla mesai ya da fason üretim planlayın.",
                        "operasyon"));
            });
        }

        if (Acik("makine", "makine.gor"))
            G(() =>
            {
                var esik = Esik("makine_kullanim", 15m);
                // Going back 89 days from today gives a 90-day span when both ends count. Machines
                // with fewer than 30 days of data are left out, and the reason lists at most six
                // even when more match.
                var dus = new SahaServisi(Db, O).EkipmanVerimliligi(Bugun.AddDays(-89), Bugun)
                    .Where(x => x.KullanimOrani < esik && x.Gun >= 30).ToList();
                if (dus.Count > 0)
                    sonuc.Add(new KararOnerisi($"makine:{Bugun:yyyyMM}", "Makine", 3,
                        $"{dus.Count} makine son 90 günde %{esik} altında kullanıldı",
                        string.Join(", ", dus.Take(6).Select(x => $"{x.Makine} %{x.KullanimOrani}")),
                        "Kiraya verme, satış ya da başka şantiyeye kaydırma değerlendirin; " +
                        "bakım masrafı yüksek olanlara öncelik verin.",
                        "operasyon/filo"));
            });

        // Yanıtlanan öneriler gizleme süresi boyunca gösterilmez.
        var gizli = Db.KararKayitlari.AsNoTracking().Where(x => x.GizleBitis >= Bugun).Select(x => x.Anahtar).ToHashSet();
        // A key stays hidden through its GizleBitis day itself because the comparison is >=.
        // Priority 1 sorts first, with ties ordered by area name.
        return sonuc.Where(x => !gizli.Contains(x.Anahtar)).OrderBy(x => x.Oncelik).ThenBy(x => x.Alan).ToList();
    }

    /// <summary>Önerinin sonucunu kayıt altına al; reddedilen öneri gerekçe ister,
    /// yanıtlanan öneri bir süre gizlenir.</summary>
    public void Yanitla(KararOnerisi o, string karar, string not = "", int ertelemeGun = 7)
    {
        // A read-only license blocks every decision before any validation runs.
        if (!O.Lisans.Yazilabilir) throw Hata("Program şu an salt okunur.");
        if (karar is not ("uygulandi" or "reddedildi" or "ertelendi")) throw Hata("Geçersiz karar.");
        not = Temiz(not, 500);
        // The note is cleaned and cut to 500 characters before the length check, so a rejection
        // needs at least 3 characters after cleaning.
        if (karar == "reddedildi" && not.Length < 3) throw Hata("Neden uygulanmadığını kısaca yazın (sonraki öneriler için).");
        // The day range is checked only for postponement. Applied or rejected suggestions are
        // always hidden for 90 days, and ertelemeGun is ignored for them. Postponing by 7 days
        // keeps the suggestion hidden through today plus 7.
        if (karar == "ertelendi" && (ertelemeGun < 1 || ertelemeGun > 180)) throw Hata("Erteleme 1–180 gün.");
        Db.KararKayitlari.Add(new KararKaydi
        {
            Anahtar = o.Anahtar, Baslik = Temiz(o.Baslik, 300), Karar = karar, Not = not,
            Zaman = Simdi, Kullanici = O.Kullanici.AdSoyad,
            GizleBitis = Bugun.AddDays(karar == "ertelendi" ? ertelemeGun : 90),
        });
        Db.SaveChanges();
    }

    /// <summary>
    /// Returns the 300 most recent records by descending Id, without change tracking.
    /// </summary>
    public List<KararKaydi> Gecmis() =>
        Db.KararKayitlari.AsNoTracking().OrderByDescending(x => x.Id).Take(300).ToList();
}
