/*
 * Holds four strings in an immutable positional record that is compared by value.
 */
namespace WelvoLia.Core.Servisler;

using WelvoLia.Core.Veri;
using System.Text.Json;

public sealed record TeklifFarki(string Kalem, string Eski, string Yeni, string Degisim);
