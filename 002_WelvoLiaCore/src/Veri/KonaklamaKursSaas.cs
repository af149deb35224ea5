/*
 * Plain data records, each derived from Varlik with no behaviour of its own, covering lodging
 * units, guests and price periods, savings goals, recurring bills, stored documents, asset cards,
 * and course groups with enrolments, instalments, sessions and attendance. Records refer to each
 * other only through integer id fields: KsHedefKatki.HedefId, KsFaturaFiyat.FaturaId,
 * KsFaturaOdeme.FaturaId, KsBelgeIcerik.BelgeId, KursKayit.GrupId, KursTaksit.KayitId,
 * KursDers.GrupId, and KursYoklama's DersId plus KayitId pair. Every money field is a whole-number
 * long (nullable in KsVarlik) named with a Kurus suffix. Calendar days use DateOnly, while
 * Misafir.Olusturma and KsBelge.Zaman are full DateTime values.
 */
using System;

namespace WelvoLia.Core.Veri
{
    // ------------------------------------------------------------------
    // KONAKLAMA
    // ------------------------------------------------------------------
    #region Konaklama

    /// <summary>Fiziksel oda veya daire.</summary>
    [Denetlenir]
    public sealed class KonaklamaBirim : Varlik
    {
        public string No { get; set; } = "";            // 101, A-4
        public string Tip { get; set; } = "";            // Standart, Suit, Daire
        public string Kat { get; set; } = "";
        /// <summary>
        /// Kapasite defaults to 2 and EkYatak to 0; they are separate counts, and nothing in this
        /// type adds them together.
        /// </summary>
        public int Kapasite { get; set; } = 2;
        public int EkYatak { get; set; }
        /// <summary>
        /// FiyatDonemi carries its own GecelikKurus for a date range; the two fields are
        /// independent of each other.
        /// </summary>
        public long GecelikKurus { get; set; }
        public bool Aktif { get; set; } = true;
        public string Ozellikler { get; set; } = "";      // balkon, akilli-tv
        public string Aciklama { get; set; } = "";
        /// <summary>
        /// Durum is a BirimDurumu and is kept apart from the Aktif flag. TemizlikKaydi.YeniDurum
        /// uses the same enum.
        /// </summary>
        public BirimDurumu Durum { get; set; }
    }

    /// <summary>Misafir kartı.</summary>
    [Denetlenir]
    public sealed class Misafir : Varlik
    {
        public string AdSoyad { get; set; } = "";
        /// <summary>
        /// In Misafir, only KimlikNo carries the GizliAlan attribute.
        /// </summary>
        [GizliAlan]
        public string KimlikNo { get; set; } = "";
        public string Uyruk { get; set; } = "";          // Ülke
        public string Telefon { get; set; } = "";
        public string Eposta { get; set; } = "";
        public DateOnly? DogumTarihi { get; set; }
        public string Not { get; set; } = "";
        /// <summary>
        /// KaraListe defaults to false, so a new guest card is not on the list until it is set.
        /// </summary>
        public bool KaraListe { get; set; }
        public DateTime Olusturma { get; set; }
    }

    /// <summary>Fiyat dönemi — sezon/hafta içi/hafta sonu/özel.</summary>
    [Denetlenir]
    public sealed class FiyatDonemi : Varlik
    {
        public string Ad { get; set; } = "";
        /// <summary>
        /// Tip is free text rather than an enum, so the four listed values are stored exactly as
        /// typed.
        /// </summary>
        public string Tip { get; set; } = "";            // Sezon | HaftaIci | HaftaSonu | Ozel
        public DateOnly Baslangic { get; set; }
        public DateOnly Bitis { get; set; }
        public long GecelikKurus { get; set; }
        /// <summary>
        /// MinGece defaults to 1 night.
        /// </summary>
        public int MinGece { get; set; } = 1;
        public bool Aktif { get; set; } = true;
    }
    #endregion

    #region Hedefler

    /// <summary>Hedef takibi.</summary>
    [Denetlenir]
    public sealed class KsHedef : Varlik
    {
        public string Ad { get; set; } = "";
        public string Tur { get; set; } = "";             // Tasarruf | Yatirim | Diger
        /// <summary>
        /// ParaBirimi defaults to "TRY". KsHedefKatki has no currency field of its own.
        /// </summary>
        public long HedefKurus { get; set; }
        public string ParaBirimi { get; set; } = "TRY";
        /// <summary>
        /// HedefTarih is nullable, so a goal can exist without a target date.
        /// </summary>
        public DateOnly? HedefTarih { get; set; }
        public bool Aktif { get; set; } = true;
    }

    /// <summary>Manuel katkı — tek seferlik veya düzenli ek para.</summary>
    [Denetlenir]
    public sealed class KsHedefKatki : Varlik
    {
        public int HedefId { get; set; }
        /// <summary>
        /// HesapId here is a non-nullable int, unlike KsFatura.HesapId, so an unset value is stored
        /// as 0 rather than null.
        /// </summary>
        public int HesapId { get; set; }
        public DateOnly Tarih { get; set; }
        public long TutarKurus { get; set; }
        public string Not { get; set; } = "";
    }
    #endregion

