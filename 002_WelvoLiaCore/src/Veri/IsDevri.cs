/*
 * Records a shift handover from the handing user to the receiving user, with a note and a summary.
 * Approval is held as a flag, an optional approval time and an approval note.
 */
namespace WelvoLia.Core.Veri;

/// <summary>İş devri: vardiyadan vardiyaya iş teslimi ve onayı.</summary>
[Denetlenir]
public sealed class IsDevri : Varlik
{
    public string No { get; set; } = "";
    public DateTime Zaman { get; set; }
    public int TeslimEdenId { get; set; }
    public string Vardiya { get; set; } = "";
    public string Not { get; set; } = "";               // serbest not
    public string Ozet { get; set; } = "";              // özet
    public int TeslimAlanId { get; set; }
    public bool Onaylandi { get; set; }
    public DateTime? OnayZamani { get; set; }
    public string OnayNotu { get; set; } = "";
    /// <summary>
    /// Held as a single string rather than as a list of ids.
    /// </summary>
    public string AktarilanGorevler { get; set; } = "";
}
