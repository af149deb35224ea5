/*
 * Defines the lowercase code strings of the licensable modules and turns a code into its Turkish
 * display name. Ad is a switch over these constants that compares exactly, so case matters. Any
 * unknown code, including an empty string, comes back unchanged as its own name. Yetki.Liste uses
 * these constants as the owning module of each permission, and Hepsi holds only the first six
 * declared codes.
 */
namespace WelvoLia.Core.Guvenlik;

/// <summary>
/// Modül = lisanslanabilir özellik paketi. Her birimin kod sabiti ve görünen adı burada tutulur.
///
/// Yeni bir modül açılırken iki yer birlikte büyür ve tek başına büyümez:
///   1. Buradaki sabit + Ad();
///   2. Yetki.VarsayilanRoller (rol varsayılan listelerinde geçiyorsa).
/// </summary>
public static class Modul
{
    /// <summary>
    /// The value, not the constant name, is what Ad matches and what Yetki.Liste records as a
    /// module, so changing a value changes both at once.
    /// </summary>
    public const string Muhasebe = "muhasebe";
    public const string Personel = "personel";
    public const string Stok = "stok";
    public const string Atolye = "atolye";
    public const string Makine = "makine";
    public const string Santiye = "santiye";
    public const string Ihale = "ihale";
    public const string Konaklama = "konaklama";
    public const string Randevu = "randevu";
    public const string Uyelik = "uyelik";
    public const string Egitim = "egitim";
    public const string Proje = "proje";
    public const string Adisyon = "adisyon";
    public const string Kiralama = "kiralama";
    /// <summary>
    /// Several codes differ from their constant names: TeknikServis is "servis", TurKafile "tur",
    /// ModelUretim "model" and WebYonetim "web". Each of these matches the first segment of its
    /// permission codes in Yetki.
    /// </summary>
    public const string TeknikServis = "servis";
    public const string TurKafile = "tur";
    public const string Perakende = "perakende";
    public const string Lojistik = "lojistik";
    public const string Emlak = "emlak";
    public const string Hayvan = "hayvan";
    public const string Tarim = "tarim";
    public const string Toptan = "toptan";
    public const string ModelUretim = "model";
    public const string Etkinlik = "etkinlik";
    public const string Eticaret = "eticaret";
    public const string WebYonetim = "web";
    public const string Kisisel = "kisisel";
    public const string Kurumsal = "kurumsal";

    /// <summary>
    /// Example: Ad("stok") gives "Stok ve Depo", while Ad("Stok") or Ad("xyz") returns the input
    /// itself, because no case matches and the discard arm echoes m.
    /// </summary>
    public static string Ad(string m) => m switch
    {
        Muhasebe => "Ön Muhasebe",
        Personel => "Personel ve Puantaj",
        Stok => "Stok ve Depo",
        Atolye => "Atölye, Üretim ve Sipariş",
        Makine => "Makine ve Demirbaş",
        Santiye => "Şantiye Yönetimi",
        Ihale => "İhale, Keşif ve Hakediş",
        Konaklama => "Konaklama (otel / pansiyon / apart)",
        Randevu => "Randevu ve hizmet",
        Uyelik => "Üyelik, paket ve abonelik",
        Egitim => "Eğitim ve kurs",
        Proje => "Proje ve zaman kaydı",
        Adisyon => "Adisyon, menü ve reçete",
        Kiralama => "Kiralama (araç / ekipman)",
        TeknikServis => "Teknik servis",
        TurKafile => "Tur ve kafile",
        Perakende => "Perakende satış (POS) ve varyant",
        Lojistik => "Lojistik, sefer ve transfer",
        Emlak => "Emlak: portföy, talep, gösterim, komisyon",
        Hayvan => "Hayvancılık: sürü, olaylar, süt",
        Tarim => "Tarım: tarla, ekim, işlem, hasat",
        Toptan => "Toptan: fiyat listesi, bayi, sipariş, sevk",
        ModelUretim => "Model üretimi: model, kesim, fason, bitmiş ürün",
        Etkinlik => "Etkinlik ve organizasyon",
        Eticaret => "E-ticaret siparişleri ve kanallar",
        WebYonetim => "Web sitesi içerik yönetimi",
        Kisisel => "Kişisel finans ve yaşam",
        Kurumsal => "Kurumsal yönetim (şube, maliyet merkezi, konsolidasyon)",
        _ => m
    };

    /// <summary>Temel modüllerin listesi.</summary>
    public static readonly string[] Hepsi = { Muhasebe, Personel, Stok, Atolye, Makine, Santiye };
}
