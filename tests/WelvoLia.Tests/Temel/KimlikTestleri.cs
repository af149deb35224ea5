/*
 * Covers local identity and licensing. Opening the same database file again with Kurulum.Ac must
 * not repeat the seed data. YerelKimlik.MerkezGirisi records an online login so that later offline
 * Giris and SifreDogrula can check the password. Repeated wrong passwords or TOTP codes lock the
 * account until time passes. Sifre and Totp are tested on their own for salting, malformed hashes,
 * weak-password rules and the one-step clock drift window. LisansDogrulayici is fed a missing
 * token and malformed tokens.
 */
using System.Text;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Temel;

public class KimlikTestleri
{
    [Fact]
    public void FirmaIkinciKezAcilincaTohumTekrarlanmaz()
    {
        using var o = new Ortam();
        var yol = o.Db.DosyaYolu;
        // This reopens the file that Ortam has already set up, so any seeding here would be a
        // second run.
        using (var db = Kurulum.Ac(yol, o.Saat))
        {
            Assert.Equal(["Firma yöneticisi", "Salt okunur"], db.Roller.OrderBy(r => r.Id).Select(r => r.Ad));
            Assert.Equal(11, db.Kategoriler.Count());
            // The schema version is written as the sema_surum setting.
            Assert.Equal(Kurulum.SemaSurumu, db.AyarSayi("sema_surum", 0));
        }
        // The original context still sees a single account and the same puantaj code count, so the
        // reopen added no duplicates.
        Assert.Single(o.Db.Hesaplar);
        Assert.Equal(7, o.Db.PuantajKodlari.Count());
    }

    [Fact]
    public void CevrimiciGiristenSonraYerelSifreyleGirilirHataliDenemeKilitler()
    {
        using var o = new Ortam();
        var s = new AlanSifreleme(new byte[32]);
        var sahip = YerelKimlik.MerkezGirisi(o.Db, "m-1", " Sahip@Ornek.tr", "Ayşe Sahip", "Parola.1234", "sahip", o.Saat);
        var uye = YerelKimlik.MerkezGirisi(o.Db, "m-2", "uye@ornek.tr", "Can Üye", "Parola.5678", "uye", o.Saat);
        Assert.Contains("*", YerelKimlik.Yetkiler(o.Db, sahip));
        // The "uye" role code lands on the read-only role, while "sahip" gets the "*" permission.
        Assert.Equal("Salt okunur", o.Db.Roller.Single(r => r.Id == uye.RolId).Ad);
        // Each new user raises a notification keyed by their email.
        Assert.Contains(o.Db.Bildirimler, b => b.Anahtar == "yenikullanici:uye@ornek.tr");

        Assert.Equal(sahip.Id, YerelKimlik.Giris(o.Db, "SAHIP@ornek.tr", "Parola.1234", null, s, o.Saat).Id);
        for (var i = 0; i < 5; i++)
            Assert.Throws<IsKuraliHatasi>(() => YerelKimlik.Giris(o.Db, "sahip@ornek.tr", "yanlis", null, s, o.Saat));
        // After five failures even the correct password is refused, with a lockout message.
        var kilit = Assert.Throws<IsKuraliHatasi>(() => YerelKimlik.Giris(o.Db, "sahip@ornek.tr", "Parola.1234", null, s, o.Saat));
        Assert.Contains("Çok fazla hatalı deneme", kilit.Message);
        // Sixteen minutes later the lock has expired and the correct password works again.
        o.Saat.Simdi = o.Saat.Simdi.AddMinutes(16);
        Assert.NotNull(YerelKimlik.Giris(o.Db, "sahip@ornek.tr", "Parola.1234", null, s, o.Saat));
        // Şifresi bu bilgisayarda hiç yazılmamış kullanıcı çevrimdışı giremez.
        Assert.Contains("internet", Assert.Throws<IsKuraliHatasi>(() => YerelKimlik.Giris(o.Db, "test@ornek.tr", "x", null, s, o.Saat)).Message);
    }

    [Fact]
    public void KritikIslemOncesiSifreYenidenDogrulanir()
    {
        using var o = new Ortam();
        var k = YerelKimlik.MerkezGirisi(o.Db, "m-1", "test@ornek.tr", "Test Kullanıcı", "Parola.1234", "sahip", o.Saat);
        Assert.True(YerelKimlik.SifreDogrula(o.Db, k, "Parola.1234", o.Saat));
        // SifreDogrula counts failed attempts too, returning false for each of the first five.
        for (var i = 0; i < 5; i++) Assert.False(YerelKimlik.SifreDogrula(o.Db, k, "yanlis", o.Saat));
        // Once the limit is reached, it throws instead of returning false, even for the correct
        // password.
        Assert.Throws<IsKuraliHatasi>(() => YerelKimlik.SifreDogrula(o.Db, k, "Parola.1234", o.Saat));
    }

