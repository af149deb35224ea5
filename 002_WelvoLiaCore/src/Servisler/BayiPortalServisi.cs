/*
 * Publishes a dealer catalogue to a remote dealer server and brings that server's dealer orders
 * into the local wholesale order flow. KatalogHazirla builds products and per-dealer prices from
 * local data, and YayinlaAsync sends them with a version number and the cancel-stage setting.
 * SiparisleriAlAsync pulls orders in batches after a stored cursor and opens each one through
 * ToptanServisi.SiparisAl. It then syncs cancel requests and writes back only the order states
 * that changed. Local BayiPortalSiparis rows link each portal order to its wholesale order and
 * remember the last state written. Each blocking method wraps its async version with arkaplan set
 * to false, so the server calls run inline on the calling thread.
 */
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Toptan'daki bayilerin sipariş verdiği yüz: ürünleri/fiyatları barındırma sunucusuna yayınlar,
/// orada gelen siparişi kendi cari/stok/sipariş akışında alır.
/// </summary>
public sealed class BayiPortalServisi : ServisTemeli
{
    /// <summary>
    /// Client for the remote dealer server; every portal read and write goes through it.
    /// </summary>
    private readonly IBayiSunucu _sunucu;

    /// <summary>
    /// The database and session go to the base class, which exposes them as Db and O.
    /// </summary>
    public BayiPortalServisi(FirmaDb db, Oturum o, IBayiSunucu sunucu) : base(db, o) => _sunucu = sunucu;

    /// <summary>
    /// Only active products of these types are candidates for the catalogue.
    /// </summary>
    private static readonly UrunTuru[] Satilabilir =
    {
        UrunTuru.TicariUrun, UrunTuru.Mamul, UrunTuru.SatisaHazir
    };

    /// <summary>
    /// View-permission check on the wholesale module, called first by the read-only entry points.
    /// </summary>
    private void Gor() => O.Gor("toptan", "toptan.gor");

    /// <summary>
    /// Returns the server's state as is; YayinlaAsync reads its Surum to pick the next version.
    /// </summary>
    public ByDurum Durum()
    {
        Gor();
        return _sunucu.Durum();
    }

    // ---------- Yayın ----------

    public const string KategoriAnahtar = "bayi.kategoriler";

