/*
 * Holds a fixed catalogue of quick actions and offers two ways to read it: a lookup by code, and a
 * filter that keeps only the actions whose screen is open and whose permission the user holds. The
 * caller passes both checks in as predicates, so the catalogue itself knows nothing about the
 * current user or which screens exist. The filter keeps catalogue order. It calls the screen
 * predicate for every entry, and calls the permission predicate only for entries whose screen is
 * open and whose permission is non-empty. Every code that ProfilSecimi.VarsayilanIslemler can
 * return has an entry here, so Bul resolves each of them.
 */
namespace WelvoLia.Core.Platform;

/// <summary>Her işlemin nereden yapıldığının bilindiği listedir. Bir işlemi yapabilmek için gereken ekranın varlığı, bu yazılımın taşındığı sistemlerden gelir; o ekran hiç açılmıyorsa ikonu da görünmez, odaklandırılacak bir komut da bulunmaz.</summary>
public static class Islemler
{
    /// <summary>
    /// Each entry gives, in order, the code, the label, the screen path checked by Kullanilabilir,
    /// a further key, the permission, a glyph and a space-separated word list. Codes are unique,
    /// which matters because Bul returns the first match. An empty permission, as on yeni-gorev,
    /// skips the permission check, so whenever the gorevler screen is open that action is offered
    /// to every user. Several actions share one screen, for example three under
    /// muhasebe/hareketler, so a closed screen hides all of them together.
    /// </summary>
    public static readonly IslemKaydi[] Hepsi =
    [
        new("yeni-tahsilat", "Yeni tahsilat", "muhasebe/hareketler", "tahsilat", "muhasebe.yaz", "\uE8C7", "tahsilat al para girişi müşteri ödedi"),
        new("yeni-odeme", "Yeni ödeme", "muhasebe/hareketler", "odeme", "muhasebe.yaz", "\uE8C7", "ödeme yap para çıkışı tedarikçiye öde"),
        new("virman", "Hesaplar arası virman", "muhasebe/hareketler", "virman", "muhasebe.yaz", "\uE8AB", "virman transfer kasadan bankaya"),
        new("yeni-musteri", "Yeni müşteri", "muhasebe/cariler", "musteri", "muhasebe.yaz", "\uE716", "müşteri ekle cari aç yeni müşteri ekle"),
        new("yeni-tedarikci", "Yeni tedarikçi", "muhasebe/cariler", "tedarikci", "muhasebe.yaz", "\uE716", "tedarikçi ekle satıcı"),
        new("yeni-belge", "Yeni belge / fatura", "muhasebe/belgeler", "yeni", "muhasebe.yaz", "\uE8A5", "fatura kes belge irsaliye teklif"),
        new("yeni-urun", "Yeni ürün", "stok/urunler", "yeni", "stok.yaz", "\uE7B8", "ürün ekle malzeme kartı"),
        new("stok-hareketi", "Stok girişi / çıkışı", "stok/hareketler", "yeni", "stok.yaz", "\uE8AB", "stok giriş çıkış transfer"),
        new("satinalma-talebi", "Satın alma talebi", "stok/talepler", "yeni", "stok.yaz", "\uE7BF", "malzeme talebi satın alma"),
        new("yeni-gorev", "Yeni görev", "gorevler", "yeni", "", "\uE73A", "görev ata yapılacak hatırlatma"),
        new("yeni-personel", "Yeni personel", "personel/liste", "yeni", "personel.yaz", "\uE77B", "personel ekle işçi eleman"),
        new("puantaj", "Puantaj gir", "personel/puantaj", "", "puantaj.yaz", "\uE787", "puantaj yoklama mesai"),
        new("yeni-izin", "İzin kaydı", "personel/izin", "yeni", "personel.yaz", "\uE7C1", "izin rapor"),
        new("yeni-santiye", "Yeni şantiye", "santiye/liste", "yeni", "santiye.yaz", "\uE80F", "şantiye aç proje"),
        new("gunluk-rapor", "Günlük saha raporu", "santiye/operasyon", "", "santiye.yaz", "\uE8A5", "günlük rapor saha"),
        new("hakedis", "Hakediş hazırla", "ihale/hakedis", "", "hakedis.yaz", "\uE8A5", "hakediş"),
        new("yeni-rezervasyon", "Yeni rezervasyon", "konaklama/rezervasyonlar", "yeni", "rezervasyon.yaz", "\uE787", "rezervasyon oda"),
        new("yeni-randevu", "Yeni randevu", "randevu/takvim", "yeni", "randevu.yaz", "\uE787", "randevu seans"),
        new("kasa-satis", "Kasadan satış", "pos/kasa", "", "pos.satis", "\uE7BF", "satış kasa barkod"),
        new("adisyon", "Adisyon aç", "adisyon/masalar", "", "adisyon.yaz", "\uE799", "adisyon masa sipariş"),
        new("bayi-siparisi", "Bayi siparişi", "toptan/siparisler", "yeni", "toptan.yaz", "\uE7B8", "bayi sipariş toptan"),
        new("servis-kaydi", "Servis kaydı", "servis/kayitlar", "yeni", "servis.yaz", "\uE90F", "servis kabul arıza"),
        new("atolye-siparisi", "Atölye siparişi", "atolye/siparisler", "yeni", "atolye.yaz", "\uE7BF", "sipariş atölye"),
        new("is-emri", "İş emri", "atolye/isemirleri", "yeni", "atolye.yaz", "\uE90F", "iş emri üretim"),
        new("imalat-emri", "İmalat emri", "model/emirler", "yeni", "model.yaz", "\uE90F", "imalat emri kesim"),
        new("makine-teslim", "Makine teslim / iade", "makine/teslim", "", "makine.yaz", "\uE8AB", "zimmet teslim iade"),
        new("yeni-sefer", "Yeni sefer", "sefer/liste", "yeni", "sefer.yaz", "\uE804", "sefer sevkiyat"),
        new("kiralama", "Yeni kiralama", "kira/sozlesmeler", "yeni", "kira.yaz", "\uE804", "kiralama sözleşme"),
        new("yeni-proje", "Yeni proje", "proje/liste", "yeni", "proje.yonet", "\uE8B7", "proje aç"),
        new("zaman-kaydi", "Zaman kaydı", "proje/zaman", "yeni", "zaman.gir", "\uE823", "zaman saat"),
        new("yeni-tur", "Yeni tur", "tur/turlar", "yeni", "tur.yaz", "\uE709", "tur kafile"),
        new("yeni-etkinlik", "Yeni etkinlik", "etkinlik/liste", "yeni", "etkinlik.yaz", "\uE787", "etkinlik organizasyon"),
        new("eticaret-siparis", "E-ticaret siparişi", "eticaret/siparisler", "yeni", "eticaret.yaz", "\uE7BF", "sipariş kargo"),
        new("portfoy", "Portföy ekle", "emlak/portfoy", "yeni", "emlak.yaz", "\uE80F", "ilan portföy"),
        new("emlak-talep", "Müşteri talebi", "emlak/talepler", "yeni", "emlak.yaz", "\uE716", "talep arayan"),
        new("ekim", "Ekim kaydı", "tarim/ekimler", "yeni", "tarim.yaz", "\uE7C3", "ekim tarla"),
        new("hayvan", "Hayvan kaydı", "hayvan/suru", "yeni", "hayvan.yaz", "\uE7C3", "hayvan küpe"),
        new("kurs-grubu", "Kurs grubu", "kurs/gruplar", "yeni", "kurs.yaz", "\uE7BE", "grup sınıf öğrenci"),
        new("uyelik", "Yeni üyelik", "uyelik", "yeni", "uyelik.yaz", "\uE716", "üyelik paket"),
        new("rapor-al", "Rapor al", "raporlar", "", "rapor.gor", "\uE9F9", "rapor excel pdf"),
    ];

    /// <summary>
    /// Codes are compared with ordinal, case-sensitive equality, so "virman" finds the transfer
    /// entry while "Virman" finds nothing and gets FirstOrDefault's default.
    /// </summary>
    public static IslemKaydi? Bul(string kod) => Hepsi.FirstOrDefault(x => x.Kod == kod);

    /// <summary>Ekranı bulunmayan ya da yetkisi olmayan işlemler listede hiç görünmez.</summary>
    public static List<IslemKaydi> Kullanilabilir(Func<string, bool> ekranAcik, Func<string, bool> yetkiVar)
        => Hepsi.Where(x => ekranAcik(x.Ekran) && (x.Yetki == "" || yetkiVar(x.Yetki))).ToList();
}
