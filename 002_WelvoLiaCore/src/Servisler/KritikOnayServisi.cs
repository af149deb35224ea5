using System.Text.Json;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// "Kritik işlemi ikinci kişi onaylasın" mekanizması. Açıkken; muhasebe iptali, dönem kilidi
/// açma / geri alma, kullanıcı rolü ve durumu değiştirme işlemleri yapılmak istendiğinde
/// işlem o an YAPILMAZ — talep 72 saat bekler; kendi hariç, o işlemi onaylama yetkisi olan
/// başkası onaylayınca planlanan iş gerçekten yapılır. Reddedilirse ya da süresi dolarsa
/// hiçbir şey yapılmaz; kim denedi, kim karar verdi izlenir. Eşiği geçmeyen tutarlarda onay istenmez.
/// </summary>
public sealed class KritikOnayServisi : ServisTemeli
{
    /// <summary>Onay zinciri olmayan bekleyen talebin ömrü; dolunca talep kapanır.</summary>
    public static readonly TimeSpan Omur = TimeSpan.FromHours(72);

    /// <summary>Onay zincirli bekleyen talebin ömrü.</summary>
    public static readonly TimeSpan ZincirOmur = TimeSpan.FromDays(7);

    /// <summary>Onayı bekleyen işlem türleri ve firmadaki sabit karşılıkları. Talep Veri kolonundaki JSON alanlarıyla planlanır.</summary>
    public static readonly Dictionary<string, Tanim> Islemler = new()
    {
        ["belge.iptal"] = new("Kesin belge iptali", "muhasebe.iptal", (d, o, v) => new MuhasebeServisi(d, o).BelgeIptal(int.Parse(v["id"]), v["neden"])),
        ["donem.kilit.ac"] = new("Dönem kilidini açma / geri alma", "donem.kilit", (d, o, v) =>
            new AyarServisi(d, o).DonemKilidiYaz(v["tarih"] == "" ? null : DateOnly.ParseExact(v["tarih"], "yyyy-MM-dd"), v["gerekce"])),
        ["iceaktarim.geri"] = new("İçe aktarımı geri alma", "", (d, o, v) => new IceAktarimServisi(d, o).GeriAl(int.Parse(v["id"]))),
        ["kullanici.guncelle"] = new("Kullanıcı rolü / durumu değiştirme", "kullanici.yonet", (d, o, v) =>
            new KullaniciServisi(d, o).Guncelle(int.Parse(v["id"]), int.Parse(v["rol"]), v["aktif"] == "1")),

        // Eşik üstü finans işlemleri — Ayarlar onay_esik_* ile tutarı verilen eşiği aşınca zorunlu olur.
        ["odeme.esik"] = new("Eşik üstü ödeme", "muhasebe.yaz", (d, o, v) =>
            new MuhasebeServisi(d, o).OdemeTahsilatKaydet(JsonSerializer.Deserialize<Hareket>(v["hareket"])!)),
        ["odeme.parcali"] = new("Eşik üstü parçalı ödeme", "muhasebe.yaz", (d, o, v) =>
            new FinansGirisServisi(d, o).ParcaliOdemeKaydet(JsonSerializer.Deserialize<ParcaliOdemeGirdisi>(v["girdi"])!)),
        ["ucret.esik"] = new("Eşik üstü ücret ödemesi", "personel.finans.yaz", (d, o, v) =>
            new PersonelFinansServisi(d, o).UcretOde(int.Parse(v["pid"]), int.Parse(v["yil"]), int.Parse(v["ay"]), long.Parse(v["tutar"]),
                DateOnly.ParseExact(v["tarih"], "yyyy-MM-dd"), v["hesap"] == "" ? null : int.Parse(v["hesap"]), v["yontem"], v["odeyen"], v["aciklama"], v["gider"] == "1", v["tekrar"] == "1")),
        ["maas.esik"] = new("Eşik üstü maaş ödemesi", "personel.finans.yaz", (d, o, v) =>
            new PersonelFinansServisi(d, o).MaasOde(int.Parse(v["pid"]), DateOnly.ParseExact(v["tarih"], "yyyy-MM-dd"), long.Parse(v["tutar"]),
                v["hesap"] == "" ? null : int.Parse(v["hesap"]), v["yontem"], v["odeyen"],
                v["yil"] == "" ? null : int.Parse(v["yil"]), v["ay"] == "" ? null : int.Parse(v["ay"]), v["aciklama"])),
        ["avans.esik"] = new("Eşik üstü avans", "personel.finans.yaz", (d, o, v) =>
            new PersonelFinansServisi(d, o).AvansVer(int.Parse(v["pid"]), Enum.Parse<PfTur>(v["tur"]), DateOnly.ParseExact(v["tarih"], "yyyy-MM-dd"),
                long.Parse(v["tutar"]), v["hesap"] == "" ? null : int.Parse(v["hesap"]), v["yontem"], v["odeyen"],
                v["santiye"] == "" ? null : int.Parse(v["santiye"]), v["sube"] == "" ? null : int.Parse(v["sube"]), v["proje"], v["aciklama"],
                v["yil"] == "" ? null : int.Parse(v["yil"]), v["ay"] == "" ? null : int.Parse(v["ay"]))),
    };

    /// <summary>Eşikle onay istenebilen eşik türleri (Ayarlar'da da bunlar listelenir).</summary>
    public static readonly (string Kod, string Ad)[] EsikTurleri =
    [
        ("odeme", "Kasa / banka ödemesi"),
        ("ucret", "Personel ücret / maaş ödemesi"),
        ("avans", "Personel avansı"),
    ];

    /// <summary>Onaylanmış işlem uygulanırken sıfırdan büyüktür; içteki eşik / onay denetimleri yeniden talep açmaz.</summary>
    [ThreadStatic] private static int _onayliCalisan;

    public KritikOnayServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>Eşik (kuruş); 0 ya da eksik = o tür için onay istenmez. Tür: odeme / ucret / avans.</summary>
    public long Esik(string tur)
        => long.TryParse(Db.AyarAl($"onay_esik_{tur}", ""), out var e) && e > 0 ? e : 0;

