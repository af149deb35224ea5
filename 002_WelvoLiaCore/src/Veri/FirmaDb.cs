/*
 * Opens one SQLite company file with Entity Framework Core and adds three layers on top of the
 * plain save. Unit scoping makes a scoped session attach each new Belge, Cari, Hesap or StokDepo
 * to the session's default unit, in a second save. Every save also writes audit rows for classes
 * marked Denetlenir and blocks edits to audit history and deletes of Silinemez records. When an
 * Esitleyici is installed, the save takes record ids from a leased per-device block and wraps the
 * work in a transaction. The Esitleyici then captures the changed entries, both before and after
 * the write. Islem groups work into one transaction, while the raw SQL helpers keep lease and
 * counter state in side tables that EF does not map.
 */
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;

namespace WelvoLia.Core.Veri;

/// <summary>
/// Session state lives in private fields: the unit scope, the id lease cursor and the flag for the
/// extra tables. These fields are not persisted, so a new context instance starts fresh. The
/// instance reloads the lease from _esitle_durum on first use.
/// </summary>
public sealed class FirmaDb : DbContext
{
    // Şube/kurum kapsamı. Operasyonel veriler birime bağlanır.
    private int[]? _kapsam;              // null = tüm birimler (kapsamsız oturum).
    /// <summary>
    /// When this is null in a scoped session, SaveChanges refuses to insert a Belge, Cari, Hesap or
    /// StokDepo and throws YetkiHatasi before anything is written.
    /// </summary>
    private int? _kapsamVarsayilan;      // eklerken kullanılan birim.
    /// <summary>
    /// Stored and exposed through KapsamGunu only; nothing in this class reads it to filter data.
    /// </summary>
    private DateOnly _kapsamGunu;
    private bool _kapsamBagliyor;        // uç bağlamayı döngüye sokma.
    /// <summary>
    /// The id lease is a half-open range: _idSonraki is the next number to hand out and _idBit is
    /// the first number outside the block. _idHazir says both were loaded from _esitle_durum.
    /// _idKirli says _idSonraki moved and must be written back after the save.
    /// </summary>
    private int _idSonraki;
    private int _idBit;
    private bool _idHazir;
    private bool _idKirli;
    public string DosyaYolu { get; }
    /// <summary>
    /// Supplies the audit timestamp and the year used in document numbers.
    /// </summary>
    public ISaat Saat { get; set; } = new SistemSaati();
    /// <summary>
    /// Copied into every audit row; the default identity applies when no user was set.
    /// </summary>
    public (int Id, string Ad) Kullanici { get; set; } = (0, "sistem");

    /// <summary>
    /// Only stores the path; the connection string is built from it in OnConfiguring.
    /// </summary>
    public FirmaDb(string dosyaYolu) => DosyaYolu = dosyaYolu;

