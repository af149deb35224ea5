/*
 * Covers settings services: users and roles with licence limits, the second-person approval flow
 * for critical changes, company and key-value settings, text templates, the audit history filter
 * and the support bundle. The approval tests pass pending changes between two KritikOnayServisi
 * instances with different users over one database, and the fixture clock is moved to test expiry.
 */
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Temel;

/// <summary>Ayarlar: kullanıcılar ve roller, ikinci kişi onayı, firma bilgisi, işlem geçmişi, destek dosyası.</summary>
public class AyarTestleri
{
    [Fact]
    public void KullaniciEklenirRolKaydedilirLisansSiniriAsilmaz()
    {
        using var o = new Ortam();
        var ks = new KullaniciServisi(o.Db, o.O);
        var salt = ks.Roller().Single(r => r.Ad == "Salt okunur");
        // A malformed address is refused. Addresses are trimmed and lowercased before the
        // duplicate check, so the same address in other case is refused. After the licence is cut
        // to 2 users, a further addition is refused with the limit in its message.
        Assert.Throws<IsKuraliHatasi>(() => ks.Ekle("gecersiz", "X", salt.Id));
        var c = ks.Ekle(" Cem@Ornek.TR ", "Cem Er", salt.Id);
        Assert.Equal("cem@ornek.tr", c.Eposta);
        Assert.Throws<IsKuraliHatasi>(() => ks.Ekle("cem@ornek.tr", "Cem", salt.Id));
        o.O.Lisans = o.O.Lisans with { Icerik = new LisansIcerik { Moduller = [.. Ortam.TumModuller], KullaniciSinir = 2 } };
        Assert.Contains("sınırına (2)", Assert.Throws<IsKuraliHatasi>(() => ks.Ekle("dora@ornek.tr", "Dora", salt.Id)).Message);

        // Permission lists are trimmed, and unknown names are dropped. Overwriting the first
        // existing role with the wildcard is refused, and so is the fixture user changing its own
        // role.
        var rol = ks.RolKaydet(new Rol { Ad = "Depocu", Yetkiler = "stok.gor, stok.yaz,uydurma" });
        Assert.Equal("stok.gor,stok.yaz", rol.Yetkiler);
        Assert.Throws<IsKuraliHatasi>(() => ks.RolKaydet(new Rol { Id = ks.Roller().First().Id, Ad = "Patron", Yetkiler = "*" }));
        Assert.Throws<IsKuraliHatasi>(() => ks.Guncelle(o.Kullanici.Id, salt.Id, true));
        ks.Guncelle(c.Id, rol.Id, true);
        Assert.Equal(["stok.gor", "stok.yaz"], YerelKimlik.Yetkiler(o.Db, c).Order());
        Assert.Throws<YetkiHatasi>(() => new KullaniciServisi(o.Db, o.BaskaKullanici("Ali", "muhasebe.gor")).Liste());
    }

