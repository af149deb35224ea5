namespace WelvoLia.Core.Ortak;

/// <summary>
/// Uygulama penceresinin başlığı.
///
/// Seçildiyse modül ve firma adı öne yazılır: <c>MODÜL · FİRMA — MIVODOR ONE Business</c>.
/// Hiçbiri seçilmemişse ya da boşsa yalnız "MIVODOR ONE Business".
/// </summary>
public static class BaslikMetni
{
    public const string FirmaAnahtar = "pencere.firma_goster";
    public const string ModulAnahtar = "pencere.modul_goster";
    public const string LogoAnahtar = "belge.logo";

    /// <summary>Tercihleri ayar sözlüğünden oku (0/1).</summary>
    public static BaslikTercihi Oku(Func<string, string, string> al)
    {
        // Only the exact text "1" turns an option on; a missing setting defaults to "0", so both
        // parts are hidden.
        return new BaslikTercihi(
            FirmaGoster: al(FirmaAnahtar, "0") == "1",
            ModulGoster: al(ModulAnahtar, "0") == "1");
    }

    /// <summary>Firma adı: kısa ad varsa o, yoksa ticaret unvanı.</summary>
    public static string GorunenAd(string kisaAd, string unvan) =>
        string.IsNullOrWhiteSpace(kisaAd) ? (unvan ?? "").Trim() : kisaAd.Trim();

    /// <summary>Tercihlere göre pencere başlığını kurar.</summary>
    public static string Pencere(BaslikTercihi t, string firma, string modul)
    {
        List<string> parcalar = [];
        // The module is added before the firm so the order stays module · firm; a blank value is
        // left out even when its option is on.
        if (t.ModulGoster && !string.IsNullOrWhiteSpace(modul)) parcalar.Add(modul.Trim());
        if (t.FirmaGoster && !string.IsNullOrWhiteSpace(firma)) parcalar.Add(firma.Trim());
        return parcalar.Count == 0
            ? "MIVODOR ONE Business"
            : string.Join(" · ", parcalar) + " — MIVODOR ONE Business";
    }
}

public sealed record BaslikTercihi(bool FirmaGoster, bool ModulGoster);