    /// <summary>
    /// When this is null, or not Kurulu, saves skip id leasing, change capture and the extra
    /// transaction.
    /// </summary>
    public Esitleyici? Esitleme { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder o)
        => o.UseSqlite($"Data Source={DosyaYolu};Foreign Keys=False;Pooling=False");

    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on every access. Of these types, only Belge, Cari,
    /// Hesap and StokDepo get automatic unit links on insert in a scoped session.
    /// </summary>
    public DbSet<FirmaBilgi> Firma => Set<FirmaBilgi>();
    public DbSet<Kullanici> Kullanicilar => Set<Kullanici>();
    public DbSet<Rol> Roller => Set<Rol>();
    public DbSet<IslemKaydi> IslemKayitlari => Set<IslemKaydi>();
    public DbSet<Ayar> Ayarlar => Set<Ayar>();
    public DbSet<Sube> Subeler => Set<Sube>();
    public DbSet<Bildirim> Bildirimler => Set<Bildirim>();
    public DbSet<Hesap> Hesaplar => Set<Hesap>();
    public DbSet<Cari> Cariler => Set<Cari>();
    public DbSet<KdvOrani> KdvOranlari => Set<KdvOrani>();
    public DbSet<Kategori> Kategoriler => Set<Kategori>();
    public DbSet<Belge> Belgeler => Set<Belge>();
    public DbSet<BelgeKalem> BelgeKalemleri => Set<BelgeKalem>();
    public DbSet<Hareket> Hareketler => Set<Hareket>();
    public DbSet<Personel> Personeller => Set<Personel>();
    public DbSet<PersonelIzin> Izinler => Set<PersonelIzin>();
    public DbSet<PuantajKodu> PuantajKodlari => Set<PuantajKodu>();
    public DbSet<PuantajGun> PuantajGunleri => Set<PuantajGun>();
    public DbSet<CalismaParcasi> CalismaParcalari => Set<CalismaParcasi>();
    public DbSet<StokDepo> Depolar => Set<StokDepo>();
    public DbSet<Urun> Urunler => Set<Urun>();
    public DbSet<UrunBirimDonusum> BirimDonusumleri => Set<UrunBirimDonusum>();
    public DbSet<StokHareket> StokHareketleri => Set<StokHareket>();
    public DbSet<Atolye> Atolyeler => Set<Atolye>();
    public DbSet<Siparis> Siparisler => Set<Siparis>();
    public DbSet<SiparisKalem> SiparisKalemleri => Set<SiparisKalem>();
    public DbSet<IsEmri> IsEmirleri => Set<IsEmri>();
    public DbSet<IsEmriMalzeme> IsEmriMalzemeleri => Set<IsEmriMalzeme>();
    public DbSet<MakineKonum> MakineKonumlari => Set<MakineKonum>();
    public DbSet<Makine> Makineler => Set<Makine>();
    public DbSet<TeslimFisi> TeslimFisleri => Set<TeslimFisi>();
    public DbSet<Zimmet> Zimmetler => Set<Zimmet>();
    public DbSet<MakineHareket> MakineHareketleri => Set<MakineHareket>();
    public DbSet<MakineBakim> MakineBakimlari => Set<MakineBakim>();
    public DbSet<Santiye> Santiyeler => Set<Santiye>();
    public DbSet<Ihale> Ihaleler => Set<Ihale>();
    public DbSet<IhaleDosya> IhaleDosyalari => Set<IhaleDosya>();
    public DbSet<DosyaParca> DosyaParcalari => Set<DosyaParca>();
    public DbSet<IhaleKalem> IhaleKalemleri => Set<IhaleKalem>();
    public DbSet<IhaleSenaryo> Senaryolar => Set<IhaleSenaryo>();
    public DbSet<SenaryoFiyat> SenaryoFiyatlari => Set<SenaryoFiyat>();
    public DbSet<SenaryoIslem> SenaryoIslemleri => Set<SenaryoIslem>();
    public DbSet<PozKaynak> PozKaynaklari => Set<PozKaynak>();
    public DbSet<Poz> Pozlar => Set<Poz>();
    public DbSet<BirimFiyatAnaliz> Analizler => Set<BirimFiyatAnaliz>();
    public DbSet<AnalizSatir> AnalizSatirlari => Set<AnalizSatir>();
    public DbSet<MetrajSatir> MetrajSatirlari => Set<MetrajSatir>();
    public DbSet<YaklasikMaliyet> YaklasikMaliyetler => Set<YaklasikMaliyet>();
    public DbSet<Sozlesme> Sozlesmeler => Set<Sozlesme>();
    public DbSet<SozlesmeKalem> SozlesmeKalemleri => Set<SozlesmeKalem>();
    public DbSet<Hakedis> Hakedisler => Set<Hakedis>();
    public DbSet<HakedisMiktar> HakedisMiktarlari => Set<HakedisMiktar>();
    public DbSet<KonaklamaBirim> Birimler => Set<KonaklamaBirim>();
    public DbSet<Misafir> Misafirler => Set<Misafir>();
    public DbSet<FiyatDonemi> FiyatDonemleri => Set<FiyatDonemi>();
    public DbSet<Rezervasyon> Rezervasyonlar => Set<Rezervasyon>();
    public DbSet<RezervasyonEkstra> RezervasyonEkstralari => Set<RezervasyonEkstra>();
    public DbSet<KonaklamaTahsilat> KonaklamaTahsilatlari => Set<KonaklamaTahsilat>();
    public DbSet<KonaklamaGider> KonaklamaGiderleri => Set<KonaklamaGider>();
    public DbSet<TemizlikKaydi> TemizlikKayitlari => Set<TemizlikKaydi>();
    public DbSet<KonaklamaDepozito> KonaklamaDepozitolari => Set<KonaklamaDepozito>();
    public DbSet<RezervasyonGrup> RezervasyonGruplari => Set<RezervasyonGrup>();
    public DbSet<RezervasyonGrupUye> RezervasyonGrupUyeleri => Set<RezervasyonGrupUye>();
    public DbSet<KonaklamaMuhasebeBag> KonaklamaMuhasebeBaglari => Set<KonaklamaMuhasebeBag>();
    public DbSet<BakimAriza> BakimArizalar => Set<BakimAriza>();
    public DbSet<GunSonu> GunSonlari => Set<GunSonu>();
    public DbSet<OrgBirim> OrgBirimler => Set<OrgBirim>();
    public DbSet<PersonelAtama> PersonelAtamalari => Set<PersonelAtama>();
    public DbSet<PersonelHesap> PersonelHesaplari => Set<PersonelHesap>();
    public DbSet<BelgeBirim> BelgeBirimleri => Set<BelgeBirim>();
    public DbSet<IceAktarimKaydi> IceAktarimKayitlari => Set<IceAktarimKaydi>();
    public DbSet<KritikOnayTalebi> KritikOnaylar => Set<KritikOnayTalebi>();
    public DbSet<OnayZinciri> OnayZincirleri => Set<OnayZinciri>();
    public DbSet<OnayZinciriAdimi> OnayZinciriAdimlari => Set<OnayZinciriAdimi>();
    public DbSet<OnayTalepAdimi> OnayTalepAdimlari => Set<OnayTalepAdimi>();
    public DbSet<OnayVekaleti> OnayVekaletleri => Set<OnayVekaleti>();
    public DbSet<OnayYukseltme> OnayYukseltmeleri => Set<OnayYukseltme>();
    public DbSet<OnayTalepYukseltme> OnayTalepYukseltmeleri => Set<OnayTalepYukseltme>();
    public DbSet<EntegrasyonKaydi> EntegrasyonKayitlari => Set<EntegrasyonKaydi>();
    public DbSet<BankaHareketTaslagi> BankaHareketTaslaklari => Set<BankaHareketTaslagi>();
    public DbSet<IletiIzni> IletiIzinleri => Set<IletiIzni>();
    public DbSet<KsHesap> KsHesaplar => Set<KsHesap>();
    public DbSet<KsKategori> KsKategoriler => Set<KsKategori>();
    public DbSet<KsIslem> KsIslemler => Set<KsIslem>();
    public DbSet<KsIslemParca> KsIslemParcalari => Set<KsIslemParca>();
    public DbSet<KsTekrar> KsTekrarlar => Set<KsTekrar>();
    public DbSet<KsButce> KsButceler => Set<KsButce>();
    public DbSet<KsBorc> KsBorclar => Set<KsBorc>();
    public DbSet<KsTaksit> KsTaksitler => Set<KsTaksit>();
    public DbSet<KsBorcOdeme> KsBorcOdemeleri => Set<KsBorcOdeme>();
    public DbSet<KsHedef> KsHedefler => Set<KsHedef>();
    public DbSet<KsHedefKatki> KsHedefKatkilari => Set<KsHedefKatki>();
    public DbSet<KsFatura> KsFaturalar => Set<KsFatura>();
    public DbSet<KsFaturaFiyat> KsFaturaFiyatlari => Set<KsFaturaFiyat>();
    public DbSet<KsFaturaOdeme> KsFaturaOdemeleri => Set<KsFaturaOdeme>();
    public DbSet<KsBelge> KsBelgeler => Set<KsBelge>();
    public DbSet<KsBelgeIcerik> KsBelgeIcerikleri => Set<KsBelgeIcerik>();
    public DbSet<KsVarlik> KsVarliklar => Set<KsVarlik>();
    public DbSet<KurumsalKapsam> KurumsalKapsamlar => Set<KurumsalKapsam>();
    public DbSet<KapsamGozden> KapsamGozdenler => Set<KapsamGozden>();
    public DbSet<BelgeMaliyetMerkezi> BelgeMaliyetMerkezleri => Set<BelgeMaliyetMerkezi>();
    public DbSet<KurumsalButce> KurumsalButceler => Set<KurumsalButce>();
    public DbSet<KurumsalKadro> KurumsalKadrolar => Set<KurumsalKadro>();
    public DbSet<GrupSirketi> GrupSirketleri => Set<GrupSirketi>();
    public DbSet<BirimKaynak> BirimKaynaklari => Set<BirimKaynak>();

    // uygulanmış birim kapsamı (null = tüm birimler); eşitleme uygulanırken kapsam yoktur.
    public int[]? KapsamBirim => Esitleme?.Uyguluyor == true ? null : _kapsam;
    /// <summary>
    /// Default(DateOnly) unless KapsamAyarla was given a day.
    /// </summary>
    public DateOnly KapsamGunu => _kapsamGunu;
    /// <summary>
    /// This reports the raw scope, so it stays true even while Esitleme is applying and KapsamBirim
    /// reports null.
    /// </summary>
    public bool KapsamliOturum => _kapsam != null;

    /// <summary>
    /// Replaces all three scope values at once. Passing null birimler makes the session unscoped,
    /// and SaveChanges then adds no unit links.
    /// </summary>
    public void KapsamAyarla(int[]? birimler, int? varsayilan, DateOnly gun = default)
    { _kapsam = birimler; _kapsamVarsayilan = varsayilan; _kapsamGunu = gun; }

