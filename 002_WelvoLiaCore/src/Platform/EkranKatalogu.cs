/*
 * Holds a fixed, in-memory screen catalog. Hepsi keeps one EkranKaydi per screen, SistemMenu maps
 * a system-type string to ordered (heading, screen keys) sections, and Bul turns a key back into
 * its record. Menus name screens only by key string, so Bul finds a screen only when the key
 * exactly matches some record's Anahtar. Several menus share one array instance (otel, pansiyon
 * and apart share Konaklama), so editing such an array changes every menu that uses it. Static
 * initializers run in textual order, so the shared arrays must stay above SistemMenu or it
 * captures null for them.
 */
using System.Linq;

namespace WelvoLia.Core.Platform;

/// <summary>
/// Uygulamanın tüm ekranları — arama ve "son açılanlar" için.
/// Her kayıt ekranın anahtarını, bölümünü, adını, simgesini, modülünü, iznini,
/// açıklamasını ve aramada eşleşecek anahtar kelimeleri taşır.
/// </summary>
public static class EkranKatalogu
{
    /// <summary>
    /// Records sit in declaration order, and Bul scans them from the front, so if two records ever
    /// shared a key the earlier one would win. This order is independent of menu order:
    /// personel/atama is declared near the end but placed second in the PERSONEL section of several
    /// SistemMenu entries. The keyword strings are single lowercase words separated by spaces.
    /// Phrases such as "fazla mesai" are written out as consecutive words inside those strings.
    /// </summary>
    public static readonly EkranKaydi[] Hepsi = new[]
    {
        // Genel
        new EkranKaydi("genel", "", "Genel bakış", "\uE80F", "", "",
            "İşletmenizin bugünkü durumu, öncelikler ve hızlı işlemler", "ana sayfa genel bakış özet bugün"),

        // Ön muhasebe
        new EkranKaydi("muhasebe/hesaplar", "ÖN MUHASEBE", "Kasa ve banka", "\uE825", "muhasebe", "muhasebe.gor",
            "Kasa, banka ve kart hesaplarının bakiyesi ve hareketleri", "kasa banka hesap bakiye nakit para pos kredi kartı"),
        new EkranKaydi("muhasebe/cariler", "ÖN MUHASEBE", "Cari hesaplar", "\uE716", "muhasebe", "muhasebe.gor",
            "Müşteri ve tedarikçi kartları, bakiye ve ekstre", "cari müşteri tedarikçi firma kişi bakiye ekstre alacak borç"),
        new EkranKaydi("muhasebe/belgeler", "ÖN MUHASEBE", "Belgeler", "\uE8A5", "muhasebe", "muhasebe.gor",
            "Satış ve alış faturaları, irsaliye ve teklif belgeleri", "fatura belge irsaliye teklif satış alış e-fatura"),
        new EkranKaydi("muhasebe/hareketler", "ÖN MUHASEBE", "Tahsilat ve ödemeler", "\uE8C7", "muhasebe", "muhasebe.gor",
            "Tahsilat, ödeme ve hesaplar arası virman kayıtları", "tahsilat ödeme virman havale eft nakit para girişi çıkışı"),
        new EkranKaydi("muhasebe/vade", "ÖN MUHASEBE", "Vade takibi", "\uE787", "muhasebe", "muhasebe.gor",
            "Vadesi gelen ve geçen alacak / borçlar", "vade geciken ödenmemiş fatura tahsil edilecek alacaklar borçlar ödenecek gecikmiş"),
        new EkranKaydi("muhasebe/ceksenet", "ÖN MUHASEBE", "Çek / senet", "\uE8C7", "muhasebe", "muhasebe.gor",
            "Alınan ve verilen çek / senet portföyü", "çek senet portföy ciro"),
        new EkranKaydi("muhasebe/finans", "ÖN MUHASEBE", "Finans analizi", "\uE9D2", "muhasebe", "muhasebe.gor",
            "Nakit akışı, gelir gider dağılımı ve finans analizi", "finans analiz nakit akışı gelir gider bütçe"),
        new EkranKaydi("muhasebe/crm", "ÖN MUHASEBE", "Satış ve müşteri", "\uE9D2", "muhasebe", "muhasebe.gor",
            "Fırsatlar, teklifler, görüşmeler ve müşteri 360", "crm satış fırsat teklif görüşme müşteri 360 huni"),
        new EkranKaydi("muhasebe/karlilik", "ÖN MUHASEBE", "Kârlılık", "", "muhasebe", "muhasebe.gor",
            "Müşteri, ürün ve iş bazında kâr / zarar", "kârlılık kar zarar marj"),

        // Personel
        new EkranKaydi("personel/liste", "PERSONEL", "Personel", "\uE77B", "personel", "personel.gor",
            "Çalışan kartları, görev, ücret ve belgeler", "personel çalışan işçi eleman ekip"),
        new EkranKaydi("personel/puantaj", "PERSONEL", "Aylık puantaj", "\uE787", "personel", "puantaj.gor",
            "Aylık puantaj tablosu, fazla mesai ve izinler", "puantaj mesai fazla mesai yoklama devam bugün çalışanlar"),
        new EkranKaydi("personel/calisma", "PERSONEL", "Çalışma kayıtları", "\uE823", "personel", "puantaj.gor",
            "Günlük çalışma kayıtları ve sahadaki personel", "çalışma kaydı bugün çalışanlar sahada yoklama giriş çıkış"),
        new EkranKaydi("personel/izin", "PERSONEL", "İzinler", "\uE7C1", "personel", "personel.gor",
            "Yıllık izin, rapor ve mazeret izinleri", "izin rapor tatil mazeret"),
        new EkranKaydi("personel/hesaplar", "PERSONEL", "Personel hesapları", "\uE7C1", "personel", "personel.finans.gor",
            "Personel avans, maaş ve hesap ekstreleri", "personel hesabı avans maaş ödeme"),
        new EkranKaydi("personel/masraflar", "PERSONEL", "Personel masrafları", "\uE7C1", "personel", "personel.finans.gor",
            "Personel masraf beyanları ve onayları", "masraf harcama fiş onay"),
        new EkranKaydi("personel/hesabim", "PERSONEL", "Hesabım (avans / masraf)", "\uE7C1", "personel", "",
            "Kendi avans ve masraf hesabınız", "hesabım avansım masrafım"),
        new EkranKaydi("personel/gelisim", "PERSONEL", "Gelişim, vardiya ve süreçler", "", "personel", "personel.gor",
            "Eğitim, vardiya planı ve iş süreçleri", "gelişim eğitim vardiya süreç"),

        // Stok ve depo
        new EkranKaydi("stok/urunler", "STOK VE DEPO", "Ürünler", "\uE7B8", "stok", "stok.gor",
            "Ürün ve malzeme kartları, fiyat ve birimler", "ürün malzeme stok kartı barkod fiyat"),
        new EkranKaydi("stok/durum", "STOK VE DEPO", "Stok durumu", "\uE9D2", "stok", "stok.gor",
            "Depo bazında güncel stok miktarları", "stok durumu miktar depo envanter sayım"),
        new EkranKaydi("stok/kritik", "STOK VE DEPO", "Kritik stok", "\uE7BA", "stok", "stok.gor",
            "Minimum seviyenin altına düşen ürünler", "kritik stok azalan biten ürün minimum"),
        new EkranKaydi("stok/hareketler", "STOK VE DEPO", "Stok hareketleri", "\uE8AB", "stok", "stok.gor",
            "Giriş, çıkış ve depolar arası transferler", "stok hareketi giriş çıkış transfer sevk"),
        new EkranKaydi("stok/talepler", "STOK VE DEPO", "Satın alma talepleri", "", "stok", "stok.gor",
            "Satın alma talepleri ve onay süreci", "satın alma talebi talep onay"),
        new EkranKaydi("stok/satinalma", "STOK VE DEPO", "Teklif ve satın alma siparişi", "", "stok", "stok.gor",
            "Tedarikçi teklifleri ve satın alma siparişleri", "satın alma sipariş tedarikçi teklif karşılaştırma"),

        // Atölye / üretim
        new EkranKaydi("atolye/siparisler", "ATÖLYE", "Siparişler", "\uE7BF", "atolye", "atolye.gor",
            "Atölye müşteri siparişleri ve teslim tarihleri", "atölye sipariş üretim"),
        new EkranKaydi("atolye/isemirleri", "ATÖLYE", "İş emirleri", "\uE90F", "atolye", "atolye.gor",
            "Üretim iş emirleri, malzeme ve işçilik", "iş emri üretim imalat atölye"),

        // Makine ve demirbaş
        new EkranKaydi("makine/envanter", "MAKİNE VE DEMİRBAŞ", "Makine envanteri", "\uE950", "makine", "makine.gor",
            "Makine, demirbaş ve ekipman listesi", "makine demirbaş ekipman envanter alet"),
        new EkranKaydi("makine/teslim", "MAKİNE VE DEMİRBAŞ", "Teslim / iade masası", "\uE8AB", "makine", "makine.gor",
            "Makine teslim ve iade işlemleri, tutanak", "teslim iade tutanak zimmet ver al"),
        new EkranKaydi("makine/zimmetler", "MAKİNE VE DEMİRBAŞ", "Zimmetler", "\uE8D4", "makine", "makine.gor",
            "Kimde hangi makine var, geciken iadeler", "zimmet kimde iade gecikme"),
        new EkranKaydi("makine/bakim", "MAKİNE VE DEMİRBAŞ", "Bakım / arıza", "\uE90F", "makine", "makine.gor",
            "Bakım planı, arıza ve onarım kayıtları", "bakım arıza onarım servis makine"),

        // Şantiye
        new EkranKaydi("santiye/liste", "ŞANTİYE", "Şantiyeler", "\uE80F", "santiye", "santiye.gor",
            "Şantiyeler, bütçe, maliyet ve kâr / zarar", "şantiye proje bütçe maliyet gider şantiye giderleri kar zarar"),
        new EkranKaydi("santiye/operasyon", "ŞANTİYE", "Şantiye operasyonları", "", "santiye", "santiye.gor",
            "Günlük rapor, saha işleri ve şantiye operasyonları", "günlük rapor saha iş programı şantiye operasyon"),

        // İhale ve hakediş
        new EkranKaydi("ihale/liste", "İHALE VE HAKEDİŞ", "İhalelerim", "", "ihale", "ihale.gor",
            "İhaleler, teklif dosyaları ve durumları", "ihale teklif dosya"),
        new EkranKaydi("ihale/poz", "İHALE VE HAKEDİŞ", "Poz kütüphanesi", "", "ihale", "ihale.gor",
            "Resmî ve firmaya özel poz listeleri", "poz kütüphane birim fiyat listesi"),
        new EkranKaydi("ihale/analiz", "İHALE VE HAKEDİŞ", "Birim fiyat analizleri", "", "ihale", "ihale.fiyat",
            "Birim fiyat analizleri ve rayiçler", "analiz birim fiyat rayiç"),
        new EkranKaydi("ihale/metraj", "İHALE VE HAKEDİŞ", "Metraj", "", "ihale", "ihale.gor",
            "Keşif ve metraj cetvelleri", "metraj keşif ölçü"),
        new EkranKaydi("ihale/ym", "İHALE VE HAKEDİŞ", "Yaklaşık maliyet", "", "ihale", "ihale.fiyat",
            "Yaklaşık maliyet hesabı", "yaklaşık maliyet ym"),
        new EkranKaydi("ihale/hakedis", "İHALE VE HAKEDİŞ", "Hakedişler", "", "ihale", "ihale.gor",
            "Sözleşmeler, hakediş hazırlama ve onay", "hakediş sözleşme ödeme yeşil defter"),

        // Konaklama
        new EkranKaydi("konaklama/takvim", "KONAKLAMA", "Rezervasyon takvimi", "", "konaklama", "konaklama.gor",
            "Oda doluluk takvimi, giriş ve çıkışlar", "rezervasyon takvim doluluk oda giriş çıkış"),
        new EkranKaydi("konaklama/rezervasyonlar", "KONAKLAMA", "Rezervasyonlar ve folyo", "", "konaklama", "konaklama.gor",
            "Rezervasyonlar, folyo ve konaklama tahsilatı", "rezervasyon folyo konaklama misafir tahsilat"),
        new EkranKaydi("konaklama/misafirler", "KONAKLAMA", "Misafirler", "", "konaklama", "konaklama.gor",
            "Misafir kartları ve konaklama geçmişi", "misafir konuk müşteri kimlik"),
        new EkranKaydi("konaklama/kat", "KONAKLAMA", "Kat hizmetleri", "", "konaklama", "konaklama.gor",
            "Kat hizmetleri, temizlenecek odalar", "kat hizmetleri temizlik oda kirli"),
        new EkranKaydi("konaklama/birimler", "KONAKLAMA", "Odalar ve birimler", "", "konaklama", "konaklama.gor",
            "Oda ve birim tanımları", "oda birim tanım kapasite"),
        new EkranKaydi("konaklama/fiyat", "KONAKLAMA", "Fiyat dönemleri", "", "konaklama", "konaklama.gor",
            "Sezon ve dönem fiyatları", "fiyat dönem sezon tarife"),
        new EkranKaydi("konaklama/gider", "KONAKLAMA", "Giderler", "", "konaklama", "konaklama.gider",
            "Tesis giderleri ve faturaları", "gider masraf tesis"),
        new EkranKaydi("konaklama/grup", "KONAKLAMA", "Grup rezervasyonları", "", "konaklama", "konaklama.gor",
            "Grup ve acente rezervasyonları", "grup acente blok rezervasyon"),
        new EkranKaydi("konaklama/ariza", "KONAKLAMA", "Bakım ve arıza", "", "konaklama", "konaklama.gor",
            "Oda bakım ve arıza kayıtları", "arıza bakım oda"),
        new EkranKaydi("konaklama/gunsonu", "KONAKLAMA", "Gün sonu", "", "konaklama", "konaklama.gor",
            "Gün sonu işlemleri ve özet", "gün sonu kapanış"),
        new EkranKaydi("konaklama/vergi", "KONAKLAMA", "Konaklama vergisi", "", "konaklama", "konaklama.gider",
            "Konaklama vergisi hesabı ve beyanı", "konaklama vergisi"),

        // Randevu
        new EkranKaydi("randevu/takvim", "RANDEVU", "Randevular", "", "randevu", "randevu.gor",
            "Randevu takvimi, personel ve kaynak planı", "randevu takvim ajanda seans"),
        new EkranKaydi("randevu/tanim", "RANDEVU", "Hizmet ve kaynaklar", "", "randevu", "randevu.gor",
            "Hizmetler, süreler ve kaynaklar", "hizmet kaynak süre fiyat koltuk"),
        new EkranKaydi("randevu/araclar", "RANDEVU", "Müşteri araçları", "", "randevu", "randevu.gor",
            "Müşteri araçları ve plaka kayıtları", "araç plaka müşteri aracı"),

        // Üyelik
        new EkranKaydi("uyelik", "ÜYELİK", "Üyelikler ve paketler", "", "uyelik", "uyelik.gor",
            "Üyelik ve seans paketleri, yenileme ve dondurma", "üyelik paket abonelik seans üye"),

        // Adisyon
        new EkranKaydi("adisyon/masalar", "ADİSYON", "Masalar ve adisyonlar", "", "adisyon", "adisyon.gor",
            "Masa planı, açık adisyonlar ve ödeme", "adisyon masa sipariş hesap"),
        new EkranKaydi("adisyon/mutfak", "ADİSYON", "Mutfak", "", "adisyon", "adisyon.gor",
            "Mutfak ekranı ve bekleyen siparişler", "mutfak sipariş bekleyen"),
        new EkranKaydi("adisyon/menu", "ADİSYON", "Menü, reçete ve masalar", "", "adisyon", "adisyon.gor",
            "Menü, reçete maliyeti ve masa tanımları", "menü reçete ürün maliyet masa"),
        new EkranKaydi("adisyon/gunsonu", "ADİSYON", "Gün sonu", "", "adisyon", "adisyon.gor",
            "Adisyon gün sonu ve ciro", "gün sonu ciro kasa"),

        // Perakende
        new EkranKaydi("pos/kasa", "PERAKENDE", "Kasa (satış)", "", "perakende", "pos.gor",
            "Barkodlu kasa satışı, iade ve ödeme", "kasa satış pos barkod iade"),
        new EkranKaydi("pos/varyant", "PERAKENDE", "Varyantlar (renk / beden)", "", "perakende", "pos.gor",
            "Renk / beden varyantları ve stok matrisi", "varyant renk beden"),

        // Tur
        new EkranKaydi("tur/turlar", "TUR", "Turlar ve kafileler", "", "tur", "tur.gor",
            "Turlar, kafileler, katılımcı ve ödemeler", "tur kafile umre katılımcı yolcu"),

        // Servis
        new EkranKaydi("servis/kayitlar", "TEKNİK SERVİS", "Servis kayıtları", "", "servis", "servis.gor",
            "Servis kabulü, teşhis, parça ve teslim", "servis teknik arıza cihaz kabul tamir"),

        // Web
        new EkranKaydi("web/sayfalar", "WEB SİTESİ", "Web sitesi", "", "web", "web.gor",
            "Web sitesi sayfaları, yayın ve SEO", "web site sayfa seo yayın"),

        // E-ticaret
        new EkranKaydi("eticaret/siparisler", "E-TİCARET", "E-ticaret siparişleri", "", "eticaret", "eticaret.gor",
            "Pazaryeri ve e-ticaret siparişleri, kargo", "eticaret e-ticaret sipariş kargo pazaryeri"),

        // Etkinlik
        new EkranKaydi("etkinlik/liste", "ETKİNLİK", "Etkinlikler", "", "etkinlik", "etkinlik.gor",
            "Etkinlikler, kalemler, tahsilat ve hazırlık", "etkinlik organizasyon düğün toplantı"),

        // Model üretimi
        new EkranKaydi("model/emirler", "MODEL ÜRETİMİ", "İmalat emirleri", "", "model", "model.gor",
            "Model kartları ve imalat emirleri, fason", "imalat emri model fason kesim üretim"),

        // Toptan
        new EkranKaydi("toptan/siparisler", "TOPTAN", "Bayi siparişleri", "", "toptan", "toptan.gor",
            "Bayi siparişleri, onay ve sevk", "bayi sipariş toptan sevk bekleyen sipariş onay bekleyen"),

        // Tarım
        new EkranKaydi("tarim/ekimler", "TARIM", "Ekimler", "", "tarim", "tarim.gor",
            "Tarla, ekim, işlem ve hasat kayıtları", "tarla ekim hasat ilaçlama gübre"),

        // Hayvancılık
        new EkranKaydi("hayvan/suru", "HAYVANCILIK", "Sürü", "", "hayvan", "hayvan.gor",
            "Sürü kaydı, sağlık, süt ve tartım", "sürü hayvan küpe süt aşı"),

        // Emlak
        new EkranKaydi("emlak/portfoy", "EMLAK", "Portföy", "", "emlak", "emlak.gor",
            "Satılık / kiralık portföy ve gösterimler", "portföy emlak satılık kiralık ilan"),
        new EkranKaydi("emlak/talepler", "EMLAK", "Müşteri talepleri", "", "emlak", "emlak.gor",
            "Müşteri talepleri ve eşleştirme", "talep müşteri arayan eşleştirme"),

        // Lojistik / transfer
        new EkranKaydi("sefer/liste", "LOJİSTİK", "Seferler", "", "lojistik", "sefer.gor",
            "Seferler, duraklar, navlun ve masraflar", "sefer sevkiyat yük navlun"),
        new EkranKaydi("sefer/transfer", "LOJİSTİK", "Transferler", "", "lojistik", "sefer.gor",
            "Transfer planı, uçuş ve araç", "transfer havalimanı uçuş"),

        // Araç kiralama
        new EkranKaydi("kira/sozlesmeler", "KİRALAMA", "Kiralama", "", "kiralama", "kira.gor",
            "Kiralama sözleşmeleri, çıkış ve dönüş", "kiralama kira sözleşme araç çıkış dönüş"),

        // Proje
        new EkranKaydi("proje/liste", "PROJE", "Projeler", "", "proje", "proje.gor",
            "Müşteri projeleri, aşamalar ve bütçe", "proje aşama bütçe"),
        new EkranKaydi("proje/zaman", "PROJE", "Zaman kaydı", "", "proje", "zaman.gir",
            "Projelere harcanan zaman kaydı", "zaman kaydı saat timesheet"),

        // Eğitim
        new EkranKaydi("kurs/gruplar", "EĞİTİM", "Gruplar ve sınıflar", "", "egitim", "kurs.gor",
            "Grup ve sınıflar, öğrenci kaydı, yoklama", "kurs grup sınıf öğrenci yoklama"),
        new EkranKaydi("kurs/taksitler", "EĞİTİM", "Taksitler", "", "egitim", "kurs.gor",
            "Öğrenci taksitleri ve tahsilat", "taksit öğrenci tahsilat"),

        // Görev atama
        new EkranKaydi("personel/atama", "PERSONEL", "Görev atamaları", "", "personel", "personel.gor",
            "Personelin şantiye / iş görev atamaları", "görev atama ekip şantiye"),

        // Şirket
        new EkranKaydi("sirket/organizasyon", "GENEL", "Organizasyon", "", "", "",
            "Şube, departman ve ekip yapısı", "organizasyon şube departman şema"),

        // Raporlar (genel)
        new EkranKaydi("raporlar", "GENEL", "Raporlar", "\uE9F9", "", "rapor.gor",
            "Bütün raporlar: Excel, PDF ve CSV", "rapor raporlar excel pdf döküm"),
        new EkranKaydi("ai", "GENEL", "MIVODOR AI Asistan", "\uE8BD", "", "rapor.gor",
            "Raporlarınız hakkında Türkçe soru sorun", "ai yapay zeka asistan soru"),

        // Operasyon
        new EkranKaydi("patron", "GENEL", "Patron Kontrol Merkezi", "\uE9D2", "", "rapor.gor",
            "Riskler, onay bekleyenler ve işletme özeti", "patron yönetici risk onay bekleyen kontrol"),
        new EkranKaydi("operasyon", "GENEL", "Operasyon merkezi", "", "", "",
            "Operasyonel göstergeler ve iş akışı", "operasyon merkezi"),
        new EkranKaydi("operasyon/teslimat", "GENEL", "Teslimat ve tutanaklar", "", "", "",
            "Teslimatlar ve teslim tutanakları", "teslimat tutanak teslim"),
        new EkranKaydi("operasyon/filo", "GENEL", "Araç ve ekipman", "", "makine", "makine.gor",
            "Araç ve ekipman filosu, belgeler", "filo araç ekipman muayene sigorta"),
        new EkranKaydi("operasyon/lot", "GENEL", "Seri / lot", "", "stok", "stok.gor",
            "Seri ve lot numarası takibi", "seri lot numara izlenebilirlik"),
        new EkranKaydi("otomasyon", "GENEL", "Otomasyon kuralları", "", "", "",
            "Kurallar ve otomatik bildirimler", "otomasyon kural otomatik"),
        new EkranKaydi("akilli", "GENEL", "Akıllı işlemler (e-Fatura, denetim)", "", "", "",
            "e-Fatura, toplu işlem ve veri denetimi", "e-fatura efatura denetim akıllı toplu"),
        new EkranKaydi("karar", "GENEL", "Karar destek", "", "", "",
            "Senaryo ve karar destek analizleri", "karar destek senaryo"),

        // Kurum içi
        new EkranKaydi("gorevler", "GENEL", "Görevler", "\uE73A", "", "",
            "Size ve ekibinize atanan görevler", "görev yapılacak iş hatırlatma"),
        new EkranKaydi("kurum/duyurular", "GENEL", "Duyurular", "", "", "",
            "Şirket içi duyurular", "duyuru haber"),
        new EkranKaydi("kurum/bilgi", "GENEL", "Bilgi bankası", "", "", "",
            "Şirket içi bilgi bankası ve dokümanlar", "bilgi bankası doküman prosedür"),
        new EkranKaydi("kurum/benim", "GENEL", "Benim sayfam", "", "", "",
            "Kişisel çalışma alanınız ve özetiniz", "benim sayfam profil"),

        // Kişisel mod — para ve yaşam yönetimi
        new EkranKaydi("kisisel/islemler", "PARA", "Gelir ve giderler", "\uE8C7", "kisisel", "kisisel.gor",
            "Gelir, gider ve transferler; bölünmüş ve düzenli hareketler", "gelir gider harcama masraf transfer hareket"),
        new EkranKaydi("kisisel/hesaplar", "PARA", "Hesaplarım", "\uE825", "kisisel", "kisisel.gor",
            "Nakit, banka, birikim ve kredi kartı hesapları", "hesap cüzdan banka kredi kartı bakiye"),
        new EkranKaydi("kisisel/butce", "PLAN", "Bütçeler", "\uE9D2", "kisisel", "kisisel.gor",
            "Aylık ve dönemlik bütçeler, uyarılar", "bütçe limit harcama planı"),
        new EkranKaydi("kisisel/borclar", "PLAN", "Borç ve alacaklar", "\uE8C7", "kisisel", "kisisel.gor",
            "Borçlarım, alacaklarım, taksitler ve ödemeler", "borç alacak taksit kredi ödeme"),
        new EkranKaydi("kisisel/hedefler", "PLAN", "Birikim hedefleri", "\uE734", "kisisel", "kisisel.gor",
            "Hedefler ve ayrılan tutarlar", "birikim hedef tasarruf tatil acil durum"),
        new EkranKaydi("kisisel/faturalar", "PLAN", "Fatura ve abonelikler", "\uE787", "kisisel", "kisisel.gor",
            "Yaklaşan faturalar, abonelikler ve ödeme geçmişi", "fatura abonelik elektrik su internet kira"),
        new EkranKaydi("kisisel/belgeler", "KAYITLAR", "Belge kasası", "\uE8A5", "kisisel", "kisisel.belge",
            "Garanti, sigorta, sözleşme ve kişisel belgeler (şifreli)", "belge garanti sigorta sözleşme kasa"),
        new EkranKaydi("kisisel/varliklar", "KAYITLAR", "Varlıklarım", "\uE7B8", "kisisel", "kisisel.gor",
            "Araç, elektronik, ev ve diğer varlıklar; garanti ve bakım", "varlık araç ev eşya garanti bakım"),
        new EkranKaydi("kisisel/raporlar", "KAYITLAR", "Kişisel raporlar", "\uE9D2", "kisisel", "kisisel.gor",
            "Harcama, gelir-gider, bütçe, birikim, borç ve abonelik raporları", "rapor harcama analiz"),

        // Kurumsal mod — şube / departman / bütçe / kadro
        new EkranKaydi("kurumsal/pano", "KURUM", "Yönetici panosu", "\uE9D2", "kurumsal", "kurumsal.gor",
            "Rolüne göre (genel müdür, finans, İK, operasyon, şube) özet", "yönetici pano ceo cfo özet"),
        new EkranKaydi("kurumsal/birimler", "KURUM", "Birim raporları", "\uE821", "kurumsal", "kurumsal.gor",
            "Şube, departman ve maliyet merkezi gelir / gider karşılaştırması", "şube departman maliyet merkezi karşılaştır"),
        new EkranKaydi("kurumsal/butce", "KURUM", "Birim bütçeleri", "\uE9D2", "kurumsal", "kurumsal.gor",
            "Şube / departman bütçeleri ve sapma", "bütçe sapma departman şube"),
        new EkranKaydi("kurumsal/kadro", "KURUM", "Kadro planı", "\uE716", "kurumsal", "kurumsal.gor",
            "Planlanan ve mevcut personel, açıklar", "kadro personel eksik açık"),
        new EkranKaydi("kurumsal/erisim", "KURUM", "Birim erişimi", "\uE72E", "kurumsal", "kurumsal.yonet",
            "Kullanıcıların görebileceği birimler ve erişim gözden geçirme", "erişim kapsam yetki şube müdürü denetçi"),
        new EkranKaydi("kurumsal/konsolide", "KURUM", "Grup konsolidasyonu", "\uE8F1", "kurumsal", "kurumsal.konsolide",
            "Tüzel kişiler, şirketler arası eleme, kur çevirisi ve mutabakat", "konsolide grup holding eleme şirketler arası"),

        // Sistem
        new EkranKaydi("bildirimler", "GENEL", "Bildirimler", "\uEA8F", "", "",
            "Vade, stok, iade ve lisans uyarıları", "bildirim uyarı"),
        new EkranKaydi("tanim/depolar", "GENEL", "Depolar ve konumlar", "\uE81E", "", "",
            "Depo ve konum tanımları", "depo konum tanım"),
        new EkranKaydi("islem-gecmisi", "GENEL", "İşlem geçmişi", "\uE81C", "", "islem.gecmis",
            "Kim, ne zaman, neyi değiştirdi", "işlem geçmişi log kayıt denetim"),
        new EkranKaydi("ayarlar", "GENEL", "Ayarlar", "\uE713", "", "",
            "Firma, kullanıcı, rol, yedek ve görünüm ayarları", "ayarlar kullanıcı rol yedek tema şirket"),
    };

