/*
 * Builds a finance analysis page. A selector swaps one of ten views into a scrollable content
 * area, and Yenile rebuilds the chosen view from scratch each time using the finance, currency,
 * monitoring and integration services over Db. Kur wires the selector and the optional export
 * action. Every later change of the selector, forecast options, budget year or stored rates ends
 * in Yenile, which replaces the content of _ic. The cash-forecast controls are created in the
 * constructor but wired only on the first visit to that view, and _yil carries the budget year
 * between rebuilds and into the budget form. Data-changing actions run through forms or buttons
 * whose callbacks call a service and then redraw; most of them appear only when the muhasebe write
 * permission holds.
 */
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Entegrasyon;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

public sealed class FinansAnalizSayfasi : Sayfa
{
    /// <summary>
    /// View selector. Its SelectedIndex is the only key Yenile and the export action switch on, so
    /// the order of its items must match the case numbers.
    /// </summary>
    private readonly ComboBox _gor;
    /// <summary>
    /// Single host for the current view. Yenile swaps its Content wholesale instead of editing the
    /// previous tree.
    /// </summary>
    private readonly ContentControl _ic = new();
    /// <summary>
    /// Budget year shared by the budget view's year picker, the budget export and ButceFormu's
    /// title and writes. It is set to the current year in Kur and survives rebuilds because the
    /// picker is recreated on each refresh.
    /// </summary>
    private int _yil;
    /// <summary>
    /// Forecast horizon picker. Its index is turned into a day count by NSecenek.
    /// </summary>
    private readonly ComboBox _nGun;
    /// <summary>
    /// Forecast scenario picker. Its index is cast directly to NakitSenaryo, so item order must
    /// follow that enum's values.
    /// </summary>
    private readonly ComboBox _nSen;
    private readonly CheckBox _nUcret;
    /// <summary>
    /// Guards the one-time wiring of the forecast controls, so that repeated visits to the cash
    /// view do not stack duplicate SelectionChanged or Checked handlers.
    /// </summary>
    private bool _nKuruldu;
    /// <summary>
    /// Backing store for the lazily built forecast option row.
    /// </summary>
    private StackPanel? _nSatirAlan;

    public FinansAnalizSayfasi() : base("Finans analizi", "Tahminler kayıtlardaki vadelerden ve yazılı varsayımlardan üretilir; gerçekleşmiş sonuç değildir.")
    {
        // Item position equals the case number in Yenile. "Risk limitleri", at position 3, has no
        // case of its own and is drawn by the default branch.
        _gor = new ComboBox {
            Width = 260,
            ItemsSource = new[] { "Nakit akışı tahmini", "Düzenli giderler", "Bütçe ve gerçekleşme", "Risk limitleri", "Döviz kurları", "Tahsilat önceliği ve ödeme davranışı", "Uyarılar (çift / olağan dışı)", "Banka ekstresi eşleştirme", "Sağlık göstergeleri ve kâr simülasyonu", "Dönem kapanışı kontrolü" },
            SelectedIndex = 0,
        };
        // Defaults to the third entry, which NSecenek maps to 91 days rather than 90.
        _nGun = new ComboBox {
            Width = 110,
            ItemsSource = new[] { "7 gün", "30 gün", "90 gün" },
            SelectedIndex = 2,
        };
        _nSen = new ComboBox {
            Width = 140,
            ItemsSource = new[] { "Normal", "İyimser", "Kötümser" },
            SelectedIndex = 0,
        };
        // Wage option. Its visibility, enabled state and initial check are decided on the first
        // visit to the cash view, not here.
        _nUcret = new CheckBox { Content = "Personel ücretlerini kat", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    }

    /// <summary>
    /// Built once and then reused. The same row object is moved into each new cash-view panel,
    /// which is why Yenile detaches it from its old parent first.
    /// </summary>
    private StackPanel _nSatir => _nSatirAlan ??= Ui.Yatay(_nGun, _nSen, _nUcret);

    /// <summary>
    /// Reads the three forecast controls into options. For example, index 0 gives 7 days, 1 gives
    /// 30, and 2 or anything else (including -1) gives 91. Math.Max keeps an unselected scenario
    /// (-1) at value 0. Wages are included only when the box is both checked and enabled, so a
    /// hidden, disabled box never counts even if checked.
    /// </summary>
    private NakitSecenek NSecenek => new(
        _nGun.SelectedIndex switch { 0 => 7, 1 => 30, _ => 91 },
        (NakitSenaryo)Math.Max(0, _nSen.SelectedIndex),
        _nUcret.IsChecked == true && _nUcret.IsEnabled);

    /// <summary>
    /// Each access constructs a new service instance over the current Db and O, so calls such as
    /// F.NakitRaporu(F.NakitAkisi(...)) use two separate instances.
    /// </summary>
    private FinansAnalizServisi F => new(Db, O);

    protected override void Kur()
    {
        // Starts the budget year at the current year. The budget view's picker then offers three
        // years back and one year forward around it.
        _yil = Bugun.Year;
        _gor.SelectionChanged += (_, _) => Ui.Guvenli(Yenile);
        Ui.AutomationAdi(_gor, "Görünüm");
        // Export is offered only with the disa.aktar permission. It works for only two views: cash
        // flow exports the forecast report and the budget view exports the _yil budget table;
        // every other view produces a null table and an informational message instead.
        if (Var("disa.aktar"))
        {
            Eylem("Dışa aktar", () => Ui.Guvenli(() =>
            {
                var tablo = _gor.SelectedIndex switch
                {
                    0 => F.NakitRaporu(F.NakitAkisi(NSecenek)),
                    2 => F.ButceGerceklesme(_yil, null),
                    _ => null,
                };
                if (tablo == null) Bildirim.Goster("Bu görünüm için dışa aktarma: listeyi Excel'e almak için nakit akışı ya da bütçe görünümünü seçin.", BildirimTuru.Bilgi);
                else Kaydet(tablo, "xlsx");
            }), ipucu: "Görünen tabloyu Excel, Word, PDF ya da CSV olarak");
        }

        // The selector sits above the swapped content inside one vertical scroller, so long tables
        // scroll together with the selector.
        var kap = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Ui.Dikey(_gor, Ui.Bosluk(10), _ic) };
        Icerik(kap);
    }

