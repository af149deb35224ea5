/*
 * Immutable record pairing a title with optional delegates that build a RaporTablo from a
 * DisaKapsam or a CiktiModeli, plus a count and default format.
 */
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Rapor;

namespace WelvoLia.App.Arayuz;

/// <summary>
/// Both delegates default to null, so check each before invoking; the format defaults to Xlsx.
/// </summary>
public sealed record DisaKaynak(string Baslik,
    Func<DisaKapsam, RaporTablo>? Liste = null,
    Func<CiktiModeli>? Belge = null,
    int SeciliSayisi = 0,
    CiktiBicimi Varsayilan = CiktiBicimi.Xlsx);
