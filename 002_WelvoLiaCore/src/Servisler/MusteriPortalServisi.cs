/*
 * Manages a customer portal kept on a remote server reached through IMusteriSunucu: per-customer
 * share settings, a published summary of each customer's offers, orders, sites and final sales
 * documents, and incoming customer requests with their replies. PaylasimKaydet sets up the remote
 * account and stores one PortalPaylasim row per customer. Hazirla turns the active rows into
 * MpCari summaries, and Yayinla sends them with a version number. TalepleriAl pulls requests newer
 * than the highest stored PortalId, and Yanitla sends a reply to the server before storing it
 * locally. Each public entry point first checks the ayar.yonet permission, and each write records
 * an audit entry through Db.Kaydet before SaveChanges.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Müşteri portalı: seçilen kayıtların sunucuya yayınlanan özeti, müşteri hesapları ve gelen talepler. Yetki: ayar.yonet.</summary>
public sealed class MusteriPortalServisi : ServisTemeli
{
    private readonly IMusteriSunucu _sunucu;
    public MusteriPortalServisi(FirmaDb db, Oturum o, IMusteriSunucu sunucu) : base(db, o) => _sunucu = sunucu;
    /// <summary>
    /// Write-level permission check shared by the methods that change portal state.
    /// </summary>
    private void Yonet() => O.GenelYaz("ayar.yonet");
    public MpDurum Durum() { O.Genel("ayar.yonet"); return _sunucu.Durum(); }
    public List<PortalPaylasim> Paylasimlar() { O.Genel("ayar.yonet"); return Db.PortalPaylasimlari.AsNoTracking().OrderBy(x => x.CariId).ToList(); }
    /// <summary>Paylaşım kaydını günceller; sunucuda müşteri hesabını açar ya da günceller ve varsa davet bağlantısını döndürür.</summary>
    public string? PaylasimKaydet(PortalPaylasim p, bool davetYenile = false)
    {
        Yonet();
        var cari = Bul<Cari>(p.CariId, "Müşteri");
        // The address passes through Temiz with a limit of 190 and is lowercased; the next check
        // only tests its shape loosely: at least 5 characters and an @.
        var eposta = Temiz(p.Eposta, 190).ToLowerInvariant();
        if (!eposta.Contains('@') || eposta.Length < 5) throw Hata("Müşterinin e-posta adresini yazın.");
        // Pdf does not count here, because it only attaches files to offers and invoices.
        if (!p.Teklif && !p.Siparis && !p.Proje && !p.Belge && !p.Bakiye) throw Hata("En az bir paylaşım türü seçin.");
        var e = Db.PortalPaylasimlari.FirstOrDefault(x => x.CariId == p.CariId);
        // The remote account is written before any local change, so if this call throws, nothing
        // is saved locally. The result is the invitation link or null.
        var davet = _sunucu.Hesap(cari.Id, cari.Ad, eposta, p.Aktif, p.TalepAcabilir, davetYenile);
        // Each customer has one share row, created on its first save and updated afterwards.
        if (e == null) { e = new PortalPaylasim { CariId = cari.Id }; Db.PortalPaylasimlari.Add(e); }
        e.Eposta = eposta; e.Teklif = p.Teklif; e.Siparis = p.Siparis; e.Proje = p.Proje; e.Belge = p.Belge; e.Bakiye = p.Bakiye; e.Pdf = p.Pdf; e.TalepAcabilir = p.TalepAcabilir; e.Aktif = p.Aktif;
        // Audit text reads like "Ad · e-posta · teklif, PDF", with "· kapalı" when inactive and "·
        // davet" when a link came back.
        Db.Kaydet("portal.paylasim", "Cari", cari.Id.ToString(), $"{cari.Ad} · {eposta} · {Turler(e)}{(e.Aktif ? "" : " · kapalı")}{(davet != null ? " · davet" : "")}");
        Db.SaveChanges();
        return davet;
    }
    /// <summary>
    /// For example, Teklif, Belge and Pdf set gives "teklif, fatura, PDF"; nothing set gives an
    /// empty string.
    /// </summary>
    public static string Turler(PortalPaylasim p) => string.Join(", ", new[] { p.Teklif ? "teklif" : null, p.Siparis ? "sipariş" : null, p.Proje ? "proje" : null, p.Belge ? "fatura" : null, p.Bakiye ? "bakiye" : null, p.Pdf ? "PDF" : null }.Where(x => x != null));
    private static string Tarih(DateOnly? d) => d == null ? "" : d.Value.ToString("dd.MM.yyyy");
    /// <summary>
    /// Any value not matched above is shown as "İptal".
    /// </summary>
    private static string Ad(SiparisDurumu d) => d switch { SiparisDurumu.Alindi => "Alındı", SiparisDurumu.Uretimde => "Üretimde", SiparisDurumu.Hazir => "Hazır", SiparisDurumu.TeslimEdildi => "Teslim edildi", _ => "İptal" };
    private static string Ad(SantiyeDurumu d) => d switch { SantiyeDurumu.Planlandi => "Planlandı", SantiyeDurumu.Aktif => "Devam ediyor", SantiyeDurumu.Beklemede => "Beklemede", SantiyeDurumu.Tamamlandi => "Tamamlandı", _ => "İptal" };
    /// <summary>
    /// Every stage other than won or lost is shown as "Değerlendirmede".
    /// </summary>
    private static string Ad(FirsatAsamasi a) => a switch { FirsatAsamasi.Kazanildi => "Kabul edildi", FirsatAsamasi.Kaybedildi => "Kapandı", _ => "Değerlendirmede" };
    /// <summary>Süreye göre yaklaşık ilerleme.</summary>
    public static int? Ilerleme(Santiye s, DateOnly bugun)
    {
        // A finished status or a recorded real end date counts as complete, whatever the dates
        // say.
        if (s.Durum == SantiyeDurumu.Tamamlandi || s.GercekBitis != null) return 100;
        // Without both dates, or with a planned end not after the start, no estimate is given.
        if (s.Baslangic is not { } a || s.PlanlananBitis is not { } b || b <= a) return null;
        // Progress is the elapsed share of the planned days, capped at 99 so unfinished work never
        // shows 100. With start on day 1, planned end on day 11 and today on day 4, this gives 30;
        // after the planned end it gives 99, and before the start it gives 0.
        return Math.Clamp((int)Math.Round((bugun.DayNumber - a.DayNumber) * 100.0 / (b.DayNumber - a.DayNumber)), 0, 99);
    }
    /// <summary>Aktif paylaşımlar için sunucuya gönderilecek özet (her müşteri için en çok EnCokKayit kayıt).</summary>
    public List<MpCari> Hazirla()
    {
        O.Genel("ayar.yonet");
        var cikti = new CiktiServisi(Db, O);
        var muh = new MuhasebeServisi(Db, O);
        var bugun = DateOnly.FromDateTime(Simdi);
        var sonuc = new List<MpCari>();
        // Only active shares are summarised, in CariId order.
        foreach (var p in Db.PortalPaylasimlari.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.CariId).ToList())
        {
            var c = new MpCari { Cari = p.CariId };
            if (p.Bakiye) c.Bakiye = muh.CariBakiye(p.CariId);
            // Returns the base64 PDF of a sales document only when PDF sharing is on. A
            // business-rule error yields null, so one bad document does not stop the whole
            // summary.
            string? Dosya(int belgeId, bool teklif)
            {
                if (!p.Pdf) return null;
                try { return Convert.ToBase64String(CiktiYazici.Pdf(cikti.SatisBelgesi(belgeId, teklif))); }
                catch (IsKuraliHatasi) { return null; }
            }
            if (p.Teklif)
            {
                // Takes the newest 50 opportunities by Id. Each one shows only its highest
                // revision, and an opportunity with no revision is skipped.
                var firsatlar = Db.Firsatlar.AsNoTracking().Where(x => x.CariId == p.CariId).OrderByDescending(x => x.Id).Take(50).ToList();
                foreach (var f in firsatlar)
                {
                    var surum = Db.TeklifSurumleri.AsNoTracking().Where(x => x.FirsatId == f.Id).OrderByDescending(x => x.SurumNo).FirstOrDefault();
                    if (surum == null) continue;
                    c.Ogeler.Add(new MpOge { Tur = "teklif", Ref = $"{f.No}-R{surum.SurumNo}", Baslik = f.Baslik, Tarih = Tarih(surum.Tarih), Durum = Ad(f.Asama), Tutar = surum.ToplamKurus, Dosya = Dosya(surum.BelgeId, true), DosyaAd = $"teklif-{f.No}-R{surum.SurumNo}.pdf" });
                }
            }
            if (p.Siparis)
            {
                var siparisler = Db.Siparisler.AsNoTracking().Include(x => x.Kalemler).Where(x => x.CariId == p.CariId).OrderByDescending(x => x.Tarih).Take(50).ToList();
                foreach (var s in siparisler)
                {
                    var sa = new List<string[]>();
                    if (s.TeslimTarihi is { } tt) sa.Add(new[] { "Teslim tarihi", Tarih(tt) });
                    c.Ogeler.Add(new MpOge { Tur = "siparis", Ref = s.No, Baslik = s.Kalemler.Count == 0 ? "Sipariş" : $"{s.Kalemler.Count} kalem", Tarih = Tarih(s.Tarih), Durum = Ad(s.Durum), Satirlar = sa });
                }
            }
            if (p.Proje)
            {
                var santiyeler = Db.Santiyeler.AsNoTracking().Where(x => x.CariId == p.CariId).OrderByDescending(x => x.Id).Take(50).ToList();
                foreach (var s in santiyeler)
                {
                    var sa = new List<string[]>();
                    if (s.PlanlananBitis is { } bi) sa.Add(new[] { "Planlanan bitiş", Tarih(bi) });
                    if (s.GercekBitis is { } gb) sa.Add(new[] { "Bitiş", Tarih(gb) });
                    var il = Ilerleme(s, bugun);
                    // A progress note row is added only when an estimate exists and is below 100.
                    if (il is { } i and < 100) sa.Add(new[] { "İlerleme", "süreye göre yaklaşık" });
                    c.Ogeler.Add(new MpOge { Tur = "proje", Ref = s.Kod, Baslik = s.Ad, Durum = Ad(s.Durum), Ilerleme = il, Satirlar = sa });
                }
            }
            if (p.Belge)
            {
                // Only final sales documents are listed, newest first, at most 100.
                var belgeler = Db.Belgeler.AsNoTracking().Where(x => x.CariId == p.CariId && x.Tur == BelgeTuru.Satis && x.Durum == BelgeDurumu.Kesin).OrderByDescending(x => x.Tarih).Take(100).ToList();
                foreach (var b in belgeler)
                    c.Ogeler.Add(new MpOge { Tur = "belge", Ref = b.No, Baslik = b.BelgeNo != "" ? $"Fatura {b.BelgeNo}" : "Satış belgesi", Tarih = Tarih(b.Tarih), Tutar = b.GenelKurus, Dosya = Dosya(b.Id, false), DosyaAd = $"fatura-{b.No}.pdf" });
            }
            // The cap is applied after all types have been appended, in the order offers, orders,
            // sites, invoices, so the last types are cut first. For example, 50 + 50 + 50 + 100 =
            // 250 items keeps 200 and drops the oldest 50 invoices.
            if (c.Ogeler.Count > EnCokKayit) c.Ogeler = c.Ogeler.Take(EnCokKayit).ToList();
            sonuc.Add(c);
        }
        return sonuc;
    }
    /// <summary>Özeti açık onayla sunucuya yayınlar ve denetim kaydı bırakır.</summary>
    public PortalYayinOzet Yayinla(bool onay)
    {
        Yonet();
        if (!onay) throw Hata("Müşteri portalına yayın için açık onayınız gerekir: seçtiğiniz kayıtların özeti MIVODOR sunucusuna gönderilir.");
        var veri = Hazirla();
        if (veri.Count == 0) throw Hata("Önce en az bir müşteri için paylaşım ayarlayın.");
        // The version is the larger of now in Unix milliseconds and the server's version plus one,
        // so it rises even if the clock lags. With a server version of 1000 and now at 900, it is
        // 1001.
        var surum = Math.Max(new DateTimeOffset(Simdi).ToUnixTimeMilliseconds(), _sunucu.Durum().Surum + 1);
        _sunucu.Yayinla(surum, veri, true);
        // The total item count goes into both the audit text and the returned summary.
        var ogeSayisi = veri.Sum(x => x.Ogeler.Count);
        Db.Kaydet("portal.yayin", "Portal", surum.ToString(), $"{veri.Count} müşteri, {ogeSayisi} kayıt");
        Db.SaveChanges();
        return new PortalYayinOzet(surum, veri.Count, ogeSayisi);
    }
    public void Kapat()
    {
        Yonet();
        // The server is closed first; the audit entry is saved only if that call returns.
        _sunucu.Kapat();
        Db.Kaydet("portal.kapat", "Portal", "", "müşteri portalı kapatıldı; yayın silindi");
        Db.SaveChanges();
    }
    public const int EnCokKayit = 200;
    // ---- TALEPLER ----
    /// <summary>Sunucudaki yeni talepleri alır; aynı talep ikinci kez kaydedilmez.</summary>
    public int TalepleriAl()
    {
        O.Genel("ayar.yonet");
        var sayi = 0;
        // The highest stored PortalId serves as the cursor, or 0 when none is stored, and the
        // server is asked only for requests after it.
        var enSon = Db.PortalTalepleri.Max(x => (long?)x.PortalId) ?? 0;
        foreach (var t in _sunucu.Talepler(enSon))
        {
            // A request already stored under the same PortalId is skipped, so repeated fetches do
            // not duplicate it.
            if (Db.PortalTalepleri.FirstOrDefault(x => x.PortalId == t.Id) != null) continue;
            // The server time is Unix milliseconds, converted to local time; text fields are
            // trimmed to their column limits.
            Db.PortalTalepleri.Add(new PortalTalebi { PortalId = t.Id, CariId = t.Cari, Zaman = DateTimeOffset.FromUnixTimeMilliseconds(t.At).LocalDateTime, Konu = Temiz(t.Konu, 160), Metin = Temiz(t.Metin, 4000), Ilgili = Temiz(t.Ilgili, 60), Durum = t.Durum, Yanit = t.Yanit });
            sayi++;
        }
        // An audit entry is written only when something new arrived, but SaveChanges runs either
        // way.
        if (sayi > 0) Db.Kaydet("portal.talep_al", "Portal", "", $"{sayi} yeni destek talebi");
        Db.SaveChanges();
        return sayi;
    }
    public List<PortalTalebi> Talepler()
    {
        O.Genel("ayar.yonet");
        return Db.PortalTalepleri.AsNoTracking().OrderByDescending(x => x.Zaman).ToList();
    }
    /// <summary>Yanıt ya da kapanma bilgisini sunucuya da iletir; müşteri kendi talebini portalda görür.</summary>
    public void Yanitla(int talepId, string yanit, bool kapat)
    {
        O.GenelYaz("ayar.yonet");
        var t = Bul<PortalTalebi>(talepId, "Talep");
        yanit = Temiz(yanit, 4000);
        // A reply shorter than 2 characters is accepted only when the request is being closed.
        if (yanit.Length < 2 && !kapat) throw Hata("Yanıt yazın.");
        var durum = kapat ? "kapandi" : "yanitlandi";
        // The server is updated first, so if it fails the local status and reply stay as they
        // were.
        _sunucu.TalepYanit(t.PortalId, durum, yanit);
        t.Durum = durum; t.Yanit = yanit; t.YanitZamani = Simdi;
        Db.Kaydet("portal.talep_yanit", "PortalTalebi", t.Id.ToString(), $"#{t.PortalId} {durum}");
        Db.SaveChanges();
    }
}
