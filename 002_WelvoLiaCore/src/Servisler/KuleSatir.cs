namespace WelvoLia.Core.Servisler;

/// <summary>Kule raporunda bir satır: alan, seviye, açıklama metni, sayı ve ekrandaki değer.</summary>
public sealed record KuleSatir(string Alan, string Seviye, string Metin, int Sayi, string Ekran);
