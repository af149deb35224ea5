/*
 * Builds a WPF data-entry form through chained builder calls: each call creates a control, wraps
 * it in an Alan record under a string key, and appends it to one ordered list. Ciz then lays that
 * list out in a grid, and can split off a trailing collapsible section that begins where Gelismis
 * was called. Typed readers look a field up by key, then parse and validate its input. On failure
 * they show a message under the field, focus it, and return an IsKuraliHatasi for the caller to
 * throw. Degerler and DegerleriUygula round-trip values as strings keyed by field key, and Degisti
 * fires on edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.Core.Ortak;

namespace WelvoLia.App.Arayuz;

/// <summary>
/// Standart iş kartı formu — düzen, zorunluluk göstergesi, hata mesajları
/// ve değer okuma/yazma noktaları.
/// </summary>
public sealed class Form
{
    /// <summary>
    /// Insertion order drives grid placement and the Gelismis split index. Lookup by key takes the
    /// first match, so a duplicate key leaves later fields unreachable.
    /// </summary>
    private readonly List<Alan> _alanlar = new();

    /// <summary>
    /// Hata, EtiketYazi and Kap stay null until Izgara lays the field out. Zorunlu and Gizli can
    /// change afterwards through ZorunluYap and Gorunur.
    /// </summary>
    private sealed class Alan
    {
        public AlanTuru Tur;
        public bool Zorunlu;
        public bool Genis;
        public bool Gizli;
        public FrameworkElement Kontrol = null!;
        public TextBlock? Hata;
        public TextBlock? EtiketYazi;
        public FrameworkElement? Kap;
        public string Anahtar = "";
        public string Etiket = "";
        public string Ipucu = "";
    }

    /// <summary>Alanı listeye ekler; ekran okuyucular için otomasyon adını etiketten verir.</summary>
    private Alan Ekle(string anahtar, string etiket, AlanTuru tur,
        FrameworkElement k, bool zorunlu, string ipucu, bool genis)
    {
        var a = new Alan { Anahtar = anahtar, Etiket = etiket, Tur = tur,
            Kontrol = k, Zorunlu = zorunlu, Ipucu = ipucu, Genis = genis };
        Ui.AutomationAdi(k, etiket);
        _alanlar.Add(a);
        // Only these four control types raise Degisti. Password boxes, multi-select panels and
        // read-only text never do.
        switch (k)
        {
            case TextBox t: t.TextChanged += (_, _) => Degisti?.Invoke(); break;
            case ComboBox c: c.SelectionChanged += (_, _) => Degisti?.Invoke(); break;
            case CheckBox cb: cb.Click += (_, _) => Degisti?.Invoke(); break;
            case DatePicker d: d.SelectedDateChanged += (_, _) => Degisti?.Invoke(); break;
        }
        return a;
    }

    /// <summary>Her değer girişinde çalışır.</summary>
    public event Action? Degisti;

    public Form Metin(string anahtar, string etiket, string deger = "", bool zorunlu = false,
        string ipucu = "", bool genis = false)
    {
        // The null check covers a caller that passes null explicitly despite the default.
        Ekle(anahtar, etiket, AlanTuru.Metin, new TextBox { Text = deger ?? "" }, zorunlu, ipucu, genis);
        return this;
    }

    public Form CokSatir(string anahtar, string etiket, string deger = "", string ipucu = "")
    {
        // A multi-line field is always optional and always wide, so it spans every column of its
        // row.
        Ekle(anahtar, etiket, AlanTuru.Metin, new TextBox
        {
            Text = deger ?? "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        }, false, ipucu, true);
        return this;
    }

    public Form Sifre(string anahtar, string etiket, bool zorunlu = true)
    {
        Ekle(anahtar, etiket, AlanTuru.Sifre, new PasswordBox(), zorunlu, "", false);
        return this;
    }

    public Form Para(string anahtar, string etiket, long? kurus = null, bool zorunlu = false,
        string ipucu = "TL")
    {
        // The amount is kept as a whole number of kuruş and is only formatted for display here.
        var k = new TextBox
        {
            Text = kurus.HasValue ? WelvoLia.Core.Ortak.Para.Sayi(kurus.Value) : "",
            TextAlignment = TextAlignment.Right,
        };
        Ekle(anahtar, etiket, AlanTuru.Para, k, zorunlu, ipucu, false);
        return this;
    }

    public Form Miktar(string anahtar, string etiket, decimal? m = null,
        bool zorunlu = false, string ipucu = "")
    {
        var k = new TextBox
        {
            Text = m.HasValue ? WelvoLia.Core.Ortak.Miktar.Yaz(m.Value) : "",
            TextAlignment = TextAlignment.Right,
        };
        Ekle(anahtar, etiket, AlanTuru.Miktar, k, zorunlu, ipucu, false);
        return this;
    }

    public Form Sayi(string anahtar, string etiket, int? n = null, bool zorunlu = false,
        string ipucu = "")
    {
        var k = new TextBox
        {
            Text = n?.ToString() ?? "",
            TextAlignment = TextAlignment.Right,
        };
        Ekle(anahtar, etiket, AlanTuru.Sayi, k, zorunlu, ipucu, false);
        return this;
    }

    public Form Tarih(string anahtar, string etiket, DateOnly? t = null, bool zorunlu = false)
    {
        Ekle(anahtar, etiket, AlanTuru.Tarih,
            new DatePicker { SelectedDate = t?.ToDateTime(TimeOnly.MinValue) }, zorunlu, "", false);
        return this;
    }

    public Form Saat(string anahtar, string etiket, TimeOnly? t = null, bool zorunlu = false)
    {
        // The time is shown as HH:mm, and the "ss:dd" hint appears under the box.
        Ekle(anahtar, etiket, AlanTuru.Saat,
            new TextBox { Text = t?.ToString("HH:mm") ?? "" }, zorunlu, "ss:dd", false);
        return this;
    }

    public Form Onay(string anahtar, string etiket, bool deger = false, string ipucu = "")
    {
        // The check box carries its label as Content, so Izgara does not add a separate label for
        // Onay fields.
        Ekle(anahtar, etiket, AlanTuru.Onay, new CheckBox { Content = etiket, IsChecked = deger },
             false, ipucu, false);
        return this;
    }

    /// <summary>Girilemez alan (otomatik atanan kod gibi).</summary>
    public Form SaltOkunur(string etiket, string deger, bool genis = false)
    {
        // A random key means read-only fields never collide with each other, and callers cannot
        // realistically address them by key.
        Ekle("_" + Guid.NewGuid().ToString("N"), etiket, AlanTuru.SaltOkunur,
             Ui.Metin(deger, 13, "Metin", null, true), false, "", genis);
        return this;
    }

    /// <summary>Liste kutusu. bos=true ise "—" eklenir (zorunlu değilken).
    /// Seçilen öğenin Deger'i döner.</summary>
    public Form Secim(string anahtar, string etiket, IEnumerable<Secenek> secenekler,
        object? deger = null, bool zorunlu = false, bool bos = true, string ipucu = "",
        bool aranabilir = false, bool genis = false)
    {
        // The null-valued placeholder is added only when bos is set and the field is optional. For
        // example, options A and B become [—, A, B].
        var liste = (bos && !zorunlu ? new[] { new Secenek(null, "—") } : Array.Empty<Secenek>())
            .Concat(secenekler).ToList();
        var c = new ComboBox
        {
            ItemsSource = liste,
            IsEditable = aranabilir,
            IsTextSearchEnabled = true,
            MaxDropDownHeight = 360,
        };
        // The option whose Deger equals deger is selected; a null deger matches the placeholder.
        // Without a match, an optional list falls back to its first item and a required list
        // starts with nothing selected.
        c.SelectedItem = liste.FirstOrDefault(x => Equals(x.Deger, deger))
                         ?? (zorunlu ? null : liste.FirstOrDefault());
        Ekle(anahtar, etiket, AlanTuru.Secim, c, zorunlu, ipucu, genis);
        return this;
    }

    /// <summary>Onay kutuları — birden çok değer seçimi.</summary>
    public Form CokluSecim(string anahtar, string etiket, IEnumerable<Secenek> secenekler,
        IEnumerable<object>? secili = null, string ipucu = "")
    {
        // A box is checked when its Deger is in the set. Options with a null Deger are never
        // checked, and CokluSecili ignores them.
        var s = secili?.ToHashSet() ?? new HashSet<object>();
        var p = new StackPanel();
        foreach (var sc in secenekler)
            p.Children.Add(new CheckBox
            {
                Content = sc.Ad,
                Tag = sc.Deger,
                IsChecked = sc.Deger != null && s.Contains(sc.Deger),
                Margin = new Thickness(0, 3, 0, 3),
            });
        var sv = new ScrollViewer { Content = p, MaxHeight = 260,
                                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Ekle(anahtar, etiket, AlanTuru.CokluSecim, sv, false, ipucu, true);
        return this;
    }

    /// <summary>
    /// A value of -1 means there is no advanced section. Otherwise it is the index of the first
    /// field that belongs to that section.
    /// </summary>
    private int _gelismisBas = -1;
    private string _gelismisAd = "";
    private Expander? _gelismis;

    /// <summary>Bundan sonraki alanlar katlanır bir "Gelişmiş" bölümüne konur;
    /// peşinen dolu olanları varsa bölüm açık gösterilir. Bölüm sonda kurulur.</summary>
    public Form Gelismis(string baslik = "Ek bilgiler")
    {
        // Only the last call counts. If no field is added after it, Ciz builds a single plain
        // grid.
        _gelismisBas = _alanlar.Count;
        _gelismisAd = baslik;
        return this;
    }

    /// <summary>Izgarayı kurar.</summary>
    public FrameworkElement Ciz(int sutun = 2)
    {
        if (_gelismisBas < 0 || _gelismisBas >= _alanlar.Count)
            return Izgara(_alanlar, sutun);
        var asil = Izgara(_alanlar.Take(_gelismisBas).ToList(), sutun);
        var ek = _alanlar.Skip(_gelismisBas).ToList();
        // The header shows how many fields the section holds. It starts expanded when any of them
        // already holds a value by DegerVar's test, so preset data is not hidden.
        _gelismis = new Expander
        {
            Header = new TextBlock { Text = $"{_gelismisAd}  ({ek.Count})", Margin = new Thickness(8, 0, 0, 0) },
            Content = Izgara(ek, sutun),
            Margin = new Thickness(0, 0, 0, 8),
            IsExpanded = ek.Any(DegerVar),
        };
        Ui.AutomationAdi(_gelismis, _gelismisAd);
        var yay = new StackPanel();
        yay.Children.Add(asil);
        yay.Children.Add(_gelismis);
        return yay;
    }

    /// <summary>
    /// A check box never counts as filled, so a checked box alone does not open the section. Date
    /// pickers and other controls are not inspected.
    /// </summary>
    private static bool DegerVar(Alan a) => a.Kontrol switch
    {
        TextBox t => Dolu(t.Text),
        CheckBox c => false,
        ComboBox cb => cb.SelectedItem is Secenek s && s.Deger != null,
        _ => false,
    };

    /// <summary>
    /// Text counts as filled only when it has some letter or digit other than '0'. For example,
    /// "0,00" yields 0,0,0 and gives false, "1,50" gives true, and "—" has no letters or digits and
    /// gives false.
    /// </summary>
    private static bool Dolu(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return false;
        var rakam = s.Where(char.IsLetterOrDigit).ToArray();
        return rakam.Length != 0 && !rakam.All(ch => ch == '0'); // "0", "0,00", "0:00"
    }

    /// <summary>
    /// Fields fill row by row. With two columns and fields A, B, C(wide), D, the trace runs: A goes
    /// to (0,0), B to (0,1), which moves on to row 1. C then spans all of row 1, and D lands at
    /// (2,0).
    /// </summary>
    private Grid Izgara(List<Alan> alanlar, int sutun)
    {
        var g = new Grid();
        for (int i = 0; i < sutun; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = 0, sutunIsle = 0;
        foreach (var a in alanlar)
        {
            // A wide field that arrives mid-row starts a fresh row, leaving the rest of the
            // current row empty.
            if (a.Genis && sutunIsle != 0) { satir++; sutunIsle = 0; }
            if (g.RowDefinitions.Count <= satir)
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var kap = new StackPanel
            {
                Margin = new Thickness(sutunIsle == 0 ? 0 : 6, 0, sutunIsle == sutun - 1 || a.Genis ? 0 : 6, 12),
            };
            if (a.Tur != AlanTuru.Onay)            // onay kutusu Content'inde etiketini taşır
            {
                var e = Ui.Stil(a.Etiket + (a.Zorunlu ? " *" : ""), "Etiket");
                kap.Children.Add(e);
                a.EtiketYazi = e;
            }
            a.Kap = kap;
            // A field hidden through Gorunur before layout is built already collapsed.
            if (a.Gizli) kap.Visibility = Visibility.Collapsed;
            kap.Children.Add(a.Kontrol);
            // The hint is never displayed for money fields, so their default "TL" does not show.
            if (a.Ipucu != "" && a.Tur != AlanTuru.Para)
                kap.Children.Add(Ui.Metin(a.Ipucu, 11, "Metin3", null, true));
            // Every laid-out field gets an error line that stays collapsed until Hatali fills it.
            a.Hata = Ui.Metin("", 11.5, "Hata", null, true);
            a.Hata.Visibility = Visibility.Collapsed;
            kap.Children.Add(a.Hata);

            Grid.SetRow(kap, satir); Grid.SetColumn(kap, sutunIsle);
            if (a.Genis) Grid.SetColumnSpan(kap, sutun);
            g.Children.Add(kap);

            if (a.Genis) { satir++; sutunIsle = 0; }
            else if (++sutunIsle >= sutun) { satir++; sutunIsle = 0; }
        }
        return g;
    }

    /// <summary>
    /// An unknown key throws InvalidOperationException, so a mistyped key fails loudly instead of
    /// reading an empty value.
    /// </summary>
    private Alan A(string k) => _alanlar.FirstOrDefault(x => x.Anahtar == k)
                               ?? throw new InvalidOperationException("Form alanı yok: " + k);

    /// <summary>
    /// The section is opened first when the failing field sits inside it, so the message and focus
    /// are visible. For example, label "Tutar" produces the text "Tutar: Tutarı yazın.".
    /// </summary>
    private IsKuraliHatasi Hatali(Alan a, string m)
    {
        if (_gelismis != null && _alanlar.IndexOf(a) >= _gelismisBas) _gelismis.IsExpanded = true;
        if (a.Hata != null)
        {
            a.Hata.Text = m;
            a.Hata.Visibility = Visibility.Visible;
        }
        a.Kontrol.Focus();
        return new IsKuraliHatasi(a.Etiket + ": " + m);
    }

    /// <summary>
    /// Only visibility is reset. The old text is overwritten the next time Hatali runs.
    /// </summary>
    public void HatalariTemizle()
    {
        foreach (var a in _alanlar)
            if (a.Hata != null) a.Hata.Visibility = Visibility.Collapsed;
    }

    public FrameworkElement Kontrol(string k) => A(k).Kontrol;

    /// <summary>Düzenleme için: form alanlarını {anahtar → metin değeri} olarak verir.</summary>
    public Dictionary<string, string> Degerler()
    {
        // Only these four control types are exported, so passwords and multi-select fields are
        // absent. A list exports its Deger in invariant culture, and the placeholder exports "".
        var d = new Dictionary<string, string>();
        foreach (var a in _alanlar)
        {
            switch (a.Kontrol)
            {
                case TextBox t: d[a.Anahtar] = t.Text; break;
                case CheckBox c: d[a.Anahtar] = c.IsChecked == true ? "1" : "0"; break;
                case DatePicker p: d[a.Anahtar] = p.SelectedDate?.ToString("yyyy-MM-dd") ?? ""; break;
                case ComboBox c: d[a.Anahtar] = c.SelectedItem is Secenek s ? Convert.ToString(s.Deger, CultureInfo.InvariantCulture) ?? "" : ""; break;
            }
        }
        return d;
    }

    public void DegerleriUygula(Dictionary<string, string> d)
    {
        // The section is expanded unconditionally, before knowing whether any restored value lands
        // in it.
        if (_gelismis != null) _gelismis.IsExpanded = true;   // dolu değerin gizlenmesini önle
        foreach (var a in _alanlar)
        {
            // Keys missing from the dictionary and disabled fields are left untouched.
            if (!d.TryGetValue(a.Anahtar, out var v) || !a.Kontrol.IsEnabled) continue;
            switch (a.Kontrol)
            {
                case TextBox t: t.Text = v; break;
                case CheckBox c: c.IsChecked = v == "1"; break;
                // A date string that does not parse as yyyy-MM-dd clears the picker.
                case DatePicker p: p.SelectedDate = DateTime.TryParseExact(v, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null; break;
                // The match uses the same invariant string that Degerler wrote. When no option
                // matches, the current selection stays.
                case ComboBox c when c.ItemsSource is IEnumerable<Secenek> liste:
                    if (liste.FirstOrDefault(x => (Convert.ToString(x.Deger, CultureInfo.InvariantCulture) ?? "") == v) is { } s)
                        c.SelectedItem = s;
                    break;
            }
        }
    }

    /// <summary>Düz metin; zorunluysa boş bırakılamaz.</summary>
    public string Metin(string k)
    {
        var a = A(k);
        // The casts throw InvalidCastException when the key belongs to a non-text field. Text is
        // trimmed, but a password is returned as typed.
        var d = a.Kontrol is PasswordBox p ? p.Password : ((TextBox)a.Kontrol).Text.Trim();
        if (a.Zorunlu && d.Length == 0) throw Hatali(a, "Bu alan zorunlu.");
        return d;
    }

    public void MetinYaz(string k, string v)
    {
        if (A(k).Kontrol is TextBox t) t.Text = v;
    }

    /// <summary>Kuruş; zorunlu alanda boş geçilemez.</summary>
    public long Para(string k) => ParaBos(k) ?? 0;
    public long? ParaBos(string k)
    {
        var a = A(k);
        var d = ((TextBox)a.Kontrol).Text.Trim();
        // An empty field returns null when optional and raises the message when required. Parsing
        // only happens on non-empty text.
        if (d.Length == 0) { if (a.Zorunlu) throw Hatali(a, "Tutarı yazın."); return null; }
        // Parsing and the kuruş conversion are delegated to Para.Oku.
        if (!WelvoLia.Core.Ortak.Para.Oku(d, out var kurus))
            throw Hatali(a, "Geçerli bir tutar yazın (ör. 1.250,50).");
        return kurus;
    }

    /// <summary>Miktar (2,50 gibi); opsiyonel alan için boşken null döner.</summary>
    public decimal Miktar(string k) => MiktarBos(k) ?? 0;
    public decimal? MiktarBos(string k)
    {
        var a = A(k);
        var d = ((TextBox)a.Kontrol).Text.Trim();
        if (d.Length == 0) { if (a.Zorunlu) throw Hatali(a, "Miktarı yazın."); return null; }
        if (!WelvoLia.Core.Ortak.Miktar.Oku(d, out var m))
            throw Hatali(a, "Geçerli bir sayı yazın (ör. 2,50).");
        return m;
    }

    /// <summary>Tam sayı; zorunluysa boş geçilemez.</summary>
    public int? Sayi(string k)
    {
        var a = A(k);
        var d = ((TextBox)a.Kontrol).Text.Trim();
        if (d.Length == 0) { if (a.Zorunlu) throw Hatali(a, "Sayı yazın."); return null; }
        if (!int.TryParse(d, out var n)) throw Hatali(a, "Tam sayı yazın.");
        return n;
    }

    public DateOnly? Tarih(string k)
    {
        var a = A(k);
        var d = ((DatePicker)a.Kontrol).SelectedDate;
        if (d == null && a.Zorunlu) throw Hatali(a, "Tarih seçin.");
        return d.HasValue ? DateOnly.FromDateTime(d.Value) : null;
    }

    /// <summary>Tarih; zorunlu alanda boşken düzgün isim hatası (NullReference olmadan).</summary>
    public DateOnly TarihZorunlu(string k) => Tarih(k) ?? throw Hatali(A(k), "Tarih seçin.");

    /// <summary>Zorunlu alanda boş geçilemez; biçim "ss:dd".</summary>
    public TimeOnly? Saat(string k)
    {
        var a = A(k);
        // Dots are turned into colons, so "8.30" is read as "8:30".
        var d = ((TextBox)a.Kontrol).Text.Trim().Replace('.', ':');
        if (d.Length == 0) { if (a.Zorunlu) throw Hatali(a, "Saati yazın (ss:dd)."); return null; }
        // The hour-only shorthand maps "8" to 08:00. An input like "24" fails this range check and
        // then fails the exact parse, producing the format error.
        if (d.Length <= 2 && int.TryParse(d, out var h) && h is >= 0 and < 24)
            return new TimeOnly(h, 0);
        if (!TimeOnly.TryParseExact(d, ["H:mm", "HH:mm"], out var t))
            throw Hatali(a, "Saat biçimi ss:dd olmalı (ör. 08:30).");
        return t;
    }

    public bool Onay(string k) => ((CheckBox)A(k).Kontrol).IsChecked == true;

    /// <summary>Tipli liste seçimi; zorunlu alanda seçilmemiş olursa hata.</summary>
    public T? Secili<T>(string k)
    {
        var a = A(k);
        // The selected option's Deger is read whatever its type.
        var d = (((ComboBox)a.Kontrol).SelectedItem as Secenek)?.Deger;
        if (d == null && a.Zorunlu) throw Hatali(a, "Bir seçim yapın.");
        // A value that is not a T is silently returned as default. For example, an int Deger read
        // as string yields null, and SeciliMetin turns that into "".
        return d is T t ? t : default;
    }
    /// <summary>Seçili öğenin int kimliği. Değer yoksa null.</summary>
    public int? SeciliId(string k)
    {
        var a = A(k);
        // A selection whose Deger is not an int, including the placeholder, counts as no
        // selection.
        if (((ComboBox)a.Kontrol).SelectedItem is Secenek s && s.Deger is int id) return id;
        if (a.Zorunlu) throw Hatali(a, "Bir seçim yapın.");
        return null;
    }

    public string SeciliMetin(string k) => Secili<string>(k) ?? "";
    /// <summary>
    /// Returns the Tag of each checked box in option order. The casts assume the field was built by
    /// CokluSecim.
    /// </summary>
    public List<object> CokluSecili(string k) =>
        ((StackPanel)((ScrollViewer)A(k).Kontrol).Content).Children.OfType<CheckBox>()
        .Where(c => c.IsChecked == true && c.Tag != null).Select(c => c.Tag!).ToList();

    /// <summary>Alanı etkin/gri yapar.</summary>
    public void Etkin(string k, bool etkin) => A(k).Kontrol.IsEnabled = etkin;

    /// <summary>Görünmez olan alanın satırı da yıkılır; zorunluluk/hatası kalmaz.
    /// zorunlu verilirse görünürken bu değerle atanır.</summary>
    public void Gorunur(string k, bool gorunur, bool? zorunlu = null)
    {
        // Hiding a field also clears its requirement, so showing it later without zorunlu keeps it
        // optional. For example, Gorunur(k,false) followed by Gorunur(k,true) leaves k not
        // required.
        var a = A(k);
        a.Gizli = !gorunur;
        if (a.Kap != null)
            a.Kap.Visibility = gorunur ? Visibility.Visible : Visibility.Collapsed;
        ZorunluYap(k, gorunur && (zorunlu ?? a.Zorunlu));
        if (!gorunur && a.Hata != null) a.Hata.Visibility = Visibility.Collapsed;
    }

    /// <summary>Zorunluluğu değiştirir; etiketteki * göstergesi de güncellenir.</summary>
    public void ZorunluYap(string k, bool z)
    {
        var a = A(k);
        a.Zorunlu = z;
        // Before Ciz the label does not exist yet, so only the flag changes, and Izgara reads that
        // flag when it builds the label.
        if (a.EtiketYazi != null) a.EtiketYazi.Text = a.Etiket + (z ? " *" : "");
    }

    /// <summary>Bu anahtarla alan var mı?</summary>
    public bool AlanVar(string k) => _alanlar.Any(x => x.Anahtar == k);

    /// <summary>Alan gizli mi?</summary>
    public bool Gizli(string k) => A(k).Gizli;

    /// <summary>Listeyi yeniden kurar; aktif seçim korunur.</summary>
    public void SecenekleriYenile(string k, IEnumerable<Secenek> secenekler, bool bos = true)
    {
        // Unlike Secim, this method adds the placeholder whenever bos is set, even on a required
        // field.
        var c = (ComboBox)A(k).Kontrol;
        var eski = (c.SelectedItem as Secenek)?.Deger;
        var liste = (bos ? new[] { new Secenek(null, "—") } : Array.Empty<Secenek>())
            .Concat(secenekler).ToList();
        c.ItemsSource = liste;
        // The previous non-null value is restored when it is still offered. Otherwise, a single
        // real option is chosen automatically, else the first item. For example, with old value 7
        // and new list [—, 3], option 3 is selected.
        c.SelectedItem = liste.FirstOrDefault(x => x.Deger != null && Equals(x.Deger, eski))
            ?? (liste.Count(x => x.Deger != null) == 1
                ? liste.First(x => x.Deger != null) : liste.FirstOrDefault());
    }
}

/// <summary>Form alanının türü.</summary>
public enum AlanTuru { Metin, Sayi, Para, Miktar, Tarih, Saat, Secim, CokluSecim, Onay, Sifre, SaltOkunur }
