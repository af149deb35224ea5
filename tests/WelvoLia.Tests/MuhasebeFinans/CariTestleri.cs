/*
 * Tests cari balance and statement, tax number rules, the risk limit in FinansAnalizServisi, and
 * the reconciliation letter that service produces and records.
 */
using Xunit;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class CariTestleri
{
    [Fact]
    public void CariBakiyesiKesinBelgelerVeHareketlerdenOlusur()
    {
        using var o = new Ortam();
        var m = o.M();
        var c = o.Cari(acilis: 5_000);
        var satis = o.Belge(BelgeTuru.Satis, c.Id, tarih: -5);
        o.Belge(BelgeTuru.Satis, c.Id, 90_000, tarih: -5, taslak: true);
        o.Belge(BelgeTuru.Alis, c.Id, 3_000, miktar: 1, kdv: 0, tarih: -4);
        var iptal = o.Belge(BelgeTuru.Satis, c.Id, 70_000, tarih: -4);
        m.BelgeIptal(iptal.Id, "yanlış cari");
        o.Hareket(HareketTuru.Tahsilat, o.Kasa(), 4_000, satis.Id, tarih: -5);

        // The 90_000 draft and the cancelled 70_000 sale are left out, so the balance is 5_000 +
        // 24_000 - 3_000 - 4_000 = 22_000.
        Assert.Equal(5_000 + 24_000 - 3_000 - 4_000, m.CariBakiye(c.Id));
        var e = m.CariEkstre(c.Id);
        // Rows run by date, with the same-day tahsilat after its sale, and carry a running balance
        // of 5_000, 29_000, 25_000 and 22_000.
        Assert.Equal(["Devir", "Satış faturası", "Tahsilat", "Alış faturası"], e.Select(x => x.Tur));
        Assert.Equal([5_000L, 29_000, 25_000, 22_000], e.Select(x => x.Bakiye));
        // Dönem başından önceki satırlar yalnız devri büyütür.
        var d = m.CariEkstre(c.Id, o.Gun(-4));
        // From day -4, the statement has only the devir row and the alış row. The devir carries
        // 5_000 + 24_000 - 4_000 = 25_000.
        Assert.Equal((0, "Önceki bakiye", 25_000L), (d.Count - 2, d[0].Aciklama, d[0].Bakiye));
    }

    [Fact]
    public void VergiNumarasiBicimliVeTekOlmali()
    {
        using var o = new Ortam();
        o.Cari("Ada Yapı", "1234567890");
        Assert.Throws<IsKuraliHatasi>(() => o.Cari("Başka Yapı", "1234567890"));
        // A 5-digit number is rejected, while two cariler without any tax number are both
        // accepted.
        Assert.Throws<IsKuraliHatasi>(() => o.Cari("Kısa No", "12345"));
        o.Cari("Vergisiz 1");
        o.Cari("Vergisiz 2");
        Assert.Equal(3, o.Db.Cariler.Count());
    }

    [Fact]
    public void RiskLimitiAcikAlacakVeEklenecekTutarlaAsilir()
    {
        using var o = new Ortam();
        var f = new FinansAnalizServisi(o.Db, o.O);
        var c = o.Cari();
        o.Belge(BelgeTuru.Satis, c.Id);
        f.RiskLimitiYaz(c.Id, 30_000);
        // The open receivable of 24_000 is within 30_000. Adding 10_000 gives 34_000, which is
        // over the limit.
        Assert.False(f.Risk(c.Id).Asti);
        Assert.True(f.Risk(c.Id, 10_000).Asti);
        f.RiskLimitiYaz(c.Id, 20_000);
        Assert.Equal((24_000L, true), (f.Risk(c.Id).AcikAlacak, f.Risk(c.Id).Asti));
        // Sıfır limit kaydı siler: limit yok, aşım yok.
        f.RiskLimitiYaz(c.Id, 0);
        Assert.False(f.Risk(c.Id, 1_000_000).Asti);
        Assert.Empty(f.RiskListesi());
    }

    [Fact]
    public void MutabakatMektubuBakiyeyiYazarVeGonderildiKaydeder()
    {
        using var o = new Ortam();
        var c = o.Cari("Ada Yapı", "1234567890");
        o.Belge(BelgeTuru.Satis, c.Id);
        var mektup = new FinansAnalizServisi(o.Db, o.O).MutabakatMektubu(c.Id, o.Gun());

        // The 24_000 kuruş balance is printed as 240,00 with BORÇ, and the letter is stored with
        // status Gonderildi.
        Assert.Contains(mektup.Parcalar.OfType<CiktiParagraf>(), p => p.Metin.Contains("240,00") && p.Metin.Contains("BORÇ"));
        Assert.Single(mektup.Tablolar.Single().Satirlar);
        var k = Assert.Single(o.Db.Mutabakatlar);
        Assert.Equal((24_000L, MutabakatDurumu.Gonderildi), (k.BakiyeKurus, k.Durum));
    }
}
