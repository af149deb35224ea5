/*
 * Two stock pages share this file: one lists stock movements and records entries, exits, transfers
 * and counts through StokServisi, and the other shows current stock per product and depot, or only
 * the items below their minimum. Both fill a depot ComboBox with an "all depots" item followed by
 * Depolar(), and they re-run Yenile whenever that selection changes. Kur builds the columns and
 * actions, and Yenile reloads the data. The entry and detail panels call StokServisi and then
 * report the slip number. A wrong movement is never edited: it is reversed with a counter-entry
 * that needs a stated reason.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>Stok hareketleri: giriş, çıkış, transfer, sayım; hatalı kayıt ters kayıtla düzeltilir.</summary>
public sealed class StokHareketSayfasi : Sayfa
{
    readonly Tablo _t = new();
    readonly ComboBox _depo = new() { Width = 220 };
    /// <summary>
    /// Product and depot-name lookups keyed by id, read by the column selectors and by Ac; an id
    /// missing from them yields null, so the cell shows empty.
    /// </summary>
    Dictionary<int, Urun> _u = new();
    Dictionary<int, string> _d = new();

    public StokHareketSayfasi() : base("Stok hareketleri", "Giriş, çıkış, transfer, sayım, fire. Stok = hareketlerin toplamı; hatalı kayıt gerekçeli ters kayıtla düzeltilir.") { }

    /// <summary>
    /// Builds a new StokServisi on every access, so each call gets the page's current Db and O.
    /// </summary>
    StokServisi S => new(Db, O);

    protected override void Kur()
    {
        // The first item carries a null value, so choosing it makes the depot filter passed to
        // Hareketler null.
        _depo.ItemsSource = new[] { new Secenek(null, "Bütün depolar") }.Concat(Depolar()).ToList();
        _depo.SelectedIndex = 0;
        _depo.SelectionChanged += (_, _) => Yenile();
        _t.Kolon<StokHareket>("Zaman", h => h.Zaman, KolonTuru.TarihSaat)
          .Kolon<StokHareket>("Fiş", h => h.FisNo)
          .Kolon<StokHareket>("İşlem", h => StokServisi.TurAd(h.Tur), KolonTuru.Metin, 1.4)
          .Kolon<StokHareket>("Ürün", h => _u.GetValueOrDefault(h.UrunId)?.Ad, KolonTuru.Metin, 1.8)
          .Kolon<StokHareket>("Depo", h => _d.GetValueOrDefault(h.DepoId), KolonTuru.Metin, 1.4)
          .Kolon<StokHareket>("Miktar", h => h.Miktar, KolonTuru.Miktar, renk: h => h.Miktar < 0 ? "#18EF5F57" : "#183FBF7F")
          .Kolon<StokHareket>("Birim", h => _u.GetValueOrDefault(h.UrunId)?.Birim, KolonTuru.Metin, 0.6)
          .Kolon<StokHareket>("Teslim eden → alan", h => h.TeslimEden == "" && h.TeslimAlan == "" ? "" : h.TeslimEden + " → " + h.TeslimAlan, KolonTuru.Metin, 1.5)
          .Kolon<StokHareket>("Açıklama", h => h.Aciklama + (h.TersKayitId.HasValue ? " [düzeltildi]" : ""), KolonTuru.Metin, 1.8);
        _t.Acildi += o => Ac((StokHareket)o);
        // Entry actions exist only for users with stock write rights; without them the page offers
        // only viewing and export.
        if (Yazabilir("stok", "stok.yaz"))
        {
            Eylem("Giriş", () => Islem("giris"), "BirincilDugme", "Satın alma / açılış / iade girişi (Ctrl+N)");
            Eylem("Çıkış", () => Islem("cikis"));
            Eylem("Transfer", () => Islem("transfer"), ipucu: "Depolar arası (şantiyeye gönderim dahil)");
            Eylem("Sayım", () => Islem("sayim"));
        }
        DisaAktarEylemleri(k => _t.RaporTablosu("Stok hareketleri", "", k), _t);
        Icerik(ListeDuzeni(_t, _depo));
    }

    public override void Yenile()
    {
        // Lookups are reloaded before filling, so products and depots added since the last load
        // resolve to names.
        _u = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id);
        _d = Db.Depolar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // The as-casts turn the "all depots" item or a missing selection into a null depot id.
        _t.Doldur(S.Hareketler(null, (_depo.SelectedItem as Secenek)?.Deger as int?, null, null, null));
    }

    public override void Yeni()
    {
        // Applies the same write-rights guard as the action buttons before opening the entry form.
        if (Yazabilir("stok", "stok.yaz")) Islem("giris");
    }

    void Islem(string tur)
    {
        // Every form starts with a required product choice. The switch then adds fields for the
        // chosen type, and their keys must match the reads in the save callback below.
        var f = new Form().Secim("urun", "Ürün", Urunler(), null, true, true, "", true, true);
        switch (tur)
        {
            case "giris":
                f.Secim("tur", "Giriş türü", new List<Secenek>
                    {
                        new(StokHareketTuru.SatinAlmaGiris, "Satın alma girişi"),
                        new(StokHareketTuru.Acilis, "Açılış stoğu"),
                        new(StokHareketTuru.Iade, "Müşteriden iade"),
                    }, StokHareketTuru.SatinAlmaGiris, true, true, "", false, false)
                 .Secim("depo", "Depo", Depolar(), null, true, true, "", false, false)
                 .Miktar("miktar", "Miktar", null, true, "")
                 .Metin("birim", "Birim", "", false, "Boşsa ürünün stok birimi", false)
                 .Para("maliyet", "Birim maliyet (KDV hariç)", null, false, "TL");
                break;
            case "cikis":
                // Fire is preselected here. Iade appears both as a customer return under entry and
                // a supplier return under exit, so whether Giris or Cikis is called is what
                // separates the two.
                f.Secim("tur", "Çıkış türü", new List<Secenek>
                    {
                        new(StokHareketTuru.SatisCikis, "Satış çıkışı (belgesiz)"),
                        new(StokHareketTuru.Fire, "Fire"),
                        new(StokHareketTuru.Iade, "Tedarikçiye iade"),
                    }, StokHareketTuru.Fire, true, true, "", false, false)
                 .Secim("depo", "Depo", Depolar(), null, true, true, "", false, false)
                 .Miktar("miktar", "Miktar", null, true, "")
                 .Metin("birim", "Birim", "", false, "", false);
                break;
            case "transfer":
                // The source depot uses the key "depo", so the callback's shared read of "depo"
                // works for all four types; transfer also requires both handover names.
                f.Secim("depo", "Çıkış deposu", Depolar(), null, true, true, "", false, false)
                 .Secim("hedef", "Hedef depo / şantiye deposu", Depolar(), null, true, true, "", false, false)
                 .Miktar("miktar", "Miktar", null, true, "")
                 .Metin("birim", "Birim", "", false, "", false)
                 .Metin("eden", "Teslim eden", "", true, "", false)
                 .Metin("alan", "Teslim alan", "", true, "", false);
                break;
            // Count has no unit field: the counted amount is taken in the product's stock unit.
            case "sayim":
                f.Secim("depo", "Depo", Depolar(), null, true, true, "", false, false)
                 .Miktar("miktar", "Sayılan miktar (stok biriminde)", null, true, "");
                break;
        }
        f.CokSatir("aciklama", "Açıklama", "", "");
        var baslik = tur switch
        {
            "giris" => "Stok girişi",
            "cikis" => "Stok çıkışı",
            "transfer" => "Depolar arası transfer",
            _ => "Sayım",
        };
        // On Kaydet the callback reads the shared fields, dispatches by type to the matching
        // StokServisi method, shows the returned slip number and returns true.
        FormPaneli(baslik, f, () =>
        {
            // .Value relies on product and depot being required choices; every branch of the
            // switch defines a "depo" field.
            int urun = f.SeciliId("urun").Value;
            int depo = f.SeciliId("depo").Value;
            string aciklama = f.Metin("aciklama");
            string fisNo = tur switch
            {
                "giris" => S.Giris(urun, depo, f.Miktar("miktar"), f.Metin("birim"), f.Para("maliyet"), f.Secili<StokHareketTuru>("tur"), aciklama, "", ""),
                "cikis" => S.Cikis(urun, depo, f.Miktar("miktar"), f.Metin("birim"), f.Secili<StokHareketTuru>("tur"), aciklama, null, "", ""),
                "transfer" => S.Transfer(urun, depo, f.SeciliId("hedef").Value, f.Miktar("miktar"), f.Metin("birim"), f.Metin("eden"), f.Metin("alan"), aciklama, null),
                _ => S.Sayim(urun, depo, f.Miktar("miktar"), aciklama) ?? "fark yok",
            };
            Bildirim.Goster("Kaydedildi (" + fisNo + ").", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet", null, null, Array.Empty<Button>());
    }

    void Ac(StokHareket h)
    {
        var urun = _u.GetValueOrDefault(h.UrunId);
        var form = new Form()
            .SaltOkunur("Fiş", h.FisNo, false)
            .SaltOkunur("İşlem", StokServisi.TurAd(h.Tur), false)
            .SaltOkunur("Ürün", urun?.Ad ?? "", false)
            .SaltOkunur("Miktar", Miktar.Yaz(h.Miktar) + " " + urun?.Birim, false)
            .SaltOkunur("Depo", _d.GetValueOrDefault(h.DepoId, ""), false)
            .SaltOkunur("Birim maliyet", Para.Yaz(h.BirimMaliyetKurus), false)
            .SaltOkunur("Teslim eden", h.TeslimEden, false)
            .SaltOkunur("Teslim alan", h.TeslimAlan, false)
            .SaltOkunur("Kaydeden", h.Olusturan, false)
            .SaltOkunur("Zaman", Tarih.Yaz(h.Zaman), false)
            .SaltOkunur("Açıklama", h.Aciklama, true);
        var dugmeler = new List<Button>();
        // Reversal is offered only for a manual movement that is not yet reversed, is not itself a
        // reversal, is not tied to a document or work order, and only to users with write rights.
        if (!h.TersKayitId.HasValue && h.Tur != StokHareketTuru.TersKayit && !h.BelgeId.HasValue && !h.IsEmriId.HasValue && Yazabilir("stok", "stok.yaz"))
        {
            dugmeler.Add(Ui.Dugme("Ters kayıtla düzelt", () =>
            {
                // The prompt warns that every line on the same slip is reversed, not just the
                // opened row.
                var neden = Ui.Sor("Ters kayıt", "Düzeltme nedeni (fişteki bütün satırlar geri alınır):", "", false);
                // An empty or whitespace reason cancels, so no reversal is posted without one.
                if (string.IsNullOrWhiteSpace(neden)) return;
                S.TersKayit(h.Id, neden);
                Bildirim.Goster("Ters kayıt oluşturuldu.", BildirimTuru.Olumlu);
                // Closing the panel and reloading lets the reversed row show its corrected marker.
                PanelKapat();
                Yenile();
            }, "TehlikeDugme", "", null));
        }
        // The transfer slip is offered only from the negative side of a transfer, so one transfer
        // gives one button instead of two.
        if (h.Tur == StokHareketTuru.Transfer && h.Miktar < 0 && Var("disa.aktar"))
        {
            // Copies the slip number into a local for the lambda that BelgeAktar runs later.
            var fis = h.FisNo;
            dugmeler.Add(Ui.Dugme("Transfer fişi…",
                () => BelgeAktar(() => new SektorBelgeleri(Db, O).TransferFisi(fis), "Transfer fişi " + fis, "pdf"),
                "", "", null));
        }
        PanelGenislik = 520;
        PanelAc(h.FisNo, form.Ciz(2), dugmeler.ToArray());
    }
}

/// <summary>Mevcut stok ve min. stok altında uyarı.</summary>
public sealed class StokDurumuSayfasi : Sayfa
{
    readonly Tablo _t;
    readonly ComboBox _depo;
    /// <summary>
    /// Chooses between the full stock view and the critical-only view; set once in the constructor.
    /// </summary>
    bool Kritik;

    /// <summary>
    /// One class serves both views: the flag picks the title, description, query filter and layout,
    /// and whether the count forms appear.
    /// </summary>
    public StokDurumuSayfasi(bool kritik) : base(kritik ? "Kritik stok" : "Stok durumu",
        kritik ? "Minimum seviyenin altına düşen ürünler." : "Depo bazında güncel stok miktarları; değer ortalama maliyetle.")
    {
        Kritik = kritik;
        _t = new();
        _depo = new() { Width = 220 };
    }

    protected override void Kur()
    {
        _depo.ItemsSource = new[] { new Secenek(null, "Bütün depolar") }.Concat(Depolar()).ToList();
        _depo.SelectedIndex = 0;
        _depo.SelectionChanged += (_, _) => Yenile();
        _t.Kolon<StokSatir>("Kod", x => x.Urun.Kod)
          .Kolon<StokSatir>("Ürün", x => x.Urun.Ad, KolonTuru.Metin, 2.2)
          .Kolon<StokSatir>("Depo", x => x.Depo, KolonTuru.Metin, 1.5)
          .Kolon<StokSatir>("Raf", x => x.Urun.Raf)
          .Kolon<StokSatir>("Miktar", x => x.Miktar, KolonTuru.Miktar, renk: x => x.Kritik ? "#33EF5F57" : null)
          .Kolon<StokSatir>("Birim", x => x.Urun.Birim, KolonTuru.Metin, 0.6)
          .Kolon<StokSatir>("Min.", x => x.Urun.MinStok == 0 ? null : x.Urun.MinStok, KolonTuru.Miktar)
          .Kolon<StokSatir>("Ort. maliyet", x => x.OrtalamaMaliyet, KolonTuru.Para)
          .Kolon<StokSatir>("Değer", x => Para.Kurus(x.Miktar * Para.Tl(x.OrtalamaMaliyet)), KolonTuru.Para);
        // Count forms appear only in the full view for users with export rights; the bool argument
        // selects the blind form.
        if (!Kritik && Var("disa.aktar"))
        {
            Eylem("Sayım formu…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).SayimFormu(SeciliDepo(), false), "Stok sayım formu"),
                ipucu: "Seçili depo için sayım formu (sistem miktarıyla)");
            Eylem("Kör sayım formu…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).SayimFormu(SeciliDepo(), true), "Kör sayım formu"),
                ipucu: "Sistem miktarı yazılmadan sayım formu");
        }
        DisaAktarEylemleri(RaporHazirla);
        // The critical view hides the depot box, so its selection stays on the "all depots" item
        // set above and SeciliDepo returns null.
        Icerik(Kritik ? ListeDuzeni(_t) : ListeDuzeni(_t, _depo));
    }

    /// <summary>
    /// Queries with the selected depot and the critical flag through a fresh StokServisi.
    /// </summary>
    public override void Yenile() => _t.Doldur(new StokServisi(Db, O).StokListesi(SeciliDepo(), Kritik));

    /// <summary>
    /// Null for the "all depots" item or when nothing is selected.
    /// </summary>
    int? SeciliDepo() => (_depo.SelectedItem as Secenek)?.Deger as int?;

    /// <summary>
    /// Export builds its report through RaporServisi by key rather than from the grid rows, using
    /// the same depot filter.
    /// </summary>
    RaporTablo RaporHazirla()
        => new RaporServisi(Db, O).Olustur(Kritik ? "stok-kritik" : "stok-mevcut", new(DepoId: SeciliDepo()));
}
