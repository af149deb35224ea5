using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelvoLia.Core.Ortak;

/// <summary>
/// Açık ekranlardaki girişlerin çöküşe dayanıklı taslağı.
///
/// Her anahtar için bir dosya; adı anahtarın SHA-256 özetinden gelir, içeriği verilen
/// koruma işleviyle yazılır. <see cref="Omur"/> süresini aşan taslaklar düşer.
/// </summary>
public sealed class TaslakDeposu
{
    public static readonly TimeSpan Omur = TimeSpan.FromDays(14);
    public const int EnBuyukBayt = 256 * 1024;

    private readonly string klasor;
    private readonly Func<byte[], byte[]> koru;
    private readonly Func<byte[], byte[]> coz;

    public TaslakDeposu(string klasor, Func<byte[], byte[]> koru, Func<byte[], byte[]> coz)
        => (this.klasor, this.koru, this.coz) = (klasor, koru, coz);

    private string Yol(string anahtar)
    {
        // The first 24 hex characters (96 bits) of the hash name the file, so keys with path
        // characters stay valid file names.
        string ad = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(anahtar)))[..24];
        return Path.Combine(klasor, ad + ".taslak");
    }

    public void Kaydet(string anahtar, Dictionary<string, string> degerler, DateTime simdi)
    {
        // Boş taslak diye dosya yaratmanın anlamı yok; var olan da silinsin.
        if (degerler.Count == 0 || degerler.Values.All(v => string.IsNullOrWhiteSpace(v))) { Sil(anahtar); return; }
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new Kayit(simdi, degerler));
        // Oversized drafts are dropped without a message and any older draft stays on disk.
        if (json.Length > EnBuyukBayt) return;        // sessiz: yazı ekranını bozmayalım
        Directory.CreateDirectory(klasor);
        // Writing to a side file and then moving it over the old one means a crash mid-write
        // leaves the previous draft intact.
        string h = Yol(anahtar), t = h + ".yeni";
        File.WriteAllBytes(t, koru(json));
        File.Move(t, h, overwrite: true);
    }

    public (Dictionary<string, string> Degerler, DateTime Zaman)? Al(string anahtar, DateTime simdi)
    {
        string yol = Yol(anahtar);
        if (!File.Exists(yol)) return null;
        try
        {
            byte[] cozulmus = coz(File.ReadAllBytes(yol));
            Kayit? k = JsonSerializer.Deserialize<Kayit>(cozulmus);
            // Age is measured from the saved timestamp, while cleanup uses the file's last write
            // time.
            if (k == null || simdi - k.Zaman > Omur) { Sil(anahtar); return null; }
            return (k.Degerler, k.Zaman);
        }
        catch { Sil(anahtar); return null; }            // bozuk taslak açılışa bedel değil
    }

    public void Sil(string anahtar)
    {
        try { File.Delete(Yol(anahtar)); } catch { /* yoksa da sorun değil */ }
    }

    /// <summary>Ömrünü doldurmuşları silip kaç tane gittiğini söyler.</summary>
    public int Temizle(DateTime simdi)
    {
        if (!Directory.Exists(klasor)) return 0;
        int n = 0;
        // Leftover ".yeni" files do not match this pattern and are never removed here.
        foreach (string dosya in Directory.GetFiles(klasor, "*.taslak"))
            if (simdi - File.GetLastWriteTime(dosya) > Omur)
            {
                try { File.Delete(dosya); n++; } catch { }
            }
        return n;
    }

    private sealed record Kayit(DateTime Zaman, Dictionary<string, string> Degerler);
}
