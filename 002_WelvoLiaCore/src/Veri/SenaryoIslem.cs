namespace WelvoLia.Core.Veri;

/// <summary>Senaryo işlem kaydı (geri alma için).</summary>
public sealed class SenaryoIslem : Varlik
{
    public int SenaryoId { get; set; }
    public DateTime Zaman { get; set; }
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// Prices before the operation, kept as text so it can be undone; GeriAlindi records that it
    /// was.
    /// </summary>
    public string Onceki { get; set; } = "";  // önceki fiyatlar
    public bool GeriAlindi { get; set; }
}
