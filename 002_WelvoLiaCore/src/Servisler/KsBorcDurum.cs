/*
 * Immutable value-compared record bundling a KsBorc with long totals, an optional KsTaksit and a
 * Durum string.
 */
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record KsBorcDurum(
    KsBorc Borc,
    long Odenen,
    long Kalan,
    KsTaksit? SonrakiTaksit,
    long GecikenKurus,
    string Durum);
