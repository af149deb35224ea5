/*
 * Tests EntegrasyonServisi bank statement import. CSV and MT940 bytes become draft bank lines, and
 * a re-import counts duplicates. Drafts are matched to existing movements, posted as new movements
 * or ignored, and Mutabakat compares them with a stated bank balance. The last test covers the
 * separate FinansIzlemServisi reader for debit/credit column layouts.
 */
using System.Text;
using Xunit;
using WelvoLia.Core.Entegrasyon;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

public class BankaEkstreTestleri
{
    const string Iban = "TR330006100519786457841326";

    [Fact]
    public void CsvEkstreTaslakOlurTekrarAlinmazVeHareketleEslesir()
    {
        using var o = new Ortam();
        var en = new EntegrasyonServisi(o.Db, o.O);
        var banka = o.Banka();
        var h = o.Hareket(HareketTuru.Tahsilat, banka.Id, 50_000, cariId: o.Cari().Id, tarih: -2);
        // The rows parse to 50_000 and -1_250 kuruş. The credit row falls one day after the 50_000
        // tahsilat at day -2, which gives the single suggestion with GunFarki 1.
        var csv = Encoding.UTF8.GetBytes($"Tarih;Açıklama;Tutar\n{o.Gun(-1):dd.MM.yyyy};EFT ADA YAPI;500,00\n{o.Gun():dd.MM.yyyy};Masraf;-12,50\n");

        // Ozet reads (Satir, Eklenen, Tekrar, EslesmeOnerisi). Re-importing the same bytes adds
        // nothing and reports both rows as duplicates.
        Assert.Equal((2, 2, 0, 1), Ozet(en.EkstreIceAktar(banka.Id, csv, "ekstre.csv")));
        Assert.Equal((2, 0, 2, 0), Ozet(en.EkstreIceAktar(banka.Id, csv, "ekstre.csv")));
        var oneri = Assert.Single(en.EslesmeOnerileri(banka.Id));
        Assert.Equal((50_000L, h.Id, 1), (oneri.Taslak.TutarKurus, oneri.Hareket.Id, oneri.GunFarki));
        var masraf = en.BankaTaslaklari(banka.Id).Single(x => x.TutarKurus == -1_250);
        // A -1_250 draft cannot be matched to a 50_000 movement.
        Assert.Throws<IsKuraliHatasi>(() => en.BankaEslestir(masraf.Id, h.Id));

        en.BankaEslestir(oneri.Taslak.Id, h.Id);
        // Matching removes the draft from the pending list and creates no new movement. A second
        // match of the same draft is rejected.
        Assert.Equal([masraf.Id], en.BankaTaslaklari(banka.Id).Select(x => x.Id));
        Assert.Throws<IsKuraliHatasi>(() => en.BankaEslestir(oneri.Taslak.Id, h.Id));
        Assert.Equal(1, o.Db.Hareketler.Count());
    }

    static (int, int, int, int) Ozet(EkstreAktarimSonucu s) => (s.Satir, s.Eklenen, s.Tekrar, s.EslesmeOnerisi);

