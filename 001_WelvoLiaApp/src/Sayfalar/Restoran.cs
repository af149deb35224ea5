/*
 * Three restaurant screens built on Sayfa: a kitchen queue, a menu and table editor with recipes,
 * and a day-end report. Each page builds its layout in Kur and reloads its data in Yenile,
 * creating a fresh AdisyonServisi over the shared Db and O for each load or save. Edits are gated
 * by Yazabilir before a form opens or a kitchen state moves. The kitchen list also reloads every
 * 20 seconds while the page is visible.
 */
using WelvoLia.Core.Ortak; using WelvoLia.Core.Veri; using WelvoLia.Core.Servisler;
using WelvoLia.App.Arayuz;
using Microsoft.EntityFrameworkCore;
using System.Windows; using System.Windows.Controls; using System.Windows.Threading;

namespace WelvoLia.App.Sayfalar;

// Mutfak ekranı: siparişler geliş sırasıyla; 10 ve 20 dakikayı aşanlar renklenir.
// Satıra çift tık: kalem bir sonraki duruma geçer.
public sealed class MutfakSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private DispatcherTimer? _yenileZamanlayici;
    public MutfakSayfasi() : base("Mutfak", "Hazırlanacak siparişler, geliş sırasıyla. Satıra çift tıklayınca bir sonraki duruma geçer (Bekliyor → Hazırlanıyor → Hazır → Servis). 20 saniyede bir yenilenir.") { }

    protected override void Kur()
    {
        // Row age drives the cell color: 25 minutes gets the first string, 12 minutes the second,
        // and anything under 10 gets null, meaning no highlight.
        _t.Kolon<MutfakSatir>("Dk", x => x.Dakika, KolonTuru.Sayi, 0.4,
            x => x.Dakika >= 20 ? "#33EF5F57" : x.Dakika >= 10 ? "#33FFC83D" : null);
        _t.Kolon<MutfakSatir>("Yer", x => x.Yer, KolonTuru.Metin, 1.2)
          .Kolon<MutfakSatir>("Ürün", x => x.Kalem.Miktar.ToString("0.##") + " × " + x.Kalem.Ad, KolonTuru.Metin, 2)
          .Kolon<MutfakSatir>("Not", x => x.Kalem.Not, KolonTuru.Metin, 1.6)
          .Kolon<MutfakSatir>("Durum", x => AdisyonServisi.MutfakAd(x.Kalem.Mutfak), KolonTuru.Rozet, 1,
            x => x.Kalem.Mutfak == MutfakDurumu.Hazir ? "#3322C55E" : x.Kalem.Mutfak == MutfakDurumu.Hazirlaniyor ? "#333B82F6" : null)
          .Kolon<MutfakSatir>("Adisyon", x => x.Adisyon, KolonTuru.Metin, 0.8);
        // A double-click moves the item to the next MutfakDurumu value by adding 1 to the enum,
        // for example Hazirlaniyor becomes the member declared after it. The list reloads at once
        // so the change shows without waiting for the timer.
        _t.Acildi += o => { var s = (MutfakSatir)o; if (Yazabilir("adisyon", "adisyon.yaz")) { new AdisyonServisi(Db, O).MutfakDurumYaz(s.Kalem.Id, s.Kalem.Mutfak + 1); Yenile(); } };
        Icerik(ListeDuzeni(_t));
        _yenileZamanlayici = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // The visibility check skips the database query while the page is hidden but still loaded.
        _yenileZamanlayici.Tick += (_, _) => { if (IsVisible) Ui.Guvenli(Yenile); };
        _yenileZamanlayici.Start();
        // Stopping on Unloaded keeps the timer from firing for a page that has left the visual
        // tree.
        Unloaded += (_, _) => _yenileZamanlayici?.Stop();
    }
    public override void Yenile()
    {
        _t.Doldur(new AdisyonServisi(Db, O).MutfakListesi());
    }
}

// Menü ürünü, reçete ve masalar.
public sealed class MenuSayfasi : Sayfa
{
    /// <summary>
    /// _t lists menu items with their cost, and _m lists tables.
    /// </summary>
    private readonly Tablo _t = new(), _m = new();
    public MenuSayfasi() : base("Menü, reçete ve masalar", "Satış fiyatları KDV dahildir. Reçete: bir porsiyonun malzemeleri (stok biriminde); adisyon kapanınca malzemeler stoktan düşer. Maliyet stok ortalama maliyetinden hesaplanır.") { }
    /// <summary>
    /// Each access builds a new service, so separate uses of S within one action talk to separate
    /// instances.
    /// </summary>
    private AdisyonServisi S => new(Db, O);
    /// <summary>
    /// Re-evaluated on every read, so each click checks the current permission.
    /// </summary>
    private bool Yon => Yazabilir("adisyon", "menu.yonet");

