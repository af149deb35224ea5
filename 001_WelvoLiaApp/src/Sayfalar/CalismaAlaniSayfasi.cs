/*
 * Builds the entry page for one work area, identified by the area key, inside a vertical
 * ScrollViewer. Kur only places the root panel into the page. Yenile empties that panel and
 * refills it on every call, top to bottom: up to six action buttons, then a summary strip of cards
 * and lists, then screen tiles grouped by level. The set of screen keys that the main window
 * reports as open is computed once per refresh. Every section is filtered against it. The static
 * builders Serit, Liste and Karo return standalone elements whose clicks navigate through
 * AnaPencere.Git.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Servisler;
namespace WelvoLia.App.Sayfalar;

/// <summary>Tek bir alanın giriş ekranı — "bu alanda ne yapacaksın?" Alanın işleri, özet kartları
/// ve listeleri, ekran karoları tek yerde toplanır. "Gelişmiş ayarlar ve tanımlar" altında kalanlar
/// yine de aşağıda durur.</summary>
public sealed class CalismaAlaniSayfasi : Sayfa
{
    /// <summary>
    /// Created once and reused. Yenile clears it before rebuilding, so repeated refreshes do not
    /// stack duplicate content.
    /// </summary>
    private readonly StackPanel _kok = new();

    public string AlanAnahtari { get; }
    /// <summary>
    /// When set, Yenile looks the area up here instead of in the main window's shell.
    /// </summary>
    public Kabuk? Kabuk { get; set; }

    private static Kabuk Mevcut => AnaPencere.Mevcut?.KabukDurum!;
    /// <summary>
    /// Falls back to KabukDuzeni.Hedef when there is no current shell or the shell has no area for
    /// this key. The same fallback applies to Alt.
    /// </summary>
    private static string Ad(string a) => Mevcut?.Alan(a)?.Hedef!.Ad ?? KabukDuzeni.Hedef(a).Ad;
    private static string Alt(string a) => Mevcut?.Alan(a)?.Hedef!.AltBaslik ?? KabukDuzeni.Hedef(a).AltBaslik;
    private static readonly System.Windows.Media.FontFamily Ikon = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public CalismaAlaniSayfasi(string alanAnahtari) : base(Ad(alanAnahtari), Alt(alanAnahtari)) => AlanAnahtari = alanAnahtari;

    protected override void Kur()
    {
        var dis = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto , HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        dis.Content = _kok;

        Icerik(dis);
    }

    public override void Yenile()
    {
        _kok.Children.Clear();
        var ap = AnaPencere.Mevcut;
        var alan = (Kabuk ?? Mevcut)?.Alan(AlanAnahtari);
        // A missing main window and an unknown area both end here: only this notice is shown and
        // the later sections are skipped.
        if (ap is null || alan is null) { _kok.Children.Add(Ui.Uyari("Bu çalışma alanında açabileceğiniz ekran yok.", "bilgi")); return; }

        // Keys of this area's screens that EkranAcik accepts. A HashSet because every later
        // section filters with Contains.
        var ekranlar = alan.Ekranlar.Select(e => e.Anahtar).Where(ap.EkranAcik).ToHashSet();
        var islemler = ap.KullanilabilirIslemler().Where(i => ekranlar.Contains(i.Ekran)).ToList();
        if (islemler.Count > 0)
        {
            // Bu alanın işleri — ilki birincil düğme olarak.
            var i1 = new WrapPanel { Margin = new Thickness(0, 0, 0, 18) };
            // The first button gets the primary style and keeps its default icon colour. Each
            // later button tints its icon with the Vurgu resource.
            var ilk = true;
            foreach (var i in islemler.Take(6))
            {
                var d = new StackPanel { Orientation = Orientation.Horizontal };
                var sim = new TextBlock { Text = i.Simge, FontFamily = Ikon, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                if (!ilk) sim.SetResourceReference(TextBlock.ForegroundProperty, "Vurgu");
                d.Children.Add(sim);
                d.Children.Add(new TextBlock { Text = i.Ad, VerticalAlignment = VerticalAlignment.Center });
                var ii = i;
                // The empty text is replaced right away by the icon-plus-label panel. Because the
                // content is not plain text, the automation name is set separately below.
                var btn = Ui.Dugme("", () => ap.IslemCalistir(ii), ilk ? "BirincilDugme" : "");
                btn.Content = d;
                btn.Margin = new Thickness(0, 0, 8, 8);
                btn.Padding = new Thickness(14, 8, 16, 8);
                Ui.AutomationAdi(btn, i.Ad);
                i1.Children.Add(btn);
                ilk = false;
            }
            _kok.Children.Add(i1);
        }

        // ÖZET — tek bakışta bu alanın kartları ve listeleri.
        try
        {
            // The dashboard is rebuilt on every refresh. An exception anywhere in the summary is
            // logged, and the tile sections below are still built.
            var db = new DashboardServisi(Db, O).Olustur();
            var kartlar = db.Kartlar.Where(k => ekranlar.Contains(k.Hedef)).Take(6).ToList();
            // The strip appears only if at least one card is non-zero. Once shown, it includes all
            // of the selected cards, zero-valued ones too.
            if (kartlar.Where(k => !Sifir(k.Deger)).ToList().Count > 0)
            {
                var serit = Serit(kartlar);
                serit.Margin = new Thickness(0, 0, 0, 18);
                _kok.Children.Add(serit);
            }
            // Empty lists are dropped, and at most four of the remaining lists are shown.
            var listeler = db.Listeler.Where(l => ekranlar.Contains(l.Hedef) && l.Satirlar.Count > 0).ToList();
            if (listeler.Count > 0)
            {
                var izg = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
                foreach (var l in listeler.Take(4)) izg.Children.Add(Liste(l));
                _kok.Children.Add(izg);
            }
        }
        catch (System.Exception hata) { Gunluk.Yaz("alan özeti: " + hata.Message); }

        // EKRANLAR — seviyeye göre: öncelikli, takip, gelişmiş.
        var ana = alan.Ekranlar.Where(e => e.Seviye == 1 && ekranlar.Contains(e.Anahtar)).ToList();
        var tali = alan.Ekranlar.Where(e => e.Seviye == 2 && ekranlar.Contains(e.Anahtar)).ToList();
        var gelis = alan.Ekranlar.Where(e => e.Seviye == 3 && ekranlar.Contains(e.Anahtar)).ToList();

        if (ana.Count > 0)
        {
            _kok.Children.Add(Ui.Stil("Bu alanda", "BolumBaslik"));
            var g = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            // Only level-1 tiles use the large size, which also shows the description.
            foreach (var e in ana) g.Children.Add(Karo(e.Anahtar, true));
            _kok.Children.Add(g);
        }
        if (tali.Count > 0)
        {
            _kok.Children.Add(Ui.Stil("Araçlar ve takip", "BolumBaslik"));
            var g = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            foreach (var e in tali) g.Children.Add(Karo(e.Anahtar));
            _kok.Children.Add(g);
        }
        if (gelis.Count > 0)
        {
            var g = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var e in gelis) g.Children.Add(Karo(e.Anahtar));
            // An Expander starts collapsed, so level-3 tiles stay hidden until opened. The header
            // shows how many there are.
            var kap = new Expander { Header = new TextBlock { Text = $"Gelişmiş ayarlar ve tanımlar  ({gelis.Count})", Margin = new Thickness(8, 0, 0, 0) }, Content = g, Margin = new Thickness(0, 4, 0, 0) };
            Ui.AutomationAdi(kap, "Gelişmiş ayarlar ve tanımlar");
            _kok.Children.Add(kap);
        }
        Gecis.Gir(_kok);
    }

    // === ÖZET BLOKLARI ===
    /// <summary>Boş veya sıfır değeri olan kart.</summary>
    private static bool Sifir(string d)
    {
        // Ondalık/binlik ayraçlarını da saymasın diye yalnız rakamlara bakılır.
        var sayilar = new string(d.Where(char.IsDigit).ToArray());
        // Only digits are compared. "0,00" becomes "000" and counts as zero, "—" has no digits and
        // counts as zero, and "1.250" becomes "1250" and does not.
        return sayilar.Length == 0 || sayilar.All(ch => ch == '0');
    }

    /// <summary>Seçilen kartlar — yazı rengi kartın tonuna göre seçilir.</summary>
    private static Border Serit(List<DashboardKart> kartlar)
    {
        // Max keeps the column count at least 1 for an empty list. SutunlariYerlestir overwrites
        // this value before the strip is returned.
        var ug = new UniformGrid { Columns = System.Math.Max(1, kartlar.Count) };

        // ORTAK ÇERÇEVE: tüm dizinin çevresine ince bir çerçeve ve hücreler arasına ince
        // çizgiler (sütun sayısına göre yeniden çizilir).
        var hucreler = new List<Border>();
        void SutunlariYerlestir(double gen)
        {
            // At width 980 or more, all cards sit in one row. From 620 up to 980 at most three fit
            // per row, and below that at most two. For example, five cards at width 700 give three
            // columns: cells 0–2 form the first row and cells 3–4 the second.
            var say = gen >= 980 ? kartlar.Count : gen >= 620 ? System.Math.Min(3, kartlar.Count) : System.Math.Min(2, kartlar.Count);
            say = System.Math.Max(1, say);
            ug.Columns = say;
            for (int c = 0; c < hucreler.Count; c++)
                hucreler[c].BorderThickness = new Thickness(c % say == 0 ? 0 : 1, c >= say ? 1 : 0, 0, 0);
        }
        foreach (var k in kartlar)
        {
            var sp = new StackPanel();
            sp.Children.Add(Ui.Metin(k.Baslik, 12.5, "Metin2"));
            // Ton → yazı rengi kaynağı.
            var ton = k.Ton switch { "uyari" => "Uyari", "olumlu" => "Olumlu", "hata" => "Hata", _ => "Metin" };
            var d = Ui.Metin(k.Deger, 21, ton, FontWeights.SemiBold);
            d.Margin = new Thickness(0, 6, 0, 0);
            sp.Children.Add(d);
            if (k.Alt != "")
            {
                var a = Ui.Metin(k.Alt, 12, "Metin3", null, sar: true);
                a.Margin = new Thickness(0, 4, 0, 0);
                sp.Children.Add(a);
            }
            // The transparent background, unlike a null one, makes the whole padded cell respond
            // to mouse hits. Focusable lets the Enter handler receive keys.
            var hucre = new Border
            {
                Child = sp,
                Padding = new Thickness(18, 14, 18, 14),
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = true,
                Background = System.Windows.Media.Brushes.Transparent,
            };
            hucre.SetResourceReference(Border.BorderBrushProperty, "Kenar");
            var hedef = k.Hedef;
            void ac() => AnaPencere.Git(hedef);
            hucre.MouseLeftButtonUp += (_, _) => ac();
            hucre.KeyDown += (_, e) => { if (e.Key == Key.Enter) ac(); };
            hucre.MouseEnter += (_, _) => hucre.SetResourceReference(Border.BackgroundProperty, "Uzerinde");
            // The hover brush is a resource reference. Leaving replaces it with a plain
            // transparent brush.
            hucre.MouseLeave += (_, _) => hucre.Background = System.Windows.Media.Brushes.Transparent;
            Ui.AutomationAdi(hucre, $"{k.Baslik}: {k.Deger}");
            hucreler.Add(hucre);
            ug.Children.Add(hucre);
        }
        var kab = new Border { Child = ug, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), ClipToBounds = true };
        kab.SetResourceReference(Border.BackgroundProperty, "Yuzey");
        kab.SetResourceReference(Border.BorderBrushProperty, "Kenar");
        // Until the first SizeChanged reports the real width, layout assumes a wide page, so every
        // card starts in one row.
        SutunlariYerlestir(1200);
        kab.SizeChanged += (_, e) => SutunlariYerlestir(e.NewSize.Width);
        return kab;
    }

    /// <summary>Bir listenin ilk birkaç satırı + "Aç".</summary>
    internal static Border Liste(DashboardListe l)
    {
        var st = new StackPanel();
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The button is docked right and added first, so the title, added last, fills the
        // remaining width.
        var ac = Ui.Dugme("Aç →", () => AnaPencere.Git(l.Hedef), "HayaletDugme");
        ac.Padding = new Thickness(8, 2, 8, 2);
        DockPanel.SetDock(ac, Dock.Right);
        ust.Children.Add(ac);
        // The count in the title is the total number of rows, although at most four rows are
        // listed below it.
        ust.Children.Add(Ui.Metin($"{l.Baslik}  ({l.Satirlar.Count})", 13.5, "Metin", FontWeights.SemiBold));
        st.Children.Add(ust);
        foreach (var s in l.Satirlar.Take(4))
        {
            var t = Ui.Metin(s, 12.5, "Metin2");
            // The card has a fixed width of 380, so long rows are cut with an ellipsis instead of
            // widening it.
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            t.Margin = new Thickness(0, 2, 0, 2);
            st.Children.Add(t);
        }
        var kart = Ui.Kart(st, 14);
        kart.Width = 380;
        kart.Margin = new Thickness(0, 0, 12, 12);
        return kart;
    }

    /// <summary>Büyük yüzeyli bir gezinme karosu (ikon + başlık + büyükte kısa açıklama,
    /// tüm karo tıklanabilir), `AlanKarosu` stiliyle.</summary>
    private static Button Karo(string anahtar, bool buyuk = false)
    {
        var bilgi = EkranKatalogu.Bul(anahtar);
        // The name comes from the menu entry first, then from the catalog, and finally from the
        // raw key.
        var ad = AnaPencere.Menu.FirstOrDefault(m => m.Anahtar == anahtar)?.Ad ?? bilgi?.Ad ?? anahtar;

        // Katalogdaki simge; bilinmeyende varsayılan sayfa simgesi.
        var rozet = new TextBlock
        {
            Text = bilgi?.Simge is { Length: > 0 } s ? s : "\uE8A7",
            FontFamily = Ikon,
            FontSize = buyuk ? 20 : 15,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 12, 0)
        };
        rozet.SetResourceReference(TextBlock.ForegroundProperty, "Vurgu");

        // Başlık + açıklama (açıklama yalnız büyük karoda).
        var baslikKisim = new StackPanel();
        baslikKisim.Children.Add(Ui.Metin(ad, buyuk ? 14 : 13, "Metin", FontWeights.SemiBold, sar: true));
        // The description is added only for large tiles whose catalog entry has non-empty text.
        if (buyuk && bilgi?.Aciklama is { Length: > 0 } ay)
        {
            var ac = Ui.Metin(ay, 12, "Metin3", sar: true);
            ac.Margin = new Thickness(0, 3, 0, 0);
            baslikKisim.Children.Add(ac);
        }

        var icerik = new DockPanel();
        // The icon stays on the left, and the title block fills the remaining space as the last
        // child.
        DockPanel.SetDock(rozet, Dock.Left);
        icerik.Children.Add(rozet);
        icerik.Children.Add(baslikKisim);

        var iki = Ui.Dugme("", () => AnaPencere.Git(anahtar), "AlanKarosu", bilgi?.Aciklama ?? "");
        iki.Content = icerik;
        // Large tiles are 300 wide with a minimum height of 84. Small tiles are 240 wide with a
        // minimum height of 48.
        iki.Width = buyuk ? 300 : 240;
        iki.MinHeight = buyuk ? 84 : 48;
        iki.Margin = new Thickness(0, 0, 10, 10);
        iki.VerticalContentAlignment = VerticalAlignment.Top;
        Ui.AutomationAdi(iki, ad);
        return iki;
    }
}
