/*
 * Shows the current user's own finance account by asking PersonelFinansServisi.KendiPersonelId for
 * a personnel id. When there is no id it shows an info warning. Otherwise it shows the panel and
 * buttons from PersonelHesapPaneli.Yerinde in a scrolling view.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;

namespace WelvoLia.App.Sayfalar;

public sealed class HesabimSayfasi : Sayfa
{
    public HesabimSayfasi() : base("Hesabım", "Avanslarınız, masraflarınız ve ödemeleriniz. Yalnız size ait bilgiler görünür.") { }
    protected override void Kur() { }
    public override void Yenile()
    {
        var pid = new PersonelFinansServisi(Db, O).KendiPersonelId();
        // A null id ends the refresh after the warning, so no panel is built.
        if (pid is not int id)
        { Icerik(Ui.Uyari("Kullanıcınız bir personel kaydına bağlı değil. Firma yöneticisi Personel › Düzenle › \"Bağlı kullanıcı\" alanından bağlayabilir.", "bilgi")); return; }
        var (panel, butonlar) = PersonelHesapPaneli.Yerinde(this, id);
        var alt = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        foreach (var b in butonlar) { b.Margin = new System.Windows.Thickness(0, 0, 8, 6); alt.Children.Add(b); }
        Icerik(new System.Windows.Controls.ScrollViewer { Content = Ui.Dikey(panel, alt), VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
    }
}
