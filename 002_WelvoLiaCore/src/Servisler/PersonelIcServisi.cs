/*
 * Serves the in-house personnel work that follows the basic personnel record: a skill matrix with
 * single-expert warnings, certificate expiry alerts, training attendance, onboarding and
 * offboarding checklists, announcements with read tracking, a searchable knowledge base, shift
 * planning and employee self-service leave requests. Each public method first runs a permission
 * gate (Gor for reading, Yaz for personnel writes, YazGenel plus an explicit permission for
 * announcements and articles), then reads or changes rows through the shared Db and calls
 * SaveChanges itself. The current user's personnel card, found through BenimPersonelim, lets
 * employees read their own plan, card and history without the read permission. Several methods
 * build on each other: Riskler and MatrisRaporu reuse Matris, KatilimYaz raises levels through
 * SeviyeYaz, HaftayiKopyala repeats VardiyaAta, and Kartim combines VardiyaPlani and Duyurular.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Personel kartı biter yerden başlayan iç işler: yetkinlik matrisi ve risk
/// uyarıları, işe giriş / ayrılış "liste bitmeden iş bitmez" süreci, duyurular, merkezi
/// bilgi bankası, vardiya-devir tablosu.</summary>
public sealed class PersonelIcServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Read gate for the personnel module; every listing that exposes other people's data calls
    /// this first.
    /// </summary>
    void Gor() => O.Gor("personel", "personel.gor");
    /// <summary>
    /// Write gate for personnel changes; it is checked again on nested calls, such as SeviyeYaz
    /// called from KatilimYaz.
    /// </summary>
    void Yaz() => O.Yaz("personel", "personel.yaz");
    /// <summary>
    /// Checks only that the licence allows writing, not a module permission. Self-service and
    /// announcement methods use it so that ordinary employees can still write their own records.
    /// </summary>
    void YazGenel() { if (!O.Lisans.Yazilabilir) throw Hata("Program şu an salt okunur: " + O.Lisans.Mesaj); }
    /// <summary>
    /// True when the personnel module is open and the user holds personel.yaz. Announcements and
    /// articles accept either this or kullanici.yonet.
    /// </summary>
    bool Ik => O.ModulAcik("personel") && O.Var("personel.yaz");

    /// <summary>
    /// The index equals the stored level, so SeviyeAd[3] names level 3. This matches the 0–4 range
    /// that SeviyeYaz enforces.
    /// </summary>
    public static readonly string[] SeviyeAd = ["Yok", "Eğitimde", "Gözetimle yapar", "Bağımsız yapar", "Öğretebilir"];

    /// <summary>Girişli kullanıcının bağlı olduğu personel kartı; bağlı değilse null.</summary>
    public int? BenimPersonelim() => Db.PersonelHesaplari.AsNoTracking()
        .Where(x => x.KullaniciId == O.Kullanici.Id).Select(x => (int?)x.PersonelId).FirstOrDefault();

    // ---- Yetkinlik matrisi -------------------------------------------------

    public Yetkinlik YetkinlikKaydet(Yetkinlik y)
    {
        // Names are compared after Trim against every other row, so renaming a record to its own
        // name is allowed because its own Id is excluded.
        Yaz();
        if (string.IsNullOrWhiteSpace(y.Ad)) throw Hata("Yetkinlik adını yazın (ör. \"Taş işçiliği\", \"Forklift\").");
        if (Db.Yetkinlikler.Any(x => x.Ad == y.Ad.Trim() && x.Id != y.Id)) throw Hata("Bu adda yetkinlik var.");
        // Id 0 means a new row is added; any other Id loads the existing row, so one method
        // handles both insert and update.
        var d = y.Id == 0 ? Db.Yetkinlikler.Add(new Yetkinlik()).Entity : Bul<Yetkinlik>(y.Id, "Yetkinlik");
        d.Ad = Temiz(y.Ad, 80); d.Kategori = Temiz(y.Kategori, 60); d.Aciklama = Temiz(y.Aciklama, 500); d.Aktif = y.Aktif;
        Db.SaveChanges();
        return d;
    }

    /// <summary>
    /// Upserts the single level row for a (personnel, skill) pair and stamps it with today's date
    /// and the evaluating user's name.
    /// </summary>
    public void SeviyeYaz(int personelId, int yetkinlikId, int seviye, string not = "")
    {
        Yaz();
        if (seviye < 0 || seviye > 4) throw Hata("Seviye 0–4 arası olmalı.");
        // The results of these two lookups are discarded; they are called only for their check on
        // the ids before any row is written.
        Bul<Personel>(personelId, "Personel");
        Bul<Yetkinlik>(yetkinlikId, "Yetkinlik");
        var k = Db.PersonelYetkinlikleri.FirstOrDefault(x => x.PersonelId == personelId && x.YetkinlikId == yetkinlikId);
        if (k == null)
            k = Db.PersonelYetkinlikleri.Add(new PersonelYetkinlik { PersonelId = personelId, YetkinlikId = yetkinlikId }).Entity;
        k.Seviye = seviye;
        k.Tarih = Bugun;
        k.Degerlendiren = O.Kullanici.AdSoyad;
        k.Not = Temiz(not, 300);
        Db.SaveChanges();
    }

    /// <summary>Matris: aktif yetkinlikler × aktif personel. Değer yoksa 0.</summary>
    public (List<Yetkinlik> Sutunlar, List<MatrisSatir> Satirlar) Matris(string? departman = null)
    {
        // Builds the grid in memory. Skill columns are sorted by category, then name; rows exclude
        // departed staff and are sorted by department, then name.
        Gor();
        var y = Db.Yetkinlikler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Kategori).ThenBy(x => x.Ad).ToList();
        var p = Db.Personeller.AsNoTracking()
            .Where(x => x.Durum != PersonelDurumu.Ayrildi && (departman == null || x.Departman == departman))
            .OrderBy(x => x.Departman).ThenBy(x => x.AdSoyad).ToList();
        // Loads all level rows, including those for inactive skills, into personnel → (skill →
        // level). Missing cells later read as 0 through GetValueOrDefault.
        var map = Db.PersonelYetkinlikleri.AsNoTracking().ToList()
            .GroupBy(x => x.PersonelId).ToDictionary(x => x.Key, x => x.ToDictionary(z => z.YetkinlikId, z => z.Seviye));
        // A person with no level rows gets an empty dictionary, so every cell in their row reads
        // 0.
        return (y, p.Select(x => new MatrisSatir(x.Id, x.AdSoyad, x.Departman,
            map.GetValueOrDefault(x.Id) ?? [])).ToList());
    }

    /// <summary>Risk: seviye ≥3 olan kaç kişi var — tek kişiye bağlı kritik iş uyarısı.</summary>
    public List<(string Yetkinlik, int Ustalar, List<string> Kisiler)> Riskler()
    {
        // Counts, for each active skill, the people at level 3 or higher. A skill is returned when
        // one or zero people qualify. Example: one person at level 3 and two at level 2 gives
        // Ustalar 1, so the skill is listed; nobody at level 3 gives 0 and is listed too.
        var (sut, satir) = Matris();
        return sut.Select(k =>
        {
            var kisiler = satir.Where(x => x.Seviyeler.GetValueOrDefault(k.Id) >= 3).Select(x => x.Personel).ToList();
            return (k.Ad, kisiler.Count, kisiler);
        })
        .Where(x => x.Item2 <= 1)
        .ToList();
    }

    public RaporTablo MatrisRaporu()
    {
        var (sut, satirlar) = Matris();
        // The report switches to landscape once there are more than six skill columns. For
        // example, seven skills sets Yatay to true.
        var t = new RaporTablo { Baslik = "Yetkinlik matrisi", Yatay = sut.Count > 6, ToplamSatiri = false };
        t.Sutunlar = [new("Personel", SutunTuru.Metin, 1.6), new("Departman", SutunTuru.Metin, 1.0)];
        t.Sutunlar.AddRange(sut.Select(x => new Sutun(x.Ad, SutunTuru.Sayi, 0.7)));
        foreach (var x in satirlar)
            t.Satirlar.Add([x.Personel, x.Departman, .. sut.Select(k => (object)x.Seviyeler.GetValueOrDefault(k.Id))]);
        t.Not = "0 yok · 1 eğitimde · 2 gözetimle yapar · 3 bağımsız yapar · 4 öğretebilir";
        return t;
    }

    // ---- Sertifika ---------------------------------------------------------

    public Sertifika SertifikaKaydet(Sertifika s)
    {
        Yaz();
        Bul<Personel>(s.PersonelId, "Personel");
        if (string.IsNullOrWhiteSpace(s.Ad)) throw Hata("Sertifika adını yazın.");
        // The date order is checked only when both dates are present; either date alone is
        // accepted.
        if (s.Alis is { } a && s.Bitis is { } bz && bz < a) throw Hata("Bitiş alış tarihinden önce olamaz.");
        var d = s.Id == 0 ? Db.Sertifikalar.Add(new Sertifika()).Entity : Bul<Sertifika>(s.Id, "Sertifika");
        d.PersonelId = s.PersonelId; d.Ad = Temiz(s.Ad, 120); d.VerenKurum = Temiz(s.VerenKurum, 120);
        d.BelgeNo = Temiz(s.BelgeNo, 60); d.Alis = s.Alis; d.Bitis = s.Bitis;
        d.DosyaYolu = Temiz(s.DosyaYolu, 500);
        Db.SaveChanges();
        return d;
    }

    /// <summary>Süresi bitecekler + yenilenmemiş bitmişler (eşleşen ad için daha yeni
    /// kayıt yoksa "süresi bitmiş" sayılır).</summary>
    public List<SertifikaUyari> BitecekSertifikalar(int gun = 60)
    {
        Gor();
        // Today is read once so that the cutoff and the remaining-days values all use the same
        // day.
        var bugun = Bugun;
        var sinir = bugun.AddDays(gun);
        // Only non-departed staff are kept; their certificates pass the kim.ContainsKey filter
        // below and get a name.
        var kim = Db.Personeller.AsNoTracking().Where(x => x.Durum != PersonelDurumu.Ayrildi)
            .ToDictionary(x => x.Id, x => x.AdSoyad);
        var hepsi = Db.Sertifikalar.AsNoTracking().ToList();
        // A certificate is reported when its end date is within today plus gun and no other
        // certificate for the same person with the same name ends later or has no end date.
        // Example: two "Forklift" certificates, one ending earlier and one later; only the later
        // one can appear.
        return hepsi.Where(x => x.Bitis is { } b && b <= sinir && kim.ContainsKey(x.PersonelId)
                && !hepsi.Any(y => y.PersonelId == x.PersonelId && y.Ad == x.Ad && y.Id != x.Id
                                   && (y.Bitis is null || y.Bitis > x.Bitis)))
            .Select(x => new SertifikaUyari(x.Id, kim[x.PersonelId], x.Ad, x.Bitis!.Value,
                (x.Bitis!.Value.DayNumber - bugun.DayNumber)))
            .OrderBy(x => x.Bitis)
            .ToList();
    }

    // ---- Eğitim ------------------------------------------------------------

    public Egitim EgitimKaydet(Egitim e, IEnumerable<int> katilimcilar)
    {
        Yaz();
        if (string.IsNullOrWhiteSpace(e.Ad)) throw Hata("Eğitim adını yazın.");
        // Hours must fall within 0–1000 inclusive. The linked skill, if there is one, is checked
        // before the transaction starts.
        if (e.Saat < 0 || e.Saat > 1000) throw Hata("Süre 0–1000 saat olmalı.");
        if (e.YetkinlikId is { } yy) Bul<Yetkinlik>(yy, "Yetkinlik");
        return Db.Islem(() =>
        {
            var d = e.Id == 0 ? Db.Egitimler.Add(new Egitim()).Entity : Bul<Egitim>(e.Id, "Eğitim");
            d.Ad = Temiz(e.Ad, 150); d.Tarih = e.Tarih; d.Saat = e.Saat; d.Egitmen = Temiz(e.Egitmen, 100);
            d.Aciklama = Temiz(e.Aciklama, 1000); d.YetkinlikId = e.YetkinlikId;
            // Saving here gives a new training its Id, which the attendance rows below need as
            // EgitimId.
            Db.SaveChanges();
            // Syncs the attendee list with the given ids. Rows for people no longer listed are
            // removed, and ids without a row get a new one after the personnel check. Existing
            // rows keep their attendance and result fields.
            var mevcut = Db.EgitimKatilimlari.Where(x => x.EgitimId == d.Id).ToList();
            var yeni = katilimcilar.Distinct().ToHashSet();
            foreach (var k in mevcut.Where(x => !yeni.Contains(x.PersonelId))) Db.EgitimKatilimlari.Remove(k);
            foreach (var p in yeni.Where(x => mevcut.All(m => m.PersonelId != x)))
            {
                Bul<Personel>(p, "Personel");
                Db.EgitimKatilimlari.Add(new EgitimKatilim { EgitimId = d.Id, PersonelId = p });
            }
            return d;
        });
    }

    /// <summary>Katılım + sonuç. Katıldı → bağlı yetkinlik yoksa 1'e (eğitimde) yükseltir.</summary>
    public void KatilimYaz(int egitimId, int personelId, bool katildi, string sonuc = "")
    {
        Yaz();
        // Only people already on the training's attendee list can be marked; otherwise this
        // throws.
        var k = Db.EgitimKatilimlari.FirstOrDefault(x => x.EgitimId == egitimId && x.PersonelId == personelId)
                ?? throw Hata("Bu personel eğitim listesinde yok.");
        k.Katildi = katildi;
        k.Sonuc = Temiz(sonuc, 300);
        var e = Bul<Egitim>(egitimId, "Eğitim");
        // Attendance raises the linked skill to level 1 only when the person has no level of 1 or
        // higher. An existing higher level is never lowered. Example: level 3 stays 3; no row, or
        // level 0, becomes 1.
        if (katildi && e.YetkinlikId is { } y && !Db.PersonelYetkinlikleri.Any(x => x.PersonelId == personelId && x.YetkinlikId == y && x.Seviye >= 1))
            SeviyeYaz(personelId, y, 1, "Eğitim: " + e.Ad);
        Db.SaveChanges();
    }

    // ---- İşe giriş / ayrılış süreci ----------------------------------------

    public static readonly string[] VarsayilanGiris =
    [
        "İş sözleşmesi imzalandı", "SGK işe giriş bildirgesi verildi",
        "Kimlik, ikametgâh, diploma ve sağlık raporu alındı", "İSG eğitimi verildi",
        "Kişisel koruyucu donanım teslim edildi", "Program kullanıcısı açıldı ve personel kartına bağlandı",
        "Görev tanımı ve sorumlu kişi tanıtıldı"
    ];
    /// <summary>
    /// These defaults are used only when the stored setting is empty or missing; the two system
    /// steps for offboarding are not part of this list.
    /// </summary>
    public static readonly string[] VarsayilanAyrilis =
    [
        "İstifa / fesih yazısı alındı", "SGK işten ayrılış bildirgesi verildi",
        "Kıdem / ihbar / izin hesabı yapıldı", "Açık avans ve masraflar kapatıldı",
        "Bilgi ve iş devri yapıldı"
    ];

    /// <summary>
    /// The setting holds one step per line. Blank lines are dropped and entries are trimmed, and a
    /// null or empty setting falls back to the built-in defaults.
    /// </summary>
    public string[] Sablon(SurecTuru t)
    {
        var s = Db.AyarAl(t == SurecTuru.IseGiris ? "personel_giris_listesi" : "personel_ayrilis_listesi");
        return s is { Length: > 0 }
            ? s.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : t == SurecTuru.IseGiris ? VarsayilanGiris : VarsayilanAyrilis;
    }

    /// <summary>Ayarlanabilir kontrol listesi (satır başına bir adım). Ayrılış sürecinde
    /// sistemsel satırlar ("zimmet" / "erisim") sonda otomatik eklenir.</summary>
    public void SablonYaz(SurecTuru t, IEnumerable<string> l)
    {
        Yaz();
        // Each line is cleaned with Temiz at 200, empty results are dropped, and at most 40 steps
        // are kept before they are stored joined with newlines.
        var temiz = l.Select(x => Temiz(x, 200)).Where(x => x != "").Take(40).ToList();
        if (temiz.Count == 0) throw Hata("En az bir adım yazın.");
        Db.AyarYaz(t == SurecTuru.IseGiris ? "personel_giris_listesi" : "personel_ayrilis_listesi", string.Join("\n", temiz));
    }

    /// <summary>Sürece başlar: yoksa şablonu yazar. Mevcut adımlar dokunulmadan bırakılır.</summary>
    public List<PersonelSurecAdim> SurecBaslat(int personelId, SurecTuru tur)
    {
        // Idempotent: if any steps already exist for this person and process type, they are
        // returned unchanged and the current template is ignored.
        Yaz();
        Bul<Personel>(personelId, "Personel");
        var mevcut = Db.PersonelSurecAdimlari.Where(x => x.PersonelId == personelId && x.Tur == tur)
            .OrderBy(x => x.Sira).ToList();
        if (mevcut.Count > 0) return mevcut;
        // Sira numbers start at 1 in template order. With five template steps, the zimmet step
        // gets 6 and the erisim step gets 7.
        var s = 0;
        foreach (var m in Sablon(tur))
            Db.PersonelSurecAdimlari.Add(new PersonelSurecAdim { PersonelId = personelId, Tur = tur, Sira = ++s, Metin = m });
        // Offboarding always ends with the two system steps. Their Sistem keys "zimmet" and
        // "erisim" drive the special checks in AdimTamamla.
        if (tur == SurecTuru.Ayrilis)
        {
            Db.PersonelSurecAdimlari.Add(new PersonelSurecAdim { PersonelId = personelId, Tur = tur, Sira = ++s,
                Metin = "Zimmetteki makine / demirbaşlar iade alındı", Sistem = "zimmet" });
            Db.PersonelSurecAdimlari.Add(new PersonelSurecAdim { PersonelId = personelId, Tur = tur, Sira = ++s,
                Metin = "Program erişimi kapatıldı (kullanıcı pasif)", Sistem = "erisim" });
        }
        Db.Kaydet("personel.surec", "Personel", personelId.ToString(), tur == SurecTuru.IseGiris ? "işe giriş listesi başladı" : "ayrılış listesi başladı");
        Db.SaveChanges();
        // The steps are read again after saving so the caller receives them with their database
        // Ids, in Sira order.
        return Db.PersonelSurecAdimlari.Where(x => x.PersonelId == personelId && x.Tur == tur).OrderBy(x => x.Sira).ToList();
    }

    /// <summary>Adımı işaretle. Erişim adımı: açık görev yoksa kullanıcı pasif yapılır;
    /// zimmet adımı: açık zimmet varsa reddeder. Sistem adımı geri alınamaz.</summary>
    public void AdimTamamla(int adimId, bool bitti = true)
    {
        Yaz();
        var a = Bul<PersonelSurecAdim>(adimId, "Adım");
        // The equipment-return step can be ticked only when the person has no equipment record
        // with an empty Bitis. Unticking needs no check here.
        if (a.Sistem == "zimmet" && bitti)
        {
            var acik = Db.Zimmetler.Count(x => x.PersonelId == a.PersonelId && x.Bitis == null);
            if (acik > 0) throw Hata($"Personelde {acik} açık zimmet var; önce Teslim / iade masasından iade alın.");
        }
        if (a.Sistem == "erisim" && bitti)
        {
            // Closing access needs a linked user account. With no link, or when the user is
            // already inactive, the step is simply marked done.
            var ph = Db.PersonelHesaplari.AsNoTracking().FirstOrDefault(x => x.PersonelId == a.PersonelId);
            if (ph != null)
            {
                var k = Db.Kullanicilar.AsNoTracking().FirstOrDefault(x => x.Id == ph.KullaniciId);
                if (k != null && k.Aktif)
                {
                    // Tasks that are neither completed nor cancelled block deactivation, so work
                    // is not left on an inactive user.
                    var bag = Db.Gorevler.Count(x => x.AtananId == k.Id
                        && x.Durum != GorevDurumu.Tamamlandi && x.Durum != GorevDurumu.Iptal);
                    if (bag > 0) throw Hata($"{k.AdSoyad} üzerinde {bag} açık görev var; önce Görevler › İş devri ile devredin.");
                    // Deactivates the user and passes the current role id unchanged.
                    new KullaniciServisi(Db, O).Guncelle(k.Id, k.RolId, false);
                }
            }
        }
        // Checked after the ticking branches. Those run only when bitti is true, so this applies
        // only to unticking a step with a non-empty Sistem key.
        if (a.Sistem != "" && !bitti)
            throw Hata("Sistem adımı geri alınamaz.");
        a.Bitti = bitti;
        // Unticking clears the completion time and the name of the user who completed it.
        a.BitisZamani = bitti ? Simdi : null;
        a.Yapan = bitti ? O.Kullanici.AdSoyad : "";
        Db.SaveChanges();
    }

    public List<(Personel P, SurecTuru Tur, int Tamam, int Toplam)> AcikSurecler()
    {
        Gor();
        // Groups all steps in memory by (person, process type) and keeps only groups with at least
        // one unfinished step, so a fully completed checklist drops off the list.
        var grup = Db.PersonelSurecAdimlari.AsNoTracking().ToList()
            .GroupBy(x => (x.PersonelId, x.Tur)).Where(g => g.Any(x => !x.Bitti)).ToList();
        var kim = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id);
        // Groups whose person row is missing are skipped. Example: seven steps with five done
        // yields (person, type, 5, 7).
        return grup.Where(g => kim.ContainsKey(g.Key.PersonelId))
            .Select(g => (kim[g.Key.PersonelId], g.Key.Tur, g.Count(x => x.Bitti), g.Count()))
            .ToList();
    }

    public List<PersonelSurecAdim> Adimlar(int personelId, SurecTuru tur)
    {
        Gor();
        return Db.PersonelSurecAdimlari.AsNoTracking().Where(x => x.PersonelId == personelId && x.Tur == tur).OrderBy(x => x.Sira).ToList();
    }

    // ---- Duyurular ---------------------------------------------------------

    public Duyuru DuyuruYayinla(Duyuru d)
    {
        // Either the personnel write right or user administration is enough. YazGenel then adds
        // the licence check.
        if (!Ik && !O.Var("kullanici.yonet")) throw Hata("Duyuru yayınlamak için personel yazma ya da kullanıcı yönetimi yetkisi gerekir.");
        YazGenel();
        if (string.IsNullOrWhiteSpace(d.Baslik) || string.IsNullOrWhiteSpace(d.Metin))
            throw Hata("Başlık ve metin zorunlu.");
        // Publisher and time are set only when the announcement is created, so editing keeps the
        // original author and timestamp.
        var x = d.Id != 0 ? Bul<Duyuru>(d.Id, "Duyuru") : Db.Duyurular.Add(new Duyuru { Zaman = Simdi, Yayinlayan = O.Kullanici.AdSoyad }).Entity;
        x.Baslik = Temiz(d.Baslik, 200); x.Metin = Temiz(d.Metin, 8000); x.OnayGerekli = d.OnayGerekli;
        x.Departman = Temiz(d.Departman, 60); x.Bitis = d.Bitis; x.Aktif = d.Aktif;
        Db.SaveChanges();
        return x;
    }

    /// <summary>Bir duyurunun gidebildiği kullanıcılar: aktif ve hedef departman boşsa
    /// hepsi, değilse o departmandaki bağlı kullanıcılar.</summary>
    List<Kullanici> Hedef(Duyuru d)
    {
        // An empty Departman targets every active user. Otherwise the target is only active users
        // whose linked personnel card is in that department.
        var hepsi = Db.Kullanicilar.AsNoTracking().Where(x => x.Aktif).ToList();
        if (d.Departman == "") return hepsi;
        var dep = Db.Personeller.AsNoTracking().Where(x => x.Departman == d.Departman).Select(x => x.Id).ToHashSet();
        var bag = Db.PersonelHesaplari.AsNoTracking().ToList().Where(x => dep.Contains(x.PersonelId)).Select(x => x.KullaniciId).ToHashSet();
        return hepsi.Where(x => bag.Contains(x.Id)).ToList();
    }

    public List<DuyuruDurum> Duyurular(bool hepsi = false)
    {
        var bugun = Bugun;
        var ben = O.Kullanici.Id;
        // Managers (personnel writers or user administrators) can list inactive and expired
        // announcements with hepsi and can see who has not read each one.
        var yon = Ik || O.Var("kullanici.yonet");
        // Without the manager listing, only active announcements are shown whose Bitis is empty or
        // falls today or later. The 300 newest are kept.
        var liste = Db.Duyurular.AsNoTracking()
            .Where(x => (hepsi && yon) || (x.Aktif && (x.Bitis == null || x.Bitis >= bugun)))
            .OrderByDescending(x => x.Zaman).Take(300).ToList();
        var okumalari = Db.DuyuruOkumalari.AsNoTracking().ToList().GroupBy(x => x.DuyuruId)
            .ToDictionary(x => x.Key, x => x.Select(y => y.KullaniciId).ToHashSet());
        var sonuc = new List<DuyuruDurum>();
        foreach (var d in liste)
        {
            var hedef = Hedef(d);
            // Non-managers skip announcements they are not targeted by. Managers see all of them,
            // targeted or not.
            if (!yon && hedef.All(x => x.Id != ben)) continue;
            var o = okumalari.GetValueOrDefault(d.Id) ?? [];
            // Read count and target size use only targeted users, so reads by non-targeted users
            // do not raise the count. The list of unread names is filled only for managers.
            sonuc.Add(new DuyuruDurum(d, o.Contains(ben), hedef.Count(x => o.Contains(x.Id)), hedef.Count,
                yon ? hedef.Where(x => !o.Contains(x.Id)).Select(x => x.AdSoyad).OrderBy(x => x).ToList() : []));
        }
        return sonuc;
    }

    /// <summary>
    /// Marks the announcement read for the current user once; a second call finds the existing row
    /// and returns without writing.
    /// </summary>
    public void Okudum(int duyuruId)
    {
        var d = Bul<Duyuru>(duyuruId, "Duyuru");
        if (Db.DuyuruOkumalari.Any(x => x.DuyuruId == d.Id && x.KullaniciId == O.Kullanici.Id)) return;
        Db.DuyuruOkumalari.Add(new DuyuruOkuma { DuyuruId = d.Id, KullaniciId = O.Kullanici.Id, Zaman = Simdi });
        Db.SaveChanges();
    }

    /// <summary>Kullanıcının okunmamış, onay gerektiren duyuru sayısı.</summary>
    public int OkunmamisOnayli() => Duyurular().Count(x => x.Duyuru.OnayGerekli && !x.Okudum
        && Hedef(x.Duyuru).Any(k => k.Id == O.Kullanici.Id));

    // ---- Merkezi bilgi bankası ---------------------------------------------

    public BilgiMakale MakaleKaydet(BilgiMakale m)
    {
        if (!Ik && !O.Var("kullanici.yonet")) throw Hata("Bilgi bankasına yazmak için personel yazma ya da kullanıcı yönetimi yetkisi gerekir.");
        YazGenel();
        if (string.IsNullOrWhiteSpace(m.Baslik) || string.IsNullOrWhiteSpace(m.Metin))
            throw Hata("Başlık ve metin zorunlu.");
        // New articles start at version 0, so the increment below gives 1 on the first save; each
        // later edit adds one.
        var d = m.Id != 0 ? Bul<BilgiMakale>(m.Id, "Makale") : Db.BilgiMakaleleri.Add(new BilgiMakale { Surum = 0 }).Entity;
        d.Baslik = Temiz(m.Baslik, 200); d.Kategori = Temiz(m.Kategori, 60); d.Metin = Temiz(m.Metin, 30000);
        d.Etiketler = Temiz(m.Etiketler, 300); d.Aktif = m.Aktif;
        d.Surum += 1; d.Guncelleme = Simdi; d.Guncelleyen = O.Kullanici.AdSoyad;
        Db.SaveChanges();
        return d;
    }

    /// <summary>Arama: başlık > etiket > metin ağırlık sırasıyla, küçük-büyük harf
    /// duyarsız (Türkçe kültür).</summary>
    public List<BilgiMakale> Makaleler(string? ara = null, string? kategori = null)
    {
        // Inactive articles never appear, and a category filter is an exact match on Kategori.
        var liste = Db.BilgiMakaleleri.AsNoTracking().Where(x => x.Aktif && (kategori == null || x.Kategori == kategori)).ToList();
        if (string.IsNullOrWhiteSpace(ara))
            return liste.OrderBy(x => x.Kategori).ThenBy(x => x.Baslik).ToList();
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        // Lowercasing uses Turkish rules, where "I" becomes "ı" and "İ" becomes "i". For example,
        // searching "IŞIK" becomes "ışık" and matches a title containing "Işık".
        var a = ara.Trim().ToLower(tr);
        return liste
            .Select(x => (X: x, Puan: x.Baslik.ToLower(tr).Contains(a) ? 0 : x.Etiketler.ToLower(tr).Contains(a) ? 1 : x.Metin.ToLower(tr).Contains(a) ? 2 : 9))
            .Where(x => x.Puan < 9)
            .OrderBy(x => x.Puan).ThenBy(x => x.X.Baslik)
            .Select(x => x.X).ToList();
    }

    // ---- Vardiya / devir planı ---------------------------------------------

    public VardiyaTanimi VardiyaKaydet(VardiyaTanimi v)
    {
        Yaz();
        if (string.IsNullOrWhiteSpace(v.Ad)) throw Hata("Vardiya adını yazın.");
        // Only equal start and end times are rejected; an end time earlier than the start time is
        // accepted.
        if (v.Baslangic == v.Bitis) throw Hata("Başlangıç ve bitiş aynı olamaz.");
        var d = v.Id == 0 ? Db.VardiyaTanimlari.Add(new VardiyaTanimi()).Entity : Bul<VardiyaTanimi>(v.Id, "Vardiya");
        d.Ad = Temiz(v.Ad, 40); d.Baslangic = v.Baslangic; d.Bitis = v.Bitis; d.Aktif = v.Aktif;
        Db.SaveChanges();
        return d;
    }

    /// <summary>Tek gün-tek kişi atama. Ayrılmış ya da izinli güne atanmaz.</summary>
    public void VardiyaAta(int personelId, DateOnly tarih, int? vardiyaId)
    {
        Yaz();
        var p = Bul<Personel>(personelId, "Personel");
        var mevcut = Db.VardiyaAtamalari.FirstOrDefault(x => x.PersonelId == personelId && x.Tarih == tarih);
        // A null shift id removes the day's assignment. This runs before the departure and leave
        // checks, so clearing is always possible.
        if (vardiyaId is not { } v)
        {
            if (mevcut != null) { Db.VardiyaAtamalari.Remove(mevcut); Db.SaveChanges(); }
            return;
        }
        Bul<VardiyaTanimi>(v, "Vardiya");
        // A person counts as departed by status, or when their exit date falls before the target
        // day. Working on the exit day itself is still allowed.
        if (p.Durum == PersonelDurumu.Ayrildi || p.CikisTarihi is { } c && c < tarih)
            throw Hata(p.AdSoyad + " ayrılmış; vardiya atanamaz.");
        // Leave matches inclusively: a leave whose start and end both equal the target day blocks
        // it.
        if (Db.Izinler.Any(x => x.PersonelId == personelId && x.Baslangic <= tarih && x.Bitis >= tarih))
            throw Hata(p.AdSoyad + " " + Tarih.Yaz(tarih) + " günü izinli.");
        // There is at most one assignment per person per day: an existing row has its shift
        // replaced instead of a second row being added.
        if (mevcut == null) Db.VardiyaAtamalari.Add(new VardiyaAtama { PersonelId = personelId, Tarih = tarih, VardiyaId = v });
        else mevcut.VardiyaId = v;
        Db.SaveChanges();
    }

    /// <summary>Bir haftayı sonraki haftalara kopyalar. Çakışan (kişi,gün) atlanır.</summary>
    public int HaftayiKopyala(DateOnly kaynakPazartesi, int hafta)
    {
        Yaz();
        // Copies the seven days from the given Monday through Monday+6. For week k each assignment
        // moves by 7·k days, so hafta=2 copies a Wednesday shift to the next two Wednesdays.
        if (hafta < 1 || hafta > 12) throw Hata("1–12 hafta kopyalanabilir.");
        var kaynak = Db.VardiyaAtamalari.AsNoTracking()
            .Where(x => x.Tarih >= kaynakPazartesi && x.Tarih <= kaynakPazartesi.AddDays(6)).ToList();
        var n = 0;
        for (var k = 1; k <= hafta; k++)
            foreach (var a in kaynak)
            {
                var t = a.Tarih.AddDays(7 * k);
                // Days that already have an assignment are left as they are, so copying never
                // overwrites a plan.
                if (Db.VardiyaAtamalari.Any(x => x.PersonelId == a.PersonelId && x.Tarih == t)) continue;
                // Each copy goes through VardiyaAta, so it gets the departure and leave checks and
                // its own save. Rule failures are caught and skipped, and n counts only successful
                // copies.
                try { VardiyaAta(a.PersonelId, t, a.VardiyaId); n++; }
                catch (WelvoLia.Core.Ortak.IsKuraliHatasi) { /* ayrılmış / izinli — atla */ }
            }
        return n;
    }

    public List<VardiyaGun> VardiyaPlani(DateOnly bas, DateOnly bit, int? personelId = null)
    {
        // Reading one's own plan needs no read permission; a request for everyone or for another
        // person runs Gor.
        if (personelId is null || personelId != BenimPersonelim()) Gor();   // kendi planını okumak serbest
        var v = Db.VardiyaTanimlari.AsNoTracking().ToDictionary(x => x.Id);
        var p = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        // Loads only leaves that overlap the requested range, then flags each assignment day that
        // falls inside a leave for the same person.
        var izin = Db.Izinler.AsNoTracking().Where(x => x.Baslangic <= bit && x.Bitis >= bas).ToList();
        return Db.VardiyaAtamalari.AsNoTracking()
            .Where(x => x.Tarih >= bas && x.Tarih <= bit && (personelId == null || x.PersonelId == personelId))
            .ToList()
            .Select(a =>
            {
                var t = v.GetValueOrDefault(a.VardiyaId);
                // A missing person or shift shows "?", and a missing shift also leaves the time
                // range empty. Times are formatted as HH:mm.
                return new VardiyaGun(a.Tarih, a.PersonelId, p.GetValueOrDefault(a.PersonelId, "?"),
                    t?.Ad ?? "?", t == null ? "" : $"{t.Baslangic:HH\\:mm}–{t.Bitis:HH\\:mm}",
                    izin.Any(i => i.PersonelId == a.PersonelId && i.Baslangic <= a.Tarih && i.Bitis >= a.Tarih));
            })
            .OrderBy(x => x.Tarih).ThenBy(x => x.Vardiya).ThenBy(x => x.Personel)
            .ToList();
    }

    // ---- Çalışan self-servisi ----------------------------------------------

    /// <summary>Girişli kullanıcının bağlı olduğu personel; bağlı değilse hata verir.</summary>
    int BenimZorunlu() => BenimPersonelim() is { } pid ? pid
        : throw Hata("Kullanıcınız bir personel kartına bağlı değil. Organizasyon › Personel hesabı bağlantısından bağlanmalı.");

    public BenimKartim Kartim()
    {
        // Throws when the current user is not linked to a personnel card, so every section below
        // belongs to one employee.
        var pid = BenimZorunlu();
        var bugun = Bugun;
        var p = Db.Personeller.AsNoTracking().First(x => x.Id == pid);
        var yet = Db.Yetkinlikler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var eg = Db.Egitimler.AsNoTracking().ToDictionary(x => x.Id);
        // The card shows up to 50 leaves and 50 requests, certificates by end date, non-zero skill
        // levels, a 14-day shift plan (today through today+13), trainings newest first and the
        // count of unread visible announcements.
        return new BenimKartim(
            p,
            Db.Izinler.AsNoTracking().Where(x => x.PersonelId == pid).OrderByDescending(x => x.Baslangic).Take(50).ToList(),
            Db.IzinTalepleri.AsNoTracking().Where(x => x.PersonelId == pid).OrderByDescending(x => x.Id).Take(50).ToList(),
            Db.Sertifikalar.AsNoTracking().Where(x => x.PersonelId == pid).OrderBy(x => x.Bitis).ToList(),
            Db.PersonelYetkinlikleri.AsNoTracking().Where(x => x.PersonelId == pid && x.Seviye > 0).ToList().Select(x => (yet.GetValueOrDefault(x.YetkinlikId, "?"), x.Seviye)).ToList(),
            VardiyaPlani(bugun, bugun.AddDays(13), pid),
            Db.EgitimKatilimlari.AsNoTracking().Where(x => x.PersonelId == pid).ToList()
                .Where(x => eg.ContainsKey(x.EgitimId)).Select(x => (eg[x.EgitimId].Ad, eg[x.EgitimId].Tarih, x.Katildi)).OrderByDescending(x => x.Tarih).ToList(),
            Duyurular().Count(x => !x.Okudum));
    }

    public IzinTalebi IzinTalepEt(string tur, DateOnly bas, DateOnly bit, string aciklama)
    {
        // Self-service needs only a writable licence, and the request is always for the caller's
        // own card.
        YazGenel();
        var pid = BenimZorunlu();
        if (bit < bas) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // Requests starting more than 30 days before today are rejected; older leave has to be
        // entered by a personnel officer.
        if (bas < Bugun.AddDays(-30)) throw Hata("30 günden eski tarihe talep açılamaz; personel yetkilisine başvurun.");
        // Ranges overlap when each starts on or before the other's end. Example: a pending day
        // 10–12 and a new day 12–15 overlap, since 10 ≤ 15 and 12 ≥ 12.
        if (Db.IzinTalepleri.Any(x => x.PersonelId == pid && x.Durum == IzinTalepDurumu.Bekliyor && x.Baslangic <= bit && x.Bitis >= bas))
            throw Hata("Bu tarihlerle çakışan bekleyen talebiniz var.");
        if (Db.Izinler.Any(x => x.PersonelId == pid && x.Baslangic <= bit && x.Bitis >= bas))
            throw Hata("Bu tarihlerde zaten izin kaydınız var.");
        // An empty leave type after cleaning defaults to "Yıllık izin".
        var r = Db.IzinTalepleri.Add(new IzinTalebi
        {
            PersonelId = pid, Tur = Temiz(tur, 60) is { Length: > 0 } tt ? tt : "Yıllık izin",
            Baslangic = bas, Bitis = bit, Aciklama = Temiz(aciklama, 500), Zaman = Simdi
        }).Entity;
        var ad = Db.Personeller.AsNoTracking().Where(x => x.Id == pid).Select(x => x.AdSoyad).First();
        // The first save assigns r.Id, which the notification key needs; the second save stores
        // whatever Bildir added.
        Db.SaveChanges();
        Bildir($"izin-talep:{r.Id}", "gorev", "İzin talebi: " + ad,
            $"{r.Tur} {Tarih.Yaz(bas)} – {Tarih.Yaz(bit)}");
        Db.SaveChanges();
        return r;
    }

    public void TalebiGeriCek(int id)
    {
        YazGenel();
        var r = Bul<IzinTalebi>(id, "Talep");
        // A user with no linked card gets null here, which never equals the request's person, so
        // they cannot withdraw any request.
        if (r.PersonelId != BenimPersonelim()) throw Hata("Yalnız kendi talebinizi geri çekebilirsiniz.");
        if (r.Durum != IzinTalepDurumu.Bekliyor) throw Hata("Yalnız bekleyen talep geri çekilir.");
        r.Durum = IzinTalepDurumu.GeriCekildi;
        Db.SaveChanges();
    }

    public void TalepKarar(int id, bool onay, string not = "")
    {
        Yaz();
        // The checks, the leave record, the status change, the notification and the audit entry
        // all run inside one Db.Islem call.
        Db.Islem(() =>
        {
            var t = Bul<IzinTalebi>(id, "Talep");
            if (t.Durum != IzinTalepDurumu.Bekliyor) throw Hata("Talep zaten sonuçlandı.");
            // Approvers cannot decide on their own request, even when they hold the personnel
            // write right.
            if (t.PersonelId == BenimPersonelim()) throw Hata("Kendi izin talebinizi onaylayamazsınız.");
            // A rejection needs a reason of at least three characters after cleaning; approvals
            // accept an empty note.
            if (!onay && Temiz(not, 300).Length < 3) throw Hata("Ret nedenini yazın.");
            // Approval creates the actual leave record through PersonelServisi.IzinKaydet and
            // links its Id back to the request.
            if (onay)
                t.IzinId = new PersonelServisi(Db, O).IzinKaydet(new PersonelIzin
                {
                    PersonelId = t.PersonelId, Tur = t.Tur, Baslangic = t.Baslangic, Bitis = t.Bitis,
                    Aciklama = "Self-servis talep: " + t.Aciklama
                }).Id;
            t.Durum = onay ? IzinTalepDurumu.Onaylandi : IzinTalepDurumu.Reddedildi;
            t.Karar = Temiz(not, 300);
            t.KararVeren = O.Kullanici.AdSoyad;
            // The employee is notified only when their card is linked to a user account; the audit
            // entry is written either way.
            var hedef = Db.PersonelHesaplari.AsNoTracking().FirstOrDefault(x => x.PersonelId == t.PersonelId);
            if (hedef != null)
                Bildir($"izin-karar:{t.Id}", "bilgi",
                    "İzin talebiniz " + (onay ? "onaylandı" : "reddedildi"),
                    $"{t.Tur} {Tarih.Yaz(t.Baslangic)} – {Tarih.Yaz(t.Bitis)}" + (t.Karar != "" ? " — " + t.Karar : ""));
            Db.Kaydet("izin.talep.karar", "IzinTalebi", t.Id.ToString(), onay ? "onay" : "ret: " + t.Karar);
            Db.SaveChanges();
        });
    }

    public List<(IzinTalebi T, string Kim)> BekleyenTalepler()
    {
        Gor();
        var kim = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        // Pending requests are listed by start date, and unknown people are shown as "?".
        return Db.IzinTalepleri.AsNoTracking().Where(x => x.Durum == IzinTalepDurumu.Bekliyor).OrderBy(x => x.Baslangic).ToList()
            .Select(x => (x, kim.GetValueOrDefault(x.PersonelId, "?"))).ToList();
    }

    // ---- Görev geçmişi (personel kartı zaman çizgisi) ----------------------

    /// <summary>Bir personelin kartında gezdirilebilen geçmiş: işe giriş/ayrılış, görev
    /// (şantiye/birim) atamaları, izinler, eğitimler, sertifikalar, tamamlanan görevler.
    /// En yeniden eskiye.</summary>
    public List<GecmisSatir> GorevGecmisi(int personelId)
    {
        var ak = personelId;
        // Viewing one's own history needs no read permission; any other person's history runs Gor.
        if (ak != BenimPersonelim()) Gor();
        var p = Bul<Personel>(personelId, "Personel");
        var satirlar = new List<GecmisSatir>();
        if (p.GirisTarihi is { } g) satirlar.Add(new(g, "İşe giriş", (p.Departman + " " + p.Gorev).Trim()));
        if (p.CikisTarihi is { } c) satirlar.Add(new(c, "Ayrılış", ""));
        var birimAd = Db.OrgBirimler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var santiyeAd = Db.Santiyeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        foreach (var atama in Db.PersonelAtamalari.AsNoTracking().Where(x => x.PersonelId == personelId).ToList())
        {
            // A site assignment shows the site name and is preferred over a unit; a missing name
            // becomes empty text.
            var yer = atama.SantiyeId is { } s ? santiyeAd.GetValueOrDefault(s, "") : atama.BirimId is { } b ? birimAd.GetValueOrDefault(b, "") : "";
            satirlar.Add(new(atama.Baslangic, "Görev ataması", atama.Gorev + " · " + yer + (atama.Bitis is { } bb ? $" (→ {Tarih.Yaz(bb)})" : " (devam ediyor)")));
        }
        foreach (var iz in Db.Izinler.AsNoTracking().Where(x => x.PersonelId == personelId).ToList())
            satirlar.Add(new(iz.Baslangic, "İzin", $"{iz.Tur} {Tarih.Yaz(iz.Baslangic)} – {Tarih.Yaz(iz.Bitis)}"));
        var egitimler = Db.Egitimler.AsNoTracking().ToDictionary(x => x.Id);
        // Only trainings actually attended appear, dated by the training date.
        foreach (var k in Db.EgitimKatilimlari.AsNoTracking().Where(x => x.PersonelId == personelId && x.Katildi).ToList())
            if (egitimler.TryGetValue(k.EgitimId, out var e)) satirlar.Add(new(e.Tarih, "Eğitim", $"{e.Ad} ({e.Saat:0.#} saat)"));
        foreach (var serti in Db.Sertifikalar.AsNoTracking().Where(x => x.PersonelId == personelId).ToList())
            satirlar.Add(new(serti.Alis ?? serti.Bitis ?? Bugun, "Sertifika", serti.Ad + (serti.Bitis is { } sb ? " (geçerli " + Tarih.Yaz(sb) + ")" : "")));
        var hesap = Db.PersonelHesaplari.AsNoTracking().FirstOrDefault(x => x.PersonelId == personelId);
        // Completed tasks come from the linked user account; up to 200 of the most recent
        // completions are dated by completion time, or by creation time when that is empty.
        if (hesap != null)
            foreach (var gr in Db.Gorevler.AsNoTracking()
                .Where(x => x.AtananId == hesap.KullaniciId && x.Durum == GorevDurumu.Tamamlandi)
                .OrderByDescending(x => x.TamamlanmaZamani).Take(200).ToList())
                satirlar.Add(new(DateOnly.FromDateTime(gr.TamamlanmaZamani ?? gr.OlusturmaZamani), "Görev tamamlandı", gr.No + " " + gr.Baslik));
        // All entries are merged and sorted newest first by date.
        return [.. satirlar.OrderByDescending(x => x.Tarih)];
    }
}
