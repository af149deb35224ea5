/*
 * Estimates the cost of a chosen tender: for each schedule item it shows a unit price and an
 * amount, and sums them into a total shown below the table. Yenile reloads the tender list and
 * keeps the earlier choice where it can. Each change of selection refills the table through
 * Doldur, which gets its rows, total and missing-price count from PozServisi.YmSatirlari. Doldurt
 * writes unit prices from a chosen price source across the tender. Opening a row calls Duzenle,
 * which lets a user with write rights set that one item's price by hand.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;


namespace WelvoLia.App.Sayfalar;


/// Yaklaşık maliyet: seçilen ihalenin cetvel kalemleri için poz kaynağından gelen (veya elle
/// girilen) birim fiyat × cetvel miktarı. Teklif fiyatlarına dokunmaz.
public sealed class YaklasikMaliyetSayfasi : Sayfa
{
    /// <summary>
    /// Rows are (item, estimate or null, amount or null) tuples, and the columns read them by Item1
    /// to Item3.
    /// </summary>
    private readonly Tablo _t = new();
    private readonly ComboBox _ihale = new() { Width = 320 };
    private readonly TextBlock _toplam = Ui.Metin("", 14, "Metin", FontWeights.SemiBold, false);

    public YaklasikMaliyetSayfasi()
        : base("Yaklaşık maliyet", "İdare bakışıyla kontrol amaçlı hesap: seçtiğiniz poz kaynağının birim fiyatları × cetvel miktarları. Teklif fiyatlarına dokunmaz.")
    { }

    /// <summary>
    /// A new PozServisi is built on every access, bound to the current Db and O.
    /// </summary>
    private PozServisi P => new(Db, O);

    /// <summary>
    /// Null when nothing is selected or when the selected option's Deger is not an int.
    /// </summary>
    private int? IhaleId => (_ihale.SelectedItem as Secenek)?.Deger as int?;

    protected override void Kur()
    {
        // The unit-price cell gets a tinted background only when the row has no estimate.
        _t.Kolon<(IhaleKalem, YaklasikMaliyet, long?)>("Poz no", x => x.Item1.PozNo, KolonTuru.Metin, 1, null)
          .Kolon<(IhaleKalem, YaklasikMaliyet, long?)>("Açıklama", x => x.Item1.Aciklama, KolonTuru.Metin, 2.6, null)
          .Kolon<(IhaleKalem, YaklasikMaliyet, long?)>("Miktar", x => x.Item1.Miktar, KolonTuru.Miktar, 1, null)
          .Kolon<(IhaleKalem, YaklasikMaliyet, long?)>("Birim", x => x.Item1.Birim, KolonTuru.Metin, 0.5, null)
          .Kolon<(IhaleKalem, YaklasikMaliyet, long?)>("Birim fiyat", x => x.Item2?.BirimFiyatKurus, KolonTuru.Para, 1,
              x => x.Item2 != null ? null : "#22F0B42F")
          .Kolon<(IhaleKalem, YaklasikMaliyet, long?)>("Tutar", x => x.Item3, KolonTuru.Para, 1, null)
          .Kolon<(IhaleKalem, YaklasikMaliyet, long?)>("Kaynak", x => x.Item2?.Kaynak, KolonTuru.Metin, 1.3, null);
        // The cast assumes every table row is the tuple type declared for the columns.
        _t.Acildi += o => Duzenle((((IhaleKalem, YaklasikMaliyet, long?))o).Item1);
        // Yenile assigns SelectedItem, which also raises this event, so one refresh can fill the
        // table twice.
        _ihale.SelectionChanged += (_, _) => Ui.Guvenli(Doldur);

        if (Yazabilir("ihale", "ihale.fiyat"))
            Eylem("Poz kaynağından doldur", Doldurt, "BirincilDugme", "");
        // The export subtitle reuses the total text, so it shows the figures from the last fill.
        DisaAktarEylemleri((DisaKapsam k) => _t.RaporTablosu("Yaklaşık maliyet", (_ihale.SelectedItem as Secenek)?.Ad + " · " + _toplam.Text, k), _t);

        var c = new DockPanel();
        // Bottom docking is set before the table is added, so the table takes the remaining space.
        DockPanel.SetDock(_toplam, Dock.Bottom);
        _toplam.Margin = new Thickness(0, 8, 0, 0);
        c.Children.Add(_toplam);
        c.Children.Add(ListeDuzeni(_t, new UIElement[] { _ihale }));
        Icerik(c);
    }

    public override void Yenile()
    {
        var b = new IhaleServisi(Db, O).Liste().Select(i => new Secenek(i.Id, i.No + " · " + i.Ad)).ToList();
        // Captured before ItemsSource is replaced, because replacing it can reset the selection.
        var once = IhaleId;
        _ihale.ItemsSource = b;
        // If the earlier id, say 7, is still listed it stays selected; otherwise the first tender
        // is chosen, or null when the list is empty.
        _ihale.SelectedItem = b.FirstOrDefault(x => Equals(x.Deger, once)) ?? b.FirstOrDefault();
        Doldur();
    }

    private void Doldur()
    {
        if (IhaleId is not int a)
        {
            _t.Doldur(Array.Empty<object>());
            _toplam.Text = "";
            return;
        }
        // With eksik = 3, the total line ends with "3 kalemin fiyatı yok".
        var (satirlar, toplam, eksik) = P.YmSatirlari(a);
        _t.Doldur(satirlar);
        _toplam.Text = "Toplam (KDV hariç): " + Para.Yaz(toplam) + (eksik > 0 ? $"  ·  {eksik} kalemin fiyatı yok" : "");
    }

    private void Doldurt()
    {
        if (IhaleId is not int id) return;
        var b = P.Kaynaklar();
        if (b.Count == 0)
            throw new IsKuraliHatasi("Poz kütüphanesinde kaynak yok.");
        var f = new Form().Secim("kaynak", "Poz kaynağı",
            b.Select(k => new Secenek(k.Id, $"{k.Kurum} · {k.Ad} ({k.Yil})")), b[0].Id, true, false, "", false, false);
        FormPaneli("Yaklaşık maliyeti doldur", f, () =>
        {
            // Returns the number of items written, which the notice then reports.
            int a = P.YaklasikMaliyetDoldur(id, f.SeciliId("kaynak").Value);
            Bildirim.Goster($"{a} kalemin yaklaşık maliyet fiyatı yazıldı.", BildirimTuru.Olumlu);
            return true;
        }, "Doldur", null,
        Ui.Metin("Pozu eşleşen kalemlere kaynağın birim fiyatı yazılır; eşleşmeyenler boş kalır. Elle girilmiş fiyatların üzerine yazılır.", 11.5, "Metin3", null, true),
        Array.Empty<Button>());
    }

    private void Duzenle(IhaleKalem k)
    {
        // Without write rights or a selected tender, opening a row does nothing.
        if (!Yazabilir("ihale", "ihale.fiyat") || IhaleId is not int id) return;
        var f = new Form().SaltOkunur("Kalem", k.PozNo + " " + k.Aciklama, true)
            .Para("fiyat", "Yaklaşık maliyet birim fiyatı", null, true, "TL");
        FormPaneli("Yaklaşık maliyet", f, () =>
        {
            P.YaklasikMaliyetYaz(id, k.Id, f.Para("fiyat"));
            return true;
        }, "Kaydet", null, null, Array.Empty<Button>());
    }
}
