/*
 * Immutable value-compared record of five display strings plus a Bos flag.
 */
namespace WelvoLia.Core.Servisler;

public sealed record KsPanoKarti(
    string Anahtar,
    string Baslik,
    string Deger,
    string Alt,
    string Ekran,
    bool Bos);
