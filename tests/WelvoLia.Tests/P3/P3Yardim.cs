using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.P3;

internal static class P3Yardim
{
    public static DateOnly Mart(int gun) => new(2026, 3, gun);

    /// <summary>Personel kartı açar (personel/liste ekranının yaptığı gibi); ücret verilirse baştan geçerli yazılır.</summary>
    public static Personel Kisi(this Ortam o, string ad, UcretTuru tur = UcretTuru.Aylik, long ucret = 0)
    {
        var ps = new PersonelServisi(o.Db, o.O);
        var p = ps.PersonelKaydet(new Personel { AdSoyad = ad, GirisTarihi = new DateOnly(2025, 1, 1) }).Kayit;
        if (ucret > 0) ps.UcretYaz(p.Id, tur, ucret);
        return p;
    }

    /// <summary>Aynı firmanın başka kullanıcısı; firma veri anahtarı programdaki gibi ortak.</summary>
    public static Oturum BaskaOturum(this Ortam o, string ad, params string[] yetkiler)
        => o.BaskaKullanici(ad, yetkiler);
}