    // ---- müşteri portalı ----
    public DbSet<PortalPaylasim> PortalPaylasimlari => Set<PortalPaylasim>();
    public DbSet<PortalTalebi> PortalTalepleri => Set<PortalTalebi>();
    // ---- belge şablonları ve taslak üretimi ----
    public DbSet<MetinSablonu> MetinSablonlari => Set<MetinSablonu>();
    public DbSet<MetinSablonSurumu> MetinSablonSurumleri => Set<MetinSablonSurumu>();
    public DbSet<UretilenMetinBelgesi> UretilenMetinBelgeleri => Set<UretilenMetinBelgesi>();
    // ---- çek / senet portföyü — alınan + verilen ----
    public DbSet<CekSenet> CekSenetler => Set<CekSenet>();
    public DbSet<CekSenetHareket> CekSenetHareketleri => Set<CekSenetHareket>();
    // ---- düzenli gider şablonu + bütçe kalemi ----
    public DbSet<DuzenliGider> DuzenliGiderler => Set<DuzenliGider>();
    public DbSet<ButceKalemi> ButceKalemleri => Set<ButceKalemi>();
    // ---- cari hesap mutabakatı — yazışma + onay + uyuşmazlık etiketi ----
    public DbSet<MutabakatKaydi> Mutabakatlar => Set<MutabakatKaydi>();
    // ---- cari risk limiti + yaşlandırma / ödeme skoru ----
    public DbSet<CariRiskLimiti> CariRiskLimitleri => Set<CariRiskLimiti>();
    // ---- döviz + çok para birimi ----
    public DbSet<DovizKaydi> DovizKayitlari => Set<DovizKaydi>();
    public DbSet<KurKaydi> Kurlar => Set<KurKaydi>();
    // ---- SatisKRM — fırsat işlem hattı ----
    public DbSet<Firsat> Firsatlar => Set<Firsat>();
    // ---- SatisKRM — teklif sürümleri ----
    public DbSet<TeklifSurumu> TeklifSurumleri => Set<TeklifSurumu>();
    // ---- SatisKRM — aktivite + satış hedefi ----
    public DbSet<Aktivite> Aktiviteler => Set<Aktivite>();
    public DbSet<SatisHedefi> SatisHedefleri => Set<SatisHedefi>();
    // ---- SatisKRM — garanti + servis ----
    public DbSet<Garanti> Garantiler => Set<Garanti>();
    public DbSet<ServisTalebi> ServisTalepleri => Set<ServisTalebi>();
    // ---- SatisKRM — çok kullanıcılı operasyon ----
    public DbSet<Gorev> Gorevler => Set<Gorev>();
    public DbSet<GorevAdim> GorevAdimlari => Set<GorevAdim>();
    public DbSet<GorevYorum> GorevYorumlari => Set<GorevYorum>();
    public DbSet<IsDevri> IsDevirleri => Set<IsDevri>();
    public DbSet<TeslimatKaydi> Teslimatlar => Set<TeslimatKaydi>();
    public DbSet<AracGider> AracGiderleri => Set<AracGider>();
    // ---- stok — lot / seri takibi ----
    public DbSet<StokLot> StokLotlari => Set<StokLot>();
    // ---- İK modül — Yetkinlik + Sertifika + Eğitim ----
    public DbSet<Yetkinlik> Yetkinlikler => Set<Yetkinlik>();
    public DbSet<PersonelYetkinlik> PersonelYetkinlikleri => Set<PersonelYetkinlik>();
    public DbSet<Sertifika> Sertifikalar => Set<Sertifika>();
    public DbSet<Egitim> Egitimler => Set<Egitim>();
    public DbSet<EgitimKatilim> EgitimKatilimlari => Set<EgitimKatilim>();
    // ---- İK modül — personel süreç adımları ----
    public DbSet<PersonelSurecAdim> PersonelSurecAdimlari => Set<PersonelSurecAdim>();
    // Duyuru/bilgi paylaşımı — rol/birim hedefli, OKUNDU işaretleme (İK modülü 3. parça)
    public DbSet<Duyuru> Duyurular => Set<Duyuru>();
    public DbSet<DuyuruOkuma> DuyuruOkumalari => Set<DuyuruOkuma>();
    public DbSet<BilgiMakale> BilgiMakaleleri => Set<BilgiMakale>();
    // vardiya + izin talebi
    public DbSet<VardiyaTanimi> VardiyaTanimlari => Set<VardiyaTanimi>();
    public DbSet<VardiyaAtama> VardiyaAtamalari => Set<VardiyaAtama>();
    public DbSet<IzinTalebi> IzinTalepleri => Set<IzinTalebi>();
    // ---- Satınalma modülü — talep + teklif ----
    public DbSet<TeklifIstegi> TeklifIstekleri => Set<TeklifIstegi>();
    public DbSet<TeklifIstegiKalem> TeklifIstegiKalemleri => Set<TeklifIstegiKalem>();
    public DbSet<TedarikciTeklifi> TedarikciTeklifleri => Set<TedarikciTeklifi>();
    public DbSet<TedarikciTeklifKalem> TedarikciTeklifKalemleri => Set<TedarikciTeklifKalem>();
    // Satın alma ⇆ stok ⇆ cari uçtan uca akış
    public DbSet<SatinAlmaSiparisi> SatinAlmaSiparisleri => Set<SatinAlmaSiparisi>();
    public DbSet<SatinAlmaSiparisKalem> SatinAlmaSiparisKalemleri => Set<SatinAlmaSiparisKalem>();
    public DbSet<SatinAlmaTeslim> SatinAlmaTeslimleri => Set<SatinAlmaTeslim>();
    // ---- Otomasyon motoru — Olay + İşlem + Kural ----
    public DbSet<Olay> Olaylar => Set<Olay>();
    public DbSet<OlayIslem> OlayIslemleri => Set<OlayIslem>();
    public DbSet<OtomasyonKurali> OtomasyonKurallari => Set<OtomasyonKurali>();
    public DbSet<KararKaydi> KararKayitlari => Set<KararKaydi>();
    // Randevu (hizmet/kaynak) + kalem
    // Üyelik + ölçüm + müşteri aracı
    public DbSet<RandevuHizmet> RandevuHizmetleri => Set<RandevuHizmet>();
    public DbSet<RandevuKaynak> RandevuKaynaklari => Set<RandevuKaynak>();
    public DbSet<Randevu> Randevular => Set<Randevu>();
    public DbSet<RandevuKalem> RandevuKalemleri => Set<RandevuKalem>();
    public DbSet<UyelikPaketi> UyelikPaketleri => Set<UyelikPaketi>();
    public DbSet<Uyelik> Uyelikler => Set<Uyelik>();
    public DbSet<UyelikKullanim> UyelikKullanimlari => Set<UyelikKullanim>();
    public DbSet<UyeOlcum> UyeOlcumleri => Set<UyeOlcum>();
    public DbSet<MusteriArac> MusteriAraclari => Set<MusteriArac>();
    // Proje + Masa + Varyant modülü
    public DbSet<Proje> Projeler => Set<Proje>();
    public DbSet<Masa> Masalar => Set<Masa>();
    public DbSet<VaryantGrup> VaryantGruplari => Set<VaryantGrup>();
    public DbSet<UrunVaryant> UrunVaryantlari => Set<UrunVaryant>();
    // POS satış + ödeme + iade
    public DbSet<PosSatis> PosSatislari => Set<PosSatis>();
    public DbSet<PosSatisKalem> PosSatisKalemleri => Set<PosSatisKalem>();
    public DbSet<PosOdeme> PosOdemeleri => Set<PosOdeme>();
    public DbSet<PosIade> PosIadeleri => Set<PosIade>();
    // Sadakat modülü (kampanya/kupon + müşteri puan hareketi)
    public DbSet<Kampanya> Kampanyalar => Set<Kampanya>();
    public DbSet<SadakatHareket> SadakatHareketleri => Set<SadakatHareket>();
    // Tur operatörü modülü (program, rezervasyon/katılımcı/vize/blok/görevli)
    public DbSet<TurProgram> TurProgramlari => Set<TurProgram>();
    public DbSet<TurRezervasyon> TurRezervasyonlari => Set<TurRezervasyon>();
    public DbSet<TurKatilimci> TurKatilimcilari => Set<TurKatilimci>();
    public DbSet<TurVize> TurVizeleri => Set<TurVize>();
    public DbSet<TurBlok> TurBloklari => Set<TurBlok>();
    public DbSet<TurGorevli> TurGorevlileri => Set<TurGorevli>();
    // Servis modülü (cihaz + servis kaydı + parça + geçmiş + bakım sözleşmesi)
    public DbSet<MusteriCihaz> MusteriCihazlari => Set<MusteriCihaz>();
    public DbSet<ServisKaydi> ServisKayitlari => Set<ServisKaydi>();
    public DbSet<ServisKalem> ServisKalemleri => Set<ServisKalem>();
    public DbSet<ServisGecmis> ServisGecmisleri => Set<ServisGecmis>();
    public DbSet<BakimSozlesmesi> BakimSozlesmeleri => Set<BakimSozlesmesi>();
    // Web/CMS modülü (sayfa + sürüm + yönlendirme + ürün + medya)
    public DbSet<WebSayfa> WebSayfalari => Set<WebSayfa>();
    public DbSet<WebSayfaSurum> WebSayfaSurumleri => Set<WebSayfaSurum>();
    public DbSet<WebYonlendirme> WebYonlendirmeleri => Set<WebYonlendirme>();
    public DbSet<WebUrun> WebUrunleri => Set<WebUrun>();
    public DbSet<WebMedya> WebMedyalari => Set<WebMedya>();
    public DbSet<WebMedyaParca> WebMedyaParcalari => Set<WebMedyaParca>();
    // Pazaryeri modülü (kanal + sipariş)
    public DbSet<EtKanal> EtKanallari => Set<EtKanal>();
    public DbSet<EtSiparis> EtSiparisleri => Set<EtSiparis>();
    public DbSet<EtSiparisKalem> EtSiparisKalemleri => Set<EtSiparisKalem>();
    // Düğün/etkinlik planlama modülü (etkinlik + kalem + ödeme planı + görev)
    public DbSet<Etkinlik> Etkinlikler => Set<Etkinlik>();
    public DbSet<EtkinlikKalem> EtkinlikKalemleri => Set<EtkinlikKalem>();
    public DbSet<EtkinlikOdemePlan> EtkinlikOdemePlanlari => Set<EtkinlikOdemePlan>();
    public DbSet<EtkinlikGorev> EtkinlikGorevleri => Set<EtkinlikGorev>();
    // Hazır giyim modülü (üretim modeli + malzeme + model emri + fason)
    public DbSet<UretimModel> UretimModelleri => Set<UretimModel>();
    public DbSet<ModelMalzeme> ModelMalzemeleri => Set<ModelMalzeme>();
    public DbSet<ModelEmir> ModelEmirleri => Set<ModelEmir>();
    public DbSet<ModelEmirAdet> ModelEmirAdetleri => Set<ModelEmirAdet>();
    public DbSet<ModelFason> ModelFasonlari => Set<ModelFason>();
    // Toptan/kredili bayi ticareti
    public DbSet<FiyatListesi> FiyatListeleri => Set<FiyatListesi>();
    public DbSet<FiyatListeKalem> FiyatListeKalemleri => Set<FiyatListeKalem>();
    public DbSet<BayiKosul> BayiKosullari => Set<BayiKosul>();
    public DbSet<ToptanKampanya> ToptanKampanyalari => Set<ToptanKampanya>();
    public DbSet<BayiPortalSiparis> BayiPortalSiparisleri => Set<BayiPortalSiparis>();
    public DbSet<ToptanSiparis> ToptanSiparisleri => Set<ToptanSiparis>();
    public DbSet<ToptanSiparisKalem> ToptanSiparisKalemleri => Set<ToptanSiparisKalem>();
    public DbSet<ToptanSevk> ToptanSevkleri => Set<ToptanSevk>();
    // Tarım/hayvancılık
    public DbSet<Tarla> Tarlalar => Set<Tarla>();
    public DbSet<Ekim> Ekimler => Set<Ekim>();
    public DbSet<TarlaIslem> TarlaIslemleri => Set<TarlaIslem>();
    public DbSet<Hasat> Hasatlar => Set<Hasat>();
    public DbSet<TarimDestek> TarimDestekleri => Set<TarimDestek>();
    public DbSet<Hayvan> Hayvanlar => Set<Hayvan>();
    public DbSet<HayvanOlay> HayvanOlaylari => Set<HayvanOlay>();
    public DbSet<SutKaydi> SutKayitlari => Set<SutKaydi>();
    public DbSet<YemKaydi> YemKayitlari => Set<YemKaydi>();
    public DbSet<SutTeslim> SutTeslimleri => Set<SutTeslim>();
    // Gayrimenkul portföy/emlak ajanlığı
    public DbSet<Portfoy> Portfoyler => Set<Portfoy>();
    public DbSet<EmlakTalep> EmlakTalepleri => Set<EmlakTalep>();
    public DbSet<Gosterim> Gosterimler => Set<Gosterim>();
    public DbSet<EmlakIslem> EmlakIslemleri => Set<EmlakIslem>();
    public DbSet<KiraTakip> KiraTakipleri => Set<KiraTakip>();
    public DbSet<KiraOdeme> KiraOdemeleri => Set<KiraOdeme>();
    public DbSet<PortfoyGorsel> PortfoyGorselleri => Set<PortfoyGorsel>();
    // Ulaştırma/transfer/ekskursiyon
    public DbSet<Sefer> Seferler => Set<Sefer>();
    public DbSet<SeferDurak> SeferDuraklari => Set<SeferDurak>();
    public DbSet<TransferFiyat> TransferFiyatlari => Set<TransferFiyat>();
    public DbSet<SeferMasraf> SeferMasraflari => Set<SeferMasraf>();
    // Araç/ekipman kiralama
    public DbSet<KiralikBirim> KiralikBirimler => Set<KiralikBirim>();
    public DbSet<KiraSozlesme> KiraSozlesmeleri => Set<KiraSozlesme>();
    public DbSet<KiraSurucu> KiraSuruculeri => Set<KiraSurucu>();
    // Restoran/yiyecek-içecek (menü / reçete / adisyon)
    public DbSet<MenuKalem> MenuKalemleri => Set<MenuKalem>();
    public DbSet<ReceteSatir> ReceteSatirlari => Set<ReceteSatir>();
    public DbSet<Adisyon> Adisyonlar => Set<Adisyon>();
    public DbSet<AdisyonKalem> AdisyonKalemleri => Set<AdisyonKalem>();
    public DbSet<AdisyonOdeme> AdisyonOdemeleri => Set<AdisyonOdeme>();
    // Proje operasyonu (ekip / aşama / zaman kaydı).
    public DbSet<ProjeEkip> ProjeEkipleri => Set<ProjeEkip>();
    public DbSet<ProjeAsama> ProjeAsamalari => Set<ProjeAsama>();
    public DbSet<ZamanKaydi> ZamanKayitlari => Set<ZamanKaydi>();
    // Kurs/eğitim yönetimi (grup/ders/yoklama/taksit).
    public DbSet<KursGrup> KursGruplari => Set<KursGrup>();
    public DbSet<KursKayit> KursKayitlari => Set<KursKayit>();
    public DbSet<KursTaksit> KursTaksitleri => Set<KursTaksit>();
    public DbSet<KursDers> KursDersleri => Set<KursDers>();
    public DbSet<KursYoklama> KursYoklamalari => Set<KursYoklama>();
    // Şantiye operasyonu.
    public DbSet<IsProgramiKalemi> IsProgrami => Set<IsProgramiKalemi>();
    public DbSet<GunlukRapor> GunlukRaporlar => Set<GunlukRapor>();
    public DbSet<TaseronSozlesme> TaseronSozlesmeleri => Set<TaseronSozlesme>();
    public DbSet<IsgKaydi> IsgKayitlari => Set<IsgKaydi>();
    public DbSet<SantiyeRisk> SantiyeRiskleri => Set<SantiyeRisk>();
    public DbSet<SantiyeButce> SantiyeButceleri => Set<SantiyeButce>();
    // Üretim derinleşme.
    public DbSet<SatinAlmaTalebi> SatinAlmaTalepleri => Set<SatinAlmaTalebi>();
    public DbSet<IsEmriAsama> IsEmriAsamalari => Set<IsEmriAsama>();
    public DbSet<PozIceAktarim> PozIceAktarimlari => Set<PozIceAktarim>();
    public DbSet<PozDenetimNotu> PozDenetimNotlari => Set<PozDenetimNotu>();
    public DbSet<AnalizBilgi> AnalizBilgileri => Set<AnalizBilgi>();
    // Personel finans hareketleri.
    public DbSet<PersonelFinansHareket> PersonelFinansHareketleri => Set<PersonelFinansHareket>();
    // Personel/finans bağları, masraflar ve ekleri.
    public DbSet<PersonelFinansBag> PersonelFinansBaglari => Set<PersonelFinansBag>();
    public DbSet<PersonelMasraf> PersonelMasraflari => Set<PersonelMasraf>();
    public DbSet<PersonelMasrafEk> PersonelMasrafEkleri => Set<PersonelMasrafEk>();
    public DbSet<PersonelEkParca> PersonelEkParcalari => Set<PersonelEkParca>();
    public DbSet<HazirAciklama> HazirAciklamalar => Set<HazirAciklama>();
    // Finans ekleri.
    public DbSet<FinansEk> FinansEkleri => Set<FinansEk>();
    public DbSet<FinansEkParca> FinansEkParcalari => Set<FinansEkParca>();
    // Personel ↔ kullanıcı / cari bağları.
    public DbSet<PersonelKullaniciBag> PersonelKullaniciBaglari => Set<PersonelKullaniciBag>();
    public DbSet<PersonelCariBag> PersonelCariBaglari => Set<PersonelCariBag>();

