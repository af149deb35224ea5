/*
 * Immutable input records for three operations on machines: two take a list of machine ids, the
 * third a single machine id. Each ends with an optional Zaman timestamp that defaults to null.
 */
namespace WelvoLia.Core.Servisler;

public sealed record TeslimGirdi(
    List<int> MakineIdler,
    int PersonelId,
    string TeslimEden,
    int? CikisKonumId,
    int? HedefKonumId,
    int? SantiyeId,
    DateOnly? BeklenenIade,
    string Durum,
    string? Aciklama,
    bool TeslimOnayi,
    DateTime? Zaman = null);

/// <summary>
/// Callers may omit both FotoYollari and Zaman, which default to an empty string and null.
/// </summary>
public sealed record IadeGirdi(
    List<int> MakineIdler,
    string Getiren,
    string TeslimAlan,
    int IadeKonumId,
    string Durum,
    string EksikAksesuar,
    string Hasar,
    bool BakimaYonlendir,
    string FotoYollari = "",
    DateTime? Zaman = null);

public sealed record DevirGirdi(
    int MakineId,
    int YeniPersonelId,
    int? SantiyeId,
    int? HedefKonumId,
    string Durum,
    string Aciklama,
    bool TeslimOnayi,
    DateOnly? BeklenenIade,
    DateTime? Zaman = null);
