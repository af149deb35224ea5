/*
 * Plain data records, each a sealed class deriving from Varlik with settable properties and no
 * behaviour, covering restaurant tables, menus and checks, cheques and notes, sales opportunities
 * and quotes, CRM activity, warranty and service, exchange rates, real-estate listings and
 * rentals, integration and bank-import logs, messaging consent, online sales channels, events,
 * attachments, recurring costs, budgets, reconciliations and credit limits. Records refer to each
 * other only through integer id properties such as AdisyonKalem.AdisyonId, not object references.
 * Money is held in long fields with a Kurus suffix, quantities in decimal, and rates as int or
 * decimal percentages. String properties start as an empty string and the byte array as an empty
 * array, so a fresh instance has no null there until one is assigned.
 */
using System;

namespace WelvoLia.Core.Veri
{
    /// <summary>
    /// A new table starts active, seating 4, in the "Salon" section unless these defaults are
    /// overwritten.
    /// </summary>
    public sealed class Masa : Varlik
    {
        public int Sira { get; set; }
        public string Ad { get; set; } = "";
        public string Bolum { get; set; } = "Salon";
        public int Kapasite { get; set; } = 4;
        public bool Aktif { get; set; } = true;
    }

    /// <summary>
    /// KdvOran is a whole-number percentage defaulting to 10, so a fractional rate cannot be stored
    /// here; UrunId is nullable, so a menu item need not be tied to a product.
    /// </summary>
    [Denetlenir]
    public sealed class MenuKalem : Varlik
    {
        public string Ad { get; set; } = "";
        public string Kategori { get; set; } = "";   // Çorba, Ana Yemek, Tatlı, İçecek …
        public long FiyatKurus { get; set; }
        public int KdvOran { get; set; } = 10;
        public bool Mutfak { get; set; } = true;      // false ise direkt “servis edildi”
        public int? UrunId { get; set; }              // stoktan düş
        public int Sira { get; set; }
        public bool Aktif { get; set; } = true;
    }

    /// <summary>
    /// Joins one MenuKalem to one product by id with a decimal quantity; nothing here stops several
    /// rows sharing a MenuKalemId, so a dish can list several ingredients.
    /// </summary>
    public sealed class ReceteSatir : Varlik
    {
        public int MenuKalemId { get; set; }
        public int UrunId { get; set; }
        public decimal Miktar { get; set; }           // menü porsiyonu başına kaç birim
    }

    // Adisyon
    [Denetlenir]
    public sealed class Adisyon : Varlik
    {
        public string No { get; set; } = "";
        public AdisyonTuru Tur { get; set; }
        /// <summary>
        /// MasaId and CariId are both nullable, so a check may point to a table, a customer
        /// account, both or neither; MusteriAd, Telefon and Adres carry free text beside them.
        /// </summary>
        public int? MasaId { get; set; }
        public int? CariId { get; set; }              // paket müşteri
        public string MusteriAd { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Adres { get; set; } = "";
        public int KisiSayisi { get; set; } = 1;
        public DateTime Acilis { get; set; }
        /// <summary>
        /// Nullable, unlike Acilis, so a check can exist with no closing time recorded.
        /// </summary>
        public DateTime? Kapanis { get; set; }
        public AdisyonDurumu Durum { get; set; }
        /// <summary>
        /// The discount is an absolute amount while the service charge is a whole-number
        /// percentage, for example ServisYuzde 10 for ten percent; the two are stored in different
        /// units.
        /// </summary>
        public long IndirimKurus { get; set; }
        public int ServisYuzde { get; set; }
        public string Acan { get; set; } = "";
        public string Not { get; set; } = "";
        public int? BelgeId { get; set; }             // kapanınca kesilen fatura
        public string IptalNedeni { get; set; } = "";
    }