    /// <summary>Yetki: ayar.yonet. Tutar kuruş olarak verilir; 0 = eşik yok.</summary>
    public void EsikYaz(string tur, long kurus)
    {
        O.GenelYaz("ayar.yonet");
        if (!EsikTurleri.Any(x => x.Kod == tur)) throw Hata("Bilinmeyen eşik türü.");
        if (kurus < 0) throw Hata("Eşik eksi olamaz.");
        // Zero is stored as an empty string. Esik reads that back as 0, which means no threshold.
        Db.AyarYaz($"onay_esik_{tur}", kurus > 0 ? kurus.ToString() : "");
        Db.Kaydet("onay.esik", nameof(Ayar), $"onay_esik_{tur}", $"{EsikTurleri.First(x => x.Kod == tur).Ad} onay eşiği: {(kurus > 0 ? Para.Yaz(kurus) : "yok")}");
        Db.SaveChanges();
    }

    /// <summary>
    /// Eşik denetimi: tutar eşiği aşıyorsa ya da bu işlem ve tutar için bir onay zinciri varsa
    /// talep planlanır ve onay zinciri akar; eşik altı düz ödemelerde onay istenmez.
    /// </summary>
    public static void EsikDenetle(FirmaDb db, Oturum o, string tur, long tutar, string islem, string aciklama, Dictionary<string, string> veri)
    {
        // Inside an approved action the threshold decision was already made when the request was
        // opened.
        if (_onayliCalisan > 0) return; // onay sonrası uygulama, eşik kararı talepte verildi
        var esik = long.TryParse(db.AyarAl($"onay_esik_{tur}", ""), out var e) && e > 0 ? e : 0;
        var zincir = ZincirBul(db, islem, tutar);
        // Being equal to the threshold already counts. For example, with a threshold of 100000
        // kuruş, a payment of 100000 opens a request and one of 99999 does not, unless a chain
        // matches.
        if (zincir == null && (esik <= 0 || tutar < esik)) return;
        GerekirseTalepEt(db, o, islem, aciklama + (zincir != null ? $" (onay zinciri: {zincir.Ad})" : $" (onay eşiği {Para.Yaz(esik)})"), veri, true, tutar);
    }

    public bool Acik => Db.AyarAl("ikinci_onay", "") == "1";

    /// <summary>
    /// İşlem zorunlu olarak onaya bağlıysa, bu işlem ve tutar için onay zinciri varsa ya da genel ikinci onay açıksa talep kaydedilir ve OnayBekliyor fırlatılır; aksi hâlde işlem olduğu gibi sürer.
    /// </summary>
    public static void GerekirseTalepEt(FirmaDb db, Oturum o, string islem, string aciklama, Dictionary<string, string> veri, bool zorunlu = false, long tutar = 0)
    {
        // Same guard as in EsikDenetle. Actions run from Onayla must not open a new request.
        if (_onayliCalisan > 0) return; // onay sonrası uygulamanın içindeyiz; asıl işlem zaten onaylandı
        var s = new KritikOnayServisi(db, o);
        var zincir = ZincirBul(db, islem, tutar);          // bu işlem + tutar için firmanın onay zinciri
        // With no chain, not forced, and the general setting off, the action continues at once
        // without a request.
        if (zincir == null && !zorunlu && !s.Acik) return;
        var t = Islemler[islem];
        // Permission sets are worked out in memory for each user. "*" means every permission, and
        // an empty Yetki accepts any active user other than the requester.
        var yetkililer = db.Kullanicilar.AsNoTracking()
            .Where(k => k.Aktif && k.Id != o.Kullanici.Id)
            .ToList().Where(k => t.Yetki == "" || YerelKimlik.Yetkiler(db, k) is var y && (y.Contains("*") || y.Contains(t.Yetki)))
            .ToList();
        var adimlar = zincir == null ? new List<OnayZinciriAdimi>() : db.OnayZinciriAdimlari.AsNoTracking().Where(a => a.ZincirId == zincir.Id).OrderBy(a => a.Sira).ToList();
        if (zincir != null)
        {
            // Refuses to open a request that could never be finished. Every step needs its own
            // active, authorized user other than the requester.
            if (!Atanabilir(adimlar, yetkililer, 0, []))
                throw new IsKuraliHatasi($"\"{zincir.Ad}\" onay zincirindeki adımlar için yeterli sayıda farklı ve yetkili aktif kullanıcı yok (talep eden onay veremez). İşlem yapılmadı; Ayarlar › Güvenlik › Onay zincirleri'nden düzeltin.");
        }
        else if (yetkililer.Count == 0)
        {
            // When the general second approval is on but nobody else holds the right, only a log
            // line is written and the action goes ahead. This path is not reached when a chain
            // exists or when zorunlu is set and the threshold or chain applies.
            db.Kaydet("onay.tek", "KritikOnayTalebi", islem, $"{t.Ad}: ikinci onay açık ama firmada bu yetkide başka aktif kullanıcı yok; onaysız yapıldı. {aciklama}");
            return;
        }

        var vj = JsonSerializer.Serialize(veri);
        // The same action with exactly the same data can have only one pending request. The key is
        // the serialized JSON, so the same values in a different key order count as a different
        // request.
        if (db.Set<KritikOnayTalebi>().FirstOrDefault(x => x.Durum == KritikOnayDurumu.Bekliyor && x.Islem == islem && x.Veri == vj) is { } ayni)
            throw new OnayBekliyor($"Bu işlem için zaten onay bekleyen bir talep var (#{ayni.Id}).", ayni.Id);

        // The description is cut to 500 characters.
        var talep = db.Set<KritikOnayTalebi>().Add(new KritikOnayTalebi
        {
            Islem = islem, Aciklama = aciklama.Length > 500 ? aciklama[..500] : aciklama, Veri = JsonSerializer.Serialize(veri),
            TalepEdenId = o.Kullanici.Id, TalepEden = o.Kullanici.AdSoyad, TalepZamani = db.Saat.Simdi, Durum = KritikOnayDurumu.Bekliyor,
        }).Entity;
        // Saved here so talep.Id exists; the step and escalation rows below point to it.
        db.SaveChanges(); // id gerekli
        // The chain's steps are copied onto the request. Later edits to the chain or deleting it
        // do not change requests that are already pending.
        foreach (var a in adimlar)
            db.OnayTalepAdimlari.Add(new OnayTalepAdimi { TalepId = talep.Id, Sira = a.Sira, RolId = a.RolId, KullaniciId = a.KullaniciId, Ad = a.Ad, Grup = a.Grup, Durum = OnayAdimDurumu.Bekliyor });
        // Yükseltme: karar alınmazsa bu talep belirlenen yetkiliye/role de açılsın (zincire değil yalnız talebe kopyalanır).
        if (zincir != null && db.OnayYukseltmeleri.AsNoTracking().FirstOrDefault(y => y.ZincirId == zincir.Id) is { Saat: > 0 } y0)
            db.OnayTalepYukseltmeleri.Add(new OnayTalepYukseltme { TalepId = talep.Id, Saat = y0.Saat, RolId = y0.RolId, KullaniciId = y0.KullaniciId });
        db.Kaydet("onay.talep", nameof(KritikOnayTalebi), talep.Id.ToString(), $"{t.Ad}: {talep.Aciklama}" + (zincir != null ? $" · zincir {zincir.Ad}: {string.Join(" → ", adimlar.Select(a => a.Ad))}" : ""));
        db.SaveChanges();
        // The exception carries talep.Id. The caller's action stops here and runs only through
        // Onayla.
        if (zincir != null) throw new OnayBekliyor($"Onay zinciri gerekiyor: \"{t.Ad}\" talebiniz kaydedildi (#{talep.Id}). Sırayla onaylayacaklar: {string.Join(" → ", adimlar.Select(a => a.Ad))}. Son onaydan önce hiçbir kayıt oluşmaz.", talep.Id);
        throw new OnayBekliyor($"İkinci onay gerekiyor: \"{t.Ad}\" talebiniz kaydedildi (#{talep.Id}). Yetkili başka bir kullanıcı Ayarlar › Onay bekleyenler'den onaylayınca uygulanır.", talep.Id);
    }

