/*
 * Tests the password-protected backup cycle. A backup is taken, then a wrong password and a single
 * flipped byte must both be rejected. The correct password must recover the key and info.
 * Restoring over the live database must keep the replaced file. A second test covers pruning old
 * backup files by write time.
 */
using System.Security.Cryptography;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Temel;

public class YedekTestleri
{
    [Fact]
    public void YedekParolaylaAcilirGeriYuklenirOncekiVeriSaklanir()
    {
        using var o = new Ortam();
        var anahtar = RandomNumberGenerator.GetBytes(32);
        new MuhasebeServisi(o.Db, o.O).CariKaydet(new Cari { Ad = "Yedekten önce" });
        var klasor = Path.Combine(o.Klasor, "yedek");
        // The test expects a password this short to be refused, so a valid password follows.
        Assert.Throws<IsKuraliHatasi>(() => Yedek.Al(o.Db.DosyaYolu, anahtar, new YedekBilgi("f1", "Firma", DateTime.Now, "1.0.0"), Path.Combine(klasor, "k.amyedek"), "kisa"));
        var yol = Yedek.Al(o.Db.DosyaYolu, anahtar, new YedekBilgi("f1", "Firma", DateTime.Now, "1.0.0"), Path.Combine(klasor, "a.amyedek"), "Yedek.Parola1");
        // This account is added after the backup, so it must be gone after restore but still
        // present in the kept previous file.
        new MuhasebeServisi(o.Db, o.O).CariKaydet(new Cari { Ad = "Yedekten sonra" });

        Assert.Contains("parolası hatalı", Assert.Throws<IsKuraliHatasi>(() => Yedek.Ac(yol, "Yanlis.Parola")).Message);
        var bozuk = File.ReadAllBytes(yol);
        // Flipping one bit of the last byte must make opening fail even with the right password.
        bozuk[^1] ^= 1;
        File.WriteAllBytes(yol + ".b", bozuk);
        Assert.Throws<IsKuraliHatasi>(() => Yedek.Ac(yol + ".b", "Yedek.Parola1"));

        var (gecici, geriAnahtar, bilgi) = Yedek.Ac(yol, "Yedek.Parola1");
        Assert.Equal(("f1", Kurulum.SemaSurumu), (bilgi.FirmaId, bilgi.SemaSurumu));
        Assert.Equal(anahtar, geriAnahtar);
        var hedef = o.Db.DosyaYolu;
        // The database is disposed before restore so its file can be replaced.
        o.Db.Dispose();
        var onceki = Yedek.GeriYukle(gecici, hedef);
        // Restore must consume the temporary file that opening the backup produced.
        Assert.False(File.Exists(gecici));

        using (var db = Kurulum.Ac(hedef, o.Saat))
            Assert.Equal(["Yedekten önce"], db.Cariler.Select(x => x.Ad));
        // The returned previous file still holds both accounts.
        using (var db = Kurulum.Ac(onceki, o.Saat))
            Assert.Equal(2, db.Cariler.Count());
    }

    [Fact]
    public void EskiYedeklerTemizlenirEnYenisiKalir()
    {
        var k = Directory.CreateTempSubdirectory("welvolia-").FullName;
        try
        {
            for (var i = 0; i < 4; i++)
            {
                var f = Path.Combine(k, $"y{i}.amyedek");
                File.WriteAllText(f, "");
                File.SetLastWriteTimeUtc(f, new DateTime(2026, 1, 1).AddDays(i));
            }
            // Four files get ascending write times. Keeping 2 deletes y0 and y1, and the call
            // returns how many were deleted.
            Assert.Equal(2, Yedek.Temizle(k, 2));
            Assert.Equal(["y2.amyedek", "y3.amyedek"], Directory.GetFiles(k).Select(Path.GetFileName).Order());
            // Asking to keep zero still leaves the newest file, so only one file is deleted.
            Assert.Equal(1, Yedek.Temizle(k, 0));
            Assert.Equal("y3.amyedek", Path.GetFileName(Assert.Single(Directory.GetFiles(k))));
        }
        finally { Directory.Delete(k, true); }
    }
}