    [Denetlenir]
    public sealed class AdisyonKalem : Varlik
    {
        /// <summary>
        /// A line holds its own Ad, BirimFiyatKurus and KdvOran next to MenuKalemId, so these
        /// values can differ from the current MenuKalem record.
        /// </summary>
        public int AdisyonId { get; set; }
        public int MenuKalemId { get; set; }
        public string Ad { get; set; } = "";
        /// <summary>
        /// Decimal with default 1, so fractional quantities such as 0.5 fit.
        /// </summary>
        public decimal Miktar { get; set; } = 1;
        public long BirimFiyatKurus { get; set; }
        public int KdvOran { get; set; }
        public string Not { get; set; } = "";
        public MutfakDurumu Mutfak { get; set; }
        /// <summary>
        /// Complimentary and cancelled lines are marked by flags on the row, with IptalNedeni
        /// holding the cancellation text.
        /// </summary>
        public bool Ikram { get; set; }
        /// <summary>
        /// Defaults to true, so a line is marked for the kitchen unless this is set to false.
        /// </summary>
        public bool MutfakaGider { get; set; } = true;
        public bool Iptal { get; set; }
        public string IptalNedeni { get; set; } = "";
        public DateTime Zaman { get; set; }
        public string Kullanici { get; set; } = "";
    }

    [Denetlenir]
    public sealed class AdisyonOdeme : Varlik
    {
        /// <summary>
        /// Nothing here limits a check to one payment row, so a check can be split across several
        /// accounts and methods; Yontem defaults to "Nakit".
        /// </summary>
        public int AdisyonId { get; set; }
        public int HesapId { get; set; }
        public string Yontem { get; set; } = "Nakit";
        public long TutarKurus { get; set; }
        public DateTime Zaman { get; set; }
        /// <summary>
        /// Nullable, so a payment can be recorded without a linked movement id.
        /// </summary>
        public int? HareketId { get; set; }
    }

    // Çek/Senet portföyü + hareket zinciri
    [Denetlenir]
    public sealed class CekSenet : Varlik
    {
        /// <summary>
        /// IslemTarihi and Vade are DateOnly, so the entry date and due date carry no time of day.
        /// </summary>
        public CekSenetTuru Tur { get; set; }
        public string No { get; set; } = "";
        public string SeriNo { get; set; } = "";
        public string Banka { get; set; } = "";
        public string Sube { get; set; } = "";
        public string Borclu { get; set; } = "";      // çekin asıl borçlusu (alınan çekte karşı taraftan farklı olabilir)
        public int CariId { get; set; }               // karşı cari
        public long TutarKurus { get; set; }
        public DateOnly IslemTarihi { get; set; }
        public DateOnly Vade { get; set; }
        public CekSenetDurumu Durum { get; set; }
        /// <summary>
        /// Both nullable: a cheque may have no holding account and no endorsement target set.
        /// </summary>
        public int? KonumHesapId { get; set; }        // portföyse hangi kasada/portföy hesabında
        public int? CiroCariId { get; set; }          // ciro edildiyse kime
        public string Aciklama { get; set; } = "";
    }

    [Denetlenir]
    public sealed class CekSenetHareket : Varlik
    {
        /// <summary>
        /// One row per status change for a cheque, using the same CekSenetDurumu type as
        /// CekSenet.Durum, with its date, user and optional movement id.
        /// </summary>
        public int CekSenetId { get; set; }
        public DateOnly Tarih { get; set; }
        public CekSenetDurumu Durum { get; set; }
        public string Aciklama { get; set; } = "";
        public int? HareketId { get; set; }
        public string Kullanici { get; set; } = "";
    }

