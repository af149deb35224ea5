/*
 * Builds printable document models and keeps the firm's document settings: logo, footer note and
 * one template per document type. `Turler` is a fixed catalog; each entry gives a key, module,
 * default title, signature captions and disclaimer text. The per-record methods load data
 * read-only and fill a `CiktiModeli` with fields, tables, paragraphs and the type's default
 * signatures. `Hazirla` then merges firm identity and the stored template into that model, and
 * `Uret` renders it through `CiktiYazici` and logs the export. Settings are stored as strings
 * under `belge.*` keys, and each write runs a permission check, writes the value, logs the change
 * and calls `SaveChanges`. The static `TarihSuz` and `Ozet` reshape a `RaporTablo` into
 * date-limited or grouped summary documents.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace WelvoLia.Core.Cikti;

/// <summary>Belge merkezi: şablon, logo, alt not, önizleme, PDF/Excel/Word üretimi ve kayıt.
/// Tüm modüller kendi belge modelini hazırlar; başlık / logo / alt not / imza alanları buradan geçer.</summary>
public sealed class CiktiServisi : ServisTemeli
{
    /// <summary>
    /// Upper bound in bytes for an uploaded logo: 512 × 1024 = 524,288. `LogoKaydet` divides it by
    /// 1024 again, so its error message shows "512 KB".
    /// </summary>
    public const int LogoSiniri = 512 * 1024;
    /// <summary>
    /// Shared disclaimer text that many `Turler` entries use as their `ResmiNot`. `Hazirla` copies
    /// it into a model only when the module left `ResmiNot` empty.
    /// </summary>
    private const string YonetimNotu = "Bu belge MIVODOR ONE kayıtlarından üretilmiş bir yönetim belgesidir; fatura, e-Arşiv, resmî bordro ya da elektronik imza yerine geçmez.";

    /// <summary>Özet belgede gruplama sütunu seçilirken sütun adında aranan parçalar.</summary>
    private static readonly string[] GrupAdlari =
        ["durum", "tür", "tur", "kategori", "şantiye", "santiye", "depo", "departman", "kanal", "hesap", "cari", "personel"];

    /// <summary>Üretilebilecek tüm tür / şablon yuvaları.</summary>
    public static readonly BelgeTuruTanim[] Turler =
    [
        new("rapor", "Liste ve raporlar", "Genel", "", "", [], ""),
        new("sozlesme", "Sözleşme ve form şablonları", "Genel", "", "", [], "Bu metin firmanızın şablonundan üretilmiştir. MIVODOR ONE hukuki metin hazırlamaz ve hukuki geçerliliğini garanti etmez; imzalamadan önce hukuk danışmanınıza kontrol ettirin."),
        new("teklif", "Fiyat teklifi", "Satış", "muhasebe", "Fiyat Teklifi", ["Hazırlayan", "Müşteri onayı"], "Bu teklif bilgi amaçlıdır; fatura yerine geçmez. Fiyatlar teklif geçerlilik tarihine kadar geçerlidir."),
        new("satis-belgesi", "Satış / alış belgesi dökümü", "Finans", "muhasebe", "", ["Hazırlayan", "Teslim alan"], YonetimNotu),
        new("cari-ekstre", "Cari hesap ekstresi", "Finans", "muhasebe", "Cari Hesap Ekstresi", ["Firma yetkilisi", "Cari yetkilisi (mutabakat)"], YonetimNotu),
        new("siparis", "Sipariş formu", "Üretim", "atolye", "Sipariş Formu", ["Siparişi alan", "Müşteri"], YonetimNotu),
        new("is-emri", "İş emri / üretim emri", "Üretim", "atolye", "İş Emri", ["Hazırlayan", "Üretim sorumlusu", "Kalite kontrol"], YonetimNotu),
        new("teslim-tutanagi", "Makine teslim / iade / devir tutanağı", "Makine", "makine", "", ["Teslim eden", "Teslim alan"], ""),
        new("personel-ekstre", "Personel hesap ekstresi", "Personel", "personel", "Personel Hesap Ekstresi", ["Hazırlayan", "Personel"], "Yönetim hesabıdır; resmî bordro yerine geçmez."),
        new("izin-formu", "İzin formu", "Personel", "personel", "İzin Formu", ["Çalışan", "Birim yöneticisi", "İnsan kaynakları"], YonetimNotu),
        new("gunluk-rapor", "Günlük şantiye raporu", "Şantiye", "santiye", "Günlük Şantiye Raporu", ["Şantiye şefi", "Kontrol"], YonetimNotu),
        new("satin-alma", "Satın alma talep formu", "Satın alma", "stok", "Satın Alma Talep Formu", ["Talep eden", "Onaylayan"], YonetimNotu),
        new("rezervasyon", "Rezervasyon / konaklama formu", "Konaklama", "konaklama", "Rezervasyon Formu", ["Resepsiyon", "Misafir"], "Bu form bilgi amaçlıdır; fatura yerine geçmez."),
        new("gun-sonu", "Gün sonu / vardiya devir tutanağı", "Konaklama", "konaklama", "Gün Sonu ve Vardiya Devir Tutanağı", ["Devreden", "Devralan"], YonetimNotu),
        new("bakim-sozlesmesi", "Periyodik bakım sözleşmesi", "Servis", "servis", "Periyodik Bakım Sözleşmesi", ["Firma yetkilisi", "Müşteri"], "Bu belge sözleşmenin özetidir; sözleşme hükümleri taraflarca ayrıca imzalanmalıdır."),
        new("ceki-listesi", "Sevkiyat çeki listesi", "Stok", "muhasebe", "Çeki Listesi", ["Hazırlayan", "Teslim alan"], "Bu liste sevkiyat içindir; irsaliye ya da fatura yerine geçmez."),
        new("katilim-belgesi", "Kurs katılım belgesi", "Eğitim", "egitim", "Katılım Belgesi", ["Eğitmen", "Kurum yetkilisi"], "Bu belge kurum içi katılım belgesidir; MEB onaylı sertifika ya da resmî belge yerine geçmez."),
        new("hizmet-tutanagi", "Hizmet tutanağı (temizlik / saha hizmeti)", "Hizmet", "randevu", "Hizmet Teslim Tutanağı", ["Ekip sorumlusu", "Müşteri (teslim aldım)"], YonetimNotu),
        new("randevu-fisi", "Randevu / hizmet fişi", "Hizmet", "randevu", "Hizmet Fişi", ["Hizmeti veren", "Müşteri"], "Bu fiş bilgi amaçlıdır; fatura ya da ödeme belgesi yerine geçmez."),
        new("uyelik-belgesi", "Üyelik / paket belgesi", "Hizmet", "uyelik", "Üyelik Belgesi", ["Firma yetkilisi", "Üye"], YonetimNotu),
        new("kurs-kayit", "Kurs kayıt ve taksit planı", "Eğitim", "egitim", "Kurs Kayıt Formu", ["Kurum yetkilisi", "Öğrenci / veli"], YonetimNotu),
        new("proje-zaman", "Proje iş ve zaman raporu", "Proje", "proje", "İş ve Zaman Raporu", ["Proje sorumlusu", "Müşteri onayı"], YonetimNotu),
        new("servis-fisi", "Teknik servis kabul / teslim fişi", "Servis", "servis", "Servis Fişi", ["Teslim alan (servis)", "Müşteri"], "Bu fiş bilgi amaçlıdır; fatura yerine geçmez. Servis garantisi ve teslim koşulları için firmanıza başvurun."),
        new("tur-voucher", "Tur rezervasyon belgesi (voucher)", "Tur", "tur", "Rezervasyon Belgesi", ["Acente / firma", "Müşteri"], "Bu belge bilgi amaçlıdır; fatura ya da paket tur sözleşmesi yerine geçmez."),
        new("kira-sozlesme", "Kiralama formu / teslim tutanağı", "Kiralama", "kiralama", "Kiralama Formu ve Teslim Tutanağı", ["Kiraya veren", "Kiracı / sürücü"], "Bu form yönetim belgesidir; ayrıntılı kira sözleşmesi ve fatura yerine geçmez."),
        new("sefer-belgesi", "Sefer / sevk belgesi", "Lojistik", "lojistik", "Sefer Belgesi", ["Sevk eden", "Şoför", "Teslim alan"], "Bu belge yönetim belgesidir; e-İrsaliye, taşıma senedi ya da fatura yerine geçmez."),
        new("yer-gosterme", "Yer gösterme belgesi", "Emlak", "emlak", "Yer Gösterme Belgesi", ["Emlak danışmanı", "Müşteri"], YonetimNotu),
        new("hayvan-karti", "Hayvan kartı", "Hayvancılık", "hayvan", "Hayvan Kartı", ["Hazırlayan", "Veteriner"], "Bu kart yönetim kaydıdır; resmî hayvan kimlik / pasaport belgesi yerine geçmez."),
        new("ekim-karti", "Ekim ve işlem kaydı", "Tarım", "tarim", "Ekim ve Tarla İşlem Kaydı", ["Hazırlayan", "Kontrol eden"], YonetimNotu),
        new("bayi-siparis", "Bayi sipariş formu", "Toptan", "toptan", "Bayi Sipariş Formu", ["Siparişi alan", "Bayi"], YonetimNotu),
        new("imalat-emri", "İmalat emri (model, renk × beden)", "Üretim", "model", "İmalat Emri", ["Planlama", "Kesim", "Kalite kontrol"], YonetimNotu),
        new("etkinlik-teklif", "Etkinlik teklifi ve ödeme planı", "Etkinlik", "etkinlik", "Etkinlik Teklifi", ["Firma yetkilisi", "Müşteri onayı"], "Bu teklif bilgi amaçlıdır; fatura ya da sözleşme yerine geçmez."),
        new("etkinlik-sozlesme", "Etkinlik sözleşmesi", "Etkinlik", "etkinlik", "Etkinlik Sözleşmesi", ["Firma yetkilisi", "Müşteri"], "Şartlar firmanın kendi metnidir (Etkinlikler › Sözleşme şartları); program hukuki metin hazırlamaz, hukuki inceleme önerilir."),
        new("tahsilat-makbuzu", "Tahsilat makbuzu", "Finans", "muhasebe", "Tahsilat Makbuzu", ["Tahsil eden", "Ödeyen"], YonetimNotu),
        new("tediye-makbuzu", "Tediye (ödeme) makbuzu", "Finans", "muhasebe", "Tediye Makbuzu", ["Ödeyen (firma)", "Teslim alan"], YonetimNotu),
        new("sayim-formu", "Stok sayım formu", "Stok", "stok", "Stok Sayım Formu", ["Sayımı yapan", "Kontrol eden", "Depo sorumlusu"], YonetimNotu),
        new("transfer-fisi", "Depolar arası transfer fişi", "Stok", "stok", "Depo Transfer Fişi", ["Teslim eden", "Teslim alan"], YonetimNotu),
        new("is-programi", "Şantiye iş programı", "Şantiye", "santiye", "İş Programı", ["Hazırlayan", "Şantiye şefi", "Proje müdürü"], YonetimNotu),
        new("taseron-ozet", "Taşeron sözleşme özeti", "Şantiye", "santiye", "Taşeron Sözleşme Özeti", ["Şantiye şefi", "Taşeron yetkilisi"], YonetimNotu),
        new("isg-tutanak", "İSG tutanağı (kaza / ramak kala / uygunsuzluk)", "Şantiye", "santiye", "İş Sağlığı ve Güvenliği Tutanağı", ["Tutanağı düzenleyen", "Şantiye şefi", "İSG sorumlusu"],
            "Bu tutanak işletme içi kayıttır; iş kazalarının yasal süre içinde SGK'ya bildirimi ve resmî İSG belgeleri ayrıca yapılmalıdır."),
        new("kalite-kontrol", "Kalite kontrol formu", "Üretim", "atolye", "Kalite Kontrol Formu", ["Kontrol eden", "Üretim sorumlusu"], YonetimNotu),
        new("konaklayan-listesi", "Konaklayan misafir listesi", "Konaklama", "konaklama", "Konaklayan Misafir Listesi", ["Resepsiyon", "Gece müdürü"],
            "Bu liste işletme içi kullanım içindir; Kimlik Bildirim Sistemi (KBS) bildirimi yerine geçmez. Kimlik numaraları listeye yazılmaz."),
        new("eticaret-hazirlama", "Sipariş hazırlama ve paketleme formu", "E-ticaret", "eticaret", "Sipariş Hazırlama Formu", ["Hazırlayan", "Kontrol eden"], YonetimNotu),
    ];

    /// <summary>
    /// Database context and session go to `ServisTemeli`. The members used below (`Db`, `O`,
    /// `Simdi`, `Temiz`) come from that base.
    /// </summary>
    public CiktiServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Any key not in the catalog falls back to `Turler[0]`, the "rapor" entry. Because of this, an
    /// unknown type reads and writes the "rapor" template, and `Hazirla` treats it like a report:
    /// no title, signature or disclaimer merging.
    /// </summary>
    public static BelgeTuruTanim TurBul(string anahtar) => Turler.FirstOrDefault(t => t.Anahtar == anahtar) ?? Turler[0];

    /// <summary>Rolün erişebileceği türler; modülü boş olanlar herkese açık.</summary>
    public IEnumerable<BelgeTuruTanim> KullanilabilirTurler()
        => Turler.Where(t => t.Modul == "" || O.ModulAcik(t.Modul));

    /// <summary>
    /// Reads firm identity for the document header. The logo is stored as a Base64 string and is
    /// decoded again on every call.
    /// </summary>
    public FirmaKimlik Kimlik()
    {
        // Only the first firm row is used. `AsNoTracking` keeps the read out of the context's
        // change tracking.
        var f = Db.Firma.AsNoTracking().FirstOrDefault();
        byte[]? logo = null;
        var t = Db.AyarAl("belge.logo", "");
        if (t.Length > 0)
        {
            try
            {
                // `Convert.FromBase64String` throws `FormatException` on malformed text. The catch
                // below turns that into "no logo" instead of failing the whole document.
                logo = Convert.FromBase64String(t);
                if (CiktiMetin.Gorsel(logo) is null) logo = null; // bozuk / başka biçim: yazıcı atlar
            }
            catch { logo = null; }
        }
        // With no firm row, all identity fields are empty strings but logo and footer note are
        // still returned. The trading title `Unvan` falls back to `Ad` when it is empty, so a
        // non-empty `Ad` alone is enough for `Hazirla` to treat the identity as defined.
        return f is null ? new FirmaKimlik("", "", "", "", "", "", logo, Db.AyarAl("belge.alt_not", ""))
            : new FirmaKimlik(f.Unvan.Length > 0 ? f.Unvan : f.Ad, f.Adres, f.Telefon, f.Eposta, f.VergiDairesi, f.VergiNo, logo, Db.AyarAl("belge.alt_not", ""));
    }

    /// <summary>Logo denetlenmeden kaydedilmez: bozuk dosya belgede boş yer bırakır.
    /// Değişiklik kayıt günlüğüne geçer.</summary>
    public void LogoKaydet(byte[]? b)
    {
        // The `ayar.yonet` check runs before any setting is written or logged.
        O.GenelYaz("ayar.yonet");
        // A null or zero-length array removes the logo by storing an empty string. `Kimlik` then
        // sees length 0 and returns a null logo.
        if (b is null || b.Length == 0)
        {
            Db.AyarYaz("belge.logo", "");
            Db.Kaydet("belge.logo", "Ayar", "belge.logo", "kaldırıldı");
        }
        else
        {
            // Size is checked before format. For example, a 600,000-byte file exceeds 524,288 and
            // is rejected without being parsed.
            if (b.Length > LogoSiniri) throw ServisTemeli.Hata($"Logo en fazla {LogoSiniri / 1024} KB olabilir. Daha küçük bir PNG ya da JPEG seçin.");
            // `CiktiMetin.Gorsel` returning null means the bytes could not be read as a supported
            // image. The returned object's `Tur`, `Genislik` and `Yukseklik` go into the log entry
            // below.
            var g = CiktiMetin.Gorsel(b) ?? throw ServisTemeli.Hata("Logo PNG ya da JPEG olmalı; dosya okunamadı.");
            Db.AyarYaz("belge.logo", Convert.ToBase64String(b));
            Db.Kaydet("belge.logo", "Ayar", "belge.logo", $"{g.Tur} {g.Genislik}×{g.Yukseklik}");
        }
        // The setting and its log entry are committed by this one `SaveChanges`. If validation
        // throws earlier, neither is written.
        Db.SaveChanges();
    }

    public void AltNotKaydet(string metin)
    {
        O.GenelYaz("ayar.yonet");
        // The footer note passes through `Temiz` with a limit of 400 before storage. `Kimlik`
        // later returns it as `AltNot`.
        Db.AyarYaz("belge.alt_not", Temiz(metin, 400));
        Db.Kaydet("belge.alt_not", "Ayar", "belge.alt_not", "değiştirildi");
        Db.SaveChanges();
    }

    // --- belge türü başına şablon -----------------------------------------

    public BelgeSablonu Sablon(string tur)
    {
        // Normalising through `TurBul` means the setting key always uses a catalog key, never the
        // raw argument.
        var t = TurBul(tur);
        var m = Db.AyarAl("belge.sablon." + t.Anahtar, "");
        BelgeSablonu? s = null;
        if (m.Length > 0)
            try { s = System.Text.Json.JsonSerializer.Deserialize<BelgeSablonu>(m); } catch { s = null; }
        s ??= new BelgeSablonu("", "", "", null);
        // A null signature list is replaced by the type's catalog defaults. An empty array is kept
        // as empty, and `Hazirla` then leaves the module's own signature block untouched.
        return s with { Imzalar = s.Imzalar ?? t.Imzalar };
    }

    public void SablonKaydet(string tur, BelgeSablonu s)
    {
        O.GenelYaz("ayar.yonet");
        var t = TurBul(tur);
        // Stores a normalised copy rather than the caller's object. Each text field is cut by
        // `Temiz` to its limit; signatures fall back to the catalog defaults when null, blank
        // captions are dropped, and at most four are kept. For example, five captions with one
        // blank give the first four of the remaining four, so all four are stored. The saved
        // template therefore never has a null signature list.
        var temiz = new BelgeSablonu(
            Temiz(s.Baslik, 80), Temiz(s.UstMetin, 1500), Temiz(s.AltMetin, 1500),
            (s.Imzalar ?? t.Imzalar).Select(x => Temiz(x, 40)).Where(x => x.Length > 0).Take(4).ToArray(),
            s.LogoGoster);
        // One JSON setting per type, under `belge.sablon.<key>`. `Sablon` reads the same key.
        Db.AyarYaz("belge.sablon." + t.Anahtar, System.Text.Json.JsonSerializer.Serialize(temiz));
        Db.Kaydet("belge.sablon", "Ayar", t.Anahtar, t.Ad);
        Db.SaveChanges();
    }

    /// <summary>Modülün hazırladığı ham belgeyi şablon ve firma bilgisiyle birleştirir
    /// (önizlemede de kullanılır — yapılan şablon değişikliği ekranda hemen görünür).</summary>
    public CiktiModeli Hazirla(CiktiModeli m)
    {
        // Changes the given model in place and also returns it. Calling it again on the same model
        // inserts the template texts again.
        var t = TurBul(m.Tur);
        var sa = Sablon(t.Anahtar);
        // Firma kimliği tanımlıysa o kullanılır; değilse modülün doldurduğu bilgi kalır, logo ve alt not ortak ayardan gelir.
        var kimlik = Kimlik();
        // A firm identity with a title replaces the module's whole `Firma`. Otherwise the module's
        // values stay and only the logo and footer note come from the shared settings.
        m.Firma = kimlik.Unvan is { Length: > 0 } ? kimlik : m.Firma with { Logo = Kimlik().Logo, AltNot = Kimlik().AltNot };
        // An empty `Hazirlayan` is filled with the session user's full name.
        if (m.Hazirlayan.Length == 0) m.Hazirlayan = O.Kullanici.AdSoyad;
        // The document date is always reset to the current time, whatever the module set.
        m.Tarih = Simdi;
        // Template merging applies to every type except "rapor". Reports only get the logo
        // decision in the else branch.
        if (t.Anahtar != "rapor")
        {
            m.LogoGoster = sa.LogoGoster;
            // Title precedence: template title first, then the module's title, then the type's
            // default title. For "teklif", `SatisBelgesi` leaves `Baslik` empty, so the default
            // "Fiyat Teklifi" applies unless the template sets one.
            if (sa.Baslik.Length > 0) m.Baslik = sa.Baslik;
            else if (m.Baslik.Length == 0) m.Baslik = t.VarsayilanBaslik;
            // The template's top text goes at index 0 so it comes before everything the module
            // added.
            if (sa.UstMetin.Length > 0) m.Parcalar.Insert(0, new CiktiParagraf(sa.UstMetin));
            // İmza alanları şablondan gelir; modüldeki varsayılan dizi yerine geçer.
            if (m.Parcalar.OfType<CiktiImzalar>().FirstOrDefault() is { } im)
            {
                // Only the first `CiktiImzalar` block is replaced. It is replaced only when the
                // template has at least one caption; otherwise the module's captions stay.
                var imza = sa.Imzalar ?? [];
                if (imza.Length > 0) m.Parcalar[m.Parcalar.IndexOf(im)] = new CiktiImzalar(imza);
            }
            // The template's bottom text is appended after all module content.
            if (sa.AltMetin.Length > 0) m.Parcalar.Add(new CiktiParagraf(sa.AltMetin, false, true));
            // Modül not vermemişse türün standart uyarısı eklenir.
            if (m.ResmiNot.Length == 0) m.ResmiNot = t.ResmiNot;
        }
        else m.LogoGoster = sa.LogoGoster && m.Firma.Logo is not null;
        return m;
    }

    /// <summary>PDF, Excel ya da Word: firma bilgisi, başlık, logo ve alt not otomatik eklenir, kayıt düşülür.</summary>
    public byte[] Uret(CiktiModeli m, CiktiBicimi b, string kapsam = "")
    {
        // Order: permission check, merge, render, log. If `CiktiYazici.Yaz` throws, `Denetle` is
        // not reached and no export is logged.
        O.Genel("disa.aktar");
        Hazirla(m);
        var d = CiktiYazici.Yaz(m, b);
        Denetle(m, b, kapsam);
        return d;
    }

    /// <summary>Önizleme için: "disa.aktar" yetkisi denetlenir ve belge hazırlanır; kayıt düşülmez.</summary>
    public CiktiModeli Hazirlik(CiktiModeli m)
    {
        // Preview path: same permission check and merge as `Uret`, but nothing is rendered or
        // logged.
        O.Genel("disa.aktar");
        return Hazirla(m);
    }

    /// <summary>
    /// Public so that callers which render a document themselves can still record the export. The
    /// type is cut to 40 and the detail text to 400 by `Temiz`.
    /// </summary>
    public void Denetle(CiktiModeli m, CiktiBicimi b, string kapsam = "")
    {
        // Detail example: title "Sipariş Formu", 12 rows and no scope give "Sipariş Formu ·
        // <extension> · 12 satır". A non-empty `kapsam` is appended after another " · ".
        Db.Kaydet("disa.aktar", "Belge", Temiz(m.Tur, 40), Temiz($"{m.Baslik} · {CiktiBicimleri.Uzanti(b)} · {m.SatirSayisi} satır{(kapsam.Length > 0 ? " · " + kapsam : "")}", 400));
        Db.SaveChanges();
    }

    // --- raporlardan belge -------------------------------------------------

    /// <summary>Rapor ekranındaki tarih aralığı belgenin dönemi olur: ilk tarih sütunu esas alınır,
    /// satırlar bu aralığa göre süzülür ve aralık alt başlığa eklenir.</summary>
    public static RaporTablo TarihSuz(RaporTablo r, DateOnly? bas, DateOnly? bit)
    {
        // Only the first `Tarih` or `TarihSaat` column defines the period. Later date columns are
        // ignored.
        var i = r.Sutunlar.FindIndex(s => s.Tur is SutunTuru.Tarih or SutunTuru.TarihSaat);
        // With no date column or no bounds, the same table instance is returned, not a copy.
        if (i < 0 || (bas is null && bit is null)) return r;
        // The copy gets new lists, so replacing `Satirlar` below leaves the caller's table
        // unchanged. The row arrays themselves are shared.
        var k = Kopya(r);
        k.Satirlar = r.Satirlar.Where(x =>
        {
            // A row shorter than the column, or holding anything other than `DateOnly` or
            // `DateTime`, yields null. Such rows are dropped whenever at least one bound is given.
            // A `DateTime` keeps only its date part.
            DateOnly? t = i >= x.Length ? null : x[i] is DateOnly d ? d : x[i] is DateTime dt ? DateOnly.FromDateTime(dt) : null;
            // Both bounds are inclusive. With an end bound on the 31st, a `DateTime` at 23:59 on
            // the 31st becomes the 31st and is kept.
            return t is { } tt && (bas is null || tt >= bas) && (bit is null || tt <= bit);
        }).ToList();
        k.Renkler = null; // renkler satır indeksine bağlı, satırlar süzülünce geçersiz olur
        // The period is appended to the existing subtitle. An empty original subtitle is skipped,
        // so no leading separator appears.
        k.AltBaslik = string.Join(" · ", new[] { r.AltBaslik, Ortak.Tarih.Yaz(bas) + " – " + Ortak.Tarih.Yaz(bit) }.Where(x => x.Length > 0));
        return k;
    }

    /// <summary>
    /// Uses the same test as `TarihSuz`, so a true result means date filtering has a column to work
    /// on.
    /// </summary>
    public static bool TarihliMi(RaporTablo r) => r.Sutunlar.Any(s => s.Tur is SutunTuru.Tarih or SutunTuru.TarihSaat);

    /// <summary>Hızlı belge: rapor satırlarını bir grup sütununda toplar — kapsam, kayıt sayısı ve
    /// sayısal sütunların toplamları. Uygun grup sütunu yoksa tüm kayıtlar tek satırda toplanır.</summary>
    public static RaporTablo Ozet(RaporTablo r)
    {
        // Only `Miktar`, `Para` and `Sure` columns are summed. `Sayi` columns do not appear in the
        // summary.
        var sayi = Enumerable.Range(0, r.Sutunlar.Count)
            .Where(i => r.Sutunlar[i].Tur is SutunTuru.Miktar or SutunTuru.Para or SutunTuru.Sure).ToList();
        var metin = Enumerable.Range(0, r.Sutunlar.Count).Where(i => r.Sutunlar[i].Tur == SutunTuru.Metin).ToList();
        // First choice for the grouping column: the first `Metin` column whose name, lower-cased
        // with tr-TR rules (so "İ" becomes "i"), contains a `GrupAdlari` fragment, and which has
        // at most max(30, rows/2) distinct values. For 100 rows the limit is 50, so a "Durum"
        // column with 4 values qualifies. Null cells and missing cells both count as "".
        var grup = metin
            .FirstOrDefault(i => GrupAdlari.Any(g => r.Sutunlar[i].Ad.ToLower(new CultureInfo("tr-TR")).Contains(g))
                && r.Satirlar.Select(x => i < x.Length ? x[i]?.ToString() ?? "" : "").Distinct().Count() <= Math.Max(30, r.Satirlar.Count / 2), -1);
        // Fallback: any `Metin` column with fewer distinct values than rows and no more than 30.
        // With 10 rows, a column holding 10 different values is rejected. For an empty table this
        // test never passes, so `grup` stays -1.
        if (grup < 0) grup = metin
            .FirstOrDefault(i => { var n = r.Satirlar.Select(x => i < x.Length ? x[i]?.ToString() ?? "" : "").Distinct().Count(); return n < r.Satirlar.Count && n <= 30; }, -1);

        // The summary is always portrait with a total row. Its columns are the group (or
        // "Kapsam"), the record count "Kayıt", then each numeric source column in original order.
        var o = new RaporTablo
        {
            Baslik = r.Baslik + " — özet",
            AltBaslik = r.AltBaslik,
            Firma = r.Firma,
            Olusturan = r.Olusturan,
            Olusturma = r.Olusturma,
            Yatay = false,
            ToplamSatiri = true,
            Sutunlar = [new(grup >= 0 ? r.Sutunlar[grup].Ad : "Kapsam", SutunTuru.Metin, 2, false),
                        new("Kayıt", SutunTuru.Sayi, .7, true),
                        ..sayi.Select(i => new Sutun(r.Sutunlar[i].Ad, r.Sutunlar[i].Tur, 1, true))],
        };
        // Without a grouping column, every row falls into one "Tüm kayıtlar" group. An empty
        // source table produces no groups and so no rows. Grouped output is ordered by key.
        foreach (var g in (grup < 0
                ? r.Satirlar.GroupBy(_ => "Tüm kayıtlar")
                : r.Satirlar.GroupBy(x => grup < x.Length ? x[grup]?.ToString() ?? "" : "").OrderBy(g => g.Key)))
        {
            var satir = new object[o.Sutunlar.Count];
            // Null, missing and empty group values share one group, labelled "(boş)".
            satir[0] = g.Key.Length > 0 ? g.Key : "(boş)";
            // The record count is the number of source rows in the group.
            satir[1] = g.Count();
            for (var k = 0; k < sayi.Count; k++)
            {
                var i = sayi[k];
                // Column k of the summed list lands at index 2 + k, after the group and count
                // cells. `Para` sums only `long` cells: for example 1500L, 2500L and a text cell
                // give 4000. `Sure` accepts `int` or `long`, sums as `long` and casts to `int`.
                // Other numeric columns sum `decimal`, `int` and `long` as `decimal`. Any other
                // cell counts as 0.
                satir[2 + k] = r.Sutunlar[i].Tur switch
                {
                    SutunTuru.Para => (object)g.Sum(x => i < x.Length && x[i] is long l ? l : 0L),
                    SutunTuru.Sure => (int)g.Sum(x => i < x.Length ? x[i] is int n ? n : x[i] is long l ? l : 0L : 0L),
                    _ => g.Sum(x => i >= x.Length ? 0m : x[i] is decimal d ? d : x[i] is int n ? n : x[i] is long l ? l : 0m),
                };
            }
            o.Satirlar.Add(satir);
        }
        // The note records the detail row count and, when grouping was used, the grouping column's
        // name.
        o.Not = $"Ayrıntılı kayıt sayısı: {r.Satirlar.Count}." + (grup >= 0 ? " Gruplama: " + r.Sutunlar[grup].Ad + "." : "");
        return o;
    }

    /// <summary>
    /// Copies header fields and creates new column and row lists. Row arrays and the `Renkler`
    /// reference are shared with the source.
    /// </summary>
    private static RaporTablo Kopya(RaporTablo r) => new()
    {
        Baslik = r.Baslik, AltBaslik = r.AltBaslik, Firma = r.Firma,
        Sutunlar = [.. r.Sutunlar], Satirlar = [.. r.Satirlar],
        Renkler = r.Renkler, Yatay = r.Yatay, ToplamSatiri = r.ToplamSatiri,
        Not = r.Not, Olusturma = r.Olusturma, Olusturan = r.Olusturan,
    };

    /// <summary>
    /// Formats the `*Kurus` amounts through `Ortak.Para.Yaz`.
    /// </summary>
    private static string P(long k) => Ortak.Para.Yaz(k);
    /// <summary>
    /// Each name helper runs its own single-column query. A null id or a missing record gives an
    /// empty string rather than an exception.
    /// </summary>
    private string CariAd(int? id) => (id is int i ? Db.Cariler.AsNoTracking().Where(c => c.Id == i).Select(c => c.Ad).FirstOrDefault() : null) ?? "";
    private string PersonelAd(int? id) => (id is int i ? Db.Personeller.AsNoTracking().Where(c => c.Id == i).Select(c => c.AdSoyad).FirstOrDefault() : null) ?? "";
    private string UrunAd(int? id) => (id is int i ? Db.Urunler.AsNoTracking().Where(c => c.Id == i).Select(c => c.Ad).FirstOrDefault() : null) ?? "";
    private string DepoAd(int? id) => (id is int i ? Db.Depolar.AsNoTracking().Where(c => c.Id == i).Select(c => c.Ad).FirstOrDefault() : null) ?? "";

    /// <summary>
    /// Starts a table stamped with the session user and the current time.
    /// </summary>
    private RaporTablo Yeni(string baslik, params Sutun[] s) => new()
    {
        Baslik = baslik, Sutunlar = [.. s], Olusturan = O.Kullanici.AdSoyad, Olusturma = Simdi,
    };

    // --- belge türleri ------------------------------------------------------

    /// <summary>Satış belgesi dökümü: başlık, cari, tarihler, kalemler, iskontolar, matrah, KDV, toplam.</summary>
    public CiktiModeli SatisBelgesi(int belgeId, bool teklif = false)
    {
        // Loads the document with its line items. A missing id throws a user-facing error.
        O.Gor("muhasebe", "muhasebe.gor");
        var d = Db.Belgeler.AsNoTracking().Include(x => x.Kalemler).FirstOrDefault(x => x.Id == belgeId)
            ?? throw ServisTemeli.Hata("Belge bulunamadı.");
        // A quote can only be built from a sales document. Any other document type is rejected
        // before the model is built.
        if (teklif && d.Tur != BelgeTuru.Satis) throw ServisTemeli.Hata("Teklif yalnız satış belgesinden hazırlanır.");
        // The counterparty is optional. When absent, the fields below show empty text instead of
        // failing.
        var c = d.CariId is int ci ? Db.Cariler.AsNoTracking().FirstOrDefault(x => x.Id == ci) : null;
        var m = new CiktiModeli
        {
            Tur = teklif ? "teklif" : "satis-belgesi", No = d.No,
            Baslik = teklif ? "" : MuhasebeServisi.TurAd(d.Tur) + " dökümü",
        };
        // Tax office and number, and phone and e-mail, are each joined with " · " after empty
        // parts are dropped. For a quote, the external document number field is left empty.
        m.Alanlar((teklif ? "Müşteri" : "Cari", c?.Ad ?? ""), ("Vergi dairesi / no", c is null ? "" : string.Join(" · ", new[] { c.VergiDairesi, c.VergiNo }.Where(x => x != ""))),
            ("Adres", c?.Adres ?? ""), ("Telefon / e-posta", c is null ? "" : string.Join(" · ", new[] { c.Telefon, c.Eposta }.Where(x => x != ""))),
            ("Belge tarihi", Ortak.Tarih.Yaz(d.Tarih)), (teklif ? "Geçerlilik tarihi" : "Vade", Ortak.Tarih.Yaz(d.Vade)),
            ("Karşı taraf belge no", teklif ? "" : d.BelgeNo), ("Durum", d.Durum == BelgeDurumu.Iptal ? "İPTAL — " + d.IptalNedeni : d.Durum == BelgeDurumu.Taslak ? "Taslak" : "Kesin"));
        var r = Yeni("Kalemler", new Sutun("#", SutunTuru.Sayi, .35, false), new Sutun("Açıklama", SutunTuru.Metin, 3, false), new Sutun("Miktar", SutunTuru.Miktar, .8, false),
            new Sutun("Birim", SutunTuru.Metin, .6, false), new Sutun("Birim fiyat", SutunTuru.Para, 1, false), new Sutun("KDV %", SutunTuru.Sayi, .55, false),
            new Sutun("İndirim", SutunTuru.Para, .8, false), new Sutun("Matrah", SutunTuru.Para, 1, true), new Sutun("KDV", SutunTuru.Para, .9, true));
        // Row numbers restart at 1 in `Sira` order, whatever values `Sira` itself holds.
        var sira = 1;
        foreach (var k in d.Kalemler.OrderBy(x => x.Sira))
            r.Satirlar.Add([sira++, k.Aciklama, k.Miktar, k.Birim, k.BirimFiyatKurus, k.KdvOran, k.IndirimKurus, k.MatrahKurus, k.KdvKurus]);
        m.Tablo(r);
        // The document-level discount field is blank when it is zero or negative.
        m.Alanlar(("Ara toplam", P(d.AraKurus)), ("Belge indirimi", d.IndirimKurus > 0 ? P(d.IndirimKurus) : ""), ("Matrah", P(d.MatrahKurus)),
            ("KDV", P(d.KdvKurus)), ("GENEL TOPLAM", P(d.GenelKurus)));
        m.Paragraf(d.Aciklama);
        // The paid amount is printed for ordinary documents only, taken from
        // `MuhasebeServisi.Odenen`.
        if (!teklif) m.Paragraf("Tahsil / ödenen: " + P(new MuhasebeServisi(Db, O).Odenen(d.Id)));
        // Catalog default captions. `Hazirla` swaps them for the template's captions when those
        // are set.
        m.Imzalar(TurBul(m.Tur).Imzalar);
        m.Yatay = false;
        return m;
    }

    /// <summary>Cari ekstre: açılış, hareketler (vade, belge no, borç, alacak), yürüyen bakiye.</summary>
    public CiktiModeli CariEkstre(int cariId, DateOnly? bas = null, DateOnly? bit = null)
    {
        // The movement table comes from the "cari-ekstre" report for the period and account. It is
        // built before the account lookup below.
        var b = new RaporServisi(Db, O).Olustur("cari-ekstre", new(bas, bit, CariId: cariId));
        var c = Db.Cariler.AsNoTracking().FirstOrDefault(x => x.Id == cariId) ?? throw ServisTemeli.Hata("Cari bulunamadı.");
        var m = new CiktiModeli { Tur = "cari-ekstre", AltBaslik = b.AltBaslik };
        // The trim removes the separator when code or name is empty. For example, an empty code
        // with the name "ABC" gives "ABC".
        m.Alanlar(("Cari", (c.Kod + " · " + c.Ad).Trim(' ', '·')), ("Vergi dairesi / no", string.Join(" · ", new[] { c.VergiDairesi, c.VergiNo }.Where(x => x != ""))),
            ("Adres", c.Adres), ("Dönem", Ortak.Tarih.Yaz(bas) + " – " + Ortak.Tarih.Yaz(bit)),
            ("Güncel bakiye", P(new MuhasebeServisi(Db, O).CariBakiye(cariId)) + " (+ cari bize borçlu)"));
        m.Tablo(b);
        m.Paragraf("Mutabakat: Yukarıdaki hareketler ve bakiye kayıtlarınızla uyumlu ise imzalayıp tarafımıza iletmenizi rica ederiz.", kalin: true);
        m.Imzalar(TurBul(m.Tur).Imzalar);
        return m;
    }

    public CiktiModeli SiparisFormu(int siparisId)
    {
        // Guarded by the `atolye` module check before the order is read.
        O.Gor("atolye", "atolye.gor");
        var s = Db.Siparisler.AsNoTracking().Include(x => x.Kalemler).FirstOrDefault(x => x.Id == siparisId) ?? throw ServisTemeli.Hata("Sipariş bulunamadı.");
        var m = new CiktiModeli { Tur = "siparis", No = s.No };
        m.Alanlar(("Müşteri", CariAd(s.CariId)), ("Sipariş tarihi", Ortak.Tarih.Yaz(s.Tarih)), ("Teslim tarihi", Ortak.Tarih.Yaz(s.TeslimTarihi)), ("Durum", s.Durum.ToString()));
        // Price columns appear only for users with `muhasebe.gor`, so the same form can be printed
        // without prices.
        var fiyatli = O.Var("muhasebe.gor");
        var r = fiyatli
            ? Yeni("Kalemler", new Sutun("Ürün / açıklama", SutunTuru.Metin, 3, false), new Sutun("Ölçü", SutunTuru.Metin, 1.2, false), new Sutun("Adet", SutunTuru.Miktar, .6, false), new Sutun("Miktar", SutunTuru.Miktar, .8, false), new Sutun("Birim", SutunTuru.Metin, .6, false), new Sutun("Birim fiyat", SutunTuru.Para, 1, false), new Sutun("Tutar (KDV hariç)", SutunTuru.Para, 1, true))
            : Yeni("Kalemler", new Sutun("Ürün / açıklama", SutunTuru.Metin, 3, false), new Sutun("Ölçü", SutunTuru.Metin, 1.2, false), new Sutun("Adet", SutunTuru.Miktar, .6, false), new Sutun("Miktar", SutunTuru.Miktar, .8, false), new Sutun("Birim", SutunTuru.Metin, .6, false));
        foreach (var k in s.Kalemler)
        {
            var urun = string.Join(" — ", new[] { UrunAd(k.UrunId), k.Aciklama }.Where(x => x != ""));
            // Dimensions are shown only when `Uzunluk` is set. Null width or height is skipped,
            // and the remaining values are joined with " × " and followed by " m".
            var olcu = k.Uzunluk is null ? "" : string.Join(" × ", new[] { k.Uzunluk, k.Genislik, k.Yukseklik }.Where(x => x is not null).Select(x => Ortak.Miktar.Yaz(x!.Value))) + " m";
            // The line amount is quantity × unit price in kuruş, rounded half away from zero to a
            // whole number. For example, 2.5 × 1999 = 4997.5, which rounds to 4998.
            r.Satirlar.Add(fiyatli ? [urun, olcu, k.Adet, k.Miktar, k.Birim, k.BirimFiyatKurus, (long)Math.Round(k.Miktar * k.BirimFiyatKurus, MidpointRounding.AwayFromZero)]
                : [urun, olcu, k.Adet, k.Miktar, k.Birim]);
        }
        // Each builder call returns the model, so table, description and signatures can be
        // chained.
        m.Tablo(r).Paragraf(s.Aciklama).Imzalar(TurBul(m.Tur).Imzalar);
        return m;
    }

    public CiktiModeli IsEmriFormu(int isEmriId)
    {
        O.Gor("atolye", "atolye.gor");
        // Loads the work order with its materials. A missing id throws a user-facing error.
        var e = Db.IsEmirleri.AsNoTracking().Include(x => x.Malzemeler).FirstOrDefault(x => x.Id == isEmriId) ?? throw ServisTemeli.Hata("İş emri bulunamadı.");
        var m = new CiktiModeli { Tur = "is-emri", No = e.No };
        var olcu = e.Uzunluk is null ? "" : string.Join(" × ", new[] { e.Uzunluk, e.Genislik, e.Yukseklik }.Where(x => x is not null).Select(x => Ortak.Miktar.Yaz(x!.Value))) + " m";
        m.Alanlar(("Müşteri", CariAd(e.CariId)), ("Üretilecek", string.Join(" — ", new[] { UrunAd(e.UrunId), e.Aciklama }.Where(x => x != ""))),
            ("Ölçü", olcu), ("Adet / miktar", Ortak.Miktar.Yaz(e.Adet) + " adet · " + Ortak.Miktar.Yaz(e.Miktar) + " " + e.Birim),
            ("Atölye", (e.AtolyeId is int a ? Db.Atolyeler.AsNoTracking().Where(x => x.Id == a).Select(x => x.Ad).FirstOrDefault() : null) ?? ""), ("Sorumlu", PersonelAd(e.SorumluPersonelId)),
            ("Başlangıç / hedef teslim", Ortak.Tarih.Yaz(e.Baslangic) + " / " + Ortak.Tarih.Yaz(e.HedefTeslim)), ("Durum", e.Durum.ToString()));
        var r = Yeni("Malzeme ihtiyacı", new Sutun("Malzeme", SutunTuru.Metin, 2.4, false), new Sutun("Depo", SutunTuru.Metin, 1.2, false),
            new Sutun("Gereken", SutunTuru.Miktar, .9, true), new Sutun("Ayrılan", SutunTuru.Miktar, .9, true), new Sutun("Tüketilen", SutunTuru.Miktar, .9, true),
            new Sutun("Fire", SutunTuru.Miktar, .7, true), new Sutun("Kalan ihtiyaç", SutunTuru.Miktar, 1, true));
        foreach (var k in e.Malzemeler)
            r.Satirlar.Add([UrunAd(k.UrunId), DepoAd(k.DepoId), k.Gereken, k.Ayrilan, k.Tuketilen, k.Fire, Math.Max(0m, k.Gereken - k.Tuketilen)]);
        // With no materials linked, a bold notice replaces an empty table.
        if (r.Satirlar.Count > 0) m.Tablo(r); else m.Paragraf("Bu iş emrine malzeme bağlanmamış.", kalin: true);
        m.Bolum("Kalite kontrol");
        var kontrol = Yeni("Kontrol listesi", new Sutun("Kontrol", SutunTuru.Metin, 3, false), new Sutun("Uygun", SutunTuru.Metin, .7, false), new Sutun("Not", SutunTuru.Metin, 2, false));
        // Fixed five-item checklist. Each item gets an empty tick box and a blank note for
        // handwriting.
        foreach (var x in new[] { "Ölçüler iş emrine uygun", "Yüzey / görünüm", "Malzeme ve renk doğru", "Adet tam", "Paketleme / etiket" })
            kontrol.Satirlar.Add([x, "☐", ""]);
        // The checklist has no numeric columns, so its total row is turned off.
        kontrol.ToplamSatiri = false;
        m.Tablo(kontrol).Imzalar(TurBul(m.Tur).Imzalar);
        return m;
    }

    public CiktiModeli PersonelEkstre(int personelId, DateOnly? bas, DateOnly? bit)
    {
        var serv = new PersonelFinansServisi(Db, O);
        // Movement rows come from `PersonelFinansServisi.EkstreRapor`. The employee record is read
        // afterwards only for the header fields.
        var b = serv.EkstreRapor(personelId, bas, bit);
        var p = Db.Personeller.AsNoTracking().FirstOrDefault(x => x.Id == personelId) ?? throw ServisTemeli.Hata("Personel bulunamadı.");
        // Landscape layout is chosen when the statement has more than seven columns.
        var m = new CiktiModeli { Tur = "personel-ekstre", AltBaslik = b.AltBaslik, Yatay = b.Sutunlar.Count > 7 };
        m.Alanlar(("Personel", (p.No + " · " + p.AdSoyad).Trim(' ', '·')), ("Departman / görev", string.Join(" · ", new[] { p.Departman, p.Gorev }.Where(x => x != ""))),
            ("Dönem", Ortak.Tarih.Yaz(bas) + " – " + Ortak.Tarih.Yaz(bit)));
        m.Tablo(b).Imzalar(TurBul(m.Tur).Imzalar);
        return m;
    }

    public CiktiModeli IzinFormu(int izinId)
    {
        O.Gor("personel", "personel.gor");
        var i = Db.Izinler.AsNoTracking().FirstOrDefault(x => x.Id == izinId) ?? throw ServisTemeli.Hata("İzin kaydı bulunamadı.");
        // `First` throws if the linked employee row does not exist.
        var p = Db.Personeller.AsNoTracking().First(x => x.Id == i.PersonelId);
        // Only "Cumartesi" and "Pazartesi" are recognised; any other setting value means Sunday.
        var tatil = Db.AyarAl("hafta_tatili", "Pazar") is var ht
            ? ht switch { "Cumartesi" => DayOfWeek.Saturday, "Pazartesi" => DayOfWeek.Monday, _ => DayOfWeek.Sunday } : DayOfWeek.Sunday;
        // Inclusive calendar days: a leave from the 1st to the 5th gives 5.
        var gun = i.Bitis.DayNumber - i.Baslangic.DayNumber + 1;
        // Working days exclude only the weekly rest day; public holidays are not subtracted. A
        // Monday-to-Sunday week with a Sunday rest day gives 6. An end date before the start gives
        // 0.
        var iskGun = Enumerable.Range(0, Math.Max(0, gun)).Count(n => i.Baslangic.AddDays(n).DayOfWeek != tatil);
        // The id is zero-padded to five digits, so id 42 becomes "IZN-00042".
        var m = new CiktiModeli { Tur = "izin-formu", No = "IZN-" + i.Id.ToString("00000") };
        m.Alanlar(("Personel", p.AdSoyad), ("Sicil no", p.No), ("Departman / görev", string.Join(" · ", new[] { p.Departman, p.Gorev }.Where(x => x != ""))),
            ("İzin türü", i.Tur), ("Başlangıç", Ortak.Tarih.Yaz(i.Baslangic)), ("Bitiş", Ortak.Tarih.Yaz(i.Bitis)),
            ("Göreve dönüş", Ortak.Tarih.Yaz(i.Bitis.AddDays(1))),
            ("Süre", $"{gun} takvim günü · {iskGun} iş günü (hafta tatili: {Db.AyarAl("hafta_tatili", "Pazar")}; resmî tatiller ayrıca düşülmedi)"),
            ("Açıklama", i.Aciklama));
        m.Imzalar(TurBul(m.Tur).Imzalar);
        return m;
    }

    public CiktiModeli GunlukSantiyeRaporu(int raporId)
    {
        O.Gor("santiye", "santiye.gor");
        var g = Db.GunlukRaporlar.AsNoTracking().FirstOrDefault(x => x.Id == raporId) ?? throw ServisTemeli.Hata("Günlük rapor bulunamadı.");
        // `First` throws if the report's site record is missing.
        var s = Db.Santiyeler.AsNoTracking().First(x => x.Id == g.SantiyeId);
        // The number is the site code, a hyphen, and the report date formatted as eight-digit
        // year, month and day.
        var m = new CiktiModeli { Tur = "gunluk-rapor", No = s.Kod + "-" + g.Tarih.ToString("yyyyMMdd") };
        m.Alanlar(("Şantiye", s.Kod + " · " + s.Ad), ("Tarih", Ortak.Tarih.Yaz(g.Tarih)), ("Hava durumu", g.Hava),
            ("Çalışan sayısı", g.CalisanSayisi.ToString()), ("Hazırlayan", g.Hazirlayan));
        // The work section always prints, with "—" when empty. The problems and visitors sections
        // appear only when they have text.
        m.Bolum("Yapılan işler").Paragraf(g.YapilanIsler.Length > 0 ? g.YapilanIsler : "—");
        if (g.Sorunlar.Length > 0) m.Bolum("Sorunlar / gecikmeler").Paragraf(g.Sorunlar);
        if (g.Ziyaretciler.Length > 0) m.Bolum("Ziyaretçiler").Paragraf(g.Ziyaretciler);
        // Photos are counted as non-blank lines in `Fotograflar`. Only the count is printed, not
        // the images.
        var fotoSay = g.Fotograflar.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
        if (fotoSay > 0) m.Paragraf($"Ekli fotoğraf: {fotoSay} adet (programdaki rapor kaydında).", kalin: true);
        m.Imzalar(TurBul(m.Tur).Imzalar);
        return m;
    }

    public CiktiModeli SatinAlmaFormu(int talepId)
    {
        O.Gor("stok", "stok.gor");
        var t = Db.SatinAlmaTalepleri.AsNoTracking().FirstOrDefault(x => x.Id == talepId) ?? throw ServisTemeli.Hata("Talep bulunamadı.");
        // The product is optional. Without it the material name is empty, and the trim removes the
        // space left by the missing unit.
        var u = Db.Urunler.AsNoTracking().FirstOrDefault(x => x.Id == t.UrunId);
        var m = new CiktiModeli { Tur = "satin-alma", No = t.No };
        m.Alanlar(("Malzeme", u?.Ad ?? ""), ("Miktar", (Ortak.Miktar.Yaz(t.Miktar) + " " + u?.Birim).Trim()),
            ("Teslim deposu", DepoAd(t.DepoId)), ("İhtiyaç tarihi", Ortak.Tarih.Yaz(t.IhtiyacTarihi)),
            ("Kaynak", t.Kaynak), ("Önerilen tedarikçi", CariAd(t.TedarikciCariId)),
            ("Talep eden", t.TalepEden), ("Talep zamanı", Ortak.Tarih.Yaz(t.Zaman)),
            ("Durum", t.Durum.ToString()), ("Onaylayan", t.Onaylayan), ("Not", t.Not));
        m.Imzalar(TurBul(m.Tur).Imzalar);
        return m;
    }

    public CiktiModeli RezervasyonFormu(int rezervasyonId)
    {
        O.Gor("konaklama", "konaklama.gor");
        var r = Db.Rezervasyonlar.AsNoTracking().FirstOrDefault(x => x.Id == rezervasyonId) ?? throw ServisTemeli.Hata("Rezervasyon bulunamadı.");
        var b = Db.Birimler.AsNoTracking().First(x => x.Id == r.BirimId);
        var k = Db.Misafirler.AsNoTracking().First(x => x.Id == r.MisafirId);
        var m = new CiktiModeli { Tur = "rezervasyon", No = r.No };
        m.Alanlar(("Misafir", k.AdSoyad), ("Telefon / e-posta", string.Join(" · ", new[] { k.Telefon, k.Eposta }.Where(x => x != ""))),
            ("Birim", b.No + " · " + b.Tip), ("Giriş – çıkış", $"{Ortak.Tarih.Yaz(r.Giris)} – {Ortak.Tarih.Yaz(r.Cikis)} ({r.Gece} gece)"),
            ("Kişi", $"{r.Yetiskin} yetişkin{(r.Cocuk > 0 ? $", {r.Cocuk} çocuk" : "")}"), ("Kanal", r.Kanal), ("Durum", r.Durum.ToString()), ("Not", r.Not));
        // The folio and balance appear only for users with `konaklama.tahsilat` or
        // `konaklama.fiyat`.
        if (O.Var("konaklama.tahsilat") || O.Var("konaklama.fiyat"))
        {
            // Cancelled extras are excluded from both the folio rows and the total.
            var ekstra = Db.RezervasyonEkstralari.AsNoTracking().Where(x => x.RezervasyonId == r.Id && !x.Iptal).ToList();
            var tahs = Db.KonaklamaTahsilatlari.AsNoTracking().Where(x => x.RezervasyonId == r.Id).ToList();
            var folyo = Yeni("Folyo", new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Açıklama", SutunTuru.Metin, 2.5, false), new Sutun("Tutar", SutunTuru.Para, 1, true));
            folyo.Satirlar.Add([r.Giris, $"Konaklama ({r.Gece} gece)", r.KonaklamaKurus]);
            // The discount is added as a negative amount dated at check-in, so the folio rows
            // follow the same formula as `toplam`.
            if (r.IndirimKurus > 0) folyo.Satirlar.Add([r.Giris, "İndirim", -r.IndirimKurus]);
            foreach (var x in ekstra.OrderBy(x => x.Tarih)) folyo.Satirlar.Add([x.Tarih, x.Aciklama, x.TutarKurus]);
            m.Tablo(folyo);
            // Total = stay − discount + extras. For example, 300000 − 20000 + 15000 = 295000
            // kuruş. With 100000 collected, the remaining balance is 195000.
            var toplam = r.KonaklamaKurus - r.IndirimKurus + ekstra.Sum(x => x.TutarKurus);
            var odenen = tahs.Sum(x => x.TutarKurus);
            m.Alanlar(("Folyo toplamı", P(toplam)), ("Tahsil edilen", P(odenen)), ("Kalan", P(toplam - odenen)));
        }
        m.Imzalar(TurBul(m.Tur).Imzalar);
        return m;
    }

    public CiktiModeli GunSonuTutanagi(int gunSonuId)
    {
        O.Gor("konaklama", "konaklama.gor");
        var g = Db.GunSonlari.AsNoTracking().FirstOrDefault(x => x.Id == gunSonuId) ?? throw ServisTemeli.Hata("Gün sonu kaydı bulunamadı.");
        // The number is "GS-" followed by the day's date as eight-digit year, month and day.
        var m = new CiktiModeli { Tur = "gun-sonu", No = "GS-" + g.Tarih.ToString("yyyyMMdd") };
        m.Alanlar(("Tarih", Ortak.Tarih.Yaz(g.Tarih)), ("Kapanış", Ortak.Tarih.Yaz(g.Zaman)), ("Kapatan", g.Kapatan), ("Giriş / çıkış", g.Giris + " / " + g.Cikis),
            ("Konaklayan / boş birim", g.Konaklayan + " / " + g.BosBirim), ("Gelmeyen (no-show)", g.Gelmedi.ToString()));
        // Collection, deposit and open balance are added only for users with `konaklama.tahsilat`.
        if (O.Var("konaklama.tahsilat"))
            m.Alanlar(("Günün tahsilatı", P(g.TahsilatKurus)), ("Alınan depozito", P(g.DepozitoKurus)), ("Açık bakiye", P(g.AcikBakiyeKurus)));
        // An empty handover note prints as "—" so the section is never blank.
        m.Bolum("Devir notları").Paragraf(g.Not.Length > 0 ? g.Not : "—");
        m.Imzalar(TurBul(m.Tur).Imzalar);
        return m;
    }
}
