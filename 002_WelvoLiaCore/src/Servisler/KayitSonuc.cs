/*
 * Immutable record of five strings, two ints and a bool, compared by value.
 */
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed record KayitSonuc(
    string Tur,
    string Baslik,
    string Alt,
    string Ekran,
    int Id,
    bool Detay,
    string Suzgec,
    int Puan);