    /// <summary>Yetki: ayar.yonet (açıp kapatmak firmanın kendi politikası; talep mekanizmasına tabi değil).</summary>
    public void AcKapat(bool acik)
    {
        O.GenelYaz("ayar.yonet");
        Db.AyarYaz("ikinci_onay", acik ? "1" : "");
        Db.Kaydet("onay.ayar", nameof(Ayar), "ikinci_onay", acik ? "Kritik işlemlerde ikinci onay açıldı" : "Kritik işlemlerde ikinci onay kapatıldı");
        Db.SaveChanges();
    }

    /// <summary>Son 200 talep (hepsi değilse yalnız bekleyenler); kullanıcı kendi açtıklarını ve onaylama yetkisi olduklarını görür.</summary>
    public List<KritikOnayTalebi> Liste(bool hepsi = false)
    {
        // Expired requests are closed before the list is read, so they are not shown as pending.
        Dus();
        return Db.Set<KritikOnayTalebi>().AsNoTracking()
            .Where(x => hepsi || x.Durum == KritikOnayDurumu.Bekliyor)
            .OrderByDescending(x => x.Id).Take(200).ToList()
            // Onaylama yetkisi olmayan kendi açtığı talebi görebilmeli (iptal edebilsin).
            .Where(x => x.TalepEdenId == O.Kullanici.Id || YetkiVar(x.Islem))
            .ToList();
    }

    private bool YetkiVar(string islem)
        => Islemler.TryGetValue(islem, out var t) && (t.Yetki == "" || O.Var(t.Yetki));

    /// <summary>Süresi dolan bekleyen talepleri kapatır: adımsız talepler 72 saatte, onay zincirli talepler 7 günde.</summary>
    private void Dus()
    {
        // Requests without steps expire after 72 hours. Chained requests expire after 7 days, and
        // requests with any steps are also kept for 7 days.
        var sinir = Simdi - Omur;
        var zsinir = Simdi - ZincirOmur;
        var biten = Db.Set<KritikOnayTalebi>()
            .Where(x => x.Durum == KritikOnayDurumu.Bekliyor && x.TalepZamani < sinir
                && (x.TalepZamani < zsinir || !Db.OnayTalepAdimlari.Any(a => a.TalepId == x.Id)))
            .ToList();
        // The expiry time is written as the decision time and no decider is set. Expired requests
        // are never applied.
        foreach (var x in biten) { x.Durum = KritikOnayDurumu.SuresiDoldu; x.KararZamani = Simdi; }
        if (biten.Count > 0) Db.SaveChanges();
    }

    /// <summary>
    /// Tutarın ulaştığı en yüksek eşikli, adımı olan etkin onay zinciri; eşitlikte işleme özel zincir genel "*" zincirinden önce gelir.
    /// </summary>
    public static OnayZinciri? ZincirBul(FirmaDb db, string islem, long tutar)
        => db.OnayZincirleri.AsNoTracking()
            .Where(z => z.Aktif && (z.Islem == islem || z.Islem == "*") && z.EnAzTutar <= tutar && db.OnayZinciriAdimlari.Any(a => a.ZincirId == z.Id))
            .ToList().OrderByDescending(z => z.EnAzTutar).ThenBy(z => z.Islem == "*" ? 1 : 0).ThenBy(z => z.Id).FirstOrDefault();

    /// <summary>
    /// A null role or user means no limit. A step with both set needs both to match.
    /// </summary>
    static bool Uygun(int? rolId, int? kullaniciId, Kullanici k)
        => (kullaniciId is not { } kid || kid == k.Id) && (rolId is not { } rid || rid == k.RolId);

