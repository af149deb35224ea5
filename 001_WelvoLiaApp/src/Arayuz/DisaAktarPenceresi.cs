using System.IO;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.Core.Cikti;

namespace WelvoLia.App.Arayuz;

/// <summary>Dışa aktarma: biçim, (listede) kapsam ve dosya seçilir; dosyayı CiktiServisi üretir.</summary>
public sealed class DisaAktarPenceresi : Window
{
    private readonly DisaKaynak _k;
    private readonly ComboBox _bicim;
    private readonly List<(RadioButton Dugme, DisaKapsam Kapsam)> _kapsam = [];

    private DisaAktarPenceresi(DisaKaynak k)
    {
        _k = k;
        Title = "Dışa aktar";
        Width = 460; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        var sahip = Application.Current.MainWindow;
        Owner = sahip is not null && sahip.IsVisible && sahip != this ? sahip : null;
        ShowInTaskbar = false;
        SetResourceReference(BackgroundProperty, "Yuzey");
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");

        var yi = new StackPanel { Margin = new Thickness(22) };
        yi.Children.Add(Ui.Metin("Dışa aktar: " + k.Baslik, 16, "Metin", FontWeights.SemiBold));
        yi.Children.Add(Ui.Bosluk(14));
        yi.Children.Add(Ui.Stil("Biçim", "Etiket"));
        _bicim = new ComboBox
        {
            ItemsSource = Enum.GetValues<CiktiBicimi>().Select(b => new Secenek(b, CiktiBicimleri.Ad(b))).ToList(),
        };
        _bicim.SelectedIndex = Array.IndexOf(Enum.GetValues<CiktiBicimi>(), k.Varsayilan);
        Ui.AutomationAdi(_bicim, "Biçim");
        yi.Children.Add(_bicim);
        // Kapsam yalnız listelerde sorulur; seçili satır yoksa "Seçili kayıtlar" kapalıdır.
        if (k.Liste is not null)
        {
            yi.Children.Add(Ui.Bosluk(12));
            yi.Children.Add(Ui.Stil("Kapsam", "Etiket"));
            foreach (var kapsam in Enum.GetValues<DisaKapsam>())
            {
                var ad = CiktiBicimleri.KapsamAd(kapsam) + (kapsam == DisaKapsam.Secililer ? $" ({k.SeciliSayisi})" : "");
                var r = new RadioButton
                {
                    Content = ad, GroupName = "kapsam", Margin = new Thickness(0, 3, 0, 3),
                    IsChecked = kapsam == DisaKapsam.Gorunen,
                    IsEnabled = kapsam != DisaKapsam.Secililer || k.SeciliSayisi > 0,
                };
                _kapsam.Add((r, kapsam));
                yi.Children.Add(r);
            }
        }

        var kaydet = Ui.Dugme("Kaydet…", () => { if (Kaydet()) DialogResult = true; }, "BirincilDugme");
        kaydet.IsDefault = true;
        var vaz = Ui.Dugme("Vazgeç", () => DialogResult = false);
        vaz.IsCancel = true;
        var butonlar = Ui.Yatay(vaz, kaydet);
        butonlar.HorizontalAlignment = HorizontalAlignment.Right;
        butonlar.Margin = new Thickness(0, 18, 0, 0);
        yi.Children.Add(butonlar);
        Content = yi;
    }

    public static void Ac(DisaKaynak k) => new DisaAktarPenceresi(k).ShowDialog();

    /// <summary>Dosya seçilip yazıldıysa true.</summary>
    private bool Kaydet()
    {
        var bicim = (CiktiBicimi)((Secenek)_bicim.SelectedItem).Deger;
        var kapsam = _kapsam.FirstOrDefault(x => x.Dugme.IsChecked == true).Kapsam;
        var d = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Sayfa.Dosyaadi(_k.Baslik) + "." + CiktiBicimleri.Uzanti(bicim),
            Filter = CiktiBicimleri.Suzgec(bicim),
        };
        if (d.ShowDialog(this) != true) return false;
        var u = Hizmetler.Uygulama.Mevcut;
        var model = _k.Belge?.Invoke() ?? CiktiModeli.Rapor(_k.Liste!(kapsam));
        var bayt = new CiktiServisi(u.Db, u.O).Uret(model, bicim, _k.Liste is null ? "" : CiktiBicimleri.KapsamAd(kapsam));
        File.WriteAllBytes(d.FileName, bayt);
        Bildirim.Goster("Kaydedildi: " + Path.GetFileName(d.FileName), BildirimTuru.Olumlu);
        return true;
    }
}
