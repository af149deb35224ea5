/*
 * Builds a first-setup checklist and a daily tip for the current company database. Durum reads the
 * company row and the profile, then adds steps filtered by the session's open modules. Each step's
 * completion comes from existing records or settings. It then counts finished or skipped steps and
 * picks the next open one. Atla, GeriAl and Kapat write the "kurulum.*" settings that Durum reads
 * back. BugununIpucu and IpucuKapat share the "rehber.*" settings the same way.
 */
namespace WelvoLia.Core.Servisler;

using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// İlk kurulum rehberi — yeni firmanın en kısa sürede kullanmaya başlamasını sağlar (İş 11).
/// Sektör ve profile göre bir kontrol listesi çıkarır; her maddenin durumu gerçek kayıttan
/// hesaplanır (hesap eklendiyse tamamlanmış sayılır) — elle işaretlenmez, hep doğru kalır.
/// Adımlar kullanıcının kendi modüllerine göre süzülür: görmediği ekranı listelemeyiz.
/// </summary>
public sealed class IlkKurulumServisi : ServisTemeli
{
    public IlkKurulumServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// A step is skipped only when its setting is exactly "1"; a missing setting reads as "", and
    /// GeriAl writes "0", so both count as not skipped.
    /// </summary>
    private bool Atlandi(string k) => Db.AyarAl("kurulum.atla." + k, "") == "1";

