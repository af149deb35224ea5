/*
 * A WPF page for wholesale dealer orders. It lists orders with a pending-shipment summary and
 * opens a detail panel whose buttons approve, ship or cancel an order. Side panels manage price
 * lists, dealer terms, campaigns and the online dealer portal. Form values are read inside
 * FormPaneli callbacks and passed to a ToptanServisi, and the list is then refreshed with Yenile.
 * Portal work goes through BP(), which checks that a firm is open and a login token exists. BayiIs
 * runs that work one task at a time using the shared _bayiIslem flag, and Sonra queues a reopen of
 * the portal panel afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using Bildirim = WelvoLia.App.Arayuz.Bildirim;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Toptan satış (bayi) siparişleri: fiyat listesi → miktar kademesi, bayi koşulu ve
/// iskontosu, risk onayı, kısmi/tam sevk (her sevk bir faturaya döner, stok faturayla düşer).
/// </summary>
public sealed class ToptanSiparisSayfasi : Sayfa
{
    /// <summary>Sipariş formundaki ürün satırı sayısı.</summary>
    private const int Satir = 8;

    /// <summary>
    /// Toggled by the "Kapananlar da" action and passed to Siparisler, so the table also shows
    /// closed orders while it is true.
    /// </summary>
    private bool _hepsi;
    private bool _bayiIslem; // bayi portalı işlemi sürerken yenisi başlatılmaz (çifte yayın önlemi)
    /// <summary>
    /// Main order table: its columns are defined once in Kur, and Yenile fills it again on each
    /// refresh.
    /// </summary>
    private readonly Tablo _t = new();
    private readonly TextBlock _ozet = Ui.Metin("", 12, "Metin3", sar: true);
    /// <summary>
    /// Maps cari id to name. It is rebuilt in Yenile before the table is filled, so the column
    /// lambdas, the detail header and the dealer tables show names as of the last refresh; an
    /// unknown id shows as an empty string.
    /// </summary>
    private Dictionary<int, string> _c = new();

    public ToptanSiparisSayfasi() : base("Bayi siparişleri",
        "Fiyat listesinden (miktar kademeli) bayi siparişi, bayi iskontosu ve vadesi, risk limiti onayı, kısmi / tam sevk (her sevk bir fatura; stok faturayla düşer).")
    { }

    /// <summary>
    /// Each access builds a new ToptanServisi over Db and O, so every S.X call uses its own
    /// instance; Yenile takes it once into a local to reuse one instance.
    /// </summary>
    private ToptanServisi S => new(Db, O);
    /// <summary>
    /// Write permission is checked on every access rather than cached, so buttons built later
    /// reflect the current rights.
    /// </summary>
    private bool TYaz => Yazabilir("toptan", "toptan.yaz");
    /// <summary>
    /// Price permission gates price lists, manual prices, dealer terms, campaigns and portal
    /// publishing.
    /// </summary>
    private bool Fiyat => Yazabilir("toptan", "toptan.fiyat");

    protected override void Kur()
    {
        // The Risk badge appears whenever a risk warning exists, but the row is only coloured
        // while the order is still in the Alindi state, i.e. before someone approves it.
        _t.Kolon<ToptanSiparis>("No", x => x.No, KolonTuru.Metin, 0.7)
          .Kolon<ToptanSiparis>("Tarih", x => x.Tarih, KolonTuru.Tarih)
          .Kolon<ToptanSiparis>("Bayi", x => _c.GetValueOrDefault(x.CariId, ""), KolonTuru.Metin, 1.6)
          .Kolon<ToptanSiparis>("Tutar (KDV hariç)", x => x.ToplamKurus, KolonTuru.Para)
          .Kolon<ToptanSiparis>("Risk", x => x.RiskUyari == "" ? "" : "onay gerekli", KolonTuru.Rozet,
              renk: x => x.RiskUyari != "" && x.Durum == ToptanSiparisDurumu.Alindi ? "#33EF5F57" : null)
          .Kolon<ToptanSiparis>("Durum", x => ToptanServisi.DurumAd(x.Durum), KolonTuru.Rozet);
        // Opening a row casts it back to ToptanSiparis, which works because the table is only
        // filled with Siparisler results.
        _t.Acildi += o => Ac((ToptanSiparis)o);
        // Only the new-order action needs write permission here; the other panels always open and
        // gate their own editing buttons.
        if (TYaz) Eylem("+ Sipariş", SiparisFormu, "BirincilDugme");
        Eylem("Fiyat listeleri", Listeler);
        Eylem("Bayiler", Bayiler);
        Eylem("Kampanyalar", Kampanyalar);
        Eylem("Bayi portalı", BayiPortali);
        Eylem("Kapananlar da", () => { _hepsi = !_hepsi; Yenile(); });
        Icerik(ListeDuzeni(_t, _ozet));
    }

    public override void Yenile()
    {
        var s = S;
        // The name map is refreshed before Doldur so the Bayi column can resolve ids for newly
        // added caris.
        _c = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var bekl = s.Bekleyenler();
        // Example: 3 pending orders, 2 of them with Gun above 7, gives "3 sipariş sevk bekliyor ·
        // kalan … · 2 sipariş 7 günü geçti"; the suffix is dropped when no order is older than 7
        // days.
        _ozet.Text = $"{bekl.Count} sipariş sevk bekliyor · kalan {Para.Yaz(bekl.Sum(x => x.KalanTutar))} (KDV hariç)" +
                     (bekl.Count(x => x.Gun > 7) > 0 ? $" · {bekl.Count(x => x.Gun > 7)} sipariş 7 günü geçti" : "");
        _t.Doldur(s.Siparisler(_hepsi));
    }

    /// <summary>
    /// Keyboard or toolbar "new" shortcut; it does nothing without write permission.
    /// </summary>
    public override void Yeni() { if (TYaz) SiparisFormu(); }

    /// <summary>Aktif ürünlerin seçim listesi (ad ve birim).</summary>
    private List<Secenek> Urunler()
        => Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
            .Select(x => new Secenek(x.Id, x.Ad + " (" + x.Birim + ")"))
            .ToList();

    /// <summary>
    /// Builds a form with one dealer choice and Satir product rows; only the first product and
    /// quantity are required, and manual price fields exist only with price permission.
    /// </summary>
    private void SiparisFormu()
    {
        var urunler = Urunler();
        var f = new Form()
            .Secim("cari", "Bayi", HizmetOrtak.Cariler(), zorunlu: true, aranabilir: true);
        for (var i = 1; i <= Satir; i++)
        {
            f.Secim($"u{i}", $"{i}. ürün", urunler, zorunlu: i == 1, aranabilir: true)
             .Miktar($"m{i}", $"{i}. miktar", zorunlu: i == 1);
            if (Fiyat) f.Para($"f{i}", $"{i}. elle fiyat (boş = liste)");
        }
        f.CokSatir("not", "Not");

        FormPaneli("Yeni bayi siparişi", f, () =>
        {
            // Rows are read in order 1 to Satir, and a row with no product selected is skipped
            // even if a quantity was typed.
            var satirlar = new List<SiparisSatir>();
            for (var i = 1; i <= Satir; i++)
            {
                var u = f.SeciliId($"u{i}");
                if (u == null) continue;
                // A null manual price means the list price is used; without price permission the
                // price is always null, so list pricing cannot be bypassed.
                satirlar.Add(new SiparisSatir(u.Value, f.Miktar($"m{i}"), Fiyat ? f.ParaBos($"f{i}") : null));
            }
            // The '!' assumes the required dealer field is filled.
            var sip = S.SiparisAl(f.SeciliId("cari")!.Value, satirlar, f.Metin("not"));
            // The order has already been created when a risk warning comes back; the dialog only
            // informs, and its result is ignored.
            if (sip.RiskUyari != "")
                Ui.Onayla("Risk limiti", sip.RiskUyari, "Tamam", false);
            Bildirim.Goster($"{sip.No} · {Para.Yaz(sip.ToplamKurus)} + KDV");
            return true;
        });
    }

    /// <summary>
    /// Builds the order detail panel from items and shipments loaded once at open time; the buttons
    /// offered depend on the order state and on write permission.
    /// </summary>
    private void Ac(ToptanSiparis s)
    {
        var sv = S;
        var kl = sv.Kalemler(s.Id);
        var yigin = Ui.Dikey(
            Ui.Metin($"{_c.GetValueOrDefault(s.CariId)} · {Tarih.Yaz(s.Tarih)} · {ToptanServisi.DurumAd(s.Durum)}",
                14, "Metin", FontWeights.SemiBold, sar: true));
        if (s.RiskUyari != "") yigin.Children.Add(Ui.Metin(s.RiskUyari, 12.5, "Metin", sar: true));
        if (s.Onaylayan != "") yigin.Children.Add(Ui.Metin("Onaylayan: " + s.Onaylayan, 12, "Metin3", sar: true));
        yigin.Children.Add(Ui.Metin("KALEMLER", 11, "Metin3", FontWeights.SemiBold, sar: true));
        // Example item line: "Vida · 10 × 12,50 − %5 · sevk 4"; the discount part appears only
        // when IskontoYuzde is above zero and uses at most two decimals.
        foreach (var k in kl)
            yigin.Children.Add(Ui.Metin($"{k.Ad} · {Miktar.Yaz(k.Miktar)} × {Para.Yaz(k.BirimFiyatKurus)}" +
                                        (k.IskontoYuzde > 0 ? $" − %{k.IskontoYuzde:0.##}" : "") +
                                        $" · sevk {Miktar.Yaz(k.SevkMiktar)}", 12.5, "Metin2", sar: true));
        var sev = sv.Sevkler(s.Id);
        if (sev.Count > 0)
        {
            yigin.Children.Add(Ui.Metin("SEVKLER", 11, "Metin3", FontWeights.SemiBold, sar: true));
            foreach (var v in sev)
                yigin.Children.Add(Ui.Metin($"{v.No} · {Tarih.Yaz(v.Tarih)} · fatura {Para.Yaz(v.TutarKurus)} · {v.Yapan}",
                    12, "Metin2", sar: true));
        }
        if (s.IptalNedeni != "") yigin.Children.Add(Ui.Metin(s.IptalNedeni, 12, "Metin3", sar: true));
        yigin.Children.Add(Ui.Metin("Toplam " + Para.Yaz(s.ToplamKurus) + " + KDV", 13, "Metin", FontWeights.SemiBold, sar: true));

        var dugmeler = new List<Button>();
        // Approval is offered only for orders still in the Alindi state.
        if (TYaz && s.Durum == ToptanSiparisDurumu.Alindi)
            dugmeler.Add(Ui.Dugme("Onayla", () => { S.Onayla(s.Id); PanelKapat(); Yenile(); }, "BirincilDugme"));
        // Shipping is possible after approval and again after a partial shipment, so one order can
        // be shipped in several steps.
        if (TYaz && s.Durum is ToptanSiparisDurumu.Onaylandi or ToptanSiparisDurumu.KismiSevk)
            dugmeler.Add(Ui.Dugme("Sevk et", () =>
            {
                var f = new Form().Tarih("t", "Sevk tarihi", O.Saat.Bugun, true);
                // Only items with quantity left get a field, prefilled with the remainder: Miktar
                // 10 and SevkMiktar 4 give a field with 6.
                foreach (var k in kl.Where(x => x.SevkMiktar < x.Miktar))
                    f.Miktar($"k{k.Id}", k.Ad + " (kalan " + Miktar.Yaz(k.Miktar - k.SevkMiktar) + ")", k.Miktar - k.SevkMiktar);
                FormPaneli("Sevk · " + s.No, f, () =>
                {
                    // The dictionary keys are item ids, and the entered quantities use the item
                    // list loaded when the panel opened, so the remainders reflect that moment.
                    var m = kl.Where(x => x.SevkMiktar < x.Miktar).ToDictionary(x => x.Id, x => f.Miktar($"k{x.Id}"));
                    // The service turns this shipment into one invoice; the returned record
                    // supplies the shipment number and invoice amount for the notice.
                    var ss = S.Sevk(s.Id, m, f.TarihZorunlu("t"));
                    Bildirim.Goster($"{ss.No} · fatura {Para.Yaz(ss.TutarKurus)}");
                    PanelKapat();
                    return true;
                }, "Sevk et ve faturala");
            }, "BirincilDugme"));
        // Cancelling is offered in every open state. For a partly shipped order the button reads
        // "Kalanı kapat" but calls the same Iptal.
        if (TYaz && s.Durum is ToptanSiparisDurumu.Alindi or ToptanSiparisDurumu.Onaylandi or ToptanSiparisDurumu.KismiSevk)
            dugmeler.Add(Ui.Dugme(s.Durum == ToptanSiparisDurumu.KismiSevk ? "Kalanı kapat" : "İptal", () =>
            {
                var n = Ui.Sor("Sipariş", "Neden:");
                // A blank or cancelled reason prompt leaves the order untouched.
                if (string.IsNullOrWhiteSpace(n)) return;
                S.Iptal(s.Id, n);
                PanelKapat();
                Yenile();
            }));
        PanelGenislik = 640;
        // The export button needs the export permission; the document is built only when the
        // button is used, via the lambda passed to BelgeAktar.
        if (Var("disa.aktar"))
            dugmeler.Add(Ui.Dugme("Sipariş formu…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).BayiSiparisFormu(s.Id), "Bayi siparişi " + s.No)));
        PanelAc(s.No, new ScrollViewer { Content = yigin, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, dugmeler.ToArray());
    }

    #region Fiyat listeleri

    /// <summary>
    /// Shows each price list with its quantity tiers; the save callbacks call Listeler again so the
    /// panel reopens with fresh data.
    /// </summary>
    private void Listeler()
    {
        var ll = S.Listeler();
        var urunAd = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var yigin = Ui.Dikey();
        foreach (var l in ll)
        {
            yigin.Children.Add(Ui.Metin(l.Ad + (l.Aktif ? "" : " (pasif)"), 13.5, "Metin", FontWeights.SemiBold, sar: true));
            // Tier line example: "Vida · 50+ · 9,90 + KDV" means this price applies from 50 units
            // upward.
            foreach (var k2 in S.ListeKalemleri(l.Id))
                yigin.Children.Add(Ui.Metin($"{urunAd.GetValueOrDefault(k2.UrunId)} · {Miktar.Yaz(k2.MinMiktar)}+ · {Para.Yaz(k2.FiyatKurus)} + KDV",
                    12, "Metin2", sar: true));
        }
        // With no list, only a message is shown and the "Fiyat yaz" button is not added.
        if (ll.Count == 0) yigin.Children.Add(Ui.Metin("Henüz fiyat listesi yok.", 12, "Metin3", sar: true));

        var d = new List<Button>();
        if (Fiyat)
        {
            d.Add(Ui.Dugme("+ Liste", () =>
            {
                var f = new Form().Metin("ad", "Liste adı", "", zorunlu: true);
                // After saving, Listeler reopens the panel itself, so the callback returns false.
                FormPaneli("Yeni fiyat listesi", f, () => { S.ListeKaydet(new FiyatListesi { Ad = f.Metin("ad") }); Listeler(); return false; });
            }));
            if (ll.Count > 0)
                d.Add(Ui.Dugme("Fiyat yaz", () =>
                {
                    // Default tier start, so a plain price entry covers every quantity from 1.
                    const int min = 1;
                    var f = new Form()
                        .Secim("l", "Liste", ll.Select(x => new Secenek(x.Id, x.Ad)).ToList(), ll[0].Id, true, false, "", false, false)
                        .Secim("u", "Ürün", Urunler(), zorunlu: true, aranabilir: true)
                        .Miktar("min", "Bu miktardan itibaren (kademe)", min, zorunlu: true)
                        .Para("f", "Birim fiyat (KDV hariç; 0 = kademeyi sil)", zorunlu: true);
                    FormPaneli("Liste fiyatı", f, () =>
                    {
                        // Argument order is list, product, price, then tier minimum.
                        S.FiyatYaz(f.SeciliId("l")!.Value, f.SeciliId("u")!.Value, f.Para("f"), f.Miktar("min"));
                        Bildirim.Goster("Fiyat yazıldı.");
                        Listeler();
                        return false;
                    });
                }, "BirincilDugme"));
        }
        PanelGenislik = 640;
        PanelAc("Fiyat listeleri", new ScrollViewer { Content = yigin, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, d.ToArray());
    }

    #endregion

    #region Bayiler

    /// <summary>
    /// Table of dealer terms, with list names resolved from a map built once; rows can be edited
    /// and added only with price permission.
    /// </summary>
    private void Bayiler()
    {
        var ll = S.Listeler().ToDictionary(x => x.Id, x => x.Ad);
        var t = new Tablo()
            .Kolon<BayiKosul>("Bayi", x => _c.GetValueOrDefault(x.CariId, ""), KolonTuru.Metin, 1.6)
            .Kolon<BayiKosul>("Bölge", x => x.Bolge, KolonTuru.Metin)
            .Kolon<BayiKosul>("Liste", x => x.ListeId is int v ? ll.GetValueOrDefault(v, "") : "", KolonTuru.Metin)
            .Kolon<BayiKosul>("İskonto %", x => x.IskontoYuzde, KolonTuru.Miktar)
            .Kolon<BayiKosul>("Vade (gün)", x => x.VadeGun, KolonTuru.Sayi);
        t.Doldur(S.Bayiler());
        if (Fiyat) t.Acildi += o => BayiFormu((BayiKosul)o, ll);
        var d = new List<Button>();
        if (Fiyat) d.Add(Ui.Dugme("+ Bayi", () => BayiFormu(new BayiKosul(), ll), "BirincilDugme"));
        PanelGenislik = 760;
        PanelAc("Bayi koşulları", t.Grid, d.ToArray());
    }

    #endregion

    #region Bayi portalı

    /// <summary>Açık firmanın bayi portalı servisi; firma ya da oturum jetonu yoksa iş kuralı hatası verir.</summary>
    private static BayiPortalServisi BP()
    {
        // Requires an open firm; without one the call throws a business-rule error before anything
        // is shown.
        var fid = U.Firma?.FirmaId
                  ?? throw new IsKuraliHatasi("Önce bir firma açın.");
        // The token is checked once here, but the lambda below reads it again on every server
        // call, so a later token change is picked up.
        if (U.Depo.JetonOku(fid) == null)
            throw new IsKuraliHatasi("Bayi portalı için bu firmaya internete bağlıyken (MIVODOR hesabıyla) giriş yapılmış olmalı.");
        var sunucu = new MerkezBayi(U.Merkez.Taban, () => U.Depo.JetonOku(fid), U.Depo.CihazId());
        return new BayiPortalServisi(Db, U.O, sunucu);
    }

    /// <summary>Bayi portalı işlemini tek seferde: arka plan çalışırken yeni bir işlem açılmaz (çifte yayın/çıktı önlemi).</summary>
    private void BayiIs(Func<Task> is_)
    {
        if (_bayiIslem)
        {
            Bildirim.Goster("Önceki bayi portalı işlemi sürüyor…");
            return;
        }
        // The flag is set before the task starts, so a second click during the run is rejected at
        // the check above.
        _bayiIslem = true;
        Ui.GuvenliAsync(async () =>
        {
            try { await is_(); }
            finally { _bayiIslem = false; }
        });
    }

    /// <summary>Verilen işi dispatcher kuyruğuna erteler.</summary>
    private void Sonra(Action a) => Dispatcher.BeginInvoke(a);

    /// <summary>
    /// BP() runs synchronously, so a missing firm or token fails before the loading panel opens;
    /// the loading panel is then replaced by the result or by the offline view.
    /// </summary>
    private void BayiPortali()
    {
        var bp = BP();
        PanelGenislik = 980;
        PanelAc("Bayi portalı", Ui.Metin("Portal bilgileri alınıyor…", 13, "Metin2", sar: true));
        BayiIs(async () =>
        {
            ByDurum d; List<ByHesap> h;
            // A successful summary fetch records the time so the connection line in the panel can
            // report it.
            try { (d, h) = await bp.OzetAsync(); BayiBaglantiDurumu.Basarili(DateTime.Now); }
            catch (BaglantiHatasi e)
            {
                BayiBaglantiDurumu.Basarisiz(DateTime.Now, e.Message);
                // The offline view still lists cancel requests from local data and offers a retry
                // that calls BayiPortali again.
                PanelAc("Bayi portalı", Ui.Dikey(
                    Ui.Metin("Bayi portalına şu an bağlanılamıyor.", 14, "Metin", FontWeights.SemiBold, sar: true),
                    Ui.Metin(BayiBaglantiDurumu.Metin(), 12.5, "Metin2", sar: true),
                    Ui.Metin("Program normal çalışmaya devam eder; gelen siparişler bağlantı gelince kendiliğinden alınır. Bekleyen iptal talepleri aşağıda (bu bilgisayardaki son bilgiyle):",
                        12, "Metin3", sar: true),
                    Ui.Bosluk(6),
                    IptalTablosu(bp)),
                    Ui.Dugme("Yeniden dene", BayiPortali, "BirincilDugme"));
                return;
            }
            BayiPaneliCiz(bp, d, h);
        });
    }

    private void BayiPaneliCiz(BayiPortalServisi bp, ByDurum d, List<ByHesap> h)
    {
        // Uses its own name map, with the account's portal name as the fallback for caris not
        // found locally.
        var bayiAd = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // One timestamp is captured so the status text, the colour and the expired-invite count
        // all judge expiry at the same moment.
        var simdi = DateTime.Now;
        // Status order: a closed account wins, then a not-yet-set-up account is either expired or
        // waiting for its invite, and only set-up open accounts show "Aktif".
        string HesapDurum(ByHesap x)
            => x.Aktif == 0 ? "Kapalı"
               : x.Kuruldu != 1 ? (BayiPortalServisi.DavetSuresiDoldu(x, simdi) ? "Davetin süresi doldu" : "Davet bekliyor")
               : "Aktif";
        var t = new Tablo()
            .Kolon<ByHesap>("Bayi", x => bayiAd.GetValueOrDefault(x.Cari, x.Ad), KolonTuru.Metin, 1.5)
            .Kolon<ByHesap>("E-posta", x => x.Eposta, KolonTuru.Metin, 1.4)
            .Kolon<ByHesap>("Yetki", x => x.Yetki == "siparis" ? "Sipariş verir" : "Yalnız görür", KolonTuru.Metin)
            .Kolon<ByHesap>("Stok miktarı", x => x.StokGoster == 1 ? "Görür" : "", KolonTuru.Metin)
            .Kolon<ByHesap>("Durum", x => HesapDurum(x), KolonTuru.Rozet, 1.1,
                renk: x => x.Aktif == 0 ? "#33EF5F57"
                            : BayiPortalServisi.DavetSuresiDoldu(x, simdi) ? "#33EF5F57"
                            : x.Kuruldu != 1 ? "#33F5A524" : null)
            .Kolon<ByHesap>("Davet geçerliliği",
                x => x.Kuruldu != 1 && x.DavetBitis > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(x.DavetBitis).LocalDateTime.ToString("dd.MM.yyyy HH:mm") : "", KolonTuru.Metin)
            .Kolon<ByHesap>("Son giriş", x => x.SonGiris <= 0 ? "" : DateTimeOffset.FromUnixTimeMilliseconds(x.SonGiris).LocalDateTime.ToString("dd.MM.yyyy HH:mm"), KolonTuru.Metin);
        t.Doldur(h);
        t.Grid.MaxHeight = 300;
        // Clicking an account opens the edit form only with price permission.
        if (Fiyat) t.Acildi += o => BayiHesapFormu((ByHesap)o);

        var kategoriler = bp.Kategoriler();
        var aralik = BayiPortalServisi.Aralik(Db);
        var okunmamis = Db.Bildirimler.Count(x => !x.Okundu && x.Tur == "bayi");
        // First requires the stored cancel stage to be in IptalAsamalari; an unknown value throws
        // InvalidOperationException.
        var iptalAd = BayiPortalServisi.IptalAsamalari.First(x => x.Item1 == bp.IptalAsama()).Item2;
        // Counts only open accounts with expired invites; a positive count adds the warning line
        // below.
        var davetuzun = h.Count(x => x.Aktif == 1 && BayiPortalServisi.DavetSuresiDoldu(x, simdi));
        var yigin = Ui.Dikey(
            Ui.Metin($"Portal adresi: {d.Adres}", 13, "Metin", FontWeights.SemiBold, sar: true),
            Ui.Metin($"Bağlantı: {BayiBaglantiDurumu.Metin()}", 12.5, BayiBaglantiDurumu.Bagli ? "Metin2" : "Uyari", sar: true),
            Ui.Metin((d.Surum > 0
                ? $"Son yayın {DateTimeOffset.FromUnixTimeMilliseconds(d.YayinAt).LocalDateTime:dd.MM.yyyy HH:mm} · {d.Urun} ürün"
                : "Katalog henüz yayınlanmadı")
              + $" · {d.Hesap} bayi hesabı · {d.Bekleyen} gelen sipariş bekliyor · okunmamış bayi bildirimi: {okunmamis}"
              + $" · portal kategorileri: {(kategoriler.Count == 0 ? "satışa uygun bütün ürünler" : string.Join(", ", kategoriler))}", 12.5, "Metin2", sar: true),
            Ui.Metin("Otomatik kontrol: " + (aralik == 0 ? "kapalı (yalnız düğmeyle)" : $"{aralik} saniyede bir, program açıkken arka planda") + " · bayi iptal talebi: " + iptalAd, 12.5, "Metin2", sar: true),
            davetuzun > 0
                ? Ui.Metin($"{davetuzun} bayinin davet bağlantısının süresi doldu: hesabı açıp “Yeni davet bağlantısı oluştur”u işaretleyin (eski bağlantı çalışmaz).", 12.5, "Uyari", sar: true)
                : Ui.Bosluk(0),
            Ui.Metin("Fiyatlar bu programdaki bayi koşulu, fiyat listesi ve kampanyalarla hesaplanıp yayınlanır; fiyat ya da stok değişince yeniden yayınlayın. Gelen sipariş aynı kurallarla toptan siparişi olarak açılır (risk limiti ve onay geçerli). Davet bağlantısını bayiye siz iletin.",
                12, "Metin3", sar: true),
            Ui.Bosluk(6),
            t.Grid,
            Ui.Bosluk(10),
            Ui.Metin("İptal talepleri", 13.5, "Metin", FontWeights.SemiBold, sar: true),
            IptalTablosu(bp));

        var dugmeler = new List<Button>();
        if (Fiyat)
        {
            // BP() is called again inside the task so the firm and token are rechecked at click
            // time; Sonra queues a reopen of the portal panel to show the new publish data.
            dugmeler.Add(Ui.Dugme("Kataloğu yayınla", () => BayiIs(async () =>
            {
                var o = await BP().YayinlaAsync();
                Bildirim.Goster($"Katalog yayınlandı: {o.Urun} ürün, {o.Bayi} bayi.");
                Sonra(BayiPortali);
            }), "BirincilDugme"));
            // Passing null means a new account; BayiHesapFormu checks for null throughout.
            dugmeler.Add(Ui.Dugme("+ Bayi hesabı", () => BayiHesapFormu(null!)));
            dugmeler.Add(Ui.Dugme("Portal ayarları…", BayiAyarlari));
        }
        if (TYaz)
            dugmeler.Add(Ui.Dugme("Şimdi kontrol et", () => BayiIs(async () =>
            {
                // Passing true asks for the check now; a null result means another check is
                // already running.
                var o = await U.BayiKontrol(true);
                if (o == null) { Bildirim.Goster("Kontrol zaten sürüyor; birazdan yeniden deneyin."); return; }
                Yenile();
                // Example: Yeni 2, Reddedilen 1, DurumGuncellenen 0 gives "2 yeni sipariş açıldı,
                // 1 açılamadı (bayiye bildirildi)."
                var ozet = $"{o.Yeni} yeni sipariş açıldı"
                           + (o.Reddedilen > 0 ? $", {o.Reddedilen} açılamadı (bayiye bildirildi)" : "")
                           + (o.DurumGuncellenen > 0 ? $", {o.DurumGuncellenen} durum portala yazıldı" : "") + ".";
                // When there are notes, at most the first 20 are shown in a dialog; otherwise a
                // short notice is enough.
                if (o.Notlar.Count > 0) Ui.Onayla("Bayi siparişleri", ozet + "\n\n" + string.Join("\n", o.Notlar.Take(20)), "Tamam", false);
                else Bildirim.Goster(ozet);
                Sonra(BayiPortali);
            })));
        dugmeler.Add(Ui.Dugme("Sunucu kayıtları", BayiKayitlari));

        PanelGenislik = 980;
        PanelAc("Bayi portalı", yigin, dugmeler.ToArray());
    }

    /// <summary>
    /// Returns a message when there are no open cancel requests, otherwise a table of (portal
    /// record, order) pairs; deciding needs write permission.
    /// </summary>
    private UIElement IptalTablosu(BayiPortalServisi bp)
    {
        var liste = bp.IptalTalepleri();
        if (liste.Count == 0) return Ui.Metin("Açık iptal talebi yok.", 12.5, "Metin3", sar: true);
        var bayiAd = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var t = new Tablo()
            .Kolon<(BayiPortalSiparis Portal, ToptanSiparis Siparis)>("Sipariş", x => x.Siparis.No, KolonTuru.Metin)
            .Kolon<(BayiPortalSiparis Portal, ToptanSiparis Siparis)>("Bayi", x => bayiAd.GetValueOrDefault(x.Portal.CariId, ""), KolonTuru.Metin, 1.4)
            .Kolon<(BayiPortalSiparis Portal, ToptanSiparis Siparis)>("Durum", x => ToptanServisi.DurumAd(x.Siparis.Durum), KolonTuru.Rozet)
            .Kolon<(BayiPortalSiparis Portal, ToptanSiparis Siparis)>("Neden", x => x.Portal.IptalTalep, KolonTuru.Metin, 2)
            .Kolon<(BayiPortalSiparis Portal, ToptanSiparis Siparis)>("Talep zamanı",
                x => x.Portal.IptalTalepAt <= 0 ? "" : DateTimeOffset.FromUnixTimeMilliseconds(x.Portal.IptalTalepAt).LocalDateTime.ToString("dd.MM.yyyy HH:mm"), KolonTuru.Metin);
        // Rows go in as objects, and Acildi casts each one back to the same named tuple type.
        t.Doldur(liste.Cast<object>().ToList());
        t.Grid.MaxHeight = 220;
        if (TYaz) t.Acildi += o => IptalKarari(((BayiPortalSiparis Portal, ToptanSiparis Siparis))o);
        return Ui.Dikey(
            Ui.Metin("Karar sizde: kabul ederseniz sipariş iptal edilir (kısmen sevk edildiyse kalan kapatılır); reddederseniz sipariş sürer ve notunuz bayiye görünür. Bayi onaylanmış siparişi kendisi silemez.",
                12, "Metin3", sar: true),
            t.Grid);
    }

    /// <summary>Bayinin iptal talebine kabul / ret kararı; sonuç bayi portalına bildirilir.</summary>
    private void IptalKarari((BayiPortalSiparis Portal, ToptanSiparis Siparis) x)
    {
        // The decision defaults to accepting the cancellation.
        var f = new Form()
            .Secim("karar", "Karar", new List<Secenek> { new("kabul", "İptali kabul et"), new("red", "Reddet (sipariş sürer)") },
                "kabul", true, false, "", false, false)
            .CokSatir("not", "Not (redde zorunlu; bayi görür)");
        FormPaneli("İptal talebi · " + x.Siparis.No, f, () =>
        {
            var kabul = f.SeciliMetin("karar") == "kabul";
            var not = f.Metin("not");
            // Accepting asks for a second confirmation; declining it returns false and keeps the
            // form open.
            if (kabul && !Ui.Onayla("İptali kabul et", x.Siparis.No + " iptal edilecek. Bu işlem geri alınamaz.",
                        "İptal et", true))
                return false;
            // The decision runs through BayiIs, and the panel is closed and refreshed only after
            // the portal call finishes or fails.
            BayiIs(async () =>
            {
                try { await BP().IptalTalebiKarar(x.Portal.PortalId, kabul, not); Bildirim.Goster(kabul ? "Sipariş iptal edildi; bayiye bildirildi." : "Talep reddedildi; bayiye bildirildi."); }
                catch (BaglantiHatasi) { Bildirim.Goster(kabul ? "Sipariş iptal edildi; bayi portalına bağlantı gelince bildirilecek." : "Portala ulaşılamadı; ret kaydedilmedi, bağlantı gelince yeniden karar verin.", BildirimTuru.Uyari); }
                PanelKapat();
                Yenile();
                Sonra(BayiPortali);
            });
            // Returns false because the async work closes the panel itself.
            return false;
        }, "Kararı uygula");
    }

    /// <summary>
    /// Portal settings: the fields are prefilled from the current category, cancel-stage and
    /// interval values.
    /// </summary>
    private void BayiAyarlari()
    {
        var bp = BP();
        var f = new Form()
            .CokSatir("k", "Portal kategorileri (virgülle; boş = satışa uygun bütün ürünler)", string.Join(", ", bp.Kategoriler()))
            .Secim("iptal", "Bayi iptal talebini en son hangi aşamada gönderebilir",
                BayiPortalServisi.IptalAsamalari.Select(x => new Secenek(x.Item1, x.Item2)).ToList(), bp.IptalAsama(),
                true, false, "", false, true)
            .Sayi("aralik", "Otomatik sipariş kontrolü (saniye; 0 = kapalı, 30–3600)",
                BayiPortalServisi.Aralik(Db), false, "varsayılan 60");
        FormPaneli("Bayi portalı ayarları", f, () =>
        {
            // The comma split passes raw parts, including any spaces or empty entries, on to
            // KategorilerYaz.
            bp.KategorilerYaz(f.Metin("k").Split(','));
            bp.IptalAsamaYaz(f.SeciliMetin("iptal"));
            // The interval is saved only with write permission; an empty field stores 60.
            if (TYaz) bp.AralikYaz(f.Sayi("aralik") ?? 60);
            Bildirim.Goster("Kaydedildi. Kategori ve iptal aşaması bir sonraki katalog yayınında bayiye yansır.");
            // Reopening is queued so the portal panel is drawn after this form panel has been
            // handled.
            Dispatcher.BeginInvoke(BayiPortali);
            return true;
        });
    }

    /// <summary>
    /// Shows a loading panel, fetches the server log in the background, then replaces the panel
    /// with the table.
    /// </summary>
    private void BayiKayitlari()
    {
        var bp = BP();
        PanelGenislik = 980;
        PanelAc("Bayi portalı · sunucu kayıtları", Ui.Metin("Alınıyor…", 13, "Metin2", sar: true));
        BayiIs(async () =>
        {
            var giris = await bp.KayitlarAsync();
            var bayiAd = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
            string Kim(ByKayit x)
            {
                // Actors of the form "bayi:<number>" become a dealer name, e.g. "bayi:42" gives
                // "Bayi · <name>" or "Bayi · #42" when the cari is unknown; any other value is
                // shown as is.
                if (!x.Kim.StartsWith("bayi:") || !int.TryParse(x.Kim[5..], out var c)) return x.Kim;
                return "Bayi · " + bayiAd.GetValueOrDefault(c, "#" + c);
            }
            var t = new Tablo()
                .Kolon<ByKayit>("Zaman", x => DateTimeOffset.FromUnixTimeMilliseconds(x.At).LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss"), KolonTuru.Metin, 1.1)
                .Kolon<ByKayit>("Kim", x => Kim(x), KolonTuru.Metin, 1.3)
                .Kolon<ByKayit>("İşlem", x => x.Olay, KolonTuru.Metin)
                .Kolon<ByKayit>("Sonuç / ayrıntı", x => x.Ayrinti, KolonTuru.Metin, 2.4);
            t.Doldur(giris);
            t.Grid.MaxHeight = 520;
            PanelAc("Bayi portalı · sunucu kayıtları",
                Ui.Dikey(Ui.Metin("Son 300 işlem: katalog yayını, hesap ve yetki değişiklikleri, bayi girişleri (başarılı / hatalı), siparişler, iptaller, sahiplenme ve durum değişiklikleri. Şifre, davet bağlantısı ve IP adresi kaydedilmez. Bu bilgisayardaki işlemler ayrıca Ayarlar › İşlem kayıtları'nda.",
                         12, "Metin3", sar: true), Ui.Bosluk(6), t.Grid),
                Ui.Dugme("Bayi portalına dön", BayiPortali));
        });
    }

    /// <summary>
    /// A null h means a new account; otherwise the form is prefilled from h.
    /// </summary>
    private void BayiHesapFormu(ByHesap h)
    {
        // Only caris that have a dealer term can be chosen for a portal account.
        var bayiler = S.Bayiler().Select(b => b.CariId).ToHashSet();
        var adaylar = HizmetOrtak.Cariler().Where(x => x.Deger is int c && bayiler.Contains(c)).ToList();
        // An expired invite makes the new-link option default to checked.
        var davetuzun = h != null && BayiPortalServisi.DavetSuresiDoldu(h, DateTime.Now);
        var f = new Form()
            .Secim("cari", "Bayi", adaylar, h?.Cari, zorunlu: true, aranabilir: true, ipucu: "yalnız bayi koşulu tanımlı cariler")
            .Metin("eposta", "Bayinin e-postası", h?.Eposta ?? "", zorunlu: true)
            .Onay("siparis", "Sipariş verebilir (kapalıysa yalnız görür)", h == null || h.Yetki == "siparis")
            .Onay("stok", "Stok miktarını görebilir (kapalıysa yalnız var / az / yok)", h?.StokGoster == 1)
            .Onay("aktif", "Hesap açık (kapatınca bayinin oturumu hemen kapanır; yeniden açınca şifresiyle girer)", h == null || h.Aktif == 1);
        // The new-invite option exists only for existing accounts; for a new account dv below is
        // always false.
        if (h != null)
            f.Onay("davet", davetuzun ? "Yeni davet bağlantısı oluştur (eskisinin süresi doldu)"
                                       : "Yeni davet bağlantısı oluştur (şifresini unuttuysa; eski bağlantı geçersiz olur)",
                davetuzun);
        FormPaneli(h == null ? "Yeni bayi hesabı" : "Bayi hesabı", f, () =>
        {
            var cari = f.SeciliId("cari")!.Value;
            var ep = f.Metin("eposta");
            var sp = f.Onay("siparis");
            var stk = f.Onay("stok");
            var akt = f.Onay("aktif");
            // Values are read into locals before the async work starts.
            var dv = h != null && f.Onay("davet");
            BayiIs(async () =>
            {
                var bag = await BP().HesapKaydetAsync(cari, ep, sp, stk, akt, dv);
                PanelKapat();
                if (bag != null)
                {
                    // A clipboard failure is ignored, and the link is still shown in the dialog
                    // below.
                    try { System.Windows.Clipboard.SetText(bag); } catch { }
                    Ui.Onayla("Davet bağlantısı", "Bağlantı panoya kopyalandı. Bayiye kendiniz iletin (e-posta / mesaj); 7 gün geçerli, tek kullanımlık. Bu bağlantı bir daha gösterilmez:\n\n" + bag, "Tamam", false);
                }
                else Bildirim.Goster("Bayi hesabı kaydedildi.");
                Sonra(BayiPortali);
            });
            // Returns false because the async work closes the panel and reopens the portal.
            return false;
        });
    }

    #endregion

    #region Kampanyalar

    /// <summary>
    /// Campaign table. Scope shows the product if set, otherwise the category, otherwise all
    /// products; status checks inactive, then ended, then not started, then current.
    /// </summary>
    private void Kampanyalar()
    {
        var urun = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var t = new Tablo()
            .Kolon<ToptanKampanya>("Kampanya", x => x.Ad, KolonTuru.Metin, 1.4)
            .Kolon<ToptanKampanya>("Kapsam", x => x.UrunId is int v ? urun.GetValueOrDefault(v, "") : x.Kategori != "" ? "Kategori: " + x.Kategori : "Bütün ürünler", KolonTuru.Metin, 1.4)
            .Kolon<ToptanKampanya>("Bölge", x => x.Bolge == "" ? "Hepsi" : x.Bolge, KolonTuru.Metin)
            .Kolon<ToptanKampanya>("En az", x => x.MinMiktar, KolonTuru.Miktar)
            .Kolon<ToptanKampanya>("Ek iskonto %", x => x.EkIskontoYuzde, KolonTuru.Miktar)
            .Kolon<ToptanKampanya>("Başlangıç", x => x.Baslangic, KolonTuru.Tarih)
            .Kolon<ToptanKampanya>("Bitiş", x => x.Bitis, KolonTuru.Tarih)
            .Kolon<ToptanKampanya>("Durum", x => !x.Aktif ? "Kapalı" : x.Bitis < Bugun ? "Bitti" : x.Baslangic > Bugun ? "Başlamadı" : "Geçerli", KolonTuru.Rozet);
        t.Doldur(S.Kampanyalar());
        t.Grid.MaxHeight = 440;
        if (Fiyat) t.Acildi += o => KampanyaFormu((ToptanKampanya)o);
        PanelGenislik = 900;
        PanelAc("Toptan kampanyalar", Ui.Dikey(
                Ui.Metin("Geçerli kampanyanın ek iskontosu siparişte bayi iskontosunun üstüne zincirleme eklenir (%10 bayi + %5 kampanya = %14,5). Bölge, bayi koşulundaki bölgeyle eşleşir; boş = bütün bayiler.",
                    12, "Metin3", sar: true),
                Ui.Bosluk(6), t.Grid),
            Fiyat ? new[] { Ui.Dugme("+ Kampanya", () => KampanyaFormu(new ToptanKampanya { Baslangic = Bugun, Bitis = Bugun.AddDays(30) }), "BirincilDugme") } : Array.Empty<Button>());
    }

    private void KampanyaFormu(ToptanKampanya k)
    {
        // Only active products can be chosen, so a campaign whose product has since been
        // deactivated opens with no product selected.
        var urunAd = Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
            .Select(x => new Secenek(x.Id, x.Ad)).ToList();
        var f = new Form()
            .Metin("ad", "Kampanya adı", k.Ad, zorunlu: true)
            .Secim("urun", "Ürün (boş = kategori / bütün ürünler)", urunAd, k.UrunId, aranabilir: true)
            .Metin("kat", "Kategori (ürün seçilmezse)", k.Kategori)
            .Metin("bolge", "Bayi bölgesi (boş = hepsi)", k.Bolge)
            .Miktar("min", "En az miktar", k.MinMiktar == 0 ? null : k.MinMiktar)
            .Miktar("isk", "Ek iskonto %", k.EkIskontoYuzde == 0 ? null : k.EkIskontoYuzde, zorunlu: true)
            .Tarih("bas", "Başlangıç", k.Baslangic, false)
            .Tarih("bit", "Bitiş", k.Bitis, false)
            .Onay("aktif", "Aktif", k.Id == 0 || k.Aktif);
        FormPaneli(k.Id == 0 ? "Yeni kampanya" : k.Ad, f, () =>
        {
            // Keeping Id means an edited campaign keeps its id, while a new one goes in with Id 0.
            S.KampanyaKaydet(new ToptanKampanya
            {
                Id = k.Id, Ad = f.Metin("ad"), UrunId = f.SeciliId("urun"), Kategori = f.Metin("kat"),
                Bolge = f.Metin("bolge"), MinMiktar = f.Miktar("min"), EkIskontoYuzde = f.Miktar("isk"),
                Baslangic = f.TarihZorunlu("bas"), Bitis = f.TarihZorunlu("bit"), Aktif = f.Onay("aktif")
            });
            Bildirim.Goster("Kampanya kaydedildi.");
            // Reopens the campaign list after this form has been handled so the saved row appears.
            Dispatcher.BeginInvoke(Kampanyalar);
            return true;
        });
    }

    /// <summary>
    /// Edits or creates a dealer term; CariId 0 marks a new term and opens with no dealer selected.
    /// </summary>
    private void BayiFormu(BayiKosul b, Dictionary<int, string> ll)
    {
        var f = new Form()
            .Secim("cari", "Bayi (cari)", HizmetOrtak.Cariler(), b.CariId == 0 ? null : b.CariId, zorunlu: true, aranabilir: true)
            .Secim("liste", "Fiyat listesi", ll.Select(x => new Secenek(x.Key, x.Value)).ToList(), b.ListeId, false, true, "", false, false)
            .Miktar("isk", "İskonto %", b.IskontoYuzde)
            .Sayi("vade", "Vade (gün)", b.VadeGun)
            .Metin("bolge", "Bölge", b.Bolge)
            .CokSatir("adres", "Sevk adresi", b.SevkAdresi);
        FormPaneli("Bayi koşulu", f, () =>
        {
            // An empty due-day field is stored as 0.
            S.BayiYaz(new BayiKosul
            {
                CariId = f.SeciliId("cari")!.Value, ListeId = f.SeciliId("liste"),
                IskontoYuzde = f.Miktar("isk"), VadeGun = f.Sayi("vade") ?? 0,
                Bolge = f.Metin("bolge"), SevkAdresi = f.Metin("adres")
            });
            Bildirim.Goster("Bayi koşulu kaydedildi.");
            return true;
        });
    }

    #endregion
}
