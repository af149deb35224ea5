/*
 * Describes one work item with its screen, optional record, deadline and owner.
 */
namespace WelvoLia.Core.Servisler;

public sealed record IsOgesi(string Anahtar, string Seviye, string Baslik, string Aciklama, string Ekran,
    int? KayitId, DateOnly? SonTarih, string? Sorumlu, string? Dugme, string Kaynak);
