/*
 * Holds a progress-payment record tied to a contract through SozlesmeId. HakedisMiktar rows hold
 * one period's quantity for a contract item, linked to the record by HakedisId and to the item by
 * KalemId.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Hakediş kaydı.</summary>
[Denetlenir]
public sealed class Hakedis : Varlik
{
    public int SozlesmeId { get; set; }
    public int No { get; set; }                    // 1, 2, 3 ... (bir sözleşmede)
    /// <summary>
    /// Kept beside No as a separate int, so one numbered record can also carry a revision number.
    /// </summary>
    public int Revizyon { get; set; }
    public DateOnly DonemBas { get; set; }
    public DateOnly DonemBit { get; set; }
    public HakedisDurumu Durum { get; set; }
    public DateTime? OnayZamani { get; set; }
    public string Not { get; set; } = "";
    public long FiyatFarkiKurus { get; set; }
    public string FfEndeksler { get; set; } = "";
    public string FfAciklama { get; set; } = "";
}

/// <summary>Hakediş dönem miktarı.</summary>
public sealed class HakedisMiktar : Varlik
{
    public int HakedisId { get; set; }
    public int KalemId { get; set; }
    /// <summary>
    /// A decimal, so a fractional quantity for the period is kept.
    /// </summary>
    public decimal BuDonem { get; set; }
}
