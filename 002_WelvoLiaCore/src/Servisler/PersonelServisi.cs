/*
 * Keeps personnel records, wage history, leave and daily timesheet (puantaj) rows, and turns them
 * into monthly timesheet tables and labour cost rows per site. Every duration is stored in
 * minutes, and Bol splits a day's total into normal and overtime minutes by NormalGunDk.
 * NormalGunDk, the overtime rate and the weekly holiday are read from settings on each access.
 * Wages are kept as a plaintext date:type history plus a separately encrypted date:amount history,
 * and UcretTuruTarihte and UcretTarihte pick the period in force on a date. Work parts
 * (CalismaParcasi) drive their day: every part save or delete reruns GunuParcalardanHesapla,
 * GunKaydet refuses such days and HucreYaz changes only their code, while AylikTablo and
 * IscilikMaliyeti read the resulting day rows.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Şantiyeye giden personelin puantajı, ücreti ve izinleri. İşçilik maliyeti şantiye
/// maliyeti çıkarmak için hesaplanır; asıl maaş sistemi değil. Ücret alan bazlı şifreli tutulur.
/// Süreler dakika olarak tutulur, ondalık saat olarak gösterilir (450 dk = 7,5).
/// </summary>
public sealed class PersonelServisi : ServisTemeli
{
    public PersonelServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>"7:30" yerine 7,5 saat.</summary>
    public static string SaatOndalik(int dk) =>
        ((decimal)dk / 60).ToString("0.##", new CultureInfo("tr-TR"));

    /// <summary>Günlük normal çalışma süresi (dakika).</summary>
    private int NormalGunDk => Db.AyarSayi("gunluk_normal_dk", 450);
    /// <summary>Fazla mesai yüzdesi (100 puan = normal saat; 150 = %50 fazla).</summary>
    private int FazlaCarpan => Db.AyarSayi("fazla_mesai_carpani", 150);

    /// <summary>
    /// Maps the hafta_tatili setting text to a weekday. Only the exact strings Cumartesi and
    /// Pazartesi change the day; anything else, including an unknown spelling, gives Sunday. It
    /// calls Db.AyarAl on every access, so loops that test it per day read the setting each time.
    /// </summary>
    private DayOfWeek HaftaTatili => Db.AyarAl("hafta_tatili", "Pazar") switch
    {
        "Cumartesi" => DayOfWeek.Saturday,
        "Pazartesi" => DayOfWeek.Monday,
        _ => DayOfWeek.Sunday
    };

    // ---------------- personel ----------------

    /// <summary>
    /// Personel kaydeder. Çıkış tarihi gelmişse durum Ayrıldı'ya çekilir; ayrılan personelin
    /// üzerinde açık zimmet varsa uyarı listesi döndürülür (kayıt yine de olur).
    /// </summary>
    public (Veri.Personel Kayit, List<string> Uyarilar) PersonelKaydet(Veri.Personel p)
    {
        O.Yaz("personel", "personel.yaz");
        if (string.IsNullOrWhiteSpace(p.AdSoyad)) throw Hata("Ad soyad yazın.");
        // A date on only one side passes this check, because the order test needs both an entry
        // and an exit date.
        if (p.CikisTarihi is { } ct && p.GirisTarihi is { } gt && ct < gt)
            throw Hata("Çıkış tarihi işe giriş tarihinden önce olamaz.");

        // Id 0 means insert: a blank entity is added to the context and filled below. Otherwise
        // the stored row is loaded and overwritten field by field.
        var yeni = p.Id == 0;
        var v = yeni ? Db.Personeller.Add(new Veri.Personel()).Entity : Bul<Veri.Personel>(p.Id, "Personel");
        // Personel numarası firma içinde tekil. Boş geldiyse eskisi ya da sıradaki.
        var no = Temiz(p.No, 20);
        // A blank number keeps the stored one on edit. A new person, or one stored without a
        // number, gets Db.SiradakiNo("PR").
        if (no.Length == 0) no = v.No.Length > 0 ? v.No : Db.SiradakiNo("PR");
        // The test excludes the row itself, so re-saving a person with the same number passes. For
        // a new entity v.Id is still 0 at this point.
        if (Db.Personeller.Any(x => x.No == no && x.Id != v.Id))
            throw Hata("Bu personel numarası kullanılıyor.");
        v.No = no;
        v.AdSoyad = Temiz(p.AdSoyad, 120);
        v.Departman = Temiz(p.Departman, 80);
        v.Gorev = Temiz(p.Gorev, 80);
        if (yeni)
        {
            // Sigorta bilgisi yalnız ilk kayıtta alınır; sonrası SigortaYaz ile değişir.
            v.SigortaDurumu = p.SigortaDurumu;
            // The SGK entry date is kept only when the status is Yapildi; any other status stores
            // null.
            v.SgkGirisTarihi = p.SigortaDurumu == SigortaDurumu.Yapildi ? p.SgkGirisTarihi : null;
            v.SigortaAciklama = Temiz(p.SigortaAciklama, 500);
        }
        v.GirisTarihi = p.GirisTarihi;
        v.CikisTarihi = p.CikisTarihi;
        v.Telefon = Temiz(p.Telefon, 40);
        v.Eposta = Temiz(p.Eposta, 190);
        v.Adres = Temiz(p.Adres, 500);
        v.Aciklama = Temiz(p.Aciklama, 2000);
        // Status rules, traced: Ayrildi with no exit date stamps today and stays Ayrildi. Any
        // status with an exit date on or before today becomes Ayrildi. Ayrildi with a future exit
        // date is stored as Aktif. Otherwise the given status is kept.
        if (p.Durum == PersonelDurumu.Ayrildi && v.CikisTarihi == null) v.CikisTarihi = Bugun;
        v.Durum = v.CikisTarihi is { } ct2 && ct2 <= Bugun ? PersonelDurumu.Ayrildi
                : p.Durum == PersonelDurumu.Ayrildi ? PersonelDurumu.Aktif : p.Durum;
        // The save comes before the warning query, so a new person has an Id that the query can
        // use.
        Db.SaveChanges();

        var uyarilar = new List<string>();
        if (v.Durum == PersonelDurumu.Ayrildi)
        {
            // Open assignments are Zimmet rows for this person with no Bitis. Each row is joined
            // to its machine to build "inventory no + name" for the message. The save above stays
            // in place; the list is only a warning.
            var acikZimmet = Db.Zimmetler.AsNoTracking()
                .Where(x => x.PersonelId == v.Id && x.Bitis == null)
                .Join(Db.Makineler.AsNoTracking(), x => x.MakineId, m => m.Id,
                      (x, m) => m.EnvanterNo + " " + m.Ad)
                .ToList();
            if (acikZimmet.Count > 0)
                uyarilar.Add($"{v.AdSoyad} işten ayrıldı ama üzerinde {acikZimmet.Count} makine zimmetli: "
                             + $"{string.Join(", ", acikZimmet)}. İade ya da devir işlemi yapın.");
        }

        return (v, uyarilar);
    }

    /// <summary>Ücret atama; tutar şifreli yazılır. <paramref name="gecerli"/> tarihinden itibaren
    /// geçerli yeni bir dönem eklenir; ilk kayıt baştan geçerli sayılır.</summary>
    public void UcretYaz(int personelId, UcretTuru tur, long kurus, DateOnly? gecerli = null)
    {
        O.Yaz("personel", "personel.ucret");
        if (kurus < 0) throw Hata("Ücret eksi olamaz.");
        var p = Bul<Veri.Personel>(personelId, "Personel");
        // Amounts need O.Sifreleme, so without it the call fails before anything changes. The
        // readers below fall back to 0 instead.
        var s = O.Sifreleme ?? throw Hata("Ücret bilgisi için firma veri anahtarı açık değil.");
        var gun = gecerli ?? Bugun;
        var donem = UcretDonemleriIc(p);
        // A person with no history yet but with a stored amount or a type other than Saatlik is
        // seeded with that current value as a period starting at DateOnly.MinValue. The earlier
        // wage then stays in force before the new date instead of being dropped.
        if (donem.Count == 0 && (p.UcretSifreli != "" || p.UcretTuru != UcretTuru.Saatlik))
            donem.Add((DateOnly.MinValue, p.UcretTuru, KayitliUcret(p)));
        // The first period of a person with nothing stored always starts at DateOnly.MinValue,
        // whatever date was passed, so no earlier date is left without a wage.
        if (donem.Count == 0) gun = DateOnly.MinValue;
        // Aynı tarihli önceki kayıt üzerine yazılır.
        donem.RemoveAll(x => x.T == gun);
        donem.Add((gun, tur, kurus));
        donem.Sort((a, b) => a.T.CompareTo(b.T));
        // Types are written as plaintext "yyyy-MM-dd:Type" pairs and amounts as a separately
        // encrypted "yyyy-MM-dd:kurus" list. Both come from the same sorted list, so the dates
        // line up when UcretDonemleriIc joins them.
        p.UcretTurGecmisi = string.Join(";", donem.Select(x => $"{x.T:yyyy-MM-dd}:{x.Tur}"));
        p.UcretGecmisiSifreli = s.SifreleHassas(string.Join(";", donem.Select(x => $"{x.T:yyyy-MM-dd}:{x.Kurus}")));
        // The current fields mirror the latest period on or before today; if every period lies in
        // the future, the earliest one is used. Example: periods from MinValue (hourly) and from
        // next month (monthly) leave UcretTuru hourly today.
        var onceki = donem.Where(x => x.T <= Bugun).ToList();
        var gecerliKayit = onceki.Count > 0 ? onceki[^1] : donem[0];
        p.UcretTuru = gecerliKayit.Tur;
        // A zero amount is stored as an empty string, and KayitliUcret reads an empty string back as 0.
        p.UcretSifreli = gecerliKayit.Kurus == 0 ? "" : s.SifreleHassas(gecerliKayit.Kurus.ToString());
        // The audit text records the type and the start date but not the amount.
        Db.Kaydet("personel.ucret", "Personel", p.Id.ToString(),
            $"{p.AdSoyad}: ücret türü {UcretTuruAdi(tur)}, geçerlilik " +
            $"{(gun == DateOnly.MinValue ? "baştan" : Ortak.Tarih.Yaz(gun))} (tutar işlem geçmişine yazılmaz)");
        Db.SaveChanges();
    }

    /// <summary>
    /// Any value other than Aylik and Gunluk prints as hourly.
    /// </summary>
    public static string UcretTuruAdi(UcretTuru t) => t switch
    {
        UcretTuru.Aylik => "aylık",
        UcretTuru.Gunluk => "günlük (yevmiye)",
        _ => "saatlik"
    };

    private long KayitliUcret(Veri.Personel p)
    {
        // The result is the current amount in kuruş. An empty field, no O.Sifreleme, or decrypted
        // text that does not parse all give 0.
        if (p.UcretSifreli == "" || O.Sifreleme == null) return 0;
        return long.TryParse(O.Sifreleme.Coz(p.UcretSifreli), out var k) ? k : 0;
    }

    /// <summary>Ücret geçmişi (<c>UcretTurGecmisi</c>: "tarih:tür;..." + şifreli tutarlar).
    /// Geçmiş yoksa boş liste.</summary>
    private List<(DateOnly T, UcretTuru Tur, long Kurus)> UcretDonemleriIc(Veri.Personel p)
    {
        var sonuc = new List<(DateOnly, UcretTuru, long)>();
        // With no type history there are no periods, even if UcretSifreli holds an amount. Callers
        // then fall back to KayitliUcret.
        if (p.UcretTurGecmisi == "") return sonuc;
        var turler = TurGecmisi(p);
        var tutarlar = new Dictionary<DateOnly, long>();
        // Amounts are decrypted only when both the encrypted list and O.Sifreleme exist. Otherwise
        // every period gets amount 0 through GetValueOrDefault, while the types are still
        // returned.
        if (p.UcretGecmisiSifreli != "" && O.Sifreleme is { } s)
            foreach (var par in s.Coz(p.UcretGecmisiSifreli).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var i = par.IndexOf(':');
                // An entry is skipped when it has no colon, has the colon first, or holds a date
                // or amount that does not parse. A repeated date keeps the last amount read.
                if (i > 0 && DateOnly.TryParse(par[..i], CultureInfo.InvariantCulture, out var t)
                    && long.TryParse(par[(i + 1)..], out var k))
                    tutarlar[t] = k;
            }
        // The type history decides which periods exist; an amount whose date has no matching type
        // entry is ignored.
        foreach (var (T, Turu) in turler)
            sonuc.Add((T, Turu, tutarlar.GetValueOrDefault(T)));
        return sonuc;
    }

    private static List<(DateOnly T, UcretTuru Tur)> TurGecmisi(Veri.Personel p)
    {
        var sonuc = new List<(DateOnly T, UcretTuru Tur)>();
        // Parses "date:Type" pairs with invariant culture. An entry is dropped when it has no
        // colon, has the colon first, or holds a bad date or an unknown type name. The rest are
        // sorted by date so callers can take the last earlier entry.
        foreach (var par in p.UcretTurGecmisi.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = par.IndexOf(':');
            if (i <= 0 || !DateOnly.TryParse(par[..i], CultureInfo.InvariantCulture, out var t)) continue;
            if (Enum.TryParse<UcretTuru>(par[(i + 1)..], out var tur)) sonuc.Add((t, tur));
        }
        return sonuc.OrderBy(x => x.T).ToList();
    }

    /// <summary>Verilen tarihte geçerli ücret türü (geçmiş yoksa bugünküyle aynı).</summary>
    public static UcretTuru UcretTuruTarihte(Veri.Personel p, DateOnly t)
    {
        if (p.UcretTurGecmisi == "") return p.UcretTuru;
        var d = TurGecmisi(p);
        if (d.Count == 0) return p.UcretTuru;
        // The latest period on or before t wins, and a date before every period uses the first
        // one. This matches UcretDilimleri, where the first period is open from the start.
        // Example: periods at D1 (Gunluk) and D2 (Aylik): a t between them gives Gunluk, and a t
        // before D1 also gives Gunluk.
        var onceki = d.Where(x => x.T <= t).ToList();
        return onceki.Count > 0 ? onceki[^1].Tur : d[0].Tur;
    }

    /// <summary>Verilen tarihte geçerli ücret (geçmişsiz personelde bugünküyle aynı).</summary>
    public long? UcretTarihte(Veri.Personel p, DateOnly t)
    {
        // The result is null, not 0, when neither personel.ucret nor santiye.maliyet is granted.
        // IscilikMaliyeti turns that null into 0.
        if (!O.Var("personel.ucret") && !O.Var("santiye.maliyet")) return null;
        var d = UcretDonemleriIc(p);
        if (d.Count == 0) return KayitliUcret(p);
        var onceki = d.Where(x => x.T <= t).ToList();
        return onceki.Count > 0 ? onceki[^1].Kurus : d[0].Kurus;
    }

    /// <summary>Ücret geçmişi (tutarlar yalnız ücret yetkisiyle).</summary>
    public List<(DateOnly T, UcretTuru Tur, long? Kurus)> UcretGecmisi(Veri.Personel p)
    {
        O.Gor("personel", "personel.gor");
        var yetki = O.Var("personel.ucret");
        var d = UcretDonemleriIc(p);
        // Without history, a single row from DateOnly.MinValue is built from the current fields,
        // so the list always has at least one row.
        if (d.Count == 0)
            return [(DateOnly.MinValue, p.UcretTuru, yetki ? KayitliUcret(p) : null)];
        // Only the amount depends on personel.ucret; dates and types are returned either way.
        return d.Select(x => (x.T, x.Tur, (long?)(yetki ? x.Kurus : null))).ToList();
    }

    /// <summary>Tarih aralığını ücret dönemlerine böler; ilk dönem baştan geçerli sayılır.</summary>
    public List<(DateOnly Bas, DateOnly Bit, UcretTuru Tur, long Kurus)> UcretDilimleri(Veri.Personel p, DateOnly bas, DateOnly bit)
    {
        // Unlike UcretTarihte, this method shows missing permission as amount 0 rather than null,
        // and either permission key reveals amounts.
        var yetki = O.Var("personel.ucret") || O.Var("santiye.maliyet");
        var donem = UcretDonemleriIc(p);
        if (donem.Count == 0)
            return [(bas, bit, p.UcretTuru, yetki ? KayitliUcret(p) : 0)];
        var sonuc = new List<(DateOnly, DateOnly, UcretTuru, long)>();
        for (var i = 0; i < donem.Count; i++)
        {
            // Period i runs from its own date (MinValue for the first) to the day before period
            // i+1 (MaxValue for the last), clipped to bas..bit. Example: periods at MinValue and D
            // with a range from D-10 to D+5 give D-10..D-1 at the first rate and D..D+5 at the
            // second. A period wholly outside the range gives b > e and is dropped.
            var donemBas = i == 0 ? DateOnly.MinValue : donem[i].T;
            var bitis = i + 1 < donem.Count ? donem[i + 1].T.AddDays(-1) : DateOnly.MaxValue;
            var b = donemBas > bas ? donemBas : bas;
            var e = bitis < bit ? bitis : bit;
            if (b <= e) sonuc.Add((b, e, donem[i].Tur, yetki ? donem[i].Kurus : 0));
        }
        return sonuc;
    }

    /// <summary>Bugünkü ücret. Görmeye yetkisi olmayana null.</summary>
    public long? Ucret(Veri.Personel p)
    {
        // Same permission rule as UcretTarihte, but it reads only the current field, not the
        // history.
        if (!O.Var("personel.ucret") && !O.Var("santiye.maliyet")) return null;
        return KayitliUcret(p);
    }

    public static string SigortaMetni(SigortaDurumu d) => d switch
    {
        SigortaDurumu.Yapildi => "Sigorta girişi yapıldı",
        SigortaDurumu.Yapilmadi => "Sigorta girişi yapılmadı",
        _ => "Belirtilmedi"
    };

    /// <summary>Sigorta girişi yapıldı/yapılmadı işareti (elle girilen iç kayıt; SGK'ya bildirim yapılmaz).</summary>
    public Veri.Personel SigortaYaz(int personelId, SigortaDurumu durum, DateOnly? sgkGiris = null, string aciklama = "")
    {
        O.Yaz("personel", "personel.yaz");
        var p = Bul<Veri.Personel>(personelId, "Personel");
        // An SGK date is accepted only with Yapildi. A date up to 31 days after today is still
        // allowed.
        if (durum != SigortaDurumu.Yapildi && sgkGiris.HasValue)
            throw Hata("SGK işe giriş tarihi yalnız \"Sigorta girişi yapıldı\" durumunda yazılır.");
        if (sgkGiris is { } sg && sg > Bugun.AddDays(31))
            throw Hata("SGK işe giriş tarihi bir aydan daha ileri olamaz.");
        // The old status text is captured before the overwrite, for the audit line.
        var eski = SigortaMetni(p.SigortaDurumu);
        p.SigortaDurumu = durum;
        // The SGK date is replaced outright, so a call without sgkGiris clears a stored date.
        p.SgkGirisTarihi = sgkGiris;
        p.SigortaAciklama = Temiz(aciklama, 500);
        Db.Kaydet("personel.sigorta", "Personel", p.Id.ToString(),
            $"{p.AdSoyad}: {eski} → {SigortaMetni(durum)}" +
            (sgkGiris is { } s ? $" (SGK giriş {Ortak.Tarih.Yaz(s)})" : "") + " — iç kayıt, SGK'ya bildirim yapılmadı");
        Db.SaveChanges();
        return p;
    }

    /// <summary>
    /// Personel listesi; ayrılanlar isteğe bağlı, sigorta durumuna göre süzülebilir.
    /// </summary>
    public List<Veri.Personel> Personeller(bool ayrilanlarDahil = false, SigortaDurumu? sigorta = null)
    {
        O.Gor("personel", "personel.gor");
        // Leavers are excluded by status, not by exit date. Results are sorted by name.
        return Db.Personeller.AsNoTracking()
            .Where(x => (ayrilanlarDahil || (x.Durum != PersonelDurumu.Ayrildi))
                     && (sigorta == null || x.SigortaDurumu == sigorta))
            .OrderBy(x => x.AdSoyad).ToList();
    }

    // ---------------- izin ----------------

    public PersonelIzin IzinKaydet(PersonelIzin i)
    {
        O.Yaz("personel", "personel.yaz");
        if (i.Bitis < i.Baslangic) throw Hata("İzin bitişi başlangıçtan önce olamaz.");
        // The test uses the DayNumber difference, so a difference of 366 (367 calendar days
        // inclusive) still passes.
        if (i.Bitis.DayNumber - i.Baslangic.DayNumber > 366) throw Hata("İzin aralığı en çok bir yıl olabilir.");
        Bul<Veri.Personel>(i.PersonelId, "Personel");
        // Çakışma: aynı personelin başka izni aynı günlerde.
        var cakisan = Db.Izinler.Any(x => x.PersonelId == i.PersonelId && x.Id != i.Id
                                          && x.Baslangic <= i.Bitis && x.Bitis >= i.Baslangic);
        // Both bounds are inclusive, so ranges that share a single day count as overlapping. The
        // edited row itself is excluded by Id.
        if (cakisan) throw Hata("Bu tarihlerle çakışan başka bir izin kaydı var.");

        // Only the start date is passed to KilitDenetle, and before the Db.Islem callback runs.
        KilitDenetle(i.Baslangic);
        // The leave row and the day rows it fills are written inside the Db.Islem callback, whose
        // result is returned.
        return Db.Islem(() =>
        {
            var v = i.Id == 0 ? Db.Izinler.Add(new PersonelIzin()).Entity : Bul<PersonelIzin>(i.Id, "İzin");
            v.PersonelId = i.PersonelId;
            v.Tur = Temiz(i.Tur, 60);
            v.Baslangic = i.Baslangic;
            v.Bitis = i.Bitis;
            v.Aciklama = Temiz(i.Aciklama, 500);
            // İzin/rapor puantaj kodu tanımlıysa izin günleri (hafta tatili hariç) o kodla doldurulur.
            var kod = Db.PuantajKodlari.AsNoTracking()
                .FirstOrDefault(k => k.Tur == (v.Tur.Contains("Rapor", StringComparison.OrdinalIgnoreCase)
                    ? PuantajKoduTuru.Rapor : PuantajKoduTuru.Izin));
            // If no code of the needed type exists, the leave is stored without touching the
            // timesheet. The type is Rapor when Tur contains "Rapor" in any letter case, otherwise
            // Izin, and the first matching code is used.
            if (kod != null)
            {
                for (var d = v.Baslangic; d <= v.Bitis; d = d.AddDays(1))
                {
                    // Days on the weekly holiday stay untouched, and HaftaTatili is read again for
                    // each day of the loop.
                    if (d.DayOfWeek == HaftaTatili) continue;
                    var g = Db.PuantajGunleri.FirstOrDefault(x => x.PersonelId == v.PersonelId && x.Tarih == d);
                    // A missing day is created with the leave code and Tur as its note. An
                    // existing day with zero minutes only gets its code changed, and a day with
                    // minutes keeps its code.
                    if (g == null)
                        Db.PuantajGunleri.Add(new PuantajGun { PersonelId = v.PersonelId, Tarih = d,
                            KodId = kod.Id, Aciklama = v.Tur });
                    else if (g.NormalDk == 0 && g.FazlaDk == 0) g.KodId = kod.Id;   // doluyu ezmez
                }
            }
            return v;
        });
    }

    // ---------------- puantaj ----------------

    private Dictionary<int, PuantajKodu> Kodlar() => Db.PuantajKodlari.AsNoTracking().ToDictionary(x => x.Id);

    /// <summary>
    /// Looks up an active code by exact text, so inactive codes count as missing. When "Ç" is
    /// missing, callers store KodId as null.
    /// </summary>
    private PuantajKodu? KodBul(string kod) =>
        Db.PuantajKodlari.AsNoTracking().FirstOrDefault(x => x.Kod == kod && x.Aktif);

    /// <summary>Puantaj kodu kaydet.</summary>
    public PuantajKodu KodKaydet(PuantajKodu k)
    {
        O.Yaz("personel", "puantaj.yaz");
        // The code is upper-cased with Turkish rules, so "i" becomes "İ". This matches the
        // upper-casing and the letter class HucreYaz uses to parse cells.
        var kod = Temiz(k.Kod, 4).ToUpper(new CultureInfo("tr-TR"));
        // Digits are refused because HucreYaz reads any digits in a cell as hours or as a day
        // factor.
        if (kod.Length == 0 || kod.Any(char.IsDigit))
            throw Hata("Kod 1–4 harf olmalı (rakam içermez; rakam saat olarak okunur).");
        // Uniqueness is checked against all codes, active or not.
        if (Db.PuantajKodlari.Any(x => x.Kod == kod && x.Id != k.Id))
            throw Hata("Bu kod zaten tanımlı.");
        var v = k.Id == 0 ? Db.PuantajKodlari.Add(new PuantajKodu()).Entity : Bul<PuantajKodu>(k.Id, "Puantaj kodu");
        v.Kod = kod;
        v.Ad = Temiz(k.Ad, 60);
        v.Tur = k.Tur;
        // The colour must be exactly # plus six hex digits; anything else, including null, becomes
        // #FFFFFF.
        v.Renk = Regex.IsMatch(k.Renk ?? "", @"^#[0-9A-Fa-f]{6}$") ? k.Renk : "#FFFFFF";
        v.CalismaSayilir = k.CalismaSayilir;
        v.Aktif = k.Aktif;
        Db.SaveChanges();
        return v;
    }

    /// <summary>Toplam süre günlük normal sınırını geçince gerisi fazla mesai.</summary>
    private void Bol(PuantajGun g, int toplamDk)
    {
        // With a 450-minute day, 540 minutes give 450 normal and 90 overtime, and 300 minutes give
        // 300 and 0.
        g.NormalDk = Math.Min(toplamDk, NormalGunDk);
        g.FazlaDk = Math.Max(0, toplamDk - NormalGunDk);
    }

    /// <summary>
    /// Puantaj hücresi (aylık tablodan tek hücre): kod (Ç, İ, R…), saat (8, 9,5), kod ve saat (FM 3)
    /// ya da Ç+2 (tam gün + fazla mesai). Kod yazılmazsa "Ç" kullanılır.
    /// Günlük ücretlide sayı gün katsayısıdır. Boş metin günü siler.
    /// </summary>
    internal void HucreYaz(int personelId, DateOnly tarih, string metin)
    {
        O.Yaz("personel", "puantaj.yaz");
        KilitDenetle(tarih);
        var p = Bul<Veri.Personel>(personelId, "Personel");
        // Null becomes empty, and the text is trimmed and upper-cased in Turkish, so "ç+2" reads
        // as "Ç+2".
        metin = (metin ?? "").Trim().ToUpper(new CultureInfo("tr-TR"));
        var g = Db.PuantajGunleri.FirstOrDefault(x => x.PersonelId == personelId && x.Tarih == tarih);
        // Parçası olan günde süreler parçalardan gelir.
        var parcali = Db.CalismaParcalari.Any(x => x.PersonelId == personelId && x.Tarih == tarih);

        // Empty text deletes the day, but not while parts exist, because the day's values come
        // from those parts.
        if (metin == "")
        {
            if (parcali) throw Hata("Bu günde şantiye/atölye çalışma kayıtları var; önce onları düzenleyin.");
            if (g != null) { Db.PuantajGunleri.Remove(g); Db.SaveChanges(); }
            return;
        }
        // A day row is created for any non-empty text.
        g ??= Db.PuantajGunleri.Add(new PuantajGun { PersonelId = personelId, Tarih = tarih }).Entity;

        // The pattern is an optional 1–4 letter code, an optional "+", and an optional number with
        // a dot or comma. Examples: "Ç" gives a code only; "9,5" gives 9.5 with the default code
        // Ç; "FM 3" gives code FM and 3; "Ç+2" gives code Ç, a plus and 2.
        var m = Regex.Match(metin, @"^([A-ZÇĞİÖŞÜ]{1,4})?\s*(\+)?\s*(\d+(?:[.,]\d+)?)?$");
        // A match with neither a code nor a number, such as "+" alone, is refused.
        if (!m.Success || m.Groups[1].Value == "" && m.Groups[3].Value == "")
            throw Hata($"\"{metin}\" anlaşılmadı. Kod (Ç, İ, R…), saat (8, 9,5) ya da Ç+2 yazın.");
        var kod = m.Groups[1].Value;
        var fazlaMesai = m.Groups[2].Success && m.Groups[2].Value == "+";
        decimal? saat = m.Groups[3].Value == "" ? null
            : decimal.Parse(m.Groups[3].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        // Without a code, Ç is looked up; if Ç is not defined, k is null and the day is stored
        // with no code instead of failing.
        var k = kod == "" ? KodBul("Ç")
            : KodBul(kod) ?? throw Hata($"\"{kod}\" puantaj kodu tanımlı değil.");

        // Günlük çalışanda rakam yevmiye katsayısı demek (Ç / Ç2 / Ç+1,5 / 1 / 1,5 …), saat değil.
        var gunluk = UcretTuruTarihte(p, tarih) == UcretTuru.Gunluk && saat.HasValue && k?.Tur != PuantajKoduTuru.FazlaMesai;
        // The day-factor path needs three things: the person is daily-paid on that date, a number
        // was given, and the code is not an overtime code. So "FM 3" for a daily worker still
        // means 3 hours.
        if (gunluk)
        {
            // With "+", the number is added to a full day. Traced with a 450-minute day: "1,5"
            // gives 450 normal and 225 overtime; "0,5" gives 225 and 0; "Ç+1" gives factor 2, so
            // 450 and 450. Factors of 0 or less, or above 3, are refused.
            var oran = fazlaMesai ? 1 + saat!.Value : saat!.Value;
            if (oran <= 0 || oran > 3)
                throw Hata("Günlük çalışan için gün katsayısı yazın: 0,5 (yarım gün), 1 (normal gün), 1,5 ya da 2 (en çok 3). Saat yazmayın.");
            g.KodId = k?.Id;
            // On a day with parts only the code changes; the durations stay as the parts set them.
            if (parcali) { Db.SaveChanges(); return; }   // süreler parçalardan
            g.NormalDk = (int)Math.Round(Math.Min(oran, 1) * NormalGunDk);
            g.FazlaDk = (int)Math.Round(Math.Max(0, oran - 1) * NormalGunDk);
            g.Giris = g.Cikis = null;   // katsayı girilen günde saat aralığı tutulmaz
            Db.SaveChanges();
            return;
        }
        // In the hour path, more than 24 hours is refused. A null saat passes, because null > 24
        // is false.
        if (saat > 24) throw Hata("Bir günde 24 saatten fazla çalışma girilemez.");
        g.KodId = k?.Id;
        if (parcali) { Db.SaveChanges(); return; }   // süreler parçalardan
        // A non-working code (leave, report, absence) without a number zeroes the day. With a
        // number, it falls through to the hour branch and keeps those minutes.
        if (k != null && !k.CalismaSayilir && saat == null)        // izin/rapor/devamsız: süre görmez
        {
            g.NormalDk = g.FazlaDk = 0;
            g.Giris = g.Cikis = null;
        }
        else if (saat.HasValue)
        {
            // Hours become whole minutes. With a 450-minute day: "9,5" gives 570, which Bol splits
            // into 450 and 120; "Ç+2" gives 450 normal plus 120 overtime; "FM 3" gives 0 and 180.
            var dk = (int)Math.Round(saat.Value * 60);
            if (fazlaMesai) { g.NormalDk = NormalGunDk; g.FazlaDk = dk; }  // "Ç+2": tam gün + 2 saat fazla
            else if (k?.Tur == PuantajKoduTuru.FazlaMesai) { g.NormalDk = 0; g.FazlaDk = dk; }
            else Bol(g, dk);
        }
        else
        {
            if (k?.Tur == PuantajKoduTuru.FazlaMesai) throw Hata("Fazla mesai için saat yazın (ör. FM 3).");
            // A working code alone sets a full day only on an empty day. Retyping "Ç" over "9,5"
            // therefore keeps the 570 minutes.
            if (g.NormalDk == 0 && g.FazlaDk == 0) g.NormalDk = NormalGunDk;  // "Ç" tek başına: tam gün
        }
        Db.SaveChanges();
    }

    /// <summary>Tek günü giriş/çıkış + mola + kod + yer + açıklama olarak yazar.</summary>
    internal PuantajGun GunKaydet(int personelId, DateOnly tarih, TimeOnly? giris, TimeOnly? cikis,
                                  int molaDk, string? kod, int? santiyeId, int? atolyeId, string aciklama)
    {
        O.Yaz("personel", "puantaj.yaz");
        KilitDenetle(tarih);
        // Days with parts are refused outright here, whereas HucreYaz still updates their code.
        if (Db.CalismaParcalari.Any(x => x.PersonelId == personelId && x.Tarih == tarih))
            throw Hata("Bu günde şantiye/atölye çalışma parçaları var; süreler parçalardan hesaplanır.");
        var g = Db.PuantajGunleri.FirstOrDefault(x => x.PersonelId == personelId && x.Tarih == tarih)
                ?? Db.PuantajGunleri.Add(new PuantajGun { PersonelId = personelId, Tarih = tarih }).Entity;
        // An empty or null code falls back to Ç, and an unknown code is refused.
        var k = kod is { Length: > 0 } ? KodBul(kod) ?? throw Hata("Puantaj kodu tanımlı değil.") : KodBul("Ç");
        g.KodId = k?.Id;
        // A negative break is stored as 0.
        g.Giris = giris; g.Cikis = cikis; g.MolaDk = Math.Max(0, molaDk);
        g.SantiyeId = santiyeId; g.AtolyeId = atolyeId;
        g.Aciklama = Temiz(aciklama, 300);
        // Minutes are recomputed only when both times are given; otherwise NormalDk and FazlaDk
        // keep their previous values.
        if (giris is { } gi && cikis is { } co)
        {
            if (co <= gi) throw Hata("Çıkış saati girişten sonra olmalı (gece vardiyası için iki ayrı gün kaydı girin).");
            // Example: 08:00 to 17:30 with a 60-minute break gives 510 minutes, split into 450 and
            // 60. A shift crossing midnight is refused above, because TimeOnly carries no date.
            var dk = (int)(co - gi).TotalMinutes - g.MolaDk;
            if (dk < 0) throw Hata("Mola, çalışma süresinden uzun olamaz.");
            Bol(g, dk);
        }
        Db.SaveChanges();
        return g;
    }

    // ---------------- çalışma parçaları ----------------

    /// <summary>Kayıt eklenir/düzenlenir; günün süreleri parçalardan yeniden hesaplanır.</summary>
    public CalismaParcasi ParcaKaydet(CalismaParcasi p, decimal? gun = null)
    {
        O.Yaz("personel", "puantaj.yaz");
        KilitDenetle(p.Tarih);
        var per = Bul<Veri.Personel>(p.PersonelId, "Personel");
        if (p.SantiyeId == null && p.AtolyeId == null) throw Hata("Şantiye ya da atölye seçin.");
        // Günlük (yevmiye) ücretlide süre gün katsayısından gelir; saat aralığı yalnız kayıt içindir.
        var tur = UcretTuruTarihte(per, p.Tarih);
        // Daily-paid people must give a day factor and others must not. The type checked is the
        // one in force on the part's date, so a wage change mid-month changes which input is
        // required.
        if (tur == UcretTuru.Gunluk && gun == null)
            throw Hata($"{per.AdSoyad} günlük (yevmiye) ücretli: Gün seçin (0,5 / 1 / 1,5 / 2). Saat aralığı yalnız kayıt içindir.");
        if (tur != UcretTuru.Gunluk && gun != null)
            throw Hata($"{per.AdSoyad} {UcretTuruAdi(tur)} ücretli: gün katsayısı seçilmez; süre saatlerden hesaplanır.");
        // Site and workshop ids are resolved only when set; both may be set at once.
        if (p.SantiyeId != null) Bul<Santiye>(p.SantiyeId, "Şantiye");
        if (p.AtolyeId != null) Bul<Atolye>(p.AtolyeId, "Atölye");
        if (p.Bitis <= p.Baslangic) throw Hata("Bitiş saati başlangıçtan sonra olmalı.");
        // The span minus the break must be positive even for daily-paid parts, although their
        // stored minutes then come from the factor.
        var sure = (int)(p.Bitis - p.Baslangic).TotalMinutes - Math.Max(0, p.MolaDk);
        if (sure <= 0) throw Hata("Mola, çalışma süresinden uzun olamaz.");
        if (gun is { } gn)
        {
            // Only 0.5, 1, 1.5 and 2 are accepted. With a 450-minute day, 1,5 stores 675 minutes
            // whatever the clock times are.
            if (gn is not (0.5m or 1m or 1.5m or 2m)) throw Hata("Gün 0,5, 1, 1,5 ya da 2 olmalı.");
            sure = (int)Math.Round(gn * NormalGunDk);
        }

        return Db.Islem(() =>
        {
            // Other parts of the same person and day are loaded and tested in memory. Two
            // intervals overlap when each starts before the other ends, so 08:00–12:00 and
            // 12:00–17:00 may both exist.
            var cakisan = Db.CalismaParcalari
                .Where(x => x.PersonelId == p.PersonelId && x.Tarih == p.Tarih && x.Id != p.Id)
                .ToList()
                .FirstOrDefault(x => x.Baslangic < p.Bitis && p.Baslangic < x.Bitis);
            if (cakisan != null)
                throw Hata($"Bu saatler aynı gündeki başka bir kayıtla çakışıyor ({cakisan.Baslangic:HH\\:mm}–{cakisan.Bitis:HH\\:mm}).");
            var v = p.Id == 0 ? Db.CalismaParcalari.Add(new CalismaParcasi()).Entity
                    : Bul<CalismaParcasi>(p.Id, "Çalışma kaydı");
            // An existing part keeps its person and date, because the recount below rebuilds only
            // the new person and day and would leave the old day's totals unchanged.
            if (v.Id != 0 && (v.PersonelId != p.PersonelId || v.Tarih != p.Tarih))
                throw Hata("Kaydın personeli / tarihi değiştirilemez; silip yeniden girin.");

            v.PersonelId = p.PersonelId;
            v.Tarih = p.Tarih;
            v.SantiyeId = p.SantiyeId;
            v.AtolyeId = p.AtolyeId;
            v.Baslangic = p.Baslangic;
            v.Bitis = p.Bitis;
            v.MolaDk = Math.Max(0, p.MolaDk);
            v.SureDk = sure;
            v.YapilanIs = Temiz(p.YapilanIs, 300);
            v.Aciklama = Temiz(p.Aciklama, 300);
            // The part is saved first so that the recount, which queries the table, sees it.
            Db.SaveChanges();
            GunuParcalardanHesapla(p.PersonelId, p.Tarih);
            return v;
        });
    }

    public void ParcaSil(int id, string neden)
    {
        O.Yaz("personel", "puantaj.yaz");
        var p = Bul<CalismaParcasi>(id, "Çalışma kaydı");
        KilitDenetle(p.Tarih);
        // The reason must have at least 3 characters after Temiz, but the text as passed goes into
        // the audit entry.
        if (Temiz(neden, 300).Length < 3) throw Hata("Silme nedenini yazın.");
        Db.Islem(() =>
        {
            Db.CalismaParcalari.Remove(p);
            Db.Kaydet("puantaj.parca.sil", "CalismaParcasi", id.ToString(), neden);
            // The save comes before the recount so the removed part is no longer found. If it was
            // the last part, the recount removes or clears the day row.
            Db.SaveChanges();
            GunuParcalardanHesapla(p.PersonelId, p.Tarih);
        });
    }

    /// <summary>Kayda yazılan gün sayısı: varsa (0,5 / 1 / 1,5 / 2), yoksa null (süre saatten).</summary>
    public decimal? ParcaGun(CalismaParcasi x)
    {
        // This reverses ParcaKaydet: a stored duration that differs from the clock span minus the
        // break came from a day factor. Example: 08:00–17:00 with a 60-minute break is 480, and a
        // stored 675 gives 1,5. A factor whose minutes equal the span, such as 1 on a 450-minute
        // span, reads as null.
        var brut = (int)(x.Bitis - x.Baslangic).TotalMinutes - Math.Max(0, x.MolaDk);
        return x.SureDk > 0 && x.SureDk != brut ? Math.Round((decimal)x.SureDk / NormalGunDk, 2) : null;
    }

    /// <summary>Günün süresi ve fazla mesaisi parçalardan hesaplanır; ilk başlayan giriş,
    /// en geç biten çıkış, mola toplamdır. Kod izin/rapor değilse "Ç" olur.</summary>
    private void GunuParcalardanHesapla(int personelId, DateOnly tarih)
    {
        // Parts are loaded as tracked entities, so the FazlaDk values set on them below are saved
        // by the final SaveChanges.
        var parcalar = Db.CalismaParcalari.Where(x => x.PersonelId == personelId && x.Tarih == tarih)
            .OrderBy(x => x.Baslangic).ToList();
        var g = Db.PuantajGunleri.FirstOrDefault(x => x.PersonelId == personelId && x.Tarih == tarih);

        if (parcalar.Count == 0)
        {
            // Hepsi silindi: kodsuz ya da çalışma kodlu gün silinir.
            if (g != null)
            {
                // The day is removed when it has no code, an unknown code or a working code. Only
                // a known non-working code keeps the row.
                if (Kodlar().GetValueOrDefault(g.KodId ?? -1)?.CalismaSayilir != false)
                    Db.PuantajGunleri.Remove(g);
                else
                {
                    // İzin/rapor gibi kodlu günde kod kalır, süre ve yer temizlenir.
                    g.NormalDk = g.FazlaDk = g.MolaDk = 0;
                    g.Giris = g.Cikis = null;
                    g.AtolyeId = g.SantiyeId = null;
                }
            }
            Db.SaveChanges();
            return;
        }

        // A day created here starts with code Ç, or with null if Ç is missing.
        g ??= Db.PuantajGunleri.Add(new PuantajGun { PersonelId = personelId, Tarih = tarih,
            KodId = KodBul("Ç")?.Id }).Entity;
        var brut = parcalar.Sum(x => x.SureDk);
        Bol(g, brut);                       // NormalDk / FazlaDk
        // Fazla mesai günün son parçalarına yazılır.
        var fazla = g.FazlaDk;
        // Overtime is assigned from the latest-starting part backwards. Example with a 450-minute
        // day: parts of 300 and 240 make 540, so 90 overtime; the 240-minute part gets 90 and the
        // 300-minute part gets 0. Every part is written, which clears overtime left from an
        // earlier recount.
        foreach (var x in parcalar.AsEnumerable().Reverse())
        {
            var f = Math.Min(fazla, x.SureDk);
            x.FazlaDk = f;
            fazla -= f;
        }
        // The entry time is the first part's start, because the list is ordered by start. The exit
        // time is the latest end over all parts, and break minutes are summed.
        g.Giris = parcalar.First().Baslangic;
        g.Cikis = parcalar.Max(x => x.Bitis);
        g.MolaDk = parcalar.Sum(x => x.MolaDk);
        // Site and workshop are copied to the day only when all parts share one pair; mixed days
        // keep null, and readers must go to the parts to find the site.
        var yerler = parcalar.Select(x => (x.SantiyeId, x.AtolyeId)).Distinct().ToList();
        g.SantiyeId = yerler.Count == 1 ? yerler[0].SantiyeId : null;
        g.AtolyeId = yerler.Count == 1 ? yerler[0].AtolyeId : null;
        // Kod süreyi göstermiyorsa (rapor/izin) dokunma; değilse "Ç" olsun.
        if (g.KodId is { } kid && Kodlar().TryGetValue(kid, out var k) && !k.CalismaSayilir)
        { }
        else g.KodId = KodBul("Ç")?.Id;
        Db.SaveChanges();
    }

    public List<CalismaParcasi> Parcalar(DateOnly bas, DateOnly bit, int? personelId = null, int? santiyeId = null)
    {
        O.Gor("personel", "puantaj.gor");
        var s = Db.CalismaParcalari.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit);
        // The nullable ids are copied into locals before they are used in the query expressions.
        if (personelId != null) { int p = personelId.Value; s = s.Where(x => x.PersonelId == p); }
        if (santiyeId != null) { int sid = santiyeId.Value; s = s.Where(x => x.SantiyeId == sid); }
        return s.OrderBy(x => x.Tarih).ThenBy(x => x.PersonelId).ThenBy(x => x.Baslangic).ToList();
    }

    /// <summary>Günlük çalışanın gün sayısı biçiminde göstergesi: 1, 1,5, 0,5…</summary>
    public static string GunKatsayiYaz(decimal k) => Math.Round(k, 2).ToString("0.##", new CultureInfo("tr-TR"));

    /// <summary>Hücre metni. Saatlik ücretlide süre saat olarak, günlük ücretlide tam günden farklı
    /// süre gün katsayısı olarak yazılır; süresiz günde kod, fazla mesai "+saat" olarak eklenir.</summary>
    public string HucreMetni(UcretTuru tur, PuantajKodu? k, int normalDk, int fazlaDk)
    {
        var toplam = normalDk + fazlaDk;
        // The order of checks matters: with hourly pay and any minutes, hours are always shown,
        // even for an overtime code; 540 minutes show "9".
        if (tur == UcretTuru.Saatlik && toplam > 0) return SaatOndalik(toplam);
        // An overtime code shows only its overtime minutes, so 180 minutes read "FM 3".
        if (k?.Tur == PuantajKoduTuru.FazlaMesai) return "FM " + SaatOndalik(fazlaDk);
        // Günlük ücretlide tam günden farklı süre katsayı olarak gösterilir.
        if (tur == UcretTuru.Gunluk && toplam > 0 && toplam != NormalGunDk)
            return GunKatsayiYaz((decimal)toplam / NormalGunDk);
        // For daily pay, 675 minutes show "1,5" above, while exactly one day (450) falls through
        // to the code text.
        if (toplam == 0) return k?.Kod ?? "";
        // With minutes, a working code's own text is used, otherwise Ç. A monthly 450+90 gives
        // "Ç+1,5", and a leave code with minutes shows "Ç".
        var baslik = k is { Kod.Length: > 0 } kk && kk.CalismaSayilir ? kk.Kod : "Ç";
        return fazlaDk > 0 ? $"{baslik}+{SaatOndalik(fazlaDk)}" : baslik;
    }

    public PuantajTablo AylikTablo(int yil, int ay, int? santiyeId = null)
    {
        O.Gor("personel", "puantaj.gor");
        var bas = new DateOnly(yil, ay, 1);
        var gunSayisi = DateTime.DaysInMonth(yil, ay);
        // The month runs from day 1 to its last day, and gunSayisi sets the length of every cell
        // array.
        var bit = bas.AddDays(gunSayisi - 1);
        var kodlar = Kodlar();

        var gunler = Db.PuantajGunleri.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit).ToList();
        // Şantiye seçildiyse o şantiyede parçası ya da günü olan personel.
        var santiyeKisi = santiyeId == null ? null
            : Db.CalismaParcalari.AsNoTracking().Where(x => x.SantiyeId == santiyeId && x.Tarih >= bas && x.Tarih <= bit)
                .Select(x => x.PersonelId).Distinct().AsEnumerable()
                .Concat(gunler.Where(x => x.SantiyeId == santiyeId).Select(x => x.PersonelId)).ToHashSet();
        // People whose employment overlaps the month at all are listed. When a site is chosen, the
        // santiyeKisi filter is applied in memory after sorting by name.
        var personeller = Db.Personeller.AsNoTracking()
            .Where(x => (x.GirisTarihi == null || x.GirisTarihi <= bit) && (x.CikisTarihi == null || x.CikisTarihi >= bas))
            .OrderBy(x => x.AdSoyad).ToList()
            .Where(x => santiyeKisi == null || santiyeKisi.Contains(x.Id)).ToList();

        // Hafta tatili günleri.
        var haftaSonu = Enumerable.Range(0, gunSayisi).Select(i => bas.AddDays(i).DayOfWeek == HaftaTatili).ToArray();

        var satirlar = new List<PuantajSatir>();
        foreach (var p in personeller)
        {
            var hucreler = new PuantajHucre[gunSayisi];
            int gun = 0, normal = 0, fazla = 0, izin = 0, rapor = 0, devamsiz = 0, eksik = 0, gunlukDk = 0;
            // Rows are keyed by day of month; ToDictionary needs at most one row per person and
            // day.
            var gunlerDic = gunler.Where(x => x.PersonelId == p.Id).ToDictionary(x => x.Tarih.Day);
            for (int i = 0; i < gunSayisi; i++)
            {
                if (!gunlerDic.TryGetValue(i + 1, out var g))
                {
                    hucreler[i] = new PuantajHucre("", "", 0, 0, haftaSonu[i], "");
                    continue;
                }
                var k = g.KodId != null && kodlar.TryGetValue(g.KodId.Value, out var v) ? v : null;
                var gunDk = g.NormalDk + g.FazlaDk;
                // A zero-minute day with a working, non-overtime code is shown blank and adds to
                // no counter, the same as a day with no row.
                if (gunDk == 0 && k != null && k.CalismaSayilir && k.Tur != PuantajKoduTuru.FazlaMesai)
                {
                    // Süresiz çalışma kodlu gün boş gösterilir.
                    hucreler[i] = new PuantajHucre("", "", 0, 0, haftaSonu[i], "");
                    continue;
                }
                // The pay type is taken per day, so a change during the month changes how each
                // cell is written.
                var gunUcret = UcretTuruTarihte(p, bas.AddDays(i));
                var metin = HucreMetni(gunUcret, k, g.NormalDk, g.FazlaDk);
                // Minutes of daily-paid days are summed separately and turned into a day count at
                // the end.
                if (gunUcret == UcretTuru.Gunluk) gunlukDk += gunDk;
                hucreler[i] = new PuantajHucre(metin.Trim(), k?.Renk ?? "", g.NormalDk, g.FazlaDk, haftaSonu[i], k?.Kod ?? "");
                // gun counts days with minutes or a working code. normal adds normal plus overtime
                // minutes, and fazla adds only overtime.
                if (gunDk > 0 || k?.CalismaSayilir == true) gun++;
                normal += gunDk; fazla += g.FazlaDk;
                switch (k?.Tur)
                {
                    case PuantajKoduTuru.Izin: izin++; break;
                    case PuantajKoduTuru.Rapor: rapor++; break;
                    case PuantajKoduTuru.Devamsiz: devamsiz++; break;
                }
                // eksik counts days that have minutes but fall on the weekly holiday or carry a
                // leave or report code.
                if (gunDk > 0 && (haftaSonu[i] || k is { Tur: PuantajKoduTuru.Izin or PuantajKoduTuru.Rapor }))
                    eksik++;
            }
            // The last column is gunlukDk over a normal day when the person is daily-paid at month
            // end or had any daily-paid day, otherwise the day count. Example: three 450-minute
            // days and one 675-minute day give 2025/450 = 4,5.
            var ucret0 = UcretTuruTarihte(p, bit);
            satirlar.Add(new PuantajSatir(p, hucreler, gun, normal, fazla, izin, rapor, devamsiz, eksik,
                ucret0 == UcretTuru.Gunluk || gunlukDk > 0
                    ? Math.Round((decimal)gunlukDk / NormalGunDk, 2) : gun));
        }
        return new PuantajTablo(yil, ay, gunSayisi, haftaSonu, satirlar);
    }

    /// <summary>Aylık satırı başlangıç–bitiş aralığına daraltır: sayılar aralık içindeki günlerin toplamı,
    /// aralık dışındaki hücreler boş.</summary>
    internal PuantajSatir Aralik(PuantajSatir s, int yil, int ay, DateOnly b, DateOnly e, UcretTuru tur)
    {
        // Hücredeki kod adından puantaj koduna.
        var kodlar = Kodlar().Values.GroupBy(k => k.Kod).ToDictionary(g => g.Key, g => g.First());
        // Cells are rebuilt from the month row, and codes are found again from each cell's code
        // text, taking the first code when texts repeat.
        var hucreler = new PuantajHucre[s.Gunler.Length];
        int gun = 0, normal = 0, fazla = 0, izin = 0, rapor = 0, devamsiz = 0, eksik = 0;
        for (int i = 0; i < s.Gunler.Length; i++)
        {
            var d = new DateOnly(yil, ay, i + 1);
            var h = s.Gunler[i];
            // Days outside b..e keep only the holiday flag; days inside are copied as they are.
            if (d < b || d > e) { hucreler[i] = new PuantajHucre("", "", 0, 0, h.TatilGunu, ""); continue; }
            hucreler[i] = h;
            var k = h.Kod != "" ? kodlar.GetValueOrDefault(h.Kod) : null;
            // Counters follow AylikTablo's rules. Cells blanked there carry no code and minutes,
            // so they count nothing here.
            var gunDk = h.CalismaDk + h.FazlaDk;
            if (gunDk > 0 || k?.CalismaSayilir == true) gun++;
            normal += gunDk; fazla += h.FazlaDk;
            switch (k?.Tur)
            {
                case PuantajKoduTuru.Izin: izin++; break;
                case PuantajKoduTuru.Rapor: rapor++; break;
                case PuantajKoduTuru.Devamsiz: devamsiz++; break;
            }
            if (gunDk > 0 && (h.TatilGunu || k is { Tur: PuantajKoduTuru.Izin or PuantajKoduTuru.Rapor })) eksik++;
        }
        // The last column uses the given type for the whole range. For daily pay it divides all
        // counted minutes by a normal day, including minutes from hourly-paid days.
        return new PuantajSatir(s.Personel, hucreler, gun, normal, fazla, izin, rapor, devamsiz, eksik, tur == UcretTuru.Gunluk
            ? Math.Round((decimal)normal / NormalGunDk, 2) : gun);
    }

    // ---------------- işçilik maliyeti ----------------

    /// <summary>İşçilik maliyeti: süresi olan her gün o günün ücretiyle hesaplanır (aylık ücrette 1 ay = 30 gün);
    /// parçalı günde tutar parçalara süreleriyle dağıtılır. Maaş hesabı değil, maliyet içindir.</summary>
    public List<IscilikSatir> IscilikMaliyeti(DateOnly bas, DateOnly bit, int? santiyeId = null)
    {
        O.Gor("personel", "puantaj.gor");
        // Besides O.Gor, one of the two wage permissions is required; without either, the call
        // throws instead of returning zero amounts.
        if (!O.Var("personel.ucret") && !O.Var("santiye.maliyet"))
            throw new YetkiHatasi("İşçilik maliyetini görme yetkiniz yok.");
        // All people are loaded, leavers included, so past days of people who have left are still
        // costed.
        var personeller = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id);

        // Süresi olan günler.
        var gunler = Db.PuantajGunleri.AsNoTracking()
            .Where(x => x.Tarih >= bas && x.Tarih <= bit && (x.NormalDk > 0 || x.FazlaDk > 0))
            .ToList();
        // Parts are grouped by person and date, so each costed day finds its parts with one
        // lookup.
        var parcalar = Db.CalismaParcalari.AsNoTracking()
            .Where(x => x.Tarih >= bas && x.Tarih <= bit)
            .ToList().GroupBy(x => (x.PersonelId, x.Tarih)).ToDictionary(g => g.Key, g => g.ToList());
        var satirlar = new List<IscilikSatir>();
        // Only days with minutes are costed, so leave or report days without minutes produce no
        // row.
        foreach (var g in gunler)
        {
            if (!personeller.TryGetValue(g.PersonelId, out var p)) continue;
            // Maliyet günün ücretiyle (geçmişli personellerde değişir; geçmiş yoksa bugünküyle aynı).
            var ucret = UcretTuruTarihte(p, g.Tarih) switch
            {
                UcretTuru.Aylik => (UcretTarihte(p, g.Tarih) ?? 0) * 60 / 30 / NormalGunDk,
                UcretTuru.Gunluk => (UcretTarihte(p, g.Tarih) ?? 0) * 60 / NormalGunDk,
                _ => UcretTarihte(p, g.Tarih) ?? 0,
            };
            // ucret above is an hourly rate in kuruş, computed with long integer division. Monthly
            // pay is divided by 30 days and NormalGunDk and multiplied by 60; daily pay is divided
            // by NormalGunDk and multiplied by 60; hourly pay is used as stored. Example:
            // 3,000,000 monthly gives 13,333 after truncation. normalTutar is first a full day:
            // monthly/30, the daily wage, or the hourly rate times the normal minutes.
            var normalTutar = UcretTuruTarihte(p, g.Tarih) switch
            {
                UcretTuru.Aylik => (long)Math.Round((decimal)(UcretTarihte(p, g.Tarih) ?? 0) / 30),
                UcretTuru.Gunluk => UcretTarihte(p, g.Tarih) ?? 0,
                _ => (long)Math.Round(ucret * g.NormalDk / 60m),
            };
            // Non-hourly days shorter than a normal day are scaled by minutes. Example: 3,000,000
            // monthly with 225 normal minutes gives 100,000 and then 50,000.
            if (UcretTuruTarihte(p, g.Tarih) != UcretTuru.Saatlik && g.NormalDk < NormalGunDk)
                normalTutar = (long)Math.Round(normalTutar * (decimal)g.NormalDk / NormalGunDk);
            // Günlük ücretlide fazla mesai saatle değil, o günün ücretiyle oranlanır.
            var fazlaTutar = UcretTuruTarihte(p, g.Tarih) == UcretTuru.Gunluk
                ? (long)Math.Round((UcretTarihte(p, g.Tarih) ?? 0) * (decimal)g.FazlaDk / NormalGunDk)
                : (long)Math.Round(ucret * (g.FazlaDk / 60m) * (FazlaCarpan / 100m));
            // Overtime for daily pay is prorated on the daily wage without the multiplier, so
            // 200,000 with 225 overtime minutes adds 100,000. Other types use rate × hours ×
            // FazlaCarpan/100: 15,000 per hour for 60 minutes at 150 gives 22,500.
            var toplam = normalTutar + fazlaTutar;
            if (parcalar.TryGetValue((g.PersonelId, g.Tarih), out var parcali))
            {
                // On days with parts, the day's total goes to Para.Dagit with each part's minutes
                // as weights, and the amounts are matched to parts by index. The site filter then
                // applies per part, so a mixed-site day contributes only its matching parts.
                var tutarlar = Para.Dagit(toplam, parcali.Select(x => (long)x.SureDk).ToList());
                for (int i = 0; i < parcali.Count; i++)
                {
                    if (santiyeId != null && parcali[i].SantiyeId != santiyeId) continue;
                    satirlar.Add(new IscilikSatir(p.Id, p.AdSoyad, g.Tarih, parcali[i].SantiyeId,
                        parcali[i].AtolyeId, parcali[i].SureDk, parcali[i].FazlaDk, tutarlar[i]));
                }
            }
            else
            {
                // Without parts, the day row's own site is matched, so a day with a null site is
                // left out when a site is requested.
                if (santiyeId != null && g.SantiyeId != santiyeId) continue;
                satirlar.Add(new IscilikSatir(p.Id, p.AdSoyad, g.Tarih, g.SantiyeId, g.AtolyeId,
                    g.NormalDk + g.FazlaDk, g.FazlaDk, toplam));
            }
        }
        // Rows are sorted by date, then by person name.
        return satirlar.OrderBy(x => x.Tarih).ThenBy(x => x.Personel).ToList();
    }
}
