/*
 * Lists product cards with a stock figure computed for each product. It finds a product by barcode
 * or code typed into a box, shows a read-only detail panel with recent stock movements, and edits
 * product cards and unit conversions. Yenile fills the stock map before filling the table, because
 * the stock column and its low-stock highlight read from that map. Editing actions need the
 * "stok.yaz" right.
 */
using System.Windows.Controls;
using System.Windows.Input;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>Ürün ve malzeme kartları: stok birimi, birim dönüşümleri, fiyat, KDV, barkod. Stok miktarı hareketlerden gelir.</summary>
public sealed class UrunlerSayfasi : Sayfa
{
    readonly Tablo _t = new();
    readonly TextBox _barkod = new() { Width = 230, ToolTip = "Barkod ya da ürün kodu okutun, Enter" };
    /// <summary>
    /// Maps product id to computed stock and is replaced on every Yenile. A product missing from
    /// the map shows 0.
    /// </summary>
    Dictionary<int, decimal> _stok = new();

    public UrunlerSayfasi() : base("Ürünler", "Ürün ve malzeme kartları, fiyat ve birimler. Stok miktarı hareketlerden hesaplanır; barkod okutarak bulun.") { }

    StokServisi S => new(Db, O);

    protected override void Kur()
    {
        // An unreadable or unknown code stays in the box to be corrected; a match clears it.
        _barkod.KeyDown += (_, e) =>
        {
            // Only Enter triggers a lookup.
            if (e.Key != Key.Enter) return;
            Ui.Guvenli(() =>
            {
                var b = new BarkodServisi(Db, O).Bul(_barkod.Text);
                // With no match, an invalid code is shown as an error and an unknown code as a
                // warning. The text stays in the box.
                if (b.Urun is null) { Bildirim.Goster(b.Mesaj, b.Gecersiz ? BildirimTuru.Hata : BildirimTuru.Uyari); return; }
                _barkod.Clear();
                Ac(b.Urun.Id);
            });
        };
        _t.Kolon<Urun>("Kod", x => x.Kod)
          .Kolon<Urun>("Ürün", x => x.Ad, KolonTuru.Metin, 2.2)
          .Kolon<Urun>("Tür", x => StokServisi.TurAd(x.Tur), KolonTuru.Metin, 1.2)
          .Kolon<Urun>("Kategori", x => x.Kategori)
          .Kolon<Urun>("Barkod", x => x.Barkod)
          .Kolon<Urun>("Stok", x => _stok.GetValueOrDefault(x.Id), KolonTuru.Miktar, 1,
                x => x.MinStok > 0 && _stok.GetValueOrDefault(x.Id) <= x.MinStok ? "#33EF5F57" : null)
          .Kolon<Urun>("Birim", x => x.Birim, KolonTuru.Metin, 0.6)
          .Kolon<Urun>("Alış", x => x.AlisFiyatKurus, KolonTuru.Para)
          .Kolon<Urun>("Satış", x => x.SatisFiyatKurus, KolonTuru.Para)
          .Kolon<Urun>("KDV %", x => x.KdvOran, KolonTuru.Sayi, 0.6)
          .Kolon<Urun>("Durum", x => x.Aktif ? "" : "Pasif", KolonTuru.Rozet, 0.7);
        _t.Acildi += o => Ac(((Urun)o).Id);
        // The add button and its action appear only with the "stok.yaz" right.
        if (Yazabilir("stok", "stok.yaz")) Eylem("+ Ürün", Yeni, "BirincilDugme", "Yeni ürün (Ctrl+N)");
        IceAktarEylemi(AktarimTuru.Urun);
        IceAktarEylemi(AktarimTuru.StokBakiye, "Açılış stoklarını aktar…");
        DisaAktarEylemleri(k => _t.RaporTablosu("Ürünler", "", k), _t);
        Icerik(ListeDuzeni(_t, Ui.IpucluKutu(_barkod, "Barkod / ürün kodu okutun…")));
        // Puts focus in the barcode box when the page loads, so a scan goes straight into it.
        Loaded += (_, _) => _barkod.Focus();
    }