    /// <summary>Bir bekleyen adımı verilen kullanıcı onaylayabilir mi? Uyan sıfatı döner: "" = asıl, "Ad Soyad adına" = vekâlet, "yükseltme" = süre aşıldı; uymuyorsa null.</summary>
    string? Sifat(KritikOnayTalebi t, List<OnayTalepAdimi> adim, OnayTalepAdimi s, Kullanici k, out int? adinaId)
    {
        adinaId = null;
        // The step's own role or user comes first. An empty string means the user takes part as
        // the assigned person, not through a delegation.
        if (Uygun(s.RolId, s.KullaniciId, k)) return "";
        var simdi = Simdi;
        foreach (var vid in Db.OnayVekaletleri.AsNoTracking().Where(v => v.VekilId == k.Id && !v.Iptal && v.Baslangic <= simdi && v.Bitis >= simdi).Select(v => v.VerenId).ToList())
        {
            // Vekâlet veren talebin sahibiyse ya da bu talepte zaten onay verdiyse o vekâlet sayılmaz.
            if (vid == t.TalepEdenId || adim.Any(a => a.Durum == OnayAdimDurumu.Onaylandi && a.KararVerenId == vid)) continue;
            // A delegation from a user who is no longer active is ignored.
            var ver = Db.Kullanicilar.AsNoTracking().FirstOrDefault(x => x.Id == vid && x.Aktif);
            if (ver != null && Uygun(s.RolId, s.KullaniciId, ver)) { adinaId = vid; return $"{ver.AdSoyad} adına"; }
        }
        // Escalation opens only after the step has waited the set number of hours. The wait is
        // counted from the moment the step opened, not from when the request was made.
        if (Db.OnayTalepYukseltmeleri.AsNoTracking().FirstOrDefault(y => y.TalepId == t.Id) is { Saat: > 0 } y
            && (y.RolId != null || y.KullaniciId != null)
            && Uygun(y.RolId, y.KullaniciId, k) && simdi - Basladi(t, adim, s) >= TimeSpan.FromHours(y.Saat)) return "yükseltme";
        return null;
    }

    /// <summary>
    /// Sırası gelmiş bekleyen adımlar: en küçük sıralı bekleyen adım kendi başına, paralel gruptaysa gruptaki bekleyenlerin tamamı birlikte. Onaylayan tam olarak bunlardan birinde olabilir.
    /// </summary>
    public static List<OnayTalepAdimi> Siradakiler(List<OnayTalepAdimi> adim)
    {
        // The pending step with the smallest Sira decides. If it belongs to a group, every pending
        // step with the same group number is open together.
        var ilk = adim.Where(a => a.Durum == OnayAdimDurumu.Bekliyor).OrderBy(a => a.Sira).FirstOrDefault();
        return ilk == null ? [] : ilk.Grup != 0
            ? adim.Where(a => a.Durum == OnayAdimDurumu.Bekliyor && a.Grup == ilk.Grup).OrderBy(a => a.Sira).ToList()
            : [ilk];
    }

    /// <summary>
    /// Verilen kullanıcının şu an sırası gelmiş adımlardan onaylayabildiği ilk adım; yoksa null. Sıfat ve vekâlet veren out ile döner.
    /// </summary>
    OnayTalepAdimi? BenimAdimim(KritikOnayTalebi t, List<OnayTalepAdimi> adim, Kullanici k, out string? sifat, out int? adina)
    {
        sifat = null; adina = null;
        foreach (var s in Siradakiler(adim))
            if (Sifat(t, adim, s, k, out var x) is { } q) { sifat = q; adina = x; return s; }
        return null;
    }

    /// <summary>
    /// Bir adımın onaya açıldığı an: kendi paralel grubu dışındaki önceki adımların son karar zamanı, yoksa talep zamanı.
    /// </summary>
    static DateTime Basladi(KritikOnayTalebi t, List<OnayTalepAdimi> adim, OnayTalepAdimi s)
        => adim.Where(a => a.Sira < s.Sira && (s.Grup == 0 || a.Grup != s.Grup) && a.KararZamani.HasValue)
               .Select(a => a.KararZamani!.Value).DefaultIfEmpty(t.TalepZamani).Max();

    /// <summary>Yükseltme süresi dolmuş bekleyen talepler: ilk bekleyen adım açılalı yükseltme saati kadar zaman geçmişse listeye girer.</summary>
    public List<(KritikOnayTalebi Talep, OnayTalepAdimi Adim, TimeSpan Bekleme)> Gecikenler()
    {
        var sonuc = new List<(KritikOnayTalebi, OnayTalepAdimi, TimeSpan)>();
        var yukseltmeler = Db.OnayTalepYukseltmeleri.AsNoTracking().Where(y => y.Saat > 0).ToList();
        foreach (var yk in yukseltmeler)
        {
            var t = Db.Set<KritikOnayTalebi>().AsNoTracking().FirstOrDefault(x => x.Id == yk.TalepId && x.Durum == KritikOnayDurumu.Bekliyor);
            if (t == null) continue;
            var adim = Adimlar(t.Id);
            // This takes the first pending step by Sira, not the whole parallel group.
            var s = adim.FirstOrDefault(a => a.Durum == OnayAdimDurumu.Bekliyor);
            if (s == null) continue;
            var gecikti = Simdi - Basladi(t, adim, s);
            if (gecikti >= TimeSpan.FromHours(yk.Saat)) sonuc.Add((t, s, gecikti));
        }
        return sonuc;
    }

    // ---------- Onay vekâleti ----------

    /// <summary>Bir vekâletin en uzun süresi (gün).</summary>
    public const int VekaletEnCokGun = 90;

