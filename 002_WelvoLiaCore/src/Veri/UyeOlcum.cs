/*
 * Holds one body-measurement entry for a member on a given date. Each measure is nullable, so an
 * entry can record only some of them.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Üye ölçüm kaydı. CariId = üyenin Cari kaydı.</summary>
[Denetlenir]
public sealed class UyeOlcum : Varlik
{
    public int CariId { get; set; }
    public DateOnly Tarih { get; set; }
    public decimal? Kilo { get; set; }
    public decimal? Boy { get; set; }
    public decimal? YagYuzde { get; set; }
    public decimal? Bel { get; set; }
    public decimal? Kalca { get; set; }
    public decimal? Gogus { get; set; }
    public string Not { get; set; } = "";
    public string Olcen { get; set; } = "";
}
