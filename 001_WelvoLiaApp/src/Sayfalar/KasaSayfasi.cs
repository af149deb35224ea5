/*
 * Runs the checkout screen: it builds a basket from barcode scans or product picks and takes
 * payment to complete the sale. It also lists today's sales, where items can be returned, and
 * shows a day-end summary and the campaign and loyalty-point settings. The basket lives only in
 * the in-memory `_sepet` list. Every change to the basket goes through `Yaz`, which refills the
 * grid and the total line from that list. Stock, documents and points are handled by the
 * `PerakendeServisi` returned by `S`.
 */
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Market kasası: barkodlu satış ekranı.</summary>
public sealed class KasaSayfasi : Sayfa
{
    /// <summary>
    /// Holds at most one row per product id, because `Ekle` merges repeat scans into the existing
    /// row.
    /// </summary>
    private readonly List<SepetVm> _sepet = [];
    private readonly Tablo _t = new();
    private readonly Tablo _bugun = new();
    private readonly TextBox _barkod = new() { MinWidth = 280 };
    private readonly TextBlock _toplam = Ui.Metin("", 20, "Metin", FontWeights.SemiBold);
    /// <summary>
    /// Each access constructs a new service over the same `Db` and `O`, so consecutive calls within
    /// one method use separate instances.
    /// </summary>
    private PerakendeServisi S => new(Db, O);

    public KasaSayfasi() : base("Kasa (satış)",
        "Barkod okutun ya da ürün kodu / adı yazıp Enter'a basın. Ödemede kart + nakit birlikte alınabilir; nakitte fazlası para üstüdür. Satış ön muhasebeye satış belgesi olarak düşer, stok azalır.") { }

