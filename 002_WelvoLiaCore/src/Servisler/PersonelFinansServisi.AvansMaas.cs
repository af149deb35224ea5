/*
 * Records staff money movements (advances, advance refunds, advance–expense offsets, expense
 * reimbursements and wage payments) and proposes a month's wage from timesheet data. Each
 * recording method runs in the same order: permission check, an optional threshold approval, a
 * personnel lookup, Ortak's shared checks and balance limits from OzetHesapla, then
 * MuhasebeYazDenetle. Only after that does Db.Islem create the row with YeniSatir. When
 * MuhasebeBagli holds, it also posts accounting movements through OdemeDagit or M.HareketKaydet.
 * HakEdisOner takes the timesheet row and wage slices from PersonelServisi, HesaplaDilimli splits
 * the month by slice, and Hesapla prices each slice and writes explanation notes.
 */
using System.Linq;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Personel hesabı (avans / maaş ödemesi / masraf iadesi) ve hak edişe dayalı maaş önerisi.
/// </summary>
public sealed partial class PersonelFinansServisi : ServisTemeli
{
    // ---------------- avans / para verme ----------------

    /// <summary>
    /// Personele verilen bir avansı kaydeder: casa'dan çıkar, personel hesabında borç olarak görünür.
    /// Şantiye / şube / muhasebe hesabı / proje seçilebilir (hepsi isteğe bağlı).
    /// </summary>
    public PersonelFinansHareket AvansVer(int personelId, PfTur tur, DateOnly tarih, long tutar,
        int? hesapId, string yontem = "", string odeyen = "", int? santiyeId = null, int? subeId = null,
        string proje = "", string aciklama = "", int? donemYil = null, int? donemAy = null)
    {
        // MaasAvansi is always accepted here. Any other type must pass AvansVerme, or the method
        // stops before any check or write.
        if (tur != PfTur.MaasAvansi && !AvansVerme(tur))
        {
            throw Hata("Avans türünü seçin.");
        }

        // The flag is true only for a wage advance, the same value MaasOde passes for wage
        // payments.
        YazDenetle(tur == PfTur.MaasAvansi);
        // The threshold check runs before the personnel lookup. It captures every argument as a
        // string under fixed keys, with null ids and period parts stored as empty strings.
        KritikOnayServisi.EsikDenetle(Db, O, "avans", tutar,
            "avans.esik",
            $"Avans {Para.Yaz(tutar)} · personel #{personelId}",
            new()
            {
                ["pid"] = personelId.ToString(), ["tur"] = tur.ToString(), ["tarih"] = TS(tarih),
                ["tutar"] = tutar.ToString(), ["hesap"] = hesapId?.ToString() ?? "", ["yontem"] = yontem,
                ["odeyen"] = odeyen, ["santiye"] = santiyeId?.ToString() ?? "", ["sube"] = subeId?.ToString() ?? "",
                ["proje"] = proje, ["aciklama"] = aciklama, ["yil"] = donemYil?.ToString() ?? "",
                ["ay"] = donemAy?.ToString() ?? ""
            });
        var p = Bul<Personel>(personelId, "Personel");
        // The last argument is true only on this advance path. Every other method in this file
        // passes false.
        Ortak(p, tarih, tutar, true);
        if (santiyeId.HasValue)
        {
            // The looked-up entity is discarded, so only the lookup's own checks matter. The same
            // holds for the branch lookup below.
            Bul<Santiye>(santiyeId, "Şantiye");
        }

        if (subeId.HasValue)
        {
            Bul<Sube>(subeId, "Şube");
        }

        // The period must be given whole or not at all, but only for wage advances. For example,
        // year 2024 with a null month throws for MaasAvansi and is stored as is for other advance
        // types.
        if (tur == PfTur.MaasAvansi && donemYil.HasValue != donemAy.HasValue)
        {
            throw Hata("Dönemi (ay ve yıl) birlikte seçin.");
        }

        // The accounting write check comes after all input validation and before anything is
        // created.
        MuhasebeYazDenetle();

        // Row creation, posting and SaveChanges all run inside the Db.Islem callback, whose return
        // value is the new row.
        return Db.Islem(() =>
        {
            var satir = YeniSatir(p, tur, tarih, tutar, aciklama);
            // Free text passes through Temiz with a limit of 30 for the method and 120 for the
            // payer and the project.
            satir.Yontem = Temiz(yontem, 30);
            satir.Odeyen = Temiz(odeyen, 120);
            satir.SantiyeId = santiyeId;
            satir.SubeId = subeId;
            satir.Proje = Temiz(proje, 120);
            satir.DonemYil = donemYil;
            satir.DonemAy = donemAy;
            // Without an accounting link, the given hesapId is ignored and the row keeps no
            // account.
            if (MuhasebeBagli)
            {
                // The account chosen by HesapSec, not the raw argument, is stored on the row and
                // used for posting.
                var hid = HesapSec(hesapId);
                satir.HesapId = hid;
                var acik = $"{satir.No} · {p.AdSoyad} · {TurAd(tur)}";
                if (tur == PfTur.MaasAvansi)
                {
                    // ücretten önce düşülecek avans: gerçek casa çıkışı + ücret dönemine bağlı bekleyen borç
                    OdemeDagit(satir.Id, tutar, hid, PersonelCari(p), AcikUcretBelgeleri(p.Id), tarih,
                        satir.Yontem, acik, true);
                }
                else
                {
                    // diğer avans türleri: "Personele avans" muhasebe hesabına transfer
                    var h = M.HareketKaydet(new Hareket
                    {
                        Tur = HareketTuru.Virman, Tarih = tarih, HesapId = hid, HedefHesapId = AvansHesabi(),
                        TutarKurus = tutar, Yontem = satir.Yontem, Aciklama = acik
                    });
                    // The row is linked to the single transfer movement, with the middle argument
                    // left null.
                    Bag(satir.Id, null, h.Id);
                }
            }
            else
            {
                satir.HesapId = null;
            }

            Db.SaveChanges();
            return satir;
        });
    }

