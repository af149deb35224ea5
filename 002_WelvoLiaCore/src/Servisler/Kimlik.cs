/*
 * Handles user sign-in and user administration against the company database. The static side
 * checks a local e-mail/password login and an in-session password re-check, and creates or
 * refreshes local user rows after a central login. The service class lists and edits users and
 * roles, turns authenticator-based MFA on and off, and queries the action history. Wrong passwords
 * and wrong codes share one counter on the user row: the fifth failure sets a 15-minute lock and
 * resets the counter, and a success clears both. Role or status edits to existing roles and users
 * are written to the server first and restored in memory if that write throws.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Yerel giriş işlemi — kullanıcı bu bilgisayarda internetle bir kez giriş yaptıysa,
/// sonraki girişler internetsiz, kendi şifresiyle olur.</summary>
public static class YerelKimlik
{
    /// <summary>Bir kullanıcının rolünün yetkileri. (Oturum açan kullanıcının yetkileri zaten hazır.)</summary>
    public static HashSet<string> Yetkiler(FirmaDb db, Kullanici k)
    {
        // Reads the role without tracking. A missing role falls back to "" and gives an empty set;
        // a list such as "a, b,,c" gives {a, b, c}.
        var r = db.Roller.AsNoTracking().FirstOrDefault(x => x.Id == k.RolId);
        return (r?.Yetkiler ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
    }

    /// <summary>E-posta + şifre (+ gerekirse MFA kodu). Hatalı girişler kullanıcıyı 15 dk kilitler.</summary>
    public static Kullanici Giris(FirmaDb db, string eposta, string sifre, string? mfaKod,
        AlanSifreleme? sifreleme, ISaat saat)
    {
        // A null address becomes an empty string instead of throwing, and lowercasing lets the
        // lookup below match regardless of letter case.
        eposta = (eposta ?? "").Trim().ToLowerInvariant();
        var k = db.Kullanicilar.FirstOrDefault(x => x.Eposta == eposta);
        // Unknown and inactive users get the same message as a wrong password.
        if (k == null || !k.Aktif) throw new IsKuraliHatasi("E-posta ya da şifre hatalı.");
        // The lock is checked before the password, so a locked account is refused even with the
        // correct password.
        if (k.KilitBitis is { } kb && kb > saat.Simdi)
            throw new IsKuraliHatasi($"Çok fazla hatalı deneme. {kb:HH:mm} sonra tekrar deneyin.");
        // An empty hash means no password was ever stored here; only MerkezGirisi sets it.
        if (k.SifreOzeti == "")
            throw new IsKuraliHatasi("Bu kullanıcı bu bilgisayarda henüz internetle giriş yapmadı. İlk giriş için internet gerekir.");

        // The context's user and clock are set before any SaveChanges below.
        db.Kullanici = (k.Id, k.AdSoyad);
        db.Saat = saat;
        if (!Sifre.Dogrula(sifre, k.SifreOzeti))
        {
            // Example: a counter at 4 plus this failure reaches 5, so the lock ends 15 minutes
            // from now and the counter restarts at 0. The save runs before the throw so the count
            // persists.
            k.HataliDeneme++;
            if (k.HataliDeneme >= 5) { k.KilitBitis = saat.Simdi.AddMinutes(15); k.HataliDeneme = 0; }
            db.SaveChanges();
            throw new IsKuraliHatasi("E-posta ya da şifre hatalı.");
        }
        if (k.MfaAcik)
        {
            // At this point the password was already correct; a missing code is not counted as a
            // failure.
            if (string.IsNullOrWhiteSpace(mfaKod)) throw new MfaGerekli();
            // With no encryption object the secret cannot be read and the login stops here.
            var gizli = sifreleme?.Coz(k.MfaGizli);
            if (gizli == null) throw new IsKuraliHatasi("MFA anahtarı okunamadı.");
            // A wrong authenticator code raises the shared counter and locks the account for 15
            // minutes once it reaches 5, as in the password branch.
            if (!Totp.Dogrula(gizli, mfaKod, saat.Simdi.ToUniversalTime()))
            {
                k.HataliDeneme++;
                if (k.HataliDeneme >= 5) { k.KilitBitis = saat.Simdi.AddMinutes(15); k.HataliDeneme = 0; }
                db.SaveChanges();
                throw new IsKuraliHatasi("Doğrulama kodu hatalı.");
            }
        }
        // A full success clears the counter and any expired lock, and records the login time.
        k.HataliDeneme = 0; k.KilitBitis = null; k.SonGiris = saat.Simdi;
        db.SaveChanges();
        return k;
    }

    /// <summary>Oturumda, kilit ve hata sayacı sayılarak bir şifreyi doğrular.</summary>
    public static bool SifreDogrula(FirmaDb db, Kullanici k, string sifre, ISaat saat)
    {
        // Reloads the tracked row by id, so the counter changes land on the tracked entity; First
        // throws if the id no longer exists.
        var kk = db.Kullanicilar.First(x => x.Id == k.Id);
        if (kk.KilitBitis is { } kb && kb > saat.Simdi)
            throw new IsKuraliHatasi($"Çok fazla hatalı deneme. {kb:HH:mm} sonra tekrar deneyin.");
        if (kk.SifreOzeti == "")
            throw new IsKuraliHatasi("Bu bilgisayarda şifre doğrulaması yapılamıyor; çıkış yapıp şifrenizle giriş yapın.");
        // Unlike Giris, a wrong password returns false instead of throwing, but it still counts
        // towards the lock.
        if (Sifre.Dogrula(sifre, kk.SifreOzeti)) { kk.HataliDeneme = 0; db.SaveChanges(); return true; }
        kk.HataliDeneme++;
        if (kk.HataliDeneme >= 5) { kk.KilitBitis = saat.Simdi.AddMinutes(15); kk.HataliDeneme = 0; }
        db.SaveChanges();
        return false;
    }

    /// <summary>Merkez üzerinden giriş yapan kullanıcının yerel kaydını oluşturur ya da günceller
    /// ve merkez kimliğiyle bağlar.</summary>
    public static Kullanici MerkezGirisi(FirmaDb db, string merkezId, string eposta, string adSoyad,
        string? sifre, string merkezRol, ISaat saat, string rolSablon = "")
    {
        eposta = eposta.Trim().ToLowerInvariant();
        db.Saat = saat;
        // Id 0 because no local session exists yet during this call.
        db.Kullanici = (0, adSoyad); // henüz yerel oturum yok
        var k = db.Kullanicilar.FirstOrDefault(x => x.Eposta == eposta);
        // Evaluated before any insert, so it is true only when the table is empty.
        bool sonilk = !db.Kullanicilar.Any(); // tablo boşsa bu firmanın ilk kullanıcısı
        if (k == null)
        {
            // Yeni kullanıcı: ilk kullanıcı ya da sahip yönetici olur, diğerleri rol şablonuna göre.
            string rolAd = sonilk || merkezRol == "sahip" ? "Firma yöneticisi" : "Salt okunur";
            if (!sonilk && merkezRol != "sahip")
            {
                // An unmatched template name leaves Item1 null, which keeps the read-only role.
                // The administrator template is never granted this way.
                var sablon = Yetki.VarsayilanRoller.FirstOrDefault(x => x.Item1 == rolSablon);
                if (sablon.Item1 != null && sablon.Item1 != "Firma yöneticisi")
                {
                    rolAd = sablon.Item1;
                    // The template role is created on first use and saved at once, so the First
                    // lookup below can find it.
                    if (!db.Roller.Any(r => r.Ad == rolAd))
                    { db.Roller.Add(new Rol { Ad = sablon.Item1, Yetkiler = sablon.Item2, Sistem = true }); db.SaveChanges(); }
                }
            }
            // Throws if the chosen role, for example "Salt okunur", does not exist in Roller.
            var rol = db.Roller.First(r => r.Ad == rolAd);
            k = db.Kullanicilar.Add(new Kullanici { Eposta = eposta, RolId = rol.Id }).Entity;
            // Every new user except the company's first one raises a notification for
            // administrators.
            if (!sonilk) db.Bildirimler.Add(new Bildirim { Zaman = saat.Simdi, Tur = "bilgi", Anahtar = "yenikullanici:" + eposta, Baslik = "Yeni kullanıcı", Metin = $"{adSoyad} ({eposta}) firmaya giriş yaptı; rolü \"{rolAd}\". Gerekirse Ayarlar › Kullanıcılar'dan değiştirin." });
        }
        // A row deactivated locally blocks central login, both for existing and new rows.
        if (!k.Aktif)
            throw new IsKuraliHatasi("Bu kullanıcı firma yöneticisi tarafından pasifleştirilmiş.");
        k.MerkezId = merkezId; k.AdSoyad = adSoyad;
        k.HataliDeneme = 0; k.KilitBitis = null; k.SonGiris = saat.Simdi;
        // Without a password the old hash stays, so a new user created here still cannot log in
        // offline.
        if (!string.IsNullOrEmpty(sifre)) k.SifreOzeti = Sifre.Ozet(sifre);
        // Merkezde sahip olan kullanıcı firma yöneticisi olur
        if (merkezRol == "sahip") k.RolId = db.Roller.First(r => r.Ad == "Firma yöneticisi").Id;
        db.SaveChanges();
        return k;
    }
}

/// <summary>
/// Thrown by Giris when the password is right but no authenticator code was supplied.
/// </summary>
public sealed class MfaGerekli : IsKuraliHatasi { public MfaGerekli() : base("Doğrulama uygulamasındaki 6 haneli kodu girin.") { } }
/// <summary>Ayarlar → Kullanıcılar/Roller/MFA/İşlem Geçmişi.</summary>
public sealed class KullaniciServisi : ServisTemeli
{
    public KullaniciServisi(FirmaDb db, Oturum o) : base(db, o) { }

    public List<Kullanici> Liste() { O.Genel("kullanici.yonet"); return Db.Kullanicilar.AsNoTracking().OrderBy(x => x.AdSoyad).ToList(); }
    public List<Rol> Roller() => Db.Roller.AsNoTracking().OrderBy(x => x.Id).ToList();
    /// <summary>
    /// An unknown role id yields an empty string.
    /// </summary>
    public string RolAdi(int rolId) => Db.Roller.AsNoTracking().Where(x => x.Id == rolId).Select(x => x.Ad).FirstOrDefault() ?? "";

    /// <summary>Davet edilmiş ama henüz merkez hesabıyla hiç girmemiş kullanıcı.</summary>
    public bool BekleyenDavetMi(Kullanici k) => k.MerkezId == "";

    public Kullanici Ekle(string eposta, string adSoyad, int rolId)
    {
        O.GenelYaz("kullanici.yonet");
        eposta = Temiz(eposta, 190).ToLowerInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(eposta, @"^[^\s@]+@[^\s@]+\.[a-z]{2,}$")) throw Hata("Geçerli bir e-posta yazın.");
        if (Db.Kullanicilar.Any(x => x.Eposta == eposta)) throw Hata("Bu e-posta zaten kullanıcı.");
        // A limit of 0 or missing licence content means no limit; only active users count.
        var sinir = O.Lisans.Icerik?.KullaniciSinir ?? 0;
        if (sinir > 0 && Db.Kullanicilar.Count(x => x.Aktif) >= sinir) throw Hata($"Lisanstaki kullanıcı sınırına ({sinir}) ulaşıldı.");
        Bul<Rol>(rolId, "Rol");
        // No password hash is set here, so the user must first log in centrally.
        var k = Db.Kullanicilar.Add(new Kullanici { Eposta = eposta, AdSoyad = Temiz(adSoyad, 120), RolId = rolId }).Entity;
        Db.SaveChanges();
        return k;
    }

    public void Guncelle(int kullaniciId, int rolId, bool aktif)
    {
        O.GenelYaz("kullanici.yonet");
        var k = Bul<Kullanici>(kullaniciId, "Kullanıcı");
        Bul<Rol>(rolId, "Rol");
        // Editing yourself is allowed only when both role and active status stay the same.
        if (k.Id == O.Kullanici.Id && (!aktif || rolId != k.RolId)) throw Hata("Kendi rolünüzü / durumunuzu değiştiremezsiniz.");
        // Firmada en az bir aktif yönetici kalmalı.
        var yonetici = Db.Roller.First(r => r.Ad == "Firma yöneticisi").Id;
        // Example: with one active administrator, demoting or deactivating that person is refused.
        if (k.RolId == yonetici && (rolId != yonetici || !aktif) && Db.Kullanicilar.Count(x => x.RolId == yonetici && x.Aktif) <= 1)
            throw Hata("Firmada en az bir aktif yönetici kalmalı.");
        // Only reactivation counts against the licence limit.
        if (aktif && !k.Aktif)
        {
            var sinir = O.Lisans.Icerik?.KullaniciSinir ?? 0;
            if (sinir > 0 && Db.Kullanicilar.Count(x => x.Aktif) >= sinir) throw Hata($"Lisanstaki kullanıcı sınırına ({sinir}) ulaşıldı.");
        }
        if (k.RolId != rolId || k.Aktif != aktif)
            KritikOnayServisi.GerekirseTalepEt(Db, O, "kullanici.guncelle",
                $"{k.AdSoyad}: rol {Db.Roller.AsNoTracking().First(r => r.Id == k.RolId).Ad} → {Db.Roller.AsNoTracking().First(r => r.Id == rolId).Ad}, {(aktif ? "aktif" : "pasif")}",
                new Dictionary<string, string> { ["id"] = kullaniciId.ToString(), ["rol"] = rolId.ToString(), ["aktif"] = aktif ? "1" : "0" }, false, 0L);
        // Önce sunucuya yazılır; olmazsa eski değerler geri alınır.
        int eskiRol = k.RolId; bool eskiAktif = k.Aktif;
        k.RolId = rolId; k.Aktif = aktif;
        // The new values are set in memory for the server write. If it throws, they are restored
        // and the exception rethrown, so SaveChanges never runs.
        try { Altyapi.YetkiGecisi.SunucuyaYaz(Db, O, [k]); }
        catch { k.RolId = eskiRol; k.Aktif = eskiAktif; throw; }
        Db.SaveChanges();
    }

    public Rol RolKaydet(Rol r)
    {
        O.GenelYaz("kullanici.yonet");
        if (string.IsNullOrWhiteSpace(r.Ad)) throw Hata("Rol adını yazın.");
        // Unknown codes are dropped silently and duplicates removed; "*" is also accepted.
        var gecerli = Yetki.Liste.Select(x => x.Kod).Append("*").ToHashSet();
        var yetkiler = r.Yetkiler.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(gecerli.Contains).Distinct().ToList();
        var g = r.Id == 0 ? Db.Roller.Add(new Rol()).Entity : Bul<Rol>(r.Id, "Rol");
        // Only the system administrator role is locked; a non-system role with that name stays
        // editable.
        if (g.Ad == "Firma yöneticisi" && g.Sistem) throw Hata("Firma yöneticisi rolü değiştirilemez.");
        string eskiAd = g.Ad, eskiYet = g.Yetkiler;
        g.Ad = Temiz(r.Ad, 60); g.Yetkiler = string.Join(',', yetkiler);
        // New roles skip the server write because no user can hold them yet.
        if (g.Id != 0)
            try { Altyapi.YetkiGecisi.SunucuyaYaz(Db, O, Db.Kullanicilar.Where(x => x.RolId == g.Id).ToList()); }
            catch { g.Ad = eskiAd; g.Yetkiler = eskiYet; throw; }
        Db.SaveChanges();
        return g;
    }

    /// <summary>1. adım: yeni gizli (henüz etkin değil) + OTP URI'si.</summary>
    public (string gizli, string uri) MfaBaslat()
    { var g = Totp.YeniGizli(); return (g, Totp.Uri(g, O.Kullanici.Eposta)); }

    /// <summary>2. adım: kodu doğrula, doğruysa kaydet + MFA'yı aç.</summary>
    public void MfaEtkinlestir(string gizli, string kod)
    {
        // The secret from MfaBaslat is not stored; the caller must pass it back, and nothing
        // changes until a valid code proves the app is set up.
        if (!Totp.Dogrula(gizli, kod, Simdi.ToUniversalTime())) throw Hata("Kod doğrulanamadı. Uygulamadaki güncel kodu girin.");
        // The secret is stored encrypted, so without the data key the method stops before any
        // change.
        var secret = O.Sifreleme ?? throw Hata("Veri anahtarı açık değil.");
        var k = Bul<Kullanici>(O.Kullanici.Id, "Kullanıcı");
        k.MfaGizli = secret.Sifrele(gizli); k.MfaAcik = true;
        Db.SaveChanges();
    }

    public void MfaKapat(string kod)
    {
        var k = Bul<Kullanici>(O.Kullanici.Id, "Kullanıcı");
        // Turning MFA off when it is already off does nothing, and otherwise a current code is
        // required.
        if (!k.MfaAcik) return;
        if (!Totp.Dogrula(O.Sifreleme!.Coz(k.MfaGizli), kod, Simdi.ToUniversalTime())) throw Hata("Kod hatalı.");
        k.MfaAcik = false; k.MfaGizli = ""; Db.SaveChanges();
    }

    public List<IslemKaydi> IslemGecmisi(DateOnly? bas, DateOnly? bit, string? ara)
    {
        O.Genel("islem.gecmis");
        var q = Db.IslemKayitlari.AsNoTracking().AsQueryable();
        // Both bounds are inclusive: the end date runs to the last instant of that day.
        if (bas != null) { var t = bas.Value.ToDateTime(TimeOnly.MinValue); q = q.Where(x => x.Zaman >= t); }
        if (bit != null) { var t = bit.Value.ToDateTime(TimeOnly.MaxValue); q = q.Where(x => x.Zaman <= t); }
        // Matches substrings in entity, user name, action or description, or an exact record id.
        if (!string.IsNullOrWhiteSpace(ara)) q = q.Where(x => x.Varlik.Contains(ara) || x.KullaniciAd.Contains(ara) || x.Islem.Contains(ara) || x.Aciklama.Contains(ara) || x.KayitId == ara);
        // Newest first by id, capped at 5000 rows.
        return q.OrderByDescending(x => x.Id).Take(5000).ToList();
    }
}
