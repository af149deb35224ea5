/*
 * Lists orders in a table, shows one order in a detail panel, and edits orders through a side
 * form. Kur sets the columns and links opening a row to Ac, while Yenile refills the table from
 * A.Siparisler(). Duzenle edits only one item per order and, on save, rebuilds the full item list
 * before passing it to A.SiparisKaydet. Ac builds the detail view with per-item work-order
 * actions, status changes, a draft sales document and an export. After each action it calls itself
 * again, so the panel shows the stored result.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Cikti;

namespace WelvoLia.App.Sayfalar;

public sealed class SiparislerSayfasi : Sayfa
{
    /// <summary>
    /// One table shared by Kur, which defines its columns, and Yenile, which fills its rows.
    /// </summary>
    readonly Tablo _t = new();
    public SiparislerSayfasi() : base("Siparişler", "Müşteri siparişleri; kalemden atölye iş emri açılır, tahsilat durumu bağlı satış belgelerinden izlenir.") { }
    /// <summary>
    /// Each access builds a new AtolyeServisi over Db and O, so no service instance is kept between
    /// calls.
    /// </summary>
    AtolyeServisi A => new(Db, O);

    protected override void Kur()
    {
        _t.Kolon<SiparisOzet>("No", x => x.Siparis.No)
          .Kolon<SiparisOzet>("Tarih", x => x.Siparis.Tarih, KolonTuru.Tarih)
          .Kolon<SiparisOzet>("Müşteri", x => x.Cari, KolonTuru.Metin, 2)
          .Kolon<SiparisOzet>("Teslim", x => x.Siparis.TeslimTarihi, KolonTuru.Tarih)
          .Kolon<SiparisOzet>("Durum", x => AtolyeServisi.DurumAd(x.Siparis.Durum), KolonTuru.Rozet, renk: x => x.Siparis.Durum == SiparisDurumu.Hazir ? "#263FBF7F" : null)
          .Kolon<SiparisOzet>("İş emri", x => x.IsEmri, KolonTuru.Sayi)
          .Kolon<SiparisOzet>("Tutar", x => x.ToplamKurus, KolonTuru.Para)
          .Kolon<SiparisOzet>("Faturalanan", x => x.Faturalanan, KolonTuru.Para)
          .Kolon<SiparisOzet>("Tahsil", x => x.Tahsil, KolonTuru.Para);
        // The panel is opened by order id rather than from the summary row, so Ac reads its data
        // from Db.
        _t.Acildi += o => Ac(((SiparisOzet)o).Siparis.Id);
        if (Yazabilir("atolye", "atolye.yaz")) Eylem("+ Sipariş", Yeni);
        DisaAktarEylemleri(() => new RaporServisi(Db, O).Olustur("siparisler", new RaporFiltre()));
        Icerik(ListeDuzeni(_t));
    }
    public override void Yenile() => _t.Doldur(A.Siparisler());
    /// <summary>
    /// Repeats the permission check because Yeni can be reached without the button from Kur. A new
    /// order keeps Id 0, which Duzenle uses to choose the "Yeni sipariş" title.
    /// </summary>
    public override void Yeni() { if (Yazabilir("atolye", "atolye.yaz")) Duzenle(new Siparis { Tarih = Bugun }); }

    void Duzenle(Siparis s)
    {
        // A CariId of 0 means no customer yet, so nothing is preselected.
        var f = new Form().Secim("cari", "Müşteri", Cariler(true), s.CariId == 0 ? null : s.CariId, true, true, "", true).Tarih("tarih", "Sipariş tarihi", s.Tarih).Tarih("teslim", "Teslim tarihi", s.TeslimTarihi, false).CokSatir("aciklama", "Açıklama", s.Aciklama);
        // The form edits only the first item that has no work order; if every item has one, or
        // there are none, a blank item is edited instead.
        var k = s.Kalemler.FirstOrDefault(x => x.IsEmriId is null) ?? new SiparisKalem();
        // The product list is empty when the stok module is off.
        f.Secim("urun", "Ürün (isteğe bağlı)", O.ModulAcik("stok") ? Urunler() : [], k.UrunId, false, true, "", true)
         .Metin("kalem", "Ürün / iş tanımı", k.Aciklama)
         .Miktar("u", "Uzunluk (m)", k.Uzunluk, false)
         .Miktar("g", "Genişlik (m)", k.Genislik, false)
         .Miktar("y", "Yükseklik / kalınlık (m)", k.Yukseklik, false)
         .Miktar("adet", "Adet", k.Adet)
         .Miktar("miktar", "Miktar", k.Miktar, ipucu: "Ölçüden hesaplanabilir")
         .Secim("birim", "Birim", Metinler(Birimler.Liste), k.Birim, false, false)
         .Para("fiyat", "Birim fiyat", k.BirimFiyatKurus, false)
         .Secim("kdv", "KDV", KdvOranlari(), k.KdvOran);
        // Girilen ölçüden miktarı ve birimi hesaplar.
        var olc = Ui.Dugme("m² / m³ hesapla", () =>
        {
            // An empty Adet counts as 1. A filled height gives a volume, otherwise an area: for
            // example u=2 and g=3 with blank height and Adet call Alan(2, 3, 1, 0).
            var u = f.MiktarBos("u"); var g = f.MiktarBos("g"); var y = f.MiktarBos("y"); var adet = f.MiktarBos("adet") ?? 1m;
            if (u is null || g is null) throw new IsKuraliHatasi("Uzunluk ve genişliği yazın.");
            var sonuc = y is not null ? OlcuHesap.Hacim(u.Value, g.Value, y.Value, adet, 0) : OlcuHesap.Alan(u.Value, g.Value, adet, 0);
            f.MetinYaz("miktar", Miktar.Yaz(sonuc.Toplam));
            ((System.Windows.Controls.ComboBox)f.Kontrol("birim")).SelectedItem = ((System.Windows.Controls.ComboBox)f.Kontrol("birim")).ItemsSource.Cast<Secenek>().FirstOrDefault(x => (string?)x.Deger == sonuc.Birim);
            Bildirim.Goster(sonuc.Aciklama);
        });
        FormPaneli(s.Id == 0 ? "Yeni sipariş" : s.No, f, () =>
        {
            // Items that have a work order are passed with only their Id, so this form never
            // restates their values.
            var kalemler = s.Kalemler.Where(x => x.IsEmriId is not null).Select(x => new SiparisKalem { Id = x.Id }).ToList();
            // The edited item is added without an Id, as a new item built from the form fields.
            kalemler.Add(new SiparisKalem { UrunId = f.SeciliId("urun"), Aciklama = f.Metin("kalem"), Uzunluk = f.MiktarBos("u"), Genislik = f.MiktarBos("g"), Yukseklik = f.MiktarBos("y"), Adet = f.Miktar("adet"), Miktar = f.Miktar("miktar"), Birim = f.SeciliMetin("birim"), BirimFiyatKurus = f.Para("fiyat"), KdvOran = f.Secili<int>("kdv") });
            // The other items without a work order are copied without Ids, skipping k by
            // reference. When k is the blank item, none of these exist, so nothing is copied.
            kalemler.AddRange(s.Kalemler.Where(x => x.IsEmriId is null && !ReferenceEquals(x, k)).Select(x => new SiparisKalem { UrunId = x.UrunId, Aciklama = x.Aciklama, Uzunluk = x.Uzunluk, Genislik = x.Genislik, Yukseklik = x.Yukseklik, Adet = x.Adet, Miktar = x.Miktar, Birim = x.Birim, BirimFiyatKurus = x.BirimFiyatKurus, KdvOran = x.KdvOran }));
            A.SiparisKaydet(new Siparis
            {
                Id = s.Id, CariId = f.SeciliId("cari")!.Value, Tarih = f.TarihZorunlu("tarih"), TeslimTarihi = f.Tarih("teslim"),
                Aciklama = f.Metin("aciklama"), Kalemler = kalemler
            });
            Bildirim.Goster("Sipariş kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet", null, null, olc);
    }

    void Ac(int id)
    {
        // The query runs without tracking, and First throws if the id does not exist.
        var s = Db.Siparisler.AsNoTracking().Include(x => x.Kalemler).First(x => x.Id == id);
        var govde = new System.Windows.Controls.StackPanel();
        govde.Children.Add(new Form()
            .SaltOkunur("Müşteri", Db.Cariler.First(c => c.Id == s.CariId).Ad).SaltOkunur("Durum", AtolyeServisi.DurumAd(s.Durum))
            .SaltOkunur("Tarih", Tarih.Yaz(s.Tarih)).SaltOkunur("Teslim", Tarih.Yaz(s.TeslimTarihi)).SaltOkunur("Açıklama", s.Aciklama, true).Ciz(2));
        govde.Children.Add(Ui.Stil("Kalemler", "BolumBaslik"));
        foreach (var k in s.Kalemler)
        {
            var satir = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            // An item without a work order gets an open button only with write permission; an item
            // with a work order shows its number as a badge instead.
            if (k.IsEmriId is null && Yazabilir("atolye", "atolye.yaz"))
            {
                // Uses the first workshop id, or null when there is none. Calling Ac again redraws
                // the panel so the item now shows its badge.
                var isEmri = Ui.Dugme("İş emri aç", () => { var ie = A.SiparistenIsEmri(k.Id, Db.Atolyeler.Select(a => (int?)a.Id).FirstOrDefault(), null); Bildirim.Goster("İş emri açıldı: " + ie.No, BildirimTuru.Olumlu); Ac(id); });
                System.Windows.Controls.DockPanel.SetDock(isEmri, System.Windows.Controls.Dock.Right);
                satir.Children.Add(isEmri);
            }
            else if (k.IsEmriId is { } ie)
            {
                var rz = Ui.Rozet(Db.IsEmirleri.Where(x => x.Id == ie).Select(x => x.No).First(), "vurgu");
                System.Windows.Controls.DockPanel.SetDock(rz, System.Windows.Controls.Dock.Right);
                satir.Children.Add(rz);
            }
            // Dimensions appear only when Uzunluk is set, with a missing width shown as 0. The
            // line total converts the kuruş price out, multiplies it by the quantity and converts
            // the result back to kuruş.
            satir.Children.Add(Ui.Metin($"{k.Aciklama} — {Miktar.Yaz(k.Miktar)} {k.Birim}"
                + (k.Uzunluk is { } u ? $" ({Miktar.Yaz(u)}×{Miktar.Yaz(k.Genislik.GetValueOrDefault())}" + (k.Yukseklik is { } y ? $"×{Miktar.Yaz(y)}" : "") + $" m × {Miktar.Yaz(k.Adet)} ad.)" : "")
                + $" · {Para.Yaz(Para.Kurus(k.Miktar * Para.Tl(k.BirimFiyatKurus)))} + KDV %{k.KdvOran}", 12.5, "Metin", null, true));
            govde.Children.Add(satir);
        }
        var butonlar = new List<System.Windows.Controls.Button>();
        // Delivered or cancelled orders get no edit or status buttons.
        if (Yazabilir("atolye", "atolye.yaz") && s.Durum is not (SiparisDurumu.TeslimEdildi or SiparisDurumu.Iptal))
        {
            butonlar.Add(Ui.Dugme("Düzenle", () => Duzenle(s)));
            butonlar.Add(Ui.Dugme("Teslim edildi", () => { A.SiparisDurum(s.Id, SiparisDurumu.TeslimEdildi); PanelKapat(); Yenile(); }, "BirincilDugme"));
            butonlar.Add(Ui.Dugme("İptal", () => { if (Ui.Onayla("Sipariş iptali", "Sipariş iptal edilsin mi?", evet: "İptal et", tehlike: true)) { A.SiparisDurum(s.Id, SiparisDurumu.Iptal); PanelKapat(); Yenile(); } }, "TehlikeDugme"));
        }
        // Offered only while no non-cancelled document is linked to this order, so this panel
        // creates at most one active sales document per order.
        if (O.ModulAcik("muhasebe") && Yazabilir("muhasebe", "muhasebe.yaz") && !Db.Belgeler.Any(b => b.SiparisId == s.Id && b.Durum != BelgeDurumu.Iptal))
            butonlar.Add(Ui.Dugme("Satış belgesi oluştur", () =>
            {
                // Sipariş satırları fiyatlı: taslak fatura doğal olarak dolar; siz kesinleştirin.
                var b = new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
                {
                    Tur = BelgeTuru.Satis, CariId = s.CariId, Tarih = Bugun, SiparisId = s.Id, Aciklama = "Sipariş " + s.No,
                    Kalemler = s.Kalemler.Select(k => new BelgeKalem { Aciklama = k.Aciklama, Miktar = k.Miktar, Birim = k.Birim, BirimFiyatKurus = k.BirimFiyatKurus, KdvOran = k.KdvOran }).ToList()
                }, true);
                Bildirim.Goster("Taslak satış belgesi oluşturuldu: " + b.No + ". Belgeler ekranından kesinleştirin.", BildirimTuru.Olumlu);
                // Reopening the panel hides this button, because a linked document now exists.
                Ac(id);
            }));
        if (Var("disa.aktar")) butonlar.Add(Ui.Dugme("Sipariş formu…", () => BelgeAktar(() => new CiktiServisi(Db, O).SiparisFormu(s.Id), "Sipariş " + s.No)));
        // The width is set before PanelAc so the panel opens at that size.
        PanelGenislik = 640;
        PanelAc(s.No, govde, butonlar.ToArray());
    }
}