    /// <summary>Personelden fazladan geri alınan avansı kaydeder (casaya giriş).</summary>
    public PersonelFinansHareket AvansIadesi(int personelId, DateOnly tarih, long tutar, int? hesapId,
        string aciklama = "")
    {
        YazDenetle();
        var p = Bul<Personel>(personelId, "Personel");
        Ortak(p, tarih, tutar, false);
        // The refund is limited by the currently open advance. For example, with 500 open, a
        // refund of 600 throws.
        var o = OzetHesapla(p.Id);
        if (tutar > o.AcikAvans)
        {
            throw Hata("Açık masraf avansı " + Para.Yaz(o.AcikAvans) + "; daha fazlası iade alınamaz.");
        }

        MuhasebeYazDenetle();
        return Db.Islem(() =>
        {
            var satir = YeniSatir(p, PfTur.AvansIadesi, tarih, tutar, aciklama);
            if (MuhasebeBagli)
            {
                var hid = HesapSec(hesapId);
                satir.HesapId = hid;
                // This transfer runs the opposite way to AvansVer's: from the advance account into
                // the chosen cash account.
                var h = M.HareketKaydet(new Hareket
                {
                    Tur = HareketTuru.Virman, Tarih = tarih, HesapId = AvansHesabi(), HedefHesapId = hid,
                    TutarKurus = tutar, Aciklama = satir.No + " · " + p.AdSoyad + " · avans iadesi"
                });
                Bag(satir.Id, null, h.Id);
            }

            Db.SaveChanges();
            return satir;
        });
    }

    // ---------------- avans–masraf mahsubu ----------------

