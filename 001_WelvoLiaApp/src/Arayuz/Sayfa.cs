/*
 * Supplies the shared base for the app's screens: a header with title, description and action
 * buttons, an optional banner, a main content area and a form panel that slides open on the right.
 * Subclasses build themselves in Kur, which Baslat runs before choosing the banner and calling
 * Yenile. List screens get a search box, saved searches and filters from ListeDuzeni. Forms opened
 * through FormPaneli share the panel with an unsaved-changes flag and an optional draft that is
 * saved after a pause in typing. Import, export and dropdown-list helpers round out what derived
 * pages call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WelvoLia.App.Arayuz;

/// <summary>Tüm ekranların ortak kalıbı: başlık satırı, eylem düğmeleri, arama, yenileme.</summary>
public abstract class Sayfa : UserControl
{
    /// <summary>
    /// Root grid: column 0 holds the page, column 1 (Auto) holds the side panel, so the panel's
    /// Width alone decides how much room it takes.
    /// </summary>
    readonly Grid _kok;
    readonly WrapPanel _eylemler;
    readonly ContentControl _icerik;
    readonly Border _panel;
    readonly ContentControl _panelIcerik;
    readonly TextBlock _panelBaslik;
    readonly WrapPanel _panelDugmeler;
    readonly Border _uyari;
    readonly System.Windows.Controls.StackPanel _basAlan;
    /// <summary>
    /// Set when a field of the form in the panel changes; cleared whenever the panel is opened or
    /// closed, so it only describes the form currently shown.
    /// </summary>
    bool _kirli;

    /// <summary>
    /// Builds the page's content and action buttons; callers run it through Baslat so that the
    /// banner and the first Yenile follow it.
    /// </summary>
    protected abstract void Kur();

    /// <summary>
    /// Static shorthands to the running application, its database, the session and today's date in
    /// the session's clock.
    /// </summary>
    protected static App.Hizmetler.Uygulama U => App.Hizmetler.Uygulama.Mevcut;
    protected static Core.Veri.FirmaDb Db => U.Db;
    protected static Core.Guvenlik.Oturum O => U.O;
    protected static DateOnly Bugun => U.O.Saat.Bugun;

    protected void BaslikGizle() => _basAlan.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Stays null until ListeDuzeni builds a list layout, which is why the Ctrl+F shortcut checks
    /// it for null.
    /// </summary>
    public TextBox? AramaKutusu { get; private set; }
    /// <summary>
    /// Upper limit for the panel width in PanelAc; the import preview raises it to 900 and it keeps
    /// that value for later panels on this page.
    /// </summary>
    public double PanelGenislik { get; set; } = 640;
    /// <summary>
    /// Share of the page's current width the panel asks for; at the default of 0 the panel opens at
    /// 380 unless PanelGenislik is smaller.
    /// </summary>
    public double PanelOran { get; set; }

    public string Baslik { get; }

    protected Sayfa(string baslik, string aciklama)
    {
        Baslik = baslik;
        // Sol: başlık, açıklama, uyarı şeridi ve içerik; sağ: açılır form paneli (kapalıyken genişliği 0).
        _basAlan = Ui.Dikey(Ui.Metin(baslik, 22, "Metin", FontWeights.SemiBold));
        // An empty description adds no second line, so the header is just the title.
        if (aciklama != "")
        {
            var a = Ui.Metin(aciklama, 12.5, "Metin2");
            a.Margin = new Thickness(0, 4, 0, 0);
            a.MaxWidth = 900;
            a.HorizontalAlignment = HorizontalAlignment.Left;
            _basAlan.Children.Add(a);
        }
        // Action buttons are docked right and added before the title stack, so the title fills
        // whatever width the buttons leave.
        _eylemler = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16, 0, 0, 0) };
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(_eylemler, Dock.Right);
        ust.Children.Add(_eylemler);
        ust.Children.Add(_basAlan);
        _uyari = new Border { Visibility = Visibility.Collapsed };
        _icerik = new ContentControl { Focusable = false };
        var sol = new DockPanel { Margin = new Thickness(24, 18, 24, 18) };
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(_uyari, Dock.Top);
        sol.Children.Add(ust);
        sol.Children.Add(_uyari);
        // Added last, so with the DockPanel's default last-child fill the content area takes all
        // space below the header and banner.
        sol.Children.Add(_icerik);

        _panelBaslik = Ui.Metin("", 16, "Metin", FontWeights.SemiBold);
        _panelBaslik.VerticalAlignment = VerticalAlignment.Center;
        var kapat = Ui.Dugme("\uE8BB", PanelKapat, "HayaletDugme", "Kapat (Esc)");
        kapat.FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets");
        kapat.Margin = new Thickness(8, 0, 0, 0);
        var panelUst = new DockPanel { Margin = new Thickness(20, 14, 12, 10) };
        DockPanel.SetDock(kapat, Dock.Right);
        panelUst.Children.Add(kapat);
        panelUst.Children.Add(_panelBaslik);
        _panelDugmeler = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(20, 6, 20, 14) };
        _panelIcerik = new ContentControl { Focusable = false, Margin = new Thickness(20, 0, 20, 0) };
        var panelDuzen = new DockPanel();
        DockPanel.SetDock(panelUst, Dock.Top);
        DockPanel.SetDock(_panelDugmeler, Dock.Bottom);
        panelDuzen.Children.Add(panelUst);
        panelDuzen.Children.Add(_panelDugmeler);
        // The scrolling content is the last child, so it fills the space between the panel header
        // and the button row docked at the bottom.
        panelDuzen.Children.Add(new ScrollViewer { Content = _panelIcerik, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Starts at width 0, which keeps the panel closed; PanelAc and PanelKapat open and close
        // it by changing this width.
        _panel = new Border { Width = 0, Child = panelDuzen, BorderThickness = new Thickness(1, 0, 0, 0) };
        _panel.SetResourceReference(Border.BackgroundProperty, "Yuzey");
        _panel.SetResourceReference(Border.BorderBrushProperty, "Kenar");
        Ui.AutomationAdi(_panel, "Form paneli");

        _kok = new Grid();
        _kok.ColumnDefinitions.Add(new ColumnDefinition());
        _kok.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_panel, 1);
        _kok.Children.Add(sol);
        _kok.Children.Add(_panel);
        Content = _kok;
        // KeyDown bubbles, so these shortcuts only run when a control inside the page has not
        // already handled the key.
        KeyDown += TusBasildi;
    }

    /// <summary>
    /// Entry point for showing a page: builds it, picks at most one banner, then loads data.
    /// </summary>
    public void Baslat()
    {
        Ui.Guvenli(() =>
        {
            Kur();
            // Banner precedence: example firm first, then a read-only licence, then remaining
            // trial time; if none applies the banner stays collapsed.
            if (U.OrnekFirma)
            {
                _uyari.Child = Ui.Uyari("ÖRNEK FİRMA: buradaki kayıtlar örnek veridir, gerçek firmanızla ilgisi yoktur ve çıkışta silinir. Gerçek firmanıza dönmek için Genel bakış › Örnek firmadan çık.", "bilgi");
                _uyari.Visibility = Visibility.Visible;
            }
            else if (!O.Lisans.Yazilabilir)
            {
                _uyari.Child = Ui.Uyari("Salt okunur: " + O.Lisans.Mesaj, "uyari");
                _uyari.Visibility = Visibility.Visible;
            }
            else
            {
                // Trial time is measured against the session clock converted to UTC; a null result
                // means no trial banner.
                var deneme = Core.Guvenlik.LisansDogrulayici.DenemeKalan(O.Lisans.Icerik, O.Saat.Simdi.ToUniversalTime());
                if (deneme is not null)
                {
                    _uyari.Child = Ui.Uyari("Deneme sürümü: " + deneme + " kaldı. Bütün özellikler açık; süre bitince verileriniz silinmez, görüntüleme ve dışa aktarma açık kalır.", "bilgi");
                    _uyari.Visibility = Visibility.Visible;
                }
            }
            // Runs after Kur so that the controls Kur created exist when the data is loaded.
            Yenile();
        });
    }

    /// <summary>
    /// Hooks for derived pages; the base versions do nothing. Yenile is also called after a
    /// successful save, an import or an undo, and on F5.
    /// </summary>
    public virtual void Yenile() { }
    public virtual void Yeni() { }

    /// <summary>
    /// Replaces the main content area and lets Ui.Belir act on it when it is a FrameworkElement.
    /// </summary>
    protected void Icerik(UIElement e)
    {
        _icerik.Content = e;
        if (e is FrameworkElement f) Ui.Belir(f);
    }

    /// <summary>
    /// Buttons appear in the top-right action area in the order this is called.
    /// </summary>
    protected Button Eylem(string metin, Action tik, string stil = "", string ipucu = "")
    {
        var b = Ui.Dugme(metin, tik, stil, ipucu);
        _eylemler.Children.Add(b);
        return b;
    }

    protected bool Var(string yetki) => O.Var(yetki);
    /// <summary>
    /// All three conditions must hold: the module is enabled, the user has the permission, and the
    /// licence allows writing.
    /// </summary>
    protected bool Yazabilir(string modul, string yetki) => O.ModulAcik(modul) && O.Var(yetki) && O.Lisans.Yazilabilir;

    /// <summary>Liste ekranı düzeni: üstte arama ve süzgeçler, ortada tablo.</summary>
    protected FrameworkElement ListeDuzeni(Tablo t, params UIElement[] suzgecler)
    {
        var izgara = new Grid();
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        izgara.RowDefinitions.Add(new RowDefinition());
        var ust = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        AramaKutusu = new TextBox { Width = 280, Margin = new Thickness(0, 0, 10, 6), ToolTip = "Ara (Ctrl+F)" };
        Ui.AutomationAdi(AramaKutusu, "Ara");
        var ipucu = Ui.Metin("  Ara…  (Ctrl+F)", 13, "Metin3");
        // The placeholder sits on top of the text box in the same grid cell; turning off hit
        // testing lets clicks pass through to the box.
        ipucu.IsHitTestVisible = false;
        ipucu.VerticalAlignment = VerticalAlignment.Center;
        var kutu = new Grid();
        kutu.Children.Add(AramaKutusu);
        kutu.Children.Add(ipucu);
        AramaKutusu.TextChanged += (_, _) =>
        {
            // Each keystroke both hides or shows the placeholder and re-filters the table with the
            // full current text.
            ipucu.Visibility = AramaKutusu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            t.Suz(AramaKutusu.Text);
        };
        ust.Children.Add(kutu);
        var kayitli = Ui.Dugme("\uE734", () => { },
            "HayaletDugme", "Kayıtlı aramalar");
        kayitli.FontFamily = new("Segoe MDL2 Assets");
        kayitli.Margin = new Thickness(0, 0, 10, 6);
        var combolar = suzgecler.OfType<ComboBox>().ToList();
        kayitli.Click += (_, _) =>
        {
            // Saved searches are stored per page class name, so every instance of the same page
            // type shares one list.
            var ekran = GetType().Name;
            // The menu is rebuilt on every click, so it always reflects the current search text,
            // filter choices and stored list.
            var menu = new ContextMenu { PlacementTarget = kayitli };
            var ay = AramaKutusu.Text.Trim();
            // An unselected combo reports -1, which is stored as 0. Example: two combos at indexes
            // 0 and 2 give [0, 2] and, since one is above 0, the selections are saved.
            var gd = combolar.Select(c => Math.Max(0, c.SelectedIndex)).ToList();
            var basla = combolar.Any(c => c.SelectedIndex > 0);
            // When every combo is at its first item, selections and labels are passed as empty
            // lists and only the text is encoded.
            var kod = Core.Ortak.AramaKaydi.Kodla(ay, basla ? gd : [], basla ? combolar.Select(c => c.Text ?? "").ToList() : []);
            var kayit = Core.Ortak.AramaKaydi.Coz(kod);
            var kaydet = new MenuItem
            {
                Header = kod.Length > 0 ? "\"" + kayit.Ad + "\" aramasını kaydet" : "Kaydetmek için önce arama kutusuna yazın ya da süzgeç seçin",
                IsEnabled = kod.Length > 0,
            };
            kaydet.Click += (_, _) =>
            {
                U.KayitliAramaEkle(ekran, kod);
                Bildirim.Goster("Arama kaydedildi.", BildirimTuru.Olumlu);
            };
            menu.Items.Add(kaydet);
            var liste = U.KayitliAramalar(ekran);
            if (liste.Count > 0) menu.Items.Add(new Separator());
            foreach (var x in liste)
            {
                var d = Core.Ortak.AramaKaydi.Coz(x);
                var oge = new MenuItem { Header = d.Ad };
                oge.Click += (_, _) =>
                {
                    // Selections are restored only when Uygulanir accepts them against the current
                    // item counts of the combos; otherwise just the text is applied, with a notice
                    // if the saved search had selections.
                    if (Core.Ortak.AramaKaydi.Uygulanir(d, combolar.Select(c => c.Items.Count).ToList()))
                        for (var i = 0; i < combolar.Count; i++) combolar[i].SelectedIndex = d.Secimler[i];
                    else if (d.Secimler.Length > 0) Bildirim.Goster("Ekrandaki süzgeçler değiştiği için yalnız arama metni uygulandı.", BildirimTuru.Olumlu);
                    // Setting the text fires TextChanged, which filters the table; the caret is
                    // then placed at the end.
                    AramaKutusu.Text = d.Metin;
                    AramaKutusu.Focus();
                    AramaKutusu.CaretIndex = d.Metin.Length;
                };
                var sil = new MenuItem { Header = "Sil" };
                sil.Click += (_, _) => U.KayitliAramaSil(ekran, x);
                // Each saved search carries its own right-click menu with a single delete item.
                oge.ContextMenu = new ContextMenu();
                oge.ContextMenu.Items.Add(sil);
                menu.Items.Add(oge);
            }
            if (liste.Count > 0)
            {
                var hepsi = new MenuItem { Header = "Kayıtlı aramaları sil" };
                // Removes every entry by iterating a copy of the list rather than the list itself.
                hepsi.Click += (_, _) => { foreach (var k in liste.ToList()) U.KayitliAramaSil(ekran, k); };
                menu.Items.Add(new Separator());
                menu.Items.Add(hepsi);
            }
            menu.IsOpen = true;
        };
        ust.Children.Add(kayitli);
        foreach (var s in suzgecler)
        {
            if (s is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 10, 6);
            ust.Children.Add(s);
        }
        izgara.Children.Add(ust);
        Grid.SetRow(t.Grid, 1);
        izgara.Children.Add(t.Grid);
        // A third row is added after the table so the table's footer element sits under it at its
        // natural height.
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var alt = t.Alt;
        Grid.SetRow(alt, 2);
        izgara.Children.Add(alt);
        // Lets the table push a search term into the box, which re-filters through TextChanged.
        t.AramaIstendi += m => { AramaKutusu.Text = m; AramaKutusu.Focus(); AramaKutusu.CaretIndex = m.Length; };
        return izgara;
    }

    // ---------------- Sağdan açılan form paneli ----------------

    public void PanelAc(string baslik, UIElement icerik, params Button[] dugmeler)
    {
        // A newly opened panel starts clean; changes only count once the new form reports them.
        _kirli = false;
        _panelBaslik.Text = baslik;
        _panelIcerik.Content = icerik;
        _panelDugmeler.Children.Clear();
        foreach (var b in dugmeler)
        {
            b.Margin = new Thickness(8, 6, 0, 0);
            _panelDugmeler.Children.Add(b);
        }
        // Width is capped by PanelGenislik and floored at 380. Example: page width 1200, PanelOran
        // 0.5, PanelGenislik 640 gives Min(640, Max(380, 600)) = 600.
        var genislik = Math.Min(PanelGenislik, Math.Max(380, ActualWidth * PanelOran));
        // A closed panel slides open from 0 over 200 ms when client-area animation is on;
        // otherwise it jumps straight to the new width.
        if (_panel.Width < 1)
        {
            if (SystemParameters.ClientAreaAnimation)
                _panel.BeginAnimation(FrameworkElement.WidthProperty,
                    new DoubleAnimation(0, genislik, TimeSpan.FromMilliseconds(200))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            else _panel.Width = genislik;
        }
        else
        {
            // An already open or still-closing panel has its running animation removed first,
            // because an active animation's value would override the local Width set next.
            _panel.BeginAnimation(FrameworkElement.WidthProperty, null);
            _panel.Width = genislik;
        }
        // İmleç ilk girdi alanına.
        if (icerik is FrameworkElement fe)
        {
            Ui.Belir(fe);
            // Queued at Input priority so the new content is in the tree first; it only acts when
            // the content is a Panel, moving focus onward from its first child.
            fe.Dispatcher.BeginInvoke(() => (fe as Panel)?.Children.OfType<FrameworkElement>().FirstOrDefault()
                ?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)), DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Closes the panel and, once closed, drops its content; calling it on a closed panel only
    /// clears the unsaved flag.
    /// </summary>
    public void PanelKapat()
    {
        _kirli = false;
        if (_panel.Width < 1) return;
        if (SystemParameters.ClientAreaAnimation)
        {
            // Animates from the panel's current rendered width, so closing mid-opening starts
            // where the panel is.
            var anim = new DoubleAnimation(_panel.ActualWidth, 0, TimeSpan.FromMilliseconds(160));
            anim.Completed += delegate
            {
                // The animation is removed and the local Width set to 0 together, so later reads
                // of Width give 0 and PanelAc treats the panel as closed.
                _panel.BeginAnimation(FrameworkElement.WidthProperty, null);
                _panel.Width = 0;
                _panelIcerik.Content = null;
            };
            _panel.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }
        else { _panel.Width = 0; _panelIcerik.Content = null; }
    }

    /// <summary>
    /// Stays true during the closing animation, until it completes and sets Width to 0.
    /// </summary>
    public bool PanelAcik => _panel.Width > 0;
    public bool KaydedilmemisVar => _kirli && PanelAcik;
    public DependencyObject? PanelIcerigi => _panelIcerik.Content as DependencyObject;

    /// <summary>
    /// Public entry to FormPaneli with no extra header, footer or buttons, for callers outside
    /// derived pages.
    /// </summary>
    public void FormPaneliAc(string baslik, Form f, Func<bool> kaydet, string kaydetMetni = "Kaydet")
    {
        FormPaneli(baslik, f, kaydet, kaydetMetni);
    }

    /// <summary>
    /// Wraps the form with optional elements above and below, then opens it with the extra buttons
    /// first, then Vazgeç, then the save button.
    /// </summary>
    protected void FormPaneli(string baslik, Form f, Func<bool> kaydet, string kaydetMetni = "Kaydet", UIElement? ust = null, UIElement? alt = null, params Button[] ek)
    {
        var gövde = new StackPanel();
        if (ust is not null) gövde.Children.Add(ust);
        gövde.Children.Add(f.Ciz(2));
        if (alt is not null) gövde.Children.Add(alt);
        // Form alanlarından biri değiştiğinde, kaydedilmeden kapatıldığında uyarı üretmesi için.
        f.Degisti += () => _kirli = true;
        // Any draft binding from a previous form is dropped here, so TaslakKullan has to be called
        // after FormPaneli for drafts to apply to this form.
        _taslak = null;
        _taslakZaman?.Stop();
        var kaydetDugme = Ui.Dugme(kaydetMetni, () =>
        {
            f.HatalariTemizle();
            // A false result leaves the panel open with the form's errors; only success deletes
            // the draft, closes the panel and reloads the page.
            if (!kaydet()) return;
            TaslakSil();
            PanelKapat();
            Yenile();
        }, "BirincilDugme", "Kaydet (Ctrl+S)");
        kaydetDugme.Margin = new Thickness(0);
        // Not a default button, so Enter inside a field does not save; Ctrl+S below is the
        // keyboard route.
        kaydetDugme.IsDefault = false;
        gövde.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Raises the button's Click routed event so Ctrl+S goes through the same handler
                // as a mouse click.
                kaydetDugme.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                e.Handled = true;
            }
        };
        // Cancelling discards the saved draft as well as closing the panel.
        var vazgec = Ui.Dugme("Vazgeç", () => { TaslakSil(); PanelKapat(); });
        PanelAc(baslik, gövde, [.. ek, vazgec, kaydetDugme]);
    }

    // ---- Form taslağı: açık formun değerleri arada bir saklanır, sonra geri yüklenebilir ----
    (string Anahtar, Form F, Func<Dictionary<string, string>>? Ek)? _taslak;
    /// <summary>
    /// Single debounce timer shared by every draft on this page; each change restarts it and it
    /// writes 1.5 s after the last change.
    /// </summary>
    System.Windows.Threading.DispatcherTimer? _taslakZaman;

    /// <summary>
    /// Draft keys combine firm id, user id, page class name and the caller's key, e.g.
    /// "7:3:SomePage:new"; with no firm the key begins with a colon.
    /// </summary>
    string TaslakTamAnahtar(string a) => $"{U.Firma?.FirmaId}:{O.Kullanici.Id}:{GetType().Name}:{a}";

    protected void TaslakKullan(Form f, string anahtar, Func<Dictionary<string, string>>? ekAl = null, Action<Dictionary<string, string>>? ekUygula = null)
    {
        // Drafts are skipped entirely when U.Duman is set.
        if (U.Duman) return;
        var tam = TaslakTamAnahtar(anahtar);
        _taslak = (tam, f, ekAl);
        _taslakZaman ??= new() { Interval = TimeSpan.FromSeconds(1.5) };
        // Unsubscribing before subscribing keeps TaslakYaz attached once even when TaslakKullan
        // runs for several forms.
        _taslakZaman.Tick -= TaslakYaz;
        _taslakZaman.Tick += TaslakYaz;
        f.Degisti += TaslakDegisti;
        // If a stored draft is found, the user is offered a restore action showing when it was
        // saved; nothing is applied automatically.
        if (U.Taslak.Al(tam, DateTime.Now) is (var deger, var zaman))
            Bildirim.Eylemli($"Kaydedilmemiş taslak bulundu ({zaman:dd.MM HH:mm}).", "Geri yükle", () =>
            {
                // Ignores the restore if another draft key has been set or the draft was cleared
                // since the offer was shown, so it cannot fill a different form.
                if (_taslak?.Anahtar != tam) return;
                f.DegerleriUygula(deger);
                ekUygula?.Invoke(deger);
                Bildirim.Goster("Taslak geri yüklendi.", BildirimTuru.Bilgi);
            });
    }

    /// <summary>
    /// Restarting the timer on every change means a steady stream of edits writes nothing until
    /// input pauses for 1.5 s.
    /// </summary>
    protected void TaslakDegisti()
    {
        if (_taslak is null || _taslakZaman is null) return;
        _taslakZaman.Stop();
        _taslakZaman.Start();
    }

    void TaslakYaz(object? s, EventArgs e)
    {
        // Stops the timer so each pause produces one write.
        _taslakZaman?.Stop();
        // Nothing is written once the panel is closed or the draft has been cleared.
        if (_taslak is not { } taslak || !PanelAcik) return;
        try
        {
            var degerler = taslak.F.Degerler();
            if (taslak.Ek?.Invoke() is { } ek)
                foreach (var (a, d) in ek) degerler[a] = d;
            U.Taslak.Kaydet(taslak.Anahtar, degerler, DateTime.Now);
        }
        catch (Exception ex)
        {
            // A failed write is only logged, so a draft problem never interrupts editing.
            Gunluk.Yaz("taslak yazılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Stops pending writes, deletes the stored draft and unbinds it; after a save or cancel
    /// nothing is left to offer for restore.
    /// </summary>
    void TaslakSil()
    {
        _taslakZaman?.Stop();
        if (_taslak is { } taslak) U.Taslak.Sil(taslak.Anahtar);
        _taslak = null;
    }

    // ---------------- Dışa aktarma ----------------

    public static void Kaydet(Core.Rapor.RaporTablo r, string bicim)
    {
        // Stamps firm name, creator and time on the report before opening the export window in the
        // requested format.
        r.Firma = U.FirmaAdi; r.Olusturan = O.Kullanici.AdSoyad; r.Olusturma = DateTime.Now;
        DisaAktarPenceresi.Ac(new(r.Baslik, k => r, null, 0, Bicim(bicim)));
    }

    /// <summary>Belge çıktısını dışa aktarma penceresinde açar.</summary>
    public static void BelgeAktar(Func<Core.Cikti.CiktiModeli> uret, string baslik, string bicim = "pdf")
    {
        // Passes a generator rather than a ready table, so the output model is built by the export
        // window.
        Ui.Guvenli(() => DisaAktarPenceresi.Ac(new(baslik, null, uret, 0, Bicim(bicim))));
    }

    /// <summary>
    /// Any value other than pdf, csv or docx, including an unknown one, selects Xlsx.
    /// </summary>
    static Core.Cikti.CiktiBicimi Bicim(string b) => b switch
    {
        "pdf" => Core.Cikti.CiktiBicimi.Pdf, "csv" => Core.Cikti.CiktiBicimi.Csv, "docx" => Core.Cikti.CiktiBicimi.Docx,
        _ => Core.Cikti.CiktiBicimi.Xlsx
    };

    /// <summary>
    /// Every run of characters invalid in file names becomes one dash, then spaces become dashes;
    /// e.g. "A/B C" becomes "A-B-C".
    /// </summary>
    internal static string Dosyaadi(string s) => string.Join("-", s.Split(System.IO.Path.GetInvalidFileNameChars())).Replace(' ', '-');

    // ---------------- Başka programdan geçiş: Excel/CSV içe aktarma ----------------

    protected void IceAktarEylemi(Core.Veri.AktarimTuru tur, string? etiket = null)
    {
        // The import type decides which module and permission are needed; without write access no
        // button is added.
        var (m, y) = Core.Servisler.IceAktarimServisi.YazmaYetkisi(tur);
        if (!Yazabilir(m, y)) return;
        Eylem(etiket ?? "Excel'den içe aktar…", () => IceAktarBasla(tur), "",
            tur is Core.Veri.AktarimTuru.Cari or Core.Veri.AktarimTuru.Urun or Core.Veri.AktarimTuru.Personel
                ? "Şablonla toplu kayıt (önizleme + geri alma)"
                : "Veri geçişi: başka programdan alınan Excel/CSV (önizleme, toplam karşılaştırma, geri alma)");
    }

    /// <summary>
    /// Opens the import panel with three actions: save an empty template, pick a file and preview
    /// it, or view past imports to undo one.
    /// </summary>
    void IceAktarBasla(Core.Veri.AktarimTuru tur)
    {
        var servis = new Core.Servisler.IceAktarimServisi(Db, O);
        var sablon = Ui.Dugme("Boş şablonu indir", () =>
        {
            var d = new Microsoft.Win32.SaveFileDialog { FileName = Dosyaadi(Core.Servisler.IceAktarimServisi.TurAd(tur) + " şablonu") + ".xlsx", Filter = "Excel|*.xlsx" };
            if (d.ShowDialog() == true) { System.IO.File.WriteAllBytes(d.FileName, servis.Sablon(tur)); Bildirim.Goster("Şablon kaydedildi.", BildirimTuru.Olumlu); }
        }, "HayaletDugme");
        var sec = Ui.Dugme("Dosya seç ve önizle…", () =>
        {
            var d = new Microsoft.Win32.OpenFileDialog { Filter = "Excel / CSV|*.xlsx;*.xlsm;*.xls;*.csv" };
            if (d.ShowDialog() != true) return;
            var veri = System.IO.File.ReadAllBytes(d.FileName);
            var ad = System.IO.Path.GetFileName(d.FileName);
            // The preview classifies each row before anything is written; the same bytes and
            // column mapping are passed to Uygula later.
            var onizleme = servis.Onizle(tur, veri, ad);
            var tablo = new Tablo()
                .Kolon<Core.Servisler.AktarimSatiri>("Satır", x => x.SatirNo, KolonTuru.Sayi, 0.4)
                .Kolon<Core.Servisler.AktarimSatiri>("Sonuç", x => x.Sonuc, KolonTuru.Rozet, 0.9,
                    x => x.Sonuc == "Hatalı" ? "#33EF5F57" : x.Sonuc == "Eklenecek" ? "#223FBF7F" : null);
            // At most the first five mapped fields get their own preview column, keeping the table
            // readable.
            foreach (var a in Core.Servisler.IceAktarimServisi.Alanlar[tur].Where(a => onizleme.Eslesme.ContainsKey(a.Anahtar)).Take(5))
            {
                var anahtar = a.Anahtar;
                tablo.Kolon<Core.Servisler.AktarimSatiri>(a.Baslik, x => x.Degerler.GetValueOrDefault(anahtar, ""), KolonTuru.Metin, 1);
            }
            tablo.Kolon<Core.Servisler.AktarimSatiri>("Hata", x => string.Join(" ", x.Hatalar), KolonTuru.Metin, 2);
            tablo.Doldur(onizleme.Satirlar);
            tablo.Grid.MaxHeight = 420;
            var atla = new CheckBox { Content = "Hatalı satırları atla (işaretsizse tek hata varken hiçbir kayıt eklenmez)", Margin = new Thickness(0, 6, 0, 6) };
            // Mapping values are 1-based column numbers, hence the -1 when looking up the sheet
            // header; e.g. a field mapped to 3 shows the header at index 2.
            var eslesme = string.Join(", ", Core.Servisler.IceAktarimServisi.Alanlar[tur].Where(a => onizleme.Eslesme.ContainsKey(a.Anahtar)).Select(a => a.Baslik + " ← " + onizleme.SayfaBasliklari[onizleme.Eslesme[a.Anahtar] - 1]));
            PanelGenislik = 900;
            var rapor = Ui.Dugme("Hatalı satır raporu…", () =>
            {
                var t = Core.Servisler.IceAktarimServisi.HataRaporu(onizleme);
                t.Firma = U.FirmaAdi; DisaAktarPenceresi.Ac(new(t.Baslik, k => t, null, 0, Core.Cikti.CiktiBicimi.Xlsx));
            }, "HayaletDugme");
            // The error report button only appears when some rows are invalid or already exist.
            rapor.Visibility = onizleme.Hatali + onizleme.Mevcut > 0 ? Visibility.Visible : Visibility.Collapsed;
            PanelAc(Core.Servisler.IceAktarimServisi.TurAd(tur) + " · " + ad,
                Ui.Dikey(Ui.Metin($"{onizleme.Gecerli} eklenecek · {onizleme.Mevcut} zaten var (atlanacak, değiştirilmez) · {onizleme.Hatali} hatalı", 13, "Metin", FontWeights.SemiBold),
                    Ui.Metin(onizleme.Toplam == "" ? "" : "Eklenecek satırların dosya toplamı — " + onizleme.Toplam + ". Aktarımdan sonra kaydedilen toplam bununla karşılaştırılır; tutmazsa hiçbir kayıt eklenmez.", 12, "Metin2"),
                    Ui.Metin("Sütun eşleştirme: " + eslesme, 11.5, "Metin3"),
                    Ui.Bosluk(6), tablo.Grid, atla, rapor),
                Ui.Dugme($"{onizleme.Gecerli} kaydı ekle", () =>
                {
                    // The checkbox decides whether invalid rows are skipped or, as its label says,
                    // block the whole import.
                    var id = servis.Uygula(tur, veri, ad, onizleme.Eslesme, atla.IsChecked == true);
                    Bildirim.Goster($"{id.Eklenen} kayıt eklendi. Geri almak için: Excel'den içe aktar… › Geçmiş.", BildirimTuru.Olumlu);
                    PanelKapat(); Yenile();
                }, "BirincilDugme"));
        }, "BirincilDugme");
        var gecmis = Ui.Dugme("Geçmiş ve geri alma", () =>
        {
            var tablo = new Tablo()
                .Kolon<Core.Veri.IceAktarimKaydi>("Zaman", x => x.Zaman, KolonTuru.TarihSaat)
                .Kolon<Core.Veri.IceAktarimKaydi>("Liste", x => Core.Servisler.IceAktarimServisi.TurAd(x.Tur))
                .Kolon<Core.Veri.IceAktarimKaydi>("Dosya", x => x.DosyaAd, KolonTuru.Metin, 1.6)
                .Kolon<Core.Veri.IceAktarimKaydi>("Eklenen", x => x.Eklenen, KolonTuru.Sayi)
                .Kolon<Core.Veri.IceAktarimKaydi>("Kişi", x => x.Kullanici)
                .Kolon<Core.Veri.IceAktarimKaydi>("Durum", x => x.GeriAlindi ? "Geri alındı" : "", KolonTuru.Rozet);
            // Only the history of the current import type is listed.
            tablo.Doldur(servis.Gecmis().Where(x => x.Tur == tur).ToList());
            tablo.Acildi += x =>
            {
                var k = (Core.Veri.IceAktarimKaydi)x;
                // An import already undone cannot be undone again, so double-clicking it does
                // nothing.
                if (k.GeriAlindi) return;
                if (!Ui.Onayla("İçe aktarımı geri al", tur is Core.Veri.AktarimTuru.Cari or Core.Veri.AktarimTuru.Urun or Core.Veri.AktarimTuru.Personel
                        ? $"{k.DosyaAd} ile eklenen {k.Eklenen} kayıt silinecek. Başka kayıtta kullanılmış olanlar silinmez, pasife alınır."
                        : $"{k.DosyaAd} ile girilen {k.Eklenen} satır geri alınacak (bakiye eski değerine döner, stok ters kaydı yapılır, tahsilat/ödeme iptal edilir; kayıtlar silinmez, iz kalır).",
                    "Geri al", true)) return;
                // The two counts mean removed and deactivated records for list imports, and undone
                // and already-cancelled rows for other types.
                var (s, p) = servis.GeriAl(k.Id);
                Bildirim.Goster(tur is Core.Veri.AktarimTuru.Cari or Core.Veri.AktarimTuru.Urun or Core.Veri.AktarimTuru.Personel
                    ? $"{s} kayıt silindi, {p} kayıt pasife alındı."
                    : $"{s} satır geri alındı{(p > 0 ? $", {p} satır zaten iptal edilmişti" : "")}.",
                    BildirimTuru.Olumlu);
                PanelKapat(); Yenile();
            };
            PanelAc("İçe aktarım geçmişi", Ui.Dikey(Ui.Metin("Geri almak için satıra çift tıklayın.", 12, "Metin3"), tablo.Grid));
        }, "HayaletDugme");
        PanelAc("Excel'den içe aktar · " + Core.Servisler.IceAktarimServisi.TurAd(tur),
            Ui.Dikey(Ui.Metin("1) Boş şablonu indirip doldurun (ya da kendi dosyanızı kullanın; başlıklar otomatik eşleştirilir). 2) Dosyayı seçin, önizlemede her satırın sonucunu görün. 3) Onaylayın. Var olan kayıtlar değiştirilmez.", 12.5, "Metin2"),
                Ui.Metin(tur is Core.Veri.AktarimTuru.Cari or Core.Veri.AktarimTuru.Urun or Core.Veri.AktarimTuru.Personel ? "" : "Başka bir programdan geçiyorsanız o programın Excel/CSV dökümünü kullanın. Önce cari ve ürün listelerini aktarın; bu aktarım yeni cari ya da ürün açmaz. Döviz tutarları kabul edilmez. Programların kendi veri dosyaları okunmaz.", 12, "Metin3"),
                Ui.Bosluk(10), Ui.Yatay(sablon, new Border { Width = 8 }, sec, new Border { Width = 8 }, gecmis)));
    }

    /// <summary>
    /// Adds an export button only for users with the export permission; the report is generated at
    /// click time, not when the page is built.
    /// </summary>
    protected void DisaAktarEylemleri(Func<Core.Rapor.RaporTablo> uret)
    {
        if (!Var("disa.aktar")) return;
        Eylem("Dışa aktar", () =>
        {
            var t = uret(); t.Firma = U.FirmaAdi;
            DisaAktarPenceresi.Ac(new(t.Baslik, k => t, null, 0, Core.Cikti.CiktiBicimi.Xlsx));
        }, "", "Excel, Word, PDF ya da CSV olarak kaydet / yazdır");
    }

    /// <summary>
    /// Kapsama göre üretilen rapor, başka bir kapsam istenene dek yeniden üretilmez;
    /// pencereye tablodaki seçili satır sayısı da verilir.
    /// </summary>
    protected void DisaAktarEylemleri(Func<Core.Cikti.DisaKapsam, Core.Rapor.RaporTablo> uret, Tablo t)
    {
        if (!Var("disa.aktar")) return;
        Eylem("Dışa aktar", () =>
        {
            // The cache lives inside the click handler, so each click starts fresh and stale data
            // is never reused across clicks.
            Core.Cikti.DisaKapsam? son = null;
            Core.Rapor.RaporTablo? onbellek = null;
            Core.Rapor.RaporTablo Uret(Core.Cikti.DisaKapsam k)
            {
                // The report is regenerated only when the requested scope differs from the last
                // one; asking twice for the same scope calls uret once.
                if (son != k || onbellek is null)
                {
                    onbellek = uret(k);
                    onbellek.Firma = U.FirmaAdi;
                    son = k;
                }
                return onbellek;
            }
            // The title is taken from a report built for the default scope, which also fills the
            // cache for that scope.
            DisaAktarPenceresi.Ac(new(Uret(default).Baslik, Uret, null, t.SeciliSayisi, Core.Cikti.CiktiBicimi.Xlsx));
        }, "", "Excel, Word, PDF ya da CSV olarak kaydet / yazdır");
    }

    // ---------------- Ortak açılır listeler ----------------

    protected static List<Secenek> Cariler(bool sadeceAktif = true) =>
        Db.Cariler.Where(c => !sadeceAktif || c.Aktif).OrderBy(c => c.Ad).Select(c => new Secenek(c.Id, c.Ad)).ToList();

    /// <summary>
    /// Accounts, warehouses and locations are sorted by id rather than name.
    /// </summary>
    protected static List<Secenek> Hesaplar() =>
        Db.Hesaplar.Where(h => h.Aktif).OrderBy(h => h.Id).Select(h => new Secenek(h.Id, h.Ad)).ToList();

    /// <summary>
    /// Personnel who have left (Ayrildi) are left out of the list.
    /// </summary>
    protected static List<Secenek> Personeller() =>
        Db.Personeller.Where(p => p.Durum != Core.Veri.PersonelDurumu.Ayrildi).OrderBy(p => p.AdSoyad).Select(p => new Secenek(p.Id, p.AdSoyad)).ToList();

    /// <summary>
    /// Cancelled sites are excluded, and each label joins code and name.
    /// </summary>
    protected static List<Secenek> Santiyeler() =>
        Db.Santiyeler.Where(s => s.Durum != Core.Veri.SantiyeDurumu.Iptal).OrderBy(s => s.Kod).Select(s => new Secenek(s.Id, s.Kod + " · " + s.Ad)).ToList();

    protected static List<Secenek> Atolyeler() =>
        Db.Atolyeler.Where(a => a.Aktif).OrderBy(a => a.Ad).Select(a => new Secenek(a.Id, a.Ad)).ToList();

    protected static List<Secenek> Depolar() =>
        Db.Depolar.Where(d => d.Aktif).OrderBy(d => d.Id).Select(d => new Secenek(d.Id, d.Ad)).ToList();

    protected static List<Secenek> Urunler() =>
        Db.Urunler.Where(u => u.Aktif).OrderBy(u => u.Ad).Select(u => new Secenek(u.Id, u.Ad + " (" + u.Birim + ")")).ToList();

    protected static List<Secenek> Konumlar() =>
        Db.MakineKonumlari.Where(k => k.Aktif).OrderBy(k => k.Id).Select(k => new Secenek(k.Id, k.Ad)).ToList();

    protected static List<Secenek> Kategoriler(Core.Veri.KategoriTuru t, int? dahil = null) =>
        new Core.Servisler.FinansGirisServisi(Db, O).KategoriListesi(t, dahil)
            .Select(k => new Secenek(k.Id, k.TamAd)).ToList();

    /// <summary>
    /// Here the option value is the rate itself, not a record id.
    /// </summary>
    protected static List<Secenek> KdvOranlari() =>
        Db.KdvOranlari.Where(k => k.Aktif).OrderBy(k => k.Oran).Select(k => new Secenek(k.Oran, "%" + k.Oran)).ToList();

    /// <summary>
    /// One option per enum value, with the enum value as option value and the caller's function
    /// supplying the label.
    /// </summary>
    protected static List<Secenek> EnumSec<T>(Func<T, string> ad) where T : struct, Enum =>
        Enum.GetValues<T>().Select(x => new Secenek(x, ad(x))).ToList();

    /// <summary>
    /// Each string is both value and label.
    /// </summary>
    protected static List<Secenek> Metinler(params string[] l) =>
        l.Select(x => new Secenek(x, x)).ToList();

    void TusBasildi(object sender, KeyEventArgs e)
    {
        // Escape closes an open panel and takes precedence over the other shortcuts; with the
        // panel closed it passes through.
        if (e.Key == Key.Escape && _panel.Width > 0)
        {
            PanelKapat();
            e.Handled = true;
            return;
        }
        // Ctrl+F only works on pages that built a list layout, selecting the whole current search
        // text.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && AramaKutusu is not null)
        {
            AramaKutusu.Focus();
            AramaKutusu.SelectAll();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F5)
        {
            // F5 reloads through Ui.Guvenli, the same wrapper Baslat uses.
            Ui.Guvenli(Yenile);
            e.Handled = true;
        }
    }
}
