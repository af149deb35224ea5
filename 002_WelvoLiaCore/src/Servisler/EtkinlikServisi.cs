/*
 * Runs an event through its states, in kuruş throughout. Kaydet creates an event as Teklif,
 * Kesinlestir moves it to Kesin and Yapildi closes it, while Iptal works from either open state.
 * Once an event is Yapildi or Iptal, its fields, items, payment plan and tasks can no longer be
 * edited. Hesap derives totals from the items and takes collected money from Odenen, which finds
 * collection movements by the event-number prefix in their description or by the event's sales
 * document. Dagit spreads that paid total over plan rows in due-date order, so Plan, PlanYaz and
 * Tahsilat all show the same allocation. Supplier invoices and the completion invoice are written
 * through MuhasebeServisi, and their ids are kept on the item or the event.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Etkinlik tutarları: satış ve maliyet KDV hariç; Genel = satış + KDV; Kalan = Genel − ödenen.</summary>
public sealed record EtkinlikHesap(long Satis, long Kdv, long Genel, long Maliyet, long Kar, decimal MarjYuzde, long Odenen, long Kalan);

/// <summary>
/// Organizasyon / etkinlik: teklif → kesin → yapıldı; kalemler (satış / maliyet / tedarikçi),
/// kapora ve taksit planı, tahsilat, tedarikçi faturası, hazırlık görevleri, yapıldı faturası.
/// Tahsilatlar ön muhasebe hareketidir ("No etkinlik tahsilatı"); plan satırlarına vade sırasıyla dağıtılır.
/// </summary>
public sealed class EtkinlikServisi : ServisTemeli
{
    /// <summary>
    /// Settings key for the firm-wide contract text, which is read and written through Db.AyarAl
    /// and Db.AyarYaz.
    /// </summary>
    private const string SozlesmeAnahtar = "etkinlik.sozlesme_metni";

    public EtkinlikServisi(FirmaDb db, Oturum o) : base(db, o) { }
    /// <summary>
    /// Most public methods call one of these two before touching data. Price-related work calls
    /// O.Yaz or O.Gor with "etkinlik.fiyat" instead.
    /// </summary>
    private void Gor() => O.Gor("etkinlik", "etkinlik.gor");
    private void Yaz() => O.Yaz("etkinlik", "etkinlik.yaz");

    /// <summary>
    /// Kaydet only requires a non-empty type after trimming, so it does not compare the value
    /// against this list.
    /// </summary>
    public static readonly string[] Turler = ["Düğün", "Nişan", "Toplantı", "Kokteyl", "Lansman", "Özel etkinlik"];

    /// <summary>
    /// Any value other than Teklif, Kesin or Yapildi falls to the default arm and is shown as
    /// "İptal".
    /// </summary>
    public static string DurumAd(EtkinlikDurumu d) => d switch
    {
        EtkinlikDurumu.Teklif => "Teklif",
        EtkinlikDurumu.Kesin => "Kesin",
        EtkinlikDurumu.Yapildi => "Yapıldı",
        _ => "İptal"
    };

    // ---------------------------------------------------------------- Etkinlik

    /// <summary>Hepsi yoksa yalnız teklif ve kesin etkinlikler.</summary>
    public List<Etkinlik> Liste(bool hepsi = false)
    {
        // Without hepsi, Yapildi and Iptal events are filtered out, and the rest come sorted by
        // start time.
        Gor();
        return Db.Etkinlikler.AsNoTracking()
            .Where(x => hepsi || x.Durum == EtkinlikDurumu.Teklif || x.Durum == EtkinlikDurumu.Kesin)
            .OrderBy(x => x.Baslangic).ToList();
    }

    public Etkinlik Kaydet(Etkinlik g)
    {
        Yaz();
        // Called only for its lookup of the customer; the returned entity is discarded.
        Bul<Cari>(g.CariId, "Müşteri");
        var ad = Temiz(g.Ad, 160);
        if (ad == "") throw Hata("Etkinlik adını yazın.");
        if (string.IsNullOrWhiteSpace(g.Tur)) throw Hata("Etkinlik türünü seçin.");
        // Equal start and end times are rejected too, so an event always has a positive length.
        if (g.Bitis <= g.Baslangic) throw Hata("Bitiş başlangıçtan sonra olmalı.");
        // KdvOran must lie between 0 and 100 inclusive.
        if (g.KisiSayisi < 0 || g.KdvOran is < 0 or > 100) throw Hata("Kişi sayısı / KDV geçersiz.");
        // Id 0 adds a new event numbered by SiradakiNo("ETK") with status Teklif. Any other Id
        // loads the stored row. All validation above runs before the Add.
        var e = g.Id == 0
            ? Db.Etkinlikler.Add(new Etkinlik { No = Db.SiradakiNo("ETK"), Durum = EtkinlikDurumu.Teklif }).Entity
            : Bul<Etkinlik>(g.Id, "Etkinlik");
        // A newly added event is Teklif, so only stored events that are already closed can fail
        // this check.
        if (e.Durum is not (EtkinlikDurumu.Teklif or EtkinlikDurumu.Kesin)) throw Hata("Yapılmış ya da iptal edilmiş etkinlik değiştirilemez.");
        e.CariId = g.CariId; e.Ad = ad; e.Tur = Temiz(g.Tur, 60);
        e.Baslangic = g.Baslangic; e.Bitis = g.Bitis; e.Mekan = Temiz(g.Mekan, 200);
        e.KisiSayisi = g.KisiSayisi; e.KdvOran = g.KdvOran; e.Not = Temiz(g.Not, 2000);
        Db.SaveChanges();
        return e;
    }

    public void Kesinlestir(int id)
    {
        Yaz();
        var e = Bul<Etkinlik>(id, "Etkinlik");
        if (e.Durum != EtkinlikDurumu.Teklif) throw Hata("Yalnız teklif kesinleştirilir.");
        e.Durum = EtkinlikDurumu.Kesin;
        // Logs the state change with key "etkinlik.kesin", the event number and the event name
        // before saving.
        Db.Kaydet("etkinlik.kesin", "Etkinlik", e.No, e.Ad);
        Db.SaveChanges();
    }

    /// <summary>Etkinlik yapıldı: ön muhasebe yetkisi varsa satış kalemleri tek satış belgesiyle faturalanır.</summary>
    public void Yapildi(int id)
    {
        Yaz();
        // The optional sales document and the status change are written inside the same Db.Islem
        // call.
        Db.Islem(() =>
        {
            var e = Bul<Etkinlik>(id, "Etkinlik");
            if (e.Durum != EtkinlikDurumu.Kesin) throw Hata("Yalnız kesin etkinlik yapıldı olarak işaretlenir.");
            // Compared with Simdi, an event whose start is still in the future cannot be closed
            // yet.
            if (e.Baslangic > Simdi) throw Hata("Etkinlik henüz başlamadı.");
            // Only items with a positive sale price go onto the invoice, in Id order. Cost-only
            // items are left out.
            var kalemler = Db.EtkinlikKalemleri.AsNoTracking().Where(x => x.EtkinlikId == e.Id && x.SatisKurus > 0).OrderBy(x => x.Id).ToList();
            // The invoice is made only when there are priced items, no sales document is linked
            // yet, the muhasebe module is open and the user holds muhasebe.yaz. Otherwise the
            // event still becomes Yapildi without a document. Lines are VAT-exclusive at the
            // event's rate, which matches how Hesap treats SatisKurus.
            if (kalemler.Count > 0 && e.BelgeId == null && O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
                e.BelgeId = new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
                {
                    Tur = BelgeTuru.Satis, CariId = e.CariId, Tarih = Bugun, KdvDahil = false,
                    Aciklama = $"{e.No} {e.Ad}",
                    Kalemler = [.. kalemler.Select(k => new BelgeKalem
                        { Aciklama = k.Ad, Miktar = k.Miktar, Birim = k.Birim, BirimFiyatKurus = k.SatisKurus, KdvOran = e.KdvOran })]
                }, false).Id;
            e.Durum = EtkinlikDurumu.Yapildi;
            Db.Kaydet("etkinlik.yapildi", "Etkinlik", e.No, e.Ad);
            Db.SaveChanges();
        });
    }

    public void Iptal(int id, string neden)
    {
        Yaz();
        var e = Bul<Etkinlik>(id, "Etkinlik");
        if (e.Durum is not (EtkinlikDurumu.Teklif or EtkinlikDurumu.Kesin)) throw Hata("Yalnız teklif ya da kesin etkinlik iptal edilir.");
        neden = Temiz(neden, 300);
        // The check applies to the trimmed reason, so the reason needs at least 3 characters after
        // Temiz.
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        e.Durum = EtkinlikDurumu.Iptal; e.IptalNedeni = neden;
        Db.Kaydet("etkinlik.iptal", "Etkinlik", e.No, neden);
        Db.SaveChanges();
    }

    // ---------------------------------------------------------------- Kalemler

    public List<EtkinlikKalem> Kalemler(int etkinlikId)
    {
        Gor();
        return Db.EtkinlikKalemleri.AsNoTracking().Where(x => x.EtkinlikId == etkinlikId).OrderBy(x => x.Id).ToList();
    }

    public EtkinlikKalem KalemKaydet(EtkinlikKalem g)
    {
        // Item prices need the "etkinlik.fiyat" write permission rather than plain "etkinlik.yaz".
        O.Yaz("etkinlik", "etkinlik.fiyat");
        var e = Bul<Etkinlik>(g.EtkinlikId, "Etkinlik");
        if (e.Durum is not (EtkinlikDurumu.Teklif or EtkinlikDurumu.Kesin)) throw Hata("Yapılmış ya da iptal edilmiş etkinliğe kalem girilmez.");
        var ad = Temiz(g.Ad, 200);
        if (ad == "") throw Hata("Kalem adını yazın.");
        // Quantity must be positive, while a sale or cost price of zero is accepted.
        if (g.Miktar <= 0 || g.SatisKurus < 0 || g.MaliyetKurus < 0) throw Hata("Miktar / fiyat geçersiz.");
        if (g.TedarikciCariId is int t) Bul<Cari>(t, "Tedarikçi");
        // Id 0 adds a new item bound to this event. Otherwise the stored item is loaded and must
        // already belong to the same event.
        var k = g.Id == 0 ? Db.EtkinlikKalemleri.Add(new EtkinlikKalem { EtkinlikId = e.Id }).Entity : Bul<EtkinlikKalem>(g.Id, "Kalem");
        if (k.EtkinlikId != e.Id) throw Hata("Kalem başka etkinliğe ait.");
        // A supplier invoice fixes the cost line.
        if (k.AlisBelgeId != null) throw Hata("Tedarikçi faturası girilmiş kalem değiştirilemez.");
        // An empty unit after trimming falls back to "adet".
        k.Ad = ad; k.Miktar = g.Miktar; k.Birim = Temiz(g.Birim, 20) is { Length: > 0 } b ? b : "adet";
        k.SatisKurus = g.SatisKurus; k.MaliyetKurus = g.MaliyetKurus; k.TedarikciCariId = g.TedarikciCariId;
        Db.SaveChanges();
        return k;
    }

    /// <summary>
    /// Shared precondition for SiparisVerildi and TedarikciFaturasi: the event is Kesin, a supplier
    /// is set and no purchase document exists yet. The owning event comes back through the out
    /// parameter.
    /// </summary>
    private EtkinlikKalem TedarikKalemi(int kalemId, out Etkinlik e)
    {
        var k = Bul<EtkinlikKalem>(kalemId, "Kalem");
        e = Bul<Etkinlik>(k.EtkinlikId, "Etkinlik");
        if (e.Durum != EtkinlikDurumu.Kesin) throw Hata("Tedarik yalnız kesin etkinlikte yapılır.");
        if (k.TedarikciCariId == null) throw Hata("Kalemin tedarikçisini seçin.");
        if (k.AlisBelgeId != null) throw Hata("Kalemin tedarikçi faturası zaten girildi.");
        return k;
    }

    public void SiparisVerildi(int kalemId)
    {
        Yaz();
        // Can be repeated freely until the supplier invoice is entered, after which TedarikKalemi
        // refuses the item.
        TedarikKalemi(kalemId, out _).Siparis = true;
        Db.SaveChanges();
    }

    /// <summary>Kalemin maliyeti (miktar × birim maliyet, KDV hariç) tedarikçiye alış belgesi olarak girilir.</summary>
    public void TedarikciFaturasi(int kalemId)
    {
        Yaz();
        Db.Islem(() =>
        {
            var k = TedarikKalemi(kalemId, out var e);
            if (k.MaliyetKurus <= 0) throw Hata("Kalemin birim maliyetini girin.");
            // Writes a single-line Alis document to the supplier: quantity times unit cost at the
            // event's VAT rate, VAT-exclusive. The stored AlisBelgeId then blocks further edits in
            // KalemKaydet and further invoices here.
            k.AlisBelgeId = new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
            {
                Tur = BelgeTuru.Alis, CariId = k.TedarikciCariId, Tarih = Bugun, KdvDahil = false,
                Aciklama = $"{e.No} {e.Ad}",
                Kalemler = [new BelgeKalem { Aciklama = $"{e.No} {k.Ad}", Miktar = k.Miktar, Birim = k.Birim, BirimFiyatKurus = k.MaliyetKurus, KdvOran = e.KdvOran }]
            }, false).Id;
            // An invoiced item always counts as ordered.
            k.Siparis = true;
            Db.SaveChanges();
        });
    }

    // ---------------------------------------------------------------- Hesap, plan ve tahsilat

    public EtkinlikHesap Hesap(int etkinlikId)
    {
        Gor();
        // Read without tracking, so computing totals never marks the event as changed.
        var e = Db.Etkinlikler.AsNoTracking().FirstOrDefault(x => x.Id == etkinlikId) ?? throw Hata("Etkinlik bulunamadı.");
        var k = Db.EtkinlikKalemleri.AsNoTracking().Where(x => x.EtkinlikId == e.Id).ToList();
        // Each item's quantity is multiplied by its unit price, the products are summed, and the
        // sum is rounded once, half away from zero. Example: items 2×10000 and 1×5000 give a sale
        // of 25000. With costs 2×6000 and 0, the cost is 12000.
        var satis = (long)Math.Round(k.Sum(x => x.Miktar * x.SatisKurus), MidpointRounding.AwayFromZero);
        var maliyet = (long)Math.Round(k.Sum(x => x.Miktar * x.MaliyetKurus), MidpointRounding.AwayFromZero);
        // VAT is taken on the rounded sales total, not per line. Continuing the example, a 20%
        // rate gives a VAT of 5000 and a Genel of 30000.
        var kdv = (long)Math.Round(satis * e.KdvOran / 100m, MidpointRounding.AwayFromZero);
        var odenen = Odenen(e);
        var kar = satis - maliyet;
        // The profit is 13000 and the margin is 13000×100/25000 = 52.0, rounded to one decimal. A
        // zero sale gives a margin of 0 instead of dividing by zero. If 10000 has been paid, Kalan
        // is 20000.
        return new EtkinlikHesap(satis, kdv, satis + kdv, maliyet, kar,
            satis == 0 ? 0 : Math.Round(kar * 100m / satis, 1), odenen, satis + kdv - odenen);
    }

    /// <summary>Etkinliğin iptal edilmemiş tahsilatları: etkinlikten alınanlar ve yapıldı faturasına bağlananlar.</summary>
    private long Odenen(Etkinlik e) => Db.Hareketler.AsNoTracking()
        .Where(x => !x.Iptal && x.Tur == HareketTuru.Tahsilat && (x.Aciklama.StartsWith(e.No + " ") || (e.BelgeId != null && x.BelgeId == e.BelgeId)))
        .Sum(x => (long?)x.TutarKurus) ?? 0;

    public List<EtkinlikOdemePlan> Plan(int etkinlikId)
    {
        Gor();
        // Sorting by due date and then Id gives the same row order that Dagit fills.
        var plan = Db.EtkinlikOdemePlanlari.AsNoTracking().Where(x => x.EtkinlikId == etkinlikId).OrderBy(x => x.Vade).ThenBy(x => x.Id).ToList();
        // The allocation is computed only in memory on untracked rows and is not saved. For an
        // unknown event id, rows come back without an allocation.
        if (Db.Etkinlikler.AsNoTracking().FirstOrDefault(x => x.Id == etkinlikId) is { } e) Dagit(plan, Odenen(e));
        return plan;
    }

    /// <summary>Planı verilen satırlarla yeniden yazar; alınmış ödemeler yeni satırlara vade sırasıyla dağıtılır.</summary>
    public void PlanYaz(int etkinlikId, IEnumerable<(DateOnly Vade, long Tutar, string Aciklama)> satirlar)
    {
        O.Yaz("etkinlik", "etkinlik.fiyat");
        // Rows are sorted by due date before they are validated and stored.
        var liste = satirlar.OrderBy(x => x.Vade).ToList();
        if (liste.Any(x => x.Tutar <= 0)) throw Hata("Plan tutarları sıfırdan büyük olmalı.");
        Db.Islem(() =>
        {
            var e = Bul<Etkinlik>(etkinlikId, "Etkinlik");
            if (e.Durum is not (EtkinlikDurumu.Teklif or EtkinlikDurumu.Kesin)) throw Hata("Yapılmış ya da iptal edilmiş etkinliğin planı değişmez.");
            // The old plan is deleted and replaced wholesale, so row ids change on every save.
            Db.EtkinlikOdemePlanlari.RemoveRange(Db.EtkinlikOdemePlanlari.Where(x => x.EtkinlikId == e.Id));
            var yeni = liste.Select(x => new EtkinlikOdemePlan { EtkinlikId = e.Id, Vade = x.Vade, TutarKurus = x.Tutar, Aciklama = Temiz(x.Aciklama, 200) }).ToList();
            // The allocation is done before AddRange, so the saved rows already carry OdenenKurus
            // for earlier collections.
            Dagit(yeni, Odenen(e));
            Db.EtkinlikOdemePlanlari.AddRange(yeni);
            Db.SaveChanges();
        });
    }

    /// <summary>Ödenen tutarı plan satırlarına vade sırasıyla doldurur; planı aşan kısım hiçbir satıra yazılmaz.</summary>
    private static void Dagit(List<EtkinlikOdemePlan> plan, long odenen)
    {
        // Fills rows in list order, so callers pass rows sorted by due date. Example: rows of
        // 5000, 10000 and 10000 with 12000 paid become 5000, 7000 and 0. With 30000 paid, every
        // row is full and the extra 5000 is dropped.
        foreach (var p in plan)
        {
            p.OdenenKurus = Math.Min(p.TutarKurus, odenen);
            odenen -= p.OdenenKurus;
        }
    }

    /// <summary>Kesin etkinliğe tahsilat: ön muhasebe tahsilat hareketi; kalan tutarı aşamaz.</summary>
    public Hareket Tahsilat(int etkinlikId, int hesapId, long tutar, string yontem = "Nakit")
    {
        Yaz();
        // A movement is created, so the muhasebe module and permission are required on top of
        // "etkinlik.yaz".
        if (!O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz")) throw Hata("Tahsilat için ön muhasebe yetkisi gerekir.");
        if (tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        return Db.Islem(() =>
        {
            var e = Bul<Etkinlik>(etkinlikId, "Etkinlik");
            if (e.Durum != EtkinlikDurumu.Kesin) throw Hata("Tahsilat yalnız kesin etkinliğe alınır.");
            // Hesap recomputes Kalan from all earlier collections. With Kalan 20000, an amount of
            // 20001 is refused, while 20000 is accepted.
            var kalan = Hesap(e.Id).Kalan;
            if (tutar > kalan) throw Hata("Kalan " + Para.Yaz(kalan) + "; fazla tahsilat alınamaz.");
            // The description starts with the event number and a space, which is the prefix Odenen
            // looks for. BelgeId also links the movement to the completion invoice when one
            // exists.
            var h = new MuhasebeServisi(Db, O).HareketKaydet(new Hareket
            {
                Tur = HareketTuru.Tahsilat, Tarih = Bugun, HesapId = hesapId, CariId = e.CariId, BelgeId = e.BelgeId,
                TutarKurus = tutar, Yontem = Temiz(yontem, 30), Aciklama = e.No + " etkinlik tahsilatı"
            });
            // Saved first so that Odenen's query sees the new movement. The tracked plan rows are
            // then refilled and saved.
            Db.SaveChanges();
            var plan = Db.EtkinlikOdemePlanlari.Where(x => x.EtkinlikId == e.Id).OrderBy(x => x.Vade).ThenBy(x => x.Id).ToList();
            Dagit(plan, Odenen(e));
            Db.SaveChanges();
            return h;
        });
    }

    /// <summary>Vadesi geçmiş, ödenmemiş plan tutarı olan etkinlikler ve geciken toplam.</summary>
    public List<(Etkinlik Etkinlik, long Geciken)> GecikenOdemeler()
    {
        Gor();
        // For each event that has plan rows, Plan reallocates payments and the unpaid remainder of
        // rows due before today is summed. Example: rows 5000 and 10000 are both overdue and 12000
        // is paid, which leaves 3000 late.
        var gec = Db.EtkinlikOdemePlanlari.AsNoTracking().Select(x => x.EtkinlikId).Distinct().ToList()
            .ToDictionary(id => id, id => Plan(id).Where(x => x.Vade < Bugun).Sum(x => x.TutarKurus - x.OdenenKurus));
        var ids = gec.Where(x => x.Value > 0).Select(x => x.Key).ToList();
        // Only Kesin or Yapildi events with a positive late amount are listed. Overdue plans of
        // Teklif or Iptal events are skipped.
        return Db.Etkinlikler.AsNoTracking().Where(x => ids.Contains(x.Id) && (x.Durum == EtkinlikDurumu.Kesin || x.Durum == EtkinlikDurumu.Yapildi))
            .OrderBy(x => x.Baslangic).ToList().Select(x => (x, gec[x.Id])).ToList();
    }

    // ---------------------------------------------------------------- Hazırlık görevleri

    public List<EtkinlikGorev> Gorevler(int etkinlikId)
    {
        Gor();
        return Db.EtkinlikGorevleri.AsNoTracking().Where(x => x.EtkinlikId == etkinlikId).OrderBy(x => x.Id).ToList();
    }

    public EtkinlikGorev GorevEkle(int etkinlikId, string ad, DateOnly? sonTarih, string sorumlu)
    {
        Yaz();
        var e = Bul<Etkinlik>(etkinlikId, "Etkinlik");
        if (e.Durum is not (EtkinlikDurumu.Teklif or EtkinlikDurumu.Kesin)) throw Hata("Yapılmış ya da iptal edilmiş etkinliğe görev eklenmez.");
        ad = Temiz(ad, 200);
        if (ad == "") throw Hata("Görevi yazın.");
        // A task gets a trimmed name, an optional deadline and a free-text owner of up to 120
        // characters.
        var g = Db.EtkinlikGorevleri.Add(new EtkinlikGorev { EtkinlikId = e.Id, Ad = ad, SonTarih = sonTarih, Sorumlu = Temiz(sorumlu, 120) }).Entity;
        Db.SaveChanges();
        return g;
    }

    public void GorevTamam(int gorevId, bool tamam)
    {
        Yaz();
        // Sets or clears completion without checking the event's status.
        Bul<EtkinlikGorev>(gorevId, "Görev").Tamam = tamam;
        Db.SaveChanges();
    }

    // ---------------------------------------------------------------- Sözleşme şartları ve rapor

    /// <summary>Firmanın yazdığı sözleşme şartları; her etkinlik sözleşmesine basılır.</summary>
    public string SozlesmeMetni() => Db.AyarAl(SozlesmeAnahtar, "");

    public void SozlesmeMetniYaz(string metin)
    {
        Yaz();
        // Text is trimmed and capped at 20,000 characters, then logged under "etkinlik.sozlesme".
        Db.AyarYaz(SozlesmeAnahtar, Temiz(metin, 20_000));
        Db.Kaydet("etkinlik.sozlesme", "Ayar", SozlesmeAnahtar, "Etkinlik sözleşmesi şartları");
        Db.SaveChanges();
    }

    /// <summary>Başlangıcı aralıkta olan, iptal edilmemiş etkinliklerin kârı ve kalan tahsilatı.</summary>
    public RaporTablo KarRaporu(DateOnly bas, DateOnly bit)
    {
        // Viewing profit needs the "etkinlik.fiyat" read permission.
        O.Gor("etkinlik", "etkinlik.fiyat");
        var b = bas.ToDateTime(TimeOnly.MinValue);
        // The end is exclusive at midnight after bit, so the whole last day is included. For 1 to
        // 31 March, starts from 1 March 00:00 up to, but not including, 1 April 00:00 are taken.
        var s = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // All customer names are loaded once. A missing id shows as an empty cell.
        var ca = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Money columns are typed Para, so RaporTablo.Metin formats the long kuruş values from
        // Hesap as amounts. The margin column is typed Yuzde.
        var t = new RaporTablo
        {
            Baslik = "Etkinlik kârlılığı",
            AltBaslik = $"{Tarih.Yaz(bas)} – {Tarih.Yaz(bit)} · satış ve maliyet KDV hariç",
            Sutunlar =
            [
                new("No", SutunTuru.Metin, 1, false), new("Tarih", SutunTuru.Metin, 1, false), new("Etkinlik", SutunTuru.Metin, 1.6, false),
                new("Müşteri", SutunTuru.Metin, 1.4, false), new("Durum", SutunTuru.Metin, 0.8, false),
                new("Satış", SutunTuru.Para, 1, true), new("Maliyet", SutunTuru.Para, 1, true), new("Kâr", SutunTuru.Para, 1, true),
                new("Marj %", SutunTuru.Yuzde, 0.7, false), new("Tahsil", SutunTuru.Para, 1, true), new("Kalan", SutunTuru.Para, 1, true),
            ],
        };
        // Teklif, Kesin and Yapildi events are included; only Iptal events are excluded.
        foreach (var e in Db.Etkinlikler.AsNoTracking().Where(x => x.Durum != EtkinlikDurumu.Iptal && x.Baslangic >= b && x.Baslangic < s).OrderBy(x => x.Baslangic).ToList())
        {
            // Each row calls Hesap, which runs its own item and movement queries for that event.
            var h = Hesap(e.Id);
            t.Satirlar.Add([e.No, Tarih.Yaz(DateOnly.FromDateTime(e.Baslangic)), e.Ad, ca.GetValueOrDefault(e.CariId, ""), DurumAd(e.Durum),
                h.Satis, h.Maliyet, h.Kar, h.MarjYuzde, h.Odenen, h.Kalan]);
        }
        return t;
    }
}