    protected override void Kur()
    {
        _t.Kolon<MenuMaliyet>("Kategori", x => x.Kalem.Kategori, KolonTuru.Metin, 1)
          .Kolon<MenuMaliyet>("Ürün", x => x.Kalem.Ad, KolonTuru.Metin, 1.8)
          .Kolon<MenuMaliyet>("Fiyat", x => x.Kalem.FiyatKurus, KolonTuru.Para)
          .Kolon<MenuMaliyet>("KDV %", x => x.Kalem.KdvOran, KolonTuru.Sayi)
          .Kolon<MenuMaliyet>("Reçete", x => x.ReceteSatir == 0 ? (x.Kalem.UrunId == null ? "—" : "stok ürünü") : x.ReceteSatir + " malzeme", KolonTuru.Metin)
          .Kolon<MenuMaliyet>("Maliyet", x => x.Maliyet, KolonTuru.Para)
          .Kolon<MenuMaliyet>("Marj %", x => x.MarjYuzde, KolonTuru.Sayi, 1, x => x.MarjYuzde < 50 ? "#33FFC83D" : null)
          .Kolon<MenuMaliyet>("Uyarı", x => x.EksikMaliyet ? "maliyeti bilinmeyen malzeme" : "", KolonTuru.Metin, 1.4)
          .Kolon<MenuMaliyet>("Satışta", x => x.Kalem.Aktif, KolonTuru.Metin);
        _m.Kolon<Masa>("Masa", x => x.Ad).Kolon<Masa>("Bölüm", x => x.Bolum).Kolon<Masa>("Kapasite", x => x.Kapasite, KolonTuru.Sayi).Kolon<Masa>("Aktif", x => x.Aktif);
        _t.Acildi += o => { if (Yon) Formu(((MenuMaliyet)o).Kalem); };
        _m.Acildi += o => { if (Yon) MasaFormu((Masa)o); };
        if (Yon)
        {
            // New items default to 10% VAT, sent to the kitchen and on sale, the same defaults
            // Yeni uses.
            Eylem("+ Ürün", () => Formu(new MenuKalem { KdvOran = 10, Mutfak = true, Aktif = true }), "BirincilDugme");
            Eylem("+ Masa", () => MasaFormu(new Masa { Kapasite = 4, Bolum = "Salon", Aktif = true }));
        }
        Icerik(Ui.Dikey(
            Ui.Stil("Menü", "BolumBaslik"), _t.Grid, Ui.Bosluk(14),
            Ui.Stil("Masalar", "BolumBaslik"), _m.Grid));
    }
    public override void Yenile() { var s = S; _t.Doldur(s.MenuMaliyetleri()); _m.Doldur(s.Masalar(true)); }
    public override void Yeni() { if (Yon) Formu(new MenuKalem { KdvOran = 10, Mutfak = true, Aktif = true }); }

