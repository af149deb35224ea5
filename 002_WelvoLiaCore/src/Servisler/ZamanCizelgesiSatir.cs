/*
 * Immutable, value-compared record holding a DateTime Zaman plus three string fields: Tur, Metin
 * and Olusturan.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record ZamanCizelgesiSatir(DateTime Zaman, string Tur, string Metin, string Olusturan);