    // Fırsat (pipeline)
    [Denetlenir]
    public sealed class Firsat : Varlik
    {
        public string No { get; set; } = "";
        public string Baslik { get; set; } = "";
        public int CariId { get; set; }
        public FirsatAsamasi Asama { get; set; }
        public long TahminiTutarKurus { get; set; }
        /// <summary>
        /// A plain int with no range enforced by this class.
        /// </summary>
        public int Olasilik { get; set; }
        public DateOnly? BeklenenTarih { get; set; }
        public int? TemsilciId { get; set; }
        public string Kaynak { get; set; } = "";
        public string KayipNedeni { get; set; } = "";
        /// <summary>
        /// The won document id and the closing date are nullable, so an open opportunity leaves
        /// both unset.
        /// </summary>
        public int? KazanilanBelgeId { get; set; }
        public DateOnly AcilisTarihi { get; set; }
        public DateOnly? KapanisTarihi { get; set; }
        public string Aciklama { get; set; } = "";
    }

    // Teklif sürüm ağacı
    [Denetlenir]
    public sealed class TeklifSurumu : Varlik
    {
        /// <summary>
        /// Several versions can share a FirsatId, told apart by SurumNo; BelgeId is not nullable,
        /// so each version names a document id.
        /// </summary>
        public int FirsatId { get; set; }
        public int SurumNo { get; set; }
        public int BelgeId { get; set; }
        public DateOnly Tarih { get; set; }
        public long ToplamKurus { get; set; }
        public string Not { get; set; } = "";
    }

    // ================= CRM ETKILESIM =================

    // Etkileşim
    [Denetlenir]
    public sealed class Aktivite : Varlik
    {
        /// <summary>
        /// CariId is required while FirsatId is optional, so an activity can stand alone or attach
        /// to an opportunity.
        /// </summary>
        public int CariId { get; set; }
        public int? FirsatId { get; set; }
        public AktiviteTuru Tur { get; set; }
        public DateTime Zaman { get; set; }
        public string Konu { get; set; } = "";
        public string Not { get; set; } = "";
        public int? SorumluId { get; set; }
        public bool Tamamlandi { get; set; }
        public string Olusturan { get; set; } = "";
    }

    // Hedef (aylık, komisyonlu)
    [Denetlenir]
    public sealed class SatisHedefi : Varlik
    {
        /// <summary>
        /// Yil and Ay are separate ints with no range check here; KomisyonYuzde is decimal, so a
        /// rate such as 2.5 can be stored.
        /// </summary>
        public int KullaniciId { get; set; }
        public int Yil { get; set; }
        public int Ay { get; set; }
        public long HedefKurus { get; set; }
        public decimal KomisyonYuzde { get; set; }
    }

    // ================= SERVIS =================

    // Garanti + servis
    [Denetlenir]
    public sealed class Garanti : Varlik
    {
        public int CariId { get; set; }
        public int? BelgeId { get; set; }             // sattığımız belge
        /// <summary>
        /// UrunId is optional and Urun is free text beside it, so a warranty can describe a product
        /// with no product record.
        /// </summary>
        public int? UrunId { get; set; }
        public string Urun { get; set; } = "";
        public string SeriNo { get; set; } = "";
        public DateOnly Baslangic { get; set; }
        public DateOnly Bitis { get; set; }
        public string Kosullar { get; set; } = "";
    }

    [Denetlenir]
    public sealed class ServisTalebi : Varlik
    {
        public string No { get; set; } = "";
        public int CariId { get; set; }
        public int? GarantiId { get; set; }
        public DateOnly Tarih { get; set; }
        public bool GarantiKapsaminda { get; set; }
        public string Sikayet { get; set; } = "";
        /// <summary>
        /// Status is a free string defaulting to "Açık" rather than an enum as in most other
        /// records here.
        /// </summary>
        public string Durum { get; set; } = "Açık";
        public DateOnly? KapanisTarihi { get; set; }
        public string Sonuc { get; set; } = "";
    }

    // İkincil para birimi: kayıt tutarının yanına yazılan kur ve anındaki döviz karşılığı
    [Denetlenir]
    public sealed class DovizKaydi : Varlik
    {
        /// <summary>
        /// Tur together with KayitId names the annotated record by a type string and id instead of
        /// a typed reference.
        /// </summary>
        public string Tur { get; set; } = "";
        public int KayitId { get; set; }
        public string Kod { get; set; } = "";       // USD, EUR
        public decimal Kur { get; set; }
        public decimal DovizTutar { get; set; }
    }