    /// <summary>
    /// Avansa karşı uygun masrafı mahsup eder — masrafa dönüşen para için iade gerekmez.
    /// </summary>
    public PersonelFinansHareket AvansMahsup(int personelId, DateOnly tarih, long tutar, string aciklama = "")
    {
        YazDenetle();
        var p = Bul<Personel>(personelId, "Personel");
        Ortak(p, tarih, tutar, false);
        var o = OzetHesapla(p.Id);
        // An offset needs both an open advance and an unpaid expense claim, so the cap is the
        // smaller of the two. For example, advance 1000 and claim 400 allow at most 400.
        var max = Math.Min(o.AcikAvans, o.MasrafAlacagi);
        if (max <= 0)
        {
            throw Hata(
                "Mahsup için hem açık masraf avansı hem de personele ödenmemiş (cebinden yapılmış) onaylı masraf olmalı.");
        }

        if (tutar > max)
        {
            throw Hata(
                $"En çok {Para.Yaz(max)} mahsup edilebilir (açık avans {Para.Yaz(o.AcikAvans)}, masraf alacağı {Para.Yaz(o.MasrafAlacagi)}).");
        }

        MuhasebeYazDenetle();
        return Db.Islem(() =>
        {
            var satir = YeniSatir(p, PfTur.AvansMahsup, tarih, tutar, aciklama);
            if (MuhasebeBagli)
            {
                // The advance account is the paying side here, so no cash account is involved.
                // This method takes no hesapId, and the method text is fixed to "Mahsup".
                OdemeDagit(satir.Id, tutar, AvansHesabi(), PersonelCari(p), AcikMasrafBelgeleri(p.Id), tarih, "Mahsup",
                    satir.No + " · " + p.AdSoyad + " · avans–masraf mahsubu");
            }

            Db.SaveChanges();
            return satir;
        });
    }

    // ---------------- personele ödeme ----------------

    /// <summary>
    /// Personelin cebinden ödenmiş, onaylı masrafını geri öder; bekleyen masraf borcunu kapatır.
    /// </summary>
    public PersonelFinansHareket MasrafOde(int personelId, DateOnly tarih, long tutar, int? hesapId,
        string yontem = "", string odeyen = "", string aciklama = "")
    {
        YazDenetle();
        var p = Bul<Personel>(personelId, "Personel");
        Ortak(p, tarih, tutar, false);
        var o = OzetHesapla(p.Id);
        // Reimbursement cannot exceed the expense claim. Wages and advances must go through
        // MaasOde and AvansVer.
        if (tutar > o.MasrafAlacagi)
        {
            throw Hata("Personele ödenmemiş masraf " + Para.Yaz(o.MasrafAlacagi) +
                       "; daha fazlası masraf iadesi olarak ödenemez (maaş için \"Ödeme kaydet\", avans için \"Avans ver\").");
        }

        MuhasebeYazDenetle();
        return Db.Islem(() =>
        {
            var satir = YeniSatir(p, PfTur.MasrafOdemesi, tarih, tutar, aciklama);
            satir.Yontem = Temiz(yontem, 30);
            satir.Odeyen = Temiz(odeyen, 120);
            if (MuhasebeBagli)
            {
                var hid = HesapSec(hesapId);
                satir.HesapId = hid;
                // This call is made against open expense documents without the trailing true flag.
                // AvansVer's wage-advance branch and MaasOde pass true with open wage documents.
                OdemeDagit(satir.Id, tutar, hid, PersonelCari(p), AcikMasrafBelgeleri(p.Id), tarih, satir.Yontem,
                    satir.No + " · " + p.AdSoyad + " · masraf iadesi");
            }

            Db.SaveChanges();
            return satir;
        });
    }