    [Fact]
    public void IkinciOnayAcikkenRolDegisikligiBaskaYetkilininOnayiylaUygulanir()
    {
        using var o = new Ortam();
        var ks = new KullaniciServisi(o.Db, o.O);
        var salt = ks.Roller().Single(r => r.Ad == "Salt okunur");
        var yonetici = ks.Roller().Single(r => r.Ad == "Firma yöneticisi");
        var c = ks.Ekle("cem@ornek.tr", "Cem Er", salt.Id);
        var b = o.BaskaKullanici("Onaylayan", "kullanici.yonet");
        var bekleyen = new KritikOnayServisi(o.Db, o.O);
        bekleyen.AcKapat(true);

        // With second approval on, the role change raises OnayBekliyor carrying the request id,
        // and the role stays as it was. Repeating it reports the pending request, and the
        // requester cannot approve their own. A user without the needed permission cannot approve.
        var talep = Assert.Throws<OnayBekliyor>(() => ks.Guncelle(c.Id, yonetici.Id, true)).TalepId;
        Assert.Equal(salt.Id, o.Db.Kullanicilar.Single(x => x.Id == c.Id).RolId);
        Assert.Contains("zaten onay bekleyen", Assert.Throws<OnayBekliyor>(() => ks.Guncelle(c.Id, yonetici.Id, true)).Message);
        Assert.Contains("Kendi talebinizi", Assert.Throws<IsKuraliHatasi>(() => bekleyen.Onayla(talep)).Message);
        Assert.Throws<IsKuraliHatasi>(() => new KritikOnayServisi(o.Db, o.BaskaKullanici("Yetkisiz", "stok.gor")).Onayla(talep));

        // A holder of kullanici.yonet sees the request and approves it, which applies the role and
        // marks it Uygulandi. A second approval is refused.
        var onaylayan = new KritikOnayServisi(o.Db, b);
        Assert.Equal(talep, Assert.Single(onaylayan.Liste()).Id);
        Assert.True(onaylayan.Onayla(talep));
        Assert.Equal(yonetici.Id, o.Db.Kullanicilar.Single(x => x.Id == c.Id).RolId);
        Assert.Equal(KritikOnayDurumu.Uygulandi, o.Db.Set<KritikOnayTalebi>().Single(x => x.Id == talep).Durum);
        Assert.Throws<IsKuraliHatasi>(() => onaylayan.Onayla(talep));

        // A rejection needs a reason. The rejected deactivation leaves the user active and the
        // list empty.
        var ikinci = Assert.Throws<OnayBekliyor>(() => ks.Guncelle(c.Id, yonetici.Id, false)).TalepId;
        Assert.Throws<IsKuraliHatasi>(() => onaylayan.Reddet(ikinci, ""));
        onaylayan.Reddet(ikinci, "Gerek yok");
        Assert.True(o.Db.Kullanicilar.Single(x => x.Id == c.Id).Aktif);
        Assert.Empty(onaylayan.Liste());

        // Süresi dolan talep uygulanmaz.
        var ucuncu = Assert.Throws<OnayBekliyor>(() => ks.Guncelle(c.Id, salt.Id, true)).TalepId;
        // After 73 hours the request can no longer be approved and is marked SuresiDoldu.
        o.Saat.Simdi = o.Saat.Simdi.AddHours(73);
        Assert.Throws<IsKuraliHatasi>(() => onaylayan.Onayla(ucuncu));
        Assert.Equal(KritikOnayDurumu.SuresiDoldu, o.Db.Set<KritikOnayTalebi>().Single(x => x.Id == ucuncu).Durum);
    }

    [Fact]
    public void FirmaBilgisiVeAyarlarDenetlenerekYazilir()
    {
        using var o = new Ortam();
        var a = new AyarServisi(o.Db, o.O);
        // The IBAN is stored without spaces and uppercased, while the short foreign one is
        // refused. Output headers read the saved title.
        a.FirmaBilgisiYaz(new FirmaBilgi { Ad = "Örnek", Unvan = "Örnek Yapı A.Ş.", Iban = "tr12 0006 2000 0000 0012 3456 78" });
        Assert.Equal("TR120006200000000012345678", o.Db.Firma.Single().Iban);
        Assert.Throws<IsKuraliHatasi>(() => a.FirmaBilgisiYaz(new FirmaBilgi { Ad = "Örnek", Iban = "DE12 3456" }));
        Assert.Equal("Örnek Yapı A.Ş.", new Core.Cikti.CiktiServisi(o.Db, o.O).Kimlik().Unvan);

        // Numeric settings read back through AyarSayi, here 10 instead of the default 30, while
        // counter and schema keys cannot be written.
        a.Yaz("yedek_tut", "10");
        Assert.Equal(10, o.Db.AyarSayi("yedek_tut", 30));
        Assert.Throws<IsKuraliHatasi>(() => a.Yaz("sayac:SF:2026", "1"));
        Assert.Throws<IsKuraliHatasi>(() => a.Yaz("sema_surum", "1"));

        a.SubeKaydet(new Sube { Ad = "Merkez", Aktif = true });
        var s = o.Db.Subeler.Single();
        a.SubeSil(s.Id);
        Assert.Empty(o.Db.Subeler);
        Assert.Throws<YetkiHatasi>(() => new AyarServisi(o.Db, o.BaskaKullanici("Ali", "muhasebe.gor")).Yaz("yedek_tut", "5"));
    }

