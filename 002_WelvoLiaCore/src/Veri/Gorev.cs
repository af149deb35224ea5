namespace WelvoLia.Core.Veri;

/// <summary>Görev takip kaydı. Tekrarlı görevlerde seri OncekiId ile bağlanır.</summary>
[Denetlenir]
public sealed class Gorev : Varlik
{
    /// <summary>
    /// Record number kept as formatted text, following the GRV-00001 pattern shown in the trailing
    /// comment.
    /// </summary>
    public string No { get; set; } = "";   // GRV-00001
    public string Baslik { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public GorevDurumu Durum { get; set; }
    public GorevOnceligi Oncelik { get; set; } = GorevOnceligi.Normal;
    public int OlusturanId { get; set; }
    public int? AtananId { get; set; }      // sorumlu
    public DateTime OlusturmaZamani { get; set; }
    public DateTime? Son { get; set; }
    /// <summary>
    /// Stays null until the task is completed, separate from Son, the optional due time.
    /// </summary>
    public DateTime? TamamlanmaZamani { get; set; }

    /// <summary>Görevin bağlı olduğu kayıt: tür + id.</summary>
    public string BaglantiTur { get; set; } = "";
    /// <summary>
    /// Read together with BaglantiTur, because the id alone does not say which kind of record it
    /// points to.
    /// </summary>
    public int? BaglantiId { get; set; }

    public string BeklemeNedeni { get; set; } = "";

    /// <summary>Tekrar ayarı ve serideki önceki görev.</summary>
    public GorevTekrar Tekrar { get; set; }
    /// <summary>
    /// Previous task in a recurring series, so a null value marks the first task of a series.
    /// </summary>
    public int? OncekiId { get; set; }
}

/// <summary>
/// Checklist step of a task, ordered by Sira within the task given by GorevId.
/// </summary>
[Denetlenir]
public sealed class GorevAdim : Varlik
{
    public int GorevId { get; set; }
    public string Metin { get; set; } = "";
    public int Sira { get; set; }
    public bool Bitti { get; set; }
}

/// <summary>Görev için yorum zinciri. Her yorum zamanlıdır.</summary>
public sealed class GorevYorum : Varlik
{
    public int GorevId { get; set; }
    public int KullaniciId { get; set; }
    public DateTime Zaman { get; set; }
    public string Metin { get; set; } = "";
}