    /// <summary>
    /// Personele ödenen ücreti kaydeder (casa'dan çıkar, personelin ücret alacağını kapatır).
    /// </summary>
    public PersonelFinansHareket MaasOde(int personelId, DateOnly tarih, long tutar, int? hesapId,
        string yontem = "", string odeyen = "", int? donemYil = null, int? donemAy = null, string aciklama = "")
    {
        YazDenetle(true);
        // The same threshold mechanism as AvansVer is used, but under the "ucret" key and its own
        // setting name.
        KritikOnayServisi.EsikDenetle(Db, O, "ucret", tutar,
            "maas.esik",
            $"Maaş ödemesi {Para.Yaz(tutar)} · personel #{personelId}",
            new()
            {
                ["pid"] = personelId.ToString(), ["tarih"] = TS(tarih), ["tutar"] = tutar.ToString(),
                ["hesap"] = hesapId?.ToString() ?? "", ["yontem"] = yontem, ["odeyen"] = odeyen,
                ["yil"] = donemYil?.ToString() ?? "", ["ay"] = donemAy?.ToString() ?? "", ["aciklama"] = aciklama
            });
        var p = Bul<Personel>(personelId, "Personel");
        Ortak(p, tarih, tutar, false);
        // Unlike AvansVer, the period rule here applies on every call.
        if (donemYil.HasValue != donemAy.HasValue)
        {
            throw Hata("Dönemi (ay ve yıl) birlikte seçin.");
        }

        // Only this call passes true to OzetHesapla. The resulting KalanUcret caps the payment.
        var o = OzetHesapla(p.Id, true);
        if (tutar > o.KalanUcret)
        {
            // The message changes when nothing is left to pay, pointing the user to record
            // earnings first or to use a wage advance.
            throw Hata(o.KalanUcret <= 0
                ? "Kalan ücret alacağı yok. Önce hak edilen ücreti (puantajdan) kaydedin; hak edişten önce verilen para \"Maaş avansı\"dır."
                : "Kalan ücret alacağı " + Para.Yaz(o.KalanUcret) + "; fazlası için maaş avansı kaydedin.");
        }

        MuhasebeYazDenetle();

        return Db.Islem(() =>
        {
            var satir = YeniSatir(p, PfTur.MaasOdemesi, tarih, tutar, aciklama);
            satir.Yontem = Temiz(yontem, 30);
            satir.Odeyen = Temiz(odeyen, 120);
            satir.DonemYil = donemYil;
            satir.DonemAy = donemAy;
            if (MuhasebeBagli)
            {
                var hid = HesapSec(hesapId);
                satir.HesapId = hid;
                OdemeDagit(satir.Id, tutar, hid, PersonelCari(p), AcikUcretBelgeleri(p.Id), tarih, satir.Yontem,
                    satir.No + " · " + p.AdSoyad + " · maaş ödemesi", true);
            }

            Db.SaveChanges();
            return satir;
        });
    }

    // ---------------- hak ediş → maaş önerisi ----------------

    /// <summary>
    /// Personelin puantaj çalışmalarına dayalı maaş önerisi. Tutar burada DEĞİŞMEZ — sadece gösterilip
    /// ödeme kaydına aktarılır ve kullanıcı düzenleyebilir. Katsayılar Ayarlar › Personel'den.
    /// </summary>
    public HakEdisOneri HakEdisOner(int personelId, int yil, int ay)
    {
        // Both view permissions are required. Neither one alone is enough.
        O.Gor("personel", "personel.finans.gor");
        O.Gor("personel", "personel.ucret");
        // The month must be 1–12 and the year 2000–2100. Any other period throws before any data
        // is read.
        if (ay < 1 || ay > 12 || yil is < 2000 or > 2100)
        {
            throw Hata("Geçerli bir dönem seçin.");
        }

        var p = Bul<Personel>(personelId, "Personel");
        var ps = new PersonelServisi(Db, O);
        // The flag is true when a non-cancelled HakEdis row already exists for this person and
        // period. It is only reported and does not block the proposal.
        var odendi = Db.PersonelFinansHareketleri.AsNoTracking().Any(x => x.PersonelId == p.Id &&
            x.Tur == PfTur.HakEdis && !x.Iptal && x.DonemYil == yil && x.DonemAy == ay);
        // The row is null when the person has no line in that month's table. Hesapla turns that
        // into a zero amount with a note.
        var satir = ps.AylikTablo(yil, ay).Satirlar.FirstOrDefault(x => x.Personel.Id == p.Id);
        var (tutar, notlar) = HesaplaDilimli(p, satir, yil, ay, ps);
        return new HakEdisOneri(p.Id, yil, ay, tutar, notlar, odendi);
    }