    /// <summary>
    /// Runs once when EF builds the model. Enums are picked by reflection: every enum type in the
    /// assembly whose namespace equals this class's namespace is stored by member name. Renaming an
    /// enum member therefore changes the stored text, and rows written with the old name no longer
    /// map.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder c)
    {
        // Bu isim alanındaki tüm enum alanları metin olarak saklanır.
        foreach (var tip in typeof(FirmaDb).Assembly.GetTypes()
                     .Where(t => t.IsEnum && t.Namespace == typeof(FirmaDb).Namespace))
            c.Properties(tip).HaveConversion<string>();
        // Tüm para/miktar alanları 18,4 hassasiyetinde.
        c.Properties<decimal>().HavePrecision(18, 4);
    }

    /// <summary>
    /// The linking pass is skipped in three cases: with no scope, while a linking pass is already
    /// running, and while Esitleme is applying incoming changes. All three fall straight through to
    /// the core save.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        if (_kapsam == null || _kapsamBagliyor || Esitleme?.Uyguluyor == true)
            return KaydetCekirdek(acceptAllChangesOnSuccess);

        // kapsamlı oturumda yeni kayıtlar oturumun birimine bağlanır.
        var yeni = ChangeTracker.Entries()
            .Where(e => e.State == EntityState.Added && e.Entity
                is Belge or Veri.Cari or Veri.Hesap or Veri.StokDepo)
            .Select(e => e.Entity).ToList();
        // The Added entries must be collected before the first save, because after a successful
        // save with acceptAllChangesOnSuccess their state is no longer Added.
        if (yeni.Count == 0) return KaydetCekirdek(acceptAllChangesOnSuccess);
        // Checked before the first save, so a missing default unit leaves nothing half written.
        if (_kapsamVarsayilan is not int vb)
            throw new YetkiHatasi("Birim kapsamınız yok ya da süresi bitti; yeni kayıt açamazsınız.");

