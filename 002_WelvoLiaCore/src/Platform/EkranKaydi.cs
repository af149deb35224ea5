namespace WelvoLia.Core.Platform;

/// <summary>Katalogdaki bir ekran: anahtar, menü grubu, ad, simge, modül, izin, açıklama ve arama kelimeleri.</summary>
public sealed record EkranKaydi(string Anahtar, string Grup, string Ad, string Simge, string Modul, string Yetki,
    string Aciklama, string Anahtarlar);
