namespace WelvoLia.Core.Servisler;

/// <summary>
/// Ana Sayfa paneli için kompakt şantiye satırı. Sadece panel
/// listelemesi için gereken 8 alanı taşır.
/// </summary>
public sealed record AnaSayfaSantiye(
    int Id,
    string Ad,
    string Kod,
    int? TakvimYuzde,
    int? MaliyetYuzde,
    int BugunSahada,
    bool BugunKayitVar,
    DateOnly? PlanlananBitis)
{
    /// <summary>
    /// Maliyet takvimin 10 puandan fazla önündeyse bayrak.
    /// </summary>
    public bool MaliyetOnde =>
        TakvimYuzde is { } takvim && MaliyetYuzde is { } maliyet
        && maliyet > takvim + 10;
}
