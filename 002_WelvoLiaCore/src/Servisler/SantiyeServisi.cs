/*
 * Keeps construction sites (şantiye) and connects each one to accounting, stock, payroll and
 * machine records. Kaydet saves a site and, when the stok or makine module is open, opens a stock
 * depot and machine location that carry its name. Expenses and collections go through
 * MuhasebeServisi, and material moves go through StokServisi using the site's depot. Every
 * movement is tagged with SantiyeId, and Ozet reads those tags back to build a cost summary, a
 * material table, a timeline and warnings. Money in the summary is zeroed unless the session has
 * the "santiye.maliyet" permission.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Şantiye kartı: şantiyenin faturaları, ödemeleri, malzeme hareketleri ve
/// makine zimmetleri tek yerde izlenir.
/// </summary>
public sealed class SantiyeServisi : ServisTemeli
{
    public SantiyeServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Maps a status to its display name; any value not matched above falls through to "İptal".
    /// </summary>
    public static string DurumAd(SantiyeDurumu d) => d switch
    {
        SantiyeDurumu.Planlandi => "Planlandı", SantiyeDurumu.Aktif => "Aktif",
        SantiyeDurumu.Beklemede => "Beklemede", SantiyeDurumu.Tamamlandi => "Tamamlandı", _ => "İptal"
    };

    // ---------- şantiye ----------

    public Santiye Kaydet(Santiye s)
    {
        O.Yaz("santiye", "santiye.yaz");
        if (string.IsNullOrWhiteSpace(s.Ad)) throw Hata("Şantiye adını yazın.");
        if (s.PlanlananBitis is { } pb && s.Baslangic is { } bb && pb < bb) throw Hata("Planlanan bitiş başlangıçtan önce olamaz.");
        if (s.SozlesmeKurus < 0) throw Hata("Sözleşme bedeli eksi olamaz.");
        // The lookup's result is discarded; it only checks the referenced customer before the
        // transaction starts.
        if (s.CariId is not null) Bul<Cari>(s.CariId, "Müşteri");
        return Db.Islem(() =>
        {
            bool yeni = s.Id == 0;
            // A new site gets a fresh tracked entity and an existing one is reloaded, so fields
            // are copied from s instead of attaching the caller's object.
            Santiye v = yeni ? Db.Santiyeler.Add(new Santiye()).Entity : Bul<Santiye>(s.Id, "Şantiye");
            string kod = Temiz(s.Kod, 30).ToUpperInvariant();
            // A blank code gets the next "ST" sequence number for a new site, while an existing
            // site keeps its stored code.
            if (kod.Length == 0) kod = yeni ? Db.SiradakiNo("ST") : v.Kod;
            // Excluding v.Id skips the site's own row; for a new site v.Id is still 0, so every
            // stored site is compared.
            if (Db.Santiyeler.Any(x => x.Kod == kod && x.Id != v.Id)) throw Hata("Bu şantiye kodu kullanılıyor.");
            v.Kod = kod; v.Ad = Temiz(s.Ad, 160); v.CariId = s.CariId; v.Adres = Temiz(s.Adres, 500);
            v.Baslangic = s.Baslangic; v.PlanlananBitis = s.PlanlananBitis; v.GercekBitis = s.GercekBitis;
            v.SorumluPersonelId = s.SorumluPersonelId; v.SozlesmeKurus = s.SozlesmeKurus; v.SozlesmeKdvOran = s.SozlesmeKdvOran;
            v.Aciklama = Temiz(s.Aciklama, 2000); v.DosyaYollari = Temiz(s.DosyaYollari, 4000);
            // Marking a site complete without an actual end date stamps today; an existing
            // GercekBitis is kept.
            if (s.Durum == SantiyeDurumu.Tamamlandi && v.GercekBitis is null) v.GercekBitis = Bugun;
            v.Durum = s.Durum;
            // This save gives a new site its Id before the depot and location below reference it
            // through SantiyeId.
            Db.SaveChanges();
            // şantiyenin malzeme deposu ve makine konumu yoksa açılır, varsa adı güncellenir
            if (v.StokDepoId is null && O.ModulAcik("stok"))
            {
                // The depot is saved at once so its generated Id can be stored in v.StokDepoId;
                // with the stok module closed no depot is created.
                var d = Db.Depolar.Add(new StokDepo { Ad = "Şantiye: " + v.Ad, Tur = "Şantiye", SantiyeId = v.Id }).Entity;
                Db.SaveChanges(); v.StokDepoId = d.Id;
            }
            else if (v.StokDepoId is { } did)                       // ad değişince burada da
                Db.Depolar.First(x => x.Id == did).Ad = "Şantiye: " + v.Ad;
            if (v.MakineKonumId is null && O.ModulAcik("makine"))
            {
                // Same pattern as the depot: save to obtain the location Id, then link it back to
                // the site.
                var k = Db.MakineKonumlari.Add(new MakineKonum { Ad = "Şantiye: " + v.Ad, Tur = KonumTuru.Santiye, SantiyeId = v.Id }).Entity;
                Db.SaveChanges(); v.MakineKonumId = k.Id;
            }
            else if (v.MakineKonumId is { } kid)
                Db.MakineKonumlari.First(x => x.Id == kid).Ad = "Şantiye: " + v.Ad;
            return v;
        });
    }

    /// <summary>
    /// With kapananlarDahil false, completed and cancelled sites are left out; results sort by the
    /// numeric order of Durum and then by name.
    /// </summary>
    public List<Santiye> Liste(bool kapananlarDahil = true)
    {
        O.Gor("santiye", "santiye.gor");
        return Db.Santiyeler.AsNoTracking()
            .Where(x => kapananlarDahil || (x.Durum != SantiyeDurumu.Tamamlandi && x.Durum != SantiyeDurumu.Iptal))
            .OrderBy(x => x.Durum).ThenBy(x => x.Ad).ToList();
    }

    // ---------- şantiyeye masraf / tahsilat ----------

    /// <summary>
    /// Şantiyeye masraf işler: cari ve belge no varsa gelen fatura, yoksa gider
    /// belgesi yazılır; ödeme hesabı verilirse ödemesi de hemen kaydedilir.
    /// </summary>
    public Belge MasrafEkle(int santiyeId, DateOnly tarih, int kategoriId, long tutarKurus, int kdvOran,
        bool kdvDahil, string aciklama, int? cariId = null, string belgeNo = "", int? hesapId = null, string dosyaYolu = "")
    {
        O.Yaz("santiye", "santiye.yaz");
        // The expense is recorded as a Belge through MuhasebeServisi, so it cannot be stored while
        // that module is closed.
        if (!O.ModulAcik("muhasebe")) throw Hata("Şantiye masrafı ön muhasebeye işlendiği için Ön Muhasebe modülü açık olmalı.");
        if (tutarKurus <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        var s = Bul<Santiye>(santiyeId, "Şantiye");
        return Db.Islem(() =>
        {
            MuhasebeServisi muh = new(Db, O);
            // The document type is Alis only when both a customer and a non-blank document number
            // are given; otherwise it is Gider. The description joins the site code, the text and
            // only the file name of dosyaYolu with " · ", dropping blank parts, e.g. "Şantiye A1 ·
            // çimento · Dosya: fis.pdf".
            var b = muh.BelgeKaydet(new Belge
            {
                Tur = cariId is not null && belgeNo.Trim().Length > 0 ? BelgeTuru.Alis : BelgeTuru.Gider,
                Tarih = tarih, CariId = cariId, KategoriId = kategoriId, SantiyeId = s.Id,
                BelgeNo = belgeNo, KdvDahil = kdvDahil,
                Aciklama = string.Join(" · ", new[] { "Şantiye " + s.Kod, aciklama,
                    dosyaYolu.Length > 0 ? "Dosya: " + Path.GetFileName(dosyaYolu) : "" }.Where(x => x.Trim().Length > 0)),
                Kalemler = [new BelgeKalem { Aciklama = string.IsNullOrWhiteSpace(aciklama) ? "Şantiye masrafı" : aciklama,
                    Miktar = 1m, Birim = "adet", BirimFiyatKurus = tutarKurus, KdvOran = kdvOran }]
            });
            // The payment uses b.GenelKurus, the total after BelgeKaydet has applied the VAT
            // settings, not the raw tutarKurus. It is written inside the same Db.Islem call as the
            // document.
            if (hesapId is { } hid)                       // peşin/kart ise HEMEN ödeme
                muh.HareketKaydet(new Hareket
                {
                    Tur = HareketTuru.Odeme, Tarih = tarih, HesapId = hid, BelgeId = b.Id,
                    CariId = cariId, SantiyeId = s.Id, TutarKurus = b.GenelKurus,
                    Aciklama = "Şantiye masrafı ödemesi"
                });
            return b;
        });
    }

    /// <summary>
    /// Şantiyenin malzeme deposu; depo yoksa hata verir.
    /// </summary>
    private int SantiyeDepo(Santiye s) => s.StokDepoId ?? throw Hata(
        "Bu şantiyenin malzeme deposu yok (Stok modülü açık olmalı).");

    /// <summary>
    /// Moves stock from kaynakDepoId into the site depot; SantiyeDepo throws before the transfer
    /// when the site has no depot.
    /// </summary>
    public string MalzemeGonder(int santiyeId, int urunId, int kaynakDepoId, decimal miktar, string birim,
        string teslimEden, string teslimAlan, string aciklama = "", DateTime? zaman = null)
    {
        O.Yaz("santiye", "santiye.yaz");
        var s = Bul<Santiye>(santiyeId, "Şantiye");
        // Trim removes the trailing space when aciklama is empty, giving e.g. "A1 gönderim.".
        return new StokServisi(Db, O).Transfer(urunId, kaynakDepoId, SantiyeDepo(s), miktar, birim, teslimEden, teslimAlan,
            $"{s.Kod} gönderim. {aciklama}".Trim(), zaman);
    }

    /// <summary>
    /// Şantiyede tüketim ya da fire — malzeme şantiye deposundan düşer ve
    /// şantiyenin maliyetine eklenir.
    /// </summary>
    public string MalzemeTuket(int santiyeId, int urunId, decimal miktar, string birim, string aciklama,
        bool fire = false)
    {
        // Passing santiyeId tags the stock exit with the site, and Ozet reads SantiyeTuketim and
        // Fire movements with that tag as site cost.
        O.Yaz("santiye", "santiye.yaz");
        var s = Bul<Santiye>(santiyeId, "Şantiye");
        return new StokServisi(Db, O).Cikis(urunId, SantiyeDepo(s), miktar, birim,
            fire ? StokHareketTuru.Fire : StokHareketTuru.SantiyeTuketim,
            $"{s.Kod} {(fire ? "fire" : "tüketim")}. {aciklama}".Trim(), santiyeId: s.Id);
    }

    /// <summary>
    /// Şantiye deposundan başka bir depoya geri alma — dönen malzeme.
    /// </summary>
    public string MalzemeIade(int santiyeId, int urunId, int hedefDepoId, decimal miktar, string birim,
        string teslimEden, string teslimAlan, string aciklama)
    {
        O.Yaz("santiye", "santiye.yaz");
        var s = Bul<Santiye>(santiyeId, "Şantiye");
        // The reverse of MalzemeGonder: the site depot is the source. No time is passed, so
        // StokServisi's default applies.
        return new StokServisi(Db, O).Transfer(urunId, SantiyeDepo(s), hedefDepoId, miktar, birim, teslimEden, teslimAlan,
            $"{s.Kod} iade. {aciklama}".Trim());
    }

    public Hareket TahsilatEkle(int santiyeId, DateOnly tarih, long tutarKurus, int hesapId, string tur, string aciklama, int? belgeId = null)
    {
        O.Yaz("santiye", "santiye.yaz");
        if (!O.ModulAcik("muhasebe")) throw Hata("Tahsilat ön muhasebeye işlendiği için Ön Muhasebe modülü açık olmalı.");
        var s = Bul<Santiye>(santiyeId, "Şantiye");
        // A collection needs the site's customer, because the movement's CariId comes from the
        // site and not from a parameter.
        if (s.CariId is null) throw Hata("Önce şantiyenin müşterisini (cari) seçin.");
        // tur is stored as Yontem (trimmed to 30) and also goes into the description; blank parts
        // are dropped from the " · " join.
        return new MuhasebeServisi(Db, O).HareketKaydet(new Hareket
        {
            Tur = HareketTuru.Tahsilat, Tarih = tarih, HesapId = hesapId, CariId = s.CariId, BelgeId = belgeId,
            SantiyeId = s.Id, TutarKurus = tutarKurus, Yontem = Temiz(tur, 30),
            Aciklama = string.Join(" · ", new[] { "Şantiye " + s.Kod, tur, aciklama }.Where(x => !string.IsNullOrWhiteSpace(x)))
        });
    }

    // ---------- maliyet özeti ----------

    /// <summary>
    /// Şantiyenin maliyet özeti: sözleşme, fatura, tahsilat, ödeme, maliyet
    /// kalemleri, malzeme, zimmet, zaman çizelgesi ve uyarılar. Tutarlar yalnız
    /// maliyet yetkisi olana gösterilir.
    /// </summary>
    public SantiyeOzet Ozet(int santiyeId)
    {
        O.Gor("santiye", "santiye.gor");
        // The site is read without tracking; a missing Id throws instead of returning an empty
        // summary.
        var s = Db.Santiyeler.AsNoTracking().FirstOrDefault(x => x.Id == santiyeId) ?? throw Hata("Şantiye bulunamadı.");
        string cariAd = s.CariId is int c ? Db.Cariler.AsNoTracking().Where(x => x.Id == c).Select(x => x.Ad).FirstOrDefault() ?? "" : "";

        bool maliyetGorunur = O.Var("santiye.maliyet");
        // Every money figure passed to SantiyeOzet goes through this helper, so without cost
        // permission the figures arrive as 0.
        long Maliyet(long x) => maliyetGorunur ? x : 0;

        // Contract value including VAT, rounded to whole kuruş away from zero: 100000 at 20% gives
        // 120000; 333 at 18% gives 59.94, rounded to 60, so 393.
        long sozlesme = s.SozlesmeKurus + (long)Math.Round(s.SozlesmeKurus * s.SozlesmeKdvOran / 100m, MidpointRounding.AwayFromZero);
        // Only documents with Durum Kesin count, and their lines are loaded for the per-line sums
        // below.
        var belgeler = Db.Belgeler.AsNoTracking().Include(b => b.Kalemler)
                         .Where(x => x.SantiyeId == santiyeId && x.Durum == BelgeDurumu.Kesin).ToList();
        // Invoiced amount is the pre-tax matrah of documents where MuhasebeServisi.Giris is true;
        // all other documents count as costs.
        long fatura = belgeler.Where(b => MuhasebeServisi.Giris(b.Tur)).Sum(b => b.MatrahKurus);
        var hareketler = Db.Hareketler.AsNoTracking().Where(x => x.SantiyeId == santiyeId && !x.Iptal).ToList();
        long tahsilat = hareketler.Where(h => h.Tur == HareketTuru.Tahsilat).Sum(h => h.TutarKurus);
        long odeme = hareketler.Where(h => h.Tur == HareketTuru.Odeme).Sum(h => h.TutarKurus);
        var kategoriler = Db.Kategoriler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var mal = new Dictionary<string, long>();
        // Accumulates cost by label and skips zero amounts, so empty categories never become rows.
        void Ekle(string k, long t) { if (t != 0) mal[k] = mal.GetValueOrDefault(k) + t; }
        // Each cost document adds the matrah of its lines that have no UrunId, under its category
        // name, or "Diğer giderler" when there is no category or the Id is unknown.
        foreach (var b in belgeler.Where(b => !MuhasebeServisi.Giris(b.Tur)))
            Ekle(b.KategoriId is int kid ? kategoriler.GetValueOrDefault(kid, "Diğer giderler") : "Diğer giderler",
                 b.Kalemler.Where(k => k.UrunId is null).Sum(k => k.MatrahKurus));
        // şantiyede tüketilen ya da fire olan malzeme şantiyenin maliyetidir;
        // ters kaydı olan hareketler sayılmaz
        var santiyeStok = Db.StokHareketleri.AsNoTracking().Where(x => x.SantiyeId == santiyeId).ToList();
        // Exit quantities are negative, so negating them times unit cost gives a positive cost;
        // rows that already have a reversal (TersKayitId set) are left out.
        long stokMaliyet = santiyeStok
            .Where(x => (x.Tur == StokHareketTuru.SantiyeTuketim || x.Tur == StokHareketTuru.Fire) && x.TersKayitId == null)
            .Sum(x => Para.Kurus(-x.Miktar * Para.Tl(x.BirimMaliyetKurus)));
        Ekle("", stokMaliyet);

        // işçilik puantajdan: çalışma parçaları ve parçası olmayan puantaj günleri
        var calismaGunSayisi = 0; int calisanSayisi = 0;
        if (O.ModulAcik("personel") && O.Var("puantaj.gor"))
        {
            var parcalar = Db.CalismaParcalari.AsNoTracking().Where(x => x.SantiyeId == santiyeId).ToList();
            // A puantaj day is dropped when the same person has a parça on the same date, so that
            // person-day is counted only from its parçalar.
            var gunler = Db.PuantajGunleri.AsNoTracking().Where(x => x.SantiyeId == santiyeId)
                .ToList().Where(g => !parcalar.Any(p => p.PersonelId == g.PersonelId && p.Tarih == g.Tarih)).ToList();
            calismaGunSayisi = parcalar.Sum(p => p.SureDk) + gunler.Sum(g => g.NormalDk + g.FazlaDk);
            calisanSayisi = parcalar.Select(p => p.PersonelId).Concat(gunler.Select(g => g.PersonelId)).Distinct().Count();
            if (maliyetGorunur && O.Var("puantaj.gor"))
            {
                // The labour query covers the earliest to the latest work date; with no records
                // both ends default to today.
                var tBas = parcalar.Select(p => p.Tarih).Concat(gunler.Select(g => g.Tarih)).DefaultIfEmpty(Bugun).Min();
                var tSon = parcalar.Select(p => p.Tarih).Concat(gunler.Select(g => g.Tarih)).DefaultIfEmpty(Bugun).Max();
                var iscilikSatirlari = new PersonelServisi(Db, O).IscilikMaliyeti(tBas, tSon, santiyeId);
                Ekle("İşçilik (puantajdan, yönetim hesabı)", iscilikSatirlari.Sum(x => x.MaliyetKurus));
            }
        }

        var maliyetKalemleri = mal.Select(x => new SantiyeMaliyetKalemi(x.Key, x.Value))
                                  .OrderByDescending(x => x.TutarKurus).ToList();
        // Total cost covers every row: category costs, stock cost and labour when it was added.
        long maliyet = maliyetKalemleri.Sum(x => x.TutarKurus);
        long iscilik = mal.Where(x => x.Key.StartsWith("İşçilik")).Sum(x => x.Value);

        Dictionary<int, Urun> urunler = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id);
        // malzeme ürün başına gruplanır: şantiye deposuna gelen ve giden transferler,
        // tüketim ve fire; ters kayıtlar sayılmaz
        var malzeme = santiyeStok
            .Where(x => !x.TersKayitId.HasValue && x.Tur != StokHareketTuru.TersKayit)
            .GroupBy(x => x.UrunId).Where(g => urunler.ContainsKey(g.Key)).Select(g =>
            {
                var u = urunler[g.Key];
                var depo = s.StokDepoId;
                // Incoming amounts are positive transfer rows on the site depot, and outgoing
                // amounts are negative ones, negated. With no depot both stay 0.
                decimal gelis = g.Where(x => x.Tur == StokHareketTuru.Transfer && depo.HasValue && x.DepoId == depo.Value && x.Miktar > 0).Sum(x => x.Miktar);
                decimal gidis = -g.Where(x => x.Tur == StokHareketTuru.Transfer && depo.HasValue && x.DepoId == depo.Value && x.Miktar < 0).Sum(x => x.Miktar);
                decimal tuketim = -g.Where(x => x.Tur == StokHareketTuru.SantiyeTuketim).Sum(x => x.Miktar);
                decimal fire = -g.Where(x => x.Tur == StokHareketTuru.Fire).Sum(x => x.Miktar);
                long maliyeti = g.Where(x => x.Tur is StokHareketTuru.SantiyeTuketim or StokHareketTuru.Fire)
                                 .Sum(x => Para.Kurus(-x.Miktar * Para.Tl(x.BirimMaliyetKurus)));
                // Current stock is queried once for each product, or 0 without a depot. Quantities
                // are always shown; only the cost is hidden.
                return new SantiyeMalzeme(u.Ad, u.Birim, gelis, tuketim, gidis, fire,
                    depo.HasValue ? new StokServisi(Db, O).Stok(u.Id, depo.Value) : 0m, maliyetGorunur ? maliyeti : 0L);
            }).OrderBy(x => x.Urun).ToList();

        // Without the makine module or the "makine.gor" permission, the list is empty and adds no
        // timeline entries or warnings.
        var zimmetler = O.ModulAcik("makine") && O.Var("makine.gor")
            ? new MakineServisi(Db, O).AktifZimmetler(santiyeId: santiyeId) : [];

        // zaman çizelgesi — belge / hareket / stok / zimmet
        var zaman = new List<(DateTime d, string metin)>();
        // Documents sit at midnight of their date in the timeline, and their amount is left blank
        // when costs are hidden.
        zaman.AddRange(belgeler.Select(b => (d: b.Tarih.ToDateTime(TimeOnly.MinValue),
            metin: $"{Tarih.Yaz(b.Tarih)} · {MuhasebeServisi.TurAd(b.Tur)} {b.No} · {(maliyetGorunur ? Para.Yaz(b.GenelKurus) : "")}")));
        zaman.AddRange(hareketler.Select(h => (d: h.Tarih.ToDateTime(TimeOnly.MinValue),
            metin: $"{Tarih.Yaz(h.Tarih)} · {MuhasebeServisi.TurAd(h.Tur)} {h.No} · {Para.Yaz(h.TutarKurus)}")));
        // Stock rows with zero quantity are skipped; quantities are shown unsigned, and "?" stands
        // in when the product is unknown.
        zaman.AddRange(santiyeStok.Where(x => x.Miktar != 0)
            .Select(x => (d: x.Zaman, metin: $"{Tarih.Yaz(x.Zaman)} · {StokServisi.TurAd(x.Tur)} · {(urunler.TryGetValue(x.UrunId, out var u) ? u.Ad : "?")} {Miktar.Yaz(Math.Abs(x.Miktar))}")));
        if (O.ModulAcik("makine")) zaman.AddRange(zimmetler.Select(z => (d: z.Zimmet.Baslangic,
            metin: $"{Tarih.Yaz(z.Zimmet.Baslangic)} · Makine teslim · {z.Makine.EnvanterNo} {z.Makine.Ad} → {z.Personel}")));

        var dikkat = new List<string>();
        foreach (var b in belgeler.Where(b => !MuhasebeServisi.Giris(b.Tur)))
        {
            // Remaining debt is GenelKurus minus every non-cancelled movement of this site linked
            // to the document, e.g. 50000 − 30000 = 20000 unpaid.
            long kal = b.GenelKurus - hareketler.Where(h => h.BelgeId == b.Id).Sum(h => h.TutarKurus);
            if (kal > 0 && maliyetGorunur) dikkat.Add($"Ödenmemiş: {b.No} {b.BelgeNo} — {Para.Yaz(kal)}" + (b.Vade is DateOnly v ? $" · vade {Tarih.Yaz(v)}" : ""));
        }
        foreach (var z in zimmetler.Where(z => z.Gecikti)) dikkat.Add($"İadesi gecikmiş makine: {z.Makine.EnvanterNo} {z.Makine.Ad} ({z.Personel})");
        // Warns only while the site is Planlandi or Aktif and its planned end is before today.
        if (s.PlanlananBitis is { } pb && pb < Bugun && s.Durum is SantiyeDurumu.Planlandi or SantiyeDurumu.Aktif) dikkat.Add($"Planlanan bitiş tarihi geçti ({Tarih.Yaz(pb)}).");

        // Open receivable is sozlesme − tahsilat with a floor of 0: 120000 − 50000 gives 70000,
        // and over-collection gives 0. Margins follow: contract without VAT minus cost, invoiced
        // minus cost, and collections minus payments minus labour. The timeline keeps the 20
        // newest entries.
        return new SantiyeOzet(s, cariAd,
            Maliyet(s.SozlesmeKurus), Maliyet(sozlesme), Maliyet(fatura), Maliyet(tahsilat), Maliyet(Math.Max(0, sozlesme - tahsilat)),
            maliyetGorunur ? maliyetKalemleri : [],
            Maliyet(maliyet), Maliyet(s.SozlesmeKurus - maliyet), Maliyet(fatura - maliyet), Maliyet(odeme), Maliyet(tahsilat - odeme - iscilik),
            maliyetGorunur,
            calisanSayisi, calismaGunSayisi, malzeme, zimmetler,
            zaman.OrderByDescending(x => x.d).Take(20).Select(x => x.metin).ToList(), dikkat);
    }
}
