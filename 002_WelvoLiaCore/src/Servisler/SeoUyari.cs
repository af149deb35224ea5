/*
 * Immutable warning record made of a path, a field and a message.
 */
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record SeoUyari(string Yol, string Alan, string Mesaj);
