/*
 * Immutable record of a date, text fields, a long TutarKurus, nullable KayitId and Geciken flag.
 */
namespace WelvoLia.Core.Servisler;

public sealed record KsYukumluluk(
    DateOnly Tarih,
    string Tur,
    string Ad,
    long TutarKurus,
    string ParaBirimi,
    int? KayitId,
    bool Geciken);