    // Sepetteki ürün miktarı kalemin kendisidir; değiştirilirse ya da çıkarılırsa satırın
    // tutarı baştan hesaplanır, eski tutar kalmaz.
    protected override void Kur()
    {
        _t.Kolon<SepetVm>("Ürün", x => x.Ad, KolonTuru.Metin, 2.4)
          .Kolon<SepetVm>("Miktar", x => x.Miktar, KolonTuru.Miktar, genislik: 1).Kolon<SepetVm>("Fiyat", x => x.Fiyat, KolonTuru.Para)
          .Kolon<SepetVm>("Tutar", x => x.Tutar, KolonTuru.Para);
        // Runs when a basket row is opened. Because `SepetVm` is an immutable record, a quantity
        // change replaces the row with a copy instead of editing it.
        _t.Acildi += o =>
        {
            var x = (SepetVm)o;
            var metin = Ui.Sor("Miktar", x.Ad + " — yeni miktar (0 = çıkar):", x.Miktar.ToString());
            // A cancelled prompt gives null and unparsable text fails `TryParse`, so either case
            // leaves the basket unchanged. A zero or negative entry removes the row.
            if (metin is not null && decimal.TryParse(metin, out var m))
            {
                // Record equality compares values. This still finds the right row because each
                // product has only one row.
                var i = _sepet.IndexOf(x);
                if (m <= 0) _sepet.RemoveAt(i); else _sepet[i] = x with { Miktar = m };
                Yaz();
            }
        };
        _bugun.Kolon<PosSatis>("Saat", x => x.Zaman.ToString("HH:mm"), genislik: 1).Kolon<PosSatis>("No", x => x.No, genislik: 1)
              .Kolon<PosSatis>("Tutar", x => x.ToplamKurus, KolonTuru.Para).Kolon<PosSatis>("Kasiyer", x => x.Kasiyer, genislik: 1.4);
        // Opening a sale from today's list shows its receipt and the return action.
        _bugun.Acildi += o => SatisAc((PosSatis)o);

        // Enter runs the lookup through `Ui.Guvenli`. Marking the key as handled stops it from
        // being processed again by the text box or the page.
        _barkod.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Ui.Guvenli(Okut); e.Handled = true; } };

        // Taking payment and emptying the basket need write permission for retail sales. Picking
        // products, the day-end summary and campaigns are always offered.
        if (Yazabilir("perakende", "pos.satis"))
        {
            Eylem("Ödeme al", Odeme, "BirincilDugme");
            Eylem("Sepeti boşalt", () => { _sepet.Clear(); Yaz(); });
        }
        Eylem("Ürün seç", UrunSec);
        Eylem("Gün sonu", GunSonuAc);
        Eylem("Kampanyalar · puan", Kampanyalar);

        Icerik(Ui.Dikey(
            Ui.Yatay(Ui.Metin("Barkod / kod: "), _barkod),
            Ui.Bosluk(8),
            _t.Grid,
            Ui.Bosluk(6),
            _toplam,
            Ui.Bosluk(14),
            Ui.Stil("Bugünkü satışlar", "BolumBaslik"), _bugun.Grid));
    }

    /// <summary>
    /// Refreshes both the basket view and today's sales, which are queried again for the current
    /// day.
    /// </summary>
    public override void Yenile() { Yaz(); _bugun.Doldur(S.Satislar(Bugun)); }

    private void Yaz()
    {
        _t.Doldur(_sepet.ToList());
        // Amounts are in kuruş and formatted by `Para.Yaz`. Quantities may be fractional, so 1.5
        // of one item plus 2 of another shows "3.5 adet".
        _toplam.Text = $"TOPLAM {Para.Yaz(_sepet.Sum(x => x.Tutar))} · {_sepet.Sum(x => x.Miktar):0.##} adet";
    }

    private void Ekle(Urun u, decimal miktar = 1)
    {
        // Throwing before any change means an unpriced product never reaches the basket.
        if (u.SatisFiyatKurus <= 0) throw new IsKuraliHatasi(u.Ad + " için satış fiyatı yok.");
        var i = _sepet.FindIndex(x => x.UrunId == u.Id);
        // Scanning the same product twice turns one row of quantity 1 into quantity 2 instead of
        // adding a second row.
        if (i >= 0) _sepet[i] = _sepet[i] with { Miktar = _sepet[i].Miktar + miktar };
        else _sepet.Add(new(u.Id, u.Ad, miktar, u.SatisFiyatKurus));
        Yaz();
    }

    private void Okut()
    {
        // On a failed lookup the exception leaves the typed text in the box so it can be
        // corrected. It is cleared and refocused only after a successful add.
        var u = S.UrunBul(_barkod.Text) ?? throw new IsKuraliHatasi($"\"{_barkod.Text}\" bulunamadı.");
        Ekle(u); _barkod.Clear(); _barkod.Focus();
    }

    private void UrunSec()
    {
        // Only active products with a sale price are offered, which matches the price rule that
        // `Ekle` enforces.
        var f = new Form()
            .Secim("u", "Ürün", Db.Urunler.AsNoTracking().Where(x => x.Aktif && x.SatisFiyatKurus > 0).OrderBy(x => x.Ad)
                    .Select(x => new Secenek(x.Id, x.Ad)).ToList(), null, true, true, "", true)
            .Miktar("m", "Miktar", 1, true);
        // The product field is marked required, and the selected id is dereferenced directly.
        FormPaneli("Ürün ekle", f, () => { Ekle(Db.Urunler.AsNoTracking().First(x => x.Id == f.SeciliId("u")!.Value), f.Miktar("m")); return true; }, "Ekle");
    }

    private void Odeme()
    {
        if (_sepet.Count == 0) throw new IsKuraliHatasi("Sepet boş.");
        // Campaign discounts are shown before the form opens. For example, a basket worth 3000
        // kuruş with a 1000 kuruş campaign discount shows 2000 and pre-fills the first payment
        // with 2000.
        var esas = _sepet.Sum(x => x.Tutar);
        var kampanya = S.KampanyaHesapla([.. _sepet.Select(x => (x.UrunId, x.Miktar, x.Fiyat))]);
        var esasIndirimli = esas - kampanya.Sum(x => x.Indirim);
        var (oran, deger) = S.SadakatAyari();
        var hesaplar = HizmetOrtak.Hesaplar();
        var f = new Form()
            .SaltOkunur("Tutar", Para.Yaz(esasIndirimli) + (kampanya.Count > 0 ? $"  (kampanya −{Para.Yaz(kampanya.Sum(x => x.Indirim))}: {string.Join(", ", kampanya.Select(x => x.Kampanya).Distinct())})" : ""))
            .Para("indirim", "İndirim", null, false)
            .Secim("h1", "1. ödeme hesabı", hesaplar, hesaplar.FirstOrDefault()?.Deger, true, false)
            .Secim("y1", "Yöntem", Yontemler(), "Nakit", true, false)
            .Para("t1", "Tutar", esasIndirimli, true)
            .Secim("h2", "2. ödeme hesabı (bölünmüş)", hesaplar, null, false, true)
            .Secim("y2", "Yöntem", Yontemler(), "Kart", false, false)
            .Para("t2", "Tutar", null, false)
            .Secim("cari", oran > 0 ? "Müşteri (veresiye / puan için)" : "Müşteri (veresiye için)", HizmetOrtak.Cariler(), null, false, true, "", true);
        // The points field appears only when loyalty is switched on, meaning the rate is above
        // zero.
        if (oran > 0) f.Sayi("puan", "Kullanılacak puan", null, false, "1 puan = " + Para.Yaz(deger) + "; müşteri seçilmeli");
        FormPaneli("Ödeme", f, () =>
        {
            // The first payment is always included.
            var odemeler = new List<OdemeGirdi> { new(f.SeciliId("h1")!.Value, f.Para("t1"), f.SeciliMetin("y1")!) };
            // The second payment counts only when an account is chosen and its amount is positive,
            // so an empty split adds nothing.
            if (f.SeciliId("h2") is { } h2 && f.Para("t2") > 0) odemeler.Add(new(h2, f.Para("t2"), f.SeciliMetin("y2")!));
            var cari = f.SeciliId("cari");
            // Points are sent only while loyalty is on. An empty points field becomes 0.
            var s = S.Satis([.. _sepet.Select(x => new SepetSatir(x.UrunId, x.Miktar, x.Fiyat))], odemeler, cari, f.Para("indirim"), oran > 0 ? (f.Sayi("puan") ?? 0) : 0);
            // The basket is cleared only after `Satis` returns, so an exception from the sale
            // leaves the basket as it was.
            _sepet.Clear();
            // Change due appears only when positive. The points balance is read after the sale, so
            // it already includes this sale's effect.
            Bildirim.Goster($"{s.No} · {Para.Yaz(s.ToplamKurus)}" + (s.ParaUstuKurus > 0 ? " · PARA ÜSTÜ " + Para.Yaz(s.ParaUstuKurus) : "")
                      + (oran > 0 && cari is { } c ? $" · puan bakiyesi {S.PuanBakiye(c):N0}" : ""), BildirimTuru.Olumlu);
            return true;
        }, "Satışı tamamla");
    }

    // Kampanyalar — geçerlilik, kapsam ve müşteri puanları.
    private void Kampanyalar()
    {
        // The scope column looks up names in this map. An id missing from it shows as empty text.
        var urun = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var t = new Tablo()
            .Kolon<Kampanya>("Kampanya", x => x.Ad, genislik: 1.4)
            .Kolon<Kampanya>("Tür", x => PerakendeServisi.KampanyaTurAd(x.Tur))
            .Kolon<Kampanya>("Kapsam", x => x.UrunId is { } id ? urun.GetValueOrDefault(id, "") : (x.Kategori != "" ? "Kategori: " + x.Kategori : "Bütün ürünler"), genislik: 1.4)
            .Kolon<Kampanya>("Koşul", x => x.Tur == KampanyaTuru.Yuzde ? $"%{x.Yuzde}" : $"{x.AlAdet} al {x.OdeAdet} öde")
            .Kolon<Kampanya>("Başlangıç", x => x.Baslangic, KolonTuru.Tarih).Kolon<Kampanya>("Bitiş", x => x.Bitis, KolonTuru.Tarih)
            .Kolon<Kampanya>("Durum", x => !x.Aktif ? "Kapalı" : x.Bitis < Bugun ? "Bitti" : x.Baslangic > Bugun ? "Başlamadı" : "Geçerli", KolonTuru.Rozet);
        t.Doldur(S.Kampanyalar(true));
        t.Grid.MaxHeight = 360;
        var yaz = Yazabilir("perakende", "pos.kampanya");
        // Rows open the edit form only for users allowed to manage campaigns.
        if (yaz) t.Acildi += o => KampanyaFormu((Kampanya)o);

        var (oran, deger) = S.SadakatAyari();
        var puan = new Tablo()
            .Kolon<(int Id, string Ad, long Puan)>("Müşteri", x => x.Ad, genislik: 1.6)
            .Kolon<(int Id, string Ad, long Puan)>("Puan", x => x.Puan, KolonTuru.Sayi)
            .Kolon<(int Id, string Ad, long Puan)>("Değeri", x => x.Puan * deger, KolonTuru.Para);
        puan.Doldur(S.PuanListesi());
        puan.Grid.MaxHeight = 260;

        var eylemler = new List<Button>();
        if (yaz)
        {
            eylemler.Add(Ui.Dugme("+ Kampanya", () => KampanyaFormu(new Kampanya { Baslangic = Bugun, Bitis = Bugun.AddDays(30) }), "BirincilDugme"));
            eylemler.Add(Ui.Dugme("Müşteri puanı ayarı", () =>
            {
                var puanF = new Form().Sayi("oran", "100 TL alışverişe kazanılan puan (0 = kapalı)", oran, true).Sayi("deger", "1 puanın değeri (kuruş)", deger, true);
                FormPaneli("Müşteri puanı", puanF, () =>
                {
                    // Empty fields fall back to a rate of 0, which turns loyalty off, and a point
                    // value of 1 kuruş.
                    S.SadakatAyariYaz(puanF.Sayi("oran") ?? 0, puanF.Sayi("deger") ?? 1);
                    Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
                    // Queued on the dispatcher, so the campaign panel is rebuilt with the new
                    // settings after this handler finishes.
                    Dispatcher.BeginInvoke(Kampanyalar);
                    return true;
                }, "Kaydet", Ui.Metin("Puan yalnız kasada müşteri seçili satışta, indirimden sonraki tutarın her tam 100 TL'si için kazanılır; ödemede indirim olarak kullanılır; iade edilen satışın puanı oranla geri alınır. Örnek: 100 TL = 100 puan, 1 puan = 1 kuruş → %1 geri kazanım.", 12, "Metin3"));
            }));
        }

        PanelGenislik = 900;
        PanelAc("Kampanyalar ve müşteri puanı", Ui.Dikey(
            Ui.Metin("Geçerli kampanyalar kasada kendiliğinden uygulanır; bir satıra birden çok kampanya uyarsa müşteriye en çok kazandıran seçilir.", 12, "Metin3"),
            Ui.Bosluk(6), t.Grid, Ui.Bosluk(12),
            Ui.Stil(oran > 0 ? $"Müşteri puanları (100 TL = {oran} puan, 1 puan = {Para.Yaz(deger)})" : "Müşteri puanı kapalı", "BolumBaslik"), puan.Grid), [.. eylemler]);
    }

    /// <summary>Yeni kampanya ya da düzenleme; ürün boş + kategori boş = bütün ürünler.</summary>
    private void KampanyaFormu(Kampanya k)
    {
        // Offers the same product set as the manual product picker.
        var urunler = Db.Urunler.AsNoTracking().Where(x => x.Aktif && x.SatisFiyatKurus > 0).OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad)).ToList();
        var f = new Form()
            .Metin("ad", "Kampanya adı", k.Ad, true, "ör. Yaz indirimi")
            .Secim("tur", "Tür", Enum.GetValues<KampanyaTuru>().Select(x => new Secenek(x, PerakendeServisi.KampanyaTurAd(x))).ToList(), k.Tur, true, false)
            .Secim("urun", "Ürün (boş = kategori / bütün ürünler)", urunler, k.UrunId, false, true, "", true)
            .Metin("kat", "Kategori (ürün seçilmezse)", k.Kategori, false)
            .Sayi("yuzde", "İndirim % (yüzde türünde)", k.Yuzde == 0 ? null : k.Yuzde, false)
            .Sayi("al", "X al (X al Y öde)", k.AlAdet == 0 ? null : k.AlAdet, false)
            .Sayi("ode", "Y öde", k.OdeAdet == 0 ? null : k.OdeAdet, false)
            .Tarih("bas", "Başlangıç", k.Baslangic, false).Tarih("bit", "Bitiş", k.Bitis, false)
            .Onay("aktif", "Aktif", k.Id == 0 || k.Aktif);
        FormPaneli(k.Id == 0 ? "Yeni kampanya" : k.Ad, f, () =>
        {
            // Id 0 marks a new campaign, and any other id is the record being edited.
            S.KampanyaKaydet(new Kampanya
            {
                Id = k.Id, Ad = f.Metin("ad")!, Tur = f.Secili<KampanyaTuru>("tur"), UrunId = f.SeciliId("urun"), Kategori = f.Metin("kat")!,
                Yuzde = f.Sayi("yuzde") ?? 0, AlAdet = f.Sayi("al") ?? 0, OdeAdet = f.Sayi("ode") ?? 0,
                Baslangic = f.TarihZorunlu("bas"), Bitis = f.TarihZorunlu("bit"), Aktif = f.Onay("aktif"),
            });
            Bildirim.Goster("Kampanya kaydedildi.", BildirimTuru.Olumlu);
            Dispatcher.BeginInvoke(Kampanyalar);
            return true;
        }, "Kaydet");
    }

    /// <summary>
    /// The first value of each pair is what gets stored as the payment method. "Nakit" and "Kart"
    /// are the defaults of the two payment slots.
    /// </summary>
    private static List<Secenek> Yontemler() =>
    [
        new("Nakit", "Nakit"), new("Kart", "Kredi kartı"), new("Havale", "Havale / EFT"), new("Yemek kartı", "Yemek kartı"),
    ];

    /// <summary>Satış fişi — hangi kalemden ne kadar iade edildiği yazar.</summary>
    private void SatisAc(PosSatis s)
    {
        var kal = S.SatisKalemleri(s.Id);
        var ic = new List<UIElement>();
        ic.AddRange(kal.Select(k => Ui.Metin($"{k.Miktar:0.##} × {k.Ad} · {Para.Yaz(k.BirimFiyatKurus)}"
                                             + (k.IadeMiktar > 0 ? $" · iade {k.IadeMiktar:0.##}" : ""), 12.5)));
        var p = Ui.Dikey([.. ic]);
        p.Children.Add(Ui.Metin($"Toplam {Para.Yaz(s.ToplamKurus)} · {s.Kasiyer} · {s.Zaman:dd.MM.yyyy HH\\:mm}", 13, "Metin", FontWeights.SemiBold));
        var eyl = new List<Button>();
        // The return button appears only for users allowed to take returns, and only while some
        // line still has unreturned quantity.
        if (Yazabilir("perakende", "pos.iade") && kal.Any(k => k.Miktar > k.IadeMiktar))
            eyl.Add(Ui.Dugme("İade al", () =>
            {
                var f = new Form();
                // Each field is keyed by product id and shows the remaining amount. A line sold as
                // 5 with 2 already returned shows "en çok 3".
                foreach (var k in kal.Where(k => k.Miktar > k.IadeMiktar)) f.Miktar("k" + k.UrunId, $"{k.Ad} (en çok {k.Miktar - k.IadeMiktar:0.##})", null, false);
                f.Secim("hesap", "İadenin ödendiği kasa / banka", HizmetOrtak.Hesaplar(), null, true, true).Metin("neden", "Neden", "", true);
                FormPaneliAc("İade · " + s.No, f, () =>
                {
                    // Blank or zero fields are dropped, so only lines with a positive return
                    // quantity reach `Iade`.
                    var liste = kal.Where(k => k.Miktar > k.IadeMiktar)
                        .Select(k => (k.UrunId, f.MiktarBos("k" + k.UrunId) ?? 0))
                        .Where(x => x.Item2 > 0).ToList();
                    var i = S.Iade(s.Id, liste, f.SeciliId("hesap")!.Value, f.Metin("neden"));
                    Bildirim.Goster($"{i.No} · {Para.Yaz(i.TutarKurus)} iade edildi", BildirimTuru.Olumlu);
                    return true;
                }, "İade et");
            }));
        PanelAc(s.No, p, [.. eyl]);
    }

    private void GunSonuAc()
    {
        // Sale count, turnover, returns and per-method and per-cashier breakdowns all come from
        // one summary for today.
        var g = S.GunSonu(Bugun);
        var p = Ui.Dikey(Ui.Metin($"{g.Satis} satış · ciro {Para.Yaz(g.Ciro)} · {g.Iade} iade ({Para.Yaz(g.IadeTutar)})", 14, "Metin", FontWeights.SemiBold), Ui.Bosluk(8));
        foreach (var (yontem, tutar) in g.Odemeler) p.Children.Add(Ui.Metin(yontem + ": " + Para.Yaz(tutar)));
        p.Children.Add(Ui.Bosluk(8));
        foreach (var (kasiyer, adet, tutar) in g.Kasiyerler) p.Children.Add(Ui.Metin($"{kasiyer}: {adet} satış · {Para.Yaz(tutar)}", 12.5, "Metin2"));
        PanelAc("Gün sonu · " + Tarih.Yaz(Bugun), p);
    }

    private sealed record SepetVm(int UrunId, string Ad, decimal Miktar, long Fiyat)
    {
        /// <summary>
        /// `Math.Round` uses banker's rounding by default. Therefore 0.5 × 5 = 2.5 rounds to 2,
        /// while 1.5 × 333 = 499.5 rounds to 500.
        /// </summary>
        public long Tutar => (long)Math.Round(Miktar * Fiyat);
    }
}