    /// <summary>Kişi kendi adına vekâlet verebilir; başkası adına vermek ayar.yonet yetkisi ister.</summary>
    public OnayVekaleti VekaletVer(int verenId, int vekilId, DateTime bas, DateTime bit, string? not)
    {
        // Giving a delegation for someone else needs ayar.yonet. Giving your own still needs the
        // license to allow writing.
        if (verenId != O.Kullanici.Id) O.GenelYaz("ayar.yonet"); else if (!O.Lisans.Yazilabilir) throw new YetkiHatasi("Program şu an salt okunur: " + O.Lisans.Mesaj);
        if (verenId == vekilId) throw Hata("Kişi kendisine vekâlet veremez.");
        var v = Db.Kullanicilar.AsNoTracking().FirstOrDefault(x => x.Id == verenId && x.Aktif) ?? throw Hata("Vekâlet veren kullanıcı bulunamadı ya da pasif.");
        var k = Db.Kullanicilar.AsNoTracking().FirstOrDefault(x => x.Id == vekilId && x.Aktif) ?? throw Hata("Vekil kullanıcı bulunamadı ya da pasif.");
        if (bit <= bas) throw Hata("Bitiş başlangıçtan sonra olmalı.");
        if (bit < Simdi) throw Hata("Geçmişte biten vekâlet verilemez.");
        // The limit is at most 90 days. For example, a delegation from the 1st at 00:00 to the
        // 31st of the next month is about 60 days and is allowed.
        if ((bit - bas).TotalDays > VekaletEnCokGun) throw Hata($"Vekâlet en çok {VekaletEnCokGun} gün olabilir.");
        // A delegation in the opposite direction that overlaps this period is rejected.
        if (Db.OnayVekaletleri.AsNoTracking().Any(x => x.VekilId == verenId && x.VerenId == vekilId && !x.Iptal && x.Bitis >= bas && x.Baslangic <= bit))
            throw Hata("Aynı dönemde karşılıklı vekâlet verilemez.");
        var kayit = new OnayVekaleti { VerenId = verenId, VekilId = vekilId, Baslangic = bas, Bitis = bit, Not = Temiz(not, 200) };
        Db.OnayVekaletleri.Add(kayit);
        Db.Kaydet("onay.vekalet", nameof(OnayVekaleti), "", $"{v.AdSoyad} → {k.AdSoyad}: {bas:dd.MM.yyyy HH:mm} – {bit:dd.MM.yyyy HH:mm}{(kayit.Not != "" ? " · " + kayit.Not : "")}");
        Db.SaveChanges();
        return kayit;
    }

    /// <summary>Vekâleti veren, vekil ya da ayar.yonet yetkilisi bitirebilir.</summary>
    public void VekaletBitir(int id)
    {
        var v = Bul<OnayVekaleti>(id, "Vekâlet");
        if (v.VerenId != O.Kullanici.Id && v.VekilId != O.Kullanici.Id) O.GenelYaz("ayar.yonet");
        // Ending an already cancelled delegation a second time does nothing and writes no log.
        if (v.Iptal) return;
        v.Iptal = true;
        // An open-ended future end time is pulled back to now, so the delegation stops counting at
        // once.
        if (v.Bitis > Simdi) v.Bitis = Simdi;
        Db.Kaydet("onay.vekalet.bitir", nameof(OnayVekaleti), id.ToString(), "vekâlet sonlandırıldı");
        Db.SaveChanges();
    }

    /// <summary>Kişi kendi vekâletlerini görür (karşılıklı), yönetici hepsini.</summary>
    public List<OnayVekaleti> Vekaletler()
    {
        if (!O.Var("ayar.yonet"))
            return Db.OnayVekaletleri.AsNoTracking().Where(v => v.VerenId == O.Kullanici.Id || v.VekilId == O.Kullanici.Id).OrderByDescending(v => v.Baslangic).ToList();
        return Db.OnayVekaletleri.AsNoTracking().OrderByDescending(v => v.Baslangic).ToList();
    }

    /// <summary>Zincirin karar süresi yükseltme kuralı — ya da hiç yok.</summary>
    public OnayYukseltme? Yukseltme(int zincirId) => Db.OnayYukseltmeleri.AsNoTracking().FirstOrDefault(y => y.ZincirId == zincirId);

    /// <summary>Zincirin yükseltme kuralını yazar; saat 0 ya da eksi = kural kaldırılır, en çok 720 saat.</summary>
    public void YukseltmeKaydet(int zincirId, int saat, int? rolId, int? kullaniciId)
    {
        O.GenelYaz("ayar.yonet");
        var z = Bul<OnayZinciri>(zincirId, "Onay zinciri");
        var kayit = Db.OnayYukseltmeleri.FirstOrDefault(y => y.ZincirId == zincirId);
        // Zero or a negative number removes the rule. If there is no rule, nothing is written.
        if (saat <= 0)
        {
            if (kayit != null) { Db.OnayYukseltmeleri.Remove(kayit); Db.Kaydet("onay.yukseltme", nameof(OnayZinciri), z.Id.ToString(), $"{z.Ad}: yükseltme kaldırıldı"); Db.SaveChanges(); }
            return;
        }
        // The maximum is 720 hours, which is 30 days.
        if (saat > 720) throw Hata("Yükseltme süresi en çok 30 gün (720 saat) olabilir.");
        if (rolId == null && kullaniciId == null) throw Hata("Yükseltmenin gideceği rolü ya da kullanıcıyı seçin.");
        if (rolId is { } r0 && !Db.Roller.Any(x => x.Id == r0)) throw Hata("Seçilen rol bulunamadı.");
        if (kullaniciId is { } k0 && !Db.Kullanicilar.Any(x => x.Id == k0 && x.Aktif)) throw Hata("Seçilen kullanıcı bulunamadı ya da pasif.");
        if (kayit == null) Db.OnayYukseltmeleri.Add(kayit = new OnayYukseltme { ZincirId = zincirId });
        kayit.Saat = saat; kayit.RolId = rolId; kayit.KullaniciId = kullaniciId;
        Db.Kaydet("onay.yukseltme", nameof(OnayZinciri), z.Id.ToString(), $"{z.Ad}: {saat} saat karar alınmazsa → {AdimMetni(new() { RolId = rolId, KullaniciId = kullaniciId })}");
        Db.SaveChanges();
    }

    /// <summary>
    /// Zincirin adımları kendi başlarına yerleştirilemiyorsa talep firmada yapılamaz bir onaya kilitlenirdi; bu yüzden planlama baştan denenir (her adım farklı kişi).
    /// </summary>
    static bool Atanabilir(List<OnayZinciriAdimi> adimlar, List<Kullanici> adaylar, int i, HashSet<int> kullanilan)
    {
        // Every step has been given a different user.
        if (i >= adimlar.Count) return true;
        foreach (var k in adaylar)
            if (!kullanilan.Contains(k.Id) && Uygun(adimlar[i].RolId, adimlar[i].KullaniciId, k))
            {
                // Classic backtracking. A user taken for one step cannot take a later step, and is
                // released again if the rest of the chain fails.
                kullanilan.Add(k.Id);
                if (Atanabilir(adimlar, adaylar, i + 1, kullanilan)) return true;
                kullanilan.Remove(k.Id);
            }
        return false;
    }

