/*
 * Declares an immutable record with value equality, holding a string, a SutunTuru, a double and a
 * flag.
 */
namespace WelvoLia.Core.Rapor;

/// <summary>
/// Only Ad must be given; Tur, Genislik and Toplanir default to Metin, 1 and false.
/// </summary>
public sealed record Sutun(string Ad, SutunTuru Tur = SutunTuru.Metin, double Genislik = 1d, bool Toplanir = false);
