/*
 * Turns a permission predicate into one of four profiles, gives each profile a display name, and
 * builds an ordered, duplicate-free list of quick-action codes from a profile and a business-type
 * string. The profile that Belirle returns is the input the other two methods take.
 */
namespace WelvoLia.Core.Platform;

/// <summary>Kullanıcının profili yetkilerinden çıkarılır; profil adları ve profile göre varsayılan hızlı işlemler buradadır.</summary>
public static class ProfilSecimi
{
    /// <summary>Yönetim yetkisi sahip, muhasebe yazma yetkisi muhasebe, bir operasyon yazma yetkisiyle birlikte rapor görme yetkisi operasyon profili verir; kalanlar çalışandır.</summary>
    public static KullaniciProfili Belirle(Func<string, bool> yetki)
    {
        // This is checked first, so a user with either management permission is Sahip even when
        // they also hold muhasebe.yaz or operational permissions.
        if (yetki("ayar.yonet") || yetki("kullanici.yonet")) return KullaniciProfili.Sahip;
        bool muhasebe = yetki("muhasebe.yaz");
        // Needs at least one of these 15 permissions plus rapor.gor: stok.yaz alone gives Calisan,
        // while stok.yaz with rapor.gor gives Operasyon.
        bool operasyon = new[] { "santiye.yaz", "stok.yaz", "personel.yaz", "puantaj.yaz", "atolye.yaz", "makine.yaz",
            "rezervasyon.yaz", "randevu.yaz", "toptan.yaz", "servis.yaz", "sefer.yaz", "model.yaz", "adisyon.yaz",
            "pos.satis", "proje.yonet" }.Any(yetki) && yetki("rapor.gor");
        // Muhasebe is returned before Operasyon, so a user who matches both is Muhasebe, and a
        // user with no matching permission at all is Calisan.
        if (muhasebe) return KullaniciProfili.Muhasebe;
        if (operasyon) return KullaniciProfili.Operasyon;
        return KullaniciProfili.Calisan;
    }

    public static string Ad(KullaniciProfili p) => p switch
    {
        KullaniciProfili.Sahip => "İşletme sahibi / yönetici",
        KullaniciProfili.Muhasebe => "Muhasebe",
        KullaniciProfili.Operasyon => "Operasyon yöneticisi",
        _ => "Çalışan",
    };

    /// <summary>Profile ve işletme türüne göre öne çıkan hızlı işlem kodları; tekrarlar atılır.</summary>
    public static List<string> VarsayilanIslemler(KullaniciProfili p, string sistem)
    {
        // The type is matched exactly and case-sensitively; an unknown or differently cased type
        // gives an empty array, which leaves only the profile's own codes.
        string[] sistemden = sistem switch
        {
            "insaat" or "insaat_firma" or "elektrik" or "mekanik" => ["gunluk-rapor", "puantaj", "satinalma-talebi", "hakedis"],
            "pansiyon" or "otel" or "apart" => ["yeni-rezervasyon"],
            "restoran" or "catering" or "pastane" or "kafe" => ["adisyon"],
            "nalbur" or "perakende" => ["kasa-satis", "yeni-urun"],
            "toptan" => ["bayi-siparisi", "yeni-urun"],
            "atolye" => ["atolye-siparisi", "is-emri"],
            "tekstil" or "canta" => ["imalat-emri"],
            "servis" or "oto_servis" => ["servis-kaydi"],
            "kuafor" or "temizlik" or "spor" or "oto_yikama" => ["yeni-randevu", "uyelik"],
            "egitim" => ["kurs-grubu"],
            "mimarlik" or "danismanlik" or "muhendislik" => ["zaman-kaydi", "yeni-proje"],
            "lojistik" or "transfer" => ["yeni-sefer"],
            "turizm" or "umre" or "tur" => ["yeni-tur"],
            "emlak" => ["portfoy", "emlak-talep"],
            "eticaret" => ["eticaret-siparis"],
            "etkinlik" => ["yeni-etkinlik"],
            "tarim" => ["ekim"],
            "hayvancilik" => ["hayvan"],
            "arac_kiralama" => ["kiralama"],
            _ => [],
        };
        string[] ortak = ["yeni-tahsilat", "yeni-odeme", "yeni-belge", "yeni-musteri"];
        // Sahip falls into the last arm. For example, Operasyon with insaat gives gunluk-rapor,
        // puantaj, satinalma-talebi, hakedis, stok-hareketi, yeni-gorev, yeni-personel.
        string[] ilk = p switch
        {
            KullaniciProfili.Muhasebe => [.. ortak, "virman", .. sistemden],
            KullaniciProfili.Operasyon => [.. sistemden, "stok-hareketi", "yeni-gorev", "yeni-personel"],
            KullaniciProfili.Calisan => [.. sistemden, "zaman-kaydi", "yeni-gorev"],
            _ => [.. ortak.Take(2), .. sistemden, "yeni-musteri", "yeni-belge", "yeni-gorev", "rapor-al"],
        };
        // Distinct keeps each code's first occurrence in order: Calisan with mimarlik builds
        // zaman-kaydi, yeni-proje, zaman-kaydi, yeni-gorev and returns three codes.
        return ilk.Distinct().ToList();
    }
}
