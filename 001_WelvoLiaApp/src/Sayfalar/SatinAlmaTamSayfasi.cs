/*
 * Runs the purchasing screen: a view selector switches between order lists, quotation requests and
 * supplier performance, and forms and side panels drive each step from quotation request to order,
 * delivery and return. Every action goes through a `SatinAlmaTamServisi` built on demand from `Db`
 * and `O`. `Yenile` rebuilds the visible table and reloads the `_cari` name map. Order detail
 * panels read that map, so supplier names there come from the last refresh. Write actions appear
 * only when the `stok` write right is held, and approval limits only with `ayar.yonet`.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// İhtiyaçtan ödemeye satın alma: teklif isteği → tedarikçi teklifleri → karşılaştırma → sipariş (onay
/// limitli) → teslim (alış belgesi + stok) → iade.
/// </summary>
public sealed class SatinAlmaTamSayfasi : Sayfa
{
    /// <summary>
    /// Index 0 shows open orders, 1 all orders, 2 quotation requests and 3 supplier performance;
    /// `Yenile` branches on exactly these positions, so reordering the items changes which table
    /// appears.
    /// </summary>
    private readonly ComboBox _gor;
    /// <summary>
    /// Holds the panel that `Yenile` builds; each refresh replaces the whole content rather than
    /// updating it.
    /// </summary>
    private readonly ContentControl _ic = new();
    /// <summary>
    /// Id-to-name map of all current accounts, active or not, reloaded on every `Yenile`; an
    /// unknown id shows as an empty name in the table and in the order header.
    /// </summary>
    private Dictionary<int, string> _cari = new();

    public SatinAlmaTamSayfasi()
        : base("Teklif ve satın alma siparişi", "Teklif isteği → tedarikçi teklifleri → karşılaştırma → sipariş (onay limitli) → kısmi / tam teslim (alış belgesi + stok) → iade.")
        => _gor = new ComboBox { Width = 260, ItemsSource = new[] { "Açık siparişler", "Bütün siparişler", "Teklif istekleri", "Tedarikçi performansı" }, SelectedIndex = 0 };

    /// <summary>
    /// Each access builds a new service instance, so methods that make several calls take it once
    /// into a local.
    /// </summary>
    private SatinAlmaTamServisi S => new(Db, O);
    /// <summary>
    /// Checked again on every use, so each button and form decision reflects the current rights.
    /// </summary>
    private bool Yaz => Yazabilir("stok", "stok.yaz");

    protected override void Kur()
    {
        // Changing the view rebuilds the content, including selection changes made from code;
        // setting the index to the value it already has raises no event.
        _gor.SelectionChanged += (_, _) => Ui.Guvenli(Yenile);
        Ui.AutomationAdi(_gor, "Görünüm");
        if (Yaz)
        {
            Eylem("+ Teklif isteği", IstekFormu, "BirincilDugme");
            Eylem("+ Doğrudan sipariş", () => SiparisFormu());
        }
        // Approval limits depend on a separate right from the purchasing actions above.
        if (O.Var("ayar.yonet")) Eylem("Onay limitleri", LimitFormu);
        Icerik(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Ui.Dikey(_gor, Ui.Bosluk(10), _ic) });
    }

    /// <summary>
    /// Without write rights this entry point does nothing.
    /// </summary>
    public override void Yeni() { if (Yaz) IstekFormu(); }

    /// <summary>
    /// Suppliers are active accounts whose type is not `Musteri`, sorted by name.
    /// </summary>
    private List<Secenek> Tedarikciler() => Db.Cariler.AsNoTracking().Where(x => x.Aktif && x.Tur != CariTuru.Musteri)
        .OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad)).ToList();
    /// <summary>
    /// Labels carry the unit in parentheses, e.g. a product "Vida" with unit "adet" appears as
    /// "Vida (adet)".
    /// </summary>
    private List<Secenek> Urunler() => Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
        .Select(x => new Secenek(x.Id, x.Ad + " (" + x.Birim + ")")).ToList();

    public override void Yenile()
    {
        _cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var panel = new StackPanel();
        var s = S;
        // Views 0 and 1 share one order table; only view 1 asks the service for all orders
        // (`true`).
        if (_gor.SelectedIndex <= 1)
        {
            var tablo = new Tablo()
                .Kolon<SatinAlmaSiparisi>("No", x => x.No, genislik: 1)
                .Kolon<SatinAlmaSiparisi>("Tedarikçi", x => _cari.GetValueOrDefault(x.CariId, ""), genislik: 1.6)
                .Kolon<SatinAlmaSiparisi>("Tarih", x => x.Tarih)
                .Kolon<SatinAlmaSiparisi>("Beklenen", x => x.BeklenenTeslim,
                    renk: x => x.BeklenenTeslim < Bugun && x.Durum is SatinAlmaSiparisDurumu.Onaylandi or SatinAlmaSiparisDurumu.KismenTeslim ? "#33EF5F57" : null)
                .Kolon<SatinAlmaSiparisi>("Tutar (KDV hariç)", x => x.MatrahKurus, KolonTuru.Para)
                .Kolon<SatinAlmaSiparisi>("Durum", x => SatinAlmaTamServisi.DurumAd(x.Durum), KolonTuru.Rozet,
                    renk: x => x.Durum == SatinAlmaSiparisDurumu.OnayBekliyor ? "#33FFC83D" : null);
            // Double-clicking a row opens the order panel with the row object as loaded, so its
            // status is the one from this refresh.
            tablo.Doldur(s.Siparisler(_gor.SelectedIndex == 1));
            tablo.Acildi += o => SiparisAc((SatinAlmaSiparisi)o);
            panel.Children.Add(tablo.Grid);
        }
        else if (_gor.SelectedIndex == 2)
        {
            var tablo = new Tablo()
                .Kolon<TeklifIstegi>("No", x => x.No, genislik: 1)
                .Kolon<TeklifIstegi>("Başlık", x => x.Baslik, genislik: 2)
                .Kolon<TeklifIstegi>("Tarih", x => x.Tarih)
                .Kolon<TeklifIstegi>("Son tarih", x => x.SonTarih)
                .Kolon<TeklifIstegi>("Durum", x => x.Durum == TeklifIstegiDurumu.Acik ? "Açık" : x.Durum == TeklifIstegiDurumu.Kapandi ? "Siparişe döndü" : "İptal", KolonTuru.Rozet);
            tablo.Doldur(s.Istekler(true));
            // Opening a request row goes straight to its quotation comparison.
            tablo.Acildi += o => KarsilastirmaAc(((TeklifIstegi)o).Id);
            panel.Children.Add(tablo.Grid);
        }
        else
        {
            var tablo = new Tablo()
                .Kolon<(string Ad, int SiparisSayisi, decimal Zamaninda, decimal IadeOran, long Tutar)>("Tedarikçi", x => x.Ad, genislik: 1.8)
                .Kolon<(string Ad, int SiparisSayisi, decimal Zamaninda, decimal IadeOran, long Tutar)>("Sipariş", x => x.SiparisSayisi, KolonTuru.Sayi)
                .Kolon<(string Ad, int SiparisSayisi, decimal Zamaninda, decimal IadeOran, long Tutar)>("Zamanında %", x => x.Zamaninda, KolonTuru.Miktar,
                    renk: x => x.Zamaninda < 70 ? "#33FFC83D" : null)
                .Kolon<(string Ad, int SiparisSayisi, decimal Zamaninda, decimal IadeOran, long Tutar)>("İade %", x => x.IadeOran, KolonTuru.Miktar,
                    renk: x => x.IadeOran >= 5 ? "#33EF5F57" : null)
                .Kolon<(string Ad, int SiparisSayisi, decimal Zamaninda, decimal IadeOran, long Tutar)>("Alınan tutar", x => x.Tutar, KolonTuru.Para);
            tablo.Doldur(s.TedarikciPerformansi());
            panel.Children.Add(Ui.Metin("Zamanında = son teslim belgesinin tarihi beklenen teslim tarihinden sonra değil. Yalnız beklenen tarihi girilmiş siparişler sayılır.", 11.5, "Metin3"));
            panel.Children.Add(tablo.Grid);
        }
        _ic.Content = panel;
    }

    private void LimitFormu()
    {
        // The first value is the approval threshold and the second the manager-only threshold, in
        // the order the form fields use them.
        var (al, ust) = S.Limitler();
        var f = new Form().Para("l1", "Bu tutar ve üzeri sipariş onay ister (KDV hariç; 0 = hepsi kendiliğinden onaylı)", al)
            .Para("l2", "Bu tutar ve üzerini yalnız yönetici onaylar (0 = yok)", ust);
        FormPaneli("Satın alma onay limitleri", f, () =>
        {
            S.LimitYaz(f.Para("l1"), f.Para("l2"));
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet");
    }

    private void IstekFormu()
    {
        // Requests already turned into orders (SiparisVerildi) are offered as well as open ones, so
        // the same request can be linked to more than one quotation request.
        var talepler = new SatinAlmaServisi(Db, O).Talepler().Where(x => x.Talep.Durum is TalepDurumu.Onaylandi or TalepDurumu.SiparisVerildi).ToList();
        // The title is the only required field; the deadline defaults to three days from today.
        var f = new Form().Metin("baslik", "Başlık", "", true, "", true)
            .Tarih("son", "Teklif son tarihi", Bugun.AddDays(3))
            .CokluSecim("talep", "Eklenecek satın alma talepleri", talepler.Select(x => new Secenek(x.Talep.Id, $"{x.Talep.No} · {x.Urun} {x.Talep.Miktar:0.##} {x.Birim}")).ToList())
            .CokSatir("kalem", "Ek kalemler (satır başına: açıklama ; miktar ; birim)", "", "");
        FormPaneli("Teklif isteği", f, () =>
        {
            var kalemler = new List<TeklifIstegiKalem>();
            // Each non-empty line becomes one item; lines are trimmed, so a trailing carriage
            // return does not reach the parsed parts.
            foreach (var satir in f.Metin("kalem").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var p = satir.Split(';').Select(x => x.Trim()).ToArray();
                // "Kağıt ; 5 ; paket" gives description Kağıt, quantity 5 and unit paket. "Kalem ;
                // 3" falls back to unit adet. A line with no quantity or an unreadable one throws,
                // and the exception stops the save before `IstekAc` is called.
                if (p.Length < 2 || !Miktar.Oku(p[1], out var miktar))
                    throw new IsKuraliHatasi("\"" + satir + "\" satırı \"açıklama ; miktar ; birim\" biçiminde olmalı.");
                kalemler.Add(new TeklifIstegiKalem { Aciklama = p[0], Miktar = miktar, Birim = p.Length > 2 ? p[2] : "adet" });
            }
            Bildirim.Goster(S.IstekAc(f.Metin("baslik"), f.Tarih("son"), kalemler,
                f.CokluSecili("talep").Select(x => (int)x)).No + " açıldı. Tedarikçi tekliflerini satıra çift tıklayıp girin.", BildirimTuru.Olumlu);
            // Moves to the requests view so the new request is visible; the selection handler
            // performs the refresh.
            _gor.SelectedIndex = 2;
            return true;
        }, "Kaydet");
    }

    private void KarsilastirmaAc(int istekId)
    {
        var k = S.Karsilastir(istekId);
        var panel = new StackPanel();
        panel.Children.Add(Ui.Metin($"{k.Istek.Baslik} · {k.Teklifler.Count} teklif", 13, "Metin", FontWeights.SemiBold));
        // Each quotation summary line adds the count of unpriced items only when above zero, and
        // delivery and payment days only when the supplier gave them.
        foreach (var t in k.Teklifler)
            panel.Children.Add(Ui.Metin($"{t.Ad}: toplam {Para.Yaz(t.Toplam)}{(t.EksikKalem > 0 ? $" ({t.EksikKalem} kalem fiyatsız)" : "")}{(t.T.TeslimGun is { } tg ? $" · teslim {tg} gün" : "")}{(t.T.VadeGun is { } vd ? $" · vade {vd} gün" : "")}", 12.5, "Metin2"));

        var tablo = new Tablo().Kolon<KarsilastirmaSatir>("Kalem", x => x.Kalem, genislik: 1.8)
            .Kolon<KarsilastirmaSatir>("Miktar", x => $"{x.Miktar:0.##} {x.Birim}")
            .Kolon<KarsilastirmaSatir>("Son alış", x => x.SonAlisKurus, KolonTuru.Para);
        // One price column is added per quotation, headed by its supplier name.
        foreach (var (tt, baslik, _, _) in k.Teklifler)
        {
            var id = tt.Id;
            // Each cell looks up the row's entry for this column's quotation id; green marks the
            // entry flagged as cheapest for that item.
            tablo.Kolon<KarsilastirmaSatir>(baslik, x => x.Hucreler.First(h => h.TeklifId == id).BirimFiyatKurus, KolonTuru.Para,
                renk: x => x.Hucreler.First(h => h.TeklifId == id).EnUcuz ? "#223FBF7F" : null);
        }
        tablo.Doldur(k.Satirlar);
        panel.Children.Add(Ui.Bosluk(6));
        panel.Children.Add(tablo.Grid);
        panel.Children.Add(Ui.Metin("Yeşil = kalemin en ucuz teklifi (KDV hariç birim fiyat). \"Siparişe çevir\" her kalemi en ucuz tedarikçiye verir ve tedarikçi başına bir sipariş açar.", 11.5, "Metin3"));

        var dugmeler = new List<Button>();
        // Entering or converting quotations is offered only while the request is open; conversion
        // also needs at least one quotation.
        if (Yaz && k.Istek.Durum == TeklifIstegiDurumu.Acik)
        {
            dugmeler.Add(Ui.Dugme("Teklif gir", () => TeklifFormu(istekId)));
            if (k.Teklifler.Count > 0)
                dugmeler.Add(Ui.Dugme("Siparişe çevir", () =>
                {
                    if (!Ui.Onayla("Siparişe çevir", "Her kalem en ucuz teklifi veren tedarikçiye sipariş edilecek; teklif isteği kapanacak.", "Siparişleri aç")) return;
                    var acilan = S.TekliftenSiparis(istekId);
                    Bildirim.Goster($"{acilan.Count} sipariş açıldı: {string.Join(", ", acilan.Select(x => x.No + " (" + SatinAlmaTamServisi.DurumAd(x.Durum) + ")"))}", BildirimTuru.Olumlu);
                    PanelKapat();
                    // The explicit `Yenile` is needed because the index may already be 0, in which
                    // case no selection event fires.
                    _gor.SelectedIndex = 0;
                    Yenile();
                }, "BirincilDugme"));
        }
        PanelGenislik = 900;
        PanelAc(k.Istek.No + " · karşılaştırma", panel, dugmeler.ToArray());
    }

    private void TeklifFormu(int istekId)
    {
        // Default VAT rate offered in the form; the user can change it per quotation.
        const int kdv = 20;
        var kalemler = S.IstekKalemleri(istekId);
        var f = new Form().Secim("cari", "Tedarikçi", Tedarikciler(), null, true, true);
        foreach (var k in kalemler)
            f.Para("k" + k.Id, $"{k.Aciklama} ({k.Miktar:0.##} {k.Birim}) birim fiyat, KDV hariç — boş = teklif yok");
        f.Miktar("kdv", "KDV %", kdv).Miktar("teslim", "Teslim süresi (gün)").Miktar("vade", "Ödeme vadesi (gün)")
            .Tarih("gecerlilik", "Teklif geçerliliği").Metin("not", "Not", "", false, "", true);
        FormPaneli("Tedarikçi teklifi", f, () =>
        {
            // Only prices above zero are kept, so a blank or zero field means the supplier did not
            // quote that item. With three items and two priced, the dictionary holds two entries
            // keyed by item id.
            var fiyatlar = kalemler.Where(k => f.ParaBos("k" + k.Id) is > 0).ToDictionary(k => k.Id, k => (long)f.ParaBos("k" + k.Id)!);
            // Delivery and payment days are optional and become null when blank; decimal entries
            // are truncated to whole days, so 7.5 becomes 7.
            S.TeklifGir(istekId, f.SeciliId("cari")!.Value, fiyatlar, (int)f.Miktar("kdv"),
                f.MiktarBos("teslim") is { } tg ? (int)tg : null, f.MiktarBos("vade") is { } vd ? (int)vd : null,
                f.Tarih("gecerlilik"), f.Metin("not"));
            Bildirim.Goster("Teklif kaydedildi.", BildirimTuru.Olumlu);
            // Queued on the dispatcher so the comparison panel opens after this callback has
            // returned and the form is handled.
            Dispatcher.BeginInvoke(() => KarsilastirmaAc(istekId));
            return true;
        }, "Kaydet");
    }

    private void SiparisFormu()
    {
        const int kdv = 20;
        var f = new Form()
            .Secim("cari", "Tedarikçi", Tedarikciler(), null, true, true)
            .Tarih("teslim", "Beklenen teslim")
            .Miktar("vade", "Ödeme vadesi (gün)")
            .Secim("urun", "Stoklu ürün (isteğe bağlı)", Urunler(), null, false, true)
            .Metin("ac", "Açıklama (ürün seçilmediyse)", "", false)
            .Miktar("miktar", "Miktar", null, true).Para("fiyat", "Birim fiyat (KDV hariç)", null, true).Miktar("kdv", "KDV %", kdv);
        FormPaneli("Doğrudan satın alma siparişi", f, () =>
        {
            // With a product selected, its name, unit and default warehouse fill the order line;
            // otherwise the free-text description is used with unit adet and no warehouse.
            var urun = f.SeciliId("urun") is { } id ? Db.Urunler.AsNoTracking().First(x => x.Id == id) : null;
            var s = S.SiparisAc(f.SeciliId("cari")!.Value,
                [new SatinAlmaSiparisKalem { UrunId = f.SeciliId("urun"), Aciklama = urun?.Ad ?? f.Metin("ac"),
                    Birim = urun?.Birim ?? "adet", Miktar = f.Miktar("miktar"), BirimFiyatKurus = f.Para("fiyat"),
                    KdvOran = (int)f.Miktar("kdv"), DepoId = urun?.VarsayilanDepoId }],
                f.Tarih("teslim"), f.MiktarBos("vade") is { } vd ? (int)vd : null);
            // The message reports the status chosen by the service, so the user sees straight away
            // whether the order is waiting for approval.
            Bildirim.Goster(s.No + ": " + SatinAlmaTamServisi.DurumAd(s.Durum) + ".", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet");
    }

    private void SiparisAc(SatinAlmaSiparisi s)
    {
        var svc = S;
        var kal = svc.SiparisKalemleri(s.Id);
        var panel = new StackPanel();
        // The approver part is added only when the order has a non-empty approver name.
        panel.Children.Add(Ui.Metin($"{_cari.GetValueOrDefault(s.CariId)} · {SatinAlmaTamServisi.DurumAd(s.Durum)} · {Para.Yaz(s.MatrahKurus)} KDV hariç · açan {s.Olusturan}"
            + (s.Onaylayan != "" ? " · onay " + s.Onaylayan : ""), 13, "Metin", FontWeights.SemiBold));
        var tablo = new Tablo().Kolon<SatinAlmaSiparisKalem>("Kalem", x => x.Aciklama, genislik: 2)
            .Kolon<SatinAlmaSiparisKalem>("Sipariş", x => x.Miktar, KolonTuru.Miktar)
            .Kolon<SatinAlmaSiparisKalem>("Alınan", x => x.TeslimAlinan, KolonTuru.Miktar)
            .Kolon<SatinAlmaSiparisKalem>("İade", x => x.Iade, KolonTuru.Miktar)
            .Kolon<SatinAlmaSiparisKalem>("Birim", x => x.Birim, genislik: .5)
            .Kolon<SatinAlmaSiparisKalem>("Birim fiyat", x => x.BirimFiyatKurus, KolonTuru.Para);
        tablo.Doldur(kal);
        panel.Children.Add(tablo.Grid);
        // Deliveries and returns are listed together, each labelled as delivery or return.
        foreach (var t in svc.Teslimler(s.Id))
            panel.Children.Add(Ui.Metin($"{t.Zaman:dd.MM.yyyy HH:mm} · {(t.Iade ? "İADE" : "Teslim")} · {t.Ozet} · {t.Yapan}", 12, "Metin2"));
        if (s.Not != "") panel.Children.Add(Ui.Metin(s.Not, 12, "Metin3"));

        var dugmeler = new List<Button>();
        if (Yaz)
        {
            if (s.Durum == SatinAlmaSiparisDurumu.OnayBekliyor)
            {
                dugmeler.Add(Ui.Dugme("Onayla", () => { S.SiparisKarar(s.Id, true); PanelKapat(); Yenile(); }, "BirincilDugme"));
                dugmeler.Add(Ui.Dugme("Reddet", () =>
                {
                    // A null answer means the prompt was dismissed, and nothing is recorded.
                    var neden = Ui.Sor("Ret", "Ret nedeni:");
                    if (neden is not null) { S.SiparisKarar(s.Id, false, neden); PanelKapat(); Yenile(); }
                }));
            }
            // Goods can be received only after approval and until the order is fully delivered or
            // closed.
            if (s.Durum is SatinAlmaSiparisDurumu.Onaylandi or SatinAlmaSiparisDurumu.KismenTeslim)
            {
                dugmeler.Add(Ui.Dugme("Teslim al…", () =>
                {
                    var f2 = new Form().Tarih("tarih", "Tarih", Bugun, true).Metin("fatura", "Tedarikçi fatura / irsaliye no", "", false);
                    // Only items with an outstanding quantity get a field, pre-filled with the
                    // remainder: ordered 10, received 4 gives 6.
                    foreach (var k in kal.Where(x => x.TeslimAlinan < x.Miktar))
                        f2.Miktar("k" + k.Id, $"{k.Aciklama} (kalan {k.Miktar - k.TeslimAlinan:0.##} {k.Birim})", k.Miktar - k.TeslimAlinan);
                    FormPaneli(s.No + " · teslim al", f2, () =>
                    {
                        // The same filter over the item list captured when the panel opened
                        // rebuilds exactly the keys that have form fields; a quantity of 0 is
                        // passed on as entered.
                        var belge = S.TeslimAl(s.Id, kal.Where(x => x.TeslimAlinan < x.Miktar).ToDictionary(k => k.Id, k => f2.Miktar("k" + k.Id)), f2.TarihZorunlu("tarih"), f2.Metin("fatura"));
                        // The notification offers a shortcut to the created purchase document in
                        // accounting.
                        Bildirim.Eylemli(belge.No + " alış belgesi oluşturuldu; stoğa girdi.", "Belgeyi aç", () => AnaPencere.Git("muhasebe/belgeler", belge.Id));
                        return true;
                    }, "Teslim al");
                }, "BirincilDugme"));
            }
            // Returns are offered while any item has received more than it has returned; the label
            // shows received minus returned, e.g. 10 received and 3 returned gives at most 7.
            if (kal.Any(x => x.TeslimAlinan > x.Iade))
                dugmeler.Add(Ui.Dugme("İade…", () =>
                {
                    var f2 = new Form().Secim("k", "Kalem", kal.Where(x => x.TeslimAlinan > x.Iade).Select(x => new Secenek(x.Id, $"{x.Aciklama} (en çok {x.TeslimAlinan - x.Iade:0.##})")).ToList(), null, true, true, "", false)
                        .Miktar("m", "İade miktarı", null, true).Metin("neden", "Neden", "", true).Tarih("tarih", "Tarih", Bugun, true);
                    FormPaneli(s.No + " · iade", f2, () =>
                    {
                        Bildirim.Goster(S.Iade(s.Id, f2.SeciliId("k")!.Value, f2.Miktar("m"), f2.Metin("neden"), f2.TarihZorunlu("tarih")).No + " iade belgesi oluştu.", BildirimTuru.Olumlu);
                        return true;
                    }, "İade et");
                }));
            // Closing the remainder applies only to partly delivered orders.
            if (s.Durum == SatinAlmaSiparisDurumu.KismenTeslim)
                dugmeler.Add(Ui.Dugme("Kalanı kapat", () =>
                {
                    var neden = Ui.Sor("Kalanı kapat", "Neden? (tedarikçi gönderemedi …)");
                    if (neden is not null) { S.KalaniKapat(s.Id, neden); PanelKapat(); Yenile(); }
                }));
            // Cancellation is offered only before any delivery: while the order is awaiting
            // approval or approved.
            if (s.Durum is SatinAlmaSiparisDurumu.OnayBekliyor or SatinAlmaSiparisDurumu.Onaylandi)
                dugmeler.Add(Ui.Dugme("İptal", () =>
                {
                    var neden = Ui.Sor("İptal", "İptal nedeni:");
                    if (neden is not null) { S.SiparisIptal(s.Id, neden); PanelKapat(); Yenile(); }
                }));
        }
        PanelGenislik = 860;
        PanelAc(s.No + " · satın alma siparişi", panel, dugmeler.ToArray());
    }
}
