/*
 * Three list pages build their controls once in Kur and reload their data in Yenile. The
 * installments page fills a grid from KursServisi. The announcements page rebuilds one card per
 * announcement on every refresh. The knowledge-base page filters its grid by the search box and
 * opens the chosen article in a side panel. The last two create a new PersonelIcServisi on each
 * access to S, and only editors (Yayinci or Yazar) get the add, edit and read-count controls.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Servisler;

namespace WelvoLia.App.Sayfalar;

// Kurs · Taksitler
public sealed class KursTaksitlerSayfasi : Sayfa
{
    /// <summary>
    /// Columns are declared once in Kur; each Yenile replaces the rows wholesale.
    /// </summary>
    private readonly Tablo _t = new();

    public KursTaksitlerSayfasi() : base("Taksitler", "Vadesi geçen ve yaklaşan ödenmemiş kurs taksitleri. Geciken taksit için bir kez bildirim düşer.") { }

    protected override void Kur()
    {
        // Only the due-date cell is tinted, and only for overdue rows: GecikmeGun 3 gets the tint,
        // while 0 (due today or upcoming) returns null and keeps the default.
        _t.Kolon<TaksitSatir>("Vade", x => x.Taksit.Vade, KolonTuru.Tarih, renk: x => x.GecikmeGun > 0 ? "#33EF5F57" : null)
          .Kolon<TaksitSatir>("Gecikme (gün)", x => x.GecikmeGun, KolonTuru.Sayi)
          .Kolon<TaksitSatir>("Öğrenci", x => x.Ogrenci, KolonTuru.Metin, 1.6)
          .Kolon<TaksitSatir>("Ödeyen", x => x.Odeyen, KolonTuru.Metin, 1.6)
          .Kolon<TaksitSatir>("Grup", x => x.Grup, KolonTuru.Metin, 1.4)
          .Kolon<TaksitSatir>("Taksit", x => x.Taksit.Sira, KolonTuru.Sayi)
          .Kolon<TaksitSatir>("Tutar", x => x.Taksit.TutarKurus, KolonTuru.Para)
          .Kolon<TaksitSatir>("Kayıt", x => x.No, KolonTuru.Metin);
        Icerik(ListeDuzeni(_t));
    }

    /// <summary>
    /// A new service is built on every refresh, so each call reads current data and carries no
    /// cached state.
    /// </summary>
    public override void Yenile() => _t.Doldur(new KursServisi(Db, O).Vadeler(30));
}

// Personel · Duyurular / Bilgi bankası
public sealed class DuyurularSayfasi : Sayfa
{
    private readonly System.Windows.Controls.ContentControl _ic = new();
    /// <summary>
    /// Its checked state is passed to Duyurular on each refresh, but it is placed in the layout and
    /// wired to a click handler only for editors.
    /// </summary>
    private readonly CheckBox _hepsi = new() { Content = "Süresi geçenler ve pasifler dahil" };

    public DuyurularSayfasi() : base("Duyurular", "Firma içi duyurular. \"Okudum\" onayı istenen duyurular okununca kayda geçer; yetkili kimin okumadığını görür.") { }

    /// <summary>
    /// Each access to S creates a new service instance, so one Yenile may use several instances.
    /// </summary>
    private PersonelIcServisi S => new(Db, O);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so kullanici.yonet alone is enough, while personel.yaz
    /// counts only when the personel module is open.
    /// </summary>
    private bool Yayinci => O.ModulAcik("personel") && O.Var("personel.yaz") || O.Var("kullanici.yonet");

    protected override void Kur()
    {
        // Non-editors get no add action and no click handler, and an empty Border takes the
        // checkbox's place in the layout.
        if (Yayinci)
        {
            Eylem("+ Duyuru", () => Formu(new Duyuru { Aktif = true }), "BirincilDugme", "Yeni duyuru (Ctrl+N)");
            _hepsi.Click += (_, _) => Ui.Guvenli(Yenile);
        }
        Icerik(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Ui.Dikey(Yayinci ? _hepsi : new Border(), Ui.Bosluk(6), _ic),
        });
    }

    public override void Yeni()
    {
        // Carries the same guard as the toolbar action, so the keyboard shortcut cannot bypass it.
        if (Yayinci) Formu(new Duyuru { Aktif = true });
    }

    /// <summary>
    /// The whole card list is rebuilt and swapped into _ic, so no card keeps state between
    /// refreshes.
    /// </summary>
    public override void Yenile()
    {
        var panel = new StackPanel();
        // IsChecked is a nullable bool, so an unchecked or indeterminate box both mean false.
        var liste = S.Duyurular(_hepsi.IsChecked == true);
        if (liste.Count == 0) panel.Children.Add(Ui.Uyari("Duyuru yok.", "bilgi"));
        foreach (var x in liste)
        {
            var kart = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            // The OKUNMADI suffix and warning style appear only when a confirmation is required
            // and the current user has not read it; unread items without confirmation look like
            // read ones.
            kart.Children.Add(Ui.Metin(x.Duyuru.Baslik + (x.Duyuru.OnayGerekli && !x.Okudum ? "  · OKUNMADI" : ""),
                15, x.Duyuru.OnayGerekli && !x.Okudum ? "Uyari" : "Metin", FontWeights.SemiBold, true));
            // The department and end-date parts are added only when set; an empty Departman string
            // means none.
            kart.Children.Add(Ui.Metin($"{x.Duyuru.Zaman:dd.MM.yyyy HH:mm} · {x.Duyuru.Yayinlayan}" +
                (x.Duyuru.Departman != "" ? " · " + x.Duyuru.Departman : "") +
                (x.Duyuru.Bitis is { } b ? " · " + Tarih.Yaz(b) + " tarihine kadar" : ""), 11.5, "Metin3", null, true));
            kart.Children.Add(Ui.Metin(x.Duyuru.Metin, 13, "Metin2", null, true));
            var alt = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Copied into a local variable so the button lambda captures this card's id, not the
            // loop variable.
            var id = x.Duyuru.Id;
            if (!x.Okudum) alt.Children.Add(Ui.Dugme(x.Duyuru.OnayGerekli ? "Okudum, anladım" : "Okundu",
                () => { S.Okudum(id); Yenile(); AnaPencere.Mevcut?.BildirimSay(); }, x.Duyuru.OnayGerekli ? "BirincilDugme" : ""));
            if (Yayinci)
            {
                // Read counts are shown only to editors, for example "Okuyan 4/9".
                alt.Children.Add(Ui.Metin($"   Okuyan {x.Okuyan}/{x.Hedef}", 12, "Metin3", null, true));
                if (x.Okumayanlar.Count > 0)
                    alt.Children.Add(Ui.Dugme("Okumayanlar", () => Ui.Onayla("Okumayanlar", string.Join("\n", x.Okumayanlar), "Tamam", false)));
                alt.Children.Add(Ui.Dugme("Düzenle", () => Formu(x.Duyuru)));
            }
            kart.Children.Add(alt);
            panel.Children.Add(kart);
        }
        _ic.Content = panel;
    }

    private void Formu(Duyuru d)
    {
        // The first ToList runs the distinct, sorted department query in the database; the Secenek
        // objects are then built in memory.
        var departmanlar = Db.Personeller.AsNoTracking().Where(x => x.Departman != "")
            .Select(x => x.Departman).Distinct().OrderBy(x => x).ToList()
            .Select(x => new Secenek(x, x)).ToList();
        var f = new Form()
            .Metin("baslik", "Başlık", d.Baslik, true)
            .CokSatir("metin", "Metin", d.Metin)
            .Onay("onay", "\"Okudum\" onayı iste", d.OnayGerekli)
            .Secim("dep", "Departman (boş = herkes)", departmanlar, d.Departman == "" ? null : d.Departman, false, true)
            .Tarih("bitis", "Yayın bitişi", d.Bitis, false)
            .Onay("aktif", "Yayında", d.Aktif);
        FormPaneli(d.Id == 0 ? "Yeni duyuru" : "Duyuruyu düzenle", f, () =>
        {
            // A new Duyuru is built carrying the original Id, so Id 0 stands for a new record.
            S.DuyuruYayinla(new Duyuru
            {
                Id = d.Id,
                Baslik = f.Metin("baslik"),
                Metin = f.Metin("metin"),
                OnayGerekli = f.Onay("onay"),
                Departman = f.SeciliMetin("dep"),
                Bitis = f.Tarih("bitis"),
                Aktif = f.Onay("aktif"),
            });
            Bildirim.Goster("Yayınlandı.", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet");
    }
}

// Personel · Bilgi bankası
public sealed class BilgiBankasiSayfasi : Sayfa
{
    private readonly TextBox _ara = new() { Width = 300 };
    private readonly Tablo _t = new();

    public BilgiBankasiSayfasi() : base("Bilgi bankası", "Firma içi nasıl yapılır notları, prosedürler ve teknik bilgiler. Herkes okur; personel yetkilisi yazar.") { }

    private PersonelIcServisi S => new(Db, O);
    /// <summary>
    /// Uses the same precedence as Yayinci on the announcements page.
    /// </summary>
    private bool Yazar => O.ModulAcik("personel") && O.Var("personel.yaz") || O.Var("kullanici.yonet");

    protected override void Kur()
    {
        Ui.AutomationAdi(_ara, "Bilgi bankasında ara");
        // Every keystroke triggers a full reload with the current search text.
        _ara.TextChanged += (_, _) => Ui.Guvenli(Yenile);
        _t.Kolon<BilgiMakale>("Başlık", x => x.Baslik, KolonTuru.Metin, 2.4)
          .Kolon<BilgiMakale>("Kategori", x => x.Kategori, KolonTuru.Metin)
          .Kolon<BilgiMakale>("Güncelleme", x => x.Guncelleme, KolonTuru.TarihSaat)
          .Kolon<BilgiMakale>("Sürüm", x => x.Surum, KolonTuru.Sayi, 0.5);
        // The cast assumes the grid holds only BilgiMakale rows, which Yenile ensures.
        _t.Acildi += o => Oku((BilgiMakale)o);
        if (Yazar) Eylem("+ Makale", () => Formu(new BilgiMakale { Aktif = true }), "BirincilDugme");
        Icerik(Ui.Dikey(
            new WrapPanel { Children = { Ui.Metin("Ara:", 12, "Metin3", null, true), _ara } },
            Ui.Bosluk(8),
            _t.Grid));
    }

    public override void Yeni()
    {
        if (Yazar) Formu(new BilgiMakale { Aktif = true });
    }

    public override void Yenile() => _t.Doldur(S.Makaleler(_ara.Text));

    private void Oku(BilgiMakale m)
    {
        var kut = Ui.Dikey(
            Ui.Metin($"{m.Kategori} · sürüm {m.Surum} · {m.Guncelleyen} {m.Guncelleme:dd.MM.yyyy}", 11.5, "Metin3", null, true),
            Ui.Bosluk(6),
            new TextBox { Text = m.Metin, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = null },
            m.Etiketler != "" ? Ui.Metin("Etiketler: " + m.Etiketler, 11.5, "Metin3", null, true) : new Border());
        // The width is set before PanelAc so the panel opens at that width.
        PanelGenislik = 760;
        // Only writers get the edit button; everyone else sees the panel without actions.
        PanelAc(m.Baslik, kut, Yazar ? [Ui.Dugme("Düzenle", () => Formu(m))] : []);
    }

    private void Formu(BilgiMakale m)
    {
        var f = new Form().Metin("baslik", "Başlık", m.Baslik, true).Metin("kat", "Kategori", m.Kategori).Metin("etiket", "Etiketler (virgüllü)", m.Etiketler)
            .CokSatir("metin", "Metin", m.Metin).Onay("aktif", "Yayında", m.Aktif);
        FormPaneli(m.Id == 0 ? "Yeni makale" : m.Baslik, f, () =>
        {
            var kayit = S.MakaleKaydet(new BilgiMakale
            {
                Id = m.Id,
                Baslik = f.Metin("baslik"),
                Kategori = f.Metin("kat"),
                Etiketler = f.Metin("etiket"),
                Metin = f.Metin("metin"),
                Aktif = f.Onay("aktif"),
            });
            // The version number comes from the record returned by MakaleKaydet, not from the
            // form.
            Bildirim.Goster($"Kaydedildi (sürüm {kayit.Surum}).", BildirimTuru.Olumlu); return true;
        }, "Kaydet");
        // Called only for new articles, and only after the form panel has been opened.
        if (m.Id == 0) TaslakKullan(f, "makale");
    }
}
