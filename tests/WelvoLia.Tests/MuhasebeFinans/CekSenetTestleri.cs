/*
 * Tests cheque and note flows in CekSenetServisi. A received cheque moves from the portfolio
 * system account to collection and then to a bank, or it is endorsed or bounced. An issued cheque
 * is paid from a bank or cancelled. Each step is checked through cari and account balances and the
 * status history.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class CekSenetTestleri
{
    /// <summary>
    /// Records a received cheque dated yesterday and due in 30 days, for 150_000 kuruş unless
    /// another amount is given.
    /// </summary>
    static CekSenet Cek(Ortam o, int cariId, string seri, long tutar = 150_000)
        => new CekSenetServisi(o.Db, o.O).Kaydet(new CekSenet
        {
            Tur = CekSenetTuru.AlinanCek, SeriNo = seri, Banka = "Ziraat", CariId = cariId, TutarKurus = tutar,
            IslemTarihi = o.Gun(-1), Vade = o.Gun(30),
        });

    [Fact]
    public void AlinanCekPortfoydenTahsileVerilipBankayaGecer()
    {
        using var o = new Ortam();
        var s = new CekSenetServisi(o.Db, o.O);
        var m = o.M();
        var banka = o.Banka();
        var c = o.Cari();
        var cek = Cek(o, c.Id, "A-001");
        var portfoy = s.SistemHesabi(true);
        // Receiving the cheque takes the customer to -150_000 and puts 150_000 into the received
        // portfolio account.
        Assert.Equal((-150_000L, 150_000L), (m.CariBakiye(c.Id), m.HesapBakiye(portfoy)));

        // Collection must go through a bank account, not the kasa.
        Assert.Throws<IsKuraliHatasi>(() => s.TahsileVer(cek.Id, o.Kasa(), o.Gun()));
        s.TahsileVer(cek.Id, banka.Id, o.Gun());
        s.TahsilEt(cek.Id, o.Gun());
        Assert.Equal((0L, 150_000L), (m.HesapBakiye(portfoy), m.HesapBakiye(banka.Id)));
        Assert.Equal([CekSenetDurumu.Portfoyde, CekSenetDurumu.TahsileVerildi, CekSenetDurumu.TahsilEdildi], s.Gecmis(cek.Id).Select(x => x.Durum));
        // A collected cheque can no longer bounce, and no open cheque remains.
        Assert.Throws<IsKuraliHatasi>(() => s.Karsiliksiz(cek.Id, o.Gun(), "karşılıksız"));
        Assert.Empty(s.Liste(acik: true));
    }

    [Fact]
    public void CiroTedarikciyiKapatirKarsiliksizMusteriyiBorclandirir()
    {
        using var o = new Ortam();
        var s = new CekSenetServisi(o.Db, o.O);
        var m = o.M();
        var musteri = o.Cari();
        var tedarikci = o.Cari("Demir Çelik");
        var ciro = Cek(o, musteri.Id, "A-002", 40_000);
        var donen = Cek(o, musteri.Id, "A-003", 60_000);
        // Serial A-002 is already used.
        Assert.Throws<IsKuraliHatasi>(() => Cek(o, musteri.Id, "A-002"));

        // A cheque cannot be endorsed to the customer it came from.
        Assert.Throws<IsKuraliHatasi>(() => s.Ciro(ciro.Id, musteri.Id, o.Gun()));
        s.Ciro(ciro.Id, tedarikci.Id, o.Gun());
        Assert.Equal(40_000, m.CariBakiye(tedarikci.Id));
        s.Karsiliksiz(donen.Id, o.Gun(), "karşılıksız çıktı");
        // The customer's -100_000 from both cheques rises by the bounced 60_000 to -40_000. Both
        // cheques have left the portfolio, so it reads 0.
        Assert.Equal(-40_000, m.CariBakiye(musteri.Id));
        Assert.Equal(0, m.HesapBakiye(s.SistemHesabi(true)));
        Assert.Equal([CekSenetDurumu.CiroEdildi, CekSenetDurumu.Karsiliksiz], s.Liste().Select(x => x.Durum));
    }

    [Fact]
    public void VerilenCekVadesindeBankadanOdenirIslemsizKayitIptalEdilir()
    {
        using var o = new Ortam();
        var s = new CekSenetServisi(o.Db, o.O);
        var m = o.M();
        var banka = o.Banka(200_000);
        var t = o.Cari("Demir Çelik");
        CekSenet Verilen(string seri) => s.Kaydet(new CekSenet { Tur = CekSenetTuru.VerilenCek, SeriNo = seri, CariId = t.Id, TutarKurus = 80_000, IslemTarihi = o.Gun(), Vade = o.Gun(20) });
        var odenecek = Verilen("V-1");
        var yanlis = Verilen("V-2");
        // Two issued 80_000 cheques put the supplier at 160_000.
        Assert.Equal((160_000L, CekSenetDurumu.Verildi), (m.CariBakiye(t.Id), odenecek.Durum));

        s.Ode(odenecek.Id, banka.Id, o.Gun());
        // Paying one cheque takes 80_000 from the bank and leaves -80_000, the unpaid cheque, in
        // the issued-cheques account.
        Assert.Equal((120_000L, -80_000L), (m.HesapBakiye(banka.Id), m.HesapBakiye(s.SistemHesabi(false))));
        // A paid cheque cannot be cancelled. Cancelling the untouched one reverses its 80_000 on
        // the supplier and clears the issued account.
        Assert.Throws<IsKuraliHatasi>(() => s.Iptal(odenecek.Id, "yanlış giriş"));
        s.Iptal(yanlis.Id, "yanlış giriş");
        Assert.Equal((80_000L, 0L), (m.CariBakiye(t.Id), m.HesapBakiye(s.SistemHesabi(false))));
        Assert.Empty(s.Liste(alinan: false, acik: true));
    }
}
