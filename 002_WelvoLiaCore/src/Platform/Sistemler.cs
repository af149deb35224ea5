namespace WelvoLia.Core.Platform;

/// <summary>Satılabilir ürün katmanı (sistem) tanımı.</summary>
public sealed record Sistem(string Kod, string Ad, string Simge, string Kisa, string[] Moduller, string[] Bagimli, SistemHazirlik Hazirlik);

/// <summary>Lisansta etkin olan bir sistem ve durumu.</summary>
public sealed record EtkinSistem(Sistem Sistem, string Durum, string Bitis)
{
    /// <summary>
    /// Any status other than "aktif", including unknown ones, is read-only.
    /// </summary>
    public bool SaltOkunur => Durum != "aktif";

    /// <summary>
    /// Unknown statuses are shown as their raw code.
    /// </summary>
    public string DurumAd => Durum switch
    {
        "aktif" => "Aktif",
        "bitti" => "Lisans süresi doldu · salt okunur",
        "askida" => "Askıda · salt okunur",
        _ => Durum,
    };
}