    // Döviz kuru (günlük)
    [Denetlenir]
    public sealed class KurKaydi : Varlik
    {
        /// <summary>
        /// Buying and selling rates are kept apart as decimals for each date and currency code.
        /// </summary>
        public DateOnly Tarih { get; set; }
        public string Kod { get; set; } = "";       // USD, EUR
        public decimal Alis { get; set; }
        public decimal Satis { get; set; }
        public string Kaynak { get; set; } = "";
    }

    [Denetlenir]
    public sealed class Portfoy : Varlik
    {
        // Portföy / mülk
        public string No { get; set; } = "";
        /// <summary>
        /// Tur is free text defaulting to "Daire"; M2 is decimal, and Kat and BinaYasi are nullable
        /// so unknown values stay null.
        /// </summary>
        public string Tur { get; set; } = "Daire";
        public string Baslik { get; set; } = "";
        public string Il { get; set; } = "";
        public string Ilce { get; set; } = "";
        public string Mahalle { get; set; } = "";
        public string Adres { get; set; } = "";
        public decimal M2 { get; set; }
        public string Oda { get; set; } = "";        // 2+1 vb.
        public int? Kat { get; set; }
        public int? BinaYasi { get; set; }
        public long FiyatKurus { get; set; }
        public IlanTuru Ilan { get; set; }
        public int? SahipCariId { get; set; }
        /// <summary>
        /// Nullable, so a listing can have no authorisation end date.
        /// </summary>
        public DateOnly? YetkiBitis { get; set; }
        public decimal KomisyonYuzde { get; set; }
        public PortfoyDurumu Durum { get; set; }
        public string Not { get; set; } = "";
    }

    [Denetlenir]
    public sealed class EmlakTalep : Varlik
    {
        // Müşteri arama kriteri
        public string No { get; set; } = "";
        /// <summary>
        /// Turler, Bolgeler and Odalar are each a single string; the price and area bounds are
        /// nullable, so an omitted bound stays null.
        /// </summary>
        public int CariId { get; set; }              // aranan (alıcı/kiracı)
        public IlanTuru Ilan { get; set; }
        public string Turler { get; set; } = "";
        public string Bolgeler { get; set; } = "";
        public string Odalar { get; set; } = "";
        public long? EnAzKurus { get; set; }
        public long? EnCokKurus { get; set; }
        public decimal? EnAzM2 { get; set; }
        public EmlakTalepDurumu Durum { get; set; }
        public string Not { get; set; } = "";
    }

    [Denetlenir]
    public sealed class Gosterim : Varlik
    {
        /// <summary>
        /// Links a listing to the person shown it, with TalepId optional so a showing need not come
        /// from a search request.
        /// </summary>
        public int PortfoyId { get; set; }
        public int CariId { get; set; }              // gösterilen kişi
        public int? TalepId { get; set; }
        public DateTime Zaman { get; set; }
        public string Danisman { get; set; } = "";
        public string Sonuc { get; set; } = "";
        public string Not { get; set; } = "";
    }

    [Denetlenir]
    public sealed class EmlakIslem : Varlik
    {
        /// <summary>
        /// Buyer and seller commission are separate amounts, each with its own optional document
        /// id; KdvOran defaults to 20.
        /// </summary>
        public string No { get; set; } = "";
        public int PortfoyId { get; set; }
        public int AliciCariId { get; set; }
        public DateOnly Tarih { get; set; }
        public long BedelKurus { get; set; }
        public int KdvOran { get; set; } = 20;
        public long AliciKomisyonKurus { get; set; }
        public long SaticiKomisyonKurus { get; set; }
        public int? AliciBelgeId { get; set; }
        public int? SaticiBelgeId { get; set; }
        public string Not { get; set; } = "";
    }

