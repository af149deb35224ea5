/*
 * Holds an appointment with an optional registered customer or a free-typed name, a resource,
 * start and end times, totals and an optional invoice link. RandevuKalem rows hold the
 * appointment's service lines.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Randevu kaydı.</summary>
[Denetlenir] public sealed class Randevu : Varlik
{
    public string No { get; set; } = "";
    /// <summary>
    /// Nullable, with MusteriAd beside it, so an appointment can be booked for someone who has no
    /// customer record.
    /// </summary>
    public int? CariId { get; set; }            // kayıtlı müşteri (opsiyonel)
    public string MusteriAd { get; set; } = ""; // serbest girilebilir
    public string Telefon { get; set; } = "";
    public int KaynakId { get; set; }
    public DateTime Baslangic { get; set; }
    public DateTime Bitis { get; set; }
    public RandevuDurumu Durum { get; set; }
    public long ToplamKurus { get; set; }
    public long IndirimKurus { get; set; }
    public int? BelgeId { get; set; }           // kesilen fatura
    public string Not { get; set; } = "";
    public string IptalNedeni { get; set; } = "";
    public int? UyelikId { get; set; }
    public int? AracId { get; set; }
    public string Olusturan { get; set; } = "";
}

/// <summary>Randevu kalemi.</summary>
public sealed class RandevuKalem : Varlik
{
    public int RandevuId { get; set; }
    public int HizmetId { get; set; }
    /// <summary>
    /// Ad, SureDk, FiyatKurus and KdvOran match the fields of RandevuHizmet. They are held on the
    /// line itself, separate from the HizmetId link.
    /// </summary>
    public string Ad { get; set; } = "";        // donuk
    public int SureDk { get; set; }             // donuk
    public long FiyatKurus { get; set; }        // donuk
    public int KdvOran { get; set; }            // donuk
    /// <summary>
    /// Defaults to 1, so a line counts one unit unless it is set otherwise.
    /// </summary>
    public decimal Miktar { get; set; } = 1;
    public int? UrunId { get; set; }
}