    private void Formu(MenuKalem k)
    {
        // Stok modülü açık ve ürünler varsa stok ürünü ve reçete seçimi de eklenir.
        var urunler = O.ModulAcik("stok")
            ? Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
                .Select(x => new Secenek(x.Id, x.Ad + " (" + x.Birim + ")")).ToList()
            : new List<Secenek>();
        // An unsaved item (Id 0) has no recipe to load.
        var mevcutRecete = k.Id == 0 ? new List<ReceteSatir>() : S.Recete(k.Id);
        var f = new Form()
            .Metin("ad", "Ürün adı", k.Ad, zorunlu: true)
            .Metin("kat", "Kategori", k.Kategori)
            .Para("fiyat", "Satış fiyatı (KDV dahil)", k.FiyatKurus, true)
            .Sayi("kdv", "KDV %", k.KdvOran, true)
            .Onay("mutfak", "Mutfağa düşer", k.Mutfak)
            .Onay("aktif", "Satışta", k.Aktif);
        // The stock link and recipe fields appear only when the product list is non-empty.
        if (urunler.Count > 0)
        {
            f.Secim("dogrudan", "Doğrudan stok ürünü (şişe içecek vb.)", urunler, k.UrunId, false);
            // Six fixed slots, prefilled in order from the first six existing recipe rows. The
            // rest start empty.
            for (var i = 0; i < 6; i++)
            {
                var mevcut = i < mevcutRecete.Count ? mevcutRecete[i].UrunId : (int?)null;
                f.Secim("r" + i, "Reçete malzemesi " + (i + 1), urunler, mevcut, false)
                  .Miktar("rm" + i, "Porsiyon başı miktar", i < mevcutRecete.Count ? mevcutRecete[i].Miktar : null);
            }
        }
        FormPaneliAc(k.Id == 0 ? "Yeni menü ürünü" : k.Ad, f, () =>
        {
            var s = S;
            // With no product list shown, the existing UrunId is kept rather than cleared. A blank
            // VAT falls back to 10.
            var kk = new MenuKalem { Id = k.Id, Ad = f.Metin("ad"), Kategori = f.Metin("kat"), FiyatKurus = f.Para("fiyat"), KdvOran = f.Sayi("kdv") ?? 10, Mutfak = f.Onay("mutfak"), Aktif = f.Onay("aktif"), UrunId = urunler.Count > 0 ? f.SeciliId("dogrudan") : k.UrunId };
            var satirlar = new List<(int UrunId, decimal Miktar)>();
            if (urunler.Count > 0)
            {
                for (var i = 0; i < 6; i++)
                {
                    var id = f.SeciliId("r" + i);
                    // Empty slots are skipped, so gaps are allowed: filling only slot 3 yields one
                    // recipe row.
                    if (id == null) continue;
                    // A selected ingredient without a quantity stops the save with a business-rule
                    // error. The menu item itself has not been saved yet at that point.
                    satirlar.Add((id.Value, f.MiktarBos("rm" + i) ?? throw new IsKuraliHatasi("Malzeme " + (i + 1) + " için miktar yazın.")));
                }
            }
            // Saving the item first supplies the Id (ok.Id) that a new item needs before its
            // recipe can be written. Both are saved together, so a rejected recipe leaves no new
            // item behind for a retry to duplicate.
            Db.Islem(() =>
            {
                var ok = s.MenuKaydet(kk);
                // The recipe is written only when its fields were shown. Otherwise this save makes
                // no recipe write.
                if (urunler.Count > 0) S.ReceteYaz(ok.Id, satirlar);
            });
            Bildirim.Goster("Menü ürünü kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void MasaFormu(Masa m)
    {
        // Name and capacity are marked required. Section and active state are optional.
        var f = new Form().Metin("ad", "Masa", m.Ad, true).Metin("bolum", "Bölüm", m.Bolum).Sayi("kap", "Kapasite", m.Kapasite, true).Onay("aktif", "Aktif", m.Aktif);
        FormPaneliAc(m.Id == 0 ? "Yeni masa" : m.Ad, f, () =>
        {
            // A blank capacity falls back to 4.
            S.MasaKaydet(new Masa { Id = m.Id, Ad = f.Metin("ad"), Bolum = f.Metin("bolum"), Kapasite = f.Sayi("kap") ?? 4, Aktif = f.Onay("aktif") });
            Bildirim.Goster("Masa kaydedildi.", BildirimTuru.Olumlu); return true;
        });
    }
}

// Adisyon modülü gün sonu.
public sealed class AdisyonGunSonuSayfasi : Sayfa
{
    /// <summary>
    /// The day the report covers. The arrow actions move it one day at a time.
    /// </summary>
    private DateOnly _gun;
    /// <summary>
    /// Holds the report panel, which is rebuilt on each refresh inside the scroll viewer.
    /// </summary>
    private readonly ContentControl _ic = new();
    public AdisyonGunSonuSayfasi() : base("Gün sonu (adisyon)", "Seçilen günün kapanan adisyonları: ciro (KDV dahil), ödeme yöntemleri, kategori satışları, ikram, indirim ve iptal dökümü.") { }

    protected override void Kur()
    {
        // The page opens on today. Each button changes the day and then reloads.
        _gun = Bugun;
        Eylem("◀", () => { _gun = _gun.AddDays(-1); Yenile(); });
        Eylem("Bugün", () => { _gun = Bugun; Yenile(); });
        Eylem("▶", () => { _gun = _gun.AddDays(1); Yenile(); });
        var kaydirma = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _ic };
        Icerik(kaydirma);
    }
    public override void Yenile()
    {
        var r = new AdisyonServisi(Db, O).GunSonuRaporu(_gun);
        // The summary line shows ticket and guest counts plus totals for revenue, complimentary
        // items, discounts and cancellations, formatted by Para.Yaz.
        var p = Ui.Dikey(Ui.Stil(Tarih.Yaz(_gun), "BolumBaslik"),
            Ui.Metin($"{r.Adisyon} adisyon · {r.Kisi} kişi · ciro {Para.Yaz(r.Ciro)} · ikram {Para.Yaz(r.Ikram)} · indirim {Para.Yaz(r.Indirim)} · iptal {Para.Yaz(r.IptalTutar)}", 14, "Metin", FontWeights.SemiBold),
            Ui.Bosluk(10), Ui.Metin("ÖDEMELER", 11.5, "Metin3", FontWeights.SemiBold));
        // One line per payment method with its total.
        foreach (var (y, t) in r.Odemeler) p.Children.Add(Ui.Metin(y + ": " + Para.Yaz(t), 13));
        p.Children.Add(Ui.Bosluk(10)); p.Children.Add(Ui.Metin("KATEGORİLER", 11.5, "Metin3", FontWeights.SemiBold));
        // Quantities print with up to two decimals, for example 2.5 adet.
        foreach (var (kat, adet, t) in r.Kategoriler) p.Children.Add(Ui.Metin($"{kat}: {adet:0.##} adet · {Para.Yaz(t)}", 13));
        // The cancellation section appears only when the day has cancellations.
        if (r.Iptaller.Count > 0)
        {
            p.Children.Add(Ui.Bosluk(10)); p.Children.Add(Ui.Metin("İPTALLER", 11.5, "Metin3", FontWeights.SemiBold));
            foreach (var i in r.Iptaller) p.Children.Add(Ui.Metin(i, 12.5, "Metin2"));
        }
        // Replacing the content swaps in the freshly built panel, so nothing from the previous day
        // remains.
        _ic.Content = p;
    }
}
