/*
 * Declares every permission as an "area.action" string and, in Liste, pairs each with a Turkish
 * label and the Modul code it belongs to; an empty module means the permission stands outside
 * every module. VarsayilanRoller gives preset roles as one comma-joined string of these codes,
 * with the first role holding "*" instead of a list, so no code may contain a comma. A code's
 * first segment is often not its module code (puantaj, hakedis, kurs, pos, sefer, kira and
 * others), so the module has to be taken from Liste, not from splitting the code.
 */
namespace WelvoLia.Core.Guvenlik;

/// <summary>
/// Yetki kodu → modül. Sabit + liste olarak burada; veritabanı yalnız "hangi rolde hangisi
/// var" ve "hangi firmada hangi modül açık" ilişkisini tutar.
/// Yeni yetki eklerken hem buraya hem VarsayilanRoller'e eklenmeli.
/// </summary>
public static class Yetki
{
    /// <summary>
    /// Read access to pre-accounting; besides "*", the Muhasebe, Salt okunur, Mali müşavir and
    /// Finans müdürü presets carry it.
    /// </summary>
    public const string MuhasebeGor = "muhasebe.gor";
    public const string MuhasebeYaz = "muhasebe.yaz";
    /// <summary>
    /// Cancelling documents and movements is in no preset list other than Muhasebe, which keeps it
    /// away from Finans müdürü even though that role may write.
    /// </summary>
    public const string MuhasebeIptal = "muhasebe.iptal";
    public const string PersonelGor = "personel.gor";
    public const string PersonelYaz = "personel.yaz";
    /// <summary>
    /// Seeing and entering wages is split from PersonelGor; only the Muhasebe and Mali müşavir
    /// presets have both.
    /// </summary>
    public const string PersonelUcret = "personel.ucret";
    /// <summary>
    /// The prefix "puantaj" is not a module code; Liste files both timesheet permissions under
    /// Modul.Personel. PuantajYaz sits in the Puantaj sorumlusu, Şantiye sorumlusu and Konaklama
    /// yöneticisi presets.
    /// </summary>
    public const string PuantajGor = "puantaj.gor";
    public const string PuantajYaz = "puantaj.yaz";
    /// <summary>
    /// These are three-segment codes whose first segment, "personel", is the owning module. Mali
    /// müşavir gets read access only, while Muhasebe gets read, write and PersonelMasrafOnay.
    /// </summary>
    public const string PersonelFinansGor = "personel.finans.gor";
    public const string PersonelFinansYaz = "personel.finans.yaz";
    public const string PersonelMasrafOnay = "personel.masraf.onay";
    /// <summary>
    /// StokYaz is preset only for the Depo / stok and Atölye roles, while five presets can read
    /// stock.
    /// </summary>
    public const string StokGor = "stok.gor";
    public const string StokYaz = "stok.yaz";
    /// <summary>
    /// AtolyeYaz appears only in the Atölye sorumlusu preset; Salt okunur adds read access.
    /// </summary>
    public const string AtolyeGor = "atolye.gor";
    public const string AtolyeYaz = "atolye.yaz";
    /// <summary>
    /// MakineYaz is preset only for Depo / stok sorumlusu; Şantiye sorumlusu and Salt okunur can
    /// read.
    /// </summary>
    public const string MakineGor = "makine.gor";
    public const string MakineYaz = "makine.yaz";
    /// <summary>
    /// SantiyeYaz is preset only for Şantiye sorumlusu. SantiyeMaliyet, the profit and loss view,
    /// goes to Muhasebe and Mali müşavir.
    /// </summary>
    public const string SantiyeGor = "santiye.gor";
    public const string SantiyeYaz = "santiye.yaz";
    public const string SantiyeMaliyet = "santiye.maliyet";

