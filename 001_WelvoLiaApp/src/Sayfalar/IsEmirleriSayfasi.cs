/*
 * Manages workshop work orders through a table page, an edit form with a draft materials list, a
 * detail panel, and a production stages panel. Yenile reloads three Id-to-name lookups and then
 * fills the table, whose columns read those lookups. A double-click on a row opens Ac. Ac's
 * actions call AtolyeServisi, SatinAlmaServisi or UretimAsamaServisi and then redraw the detail
 * panel or reload the list. Every write action is offered only when Yazabilir("atolye",
 * "atolye.yaz") allows it. Materials edited in Duzenle live only in a local tuple list until
 * Kaydet sends them to IsEmriKaydet.
 */
namespace WelvoLia.App.Sayfalar;

using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using MC = WelvoLia.Core.Cikti;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System;
using System.Collections.Generic;

/// <summary>1.17: İş emirleri — atölye üretimi. Malzeme listesi → ayırma → tüketim/fire → bitiş (mamul stoğa bir kez).</summary>
public sealed class IsEmirleriSayfasi : Sayfa
{
    /// <summary>
    /// The work order list. Its rows are IsEmri objects, which the Acildi handler below relies on
    /// when it casts.
    /// </summary>
    readonly Tablo _t = new();
    readonly CheckBox _kapanan = new() { Content = "Kapananları göster", VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Id-to-name lookups for customers (Cariler.Ad), staff (Personeller.AdSoyad) and workshops
    /// (Atolyeler.Ad). The column lambdas and Ac read them, so they are only as fresh as the last
    /// Yenile call.
    /// </summary>
    Dictionary<int, string> _c = new(), _p = new(), _a = new();

    public IsEmirleriSayfasi() : base("İş emirleri", "Atölye üretimi: malzeme listesi → ayırma → tüketim / fire → üretimi tamamla (mamul stoğa bir kez girer).") { }

    /// <summary>
    /// Each access builds a new AtolyeServisi on the page's Db and O, so no service state carries
    /// over between calls.
    /// </summary>
    AtolyeServisi A => new(Db, O);

    protected override void Kur()
    {
        // When Uzunluk is set, the measure column puts length × width (0 if width is empty) before
        // the quantity and unit. The target date cell is highlighted only when the date is before
        // Bugun and the status is not Kontrolde, TeslimEdildi or Iptal.
        _t.Kolon<IsEmri>("No", x => x.No, KolonTuru.Metin, 1).Kolon<IsEmri>("İş", x => x.Aciklama, KolonTuru.Metin, 2.2)
          .Kolon<IsEmri>("Müşteri", x => x.CariId is { } c ? _c.GetValueOrDefault(c) : "", KolonTuru.Metin, 1.4)
          .Kolon<IsEmri>("Ölçü / miktar", x => (x.Uzunluk is { } u ? Miktar.Yaz(u) + "×" + Miktar.Yaz(x.Genislik ?? 0) + " m · " : "") + Miktar.Yaz(x.Miktar) + " " + x.Birim, KolonTuru.Metin, 1.4)
          .Kolon<IsEmri>("Atölye", x => x.AtolyeId is { } at ? _a.GetValueOrDefault(at) : "")
          .Kolon<IsEmri>("Sorumlu", x => x.SorumluPersonelId is { } s ? _p.GetValueOrDefault(s) : "")
          .Kolon<IsEmri>("Hedef", x => x.HedefTeslim, KolonTuru.Tarih, 1, x => x.HedefTeslim is { } h && h < Bugun && x.Durum is not (IsEmriDurumu.Kontrolde or IsEmriDurumu.TeslimEdildi or IsEmriDurumu.Iptal) ? "#33EF5F57" : null)
          .Kolon<IsEmri>("Durum", x => AtolyeServisi.DurumAd(x.Durum), KolonTuru.Rozet, 1, x => x.Durum switch { IsEmriDurumu.Bekliyor => "#22F0782F", IsEmriDurumu.Kontrolde => "#263FBF7F", IsEmriDurumu.Iptal => "#22EF5F57", _ => null });
        // A double-click passes the row's Id to Ac. Ac then reloads the order from the database
        // instead of using the row object.
        _t.Acildi += o => Ac(((IsEmri)o).Id);
        // Toggling the checkbox reloads the list, because Yenile passes its state to IsEmirleri.
        _kapanan.Click += (_, _) => Yenile();

        if (Yazabilir("atolye", "atolye.yaz")) Eylem("+ İş emri", Yeni);
        // The export uses report key "is-emirleri" with a default RaporFiltre.
        DisaAktarEylemleri(() => new RaporServisi(Db, O).Olustur("is-emirleri", new RaporFiltre()));
        Icerik(ListeDuzeni(_t, _kapanan));
    }

    public override void Yenile()
    {
        // The lookups are rebuilt before Doldur, so new rows resolve names added since the last
        // refresh.
        _c = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        _p = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        _a = Db.Atolyeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // IsChecked is a nullable bool, and comparing it to true treats an indeterminate state as
        // unchecked.
        _t.Doldur(A.IsEmirleri(_kapanan.IsChecked == true));
    }

    public override void Yeni()
    {
        // Yeni checks the write permission itself, so a call from outside the page's button is
        // also blocked without rights. A new order starts today.
        if (Yazabilir("atolye", "atolye.yaz")) Duzenle(new IsEmri { Baslangic = Bugun });
    }

    void Duzenle(IsEmri e)
    {
        // When the stock module is off, the product, depot and material pickers get empty lists,
        // and the materials section is left out of the panel.
        var stok = O.ModulAcik("stok");
        var f = new Form()
            .Metin("aciklama", "İş tanımı", e.Aciklama, true, "", true)
            .Secim("cari", "Müşteri", Cariler(true), e.CariId, false, true, "", true)
            .Secim("urun", "Üretilecek ürün (stoklu mamul)", stok ? Urunler() : [], e.UrunId, false, true, "", true)
            .Secim("depo", "Mamul giriş deposu", stok ? Depolar() : [], e.GirisDepoId)
            // 1.18: ölçü — en/boy/yükseklik (m) ve adet; miktar (m²/m³) aşağıdaki düğmeyle hesaplanabilir
            .Miktar("u", "Uzunluk (m)", e.Uzunluk)
            .Miktar("g", "Genişlik (m)", e.Genislik)
            .Miktar("y", "Yükseklik / kalınlık (m)", e.Yukseklik)
            .Miktar("adet", "Adet", e.Adet, zorunlu: true)
            .Miktar("miktar", "Miktar", e.Miktar, zorunlu: true)
            .Secim("birim", "Birim", Metinler(Core.Servisler.Birimler.Liste), e.Birim, false, false)
            .Tarih("bas", "Başlangıç", e.Baslangic).Tarih("hedef", "Hedef teslim", e.HedefTeslim)
            .Secim("atolye", "Atölye", Atolyeler(), e.AtolyeId)
            .Secim("sorumlu", "Sorumlu personel", O.ModulAcik("personel") ? Personeller() : [], e.SorumluPersonelId)
            .CokSatir("gorseller", "Görsel dosyaları (satır başına bir yol)", e.GorselYollari);

        // malzeme listesi (taslak — kaydetmeden önce)
        var mal = e.Malzemeler.Select(m => (m.Id, m.UrunId, m.DepoId, m.Gereken, m.Tuketilen)).ToList();
        // Holds the drawn draft material rows. Ciz clears and refills it on every change.
        var mp = new StackPanel();
        // Ciz reloads products and depots on each call, then draws one line per tuple in mal. In
        // each tuple, Item2 is the product, Item3 the depot, Item4 the amount needed and Item5 the
        // amount consumed.
        void Ciz()
        {
            mp.Children.Clear();
            var urunler = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id);
            var depolar = Db.Depolar.AsNoTracking().ToDictionary(d => d.Id, d => d.Ad);
            foreach (var m in mal.ToList())
            {
                var satir = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                // Only lines with nothing consumed (Item5 == 0) get a remove button. Removing
                // matches by tuple value, so of two identical new lines the first one is dropped.
                if (m.Item5 == 0) { var sil = Ui.Dugme("✕", () => { mal.Remove(m); Ciz(); }, "HayaletDugme"); sil.Margin = new Thickness(0); DockPanel.SetDock(sil, Dock.Right); satir.Children.Add(sil); }
                satir.Children.Add(Ui.Metin($"• {urunler.GetValueOrDefault(m.Item2)?.Ad} — {Miktar.Yaz(m.Item4)} {urunler.GetValueOrDefault(m.Item2)?.Birim} ({depolar.GetValueOrDefault(m.Item3)}){(m.Item5 > 0 ? " · tüketilen " + Miktar.Yaz(m.Item5) : "")}", 12.5, renk: "Metin"));
                mp.Children.Add(satir);
            }
            // An empty draft shows a placeholder line instead of a blank panel.
            if (mal.Count == 0) mp.Children.Add(Ui.Metin("Malzeme eklenmedi.", 12.5, renk: "Metin3"));
        }
        Ciz();
        // The depot picker defaults to the first depot's Id, or null when there are no depots.
        var mf = new Form().Secim("mu", "Malzeme", stok ? Urunler() : [], null, false, true, "", true)
            .Secim("md", "Depo", stok ? Depolar() : [], Db.Depolar.Select(d => (int?)d.Id).FirstOrDefault()).Miktar("mm", "Gereken miktar");
        var malAdd = Ui.Dugme("+ Malzeme ekle", () =>
        {
            // Each failed check throws IsKuraliHatasi, so nothing is added to mal.
            if (mf.SeciliId("mu") is not { } u) throw new IsKuraliHatasi("Malzeme seçin.");
            if (mf.SeciliId("md") is not { } d) throw new IsKuraliHatasi("Depo seçin.");
            var g = mf.Miktar("mm"); if (g <= 0) throw new IsKuraliHatasi("Miktar yazın.");
            // New lines get Id 0 and zero consumed, so they stay removable until saved and used.
            mal.Add((0, u, d, g, 0)); Ciz();
        });

        // ölçü hesapla: m² / m³ alanına formüldeki sonucu yazar (elle de düzenlenebilir)
        var olcuHesap = Ui.Dugme("m² / m³ hesapla", () =>
        {
            // MiktarBos returns null for empty fields, and Adet falls back to 1 when left blank.
            var u = f.MiktarBos("u"); var g = f.MiktarBos("g"); var y = f.MiktarBos("y");
            var adet = f.MiktarBos("adet") ?? 1;
            if (u is null || g is null) throw new IsKuraliHatasi("Uzunluk ve genişliği yazın.");
            // A filled height picks Hacim, otherwise Alan. For example, u=2, g=3 and no y goes to
            // Alan(2, 3, adet).
            var sonuc = y is not null ? OlcuHesap.Hacim(u.Value, g.Value, y.Value, adet) : OlcuHesap.Alan(u.Value, g.Value, adet);
            // The computed total overwrites the quantity field, which can still be edited by hand
            // afterwards.
            f.MetinYaz("miktar", Miktar.Yaz(sonuc.Toplam));
            ((ComboBox)f.Kontrol("birim")).SelectedItem = ((List<Secenek>)((ComboBox)f.Kontrol("birim")).ItemsSource).FirstOrDefault(x => (string)x.Deger == sonuc.Birim);
            Bildirim.Goster(sonuc.Aciklama, BildirimTuru.Bilgi);
        });

        PanelGenislik = 760;
        // The materials section is shown only when the stock module is on. Otherwise an empty
        // vertical panel is passed.
        var gov = stok
            ? Ui.Dikey(Ui.Stil("Malzeme listesi", "BolumBaslik"), mp, Ui.Bosluk(6), mf.Ciz(3), malAdd)
            : Ui.Dikey();
        // A new order (Id 0) gets a generic title, and an existing one shows its number.
        FormPaneli(e.Id == 0 ? "Yeni iş emri" : e.No, f, () =>
        {
            // Kaydet builds a new IsEmri from the form fields and keeps Id and SiparisId from the
            // loaded order.
            A.IsEmriKaydet(new IsEmri
            {
                Id = e.Id, SiparisId = e.SiparisId, Aciklama = f.Metin("aciklama"), CariId = f.SeciliId("cari"), UrunId = f.SeciliId("urun"),
                GirisDepoId = f.SeciliId("depo"), Uzunluk = f.MiktarBos("u"), Genislik = f.MiktarBos("g"), Yukseklik = f.MiktarBos("y"), Adet = f.Miktar("adet"),
                Miktar = f.Miktar("miktar"), Birim = f.SeciliMetin("birim"), Baslangic = f.Tarih("bas"), HedefTeslim = f.Tarih("hedef"),
                AtolyeId = f.SeciliId("atolye"), SorumluPersonelId = f.SeciliId("sorumlu"), GorselYollari = f.Metin("gorseller"),
                Malzemeler = mal.Select(m => new IsEmriMalzeme { Id = m.Item1, UrunId = m.Item2, DepoId = m.Item3, Gereken = m.Item4 }).ToList()
            });
            Bildirim.Goster("İş emri kaydedildi.", BildirimTuru.Olumlu); return true;
        }, "Kaydet", null, gov, olcuHesap);
    }