    /// <summary>
    /// Ay içinde ücret değiştiyse dönemi ücret dilimlerine böler ve her dilimi kendi ücretiyle hesaplar;
    /// tek dilim varsa (veya puantaj satırı yoksa) tüm ay tek seferde hesaplanır.
    /// </summary>
    private (long Tutar, List<string> Notlar) HesaplaDilimli(Personel p, PuantajSatir satir, int yil, int ay,
        PersonelServisi ps)
    {
        var ilk = new DateOnly(yil, ay, 1);
        // This is the month's last day. For example, February 2024 gives 1 + 29 − 1, the 29th.
        var son = ilk.AddDays(DateTime.DaysInMonth(yil, ay) - 1);
        // Judged by its use below, each slice holds a start date, an end date, a wage type and a
        // wage amount.
        var dilimler = ps.UcretDilimleri(p, ilk, son);
        // With at most one slice, or no timesheet row, the whole month is priced once. With no
        // slices at all, the wage is 0 and the personnel card's wage type is used, so Hesapla
        // returns zero with its missing-wage note.
        if (dilimler.Count <= 1 || satir == null)
        {
            if (dilimler.Count != 0)
            {
                return Hesapla(p, satir, yil, ay, dilimler[0].Item4, dilimler[0].Item3);
            }

            return Hesapla(p, satir, yil, ay, 0, p.UcretTuru);
        }

        long toplam = 0;
        var notlar = new List<string>
        {
            "Ay içinde ücret değiştiği için dönem dilimlere bölündü; her dilim kendi ücretiyle hesaplandı."
        };
        foreach (var dilim in dilimler)
        {
            // Each slice gets a timesheet row narrowed to its own dates, and its dates are passed
            // on so Hesapla clips the working range to the slice.
            var (dilimTutar, dilimNotlar) = Hesapla(p, ps.Aralik(satir, yil, ay, dilim.Item1, dilim.Item2, dilim.Item3),
                yil, ay, dilim.Item4, dilim.Item3, dilim.Item1, dilim.Item2);
            toplam += dilimTutar;
            notlar.Add(
                $"— {Tarih.Yaz(dilim.Item1)} – {Tarih.Yaz(dilim.Item2)} ({PersonelServisi.UcretTuruAdi(dilim.Item3)}): {Para.Yaz(dilimTutar)}");
            // Slice notes are indented under that slice's heading line.
            notlar.AddRange(dilimNotlar.Select(z => "   " + z));
        }

        return (toplam, notlar);
    }

