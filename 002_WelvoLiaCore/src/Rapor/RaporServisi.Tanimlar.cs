/*
 * Holds the fixed catalog of computed reports for RaporServisi as one public static array, built
 * when the class is first initialized. Each entry is a positional RaporTanim made of a kebab-case
 * key, a group label, a display title, a lowercase module string, a dotted string such as
 * muhasebe.gor and a list of parameter names, with an optional Tahmini flag. The section comments
 * inside the array only group entries for reading and have no effect at run time. The entries keep
 * the order in which they are declared. TarihAraligi is one parameter list that several entries
 * share by reference.
 */
using System;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Rapor;

/// <summary>Rapor merkezi: motor gerektirmeyen (hesaplanmış) raporlar. Tüm modüller.</summary>
public sealed partial class RaporServisi : ServisTemeli
{
    /// <summary>Tarih aralığı olan raporlar.</summary>
    private static readonly string[] TarihAraligi = { "tarih" };

    /// <summary>
    /// No two entries use the same key, so a new entry needs a key not already in the list. Entries
    /// with the same group label are not always next to each other: personel-zimmet (group
    /// Personel) sits among the Personel hesapları entries, and santiye-malzeme is apart from the
    /// other Şantiye entries. Seven entries pass Tahmini: true, and the rest take RaporTanim's
    /// default. Many entries share TarihAraligi or the single cached Array.Empty&lt;string&gt;()
    /// instance, so writing into a shared array changes every entry that holds it. Some date-only
    /// reports build their own { "tarih" } array instead.
    /// </summary>
    public static readonly RaporTanim[] Tanimlar =
    {
        // --- Muhasebe ---
        new("gelir-gider", "Muhasebe", "Gelir / gider (aylık)", "muhasebe", "muhasebe.gor", new[] { "yil" }),
        new("kasa-banka", "Muhasebe", "Kasa / banka bakiyeleri", "muhasebe", "muhasebe.gor", Array.Empty<string>()),
        new("hesap-ekstre", "Muhasebe", "Kasa / banka ekstresi", "muhasebe", "muhasebe.gor", new[] { "hesap", "tarih" }),
        new("cari-bakiye", "Muhasebe", "Cari hesap bakiyeleri", "muhasebe", "muhasebe.gor", Array.Empty<string>()),
        new("cari-ekstre", "Muhasebe", "Cari ekstre", "muhasebe", "muhasebe.gor", new[] { "cari", "tarih" }),
        new("vade", "Muhasebe", "Alacak / borç vade listesi", "muhasebe", "muhasebe.gor", Array.Empty<string>()),
        new("kdv", "Muhasebe", "KDV özeti (bilgi amaçlı)", "muhasebe", "muhasebe.gor", new[] { "yil" }),
        // --- Mali müşavir ---
        new("mm-belgeler", "Mali müşavir", "Alış / satış / gelir / gider belgeleri", "muhasebe", "muhasebe.gor", TarihAraligi),
        new("mm-hareketler", "Mali müşavir", "Tahsilat / ödeme / virman", "muhasebe", "muhasebe.gor", TarihAraligi),
        new("mm-cariler", "Mali müşavir", "Cari listesi (VKN/TCKN)", "muhasebe", "muhasebe.gor", Array.Empty<string>()),
        // --- Personel ---
        new("puantaj", "Personel", "Aylık puantaj", "personel", "puantaj.gor", new[] { "ay", "santiye", "personel" }),
        new("fazla-mesai", "Personel", "Fazla mesai", "personel", "puantaj.gor", TarihAraligi),
        new("izin", "Personel", "İzin / rapor kayıtları", "personel", "personel.gor", TarihAraligi),
        new("devamsizlik", "Personel", "Devamsızlık", "personel", "puantaj.gor", TarihAraligi),
        // --- Personel hesapları ---
        new("pf-ekstre", "Personel hesapları", "Personel hesap ekstresi (tarih aralıklı)", "personel", "personel.finans.gor", new[] { "personel", "tarih" }),
        new("pf-avans", "Personel hesapları", "Personel bazında avans raporu", "personel", "personel.finans.gor", new[] { "tarih", "personel" }),
        new("pf-acik-avans", "Personel hesapları", "Açık masraf avansları", "personel", "personel.finans.gor", Array.Empty<string>()),
        new("pf-mahsup", "Personel hesapları", "Masraf mahsuplaşmaları", "personel", "personel.finans.gor", new[] { "tarih", "personel" }),
        new("pf-masraf", "Personel hesapları", "Personel masrafları", "personel", "personel.finans.gor", new[] { "tarih", "personel", "santiye" }),
        new("pf-odenmemis", "Personel hesapları", "Ödenmemiş ücretler ve masraf alacakları", "personel", "personel.finans.gor", Array.Empty<string>()),
        new("pf-aylik", "Personel hesapları", "Aylık ücret ve ödeme dökümü", "personel", "personel.ucret", new[] { "ay" }),
        new("pf-santiye", "Personel hesapları", "Şantiye bazında personel maliyetleri", "personel", "personel.finans.gor", new[] { "tarih", "santiye" }),
        new("pf-kasa", "Personel hesapları", "Kasa / banka bağlantılı personel ödemeleri", "personel", "personel.finans.gor", new[] { "tarih", "hesap" }),
        new("personel-zimmet", "Personel", "Personel bazlı makine envanteri", "makine", "makine.gor", new[] { "personel" }),
        // --- Stok ---
        new("stok-mevcut", "Stok", "Mevcut stok (depo bazlı)", "stok", "stok.gor", new[] { "depo" }),
        new("stok-kritik", "Stok", "Kritik stok", "stok", "stok.gor", Array.Empty<string>()),
        new("stok-hareket", "Stok", "Stok hareketleri", "stok", "stok.gor", new[] { "tarih", "depo" }),
        new("uretim-tuketim", "Stok", "Üretim tüketimi", "stok", "stok.gor", TarihAraligi),
        new("fire", "Stok", "Fire", "stok", "stok.gor", TarihAraligi),
        // --- Atölye ---
        new("is-emirleri", "Atölye", "İş emirleri ve üretim durumları", "atolye", "atolye.gor", Array.Empty<string>()),
        new("malzeme-ihtiyac", "Atölye", "Malzeme ihtiyaçları (açık iş emirleri)", "atolye", "atolye.gor", Array.Empty<string>()),
        new("tamamlanan-isler", "Atölye", "Tamamlanan işler", "atolye", "atolye.gor", TarihAraligi),
        new("siparisler", "Atölye", "Siparişler", "atolye", "atolye.gor", Array.Empty<string>()),
        // --- Makine ---
        new("makine-envanter", "Makine", "Tüm makine envanteri", "makine", "makine.gor", Array.Empty<string>()),
        new("makine-personelde", "Makine", "Personeldeki makineler (aktif zimmet)", "makine", "makine.gor", Array.Empty<string>()),
        new("makine-santiyede", "Makine", "Şantiyedeki makineler", "makine", "makine.gor", new[] { "santiye" }),
        new("makine-geciken", "Makine", "Geciken iadeler", "makine", "makine.gor", Array.Empty<string>()),
        new("makine-hareket", "Makine", "Makine hareketleri", "makine", "makine.gor", new[] { "tarih", "makine" }),
        new("zimmetler", "Makine", "Zimmet / devir geçmişi", "makine", "makine.gor", new[] { "tarih", "personel", "santiye" }),
        new("arizalar", "Makine", "Arızalı / bakımdaki makineler", "makine", "makine.gor", Array.Empty<string>()),
        new("bakim-masraf", "Makine", "Bakım masrafları", "makine", "makine.gor", TarihAraligi),
        // --- Şantiye ---
        new("santiye-gunluk", "Şantiye", "Günlük şantiye personel listesi", "santiye", "santiye.gor", new[] { "gun", "santiye" }),
        new("santiye-personel-gecmis", "Şantiye", "Personelin şantiye çalışma geçmişi", "santiye", "santiye.gor", new[] { "personel", "tarih" }),
        new("santiye-iscilik", "Şantiye", "Şantiye işçilik maliyeti", "santiye", "santiye.maliyet", new[] { "santiye", "tarih" }, Tahmini: true),
        new("santiye-masraf", "Şantiye", "Şantiye masrafları", "santiye", "santiye.maliyet", new[] { "santiye", "tarih" }, Tahmini: true),
        new("santiye-tahsilat", "Şantiye", "Şantiye tahsilatları ve alacakları", "santiye", "santiye.maliyet", new[] { "santiye" }, Tahmini: true),
        new("santiye-karzarar", "Şantiye", "Şantiye kâr / zarar", "santiye", "santiye.maliyet", Array.Empty<string>(), Tahmini: true),
        // --- Konaklama / rezervasyon ---
        new("konaklama-doluluk", "Konaklama", "Doluluk (günlük, ADR, RevPAR)", "konaklama", "konaklama.gor", new[] { "tarih" }),
        new("konaklama-rezervasyon", "Konaklama", "Rezervasyon listesi", "konaklama", "konaklama.gor", new[] { "tarih" }),
        new("konaklama-bakiye", "Konaklama", "Açık bakiyeler (folyo)", "konaklama", "konaklama.tahsilat", Array.Empty<string>()),
        new("konaklama-kanal", "Konaklama", "Satış kanalı dağılımı", "konaklama", "konaklama.gor", new[] { "tarih" }),
        new("konaklama-gelir", "Konaklama", "Konaklama gelir / gider (aylık)", "konaklama", "konaklama.gider", new[] { "yil" }),
        new("konaklama-tahsilat", "Konaklama", "Tahsilatlar", "konaklama", "konaklama.tahsilat", new[] { "tarih" }),
        new("konaklama-misafir", "Konaklama", "Misafir listesi", "konaklama", "konaklama.gor", Array.Empty<string>()),
        // --- Randevu ---
        new("randevu-gun", "Randevu", "Günlük randevu listesi", "randevu", "randevu.gor", new[] { "gun" }),
        new("randevu-performans", "Randevu", "Personel / kaynak performansı ve doluluk", "randevu", "randevu.gor", new[] { "tarih" }),
        new("randevu-prim", "Randevu", "Personel primi (bilgi amaçlı)", "randevu", "hizmet.yonet", new[] { "tarih" }, Tahmini: true),
        // --- Kurs ---
        new("kurs-taksit", "Eğitim", "Geciken ve 30 gün içindeki taksitler", "egitim", "kurs.gor", Array.Empty<string>()),
        // --- Proje ---
        new("proje-karlilik", "Proje", "Projeler, saatler ve kârlılık", "proje", "proje.gor", Array.Empty<string>(), Tahmini: true),
        new("proje-zaman", "Proje", "Zaman kayıtları", "proje", "proje.gor", new[] { "tarih" }),
        // --- Adisyon ---
        new("adisyon-encok", "Adisyon", "En çok satan ürünler", "adisyon", "adisyon.gor", new[] { "tarih" }),
        new("adisyon-maliyet", "Adisyon", "Menü maliyeti ve marj", "adisyon", "menu.yonet", Array.Empty<string>(), Tahmini: true),
        // --- Servis / perakende / e-ticaret / etkinlik ---
        new("servis-acik", "Teknik servis", "Açık servis kayıtları", "servis", "servis.gor", Array.Empty<string>()),
        new("pos-varyant", "Perakende", "Varyant stokları (renk / beden)", "perakende", "pos.gor", Array.Empty<string>()),
        new("eticaret-kanal", "E-ticaret", "Kanal kârlılığı (komisyon, kargo, iade)", "eticaret", "eticaret.kanal", new[] { "tarih" }),
        new("etkinlik-kar", "Etkinlik", "Etkinlik kârlılığı ve kalan tahsilat", "etkinlik", "etkinlik.fiyat", new[] { "tarih" }),
        // --- Üretimci / toptancı ---
        new("model-maliyet", "Model üretimi", "İmalat emri maliyeti ve fire", "model", "model.maliyet", Array.Empty<string>()),
        new("toptan-bayi", "Toptan", "Bayi satışları (sipariş ve sevk)", "toptan", "toptan.gor", new[] { "tarih" }),
        new("tarim-sezon", "Tarım", "Sezon ekim maliyeti ve verim", "tarim", "tarim.maliyet", Array.Empty<string>()),
        new("hayvan-suru", "Hayvancılık", "Sürü listesi (beklenen doğum, arınma)", "hayvan", "hayvan.gor", Array.Empty<string>()),
        new("emlak-islem", "Emlak", "İşlemler ve komisyon", "emlak", "emlak.komisyon", new[] { "tarih" }),
        new("sefer-karlilik", "Lojistik", "Sefer kârlılığı (navlun − masraf)", "lojistik", "sefer.fiyat", new[] { "tarih" }),
        new("kira-doluluk", "Kiralama", "Birim doluluğu ve gelir", "kiralama", "kira.gor", new[] { "tarih" }),
        new("uyelik-liste", "Üyelik", "Üyelikler (paket, bitiş, seans)", "uyelik", "uyelik.gor", Array.Empty<string>()),
        // --- Şantiye malzeme ---
        new("santiye-malzeme", "Şantiye", "Şantiyeye gönderilen / tüketilen malzemeler", "santiye", "santiye.gor", new[] { "santiye" }),
    };
}
