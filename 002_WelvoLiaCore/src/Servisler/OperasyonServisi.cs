/*
 * Builds the daily operations views: an attention list across modules, FIFO stock aging with a
 * report table, purchase suggestions from past consumption, a scrap analysis and a weekly workshop
 * load plan. Each public method reads through Db with AsNoTracking, brings rows into memory and
 * aggregates there. Products are resolved from Urunler dictionaries, and values come from
 * StokServisi.OrtalamaMaliyet. KontrolKulesi gates each section with Acik and borrows counts from
 * StokServisi, SahaServisi and GorevServisi. KapasiteYaz stores a per-workshop setting that
 * Kapasite and KapasitePlani later read back. Only KapasiteYaz calls SaveChanges.
 */
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Guvenlik;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// İşletme günlük kararı: kontrol kulesi (her modülde tek dönüş noktası),
/// stok yaşlandırma (ölü stok), tüketimden satın alma önerisi,
/// fire / fazla sarfiyat analizi, atölye kapasite planı.
/// Kapasite yazımı dışında hepsi salt okuma.
/// </summary>
public sealed class OperasyonServisi : ServisTemeli
{
    public OperasyonServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Both checks must pass: the module has to be on for the session and the user has to hold the
    /// permission. KontrolKulesi relies on this so that hidden modules add no rows.
    /// </summary>
    private bool Acik(string modul, string yetki) => O.ModulAcik(modul) && O.Var(yetki);

