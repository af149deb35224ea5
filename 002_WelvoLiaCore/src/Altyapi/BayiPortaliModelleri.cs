/*
 * Three data classes that System.Text.Json fills from, or writes to, JSON objects whose keys are
 * the short lowercase names given in each attribute. By their summaries they hold the result of a
 * product search, a price for a specific account and the result of a status call. They carry no
 * logic.
 */
using System.Text.Json.Serialization;

namespace WelvoLia.Core.Altyapi;

/// <summary>Ürün arama fonksiyonunun sonuç şekli.</summary>
public sealed class ByUrun
{
    [JsonPropertyName("id")] public int Id { get; set; }
    /// <summary>
    /// The string properties start as empty strings, so a key missing from the JSON leaves ""
    /// instead of null. An explicit JSON null would still set null.
    /// </summary>
    [JsonPropertyName("kod")] public string Kod { get; set; } = "";
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    [JsonPropertyName("birim")] public string Birim { get; set; } = "";
    [JsonPropertyName("kdv")] public int Kdv { get; set; }
    [JsonPropertyName("kategori")] public string Kategori { get; set; } = "";
    /// <summary>
    /// StokMiktar is nullable, so a null or missing quantity stays null. A zero would be a real
    /// value. Stok is a separate string field.
    /// </summary>
    [JsonPropertyName("stokMiktar")] public double? StokMiktar { get; set; }
    [JsonPropertyName("stok")] public string Stok { get; set; } = "";
}

/// <summary>Cariye özel fiyatın fonksiyon şekli.</summary>
public sealed class ByFiyat
{
    [JsonPropertyName("cari")] public int Cari { get; set; }
    [JsonPropertyName("urun")] public int Urun { get; set; }
    /// <summary>
    /// Net is a required integer amount. Liste and Iskonto are nullable, so a price without a list
    /// value or a discount reads as null rather than zero.
    /// </summary>
    [JsonPropertyName("net")] public long Net { get; set; }
    [JsonPropertyName("liste")] public long? Liste { get; set; }
    [JsonPropertyName("iskonto")] public double? Iskonto { get; set; }
    [JsonPropertyName("kaynak")] public string Kaynak { get; set; } = "";
}

/// <summary>Durum fonksiyonunun sonucu.</summary>
public sealed class ByDurum
{
    [JsonPropertyName("surum")] public long Surum { get; set; }
    [JsonPropertyName("yayinAt")] public long YayinAt { get; set; }
    [JsonPropertyName("urun")] public int Urun { get; set; }
    [JsonPropertyName("hesap")] public int Hesap { get; set; }
    [JsonPropertyName("bekleyen")] public int Bekleyen { get; set; }
    [JsonPropertyName("adres")] public string Adres { get; set; } = "";
}
