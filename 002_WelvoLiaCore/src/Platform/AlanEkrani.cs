namespace WelvoLia.Core.Platform;

/// <summary>Görünüm gruplaması altındaki tek bir ekran.</summary>
public sealed record AlanEkrani(string Anahtar, int Seviye);
