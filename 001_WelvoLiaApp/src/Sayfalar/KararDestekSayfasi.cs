/*
 * Shows the decision-support recommendations as cards. Each card gives the reason and the
 * suggested action, with buttons to open the related record or to record a response. Kur adds the
 * toolbar actions once and wraps _ic in a scroll viewer. Yenile asks the service for
 * recommendations again, builds a new card stack and puts it into _ic. Every response button calls
 * Yenile again after saving, so the list is redrawn. The threshold form reads each saved
 * "karar."-prefixed setting and uses the service default when the setting is missing or can't be
 * parsed.
 */
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Karar destek: önerileri kartlar hâlinde; her birinde gerekçe ve "uygulandı / ertele / uygulanmayacak".</summary>
public sealed class KararDestekSayfasi : Sayfa
{
    /// <summary>
    /// Kur wraps this host in the ScrollViewer once, and Yenile only swaps its Content, so the
    /// scroller itself is never rebuilt.
    /// </summary>
    private readonly ContentControl _ic = new();

    public KararDestekSayfasi() : base("Karar destek",
        "Kayıtlarınızdan çıkan \"ne yapmalı\" önerileri: nakit, risk, fiyat, kârlılık, stok, kapasite, tedarikçi, makine. Gerekçe rakamlarıyla yazılır; program kendiliğinden işlem yapmaz.")
    { }

    /// <summary>
    /// Each read builds a new service from Db and O, so no service state carries over between
    /// calls.
    /// </summary>
    private KararDestekServisi S => new(Db, O);

    protected override void Kur()
    {
        // The threshold editor is offered only with the "ayar.yonet" permission, while the
        // decision history is offered to everyone.
        if (O.Var("ayar.yonet")) Eylem("Eşikler", EsikFormu);
        Eylem("Karar geçmişi", () =>
        {
            var t = new Tablo().Kolon<KararKaydi>("Zaman", x => x.Zaman, KolonTuru.TarihSaat)
                .Kolon<KararKaydi>("Öneri", x => x.Baslik, KolonTuru.Metin, 2.4)
                .Kolon<KararKaydi>("Karar", x => x.Karar, KolonTuru.Rozet)
                .Kolon<KararKaydi>("Not", x => x.Not, KolonTuru.Metin, 1.6)
                .Kolon<KararKaydi>("Kişi", x => x.Kullanici);
            t.Doldur(S.Gecmis()); PanelGenislik = 900;
            PanelAc("Karar geçmişi", t.Grid);
        });
        Icerik(new ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = _ic });
    }

    public override void Yenile()
    {
        var d = new StackPanel();
        var oneriler = S.Oneriler();
        if (oneriler.Count == 0) d.Children.Add(Ui.Uyari("Şu an öneri yok. Eşikleri \"Eşikler\" düğmesinden değiştirebilirsiniz.", "olumlu"));
        foreach (var o in oneriler)
        {
            var bl = new StackPanel();
            // Priority 1 gets the "ACİL · " prefix and the "Uyari" style, 2 gets no prefix, and
            // any other value gets "Bilgi · ". For example, Oncelik 3 with Alan "Stok" shows
            // "Bilgi · Stok: " plus the title.
            bl.Children.Add(Ui.Metin((o.Oncelik == 1 ? "ACİL · " : o.Oncelik == 2 ? "" : "Bilgi · ") + o.Alan + ": " + o.Baslik, 14, o.Oncelik == 1 ? "Uyari" : "Metin", System.Windows.FontWeights.SemiBold));
            bl.Children.Add(Ui.Metin("Neden: " + o.Gerekce, 12.5, "Metin2"));
            bl.Children.Add(Ui.Metin("Öneri: " + o.Eylem, 12.5, "Metin"));
            var alt = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            alt.Children.Add(Ui.Dugme("Aç", () => AnaPencere.Git(o.Ekran, o.KayitId)));
            // The "Aç" button is always added, but the three response buttons appear only when the
            // license is writable.
            if (O.Lisans.Yazilabilir)
            {
                // If the note prompt is cancelled it returns null, and the "uygulandi" response is
                // still saved with an empty note.
                alt.Children.Add(Ui.Dugme("Uygulandı", () => { S.Yanitla(o, "uygulandi", Ui.Sor("Uygulandı", "Not (isteğe bağlı):", "") ?? ""); Yenile(); }));
                alt.Children.Add(Ui.Dugme("7 gün ertele", () => { S.Yanitla(o, "ertelendi", "", 7); Yenile(); }));
                // Unlike "Uygulandı", a cancelled prompt saves nothing here. Any non-null answer,
                // even an empty one, is recorded.
                alt.Children.Add(Ui.Dugme("Uygulanmayacak", () => { if (Ui.Sor("Uygulanmayacak","Neden? (sonraki öneriler için kayda geçer)", "") is { } n) { S.Yanitla(o, "reddedildi", n); Yenile(); } }));
            }
            bl.Children.Add(alt);
            d.Children.Add(Ui.Kart(bl));
            d.Children.Add(Ui.Bosluk(10));
        }
        _ic.Content = d;
    }

    private void EsikFormu()
    {
        var f = new Form();
        foreach (var (a, baslik, varsayilan) in KararDestekServisi.Esikler)
            f.Miktar(a, baslik, decimal.TryParse(Db.AyarAl("karar." + a, ""),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : varsayilan, true);
        FormPaneli("Karar destek eşikleri", f, () =>
        {
            // Every threshold in the list is written back, changed or not.
            foreach (var (a, _, _) in KararDestekServisi.Esikler) S.EsikYaz(a, f.Miktar(a));
            Bildirim.Goster("Kaydedildi.");
            return true;
        }, "Kaydet");
    }
}