    [Denetlenir]
    public sealed class KiraTakip : Varlik
    {
        /// <summary>
        /// OdemeGunu is an int defaulting to 1 with no range check here; Bitis is nullable so an
        /// open-ended lease has no end date.
        /// </summary>
        public int PortfoyId { get; set; }
        public int KiraciCariId { get; set; }
        public long AylikKurus { get; set; }
        public DateOnly Baslangic { get; set; }
        public DateOnly? Bitis { get; set; }
        public int OdemeGunu { get; set; } = 1;
        public bool Aktif { get; set; } = true;
        public string Not { get; set; } = "";
    }

    public sealed class KiraOdeme : Varlik
    {
        /// <summary>
        /// Donem and Tarih are separate dates, so the period a payment covers is stored apart from
        /// the day it was made.
        /// </summary>
        public int TakipId { get; set; }
        public DateOnly Donem { get; set; }
        public long TutarKurus { get; set; }
        public DateOnly Tarih { get; set; }
        public string Yontem { get; set; } = "";
        public string Not { get; set; } = "";
    }

    public sealed class PortfoyGorsel : Varlik
    {
        /// <summary>
        /// Yol is a plain string path and Sira an int for ordering images of one listing.
        /// </summary>
        public int PortfoyId { get; set; }
        public string Yol { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public int Sira { get; set; }
    }

    // Entegrasyonlar için harici kimlik kaydı
    [Denetlenir]
    [Silinemez]
    public sealed class EntegrasyonKaydi : Varlik
    {
        /// <summary>
        /// Tur, Saglayici, Ref and DisKimlik are all strings; Test marks entries flagged as test
        /// records.
        /// </summary>
        public string Tur { get; set; } = "";
        public string Saglayici { get; set; } = "";
        public string Ref { get; set; } = "";
        public string DisKimlik { get; set; } = "";
        public int? BelgeId { get; set; }
        public string Durum { get; set; } = "";
        public string Hata { get; set; } = "";
        public DateTime Zaman { get; set; }
        public string Kullanici { get; set; } = "";
        public bool Test { get; set; }
    }

    // Banka hareket taslağı; kullanıcı onaylayınca hesap hareketi üretilir.
    [Denetlenir]
    public sealed class BankaHareketTaslagi : Varlik
    {
        /// <summary>
        /// HareketId stays nullable beside Durum; OneriCariId and OneriNedeni hold an optional
        /// suggested account and the text for it.
        /// </summary>
        public int HesapId { get; set; }
        public DateOnly Tarih { get; set; }
        public long TutarKurus { get; set; }
        public string DisKimlik { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public string KarsiAd { get; set; } = "";
        public string KarsiIban { get; set; } = "";
        public int? OneriCariId { get; set; }
        public string OneriNedeni { get; set; } = "";
        public BankaTaslakDurumu Durum { get; set; }
        public int? HareketId { get; set; }
        public bool Test { get; set; }
    }

    // İleti izni kayıtları: silmek yerine GeriAlindi set edilir (Silinemez).
    [Denetlenir]
    [Silinemez]
    public sealed class IletiIzni : Varlik
    {
        /// <summary>
        /// Kanal defaults to "whatsapp", so a record created without setting it is tied to that
        /// channel.
        /// </summary>
        public int CariId { get; set; }
        public string Kanal { get; set; } = "whatsapp";
        public string Telefon { get; set; } = "";
        public DateTime Verildi { get; set; }
        public DateTime? GeriAlindi { get; set; }
        public string Kaynak { get; set; } = "";
        public string Kaydeden { get; set; } = "";
    }

    [Denetlenir]
    public sealed class EtKanal : Varlik
    {
        /// <summary>
        /// KomisyonYuzde is a decimal percentage and KargoKurus a fixed amount, both set per
        /// channel.
        /// </summary>
        public int CariId { get; set; }
        public string Ad { get; set; } = "";
        public decimal KomisyonYuzde { get; set; }
        public long KargoKurus { get; set; }
        public bool Aktif { get; set; } = true;
    }

