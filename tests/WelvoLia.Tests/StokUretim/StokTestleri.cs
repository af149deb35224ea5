/*
 * Checks the stock core through StokServisi: product codes and units, unit conversion, weighted
 * average cost, the negative-stock setting, transfers and their reversal, counts, critical lists,
 * inactive depots, barcode lookup and the assistant's number parsing. Each test starts from a
 * fresh fixture and reads its results back through the same services.
 */
using Xunit;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

/// <summary>stok/urunler, stok/durum, stok/kritik, stok/hareketler, tanim/depolar.</summary>
public class StokTestleri
{
    /// <summary>
    /// An empty code takes the next sequential UR number, and the unit is stored lowercased. A
    /// duplicate code and an empty unit are refused. Saving by Id without a code keeps the existing
    /// code, and once stock has moved the unit can no longer change.
    /// </summary>
    [Fact]
    public void UrunKoduBossaSiradakiNoVerilirAyniKodReddedilir()
    {
        using var o = new Ortam();
        var s = new StokServisi(o.Db, o.O);
        var u = s.UrunKaydet(new Urun { Ad = "Vida", Birim = "Adet" });
        Assert.Equal(("UR-2026-0001", "adet"), (u.Kod, u.Birim));
        Assert.Throws<IsKuraliHatasi>(() => s.UrunKaydet(new Urun { Ad = "Somun", Kod = u.Kod }));
        Assert.Throws<IsKuraliHatasi>(() => s.UrunKaydet(new Urun { Ad = "Birimsiz", Birim = "" }));
        Assert.Equal(u.Kod, s.UrunKaydet(new Urun { Id = u.Id, Ad = "Vida M8", Birim = "kg" }).Kod);
        o.Giris(u, 5);
        Assert.Throws<IsKuraliHatasi>(() => s.UrunKaydet(new Urun { Id = u.Id, Ad = "Vida M8", Birim = "adet" }));
    }

    /// <summary>
    /// Units of the same measure convert on their own: 250 cm is 2.5 m, so a manual cm factor is
    /// refused. Product factors ignore case, and the later KUTU = 50 replaces kutu = 100. That
    /// gives 2 × 50 + 1.5 = 101.5; with the old factor it would be 201.5. A unit of another measure
    /// is refused.
    /// </summary>
    [Fact]
    public void BirimDonusumuUrunKatsayisiVeAyniOlcuOtomatikCevrilir()
    {
        using var o = new Ortam();
        var s = new StokServisi(o.Db, o.O);
        var kablo = o.Urun("Kablo", "m");
        Assert.Equal(2.5m, s.StokBirimine(kablo, 250, "cm"));
        Assert.Throws<IsKuraliHatasi>(() => s.DonusumKaydet(kablo.Id, "cm", 0.01m));
        s.DonusumKaydet(kablo.Id, "kutu", 100);
        s.DonusumKaydet(kablo.Id, "KUTU", 50);
        s.Giris(kablo.Id, null, 2, "kutu", 1000);
        s.Giris(kablo.Id, null, 150, "cm", 1000);
        Assert.Equal(101.5m, s.Stok(kablo.Id));
        Assert.Throws<IsKuraliHatasi>(() => s.Giris(kablo.Id, null, 1, "kg", 1000));
    }

    /// <summary>
    /// With no movements the average falls back to the card's purchase price, 999. It then weights
    /// entries by quantity: (10 × 100 + 10 × 200) / 20 = 150. Adding 20 at 600 gives (1 000 + 2 000
    /// + 12 000) / 40 = 375. Exits leave the average unchanged. Reversing the 600 entry restores
    /// 150, and stock ends at 40 − 15 − 20 = 5.
    /// </summary>
    [Fact]
    public void OrtalamaMaliyetGirislerinAgirlikliOrtalamasidirCikisVeTersKayitKatilmaz()
    {
        using var o = new Ortam();
        var s = new StokServisi(o.Db, o.O);
        var u = o.Urun("Boya", alis: 999);
        Assert.Equal(999, s.OrtalamaMaliyet(u.Id));
        o.Giris(u, 10, 100);
        o.Giris(u, 10, 200);
        Assert.Equal(150, s.OrtalamaMaliyet(u.Id));
        var fis = s.Giris(u.Id, null, 20, "adet", 600);
        Assert.Equal(375, s.OrtalamaMaliyet(u.Id));
        s.Cikis(u.Id, null, 15, "adet", StokHareketTuru.SatisCikis);
        Assert.Equal(375, s.OrtalamaMaliyet(u.Id));
        s.TersKayit(o.Db.StokHareketleri.Single(x => x.FisNo == fis).Id, "yanlış giriş");
        Assert.Equal(150, s.OrtalamaMaliyet(u.Id));
        Assert.Equal(5, s.Stok(u.Id));
    }