    [Fact]
    public void Mt940SatiriTahsilatOlarakIslenirYokSayilirMutabakatFarkiVerir()
    {
        using var o = new Ortam();
        var en = new EntegrasyonServisi(o.Db, o.O);
        var banka = o.Banka(100_000, iban: Iban);
        var c = o.Cari("Ada Yapı", "1234567890");
        var g = o.Gun();
        // In MT940, :60F: is a credit opening balance and each :61: is a credit (C) or debit (D)
        // entry. The indented line continues the preceding :86: description.
        var mt = Encoding.UTF8.GetBytes($$"""
            :20:EKSTRE1
            :25:{{Iban}}
            :60F:C{{g:yyMMdd}}TRY1000,00
            :61:{{g:yyMMddMMdd}}C250,00NTRFNONREF//B1
            :86:GELEN EFT 1234567890
             FATURA ODEMESI
            :61:{{g:yyMMddMMdd}}D40,00NCHGNONREF//B2
            :86:HESAP ISLETIM UCRETI
            -}
            """);

        var s = en.EkstreIceAktar(banka.Id, mt, "ekstre.sta");
        Assert.Equal((2, 2, 0), (s.Satir, s.Eklenen, s.Uyarilar.Count));
        var t = en.BankaTaslaklari(banka.Id);
        Assert.Equal([25_000L, -4_000L], t.Select(x => x.TutarKurus));
        // The two description lines are joined with a space. The tax number 1234567890 in that
        // text leads to the cari created above being suggested.
        Assert.Equal(((int?)c.Id, "GELEN EFT 1234567890 FATURA ODEMESI"), (t[0].OneriCariId, t[0].Aciklama));
        var once = en.Mutabakat(banka.Id, g, 121_000);
        // Fark is 121_000 - 100_000 = 21_000. The two pending drafts sum to 25_000 - 4_000 =
        // 21_000, so they account for the whole difference.
        Assert.Equal((100_000L, 21_000L, 2, 21_000L), (once.ProgramBakiye, once.Fark!.Value, once.BekleyenAdet, once.BekleyenToplam));

        var h = en.BankaIsle(t[0].Id, t[0].OneriCariId, "fatura ödemesi");
        Assert.Equal((HareketTuru.Tahsilat, 25_000L, -25_000L), (h.Tur, h.TutarKurus, o.M().CariBakiye(c.Id)));
        // A one-letter reason is rejected, while a descriptive one is accepted.
        Assert.Throws<IsKuraliHatasi>(() => en.BankaYoksay(t[1].Id, "x"));
        en.BankaYoksay(t[1].Id, "banka masrafı");
        var mu = en.Mutabakat(banka.Id, g, 121_000);
        // After the 25_000 tahsilat is posted, the program balance is 125_000. The ignored -4_000
        // charge is not posted, so Fark becomes 121_000 - 125_000 = -4_000, with nothing left
        // pending.
        Assert.Equal((125_000L, -4_000L, 0), (mu.ProgramBakiye, mu.Fark!.Value, mu.BekleyenAdet));
        // Processed and ignored lines still count as duplicates on re-import.
        Assert.Equal(2, en.EkstreIceAktar(banka.Id, mt, "ekstre.sta").Tekrar);
    }

    [Fact]
    public void EntegrasyonModuYalnizTestYaDaKapaliOlurKayitlarTutulur()
    {
        using var o = new Ortam();
        var en = new EntegrasyonServisi(o.Db, o.O);
        // The mode starts as kapali, and only test is accepted as a new value here.
        Assert.Equal("kapali", en.Mod);
        en.ModYaz("test");
        Assert.Equal("test", en.Mod);
        Assert.Throws<IsKuraliHatasi>(() => en.ModYaz("canli"));

        var banka = o.Banka();
        var csv = Encoding.UTF8.GetBytes($"Tarih;Açıklama;Tutar\n{o.Gun():dd.MM.yyyy};EFT;100,00\n");
        en.EkstreIceAktar(banka.Id, csv, "ekstre.csv");
        en.BankaIsle(en.BankaTaslaklari(banka.Id)[0].Id, o.Cari().Id, "tahsilat");
        // The later banka entry comes first in Kayitlar.
        Assert.Equal([("banka", "işlendi"), ("ekstre", "1 satır, 1 yeni, 0 tekrar")], en.Kayitlar().Select(x => (x.Tur, x.Durum)));
    }

    [Fact]
    public void BorcAlacakSutunluEkstreProgramlaKarsilastirilir()
    {
        using var o = new Ortam();
        var banka = o.Banka();
        var c = o.Cari();
        var h = o.Hareket(HareketTuru.Tahsilat, banka.Id, 50_000, cariId: c.Id, tarih: -2);
        var eksik = o.Hareket(HareketTuru.Odeme, banka.Id, 3_000, cariId: c.Id);
        // Alacak 500,00 becomes +50_000 and Borç 12,50 becomes -1_250. The clock time after the
        // date is dropped.
        var csv = Encoding.UTF8.GetBytes($"İşlem Tarihi;Açıklama;Borç;Alacak\n{o.Gun(-1):dd.MM.yyyy} 10:15;EFT;;500,00\n{o.Gun():dd.MM.yyyy};Masraf;12,50;\n");

        var satirlar = FinansIzlemServisi.EkstreOku(csv, "ekstre.csv");
        Assert.Equal([(o.Gun(-1), 50_000L), (o.Gun(), -1_250L)], satirlar.Select(x => (x.Tarih, x.TutarKurus)));
        var (oneri, eki) = new FinansIzlemServisi(o.Db, o.O).BankaEslestir(banka.Id, satirlar);
        // The first row matches tahsilat h and the charge matches nothing. eki lists the 3_000
        // odeme that the statement does not contain.
        Assert.Equal([(int?)h.Id, null], oneri.Select(x => x.HareketId));
        Assert.Equal([eksik.Id], eki.Select(x => x.Id));
    }
}
