using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.Core.Servisler;

namespace WelvoLia.App.Arayuz;

/// Ana ekranın kart ızgarası — sütun sayısı ekran genişliğinden gelir.
///
/// Her kart [BoyProperty] taşır; yerleşimi [AnaEkranDuzeni] hesaplar, bu panel
/// yalnızca ölçer ve çizer. Satırlar alt alta dizilir.
public sealed class KartIzgara : Panel
{
    /// <summary>
    /// Changing a card's size makes the parent panel remeasure and rearrange, so the grid reflows
    /// without an explicit call.
    /// </summary>
    public static readonly DependencyProperty BoyProperty =
        DependencyProperty.RegisterAttached("Boy", typeof(KartBoy), typeof(KartIzgara),
            new FrameworkPropertyMetadata(default(KartBoy),
                FrameworkPropertyMetadataOptions.AffectsParentArrange |
                FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static void SetBoy(UIElement e, KartBoy b) => e.SetValue(BoyProperty, b);
    public static KartBoy GetBoy(UIElement e) => (KartBoy)e.GetValue(BoyProperty);

    /// Kartlar arasındaki boşluk.
    public double Aralik { get; set; } = 14;

    /// Son ölçümde hesaplanan sütun sayısı.
    public int SutunSayisi { get; private set; } = 4;

    /// Hücre genişliği — paneli tam doldurur.
    private double Hucre(double genislik) =>
        Math.Max(0, (genislik - Aralik * (SutunSayisi - 1)) / SutunSayisi);

    /// <summary>
    /// A card spanning several columns also covers the gaps between them: cell 100, span 3, gap 14
    /// gives 100*3 + 14*2 = 328.
    /// </summary>
    private double KartGenislik(double hucre, int genislik)
        => hucre * genislik + Aralik * (genislik - 1);

    private List<UIElement> _gorunen = new();
    private List<IzgaraYeri> _yer = new();
    private double[] _satir = Array.Empty<double>();

    protected override Size MeasureOverride(Size kullanilabilir)
    {
        // Genişlik sonsuzsa 1200 sayılır.
        double g = double.IsInfinity(kullanilabilir.Width) ? 1200 : kullanilabilir.Width;
        // Column count is fixed here and reused by Hucre during arrange, so measure must run
        // before arrange.
        SutunSayisi = AnaEkranDuzeni.SutunSayisi(g);
        _gorunen = InternalChildren.Cast<UIElement>()
            .Where(c => c.Visibility != Visibility.Collapsed).ToList();
        foreach (UIElement e in InternalChildren)   // gizlilerin onceki boyu yeniden kullanilmasin
            if (e.Visibility == Visibility.Collapsed)
                e.Measure(new Size(0, 0));
        // Placements line up by index with _gorunen, so both lists must come from the same
        // filtered order.
        _yer = AnaEkranDuzeni.Yerlestir(_gorunen.Select(GetBoy).ToList(), SutunSayisi);

        double h = Hucre(g);
        // Row count is the highest row index plus one; with no visible cards the array stays empty
        // and the height is 0.
        _satir = new double[_yer.Count == 0 ? 0 : _yer.Max(x => x.Satir) + 1];
        for (int i = 0; i < _gorunen.Count; i++)
        {
            _gorunen[i].Measure(new Size(KartGenislik(h, _yer[i].Genislik), double.PositiveInfinity));
            _satir[_yer[i].Satir] = Math.Max(_satir[_yer[i].Satir], _gorunen[i].DesiredSize.Height);
        }
        // Gaps are only between rows: 3 rows of 100 with gap 14 give 300 + 28 = 328.
        return new Size(g, _satir.Sum() + Aralik * Math.Max(0, _satir.Length - 1));
    }

    protected override Size ArrangeOverride(Size son)
    {
        // Tek geçiş: satırların üst kenarı önceki satır yüksekliklerinden toplanır,
        // her kart kendi satırının yüksekliğini alır.
        double h = Hucre(son.Width);
        var y = new double[_satir.Length];
        for (int r = 1; r < _satir.Length; r++)
            y[r] = y[r - 1] + _satir[r - 1] + Aralik;

        // Bounded by both lists in case arrange runs with placements left over from a different
        // measure.
        for (int i = 0; i < _gorunen.Count && i < _yer.Count; i++)
        {
            IzgaraYeri yer = _yer[i];
            _gorunen[i].Arrange(new Rect(yer.Sutun * (h + Aralik), y[yer.Satir],
                KartGenislik(h, yer.Genislik), _satir[yer.Satir]));
        }
        return son;
    }
}