    /// <summary>Rehberin tamamı. Görünür mü kısmı çağıranı (ayarlar ekranı) ilgilendirir.</summary>
    public KurulumDurumu Durum()
    {
        var firma = Db.Firma.AsNoTracking().FirstOrDefault();
        var p = new FirmaProfiliServisi(Db, O).Oku();
        var liste = new List<KurulumAdimi>();
        // Mevcut firma = kuruluşun üzerinden iki haftadan fazla geçmiş + veri girilmiş. Böyle
        // bir firmada profil adımı tamamlanmış sayılır (mevcut firmaya yeni kullanıcı) — o
        // kullanıcı firmanın ortasında profil sorularıyla ilgilenmez.
        bool mevcutFirma = firma is { OlusturmaZamani: var oz } && oz < Simdi.AddDays(-14)
            && (Db.Cariler.Any() || Db.Personeller.Any() || Db.Urunler.Any());

        // Numbers come from liste.Count + 1, so the call order sets No and omitted steps leave no
        // gaps. A completed step never reports Atlandi, even if a skip flag is still stored.
        void Ekle(string k, string b, string a, string ekran, string sekme, bool tamam)
            => liste.Add(new KurulumAdimi(liste.Count + 1, k, b, a, ekran, sekme, tamam, !tamam && Atlandi(k)));

        Ekle("profil", "İşletme profili", "Büyüklük, çalışan sayısı, ücret ve stok düzeninizi seçin; kurulum adımları buna göre sadeleşir. Sonradan değiştirilebilir.", "ayarlar", "profil", p.Cevaplandi || mevcutFirma);
        Ekle("firma", "Firma bilgileri", "Unvan, vergi numarası ve adres belgelerde ve raporlarda kullanılır.", "ayarlar", "firma", firma != null && firma.Unvan != "" && firma.VergiNo != "");

        if (O.ModulAcik("muhasebe"))
        {
            Ekle("hesap", "Kasa ve banka hesapları", "Banka hesabınızı ve kasanın açılış bakiyesini girin.", "muhasebe/hesaplar",
                "", Db.Hesaplar.Any(h => h.Tur == HesapTuru.Banka || h.AcilisKurus != 0));
            Ekle("cari", "İlk müşteri ya da tedarikçi", "Cari hesap açın; belgeler ve tahsilatlar carilere bağlanır.", "muhasebe/cariler",
                "", Db.Cariler.Any());
        }
        // Only the first open module in this chain adds the single "sektor" step. For example, a
        // session with both "santiye" and "stok" open gets "İlk şantiye" and no product step.
        if (O.ModulAcik("konaklama"))
            Ekle("sektor", "Oda ve birimler", "Odalarınızı / birimlerinizi tanımlayın; takvim ve fiyatlar bunlara bağlanır.", "konaklama/birimler",
                "", Db.Birimler.Any());
        else if (O.ModulAcik("santiye"))
            Ekle("sektor", "İlk şantiye", "Şantiyenizi açın; personel, malzeme ve masraflar şantiyeye bağlanır.", "santiye/liste",
                "", Db.Santiyeler.Any());
        else if (O.ModulAcik("atolye"))
            Ekle("sektor", "İlk sipariş ya da iş emri", "Atölyede siparişten iş emrine üretimi takip edin.", "atolye/siparisler",
                "", Db.Siparisler.Any() || Db.IsEmirleri.Any());
        else if (O.ModulAcik("stok") && p.Stok != "yok")
            Ekle("sektor", "Ürünler", "Stokta takip edeceğiniz ürünleri tanımlayın.", "stok/urunler",
                "", Db.Urunler.Any());

        // The personnel step is hidden only when the profile is answered with zero employees and
        // Ucret "yok"; an unanswered profile still shows it.
        if (O.ModulAcik("personel") && !(p.Cevaplandi && p.Calisan == 0 && p.Ucret == "yok"))
            Ekle("personel", "Personel", "Çalışanlarınızı ekleyin; puantaj, izin ve avans buradan yürür.", "personel/liste",
                "", Db.Personeller.Any());

        // Aktarım destekli büyük firmaların açılış işi — yapıyı anlatır, veriyi ezmez
        if (p.Cevaplandi && p.IceAktar)
            Ekle("iceaktar", "Mevcut verileri aktarın", "Müşteri, ürün ve personel listelerinizi Excel'den alın (ilgili listede İçe aktar). Var olan kayıtlar değiştirilmez.",
                O.ModulAcik("muhasebe") ? "muhasebe/cariler" : "personel/liste",
                "", Db.IceAktarimKayitlari.Any());

        // Büyük firmaların ana ihtiyacı: birden çok bilgisayardan aynı firmaya erişim (İş 11)
        if (p.Cevaplandi && p.Depolama == "esitle")
            Ekle("esitleme", "Bilgisayarlar arası eşitleme", "Diğer bilgisayarların da aynı firmaya girebilmesi için eşitlemeyi açın (veriler şifreli gider).",
                "ayarlar", "esitleme", Db.Esitleme?.Kurulu == true);

        // Any one of three conditions completes this step: "ikinci_onay" equals "1", at least one
        // approval chain exists, or any threshold setting named from an EsikTurleri entry's Item1
        // is non-empty.
        if (p.Boyut is "orta" or "buyuk")
            Ekle("onay", "Onay kuralları", "Büyük ödemeler ve kritik işlemler için onay eşiği ya da onay zinciri tanımlayın.",
                "ayarlar", "guvenlik", Db.AyarAl("ikinci_onay", "") == "1"
                    || Db.OnayZincirleri.Any()
                    || KritikOnayServisi.EsikTurleri.Any(e => Db.AyarAl("onay_esik_" + e.Item1, "") != ""));

        // More than one user row is required, so the first account alone does not complete the
        // step.
        Ekle("kullanici", "Çalışan erişimi", "Ekip arkadaşlarınızı davet edin ve rollerini belirleyin.",
            "ayarlar", "kullanici", Db.Kullanicilar.Count() > 1);
        Ekle("yedek", "Yedekleme", "Düzenli yedek alın; bilgisayar arızasında verileriniz korunur.",
            "ayarlar", "yedek", Db.AyarAl("son_yedek", "") != "");

        // Biten counts finished and skipped steps together. Sonraki is null once every step is
        // handled, which makes Gorunsun false.
        int biten = liste.Count(x => x.Tamam || x.Atlandi);
        return new KurulumDurumu(liste, Db.AyarAl("kurulum.kapali", "") == "1", biten,
            liste.FirstOrDefault(x => !x.Tamam && !x.Atlandi));
    }

    public void Atla(string anahtar)
    {
        // The permission check runs before anything is written or saved.
        O.Genel("ayar.yonet");
        // Durum looks up "kurulum.atla." plus the raw step key. The skip only shows if the Temiz
        // result equals that key.
        Db.AyarYaz("kurulum.atla." + Temiz(anahtar, 40), "1");
        Db.SaveChanges();
    }

