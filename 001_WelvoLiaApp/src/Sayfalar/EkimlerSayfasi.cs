/*
 * Drives the crop-planting screen: a list of plantings with field names and the earliest allowed
 * harvest date, a detail panel for each planting, and side panels for fields, season cost and
 * grant/support records. All data goes through TarimServisi, created fresh on each access of S.
 * Yenile rebuilds the two lookup dictionaries before refilling the grid, because the grid's column
 * lambdas read them when rows are drawn. Forms are built with Form and handed to FormPaneli with a
 * save callback that rebuilds an entity from the form values and passes it to the service.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Bitkisel üretim süreci: ekim, gübre/ilaç/sulama işlemleri (stoktan girdi
/// düşümü), ilaçlamanın hasat öncesi bekleme süresi, hasat, verim ve kg maliyeti.
/// </summary>
public sealed class EkimlerSayfasi : Sayfa
{
    /// <summary>
    /// When true, Yenile asks the service for closed plantings as well; the "Kapananlar da" action
    /// flips it.
    /// </summary>
    private bool _hepsi;
    private readonly Tablo _t = new();
    private readonly TextBlock _ozet = Ui.Metin("", 12, "Metin3");
    /// <summary>
    /// Maps field id to field name for the Tarla column and the detail header; an unknown id shows
    /// as an empty string.
    /// </summary>
    private Dictionary<int, string> _tarla = [];
    /// <summary>
    /// Maps planting id to the earliest harvest date for plantings still in a spray waiting period.
    /// It feeds both the "Hasat en erken" column and its highlight. ToDictionary throws if the
    /// service returns the same planting twice.
    /// </summary>
    private Dictionary<int, DateOnly> _bek = [];

    public EkimlerSayfasi() : base("Ekimler", "Tarla ve ekim kaydı, gübre / ilaç / sulama işlemleri (stoktan girdi düşümü), ilaçlamanın hasat öncesi bekleme süresi, hasat, verim ve kg maliyeti.") { }

    /// <summary>
    /// Every read of S builds a new service over the same Db and O, so methods that make several
    /// calls store it once in a local.
    /// </summary>
    private TarimServisi S => new(Db, O);
    /// <summary>
    /// Re-evaluated on each read, so the permission check runs again wherever it is used.
    /// </summary>
    private bool TYaz => Yazabilir("tarim", "tarim.yaz");

    protected override void Kur()
    {
        // These lambdas run when rows are rendered, not now, so they always see the _tarla and
        // _bek set by the most recent Yenile.
        _t.Kolon<Ekim>("No", x => x.No, KolonTuru.Metin, 0.7)
          .Kolon<Ekim>("Tarla", x => _tarla.GetValueOrDefault(x.TarlaId, ""), KolonTuru.Metin, 1)
          .Kolon<Ekim>("Ürün", x => (x.Urun + " " + x.Cesit).Trim(), KolonTuru.Metin, 1.3)
          .Kolon<Ekim>("Sezon", x => x.Sezon, KolonTuru.Sayi, 1)
          .Kolon<Ekim>("Ekim", x => (object?)x.EkimTarihi, KolonTuru.Tarih, 1)
          .Kolon<Ekim>("Dekar", x => (object)x.AlanDekar, KolonTuru.Miktar, 1)
          .Kolon<Ekim>("Hasat en erken", x => _bek.TryGetValue(x.Id, out var d) ? d : (DateOnly?)null, KolonTuru.Tarih, 1, x => _bek.ContainsKey(x.Id) ? "#33F5A524" : null)
          .Kolon<Ekim>("Durum", x => TarimServisi.DurumAd(x.Durum), KolonTuru.Rozet, 1);
        // Grid rows are Ekim objects, so the opened item is cast back to open its detail panel.
        _t.Acildi += o => Ac((Ekim)o!);
        if (TYaz)
        {
            Eylem("+ Ekim", () => Formu(new Ekim { EkimTarihi = O.Saat.Bugun }), "BirincilDugme");
        }
        Eylem("Tarlalar", Tarlalar);
        Eylem("Destekler (ÇKS / hibe)", () => Destekler(O.Saat.Bugun.Year),
            "", "Destek ve hibe başvuruları, beklenen ve ödenen tutarlar (resmî sistemlere bağlı değildir)");
        if (O.Var("tarim.maliyet"))
        {
            // Only the report's title is used; the rows come from a separate SezonMaliyetleri call
            // for the same year.
            Eylem("Sezon maliyeti", () =>
            {
                var r = S.SezonRaporu(O.Saat.Bugun.Year);
                var t = new Tablo()
                    .Kolon<EkimMaliyet>("Ekim", x => x.Ekim.No).Kolon<EkimMaliyet>("Ürün", x => x.Ekim.Urun)
                    .Kolon<EkimMaliyet>("Toplam", x => (object)x.Toplam, KolonTuru.Para)
                    .Kolon<EkimMaliyet>("Hasat kg", x => (object?)x.HasatKg, KolonTuru.Miktar)
                    .Kolon<EkimMaliyet>("Verim kg/da", x => (object?)x.VerimKgDekar, KolonTuru.Miktar)
                    .Kolon<EkimMaliyet>("Kg maliyeti", x => (object?)x.KgMaliyet, KolonTuru.Para);
                t.Doldur(S.SezonMaliyetleri(O.Saat.Bugun.Year));
                // The width is set before PanelAc, and every panel on this page sets its own width
                // first.
                PanelGenislik = 760;
                PanelAc(r.Baslik, t.Grid);
            });
        }
        Eylem("Kapananlar da", () =>
        {
            _hepsi = !_hepsi;
            Yenile();
        });
        // ListeDuzeni places the grid together with the summary line that Yenile fills.
        Icerik(ListeDuzeni(_t, _ozet));
    }

    public override void Yenile()
    {
        var s = S;
        // Both dictionaries must be filled before _t.Doldur below, or the Tarla and harvest-date
        // columns would show values from the previous refresh.
        _tarla = s.Tarlalar(true).ToDictionary(x => x.Id, x => x.Ad);
        _bek = s.BeklemedekiEkimler().ToDictionary(x => x.Ekim.Id, x => x.HasatEnErken);
        var (alan, ekili, bos, acik, beklemede) = s.Ozet();
        // For example, alan 120, ekili 85, bos 35, acik 4, beklemede 1 produces the four counts
        // plus "· 1 ekim ilaç beklemesinde". When beklemede is 0, that last part is left out.
        _ozet.Text = $"{Miktar.Yaz(alan)} dekar tarla · {Miktar.Yaz(ekili)} ekili · {Miktar.Yaz(bos)} boş · {acik} açık ekim" +
            (beklemede > 0 ? $" · {beklemede} ekim ilaç beklemesinde" : "");
        _t.Doldur(s.Ekimler(_hepsi));
    }

    public override void Yeni()
    {
        if (TYaz)
        {
            Formu(new Ekim { EkimTarihi = O.Saat.Bugun });
        }
    }

    private void Formu(Ekim e)
    {
        var tarlalar = S.Tarlalar(false);
        // Without a selectable field a planting cannot be saved, so the user is told to create
        // fields first and no form opens.
        if (tarlalar.Count == 0)
        {
            Ui.Onayla("Tarla yok", "Önce tarla tanımlayın: Tarlalar.");
            return;
        }
        // Product choices are loaded only when the stock module is on. Otherwise the list is empty
        // and the harvest-to-stock field is never added.
        var urunler = O.ModulAcik("stok")
            ? Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad)).ToList()
            : [];
        // A new planting (TarlaId 0) defaults to the first field in the list. An existing one
        // keeps its own field.
        var f = new Form()
            .Secim("tarla", "Tarla", tarlalar.Select(x => new Secenek(x.Id, x.Ad + " · " + Miktar.Yaz(x.AlanDekar) + " da")), e.TarlaId == 0 ? tarlalar[0].Id : e.TarlaId, true)
            .Metin("urun", "Ürün", e.Urun, true, "ör. Buğday, Domates")
            .Metin("cesit", "Çeşit", e.Cesit)
            .Tarih("t", "Ekim tarihi", e.EkimTarihi, true)
            .Sayi("sezon", "Sezon (yıl)", e.Sezon == 0 ? null : e.Sezon)
            .Miktar("alan", "Ekili alan (dekar)", e.AlanDekar == 0 ? null : e.AlanDekar, true);
        if (urunler.Count > 0)
        {
            f.Secim("hasatUrun", "Hasat stoğa girsin (ürün kartı)", urunler, e.HasatUrunId, false, true, "", true);
        }
        f.CokSatir("not", "Not", e.Not);
        FormPaneli(e.Id == 0 ? "Yeni ekim" : e.No, f, () =>
        {
            // A new Ekim is built from the form values and only Id is copied from e. Any property
            // of e not listed here is not carried over into the saved object.
            var kayit = S.EkimKaydet(new Ekim
            {
                Id = e.Id,
                TarlaId = f.SeciliId("tarla")!.Value,
                Urun = f.Metin("urun"),
                Cesit = f.Metin("cesit"),
                EkimTarihi = f.TarihZorunlu("t"),
                Sezon = f.Sayi("sezon") ?? 0,
                AlanDekar = f.Miktar("alan"),
                HasatUrunId = urunler.Count > 0 ? f.SeciliId("hasatUrun") : e.HasatUrunId,
                Not = f.Metin("not")
            });
            Bildirim.Goster(kayit.No + " kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Ac(Ekim e)
    {
        // One service instance serves all the reads that build this panel.
        var s = S;
        var d = Ui.Dikey(
            Ui.Metin($"{e.Urun} {e.Cesit} · {_tarla.GetValueOrDefault(e.TarlaId, "")} · {Miktar.Yaz(e.AlanDekar)} dekar", 14, "Metin", System.Windows.FontWeights.SemiBold),
            Ui.Metin($"Ekim {Tarih.Yaz(e.EkimTarihi)} · sezon {e.Sezon} · {TarimServisi.DurumAd(e.Durum)}", 12.5, "Metin2"));
        var b = s.Bekleme(e.Id);
        // The waiting notice appears only while the earliest harvest date is still in the future.
        // For example, a spray with a 14-day wait on the 1st gives the 15th, which shows until the
        // 14th and is hidden from the 15th on.
        if (b is not null && b.HasatEnErken > O.Saat.Bugun)
        {
            d.Children.Add(Ui.Metin($"İlaç beklemesi: {b.Ilac} ({Tarih.Yaz(b.Ilaclama)}) → hasat en erken {Tarih.Yaz(b.HasatEnErken)}", 13, "Metin"));
        }
        d.Children.Add(Ui.Metin("İŞLEMLER", 11, "Metin3", System.Windows.FontWeights.SemiBold));
        foreach (var x in s.Islemler(e.Id))
        {
            // Quantity, waiting days and cost are each added only when greater than zero, so an
            // operation with none of them shows just date, type and description.
            d.Children.Add(Ui.Metin($"{Tarih.Yaz(x.Tarih)} · {x.Tur} · {x.Aciklama}" +
                (x.Miktar > 0 ? " · " + Miktar.Yaz(x.Miktar) : "") +
                (x.BeklemeGun > 0 ? $" · bekleme {x.BeklemeGun} gün" : "") +
                (x.MaliyetKurus > 0 ? " · " + Para.Yaz(x.MaliyetKurus) : ""), 12, "Metin2"));
        }
        var hasatlar = s.Hasatlar(e.Id);
        if (hasatlar.Count > 0)
        {
            d.Children.Add(Ui.Metin("HASAT", 11, "Metin3", System.Windows.FontWeights.SemiBold));
            foreach (var h in hasatlar)
            {
                d.Children.Add(Ui.Metin($"{Tarih.Yaz(h.Tarih)} · {Miktar.Yaz(h.MiktarKg)} kg" + (h.IscilikKurus > 0 ? " · işçilik " + Para.Yaz(h.IscilikKurus) : ""), 12, "Metin2"));
            }
        }
        // The cost line needs the "tarim.maliyet" check. Verim and kg cost appear only when the
        // service returns non-null values for them.
        if (O.Var("tarim.maliyet"))
        {
            var m = s.MaliyetGor(e.Id);
            d.Children.Add(Ui.Metin($"Maliyet {Para.Yaz(m.Toplam)} (girdi {Para.Yaz(m.Girdi)} · işçilik {Para.Yaz(m.Iscilik)} · kira payı {Para.Yaz(m.KiraPayi)})" +
                (m.VerimKgDekar is { } v ? " · verim " + Miktar.Yaz(v) + " kg/da" : "") +
                (m.KgMaliyet is { } k ? " · kg " + Para.Yaz(k) : ""), 13, "Metin", System.Windows.FontWeights.SemiBold));
        }
        var butonlar = new List<Button>();
        // Operation, harvest, edit and cancel buttons are offered only for a planting whose state
        // is Ekili and only to users who can write.
        if (TYaz && e.Durum == EkimDurumu.Ekili)
        {
            butonlar.Add(Ui.Dugme("+ İşlem", () => IslemFormu(e), "BirincilDugme"));
            butonlar.Add(Ui.Dugme("Hasat", () =>
            {
                var f = new Form()
                    .Tarih("t", "Tarih", O.Saat.Bugun, true)
                    .Miktar("kg", "Miktar (kg)", null, true)
                    .Para("isc", "Hasat işçiliği")
                    .Onay("son", "Son hasat (ekimi kapat)", true)
                    .Metin("not", "Not");
                FormPaneli("Hasat · " + e.No, f, () =>
                {
                    S.HasatGir(e.Id, f.TarihZorunlu("t"), f.Miktar("kg"), f.Para("isc"), f.Onay("son"), f.Metin("not"));
                    Bildirim.Goster("Hasat kaydedildi.", BildirimTuru.Olumlu);
                    return true;
                });
            }));
            butonlar.Add(Ui.Dugme("Düzenle", () => Formu(e)));
            butonlar.Add(Ui.Dugme("İptal", () =>
            {
                var n = Ui.Sor("Ekim iptali", "Neden (dolu, kuraklık, sürüldü…):");
                // An empty, whitespace-only or dismissed answer cancels nothing. Only a real
                // reason triggers Iptal.
                if (!string.IsNullOrWhiteSpace(n))
                {
                    S.Iptal(e.Id, n);
                    // The panel is closed and the list refreshed so the cancelled planting's new
                    // state shows in the grid.
                    PanelKapat();
                    Yenile();
                }
            }));
        }
        PanelGenislik = 620;
        if (Var("disa.aktar"))
        {
            // The export button depends only on the "disa.aktar" check, so it is also offered for
            // closed plantings.
            butonlar.Add(Ui.Dugme("Ekim kartı…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).EkimKarti(e.Id), "Ekim kartı " + e.No, "pdf")));
        }
        PanelAc(e.No, new ScrollViewer { Content = d, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, butonlar.ToArray());
    }

    private void IslemFormu(Ekim e)
    {
        // Drawing from stock needs both the module and the stock-write permission. Otherwise the
        // product and quantity fields are not shown.
        var stok = O.ModulAcik("stok") && O.Var("stok.yaz");
        var f = new Form()
            .Secim("tur", "İşlem", TarimServisi.IslemTurleri.Select(x => new Secenek(x, x)), "Gübreleme", true)
            .Tarih("t", "Tarih", O.Saat.Bugun, true)
            .Metin("acik", "Açıklama (ilaç / gübre adı)");
        if (stok)
        {
            f.Secim("urun", "Stoktan girdi", Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
                    .Select(x => new Secenek(x.Id, x.Ad + " (" + x.Birim + ")")).ToList(), null, false, true, "Seçilirse stoktan düşer, maliyet stoktan", true)
                .Miktar("miktar", "Kullanılan miktar");
        }
        f.Para("maliyet", "Tutar (stoksuz işlemde)")
         .Sayi("bekleme", "Hasat öncesi bekleme süresi, gün (ilaçlama)", null, false, "İlacın etiketindeki süre");
        FormPaneli("İşlem · " + e.No, f, () =>
        {
            var s = S;
            // Without stock, the product is passed as null and the quantity as 0. The manual
            // amount is always passed, and an empty waiting period becomes 0.
            s.IslemEkle(e.Id, f.SeciliMetin("tur")!, f.TarihZorunlu("t"), f.Metin("acik"),
                stok ? f.SeciliId("urun") : null, stok ? f.Miktar("miktar") : 0, f.Para("maliyet"), f.Sayi("bekleme") ?? 0);
            Bildirim.Goster("İşlem kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Tarlalar()
    {
        // Lists fields in a side panel. The grid's own rows are used, not the _tarla dictionary.
        var t = new Tablo()
            .Kolon<Tarla>("Tarla", x => x.Ad, KolonTuru.Metin, 1.4)
            .Kolon<Tarla>("Ada / parsel", x => x.AdaParsel, KolonTuru.Metin, 1)
            .Kolon<Tarla>("Dekar", x => (object)x.AlanDekar, KolonTuru.Miktar)
            .Kolon<Tarla>("Mülkiyet", x => x.Kiralik ? "Kiralık" : "Kendi", KolonTuru.Rozet)
            .Kolon<Tarla>("Yıllık kira", x => (object)x.YillikKiraKurus, KolonTuru.Para)
            .Kolon<Tarla>("Konum", x => x.Konum, KolonTuru.Metin, 1.4);
        t.Doldur(S.Tarlalar(true));
        if (TYaz)
        {
            // Rows open the edit form only for users who can write. For others the grid is
            // view-only.
            t.Acildi += o => TarlaFormu((Tarla)o!);
        }
        PanelGenislik = 820;
        // The "+ Tarla" button is added only with write access; otherwise the panel has no
        // buttons.
        PanelAc("Tarlalar", t.Grid, TYaz ? new[] { Ui.Dugme("+ Tarla", () => TarlaFormu(new Tarla()), "BirincilDugme") } : []);
    }

    private void TarlaFormu(Tarla g)
    {
        var f = new Form()
            .Metin("ad", "Ad", g.Ad, true)
            .Metin("ap", "Ada / parsel", g.AdaParsel)
            .Metin("konum", "Konum", g.Konum)
            .Miktar("alan", "Alan (dekar)", g.AlanDekar == 0 ? null : g.AlanDekar, true)
            .Onay("kira", "Kiralık", g.Kiralik)
            .Para("bedel", "Yıllık kira", g.YillikKiraKurus == 0 ? null : g.YillikKiraKurus)
            .Onay("aktif", "Aktif", g.Id == 0 || g.Aktif)
            .CokSatir("not", "Not", g.Not);
        FormPaneli(g.Id == 0 ? "Yeni tarla" : g.Ad, f, () =>
        {
            S.TarlaKaydet(new Tarla
            {
                Id = g.Id,
                Ad = f.Metin("ad"),
                AdaParsel = f.Metin("ap"),
                Konum = f.Metin("konum"),
                AlanDekar = f.Miktar("alan"),
                Kiralik = f.Onay("kira"),
                YillikKiraKurus = f.Onay("kira") ? f.Para("bedel") : 0,
                Aktif = f.Onay("aktif"),
                Not = f.Metin("not")
            });
            Bildirim.Goster("Tarla kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    /// <summary>Destekler: takip, resmî sistemlere bağlanılmaz.</summary>
    private void Destekler(int sezon)
    {
        // A local id-to-name map built for this panel, separate from _tarla.
        var tarla = S.Tarlalar(true).ToDictionary(x => x.Id, x => x.Ad);
        var t = new Tablo()
            .Kolon<TarimDestek>("Tür", x => x.Tur, KolonTuru.Metin, 1.6)
            .Kolon<TarimDestek>("Tarla / ürün", x => ((x.TarlaId is { } i ? tarla.GetValueOrDefault(i, "") : "") + " " + x.Urun).Trim(), KolonTuru.Metin, 1.2)
            .Kolon<TarimDestek>("Başvuru", x => (object?)x.BasvuruTarihi, KolonTuru.Tarih)
            .Kolon<TarimDestek>("Beklenen", x => (object)x.BeklenenKurus, KolonTuru.Para)
            .Kolon<TarimDestek>("Ödenen", x => (object)x.OdenenKurus, KolonTuru.Para)
            .Kolon<TarimDestek>("Durum", x => TarimServisi.DestekDurumAd(x.Durum), KolonTuru.Rozet, 0.8,
                x => x.Durum == DestekDurumu.Odendi ? "#223FBF7F" : x.Durum == DestekDurumu.Reddedildi ? "#33EF5F57" : null);
        t.Doldur(S.Destekler(sezon));
        t.Grid.MaxHeight = 420;
        // Rows always open DestekFormu, and that method itself decides between a read-only view
        // and an editable form.
        t.Acildi += o => DestekFormu((TarimDestek)o!);
        var (beklenen, odenen, bekleyen) = S.DestekOzeti(sezon);
        // The arrow buttons reopen this same panel for the previous or next season, so the user
        // can step through years one at a time.
        var alt = new List<Button> { Ui.Dugme("◀ " + (sezon - 1), () => Destekler(sezon - 1), "HayaletDugme"), Ui.Dugme((sezon + 1) + " ▶", () => Destekler(sezon + 1), "HayaletDugme") };
        if (TYaz)
        {
            // Inserted at index 0 so the add button comes before the season arrows.
            alt.Insert(0, Ui.Dugme("+ Destek", () => DestekFormu(new TarimDestek { Sezon = sezon, BasvuruTarihi = O.Saat.Bugun }), "BirincilDugme"));
        }
        PanelGenislik = 860;
        PanelAc($"Destekler · {sezon}", Ui.Dikey(
            Ui.Metin($"Beklenen {Para.Yaz(beklenen)} · ödenen {Para.Yaz(odenen)} · bekleyen {Para.Yaz(bekleyen)}. ÇKS, TKİ ve TKDK sistemlerine bağlantı yoktur; kayıtlar takip içindir. Gelen ödemeyi ön muhasebeye tahsilat olarak ayrıca girin.", 12, "Metin3"),
            Ui.Bosluk(6), t.Grid), alt.ToArray());
    }

    private void DestekFormu(TarimDestek k)
    {
        var f = new Form()
            .Sayi("sezon", "Sezon (yıl)", k.Sezon, true)
            .Secim("tur", "Tür", TarimServisi.DestekTurleri.Select(x => new Secenek(x, x)), k.Tur == "" ? null : k.Tur, true, true)
            .Secim("tarla", "Tarla (isteğe bağlı)", S.Tarlalar(true).Select(x => new Secenek(x.Id, x.Ad)), k.TarlaId, false, true)
            .Metin("urun", "Ürün", k.Urun)
            .Tarih("bas", "Başvuru tarihi", k.BasvuruTarihi, true)
            .Metin("no", "Başvuru no", k.BasvuruNo)
            .Para("beklenen", "Beklenen tutar", k.BeklenenKurus)
            .Secim("durum", "Durum", Enum.GetValues<DestekDurumu>().Select(x => new Secenek(x, TarimServisi.DestekDurumAd(x))), k.Durum, true)
            .Para("odenen", "Ödenen tutar", k.OdenenKurus)
            .Tarih("odeme", "Ödeme tarihi", k.OdemeTarihi)
            .CokSatir("not", "Not", k.Not);
        // Without write access the drawn form is shown with no save action.
        if (!TYaz)
        {
            PanelAc(k.Tur, f.Ciz(2));
            return;
        }
        FormPaneli(k.Id == 0 ? "Yeni destek kaydı" : k.Tur, f, () =>
        {
            var kayit = S.DestekKaydet(new TarimDestek
            {
                Id = k.Id,
                Sezon = f.Sayi("sezon") ?? 0,
                Tur = f.SeciliMetin("tur")!,
                TarlaId = f.SeciliId("tarla"),
                Urun = f.Metin("urun"),
                BasvuruTarihi = f.Tarih("bas") ?? O.Saat.Bugun,
                BasvuruNo = f.Metin("no"),
                BeklenenKurus = f.Para("beklenen"),
                Durum = f.Secili<DestekDurumu>("durum"),
                OdenenKurus = f.Para("odenen"),
                OdemeTarihi = f.Tarih("odeme"),
                Not = f.Metin("not")
            });
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            // The season is taken from the saved record, so the reopened list shows that record's
            // season even if it differs from the one that was open.
            var sezon = kayit.Sezon;
            // BeginInvoke queues the panel reopening on the dispatcher, so it runs only after this
            // save callback has returned.
            Dispatcher.BeginInvoke(() => Destekler(sezon));
            return true;
        });
    }
}
