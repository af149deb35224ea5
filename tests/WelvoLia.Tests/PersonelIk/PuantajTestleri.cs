/*
 * Tests CalismaKaydiServisi, which takes daily work rows in batches and validates them against
 * each person's wage type. It also previews their cost and deletes them with a reason. The monthly
 * table PersonelServisi.AylikTablo builds from these rows is checked too. The last test covers
 * time parts, which PersonelServisi turns into a day total with overtime placed on the final part.
 * Dates come from Mart.
 */
using Xunit;
using System.Globalization;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.Tests.PersonelIk.PersonelIkYardim;

namespace WelvoLia.Tests.PersonelIk;

public class PuantajTestleri
{
    [Fact]
    public void CalismaKayitlariAylikTabloyaIslenir()
    {
        using var o = new Ortam();
        var aylik = o.Kisi("Aylıkçı", UcretTuru.Aylik, 3_000_000);
        var saatlik = o.Kisi("Saatlikçi", UcretTuru.Saatlik, 10_000);
        // Monthly staff give a plain day, optionally with FazlaSaat, and hourly staff give Saat.
        // Every result must be Basarili.
        var sonuc = new CalismaKaydiServisi(o.Db, o.O).Kaydet([
            new(aylik.Id, Mart(2)), new(aylik.Id, Mart(3), FazlaSaat: 2), new(saatlik.Id, Mart(2), Saat: 8)]);
        Assert.All(sonuc, x => Assert.True(x.Basarili, x.Mesaj));

        var t = new PersonelServisi(o.Db, o.O).AylikTablo(2026, 3);
        Assert.Equal(31, t.GunSayisi);
        // Gunler and TatilGunleri are zero-based, so index 0 is 1 March and [1..3] covers 2 and 3
        // March.
        Assert.True(t.TatilGunleri[0]);   // 1 Mart 2026 pazar
        var a = t.Satirlar.Single(x => x.Personel.Id == aylik.Id);
        Assert.Equal(["Ç", "Ç+2"], a.Gunler[1..3].Select(h => h.Metin));
        // A plain day counts 450 minutes, and 3 March adds 2 overtime hours: 450 + (450 + 120) =
        // 1020 worked, 120 overtime.
        Assert.Equal((2, 450 + 570, 120), (a.CalisilanGun, a.CalisilanDk, a.FazlaDk));
        var s = t.Satirlar.Single(x => x.Personel.Id == saatlik.Id);
        Assert.Equal("8", s.Gunler[1].Metin);
        // Eight hours are 480 minutes, 30 over the 450-minute normal day, so 30 show as overtime.
        Assert.Equal((480, 30), (s.CalisilanDk, s.FazlaDk));
    }

    [Fact]
    public void AylikTabloIzinRaporDevamsizVeTatilCalismasiniSayar()
    {
        using var o = new Ortam();
        var p = o.Kisi("Ali Usta", UcretTuru.Aylik, 3_000_000);
        var g = o.Kisi("Yevmiyeci", UcretTuru.Gunluk, 100_000);
        new CalismaKaydiServisi(o.Db, o.O).Kaydet([
            new(p.Id, Mart(1)), new(p.Id, Mart(2), Durum: CalismaDurumu.Rapor), new(p.Id, Mart(3), Durum: CalismaDurumu.Devamsiz),
            new(p.Id, Mart(4), Durum: CalismaDurumu.UcretliIzin), new(g.Id, Mart(2), Gun: 1), new(g.Id, Mart(3), Gun: 1.5m)]);

        var t = new PersonelServisi(o.Db, o.O).AylikTablo(2026, 3);
        var s = t.Satirlar.Single(x => x.Personel.Id == p.Id);
        // Working on 1 March, a Sunday, counts both as a worked day and as holiday work. Sick
        // report, absence and paid leave each count once and show as R, D and İ.
        Assert.Equal((1, 1, 1, 1, 1), (s.CalisilanGun, s.Izin, s.Rapor, s.Devamsiz, s.TatilCalisma));
        Assert.Equal(["Ç", "R", "D", "İ"], s.Gunler[..4].Select(h => h.Metin));
        var y = t.Satirlar.Single(x => x.Personel.Id == g.Id);
        // Daily staff give Gun as a factor: 1 + 1.5 = 2.5. The 1.5 day is shown with a comma as
        // "1,5".
        Assert.Equal(2.5m, y.GunKatsayi);
        Assert.Equal("1,5", y.Gunler[2].Metin);
    }

