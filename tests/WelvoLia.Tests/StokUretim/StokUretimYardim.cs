/*
 * Shortcuts for the stock tests, each building a fresh StokServisi over the fixture's database and
 * user. Giris posts in the product's own unit at 1 000 kuruş to the default depot. MerkezDepo
 * relies on the fixture holding a depot with exactly that name.
 */
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

internal static class StokUretimYardim
{
    /// <summary>Ürün kartı açar (stok/urunler ekranının yaptığı gibi).</summary>
    public static Urun Urun(this Ortam o, string ad, string birim = "adet", decimal minStok = 0, long satis = 0, long alis = 0)
        => new StokServisi(o.Db, o.O).UrunKaydet(new Urun { Ad = ad, Birim = birim, MinStok = minStok, SatisFiyatKurus = satis, AlisFiyatKurus = alis });

    public static int MerkezDepo(this Ortam o) => o.Db.Depolar.First(x => x.Ad == "Merkez depo").Id;

    public static void Giris(this Ortam o, Urun u, decimal miktar, long maliyet = 1000, int? depo = null)
        => new StokServisi(o.Db, o.O).Giris(u.Id, depo, miktar, u.Birim, maliyet);

    public static decimal Stok(this Ortam o, Urun u, int? depo = null) => new StokServisi(o.Db, o.O).Stok(u.Id, depo);
}
