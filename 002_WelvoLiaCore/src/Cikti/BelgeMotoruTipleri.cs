namespace WelvoLia.Core.Cikti;

/// <summary>Belge tipi tanımı.</summary>
public sealed record BelgeTuruTanim(
    string Anahtar,
    string Ad,
    string Grup,
    string Modul,
    string VarsayilanBaslik,
    string[] Imzalar,
    string ResmiNot);

/// <summary>Belge çıktı şablonu.</summary>
public sealed record BelgeSablonu(
    string Baslik = "",
    string UstMetin = "",
    string AltMetin = "",
    string[]? Imzalar = null,
    bool LogoGoster = true);
