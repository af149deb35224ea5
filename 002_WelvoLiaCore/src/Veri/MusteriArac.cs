/*
 * Holds a customer's vehicle card, tied to a customer through CariId. It keeps the plate, make,
 * model, an optional year, the colour and an active flag.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Müşteri aracı kartı.</summary>
[Denetlenir]
public sealed class MusteriArac : Varlik
{
    public int CariId { get; set; }
    public string Plaka { get; set; } = "";
    public string Marka { get; set; } = "";
    public string Model { get; set; } = "";
    public int? Yil { get; set; }
    public string Renk { get; set; } = "";
    public string Not { get; set; } = "";
    public bool Aktif { get; set; } = true;
}
