/*
 * Shows price items (poz) joined with the list they came from, filtered by three combos and by a
 * search box that redraws only after typing pauses. Files are imported in two steps: a parser runs
 * in the background on the bytes in memory, then a preview wizard lets the user check rows and
 * choose the target list before anything is written. New published lists in the central catalog
 * are checked from two places: the static background method and Yenile. Both share the static
 * _sonMerkez timestamp, so the catalog is asked at most about once per 30 minutes. Kur builds the
 * table, actions and layout once; Yenile rebuilds the filter options and then calls Doldur, with
 * _yukleniyor keeping combo events from refilling the table midway.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Threading;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Poz kütüphanesi: resmî liste dosyalarını içe aktarma, yıl/kurum/dönem ayrı tutma, firmaya özel poz, karşılaştırma.</summary>
public sealed class PozKutuphanesiSayfasi : Sayfa
{
    /// <summary>
    /// Holds the time of the last catalog attempt and is shared by ArkaplanDenetle, Yenile and
    /// MerkezDenetle. It starts at MinValue, so the first check always passes the 30-minute gap
    /// test.
    /// </summary>
    private static DateTime _sonMerkez = DateTime.MinValue;

    /// <summary>Merkez poz kataloğunu arka planda denetler; sayfa açık olmasa da çalışsın diye statiktir.</summary>
    public static async Task ArkaplanDenetle()
    {
        try
        {
            // Any failed precondition ends the call quietly. With the last attempt 20 minutes ago
            // the gap test returns here; with the last attempt 31 minutes ago the check goes
            // ahead.
            if (U.Duman || U.Firma is null || !O.ModulAcik("ihale") || !O.Var("ihale.gor") || DateTime.Now - _sonMerkez < TimeSpan.FromMinutes(30)) return;
            // Stamped before the await. Another call that arrives while the fetch is pending
            // therefore returns at the gap test, and a fetch that fails still counts as an attempt
            // for the next 30 minutes.
            _sonMerkez = DateTime.Now;
            MerkezPozKatalog k = await U.Merkez.PozKaynaklari();
            // The firm is read again after the await because its value may have changed while the
            // fetch was pending.
            if (U.Firma is null) return;
            // Only the first new publication's title goes into the message; the count covers all
            // of them.
            List<MerkezPozYayin> y = new PozServisi(Db, O).YeniYayinlar(k);
            if (y.Count > 0)
            {
                Bildirim.Goster($"{y.Count} yeni resmî poz listesi yayımlandı: {y[0].Baslik}. İhale › Poz kütüphanesi › \"Güncel listeyi bul\".", BildirimTuru.Bilgi);
                AnaPencere.Mevcut?.BildirimSay();
            }
        }
        catch (Exception q) { Gunluk.Yaz("poz merkez (arka plan): " + q.Message); }
    }

    /// <summary>
    /// True while Yenile or the import callback sets combo items or selections. The
    /// SelectionChanged handlers wired in Kur check it, so the table is not refilled once per combo
    /// change.
    /// </summary>
    private bool _yukleniyor;
    private readonly Tablo _t = new();
    /// <summary>
    /// Filter combos for institution, year and source list. Each item is a Secenek whose Deger is
    /// null for the "all" entry.
    /// </summary>
    private readonly ComboBox _kurum = new() { Width = 230 }, _yil = new() { Width = 110 }, _kaynak = new() { Width = 300 };
    private readonly TextBlock _sayac = Ui.Metin("", 12, "Metin3");
    /// <summary>
    /// Top row of the page body: holds the empty-library card when no poz exist, otherwise null
    /// content.
    /// </summary>
    private readonly ContentControl _bos = new();
    /// <summary>(kaynak, poz no) → içe aktarma denetim notu.</summary>
    private Dictionary<(int KId, string No), string> _notlar = new();

    /// <summary>
    /// Only title and description go to the base; the layout is built later in Kur.
    /// </summary>
    public PozKutuphanesiSayfasi() : base("Poz kütüphanesi",
        "Resmî birim fiyat / rayiç listeleri (sizin resmî siteden indirip içe aktardığınız dosyalardan) ve firmaya özel pozlar. Her poz kurum, yıl, dönem ve lisans durumuyla ayrı tutulur; farklı yılların kayıtları karışmaz.")
    {
    }

    /// <summary>
    /// Search debounce timer, created on the first keystroke.
    /// </summary>
    private DispatcherTimer? _araZaman;
    /// <summary>
    /// Stops the timer before filling, so one pause in typing produces exactly one Doldur.
    /// </summary>
    private void AraTik(object? s, EventArgs e) { _araZaman!.Stop(); Ui.Guvenli(Doldur); }

    /// <summary>
    /// Creates a new PozServisi on every access, so no service state is carried between P calls.
    /// </summary>
    private PozServisi P => new(Db, O);
    /// <summary>
    /// The key uses the normalized poz number so it matches the keys DenetimNotlari returns. A row
    /// with no note gets "", which the Uyarı column and PozAc both treat as "no warning".
    /// </summary>
    private string Not((Poz p, PozKaynak k) x) => _notlar.GetValueOrDefault((x.k.Id, PozServisi.PozNorm(x.p.PozNo)), "");

    protected override void Kur()
    {
        // Every column reads from a (Poz, PozKaynak) tuple row. The year/period text is trimmed,
        // so year 2024 with an empty period shows just "2024". The Uyarı column is tinted only
        // when the row has an import note.
        _t.Kolon<(Poz p, PozKaynak k)>("Poz no", x => x.p.PozNo, genislik: 1).Kolon<(Poz p, PozKaynak k)>("Tanım", x => x.p.Tanim, genislik: 3)
          .Kolon<(Poz p, PozKaynak k)>("Birim", x => x.p.Birim, genislik: .5).Kolon<(Poz p, PozKaynak k)>("Birim fiyat", x => (object)x.p.BirimFiyatKurus, KolonTuru.Para)
          .Kolon<(Poz p, PozKaynak k)>("Kurum", x => x.k.Kurum, genislik: 1.1).Kolon<(Poz p, PozKaynak k)>("Liste", x => x.k.Ad, genislik: 1.2)
          .Kolon<(Poz p, PozKaynak k)>("Yıl / dönem", x => $"{x.k.Yil} {x.k.Donem}".Trim(), genislik: .7)
          .Kolon<(Poz p, PozKaynak k)>("Lisans", x => IhaleOrtak.LisansAd(x.k.Lisans), genislik: .9)
          .Kolon<(Poz p, PozKaynak k)>("Uyarı", x => Not(x), genislik: 1, renk: x => Not(x) != "" ? "#22F0B42F" : null);
        // Rows come from AraToplam as (Poz, PozKaynak) tuples, so the opened object is cast back
        // to that tuple.
        _t.Acildi += o => PozAc(((Poz p, PozKaynak k))o);
        // Permissions are read once here; the toolbar actions reflect rights as they were when the
        // page was built.
        bool af = Yazabilir("ihale", "poz.yonet");
        Eylem("Güncel listeyi bul…", GuncelBul, "BirincilDugme");
        if (af) { Eylem("Dosyadan içe aktar…", () => DosyaSec()); Eylem("+ Firmaya özel poz", () => OzelPoz(null)); }
        Eylem("Listeler", Listeler); Eylem("Yıl karşılaştır…", Karsilastir);
        if (Yazabilir("ihale", "ihale.yaz")) Eylem("Yeni keşif…", () => KesifeEkle(null));
        // One handler serves all three filters; it is skipped while _yukleniyor is set so that
        // Yenile's programmatic selections do not refill the table.
        foreach (var f in new ComboBox[] { _kurum, _yil, _kaynak }) f.SelectionChanged += (_, _) => { if (!_yukleniyor) Ui.Guvenli(Doldur); };
        DisaAktarEylemleri(k => _t.RaporTablosu("Poz kütüphanesi", "", k), _t);
        // The list layout takes the table, the three combos and the counter; it goes into the
        // second grid row below.
        var ust = ListeDuzeni(_t, _kurum, _yil, _kaynak, _sayac);
        AramaKutusu.TextChanged += delegate
        {
            _araZaman ??= new() { Interval = TimeSpan.FromMilliseconds(350) }; // her tuşta tüm liste yeniden çizilmesin
            _araZaman.Stop();
            // The handler runs on every keystroke, so the Tick subscription is removed before
            // being added to keep exactly one. Stop then Start restarts the 350 ms interval: five
            // quick keystrokes give one Doldur 350 ms after the last one.
            _araZaman.Tick -= AraTik; _araZaman.Tick += AraTik; _araZaman.Start();
        };
        // Auto-height first row for the empty card; the second row takes the remaining space for
        // the list.
        var govde = new Grid(); govde.RowDefinitions.Add(new() { Height = GridLength.Auto });
        govde.RowDefinitions.Add(new());
        govde.Children.Add(_bos); Grid.SetRow(ust, 1); govde.Children.Add(ust);
        Icerik(govde);
    }

    /// <summary>
    /// Reloads sources, filter options, audit notes and the empty card, then refills the table. The
    /// current combo selections are read before ItemsSource is replaced, so they can be restored by
    /// value afterwards.
    /// </summary>
    public override void Yenile()
    {
        // Set inside a guarded block; the finally clears it even if a service call throws, so the
        // filters keep working afterwards.
        _yukleniyor = true;
        try
        {
            var kaynaklar = P.Kaynaklar();
            var kur = (_kurum.SelectedItem as Secenek)?.Deger as string;
            // Each value is null when the "all" entry or nothing is selected.
            int? yil = (_yil.SelectedItem as Secenek)?.Deger as int?, kay = (_kaynak.SelectedItem as Secenek)?.Deger as int?;
            var kurumlar = new List<Secenek> { new(null, "Tüm kurumlar") };
            kurumlar.AddRange(P.Kurumlar().Select(k => new Secenek(k, k)));
            var yillar = new List<Secenek> { new(null, "Tüm yıllar") };
            yillar.AddRange(P.Yillar().Select(y => new Secenek(y, y.ToString())));
            var sayi = P.PozSayilari();
            var liste = new List<Secenek> { new(null!, "Tüm listeler") };
            // The id is boxed as int? so the Equals lookup below matches the saved selection. A
            // source with institution "A", name "B", year 2024, empty period and 120 items shows
            // "A · B (2024) · 120 poz"; a source missing from the counts shows 0.
            liste.AddRange(kaynaklar.Select(k => new Secenek((int?)k.Id, $"{k.Kurum} · {k.Ad} ({k.Yil}{(k.Donem != "" ? " " + k.Donem : "")}) · {sayi.GetValueOrDefault(k.Id)} poz")));
            // The previous selection is restored by comparing Deger values. If it no longer
            // exists, the first entry ("all") is selected; a previous null matches that entry
            // directly.
            _kurum.ItemsSource = kurumlar; _kurum.SelectedItem = kurumlar.FirstOrDefault(x => Equals(x.Deger, kur)) ?? kurumlar[0];
            _yil.ItemsSource = yillar; _yil.SelectedItem = yillar.FirstOrDefault(x => Equals(x.Deger, yil)) ?? yillar[0];
            _kaynak.ItemsSource = liste; _kaynak.SelectedItem = liste.FirstOrDefault(x => Equals(x.Deger, kay)) ?? liste[0];
            _notlar = P.DenetimNotlari();
            // The card appears only when the counts sum to zero, which includes the case of no
            // sources at all.
            _bos.Content = sayi.Values.Sum() == 0 ? BosKart() : null;
        }
        finally { _yukleniyor = false; }
        // Runs after the flag is cleared, so the table is filled once with the final filters.
        Doldur();
        // Fire-and-forget silent catalog check once more than 30 minutes have passed; in silent
        // mode failures are logged inside MerkezDenetle and not raised here.
        if (!U.Duman && DateTime.Now - _sonMerkez > TimeSpan.FromMinutes(30)) _ = MerkezDenetle(true);
    }

    private void Doldur()
    {
        // Search text, source, year and institution filters go to AraToplam with a cap of 2000
        // rows. It returns the capped rows and the full match count.
        var (liste, toplam) = P.AraToplam(AramaKutusu?.Text ?? "", (_kaynak.SelectedItem as Secenek)?.Deger as int?, (_yil.SelectedItem as Secenek)?.Deger as int?, (_kurum.SelectedItem as Secenek)?.Deger as string, 2000);
        _t.Doldur(liste);
        // With 5400 matches and 2000 rows shown, the counter says 5,400 poz and that only the
        // first 2,000 are shown; with no cap hit it shows just the total.
        _sayac.Text = toplam > liste.Count ? $"{toplam:N0} poz · ilk {liste.Count:N0} gösteriliyor, aramayı daraltın" : $"{toplam:N0} poz";
    }

    /// <summary>Kütüphane boşken gösterilen yönlendirme kartı; birincil eylem "Güncel listeyi bul".</summary>
    private UIElement BosKart()
    {
        // Uses the same permission gating as the toolbar, so the card never offers an action the
        // user cannot perform.
        bool af = Yazabilir("ihale", "poz.yonet");
        var satir = new WrapPanel();
        satir.Children.Add(Ui.Dugme("Güncel listeyi bul", GuncelBul, "BirincilDugme"));
        if (af) { satir.Children.Add(Ui.Dugme("Dosyadan içe aktar…", () => DosyaSec())); satir.Children.Add(Ui.Dugme("+ Firmaya özel poz", () => OzelPoz(null))); }
        // Gives each card button the same right spacing.
        foreach (UIElement b in satir.Children) ((FrameworkElement)b).Margin = new Thickness(0, 0, 8, 0);
        var kart = Ui.Kart(Ui.Dikey(
            Ui.Metin("Kütüphanede henüz poz yok", 15, "Metin", FontWeights.SemiBold),
            Ui.Bosluk(4),
            Ui.Metin("1) \"Güncel listeyi bul\" ile ÇŞB ve diğer kurumların yayımladığı listeleri görün, resmî bağlantıdan dosyayı indirin. 2) \"Dosyadan içe aktar\" ile indirdiğiniz PDF, Excel ya da CSV dosyasını ekleyin; program poz no, tanım, birim ve fiyatı okur, hatalı satırları gösterir. 3) Kendi kalemleriniz için \"Firmaya özel poz\" ekleyin.", 12.5, "Metin2"),
            Ui.Bosluk(4),
            Ui.Metin("Resmî listeler MIVODOR ONE ile dağıtılmaz (kurumların yeniden dağıtım izni yok); dosyayı siz resmî kaynaktan alırsınız ve yalnız firmanızda kullanılır.", 11.5, "Metin3"),
            Ui.Bosluk(8),
            satir), 16);
        kart.Margin = new Thickness(0, 0, 0, 12);
        return kart;
    }

    /// <summary>
    /// The page's "new" shortcut opens the company-specific poz form, and does nothing without
    /// poz.yonet rights.
    /// </summary>
    public override void Yeni() { if (Yazabilir("ihale", "poz.yonet")) OzelPoz(null); }

    // ================= Poz detayı =================

    private void PozAc((Poz p, PozKaynak k) x)
    {
        // Builds a read-only detail form; an empty unit or file name is shown as a dash.
        var (p, k) = x;
        var form = new Form().SaltOkunur("Poz no", p.PozNo)
            .SaltOkunur("Birim", p.Birim == "" ? "—" : p.Birim)
            .SaltOkunur("Tanım", p.Tanim, true)
            .SaltOkunur("Birim fiyat", Para.Yaz(p.BirimFiyatKurus))
            .SaltOkunur("Kurum", k.Kurum)
            .SaltOkunur("Liste", $"{k.Ad} ({k.Yil}{(k.Donem != "" ? " " + k.Donem : "")})")
            .SaltOkunur("Lisans / kullanım", IhaleOrtak.LisansAd(k.Lisans))
            .SaltOkunur("Kaynak dosya", k.DosyaAd == "" ? "—" : k.DosyaAd);
        // The description row is added only when there is text.
        if (p.Aciklama != "") form.SaltOkunur("Açıklama", p.Aciklama, true);
        var govde = Ui.Dikey();
        string not = Not(x);
        // The import audit note for this row is shown as a warning banner above the form.
        if (not.Length > 0) govde.Children.Add(Ui.Uyari("İçe aktarma denetimi: " + not, "uyari"));
        govde.Children.Add(form.Ciz(2));
        // Other records with the same poz number; the opened record itself is excluded by Id.
        var gecmis = P.Gecmis(p.PozNo).Where(y => y.Poz.Id != p.Id).ToList();
        if (gecmis.Count > 0)
        {
            // The last column is the other record's price relative to the opened one: (other −
            // this) × 100 / this. With this at 1000 and the other at 1100 it shows +10.0%, with
            // 950 it shows −5.0%, and equal prices show 0. When this price is 0 it shows a dash
            // instead of dividing by zero.
            var gt = new Tablo().Kolon<(Poz p, PozKaynak k)>("Kurum · liste", y => y.k.Kurum + " · " + y.k.Ad, genislik: 2)
                .Kolon<(Poz p, PozKaynak k)>("Yıl / dönem", y => $"{y.k.Yil} {y.k.Donem}".Trim(), genislik: 1)
                .Kolon<(Poz p, PozKaynak k)>("Birim", y => y.p.Birim, genislik: .5)
                .Kolon<(Poz p, PozKaynak k)>("Birim fiyat", y => (object)y.p.BirimFiyatKurus, KolonTuru.Para)
                .Kolon<(Poz p, PozKaynak k)>("Bu kayda göre", y => p.BirimFiyatKurus > 0 ? $"{(y.p.BirimFiyatKurus - p.BirimFiyatKurus) * 100m / p.BirimFiyatKurus:+0.0;-0.0;0}%" : "—", genislik: .8);
            // Caps the history grid height inside the panel.
            gt.Doldur(gecmis); gt.Grid.MaxHeight = 260;
            govde.Children.Add(Ui.Bosluk(10));
            govde.Children.Add(Ui.Metin("Aynı poz numarasının diğer kayıtları (farklı kurum / yıl / dönem ayrı tutulur)", 13, "Metin", FontWeights.SemiBold));
            govde.Children.Add(gt.Grid);
        }
        var butonlar = new List<Button>();
        if (Yazabilir("ihale", "ihale.yaz")) butonlar.Add(Ui.Dugme("Keşfe / ihaleye ekle…", () => KesifeEkle(p), "BirincilDugme"));
        // Edit and delete are offered only for records whose list has the Ozel license and only
        // with poz.yonet rights.
        if (k.Lisans == KaynakLisans.Ozel && Yazabilir("ihale", "poz.yonet"))
        {
            butonlar.Add(Ui.Dugme("Düzenle", () => OzelPoz(p)));
            // Deletes only after confirmation, then closes the panel and calls Yenile so the table
            // and counts reflect the removal.
            butonlar.Add(Ui.Dugme("Sil", () => { if (Ui.Onayla("Özel poz", p.PozNo + " silinsin mi?", "Sil", true)) { P.OzelPozSil(p.Id); PanelKapat(); Yenile(); } }, "TehlikeDugme"));
        }
        // The width is set before PanelAc opens the panel.
        PanelGenislik = 720;
        PanelAc("Poz " + p.PozNo, govde, butonlar.ToArray());
    }

    // ================= Keşfe ekle =================

    private void KesifeEkle(Poz? p)
    {
        // Only tenders in the Hazirlik, TeklifHazir or TeklifVerildi state are offered as targets.
        var acik = new IhaleServisi(Db, O).Liste().Where(i => i.Durum is IhaleDurumu.Hazirlik or IhaleDurumu.TeklifHazir or IhaleDurumu.TeklifVerildi).ToList();
        // −1 is the sentinel for "open a new survey" and is checked in the save callback.
        var secenekler = new List<Secenek> { new(-1, "➕ Yeni keşif aç") };
        secenekler.AddRange(acik.Select(i => new Secenek(i.Id, $"{i.No} · {i.Ad}")));
        // Defaults to the first open tender, or to the new-survey entry when none exist.
        var form = new Form()
            .Secim("ihale", "Keşif / ihale", secenekler, acik.FirstOrDefault()?.Id ?? -1, true, ipucu: "", aranabilir: true)
            .Metin("ad", "Yeni keşfin adı", "", ipucu: "ör. Okul onarımı keşfi (yalnız yeni keşifte)", genis: true)
            .Metin("idare", "İdare / müşteri", "");
        // A quantity field is added only when a poz is being added.
        if (p is not null) form.Miktar("miktar", "Miktar (" + (p.Birim == "" ? "birim yok" : p.Birim) + ")", null, true, ipucu: "");
        string baglam = p is null ? "Yeni keşif" : p.PozNo + " → keşfe ekle";
        // The callback returns true after saving; its result goes back to FormPaneli.
        FormPaneli(baglam, form, () =>
        {
            int id = form.SeciliId("ihale") ?? -1;
            var ks = new KesifServisi(Db, O);
            // On the new-survey path a name is required, otherwise a business-rule error is
            // thrown. The id is replaced with the new survey's id so the poz below lands in it.
            if (id == -1) { if (form.Metin("ad") == "") throw new WelvoLia.Core.Ortak.IsKuraliHatasi("Yeni keşfin adını yazın."); id = ks.YeniKesif(form.Metin("ad"), form.Metin("idare"), "").Id; }
            // Adds a single (poz id, quantity) pair to the chosen survey.
            if (p is not null) { ks.PozlariEkle(id, [(p.Id, form.Miktar("miktar"))]); Bildirim.Goster(p.PozNo + " keşfe eklendi. Metraj, yaklaşık maliyet ve hakediş İhale menüsünden.", BildirimTuru.Olumlu); }
            else Bildirim.Goster("Keşif açıldı. Pozları kütüphaneden \"Keşfe / ihaleye ekle\" ile ekleyin; miktarları Metraj ekranından da hesaplayabilirsiniz.", BildirimTuru.Olumlu);
            return true;
        }, p is null ? "Keşfi aç" : "Ekle", IhaleOrtak.Not("Keşif bir ihale kaydıdır: metraj, yaklaşık maliyet, senaryo ve hakediş ekranları aynen çalışır. Kalemin referans fiyatı ve yaklaşık maliyeti seçilen pozdan gelir; teklif fiyatı boş kalır."));
    }

    // ================= Dosya içe aktarma (akış önizleme → denetlenmiş kayıt; dosya diske yazılmaz) =================

    private void DosyaSec(MerkezPozYayin? y = null)
    {
        // When started from a catalog entry, the dialog title carries that publication's title.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = y is null ? "Poz listesi dosyası" : "İndirdiğiniz dosya: " + y.Baslik,
            Filter = "Poz / birim fiyat listeleri|*.pdf;*.xlsx;*.xlsm;*.xls;*.csv;*.txt|PDF|*.pdf|Excel|*.xlsx;*.xlsm;*.xls|CSV|*.csv;*.txt"
        };
        // ShowDialog returns a nullable bool; anything other than true (cancel or closed) ends
        // here.
        if (dialog.ShowDialog() != true) return;
        var fi = new System.IO.FileInfo(dialog.FileName);
        // The size limit is 64 × 1024 × 1024 = 67,108,864 bytes, checked before the file is read
        // into memory.
        if (fi.Length > 64L * 1024 * 1024) throw new WelvoLia.Core.Ortak.IsKuraliHatasi("Dosya en fazla 64 MB olabilir.");
        // The whole file is read into memory; only its bytes and name go on to the parser.
        byte[] veri = System.IO.File.ReadAllBytes(dialog.FileName);
        string ad = fi.Name;
        // Dosya arka planda okunur; önizleme sihirbazı okuma bitince açılır.
        PanelGenislik = 980;
        // A placeholder panel stays open while the parser runs.
        PanelAc("Dosya okunuyor…", Ui.Dikey(Ui.Metin(ad + " okunuyor ve denetleniyor. Büyük PDF'lerde bu bir dakika sürebilir.", 13, "Metin2")));
        Ui.GuvenliAsync(async () =>
        {
            PozOkuma o;
            // Parsing runs on a thread-pool task so the window stays responsive. On failure the
            // placeholder panel is closed before the exception is rethrown to GuvenliAsync.
            try { o = await Task.Run(() => PozDosyaOkuyucu.Oku(veri, ad)); }
            catch { PanelKapat(); throw; }
            // The parsed result is completed by the service before the wizard is built from it.
            Sihirbaz(P.OnizleTamamla(o), y);
        });
    }

    /// <summary>
    /// Builds the import wizard. Catalog publication values win over the parser's guesses, the year
    /// falls back to the current year, and the name falls back to the file name without its
    /// extension.
    /// </summary>
    private void Sihirbaz(PozOkuma o, MerkezPozYayin? y)
    {
        var kaynaklar = P.Kaynaklar();
        var oneri = o.Tahmin;
        string kurum = !string.IsNullOrEmpty(y?.Kurum) ? y!.Kurum : oneri.Kurum;
        int yil = y?.Yil ?? oneri.Yil ?? Bugun.Year;
        string donem = !string.IsNullOrEmpty(y?.Donem) ? y!.Donem : oneri.Donem;
        string ad = !string.IsNullOrEmpty(y?.Baslik) ? y!.Baslik : (oneri.Ad != "" ? oneri.Ad : System.IO.Path.GetFileNameWithoutExtension(o.DosyaAd));
        // 0 is the sentinel for "create a new list from the fields below".
        var hedefler = new List<Secenek> { new(0, "➕ Yeni liste (aşağıdaki bilgilerle)") };
        hedefler.AddRange(kaynaklar.Select(k => new Secenek(k.Id, $"{k.Kurum} · {k.Ad} ({k.Yil}{(k.Donem != "" ? " " + k.Donem : "")})")));
        // Preselects an existing list: first one imported from a file with the same SHA, then one
        // whose institution, name, year and period match exactly. If neither exists, the new-list
        // entry stays selected.
        var benzer = kaynaklar.FirstOrDefault(k => k.DosyaSha == o.Sha) ?? kaynaklar.FirstOrDefault(k => k.Kurum == kurum && k.Ad == ad && k.Yil == yil && k.Donem == donem);
        var form = new Form().Secim("hedef", "Kaydedileceği liste", hedefler, benzer?.Id ?? 0, true, ipucu: "")
            .Metin("kurum", "Kurum", kurum, true, "ör. ÇŞB — Yüksek Fen Kurulu")
            .Metin("ad", "Liste adı", ad, true, genis: true)
            .Sayi("yil", "Yıl", yil, true)
            .Metin("donem", "Dönem", donem, ipucu: "ör. Ekim / 2. dönem")
            .Tarih("gecerlilik", "Geçerlilik başlangıcı", null, false)
            .Metin("url", "Resmî kaynak bağlantısı", y?.Url ?? "", ipucu: "", genis: true);
        // Only file-level warnings (Satir 0) become banners; at most six are shown further down.
        var uyarilar = o.Uyarilar.Where(x => x.Satir == 0).ToList();
        // For example, "PDF · 12 sayfa · 900 satır okundu · 850 poz alınacak · 50 satır
        // alınmayacak · 3 uyarı". The page part is omitted when the page count is 0.
        string ozet = $"{o.Bicim.ToUpperInvariant()}{(o.SayfaSayisi > 0 ? $" · {o.SayfaSayisi} sayfa" : "")} · {o.Satirlar.Count:N0} satır okundu · {o.Alinacak:N0} poz alınacak · {o.Alinmayan:N0} satır alınmayacak · {o.UyariSayisi:N0} uyarı";
        var t = new Tablo().Kolon<PozAday>("Yer", x => x.Yer, genislik: .5).Kolon<PozAday>("Poz no", x => x.PozNo, genislik: .9).Kolon<PozAday>("Tanım", x => x.Tanim, genislik: 2.6).Kolon<PozAday>("Birim", x => x.Birim, genislik: .5)
            .Kolon<PozAday>("Birim fiyat", x => (object)x.Fiyat, KolonTuru.Para)
            .Kolon<PozAday>("Durum", x => x.Alinir ? (x.Notlar.Count > 0 ? "Alınır · uyarı" : "Alınır") : "ALINMAZ", genislik: .7, renk: x => x.Alinir ? (x.Notlar.Count > 0 ? "#22F0B42F" : null) : "#33EF5F57")
            .Kolon<PozAday>("Not", x => x.NotMetni, genislik: 1.8);
        var onay = new CheckBox { Content = "Yalnız sorunlu satırları göster", Margin = new Thickness(0, 6, 0, 6) };
        onay.Checked += (_, _) => Uygula();
        onay.Unchecked += (_, _) => Uygula();
        // The checkbox switches between all rows and only rows that are not taken or carry notes.
        // Display is capped at 3000 rows, while the summary counts above use the full totals.
        void Uygula() => t.Doldur((onay.IsChecked == true ? o.Satirlar.Where(x => !x.Alinir || x.Notlar.Count > 0) : o.Satirlar).Take(3000).ToList());
        Uygula();
        t.Grid.MaxHeight = 380;
        // The summary banner is shown as a warning when the parser reported any errors, otherwise
        // as info.
        var govde = Ui.Dikey(Ui.Uyari(ozet, o.HataSayisi > 0 ? "uyari" : "bilgi"));
        foreach (var u in uyarilar.Take(6)) govde.Children.Add(Ui.Uyari(u.Metin, u.Seviye == PozUyariSeviyesi.Hata ? "hata" : u.Seviye == PozUyariSeviyesi.Uyari ? "uyari" : "bilgi"));
        govde.Children.Add(onay);
        govde.Children.Add(t.Grid);
        govde.Children.Add(Ui.Metin("Okunan değerler resmî dosyayla aynı olmalıdır: ilk ve son satırları dosyayla karşılaştırın. \"ALINMAZ\" satırlar (fiyatı okunamayan, poz no geçersiz, aynı poz farklı fiyatla) kütüphaneye yazılmaz; uyarılı satırlar yazılır ve kütüphanede \"Uyarı\" kolonunda görünür.", 11.5, "Metin3"));
        // This text is stored as the list's note, naming the catalog's license status when the
        // file came from a catalog entry.
        string lisansNot = y is not null ? $"Merkez lisans durumu: {y.LisansAd}. Dosya kullanıcı tarafından resmî kaynaktan indirildi; yalnız firma içinde kullanılır, yeniden dağıtılmaz." : "Kullanıcının içe aktardığı dosya; yalnız firma içinde kullanılır.";
        PanelGenislik = 980;
        FormPaneli("İçe aktar: " + o.DosyaAd, form, () =>
        {
            // Stops the save when no row can be imported, so no empty list is written.
            if (o.Alinacak == 0) throw new WelvoLia.Core.Ortak.IsKuraliHatasi("Bu dosyadan alınabilecek poz yok. Dosyanın birim fiyat listesi olduğunu kontrol edin.");
            // The list data comes from the form; a hedef of 0 means the new-list entry. The
            // license is always recorded as Belirsiz on this path.
            var a = P.IceAktar(o, new PozKaynak
            {
                Id = form.SeciliId("hedef") ?? 0, Kurum = form.Metin("kurum"), Ad = form.Metin("ad"),
                Yil = form.Sayi("yil") ?? Bugun.Year, Donem = form.Metin("donem"),
                Gecerlilik = form.Tarih("gecerlilik"), Url = form.Metin("url"),
                Lisans = KaynakLisans.Belirsiz, Not = lisansNot
            });
            // Clears the source filter under the flag so the SelectionChanged handler does not
            // refill the table from inside the callback.
            _yukleniyor = true; try { _kaynak.SelectedItem = null; } finally { _yukleniyor = false; }
            // The returned list may be null, hence the null-conditional reads in the message.
            Bildirim.Goster($"{a.Kaynak?.Kurum} · {a.Kaynak?.Ad}: {a.Eklenen:N0} poz eklendi, {a.Guncellenen:N0} güncellendi, {a.Atlanan:N0} satır alınmadı.", BildirimTuru.Olumlu);
            return true;
        }, $"İçe aktar ({o.Alinacak:N0} poz)", null, govde);
    }

    /// <summary>Merkez poz kataloğunu denetler; yeni yayımlanan liste varsa bildirir.</summary>
    private async Task<MerkezPozKatalog?> MerkezDenetle(bool sessiz)
    {
        _sonMerkez = DateTime.Now; // her denemede işaretlenir; ulaşılamayan merkez her Yenile'de yeniden denenmez
        try
        {
            var k = await U.Merkez.PozKaynaklari();
            var yeni = P.YeniYayinlar(k);
            // Adds an ellipsis after the first title when more than one publication is new.
            if (yeni.Count > 0) { Bildirim.Goster($"{yeni.Count} yeni resmî poz listesi yayımlandı: {yeni[0].Baslik}{(yeni.Count > 1 ? " …" : "")}. \"Güncel listeyi bul\" ekranına bakın.", BildirimTuru.Bilgi); AnaPencere.Mevcut?.BildirimSay(); }
            return k;
        }
        catch (Exception x) when (sessiz) { Gunluk.Yaz("poz merkez: " + x.Message); return null; }
    }

    /// <summary>
    /// Opens a loading panel at once, then fetches the catalog. On failure it replaces the panel
    /// with a warning and, with poz.yonet rights, a direct import button, then returns.
    /// </summary>
    private void GuncelBul() => Ui.GuvenliAsync(async () =>
    {
        PanelGenislik = 900;
        PanelAc("Güncel poz listeleri", Ui.Dikey(Ui.Metin("Resmî kaynaklar denetleniyor…", 13, "Metin2")));
        MerkezPozKatalog k;
        try { k = await U.Merkez.PozKaynaklari(); }
        catch (Exception x)
        {
            var satir = new WrapPanel();
            if (Yazabilir("ihale", "poz.yonet")) satir.Children.Add(Ui.Dugme("Dosyadan içe aktar…", () => DosyaSec(), "BirincilDugme"));
            PanelAc("Güncel poz listeleri", Ui.Dikey(
                Ui.Uyari("MIVODOR Poz Veri Merkezi'ne ulaşılamadı: " + x.Message, "uyari"), Ui.Bosluk(8),
                Ui.Metin("İnternet bağlantınızı kontrol edin. Resmî listeyi kurumun sitesinden zaten indirdiyseniz doğrudan içe aktarabilirsiniz.", 12.5, "Metin2"),
                Ui.Bosluk(8), satir));
            return;
        }
        // The seen-publication ids are read from the setting as a comma-separated list before
        // YeniYayinlar runs, so the badges below are based on that stored set. Empty items are
        // dropped.
        var gorulen = Db.AyarAl("poz_yayin_gorulen", "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        // When nothing has been seen yet, no entry gets the YENİ badge, so a first visit does not
        // mark every publication as new.
        bool ilk = gorulen.Count == 0;
        // Its return value is not used here; the badge count in the main window is refreshed right
        // after.
        P.YeniYayinlar(k);
        AnaPencere.Mevcut?.BildirimSay();
        bool af = Yazabilir("ihale", "poz.yonet");
        var icerik = new StackPanel();
        // A publication is badged as imported when its URL equals the URL stored on any local
        // list.
        var kaynaklardaUrunler = P.Kaynaklar().Where(x => x.Url != "").Select(x => x.Url).ToHashSet();
        icerik.Children.Add(Ui.Metin("Resmî kurumların yayımladığı birim fiyat ve rayiç listeleri. Dosyalar MIVODOR ONE ile dağıtılmaz: \"Resmî dosyayı aç\" ile kurumun sitesinden indirin, sonra \"İndirdiğim dosyayı içe aktar\" ile ekleyin. Kurum, yıl ve dönem bilgisi otomatik dolar.", 12, "Metin3"));
        icerik.Children.Add(Ui.Bosluk(10));
        foreach (var z in k.Yayinlar)
        {
            var blok = new StackPanel();
            var baslikSatir = Ui.Yatay(Ui.Metin(z.Baslik, 13.5, "Metin", FontWeights.SemiBold));
            if (!ilk && !gorulen.Contains(z.Id.ToString()))
            {
                var yeniRozet = Ui.Rozet("YENİ", "vurgu");
                yeniRozet.Margin = new Thickness(8, 0, 0, 0);
                baslikSatir.Children.Add(yeniRozet);
            }
            if (kaynaklardaUrunler.Contains(z.Url))
            {
                var iceRozet = Ui.Rozet("içe aktarıldı", "olumlu");
                iceRozet.Margin = new Thickness(8, 0, 0, 0);
                baslikSatir.Children.Add(iceRozet);
            }
            blok.Children.Add(baslikSatir);
            blok.Children.Add(Ui.Metin($"{(z.Kurum != "" ? z.Kurum : "Kurum belirtilmemiş")} · {z.Tur} · {(z.Yil is { } zy ? zy.ToString() : "yıl ?")} {z.Donem} · {z.DosyaTuru.ToUpperInvariant()}{(z.YayinTarihi != "" ? " · yayın " + z.YayinTarihi : "")} · {(z.Gecerlilik != "" ? "geçerlilik " + z.Gecerlilik : "geçerlilik tarihi belirtilmemiş")}", 12.5, "Metin2"));
            blok.Children.Add(Ui.Metin("Lisans: " + z.LisansAd + " — dosya programla dağıtılmaz, kendi indirdiğiniz kopya yalnız firmanızda kullanılır · " + z.Nasil, 11.5, "Metin3"));
            var satir = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            if (z.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Copied into a local so each button opens its own link.
                string link = z.Url;
                satir.Children.Add(Ui.Dugme("Resmî dosyayı aç", () => TarayicidaAc(link), "HayaletDugme"));
            }
            if (z.Sayfa.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                string sayfa = z.Sayfa;
                satir.Children.Add(Ui.Dugme("Resmî sayfa", () => TarayicidaAc(sayfa), "HayaletDugme"));
            }
            if (af)
            {
                // Copied so each import button passes its own publication to DosyaSec.
                var yayin = z;
                satir.Children.Add(Ui.Dugme("İndirdiğim dosyayı içe aktar…", () => DosyaSec(yayin), "BirincilDugme"));
            }
            foreach (UIElement b in satir.Children) ((FrameworkElement)b).Margin = new Thickness(0, 0, 8, 0);
            blok.Children.Add(satir);
            var kart = Ui.Kart(blok, 12);
            kart.Margin = new Thickness(0, 0, 0, 8);
            icerik.Children.Add(kart);
        }
        // Shown when the catalog lists no publications.
        if (k.Yayinlar.Count == 0) icerik.Children.Add(Ui.Metin("Merkezde kayıtlı liste bağlantısı yok.", 12.5, "Metin2"));
        icerik.Children.Add(Ui.Bosluk(12));
        icerik.Children.Add(Ui.Metin("Kaynak kurumlar ve lisans durumları", 14, "Metin", FontWeights.SemiBold));
        icerik.Children.Add(Ui.Bosluk(6));
        foreach (var g in k.Kaynaklar)
        {
            var blok = new StackPanel();
            blok.Children.Add(Ui.Metin($"{g.Kurum} · {g.Ad} · {g.TurAd}", 13, "Metin", FontWeights.SemiBold));
            // The license line uses the positive style when the source may be redistributed.
            blok.Children.Add(Ui.Metin("Lisans: " + g.LisansAd + (g.Aciklama != "" ? " — " + g.Aciklama : ""), 12, g.Dagitilabilir ? "Olumlu" : "Metin3"));
            if (g.Kontrol != "") blok.Children.Add(Ui.Metin("Son otomatik denetim: " + g.Kontrol, 11.5, "Metin3"));
            var satir = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            if (g.Sayfa.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                string link = g.Sayfa;
                satir.Children.Add(Ui.Dugme("Resmî sayfayı aç", () => TarayicidaAc(link), "HayaletDugme"));
            }
            // Direct download buttons, one per version, appear only for redistributable sources
            // and only with poz.yonet rights.
            if (g.Dagitilabilir && af)
                foreach (var s in g.Surumler)
                {
                    // Per-iteration copies keep each button bound to its own source and version.
                    var ca = g; var cb = s;
                    satir.Children.Add(Ui.Dugme($"Merkezden al: {s.Yil} {s.Donem} ({s.Kayit} poz)", () => Ui.GuvenliAsync(async () =>
                    {
                        // A stored token for the current firm is required; without one a
                        // business-rule error asks the user to sign in again.
                        string jeton = U.Depo.JetonOku(U.Firma!.FirmaId) ?? throw new WelvoLia.Core.Ortak.IsKuraliHatasi("Lisans jetonu bulunamadı; internete bağlanıp yeniden giriş yapın.");
                        var liste = await U.Merkez.PozIndir(jeton, cb.Id);
                        // Saves the downloaded list under the source page URL and returns the list
                        // plus the added and updated counts used in the message.
                        var (mk, mea, mgu) = P.MerkezdenKaydet(liste, ca.Sayfa);
                        Bildirim.Goster($"{mk.Kurum} {mk.Yil}: {mea} poz eklendi, {mgu} güncellendi.", BildirimTuru.Olumlu);
                        // Reloads the page so the new list appears in the filters and counts.
                        Yenile();
                    }), "BirincilDugme"));
                }
            blok.Children.Add(satir);
            var kart = Ui.Kart(blok, 12);
            kart.Margin = new Thickness(0, 0, 0, 8);
            icerik.Children.Add(kart);
        }
        PanelAc("Güncel poz listeleri", icerik);
    });

    /// <summary>
    /// UseShellExecute lets the operating system open the URL with its default handler. Any failure
    /// is logged and not raised, so a broken link does not interrupt the panel.
    /// </summary>
    private static void TarayicidaAc(string url) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception x) { Gunluk.Yaz("bağlantı açılamadı: " + x.Message); } }

    // ================= Listeler / karşılaştırma =================

    private void Listeler()
    {
        // Shows all lists with their poz counts and the import history. Double-clicking a list
        // opens the editor only with poz.yonet rights.
        var kaynaklar = P.Kaynaklar();
        var sayi = P.PozSayilari();
        bool yon = Yazabilir("ihale", "poz.yonet");
        var t = new Tablo().Kolon<PozKaynak>("Kurum", x => x.Kurum, genislik: 1.3).Kolon<PozKaynak>("Liste", x => x.Ad, genislik: 1.6)
            .Kolon<PozKaynak>("Yıl / dönem", x => $"{x.Yil} {x.Donem}".Trim(), genislik: .7)
            .Kolon<PozKaynak>("Poz", x => (object)sayi.GetValueOrDefault(x.Id), KolonTuru.Sayi, .5)
            .Kolon<PozKaynak>("Lisans", x => IhaleOrtak.LisansAd(x.Lisans), genislik: 1)
            .Kolon<PozKaynak>("Dosya", x => x.DosyaAd, genislik: 1.2)
            .Kolon<PozKaynak>("Son içe aktarım", x => (object?)x.IceAktarim, KolonTuru.TarihSaat);
        t.Doldur(kaynaklar); t.Grid.MaxHeight = 360;
        t.Acildi += o => { if (yon) KaynakDuzenle((PozKaynak)o); };
        var gecmis = P.IceAktarimlar();
        var gt = new Tablo().Kolon<PozIceAktarim>("Zaman", x => (object?)x.Zaman, KolonTuru.TarihSaat)
            .Kolon<PozIceAktarim>("Dosya", x => x.DosyaAd, genislik: 1.5).Kolon<PozIceAktarim>("Biçim", x => x.Bicim, genislik: .4)
            .Kolon<PozIceAktarim>("Okunan", x => (object)x.Okunan, KolonTuru.Sayi, .5).Kolon<PozIceAktarim>("Eklenen", x => (object)x.Eklenen, KolonTuru.Sayi, .5)
            .Kolon<PozIceAktarim>("Güncellenen", x => (object)x.Guncellenen, KolonTuru.Sayi, .6)
            .Kolon<PozIceAktarim>("Alınmayan", x => (object)x.Atlanan, KolonTuru.Sayi, .6)
            .Kolon<PozIceAktarim>("Uyarı", x => (object)x.UyariSayisi, KolonTuru.Sayi, .5)
            .Kolon<PozIceAktarim>("Kim", x => x.Kullanici, genislik: 1);
        gt.Doldur(gecmis); gt.Grid.MaxHeight = 260;
        // Shows at most the first 16 characters of the SHA; Math.Min keeps a shorter value from
        // causing a range error.
        gt.Acildi += o => { var a = (PozIceAktarim)o; PanelAc("İçe aktarım: " + a.DosyaAd, Ui.Dikey(Ui.Metin($"{Tarih.Yaz(a.Zaman)} · {a.Kullanici} · SHA-256 {a.DosyaSha[..Math.Min(16, a.DosyaSha.Length)]}…", 12, "Metin3"), Ui.Bosluk(8), Ui.Metin(a.Ozet == "" ? "Uyarı yok." : a.Ozet, 12.5, "Metin2"))); };
        var govde = Ui.Dikey(Ui.Metin("Her liste kurum + ad + yıl + dönem ile ayrıdır. Silinen liste geri gelmez; ihale / keşifte kullanılan listeler silinemez.", 12, "Metin3"), Ui.Bosluk(6), t.Grid, Ui.Bosluk(12), Ui.Metin("İçe aktarım geçmişi", 13.5, "Metin", FontWeights.SemiBold), gt.Grid);
        // Without rights the panel gets an empty button array. The "+ Liste" button opens the
        // editor with a new list that has Id 0 and the current year.
        var butonlar = yon ? new Button[] { Ui.Dugme("+ Liste (boş)", () => KaynakDuzenle(new() { Yil = Bugun.Year })) } : [];
        PanelGenislik = 980;
        PanelAc("Poz listeleri", govde, butonlar);
    }

    /// <summary>
    /// Edits list metadata; the delete button is offered only for lists that already have an Id
    /// above 0.
    /// </summary>
    private void KaynakDuzenle(PozKaynak k)
    {
        var form = new Form()
            .Metin("kurum", "Kurum", k.Kurum, true, "ör. ÇŞB — Yüksek Fen Kurulu / KGM / DSİ / Firmaya özel")
            .Metin("ad", "Liste adı", k.Ad, true, "ör. 2026 inşaat birim fiyatları")
            .Sayi("yil", "Yıl", k.Yil, true).Metin("donem", "Dönem", k.Donem)
            .Tarih("gecerlilik", "Geçerlilik tarihi", k.Gecerlilik, false)
            .Metin("url", "Resmî kaynak bağlantısı", k.Url, false, genis: true)
            .Secim("lisans", "Lisans / kullanım durumu", EnumSec<KaynakLisans>(IhaleOrtak.LisansAd), k.Lisans, true, true)
            .CokSatir("not", "Not", k.Not);
        var butonlar = new List<Button>();
        // Deletion asks for confirmation, then closes the panel and calls Yenile so filters and
        // counts drop the list.
        if (k.Id > 0) butonlar.Add(Ui.Dugme("Listeyi sil", () => { if (Ui.Onayla("Listeyi sil", $"\"{k.Kurum} · {k.Ad} ({k.Yil})\" ve tüm pozları silinsin mi? Bu işlem geri alınamaz.", "Sil", true)) { P.KaynakSil(k.Id); Bildirim.Goster("Liste silindi.", BildirimTuru.Olumlu); PanelKapat(); Yenile(); } }, "TehlikeDugme"));
        FormPaneli(k.Id == 0 ? "Yeni poz listesi" : k.Ad, form, () =>
        {
            // The Id is taken from k, so it is 0 for a list opened through "+ Liste". The year
            // falls back to the current year when the field is empty.
            P.KaynakKaydet(new PozKaynak
            {
                Id = k.Id, Kurum = form.Metin("kurum"), Ad = form.Metin("ad"), Yil = form.Sayi("yil") ?? Bugun.Year,
                Donem = form.Metin("donem"), Gecerlilik = form.Tarih("gecerlilik"), Url = form.Metin("url"),
                Lisans = form.Secili<KaynakLisans>("lisans"), Not = form.Metin("not")
            });
            Bildirim.Goster("Liste kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet", IhaleOrtak.Not("Resmî listelerin kullanım koşullarını kaynağın kendisinden kontrol edin. Lisans durumu belirsizse \"belirsiz\" seçin."), null, butonlar.ToArray());
    }

    /// <summary>
    /// Edits or creates a company-specific poz. A new poz goes into the list OzelKaynak returns,
    /// while an edited one keeps its own Id and list.
    /// </summary>
    private void OzelPoz(Poz? p)
    {
        var form = new Form()
            .Metin("no", "Poz no (kendi kodunuz)", p?.PozNo ?? "", true, "ör. ÖZ.001")
            .Metin("birim", "Birim", p?.Birim ?? "", true, "m², m³, Ad, Kg …")
            .Metin("tanim", "Tanım", p?.Tanim ?? "", true, ipucu: "", genis: true)
            .Para("fiyat", "Birim fiyat", p?.BirimFiyatKurus, true, "TL")
            .CokSatir("aciklama", "Açıklama", p?.Aciklama ?? "");
        FormPaneli(p is null ? "Firmaya özel poz" : "Özel poz " + p.PozNo, form, () =>
        {
            var o = P.OzelKaynak();
            P.OzelPozKaydet(new Poz
            {
                Id = p?.Id ?? 0, KaynakId = p?.KaynakId ?? o.Id, PozNo = form.Metin("no"), Tanim = form.Metin("tanim"),
                Birim = PozDosyaOkuyucu.BirimNorm(form.Metin("birim")), BirimFiyatKurus = form.Para("fiyat"),
                Aciklama = form.Metin("aciklama")
            });
            Bildirim.Goster("Poz kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet", IhaleOrtak.Not("Firmaya özel pozlar \"Firmaya özel · Özel pozlar\" listesinde tutulur; resmî listelerle karışmaz ve keşif / analizde aynı şekilde kullanılır."));
    }

    /// <summary>
    /// Requires at least two lists. The old list defaults to the second entry and the new list to
    /// the first entry, in the order Kaynaklar returns them.
    /// </summary>
    private void Karsilastir()
    {
        var kaynaklar = P.Kaynaklar();
        if (kaynaklar.Count < 2) throw new WelvoLia.Core.Ortak.IsKuraliHatasi("Karşılaştırma için en az iki liste (ör. iki yılın ya da iki ayın birim fiyatları) gerekli.");
        var secenekler = kaynaklar.Select(k => new Secenek(k.Id, $"{k.Kurum} · {k.Ad} ({k.Yil}{(k.Donem != "" ? " " + k.Donem : "")})")).ToList();
        var form = new Form().Secim("a", "Eski liste", secenekler, kaynaklar.Count > 1 ? kaynaklar[1].Id : kaynaklar[0].Id, true)
            .Secim("b", "Yeni liste", secenekler, kaynaklar[0].Id, true);
        FormPaneli("Yıl / dönem karşılaştırması", form, () =>
        {
            // Both selections are required fields in the form, so the non-null assertions rely on
            // that.
            var k = P.Karsilastir(form.SeciliId("a")!.Value, form.SeciliId("b")!.Value);
            var t = new Tablo().Kolon<PozFark>("Poz no", x => x.Yeni.PozNo, genislik: 1).Kolon<PozFark>("Tanım", x => x.Yeni.Tanim, genislik: 2.5)
                .Kolon<PozFark>("Eski fiyat", x => (object)x.Eski.BirimFiyatKurus, KolonTuru.Para)
                .Kolon<PozFark>("Yeni fiyat", x => (object)x.Yeni.BirimFiyatKurus, KolonTuru.Para)
                .Kolon<PozFark>("Değişim %", x => (object?)x.OranYuzde, KolonTuru.Sayi, .6);
            t.Doldur(k.Degisen); t.Grid.MaxHeight = 420;
            var a = new Tablo().Kolon<Poz>("Poz no", x => x.PozNo, genislik: 1).Kolon<Poz>("Tanım", x => x.Tanim, genislik: 3)
                .Kolon<Poz>("Birim fiyat", x => (object)x.BirimFiyatKurus, KolonTuru.Para);
            a.Doldur(k.Eklenen); a.Grid.MaxHeight = 200;
            var r = new Tablo().Kolon<Poz>("Poz no", x => x.PozNo, genislik: 1).Kolon<Poz>("Tanım", x => x.Tanim, genislik: 3)
                .Kolon<Poz>("Birim fiyat", x => (object)x.BirimFiyatKurus, KolonTuru.Para);
            r.Doldur(k.Kaldirilan); r.Grid.MaxHeight = 200;
            // Averages only the rows that have a percentage; DefaultIfEmpty(0) makes an empty set
            // give 0 instead of throwing. Changes of +10 and −4 give +3.00.
            decimal ort = k.Degisen.Where(x => x.OranYuzde.HasValue).Select(x => x.OranYuzde!.Value).DefaultIfEmpty(0).Average();
            PanelAc("Karşılaştırma", Ui.Dikey(
                Ui.Metin($"{k.Degisen.Count} poz değişti (ortalama {ort:+0.00;-0.00;0}%) · {k.Eklenen.Count} yeni · {k.Kaldirilan.Count} kaldırıldı · {k.Ayni} aynı. Mevcut ihalelerin fiyatları bu karşılaştırmadan ETKİLENMEZ.", 12.5, "Metin2"),
                Ui.Bosluk(8), Ui.Metin("Değişenler", 13, "Metin", FontWeights.SemiBold), t.Grid,
                Ui.Bosluk(8), Ui.Metin("Yeni pozlar", 13, "Metin", FontWeights.SemiBold), a.Grid,
                Ui.Bosluk(8), Ui.Metin("Kaldırılan pozlar", 13, "Metin", FontWeights.SemiBold), r.Grid));
            // Returns false after opening its own result panel; the comparison only reads data.
            return false;
        }, "Karşılaştır");
    }
}
