/*
 * Holds the shapes that server replies are deserialized into, with each property bound to its JSON
 * name so C# names can differ, as with poz_no. Strings default to empty and lists to empty lists,
 * so absent fields read as empty rather than null, apart from the few declared nullable.
 * SurumBilgisi also rebuilds the text the server signed and checks its ECDSA signature, which
 * MerkezIstemci.Indir requires before downloading. Prices in the poz list are whole kuruş held in
 * long values.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelvoLia.Core.Guvenlik;

namespace WelvoLia.Core.Altyapi;

public sealed class MerkezFirma
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    [JsonPropertyName("rol")] public string Rol { get; set; } = "";
    [JsonPropertyName("rolSablon")] public string RolSablon { get; set; } = "";
    [JsonPropertyName("durum")] public string Durum { get; set; } = "";
    [JsonPropertyName("mesaj")] public string Mesaj { get; set; } = "";
    /// <summary>
    /// Jeton is nullable, unlike the other strings here, so a missing value stays null rather than
    /// becoming empty.
    /// </summary>
    [JsonPropertyName("jeton")] public string? Jeton { get; set; }
}

public sealed class MerkezKullanici
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    [JsonPropertyName("eposta")] public string Eposta { get; set; } = "";
}

/// <summary>Sign-in yanıtı. İki bacak:
/// MfaGerekli=true → Anahtar + Firmalar.
/// MfaGerekli=false → Hatirla + Kullanici + Firmalar.</summary>
public sealed class MerkezGirisSonuc
{
    /// <summary>
    /// MfaGerekli selects which of the two reply shapes described above the remaining properties
    /// follow.
    /// </summary>
    [JsonPropertyName("mfa")] public bool MfaGerekli { get; set; }
    /// <summary>
    /// Null when the reply carries no hatirla object.
    /// </summary>
    [JsonPropertyName("hatirla")] public MerkezHatirla? Hatirla { get; set; }
    [JsonPropertyName("kullanici")] public MerkezKullanici Kullanici { get; set; } = new();
    [JsonPropertyName("firmalar")] public List<MerkezFirma> Firmalar { get; set; } = new();
    [JsonPropertyName("anahtar")] public string Anahtar { get; set; } = "";
    /// <summary>
    /// Null when the reply omits erisim.
    /// </summary>
    [JsonPropertyName("erisim")] public MerkezErisim? Erisim { get; set; }
}

/// <summary>Cihaz/oturum denetim sonucu.</summary>
public sealed class MerkezErisim
{
    [JsonPropertyName("izin")] public bool Izin { get; set; }
    [JsonPropertyName("mesaj")] public string Mesaj { get; set; } = "";
    [JsonPropertyName("kanal")] public string Kanal { get; set; } = "";
}

public sealed class MerkezHatirla
{
    /// <summary>
    /// Nullable, so an absent token can be told apart from an empty string.
    /// </summary>
    [JsonPropertyName("belirtec")] public string? Belirtec { get; set; }
    [JsonPropertyName("bitis")] public long Bitis { get; set; }
}

public sealed class MerkezHatirlaKayit
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("kullanici")] public string Kullanici { get; set; } = "";
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    [JsonPropertyName("eposta")] public string Eposta { get; set; } = "";
    [JsonPropertyName("cihazAd")] public string CihazAd { get; set; } = "";
    /// <summary>
    /// At, Bitis and SonAt are kept as raw long values; no time conversion is done here.
    /// </summary>
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("bitis")] public long Bitis { get; set; }
    [JsonPropertyName("sonAt")] public long SonAt { get; set; }
}

/// <summary>Sürüm bilgisi. Sha256 (64 hex), Boyut (bayt), Imza (ECDSA-P256-SHA256,
/// b64url, gövde "MIVODOR-ONE-GUNCELLEME|{Surum}|{Sha256 küçük}|{Boyut}").</summary>
public sealed class SurumBilgisi
{
    /// <summary>
    /// Surum is part of the signed text, so any change to it makes Imza fail verification.
    /// </summary>
    [JsonPropertyName("surum")] public string Surum { get; set; } = "";
    [JsonPropertyName("notlar")] public string Notlar { get; set; } = "";
    /// <summary>
    /// Url is outside the signed text. The download is still bound to the signature because Indir
    /// checks the received bytes against the signed Sha256 and Boyut.
    /// </summary>
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    /// <summary>
    /// Lowercased when the signed text is built and compared case-insensitively after download, so
    /// uppercase and lowercase hex verify alike.
    /// </summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("boyut")] public long Boyut { get; set; }
    [JsonPropertyName("imza")] public string Imza { get; set; } = "";
    [JsonPropertyName("kanal")] public string Kanal { get; set; } = "";
    [JsonPropertyName("zorunlu")] public bool Zorunlu { get; set; }

    /// <summary>İmzalı gövde (zorunlu dahil DEĞİL).</summary>
    public string ImzaGovdesi() =>
        $"MIVODOR-ONE-GUNCELLEME|{Surum}|{Sha256.ToLowerInvariant()}|{Boyut}";

    /// <summary>Sabit SPKI anahtarıyla ECDSA-P256-SHA256 doğrulaması; geçersizse false.</summary>
    public bool ImzaGecerli(string sabitAnahtarSpkiB64)
    {
        // A missing key or signature, a non-positive Boyut or a Sha256 that is not 64 characters
        // fails at once. These checks also guarantee that Indir has a size and a hash to verify.
        if (string.IsNullOrEmpty(sabitAnahtarSpkiB64) || string.IsNullOrEmpty(Imza)
            || Boyut <= 0 || Sha256.Length != 64) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            // The key is SPKI in standard base64, while Imza is base64url, hence the two different
            // decoders.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(sabitAnahtarSpkiB64), out _);
            // For Surum 1.2.0, Boyut 5000 and an uppercase hash, the verified text is the fixed
            // prefix, 1.2.0, the lowercased hash and 5000, joined by "|".
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(ImzaGovdesi()),
                LisansDogrulayici.B64UrlCoz(Imza), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // Malformed base64, a wrong key type or a bad signature encoding all count as an
            // invalid signature; other exception types are not caught.
            return false;
        }
    }
}

public sealed class MerkezDavet
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("eposta")] public string Eposta { get; set; } = "";
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    /// <summary>
    /// Holds the server's raw code; DurumAd maps the four known codes to labels and passes any
    /// other value through.
    /// </summary>
    [JsonPropertyName("durum")] public string Durum { get; set; } = "";
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("bitis")] public long Bitis { get; set; }

    /// <summary>Sunucunun ham durum kodunun (bekliyor/kabul/iptal/suresi_doldu) Türkçe
    /// etiketi; bilinmeyen kod olduğu gibi döner.</summary>
    public string DurumAd => Durum switch
    {
        "bekliyor" => "Bekliyor",
        "kabul" => "Kabul edildi",
        "iptal" => "İptal",
        "suresi_doldu" => "Süresi doldu",
        _ => Durum,
    };
}

public sealed class MerkezPozKatalog
{
    /// <summary>
    /// Kaynaklar and Yayinlar arrive as two flat lists; the caller joins them through
    /// MerkezPozYayin.KaynakId.
    /// </summary>
    [JsonPropertyName("kaynaklar")] public List<MerkezPozKaynak> Kaynaklar { get; set; } = new();
    [JsonPropertyName("yayinlar")] public List<MerkezPozYayin> Yayinlar { get; set; } = new();
}

/// <summary>Kamu poz yayını. KaynakId, yayının ait olduğu kaynağın id'sidir.</summary>
public sealed class MerkezPozYayin
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("kaynak")] public int KaynakId { get; set; }
    [JsonPropertyName("kurum")] public string Kurum { get; set; } = "";
    /// <summary>Aynı kurumun yanyana kaynaklarını ayıran ad.</summary>
    [JsonPropertyName("baslik")] public string Baslik { get; set; } = "";
    [JsonPropertyName("tur")] public string Tur { get; set; } = "";
    /// <summary>
    /// Nullable here, unlike MerkezPozSurum.Yil, so a publication without a year reads as null
    /// rather than 0.
    /// </summary>
    [JsonPropertyName("yil")] public int? Yil { get; set; }
    [JsonPropertyName("donem")] public string Donem { get; set; } = "";
    [JsonPropertyName("dosyaTuru")] public string DosyaTuru { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sayfa")] public string Sayfa { get; set; } = "";
    [JsonPropertyName("gecerlilik")] public string Gecerlilik { get; set; } = "";
    [JsonPropertyName("yayin")] public string YayinTarihi { get; set; } = "";
    [JsonPropertyName("lisans")] public string Lisans { get; set; } = "";
    [JsonPropertyName("lisansAd")] public string LisansAd { get; set; } = "";
    [JsonPropertyName("nasil")] public string Nasil { get; set; } = "";
    [JsonPropertyName("bulundu")] public long Bulundu { get; set; }
}

public sealed class MerkezPozKaynak
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("kurum")] public string Kurum { get; set; } = "";
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    [JsonPropertyName("turAd")] public string TurAd { get; set; } = "";
    [JsonPropertyName("sayfa")] public string Sayfa { get; set; } = "";
    [JsonPropertyName("lisans")] public string Lisans { get; set; } = "";
    [JsonPropertyName("lisansAd")] public string LisansAd { get; set; } = "";
    [JsonPropertyName("dagitilabilir")] public bool Dagitilabilir { get; set; }
    [JsonPropertyName("aciklama")] public string Aciklama { get; set; } = "";
    [JsonPropertyName("kontrol")] public string Kontrol { get; set; } = "";
    /// <summary>
    /// Each entry gives a release's year, period and record count for this source.
    /// </summary>
    [JsonPropertyName("surumler")] public List<MerkezPozSurum> Surumler { get; set; } = new();
}

public sealed class MerkezPozSurum
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("yil")] public int Yil { get; set; }
    [JsonPropertyName("donem")] public string Donem { get; set; } = "";
    [JsonPropertyName("kayit")] public int Kayit { get; set; }
}

/// <summary>Tam poz kataloğu. Fiyatlar KURUŞ (long).</summary>
public sealed class MerkezPozListe
{
    /// <summary>
    /// MerkezIstemci.PozIndir deserializes into this type for the requested surum number.
    /// </summary>
    [JsonPropertyName("yil")] public int Yil { get; set; }
    [JsonPropertyName("kurum")] public string Kurum { get; set; } = "";
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    [JsonPropertyName("donem")] public string Donem { get; set; } = "";
    [JsonPropertyName("lisans")] public string Lisans { get; set; } = "";
    [JsonPropertyName("kalemler")] public List<MerkezPozKalem> Kalemler { get; set; } = new();
}

public sealed class MerkezPozKalem
{
    /// <summary>
    /// The JSON name is snake_case, unlike the camelCase names elsewhere, so changing the attribute
    /// would leave PozNo empty on every item.
    /// </summary>
    [JsonPropertyName("poz_no")] public string PozNo { get; set; } = "";
    [JsonPropertyName("tanim")] public string Tanim { get; set; } = "";
    [JsonPropertyName("birim")] public string Birim { get; set; } = "";
    /// <summary>KURUŞ cinsinden fiyat.</summary>
    [JsonPropertyName("fiyat")] public long Fiyat { get; set; }
}
