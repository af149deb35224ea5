/*
 * Defines site-operation records, each tied to a Santiye through SantiyeId. They cover schedule
 * items, daily reports, subcontract agreements, occupational-safety records, risks and budgets per
 * expense category. Most carry [Denetlenir]. IsgKaydi and SantiyeRisk carry a Kapandi flag to mark
 * them closed.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Şantiye iş programı kalemi (Gantt satırı).</summary>
[Denetlenir]
public sealed class IsProgramiKalemi : Varlik
{
    public int SantiyeId { get; set; }
    public int Sira { get; set; }
    public string Ad { get; set; } = "";
    public DateOnly PlanBaslangic { get; set; }
    public DateOnly PlanBitis { get; set; }
    /// <summary>Ağırlıklı ilerlemedeki göreli pay.</summary>
    public decimal Agirlik { get; set; } = 1m;
    public decimal Ilerleme { get; set; }           // 0–100
    public string Sorumlu { get; set; } = "";
    public int? TaseronId { get; set; }              // TaseronSozlesme
    public string Not { get; set; } = "";
}

/// <summary>Şantiye günlük raporu; şantiye başına günde bir.</summary>
[Denetlenir]
public sealed class GunlukRapor : Varlik
{
    public int SantiyeId { get; set; }
    /// <summary>
    /// A single date with no time, which is what the one-report-per-day grouping relies on.
    /// </summary>
    public DateOnly Tarih { get; set; }
    public string Hava { get; set; } = "";
    public int CalisanSayisi { get; set; }
    public string YapilanIsler { get; set; } = "";
    public string Sorunlar { get; set; } = "";
    public string Ziyaretciler { get; set; } = "";
    public string Fotograflar { get; set; } = "";   // satır başına bir dosya yolu
    public string Hazirlayan { get; set; } = "";
}

/// <summary>Taşeron sözleşmesi.</summary>
[Denetlenir]
public sealed class TaseronSozlesme : Varlik
{
    public int SantiyeId { get; set; }
    /// <summary>
    /// The subcontractor is held as a cari; IsProgramiKalemi.TaseronId refers to this agreement's
    /// Id.
    /// </summary>
    public int CariId { get; set; }
    public string Kapsam { get; set; } = "";
    public long TutarKurus { get; set; }             // KDV hariç
    public DateOnly? Baslangic { get; set; }
    public DateOnly? Bitis { get; set; }
    /// <summary>
    /// A new agreement takes the first member of TaseronDurumu as its default value.
    /// </summary>
    public TaseronDurumu Durum { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>İş sağlığı ve güvenliği kaydı; silinmez, önlemle kapanır.</summary>
[Denetlenir]
public sealed class IsgKaydi : Varlik
{
    public int SantiyeId { get; set; }
    public DateOnly Tarih { get; set; }
    public IsgTuru Tur { get; set; }
    public string Aciklama { get; set; } = "";
    public string Onlem { get; set; } = "";
    public string Sorumlu { get; set; } = "";
    public string Kaydeden { get; set; } = "";
    /// <summary>
    /// KapanisTarihi is nullable, so a record that is still open can leave it empty.
    /// </summary>
    public bool Kapandi { get; set; }
    public DateOnly? KapanisTarihi { get; set; }
}

/// <summary>Şantiye riski: olasılık × etki (1–5).</summary>
[Denetlenir]
public sealed class SantiyeRisk : Varlik
{
    public int SantiyeId { get; set; }
    public string Baslik { get; set; } = "";
    /// <summary>
    /// Olasilik and Etki both start at 1, so a new risk scores 1 × 1 = 1, and the top score is 5 ×
    /// 5 = 25.
    /// </summary>
    public int Olasilik { get; set; } = 1;
    public int Etki { get; set; } = 1;
    public string Onlem { get; set; } = "";
    public string Sorumlu { get; set; } = "";
    public bool Kapandi { get; set; }
}

/// <summary>Şantiyenin gider kategorisi başına bütçesi.</summary>
[Denetlenir]
public sealed class SantiyeButce : Varlik
{
    public int SantiyeId { get; set; }
    public int KategoriId { get; set; }
    /// <summary>
    /// The planned amount in whole kuruş for one category of one site.
    /// </summary>
    public long PlanKurus { get; set; }
}
