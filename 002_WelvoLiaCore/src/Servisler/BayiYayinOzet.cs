/*
 * Positional record that pairs a long Surum value with three integer counts.
 */
namespace WelvoLia.Core.Servisler;

public sealed record BayiYayinOzet(long Surum,int Urun,int Fiyat,int Bayi);
