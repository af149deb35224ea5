/*
 * Business-rule error type that only passes its message on to IsKuraliHatasi.
 */
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Altyapi;

public sealed class HatirlamaKullanilamaz(string mesaj) : IsKuraliHatasi(mesaj);
