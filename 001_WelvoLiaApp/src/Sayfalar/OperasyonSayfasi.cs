/*
 * Builds the operations page, which computes daily warnings and suggestions from existing records
 * and never changes anything unless the user presses an action button. A combo box picks one of
 * five views, and Yenile rebuilds the chosen view from scratch on each selection change, putting
 * it into one shared content host. Each view except the control tower first checks that its module
 * is licensed and that the user holds the permission. Calculations come from an OperasyonServisi
 * created on demand. The purchase suggestion view keeps a map of checkboxes that its request
 * button reads.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Günlük işletme kararlarını hesaplar. Her öneri gerekçesiyle birlikte gelir, hiçbir
/// şey kendiliğinden sipariş/fiyat/durum değiştirmez; çalışana uygun adımı önerir.
/// </summary>
public sealed class OperasyonSayfasi() : Sayfa("Operasyon merkezi",
    "Gecikenler, stokta bekleyen mal, tüketime göre satın alma önerisi, fire ve atölye doluluğu. Hesaplar mevcut kayıtlardan yapılır.")
{
    /// <summary>
    /// The order of ItemsSource matters: SelectedIndex 0 to 3 map to the switch cases in Yenile,
    /// and every other index, in practice 4, falls to the default capacity branch.
    /// </summary>
    private readonly ComboBox _gor = new()
    {
        Width = 260,
        ItemsSource = new[] { "Kontrol kulesi", "Stok yaşlandırma", "Satın alma önerisi", "Fire analizi (son 90 gün)", "Atölye kapasitesi (8 hafta)" },
        SelectedIndex = 0,
    };
    /// <summary>
    /// Single host whose Content is replaced as a whole on every Yenile, so no controls from a
    /// previous view remain.
    /// </summary>
    private readonly ContentControl _ic = new();

    /// <summary>
    /// Each access creates a new service bound to the current Db and O. Yenile reads it once into a
    /// local, while the export and capacity save lambdas read it again when they run.
    /// </summary>
    private OperasyonServisi Op => new(Db, O);

    protected override void Kur()
    {
        // Every change of view goes through Ui.Guvenli into a full Yenile.
        _gor.SelectionChanged += (_, _) => Ui.Guvenli(Yenile);
        Ui.AutomationAdi(_gor, "Görünüm");
        // The export action is registered only once, at setup, and always exports the aging report
        // whichever view is shown later.
        if (O.ModulAcik("stok") && O.Var("stok.gor"))
            DisaAktarEylemleri(() => Op.YaslandirmaRaporu());
        Icerik(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Ui.Dikey(_gor, Ui.Bosluk(10), _ic),
        });
    }

    /// <summary>
    /// Both the module licence and the specific permission must hold; either one missing hides the
    /// view's data.
    /// </summary>
    private bool Var(string modul, string yetki) => O.ModulAcik(modul) && O.Var(yetki);

    public override void Yenile()
    {
        // Local helper so that every denied view shows the same sentence with only the area name
        // changed.
        UIElement Yetkisiz(string ne) => Ui.Metin(ne + " için yetkiniz ya da lisansınız yok.", 12.5, "Metin3");

        var s = new StackPanel();
        var op = Op;
        switch (_gor.SelectedIndex)
        {
            case 0:
                // An empty result shows a single info notice. Each entry then gets its own row
                // with an "Aç" button that navigates to that entry's screen.
                var kule = op.KontrolKulesi();
                if (kule.Count == 0)
                    s.Children.Add(Ui.Uyari("Şu an dikkat gerektiren bir şey yok.", "bilgi"));
                foreach (var k in kule)
                {
                    var hat = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                    // foreach gives a fresh k per iteration, so each button's lambda opens its own
                    // entry's screen.
                    var ac = Ui.Dugme("Aç", () => AnaPencere.Git(k.Ekran));
                    DockPanel.SetDock(ac, Dock.Right);
                    hat.Children.Add(ac);
                    hat.Children.Add(Ui.Uyari($"{k.Alan}: {k.Sayi} {k.Metin}",
                        k.Seviye == "kritik" ? "hata" : k.Seviye == "uyari" ? "uyari" : "bilgi"));
                    s.Children.Add(hat);
                }
                s.Children.Add(Ui.Metin("Yalnız yetkili olduğunuz modüller gösterilir.", 11.5, "Metin3"));
                break;

            case 1:
                if (!Var("stok", "stok.gor")) { s.Children.Add(Yetkisiz("Stok")); break; }
                var yas = new Tablo()
                    .Kolon<YaslandirmaSatir>("Ürün", x => x.Urun, KolonTuru.Metin, 2)
                    .Kolon<YaslandirmaSatir>("Elde", x => x.Miktar, KolonTuru.Miktar)
                    .Kolon<YaslandirmaSatir>("Birim", x => x.Birim, KolonTuru.Metin, 0.6)
                    .Kolon<YaslandirmaSatir>("0–30", x => x.G0_30, KolonTuru.Miktar)
                    .Kolon<YaslandirmaSatir>("31–90", x => x.G31_90, KolonTuru.Miktar)
                    .Kolon<YaslandirmaSatir>("91–180", x => x.G91_180, KolonTuru.Miktar)
                    .Kolon<YaslandirmaSatir>("181–365", x => x.G181_365, KolonTuru.Miktar)
                    .Kolon<YaslandirmaSatir>("365+", x => x.G365Ustu, KolonTuru.Miktar, renk: x => x.G365Ustu > 0 ? "#33EF5F57" : null)
                    .Kolon<YaslandirmaSatir>("Değer", x => x.DegerKurus, KolonTuru.Para)
                    .Kolon<YaslandirmaSatir>("En eski (gün)", x => x.EnEskiGun, KolonTuru.Sayi);
                var yaslar = op.StokYaslandirma();
                yas.Doldur(yaslar);
                // The older-than-180-days value prorates each row's value by its share of old
                // quantity. For example, G181_365 20 plus G365Ustu 10 over Miktar 100, with
                // DegerKurus 50000, gives 0.3 × 50000 = 15000 kuruş. Rows with zero quantity count
                // as 0, which avoids dividing by zero.
                s.Children.Add(Ui.Metin($"Stokta bağlı toplam değer {Para.Yaz(yaslar.Sum(x => x.DegerKurus))}; 180 günden eski {Para.Yaz(yaslar.Sum(x => x.Miktar > 0 ? (long)Math.Round((x.G181_365 + x.G365Ustu) / x.Miktar * x.DegerKurus) : 0))}. FIFO varsayımı.", 12.5, "Metin2"));
                s.Children.Add(yas.Grid);
                break;

            case 2:
                if (!Var("stok", "stok.gor")) { s.Children.Add(Yetkisiz("Stok")); break; }
                var gun = new TextBox { Text = "90", Width = 60 };
                var ted = new TextBox { Text = "7", Width = 60 };
                var kap = new TextBox { Text = "30", Width = 60 };
                Ui.AutomationAdi(gun, "Tüketim dönemi (gün)");
                Ui.AutomationAdi(ted, "Tedarik süresi (gün)");
                Ui.AutomationAdi(kap, "Kapsam (gün)");
                var tablo = new ContentControl();
                // Keyed by product id. A product listed twice keeps only its last checkbox, and
                // this map is the only source the request button reads.
                var sec = new Dictionary<int, (CheckBox cb, OneriSatir s)>();
                void Hesapla()
                {
                    // Any non-integer field aborts the whole calculation with a business rule
                    // error before the service is called.
                    if (!int.TryParse(gun.Text, out var a) || !int.TryParse(ted.Text, out var b) || !int.TryParse(kap.Text, out var c))
                        throw new IsKuraliHatasi("Gün değerlerini sayı olarak yazın.");
                    var liste = op.SatinAlmaOnerisi(a, b, c);
                    // Cleared before rebuilding so that stale checkboxes from a previous
                    // calculation can't be submitted.
                    sec.Clear();
                    var pan = new StackPanel();
                    // Suggestions with an empty supplier name are grouped under one placeholder
                    // heading instead of a blank one.
                    foreach (var grup in liste.GroupBy(x => x.Tedarikci == "" ? "(tedarikçi tanımsız)" : x.Tedarikci))
                    {
                        pan.Children.Add(Ui.Stil(grup.Key, "BolumBaslik"));
                        foreach (var o in grup)
                        {
                            // A product that already has an open request starts unchecked and
                            // disabled, so it can't be selected again.
                            var cb = new CheckBox
                            {
                                IsChecked = !o.AcikTalepVar,
                                IsEnabled = !o.AcikTalepVar,
                                Content = $"{o.Urun}: {o.Onerilen:0.##} {o.Birim} öner (elde {o.Mevcut:0.##}, hedef {o.Hedef:0.##}) — {o.Gerekce}" + (o.AcikTalepVar ? " · açık talep var" : ""),
                                Margin = new Thickness(0, 3, 0, 3),
                            };
                            sec[o.UrunId] = (cb, o);
                            pan.Children.Add(cb);
                        }
                    }
                    if (liste.Count == 0) pan.Children.Add(Ui.Uyari("Bu varsayımlarla sipariş önerisi yok.", "bilgi"));
                    tablo.Content = pan;
                }
                var girdi = new WrapPanel
                {
                    Children =
                    {
                        Ui.Metin("Tüketim dönemi", 12, "Metin3"), gun,
                        Ui.Metin(" gün · tedarik süresi", 12, "Metin3"), ted,
                        Ui.Metin(" gün · kaç gün yetsin", 12, "Metin3"), kap,
                        Ui.Dugme("Hesapla", () => Ui.Guvenli(Hesapla)),
                    },
                };
                s.Children.Add(girdi);
                s.Children.Add(Ui.Bosluk(8));
                s.Children.Add(tablo);
                if (Var("stok", "stok.yaz"))
                    s.Children.Add(Ui.Dugme("Seçilenler için satın alma talebi aç", () =>
                    {
                        // Only checkboxes explicitly checked (IsChecked == true) are sent, each
                        // with the suggested quantity and warehouse.
                        var secim = sec.Values.Where(x => x.cb.IsChecked == true)
                            .Select(x => (x.s.UrunId, x.s.Onerilen, x.s.DepoId)).ToList();
                        if (secim.Count == 0) throw new IsKuraliHatasi("Önce ürün seçin.");
                        var no = new SatinAlmaServisi(Db, O).OneridenTalep(secim);
                        Bildirim.Eylemli($"{no} satın alma talebi açıldı (onay bekliyor).", "Taleplere git",
                            () => AnaPencere.Git("stok/talepler"));
                        // Recomputing with the current inputs rebuilds both the list and sec from
                        // a fresh service call after the requests are opened.
                        Hesapla();
                    }, "BirincilDugme"));
                s.Children.Add(Ui.Metin("Öneri = max(min stok, günlük tüketim × (tedarik + kapsam)) + iş emirlerine ayrılan − elde. Yalnız öneridir; talepler onay akışından geçer.", 11.5, "Metin3"));
                // Runs once immediately with the defaults 90, 7 and 30, so the view isn't empty on
                // arrival.
                Ui.Guvenli(Hesapla);
                break;

            case 3:
                if (!Var("stok", "stok.gor")) { s.Children.Add(Yetkisiz("Stok")); break; }
                // Fixed window: from 90 days before Bugun through Bugun.
                var fire = op.FireAnalizi(Bugun.AddDays(-90), Bugun);
                var ftablo = new Tablo()
                    .Kolon<FireSatir>("Ürün", x => x.Urun, KolonTuru.Metin, 2)
                    .Kolon<FireSatir>("Birim", x => x.Birim, KolonTuru.Metin, 0.6)
                    .Kolon<FireSatir>("Tüketim", x => x.Tuketim, KolonTuru.Miktar)
                    .Kolon<FireSatir>("Fire", x => x.Fire, KolonTuru.Miktar)
                    .Kolon<FireSatir>("Fire %", x => x.FireOrani, KolonTuru.Miktar, renk: x => x.FireOrani >= 10 ? "#33EF5F57" : null)
                    .Kolon<FireSatir>("Fire maliyeti", x => x.FireMaliyetKurus, KolonTuru.Para);
                ftablo.Doldur(fire);
                s.Children.Add(Ui.Metin($"Son 90 gün fire maliyeti {Para.Yaz(fire.Sum(x => x.FireMaliyetKurus))}. Kaynak: stok fire çıkışları + iş emri malzeme fireleri.", 12.5, "Metin2"));
                s.Children.Add(ftablo.Grid);
                break;

            default:
                if (!Var("atolye", "atolye.gor")) { s.Children.Add(Yetkisiz("Atölye")); break; }
                // Plans 8 weeks ahead, one row per workshop and week.
                var doluluk = op.KapasitePlani(8);
                var ktablo = new Tablo()
                    .Kolon<KapasiteHafta>("Atölye", x => x.Atolye, KolonTuru.Metin, 1.5)
                    .Kolon<KapasiteHafta>("Hafta", x => x.HaftaBasi, KolonTuru.Tarih)
                    .Kolon<KapasiteHafta>("Açık iş", x => x.Yuk, KolonTuru.Sayi)
                    .Kolon<KapasiteHafta>("Kapasite", x => x.Kapasite == 0 ? "tanımsız" : x.Kapasite.ToString(), KolonTuru.Metin)
                    .Kolon<KapasiteHafta>("Doluluk %", x => x.Kapasite == 0 ? null : x.Doluluk, KolonTuru.Miktar,
                        renk: x => x.Doluluk > 100 ? "#33EF5F57" : x.Doluluk >= 85 ? "#33FFC83D" : null);
                ktablo.Doldur(doluluk);
                // The capacity entry button appears only with the write permission. Reading the
                // table needs only the view permission checked above.
                if (Var("atolye", "atolye.yaz"))
                    s.Children.Add(Ui.Dugme("Atölye kapasitesi gir…", () =>
                    {
                        // The form lists only active workshops, sorted by name.
                        var f = new Form()
                            .Secim("a", "Atölye", Db.Atolyeler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad)).ToList())
                            .Miktar("k", "Aynı anda yürütülebilecek iş emri");
                        // The amount is cast to int, so a fractional entry such as 3.7 is stored
                        // as 3. The notice is shown only after KapasiteYaz returns.
                        FormPaneli("Atölye kapasitesi", f, () => { Op.KapasiteYaz(f.SeciliId("a")!.Value, (int)f.Miktar("k")); Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); return true; });
                    }));
                s.Children.Add(Ui.Metin("Yük = o haftayla çakışan açık iş emri (başlangıç – hedef teslim). Kapasite = aynı anda yürütülebilecek iş sayısı; atölye başına bir kez girilir.", 11.5, "Metin3"));
                s.Children.Add(ktablo.Grid);
                break;
        }
        // The finished panel replaces the previous view in one assignment, including the
        // permission-denied panels.
        _ic.Content = s;
    }
}