    public List<OnayTalepAdimi> Adimlar(int talepId)
        => Db.OnayTalepAdimlari.AsNoTracking().Where(a => a.TalepId == talepId).OrderBy(a => a.Sira).ToList();

    /// <summary>Bekleyen talepte karar sırası şu an bu kullanıcıda mı?</summary>
    public bool SiraBende(KritikOnayTalebi t)
    {
        if (t.Durum != KritikOnayDurumu.Bekliyor || t.TalepEdenId == O.Kullanici.Id || !YetkiVar(t.Islem)) return false;
        var adim = Adimlar(t.Id);
        // A request without steps can be decided by any other user who holds the right.
        if (adim.Count == 0) return true;
        return BenimAdimim(t, adim, O.Kullanici, out _, out _) != null
            && !adim.Any(x => x.Durum == OnayAdimDurumu.Onaylandi && x.KararVerenId == O.Kullanici.Id);
    }

    /// <summary>Adımın görünen adı: verilmişse kendi adı, yoksa kullanıcının ya da rolün adı.</summary>
    public string AdimMetni(OnayTalepAdimi a)
        => a.Ad != "" ? a.Ad
           : a.KullaniciId is { } k ? Db.Kullanicilar.AsNoTracking().Where(x => x.Id == k).Select(x => x.AdSoyad).FirstOrDefault() ?? $"kullanıcı #{k}"
           : a.RolId is { } r ? Db.Roller.AsNoTracking().Where(x => x.Id == r).Select(x => x.Ad).FirstOrDefault() ?? $"rol #{r}"
           : "yetkili";

    /// <summary>Yönetim ekranı listesi: her zincir adımlarıyla birlikte.</summary>
    public List<(OnayZinciri Zincir, List<OnayZinciriAdimi> Adimlar)> Zincirler()
    {
        O.Genel("ayar.yonet");
        var adim = Db.OnayZinciriAdimlari.AsNoTracking().OrderBy(a => a.Sira).ToList();
        var sonuc = new List<(OnayZinciri Zincir, List<OnayZinciriAdimi> Adimlar)>();
        sonuc.AddRange(Db.OnayZincirleri.AsNoTracking().OrderBy(z => z.Islem).ThenBy(z => z.EnAzTutar)
            .ToList().Select(z => (z, adim.Where(a => a.ZincirId == z.Id).ToList())));
        return sonuc;
    }

    /// <summary>Bir zincirdeki en çok adım sayısı.</summary>
    public const int EnCokAdim = 6;

    public OnayZinciri ZincirKaydet(OnayZinciri z, List<ZincirAdimGirdi> adimlar)
    {
        O.GenelYaz("ayar.yonet");
        z.Ad = Temiz(z.Ad, 80);
        if (z.Ad.Length < 2) throw Hata("Zincire bir ad verin.");
        if (z.Islem != "*" && !Islemler.ContainsKey(z.Islem)) throw Hata("Bilinmeyen işlem türü.");
        if (z.EnAzTutar < 0) throw Hata("Tutar eksi olamaz.");
        if (adimlar.Count is 0 or > KritikOnayServisi.EnCokAdim) throw Hata($"Zincirde 1–{KritikOnayServisi.EnCokAdim} adım olmalı.");
        foreach (var a in adimlar)
        {
            if (a.RolId == null && a.KullaniciId == null) throw Hata("Her adımda bir rol ya da kullanıcı seçin.");
            if (a.RolId is { } r && !Db.Roller.Any(x => x.Id == r)) throw Hata("Seçilen rol bulunamadı.");
            if (a.KullaniciId is { } k && !Db.Kullanicilar.Any(x => x.Id == k && x.Aktif)) throw Hata("Seçilen kullanıcı bulunamadı ya da pasif.");
        }
        // The same user named directly in two steps is rejected. Role steps are checked later, per
        // request, by Atanabilir.
        if (adimlar.Where(a => a.KullaniciId != null).GroupBy(a => a.KullaniciId).Any(g => g.Count() > 1))
            throw Hata("Aynı kullanıcı iki adımda olamaz (her adımı farklı kişi onaylar).");
        return Db.Islem(() =>
        {
            var kayit = z.Id == 0 ? Db.OnayZincirleri.Add(new OnayZinciri()).Entity : Bul<OnayZinciri>(z.Id, "Onay zinciri");
            kayit.Ad = z.Ad; kayit.Islem = z.Islem; kayit.EnAzTutar = z.EnAzTutar; kayit.Aktif = z.Aktif;
            Db.SaveChanges(); // id gerekli
            // All steps are deleted and written again, and Sira starts from 1 each time.
            Db.OnayZinciriAdimlari.RemoveRange(Db.OnayZinciriAdimlari.Where(a => a.ZincirId == kayit.Id));
            Db.SaveChanges();
            var sira = 0; var grup = 0; OnayZinciriAdimi? onceki = null;
            foreach (var a in adimlar)
            {
                var yeni = new OnayZinciriAdimi { ZincirId = kayit.Id, Sira = ++sira, RolId = a.RolId, KullaniciId = a.KullaniciId, Ad = Temiz(a.Ad, 60) };
                // A parallel step joins the previous step's group. If the previous step had no
                // group, a new group number is made for it. For example, a sequence of not
                // parallel, parallel, parallel, not parallel gives groups 1,1,1,0.
                if (a.Paralel && onceki != null)
                {
                    if (onceki.Grup == 0) onceki.Grup = ++grup;
                    yeni.Grup = onceki.Grup;
                }
                Db.OnayZinciriAdimlari.Add(yeni);
                onceki = yeni;
            }
            Db.SaveChanges();
            var metin = Db.OnayZinciriAdimlari.Where(a => a.ZincirId == kayit.Id).OrderBy(a => a.Sira)
                .ToList().Select(a => AdimMetni(new() { Ad = a.Ad, RolId = a.RolId, KullaniciId = a.KullaniciId }));
            Db.Kaydet("onay.zincir", nameof(OnayZinciri), kayit.Id.ToString(),
                $"{kayit.Ad}: {(kayit.Islem == "*" ? "tüm kritik işlemler" : Islemler[kayit.Islem].Ad)}, {(kayit.EnAzTutar > 0 ? Para.Yaz(kayit.EnAzTutar) + " ve üstü" : "her tutar")}, {(kayit.Aktif ? "etkin" : "kapalı")}: {string.Join(" → ", metin)}");
            return kayit;
        });
    }

