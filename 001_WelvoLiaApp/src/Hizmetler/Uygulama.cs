/*
 * Holds the device-wide application state: one settable static instance, the open company
 * (`AcikFirma`) with its database and session, and a settings object that is loaded lazily from
 * ayarlar.json under the root folder and written back by most setters. `OturumAc` installs a
 * company, applies the category catalog and starts DispatcherTimers for licence refresh, sync
 * rounds and dealer-portal polling. `Cikis` backs up, pushes the sync queue in Otomatik mode,
 * disposes the database and stops all three timers. Per-user preferences share one file through
 * "firmaId|userId" keys, and the events `OturumDegisti`, `VeriDegisti`, `EsitlemeDegisti` and
 * `Atildi` tell the UI what changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Servisler;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Threading;

namespace WelvoLia.App.Hizmetler;

/// <summary>Uygulama ömrü; oturum açıkken bir <see cref="AcikFirma"/> tutar.</summary>
public sealed class Uygulama
{
    /// <summary>
    /// Global access point to the running instance; nothing in this class assigns it, so whoever
    /// creates the instance must set it.
    /// </summary>
    public static Uygulama? Mevcut { get; set; }

    /// <summary>Kurulu sürüm (assembly sürümünden).</summary>
    public static string Surum => typeof(Uygulama).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Root folder for ayarlar.json and the taslaklar drafts folder; the constructor creates it if
    /// absent.
    /// </summary>
    public string Kok { get; }
    public FirmaDeposu Depo { get; }
    public MerkezIstemci Merkez { get; }
    public OturumAcici Acici { get; }
    /// <summary>
    /// Null between sessions; `OturumAc` sets it and `Cikis` clears it, and almost every member
    /// below branches on it.
    /// </summary>
    public AcikFirma? Firma { get; private set; }
    /// <summary>
    /// When set, timers, error reports, licence refresh, backups, the guide and password re-checks
    /// are skipped, and `AnimasyonAz` is forced true.
    /// </summary>
    public bool Duman { get; init; }

    /// <summary>
    /// Both accessors throw `IsKuraliHatasi` instead of returning null, so code that may run
    /// without a session must test `Firma` first.
    /// </summary>
    public FirmaDb Db => Firma?.Db ?? throw new IsKuraliHatasi("Firma açık değil.");
    public Oturum O => Firma?.Oturum ?? throw new IsKuraliHatasi("Oturum açık değil.");
    /// <summary>Açık firmanın web sitesi sunucusu (MIVODOR merkezi); jeton o firmanınkidir.</summary>
    public IWebSiteSunucu WebSitesi => Firma is { } f
        ? new MerkezSite(Merkez.Taban, () => Depo.JetonOku(f.FirmaId), Depo.CihazId()) : throw new IsKuraliHatasi("Firma açık değil.");
    /// <summary>
    /// Reads only the first company row, preferring `Unvan` and falling back to `Ad` when `Unvan`
    /// is the empty string; with no company open the result is "".
    /// </summary>
    public string FirmaAdi => Firma?.Db.Firma.Select(f => f.Unvan != "" ? f.Unvan : f.Ad).FirstOrDefault() ?? "";
    /// <summary>
    /// Only `Ad` and `Unvan` are fetched from the query; `AsEnumerable` makes the
    /// `BaslikMetni.GorunenAd` call run in memory on those two values.
    /// </summary>
    public string FirmaGorunenAd => Firma?.Db.Firma
        .Select(f => new { f.Ad, f.Unvan })
        .AsEnumerable()
        .Select(f => BaslikMetni.GorunenAd(f.Ad, f.Unvan))
        .FirstOrDefault() ?? "";
    /// <summary>
    /// With no company open, both preference flags are false; otherwise the values are read through
    /// `Db.AyarAl` callbacks.
    /// </summary>
    public BaslikTercihi BaslikTercihi => Firma is null
        ? new BaslikTercihi(false, false)
        : BaslikMetni.Oku((k, v) => Db.AyarAl(k, v));
    /// <summary>
    /// Base64 text that the cached `_logo` was decoded from, so the image is rebuilt only when the
    /// stored setting changes.
    /// </summary>
    private string? _logoKaynak;
    private System.Windows.Media.ImageSource? _logo;
    public System.Windows.Media.ImageSource? FirmaLogo
    {
        get
        {
            if (Firma is null) return null;
            var b64 = Db.AyarAl("belge.logo", "");
            // Same text as last time returns the cached result, which may be null. On the first
            // call `_logoKaynak` is null and never equals the stored string, so decoding always
            // runs once.
            if (b64 == _logoKaynak) return _logo;
            // The source is recorded before decoding, so text that fails to decode is not retried
            // on every read; it is retried only after the setting changes.
            _logoKaynak = b64;
            _logo = null;
            // An empty setting means no logo.
            if (b64 == "") return null;
            try
            {
                // The stream can be disposed at the end of this block because `OnLoad` makes the
                // bitmap read all of it during `EndInit`.
                using var ms = new System.IO.MemoryStream(Convert.FromBase64String(b64));
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                // Only the width is fixed at 64 pixels, so the height is scaled to keep the
                // image's aspect ratio.
                img.DecodePixelWidth = 64;
                img.EndInit();
                // A frozen bitmap is read-only and can be used from threads other than the one
                // that created it.
                img.Freeze();
                _logo = img;
            }
            catch
            {
                // Bad base64 text or undecodable image data leaves no logo instead of throwing
                // from a property getter.
                _logo = null;
            }
            return _logo;
        }
    }

    /// <summary>
    /// All three timers run on the UI dispatcher. Each is stopped before it is replaced in
    /// `OturumAc` or `BayiZamanlayiciKur`, and `Cikis` stops all of them.
    /// </summary>
    private DispatcherTimer? _lisansZamanlayici, _esZamanlayici, _bayiZamanlayici;
    public event Action? OturumDegisti;
    public event Action? VeriDegisti;

    /// <summary>
    /// Null when no company is open or the company database has no sync object.
    /// </summary>
    public Esitleyici? Esitleme => Firma?.Db.Esitleme;

    /// <summary>Elle zorla eşitleme turu.</summary>
    public async System.Threading.Tasks.Task EsitleSimdi()
    {
        // Passing true asks for a forced round. The change event is raised even when there is no
        // sync object, so listeners refresh either way.
        if (Esitleme is { } es) await es.ArkaplanAsync(true);
        EsitlemeDegisti?.Invoke();
    }

    public event Action? EsitlemeDegisti;

    /// <summary>
    /// Mode is stored per company id as text; a missing entry or text that is not an `EsitlemeModu`
    /// name gives null. The constructor hands this method to `OturumAcici` as `ModAl`.
    /// </summary>
    public EsitlemeModu? EsitlemeTercihi(string firmaId) =>
        Ayar.EsitlemeTercih.TryGetValue(firmaId, out var s) && Enum.TryParse<EsitlemeModu>(s, out var m) ? m : null;

    /// <summary>Bu cihazda etkin eşitleme modu; eşitleme yokken Yerel.</summary>
    public EsitlemeModu EsitlemeModuEtkin => Esitleme?.Mod ?? EsitlemeModu.Yerel;

    public bool EsitlemeTercihiYaz(EsitlemeModu m)
    {
        if (Firma is null) return false;
        // The choice is saved under the company id before it is applied, so `ModAl` returns it the
        // next time this company is opened.
        Ayar.EsitlemeTercih[Firma.FirmaId] = m.ToString();
        AyarKaydet();
        if (Esitleme is { } es)
        {
            es.Mod = m;
            EsitlemeDegisti?.Invoke();
            // If sync is already running, the mode is applied at once and false is returned. True
            // means a new mode other than Yerel was set while no sync was running.
            return false;
        }
        EsitlemeDegisti?.Invoke();
        return m != EsitlemeModu.Yerel;
    }

    /// <summary>
    /// Shared clock passed to `OturumAcici`, the sample company database and its session.
    /// </summary>
    public ISaat Saat { get; } = new SistemSaati();

    /// <summary>
    /// Send times of recent error reports, used for the one-minute rate limit in `HataBildir`;
    /// guarded by locking on the list itself.
    /// </summary>
    private readonly List<DateTime> _hataZaman = new();

    /// <summary>
    /// `Saat` is set by its initializer before this body runs, so it is ready for `OturumAcici`.
    /// The sync factory reads the company token through a lambda, so each call gets the token
    /// current at that moment.
    /// </summary>
    public Uygulama(string kok, IAnahtarKasasi kasa, string merkezAdresi)
    {
        Kok = kok;
        Directory.CreateDirectory(kok);
        Depo = new FirmaDeposu(kok, kasa);
        Merkez = new MerkezIstemci(merkezAdresi);
        Acici = new OturumAcici(Depo, Merkez, Saat, Surum);
        Acici.EsitlemeFabrika = fid => new MerkezEsitleme(
            Merkez.Taban, () => Depo.JetonOku(fid), Depo.CihazId());
        Acici.ModAl = EsitlemeTercihi;
    }

    private string YolAyar => Path.Combine(Kok, "ayarlar.json");

    /// <summary>
    /// Loaded on first use. A missing file, unreadable file or invalid JSON is ignored and defaults
    /// are used; a file containing JSON null also ends in defaults through `??=`. After a failed
    /// load, the next save overwrites the file with the defaults plus any changes.
    /// </summary>
    private CihazAyar Ayar
    {
        get
        {
            if (_ayar is not null) return _ayar;
            try
            {
                _ayar = JsonSerializer.Deserialize<CihazAyar>(File.ReadAllText(YolAyar));
            }
            catch
            {
            }
            return _ayar ??= new CihazAyar();
        }
    }
    private CihazAyar? _ayar;

    /// <summary>
    /// Write failures are swallowed: the settings stay in memory and are written again by the next
    /// successful save.
    /// </summary>
    private void AyarKaydet()
    {
        try
        {
            File.WriteAllText(YolAyar, JsonSerializer.Serialize(Ayar));
        }
        catch
        {
        }
    }

    public string Tema
    {
        get => Ayar.Tema;
        // Saves the theme name and applies it at once through `TemaUygula`.
        set { Ayar.Tema = value; AyarKaydet(); TemaUygula(value); }
    }

    public string SonEposta
    {
        get => Ayar.SonEposta;
        set { Ayar.SonEposta = value; AyarKaydet(); }
    }

    public string? SonFirma
    {
        get => Ayar.SonFirma;
        set { Ayar.SonFirma = value; AyarKaydet(); }
    }

    /// <summary>
    /// Stored per company id. Reads give null without a company; writes are ignored when there is
    /// no company or the value is null.
    /// </summary>
    public string? SonSistem
    {
        get => Firma is null ? null : Ayar.SonSistem.GetValueOrDefault(Firma.FirmaId);
        set
        {
            if (Firma is null || value is null) return;
            Ayar.SonSistem[Firma.FirmaId] = value;
            AyarKaydet();
        }
    }

    public bool SonSistemiAc { get => Ayar.SonSistemiAc; set { Ayar.SonSistemiAc = value; AyarKaydet(); } }

    /// <summary>Animasyonlar azalt — Windows "Animasyon efektleri" kapalıysa veya tercih edilmişse.</summary>
    public bool AnimasyonAz
    {
        // True when the user asked for fewer animations, when Windows client-area animation is
        // off, or in `Duman` mode; `AnimasyonAyari` exposes only the stored choice.
        get => Ayar.AnimasyonAz || !SystemParameters.ClientAreaAnimation || Duman;
        set { Ayar.AnimasyonAz = value; AyarKaydet(); }
    }

    /// <summary>Yalnız ayar (Windows ayarından bağımsız), ekrandaki <see cref="AnimasyonAz"/> ile karışmasın.</summary>
    public bool AnimasyonAyari => Ayar.AnimasyonAz;

    /// <summary>
    /// Narrow menu preference; the setter saves immediately.
    /// </summary>
    public bool MenuDar { get => Ayar.MenuDar; set { Ayar.MenuDar = value; AyarKaydet(); } }

    private TaslakDeposu? _taslak;
    /// <summary>
    /// Created on first use. Drafts are stored under the root folder, with DPAPI protect and
    /// unprotect delegates handed to the store.
    /// </summary>
    public TaslakDeposu Taslak => _taslak ??=
        new TaslakDeposu(Path.Combine(Kok, "taslaklar"), new DpapiKasa().Koru, new DpapiKasa().Coz);

    /// <summary>
    /// Counts screen openings per key. The file is written only when the total across all screens
    /// is a multiple of 5, so opening number 4 stays in memory while number 5 triggers a save. Any
    /// other setter's save also writes the counts.
    /// </summary>
    public void EkranAcildi(string anahtar)
    {
        Ayar.EkranSayac[anahtar] = Ayar.EkranSayac.GetValueOrDefault(anahtar) + 1;
        if (Ayar.EkranSayac.Values.Sum() % 5 == 0) AyarKaydet();
    }

    /// <summary>
    /// Screens opened at least 3 times, most-opened first, up to n keys.
    /// </summary>
    public List<string> SikEkranlar(int n) =>
        Ayar.EkranSayac.Where(x => x.Value >= 3).OrderByDescending(x => x.Value).Take(n).Select(x => x.Key).ToList();

    public bool HataRaporu { get => Ayar.HataRaporu; set { Ayar.HataRaporu = value; AyarKaydet(); } }
    public bool StandartBaslik
    {
        // The command-line switch --standart-baslik also turns the standard title bar on;
        // `StandartBaslikAyari` returns only the stored choice.
        get => Ayar.StandartBaslik || Environment.GetCommandLineArgs().Contains("--standart-baslik");
        set { Ayar.StandartBaslik = value; AyarKaydet(); }
    }
    public bool StandartBaslikAyari => Ayar.StandartBaslik;

    public void HataBildir(Exception e)
    {
        // Nothing is reported unless the user opted in and `Duman` is off.
        if (!Ayar.HataRaporu || Duman) return;
        lock (_hataZaman)
        {
            var simdi = DateTime.UtcNow;
            // Sliding one-minute window with at most 3 reports. For example, with reports at 0 s,
            // 10 s and 20 s, one at 30 s is dropped; at 61 s the 0 s entry has expired, so that
            // report is sent.
            _hataZaman.RemoveAll(t => simdi - t > TimeSpan.FromMinutes(1));
            if (_hataZaman.Count >= 3) return;
            _hataZaman.Add(simdi);
        }

        // A token read failure is ignored, and the report is sent without a token.
        string? jeton = null;
        try
        {
            jeton = Firma is null ? null : Depo.JetonOku(Firma.FirmaId);
        }
        catch
        {
        }
        // The body is built on the calling thread, including the active screen name from the main
        // window. The send runs on the thread pool and is not awaited.
        var govde = WelvoLia.Core.Altyapi.HataRaporu.Hazirla(e, Depo.CihazId(), Surum, AnaPencere.Mevcut?.Aktif ?? "", jeton);
        _ = Task.Run(async () =>
        {
            try
            {
                await Merkez.HataBildir(govde);
            }
            catch
            {
                /* tekrar denenmez */
            }
        });
    }

    /// <summary>
    /// Uses the per-person list once one exists (`FavoriDegistir` creates it); otherwise falls back
    /// to the device-wide list.
    /// </summary>
    public IReadOnlyList<string> Favoriler => Ayar.FavoriKisi.TryGetValue(KisiAnahtar, out var f) ? f : Ayar.Favoriler;

    public IReadOnlyList<string> GizliKartlar => Ayar.GizliKartlar;
    public IReadOnlyList<string> KartSirasi => Ayar.KartSirasi;

    /// <summary>Son görülen sürümden bu yana gelen yenilikler; görülen sürüm güncellenir.</summary>
    public List<SurumNotu> GosterilecekYenilikler()
    {
        // İlk kurulumda yenilik gösterilmez.
        var yeniler = Ayar.SonGorulenSurum == ""
            ? []
            : SurumNotlari.Yeniler(Ayar.SonGorulenSurum, Surum);
        // The current version is recorded even on first run, when no notes are returned, so each
        // set of notes is shown once per upgrade.
        if (Ayar.SonGorulenSurum != Surum)
        {
            Ayar.SonGorulenSurum = Surum;
            AyarKaydet();
        }
        return yeniler;
    }

    /// <summary>
    /// A missing key gives a fresh default object that is not stored until `TabloTercihiKaydet` is
    /// called.
    /// </summary>
    public TabloTercihi TabloTercihiAl(string anahtar) =>
        Ayar.Tablolar.TryGetValue(anahtar, out var t) ? t : new TabloTercihi();

    public void TabloTercihiKaydet(string anahtar, TabloTercihi t)
    {
        // A preference with no hidden columns, no searches and a zero page size is removed rather
        // than stored, which keeps the settings file small.
        if (t.Gizli.Count == 0 && t.Aramalar.Count == 0 && t.SayfaBoyutu == 0)
            Ayar.Tablolar.Remove(anahtar);
        else
            Ayar.Tablolar[anahtar] = t;
        AyarKaydet();
    }

    public void KartGizle(string baslik, bool gizle)
    {
        // Removing first and then re-adding means a title never appears twice, whatever its
        // previous state.
        Ayar.GizliKartlar.Remove(baslik);
        if (gizle) Ayar.GizliKartlar.Add(baslik);
        AyarKaydet();
    }

    public void KartGizlileriGoster()
    {
        Ayar.GizliKartlar.Clear();
        AyarKaydet();
    }

    /// <summary>Görünen sırada kartı <paramref name="yon"/> yönde (−1 yukarı, +1 aşağı) bir satır kaydırır.</summary>
    public void KartTasi(IReadOnlyList<string> gorunen, string baslik, int yon)
    {
        // Works on a copy of the visible order passed in by the caller.
        var yeni = gorunen.ToList();
        var i = yeni.IndexOf(baslik);
        var j = i + yon;
        // An unknown title, or a move past either end, changes nothing. For example, the first
        // card moved with -1 gives j = -1.
        if (i < 0 || j < 0 || j >= yeni.Count) return;
        (yeni[i], yeni[j]) = (yeni[j], yeni[i]);
        // The new order lists the visible cards first, then keeps previously stored entries that
        // are not visible, in their old order. Example: visible [A,B,C], moving B up gives
        // [B,A,C]; stored [A,X,B,C] becomes [B,A,C,X].
        Ayar.KartSirasi = [..yeni, ..Ayar.KartSirasi.Where(x => !yeni.Contains(x))];
        AyarKaydet();
    }

    /// <summary>
    /// Key is "company|user|system", with 0 when there is no session user, so each person keeps a
    /// separate home layout for each system.
    /// </summary>
    private string AnaEkranAnahtar(string sistem) => $"{Firma?.FirmaId}|{Firma?.Oturum?.Kullanici.Id ?? 0}|{sistem}";

    public string? AnaEkranOku(string sistem) =>
        Ayar.AnaEkran.GetValueOrDefault(AnaEkranAnahtar(sistem));

    /// <summary>null silinir (Gösterge'ye dön).</summary>
    public void AnaEkranYaz(string sistem, string? duzen)
    {
        // Null removes the entry, which sends the person back to the default dashboard.
        if (duzen == null) Ayar.AnaEkran.Remove(AnaEkranAnahtar(sistem));
        else Ayar.AnaEkran[AnaEkranAnahtar(sistem)] = duzen;
        AyarKaydet();
    }

    /// <summary>
    /// Per-person key, for example "abc|7" for company abc and user 7; with no company open it is
    /// "|0".
    /// </summary>
    private string KisiAnahtar => $"{Firma?.FirmaId}|{Firma?.Oturum?.Kullanici.Id ?? 0}";

    public IReadOnlyList<string> SonCalisma =>
        Ayar.SonCalismaKisi.TryGetValue(KisiAnahtar, out var l) ? l : Ayar.SonCalisma;

    /// <summary>
    /// The first call for a person seeds that person's list from the device-wide list. The key
    /// moves to the front and the list is capped at 12. Nothing is saved here; the change reaches
    /// disk with the next save from any other setter.
    /// </summary>
    public void SonCalismaEkle(string anahtar)
    {
        if (!Ayar.SonCalismaKisi.TryGetValue(KisiAnahtar, out var sira))
            Ayar.SonCalismaKisi[KisiAnahtar] = sira = new List<string>(Ayar.SonCalisma);
        sira.Remove(anahtar);
        sira.Insert(0, anahtar);
        if (sira.Count > 12) sira.RemoveRange(12, sira.Count - 12);
    }

    /// <summary>Bu ekranda kayıtlı arama metinleri, son girilen başta (en çok 10).</summary>
    public IReadOnlyList<string> KayitliAramalar(string ekran) =>
        Ayar.KayitliArama.GetValueOrDefault($"{KisiAnahtar}|{ekran}") ?? [];

    /// <summary>
    /// Trims the text, ignores empty text, cuts it to 300 characters, moves a repeat to the front
    /// instead of duplicating it, caps the list at 10 and saves.
    /// </summary>
    public void KayitliAramaEkle(string ekran, string metin)
    {
        metin = metin.Trim();
        if (metin.Length == 0) return;
        if (metin.Length > 300) metin = metin[..300];
        var anahtar = $"{KisiAnahtar}|{ekran}";
        if (!Ayar.KayitliArama.TryGetValue(anahtar, out var liste)) Ayar.KayitliArama[anahtar] = liste = [];
        liste.Remove(metin);
        liste.Insert(0, metin);
        if (liste.Count > 10) liste.RemoveRange(10, liste.Count - 10);
        AyarKaydet();
    }

    public void KayitliAramaSil(string ekran, string metin)
    {
        // Saves only when the text was actually in the list.
        if (Ayar.KayitliArama.TryGetValue($"{KisiAnahtar}|{ekran}", out var liste) && liste.Remove(metin))
            AyarKaydet();
    }

    /// <summary>Kişi başlangıçta önce bu ekran açılır; boşsa Gösterge.</summary>
    public string? BaslangicEkraniOku() => Ayar.BaslangicEkrani.GetValueOrDefault(KisiAnahtar);

    public void BaslangicEkraniYaz(string ekran)
    {
        // An empty value or "genel" clears the entry, so startup falls back to the dashboard.
        if (string.IsNullOrEmpty(ekran) || ekran == "genel") Ayar.BaslangicEkrani.Remove(KisiAnahtar);
        else Ayar.BaslangicEkrani[KisiAnahtar] = ekran;
        AyarKaydet();
    }

    /// <summary>Son gezilen kayıtlar, en son başta (en çok 10).</summary>
    public IReadOnlyList<SonKayit> SonKayitlar =>
        Ayar.SonKayitlar.GetValueOrDefault(KisiAnahtar) ?? new List<SonKayit>();

    public void SonKayitEkle(string ekran, int? id, string baslik, string suzgec = "")
    {
        // Blank titles are ignored.
        if (string.IsNullOrWhiteSpace(baslik)) return;
        if (!Ayar.SonKayitlar.TryGetValue(KisiAnahtar, out var liste))
            Ayar.SonKayitlar[KisiAnahtar] = liste = [];
        // An entry with the same screen, id and title is removed before inserting, so revisiting a
        // record moves it to the front.
        liste.RemoveAll(x => x.Ekran == ekran && x.Id == id && x.Baslik == baslik);
        liste.Insert(0, new SonKayit
        {
            Ekran = ekran,
            Id = id,
            Baslik = baslik.Length > 120 ? baslik[..120] : baslik,
            Suzgec = suzgec?.Length > 120 ? suzgec[..120] : (suzgec ?? "")
        });
        // Capped at 10, newest first.
        if (liste.Count > 10) liste.RemoveRange(10, liste.Count - 10);
        AyarKaydet();
    }

    public string? AnaSayfaBolumOku() => Ayar.AnaSayfaBolum.GetValueOrDefault(KisiAnahtar);
    public void AnaSayfaBolumYaz(string? v)
    {
        // Null removes the entry.
        if (v == null) Ayar.AnaSayfaBolum.Remove(KisiAnahtar);
        else Ayar.AnaSayfaBolum[KisiAnahtar] = v;
        AyarKaydet();
    }

    /// <summary>Kişinin sabitlediği işlemler; yoksa profilin varsayılan işlemleri.</summary>
    public List<string> SikIslemler(KullaniciProfili p, string sistem) =>
        Ayar.PinliIslemler.TryGetValue(KisiAnahtar, out var l) && l.Count > 0
            ? l
            : ProfilSecimi.VarsayilanIslemler(p, sistem);

    /// <summary>
    /// Checks only the person's stored list; profile defaults are never reported as pinned.
    /// </summary>
    public bool IslemPinli(string kod) =>
        Ayar.PinliIslemler.TryGetValue(KisiAnahtar, out var l) && l.Contains(kod);

    public void IslemPinle(string kod, bool pin, KullaniciProfili p, string sistem)
    {
        // With no stored list, or an empty one, the profile defaults are the starting point. After
        // the change the list is stored as the person's own.
        var l = Ayar.PinliIslemler.TryGetValue(KisiAnahtar, out var m) && m.Count > 0
            ? m
            : ProfilSecimi.VarsayilanIslemler(p, sistem);
        l.Remove(kod);
        // Unpinning only removes the code; pinning puts it first. If the stored list ends up
        // empty, `SikIslemler` shows the defaults again.
        if (pin) l.Insert(0, kod);
        Ayar.PinliIslemler[KisiAnahtar] = l;
        AyarKaydet();
    }

    public void IslemleriSifirla()
    {
        // Removing the entry makes `SikIslemler` return the profile defaults.
        Ayar.PinliIslemler.Remove(KisiAnahtar);
        AyarKaydet();
    }

    /// <summary>
    /// The guide is shown only for a real, non-sample company and once per person key.
    /// </summary>
    public bool RehberGorulmeli =>
        !Duman && Firma is not null && !OrnekFirma && !Ayar.RehberGoruldu.Contains(KisiAnahtar);

    public void RehberGorduIsaretle()
    {
        // The `Contains` check keeps the person key from being added twice; the file is saved
        // either way.
        if (!Ayar.RehberGoruldu.Contains(KisiAnahtar)) Ayar.RehberGoruldu.Add(KisiAnahtar);
        AyarKaydet();
    }

    /// <summary>Tablolarda satır yüksekliği: sık/rahat.</summary>
    public bool SikTablo
    {
        // Only "Sik" means compact rows; any other stored value reads as comfortable.
        get => Ayar.Yogunluk == "Sik";
        set { Ayar.Yogunluk = value ? "Sik" : "Rahat"; AyarKaydet(); YogunlukUygula(); }
    }

    public void YogunlukUygula()
    {
        // Writes into application-wide resources, so controls that reference these keys
        // dynamically pick up 28 or 36 row height and the matching cell padding.
        var r = Application.Current.Resources;
        r["SatirYukseklik"] = SikTablo ? 28.0 : 36.0;
        r["HucreDolgu"] = SikTablo ? new Thickness(8, 2, 8, 2) : new Thickness(10, 6, 10, 6);
    }

    public void FavoriDegistir(string anahtar)
    {
        // The first change for a person copies the device-wide favorites into that person's list;
        // after that the key is toggled, added if absent and removed if present.
        if (!Ayar.FavoriKisi.TryGetValue(KisiAnahtar, out var f))
            Ayar.FavoriKisi[KisiAnahtar] = f = new List<string>(Ayar.Favoriler);
        if (!f.Remove(anahtar)) f.Add(anahtar);
        AyarKaydet();
    }

    public static void TemaUygula(string ad)
    {
        // "Acik" loads the light dictionary and any other name loads the dark one. The first
        // merged dictionary is replaced, so the theme must stay at index 0.
        var liste = Application.Current.Resources.MergedDictionaries;
        var yeni = new ResourceDictionary
            { Source = new Uri($"pack://application:,,,/WelvoLia;component/Temalar/{(ad == "Acik" ? "Acik" : "Koyu")}.xaml") };
        if (liste.Count > 0)
            liste[0] = yeni;
        else
            liste.Insert(0, yeni);
        // The dark title-bar flag is set before all windows are redrawn with it.
        PencereBasligi.Koyu = ad != "Acik";
        PencereBasligi.Hepsi();
    }

    public void OturumAc(AcikFirma f)
    {
        // The previous database is disposed without `Cikis`, so switching this way takes no exit
        // backup and does not push the sync queue.
        Firma?.Db.Dispose();
        Firma = f;
        SonFirma = f.FirmaId;
        // A catalog failure is logged and does not stop the session from opening.
        try
        {
            new FinansGirisServisi(f.Db, f.Oturum).KatalogUygula(false);
        }
        catch (Exception e)
        {
            Gunluk.Yaz("kategori kataloğu: " + e.Message);
        }
        _lisansZamanlayici?.Stop();
        // Licence refresh runs every minute for real companies only, in quiet mode.
        if (!Duman && !OrnekFirma)
        {
            _lisansZamanlayici = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _lisansZamanlayici.Tick += async (_, _) => await LisansYenile(true);
            _lisansZamanlayici.Start();
        }

        _esZamanlayici?.Stop();
        // The sync object's change and warning events are bridged to this class's events and
        // notifications, and a background round runs every 8 seconds. Round errors are logged so
        // the timer keeps running.
        if (!Duman && f.Db.Esitleme is { } es)
        {
            es.Degisti += _ => VeriDegisti?.Invoke();
            es.Uyari += m => Bildirim.Goster(m, BildirimTuru.Uyari);
            _esZamanlayici = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _esZamanlayici.Tick += async (_, _) =>
            {
                try
                {
                    await es.ArkaplanAsync(false);
                }
                catch (Exception e)
                {
                    Gunluk.Yaz("eşitleme: " + e.Message);
                }
            };
            _esZamanlayici.Start();
        }

        // Dealer polling is set up before listeners are told that the session changed.
        BayiZamanlayiciKur();
        OturumDegisti?.Invoke();
    }

    /// <summary>Bayi portalına düzenli yoklama: 10 sn'de bir bakılır, çekim aralığı ayardan okunur;
    /// bağlantı hatalarında bekleme katlanarak artar. Toptan modülü ve yazma yetkisi gerekir.</summary>
    public void BayiZamanlayiciKur()
    {
        // Any previous polling is stopped and the connection status is reset before the conditions
        // are checked, so a session that no longer qualifies ends up with no timer.
        _bayiZamanlayici?.Stop();
        BayiBaglantiDurumu.Sifirla();
        if (Duman || OrnekFirma || Firma is null) return;
        // Requires the wholesale module and its write permission.
        if (!O.ModulAcik("toptan") || !O.Var("toptan.yaz")) return;
        // The first poll comes no sooner than 20 seconds after setup. The timer ticks every 10
        // seconds, but `BayiKontrol` decides whether a tick actually polls.
        _bayiSonraki = DateTime.Now.AddSeconds(20);
        _bayiZamanlayici = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _bayiZamanlayici.Tick += async (_, _) => await BayiKontrol(false);
        _bayiZamanlayici.Start();
    }

    /// <summary>
    /// Busy flag that stops overlapping ticks and manual requests; `_bayiSonraki` is the earliest
    /// time for the next automatic poll.
    /// </summary>
    private bool _bayiMesgul;
    private DateTime _bayiSonraki;
    /// <summary>
    /// Client cached together with the company id it was built for, and rebuilt when the company
    /// changes.
    /// </summary>
    private MerkezBayi? _bayiIstemci;
    private string? _bayiIstemciFirma;

    /// <param name="zorla">true: "Şimdi çek" — aralık beklenmez; giriş yoksa veya bağlantı kurulamazsa fırlatır.</param>
    public async Task<BayiAlimOzet?> BayiKontrol(bool zorla)
    {
        if (_bayiMesgul || Firma is null) return null;
        // An interval of 0 disables automatic polling, but a forced call still runs.
        var dk = BayiPortalServisi.Aralik(Db);
        if (!zorla && (dk == 0 || DateTime.Now < _bayiSonraki)) return null;
        var fid = Firma.FirmaId;
        // Without a stored token, an automatic poll quietly skips, while a forced one throws so
        // the user sees why.
        if (Depo.JetonOku(fid) is null)
        {
            if (zorla)
                throw new IsKuraliHatasi(
                    "Bayi portalı için bu firmaya internete bağlıyken (MIVODOR hesabıyla) giriş yapılmış olmalı.");
            return null;
        }

        _bayiMesgul = true;
        try
        {
            if (_bayiIstemci is null || _bayiIstemciFirma != fid)
            {
                _bayiIstemci = new MerkezBayi(Merkez.Taban, () => Depo.JetonOku(fid), Depo.CihazId());
                _bayiIstemciFirma = fid;
            }

            var ozet = await new BayiPortalServisi(Db, O, _bayiIstemci).SiparisleriAlAsync(true);
            // If the session changed while awaiting, the result belongs to another company and is
            // discarded.
            if (Firma?.FirmaId != fid) return null; // yoklama sırasında oturum değişti
            BayiBaglantiDurumu.Basarili(DateTime.Now);
            AnaPencere.Mevcut?.BildirimSay();
            // Listeners and notifications fire only when orders were added or rejected. A forced
            // call shows no notification because the caller receives the summary.
            if (ozet.Yeni + ozet.Reddedilen > 0)
            {
                VeriDegisti?.Invoke();
                if (!zorla)
                    Bildirim.Goster(
                        ozet.Yeni > 0
                            ? $"{ozet.Yeni} yeni bayi siparişi geldi (Toptan › Siparişler)."
                            : $"{ozet.Reddedilen} bayi siparişi açılamadı (Bildirimler).",
                        ozet.Reddedilen > 0 ? BildirimTuru.Uyari : BildirimTuru.Bilgi);
            }

            return ozet;
        }
        catch (BaglantiHatasi e)
        {
            BayiBaglantiDurumu.Basarisiz(DateTime.Now, e.Message);
            Gunluk.Yaz("bayi portalı: " + e.Message);
            if (zorla) throw;
            return null;
        }
        catch (IsKuraliHatasi e) when (!zorla)
        {
            BayiBaglantiDurumu.Basarisiz(DateTime.Now, e.Message);
            Gunluk.Yaz("bayi portalı: " + e.Message);
            return null;
        }
        catch (Exception e) when (!zorla)
        {
            // Beklenmeyen hata yoklamayı durdurmaz; bekleme kuralları sürer.
            BayiBaglantiDurumu.Basarisiz(DateTime.Now, "beklenmeyen hata");
            Gunluk.Yaz("bayi portalı: " + e);
            return null;
        }
        finally
        {
            _bayiMesgul = false;
            // The next poll time is set after every attempt, forced or not. The interval is raised
            // to at least 30 and multiplied by the status back-off factor, in seconds. For
            // example, an interval of 60 with factor 2 gives 120 seconds; with no company, 60 is
            // used.
            var carpan = Firma is null ? 60 : Math.Max(BayiPortalServisi.Aralik(Db), 30);
            _bayiSonraki = DateTime.Now.AddSeconds(carpan * BayiBaglantiDurumu.BeklemeKat);
        }
    }

    /// <summary>Örnek firma açık mı?</summary>
    public bool OrnekFirma => Firma?.FirmaId.StartsWith("ornek-", StringComparison.Ordinal) ?? false;

    /// <summary>Deneme için örnek firmayı örnek verileriyle açar; çıkışta silinir.</summary>
    public void OrnekFirmaAc()
    {
        if (OrnekFirma) return;
        // The licence and user details are copied now, before `Cikis` clears the session they come
        // from.
        var lisans = O.Lisans.Icerik ?? throw new IsKuraliHatasi("Örnek firma için önce lisanslı firmanıza giriş yapın.");
        var ad = O.Kullanici.AdSoyad;
        var eposta = O.Kullanici.Eposta;
        var sektor = O.AktifSistem ?? "";
        // The licence, name, email and open system are read before Cikis(), because Cikis() clears the session
        // they come from.
        Cikis();
        try
        {
            // Pooled SQLite connections are released so no open file handle blocks deleting the
            // old sample folder; a failed cleanup is only logged.
            SqliteConnection.ClearAllPools();
            var klasor = Path.Combine(Depo.Kok, "firmalar", "ornek-firma");
            if (Directory.Exists(klasor)) Directory.Delete(klasor, true);
        }
        catch (Exception e)
        {
            Gunluk.Yaz("örnek firma temizliği: " + e.Message);
        }

        var anahtar = Depo.VeriAnahtari("ornek-firma");
        var db = Kurulum.Ac(Depo.DbYolu("ornek-firma"), Saat);
        // `First` throws if the fresh database has no role with this name.
        var rol = db.Roller.First(r => r.Ad == "Firma yöneticisi");
        // The password hash is built from 24 random bytes that are never kept, so the sample user
        // cannot log in with a password.
        var k = db.Kullanicilar.Add(new Kullanici
        {
            Eposta = eposta, AdSoyad = ad, RolId = rol.Id,
            SifreOzeti = Sifre.Ozet(Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)))
        }).Entity;
        db.SaveChanges();
        // Licence built in memory: every module, plus the modules and dependencies of each system
        // the real licence holds; it expires one day from now.
        var sahte = new LisansIcerik
        {
            FirmaId = "ornek-firma", FirmaAd = "Örnek firma", Tur = "ornek", Durum = "aktif",
            Moduller = Modul.Hepsi
                .Union(lisans.Sistemler.SelectMany(h => (Sistemler.Bul(h.Kod)?.Moduller ?? Array.Empty<string>())
                    .Concat(Sistemler.Bul(h.Kod)?.Bagimli ?? Array.Empty<string>()))).ToList(),
            Sistemler = lisans.Sistemler.ToList(),
            Gecerlilik = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds()
        };
        var sonuc = new LisansSonuc(LisansDurumu.Gecerli, sahte, "");
        var oturum = new Oturum
        {
            Kullanici = k, Yetkiler = YerelKimlik.Yetkiler(db, k), Lisans = sonuc,
            Saat = Saat, Sifreleme = new AlanSifreleme(anahtar)
        };
        // The current user is set on the database before scoping and sample data are written.
        db.Kullanici = (k.Id, k.AdSoyad);
        VeriKapsami.Uygula(db, oturum);
        OrnekVeri.Doldur(db, oturum);
        // Açık sistemin hizmet modüllerine özgü örnekler (randevu, tur, servis, adisyon...).
        HizmetOrnek.Kur(db, oturum, sektor);
        // Opened through the normal path, but `OrnekFirma` is true, so no licence timer or dealer
        // polling starts.
        OturumAc(new AcikFirma("ornek-firma", db, oturum, anahtar));
    }

    /// <summary>Lisans denetimi oturumu kapattığında, nedeniyle.</summary>
    public event Action<string>? Atildi;

    private void OturumuKapat(string neden)
    {
        // No-op without a session. The remembered login is cleared before `Cikis`, and the reason
        // is published only after the session is gone.
        if (Firma is null) return;
        Acici.HatirlaCikis();
        Gunluk.Yaz("erişim kaldırıldı: " + neden);
        Cikis();
        Atildi?.Invoke(neden);
    }

    /// <param name="sessiz">Arka plan denetiminde tost atılmaz.</param>
    public async Task LisansYenile(bool sessiz)
    {
        if (Firma is null || Duman) return;
        try
        {
            var sonuc = await Acici.Yenile(Firma.FirmaId);
            // The session may have ended during the await, so `Firma` is checked again before it
            // is used.
            if (Firma is null) return; // yenileme sırasında çıkış
            // A suspended licence ends the session instead of being stored.
            if (sonuc.Durum == LisansDurumu.Askida) { OturumuKapat(sonuc.Mesaj); return; }
            Firma.Oturum.Lisans = sonuc;

            if (!sessiz)
                Bildirim.Goster(sonuc.Yazilabilir ? "Lisans yenilendi." : sonuc.Mesaj,
                    sonuc.Yazilabilir ? BildirimTuru.Bilgi : BildirimTuru.Uyari);
            OturumDegisti?.Invoke();
        }
        catch (IsKuraliHatasi e) when (e is not BaglantiHatasi)
        {
            OturumuKapat(e.Message);
        }
        catch (Exception e) when (!sessiz)
        {
            Bildirim.Goster(e.Message, BildirimTuru.Uyari);
        }
        catch (Exception e)
        {
            Gunluk.Yaz("lisans yenileme: " + e.Message);
        }
    }

    /// <summary>Hatırlanan (şifresiz açılmış) oturumda kritik işlemden önce şifre sorar; son 15 dk içinde doğrulandıysa sormaz.</summary>
    public void KritikDogrula(string islem)
    {
        if (Firma is null || Duman) return;
        var o = Firma.Oturum;
        // No prompt for sessions opened with a password, or when the last check is under 15
        // minutes old. For example, a check 10 minutes ago skips the prompt, while one 16 minutes
        // ago asks again.
        if (!o.Hatirlanan || (o.SonSifreDogrulama is { } t && o.Saat.Simdi - t < TimeSpan.FromMinutes(15))) return;
        var sifre = Ui.Sor("Şifrenizi doğrulayın",
            $"Bu oturum hatırlanan cihazdan şifresiz açıldı. \"{islem}\" için şifrenizi yazın.", "", true);
        // Cancelling or leaving the box empty throws, which aborts the caller's critical
        // operation; only a correct password records the new check time.
        if (string.IsNullOrEmpty(sifre))
            throw new IsKuraliHatasi("İşlem yapılmadı: şifre doğrulanmadı.");

        if (!YerelKimlik.SifreDogrula(Firma.Db, o.Kullanici, sifre, o.Saat))
            throw new IsKuraliHatasi("Şifre hatalı.");
        o.SonSifreDogrulama = o.Saat.Simdi;
    }

    /// <summary>Oturumu kapatır. Örnek firma silinir; gerçek firmada çıkış yedeği alınır ve bekleyen eşitleme kuyruğu gönderilir.</summary>
    public void Cikis()
    {
        // A sample company is deleted here and `Firma` is set to null, so the backup and queue
        // push below never run for it.
        if (Firma is not null && OrnekFirma)
        {
            var fid = Firma.FirmaId;
            Firma.Db.Dispose();
            Firma = null;
            try
            {
                SqliteConnection.ClearAllPools();
                Directory.Delete(Depo.Klasor(fid), true);
            }
            catch (Exception e)
            {
                Gunluk.Yaz("örnek firma silinemedi: " + e.Message);
            }
        }
        // Failures in the backup and in the queue push are logged separately, so one failing does
        // not prevent the other or the dispose.
        if (Firma is not null)
        {
            try
            {
                OtomatikYedek("cikis");
            }
            catch (Exception e)
            {
                Gunluk.Yaz("yedek: " + e.Message);
            }

            try
            {
                // The queue is pushed on exit only in Otomatik mode, and only when it is not empty.
                // Other modes leave the queue as it is.
                if (Firma.Db.Esitleme is { KuyrukSayisi: > 0 } es && es.Mod == EsitlemeModu.Otomatik)
                    es.KuyrukGonder();
            }
            catch (Exception e)
            {
                Gunluk.Yaz("eşitleme kapanış: " + e.Message);
            }

            Firma.Db.Dispose();
        }

        // Timers are stopped after the database is disposed, and listeners are notified last.
        Firma = null;
        _lisansZamanlayici?.Stop();
        _esZamanlayici?.Stop();
        _bayiZamanlayici?.Stop();
        BayiBaglantiDurumu.Sifirla();
        OturumDegisti?.Invoke();
    }

    // ════ Yedekleme ════

    private string ParolaDosyasi => Path.Combine(Depo.Klasor(Firma!.FirmaId), "yedek.parola");

    /// <summary>
    /// False with no company open, which keeps `ParolaDosyasi` from dereferencing a null `Firma`.
    /// </summary>
    public bool YedekParolasiVar => Firma is not null && File.Exists(ParolaDosyasi);

    public void YedekParolasiYaz(string parola)
    {
        // Passwords shorter than 8 characters are refused. The password is stored only in
        // DPAPI-protected form in the company folder.
        if (parola.Length < 8) throw new IsKuraliHatasi("Yedek parolası en az 8 karakter olmalı.");
        File.WriteAllBytes(ParolaDosyasi, new DpapiKasa().Koru(System.Text.Encoding.UTF8.GetBytes(parola)));
    }

    private string? YedekParolasi()
    {
        try
        {
            return YedekParolasiVar
                ? System.Text.Encoding.UTF8.GetString(new DpapiKasa().Coz(File.ReadAllBytes(ParolaDosyasi)))
                : null;
        }
        catch
        {
            // A missing file, or a file that cannot be read or decrypted, counts as no password,
            // so `YedekAl` then asks the user to set one.
            return null;
        }
    }

    /// <summary>Firma yedeğinin alınacağı klasör.</summary>
    public string YedekKlasoru => Db.AyarAl("yedek_klasor", "") is { Length: > 0 } d && Directory.Exists(d)
        ? d
        : Depo.YedekKlasoru(Firma!.FirmaId);

    /// <summary>Firma yedeği alır; parola verilmezse kayıtlı yedek parolası kullanılır.</summary>
    public string YedekAl(string? hedefKlasor = null, string? parola = null, string neden = "elle")
    {
        // An explicit password wins; otherwise the stored one is used, and if neither exists the
        // method throws.
        parola ??= YedekParolasi() ?? throw new IsKuraliHatasi("Önce Ayarlar › Yedekleme'den yedek parolası belirleyin.");
        var klasor = hedefKlasor ?? YedekKlasoru;
        // The name is the cleaned company name, the local timestamp and the reason, with the
        // .amyedek extension.
        var ad = $"{San(FirmaAdi)}-{DateTime.Now:yyyyMMdd-HHmmss}-{neden}.amyedek";
        var yol = Yedek.Al(Db.DosyaYolu, Firma!.VeriAnahtari,
            new YedekBilgi(Firma.FirmaId, FirmaAdi, DateTime.Now, Surum),
            Path.Combine(klasor, ad), parola);
        // Each backup is written to the company's audit log with the file name only.
        Db.Kaydet("yedek.al", "Firma", Firma.FirmaId, Path.GetFileName(yol));
        Db.SaveChanges();
        // Old backups are pruned only in the default folder, with the yedek_tut setting (30 by
        // default) passed to `Yedek.Temizle`.
        if (hedefKlasor == null)
            Yedek.Temizle(klasor, Db.AyarSayi("yedek_tut", 30));
        // The round-trip "o" format is what `OtomatikYedek` parses back for its 24-hour check.
        Db.AyarYaz("son_yedek", DateTime.Now.ToString("o"));
        return yol;
    }

    private static string San(string s)
    {
        // Every character that is not a letter or digit becomes '-', and the ends are trimmed. For
        // example, "Kaya & Oğlu" gives "Kaya---Oğlu". An empty result becomes "firma", and the
        // name is cut to 40 characters.
        var temiz = new string(s.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return temiz.Length == 0 ? "firma" : temiz[..Math.Min(40, temiz.Length)];
    }

    /// <summary>Otomatik yedek: günlük (24 saatte bir) ve çıkışta — ayar açıksa ve yedek parolası varsa.</summary>
    public void OtomatikYedek(string neden)
    {
        // Skipped without a session, in `Duman` mode or when no password is stored; the setting
        // defaults to "acik".
        if (Firma is null || Duman || !YedekParolasiVar) return;
        if (Db.AyarAl("otomatik_yedek", "acik") != "acik") return;
        // Only the "gunluk" reason checks the last backup time. If the last backup was 10 hours
        // ago, the daily run is skipped; the exit run is not.
        if (neden == "gunluk" && DateTime.TryParse(Db.AyarAl("son_yedek", ""), out var t)
            && (DateTime.Now - t).TotalHours < 24)
            return;
        // Exit backups are named with the "otomatik" reason.
        YedekAl(neden: neden == "cikis" ? "otomatik" : neden);
    }

    /// <summary>Güncelleme öncesi her firmanın veritabanı kopyalanır; alınamazsa güncelleme durdurulur.</summary>
    public void GuncellemeOncesiYedek(string yeniSurum)
    {
        // Each local company's database is copied to its backup folder. The first failure is
        // logged and turned into an `IsKuraliHatasi`, which ends the loop.
        foreach (var fid in Depo.YerelFirmalar())
        {
            try
            {
                Yedek.TutarliKopya(Depo.DbYolu(fid),
                    Path.Combine(Depo.YedekKlasoru(fid),
                        $"guncelleme-oncesi-{Surum}-to-{yeniSurum}-{DateTime.Now:yyyyMMddHHmmss}.db"));
            }
            catch (Exception e)
            {
                Gunluk.Yaz("güncelleme öncesi yedek (" + fid + "): " + e.Message);
                throw new IsKuraliHatasi("Güncelleme öncesi yedek alınamadı; güncelleme yapılmadı.");
            }
        }
    }

    /// <summary>Cihaz ayarları; bütün firmalarda geçerlidir.</summary>
    private sealed class CihazAyar
    {
        public string SonEposta { get; set; } = "";
        /// <summary>
        /// Id of the last opened company, written by `OturumAc`.
        /// </summary>
        public string? SonFirma { get; set; } = "";
        public Dictionary<string, string> SonSistem { get; set; } = new();
        public string Tema { get; set; } = "Koyu";
        public bool SonSistemiAc { get; set; }
        public bool AnimasyonAz { get; set; }
        public bool MenuDar { get; set; }
        public bool StandartBaslik { get; set; }
        public bool HataRaporu { get; set; }
        /// <summary>
        /// Screen-open counters used by `SikEkranlar`.
        /// </summary>
        public Dictionary<string, int> EkranSayac { get; set; } = new();
        public List<string> Favoriler { get; set; } = new();
        public bool OtomatikGuncelle { get; set; } = true;
        public List<string> GizliKartlar { get; set; } = new();
        public List<string> KartSirasi { get; set; } = new();
        /// <summary>
        /// Keyed by "company|user|system"; the value is the chosen home layout.
        /// </summary>
        public Dictionary<string, string> AnaEkran { get; set; } = new();
        public Dictionary<string, TabloTercihi> Tablolar { get; set; } = new();
        public string SonGorulenSurum { get; set; } = "";
        public Dictionary<string, string> EsitlemeTercih { get; set; } = new();
        public List<string> SonCalisma { get; set; } = new();
        public Dictionary<string, string> AnaSayfaBolum { get; set; } = new();
        /// <summary>
        /// Per-person pinned operations; an empty list falls back to the profile defaults.
        /// </summary>
        public Dictionary<string, List<string>> PinliIslemler { get; set; } = new();
        public List<string> RehberGoruldu { get; set; } = new();
        public Dictionary<string, List<string>> SonCalismaKisi { get; set; } = new();
        public Dictionary<string, List<string>> FavoriKisi { get; set; } = new();
        public Dictionary<string, string> BaslangicEkrani { get; set; } = new();
        /// <summary>
        /// Per-person recently visited records, capped at 10 by `SonKayitEkle`.
        /// </summary>
        public Dictionary<string, List<SonKayit>> SonKayitlar { get; set; } = new();
        public Dictionary<string, List<string>> KayitliArama { get; set; } = new();
        /// <summary>
        /// "Sik" means compact rows; any other value reads as comfortable.
        /// </summary>
        public string Yogunluk { get; set; } = "Rahat";
    }
}
