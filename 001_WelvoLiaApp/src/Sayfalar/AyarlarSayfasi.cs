/*
 * Builds the settings page as a row of segment radio buttons, one for each section the current
 * user's permissions allow plus four that are always shown, above a content area. Checking a
 * button records its key and builds that section's content anew. Yenile reselects the requested or
 * last-used section and forces the Checked event, so the shown section is rebuilt from current
 * data. The file also covers a diagnostic-file export, a step-status text for approval requests,
 * and the company section, which holds the company form, the branch list and the window-title
 * options.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

public sealed partial class AyarlarSayfasi : Sayfa
{
    /// <summary>Açılışta gösterilecek sekme.</summary>
    public string? Baslangic { get; set; }

    /// <summary>
    /// Each entry pairs a key, a label and a builder that is only called when its button is
    /// checked, so a section's content is created lazily and recreated on every selection.
    /// </summary>
    protected override void Kur()
    {
        var sekmeler = new List<(string Anahtar, string Ad, Func<UIElement> Uret)>();
        if (O.Var("ayar.yonet")) sekmeler.Add(("firma", "Firma", Firma));
        if (O.Var("ayar.yonet")) sekmeler.Add(("profil", "İşletme profili", Profil));
        if (O.Var("kullanici.yonet")) sekmeler.Add(("kullanici", "Çalışanlar ve erişim", Kullanicilar));
        if (O.Var("ayar.yonet")) sekmeler.Add(("tanim", "Tanımlar", Tanimlar));
        if (O.Var("ayar.yonet")) sekmeler.Add(("belge", "Belge şablonları", BelgeSablonlari));
        if (O.Var("rapor.gor")) sekmeler.Add(("sozlesme", "Sözleşme ve formlar", SozlesmeSablonlari));
        if (O.Var("ayar.yonet")) sekmeler.Add(("ai", "MIVODOR AI", AiAyar));
        if (O.Var("ayar.yonet")) sekmeler.Add(("portal", "Müşteri portalı", MusteriPortali));
        if (O.Var("ayar.yonet")) sekmeler.Add(("entegrasyon", "Entegrasyonlar", Entegrasyonlar));
        if (O.Var("donem.kilit")) sekmeler.Add(("donem", "Dönem kilidi", Donem));
        if (O.Var("yedek")) sekmeler.Add(("yedek", "Yedekleme", Yedekleme));
        // These four sections need no permission, so the list is never empty and Yenile's First()
        // fallback always finds a button.
        sekmeler.Add(("guvenlik", "Güvenlik", Guvenlik));
        sekmeler.Add(("gorunum", "Görünüm", Gorunum));
        sekmeler.Add(("esitleme", "Veri ve eşitleme", Esitleme));
        sekmeler.Add(("lisans", "Lisans ve güncelleme", Lisans));

        foreach (var (anahtar, ad, uret) in sekmeler)
        {
            // The key is kept in Tag so Yenile can find the button for a section by key; the
            // shared GroupName makes the buttons mutually exclusive.
            var dugme = new RadioButton { Content = ad, GroupName = "ayar", Tag = anahtar };
            dugme.SetResourceReference(FrameworkElement.StyleProperty, "Segment");
            dugme.Checked += (_, _) => Ui.Guvenli(() =>
            {
                // Remembers the key so a later Yenile returns to the same section, and replaces
                // the whole content with a freshly built one each time.
                _aktif = anahtar;
                _ic.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = uret() };
            });
            _sekme.Children.Add(dugme);
        }

        Icerik(Ui.Dikey(
            _sekme,
            _ic
        ));
    }

    public override void Yenile()
    {
        // An explicit Baslangic wins over the remembered section; an empty _aktif, meaning nothing
        // has been selected yet, becomes null so no Tag matches and the first button is used.
        var hedef = Baslangic ?? (_aktif == "" ? null : _aktif);
        // Cleared so the requested start section applies once and later refreshes go back to the
        // remembered one.
        Baslangic = null;
        var secilen = _sekme.Children.OfType<System.Windows.Controls.RadioButton>().FirstOrDefault(x => (string)x.Tag == hedef)
            ?? _sekme.Children.OfType<System.Windows.Controls.RadioButton>().First();
        // Checked only fires on a change, so an already selected button is unchecked first;
        // setting it again then rebuilds the section's content.
        if (secilen.IsChecked ?? false) secilen.IsChecked = false;
        secilen.IsChecked = true;
    }

    private void Tekrar() => Yenile();

    private readonly System.Windows.Controls.ContentControl _ic;
    private readonly System.Windows.Controls.StackPanel _sekme = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 0, 14) };
    /// <summary>
    /// Empty until a section button has been checked.
    /// </summary>
    private string _aktif = "";

    public AyarlarSayfasi() : base("Ayarlar", "")
    {
        _ic = new System.Windows.Controls.ContentControl();
    }

    // ------------------------------------------------------------- destek --

    private void DestekDosyasi()
    {
        // The name carries the current time, for example a save at 14:05 gives a name ending
        // "-1405.txt".
        var d = new Microsoft.Win32.SaveFileDialog { Filter = "Metin dosyası|*.txt", FileName = $"mivodor-one-teshis-{DateTime.Now:yyyyMMdd-HHmm}.txt" };
        if (d.ShowDialog() != true) return;

        // A missing or unparseable stored value leaves the last-backup time null rather than
        // failing the export.
        var son = DateTime.TryParse(Db.AyarAl("son_yedek", ""), out var sonDeger) ? sonDeger : (DateTime?)null;
        long? bos = null;
        // Free space is measured on the drive holding U.Kok; any failure leaves it null and the
        // export continues.
        try { bos = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(U.Kok))!).AvailableFreeSpace; } catch { }

        var esitleme = Db.Esitleme;
        // Each health result becomes a (name, label, value) triple; Iyi maps to "İyi", Uyari to
        // "Uyarı" and any other state to "Sorun".
        var sagYeri = new Core.Servisler.SaglikServisi(Db, O).Olc(new Core.Servisler.SaglikGirdisi(
                son, bos, esitleme?.SonEsitleme, esitleme?.Kurulu == true, Hizmetler.Uygulama.Surum, null))
            .Select(x => (x.Ad, x.Durum switch { Core.Servisler.SaglikDurumu.Iyi => "İyi", Core.Servisler.SaglikDurumu.Uyari => "Uyarı", _ => "Sorun" }, x.Deger));
        var sonKayitlar = new List<string>();
        try
        {
            // Only the last two log files in name order are read; a read error stops the loop,
            // keeping whatever lines were gathered so far.
            foreach (var dosya in System.IO.Directory.GetFiles(Gunluk.Klasor, "*.log").OrderBy(x => x).TakeLast(2))
                sonKayitlar.AddRange(System.IO.File.ReadAllLines(dosya));
        }
        catch { }
        // Rounded to whole pixels, for example "1920×1080".
        var cozunurluk = $"{System.Windows.SystemParameters.PrimaryScreenWidth:0}×{System.Windows.SystemParameters.PrimaryScreenHeight:0}";

        // The UTF-8 encoding is created with its byte-order mark enabled, so the mark is written
        // at the start of the file.
        System.IO.File.WriteAllText(d.FileName,
            Core.Altyapi.DestekPaketi.Olustur(Hizmetler.Uygulama.Surum, Environment.OSVersion.VersionString, cozunurluk, sagYeri, sonKayitlar, DateTime.Now),
            new System.Text.UTF8Encoding(true));
        Bildirim.Goster("Teşhis dosyası kaydedildi. Destek talebinize ekleyebilirsiniz.", BildirimTuru.Olumlu);
    }

    /// <summary>
    /// A request with no steps, or with no step still pending, shows plain "Bekliyor"; otherwise
    /// the first pending step is shown, for example step 2 of 3 gives "Bekliyor · 2/3 · " followed
    /// by that step's text.
    /// </summary>
    private static string AdimDurum(KritikOnayServisi ko, KritikOnayTalebi t)
    {
        var adimlar = ko.Adimlar(t.Id);
        if (adimlar.Count == 0) return "Bekliyor";
        var aktif = adimlar.FirstOrDefault(x => x.Durum == OnayAdimDurumu.Bekliyor);
        return aktif is null ? "Bekliyor" : $"Bekliyor · {aktif.Sira}/{adimlar.Count} · {ko.AdimMetni(aktif)}";
    }

    private UIElement Firma()
    {
        // The form is read without tracking; saving goes through AyarServisi, which writes the
        // single company row.
        var f_nesne = Db.Firma.AsNoTracking().FirstOrDefault() ?? new FirmaBilgi();
        var f = new Form()
            .Metin("ad", "Kısa ad (programda görünen ad)", f_nesne.Ad, true)
            .Metin("unvan", "Ticari unvan", f_nesne.Unvan, genis: true)
            .Metin("vd", "Vergi dairesi", f_nesne.VergiDairesi)
            .Metin("vn", "Vergi no / TCKN", f_nesne.VergiNo)
            .CokSatir("adres", "Adres", f_nesne.Adres)
            .Metin("tel", "Telefon", f_nesne.Telefon)
            .Metin("eposta", "E-posta", f_nesne.Eposta)
            .Metin("iban", "IBAN", f_nesne.Iban);
        // After a save the main window's header info is refreshed, since it shows company data.
        var kaydet = Ui.Dugme("Kaydet", () => Kaydet(() =>
        {
            new AyarServisi(Db, O).FirmaBilgisiYaz(new FirmaBilgi
            {
                Ad = f.Metin("ad"), Unvan = f.Metin("unvan"), VergiDairesi = f.Metin("vd"),
                VergiNo = f.Metin("vn"), Adres = f.Metin("adres"), Telefon = f.Metin("tel"),
                Eposta = f.Metin("eposta"), Iban = f.Metin("iban")
            });
            AnaPencere.Mevcut?.UstBilgiYenile();
        }, "Firma bilgileri kaydedildi."), "BirincilDugme");
        var subeTablo = new Tablo()
            .Kolon<Core.Veri.Sube>("Şube / iş yeri", s => s.Ad, genislik: 2)
            .Kolon<Core.Veri.Sube>("Adres", s => s.Adres, genislik: 3)
            .Kolon<Core.Veri.Sube>("Durum", s => s.Aktif ? "Aktif" : "Pasif", genislik: 1);
        // The branch table is filled once when the section is built; changes show after Yenile
        // rebuilds the section.
        subeTablo.Doldur(Db.Subeler.AsNoTracking().ToList());
        subeTablo.Grid.MaxHeight = 200;
        // Opens the branch form for an existing row or a new one; Id 0 marks a new branch, which
        // gets the "Yeni şube" title and no delete button.
        void SubeAc(object nesne)
        {
            var s = (Core.Veri.Sube)nesne;
            var sf = new Form()
                    .Metin("ad", "Şube / iş yeri adı", s.Ad)
                    .CokSatir("adres", "Adres", s.Adres)
                    .Metin("telefon", "Telefon", s.Telefon)
                    .Onay("aktif", "Etkin", s.Aktif);
            // The save callback calls Yenile so the section, and with it the branch table, is
            // rebuilt, then returns Kaydet's result.
            FormPaneli(s.Id == 0 ? "Yeni şube" : "Şube", sf,
                () => { var tamam = Kaydet(() => new AyarServisi(Db, O).SubeKaydet(new Core.Veri.Sube { Id = s.Id, Ad = sf.Metin("ad"), Adres = sf.Metin("adres"), Telefon = sf.Metin("telefon"), Aktif = sf.Onay("aktif") }), "Şube kaydedildi."); Yenile(); return tamam; },
                ek: s.Id == 0 ? [] : [Ui.Dugme("Sil", () => Kaydet(() => new AyarServisi(Db, O).SubeSil(s.Id), "Silindi."), stil: "TehlikeDugme")]);
        }
        subeTablo.Acildi += SubeAc;

        // Görünen ad: önizleme ve seçenekler
        var baslik_tercih = U.BaslikTercihi;
        var onizleme = Ui.Metin("", 13, "Metin", System.Windows.FontWeights.SemiBold, true);
        // The initial states are set before the Checked/Unchecked handlers are attached below, so
        // loading the current values does not write settings.
        var fg = new CheckBox { Content = "Başlıkta firma adını (ve varsa logosunu) göster" }; fg.IsChecked = baslik_tercih.FirmaGoster;
        var mg = new CheckBox { Content = "Başlıkta etkin modülü / ekranı göster", Margin = new(0, 6, 0, 0) }; mg.IsChecked = baslik_tercih.ModulGoster;
        // The preview uses a fixed sample screen name and the live checkbox states.
        void Onizle() => onizleme.Text = "Başlık önizlemesi: " + BaslikMetni.Pencere(new BaslikTercihi(fg.IsChecked == true, mg.IsChecked == true), U.FirmaGorunenAd, "Olay kaydı");
        // Each toggle is written and saved at once; the audit entry records the key and
        // "açık"/"kapalı", then the preview and the live window title are refreshed.
        void BaslikAyariYaz(string anahtar, bool deger)
        {
            Db.AyarYaz(anahtar, deger ? "1" : "0");
            Db.Kaydet("pencere.baslik", "Ayar", anahtar, deger ? "açık" : "kapalı");
            Db.SaveChanges();
            Onizle();
            AnaPencere.Mevcut?.BaslikBilgi();
        }
        fg.Checked += (_, _) => BaslikAyariYaz(BaslikMetni.FirmaAnahtar, true); fg.Unchecked += (_, _) => BaslikAyariYaz(BaslikMetni.FirmaAnahtar, false);
        mg.Checked += (_, _) => BaslikAyariYaz(BaslikMetni.ModulAnahtar, true); mg.Unchecked += (_, _) => BaslikAyariYaz(BaslikMetni.ModulAnahtar, false);
        // Fills the preview once with the loaded states; later changes update it through
        // BaslikAyariYaz.
        Onizle();

        var pencereBaslik = Ui.Kart(Ui.Dikey(
            Ui.Stil("Pencere başlığı ve görünüm", "BolumBaslik"),
            Ui.Metin("Varsayılan başlık yalnız ürün adıdır: MIVODOR ONE Business. Firma adı olarak \"Kısa ad\" kullanılır (boşsa ticari unvan); belgelerde her zaman ticari unvan yazar. Logo, belgelerdeki firma logosudur (Ayarlar › Belge şablonları). Bu ayarlar bu firmaya özeldir ve her bilgisayarda aynıdır.", 12, "Metin3", sar: true),
            Ui.Bosluk(8), fg, mg, Ui.Bosluk(10), onizleme));
        // Three cards stacked: company form with its save button, window-title options, and the
        // branch list with a button that opens an empty, active branch form.
        return Ui.Dikey(Ui.Kart(Ui.Dikey(Ui.Stil("Firma bilgileri", "BolumBaslik"), f.Ciz(2), kaydet)),
                     Ui.Bosluk(12), pencereBaslik, Ui.Bosluk(12),
                     Ui.Kart(Ui.Dikey(Ui.Stil("Şubeler", "BolumBaslik"), subeTablo.Grid,
                                  Ui.Bosluk(8), Ui.Dugme("+ Şube", () => SubeAc(new Core.Veri.Sube { Aktif = true })))));
    }
}
