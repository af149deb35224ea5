/*
 * Keeps each company's files in its own folder under a root, and keeps install-wide files such as
 * the device id, pinned server key, remember-me record and clock trace directly under that root.
 * Secrets go through the injected IAnahtarKasasi: Koru before writing and Coz after reading. The
 * device id and pinned key are stored as plain text. Every company path is built through Klasor,
 * so the id check and folder creation run on each access.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Altyapi;

/// <summary>
/// Firma başına izole klasör + DPAPI ile sarılmış, her kurulumda rastgele üretilen veritabanı anahtarı.
/// </summary>
public sealed class FirmaDeposu
{
    /// <summary>
    /// Whatever protection stored secrets get depends on this implementation; with DuzKasa the
    /// bytes are written unchanged.
    /// </summary>
    private readonly Guvenlik.IAnahtarKasasi _kasa;

    /// <summary>Test / ör. Program Files altı — normal muhasebe klasörleriyle karışmasın diye.</summary>
    public const string OrnekOnek = "ornek-";

    public FirmaDeposu(string kok, Guvenlik.IAnahtarKasasi kasa)
    {
        _kasa = kasa;
        Kok = kok;
    }

    public string Kok { get; }

    public string Klasor(string firmaId)
    {
        // Allows only 1 to 64 letters, digits, underscores or hyphens, so "acme_01" passes while
        // "../x" or "a/b" throws before any path is built. The folder is then created even when
        // the caller only wants a path.
        if (!System.Text.RegularExpressions.Regex.IsMatch(firmaId, "^[A-Za-z0-9_-]{1,64}$"))
            throw new IsKuraliHatasi("Geçersiz firma kimliği.");
        var k = Path.Combine(Kok, "firmalar", firmaId);
        Directory.CreateDirectory(k);
        return k;
    }

    /// <summary>
    /// Only the folder is created here; veri.db itself is not touched.
    /// </summary>
    public string DbYolu(string firmaId) => Path.Combine(Klasor(firmaId), "veri.db");
    public string YedekKlasoru(string firmaId)
    {
        var k = Path.Combine(Klasor(firmaId), "yedekler");
        Directory.CreateDirectory(k);
        return k;
    }

    public IEnumerable<string> YerelFirmalar()
    {
        var t = Path.Combine(Kok, "firmalar");
        // Lists only folders that contain veri.db and whose name does not begin with OrnekOnek.
        // The comparison is ordinal, so "Ornek-x" is still listed.
        return Directory.Exists(t)
            ? Directory.GetDirectories(t).Where(d => File.Exists(Path.Combine(d, "veri.db"))
                && !Path.GetFileName(d).StartsWith(OrnekOnek, StringComparison.Ordinal))
                .Select(d => Path.GetFileName(d)!)
            : Enumerable.Empty<string>();
    }

    /// <summary>Bu firmanın sarılı DB anahtarı (yoksa rastgele üretir).</summary>
    public byte[] VeriAnahtari(string firmaId)
    {
        // The first call writes a new 32-byte random key in wrapped form, and later calls unwrap
        // it. If the file exists but Coz fails, the exception propagates. Deleting the file makes
        // the next call produce a different key.
        var t = Path.Combine(Klasor(firmaId), "anahtar.bin");
        if (File.Exists(t))
            return _kasa.Coz(File.ReadAllBytes(t));
        var a = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(t, _kasa.Koru(a));
        return a;
    }

    /// <summary>
    /// Overwrites any existing key without checking it.
    /// </summary>
    public void VeriAnahtariYaz(string firmaId, byte[] anahtar)
        => File.WriteAllBytes(Path.Combine(Klasor(firmaId), "anahtar.bin"), _kasa.Koru(anahtar));

    // — Lisans jetonu (sarılı) —
    public string? JetonOku(string firmaId)
    {
        var t = Path.Combine(Klasor(firmaId), "lisans.jeton");
        // A missing file and any read, unwrap or UTF-8 failure all give the same null.
        try { return File.Exists(t) ? Encoding.UTF8.GetString(_kasa.Coz(File.ReadAllBytes(t))) : null; }
        catch { return null; }
    }

    public void JetonYaz(string firmaId, string jeton)
        => File.WriteAllBytes(Path.Combine(Klasor(firmaId), "lisans.jeton"), _kasa.Koru(Encoding.UTF8.GetBytes(jeton)));

    // — "Beni hatırla" oturumu (sarılı, müşteri makinesine özel) —
    public void HatirlaYaz(string belirtec, string eposta, long bitisMs)
    {
        Directory.CreateDirectory(Kok);
        // Keys b, e and t hold the token, the e-mail and the expiry in Unix milliseconds;
        // HatirlaOku reads back these same names.
        var js = JsonSerializer.Serialize(new { b = belirtec, e = eposta, t = bitisMs });
        File.WriteAllBytes(Genel("hatirla.bin"), _kasa.Koru(Encoding.UTF8.GetBytes(js)));
    }
    public HatirlaKaydi? HatirlaOku(DateTime simdiUtc)
    {
        var t = Genel("hatirla.bin");
        try
        {
            if (!File.Exists(t)) return null;
            using var d = JsonDocument.Parse(_kasa.Coz(File.ReadAllBytes(t)));
            var bitis = DateTimeOffset.FromUnixTimeMilliseconds(d.RootElement.GetProperty("t").GetInt64()).UtcDateTime;
            // The expiry must lie in the future and at most 10 days 5 minutes ahead; at now 1 Jan
            // 12:00 it is accepted up to 11 Jan 12:05. Otherwise the file is deleted, which also
            // happens for any parse failure.
            if (bitis <= simdiUtc || bitis > simdiUtc.AddDays(10).AddMinutes(5)) { HatirlaSil(); return null; }
            return new HatirlaKaydi(d.RootElement.GetProperty("b").GetString() ?? "", d.RootElement.GetProperty("e").GetString() ?? "", bitis);
        }
        catch { HatirlaSil(); return null; }
    }
    /// <summary>
    /// Errors are swallowed, so deleting a missing or locked file does nothing.
    /// </summary>
    public void HatirlaSil() { try { File.Delete(Genel("hatirla.bin")); } catch { } }

    private string Genel(string ad) => Path.Combine(Kok, ad);

    public string CihazId()
    {
        var t = Genel("cihaz.id");
        if (File.Exists(t))
            return File.ReadAllText(t).Trim();
        Directory.CreateDirectory(Kok);
        // 16 random bytes become 32 lowercase hex characters, stored unwrapped and trimmed on
        // read.
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        File.WriteAllText(t, id);
        return id;
    }

    /// <summary>Bu kurulumun sabitlediği sunucu anahtarı (SPKI b64); yoksa null.</summary>
    public string? SabitAnahtar()
    {
        var t = Genel("merkez.anahtar");
        return File.Exists(t) ? File.ReadAllText(t).Trim() : null;
    }

    /// <summary>TOFU: ilk bilineni sabitler; farklı bir anahtar gelirse program işlem yapmaz.</summary>
    public void AnahtarSabitle(string anahtar)
    {
        // Trust on first use: with no stored key the given one is written; an equal key is a
        // no-op; any different string throws.
        var mevcut = SabitAnahtar();
        if (mevcut is not null && mevcut != anahtar)
            throw new IsKuraliHatasi("Sunucunun lisans anahtarı beklenenden farklı. Güvenlik nedeniyle işlem durduruldu; MIVODOR destekle iletişime geçin.");
        if (mevcut is null)
        {
            Directory.CreateDirectory(Kok);
            File.WriteAllText(Genel("merkez.anahtar"), anahtar);
        }
    }

    /// <summary>Gözlenen en yüksek saat (saat geri alma tespiti için).</summary>
    public DateTime? SonGorulenSaat()
    {
        // The value is stored as wrapped Unix-seconds text; any failure yields null, the same as
        // having no record.
        try { var t = Genel("saat.iz"); return File.Exists(t) && long.TryParse(Encoding.UTF8.GetString(_kasa.Coz(File.ReadAllBytes(t))), out var s) ? DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime : null; }
        catch { return null; }
    }
    public void SaatIzi(DateTime utc)
    {
        var onceki = SonGorulenSaat();
        // The trace only moves forward: with a stored 10:00, a call with 09:59 writes nothing.
        // Sub-second precision is dropped when the value is written.
        if (onceki is not null && onceki >= utc) return;
        Directory.CreateDirectory(Kok);
        File.WriteAllBytes(Genel("saat.iz"), _kasa.Koru(Encoding.UTF8.GetBytes(new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds().ToString())));
    }

    public sealed record HatirlaKaydi(string Belirtec, string Eposta, DateTime BitisUtc);
}
