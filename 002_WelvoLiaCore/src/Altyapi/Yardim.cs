/*
 * Data shapes for help content: articles mapped from JSON names, a result list with an offline
 * flag, and text blocks with a type and optional number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Altyapi;

public sealed class YardimMakale
{
    [JsonPropertyName("baslik")] public string Baslik { get; set; } = "";
    [JsonPropertyName("ozet")] public string Ozet { get; set; } = "";
    [JsonPropertyName("govde")] public string Govde { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("kategori")] public string Kategori { get; set; } = "";
    /// <summary>
    /// Stays 0 when the JSON omits "guncelleme".
    /// </summary>
    [JsonPropertyName("guncelleme")] public long Guncelleme { get; set; }
}

public sealed record YardimSonuc(IReadOnlyList<YardimMakale> Makaleler, bool Cevrimdisi);

public sealed record YardimBlok(string Tur, string Metin, string No = "");
