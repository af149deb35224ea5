using WelvoLia.Core.Cikti;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.P6;

/// <summary>Sektör ekranlarının ortak ön koşulları: müşteri kartı (cari) ve Kurulum'un açtığı kasa.</summary>
internal static class P6Yardim
{
    public static Cari Cari(this Ortam o, string ad, string telefon = "")
        => new MuhasebeServisi(o.Db, o.O).CariKaydet(new Cari { Ad = ad, Tur = CariTuru.Musteri, Telefon = telefon });

    public static int Kasa(this Ortam o) => o.Db.Hesaplar.Single(x => x.Ad == "Kasa").Id;

    public static DateOnly Bugun(this Ortam o) => o.O.Saat.Bugun;

    public static DateTime Simdi(this Ortam o) => o.O.Saat.Simdi;

    /// <summary>Ekranların yazdırdığı sektör belgeleri.</summary>
    public static SektorBelgeleri Belge(this Ortam o) => new(o.Db, o.O);
}
