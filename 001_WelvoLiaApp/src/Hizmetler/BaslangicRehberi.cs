/*
 * Shows a modal start-up wizard built from a list of step builders: a welcome summary, an optional
 * data-location step, and a first-task picker. Goster calls the current step's Func<UIElement> on
 * every visit, so a step is rebuilt from the fields _secim and _onay rather than from old
 * controls. Ileri, Geri and DumanIleri only move the index _i. Every way of leaving ends in
 * Kaydet, which runs once, marks the guide as seen and, only when the data step was part of the
 * list, stores the sync choice and then either queues a backup and re-login or shows a notice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Platform;

namespace WelvoLia.App.Hizmetler
{
    /// <summary>
    /// Plain data holder: Id is nullable, while the three strings default to empty rather than
    /// null.
    /// </summary>
    public sealed class SonKayit
    {
        public int? Id { get; set; }
        public string Ekran { get; set; } = "";
        public string Baslik { get; set; } = "";
        public string Suzgec { get; set; } = "";
    }
}

namespace WelvoLia.App.Arayuz
{
    public sealed class BaslangicRehberi : Window
    {
        private readonly AnaPencere _p;
        /// <summary>
        /// Index into _adimlar; it stays within 0..Count-1 because Geri only decrements above 0 and
        /// Ileri/DumanIleri only increment below the last step.
        /// </summary>
        private int _i;
        private EsitlemeModu _secim = EsitlemeModu.Yerel;
        /// <summary>
        /// _esitlemeSoruldu is set only when the Veri step is added; _onay follows the confirmation
        /// checkbox and is reset whenever the radio selection changes.
        /// </summary>
        private bool _esitlemeSoruldu, _onay;
        /// <summary>
        /// Recreated each time OnayGoster runs a non-local branch, so it can stay null; Ileri
        /// focuses it through ?. for that reason.
        /// </summary>
        private CheckBox? _onayKutu;
        private readonly ContentControl _ic = new();
        private readonly TextBlock _adim = Ui.Metin("", 11.5, "Metin3");
        private readonly System.Collections.Generic.List<Func<UIElement>> _adimlar = new();
        private readonly Button _ileri, _geri;
        /// <summary>
        /// Stays -1 when the Veri step is absent, so the check in Ileri can never match a real
        /// index.
        /// </summary>
        private int _veriAdim = -1;
        /// <summary>
        /// Makes Kaydet run once: Bitir calls Kaydet and then Close, and Close raises Closing,
        /// which calls Kaydet again.
        /// </summary>
        private bool _bitti;

        private static Uygulama U => Uygulama.Mevcut;

        /// <summary>
        /// Returns without a window when U.Duman is set or no firm is loaded; zorla true skips the
        /// preference checks that decide automatic opening.
        /// </summary>
        public static void Ac(AnaPencere p, bool zorla)
        {
            if (U.Duman || U.Firma == null) return;
            if (!zorla)
            {
                // Kendiliğinden yalnız ilk kurulumda ya da eşitleme modu seçimi gerekip henüz tercih yapılmamışsa açılır.
                if (!U.RehberGorulmeli && (!U.Acici.ModSecimiGerekli || U.EsitlemeTercihi(U.Firma!.FirmaId) != null)) return;
            }
            // ShowDialog blocks the caller until the wizard closes.
            Olustur(p).ShowDialog();
        }

        public static BaslangicRehberi Olustur(AnaPencere p) => new(p);

        private BaslangicRehberi(AnaPencere p)
        {
            _p = p;
            Title = "Başlangıç — MIVODOR ONE Business";
            Width = 760; Height = 600;
            MinWidth = 560; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            // WPF raises an error when Owner is a window that has never been shown, so the owner
            // is set only for a visible main window.
            if (p.IsVisible) Owner = p;
            SetResourceReference(BackgroundProperty, "Zemin");
            SetResourceReference(ForegroundProperty, "Metin");
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            FontSize = 13;

            _adimlar.Add(Hosgeldin);
            // The data step is added only when this firm has no stored preference and U.Esitleme
            // is null. With it the steps are 0 Hosgeldin, 1 Veri, 2 IlkIs and _veriAdim is 1;
            // without it there are two steps.
            if (U.EsitlemeTercihi(U.Firma!.FirmaId) == null && U.Esitleme == null)
            {
                _veriAdim = _adimlar.Count;
                _adimlar.Add(Veri);
                _esitlemeSoruldu = true;
            }
            _adimlar.Add(IlkIs);

            // Alt çubuk (atlama tamamen kalkmadı: Geri / Geç / İleri)
            var alt = new DockPanel { Margin = new Thickness(28, 0, 28, 20), LastChildFill = false };
            var geçBtn = Ui.Dugme("Şimdilik geç", Bitir, "HayaletDugme", "Rehberi kapatır. Hesap menüsünden (sağ üst) yeniden açabilirsiniz.");
            DockPanel.SetDock(geçBtn, Dock.Left);
            alt.Children.Add(geçBtn);
            _adim.VerticalAlignment = VerticalAlignment.Center;
            _adim.Margin = new Thickness(14, 0, 0, 0);
            DockPanel.SetDock(_adim, Dock.Left);
            alt.Children.Add(_adim);
            _ileri = Ui.Dugme("İleri", Ileri, "BirincilDugme");
            _ileri.IsDefault = true;
            _ileri.MinWidth = 120;
            DockPanel.SetDock(_ileri, Dock.Right);
            alt.Children.Add(_ileri);
            // The _i > 0 guard keeps the index in range even though the button is also hidden on
            // the first step.
            _geri = Ui.Dugme("Geri", () => { if (_i > 0) { _i--; Goster(); } });
            _geri.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(_geri, Dock.Right);
            alt.Children.Add(_geri);
            var dip = new DockPanel();
            DockPanel.SetDock(alt, Dock.Bottom);
            dip.Children.Add(alt);
            _ic.Margin = new Thickness(28, 24, 28, 12);
            dip.Children.Add(new ScrollViewer { Content = _ic, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = dip;
            // Closing from the title bar also goes through Kaydet, so the preference is stored
            // whichever way the window ends.
            Closing += (_, _) => Kaydet();
            Goster();
        }

        private void Goster()
        {
            // The builder runs on every visit, so going back to Veri rebuilds the radios from
            // _secim and the checkbox from _onay.
            _ic.Content = _adimlar[_i]();
            _adim.Text = $"Adım {_i + 1} / {_adimlar.Count}";
            _geri.Visibility = _i == 0 ? Visibility.Collapsed : Visibility.Visible;
            // On the last step the same button reads "Bitir", and Ileri then calls Bitir instead
            // of moving on.
            _ileri.Content = _i == _adimlar.Count - 1 ? "Bitir" : "İleri";
            if (_ic.Content is FrameworkElement fe) Gecis.Gir(fe, 8, 180, 0);
        }

        private void Ileri()
        {
            // Veri tercihi adımı onaysız bitmez: kutucuğu dikkatsizce geçip başka bilgisayardan kaynak aktarımı tetiklemesin.
            if (_i == _veriAdim && _secim != EsitlemeModu.Yerel && !_onay)
            {
                Bildirim.Goster("Eşitlemeyi açmak için firma ve hesabı onaylayın (ya da \"Yalnızca bu cihazda\"yı seçin).",
                    BildirimTuru.Uyari);
                _onayKutu?.Focus();
                return;
            }
            if (_i < _adimlar.Count - 1) { _i++; Goster(); }
            else Bitir();
        }

        // Otomasyon (duman) için: adımı ileri al. Son adımdaysa false döner.
        public bool DumanIleri()
        {
            // Unlike Ileri, this skips the confirmation check on the data step. At the last step
            // it returns false and does not finish the wizard.
            if (_i >= _adimlar.Count - 1) return false;
            _i++; Goster(); return true;
        }

        private void Bitir()
        {
            Kaydet();
            // Close is skipped for a wizard built with Olustur but never shown, while Kaydet still
            // runs.
            if (IsVisible) Close();
        }

        private void Kaydet()
        {
            if (_bitti) return;
            // The flag is set before any work, so the Closing call that follows Close returns at
            // once.
            _bitti = true;
            // The guide counts as seen even when the user skips it with "Şimdilik geç".
            U.RehberGorduIsaretle();
            if (!_esitlemeSoruldu) return;    // kullanıcı veri sorusunu görmedi; tercihe dokunma.
            // Sync is stored only when a non-local mode is chosen and also confirmed. An
            // unconfirmed Manuel or Otomatik choice, for example after skipping with "Şimdilik
            // geç", is saved as Yerel.
            var tercih = _secim != EsitlemeModu.Yerel && _onay ? _secim : EsitlemeModu.Yerel;
            // Otomatik with the box ticked stores Otomatik; Otomatik left unticked stores Yerel.
            U.EsitlemeTercihiYaz(tercih);
            _p.EsDurumYenile();
            if (tercih != EsitlemeModu.Yerel)
            {
                // Backup and re-login are queued on the main window's dispatcher so they run after
                // the current close handling. A failed backup is only logged, and re-login is
                // still requested.
                _p.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { U.OtomatikYedek("esitleme-oncesi"); } catch (Exception x) { Gunluk.Yaz("eşitleme öncesi yedek: " + x.Message); }
                    _p.YenidenGiris("Eşitleme tercihiniz kaydedildi. Uygulanması için firmaya yeniden giriş yapın.");
                }));
            }
            else
                Bildirim.Goster("Bu firma yalnız bu bilgisayarda çalışıyor. Tercihi Ayarlar › Veri ve eşitleme'den değiştirebilirsiniz.",
                    BildirimTuru.Bilgi);
        }

        // — Adımlar
        private static StackPanel Baslik(string b, string a) => Ui.Dikey(
            Ui.Metin(b, 22, "Metin", FontWeights.SemiBold, true), Ui.Metin(a, 13, "Metin2", sar: true), Ui.Bosluk(18));

        private UIElement Hosgeldin()
        {
            // Uses the first space-separated word of AdSoyad; Split always returns at least one
            // element, so an empty name gives an empty greeting name.
            var s = Baslik("Hoş geldiniz, " + U.O!.Kullanici.AdSoyad.Split(' ')[0],
                "Program işinize göre düzenlendi. Birkaç adımda başlayalım.");
            // The work-area field reads "Genel" with no active system. For code "firma" it lists
            // the names of all enabled systems joined by commas, and otherwise it shows the active
            // system's name.
            var aktif = _p.AktifSistem;
            var f = new Form()
                .SaltOkunur("Firma", U.FirmaAdi)
                .SaltOkunur("Çalışma alanı", aktif == null ? "Genel"
                    : aktif.Sistem.Kod == "firma" ? "Firma geneli (" + string.Join(", ", _p.EtkinSistemler.Select(e => e.Sistem.Ad)) + ")"
                    : aktif.Sistem.Ad)
                .SaltOkunur("Göreviniz", ProfilSecimi.Ad(_p.Profil))
                .SaltOkunur("Hesap", U.O.Kullanici.Eposta);
            s.Children.Add(Ui.Kart(f.Ciz(2), 16));
            s.Children.Add(Ui.Bosluk(14));
            s.Children.Add(Ui.Stil("Nasıl gezinilir", "BolumBaslik"));
            // Each tuple becomes a two-column row. The first hint uses the target name of the
            // "operasyon" area, falling back to "Operasyon" when that area or its value is null.
            foreach (var (baslik, aciklama) in new[]
            {
                ("Sol ray", $"Ana Sayfa, İşlerim, {_p.KabukDurum.Alan("operasyon")?.Hedef.Ad ?? "Operasyon"}, Finans, Müşteriler, Ekip ve Raporlar. Her alanın üstünde o alanın sekmeleri; az kullanılan ekranlar \"Diğer\" menüsünde."),
                ("Ctrl + K", "Ne yapmak istediğinizi yazın: \"yeni tahsilat\", \"ödenmemiş faturalar\", bir müşteri ya da ürün adı."),
                ("Ctrl + Shift + N", "İşlem menüsü: tahsilat, ödeme, müşteri, belge … yalnız yetkinizin olduğu işlemler."),
            })
            {
                var satir = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                satir.ColumnDefinitions.Add(new ColumnDefinition());
                satir.Children.Add(Ui.Metin(baslik, 13, "Metin", FontWeights.SemiBold, true));
                var m = Ui.Metin(aciklama, 12.5, "Metin2", sar: true); Grid.SetColumn(m, 1);
                satir.Children.Add(m);
                s.Children.Add(satir);
            }
            return s;
        }

        private UIElement Veri()
        {
            var s = Baslik("Verileriniz nerede tutulsun?",
                "Bu tercih bu bilgisayar ve bu firma içindir; istediğiniz zaman Ayarlar › Veri ve eşitleme'den değiştirebilirsiniz.");
            (EsitlemeModu Mod, string Baslik, string Aciklama)[] secenekler =
            {
                (EsitlemeModu.Yerel, "Yalnızca bu cihazda (önerilen başlangıç)",
                    "Kayıtlar bu bilgisayarda kalır, sunucuya iş verisi gönderilmez. İnternet olmadan çalışır. Yedeği Ayarlar › Yedekleme'den siz alırsınız."),
                (EsitlemeModu.Manuel, "Manuel eşitleme",
                    "Kayıtlar bu bilgisayara yazılır; yalnız \"Şimdi eşitle\" dediğinizde ortak deftere gönderilir, diğer bilgisayarların değişiklikleri alınır."),
                (EsitlemeModu.Otomatik, "Otomatik eşitleme",
                    "Birden çok bilgisayarda (ev / ofis) aynı kayıtlar. Bağlantı varken kayıtlar hemen gider; internet yokken bekler, gelince gönderilir."),
            };
            // Holds the confirmation block under the radios; OnayGoster empties and refills it on
            // each selection change.
            var onayAlan = new StackPanel { Margin = new Thickness(26, 4, 0, 0) };
            void OnayGoster()
            {
                onayAlan.Children.Clear();
                // Yerel needs no confirmation, so the area stays empty and no checkbox is created.
                if (_secim == EsitlemeModu.Yerel) return;
                onayAlan.Children.Add(Ui.Uyari(
                    $"Firma: {U.FirmaAdi}\nHesap: {U.O!.Kullanici.Eposta}\n" +
                    "Bu bilgisayardaki kayıtlar bu firmanın bulut.example'daki ortak defterine firma anahtarıyla şifreli gönderilecek. " +
                    "Ortak defter başka bilgisayarda kuruluysa bu bilgisayarın verisi önce yedeklenir, sonra ortak veriler indirilir. Uygulamak için firmaya yeniden giriş yaparsınız.", "bilgi"));
                // IsChecked starts from _onay, so a rebuilt step keeps an earlier tick.
                _onayKutu = new CheckBox { Content = "Bu firmayı ve hesabı onaylıyorum; eşitleme açılsın", IsChecked = _onay, Margin = new Thickness(0, 8, 0, 0) };
                _onayKutu.Checked += (_, _) => _onay = true;
                _onayKutu.Unchecked += (_, _) => _onay = false;
                Ui.AutomationAdi(_onayKutu, "Firma ve hesap onayı");
                onayAlan.Children.Add(_onayKutu);
            }
            foreach (var (mod, baslik, aciklama) in secenekler)
            {
                // The shared GroupName lets only one mode be selected. IsChecked is set in the
                // initializer before the Checked handler is attached, so building the step does
                // not reset _onay.
                var r = new RadioButton { GroupName = "rehber-es", IsChecked = _secim == mod, Margin = new Thickness(0, 0, 0, 12) };
                r.Content = Ui.Dikey(
                    Ui.Metin(baslik, 14, "Metin", FontWeights.SemiBold, true),
                    Ui.Metin(aciklama, 12.5, "Metin2", sar: true));
                Ui.AutomationAdi(r, baslik);
                r.Checked += (_, _) => { _secim = mod; _onay = false; OnayGoster(); };   // tercih değişince eski onay sıfırlanır
                s.Children.Add(r);
            }
            // Called once at build time so a step revisited with a non-local mode shows its
            // confirmation at once.
            OnayGoster();
            s.Children.Add(onayAlan);
            s.Children.Add(Ui.Bosluk(10));
            s.Children.Add(Ui.Metin("Aynı hesapla başka cihazda giriş yapmak veriyi kendiliğinden taşımaz. " +
                "Program güncellemeleri ve lisans doğrulaması bu tercihten ayrıdır ve iş kaydı göndermez.", 11.5, "Metin3", sar: true));
            return s;
        }

        private UIElement IlkIs()
        {
            var s = Baslik("İlk işinizi seçin", "Seçtiğiniz işlem açılır ve rehber kapanır. Sık işlemleriniz Ana Sayfa'da ve + menüsünde durur.");
            var kullanilabilir = _p.KullanilabilirIslemler();
            // Frequent action ids for the profile are resolved with Islemler.Bul. OfType drops ids
            // that did not resolve, and only actions also in the available list are kept, at most
            // six.
            var sik = U.SikIslemler(_p.Profil, _p.ProfilSistemi).Select(Islemler.Bul).OfType<IslemKaydi>()
                .Where(kullanilabilir.Contains).Take(6).ToList();
            // When no frequent action qualifies, the first six available actions are offered; if
            // that is also empty, the info notice below is shown instead.
            if (sik.Count == 0) sik = kullanilabilir.Take(6).ToList();
            var izgara = new WrapPanel();
            foreach (var islem in sik)
            {
                var ikon = new TextBlock { Text = islem.Simge, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 18, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                ikon.SetResourceReference(TextBlock.ForegroundProperty, "Vurgu");
                var icerik = new DockPanel();
                DockPanel.SetDock(ikon, Dock.Left);
                icerik.Children.Add(ikon);
                icerik.Children.Add(Ui.Metin(islem.Ad, 13.5, "Metin", FontWeights.SemiBold, true));
                var btn = Ui.Dugme("", () =>
                {
                    // Eşitleme açıldıysa yeniden giriş istenir; o durumda işlem açılmaz.
                    var basarili = _esitlemeSoruldu && _secim != EsitlemeModu.Yerel && _onay;
                    // The wizard closes and saves first. The chosen action is queued on the main
                    // window's dispatcher only when no re-login was triggered.
                    Bitir();
                    if (!basarili) _p.Dispatcher.BeginInvoke(new Action(() => _p.IslemCalistir(islem)));
                }, "AlanKarosu");
                btn.Content = icerik;
                btn.Width = 320; btn.Margin = new Thickness(0, 0, 10, 10);
                Ui.AutomationAdi(btn, islem.Ad);
                // Each tile gets the main window's context menu for that action.
                btn.ContextMenu = _p.IslemMenusu(islem);
                izgara.Children.Add(btn);
            }
            s.Children.Add(izgara);
            if (sik.Count == 0)
                s.Children.Add(Ui.Uyari("Rolünüzde kayıt ekleme yetkisi görünmüyor; ekranları Ana Sayfa'dan inceleyebilirsiniz.", "bilgi"));
            return s;
        }
    }
}
