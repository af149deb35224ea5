/*
 * Immutable value-equality record of three strings plus a nullable KayitId that may be absent.
 */
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed record FinansUyari(string Tur, string Baslik, string Ayrinti, int? KayitId);
