/*
 * Builds a custom title strip for a WPF window and, in a separate static class, tints each
 * window's DWM frame to match the theme. Kur wraps the given content in a root Border. In standard
 * mode it stops there and Windows draws the caption. Otherwise it installs WindowChrome, puts a
 * strip with name, company, module, status badge and three caption buttons above the content, and
 * subscribes to window events. A Win32 message hook added at SourceInitialized reports the
 * maximize button as HTMAXBUTTON so Windows 11 snap layouts open, and paints that button's hover
 * and pressed states itself. Once Orta has been called, later Firma calls do nothing and Bilgi
 * keeps the module name hidden.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using WMouse = System.Windows.Input.Mouse;

namespace WelvoLia.App.Arayuz;

/// <summary>
/// Pencerenin üst şeridi. Standart pencere başlığının yerine geçer: adı, küçült/büyüt/kapat
/// düğmeleri, boyutlandırma ve Windows 11'in cam etkisi (Mica) için yeterince durur.
/// Tam boy ekranda pencere kenarlıkların dışına taşırdığı için sadece orada payla kıpırdatılır.
/// </summary>
public sealed class OzelBaslik
{
    /// <summary>
    /// Public palette values; inside this class only Mor is used, as the fill of the separator
    /// dots.
    /// </summary>
    public static readonly Color Siyah = Color.FromRgb(0x10, 0x11, 0x14);
    public static readonly Color Turuncu = Color.FromRgb(0xFF, 0x86, 0x1A);
    public static readonly Color Sari = Color.FromRgb(0xFF, 0xC8, 0x3D);
    public static readonly Color Mor = Color.FromRgb(0x8B, 0x5C, 0xF6);

    /// <summary>
    /// Fixed red shades for the close button's hover and pressed states; they are plain brushes,
    /// not resource references, so they do not follow theme changes.
    /// </summary>
    private static readonly Brush KapatUzerinde = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
    private static readonly Brush KapatBasili = new SolidColorBrush(Color.FromRgb(0xA3, 0x23, 0x17));

    public const double Yukseklik = 44; // istemci alanı, alttaki kenarlık hariç (Chrome.CaptionHeight ile aynı)

    private readonly Window _w;
    private readonly Border _kok;        // tüm ekranın dış çerçevesi: cam etki + boyutlandırma boşluğu
    private readonly TextBlock _modul;   // başlıktaki modül adı
    private readonly TextBlock _firma;   // başlıktaki firma adı
    private readonly Image _firmaLogo;   // başlıktaki firma logosu
    private readonly Border _firmaAyrac; // "MIVODOR ONE" ile firma arasındaki nokta
    private readonly Border _modulAyrac; // firma ile modül arasındaki nokta
    private readonly Border _durum;      // modüle özel durum rozeti (açık dönem gibi)
    private readonly TextBlock _durumYazi;
    public readonly Button Kucult, Buyut, Kapat;
    private bool _buyutUzerinde, _buyutBasili;
    private Grid? _cubuk;          // üst şerit
    private System.Windows.Controls.StackPanel? _sol;  // solda kalan logo, ad ve modül adı
    private FrameworkElement? _orta;  // durum gibi şeritte görünmesi istenen ek
    private bool _ortaVar; // MIVODOR ONE + firma + modül, bunun yerini alacak ne varsa tek tek gizlenir

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int i);

    /// <summary>
    /// Win32 GetSystemMetrics indices used by TasmaPayi and non-client message codes handled in
    /// Kanca.
    /// </summary>
    private const int SmCxFrame = 32, SmCyFrame = 33, SmCxPaddedBorder = 92;
    private const int WmNcHitTest = 0x84, WmNcMouseMove = 0xA0, WmNcLButtonDown = 0xA1, WmNcLButtonUp = 0xA2, WmNcMouseLeave = 0x2A2;
    private const int HtMaxButton = 9; // WM_NCHITTEST, fareyi büyüt düğmesinin yerine koy

    /// <summary>
    /// A new dot per call, since a WPF element can have only one parent; each starts collapsed and
    /// is shown only when the text it precedes has content.
    /// </summary>
    private static Border Ayrac() => new()
    {
        Width = 4, Height = 4, CornerRadius = new(2), Background = new SolidColorBrush(Mor),
        Margin = new(10, 1, 10, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// The constructor is private, so this factory is the only way to attach a title strip;
    /// standart true keeps the Windows caption.
    /// </summary>
    public static OzelBaslik Kur(Window w, UIElement icerik, bool standart = false) => new(w, icerik, standart);

    public bool Standart { get; }

    private OzelBaslik(Window w, UIElement icerik, bool standart)
    {
        _kok = new();
        _modul = new() { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _firma = new() { FontSize = 12.5, FontWeight = FontWeights.SemiBold, MaxWidth = 260, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _firmaLogo = new() { Width = 18, Height = 18, Margin = new(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _firmaAyrac = Ayrac();
        _modulAyrac = Ayrac();
        _durum = new Border
        {
            CornerRadius = new(9), Padding = new(8, 1, 8, 2), Margin = new(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
        };
        _durumYazi = new() { FontSize = 11, FontWeight = FontWeights.SemiBold };
        _w = w;
        Standart = standart;
        // In standard mode all three button fields point at one unparented Button so they are
        // non-null; no chrome, hook or window events are set up, and the public methods return
        // early on Standart.
        if (standart)
        {
            // WindowChrome yerine Windows'un kendi başlığı kullanılır; düğmeler yalnızca yer tutar.
            Kucult = Buyut = Kapat = new();
            _kok.Child = icerik;
            w.Content = _kok;
            return;
        }
        // CaptionHeight equals the strip height so dragging anywhere on the strip moves the
        // window, and UseAeroCaptionButtons false leaves the custom buttons as the only ones;
        // Denetle re-checks the height.
        WindowChrome.SetWindowChrome(w, new()
        {
            CaptionHeight = Yukseklik,
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
            GlassFrameThickness = new(0, 0, 0, 1),
            CornerRadius = new(0),
            UseAeroCaptionButtons = false,
        });

        var cubuk = new Grid() { Height = Yukseklik };
        // Resource references rather than fixed brushes make the strip follow theme dictionary
        // swaps at runtime.
        cubuk.SetResourceReference(Panel.BackgroundProperty, "Yuzey");
        _modul.SetResourceReference(TextBlock.ForegroundProperty, "Metin2");
        _firma.SetResourceReference(TextBlock.ForegroundProperty, "Metin");
        // The middle column is star-sized, so it absorbs spare width and pushes the auto-sized
        // button column to the right edge.
        cubuk.ColumnDefinitions.Add(new() { Width = GridLength.Auto });  // logo + ad (solda)
        cubuk.ColumnDefinitions.Add(new());  // ortadaki ek öğe
        cubuk.ColumnDefinitions.Add(new() { Width = GridLength.Auto });  // düğmeler
        _cubuk = cubuk;

        var sol = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // If the pack resource cannot be loaded the exception is swallowed and the strip shows the
        // text name alone.
        try
        {
            sol.Children.Add(new Image
            {
                Source = new BitmapImage(new("pack://application:,,,/WelvoLia;component/Assets/logo.png")),
                Width = 18, Height = 18, Margin = new(0, 0, 8, 0),
            });
        }
        catch { /* logo yoksa ad tek başına durur */ }
        var ad = new TextBlock
        {
            FontWeight = FontWeights.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
        };
        ad.SetResourceReference(TextBlock.ForegroundProperty, "Metin");
        // Splits at the first space into at most two parts: the first word gets the normal text
        // colour, the rest gets the accent colour with its leading space restored; a name without
        // a space yields only the first Run.
        var parca = "MIVODOR ONE Business".Split(' ', 2);
        ad.Inlines.Add(new Run(parca[0]));
        if (parca.Length > 1)
        {
            var vurgu = new Run(" " + parca[1]);
            vurgu.SetResourceReference(TextElement.ForegroundProperty, "Vurgu");
            ad.Inlines.Add(vurgu);
        }
        sol.Children.Add(ad);
        _sol = sol;

        // Firma logosu MIVODOR ONE ile firma adının arasında; ikisi önce saklı, dolunca gösterilir.
        RenderOptions.SetBitmapScalingMode(_firmaLogo, BitmapScalingMode.HighQuality);
        // Child order is the left-to-right order: separator, company logo, company name,
        // separator, module name, status badge.
        sol.Children.Add(_firmaAyrac);
        sol.Children.Add(_firmaLogo);
        sol.Children.Add(_firma);
        sol.Children.Add(_modulAyrac);
        sol.Children.Add(_modul);
        _durum.Child = _durumYazi;
        sol.Children.Add(_durum);
        cubuk.Children.Add(sol);

        var duseller = new StackPanel { Orientation = Orientation.Horizontal };
        // Each button's tooltip text also becomes its automation name inside Dugme.
        Kucult = Dugme("\uE921", "Simge durumuna küçült", false, () => SystemCommands.MinimizeWindow(_w));
        Buyut = Dugme("\uE922", "Ekranı kapla", false, BuyutGeri);
        Kapat = Dugme("\uE8BB", "Kapat", true, () => SystemCommands.CloseWindow(_w));
        duseller.Children.Add(Kucult);
        duseller.Children.Add(Buyut);
        duseller.Children.Add(Kapat);
        Grid.SetColumn(duseller, 2);
        cubuk.Children.Add(duseller);

        // Başlığın hemen altında ince bir kenarlık çizgisi
        var cizgi = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
        cizgi.SetResourceReference(Border.BackgroundProperty, "Kenar");
        Grid.SetColumnSpan(cizgi, 3);
        cubuk.Children.Add(cizgi);

        // The strip is docked to the top; the content, added last, fills the remaining space.
        var govde = new DockPanel();
        DockPanel.SetDock(cubuk, Dock.Top);
        govde.Children.Add(cubuk);
        govde.Children.Add(icerik);
        _kok.Child = govde;
        w.Content = _kok;
        // StateChanged refreshes the maximize glyph and the padding, and activation changes dim or
        // restore the strip.
        w.StateChanged += (_, _) => DurumGuncelle();
        w.Activated += (_, _) => Etkin(true);
        w.Deactivated += (_, _) => Etkin(false);
        // The HWND first exists at SourceInitialized, so the hook can only be added there;
        // DurumGuncelle runs both here and at construction so a window that starts maximized is
        // padded.
        w.SourceInitialized += (_, _) =>
        {
            if (PresentationSource.FromVisual(w) is HwndSource kaynak)
                kaynak.AddHook(Kanca);
            DurumGuncelle();
        };
        DurumGuncelle();
    }

    /// <summary>
    /// Builds one caption button whose template is a bare ContentPresenter, removing the default
    /// button look; all hover and press feedback comes from these handlers repainting the inner
    /// Border. Focusable false keeps keyboard focus in the content.
    /// </summary>
    private Button Dugme(string simge, string ad, bool kapat, Action tik)
    {
        var yazi = new TextBlock
        {
            Text = simge, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, "Metin2");
        var zemin = new Border { Background = Brushes.Transparent, Child = yazi };
        var d = new Button() { Width = 46, Height = Yukseklik, Content = zemin, ToolTip = ad, Focusable = false, Cursor = Cursors.Arrow };
        d.Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
        AutomationProperties.SetName(d, ad);
        // Without this flag the button lies inside the caption area and WindowChrome would treat
        // clicks on it as a caption drag; Denetle checks it.
        WindowChrome.SetIsHitTestVisibleInChrome(d, true);
        d.MouseEnter += (_, _) =>
        {
            if (kapat)
            {
                zemin.Background = KapatUzerinde;
                yazi.Foreground = Brushes.White;
            }
            else zemin.SetResourceReference(Border.BackgroundProperty, "Uzerinde");
        };
        // Leaving restores the transparent background and the themed glyph colour, undoing the
        // close button's white glyph and any pressed colour left from a press.
        d.MouseLeave += (_, _) => { zemin.Background = Brushes.Transparent; yazi.SetResourceReference(TextBlock.ForegroundProperty, "Metin2"); };
        d.PreviewMouseLeftButtonDown += (_, _) =>
        {
            if (kapat) zemin.Background = KapatBasili;
            else zemin.SetResourceReference(Border.BackgroundProperty, "Yuzey3");
        };
        d.Click += (_, _) => tik();
        d.Tag = zemin;
        return d;
    }

    /// <summary>
    /// Toggles between maximized and normal; called both by the button's Click and by the
    /// non-client button-up in Kanca.
    /// </summary>
    private void BuyutGeri()
    {
        if (_w.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(_w);
        else SystemCommands.MaximizeWindow(_w);
    }

    /// <summary>
    /// An inactive window dims the left group and the three glyphs to 0.6; the chained assignment
    /// sets the Buyut and Kapat glyphs, then its value is copied to the Kucult glyph.
    /// </summary>
    private void Etkin(bool e)
    {
        if (Standart) return; // özgün başlık pencereyle birlikte çizilir, dokunmaya gerek yok
        _sol!.Opacity = e ? 1.0 : 0.6;
        var kes = (TextBlock)((Border)Kucult.Content).Child;
        var bes = ((TextBlock)((Border)Buyut.Content).Child).Opacity =
            ((TextBlock)((Border)Kapat.Content).Child).Opacity = e ? 1.0 : 0.6;
        kes.Opacity = bes;
    }

    /// <summary>Şeridin ortasına ek bir öğe koyar; firma ve modül adı gizlenir.</summary>
    /// <returns>Öğe eklendiyse true; özgün başlıkta false.</returns>
    public bool Orta(FrameworkElement e)
    {
        // Replaces any previous middle element rather than stacking; the status badge is not
        // hidden, and the flag set below blocks later Firma calls and keeps the module hidden in
        // Bilgi.
        if (Standart || _cubuk == null) return false;
        if (_orta != null) _cubuk.Children.Remove(_orta);
        _orta = e; Grid.SetColumn(e, 1);
        e.VerticalAlignment = VerticalAlignment.Center;
        _cubuk.Children.Add(e);
        foreach (var x in new UIElement[] { _firma, _firmaAyrac, _firmaLogo, _modul, _modulAyrac }) x.Visibility = Visibility.Collapsed;
        _ortaVar = true;
        return true;
    }

    private void DurumGuncelle()
    {
        // Swaps glyph and tooltip for the current state and copies the tooltip into the automation
        // name so screen readers match it; padding is applied only while maximized.
        var tam = _w.WindowState == WindowState.Maximized;
        ((TextBlock)((Border)Buyut.Content).Child).Text = tam ? "\uE923" : "\uE922";
        Buyut.ToolTip = tam ? "Önceki boyuta getir" : "Ekranı kapla";
        AutomationProperties.SetName(Buyut, (string)Buyut.ToolTip);
        _kok.Padding = tam ? TasmaPayi() : new Thickness(0);
    }

    // Tam ekranda pencere, çerçeve kalınlığı kadar ekranın dışına taşar; içerik bu payla içeri alınır.
    private Thickness TasmaPayi()
    {
        // System metrics are device pixels, so they are divided by the DPI scale to get WPF units:
        // if the frame and padded border sum to 12 pixels at 150% scaling, the padding is 8.
        try
        {
            var dpi = VisualTreeHelper.GetDpi(_w);
            double yatay = (GetSystemMetrics(SmCxFrame) + GetSystemMetrics(SmCxPaddedBorder)) / dpi.DpiScaleX;
            double dikey = (GetSystemMetrics(SmCyFrame) + GetSystemMetrics(SmCxPaddedBorder)) / dpi.DpiScaleY;
            return new Thickness(yatay, dikey, yatay, dikey);
        }
        catch
        {
            // If the DPI query or metric call fails, a fixed margin of 7 on each side is used.
            return new Thickness(7);
        }
    }

    /// <summary>Üst barda gösterilecek firma logosu ve adı. Ad boşsa ikisi de gizlenir (hesabın seçili değilken).</summary>
    public void Firma(string ad, ImageSource? logo)
    {
        // An empty name hides the name, its separator and the logo even when a logo is passed; the
        // logo shows only when both a name and a logo are present.
        if (Standart || _ortaVar) return; // üstte bir şey varken sola dokunmak onu eziyor
        _firma.Text = ad;
        _firma.ToolTip = ad == "" ? null : ad; // uzun ada kesilince tam hali görülsün
        var var = ad != "";
        _firma.Visibility = var ? Visibility.Visible : Visibility.Collapsed;
        _firmaAyrac.Visibility = var ? Visibility.Visible : Visibility.Collapsed;
        _firmaLogo.Source = logo;
        _firmaLogo.Visibility = var && logo != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Modülün üst barda göstereceği ad ve (varsa) durum rozeti.</summary>
    public void Bilgi(string modul, string durum = "", string ton = "")
    {
        if (Standart) return;
        _modul.Text = modul;
        // The module name and its separator are hidden when the name is empty or a middle element
        // exists; the badge is shown whenever durum is non-empty, regardless of Orta.
        _modul.Visibility = modul == "" || _ortaVar ? Visibility.Collapsed : Visibility.Visible;
        _modulAyrac.Visibility = _modul.Visibility;
        _durum.Visibility = durum == "" ? Visibility.Collapsed : Visibility.Visible;
        _durumYazi.Text = durum;
        // "hata" and "uyari" select the error and warning resource pairs; any other value,
        // including empty, falls back to the accent pair.
        var (renk, zemin) = ton switch
        {
            "hata" => ("Hata", "HataYumusak"),
            "uyari" => ("Uyari", "UyariYumusak"),
            _ => ("VurguKoyu", "VurguYumusak"),
        };
        _durumYazi.SetResourceReference(TextBlock.ForegroundProperty, renk);
        _durum.SetResourceReference(Border.BackgroundProperty, zemin);
    }

    // Fare, tam ekran düğmesinin üstündeyken Windows 11 Snap düzenlerini açsın diye
    // (HTMAXBUTTON) döndürülür

    private nint Kanca(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Handles four non-client message groups for the maximize button only; all other messages
        // pass through with handled left false.
        switch (msg)
        {
            // While the cursor is inside the button, the hit-test answer is replaced with
            // HtMaxButton, and hover is painted only on the first entry so repeated hit tests do
            // not repaint.
            case WmNcHitTest:
                if (BuyutUstunde(lParam))
                {
                    handled = true;
                    if (!_buyutUzerinde)
                    {
                        _buyutUzerinde = true;
                        ((Border)Buyut.Content).SetResourceReference(Border.BackgroundProperty, "Uzerinde");
                    }
                    return HtMaxButton;
                }
                if (_buyutUzerinde) BuyutBirak(); // WmNcMouseLeave gelmeyen hafif ayrılışlarda geri kalmasın
                break;
            // A press on the maximize area is recorded and painted, then swallowed so default
            // processing does not act on it.
            case WmNcLButtonDown:
                if (wParam.ToInt32() == HtMaxButton) { _buyutBasili = true; ((Border)Buyut.Content).SetResourceReference(Border.BackgroundProperty, "Yuzey3"); handled = true; return 0; }
                break;
            case WmNcLButtonUp:
                // The toggle happens only if the press began here and was not cancelled; the
                // release is swallowed either way.
                if (wParam.ToInt32() == HtMaxButton)
                {
                    if (_buyutBasili) { _buyutBasili = false; BuyutBirak(); BuyutGeri(); }
                    handled = true; return 0;
                }
                break;
            // Moving to another hit-test area or leaving the non-client area clears hover and
            // pressed, so dragging off the button before release cancels the click.
            case WmNcMouseMove: case WmNcMouseLeave:
                if (msg == WmNcMouseLeave || wParam.ToInt32() != HtMaxButton)
                {
                    if (_buyutUzerinde) BuyutBirak();
                    _buyutBasili = false;
                }
                break;
        }
        return 0;
    }

    private void BuyutBirak() { _buyutUzerinde = false; ((Border)Buyut.Content).Background = Brushes.Transparent; }

    private bool BuyutUstunde(nint lParam)
    {
        // A hidden or not yet measured button never matches.
        if (!Buyut.IsVisible || Buyut.ActualWidth <= 0) return false;
        var m = lParam.ToInt64();
        // The screen coordinates are the signed low and high 16-bit halves of lParam; the short
        // cast keeps negative values on monitors left of or above the primary, e.g. 0xFFF60064
        // gives x 100 and y -10.
        int ekranX = (short)(m & 0xFFFF), ekranY = (short)((m >> 16) & 0xFFFF);
        try
        {
            // Compares against the button's screen corners with the right and bottom edges
            // exclusive; PointToScreen throws InvalidOperationException when the button is not
            // connected to a presentation source.
            var sol = Buyut.PointToScreen(new(0, 0)); var sag = Buyut.PointToScreen(new(Buyut.ActualWidth, Buyut.ActualHeight));
            return ekranX >= sol.X && ekranX < sag.X && ekranY >= sol.Y && ekranY < sag.Y;
        }
        catch (InvalidOperationException) { return false; /* henüz ölçülebilir değil */ }
    }

    /// <summary>Pencerenin kurulduktan hemen sonra düzgün çalıştığını denetler. Hata veya uyarı döner, boşsa sağlıklı.</summary>
    public string Denetle()
    {
        // Runs the checks in order and returns the first problem found; an empty string means
        // every check passed.
        var c = WindowChrome.GetWindowChrome(_w);
        if (c == null) return "WindowChrome kurulmamış";
        if (c.CaptionHeight != Yukseklik) return "başlık yüksekliği yanlış";
        if (_w.WindowStyle != WindowStyle.SingleBorderWindow) return "pencere stili değişmiş (Snap/boyutlandırma bozulur)";
        foreach (var d in new[] { Kucult, Buyut, Kapat })
            if (!WindowChrome.GetIsHitTestVisibleInChrome(d)) return "düğme tıklanamaz: " + d.ToolTip;
        return "";
    }
}

/// <summary>
/// Windows 11'in koyu/açık moduna uyar; koyu klasik ışıklı kenarlık yerine modülle aynı tonda çizilir.
/// Her pencere yüklendiğinde uygulanır; menü/iletişim gibi geçici pencerelerin hepsi kapsanır.
/// </summary>
public static class PencereBasligi
{
    /// <summary>
    /// DWM window attribute ids: dark mode (with 19 as the older id), border, caption and caption
    /// text colour.
    /// </summary>
    private const int KoyuMod = 20, KoyuModEski = 19, KenarRengi = 34, BaslikRengi = 35, YaziRengi = 36;
    /// <summary>
    /// Read on every Uygula call; after changing it, call Hepsi to repaint windows that are already
    /// open.
    /// </summary>
    public static bool Koyu { get; set; } = true;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int deger, int boyut);

    public static void Kur()
    {
        // A class handler for Window's Loaded event fires for every window in the application
        // after Kur, so dialogs and temporary windows are covered without per-window code.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is Window w) Uygula(w);
        }));
    }

    /// <summary>Zaten açık olan pencerelere de uygular (örneğin tema değiştiğinde).</summary>
    public static void Hepsi()
    {
        // Without a running Application there are no windows to update.
        if (Application.Current == null) return;
        foreach (Window w in Application.Current.Windows) Uygula(w);
    }

    private static int Renk(string anahtar, Color yedek)
    {
        // A missing key or a brush that is not a SolidColorBrush falls back to the given colour; R
        // 0x10, G 0x20, B 0x30 packs to 0x302010.
        var c = (Application.Current?.TryFindResource(anahtar) as SolidColorBrush)?.Color ?? yedek;
        return c.R | c.G << 8 | c.B << 16; // DWM'nin istediği düzen: 0x00BBGGRR
    }

    public static void Uygula(Window w)
    {
        try
        {
            var kok = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            // A zero handle means the window has no HWND yet, so nothing is applied.
            if (kok == 0) return;
            var koyu = Koyu ? 1 : 0;
            // A nonzero HRESULT from attribute 20 triggers a retry with 19; the colour calls below
            // ignore their results.
            if (DwmSetWindowAttribute(kok, KoyuMod, ref koyu, 4) != 0) DwmSetWindowAttribute(kok, KoyuModEski, ref koyu, 4);
            // Pencere çerçevesi = uygulama zemini.
            int baslik = Renk("Zemin", Koyu ? Color.FromRgb(11, 14, 20) : Colors.White), yazi = Renk("Metin", Koyu ? Colors.White : Colors.Black);
            int kenar = Renk("Kenar", Koyu ? Color.FromRgb(30, 36, 48) : Color.FromRgb(225, 229, 235));
            DwmSetWindowAttribute(kok, BaslikRengi, ref baslik, 4);
            DwmSetWindowAttribute(kok, YaziRengi, ref yazi, 4);
            DwmSetWindowAttribute(kok, KenarRengi, ref kenar, 4);
        }
        catch (DllNotFoundException) { /* dwmapi yok (nadir), kenarlık olduğu gibi kalsın */ }
        catch (EntryPointNotFoundException) { }
    }
}