    public override void Yenile()
    {
        // One service instance serves every row; the stock of each product is summed from its
        // movements, so the cost grows with the number of products.
        var s = S;
        // Includes inactive products, sorted by name.
        var l = Db.Urunler.AsNoTracking().OrderBy(x => x.Ad).ToList();
        // One stock call per product builds the map the stock column reads.
        _stok = l.ToDictionary(x => x.Id, x => s.Stok(x.Id));
        _t.Doldur(l);
    }

    public override void Yeni()
    {
        if (Yazabilir("stok", "stok.yaz")) Duzenle(new Urun());
    }

    public void Ac(int id)
    {
        // Read without tracking. First throws if the id does not exist.
        var u = Db.Urunler.AsNoTracking().First(x => x.Id == id);
        var s = S;
        // Depot id-to-name map shared by the default-depot line and the movement table. Unknown
        // ids show an empty name.
        var depolar = Db.Depolar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var donusum = Db.BirimDonusumleri.AsNoTracking().Where(x => x.UrunId == id).ToList();
        var f = new Form()
            .SaltOkunur("Kod", u.Kod).SaltOkunur("Tür", StokServisi.TurAd(u.Tur))
            .SaltOkunur("Kategori", u.Kategori).SaltOkunur("Barkod", u.Barkod)
            .SaltOkunur("Stok", Miktar.Yaz(s.Stok(id)) + " " + u.Birim)
            .SaltOkunur("İş emirlerine ayrılan", Miktar.Yaz(s.Ayrilan(id)) + " " + u.Birim)
            .SaltOkunur("Ortalama maliyet", Para.Yaz(s.OrtalamaMaliyet(id)))
            .SaltOkunur("Min. stok", u.MinStok == 0 ? "—" : Miktar.Yaz(u.MinStok) + " " + u.Birim)
            .SaltOkunur("Alış fiyatı", Para.Yaz(u.AlisFiyatKurus)).SaltOkunur("Satış fiyatı", Para.Yaz(u.SatisFiyatKurus))
            .SaltOkunur("KDV", "%" + u.KdvOran)
            .SaltOkunur("Varsayılan depo / raf", (u.VarsayilanDepoId is { } d ? depolar.GetValueOrDefault(d, "") : "—") + (u.Raf != "" ? " · " + u.Raf : ""))
            .SaltOkunur("Birim dönüşümleri", donusum.Count == 0 ? "—" : string.Join(" · ", donusum.Select(x => $"1 {x.Birim} = {Miktar.Yaz(x.Katsayi)} {u.Birim}")), true)
            .SaltOkunur("Açıklama", u.Aciklama, true);
        var panel = new StackPanel();
        panel.Children.Add(f.Ciz(2));
        panel.Children.Add(Ui.Stil("Son hareketler", "BolumBaslik"));
        var ht = new Tablo()
            .Kolon<StokHareket>("Zaman", h => h.Zaman, KolonTuru.TarihSaat)
            .Kolon<StokHareket>("İşlem", h => StokServisi.TurAd(h.Tur), KolonTuru.Metin, 1.4)
            .Kolon<StokHareket>("Depo", h => depolar.GetValueOrDefault(h.DepoId), KolonTuru.Metin, 1.2)
            .Kolon<StokHareket>("Miktar", h => h.Miktar, KolonTuru.Miktar);
        // Shows only the first 50 movements, in the order the service returns them.
        ht.Doldur(s.Hareketler(id).Take(50).ToList());
        ht.Grid.MaxHeight = 260;
        panel.Children.Add(ht.Grid);

        var dugmeler = new List<Button>();
        if (Yazabilir("stok", "stok.yaz"))
        {
            dugmeler.Add(Ui.Dugme("Düzenle", () => Duzenle(u), "BirincilDugme"));
            dugmeler.Add(Ui.Dugme("Birim dönüşümü…", () => Donusum(u)));
        }
        PanelGenislik = 600;
        PanelAc(u.Ad, panel, dugmeler.ToArray());
    }