    [Denetlenir]
    public sealed class EtSiparis : Varlik
    {
        /// <summary>
        /// Commission and shipping are also stored as amounts on each order, so they need not match
        /// the channel's current settings.
        /// </summary>
        public int KanalId { get; set; }
        public DateOnly Tarih { get; set; }
        public string KanalNo { get; set; } = "";
        public string Musteri { get; set; } = "";
        public string Il { get; set; } = "";
        public EtSiparisDurumu Durum { get; set; }
        public long ToplamKurus { get; set; }
        public long KomisyonKurus { get; set; }
        public long KargoKurus { get; set; }
        public string KargoFirma { get; set; } = "";
        public string TakipNo { get; set; } = "";
        public int? SatisBelgeId { get; set; }
        public int? GiderBelgeId { get; set; }
        /// <summary>
        /// A single refund amount per order beside the item-level IadeMiktar.
        /// </summary>
        public long IadeKurus { get; set; }
        public string Not { get; set; } = "";
    }

    public sealed class EtSiparisKalem : Varlik
    {
        /// <summary>
        /// IadeMiktar is decimal beside Miktar, so part of a line's quantity can be marked as
        /// returned; MaliyetKurus is held per line.
        /// </summary>
        public int SiparisId { get; set; }
        public int UrunId { get; set; }
        public string Ad { get; set; } = "";
        public decimal Miktar { get; set; }
        public long BirimFiyatKurus { get; set; }
        public decimal IadeMiktar { get; set; }
        public long MaliyetKurus { get; set; }
    }

    // Organizasyon etkinliği — düğün, toplantı, kokteyl, özel etkinlik.
    [Denetlenir]
    public sealed class Etkinlik : Varlik
    {
        /// <summary>
        /// Baslangic and Bitis are DateTime, so times of day are kept; Tur defaults to "Düğün" and
        /// KdvOran to 20.
        /// </summary>
        public string No { get; set; } = "";
        public string Ad { get; set; } = "";
        public string Tur { get; set; } = "Düğün";
        public int CariId { get; set; }
        public DateTime Baslangic { get; set; }
        public DateTime Bitis { get; set; }
        public string Mekan { get; set; } = "";
        public int KisiSayisi { get; set; }
        public EtkinlikDurumu Durum { get; set; }
        public int KdvOran { get; set; } = 20;
        public int? BelgeId { get; set; }
        public string Not { get; set; } = "";
        public string IptalNedeni { get; set; } = "";
    }

    [Denetlenir]
    public sealed class EtkinlikKalem : Varlik
    {
        /// <summary>
        /// Sale and cost amounts sit side by side; TedarikciCariId and AlisBelgeId are optional,
        /// and Siparis is a plain flag.
        /// </summary>
        public int EtkinlikId { get; set; }
        public string Ad { get; set; } = "";
        public string Birim { get; set; } = "adet";
        public decimal Miktar { get; set; } = 1;
        public long SatisKurus { get; set; }
        public long MaliyetKurus { get; set; }
        public int? TedarikciCariId { get; set; }
        public bool Siparis { get; set; }
        public int? AlisBelgeId { get; set; }
    }

    // Etkinlik ödeme planı (kapora/ara ödeme/bakiye)
    public sealed class EtkinlikOdemePlan : Varlik
    {
        /// <summary>
        /// Planned and paid amounts are separate, so partial payment fits: TutarKurus 50000 with
        /// OdenenKurus 20000 leaves a gap of 30000.
        /// </summary>
        public int EtkinlikId { get; set; }
        public DateOnly Vade { get; set; }
        public long TutarKurus { get; set; }
        public long OdenenKurus { get; set; }
        public string Aciklama { get; set; } = "";
    }

    // Etkinlik görev satırı
    public sealed class EtkinlikGorev : Varlik
    {
        /// <summary>
        /// SonTarih is nullable and Sorumlu is free text rather than an id.
        /// </summary>
        public int EtkinlikId { get; set; }
        public DateOnly? SonTarih { get; set; }
        public string Sorumlu { get; set; } = "";
        public bool Tamam { get; set; }
        public string Ad { get; set; } = "";
    }

