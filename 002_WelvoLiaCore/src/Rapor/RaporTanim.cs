namespace WelvoLia.Core.Rapor;

/// <summary>
/// Bir raporun **anahtar** → **modül** → **yetki** bağı.
/// </summary>
/// <param name="Anahtar">Rapor kimliği.</param>
/// <param name="Grup">Raporun ait olduğu grup.</param>
/// <param name="Ad">Kullanıcı-dostu ad.</param>
/// <param name="Modul">Ekranın ait olduğu modül.</param>
/// <param name="Yetki">Raporun gerektirdiği yetki anahtarı.</param>
/// <param name="Parametreler">Raporun gerektirdiği <see cref="RaporFiltre"/> alanları.</param>
/// <param name="Tahmini">Tahmini maliyet / yönetim hesabı içeren rapor.</param>
public sealed record RaporTanim(
    string Anahtar,
    string Grup,
    string Ad,
    string Modul,
    string Yetki,
    string[] Parametreler,
    bool Tahmini = false);