    void Ac(int id)
    {
        // First throws if the id no longer exists. The order is read untracked together with its
        // materials.
        var e = Db.IsEmirleri.Include(x => x.Malzemeler).AsNoTracking().First(x => x.Id == id);
        var panel = new StackPanel();
        panel.Children.Add(new Form().SaltOkunur("Durum", AtolyeServisi.DurumAd(e.Durum)).SaltOkunur("Müşteri", e.CariId is { } c ? _c.GetValueOrDefault(c, "") : "—")
            .SaltOkunur("Miktar", Miktar.Yaz(e.Miktar) + " " + e.Birim)
            .SaltOkunur("Ölçü", e.Uzunluk is { } u ? $"{Miktar.Yaz(u)} × {Miktar.Yaz(e.Genislik ?? 0)}" + (e.Yukseklik is { } y ? " × " + Miktar.Yaz(y) : "") + $" m · {Miktar.Yaz(e.Adet)} adet" : "—")
            .SaltOkunur("Hedef teslim", Tarih.Yaz(e.HedefTeslim)).SaltOkunur("Sorumlu", e.SorumluPersonelId is { } s ? _p.GetValueOrDefault(s, "") : "—")
            .SaltOkunur("Açıklama", e.Aciklama, true).Ciz(2));
        // Image paths are split by line and trimmed, and paths that do not exist as files are
        // skipped. Any image that fails to load is ignored by the empty catch.
        if (e.GorselYollari.Trim() != "")
        {
            var rp = new WrapPanel();
            foreach (var yol in e.GorselYollari.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(System.IO.File.Exists))
                try { rp.Children.Add(new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(yol)), Height = 110, Margin = new Thickness(0, 0, 8, 8) }); } catch { }
            panel.Children.Add(rp);
        }
        if (e.Malzemeler.Count > 0)
        {
            panel.Children.Add(Ui.Stil("Malzemeler", "BolumBaslik"));
            // Eksik shows blank when it is zero and is highlighted when it is above zero. Stock
            // shows m.Mevcut.
            var mt = new Tablo().Kolon<MalzemeIhtiyac>("Malzeme", m => m.Urun.Ad, KolonTuru.Metin, 2).Kolon<MalzemeIhtiyac>("Gereken", m => m.Satir.Gereken, KolonTuru.Miktar).Kolon<MalzemeIhtiyac>("Ayrılan", m => m.Satir.Ayrilan, KolonTuru.Miktar)
                .Kolon<MalzemeIhtiyac>("Tüketilen", m => m.Satir.Tuketilen, KolonTuru.Miktar).Kolon<MalzemeIhtiyac>("Fire", m => m.Satir.Fire, KolonTuru.Miktar).Kolon<MalzemeIhtiyac>("Stok", m => m.Mevcut, KolonTuru.Miktar)
                .Kolon<MalzemeIhtiyac>("Eksik", m => m.Eksik == 0 ? null : m.Eksik, KolonTuru.Miktar, 1, m => m.Eksik > 0 ? "#33EF5F57" : null);
            // Needed, reserved, consumed, scrap and shortage figures come from MalzemeIhtiyaci,
            // not from the order loaded above.
            var mals = A.MalzemeIhtiyaci(id);
            mt.Doldur(mals); mt.Grid.MaxHeight = 240;
            // 1.17.1: malzeme satırına çift tık → tüketim / fire kaydı (stoktan düşer)
            if (Yazabilir("atolye", "atolye.yaz") && e.Durum is not (IsEmriDurumu.TeslimEdildi or IsEmriDurumu.Iptal))
                mt.Acildi += o =>
                {
                    var m = (MalzemeIhtiyac)o;
                    var tf = new Form().SaltOkunur("Malzeme", m.Urun.Ad)
                        .Miktar("m", "Miktar (" + m.Urun.Birim + ")", Math.Max(0, m.Satir.Gereken - m.Satir.Tuketilen), zorunlu: true)
                        .Onay("fire", "Fire olarak kaydet")
                        .Metin("ac", "Açıklama");
                    FormPaneli("Malzeme tüketimi", tf, () =>
                    {
                        // Passes the material line Id, the amount, the scrap flag and a note to
                        // Tuket.
                        A.Tuket(m.Satir.Id, tf.Miktar("m"), tf.Onay("fire"), tf.Metin("ac"));
                        Bildirim.Goster("Stoktan düşüldü.", BildirimTuru.Olumlu);
                        // Reopens the detail panel so the table shows the new figures, and returns
                        // false.
                        Ac(id);
                        return false;
                    }, "Stoktan düş");
                };
            panel.Children.Add(mt.Grid);
            panel.Children.Add(Ui.Metin("Tüketim / fire girmek için malzeme satırına çift tıklayın.", 11.5, renk: "Metin3"));
        }
        var b = new List<System.Windows.Controls.Button>();
        if (Yazabilir("atolye", "atolye.yaz") && e.Durum is not (IsEmriDurumu.TeslimEdildi or IsEmriDurumu.Iptal))
        {
            b.Add(Ui.Dugme("Düzenle", () => Duzenle(Db.IsEmirleri.Include(x => x.Malzemeler).AsNoTracking().First(x => x.Id == id))));
            // Reserving relies on the enum order: only statuses at or below Bekliyor offer it, and
            // only when the order has materials.
            if (e.Malzemeler.Count > 0 && e.Durum <= IsEmriDurumu.Bekliyor)
                b.Add(Ui.Dugme("Malzeme ayır", () => { A.Ayir(id); Bildirim.Goster("Mevcut stok iş emrine ayrıldı.", BildirimTuru.Olumlu); Ac(id); }));
            // Completion is offered only while UretimGirisiYapildi is false, so finished goods are
            // entered once.
            if (!e.UretimGirisiYapildi)
                b.Add(Ui.Dugme("Üretimi tamamla", () =>
                {
                    // Cancelling the confirmation returns before any stock change.
                    if (!Ui.Onayla("Üretimi tamamla", "Kalan gerekli malzeme stoktan düşülür ve (varsa) mamul giriş deposuna alınır. Bu işlem bir kez yapılır.", "Tamamla")) return;
                    // kalaniTuket: true asks the service to consume what remains. The panel then
                    // closes and the list reloads to show the new status.
                    A.UretimiTamamla(id, kalaniTuket: true); Bildirim.Goster("Üretim tamamlandı.", BildirimTuru.Olumlu); PanelKapat(); Yenile();
                }, "BirincilDugme"));
            // 1.17.4: eksik malzemeler için tek tıkla satın alma talebi (açık talebi olanlar atlanır)
            if (Yazabilir("stok", "stok.yaz") && e.Malzemeler.Count > 0)
                b.Add(Ui.Dugme("Eksikler için satın alma talebi", () =>
                {
                    // adet is the number of requests opened. Zero means every missing material
                    // already had an open request.
                    var adet = new SatinAlmaServisi(Db, O).IsEmrindenTalep(id);
                    Bildirim.Goster(adet == 0 ? "Eksik malzemelerin hepsi için zaten açık talep var." : $"{adet} satın alma talebi açıldı (Stok › Satın alma talepleri).",
                        adet == 0 ? BildirimTuru.Bilgi : BildirimTuru.Uyari);
                }));
            b.Add(Ui.Dugme("Aşamalar", () => Asamalar(id)));
            b.Add(Ui.Dugme("Durum…", () =>
            {
                // Offers every IsEmriDurumu value with its display name, preselecting the current
                // status.
                var df = new Form().Secim("d", "Yeni durum", EnumSec<IsEmriDurumu>(AtolyeServisi.DurumAd), e.Durum, true);
                FormPaneli("Durum değiştir", df, () => { A.Durum(id, df.Secili<IsEmriDurumu>("d")); return true; });
            }));
        }
        // 1.17.3: üretim aşamalarının özeti
        var asamalar = new UretimAsamaServisi(Db, O).Asamalar(id);
        if (asamalar.Count > 0)
            panel.Children.Insert(1, Ui.Metin($"Üretim aşamaları: {asamalar.Count(a => a.Durum == AsamaDurumu.Bitti)}/{asamalar.Count} bitti"
                + (asamalar.FirstOrDefault(a => a.Durum == AsamaDurumu.Surdu) is { } suren ? " · şu an: " + suren.Ad : ""), 12.5, renk: "Metin2"));
        // The export buttons are added whenever disa.aktar is allowed, even for delivered or
        // cancelled orders.
        if (Var("disa.aktar"))
            b.Add(Ui.Dugme("İş emri formu…", () => BelgeAktar(() => new MC.CiktiServisi(Db, O).IsEmriFormu(e.Id), "İş emri " + e.No, "pdf")));
        if (Var("disa.aktar"))
            b.Add(Ui.Dugme("Kalite kontrol formu…", () => BelgeAktar(() => new MC.SektorBelgeleri(Db, O).KaliteKontrolFormu(e.Id), "Kalite kontrol " + e.No, "pdf")));
        PanelGenislik = 780;
        PanelAc(e.No + " · " + e.Aciklama, panel, b.ToArray());
    }

    /// <summary>1.17.3: iş emrinin üretim aşamaları — sırayla ilerler (önceki bitmeden sonraki bitmez), tüm aşamalar bitince iş emri Kontrolde'ye geçer.</summary>
    void Asamalar(int id)
    {
        // Builds the stage list panel. Every action redraws it by calling Asamalar(id) again.
        var uas = new UretimAsamaServisi(Db, O);
        var liste = uas.Asamalar(id);
        var yazan = Yazabilir("atolye", "atolye.yaz");
        var panel = new StackPanel();
        if (liste.Count == 0)
        {
            // With no stages, the panel shows the template's stage names joined by arrows.
            panel.Children.Add(Ui.Metin("Bu iş emrinin aşaması yok. Firma şablonundan ekleyebilirsiniz: " + string.Join(" → ", uas.Sablon), 12.5, renk: "Metin2"));
            if (yazan) panel.Children.Add(Ui.Dugme("Şablondan aşamaları ekle", () => { uas.SablondanEkle(id); Asamalar(id); }, "BirincilDugme"));
        }
        foreach (var a in liste)
        {
            var satir = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            if (yazan)
            {
                var dugmeler = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                DockPanel.SetDock(dugmeler, Dock.Right);
                // Start appears only for waiting stages. Finish appears for any stage not
                // finished, and a finished stage gets undo instead, which clears the responsible
                // name. Each action also calls Yenile, since stage changes can move the order's
                // status.
                if (a.Durum == AsamaDurumu.Bekliyor) dugmeler.Children.Add(Ui.Dugme("Başlat", () => { uas.Ilerle(a.Id, AsamaDurumu.Surdu, O.Kullanici.AdSoyad); Asamalar(id); Yenile(); }, "HayaletDugme"));
                if (a.Durum != AsamaDurumu.Bitti) dugmeler.Children.Add(Ui.Dugme("Bitir", () => { uas.Ilerle(a.Id, AsamaDurumu.Bitti, O.Kullanici.AdSoyad); Asamalar(id); Yenile(); }, "HayaletDugme"));
                else dugmeler.Children.Add(Ui.Dugme("Geri al", () => { uas.Ilerle(a.Id, AsamaDurumu.Bekliyor, ""); Asamalar(id); Yenile(); }, "HayaletDugme"));
                satir.Children.Add(dugmeler);
            }
            // A running stage shows its start date, a finished one its end date, and any other
            // stage shows as waiting.
            var durum = a.Durum == AsamaDurumu.Surdu ? "● sürüyor" + (a.Baslangic is { } b ? " (" + Tarih.Yaz(b) + ")" : "") : a.Durum == AsamaDurumu.Bitti ? "✓ bitti" + (a.Bitis is { } bi ? " " + Tarih.Yaz(bi) : "") : "○ bekliyor";
            satir.Children.Add(Ui.Metin($"{a.Sira}. {a.Ad}   {durum}{(a.Sorumlu != "" ? " · " + a.Sorumlu : "")}", 13, renk: a.Durum == AsamaDurumu.Bitti ? "Metin3" : "Metin"));
            panel.Children.Add(satir);
        }
        panel.Children.Add(Ui.Bosluk(8));
        panel.Children.Add(Ui.Metin("Önceki aşama bitmeden sonraki bitirilemez. İlk aşama başlayınca iş emri \"Üretimde\", hepsi bitince \"Kontrolde\" olur. Şablon: Ayarlar › Tanımlar.", 11.5, renk: "Metin3"));
        // Going back reopens the order's detail panel, which reloads it from the database.
        PanelAc("Üretim aşamaları", panel, Ui.Dugme("İş emrine dön", () => Ac(id), "HayaletDugme"));
    }
}
