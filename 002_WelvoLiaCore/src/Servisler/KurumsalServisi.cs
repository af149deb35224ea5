/*
 * Manages which organisational units each user may see and reports figures over those units.
 * Scopes link a user to a unit, optionally with its whole subtree, for a date range.
 * GorunurBirimler turns the scopes active today into a set of unit ids, and nearly every read
 * method here filters its rows through that set. BirimRaporu rolls posted document base amounts
 * and assigned staff up the unit tree, and Karsilastir, ButceDurumu, Pano and YonetimOzeti all
 * build on it. The remaining methods save budgets, headcount plans, cost-centre links, resource
 * links and group-company records, each checking unit visibility before writing.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;
using static WelvoLia.Core.Ortak.Tarih;
using P = WelvoLia.Core.Ortak.Para;

namespace WelvoLia.Core.Servisler;

/// <summary>Birimler (org), kapsam matrisi, karşılaştırma, bütçe, kadro ve yönetici panoları.</summary>
public sealed class KurumsalServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    // ---------------- Yetki ----------------
    private void Gor() => O.Gor("kurumsal", "kurumsal.gor");
    /// <summary>
    /// Write rights on the kurumsal module; the three scope-changing methods below also demand the
    /// separate "kullanici.yonet" right.
    /// </summary>
    private void Yonet() => O.Yaz("kurumsal", "kurumsal.yonet");

    /// <summary>
    /// Any role value not listed, including values added to the enum later, falls through to the
    /// viewer label.
    /// </summary>
    public static string RolAd(KapsamRolu r) => r switch
    {
        KapsamRolu.Yonetici => "Birim yöneticisi",
        KapsamRolu.SubeMuduru => "Şube müdürü",
        KapsamRolu.BolgeMuduru => "Bölge müdürü",
        KapsamRolu.DepartmanMuduru => "Departman müdürü",
        KapsamRolu.ProjeMuduru => "Proje müdürü",
        KapsamRolu.Finans => "Finans",
        KapsamRolu.InsanKaynaklari => "İnsan kaynakları",
        KapsamRolu.Denetci => "Denetçi (salt okunur)",
        _ => "İzleyici",
    };

    // ---------------- Kapsam matrisi ----------------

    public List<KurumsalKapsam> Kapsamlar(int? kullaniciId = null)
    {
        // With no user id every scope is returned, ended and future ones included; rows are
        // ordered by user, then by start date.
        Gor();
        return Db.KurumsalKapsamlar.AsNoTracking()
            .Where(x => kullaniciId == null || x.KullaniciId == kullaniciId)
            .OrderBy(x => x.KullaniciId).ThenBy(x => x.Baslangic).ToList();
    }

    /// <summary>
    /// Upsert: Id 0 adds a new scope, any other Id updates that row. Fields are copied onto the
    /// tracked entity, so the caller's object is never attached to the context.
    /// </summary>
    public KurumsalKapsam KapsamKaydet(KurumsalKapsam k)
    {
        Yonet();
        if (!O.Var("kullanici.yonet")) throw new YetkiHatasi("Kapsam vermek için kullanıcı yönetimi yetkisi gerekir.");
        // Only active users can receive a scope; a pasif user is rejected the same way as a
        // missing one.
        if (Db.Kullanicilar.AsNoTracking().FirstOrDefault(x => x.Id == k.KullaniciId && x.Aktif) == null)
            throw Hata("Kullanıcı bulunamadı ya da pasif.");
        // The Bul result is discarded; only the unit lookup matters here.
        Bul<OrgBirim>(k.BirimId, "Birim");
        // A missing start becomes today before the end check runs. For example, an end date of
        // yesterday with no start is rejected.
        if (k.Baslangic == default) k.Baslangic = Bugun;
        if (k.Bitis is { } b && b < k.Baslangic) throw Hata("Bitiş başlangıçtan önce olamaz.");
        var e = k.Id == 0 ? Db.KurumsalKapsamlar.Add(new()).Entity : Bul<KurumsalKapsam>(k.Id, "Kapsam");
        e.KullaniciId = k.KullaniciId; e.BirimId = k.BirimId; e.AltBirimler = k.AltBirimler;
        e.Rol = k.Rol; e.Baslangic = k.Baslangic; e.Bitis = k.Bitis; e.Not = Temiz(k.Not, 300);
        // Veren records who granted the scope and is always overwritten with the current user,
        // even on update.
        e.Veren = O.Kullanici.AdSoyad;
        Db.SaveChanges();
        return e;
    }

    public void KapsamBitir(int id, DateOnly? bitis = null)
    {
        Yonet();
        if (!O.Var("kullanici.yonet")) throw new YetkiHatasi("Kapsam kaldırmak için kullanıcı yönetimi yetkisi gerekir.");
        var k = Bul<KurumsalKapsam>(id, "Kapsam");
        // The default end is yesterday, not today. Active-scope queries require Bitis >= today, so
        // the scope stops counting at once: on the 10th, Bitis becomes the 9th and fails that
        // test.
        k.Bitis = bitis ?? Bugun.AddDays(-1);
        Db.SaveChanges();
    }

    /// <summary>Erişim gözden geçirmesi: seçilen aktif kapsamlar dünden itibaren biter,
    /// kalanlar onaylanmış sayılır; sonuç kayda geçer.</summary>
    public KapsamGozden GozdenGecir(IEnumerable<int> kaldir, string? not)
    {
        Yonet();
        if (!O.Var("kullanici.yonet")) throw new YetkiHatasi("Erişim gözden geçirmesi için kullanıcı yönetimi yetkisi gerekir.");
        // The HashSet drops duplicate ids. Ids that are not among today's active scopes are
        // ignored and do not count as removed.
        var kk = kaldir.ToHashSet();
        int sil = 0;
        var g = Bugun;
        // This query is tracked (no AsNoTracking), so the Bitis changes below are saved by the
        // single SaveChanges, together with the review record.
        var aktif = Db.KurumsalKapsamlar.Where(x => x.Baslangic <= g && (x.Bitis == null || x.Bitis >= g)).ToList();
        foreach (var k in aktif.Where(x => kk.Contains(x.Id))) { k.Bitis = g.AddDays(-1); sil++; }
        // Approved is active minus removed. For example, 8 active scopes and kaldir = {3, 5, 99},
        // where 99 is not active: sil = 2 and Onaylanan = 6.
        var kayit = Db.KapsamGozdenler.Add(new()
        {
            Zaman = Simdi, Yapan = O.Kullanici.AdSoyad, Onaylanan = aktif.Count - sil, Kaldirilan = sil,
            Not = Temiz(not, 500),
        }).Entity;
        Db.SaveChanges();
        return kayit;
    }

    // ---------------- Kullanıcının görebildiği birim kümesi ----------------

    /// <returns>null = kısıt yok (konsolide yetkisi).</returns>
    public HashSet<int>? GorunurBirimler(int? kullaniciId = null)
    {
        // The konsolide shortcut applies only when the asked user is the current user. For any
        // other user id that user's own scopes are evaluated, even if the caller has konsolide.
        var kid = kullaniciId ?? O.Kullanici.Id;
        if (kid == O.Kullanici.Id && O.Var("kurumsal.konsolide")) return null;
        var g = Bugun;
        var kap = Db.KurumsalKapsamlar.AsNoTracking()
            .Where(x => x.KullaniciId == kid && x.Baslangic <= g && (x.Bitis == null || x.Bitis >= g)).ToList();
        var s = new HashSet<int>();
        // An empty set means no unit is visible, which differs from null (no restriction). Callers
        // test for null before calling Contains.
        if (kap.Count == 0) return s;                      // hiç kapsam yoksa hiçbir birim
        // The whole parent→children map is loaded once per call. Looking up a unit with no
        // children yields an empty sequence.
        var cocuk = Db.OrgBirimler.AsNoTracking().Select(x => new { x.Id, x.UstId }).ToList()
            .ToLookup(x => x.UstId, x => x.Id);
        void Aşağı(int id, int d)
        {
            // Stops when the unit is already in the set, which also ends cycles, or past depth 20.
            // The unit is added before the depth test, so nodes at depth 21 are included but their
            // children are not.
            if (!s.Add(id) || d > 20) return;
            foreach (var c in cocuk[id]) Aşağı(c, d + 1);
        }
        // Subtree scopes run first. If a plain scope had already added unit X, Aşağı(X) would
        // return at once on the failed Add and skip X's children.
        foreach (var k in kap.OrderByDescending(x => x.AltBirimler))
        {
            if (k.AltBirimler) Aşağı(k.BirimId, 0);
            else s.Add(k.BirimId);
        }
        return s;
    }

    /// <summary>
    /// Recomputes the visible set on every call, so loops calling it repeat the scope and tree
    /// queries.
    /// </summary>
    public bool Gorebilir(int birimId) { var s = GorunurBirimler(); return s == null || s.Contains(birimId); }

    private void BirimDenetle(int birimId)
    { if (!Gorebilir(birimId)) throw new YetkiHatasi("Bu birimi görme yetkiniz yok."); }

    // ---------------- Birim raporu ----------------

    /// <summary>Birim başına belge geliri/gideri ve personel sayısı (alt birimler dahil). Belge borcu/alacağı
    /// değil MATRAHI özetlenir (tahakkuk gelir/gider; KDV ayrı akar).</summary>
    public List<KBirimSatir> BirimRaporu(DateOnly bas, DateOnly bit, OrgTuru? tur = null)
    {
        // Needs view rights on both kurumsal and muhasebe.
        Gor(); O.Gor("muhasebe", "muhasebe.gor");
        var gor = GorunurBirimler();
        var org = new OrganizasyonServisi(Db, O).Agac(false);
        // Expects at most one unit row per document, because ToDictionary throws on a repeated
        // BelgeId.
        var bag = Db.BelgeBirimleri.AsNoTracking().ToDictionary(x => x.BelgeId, x => x.BirimId);
        // Only Kesin documents dated inside [bas, bit], both ends inclusive, are kept. Documents
        // without a unit link are dropped in memory after the query.
        var belgeler = Db.Belgeler.AsNoTracking()
            .Where(b => b.Durum == BelgeDurumu.Kesin && b.Tarih >= bas && b.Tarih <= bit)
            .Select(b => new { b.Id, b.Tur, b.MatrahKurus }).ToList()
            .Where(b => bag.ContainsKey(b.Id))
            .Select(b => new { Birim = bag[b.Id], b.Tur, b.MatrahKurus }).ToList();
        // Doğrudan (özetlenmemiş) matrahlar: birim → (gelir, gider).
        var dogrudan = belgeler.GroupBy(x => x.Birim).ToDictionary(g => g.Key,
            g => (gelir: g.Where(x => MuhasebeServisi.Giris(x.Tur)).Sum(x => x.MatrahKurus),
                  gider: g.Where(x => !MuhasebeServisi.Giris(x.Tur)).Sum(x => x.MatrahKurus)));
        // Doğrudan personel sayısı da özetlenir: bir bölgenin personeli
        // o bölgenin şubelerinde çalışıyor, bölgenin kendisinde değil.
        var personel = Db.PersonelAtamalari.AsNoTracking()
            .Where(a => a.BirimId != null && a.Baslangic <= bit && (a.Bitis == null || a.Bitis >= bit))
            .Select(a => new { B = a.BirimId!.Value, a.PersonelId }).ToList();
        var cocuk = org.Select(x => x.Birim).ToLookup(x => x.UstId, x => x.Id);
        (long gelir, long gider, HashSet<int> kisiler) Kat(int id, int d)
        {
            // A unit with no documents gets the default tuple (0, 0).
            var (g0, d0) = dogrudan.GetValueOrDefault(id);
            long g = g0, gi = d0;
            // Staff are counted only from assignments active on the end date bit, not on any day
            // in the period.
            var kisi = personel.Where(x => x.B == id).Select(x => x.PersonelId).ToHashSet();
            // Descent stops below depth 20, so deeper units add nothing to their ancestors'
            // totals.
            if (d < 20)
                foreach (var c in cocuk[id])
                {
                    var (cg, cd, ck) = Kat(c, d + 1);
                    // Staff are merged as sets, so a person assigned in several units of one
                    // subtree counts once. For example, A has {1, 2} and child B has {2, 3}, so A
                    // shows 3.
                    g += cg; gi += cd; kisi.UnionWith(ck);
                }
            return (g, gi, kisi);
        }
        // The visibility and type filters choose which rows appear, but Kat sums every descendant
        // in the tree, whether visible or not. Fark is gelir minus gider.
        return org.Where(x => (gor == null || gor.Contains(x.Birim.Id)) && (tur == null || x.Birim.Tur == tur))
            .Select(x => { var (gl, gd, kisi) = Kat(x.Birim.Id, 0); return new KBirimSatir(x.Birim.Id, x.Birim.Ad, x.Birim.Tur, x.Yol, gl, gd, gl - gd, kisi.Count); })
            .ToList();
    }

    /// <summary>Seçilen birimleri aynı dönem için yan yana verir.</summary>
    public List<KBirimSatir> Karsilastir(IEnumerable<int> birimler, DateOnly bas, DateOnly bit)
    {
        var s = birimler.ToList();
        // Every requested unit is checked before any work is done; the first invisible one throws.
        foreach (var x in s) BirimDenetle(x);
        var r = BirimRaporu(bas, bit).ToDictionary(x => x.BirimId);
        // Output follows the input order. Ids absent from the report are dropped, and repeated ids
        // repeat their row.
        return s.Where(r.ContainsKey).Select(x => r[x]).ToList();
    }

    /// <summary>Adla birim bul (görünürlük filtreli). Tam eşleşme > kelime eşleşmesi ya da
    /// önek; tek sonuç çıkmazsa (null) → kullanıcı seçer.</summary>
    public OrgBirim? BirimBul(string ad)
    {
        Gor();
        var q = KomutArama.Sadele(ad);
        var gor = GorunurBirimler();
        var s = Db.OrgBirimler.AsNoTracking().Where(x => x.Aktif).ToList()
            .Where(x => gor == null || gor.Contains(x.Id)).ToList();
        // An exact normalised name wins, the first one found if several match. Otherwise a word or
        // prefix match is used only when exactly one unit matches. For example, "merkez" against
        // "Merkez Şube" and "Merkez Depo" returns null.
        return s.FirstOrDefault(x => KomutArama.Sadele(x.Ad) == q)
            ?? (s.Where(x => KomutArama.Sadele(x.Ad).Split(' ').Contains(q)
                          || KomutArama.Sadele(x.Ad).StartsWith(q)).ToList() is { Count: 1 } o ? o[0] : null);
    }

    /// <summary>Belgenin MALİYET MERKEZİ — gelir/gider ile karışmasın.
    /// null = kaldırır.</summary>
    public void MaliyetMerkeziYaz(int belgeId, int? mmId)
    {
        // Needs write rights on muhasebe and view rights on kurumsal; the whole change runs inside
        // Db.Islem.
        O.Yaz("muhasebe", "muhasebe.yaz"); Gor();
        Db.Islem(() =>
        {
            Bul<Belge>(belgeId, "Belge");
            var m = Db.BelgeMaliyetMerkezleri.FirstOrDefault(x => x.BelgeId == belgeId);
            // An existing link must point to a visible unit before it can be changed or removed.
            if (m != null) BirimDenetle(m.MaliyetMerkeziId);
            // A null mmId removes the link if one exists; with no link, SaveChanges runs with
            // nothing pending.
            if (mmId is not { } id) { if (m != null) Db.BelgeMaliyetMerkezleri.Remove(m); Db.SaveChanges(); return; }
            var b = Bul<OrgBirim>(id, "Maliyet merkezi");
            // Only units of type MaliyetMerkezi are accepted; other unit types are rejected even
            // when visible.
            if (b.Tur != OrgTuru.MaliyetMerkezi) throw Hata("Seçilen birim maliyet merkezi değil.");
            BirimDenetle(id);
            if (m == null) Db.BelgeMaliyetMerkezleri.Add(new() { BelgeId = belgeId, MaliyetMerkeziId = id });
            else m.MaliyetMerkeziId = id;
            Db.SaveChanges();
        });
    }

    /// <summary>Maliyet merkezi kârlılık iskeleti (gelir/gider).</summary>
    public List<(int Id, string Ad, long Gelir, long Gider)> MaliyetMerkeziRaporu(DateOnly bas, DateOnly bit)
    {
        Gor(); O.Gor("muhasebe", "muhasebe.gor");
        var gor = GorunurBirimler();
        // Every visible cost centre is listed, with no Aktif filter, so inactive ones appear too.
        var mm = Db.OrgBirimler.AsNoTracking().Where(x => x.Tur == OrgTuru.MaliyetMerkezi)
            .ToList().Where(x => gor == null || gor.Contains(x.Id)).ToDictionary(x => x.Id, x => x.Ad);
        // Only links to visible cost centres are kept, so bag[b.Id] below always finds a key for
        // each fetched document.
        var bag = Db.BelgeMaliyetMerkezleri.AsNoTracking().ToList().Where(x => mm.ContainsKey(x.MaliyetMerkeziId))
            .ToDictionary(x => x.BelgeId, x => x.MaliyetMerkeziId);
        var ids = bag.Keys.ToList();
        var bl = Db.Belgeler.AsNoTracking().Where(b => ids.Contains(b.Id) && b.Durum == BelgeDurumu.Kesin
                && b.Tarih >= bas && b.Tarih <= bit)
            .Select(b => new { b.Id, b.Tur, b.MatrahKurus }).ToList();
        // Cost centres with no documents still appear, with 0/0; rows are sorted by name.
        return mm.Select(m => (Id: m.Key, Ad: m.Value,
                Gelir: bl.Where(b => bag[b.Id] == m.Key && MuhasebeServisi.Giris(b.Tur)).Sum(b => b.MatrahKurus),
                Gider: bl.Where(b => bag[b.Id] == m.Key && !MuhasebeServisi.Giris(b.Tur)).Sum(b => b.MatrahKurus)))
            .OrderBy(x => x.Ad).ToList();
    }

    // ---------------- Bütçe ----------------

    public KurumsalButce ButceKaydet(KurumsalButce b)
    {
        // Needs the kurumsal.finans write right.
        O.Yaz("kurumsal", "kurumsal.finans");
        Bul<OrgBirim>(b.BirimId, "Birim"); BirimDenetle(b.BirimId);
        // These checks guarantee a positive amount, so ButceDurumu can divide by TutarKurus for
        // budgets saved here.
        if (b.TutarKurus <= 0) throw Hata("Bütçe tutarı sıfırdan büyük olmalı.");
        if (b.Bit < b.Bas) throw Hata("Bitiş başlangıçtan önce olamaz.");
        if (b.UyariYuzde is < 1 or > 100) throw Hata("Uyarı eşiği %1–100 olmalı.");
        var e = b.Id == 0 ? Db.KurumsalButceler.Add(new()).Entity : Bul<KurumsalButce>(b.Id, "Bütçe");
        // On update, both the unit already stored and the new unit must be visible.
        if (b.Id != 0) BirimDenetle(e.BirimId);
        e.BirimId = b.BirimId; e.Gelir = b.Gelir; e.Bas = b.Bas; e.Bit = b.Bit;
        e.TutarKurus = b.TutarKurus; e.UyariYuzde = b.UyariYuzde; e.Not = Temiz(b.Not, 300);
        Db.SaveChanges();
        return e;
    }

    public List<KButceDurum> ButceDurumu()
    {
        Gor();
        var gor = GorunurBirimler();
        var b = Db.KurumsalButceler.AsNoTracking().ToList()
            .Where(b => gor == null || gor.Contains(b.BirimId)).ToList();
        var dondurulen = new List<KButceDurum>();
        // Her bütçe aralığı için birim raporunu BİR kez al (aralıkta birden çok birim olabilir).
        foreach (var aralik in b.GroupBy(x => (x.Bas, x.Bit)))
        {
            var rapor = BirimRaporu(aralik.Key.Bas, aralik.Key.Bit).ToDictionary(x => x.BirimId);
            foreach (var k in aralik)
            {
                // A unit missing from the report yields 0 realised and the name "?".
                var s = rapor.GetValueOrDefault(k.BirimId);
                // Gelir bütçesi GELİRLE, gider bütçesi GİDERLE eşleşir.
                long gerceklesen = s == null ? 0 : (k.Gelir ? s.Gelir : s.Gider);
                // Example: 45,000 kuruş realised against a 60,000 budget gives 75.0.
                var yuzde = Math.Round(gerceklesen * 100m / k.TutarKurus, 1);
                // Remaining can go negative. Uyari fires at or above the threshold for both kinds,
                // while Asildi applies only to expense budgets strictly above their amount.
                dondurulen.Add(new(k, s?.Birim ?? "?", gerceklesen, k.TutarKurus - gerceklesen, yuzde,
                    Uyari: yuzde >= k.UyariYuzde, Asildi: !k.Gelir && gerceklesen > k.TutarKurus));
            }
        }
        // Rows are sorted by highest percentage first.
        return dondurulen.OrderByDescending(x => x.Yuzde).ToList();
    }

    // ---------------- Kadro ----------------

    public void KadroYaz(int birimId, int plan)
    {
        O.Yaz("kurumsal", "kurumsal.yonet"); BirimDenetle(birimId);
        // Upsert of one plan per unit; the plan must be between 0 and 100000.
        if (plan is < 0 or > 100000) throw Hata("Plan sayısı geçersiz.");
        var k = Db.KurumsalKadrolar.FirstOrDefault(x => x.BirimId == birimId);
        if (k == null) Db.KurumsalKadrolar.Add(new() { BirimId = birimId, PlanSayi = plan });
        else k.PlanSayi = plan;
        Db.SaveChanges();
    }

    public List<KKadroDurum> KadroDurumu()
    {
        // Needs personnel view rights, which is why YonetimOzeti checks that right before calling
        // this.
        Gor(); O.Gor("personel", "personel.gor");
        var gor = GorunurBirimler();
        var g = Bugun;
        var ad = Db.OrgBirimler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var akt = Db.PersonelAtamalari.AsNoTracking()
            .Where(a => a.BirimId != null && a.Baslangic <= g && (a.Bitis == null || a.Bitis >= g))
            .Select(a => new { B = a.BirimId!.Value, a.PersonelId }).ToList();
        return Db.KurumsalKadrolar.AsNoTracking().ToList()
            .Where(k => gor == null || gor.Contains(k.BirimId))
            .Select(k => {
                // Counts distinct people with an assignment active today directly in the unit.
                // Unlike BirimRaporu, child units are not rolled up.
                var n = akt.Where(a => a.B == k.BirimId).Select(a => a.PersonelId).Distinct().Count();
                // The shortfall never goes below zero. For example, plan 5 with 7 people gives
                // Eksik 0.
                return new KKadroDurum(k.BirimId, ad.GetValueOrDefault(k.BirimId, "?"), k.PlanSayi, n,
                    Math.Max(0, k.PlanSayi - n));
            }).OrderByDescending(x => x.Eksik).ToList();
    }

    // ---------------- Yönetici paneli ----------------

    /// <summary>Role göre pano kartları: görebildiği birimlerin gelir/gideri, bütçe aşımı,
    /// cari alacak/borç, onayı bekleyen, kadro açığı, kritik stok ve açık satın alma siparişleri.</summary>
    public List<KPanoKart> Pano(string rol, DateOnly? bugun = null)
    {
        Gor();
        var g = bugun ?? Bugun;
        // The period is month-to-date: from the 1st of g's month through g.
        var bas = new DateOnly(g.Year, g.Month, 1);
        var k = new List<KPanoKart>();
        // A card needs both the module switched on and the permission.
        bool Var(string m, string y) => O.ModulAcik(m) && O.Var(y);

        // Kısıtsız (tüm birimleri gören) kullanıcı mı?
        var tamGorunum = GorunurBirimler() == null;
        if (Var("muhasebe", "muhasebe.gor") && (rol is "genel_mudur" or "finans" or "sube"))
        {
            // The sube role sees every unit type. Other roles first get branches only, then fall
            // back to subsidiaries, regions and legal entities when there are no branch rows.
            var r = BirimRaporu(bas, g, rol == "sube" ? null : OrgTuru.Sube);
            if (r.Count == 0 && rol != "sube")
                r = BirimRaporu(bas, g).Where(x => x.Tur is OrgTuru.BagliSirket or OrgTuru.Bolge or OrgTuru.TuzelKisi).ToList();
            if (r.Count > 0)
            {
                // En üst birimler (diğerlerinin atası ya da tek): toplamları çift saymadan
                k.Add(new("Birim gelirleri (bu ay)",
                    P.Yaz(r.Where(x => r.All(y => y.BirimId == x.BirimId || !x.Yol.StartsWith(y.Yol + " › "))).Sum(x => x.Gelir)),
                    "en yüksek: " + r.OrderByDescending(x => x.Gelir).First().Birim + " "
                    + P.Yaz(r.OrderByDescending(x => x.Gelir).First().Gelir), "kurumsal/birimler"));
                k.Add(new("Birim giderleri (bu ay)",
                    P.Yaz(r.Where(x => r.All(y => y.BirimId == x.BirimId || !x.Yol.StartsWith(y.Yol + " › "))).Sum(x => x.Gider)),
                    $"{r.Count} birim", "kurumsal/birimler"));
            }
        }
        if (Var("muhasebe", "muhasebe.gor") && (rol is "genel_mudur" or "finans" or "sube"))
        {
            var b = ButceDurumu();
            // Counts exceeded budgets; the subtitle counts budgets that are in warning but not yet
            // exceeded.
            k.Add(new("Bütçe aşımı", b.Count(x => x.Asildi).ToString(),
                b.Count == 0 ? "Birim bütçesi tanımlı değil" : $"{b.Count(x => x.Uyari && !x.Asildi)} bütçe uyarıda", "kurumsal/butce"));
        }
        // Firm-wide balances are shown only to a finance user with unrestricted visibility and the
        // kurumsal.finans right, since cari balances are not split by unit.
        if (rol == "finans" && tamGorunum && Var("muhasebe", "muhasebe.gor") && O.Var("kurumsal.finans"))
        {
            // Firma geneli cari bakiyeleri: pozitifler alacak, negatifler borç.
            var ms = new MuhasebeServisi(Db, O);
            // CariBakiye runs once per active cari. Positive balances sum to Alacaklar, and
            // negative balances are negated into Borçlar.
            var bak = Db.Cariler.AsNoTracking().Where(c => c.Aktif).Select(c => c.Id).ToList()
                .Select(ms.CariBakiye).ToList();
            k.Add(new("Alacaklar", P.Yaz(bak.Where(x => x > 0).Sum()), "cari bakiyeleri (firma geneli)", "muhasebe/cariler"));
            k.Add(new("Borçlar", P.Yaz(-bak.Where(x => x < 0).Sum()), "cari bakiyeleri (firma geneli)", "muhasebe/cariler"));
        }
        var on = new KritikOnayServisi(Db, O);
        // This card is added for every role and needs no module check. Only approvals whose
        // current turn belongs to this user count.
        var bekleyen = on.Liste(false).Where(on.SiraBende).ToList();
        k.Add(new("Onayımı bekleyen", bekleyen.Count.ToString(),
            bekleyen.Count == 0 ? "Bekleyen onay yok" : string.Join(" · ", bekleyen.Take(3)
                .Select(x => x.Aciklama.Length > 40 ? x.Aciklama[..40] + "…" : x.Aciklama)), "ayarlar"));
        if (rol is "ik" or "genel_mudur" or "sube" && Var("personel", "personel.gor"))
        {
            var kadro = KadroDurumu();
            // With full visibility the report is skipped and all employees who have not left by
            // today are counted. Otherwise the top-level rows' Personel is summed, using the same
            // rule as the income card.
            var r = tamGorunum ? new List<KBirimSatir>() : BirimRaporu(bas, g);
            k.Add(new("Personel (aktif atama)",
                (tamGorunum ? Db.Personeller.AsNoTracking().Count(p => p.CikisTarihi == null || p.CikisTarihi >= g)
                            : r.Where(x => r.All(y => y.BirimId == x.BirimId || !x.Yol.StartsWith(y.Yol + " › "))).Sum(x => x.Personel)).ToString(),
                kadro.Count == 0 ? "Kadro planı yok" : $"{kadro.Sum(x => x.Eksik)} kişilik açık · {kadro.Count(x => x.Eksik > 0)} birimde", "kurumsal/kadro"));
        }
        if (rol is "operasyon" or "sube" && Var("stok", "stok.gor"))
        {
            var kritik = new StokServisi(Db, O).KritikStoklar().Count;
            k.Add(new("Kritik stok", kritik.ToString(),
                "en az stok seviyesinin altındaki ürünler", "stok/kritik"));
            // Open orders are those awaiting approval, approved, or partly delivered.
            var siparis = Db.SatinAlmaSiparisleri.AsNoTracking().Count(x => x.Durum == SatinAlmaSiparisDurumu.OnayBekliyor
                || x.Durum == SatinAlmaSiparisDurumu.Onaylandi || x.Durum == SatinAlmaSiparisDurumu.KismenTeslim);
            k.Add(new("Açık satın alma siparişi", siparis.ToString(), "onay bekleyen / teslim bekleyen", "stok/satinalma"));
        }
        // Card order follows the blocks above; cards whose conditions fail are simply absent.
        return k;
    }

    /// <summary>Kurallı özet metni. Yönetim raporu
    /// niteliğinde; YASAL MALİ TABLO DEĞİLDİR (özetin kendisi de bunu söyler).</summary>
    public string YonetimOzeti(DateOnly bas, DateOnly bit)
    {
        Gor();
        var r = BirimRaporu(bas, bit);
        // Same top-level rule as in Pano, so nested units are not double-counted in the totals.
        var s = r.Where(x => r.All(y => y.BirimId == x.BirimId || !x.Yol.StartsWith(y.Yol + " › "))).ToList();
        var c = new List<string> { $"{Tarih.Yaz(bas)} – {Tarih.Yaz(bit)} yönetim özeti (yönetim raporu; yasal mali tablo değildir)." };
        if (s.Count == 0) c.Add("Görebildiğiniz birim yok ya da birimlere bağlı belge yok.");
        else
        {
            c.Add($"Görünür birimlerin geliri {P.Yaz(s.Sum(x => x.Gelir))}, gideri {P.Yaz(s.Sum(x => x.Gider))}, farkı {P.Yaz(s.Sum(x => x.Fark))}.");
            var enGelir = r.Where(x => x.Tur == OrgTuru.Sube).OrderByDescending(x => x.Gelir).ToList();
            // Branches are ranked by income only when there are at least two.
            if (enGelir.Count > 1) c.Add($"En yüksek gelirli şube {enGelir[0].Birim} ({P.Yaz(enGelir[0].Gelir)}), en düşük {enGelir[^1].Birim} ({P.Yaz(enGelir[^1].Gelir)}).");
        }
        var asan = ButceDurumu().Where(x => x.Asildi).ToList();
        // At most five over-budget units are named, with their percentage.
        if (asan.Count > 0) c.Add("Bütçeyi aşan: " + string.Join(", ", asan.Take(5).Select(x => $"{x.Birim} (%{x.Yuzde})")) + ".");
        if (O.ModulAcik("personel") && O.Var("personel.gor"))
        {
            var eksik = KadroDurumu().Where(x => x.Eksik > 0).ToList();
            if (eksik != null && eksik.Count > 0) c.Add("Kadro açığı: " + string.Join(", ", eksik.Take(5).Select(x => $"{x.Birim} {x.Eksik} kişi")) + ".");
        }
        return string.Join(" ", c);
    }

    // ---------------- Birim ↔ iş nesnesi ----------------

    /// <summary>Belgesiz nesneyi (hesap/depo/cari) bağda tut ya da boz.
    /// <paramref name="birimId"/> null → bağ kaldırılır.</summary>
    public BirimKaynak? KaynakBagla(string tur, int kayitId, int? birimId)
    {
        // Needs kurumsal.yonet, not a write right on the linked module.
        Yonet();
        if (tur is not ("hesap" or "depo" or "cari")) throw Hata("Geçersiz kaynak türü.");
        // The check reads the table that matches the type; any type other than hesap or depo
        // reaches here only as cari.
        var var = tur switch
        {
            "hesap" => Db.Hesaplar.AsNoTracking().Any(x => x.Id == kayitId),
            "depo" => Db.Depolar.AsNoTracking().Any(x => x.Id == kayitId),
            _ => Db.Cariler.AsNoTracking().Any(x => x.Id == kayitId),
        };
        if (!var) throw Hata("Kayıt bulunamadı.");
        var e = Db.BirimKaynaklari.FirstOrDefault(x => x.Tur == tur && x.KayitId == kayitId);
        // An existing link must point to a visible unit before it is moved or removed.
        if (e != null) BirimDenetle(e.BirimId);
        if (birimId is not { } bid)
        {
            // Unlinking saves only when a link existed, and returns null either way.
            if (e != null) { Db.BirimKaynaklari.Remove(e); Db.SaveChanges(); }
            return null;
        }
        BirimDenetle(bid);
        Bul<OrgBirim>(bid, "Birim");
        // At most one link per (Tur, KayitId): the existing row is reused, otherwise a new one is
        // added.
        e ??= Db.BirimKaynaklari.Add(new() { Tur = tur, KayitId = kayitId }).Entity;
        e.BirimId = bid;
        Db.SaveChanges();
        return e;
    }

    /// <summary>
    /// Returns every link, ordered by type then record id; no visibility filter is applied.
    /// </summary>
    public List<BirimKaynak> Kaynaklar()
    { Gor(); return Db.BirimKaynaklari.AsNoTracking().OrderBy(x => x.Tur).ThenBy(x => x.KayitId).ToList(); }

    // ---------------- Grup şirketleri (konsolide eleme iskeleti) ----------------

    /// <summary>Bağlı şirketin cari kaydına grubun MIVODOR firma kimliğini bağlar
    /// (kayıt yoksa oluşturur, varsa günceller).</summary>
    public GrupSirketi GrupSirketiYaz(int cariId, string grupFirmaId, string? ad)
    {
        O.Yaz("kurumsal", "kurumsal.konsolide");
        Bul<Cari>(cariId, "Cari");
        // The id is passed through Temiz with a 64-character limit, and an empty result is
        // rejected.
        grupFirmaId = Temiz(grupFirmaId, 64);
        if (grupFirmaId == "") throw Hata("Grup şirketinin MIVODOR firma kimliğini seçin.");
        // One record per cari: it is created on first call and updated afterwards, with the name
        // limited to 120 characters.
        var g = Db.GrupSirketleri.FirstOrDefault(x => x.CariId == cariId);
        if (g == null) { g = new() { CariId = cariId }; Db.GrupSirketleri.Add(g); }
        g.GrupFirmaId = grupFirmaId;
        g.Ad = Temiz(ad, 120);
        Db.SaveChanges();
        return g;
    }

    // ---------------- Roller için hazır görünümler ----------------

    public static readonly (string Kod, string Ad)[] Panolar =
    [
        ("genel_mudur", "Genel müdür"), ("finans", "Finans (CFO)"), ("ik", "İnsan kaynakları"),
        ("operasyon", "Operasyon"), ("sube", "Şube / birim müdürü"),
    ];
}