    /// <summary>
    /// Reports, like the export and admin codes further down, map to an empty module in Liste.
    /// Every comma-list preset except Resepsiyon, Kat hizmetleri and Şube / birim müdürü lists
    /// RaporGor.
    /// </summary>
    public const string RaporGor = "rapor.gor";
    /// <summary>
    /// The code is "disa.aktar" although the constant is Disa. Atölye sorumlusu, Şantiye sorumlusu
    /// and Salt okunur get reports but not export.
    /// </summary>
    public const string Disa = "disa.aktar";
    /// <summary>
    /// IhaleGor's label excludes bid amounts; those sit behind IhaleFiyat, which the İhale / teklif
    /// preset holds together with IhaleYaz and PozYonet.
    /// </summary>
    public const string IhaleGor = "ihale.gor";
    public const string IhaleYaz = "ihale.yaz";
    public const string IhaleFiyat = "ihale.fiyat";      // keşif birim fiyatı, teklif tutarı
    /// <summary>
    /// The hakediş and poz codes carry their own prefixes but belong to Modul.Ihale. HakedisOnay is
    /// in no comma-list preset, so only "*" includes it.
    /// </summary>
    public const string HakedisYaz = "hakedis.yaz";
    public const string HakedisOnay = "hakedis.onay";    // onaylanan değiştirilemez
    public const string PozYonet = "poz.yonet";
    /// <summary>
    /// Resepsiyon gets viewing, reservations, payments and housekeeping. KonaklamaFiyat and
    /// KonaklamaGider are preset only for Konaklama yöneticisi.
    /// </summary>
    public const string KonaklamaGor = "konaklama.gor";
    public const string RezervasyonYaz = "rezervasyon.yaz"; // giriş/çıkış dahil
    public const string KonaklamaTahsilat = "konaklama.tahsilat";
    public const string KonaklamaFiyat = "konaklama.fiyat"; // fiyat dönemi, sezon, indirim
    public const string KonaklamaGider = "konaklama.gider"; // gider ve gelir raporları
    /// <summary>
    /// The code "kat.hizmet" belongs to Modul.Konaklama; the Kat hizmetleri preset pairs it with
    /// KonaklamaGor alone.
    /// </summary>
    public const string KatHizmetleri = "kat.hizmet";
    /// <summary>
    /// From Randevu through Kisisel, no comma-list preset grants anything, so the shown presets
    /// reach these codes only through "*".
    /// </summary>
    public const string RandevuGor = "randevu.gor";
    public const string RandevuYaz = "randevu.yaz";
    /// <summary>
    /// HizmetYonet ("hizmet.yonet") maps to Modul.Randevu.
    /// </summary>
    public const string HizmetYonet = "hizmet.yonet";
    public const string UyelikGor = "uyelik.gor";
    public const string UyelikYaz = "uyelik.yaz";
    /// <summary>
    /// The kurs codes map to Modul.Egitim, whose value is "egitim".
    /// </summary>
    public const string KursGor = "kurs.gor";
    public const string KursYaz = "kurs.yaz";
    public const string KursTahsilat = "kurs.tahsilat";
    /// <summary>
    /// Adisyon separates daily use (AdisyonYaz) from taking payment (AdisyonKasa) and from voiding
    /// or treating items (AdisyonIptal); "menu.yonet" also maps to Modul.Adisyon.
    /// </summary>
    public const string AdisyonGor = "adisyon.gor";
    public const string AdisyonYaz = "adisyon.yaz";
    public const string AdisyonKasa = "adisyon.kasa";     // ödeme alır, kapatır
    public const string AdisyonIptal = "adisyon.iptal";   // kalem ve adisyon iptali, ikram
    public const string MenuYonet = "menu.yonet";
    /// <summary>
    /// The prefix "pos" belongs to Modul.Perakende ("perakende"); the constants PosSatisYap and
    /// PosIadeYap carry the codes "pos.satis" and "pos.iade".
    /// </summary>
    public const string PosGor = "pos.gor";
    public const string PosSatisYap = "pos.satis";
    public const string PosIadeYap = "pos.iade";
    public const string VaryantYonet = "varyant.yonet";
    public const string PosKampanya = "pos.kampanya";
    /// <summary>
    /// The tour codes map to Modul.TurKafile, whose value "tur" equals this prefix.
    /// </summary>
    public const string TurGor = "tur.gor";
    public const string TurYaz = "tur.yaz";
    public const string TurFiyat = "tur.fiyat";             // program, fiyat, indirim, kesinleştir
    /// <summary>
    /// The prefix "servis" equals the value of Modul.TeknikServis.
    /// </summary>
    public const string ServisGor = "servis.gor";
    public const string ServisYaz = "servis.yaz";
    public const string ServisTeslim = "servis.teslim";    // teslim, ücret, iptal
    /// <summary>
    /// The prefix "web" equals the value of Modul.WebYonetim; publishing is split off into
    /// WebYayin.
    /// </summary>
    public const string WebGor = "web.gor";
    public const string WebYaz = "web.yaz";
    public const string WebYayin = "web.yayin";            // yayınla / kaldır
    /// <summary>
    /// Channel and commission set-up sits behind EticaretKanal, so EticaretYaz can enter orders
    /// without touching it.
    /// </summary>
    public const string EticaretGor = "eticaret.gor";
    public const string EticaretYaz = "eticaret.yaz";
    public const string EticaretKanal = "eticaret.kanal";   // kanal ve komisyon tanımı
    /// <summary>
    /// EtkinlikFiyat carries sale and cost prices and profitability, apart from EtkinlikYaz.
    /// </summary>
    public const string EtkinlikGor = "etkinlik.gor";
    public const string EtkinlikYaz = "etkinlik.yaz";
    public const string EtkinlikFiyat = "etkinlik.fiyat";
    /// <summary>
    /// The prefix "model" equals the value of Modul.ModelUretim.
    /// </summary>
    public const string ModelGor = "model.gor";
    public const string ModelYaz = "model.yaz";
    public const string ModelMaliyet = "model.maliyet";
    /// <summary>
    /// The Toptan codes use the module value as their prefix; per its Liste label, ToptanFiyat also
    /// covers approving a risk-limit overrun.
    /// </summary>
    public const string ToptanGor = "toptan.gor";
    public const string ToptanYaz = "toptan.yaz";
    public const string ToptanFiyat = "toptan.fiyat";       // fiyat listesi ve serbest fiyat
    /// <summary>
    /// TarimMaliyet holds the planting cost and yield report, kept apart from TarimYaz.
    /// </summary>
    public const string TarimGor = "tarim.gor";
    public const string TarimYaz = "tarim.yaz";
    public const string TarimMaliyet = "tarim.maliyet";
    /// <summary>
    /// Livestock has only read and write codes, with no cost or price code.
    /// </summary>
    public const string HayvanGor = "hayvan.gor";
    public const string HayvanYaz = "hayvan.yaz";
    /// <summary>
    /// EmlakKomisyon closes deals, so recording listings with EmlakYaz does not allow closing them.
    /// </summary>
    public const string EmlakGor = "emlak.gor";
    public const string EmlakYaz = "emlak.yaz";
    public const string EmlakKomisyon = "emlak.komisyon";   // işlem kapatır, komisyon raporu
    /// <summary>
    /// The prefix "sefer" maps to Modul.Lojistik and is not a module of its own.
    /// </summary>
    public const string SeferGor = "sefer.gor";
    public const string SeferYaz = "sefer.yaz";
    public const string SeferFiyat = "sefer.fiyat";         // navlun ve fiyat
    /// <summary>
    /// The prefix "kira" differs from the module value "kiralama", so splitting the code would not
    /// find the module.
    /// </summary>
    public const string KiraGor = "kira.gor";
    public const string KiraYaz = "kira.yaz";
    public const string KiraFiyat = "kira.fiyat";           // fiyat tabloları ve tanımlar
    /// <summary>
    /// ProjeGor covers all projects; "zaman.gir" is the separate code for entering one's own hours
    /// and maps to Modul.Proje.
    /// </summary>
    public const string ProjeGor = "proje.gor";
    public const string ProjeYonet = "proje.yonet";         // proje, ekip, aşama, ücret tanımı
    public const string ZamanGir = "zaman.gir";             // kendi saatini girer
    public const string ProjeFatura = "proje.fatura";       // saat / aşama faturalar
    /// <summary>
    /// KisiselBelge guards the document vault separately from KisiselYaz.
    /// </summary>
    public const string KisiselGor = "kisisel.gor";
    public const string KisiselYaz = "kisisel.yaz";
    public const string KisiselBelge = "kisisel.belge";
    /// <summary>
    /// Şube / birim müdürü gets only KurumsalGor. Finans müdürü adds KurumsalFinans and
    /// KurumsalKonsolide but not KurumsalYonet, which neither preset has.
    /// </summary>
    public const string KurumsalGor = "kurumsal.gor";       // yönetici panosu, birim raporları
    public const string KurumsalYonet = "kurumsal.yonet";   // birim kapsamı, plan, maliyet merkezi
    public const string KurumsalFinans = "kurumsal.finans"; // birim bütçeleri + alacak/borç
    public const string KurumsalKonsolide = "kurumsal.konsolide"; // bütün birimler + konsolidasyon
    /// <summary>
    /// These are administrative codes, each with an empty module in Liste and none in a comma-list
    /// preset, so only "*" grants them.
    /// </summary>
    public const string KullaniciYonet = "kullanici.yonet";
    public const string AyarYonet = "ayar.yonet";
    public const string DonemKilidi = "donem.kilit";
    /// <summary>
    /// The code "yedek" has no dot, unlike every other code here.
    /// </summary>
    public const string Yedek = "yedek";
    public const string IslemGecmisi = "islem.gecmis";