    public void ZincirSil(int id)
    {
        O.GenelYaz("ayar.yonet");
        Db.Islem(() =>
        {
            var z = Bul<OnayZinciri>(id, "Onay zinciri");
            Db.OnayZinciriAdimlari.RemoveRange(Db.OnayZinciriAdimlari.Where(a => a.ZincirId == id));
            Db.OnayZincirleri.Remove(z);
            Db.Kaydet("onay.zincir.sil", nameof(OnayZinciri), id.ToString(),
                $"{z.Ad} silindi (bekleyen talepler kendi adımlarıyla sürer)");
        });
    }

    /// <summary>İşlemin başında veritabanı yazma kilidini alır; aynı talebe aynı anda karar veren ikinci bağlantı sıraya girer.</summary>
    private void YazmaKilidi()
        => Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlRaw(Db.Database, "UPDATE Ayarlar SET Deger = Deger WHERE 0");

    /// <summary>Eşitleme kuruluysa son onay yalnız çevrimiçiyken ve eşitlenmemiş kayıt yokken verilebilir; aynı talep iki bilgisayarda iki kez uygulanmasın.</summary>
    private void CevrimiciDenetle()
    {
        var e = Db.Esitleme;
        // This check is skipped when syncing is not set up or is switched off.
        if (e == null || !e.Kurulu || e.Mod == EsitlemeModu.Yerel) return; // eşitleme bu firmada kullanılmıyor
        // The action is applied only when online and with an empty queue, so the same request is
        // not applied twice by two machines.
        if (!e.Cevrimici || e.KuyrukSayisi > 0)
            throw new OnayKarariHatasi("Son onay işlemi uygular; bu bilgisayar çevrimdışı ya da eşitlenmemiş kayıt bekliyor. İnternete bağlanıp eşitledikten sonra onaylayın (aynı talebin iki bilgisayarda iki kez uygulanmasını önler).");
    }

    /// <summary>İşlem uygulandıysa true; zincirde karar bekleyen adım kaldıysa false döner.</summary>
    public bool Onayla(int id)
    {
        Dus();
        var t = Db.Set<KritikOnayTalebi>().AsNoTracking().FirstOrDefault(x => x.Id == id) ?? throw Hata("Onay talebi bulunamadı.");
        if (t.Durum != KritikOnayDurumu.Bekliyor) throw Hata("Bu talep artık beklemede değil.");
        if (t.TalepEdenId == O.Kullanici.Id) throw Hata("Kendi talebinizi onaylayamazsınız; başka bir yetkili onaylamalı.");
        if (!YetkiVar(t.Islem)) throw Hata("Bu işlemi onaylama yetkiniz yok.");
        var veri = JsonSerializer.Deserialize<Dictionary<string, string>>(t.Veri) ?? new();
        var uygulandi = false;
        try
        {
            uygulandi = Db.Islem(() =>
            {
                // Takes the write lock before the request and its steps are reloaded. This way two
                // people deciding on the same request at the same moment are handled one after the
                // other, and the second one sees the first one's decision.
                YazmaKilidi();
                // Talep ve adımlar kilit altında yeniden okunur; aynı anda karar veren ikinci kişi güncel durumu görür.
                var tt = Bul<KritikOnayTalebi>(id, "Onay talebi");
                // Reload is needed because Bul can return an instance the context already tracks
                // with old values. Without it, a decision made on another connection would be
                // missed.
                Db.Entry(tt).Reload();
                if (tt.Durum != KritikOnayDurumu.Bekliyor) throw new OnayKarariHatasi("Bu talep artık beklemede değil (başka bir yetkili karar vermiş olabilir).");
                var adim = Db.OnayTalepAdimlari.Where(a => a.TalepId == id).OrderBy(a => a.Sira).ToList();
                // Steps are reloaded for the same reason. A step approved by another connection
                // must not be approved a second time.
                foreach (var a in adim) Db.Entry(a).Reload();
                if (adim.Count > 0)
                {
                    var s = Siradakiler(adim);
                    if (s.Count == 0) throw new OnayKarariHatasi("Talebin bekleyen adımı yok.");
                    var b = BenimAdimim(tt, adim, O.Kullanici, out var sifat, out int? vekilAdinaId)
                        ?? throw new OnayKarariHatasi($"Sıradaki onay {s[0].Sira}. adımda: {string.Join(" + ", s.Select(AdimMetni))}. Bu adımı siz onaylayamazsınız.");
                    // One person gives at most one approval per request, even when their role fits
                    // several steps. Approval through a delegation is also left out in Sifat.
                    if (adim.Any(a => a.Durum == OnayAdimDurumu.Onaylandi && a.KararVerenId == O.Kullanici.Id))
                        throw new OnayKarariHatasi("Bu talepte zaten onay verdiniz; sonraki adımı başka bir kişi onaylamalı.");
                    b.Durum = OnayAdimDurumu.Onaylandi;
                    b.KararVerenId = O.Kullanici.Id; b.KararVeren = O.Kullanici.AdSoyad + (sifat != "" ? " (" + sifat + ")" : "");
                    b.KararZamani = Simdi;
                    if (sifat != "") b.Not = sifat == "yükseltme" ? "Süre aşıldı; yükseltme yetkilisi karar verdi." : "Vekâletle karar verildi.";
                    // If any step is still pending after this one, only the step decision is
                    // saved. The action itself runs only when no pending step is left.
                    if (adim.Any(a => a.Durum == OnayAdimDurumu.Bekliyor))
                    {
                        Db.Kaydet("onay.adim", nameof(KritikOnayTalebi), id.ToString(),
                            $"{Islemler[tt.Islem].Ad}: {b.Sira}/{adim.Count}. adım ({AdimMetni(b)}) onaylandı — {b.KararVeren}");
                        return false; // sonraki adımlar bekliyor; işlem henüz uygulanmaz
                    }
                }
                // Son onay işlemi uygular: eşitleme açıksa bu bilgisayar çevrimiçi ve kuyruğu boş olmalı.
                CevrimiciDenetle();
                // Raised before Uygula runs and always lowered in finally. While it is above zero,
                // EsikDenetle and GerekirseTalepEt return at once, so the approved action cannot
                // open a new request for itself. The counter is per thread, so other threads still
                // get checked.
                _onayliCalisan++;
                try { Islemler[tt.Islem].Uygula(Db, O, veri); }
                finally { _onayliCalisan--; }
                // Fetches the request again after Uygula. The action saves inside the same
                // transaction, and the entity changed below has to be the one the context tracks
                // now.
                tt = Bul<KritikOnayTalebi>(id, "Onay talebi"); // işlem kendi içinde kaydetti; SaveChanges'in UPDATE'i eski bir değer yazmasın
                tt.Durum = KritikOnayDurumu.Uygulandi;
                Karar(tt);
                Db.Kaydet("onay.uygula", nameof(KritikOnayTalebi), id.ToString(), $"{Islemler[tt.Islem].Ad} — talep: {tt.TalepEden}, " + (adim.Count > 0 ? $"onaylayanlar: {string.Join(" → ", adim.Select(a => a.KararVeren))}" : $"onay: {O.Kullanici.AdSoyad}"));
                return true;
            });
        }
        catch (IsKuraliHatasi e) when (e is not OnayBekliyor and not OnayKarariHatasi and not Altyapi.EsitlemeCakismasi)
        {
            var hatali = Bul<KritikOnayTalebi>(id, "Onay talebi");
            // The transaction that wrapped Uygula has already failed, so this failed state is
            // written separately. If another decision was recorded in the meantime, it is left as
            // it is.
            if (hatali.Durum == KritikOnayDurumu.Bekliyor)
            {
                hatali.Durum = KritikOnayDurumu.Hata;
                // The note is capped at 300 characters.
                hatali.Not = e.Message.Length > 300 ? e.Message[..300] : e.Message;
                Karar(hatali);
                Db.Kaydet("onay.hata", nameof(KritikOnayTalebi), id.ToString(), $"{Islemler[hatali.Islem].Ad}: onaylandı ama uygulanamadı — {hatali.Not}");
                Db.SaveChanges();
            }
            throw Hata("Onaylandı ama uygulanamadı: " + e.Message);
        }
        return uygulandi;
    }

