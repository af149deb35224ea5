using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests;

/// <summary>
/// A company of the test's own: a FirmaDb in a temporary folder, opened through Kurulum.Ac as the
/// program opens it, and a session that begins behind the licence check (an in-memory LisansSonuc;
/// no key or token is made).
/// </summary>
public sealed class Ortam : IDisposable
{
    public static readonly string[] TumModuller = typeof(Modul)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.IsLiteral && f.FieldType == typeof(string))
        .Select(f => (string)f.GetRawConstantValue()!).ToArray();

    public string Klasor { get; } = Directory.CreateTempSubdirectory("welvolia-").FullName;
    public SabitSaat Saat { get; }
    public FirmaDb Db { get; }
    public Kullanici Kullanici { get; }
    public Oturum O { get; }

    /// <param name="yetkiler">The user's permissions; "*" grants all.</param>
    /// <param name="moduller">Modules open in the licence; all of them when none are given.</param>
    public Ortam(DateTime? simdi = null, string[]? yetkiler = null, string[]? moduller = null)
    {
        Saat = new SabitSaat(simdi ?? new DateTime(2026, 6, 15, 10, 0, 0));
        Db = Kurulum.Ac(Path.Combine(Klasor, "firma.db"), Saat);
        Kullanici = new Kullanici { AdSoyad = "Test Kullanıcı", Eposta = "test@ornek.tr", RolId = Db.Roller.First().Id };
        Db.Kullanicilar.Add(Kullanici);
        Db.SaveChanges();
        Db.Kullanici = (Kullanici.Id, Kullanici.AdSoyad);
        O = Oturum(Kullanici, yetkiler ?? ["*"], moduller ?? TumModuller, Saat);
    }

    public static Oturum Oturum(Kullanici k, string[] yetkiler, string[] moduller, ISaat? saat = null, AlanSifreleme? sifreleme = null) => new()
    {
        Kullanici = k,
        Saat = saat ?? new SistemSaati(),
        Yetkiler = yetkiler.ToHashSet(),
        Lisans = new LisansSonuc(LisansDurumu.Gecerli, new LisansIcerik { Moduller = moduller.ToList() }, ""),
        Sifreleme = sifreleme ?? new AlanSifreleme(RandomNumberGenerator.GetBytes(32)) { Hassas = RandomNumberGenerator.GetBytes(32) },
    };

    /// <summary>Another user of the same company (same clock and data key), with the given permissions.</summary>
    public Oturum BaskaKullanici(string ad, params string[] yetkiler)
    {
        var k = new Kullanici { AdSoyad = ad, Eposta = ad.ToLowerInvariant().Replace(' ', '.') + "@ornek.tr", RolId = Kullanici.RolId };
        Db.Kullanicilar.Add(k);
        Db.SaveChanges();
        return Oturum(k, yetkiler, TumModuller, Saat, O.Sifreleme);
    }

    public void Dispose()
    {
        Db.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Klasor, true); } catch (IOException) { }
    }
}