    /// <summary>
    /// By default an exit may push stock to −2 and only raises a notification. With "engelle", 3 on
    /// hand refuses an exit of 4 and leaves stock at 3. An exit of 3 000 g (3 kg) reaching exactly
    /// zero is allowed. Giris with an exit type, and Cikis with an entry type, are refused.
    /// </summary>
    [Fact]
    public void NegatifStokUyarAyariylaBildirilirEngelleAyariylaReddedilir()
    {
        using var o = new Ortam();
        var s = new StokServisi(o.Db, o.O);
        var u = o.Urun("Çimento", "kg");
        o.Giris(u, 10);
        s.Cikis(u.Id, null, 12, "kg", StokHareketTuru.Fire);
        Assert.Equal(-2, s.Stok(u.Id));
        Assert.Contains(o.Db.Bildirimler, b => b.Baslik == "Stok eksiye düştü");

        o.Db.AyarYaz("negatif_stok", "engelle");
        o.Giris(u, 5);
        Assert.Throws<IsKuraliHatasi>(() => s.Cikis(u.Id, null, 4, "kg", StokHareketTuru.SatisCikis));
        Assert.Equal(3, s.Stok(u.Id));
        s.Cikis(u.Id, null, 3000, "g", StokHareketTuru.SatisCikis);
        Assert.Equal(0, s.Stok(u.Id));
        Assert.Throws<IsKuraliHatasi>(() => s.Giris(u.Id, null, 1, "kg", 100, StokHareketTuru.SatisCikis));
        Assert.Throws<IsKuraliHatasi>(() => s.Cikis(u.Id, null, 1, "kg", StokHareketTuru.SatinAlmaGiris));
    }

    [Fact]
    public void TransferIkiDepoyuOynatirTersKaydiIkisiniGeriAlir()
    {
        using var o = new Ortam();
        var s = new StokServisi(o.Db, o.O);
        var merkez = o.MerkezDepo();
        var sube = s.DepoKaydet(new StokDepo { Ad = "Şube", Tur = "Depo" }).Id;
        var u = o.Urun("Profil", "m");
        o.Giris(u, 10, 500);
        // The same depot on both sides is refused. 400 cm moves 4 m, leaving 6 and 4, and both
        // legs carry the source cost of 500. The destination sees a single movement, and the
        // printed slip shows the quantity in stock units.
        Assert.Throws<IsKuraliHatasi>(() => s.Transfer(u.Id, merkez, merkez, 1, "m", "Ali", "Veli"));
        var fis = s.Transfer(u.Id, merkez, sube, 400, "cm", "Ali", "Veli");
        Assert.Equal((6m, 4m), (s.Stok(u.Id, merkez), s.Stok(u.Id, sube)));
        Assert.All(o.Db.StokHareketleri.Where(x => x.FisNo == fis), h => Assert.Equal(500, h.BirimMaliyetKurus));
        Assert.Single(s.Hareketler(u.Id, sube));
        var fisBelge = new SektorBelgeleri(o.Db, o.O).TransferFisi(fis);
        var alan = fisBelge.Parcalar.OfType<CiktiAlanlar>().Single().Liste.ToDictionary(x => x.Etiket, x => x.Deger);
        Assert.Equal(("Merkez depo", "Şube", "Ali", "Veli"), (alan["Çıkış deposu"], alan["Giriş deposu"], alan["Teslim eden"], alan["Teslim alan"]));
        Assert.Equal(4m, Assert.Single(fisBelge.Tablolar.Single().Satirlar)[2]);

        // Reversing either leg undoes the whole transfer, restoring 10 and 0. Any further reversal
        // of that leg is refused, whatever the reason given.
        var bacak = o.Db.StokHareketleri.First(x => x.FisNo == fis && x.DepoId == sube).Id;
        s.TersKayit(bacak, "yanlış depo");
        Assert.Equal((10m, 0m), (s.Stok(u.Id, merkez), s.Stok(u.Id, sube)));
        Assert.Throws<IsKuraliHatasi>(() => s.TersKayit(bacak, "yine"));
        Assert.Throws<IsKuraliHatasi>(() => s.TersKayit(bacak, "x"));
    }

    /// <summary>
    /// Counting 6.5 against 8 on hand writes a correction to 6.5. Repeating the same count finds no
    /// difference and returns null, creating no slip.
    /// </summary>
    [Fact]
    public void SayimFarkiDuzeltmeYazarFarkYoksaFisYok()
    {
        using var o = new Ortam();
        var s = new StokServisi(o.Db, o.O);
        var u = o.Urun("Kum", "ton");
        o.Giris(u, 8);
        Assert.NotNull(s.Sayim(u.Id, o.MerkezDepo(), 6.5m));
        Assert.Equal(6.5m, s.Stok(u.Id));
        Assert.Null(s.Sayim(u.Id, o.MerkezDepo(), 6.5m));
    }