    /// <summary>Kod → açıklama → modül.</summary>
    public static readonly (string Kod, string Ad, string Modul)[] Liste =
    {
        (MuhasebeGor, "Ön muhasebe: görüntüleme", Modul.Muhasebe),
        (MuhasebeYaz, "Ön muhasebe: belge, cari, tahsilat/ödeme kaydı", Modul.Muhasebe),
        (MuhasebeIptal, "Ön muhasebe: belge / hareket iptali", Modul.Muhasebe),
        (PersonelGor, "Personel: görüntüleme", Modul.Personel),
        (PersonelYaz, "Personel: kart ve izin kaydı", Modul.Personel),
        (PersonelUcret, "Personel: ücret ve işçilik maliyeti görme / girme", Modul.Personel),
        (PersonelFinansGor, "Personel finansı: avans, masraf ve personel hesaplarını görme", Modul.Personel),
        (PersonelFinansYaz, "Personel finansı: avans, masraf, ödeme ve mahsup kaydı", Modul.Personel),
        (PersonelMasrafOnay, "Personel finansı: masraf onaylama / reddetme", Modul.Personel),
        (PuantajGor, "Puantaj: görüntüleme", Modul.Personel),
        (PuantajYaz, "Puantaj: kayıt girme", Modul.Personel),
        (StokGor, "Stok: görüntüleme", Modul.Stok),
        (StokYaz, "Stok: ürün ve hareket kaydı", Modul.Stok),
        (AtolyeGor, "Atölye / sipariş: görüntüleme", Modul.Atolye),
        (AtolyeYaz, "Atölye / sipariş: kayıt ve üretim işlemleri", Modul.Atolye),
        (MakineGor, "Makine envanteri: görüntüleme", Modul.Makine),
        (MakineYaz, "Makine envanteri: teslim, iade, devir, bakım", Modul.Makine),
        (IhaleGor, "İhale: görüntüleme (teklif tutarları hariç)", Modul.Ihale),
        (IhaleFiyat, "İhale: teklif fiyatlarını ve maliyet analizlerini görme / girme", Modul.Ihale),
        (IhaleYaz, "İhale: ihale, dosya, kalem, metraj kaydı", Modul.Ihale),
        (PozYonet, "İhale: poz kütüphanesi ve analiz yönetimi", Modul.Ihale),
        (HakedisYaz, "Hakediş: sözleşme ve hakediş hazırlama", Modul.Ihale),
        (HakedisOnay, "Hakediş: onaylama (onaylanan değiştirilemez)", Modul.Ihale),
        (KonaklamaGor, "Konaklama: takvim, rezervasyon ve misafir görüntüleme", Modul.Konaklama),
        (RezervasyonYaz, "Konaklama: rezervasyon, giriş / çıkış, misafir kaydı", Modul.Konaklama),
        (KonaklamaTahsilat, "Konaklama: tahsilat ve ek hizmet (folyo)", Modul.Konaklama),
        (KonaklamaFiyat, "Konaklama: oda / birim tanımı, fiyat dönemleri, indirim", Modul.Konaklama),
        (KonaklamaGider, "Konaklama: gider kaydı ve gelir raporları", Modul.Konaklama),
        (KatHizmetleri, "Konaklama: kat hizmetleri (temizlik / bakım durumu)", Modul.Konaklama),
        (RandevuGor, "Randevu: takvim ve geçmiş görüntüleme", Modul.Randevu),
        (RandevuYaz, "Randevu: randevu açma, geldi / tamamlandı / iptal", Modul.Randevu),
        (HizmetYonet, "Randevu: hizmet, fiyat ve kaynak (personel / oda) tanımı", Modul.Randevu),
        (UyelikGor, "Üyelik: üye ve paket görüntüleme", Modul.Uyelik),
        (UyelikYaz, "Üyelik: satış, giriş, dondurma, paket tanımı", Modul.Uyelik),
        (KursGor, "Eğitim: grup, öğrenci, yoklama görüntüleme", Modul.Egitim),
        (KursYaz, "Eğitim: grup açma, kayıt, yoklama", Modul.Egitim),
        (KursTahsilat, "Eğitim: taksit tahsilatı", Modul.Egitim),
        (AdisyonGor, "Adisyon: masa ve adisyon görüntüleme, mutfak ekranı", Modul.Adisyon),
        (AdisyonYaz, "Adisyon: açma, sipariş ekleme, mutfak durumu", Modul.Adisyon),
        (AdisyonKasa, "Adisyon: ödeme alma, indirim, kapatma", Modul.Adisyon),
        (AdisyonIptal, "Adisyon: kalem iptali, ikram, adisyon iptali", Modul.Adisyon),
        (MenuYonet, "Adisyon: menü, fiyat, reçete ve masa tanımı", Modul.Adisyon),
        (PosGor, "Perakende: satışlar, gün sonu, varyant matrisi", Modul.Perakende),
        (PosSatisYap, "Perakende: kasada satış", Modul.Perakende),
        (PosIadeYap, "Perakende: müşteri iadesi", Modul.Perakende),
        (VaryantYonet, "Perakende: varyant (renk / beden) oluşturma", Modul.Perakende),
        (PosKampanya, "Perakende: kampanya ve müşteri puanı (sadakat) ayarı", Modul.Perakende),
        (TurGor, "Tur: programlar, rezervasyonlar, yolcu listesi", Modul.TurKafile),
        (TurYaz, "Tur: rezervasyon, katılımcı, oda ve evrak", Modul.TurKafile),
        (TurFiyat, "Tur: program, fiyat, indirim, kesinleştirme", Modul.TurKafile),
        (ServisGor, "Teknik servis: kayıtlar, cihazlar, durum", Modul.TeknikServis),
        (ServisYaz, "Teknik servis: kabul, teşhis, işçilik / parça, durum", Modul.TeknikServis),
        (ServisTeslim, "Teknik servis: teslim, ücret, iptal", Modul.TeknikServis),
        (WebGor, "Web sitesi: sayfa ve SEO görme", Modul.WebYonetim),
        (WebYaz, "Web sitesi: sayfa, yönlendirme, ürün düzenleme", Modul.WebYonetim),
        (WebYayin, "Web sitesi: yayınla / kaldır", Modul.WebYonetim),
        (EticaretGor, "E-ticaret: sipariş görme", Modul.Eticaret),
        (EticaretYaz, "E-ticaret: sipariş girişi, kargo, iade, hakediş", Modul.Eticaret),
        (EticaretKanal, "E-ticaret: kanal ve komisyon tanımı, kârlılık", Modul.Eticaret),
        (EtkinlikGor, "Etkinlik: takvim, kalem, plan görme", Modul.Etkinlik),
        (EtkinlikYaz, "Etkinlik: kayıt, görev, tahsilat, sipariş", Modul.Etkinlik),
        (EtkinlikFiyat, "Etkinlik: satış / maliyet fiyatı, ödeme planı, kârlılık", Modul.Etkinlik),
        (ModelGor, "Model üretimi: model ve imalat emri görme", Modul.ModelUretim),
        (ModelYaz, "Model üretimi: model, emir, kesim, fason, bitmiş ürün kaydı", Modul.ModelUretim),
        (ModelMaliyet, "Model üretimi: maliyet ve hedef maliyet", Modul.ModelUretim),
        (ToptanGor, "Toptan: sipariş, sevk, bayi görme", Modul.Toptan),
        (ToptanYaz, "Toptan: sipariş alma, onay, sevk", Modul.Toptan),
        (ToptanFiyat, "Toptan: fiyat listesi, bayi koşulu, elle fiyat / iskonto, risk aşımı onayı", Modul.Toptan),
        (TarimGor, "Tarım: tarla, ekim, işlem ve hasat görme", Modul.Tarim),
        (TarimYaz, "Tarım: tarla, ekim, işlem, hasat kaydı", Modul.Tarim),
        (TarimMaliyet, "Tarım: ekim maliyeti ve verim raporu", Modul.Tarim),
        (HayvanGor, "Hayvancılık: sürü, olay ve süt kayıtlarını görme", Modul.Hayvan),
        (HayvanYaz, "Hayvancılık: hayvan, olay, süt, satış / çıkış kaydı", Modul.Hayvan),
        (EmlakGor, "Emlak: portföy, talep ve gösterim görüntüleme", Modul.Emlak),
        (EmlakYaz, "Emlak: portföy, talep, gösterim kaydı", Modul.Emlak),
        (EmlakKomisyon, "Emlak: işlem kapanışı, komisyon ve rapor", Modul.Emlak),
        (SeferGor, "Lojistik: sefer, yük ve transfer görüntüleme", Modul.Lojistik),
        (SeferYaz, "Lojistik: sefer açma, yola çıkış, teslim, masraf", Modul.Lojistik),
        (SeferFiyat, "Lojistik: navlun / transfer ücreti ve kârlılık", Modul.Lojistik),
        (KiraGor, "Kiralama: birimler, takvim, sözleşmeler", Modul.Kiralama),
        (KiraYaz, "Kiralama: rezervasyon, çıkış, dönüş", Modul.Kiralama),
        (KiraFiyat, "Kiralama: fiyat, birim tanımı, indirim, hasar bedeli", Modul.Kiralama),
        (ProjeGor, "Proje: bütün projeler, saatler ve kârlılık", Modul.Proje),
        (ProjeYonet, "Proje: proje, ekip, aşama, ücret tanımı", Modul.Proje),
        (ZamanGir, "Proje: kendi çalışma saatini girme", Modul.Proje),
        (ProjeFatura, "Proje: saat / aşama faturalama", Modul.Proje),
        (SantiyeGor, "Şantiye: görüntüleme", Modul.Santiye),
        (SantiyeYaz, "Şantiye: kayıt ve işlem", Modul.Santiye),
        (SantiyeMaliyet, "Şantiye: maliyet / kâr-zarar görme", Modul.Santiye),
        (KisiselGor, "Kişisel: hesap, hareket, bütçe, borç, hedef, fatura görme", Modul.Kisisel),
        (KisiselYaz, "Kişisel: hareket, hesap, bütçe, borç, hedef, fatura kaydı", Modul.Kisisel),
        (KisiselBelge, "Kişisel: belge kasası", Modul.Kisisel),
        (KurumsalGor, "Kurum: yönetici panosu, birim raporları (kapsamı içinde)", Modul.Kurumsal),
        (KurumsalYonet, "Kurum: birim erişim kapsamı, kadro planı, maliyet merkezi", Modul.Kurumsal),
        (KurumsalFinans, "Kurum: birim bütçeleri, firma geneli alacak / borç", Modul.Kurumsal),
        (KurumsalKonsolide, "Kurum: bütün birimler + grup konsolidasyonu", Modul.Kurumsal),
        (RaporGor, "Raporlar", ""),
        (Disa, "Excel / PDF / CSV dışa aktarma", ""),
        (KullaniciYonet, "Kullanıcı ve rol yönetimi", ""),
        (AyarYonet, "Firma ayarları", ""),
        (DonemKilidi, "Dönem kilidi", ""),
        (Yedek, "Yedekleme ve geri yükleme", ""),
        (IslemGecmisi, "İşlem geçmişi", "")
    };