    [Fact]
    public void IkiAdimliDogrulamaAcikkenKodIstenirHataliKodKilitler()
    {
        using var o = new Ortam();
        YerelKimlik.MerkezGirisi(o.Db, "m-1", "test@ornek.tr", "Test Kullanıcı", "Parola.1234", "uye", o.Saat);
        var ks = new KullaniciServisi(o.Db, o.O);
        var (gizli, uri) = ks.MfaBaslat();
        Assert.StartsWith("otpauth://totp/", uri);
        // adim is the current 30-second TOTP step taken from the test clock.
        long adim = new DateTimeOffset(o.Saat.Simdi.ToUniversalTime()).ToUnixTimeSeconds() / 30;
        // During enrollment, a code three steps ahead is rejected.
        Assert.Throws<IsKuraliHatasi>(() => ks.MfaEtkinlestir(gizli, Totp.Kod(gizli, adim + 3)));
        ks.MfaEtkinlestir(gizli, Totp.Kod(gizli, adim));

        // An empty code on an account with MFA raises MfaGerekli, so the caller knows to ask for a
        // code rather than treat it as a failure.
        Assert.Throws<MfaGerekli>(() => YerelKimlik.Giris(o.Db, "test@ornek.tr", "Parola.1234", "", o.O.Sifreleme, o.Saat));
        Assert.Throws<IsKuraliHatasi>(() => YerelKimlik.Giris(o.Db, "test@ornek.tr", "Parola.1234", Totp.Kod(gizli, adim - 2), o.O.Sifreleme, o.Saat));
        // A code one step ahead is accepted at login, while two steps behind was refused on the
        // line before.
        Assert.NotNull(YerelKimlik.Giris(o.Db, "test@ornek.tr", "Parola.1234", Totp.Kod(gizli, adim + 1), o.O.Sifreleme, o.Saat));
        for (var i = 0; i < 5; i++)
            Assert.Throws<IsKuraliHatasi>(() => YerelKimlik.Giris(o.Db, "test@ornek.tr", "Parola.1234", Totp.Kod(gizli, adim - 2), o.O.Sifreleme, o.Saat));
        // Five wrong codes lock the account, so even the current valid code is then refused.
        var kilit = Assert.Throws<IsKuraliHatasi>(() => YerelKimlik.Giris(o.Db, "test@ornek.tr", "Parola.1234", Totp.Kod(gizli, adim), o.O.Sifreleme, o.Saat));
        Assert.Contains("Çok fazla hatalı deneme", kilit.Message);
    }

    [Fact]
    public void SifreOzetiTuzluDogrulanirBozukOzetReddedilir()
    {
        var a = Sifre.Ozet("Parola.1234");
        // Two hashes of the same password differ, which shows a random salt per call.
        Assert.NotEqual(a, Sifre.Ozet("Parola.1234"));
        Assert.True(Sifre.Dogrula("Parola.1234", a));
        Assert.False(Sifre.Dogrula("parola.1234", a));
        // A malformed or empty stored hash makes Dogrula return false rather than throw.
        Assert.False(Sifre.Dogrula("Parola.1234", "p2$abc$x$y"));
        Assert.False(Sifre.Dogrula("Parola.1234", ""));
        // Zayif returns a message for a weak password and null for an acceptable one. Too short,
        // letters only, and containing the email's local part all count as weak.
        Assert.NotNull(Sifre.Zayif("kisa1"));
        Assert.NotNull(Sifre.Zayif("yalnizharfler"));
        Assert.NotNull(Sifre.Zayif("ahmet12345x", "ahmet@ornek.tr"));
        Assert.Null(Sifre.Zayif("Gunes.Dogdu42", "ahmet@ornek.tr"));
    }

    [Fact]
    public void TotpKoduBirAdimKaymayiKabulEder()
    {
        var gizli = Totp.YeniGizli();
        // The new secret is 32 Base32 characters. Decoding ignores letter case, as the next line
        // shows.
        Assert.Equal(32, gizli.Length);
        Assert.Equal(Totp.Base32Coz(gizli), Totp.Base32Coz(gizli.ToLowerInvariant()));
        var an = new DateTime(2026, 6, 15, 7, 0, 10, DateTimeKind.Utc);
        long adim = new DateTimeOffset(an).ToUnixTimeSeconds() / 30;
        Assert.True(Totp.Dogrula(gizli, Totp.Kod(gizli, adim - 1), an));
        // A code one step ahead is accepted even with a space after its third digit, so spaces are
        // tolerated.
        Assert.True(Totp.Dogrula(gizli, Totp.Kod(gizli, adim + 1)[..3] + " " + Totp.Kod(gizli, adim + 1)[3..], an));
        // Two steps away falls outside the window, and a five-digit code is rejected.
        Assert.False(Totp.Dogrula(gizli, Totp.Kod(gizli, adim + 2), an));
        Assert.False(Totp.Dogrula(gizli, "12345", an));
        // RFC 6238 ek B'deki SHA-1 örneği (59 sn → 94287082'nin son 6 hanesi).
        Assert.Equal("287082", Totp.Kod(Totp.Base32(Encoding.ASCII.GetBytes("12345678901234567890")), 59 / 30));
    }

    // Sahte ya da bozuk jeton reddedilir ve firma bilgisi vermez; hiçbir anahtar üretilmez.
    [Fact]
    public void SahteLisansJetonuGecersizdirIcerikVermez()
    {
        var simdi = new DateTime(2026, 6, 15, 7, 0, 0, DateTimeKind.Utc);
        // A null token gives the Yok state rather than Gecersiz.
        Assert.Equal(LisansDurumu.Yok, LisansDogrulayici.Dogrula(null, "", "cihaz", simdi, null).Durum);
        // One token has no dot separator and the other has two dot-separated parts.
        foreach (var jeton in new[] { "tek-parca", "e30.c2FodGU" })
        {
            var s = LisansDogrulayici.Dogrula(jeton, "", "cihaz", simdi, null);
            Assert.Equal((LisansDurumu.Gecersiz, (LisansIcerik?)null), (s.Durum, s.Icerik));
            // An invalid license is not writable.
            Assert.False(s.Yazilabilir);
        }
    }
}