    /// <summary>
    /// A product with no movement counts as 0 and is critical. Stock equal to the minimum (5 of 5)
    /// is critical too, while 6 is not. The critical listing holds the two critical products and
    /// the full listing all three.
    /// </summary>
    [Fact]
    public void HareketsizMinStokluUrunKritikListelerindeGorunur()
    {
        using var o = new Ortam();
        var s = new StokServisi(o.Db, o.O);
        var hareketsiz = o.Urun("Eldiven", minStok: 5);
        var az = o.Urun("Maske", minStok: 5);
        var bol = o.Urun("Baret", minStok: 5);
        o.Giris(az, 5);
        o.Giris(bol, 6);
        var kritik = s.KritikStoklar();
        Assert.Equal(["Eldiven", "Maske"], kritik.Select(x => x.Urun.Ad).Order());
        Assert.Equal(5, kritik.Single(x => x.Urun.Id == az.Id).Mevcut);
        Assert.Equal(["Eldiven", "Maske"], s.StokListesi(sadeceKritik: true).Select(x => x.Urun.Ad));
        Assert.Equal(3, s.StokListesi().Count);
    }

    /// <summary>
    /// A product whose stock returned to zero shows as one critical row, with the dash depot and 0,
    /// rather than one row per depot.
    /// </summary>
    [Fact]
    public void StokuSifiraDonenUrunKritikListesindeTekSatirdir()
    {
        using var o = new Ortam();
        var s = new StokServisi(o.Db, o.O);
        var u = o.Urun("Eldiven", minStok: 5);
        o.Giris(u, 5);
        s.Cikis(u.Id, null, 5, "adet", StokHareketTuru.SatisCikis);
        var satir = Assert.Single(s.StokListesi(null, true));
        Assert.Equal(("—", 0m), (satir.Depo, satir.Miktar));
    }

    [Fact]
    public void PasifDepoyaHareketYazilmaz()
    {
        using var o = new Ortam();
        var s = new StokServisi(o.Db, o.O);
        var d = s.DepoKaydet(new StokDepo { Ad = "Eski depo" });
        // A blank depot name is refused. Once a depot is saved inactive, entries to it are
        // refused.
        Assert.Throws<IsKuraliHatasi>(() => s.DepoKaydet(new StokDepo { Ad = " " }));
        var u = o.Urun("Tuğla");
        o.Giris(u, 3, depo: d.Id);
        s.DepoKaydet(new StokDepo { Id = d.Id, Ad = "Eski depo", Aktif = false });
        Assert.Throws<IsKuraliHatasi>(() => o.Giris(u, 3, depo: d.Id));
    }

    [Fact]
    public void BarkodKodVeKontrolHanesiyleBulunur()
    {
        using var o = new Ortam();
        var s = new StokServisi(o.Db, o.O);
        var u = s.UrunKaydet(new Urun { Ad = "Su", Kod = "SU-05", Barkod = "8690000000005" });
        var b = new BarkodServisi(o.Db, o.O);
        // Lookup trims surrounding spaces and line breaks, and a prefixed text ending in the code
        // finds the product regardless of case. A numeric value with a wrong check digit is
        // flagged Gecersiz, while an unknown code is simply not found. Under the EAN weights 3,1
        // from the left, 96385074 sums to 86, so its check digit is 4.
        Assert.Equal(u.Id, b.Bul(" 8690000000005\r\n").Urun?.Id);
        Assert.Equal(u.Id, b.Bul("MIVODOR:URUN:su-05").Urun?.Id);
        Assert.True(b.Bul("8690000000006").Gecersiz);
        var yok = b.Bul("YOK-1");
        Assert.Null(yok.Urun);
        Assert.False(yok.Gecersiz);
        Assert.True(BarkodServisi.KontrolHanesiGecerli("96385074"));
        Assert.False(BarkodServisi.KontrolHanesiGecerli("96385075"));
        Assert.True(BarkodServisi.KontrolHanesiGecerli("036000291452"));
    }

    [Fact]
    public void AsistanBinlikNoktaliMiktariTamOkur()
    {
        using var o = new Ortam();
        var u = o.Urun("Çimento", "torba");
        var a = new AsistanMotoru(o.Db, o.O);
        // The dot in the quantity is read as a thousands separator, giving 15 000, not 15. Stock
        // changes only after Onayla is called with the reply's OnayKimligi.
        var y = a.Isle("çimentoya 15.000 torba ekle tanesi 250 lira");
        Assert.Contains("15000 torba", y.Metin);
        a.Onayla(y.OnayKimligi!);
        Assert.Equal(15_000m, o.Stok(u));
    }
}
