/*
 * Builds two settings panels for a WPF page. Tanimlar puts general settings, VAT rates, accounting
 * categories, preset descriptions and timesheet codes into a two-column card grid. Module flags
 * from O.ModulAcik decide which sections are built and shown. Edits are routed through
 * AyarServisi, UretimAsamaServisi or FinansGirisServisi, and Tekrar is called after each one.
 * Donem builds the period-lock card from AyarServisi.DonemKilidi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed partial class AyarlarSayfasi : Sayfa
{
    private UIElement Tanimlar()
    {
        // ayar and f are captured by the local Kaydet function, so Kaydet reads the same form
        // instance that is drawn in the "Genel" card.
        AyarServisi ayar = new AyarServisi(Db, O);
        // Each field starts from the stored value. The defaults here (uyar, 450, 150, 100, Pazar,
        // 30) match the fallbacks Kaydet uses for empty numeric fields.
        Form f = new Form()
            .Secim("negatif", "Negatif stok", new List<Secenek>
            {
                new Secenek("izin", "İzin ver"), new Secenek("uyar", "Uyar ama kaydet"), new Secenek("engelle", "Engelle"),
            }, Db.AyarAl("negatif_stok", "uyar"))
            .Sayi("normal", "Günlük normal çalışma (dk)", Db.AyarSayi("gunluk_normal_dk", 450))
            .Sayi("carpan", "Fazla mesai çarpanı (%)", Db.AyarSayi("fazla_mesai_carpani", 150))
            .Sayi("tatilc", "Tatil çalışması çarpanı (%)", Db.AyarSayi("tatil_calisma_carpani", 100), true,
                  "Hafta / resmî tatilde çalışılan gün için ücret oranı. 100 = ek ödeme yok; 150 = " +
                  "günlük ücretin yarısı kadar ek; 200 = bir günlük ek. Günlük ücretliye 1,5 / 2 gün " +
                  "yazıyorsanız 100 bırakın (çift sayılmasın).")
            .Secim("tatil", "Hafta tatili", Metinler("Pazar", "Cumartesi", "Cumartesi+Pazar"), Db.AyarAl("hafta_tatili", "Pazar"), false, false)
            .Sayi("tut", "Saklanacak otomatik yedek sayısı", Db.AyarSayi("yedek_tut", 30));

        // The service is created even when the workshop module is off. The "asama" field is added
        // only when it is on, and Kaydet checks the same flag before reading it. The current
        // template is shown one stage per line.
        UretimAsamaServisi asamaServis = new UretimAsamaServisi(Db, O);
        if (O.ModulAcik("atolye"))
            f.CokSatir("asama", "Atölye üretim aşamaları (her satıra bir aşama)", string.Join("\n", asamaServis.Sablon));

        // Numeric fields fall back to their defaults when empty and are clamped to their ranges.
        void Kaydet()
        {
            ayar.Yaz("negatif_stok", f.SeciliMetin("negatif"));
            // Worked example: an empty field gives 450, 20 is raised to 60, and 2000 is lowered to
            // 1440, since a day has 1440 minutes.
            ayar.Yaz("gunluk_normal_dk", Math.Clamp(f.Sayi("normal") ?? 450, 60, 1440).ToString());
            ayar.Yaz("fazla_mesai_carpani", Math.Clamp(f.Sayi("carpan") ?? 150, 100, 400).ToString());
            // The lower bound is 100, so any entry below 100 is stored as 100, the "no extra pay"
            // rate in the help text.
            ayar.Yaz("tatil_calisma_carpani", Math.Clamp(f.Sayi("tatilc") ?? 100, 100, 400).ToString());
            ayar.Yaz("hafta_tatili", f.SeciliMetin("tatil"));
            ayar.Yaz("yedek_tut", Math.Clamp(f.Sayi("tut") ?? 30, 3, 365).ToString());
            // Each line of the text box becomes one entry in the array passed to SablonYaz.
            if (O.ModulAcik("atolye")) asamaServis.SablonYaz(f.Metin("asama").Split('\n'));
            // SaveChanges runs once after all the Yaz calls and the template write, and only then
            // is the success notice shown.
            Db.SaveChanges();
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
        }
        Button kaydet = Ui.Dugme("Kaydet", Kaydet, "BirincilDugme");

        // FG is shared by the VAT, category and preset-description handlers below.
        FinansGirisServisi FG = new FinansGirisServisi(Db, O);

        // --- KDV oranları (KDV ayarı) - çift tık açar/kapatır ---
        Tablo kdvTablo = new Tablo()
            .Kolon<KdvOrani>("KDV", x => "%" + x.Oran)
            .Kolon<KdvOrani>("Durum", x => x.Aktif ? "Aktif" : "Pasif");
        // Rows are read with AsNoTracking and sorted by rate, so the grid holds detached copies.
        kdvTablo.Doldur(Db.KdvOranlari.AsNoTracking().OrderBy(x => x.Oran).ToList());
        kdvTablo.Grid.MaxHeight = 200;
        // A double-click flips the row's state. An active rate is passed false and a passive one
        // true.
        kdvTablo.Acildi += x =>
        {
            KdvOrani o = (KdvOrani)x;
            FG.KdvOranindanaktifDegistir(o, !o.Aktif);
            Tekrar();
        };
        Button kdvEkle = Ui.Dugme("+ Oran", () =>
        {
            string? s = Ui.Sor("Yeni KDV oranı", "Oran (%):", "");
            // Cancelling or entering a non-integer ends without a change. " 18 " is trimmed and
            // parsed as 18.
            if (s == null || !int.TryParse(s.Trim(), out int oran)) return;
            FG.KdvOraniEkleVeyaAcMasraftan(oran);
            Tekrar();
        });

        // --- Kategoriler (muhasebe) - çift tık düzenler ---
        Dictionary<int, string> katAd = Db.Kategoriler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // A category with a parent (UstId set) is indented under a "›" marker. A non-empty Kod is
        // shown as a ready-made ("Hazır") entry and an empty Kod as a business-made one.
        Tablo katTablo = new Tablo()
            .Kolon<Kategori>("Kategori", x => x.UstId == null ? x.Ad : "    › " + x.Ad, KolonTuru.Metin, 2)
            .Kolon<Kategori>("Tür", x => x.Tur == KategoriTuru.Gelir ? "Gelir" : "Gider")
            .Kolon<Kategori>("Kaynak", x => x.Kod != "" ? "Hazır" : "İşletme")
            .Kolon<Kategori>("Durum", x => x.Aktif ? "Aktif" : "Pasif");
        katTablo.Doldur(FG.Kategoriler());
        katTablo.Grid.MaxHeight = 320;
        katTablo.Acildi += x =>
        {
            Kategori k = (Kategori)x;
            Form kf = new Form().Metin("ad", "Ad", k.Ad).Onay("aktif", "Aktif", k.Aktif);
            // The parent choices are limited to top-level categories of the same type, excluding
            // the edited category itself, so it cannot be picked as its own parent.
            kf.Secim("alt", "Üst kategori (boş: ana kategori)", Db.Kategoriler.AsNoTracking().Where(p => p.Tur == k.Tur && p.UstId == null && p.Id != k.Id).OrderBy(p => p.Ad)
                .ToList().Select(u => new Secenek(u.Id, u.Ad)), k.UstId);
            FormPaneli("Kategori", kf, () =>
            {
                // A new Kategori with the same Id is handed to the service. The type is carried
                // over from the original and is not editable here.
                FG.KategoriKaydet(new Kategori { Id = k.Id, Ad = kf.Metin("ad"), Tur = k.Tur, UstId = kf.SeciliId("alt"), Aktif = kf.Onay("aktif") });
                Tekrar();
                return true;
            });
        };
        Button katEkle = Ui.Dugme("+ Kategori", () =>
        {
            Form kf = new Form().Metin("ad", "Ad").Secim("tur", "Tür", new List<Secenek>
                {
                    new Secenek("gider", "Gider"), new Secenek("gelir", "Gelir"),
                }, "gider", true);
            // Parent choices include top-level categories of both types, each labelled with its
            // type, for example "Gider › name".
            kf.Secim("alt", "Üst kategori (boş: ana kategori)", Db.Kategoriler.AsNoTracking().Where(p => p.UstId == null).OrderBy(p => p.Tur).ThenBy(p => p.Ad)
                .ToList().Select(u => new Secenek(u.Id, (u.Tur == KategoriTuru.Gelir ? "Gelir" : "Gider") + " › " + u.Ad)));
            FormPaneli("Yeni kategori", kf, () =>
            {
                // Any selection other than "gelir" is saved as an expense (Gider).
                FG.KategoriKaydet(new Kategori { Ad = kf.Metin("ad"), Tur = kf.SeciliMetin("tur") == "gelir" ? KategoriTuru.Gelir : KategoriTuru.Gider, UstId = kf.SeciliId("alt") });
                Tekrar();
                return true;
            });
        });
        Button katYenile = Ui.Dugme("Sektör kataloğunu yeniden uygula", () =>
        {
            // Ui.Sor returns null on cancel. Any other answer continues.
            if (Ui.Sor("Katalog", "Hazır sektör alt kategorilerini ekle (yalnız eksikler eklenir; var olanlara dokunulmaz) - olası?", "evet") == null) return;
            // KatalogUygula returns how many sub-categories it added, and zero selects the
            // "nothing new" message.
            int n = FG.KatalogUygula(true);
            Bildirim.Goster(n == 0 ? "Yeni eklenecek bir şey yok." : n + " alt kategori eklendi.", BildirimTuru.Bilgi);
            Tekrar();
        }, "HayaletDugme", "Yalnız eksikler eklenir; var olan ve pasifleştirdiğiniz kategorilere dokunulmaz");

        // --- Hazır açıklamalar (muhasebe) - çift tık düzenler ---
        Tablo acTablo = new Tablo()
            .Kolon<HazirAciklama>("Hazır açıklama", x => x.Metin, KolonTuru.Metin, 2.2)
            .Kolon<HazirAciklama>("Kategori", x => x.KategoriId is int kid ? katAd.GetValueOrDefault(kid, "") : "", KolonTuru.Metin, 1.4)
            .Kolon<HazirAciklama>("Kullanım", x => (object)x.Kullanim, KolonTuru.Sayi)
            .Kolon<HazirAciklama>("Durum", x => x.Aktif ? "Aktif" : "Pasif");
        // Sorted by type, then most-used first, then alphabetically.
        acTablo.Doldur(Db.HazirAciklamalar.AsNoTracking().OrderBy(x => x.Tur).ThenByDescending(x => x.Kullanim).ThenBy(x => x.Metin).ToList());
        acTablo.Grid.MaxHeight = 320;
        acTablo.Acildi += x =>
        {
            HazirAciklama a = (HazirAciklama)x;
            Form af = new Form().Metin("m", "Açıklama", a.Metin)
                .Secim("tur", "Tür", new List<Secenek> { new Secenek("gider", "Gider"), new Secenek("gelir", "Gelir") }, a.Tur == KategoriTuru.Gelir ? "gelir" : "gider", true);
            // The category list is read when the panel opens and holds only active categories of
            // the description's current type.
            af.Secim("kat", "Kategori (boş: kategori seçilmesin)", Db.Kategoriler.AsNoTracking().Where(p => p.Tur == a.Tur && p.Aktif).OrderBy(p => p.Ad)
                .ToList().Select(k => new Secenek(k.Id, k.Ad)), a.KategoriId);
            af.Onay("aktif", "Aktif", a.Aktif);
            FormPaneli("Hazır açıklama", af, () =>
            {
                FG.AciklamaKaydet(new HazirAciklama { Id = a.Id, Metin = af.Metin("m"), Tur = af.SeciliMetin("tur") == "gelir" ? KategoriTuru.Gelir : KategoriTuru.Gider,
                    KategoriId = af.SeciliId("kat"), Aktif = af.Onay("aktif") });
                Tekrar();
                return true;
            });
        };
        Button acEkle = Ui.Dugme("+ Hazır açıklama", () =>
        {
            // The text is asked for first. Cancel or a blank answer stops before the type/category
            // form opens.
            string? s = Ui.Sor("Yeni hazır açıklama", "Metin:", "");
            if (s == null || string.IsNullOrWhiteSpace(s)) return;
            Form af = new Form().Secim("tur", "Tür", new List<Secenek> { new Secenek("gider", "Gider"), new Secenek("gelir", "Gelir") }, "gider", true);
            af.Secim("kat", "Kategori (boş: yok)", Db.Kategoriler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).ToList().Select(k => new Secenek(k.Id, k.Ad)));
            FormPaneli("Yeni hazır açıklama", af, () =>
            {
                (new FinansGirisServisi(Db, O)).AciklamaKaydet(new HazirAciklama { Metin = s.Trim(), Tur = af.SeciliMetin("tur") == "gelir" ? KategoriTuru.Gelir : KategoriTuru.Gider,
                    KategoriId = af.SeciliId("kat") });
                Tekrar();
                return true;
            });
        });

        // --- Puantaj kodları (personel) - renk + ad ---
        Tablo pkTablo = new Tablo()
            .Kolon<PuantajKodu>("Kod", x => x.Kod, KolonTuru.Metin, 0.6)
            .Kolon<PuantajKodu>("Ad", x => x.Ad, KolonTuru.Metin, 1.6)
            .Kolon<PuantajKodu>("Renk", x => x.Renk, KolonTuru.Metin, 1, x => x.Renk)
            .Kolon<PuantajKodu>("Çalışma sayılır", x => x.CalismaSayilir ? "Evet" : "Hayır");
        // Kk wraps a section in a card with a heading. The right and bottom margins of 12 space
        // the cards in the grid.
        Border Kk(string k, UIElement i) { Border r = Ui.Kart(Ui.Dikey(Ui.Stil(k, "BolumBaslik"), i), 18); r.Margin = new Thickness(0, 0, 12, 12); return r; }
        // The table object always exists, but it is filled only when the personnel module is on,
        // the same condition under which it is added to the grid.
        if (O.ModulAcik("personel"))
        {
            pkTablo.Doldur(Db.PuantajKodlari.AsNoTracking().ToList());
            pkTablo.Grid.MaxHeight = 260;
        }
        // İki sütun
        System.Windows.Controls.Primitives.UniformGrid K = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        K.Children.Add(Kk("Genel", Ui.Dikey(f.Ciz(1), kaydet)));
        K.Children.Add(Kk("KDV oranları (çift tık: aç/kapat)", Ui.Dikey(kdvTablo.Grid, Ui.Bosluk(8), kdvEkle)));
        if (O.ModulAcik("muhasebe"))
        {
            K.Children.Add(Kk("Gelir / gider kategorileri (çift tık: düzenle)", Ui.Dikey(katTablo.Grid, Ui.Bosluk(8),
                Ui.Yatay(katEkle, new System.Windows.Controls.Border { Width = 8 }, katYenile))));
            K.Children.Add(Kk("Hazır açıklamalar (çift tık: düzenle)", Ui.Dikey(acTablo.Grid, Ui.Bosluk(8), acEkle)));
        }
        if (O.ModulAcik("personel")) K.Children.Add(Kk("Puantaj kodları", Ui.Dikey(pkTablo.Grid, Ui.Metin("Yeni kod / renk: Personel › Puantaj ekranındaki 'Kodlar' düğmesi.", 11.5, "Metin3"))));
        // This card holds only a navigation button to the "tanim/depolar" page.
        K.Children.Add(Kk("Depolar, makine konumları, atölyeler", Ui.Dugme("Aç →", () => AnaPencere.Git("tanim/depolar"))));
        return K;
    }

    private UIElement Donem()
    {
        AyarServisi sv = new AyarServisi(Db, O);
        // kilit is used both as the form's starting date and in the status line, so the two always
        // agree when the card is built.
        DateOnly? kilit = sv.DonemKilidi;
        Form f = new Form()
            .Tarih("t", "Bu tarih DAHİL öncesi kilitli", kilit, false)
            .CokSatir("g", "Gerekçe (kilidi geri almak için zorunlu)");
        Button kaydet = Ui.Dugme("Kaydet", () =>
        {
            // The selected date, which may be null if the field was cleared, is saved together
            // with the reason text.
            new AyarServisi(Db, O).DonemKilidiYaz(f.Tarih("t"), f.Metin("g"));
            Bildirim.Goster("Dönem kilidi kaydedildi.", BildirimTuru.Olumlu);
            Tekrar();
        }, "BirincilDugme");
        Button kaldir = Ui.Dugme("Kilidi kaldır", () =>
        {
            string? g = Ui.Sor("Kilidi kaldır", "Gerekçe (zorunlu):", "");
            // Only cancel returns early. An empty reason is still passed on with a null date,
            // which asks for the lock to be removed.
            if (g == null) return;
            new AyarServisi(Db, O).DonemKilidiYaz(null, g);
            Tekrar();
        }, "TehlikeDugme");
        // The status line shows "no lock" for null, otherwise the formatted date followed by "and
        // earlier".
        return Ui.Kart(Ui.Dikey(Ui.Stil("Dönem kilidi", "BolumBaslik"),
            Ui.Metin("Kilitli tarihe kadar olan belge, tahsilat/ödeme, stok hareketi ve puantaj kayıtları eklenemez ya da değiştirilemez. Mali müşavire teslim edilen ayı kilitleyin. Her değişiklik işlem geçmişine yazılır.", 12.5, "Metin2"),
            Ui.Bosluk(12), Ui.Metin(kilit == null ? "Şu an kilit yok." : "Şu an kilitli: " + Core.Ortak.Tarih.Yaz(kilit) + " ve öncesi", 13, "Metin", FontWeights.SemiBold),
            Ui.Bosluk(12), f.Ciz(2), Ui.Yatay(kaydet, kaldir)), 18);
    }
}
