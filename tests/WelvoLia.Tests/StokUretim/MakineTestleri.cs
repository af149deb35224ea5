/*
 * Tests the machine inventory service. It covers sequential inventory numbers and lookup by
 * scanned text, and the chain of handover, transfer and return that records who holds a machine.
 * It also covers sending machines to maintenance and closing it with an expense document, plus
 * manual status changes. Time-dependent rules are tested by moving o.Saat.Simdi before and after a
 * step.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.StokUretim;

/// <summary>makine/envanter, makine/teslim, makine/zimmetler, makine/bakim.</summary>
public class MakineTestleri
{
    [Fact]
    public void YeniMakineSiradakiEnvanterNoIleIlkDepoKonumunaGirerQrIleBulunur()
    {
        using var o = new Ortam();
        var s = new MakineServisi(o.Db, o.O);
        // The new machine is placed at the depot-type location, even though the workshop was
        // registered first. Inventory numbers run MK-000001, MK-000002.
        s.KonumKaydet(new MakineKonum { Ad = "Atölye", Tur = KonumTuru.Atolye });
        var depo = s.KonumKaydet(new MakineKonum { Ad = "Ana depo", Tur = KonumTuru.Depo });
        Assert.Throws<IsKuraliHatasi>(() => s.KonumKaydet(new MakineKonum { Ad = "" }));
        var m = s.MakineKaydet(new Makine { Ad = "Matkap" });
        Assert.Equal(("MK-000001", depo.Id, MakineDurumu.Depoda), (m.EnvanterNo, m.KonumId, m.Durum));
        Assert.Equal("MK-000002", s.MakineKaydet(new Makine { Ad = "Taşlama" }).EnvanterNo);
        // The duplicate check ignores case: "mk-000001" clashes with MK-000001.
        Assert.Throws<IsKuraliHatasi>(() => s.MakineKaydet(new Makine { Ad = "Kopya", EnvanterNo = "mk-000001" }));
        // Lookup accepts the inventory number in lowercase with a prefix before a colon. An
        // unknown number throws.
        Assert.Equal(m.Id, s.Bul("mivodor-mkn:mk-000001").Id);
        Assert.Throws<IsKuraliHatasi>(() => s.Bul("MK-999"));
        Assert.Equal("Envantere kayıt", Assert.Single(s.ZamanCizelgesi(m.Id)).Tur);
    }

    [Fact]
    public void TeslimDevirIadeZimmetZinciriniKurarIkinciTeslimReddedilir()
    {
        using var o = new Ortam();
        var s = new MakineServisi(o.Db, o.O);
        var depo = s.KonumKaydet(new MakineKonum { Ad = "Ana depo", Tur = KonumTuru.Depo });
        // The clock is set back 10 days while registering, so the machine exists before the
        // handover times used below.
        var simdi = o.Saat.Simdi;
        o.Saat.Simdi = simdi.AddDays(-10);
        var m = s.MakineKaydet(new Makine { Ad = "Matkap" });
        o.Saat.Simdi = simdi;
        var ali = o.Kisi("Ali");
        var veli = o.Kisi("Veli");
        // With no handover time given, the handover is now, and an expected return of yesterday
        // comes before it, so it is refused. With the handover set 5 days back, a return date 2
        // days ago is accepted, and the machine then appears as an overdue return.
        Assert.Throws<IsKuraliHatasi>(() => s.Teslim(new([m.Id], ali.Id, "Depocu", null, null, null, o.O.Saat.Bugun.AddDays(-1), "", null, true)));
        var fis = s.Teslim(new([m.Id], ali.Id, "Depocu", null, null, null, o.O.Saat.Bugun.AddDays(-2), "", null, true, simdi.AddDays(-5)));
        Assert.Equal(("Cikis", "Ali"), (fis.Tur, fis.TeslimAlan));
        Assert.Equal(MakineDurumu.Personelde, s.Makineler().Single().Durum);
        // A machine already held by Ali cannot be handed to Veli.
        Assert.Throws<IsKuraliHatasi>(() => s.Teslim(new([m.Id], veli.Id, "Depocu", null, null, null, null, "", null, true)));
        Assert.Equal("Ali", Assert.Single(s.GecikenIadeler()).Personel);

        // A transfer to the current holder is refused, and so is a transfer dated 6 days ago,
        // before the handover 5 days ago. A transfer 1 day ago succeeds.
        Assert.Throws<IsKuraliHatasi>(() => s.Devir(new(m.Id, ali.Id, null, null, "", "", true, null)));
        Assert.Throws<IsKuraliHatasi>(() => s.Devir(new(m.Id, veli.Id, null, null, "", "", true, null, simdi.AddDays(-6))));
        s.Devir(new(m.Id, veli.Id, null, null, "", "", true, null, simdi.AddDays(-1)));
        Assert.Equal("Veli", Assert.Single(s.AktifZimmetler()).Personel);
        Assert.Empty(s.AktifZimmetler(ali.Id));

        // A machine held by staff cannot go to maintenance.
        Assert.Throws<IsKuraliHatasi>(() => s.BakimaGonder(m.Id, "Servis", "Arıza", ""));
        // The return closes Veli's record. History keeps both records, and a second return is
        // refused.
        s.Iade(new([m.Id], "Veli", "Depocu", depo.Id, "Sağlam", "", "", false));
        Assert.Empty(s.AktifZimmetler());
        Assert.Equal(2, s.ZimmetGecmisi(m.Id).Count);
        Assert.Equal((MakineDurumu.Depoda, (int?)null), (s.Makineler().Single().Durum, s.Makineler().Single().SorumluPersonelId));
        Assert.Throws<IsKuraliHatasi>(() => s.Iade(new([m.Id], "Veli", "Depocu", depo.Id, "", "", "", false)));
        Assert.Equal(["Envantere kayıt", "Teslim (çıkış)", "Devir", "İade"], s.ZamanCizelgesi(m.Id).Select(x => x.Tur));
    }

    [Fact]
    public void BakimKapaninGiderBelgesiYazilirMakineDonusKonumunaGecer()
    {
        using var o = new Ortam();
        var s = new MakineServisi(o.Db, o.O);
        // Sending to maintenance moves the machine to the service-type location. A second
        // maintenance order is refused, and so is a handover while the machine is in maintenance.
        var servis = s.KonumKaydet(new MakineKonum { Ad = "Yetkili servis", Tur = KonumTuru.Servis });
        var atolye = s.KonumKaydet(new MakineKonum { Ad = "Atölye", Tur = KonumTuru.Atolye });
        var m = s.MakineKaydet(new Makine { Ad = "Jeneratör" });
        var b = s.BakimaGonder(m.Id, "Servis A", "Periyodik", "yağ");
        Assert.Equal((MakineDurumu.Bakimda, (int?)servis.Id), (s.Makineler().Single().Durum, s.Makineler().Single().KonumId));
        Assert.Throws<IsKuraliHatasi>(() => s.BakimaGonder(m.Id, "Servis A", "Periyodik", ""));
        Assert.Throws<IsKuraliHatasi>(() => s.Teslim(new([m.Id], o.Kisi("Ali").Id, "Depocu", null, null, null, null, "", null, true)));
        Assert.Single(s.Bakimlar(sadeceAcik: true));

        // 120_000 net at 20% VAT gives 144_000 gross. The return location decides the new status:
        // Atolyede. Closing the same maintenance again fails.
        s.BakimKapat(b.Id, "Yağ değişti", "filtre", 120_000, 20, o.O.Saat.Bugun.AddMonths(6), atolye.Id, true);
        var belge = o.Db.Belgeler.Single();
        Assert.Equal((BelgeTuru.Gider, 120_000L, 144_000L), (belge.Tur, belge.MatrahKurus, belge.GenelKurus));
        var mk = s.Makineler().Single();
        Assert.Equal((MakineDurumu.Atolyede, (int?)atolye.Id, (DateOnly?)o.O.Saat.Bugun), (mk.Durum, mk.KonumId, mk.SonBakim));
        Assert.Empty(s.Bakimlar(sadeceAcik: true));
        Assert.Throws<IsKuraliHatasi>(() => s.BakimKapat(b.Id, "", "", 0, 20, null, atolye.Id, false));

        // Personelde cannot be set by hand. Hurda can, and it drops the machine from Makineler().
        Assert.Throws<IsKuraliHatasi>(() => s.DurumDegistir(m.Id, MakineDurumu.Personelde, "elle"));
        s.DurumDegistir(m.Id, MakineDurumu.Hurda, "tamir edilemez");
        Assert.Empty(s.Makineler());
    }
}