    #region Faturalar

    /// <summary>Sabit gider hatırlatma.</summary>
    [Denetlenir]
    public sealed class KsFatura : Varlik
    {
        public string Ad { get; set; } = "";
        public KsFaturaTuru Tur { get; set; }
        /// <summary>
        /// Periyot defaults to Aylik and HatirlatGun to 3.
        /// </summary>
        public KsPeriyot Periyot { get; set; } = KsPeriyot.Aylik;
        public DateOnly SonrakiTarih { get; set; }          // bir sonraki ödeme
        public long BeklenenKurus { get; set; }             // yaklaşık tutar
        public string ParaBirimi { get; set; } = "TRY";
        public int? HesapId { get; set; }                   // ödenecek hesap
        public int? KategoriId { get; set; }                // otomatik kategorileme
        public int HatirlatGun { get; set; } = 3;
        public string Not { get; set; } = "";
        /// <summary>
        /// Cancellation is stored as a flag plus an optional date, so the row itself stays in place
        /// for the price and payment rows that point to it by FaturaId.
        /// </summary>
        public bool IptalEdildi { get; set; }
        public DateOnly? IptalTarihi { get; set; }
    }

    /// <summary>Fiyat geçmişi — zam takibi.</summary>
    public sealed class KsFaturaFiyat : Varlik
    {
        /// <summary>
        /// Unlike KsFatura and KsFaturaOdeme, this type carries no Denetlenir attribute.
        /// </summary>
        public int FaturaId { get; set; }
        public DateOnly Tarih { get; set; }
        public long TutarKurus { get; set; }
    }

    /// <summary>Ödeme kaydı — hangi dönem, hangi hareket.</summary>
    [Denetlenir]
    public sealed class KsFaturaOdeme : Varlik
    {
        public int FaturaId { get; set; }
        /// <summary>
        /// Donem stores a full day even though it stands for a month and year. Two payments for the
        /// same month therefore compare equal only if they use the same day.
        /// </summary>
        public DateOnly Donem { get; set; }                 // hangi ay/yıl için ödendi
        public DateOnly Tarih { get; set; }                 // gerçek ödeme tarihi
        public long TutarKurus { get; set; }
        /// <summary>
        /// IslemId is nullable, so a payment can be recorded without a linked transaction.
        /// </summary>
        public int? IslemId { get; set; }
    }
    #endregion

    #region Belgeler

    /// <summary>Belge meta verisi (içerik ayrı tabloda).</summary>
    [Denetlenir]
    public sealed class KsBelge : Varlik
    {
        /// <summary>
        /// KsBelge holds no content. Its bytes live in a KsBelgeIcerik row whose BelgeId points
        /// back to this record.
        /// </summary>
        public string Ad { get; set; } = "";
        public string Kategori { get; set; } = "";          // Kimlik | Fatura | Sigorta | Pasaport | Sertifika | Diger
        public string Etiketler { get; set; } = "";         // virgülle ayrılmış
        public string DosyaAd { get; set; } = "";           // orijinal dosya adı
        public long Boyut { get; set; }                      // byte
        public string Sha256 { get; set; } = "";             // bütünlük kontrolü
        public bool Sifreli { get; set; }
        public DateOnly? BitisTarihi { get; set; }           // son geçerlilik (pasaport vb.)
        /// <summary>
        /// With the default of 30 and a BitisTarihi of 30 June, the reminder point falls on 31 May.
        /// A null BitisTarihi leaves nothing to count back from.
        /// </summary>
        public int HatirlatGun { get; set; } = 30;           // kaç gün kala hatırlat
        /// <summary>
        /// BagliId is read together with BagliTur: the same number refers to different records
        /// depending on that string. An unlinked document keeps the defaults, null and "".
        /// </summary>
        public int? BagliId { get; set; }                    // bağlı olduğu varlık
        public string BagliTur { get; set; } = "";           // "Varlik" | "Fatura"
        public string Not { get; set; } = "";
        public DateTime Zaman { get; set; }
    }

    /// <summary>Belgenin kendisi — veritabanı içinde BLOB olarak.</summary>
    public sealed class KsBelgeIcerik : Varlik
    {
        public int BelgeId { get; set; }
        /// <summary>
        /// Veri defaults to an empty array rather than null.
        /// </summary>
        public byte[] Veri { get; set; } = Array.Empty<byte>();
    }
    #endregion

    #region Varlıklar

    /// <summary>Varlık kartı.</summary>
    [Denetlenir]
    public sealed class KsVarlik : Varlik
    {
        public string Ad { get; set; } = "";
        public string Tur { get; set; } = "";            // Araba | Bilgisayar | Telefon | Ekipman | Diger
        public DateOnly? AlisTarihi { get; set; }
        /// <summary>
        /// Because the value is nullable, an unknown purchase price (null) stays distinct from a
        /// price of zero.
        /// </summary>
        public long? AlisKurus { get; set; }
        public DateOnly? GarantiBitis { get; set; }
        public long? TahminiDegerKurus { get; set; }     // son girilen değer
        public DateOnly? DegerTarihi { get; set; }       // son değerleme tarihi
        /// <summary>
        /// Paired with SonBakim, a 90-day period and a last service on 1 March put the next service
        /// at 30 May.
        /// </summary>
        public int? BakimPeriyotGun { get; set; }        // "her 90 günde servis"
        public DateOnly? SonBakim { get; set; }
        public string Not { get; set; } = "";
        public bool Aktif { get; set; } = true;
    }
    #endregion

