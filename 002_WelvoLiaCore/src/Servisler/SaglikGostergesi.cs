/*
 * Immutable record of four strings (Ad, Deger, Aciklama, Durum), compared by value.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed record SaglikGostergesi(string Ad, string Deger, string Aciklama, string Durum);