    void Duzenle(Urun u)
    {
        var f = new Form()
            .Metin("ad", "Ürün adı", u.Ad, true, "", true)
            .Metin("kod", "Kod", u.Kod, false, "Boşsa otomatik (UR-2026-0001)")
            .Secim("tur", "Tür", EnumSec<UrunTuru>(StokServisi.TurAd), u.Tur, true, false)
            .Metin("kategori", "Kategori", u.Kategori)
            .Metin("barkod", "Barkod", u.Barkod)
            .Secim("birim", "Stok birimi", Metinler([.. Birimler.Liste.Union([u.Birim])]), u.Birim, true, false)
            .Para("alis", "Alış fiyatı (KDV hariç)", u.AlisFiyatKurus)
            .Para("satis", "Satış fiyatı (KDV hariç)", u.SatisFiyatKurus)
            .Secim("kdv", "KDV", KdvOranlari(), u.KdvOran, true, false)
            .Miktar("min", "Min. stok (stok biriminde)", u.MinStok == 0 ? null : u.MinStok)
            .Secim("depo", "Varsayılan depo", Depolar(), u.VarsayilanDepoId)
            .Metin("raf", "Raf", u.Raf)
            .Secim("tedarikci", "Tedarikçi", Cariler(), u.TedarikciCariId, false, true, "", true)
            .CokSatir("aciklama", "Açıklama", u.Aciklama);
        // A new product is always saved as active.
        if (u.Id != 0) f.Onay("aktif", "Aktif", u.Aktif);
        // The callback saves and reports the result; it returns true without reopening the detail
        // panel.
        FormPaneli(u.Id == 0 ? "Yeni ürün" : u.Ad, f, () =>
        {
            // Kalinlik and FotoYolu are copied from the loaded card because the form has no fields
            // for them.
            var k = S.UrunKaydet(new Urun
            {
                Id = u.Id, Ad = f.Metin("ad"), Kod = f.Metin("kod"), Tur = f.Secili<UrunTuru>("tur"),
                Kategori = f.Metin("kategori"), Barkod = f.Metin("barkod"), Birim = f.SeciliMetin("birim"),
                AlisFiyatKurus = f.Para("alis"), SatisFiyatKurus = f.Para("satis"), KdvOran = f.Secili<int>("kdv"),
                MinStok = f.Miktar("min"), VarsayilanDepoId = f.SeciliId("depo"), Raf = f.Metin("raf"),
                TedarikciCariId = f.SeciliId("tedarikci"), Kalinlik = u.Kalinlik, FotoYolu = u.FotoYolu,
                Aciklama = f.Metin("aciklama"), Aktif = u.Id == 0 || f.Onay("aktif"),
            });
            Bildirim.Goster(k.Kod + " kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    void Donusum(Urun u)
    {
        var f = new Form()
            .Secim("birim", "Birim", Metinler(Birimler.Liste.Where(x => x != u.Birim).ToArray()), null, true, false, "", true)
            .Miktar("katsayi", $"Katsayı (1 birim = ? {u.Birim})", null, true);
        FormPaneli("Birim dönüşümü · " + u.Ad, f, () =>
        {
            // The coefficient is how many stock units make one of the chosen unit.
            S.DonusumKaydet(u.Id, f.SeciliMetin("birim"), f.Miktar("katsayi"));
            Bildirim.Goster("Dönüşüm kaydedildi.", BildirimTuru.Olumlu);
            // Reopens the detail panel after the form closes, so the new conversion appears in the
            // list.
            Dispatcher.BeginInvoke(() => Ac(u.Id));
            return true;
        }, "Kaydet", null, Ui.Metin("Aynı ölçü türündeki birimler (ör. cm → m, g → kg) otomatik çevrilir; katsayı gerekmez.", 12, "Metin3"));
    }
}
