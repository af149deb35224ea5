/*
 * Immutable row record with value equality; amounts are long integers and the margin is nullable.
 */
namespace WelvoLia.Core.Servisler;

public sealed record KarSatir(
    int Id,
    string Ad,
    long Gelir,
    long Maliyet,
    long MaliyetsizGelir,
    long BrutKar,
    decimal? Marj,
    long FinansmanMaliyeti,
    long NetKar,
    string Not
);
