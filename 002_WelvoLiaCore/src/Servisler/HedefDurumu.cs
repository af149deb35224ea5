/*
 * Holds one user's figures in an immutable positional record, compared by value, with no logic.
 */
namespace WelvoLia.Core.Servisler;

using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

public sealed record HedefDurumu(
    int KullaniciId,
    string Temsilci,
    long Hedef,
    long Gerceklesen,
    decimal Oran,
    decimal KomisyonYuzde,
    long Komisyon,
    int Kazanilan,
    int Kaybedilen);