    public override void Yenile()
    {
        // Fresh panel for every refresh. Nothing from the previous view is reused except the
        // forecast row and fields.
        var yigin = new StackPanel();
        switch (_gor.SelectedIndex)
        {
            case 0:
            {
                // First visit to the cash view. The wage option is exposed only if the personnel
                // module is on and both personnel permissions hold. It starts checked only when
                // wages are not already entered as a recurring expense, to avoid counting them
                // twice. The check state is set before the Checked handlers are attached, so this
                // setup does not trigger an extra refresh.
                if (!_nKuruldu)
                {
                    _nKuruldu = true;
                    var acik = O.ModulAcik("personel") && Var("personel.finans.gor") && Var("personel.ucret");
                    _nUcret.IsEnabled = acik;
                    _nUcret.Visibility = acik ? Visibility.Visible : Visibility.Collapsed;
                    _nUcret.IsChecked = acik && !F.UcretDuzenliGiderdeVar();
                    _nUcret.ToolTip = "Ödenmemiş ve hesaplanan ücretler; maaşı ayrıca düzenli gider olarak girdiyseniz kapalı tutun (iki kez sayılır).";
                    _nGun.SelectionChanged += (_, _) => Ui.Guvenli(Yenile);
                    _nSen.SelectionChanged += (_, _) => Ui.Guvenli(Yenile);
                    _nUcret.Checked += (_, _) => Ui.Guvenli(Yenile);
                    _nUcret.Unchecked += (_, _) => Ui.Guvenli(Yenile);
                    Ui.AutomationAdi(_nGun, "Tahmin dönemi");
                    Ui.AutomationAdi(_nSen, "Senaryo");
                }
                // A WPF element can have only one logical parent, so the reused row is removed
                // from the previous panel before it is added to this one. Otherwise Add would
                // throw.
                if (_nSatir.Parent is Panel p) p.Children.Remove(_nSatir);
                yigin.Children.Add(_nSatir);
                yigin.Children.Add(Ui.Bosluk(8));
                // Forecast for the current options. With a 7-day horizon each row is a day;
                // otherwise each row is a week, which is what the "günde"/"haftada" and
                // "Gün"/"Hafta" switches below follow.
                var n = F.NakitAkisi(NSecenek);
                yigin.Children.Add(Ui.Metin($"Başlangıç nakit (kasa + banka): {Para.Yaz(n.Baslangic)} · vadesi geçmiş, tahmine katılmayan alacak: {Para.Yaz(n.VadesiGecenAlacak)}", 13, "Metin", FontWeights.SemiBold, true));
                // First period whose closing balance is negative. Only that first shortfall is
                // warned about; later negative rows are still tinted red in the table.
                var acikGun = n.Haftalar.FirstOrDefault(h => h.Bakiye < 0);
                if (acikGun != null)
                    yigin.Children.Add(Ui.Uyari($"TAHMİN: {acikGun.No}. {(n.Gun == 7 ? "günde" : "haftada")} ({Tarih.Yaz(acikGun.Bas)}–{Tarih.Yaz(acikGun.Bit)}) nakit eksiye düşüyor ({Para.Yaz(acikGun.Bakiye)}).", "uyari"));
                var tkl = new Tablo()
                    .Kolon<NakitHafta>(n.Gun == 7 ? "Gün" : "Hafta", x => x.No, KolonTuru.Sayi, 0.5)
                    .Kolon<NakitHafta>("Başlangıç", x => x.Bas, KolonTuru.Tarih, 1)
                    .Kolon<NakitHafta>("Bitiş", x => x.Bit, KolonTuru.Tarih, 1)
                    .Kolon<NakitHafta>("Giriş", x => x.Giris, KolonTuru.Para, 1)
                    .Kolon<NakitHafta>("Çıkış", x => x.Cikis, KolonTuru.Para, 1)
                    .Kolon<NakitHafta>("Kesin giriş", x => x.KesinGiris, KolonTuru.Para, 1)
                    .Kolon<NakitHafta>("Kesin çıkış", x => x.KesinCikis, KolonTuru.Para, 1)
                    .Kolon<NakitHafta>("Dönem sonu", x => x.Bakiye, KolonTuru.Para, 1, x => x.Bakiye < 0 ? "#33EF5F57" : null);
                tkl.Doldur(n.Haftalar);
                tkl.Grid.MaxHeight = 460;
                // Double-click opens a side panel listing that period's item texts, or a
                // placeholder line when the period has no entries.
                tkl.Acildi += o =>
                {
                    var h = (NakitHafta)o;
                    var sp = new StackPanel();
                    if (h.Kalemler.Count == 0) sp.Children.Add(Ui.Metin("Bu haftada kayıtlı giriş / çıkış yok."));
                    foreach (var k in h.Kalemler) sp.Children.Add(Ui.Metin(k));
                    PanelAc($"{h.No}. {(n.Gun == 7 ? "gün" : "hafta")} · {Tarih.Yaz(h.Bas)} – {Tarih.Yaz(h.Bit)}", sp);
                };
                yigin.Children.Add(tkl.Grid);
                yigin.Children.Add(Ui.Metin("Dönemin kalemlerini görmek için satıra çift tıklayın. \"Kesin\" sütunları kayıtlı vadeli kalemlerdir; aradaki fark tahmindir.", 11.5, "Metin3", null, true));
                // Each assumption the forecast service used is listed as a bullet so the user can
                // see what the estimate rests on.
                foreach (var not in n.Varsayimlar)
                    yigin.Children.Add(Ui.Metin("• " + not, 11.5, "Metin3", null, true));
                break;
            }
            case 1:
            {
                // Recurring expense list. Any Periyot value other than weekly, quarterly or yearly
                // is shown as monthly, matching the labels used in GiderFormu.
                var tkl = new Tablo()
                    .Kolon<DuzenliGider>("Ad", x => x.Ad, KolonTuru.Metin, 1.6)
                    .Kolon<DuzenliGider>("Tutar", x => x.TutarKurus, KolonTuru.Para, 1)
                    .Kolon<DuzenliGider>("Periyot", x => x.Periyot switch { Periyot.Haftalik => "Haftalık", Periyot.UcAylik => "3 aylık", Periyot.Yillik => "Yıllık", _ => "Aylık" }, KolonTuru.Metin, 1)
                    .Kolon<DuzenliGider>("İlk ödeme", x => x.Baslangic, KolonTuru.Tarih, 1)
                    .Kolon<DuzenliGider>("Bitiş", x => x.Bitis, KolonTuru.Tarih, 1)
                    .Kolon<DuzenliGider>("Durum", x => x.Aktif ? "Aktif" : "Pasif", KolonTuru.Rozet, 1);
                tkl.Doldur(F.DuzenliGiderler());
                // Row double-click reuses GiderFormu for editing. Without write permission, that
                // method returns at once, so nothing opens.
                tkl.Acildi += o => GiderFormu((DuzenliGider)o);
                if (Yazabilir("muhasebe", "muhasebe.yaz"))
                    yigin.Children.Add(Ui.Dugme("+ Düzenli gider", () => GiderFormu(new DuzenliGider { Baslangic = Bugun, Aktif = true }), "BirincilDugme"));
                yigin.Children.Add(Ui.Metin("Kira, yazılım aboneliği, sigorta gibi tekrarlayan ödemeler. Yalnız nakit tahmininde kullanılır; muhasebe kaydı oluşturmaz (ödeme yapınca gider belgesi / ödeme girilir).", 11.5, "Metin3", null, true));
                yigin.Children.Add(tkl.Grid);
                break;
            }
            case 2:
            {
                // The year picker is rebuilt on every refresh, offering five years starting three
                // back. For example, if the current year is Y, the choices are Y-3 through Y+1,
                // and the previously chosen _yil is reselected.
                var yil = new ComboBox { Width = 120, ItemsSource = Enumerable.Range(Bugun.Year - 3, 5).ToList(), SelectedItem = _yil };
                // Stores the chosen year before refreshing, because Yenile rebuilds this picker
                // and reads _yil, not the old control.
                yil.SelectionChanged += (_, _) => { _yil = (int)yil.SelectedItem!; Ui.Guvenli(Yenile); };
                yigin.Children.Add(Ui.Yatay(Ui.Metin("Yıl: ", 13, "Metin2", null, true), yil));
                var r = F.ButceGerceklesme(_yil, null);
                // Budget rows are positional object arrays: 0 type, 1 category, 2 budget, 3
                // actual, 4 difference, 5 percentage. The Fark tint applies only to expense rows
                // with a positive budget and a positive difference. The percentage shows at most
                // one decimal, for example 80 becomes "%80" and 112.5 becomes "%112.5", and it is
                // blank when no decimal is present.
                var tkl = new Tablo()
                    .Kolon<object[]>("Tür", x => x[0], KolonTuru.Metin, 1)
                    .Kolon<object[]>("Kategori", x => x[1], KolonTuru.Metin, 1.6)
                    .Kolon<object[]>("Bütçe", x => x[2], KolonTuru.Para, 1)
                    .Kolon<object[]>("Gerçekleşen", x => x[3], KolonTuru.Para, 1)
                    .Kolon<object[]>("Fark", x => x[4], KolonTuru.Para, 1, x => x[0] as string == "Gider" && x[4] is long f && f > 0 && x[2] is long b && b > 0 ? "#33EF5F57" : null)
                    .Kolon<object[]>("Gerçekleşme %", x => x[5] is decimal d ? "%" + d.ToString("0.#") : "", KolonTuru.Metin, 1);
                tkl.Doldur(r.Satirlar);
                if (Yazabilir("muhasebe", "muhasebe.yaz"))
                    yigin.Children.Add(Ui.Dugme("Bütçe gir…", ButceFormu, "BirincilDugme"));
                yigin.Children.Add(Ui.Metin(r.Not, 11.5, "Metin3", null, true));
                yigin.Children.Add(tkl.Grid);
                break;
            }
            case 4:
            {
                // One currency service serves both the fetch and manual-entry buttons built below.
                var dv = new DovizServisi(Db, O);
                if (Yazabilir("muhasebe", "muhasebe.yaz"))
                {
                    // Async handler. The try/catch keeps fetch failures inside the button as a
                    // warning that suggests manual entry. On success the page redraws so the new
                    // rows appear in the rate table.
                    var al = Ui.Dugme("TCMB'den bugünün kurlarını al", async () =>
                    {
                        try
                        {
                            var (t, n) = await dv.TcmbAl();
                            Bildirim.Goster($"TCMB {Tarih.Yaz(t)} kurları alındı ({n} döviz).", BildirimTuru.Olumlu);
                            Yenile();
                        }
                        catch (Exception ex)
                        {
                            Bildirim.Goster("TCMB kurları alınamadı: " + ex.Message + " — kuru elle girebilirsiniz.", BildirimTuru.Uyari);
                        }
                    }, "BirincilDugme", "Kaynak: https://www.tcmb.gov.tr/kurlar/today.xml");
                    var kur = Ui.Dugme("Kur gir…", () =>
                    {
                        var f = new Form().Tarih("t", "Tarih", Bugun, zorunlu: true)
                            .Secim("k", "Döviz", DovizServisi.Kodlar.Select(k => new Secenek(k, k)), "USD", true, true, "", false, false)
                            .Miktar("a", "Alış")
                            .Miktar("s", "Satış", null, true, "");
                        FormPaneli("Kur gir", f, () =>
                        {
                            // When the buy field yields null, the sell value is passed as the buy
                            // rate too, so a single sell rate fills both. The source is recorded
                            // as "elle".
                            dv.KurYaz(f.TarihZorunlu("t"), f.SeciliMetin("k"), f.MiktarBos("a") ?? f.Miktar("s"), f.Miktar("s"), "elle");
                            Bildirim.Goster("Kur kaydedildi.", BildirimTuru.Olumlu);
                            return true;
                        });
                    }, "HayaletDugme");
                    yigin.Children.Add(Ui.Yatay(al, new Border { Width = 8 }, kur));
                }
                var kl = new Tablo()
                    .Kolon<KurKaydi>("Tarih", x => x.Tarih, KolonTuru.Tarih, 1)
                    .Kolon<KurKaydi>("Döviz", x => x.Kod, KolonTuru.Metin, 1)
                    .Kolon<KurKaydi>("Alış", x => x.Alis, KolonTuru.Miktar, 1)
                    .Kolon<KurKaydi>("Satış", x => x.Satis, KolonTuru.Miktar, 1)
                    .Kolon<KurKaydi>("Kaynak", x => x.Kaynak, KolonTuru.Metin, 1);
                // Read-only query of at most 400 rate rows, newest date first and codes
                // alphabetical within a date, so older history falls off the list.
                kl.Doldur(Db.Kurlar.AsNoTracking().OrderByDescending(x => x.Tarih).ThenBy(x => x.Kod).Take(400).ToList());
                yigin.Children.Add(Ui.Metin("Dövizli belgede kur boş bırakılırsa belge tarihindeki ya da öncesindeki son satış kuru kullanılır.", 11.5, "Metin3", null, true));
                yigin.Children.Add(kl.Grid);
                break;
            }
            case 5:
            {
                // A single monitoring service produces both the priority list and the
                // payment-behaviour table.
                var fi = new FinansIzlemServisi(Db, O);
                var tkl = new Tablo()
                    .Kolon<TahsilatOnceligi>("Puan", x => x.Puan, KolonTuru.Miktar, 0.5)
                    .Kolon<TahsilatOnceligi>("Belge", x => x.BelgeNo, KolonTuru.Metin, 1)
                    .Kolon<TahsilatOnceligi>("Cari", x => x.Cari, KolonTuru.Metin, 1.6)
                    .Kolon<TahsilatOnceligi>("Kalan", x => x.Kalan, KolonTuru.Para, 1)
                    .Kolon<TahsilatOnceligi>("Gerekçe", x => x.Gerekce, KolonTuru.Metin, 2, x => x.GecikmeGun > 0 ? "#33EF5F57" : null);
                tkl.Doldur(fi.TahsilatOncelikleri());
                // Double-click jumps to the accounting document behind the priority row.
                tkl.Acildi += o => AnaPencere.Git("muhasebe/belgeler", ((TahsilatOnceligi)o).BelgeId);
                tkl.Grid.MaxHeight = 320;
                var dv = new Tablo()
                    .Kolon<OdemeDavranisi>("Cari", x => x.Cari, KolonTuru.Metin, 1.6)
                    .Kolon<OdemeDavranisi>("Kapanan belge", x => x.KapananBelge, KolonTuru.Sayi, 1)
                    .Kolon<OdemeDavranisi>("Ort. gecikme (gün)", x => x.OrtalamaGecikmeGun, KolonTuru.Miktar, 1)
                    .Kolon<OdemeDavranisi>("Zamanında %", x => x.ZamanindaOran, KolonTuru.Miktar, 1)
                    .Kolon<OdemeDavranisi>("Açık gecikmiş", x => x.AcikGecikmis, KolonTuru.Para, 1)
                    .Kolon<OdemeDavranisi>("Not", x => x.Not, KolonTuru.Metin, 2);
                dv.Doldur(fi.OdemeDavranislari());
                dv.Grid.MaxHeight = 300;
                yigin.Children.Add(Ui.Metin("Önce aranacaklar. Puan = kalan (bin TL) × (1 + gecikme gün / 30) × 1,5 (genelde geç ödeyen cari). Öneridir, kesin kural değildir.", 11.5, "Metin3", null, true));
                yigin.Children.Add(tkl.Grid);
                yigin.Children.Add(Ui.Bosluk(10));
                yigin.Children.Add(Ui.Stil("Müşteri ödeme davranışı", "BolumBaslik"));
                yigin.Children.Add(dv.Grid);
                break;
            }
            case 6:
            {
                // Only the type code "cift" is labelled as a possible duplicate; any other code is
                // shown as unusual.
                var tkl = new Tablo()
                    .Kolon<FinansUyari>("Tür", x => x.Tur == "cift" ? "Olası çift kayıt" : "Olağan dışı", KolonTuru.Rozet, 1)
                    .Kolon<FinansUyari>("Başlık", x => x.Baslik, KolonTuru.Metin, 2)
                    .Kolon<FinansUyari>("Ayrıntı", x => x.Ayrinti, KolonTuru.Metin, 3);
                var uyarilar = new FinansIzlemServisi(Db, O).Uyarilar();
                tkl.Doldur(uyarilar);
                yigin.Children.Add(Ui.Metin(uyarilar.Count == 0 ? "Uyarı yok." : "Uyarılar öneridir; kayıtları kontrol edip gerekirse ilgili tahsilat/ödemeyi gerekçeyle iptal edin. Program kendiliğinden bir şey değiştirmez.", 11.5, "Metin3", null, true));
                yigin.Children.Add(tkl.Grid);
                break;
            }
            case 7:
            {
                // Account picker shared by the quick matching above and the draft and
                // reconciliation section below. The first account is preselected.
                var hesap = new ComboBox { Width = 240, ItemsSource = Hesaplar() };
                hesap.SelectedIndex = 0;
                Ui.AutomationAdi(hesap, "Banka hesabı");
                var sonuc = new StackPanel();
                // Quick comparison that only reads the chosen file and reports. It throws a
                // business-rule error when no account value is an int, and does nothing if the
                // dialog is cancelled.
                var sec = Ui.Dugme("Ekstre dosyası seç (Excel / CSV)…", () =>
                {
                    var hid = (hesap.SelectedItem as Secenek)?.Deger as int? ?? throw new IsKuraliHatasi("Hesabı seçin.");
                    var d = new Microsoft.Win32.OpenFileDialog { Filter = "Excel / CSV|*.xlsx;*.xls;*.csv" };
                    if (d.ShowDialog() != true) return;
                    var satirlar = FinansIzlemServisi.EkstreOku(File.ReadAllBytes(d.FileName), d.FileName);
                    var (oneri, eki) = new FinansIzlemServisi(Db, O).BankaEslestir(hid, satirlar);
                    sonuc.Children.Clear();
                    // Counts come from the proposal list: rows with a HareketId are matches and
                    // rows without one exist only in the statement. The second list holds program
                    // movements with no statement line.
                    sonuc.Children.Add(Ui.Metin($"{oneri.Count(x => x.HareketId != null)} eşleşti · {oneri.Count(x => x.HareketId == null)} ekstrede var programda yok · {eki.Count} programda var ekstrede yok", 13, "Metin", FontWeights.SemiBold, true));
                    var tkl = new Tablo()
                        .Kolon<EslesmeOnerisi>("Tarih", x => x.Ekstre.Tarih, KolonTuru.Tarih, 1)
                        .Kolon<EslesmeOnerisi>("Açıklama", x => x.Ekstre.Aciklama, KolonTuru.Metin, 2)
                        .Kolon<EslesmeOnerisi>("Tutar", x => x.Ekstre.TutarKurus, KolonTuru.Para, 1)
                        .Kolon<EslesmeOnerisi>("Durum", x => x.Durum, KolonTuru.Rozet, 1, x => x.HareketId != null ? "#223FBF7F" : "#33E2B33C")
                        .Kolon<EslesmeOnerisi>("Gerekçe", x => x.Gerekce, KolonTuru.Metin, 2);
                    tkl.Doldur(oneri);
                    tkl.Grid.MaxHeight = 360;
                    sonuc.Children.Add(tkl.Grid);
                    // The program-only table is added only when such movements exist.
                    if (eki.Count > 0)
                    {
                        var k2 = new Tablo()
                            .Kolon<Hareket>("No", x => x.No, KolonTuru.Metin, 1)
                            .Kolon<Hareket>("Tarih", x => x.Tarih, KolonTuru.Tarih, 1)
                            .Kolon<Hareket>("Tutar", x => x.TutarKurus, KolonTuru.Para, 1)
                            .Kolon<Hareket>("Açıklama", x => x.Aciklama, KolonTuru.Metin, 2);
                        k2.Doldur(eki);
                        sonuc.Children.Add(Ui.Stil("Programda var, ekstrede yok", "BolumBaslik"));
                        sonuc.Children.Add(k2.Grid);
                    }
                }, "BirincilDugme");
                yigin.Children.Add(Ui.Metin("Bankanızdan aldığınız ekstreyi (Tarih, Açıklama, Tutar ya da Borç/Alacak sütunlu) seçin. Eşleştirme aynı tutar + aynı yön + en çok 3 gün farkla yapılır. Program kayıt EKLEMEZ; eksikleri siz girersiniz.", 11.5, "Metin3", null, true));
                yigin.Children.Add(Ui.Yatay(hesap, new Border { Width = 8 }, sec));
                yigin.Children.Add(Ui.Bosluk(8));
                yigin.Children.Add(sonuc);
                yigin.Children.Add(Ui.Bosluk(16));
                yigin.Children.Add(Ui.Stil("Ekstreyi taslak olarak içe aktar ve mutabakat", "BolumBaslik"));
                var taslak = new StackPanel();

                // Returns null when nothing is selected or the selected value is not an int.
                // Callers use this to stop quietly or to throw.
                int? HesapId() => (hesap.SelectedItem as Secenek)?.Deger as int?;

                // Redraws the draft list for the selected account. It is also the refresh step
                // after every match, process, ignore or import action, so each action's result
                // shows immediately.
                void TaslaklariYaz()
                {
                    taslak.Children.Clear();
                    if (HesapId() is not int hid) return;
                    var en = new EntegrasyonServisi(Db, O);
                    // Suggestions keyed by draft id for a direct lookup per row. ToDictionary
                    // throws if the service returns two suggestions for the same draft.
                    var oneriler = en.EslesmeOnerileri(hid).ToDictionary(x => x.Taslak.Id);
                    var satirlar = en.BankaTaslaklari(hid);
                    // Reconciliation as of today with no statement balance. Only the program
                    // balance is used, for the header line.
                    var mu = en.Mutabakat(hid, O.Saat.Bugun, null);
                    taslak.Children.Add(Ui.Metin($"{satirlar.Count} işlenmemiş satır ({Para.Yaz(satirlar.Sum(x => x.TutarKurus))}) · programdaki bakiye {Para.Yaz(mu.ProgramBakiye)}", 12.5, "Metin2", null, true));
                    // At most 200 drafts get rows. The header line still counts and totals all of
                    // them.
                    foreach (var k in satirlar.Take(200))
                    {
                        var sat = new WrapPanel();
                        sat.Children.Add(Ui.Metin($"{Tarih.Yaz(k.Tarih)} · {Para.Yaz(k.TutarKurus)} · {k.Aciklama}" + (k.OneriNedeni != "" ? " · öneri: " + k.OneriNedeni : ""), 12.5, "Metin", null, false));
                        if (Yazabilir("muhasebe", "muhasebe.yaz"))
                        {
                            // A one-click match button appears only for drafts that have a stored
                            // suggestion.
                            if (oneriler.TryGetValue(k.Id, out var on))
                                sat.Children.Add(Ui.Dugme(on.Hareket.No + " ile eşleştir", () =>
                                {
                                    en.BankaEslestir(k.Id, on.Hareket.Id);
                                    TaslaklariYaz();
                                }, "BirincilDugme"));
                            // The sign picks the action: a positive amount is processed as a
                            // collection, and zero or negative as a payment. The form starts with
                            // the suggested customer account and the statement text.
                            sat.Children.Add(Ui.Dugme(k.TutarKurus > 0 ? "Tahsilat olarak işle…" : "Ödeme olarak işle…", () =>
                            {
                                var f = new Form()
                                    .Secim("cari", "Cari (isteğe bağlı)", Cariler(true), k.OneriCariId, false, true, "", true, false)
                                    .Metin("ac", "Açıklama", k.Aciklama);
                                FormPaneli($"{Tarih.Yaz(k.Tarih)} · {Para.Yaz(k.TutarKurus)}", f, () =>
                                {
                                    en.BankaIsle(k.Id, f.SeciliId("cari"), f.Metin("ac"));
                                    TaslaklariYaz();
                                    Bildirim.Goster("İşlendi.", BildirimTuru.Olumlu);
                                    return true;
                                }, "Kaydet", Ui.Metin("Onay eşiği ya da onay zinciri varsa işlem onaya gider.", 12, "Metin3", null, true));
                            }, "HayaletDugme"));
                            // Ignoring needs a reason. A cancelled or blank answer leaves the
                            // draft untouched.
                            sat.Children.Add(Ui.Dugme("Yok say", () =>
                            {
                                var neden = Ui.Sor("Yok say", "Neden:");
                                if (!string.IsNullOrWhiteSpace(neden))
                                {
                                    en.BankaYoksay(k.Id, neden);
                                    TaslaklariYaz();
                                }
                            }, "HayaletDugme"));
                        }
                        taslak.Children.Add(sat);
                    }
                }

                // Import records statement lines as drafts for the selected account and reports
                // new, already imported and suggested counts, appending any service warnings. The
                // button style follows write permission.
                var aktar = Ui.Dugme("Ekstreyi içe aktar (Excel / CSV / MT940)…", () =>
                {
                    var hid = HesapId() ?? throw new IsKuraliHatasi("Hesabı seçin.");
                    var d = new Microsoft.Win32.OpenFileDialog { Filter = "Ekstre|*.xlsx;*.xls;*.csv;*.sta;*.mt940;*.txt" };
                    if (d.ShowDialog() != true) return;
                    var aktarim = new EntegrasyonServisi(Db, O).EkstreIceAktar(hid, File.ReadAllBytes(d.FileName), d.FileName);
                    Bildirim.Goster($"{aktarim.Satir} satır: {aktarim.Eklenen} yeni, {aktarim.Tekrar} daha önce alınmış, {aktarim.EslesmeOnerisi} eşleşme önerisi.{(aktarim.Uyarilar.Count > 0 ? " " + string.Join(" ", aktarim.Uyarilar) : "")}", BildirimTuru.Olumlu);
                    TaslaklariYaz();
                }, Yazabilir("muhasebe", "muhasebe.yaz") ? "BirincilDugme" : "HayaletDugme");
                // Reconciliation compares the program balance on the chosen date with the closing
                // balance the user types. A zero difference reports agreement; anything else warns
                // with both balances and the pending draft total. The callback returns false,
                // unlike the save forms above, which return true.
                var mut = Ui.Dugme("Mutabakat…", () =>
                {
                    if (HesapId() is not int hid) return;
                    var f = new Form().Tarih("t", "Ekstre tarihi", O.Saat.Bugun, zorunlu: true)
                        .Para("b", "Ekstredeki kapanış bakiyesi", null, zorunlu: true);
                    FormPaneli("Banka mutabakatı", f, () =>
                    {
                        var m = new EntegrasyonServisi(Db, O).Mutabakat(hid, f.TarihZorunlu("t"), f.Para("b"));
                        Bildirim.Goster(m.Fark == 0 ? $"Mutabık: {Para.Yaz(m.ProgramBakiye)}." : $"Fark {Para.Yaz(m.Fark.GetValueOrDefault())} (program {Para.Yaz(m.ProgramBakiye)}, ekstre {Para.Yaz(m.EkstreBakiye.GetValueOrDefault())}); işlenmemiş {m.BekleyenAdet} satır {Para.Yaz(m.BekleyenToplam)}.", m.Fark == 0 ? BildirimTuru.Olumlu : BildirimTuru.Uyari);
                        return false;
                    });
                }, "HayaletDugme");
                // Attached after the initial SelectedIndex is set, so the explicit call below
                // draws the first list and later account changes redraw it.
                hesap.SelectionChanged += (_, _) => TaslaklariYaz();
                yigin.Children.Add(Ui.Yatay(aktar, new Border { Width = 8 }, mut));
                yigin.Children.Add(Ui.Bosluk(8));
                yigin.Children.Add(taslak);
                TaslaklariYaz();
                break;
            }
            case 8:
            {
                var fi = new FinansIzlemServisi(Db, O);
                var h = new Tablo()
                    .Kolon<SaglikGostergesi>("Gösterge", x => x.Ad, KolonTuru.Metin, 2)
                    .Kolon<SaglikGostergesi>("Değer", x => x.Deger, KolonTuru.Metin, 1)
                    .Kolon<SaglikGostergesi>("Açıklama", x => x.Aciklama, KolonTuru.Metin, 3, x => x.Durum == "uyari" ? "#33E2B33C" : null);
                h.Doldur(fi.SaglikGostergeleri());
                yigin.Children.Add(h.Grid);
                yigin.Children.Add(Ui.Bosluk(12));
                yigin.Children.Add(Ui.Stil("Kâr simülasyonu (son 12 ay, KDV hariç)", "BolumBaslik"));
                // Three percentage boxes, each starting at "0", so the first simulation shows the
                // scenario equal to the actuals.
                var ge = Kutu("Gelir değişimi %");
                var gi = Kutu("Gider değişimi %");
                var ku = Kutu("Kur değişimi %");
                var sn = Ui.Metin("", 13, "Metin", null, true);
                void Hesapla()
                {
                    // Commas become dots before parsing with the invariant culture, so "12,5" and
                    // "12.5" both read as 12.5. If any box fails to parse, the result line shows a
                    // prompt instead of figures.
                    if (!decimal.TryParse(ge.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var g)
                        || !decimal.TryParse(gi.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var gd)
                        || !decimal.TryParse(ku.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var k))
                    { sn.Text = "Yüzdeleri sayı olarak yazın."; return; }
                    var (gercek, senaryo) = fi.KarSimulasyonu(g, gd, k);
                    sn.Text = $"Gerçekleşen: gelir {Para.Yaz(gercek.GelirKurus)} · gider {Para.Yaz(gercek.GiderKurus)} · kâr {Para.Yaz(gercek.KarKurus)} (%{gercek.MarjYuzde})\n"
                            + $"Senaryo (TAHMİN): gelir {Para.Yaz(senaryo.GelirKurus)} · gider {Para.Yaz(senaryo.GiderKurus)} · kâr {Para.Yaz(senaryo.KarKurus)} (%{senaryo.MarjYuzde})";
                }
                // One shared handler re-runs the simulation on every keystroke in any of the three
                // boxes.
                TextChangedEventHandler tc = (_, _) => Hesapla();
                ge.TextChanged += tc; gi.TextChanged += tc; ku.TextChanged += tc;
                yigin.Children.Add(Ui.Yatay(Ui.Metin("Gelir %  ", 12.5, "Metin2", null, true), ge, Ui.Metin("   Gider %  ", 12.5, "Metin2", null, true), gi, Ui.Metin("   Kur % (dövizli belgeler)  ", 12.5, "Metin2", null, true), ku));
                yigin.Children.Add(Ui.Bosluk(6));
                yigin.Children.Add(sn);
                Hesapla();
                // Shared-cost allocation is offered only when the site module is on. It produces a
                // proposal only and creates no records.
                if (O.ModulAcik("santiye"))
                {
                    yigin.Children.Add(Ui.Dugme("Ortak gider dağıtım önerisi…", () =>
                    {
                        var tutarStr = Ui.Sor("Ortak gider dağıtımı", "Dağıtılacak tutar (TL; ör. bu ayın kira + muhasebe gideri):");
                        // A cancelled prompt ends quietly, while text that Para.Oku cannot read
                        // raises a business-rule error.
                        if (tutarStr == null) return;
                        if (!Para.Oku(tutarStr, out var tutar)) throw new IsKuraliHatasi("Tutar okunamadı.");
                        // Confirming uses the "gelir" key, which allocates by each site's revenue;
                        // declining uses "esit", an equal split.
                        var anahtar = Ui.Onayla("Dağıtım anahtarı", "Şantiyelerin bu ayki geliri oranında mı dağıtılsın? (Hayır = eşit)", "Gelir oranında") ? "gelir" : "esit";
                        // The period runs from the first day of the current month up to today.
                        var (bas, _) = (new DateOnly(Bugun.Year, Bugun.Month, 1), Bugun);
                        var oneri = fi.OrtakGiderDagit(tutar, bas, Bugun, anahtar);
                        var sp = new StackPanel();
                        sp.Children.Add(Ui.Metin($"{Para.Yaz(tutar)} · {(anahtar == "gelir" ? "gelir oranında" : "eşit")} · ÖNERİ (kayıt oluşturulmaz; gider belgelerini şantiye seçerek bu tutarlarla girin)", renk: "Metin3"));
                        foreach (var (sId, sAd, oran, on) in oneri)
                            sp.Children.Add(Ui.Metin($"{sAd}: %{oran} → {Para.Yaz(on)}"));
                        PanelAc("Ortak gider dağıtım önerisi", sp);
                    }, "HayaletDugme"));
                }
                break;
            }
            case 9:
            {
                var tkl = new Tablo()
                    .Kolon<KapanisAdimi>("Kontrol", x => x.Ad, KolonTuru.Metin, 2)
                    .Kolon<KapanisAdimi>("Durum", x => x.Tamam ? "Tamam" : "Bekliyor", KolonTuru.Rozet, 1, x => x.Tamam ? "#223FBF7F" : "#33E2B33C")
                    .Kolon<KapanisAdimi>("Ayrıntı", x => x.Ayrinti, KolonTuru.Metin, 3);
                // Last day of the previous month. For example, any day in March gives the last day
                // of February, including the leap-year 29th, because it steps back one day from
                // the 1st.
                var onceki = new DateOnly(Bugun.Year, Bugun.Month, 1).AddDays(-1);
                tkl.Doldur(new FinansIzlemServisi(Db, O).KapanisKontrolu(onceki));
                yigin.Children.Add(Ui.Metin($"Geçen ay sonu ({Tarih.Yaz(onceki)}) için kapanış öncesi kontroller. Hepsi tamam olunca dönemi kilitleyin; kilitten sonra düzeltme yalnız gerekçeyle kilit açılarak (ikinci onay açıksa başka yetkilinin onayıyla) yapılır.", 11.5, "Metin3", null, true));
                yigin.Children.Add(tkl.Grid);
                break;
            }
            default:
            {
                // Default branch, reached by the risk-limits item at index 3 and by any index
                // without its own case.
                var tkl = new Tablo()
                    .Kolon<RiskDurumu>("Cari", x => x.Cari, KolonTuru.Metin, 1.8)
                    .Kolon<RiskDurumu>("Limit", x => x.Limit, KolonTuru.Para, 1)
                    .Kolon<RiskDurumu>("Açık alacak", x => x.AcikAlacak, KolonTuru.Para, 1)
                    .Kolon<RiskDurumu>("Çek / senet", x => x.Portfoy, KolonTuru.Para, 1)
                    .Kolon<RiskDurumu>("Toplam risk", x => x.Toplam, KolonTuru.Para, 1, x => x.Asti ? "#33EF5F57" : null)
                    .Kolon<RiskDurumu>("Durum", x => x.Asti ? "Limit aşıldı" : "Limit içinde", KolonTuru.Rozet, 1);
                tkl.Doldur(F.RiskListesi());
                // Double-click opens the customer account card where the limit is maintained.
                tkl.Acildi += o => AnaPencere.Git("muhasebe/cariler", ((RiskDurumu)o).CariId);
                yigin.Children.Add(Ui.Metin("Risk = açık alacak (kesin satış/gelir belgelerinin kalanı) + portföy / tahsildeki çek ve senetler. Limit cari kartından (Risk limiti) girilir; aşılınca satış belgesi kaydedilirken uyarı verilir.", 11.5, "Metin3", null, true));
                yigin.Children.Add(tkl.Grid);
                break;
            }
        }

        // Local helper used only by the profit simulation. It is declared after the switch, which
        // C# allows for local functions.
        TextBox Kutu(string ad)
        {
            var t = new TextBox { Width = 70, Text = "0", TextAlignment = TextAlignment.Right };
            Ui.AutomationAdi(t, ad);
            return t;
        }

        // Swapping the content here drops the previous view together with its per-refresh controls
        // and handlers.
        _ic.Content = yigin;
    }

