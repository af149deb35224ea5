/*
 * Turns a password into a "p2$iterations$salt$hash" string with PBKDF2-HMAC-SHA256 and checks a
 * candidate against such a string. It also runs a length, character and identity-based strength
 * check. Dogrula reads the iteration count from the stored string, so hashes made under an older
 * Tur still verify.
 */
using System.Security.Cryptography;

namespace WelvoLia.Core.Guvenlik;

/// <summary>
/// Şifre saklama ve denetimi. PBKDF2-SHA256, rastgele tuz ile.
/// </summary>
public static class Sifre
{
    const int Tur = 210_000;

    public static string Ozet(string sifre)
    {
        byte[] tuz = RandomNumberGenerator.GetBytes(16);
        byte[] ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tur, HashAlgorithmName.SHA256, 32);
        return $"p2${Tur}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    public static bool Dogrula(string sifre, string ozet)
    {
        var p = (ozet ?? "").Split('$');
        // Anything not split into exactly four parts, not tagged "p2" or without a numeric count
        // yields false rather than an exception. Bad Base64 in the salt or hash is caught as
        // FormatException below.
        if (p.Length != 4 || p[0] != "p2" || !int.TryParse(p[1], out int tur)) return false;
        try
        {
            byte[] beklenen = Rfc2898DeriveBytes.Pbkdf2(sifre, Convert.FromBase64String(p[2]), tur,
                                                         HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(beklenen, Convert.FromBase64String(p[3]));
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Şifre politikası: en az 10 karakter, harf + rakam, kullanıcı adı / e-postayı içermemeli.</summary>
    public static string? Zayif(string sifre, params string[] kimlik)
    {
        if (sifre.Length < 10) return "Şifre en az 10 karakter olmalı.";
        if (!sifre.Any(char.IsLetter) || !sifre.Any(char.IsDigit)) return "Şifre en az bir harf ve bir rakam içermeli.";
        foreach (var k in kimlik.Where(k => !string.IsNullOrWhiteSpace(k)))
        {
            var ad = k.Split('@')[0].ToLowerInvariant();
            if (ad.Length >= 4 && sifre.ToLowerInvariant().Contains(ad))
                return "Şifre adınızı ya da e-postanızı içermemeli.";
        }
        return null;
    }
}