    public void Reddet(int id, string? not)
    {
        Db.Islem(() =>
        {
            YazmaKilidi();
            var t = Bul<KritikOnayTalebi>(id, "Onay talebi");
            Db.Entry(t).Reload();
            if (t.Durum != KritikOnayDurumu.Bekliyor) throw new OnayKarariHatasi("Bu talep artık beklemede değil.");
            // Talebi açan kişi kendi talebini geri çekebilir (iptal); başkası yalnız yetkisi varsa ve sırası gelen adımda reddedebilir.
            var benim = t.TalepEdenId == O.Kullanici.Id;
            if (!benim && !YetkiVar(t.Islem)) throw Hata("Bu talebi reddetme yetkiniz yok.");
            var adim = Db.OnayTalepAdimlari.Where(a => a.TalepId == id).OrderBy(a => a.Sira).ToList();
            var sira = Siradakiler(adim);
            // For the requester, or when no step is pending, no step match is looked for, and the
            // requester's decision counts as a cancellation.
            var s = benim || sira.Count == 0 ? sira.FirstOrDefault() : BenimAdimim(t, adim, O.Kullanici, out _, out _);
            var sifat = benim || sira.Count == 0 ? "" : s == null ? null : Sifat(t, adim, s, O.Kullanici, out _);
            // The list is not empty here, because an empty sira takes the earlier path.
            if (sifat == null)
                throw new OnayKarariHatasi($"Sıradaki karar {sira[0].Sira}. adımda: {string.Join(" + ", sira.Select(AdimMetni))}. Bu talebi siz reddedemezsiniz.");
            not = Temiz(not, 300);
            // A reason is required only for a rejection, not for the requester's own cancellation.
            if (!benim && not.Length < 3) throw Hata("Ret gerekçesini yazın.");
            t.Durum = benim ? KritikOnayDurumu.Iptal : KritikOnayDurumu.Reddedildi;
            t.Not = not;
            Karar(t);
            // Only the step being decided is marked as rejected. Every other pending step is
            // marked as skipped.
            foreach (var a in adim.Where(a => a.Durum == OnayAdimDurumu.Bekliyor))
                if (!benim && a == s) { a.Durum = OnayAdimDurumu.Reddedildi; a.KararVerenId = O.Kullanici.Id; a.KararVeren = O.Kullanici.AdSoyad + (sifat != "" ? " (" + sifat + ")" : ""); a.KararZamani = Simdi; a.Not = not; }
                else a.Durum = OnayAdimDurumu.Atlandi;
            Db.Kaydet(benim ? "onay.iptal" : "onay.red", nameof(KritikOnayTalebi), id.ToString(),
                $"{Islemler.GetValueOrDefault(t.Islem)?.Ad}" + (s != null && !benim ? $" ({s.Sira}. adım)" : "") + $": {not}");
        });
    }

    void Karar(KritikOnayTalebi t) { t.KararVerenId = O.Kullanici.Id; t.KararVeren = O.Kullanici.AdSoyad; t.KararZamani = Simdi; }

    /// <param name="Ad">İşlemin görünen adı</param>
    /// <param name="Yetki">Talebi onaylayabilmek için gereken yetki ("" = ayrı yetki aranmaz)</param>
    /// <param name="Uygula">Son onaydan sonra talebin Veri alanlarıyla çalıştırılan işlem</param>
    public sealed record Tanim(string Ad, string Yetki, Action<FirmaDb, Oturum, Dictionary<string, string>> Uygula);
    public sealed record ZincirAdimGirdi(int? RolId, int? KullaniciId, string Ad, bool Paralel = false);
}