    // ------------------------------------------------------------------
    // KURSLAR
    // ------------------------------------------------------------------
    #region Kurslar

    /// <summary>Grup / Kontenjan / yoklama.</summary>
    [Denetlenir]
    public sealed class KursGrup : Varlik
    {
        public string Kod { get; set; } = "";     // İNG-02-0623
        public string Ad { get; set; } = "";
        public string Brans { get; set; } = "";     // İngilizce | Almanca | Matematik
        public string Egitmen { get; set; } = "";
        public string Derslik { get; set; } = "";
        /// <summary>
        /// The days are stored as comma-separated DayOfWeek numbers, so the default "1,3,5" means
        /// Monday, Wednesday and Friday.
        /// </summary>
        public string Gunler { get; set; } = "1,3,5";   // DayOfWeek sayıları (0=Paz)
        /// <summary>
        /// With the default start of 18:00 and DersSureDk of 60, a session runs until 19:00.
        /// </summary>
        public TimeOnly DersSaati { get; set; } = new TimeOnly(18, 0);
        public int DersSureDk { get; set; } = 60;
        public int Kapasite { get; set; } = 12;
        /// <summary>
        /// KursKayit carries its own UcretKurus and IndirimKurus, separate from this group-level
        /// fee.
        /// </summary>
        public long UcretKurus { get; set; }            // dönem ücreti
        public int KdvOran { get; set; } = 10;
        public DateOnly Baslangic { get; set; }
        public DateOnly Bitis { get; set; }
        /// <summary>
        /// TaksitSayisi defaults to a single instalment. KursTaksit rows number instalments through
        /// Sira.
        /// </summary>
        public int TaksitSayisi { get; set; } = 1;
        public int? PersonelId { get; set; }            // eğitmen hakedişi için
        public int DevamsizlikSiniri { get; set; }      // 0 = uyarı yok
        public bool Aktif { get; set; } = true;
    }

    /// <summary>Grup kayıtları.</summary>
    [Denetlenir]
    public sealed class KursKayit : Varlik
    {
        public int GrupId { get; set; }
        public string No { get; set; } = "";            // 2025-00123
        /// <summary>
        /// The student's name and phone number are copied onto the row next to CariId.
        /// </summary>
        public int CariId { get; set; }
        public string OgrenciAd { get; set; } = "";
        public string OgrenciTelefon { get; set; } = "";
        public DateOnly KayitTarihi { get; set; }
        public long UcretKurus { get; set; }
        public long IndirimKurus { get; set; }
        /// <summary>
        /// AyrilisTarihi and AyrilisNedeni are filled only when a student leaves; AyrilisTarihi is
        /// null until then.
        /// </summary>
        public KursKayitDurumu Durum { get; set; }
        public DateOnly? AyrilisTarihi { get; set; }
        public string AyrilisNedeni { get; set; } = "";
        public int? BelgeId { get; set; }               // teslim formu, kimlik
        public string Not { get; set; } = "";
    }

    /// <summary>Ödeme planı (taksit).</summary>
    [Denetlenir]
    public sealed class KursTaksit : Varlik
    {
        public int KayitId { get; set; }
        public int Sira { get; set; }
        public DateOnly Vade { get; set; }
        public long TutarKurus { get; set; }
        /// <summary>
        /// HareketId and OdemeTarihi are both nullable, so an instalment can exist with neither
        /// set.
        /// </summary>
        public int? HareketId { get; set; }             // ödeme hareketi
        public DateOnly? OdemeTarihi { get; set; }
    }

    /// <summary>Ders — gerçekleştirilen her seans bir satır; yoklamanın dayanağı.</summary>
    public sealed class KursDers : Varlik
    {
        public int GrupId { get; set; }
        public DateOnly Tarih { get; set; }
        public TimeOnly Saat { get; set; }
        public string Konu { get; set; } = "";
        /// <summary>
        /// Iptal and YoklamaAlindi are independent flags on the same session.
        /// </summary>
        public bool Iptal { get; set; }
        public bool YoklamaAlindi { get; set; }
    }

    /// <summary>Yoklama satırı — her dersteki her öğrenci için.</summary>
    public sealed class KursYoklama : Varlik
    {
        /// <summary>
        /// A row is identified by the DersId and KayitId pair, linking one session to one
        /// enrolment.
        /// </summary>
        public int DersId { get; set; }
        public int KayitId { get; set; }
        public YoklamaDurumu Durum { get; set; }
        public string Kullanici { get; set; } = "";
    }
    #endregion
}
