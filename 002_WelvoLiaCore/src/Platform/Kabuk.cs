/*
 * Lookups over a list of work areas by target key or screen key, each returning the first match in
 * list order, or null when nothing matches.
 */
namespace WelvoLia.Core.Platform;

/// <summary>Bir kabuğun tüm çalışma alanları (modüller).</summary>
public sealed record Kabuk(List<CalismaAlani> Alanlar)
{
    public CalismaAlani? Alan(string hedef) => Alanlar.FirstOrDefault(a => a.Hedef.Anahtar == hedef);

    /// <summary>Bir ekranın hangi çalışma alanında olduğu.</summary>
    public CalismaAlani? Bul(string ekran) => Alanlar.FirstOrDefault(a => a.Ekranlar.Any(e => e.Anahtar == ekran));
    public IEnumerable<string> Hepsi => Alanlar.SelectMany(a => a.Ekranlar.Select(e => e.Anahtar));
    /// <summary>
    /// Returns null for an unknown screen key; a key repeated across areas yields the first one's
    /// level.
    /// </summary>
    public int? Seviye(string ekran) => Alanlar.SelectMany(a => a.Ekranlar).FirstOrDefault(e => e.Anahtar == ekran)?.Seviye;
}
