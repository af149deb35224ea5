/*
 * Creates and checks six-digit time-based codes. A random 20-byte secret is Base32-encoded for the
 * authenticator app, and Kod decodes it again and derives the code for one 30-second step with
 * HMAC-SHA1. Dogrula compares the input against the current step and its two neighbours. Uri packs
 * the secret into an otpauth link for enrollment.
 */
using System.Security.Cryptography;

namespace WelvoLia.Core.Guvenlik;

/// <summary>
/// Google Authenticator uyumlu kod üretimi (RFC 6238). Dış bağımlılık yok — sınıf BCL'de var.
/// Duraksama: 30 sn'de bir kod, önceki / sonraki pencere tolere edilir.
/// </summary>
public static class Totp
{
    const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string YeniGizli()
        => Base32(RandomNumberGenerator.GetBytes(20));   // 160 bit — anahtar kodu için normal boy

    public static string Base32(byte[] b)
    {
        var s = new System.Text.StringBuilder();
        int bits = 0, deger = 0;
        foreach (var x in b)
        {
            deger = (deger << 8) | x; bits += 8;
            // Emits a character for every full 5 bits; 20 bytes are 160 bits, so YeniGizli yields
            // exactly 32 characters with no leftover. Only the low bits of deger are ever read, so
            // older bits shifted out do not matter.
            while (bits >= 5) { s.Append(B32[(deger >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) s.Append(B32[(deger << (5 - bits)) & 31]);
        return s.ToString();
    }

    public static byte[] Base32Coz(string s)
    {
        var cikti = new List<byte>();
        int bits = 0, deger = 0;
        // Decoding is case-insensitive and skips '=' and spaces; any other character outside the
        // alphabet throws FormatException, and trailing bits short of a full byte are dropped.
        foreach (var c in s.ToUpperInvariant().Where(c => c != '=' && c != ' '))
        {
            int i = B32.IndexOf(c);
            if (i < 0) throw new FormatException("Geçersiz anahtar");
            deger = (deger << 5) | i; bits += 5;
            if (bits >= 8) { cikti.Add((byte)((deger >> (bits - 8)) & 255)); bits -= 8; }
        }
        return cikti.ToArray();
    }

    public static string Kod(string gizli, long adim)
    {
        var sayac = BitConverter.GetBytes(adim);
        if (BitConverter.IsLittleEndian) Array.Reverse(sayac);
        byte[] k = HMACSHA1.HashData(Base32Coz(gizli), sayac);
        // Dynamic truncation: the low nibble of the last HMAC byte picks an offset from 0 to 15,
        // and the four bytes from there (at most index 18) fit in the 20-byte SHA-1 output.
        // Clearing the top bit keeps bin non-negative, and the modulo plus "000000" keeps leading
        // zeros, e.g. 1000042 gives "000042".
        int ofset = k[^1] & 0xF;
        int bin = ((k[ofset] & 0x7F) << 24) | (k[ofset + 1] << 16) | (k[ofset + 2] << 8) | k[ofset + 3];
        return (bin % 1_000_000).ToString("000000");
    }

    public static bool Dogrula(string gizli, string kod, DateTime utc)
    {
        kod = (kod ?? "").Replace(" ", "");
        if (kod.Length != 6) return false;
        // Example: 90 seconds past the Unix epoch gives step 3, so the codes for steps 2, 3 and 4
        // are tried.
        long adim = new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds() / 30;
        // -1, 0, +1 → telefon saati birkaç sn kaymış olsa da kod geçerli.
        for (int p = -1; p <= 1; p++)
            if (CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(Kod(gizli, adim + p)),
                    System.Text.Encoding.ASCII.GetBytes(kod)))
                return true;
        return false;
    }

    public static string Uri(string gizli, string hesap)
        => $"otpauth://totp/MIVODOR%20Muhasebe:{System.Uri.EscapeDataString(hesap)}" +
           $"?secret={gizli}&issuer=MIVODOR%20Muhasebe";
}
