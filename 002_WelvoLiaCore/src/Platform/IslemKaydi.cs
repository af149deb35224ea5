namespace WelvoLia.Core.Platform;

/// <summary>
/// Adlandırılmış bir işlem: kodu, adı, bağlı olduğu ekran, eylemi, gereken yetki, simgesi ve arama anahtarları.
/// </summary>
public sealed record IslemKaydi(string Kod, string Ad, string Ekran, string Eylem, string Yetki, string Simge, string Anahtarlar);