        // The first save runs before the links are built, so the new entities have real ids; the
        // link rows need them as BelgeId or KayitId.
        var n = KaydetCekirdek(acceptAllChangesOnSuccess);
        // While this flag is set, any SaveChanges call reached during linking goes straight to
        // KaydetCekirdek instead of starting another linking pass.
        _kapsamBagliyor = true;
        try
        {
            foreach (var e in yeni)
            {
                switch (e)
                {
                    // A Belge is linked only if it has no BelgeBirim row yet. Cari, Hesap and
                    // StokDepo are checked the same way inside BirimKaynagiEkle, against BirimKaynak by kind
                    // and id.
                    case Belge b when !BelgeBirimleri.Any(y => y.BelgeId == b.Id):
                        // Any() queries the database, not pending tracked rows, so the check only
                        // sees links already saved.
                        BelgeBirimleri.Add(new BelgeBirim { BelgeId = b.Id, BirimId = vb });
                        break;
                    case Cari c: BirimKaynagiEkle("cari", c.Id, vb); break;
                    case Hesap h: BirimKaynagiEkle("hesap", h.Id, vb); break;
                    case StokDepo d: BirimKaynagiEkle("depo", d.Id, vb); break;
                }
            }
            // Always accepts changes so the link rows become Unchanged. Inside Islem both saves
            // share the outer transaction, because KaydetCekirdek starts its own only when none is
            // open.
            n += KaydetCekirdek(true);
        }
        finally { _kapsamBagliyor = false; }
        // The result is the sum of rows from both saves. For example, three new Cari rows plus
        // their three BirimKaynak rows, with no audit-marked type involved, return 6.
        return n;
    }

    /// <summary>
    /// Save order: capture entries for the Esitleyici, build audit rows from the tracker, assign
    /// leased ids, write the entities, then write the audit rows. After that the lease cursor is
    /// saved, the Esitleyici is told, and everything commits. All of this runs only when the
    /// matching condition holds.
    /// </summary>
    private int KaydetCekirdek(bool acceptAllChangesOnSuccess)
    {
        // While Esitleme is applying, the audit loop below matches no entries. Applied changes
        // therefore produce no audit rows and skip the history and Silinemez checks.
        bool uyguluyor = Esitleme?.Uyguluyor == true;
        // Capture and id leasing need an Esitleyici that is installed and not currently applying
        // changes.
        var es = Esitleme is { Uyguluyor: false, Kurulu: true } ? Esitleme : null;

        // 1) Kaydetmeden önce: eşitleyici için değişen kayıtları yakala.
        var yakalanan = es?.Yakala(ChangeTracker.Entries().ToList());

        // 2) İşlem kaydı — denetlenen varlıkların önceki/sonraki değerlerini topla.
        var denetim = new List<(EntityEntry Satir, Veri.IslemKaydi Kayit)>();
        // ToList() takes a snapshot so the loop is not disturbed when the tracker changes during
        // it.
        foreach (var e in ChangeTracker.Entries().Where(x => !uyguluyor && x.State is EntityState.Added
                     or EntityState.Modified or EntityState.Deleted).ToList())
        {
            // The runtime type drives the attribute checks, so Silinemez, Denetlenir and GizliAlan
            // are read from the entity's concrete class.
            var tip = e.Entity.GetType();
            // This rule and the delete rule below come before the Denetlenir filter, so they hold
            // for every entity type, audited or not.
            if (e.State == EntityState.Modified && e.Entity is IslemKaydi)
                throw new IsKuraliHatasi("İşlem geçmişi değiştirilemez.");

            // silinemezlik kuralı — istisna: taslak belge
            if (e.State == EntityState.Deleted && tip.GetCustomAttribute<SilinemezAttribute>() != null
                && (e.Entity is not Belge bb || bb.Durum != BelgeDurumu.Taslak))
                throw new IsKuraliHatasi(
                    "Bu kayıt silinemez; geçmiş korunur. İptal ya da düzeltme kaydı kullanın.");

            // Classes without Denetlenir pass the rules above but get no audit row.
            if (tip.GetCustomAttribute<DenetlenirAttribute>() is null) continue;
            // Holds the property names marked GizliAlan, whose values are replaced in the JSON.
            var gizli = tip.GetProperties()
                .Where(p => p.GetCustomAttribute<GizliAlanAttribute>() != null)
                .Select(p => p.Name).ToHashSet();
            var onceki = new Dictionary<string, object?>();
            var sonraki = new Dictionary<string, object?>();
            // Hides a hidden property's value as "***" while keeping null and the empty string as
            // they are, so the log still shows whether a hidden field was set. For a hidden
            // property, "abc" becomes "***" and null stays null. The ref parameters only pass the
            // set and name in; neither is changed.
            static object? Mask(object? v, ref HashSet<string> gizli, ref string ad)
                => !gizli.Contains(ad) || v is null || v is string s && s == "" ? v : "***";
            foreach (var p in e.Properties)
            {
                // Key columns are left out of the JSON; the key goes into KayitId instead.
                if (p.Metadata.IsPrimaryKey()) continue;
                var ad = p.Metadata.Name;
                // An insert logs every current value, a delete logs every original value, and an
                // update logs only the properties that are both flagged modified and actually
                // different.
                if (e.State == EntityState.Added) sonraki[ad] = Mask(p.CurrentValue, ref gizli, ref ad);
                else if (e.State == EntityState.Deleted) onceki[ad] = Mask(p.OriginalValue, ref gizli, ref ad);
                else if (p.IsModified && !Equals(p.OriginalValue, p.CurrentValue))
                {
                    // For example, a Tutar property changed from 10 to 12 gives Onceki
                    // {"Tutar":10} and Sonraki {"Tutar":12}.
                    onceki[ad] = Mask(p.OriginalValue, ref gizli, ref ad);
                    sonraki[ad] = Mask(p.CurrentValue, ref gizli, ref ad);
                }
            }
            // gerçek değişiklik yoksa kayıt yazılmaz.
            if (e.State == EntityState.Modified && sonraki.Count == 0) continue;
            // The audit row is built now but added to the context only after the main save. It is
            // therefore not part of the entries captured or audited in this pass.
            var kayit = new Veri.IslemKaydi
            {
                Zaman = Saat.Simdi, KullaniciId = Kullanici.Id, KullaniciAd = Kullanici.Ad,
                Islem = e.State == EntityState.Added ? "ekle"
                      : e.State == EntityState.Deleted ? "sil" : "degistir",
                Varlik = tip.Name,
                KayitId = e.State == EntityState.Added ? "" : (e.Property("Id")?.CurrentValue?.ToString() ?? ""),
                Onceki = onceki.Count == 0 ? "" : JsonSerializer.Serialize(onceki, Js),
                Sonraki = sonraki.Count == 0 ? "" : JsonSerializer.Serialize(sonraki, Js),
            };
            // The entry is kept with its audit row so the id assigned by the save can be read back
            // later.
            denetim.Add((e, kayit));
        }

        // A transaction is opened only with an active Esitleyici and no outer transaction. Inside
        // Islem, the caller's transaction covers everything.
        var islemTx = es != null && Database.CurrentTransaction is null
            ? Database.BeginTransaction() : null;
        try
        {
            // Gives every Added entity without a positive, non-temporary int Id a number from this
            // device's leased block. Every entity added while an Esitleyici is installed therefore
            // needs an Id property, because e.Property("Id") throws for a type without one.
            if (es != null) IdAta();
            // Passes the caller's flag through; the later internal saves always accept.
            var sonuc = base.SaveChanges(acceptAllChangesOnSuccess);

            // 4) İşlem kayıtlarını ekle (aynı işlemde) + eşitleyici için yakala.
            if (denetim.Count > 0)
            {
                foreach (var (satir, kayit) in denetim)
                {
                    // After the save, inserted entities have their final Id, so the audit row's
                    // KayitId is taken from the same tracked entry.
                    if (kayit.KayitId == "") kayit.KayitId = satir.Property("Id")?.CurrentValue?.ToString() ?? "";
                    IslemKayitlari.Add(kayit);
                }
                if (es != null)
                {
                    // The audit rows are new Added entities, so they need leased ids as well
                    // before they are captured and written.
                    IdAta();
                    yakalanan!.AddRange(es.Yakala(
                        denetim.Select(x => Entry(x.Kayit)).ToList()));
                }
                // Writes the audit rows. With an Esitleyici they share this method's transaction;
                // without one and with no outer transaction, they are a separate write after the
                // main save.
                base.SaveChanges(true);
            }

            if (es != null)
            {
                // The lease cursor is written only when SonrakiId handed out a number. It is
                // written inside the same transaction, so a rollback also returns the stored
                // cursor to its old value.
                if (_idKirli) { EsDurumYaz("id_sonraki", _idSonraki.ToString()); _idKirli = false; }
                // The second argument tells the Esitleyici whether this method owns the
                // transaction it is about to commit.
                es.Kaydedildi(yakalanan!, islemTx != null);
            }

            if (islemTx != null) islemTx.Commit();
            return sonuc;
        }
        catch (EsitlemeCakismasi)
        {
            // Only the transaction this method opened is rolled back here. The tracker is cleared
            // only in that case; under Islem, the outer catch clears it.
            islemTx?.Rollback();
            if (islemTx != null) ChangeTracker.Clear();
            throw;
        }
        catch (DbUpdateException ex)
        {
            islemTx?.Rollback();
            // Pending changes are undone before the exception leaves, so the same failing rows are
            // not sent again on the next save.
            BekleyenleriAt();
            var e = ex.InnerException as SqliteException;
            throw new IsKuraliHatasi(
                e is { SqliteErrorCode: 19 }
                    ? "Aynı bilgilerle (kod, numara ya da aynı gün) zaten bir kayıt var. Ekran yenilendi; kontrol edip tekrar deneyin."
                    : "Kayıt kaydedilemedi: " + (ex.InnerException?.Message ?? ex.Message));
        }
        catch
        {
            islemTx?.Rollback();
            throw;
        }
        finally { islemTx?.Dispose(); }
    }

    /// <summary>
    /// Added entries become Detached. Modified and Deleted entries get their original values copied
    /// back and become Unchanged. Unchanged and Detached entries are left alone, so nothing is read
    /// from the database.
    /// </summary>
    public void BekleyenleriAt()
    {
        foreach (var e in ChangeTracker.Entries()
                     .Where(x => x.State is EntityState.Added or EntityState.Modified
                                 or EntityState.Deleted).ToList())
        {
            if (e.State == EntityState.Added) e.State = EntityState.Detached;
            else
            {
                e.CurrentValues.SetValues(e.OriginalValues);
                e.State = EntityState.Unchanged;
            }
        }
    }

    /// <summary>
    /// Runs the synchronous save on the calling thread and returns an already completed task, so
    /// async callers go through the same scope, audit and id logic.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken ct = default)
        => Task.FromResult(SaveChanges(acceptAllChangesOnSuccess));

    /// <summary>
    /// Only adds a manual audit row to the tracker; it is written at the next SaveChanges, and
    /// Islem flushes it when it commits. The description is cut to its first 1000 characters.
    /// </summary>
    public void Kaydet(string islem, string varlik, string kayitId, string aciklama)
    {
        IslemKayitlari.Add(new Veri.IslemKaydi
        {
            Zaman = Saat.Simdi, KullaniciId = Kullanici.Id, KullaniciAd = Kullanici.Ad,
            Islem = islem, Varlik = varlik, KayitId = kayitId,
            Aciklama = aciklama.Length > 1000 ? aciklama[..1000] : aciklama,
        });
    }

    /// <summary>
    /// Runs the work, saves once, then commits, and the Esitleyici is told whether the work ended
    /// or was cancelled. On any exception the whole transaction rolls back and the tracker is
    /// cleared, so no half-applied entity stays behind.
    /// </summary>
    public T Islem<T>(Func<T> is_)
    {
        // A nested call just runs the work without saving or committing. The outermost Islem does
        // the single save, and an exception travels up to its rollback.
        if (Database.CurrentTransaction is not null) return is_();
        using var tx = Database.BeginTransaction();
        try
        {
            var sonuc = is_();
            // Called after the work, so everything the work tracked is saved in one SaveChanges
            // inside this transaction. Because the transaction already exists, KaydetCekirdek does
            // not open its own.
            SaveChanges();
            Esitleme?.IslemSonu();
            tx.Commit();
            return sonuc;
        }
        catch
        {
            tx.Rollback();
            Esitleme?.IslemIptal();
            // Clearing drops every tracked entity, including ones loaded before the call, so
            // callers must reload what they still need.
            ChangeTracker.Clear();
            throw;
        }
    }
    /// <summary>
    /// The Action overload wraps the work so that the generic path handles it.
    /// </summary>
    public void Islem(Action is_) => Islem<int>(() => { is_(); return 0; });

    // ---------- Ayarlar ve sayaç ----------
    public string AyarAl(string anahtar, string varsayilan = "")
        => Ayarlar.AsNoTracking().FirstOrDefault(x => x.Anahtar == anahtar)?.Deger ?? varsayilan;

    /// <summary>
    /// Falls back to the default when the key is missing or its text is not a valid int.
    /// </summary>
    public int AyarSayi(string anahtar, int varsayilan)
        => int.TryParse(AyarAl(anahtar), out var n) ? n : varsayilan;

    /// <summary>
    /// Updates the tracked row or inserts a new one, then saves at once through the full
    /// SaveChanges path.
    /// </summary>
    public void AyarYaz(string anahtar, string deger)
    {
        var s = Ayarlar.FirstOrDefault(x => x.Anahtar == anahtar);
        if (s == null) Ayarlar.Add(new Ayar { Anahtar = anahtar, Deger = deger });
        else s.Deger = deger;
        SaveChanges();
    }

    /// <summary>
    /// Builds numbers of the form prefix-year-sequence, padded to at least four digits; for
    /// example, the seventh number for prefix FT gives "FT-&lt;year&gt;-0007". The year is part of
    /// every counter key, so each prefix starts again at 1 each year.
    /// </summary>
    public string SiradakiNo(string onEk)
    {
        var es = Esitleme;
        if (es != null && es is { Kurulu: true })
        {
            // The counter name sent to the Esitleyici is the prefix and year joined by a colon.
            var yil = $"{onEk}:{Saat.Bugun.Year}";
            var id = es.SayacAl(yil);
            // A non-null value from SayacAl is used as it is; a null one falls through to the
            // device-local counter.
            if (id != null) return $"{onEk}-{Saat.Bugun.Year}-{id:0000}";
            // Çevrimdışı — bu cihazda yerel sayaç; numaraya cihaz eki eklenir.
            var yerel = $"sayac-yerel:{yil}";
            var yerelKayit = Ayarlar.FirstOrDefault(x => x.Anahtar == yerel);
            // The first call stores "1" and returns 1, and later calls add one to the stored text.
            // int.Parse throws if that text is not a number.
            int sirali = yerelKayit == null ? 1 : int.Parse(yerelKayit.Deger) + 1;
            if (yerelKayit == null) Ayarlar.Add(new Ayar { Anahtar = yerel, Deger = "1" });
            else yerelKayit.Deger = sirali.ToString();
            SaveChanges();
            // The device suffix CihazKisa makes offline numbers differ from online ones and from
            // those of other devices sharing the same local sequence.
            return $"{onEk}-{Saat.Bugun.Year}-{sirali:0000}-{es.CihazKisa}";
        }
        // Without an installed Esitleyici, a plain per-file counter under a different key prefix
        // is used, separate from the offline counter.
        var anahtar = $"sayac:{onEk}:{Saat.Bugun.Year}";
        var s = Ayarlar.FirstOrDefault(x => x.Anahtar == anahtar);
        int n = s == null ? 1 : int.Parse(s.Deger) + 1;
        if (s == null) Ayarlar.Add(new Ayar { Anahtar = anahtar, Deger = "1" });
        else s.Deger = n.ToString();
        // Saving now persists the counter at once. Inside Islem it is still within the outer
        // transaction and rolls back with it.
        SaveChanges();
        return $"{onEk}-{Saat.Bugun.Year}-{n:0000}";
    }

    /// <summary>
    /// Runs only from KaydetCekirdek when an Esitleyici is active, once for entities and once for
    /// audit rows.
    /// </summary>
    private void IdAta()
    {
        foreach (var e in ChangeTracker.Entries().Where(x => x.State == EntityState.Added).ToList())
        {
            var prop = e.Property("Id");
            // Ids that a caller set itself are kept, so rows created with a known number keep it.
            if (!prop.IsTemporary && prop.CurrentValue is int m && m > 0) continue;   // numara zaten var
            prop.CurrentValue = SonrakiId();
            // Marking the value non-temporary makes EF insert this number instead of treating it
            // as a placeholder.
            prop.IsTemporary = false;
        }
    }

    /// <summary>Bu cihazın bir sonraki kayıt numarası (kira tüketilir; bitince yeni blok alınır).</summary>
    internal int SonrakiId()
    {
        // The lease is loaded lazily, on the first number requested by this context instance.
        if (!_idHazir) IdYukle();
        // _idBit is exclusive: with block [1000, 2000) the numbers 1000 through 1999 are handed
        // out, and the request that would return 2000 fetches a new block first.
        if (_idSonraki >= _idBit)
        {
            // Without an Esitleyici, a used-up block cannot be renewed, so the save fails.
            var es = Esitleme ?? throw new IsKuraliHatasi(
                "Yeni kayıt numarası alınamadı. İnternete bağlanıp programı yeniden açın.");
            // Yerel mode never contacts the server, so a full block can only be refilled after
            // switching modes.
            if (es.Mod == EsitlemeModu.Yerel)
                throw new IsKuraliHatasi(
                    "Bu bilgisayarın kayıt numarası bloğu doldu. Yeni blok için Ayarlar › Veri ve eşitleme'den eşitlemeyi açıp bir kez eşitleyin (yerel modda sunucuya bağlanılmaz).");
            // A connection failure is turned into a business error; other exceptions from KiraAl
            // pass through unchanged.
            try { (_idSonraki, _idBit) = es.KiraAl(); }
            catch (BaglantiHatasi)
            {
                throw new IsKuraliHatasi(
                    "Yeni kayıt için internet bağlantısı gerekiyor (bu bilgisayarın kayıt numarası bloğu doldu). Bağlantı gelince tekrar deneyin.");
            }
            // Both new bounds are written right away, so the next IdYukle finds the same block.
            EsDurumYaz("kira_bas", _idSonraki.ToString());
            EsDurumYaz("kira_bit", _idBit.ToString());
        }
        // This flags the cursor so KaydetCekirdek writes id_sonraki back after the save.
        _idKirli = true;
        return _idSonraki++;
    }
    private void IdYukle()
    {
        // The stored lease sits in _esitle_durum, so the extra tables must exist before it can be
        // read.
        EsitlemeTablolari();
        // An empty kira_bas means no lease was ever stored. The device may then use the whole
        // range from 1 to int.MaxValue - 1.
        bool garanti = EsDurumAl("kira_bas") == "";   // kira yok: sınırsız
        int.TryParse(EsDurumAl("kira_bas"), out var kb);
        int s = garanti ? 1 : kb;
        int x; int.TryParse(EsDurumAl("kira_bit"), out x);
        int u; int.TryParse(EsDurumAl("id_sonraki"), out u);
        int g = garanti ? int.MaxValue - 1 : x;
        // The next id is the largest of three values: the block start, the stored cursor, and one
        // past the highest Id already used inside the block. For example, with start 1000, end
        // 2000, cursor 1005 and a highest used Id of 1010, the next id is 1011. After
        // IdKirasiSifirla all three are 0, so the next id and the end are both 0, and SonrakiId
        // fetches a new block at once.
        _idSonraki = Math.Max(Math.Max(s, u), g > s ? EnBuyukId(s, g) + 1 : 0);
        _idBit = g;
        _idHazir = true;
    }
    /// <summary>
    /// Stores "0", not "", so the next load finds a lease of zero size, not the unlimited no-lease
    /// case.
    /// </summary>
    public void IdKirasiSifirla()
    {
        EsitlemeTablolari();
        EsDurumYaz("kira_bas", "0");
        EsDurumYaz("kira_bit", "0");
        EsDurumYaz("id_sonraki", "0");
        // Makes the next request reload the lease from the stored values.
        _idHazir = false;
    }

    /// <summary>
    /// Takes a block from the given Esitleyici and stores it with the cursor at its start. IdYukle
    /// still moves past any Id already used inside the block.
    /// </summary>
    public void IdKirasiAl(Esitleyici es)
    {
        var (bas, bit) = es.KiraAl();
        EsDurumYaz("kira_bas", bas.ToString());
        EsDurumYaz("kira_bit", bit.ToString());
        EsDurumYaz("id_sonraki", bas.ToString());
        _idHazir = false;
    }

    /// <summary>
    /// Only forces a reload from stored state on the next request; nothing is read now.
    /// </summary>
    public void IdKirasiYenile() => _idHazir = false;
    /// <summary>
    /// With no stored lease this is close to int.MaxValue, because the block then reaches
    /// int.MaxValue - 1.
    /// </summary>
    public int IdKalan()
    {
        if (!_idHazir) IdYukle();
        return _idBit - _idSonraki;
    }
    /// <summary>
    /// Takes the highest Id in the half-open range [bas, bit) across every mapped entity table, so
    /// every mapped table needs an Id column. The _esitle_ tables are not in the EF model and are
    /// not scanned, and a range with no rows gives 0.
    /// </summary>
    public int EnBuyukId(int bas = 0, int bit = int.MaxValue)
    {
        int en = 0;
        foreach (var et in Model.GetEntityTypes())
        {
            // MAX over no rows comes back as null, which EsSkaler passes on as null.
            var v = EsSkaler($"SELECT MAX(Id) FROM \"{et.GetTableName()}\" WHERE Id>=@p0 AND Id<@p1", bas, bit);
            if (v != null && v is not DBNull) en = Math.Max(en, Convert.ToInt32(v));
        }
        return en;
    }

    // ---------- Eşitleme ek tabloları ve ham SQL erişimi ----------
    private bool _esTablo;
    public void EsitlemeTablolari()
    {
        if (_esTablo) return;
        // The five CREATE TABLE IF NOT EXISTS statements do nothing on a file that already has the
        // tables. Of these tables, only the key-value table _esitle_durum is read or written in
        // this class.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS _esitle_durum (k TEXT PRIMARY KEY, v TEXT);
CREATE TABLE IF NOT EXISTS _esitle_rev (t TEXT NOT NULL, id INTEGER NOT NULL, rev INTEGER NOT NULL, PRIMARY KEY (t, id));
CREATE TABLE IF NOT EXISTS _esitle_kuyruk (no INTEGER PRIMARY KEY AUTOINCREMENT, paket TEXT NOT NULL, veri TEXT NOT NULL, at TEXT);
CREATE TABLE IF NOT EXISTS _esitle_cakisma (no INTEGER PRIMARY KEY AUTOINCREMENT, at TEXT, t TEXT, kayit_id INTEGER, aciklama TEXT, veri TEXT, okundu INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS _esitle_ek (t TEXT NOT NULL, id INTEGER NOT NULL, json TEXT NOT NULL, PRIMARY KEY (t, id));");
        _esTablo = true;
    }
    public string EsDurumAl(string k)
    {
        EsitlemeTablolari();
        // A missing key, or a stored non-string value, comes back as the empty string. IdYukle
        // relies on this to detect the no-lease case.
        return EsSkaler("SELECT v FROM _esitle_durum WHERE k=@p0", k) as string ?? "";
    }
    public void EsDurumYaz(string k, string v)
    {
        EsitlemeTablolari();
        // An upsert: it inserts the key or replaces its value, so repeated writes keep one row per
        // key.
        EsYurut("INSERT INTO _esitle_durum (k,v) VALUES (@p0,@p1) ON CONFLICT(k) DO UPDATE SET v=excluded.v", k, v);
    }

    private System.Data.Common.DbCommand Komut(string sql, object?[] p)
    {
        Database.OpenConnection();
        var cmd = Database.GetDbConnection().CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = Database.CurrentTransaction?.GetDbTransaction();
        for (int i = 0; i < p.Length; i++)
        {
            var prm = cmd.CreateParameter();
            prm.ParameterName = "@p" + i;
            prm.Value = p[i] ?? DBNull.Value;
            cmd.Parameters.Add(prm);
        }
        return cmd;
    }
    public object? EsSkaler(string sql, params object?[] p)
    {
        // Disposing the command leaves the connection open for the context.
        using var cmd = Komut(sql, p);
        var v = cmd.ExecuteScalar();
        // A SQL NULL result comes back as C# null; no rows also gives null.
        return v is DBNull ? null : v;
    }
    public int EsYurut(string sql, params object?[] p)
    {
        using var cmd = Komut(sql, p);
        // Returns the count of affected rows as reported by the provider.
        return cmd.ExecuteNonQuery();
    }
    public List<object?[]> EsSorgu(string sql, params object?[] p)
    {
        // All rows are read into memory before returning. Each row is an array in column order,
        // with SQL NULL turned into null.
        using var cmd = Komut(sql, p);
        using var r = cmd.ExecuteReader();
        var liste = new List<object?[]>();
        while (r.Read())
        {
            var s = new object?[r.FieldCount];
            for (int i = 0; i < s.Length; i++) s[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            liste.Add(s);
        }
        return liste;
    }
    /// <summary>
    /// Calls the generic reader through reflection for a type known only at run time. The type must
    /// be a class mapped in this model; a value type makes MakeGenericMethod throw.
    /// </summary>
    public List<object> TumKayitlar(Type t)
    {
        var gen = typeof(FirmaDb).GetMethod(nameof(TumKayitlarT),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .MakeGenericMethod(t);
        return (List<object>)gen.Invoke(this, null)!;
    }
    /// <summary>
    /// Reads the whole table untracked, so changes to the returned objects are not saved.
    /// </summary>
    private List<object> TumKayitlarT<T>() where T : class
        => Set<T>().AsNoTracking().Cast<object>().ToList();

    private static readonly JsonSerializerOptions Js = new() { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Adds a BirimKaynak row only when the database has none for this kind and id. The row is
    /// saved by the second save in SaveChanges.
    /// </summary>
    private void BirimKaynagiEkle(string tur, int id, int vb)
    {
        if (!BirimKaynaklari.Any(y => y.Tur == tur && y.KayitId == id))
            BirimKaynaklari.Add(new BirimKaynak { Tur = tur, KayitId = id, BirimId = vb });
    }
}
