using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests;

/// <summary>
/// Testin kendi firması: geçici klasörde, programın açtığı gibi Kurulum.Ac ile açılan bir FirmaDb ve
/// lisans denetiminin arkasında başlayan bir oturum (bellekte kurulan LisansSonuc; anahtar ya da jeton
/// üretilmez).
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

    /// <param name="yetkiler">Kullanıcının izinleri; "*" hepsini verir.</param>
    /// <param name="moduller">Lisansta açık modüller; verilmezse hepsi.</param>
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

    /// <summary>Aynı firmanın (aynı saat ve veri anahtarı) verilen izinlerle başka bir kullanıcısı.</summary>
    public Oturum BaskaKullanici(string ad, params string[] yetkiler)
    {
        var k = new Kullanici { AdSoyad = ad, Eposta = ad.ToLowerInvariant().Replace(' ', '.') + "@ornek.tr", RolId = Kullanici.RolId };
        Db.Kullanicilar.Add(k);
        Db.SaveChanges();
        return Oturum(k, yetkiler, TumModuller, Saat, O.Sifreleme);
    }

    /// <summary>Kurulum'un açtığı kasa.</summary>
    public int Kasa() => Db.Hesaplar.First(x => x.Tur == HesapTuru.Kasa).Id;

    public int KategoriId(string ad) => Db.Kategoriler.First(x => x.Ad == ad).Id;

    /// <summary>Cari kartı, ekranların çağırdığı MuhasebeServisi.CariKaydet ile.</summary>
    public Cari Cari(string ad = "Ada Yapı", string vergiNo = "", long acilis = 0)
        => new MuhasebeServisi(Db, O).CariKaydet(new Cari { Ad = ad, VergiNo = vergiNo, AcilisKurus = acilis });

    /// <summary>Personel kartı (personel/liste ekranının yaptığı gibi); ücret verilirse baştan geçerli yazılır.</summary>
    public Personel Kisi(string ad, UcretTuru tur = UcretTuru.Aylik, long ucret = 0)
    {
        var ps = new PersonelServisi(Db, O);
        var p = ps.PersonelKaydet(new Personel { AdSoyad = ad, GirisTarihi = new DateOnly(2025, 1, 1) }).Kayit;
        if (ucret > 0) ps.UcretYaz(p.Id, tur, ucret);
        return p;
    }

    public void Dispose()
    {
        Db.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Klasor, true); } catch (IOException) { }
    }
}
