/*
 * Tests the rules that services build on. Gor and Yaz check licensed modules and permissions, and
 * a server-held permission set replaces the user's own. Read-only modules, a read-only active
 * system and the online-required license state allow viewing but block writes. The period lock
 * refuses entries on or before its date, and removing it needs a reason. The audit trail records
 * only changed fields, masks the password hash and cannot itself be edited. Posted documents and
 * movements cannot be deleted, while drafts can.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Temel;

/// <summary>İşlerin dayandığı kurallar: izin, salt okunur lisans, dönem kilidi, işlem geçmişi, silinemezlik.</summary>
public class KuralTestleri
{
    [Fact]
    public void GormeVeYazmaLisansVeIzneBaglidir()
    {
        using var o = new Ortam(yetkiler: ["muhasebe.gor"], moduller: ["muhasebe"]);
        o.O.Gor("muhasebe", "muhasebe.gor");
        // A module missing from the license fails with a message saying it is not enabled in the
        // license.
        Assert.Contains("lisansında açık değil", Assert.Throws<YetkiHatasi>(() => o.O.Gor("stok", "stok.gor")).Message);
        Assert.Throws<YetkiHatasi>(() => o.O.Yaz("muhasebe", "muhasebe.yaz"));
        // The service's save enforces the same write check as Yaz.
        Assert.Throws<YetkiHatasi>(() => new MuhasebeServisi(o.Db, o.O).CariKaydet(new Cari { Ad = "A" }));

        // Sunucuda tutulan yetki kümesi kullanıcının kendi izinlerinin yerine geçer.
        o.O.Lisans = o.O.Lisans with { Icerik = new LisansIcerik { Moduller = ["muhasebe"], Yetki = new JetonYetki { Kip = "sunucu", Yetkiler = ["muhasebe.yaz"] } } };
        // With the server-held set active, the user's own muhasebe.gor no longer counts.
        Assert.False(o.O.Var("muhasebe.gor"));
        o.O.Yaz("muhasebe", "muhasebe.yaz");
    }

    [Fact]
    public void SaltOkunurLisansYazmayiKapatirGormeyiBirakir()
    {
        using var o = new Ortam();
        var ic = new LisansIcerik { Moduller = ["muhasebe"], SaltModuller = ["stok"] };
        o.O.Lisans = new LisansSonuc(LisansDurumu.Gecerli, ic, "");
        // A module listed in SaltModuller can still be viewed.
        o.O.Gor("stok", "stok.gor");
        Assert.Contains("yalnız görüntülenebilir", Assert.Throws<YetkiHatasi>(() => o.O.Yaz("stok", "stok.yaz")).Message);
        // AktifSistemSalt makes even a fully licensed module read-only for writes.
        o.O.AktifSistemSalt = true;
        Assert.Throws<YetkiHatasi>(() => o.O.Yaz("muhasebe", "muhasebe.yaz"));
        o.O.AktifSistemSalt = false;

        o.O.Lisans = new LisansSonuc(LisansDurumu.CevrimiciGerekli, ic, "Çevrimdışı süre doldu.");
        // In the CevrimiciGerekli state, viewing still works, but GenelYaz reports read-only, and
        // a service save fails with a business rule error.
        o.O.Gor("muhasebe", "muhasebe.gor");
        Assert.Contains("salt okunur", Assert.Throws<YetkiHatasi>(() => o.O.GenelYaz("ayar.yonet")).Message);
        Assert.Throws<IsKuraliHatasi>(() => new GorevServisi(o.Db, o.O).Kaydet(new Gorev { Baslik = "İş" }));
    }

    [Fact]
    public void KilitliDonemeKayitGirilmezKilitGerekceyleGeriAlinir()
    {
        using var o = new Ortam();
        var a = new AyarServisi(o.Db, o.O);
        var bugun = o.Saat.Bugun;
        // A lock date in the future is refused.
        Assert.Throws<IsKuraliHatasi>(() => a.DonemKilidiYaz(bugun.AddDays(1), ""));
        a.DonemKilidiYaz(bugun.AddDays(-10), "");
        // The lock is ten days back. A sale dated exactly on it is refused, while one a day later
        // is accepted, so the lock date itself is closed.
        Assert.Contains("kilitli dönem", Assert.Throws<IsKuraliHatasi>(() => o.Satis("Müşteri", 10_000, gunOnce: 10)).Message);
        o.Satis("Müşteri", 10_000, gunOnce: 9);

        // Removing the lock with the reason "yok" is refused, and clearing the setting through the
        // generic Yaz is refused too.
        Assert.Throws<IsKuraliHatasi>(() => a.DonemKilidiYaz(null, "yok"));
        Assert.Throws<IsKuraliHatasi>(() => a.Yaz("donem_kilidi", ""));
        a.DonemKilidiYaz(null, "Düzeltme kaydı girilecek");
        Assert.Null(a.DonemKilidi);
        o.Satis("Müşteri", 10_000, gunOnce: 10);
        // Setting the lock and removing it each leave one donem.kilit audit entry.
        Assert.Equal(2, o.Db.IslemKayitlari.Count(x => x.Islem == "donem.kilit"));
    }

    [Fact]
    public void DenetlenenKayitGecmiseYazilirGizliAlanMaskelenir()
    {
        using var o = new Ortam();
        var m = new MuhasebeServisi(o.Db, o.O);
        var c = m.CariKaydet(new Cari { Ad = "Yıldız Ltd." });
        c = m.CariKaydet(new Cari { Id = c.Id, Ad = "Yıldız Ltd.", Telefon = "555 0000" });
        // This third save repeats identical values and must not add an audit entry, which the next
        // assertion confirms.
        m.CariKaydet(new Cari { Id = c.Id, Ad = "Yıldız Ltd.", Telefon = "555 0000" });
        var izler = o.Db.IslemKayitlari.Where(x => x.Varlik == "Cari").OrderBy(x => x.Id).ToList();
        Assert.Equal(["ekle", "degistir"], izler.Select(x => x.Islem));
        Assert.All(izler, x => Assert.Equal((c.Id.ToString(), o.Kullanici.Id), (x.KayitId, x.KullaniciId)));
        Assert.Contains("\"Ad\":\"Yıldız Ltd.\"", izler[0].Sonraki);
        // The update entry holds only the changed field, in its before and after form.
        Assert.Equal(("{\"Telefon\":\"\"}", "{\"Telefon\":\"555 0000\"}"), (izler[1].Onceki, izler[1].Sonraki));

        o.Kullanici.SifreOzeti = Sifre.Ozet("Parola.1234");
        o.Db.SaveChanges();
        var k = o.Db.IslemKayitlari.OrderBy(x => x.Id).Last(x => x.Varlik == "Kullanici");
        // The password hash field is recorded as "***" instead of its value.
        Assert.Equal(("{\"SifreOzeti\":\"\"}", "{\"SifreOzeti\":\"***\"}"), (k.Onceki, k.Sonraki));

        var iz = o.Db.IslemKayitlari.First();
        iz.Aciklama = "değişti";
        // Editing an existing audit row makes SaveChanges fail.
        Assert.Throws<IsKuraliHatasi>(() => o.Db.SaveChanges());
        // BekleyenleriAt discards the pending change, so the stored row keeps its text.
        o.Db.BekleyenleriAt();
        Assert.DoesNotContain(o.Db.IslemKayitlari.AsNoTracking(), x => x.Aciklama == "değişti");
    }

    [Fact]
    public void SilinemezKayitSilinmezTaslakBelgeSilinir()
    {
        using var o = new Ortam();
        var m = new MuhasebeServisi(o.Db, o.O);
        var kesin = o.Satis("Müşteri", 10_000);
        o.Db.Belgeler.Remove(kesin);
        // Removing a posted sale is refused at save time with a "silinemez" message.
        Assert.Contains("silinemez", Assert.Throws<IsKuraliHatasi>(() => o.Db.SaveChanges()).Message);
        o.Db.BekleyenleriAt();

        var h = m.HareketKaydet(new Hareket { Tur = HareketTuru.Tahsilat, Tarih = o.Saat.Bugun, HesapId = o.Kasa(), CariId = kesin.CariId, TutarKurus = 5_000 });
        o.Db.Hareketler.Remove(h);
        // Payment movements are also protected from deletion.
        Assert.Throws<IsKuraliHatasi>(() => o.Db.SaveChanges());
        o.Db.BekleyenleriAt();

        var taslak = m.BelgeKaydet(new Belge
        {
            Tur = BelgeTuru.Satis, CariId = kesin.CariId, Tarih = o.Saat.Bugun,
            Kalemler = [new() { Aciklama = "Deneme", Miktar = 1, BirimFiyatKurus = 1_000, KdvOran = 20 }],
        }, taslak: true);
        // TaslakSil refuses a document that is not a draft.
        Assert.Throws<IsKuraliHatasi>(() => m.TaslakSil(kesin.Id));
        m.TaslakSil(taslak.Id);
        // Only the posted sale remains, together with its single line and the one payment. The
        // draft's line is gone with it.
        Assert.Equal([kesin.Id], o.Db.Belgeler.Select(x => x.Id));
        Assert.Single(o.Db.BelgeKalemleri);
        Assert.Single(o.Db.Hareketler);
        // Deleting the draft is itself audited, with the draft's id as the record id.
        Assert.Contains(o.Db.IslemKayitlari, x => x.Varlik == "Belge" && x.Islem == "sil" && x.KayitId == taslak.Id.ToString());
    }
}
