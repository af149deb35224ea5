/*
 * Runs a tender-bidding wizard from a page that lists tenders. Opening a tender builds a panel
 * with step tabs, and Ciz draws the chosen step (info, file upload, schedule reading, items, price
 * scenarios, checks, export) into one shared ContentControl. The open tender, current step,
 * selected file, selected scenario and any manual sheet/column setting live in fields, so they
 * survive each rebuild, and opening a different tender resets them. Data calls go through a
 * service built from Db and O, and most edit actions end by calling Ac again so the panel is
 * redrawn from current data. Write rights gate the edit buttons, and users without price
 * visibility see only steps 1–4.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// İhalelerim — idarenin teklif cetveli üzerinden teklif: bilgiler, dosya, cetvel okuma, kalemler, fiyat senaryoları,
/// kontrol listesi ve dışa aktarma. İdarenin dosyasına yalnız fiyat ve tutar yazılır.
/// </summary>
public sealed class IhalelerSayfasi : Sayfa
{
    /// <summary>
    /// Step titles, indexed by step number minus one. Stored steps 1–7 map to these; the list shows
    /// 8 or more as exported.
    /// </summary>
    private static readonly string[] Adimlar = ["Bilgiler", "Dosya", "Cetvel", "Kalemler", "Fiyatlar", "Kontrol", "Dışa aktar"];
    /// <summary>
    /// Schedule fields paired with their labels. The preview summary uses them to describe the
    /// recognized column mapping, and the settings form uses them to build one column-letter box
    /// per field.
    /// </summary>
    private static readonly (CetvelAlani A, string Ad)[] Alanlar =
    [
        (CetvelAlani.SiraNo, "Sıra no"), (CetvelAlani.PozNo, "Poz no"), (CetvelAlani.Aciklama, "Açıklama"), (CetvelAlani.Birim, "Birim"),
        (CetvelAlani.Miktar, "Miktar"), (CetvelAlani.Fiyat, "Birim fiyat"), (CetvelAlani.Tutar, "Tutar"),
    ];
    private readonly Tablo _t = new();
    private ContentControl _ic = new();
    /// <summary>
    /// _id is the tender open in the wizard (0 until one is opened). _adim is the visible step,
    /// 1–7.
    /// </summary>
    private int _id, _adim = 1;
    /// <summary>
    /// Selected uploaded file and selected scenario. Null means the step picks a default the next
    /// time it is drawn.
    /// </summary>
    private int? _dosya, _senaryo;
    /// <summary>Elle seçilen sayfa / başlık satırı / sütunlar; null iken cetvel kendiliğinden tanınır.</summary>
    private (string Sayfa, int Baslik, SutunEslesme Eslesme)? _ayar;

    public IhalelerSayfasi() : base("İhalelerim",
        "İdarenin teklif cetvelini yükleyin, kalemleri kontrol edin, senaryolarla fiyatlayın ve fiyatları aynı dosyaya yazdırın. Dosyada fiyat ve tutar hücreleri dışında hiçbir şey değişmez.") { }

    /// <summary>
    /// Each access constructs a new service over the page's Db and O.
    /// </summary>
    private IhaleServisi S => new(Db, O);
    /// <summary>
    /// Yaz is the general tender write right. FiyatYaz is a separate right for prices, scenarios
    /// and bulk rates.
    /// </summary>
    private bool Yaz => Yazabilir("ihale", "ihale.yaz");
    private bool FiyatYaz => Yazabilir("ihale", "ihale.fiyat");

    protected override void Kur()
    {
        // The step label clamps the name index but keeps the raw number. For example, SihirbazAdim
        // 3 gives "3. Cetvel", 8 gives "Dışa aktarıldı", and 0 gives "0. Bilgiler".
        _t.Kolon<Ihale>("No", x => x.No, KolonTuru.Metin, 0.6)
          .Kolon<Ihale>("İşin adı", x => x.Ad, KolonTuru.Metin, 2.4)
          .Kolon<Ihale>("İKN", x => x.Ikn, KolonTuru.Metin, 0.8)
          .Kolon<Ihale>("İdare", x => x.Idare, KolonTuru.Metin, 1.4)
          .Kolon<Ihale>("İhale tarihi", x => x.IhaleTarihi, KolonTuru.Tarih)
          .Kolon<Ihale>("Teklif türü", x => IhaleOrtak.TurAd(x.TeklifTuru), KolonTuru.Metin, 1)
          .Kolon<Ihale>("Adım", x => x.SihirbazAdim >= 8 ? "Dışa aktarıldı" : $"{x.SihirbazAdim}. {Adimlar[Math.Clamp(x.SihirbazAdim, 1, 7) - 1]}", KolonTuru.Metin, 0.9)
          .Kolon<Ihale>("Durum", x => IhaleOrtak.DurumAd(x.Durum), KolonTuru.Rozet, 0.9,
              x => x.Durum switch { IhaleDurumu.Kazanildi => "#183FBF7F", IhaleDurumu.Kaybedildi or IhaleDurumu.Iptal => "#22EF5F57", _ => null });
        // Double-clicking a row opens that tender's wizard panel.
        _t.Acildi += o => Ac(((Ihale)o).Id);
        if (Yaz) Eylem("+ İhale", Yeni, "BirincilDugme");
        DisaAktarEylemleri(k => _t.RaporTablosu("İhaleler", "", k), _t);
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile() => _t.Doldur(S.Liste());

    public override void Yeni()
    {
        // Guarded here as well as at the button, because Yeni can be called without the button.
        if (!Yaz) return;
        var f = BilgiFormu(new Ihale());
        FormPaneli("Yeni ihale", f, () =>
        {
            // Id 0 makes the service create a new tender. The returned entity supplies the No for
            // the message and the Id for opening.
            var i = BilgiKaydet(0, f);
            Bildirim.Goster(i.No + " açıldı. Sıradaki adım: idarenin teklif cetveli dosyası.", BildirimTuru.Olumlu);
            // Opened after the form panel closes; Kaydet has moved the wizard to the file step.
            Dispatcher.InvokeAsync(() => Ac(i.Id));
            return true;
        });
    }

    /// <summary>
    /// Builds the info form used for new tenders and for step 1. Its field keys must match the keys
    /// BilgiKaydet reads back.
    /// </summary>
    private static Form BilgiFormu(Ihale i) => new Form()
        .Metin("ad", "İşin adı", i.Ad, true, "", true)
        .Metin("ikn", "İKN", i.Ikn, false, "ör. 2026/123456")
        .Metin("idare", "İdare", i.Idare)
        .Tarih("ilan", "İlan tarihi", i.IlanTarihi)
        .Tarih("ihale", "İhale tarihi", i.IhaleTarihi)
        .Secim("tur", "Teklif türü", EnumSec<IhaleTeklifTuru>(IhaleOrtak.TurAd), i.TeklifTuru, true)
        .Secim("durum", "Durum", EnumSec<IhaleDurumu>(IhaleOrtak.DurumAd), i.Durum, true)
        .Miktar("kar", "Varsayılan kâr oranı (%)", i.VarsayilanKarOrani, false, "ilk senaryonun kâr oranı")
        .CokSatir("aciklama", "Açıklama", i.Aciklama);

    /// <summary>
    /// Builds a fresh Ihale from the form and saves it. Id 0 inserts; any other id updates that
    /// tender.
    /// </summary>
    private Ihale BilgiKaydet(int id, Form f) => S.Kaydet(new Ihale
    {
        Id = id, Ad = f.Metin("ad"), Ikn = f.Metin("ikn"), Idare = f.Metin("idare"), IlanTarihi = f.Tarih("ilan"),
        IhaleTarihi = f.Tarih("ihale"), TeklifTuru = f.Secili<IhaleTeklifTuru>("tur"), Durum = f.Secili<IhaleDurumu>("durum"),
        VarsayilanKarOrani = f.Miktar("kar"), Aciklama = f.Metin("aciklama"),
    });

    /// <summary>İhale sihirbazı; başka bir ihale açılınca kaldığı adımdan başlar.</summary>
    internal void Ac(int id)
    {
        // Reloads the tender on every call, so tab labels and the title reflect the latest saved
        // state.
        var ih = S.Getir(id);
        // State is reset only when switching tenders. Reopening the same tender after a save keeps
        // the current step, file, scenario and manual setting. The start step comes from stored
        // progress and is clamped, so a tender stored at 8 (exported) opens on step 7.
        if (id != _id) { _id = id; _adim = Math.Clamp(ih.SihirbazAdim, 1, 7); _dosya = _senaryo = null; _ayar = null; }
        // Fiyat adımları fiyatı göremeyene hiç gösterilmez.
        bool fiyat = S.FiyatGorebilir;
        // A user without price visibility who was on step 5–7 is moved back to step 4.
        if (!fiyat && _adim > 4) _adim = 4;
        var sekme = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        // Creates 7 tabs with price visibility and 4 without.
        for (int n = 1; n <= (fiyat ? 7 : 4); n++)
        {
            // Copies the loop variable so each Checked handler captures its own step number
            // instead of the loop's final value.
            int a = n;
            var d = new RadioButton { Content = $"{a}. {Adimlar[a - 1]}", GroupName = "ihale", IsChecked = a == _adim };
            d.SetResourceReference(StyleProperty, "Segment");
            d.Checked += (_, _) =>
            {
                // Worked example of the rule below: with stored step 5, clicking tab 6 saves 6,
                // updates the captured ih and refreshes the list. Clicking tab 7 straight from 5
                // saves nothing, because 7 is not 5 + 1.
                _adim = a;
                // 5–7. adımlara sırayla geçildikçe sihirbaz ilerler; 2–4 ve 8'i servis kendisi yazar.
                if (a >= 5 && a == ih.SihirbazAdim + 1 && Yaz) { S.AdimYaz(id, a); ih.SihirbazAdim = a; Yenile(); }
                Ciz();
            };
            sekme.Children.Add(d);
        }
        // Her açılışta yeni kap: eskisi önceki panel içeriğinin çocuğu olarak kalır.
        _ic = new ContentControl();
        // Fills the new container before the panel opens, so the step is visible immediately.
        Ciz();
        PanelGenislik = 1000;
        PanelAc($"{ih.No} · {ih.Ad} — {IhaleOrtak.DurumAd(ih.Durum)}", Ui.Dikey(sekme, _ic));
    }

    /// <summary>
    /// The default arm covers step 7. Drawing runs inside Ui.Guvenli.
    /// </summary>
    private void Ciz() => Ui.Guvenli(() => _ic.Content = _adim switch
    {
        1 => Bilgiler(), 2 => Dosyalar(), 3 => Cetvel(), 4 => Kalemler(), 5 => Fiyatlar(), 6 => Kontrol(), _ => Aktar()
    });

    /// <summary>Özet, altında eylem düğmeleri ve tablo.</summary>
    private static StackPanel Liste(Tablo t, string ozet, params Button[] d)
    {
        // Caps the table height at 460 inside the wizard panel.
        t.Grid.MaxHeight = 460;
        // With no buttons, an empty Border takes the button row's place in the stack.
        return Ui.Dikey(Ui.Metin(ozet, 12.5, "Metin3"), Ui.Bosluk(6), d.Length == 0 ? new Border() : Ui.Yatay(d), Ui.Bosluk(6), t.Grid);
    }

    private UIElement Bilgiler()
    {
        // The form is rebuilt from freshly loaded data each time step 1 is drawn.
        var f = BilgiFormu(S.Getir(_id));
        var p = Ui.Dikey(f.Ciz(2));
        if (!Yaz) return p;
        var k = Ui.Dugme("Kaydet", () =>
        {
            BilgiKaydet(_id, f);
            Bildirim.Goster("İhale kaydedildi.", BildirimTuru.Olumlu);
            // Refreshes the list, then redraws. _id is unchanged, so Ac keeps the user on step 1.
            Yenile(); Ac(_id);
        }, "BirincilDugme");
        k.HorizontalAlignment = HorizontalAlignment.Left;
        p.Children.Add(k);
        return p;
    }

    private UIElement Dosyalar()
    {
        var t = new Tablo()
            .Kolon<IhaleDosya>("Dosya", x => x.Ad, KolonTuru.Metin, 2)
            .Kolon<IhaleDosya>("Boyut", x => Miktar.Yaz(x.Boyut / 1024m) + " KB", KolonTuru.Metin, 0.6)
            .Kolon<IhaleDosya>("Yükleme", x => x.Yukleme, KolonTuru.TarihSaat)
            .Kolon<IhaleDosya>("Aktarım", x => x.IceAktarildi ? $"{x.Sayfa} · başlık {x.BaslikSatiri}. satır" : "aktarılmadı", KolonTuru.Metin, 1.2);
        t.Doldur(S.Dosyalar(_id));
        // Without write rights the array is empty, and Liste leaves out the button row.
        var d = Yaz ? new[] { Ui.Dugme("Dosya yükle…", Yukle, "BirincilDugme") } : [];
        return Ui.Dikey(IhaleOrtak.Not("İdarenin teklif cetveli Excel dosyasını (.xlsx, .xlsm, .xls) yükleyin. Dosya değiştirilmeden saklanır; dışa aktarmada aynı dosyaya yalnız fiyat ve tutar yazılır."),
            Liste(t, "Yüklenen dosyalar", d));
    }

    private void Yukle()
    {
        var d = new Microsoft.Win32.OpenFileDialog { Title = "İdarenin teklif cetveli", Filter = "Excel|*.xlsx;*.xlsm;*.xls" };
        if (d.ShowDialog() != true) return;
        // The whole file is read into memory and stored under its bare file name.
        var dosya = S.DosyaYukle(_id, Path.GetFileName(d.FileName), File.ReadAllBytes(d.FileName));
        Bildirim.Goster(dosya.Ad + " yüklendi. Sıradaki adım: cetveli okuma.", BildirimTuru.Olumlu);
        // The upload becomes the selected file, any manual setting is cleared, and the wizard
        // jumps to step 3. Ac keeps these values because the tender id has not changed.
        _dosya = dosya.Id; _ayar = null; _adim = 3;
        Yenile(); Ac(_id);
    }

    private UIElement Cetvel()
    {
        var dosyalar = S.Dosyalar(_id);
        // With no uploaded files, this step shows only a hint.
        if (dosyalar.Count == 0) return IhaleOrtak.Not("Önce \"Dosya\" adımında idarenin teklif cetvelini yükleyin.");
        // Falls back to the first file when nothing is selected or the selected id is no longer in
        // the list.
        var d = dosyalar.FirstOrDefault(x => x.Id == _dosya) ?? dosyalar[0];
        // Stores the fallback so the import and settings handlers use the same file that is shown.
        _dosya = d.Id;
        var secenek = dosyalar.Select(x => new Secenek(x.Id, x.Ad + (x.IceAktarildi ? " (aktarıldı)" : ""))).ToList();
        // d comes from dosyalar, so First always finds its option.
        var sec = new ComboBox { Width = 360, ItemsSource = secenek, SelectedItem = secenek.First(x => Equals(x.Deger, d.Id)) };
        // Changing the file clears the manual setting, which belonged to the previous file, and
        // redraws the preview.
        sec.SelectionChanged += (_, _) => { _dosya = (sec.SelectedItem as Secenek)?.Deger as int?; _ayar = null; Ciz(); };
        var ust = Ui.Dikey(Ui.Yatay(Ui.Metin("Dosya:  "), sec), Ui.Bosluk(8));
        CetvelOnizleme on;
        // Elle ayar yoksa önce aktarımda kaydedilen ayar, o da yoksa cetvelin kendisi tanınır.
        try
        {
            // Precedence: a manual setting (_ayar) first, then the sheet, header row and mapping
            // saved at the last import, then automatic recognition.
            on = _ayar is { } a ? S.Onizle(d.Id, a.Sayfa, a.Baslik, a.Eslesme)
                : d.IceAktarildi ? S.Onizle(d.Id, d.Sayfa, d.BaslikSatiri, SutunEslesme.JsondanOku(d.Eslesme)) : S.Onizle(d.Id);
        }
        catch (IsKuraliHatasi x)
        {
            // When reading fails with a business-rule error, the page shows the message and a
            // button to pick sheet and columns by hand. The settings form opens with no defaults.
            ust.Children.Add(Ui.Uyari(x.Message));
            ust.Children.Add(Ui.Yatay(Ui.Dugme("Sayfa / sütunları seç…", () => Ayarla(d.Id, null), "BirincilDugme")));
            return ust;
        }
        var t = new Tablo()
            .Kolon<OkunanKalem>("Satır", x => x.Satir, KolonTuru.Sayi, 0.4)
            .Kolon<OkunanKalem>("Sıra", x => x.SiraNo, KolonTuru.Metin, 0.4)
            .Kolon<OkunanKalem>("Poz no", x => x.PozNo, KolonTuru.Metin, 0.9)
            .Kolon<OkunanKalem>("Açıklama", x => x.Aciklama, KolonTuru.Metin, 2.4)
            .Kolon<OkunanKalem>("Birim", x => x.Birim, KolonTuru.Metin, 0.5)
            .Kolon<OkunanKalem>("Miktar", x => x.Miktar, KolonTuru.Miktar, 0.8)
            .Kolon<OkunanKalem>("Durum", x => IhaleOrtak.KalemDurumAd(x.Durum), KolonTuru.Rozet, 0.8, x => IhaleOrtak.KalemRenk(x.Durum))
            .Kolon<OkunanKalem>("Uyarı", x => x.Uyari, KolonTuru.Metin, 1.4);
        t.Doldur(on.Kalemler);
        // Lists only the fields whose mapped column number is above 0, each with its column letter
        // from ExcelKitap.SutunHarf.
        var sutunlar = string.Join(", ", Alanlar.Where(x => on.Eslesme[x.A] > 0).Select(x => x.Ad + " " + ExcelKitap.SutunHarf(on.Eslesme[x.A])));
        // Shows at most six preview warnings.
        foreach (var u in on.Uyarilar.Take(6)) ust.Children.Add(Ui.Uyari(u));
        var b = new List<Button>();
        if (Yaz) b.Add(Ui.Dugme($"İçe aktar ({on.KalemSayisi} kalem)", () =>
        {
            // The existing item count decides whether the import needs confirmation and whether
            // the service is asked to replace the old items.
            int eski = S.Kalemler(_id).Count;
            if (eski > 0 && !Ui.Onayla("Yeniden içe aktar", $"Bu ihalede {eski} kalem var. Yeniden aktarma eski kalemleri, bütün senaryolardaki fiyatlarını ve yaklaşık maliyetlerini kaldırır; metraj satırları kalır ama kalem bağları çözülür.", "Aktar", true)) return;
            // Imports with the sheet, header row and mapping of the preview on screen, so the
            // stored items match what the user checked.
            int n = S.IceAktar(d.Id, on.Sayfa, on.BaslikSatiri, on.Eslesme, eski > 0);
            Bildirim.Goster($"{n} kalem aktarıldı. Sıradaki adım: kalemlerin kontrolü.", BildirimTuru.Olumlu);
            // Clearing _ayar lets later previews use the setting now saved with the file.
            _ayar = null; _adim = 4;
            Yenile(); Ac(_id);
        }, "BirincilDugme"));
        // The settings form is prefilled from the current preview.
        b.Add(Ui.Dugme("Sayfa / sütunları seç…", () => Ayarla(d.Id, on)));
        // The total-row part appears only when the preview reports one.
        ust.Children.Add(Liste(t, $"{on.Sayfa} · başlık {on.BaslikSatiri}. satır · {sutunlar}{(on.ToplamSatiri is int ts ? $" · toplam satırı {ts}" : "")} · " +
            $"{on.KalemSayisi} kalem ({on.PozluSayisi} pozlu) · miktarı eksik {on.EksikMiktar} · birimi hatalı {on.HataliBirim} · şüpheli formül {on.SupheliFormul} · belirsiz {on.Belirsiz}", [.. b]));
        return ust;
    }

    private void Ayarla(int dosyaId, CetvelOnizleme? on)
    {
        // Sheet choices come from the service for this file. The header row is required.
        var f = new Form()
            .Secim("sayfa", "Çalışma sayfası", S.Sayfalar(dosyaId).Select(x => new Secenek(x, x)), on?.Sayfa, true)
            .Sayi("baslik", "Başlık satırı", on?.BaslikSatiri, true);
        // One text box per schedule field, prefilled with the mapped column letter, or empty when
        // the field is unmapped.
        foreach (var (a, ad) in Alanlar)
            f.Metin(a.ToString(), ad + " sütunu", on is not null && on.Eslesme[a] > 0 ? ExcelKitap.SutunHarf(on.Eslesme[a]) : "", false, "ör. C; boş = yok");
        FormPaneli("Cetvel ayarları", f, () =>
        {
            var e = new SutunEslesme();
            // Each entered letter is converted to a column number with ExcelKitap.SutunNo. The box
            // hint says an empty value means no column.
            foreach (var (a, _) in Alanlar) e[a] = ExcelKitap.SutunNo(f.Metin(a.ToString()));
            // The header row field is required, so its value is read without a null check.
            _ayar = (f.SeciliMetin("sayfa"), f.Sayi("baslik")!.Value, e);
            // Redraws after the form panel closes. Cetvel then previews with this manual setting
            // first.
            Dispatcher.InvokeAsync(() => Ac(_id));
            return true;
        }, "Önizle");
    }

    private UIElement Kalemler()
    {
        var l = S.Kalemler(_id);
        var t = new Tablo()
            .Kolon<IhaleKalem>("Sıra", x => x.SiraNo, KolonTuru.Metin, 0.4)
            .Kolon<IhaleKalem>("Poz no", x => x.PozNo, KolonTuru.Metin, 0.9)
            .Kolon<IhaleKalem>("Açıklama", x => x.Aciklama, KolonTuru.Metin, 2.6)
            .Kolon<IhaleKalem>("Birim", x => x.Birim, KolonTuru.Metin, 0.5)
            .Kolon<IhaleKalem>("Miktar", x => x.Miktar, KolonTuru.Miktar, 0.8)
            .Kolon<IhaleKalem>("Durum", x => IhaleOrtak.KalemDurumAd(x.Durum), KolonTuru.Rozet, 0.8, x => IhaleOrtak.KalemRenk(x.Durum))
            .Kolon<IhaleKalem>("Uyarı", x => x.Uyari, KolonTuru.Metin, 1.4);
        t.Doldur(l);
        // Item editing by double-click is wired only for users with write rights.
        if (Yaz) t.Acildi += o => KalemDuzelt((IhaleKalem)o);
        // Items needing review are all rows whose status is neither Tamam nor Baslik. Header rows
        // are also left out of the item count.
        int sorunlu = l.Count(x => x.Durum is not (KalemDurumu.Tamam or KalemDurumu.Baslik));
        return Liste(t, $"{l.Count(x => x.Durum != KalemDurumu.Baslik)} kalem · {sorunlu} kalem kontrol istiyor. Düzeltme yalnız bu ihalede geçerlidir; idarenin dosyasındaki miktar değişmez." +
            (Yaz ? " Düzeltmek için satırı çift tıklayın." : ""));
    }

    private void KalemDuzelt(IhaleKalem k)
    {
        var f = new Form()
            .Metin("poz", "Poz no", k.PozNo).Metin("birim", "Birim", k.Birim)
            .Metin("aciklama", "Açıklama", k.Aciklama, false, "", true)
            .Miktar("miktar", "Miktar", k.Miktar, true, "sıfır: kalem iptal")
            .Metin("kategori", "Kategori", k.Kategori)
            .Onay("baslik", "Başlık satırı (fiyatlanmaz)", k.Durum == KalemDurumu.Baslik)
            .CokSatir("not", "Not", k.Not);
        // The panel title uses the row number, or the position number when the row number is
        // empty.
        FormPaneli("Kalem " + (k.SiraNo != "" ? k.SiraNo : k.PozNo), f, () =>
        {
            // Status is saved as either Baslik or Tamam, so saving sets the item to Tamam unless
            // the header box is ticked.
            S.KalemDuzelt(new IhaleKalem
            {
                Id = k.Id, PozNo = f.Metin("poz"), Birim = f.Metin("birim"), Aciklama = f.Metin("aciklama"), Miktar = f.Miktar("miktar"),
                Kategori = f.Metin("kategori"), Not = f.Metin("not"), Durum = f.Onay("baslik") ? KalemDurumu.Baslik : KalemDurumu.Tamam,
            });
            Dispatcher.InvokeAsync(() => Ac(_id));
            return true;
        }, "Kaydet", k.Uyari != "" ? Ui.Uyari(k.Uyari) : null);
    }

    /// <summary>5–7. adımlarda ortak senaryo seçimi; ilk açılışta asıl senaryo.</summary>
    private UIElement SenaryoSecici(List<IhaleSenaryo> l)
    {
        // Keeps the current scenario if it is still in the list. Otherwise it takes the main one
        // (Asil), then the first one, and finally null when the tender has no scenarios.
        _senaryo = l.FirstOrDefault(x => x.Id == _senaryo)?.Id ?? l.FirstOrDefault(x => x.Asil)?.Id ?? l.FirstOrDefault()?.Id;
        var s = l.Select(x => new Secenek(x.Id, x.Ad + (x.Asil ? " (asıl)" : ""))).ToList();
        // SelectedItem stays null when there is no scenario to select.
        var c = new ComboBox { Width = 300, ItemsSource = s, SelectedItem = s.FirstOrDefault(x => Equals(x.Deger, _senaryo)) };
        c.SelectionChanged += (_, _) => { _senaryo = (c.SelectedItem as Secenek)?.Deger as int?; Ciz(); };
        return Ui.Dikey(Ui.Yatay(Ui.Metin("Senaryo:  "), c), Ui.Bosluk(8));
    }

    private UIElement Fiyatlar()
    {
        var l = S.Senaryolar(_id);
        var p = Ui.Dikey(SenaryoSecici(l));
        var b = new List<Button>();
        if (FiyatYaz) b.Add(Ui.Dugme("+ Senaryo", () => SenaryoEkle(l)));
        // Without a scenario, only the add-scenario button is shown.
        if (_senaryo is not int sid) { p.Children.Add(Ui.Yatay([.. b])); return p; }
        var t = new Tablo()
            .Kolon<KalemSatir>("Poz no", x => x.Kalem.PozNo, KolonTuru.Metin, 0.9)
            .Kolon<KalemSatir>("Açıklama", x => x.Kalem.Aciklama, KolonTuru.Metin, 2.2)
            .Kolon<KalemSatir>("Birim", x => x.Kalem.Birim, KolonTuru.Metin, 0.4)
            .Kolon<KalemSatir>("Miktar", x => x.Kalem.Miktar, KolonTuru.Miktar, 0.7)
            .Kolon<KalemSatir>("Teklif b.f.", x => x.Teklif, KolonTuru.Para, 0.8,
                x => x.Teklif is null && x.Kalem.Durum != KalemDurumu.Baslik ? "#22F0B42F" : null)
            .Kolon<KalemSatir>("Teklif tutarı", x => x.TeklifTutar, KolonTuru.Para, 0.9)
            .Kolon<KalemSatir>("Maliyet b.f.", x => x.Maliyet, KolonTuru.Para, 0.8)
            .Kolon<KalemSatir>("Maliyet tutarı", x => x.MaliyetTutar, KolonTuru.Para, 0.9)
            .Kolon<KalemSatir>("Referans tutar", x => x.ReferansTutar, KolonTuru.Para, 0.9);
        // Rows are loaded once, and the same list feeds the table and the item ids given to the
        // bulk rate.
        var satirlar = S.Satirlar(sid);
        t.Doldur(satirlar);
        if (FiyatYaz)
        {
            t.Acildi += o => FiyatGir(sid, (KalemSatir)o);
            // The "make main" button appears only on scenarios that are not already the main one.
            if (!l.First(x => x.Id == sid).Asil) b.Add(Ui.Dugme("Asıl senaryo yap", () => { S.SenaryoAsil(sid); Ciz(); }));
            b.Add(Ui.Dugme("Toplu oran…", () => TopluOran(sid, satirlar.Select(x => x.Kalem.Id).ToList())));
        }
        // The history button is offered even without price rights. Undo inside the history is
        // gated separately.
        b.Add(Ui.Dugme("Toplu oran geçmişi", () => Islemler(sid)));
        p.Children.Add(Liste(t, "Asıl senaryo sözleşmeye ve hakedişe geçer." + (FiyatYaz ? " Birim fiyat girmek için satırı çift tıklayın." : ""), [.. b]));
        return p;
    }

    private void FiyatGir(int sid, KalemSatir s)
    {
        // Header rows carry no price, so double-clicking them does nothing.
        if (s.Kalem.Durum == KalemDurumu.Baslik) return;
        var f = new Form().SaltOkunur("Kalem", $"{s.Kalem.PozNo} {s.Kalem.Aciklama}", true)
            .SaltOkunur("Miktar", Miktar.Yaz(s.Kalem.Miktar) + " " + s.Kalem.Birim)
            .Para("teklif", "Teklif birim fiyatı", s.Teklif)
            .Para("maliyet", "Maliyet birim fiyatı", s.Maliyet);
        FormPaneli("Birim fiyat", f, () =>
        {
            // Boş fiyat kalemi bilerek fiyatsız bırakır. Yalnız değişen yazılır: maliyet yazımı analiz bağını da kaldırır.
            long? teklif = f.ParaBos("teklif"), maliyet = f.ParaBos("maliyet");
            // Compares with the values shown when the form opened. Changing only the offer price
            // leaves the cost untouched, which keeps its analysis link.
            if (teklif != s.Teklif) S.TeklifYaz(sid, s.Kalem.Id, teklif);
            if (maliyet != s.Maliyet) S.MaliyetYaz(sid, s.Kalem.Id, maliyet);
            Dispatcher.InvokeAsync(() => Ac(_id));
            return true;
        }, "Kaydet", null, s.Kalem.ReferansKurus is long r ? Ui.Metin("Referans birim fiyatı: " + Para.Yaz(r), 11.5, "Metin3") : null);
    }

    private void SenaryoEkle(List<IhaleSenaryo> l)
    {
        // The default name uses the next letter. With two existing scenarios, 'A' + 2 gives
        // "Senaryo C".
        var f = new Form().Metin("ad", "Senaryo adı", $"Senaryo {(char)('A' + l.Count)}", true)
            .Secim("kopya", "Fiyatları kopyala", l.Select(x => new Secenek(x.Id, x.Ad)), _senaryo, false, true, "boş: fiyatsız senaryo");
        FormPaneli("Yeni senaryo", f, () =>
        {
            // The new scenario becomes the selected one before the panel is redrawn.
            _senaryo = S.SenaryoEkle(_id, f.Metin("ad"), f.SeciliId("kopya")).Id;
            Dispatcher.InvokeAsync(() => Ac(_id));
            return true;
        });
    }

    private void TopluOran(int sid, List<int> kalemler)
    {
        var f = new Form()
            .Miktar("oran", "Oran (%)", null, true, "ör. 5 ya da -3")
            .Secim("taban", "Taban", new[]
            {
                new Secenek(IhaleServisi.OranTabani.Teklif, "Teklif birim fiyatı"), new Secenek(IhaleServisi.OranTabani.Referans, "Referans birim fiyatı"),
                new Secenek(IhaleServisi.OranTabani.Maliyet, "Maliyet birim fiyatı"),
            }, IhaleServisi.OranTabani.Teklif, true)
            .Metin("aciklama", "Açıklama", "", false, "geçmişte görünür", true);
        FormPaneli("Toplu oran", f, () =>
        {
            // The rate is applied to every item id passed in. The service returns how many items
            // had their offer price changed.
            int n = S.TopluOran(sid, kalemler, f.Miktar("oran"), f.Secili<IhaleServisi.OranTabani>("taban"), f.Metin("aciklama"));
            Bildirim.Goster($"{n} kalemin teklif fiyatı değişti; geçmişten geri alınabilir.", BildirimTuru.Olumlu);
            Dispatcher.InvokeAsync(() => Ac(_id));
            return true;
        }, "Uygula", IhaleOrtak.Not("Bütün kalemlerin teklif birim fiyatı, seçilen tabandaki fiyatın bu oranda artırılmış / azaltılmış hâli olur. Tabanda fiyatı olmayan kalemlere dokunulmaz."));
    }

    private void Islemler(int sid)
    {
        var t = new Tablo()
            .Kolon<SenaryoIslem>("Zaman", x => x.Zaman, KolonTuru.TarihSaat)
            .Kolon<SenaryoIslem>("İşlem", x => x.Aciklama, KolonTuru.Metin, 2.5)
            .Kolon<SenaryoIslem>("Durum", x => x.GeriAlindi ? "Geri alındı" : "", KolonTuru.Metin, 0.8);
        t.Doldur(S.Islemler(sid));
        // Undo is wired only with price rights. Entries already undone are ignored.
        if (FiyatYaz) t.Acildi += o =>
        {
            var i = (SenaryoIslem)o;
            if (i.GeriAlindi || !Ui.Onayla("Geri al", $"\"{i.Aciklama}\" geri alınsın mı? Kalemlerin teklif fiyatı işlemden önceki değerine döner.", "Geri al")) return;
            Bildirim.Goster($"{S.GeriAl(i.Id)} kalemin fiyatı geri alındı.", BildirimTuru.Olumlu);
            // Reopens the wizard panel in place of the history panel, showing the restored prices.
            Ac(_id);
        };
        // The extra button returns to the wizard without undoing anything.
        PanelAc("Toplu oran geçmişi", Liste(t, FiyatYaz ? "Geri almak için işlemi çift tıklayın." : ""), Ui.Dugme("← İhale", () => Ac(_id)));
    }

    private UIElement Kontrol()
    {
        var p = Ui.Dikey(SenaryoSecici(S.Senaryolar(_id)));
        if (_senaryo is not int sid) return p;
        var o = S.Ozet(sid);
        var w = new WrapPanel();
        // Local helper that adds a fixed-width summary card to the wrap panel. The tone argument
        // picks the card's style.
        void Kart(string b, string d, string a, string ton = "normal")
        { var c = KartUret.Sayi(b, d, a, ton); c.Width = 180; c.Margin = new Thickness(0, 0, 10, 10); w.Children.Add(c); }
        // Cards switch to a warning or error tone when items are missing prices, items need
        // review, or profit is negative.
        Kart("Kalem", o.Kalem.ToString(), $"{o.Fiyatli} fiyatlı · {o.EksikFiyat} eksik", o.EksikFiyat > 0 ? "uyari" : "olumlu");
        Kart("Kontrol isteyen", o.Belirsiz.ToString(), "durumu tamam olmayan", o.Belirsiz > 0 ? "uyari" : "normal");
        Kart("Teklif", Para.Yaz(o.TeklifToplam), "KDV hariç");
        Kart("Maliyet", Para.Yaz(o.MaliyetToplam), "");
        Kart("Kâr", Para.Yaz(o.Kar), "maliyete göre " + IhaleOrtak.Yuzde(o.KarOrani), o.Kar < 0 ? "hata" : "olumlu");
        Kart("Referansa oran", IhaleOrtak.Yuzde(o.ReferansaOran), "referans " + Para.Yaz(o.ReferansToplam));
        p.Children.Add(w);
        var l = S.Kontrol(sid);
        var t = new Tablo()
            .Kolon<KontrolMaddesi>("Seviye", x => x.Seviye switch { "hata" => "Hata", "uyari" => "Uyarı", _ => "Bilgi" }, KolonTuru.Rozet, 0.5,
                x => x.Seviye switch { "hata" => "#33EF5F57", "uyari" => "#22F0B42F", _ => null })
            .Kolon<KontrolMaddesi>("Madde", x => x.Metin, KolonTuru.Metin, 3);
        t.Doldur(l);
        // Only "hata" entries count as blocking in the summary line. Warnings and info do not.
        int hata = l.Count(x => x.Seviye == "hata");
        p.Children.Add(Liste(t, hata > 0 ? $"Gönderim öncesi kontrol: {hata} hata, teklif bu hâliyle eksik." : "Gönderim öncesi kontrol: engelleyen hata yok."));
        return p;
    }

    private UIElement Aktar()
    {
        var p = Ui.Dikey(SenaryoSecici(S.Senaryolar(_id)),
            IhaleOrtak.Not("Seçilen senaryonun teklif birim fiyatları idarenin cetvel dosyasına yazılır; formülsüz tutar hücrelerine tutar da yazılır. Üretilen dosya kaynakla karşılaştırılır: yazılan hücreler dışında bir fark çıkarsa bildirilir."));
        // Export needs both a selected scenario and the "disa.aktar" right. Otherwise only the
        // note is shown.
        if (_senaryo is not int sid || !Var("disa.aktar")) return p;
        var sonuc = Ui.Dikey();
        var d = Ui.Dugme("Teklif cetvelini üret…", () =>
        {
            // The service writes the scenario's prices into the uploaded schedule. Karsilastirma
            // compares the produced file with the source.
            var a = S.DisaAktar(sid);
            var k = a.Karsilastirma;
            // Clears earlier results, so repeated clicks show only the latest export.
            sonuc.Children.Clear();
            sonuc.Children.Add(Ui.Uyari($"{a.YazilanHucre} kaleme fiyat yazıldı · {k.DegisenHucre} hücre değişti (beklenen {k.BeklenenHucre})." +
                (k.Sorunsuz ? " Beklenmeyen fark yok." : " BEKLENMEYEN FARK VAR — dosyayı göndermeden önce kontrol edin."), k.Sorunsuz ? "olumlu" : "hata"));
            // Lists at most 30 differences.
            foreach (var x in k.Farklar.Take(30)) sonuc.Children.Add(Ui.Metin("• " + x, 12, "Metin2"));
            // Refreshes the list, because the service records the exported step itself.
            Yenile();
            // Saves straight away when the comparison is clean. Otherwise the user must confirm.
            // The save filter reuses the produced file's extension.
            if (k.Sorunsuz || Ui.Onayla("Beklenmeyen fark", "Üretilen dosyada yazılan hücreler dışında fark var. Yine de kaydedilsin mi?", "Kaydet", true))
                IhaleOrtak.DosyaKaydet(a.Dosya, a.Ad, "Excel|*" + Path.GetExtension(a.Ad));
        }, "BirincilDugme");
        d.HorizontalAlignment = HorizontalAlignment.Left;
        p.Children.Add(d);
        p.Children.Add(Ui.Bosluk(8));
        p.Children.Add(sonuc);
        return p;
    }
}
