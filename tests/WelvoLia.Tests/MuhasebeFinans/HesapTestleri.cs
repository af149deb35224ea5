/*
 * Checks account balances, statements, IBAN normalisation and transfer rules of the accounting
 * service, posting movements through the test helpers with day offsets from the test clock.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class HesapTestleri
{
    [Fact]
    public void HesapBakiyesiAcilisArtiGirenEksiCikandir()
    {
        using var o = new Ortam();
        var m = o.M();
        var banka = o.Banka(100_000);
        var c = o.Cari();
        o.Hareket(HareketTuru.Tahsilat, banka.Id, 50_000, cariId: c.Id, tarih: -3);
        o.Hareket(HareketTuru.Odeme, banka.Id, 20_000, cariId: c.Id, tarih: -2);
        o.Hareket(HareketTuru.Virman, banka.Id, 10_000, hedefId: o.Kasa(), tarih: -1);
        // This 99,999 collection is cancelled at once and must leave no trace in balances or
        // statements.
        var iptal = o.Hareket(HareketTuru.Tahsilat, banka.Id, 99_999, cariId: c.Id);
        m.HareketIptal(iptal.Id, "yanlış tutar");

        // 120,000 = 100,000 opening + 50,000 − 20,000 − 10,000 transfer, and the transfer's 10,000
        // lands in the cash account.
        Assert.Equal(120_000, m.HesapBakiye(banka.Id));
        Assert.Equal(10_000, m.HesapBakiye(o.Kasa()));
        // As of day −3, only the opening and the first collection count.
        Assert.Equal(150_000, m.HesapBakiye(banka.Id, o.Gun(-3)));
        // The cancelled movement is excluded, and each row carries its running balance.
        Assert.Equal([150_000, 130_000, 120_000], m.HesapEkstre(banka.Id).Select(x => x.Bakiye));
        // Dönem başı verilince ilk satır önceki hareketleri taşıyan devirdir.
        var e = m.HesapEkstre(banka.Id, o.Gun(-2));
        // The carried-over row holds the opening plus day −3's collection.
        Assert.Equal(("Devir", 150_000L), (e[0].Tur, e[0].Bakiye));
        // The last row is the outgoing transfer.
        Assert.Equal((0L, 10_000L, 120_000L), (e[^1].Giris, e[^1].Cikis, e[^1].Bakiye));
        Assert.Throws<IsKuraliHatasi>(() => m.HareketIptal(iptal.Id, "yine"));
    }

    [Fact]
    public void HesapKaydetIbaniDenetlerVeBoslukSiler()
    {
        using var o = new Ortam();
        // Rejects a too-short value and a foreign-country IBAN, and stores spaced lower-case input
        // upper-cased without spaces.
        Assert.Throws<IsKuraliHatasi>(() => o.Banka(iban: "TR12 3456"));
        Assert.Throws<IsKuraliHatasi>(() => o.Banka(iban: "DE89370400440532013000"));
        Assert.Equal("TR330006100519786457841326", o.Banka(iban: "tr33 0006 1005 1978 6457 8413 26").Iban);
    }

    [Fact]
    public void VirmanAyniHesabaVePasifHesabaYapilmaz()
    {
        using var o = new Ortam();
        var banka = o.Banka(50_000);
        var pasif = o.M().HesapKaydet(new Hesap { Ad = "Eski banka", Tur = HesapTuru.Banka, Aktif = false });
        Assert.Throws<IsKuraliHatasi>(() => o.Hareket(HareketTuru.Virman, banka.Id, 1_000, hedefId: banka.Id));
        Assert.Throws<IsKuraliHatasi>(() => o.Hareket(HareketTuru.Virman, banka.Id, 1_000, hedefId: pasif.Id));
        // A transfer dated in the future is refused too.
        Assert.Throws<IsKuraliHatasi>(() => o.Hareket(HareketTuru.Virman, banka.Id, 1_000, hedefId: o.Kasa(), tarih: 2));
        // The refused transfers leave the opening balance untouched.
        Assert.Equal(50_000, o.M().HesapBakiye(banka.Id));
    }
}
