/*
 * Builds a read-only monthly attendance grid whose rows come from `PersonelServisi.AylikTablo` and
 * whose optional pay columns come from `PersonelFinansServisi`. `Kur` fills the month, year, site
 * and personnel combo boxes and wires each one to `Yenile`. It also lays out the filter row, the
 * grid and a legend of active attendance codes. `Yenile` stores the chosen year and month in
 * `_yilD`/`_ayD`, rebuilds the columns and refills `_satirlar`. `Kolonlar`, `Ucretler`, `Rapor`
 * and `CiftTiklama` all read those two fields, so they depend on `Yenile` having run first. A
 * double click either opens a new work record for that person and day, or opens the person's
 * account panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Aylik yoklama / puantaj tablosu.
///
/// Bu puantaj SALT OKUNURDUR: gunler Calisma kayitlarindan ve Izinlerden KENDILIGINDEN dolar;
/// burada hicbir deger elle yazilmaz.
/// Bir gune cift tiklayinca o kisinin calisma kaydi acilir — YAZAN TEK YER orasidir.
/// Aydan aya gezinir.
/// </summary>
public sealed class PuantajSayfasi : Sayfa
{
    public PuantajSayfasi() : base("Aylık puantaj",
        "SALT OKUNUR görünüm: günler Çalışma kayıtları'ndan ve İzinler'den kendiliğinden dolar; " +
        "burada kayıt yazılmaz. Bir güne çift tıklayınca o kişinin çalışma kaydı açılır; " +
        "adına çift tıklayınca hesabı (hak edilen / ödenen / kalan; ≈ = henüz kesinleşmedi).")
    { }

    /// <summary>
    /// Each access builds a fresh service over the current `Db` and `O`.
    /// </summary>
    private PersonelServisi P => new(Db, O);

    protected override void Kur()
    {
        _ay.ItemsSource = Enumerable.Range(1, 12).Select(m => new Secenek(m, Tarih.AyAdi(m))).ToList();
        // Months are listed 1..12 in order, so index Month-1 selects the current month.
        _ay.SelectedIndex = Bugun.Month - 1;
        // With current year Y the list runs Y-3..Y+1 (five entries), so index 3 below is Y.
        _yil.ItemsSource = Enumerable.Range(Bugun.Year - 3, 5).Select(y => new Secenek(y, y.ToString())).ToList();
        _yil.SelectedIndex = 3;
        // The first entry carries a null value meaning no site filter; sites are listed only when
        // the "santiye" module is open.
        _santiye.ItemsSource = new[] { new Secenek(null, "Bütün şantiyeler") }
            .Concat(O.ModulAcik("santiye") ? Santiyeler() : new List<Secenek>()).ToList();
        _santiye.SelectedIndex = 0;
        _personel.ItemsSource = new[] { new Secenek(null, "Bütün personel") }.Concat(Personeller()).ToList();
        _personel.SelectedIndex = 0;
        // Handlers are attached after the initial `SelectedIndex` assignments, so those
        // assignments do not trigger `Yenile`.
        foreach (var c in new ComboBox[] { _ay, _yil, _santiye, _personel }) c.SelectionChanged += (_, _) => Yenile();
        _g.ItemsSource = _satirlar;
        // Pay visibility needs the module and both permissions; `Kolonlar` and `Ucretler` read
        // this flag.
        _ucret = O.ModulAcik("personel") && Var("personel.finans.gor") && Var("personel.ucret");
        _g.MouseDoubleClick += CiftTiklama;  // bir gune cift tiklayinca o kisinin calisma kaydi acilir
        if (Yazabilir("personel", "puantaj.yaz"))
            Eylem("Çalışma kaydı gir", () =>
            {
                // Switches to the work-record page and asks whatever page is then active to start
                // a new entry.
                var a = AnaPencere.Mevcut; if (a is null) return; a.Gec("personel/calisma");
                a.AktifSayfa?.Yeni();
            }, "BirincilDugme", "Kayıtlar Çalışma kayıtları ekranından girilir; puantaj oradan dolar");

        var satir = Ui.Yatay(_ay, _yil, _santiye, _personel);
        foreach (FrameworkElement c in satir.Children) c.Margin = new Thickness(0, 0, 10, 12);
        // Three rows: filters (auto height), grid (takes the remaining space), legend (auto
        // height).
        var gov = new Grid();
        gov.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        gov.RowDefinitions.Add(new RowDefinition());
        gov.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        gov.Children.Add(satir);
        Grid.SetRow(_g, 1);
        gov.Children.Add(_g);

        // Lejant: puantajdaki her kodun anlami, kendi rengiyle.
        var lejant = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Only active codes are shown; the query is read-only, so no change tracking is needed.
        foreach (var k in Db.PuantajKodlari.AsNoTracking().Where(k => k.Aktif).ToList())
        {
            var chip = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 8, 4),
                Child = Ui.Metin(k.Kod + " " + k.Ad, 11.5) };
            // A 7-character `#RRGGBB` colour gets the hex digits 55 prepended as the alpha of an
            // `#AARRGGBB` string, e.g. `#FF8800` becomes `#55FF8800`; any other length passes an
            // empty string to the converter.
            chip.Background = (Brush)RenkCevirici.Ornek.Convert(k.Renk.Length == 7 ? "#55" + k.Renk[1..] : "", typeof(Brush), null, null)!;
            lejant.Children.Add(chip);
        }
        Grid.SetRow(lejant, 2);
        gov.Children.Add(lejant);

        if (Var("disa.aktar")) Eylem("Dışa aktar", () => Kaydet(Rapor(), "xlsx"), "", "Renkli, yazdırmaya hazır Excel / Word / PDF / CSV");
        Icerik(gov);
    }

    /// <summary>
    /// Uses the current site and person selections plus `_yilD`/`_ayD`, so it reflects the last
    /// `Yenile`, not unapplied combo changes.
    /// </summary>
    private RaporTablo Rapor()
        => new RaporServisi(Db, O).Olustur("puantaj",
            new RaporFiltre(null, null, (_santiye.SelectedItem as Secenek)?.Deger as int?, (_personel.SelectedItem as Secenek)?.Deger as int?,
                null, null, null, null,
                _yilD, _ayD, null));

    /// <summary>
    /// Written only in `Yenile`.
    /// </summary>
    private int _yilD, _ayD;
    /// <summary>
    /// Two frozen columns keep name and role visible while day columns scroll; cell selection lets
    /// `CurrentColumn` identify the clicked day.
    /// </summary>
    private readonly DataGrid _g = new() { CanUserSortColumns = false, FrozenColumnCount = 2, SelectionUnit = DataGridSelectionUnit.Cell, RowHeight = 30, IsReadOnly = true };
    private readonly ComboBox _ay = new() { Width = 130 }, _yil = new() { Width = 90 }, _santiye = new() { Width = 220 }, _personel = new() { Width = 220 };
    private readonly System.Collections.ObjectModel.ObservableCollection<PuantajSatirVm> _satirlar = new();

    private bool _ucret;

    /// <summary>
    /// Columns are rebuilt on every refresh because the number of day columns follows the month
    /// length. Order: name, role, one column per day, seven totals, then three pay columns when
    /// `_ucret` is set.
    /// </summary>
    private void Kolonlar(int gunSay, bool[] tatil)
    {
        _g.Columns.Clear();
        _g.Columns.Add(new DataGridTextColumn { Header = "Personel", Binding = new Binding(nameof(PuantajSatirVm.Ad)), IsReadOnly = true, Width = 170 });
        _g.Columns.Add(new DataGridTextColumn { Header = "Görev", Binding = new Binding(nameof(PuantajSatirVm.Gorev)), IsReadOnly = true, Width = 90 });
        for (var d = 0; d < gunSay; d++)
        {
            // Each day gets its own style based on the application's default cell style, because
            // its bindings use that day's index d.
            var stil = new Style(typeof(DataGridCell), (Style)System.Windows.Application.Current.FindResource(typeof(DataGridCell)));
            stil.Setters.Add(new Setter(DataGridCell.BackgroundProperty,
                new Binding($"{nameof(PuantajSatirVm.Renk)}[{d}]") { Converter = RenkCevirici.Ornek }));
            // Yazi rengi zemine gore secilir: acik renk + acik zemin = okunmayan yazi.
            stil.Setters.Add(new Setter(DataGridCell.ForegroundProperty,
                new Binding($"{nameof(PuantajSatirVm.Renk)}[{d}]") { Converter = KontrastCevirici.Ornek }));
            stil.Setters.Add(new Setter(DataGridCell.FontWeightProperty, FontWeights.SemiBold));
            stil.Setters.Add(new Setter(DataGridCell.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            stil.Setters.Add(new Setter(DataGridCell.PaddingProperty, new Thickness(2, 0, 2, 0)));
            // Column index d is day d+1, e.g. d=0 is the 1st.
            var tarih = new DateOnly(_yilD, _ayD, d + 1);
            var gunAdi = tarih.ToString("ddd", new CultureInfo("tr-TR"))[..2];
            // Holiday days (`tatil[d]`) get the emphasis colour in the header.
            var bas = Ui.Dikey(Ui.Metin((d + 1).ToString(), 12, tatil[d] ? "VurguKoyu" : "Metin2", FontWeights.SemiBold),
                Ui.Metin(gunAdi, 10, "Metin3"));
            _g.Columns.Add(new DataGridTextColumn
            {
                Header = bas,
                Binding = new Binding($"{nameof(PuantajSatirVm.Gunler)}[{d}]") { Mode = BindingMode.OneWay },
                IsReadOnly = true, Width = 52, CellStyle = stil
            });
        }
        // Exactly seven summary columns; `CiftTiklama` counts on this number to locate the pay
        // columns.
        foreach (var (isim, alan) in new[]
        {
            ("Gün", nameof(PuantajSatirVm.Gun)), ("Saat", nameof(PuantajSatirVm.Saat)),
            ("FM", nameof(PuantajSatirVm.Fm)), ("İzin", nameof(PuantajSatirVm.Izin)),
            ("Rapor", nameof(PuantajSatirVm.Rapor)), ("Devamsız", nameof(PuantajSatirVm.Devamsiz)),
            ("Tatil çal.", nameof(PuantajSatirVm.Tatil))
        })
            _g.Columns.Add(new DataGridTextColumn { Header = isim, Binding = new Binding(alan), IsReadOnly = true, Width = 58 });

        if (!_ucret) return;
        // Para sutunlari yalniz ucret yetkisi olanlara gosterilir.
        foreach (var (isim, alan, gen) in new[]
        {
            ("Hak edilen", nameof(PuantajSatirVm.HakEdilen), 118.0),
            ("Ödenen", nameof(PuantajSatirVm.Odenen), 104.0),
            ("Kalan alacak", nameof(PuantajSatirVm.Kalan), 112.0)
        })
        {
            var stil = new Style(typeof(DataGridCell), (Style)System.Windows.Application.Current.FindResource(typeof(DataGridCell)));
            stil.Setters.Add(new Setter(DataGridCell.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            stil.Setters.Add(new Setter(ToolTipService.ToolTipProperty, new Binding(nameof(PuantajSatirVm.UcretIpucu))));
            stil.Setters.Add(new Setter(System.Windows.Controls.Control.CursorProperty, System.Windows.Input.Cursors.Hand));
            // Only the remaining-balance column is coloured and bold.
            if (alan == nameof(PuantajSatirVm.Kalan))
            {
                stil.Setters.Add(new Setter(DataGridCell.BackgroundProperty,
                    new Binding(nameof(PuantajSatirVm.KalanRenk)) { Converter = RenkCevirici.Ornek }));
                stil.Setters.Add(new Setter(DataGridCell.FontWeightProperty, FontWeights.SemiBold));
            }
            _g.Columns.Add(new DataGridTextColumn
            {
                Header = isim, Binding = new Binding(alan),
                IsReadOnly = true, Width = gen, CellStyle = stil
            });
        }
    }

    /// <summary>
    /// Returns pay figures keyed by personnel id; the result is empty when pay is not visible or
    /// the finance service raises a business-rule error.
    /// </summary>
    private Dictionary<int, DonemUcret> Ucretler(int? personelId = null)
    {
        if (!_ucret) return new();
        try
        {
            return new PersonelFinansServisi(Db, O).DonemUcretleri(_yilD, _ayD, personelId)
                .ToDictionary(x => x.PersonelId);
        }
        catch (IsKuraliHatasi) { return new(); }      // is kurali hatasinda ucret sutunlari bos kalir
    }

    public override void Yenile()
    {
        // Assumes both year and month combos have a selection.
        _yilD = (int)((Secenek)_yil.SelectedItem).Deger!; _ayD = (int)((Secenek)_ay.SelectedItem).Deger!;
        // The site filter goes to the service; the personnel filter is applied locally below.
        var t = P.AylikTablo(_yilD, _ayD, (_santiye.SelectedItem as Secenek)?.Deger as int?);
        Kolonlar(t.GunSayisi, t.TatilGunleri);
        // Called without an id, so pay figures come back for all personnel of the period.
        var ucretler = Ucretler();
        var pid = (_personel.SelectedItem as Secenek)?.Deger as int?;
        _satirlar.Clear();
        foreach (var s in t.Satirlar.Where(x => pid is null || x.Personel.Id == pid))
            _satirlar.Add(PuantajSatirVm.Olustur(s, ucretler.GetValueOrDefault(s.Personel.Id)));
    }

    /// <summary>Bir gun hucresine cift tiklayinca o kisinin calisma girisi acilir.
    /// PUANTAJ BURADA YAZILMAZ: tablo salt okunur, her sey oradaki kayitlardan dolar; tek giris kapisi
    /// Calisma kayitlari ekranidir.</summary>
    private void CiftTiklama(object sender, MouseButtonEventArgs e)
    {
        // Uses the current cell, so nothing happens unless a row and column are current.
        if (_g.CurrentItem is not PuantajSatirVm row || _g.CurrentColumn is null) return;
        var gunSay = DateTime.DaysInMonth(_yilD, _ayD);
        // `DisplayIndex` is the on-screen position: 0 is name, 1 is role, days start at 2.
        var gunIdx = _g.CurrentColumn.DisplayIndex;
        var gunSonu = 2 + gunSay;
        // End of the seven summary columns, e.g. a 30-day month has days at 2..31, totals at
        // 32..38, so this is 39.
        var ikinciSon = 2 + gunSay + 7;
        if (gunIdx >= 2 && gunIdx < gunSonu)
        {
            // The event is marked handled even when permission is missing, so the click goes no
            // further.
            e.Handled = true;
            if (!Yazabilir("personel", "puantaj.yaz")) { Bildirim.Goster("Çalışma kaydı girme yetkiniz yok; puantaj yalnız görüntülenir.", BildirimTuru.Uyari); return; }
            var pid = row.PersonelId;
            // A day column at display index i is day i-1, e.g. index 2 is the 1st.
            var tarih = new DateOnly(_yilD, _ayD, _g.CurrentColumn.DisplayIndex - 1);
            var a = AnaPencere.Mevcut; if (a is null) return; a.Gec("personel/calisma");
            // If navigation did not land on the work-record page, nothing more is done.
            var pencere = a.AktifSayfa as CalismaKayitlariSayfasi;
            if (pencere is null) return;
            pencere.YeniKayit(pid, tarih);
            return;
        }
        // Sutunlar: gunler (2..2+gunSay) + Gun/Saat/FM/Izin/Rapor/Devamsiz/Tatil (7 sutun) +
        // ucret yetkisi olanlara uc para sutunu. Ad ve para sutunlarina cift tiklamak kisinin hesabini acar.
        if (!_ucret || gunIdx >= 2 && gunIdx < ikinciSon) return;
        e.Handled = true;
        // Opens the account for the month shown in the grid.
        PersonelHesapPaneli.Ac(this, row.PersonelId, _yilD, _ayD);
    }
}
