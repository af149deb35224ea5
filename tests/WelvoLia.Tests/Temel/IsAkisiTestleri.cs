/*
 * Runs the task workflow end to end on a throwaway Ortam. Assigning a task leaves a keyed
 * notification, and step checkmarks move its status. Completion is blocked until every step is
 * done, and completing a weekly task creates its successor. HatirlatmaUret is driven through a
 * moving clock to show that approaching and overdue reminders each appear once. An overdue sale is
 * fed through OlayServisi rules and must be handled once unless it is retried. The assistant
 * creates a reminder task only when its confirmation token is used, and the token works only once.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Xunit;

namespace WelvoLia.Tests.Temel;

/// <summary>Görevler, hatırlatma bildirimleri, otomasyon ve asistanla kurulan hatırlatma.</summary>
public class IsAkisiTestleri
{
    [Fact]
    public void GorevAtanirAdimlarBitinceTamamlanirTekrarlisiYenilenir()
    {
        using var o = new Ortam();
        var b = o.BaskaKullanici("Can Usta", "stok.gor");
        // Three step texts are passed. The empty third one is expected to be dropped, so only two
        // steps come back further down.
        var g = new GorevServisi(o.Db, o.O).Kaydet(new Gorev
        {
            Baslik = "Depo sayımı", AtananId = b.Kullanici.Id, Son = o.Saat.Simdi.AddDays(1), Tekrar = GorevTekrar.Haftalik,
        }, ["Raflar", "Soğuk oda", ""]);
        // The notification key has the form gorev:{taskId}:{assigneeId}, so each assignment can be
        // found again by task and user.
        Assert.Contains(o.Db.Bildirimler, x => x.Anahtar == $"gorev:{g.Id}:{b.Kullanici.Id}");

        // This service is built for the assignee, so the Bana filter and the access checks below
        // run as that user and not as the creator.
        var bs = new GorevServisi(o.Db, b);
        Assert.Single(bs.Listele(new GorevFiltre(Bana: true)));
        var adimlar = bs.Adimlar(g.Id);
        Assert.Equal(["Raflar", "Soğuk oda"], adimlar.Select(x => x.Metin));
        // Moving the task back to Bekliyor with an empty third argument is refused with a business
        // rule error.
        Assert.Throws<IsKuraliHatasi>(() => bs.DurumDegistir(g.Id, GorevDurumu.Bekliyor, ""));
        bs.AdimIsaretle(adimlar[0].Id, true);
        // Marking the first step done moves the task into Yapiliyor without any explicit status
        // change.
        Assert.Equal(GorevDurumu.Yapiliyor, bs.Getir(g.Id).Durum);
        // With one of the two steps still open, completion is refused and the message counts the
        // open steps.
        Assert.Contains("1 adım bitmedi", Assert.Throws<IsKuraliHatasi>(() => bs.DurumDegistir(g.Id, GorevDurumu.Tamamlandi)).Message);
        // Even zorla: true does not let completion through while a step is open.
        Assert.Throws<IsKuraliHatasi>(() => bs.DurumDegistir(g.Id, GorevDurumu.Tamamlandi, zorla: true));
        bs.AdimIsaretle(adimlar[1].Id, true);

        // The clock moves forward nine days, so the first weekly due date plus seven days is
        // already in the past when the task is completed.
        o.Saat.Simdi = o.Saat.Simdi.AddDays(9);
        var sonraki = bs.DurumDegistir(g.Id, GorevDurumu.Tamamlandi, "Sayıldı")!;
        // 16.06 + 7 gün geçmişte kaldı; bir hafta daha eklenir.
        Assert.Equal(new DateTime(2026, 6, 30, 10, 0, 0), sonraki.Son);
        // The successor points back to the finished task through OncekiId and keeps the same
        // assignee.
        Assert.Equal((g.Id, b.Kullanici.Id), (sonraki.OncekiId, sonraki.AtananId));
        // The successor gets the same steps, but all of them start unfinished.
        Assert.All(bs.Adimlar(sonraki.Id), x => Assert.False(x.Bitti));
        // Completing the already finished task again returns null, so no second successor is
        // created.
        Assert.Null(bs.DurumDegistir(g.Id, GorevDurumu.Tamamlandi));
        Assert.Contains(o.Db.Bildirimler, x => x.Baslik == g.No + " tamamlandı");

        var c = o.BaskaKullanici("Başkası", "stok.gor");
        // A user who is neither the creator nor the assignee cannot open the task, and sees
        // nothing even with closed tasks included.
        Assert.Throws<IsKuraliHatasi>(() => new GorevServisi(o.Db, c).Getir(g.Id));
        Assert.Empty(new GorevServisi(o.Db, c).Listele(new GorevFiltre(KapaliDahil: true)));
    }

    [Fact]
    public void YaklasanVeGecikenGoreveBirerHatirlatmaUretilir()
    {
        using var o = new Ortam();
        var gs = new GorevServisi(o.Db, o.O);
        var g = gs.Kaydet(new Gorev { Baslik = "Teklif gönder", AtananId = o.Kullanici.Id, Son = o.Saat.Simdi.AddHours(2) });
        gs.Kaydet(new Gorev { Baslik = "Uzak iş", AtananId = o.Kullanici.Id, Son = o.Saat.Simdi.AddDays(3) });
        gs.Kaydet(new Gorev { Baslik = "Atanmamış", Son = o.Saat.Simdi.AddHours(1) });

        // Only the task due in two hours gets a reminder. The three-day task is outside the
        // window, and the unassigned task is skipped. Calling again yields zero because that
        // reminder was already sent.
        Assert.Equal(1, gs.HatirlatmaUret());
        Assert.Equal(0, gs.HatirlatmaUret());
        o.Saat.Simdi = o.Saat.Simdi.AddHours(3);
        // Three hours later the same task is overdue, which produces one more reminder with the
        // Gecikti title.
        Assert.Equal(1, gs.HatirlatmaUret());
        Assert.Equal(["Yaklaşıyor: " + g.No, "Gecikti: " + g.No], o.Db.Bildirimler.Where(x => x.Anahtar.StartsWith("gorev-son:")).OrderBy(x => x.Id).Select(x => x.Baslik));
        Assert.Equal("uyari", o.Db.Bildirimler.OrderBy(x => x.Id).Last().Tur);

        gs.DurumDegistir(g.Id, GorevDurumu.Tamamlandi);
        o.Saat.Simdi = o.Saat.Simdi.AddDays(3);
        // The completed task produces nothing. After three more days the second task is now
        // overdue, and it gives the single reminder.
        Assert.Equal(1, gs.HatirlatmaUret());
    }

    [Fact]
    public void VadesiGecenSatisOtomasyonlaGorevAcarBirKezIslenir()
    {
        using var o = new Ortam();
        // The sale is dated twenty days back with a ten-day term, so it is ten days overdue and
        // should raise a belge.vade_gecti event.
        var b = o.Satis("Ak Yapı", 100_000, gunOnce: 20, vadeGun: 10);
        var os = new OlayServisi(o.Db, o.O);
        // A rule whose event type is unknown is rejected when it is saved.
        Assert.Throws<IsKuraliHatasi>(() => os.KuralKaydet(new OtomasyonKurali { Ad = "Yanlış", OlayTuru = "yok", Eylem = "gorev" }));
        var k = os.KuralKaydet(new OtomasyonKurali
        {
            Ad = "Vade takibi", OlayTuru = "belge.vade_gecti", Eylem = "gorev", AtananId = o.Kullanici.Id, SonGun = 2, Aktif = true, Sablon = "Tahsil et: {ozet}",
        });
        os.KuralKaydet(new OtomasyonKurali { Ad = "Büyük satış", OlayTuru = "belge.vade_gecti", Eylem = "bildirim", MinTutarKurus = 1_000_000, Aktif = true });

        Assert.Equal((1, 1), os.TaraVeIsle());
        var g = Assert.Single(o.Db.Gorevler);
        Assert.Equal(("belge", (int?)b.Id, GorevOnceligi.Yuksek), (g.BaglantiTur, g.BaglantiId, g.Oncelik));
        Assert.StartsWith("Tahsil et: " + b.No, g.Baslik);
        // The due date is today plus the rule's SonGun (2) at 17:00.
        Assert.Equal(o.Saat.Bugun.AddDays(2).ToDateTime(new TimeOnly(17, 0)), g.Son);
        // The processing record for the event stores "görev " followed by the task number as its
        // result.
        Assert.Equal("görev " + g.No, Assert.Single(os.Islemler([os.SonOlaylar().Single().Id]).Single().Value).Sonuc);
        Assert.DoesNotContain(o.Db.Bildirimler, x => x.Anahtar.StartsWith("otomasyon:"));

        // A second scan finds nothing new, so an event that was already handled is not processed
        // again.
        Assert.Equal((0, 0), os.TaraVeIsle());
        os.YenidenDene(os.SonOlaylar().Single().Id);
        // After YenidenDene the retried event is handled again, yet only one task and one
        // processing record remain, both tied to the task rule.
        Assert.Equal((0, 1), os.TaraVeIsle());
        Assert.Single(o.Db.Gorevler);
        Assert.Equal(k.Id, o.Db.OlayIslemleri.Single().KuralId);
    }

    [Fact]
    public void AsistanHatirlatmayiOnaydanSonraGorevOlarakKurar()
    {
        using var o = new Ortam();
        var a = new AsistanMotoru(o.Db, o.O);
        var y = a.Isle("yarın saat 10'da elektrik faturasını hatırlat");
        // The parsed request only waits for approval; no task exists yet.
        Assert.True(y.OnayBekliyor);
        Assert.Empty(o.Db.Gorevler);

        var sonuc = a.Onayla(y.OnayKimligi!);
        Assert.StartsWith("Hatırlatma kuruldu", sonuc.Metin);
        var g = Assert.Single(o.Db.Gorevler);
        // "yarın saat 10'da" becomes tomorrow at 10:00, and the task is assigned to the current
        // user.
        Assert.Equal((o.Saat.Bugun.AddDays(1).ToDateTime(new TimeOnly(10, 0)), (int?)o.Kullanici.Id), (g.Son, g.AtananId));
        Assert.Contains("elektrik faturasını", g.Baslik);
        // The confirmation token is used up, so a second Onayla reports it as no longer valid and
        // adds no task.
        Assert.Contains("artık geçerli değil", a.Onayla(y.OnayKimligi!).Metin);
        Assert.Single(o.Db.Gorevler);
    }
}
