/*
 * A WPF page that picks a construction site from a combo box and shows one of six tabs for it:
 * work program, daily reports, subcontractors, occupational safety records, risks and budget.
 * Changing the site or the tab calls Ciz, which rebuilds the visible tab from fresh service
 * queries. Each tab's forms save through SantiyeOperasyonServisi and then call Yeniden, so the
 * table is redrawn with the stored data. Write buttons depend on Yaz, which is re-checked on every
 * read. The budget tab and its editing depend on separate cost permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Şantiyeyi seçince: iş programı + ilerleme, günlük raporlar, taşeronlar,
/// İSG ve riskler, bütçe. Bütçe gerçekleşeni, şantiyeye bağlı KESİN alış/gider
/// belgelerinden gelir — yazılmış yeni muhasebe kaydı yok.
/// </summary>
public sealed class SantiyeOperasyonSayfasi : Sayfa
{
    /// <summary>
    /// Holds Secenek items whose Deger is the site id; Sid reads the id back from the selected
    /// item.
    /// </summary>
    private readonly ComboBox _santiye;
    /// <summary>
    /// Receives one radio button per tab the user may see; Kur fills it.
    /// </summary>
    private readonly StackPanel _sekme = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
    /// <summary>
    /// Host whose Content Ciz replaces on every redraw.
    /// </summary>
    private readonly ContentControl _ic = new();
    /// <summary>
    /// Key of the current tab; any key Ciz does not recognise falls through to the work program.
    /// </summary>
    private string _aktif = "program";

    public SantiyeOperasyonSayfasi() : base("Şantiye operasyonları", "Seçilen şantiyenin iş programı ve ilerlemesi, günlük raporları, taşeronları, İSG kayıtları, riskleri ve bütçesi.")
    {
        _santiye = new ComboBox { MinWidth = 280 };
    }

    /// <summary>
    /// Each access constructs a new service over the page's current Db and O, so no service state
    /// survives between calls.
    /// </summary>
    private SantiyeOperasyonServisi S => new(Db, O);
    /// <summary>
    /// Null when nothing is selected or the selected value is not an int; Ciz treats null as "no
    /// site".
    /// </summary>
    private int? Sid => (_santiye.SelectedItem as Secenek)?.Deger as int?;
    /// <summary>
    /// Re-evaluated on each read, so a permission change applies on the next redraw.
    /// </summary>
    private bool Yaz => Yazabilir("santiye", "santiye.yaz");

    /// <summary>
    /// Builds the tab bar and wires events only; the site list itself is filled by Yenile.
    /// </summary>
    protected override void Kur()
    {
        (string ad, string ekran)[] sekmeler =
            { ("program", "İş programı"), ("gunluk", "Günlük rapor"), ("taseron", "Taşeronlar"), ("isg", "İSG"),
              ("risk", "Riskler"), ("butce", "Bütçe") };
        // Each tuple pairs the stored tab key with its caption.
        foreach (var (ad, ekran) in sekmeler)
        {
            // Bütçe gerçekleşeni şantiye maliyetini gösterir — onu görmeyen
            // kişi sekmenin boş ekranını değil, düğmenin görünmediğini görmeli.
            if (ad == "butce" && !O.Var("santiye.maliyet")) continue;
            // The shared GroupName makes the buttons mutually exclusive. IsChecked preselects the
            // tab stored in _aktif, so a rebuild returns to the same tab.
            var d = new RadioButton { Content = ekran, GroupName = "santop", Tag = ad, IsChecked = ad == _aktif };
            d.SetResourceReference(StyleProperty, "Segment");
            // The handler captures this iteration's ad, so each button switches to its own tab and
            // redraws.
            d.Checked += (_, _) => { _aktif = ad; Ciz(); };
            _sekme.Children.Add(d);
        }
        // Any site change redraws the current tab, including the selection set inside Yenile.
        _santiye.SelectionChanged += (_, _) => Ciz();

        Icerik(Ui.Dikey(Ui.Yatay(Ui.Metin("Şantiye:  "), _santiye), Ui.Bosluk(10), _sekme, _ic));
    }

    public override void Yenile()
    {
        // Captured before ItemsSource is replaced, because the new list holds new Secenek objects
        // and the old selection is lost.
        var once = Sid;
        var secenek = new SantiyeServisi(Db, O).Liste().Select(s => new Secenek(s.Id, s.Kod + " · " + s.Ad)).ToList();
        _santiye.ItemsSource = secenek;
        // Reselects the previous site by id. It falls back to the first site, or null when the
        // list is empty, which makes Ciz show the hint text.
        _santiye.SelectedItem = secenek.FirstOrDefault(x => Equals(x.Deger, once)) ?? secenek.FirstOrDefault();
        // Explicit redraw for cases where no SelectionChanged fires, for example when the
        // selection stays null.
        Ciz();
    }

    private void Ciz() => Ui.Guvenli(() =>
    {
        // With no site selected, a hint replaces the tab content and no query runs.
        if (Sid is not int id) { _ic.Content = Ui.Metin("Önce Şantiyeler ekranından bir şantiye açın.", renk: "Metin3"); return; }
        _ic.Content = _aktif switch
        {
            "gunluk" => Gunluk(id),
            "taseron" => Taseron(id),
            "isg" => Isg(id),
            "risk" => Risk(id),
            "butce" => Butce(id),
            _ => Program(id)
        };
    });

    /// <summary>Sekmenin özeti, altında eylem düğmeleri ve tablosu.</summary>
    private UIElement Liste(Tablo t, string ozet, params Button[] d) => Ui.Dikey(Ui.Metin(ozet, 12.5, "Metin3"),
        Ui.Bosluk(6), d.Length == 0 ? new Border() : Ui.Yatay(d), Ui.Bosluk(6), t.Grid);

    /// <summary>
    /// Shared by every save and delete so the current tab reloads from the service.
    /// </summary>
    private void Yeniden() => Ciz();

    // ---------- İş programı ----------

    private UIElement Program(int id)
    {
        // One result carries the items, the weighted overall progress, today's planned progress
        // and the late items.
        var o = S.IsProgrami(id);
        // Status is chosen in order. Progress of 100 or more gives "Bitti". Otherwise a planned
        // end before today gives "Gecikti" with a red tint. Otherwise a start after today gives
        // "Başlamadı", and anything else is "Sürüyor". Example: progress 40 with the plan ending
        // yesterday gives "Gecikti".
        var t = new Tablo()
            .Kolon<IsProgramiKalemi>("İş kalemi", x => x.Ad, KolonTuru.Metin, 2.4)
            .Kolon<IsProgramiKalemi>("Plan başlangıç", x => x.PlanBaslangic, KolonTuru.Tarih)
            .Kolon<IsProgramiKalemi>("Plan bitiş", x => x.PlanBitis, KolonTuru.Tarih)
            .Kolon<IsProgramiKalemi>("Ağırlık", x => x.Agirlik, KolonTuru.Miktar, 0.5)
            .Kolon<IsProgramiKalemi>("İlerleme %", x => x.Ilerleme, KolonTuru.Miktar, 0.6)
            .Kolon<IsProgramiKalemi>("Durum", x => x.Ilerleme >= 100 ? "Bitti" : x.PlanBitis < Bugun ? "Gecikti" : x.PlanBaslangic > Bugun ? "Başlamadı" : "Sürüyor", KolonTuru.Rozet, 0.7,
                x => x.Ilerleme < 100 && x.PlanBitis < Bugun ? "#33EF5F57" : x.Ilerleme >= 100 ? "#223FBF7F" : null)
            .Kolon<IsProgramiKalemi>("Sorumlu", x => x.Sorumlu);
        t.Doldur(o.Kalemler);
        // Opening a row edits that item in the same form used for new items.
        t.Acildi += x => KalemFormu(id, (IsProgramiKalemi)x);
        t.Grid.MaxHeight = 460;
        var d = new List<Button>();
        // New items default to a one-week window starting today with weight 1.
        if (Yaz) d.Add(Ui.Dugme("+ İş kalemi", () => KalemFormu(id, new IsProgramiKalemi { SantiyeId = id, PlanBaslangic = Bugun, PlanBitis = Bugun.AddDays(7), Agirlik = 1 })));
        // Offered only when items exist, because GanttGoster takes Min and Max over the list and
        // those throw on an empty sequence.
        if (o.Kalemler.Count > 0) d.Add(Ui.Dugme("Çubuk grafik (Gantt)", () => GanttGoster(o.Kalemler), "HayaletDugme"));
        if (o.Kalemler.Count > 0 && Var("disa.aktar"))
            d.Add(Ui.Dugme("İş programı…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).IsProgramiBelgesi(id), "İş programı"), "HayaletDugme"));

        // Builds a summary such as "Genel ilerleme %45 · bugüne göre plan %60 · 2 kalem gecikti".
        return Liste(t, $"Genel ilerleme %{o.GenelIlerleme} · bugüne göre plan %{o.PlanlananIlerleme}" +
            (o.Geciken.Count > 0 ? $" · {o.Geciken.Count} kalem gecikti" : "") + ". İlerleme = ağırlıklı ortalama.", d.ToArray());
    }

    /// <summary>Aynı kalemlerin zaman çizelgesi. Çubuğun koyu kısmı ilerlemedir;
    /// geciken kalem kırmızı.</summary>
    private void GanttGoster(List<IsProgramiKalemi> l)
    {
        // The service converts each item into day and week offsets measured from today's date.
        var satirlar = SantiyeOperasyonServisi.Gantt(l, Bugun);
        var panel = new StackPanel();
        // The header spans from the earliest planned start to the latest planned end, with the
        // week count taken from the largest BitHafta.
        panel.Children.Add(Ui.Metin($"{Tarih.Yaz(l.Min(x => x.PlanBaslangic))} – {Tarih.Yaz(l.Max(x => x.PlanBitis))} · {satirlar.Max(x => x.BitHafta)} hafta. Koyu kısım ilerlemedir; geciken kalem kırmızıdır.", 12, "Metin3"));
        panel.Children.Add(Ui.Bosluk(8));
        foreach (var s in satirlar)
        {
            // Each row has a fixed 220-pixel name column and a timeline column that fills the
            // rest.
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            var ad = Ui.Metin(s.Ad, 12.5, "Metin");
            ad.TextTrimming = TextTrimming.CharacterEllipsis;
            // Adds a tooltip because long names are cut off with an ellipsis.
            ad.ToolTip = $"{s.Ad} · H{s.BasHafta}–H{s.BitHafta} · %{s.Ilerleme:0}";
            ad.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(ad);

            // Three star columns sized by days before, duration and days after place the bar on a
            // shared scale. Example: 10, 5 and 15 days give a bar covering 5/30 of the width,
            // starting at one third.
            var y = new Grid();
            Grid.SetColumn(y, 1);
            y.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(s.OnceGun, 0), GridUnitType.Star) });
            // Duration is at least one day so zero-length items still show a bar; the outer
            // columns are clamped at zero.
            y.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(s.SureGun, 1), GridUnitType.Star) });
            y.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(s.SonraGun, 0), GridUnitType.Star) });
            // Late items are red; all others are amber.
            var renk = s.Gecikti ? Color.FromRgb(0xEF, 0x5F, 0x57) : Color.FromRgb(0xE8, 0xB3, 0x39);
            var cubuk = new Grid { Height = 16, ToolTip = ad.ToolTip };
            Grid.SetColumn(cubuk, 1);
            // Splits the bar into done and remaining parts in the ratio of Ilerleme to 100 minus
            // Ilerleme, so 30 gives 30:70. Both sides are floored at 0.0001 so neither star width
            // reaches zero or goes negative.
            cubuk.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((double)Math.Max(s.Ilerleme, 0.0001m), GridUnitType.Star) });
            cubuk.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((double)Math.Max(100 - s.Ilerleme, 0.0001m), GridUnitType.Star) });
            var dolu = new Border { Background = new SolidColorBrush(renk), CornerRadius = new CornerRadius(4, 0, 0, 4) };
            // The remaining part uses the same colour at alpha 0x55, so it reads as a lighter
            // track.
            var bos = new Border { Background = new SolidColorBrush(Color.FromArgb(0x55, renk.R, renk.G, renk.B)), CornerRadius = new CornerRadius(0, 4, 4, 0) };
            Grid.SetColumn(bos, 1);
            cubuk.Children.Add(dolu);
            cubuk.Children.Add(bos);
            y.Children.Add(cubuk);
            g.Children.Add(y);
            panel.Children.Add(g);
        }
        // Widens the side panel before it opens for this chart.
        PanelGenislik = 900;
        PanelAc("İş programı · çubuk grafik", new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560 });
    }

    private void KalemFormu(int sid, IsProgramiKalemi k)
    {
        // Subcontractor choices are keyed by contract id, which is stored as TaseronId.
        var taseronlar = S.Taseronlar(sid).Select(x => new Secenek(x.Sozlesme.Id, x.Cari + " · " + x.Sozlesme.Kapsam)).ToList();
        var f = new Form()
            .Metin("ad", "İş kalemi", k.Ad, true, "", true)
            .Tarih("bas", "Plan başlangıç", k.PlanBaslangic, true)
            .Tarih("bit", "Plan bitiş", k.PlanBitis, true)
            .Miktar("agirlik", "Ağırlık", k.Agirlik, true, "Göreli pay (ör. maliyet ya da süre oranı)")
            .Miktar("ilerleme", "İlerleme %", k.Ilerleme, true, "")
            .Metin("sorumlu", "Sorumlu", k.Sorumlu)
            .Secim("taseron", "Taşeron", taseronlar, k.TaseronId, false, true)
            .CokSatir("not", "Not", k.Not);
        // Without write permission the same fields open in a panel with no save action.
        if (!Yaz) { PanelAc(k.Ad, f.Ciz(2)); return; }
        // Deleting is offered only for stored items and asks for confirmation first; the panel
        // closes before the redraw.
        Button[] d = k.Id > 0 ? new[] { Ui.Dugme("Sil", () => {
            if (!Ui.Onayla("İş kalemini sil", k.Ad + " silinsin mi?", "Sil", true)) return;
            S.KalemSil(k.Id); PanelKapat(); Yeniden(); }, "TehlikeDugme") } : Array.Empty<Button>();
        FormPaneli(k.Id == 0 ? "Yeni iş kalemi" : k.Ad, f, () =>
        {
            // An empty weight is saved as 1. Other fields are copied from the form into a new
            // entity that carries the original Id.
            S.KalemKaydet(new IsProgramiKalemi { Id = k.Id, SantiyeId = sid, Ad = f.Metin("ad"), PlanBaslangic = f.TarihZorunlu("bas"), PlanBitis = f.TarihZorunlu("bit"), Agirlik = f.MiktarBos("agirlik") ?? 1, Ilerleme = f.Miktar("ilerleme"), Sorumlu = f.Metin("sorumlu"), TaseronId = f.SeciliId("taseron"), Not = f.Metin("not") });
            Yeniden(); return true;
        }, ek: d);
    }

    // ---------- Günlük rapor ----------

    private UIElement Gunluk(int id)
    {
        var l = S.GunlukRaporlar(id);
        var t = new Tablo()
            .Kolon<GunlukRapor>("Tarih", x => x.Tarih, KolonTuru.Tarih)
            .Kolon<GunlukRapor>("Hava", x => x.Hava, KolonTuru.Metin, 0.6)
            .Kolon<GunlukRapor>("Çalışan", x => x.CalisanSayisi, KolonTuru.Sayi, 0.5)
            .Kolon<GunlukRapor>("Yapılan işler", x => x.YapilanIsler, KolonTuru.Metin, 3)
            .Kolon<GunlukRapor>("Sorunlar", x => x.Sorunlar, KolonTuru.Metin, 1.6)
            .Kolon<GunlukRapor>("Hazırlayan", x => x.Hazirlayan);
        t.Doldur(l);
        t.Acildi += x => GunlukFormu(id, (GunlukRapor)x);
        t.Grid.MaxHeight = 460;
        // "+ Bugünün raporu" opens today's existing report if there is one. The button therefore
        // edits that report instead of starting a second one for the same date.
        return Liste(t, $"{l.Count} rapor. Her gün için bir rapor; fotoğraflar dosya yolu olarak eklenir.", Yaz
            ? new[] { Ui.Dugme("+ Bugünün raporu", () => GunlukFormu(id, l.FirstOrDefault(x => x.Tarih == Bugun) ?? new GunlukRapor { SantiyeId = id, Tarih = Bugun })) }
            : Array.Empty<Button>());
    }

    private void GunlukFormu(int sid, GunlukRapor r)
    {
        var f = new Form()
            .Tarih("tarih", "Tarih", r.Tarih, true)
            .Metin("hava", "Hava", r.Hava)
            .Sayi("calisan", "Çalışan sayısı", r.CalisanSayisi, true)
            .CokSatir("isler", "Yapılan işler", r.YapilanIsler)
            .CokSatir("sorun", "Sorunlar / gecikme nedenleri", r.Sorunlar)
            .Metin("ziyaret", "Ziyaretçiler / denetim", r.Ziyaretciler, false, "", true)
            .CokSatir("foto", "Fotoğraf dosyaları", r.Fotograflar);
        // Appends the chosen files as newline-separated paths to the existing text. Trim drops the
        // leading newline when the field was empty.
        var fotoEkle = Ui.Dugme("Fotoğraf ekle…", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Görsel|*.jpg;*.jpeg;*.png;*.heic", Multiselect = true };
            if (dlg.ShowDialog() == true)
                f.MetinYaz("foto", (f.Metin("foto") + "\n" + string.Join("\n", dlg.FileNames)).Trim());
        }, "HayaletDugme");
        // The report document can be exported only for a report that is already stored.
        Button[] c = r.Id > 0 && Var("disa.aktar") ? new[] { Ui.Dugme("Rapor belgesi…", () => BelgeAktar(
            () => new CiktiServisi(Db, O).GunlukSantiyeRaporu(r.Id), "Günlük şantiye raporu " + Tarih.Yaz(r.Tarih)), "") } : Array.Empty<Button>();
        // Read-only users still get the export button.
        if (!Yaz) { PanelAc("Günlük rapor " + Tarih.Yaz(r.Tarih), f.Ciz(2), c); return; }
        FormPaneli("Günlük rapor", f, () =>
        {
            S.GunlukKaydet(new GunlukRapor { Id = r.Id, SantiyeId = sid, Tarih = f.TarihZorunlu("tarih"), Hava = f.Metin("hava"), CalisanSayisi = f.Sayi("calisan") ?? 0, YapilanIsler = f.Metin("isler"), Sorunlar = f.Metin("sorun"), Ziyaretciler = f.Metin("ziyaret"), Fotograflar = f.Metin("foto") });
            Yeniden(); return true;
        }, alt: fotoEkle, ek: c);
    }

    // ---------- Taşeron ----------

    private UIElement Taseron(int id)
    {
        var l = S.Taseronlar(id);
        var t = new Tablo()
            .Kolon<TaseronSatir>("Taşeron", x => x.Cari, KolonTuru.Metin, 1.4)
            .Kolon<TaseronSatir>("Kapsam", x => x.Sozlesme.Kapsam, KolonTuru.Metin, 2)
            .Kolon<TaseronSatir>("Sözleşme", x => x.Sozlesme.TutarKurus, KolonTuru.Para)
            .Kolon<TaseronSatir>("Faturalanan", x => x.Faturalanan, KolonTuru.Para)
            .Kolon<TaseronSatir>("Ödenen", x => x.Odenen, KolonTuru.Para)
            .Kolon<TaseronSatir>("Durum", x => x.Sozlesme.Durum switch { TaseronDurumu.Devam => "Devam", TaseronDurumu.Tamamlandi => "Tamamlandı", _ => "Fesih" }, KolonTuru.Rozet, 0.7);
        t.Doldur(l);
        t.Acildi += x => TaseronFormu(id, ((TaseronSatir)x).Sozlesme);
        t.Grid.MaxHeight = 460;
        return Liste(t, "Faturalanan = bu şantiyeye bağlı, taşeron carisinin kesin alış / gider belgeleri (KDV hariç); ödenen = şantiyeye bağlı ödemeler.", Yaz
            ? new[] { Ui.Dugme("+ Taşeron", () => TaseronFormu(id, new TaseronSozlesme { SantiyeId = id, Baslangic = Bugun })) }
            : Array.Empty<Button>());
    }

    private void TaseronFormu(int sid, TaseronSozlesme s)
    {
        // Offers every active account, ordered by name and materialised before being mapped to
        // choices.
        var cariler = Db.Cariler.Where(c => c.Aktif).OrderBy(c => c.Ad).AsNoTracking().ToList()
            .Select(c => new Secenek(c.Id, c.Ad)).ToList();
        // A zero CariId or zero amount is shown as empty, so new contracts start with no
        // selection.
        var f = new Form()
            .Secim("cari", "Taşeron (cari)", cariler, s.CariId == 0 ? null : s.CariId, true, true, "", true)
            .CokSatir("kapsam", "İşin kapsamı", s.Kapsam)
            .Para("tutar", "Sözleşme tutarı (KDV hariç)", s.TutarKurus == 0 ? null : s.TutarKurus)
            .Tarih("bas", "Başlangıç", s.Baslangic)
            .Tarih("bit", "Bitiş", s.Bitis)
            .Secim("durum", "Durum", new[] { new Secenek(TaseronDurumu.Devam, "Devam"), new Secenek(TaseronDurumu.Tamamlandi, "Tamamlandı"), new Secenek(TaseronDurumu.Fesih, "Fesih") }, s.Durum)
            .CokSatir("not", "Not", s.Not);
        // The summary export exists only for stored contracts.
        Button[] c = s.Id != 0 && Var("disa.aktar") ? new[] { Ui.Dugme("Sözleşme özeti…", () => BelgeAktar(
            () => new SektorBelgeleri(Db, O).TaseronOzeti(s.Id), "Taşeron özeti"), "") } : Array.Empty<Button>();
        if (!Yaz) { PanelAc("Taşeron", f.Ciz(2), c); return; }
        // When no active accounts exist, a note below the form points to the accounts screen.
        FormPaneli(s.Id == 0 ? "Yeni taşeron sözleşmesi" : "Taşeron sözleşmesi", f, () =>
        {
            // Start and end dates are read with Tarih, not TarihZorunlu, so either may be left
            // empty.
            S.TaseronKaydet(new TaseronSozlesme { Id = s.Id, SantiyeId = sid, CariId = f.SeciliId("cari")!.Value, Kapsam = f.Metin("kapsam"), TutarKurus = f.Para("tutar"), Baslangic = f.Tarih("bas"), Bitis = f.Tarih("bit"), Durum = f.Secili<TaseronDurumu>("durum"), Not = f.Metin("not") });
            Yeniden(); return true;
        }, "Kaydet", cariler.Count == 0 ? Ui.Metin("Önce taşeronu Cari hesaplar ekranında tedarikçi olarak açın.", 12, "Metin3") : null, ek: c);
    }

    // ---------- İSG ----------

    private UIElement Isg(int id)
    {
        var l = S.Isg(id);
        // Accident rows get a red tint, and open records an amber one.
        var t = new Tablo()
            .Kolon<IsgKaydi>("Tarih", x => x.Tarih, KolonTuru.Tarih)
            .Kolon<IsgKaydi>("Tür", x => SantiyeOperasyonServisi.IsgAd(x.Tur), KolonTuru.Rozet, 0.8, x => x.Tur == IsgTuru.Kaza ? "#33EF5F57" : null)
            .Kolon<IsgKaydi>("Açıklama", x => x.Aciklama, KolonTuru.Metin, 2.6)
            .Kolon<IsgKaydi>("Önlem", x => x.Onlem, KolonTuru.Metin, 1.8)
            .Kolon<IsgKaydi>("Durum", x => x.Kapandi ? "Kapandı" : "Açık", KolonTuru.Rozet, 0.6, x => x.Kapandi ? null : "#33E8B339");
        t.Doldur(l);
        t.Grid.MaxHeight = 460;
        t.Acildi += x =>
        {
            var k = (IsgKaydi)x;
            // The report export is offered for closed records as well as open ones.
            Button[] c = Var("disa.aktar") ? new[] { Ui.Dugme("Tutanak…", () => BelgeAktar(
                () => new SektorBelgeleri(Db, O).IsgTutanagi(k.Id), "İSG tutanağı"), "") } : Array.Empty<Button>();
            // Closed records, or users without write permission, get a read-only view. An open
            // record can only be closed, never edited or deleted.
            if (k.Kapandi || !Yaz)
            {
                PanelAc("İSG kaydı", new Form()
                    .SaltOkunur("Kayıt", Tarih.Yaz(k.Tarih) + " · " + SantiyeOperasyonServisi.IsgAd(k.Tur))
                    .SaltOkunur("Açıklama", k.Aciklama, true).SaltOkunur("Önlem", k.Onlem, true)
                    .SaltOkunur("Durum", k.Kapandi ? "Kapandı" : "Açık").Ciz(2), c);
                return;
            }
            // Only the measure text is editable; saving closes the record with that text.
            var f = new Form()
                .SaltOkunur("Kayıt", Tarih.Yaz(k.Tarih) + " · " + SantiyeOperasyonServisi.IsgAd(k.Tur))
                .SaltOkunur("Açıklama", k.Aciklama, true)
                .CokSatir("onlem", "Alınan önlem", k.Onlem);
            FormPaneli("İSG kaydını kapat", f, () =>
            {
                S.IsgKapat(k.Id, f.Metin("onlem"));
                Yeniden(); return true;
            }, "Kapat", ek: c);
        };
        // The count covers open records only.
        return Liste(t, $"{l.Count(x => !x.Kapandi)} açık kayıt. Kayıtlar silinmez; önlem yazılarak kapatılır.", Yaz
            ? new[] { Ui.Dugme("+ İSG kaydı", () =>
            {
                // New records default to today's date and the RamakKala type.
                var f = new Form()
                    .Tarih("tarih", "Tarih", Bugun, true)
                    .Secim("tur", "Tür", Enum.GetValues<IsgTuru>().Select(x => new Secenek(x, SantiyeOperasyonServisi.IsgAd(x))), IsgTuru.RamakKala, true)
                    .CokSatir("aciklama", "Ne oldu", "")
                    .CokSatir("onlem", "Alınan / alınacak önlem", "")
                    .Metin("sorumlu", "Sorumlu", "");
                FormPaneli("Yeni İSG kaydı", f, () =>
                {
                    S.IsgKaydet(new IsgKaydi { SantiyeId = id, Tarih = f.TarihZorunlu("tarih"), Tur = f.Secili<IsgTuru>("tur"), Aciklama = f.Metin("aciklama"), Onlem = f.Metin("onlem"), Sorumlu = f.Metin("sorumlu") });
                    Yeniden(); return true;
                }, "Kaydet", Ui.Metin("İş kazası resmî bildirimi (SGK) program tarafından YAPILMAZ; yasal süre içinde ayrıca bildirin.", 12, "Metin3"));
            }) }
            : Array.Empty<Button>());
    }

    // ---------- Risk ----------

    private UIElement Risk(int id)
    {
        var l = S.Riskler(id);
        // Level is probability × impact. A product of 15 or more is tinted red and 8 or more
        // amber. Example: 3×5=15 is red, 2×4=8 amber, 2×3=6 untinted.
        var t = new Tablo()
            .Kolon<SantiyeRisk>("Risk", x => x.Baslik, KolonTuru.Metin, 2.4)
            .Kolon<SantiyeRisk>("Olasılık", x => x.Olasilik, KolonTuru.Sayi, 0.5)
            .Kolon<SantiyeRisk>("Etki", x => x.Etki, KolonTuru.Sayi, 0.5)
            .Kolon<SantiyeRisk>("Seviye", x => SantiyeOperasyonServisi.RiskSeviye(x.Olasilik * x.Etki), KolonTuru.Rozet, 0.6, x => x.Olasilik * x.Etki >= 15 ? "#33EF5F57" : x.Olasilik * x.Etki >= 8 ? "#33E8B339" : null)
            .Kolon<SantiyeRisk>("Önlem", x => x.Onlem, KolonTuru.Metin, 2)
            .Kolon<SantiyeRisk>("Durum", x => x.Kapandi ? "Kapandı" : "Açık", KolonTuru.Rozet, 0.6);
        t.Doldur(l);
        t.Acildi += x => RiskFormu(id, (SantiyeRisk)x);
        t.Grid.MaxHeight = 460;
        return Liste(t, "Seviye = olasılık × etki (1–25): 15+ yüksek, 8+ orta.", Yaz
            ? new[] { Ui.Dugme("+ Risk", () => RiskFormu(id, new SantiyeRisk { SantiyeId = id })) }
            : Array.Empty<Button>());
    }

    private void RiskFormu(int sid, SantiyeRisk r)
    {
        var f = new Form()
            .Metin("baslik", "Risk", r.Baslik, true, "", true)
            .Secim("ol", "Olasılık (1–5)", Enumerable.Range(1, 5).Select(i => new Secenek(i, i.ToString())), r.Olasilik, true)
            .Secim("et", "Etki (1–5)", Enumerable.Range(1, 5).Select(i => new Secenek(i, i.ToString())), r.Etki, true)
            .CokSatir("onlem", "Önlem", r.Onlem)
            .Metin("sorumlu", "Sorumlu", r.Sorumlu);
        // The closed checkbox exists only for stored risks.
        if (r.Id > 0) f.Onay("kapandi", "Kapandı", r.Kapandi);
        if (!Yaz) { PanelAc(r.Baslik, f.Ciz(2)); return; }
        FormPaneli(r.Id == 0 ? "Yeni risk" : r.Baslik, f, () =>
        {
            // For a new risk the && short-circuits, so the absent checkbox is never read and the
            // risk is saved open.
            S.RiskKaydet(new SantiyeRisk { Id = r.Id, SantiyeId = sid, Baslik = f.Metin("baslik"), Olasilik = f.Secili<int>("ol"), Etki = f.Secili<int>("et"), Onlem = f.Metin("onlem"), Sorumlu = f.Metin("sorumlu"), Kapandi = r.Id > 0 && f.Onay("kapandi") });
            Yeniden(); return true;
        });
    }

    // ---------- Bütçe ----------

    private UIElement Butce(int id)
    {
        var l = S.Butce(id);
        // Kalan may go negative. Usage is null when the plan is 0, which avoids dividing by zero,
        // and is rounded to one decimal. Example: plan 200000, actual 250000 gives 125.0 with a
        // red tint.
        var t = new Tablo()
            .Kolon<ButceSatir>("Kategori", x => x.Kategori, KolonTuru.Metin, 1.6)
            .Kolon<ButceSatir>("Bütçe", x => x.Plan, KolonTuru.Para)
            .Kolon<ButceSatir>("Gerçekleşen", x => x.Gerceklesen, KolonTuru.Para)
            .Kolon<ButceSatir>("Kalan", x => x.Plan - x.Gerceklesen, KolonTuru.Para)
            .Kolon<ButceSatir>("Kullanım %", x => x.Plan == 0 ? (decimal?)null : Math.Round(x.Gerceklesen * 100m / x.Plan, 1), KolonTuru.Miktar, 0.7, x => x.Plan > 0 && x.Gerceklesen > x.Plan ? "#33EF5F57" : null);
        t.Doldur(l);
        t.Grid.MaxHeight = 460;
        // Budget editing needs the cost write permission, separate from Yaz.
        var butDuzenle = Yazabilir("santiye", "santiye.maliyet");
        if (butDuzenle) t.Acildi += x =>
        {
            var b = (ButceSatir)x;
            // Rows without a positive category id do not open a form.
            if (b.KategoriId > 0) BudceFormu(id, b.KategoriId, b.Plan);
        };
        // A new line starts with no category and an empty amount.
        Button[] d = butDuzenle ? new[] { Ui.Dugme("+ Bütçe kalemi", () => BudceFormu(id, null, 0)) } : Array.Empty<Button>();
        // Totals are summed over all rows shown in the table.
        return Liste(t, $"Toplam bütçe {Para.Yaz(l.Sum(x => x.Plan))} · gerçekleşen {Para.Yaz(l.Sum(x => x.Gerceklesen))} (şantiyeye bağlı kesin alış / gider belgeleri, KDV hariç).", d);
    }

    private void BudceFormu(int sid, int? kat, long plan)
    {
        // Only active expense categories are offered, in their Sira order.
        var kategoriler = Db.Kategoriler.Where(k => k.Tur == KategoriTuru.Gider && k.Aktif).OrderBy(k => k.Sira).AsNoTracking().ToList()
            .Select(k => new Secenek(k.Id, k.Ad)).ToList();
        // A plan of 0 is shown as an empty field.
        var f = new Form()
            .Secim("kat", "Gider kategorisi", kategoriler, kat, true, true)
            .Para("plan", "Bütçe (KDV hariç)", plan == 0 ? null : plan, true);
        FormPaneli("Bütçe kalemi", f, () =>
        {
            // The category is required in the form, so Value reads the selected id directly.
            S.ButceYaz(sid, f.SeciliId("kat")!.Value, f.Para("plan"));
            Yeniden(); return true;
        });
    }
}
