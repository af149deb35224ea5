/*
 * Defines the records for tracking and billing project work. Proje carries pricing and budget, and
 * ProjeAsama holds the stages billed as progress payments. ProjeEkip keeps each member's hourly
 * rate and cost, and ZamanKaydi holds the time entries. Stages, team rows and time entries point
 * to their project through ProjeId, and a time entry can also point to a stage through AsamaId.
 * BelgeId on a stage or time entry holds the Id of the linked document.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Müşteri projesi (zaman takibi ve faturalama).</summary>
[Denetlenir]
public sealed class Proje : Varlik
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public int CariId { get; set; }
    public ProjeUcretTuru UcretTuru { get; set; }
    /// <summary>
    /// Money is held in whole kuruş as a long, while ButceSaat is a decimal so that a budget of,
    /// say, 12.5 hours fits.
    /// </summary>
    public long SaatUcretKurus { get; set; }
    public decimal ButceSaat { get; set; }
    public long ButceKurus { get; set; }             // sabit ücretlide sözleşme bedeli
    /// <summary>
    /// A whole-number percent that defaults to 20 for a new project.
    /// </summary>
    public int KdvOran { get; set; } = 20;
    public DateOnly Baslangic { get; set; }
    public DateOnly? Bitis { get; set; }
    public ProjeDurumu Durum { get; set; }
    public int? SorumluId { get; set; }              // Kullanici
    public string Aciklama { get; set; } = "";
}

/// <summary>Proje aşaması; sabit ücretli projede faturalanan hakediş.</summary>
[Denetlenir]
public sealed class ProjeAsama : Varlik
{
    public int ProjeId { get; set; }
    public int Sira { get; set; }
    public string Ad { get; set; } = "";
    public DateOnly? Teslim { get; set; }
    public long TutarKurus { get; set; }
    public bool Tamamlandi { get; set; }
    public int? BelgeId { get; set; }
}

/// <summary>Proje ekibindeki kullanıcı ve saat ücreti / maliyeti.</summary>
public sealed class ProjeEkip : Varlik
{
    public int ProjeId { get; set; }
    public int KullaniciId { get; set; }
    public long SaatUcretKurus { get; set; }
    public long SaatMaliyetKurus { get; set; }
}

/// <summary>Projeye girilen çalışma süresi; ücret ve maliyet giriş anında dondurulur.</summary>
[Denetlenir]
public sealed class ZamanKaydi : Varlik
{
    public int ProjeId { get; set; }
    public int? AsamaId { get; set; }
    public int KullaniciId { get; set; }
    public DateOnly Tarih { get; set; }
    /// <summary>
    /// Time is kept in whole minutes, so 1 h 30 min is stored as 90.
    /// </summary>
    public int Dakika { get; set; }
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// An entry counts as billable unless this flag is cleared.
    /// </summary>
    public bool Faturalanir { get; set; } = true;
    /// <summary>
    /// These two fields hold the copies taken when the entry is made, so they stay apart from the
    /// rates on ProjeEkip.
    /// </summary>
    public long SaatUcretKurus { get; set; }
    public long SaatMaliyetKurus { get; set; }
    public int? BelgeId { get; set; }
}
