/*
 * A themed modal dialog used in two modes. Ac shows a text or password box and returns the entered
 * string, or null on cancel. Onay hides the input and returns whether the confirm button was
 * pressed. The private constructor builds the whole layout. The confirm button copies the input
 * into _sonuc before setting DialogResult, which closes the window, so the static methods read
 * _sonuc only after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.Core.Ortak;
using WelvoLia.App.Arayuz;

namespace WelvoLia.App.Arayuz;

/// <summary>In-app soru/onay penceresi (WPF MessageBox/InputBox'ın yerini alır).</summary>
public sealed class SorPenceresi : Window
{
    private string? _sonuc;
    private readonly Control _girdi;

    private SorPenceresi(string baslik, string mesaj, string varsayilan, bool parola, bool onayMi,
        string evet, bool tehlike)
    {
        Title = baslik;
        Width = 460; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        var sahip = Application.Current.MainWindow;
        // The main window becomes the owner only when it is visible and is not this dialog. WPF
        // throws when Owner is set to a window that has never been shown. With no owner,
        // CenterOwner has nothing to center on.
        Owner = sahip is not null && sahip.IsVisible && sahip != this ? sahip : null;
        ShowInTaskbar = false;
        SetResourceReference(BackgroundProperty, "Yuzey");
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");

        var yi = new StackPanel { Margin = new Thickness(22) };
        yi.Children.Add(Ui.Metin(baslik, 16, "Metin", FontWeights.SemiBold));
        yi.Children.Add(Ui.Bosluk(8));
        yi.Children.Add(Ui.Metin(mesaj, 13, "Metin2"));
        yi.Children.Add(Ui.Bosluk(14));

        // An input control is created in both modes, but in confirm mode it is never added to the
        // layout.
        if (parola)
            _girdi = new PasswordBox { Password = varsayilan };
        else
            _girdi = new TextBox { Text = varsayilan };
        if (!onayMi) yi.Children.Add(_girdi);

        var tamam = Ui.Dugme(onayMi ? evet : "Tamam", () =>
        {
            _sonuc = _girdi is PasswordBox pb ? pb.Password : ((TextBox)_girdi).Text;
            DialogResult = true;
        }, tehlike ? "TehlikeDugme" : "BirincilDugme");
        // IsDefault and IsCancel map Enter to the confirm button and Esc to "Vazgeç".
        tamam.IsDefault = true;
        var vaz = Ui.Dugme("Vazgeç", () => DialogResult = false);
        vaz.IsCancel = true;
        var butonlar = Ui.Yatay(vaz, tamam);
        butonlar.HorizontalAlignment = HorizontalAlignment.Right;
        butonlar.Margin = new Thickness(0, 18, 0, 0);
        yi.Children.Add(butonlar);
        Content = yi;
        // Focus is set after Loaded because the controls must be in the visual tree before they
        // can take focus.
        Loaded += (_, _) => { if (!onayMi) _girdi.Focus(); else tamam.Focus(); };
    }

    public static string? Ac(string baslik, string mesaj, string varsayilan, bool parola)
    {
        var pencere = new SorPenceresi(baslik, mesaj, varsayilan, parola, onayMi: false, "", false);
        // ShowDialog gives false or null for cancel, Esc or the title-bar close, and all of these
        // return null. Confirming an empty box returns "" instead, so callers can tell an empty
        // answer from a cancel.
        return pencere.ShowDialog() == true ? pencere._sonuc : null;
    }

    public static bool Onay(string baslik, string mesaj, string evet, bool tehlike) =>
        new SorPenceresi(baslik, mesaj, "", false, onayMi: true, evet, tehlike).ShowDialog() == true;
}
