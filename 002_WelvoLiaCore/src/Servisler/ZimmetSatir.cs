/*
 * Immutable record bundling a Zimmet, a nullable Makine, text fields, a nullable Santiye and the
 * Gecikti flag.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record ZimmetSatir(Zimmet Zimmet, Makine? Makine, string Personel, string Konum, string? Santiye, bool Gecikti);
