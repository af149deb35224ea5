/*
 * Runs several local databases of one firm against the MerkezSunucusu fixture. Kuran builds the
 * shared ledger from one machine, and Katilan downloads it as another device. Each test then saves
 * records through the ordinary services and checks what the other side sees. Covered are
 * conflicting edits, the manual-mode queue, a ledger rebuilt under a running device, an expired id
 * lease, permission-based pruning and rows from unknown tables.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Merkez;

/// <summary>Bir firmanın iki bilgisayarı ortak defter üzerinden (Esitleyici + MerkezEsitleme), OturumAcici'nin kurduğu gibi.</summary>
public sealed class EsitlemeTestleri(MerkezSunucusu m) : IClassFixture<MerkezSunucusu>, IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own firm id on the
    /// server.
    /// </summary>
    readonly string _firma = MerkezSunucusu.YeniFirma();
    /// <summary>
    /// One random 32-byte key shared by the devices this class builds itself.
    /// </summary>
    readonly byte[] _anahtar = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Everything to dispose at the end, in list order.
    /// </summary>
    readonly List<IDisposable> _kapat = [];

    // Uygulama'daki EsitlemeFabrika gibi.
    MerkezEsitleme Sunucu(string cihaz) => new(m.Taban, () => _firma, cihaz);

    /// <summary>İlk bilgisayar: yerel verisiyle ortak defteri kurar.</summary>
    Ortam Kuran()
    {
        var o = new Ortam();
        _kapat.Add(o);
        var es = new Esitleyici(o.Db, Sunucu("cihaz-a"), _anahtar, "cihaz-a");
        // Kur sets up the shared ledger from this database before the syncer is attached to it.
        es.Kur();
        o.Db.Esitleme = es;
        return o;
    }

    /// <summary>Sonraki bilgisayar: ortak defteri indirip açar.</summary>
    (FirmaDb Db, Oturum O) Katilan(Ortam ilk, string cihaz)
    {
        var s = Sunucu(cihaz);
        var d = s.Durum();
        // The joining device takes its key from the server's status rather than from _anahtar.
        var anahtar = Convert.FromBase64String(d.Anahtar!);
        var yol = Path.Combine(ilk.Klasor, cihaz + ".db");
        // Katil writes the downloaded ledger to a new database file in the first environment's
        // folder, with a backup folder beside it.
        Esitleyici.Katil(yol, ilk.Saat, s, d, anahtar, cihaz, Path.Combine(ilk.Klasor, "yedek"));
        var db = Kurulum.Ac(yol, ilk.Saat);
        // Inserted at the front so this database is disposed before the Ortam whose folder holds
        // its file.
        _kapat.Insert(0, db);
        db.Esitleme = new Esitleyici(db, s, anahtar, cihaz);
        // The downloaded database holds exactly one user, who becomes the current user with every
        // permission and module.
        var k = db.Kullanicilar.Single();
        db.Kullanici = (k.Id, k.AdSoyad);
        return (db, Ortam.Oturum(k, ["*"], Ortam.TumModuller));
    }

    /// <summary>
    /// AsNoTracking reads the row from the database instead of returning an already tracked
    /// instance, so pulled changes show up.
    /// </summary>
    static string Ad(FirmaDb db, int id) => db.Cariler.AsNoTracking().Single(x => x.Id == id).Ad;

    [Fact]
    public void IkiBilgisayarDegisiklikAlisverisiYaparCakisaniReddeder()
    {
        var a = Kuran();
        var ma = new MuhasebeServisi(a.Db, a.O);
        var cari = ma.CariKaydet(new Cari { Ad = "Ortak müşteri" });
        var (b, bo) = Katilan(a, "cihaz-b");
        Assert.Equal("Ortak müşteri", Ad(b, cari.Id));

        new MuhasebeServisi(b, bo).CariKaydet(new Cari { Id = cari.Id, Ad = "B'de düzeltildi" });
        // B's save reached the ledger first, so A's save of the same record is refused as a
        // conflict. Pulling then brings B's version to A.
        Assert.Throws<EsitlemeCakismasi>(() => ma.CariKaydet(new Cari { Id = cari.Id, Ad = "A'da düzeltildi" }));
        Assert.True(a.Db.Esitleme!.Cek() > 0);
        Assert.Equal("B'de düzeltildi", Ad(a.Db, cari.Id));
    }

    [Fact]
    public void ElleKipteKuyrugaAlinirKuyrukGonderEzileniCakismayaYazar()
    {
        var a = Kuran();
        var ma = new MuhasebeServisi(a.Db, a.O);
        var cari = ma.CariKaydet(new Cari { Ad = "İlk" });
        var (b, bo) = Katilan(a, "cihaz-b");
        var es = a.Db.Esitleme!;
        // In manual mode the save stays in A's queue, and B has nothing to pull.
        es.Mod = EsitlemeModu.Manuel;
        ma.CariKaydet(new Cari { Id = cari.Id, Ad = "A'da elle kipte" });
        Assert.Equal(1, es.KuyrukSayisi);
        Assert.Equal(0, b.Esitleme!.Cek());

        new MuhasebeServisi(b, bo).CariKaydet(new Cari { Id = cari.Id, Ad = "B'de" });
        // The queue is sent after B's edit. A's change wins, and B's overwritten version is
        // recorded as a conflict.
        es.KuyrukGonder();
        Assert.Equal(0, es.KuyrukSayisi);
        Assert.Equal(1, es.CakismaSayisi);
        b.Esitleme.Cek();
        Assert.Equal("A'da elle kipte", Ad(b, cari.Id));
    }

    [Fact]
    public void DefterYenidenKuruluncaDegisiklikKuyruktaKalir()
    {
        var a = Kuran();
        var es = a.Db.Esitleme!;
        var uyari = "";
        es.Uyari += x => uyari = x;
        using (var c = new Ortam())
            new Esitleyici(c.Db, Sunucu("cihaz-c"), _anahtar, "cihaz-c").Kur();

        new MuhasebeServisi(a.Db, a.O).CariKaydet(new Cari { Ad = "Kurulumdan sonra" });
        // A's next save raises a warning and stays queued. Sending then fails with
        // EsitlemeSifirlandi, and the entry is kept.
        Assert.NotEqual("", uyari);
        Assert.Equal(1, es.KuyrukSayisi);
        Assert.Throws<EsitlemeSifirlandi>(es.KuyrukGonder);
        Assert.Equal(1, es.KuyrukSayisi);
    }

    [Fact]
    public void KiraBitinceYerelKipReddederOtomatikKipYeniBlokAlir()
    {
        var a = Kuran();
        var ma = new MuhasebeServisi(a.Db, a.O);
        // Drops the id lease, so a new record needs a fresh block of ids.
        a.Db.IdKirasiSifirla();
        a.Db.Esitleme!.Mod = EsitlemeModu.Yerel;
        var h = Assert.Throws<IsKuraliHatasi>(() => ma.CariKaydet(new Cari { Ad = "Yerelde" }));
        Assert.Contains("yerel modda", h.Message);

        a.Db.Esitleme.Mod = EsitlemeModu.Otomatik;
        var cari = ma.CariKaydet(new Cari { Ad = "Yeni blokla" });
        // The new block's start is stored as kira_bas, and the record id falls inside the block.
        var bas = int.Parse(a.Db.EsDurumAl("kira_bas"));
        Assert.True(bas > 0 && cari.Id >= bas);
    }

    [Fact]
    public void SunucuYetkisiOkunamayanKayitlariSilerKendiKaydiniTutar()
    {
        var a = Kuran();
        var ps = new PersonelServisi(a.Db, a.O);
        var ben = ps.PersonelKaydet(new Personel { AdSoyad = "Kendisi" }).Kayit;
        ps.PersonelKaydet(new Personel { AdSoyad = "Başkası" });
        var cari = new MuhasebeServisi(a.Db, a.O).CariKaydet(new Cari { Ad = "Müşteri" });
        var (b, _) = Katilan(a, "cihaz-b");

        // Server-mode permissions tied to one staff record and holding only puantaj.gor.
        var yetki = new JetonYetki { Kip = "sunucu", Surum = "1", Personel = ben.Id, Yetkiler = ["puantaj.gor"] };
        Assert.True(b.Esitleme!.YetkiUygula(yetki, ""));
        // Only that person's own staff record is kept, and customer records stay. A second call
        // returns false because there is nothing left to change.
        Assert.Equal([ben.Id], b.Personeller.Select(x => x.Id).ToList());
        Assert.True(b.Cariler.Any(x => x.Id == cari.Id));
        Assert.False(b.Esitleme.YetkiUygula(yetki, ""));
    }

    [Fact]
    public void BilinmeyenTabloSatiriCekmeyiDurdurmazSonraDefterBastanOkunur()
    {
        var a = Kuran();
        var (b, _) = Katilan(a, "cihaz-b");
        // A row for a table this version does not know, sent straight to the server.
        Sunucu("cihaz-a").Gonder(a.Db.Esitleme!.Epoch, "yeni-surum", [new EsDegisiklik { T = "GelecekTablo", Id = 999_999, Veri = "x" }], false);
        var cari = new MuhasebeServisi(a.Db, a.O).CariKaydet(new Cari { Ad = "Sonra gelen" });
        b.Esitleme!.Cek();
        Assert.Equal("Sonra gelen", Ad(b, cari.Id));
        // The pull skips the unknown row, applies the later customer and records the table name
        // under bilinmeyen.
        Assert.Equal("GelecekTablo", b.EsDurumAl("bilinmeyen"));
        // Tabloyu tanıyan sürüm açılınca defter baştan okunur.
        b.EsDurumYaz("bilinmeyen", "Cari");
        // Constructing a syncer after bilinmeyen changed is enough to reset seq to 0, without a
        // pull.
        new Esitleyici(b, Sunucu("cihaz-b"), _anahtar, "cihaz-b");
        Assert.Equal("0", b.EsDurumAl("seq"));
    }

    public void Dispose() => _kapat.ForEach(x => x.Dispose());
}
