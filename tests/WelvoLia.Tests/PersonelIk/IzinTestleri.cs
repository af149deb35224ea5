/*
 * Tests leave handling in two parts. Leave entered directly is marked on the monthly attendance
 * sheet without overwriting worked days or rest days. Leave requests made from a linked user's own
 * account go through notification and then approval or refusal, and approval turns them into leave
 * records.
 */
using Xunit;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.Tests.PersonelIk.PersonelIkYardim;

namespace WelvoLia.Tests.PersonelIk;

public class IzinTestleri
{
    [Fact]
    public void IzinGunleriPuantajaIslenirHaftaTatiliVeDoluGunAtlanir()
    {
        using var o = new Ortam();
        var ps = new PersonelServisi(o.Db, o.O);
        var p = o.Kisi("Ali Usta", UcretTuru.Aylik, 3_000_000);
        PersonelIzin Izin(string tur, int bas, int bit) => ps.IzinKaydet(new PersonelIzin { PersonelId = p.Id, Tur = tur, Baslangic = Mart(bas), Bitis = Mart(bit) });

        Izin("Yıllık izin", 2, 8);
        // Overlapping leave and a range ending before it starts are both rejected.
        Assert.Throws<IsKuraliHatasi>(() => Izin("Mazeret izni", 7, 9));
        Assert.Throws<IsKuraliHatasi>(() => Izin("Mazeret izni", 12, 10));
        new CalismaKaydiServisi(o.Db, o.O).Kaydet([new(p.Id, Mart(9))]);
        // The report range overlaps the worked 9th but is accepted, and that day keeps its work
        // mark.
        Izin("Rapor", 9, 10);

        var s = ps.AylikTablo(2026, 3).Satirlar.Single();
        // Gunler holds day 1 at position 0, so the slice shows the 2nd to the 10th. It contains
        // six leave days, a blank rest day, the worked 9th and the report on the 10th.
        Assert.Equal(["İ", "İ", "İ", "İ", "İ", "İ", "", "Ç", "R"], s.Gunler[1..10].Select(h => h.Metin));
        Assert.Equal((6, 1, 1), (s.Izin, s.Rapor, s.CalisilanGun));
    }

    [Fact]
    public void IzinTalebiOnaylanincaIzinOlurKendiTalebiOnaylanamaz()
    {
        using var o = new Ortam();
        var org = new OrganizasyonServisi(o.Db, o.O);
        var bugun = o.O.Saat.Bugun;
        var p = o.Kisi("Ali Usta");
        var ali = o.BaskaKullanici("Ali");
        org.HesapBagla(p.Id, ali.Kullanici.Id);
        var kendi = new PersonelIcServisi(o.Db, ali);

        var t = kendi.IzinTalepEt("Yıllık izin", bugun.AddDays(7), bugun.AddDays(9), "tatil");
        Assert.Contains(o.Db.Bildirimler, x => x.Anahtar == $"izin-talep:{t.Id}");
        Assert.Throws<IsKuraliHatasi>(() => kendi.IzinTalepEt("Mazeret izni", bugun.AddDays(9), bugun.AddDays(10), ""));
        // A request overlapping the pending one, or dated 31 days back, is rejected. The
        // requester's session has no permissions, so it cannot decide the request.
        Assert.Throws<IsKuraliHatasi>(() => kendi.IzinTalepEt("Mazeret izni", bugun.AddDays(-31), bugun.AddDays(-31), ""));
        Assert.Throws<YetkiHatasi>(() => kendi.TalepKarar(t.Id, true));

        var ik = new PersonelIcServisi(o.Db, o.O);
        // Refusing needs a reason. Approving creates the leave, marks the request approved and
        // sends a notification, and a decided request cannot be decided again.
        Assert.Throws<IsKuraliHatasi>(() => ik.TalepKarar(t.Id, false, ""));
        ik.TalepKarar(t.Id, true);
        var izin = o.Db.Izinler.Single();
        Assert.Equal((p.Id, bugun.AddDays(7), bugun.AddDays(9)), (izin.PersonelId, izin.Baslangic, izin.Bitis));
        Assert.Equal(IzinTalepDurumu.Onaylandi, o.Db.IzinTalepleri.Single().Durum);
        Assert.Contains(o.Db.Bildirimler, x => x.Anahtar == $"izin-karar:{t.Id}");
        Assert.Throws<IsKuraliHatasi>(() => ik.TalepKarar(t.Id, true));

        // Yönetici kendi kartına bağlıysa kendi talebine karar veremez.
        var q = o.Kisi("Müdür");
        org.HesapBagla(q.Id, o.Kullanici.Id);
        // An empty type defaults to Yıllık izin.
        var kt = ik.IzinTalepEt("", bugun.AddDays(20), bugun.AddDays(21), "");
        Assert.Equal("Yıllık izin", kt.Tur);
        Assert.Throws<IsKuraliHatasi>(() => ik.TalepKarar(kt.Id, true));
        Assert.DoesNotContain(o.Db.Izinler, x => x.PersonelId == q.Id);
    }
}
