/*
 * Signs a user in through a central server, keeps or clears a remembered-login token, checks the
 * per-company license, and opens the company database with optional data sharing. CevrimiciGiris
 * or HatirlananGiris produce a central result that GirisIsle stores: it pins the license key,
 * writes company tokens and a clock trace, and keeps the result in SonMerkezGirisi. FirmaAc then
 * reads that state: it checks the license, chooses a sync mode, takes the data key from the sync
 * server or the local store, opens the database, attaches a syncer and authenticates the user
 * through Giris. SenkronHttp sends blocking HTTP calls and turns network failures into
 * BaglantiHatasi. The rest loads embedded release notes and defines JSON shapes.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using System.Text.Json.Serialization;

namespace WelvoLia.Core.Altyapi;

/// <summary>Merkez girişi, hatırlanan oturum, lisans denetimi ve firma veritabanının açılması.</summary>
public sealed class OturumAcici
{
    private readonly FirmaDeposu _depo;
    private readonly MerkezIstemci _merkez;
    private readonly ISaat _saat;
    private readonly string _programSurumu;

    public OturumAcici(FirmaDeposu depo, MerkezIstemci merkez, ISaat saat, string programSurumu)
    {
        _depo = depo;
        _merkez = merkez;
        _saat = saat;
        _programSurumu = programSurumu;
        // Defaults to the machine name and is sent with every central and remembered sign-in;
        // callers may overwrite it beforehand.
        CihazAdi = Environment.MachineName;
        EsitlemeBilgi = "";
        SonMod = EsitlemeModu.Otomatik;
    }

    public MerkezGirisSonuc? SonMerkezGirisi { get; private set; }
    public string CihazAdi { get; set; }
    /// <summary>
    /// Returns the sync server for a company id; a null factory or a null result makes FirmaAc skip
    /// all sync work and use the locally stored data key.
    /// </summary>
    public Func<string, IEsitlemeSunucu?>? EsitlemeFabrika { get; set; }
    public string EsitlemeBilgi { get; private set; }
    /// <summary>
    /// A null result means no choice was made for that company; FirmaAc then uses Otomatik if the
    /// local file already has a shared epoch, otherwise Yerel.
    /// </summary>
    public Func<string, EsitlemeModu?>? ModAl { get; set; }
    /// <summary>
    /// True only when no mode was chosen, no shared local copy exists and a sync server is
    /// available, so the caller can ask which mode to use.
    /// </summary>
    public bool ModSecimiGerekli { get; private set; }
    public EsitlemeModu SonMod { get; private set; }
    /// <summary>
    /// Set to true only by a successful HatirlananGiris; CevrimiciGiris and HatirlaCikis clear it,
    /// and Giris copies it into the session only for online sign-ins.
    /// </summary>
    public bool Hatirlanan { get; private set; }

    public async Task<MerkezGirisSonuc> CevrimiciGiris(string eposta, string sifre, string mfa, CancellationToken ct = default, bool hatirla = false)
    {
        var sonuc = await _merkez.Giris(eposta.Trim().ToLowerInvariant(), sifre, _depo.CihazId(), CihazAdi, _programSurumu, mfa, ct, hatirla);
        if (sonuc.MfaGerekli)
            throw new Servisler.MfaGerekli();
        GirisIsle(sonuc);
        // A token is kept only when remembering was requested and it is longer than 20 characters.
        // In every other case the stored record is deleted, so a normal sign-in also drops an
        // earlier remembered login on this device.
        if (hatirla && sonuc.Hatirla?.Belirtec is { Length: > 20 } belirtec)
            _depo.HatirlaYaz(belirtec, sonuc.Kullanici.Eposta, sonuc.Hatirla!.Bitis);
        else
            _depo.HatirlaSil();
        Hatirlanan = false;
        return sonuc;
    }

    /// <summary>
    /// Shared by both sign-in paths. A missing key throws before anything is written. Companies
    /// sent without a token keep their previously stored token. The recorded UTC time is what
    /// LisansDenetle later passes to the validator as the last seen time.
    /// </summary>
    private void GirisIsle(MerkezGirisSonuc sonuc)
    {
        if (string.IsNullOrWhiteSpace(sonuc.Anahtar))
            throw new BaglantiHatasi("Sunucu lisans anahtarını göndermedi.");
        _depo.AnahtarSabitle(sonuc.Anahtar);
        foreach (var firma in sonuc.Firmalar.Where(f => f.Jeton is not null))
            _depo.JetonYaz(firma.Id, firma.Jeton!);
        _depo.SaatIzi(_saat.Simdi.ToUniversalTime());
        SonMerkezGirisi = sonuc;
    }

    /// <summary>
    /// Null when the store returns no record for the current UTC time.
    /// </summary>
    public string? HatirlananEposta => _depo.HatirlaOku(_saat.Simdi.ToUniversalTime())?.Eposta;

    /// <summary>Kayıtlı belirteçle giriş; sunucuya ulaşılamazsa null döner, belirteç reddedilirse silinir.</summary>
    public async Task<MerkezGirisSonuc?> HatirlananGiris(CancellationToken ct = default)
    {
        var kayit = _depo.HatirlaOku(_saat.Simdi.ToUniversalTime());
        // Without a stored record the server is not contacted at all.
        if (kayit is null)
            return null;
        MerkezGirisSonuc sonuc;
        try
        {
            sonuc = await _merkez.HatirlaGiris(kayit.Belirtec, _depo.CihazId(), CihazAdi, _programSurumu, ct);
        }
        catch (BaglantiHatasi)
        {
            return null;
        }
        catch (IsKuraliHatasi)
        {
            _depo.HatirlaSil();
            throw;
        }
        GirisIsle(sonuc);
        // Set only after GirisIsle has succeeded, so a failed key check leaves the flag unchanged.
        Hatirlanan = true;
        return sonuc;
    }

    /// <summary>Yerel kayıt her durumda silinir; sunucuya bildirilemezse sessizce geçilir.</summary>
    public async Task HatirlaCikis()
    {
        // The record is read before deletion so its token can still be sent. Because the local
        // delete runs first, signing out holds on this device even when the server call fails.
        var kayit = _depo.HatirlaOku(_saat.Simdi.ToUniversalTime());
        _depo.HatirlaSil();
        Hatirlanan = false;
        if (kayit is not null)
        {
            try
            {
                await _merkez.HatirlaCikis(kayit.Belirtec, _depo.CihazId(), default);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Without a pinned key, the result is Yok with an activation message and no token is read.
    /// Otherwise the validator checks the company token against the key, device id, current UTC
    /// time and last recorded time. Only a valid result moves the clock trace forward.
    /// </summary>
    public LisansSonuc LisansDenetle(string firmaId)
    {
        var anahtar = _depo.SabitAnahtar();
        if (anahtar is null)
            return new LisansSonuc(LisansDurumu.Yok, null, "Bu bilgisayar henüz etkinleştirilmedi. İnternete bağlanıp giriş yapın.");
        var sonuc = LisansDogrulayici.Dogrula(_depo.JetonOku(firmaId), anahtar, _depo.CihazId(), _saat.Simdi.ToUniversalTime(), _depo.SonGorulenSaat());
        if (sonuc.Durum == LisansDurumu.Gecerli)
            _depo.SaatIzi(_saat.Simdi.ToUniversalTime());
        return sonuc;
    }

    public AcikFirma FirmaAc(string firmaId, string eposta, string sifre, string mfa, bool cevrimici)
    {
        var lisans = LisansDenetle(firmaId);
        // Askida always blocks opening. Yok and Gecersiz block only when no local database file
        // exists; with a file present the company still opens, for example offline.
        if (lisans.Durum == LisansDurumu.Askida)
            throw new IsKuraliHatasi(lisans.Mesaj);
        if ((lisans.Durum is LisansDurumu.Yok or LisansDurumu.Gecersiz) && !File.Exists(_depo.DbYolu(firmaId)))
            throw new IsKuraliHatasi(lisans.Mesaj);

        EsitlemeBilgi = "";
        var dbYolu = _depo.DbYolu(firmaId);
        var sunucu = EsitlemeFabrika?.Invoke(firmaId);
        var secilen = ModAl is null ? EsitlemeModu.Otomatik : ModAl(firmaId);
        // True when the file exists and carries a non-empty sync epoch, meaning it is already tied
        // to a shared copy.
        var yerelVar = File.Exists(dbYolu) && Esitleyici.YerelEpoch(dbYolu) != "";
        // Example: no choice and no shared copy gives Yerel; no choice with a shared copy gives
        // Otomatik. An explicit choice always wins.
        var mod = secilen ?? (yerelVar ? EsitlemeModu.Otomatik : EsitlemeModu.Yerel);
        ModSecimiGerekli = !secilen.HasValue && !yerelVar && sunucu is not null;
        SonMod = mod;

        var kurulacak = false;
        EsDurum? durum = null;
        // The server status is asked for only online and outside Yerel mode. A connection error
        // leaves the message empty, other rule errors are reported, and in both cases durum stays
        // null.
        if (sunucu is not null && cevrimici && mod != EsitlemeModu.Yerel)
        {
            try
            {
                durum = sunucu.Durum();
            }
            catch (IsKuraliHatasi hata)
            {
                EsitlemeBilgi = hata is BaglantiHatasi ? "" : "Eşitleme şu an kullanılamıyor: " + hata.Message;
            }
        }

        byte[] anahtar;
        if (sunucu is not null && durum is not null)
        {
            // Shared data already set up: the remote key is decoded from base64 and saved locally.
            // When the local epoch differs, Katil joins the shared copy, backing up any older file
            // into the backup folder.
            if (durum.Kuruldu && durum.Anahtar is { Length: > 0 } uzakAnahtar)
            {
                anahtar = Convert.FromBase64String(uzakAnahtar);
                _depo.VeriAnahtariYaz(firmaId, anahtar);
                if (Esitleyici.YerelEpoch(dbYolu) != durum.Epoch)
                {
                    var eskiVardi = File.Exists(dbYolu);
                    Esitleyici.Katil(dbYolu, _saat, sunucu, durum, anahtar, _depo.CihazId(), _depo.YedekKlasoru(firmaId));
                    EsitlemeBilgi = eskiVardi
                        ? "Bu firmanın ortak verileri indirildi. Bu bilgisayardaki eski veriler yedeklendi (Ayarlar › Yedekleme klasöründe 'esitleme-oncesi')."
                        : "Bu firmanın ortak verileri indirildi.";
                }
            }
            else
            {
                // Setup not done yet: opening is refused while another device is setting it up.
                // Otherwise the local key is used and the setup is left for this device to run
                // below.
                if (durum.Kurulum?.BaskaCihaz ?? false)
                    throw new IsKuraliHatasi("Başka bir bilgisayar bu firmanın ortak verisini şu an kuruyor. Birkaç dakika sonra tekrar giriş yapın.");
                anahtar = _depo.VeriAnahtari(firmaId);
                kurulacak = true;
            }
        }
        else
        {
            // Without a status, whether offline, without a server or after an error, the locally
            // stored key is used.
            anahtar = _depo.VeriAnahtari(firmaId);
        }

        var sifreleme = new AlanSifreleme(anahtar);
        var db = Veri.Kurulum.Ac(dbYolu, _saat);
        // Must run after the database opens, because it reads and writes the stored "k2" entry.
        HassasAnahtar(db, sifreleme, durum);

        // An existing shared copy is still attached even when the mode is Yerel, so its pending
        // state is kept rather than dropped.
        if (sunucu is not null && (mod != EsitlemeModu.Yerel || yerelVar))
        {
            // The syncer shares the same key and device id as the database, so both read the same
            // encrypted data.
            var esitleyici = new Esitleyici(db, sunucu, anahtar, _depo.CihazId()) { Mod = mod };
            try
            {
                if (kurulacak)
                {
                    esitleyici.Kur();
                    EsitlemeBilgi = "Eşitleme açıldı: bu firmanın verileri artık bütün bilgisayarlarda ortak.";
                }
                // Only a syncer that reports Kurulu is attached to the database; otherwise
                // db.Esitleme stays null and every later sync step is skipped.
                if (esitleyici.Kurulu)
                {
                    db.Esitleme = esitleyici;
                    try
                    {
                        // A failure while applying permissions is only logged and does not stop
                        // the company from opening.
                        if (esitleyici.YetkiUygula(lisans.Icerik?.Yetki, lisans.Icerik?.KullaniciId ?? ""))
                            SenkronHttp.Teshis?.Invoke("eşitleme: sunucu yetkisi değişti; yerel kopya rolüne göre düzenlendi, kayıtlar yeniden çekilecek");
                    }
                    catch (Exception yetkiHatasi)
                    {
                        SenkronHttp.Teshis?.Invoke("eşitleme yetki uygulama: " + yetkiHatasi.Message);
                    }
                    if (durum is not null && mod == EsitlemeModu.Otomatik)
                    {
                        try
                        {
                            // Queued local changes are sent before pulling. A network failure here
                            // switches to offline mode instead of failing the sign-in.
                            esitleyici.KuyrukGonder();
                            esitleyici.Cek(false);
                        }
                        catch (BaglantiHatasi agHatasi)
                        {
                            esitleyici.CevrimdisiBasla();
                            EsitlemeBilgi = "Eşitleme sunucusuna ulaşılamadı: " + agHatasi.Message + " Kayıtlarınız bu cihazda saklanıyor; bağlantı gelince kendiliğinden gönderilecek.";
                        }
                    }
                    else if (!(durum is not null && kurulacak))
                    {
                        // Reached when there is no status, or the mode is not Otomatik, except
                        // right after this device ran the setup.
                        esitleyici.CevrimdisiBasla();
                    }
                }
            }
            catch (BaglantiHatasi agHatasi)
            {
                // A connection failure anywhere in the sync setup leaves the session local-only. A
                // rule error is absorbed only when a setup was attempted.
                EsitlemeBilgi = "Eşitleme sunucusuna ulaşılamadı (" + agHatasi.Message + "); bu oturum yalnız bu bilgisayarda çalışıyor. Sonraki girişte tekrar denenecek.";
            }
            catch (IsKuraliHatasi kurulumHatasi) when (kurulacak)
            {
                EsitlemeBilgi = "Eşitleme açılamadı: " + kurulumHatasi.Message;
            }
        }

        try
        {
            AcikFirma acik;
            try
            {
                // On EsitlemeCakismasi, and only when a syncer exists, fresh data is pulled and
                // sign-in is tried once more. A pull failure is ignored. A second conflict goes to
                // the outer catch.
                acik = Giris(firmaId, db, eposta, sifre, mfa, cevrimici, lisans, sifreleme, anahtar);
            }
            catch (EsitlemeCakismasi) when (db.Esitleme is not null)
            {
                try
                {
                    db.Esitleme.Cek(false);
                }
                catch (BaglantiHatasi)
                {
                }
                acik = Giris(firmaId, db, eposta, sifre, mfa, cevrimici, lisans, sifreleme, anahtar);
            }
            if (db.Esitleme is { } acikEsitleyici)
            {
                // The lambda reads the license from the opened session each time it runs, not from
                // the local lisans value.
                acikEsitleyici.YetkiKaynagi = () => acik.Oturum.Lisans.Icerik?.Yetki;
                acikEsitleyici.MerkezKullanici = lisans.Icerik?.KullaniciId ?? "";
            }
            if (cevrimici && durum is not null && sunucu is not null && db.Esitleme is { } gecisEsitleyici)
            {
                try
                {
                    // Runs only online with a status and an attached syncer, and passes whether
                    // the central role is "sahip". Trim removes the leading space when the message
                    // was empty, so "" + " " + "X" gives "X".
                    var gecis = YetkiGecisi.Calistir(db, gecisEsitleyici, sunucu, sifreleme, durum, lisans.Icerik?.MerkezRol == "sahip");
                    if (gecis != "")
                        EsitlemeBilgi = (EsitlemeBilgi + " " + gecis).Trim();
                }
                catch (Exception gecisHatasi)
                {
                    // A failure here is only logged; the company stays open.
                    SenkronHttp.Teshis?.Invoke("yetki geçişi: " + gecisHatasi.Message);
                }
            }
            return acik;
        }
        catch
        {
            // Every failure after opening disposes the database before rethrowing, so the caller
            // receives an open database only inside AcikFirma.
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Priority order: a second key from the server is encrypted, stored as "k2" and used. If the
    /// server holds permissions itself, the stored entry is cleared and no sensitive key is set.
    /// Otherwise a previously stored entry is decrypted. Any error is only logged, leaving Hassas
    /// unchanged.
    /// </summary>
    private static void HassasAnahtar(FirmaDb db, AlanSifreleme sifreleme, EsDurum? durum)
    {
        try
        {
            if (durum?.Anahtar2 is { Length: > 0 } anahtar2)
            {
                db.EsDurumYaz("k2", sifreleme.Sifrele(anahtar2));
                sifreleme.Hassas = Convert.FromBase64String(anahtar2);
                return;
            }
            if (durum?.Yetki is { Sunucuda: true })
            {
                db.EsDurumYaz("k2", "");
                sifreleme.Hassas = null;
                return;
            }
            var kayitli = db.EsDurumAl("k2");
            if (kayitli != "")
                sifreleme.Hassas = Convert.FromBase64String(sifreleme.Coz(kayitli));
        }
        catch (Exception hata)
        {
            SenkronHttp.Teshis?.Invoke("hassas anahtar: " + hata.Message);
        }
    }

    private AcikFirma Giris(string firmaId, FirmaDb db, string eposta, string sifre, string mfa, bool cevrimici, LisansSonuc lisans, AlanSifreleme sifreleme, byte[] anahtar)
    {
        Kullanici kullanici;
        // When online but no central sign-in happened in this instance, it falls back to checking
        // local credentials.
        if (cevrimici && SonMerkezGirisi is { } merkezGirisi)
        {
            // The company must be in the central result; the local user is then created or updated
            // from central data and role.
            var firma = merkezGirisi.Firmalar.FirstOrDefault(x => x.Id == firmaId) ?? throw new IsKuraliHatasi("Bu firmaya erişiminiz yok.");
            kullanici = YerelKimlik.MerkezGirisi(db, merkezGirisi.Kullanici.Id, merkezGirisi.Kullanici.Eposta, merkezGirisi.Kullanici.Ad, sifre, firma.Rol, _saat, firma.RolSablon);
            // The company row is added only when the table is empty, so later sign-ins do not
            // duplicate it.
            if (db.Firma.FirstOrDefault() is null)
            {
                db.Firma.Add(new FirmaBilgi { MerkezId = firmaId, Ad = firma.Ad, OlusturmaZamani = _saat.Simdi });
                db.SaveChanges();
            }
            if (kullanici.MfaAcik)
            {
                // A remembered sign-in has no password, so a user with two-step verification must
                // sign in with a password and code. The local check then verifies both.
                if (string.IsNullOrEmpty(sifre))
                    throw new HatirlamaKullanilamaz("Bu kullanıcıda iki adımlı doğrulama açık: şifre ve doğrulama koduyla giriş yapın.");
                YerelKimlik.Giris(db, eposta, sifre, mfa, sifreleme, _saat);
            }
        }
        else
        {
            kullanici = YerelKimlik.Giris(db, eposta, sifre, mfa, sifreleme, _saat);
        }

        var oturum = new Oturum
        {
            Kullanici = kullanici,
            Yetkiler = YerelKimlik.Yetkiler(db, kullanici),
            Lisans = lisans,
            Saat = _saat,
            Sifreleme = sifreleme,
            Hatirlanan = cevrimici && Hatirlanan,
        };
        // The user is assigned, the data scope applied, and then a "giris" audit entry is written
        // with online or offline text and saved once.
        db.Kullanici = (kullanici.Id, kullanici.AdSoyad);
        VeriKapsami.Uygula(db, oturum);
        db.Kaydet("giris", "Kullanici", kullanici.Id.ToString(), cevrimici ? "çevrimiçi giriş" : "çevrimdışı giriş");
        db.SaveChanges();
        return new AcikFirma(firmaId, db, oturum, anahtar);
    }

    /// <summary>
    /// Without a stored token, only the local check runs. Otherwise the server renews the token,
    /// the new token and time trace are stored, and the license is checked again. Server errors
    /// propagate to the caller.
    /// </summary>
    public async Task<LisansSonuc> Yenile(string firmaId, CancellationToken ct = default)
    {
        var jeton = _depo.JetonOku(firmaId);
        if (jeton is null)
            return LisansDenetle(firmaId);
        var yeniJeton = await _merkez.Yenile(jeton, _depo.CihazId(), ct);
        _depo.JetonYaz(firmaId, yeniJeton);
        _depo.SaatIzi(_saat.Simdi.ToUniversalTime());
        return LisansDenetle(firmaId);
    }
}
public static class SenkronHttp
{
    /// <summary>Ağ tanısı için tam hata sınıfı ve mesajı (iç hata dahil) buraya iletilir.</summary>
    public static Action<string>? Teshis { get; set; }
    /// <summary>
    /// Builds a new handler on each call with gzip, deflate and Brotli decompression, a 15-second
    /// connect timeout and pooled connections renewed every five minutes.
    /// </summary>
    public static System.Net.Http.HttpMessageHandler Isleyici() => new System.Net.Http.SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.Brotli,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectTimeout = TimeSpan.FromSeconds(15),
    };
    /// <summary>Eşzamanlı tek çağrı; eşzamanlı gönderim desteklenmiyorsa zaman uyumsuz yola düşer.
    /// Ağ hataları BaglantiHatasi olarak fırlatılır.</summary>
    public static (int Kod, string Gövde) Gonder(System.Net.Http.HttpClient h, Func<System.Net.Http.HttpRequestMessage> istek, string ne, string mesaj)
    {
        // Requests come from a factory because a request message cannot be sent twice; the
        // fallback builds a fresh one. Any status code is returned without throwing, so callers
        // check Kod.
        try
        {
            try { using var m = istek(); using var r = h.Send(m); using var s = new StreamReader(r.Content.ReadAsStream()); return ((int)r.StatusCode, s.ReadToEnd()); }
            catch (NotSupportedException) { using var m2 = istek(); using var r2 = h.SendAsync(m2).ConfigureAwait(false).GetAwaiter().GetResult(); return ((int)r2.StatusCode, r2.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult()); }
        }
        catch (Exception e) when (e is not IsKuraliHatasi) { Teshis?.Invoke($"ağ ({ne}): {e.GetType().FullName}: {e.Message}" + (e.InnerException is not null ? " ← " + e.InnerException.GetType().FullName + ": " + e.InnerException.Message : "")); var n = Neden(e); if (n == "zaman aşımı") throw new BaglantiHatasi("MIVODOR sunucusu zamanında yanıt vermedi (zaman aşımı). İnternet bağlantınızı kontrol edin; program çalışmaya devam eder."); throw new BaglantiHatasi($"{mesaj} ({n})"); }
    }
    /// <summary>Hata zincirini kök nedene doğru inip kullanıcıya anlaşılır bir neden seçer; fırlatmaz.
    /// Zaman aşımı, TLS, DNS ve bağlantı hataları ayrı ayrı söylenir.</summary>
    public static string Neden(Exception e)
    {
        // Walks from the outer exception inward, and the first level that matches wins. For
        // example, an HttpRequestException wrapping a SocketException with HostNotFound gives the
        // DNS reason.
        for (var x = e; x is not null; x = x.InnerException)
        {
            if (x is TaskCanceledException or TimeoutException) return "zaman aşımı";
            if (x is System.Security.Authentication.AuthenticationException || x.GetType().Name.Contains("SSL", StringComparison.OrdinalIgnoreCase)) return "güvenli bağlantı (TLS) kurulamadı";
            if (x is System.Net.Sockets.SocketException so && (so.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound || so.SocketErrorCode == System.Net.Sockets.SocketError.NoData) || x.GetType().Name.Contains("UnknownHost")) return "sunucu adı çözülemedi (DNS)";
            if (x is System.Net.Sockets.SocketException || x.GetType().Name.Contains("ConnectException")) return "sunucuya bağlantı kurulamadı";
        }
        // Without a match, the outer exception type is named, for example "ağ hatası:
        // HttpRequestException".
        return "ağ hatası: " + e.GetType().Name;
    }
}
/// <summary>
/// JSON shape of one release note: a version string and its bullet items.
/// </summary>
public sealed class SurumNotu
{
    [JsonPropertyName("surum")] public string Surum { get; set; } = "";
    [JsonPropertyName("maddeler")] public List<string> Maddeler { get; set; } = [];
}
/// <summary>Programa gömülü sürüm notları; bir kez okunup saklanır.</summary>
public static class SurumNotlari
{
    /// <summary>
    /// Once set, even to an empty list, the embedded resource is not read again.
    /// </summary>
    private static List<SurumNotu>? _hepsi;
    public static List<SurumNotu> Hepsi()
    {
        if (_hepsi is not null)
            return _hepsi;
        try
        {
            using var s = typeof(SurumNotlari).Assembly.GetManifestResourceStream("surum-notlari.json");
            // A missing resource, malformed JSON or a null result each leave an empty list.
            _hepsi = s is null ? [] : System.Text.Json.JsonSerializer.Deserialize<List<SurumNotu>>(s) ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            _hepsi = [];
        }
        return _hepsi;
    }
    /// <summary>
    /// Null for a null or unparsable version string.
    /// </summary>
    private static Version? V(string? s) => Version.TryParse(s, out var v) ? v : null;
    /// <summary>Son görülen sürümden sonraki, şimdiki sürüme kadar olan notlar; sürümler okunamazsa boş liste.</summary>
    public static List<SurumNotu> Yeniler(string? sonGorulen, string simdiki)
    {
        var eski = V(sonGorulen);
        var yeni = V(simdiki);
        // Example: last seen "1.2" and current "1.4" keep notes 1.3 and 1.4 but not 1.2. A null
        // last seen, equal versions or a downgrade give an empty list. Notes with unreadable
        // versions are skipped, and file order is kept.
        return eski is null || yeni is null || yeni <= eski
            ? []
            : Hepsi().Where(n => V(n.Surum) is { } v && v > eski && v <= yeni).ToList();
    }
}
/// <summary>
/// JSON shape of one version entry in the status below.
/// </summary>
public sealed class WsSurum
{
    [JsonPropertyName("no")] public int No { get; set; }
    [JsonPropertyName("ozet")] public string Ozet { get; set; } = "";
    [JsonPropertyName("not")] public string Not { get; set; } = "";
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("boyut")] public long Boyut { get; set; }
    [JsonPropertyName("yayinda")] public bool Yayinda { get; set; }
}
public sealed class WsAlan
{
    [JsonPropertyName("ad")] public string Ad { get; set; } = "";
    /// <summary>
    /// "kuruldu" and "hazir" get their own labels in SslMetin, and any other value gets a generic
    /// waiting text. SslNot is appended only when the value is not "kuruldu".
    /// </summary>
    [JsonPropertyName("ssl")] public string Ssl { get; set; } = "";
    [JsonPropertyName("sslNot")] public string SslNot { get; set; } = "";
    /// <summary>Alan doğrulanmadıysa boş; SSL durumu ve varsa notu.</summary>
    public string SslMetin => !Dogrulandi ? "" : (Ssl switch { "kuruldu" => "Kuruldu (https)", "hazir" => "Hazırlandı · MIVODOR kurulumu bekleniyor", _ => "MIVODOR hazırlığı bekleniyor" }) + (SslNot != "" && Ssl != "kuruldu" ? " — " + SslNot : "");
    [JsonPropertyName("txtAd")] public string TxtAd { get; set; } = "";
    [JsonPropertyName("txtDeger")] public string TxtDeger { get; set; } = "";
    /// <summary>
    /// When false, SslMetin is empty whatever the SSL fields hold.
    /// </summary>
    [JsonPropertyName("dogrulandi")] public bool Dogrulandi { get; set; }
}
/// <summary>
/// JSON shape of the overall status: address, current publish number and time, and its version and
/// domain lists.
/// </summary>
public sealed class WsDurum
{
    [JsonPropertyName("adres")] public string Adres { get; set; } = "";
    [JsonPropertyName("yayinNo")] public int YayinNo { get; set; }
    [JsonPropertyName("yayinAt")] public long YayinAt { get; set; }
    [JsonPropertyName("uyeYayin")] public bool UyeYayin { get; set; }
    [JsonPropertyName("surumler")] public List<WsSurum> Surumler { get; set; } = [];
    [JsonPropertyName("alanlar")] public List<WsAlan> Alanlar { get; set; } = [];
}
/// <summary>
/// Positional record holding a number, a summary and a preview text.
/// </summary>
public sealed record WsYukleme(int No, string Ozet, string Onizleme);
