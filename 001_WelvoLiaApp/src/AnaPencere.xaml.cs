/*
 * Main application window. It builds the top bar, the left area rail, the secondary tab strip and
 * the page host in code, and changes the page host's content only in Gec, which builds pages from
 * the Fabrika table and keeps them in a cache. Which screens are reachable depends on the active
 * system, modules and permissions (Yetkili, Gorunur), and MenuKur rebuilds the rail and strip from
 * these rules whenever the system or session changes. SistemleriYukle chooses which system opens,
 * SistemAc switches to one and SecimGoster shows the system cards. The search box merges
 * operations, screens and records into one popup list, and timers plus events from U keep
 * notifications, sync status, backups and event processing current. MenuKur must build _kabuk
 * before Gec or IkincilKur read it.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.App.Sayfalar;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Servisler;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WelvoLia.App;

public sealed class AnaPencere : Window
{
    /// <summary>
    /// Set in the constructor and cleared in Kapaniyor only while it still points to this window,
    /// so the static helpers Git and Islem do nothing once no window is current.
    /// </summary>
    public static AnaPencere? Mevcut { get; private set; }

    /// <summary>
    /// A property, not a field: every U call below reads the application's current state at the
    /// moment it runs.
    /// </summary>
    private static Uygulama U => Uygulama.Mevcut;

    /// <summary>
    /// Maps each navigation key to a page constructor; Gec calls it only the first time a key is
    /// opened and caches the result in _sayfalar. It must stay declared above Menu, because static
    /// initializers run in textual order and Menu indexes into it for every catalog entry, so a
    /// catalog key without an entry here makes type initialization throw. The "genel" entry picks
    /// the personal dashboard only while the active system code is "kisisel".
    /// </summary>
    private static readonly Dictionary<string, Func<Sayfa>> Fabrika = new()
    {
        ["genel"] = () => U.O?.AktifSistem == "kisisel" ? new KisiselPanoSayfasi() : new DashboardSayfasi(),
        ["muhasebe/hesaplar"] = () => new HesaplarSayfasi(),
        ["muhasebe/cariler"] = () => new CarilerSayfasi(),
        ["muhasebe/belgeler"] = () => new BelgelerSayfasi(),
        ["muhasebe/hareketler"] = () => new HareketlerSayfasi(),
        ["muhasebe/vade"] = () => new VadeSayfasi(),
        ["muhasebe/ceksenet"] = () => new CekSenetSayfasi(),
        ["muhasebe/finans"] = () => new FinansAnalizSayfasi(),
        ["muhasebe/crm"] = () => new CrmSayfasi(),
        ["muhasebe/karlilik"] = () => new KarlilikSayfasi(),
        // ── Personel ──
        ["personel/liste"] = () => new PersonelSayfasi(),
        ["personel/puantaj"] = () => new PuantajSayfasi(),
        ["personel/calisma"] = () => new CalismaKayitlariSayfasi(),
        ["personel/izin"] = () => new IzinlerSayfasi(),
        ["personel/hesaplar"] = () => new PersonelHesaplariSayfasi(),
        ["personel/masraflar"] = () => new PersonelMasraflariSayfasi(),
        ["personel/hesabim"] = () => new HesabimSayfasi(),
        ["personel/gelisim"] = () => new PersonelGelisimSayfasi(),
        ["stok/urunler"] = () => new UrunlerSayfasi(),
        ["stok/durum"] = () => new StokDurumuSayfasi(false),
        ["stok/kritik"] = () => new StokDurumuSayfasi(true),
        ["stok/hareketler"] = () => new StokHareketSayfasi(),
        ["stok/talepler"] = () => new SatinAlmaTalepleriSayfasi(),
        ["stok/satinalma"] = () => new SatinAlmaTamSayfasi(),
        ["atolye/siparisler"] = () => new SiparislerSayfasi(),
        ["atolye/isemirleri"] = () => new IsEmirleriSayfasi(),
        ["makine/envanter"] = () => new MakinelerSayfasi(),
        ["makine/teslim"] = () => new TeslimMasasiSayfasi(),
        ["makine/zimmetler"] = () => new ZimmetlerSayfasi(),
        ["makine/bakim"] = () => new BakimSayfasi(),
        // ── İnşaat: şantiyeler ve ihale ──
        ["santiye/liste"] = () => new SantiyelerSayfasi(),
        ["santiye/operasyon"] = () => new SantiyeOperasyonSayfasi(),
        ["ihale/liste"] = () => new IhalelerSayfasi(),
        ["ihale/poz"] = () => new PozKutuphanesiSayfasi(),
        ["ihale/analiz"] = () => new AnalizlerSayfasi(),
        ["ihale/metraj"] = () => new MetrajSayfasi(),
        ["ihale/ym"] = () => new YaklasikMaliyetSayfasi(),
        ["ihale/hakedis"] = () => new HakedislerSayfasi(),
        ["konaklama/takvim"] = () => new KonaklamaTakvimSayfasi(),
        ["konaklama/rezervasyonlar"] = () => new RezervasyonlarSayfasi(),
        ["konaklama/misafirler"] = () => new MisafirlerSayfasi(),
        ["konaklama/kat"] = () => new BirimlerSayfasi(true),
        ["konaklama/birimler"] = () => new BirimlerSayfasi(false),
        ["konaklama/fiyat"] = () => new FiyatDonemleriSayfasi(),
        ["konaklama/gider"] = () => new KonaklamaGiderSayfasi(),
        ["konaklama/grup"] = () => new GrupRezervasyonSayfasi(),
        ["konaklama/ariza"] = () => new ArizaSayfasi(),
        ["konaklama/gunsonu"] = () => new GunSonuSayfasi(),
        ["konaklama/vergi"] = () => new KonaklamaVergiSayfasi(),
        // ── Randevu ──
        ["randevu/takvim"] = () => new RandevuSayfasi(),
        ["randevu/tanim"] = () => new HizmetKaynakSayfasi(),
        ["randevu/araclar"] = () => new AraclarSayfasi(),
        ["uyelik"] = () => new UyeliklerSayfasi(),
        // ── Adisyon / Mutfak ──
        ["adisyon/masalar"] = () => new MasaPlaniSayfasi(),
        ["adisyon/mutfak"] = () => new MutfakSayfasi(),
        ["adisyon/menu"] = () => new MenuSayfasi(),
        ["adisyon/gunsonu"] = () => new AdisyonGunSonuSayfasi(),
        // ── Perakende / POS ──
        ["pos/kasa"] = () => new KasaSayfasi(),
        ["pos/varyant"] = () => new VaryantlarSayfasi(),
        // ── Tur ──
        ["tur/turlar"] = () => new TurlarSayfasi(),
        // ── Teknik servis ──
        ["servis/kayitlar"] = () => new TeknikServisSayfasi(),
        // ── Web sitesi ──
        ["web/sayfalar"] = () => new WebSayfalarSayfasi(),
        // ── E-Ticaret ──
        ["eticaret/siparisler"] = () => new EtSiparisSayfasi(),
        // ── Etkinlik ──
        ["etkinlik/liste"] = () => new EtkinlikSayfasi(),
        // ── Kişisel ──
        ["kisisel/islemler"] = () => new KsIslemSayfasi(),
        ["kisisel/hesaplar"] = () => new KsHesapSayfasi(),
        ["kisisel/butce"] = () => new KsButceSayfasi(),
        ["kisisel/borclar"] = () => new KsBorcSayfasi(),
        ["kisisel/hedefler"] = () => new KsHedefSayfasi(),
        ["kisisel/faturalar"] = () => new KsFaturaSayfasi(),
        ["kisisel/belgeler"] = () => new KsBelgeSayfasi(),
        ["kisisel/varliklar"] = () => new KsVarlikSayfasi(),
        ["kisisel/raporlar"] = () => new KsRaporSayfasi(),
        // ── Kurumsal ──
        ["kurumsal/pano"] = () => new KrPanoSayfasi(),
        ["kurumsal/birimler"] = () => new KrBirimSayfasi(),
        ["kurumsal/butce"] = () => new KrButceSayfasi(),
        ["kurumsal/kadro"] = () => new KrKadroSayfasi(),
        ["kurumsal/erisim"] = () => new KrErisimSayfasi(),
        ["kurumsal/konsolide"] = () => new KrKonsolideSayfasi(),
        // ── Alan: Model Atölyesi ──
        ["model/emirler"] = () => new ModelEmirSayfasi(),
        // ── Alan: Toptan Dağıtım ──
        ["toptan/siparisler"] = () => new ToptanSiparisSayfasi(),
        // ── Alan: Tarım ──
        ["tarim/ekimler"] = () => new EkimlerSayfasi(),
        // ── Alan: Hayvancılık ──
        ["hayvan/suru"] = () => new SuruSayfasi(),
        // ── Alan: Emlak ──
        ["emlak/portfoy"] = () => new PortfoySayfasi(),
        ["emlak/talepler"] = () => new EmlakTalepSayfasi(),
        // ── Alan: Servis / Taşıma ──
        ["sefer/liste"] = () => new SeferlerSayfasi(Core.Veri.SeferTipi.Yuk),
        ["sefer/transfer"] = () => new SeferlerSayfasi(Core.Veri.SeferTipi.Transfer),
        // ── Alan: Kira ──
        ["kira/sozlesmeler"] = () => new KiraSozlesmeleriSayfasi(),
        // ── Proje & Zaman ──
        ["proje/liste"] = () => new ProjelerSayfasi(),
        ["proje/zaman"] = () => new ZamanSayfasi(),
        // ── Kurs ──
        ["kurs/gruplar"] = () => new KursGruplariSayfasi(),
        ["kurs/taksitler"] = () => new KursTaksitlerSayfasi(),
        // ── Görev & Atama + Organizasyon ──
        ["personel/atama"] = () => new GorevAtamalariSayfasi(),
        ["sirket/organizasyon"] = () => new OrganizasyonSayfasi(),
        // ── Genel ──
        ["raporlar"] = () => new RaporlarSayfasi(),
        ["ai"] = () => new AiAsistanSayfasi(),
        ["patron"] = () => new PatronSayfasi(),
        ["operasyon"] = () => new OperasyonSayfasi(),
        ["operasyon/teslimat"] = () => new TeslimatSayfasi(),
        ["operasyon/filo"] = () => new FiloSayfasi(),
        ["operasyon/lot"] = () => new LotSayfasi(),
        ["otomasyon"] = () => new OtomasyonSayfasi(),
        ["akilli"] = () => new AkilliIslemSayfasi(),
        ["karar"] = () => new KararDestekSayfasi(),
        ["gorevler"] = () => new GorevlerSayfasi(),
        ["kurum/duyurular"] = () => new DuyurularSayfasi(),
        ["kurum/bilgi"] = () => new BilgiBankasiSayfasi(),
        ["kurum/benim"] = () => new BenimSayfamSayfasi(),
        ["bildirimler"] = () => new BildirimlerSayfasi(),
        ["tanim/depolar"] = () => new DepolarSayfasi(),
        ["islem-gecmisi"] = () => new IslemGecmisiSayfasi(),
        ["ayarlar"] = () => new AyarlarSayfasi(),
    };

    /// <summary>Menü öğeleri EkranKatalogu'ndaki ekranlardan üretilir.</summary>
    public static readonly MenuOgesi[] Menu = EkranKatalogu.Hepsi
        .Select(e => new MenuOgesi(e.Anahtar, e.Grup, e.Ad, e.Simge, e.Modul, e.Yetki, Fabrika[e.Anahtar]))
        .ToArray();

    /// <summary>
    /// Passes the catalog's per-system group table through unchanged; this class itself reads
    /// groups through MenuSecimi.Gruplar.
    /// </summary>
    public static Dictionary<string, (string Grup, string[] Anahtarlar)[]> SistemMenu => EkranKatalogu.SistemMenu;

    /// <summary>
    /// _menu holds the rail's area buttons, and _rayAlt holds those pinned at the bottom (the
    /// "uygulama" area and the sync button); MenuKur clears and refills both.
    /// </summary>
    private readonly StackPanel _menu, _rayAlt;
    /// <summary>
    /// Shown only for multi-screen areas other than "ana"; IkincilKur replaces its child on every
    /// rebuild.
    /// </summary>
    private readonly Border _ikincil;
    /// <summary>
    /// Thin bar overlaid on the rail; RaySecimKaydir moves it next to the checked rail button or
    /// hides it with opacity 0.
    /// </summary>
    private readonly Border _raySecim;
    /// <summary>
    /// Created once but re-added to _rayAlt by each MenuKur, which is why its click handler is
    /// detached before being attached again.
    /// </summary>
    private readonly Button _esDurum;

    // ── Çalışma alanı kabuğu (ray + ikincil şerit) ──
    private Kabuk _kabuk = null!;
    /// <summary>
    /// Rail area whose button is checked; "ana" is the starting value and never gets a secondary
    /// strip.
    /// </summary>
    private string _aktifAlan = "ana";

    /// <summary>
    /// Area summary pages keyed by the bare area key (no "alan/" prefix), kept so MenuKur can hand
    /// each one the newly built Kabuk.
    /// </summary>
    private readonly Dictionary<string, Sayfa> _alanSayfalari = new();

    /// <summary>
    /// Page host; only Gec sets its content.
    /// </summary>
    private readonly ContentControl _icerik;
    private readonly StackPanel _bildirimKap;
    private readonly TextBlock _firma;
    private readonly TextBlock _kullanici;
    private readonly Border _lisansRozet;
    /// <summary>
    /// Unread count text; BildirimSay caps it at "99+".
    /// </summary>
    private readonly TextBlock _bildirimSayi;
    private readonly Border _bildirimNokta;
    private readonly TextBox _ara;
    /// <summary>
    /// StaysOpen false lets the popup close by itself when the user clicks outside it.
    /// </summary>
    private readonly Popup _araPop;
    private readonly ListBox _araSonuc;
    /// <summary>
    /// Page cache keyed by full navigation key, including "alan/..." keys; entries are never
    /// removed here, so returning to a screen reuses its state and only calls Yenile.
    /// </summary>
    private readonly Dictionary<string, Sayfa> _sayfalar = new();
    /// <summary>
    /// Secondary-strip tab buttons that carry a favourites menu, keyed by screen key; cleared on
    /// each MenuKur.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _dugmeler = new();
    /// <summary>
    /// Full-window system selection overlay drawn above the page; its visibility is what SecimAcik
    /// reports.
    /// </summary>
    private readonly Grid _secim;
    private readonly Button _sistemDugme;
    private readonly ColumnDefinition _solKolon;
    /// <summary>
    /// Holds the top bar so the constructor can place it either in the custom title bar or in its
    /// own grid row.
    /// </summary>
    private readonly ContentControl _ustYer;
    private readonly Button _hesapDugme;
    private Button _yeniDugme = null!;
    /// <summary>
    /// Rail column width in pixels; rail labels are capped at this minus 12 (72), and DumanTasma
    /// reports buttons wider than it.
    /// </summary>
    private const double RayGenislik = 84;
    /// <summary>
    /// Key-to-item map for the current layout, replaced by MenuKur; IkincilKur and DigerMenusu only
    /// offer screens found here.
    /// </summary>
    private Dictionary<string, MenuOgesi> _menuOgeleri = new();

    /// <summary>
    /// Glyph font for icon text; the comma list lets WPF fall back to the second family when the
    /// first is missing.
    /// </summary>
    private static readonly FontFamily Ikonlar =
        new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Exposes the current shell layout; it holds no value until the first MenuKur.
    /// </summary>
    public Kabuk KabukDurum => _kabuk;

    /// <summary>
    /// Current navigation key: "" before the first navigation and right after a system switch,
    /// "alan/&lt;area&gt;" for area summaries, otherwise a Menu key.
    /// </summary>
    public string Aktif { get; private set; } = "";

    /// <summary>
    /// Null while no system is applied; Gorunur then lets through only screens that need no module.
    /// </summary>
    public EtkinSistem? AktifSistem { get; private set; }

    /// <summary>
    /// Null when nothing is open or the current key has no cached page.
    /// </summary>
    public Sayfa? AktifSayfa => _sayfalar.GetValueOrDefault(Aktif);

    /// <summary>
    /// Same effect as Ctrl+K: focus plus select-all, so typing replaces the previous query.
    /// </summary>
    public void AramaOdak()
    {
        _ara.Focus();
        _ara.SelectAll();
    }

    /// <summary>
    /// Assigned once in the constructor by OzelBaslik.Kur; BaslikBilgi returns early while it is
    /// still null.
    /// </summary>
    public OzelBaslik Baslik { get; private set; } = null!;

    /// <summary>
    /// Builds the whole visual tree, wires events and timers, then loads user info, systems and the
    /// unread count in that order; Mevcut is set first so code reached from here already sees this
    /// window.
    /// </summary>
    public AnaPencere()
    {
        Mevcut = this;
        Width = 1360; Height = 860;
        MinWidth = 1000; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        // Resource references instead of fixed brushes, so swapping the "Zemin" and "Metin"
        // resources on a theme change recolours the window at once.
        SetResourceReference(BackgroundProperty, "Zemin");
        SetResourceReference(ForegroundProperty, "Metin");
        // The icon is optional; if the pack resource fails to load, the exception is swallowed and
        // the default icon stays.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/WelvoLia;component/Assets/app.ico")); }
        catch { /* ikon kaynağı yoksa varsayılan ikon kalır */ }

        // ── Üst şerit: sistem, arama, işlem menüsü, lisans rozeti, bildirimler, hesap ──
        _sistemDugme = new Button { ToolTip = "Sistem seçimi (Ctrl+Shift+S)", Margin = new Thickness(4, 0, 0, 0) };
        _sistemDugme.SetResourceReference(StyleProperty, "HayaletDugme");
        _sistemDugme.Click += SistemDugmeTik;
        Ui.AutomationAdi(_sistemDugme, "Sistem seçimi");
        _ara = new TextBox { Width = 340, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Ara ve komut çalıştır (Ctrl+K)" };
        Ui.AutomationAdi(_ara, "Ara");
        // Every text change reruns the full search in HizliAra.
        _ara.TextChanged += (_, _) => HizliAra();
        _ara.PreviewKeyDown += AraTus;
        // Focusing an empty box shows the suggestion list straight away.
        _ara.GotKeyboardFocus += AraOdaklandi;
        var araKutu = Ui.IpucluKutu(_ara, "Ara: işlem, ekran, cari, ürün, belge …  (Ctrl+K)");
        araKutu.Margin = new Thickness(12, 0, 12, 0);
        _araSonuc = new ListBox { MaxHeight = 480, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        _araSonuc.KeyDown += AraSonucTus;
        // A ListBoxItem selects itself on mouse-down, so by mouse-up AraSec sees the clicked row
        // as SelectedItem.
        _araSonuc.PreviewMouseLeftButtonUp += AraSonucTik;
        var araKart = new Border { Child = _araSonuc, Width = 460, Padding = new Thickness(4), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        araKart.SetResourceReference(Border.BackgroundProperty, "Yuzey");
        araKart.SetResourceReference(Border.BorderBrushProperty, "Kenar2");
        // Anchored below the search box; AllowsTransparency is needed for the card's rounded
        // corners to show.
        _araPop = new Popup { PlacementTarget = araKutu, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = araKart };
        _yeniDugme = IkonDugme("\uE710", "İşlem menüsü (Ctrl+Shift+N)", YeniDugmeTik);
        _lisansRozet = new Border { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        _bildirimSayi = new TextBlock { FontSize = 9.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        // Collapsed until BildirimSay finds unread items; IsHitTestVisible false lets clicks on
        // the badge reach the bell button underneath.
        _bildirimNokta = new Border
        {
            Child = _bildirimSayi, CornerRadius = new CornerRadius(7), MinWidth = 14, Padding = new Thickness(4, 0, 4, 1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        };
        _bildirimNokta.SetResourceReference(Border.BackgroundProperty, "Hata");
        // Bell and badge share one grid cell, so the right/top aligned badge sits on the button's
        // corner.
        var zil = new Grid();
        zil.Children.Add(IkonDugme("\uEA8F", "Bildirimler", BildirimlereGit));
        zil.Children.Add(_bildirimNokta);
        _firma = Ui.Metin("", 11, "Metin3", null, false);
        _kullanici = Ui.Metin("", 12, "Metin", FontWeights.SemiBold, false);
        var kim = Ui.Dikey(_kullanici, _firma);
        kim.VerticalAlignment = VerticalAlignment.Center;
        kim.MaxWidth = 200;
        kim.Margin = new Thickness(8, 0, 8, 0);
        // Round avatar button whose initials are set by UstBilgiYenile.
        _hesapDugme = new Button { Template = HesapSablonu(), Width = 30, Height = 30, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };
        _hesapDugme.SetResourceReference(ForegroundProperty, "Metin");
        _hesapDugme.Click += HesapDugmeTik;
        Ui.AutomationAdi(_hesapDugme, "Hesap");
        var sag = Ui.Yatay(_yeniDugme, _lisansRozet, zil, kim, _hesapDugme);
        sag.VerticalAlignment = VerticalAlignment.Center;
        sag.Margin = new Thickness(0, 0, 8, 0);
        // LastChildFill is off so the search box keeps its fixed width; the right-hand group docks
        // right and the rest flow in from the left.
        var ust = new DockPanel { LastChildFill = false, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(sag, Dock.Right);
        ust.Children.Add(sag);
        ust.Children.Add(_sistemDugme);
        ust.Children.Add(araKutu);
        // Başlık şeridine konursa düğmeler tıklanabilsin; aradaki boşluk pencereyi sürüklemeye kalır.
        foreach (var d in new UIElement[] { _sistemDugme, araKutu, _yeniDugme, zil, _hesapDugme })
            System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(d, true);
        // The top bar is wrapped so it can be given to the title bar or to a separate row later.
        _ustYer = new ContentControl { Content = ust };

        // ── Sol ray: alanlar, seçim şeridi, dipte uygulama alanı ve eşitleme düğmesi ──
        _menu = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        // Arrow keys wrap from the last rail button back to the first.
        KeyboardNavigation.SetDirectionalNavigation(_menu, KeyboardNavigationMode.Cycle);
        _raySecim = new Border
        {
            Width = 3, Height = 28, CornerRadius = new CornerRadius(2), Opacity = 0, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        };
        _raySecim.SetResourceReference(Border.BackgroundProperty, "Vurgu");
        // Rail buttons and the selection bar share one cell, so the bar's vertical offset is
        // measured in _menu coordinates.
        var rayIc = new Grid();
        rayIc.Children.Add(_menu);
        rayIc.Children.Add(_raySecim);
        _rayAlt = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        _esDurum = new Button();
        var rayDuzen = new DockPanel();
        // The bottom panel is docked first so the scrollable rail fills the height left above it.
        DockPanel.SetDock(_rayAlt, Dock.Bottom);
        rayDuzen.Children.Add(_rayAlt);
        rayDuzen.Children.Add(new ScrollViewer { Content = rayIc, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var ray = new Border { Child = rayDuzen, BorderThickness = new Thickness(0, 0, 1, 0) };
        ray.SetResourceReference(Border.BackgroundProperty, "Yuzey");
        ray.SetResourceReference(Border.BorderBrushProperty, "Kenar");
        AutomationProperties.SetName(ray, "Alanlar");

        // ── İçerik: ikincil şerit, sayfa, sistem seçimi ve bildirimler ──
        _ikincil = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Visibility = Visibility.Collapsed };
        _ikincil.SetResourceReference(Border.BackgroundProperty, "Yuzey");
        _ikincil.SetResourceReference(Border.BorderBrushProperty, "Kenar");
        // Focusable false keeps the page host itself out of the tab order.
        _icerik = new ContentControl { Focusable = false };
        _secim = new Grid { Visibility = Visibility.Collapsed };
        _secim.SetResourceReference(Panel.BackgroundProperty, "Zemin");
        _bildirimKap = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 24, 24) };
        // Notifications raised anywhere are shown in this panel; it is added last to the grid, so
        // it draws over both the page and the selection overlay.
        Bildirim.Kap = _bildirimKap;
        // Page, selection overlay and notification panel stack in one cell, later children on top.
        var alan = new Grid();
        alan.Children.Add(_icerik);
        alan.Children.Add(_secim);
        alan.Children.Add(_bildirimKap);
        var sagTaraf = new DockPanel();
        DockPanel.SetDock(_ikincil, Dock.Top);
        sagTaraf.Children.Add(_ikincil);
        sagTaraf.Children.Add(alan);

        // Row 0 is auto-sized and only used when the top bar is not in the title bar; row 1 holds
        // rail and content.
        var govde = new Grid();
        _solKolon = new ColumnDefinition { Width = new GridLength(RayGenislik) };
        govde.ColumnDefinitions.Add(_solKolon);
        govde.ColumnDefinitions.Add(new ColumnDefinition());
        govde.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        govde.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(ray, 1);
        Grid.SetRow(sagTaraf, 1); Grid.SetColumn(sagTaraf, 1);
        govde.Children.Add(ray);
        govde.Children.Add(sagTaraf);
        // Hands the body to the title bar helper, which also receives the preference for the
        // standard window title.
        Baslik = OzelBaslik.Kur(this, govde, U.StandartBaslik);
        // Özel başlıkta üst şerit başlığın ortasına girer; Windows başlığında pencerenin ilk satırıdır.
        if (!Baslik.Orta(_ustYer))
        {
            // Fallback row for the top bar: not given a row, so it stays in row 0, spanning rail
            // and content.
            var satir = new Border { Child = _ustYer, Padding = new Thickness(0, 6, 0, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
            satir.SetResourceReference(Border.BackgroundProperty, "Yuzey");
            satir.SetResourceReference(Border.BorderBrushProperty, "Kenar");
            Grid.SetColumnSpan(satir, 2);
            govde.Children.Add(satir);
        }

        // ── Olaylar ──
        PreviewKeyDown += Kisayol;
        Closing += Kapaniyor;
        // Each event subscribed here has a matching Closed handler that unsubscribes, so a closed
        // window is no longer called when U or Uyandirma raise them.
        U.OturumDegisti += OturumDegisti;
        Closed += OturumOlayiniBirak;
        U.VeriDegisti += VeriGeldi;
        Closed += VeriOlayiniBirak;
        U.Atildi += DisariAt;
        Closed += AtilmaOlayiniBirak;
        U.EsitlemeDegisti += EsitlemeDegisti;
        Closed += EsitlemeOlayiniBirak;
        Uyandirma.Uyandi += AsistanUyandi;
        Closed += UyandirmayiBirak;
        // Wake listening starts only outside Duman mode and when the saved sound settings enable
        // it; UyandirmayiBirak stops it on close.
        if (!U.Duman && SesAyari.Oku().Uyandirma) Uyandirma.Baslat();

        // Günlük yedek ve poz denetimi kendi aralıklarını tutar; zamanlayıcı yalnız sık sık sorar.
        var yedek = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        yedek.Tick += GunlukYedekTik;
        // The sync indicator is also repainted on EsitlemeDegisti; this 30-second poll keeps its
        // text current between events.
        var esDurum = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        esDurum.Tick += EsDurumZamanlayiciTik;
        // Event scan every 15 minutes; the first scan comes 20 seconds after startup through
        // IlkOlayTaramasi.
        var olay = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        olay.Tick += OlayTik;
        foreach (var z in new[] { yedek, esDurum, olay }) z.Start();
        // All three timers stop on close so their Tick handlers no longer run.
        Closed += (_, _) => { foreach (var z in new[] { yedek, esDurum, olay }) z.Stop(); };

        UstBilgiYenile();
        // True marks the first load: the news window is offered and the start system is opened.
        SistemleriYukle(true);
        BildirimSay();
        // Deferred to ApplicationIdle so the window is rendered before the guide is considered.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(RehberGoster), DispatcherPriority.ApplicationIdle);
        // Started without awaiting; it waits 20 seconds and then runs one event scan.
        _ = IlkOlayTaramasi();
    }

    // ── Veri değişince bildirimler ve açık sayfa tazelenir ──
    private void VeriGeldi()
    {
        // Queued on the window's dispatcher; any exception is logged so one failed refresh does
        // not break the handler.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Hatırlatmaları üret, sonra bildirimleri say
                if (U.Firma != null) new GorevServisi(U.Db, U.O).HatirlatmaUret();
                BildirimSay();
                // The open page is refreshed only while its panel is closed, so a form being
                // edited is not reloaded underneath the user.
                if (AktifSayfa is { PanelAcik: false } a)
                    Ui.Guvenli(a.Yenile);
            }
            catch (Exception ex) { Gunluk.Yaz("yenile: " + ex.Message); }
        });
    }

    // ── Erişim kapatılınca giriş penceresine dönülür ──
    private void DisariAt(string neden)
    {
        // The login window is created, made MainWindow and shown before this window closes, and it
        // owns the message box so the reason appears over the login screen.
        Dispatcher.BeginInvoke(() =>
        {
            var g = new GirisPenceresi();
            Application.Current.MainWindow = g;
            g.Show();
            // Skips the unsaved-changes prompt in Kapaniyor.
            _zorlaKapat = true;      // kaydedilmemiş-değişiklik sorusu çıkmasın
            Close();
            MessageBox.Show(g, neden, "Erişim kapatıldı",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        });
    }

    // ── Oturum değişince üst bilgi ve sistemler tazelenir ──
    private void OturumDegisti()
    {
        // Ignored when no firm is signed in; otherwise runs synchronously on the dispatcher so
        // user info and systems are refreshed before the event returns.
        if (U.Firma == null) return;
        Dispatcher.Invoke(() =>
        {
            UstBilgiYenile();
            SistemleriYukle(false);
        });
    }

    // ── Erişim ──
    private bool Yetkili(MenuOgesi m)
    {
        // The warehouses screen has an extra gate: at least one of the stok, makine or atolye
        // modules must be open.
        if (m.Anahtar == "tanim/depolar"
            && !(U.O.ModulAcik("stok") || U.O.ModulAcik("makine")
                                       || U.O.ModulAcik("atolye")))
            return false;
        // Personel hesabı yalnız bir personele bağlı kullanıcıya görünür.
        if (m.Anahtar == "personel/hesabim" && !PersonelBagli()) return false;
        // An empty Modul or Yetki means no requirement; for example Modul "stok" with Yetki ""
        // needs only the stok module.
        return (m.Modul == "" || U.O.ModulAcik(m.Modul))
            && (m.Yetki == "" || U.O.Var(m.Yetki));
    }

    private static bool PersonelBagli()
    {
        // Any failure of the link query counts as not linked, so the screen is hidden.
        try { return U.Db.PersonelKullaniciBaglari.Any(x => x.KullaniciId == U.O.Kullanici.Id); }
        catch { return false; }
    }

    /// <summary>
    /// Visible screens for other code, leaving out the "genel" home screen.
    /// </summary>
    public List<(string Anahtar, string Ad)> GorunurEkranlar() => Menu
        .Where(Gorunur).Where(m => m.Anahtar != "genel")
        .Select(m => (m.Anahtar, m.Ad)).ToList();

    /// <summary>
    /// A screen is visible when it passes Yetkili and, if a system is active, appears in that
    /// system's groups.
    /// </summary>
    private bool Gorunur(MenuOgesi m)
    {
        if (!Yetkili(m)) return false;
        if (AktifSistem is null) return m.Modul == "";               // henüz seçim yok
        var g = Gruplar(AktifSistem);
        // Null groups means the active system does not restrict screens.
        return g is null || g.Any(x => x.Anahtarlar.Contains(m.Anahtar));
    }

    private (string Grup, string[] Anahtarlar)[]? Gruplar(EtkinSistem s) =>
        MenuSecimi.Gruplar(s, _etkin);

    /// <summary>
    /// With system groups, order and grouping come from the groups, and every key must exist in
    /// Menu because First throws otherwise; a key listed in two groups appears twice. Without
    /// groups, Menu order is used with each item's own group, filtered by Gorunur.
    /// </summary>
    private List<(string Grup, MenuOgesi O)> Duzen()
    {
        if (AktifSistem is not null && Gruplar(AktifSistem) is { } secili)
            return secili
                .SelectMany(g => g.Anahtarlar.Select(k => (g.Grup,
                    O: Menu.First(x => x.Anahtar == k))))
                .Where(x => Yetkili(x.O)).ToList();
        // No system or no groups: the visible catalog screens in catalog order.
        return Menu.Where(Gorunur).Select(m => (m.Grup, m)).ToList();
    }

    /// <summary>Kabuğun çekirdek modülleri: firma görünümünde tüm etkin sistemlerin modülleri.</summary>
    private IReadOnlyCollection<string> Cekirdek() =>
        AktifSistem is null ? Array.Empty<string>()
        : AktifSistem.Sistem.Kod == "firma"
            ? _etkin.SelectMany(e => e.Sistem.Moduller).Distinct().ToList()
            : AktifSistem.Sistem.Moduller;

    /// <summary>Kabuğun sistemi; firma görünümünde yalnız tek etkin sistem varsa o.</summary>
    private string? KabukSistemi() => AktifSistem is null ? null
        : AktifSistem.Sistem.Kod == "firma"
            ? (_etkin.Count == 1 ? _etkin[0].Sistem.Kod : null)
            : AktifSistem.Sistem.Kod;

    /// <summary>
    /// Set while Gec checks rail buttons from code, so their Checked and Click handlers do not
    /// navigate again.
    /// </summary>
    private bool _raySessiz;

    /// <summary>
    /// Builds one rail button: a glyph (a fallback glyph when Simge is empty) over a short label
    /// trimmed to 72 pixels.
    /// </summary>
    private RadioButton RayOgesi(KabukHedefi h, bool secili)
    {
        var ic = new StackPanel();
        ic.Children.Add(new TextBlock
        {
            Text = h.Simge == "" ? "\uE80F" : h.Simge, FontFamily = Ikonlar,
            FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center,
        });
        ic.Children.Add(new TextBlock
        {
            Text = h.Kisa, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 5, 0, 0),
            MaxWidth = RayGenislik - 12,
        });
        // Tag carries the area key; Gec compares it with _aktifAlan to decide which button is
        // checked.
        var d = new RadioButton
        {
            Content = ic, GroupName = "ray", IsChecked = secili,
            ToolTip = $"{h.Ad} — {h.AltBaslik}", Tag = h.Anahtar,
        };
        d.SetResourceReference(StyleProperty, "RayOgesi");
        Ui.AutomationAdi(d, h.Ad);
        var anahtar = h.Anahtar;
        // Checked only fires when the state changes; the Click handler covers clicking the
        // already-checked area while another of its screens is open, taking the user back to the
        // area's target.
        d.Checked += (_, _) => { if (!_raySessiz) AlanAc(anahtar); };
        d.Click += (_, _) => { if (!_raySessiz && Aktif != AlanHedefi(anahtar)) AlanAc(anahtar); };
        return d;
    }

    /// <summary>Ray'da açılacak uç anahtar: tek ekranlı alan kendi ekranına doğrudan gider.</summary>
    private string AlanHedefi(string alan)
    {
        // A multi-screen area other than "ana" opens its "alan/<key>" summary; a single-screen
        // area and "ana" open their first screen directly; an unknown area still yields
        // "alan/<key>", which Gec turns into "genel".
        var a = _kabuk.Alan(alan);
        return a is null || (!a.TekEkran && alan != "ana")
            ? $"alan/{alan}" : a.Ekranlar.First().Anahtar;
    }

    public void AlanAc(string alan)
    {
        // Unknown area keys are ignored, so stale Ctrl+digit targets do nothing.
        if (_kabuk.Alan(alan) is null) return;
        Gec(AlanHedefi(alan));
    }

    /// <summary>Kabuğu yeniden kurar: ray, ikincil şerit ve eşitleme göstergesi.</summary>
    private void MenuKur()
    {
        _menu.Children.Clear();
        _rayAlt.Children.Clear();
        _dugmeler.Clear();
        // _sira is rebuilt with the rail so Ctrl+1..9 always follows the current layout.
        _sira.Clear();
        var duzen = Duzen();

        // Resolves keys to menu items; TryAdd keeps the first item when Duzen lists a key twice.
        var cozum = new Dictionary<string, MenuOgesi>();
        foreach (var (_, o) in duzen) cozum.TryAdd(o.Anahtar, o);
        // The shell is built from (group, key) pairs, the shell system code and the core module
        // list.
        _kabuk = KabukDuzeni.Kur(
            duzen.Select(x => (x.Grup, x.O.Anahtar)), KabukSistemi(), Cekirdek());
        // Ctrl+digit order follows the shell's area order, including the "uygulama" area even
        // though its button sits at the bottom.
        _sira.AddRange(_kabuk.Alanlar.Select(a => a.Hedef.Anahtar));

        foreach (var alan in _kabuk.Alanlar)
        {
            // Checked from _aktifAlan, which SistemAc resets to "ana" before calling MenuKur.
            var o = RayOgesi(alan.Hedef, alan.Hedef.Anahtar == _aktifAlan);
            // Uygulama alanı ray'ın dibinde ayrı durur.
            if (alan.Hedef.Anahtar == "uygulama")
                _rayAlt.Children.Add(o);
            else
                _menu.Children.Add(o);
        }
        // Placeholder text when no rail area remains.
        if (_menu.Children.Count == 0)
            _menu.Children.Add(new Border
            {
                Padding = new Thickness(8, 12, 8, 0),
                Child = Ui.Metin("Açık sistem yok.", 11.5, "Metin3", null, true),
            });

        // Ray'ın dibi: eşitleme durumu.
        _esDurum.SetResourceReference(StyleProperty, "HayaletDugme");
        _esDurum.Padding = new Thickness(4);
        _esDurum.Margin = new Thickness(6, 6, 6, 0);
        _esDurum.FontSize = 10.5;
        // Detach before attach, because MenuKur runs many times against the same button.
        _esDurum.Click -= EsDurumTik;
        _esDurum.Click += EsDurumTik;
        _rayAlt.Children.Add(_esDurum);
        EsDurumYenile();

        // Assigned before IkincilKur, which filters tabs through this map.
        _menuOgeleri = cozum;

        // Area pages already built keep their cache entry but get the new layout.
        foreach (var alanSayfasi in _alanSayfalari.Values.OfType<CalismaAlaniSayfasi>())
            alanSayfasi.Kabuk = _kabuk;
        IkincilKur();
        // Deferred to Loaded priority so the new buttons are laid out first; RaySecimKaydir hides
        // the bar if the checked button has still not loaded.
        Dispatcher.BeginInvoke(new Action(RaySecimKaydir), DispatcherPriority.Loaded);
    }

    /// <summary>Eşitleme göstergesine tıklanınca Ayarlar'ın eşitleme bölümü açılır.</summary>
    private void EsDurumTik(object s, RoutedEventArgs e)
    {
        // Acts only when the settings screen is visible; the section is set after Gec has started
        // or refreshed the page, so Yenile is called again to show it.
        if (EkranAcik("ayarlar"))
        {
            Gec("ayarlar");
            if (AktifSayfa is AyarlarSayfasi ay)
            {
                ay.Baslangic = "esitleme";
                ay.Yenile();
            }
        }
    }

    /// <summary>Eşitleme modunu ve bekleyen değişiklik sayısını gösterir.</summary>
    public void EsDurumYenile()
    {
        // Null sync service is allowed: the queue then counts as 0 and the mode text cannot become
        // "Çevrimdışı".
        var e = U.Esitleme;
        // Any mode other than Yerel and Manuel takes the last case, which shows "Çevrimdışı" only
        // when Cevrimici is explicitly false.
        var (simge, yazi) = U.EsitlemeModuEtkin switch
        {
            EsitlemeModu.Yerel => ("\uE8F0", "Bu cihazda"),
            EsitlemeModu.Manuel => ("\uE895", "Manuel"),
            _ => ("\uE895", e?.Cevrimici == false ? "Çevrimdışı" : "Otomatik"),
        };
        int kuyruk = e?.KuyrukSayisi ?? 0;
        var icerik = new StackPanel();
        icerik.Children.Add(new TextBlock
        {
            Text = simge, FontFamily = Ikonlar, FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        icerik.Children.Add(new TextBlock
        {
            Text = yazi, FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0),
        });
        // The waiting badge appears only outside automatic mode, e.g. 3 queued changes in manual
        // mode show "3 bekliyor".
        if (kuyruk > 0 && U.EsitlemeModuEtkin != EsitlemeModu.Otomatik)
        {
            var kk = Ui.Rozet(kuyruk + " bekliyor", "uyari");
            kk.HorizontalAlignment = HorizontalAlignment.Center;
            kk.Margin = new Thickness(0, 3, 0, 0);
            icerik.Children.Add(kk);
        }
        _esDurum.Content = icerik;
        _esDurum.ToolTip = U.EsitlemeModuEtkin switch
        {
            EsitlemeModu.Yerel => "Veriler yalnız bu bilgisayarda. Sunucuya iş verisi gönderilmez.",
            EsitlemeModu.Manuel => $"Manuel eşitleme: {kuyruk} değişiklik bu bilgisayarda bekliyor. Göndermek için Ayarlar › Veri ve eşitleme › Şimdi eşitle.",
            _ => e?.SonEsitleme is { } t ? $"Otomatik eşitleme · son eşitleme {t:HH:mm}" : "Otomatik eşitleme",
        };
        Ui.AutomationAdi(_esDurum, "Veri ve eşitleme: " + yazi);
    }

    /// <summary>Seçim şeridini seçili ray öğesinin hizasına kaydırır.</summary>
    private void RaySecimKaydir()
    {
        // Only _menu is searched, so the bar is hidden when the checked area is the one in the
        // bottom panel.
        var sec = _menu.Children.OfType<RadioButton>()
            .FirstOrDefault(x => x.IsChecked == true);
        if (sec is null || !sec.IsLoaded) { _raySecim.Opacity = 0; return; }
        // Centres the 28-pixel bar on the button: a button at y=64 with height 60 gives 64 + 8
        // (menu top margin) + 16 = 88.
        var y = sec.TranslatePoint(new Point(0, 0), _menu).Y
            + _menu.Margin.Top + (sec.ActualHeight - 28) / 2;
        _raySecim.Opacity = 1;
        // On the first placement there is no transform yet, so the bar jumps into place without
        // animating.
        if (_raySecim.RenderTransform is not TranslateTransform t)
        {
            _raySecim.RenderTransform = new TranslateTransform(0, y);
            return;
        }
        // With reduced animation, passing null removes any running animation before the value is
        // set directly.
        if (U.AnimasyonAz) { t.BeginAnimation(TranslateTransform.YProperty, null); t.Y = y; return; }
        // Animates from the current offset to the new one over 220 ms.
        t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(y, TimeSpan.FromMilliseconds(220))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    /// <summary>İkincil şerit: alanın başlığı, sekmeleri ve diğer ekranlar menüsü.</summary>
    private void IkincilKur()
    {
        var a = _kabuk.Alan(_aktifAlan);
        // No strip for "ana", single-screen areas, or an area missing from the current shell.
        if (a is null || _aktifAlan == "ana" || a.TekEkran)
        {
            _ikincil.Visibility = Visibility.Collapsed;
            return;
        }
        _ikincil.Visibility = Visibility.Visible;

        var ic = new DockPanel { Margin = new Thickness(24, 8, 16, 0), LastChildFill = true };
        // Sol: alanın adı ve simgesi.
        var baslik = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 8) };
        var baslikSimge = new TextBlock { Text = a.Hedef.Simge, FontFamily = Ikonlar, FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        baslikSimge.SetResourceReference(TextBlock.ForegroundProperty, "Vurgu");
        baslik.Children.Add(baslikSimge);
        baslik.Children.Add(Ui.Metin(a.Hedef.Ad, 14, "Metin", FontWeights.SemiBold));
        DockPanel.SetDock(baslik, Dock.Left);
        ic.Children.Add(baslik);
        // Sağ: bu alandaki diğer ekranlar açılır listede.
        var digerleri = a.Digerleri.Where(x => _menuOgeleri.ContainsKey(x.Anahtar)).ToList();
        if (digerleri.Count > 0)
        {
            // Declared first so the click lambda can capture the button it belongs to.
            Button bd = null!;
            bd = Ui.Dugme("", () => DigerMenusu(a, bd), "HayaletDugme", "Bu alandaki diğer ekranlar ve gelişmiş araçlar");
            var yanik = new StackPanel { Orientation = Orientation.Horizontal };
            yanik.Children.Add(new TextBlock { Text = "Diğer", VerticalAlignment = VerticalAlignment.Center });
            yanik.Children.Add(new TextBlock { Text = "\uE70D", FontFamily = Ikonlar, FontSize = 9,
                Margin = new Thickness(6, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            bd.Content = yanik;
            bd.Margin = new Thickness(6, 0, 0, 8);
            bd.VerticalAlignment = VerticalAlignment.Center;
            Ui.AutomationAdi(bd, "Diğer ekranlar");
            // Açık ekran listedeyse düğme vurgulanır.
            if (digerleri.Any(x => x.Anahtar == Aktif)) bd.SetResourceReference(Control.ForegroundProperty, "Metin");
            DockPanel.SetDock(bd, Dock.Right);
            ic.Children.Add(bd);
        }
        var sek = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom };
        KeyboardNavigation.SetDirectionalNavigation(sek, KeyboardNavigationMode.Cycle);
        AutomationProperties.SetName(sek, a.Hedef.Ad + " sekmeleri");
        // Özet sekmesi, alanın sekmeleri ve gerekirse açık ekran.
        IkincilSekme($"alan/{a.Hedef.Anahtar}", "Özet");
        foreach (var k in a.Sekmeler.Where(_menuOgeleri.ContainsKey))
            IkincilSekme(k, _menuOgeleri[k].Ad);
        // When the open screen belongs to the area but is not a standard tab, it gets its own tab
        // so something in the strip stays checked.
        if (!a.Sekmeler.Contains(Aktif) && _menuOgeleri.TryGetValue(Aktif, out var akt)
            && a.Ekranlar.Any(x => x.Anahtar == Aktif))
            IkincilSekme(Aktif, akt.Ad);
        ic.Children.Add(sek);

        void IkincilSekme(string anahtar, string ad)
        {
            // Checked state is set before any handler is attached, so building the strip does not
            // trigger navigation.
            var rb = new RadioButton { Content = ad, GroupName = "sekme",
                IsChecked = anahtar == Aktif };
            rb.SetResourceReference(StyleProperty, "AlanSekmesi");
            Ui.AutomationAdi(rb, ad);
            // The guard keeps a tab from reopening the screen that is already active.
            rb.Checked += (_, _) => { if (Aktif != anahtar) Gec(anahtar); };
            // Sağ tık menüsü: sık kullanılanlara ekle/çıkar.
            if (_menuOgeleri.ContainsKey(anahtar))
            {
                var menu = new ContextMenu();
                var fav = new MenuItem
                {
                    Header = U.Favoriler.Contains(anahtar)
                        ? "Sık kullanılanlardan çıkar" : "Sık kullanılanlara ekle",
                };
                // The strip is rebuilt after toggling so the menu header reflects the new
                // favourite state.
                fav.Click += (_, _) => { U.FavoriDegistir(anahtar); IkincilKur(); };
                menu.Items.Add(fav);
                rb.ContextMenu = menu;
                _dugmeler[anahtar] = rb;
            }
            sek.Children.Add(rb);
        }
        _ikincil.Child = ic;
    }

    /// <summary>Alanın sekmelerde olmayan ekranları, gruplar ve seviyelere göre.</summary>
    private void DigerMenusu(CalismaAlani a, Button d)
    {
        var menu = new ContextMenu { PlacementTarget = d, Placement =
            System.Windows.Controls.Primitives.PlacementMode.Bottom, MaxHeight = 560 };
        foreach (var grup in a.Gruplar)
        {
            // Per group, only screens that are not tabs and exist in the current layout.
            var secili = grup.Ekranlar.Where(x => !a.Sekmeler.Contains(x.Anahtar) && _menuOgeleri.ContainsKey(x.Anahtar)).ToList();
            if (secili.Count == 0) continue;
            // Seviye başlıkları büyük harfle, önde ayraç.
            foreach (var sev in new[] { 1, 2, 3 })
            {
                var bu = secili.Where(x => x.Seviye == sev).ToList();
                if (bu.Count == 0) continue;
                var baslik = sev == 3 ? (grup.Baslik == "" ? "Gelişmiş ve tanımlar" : grup.Baslik + " · gelişmiş")
                    : grup.Baslik;
                // A separator goes only between sections, and an untitled first section gets
                // neither separator nor header.
                if (baslik != "" || menu.Items.Count > 0)
                {
                    if (menu.Items.Count > 0) menu.Items.Add(new Separator());
                    // Headers are disabled items, uppercased with Turkish culture so "i" becomes
                    // "İ".
                    if (baslik != "")
                        menu.Items.Add(new MenuItem { Header = baslik.ToUpper(new CultureInfo("tr-TR")), IsEnabled = false,
                            FontSize = 10.5, FontWeight = FontWeights.SemiBold });
                }
                foreach (var x in bu)
                {
                    var i = new MenuItem { Header = _menuOgeleri[x.Anahtar].Ad,
                        IsChecked = x.Anahtar == Aktif,
                        ToolTip = EkranKatalogu.Bul(x.Anahtar)?.Aciklama };
                    // Local copy of the key for the click lambda.
                    var kk = x.Anahtar;
                    i.Click += (_, _) => Gec(kk);
                    menu.Items.Add(i);
                }
            }
        }
        menu.IsOpen = true;
    }

    // ── Ray alanlarının sırası — Ctrl+1..9 bunu izler ──
    private readonly List<string> _sira = new();

    // ── İşlemler: ekranı açık ve yazma yetkisi olan işlem kayıtları ──
    public List<IslemKaydi> KullanilabilirIslemler() => Islemler.Kullanilabilir(
            anahtar => EkranAcik(anahtar),
            yazilabilir => U.O.Var(yazilabilir) && U.O.Lisans.Yazilabilir);

    /// <summary>
    /// Recomputed on every read from the permission check.
    /// </summary>
    public KullaniciProfili Profil => ProfilSecimi.Belirle(U.O.Var);

    /// <summary>Sık işlem listesinin sistemi.</summary>
    public string? ProfilSistemi => KabukSistemi();

    /// <summary>
    /// Runs a catalog operation by opening its screen and then triggering its action on the page.
    /// </summary>
    public void IslemCalistir(IslemKaydi i)
    {
        // Stops with a warning when the target screen is not visible.
        if (!EkranAcik(i.Ekran)) { Bildirim.Goster("Bu işlem için yetkiniz ya da lisansınız yok.", BildirimTuru.Uyari); return; }
        Gec(i.Ekran);
        // Stops if Gec did not land on the screen or no page is cached for it.
        if (Aktif != i.Ekran || AktifSayfa is not { } sy) return;
        // "yeni" calls Yeni; any other non-empty action goes to IEylemSayfasi.IslemYap and falls
        // back to Yeni when the page does not implement it or returns false; an empty action only
        // opens the screen.
        if (i.Eylem == "yeni") Ui.Guvenli(sy.Yeni);
        else if (i.Eylem != "")
            Ui.Guvenli(() =>
            {
                if (sy is not IEylemSayfasi e || !e.IslemYap(i.Eylem))
                    sy.Yeni();
            });
    }

    public static void Islem(string kod)
    {
        // Unknown codes are ignored, as is the call when no window is current.
        if (Islemler.Bul(kod) is { } i) Mevcut?.IslemCalistir(i);
    }

    /// <summary>İşlem menüsü: açık ekranda yeni kayıt, sık işlemler ve bütün işlemler.</summary>
    private void YeniMenusu(Button d)
    {
        var menu = new ContextMenu { PlacementTarget = d, Placement =
            System.Windows.Controls.Primitives.PlacementMode.Bottom, MaxHeight = 600 };
        var s = AktifSayfa;
        // The "new record" entry appears only for a regular screen, not for area summaries or
        // "genel".
        if (s is not null && !Aktif.StartsWith("alan/") && Aktif != "genel")
        {
            var yeni = new MenuItem { Header =
                $"Yeni kayıt: {s.Baslik}", InputGestureText = "Ctrl+N" };
            yeni.Click += (_, _) => Ui.Guvenli(s.Yeni);
            menu.Items.Add(yeni);
            menu.Items.Add(new Separator());
        }
        var kullanilabilir = KullanilabilirIslemler();
        // Frequent codes for the profile and shell system are mapped to records, unknown codes are
        // dropped by OfType, and the rest are limited to available operations, at most 8.
        var sikIslemler = U.SikIslemler(Profil, KabukSistemi()).Select(Islemler.Bul)
            .OfType<IslemKaydi>().Where(kullanilabilir.Contains).Take(8).ToList();
        foreach (var i in sikIslemler) YeniMenuOgesi(menu.Items, i);
        // Every other available operation goes under "Bütün işlemler".
        var geriKalan = kullanilabilir.Except(sikIslemler).ToList();
        if (geriKalan.Count > 0)
        {
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            var hepsi = new MenuItem { Header = "Bütün işlemler" };
            foreach (var i in geriKalan) YeniMenuOgesi(hepsi.Items, i);
            menu.Items.Add(hepsi);
        }
        // A disabled hint keeps the menu from opening empty.
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "Yapabileceğiniz bir işlem yok", IsEnabled = false });
        menu.IsOpen = true;

        void YeniMenuOgesi(ItemCollection hedef, IslemKaydi i)
        {
            var o = new MenuItem { Header = i.Ad, Icon = new TextBlock { Text = i.Simge, FontFamily = Ikonlar, FontSize = 13 } };
            o.Click += (_, _) => IslemCalistir(i);
            // Each entry gets its own pin/unpin menu.
            o.ContextMenu = IslemMenusu(i);
            hedef.Add(o);
        }
    }

    /// <summary>İşlemin sağ tık menüsü: sık işlemlere sabitle ya da kaldır, varsayılana dön.</summary>
    public ContextMenu IslemMenusu(IslemKaydi i, Action? sonra = null)
    {
        var menu = new ContextMenu();
        // Items are rebuilt each time the menu opens so the label follows the current pin state;
        // sonra runs after the chosen action, letting the caller redraw.
        menu.Opened += (_, _) =>
        {
            menu.Items.Clear();
            var pinli = U.IslemPinli(i.Kod);
            void Oge(string ad, Action a) { var m = new MenuItem { Header = ad }; m.Click += (_, _) => Ui.Guvenli(() => { a(); sonra?.Invoke(); }); menu.Items.Add(m); }
            // Pinning is stored together with the current profile and shell system.
            Oge(pinli ? "Sabitlemeyi kaldır" : "Sık işlemlere sabitle", () => U.IslemPinle(i.Kod, !pinli, Profil, KabukSistemi()));
            Oge("Varsayılana dön", U.IslemleriSifirla);
        };
        return menu;
    }

    // ── Hesap menüsü (avatar) ──
    private void HesapMenusu()
    {
        var menu = new ContextMenu { PlacementTarget = _hesapDugme, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // The user name and firm name are shown as disabled header rows.
        menu.Items.Add(new MenuItem { Header = _kullanici.Text, IsEnabled = false });
        menu.Items.Add(new MenuItem { Header = U.FirmaGorunenAd, IsEnabled = false });
        menu.Items.Add(new Separator());
        void Oge(string ad, Action a) { var i = new MenuItem { Header = ad }; i.Click += (_, _) => Ui.Guvenli(a); menu.Items.Add(i); }
        if (EkranAcik("kurum/benim")) Oge("Benim sayfam", () => Gec("kurum/benim"));
        if (EkranAcik("ayarlar")) Oge("Ayarlar", () => Gec("ayarlar"));
        // Toggles between "Acik" and "Koyu"; any value other than "Acik" switches to "Acik".
        Oge(U.Tema == "Acik" ? "Koyu temaya geç" : "Açık temaya geç",
            () => U.Tema = U.Tema == "Acik" ? "Koyu" : "Acik");
        Oge("Klavye kısayolları", KisayolListesi);
        Oge("Başlangıç rehberi", () => BaslangicRehberi.Ac(this, true));
        menu.Items.Add(new Separator());
        Oge("Çıkış yap", Cikis);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Corner radius 15 on the 30x30 avatar button makes a circle.
    /// </summary>
    private static ControlTemplate HesapSablonu()
    {
        var t = new ControlTemplate(typeof(Button));
        var b = new FrameworkElementFactory(typeof(Border));
        b.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
        b.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        b.SetResourceReference(Border.BackgroundProperty, "Yuzey3");
        b.SetResourceReference(Border.BorderBrushProperty, "Kenar2");
        var p = new FrameworkElementFactory(typeof(ContentPresenter));
        p.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        p.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        b.AppendChild(p);
        t.VisualTree = b;
        return t;
    }

    // ── Sistemler ──
    private List<EtkinSistem> _etkin = new();
    /// <summary>
    /// Firm-wide view built from the enabled systems; when present it is the first card on the
    /// selection screen and the fallback start system.
    /// </summary>
    private EtkinSistem? _genel;

    public void SistemleriYukle(bool ilk)
    {
        // The enabled systems come from the license content each time, so a license change takes
        // effect on the next call.
        _etkin = Sistemler.Etkin(U.O.Lisans.Icerik);
        _genel = Sistemler.FirmaGeneli(_etkin);
        // İlk girişte yenilikler boşta gösterilir.
        if (ilk && !U.Duman)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try { YeniliklerPenceresi.Ac(U.GosterilecekYenilikler(), ""); }
                catch (Exception ex) { Gunluk.Yaz("yenilikler: " + ex.Message); }
            }, DispatcherPriority.ApplicationIdle);
        }
        // İlk girişte ya da sistem seçili değilken başlangıç sistemi açılır.
        if (ilk || (AktifSistem == null && !SecimAcik && _etkin.Count > 0))
        {
            // The preferred start system, or the firm-wide view when there is none; if either
            // exists it is opened and nothing else runs.
            var tek = Sistemler.Baslangic(_etkin, U.SonSistem, U.SonSistemiAc) ?? _genel;
            if (tek != null) { SistemAc(tek, false); return; }
            // No enabled system: no system is applied and only the home screen opens.
            if (_etkin.Count == 0) { SistemUygula(null); MenuKur(); Gec("genel"); return; }
            // Several systems and no clear start: the user picks on the selection screen.
            SistemUygula(null); MenuKur(); SecimGoster(true);
        }
        else if (AktifSistem == null) { MenuKur(); }
        // Firma görünümü: firma geneli yoksa tek sisteme ya da genel ekrana düşülür.
        else if (AktifSistem.Sistem.Kod == "firma")
        {
            // Firm view: reapply the firm-wide view, or fall back to the single system or the home
            // screen when it is gone.
            if (_genel != null) { SistemUygula(_genel); MenuKur(); }
            else { SistemUygula(null); MenuKur(); if (_etkin.Count == 1) SistemAc(_etkin[0], false); else Gec("genel"); }
        }
        else
        {
            // Looks the active system up again in the new list by its code.
            var ayni = _etkin.FirstOrDefault(e => e.Sistem.Kod == AktifSistem.Sistem.Kod);
            if (ayni == null)
            {
                // The system lost access: warn, then fall back to the firm view, the only system
                // or the home screen.
                Bildirim.Goster(AktifSistem.Sistem.Ad + " sisteminin erişimi kaldırıldı. Veriler silinmedi.", BildirimTuru.Uyari);
                SistemUygula(null); MenuKur();
                if (_genel != null) SistemAc(_genel, false);
                else if (_etkin.Count == 1) SistemAc(_etkin[0], false); else Gec("genel");
            }
            else
            {
                // The same system with a changed status is reapplied with a notice, a warning when
                // it became read-only.
                if (ayni.Durum != AktifSistem.Durum) Bildirim.Goster(ayni.Sistem.Ad + ": " + ayni.DurumAd, ayni.SaltOkunur ? BildirimTuru.Uyari : BildirimTuru.Bilgi);
                SistemUygula(ayni);
                MenuKur();
            }
        }
    }

    /// <summary>
    /// Applies a system (or none): stores it, mirrors its code and read-only flag into U.O, and
    /// redraws the system button and window title.
    /// </summary>
    private void SistemUygula(EtkinSistem? e)
    {
        AktifSistem = e;
        U.O.AktifSistem = e?.Sistem.Kod;
        U.O.AktifSistemSalt = e?.SaltOkunur ?? false;
        var ic = new StackPanel { Orientation = Orientation.Horizontal };
        var firma = Ui.Metin(U.Firma == null ? "" : U.FirmaGorunenAd, 13, "Metin", FontWeights.SemiBold);
        firma.MaxWidth = 240; firma.TextTrimming = TextTrimming.CharacterEllipsis;
        firma.VerticalAlignment = VerticalAlignment.Center;
        ic.Children.Add(firma);
        if (e != null)
        {
            var adi = Ui.Metin(" · " + e.Sistem.Ad, 13, "Metin2");
            adi.VerticalAlignment = VerticalAlignment.Center;
            ic.Children.Add(adi);
            if (e.SaltOkunur) { var r = Ui.Rozet("Salt okunur", "uyari"); r.Margin = new Thickness(8, 0, 0, 0); ic.Children.Add(r); }
            // The selection arrow is shown only when more than one system is enabled.
            if (_etkin.Count > 1)
            {
                // Birden çok sistem varsa başlıkta seçim oku görünür.
                var ok = new TextBlock
                {
                    Text = "\uE70D", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 9, Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                };
                ok.SetResourceReference(TextBlock.ForegroundProperty, "Metin3");
                ic.Children.Add(ok);
            }
        }
        _sistemDugme.Content = ic;
        BaslikBilgi();
    }

    public void SistemAc(EtkinSistem e, bool sor = true)
    {
        // Choosing the system that is already active only hides the selection screen.
        if (AktifSistem?.Sistem.Kod == e.Sistem.Kod) { SecimGizle(); return; }
        // Firma görünümü her zaman açılabilir; diğer sistemler lisansın etkin listesinden gelir.
        if (e.Sistem.Kod != "firma" && !_etkin.Any(x => x.Sistem.Kod == e.Sistem.Kod))
        { Bildirim.Goster("Bu sistem firmanızın lisansında yok.", BildirimTuru.Uyari); return; }
        // With sor, any cached page with an open panel triggers a confirmation; its forms are
        // kept, not closed.
        if (sor)
        {
            if (_sayfalar.Values.Any(x => x.PanelAcik))
                if (!Ui.Onayla("Kaydedilmemiş değişiklik olabilir", "Açık bir form var. Form kapatılmaz; bu sisteme geri dönünce kaldığınız yerden devam edebilirsiniz. Geçilsin mi?", "Sisteme geç", false))
                    return;
        }
        SistemUygula(e);
        // Remembered as the last system, for the next start.
        U.SonSistem = e.Sistem.Kod;
        Aktif = "";                 // eski menü anahtarı yeni kabukta olmayabilir
        // Resetting the area before MenuKur checks no stale rail button.
        _aktifAlan = "ana";
        MenuKur();
        SecimGizle();
        // The home screen opens first; a preferred start screen then replaces it only if it is
        // visible in the new system.
        Gec("genel");
        // Tercih edilen başlangıç ekranı açıksa ona geçilir.
        if (U.BaslangicEkraniOku() is { } b && EkranAcik(b)) Gec(b);
        // Read-only systems announce that records can be viewed but not changed.
        if (e.SaltOkunur) Bildirim.Goster(e.Sistem.Ad + ": " + e.DurumAd + ". Kayıtlar görüntülenebilir, değiştirilemez.", BildirimTuru.Uyari);
    }

    public bool SecimAcik => _secim.Visibility == Visibility.Visible;

    private void SecimGizle()
    {
        if (!SecimAcik) return;
        // Fades out over 140 ms before collapsing, so SecimAcik stays true until the fade ends.
        Gecis.Cikar(_secim, () => _secim.Visibility = Visibility.Collapsed, 140);
    }

    public void SecimGoster(bool ilk)
    {
        // Rebuilt from scratch each time so cards reflect the current systems and active one.
        _secim.Children.Clear();
        var ic = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 1080, Margin = new Thickness(32) };
        // Marka
        var marka = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        // The logo is optional; a load failure is ignored.
        try { marka.Children.Add(new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/WelvoLia;component/Assets/logo.png")), Width = 40, Height = 40, Margin = new Thickness(0, 0, 12, 0) }); } catch { }
        marka.Children.Add(Ui.Metin("MIVODOR ONE", 22, "Metin", FontWeights.Bold));
        ic.Children.Add(marka);
        var alt = Ui.Metin(_genel != null ? "Bütün sistemleriniz tek panelde; isterseniz yalnız birine odaklanın." : "Hangi sistemi kullanmak istiyorsunuz?", 15, "Metin2");
        alt.HorizontalAlignment = HorizontalAlignment.Center;
        ic.Children.Add(alt);
        var firmaAdi = Ui.Metin(U.FirmaAdi, 12.5, "Metin3");
        firmaAdi.HorizontalAlignment = HorizontalAlignment.Center;
        firmaAdi.Margin = new Thickness(0, 4, 0, 24);
        ic.Children.Add(firmaAdi);
        // WrapPanel kartları yan yana yerleştirir.
        var izgara = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // Counts system cards so card n gets the Ctrl+n hint, matching the index Kisayol uses in
        // _etkin; the firm-wide card has no shortcut.
        int say = 0;
        if (_genel != null)   // Firma geneli: bütün sistemler tek panelde
        {
            var g = _genel;
            var gk = SistemKarti(g.Sistem, "Tek panel · " + _etkin.Count + " sistem", "olumlu", null, true, () => SistemAc(g));
            // The active system's card is outlined with the accent brush.
            if (AktifSistem?.Sistem.Kod == "firma") gk.SetResourceReference(Control.BorderBrushProperty, "Vurgu");
            izgara.Children.Add(gk);
            Gecis.Gir(gk, 12, 180);
        }
        foreach (var e in _etkin)
        {
            var ci = e;
            var k = SistemKarti(ci.Sistem, ci.DurumAd, ci.SaltOkunur ? "uyari" : "olumlu", ci.Bitis, true, () => SistemAc(ci));
            if (AktifSistem?.Sistem.Kod == ci.Sistem.Kod) k.SetResourceReference(Control.BorderBrushProperty, "Vurgu");
            if (++say <= 9) k.ToolTip = $"{ci.Sistem.Ad} (Ctrl+{say})";
            izgara.Children.Add(k);
            // Cards enter in a stagger: 180 + 30 × position ms, e.g. the third system card starts
            // at 270 ms.
            Gecis.Gir(k, 12, 180 + 30 * say);
        }
        // Hazır ama satın alınmamış sistemler — sahip olunanlar yukarıda
        var sahip = _etkin.Select(e => e.Sistem.Kod).ToHashSet();
        // Unowned ready systems are offered only when "klasik" is not owned; clicking them
        // requests access instead of opening.
        if (!sahip.Contains("klasik"))
            foreach (var s in Sistemler.Katalog.Where(x => x.Hazirlik == SistemHazirlik.Hazir && !sahip.Contains(x.Kod)))
            {
                var start = s;
                var k = SistemKarti(start, "Satın alınmadı", "", null, false, () => TalepEt(start));
                // Dimmed to set unowned systems apart.
                k.Opacity = 0.62;
                izgara.Children.Add(k);
            }
        ic.Children.Add(izgara);
        var altSatir = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 0) };
        var ch = new CheckBox { Content = "Son kullandığım sistemi açılışta otomatik aç", IsChecked = U.SonSistemiAc, VerticalAlignment = VerticalAlignment.Center };
        ch.Checked += (_, _) => U.SonSistemiAc = true;
        ch.Unchecked += (_, _) => U.SonSistemiAc = false;
        altSatir.Children.Add(ch);
        // Vazgeç is offered only when a system is already active, the same condition under which
        // Esc closes the screen.
        if (!ilk && AktifSistem != null)
        {
            var vazgec = Ui.Dugme("Vazgeç (Esc)", SecimGizle, "HayaletDugme");
            vazgec.Margin = new Thickness(18, 0, 0, 0);
            altSatir.Children.Add(vazgec);
        }
        ic.Children.Add(altSatir);
        _secim.Children.Add(new ScrollViewer { Content = ic, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _secim.Visibility = Visibility.Visible;
        Gecis.Gir(_secim, 0, 200);
        // Klavye: ilk karta odak — Tab ile gezin, Enter seçsin.
        if (izgara.Children.Count > 0) ((UIElement)izgara.Children[0]).Focus();
    }

    /// <summary>
    /// Card template parsed once and shared by all cards.
    /// </summary>
    private static ControlTemplate? _kartSablon;

    /// <summary>
    /// Parsed lazily from XAML on first use; the triggers use DynamicResource, so hover and focus
    /// colours follow the theme.
    /// </summary>
    private static ControlTemplate KartSablon => _kartSablon ??= (ControlTemplate)
        System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate TargetType='Button' " +
            "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
            "<Border x:Name='b' Background='{TemplateBinding Background}' " +
            "BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1.5' CornerRadius='14' " +
            "Padding='{TemplateBinding Padding}'><ContentPresenter/></Border>" +
            "<ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'>" +
            "<Setter TargetName='b' Property='BorderBrush' Value='{DynamicResource Vurgu}'/>" +
            "<Setter TargetName='b' Property='Background' Value='{DynamicResource Uzerinde}'/></Trigger>" +
            "<Trigger Property='IsKeyboardFocused' Value='True'>" +
            "<Setter TargetName='b' Property='BorderBrush' Value='{DynamicResource Odak}'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate>");

    /// <summary>
    /// Builds one system card; acik controls the icon colour and whether the footer shows license
    /// info or the request hint.
    /// </summary>
    private Button SistemKarti(Sistem s, string durum, string ton, string? bitis, bool acik, Action tik)
    {
        var b = new Button { Template = KartSablon, Width = 300, MinHeight = 168, Margin = new Thickness(8), Padding = new Thickness(20, 18, 20, 18), Cursor = System.Windows.Input.Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        b.SetResourceReference(Control.BackgroundProperty, "Yuzey");
        b.SetResourceReference(Control.BorderBrushProperty, "Kenar");
        var ic = new StackPanel();
        var ust = new DockPanel { LastChildFill = false };
        var simge = new TextBlock { Text = s.Simge, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 26 };
        simge.SetResourceReference(TextBlock.ForegroundProperty, acik ? "Vurgu" : "Metin3");
        ust.Children.Add(simge);
        var rozet = Ui.Rozet(durum, ton); DockPanel.SetDock(rozet, Dock.Right); rozet.VerticalAlignment = VerticalAlignment.Top;
        ust.Children.Add(rozet);
        ic.Children.Add(ust);
        var ad = Ui.Metin(s.Ad, 17, "Metin", FontWeights.SemiBold, true); ad.Margin = new Thickness(0, 12, 0, 4);
        ic.Children.Add(ad);
        ic.Children.Add(Ui.Metin(s.Kisa, 12.5, "Metin2", null, true));
        // For an enabled card, an end date that parses is shown as dd.MM.yyyy, and a missing or
        // unparseable one shows "Süresiz lisans".
        var lisans = Ui.Metin(acik ? (bitis != null && DateOnly.TryParse(bitis, out var bt) ? $"Lisans bitişi: {bt:dd.MM.yyyy}" : "Süresiz lisans") : "Bilgi için tıklayın · talep oluşturun", 11.5, "Metin3", null, true);
        lisans.Margin = new Thickness(0, 10, 0, 0);
        ic.Children.Add(lisans);
        b.Content = ic;
        b.Click += (_, _) => Ui.Guvenli(tik);
        Ui.AutomationAdi(b, s.Ad + " — " + durum);
        return b;
    }

    /// <summary>Satın alınmamış sistem için talep iletir; lisansı otomatik açmaz.</summary>
    private void TalepEt(Sistem s)
    {
        // Only a confirmed request is sent; it does not change the license.
        if (!Ui.Onayla(s.Ad, s.Kisa + ".\n\nBu sistem firmanızın lisansında yok. Mivodor'ya talep iletilsin mi? (Talep lisansı otomatik açmaz; sizinle iletişime geçilir.)", "Talep ilet", false)) return;
        Ui.GuvenliAsync(async () =>
        {
            // Without a stored license token the request stops with a rule error asking the user
            // to sign in online.
            var tok = U.Depo.JetonOku(U.Firma!.FirmaId) ?? throw new IsKuraliHatasi("Lisans jetonu bulunamadı; internete bağlanıp yeniden giriş yapın.");
            var mesaj = await U.Merkez.SistemTalep(tok, s.Kod, "");
            // The server's "mesaj" field is shown when present, otherwise a generic confirmation.
            var metin = mesaj.TryGetProperty("mesaj", out var m) ? m.GetString() : "Talebiniz iletildi.";
            Bildirim.Goster(metin ?? "Talebiniz iletildi.", BildirimTuru.Olumlu);
        });
    }

    /// <summary>
    /// Clears the active system so the next load runs the first-start path again.
    /// </summary>
    public void DumanSistemleri()
    {
        AktifSistem = null;
        SistemleriYukle(true);
    }

    // ── Üst bilgi ──
    public void UstBilgiYenile()
    {
        // Initials: first letter of the first and last name parts, e.g. "ali veli kaya" gives "AK"
        // with Turkish uppercasing; a single part gives one letter and an empty name "?".
        var a = U.O.Kullanici.AdSoyad.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _hesapDugme.Content = (a.Length == 0 ? "?" : (a[0][..1] + (a.Length > 1 ? a[^1][..1] : ""))).ToUpper(new CultureInfo("tr-TR"));
        _firma.Text = U.FirmaGorunenAd;
        _firma.ToolTip = U.FirmaAdi;   // uzun ad sığmıyorsa hover
        // The role name is looked up by RolId; with no match the text ends in " · ".
        _kullanici.Text = U.O.Kullanici.AdSoyad + " · " + U.Db.Roller.Where(r => r.Id == U.O.Kullanici.RolId).Select(r => r.Ad).FirstOrDefault();
        var l = U.O.Lisans;
        // A valid license shows a badge only for trial licenses; an invalid one shows "Salt
        // okunur".
        var rozet = l.Durum == LisansDurumu.Gecerli
            ? (Metin: l.Icerik?.Tur == "deneme" ? "Deneme sürümü" : "", Ton: "olumlu")
            : (Metin: "Salt okunur", Ton: "hata");
        // A valid license ending within 14 days, or already past its end date, replaces the badge
        // with an end-date warning, e.g. 10 days left gives the warning.
        if (l.Durum == LisansDurumu.Gecerli && l.Icerik?.Bitis is { } bt && DateOnly.TryParse(bt, out var bd)
            && bd.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber <= 14)
            rozet = ($"Lisans {bd:dd.MM.yyyy} bitiyor", "uyari");
        // An empty text leaves no badge at all.
        _lisansRozet.Child = rozet.Metin == "" ? null : Ui.Rozet(rozet.Metin, rozet.Ton);
        BaslikBilgi();
        _lisansRozet.ToolTip = l.Mesaj == "" ? null : l.Mesaj;
        _hesapDugme.ToolTip = _kullanici.Text;
    }

    /// <summary>Pencere başlığını ve başlık şeridini günceller.</summary>
    public void BaslikBilgi()
    {
        // Skipped until the title bar exists and a firm is signed in.
        if (Baslik is null || U.Firma is null) return;
        // The screen name comes from the area for "alan/" keys and from Menu otherwise; unknown
        // keys give "".
        var ekran = Aktif.StartsWith("alan/")
            ? _kabuk.Alan(Aktif["alan/".Length..])?.Hedef.Ad ?? ""
            : Menu.FirstOrDefault(x => x.Anahtar == Aktif)?.Ad ?? "";
        // Birden çok sistem varsa başlıkta sistem adı da yazılır.
        var modul = AktifSistem is not null && _etkin.Count > 1
            ? AktifSistem.Sistem.Ad + (ekran == "" ? "" : " · " + ekran)
            : ekran;
        var l = U.O.Lisans;
        // The sample-firm label wins over license labels; a valid non-trial license gets no label.
        var (etiket, ton) = U.OrnekFirma ? ("Örnek firma", "uyari")
            : l.Durum == LisansDurumu.Gecerli
                ? l.Icerik?.Tur == "deneme" ? ("Deneme", "uyari") : ("", "")
                : ("Salt okunur", "hata");
        // Title text and title-bar parts follow the saved title preference, e.g. "Muhasebe ·
        // Cariler" when several systems are enabled.
        var tercih = U.BaslikTercihi;
        Title = BaslikMetni.Pencere(tercih, U.FirmaGorunenAd, modul);
        Baslik.Firma(tercih.FirmaGoster ? U.FirmaGorunenAd : "", U.FirmaLogo);
        Baslik.Bilgi(tercih.ModulGoster ? modul : "", etiket, ton);
    }

    public void BildirimSay()
    {
        // Failures are swallowed so the badge keeps its last value.
        try
        {
            var okunmamis = U.Db.Bildirimler.Count(b => !b.Okundu);
            _bildirimSayi.Text = okunmamis > 99 ? "99+" : okunmamis.ToString();
            _bildirimNokta.Visibility = okunmamis > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    // ── Gezinme ──
    public static void Git(string anahtar, int? kayitId = null) => Mevcut?.Gec(anahtar, kayitId);

    /// <summary>
    /// Navigates to a screen or area summary, building the page on first use, and optionally opens
    /// a record on it.
    /// </summary>
    public void Gec(string anahtar, int? kayitId = null)
    {
        Sayfa? s;
        bool yeni;
        // Alan anahtarı kendi ikincil şeridiyle açılır.
        if (anahtar.StartsWith("alan/"))
        {
            // Strips the "alan/" prefix to get the area key.
            var an = anahtar[5..];
            if (_kabuk.Alan(an) is null)
            {
                // An unknown area falls back to the home screen, except "alan/ana", which simply
                // returns.
                if (anahtar != "alan/ana") Gec("genel");
                return;
            }
            yeni = !_sayfalar.TryGetValue(anahtar, out s);
            if (yeni)
            {
                // Area pages are cached under both dictionaries and get the current layout.
                s = new CalismaAlaniSayfasi(an) { Kabuk = _kabuk };
                _sayfalar[anahtar] = s;
                _alanSayfalari[an] = s;
            }
            _aktifAlan = an;
        }
        else
        {
            // Unknown or hidden keys only show a warning; Aktif and the page stay unchanged.
            var o = Menu.FirstOrDefault(x => x.Anahtar == anahtar);
            if (o == null || !Gorunur(o)) { Bildirim.Goster("Bu ekran için yetkiniz ya da lisansınız yok.", BildirimTuru.Uyari); return; }
            U.EkranAcildi(anahtar);
            // Genel ekran, açık sisteme uymayan türde kalmışsa yeniden üretilir.
            yeni = !_sayfalar.TryGetValue(anahtar, out s)
                || (anahtar == "genel" && s is KisiselPanoSayfasi != (U.O?.AktifSistem == "kisisel"));
            // The home page is rebuilt when its type no longer fits the system, e.g. a cached
            // personal dashboard after switching from "kisisel" to another system.
            if (yeni) { s = o.Uret(); _sayfalar[anahtar] = s; }
            // The record id is handed to the delivery desk before it starts or refreshes.
            if (s is TeslimMasasiSayfasi tms && kayitId != null) tms.OnSecim = kayitId;
            // The checked rail area is the one containing the screen, or "ana" when none does.
            _aktifAlan = _kabuk.Bul(anahtar)?.Hedef.Anahtar ?? "ana";
            if (anahtar != "genel") U.SonCalismaEkle(anahtar);
        }
        // Decided before Aktif changes; opening the same key again skips the transition and rail
        // update but still refreshes the page.
        bool gecis = Aktif != anahtar;
        Aktif = anahtar;
        _icerik.Content = s;
        // Called after Aktif is updated so the title shows the new screen.
        BaslikBilgi();
        if (gecis)
        {
            Gecis.Gir(_icerik, 10, 220);
            // Ray seçimi programla değişirken tıklama olayları çalışmasın.
            _raySessiz = true;
            try
            {
                // Rail buttons are checked by comparing their Tag with the new area.
                foreach (var d in _menu.Children.OfType<RadioButton>().Concat(_rayAlt.Children.OfType<RadioButton>()))
                    d.IsChecked = (string)d.Tag == _aktifAlan;
            }
            finally { _raySessiz = false; }
            IkincilKur();   // yeni alanın ikincil şeridini hemen kur
            RaySecimKaydir();
        }
        // A new page is started, a cached one refreshed.
        if (yeni) s!.Baslat();
        else Ui.Guvenli(s!.Yenile);
        // Only positive ids open a record, and only on the page types listed.
        if (kayitId is > 0)
        {
            var id = kayitId.Value;
            Ui.Guvenli(() =>
            {
                if (s is BelgelerSayfasi bel) bel.Ac(id);
                else if (s is MakinelerSayfasi mak) mak.Ac(id);
                else if (s is SantiyelerSayfasi san) san.Ac(id);
                else if (s is IhalelerSayfasi ihi) ihi.Ac(id);
                else if (s is UrunlerSayfasi urn) urn.Ac(id);
                else if (s is HakedislerSayfasi hak) hak.Ac(id);
                else if (s is RezervasyonlarSayfasi rez) rez.Ac(id);
            });
        }
        BildirimSay();
    }

    // ── Klavye kısayolları ──
    private void Kisayol(object sender, KeyEventArgs e)
    {
        // Exact modifier match, so Ctrl+Shift combinations never take the Ctrl-only branches
        // below.
        bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;

        // Sistem seçim ekranı açıkken Esc kapatır, Ctrl+1..9 sistem seçer.
        if (SecimAcik)
        {
            // Esc closes the selection screen only when there is a system to return to.
            if (e.Key == Key.Escape && AktifSistem is not null) { SecimGizle(); e.Handled = true; return; }
            // Ctrl+1 selects the first enabled system; digits past the count are ignored.
            if (ctrl && e.Key >= Key.D1 && e.Key <= Key.D9 && (int)e.Key - (int)Key.D1 < _etkin.Count)
            { SistemAc(_etkin[(int)e.Key - (int)Key.D1]); e.Handled = true; return; }
            // While the selection screen is open, all other shortcuts are blocked.
            return;
        }

        // Ctrl+Shift+S → sistem seçim ekranı.
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.S && _etkin.Count > 1)
        { SecimGoster(false); e.Handled = true; return; }

        // F1 → bu ekranın yardımı.
        if (e.Key == Key.F1 && Keyboard.Modifiers == ModifierKeys.None)
        { YardimAc(); e.Handled = true; return; }

        // Shift+F1 ya da Ctrl+/ (sayı tuş takımı) → kısayol listesi.
        if ((Keyboard.Modifiers == ModifierKeys.Shift && e.Key == Key.F1)
            || (ctrl && e.Key == Key.Divide))
        { KisayolListesi(); e.Handled = true; return; }

        // Ctrl+K only focuses the search box and selects its text.
        if (ctrl && e.Key == Key.K) { _ara.Focus(); _ara.SelectAll(); e.Handled = true; }
        else if (ctrl && e.Key == Key.N)
        {
            // Açık ekranda yeni kayıt; aksi halde işlem menüsü.
            if (AktifSayfa is { } pencere && !Aktif.StartsWith("alan/") && Aktif != "genel")
                Ui.Guvenli(pencere.Yeni);
            else
                YeniMenusu(_yeniDugme);   // İşlem menüsü
            e.Handled = true;
        }
        // Ctrl+Shift+N → işlem menüsü.
        else if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.N)
        { YeniMenusu(_yeniDugme); e.Handled = true; }
        // Ctrl+1..9 → ray'daki alanlara doğrudan.
        else if (ctrl && e.Key >= Key.D1 && e.Key <= Key.D9)
        {
            // Ctrl+3 gives index 2, the third rail area; digits past the area count are swallowed
            // without effect.
            var i = (int)e.Key - (int)Key.D1;
            if (i < _sira.Count) AlanAc(_sira[i]);
            e.Handled = true;
        }
    }

    /// <summary>Klavye kısayollarını açık sayfanın panelinde listeler.</summary>
    private void KisayolListesi()
    {
        // The list is shown in the open page's panel, so nothing appears when no page is open.
        if (AktifSayfa is not { } s) return;
        var satirlar = new (string Tus, string Acik)[]
        {
            ("Ctrl+K", "Ara ve komut çalıştır: işlem, ekran, cari, ürün, belge …"),
            ("Ctrl+N", "Açık ekranda yeni kayıt"),
            ("Ctrl+Shift+N", "İşlem menüsü (yeni tahsilat, yeni müşteri …)"),
            ("Ctrl+S", "Açık formu kaydet"),
            ("Esc", "Açık paneli kapat"),
            ("Ctrl+F", "Listede ara / süz"),
            ("Ctrl+1 … 9", "Soldaki ana hedeflere git (Ana Sayfa, İşlerim …)"),
            ("Ctrl+Shift+S", "Sistem seçimi (birden çok sistem varsa)"),
            ("F1", "Bu ekranın yardımı"),
            ("Ctrl+Enter", "Belgede yeni kalem"),
            ("Ctrl+D", "Belgede imleçteki kalemi kopyala"),
            ("Ctrl+Shift+V", "Excel'den kopyalanan satırları kalem olarak yapıştır"),
            ("Shift+F1", "Bu liste"),
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < satirlar.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var t = Ui.Metin(satirlar[i].Tus, 13, "Metin", FontWeights.SemiBold, true);
            t.Margin = new Thickness(0, 4, 12, 4);
            var a = Ui.Metin(satirlar[i].Acik, 13, "Metin2", null, true);
            a.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(t, i); Grid.SetRow(a, i); Grid.SetColumn(a, 1);
            grid.Children.Add(t); grid.Children.Add(a);
        }
        s.PanelAc("Klavye kısayolları", Ui.Dikey(grid,
            Ui.Bosluk(10), Ui.Metin(
                "Yazdıklarınız kaydetmeden önce otomatik taslağa alınır; aynı formu yeniden açınca \"Geri yükle\" ile dönebilirsiniz.",
                12, "Metin3", null, true)), Array.Empty<Button>());
    }

    // ── Ara / komut / arama ──
    private void HizliAra()
    {
        // The trimmed query drives all three result groups.
        string q = _ara.Text.Trim();
        _araSonuc.Items.Clear();
        if (q.Length == 0)
        {
            // Empty query: suggestions while the box has focus, otherwise the popup closes.
            if (_ara.IsKeyboardFocused) AraOneriler(); else _araPop.IsOpen = false;
            return;
        }

        // 1) İŞLEMLER — kullanılabilir işlem katalogundan
        var sonuclar = KullanilabilirIslemler()
            .Select(i => (i, puan: KomutArama.Puan(q, i.Ad, i.Anahtarlar)))
            .Where(x => x.puan > 0)
            .OrderByDescending(x => x.puan)
            .Take(5)
            .Select(x => new AraSonuc(x.i.Ad, "İşlem · " +
                (Menu.FirstOrDefault(m => m.Anahtar == x.i.Ekran)?.Ad ?? ""), x.i.Ekran, null, x.i, "İşlemler"))
            .ToList();

        // 2) EKRANLAR — görünür menü
        var ekranlar = Menu.Where(Gorunur)
            .Select(m => (m, e: EkranKatalogu.Bul(m.Anahtar)))
            .Select(x => (x.m, x.e, puan: KomutArama.Puan(q, x.m.Ad, x.e?.Anahtarlar + " " + x.e?.Aciklama)))
            .Where(x => x.puan > 0)
            .OrderByDescending(x => x.puan)
            .Take(6)
            .Select(x => new AraSonuc(x.m.Ad, (_kabuk.Bul(x.m.Anahtar)?.Hedef.Ad ?? "Ekran") +
                (x.e?.Aciklama is { Length: > 0 } a ? " · " + a : ""), x.m.Anahtar, null, null, "Ekranlar"))
            .ToList();

        // 3) KAYITLAR — en az 2 harf
        var kayitlar = new List<AraSonuc>();
        // Splits the query into a record term and a filter hint for record search.
        var (qk, filtre) = KomutArama.KayitTerimi(q);
        // Record search needs at least 2 characters in the term.
        if (qk.Length >= 2) KayitAra(qk, filtre, kayitlar);

        // Order matters: AraListele adds a group header whenever the group changes, so each group
        // must stay together; records on hidden screens are dropped.
        var hepsi = sonuclar.Concat(ekranlar).Concat(kayitlar.Where(k => EkranAcik(k.Anahtar))).ToList();
        AraListele(hepsi, q);
    }

    private void KayitAra(string q, string ipucu, List<AraSonuc> l)
    {
        try
        {
            // Record results keep an id only when they have a detail view, which decides whether
            // Gec opens the record or AraSec filters the list.
            l.AddRange(new KayitAramaServisi(U.Db, U.O).Ara(q, ipucu, 6)
                .OrderByDescending(x => x.Puan)
                .Select(x => new AraSonuc(x.Baslik, x.Alt, x.Ekran, x.Detay ? x.Id : null, null, "Kayıtlar", x.Suzgec)));
        }
        catch (Exception ex) { Gunluk.Yaz("arama: " + ex.Message); }
    }

    /// <summary>Arama kutusu boşken öneriler: sık işlemler, son kayıtlar, son ekranlar, sık kullanılanlar.</summary>
    private void AraOneriler()
    {
        var l = new List<AraSonuc>();
        var kullanilabilir = KullanilabilirIslemler();
        // Up to 5 frequent operations, skipping any not currently available.
        foreach (var k in U.SikIslemler(Profil, KabukSistemi()).Take(5))
        {
            var i = kullanilabilir.FirstOrDefault(i => i.Kod == k);
            if (i is not null) l.Add(new(i.Ad, "İşlem", i.Ekran, null, i, "Sık işlemler"));
        }
        foreach (var s in U.SonKayitlar.Where(s => EkranAcik(s.Ekran)).Take(5))
        {
            var m = Menu.FirstOrDefault(m => m.Anahtar == s.Ekran);
            // The filter falls back to the title when none was saved.
            l.Add(new(s.Baslik, m?.Ad ?? "Kayıt", s.Ekran, s.Id, null, "Son açtığınız kayıtlar", s.Suzgec != "" ? s.Suzgec : s.Baslik));
        }
        // Menu.First is safe here because EkranAcik has already found each key in Menu.
        foreach (var k in U.SonCalisma.Where(EkranAcik).Take(5))
            l.Add(new(Menu.First(m => m.Anahtar == k).Ad, _kabuk.Bul(k)?.Hedef.Ad ?? "Ekran", k, null, null, "Son açtıklarınız"));
        // Sık kullanılanlar, zaten önerilmiş ekranları tekrar etmez.
        foreach (var k in U.Favoriler.Where(EkranAcik).Where(k => !l.Any(x => x.Anahtar == k && x.Islem is null)).Take(5))
            l.Add(new(Menu.First(m => m.Anahtar == k).Ad, _kabuk.Bul(k)?.Hedef.Ad ?? "Ekran", k, null, null, "Sık kullanılanlar"));
        // With no suggestions the popup is closed instead of showing an empty list.
        if (l.Count == 0) { _araPop.IsOpen = false; return; }
        AraListele(l, "");
    }

    private void AraListele(List<AraSonuc> l, string q)
    {
        _araSonuc.Items.Clear();
        string grup = "";
        // At most 30 rows, not counting headers.
        foreach (var sonuc in l.Take(30))
        {
            if (sonuc.Grup != grup)
            {
                grup = sonuc.Grup;
                _araSonuc.Items.Add(new ListBoxItem
                {
                    Content = Ui.Metin(grup.ToUpper(new CultureInfo("tr-TR")), 10.5, "Metin3", FontWeights.SemiBold),
                    IsEnabled = false,   // gri başlık satırı
                    Focusable = false,
                    Padding = new Thickness(10, 8, 10, 2),
                });
            }
            // Operations use their own glyph and the accent colour; records and screens get a
            // fixed glyph.
            var simge = new TextBlock
            {
                Text = sonuc.Islem?.Simge ?? (sonuc.Grup == "Kayıtlar" ? "\uE8A5" : "\uE8A7"),
                FontFamily = Ikonlar, FontSize = 14, Width = 26, VerticalAlignment = VerticalAlignment.Center,
            };
            simge.SetResourceReference(TextBlock.ForegroundProperty, sonuc.Islem != null ? "Vurgu" : "Metin3");
            var yol = new DockPanel();
            DockPanel.SetDock(simge, Dock.Left);
            yol.Children.Add(simge);
            var satir = Ui.Metin(sonuc.Alt, 11.5, "Metin3");
            satir.TextTrimming = TextTrimming.CharacterEllipsis;
            yol.Children.Add(Ui.Dikey(Ui.Metin(sonuc.Metin, 13, "Metin"), satir));
            var item = new ListBoxItem
            {
                Content = yol,
                Tag = sonuc,
                Padding = new Thickness(10, 6, 10, 6),
            };
            AutomationProperties.SetName(item, sonuc.Metin + ", " + sonuc.Alt);
            _araSonuc.Items.Add(item);
        }
        // The empty-result message is only reachable from HizliAra, since AraOneriler returns
        // before calling here with an empty list.
        if (l.Count == 0)
            _araSonuc.Items.Add(new ListBoxItem
            {
                Content = Ui.Dikey(
                    Ui.Metin("\"" + q + "\" için sonuç yok.", 12.5, "Metin2", null, true),
                    Ui.Metin("İpucu: \"yeni tahsilat\", \"ödenmemiş faturalar\" ya da bir müşteri / ürün adı yazın.", 11.5, "Metin3", null, true)),
                IsEnabled = false, Padding = new Thickness(10, 8, 10, 8),
            });
        _araPop.IsOpen = true;
    }

    /// <summary>Arama kutusunda: aşağı ok ilk sonuca iner, Enter ilk sonucu açar, Esc kapatır.</summary>
    private void AraTus(object s, KeyEventArgs e)
    {
        // Finds the first real result, skipping disabled header rows and the no-result row; -1
        // when there is none.
        int Ilk()
        {
            for (int i = 0; i < _araSonuc.Items.Count; i++)
                if (_araSonuc.Items[i] is ListBoxItem it && it.IsEnabled && it.Tag is AraSonuc)
                    return i;
            return -1;
        }
        // Down moves keyboard focus to the first result's container so arrow keys then work inside
        // the list.
        if (e.Key == Key.Down && _araPop.IsOpen)
        {
            var ilk = Ilk();
            if (ilk >= 0) { _araSonuc.SelectedIndex = ilk; (_araSonuc.ItemContainerGenerator.ContainerFromIndex(ilk) as ListBoxItem)?.Focus(); e.Handled = true; return; }
        }
        // Enter opens the first result directly without leaving the box.
        if (e.Key == Key.Enter && _araPop.IsOpen)
        {
            var ilk = Ilk();
            if (ilk >= 0)
            {
                _araSonuc.SelectedIndex = ilk;
                AraSec();
                e.Handled = true;
                return;
            }
        }
        // Esc clears the box and drops focus entirely.
        if (e.Key == Key.Escape)
        {
            _araPop.IsOpen = false; _ara.Clear(); Keyboard.ClearFocus(); e.Handled = true;
        }
    }

    private void AraSec()
    {
        // Ignores headers and anything without a result payload.
        if (!(_araSonuc.SelectedItem is ListBoxItem { Tag: AraSonuc s })) return;
        _araPop.IsOpen = false;
        _ara.Clear();
        // Operations run their action and are not stored as recent records.
        if (s.Islem is not null)
        {
            IslemCalistir(s.Islem);
            return;
        }
        // Record picks are remembered as recent records.
        if (s.Grup is "Kayıtlar" or "Son açtığınız kayıtlar")
            U.SonKayitEkle(s.Anahtar, s.Id, s.Metin, s.Suzgec);
        Gec(s.Anahtar, s.Id);
        // Ayrıntısı açılmayan kayıt, ekranın arama kutusuna süzgeç olarak yazılır.
        if (s.Id is null && s.Grup is "Kayıtlar" or "Son açtığınız kayıtlar")
        {
            // A record without a detail id is located by writing its filter, or its title, into
            // the page's search box.
            var kutu = AktifSayfa?.AramaKutusu;
            if (kutu is not null) { kutu.Text = s.Suzgec != "" ? s.Suzgec : s.Metin; kutu.Focus(); }
        }
    }

    // ── Çıkış ──
    public void YenidenGiris(string mesaj)
    {
        // Only the first page with unsaved changes is named; declining the prompt cancels the
        // whole re-login.
        var kirli = _sayfalar.Values.FirstOrDefault(x => x.KaydedilmemisVar);
        if (kirli is not null && !Ui.Onayla("Kaydedilmemiş değişiklik", $"\"{kirli.Baslik}\" ekranındaki açık formda kaydedilmemiş değişiklik var. Devam ederseniz kaybolur.", "Kaydetmeden devam et", true)) return;
        Ui.Guvenli(() =>
        {
            // The session ends before the login window is built.
            U.Cikis();
            var g = new GirisPenceresi();
            Application.Current.MainWindow = g;
            g.Show();
            // Kapanıştaki kaydedilmemiş-değişiklik sorusu tekrar çıkmasın.
            _zorlaKapat = true;
            Close();
            // The message is shown after the close, over the login window.
            Bildirim.Goster(mesaj, BildirimTuru.Bilgi);
        });
    }

    private void Cikis()
    {
        // Two confirmations: first the sign-out itself, then unsaved changes if any page has them.
        if (!Ui.Onayla("Çıkış", "Oturum kapatılsın mı? (Yedek parolası belirlenmişse otomatik yedek alınır.)", "Çıkış yap", false)) return;
        var kirli = _sayfalar.Values.FirstOrDefault(x => x.KaydedilmemisVar);
        if (kirli is not null && !Ui.Onayla("Kaydedilmemiş değişiklik", $"\"{kirli.Baslik}\" ekranındaki açık formda kaydedilmemiş değişiklik var. Çıkış yaparsanız kaybolur.", "Kaydetmeden çık", true)) return;
        Ui.Guvenli(() =>
        {
            // Called before U.Cikis, while the session still exists.
            U.Acici.HatirlaCikis();
            U.Cikis();
            var g = new GirisPenceresi();
            Application.Current.MainWindow = g;
            g.Show();
            // Kapanıştaki kaydedilmemiş-değişiklik sorusu tekrar çıkmasın.
            _zorlaKapat = true;
            Close();
        });
    }

    // ── Yardım ──
    private void YardimAc()
    {
        // Help is not opened in Duman mode.
        if (U.Duman) return;
        var menu = Menu.FirstOrDefault(x => x.Anahtar == Aktif);
        // Area summaries and the empty key fall back to the general help page.
        YardimPenceresi.Ac(Aktif == "" || Aktif.StartsWith("alan/") ? "genel" : Aktif, menu?.Ad ?? "");
    }

    /// <summary>
    /// Visible means present in Menu and passing Gorunur; area keys are never open by this test.
    /// </summary>
    public bool EkranAcik(string anahtar)
    {
        var m = Menu.FirstOrDefault(x => x.Anahtar == anahtar);
        return m is not null && Gorunur(m);
    }

    /// <summary>
    /// Distinct because Duzen can list a key under two groups.
    /// </summary>
    public IEnumerable<string> GorunurAnahtarlar() => Duzen().Select(x => x.O.Anahtar).Distinct();

    public IReadOnlyList<EtkinSistem> EtkinSistemler => _etkin;

    /// <summary>
    /// Runs a search programmatically and returns how many real results appeared, headers excluded.
    /// </summary>
    public int DumanAra(string q)
    {
        _ara.Text = q;
        if (q == "")
        {
            _araPop.IsOpen = false;
            return 0;
        }
        HizliAra();
        return _araSonuc.Items.OfType<ListBoxItem>().Count(x => x.Tag is AraSonuc);
    }

    public FrameworkElement? DumanAraKutusu => _araPop.IsOpen ? _araPop.Child as FrameworkElement : null;

    public List<string> DumanTasma()
    {
        var l = new List<string>();
        // Forces layout first so the actual sizes below are current.
        UpdateLayout();
        // The rail's ScrollViewer is found through _menu's parent grid; a 1-pixel tolerance avoids
        // rounding noise.
        if (_menu.Parent is FrameworkElement ust && ust.Parent is ScrollViewer sv && sv.ExtentHeight > sv.ViewportHeight + 1)
            l.Add($"ray sığmıyor: {sv.ExtentHeight:0} > {sv.ViewportHeight:0}");
        // A visible strip taller than 96 pixels counts as wrapped too far.
        if (_ikincil.Visibility == Visibility.Visible && _ikincil.ActualHeight > 96)
            l.Add($"sekme çubuğu çok yüksek: {_ikincil.ActualHeight:0}");
        // Rail buttons wider than RayGenislik plus half a pixel are reported by their area key.
        foreach (var d in _menu.Children.OfType<RadioButton>())
            if (d.ActualWidth > RayGenislik + 0.5)
                l.Add("ray öğesi taşıyor: " + d.Tag?.ToString());
        return l;
    }

    // ── Olay işleyicileri ──
    private void SistemDugmeTik(object s, RoutedEventArgs e)
    {
        // The system button opens the selection screen only when more than one system is enabled.
        if (_etkin.Count > 1) SecimGoster(false);
    }

    private void AraOdaklandi(object s, KeyboardFocusChangedEventArgs e)
    {
        if (_ara.Text.Length == 0) AraOneriler();
    }

    private void AraSonucTus(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AraSec();
            e.Handled = true;
            return;
        }
        // Esc in the list closes the popup and returns focus to the box, keeping the query.
        if (e.Key == Key.Escape)
        {
            _araPop.IsOpen = false;
            _ara.Focus();
        }
    }

    private void AraSonucTik(object s, MouseButtonEventArgs e) => AraSec();

    /// <summary>
    /// Square icon button in the glyph font, with the same text used for tooltip and automation
    /// name.
    /// </summary>
    internal static Button IkonDugme(string simge, string ad, Action tik)
    {
        var d = Ui.Dugme(simge, tik, "HayaletDugme", ad);
        d.FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        d.FontSize = 15;
        d.Width = 34;
        d.Height = 32;
        d.Padding = new Thickness(0);
        Ui.AutomationAdi(d, ad);
        return d;
    }

    private void YeniDugmeTik() => YeniMenusu(_yeniDugme);

    private void BildirimlereGit() => Gec("bildirimler");

    private void HesapDugmeTik(object s, RoutedEventArgs e) => HesapMenusu();

    /// <summary>
    /// Set just before programmatic closes so Kapaniyor skips the unsaved-changes prompt.
    /// </summary>
    private bool _zorlaKapat;

    private void Kapaniyor(object s, CancelEventArgs e)
    {
        // The prompt is skipped for forced closes and in Duman mode.
        if (!_zorlaKapat && !U.Duman)
        {
            var kirli = _sayfalar.Values.FirstOrDefault(x => x.KaydedilmemisVar);
            if (kirli is not null && !Ui.Onayla("Kaydedilmemiş değişiklik", $"\"{kirli.Baslik}\" ekranında açık formda kaydedilmemiş değişiklik var. Kapatırsanız kaybolur.", "Kaydetmeden kapat", true))
            {
                // Kapatma iptal; kaydedilmemiş formun ekranına geçilir.
                e.Cancel = true;
                // Declining cancels the close and switches to the dirty page if it is not already
                // open.
                if (Aktif != _sayfalar.First(x => x.Value == kirli).Key) Gec(_sayfalar.First(x => x.Value == kirli).Key);
                return;
            }
        }
        // Cleared only if no newer window has taken over Mevcut.
        if (ReferenceEquals(Mevcut, this)) Mevcut = null;
    }

    private void OturumOlayiniBirak(object s, EventArgs e) => U.OturumDegisti -= OturumDegisti;

    private void VeriOlayiniBirak(object s, EventArgs e) => U.VeriDegisti -= VeriGeldi;

    private void AtilmaOlayiniBirak(object s, EventArgs e) => U.Atildi -= DisariAt;

    /// <summary>
    /// Queued on the dispatcher; the indicator is repainted there.
    /// </summary>
    private void EsitlemeDegisti() => Dispatcher.BeginInvoke(new Action(EsDurumYenile));

    private void EsitlemeOlayiniBirak(object s, EventArgs e) => U.EsitlemeDegisti -= EsitlemeDegisti;

    private void AsistanUyandi(string kalan)
    {
        Dispatcher.BeginInvoke(() => Ui.Guvenli(() =>
        {
            // Does nothing when the assistant screen is not visible; otherwise opens it and passes
            // along the remaining text.
            if (!EkranAcik("ai")) return;
            Gec("ai");
            if (AktifSayfa is AiAsistanSayfasi a) a.Uyandi(kalan);
        }));
    }

    private void UyandirmayiBirak(object s, EventArgs e)
    {
        // Unsubscribes before stopping, so the stop cannot trigger this window's handler.
        Uyandirma.Uyandi -= AsistanUyandi;
        Uyandirma.Durdur();
    }

    private void GunlukYedekTik(object s, EventArgs e)
    {
        try
        {
            // Runs the daily backup attempt only with a signed-in firm; the badge is refreshed
            // because the backup may add notifications.
            if (U.Firma != null)
            {
                U.OtomatikYedek("gunluk");
                BildirimSay();
            }
        }
        catch (Exception ex) { Gunluk.Yaz("otomatik yedek: " + ex.Message); }
        // Outside the try, so it runs even when the backup throws.
        PozKutuphanesiSayfasi.ArkaplanDenetle();
    }

    private void EsDurumZamanlayiciTik(object s, EventArgs e)
    {
        // Failures are ignored; the next tick tries again.
        try { EsDurumYenile(); }
        catch { }
    }

    private void RehberGoster()
    {
        try
        {
            // The guide opens when it has not been seen, or when a sync mode choice is required
            // and no preference is saved for this firm.
            if (U.RehberGorulmeli || (U.Acici.ModSecimiGerekli && U.Firma != null && U.EsitlemeTercihi(U.Firma.FirmaId) is null))
                BaslangicRehberi.Ac(this, false);
        }
        catch (Exception ex) { Gunluk.Yaz("rehber: " + ex.Message); }
    }

    private void OlaylariIsle()
    {
        try
        {
            // Events are processed only with a signed-in firm and a writable license; the badge is
            // refreshed only when the counts add up to more than zero.
            if (U.Firma != null && U.O.Lisans.Yazilabilir)
            {
                var (birinci, ikinci) = new OlayServisi(U.Db, U.O).TaraVeIsle();
                if (birinci + ikinci > 0) BildirimSay();
            }
        }
        catch (Exception ex) { Gunluk.Yaz("olay akışı: " + ex.Message); }
    }

    private void OlayTik(object s, EventArgs e) => OlaylariIsle();

    /// <summary>
    /// Delays the first scan by 20 seconds so startup work finishes first.
    /// </summary>
    private async Task IlkOlayTaramasi()
    {
        await Task.Delay(20000);
        OlaylariIsle();
    }

    /// <summary>
    /// One search or suggestion row: Id opens a record, Islem runs an operation, Grup decides the
    /// header, and Suzgec is the filter text for records without details.
    /// </summary>
    private sealed record AraSonuc(string Metin, string Alt, string Anahtar, int? Id,
        IslemKaydi? Islem = null, string Grup = "", string Suzgec = "")
    {
        /// <summary>
        /// The title is the row's text form.
        /// </summary>
        public override string ToString() => Metin;
    }
}