    [Fact]
    public void OnizlemeUcretTuruneUymayanVeTekrarlananSatiriReddeder()
    {
        using var o = new Ortam();
        var aylik = o.Kisi("Aylıkçı", UcretTuru.Aylik, 3_000_000);
        var saatlik = o.Kisi("Saatlikçi", UcretTuru.Saatlik, 10_000);
        var gunluk = o.Kisi("Yevmiyeci", UcretTuru.Gunluk, 100_000);
        var c = new CalismaKaydiServisi(o.Db, o.O);
        c.Kaydet([new(aylik.Id, Mart(2))]);

        // Every row here breaks a rule. They are: Gun for an hourly person, 0.75 day for a daily
        // one, Saat for a monthly one, a day already saved, the same daily row twice in one batch,
        // a 2024 date, and overtime on an absent day.
        var on = c.Onizle([
            new(saatlik.Id, Mart(2), Gun: 1), new(gunluk.Id, Mart(2), Gun: 0.75m), new(aylik.Id, Mart(4), Saat: 8),
            new(aylik.Id, Mart(2)), new(gunluk.Id, Mart(3), Gun: 1), new(gunluk.Id, Mart(3), Gun: 1),
            new(aylik.Id, new DateOnly(2024, 12, 31)), new(aylik.Id, Mart(5), Durum: CalismaDurumu.Devamsiz, FazlaSaat: 1)]);
        Assert.All(on, x => Assert.False(x.Gecerli));
        // on[3] clashes with the saved 2 March record, and its message names the existing status.
        Assert.StartsWith("Bu gün için zaten kayıt var (Çalıştı)", on[3].Hata);

        // Degistir lets a row replace the saved day. In the estimates, 150_000 is 1.5 × 100_000,
        // and ten hours at 10_000 give 112_500 rather than a flat 100_000, so hours past the
        // normal day cost more.
        var d = c.Onizle([new(aylik.Id, Mart(2), FazlaSaat: 2, Degistir: true), new(saatlik.Id, Mart(2), Saat: 10), new(gunluk.Id, Mart(2), Gun: 1.5m)]);
        Assert.All(d, x => Assert.True(x.Gecerli, x.Hata));
        Assert.Equal([40_000L, 112_500L, 150_000L], d.Select(x => x.TahminiKurus));

        // Kaydet judges rows one by one: the invalid Gun row fails while the next row is saved.
        var r = c.Kaydet([new(saatlik.Id, Mart(4), Gun: 1), new(saatlik.Id, Mart(5), Saat: 4)]);
        Assert.Equal([false, true], r.Select(x => x.Basarili));
    }

    [Fact]
    public void CalismaKaydiNedenleSilinirIzinliGunSilinmez()
    {
        using var o = new Ortam();
        var p = o.Kisi("Ali Usta", UcretTuru.Aylik, 3_000_000);
        var c = new CalismaKaydiServisi(o.Db, o.O);
        c.Kaydet([new(p.Id, Mart(2)), new(p.Id, Mart(3), Durum: CalismaDurumu.UcretliIzin)]);
        // Kayitlar returns only the worked day, not the paid-leave day.
        Assert.Single(c.Kayitlar(Mart(1), Mart(31)));

        // A blank reason is refused, and so is deleting the leave day. A deletion with a reason is
        // logged as calisma.sil under the person id and ISO date.
        Assert.Throws<IsKuraliHatasi>(() => c.Sil(p.Id, Mart(2), " "));
        Assert.Throws<IsKuraliHatasi>(() => c.Sil(p.Id, Mart(3), "yanlış gün"));
        c.Sil(p.Id, Mart(2), "yanlış gün");
        Assert.Empty(c.Kayitlar(Mart(1), Mart(31)));
        Assert.Contains(o.Db.IslemKayitlari, x => x.Islem == "calisma.sil" && x.KayitId == $"{p.Id}:2026-03-02");
    }

    [Fact]
    public void ParcalarGunuHesaplarFazlaMesaiSonParcayaYazilir()
    {
        using var o = new Ortam();
        var ps = new PersonelServisi(o.Db, o.O);
        var p = o.Kisi("Ali Usta", UcretTuru.Saatlik, 10_000);
        var g = o.Kisi("Yevmiyeci", UcretTuru.Gunluk, 100_000);
        var s = o.Db.Santiyeler.Add(new Santiye { Kod = "S1", Ad = "Okul" }).Entity;
        o.Db.SaveChanges();
        CalismaParcasi Parca(int pid, string bas, string bit) => new()
            { PersonelId = pid, Tarih = Mart(2), SantiyeId = s.Id, Baslangic = TimeOnly.Parse(bas, CultureInfo.InvariantCulture), Bitis = TimeOnly.Parse(bit, CultureInfo.InvariantCulture) };

        // 07:00–12:00 (300 min) and 13:00–16:20 (200 min) make 500 minutes. The first 450 are
        // normal and the remaining 50 are overtime, all written on the later part.
        ps.ParcaKaydet(Parca(p.Id, "07:00", "12:00"));
        var ikinci = ps.ParcaKaydet(Parca(p.Id, "13:00", "16:20"));
        // An overlapping part is refused, as is a part for the daily-paid person when no day
        // factor is given.
        Assert.Throws<IsKuraliHatasi>(() => ps.ParcaKaydet(Parca(p.Id, "11:00", "14:00")));
        Assert.Throws<IsKuraliHatasi>(() => ps.ParcaKaydet(Parca(g.Id, "08:00", "16:00")));

        var gun = o.Db.PuantajGunleri.Single(x => x.PersonelId == p.Id);
        Assert.Equal((450, 50, s.Id), (gun.NormalDk, gun.FazlaDk, gun.SantiyeId));
        Assert.Equal([0, 50], o.Db.CalismaParcalari.Where(x => x.PersonelId == p.Id).OrderBy(x => x.Baslangic).Select(x => x.FazlaDk));
        // A day built from parts cannot be deleted through CalismaKaydiServisi.Sil.
        Assert.Throws<IsKuraliHatasi>(() => new CalismaKaydiServisi(o.Db, o.O).Sil(p.Id, Mart(2), "yanlış gün"));

        // With factor 1.5, a four-hour part is recorded as 1.5 × 450 = 675 minutes, and ParcaGun
        // reads 1.5 back.
        var y = ps.ParcaKaydet(Parca(g.Id, "08:00", "12:00"), 1.5m);
        Assert.Equal((675, 1.5m), (y.SureDk, ps.ParcaGun(y)));

        // Removing the second part recomputes the day as 300 normal minutes and no overtime.
        ps.ParcaSil(ikinci.Id, "yanlış saat");
        gun = o.Db.PuantajGunleri.Single(x => x.PersonelId == p.Id);
        Assert.Equal((300, 0), (gun.NormalDk, gun.FazlaDk));
    }
}
