/*
 * Manages product purchase requests. It lists them with product, unit, warehouse and supplier
 * names filled in, and it opens them by hand, from a work order's missing materials, from products
 * below minimum stock, or from a suggestion list. It also moves requests through an approval state
 * machine. Every creation path goes through the private Yeni, which validates the input and saves
 * at once. The bulk paths run their loops inside Db.Islem and skip products that already have an
 * open request. Each public instance method checks a permission through O before it does anything
 * else.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Bir satın alma talebi (ekranda okunan hali).</summary>
public sealed record TalepSatir(SatinAlmaTalebi Talep, string Urun, string Birim, string Depo, string Tedarikci);

public sealed class SatinAlmaServisi : ServisTemeli
{
    /// <summary>"Kapatılanlar" denmezse yalnız açık talepler.</summary>
    private static readonly TalepDurumu[] Acik =
    {
        TalepDurumu.Bekliyor, TalepDurumu.Onaylandi, TalepDurumu.SiparisVerildi,
    };

    public SatinAlmaServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// The discard arm catches every value not listed, so Iptal and any other value both show as
    /// "İptal".
    /// </summary>
    public static string DurumAd(TalepDurumu d) => d switch
    {
        TalepDurumu.Bekliyor => "Onay bekliyor",
        TalepDurumu.Onaylandi => "Onaylandı",
        TalepDurumu.SiparisVerildi => "Sipariş verildi",
        TalepDurumu.TeslimAlindi => "Teslim alındı",
        TalepDurumu.Reddedildi => "Reddedildi",
        _ => "İptal",
    };

    /// <summary>Talepler. <paramref name="kapananlar"/> false ise yalnız açık olanlar.</summary>
    public List<TalepSatir> Talepler(bool kapananlar = false)
    {
        O.Gor("stok", "stok.gor");
        // The three lookup tables are loaded whole so that names can be resolved in memory after
        // the request query.
        var urunler = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id);
        var depolar = Db.Depolar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var cariler = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // When kapananlar is true, the Where passes every row. Rows sort by the status enum value,
        // then by newest Id, and are capped at 1000. The first ToList fetches them before the
        // Select does its dictionary lookups in memory.
        return Db.SatinAlmaTalepleri.AsNoTracking()
            .Where(x => kapananlar || Acik.Contains(x.Durum))
            .OrderBy(x => x.Durum).ThenByDescending(x => x.Id).Take(1000).ToList()
            .Select(t =>
            {
                // An unknown product gives the name "?" and an empty unit. A missing or unknown
                // warehouse or supplier gives an empty string.
                urunler.TryGetValue(t.UrunId, out var u);
                return new TalepSatir(t,
                    u?.Ad ?? "?",
                    u?.Birim ?? "",
                    t.DepoId is { } d ? depolar.GetValueOrDefault(d, "") : "",
                    t.TedarikciCariId is { } c ? cariler.GetValueOrDefault(c, "") : "");
            }).ToList();
    }

    /// <summary>
    /// Throws for a missing product, a quantity of zero or less, or an unknown warehouse. The
    /// request takes the next number in the "ST" series, copies the product's default supplier and
    /// the current user's name, and is saved right away.
    /// </summary>
    private SatinAlmaTalebi Yeni(int urunId, decimal miktar, int? depoId, string kaynakTur,
        int? kaynakId, string kaynak, DateOnly? ihtiyac, string not)
    {
        var u = Bul<Urun>(urunId, "Ürün");
        if (miktar <= 0)
            throw Hata("Miktar sıfırdan büyük olmalı.");
        if (depoId is { } x)
            Bul<StokDepo>(x, "Depo");
        var t = Db.SatinAlmaTalepleri.Add(new SatinAlmaTalebi
        {
            No = Db.SiradakiNo("ST"),
            UrunId = u.Id,
            Miktar = miktar,
            DepoId = depoId,
            KaynakTur = kaynakTur,
            KaynakId = kaynakId,
            Kaynak = Temiz(kaynak, 200),
            TedarikciCariId = u.TedarikciCariId,
            IhtiyacTarihi = ihtiyac,
            TalepEden = O.Kullanici.AdSoyad,
            Zaman = Simdi,
            Not = Temiz(not, 1000),
        }).Entity;
        Db.SaveChanges();
        return t;
    }

    /// <summary>Elle talep açar.</summary>
    public SatinAlmaTalebi TalepAc(int urunId, decimal miktar, int? depoId, DateOnly? ihtiyac, string not)
    {
        O.Yaz("stok", "stok.yaz");
        return Yeni(urunId, miktar, depoId, "elle", null, "Elle", ihtiyac, not);
    }

    /// <summary>İş emrindeki <i>eksik</i> malzemeden talep açar; aynı kalem için açık talep varsa geçer.</summary>
    public int IsEmrindenTalep(int isEmriId)
    {
        // Needs write permission for both the workshop and the stock areas.
        O.Yaz("atolye", "atolye.yaz");
        O.Yaz("stok", "stok.yaz");
        var emir = Db.IsEmirleri.AsNoTracking().FirstOrDefault(x => x.Id == isEmriId)
            ?? throw Hata("İş emri bulunamadı.");
        // Only material rows with a positive shortage are used, and that shortage becomes the
        // requested quantity.
        var eksik = new AtolyeServisi(Db, O).MalzemeIhtiyaci(isEmriId)
            .Where(x => x.Eksik > 0).ToList();
        if (eksik.Count == 0)
            throw Hata("Bu iş emrinde eksik malzeme yok.");
        return Db.Islem(() =>
        {
            var sayi = 0;
            foreach (var x in eksik)
            {
                var urunId = x.Urun.Id;
                // The duplicate check is per work order and product, among open requests only. A
                // request for the same product opened by hand or from another source does not
                // block this one. Because Yeni saves each request, a later iteration in this loop
                // sees the requests created earlier.
                var zaten = Db.SatinAlmaTalepleri.Any(t =>
                    t.KaynakTur == "isemri" && t.KaynakId == isEmriId && t.UrunId == urunId
                    && Acik.Contains(t.Durum));
                if (zaten)
                    continue;
                // The date needed is the work order's start date, or its target delivery date if
                // there is no start date.
                Yeni(urunId, x.Eksik, x.Satir.DepoId, "isemri", isEmriId,
                    $"İş emri {emir.No}", emir.Baslangic ?? emir.HedefTeslim, "");
                sayi++;
            }
            return sayi;
        });
    }

    /// <summary>Stoğu min. altında olan ürünlere toplu talep açar.</summary>
    public int KritiktenTalep()
    {
        O.Yaz("stok", "stok.yaz");
        var st = new StokServisi(Db, O);
        var urunler = Db.Urunler.AsNoTracking().Where(u => u.Aktif && u.MinStok > 0).ToList();
        // The set of products with an open request is built once, before the loop. A product
        // appears at most once in urunler, so no duplicates arise inside the loop.
        var acik = Db.SatinAlmaTalepleri.AsNoTracking()
            .Where(x => Acik.Contains(x.Durum)).Select(x => x.UrunId).ToHashSet();
        return Db.Islem(() =>
        {
            var sayi = 0;
            foreach (var u in urunler)
            {
                if (acik.Contains(u.Id))
                    continue;
                var stok = st.Stok(u.Id);
                // For example, MinStok 10 and stock 4 gives a request for 6. Stock equal to the
                // minimum is skipped.
                if (stok >= u.MinStok)
                    continue;
                Yeni(u.Id, u.MinStok - stok, u.VarsayilanDepoId, "kritik", null, "Kritik stok", null, "");
                sayi++;
            }
            return sayi;
        });
    }

    /// <summary>Tükenme önerisinden toplu talep: (ürün, miktar, depo) listesi.</summary>
    public int OneridenTalep(IEnumerable<(int UrunId, decimal Miktar, int? DepoId)> l)
    {
        O.Yaz("stok", "stok.yaz");
        var acik = Db.SatinAlmaTalepleri.AsNoTracking()
            .Where(x => Acik.Contains(x.Durum)).Select(x => x.UrunId).ToHashSet();
        return Db.Islem(() =>
        {
            var sayi = 0;
            foreach (var (urunId, miktar, depoId) in l)
            {
                // acik.Add returns false for a product that already has an open request or that
                // appeared earlier in l. So if l lists a product twice, only its first entry is
                // used.
                if (miktar <= 0 || !acik.Add(urunId))
                    continue;
                // Math.Ceiling rounds fractional quantities up, so 2.3 becomes 3.
                Yeni(urunId, Math.Ceiling(miktar), depoId, "oneri", null,
                    "Satın alma önerisi (tüketim hızı)", null, "");
                sayi++;
            }
            return sayi;
        });
    }

    /// <summary>
    /// Talep durumunu değiştirir. Geçerli akış:
    /// Bekliyor → Onaylandı | Reddedildi | İptal; Onaylandı → Sipariş verildi | İptal;
    /// Sipariş verildi → Teslim alındı | İptal. Talebi açan, kendi talebini onaylayamaz
    /// (çok kullanıcılı firmada); tek kullanıcılıda kendi kendini onaylayarak geçen süreç bozulmaz.
    /// </summary>
    public void DurumDegistir(int id, TalepDurumu yeni,
        int? tedarikciId = null, int? belgeId = null, string not = "")
    {
        O.Yaz("stok", "stok.yaz");
        var t = Bul<SatinAlmaTalebi>(id, "Talep");
        // Cancelling is allowed from any of the three open states. The delivered, rejected and
        // cancelled states accept no change at all.
        bool gecerli = (t.Durum, yeni) switch
        {
            (TalepDurumu.Bekliyor, TalepDurumu.Onaylandi) => true,
            (TalepDurumu.Bekliyor, TalepDurumu.Reddedildi) => true,
            (TalepDurumu.Bekliyor or TalepDurumu.Onaylandi or TalepDurumu.SiparisVerildi, TalepDurumu.Iptal) => true,
            (TalepDurumu.Onaylandi, TalepDurumu.SiparisVerildi) => true,
            (TalepDurumu.SiparisVerildi, TalepDurumu.TeslimAlindi) => true,
            _ => false,
        };
        if (!gecerli)
            throw Hata($"\"{DurumAd(t.Durum)}\" durumundaki talep \"{DurumAd(yeni)}\" yapılamaz.");
        if (yeni is TalepDurumu.Onaylandi or TalepDurumu.Reddedildi)
        {
            // Both approving and rejecting are blocked for the requester, compared by full name,
            // but only while more than one active user exists. The acting user is recorded as
            // Onaylayan in both cases.
            if (t.TalepEden == O.Kullanici.AdSoyad
                && Db.Kullanicilar.Count(k => k.Aktif) > 1)
            {
                throw Hata("Kendi açtığınız talebi onaylayamazsınız; başka bir yetkili onaylamalı.");
            }
            t.Onaylayan = O.Kullanici.AdSoyad;
        }
        if (tedarikciId is { } ted)
        {
            // The supplier and the document are checked to exist before their ids are stored. The
            // document must also be a purchase document.
            Bul<Cari>(ted, "Tedarikçi");
            t.TedarikciCariId = ted;
        }
        if (belgeId is { } bel)
        {
            var b = Bul<Belge>(bel, "Alış belgesi");
            if (b.Tur != BelgeTuru.Alis)
                throw Hata("Yalnız alış belgesi bağlanabilir.");
            t.BelgeId = bel;
        }
        // A non-empty note is appended on a new line to the existing note, trimmed, and passed to
        // Temiz with a limit of 1000.
        if (not != "")
            t.Not = Temiz((t.Not + "\n" + not).Trim(), 1000);
        // The status is written only after every check above has passed, and then all changes are
        // saved together.
        t.Durum = yeni;
        Db.SaveChanges();
    }
}
