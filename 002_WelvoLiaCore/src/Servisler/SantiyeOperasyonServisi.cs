/*
 * Manages the live side of a construction site: the work-programme items and their Gantt layout,
 * daily reports, subcontractor contracts, occupational-safety records, risks and the cost budget.
 * Each public instance method starts with a view or write permission check on O, mostly through
 * Gor and Yaz, before it touches the database. Save methods share one pattern: confirm the site
 * through S, validate and throw Hata, then add a new entity when Id is 0 or load the existing one
 * with Bul, copy the cleaned fields and call SaveChanges. Subcontractor and budget figures are not
 * stored here but summed on each call from final purchase and expense documents and from payment
 * movements. Gantt, IsgAd and RiskSeviye are static and never touch the database.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Şantiyenin yaşayan işi: iş programı (Gantt), taşeronlar, günlük rapor,
/// iş sağlığı ve bütçe. Her metot kendi izninden geçer.
/// </summary>
public sealed class SantiyeOperasyonServisi : ServisTemeli
{
    public SantiyeOperasyonServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Gor is view permission and Yaz is write permission for the site module; each method calls
    /// one of them before any query.
    /// </summary>
    private void Gor() => O.Gor("santiye", "santiye.gor");
    private void Yaz() => O.Yaz("santiye", "santiye.yaz");

    /// <summary>
    /// Callers discard the result, so this serves only as a site existence check through Bul.
    /// </summary>
    private Santiye S(int id) => Bul<Santiye>(id, "Şantiye");

    /// <summary>ISG kayıt türünün adı.</summary>
    public static string IsgAd(IsgTuru t) => t switch
    {
        IsgTuru.Kaza => "İş kazası",
        IsgTuru.RamakKala => "Ramak kala",
        IsgTuru.Uygunsuzluk => "Uygunsuzluk",
        IsgTuru.Denetim => "Denetim",
        _ => "Eğitim",
    };

    /// <summary>Risk puanından (olasılık × etki, 1–25) seviye: 15+ Yüksek, 8–14 Orta, 7 ve altı Düşük.</summary>
    public static string RiskSeviye(int puan) => puan >= 15 ? "Yüksek" : (puan >= 8 ? "Orta" : "Düşük");

    /// <summary>
    /// Gantt ekranının satırları: her kalemin başlangıç boşluğu, süresi, sonraki boşluğu ve hafta aralığı.
    /// Tüm işlerden en erken tarih başa, en geç tarih sona alınır.
    /// </summary>
    public static List<GanttSatir> Gantt(IReadOnlyList<IsProgramiKalemi> l, DateOnly bugun)
    {
        // Returns early because Min and Max below throw on an empty sequence.
        if (l.Count == 0) return new List<GanttSatir>();
        // bas and bit are the earliest start and latest end over all items, as day numbers, so
        // every offset is relative to the whole programme.
        int bas = l.Min(x => x.PlanBaslangic).DayNumber;
        int bit = l.Max(x => x.PlanBitis).DayNumber;
        return l.Select(k =>
        {
            // z is at least a, so an item whose end precedes its start is drawn as one day instead
            // of a negative span.
            int a = k.PlanBaslangic.DayNumber, z = Math.Max(a, k.PlanBitis.DayNumber);
            // Example: bas 100, bit 130, item 107–113 gives lead 7, length 7, tail 17, weeks 2 to
            // 2. The late flag compares the unclamped PlanBitis with the bugun argument.
            return new GanttSatir(
                k.Ad,
                a - bas, z - a + 1, bit - z,
                (a - bas) / 7 + 1, (z - bas) / 7 + 1,
                Math.Clamp(k.Ilerleme, 0, 100),
                k.Ilerleme < 100 && k.PlanBitis < bugun);
        }).ToList();
    }

    /// <summary>İş programı özeti: ağırlıklı gerçekleşen ve planlanan ilerleme ile geciken kalemler.</summary>
    public IsProgramiOzet IsProgrami(int santiyeId)
    {
        Gor();
        var l = Db.IsProgrami.AsNoTracking().Where(x => x.SantiyeId == santiyeId).OrderBy(x => x.Sira).ThenBy(x => x.PlanBaslangic).ToList();
        // Total weight; the zero checks below avoid decimal division by zero. Example: weights 2
        // and 1 with progress 50 and 100 give (100 + 100) / 3 = 66.7.
        decimal ag = l.Sum(x => x.Agirlik);
        return new IsProgramiOzet(
            l,
            ag == 0 ? 0 : Math.Round(l.Sum(x => x.Agirlik * x.Ilerleme) / ag, 1),
            ag == 0 ? 0 : Math.Round(l.Sum(x => x.Agirlik * PlanlananIlerleme(x)) / ag, 1),
            l.Where(x => x.Ilerleme < 100 && x.PlanBitis < Bugun).ToList());
    }

    /// <summary>Planlanmış ilerleme: bugün itibarıyla kalemin ne kadarının bitmiş olması gerektiği.</summary>
    private decimal PlanlananIlerleme(IsProgramiKalemi k)
    {
        // f counts days inclusively. Example: start day 10, end 19 gives f = 10; on day 14, gecen
        // = 5 and the result is 50. Before the start it is 0, after the end 100.
        int f = k.PlanBitis.DayNumber - k.PlanBaslangic.DayNumber + 1;
        int gecen = Math.Clamp(Bugun.DayNumber - k.PlanBaslangic.DayNumber + 1, 0, f);
        // f is not positive only when the end precedes the start, which then yields 0.
        return f > 0 ? 100m * gecen / f : 0;
    }

    public IsProgramiKalemi KalemKaydet(IsProgramiKalemi k)
    {
        Yaz();
        S(k.SantiyeId);
        string ad = Temiz(k.Ad, 160);
        if (ad == "") throw Hata("İş kaleminin adını yazın.");
        if (k.PlanBitis < k.PlanBaslangic) throw Hata("Plan bitişi başlangıçtan önce olamaz.");
        if (k.Ilerleme < 0 || k.Ilerleme > 100) throw Hata("İlerleme 0 ile 100 arasında olmalı.");
        if (k.Agirlik <= 0) throw Hata("Ağırlık sıfırdan büyük olmalı.");
        // A linked subcontractor contract must belong to the same site as the item.
        if (k.TaseronId != null && !Db.TaseronSozlesmeleri.Any(x => x.Id == k.TaseronId && x.SantiyeId == k.SantiyeId))
            throw Hata("Taşeron bu şantiyede değil.");

        // A new item goes to the end of its site's order: highest Sira plus one, or 1 for the
        // first item. SantiyeId is set only at creation.
        var e = k.Id == 0 ? Db.IsProgrami.Add(new IsProgramiKalemi
        {
            SantiyeId = k.SantiyeId,
            Sira = (Db.IsProgrami.Where(x => x.SantiyeId == k.SantiyeId).Max(x => (int?)x.Sira) ?? 0) + 1,
        }).Entity : Bul<IsProgramiKalemi>(k.Id, "İş kalemi");
        e.Ad = ad;
        e.PlanBaslangic = k.PlanBaslangic;
        e.PlanBitis = k.PlanBitis;
        e.Agirlik = k.Agirlik;
        e.Ilerleme = k.Ilerleme;
        e.Sorumlu = Temiz(k.Sorumlu, 120);
        e.TaseronId = k.TaseronId;
        e.Not = Temiz(k.Not, 1000);
        Db.SaveChanges();
        return e;
    }

    public void KalemSil(int id)
    {
        Yaz();
        Db.IsProgrami.Remove(Bul<IsProgramiKalemi>(id, "İş kalemi"));
        Db.SaveChanges();
    }

    public List<GunlukRapor> GunlukRaporlar(int santiyeId)
    {
        Gor();
        // Newest first, capped at 400 reports.
        return Db.GunlukRaporlar.AsNoTracking().Where(x => x.SantiyeId == santiyeId)
            .OrderByDescending(x => x.Tarih).Take(400).ToList();
    }

    public GunlukRapor GunlukKaydet(GunlukRapor r)
    {
        Yaz();
        S(r.SantiyeId);
        if (r.Tarih > Bugun) throw Hata("İleri tarihli günlük rapor yazılamaz.");
        if (r.CalisanSayisi < 0) throw Hata("Çalışan sayısı eksi olamaz.");
        if (string.IsNullOrWhiteSpace(r.YapilanIsler)) throw Hata("Yapılan işleri yazın.");
        // The existing report is loaded before the duplicate check so that a missing Id fails
        // first.
        var e = r.Id == 0 ? null : Bul<GunlukRapor>(r.Id, "Günlük rapor");
        // Only one report per site per day; the Id comparison lets a report be saved again on its
        // own date.
        if (Db.GunlukRaporlar.Any(x => x.SantiyeId == r.SantiyeId && x.Tarih == r.Tarih && x.Id != r.Id))
            throw Hata("Bu şantiyenin o güne ait raporu var; onu düzenleyin.");
        // Only a new report records the current user as preparer; edits keep the original
        // preparer.
        e ??= Db.GunlukRaporlar.Add(new GunlukRapor { SantiyeId = r.SantiyeId, Hazirlayan = O.Kullanici.AdSoyad }).Entity;
        e.Tarih = r.Tarih;
        e.Hava = Temiz(r.Hava, 60);
        e.CalisanSayisi = r.CalisanSayisi;
        e.YapilanIsler = Temiz(r.YapilanIsler, 4000);
        e.Sorunlar = Temiz(r.Sorunlar, 2000);
        e.Ziyaretciler = Temiz(r.Ziyaretciler, 1000);
        e.Fotograflar = Temiz(r.Fotograflar, 4000);
        Db.SaveChanges();
        return e;
    }

    /// <summary>
    /// Taşeron özeti: söz edilen, hakediş (alış faturası) ve ödeme — üçü ayrı.
    /// Fatura ile ödemeyi aynı saymak nakit risklerini örtbas eder.
    /// </summary>
    public List<TaseronSatir> Taseronlar(int santiyeId)
    {
        Gor();
        // All account names are loaded once so each contract row can be named in memory; an
        // unknown account shows "?".
        var cariler = Db.Cariler.AsNoTracking().ToDictionary(c => c.Id, c => c.Ad);
        var belgeler = Db.Belgeler.AsNoTracking().Where(b => b.SantiyeId == santiyeId && b.Durum == BelgeDurumu.Kesin
            && (b.Tur == BelgeTuru.Alis || b.Tur == BelgeTuru.Gider)).ToList();
        // Cancelled movements are left out so only real payments count.
        var odeme = Db.Hareketler.AsNoTracking().Where(h => !h.Iptal && h.Tur == HareketTuru.Odeme && h.SantiyeId == santiyeId).ToList();
        // For each contract, invoiced is the sum of MatrahKurus and paid is the sum of TutarKurus
        // of the loaded documents and payments, both matched by CariId.
        return Db.TaseronSozlesmeleri.AsNoTracking().Where(x => x.SantiyeId == santiyeId).OrderBy(x => x.Durum).ThenBy(x => x.Id).ToList()
            .Select(t => new TaseronSatir(
                t, cariler.GetValueOrDefault(t.CariId, "?"),
                belgeler.Where(b => b.CariId == t.CariId).Sum(b => b.MatrahKurus),
                odeme.Where(h => h.CariId == t.CariId).Sum(h => h.TutarKurus)))
            .ToList();
    }

    public TaseronSozlesme TaseronKaydet(TaseronSozlesme t)
    {
        Yaz();
        S(t.SantiyeId);
        // The subcontractor must exist as an account.
        Bul<Cari>(t.CariId, "Cari (taşeron)");
        if (string.IsNullOrWhiteSpace(t.Kapsam)) throw Hata("İşin kapsamını yazın.");
        if (t.TutarKurus < 0) throw Hata("Tutar eksi olamaz.");
        // The date order is checked only when both dates are given.
        if (t.Bitis is { } b && t.Baslangic is { } a && b < a) throw Hata("Bitiş başlangıçtan önce olamaz.");
        var e = t.Id == 0
            ? Db.TaseronSozlesmeleri.Add(new TaseronSozlesme { SantiyeId = t.SantiyeId }).Entity
            : Bul<TaseronSozlesme>(t.Id, "Taşeron sözleşmesi");
        e.CariId = t.CariId;
        e.Kapsam = Temiz(t.Kapsam, 1000);
        e.TutarKurus = t.TutarKurus;
        e.Baslangic = t.Baslangic;
        e.Bitis = t.Bitis;
        e.Durum = t.Durum;
        e.Not = Temiz(t.Not, 1000);
        Db.SaveChanges();
        return e;
    }

    public List<IsgKaydi> Isg(int santiyeId)
    {
        Gor();
        // False sorts before true, so open records come first, newest first within each group.
        return Db.IsgKayitlari.AsNoTracking().Where(x => x.SantiyeId == santiyeId)
            .OrderBy(x => x.Kapandi).ThenByDescending(x => x.Tarih).ToList();
    }

    public IsgKaydi IsgKaydet(IsgKaydi k)
    {
        Yaz();
        S(k.SantiyeId);
        if (string.IsNullOrWhiteSpace(k.Aciklama)) throw Hata("Ne olduğunu yazın.");
        if (k.Tarih > Bugun) throw Hata("İleri tarihli kayıt girilemez.");
        // Always inserts; there is no edit path, and a new record starts open whatever Kapandi the
        // input carries.
        var e = Db.IsgKayitlari.Add(new IsgKaydi
        {
            SantiyeId = k.SantiyeId,
            Tarih = k.Tarih,
            Tur = k.Tur,
            Aciklama = Temiz(k.Aciklama, 2000),
            Onlem = Temiz(k.Onlem, 2000),
            Sorumlu = Temiz(k.Sorumlu, 120),
            Kaydeden = O.Kullanici.AdSoyad,
        }).Entity;
        Db.SaveChanges();
        return e;
    }

    /// <summary>Önlem alınınca kayıt kapanır; açık kaydın duran bir iş olduğunu gösterir.</summary>
    public void IsgKapat(int id, string onlem)
    {
        Yaz();
        var e = Bul<IsgKaydi>(id, "İSG kaydı");
        // Closing is one-way; a closed record cannot be closed again.
        if (e.Kapandi) throw Hata("Kayıt zaten kapalı.");
        onlem = Temiz(onlem, 2000);
        // The measure taken must be at least 3 characters after Temiz.
        if (onlem.Length < 3) throw Hata("Alınan önlemi yazın.");
        e.Onlem = onlem;
        e.Kapandi = true;
        e.KapanisTarihi = Bugun;
        Db.SaveChanges();
    }

    public List<SantiyeRisk> Riskler(int santiyeId)
    {
        Gor();
        // Materialised first, so the Olasilik × Etki score is ordered in memory; open risks come
        // first, highest score first.
        return Db.SantiyeRiskleri.AsNoTracking().Where(x => x.SantiyeId == santiyeId).ToList()
            .OrderBy(x => x.Kapandi).ThenByDescending(x => x.Olasilik * x.Etki).ToList();
    }

    public SantiyeRisk RiskKaydet(SantiyeRisk r)
    {
        Yaz();
        S(r.SantiyeId);
        if (string.IsNullOrWhiteSpace(r.Baslik)) throw Hata("Riskin başlığını yazın.");
        // Both factors in 1–5 keep the score in the 1–25 range that RiskSeviye expects.
        if (r.Olasilik < 1 || r.Olasilik > 5 || r.Etki < 1 || r.Etki > 5) throw Hata("Olasılık ve etki 1–5 arasında olmalı.");
        var e = r.Id == 0
            ? Db.SantiyeRiskleri.Add(new SantiyeRisk { SantiyeId = r.SantiyeId }).Entity
            : Bul<SantiyeRisk>(r.Id, "Risk");
        e.Baslik = Temiz(r.Baslik, 200);
        e.Olasilik = r.Olasilik;
        e.Etki = r.Etki;
        e.Onlem = Temiz(r.Onlem, 2000);
        e.Sorumlu = Temiz(r.Sorumlu, 120);
        // Unlike safety records, a risk is opened or closed through this save.
        e.Kapandi = r.Kapandi;
        Db.SaveChanges();
        return e;
    }

    /// <summary>
    /// Bütçe ile gerçeği yan yana. Gerçek, o şantiyeye düşmüş kesin gider
    /// ve alış faturalarıdır — yani muhasebe kayıtlarından doğar, ayrı yazılmaz.
    /// </summary>
    public List<ButceSatir> Butce(int santiyeId)
    {
        // Budget figures need the separate maliyet permission, not the general site view.
        O.Gor("santiye", "santiye.maliyet");
        var plan = Db.SantiyeButceleri.AsNoTracking().Where(x => x.SantiyeId == santiyeId)
            .ToDictionary(x => x.KategoriId, x => x.PlanKurus);
        // Documents without a category are grouped under key 0.
        var ger = Db.Belgeler.AsNoTracking().Where(b => b.SantiyeId == santiyeId && b.Durum == BelgeDurumu.Kesin
                && (b.Tur == BelgeTuru.Alis || b.Tur == BelgeTuru.Gider)).ToList()
            .GroupBy(b => b.KategoriId ?? 0).ToDictionary(g => g.Key, g => g.Sum(b => b.MatrahKurus));
        var kat = Db.Kategoriler.AsNoTracking().Where(k => k.Tur == KategoriTuru.Gider).ToDictionary(k => k.Id, k => k.Ad);
        // The union keeps categories with only a plan or only spending, and the missing side reads
        // 0. Example: plan {5: 1000} and actual {5: 1200, 0: 300} give rows 5 (1000, 1200) and
        // Kategorisiz (0, 300).
        return plan.Keys.Union(ger.Keys).Distinct()
            .Select(k => new ButceSatir(
                k, k == 0 ? "Kategorisiz" : kat.GetValueOrDefault(k, "?"),
                plan.GetValueOrDefault(k), ger.GetValueOrDefault(k)))
            .OrderByDescending(x => x.Plan).ThenBy(x => x.Kategori).ToList();
    }

    public void ButceYaz(int santiyeId, int kategoriId, long planKurus)
    {
        O.Yaz("santiye", "santiye.maliyet");
        S(santiyeId);
        // Budgets may only target expense-type categories.
        if (!Db.Kategoriler.Any(k => k.Id == kategoriId && k.Tur == KategoriTuru.Gider)) throw Hata("Gider kategorisi seçin.");
        if (planKurus < 0) throw Hata("Bütçe eksi olamaz.");
        // Upsert: a site and category pair holds one plan row, and a later call overwrites the
        // amount.
        var e = Db.SantiyeButceleri.FirstOrDefault(x => x.SantiyeId == santiyeId && x.KategoriId == kategoriId);
        if (e == null) Db.SantiyeButceleri.Add(new SantiyeButce { SantiyeId = santiyeId, KategoriId = kategoriId, PlanKurus = planKurus });
        else e.PlanKurus = planKurus;
        Db.SaveChanges();
    }

}
