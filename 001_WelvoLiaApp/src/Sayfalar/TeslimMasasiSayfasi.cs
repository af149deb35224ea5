/*
 * A WPF page that collects several machines and records them as one handover or one return.
 * Machines are added by typing or scanning a code and pressing Enter, by picking from a drop-down
 * filtered by mode, or from the id left in OnSecim. The two radio buttons choose the mode.
 * Switching mode empties the selection and rebuilds both the form on the right and the list on the
 * left, because each mode has its own fields and allowed machine states. Ekle enforces those
 * states and rejects duplicates by throwing IsKuraliHatasi. Kaydet passes the selected ids and the
 * form values to MakineServisi.Teslim or Iade, resets the page, and can then save a PDF of the
 * record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Teslim masası: birden fazla makineyi tek tutanakla teslim etme ya da iade alma.</summary>
public sealed class TeslimMasasiSayfasi : Sayfa
{
    /// <summary>
    /// Machines chosen for the current record. Ekle keeps each Id here only once, and only in a
    /// state the active mode allows. The list is emptied on a mode change and after each save.
    /// </summary>
    private readonly List<Makine> _secili = new();
    private readonly StackPanel _liste = new();
    /// <summary>
    /// Machine id to add on the next Yenile. A negative value selects return mode, so -7 switches
    /// to return and adds machine 7. Null or zero adds nothing.
    /// </summary>
    public int? OnSecim { get; set; }
    private readonly TextBox _qr = new() { Width = 260 };
    private readonly RadioButton _teslim = new() { Content = "Teslim (çıkış)", IsChecked = true };
    private readonly RadioButton _iade = new() { Content = "İade al" };
    /// <summary>
    /// Each access builds a new service over the current Db and O.
    /// </summary>
    private MakineServisi M => new(Db, O);
    /// <summary>
    /// FormKur replaces this form on every mode change and after every save, so Kaydet reads only
    /// the current mode's fields.
    /// </summary>
    private Form _f = new();
    private readonly ContentControl _formYeri = new();

    public TeslimMasasiSayfasi() : base("Teslim / iade masası", "Birden fazla makineyi tek tutanakla teslim edin ya da iade alın. QR / envanter no okutun ya da listeden seçin.")
    {
    }

    protected override void Kur()
    {
        foreach (var r in new[] { _teslim, _iade })
        {
            // The selection is discarded because a machine valid for handover is never valid for
            // return, and the reverse.
            r.SetResourceReference(FrameworkElement.StyleProperty, "Segment"); r.GroupName = "tm"; r.Checked += (_, _) => { _secili.Clear(); FormKur(); Ciz(); };
        }
        // If Bul or Ekle throws, the Clear call is not reached, so the typed code stays in the
        // box.
        _qr.KeyDown += (_, e) => { if (e.Key == Key.Return) Ui.Guvenli(() => { Ekle(M.Bul(_qr.Text)); _qr.Clear(); }); };
        AutomationProperties.SetName(_qr, "QR / envanter no");

        var sec = new ComboBox { Width = 300, IsEditable = true, IsTextSearchEnabled = true };
        // The options are queried again each time the list opens, so they follow the current mode
        // and the latest machine states.
        sec.DropDownOpened += (_, _) => sec.ItemsSource = UygunMakineler().Select(m => new Secenek(m.Id, m.EnvanterNo + " · " + m.Ad)).ToList();
        sec.SelectionChanged += (_, _) =>
        {
            if (sec.SelectedItem is Secenek s && s.Deger is int id)
            {
                // The machine is reloaded by id. Setting SelectedItem to null lets the same entry
                // fire again; it re-enters this handler, but the pattern check fails and nothing
                // is added.
                Ui.Guvenli(() => Ekle(Db.Makineler.AsNoTracking().First(x => x.Id == id)));
                sec.SelectedItem = null;
            }
        };

        var ust = Ui.Yatay(_teslim, _iade, Ui.Bosluk(), Ui.Metin("  QR / envanter no:", 12.5, "Metin2"), Ui.IpucluKutu(_qr, "Okutun ya da yazın, Enter"), Ui.Metin("  ya da", 12.5, "Metin3"), sec);
        foreach (FrameworkElement e in ust.Children.OfType<FrameworkElement>()) e.VerticalAlignment = VerticalAlignment.Center;
        _qr.Margin = sec.Margin = new Thickness(8, 0, 0, 0);

        var kaydet = Ui.Dugme("Kaydet ve tutanak oluştur", Kaydet);

        // İki sütun: sol seçilenler, sağ teslim bilgileri + kaydet
        var gov = new Grid();
        gov.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        gov.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        var solKart = Ui.Kart(Ui.Dikey(Ui.Stil("Seçilen makineler", "BolumBaslik"), _liste), 16);
        solKart.Margin = new Thickness(0, 0, 14, 0);
        var sagKart = Ui.Kart(Ui.Dikey(_formYeri, Ui.Bosluk(10), kaydet), 16);
        Grid.SetColumn(sagKart, 1);
        gov.Children.Add(solKart);
        gov.Children.Add(sagKart);

        var dis = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Ui.Dikey(ust, Ui.Bosluk(14), gov) };
        Icerik(dis);
        FormKur();
        Ciz();
        Loaded += (_, _) => _qr.Focus();
    }

    public override void Yenile()
    {
        if (OnSecim is int id && id != 0)
        {
            OnSecim = null;
            // Setting IsChecked runs the Checked handler only when the mode actually changes. That
            // handler clears the selection and rebuilds the form before the machine is added.
            if (id < 0) { _iade.IsChecked = true; id = -id; } else _teslim.IsChecked = true;
            Ui.Guvenli(() => Ekle(Db.Makineler.AsNoTracking().First(x => x.Id == id)));
        }
    }

    private bool Teslim => _teslim.IsChecked == true;

    /// <summary>
    /// Handover offers only Depoda or Atolyede machines; return offers only Personelde or
    /// Santiyede. Ekle repeats these rules because scanned codes bypass this list.
    /// </summary>
    private List<Makine> UygunMakineler() => M.Makineler().Where(m => Teslim ? m.Durum is MakineDurumu.Depoda or MakineDurumu.Atolyede : m.Durum is MakineDurumu.Personelde or MakineDurumu.Santiyede).ToList();

    private void Ekle(Makine m)
    {
        // The state checks below repeat the drop-down filter, because scanned codes and OnSecim
        // never pass through that filter.
        if (_secili.Any(x => x.Id == m.Id)) throw new IsKuraliHatasi(m.EnvanterNo + " zaten listede.");
        if (Teslim && m.Durum is not (MakineDurumu.Depoda or MakineDurumu.Atolyede)) throw new IsKuraliHatasi(m.EnvanterNo + " şu an " + MakineServisi.DurumAd(m.Durum) + "; teslim edilemez.");
        if (!Teslim && m.Durum is not (MakineDurumu.Personelde or MakineDurumu.Santiyede)) throw new IsKuraliHatasi(m.EnvanterNo + " kimsede değil; iade alınamaz.");
        _secili.Add(m);
        Ciz();
    }

    private void Ciz()
    {
        _liste.Children.Clear();
        // The placeholder appears only when nothing is selected, and the loop then adds no rows.
        if (_secili.Count == 0) _liste.Children.Add(Ui.Metin(Teslim ? "Teslim edilecek makineleri okutun." : "İade alınacak makineleri okutun.", 12.5, "Metin3"));
        // All names are loaded once per redraw, so each row needs only a dictionary read. An
        // unknown id gives null, which prints as empty text.
        var kisiler = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        foreach (Makine m in _secili.ToList())
        {
            var satir = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The remove button captures its own machine and redraws the whole list after removing
            // it.
            var sil = Ui.Dugme("✕", () => { _secili.Remove(m); Ciz(); }, "HayaletDugme", ""); sil.Margin = new Thickness(0); DockPanel.SetDock(sil, Dock.Right); satir.Children.Add(sil);
            // The second line shows "Kimde: name · " when a responsible person is set. It then
            // shows the accessories if any exist, or the state name otherwise.
            satir.Children.Add(Ui.Dikey(Ui.Metin(m.EnvanterNo + " · " + m.Ad, 13, "Metin", System.Windows.FontWeights.SemiBold), Ui.Metin((m.SorumluPersonelId is int p ? "Kimde: " + kisiler.GetValueOrDefault(p) + " · " : "") + (m.Aksesuarlar != "" ? "Aksesuar: " + m.Aksesuarlar : MakineServisi.DurumAd(m.Durum)), 12, "Metin2")));
            _liste.Children.Add(satir);
        }
    }

    private void FormKur()
    {
        // In both modes the location field defaults to the first Depo-type location, or to null if
        // there is none. The site list is empty while the santiye module is off.
        _f = Teslim ? new Form()
            .Secim("kisi", "Teslim alan personel", Personeller(), null, true, true, "", true)
            .Metin("eden", "Teslim eden", O.Kullanici.AdSoyad, true)
            .Secim("cikis", "Çıkış konumu", Konumlar(), Db.MakineKonumlari.Where(k => k.Tur == KonumTuru.Depo).Select(k => (int?)k.Id).FirstOrDefault(), false, true)
            .Secim("santiye", "Şantiye", O.ModulAcik("santiye") ? Santiyeler() : new(), null, false, true)
            .Secim("hedef", "Hedef konum", Konumlar(), null, false, true)
            .Tarih("iade", "Beklenen iade")
            .Secim("durum", "Teslim durumu", Metinler(MakineOrtak.Durumlar), "Sağlam")
            .CokSatir("ac", "Açıklama")
            .Onay("onay", "Teslim alan onayladı") : new Form()
            .Metin("getiren", "Getiren", "", true)
            .Metin("alan", "Teslim alan (depo)", O.Kullanici.AdSoyad, true)
            .Secim("konum", "İade konumu", Konumlar(), Db.MakineKonumlari.Where(k => k.Tur == KonumTuru.Depo).Select(k => (int?)k.Id).FirstOrDefault(), true, true)
            .Secim("durum", "Geliş durumu", Metinler(MakineOrtak.Durumlar), "Sağlam")
            .Metin("eksik", "Eksik aksesuar")
            .CokSatir("hasar", "Hasar açıklaması")
            .CokSatir("foto", "Fotoğraf dosyaları")
            .Onay("bakim", "Bakıma / arızaya yönlendir");
        _formYeri.Content = Ui.Dikey(Ui.Stil(Teslim ? "Teslim bilgileri" : "İade bilgileri", "BolumBaslik"), _f.Ciz(2));
    }

    private void Kaydet()
    {
        // The permission and emptiness checks run before any form value is read.
        if (!Yazabilir("makine", "makine.yaz")) throw new IsKuraliHatasi("Bu işlem için yetkiniz yok ya da lisans salt okunur.");
        if (_secili.Count == 0) throw new IsKuraliHatasi("Önce makine ekleyin.");
        List<int> ids = _secili.Select(m => m.Id).ToList();

        // Handover requires a selected receiving person and return requires a selected location,
        // because both values are dereferenced with Value.
        TeslimFisi tutanak = Teslim
            ? M.Teslim(new TeslimGirdi(ids, _f.SeciliId("kisi")!.Value, _f.Metin("eden"), _f.SeciliId("cikis"), _f.SeciliId("hedef"), _f.SeciliId("santiye"),
                _f.Tarih("iade"), _f.SeciliMetin("durum"), _f.Metin("ac"), _f.Onay("onay")))
            : M.Iade(new IadeGirdi(ids, _f.Metin("getiren"), _f.Metin("alan"), _f.SeciliId("konum")!.Value, _f.SeciliMetin("durum"), _f.Metin("eksik"), _f.Metin("hasar"), _f.Onay("bakim"), _f.Metin("foto")));
        // The count comes from the ids captured before the selection is cleared below.
        Bildirim.Goster($"{tutanak.No} kaydedildi ({ids.Count} makine).", BildirimTuru.Olumlu);
        // The page is reset before the PDF prompt, so it is already clear whether or not a PDF is
        // made.
        _secili.Clear();
        FormKur();
        Ciz();
        if (Ui.Onayla("Tutanak", tutanak.No + " için teslim tutanağı (PDF) oluşturulsun mu?", "PDF oluştur", false))
            MakineOrtak.TutanakKaydet(tutanak.Id, tutanak.No);
    }
}
