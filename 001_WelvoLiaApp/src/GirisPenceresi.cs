/*
 * Runs the sign-in window. The left column shows fixed branding and the right column hosts one
 * screen at a time in `_ic`. The constructor opens either the remembered-device screen or the
 * password screen. Online sign-in results go through FirmalariAc, which either opens the single
 * accessible company through FirmaAc or shows a company picker. FirmaAc opens the session and
 * replaces this window with AnaPencere. The email, password and remember choice are kept in fields
 * so they survive moves between screens. When the server cannot be reached, companies stored on
 * this machine are offered for offline sign-in.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using Bildirim = WelvoLia.App.Arayuz.Bildirim;

namespace WelvoLia.App;

/// <summary>
/// Açılış: MIVODOR hesabı ile giriş (merkez = mivodor.com). Yerel kayıtlı firmalar sunucu erişilemezse çevrimdışı açılır.
/// </summary>
public sealed class GirisPenceresi : Window
{
    /// <summary>
    /// Host for the current screen. Goster swaps its Content, and the background remembered-login
    /// task compares Content by reference to tell whether the user has since moved to another
    /// screen.
    /// </summary>
    private readonly ContentControl _ic = new();
    /// <summary>
    /// Notification stack that shares the right-hand grid cell with `_ic`. It is bottom-aligned so
    /// messages appear below the form.
    /// </summary>
    private readonly StackPanel _bildirim = new() { VerticalAlignment = VerticalAlignment.Bottom,
        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 20) };
    /// <summary>
    /// True while an action started through Mesgul is running. A second click during that time is
    /// ignored instead of starting a parallel request.
    /// </summary>
    private bool _mesgul;
    /// <summary>
    /// Values carried between screens. `_sifre` is cleared once FirmaAc has used it, and it is left
    /// empty after a remembered login, which needs no password.
    /// </summary>
    private string _eposta = "", _sifre = "";
    /// <summary>
    /// Remember-device choice kept outside the checkbox, because GirisEkrani builds a new checkbox
    /// every time it runs.
    /// </summary>
    private bool _hatirla;

    private static Uygulama U => Uygulama.Mevcut;

    public GirisPenceresi()
    {
        Title = "MIVODOR ONE Business";
        Width = 980; Height = 680;
        MinWidth = 760; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "Zemin");
        // If the icon resource cannot be loaded, the exception is swallowed and the window still
        // opens.
        try { Icon = new BitmapImage(new Uri("pack://application:,,,/WelvoLia;component/Assets/app.ico")); }
        catch { /* ikon kaynağı yoksa varsayılan ikon kalır */ }

        var izgara = new Grid();
        // Star widths split the space 0.9 : 1.1, so the branding column gets about 45% and the
        // form column about 55% at any window size.
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });

        var kenar = new Border();
        kenar.SetResourceReference(Border.BackgroundProperty, "KenarCubugu");
        var icerik = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(44) };
        // A missing logo is ignored; the branding text is still added without the image.
        try { icerik.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/WelvoLia;component/Assets/logo.png")), Width = 64, Height = 64,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,0,0,18) }); } catch { }
        icerik.Children.Add(Ui.Metin("MIVODOR", 30, "Metin", FontWeights.Bold));
        icerik.Children.Add(Ui.Metin("ONE", 22, "Vurgu", FontWeights.Bold));
        icerik.Children.Add(Ui.Metin("İşletmenizin tüm kontrolü tek yerde.", 14, "Metin2"));
        var cizgi = new Border { Width = 48, Height = 3, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 22, 0, 22) };
        cizgi.SetResourceReference(Border.BackgroundProperty, "Vurgu");
        icerik.Children.Add(cizgi);
        // Each feature line is an icon-font glyph docked left in a fixed 28-wide column, with
        // wrapping text filling the rest of the row.
        foreach (var (glif, satir) in new[]
        {
            ("\uE8F0", "İnternet olmadan da çalışır"),
            ("\uE895", "Veri bu cihazda kalır ya da sizin seçtiğiniz eşitlemeyle paylaşılır"),
            ("\uE72E", "Şifreli yedek, kayıt silinmez — iptal edilir"),
        })
        {
            var sol = new TextBlock { Text = glif, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15,
                Width = 28, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) };
            sol.SetResourceReference(TextBlock.ForegroundProperty, "Vurgu");
            var dp = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(sol, Dock.Left);
            dp.Children.Add(sol);
            dp.Children.Add(Ui.Metin(satir, 13.5, "Metin2"));
            icerik.Children.Add(dp);
        }
        icerik.Children.Add(Ui.Bosluk(20));
        icerik.Children.Add(Ui.Metin("Sürüm " + Uygulama.Surum + " · Mivodor Development", 11.5, "Metin3"));
        kenar.Child = icerik;
        izgara.Children.Add(kenar);

        var sag = new Grid();
        Grid.SetColumn(sag, 1);
        // MaxWidth keeps the forms at most 420 wide, centred in the right column however wide the
        // window grows.
        _ic.MaxWidth = 420; _ic.VerticalAlignment = VerticalAlignment.Center; _ic.Margin = new Thickness(40);
        sag.Children.Add(_ic);
        // Added after `_ic` in the same cell, so notifications draw on top of the form.
        sag.Children.Add(_bildirim);
        izgara.Children.Add(sag);
        Content = izgara;

        // Points the shared notification target at this window's panel, so Bildirim.Goster calls
        // made while this window is open show up here.
        Bildirim.Kap = _bildirim;
        // The remembered-email screen is used only when U.Duman is false and a remembered email
        // exists; otherwise the normal password screen opens.
        if (!U.Duman && U.Acici.HatirlananEposta is { } hatirlanan)
            HatirlananEkrani(hatirlanan);
        else
            GirisEkrani();
    }

    private void HatirlananEkrani(string eposta)
    {
        // Placeholder screen shown while the remembered login runs in the background.
        var p = Baslik("Hoş geldiniz", eposta + " olarak giriş yapılıyor…");
        p.Children.Add(Ui.Metin("Bu bilgisayar hatırlanıyor. Hesabınız, şifre değişikliği ve firma erişiminiz mivodor.com'da denetleniyor.", 12.5, "Metin3"));
        p.Children.Add(Ui.Bosluk(10));
        // Forgetting the device clears the remembered login before returning to the password
        // screen. The background task then sees that the content changed and drops its result.
        p.Children.Add(Bag("Başka hesapla giriş yap (bu cihazı unut)", () => { U.Acici.HatirlaCikis(); GirisEkrani(); }));
        Goster(p);
        _ = Ui.GuvenliAsync(async () =>
        {
            MerkezGirisSonuc? r;
            // A business-rule error, such as a revoked or expired remember token, sends the user
            // to the password form with the server's message. Other exceptions are left to Ui.GuvenliAsync.
            try { r = await U.Acici.HatirlananGiris(); }
            catch (IsKuraliHatasi e) { if (ReferenceEquals(_ic.Content, p)) GirisEkrani(e.Message); return; }
            // The user may have left this screen (forgot the device) while the call was running.
            if (!ReferenceEquals(_ic.Content, p)) return;
            // A null result is treated as "server not reachable". The email is pre-filled so the
            // user only has to type the password.
            if (r is null)
            {
                _eposta = eposta;
                GirisEkrani("Sunucuya ulaşılamadı: hatırlanan giriş için internet gerekir. Şifrenizle giriş yapabilirsiniz (çevrimdışı da çalışır).");
                return;
            }
            // A remembered login supplies no password, so `_sifre` is emptied before FirmaAc
            // passes it on.
            _eposta = r.Kullanici.Eposta; _sifre = "";
            U.SonEposta = _eposta;
            FirmalariAc(r);
        });
    }

    /// <summary>Merkez hesabındaki firmalar — erişilemeyenler listede grilenir.</summary>
    private void FirmalariAc(MerkezGirisSonuc r, string? mfa = null)
    {
        // Companies that came with a token are the ones the user can actually open.
        var erisilen = r.Firmalar.Where(x => x.Jeton is not null).ToList();
        var bir = r.Erisim;
        // A denied access result stops sign-in only if no company has a token. If at least one has
        // a token, the flow continues despite the denial.
        if (bir is not null && !bir.Izin)
        {
            // Erişim izni yoksa ve jetonlu firma da yoksa giriş ekranına mesajla dönülür.
            if (!r.Firmalar.Any(x => x.Jeton is not null)) { GirisEkrani(bir.Mesaj); return; }
        }
        // Runs after the access check, so an account with no companies and a denied access result
        // gets the server's message instead of this one.
        if (r.Firmalar.Count == 0)
        {
            GirisEkrani("Hesabınız açık; ancak henüz bir firmaya bağlı değil ya da firma onayı bekleniyor. Onaylandığında e-posta alacaksınız.");
            return;
        }
        // Opens directly only when the account has exactly one company and it is accessible. With
        // two companies of which one is accessible, the picker is still shown so the unavailable
        // one is visible.
        if (erisilen.Count == 1 && r.Firmalar.Count == 1)
        {
            FirmaAc(erisilen[0].Id, mfa, true);
            return;
        }
        // Each entry's badge text is the server's message when it is non-empty, otherwise the
        // status translated by Durum. Entries without a token become disabled buttons.
        FirmaSecimi(r.Firmalar.Select(x => (x.Id, x.Ad, x.Jeton is not null, x.Mesaj != "" ? x.Mesaj : Durum(x.Durum))).ToList(), mfa, true);
    }

    private void Goster(UIElement e)
    {
        _ic.Content = e;
        if (e is FrameworkElement fe)
        {
            // Ekran değiştiğinde odak ilk girilebilir alana taşınır.
            Ui.Belir(fe);
            // Focus is moved at Input priority so it runs after the new content has been attached
            // and laid out.
            fe.Dispatcher.BeginInvoke(() => fe.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First)), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// `_mesgul` and the wait cursor are reset in finally, so a thrown rule error or a failed
    /// request does not leave the window stuck as busy.
    /// </summary>
    private async Task Mesgul(Func<Task> a)
    {
        if (_mesgul) return;
        _mesgul = true; Cursor = System.Windows.Input.Cursors.Wait;
        try { await Ui.GuvenliAsync(a); }
        finally { _mesgul = false; Cursor = null; }
    }

    /// <summary>
    /// Returns the StackPanel so callers can keep appending rows under the title and subtitle.
    /// </summary>
    private static StackPanel Baslik(string b, string a) => Ui.Dikey(
        Ui.Metin(b, 24, "Metin", FontWeights.SemiBold),
        Ui.Metin(a, 13, "Metin2"),
        Ui.Bosluk(18));

    /// <summary>
    /// Link-style ghost button, left-aligned and shifted 10 units left.
    /// </summary>
    private static Button Bag(string metin, Action a)
    {
        var d = Ui.Dugme(metin, a, "HayaletDugme");
        d.HorizontalAlignment = HorizontalAlignment.Left; d.Margin = new Thickness(-10, 0, 0, 0);
        return d;
    }

    /// <summary>Ana giriş ekranı: E-posta + şifre. Çevrimdışıysa kayıtlı firmalar doğrudan açılır.</summary>
    private void GirisEkrani(string? mesaj = null, bool mfa = false)
    {
        // The email field shows `_eposta` when set, otherwise the last email used. The password
        // field always starts empty.
        var f = new Form()
            .Metin("eposta", "E-posta", _eposta == "" ? U.SonEposta : _eposta, zorunlu: true)
            .Sifre("sifre", "Şifre", zorunlu: true);
        // The code field appears only on the second pass, after the server raised MfaGerekli.
        if (mfa) f.Metin("mfa", "Doğrulama kodu (6 hane)", zorunlu: true);
        var hatirla = new CheckBox
        {
            Content = "Bu cihazı 10 gün hatırla",
            IsChecked = _hatirla,
            Margin = new Thickness(0, 2, 0, 4),
            ToolTip = "10 gün boyunca bu bilgisayarda şifre sorulmaz. Şifreniz saklanmaz; iptal edilebilir bir belirteç Windows'un korumalı alanında tutulur. Ortak kullanılan bilgisayarda işaretlemeyin.",
        };
        Ui.AutomationAdi(hatirla, "Bu cihazı 10 gün hatırla");
        // The checkbox writes straight into `_hatirla`, so the choice is still there when the
        // screen is rebuilt for the MFA step.
        hatirla.Checked += (_, _) => _hatirla = true;
        hatirla.Unchecked += (_, _) => _hatirla = false;
        // Giris runs inside Mesgul, so exceptions such as an empty password reach Ui.GuvenliAsync
        // instead of escaping the click handler.
        var giris = Ui.Dugme("Giriş yap", () => _ = Mesgul(() => Giris(f, mfa)), "BirincilDugme");
        giris.IsDefault = true; giris.HorizontalAlignment = HorizontalAlignment.Stretch; giris.Margin = new Thickness(0, 6, 0, 10);

        var panel = Baslik("Giriş", "MIVODOR hesabınızla giriş yapın. İnternet yoksa daha önce giriş yaptığınız firmalar çevrimdışı açılır.");
        // Styled as information for the MFA prompt and as a warning for every other message.
        if (mesaj is not null) panel.Children.Add(Ui.Uyari(mesaj, mfa ? "bilgi" : "uyari"));
        panel.Children.Add(f.Ciz(1));
        panel.Children.Add(hatirla);
        panel.Children.Add(Ui.Metin("Ortak kullanılan bilgisayarda işaretlemeyin. Çıkış yaptığınızda hatırlama kapanır.", 11.5, "Metin3"));
        panel.Children.Add(giris);
        // Yerel kayıtlı firmalar: internet olmasa da o firmalar açılabilir
        // (şifre aynı makinede doğrulanır; lisansın geçerlilik süresi son çevrimiçi doğrulamaya bağlı).
        if (!mfa && U.Depo.YerelFirmalar().Any())
        {
            // The offline button calls synchronous code through Ui.Guvenli rather than Mesgul,
            // because it makes no network call.
            var cevrimdisi = Ui.Dugme("Çevrimdışı çalış", () => Ui.Guvenli(() => Cevrimdisi(f)), "",
                "İnterneti beklemeden bu bilgisayarda kayıtlı firmayı açar. Şifreniz bu bilgisayarda doğrulanır; lisans son çevrimiçi doğrulamanın izin verdiği süre kadar geçerlidir.");
            cevrimdisi.HorizontalAlignment = HorizontalAlignment.Stretch;
            cevrimdisi.Margin = new Thickness(0, 0, 0, 12);
            panel.Children.Add(cevrimdisi);
        }
        panel.Children.Add(Bag("Hesap oluştur", KayitEkrani));
        panel.Children.Add(Bag("Şifremi unuttum", SifreUnuttumEkrani));
        // Passes whatever is currently typed in the email box, trimmed, to the verification
        // screen.
        panel.Children.Add(Bag("E-posta doğrulama kodum var", () => DogrulaEkrani(((TextBox)f.Kontrol("eposta")).Text.Trim())));
        // Focus goes to the code field in MFA mode, otherwise to the password field when an email
        // is already filled in.
        if (mfa) { Dispatcher.BeginInvoke(() => f.Kontrol("mfa").Focus(), System.Windows.Threading.DispatcherPriority.Input); }
        else if ((_eposta == "" ? U.SonEposta : _eposta) != "") { Dispatcher.BeginInvoke(() => f.Kontrol("sifre").Focus(), System.Windows.Threading.DispatcherPriority.Input); }
        Goster(panel);
    }

    private async Task Giris(Form f, bool mfaVar)
    {
        // The email is trimmed and lower-cased; the password is used exactly as typed.
        _eposta = f.Metin("eposta").Trim().ToLowerInvariant(); _sifre = f.Metin("sifre");
        // An empty password is rejected before any network call.
        if (_sifre == "") throw new IsKuraliHatasi("Şifrenizi yazın.");
        var mfa = mfaVar ? f.Metin("mfa") : null;
        try
        {
            // An MFA challenge or a connection error surfaces as an exception and is handled by
            // the catch blocks below.
            var r = await U.Acici.CevrimiciGiris(_eposta, _sifre, mfa, hatirla: _hatirla);
            U.SonEposta = _eposta;
            FirmalariAc(r, mfa);
        }
        catch (MfaGerekli)
        {
            GirisEkrani("Doğrulama uygulamanızdaki kodu girin.", mfa: true);
        }
        catch (BaglantiHatasi e) when (U.Depo.YerelFirmalar().Any())
        {
            // İnternet yok ama bu makinede daha önce açılmış firmalar var: çevrimdışı dene
            // (yerel firma kaydında da şifre doğrulanır).
            var yerel = U.Depo.YerelFirmalar().Select(id => (id, YerelAd(id), true, "Çevrimdışı")).ToList();
            // The connection filter on the catch means this branch runs only when local companies
            // exist. Without them, the connection error falls through to Ui.GuvenliAsync.
            Bildirim.Goster("Sunucuya ulaşılamadı (" + e.Message + "). Çevrimdışı giriş deneniyor.", BildirimTuru.Uyari);
            // One local company opens directly with the typed password; several open the offline
            // picker.
            if (yerel.Count == 1) { FirmaAc(yerel[0].id, mfa, cevrimici: false); return; }
            FirmaSecimi(yerel, mfa, cevrimici: false);
        }
    }

    /// <summary>
    /// Offline path: the input is normalised the same way as in Giris, but no server call is made
    /// and no MFA code is used.
    /// </summary>
    private void Cevrimdisi(Form f)
    {
        _eposta = f.Metin("eposta").Trim().ToLowerInvariant(); _sifre = f.Metin("sifre");
        if (_sifre == "") throw new IsKuraliHatasi("Şifrenizi yazın (çevrimdışı girişte şifre bu bilgisayarda doğrulanır).");
        // Every local company is listed as enabled; the password check happens later in FirmaAc.
        var yerel = U.Depo.YerelFirmalar().Select(id => (id, YerelAd(id), true, "Bu bilgisayarda")).ToList();
        if (yerel.Count == 1) FirmaAc(yerel[0].id, null, false);
        else FirmaSecimi(yerel, null, false);
    }

    /// <summary>Firma seçim ekranları için gösterilen durum metni.</summary>
    private static string Durum(string d) => d switch
    {
        "beklemede" => "Onay bekliyor", "askida" => "Askıda", "iptal" => "İptal",
        "reddedildi" => "Reddedildi", _ => d,
    };

    /// <summary>
    /// Builds the display name from the stored token. The part before the first dot is
    /// base64url-decoded and parsed as JSON, and its "firmaAd" property is read.
    /// </summary>
    private string YerelAd(string id)
    {
        try
        {
            var jeton = U.Depo.JetonOku(id);
            // With no token, or on any decode or parse failure, the company id itself is shown.
            if (jeton is null) return id;
            using var doc = JsonDocument.Parse(LisansDogrulayici.B64UrlCoz(jeton.Split('.')[0]));
            return doc.RootElement.TryGetProperty("firmaAd", out var fa) ? fa.GetString() ?? id : id;
        }
        catch { return id; }
    }

    private void FirmaSecimi(System.Collections.Generic.List<(string id, string ad, bool etkin, string not)> l, string? mfa, bool cevrimici)
    {
        var p = Baslik("Firma seçin", cevrimici ? "Erişiminiz olan firmalar." : "Bu bilgisayarda kayıtlı firmalar (çevrimdışı).");
        // Sorting by the bool puts the last-used company first, and the stable sort keeps the
        // others in order. For example, A, B, C with B last used becomes B, A, C.
        foreach (var (id, ad, etkin, not) in l.OrderByDescending(x => x.id == U.SonFirma))
        {
            // Companies without access are shown but disabled, so they cannot be clicked.
            var b = new Button { HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(14, 10, 14, 10), IsEnabled = etkin };
            var dp = new DockPanel();
            // A badge is drawn only for non-empty text, with warning styling when the entry is
            // disabled.
            if (not != "") { var r = Ui.Rozet(not, etkin ? "" : "uyari"); DockPanel.SetDock(r, Dock.Right); dp.Children.Add(r); }
            dp.Children.Add(Ui.Metin(ad, 14, "Metin", FontWeights.SemiBold, false));
            b.Content = dp;
            b.Click += (_, _) => Ui.Guvenli(() => FirmaAc(id, mfa, cevrimici));
            p.Children.Add(b);
        }
        // Going back rebuilds the password screen; `_eposta` keeps the email that was typed.
        p.Children.Add(Bag("← Geri", () => GirisEkrani()));
        Goster(p);
    }

    private void FirmaAc(string firmaId, string? mfa = null, bool cevrimici = true)
    {
        // An MFA challenge sends the user back to the password screen with a code field. A
        // remember-token failure forgets the device and shows its message on the password screen.
        try
        {
            // Uses the email and password from the fields. For offline opening, `cevrimici` is
            // false.
            var af = U.Acici.FirmaAc(firmaId, _eposta, _sifre, mfa, cevrimici);
            _sifre = "";                          // şifre kullanıldıktan sonra bellekten silinir
            // Sign-in is written through af.Db; SaveChanges is needed after Kaydet for the entry
            // to be stored.
            U.OturumAc(af);
            af.Db.Kaydet("giris.cihaz", "Kullanici", af.Oturum.Kullanici.Id.ToString(), Environment.MachineName);
            af.Db.SaveChanges();
            // The backup is triggered right after the session opens.
            U.OtomatikYedek("gunluk");
            var ac = new AnaPencere();
            // The new window becomes the main window and is shown before this one closes, so the
            // application always has an open window.
            Application.Current.MainWindow = ac;
            ac.Show(); Close();
            // If the license is not writable, its message is shown as a warning.
            if (!af.Oturum.Lisans.Yazilabilir) Bildirim.Goster(af.Oturum.Lisans.Mesaj, BildirimTuru.Uyari);
            Guncelleyici.Denetle(elle: false);    // açılışta merkezde yeni sürüm var mı?
            // Sync information is shown only when it is non-empty.
            if (U.Acici.EsitlemeBilgi != "") Bildirim.Goster(U.Acici.EsitlemeBilgi, BildirimTuru.Bilgi);
        }
        catch (MfaGerekli) { GirisEkrani("Doğrulama uygulamanızdaki kodu girin.", mfa: true); }
        catch (HatirlamaKullanilamaz e) { U.Acici.HatirlaCikis(); GirisEkrani(e.Message); }
    }

    // --- KAYIT ---
    private void KayitEkrani()
    {
        // Phone and invite code are optional; the others are required.
        var f = new Form()
            .Metin("ad", "Ad soyad", zorunlu: true)
            .Metin("eposta", "E-posta", zorunlu: true)
            .Metin("tel", "Telefon", zorunlu: false)
            .Metin("firma", "Firma adı", zorunlu: true, ipucu: "Yeni firma mivodor.com onayından sonra açılır.")
            .Sifre("s1", "Şifre (en az 10 karakter)", zorunlu: true)
            .Sifre("s2", "Şifre tekrar", zorunlu: true)
            .Metin("davet", "Davet kodu (varsa)", zorunlu: false);
        var kvkk = new CheckBox
        {
            Content = new TextBlock { Text = "Kullanım koşullarını ve KVKK aydınlatma metnini (mivodor.com/kvkk) okudum.", TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 4, 0, 10),
        };
        // Checks run in order: consent, matching passwords, then password strength. Any failure
        // throws before the server is contacted.
        var kayit = Ui.Dugme("Hesap oluştur", () => _ = Mesgul(async () =>
        {
            if (kvkk.IsChecked != true) throw new IsKuraliHatasi("Devam etmek için metni onaylayın.");
            var s1 = f.Metin("s1");
            if (s1 != f.Metin("s2")) throw new IsKuraliHatasi("Şifreler aynı değil.");
            // Sifre.Zayif returns null for an acceptable password, otherwise a message that
            // becomes the rule error. It is given the email and name as well.
            var zayif = Sifre.Zayif(s1, f.Metin("eposta"), f.Metin("ad"));
            if (zayif is not null) throw new IsKuraliHatasi(zayif);
            await U.Merkez.Kayit(f.Metin("ad"), f.Metin("eposta"), s1, f.Metin("firma"), f.Metin("tel"), f.Metin("davet"));
            _eposta = f.Metin("eposta").Trim().ToLowerInvariant();
            // The password is passed on so the verification screen does not ask for it again.
            DogrulaEkrani(_eposta, s1);
            Bildirim.Goster("Doğrulama kodu e-posta adresinize gönderildi.", BildirimTuru.Olumlu);
        }), "BirincilDugme");
        kayit.HorizontalAlignment = HorizontalAlignment.Stretch;
        var p = Baslik("Hesap oluştur", "Hesabınız mivodor.com'da açılır. Firma kaydı Mivodor onayından sonra etkinleşir; ekibinizi daha sonra davet edebilirsiniz.");
        p.Children.Add(f.Ciz(1));
        p.Children.Add(kvkk);
        p.Children.Add(kayit);
        p.Children.Add(Ui.Bosluk(8));
        p.Children.Add(Bag("← Girişe dön", () => GirisEkrani()));
        // The registration form is taller than the others, so it scrolls within a 600 height
        // limit.
        var kaydirma = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 600 };
        Goster(kaydirma);
    }

    private void DogrulaEkrani(string eposta, string? sifre = null)
    {
        var f = new Form()
            .Metin("eposta", "E-posta", eposta, zorunlu: true)
            .Metin("kod", "Doğrulama kodu", zorunlu: true);
        if (sifre is null) f.Sifre("s", "Hesap oluştururken belirlediğiniz şifre", zorunlu: true);
        var dogrula = Ui.Dugme("Doğrula", () => _ = Mesgul(async () =>
        {
            var e = f.Metin("eposta");
            // The code is trimmed before sending; the email is sent exactly as typed in the field.
            await U.Merkez.EpostaDogrula(e, f.Metin("kod").Trim(), sifre ?? f.Metin("s"));
            _eposta = e;
            GirisEkrani("E-posta doğrulandı. Firma onayından sonra giriş yapabilirsiniz; davetle eklendiyseniz hemen girebilirsiniz.");
        }), "BirincilDugme");
        dogrula.IsDefault = true; dogrula.HorizontalAlignment = HorizontalAlignment.Stretch;
        var p = Baslik("E-posta doğrulama", "E-postanıza gelen kodu girin (gelen kutusu ve gereksiz klasörüne bakın).");
        p.Children.Add(f.Ciz(1));
        p.Children.Add(dogrula);
        p.Children.Add(Ui.Bosluk(8));
        p.Children.Add(Bag("← Girişe dön", () => GirisEkrani()));
        Goster(p);
    }

    // --- ŞİFRE UNUTTUM ---
    private void SifreUnuttumEkrani()
    {
        // The email is pre-filled the same way as on the password screen.
        var f = new Form().Metin("eposta", "E-posta", _eposta == "" ? U.SonEposta : _eposta, zorunlu: true);
        var gonder = Ui.Dugme("Kod gönder", () => _ = Mesgul(async () =>
        {
            await U.Merkez.SifreUnuttum(f.Metin("eposta"));
            SifirlaEkrani(f.Metin("eposta"));
            // The wording does not reveal whether the account exists.
            Bildirim.Goster("Hesap varsa sıfırlama kodu gönderildi.", BildirimTuru.Olumlu);
        }), "BirincilDugme");
        gonder.IsDefault = true; gonder.HorizontalAlignment = HorizontalAlignment.Stretch;
        var p = Baslik("Şifremi unuttum", "Hesabınıza kayıtlı e-postaya sıfırlama kodu gönderilir.");
        p.Children.Add(f.Ciz(1));
        p.Children.Add(gonder);
        p.Children.Add(Ui.Bosluk(8));
        // Lets a user who already has a code go straight to the reset screen without requesting a
        // new one.
        p.Children.Add(Bag("Kodum var", () => SifirlaEkrani(f.Metin("eposta"))));
        p.Children.Add(Bag("← Girişe dön", () => GirisEkrani()));
        Goster(p);
    }

    private void SifirlaEkrani(string eposta)
    {
        var f = new Form()
            .Metin("eposta", "E-posta", eposta, zorunlu: true)
            .Metin("kod", "Sıfırlama kodu", zorunlu: true)
            .Sifre("s1", "Yeni şifre", zorunlu: true)
            .Sifre("s2", "Yeni şifre tekrar", zorunlu: true);
        var al = Ui.Dugme("Şifreyi değiştir", () => _ = Mesgul(async () =>
        {
            var s1 = f.Metin("s1");
            if (s1 != f.Metin("s2")) throw new IsKuraliHatasi("Şifreler aynı değil.");
            // The strength check here is given the email but no name.
            var zayif = Sifre.Zayif(s1, f.Metin("eposta"));
            if (zayif is not null) throw new IsKuraliHatasi(zayif);
            await U.Merkez.SifreSifirla(f.Metin("eposta"), f.Metin("kod").Trim(), s1);
            _eposta = f.Metin("eposta");
            // The message tells the user an online sign-in is needed before offline sign-in works
            // with the new password.
            GirisEkrani("Şifreniz değişti. Yeni şifrenizle giriş yapın (çevrimdışı giriş için bir kez çevrimiçi giriş gerekir).");
        }), "BirincilDugme");
        al.IsDefault = true; al.HorizontalAlignment = HorizontalAlignment.Stretch;
        var p = Baslik("Yeni şifre", "");
        p.Children.Add(f.Ciz(1));
        p.Children.Add(al);
        p.Children.Add(Ui.Bosluk(8));
        p.Children.Add(Bag("← Girişe dön", () => GirisEkrani()));
        Goster(p);
    }
}
