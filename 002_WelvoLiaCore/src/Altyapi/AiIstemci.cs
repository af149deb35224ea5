/*
 * Defines the JSON shapes for server replies about AI status, speech transcription, voice model
 * descriptions and AI answers. Each property is bound to a fixed JSON key, and every string
 * defaults to "" so a missing key reads as empty rather than null. Only the voice model
 * description has logic: it rebuilds the text that is signed and checks the signature against a
 * pinned server key through MerkezIstemci.ImzaDogru.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelvoLia.Core.Altyapi;

/// <summary>
/// Deserialized status; numeric fields fall back to 0 and flags to false when the server leaves
/// them out.
/// </summary>
public sealed class AiDurum
{
    [JsonPropertyName("acik")] public bool Acik { get; set; }
    [JsonPropertyName("kalanGunlukIstek")] public int KalanGunlukIstek { get; set; }
    [JsonPropertyName("kalanSesSn")] public int KalanSesSn { get; set; }
    [JsonPropertyName("sesHazir")] public bool SesHazir { get; set; }
    [JsonPropertyName("deneme")] public bool Deneme { get; set; }
    /// <summary>
    /// Kod and Mesaj stay "" unless the reply sets them, so callers can test for empty without a
    /// null check.
    /// </summary>
    [JsonPropertyName("kod")] public string Kod { get; set; } = "";
    [JsonPropertyName("mesaj")] public string Mesaj { get; set; } = "";
}

public sealed class AiSesYanit
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("metin")] public string Metin { get; set; } = "";
    /// <summary>
    /// Sn is a double, unlike the integer KalanSesSn, so fractional seconds survive.
    /// </summary>
    [JsonPropertyName("sn")] public double Sn { get; set; }
    [JsonPropertyName("kalanSesSn")] public int KalanSesSn { get; set; }
    [JsonPropertyName("deneme")] public bool Deneme { get; set; }
    [JsonPropertyName("kod")] public string Kod { get; set; } = "";
    [JsonPropertyName("mesaj")] public string Mesaj { get; set; } = "";
}

public sealed class SesModeliBilgisi
{
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>
    /// Boyut is part of the signed text, so a changed size alone makes the signature check fail.
    /// </summary>
    [JsonPropertyName("boyut")] public long Boyut { get; set; }
    [JsonPropertyName("imza")] public string Imza { get; set; } = "";
    [JsonPropertyName("lisans")] public string Lisans { get; set; } = "";
    [JsonPropertyName("kaynak")] public string Kaynak { get; set; } = "";

    /// <summary>
    /// The hash is lowercased so hex case cannot change the signed text, e.g.
    /// "MIVODOR-ONE-SES|model|ab12…|1048576".
    /// </summary>
    public string ImzaGovdesi() => $"MIVODOR-ONE-SES|{Ad}|{Sha256.ToLowerInvariant()}|{Boyut}";

    /// <summary>
    /// The result comes entirely from MerkezIstemci.ImzaDogru, which receives the pinned SPKI key,
    /// the rebuilt signed text, the signature, and the raw size and hash.
    /// </summary>
    public bool ImzaGecerli(string sabitAnahtarSpkiB64)
        => MerkezIstemci.ImzaDogru(sabitAnahtarSpkiB64, ImzaGovdesi(), Imza, Boyut, Sha256);
}

public sealed class AiYanit
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("yanit")] public string Yanit { get; set; } = "";
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("onbellek")] public bool Onbellek { get; set; }
    [JsonPropertyName("not")] public string Not { get; set; } = "";
    [JsonPropertyName("kod")] public string Kod { get; set; } = "";
    [JsonPropertyName("mesaj")] public string Mesaj { get; set; } = "";
}