    /// <summary>
    /// A missing or empty setting gives an empty list, which KatalogHazirla treats as no category
    /// limit.
    /// </summary>
    public List<string> Kategoriler() =>
        (Db.AyarAl(KategoriAnahtar) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

    /// <summary>
    /// Hangi kategorilerin bayiye gösterileceği. Boş liste = bütün ürünler.
    /// </summary>
    public void KategorilerYaz(IEnumerable<string> l)
    {
        // Needs the price write permission, not the general wholesale write permission.
        O.Yaz("toptan", "toptan.fiyat");
        // Entries are trimmed, blanks dropped and duplicates removed ignoring case, so " A, a ,B"
        // is stored as "A,B".
        var deger = string.Join(",", l.Select(x => x.Trim()).Where(x => x != "")
            .Distinct(StringComparer.CurrentCultureIgnoreCase));
        Db.AyarYaz(KategoriAnahtar, deger);
        // Audit entry; an empty value is logged as all products.
        Db.Kaydet(KategoriAnahtar, "Ayar", KategoriAnahtar, deger == "" ? "bütün ürünler" : deger);
        Db.SaveChanges();
    }

    /// <summary>
    /// Bayinin gördüğü stok etiketi: yok, az (en az stoğa inmiş) ya da var.
    /// </summary>
    public static string StokMetin(decimal stok, decimal min)
    {
        // Stock 0 or below is "yok"; with min 5, stock 3 or 5 is "az" and 6 is "var"; with min 0
        // any positive stock is "var".
        if (stok <= 0) return "yok";
        if (min > 0 && stok <= min) return "az";
        return "var";
    }

    /// <summary>
    /// Yayına gidecek ürünler ve bayi/ürün fiyatları. Yalnız en az bir bayiye fiyatı çıkan ürün gider.
    /// </summary>
    public (List<ByUrun> Urunler, List<ByFiyat> Fiyatlar) KatalogHazirla(IEnumerable<int> bayiCariler)
    {
        // Both the view permission and the price view permission are required.
        Gor();
        O.Gor("toptan", "toptan.fiyat");
        // Prices are resolved through the wholesale pricing rules, so the catalogue matches what
        // SiparisAl will charge.
        var fk = new ToptanServisi(Db, O);
        // Stok modülü kapalıysa stok bilgisi gönderilmiyor.
        var st = O.ModulAcik("stok") ? new StokServisi(Db, O) : null;

        // Read once before the query so the in-memory filter below uses one list.
        var kat = Kategoriler();
        // Kategori listesi boşsa sınır yok.
        var urunler = Db.Urunler.AsNoTracking()
            .Where(x => x.Aktif && Satilabilir.Contains(x.Tur))
            .OrderBy(x => x.Ad)
            .ToList()
            .Where(x => kat.Count == 0 || kat.Any(k =>
                string.Equals(k, x.Kategori, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();

        // Duplicate ids are dropped, and so are caris with no dealer condition, so a portal
        // account without terms gets no prices.
        var bayiler = bayiCariler.Distinct()
            .Where(c => Db.BayiKosullari.Any(x => x.CariId == c))
            .ToList();
        // One price row per dealer and product that has a positive price.
        var fiyatlar = new List<ByFiyat>();
        // Ids of products priced for at least one dealer; only these are published.
        var kullanilan = new HashSet<int>();
        foreach (var c in bayiler)
            foreach (var u in urunler)
            {
                // Looks up the price for quantity 1 only.
                var bulunan = fk.FiyatBul(c, u.Id, 1);
                // A product with no price for this dealer is left out for that dealer.
                if (bulunan.FiyatKurus <= 0) continue;
                // Net is list price less the discount percentage in kuruş, rounded away from zero:
                // 1001 at 50% gives 500.5, which becomes 501, and 10000 at 12.5% gives 8750.
                var net = (long)Math.Round(bulunan.FiyatKurus * (100 - bulunan.IskontoYuzde) / 100,
                    MidpointRounding.AwayFromZero);
                // Liste ve iskonto ayrı da gidiyor: bayi “aldığım fiyat kaç, piyasa kaç” görsün diye.
                fiyatlar.Add(new ByFiyat
                {
                    Cari = c, Urun = u.Id, Net = net,
                    Liste = bulunan.FiyatKurus, Iskonto = (double)bulunan.IskontoYuzde,
                    Kaynak = bulunan.Kaynak
                });
                // Recorded only after a price row was added, so unpriced products never reach the
                // product list.
                kullanilan.Add(u.Id);
            }

        // When the stock service is absent, stok is null, so Stok is sent empty and StokMiktar
        // null.
        var urunDto = urunler.Where(u => kullanilan.Contains(u.Id)).Select(u =>
        {
            // Stok bilinmiyorsa boş gider, “yok” demiyor.
            var stok = st?.Stok(u.Id);
            return new ByUrun
            {
                Id = u.Id,
                Kod = u.Kod,
                Ad = u.Ad,
                Birim = u.Birim,
                Kategori = u.Kategori,
                Kdv = u.KdvOran,
                Stok = stok is { } s ? StokMetin(s, u.MinStok) : "",
                StokMiktar = stok is { } s2 ? (double)s2 : null
            };
        }).ToList();
        // Products keep the name order from the query, and prices are grouped dealer by dealer.
        return (urunDto, fiyatlar);
    }

    /// <summary>
    /// Blocks on the async version with arkaplan false, so the server calls run on this thread.
    /// </summary>
    public BayiYayinOzet Yayinla() =>
        YayinlaAsync(false).GetAwaiter().GetResult();

    /// <summary>
    /// Portaldaki katalog: stok, fiyat, bayi. Sunucu çağrıları istenirse arka planda çalışır.
    /// </summary>
    public async Task<BayiYayinOzet> YayinlaAsync(bool arkaplan = true)
    {
        // Publishing needs the price write permission.
        O.Yaz("toptan", "toptan.fiyat");
        // In background mode the work goes to the thread pool; otherwise it runs at once and its
        // result is wrapped in a finished task.
        Task<T> Calis<T>(Func<T> islem) =>
            arkaplan ? Task.Run(islem) : Task.FromResult(islem());

        // Only accounts whose Aktif flag is 1 count as dealers for this publish.
        var bayiler = (await Calis(() => _sunucu.Hesaplar()))
            .Where(h => h.Aktif == 1).Select(h => h.Cari).ToList();
        // Stops before any catalogue work when no account is active.
        if (bayiler.Count == 0) throw Hata("Önce en az bir bayiye portal hesabı açın.");

        // Runs on the calling context because it uses Db, not the server.
        var (u, f) = KatalogHazirla(bayiler);

        // The server state is read only to learn its current version.
        var durum = await Calis(() => _sunucu.Durum());
        // Sürüm yerel saatten; sunucudaki sürümün gerisine düşmesin diye en az onun bir fazlası.
        var surum = Math.Max(new DateTimeOffset(Simdi).ToUnixTimeMilliseconds(), durum.Surum + 1);
        // The firm's cancel-stage setting goes with the catalogue, so the portal can decide when a
        // dealer may send a cancel request.
        var asama = IptalAsama();
        await Calis(() =>
        {
            // The lambda returns 0 only because Calis needs a result type.
            _sunucu.Yayinla(surum, u, f, asama);
            return 0;
        });
        // The log is written only after the server accepted the publish; if the publish throws,
        // nothing is logged or saved.
        Db.Kaydet("bayi.yayin", "BayiPortali", surum.ToString(),
            $"{u.Count} ürün, {f.Count} fiyat, {bayiler.Count} bayi");
        Db.SaveChanges();
        // Summary of version, product count, price count and dealer count.
        return new(surum, u.Count, f.Count, bayiler.Count);
    }

    // ---------- Bayiler (portal hesabı) ----------

    public List<ByHesap> Hesaplar()
    {
        // Reads the account list from the server, not from the local database.
        Gor();
        return _sunucu.Hesaplar();
    }

    /// <summary>
    /// Portal durumu ve hesap listesi arka planda birlikte okunur.
    /// </summary>
    public Task<(ByDurum Durum, List<ByHesap> Hesaplar)> OzetAsync()
    {
        Gor();
        // Both server calls run one after the other inside a single background task.
        return Task.Run(() => (_sunucu.Durum(), _sunucu.Hesaplar()));
    }

    /// <summary>Müşteri daveti süresi doldu mu? Süresi olmayan davet (eski kayıtlar) zaman aşımına uğramaz.</summary>
    public static bool DavetSuresiDoldu(ByHesap h, DateTime simdi) =>
        h.Kuruldu == 0 && h.DavetBitis > 0
            && DateTimeOffset.FromUnixTimeMilliseconds(h.DavetBitis).UtcDateTime < simdi.ToUniversalTime();

    /// <summary>
    /// Bayinin portal hesabını açar ya da günceller; sunucu bir davet ürettiyse onu döner. Sipariş
    /// verme ve stok görme ayrı ayrı seçilir.
    /// </summary>
    public string? HesapKaydet(int cariId, string eposta, bool siparisVerebilir, bool stokGoster, bool aktif,
        bool davetYenile = false) =>
        HesapKaydetAsync(cariId, eposta, siparisVerebilir, stokGoster, aktif, davetYenile, false).GetAwaiter().GetResult();

    /// <summary>
    /// The account is tied to a local cari, which must exist and have a dealer condition.
    /// </summary>
    public async Task<string?> HesapKaydetAsync(int cariId, string eposta, bool siparisVerebilir, bool stokGoster,
        bool aktif, bool davetYenile = false, bool arkaplan = true)
    {
        // Editing accounts needs the price write permission.
        O.Yaz("toptan", "toptan.fiyat");
        var c = Bul<Cari>(cariId, "Bayi");
        if (!Db.BayiKosullari.Any(x => x.CariId == cariId))
            throw Hata($"{c.Ad} için önce “Bayiler” bölümünde bayi koşulu tanımlayın.");
        // The address is trimmed to 190 characters and lowercased; the check after it only asks
        // for an @ and at least 5 characters.
        eposta = Temiz(eposta, 190).ToLowerInvariant();
        if (!eposta.Contains('@') || eposta.Length < 5) throw Hata("Bayinin e-posta adresini yazın.");
        var ad = c.Ad;
        // Server access type: "siparis" lets the dealer order, "gor" only lets them view.
        var yt = siparisVerebilir ? "siparis" : "gor";
        // The server returns a non-null string only when it produced an invitation.
        string? davet = arkaplan
            ? await Task.Run(() => _sunucu.Hesap(cariId, ad, eposta, yt, stokGoster, aktif, davetYenile))
            : _sunucu.Hesap(cariId, ad, eposta, yt, stokGoster, aktif, davetYenile);
        // The audit text shows the e-mail, the access type, a closed marker and whether an
        // invitation was issued.
        Db.Kaydet("bayi.hesap", "Cari", cariId.ToString(),
            $"{c.Ad} · {eposta} · {(siparisVerebilir ? "sipariş" : "görüntüleme")}{(aktif ? "" : " · kapalı")}" +
            (davet != null ? " · davet" : ""));
        Db.SaveChanges();
        return davet;
    }

    // ---------- İptal onayı ----------

    /// <summary>
    /// Bayinin iptal talebi gönderebileceği son aşama. Talep firma onaylamadan siparişi değiştirmez.
    /// </summary>
    public const string IptalAnahtar = "bayi.iptal_asama";

    /// <summary>Firmanın koyduğu aşama. Geçersizse varsayılan: firma onaylayana kadar.</summary>
    public string IptalAsama() =>
        Db.AyarAl(IptalAnahtar) is { } v && IptalAsamalari.Any(x => x.Kod == v) ? v : "alindi";

    /// <summary>
    /// Only codes listed in IptalAsamalari are accepted, so IptalAsama never has to fall back for a
    /// value written here.
    /// </summary>
    public void IptalAsamaYaz(string kod)
    {
        O.Yaz("toptan", "toptan.fiyat");
        if (!IptalAsamalari.Any(x => x.Kod == kod))
            throw Hata("İptal aşaması geçersiz.");
        Db.AyarYaz(IptalAnahtar, kod);
        Db.Kaydet(IptalAnahtar, "Ayar", IptalAnahtar, kod);
        Db.SaveChanges();
    }

    /// <summary>
    /// Order matters: each stage allows cancel requests later in the order's life than the one
    /// before it.
    /// </summary>
    public static readonly (string Kod, string Etiket)[] IptalAsamalari =
    {
        ("yok", "Bayi iptal talebi gönderemez"),
        ("alindi", "Firma onaylayana kadar (varsayılan)"),
        ("onaylandi", "Sevk başlayana kadar (onaylanmış dahil)")
    };

    // ---------- Sipariş alma ----------

    public const string AralikAnahtar = "bayi.aralik_sn";

    /// <summary>0 = otomatik çekme kapalı.</summary>
    public static int Aralik(FirmaDb db)
    {
        // A missing or non-numeric setting gives 60 seconds.
        if (!int.TryParse(db.AyarAl(AralikAnahtar), out var v)) return 60;
        // Zero or negative turns automatic fetching off; other values are clamped, so 10 becomes
        // 30 and 5000 becomes 3600.
        return v <= 0 ? 0 : Math.Clamp(v, 30, 3600);
    }

    /// <summary>
    /// Uses the same normalisation as Aralik, so the stored value reads back unchanged.
    /// </summary>
    public void AralikYaz(int sn)
    {
        O.Yaz("toptan", "toptan.yaz");
        // Zero or negative turns automatic fetching off; other values are clamped to 30–3600
        // seconds.
        var v = sn <= 0 ? 0 : Math.Clamp(sn, 30, 3600);
        Db.AyarYaz(AralikAnahtar, v.ToString());
        Db.Kaydet("bayi.aralik", "Ayar", AralikAnahtar, v == 0 ? "kapalı" : v + " sn");
        Db.SaveChanges();
    }

    /// <summary>
    /// Portalda bayinin siparişleri → firma kendi programında aynı siparişler. Risk üstüyse sipariş
    /// onaya düşüyor (ToptanServisi.SiparisAl).
    /// </summary>
    public BayiAlimOzet SiparisleriAl() =>
        SiparisleriAlAsync(false).GetAwaiter().GetResult();

    /// <summary>
    /// Sunucu çağrıları istenirse arka planda çalışır; siparişler 500'lük paketlerle, en çok 20 tur çekilir.
    /// </summary>
    public async Task<BayiAlimOzet> SiparisleriAlAsync(bool arkaplan = true)
    {
        // Needs the wholesale write permission because it creates orders.
        O.Yaz("toptan", "toptan.yaz");
        var svc = new ToptanServisi(Db, O);
        // Cursor holding the highest portal order id handled so far; it starts at 0 when unset.
        var son = long.TryParse(Db.AyarAl(SonAnahtar), out var v) ? v : 0L;
        int alinan = 0, reddedilen = 0;
        var hatalar = new List<string>();
        Task<T> Calis<T>(Func<T> islem) =>
            arkaplan ? Task.Run(islem) : Task.FromResult(islem());

        // İptal talepleri de sipariş paketiyle birlikte gelir.
        var iptalTalepleri = new List<ByIptalTalep>();

        // Page size expected from the server; a full page means more may be waiting.
        const int paketBoyu = 500;
        // Paket tam doluysa bir tur daha; en çok 20 tur.
        for (var tur = 0; tur < 20; tur++)
        {
        // Asks only for orders after the cursor.
        var paket = await Calis(() => _sunucu.Siparisler(son));
        // Replaced on each round, so the cancel requests handled below come from the last batch
        // fetched.
        iptalTalepleri = paket.IptalTalepleri;
        var siparisler = paket.Siparisler;
        // An empty batch ends the loop before the cursor is written.
        if (siparisler.Count == 0) break;
        foreach (var p in siparisler)
        {
            // Already linked orders only move the cursor, so a replayed batch never opens an order
            // twice.
            if (Db.BayiPortalSiparisleri.Any(x => x.PortalId == p.Id))
            {
                son = Math.Max(son, p.Id); continue;
            }
            // Yalnız gönderilmiş ya da zaten bize ait alınmış siparişler işlenir.
            var sahip = p.Durum == "alindi" && p.SahipBen;
            // Orders in any other state are passed over for good, because the cursor moves past
            // them.
            if (p.Durum != "gonderildi" && !sahip)
            {
                son = Math.Max(son, p.Id);
                continue;
            }
            // An order not yet owned is claimed on the server first; if the claim is refused, it
            // is skipped.
            var izinsiz = !sahip && !await Calis(() => _sunucu.Sahiplen(p.Id));
            if (izinsiz)
            {
                son = Math.Max(son, p.Id);
                continue;
            }
            // Dealer name used only in notification text, with a fallback when the cari is
            // missing.
            var bayi = Db.Cariler.AsNoTracking().Where(c => c.Id == p.Cari).Select(c => c.Ad).FirstOrDefault() ?? "Bayi";
            try
            {
                var beklenen = p.Toplam; // bayinin gördüğü toplam — aşağıda kontrol
                // The order is reopened with current local prices, and the portal id goes into the
                // order note.
                var snc = svc.SiparisAl(p.Cari,
                    p.Satirlar.Select(x => new SiparisSatir(x.Urun, x.Miktar)).ToList(),
                    $"Bayi portalı #{p.Id}" + (p.Aciklama != "" ? ": " + p.Aciklama : ""));
                // When the portal total differs from the recalculated total, both amounts are
                // added to the order note, capped at 1000 characters.
                if (snc.ToplamKurus != beklenen)
                    snc.Not = Temiz(snc.Not + $" · Portalda görünen {Para.Yaz(beklenen)}, güncel fiyatla {Para.Yaz(snc.ToplamKurus)} (KDV hariç).", 1000);
                // This link row stops the order being imported again and drives the state sync
                // below; an empty SonDurum means no state has been written yet.
                Db.BayiPortalSiparisleri.Add(new BayiPortalSiparis
                {
                    PortalId = p.Id, CariId = p.Cari, ToptanSiparisId = snc.Id, SonDurum = ""
                });
                // The notification key uses the portal id; a risk warning shows that the order
                // waits for approval.
                Bildir("bayi:siparis:" + p.Id, "bayi", "Yeni bayi siparişi",
                    $"{bayi} · {snc.No} · {Para.Yaz(snc.ToplamKurus)} (KDV hariç)"
                    + (snc.RiskUyari != "" ? " · onay bekliyor (risk limiti)" : ""));
                // Saved per order, so orders already handled stay saved even if a later order
                // throws.
                Db.SaveChanges();
                alinan++;
            }
            // İş kuralı hatasında sipariş açılamadı olarak kaydedilir; yetki ve bağlantı hataları yukarı gider.
            catch (IsKuraliHatasi u) when (u is not YetkiHatasi && u is not BaglantiHatasi)
            {
                // Drops the half-finished changes SiparisAl left in the context before the failure
                // row is added.
                Db.BekleyenleriAt(); // SiparisAl'ın yarım bıraktığı değişiklikler atılsın
                // A link row with no ToptanSiparisId marks the order as rejected; the state sync
                // below reports it to the portal.
                Db.BayiPortalSiparisleri.Add(new BayiPortalSiparis
                {
                    PortalId = p.Id, CariId = p.Cari, SonDurum = "", Hata = Temiz(u.Message, 300)
                });
                Bildir("bayi:siparis:" + p.Id, "bayi", "Bayi siparişi açılamadı", $"{bayi} · portal #{p.Id}: {Temiz(u.Message, 200)}");
                Db.SaveChanges();
                hatalar.Add($"Portal #{p.Id}: {u.Message}");
                reddedilen++;
            }
            // Reached on success and on business-rule failure; other exceptions leave the stored
            // cursor from the previous round, and the link rows already added keep those orders
            // from being reopened.
            son = Math.Max(son, p.Id);
        }
        Db.AyarYaz(SonAnahtar, son.ToString());
        Db.SaveChanges();
        // A batch shorter than 500 means the server has nothing more.
        if (siparisler.Count < paketBoyu) break;
        }

        // Cancel requests indexed by portal order id.
        var iptalBysi = iptalTalepleri.ToDictionary(x => x.Id);
        // Any locally pending request that the server no longer lists is cleared.
        foreach (var b in Db.BayiPortalSiparisleri.Where(x => x.IptalTalep != "" || x.IptalTalepAt != 0).ToList())
        {
            // Portaldan düştü (bayi talebi geri çekti): bekleyen talep de gitsin
            if (!iptalBysi.ContainsKey(b.PortalId))
            {
                b.IptalTalep = ""; b.IptalTalepAt = 0;
            }
        }
        foreach (var t in iptalTalepleri)
        {
            var b = Db.BayiPortalSiparisleri.FirstOrDefault(x => x.PortalId == t.Id);
            // Skipped when there is no link, the order was never opened, or this request time was
            // already recorded, so each request is notified once.
            if (b == null || b.ToptanSiparisId is null || b.IptalTalepAt == t.At) continue;
            b.IptalTalep = Temiz(t.Neden, 300);
            b.IptalTalepAt = t.At;
            var no = Db.ToptanSiparisleri.AsNoTracking().Where(x => x.Id == b.ToptanSiparisId).Select(x => x.No).FirstOrDefault() ?? "";
            var ad = Db.Cariler.AsNoTracking().Where(c => c.Id == b.CariId).Select(c => c.Ad).FirstOrDefault() ?? "Bayi";
            // The notification key includes the request time, so a new request on the same order
            // notifies again.
            Bildir($"bayi:iptal:{t.Id}:{t.At}", "bayi", "Bayi iptal talebi", $"{ad} · {no}: {b.IptalTalep}");
        }
        Db.SaveChanges();

        // Yalnız durumu değişen siparişler portala yazılır.
        var yaz = new List<ByDurumYaz>();
        // Every link row is loaded because each one may need a state update.
        var siparis = Db.BayiPortalSiparisleri.ToList();
        var ids = siparis.Where(b => b.ToptanSiparisId != null).Select(b => b.ToptanSiparisId!.Value).ToList();
        var ts = Db.ToptanSiparisleri.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionary(x => x.Id);
        var sonDurumlar = new Dictionary<long, string>();
        foreach (var b in siparis)
        {
            if (b.ToptanSiparisId is null)
            {
                // Açılamayan sipariş de portala bildirilsin: yoksa bayi “verildi” görüyordu.
                if (b.SonDurum != "reddedildi")
                {
                    // Failed imports are sent once as "reddedildi" with the error text; after that
                    // SonDurum matches and they are skipped.
                    yaz.Add(new(b.PortalId, "reddedildi", "", Temiz("Sipariş açılamadı: " + b.Hata, 480), null));
                    sonDurumlar[b.PortalId] = "reddedildi";
                }
                continue;
            }
            // If the linked wholesale order no longer exists, nothing is sent.
            if (!ts.TryGetValue(b.ToptanSiparisId.Value, out var x)) continue;
            var s = PortalDurum(x);
            // Unchanged states are not sent again.
            if (s == b.SonDurum) continue;
            yaz.Add(new(b.PortalId, s, x.No, Temiz(PortalNot(x), 480),
                s is "iptal" or "sevk_edildi" && b.IptalTalep != "" ? true : null));
            sonDurumlar[b.PortalId] = s;
        }

        // Daha önce durumu yazılmış siparişlerin güncellemeleri sayılır.
        var kanitliYazim = 0;
        // 500'lük parçalarla yazılıyor.
        for (var skip = 0; skip < yaz.Count; skip += 500)
        {
            // Writes go out in chunks of 500.
            var parca = yaz.Skip(skip).Take(500).ToList();
            await Calis(() => { _sunucu.DurumYaz(parca); return 0; });
            foreach (var x in parca)
            {
                // Each entry in yaz came from siparis, so the lookup always finds a row.
                var bs = siparis.First(y => y.PortalId == x.Id);
                // Counts updates for orders that had a state written before.
                if (bs.SonDurum != "" && bs.ToptanSiparisId != null) kanitliYazim++;
                // SonDurum changes only after the server accepted this chunk; a failed chunk
                // leaves its rows to be sent again next time.
                bs.SonDurum = sonDurumlar[x.Id];
                // The local request is cleared only when closing it went to the portal.
                if (x.IptalTalepKapat == true)
                {
                    bs.IptalTalep = ""; bs.IptalTalepAt = 0;
                }
            }
            // Saved per chunk, so chunks already accepted are not resent after a later failure.
            Db.SaveChanges();
        }

        // The log entry is written only when at least one order was imported or rejected.
        if (alinan + reddedilen > 0) Db.Kaydet("bayi.siparis_al", "BayiPortali", son.ToString(),
            $"{alinan} yeni, {reddedilen} reddedildi");
        Db.SaveChanges();
        return new(alinan, reddedilen, kanitliYazim, hatalar);
    }

    /// <summary>
    /// Setting key for the import cursor.
    /// </summary>
    public const string SonAnahtar = "bayi.son_siparis";

    /// <summary>
    /// Açık iptal talepleri; sevk edilmiş ya da iptal olmuş siparişler dışarıda, talep sırasına göre.
    /// </summary>
    public List<(BayiPortalSiparis, ToptanSiparis)> IptalTalepleri()
    {
        Gor();
        // Only requests on orders that were actually opened.
        var b = Db.BayiPortalSiparisleri.AsNoTracking()
            .Where(x => x.IptalTalep != "" && x.ToptanSiparisId != null)
            .ToList();
        var ids = b.Select(x => x.ToptanSiparisId!.Value).ToList();
        var ts = Db.ToptanSiparisleri.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionary(x => x.Id);
        // Requests whose wholesale order is missing, shipped or cancelled are dropped; the rest
        // are sorted by request time.
        return b
            .Where(x => ts.TryGetValue(x.ToptanSiparisId!.Value, out var s)
                && s.Durum is not (ToptanSiparisDurumu.Sevkedildi or ToptanSiparisDurumu.Iptal))
            .Select(x => (x, ts[x.ToptanSiparisId!.Value]))
            .OrderBy(x => x.Item1.IptalTalepAt)
            .ToList();
    }

    /// <summary>
    /// Bayinin iptal talebine firmanın kararı. Kabulde sipariş iptal edilir; red için gerekçe zorunlu,
    /// bayi bu notu görür. Karar portala yazılamazsa red geri alınır, talep açık kalır.
    /// </summary>
    public async Task IptalTalebiKarar(long portalId, bool kabul, string not, bool arkaplan = true)
    {
        // Deciding needs the wholesale write permission.
        O.Yaz("toptan", "toptan.yaz");
        var b = Db.BayiPortalSiparisleri.FirstOrDefault(x => x.PortalId == portalId)
            ?? throw Hata("Portal siparişi bulunamadı.");
        if (b.IptalTalep == "" || b.ToptanSiparisId is null)
            throw Hata("Bu sipariş için açık iptal talebi yok.");
        // Throws when the linked wholesale order is gone.
        var ts = Bul<ToptanSiparis>(b.ToptanSiparisId.Value, "Sipariş");
        not = Temiz(not, 400);
        // On acceptance the order is cancelled locally first, so PortalDurum below already gives
        // the cancelled state.
        if (kabul)
            new ToptanServisi(Db, O).Iptal(ts.Id, "Bayi talebi: " + b.IptalTalep + (not != "" ? " · " + not : ""));
        else if (not == "")
            throw Hata("Reddetme nedenini yazın; bayi bu notu görür.");
        // The message carries true, which closes the request on the portal.
        var s = PortalDurum(ts);
        var etiket = new ByDurumYaz(b.PortalId, s, ts.No,
            kabul ? Temiz(PortalNot(ts), 480) : "İptal talebi kabul edilmedi: " + not, true);
        var kayit = (kabul ? "kabul" : "red") + (not != "" ? ": " + not : "");
        // Kept so a rejection can be restored if the portal cannot be reached.
        var gercekTalep = b.IptalTalep;
        var gercekAt = b.IptalTalepAt;
        // The request is cleared and saved before the server call, so an accepted cancel stays
        // closed locally whatever happens next.
        b.IptalTalep = ""; b.IptalTalepAt = 0;
        Db.SaveChanges();
        try
        {
            if (arkaplan)
                await Task.Run(() => _sunucu.DurumYaz([etiket]));
            else
                _sunucu.DurumYaz([etiket]);
            // Recorded only after the server accepted the message, so a later sync does not send
            // it again.
            b.SonDurum = s;
            Db.Kaydet("bayi.iptal_karar", "ToptanSiparis", ts.No, kayit + " · portala yazıldı");
            Db.SaveChanges();
        }
        catch (BaglantiHatasi)
        {
            // After an accepted cancel, SonDurum stays old, so the next SiparisleriAlAsync sees a
            // changed state and sends "iptal".
            Db.Kaydet("bayi.iptal_karar", "ToptanSiparis", ts.No,
                kayit + (kabul ? " · portala sonraki kontrolde yazılacak" : " · portala iletilemedi, karar yeniden istenecek"));
            Db.SaveChanges();
            // Red sunucuya ulaşmadıysa talep aynen kalsın.
            if (!kabul)
            {
                // A rejection that never reached the portal restores the request, so it shows up
                // again for a decision.
                b.IptalTalep = gercekTalep;
                b.IptalTalepAt = gercekAt;
                Db.SaveChanges();
            }
            // The connection error still reaches the caller after the local state is settled.
            throw;
        }
    }

    /// <summary>
    /// The server call runs on the thread pool.
    /// </summary>
    public Task<List<ByKayit>> KayitlarAsync()
    {
        Gor();
        return Task.Run(() => _sunucu.Kayitlar());
    }

    /// <summary>Toptan sipariş → portal sipariş numarası.</summary>
    public Dictionary<int, long> PortalSiparisleri()
    {
        // Only orders that were actually opened; failed imports have no wholesale id.
        Gor();
        return Db.BayiPortalSiparisleri.AsNoTracking()
            .Where(x => x.ToptanSiparisId != null)
            .ToDictionary(x => x.ToptanSiparisId!.Value, x => x.PortalId);
    }

    /// <summary>
    /// Any state not listed, including cancelled, maps to "iptal"; a received order with a risk
    /// warning shows as waiting for approval.
    /// </summary>
    private static string PortalDurum(ToptanSiparis s) => s.Durum switch
    {
        ToptanSiparisDurumu.Alindi => s.RiskUyari != "" ? "onay_bekliyor" : "alindi",
        ToptanSiparisDurumu.Onaylandi => "onaylandi",
        ToptanSiparisDurumu.KismiSevk => "kismi_sevk",
        ToptanSiparisDurumu.Sevkedildi => "sevk_edildi",
        _ => "iptal"
    };

    /// <summary>
    /// Portala giden not: iptal nedeni ya da risk limiti yüzünden bekleyen onay.
    /// </summary>
    private static string PortalNot(ToptanSiparis s) =>
        s.Durum == ToptanSiparisDurumu.Iptal || s.IptalNedeni != "" ? s.IptalNedeni
        : s.RiskUyari != "" && s.Durum == ToptanSiparisDurumu.Alindi ? "Firma onayı bekliyor."
        : "";
}
