/*
 * Builds a management profitability report that shows revenue, cost and gross profit per customer,
 * product, work order or project over a chosen period. Kur sets up the filter controls and hooks
 * each one to Yenile. Yenile uses the selected view to pick a KarlilikServisi method, stores the
 * returned rows in _son and rebuilds the table. The export action reads _son, so it exports
 * whatever Yenile last produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Kârlılık raporu — yönetim hesabı. Müşteri/ürün/iş emri/proje bazında gelir − maliyet = brüt kâr.
/// </summary>
public sealed class KarlilikSayfasi : Sayfa
{
    /// <summary>
    /// The selected index drives every switch in Yenile: 0 is customer, 1 is product, 2 is work
    /// order, and 3 or any other value is project.
    /// </summary>
    private readonly ComboBox _gor = new()
    {
        Width = 200, ItemsSource = new[] { "Müşteri", "Ürün", "İş emri", "Proje (şantiye)" }, SelectedIndex = 0,
    };

    private readonly DatePicker _bas = new();
    private readonly DatePicker _bit = new();
    /// <summary>
    /// Holds the monthly financing percentage as free text, and Yenile reads it only for the
    /// customer view.
    /// </summary>
    private readonly TextBox _faiz = new() { Text = "0", Width = 50 };
    private readonly ContentControl _ic = new();
    private List<KarSatir> _son = [];

    /// <summary>
    /// Each access creates a new service from Db and O, so Yenile takes one instance into a local
    /// and reuses it.
    /// </summary>
    private KarlilikServisi S => new(Db, O);

    public KarlilikSayfasi() : base("Kârlılık", "Müşteri, ürün, iş emri ve proje bazında gerçekleşen kâr. Maliyet kayıtlı stok maliyetinden gelir; maliyeti bilinmeyen (hizmet) satış ayrıca gösterilir. Yönetim hesabıdır.")
    {
    }

    protected override void Kur()
    {
        // The default period runs from January 1 of the current year up to Bugun.
        _bas.SelectedDate = new DateTime(Bugun.Year, 1, 1);
        _bit.SelectedDate = Bugun.ToDateTime(TimeOnly.MinValue);
        foreach (var s in new Control[] { _gor, _bas, _bit })
        {
            if (s is ComboBox co)
                co.SelectionChanged += (_, _) => Ui.Guvenli(Yenile);
            if (s is DatePicker dp)
                dp.SelectedDateChanged += (_, _) => Ui.Guvenli(Yenile);
        }

        // The rate recomputes only when the box loses focus, not on each keystroke.
        _faiz.LostFocus += (_, _) => Ui.Guvenli(Yenile);
        Ui.AutomationAdi(_gor, "Kırılım");
        Ui.AutomationAdi(_bas, "Başlangıç");
        Ui.AutomationAdi(_bit, "Bitiş");
        Ui.AutomationAdi(_faiz, "Aylık finansman oranı");
        // The flag tells the report whether this is the customer view, which is the only view with
        // financing and net-profit columns.
        DisaAktarEylemleri(() => S.Rapor("Kârlılık — " + _gor.SelectedItem, _son, _gor.SelectedIndex == 0));

        Icerik(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Ui.Dikey(
                new WrapPanel { Children = { _gor, Ui.Metin("  Dönem ", 12, "Metin3"), _bas, _bit, Ui.Metin("  Müşteride aylık finansman %", 12, "Metin3"), _faiz } },
                Ui.Bosluk(10),
                _ic),
        });
    }

    public override void Yenile()
    {
        // An empty date picker falls back to today's date.
        var bas = DateOnly.FromDateTime(_bas.SelectedDate ?? DateTime.Today);
        var bit = DateOnly.FromDateTime(_bit.SelectedDate ?? DateTime.Today);
        var s = S;
        var panel = new System.Windows.Controls.StackPanel();
        _son = _gor.SelectedIndex switch
        {
            0 => s.MusteriKarliligi(bas, bit, Miktar.Oku(_faiz.Text, out var f) ? f : 0m),
            1 => s.UrunKarliligi(bas, bit),
            2 => s.IsEmriKarliligi(bas, bit),
            _ => s.ProjeKarliligi(true),
        };
        // The unknown-cost revenue segment appears only when its total is above zero.
        panel.Children.Add(Ui.Metin($"Gelir {Para.Yaz(_son.Sum(x => x.Gelir))} · maliyet {Para.Yaz(_son.Sum(x => x.Maliyet))} · brüt kâr {Para.Yaz(_son.Sum(x => x.BrutKar))}"
            + (_son.Sum(x => x.MaliyetsizGelir) > 0 ? $" · maliyeti bilinmeyen gelir {Para.Yaz(_son.Sum(x => x.MaliyetsizGelir))}" : ""), 13,
            "Metin", System.Windows.FontWeights.SemiBold));
        var t = new Tablo()
            .Kolon<KarSatir>(_gor.SelectedIndex switch { 0 => "Müşteri", 1 => "Ürün", 2 => "İş emri", _ => "Proje" }, x => x.Ad, genislik: 2.2)
            .Kolon<KarSatir>("Gelir", x => x.Gelir, KolonTuru.Para)
            .Kolon<KarSatir>("Maliyet", x => x.Maliyet, KolonTuru.Para)
            .Kolon<KarSatir>("Brüt kâr", x => x.BrutKar, KolonTuru.Para, renk: x => x.BrutKar < 0 ? "#33EF5F57" : null)
            .Kolon<KarSatir>("Marj %", x => x.Marj, KolonTuru.Miktar);
        if (_gor.SelectedIndex == 0)
            t.Kolon<KarSatir>("Finansman", x => x.FinansmanMaliyeti!, KolonTuru.Para).Kolon<KarSatir>("Net kâr", x => x.NetKar!, KolonTuru.Para,
                renk: x => x.NetKar < 0 ? "#33EF5F57" : null);
        t.Kolon<KarSatir>("Not", x => x.Not, genislik: 2);
        t.Doldur(_son);
        panel.Children.Add(t.Grid);
        // The product view, index 1, falls through to the default footnote.
        panel.Children.Add(Ui.Metin(
            _gor.SelectedIndex switch
            {
                0 => "Gelir KDV hariç, belge indirimi dağıtılmış. Finansman: müşterinin ortalama ödeme gecikmesi × satış × aylık oran ÷ 30 (oran 0 ise hesaplanmaz).",
                2 => "Gelir = iş emrine bağlı sipariş satırı; maliyet = iş emrine bağlı stok tüketimi + fire. İşçilik iş emrine bağlı kaydedilmediği için dahil değil.",
                3 => "Proje: Şantiye özetindeki gerçekleşen kâr (faturalanan − gider/alış belgeleri − malzeme − işçilik).",
                _ => "Ürün: stoklu satış satırlarının geliri − o satışların stok çıkış maliyeti.",
            }, 11.5, "Metin3"));
        // Replacing Content discards the previous panel and table.
        _ic.Content = panel;
    }
}