    [Fact]
    public void SozlesmeSablonuKonusununAlanlariylaDolarBosAlanIsaretlenir()
    {
        using var o = new Ortam();
        var s = new MetinSablonServisi(o.Db, o.O);
        Assert.Equal(MetinSablonServisi.Hazirlar.Length, s.Liste().Count);
        // A field outside the template's subject is refused, with the field in the message.
        // ElleAlanlar returns the manual names in order of appearance, and producing without the
        // record is refused.
        Assert.Contains("{{proje.ad}}", Assert.Throws<IsKuraliHatasi>(() => s.Kaydet(new MetinSablonu { Ad = "Teklif", Konu = "cari", Govde = "Sayın {{cari.ad}}, {{proje.ad}}" })).Message);
        var sb = s.Kaydet(new MetinSablonu { Ad = "Teklif", Konu = "cari", Govde = "Sayın {{cari.ad}}, bedel {{elle.bedel}}, vade {{elle.vade}}." });
        Assert.Equal(["bedel", "vade"], MetinSablonServisi.ElleAlanlar(sb.Govde));
        Assert.Throws<IsKuraliHatasi>(() => s.Uret(sb.Id, null, new Dictionary<string, string>()));

        // A blank manual value becomes a dotted placeholder and is reported in eksik by its full
        // name.
        var (_, belge, eksik) = s.Uret(sb.Id, o.Cari("Ayşe Çelik").Id, new Dictionary<string, string> { ["bedel"] = "1.000 TL", ["vade"] = " " });
        Assert.Equal("Sayın Ayşe Çelik, bedel 1.000 TL, vade …………….", belge.Metin);
        Assert.Equal(["elle.vade"], eksik);
    }

    [Fact]
    public void IslemGecmisiSuzulurYetkisizeKapalidir()
    {
        using var o = new Ortam();
        var m = new MuhasebeServisi(o.Db, o.O);
        m.CariKaydet(new Cari { Ad = "Ak Yapı" });
        // The second save happens two days later. The newest entry comes first, the date filter
        // for today returns only it, and the day before returns nothing.
        o.Saat.Simdi = o.Saat.Simdi.AddDays(2);
        m.CariKaydet(new Cari { Ad = "Bora Ltd." });
        var ks = new KullaniciServisi(o.Db, o.O);
        var bugun = o.Saat.Bugun;
        var hepsi = ks.IslemGecmisi(null, null, "Cari");
        Assert.Equal(2, hepsi.Count);
        Assert.Contains("Bora Ltd.", hepsi[0].Sonraki);
        Assert.Equal(hepsi[0].Id, Assert.Single(ks.IslemGecmisi(bugun, bugun, "Cari")).Id);
        Assert.Empty(ks.IslemGecmisi(bugun.AddDays(-1), bugun.AddDays(-1), "Cari"));
        Assert.Throws<YetkiHatasi>(() => new KullaniciServisi(o.Db, o.BaskaKullanici("Ali", "muhasebe.gor")).IslemGecmisi(null, null, null));
    }

    [Fact]
    public void DestekDosyasiEpostaVeIbaniGizler()
    {
        using var o = new Ortam();
        // The support text keeps the version, replaces e-mail addresses, IBANs and long digit runs
        // with bracketed labels, and leaves none of the raw fragments.
        var saglik = new SaglikServisi(o.Db, o.O).Olc(new SaglikGirdisi(null, null, null, false, "1.0.0", null))
            .Select(x => (x.Ad, x.Durum.ToString(), x.Deger)).ToList();
        Assert.NotEmpty(saglik);
        var metin = DestekPaketi.Olustur("1.0.0", "Linux", "1920×1080", saglik,
            ["10:00 giriş: ali.veli@ornek.com.tr", "ödeme TR12 0006 2000 0000 0012 3456 78 hesabına", "tel 05321234567"], new DateTime(2026, 6, 15, 10, 0, 0));
        Assert.Contains("Program sürümü: 1.0.0", metin);
        Assert.Contains("giriş: [e-posta]", metin);
        Assert.Contains("ödeme [IBAN]", metin);
        Assert.Contains("tel [sayı]", metin);
        foreach (var ham in new[] { "ali.veli", "0006", "5321234567" }) Assert.DoesNotContain(ham, metin);
    }
}