    // Hazır açıklamalar
    [Denetlenir]
    public sealed class HazirAciklama : Varlik
    {
        /// <summary>
        /// Kullanim is a plain int counter and Kod a free string; KategoriId is nullable so a text
        /// need not belong to a category.
        /// </summary>
        public KategoriTuru Tur { get; set; }
        public int? KategoriId { get; set; }
        public string Metin { get; set; } = "";
        public int Sira { get; set; }
        public bool Aktif { get; set; } = true;
        public int Kullanim { get; set; }
        public string Kod { get; set; } = "";
    }

    // Belge ve hareket ekleri; içerik parçalara bölünerek saklanır, parça sayısı kaydedilir.
    [Denetlenir]
    public sealed class FinansEk : Varlik
    {
        /// <summary>
        /// BelgeId and HareketId are both nullable, so an attachment may reference either, both or
        /// neither; Kaldirildi is a flag on the row.
        /// </summary>
        public int? BelgeId { get; set; }
        public int? HareketId { get; set; }
        public string Ad { get; set; } = "";
        public string Uzanti { get; set; } = "";
        public long Boyut { get; set; }
        public string Sha256 { get; set; } = "";
        public int ParcaSayisi { get; set; }
        public DateTime Yukleme { get; set; }
        public string Yukleyen { get; set; } = "";
        public bool Kaldirildi { get; set; }
    }

    public sealed class FinansEkParca : Varlik
    {
        /// <summary>
        /// Each part carries its attachment id and a Sira position; Veri starts as an empty array.
        /// </summary>
        public int EkId { get; set; }
        public int Sira { get; set; }
        public byte[] Veri { get; set; } = Array.Empty<byte>();
    }

    [Denetlenir]
    public sealed class DuzenliGider : Varlik
    {
        /// <summary>
        /// Periyot defaults to Periyot.Aylik; Bitis is nullable so a recurring cost can run with no
        /// end date.
        /// </summary>
        public string Ad { get; set; } = "";
        public int? KategoriId { get; set; }
        public int? CariId { get; set; }
        public long TutarKurus { get; set; }
        public Periyot Periyot { get; set; } = Periyot.Aylik;
        public DateOnly Baslangic { get; set; }
        public DateOnly? Bitis { get; set; }
        public bool Aktif { get; set; } = true;
        public string Aciklama { get; set; } = "";
    }

    // Bütçe — aylık kalem
    [Denetlenir]
    public sealed class ButceKalemi : Varlik
    {
        /// <summary>
        /// Year, month and category id are separate ints with no range check here.
        /// </summary>
        public int Yil { get; set; }
        public int Ay { get; set; }
        public int KategoriId { get; set; }
        public long TutarKurus { get; set; }
    }

    // Cari hesap mutabakatı — bakiye teyidi; karşı taraf bakiyesi saklanır.
    [Denetlenir]
    public sealed class MutabakatKaydi : Varlik
    {
        /// <summary>
        /// KarsiBakiyeKurus is nullable, so a record can exist before the other side's balance is
        /// known, while BakiyeKurus is not.
        /// </summary>
        public int CariId { get; set; }
        public DateOnly Tarih { get; set; }
        public long BakiyeKurus { get; set; }
        public MutabakatDurumu Durum { get; set; }
        public long? KarsiBakiyeKurus { get; set; }
        public string Not { get; set; } = "";
        public DateTime Zaman { get; set; }
        public string Kullanici { get; set; } = "";
    }

    // Cari risk limiti
    [Denetlenir]
    public sealed class CariRiskLimiti : Varlik
    {
        /// <summary>
        /// One limit amount per account id; nothing here stops several rows sharing a CariId.
        /// </summary>
        public int CariId { get; set; }
        public long LimitKurus { get; set; }
    }
}