    /// <summary>Bütün modüllerden "şu an dikkat isteyen" sayıları. Her satır Ekran ile oraya atlar;
    /// kullanıcının görmediği modüldeki madde listelenmez.</summary>
    public List<KuleSatir> KontrolKulesi()
    {
        // The date and time are read once so that every count in this call compares against the
        // same moment.
        var l = new List<KuleSatir>();
        var b = Bugun;
        var s = Simdi;

        void Kda(string alan, string sev, int n, string metin, string ekran)
        {
            // Zero counts are dropped, so a quiet module adds nothing and an empty list means
            // nothing needs attention.
            if (n > 0) l.Add(new KuleSatir(alan, sev, metin, n, ekran));
        }

        if (Acik("atolye", "atolye.gor"))
        {
            // Teslim tarihi geçmiş, daha bitmemiş iş emri.
            var ie = Db.IsEmirleri.AsNoTracking().Where(x => x.Durum != IsEmriDurumu.TeslimEdildi && x.Durum != IsEmriDurumu.Iptal)
                .Select(x => new { x.HedefTeslim, x.Durum }).ToList();
            Kda("Atölye", "kritik", ie.Count(x => x.HedefTeslim < b && x.Durum != IsEmriDurumu.Hazir), "teslim tarihi geçmiş iş emri", "atolye/isemirleri");
            Kda("Atölye", "uyari", ie.Count(x => x.HedefTeslim == b), "bugün teslim edilecek iş emri", "atolye/isemirleri");
            Kda("Atölye", "bilgi", ie.Count(x => x.Durum == IsEmriDurumu.Kontrolde), "kalite kontrolde bekleyen iş emri", "atolye/isemirleri");
            Kda("Atölye", "uyari", ie.Count(x => x.Durum == IsEmriDurumu.Hazir), "hazır, teslim edilmemiş iş emri", "atolye/isemirleri");
            Kda("Sipariş", "kritik", Db.Siparisler.AsNoTracking().Count(x => x.TeslimTarihi < b && x.Durum != SiparisDurumu.TeslimEdildi && x.Durum != SiparisDurumu.Iptal),
                "teslim tarihi geçmiş sipariş", "atolye/siparisler");
        }

        if (Acik("stok", "stok.gor"))
        {
            Kda("Stok", "uyari", new StokServisi(Db, O).KritikStoklar().Count, "kritik seviyenin altındaki ürün", "stok/kritik");
            var talep = Db.SatinAlmaTalepleri.AsNoTracking()
                .Where(x => x.Durum == TalepDurumu.Bekliyor || x.Durum == TalepDurumu.Onaylandi || x.Durum == TalepDurumu.SiparisVerildi)
                .Select(x => new { x.Durum, x.Zaman, x.IhtiyacTarihi }).ToList();
            // A pending request counts only if it was created more than two days before now.
            // Example: one created three days ago is counted, one created yesterday is not.
            Kda("Satın alma", "uyari", talep.Count(x => x.Durum == TalepDurumu.Bekliyor && x.Zaman < s.AddDays(-2)), "2 günden uzun onay bekleyen talep", "stok/talepler");
            // This covers every open status, not just pending. Requests with no need date are
            // skipped by the pattern match.
            Kda("Satın alma", "kritik", talep.Count(x => x.IhtiyacTarihi is { } t && t < b), "ihtiyaç tarihi geçmiş açık talep", "stok/talepler");
        }

        if (Acik("makine", "makine.gor"))
        {
            Kda("Makine", "uyari", Db.Makineler.AsNoTracking().Count(x => x.Aktif && x.SonrakiBakim < b), "bakımı gecikmiş makine", "makine/bakim");
            Kda("Makine", "kritik", Db.Makineler.AsNoTracking().Count(x => x.Aktif && x.Durum == MakineDurumu.Arizali), "arızalı makine", "makine/bakim");
            Kda("Makine", "uyari", Db.Zimmetler.AsNoTracking().Count(x => x.Bitis == null && x.BeklenenIade < b), "iade tarihi geçmiş zimmet", "makine/zimmetler");
        }

        // One SahaServisi instance is shared by the delivery, lot and vehicle sections below.
        var saha = new SahaServisi(Db, O);
        // Deliveries are shown if any of three modules is open, not one specific module.
        if (Acik("atolye", "atolye.gor") || Acik("santiye", "santiye.gor") || Acik("stok", "stok.gor"))
        {
            var tes = saha.Teslimatlar(false);
            Kda("Teslimat", "kritik", tes.Count(x => x.Durum == TeslimatDurumu.Sorunlu), "sorunlu teslimat", "operasyon/teslimat");
            // Problem deliveries are left out here so they are not counted again in the overdue
            // row.
            Kda("Teslimat", "uyari", tes.Count(x => x.PlanTarihi is { } t && t < b && x.Durum != TeslimatDurumu.Sorunlu), "planlanan tarihi geçmiş teslimat", "operasyon/teslimat");
            Kda("Teslimat", "bilgi", tes.Count(x => x.PlanTarihi == b), "bugün planlı teslimat", "operasyon/teslimat");
        }
        if (Acik("stok", "stok.gor"))
        {
            var skt = saha.SktYaklasan(30);
            // A negative KalanGun means the lot has already expired; zero and above fall into the
            // warning row on the next line.
            Kda("Stok", "kritik", skt.Count(x => x.KalanGun < 0), "son kullanma tarihi geçmiş lot", "operasyon/lot");
            Kda("Stok", "uyari", skt.Count(x => x.KalanGun >= 0), "30 gün içinde son kullanma tarihi dolacak lot", "operasyon/lot");
        }
        if (Acik("makine", "makine.gor"))
            Kda("Araç", "uyari", saha.AracRaporu(b, b).Sum(x => x.Yaklasan.Count), "30 gün içinde bitecek sigorta / muayene / vergi", "operasyon/filo");

        var gorev = new GorevServisi(Db, O);
        var gb = gorev.Listele(new GorevFiltre(Geciken: true));
        // Unlike the sections above, this count is not gated by Acik here.
        Kda("Görev", "uyari", gb.Count, "son tarihi geçmiş görev", "gorevler");

        var sira = new Dictionary<string, int> { ["kritik"] = 0, ["uyari"] = 1, ["bilgi"] = 2 };
        // Rows are sorted by severity, critical first, then by descending count. Each Kda call
        // above uses one of these three keys, and any other value would throw on lookup.
        return l.OrderBy(x => sira[x.Seviye]).ThenByDescending(x => x.Sayi).ToList();
    }

