/*
 * Holds membership packages, the memberships sold from them, and usage entries made against a
 * membership. A membership keeps its own package name, type and price next to PaketId. It also
 * holds its start and end dates, session allowance, used count and freeze data. Usage rows link to
 * a membership by UyelikId and can point to an appointment.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Üyelik paketi. DondurmaHakkiGun 0 = dondurma yok.</summary>
[Denetlenir]
public sealed class UyelikPaketi : Varlik
{
    public string Ad { get; set; } = "";
    public UyelikTuru Tur { get; set; }
    public int SeansSayisi { get; set; }
    /// <summary>
    /// Defaults to 30 days, while SeansSayisi defaults to 0.
    /// </summary>
    public int GunSayisi { get; set; } = 30;
    public long FiyatKurus { get; set; }
    public int KdvOran { get; set; } = 20;
    public int DondurmaHakkiGun { get; set; }
    public string Hizmetler { get; set; } = "";
    public bool Aktif { get; set; } = true;
}

/// <summary>Üyelik sözleşmesi. Paket bilgileri üyeliğe donuk taşınır; yenileme OncekiId ile bağlanır.</summary>
[Denetlenir] public sealed class Uyelik : Varlik
{
    public string No { get; set; } = "";
    public int CariId { get; set; }
    public int PaketId { get; set; }
    public string PaketAd { get; set; } = "";
    public UyelikTuru Tur { get; set; }
    public DateOnly Baslangic { get; set; }
    public DateOnly Bitis { get; set; }
    public int SeansHakki { get; set; }
    public int Kullanilan { get; set; }
    public int DondurulanGun { get; set; }
    /// <summary>
    /// Nullable, and held separately from the DondurulanGun count.
    /// </summary>
    public DateOnly? DondurmaBas { get; set; }
    public UyelikDurumu Durum { get; set; }
    public int? BelgeId { get; set; }
    public long FiyatKurus { get; set; }
    public int? OncekiId { get; set; }
    public int? AracId { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Üyelik kullanım kaydı.</summary>
public sealed class UyelikKullanim : Varlik
{
    public int UyelikId { get; set; }
    public DateTime Zaman { get; set; }
    /// <summary>
    /// A free string that defaults to "giris".
    /// </summary>
    public string Tur { get; set; } = "giris";
    public string Not { get; set; } = "";
    public int? RandevuId { get; set; }
    public string Kullanici { get; set; } = "";
}
