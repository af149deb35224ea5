namespace WelvoLia.Core.Servisler;

/// <summary>
/// Tek bir aktarım alanının kanonik tanımı.
/// </summary>
public sealed record AktarimAlani(string Anahtar, string Baslik, bool Zorunlu, string[] Esanlam, string Aciklama = "");
