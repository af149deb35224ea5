/*
 * Holds one offer item's price within a scenario. The offer price, cost and analysis link are all
 * nullable, so an item can still be unpriced.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Senaryodaki teklif kalemi fiyatı.</summary>
public sealed class SenaryoFiyat : Varlik
{
    public int SenaryoId { get; set; }
    public int KalemId { get; set; }
    public long? TeklifKurus { get; set; }
    public long? MaliyetKurus { get; set; }
    public int? AnalizId { get; set; }
    public string Not { get; set; } = "";
}
