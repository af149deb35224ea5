/*
 * Builds the settings section for contract and form templates: a table of templates and, when any
 * exist, a table of documents already generated from them. Double-clicking a template opens a
 * detail panel whose actions depend on permissions. "ayar.yonet" allows editing and browsing or
 * restoring versions, and "disa.aktar" allows generating a document. Generating asks for a record
 * matching the template's topic plus any manual fields found in the body, then exports the result
 * as PDF through BelgeAktar. One MetinSablonServisi instance is created per build and handed to
 * every handler, and Tekrar is called after changes to rebuild the view.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed partial class AyarlarSayfasi : Sayfa
{
    // Contract/template center: reusable documents with revisions; generate finished, immutable, firm-branded PDF/Word copies.
    private UIElement SozlesmeSablonlari()
    {
        // Created once here and captured by every table and button handler below, so all actions
        // in this section go through the same service.
        var srv = new MetinSablonServisi(Db, O);
        var sablonlar = srv.Liste();
        var tablo = new Tablo()
            .Kolon<MetinSablonu>("Şablon", x => x.Ad, KolonTuru.Metin, 2)
            .Kolon<MetinSablonu>("Konu", x => KonuAd(x.Konu), KolonTuru.Metin, 1)
            .Kolon<MetinSablonu>("Sürüm", x => x.Surum, KolonTuru.Sayi, .5)
            .Kolon<MetinSablonu>("Durum", x => x.Aktif ? "Etkin" : "Kapalı", KolonTuru.Rozet, .6);
        tablo.Doldur(sablonlar);
        tablo.Grid.MaxHeight = 360;
        // The opened row is cast to MetinSablonu, the type this table was filled with, and any
        // exception is caught inside Ui.Guvenli.
        tablo.Acildi += x => Ui.Guvenli(() => SablonAc(srv, (MetinSablonu)x));
        var kok = Ui.Dikey(
            Ui.Stil("Sözleşme ve form şablonları", "BolumBaslik"),
            Ui.Metin("Teklif, hizmet sözleşmesi, teslim tutanağı, ödeme planı, servis raporu, iş bitirme ve personel görevlendirme şablonları. Firma, cari, proje ve personel bilgileri kayıtlardan dolar; {{elle.…}} alanları belge oluştururken sorulur. " +
                "Çıktı logonuz ve firma başlığınızla PDF / Word olur; her oluşturulan belge değişmez kopya olarak saklanır.",
                12, "Metin2", sar: true),
            Ui.Uyari("Hazır şablonlar genel örnektir; hukuki geçerliliği garanti edilmez. İmzalamadan önce hukuk danışmanınıza kontrol ettirin.", "uyari"),
            Ui.Metin("Açmak için satıra çift tıklayın.", 11.5, "Metin3", sar: true),
            tablo.Grid);
        // A new template starts with Id 0 and topic "cari". SablonDuzenle treats Id 0 as "new" for
        // both the panel title and the default of the Etkin checkbox.
        if (O.Var("ayar.yonet")) kok.Children.Add(Ui.Dugme("Yeni şablon", () => SablonDuzenle(srv, new MetinSablonu { Konu = "cari" }), "HayaletDugme"));
        // Generated history.
        var uretilenler = srv.Uretilenler();
        // The history heading and table are added only when at least one generated document
        // exists.
        if (uretilenler.Count > 0)
        {
            var gt = new Tablo()
                .Kolon<UretilenMetinBelgesi>("No", x => x.Id, KolonTuru.Sayi, .4)
                .Kolon<UretilenMetinBelgesi>("Belge", x => x.Baslik, KolonTuru.Metin, 1.6)
                .Kolon<UretilenMetinBelgesi>("Sürüm", x => x.Surum, KolonTuru.Sayi, .5)
                .Kolon<UretilenMetinBelgesi>("Oluşturan", x => x.Olusturan, KolonTuru.Metin, 1)
                .Kolon<UretilenMetinBelgesi>("Zaman", x => x.Zaman, KolonTuru.TarihSaat, 1);
            // Only the first 50 items are shown, in whatever order Uretilenler returns them.
            gt.Doldur(uretilenler.Take(50));
            gt.Grid.MaxHeight = 240;
            gt.Acildi += x =>
            {
                var u = (UretilenMetinBelgesi)x;
                // Re-export uses the text stored with the generated document, not the current
                // template, so later template edits do not change it. Without export permission
                // the double-click does nothing.
                if (O.Var("disa.aktar")) BelgeAktar(() => MetinSablonServisi.Model(u.Baslik, u.Metin, u.Id.ToString()), u.Baslik, "pdf");
            };
            kok.Children.Add(Ui.Bosluk(12));
            kok.Children.Add(Ui.Stil("Oluşturulan belgeler", "BolumBaslik"));
            kok.Children.Add(Ui.Metin("Çift tıklayınca o günkü metniyle yeniden dışa aktarılır (şablon sonradan değişse de).", 11.5, "Metin3", sar: true));
            kok.Children.Add(gt.Grid);
        }
        return kok;
    }

    private void SablonAc(MetinSablonServisi s, MetinSablonu sb)
    {
        var eylemler = new List<Button>();
        // Both Düzenle and Sürümler require "ayar.yonet", and Sürümler lists every stored version
        // of this template.
        if (O.Var("ayar.yonet")) eylemler.Add(Ui.Dugme("Düzenle", () => SablonDuzenle(s, sb)));
        if (O.Var("ayar.yonet"))
            eylemler.Add(Ui.Dugme("Sürümler", () => Ui.Guvenli(() =>
            {
                var surumler = new Tablo()
                    .Kolon<MetinSablonSurumu>("Sürüm", x => x.Surum, KolonTuru.Sayi, .5)
                    .Kolon<MetinSablonSurumu>("Kaydeden", x => x.Kaydeden, KolonTuru.Metin, 1)
                    .Kolon<MetinSablonSurumu>("Zaman", x => x.Zaman, KolonTuru.TarihSaat, 1);
                surumler.Doldur(s.Surumler(sb.Id));
                surumler.Acildi += x => Ui.Guvenli(() =>
                {
                    var sr = (MetinSablonSurumu)x;
                    // Double-clicking the version already in use does nothing. For any other
                    // version, cancelling the confirmation also returns without a change.
                    if (sr.Surum == sb.Surum || !Ui.Onayla("Sürüme dön", $"{sr.Surum}. sürümün metni yeni sürüm olarak geri getirilsin mi? Geçmiş silinmez.", "Geri getir", false)) return;
                    s.SurumeDon(sb.Id, sr.Surum);
                    Bildirim.Goster("Geri getirildi.", BildirimTuru.Olumlu);
                    // The panel is closed and the page rebuilt so the template table shows the new
                    // version number.
                    PanelKapat();
                    Tekrar();
                });
                PanelAc(sb.Ad + " · sürümler", Ui.Dikey(Ui.Metin("Bir sürüme dönmek için çift tıklayın.", 11.5, "Metin3", sar: true), surumler.Grid));
            })));
        // Generation is offered only for active templates and only to users with export
        // permission.
        if (O.Var("disa.aktar") && sb.Aktif) eylemler.Add(Ui.Dugme("Belge oluştur…", () => Ui.Guvenli(() => BelgeOlustur(s, sb)), "BirincilDugme"));
        // The width is set before PanelAc so the panel opens at 720.
        PanelGenislik = 720;
        // The body is shown in a read-only, borderless TextBox so it can still be selected and
        // copied.
        PanelAc(sb.Ad, Ui.Dikey(Ui.Metin($"Konu: {KonuAd(sb.Konu)} · sürüm {sb.Surum}", 12, "Metin3", sar: true), Ui.Bosluk(6),
            new TextBox { Text = sb.Govde, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = null }), [.. eylemler]);
    }

    private void SablonDuzenle(MetinSablonServisi s, MetinSablonu sb)
    {
        // Field keys "ad", "konu", "aktif" and "govde" must match the reads in the save callback.
        // Etkin defaults to checked for a new template (Id 0).
        var f = new Form()
            .Metin("ad", "Şablon adı", sb.Ad, true)
            .Secim("konu", "Konu (alanların geldiği kayıt)", [.. MetinSablonServisi.Konular.Select(x => new Secenek(x.Konu, x.Aciklama))], sb.Konu, true)
            .Onay("aktif", "Etkin", sb.Id == 0 || sb.Aktif)
            .CokSatir("govde", "Metin (## başlık, boş satır = yeni paragraf, İMZA: Taraf 1 | Taraf 2)", sb.Govde);
        // Placeholder hints for three topics. Distinct drops repeated keys within a topic so each
        // {{key}} appears once.
        var alanlar = Ui.Metin("Kullanılabilir alanlar — " + string.Join(" · ", new[] { "cari", "proje", "personel" }.Select(k =>
            KonuAd(k) + ": " + string.Join(", ", MetinSablonServisi.Alanlar(k).Select(a => "{{" + a.Anahtar + "}}").Distinct()))),
            11, "Metin3", sar: true);
        PanelGenislik = 760;
        FormPaneli(sb.Id == 0 ? "Yeni şablon" : "Şablonu düzenle", f, () =>
        {
            // A fresh object carries sb.Id, so Id 0 saves a new template. Per the notice, every
            // save produces a new version.
            s.Kaydet(new MetinSablonu { Id = sb.Id, Ad = f.Metin("ad"), Konu = f.SeciliMetin("konu"), Govde = f.Metin("govde"), Aktif = f.Onay("aktif") });
            Bildirim.Goster("Şablon kaydedildi (yeni sürüm).", BildirimTuru.Olumlu); Tekrar(); return true;
        }, "Kaydet", null, alanlar);
    }

    private void BelgeOlustur(MetinSablonServisi s, MetinSablonu sb)
    {
        var f = new Form();
        // Only these three topics get a record picker. For "genel", the call below passes null as
        // the record id instead of reading "kayit".
        switch (sb.Konu)
        {
            case "cari": f.Secim("kayit", "Cari", Cariler(true), null, true, true, "", true); break;
            case "proje": f.Secim("kayit", "Proje / şantiye", Santiyeler(), null, true, true, "", true); break;
            case "personel": f.Secim("kayit", "Personel", Personeller(), null, true, true, "", true); break;
        }
        // Names of the manual {{elle.…}} fields used in the body. Each one becomes a form input.
        var elle = MetinSablonServisi.ElleAlanlar(sb.Govde);
        foreach (var e in elle)
        {
            // The label capitalises the first letter with Turkish rules and turns underscores into
            // spaces, so "is_yeri" becomes "İs yeri".
            var ad = char.ToUpper(e[0], new CultureInfo("tr-TR")) + e[1..].Replace('_', ' ');
            // Listeler ve uzun metinler için tek satır yetmiyor; bunlar çok satırlı.
            bool cok = e is "kalemler" or "taksitler" or "hizmet" or "gorev_tanimi" or "teslim_edilen" or "yapilan" or "ariza" or "eksikler";
            // The "e_" prefix keeps manual fields apart from the "kayit" picker, and the same
            // prefix is used when reading the values back.
            if (cok) f.CokSatir("e_" + e, ad);
            else f.Metin("e_" + e, ad, "", false);
        }
        FormPaneli(sb.Ad + " · belge oluştur", f, () =>
        {
            // Uret returns the printable model, the stored document record and the names of manual
            // fields left empty.
            var (model, belge, bos) = s.Uret(sb.Id, sb.Konu == "genel" ? null : f.SeciliId("kayit"),
                elle.ToDictionary(e => e, e => f.Metin("e_" + e)));
            // Empty fields only produce a warning; generation still goes ahead.
            if (bos.Count > 0) Bildirim.Goster("Boş kalan alanlar belgede \"……\" olarak görünür: " + string.Join(", ", bos), BildirimTuru.Uyari);
            // The model is already built, so the lambda just returns it. The file name joins the
            // template name with the stored document id.
            BelgeAktar(() => model, sb.Ad + " " + belge.Id, "pdf");
            return true;
        }, "Önizle ve dışa aktar", Ui.Uyari("Bu metin genel bir örnektir; hukuki geçerliliği garanti edilmez. İmzalamadan önce hukuk danışmanınıza kontrol ettirin.", "uyari"));
    }
}