    /// <summary>
    /// Shared form for adding and editing recurring expenses. It does nothing without muhasebe
    /// write permission. For an existing record (Id not 0) the amount and title come from the
    /// record; a new one starts with an empty amount that must be filled in.
    /// </summary>
    private void GiderFormu(DuzenliGider g)
    {
        if (!Yazabilir("muhasebe", "muhasebe.yaz")) return;
        var f = new Form()
            .Metin("ad", "Ad", g.Ad, zorunlu: true)
            .Para("tutar", "Tutar", g.Id == 0 ? (long?)null : g.TutarKurus, zorunlu: true)
            .Secim("periyot", "Periyot", EnumSec<Periyot>(p => p switch { Periyot.Haftalik => "Haftalık", Periyot.UcAylik => "3 aylık", Periyot.Yillik => "Yıllık", _ => "Aylık" }), g.Periyot, true, true, "", false, false)
            .Tarih("bas", "İlk ödeme günü", g.Baslangic, zorunlu: true)
            .Tarih("bit", "Bitiş (isteğe bağlı)", g.Bitis)
            .Secim("kategori", "Gider kategorisi", Kategoriler(KategoriTuru.Gider), g.KategoriId, false, true, "", false, false)
            .Secim("cari", "Cari (isteğe bağlı)", Cariler(true), g.CariId, false, true, "", true, false)
            .CokSatir("aciklama", "Açıklama", g.Aciklama)
            .Onay("aktif", "Aktif", g.Aktif);
        FormPaneli(g.Id == 0 ? "Yeni düzenli gider" : g.Ad, f, () =>
        {
            // A new object carrying the original Id is built from the form values and saved. The
            // row instance passed in is not modified.
            F.DuzenliGiderKaydet(new DuzenliGider { Id = g.Id, Ad = f.Metin("ad"), TutarKurus = f.Para("tutar"), Periyot = f.Secili<Periyot>("periyot"), Baslangic = f.TarihZorunlu("bas"), Bitis = f.Tarih("bit"), KategoriId = f.SeciliId("kategori"), CariId = f.SeciliId("cari"), Aciklama = f.Metin("aciklama"), Aktif = f.Onay("aktif") });
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    /// <summary>
    /// Budget entry for the year currently held in _yil. Expense categories are listed before
    /// income ones, and month 0 means the same amount for all months.
    /// </summary>
    private void ButceFormu()
    {
        var f = new Form()
            .Secim("kategori", "Kategori", Kategoriler(KategoriTuru.Gider).Concat(Kategoriler(KategoriTuru.Gelir)), null, true, true, "", false, false)
            .Secim("ay", "Ay", Enumerable.Range(0, 13).Select(a => new Secenek(a, a == 0 ? "Bütün aylar (aynı tutar)" : Tarih.AyAdi(a))), 0, true, true, "", false, false)
            .Para("tutar", "Aylık tutar (KDV hariç)", null, zorunlu: true);
        FormPaneli(_yil + " bütçesi", f, () =>
        {
            // The category field is required, so the selected id is expected to be present here.
            var kat = f.SeciliId("kategori")!.Value;
            var ay = f.Secili<int>("ay");
            var tutar = f.Para("tutar");
            // Month 0 expands to writes for months 1 through 12. For example, 5,000 with "all
            // months" calls ButceYaz twelve times, while choosing month 4 writes April only.
            foreach (var a in ay == 0 ? Enumerable.Range(1, 12) : new[] { ay })
                F.ButceYaz(_yil, a, kat, tutar);
            Bildirim.Goster("Bütçe kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }
}