    public void GeriAl(string anahtar)
    {
        O.Genel("ayar.yonet");
        Db.AyarYaz("kurulum.atla." + Temiz(anahtar, 40), "0");
        Db.SaveChanges();
    }

    /// <summary>
    /// Writes the flag that Durum returns as Kapali. A closed guide stays hidden even if steps
    /// remain open.
    /// </summary>
    public void Kapat(bool kapali)
    {
        O.Genel("ayar.yonet");
        Db.AyarYaz("kurulum.kapali", kapali ? "1" : "0");
        Db.SaveChanges();
    }

    // ---------------------------------------------------------- Günün önerisi (Miras 20)

    /// <summary>Sihirbazdaki öneri çubuğu 1-7. gün; kapatılmadıysa ve o gün görülmediyse gösterilir.</summary>
    public GunlukIpucu BugununIpucu()
    {
        var firma = Db.Firma.AsNoTracking().FirstOrDefault();
        if (firma == null) return null;
        // The creation day counts as day 1. For example, creation on DayNumber 1000 and today 1002
        // gives gun 3, which selects Ipuclari[2].
        int gun = Bugun.DayNumber - DateOnly.FromDateTime(firma.OlusturmaZamani).DayNumber + 1;
        // No tip is returned outside days 1 to 7, when all tips are closed, or when this day's tip
        // was already closed.
        if (gun is < 1 or > 7 || Db.AyarAl("rehber.kapali", "") == "1"
            || Db.AyarAl("rehber.gun." + gun, "") == "1") return null;
        return Ipuclari[gun - 1];
    }

    public void IpucuKapat(int gun, bool tumu = false)
    {
        // With tumu set, the global "rehber.kapali" flag hides every remaining day. Otherwise only
        // "rehber.gun.<gun>" is written, and other days still show.
        Db.AyarYaz(tumu ? "rehber.kapali" : "rehber." + "gun." + gun, "1");
        Db.SaveChanges();
    }

    private static readonly GunlukIpucu[] Ipuclari =
    {
        new(1, "Hızlı arama", "Ctrl+K ile herhangi bir ekranı, cariyi ya da ürünü adıyla açın."),
        new(2, "Dışa aktar", "Her listedeki Dışa aktar düğmesiyle Excel, Word, PDF ya da CSV alın; seçili satırları ya da tarih aralığını seçebilirsiniz.", "raporlar"),
        new(3, "Raporlar", "Raporlar ekranında gelir-gider, vade, stok ve personel raporlarını tek tıkla oluşturun.", "raporlar"),
        new(4, "Ekip ve yetkiler", "Çalışanlarınıza yalnız işlerini ilgilendiren ekranları açın (Ayarlar › Çalışanlar ve erişim).", "ayarlar"),
        new(5, "Belge şablonları", "Logonuzu ve alt notunuzu ekleyin; teklif ve ekstreler kurumsal görünsün.", "ayarlar"),
        new(6, "Birden çok bilgisayar", "Ofis ve ev bilgisayarı aynı firmaya girebilir; kayıtlar mivodor.com üzerinden şifreli eşitlenir.", "ayarlar"),
        new(7, "Yedek", "Ayarlar › Yedekleme'den parolalı yedek alın ve güvenli bir yerde saklayın.", "ayarlar"),
    };
}

public sealed record KurulumAdimi(int No, string Anahtar, string Baslik, string Aciklama,
    string Ekran, string Sekme, bool Tamam, bool Atlandi);

public sealed record KurulumDurumu(IReadOnlyList<KurulumAdimi> Adimlar, bool Kapali, int Biten, KurulumAdimi Sonraki)
{
    /// <summary>
    /// The guide is shown only when it is not closed and at least one step is neither done nor
    /// skipped.
    /// </summary>
    public bool Gorunsun => !Kapali && Sonraki != null;
}

/// <summary>
/// Ekran defaults to "" for tips without a target screen, as on day 1.
/// </summary>
public sealed record GunlukIpucu(int Gun, string Baslik, string Metin, string Ekran = "");
