/*
 * Wraps a WPF DataGrid as a searchable, sortable, paged table whose rows come from caller-defined
 * columns. Callers chain Kolon<T> calls and then call Doldur; each source object becomes a Satir
 * holding raw sort keys, preformatted cell text and optional colour keys, and the first fill also
 * builds the grid columns and loads the stored preference. Suz filters the full list into
 * _suzulen, and Goster cuts the current page from it through TabloTercihi.Sayfala. A header
 * right-click menu and the lazily built Alt bar change column visibility, saved searches and page
 * size, writing the preference back through the application. RaporTablosu exports raw values for
 * visible, selected or all rows.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using static WelvoLia.App.Arayuz.Ui;

namespace WelvoLia.App.Arayuz;

/// <summary>
/// Uygulamanın tek tabloları: her listede arama kutusu, sıralanabilir ve bellekten süzülür.
/// Sütunlar <see cref="Kolon"/> ile tanımlanır; istatistik için <see cref="Renk"/> verilir.
/// </summary>
public sealed class Tablo
{
    /// <summary>
    /// Column definitions in display order. Index i here matches Grid.Columns[i] and the i-th slot
    /// of every Satir's Sira, Hucre and Renk arrays. Columns added after the first Doldur get no
    /// grid column unless SifirlaKolonlar runs first.
    /// </summary>
    private readonly List<Kolon> _kolonlar = [];
    /// <summary>
    /// _tum holds every row from the last Doldur. _suzulen is the filtered and possibly re-sorted
    /// list that pages are cut from; with an empty search it is the same list instance as _tum.
    /// </summary>
    private List<Satir> _tum = [], _suzulen = [];
    /// <summary>
    /// Stays null until KolonlariKur fetches it, or when there is no application instance; menu
    /// actions then return early.
    /// </summary>
    private TabloTercihi? _tercih;
    private string _anahtar = "";
    private int _sayfa = 1;    // 1 tabanlı; gösterilen dilim (tercih.SayfaBoyutu; 0 = tümü)

    public DataGrid Grid { get; } = new();
    public string Arama { get; private set; } = "";

    /// <summary>Uygulamanın genelindeki tablo tercihleri (sütunlar, kayıtlı aramalar, sayfa boyutu).</summary>
    private static Uygulama? Uyg => Uygulama.Mevcut;

    /// <summary>Tercihi kalıcılaştırır.</summary>
    private void TercihKaydet()
    {
        // Nothing is saved before the columns exist (empty key) or when no preference was
        // obtained.
        if (_tercih is not null && _anahtar != "")
            Uyg?.TabloTercihiKaydet(_anahtar, _tercih);
    }

    public Tablo()
    {
        Grid.IsReadOnly = true;
        // Tag lets code that holds only the DataGrid find this table.
        Grid.Tag = this;
        Grid.MouseDoubleClick += (_, e) =>
        {
            // Skips the case where the event's original source is a column header itself, so that
            // click does not open a record.
            if (Grid.SelectedItem is Satir s && e.OriginalSource is not System.Windows.Controls.Primitives.DataGridColumnHeader)
                Acildi?.Invoke(s.Kaynak);
        };
        Grid.PreviewKeyDown += (_, e) =>
        {
            // Marks the key handled so the grid's own Enter handling does not also run.
            if (e.Key == Key.Enter && Grid.SelectedItem is Satir s) { Acildi?.Invoke(s.Kaynak); e.Handled = true; }
        };
        Ui.AutomationAdi(Grid, "Kayıt tablosu");
        Grid.SelectionChanged += (_, _) => AltGuncelle();
        // Sütun başlığına sağ tık: başlık menüsü açılır
        Grid.PreviewMouseRightButtonUp += (_, e) =>
        {
            // Walks up from the clicked element. Visual and Visual3D nodes use visual parents;
            // other nodes, such as text elements, use logical parents. Right-clicks outside a
            // header fall through unhandled.
            for (var d = e.OriginalSource as DependencyObject; d is not null;
                d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d))
            {
                if (d is System.Windows.Controls.Primitives.DataGridColumnHeader)
                {
                    BaslikMenusu().IsOpen = true;
                    e.Handled = true; return;
                }
            }
        };
        // The grid holds only the shown page, so a header click sorts the whole filtered list
        // and the page is drawn again; the order then holds across pages.
        Grid.Sorting += (_, e) =>
        {
            // Handled stops the grid's own sort, which would only reorder the current page slice.
            e.Handled = true;
            // Hidden columns are collapsed rather than removed, so this grid index still matches
            // the Kolon index and the Sira slot.
            var i = Grid.Columns.IndexOf(e.Column);
            // A null or Descending direction gives ascending and Ascending gives descending: the
            // first click sorts up, the second down, the third up again.
            var artan = e.Column.SortDirection != System.ComponentModel.ListSortDirection.Ascending;
            _suzulen = (artan ? _suzulen.OrderBy(s => s.Sira[i]) : _suzulen.OrderByDescending(s => s.Sira[i])).ToList();
            Goster();
            // Stores the new direction so the next click can flip it and the header shows it.
            e.Column.SortDirection = artan ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending;
        };
    }

    /// <summary>Sütun başlığı için sağ tık menüsü:
    /// görünürlük + kayıtlı aramalar + sayfa boyutu.</summary>
    private ContextMenu BaslikMenusu()
    {
        // The menu is rebuilt on every right-click, so check marks and saved searches reflect the
        // current preference.
        var menu = new ContextMenu { PlacementTarget = Grid };

        // --- Sütunlar: her biri gösterge-işlem; en az bir sütun görünür kalmalı.
        var tumu = _kolonlar.Select(k => k.Baslik).ToList();
        var sutunlar = new MenuItem { Header = "Sütunlar" };
        foreach (var k in _kolonlar)
        {
            var ad = k.Baslik;
            // Checked means visible. With no preference, every column shows as checked.
            // StaysOpenOnClick lets several columns be toggled in one visit.
            var mi = new MenuItem { Header = ad, IsCheckable = true, IsChecked = _tercih?.Gizli.Contains(ad) != true, StaysOpenOnClick = true };
            mi.Click += (_, _) =>
            {
                if (_tercih is null) return;
                // A checkable item flips IsChecked before Click fires, so !IsChecked is the
                // requested hide state. When Gizle returns false, the tick is put back.
                if (!_tercih.Gizle(ad, !mi.IsChecked, tumu))
                {
                    mi.IsChecked = true;   // son sütun gizlenemez
                    Bildirim.Goster("En az bir sütun görünür kalmalı.", BildirimTuru.Olumlu);
                    return;
                }
                TercihKaydet();
                SutunlariUygula();
            };
            sutunlar.Items.Add(mi);
        }
        var hepsi = new MenuItem { Header = "Tüm sütunları göster" };
        hepsi.Click += (_, _) =>
        {
            if (_tercih is null) return;
            // An empty hidden set shows every column.
            _tercih.Gizli.Clear();
            TercihKaydet();
            SutunlariUygula();
        };
        sutunlar.Items.Add(new Separator());
        sutunlar.Items.Add(hepsi);
        menu.Items.Add(sutunlar);

        // --- Kayıtlı aramalar (tıkla=uygula, sağ tık=sil) + geçerli aramayı kaydet
        var aramalar = new MenuItem { Header = "Kayıtlı aramalar" };
        if (_tercih is not null)
            foreach (var kayitli in _tercih.Aramalar)
            {
                var o = kayitli;
                var ad = new MenuItem { Header = $"{o.Ad}  —  \"{o.Metin}\"" };
                // The table does not apply the search itself; it hands the text to the
                // AramaIstendi subscribers.
                ad.Click += (_, _) => AramaIstendi?.Invoke(o.Metin);
                var sil = new MenuItem { Header = "Sil" };
                // The entry stays in this already built menu until it is next opened.
                sil.Click += (_, _) => { _tercih.Aramalar.Remove(o); TercihKaydet(); };
                ad.ContextMenu = new ContextMenu();
                ad.ContextMenu.Items.Add(sil);
                ad.ToolTip = "Sağ tık: sil";
                aramalar.Items.Add(ad);
            }
        if (aramalar.Items.Count == 0) aramalar.Items.Add(new MenuItem { Header = "Kayıtlı arama yok", IsEnabled = false });
        aramalar.Items.Add(new Separator());
        // Enabled only when there is a non-blank search and a preference to store it in.
        var kaydet = new MenuItem { Header = "Bu aramayı kaydet…", IsEnabled = Arama.Trim() != "" && _tercih is not null };
        kaydet.Click += (_, _) =>
        {
            var ad = Ui.Sor("Aramayı kaydet", $"\"{Arama}\" araması hangi adla kaydedilsin?");
            // A null name from the prompt is passed as empty; AramaKaydet decides whether to
            // accept it, and only a true result is saved and announced.
            if (_tercih is not null && _tercih.AramaKaydet(ad ?? "", Arama))
            {
                TercihKaydet();
                Bildirim.Goster("Arama kaydedildi; sütun başlığına sağ tıklayıp seçebilirsiniz.", BildirimTuru.Olumlu);
            }
        };
        aramalar.Items.Add(kaydet);
        menu.Items.Add(aramalar);

        // --- Sayfa boyutu
        var boyut = new MenuItem { Header = "Sayfa boyutu" };
        foreach (var n in TabloTercihi.Boyutlar)
        {
            var o = n;
            // Size 0 means no paging; without a preference the 0 entry is the checked one.
            var mi = new MenuItem { Header = o == 0 ? "Tümü (sayfalama yok)" : $"{o} satır", IsCheckable = true, IsChecked = (_tercih?.SayfaBoyutu ?? 0) == o };
            mi.Click += (_, _) => BoyutDegistir(o);
            boyut.Items.Add(mi);
        }
        menu.Items.Add(boyut);
        var tumunu = new MenuItem { Header = "Bu sayfadaki tüm satırları seç", InputGestureText = "Ctrl+A" };
        // The grid holds only the current page, so only that page's rows are selected.
        tumunu.Click += (_, _) => Grid.SelectAll();
        menu.Items.Add(tumunu);

        return menu;
    }

    /// <summary>Kolon tercihlerini <see cref="Kolon"/> sırasındaki <see cref="DataGridColumn"/>'lara yazar.</summary>
    private void SutunlariUygula()
    {
        // Applied by position and bounded by the shorter of the two lists.
        for (var i = 0; i < Grid.Columns.Count && i < _kolonlar.Count; i++)
            Grid.Columns[i].Visibility = _tercih?.Gizli.Contains(_kolonlar[i].Baslik) == true ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Saves the size, returns to page 1, redraws and syncs the combo box; an unknown size maps to
    /// index 0. Setting SelectedIndex raises SelectionChanged, but that handler finds the size
    /// already equal and does not call back in.
    /// </summary>
    private void BoyutDegistir(int n)
    {
        if (_tercih is null) return;
        _tercih.SayfaBoyutu = n;
        TercihKaydet();
        _sayfa = 1;
        Goster();
        if (_boyut is not null) _boyut.SelectedIndex = Math.Max(0, Array.IndexOf(TabloTercihi.Boyutlar, n));
    }

    // --- Alt çubuk: boyut seçici + önceki/sonraki sayfa düğmeleri.
    private DockPanel? _alt;
    private TextBlock? _altYazi;
    private Button? _geri, _ileri;
    private ComboBox? _boyut;

    /// <summary>Alt çubuğu bir kez kurar ve hep aynı örneği döner.</summary>
    public FrameworkElement Alt
    {
        get
        {
            // Built on first access only; until then the widget fields are null and AltGuncelle
            // returns early.
            if (_alt is not null) return _alt;
            // With LastChildFill, the right-docked controls are added first so the text added last
            // takes the remaining width.
            var pan = _alt = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = true };
            var sol = new StackPanel { Orientation = Orientation.Horizontal };
            _boyut = new ComboBox { MinWidth = 120, Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Sayfa boyutu", ItemsSource = TabloTercihi.Boyutlar.Select(n => n == 0 ? "Tümü" : $"{n} / sayfa").ToList(),
                SelectedIndex = Math.Max(0, Array.IndexOf(TabloTercihi.Boyutlar, _tercih?.SayfaBoyutu ?? 0)) };
            Ui.AutomationAdi(_boyut, "Sayfa boyutu");
            _boyut.SelectionChanged += (_, _) =>
            {
                // Math.Max guards an index of -1. Comparing with the stored size avoids a second
                // redraw when BoyutDegistir set the index itself.
                var n = TabloTercihi.Boyutlar[Math.Max(0, _boyut.SelectedIndex)];
                if ((_tercih?.SayfaBoyutu ?? 0) != n) BoyutDegistir(n);
            };
            // Goster clamps _sayfa through Sayfala, so stepping past either end is corrected.
            _geri = Ui.Dugme("‹ Önceki", () => { _sayfa--; Goster(); }, "HayaletDugme", "Önceki sayfa");
            _ileri = Ui.Dugme("Sonraki ›", () => { _sayfa++; Goster(); }, "HayaletDugme", "Sonraki sayfa");
            _geri.Margin = _ileri.Margin = new Thickness(4, 0, 0, 0);
            sol.Children.Add(_boyut); sol.Children.Add(_geri); sol.Children.Add(_ileri);
            DockPanel.SetDock(sol, Dock.Right);
            pan.Children.Add(sol);
            _altYazi = Ui.Metin("", 12, "Metin3");
            _altYazi.VerticalAlignment = VerticalAlignment.Center;
            _altYazi.ToolTip = "Sütun başlığına sağ tık: sütunları gizle/göster, kayıtlı aramalar, sayfa boyutu";
            pan.Children.Add(_altYazi);
            AltGuncelle();
            return pan;
        }
    }

    /// <summary>X / N · seçili sayısı. Süzme ve sayfa değişince yeniden hesaplanır.</summary>
    private void AltGuncelle()
    {
        // _altYazi is assigned after both buttons in Alt, so passing this check means _geri and
        // _ileri exist.
        if (_altYazi is null) return;
        var d = TabloTercihi.Sayfala(_suzulen.Count, _sayfa, _tercih?.SayfaBoyutu ?? 0);
        _altYazi.Text = TabloTercihi.AltBilgi(d, _suzulen.Count, _tum.Count, Grid.SelectedItems.Count);
        var sayfalı = d.SayfaSayisi > 1;
        // The buttons are hidden when everything fits on one page and disabled at either end.
        _geri!.Visibility = _ileri!.Visibility = sayfalı ? Visibility.Visible : Visibility.Collapsed;
        _geri.IsEnabled = d.Sayfa > 1;
        _ileri.IsEnabled = d.Sayfa < d.SayfaSayisi;
    }

    private void Goster()
    {
        var d = TabloTercihi.Sayfala(_suzulen.Count, _sayfa, _tercih?.SayfaBoyutu ?? 0);
        // Keeps the clamped page, so a page left out of range by a shrinking filter or a size
        // change is corrected.
        _sayfa = d.Sayfa;
        // Binds a GetRange copy of the page slice only when paging is active; otherwise the whole
        // filtered list is bound.
        Grid.ItemsSource = d.SayfaSayisi > 1 ? _suzulen.GetRange(d.Bas, d.Adet) : _suzulen;
        AltGuncelle();
    }

    /// <summary>Sütunları kurar (bir kez); hücreler önceden biçimlenmiş metne, sıralama ham değere bağlanır.</summary>
    private void KolonlariKur()
    {
        // Columns are built once. The preference key comes from the headers, so tables with the
        // same headers share one preference.
        if (Grid.Columns.Count > 0) return;
        for (var i = 0; i < _kolonlar.Count; i++)
        {
            var k = _kolonlar[i];
            // Numeric kinds are right-aligned and get a wider minimum width.
            var sag = k.Tur is KolonTuru.Para or KolonTuru.Miktar or KolonTuru.Sayi or KolonTuru.Sure;

            var hucre = new Style(typeof(TextBlock));
            hucre.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            hucre.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            if (sag)
            {
                hucre.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                hucre.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right));
            }
            if (k.Renk is not null || k.Tur == KolonTuru.Rozet)
            {
                // The background comes from the row's colour key through RenkCevirici. The
                // foreground multi-binding passes that key and the cell's own Foreground to
                // KontrastCevirici.
                hucre.Setters.Add(new Setter(TextBlock.BackgroundProperty, new Binding($"Renk[{i}]") { Converter = RenkCevirici.Ornek }));
                // Dolgu üzerinde okunaklı yazı: zemin parlaklığına göre koyu/açık (bkz. KontrastCevirici)
                var on = new MultiBinding { Converter = KontrastCevirici.Ornek };
                on.Bindings.Add(new Binding($"Renk[{i}]"));
                on.Bindings.Add(new Binding("Foreground")
                    { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridCell), 1) });
                hucre.Setters.Add(new Setter(TextBlock.ForegroundProperty, on));
                hucre.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(6, 2, 6, 2)));
                // Left alignment shrinks a badge TextBlock to its text, so the fill sits behind
                // the text only instead of the whole cell.
                if (k.Tur == KolonTuru.Rozet) hucre.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left));
            }
            var kol = new DataGridTextColumn
            {
                Header = k.Baslik,
                Binding = new Binding($"Hucre[{i}]"),
                SortMemberPath = $"Sira[{i}]",
                ElementStyle = hucre,
                Width = new DataGridLength(k.Genislik, DataGridLengthUnitType.Star),
                MinWidth = sag ? 90 : 70,
            };
            Grid.Columns.Add(kol);
        }
        _anahtar = TabloTercihi.Anahtar(_kolonlar.Select(k => k.Baslik));
        _tercih = Uyg?.TabloTercihiAl(_anahtar);
        SutunlariUygula();
    }

    /// <summary>
    /// The first matching arm wins. A long is formatted as money only in Para columns and an int as
    /// a duration only in Sure columns; otherwise both fall to ToString. A DateTime drops its time
    /// only in Tarih columns.
    /// </summary>
    private static string Bicim(object? v, KolonTuru t) => v switch
    {
        null => "",
        long para when t == KolonTuru.Para => Para.Yaz(para),
        int sure when t == KolonTuru.Sure => Tarih.Sure(sure),
        decimal miktar => Miktar.Yaz(miktar),
        DateOnly d => Tarih.Yaz(d),
        DateTime dt => t == KolonTuru.Tarih ? Tarih.Yaz(DateOnly.FromDateTime(dt)) : Tarih.Yaz(dt),
        bool b => b ? "Evet" : "Hayır",
        _ => v.ToString() ?? "",
    };

    public void Doldur(IEnumerable kaynak)
    {
        // Builds the columns first, since the key and the preference depend on them.
        KolonlariKur();
        _tum = kaynak.Cast<object>().Select(o =>
        {
            // Each column's Deger runs once per row here; Sira, Hucre and Renk are all derived
            // from these values.
            var hucreler = _kolonlar.Select(k => k.Deger(o)).ToArray();
            return new Satir
            {
                Kaynak = o,
                Sira = hucreler.Select(h => h is IComparable ? h : h?.ToString()).ToArray(),
                Hucre = hucreler.Select((h, i) => Bicim(h, _kolonlar[i].Tur)).ToArray(),
                Renk = _kolonlar.Select(k => k.Renk?.Invoke(o)).ToArray(),
            };
        }).ToList();
        // Re-applies the current search, which also resets to page 1.
        Suz(Arama);
    }

    /// <summary>Kolonları, satırları ve tercihi sıfırlar.</summary>
    public void SifirlaKolonlar()
    {
        // After this, new Kolon calls followed by Doldur rebuild the columns and load the
        // preference for the new header set.
        _kolonlar.Clear(); Grid.Columns.Clear(); _tum = []; _suzulen = []; _anahtar = ""; _tercih = null;
        Grid.ItemsSource = null;
        AltGuncelle();
    }

    public int Adet => _tum.Count;

    /// <summary>Tabloda gösterilen ilk kaydı açar.</summary>
    public void IlkiniAc()
    {
        // Grid.Items holds only the current page, so this is the first row of the shown page in
        // its current order.
        if (Grid.Items.OfType<Satir>().FirstOrDefault() is { } s)
            Ui.Guvenli(() => Acildi?.Invoke(s.Kaynak));
    }

    /// <summary>Ekranda şu an görünen kayıtlar (süzülmüş) — çağıran limit uygular.</summary>
    public IEnumerable<object> Gorunen => _suzulen.Select(s => s.Kaynak);
    public object? Secili => (Grid.SelectedItem as Satir)?.Kaynak;
    public event Action<object>? Acildi;
    public event Action<string>? AramaIstendi;
    public int SeciliSayisi => Grid.SelectedItems.Count;

    public Tablo Kolon<T>(string baslik, Func<T, object?> deger, KolonTuru tur = KolonTuru.Metin,
        double genislik = 1, Func<T, string?>? renk = null)
    {
        // Each source object is cast to T when the column is evaluated, so everything passed to
        // Doldur must be a T. Returns this so calls can be chained.
        _kolonlar.Add(new Kolon(baslik, o => deger((T)o), tur, genislik, renk is null ? null : o => renk((T)o)));
        return this;
    }

    /// <summary>
    /// Rapor/çıktı verisi: tablo kolonları + ham hücre değerleri; kapsama göre görünen, seçili ya da tüm satırlar.
    /// Ham nesne gerekirse <see cref="Secili"/> / <see cref="Gorunen"/> ile ayrı alınır.
    /// </summary>
    public RaporTablo RaporTablosu(string baslik, string alt, DisaKapsam kapsam = DisaKapsam.Gorunen)
    {
        var rt = new RaporTablo { Baslik = baslik, AltBaslik = alt, ToplamSatiri = false };
        // Kinds without a report counterpart, such as Rozet, export as text.
        rt.Sutunlar = _kolonlar.Select(k => new Sutun(k.Baslik,
            k.Tur switch
            {
                KolonTuru.Para => SutunTuru.Para,
                KolonTuru.Miktar => SutunTuru.Miktar,
                KolonTuru.Tarih => SutunTuru.Tarih,
                KolonTuru.TarihSaat => SutunTuru.TarihSaat,
                KolonTuru.Sayi => SutunTuru.Sayi,
                KolonTuru.Sure => SutunTuru.Sure,
                _ => SutunTuru.Metin,
            }, k.Genislik)).ToList();

        // Kaynak: süzülmüş liste
        IEnumerable<Satir> kaynak = _suzulen;

        // Seçili satırlar
        var secili = Grid.SelectedItems.OfType<Satir>().ToHashSet();
        // Secililer keeps the filtered order, and its selection covers only the current page. Tumu
        // uses _tum in load order and ignores both the search and the sort. Gorunen takes every
        // filtered row in the current sort.
        var secimli = kapsam == DisaKapsam.Secililer ? kaynak.Where(secili.Contains)
                    : kapsam == DisaKapsam.Tumu ? _tum
                    : kaynak;
        foreach (var s in secimli)
            rt.Satirlar.Add(_kolonlar.Select(k => k.Deger(s.Kaynak)).ToArray());

        if (kapsam == DisaKapsam.Secililer)
            rt.AltBaslik = string.Join(" · ", new[] { alt, $"seçili {rt.Satirlar.Count} kayıt" }.Where(x => x != ""));

        // The search is noted only for Gorunen, the one scope that lists exactly the filtered
        // rows.
        if (Arama.Length > 0 && kapsam == DisaKapsam.Gorunen)
            rt.AltBaslik = string.Join(" · ", new[] { rt.AltBaslik, $"arama: \"{Arama}\"" }.Where(x => x != ""));

        return rt;
    }

    public void Suz(string arama)
    {
        Arama = arama ?? "";
        // Lowercasing with the Turkish culture folds I/ı and İ/i the Turkish way on both sides.
        var p = Arama.Trim().ToLower(new CultureInfo("tr-TR"));
        _suzulen = p.Length == 0
            ? _tum
            : _tum.Where(s => s.Hucre.Any(h => h.ToLower(new CultureInfo("tr-TR")).Contains(p))).ToList();
        // Refiltering starts again from _tum, so any earlier header sort is lost and paging
        // returns to page 1.
        _sayfa = 1;
        Goster();
    }
}