    private (long, List<string>) Hesapla(Personel p, PuantajSatir satir, int yil, int ay, long ucret,
        UcretTuru tur, DateOnly? dilimBas = null, DateOnly? dilimBit = null)
    {
        var n = new List<string>();
        // A zero or negative wage yields zero before any settings or leave are read.
        if (ucret <= 0)
        {
            n.Add(
                "Personel kartında ücret girilmemiş; hak ediş hesaplanamaz. Personel › Düzenle › Ücret.");
            return (0, n);
        }

        if (satir == null)
        {
            n.Add("Bu ayda personelin çalışma dönemi yok (işe giriş / çıkış tarihleri).");
            return (0, n);
        }

        // Settings fall back to these defaults: a 450-minute normal day, 150 percent overtime and
        // 100 percent holiday work, meaning no extra pay.
        var normal = Db.AyarSayi("gunluk_normal_dk", 450);
        var carpan = Db.AyarSayi("fazla_mesai_carpani", 150);
        var tatilCarpan = Db.AyarSayi("tatil_calisma_carpani", 100);
        var ilk = new DateOnly(yil, ay, 1);
        var son = ilk.AddDays(DateTime.DaysInMonth(yil, ay) - 1);
        // The working range is the month clipped by hire and exit dates, and then by the slice
        // bounds when they are given.
        var basla = p.GirisTarihi is { } g && g > ilk ? g : ilk;
        var bit = p.CikisTarihi is { } c && c < son ? c : son;
        if (dilimBas is { } db && db > basla)
        {
            basla = db;
        }

        if (dilimBit is { } dsn && dsn < bit)
        {
            bit = dsn;
        }

        // An empty range returns zero without any notes.
        if (bit < basla)
        {
            return (0, n);
        }

        var ucretsiz = UcretsizIzinGun(p.Id, basla, bit);
        // Paid leave is timesheet leave minus unpaid leave, never below zero.
        var ucretliIzin = Math.Max(0, satir.Izin - ucretsiz);
        var fazlaDk = satir.FazlaDk;
        long gunluk;
        long tutar;
        switch (tur)
        {
            case Veri.UcretTuru.Aylik:
            {
                // Days are counted inclusively. The 1st to the 15th gives 15.
                var gun = Math.Max(0, bit.DayNumber - basla.DayNumber + 1);
                var tamAy = basla == ilk && bit == son;
                // The day rate always divides the monthly wage by 30, whatever the month's length.
                var gunUcret = (decimal)ucret / 30m;
                gunluk = (long)Math.Round(gunUcret, MidpointRounding.AwayFromZero);
                var ayGun = son.Day;
                // There are three cases, in kuruş. A full month pays the whole wage. A slice pays
                // dayRate × days × min(30, monthDays) / monthDays; for example, 30000 over 15 days
                // of a 31-day month gives 1000 × 15 × 30 / 31 ≈ 14516. Otherwise, a partial month
                // pays dayRate × min(30, days).
                var hak = tamAy
                    ? ucret
                    : dilimBas.HasValue
                        ? (long)Math.Round(gunUcret * gun * Math.Min(30, ayGun) / ayGun, MidpointRounding.AwayFromZero)
                        : (long)Math.Round(gunUcret * Math.Min(30, gun), MidpointRounding.AwayFromZero);
                n.Add(tamAy
                    ? "Aylık ücret: " + Para.Yaz(ucret)
                    : $"Aylık ücret {Para.Yaz(ucret)} × {Math.Min(30, gun)}/30 gün (ay içinde işe giriş / çıkış) = {Para.Yaz(hak)}");
                // Absence and unpaid leave are deducted at the 30-day rate.
                var kesintiGun = satir.Devamsiz + ucretsiz;
                var kesinti = (long)Math.Round(gunUcret * kesintiGun, MidpointRounding.AwayFromZero);
                if (kesintiGun > 0)
                {
                    n.Add(
                        $"− Devamsızlık {satir.Devamsiz} gün + ücretsiz izin {ucretsiz} gün = {kesintiGun} gün × {Para.Yaz(gunluk)} = −{Para.Yaz(kesinti)}");
                }

                // The hourly rate is (wage / 30) / (normal minutes / 60). For example, 30000 with
                // 450 minutes gives about 133.33 per hour. Then 120 overtime minutes at 150
                // percent gives 2 × 133.33 × 1.5 = 400.
                var fazlaTutar = (long)Math.Round(
                    (decimal)ucret / 30m / ((decimal)normal / 60m) * ((decimal)fazlaDk / 60m) * carpan / 100m,
                    MidpointRounding.AwayFromZero);
                if (fazlaDk > 0)
                {
                    n.Add(
                        $"+ Fazla mesai {Tarih.Sure(fazlaDk)} saat × saatlik ücret × %{carpan} = {Para.Yaz(fazlaTutar)}");
                }

                // Deductions can bring the base to zero but not below it. Overtime is added after
                // that floor.
                tutar = Math.Max(0, hak - kesinti) + fazlaTutar;
                n.Add("Ücretli izin ve rapor günleri aylık ücretten düşülmedi.");
                break;
            }
            case Veri.UcretTuru.Gunluk:
            {
                gunluk = ucret;
                // The timesheet day coefficient already includes 1.5 and 2 day weights, so only
                // paid leave is added on top.
                tutar = (long)Math.Round((decimal)ucret * satir.GunKatsayi, MidpointRounding.AwayFromZero);
                n.Add(
                    $"Günlük ücret {Para.Yaz(ucret)} × {PersonelServisi.GunKatsayiYaz(satir.GunKatsayi)} gün (puantaj; 1,5 / 2 gün katsayıları dahil) = {Para.Yaz(tutar)}");
                if (ucretliIzin > 0)
                {
                    var izinTutar = ucret * ucretliIzin;
                    tutar += izinTutar;
                    n.Add($"+ Ücretli izin {ucretliIzin} gün × {Para.Yaz(ucret)} = {Para.Yaz(izinTutar)}");
                }

                if (satir.Rapor > 0 || satir.Devamsiz > 0 || ucretsiz > 0)
                {
                    n.Add(
                        $"Ödenmeyen günler: rapor {satir.Rapor}, devamsız {satir.Devamsiz}, ücretsiz izin {ucretsiz}.");
                }

                break;
            }
            default:
            {
                // For hourly pay, the day rate is hourly × normal minutes / 60. For example, 200
                // with 450 minutes gives 1500, which is used for paid leave and holiday work.
                gunluk = (long)Math.Round((decimal)(ucret * normal) / 60m, MidpointRounding.AwayFromZero);
                // Overtime minutes are taken out of worked minutes so they are not paid twice.
                var calisDk = satir.CalisilanDk - fazlaDk;
                var normalTutar = (long)Math.Round((decimal)(ucret * calisDk) / 60m, MidpointRounding.AwayFromZero);
                var fazlaTutar = (long)Math.Round((decimal)ucret * ((decimal)fazlaDk / 60m) * carpan / 100m,
                    MidpointRounding.AwayFromZero);
                n.Add($"Saatlik ücret {Para.Yaz(ucret)} × {Tarih.Sure(calisDk)} saat = {Para.Yaz(normalTutar)}");
                if (fazlaDk > 0)
                {
                    n.Add($"+ Fazla mesai {Tarih.Sure(fazlaDk)} saat × %{carpan} = {Para.Yaz(fazlaTutar)}");
                }

                tutar = normalTutar + fazlaTutar;
                if (ucretliIzin > 0)
                {
                    var izinTutar = gunluk * ucretliIzin;
                    tutar += izinTutar;
                    n.Add($"+ Ücretli izin {ucretliIzin} gün × {Tarih.Sure(normal)} saat = {Para.Yaz(izinTutar)}");
                }

                break;
            }
        }

        // Holiday work adds only the part above 100 percent. For example, a 200 percent setting, a
        // 1000 day rate and 2 days give 1000 × 2 × 100 / 100 = 2000.
        if (satir.TatilCalisma > 0)
        {
            if (tatilCarpan > 100)
            {
                var tatilTutar = (long)Math.Round((decimal)(gunluk * satir.TatilCalisma * (tatilCarpan - 100)) / 100m,
                    MidpointRounding.AwayFromZero);
                tutar += tatilTutar;
                n.Add(
                    $"+ Tatil çalışması {satir.TatilCalisma} gün × {Para.Yaz(gunluk)} × %{tatilCarpan - 100} (firma ayarı %{tatilCarpan}) = {Para.Yaz(tatilTutar)}");
            }
            else
            {
                n.Add(
                    $"Tatil çalışması {satir.TatilCalisma} gün: firma ayarında ek ödeme yok (Ayarlar › Personel › tatil çalışması çarpanı %100).");
            }
        }

        // This closing note is added to every priced result that reaches this point.
        n.Add("Hafta tatili / genel tatil ücreti, SGK ve vergi kesintileri hesaplanmaz — yönetim hesabıdır, resmî bordro değildir.");
        return (tutar, n);
    }
}
