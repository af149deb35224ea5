/*
 * Models personal finance: accounts with a currency and opening balance, income or expense
 * categories, transactions, category splits of a transaction, recurring definitions, budgets, and
 * debts with instalments and payments. A transaction can point back through nullable ids to the
 * recurring definition, debt payment or bill payment behind it. A debt payment can in turn point
 * to its transaction through IslemId. Transactions, debts and debt payments carry an Iptal flag
 * for cancellation, and a transaction also stores a cancellation reason. Amounts are whole-number
 * long values throughout.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Kişisel finans hesabı.</summary>
[Denetlenir]
public sealed class KsHesap : Varlik
{
    public string Ad { get; set; } = "";
    public KsHesapTuru Tur { get; set; }
    public string ParaBirimi { get; set; } = "TRY";
    public long AcilisKurus { get; set; }
    public string Kurum { get; set; } = "";
    public bool Aktif { get; set; } = true;
    public string Not { get; set; } = "";
}

/// <summary>Gelir/gider kategorisi.</summary>
[Denetlenir]
public sealed class KsKategori : Varlik
{
    public string Ad { get; set; } = "";
    public bool Gelir { get; set; }
    public int Sira { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Kişisel finans işlemi.</summary>
[Denetlenir]
public sealed class KsIslem : Varlik
{
    public KsIslemTuru Tur { get; set; }
    public DateOnly Tarih { get; set; }
    public int HesapId { get; set; }
    /// <summary>
    /// Both target fields are nullable. HedefTutarKurus holds a separate amount for the target
    /// side, apart from TutarKurus on the source account.
    /// </summary>
    public int? HedefHesapId { get; set; }
    public long TutarKurus { get; set; }
    public long? HedefTutarKurus { get; set; }
    public int? KategoriId { get; set; }
    public string Aciklama { get; set; } = "";
    public string Not { get; set; } = "";
    public int? TekrarId { get; set; }
    public int? BorcOdemeId { get; set; }
    public int? FaturaOdemeId { get; set; }
    public bool Iptal { get; set; }
    public string IptalNedeni { get; set; } = "";
    public DateTime Zaman { get; set; }
}

/// <summary>İşlemin kategori parçası.</summary>
public sealed class KsIslemParca : Varlik
{
    public int IslemId { get; set; }
    /// <summary>
    /// A transaction can have several parts, each with its own category and amount. These rows hold
    /// no rule that the parts add up to the parent's TutarKurus.
    /// </summary>
    public int KategoriId { get; set; }
    public long TutarKurus { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Tekrarlayan işlem tanımı.</summary>
[Denetlenir]
public sealed class KsTekrar : Varlik
{
    public string Ad { get; set; } = "";
    public KsIslemTuru Tur { get; set; }
    public int HesapId { get; set; }
    public int? KategoriId { get; set; }
    public long TutarKurus { get; set; }
    public KsPeriyot Periyot { get; set; } = KsPeriyot.Aylik;
    /// <summary>
    /// Sonraki is the next due date. Bitis is nullable, so a definition can run with no end date.
    /// </summary>
    public DateOnly Sonraki { get; set; }
    public DateOnly? Bitis { get; set; }
    public bool Aktif { get; set; } = true;
}

/// <summary>Bütçe tanımı.</summary>
[Denetlenir]
public sealed class KsButce : Varlik
{
    public string Ad { get; set; } = "";
    public DateOnly Bas { get; set; }
    public DateOnly Bit { get; set; }
    public int? KategoriId { get; set; }
    public int? HesapId { get; set; }
    public long TutarKurus { get; set; }
    public string ParaBirimi { get; set; } = "TRY";
    public bool Aylik { get; set; }
    /// <summary>
    /// An integer percentage with a default of 80.
    /// </summary>
    public int UyariYuzde { get; set; } = 80;
    public bool Aktif { get; set; } = true;
}

/// <summary>Borç/alacak kaydı.</summary>
[Denetlenir]
public sealed class KsBorc : Varlik
{
    public string Karsi { get; set; } = "";
    /// <summary>
    /// An enum value of KsBorcYonu that gives the direction of the debt.
    /// </summary>
    public KsBorcYonu Yon { get; set; }
    public long TutarKurus { get; set; }
    public string ParaBirimi { get; set; } = "TRY";
    public DateOnly Tarih { get; set; }
    public DateOnly? Vade { get; set; }
    public string Not { get; set; } = "";
    public bool Iptal { get; set; }
}

/// <summary>Borç taksiti.</summary>
public sealed class KsTaksit : Varlik
{
    /// <summary>
    /// Links an instalment to its debt by BorcId. Sira orders the instalments, and each has its own
    /// due date.
    /// </summary>
    public int BorcId { get; set; }
    public int Sira { get; set; }
    public DateOnly Vade { get; set; }
    public long TutarKurus { get; set; }
}

/// <summary>Borç ödemesi.</summary>
[Denetlenir]
public sealed class KsBorcOdeme : Varlik
{
    public int BorcId { get; set; }
    public DateOnly Tarih { get; set; }
    public long TutarKurus { get; set; }
    public int? HesapId { get; set; }
    public int? IslemId { get; set; }
    public string Not { get; set; } = "";
    public bool Iptal { get; set; }
}
