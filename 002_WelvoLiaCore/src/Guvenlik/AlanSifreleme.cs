/*
 * Encrypts and decrypts field text and byte blobs with AES-GCM, using either the constructor's
 * group key or the optional Hassas key. Text results are a three-character prefix followed by
 * base64 of the 12-byte nonce, the 16-byte tag and the ciphertext, in that order. Byte results
 * carry a two-byte marker instead of base64. Coz picks the key from the prefix, so Hassas must be
 * set before sensitive values can be written or read.
 */
using System.Security.Cryptography;
using System.Text;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Guvenlik;

/// Depo/arsiv yoklari icin alamli AES-GCM. "g1:" onekli taban64 metin (grup) yada "h2:" (hassas).
public sealed class AlanSifreleme
{
    /// <summary>
    /// Set to true only by Coz, when an h2: value arrives while Hassas is not a 32-byte key; the
    /// caller then gets an empty string instead of an exception.
    /// </summary>
    public bool HassasErisimYok { get; private set; }
    private byte[] _anahtar;
    public AlanSifreleme(byte[] anahtar) { _anahtar = anahtar; }

    public string SifreleHassas(string duz)
    {
        // Without a 32-byte sensitive key, the value is stored with the group key and the g1:
        // prefix, so Coz can still read it under that key.
        var anahtar = Hassas;
        if (anahtar == null || anahtar.Length != 32)
        {
            return Sifrele(duz);
        }
        if (string.IsNullOrEmpty(duz)) { return ""; }
        // A fresh random 12-byte nonce per call means the same text encrypts differently each
        // time.
        var iv = RandomNumberGenerator.GetBytes(12);
        var b = Encoding.UTF8.GetBytes(duz);
        var sifre = new byte[b.Length];
        var etiket = new byte[16];
        using (var gcm = new AesGcm(anahtar, 16))
        {
            gcm.Encrypt(iv, b, sifre, etiket);
        }
        const string onek = "h2:";
        return onek + Convert.ToBase64String([.. iv, .. etiket, .. sifre]);
    }

    public string Sifrele(string duz)
    {
        if (string.IsNullOrEmpty(duz))
        {
            return "";
        }
        var iv = RandomNumberGenerator.GetBytes(12);
        var b = Encoding.UTF8.GetBytes(duz);
        var sifre = new byte[b.Length];
        var etiket = new byte[16];
        using (var gcm = new AesGcm(_anahtar, 16))
        {
            gcm.Encrypt(iv, b, sifre, etiket);
        }
        const string onek = "g1:";
        return onek + Convert.ToBase64String([.. iv, .. etiket, .. sifre]);
    }

    public byte[] SifreleBayt(byte[] p)
    {
        var iv = RandomNumberGenerator.GetBytes(12);
        var sifre = new byte[p.Length];
        var etiket = new byte[16];
        using (var gcm = new AesGcm(_anahtar, 16))
        {
            gcm.Encrypt(iv, p, sifre, etiket);
        }
        var ham = new List<byte> { (byte)'g', (byte)'1' };
        ham.AddRange(iv);
        ham.AddRange(etiket);
        ham.AddRange(sifre);
        return ham.ToArray();
    }

    public byte[] CozBayt(byte[] b)
    {
        if (b.Length < 30 || b[0] != (byte)'g' || b[1] != (byte)'1') { throw new IsKuraliHatasi("Şifreli dosya okunamadı."); }
        // The output length is the input length minus the 30-byte header (marker 2, nonce 12, tag
        // 16); for example, a 35-byte blob yields 5 plaintext bytes.
        var d = new byte[b.Length - 28 - 2];
        // Decrypt checks the tag, so a wrong key or an altered byte makes it throw rather than
        // return data.
        using (var gcm = new AesGcm(_anahtar, 16)) { gcm.Decrypt(b.AsSpan(2, 12), b.AsSpan(30), b.AsSpan(14, 16), d); }
        return d;
    }

    public string Coz(string sifreli)
    {
        if (string.IsNullOrEmpty(sifreli))
        {
            return "";
        }
        if (sifreli.StartsWith("h2:"))
        {
            var hes = Hassas;
            if (hes == null || hes.Length != 32)
            {
                HassasErisimYok = true;
                return "";
            }
            var hh = Convert.FromBase64String(sifreli[3..]);
            var hd = new byte[hh.Length - 28];
            using (var gcm = new AesGcm(hes, 16))
            {
                gcm.Decrypt(hh.AsSpan(0, 12), hh.AsSpan(28), hh.AsSpan(12, 16), hd);
            }
            return Encoding.UTF8.GetString(hd);
        }
        if (!sifreli.StartsWith("g1:"))
        {
            throw new IsKuraliHatasi("Şifreli alan okunamadı.");
        }
        var h = Convert.FromBase64String(sifreli[3..]);
        var d = new byte[h.Length - 28];
        using (var gcm = new AesGcm(_anahtar, 16))
        {
            gcm.Decrypt(h.AsSpan(0, 12), h.AsSpan(28), h.AsSpan(12, 16), d);
        }
        return Encoding.UTF8.GetString(d);
    }

    public byte[]? Hassas { get; set; }
}
