/*
 * Keeps a firm's farming records: fields, sowings on those fields, field operations such as
 * spraying or irrigation, harvests, farm subsidies and the cost of each sowing. Each public method
 * calls Gor or Yaz first, rejects bad input with throw Hata, then reads or changes rows through
 * Db. A sowing leaves Ekili either through HasatGir (to HasatEdildi) or through Iptal, and only
 * Ekili sowings accept edits, operations or harvests. Operations that use a stock input, and
 * harvests whose sowing has a product card, also post stock movements through a StokServisi built
 * on the same Db and O. Maliyet feeds both the harvest's stock valuation and the season cost
 * report.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Tarımsal işletmecilik: tarlalar, ekimler, işlemler (sulama–ilaçlama), hasat ve ekim maliyeti.</summary>
public sealed class TarimServisi : ServisTemeli
{
    public TarimServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Listing methods call Gor and changing methods call Yaz before touching data; MaliyetGor and
    /// SezonMaliyetleri pass a separate cost key to O instead.
    /// </summary>
    private void Gor() => O.Gor("tarim", "tarim.gor");
    private void Yaz() => O.Yaz("tarim", "tarim.yaz");

    /// <summary>İşlem türleri — tarımsal uygulama kayıtları.</summary>
    public static readonly string[] IslemTurleri =
    [
        "Toprak hazırlığı", "Ekim / dikim", "Gübreleme", "İlaçlama", "Sulama", "Çapa / bakım", "Budama", "Diğer",
    ];

    /// <summary>
    /// Every value other than Ekili and HasatEdildi, Iptal included, is shown as İptal.
    /// </summary>
    public static string DurumAd(EkimDurumu d) => d switch { EkimDurumu.Ekili => "Ekili", EkimDurumu.HasatEdildi => "Hasat edildi", _ => "İptal" };

    // ---------------------------------------------------------------- Tarla

    public Tarla TarlaKaydet(Tarla g)
    {
        Yaz();
        if (string.IsNullOrWhiteSpace(g.Ad)) throw Hata("Tarla adını yazın.");
        if (g.AlanDekar <= 0 || g.AlanDekar > 1_000_000m) throw Hata("Alanı (dekar) yazın.");
        if (g.YillikKiraKurus < 0) throw Hata("Kira eksi olamaz.");
        // A yearly rent is only accepted on a rented field, so owned fields keep a rent of zero.
        if (!g.Kiralik && g.YillikKiraKurus > 0) throw Hata("Kira bedeli yalnız kiralık tarlada girilir.");

        // Id 0 means insert: a blank Tarla is added and filled in below. Any other Id edits the
        // stored row returned by Bul.
        var t = g.Id == 0 ? Db.Tarlalar.Add(new Tarla()).Entity : Bul<Tarla>(g.Id, "Tarla");
        if (g.Id != 0)
        {
            // Küçültülürken ekili alan tutmalı.
            var ekili = EkiliAlan(t.Id);
            // A field cannot shrink below the area of its open sowings. For example, resizing to
            // 20 dekar fails while 30 dekar are still Ekili. Harvested and cancelled sowings do
            // not count.
            if (ekili > g.AlanDekar) throw Hata($"Tarlada {ekili:0.##} dekar ekili; alan bundan küçük olamaz.");
        }
        t.Ad = Temiz(g.Ad, 80);
        t.AdaParsel = Temiz(g.AdaParsel, 40);
        t.Konum = Temiz(g.Konum, 200);
        t.AlanDekar = g.AlanDekar;
        t.Kiralik = g.Kiralik;
        t.YillikKiraKurus = g.YillikKiraKurus;
        t.Aktif = g.Aktif;
        t.Not = Temiz(g.Not, 1000);
        Db.SaveChanges();
        return t;
    }

    public List<Tarla> Tarlalar(bool hepsi = false)
    {
        Gor();
        // With hepsi false only active fields are returned, sorted by name.
        return [.. Db.Tarlalar.AsNoTracking().Where(x => hepsi || x.Aktif).OrderBy(x => x.Ad)];
    }

    /// <summary>Tarladaki açık ekimlerin toplam alanı (dekar); <paramref name="haric"/> verilen ekim sayılmaz.</summary>
    private decimal EkiliAlan(int tarlaId, int? haric = null) => Db.Ekimler.AsNoTracking()
        .Where(x => x.TarlaId == tarlaId && x.Durum == EkimDurumu.Ekili && x.Id != (haric ?? 0)).Select(x => x.AlanDekar).ToList().Sum();

    // ---------------------------------------------------------------- Ekim

    public Ekim EkimKaydet(Ekim g)
    {
        Yaz();
        var bedava = Bul<Tarla>(g.TarlaId, "Tarla");
        if (!bedava.Aktif) throw Hata($"{bedava.Ad} pasif.");
        if (string.IsNullOrWhiteSpace(g.Urun)) throw Hata("Ürünü yazın.");
        if (g.AlanDekar <= 0) throw Hata("Ekili alanı (dekar) yazın.");
        // The sowing date may be today but not later than Bugun.
        if (g.EkimTarihi > Bugun) throw Hata("Ekim tarihi ileri olamaz.");
        if (g.HasatUrunId is int uid) Bul<Urun>(uid, "Hasat ürün kartı");

        // Açık ekimlerin toplam alanı tarla alanını aşamaz.
        var ekili = EkiliAlan(bedava.Id, g.Id == 0 ? null : g.Id);
        // When editing, the sowing's own stored area is excluded so it is not counted twice.
        // Example: on a 50-dekar field with 30 dekar of other open sowings, a request for 25 gives
        // 55 > 50, and the message reports 20 dekar free.
        if (ekili + g.AlanDekar > bedava.AlanDekar) throw Hata($"{bedava.Ad}: boş alan {bedava.AlanDekar - ekili:0.##} dekar.");

        // A new sowing takes its No from Db.SiradakiNo with the EK prefix. An edit keeps its
        // existing number.
        var e = g.Id == 0 ? Db.Ekimler.Add(new Ekim { No = Db.SiradakiNo("EK") }).Entity : Bul<Ekim>(g.Id, "Ekim");
        // Only a sowing still in Ekili may be changed; once harvested or cancelled, the record
        // stays as it is.
        if (e.Durum != EkimDurumu.Ekili) throw Hata("Kapanmış ekim değiştirilemez.");
        e.TarlaId = bedava.Id;
        e.Urun = Temiz(g.Urun, 60);
        e.Cesit = Temiz(g.Cesit, 60);
        // Sezon 0 means not set and falls back to the year of the sowing date.
        e.Sezon = g.Sezon == 0 ? g.EkimTarihi.Year : g.Sezon;
        e.EkimTarihi = g.EkimTarihi;
        e.AlanDekar = g.AlanDekar;
        e.HasatUrunId = g.HasatUrunId;
        e.Not = Temiz(g.Not, 1000);
        Db.SaveChanges();
        return e;
    }

    /// <summary>Hepsi yoksa yalnız ekili ekimler.</summary>
    public List<Ekim> Ekimler(bool hepsi = false)
    {
        Gor();
        // Newest sowings come first; with hepsi false, harvested and cancelled ones are left out.
        return [.. Db.Ekimler.AsNoTracking().Where(x => hepsi || x.Durum == EkimDurumu.Ekili)
            .OrderByDescending(x => x.EkimTarihi)];
    }

    // ---------------------------------------------------------------- Tarla işlemleri

    public List<TarlaIslem> Islemler(int ekimId)
    {
        Gor();
        // Operations on the same day are ordered by Id descending, so the later entry shows first.
        return [.. Db.TarlaIslemleri.AsNoTracking().Where(x => x.EkimId == ekimId).OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id)];
    }

    public List<Hasat> Hasatlar(int ekimId)
    {
        Gor();
        return [.. Db.Hasatlar.AsNoTracking().Where(x => x.EkimId == ekimId).OrderBy(x => x.Tarih)];
    }

    public TarlaIslem IslemEkle(int ekimId, string tur, DateOnly tarih, string aciklama,
        int? urunId = null, decimal miktar = 0, long maliyet = 0, int beklemeGun = 0)
    {
        Yaz();
        if (!IslemTurleri.Contains(tur)) throw Hata("İşlem türü geçersiz.");
        if (tarih > Bugun) throw Hata("İleri tarihli işlem girilemez.");
        // beklemeGun must be between 0 and 365. It is stored only for İlaçlama and set to 0 for
        // every other type.
        if (maliyet < 0 || miktar < 0 || beklemeGun is < 0 or > 365) throw Hata("Değerlerden biri geçersiz.");
        if (tur == "İlaçlama" && string.IsNullOrWhiteSpace(aciklama) && urunId is null)
            throw Hata("İlaçlamada ilacın adını yazın ya da stoktan seçin.");
        // A stock input needs a positive quantity and no manual cost, because its cost is computed
        // below from the stock average.
        if (urunId is not null && miktar <= 0) throw Hata("Stoktan kullanılan miktarı yazın.");
        if (urunId is not null && maliyet > 0) throw Hata("Stoklu girdinin maliyeti stoktan hesaplanır; ayrıca tutar girmeyin.");
        // Kilitli döneme geriye dönük uygulama kaydı girilmez.
        KilitDenetle(tarih);
        return Db.Islem(() =>
        {
            var e = Bul<Ekim>(ekimId, "Ekim");
            if (e.Durum != EkimDurumu.Ekili) throw Hata("Hasadı yapılmış / iptal ekime işlem girilmez.");
            // Only soil preparation may be dated before the sowing date.
            if (tarih < e.EkimTarihi && tur != "Toprak hazırlığı") throw Hata("İşlem ekimden önce olamaz (toprak hazırlığı hariç).");

            var i = new TarlaIslem
            {
                EkimId = e.Id, Tarih = tarih, Tur = tur, Aciklama = Temiz(aciklama, 300),
                UrunId = urunId, Miktar = miktar, MaliyetKurus = maliyet,
                BeklemeGun = tur == "İlaçlama" ? beklemeGun : 0,
            };

            // Stoktan seçilen girdi stoktan düşülür; maliyeti ortalama maliyetten hesaplanır, açıklama boşsa kartın adı yazılır.
            if (urunId is int id)
            {
                // Using a stock input also calls O.Yaz with the stock module and key before any
                // movement is posted.
                O.Yaz("stok", "stok.yaz");
                var svs = new StokServisi(Db, O);
                var girdi = Bul<Urun>(id, "Girdi");
                var ort = svs.OrtalamaMaliyet(girdi.Id);
                // Posts an UretimTuketim movement with a negative quantity at the product's
                // default depot, numbered with the TG prefix and priced at the current average.
                svs.Ekle(StokHareketTuru.UretimTuketim, girdi, svs.VarsayilanDepo(girdi), -miktar, Db.SiradakiNo("TG"), ort,
                    $"{e.No} {e.Urun} · {tur}");
                // Cost is the average times the quantity, rounded half away from zero. Example: an
                // average of 1250 kuruş and 2.5 units gives 3125.
                i.MaliyetKurus = (long)Math.Round(ort * (decimal)miktar, MidpointRounding.AwayFromZero);
                if (i.Aciklama == "") i.Aciklama = girdi.Ad;
            }

            Db.TarlaIslemleri.Add(i);
            Db.SaveChanges();
            return i;
        });
    }

    /// <summary>Ekimin en geç biten ilaçlama bekleme süresi; bekleme süreli ilaçlama yoksa null.</summary>
    public IlacBekleme? Bekleme(int ekimId)
    {
        // Bekleme does not call Gor itself; BeklemedekiEkimler and HasatGir call it after their
        // own checks.
        var e = Db.Ekimler.AsNoTracking().FirstOrDefault(x => x.Id == ekimId);
        if (e is null) return null;
        // Sprayings are loaded and then ordered in memory by their end date, Tarih plus
        // BeklemeGun, so the one ending last wins. Example: a spraying on day 1 with 21 days ends
        // on day 22, one on day 10 with 7 days ends on day 17, so the first is returned.
        var son = Db.TarlaIslemleri.AsNoTracking().Where(x => x.EkimId == ekimId && x.Tur == "İlaçlama" && x.BeklemeGun > 0)
            .ToList().OrderByDescending(x => x.Tarih.AddDays(x.BeklemeGun)).FirstOrDefault();
        return son is null ? null : new IlacBekleme(e, son.Aciklama, son.Tarih, son.Tarih.AddDays(son.BeklemeGun));
    }

    /// <summary>Hasat EDİLMEMİŞ ekimlerden bekleme süresi dolmayanlar.</summary>
    public List<IlacBekleme> BeklemedekiEkimler()
    {
        Gor();
        // Each open sowing is passed to Bekleme. Nulls are dropped, and only waits ending after
        // Bugun remain, soonest first.
        return [.. Db.Ekimler.AsNoTracking().Where(x => x.Durum == EkimDurumu.Ekili).Select(x => x.Id).ToList()
            .Select(Bekleme).OfType<IlacBekleme>().Where(x => x.HasatEnErken > Bugun).OrderBy(x => x.HasatEnErken)];
    }

    // ---------------------------------------------------------------- Hasat

    /// <summary>Hasat girer; <paramref name="son"/> işaretliyse ekim Hasat edildi'ye kapanır.</summary>
    public Hasat HasatGir(int ekimId, DateOnly tarih, decimal kg, long iscilik = 0, bool son = true, string not = "")
    {
        Yaz();
        if (kg <= 0) throw Hata("Hasat miktarını (kg) yazın.");
        if (iscilik < 0) throw Hata("İşçilik eksi olamaz.");
        if (tarih > Bugun) throw Hata("İleri tarihli hasat girilemez.");
        KilitDenetle(tarih);
        return Db.Islem(() =>
        {
            var e = Bul<Ekim>(ekimId, "Ekim");
            if (e.Durum != EkimDurumu.Ekili) throw Hata("Ekim kapalı.");
            if (tarih < e.EkimTarihi) throw Hata("Hasat ekimden önce olamaz.");
            // İlaçlama bekleme süresinden erken hasat yapılmaz.
            if (Bekleme(e.Id) is { } b && tarih < b.HasatEnErken)
                throw Hata($"İlaçlamanın hasat öncesi bekleme süresi dolmadı ({b.Ilac}, {Tarih.Yaz(b.Ilaclama)} → en erken {Tarih.Yaz(b.HasatEnErken)}).");

            // With son true the sowing closes as HasatEdildi; with son false it stays Ekili, so
            // later partial harvests can still be entered.
            var h = Db.Hasatlar.Add(new Hasat { EkimId = e.Id, Tarih = tarih, MiktarKg = kg, IscilikKurus = iscilik, Not = Temiz(not, 300) }).Entity;
            if (son) e.Durum = EkimDurumu.HasatEdildi;
            // The save comes before the stock step so that the AsNoTracking queries in Maliyet
            // include this harvest's kg and labour.
            Db.SaveChanges();

            // Hasat ürün kartı verilmişse ve stok yetkisi varsa hasat stoğa girer.
            if (e.HasatUrunId is int uid && O.ModulAcik("stok") && O.Var("stok.yaz"))
            {
                // The stock entry happens only when a product card is set and both the stock
                // module and the stock write key are present. Otherwise the harvest is still
                // recorded without it.
                var m = Maliyet(e);
                var svs = new StokServisi(Db, O);
                var urun = Bul<Urun>(uid, "Hasat ürün kartı");
                // Unit cost is the sowing's total cost over all kg harvested so far. Example:
                // 600,000 kuruş over 3,000 kg gives 200 per kg. It is 0 when no kg exist.
                svs.Ekle(StokHareketTuru.UretimGiris, urun, svs.VarsayilanDepo(urun), kg, Db.SiradakiNo("TH"),
                    m.HasatKg > 0 ? (long)Math.Round((decimal)m.Toplam / m.HasatKg, MidpointRounding.AwayFromZero) : 0,
                    $"{e.No} {e.Urun} hasadı");
                Db.SaveChanges();
            }

            // Logs the harvest under the sowing's No and notes when the sowing was closed.
            Db.Kaydet("tarim.hasat", "Ekim", e.No, $"{kg:0.##} kg{(son ? " · ekim kapandı" : "")}");
            return h;
        });
    }

    // ---------------------------------------------------------------- Tarım destekleri

    /// <summary>Destek türleri — ÇKS ödemelerinden bölge yatırımına kadar sık karşılaşılanlar.</summary>
    public static readonly string[] DestekTurleri =
    [
        "ÇKS mazot / gübre", "Fark ödemesi (prim)", "Sertifikalı tohum",
        "Hayvancılık / yem bitkisi", "TKDK / kırsal kalkınma hibesi", "Tarım sigortası (TARSİM) hasar", "Diğer",
    ];

    public static string DestekDurumAd(DestekDurumu d) => d switch
    {
        DestekDurumu.Basvuruldu => "Başvuruldu",
        DestekDurumu.Onaylandi => "Onaylandı",
        DestekDurumu.Odendi => "Ödendi",
        _ => "Reddedildi",
    };

    public TarimDestek DestekKaydet(TarimDestek g)
    {
        Yaz();
        // The season year must lie between 2000 and 2100.
        if (g.Sezon is < 2000 or > 2100) throw Hata("Sezon yılı geçersiz.");
        var tur = Temiz(g.Tur, 80);
        if (tur == "") throw Hata("Destek türünü seçin.");
        if (g.TarlaId is int tid) Bul<Tarla>(tid, "Tarla");
        if (g.BeklenenKurus < 0 || g.OdenenKurus < 0) throw Hata("Tutar eksi olamaz.");
        // Ödendi durumunda ödenen tutar ve ödeme tarihi zorunludur.
        if (g.Durum == DestekDurumu.Odendi && (g.OdenenKurus <= 0 || g.OdemeTarihi is null))
            throw Hata("Ödendi durumunda ödenen tutar ve ödeme tarihi girilmeli.");
        // Ödeme başvurudan önce olamaz.
        if (g.OdemeTarihi is { } od && od < g.BasvuruTarihi) throw Hata("Ödeme tarihi başvurudan önce olamaz.");

        // Id 0 adds a new record; any other Id edits the one returned by Bul.
        var d = g.Id == 0 ? Db.TarimDestekleri.Add(new TarimDestek()).Entity : Bul<TarimDestek>(g.Id, "Destek");
        d.Sezon = g.Sezon;
        d.Tur = tur;
        d.TarlaId = g.TarlaId;
        d.Urun = Temiz(g.Urun, 80);
        d.BasvuruTarihi = g.BasvuruTarihi;
        d.BasvuruNo = Temiz(g.BasvuruNo, 60);
        d.BeklenenKurus = g.BeklenenKurus;
        // Reddedilen dosyada «ödenen» kalırsa özette sanki para gelmiş gibi durur.
        d.OdenenKurus = g.Durum == DestekDurumu.Reddedildi ? 0 : g.OdenenKurus;
        d.OdemeTarihi = g.OdemeTarihi;
        d.Durum = g.Durum;
        d.Not = Temiz(g.Not, 1000);
        Db.SaveChanges();
        return d;
    }

    /// <summary>Sezonun destek kayıtları — tarihe göre.</summary>
    public List<TarimDestek> Destekler(int sezon)
    {
        Gor();
        return [.. Db.TarimDestekleri.AsNoTracking().Where(x => x.Sezon == sezon).OrderBy(x => x.BasvuruTarihi)];
    }

    /// <summary>Beklenen / alınan / kalan destek tutarları.</summary>
    public (long Beklenen, long Odenen, long Kalan) DestekOzeti(int sezon)
    {
        // Rejected records are left out of all three totals.
        var liste = Destekler(sezon).Where(x => x.Durum != DestekDurumu.Reddedildi).ToList();
        var beklenen = liste.Sum(x => x.BeklenenKurus);
        var odenen = liste.Sum(x => x.OdenenKurus);
        // Remaining counts only records not yet in Odendi, and is clamped at zero per record.
        // Example: expected 1,000,000 and paid 400,000 under Onaylandi adds 600,000. An
        // overpayment adds 0.
        var kalan = liste.Where(x => x.Durum != DestekDurumu.Odendi).Sum(x => Math.Max(0, x.BeklenenKurus - x.OdenenKurus));
        return (beklenen, odenen, kalan);
    }

    // ---------------------------------------------------------------- İptal

    public void Iptal(int ekimId, string neden)
    {
        Yaz();
        var e = Bul<Ekim>(ekimId, "Ekim");
        if (e.Durum != EkimDurumu.Ekili) throw Hata("Ekim zaten kapalı.");
        if (string.IsNullOrWhiteSpace(neden)) throw Hata("Nedeni yazın (dolu, kuraklık, sürüldü…).");
        e.Durum = EkimDurumu.Iptal;
        // The reason is appended to the existing note, and Trim strips stray spaces and dots at
        // both ends. Example: note "kuru" with reason "dolu" becomes "kuru · İptal: dolu".
        e.Not = Temiz((e.Not + " · İptal: " + neden).Trim(' ', '·'), 1000);
        Db.SaveChanges();
    }

    // ---------------------------------------------------------------- Maliyet

    private EkimMaliyet Maliyet(Ekim e)
    {
        // First throws if the sowing's field row is missing.
        var tarla = Db.Tarlalar.AsNoTracking().First(x => x.Id == e.TarlaId);
        // Input cost adds MaliyetKurus from every operation of the sowing, whether typed in by
        // hand or derived from stock.
        var girdi = Db.TarlaIslemleri.AsNoTracking().Where(x => x.EkimId == e.Id).Sum(x => x.MaliyetKurus);
        var hasat = Db.Hasatlar.AsNoTracking().Where(x => x.EkimId == e.Id).ToList();
        var isc = hasat.Sum(x => x.IscilikKurus);
        var kg = hasat.Sum(x => x.MiktarKg);
        // Yıllık kira × (bu ekimin alanı / tarlanın alanı).
        long kira = tarla.Kiralik && tarla.AlanDekar > 0 ? (long)Math.Round(tarla.YillikKiraKurus * e.AlanDekar / tarla.AlanDekar, MidpointRounding.AwayFromZero) : 0;
        var toplam = girdi + isc + kira;
        // Yield in kg per dekar is rounded to one decimal, so 2,500 kg on 10 dekar gives 250.0.
        // Cost per kg is rounded to whole kuruş. Both are null before any harvest.
        return new EkimMaliyet(e, tarla.Ad, girdi, isc, kira, toplam, kg,
            kg > 0 && e.AlanDekar > 0 ? Math.Round(kg / e.AlanDekar, 1) : null,
            kg > 0 ? (long)Math.Round((decimal)toplam / kg, MidpointRounding.AwayFromZero) : null);
    }

    /// <summary>Bir ekimin dosyası — girdi + işçilik + kira payı + verim.</summary>
    public EkimMaliyet MaliyetGor(int ekimId)
    {
        // Cost views are gated by the tarim.maliyet key rather than tarim.gor.
        O.Gor("tarim", "tarim.maliyet");
        return Maliyet(Bul<Ekim>(ekimId, "Ekim"));
    }

    public List<EkimMaliyet> SezonMaliyetleri(int sezon)
    {
        O.Gor("tarim", "tarim.maliyet");
        // Cancelled sowings are excluded. Each remaining sowing is costed separately in memory,
        // and the results are sorted by product.
        return [.. Db.Ekimler.AsNoTracking().Where(x => x.Sezon == sezon && x.Durum != EkimDurumu.Iptal).ToList()
            .Select(Maliyet).OrderBy(x => x.Ekim.Urun)];
    }

    /// <summary>Toplam / ekili / boş alan, açık ekim sayısı ve ilaç beklemesindeki ekim sayısı.</summary>
    public (decimal ToplamDekar, decimal AktifDekar, decimal Bos, int Acik, int Bekleme) Ozet()
    {
        Gor();
        // Total area counts only active fields, while sown area and the open count cover every
        // Ekili sowing.
        var alan = Db.Tarlalar.AsNoTracking().Where(x => x.Aktif).Select(x => x.AlanDekar).ToList().Sum();
        var ekili = Db.Ekimler.AsNoTracking().Where(x => x.Durum == EkimDurumu.Ekili).Select(x => x.AlanDekar).ToList();
        return (alan, ekili.Sum(), alan - ekili.Sum(), ekili.Count, BeklemedekiEkimler().Count);
    }

    /// <summary>Sezon raporu — iptal edilmemiş her ekimin dosyası.</summary>
    public RaporTablo SezonRaporu(int sezon)
    {
        // The columns match the row built below: eleven values per sowing, in the same order.
        var t = new RaporTablo
        {
            Baslik = $"{sezon} sezonu ekim maliyeti ve verim",
            AltBaslik = "Maliyet = girdi + hasat işçiliği + kiralık arazide kira payı",
            Sutunlar =
            [
                new("Ekim", SutunTuru.Metin, 1, false), new("Tarla", SutunTuru.Metin, 1, false), new("Ürün", SutunTuru.Metin, 1.2, false),
                new("Dekar", SutunTuru.Miktar, 1, true), new("Girdi", SutunTuru.Para, 1, true), new("İşçilik", SutunTuru.Para, 1, true),
                new("Kira payı", SutunTuru.Para, 1, true), new("Toplam", SutunTuru.Para, 1, true), new("Hasat kg", SutunTuru.Miktar, 1, true),
                new("Verim kg/da", SutunTuru.Miktar, 1, false), new("Kg maliyeti", SutunTuru.Para, 1, false),
            ],
        };
        // Product and variety are joined and trimmed, so an empty variety leaves no trailing
        // space.
        foreach (var x in SezonMaliyetleri(sezon))
            t.Satirlar.Add([x.Ekim.No, x.Tarla, (x.Ekim.Urun + " " + x.Ekim.Cesit).Trim(), x.Ekim.AlanDekar, x.Girdi, x.Iscilik,
                x.KiraPayi, x.Toplam, x.HasatKg, x.VerimKgDekar, x.KgMaliyet]);
        return t;
    }
}