    /// <summary>
    /// Ölü stok ve bayat lotlar. FIFO: çıkış yaparken en eski giriş düşülür; kalan her giriş
    /// yaşlandırmada bir katman olur.
    /// </summary>
    public List<YaslandirmaSatir> StokYaslandirma(int? depoId = null)
    {
        // The access check on O runs before anything is read.
        O.Gor("stok", "stok.gor");
        var st = new StokServisi(Db, O);
        var b = Bugun;
        var q = Db.StokHareketleri.AsNoTracking();
        if (depoId is { } d) q = q.Where(x => x.DepoId == d);
        // Rows are grouped in memory after loading. Tur is projected but not used below.
        var hareketler = q
            .Select(x => new { x.UrunId, x.Zaman, x.Miktar, x.Tur })
            .ToList().GroupBy(x => x.UrunId);
        var urunler = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id);
        var sonuc = new List<YaslandirmaSatir>();
        foreach (var g in hareketler)
        {
            // Movements of products missing from Urunler are skipped.
            if (!urunler.TryGetValue(g.Key, out var u)) continue;
            // FIFO katmanları (giriş tarihi, miktar).
            var katman = new LinkedList<(DateOnly T, decimal Miktar)>();
            // Outflow that found no layer to take from is held here as a deficit, so the next
            // inflow pays it off before forming a layer. Example: in 10, out 15 leaves no layers
            // and a deficit of 5; a later in 8 clears the deficit and leaves a layer of 3.
            decimal disarda = 0;
            foreach (var h in g.OrderBy(x => x.Zaman))
            {
                var t = DateOnly.FromDateTime(h.Zaman);
                if (h.Miktar > 0)
                {
                    var kalan = h.Miktar;
                    if (disarda > 0)
                    {
                        var digerY = Math.Min(disarda, kalan);
                        disarda -= digerY; kalan -= digerY;
                    }
                    // Layers are appended in time order, so First is always the oldest remaining
                    // inflow.
                    if (kalan > 0) katman.AddLast((t, kalan));
                }
                else
                {
                    // A zero quantity also lands in this branch and changes nothing, because tuket
                    // is 0.
                    var tuket = -h.Miktar;
                    while (tuket > 0 && katman.First is { } first)
                    {
                        var y = Math.Min(tuket, first.Value.Miktar);
                        tuket -= y;
                        // A fully used layer is removed; otherwise it is replaced with its reduced
                        // quantity and keeps its original date.
                        if (first.Value.Miktar - y <= 0) katman.RemoveFirst();
                        else first.Value = (first.Value.T, first.Value.Miktar - y);
                    }
                    disarda += tuket;
                }
            }
            var elde = katman.Sum(x => x.Miktar);
            // Products with no stock left, or with only a deficit, produce no row.
            if (elde <= 0) continue;
            // Ages are whole days counted from today, and both bounds are inclusive. The
            // int.MinValue lower bound puts future-dated layers in the first bucket. Example:
            // today is day 100 and a layer is from day 40, so its age is 60 and it goes in 31–90.
            decimal Aralik(int a, int z) => katman.Where(x =>
            {
                var gun = b.DayNumber - x.T.DayNumber;
                return gun >= a && gun <= z;
            }).Sum(x => x.Miktar);
            // The null-forgiving access is reached only when elde > 0, which needs at least one
            // layer.
            var enEski = b.DayNumber - katman.First!.Value.T.DayNumber;
            // Değer ağırlıklı ortalama maliyetle.
            sonuc.Add(new(u.Id, u.Ad, u.Birim, elde,
                Aralik(int.MinValue, 30), Aralik(31, 90), Aralik(91, 180), Aralik(181, 365), Aralik(366, int.MaxValue),
                (long)Math.Round(elde * st.OrtalamaMaliyet(u.Id), MidpointRounding.AwayFromZero), enEski));
        }
        // The oldest stock comes first; ties are broken by the higher value.
        return sonuc
            .OrderByDescending(x => x.EnEskiGun)
            .ThenByDescending(x => x.DegerKurus)
            .ToList();
    }

    public RaporTablo YaslandirmaRaporu(int? depoId = null)
    {
        var t = new RaporTablo { Baslik = "Stok yaşlandırma (FIFO)", Sutunlar = new()
        {
            new("Ürün", SutunTuru.Metin, 2), new("Birim", SutunTuru.Metin, 1), new("Elde", SutunTuru.Miktar, 1),
            new("0–30 gün", SutunTuru.Miktar, 1), new("31–90", SutunTuru.Miktar, 1), new("91–180", SutunTuru.Miktar, 1),
            new("181–365", SutunTuru.Miktar, 1), new("365+", SutunTuru.Miktar, 1), new("Değer", SutunTuru.Para, 1, Toplanir: true), new("En eski (gün)", SutunTuru.Sayi, 1)
        }};
        // The order of the object array must match the column order defined above.
        foreach (var x in StokYaslandirma(depoId))
            t.Satirlar.Add(new object[] { x.Urun, x.Birim, x.Miktar, x.G0_30, x.G31_90, x.G91_180, x.G181_365, x.G365Ustu, x.DegerKurus, x.EnEskiGun });
        t.Not = "FIFO varsayımı: çıkışlar en eski girişten düşülür. Değer ağırlıklı ortalama maliyetle hesaplanır.";
        return t;
    }

    /// <summary>
    /// Tüketimden satın alma önerisi: son <paramref name="gun"/> günün tüketimi → günlük tüketim →
    /// (tedarik + kapsam) gün için gereken miktar, en az min-stok; artı açık iş emri ayırmaları.
    /// Hedef + ayrılan − elde farkı "önerilen" olur. Min-stok 0 olsa da tüketim varsa öneri çıkar.
    /// </summary>
    public List<OneriSatir> SatinAlmaOnerisi(int gun = 90, int tedarikGun = 7, int kapsamGun = 30)
    {
        O.Gor("stok", "stok.gor");
        // The ranges are checked before any query, so a bad argument reads nothing.
        if (gun < 7 || gun > 730 || tedarikGun < 0 || tedarikGun > 365 || kapsamGun < 1 || kapsamGun > 365)
            throw Hata("Gün değerleri geçersiz (dönem 7–730, tedarik 0–365, kapsam 1–365).");
        var st = new StokServisi(Db, O);
        var bas = Simdi.AddDays(-gun);
        // Ters kaydı olan hareketler sayılmaz. Sonuç = toplam tüketilen (pozitif); öneri bunu gün'e böler.
        var tuketilen = Db.StokHareketleri.AsNoTracking()
            .Where(x => x.Zaman >= bas && Tuketim.Contains(x.Tur) && x.TersKayitId == null)
            .Select(x => new { x.UrunId, x.Miktar })
            .ToList()
            .GroupBy(x => x.UrunId)
            .ToDictionary(x => x.Key, x => -x.Sum(y => y.Miktar));
        var acik = Db.SatinAlmaTalepleri.AsNoTracking()
            .Where(x => x.Durum == TalepDurumu.Bekliyor || x.Durum == TalepDurumu.Onaylandi || x.Durum == TalepDurumu.SiparisVerildi)
            .Select(x => x.UrunId).ToHashSet();
        var tedarik = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var sonuc = new List<OneriSatir>();
        foreach (var u in Db.Urunler.AsNoTracking().Where(x => x.Aktif).ToList())
        {
            // A net non-positive total becomes zero. Example: 180 consumed over 90 days gives a
            // daily rate of 2.
            var gunluk = Math.Round(Math.Max(0, tuketilen.GetValueOrDefault(u.Id)) / gun, 4);
            var ayrilan = st.Ayrilan(u.Id);
            // Products with no consumption, no minimum and no reservation are skipped before the
            // stock is read.
            if (gunluk == 0 && u.MinStok == 0 && ayrilan == 0) continue;
            var stok = st.Stok(u.Id);
            // The target is the larger of the minimum and the consumption over lead time plus
            // cover. Example: 2 × (7 + 30) = 74, against a minimum of 50, gives a target of 74.
            var hedef = Math.Max(u.MinStok, Math.Ceiling(gunluk * (tedarikGun + kapsamGun)));
            // Reserved quantity is added and stock on hand is subtracted. Example: 74 + 10 − 40 =
            // 44. Zero or less means no suggestion.
            var miktar = Math.Ceiling(hedef + ayrilan - stok);
            if (miktar <= 0) continue;
            var gerekce = new List<string>();
            if (gunluk > 0) gerekce.Add($"günde ~{gunluk:0.##} {u.Birim} tüketim, {tedarikGun}+{kapsamGun} gün");
            if (u.MinStok > 0) gerekce.Add($"min stok {u.MinStok:0.##}");
            if (ayrilan > 0) gerekce.Add($"iş emirlerine ayrılan {ayrilan:0.##}");
            sonuc.Add(new(u.Id, u.Ad, u.Birim, stok, ayrilan, gunluk, u.MinStok, hedef, miktar,
                u.TedarikciCariId, u.TedarikciCariId is { } c ? tedarik.GetValueOrDefault(c, "") : "",
                u.VarsayilanDepoId, string.Join(", ", gerekce), acik.Contains(u.Id)));
        }
        // Products without an open request come first, because false sorts before true. A product
        // with no supplier has an empty name, so it sorts ahead of named suppliers.
        return sonuc.OrderBy(x => x.AcikTalepVar).ThenBy(x => x.Tedarikci).ThenBy(x => x.Urun).ToList();
    }

    /// <summary>Dönemdeki fire hareketleri ile hedef teslimi döneme düşen iş emirlerinin, hareketi
    /// yazılmamış fireleri; tüketime oranı ve maliyeti.</summary>
    public List<FireSatir> FireAnalizi(DateOnly bas, DateOnly bit)
    {
        O.Gor("stok", "stok.gor");
        if (bit < bas) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // The end is exclusive at midnight after bit, so the whole last day is included.
        var b0 = bas.ToDateTime(TimeOnly.MinValue); var b1 = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var s = Db.StokHareketleri.AsNoTracking().Where(x => x.Zaman >= b0 && x.Zaman < b1 && x.TersKayitId == null
            && (x.Tur == StokHareketTuru.Fire || Tuketim.Contains(x.Tur)))
            .Select(x => new { x.UrunId, x.Tur, x.Miktar, x.IsEmriId }).ToList();
        // Fire hareketi yazılmış iş emri malzemesi, iş emri firesinden ikinci kez sayılmaz.
        var fireHareketliIe = s.Where(x => x.Tur == StokHareketTuru.Fire && x.IsEmriId is not null)
            .Select(x => (x.IsEmriId!.Value, x.UrunId)).ToHashSet();
        // Orders are picked by target delivery date, so orders without one are never included.
        var ieTarih = Db.IsEmirleri.AsNoTracking()
            .Where(x => x.HedefTeslim >= bas && x.HedefTeslim <= bit)
            .Select(x => x.Id).ToList();
        var fireBir = Db.IsEmriMalzemeleri.AsNoTracking().Where(x => ieTarih.Contains(x.IsEmriId) && x.Fire > 0)
            .Select(x => new { x.IsEmriId, x.UrunId, x.Fire })
            .ToList().Where(x => !fireHareketliIe.Contains((x.IsEmriId, x.UrunId))).ToList();
        var fireBirDic = fireBir.GroupBy(x => x.UrunId).ToDictionary(x => x.Key, x => x.Sum(y => y.Fire));
        var st = new StokServisi(Db, O);
        var urunler = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id);
        var idler = s.Select(x => x.UrunId).Concat(fireBirDic.Keys).Distinct();
        var sonuc = new List<FireSatir>();
        foreach (var id in idler)
        {
            if (!urunler.TryGetValue(id, out var u)) continue;
            // Scrap movements are stored as negative amounts and negated here, then added to the
            // material-line scrap that has no matching movement.
            var tuketen = -s.Where(x => x.UrunId == id && x.Tur == StokHareketTuru.Fire).Sum(x => x.Miktar)
                + fireBirDic.GetValueOrDefault(id);
            if (tuketen <= 0) continue;
            // The remaining rows in s are consumption-type movements, negated to give the amount
            // used.
            var uretim = -s.Where(x => x.UrunId == id && x.Tur != StokHareketTuru.Fire).Sum(x => x.Miktar);
            // The rate is scrap as a share of use plus scrap, rounded to one decimal: 90 used and
            // 10 scrapped gives 10.0. If the denominator is not positive, the rate is 100.
            sonuc.Add(new(id, u.Ad, u.Birim, uretim, tuketen,
                uretim + tuketen > 0 ? Math.Round(tuketen * 100 / (uretim + tuketen), 1) : 100, (long)Math.Round(tuketen * st.OrtalamaMaliyet(id), MidpointRounding.AwayFromZero)));
        }
        return sonuc.OrderByDescending(x => x.FireMaliyetKurus).ToList();
    }

    /// <summary>Stoku tüketimle düşüren hareket türleri.</summary>
    private static readonly StokHareketTuru[] Tuketim =
        { StokHareketTuru.SatisCikis, StokHareketTuru.UretimTuketim, StokHareketTuru.SantiyeTuketim };

    // ---- Atölye kapasite planı ------------------------------------------------------

    /// <summary>Atölyenin aynı anda taşıyabileceği iş sayısı; tanımsızsa 0.</summary>
    public int Kapasite(int atolyeId) => int.TryParse(Db.AyarAl($"kapasite:atolye:{atolyeId}", ""), out var x) ? x : 0;

    public void KapasiteYaz(int atolyeId, int esZamanliIs)
    {
        O.Yaz("atolye", "atolye.yaz");
        // The lookup result is discarded; the call is made for the workshop id check before
        // anything is written.
        Bul<Atolye>(atolyeId, "Atölye");
        // Validation comes before AyarYaz, so a rejected value leaves no setting and no log entry.
        if (esZamanliIs is < 0 or > 10000) throw Hata("Kapasite 0–10000 arası olmalı (0 = tanımsız).");
        Db.AyarYaz($"kapasite:atolye:{atolyeId}", esZamanliIs.ToString());
        Db.Kaydet("atolye.kapasite", "Atolye", atolyeId.ToString(), $"aynı anda {esZamanliIs} iş");
        // The setting and the log entry are saved together in one call.
        Db.SaveChanges();
    }

    /// <summary>Haftalar itibarıyla açık iş emri. Hafta, Pazartesi'den başlar. Bir iş emrinin
    /// başlangıcı yoksa bugün, hedef teslimi yoksa başlangıcı (o da yoksa bugün) sayılır.</summary>
    public List<KapasiteHafta> KapasitePlani(int hafta = 8)
    {
        O.Gor("atolye", "atolye.gor");
        hafta = Math.Clamp(hafta, 1, 52);
        // This finds Monday of the current week: Sunday (0) goes back 6 days, Monday goes back 0,
        // and Wednesday (3) goes back 2.
        var bas = Bugun.AddDays(-(((int)Bugun.DayOfWeek + 6) % 7));
        var ie = Db.IsEmirleri.AsNoTracking()
            .Where(x => x.AtolyeId != null && x.Durum != IsEmriDurumu.TeslimEdildi && x.Durum != IsEmriDurumu.Iptal && x.Durum != IsEmriDurumu.Hazir)
            .Select(x => new { x.AtolyeId, x.Baslangic, x.HedefTeslim }).ToList();
        var sonuc = new List<KapasiteHafta>();
        foreach (var a in Db.Atolyeler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).ToList())
        {
            var kap = Kapasite(a.Id);
            for (var i = 0; i < hafta; i++)
            {
                var d0 = bas.AddDays(7 * i);
                var d1 = d0.AddDays(6);
                // An order counts in every week its [start, end] span overlaps, with missing dates
                // filled in as the summary describes.
                var yuk = ie.Count(x => x.AtolyeId == a.Id
                    && (x.Baslangic ?? Bugun) <= d1 && (x.HedefTeslim ?? x.Baslangic ?? Bugun) >= d0);
                sonuc.Add(new(a.Id, a.Ad, d0, yuk, kap,
                    kap > 0 ? Math.Round(yuk * 100m / kap, 0) : 0));
            }
        }
        return sonuc;
    }
}