    /// <summary>Menülerin sonundaki ortak GENEL bölümünün ekranları.</summary>
    private static readonly string[] GenelSon = new[]
    {
        "sirket/organizasyon", "patron", "karar", "operasyon", "operasyon/teslimat",
        "operasyon/filo", "operasyon/lot", "otomasyon", "akilli", "raporlar", "ai",
        "gorevler", "kurum/duyurular", "kurum/bilgi", "kurum/benim", "bildirimler",
        "tanim/depolar", "islem-gecmisi", "ayarlar"
    };


    /// <summary>Konaklama (otel/pansiyon/apart).</summary>
    private static readonly (string Baslik, string[] Anahtar)[] Konaklama =
    {
        ("", new[] { "genel" }),
        ("ÖN BÜRO", new[] { "konaklama/takvim", "konaklama/rezervasyonlar", "konaklama/grup", "konaklama/misafirler", "konaklama/gunsonu" }),
        ("TESİS", new[] { "konaklama/kat", "konaklama/ariza", "konaklama/birimler", "konaklama/fiyat" }),
        ("FİNANS", new[] { "konaklama/gider", "konaklama/vergi", "muhasebe/hesaplar", "muhasebe/cariler", "muhasebe/belgeler" }),
        ("PERSONEL", new[] { "personel/liste", "personel/atama", "personel/puantaj", "personel/izin", "personel/hesaplar", "personel/masraflar", "personel/hesabim", "personel/gelisim" }),
        ("GENEL", new[] { "sirket/organizasyon", "patron", "karar", "operasyon", "operasyon/teslimat",
                          "operasyon/filo", "operasyon/lot", "otomasyon", "akilli", "raporlar", "ai",
                          "gorevler", "kurum/duyurular", "kurum/bilgi", "kurum/benim", "bildirimler",
                          "islem-gecmisi", "ayarlar" }),
    };