    /// <summary>"Firma yöneticisi" hep "*" (kısayol = tüm yetkiler) alır.</summary>
    public static readonly (string Ad, string Yetkiler)[] VarsayilanRoller =
    {
        ("Firma yöneticisi", "*"),
        ("Muhasebe", string.Join(',',
            MuhasebeGor, MuhasebeYaz, MuhasebeIptal, RaporGor, Disa,
            SantiyeGor, SantiyeMaliyet, PersonelGor, PersonelUcret, PuantajGor,
            PersonelFinansGor, PersonelFinansYaz, PersonelMasrafOnay)),
        ("Puantaj sorumlusu", string.Join(',',
            PersonelGor, PuantajGor, PuantajYaz, SantiyeGor, RaporGor, Disa)),
        ("Depo / stok sorumlusu", string.Join(',',
            StokGor, StokYaz, MakineGor, MakineYaz, PersonelGor, SantiyeGor, RaporGor, Disa)),
        ("Atölye sorumlusu", string.Join(',',
            AtolyeGor, AtolyeYaz, StokGor, StokYaz, PersonelGor, RaporGor)),
        ("Şantiye sorumlusu", string.Join(',',
            SantiyeGor, SantiyeYaz, PuantajGor, PuantajYaz, PersonelGor, MakineGor, StokGor, RaporGor)),
        ("Salt okunur", string.Join(',',
            MuhasebeGor, PersonelGor, PuantajGor, StokGor, AtolyeGor, MakineGor, SantiyeGor, RaporGor)),
        ("Mali müşavir", string.Join(',',
            MuhasebeGor, RaporGor, Disa, SantiyeGor, SantiyeMaliyet, PersonelGor, PersonelUcret, PuantajGor,
            PersonelFinansGor, StokGor)),
        ("İhale / teklif sorumlusu", string.Join(',',
            IhaleGor, IhaleYaz, IhaleFiyat, PozYonet, HakedisYaz, RaporGor, Disa)),
        ("Resepsiyon", string.Join(',',
            KonaklamaGor, RezervasyonYaz, KonaklamaTahsilat, KatHizmetleri)),
        ("Konaklama yöneticisi", string.Join(',',
            KonaklamaGor, RezervasyonYaz, KonaklamaTahsilat, KonaklamaFiyat, KonaklamaGider,
            KatHizmetleri, RaporGor, Disa, PersonelGor, PuantajGor, PuantajYaz)),
        ("Kat hizmetleri", string.Join(',', KonaklamaGor, KatHizmetleri)),
        ("Şube / birim müdürü", string.Join(',', KurumsalGor)),
        ("Finans müdürü", string.Join(',',
            KurumsalGor, KurumsalFinans, KurumsalKonsolide, MuhasebeGor, MuhasebeYaz, RaporGor, Disa))
    };
}
