/*
 * Accounting enums and entities: cash and bank accounts, counterparties, VAT rates, income and
 * expense categories, documents with their line items, and money movements. Every amount is a long
 * in kuruş, so 149.90 lira is stored as 14990. Documents hold their lines in the Kalemler list,
 * and each line points back by BelgeId. A Hareket ties an account to an optional counterparty,
 * document and target account.
 */
namespace WelvoLia.Core.Veri;

/// <summary>
/// Enum defaults are the first member, so a Belge that never sets Tur or Durum is a Satis in the
/// Taslak state.
/// </summary>
public enum BelgeTuru { Satis, Alis, Gelir, Gider }
public enum BelgeDurumu { Taslak, Kesin, Iptal }
public enum CariTuru { Musteri, Tedarikci, Ikisi }
public enum CekSenetTuru { AlinanCek, AlinanSenet, VerilenCek, VerilenSenet }
public enum CekSenetDurumu { Portfoyde, TahsileVerildi, TahsilEdildi, CiroEdildi, Verildi, Odendi, IadeEdildi, Karsiliksiz, Iptal }
public enum BankaTaslakDurumu { Bekliyor, Islendi, Yoksayildi }
public enum AktiviteTuru { Arama, Eposta, Toplanti, Ziyaret, Gorev, Not }

/// <summary>Kasa, banka, kart hesabı. Bakiye hareketlerden türetilir.</summary>
[Denetlenir]
public sealed class Hesap : Varlik
{
    public string Ad { get; set; } = "";
    public HesapTuru Tur { get; set; }
    public string Iban { get; set; } = "";
    public long AcilisKurus { get; set; }
    public DateOnly? AcilisTarihi { get; set; }
    public string Aciklama { get; set; } = "";
    public bool Aktif { get; set; } = true;
}

/// <summary>Müşteri / tedarikçi.</summary>
[Denetlenir]
public sealed class Cari : Varlik
{
    public string Kod { get; set; } = "";
    public CariTuru Tur { get; set; }
    public string Ad { get; set; } = "";
    public string VergiDairesi { get; set; } = "";
    public string VergiNo { get; set; } = "";
    public string Eposta { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string Adres { get; set; } = "";
    /// <summary>Açılış bakiyesi: + alacağımız, − borcumuz.</summary>
    public long AcilisKurus { get; set; }
    public string Aciklama { get; set; } = "";
    public bool Aktif { get; set; } = true;
}

/// <summary>
/// A VAT percentage as a whole number; the seeded rows hold 0, 1, 10 and 20.
/// </summary>
[Denetlenir]
public sealed class KdvOrani : Varlik
{
    public int Oran { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Gelir / gider kategorisi.</summary>
[Denetlenir]
public sealed class Kategori : Varlik
{
    /// <summary>Katalogdan gelen kategorinin kodu; elle açılanda boş.</summary>
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public KategoriTuru Tur { get; set; }
    /// <summary>
    /// Nullable parent id, which lets categories form a tree; the seeded categories leave it null.
    /// </summary>
    public int? UstId { get; set; }
    public int Sira { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Fatura / gelir / gider belgesi. Tutarlar kuruş; toplamlar kalemlerden hesaplanır.</summary>
[Denetlenir]
[Silinemez]
public sealed class Belge : Varlik
{
    /// <summary>
    /// The program's own document number, kept apart from BelgeNo below.
    /// </summary>
    public string No { get; set; } = "";
    /// <summary>Karşı tarafın belge (fatura) numarası.</summary>
    public string BelgeNo { get; set; } = "";
    public BelgeTuru Tur { get; set; }
    public BelgeDurumu Durum { get; set; }
    public DateOnly Tarih { get; set; }
    public DateOnly? Vade { get; set; }
    public int? CariId { get; set; }
    public int? KategoriId { get; set; }
    public int? SantiyeId { get; set; }
    public int? SiparisId { get; set; }
    public int? PersonelId { get; set; }
    public int? ProjeId { get; set; }
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// Whether entered prices include VAT; the header totals below are plain stored properties, not
    /// computed by this class.
    /// </summary>
    public bool KdvDahil { get; set; }
    public long IndirimKurus { get; set; }
    public long AraKurus { get; set; }
    public long MatrahKurus { get; set; }
    public long KdvKurus { get; set; }
    public long GenelKurus { get; set; }
    public string IptalNedeni { get; set; } = "";
    public string Olusturan { get; set; } = "";
    public DateTime OlusturmaZamani { get; set; }
    /// <summary>
    /// Initialized with an empty collection, so a new document has zero lines rather than a null
    /// list.
    /// </summary>
    public List<BelgeKalem> Kalemler { get; set; } = [];
}

[Denetlenir]
public sealed class BelgeKalem : Varlik
{
    public int BelgeId { get; set; }
    public int Sira { get; set; }
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// Decimal, so quantities such as 2.5 metres are allowed, while prices stay in whole kuruş.
    /// </summary>
    public decimal Miktar { get; set; }
    public string Birim { get; set; } = "adet";
    public long BirimFiyatKurus { get; set; }
    public int KdvOran { get; set; }
    public long IndirimKurus { get; set; }
    public long MatrahKurus { get; set; }
    public long KdvKurus { get; set; }
    /// <summary>
    /// Both nullable, so a line need not name a product or a warehouse.
    /// </summary>
    public int? UrunId { get; set; }
    public int? DepoId { get; set; }
}

/// <summary>Tahsilat, ödeme ya da virman. İptal edilen hareket silinmez, işaretlenir.</summary>
[Denetlenir]
[Silinemez]
public sealed class Hareket : Varlik
{
    public string No { get; set; } = "";
    public HareketTuru Tur { get; set; }
    public DateOnly Tarih { get; set; }
    public int HesapId { get; set; }
    /// <summary>
    /// The second account of a virman; null when the movement touches only one account.
    /// </summary>
    public int? HedefHesapId { get; set; }
    public int? CariId { get; set; }
    public int? BelgeId { get; set; }
    public int? SantiyeId { get; set; }
    public long TutarKurus { get; set; }
    public string Yontem { get; set; } = "";
    public string OdemeYontemi { get; set; } = "";
    public string OdemeGrubu { get; set; } = "";
    public string KartBanka { get; set; } = "";
    /// <summary>
    /// Installment count as a plain int; an unset value is 0.
    /// </summary>
    public int Taksit { get; set; }
    public long KomisyonKurus { get; set; }
    /// <summary>Komisyon için açılan gider belgesi.</summary>
    public int? KomisyonBelgeId { get; set; }
    public string Referans { get; set; } = "";
    public string KarsiIban { get; set; } = "";
    public string EvrakNo { get; set; } = "";
    public DateOnly? EvrakVade { get; set; }
    public string IlgiliKisi { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public bool Iptal { get; set; }
    public string IptalNedeni { get; set; } = "";
    public string Olusturan { get; set; } = "";
    public DateTime OlusturmaZamani { get; set; }
}
