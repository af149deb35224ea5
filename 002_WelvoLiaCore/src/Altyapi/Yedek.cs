/*
 * Creates and restores password-encrypted backups of a SQLite database together with a data key
 * and metadata. Al takes a consistent copy, checks its integrity and stores its SHA-256 in
 * YedekBilgi. It then zips the database, key and metadata and encrypts the zip with AES-GCM under
 * a key derived by PBKDF2. Ac reverses these steps and checks the hash and integrity into a
 * temporary database, which GeriYukle puts in place after taking a snapshot of the current one.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Altyapi;

public sealed record YedekBilgi(string FirmaId, string FirmaAd, DateTime Zaman,
                                string ProgramSurumu, int SemaSurumu = Veri.Kurulum.SemaSurumu, string Sha256 = "");

public static class Yedek
{
    /// <summary>
    /// Magic bytes written at the start of every backup; they are also passed as AES-GCM associated
    /// data, so the tag covers them.
    /// </summary>
    private static readonly byte[] Imza = "AMYEDEK1"u8.ToArray();
    /// <summary>
    /// PBKDF2 iteration count written into each header; Ac reads it back and accepts values from
    /// 100,000 to 5,000,000.
    /// </summary>
    private const int Tur = 310_000;

    /// <summary>Çalışan veritabanından TUTARLI kopya alır. Dosyayı olduğu gibi kopyalamak
    /// WAL modunda bozuk/eksik yedek üretir — SQLite'ın tutarlı kopyalama yolu şart.</summary>
    public static void TutarliKopya(string kaynakDb, string hedefDb)
    {
        // With Pooling=False, the file handles close as soon as the connections are disposed.
        if (File.Exists(hedefDb)) File.Delete(hedefDb);
        using var src = new SqliteConnection($"Data Source={kaynakDb};Mode=ReadOnly;Pooling=False");
        src.Open();
        using var dst = new SqliteConnection($"Data Source={hedefDb};Pooling=False");
        dst.Open();
        // SQLite's online backup API copies a consistent database image, including committed WAL
        // content.
        src.BackupDatabase(dst);
    }

    public static string Butunluk(string dbYolu)
    {
        using var c = new SqliteConnection($"Data Source={dbYolu};Mode=ReadOnly;Pooling=False");
        c.Open();
        using var k = c.CreateCommand();
        k.CommandText = "PRAGMA integrity_check;";
        var sonuc = new List<string>();
        using var r = k.ExecuteReader();
        while (r.Read()) sonuc.Add(r.GetString(0));
        // A healthy database yields the single row "ok", which is the value Al and Ac compare
        // against.
        return string.Join("; ", sonuc);
    }

    public static string Al(string kaynakDb, byte[] veriAnahtari, YedekBilgi bilgi, string hedefDosya, string parola)
    {
        // A null password counts as empty and is rejected along with every password under 8
        // characters.
        if ((parola ?? "").Length < 8)
            throw new IsKuraliHatasi("Yedek parolası en az 8 karakter olmalı.");
        var gecici = Path.Combine(Path.GetTempPath(), "amyedek-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            TutarliKopya(kaynakDb, gecici);
            var b = Butunluk(gecici);
            if (b != "ok") throw new IsKuraliHatasi("Veritabanı bütünlük denetimi başarısız: " + b);
            var db = File.ReadAllBytes(gecici);
            // The database hash travels inside bilgi.json so that Ac can detect a damaged database
            // after decryption.
            bilgi = bilgi with { Sha256 = Convert.ToHexString(SHA256.HashData(db)) };

            // zip → AES-GCM. Paket ağır değil (DB + anahtar), bellekte açmak yeterli.
            using var zip = new MemoryStream();
            using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using (var s = z.CreateEntry("veri.db", CompressionLevel.Optimal).Open()) s.Write(db);
                using (var s = z.CreateEntry("anahtar.bin").Open()) s.Write(veriAnahtari);
                using (var s = z.CreateEntry("bilgi.json").Open()) s.Write(JsonSerializer.SerializeToUtf8Bytes(bilgi));
            }
            var pay = zip.ToArray();

            // A fresh salt and nonce are generated for each backup, so no key and nonce pair is
            // reused.
            var tuz = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            byte[] anahtar;
            using (var k = new Rfc2898DeriveBytes(parola, tuz, Tur, HashAlgorithmName.SHA256))
                anahtar = k.GetBytes(32);
            // GCM ciphertext has the same length as the input, and the 16-byte tag is kept
            // separately.
            var sifreli = new byte[pay.Length];
            var etiket = new byte[16];
            using (var a = new AesGcm(anahtar, 16))
                a.Encrypt(nonce, pay, sifreli, etiket, Imza);

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(hedefDosya))!);
            // Writing to a side file and then renaming it means an interrupted write never leaves
            // a partial file under the final name.
            var yaziyor = hedefDosya + ".yaziliyor";
            using (var d = File.Create(yaziyor))
            {
                // Header layout is 8 bytes of signature, 16 of salt, 4 of iteration count, 12 of
                // nonce and 16 of tag, 56 bytes in all, followed by the ciphertext; Ac reads the
                // same offsets.
                d.Write(Imza); d.Write(tuz); d.Write(BitConverter.GetBytes(Tur));
                d.Write(nonce); d.Write(etiket); d.Write(sifreli);
                d.Flush(true); // dosya sistemine gerçekten düşsün
            }
            File.Move(yaziyor, hedefDosya, true);
            return hedefDosya;
        }
        finally
        {
            // The unencrypted temporary copy is deleted whether the backup succeeds or fails.
            try { File.Delete(gecici); } catch { }
        }
    }

    /// <summary>Yedeği GERÇEKTEN açar — bütünlük ve parola denemesi. Önizleme ile geri yükleme
    /// bu ayıklamayı paylaşır.</summary>
    public static (string gecici, byte[] veriAnahtari, YedekBilgi bilgi) Ac(string yedekDosya, string parola)
    {
        var dosya = File.ReadAllBytes(yedekDosya);
        // Files shorter than the 56-byte header, or without the signature, are rejected before any
        // key derivation.
        if (dosya.Length < 56 || !dosya.AsSpan(0, 8).SequenceEqual(Imza))
            throw new IsKuraliHatasi("Bu dosya MIVODOR ONE yedeği değil.");
        var tuz = dosya[8..24];
        var tur = BitConverter.ToInt32(dosya, 24);
        var nonce = dosya[28..40];
        var etiket = dosya[40..56];
        var sifreli = dosya[56..];
        if (tur < 100_000 || tur > 5_000_000)
            throw new IsKuraliHatasi("Yedek başlığı geçersiz.");

        byte[] anahtar;
        using (var k = new Rfc2898DeriveBytes(parola ?? "", tuz, tur, HashAlgorithmName.SHA256))
            anahtar = k.GetBytes(32);
        var pay = new byte[sifreli.Length];
        try
        {
            using var a = new AesGcm(anahtar, 16);
            a.Decrypt(nonce, sifreli, etiket, pay, Imza);
        }
        catch (CryptographicException)
        {
            // A wrong password and a modified file both fail tag verification and cannot be told
            // apart, so both get the same message.
            throw new IsKuraliHatasi("Yedek parolası hatalı ya da dosya bozuk.");
        }

        using var z = new ZipArchive(new MemoryStream(pay), ZipArchiveMode.Read);
        byte[] Oku(string ad)
        {
            using var s = z.GetEntry(ad)?.Open() ?? throw new IsKuraliHatasi("Yedek eksik: " + ad);
            using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray();
        }
        var db = Oku("veri.db");
        var bilgi = JsonSerializer.Deserialize<YedekBilgi>(Oku("bilgi.json")) ?? throw new IsKuraliHatasi("Yedek bilgisi okunamadı.");
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(db)), bilgi.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IsKuraliHatasi("Yedekteki veritabanının özeti tutmuyor (dosya bozuk).");
        var gecici = Path.Combine(Path.GetTempPath(), "amgeri-" + Guid.NewGuid().ToString("N") + ".db");
        File.WriteAllBytes(gecici, db);
        var b = Butunluk(gecici);
        if (b != "ok") { File.Delete(gecici); throw new IsKuraliHatasi("Yedekteki veritabanı bütünlük denetiminden geçmedi: " + b); }
        // The caller owns the returned temporary database; GeriYukle deletes it after copying it
        // into place.
        return (gecici, Oku("anahtar.bin"), bilgi);
    }

    /// <summary>Önce mevcut DB'yi kenara alır (geri alınabilirlik), sonra yerine koyar.</summary>
    public static string GeriYukle(string geciciDb, string hedefDb)
    {
        // Havuzlanmış bağlantılar dosyayı açık tutabilir; önce havuz boşaltılır.
        SqliteConnection.ClearAllPools();
        // Returns the path of the pre-restore snapshot, or an empty string when no database
        // existed.
        string onceki = "";
        if (File.Exists(hedefDb))
        {
            onceki = Path.Combine(Path.GetDirectoryName(hedefDb)!, $"geri-yukleme-oncesi-{DateTime.Now:yyyyMMdd-HHmmss}.db");
            // The snapshot goes next to the database under a local-time name and is taken through
            // the consistent-copy path.
            TutarliKopya(hedefDb, onceki);
            // Eski veritabanının WAL/SHM artıkları yeni dosyaya uygulanmasın.
            foreach (var artik in new[] { "-wal", "-shm" })
                if (File.Exists(hedefDb + artik)) File.Delete(hedefDb + artik);
        }
        File.Copy(geciciDb, hedefDb, true);
        File.Delete(geciciDb);
        return onceki;
    }

    public static int Temizle(string klasor, int tut)
    {
        if (!Directory.Exists(klasor)) return 0;
        // Files are ordered newest first and the first max(1, tut) are kept, so at least one
        // backup always survives. For example, tut = 3 with 5 files deletes the 2 oldest.
        var liste = new DirectoryInfo(klasor).GetFiles("*.amyedek").OrderByDescending(f => f.LastWriteTimeUtc).Skip(Math.Max(1, tut)).ToList();
        foreach (var f in liste) f.Delete();
        return liste.Count;
    }
}
