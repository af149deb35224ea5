/*
 * Shared rules for money entry. A fixed method table decides which account types each method may
 * use, and free-text fields are scanned for card numbers. Collections and payments pass through
 * one private Kaydet: cheques and notes go to CekSenetServisi, card collections with a commission
 * also get a Gider document paid from the same account, and the rest become plain movements. Split
 * payments check the document's remaining balance and one payment threshold, and then call Kaydet
 * once for each non-vadeli part. The file also maintains categories, ready descriptions, VAT
 * rates, SHA-256-checked attachments stored in chunks, and a module-based catalogue seed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Kategori listesinde bir seçenek: alt kategoride "Ana › Alt".</summary>
public sealed record KategoriSecim(int Id, string TamAd);

/// <summary>
/// Finans girişinin ortak kuralları: ödeme yöntemleri, yönteme göre tahsilat / ödeme ve parçalı
/// ödeme, kategoriler ve hazır açıklamalar, KDV oranları, fiş / dekont ekleri, hazır sektör kataloğu.
/// </summary>
public sealed class FinansGirisServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Each entry holds a code, a display name and a group. The group drives Kaydet: Vadeli is
    /// refused, CekSenet goes to the portfolio, and Kredi is the only group where a collection may
    /// carry a commission.
    /// </summary>
    public static readonly OdemeYontemTanim[] Yontemler =
    [
        new("nakit", "Nakit", OdemeGrup.Nakit),
        new("havale", "Havale / EFT", OdemeGrup.Havale),
        new("kredi_karti", "Kredi kartı", OdemeGrup.Kredi),
        new("banka_karti", "Banka kartı", OdemeGrup.Kredi),
        new("cek", "Çek", OdemeGrup.CekSenet),
        new("senet", "Senet", OdemeGrup.CekSenet),
        new("vadeli", "Vadeli / açık hesap", OdemeGrup.Vadeli),
        new("diger", "Diğer", OdemeGrup.Diger),
    ];

    /// <summary>
    /// Returns null for any code not in Yontemler.
    /// </summary>
    public static OdemeYontemTanim? Yontem(string kod) => Yontemler.FirstOrDefault(y => y.Kod == kod);

    /// <summary>Yöntemin kullanabileceği hesap türleri; null = her tür.</summary>
    public static HesapTuru[]? HesapTurleri(string kod, bool tahsilat) => kod switch
    {
        "nakit" => [HesapTuru.Kasa],
        "havale" => [HesapTuru.Banka],
        // Kartla tahsilat POS'a ya da bankaya girer; kartla ödeme firma kartından çıkar.
        "kredi_karti" => tahsilat ? [HesapTuru.SanalPos, HesapTuru.Banka] : [HesapTuru.KrediKarti],
        "banka_karti" => tahsilat ? [HesapTuru.SanalPos, HesapTuru.Banka] : [HesapTuru.Banka],
        _ => null,
    };

    /// <summary>Açıklama, referans gibi serbest metinlere kart numarası yazılmasını engeller.</summary>
    public static void HassasDenetle(params string?[] metinler)
    {
        // The pattern matches a digit followed by 12 to 18 more, each optionally preceded by a
        // space or hyphen, which gives 13 to 19 digits. Only matches that pass the Luhn check
        // cause the error, so most long references and phone numbers pass.
        foreach (var m in metinler)
            foreach (Match x in Regex.Matches(m ?? "", @"\d(?:[ -]?\d){12,18}"))
                if (Luhn(x.Value.Replace(" ", "").Replace("-", "")))
                    throw Hata("Kart numarası yazmayın: açıklama, referans ve banka alanlarına kart numarası ya da şifre girilmez.");
    }

    /// <summary>
    /// Counting from the right, every second digit is doubled, and 9 is subtracted when the result
    /// exceeds 9. Example: "79927398713" sums to 70, so it passes.
    /// </summary>
    private static bool Luhn(string s)
    {
        var t = 0;
        for (int i = 0; i < s.Length; i++)
        {
            var d = s[s.Length - 1 - i] - '0';
            if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
            t += d;
        }
        return t % 10 == 0;
    }

    /// <summary>Tahsilat / ödeme hareketinin yönteme özel alanları ve hesabın yönteme uygunluğu.</summary>
    public static void HareketDenetle(Hareket g, Hesap hesap)
    {
        // All free-text fields are scanned before any other rule.
        HassasDenetle(g.Aciklama, g.KartBanka, g.Referans, g.EvrakNo, g.IlgiliKisi);
        if (g.Taksit is < 0 or > 36) throw Hata("Taksit sayısı 0 ile 36 arasında olmalı.");
        // A commission of 0 is allowed, but a positive commission must be below the amount. With
        // an amount of 10000, a commission of 10000 is refused.
        if (g.KomisyonKurus < 0 || (g.KomisyonKurus > 0 && g.KomisyonKurus >= g.TutarKurus))
            throw Hata("Komisyon sıfırdan büyük ve tutardan küçük olmalı.");
        // Movements with no method and transfers skip the method and account-type checks.
        if (g.OdemeYontemi == "" || g.Tur == HareketTuru.Virman) return;
        var y = Yontem(g.OdemeYontemi) ?? throw Hata("Bilinmeyen ödeme yöntemi.");
        // Example: "havale" into a Kasa account fails with a message listing "banka". A card
        // collection into a SanalPos or Banka account passes.
        if (HesapTurleri(y.Kod, g.Tur == HareketTuru.Tahsilat) is { } turler && !turler.Contains(hesap.Tur))
            throw Hata($"{y.Ad} için uygun bir hesap seçin ({string.Join(" / ", turler.Select(HesapAd))}).");
    }

    private static string HesapAd(HesapTuru t) => t switch
    { HesapTuru.Kasa => "kasa", HesapTuru.Banka => "banka", HesapTuru.KrediKarti => "kredi kartı", HesapTuru.SanalPos => "POS", _ => "diğer" };

    /// <summary>Karşı IBAN: boş olabilir; boşluklar atılır, TR ile başlayan 26 karakter olmalı.</summary>
    public static string KarsiIbanDenetle(string? iban)
    {
        // Spaces are removed and the text is upper-cased. Empty input returns "", and anything
        // else must be "TR" followed by 24 digits.
        var i = (iban ?? "").Replace(" ", "").ToUpperInvariant();
        if (i.Length > 0 && !Regex.IsMatch(i, @"^TR\d{24}$")) throw Hata("Karşı IBAN TR ile başlamalı ve 26 karakter olmalı.");
        return i;
    }

    // --- tahsilat / ödeme ---------------------------------------------------

    /// <summary>Ödeme bloğundaki yönteme göre tahsilat / ödeme: çek-senet portföye, diğerleri hesaba;
    /// kartla tahsilatta komisyon gider belgesiyle aynı hesaptan düşülür.</summary>
    public Hareket OdemeKaydet(Hareket h, OdemeParcasi op) => Kaydet(h, op, "", true);

    /// <summary>Bir belgeye birden çok yöntemle ödeme; vadeli parça hareket oluşturmaz, açık kalır.
    /// Ödemede toplam tutar kritik işlem eşiğine bir kez sınanır.</summary>
    public List<Hareket> ParcaliOdemeKaydet(ParcaliOdemeGirdisi g)
    {
        // Permission is checked before the document is loaded.
        O.Yaz("muhasebe", "muhasebe.yaz");
        var b = Bul<Belge>(g.BelgeId, "Belge");
        // The document type decides once whether all parts become Tahsilat or Odeme movements.
        var giris = MuhasebeServisi.Giris(b.Tur);
        if (g.Parcalar.Count == 0 || g.Parcalar.Any(p => p.TutarKurus <= 0)) throw Hata("Her parçanın tutarı sıfırdan büyük olmalı.");
        var toplam = g.Parcalar.Sum(p => p.TutarKurus);
        // All parts, vadeli ones included, must fit in the document's remaining balance. With a
        // Genel of 100000 and 40000 already paid, parts of 30000 and 40000 (70000 in total) exceed
        // the 60000 left and are refused.
        var kalan = b.GenelKurus - new MuhasebeServisi(Db, O).Odenen(b.Id);
        if (toplam > kalan) throw Hata($"Parçalar toplamı ({Para.Yaz(toplam)}) belgenin kalanını ({Para.Yaz(kalan)}) aşıyor.");
        // Vadeli parts are dropped here and remain open on the document. Unknown method codes have
        // a null group, so they stay in the list and Kaydet rejects them.
        var odenen = g.Parcalar.Where(p => Yontem(p.Yontem)?.Grup != OdemeGrup.Vadeli).ToList();
        // For payments only, the threshold is tested once on the sum of the non-vadeli parts,
        // outside Db.Islem. The whole input is passed along as JSON.
        if (!giris)
            KritikOnayServisi.EsikDenetle(Db, O, "odeme", odenen.Sum(p => p.TutarKurus), "odeme.parcali",
                $"Parçalı ödeme {Para.Yaz(toplam)} · {b.No} · {Tarih.Yaz(g.Tarih)}", new() { ["girdi"] = JsonSerializer.Serialize(g) });
        // Every movement of this split carries the same group label.
        var grup = Temiz(g.Grup, 40);
        // Parts pass esikli false, so no threshold check runs per part. HesapId starts at 0 when a
        // part has none and is then set again by Kaydet from the part.
        return Db.Islem(() => odenen.Select(p => Kaydet(new Hareket
        {
            Tur = giris ? HareketTuru.Tahsilat : HareketTuru.Odeme, Tarih = g.Tarih, HesapId = p.HesapId ?? 0,
            BelgeId = b.Id, TutarKurus = p.TutarKurus, Aciklama = p.Aciklama,
        }, p, grup, false)).ToList());
    }

    private Hareket Kaydet(Hareket h, OdemeParcasi op, string grup, bool esikli)
    {
        // Both callers come through here, so an unknown or empty code always fails.
        var y = Yontem(op.Yontem) ?? throw Hata("Ödeme yöntemini seçin.");
        if (y.Grup == OdemeGrup.Vadeli) throw Hata("Vadeli / açık hesap ödeme oluşturmaz; belgeyi vadeli kaydedin.");
        var m = new MuhasebeServisi(Db, O);
        if (y.Grup == OdemeGrup.CekSenet)
        {
            // The counterparty comes from the movement, or else from its document. If neither has
            // one, CariId 0 is used.
            var cari = h.CariId ?? (h.BelgeId is { } bid ? Bul<Belge>(bid, "Belge").CariId : null);
            var alinan = h.Tur == HareketTuru.Tahsilat;
            // The cheque or note type comes from the code and the direction. A missing due date
            // throws inside the initializer before anything is stored.
            var c = new CekSenetServisi(Db, O).Kaydet(new CekSenet
            {
                Tur = y.Kod == "cek" ? (alinan ? CekSenetTuru.AlinanCek : CekSenetTuru.VerilenCek) : (alinan ? CekSenetTuru.AlinanSenet : CekSenetTuru.VerilenSenet),
                SeriNo = op.EvrakNo, Banka = op.KartBanka, Borclu = op.IlgiliKisi, CariId = cari ?? 0, TutarKurus = h.TutarKurus,
                IslemTarihi = h.Tarih, Vade = op.EvrakVade ?? throw Hata("Çek / senedin vadesini seçin."), Aciklama = h.Aciklama,
            }, h.BelgeId, grup, op.IlgiliKisi);
            // The returned movement is the one CekSenetServisi recorded, found through the first
            // link row of that cheque that has a HareketId.
            var hid = Db.CekSenetHareketleri.Where(x => x.CekSenetId == c.Id && x.HareketId != null).Select(x => x.HareketId).First();
            return Bul<Hareket>(hid, "Hareket");
        }
        // The part's account overrides the movement's own account when it is set.
        h.HesapId = op.HesapId ?? h.HesapId;
        h.Yontem = y.Ad; h.OdemeYontemi = y.Kod; h.OdemeGrubu = grup;
        h.KartBanka = op.KartBanka; h.Taksit = op.Taksit; h.Referans = op.Referans; h.KarsiIban = op.KarsiIban;
        h.EvrakNo = op.EvrakNo; h.EvrakVade = op.EvrakVade; h.IlgiliKisi = op.IlgiliKisi;
        // Komisyon yalnız kartla tahsilatta alınır.
        h.KomisyonKurus = y.Grup == OdemeGrup.Kredi && h.Tur == HareketTuru.Tahsilat ? op.KomisyonKurus : 0;
        // Eşik onayı yalnız ödemede istenir; talep kaydı geri alınmasın diye işlem dışında sınanır.
        if (h.KomisyonKurus == 0) return esikli ? m.OdemeTahsilatKaydet(h) : m.HareketKaydet(h);
        // With a commission, for example a 100000 POS collection with a 2500 fee: the collection
        // is saved, a Gider document with one 2500 line is created, and an Odeme equal to that
        // document's Genel leaves the same account. All of this runs inside one Db.Islem call.
        // Commission only arises on collections, so using HareketKaydet here loses no threshold
        // check.
        return Db.Islem(() =>
        {
            var k = m.HareketKaydet(h);
            var kb = m.BelgeKaydet(new Belge
            {
                Tur = BelgeTuru.Gider, Tarih = k.Tarih, Aciklama = $"{k.No} kart / POS komisyonu",
                Kalemler = [new BelgeKalem { Aciklama = $"{(k.KartBanka != "" ? k.KartBanka + " " : "")}POS komisyonu ({k.No})", Miktar = 1, Birim = "hizmet", BirimFiyatKurus = k.KomisyonKurus }],
            });
            m.HareketKaydet(new Hareket
            {
                Tur = HareketTuru.Odeme, Tarih = k.Tarih, HesapId = k.HesapId, BelgeId = kb.Id, TutarKurus = kb.GenelKurus,
                Yontem = "Komisyon", Aciklama = $"{k.No} kart / POS komisyonu",
            });
            // The link lets the collection point to the commission document it produced.
            k.KomisyonBelgeId = kb.Id;
            Db.SaveChanges();
            return k;
        });
    }

    /// <summary>Aynı gün, aynı türde, aynı genel toplam ve kategoride (varsa aynı caride) iptal edilmemiş başka belge.</summary>
    public Belge? OlasiMukerrer(BelgeTuru tur, DateOnly tarih, long genelKurus, int? kategoriId, int? cariId, int haricId)
        => Db.Belgeler.AsNoTracking().FirstOrDefault(x => x.Tur == tur && x.Tarih == tarih && x.GenelKurus == genelKurus
            && x.KategoriId == kategoriId && (cariId == null || x.CariId == cariId) && x.Durum != BelgeDurumu.Iptal && x.Id != haricId);

    // --- kategoriler ---------------------------------------------------------

    /// <summary>Tümü: türe göre, her ana kategorinin altında kendi alt kategorileri.</summary>
    public List<Kategori> Kategoriler()
    {
        // Top-level categories are those with no parent, or whose parent row is missing, sorted by
        // type, order and name. Each one is followed by its own children, and a row is never
        // listed as its own child.
        var l = Db.Kategoriler.AsNoTracking().ToList();
        var ana = l.Where(x => x.UstId == null || l.All(u => u.Id != x.UstId)).OrderBy(x => x.Tur).ThenBy(x => x.Sira).ThenBy(x => x.Ad).ToList();
        return ana.SelectMany(a => l.Where(x => x.UstId == a.Id && x.Id != a.Id).OrderBy(x => x.Sira).ThenBy(x => x.Ad).Prepend(a)).ToList();
    }

    /// <summary>Seçim listesi: türün aktif kategorileri (ve dahil edilen), sık kullanılanlar önce.</summary>
    public List<KategoriSecim> KategoriListesi(KategoriTuru tur, int? dahil = null)
    {
        // Usage counts per category come from documents, so often-used categories sort first and
        // ties sort by full name.
        var l = Db.Kategoriler.AsNoTracking().ToList();
        var ad = l.ToDictionary(x => x.Id, x => x.Ad);
        var sayi = Db.Belgeler.AsNoTracking().Where(x => x.KategoriId != null).GroupBy(x => x.KategoriId!.Value)
            .Select(g => new { g.Key, N = g.Count() }).ToDictionary(x => x.Key, x => x.N);
        // `&&` binds tighter than `||`. So the dahil id is kept even if it is inactive or of
        // another type, which keeps an existing selection visible.
        return l.Where(x => x.Tur == tur && x.Aktif || x.Id == dahil)
            .Select(x => new KategoriSecim(x.Id, x.UstId is int u && ad.TryGetValue(u, out var ua) ? ua + " › " + x.Ad : x.Ad))
            .OrderByDescending(x => sayi.GetValueOrDefault(x.Id)).ThenBy(x => x.TamAd).ToList();
    }

    /// <summary>Yeni (Id 0) ya da mevcut kategori. En çok iki seviye; üst kategori aynı türden ana kategori olmalı.</summary>
    public Kategori KategoriKaydet(Kategori g)
    {
        // Category upkeep needs the general "ayar.yonet" permission.
        O.GenelYaz("ayar.yonet");
        var ad = Temiz(g.Ad, 80);
        // The trimmed name needs at least 2 characters.
        if (ad.Length < 2) throw Hata("Kategori adını yazın.");
        // A new category takes its type from the input. An existing one is loaded so it can be
        // checked against its stored type and children.
        var k = g.Id == 0 ? new Kategori { Tur = g.Tur } : Bul<Kategori>(g.Id, "Kategori");
        if (g.UstId is { } uid)
        {
            var u = Bul<Kategori>(uid, "Üst kategori");
            // The parent must itself be top level and not the category being saved. This keeps the
            // tree at two levels.
            if (u.Id == k.Id || u.UstId != null) throw Hata("Üst kategori bir ana kategori olmalı (en çok iki seviye).");
            if (u.Tur != g.Tur) throw Hata("Üst kategori aynı türden (gelir / gider) olmalı.");
            // A category that already has children cannot become a child, which would create a
            // third level.
            if (k.Id != 0 && Db.Kategoriler.Any(x => x.UstId == k.Id)) throw Hata("Alt kategorisi olan kategori başka bir kategorinin altına alınamaz.");
        }
        // Changing the type is refused only once a document uses the category.
        if (k.Id != 0 && k.Tur != g.Tur && Db.Belgeler.Any(x => x.KategoriId == k.Id)) throw Hata("Kullanılmış kategorinin türü değiştirilemez.");
        // Names are unique within the same type and parent. The trimmed name is compared.
        if (Db.Kategoriler.Any(x => x.Id != k.Id && x.Tur == g.Tur && x.UstId == g.UstId && x.Ad == ad)) throw Hata("Bu adla bir kategori zaten var.");
        k.Ad = ad; k.Tur = g.Tur; k.UstId = g.UstId; k.Aktif = g.Aktif;
        // Only a new category is added here. An existing one is already tracked, so SaveChanges
        // stores the edits.
        if (k.Id == 0) Db.Kategoriler.Add(k);
        Db.SaveChanges();
        return k;
    }

    /// <summary>Yalnız hiç kullanılmamış kategori silinir; kullanılanı pasifleştirin.</summary>
    public void KategoriSil(int id)
    {
        O.GenelYaz("ayar.yonet");
        var k = Bul<Kategori>(id, "Kategori");
        // Documents, child categories and ready descriptions all count as use.
        if (Db.Belgeler.Any(x => x.KategoriId == id) || Db.Kategoriler.Any(x => x.UstId == id) || Db.HazirAciklamalar.Any(x => x.KategoriId == id))
            throw Hata("Kullanılmış ya da alt kategorisi olan kategori silinemez; pasifleştirin.");
        Db.Kategoriler.Remove(k);
        Db.SaveChanges();
    }

    // --- hazır açıklamalar ---------------------------------------------------

    /// <summary>Türün aktif hazır açıklamaları; kategori verilirse o kategorininkiler ve genel olanlar. Çok kullanılan önce.</summary>
    public List<HazirAciklama> Aciklamalar(KategoriTuru tur, int? kategoriId)
        => Db.HazirAciklamalar.AsNoTracking()
            .Where(x => x.Aktif && x.Tur == tur && (kategoriId == null || x.KategoriId == null || x.KategoriId == kategoriId))
            .OrderByDescending(x => x.Kullanim).ThenBy(x => x.Sira).ThenBy(x => x.Metin).ToList();

    public HazirAciklama AciklamaKaydet(HazirAciklama g)
    {
        // Saving needs "muhasebe.yaz", while deleting a description needs "ayar.yonet".
        O.Yaz("muhasebe", "muhasebe.yaz");
        var metin = Temiz(g.Metin, 200);
        if (metin.Length < 2) throw Hata("Açıklama metnini yazın.");
        // Ready texts are reused in movement descriptions, so they are scanned for card numbers as
        // well.
        HassasDenetle(metin);
        // A linked category must have the same income or expense type as the description.
        if (g.KategoriId is { } kid && Bul<Kategori>(kid, "Kategori").Tur != g.Tur) throw Hata("Kategori açıklamanın türüne uymuyor.");
        var a = g.Id == 0 ? new HazirAciklama() : Bul<HazirAciklama>(g.Id, "Hazır açıklama");
        // Texts are unique per type and category. A general text with a null KategoriId is
        // compared only with other general texts.
        if (Db.HazirAciklamalar.Any(x => x.Id != a.Id && x.Tur == g.Tur && x.KategoriId == g.KategoriId && x.Metin == metin))
            throw Hata("Bu hazır açıklama zaten var.");
        a.Metin = metin; a.Tur = g.Tur; a.KategoriId = g.KategoriId; a.Aktif = g.Aktif;
        if (a.Id == 0) Db.HazirAciklamalar.Add(a);
        Db.SaveChanges();
        return a;
    }

    /// <summary>Seçilen hazır açıklamanın kullanım sayısını artırır (listede öne çıkar).</summary>
    public void AciklamaKullanildi(int id)
    {
        // An unknown id is ignored rather than raising an error. No permission is checked.
        if (Db.HazirAciklamalar.FirstOrDefault(x => x.Id == id) is not { } a) return;
        a.Kullanim++;
        Db.SaveChanges();
    }

    public void AciklamaSil(int id)
    {
        O.GenelYaz("ayar.yonet");
        // Unlike attachments, ready descriptions are removed for good.
        Db.HazirAciklamalar.Remove(Bul<HazirAciklama>(id, "Hazır açıklama"));
        Db.SaveChanges();
    }

    // --- KDV oranları --------------------------------------------------------

    /// <summary>Oran silinmez; yalnız yeni girişlerde görünüp görünmeyeceği değişir.</summary>
    public void KdvOranindanaktifDegistir(KdvOrani o, bool aktif)
    {
        // Only the Id of the passed object is used, and the stored row is loaded fresh.
        O.GenelYaz("ayar.yonet");
        Bul<KdvOrani>(o.Id, "KDV oranı").Aktif = aktif;
        Db.SaveChanges();
    }

    /// <summary>Oran yoksa eklenir, pasifse yeniden açılır.</summary>
    public void KdvOraniEkleVeyaAcMasraftan(int oran)
    {
        O.GenelYaz("ayar.yonet");
        // The rate must lie between 0 and 100. An existing rate is reactivated instead of being
        // added twice.
        if (oran is < 0 or > 100) throw Hata("KDV oranı 0 ile 100 arasında olmalı.");
        var k = Db.KdvOranlari.FirstOrDefault(x => x.Oran == oran);
        if (k is null) Db.KdvOranlari.Add(new KdvOrani { Oran = oran, Aktif = true });
        else k.Aktif = true;
        Db.SaveChanges();
    }

    // --- ekler ---------------------------------------------------------------

    public List<FinansEk> Ekler(int? belgeId, int? hareketId)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // A null id never matches. When both ids are given, attachments of either are returned.
        return Db.FinansEkleri.AsNoTracking().Where(x => !x.Kaldirildi && (belgeId != null && x.BelgeId == belgeId || hareketId != null && x.HareketId == hareketId))
            .OrderBy(x => x.Id).ToList();
    }

    /// <summary>Belgeye ya da harekete fiş / fatura / dekont ekler; içerik parçalar hâlinde saklanır.</summary>
    public FinansEk EkEkle(int? belgeId, int? hareketId, string ad, byte[] veri)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        // At least one target is required, and each given target must exist.
        if (belgeId is null && hareketId is null) throw Hata("Ekin bağlanacağı belge ya da hareket yok.");
        if (belgeId is { } b) Bul<Belge>(b, "Belge");
        if (hareketId is { } h) Bul<Hareket>(h, "Hareket");
        if (veri.Length == 0) throw Hata("Dosya boş.");
        // The size limit, the allowed extensions and the signature check are shared with
        // PersonelFinansServisi.
        if (veri.Length > PersonelFinansServisi.EkSiniri) throw Hata("Dosya en çok 10 MB olabilir.");
        var uz = Path.GetExtension(ad ?? "").ToLowerInvariant();
        if (!PersonelFinansServisi.EkUzantilari.Contains(uz)) throw Hata("Fiş / fatura PDF, JPG, PNG, WEBP ya da HEIC olmalı.");
        if (!PersonelFinansServisi.ImzaUyar(uz, veri)) throw Hata("Dosyanın içeriği uzantısıyla uyuşmuyor (bozuk ya da yeniden adlandırılmış dosya).");
        // The lower-case hex SHA-256 of the content blocks adding the same file twice to the same
        // document and movement pair.
        var sha = Convert.ToHexString(SHA256.HashData(veri)).ToLowerInvariant();
        if (Db.FinansEkleri.Any(x => !x.Kaldirildi && x.BelgeId == belgeId && x.HareketId == hareketId && x.Sha256 == sha)) throw Hata("Bu dosya zaten ekli.");
        return Db.Islem(() =>
        {
            var ek = Db.FinansEkleri.Add(new FinansEk
            {
                BelgeId = belgeId, HareketId = hareketId, Ad = Temiz(Path.GetFileName(ad), 200), Uzanti = uz,
                Boyut = veri.Length, Sha256 = sha, Yukleme = Simdi, Yukleyen = O.Kullanici.AdSoyad,
            }).Entity;
            // The header row is saved first so that ek.Id exists for the chunk rows.
            Db.SaveChanges();
            int sira = 0;
            // The content is cut into ParcaBoyu-sized slices numbered from 0. A file of 2.5 chunk
            // lengths gives Sira 0, 1 and 2, and the last slice is half size.
            for (int i = 0; i < veri.Length; i += PersonelFinansServisi.ParcaBoyu, sira++)
                Db.FinansEkParcalari.Add(new FinansEkParca { EkId = ek.Id, Sira = sira, Veri = veri[i..Math.Min(veri.Length, i + PersonelFinansServisi.ParcaBoyu)] });
            // ParcaSayisi ends as the number of chunks written.
            ek.ParcaSayisi = sira;
            Db.SaveChanges();
            return ek;
        });
    }

    /// <summary>Ek silinmez, kaldırıldı işaretlenir (iz kalır).</summary>
    public void EkKaldir(int id)
    {
        // Removing an attachment needs the "muhasebe.iptal" permission.
        O.Yaz("muhasebe", "muhasebe.iptal");
        var e = Bul<FinansEk>(id, "Ek");
        // Only the flag is set and the content is kept. Ekler then leaves the attachment out.
        e.Kaldirildi = true;
        Db.Kaydet("finans.ek.kaldir", nameof(FinansEk), e.Id.ToString(), e.Ad);
        Db.SaveChanges();
    }

    public (string Ad, byte[] Veri) EkOku(int id)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var e = Db.FinansEkleri.AsNoTracking().FirstOrDefault(x => x.Id == id) ?? throw Hata("Ek bulunamadı.");
        // Chunks are joined in Sira order. Comparing the hash with the stored one shows any
        // missing, reordered or altered chunk.
        var tum = Db.FinansEkParcalari.AsNoTracking().Where(x => x.EkId == e.Id).OrderBy(x => x.Sira).ToList().SelectMany(x => x.Veri).ToArray();
        if (Convert.ToHexString(SHA256.HashData(tum)).ToLowerInvariant() != e.Sha256) throw Hata("Ek bozulmuş (özet tutmuyor).");
        return (e.Ad, tum);
    }

    // --- hazır sektör kataloğu ---------------------------------------------

    /// <summary>Kod · modül ("" = her firma) · tür · ana kategori (kurulumda açılanlar) · alt kategori.</summary>
    private static readonly (string Kod, string Modul, KategoriTuru Tur, string Ust, string Ad)[] KatalogKategori =
    [
        ("g.faiz", "", KategoriTuru.Gelir, "Diğer gelir", "Faiz / kur farkı geliri"),
        ("x.komisyon", "", KategoriTuru.Gider, "Diğer gider", "Banka / POS komisyonu"),
        ("x.ofis", "", KategoriTuru.Gider, "Diğer gider", "Kırtasiye / ofis"),
        ("x.danisman", "", KategoriTuru.Gider, "Diğer gider", "Muhasebe / danışmanlık"),
        ("x.bakim", "", KategoriTuru.Gider, "Diğer gider", "Bakım / onarım"),
        ("s.hakedis", Modul.Santiye, KategoriTuru.Gelir, "Hizmet", "Hakediş"),
        ("s.malzeme", Modul.Santiye, KategoriTuru.Gider, "Malzeme", "Şantiye malzemesi"),
        ("s.taseron", Modul.Santiye, KategoriTuru.Gider, "Diğer gider", "Taşeron"),
        ("s.makine", Modul.Santiye, KategoriTuru.Gider, "Diğer gider", "İş makinesi kirası"),
        ("s.hafriyat", Modul.Santiye, KategoriTuru.Gider, "Nakliye", "Hafriyat / nakliye"),
        ("a.hammadde", Modul.Atolye, KategoriTuru.Gider, "Malzeme", "Hammadde"),
        ("a.fason", Modul.Atolye, KategoriTuru.Gider, "Diğer gider", "Fason işçilik"),
        ("k.konaklama", Modul.Konaklama, KategoriTuru.Gelir, "Hizmet", "Konaklama"),
        ("k.ekstra", Modul.Konaklama, KategoriTuru.Gelir, "Hizmet", "Ek hizmet"),
        ("k.temizlik", Modul.Konaklama, KategoriTuru.Gider, "Malzeme", "Temizlik malzemesi"),
        ("k.acente", Modul.Konaklama, KategoriTuru.Gider, "Diğer gider", "Acente / kanal komisyonu"),
        ("r.seans", Modul.Randevu, KategoriTuru.Gelir, "Hizmet", "Randevu / seans"),
        ("ad.satis", Modul.Adisyon, KategoriTuru.Gelir, "Satış", "Yiyecek / içecek"),
        ("ad.mutfak", Modul.Adisyon, KategoriTuru.Gider, "Malzeme", "Mutfak malzemesi"),
        ("l.yakit", Modul.Lojistik, KategoriTuru.Gider, "Yakıt", "Sefer yakıtı"),
        ("l.otoyol", Modul.Lojistik, KategoriTuru.Gider, "Nakliye", "Otoyol / köprü"),
        ("e.satis", Modul.Eticaret, KategoriTuru.Gelir, "Satış", "Pazaryeri satışı"),
        ("e.komisyon", Modul.Eticaret, KategoriTuru.Gider, "Diğer gider", "Pazaryeri komisyonu"),
        ("e.kargo", Modul.Eticaret, KategoriTuru.Gider, "Nakliye", "Kargo"),
        ("p.satis", Modul.Perakende, KategoriTuru.Gelir, "Satış", "Mağaza satışı"),
        ("eg.kurs", Modul.Egitim, KategoriTuru.Gelir, "Hizmet", "Kurs ücreti"),
        ("ki.kira", Modul.Kiralama, KategoriTuru.Gelir, "Hizmet", "Kiralama geliri"),
        ("ts.iscilik", Modul.TeknikServis, KategoriTuru.Gelir, "Hizmet", "Servis işçiliği"),
        ("ts.parca", Modul.TeknikServis, KategoriTuru.Gider, "Malzeme", "Yedek parça"),
    ];

    /// <summary>Kod · modül · tür · alt kategori kodu (null = türün tümü) · metin.</summary>
    private static readonly (string Kod, string Modul, KategoriTuru Tur, string? Kategori, string Metin)[] KatalogAciklama =
    [
        ("a.kira", "", KategoriTuru.Gider, null, "Aylık kira ödemesi"),
        ("a.elektrik", "", KategoriTuru.Gider, null, "Elektrik faturası"),
        ("a.yakit", "", KategoriTuru.Gider, null, "Akaryakıt alımı"),
        ("a.yemek", "", KategoriTuru.Gider, null, "Personel yemeği"),
        ("a.komisyon", "", KategoriTuru.Gider, "x.komisyon", "POS komisyonu"),
        ("a.satis", "", KategoriTuru.Gelir, null, "Peşin satış"),
        ("a.hakedis", Modul.Santiye, KategoriTuru.Gelir, "s.hakedis", "Hakediş tahsilatı"),
        ("a.taseron", Modul.Santiye, KategoriTuru.Gider, "s.taseron", "Taşeron hakediş ödemesi"),
        ("a.oda", Modul.Konaklama, KategoriTuru.Gelir, "k.konaklama", "Oda ücreti"),
    ];

    /// <summary>
    /// Açık modüllere göre eksik hazır kategori ve açıklamaları ekler; var olanlara (pasifleştirilmiş
    /// olsa da) dokunmaz. Otomatik çağrıda yalnız firmada ilk kez uygulanır. Eklenen sayısı döner.
    /// </summary>
    public int KatalogUygula(bool yeniden)
    {
        // A repeated run needs "ayar.yonet". An automatic call returns 0 when the
        // "kategori_katalog" setting has already been written.
        if (yeniden) O.GenelYaz("ayar.yonet");
        else if (Db.AyarAl("kategori_katalog", "") != "") return 0;
        return Db.Islem(() =>
        {
            var n = 0;
            // Catalogue entries whose code already exists, or whose module is closed, are skipped.
            var kod = Db.Kategoriler.Where(x => x.Kod != "").ToDictionary(x => x.Kod, x => x.Id);
            foreach (var k in KatalogKategori.Where(x => (x.Modul == "" || O.ModulAcik(x.Modul)) && !kod.ContainsKey(x.Kod)))
            {
                // Ana kategori adıyla bulunur; kaldırılmışsa yeniden açılır. Aynı adlı alt kategori varsa eklenmez.
                var ust = Db.Kategoriler.FirstOrDefault(x => x.UstId == null && x.Tur == k.Tur && x.Ad == k.Ust);
                // The parent is found by name among top-level categories of the same type. A
                // missing parent is created with Sira 100 and saved at once, so its Id is
                // available.
                if (ust is null) { ust = Db.Kategoriler.Add(new Kategori { Tur = k.Tur, Ad = k.Ust, Sira = 100 }).Entity; Db.SaveChanges(); n++; }
                // A child with the same name under that parent is reused without a new row, and
                // the catalogue code is still mapped to its id.
                var alt = Db.Kategoriler.FirstOrDefault(x => x.UstId == ust.Id && x.Tur == k.Tur && x.Ad == k.Ad);
                if (alt is null) { alt = Db.Kategoriler.Add(new Kategori { Kod = k.Kod, Tur = k.Tur, UstId = ust.Id, Ad = k.Ad, Sira = 100 }).Entity; Db.SaveChanges(); n++; }
                // The map lets ready descriptions below find category ids by catalogue code.
                kod[k.Kod] = alt.Id;
            }
            // Description codes that are already present are collected and skipped below.
            var olan = Db.HazirAciklamalar.Where(x => x.Kod != "").Select(x => x.Kod).ToHashSet();
            foreach (var a in KatalogAciklama.Where(x => (x.Modul == "" || O.ModulAcik(x.Modul)) && !olan.Contains(x.Kod)))
            {
                // When a description's category code did not resolve, the description is added as
                // a general one with a null KategoriId.
                int? kat = a.Kategori is { } k && kod.TryGetValue(k, out var kid) ? kid : null;
                Db.HazirAciklamalar.Add(new HazirAciklama { Kod = a.Kod, Tur = a.Tur, KategoriId = kat, Metin = a.Metin, Sira = 100 });
                n++;
            }
            // The date is written even when nothing was added, so later automatic calls stop
            // early.
            Db.AyarYaz("kategori_katalog", Simdi.ToString("yyyy-MM-dd"));
            // n counts every created parent category, child category and description.
            if (n > 0) Db.Kaydet("kategori.katalog", nameof(Kategori), "", $"{n} hazır kategori / açıklama eklendi");
            Db.SaveChanges();
            return n;
        });
    }
}