    /// <summary>Mağaza / kasa odaklı (perakende / hırdavat / nalbur).</summary>
    private static readonly (string Baslik, string[] Anahtar)[] MagazaMenu =
    {
        ("", new[] { "genel" }),
        ("KASA", new[] { "pos/kasa", "pos/varyant" }),
        ("STOK", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler", "stok/talepler", "stok/satinalma" }),
        ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar", "muhasebe/crm" }),
        ("PERSONEL", new[] { "personel/liste", "personel/izin", "personel/puantaj" }),
        ("GENEL", GenelSon),
    };


    /// <summary>Tur / umre (turizm).</summary>
    private static readonly (string Baslik, string[] Anahtar)[] TurMenu =
    {
        ("", new[] { "genel" }),
        ("TUR", new[] { "tur/turlar" }),
        ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
        ("PERSONEL", new[] { "personel/liste", "personel/izin" }),
        ("GENEL", GenelSon),
    };


    /// <summary>Restoran / kafe (yemek-icecek).</summary>
    private static readonly (string Baslik, string[] Anahtar)[] YemekMenu =
    {
        ("", new[] { "genel" }),
        ("SALON VE MUTFAK", new[] { "adisyon/masalar", "adisyon/mutfak", "adisyon/gunsonu" }),
        ("MENÜ", new[] { "adisyon/menu" }),
        ("STOK", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler", "stok/satinalma" }),
        ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
        ("PERSONEL", new[] { "personel/liste", "personel/izin", "personel/puantaj", "personel/hesaplar" }),
        ("GENEL", GenelSon),
    };


    /// <summary>Danışmanlık / proje kimliğindeki işler (mimarlık, mühendislik…).</summary>
    private static readonly (string Baslik, string[] Anahtar)[] DanismanlikMenu =
    {
        ("", new[] { "genel" }),
        ("PROJE", new[] { "proje/liste", "proje/zaman" }),
        ("RANDEVU", new[] { "randevu/takvim", "randevu/tanim" }),
        ("SATIŞ VE MÜŞTERİ", new[] { "muhasebe/crm" }),
        ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
        ("PERSONEL", new[] { "personel/liste", "personel/izin" }),
        ("GENEL", GenelSon),
    };

    /// <summary>Model üretimi (tekstil / konfeksiyon / çanta).</summary>
    private static readonly (string Baslik, string[] Anahtar)[] ModelMenu =
    {
        ("", new[] { "genel" }),
        ("ÜRETİM", new[] { "model/emirler", "pos/varyant" }),
        ("MALZEME VE STOK", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler", "stok/talepler", "stok/satinalma" }),
        ("SATIŞ VE FİNANS", new[] { "muhasebe/crm", "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
        ("PERSONEL", new[] { "personel/liste", "personel/puantaj", "personel/izin", "personel/hesaplar" }),
        ("GENEL", GenelSon),
    };

    /// <summary>Taahhüt / yapı (inşaat, elektrik, mekanik, tesisat).</summary>
    private static readonly (string Baslik, string[] Anahtar)[] TaahhutMenu =
    {
        ("", new[] { "genel" }),
        ("İŞLER", new[] { "santiye/liste", "santiye/operasyon" }),
        ("TEKLİF VE HAKEDİŞ", new[] { "ihale/liste", "ihale/metraj", "ihale/hakedis" }),
        ("SERVİS VE BAKIM", new[] { "servis/kayitlar" }),
        ("MALZEME", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/talepler", "stok/satinalma" }),
        ("PERSONEL", new[] { "personel/liste", "personel/puantaj", "personel/izin", "personel/hesaplar" }),
        ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
        ("GENEL", GenelSon),
    };

    /// <summary>
    /// Sistem türü → o türün menüsünde görünen bölümler ve ekran anahtarları.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, (string Baslik, string[] Anahtar)[]> SistemMenu = new()
    {
        ["on_muhasebe"] = new[]
        {
            ("", new[] { "genel" }),
            ("FİNANS", new[] { "muhasebe/hesaplar", "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler",
                               "muhasebe/vade", "muhasebe/ceksenet", "muhasebe/finans", "muhasebe/crm", "muhasebe/karlilik" }),
            ("PERSONEL", new[] { "personel/liste", "personel/hesaplar", "personel/masraflar", "personel/hesabim", "personel/gelisim" }),
            ("STOK VE DEPO", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler", "stok/talepler", "stok/satinalma" }),
            ("GENEL", GenelSon),
        },

        ["insaat"] = new[]
        {
            ("", new[] { "genel" }),
            ("OPERASYON", new[] { "santiye/liste", "santiye/operasyon" }),
            ("PERSONEL", new[] { "personel/liste", "personel/atama", "personel/puantaj", "personel/calisma", "personel/izin", "personel/hesaplar", "personel/masraflar", "personel/hesabim", "personel/gelisim" }),
            ("MAKİNE VE DEMİRBAŞ", new[] { "makine/envanter", "makine/teslim", "makine/zimmetler", "makine/bakim" }),
            ("MALZEME VE DEPO", new[] { "stok/urunler", "stok/durum", "stok/hareketler", "stok/talepler", "stok/satinalma" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/hesaplar", "muhasebe/hareketler" }),
            ("GENEL", GenelSon),
        },

        ["atolye"] = new[]
        {
            ("", new[] { "genel" }),
            ("ÜRETİM", new[] { "atolye/siparisler", "atolye/isemirleri" }),
            ("STOK VE DEPO", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler", "stok/talepler", "stok/satinalma" }),
            ("PERSONEL VE İŞÇİLİK", new[] { "personel/liste", "personel/atama", "personel/calisma", "personel/puantaj", "personel/hesaplar", "personel/masraflar", "personel/hesabim", "personel/gelisim" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler" }),
            ("GENEL", GenelSon),
        },

        // İhale firması: teklif/metraj/hakediş ve poz kütüphanesi.
        ["ihale"] = new[]
        {
            ("", new[] { "genel" }),
            ("TEKLİF", new[] { "ihale/liste", "ihale/metraj", "ihale/ym" }),
            ("KÜTÜPHANE", new[] { "ihale/poz", "ihale/analiz" }),
            ("SÖZLEŞME", new[] { "ihale/hakedis" }),
            ("GENEL", new[] { "sirket/organizasyon", "patron", "karar", "operasyon", "operasyon/teslimat",
                              "operasyon/filo", "operasyon/lot", "otomasyon", "akilli", "raporlar", "ai",
                              "gorevler", "kurum/duyurular", "kurum/bilgi", "kurum/benim", "bildirimler",
                              "islem-gecmisi", "ayarlar" }),
        },

        // Otel / pansiyon / apart — konaklama menüsü.
        ["otel"] = Konaklama,
        ["pansiyon"] = Konaklama,
        ["apart"] = Konaklama,

        // Kuaför / berber / güzellik.
        ["kuafor"] = new[]
        {
            ("", new[] { "genel" }),
            ("RANDEVU", new[] { "randevu/takvim", "randevu/tanim" }),
            ("ÜYELİK VE PAKET", new[] { "uyelik" }),
            ("STOK", new[] { "stok/urunler", "stok/durum", "stok/kritik" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Spor / fitness / pilates.
        ["spor"] = new[]
        {
            ("", new[] { "genel" }),
            ("ÜYELİK", new[] { "uyelik" }),
            ("DERS VE RANDEVU", new[] { "randevu/takvim", "randevu/tanim" }),
            ("STOK", new[] { "stok/urunler", "stok/durum" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Kurslar: gruplar, yoklama ve taksit.
        ["egitim"] = new[]
        {
            ("", new[] { "genel" }),
            ("EĞİTİM", new[] { "kurs/gruplar", "kurs/taksitler" }),
            ("RANDEVU", new[] { "randevu/takvim", "randevu/tanim" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Oto yıkama — randevu + araçlar, üyelik/abonelik, stok (deterjan).
        ["oto_yikama"] = new[]
        {
            ("", new[] { "genel" }),
            ("İŞLEMLER", new[] { "randevu/takvim", "randevu/araclar", "randevu/tanim" }),
            ("ABONELİK", new[] { "uyelik" }),
            ("STOK", new[] { "stok/urunler", "stok/durum", "stok/kritik" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Araç kiralama — kiralama sözleşmeleri.
        ["arac_kiralama"] = new[]
        {
            ("", new[] { "genel" }),
            ("KİRALAMA", new[] { "kira/sozlesmeler" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin" }),
            ("GENEL", GenelSon),
        },

        // Web / dijital medya ajansı — sayfa/SEO + ürün + CRM.
        ["web_yonetim"] = new[]
        {
            ("", new[] { "genel" }),
            ("WEB SİTESİ", new[] { "web/sayfalar" }),
            ("ÜRÜN", new[] { "stok/urunler", "stok/durum" }),
            ("MÜŞTERİ", new[] { "muhasebe/crm", "muhasebe/cariler" }),
            ("GENEL", GenelSon),
        },

        // E-ticaret mağazası — sipariş ve kargo, ürün ve stok.
        ["eticaret"] = new[]
        {
            ("", new[] { "genel" }),
            ("SİPARİŞ VE KARGO", new[] { "eticaret/siparisler" }),
            ("ÜRÜN VE STOK", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler", "stok/satinalma", "pos/varyant" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar", "muhasebe/karlilik" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin" }),
            ("GENEL", GenelSon),
        },

        // Organizasyon / etkinlik firması.
        ["etkinlik"] = new[]
        {
            ("", new[] { "genel" }),
            ("ETKİNLİK", new[] { "etkinlik/liste", "muhasebe/crm" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/vade", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("DEPO VE MALZEME", new[] { "stok/urunler", "stok/durum" }),
            ("PERSONEL", new[] { "personel/liste", "personel/puantaj", "personel/izin", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Tekstil / konfeksiyon / çanta — model üretimi menüsü.
        ["tekstil"] = ModelMenu,
        ["canta"] = ModelMenu,

        // Toptancı / dağıtıcı / bayi — bayi siparişleri + vadeli finans.
        ["toptan"] = new[]
        {
            ("", new[] { "genel" }),
            ("BAYİ VE SİPARİŞ", new[] { "toptan/siparisler", "muhasebe/crm" }),
            ("STOK VE DEPO", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler", "stok/talepler", "stok/satinalma" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/vade", "muhasebe/ceksenet", "muhasebe/hareketler", "muhasebe/hesaplar", "muhasebe/finans" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Tarım — tarla/ekim, girdi ve ürün, makine.
        ["tarim"] = new[]
        {
            ("", new[] { "genel" }),
            ("TARLA VE EKİM", new[] { "tarim/ekimler" }),
            ("GİRDİ VE ÜRÜN", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler", "stok/satinalma" }),
            ("MAKİNE", new[] { "makine/envanter", "makine/bakim" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/puantaj", "personel/izin", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Hayvancılık — sürü, yem ve malzeme, makine.
        ["hayvancilik"] = new[]
        {
            ("", new[] { "genel" }),
            ("SÜRÜ", new[] { "hayvan/suru" }),
            ("YEM VE MALZEME", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler", "stok/satinalma" }),
            ("MAKİNE", new[] { "makine/envanter", "makine/bakim" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/puantaj", "personel/izin", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Emlak danışmanlığı — portföy + müşteri talepleri.
        ["emlak"] = new[]
        {
            ("", new[] { "genel" }),
            ("EMLAK", new[] { "emlak/portfoy", "emlak/talepler" }),
            ("MÜŞTERİ", new[] { "muhasebe/crm", "muhasebe/cariler" }),
            ("FİNANS", new[] { "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Nakliye / kargo — sefer ve araç filosu.
        ["lojistik"] = new[]
        {
            ("", new[] { "genel" }),
            ("SEFER", new[] { "sefer/liste", "sefer/transfer" }),
            ("ARAÇ VE FİLO", new[] { "operasyon/filo", "makine/envanter", "makine/bakim" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin", "personel/puantaj", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Havalimanı transfer — sefer motorunu kullanır.
        ["transfer"] = new[]
        {
            ("", new[] { "genel" }),
            ("TRANSFER", new[] { "sefer/transfer", "sefer/liste" }),
            ("ARAÇ VE FİLO", new[] { "operasyon/filo", "makine/envanter", "makine/bakim" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin" }),
            ("GENEL", GenelSon),
        },

        // Perakende / hırdavat / nalbur — mağaza merkezli.
        ["perakende"] = MagazaMenu,
        ["nalbur"] = MagazaMenu,

        // Turizm acentesi / turoperatör.
        ["turizm"] = TurMenu,
        ["umre"] = TurMenu,
        ["tur"] = TurMenu,

        // Teknik servis — servis kayıtları ve parça stoğu.
        ["servis"] = new[]
        {
            ("", new[] { "genel" }),
            ("SERVİS", new[] { "servis/kayitlar" }),
            ("STOK VE PARÇA", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/satinalma" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin" }),
            ("GENEL", GenelSon),
        },

        // Oto servis / kaportacı / boya atölyesi — randevu + araçlar dahil.
        ["oto_servis"] = new[]
        {
            ("", new[] { "genel" }),
            ("SERVİS", new[] { "servis/kayitlar", "randevu/takvim", "randevu/araclar" }),
            ("STOK VE PARÇA", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/satinalma" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin" }),
            ("GENEL", GenelSon),
        },

        // Restoran / kafe / pastane / catering.
        ["restoran"] = YemekMenu,
        ["kafe"] = YemekMenu,
        ["pastane"] = YemekMenu,
        ["catering"] = YemekMenu,

        // Danışmanlık / mimarlık / mühendislik — proje sayfaları açık.
        ["danismanlik"] = DanismanlikMenu,
        ["mimarlik"] = DanismanlikMenu,
        ["muhendislik"] = DanismanlikMenu,

        // Satış + CRM odaklı hizmet firması.
        ["satis_crm"] = new[]
        {
            ("", new[] { "genel" }),
            ("SATIŞ VE MÜŞTERİ", new[] { "muhasebe/crm", "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/vade" }),
            ("STOK", new[] { "stok/urunler", "stok/durum" }),
            ("FİNANS", new[] { "muhasebe/hareketler", "muhasebe/hesaplar", "muhasebe/karlilik" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin" }),
            ("GENEL", GenelSon),
        },

        // İnşaat firması — şantiye, teklif/hakediş, makine ve malzeme.
        ["insaat_firma"] = new[]
        {
            ("", new[] { "genel" }),
            ("ŞANTİYE", new[] { "santiye/liste", "santiye/operasyon" }),
            ("TEKLİF VE HAKEDİŞ", new[] { "ihale/liste", "ihale/metraj", "ihale/hakedis", "ihale/poz", "ihale/analiz" }),
            ("PERSONEL", new[] { "personel/liste", "personel/atama", "personel/puantaj", "personel/calisma", "personel/izin", "personel/hesaplar", "personel/masraflar" }),
            ("MAKİNE VE DEMİRBAŞ", new[] { "makine/envanter", "makine/teslim", "makine/zimmetler", "makine/bakim" }),
            ("MALZEME VE DEPO", new[] { "stok/urunler", "stok/durum", "stok/hareketler", "stok/talepler", "stok/satinalma" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Elektrik-tesisat / mekanik — taahhüt menüsü.
        ["elektrik"] = TaahhutMenu,
        ["mekanik"] = TaahhutMenu,

        // Temizlik firması — sözleşmeli müşteriler, iş planı, malzeme.
        ["temizlik"] = new[]
        {
            ("", new[] { "genel" }),
            ("İŞ PLANI", new[] { "randevu/takvim", "randevu/tanim" }),
            ("SÖZLEŞMELİ MÜŞTERİ", new[] { "uyelik" }),
            ("MALZEME", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/satinalma" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler", "muhasebe/hesaplar" }),
            ("PERSONEL", new[] { "personel/liste", "personel/izin", "personel/puantaj", "personel/hesaplar" }),
            ("GENEL", GenelSon),
        },

        // Kişisel mod — bu bir işletme değil. Genel işletme menüleri (Patron, Operasyon, Duyurular,
        // Bilgi bankası…) hiçbirine uymaz; bunun yerine para ve yaşam yönetimi sayfaları gösterilir.
        ["kisisel"] = new[]
        {
            ("", new[] { "genel" }),
            ("PARA", new[] { "kisisel/islemler", "kisisel/hesaplar" }),
            ("PLAN", new[] { "kisisel/butce", "kisisel/borclar", "kisisel/hedefler", "kisisel/faturalar" }),
            ("KAYITLAR", new[] { "kisisel/belgeler", "kisisel/varliklar", "kisisel/raporlar" }),
            ("GENEL", new[] { "gorevler", "ai", "bildirimler", "ayarlar" }),
        },

        // Kurumsal mod — birden çok şube / departman / maliyet merkezi. Birimleri yan yana koyar,
        // bütçe/sapma, kadro, yönetici panosu, birim erişimi ve konsolidasyon sağlar.
        ["kurumsal"] = new[]
        {
            ("", new[] { "genel" }),
            ("KURUM", new[] { "kurumsal/pano", "kurumsal/birimler", "kurumsal/butce", "kurumsal/kadro",
                              "kurumsal/erisim", "kurumsal/konsolide", "sirket/organizasyon" }),
            ("FİNANS", new[] { "muhasebe/hesaplar", "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler",
                               "muhasebe/vade", "muhasebe/finans", "muhasebe/crm", "muhasebe/karlilik" }),
            ("SATIN ALMA VE STOK", new[] { "stok/talepler", "stok/satinalma", "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler" }),
            ("PERSONEL", new[] { "personel/liste", "personel/atama", "personel/puantaj", "personel/calisma", "personel/izin",
                                 "personel/hesaplar", "personel/masraflar", "personel/gelisim" }),
            ("PROJE VE VARLIK", new[] { "proje/liste", "santiye/liste", "makine/envanter", "makine/bakim" }),
            ("GENEL", GenelSon),
        },

        // Depo yönetimi — stok ve depo odaklı.
        ["depo"] = new[]
        {
            ("", new[] { "genel" }),
            ("STOK VE DEPO", new[] { "stok/urunler", "stok/durum", "stok/kritik", "stok/hareketler", "stok/talepler", "stok/satinalma" }),
            ("FİNANS", new[] { "muhasebe/cariler", "muhasebe/belgeler", "muhasebe/hareketler" }),
            ("GENEL", GenelSon),
        },
    };

    /// <summary>
    /// Performs a linear FirstOrDefault scan of Hepsi, so each call costs time in proportion to the
    /// number of records. It compares keys with string ==, which is ordinal and case-sensitive. For
    /// example, Bul("muhasebe/vade") passes genel and four muhasebe records and returns the sixth
    /// record, while Bul("Muhasebe/vade") matches nothing. When no record matches, it returns
    /// FirstOrDefault's default value for EkranKaydi. That default is also the result for any key
    /// that a menu lists but Hepsi lacks.
    /// </summary>
    public static EkranKaydi? Bul(string anahtar)
        => Hepsi.FirstOrDefault(x => x.Anahtar == anahtar);
}
