/*
 * Builds the personal dashboard page: a row of summary cards and a reminder list, both refilled
 * from a KisiselServisi made from the page's Db and O. Kur adds the action buttons and a scrolling
 * area that holds the card panel and the reminder panel. Yenile clears and rebuilds both panels,
 * first generating recurring entries when the license and permission allow it. Duzen lets the user
 * choose which cards are shown, saves that choice through the service and then calls Yenile. Ks
 * holds helpers that turn service results into option lists and amount text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Kişisel modül ortak yardımcıları.</summary>
internal static class Ks
{
    public static KisiselServisi S(FirmaDb db, WelvoLia.Core.Guvenlik.Oturum o)
        => new KisiselServisi(db, o);

    /// <summary>
    /// Each account's label is its name followed by its currency code in parentheses, for example
    /// "Kasa (USD)".
    /// </summary>
    public static List<Secenek> Hesaplar(KisiselServisi s)
        => s.Hesaplar(false).Select(h => new Secenek(h.Hesap.Id, h.Hesap.Ad + " (" + h.Hesap.ParaBirimi + ")")).ToList();

    public static List<Secenek> Kategoriler(KisiselServisi s, bool? gelir)
        => s.Kategoriler(gelir).Select(k => new Secenek(k.Id, k.Ad)).ToList();

    /// <summary>Tutarı hesap biriminde yazar; döviz kuruyla çevrilmez.</summary>
    public static string Tutar(long k, string pb) => pb == "TRY" ? Para.Yaz(k) : Para.Sayi(k) + " " + pb;
}

/// <summary>Şimdi — kişisel özet.</summary>
public sealed class KisiselPanoSayfasi : Sayfa
{
    private readonly WrapPanel _kartlar = new();
    private readonly StackPanel _alt = new();

    public KisiselPanoSayfasi() : base("Kişisel özet", "Bakiyeler, bu ayın gelir ve gideri, bütçe, yaklaşan ödemeler, hedefler ve öneriler. Kayıt yoksa kart boş görünür; örnek sayı gösterilmez.") { }
    /// <summary>
    /// Every read of S builds a new service, so S.Hazirla() and each S call in Duzen get their own
    /// instance, while Yenile keeps a single instance in s for its whole run.
    /// </summary>
    private KisiselServisi S => Ks.S(Db, O);

    protected override void Kur()
    {
        if (O.Lisans.Yazilabilir) S.Hazirla();
        if (Yazabilir("kisisel", "kisisel.yaz"))
        {
            Eylem("+ Gider", () => KsIslemSayfasi.Formu(new KsIslem { Tur = KsIslemTuru.Gider, Tarih = O.Saat.Bugun }, Yenile, this), "BirincilDugme");
            Eylem("+ Gelir", () => KsIslemSayfasi.Formu(new KsIslem { Tur = KsIslemTuru.Gelir, Tarih = O.Saat.Bugun }, Yenile, this));
        }
        Eylem("Kartları düzenle", Duzen);
        var kaydir = new ScrollViewer { Content = Ui.Dikey(_kartlar, Ui.Bosluk(12), _alt), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Icerik(kaydir);
    }

    public override void Yenile()
    {
        var s = S;
        if (O.Lisans.Yazilabilir && O.Var("kisisel.yaz"))
        {
            // This runs before Pano() is read. An IsKuraliHatasi is only logged, so the cards and
            // reminders are still drawn.
            try { s.TekrarlariUret(); }
            catch (IsKuraliHatasi h) { Gunluk.Yaz("tekrar: " + h.Message); }
        }

        _kartlar.Children.Clear();
        foreach (var k in s.Pano())
        {
            var icerik = Ui.Dikey(
                Ui.Metin(k.Baslik.ToUpperInvariant(), 11, "Metin3", FontWeights.SemiBold, true),
                Ui.Metin(k.Bos ? "Henüz kayıt yok" : k.Deger, k.Bos ? 13 : 20, k.Bos ? "Metin3" : "Metin", FontWeights.SemiBold, true),
                Ui.Metin(k.Alt, 12, "Metin2", null, true));
            if (k.Ekran != "")
            {
                // The button's lambda captures this local, so each Aç button opens the screen of
                // its own card.
                var ekran = k.Ekran;
                icerik.Children.Add(Ui.Dugme("Aç", () => AnaPencere.Mevcut?.Gec(ekran), "HayaletDugme"));
            }
            var kart = Ui.Kart(icerik, 14);
            // With a fixed width and 12-unit right and bottom margins, the WrapPanel lays the
            // cards out in evenly spaced rows.
            kart.Width = 300;
            kart.Margin = new Thickness(0, 0, 12, 12);
            _kartlar.Children.Add(kart);
        }

        _alt.Children.Clear();
        // Hatırlatma yoksa başlık da gösterilmez.
        var hatirlatmalar = s.Hatirlatmalar();
        if (hatirlatmalar.Count > 0)
        {
            _alt.Children.Add(Ui.Metin("HATIRLATMALAR", 11, "Metin3", FontWeights.SemiBold, true));
            foreach (var h in hatirlatmalar) _alt.Children.Add(Ui.Metin("• " + h, 12.5, "Metin2", null, true));
        }
    }

    /// <summary>Hangi kartların ana sayfada görüneceğini seçtirir ve tercihi kaydeder.</summary>
    private void Duzen()
    {
        var mevcut = S.PanoDuzeni();
        var f = new Form();
        foreach (var (anahtar, acik) in mevcut)
            f.Onay("k_" + anahtar, KisiselServisi.Kartlar.First(x => x.Item1 == anahtar).Item2, acik);
        FormPaneli("Ana sayfa kartları", f, () =>
        {
            // Keys and their order come from the layout loaded above. Each checkbox is read back
            // using the same "k_" prefix that was used to create it.
            S.PanoDuzeniYaz(mevcut.Select(x => (x.Item1, f.Onay("k_" + x.Item1))));
            Yenile();
            return true;
        }, "Kaydet", Ui.Metin("İşaretli kartlar ana sayfada görünür. Tercih yalnız sizin kullanıcınız için saklanır.", 12, "Metin3", null, true));
    }
}
