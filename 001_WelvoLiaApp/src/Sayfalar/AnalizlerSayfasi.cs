/*
 * Lists, filters, inspects and edits unit-price analyses, and pushes their results into library
 * rates or tenders. Yenile loads every summary into _l, rebuilds the count cards and lets Doldur
 * filter _l into the main table. Ac builds a side panel for one analysis from _l. Its buttons, and
 * the actions created in Kur, call the analysis services and then usually run Yenile and Ac again
 * so the list and panel show the new state. _l and _secili are shared by all these paths. The A
 * and M properties create a new service object on each access.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;

namespace WelvoLia.App.Sayfalar;

/// <summary>Birim fiyat analizleri: malzeme, işçilik, makine ve nakliye rayiçlerinden analiz miktarına
/// bölünen birim fiyat. Rayiçler poz kütüphanesinden alınır ve güncellenir.</summary>
public sealed class AnalizlerSayfasi : Sayfa
{
    /// <summary>
    /// The position of each label is its meaning: Doldur's switch and the cards' click indexes use
    /// 0 to 4 in this order, so reordering or inserting a label changes what each filter shows.
    /// </summary>
    static readonly string[] Suzgecler = ["Aktif analizler", "Tümü", "Eksik rayiç", "Güncelleme bekleyen", "Arşiv"];

    /// <summary>
    /// Main list table; its rows are AnalizOzeti items taken from _l.
    /// </summary>
    readonly Tablo _t = new();
    /// <summary>
    /// Its SelectedIndex is the only input Doldur uses to choose which part of _l to show.
    /// </summary>
    readonly ComboBox _durum = new() { Width = 210 };
    /// <summary>
    /// Count cards, cleared and rebuilt on every Yenile.
    /// </summary>
    readonly WrapPanel _ozet = new();
    /// <summary>
    /// Holds the empty-state card only while there are no analyses at all; otherwise its content is
    /// null.
    /// </summary>
    readonly ContentControl _bos = new();
    /// <summary>
    /// Summaries from the last Yenile; Doldur filters this list in memory and Ac looks here first,
    /// so neither queries again.
    /// </summary>
    List<AnalizOzeti> _l = [];
    /// <summary>
    /// Id of the analysis whose panel was last opened; Yenile reopens it while the panel is open
    /// and the id still exists, and delete and save set it back to null.
    /// </summary>
    int? _secili;

    public AnalizlerSayfasi() : base("Birim fiyat analizleri",
        "Malzeme, işçilik, makine, nakliye ve alt analizlerden birim fiyat: Σ (miktar × birim fiyat) + genel gider ve yüklenici kârı, analiz miktarına bölünür. Rayiçler poz kütüphanesinden alınır ve güncellenir.") { }

    /// <summary>
    /// Built fresh on every use with the page's Db and O; nothing is cached between calls.
    /// </summary>
    AnalizServisi A => new(Db, O);
    AnalizMerkezi M => new(Db, O);

    /// <summary>
    /// Unlisted enum values fall through to "Diğer", so a new row type shows under that label until
    /// it is added here.
    /// </summary>
    static string TurAd(AnalizSatirTuru t) => t switch
    {
        AnalizSatirTuru.Malzeme => "Malzeme",
        AnalizSatirTuru.Iscilik => "İşçilik",
        AnalizSatirTuru.Makine => "Makine",
        AnalizSatirTuru.Nakliye => "Nakliye",
        AnalizSatirTuru.AltAnaliz => "Alt analiz",
        _ => "Diğer",
    };

    protected override void Kur()
    {
        // "Nakliye + diğer" adds two per-type totals into one column. The Durum badge colour is
        // chosen by exact DurumAd text, so renaming a status string changes its colour to the
        // default branch.
        _t.Kolon<AnalizOzeti>("Kod", x => x.Analiz.Kod, KolonTuru.Metin, 0.8)
          .Kolon<AnalizOzeti>("Ad", x => x.Analiz.Ad, KolonTuru.Metin, 2.4)
          .Kolon<AnalizOzeti>("Birim", x => x.Analiz.Birim, KolonTuru.Metin, 0.45)
          .Kolon<AnalizOzeti>("Malzeme", x => x.Tur(AnalizSatirTuru.Malzeme), KolonTuru.Para, 0.8)
          .Kolon<AnalizOzeti>("İşçilik", x => x.Tur(AnalizSatirTuru.Iscilik), KolonTuru.Para, 0.8)
          .Kolon<AnalizOzeti>("Makine", x => x.Tur(AnalizSatirTuru.Makine), KolonTuru.Para, 0.8)
          .Kolon<AnalizOzeti>("Nakliye + diğer", x => x.Tur(AnalizSatirTuru.Nakliye) + x.Tur(AnalizSatirTuru.Diger), KolonTuru.Para, 0.8)
          .Kolon<AnalizOzeti>("Alt analiz", x => x.Tur(AnalizSatirTuru.AltAnaliz), KolonTuru.Para, 0.8)
          .Kolon<AnalizOzeti>("GG + kâr", x => IhaleOrtak.Yuzde(x.Analiz.GenelGiderKarOrani), KolonTuru.Metin, 0.5)
          .Kolon<AnalizOzeti>("Birim fiyat", x => x.Sonuc?.BirimFiyat, KolonTuru.Para, 1)
          .Kolon<AnalizOzeti>("Durum", x => x.DurumAd, KolonTuru.Rozet, 0.9,
              x => x.DurumAd switch { "Güncel" => "#183FBF7F", "Arşiv" => null, "Hesap hatası" => "#33EF5F57", _ => "#22F0B42F" });
        // Double-clicking a row opens the detail panel for that analysis id.
        _t.Acildi += o => Ac(((AnalizOzeti)o).Analiz.Id);
        // The create, from-pose and bulk-rate actions appear only when Yazabilir passes for these
        // two arguments.
        if (Yazabilir("ihale", "poz.yonet"))
        {
            Eylem("+ Analiz", Yeni, "BirincilDugme");
            Eylem("Pozdan analiz…", PozdanAnaliz);
            Eylem("Toplu rayiç…", TopluGuncelle, "", "Listede görünen analizlerin rayiçlerini kütüphaneden güncelle");
        }
        if (O.Var("ayar.yonet"))
            Eylem("GG + kâr…", VarsayilanOran, "", "Yeni analizlerde varsayılan genel gider + yüklenici kârı oranı");
        // The export subtitle is the current filter label, or empty when nothing is selected.
        DisaAktarEylemleri(k => _t.RaporTablosu("Birim fiyat analizleri", (_durum.SelectedItem as Secenek)?.Ad ?? "", k), _t);

        // Süzgeç ve sayaç şeridi
        _durum.ItemsSource = Suzgecler.Select(s => new Secenek(s, s)).ToList();
        // Index 0, active analyses, is the default view.
        _durum.SelectedIndex = 0;
        // Changing the filter only refilters _l through Doldur inside Ui.Guvenli; it does not
        // reload from the database.
        _durum.SelectionChanged += (_, _) => Ui.Guvenli(Doldur);
        var tablo = ListeDuzeni(_t, _durum);

        // Three rows: the empty-state card and the count cards take their natural height, and the
        // table fills the rest.
        var yan = new Grid();
        yan.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        yan.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        yan.RowDefinitions.Add(new RowDefinition());
        yan.Children.Add(_bos);
        Grid.SetRow(_ozet, 1);
        yan.Children.Add(_ozet);
        Grid.SetRow(tablo, 2);
        yan.Children.Add(tablo);
        Icerik(yan);
    }

    public override void Yenile()
    {
        // The archived and "Tümü" filters in Doldur need archived entries to be present in this
        // list, so active ones are separated here instead of in the query.
        _l = M.Liste(true);
        var aktif = _l.Where(x => !x.Arsiv).ToList();
        // Local card builder; clicking a card sets the filter index suz, which fires
        // SelectionChanged and refilters the table.
        void Kart(string b, int n, string a, string ton, int suz)
        {
            var k = KartUret.Sayi(b, n.ToString("N0"), a, ton, () => _durum.SelectedIndex = suz);
            k.Width = 196;
            k.MinHeight = 84;
            _ozet.Children.Add(k);
        }
        // Cleared first so repeated refreshes do not stack duplicate cards.
        _ozet.Children.Clear();
        if (_l.Count > 0)
        {
            // The archive note appears only when some analyses are archived, e.g. 12 loaded and 9
            // active gives "3 arşivde".
            Kart("Aktif analiz", aktif.Count, _l.Count - aktif.Count > 0 ? $"{_l.Count - aktif.Count} arşivde" : "", "normal", 0);
            Kart("Güncel", aktif.Count(x => x.DurumAd == "Güncel"), "rayiçleri kütüphaneyle aynı", "olumlu", 1);
            Kart("Eksik rayiç", aktif.Count(x => x.EksikRayic > 0), "fiyatı 0 olan satır var",
                aktif.Any(x => x.EksikRayic > 0) ? "uyari" : "olumlu", 2);
            // An analysis that has both missing rates and library price differences is counted
            // only on the "Eksik rayiç" card here.
            Kart("Güncelleme bekleyen", aktif.Count(x => x.Guncellenecek > 0 && x.EksikRayic == 0),
                "kütüphanede farklı fiyat var",
                aktif.Any(x => x.Guncellenecek > 0) ? "uyari" : "olumlu", 3);
        }
        // The empty card counts archived analyses too, so it disappears as soon as any analysis
        // exists.
        _bos.Content = _l.Count == 0 ? BosKart() : null;
        Doldur();
        // Rebuilds the open panel with the new data, but only when the remembered id is still in
        // _l and the panel is open.
        if (_secili is { } s && _l.Any(x => x.Analiz.Id == s) && PanelAcik) Ac(s);
    }

    void Doldur()
    {
        // A SelectedIndex of -1 (no selection) is clamped to 0, the active view.
        var kapsam = Math.Max(0, _durum.SelectedIndex);
        // Filters 2 and 3 exclude archived analyses; filter 1 shows everything and filter 4 only
        // the archive.
        _t.Doldur(kapsam switch
        {
            1 => _l,
            2 => _l.Where(x => !x.Arsiv && x.EksikRayic > 0).ToList(),
            3 => _l.Where(x => !x.Arsiv && x.Guncellenecek > 0).ToList(),
            4 => _l.Where(x => x.Arsiv).ToList(),
            _ => _l.Where(x => !x.Arsiv).ToList(),
        });
    }

    UIElement BosKart()
    {
        // Create buttons depend on this write check; the library link is always added.
        var taze = Yazabilir("ihale", "poz.yonet");
        // Per-group pose counts are summed only to choose the hint text and its style.
        int pozSayisi = new PozServisi(Db, O).PozSayilari().Values.Sum();
        var kart = Ui.Kart(Ui.Dikey(
            Ui.Metin("Henüz birim fiyat analizi yok", 15, "Metin", FontWeights.SemiBold),
            Ui.Bosluk(4),
            Ui.Metin("Analiz; malzeme, işçilik, makine ve nakliye satırlarının miktar × birim fiyat toplamına genel gider ve yüklenici kârı eklenip analiz miktarına bölünmesiyle birim fiyat üretir. Satır fiyatlarını (rayiçleri) poz kütüphanesinden alırsınız; yeni yılın listesi geldiğinde \"Rayiçleri güncelle\" ile tek tıkla yenilenir.", 12.5, "Metin2"),
            Ui.Bosluk(4),
            Ui.Metin(pozSayisi > 0
                ? $"Kütüphanede {pozSayisi:N0} poz var: satır eklerken \"Kütüphaneden poz…\" ile kullanabilirsiniz."
                : "Kütüphanede henüz poz yok: önce İhale › Poz kütüphanesi'nden rayiç listesini (ör. ÇŞB rayiçleri) içe aktarın ya da fiyatları elle girin.",
                12, pozSayisi > 0 ? "Olumlu" : "Metin3"),
            Ui.Metin("Resmî kurum analizleri MIVODOR ONE ile dağıtılmaz (lisans); firmanızın kendi analizlerini burada oluşturursunuz.", 11.5, "Metin3"),
            Ui.Bosluk(8)), 16);
        var satir = new WrapPanel();
        if (taze) satir.Children.Add(Ui.Dugme("+ İlk analizi oluştur", Yeni, "BirincilDugme"));
        if (taze) satir.Children.Add(Ui.Dugme("Pozdan analiz…", PozdanAnaliz));
        satir.Children.Add(Ui.Dugme("Poz kütüphanesine git", () => AnaPencere.Mevcut?.Gec("ihale/poz")));
        (kart.Child as Panel)!.Children.Add(satir);
        // Bottom margin separates the card from the count strip below it.
        kart.Margin = new(0, 0, 0, 12);
        return kart;
    }

    public override void Yeni()
    {
        // A new analysis starts with analysis quantity 1 and the stored default overhead and
        // profit rate; its Id of 0 is what Duzenle treats as new.
        if (Yazabilir("ihale", "poz.yonet"))
            Duzenle(new() { AnalizMiktari = 1, GenelGiderKarOrani = M.VarsayilanGgk });
    }

    void Ac(int id)
    {
        // Remembered before the panel is built so later refreshes can reopen it.
        _secili = id;
        // Falls back to a fresh list when the id is not in _l; First throws if the id does not
        // exist there either.
        var oz = _l.FirstOrDefault(x => x.Analiz.Id == id) ?? M.Liste(true).First(x => x.Analiz.Id == id);
        var a = oz.Analiz;
        var b = oz.Bilgi;
        var govde = Ui.Dikey();
        // An empty Hata means no calculation error. Several later parts (line statuses and the
        // rate, apply and export buttons) are shown only in that case.
        if (oz.Hata != "") govde.Children.Add(Ui.Uyari(oz.Hata, "hata"));
        var baslik = Ui.Yatay(Ui.Metin(a.Kod + " · " + a.Ad, 15, "Metin", FontWeights.SemiBold));
        // "Güncel" gets the positive tone, archived analyses no tone, and every other status a
        // warning.
        var rozet = Ui.Rozet(oz.DurumAd, oz.DurumAd == "Güncel" ? "olumlu" : oz.Arsiv ? "" : "uyari");
        rozet.Margin = new(10, 0, 0, 0);
        baslik.Children.Add(rozet);
        govde.Children.Add(baslik);
        // The rate source is looked up only when the stored info names one; otherwise the text
        // says the newest library list is used.
        var rayicKaynak = b?.RayicKaynakId is { } rk ? new PozServisi(Db, O).Kaynaklar().FirstOrDefault(k => k.Id == rk) : null;
        // Institution, year, source and last update are each appended only when present, so a bare
        // analysis shows just quantity, unit, rate and "latest list".
        govde.Children.Add(Ui.Metin(
            $"Analiz miktarı {Miktar.Yaz(a.AnalizMiktari)} {a.Birim} · GG + kâr %{a.GenelGiderKarOrani:0.##}"
            + (b?.Kurum is { Length: > 0 } pk ? " · " + pk : "") + (b?.Yil is { } py ? $" · {py}" : "")
            + " · rayiçler: "
            + (rayicKaynak != null ? $"{rayicKaynak.Kurum} {rayicKaynak.Ad} ({rayicKaynak.Yil})" : "kütüphanedeki en güncel liste")
            + (b?.RayicGuncelleme is { } gn ? $" · son güncelleme {Tarih.Yaz(gn)}" : ""),
            12, "Metin3"));
        if (a.Aciklama != "") govde.Children.Add(Ui.Metin(a.Aciklama, 12, "Metin2"));
        govde.Children.Add(Ui.Bosluk(8));

        // Hesap özeti
        if (oz.Sonuc is { } hs)
        {
            var ozet = new StackPanel();
            foreach (var tur in new[] { AnalizSatirTuru.Malzeme, AnalizSatirTuru.Iscilik, AnalizSatirTuru.Makine, AnalizSatirTuru.Nakliye, AnalizSatirTuru.Diger, AnalizSatirTuru.AltAnaliz })
                if (hs.Turler.TryGetValue(tur, out var t)) ozet.Children.Add(Satir(TurAd(tur), Para.Yaz(t)));
            ozet.Children.Add(Satir("Toplam (Σ miktar × birim fiyat)", Para.Yaz(hs.Toplam), true));
            ozet.Children.Add(Satir($"Genel gider + yüklenici kârı (%{a.GenelGiderKarOrani:0.##})", "+ " + Para.Yaz(hs.GenelGiderKar)));
            ozet.Children.Add(Satir("Genel toplam", Para.Yaz(hs.ToplamGgk), true));
            // A label-only row that shows the division step without a value.
            ozet.Children.Add(Satir("÷ analiz miktarı " + Miktar.Yaz(a.AnalizMiktari) + " " + a.Birim, "", false));
            ozet.Children.Add(Satir("Birim fiyat / " + a.Birim, Para.Yaz(hs.BirimFiyat), true, 16));
            var kutu = Ui.Kart(ozet, 14);
            kutu.Margin = new(0, 0, 0, 10);
            govde.Children.Add(kutu);
        }

        // Kalemler
        // Alt analiz satırları tıklanınca kendi analizini açar.
        var alt = A.Liste().ToDictionary(x => x.Id, x => x.Kod + " · " + x.Ad);
        // Line statuses are loaded only when the analysis calculated without error; otherwise the
        // table is empty.
        var satirlar = oz.Hata == "" ? M.SatirDurumlari(id) : [];
        // Sub-analysis lines show the referenced analysis's code and name, or "?" when the id is
        // not in the list. "Kütüphane" is the library price for the same pose number, and an empty
        // Durum shows a check mark.
        var sg = new Tablo()
            .Kolon<AnalizSatirDurum>("Tür", x => TurAd(x.Satir.Tur), KolonTuru.Metin, 0.6)
            .Kolon<AnalizSatirDurum>("Poz", x => x.Satir.PozNo, KolonTuru.Metin, 0.8)
            .Kolon<AnalizSatirDurum>("Tanım", x => x.Satir.Tur == AnalizSatirTuru.AltAnaliz && x.Satir.AltAnalizId is { } ak
                ? alt.GetValueOrDefault(ak, "?") : x.Satir.Tanim, KolonTuru.Metin, 2.2)
            .Kolon<AnalizSatirDurum>("Birim", x => x.Satir.Birim, KolonTuru.Metin, 0.45)
            .Kolon<AnalizSatirDurum>("Miktar", x => x.Satir.Miktar, KolonTuru.Miktar, 0.6)
            .Kolon<AnalizSatirDurum>("Birim fiyat", x => x.BirimFiyat, KolonTuru.Para, 0.8)
            .Kolon<AnalizSatirDurum>("Tutar", x => x.Tutar, KolonTuru.Para, 0.8)
            .Kolon<AnalizSatirDurum>("Kütüphane", x => x.KutuphanePoz?.BirimFiyatKurus, KolonTuru.Para, 0.8)
            .Kolon<AnalizSatirDurum>("Durum", x => x.Durum == "" ? "✓" : x.Durum, KolonTuru.Metin, 0.9,
                x => x.Durum == "" ? null : "#22F0B42F");
        sg.Doldur(satirlar);
        sg.Grid.MaxHeight = 320;
        // Only sub-analysis lines react to double-click; they open the referenced analysis in this
        // panel and make it the remembered selection.
        sg.Acildi += o =>
        {
            var x = (AnalizSatirDurum)o;
            if (x.Satir.Tur == AnalizSatirTuru.AltAnaliz && x.Satir.AltAnalizId is { } ak) Ac(ak);
        };
        govde.Children.Add(Ui.Metin("Kalemler", 13.5, "Metin", FontWeights.SemiBold));
        govde.Children.Add(sg.Grid);
        govde.Children.Add(Ui.Metin("\"Kütüphane\": aynı poz numarasının kütüphanedeki fiyatı. Alt analiz satırını çift tıklayarak açabilirsiniz.", 11.5, "Metin3"));

        // Düğmeler
        var taze = Yazabilir("ihale", "poz.yonet");
        var dugmeler = new List<Button>();
        // The editor gets a freshly loaded entity instead of the summary's copy.
        if (taze) dugmeler.Add(Ui.Dugme("Düzenle", () => Duzenle(A.Liste().First(x => x.Id == id)), "BirincilDugme"));
        if (taze && oz.Hata == "") dugmeler.Add(Ui.Dugme("Rayiçleri güncelle…", () => RayicGuncelle(id)));
        dugmeler.Add(Ui.Dugme("Yıl karşılaştır…", () => YilKarsilastir(id)));
        // Applying to tenders needs a separate price permission and an error-free calculation.
        if (Yazabilir("ihale", "ihale.fiyat") && oz.Hata == "") dugmeler.Add(Ui.Dugme("İhaleye / keşfe uygula…", () => Uygula(id)));
        if (Var("disa.aktar") && oz.Hata == "")
        {
            // The printout is built only when the button is clicked, so it uses the data current
            // at that moment.
            dugmeler.Add(Ui.Dugme("Excel", () => Kaydet(M.Dokum(id), "xlsx")));
            dugmeler.Add(Ui.Dugme("PDF", () => Kaydet(M.Dokum(id), "pdf")));
        }
        if (taze)
        {
            dugmeler.Add(Ui.Dugme("Kopyala", () =>
            {
                // The list is reloaded before opening the copy so Ac finds it in _l.
                var kop = M.Kopyala(id);
                Bildirim.Goster("Kopya oluşturuldu: " + kop.Kod, BildirimTuru.Olumlu);
                Yenile();
                Ac(kop.Id);
            }));
            dugmeler.Add(Ui.Dugme(oz.Arsiv ? "Arşivden çıkar" : "Arşivle", () =>
            {
                // Toggles based on the archive state captured when this panel was built, then
                // reloads and reopens so the label and badge change.
                M.Arsivle(id, !oz.Arsiv);
                Yenile();
                Ac(id);
            }));
            dugmeler.Add(Ui.Dugme("Sil", () =>
            {
                // _secili is cleared before Yenile so the refresh does not try to reopen the
                // deleted analysis.
                if (Ui.Onayla("Analizi sil", a.Kod + " silinsin mi? Geri alınamaz.", "Sil", true))
                {
                    M.Sil(id);
                    _secili = null;
                    PanelKapat();
                    Yenile();
                }
            }, "TehlikeDugme"));
        }
        // The width is set before PanelAc so the panel opens at it.
        PanelGenislik = 900;
        PanelAc("Analiz " + a.Kod, govde, [.. dugmeler]);
    }

    /// <summary>
    /// Two-column row: the label stretches and the value sits right-aligned at its natural width.
    /// Bold also switches the label to the main text style.
    /// </summary>
    static FrameworkElement Satir(string sol, string sag, bool kalin = false, double boyut = 13)
    {
        var g = new Grid { Margin = new(0, 2, 0, 2) };
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var a = Ui.Metin(sol, boyut, kalin ? "Metin" : "Metin2", kalin ? FontWeights.SemiBold : null);
        var b = Ui.Metin(sag, boyut, "Metin", kalin ? FontWeights.SemiBold : null);
        Grid.SetColumn(b, 1);
        g.Children.Add(a);
        g.Children.Add(b);
        return g;
    }

    /// <summary>Poz listesi seçenekleri: bos = başa "kütüphanedeki en güncel liste" seçeneği eklenir.</summary>
    List<Secenek> PozListeleri(bool bos = true)
    {
        // The leading option has a null value, which means "use the newest library list" when
        // passed as the source id.
        var l = bos ? new List<Secenek> { new(null, "Kütüphanedeki en güncel liste") } : [];
        // The label reads as institution · name (year period); the period is added only when it is
        // not empty.
        l.AddRange(new PozServisi(Db, O).Kaynaklar().Select(k => new Secenek(k.Id,
            $"{k.Kurum} · {k.Ad} ({k.Yil}{(k.Donem != "" ? " " + k.Donem : "")})")));
        return l;
    }

    void RayicGuncelle(int id)
    {
        // Read without change tracking, only to preselect the analysis's stored source.
        var b = Db.AnalizBilgileri.AsNoTracking().FirstOrDefault(x => x.AnalizId == id);
        var f = new Form().Secim("k", "Rayiçlerin alınacağı poz listesi", PozListeleri(),
            b?.RayicKaynakId, false, false);
        FormPaneli("Rayiçleri güncelle", f, () =>
        {
            // Returns the number of lines repriced and the pose numbers not found. At most five
            // are listed, e.g. 7 missing shows five followed by "…", and any miss turns the notice
            // into a warning.
            var (guncellenen, bulunamayan) = M.RayicleriGuncelle(id, f.SeciliId("k"));
            Bildirim.Goster($"{guncellenen} satırın fiyatı güncellendi."
                + (bulunamayan.Count > 0
                    ? $" Kütüphanede bulunamayan {bulunamayan.Count} poz: {string.Join(", ", bulunamayan.Take(5))}{(bulunamayan.Count > 5 ? "…" : "")}"
                    : ""),
                bulunamayan.Count > 0 ? BildirimTuru.Uyari : BildirimTuru.Olumlu);
            // Keeps this analysis selected so the next refresh reopens its panel.
            _secili = id;
            return true;
        }, "Güncelle", IhaleOrtak.Not("Poz numarası olan satırların birim fiyatı seçilen listeden alınır. Alt analiz ve poz numarası olmayan (elle girilen) satırlar değişmez. Bu analizi kullanmış ihalelerin kaydedilmiş fiyatları DEĞİŞMEZ."));
    }

    void TopluGuncelle()
    {
        // Works on the rows currently visible in the table after filter and search, minus archived
        // and erroneous ones. If none remain, a business error is raised before any form opens.
        var g = _t.Gorunen.Cast<AnalizOzeti>().Where(x => !x.Arsiv && x.Hata == "").ToList();
        if (g.Count == 0) throw new IsKuraliHatasi("Listede güncellenecek analiz yok.");
        var f = new Form().Secim("k", "Rayiçlerin alınacağı poz listesi", PozListeleri());
        FormPaneli($"Rayiçleri toplu güncelle ({g.Count} analiz)", f, () =>
        {
            int gun = 0, bul = 0;
            // Each analysis is updated on its own with the same source; missing poses are added up
            // as line counts, not as distinct pose numbers.
            foreach (var oz in g)
            {
                var (a, b) = M.RayicleriGuncelle(oz.Analiz.Id, f.SeciliId("k"));
                gun += a;
                bul += b.Count;
            }
            Bildirim.Goster($"{g.Count} analizde {gun} satır güncellendi"
                + (bul > 0 ? $"; {bul} satırın pozu kütüphanede bulunamadı." : "."),
                bul > 0 ? BildirimTuru.Uyari : BildirimTuru.Olumlu);
            return true;
        }, "Güncelle", IhaleOrtak.Not("Yalnız listede şu an görünen (süzgece / aramaya uyan), arşivde olmayan analizler güncellenir."));
    }

    void YilKarsilastir(int id)
    {
        // No "latest" option here, because both sides must be concrete lists.
        var l = PozListeleri(false);
        if (l.Count < 2) throw new IsKuraliHatasi("Karşılaştırma için kütüphanede en az iki poz listesi (ör. 2025 ve 2026 rayiçleri) olmalı.");
        // The old list defaults to the second source and the new list to the first, so the
        // defaults depend on the order Kaynaklar returns.
        var f = new Form().Secim("a", "Eski liste", l, l[1].Deger, true, false)
            .Secim("b", "Yeni liste", l, l[0].Deger, true, false);
        FormPaneli("Analizi iki listeyle karşılaştır", f, () =>
        {
            // Both choices are required on the form, which is why .Value is read directly.
            var k = M.YilKarsilastir(id, f.SeciliId("a")!.Value, f.SeciliId("b")!.Value);
            var t = new Tablo()
                .Kolon<(AnalizSatir Satir, long? EskiFiyat, long? YeniFiyat)>("Poz", x => x.Satir.PozNo, KolonTuru.Metin, 0.8)
                .Kolon<(AnalizSatir Satir, long? EskiFiyat, long? YeniFiyat)>("Tanım", x => x.Satir.Tanim, KolonTuru.Metin, 2)
                .Kolon<(AnalizSatir Satir, long? EskiFiyat, long? YeniFiyat)>("Miktar", x => x.Satir.Miktar, KolonTuru.Miktar, 0.6)
                .Kolon<(AnalizSatir Satir, long? EskiFiyat, long? YeniFiyat)>("Eski fiyat", x => x.EskiFiyat, KolonTuru.Para, 1)
                .Kolon<(AnalizSatir Satir, long? EskiFiyat, long? YeniFiyat)>("Yeni fiyat", x => x.YeniFiyat, KolonTuru.Para, 1)
                .Kolon<(AnalizSatir Satir, long? EskiFiyat, long? YeniFiyat)>("Değişim", x =>
                    x.EskiFiyat is { } ef && ef > 0 && x.YeniFiyat is { } yf ? $"{(decimal)(yf - ef) * 100 / ef:+0.0;-0.0;0}%" : "—", KolonTuru.Metin, 0.6);
            t.Doldur(k.Satirlar);
            t.Grid.MaxHeight = 360;
            // Same calculation on the unit price with two decimals, left out when the old unit
            // price is 0.
            var oran = k.BirimA > 0 ? $" ({(decimal)(k.BirimB - k.BirimA) * 100 / k.BirimA:+0.00;-0.00;0}%)" : "";
            PanelAc("Karşılaştırma", Ui.Dikey(
                Ui.Uyari($"Birim fiyat: {Para.Yaz(k.BirimA)} → {Para.Yaz(k.BirimB)}{oran}. Toplam (GG + kâr hariç): {Para.Yaz(k.ToplamA)} → {Para.Yaz(k.ToplamB)}.", "bilgi"),
                Ui.Metin(k.BulunamayanA + k.BulunamayanB > 0
                    ? $"Eski listede bulunamayan {k.BulunamayanA}, yeni listede bulunamayan {k.BulunamayanB} satır kendi fiyatıyla hesaplandı."
                    : "Bütün poz numaralı satırlar iki listede de bulundu.", 12, "Metin3"),
                Ui.Bosluk(8), t.Grid,
                Ui.Metin("Karşılaştırma analizi DEĞİŞTİRMEZ. Yeni fiyatları almak için \"Rayiçleri güncelle\".", 11.5, "Metin3")));
            // Unlike the other form handlers here, this one returns false after opening the
            // comparison panel.
            return false;
        }, "Karşılaştır");
    }

    void Uygula(int id)
    {
        var a = A.Liste().First(x => x.Id == id);
        // Cancelled and lost tenders are excluded; the first remaining one is preselected.
        var ihaleler = new IhaleServisi(Db, O).Liste()
            .Where(i => !(i.Durum is IhaleDurumu.Iptal or IhaleDurumu.Kaybedildi)).ToList();
        if (ihaleler.Count == 0) throw new IsKuraliHatasi("Önce bir ihale ya da keşif açın (İhale › İhalelerim ya da Poz kütüphanesi › Yeni keşif).");
        var f = new Form().Secim("ih", "İhale / keşif", ihaleler.Select(i => new Secenek(i.Id, i.No + " · " + i.Ad)), ihaleler[0].Id, true, false, "", true)
            .Secim("mod", "Nasıl uygulansın", new[]
            {
                new Secenek("ym", "Seçilen kalemin yaklaşık maliyeti olsun"),
                new Secenek("yeni", "Keşfe yeni kalem olarak ekle"),
            }, "ym", true)
            .Metin("kalem", "Kalem (poz no ya da sıra no)", a.Kod, false, "yaklaşık maliyet için: kalemin poz numarası / sıra numarası")
            .Miktar("miktar", "Miktar (" + a.Birim + ") — yeni kalem için")
            .Miktar("oran", "Bu işe özel GG + kâr (%) — boşsa analizin oranı", null, false, "sözleşmede belirlenmiş oran varsa");
        FormPaneli(a.Kod + " → ihale / keşif", f, () =>
        {
            int ihId = f.SeciliId("ih")!.Value;
            // May be empty; the form text says an empty value means the analysis's own rate is
            // used.
            var ggk = f.MiktarBos("oran");
            // "yeni" adds a new item with the entered quantity; otherwise an existing item's
            // approximate cost is overwritten.
            if (f.SeciliMetin("mod") == "yeni")
            {
                var k = M.KesfeEkle(ihId, id, f.Miktar("miktar"), ggk);
                // A missing reference price is shown as 0.
                Bildirim.Goster($"{a.Kod} keşfe {k.SiraNo}. kalem olarak eklendi ({Para.Yaz(k.ReferansKurus ?? 0)} / {a.Birim}).", BildirimTuru.Olumlu);
                return true;
            }
            string aranan = f.Metin("kalem");
            // Cancelled items are skipped. A normalized pose-number match wins over an exact
            // sequence-number match, and no match raises a business error.
            var kalemler = new IhaleServisi(Db, O).Kalemler(ihId).Where(k => k.Durum != KalemDurumu.Iptal).ToList();
            var hedef = kalemler.FirstOrDefault(k => PozServisi.PozNorm(k.PozNo) == PozServisi.PozNorm(aranan))
                        ?? kalemler.FirstOrDefault(k => k.SiraNo == aranan)
                        ?? throw new IsKuraliHatasi("Bu ihalede \"" + aranan + "\" poz / sıra numaralı kalem yok.");
            M.YaklasikMaliyeteUygula(ihId, hedef.Id, id, ggk);
            Bildirim.Goster(hedef.SiraNo + ". kalemin yaklaşık maliyeti " + a.Kod + " analiziyle yazıldı.", BildirimTuru.Olumlu);
            return true;
        }, "Uygula", IhaleOrtak.Not("Teklif fiyatına dokunulmaz. Yaklaşık maliyet ve keşif kalemi analizin bugünkü birim fiyatıyla yazılır; analiz sonra değişirse yeniden uygulayın. Hakediş, keşif kalemleri üzerinden yapılır."));
    }

    void PozdanAnaliz()
    {
        string s = Ui.Sor("Pozdan analiz", "Poz numarası (kütüphanedeki):");
        // A blank answer cancels quietly.
        if (string.IsNullOrWhiteSpace(s)) return;
        // Up to 50 search hits are checked, and only a hit whose normalized pose number equals the
        // input is accepted; partial matches lead to the error.
        var poz = new PozServisi(Db, O).AraToplam(s, adet: 50).Pozlar
            .FirstOrDefault(x => PozServisi.PozNorm(x.Poz.PozNo) == PozServisi.PozNorm(s)).Poz
            ?? throw new IsKuraliHatasi("Kütüphanede \"" + s + "\" poz numarası yok.");
        // Creates the analysis from the pose, reloads the list and opens the editor to add its
        // lines.
        var a = M.PozdanAnaliz(poz.Id);
        Bildirim.Goster(a.Kod + " analizi açıldı; satırlarını ekleyin.", BildirimTuru.Olumlu);
        Yenile();
        Duzenle(a);
    }

    void VarsayilanOran()
    {
        // Prefilled with the current default; saving changes only the value later new analyses
        // start with.
        var f = new Form().Miktar("o", "Yeni analizlerde genel gider + yüklenici kârı (%)", M.VarsayilanGgk, true, "Resmî: %25 = %10 kâr + en çok %15 genel gider");
        FormPaneli("Varsayılan GG + kâr", f, () =>
        {
            M.VarsayilanGgkYaz(f.Miktar("o"));
            Bildirim.Goster("Kaydedildi. Mevcut analizler değişmez.", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet", IhaleOrtak.Not("Yapım İşleri Genel Şartnamesi: sözleşmede oran belirlenmişse o oran; belirlenmemişse kâr ve genel gider hariç tutara %10 yüklenici kârı ve en çok %15 genel gider. Oran her analizde ve ihaleye uygularken ayrıca değiştirilebilir."));
    }

    void Duzenle(BirimFiyatAnaliz a)
    {
        // Lines are copied into new objects so adding and removing in the editor does not touch
        // the loaded entities until Kaydet; a new analysis (Id 0) starts empty.
        var satirlar = a.Id == 0 ? new List<AnalizSatir>()
            : A.SatirlarOf(a.Id).Select(x => new AnalizSatir
            {
                Tur = x.Tur, PozNo = x.PozNo, Tanim = x.Tanim, Birim = x.Birim, Miktar = x.Miktar,
                BirimFiyatKurus = x.BirimFiyatKurus, AltAnalizId = x.AltAnalizId, Sira = x.Sira,
            }).ToList();
        // The analysis being edited is left out, so it cannot choose itself as a sub-analysis.
        var digerleri = A.Liste().Where(x => x.Id != a.Id).ToList();
        var f = new Form()
            .Metin("kod", "Kod", a.Kod, true)
            .Metin("ad", "Ad", a.Ad, true, "", true)
            .Metin("birim", "Birim", a.Birim, true)
            .Miktar("miktar", "Analiz miktarı", a.AnalizMiktari, true, "ör. 1 m³ için 1")
            .Miktar("gg", "Genel gider + yüklenici kârı (%)", a.GenelGiderKarOrani, false,
                "Resmî analizlerde %25 (%10 kâr + en çok %15 genel gider); sözleşmede başka oran varsa onu yazın")
            .CokSatir("aciklama", "Açıklama", a.Aciklama);

        var t = new Tablo()
            .Kolon<AnalizSatir>("Tür", x => TurAd(x.Tur), KolonTuru.Metin, 0.7)
            .Kolon<AnalizSatir>("Poz", x => x.PozNo, KolonTuru.Metin, 0.8)
            .Kolon<AnalizSatir>("Tanım", x => x.Tur == AnalizSatirTuru.AltAnaliz
                ? digerleri.FirstOrDefault(d => d.Id == x.AltAnalizId)?.Ad : x.Tanim, KolonTuru.Metin, 2)
            .Kolon<AnalizSatir>("Miktar", x => x.Miktar, KolonTuru.Miktar, 1)
            .Kolon<AnalizSatir>("Birim", x => x.Birim, KolonTuru.Metin, 0.5)
            .Kolon<AnalizSatir>("B. fiyat", x => x.Tur == AnalizSatirTuru.AltAnaliz ? null : x.BirimFiyatKurus, KolonTuru.Para, 1)
            .Kolon<AnalizSatir>("Tutar", x => x.Tur == AnalizSatirTuru.AltAnaliz ? null : IhaleHesap.Tutar(x.Miktar, x.BirimFiyatKurus), KolonTuru.Para, 1);
        var araToplam = Ui.Metin("", 12.5, "Metin2");
        // Must run after every change to satirlar. The subtotal skips sub-analysis lines, which
        // are only counted.
        void Tablo_Doldur()
        {
            t.Doldur(satirlar.ToList());
            long top = satirlar.Where(x => x.Tur != AnalizSatirTuru.AltAnaliz)
                .Sum(x => IhaleHesap.Tutar(x.Miktar, x.BirimFiyatKurus));
            var altAnaliz = satirlar.Count(x => x.Tur == AnalizSatirTuru.AltAnaliz);
            araToplam.Text = $"{satirlar.Count} satır · alt analizler hariç ara toplam {Para.Yaz(top)}"
                + (altAnaliz > 0 ? $" · {altAnaliz} alt analiz kayıtta hesaplanır" : "")
                + " · birim fiyat kaydedince hesaplanır.";
        }
        string secilenPoz = "";   // kütüphaneden seçimle gelen numara; eklenen satıra bağlanır
        // Fills the table and subtotal once so an existing analysis opens with its lines visible.
        Tablo_Doldur();
        t.Grid.MaxHeight = 260;

        // Yeni satır girişi
        var sf = new Form()
            .Secim("tur", "Tür", Sayfa.EnumSec<AnalizSatirTuru>(TurAd), AnalizSatirTuru.Malzeme, true)
            .Metin("tanim", "Tanım")
            .Metin("birim", "Birim")
            .Miktar("miktar", "Miktar")
            .Para("fiyat", "Birim fiyat", null, false, "TL")
            .Secim("alt", "Alt analiz (tür = alt analiz)",
                digerleri.Select(d => new Secenek(d.Id, d.Kod + " · " + d.Ad)), null, false, true);
        // Kütüphaneden poz: numara doldurur — rayiç fiyatı, birim, tanım; satır poza bağlanır
        void PozdanDoldur()
        {
            string s = Ui.Sor("Kütüphaneden poz", "Poz numarası (ör. 10.100.1001) ya da tanımdan kelimeler:");
            if (string.IsNullOrWhiteSpace(s)) return;
            var (sonuc, toplam) = new PozServisi(Db, O).AraToplam(s, adet: 20);
            // Among up to 20 hits, only exact normalized pose-number matches are kept.
            var poz = sonuc.Where(x => PozServisi.PozNorm(x.Poz.PozNo) == PozServisi.PozNorm(s)).ToList();   // tam numara isabet ederse onu al
            if (sonuc.Count == 0) throw new IsKuraliHatasi("Kütüphanede eşleşen poz yok. Önce Poz kütüphanesine liste aktarın ya da firmaya özel poz ekleyin.");
            // With no exact match, a single hit is still used, but several hits need the full
            // number, e.g. 3 hits raise "3 poz eşleşti" with the first hit's number as a hint.
            if (poz.Count == 0 && toplam > 1) throw new IsKuraliHatasi($"{toplam} poz eşleşti; tam poz numarasını yazın (ör. {sonuc[0].Poz.PozNo}).");
            var (pz, ks) = poz.Count > 0 ? poz[0] : sonuc[0];
            // Remembered so the next added line is linked to this pose; the number itself is not
            // placed on the form.
            secilenPoz = pz.PozNo;
            sf.MetinYaz("tanim", pz.Tanim);
            sf.MetinYaz("birim", pz.Birim);
            // Para.Sayi turns the stored price into the form's number text.
            sf.MetinYaz("fiyat", Para.Sayi(pz.BirimFiyatKurus));
            Bildirim.Goster($"{pz.PozNo} — {ks.Kurum} {ks.Yil}{(ks.Donem != "" ? " " + ks.Donem : "")} fiyatıyla dolduruldu.", BildirimTuru.Bilgi);
        }
        void SatirEkle()
        {
            // Only sub-analysis lines keep a sub-analysis id. Sira is count + 1, so the new line
            // goes last.
            var tur = sf.Secili<AnalizSatirTuru>("tur");
            satirlar.Add(new()
            {
                Tur = tur,
                PozNo = secilenPoz,
                Tanim = sf.Metin("tanim"),
                Birim = sf.Metin("birim"),
                Miktar = sf.Miktar("miktar"),
                BirimFiyatKurus = sf.Para("fiyat"),
                AltAnalizId = tur == AnalizSatirTuru.AltAnaliz ? sf.SeciliId("alt") : null,
                Sira = satirlar.Count + 1,
            });
            // Reset so a later hand-typed line is not linked to the previous pose.
            secilenPoz = "";
            Tablo_Doldur();
        }
        void SatirSil()
        {
            // Does nothing when no row is selected.
            if (t.Secili is AnalizSatir s) { satirlar.Remove(s); Tablo_Doldur(); }
        }
        void NakliyeSatiri()
        {
            // The three values are separated by semicolons because commas are decimal marks, as in
            // the example.
            var g = Ui.Sor("Nakliye", "Taşınan miktar (ton) ; mesafe (km) ; taşıma birim fiyatı (TL / ton·km) — noktalı virgülle, ör. 2,4; 35; 4,50");
            if (string.IsNullOrWhiteSpace(g)) return;
            var p = g.Split(';').Select(x => x.Trim()).ToArray();
            // Anything other than exactly three values, an unparsable value, or a negative tonnage
            // or distance raises the same error. The price is read by PozDosyaOkuyucu.Kurus.
            if (p.Length != 3 || ExcelKitap.SayiOku(p[0]) is not { } ton || ExcelKitap.SayiOku(p[1]) is not { } km
                || PozDosyaOkuyucu.Kurus(p[2]) is not { } tf || ton < 0 || km < 0)
                throw new IsKuraliHatasi("Üç değer yazın: ton; km; TL/ton·km (ör. 2,4; 35; 4,50).");
            // One line with quantity ton × km, e.g. "2,4; 35; 4,50" gives 84 ton·km at 4,50.
            satirlar.Add(new()
            {
                Tur = AnalizSatirTuru.Nakliye,
                Tanim = $"Nakliye: {Miktar.Yaz(ton)} ton × {Miktar.Yaz(km)} km",
                Birim = "ton·km",
                Miktar = ton * km,
                BirimFiyatKurus = tf,
                Sira = satirlar.Count + 1,
            });
            Tablo_Doldur();
        }

        // Row-editing buttons; they change only the local satirlar list.
        var dugmeler = Ui.Yatay(
            Ui.Dugme("Kütüphaneden poz…", PozdanDoldur), Ui.Dugme("Nakliye hesapla…", NakliyeSatiri),
            Ui.Dugme("Satır ekle", SatirEkle), Ui.Dugme("Seçili satırı kaldır", SatirSil));
        var satirGovde = Ui.Dikey(
            Ui.Stil("Satırlar", "BolumBaslik"),
            t.Grid,
            araToplam,
            Ui.Bosluk(8),
            sf.Ciz(3),
            dugmeler,
            Ui.Metin("Kütüphaneden poz: poz numarasıyla rayiç fiyatı doldurulur ve satır poza bağlanır (sonra \"Rayiçleri güncelle\" ile yeni yıl fiyatı alınabilir). Nakliye: ton × km miktarıyla tek satır; resmî nakliye formülü uygulanmaz, değerleri siz girersiniz.", 11.5, "Metin3"));
        // For a saved analysis the stored calculation is shown above the lines, because the
        // editor's own subtotal leaves sub-analyses out.
        if (a.Id > 0)
        {
            var hs = A.Hesapla(a.Id);
            satirGovde.Children.Insert(0, Ui.Uyari($"Kayıtlı hesap: toplam {Para.Yaz(hs.Toplam)} + GG/kâr {Para.Yaz(hs.GenelGiderKar)} = {Para.Yaz(hs.BirimFiyat)} / {a.Birim}", "bilgi"));
        }
        // Set before either panel call so both views open at this width.
        PanelGenislik = 760;
        // Without write permission the same form and lines are shown without a save handler.
        if (!Yazabilir("ihale", "poz.yonet"))
        {
            PanelAc(a.Kod, Ui.Dikey(f.Ciz(2), satirGovde));
            return;
        }
        // The analysis is saved with the edited lines in one call. Clearing _secili stops the next
        // refresh from reopening the detail panel.
        FormPaneli(a.Id == 0 ? "Yeni analiz" : a.Kod, f, () =>
        {
            A.Kaydet(new()
            {
                Id = a.Id,
                Kod = f.Metin("kod"),
                Ad = f.Metin("ad"),
                Birim = f.Metin("birim"),
                AnalizMiktari = f.Miktar("miktar"),
                GenelGiderKarOrani = f.Miktar("gg"),
                Aciklama = f.Metin("aciklama"),
            }, satirlar);
            Bildirim.Goster("Analiz kaydedildi.", BildirimTuru.Olumlu);
            _secili = null;
            return true;
        }, "Kaydet", null, satirGovde);
    }
}
