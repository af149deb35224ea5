/*
 * Holds an approximate unit cost for one offer item of a tender, with an optional link to a price
 * item and free source text.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Yaklaşık maliyet satırı.</summary>
public sealed class YaklasikMaliyet : Varlik
{
    public int IhaleId { get; set; }
    public int KalemId { get; set; }
    public long BirimFiyatKurus { get; set; }
    public int? PozId { get; set; }
    public string Kaynak { get; set; } = "";
}
