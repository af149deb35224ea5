/*
 * Declares the shared enumerations for the organization, personnel, stock, reservation, field,
 * service, tender, personal-finance and expense modules. Every enum here takes implicit values, so
 * each member's integer is its zero-based position in the list. Reordering members or inserting
 * one in the middle renumbers every later member. Adding a member at the end keeps existing
 * values. Any stored or compared integer therefore depends on the order written here.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Organizasyon yapısı türü (sektör bağımsız).</summary>
public enum OrgTuru
{
    /// <summary>
    /// BagliSirket is 0, so an OrgTuru field that is never assigned reads as BagliSirket rather
    /// than as an empty value.
    /// </summary>
    BagliSirket,
    Sube,
    Departman,
    Lokasyon,
    Ekip,
    Bolge,
    MaliyetMerkezi,
    Grup,
    TuzelKisi
}

/// <summary>Kapsanan kişinin rolü.</summary>
public enum KapsamRolu
{
    /// <summary>
    /// Yonetici is 0, so a KapsamRolu left at its default reads as Yonetici.
    /// </summary>
    Yonetici,
    SubeMuduru,
    BolgeMuduru,
    DepartmanMuduru,
    ProjeMuduru,
    Finans,
    InsanKaynaklari,
    Denetci,
    Izleyici
}

/// <summary>
/// Values run Aylik = 0, Gunluk = 1, Saatlik = 2. ProjeUcretTuru is a separate type in which
/// Saatlik is 0 instead.
/// </summary>
public enum UcretTuru { Aylik, Gunluk, Saatlik }
public enum PersonelDurumu { Aktif, Izinde, Ayrildi }
public enum SantiyeDurumu { Planlandi, Aktif, Beklemede, Tamamlandi, Iptal }
public enum IzinTalepDurumu { Bekliyor, Onaylandi, Reddedildi, GeriCekildi }
/// <summary>
/// The eight codes run from Calisma = 0 to Diger = 7.
/// </summary>
public enum PuantajKoduTuru { Calisma, Izin, Rapor, Devamsiz, HaftaTatili, ResmiTatil, FazlaMesai, Diger }

// ---- Tip destekli ek modüller ----
public enum UrunTuru { HamMadde, YariMamul, Mamul, TicariUrun, SarfMalzemesi, SatisaHazir }
public enum KonumTuru { Depo, Atolye, Santiye, Servis, Diger }
/// <summary>
/// There are eleven members, from Acilis = 0 to TersKayit = 10. A new movement kind added after
/// TersKayit would take 11 and leave the others unchanged.
/// </summary>
public enum StokHareketTuru { Acilis, SatinAlmaGiris, UretimGiris, SatisCikis, UretimTuketim, Transfer, SayimDuzeltme, Iade, Fire, SantiyeTuketim, TersKayit }
public enum Periyot { Haftalik, Aylik, UcAylik, Yillik }
/// <summary>
/// Belirtilmedi is listed first, so it is 0 and is what a default-initialized SigortaDurumu holds.
/// </summary>
public enum SigortaDurumu { Belirtilmedi, Yapildi, Yapilmadi }
public enum MetrajTuru { Adet, Uzunluk, Alan, Hacim, Agirlik, Formul }
public enum EtkinlikDurumu { Teklif, Kesin, Yapildi, Iptal }

/// <summary>
/// If code compares these statuses with &lt; or &gt;, the declaration order decides the result. For
/// example, OnayBekliyor (0) &lt; Onaylandi (1) &lt; KismenTeslim (2) &lt; Tamamlandi (3), while
/// Reddedildi (4) and Iptal (5) rank above all of them.
/// </summary>
public enum SatinAlmaSiparisDurumu { OnayBekliyor, Onaylandi, KismenTeslim, Tamamlandi, Reddedildi, Iptal }
public enum ModelEmirDurumu { Planlandi, Uretimde, Bitti, Iptal }
public enum SiparisDurumu { Alindi, Uretimde, Hazir, TeslimEdildi, Iptal }
public enum FirsatAsamasi { Yeni, Gorusme, TeklifVerildi, Pazarlik, Kazanildi, Kaybedildi }

// ---- Rezervasyon modülleri ----
public enum OdaTipi { Tek, Cift, Uc, Dort }
public enum UyelikTuru { Sureli, Seansli, SureliSeansli }
public enum KiralikDurumu { Musait, Kirada, Bakimda, Pasif }
/// <summary>
/// Values run Opsiyon = 0, Onayli = 1, GirisYapildi = 2, CikisYapildi = 3, Iptal = 4, Gelmedi = 5.
/// </summary>
public enum RezervasyonDurumu { Opsiyon, Onayli, GirisYapildi, CikisYapildi, Iptal, Gelmedi }
public enum KiraDurumu { Rezerve, Aktif, Kapandi, Iptal }
public enum KursKayitDurumu { Aktif, Tamamladi, Ayrildi }
public enum UyelikDurumu { Aktif, Donduruldu, Bitti, Iptal }
public enum RandevuDurumu { Planlandi, Geldi, Tamamlandi, Gelmedi, Iptal }
public enum TurDurumu { Satista, Kapali, Tamamlandi, Iptal }
public enum TurRezDurumu { Opsiyon, Kesin, Iptal }
public enum VizeDurumu { Gerekmez, Bekliyor, Basvuruldu, Onaylandi, Reddedildi }

public enum EkimDurumu { Ekili, HasatEdildi, Iptal }
public enum SurecTuru { IseGiris, Ayrilis }
/// <summary>
/// KrediKarti is 1 here, but it is 2 in HesapTuru and 3 in KsHesapTuru. Matching across these types
/// must go by name, not by number.
/// </summary>
public enum TahsilatYontemi { Nakit, KrediKarti, Havale, Diger }

public enum IlanTuru { Satilik, Kiralik }
public enum PortfoyDurumu { Aktif, Opsiyonlu, Kapandi, Pasif }

// ---- Saha gerçek zamanlı ----
public enum SeferTipi { Yuk, Transfer }
public enum SeferDurumu { Planlandi, Yolda, Tamamlandi, Iptal }
public enum DurakDurumu { Bekliyor, Teslim, Sorunlu }
public enum TeslimatDurumu { Hazirlaniyor, Yolda, TeslimEdildi, Sorunlu, Iptal }
public enum WebSayfaDurumu { Taslak, Yayinda, Kaldirildi }
public enum TeklifIstegiDurumu { Acik, Kapandi, Iptal }
public enum EtSiparisDurumu { Yeni, Hazirlaniyor, Kargoda, Teslim, Iade, Iptal }
/// <summary>
/// KampanyaTuru has only two members: Yuzde = 0 and XAlYOde = 1.
/// </summary>
public enum KampanyaTuru { Yuzde, XAlYOde }
public enum MutabakatDurumu { Gonderildi, Mutabik, Itiraz }

public enum MutfakDurumu { Bekliyor, Hazirlaniyor, Hazir, Servis }

public enum TalepDurumu { Bekliyor, Onaylandi, SiparisVerildi, TeslimAlindi, Reddedildi, Iptal }

public enum EmlakTalepDurumu { Acik, Kapandi, Vazgecti }
public enum ToptanSiparisDurumu { Alindi, Onaylandi, KismiSevk, Sevkedildi, Iptal }

// ---- Teknik Servis ----
public enum IsEmriDurumu { Bekliyor, Planlandi, Uretimde, Kontrolde, Hazir, TeslimEdildi, Iptal }

// ---- Makine İkmal & Zimmet ----
/// <summary>Makine (alet) anlık durumu — sahadaki yeri/durumu.</summary>
public enum MakineDurumu { Depoda, Personelde, Santiyede, Atolyede, Bakimda, Arizali, Kayip, Hurda }
/// <summary>Makine zimmet/dolaşım hareketi — üzerinde tutulan kronoloji.</summary>
public enum MakineHareketTuru { Kayit, Cikis, Devir, Iade, BakimaGonderildi, BakimdanDondu, KonumDegisti, DurumDegisti, Duzeltme }
/// <summary>
/// Teshis (1) and OnayBekliyor (2) come before Onarimda (3), and Hazir (5) and TeslimEdildi (6)
/// come near the end.
/// </summary>
public enum ServisDurumu { Kabul, Teshis, OnayBekliyor, Onarimda, ParcaBekliyor, Hazir, TeslimEdildi, Iptal }
public enum ServisKalemTuru { Iscilik, Parca }

// ---- İhale ----
/// <summary>Kaynaktan aktarım lisansı.</summary>
public enum KaynakLisans { KullaniciAktardi, Izinli, Belirsiz, Ozel }

/// <summary>Bir kalemin karşı kaynakla eşleşme durumu.</summary>
public enum KalemDurumu { Tamam, Belirsiz, EksikMiktar, EksikBirim, Baslik, Iptal }

/// <summary>İhale/teklif kayıt durumu.</summary>
public enum IhaleDurumu { Hazirlik, TeklifHazir, TeklifVerildi, Kazanildi, Kaybedildi, Iptal }

/// <summary>İhale teklif biçimi.</summary>
public enum IhaleTeklifTuru { BirimFiyat, AnahtarTeslim, Karma }
/// <summary>
/// Devam is 0, so a default TaseronDurumu reads as Devam.
/// </summary>
public enum TaseronDurumu { Devam, Tamamlandi, Fesih }

// ---- Sabit Tanımlar ve Personel Hakedişi ----
/// <summary>Personel hakediş kaydı durumu.</summary>
public enum HakedisDurumu { Taslak, Onaylandi, Iptal }

public enum HayvanDurumu { Aktif, Satildi, Oldu, Kesildi }
public enum HayvanOlayTuru { Tohumlama, GebelikPozitif, GebelikNegatif, Dogum, Asi, Tedavi, Tartim, Kuruya, Not }
/// <summary>
/// Values run Bekliyor = 0 through Hata = 5, with Iptal = 3 and SuresiDoldu = 4 sitting between
/// Reddedildi and Hata.
/// </summary>
public enum KritikOnayDurumu { Bekliyor, Uygulandi, Reddedildi, Iptal, SuresiDoldu, Hata }
public enum KsBorcYonu { Borcum, Alacagim }
public enum KsFaturaTuru { Fatura, Abonelik }
public enum GorevDurumu { Acik, Yapiliyor, Bekliyor, Tamamlandi, Iptal }
public enum GorevOnceligi { Dusuk, Normal, Yuksek, Acil }
public enum GorevTekrar { Yok, Gunluk, Haftalik, Aylik }
/// <summary>
/// KsHesapTuru is a different type from HesapTuru. An integer cast between them maps
/// KsHesapTuru.KrediKarti (3) onto HesapTuru.SanalPos (3).
/// </summary>
public enum KsHesapTuru { Nakit, Banka, Birikim, KrediKarti, Diger }
public enum KsIslemTuru { Gelir, Gider, Transfer, BorcGiris, BorcCikis }
// ---- İSG & Analiz ----
/// <summary>İSG & Uygunsuzluk kayıt türü.</summary>
public enum IsgTuru { Kaza, RamakKala, Uygunsuzluk, Denetim, Egitim }

// ---- Genel Muhasebe / Masraf & Onay Motoru ----
/// <summary>Masraf/harcama kaydı durumu.</summary>
public enum MasrafDurum { Bekliyor, Onaylandi, Reddedildi, Iptal }

/// <summary>Masraf/harcama kategorisi.</summary>
public enum MasrafKategori { Malzeme, Yakit, Yemek, Konaklama, Ulasim, Otopark, Ekipman, Harcirah, Diger }

/// <summary>Masraf kaynağı — şirket hesabı mı yoksa kişisel avans mı?</summary>
public enum MasrafKaynak { Sirket, Cebinden, Avanstan }

/// <summary>Onay akış adım durumu.</summary>
public enum OnayAdimDurumu { Bekliyor, Onaylandi, Reddedildi, Atlandi }

/// <summary>
/// KsPeriyot inserts IkiAylik at 2, so UcAylik is 3 and Yillik is 4 here, while they are 2 and 3 in
/// Periyot.
/// </summary>
public enum KsPeriyot { Haftalik, Aylik, IkiAylik, UcAylik, Yillik }

/// <summary>
/// Var is 0, so a default YoklamaDurumu reads as Var.
/// </summary>
public enum YoklamaDurumu { Var, Yok, Izinli, Gec }

/// <summary>Excel/CSV içe aktarım türü.</summary>
public enum AktarimTuru { Cari, Urun, CariBakiye, StokBakiye, CariHareket, Personel }
