/*
 * Shows the machine inventory one machine per row, with a status filter and a box that finds a
 * machine by inventory number or scanned code. Kur builds the grid, filter and scan box. Yenile
 * reloads the location and personnel name lookups before filling the grid, because the columns
 * read them. Ac opens a detail panel with a QR image, photos, a timeline and status-dependent
 * actions. Duzenle and DevirFormu open forms that save through MakineServisi, and Ac reuses their
 * results when reopened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>Makine envanteri: her makine tek tek izlenir (stok miktarıyla karışmaz); envanter no/QR ile bul, teslimde zimmet oluşur.</summary>
public sealed class MakinelerSayfasi : Sayfa
{
    /// <summary>
    /// Grid of Makine rows; Acildi on a row opens the detail panel.
    /// </summary>
    private readonly Tablo _t = new();
    private readonly TextBox _qr = new() { Width = 230, ToolTip = "Envanter no ya da QR / barkod okutun, Enter" };
    private readonly ComboBox _durum = new() { Width = 170 };
    /// <summary>
    /// _k maps location id to name and _p maps personnel id to full name. Both are rebuilt by
    /// Yenile and read by the grid columns, Ac and DevirFormu. Until Yenile runs they are empty, so
    /// names show blank.
    /// </summary>
    private Dictionary<int, string> _k = new(), _p = new();

    public MakinelerSayfasi() : base("Makine envanteri", "MAKİNE VE DEMİRBAŞ: her makine tek tek izlenir (stok miktarıyla karışmaz). Envanter no / QR / barkod okutarak bulun.")
    {
    }

    /// <summary>
    /// Every read of M builds a new service from Db and O. Ac captures one instance in s so that
    /// all of its actions share it.
    /// </summary>
    private MakineServisi M => new(Db, O);

    protected override void Kur()
    {
        // The first option carries a null value. Yenile passes it on as a null status, so this
        // option applies no status value.
        _durum.ItemsSource = new Secenek[] { new(null, "Bütün durumlar") }.Concat(EnumSec<MakineDurumu>(MakineServisi.DurumAd)).ToList();
        _durum.SelectedIndex = 0;
        _durum.SelectionChanged += (_, _) => Yenile();
        // Only Enter starts a lookup. If Bul throws, Clear and Ac are skipped, so the scanned text
        // stays in the box.
        _qr.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            Ui.Guvenli(() =>
            {
                var m = M.Bul(_qr.Text);
                _qr.Clear();
                Ac(m.Id);
            });
        };
        System.Windows.Automation.AutomationProperties.SetName(_qr, "QR / envanter no");
        // The Konum and Kimde columns look names up at render time; an unknown id gives null and
        // shows empty. A row whose next maintenance date is on or before Bugun gets a highlight,
        // so a date equal to today is highlighted.
        _t.Kolon<Makine>("Envanter", m => m.EnvanterNo).Kolon<Makine>("Makine", m => m.Ad, KolonTuru.Metin, 2)
            .Kolon<Makine>("Marka / model", m => (m.Marka + " " + m.Model).Trim(), KolonTuru.Metin, 1.4).Kolon<Makine>("Seri no", m => m.SeriNo)
            .Kolon<Makine>("Durum", m => MakineServisi.DurumAd(m.Durum), KolonTuru.Rozet, 1, m => MakineOrtak.DurumRenk(m.Durum))
            .Kolon<Makine>("Konum", m => m.KonumId is { } k ? _k.GetValueOrDefault(k) : "", KolonTuru.Metin, 1.3)
            .Kolon<Makine>("Kimde", m => m.SorumluPersonelId is { } p ? _p.GetValueOrDefault(p) : "", KolonTuru.Metin, 1.3)
            .Kolon<Makine>("Sonraki bakım", m => m.SonrakiBakim, KolonTuru.Tarih, 1, m => m.SonrakiBakim is { } d && d <= Bugun ? "#33E8B339" : null);
        _t.Acildi += o => Ac(((Makine)o).Id);
        // Adding machines and the delivery desk are offered only with write permission.
        if (Yazabilir("makine", "makine.yaz"))
        {
            Eylem("+ Makine", Yeni, "BirincilDugme");
            Eylem("Teslim / iade masası", () => AnaPencere.Git("makine/teslim"));
        }
        // The export always uses an empty RaporFiltre, so it ignores the status chosen in the
        // filter box.
        DisaAktarEylemleri(() => new RaporServisi(Db, O).Olustur("makine-envanter", new RaporFiltre()));
        Icerik(ListeDuzeni(_t, Ui.IpucluKutu(_qr, "QR / envanter no okutun…"), _durum));
        // Focusing the scan box on load lets a barcode scanner type straight into it.
        Loaded += (_, _) => _qr.Focus();
    }

    public override void Yenile()
    {
        // The lookups are rebuilt before Doldur because the column lambdas read them while the
        // grid fills.
        _k = Db.MakineKonumlari.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        _p = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        _t.Doldur(M.Makineler((_durum.SelectedItem as Secenek)?.Deger as MakineDurumu?));
    }

    public override void Yeni()
    {
        // The permission is checked again here because Yeni is a public override that can be
        // called without the button.
        if (!Yazabilir("makine", "makine.yaz"))
        {
            return;
        }
        // The default location is the first id the query returns. The cast to int? makes an empty
        // location table give null rather than 0.
        Duzenle(new Makine { KonumId = Db.MakineKonumlari.Select(k => (int?)k.Id).FirstOrDefault() });
    }

    private void Duzenle(Makine m)
    {
        var f = new Form()
            .Metin("ad", "Makine / demirbaş adı", m.Ad, true, genis: true)
            .Metin("env", "Envanter no", m.EnvanterNo, false, ipucu: "Boşsa otomatik (MK-000001)")
            .Metin("kategori", "Kategori", m.Kategori).Metin("marka", "Marka", m.Marka).Metin("model", "Model", m.Model)
            .Metin("seri", "Seri no", m.SeriNo)
            .Tarih("alim", "Satın alma tarihi", m.SatinAlmaTarihi).Para("fiyat", "Alış fiyatı", m.AlisFiyatKurus)
            .Tarih("garanti", "Garanti bitişi", m.GarantiBitis).Tarih("bakim", "Sonraki bakım", m.SonrakiBakim);
        // The initial location is asked only for new machines; on save, an existing machine keeps
        // its current KonumId.
        if (m.Id == 0)
        {
            f.Secim("konum", "İlk konum", Konumlar(), m.KonumId, true, true);
        }
        f.CokSatir("aksesuar", "Aksesuarlar (teslimde kontrol edilir)", m.Aksesuarlar)
            .CokSatir("foto", "Fotoğraf dosyaları (satır başına bir yol)", m.FotoYollari)
            .CokSatir("aciklama", "Açıklama", m.Aciklama);
        // The active flag is editable only for existing machines; new ones save as active because
        // m.Id == 0 decides Aktif first.
        if (m.Id != 0)
        {
            f.Onay("aktif", "Aktif (envanterde)", m.Aktif);
        }
        var foto = Ui.Dugme("Fotoğraf ekle…", () =>
        {
            var d = new Microsoft.Win32.OpenFileDialog { Filter = "Görsel|*.png;*.jpg;*.jpeg;*.webp", Multiselect = true };
            if (d.ShowDialog() == true)
            {
                // Chosen files are appended to the existing lines and blank lines are dropped. For
                // example, "a.png\n\n" plus b.jpg becomes "a.png\nb.jpg".
                f.MetinYaz("foto", string.Join("\n", f.Metin("foto").Split('\n', StringSplitOptions.RemoveEmptyEntries).Concat(d.FileNames)));
            }
        });
        FormPaneli(m.Id == 0 ? "Yeni makine" : m.EnvanterNo, f, () =>
        {
            // A fresh Makine is built from the form with m's Id. Durum and SorumluPersonelId are
            // not set on it, so status and holder change only through the service's own actions.
            M.MakineKaydet(new Makine
            {
                Id = m.Id, Ad = f.Metin("ad"), EnvanterNo = f.Metin("env"), Kategori = f.Metin("kategori"),
                Marka = f.Metin("marka"), Model = f.Metin("model"), SeriNo = f.Metin("seri"),
                SatinAlmaTarihi = f.Tarih("alim"), AlisFiyatKurus = f.Para("fiyat"), GarantiBitis = f.Tarih("garanti"),
                SonrakiBakim = f.Tarih("bakim"), KonumId = m.Id == 0 ? f.SeciliId("konum") : m.KonumId,
                Aksesuarlar = f.Metin("aksesuar"), FotoYollari = f.Metin("foto"), Aciklama = f.Metin("aciklama"),
                Aktif = m.Id == 0 || f.Onay("aktif"),
            });
            Bildirim.Goster("Makine kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, ek: new[] { foto });
    }

    internal void Ac(int id)
    {
        var s = M;
        // First throws if the id no longer exists. AsNoTracking reads a fresh copy each time the
        // panel opens.
        var m = Db.Makineler.AsNoTracking().First(x => x.Id == id);
        var yigin = new StackPanel();
        var ust = new DockPanel();
        // Any failure while making or decoding the QR image only leaves the image out; the details
        // still show.
        try
        {
            var png = MakineServisi.QrPng(MakineServisi.QrIcerik(m), 6);
            var img = new Image
            {
                Width = 120,
                Height = 120,
                Margin = new Thickness(12, 0, 0, 0),
            };
            var kaynak = new System.Windows.Media.Imaging.BitmapImage();
            using (var ms = new MemoryStream(png))
            {
                kaynak.BeginInit();
                // OnLoad makes the bitmap read the whole stream during EndInit, so disposing the
                // MemoryStream right after does not blank the image.
                kaynak.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                kaynak.StreamSource = ms;
                kaynak.EndInit();
            }
            img.Source = kaynak;
            DockPanel.SetDock(img, Dock.Right);
            ust.Children.Add(img);
        }
        catch
        {
        }
        // The form is added after the right-docked image. As the DockPanel's last child, it fills
        // the remaining width.
        var alt = ust.Children;
        alt.Add(new Form()
            .SaltOkunur("Durum", MakineServisi.DurumAd(m.Durum))
            .SaltOkunur("Konum", m.KonumId is { } k ? _k.GetValueOrDefault(k, "") : "—")
            .SaltOkunur("Kimde", m.SorumluPersonelId is { } p ? _p.GetValueOrDefault(p, "") : "—")
            .SaltOkunur("Marka / model", m.Marka + " " + m.Model).SaltOkunur("Seri no", m.SeriNo)
            .SaltOkunur("Alış", m.AlisFiyatKurus > 0 ? Para.Yaz(m.AlisFiyatKurus) : "—")
            .SaltOkunur("Garanti", Tarih.Yaz(m.GarantiBitis))
            .SaltOkunur("Sonraki bakım", Tarih.Yaz(m.SonrakiBakim))
            .SaltOkunur("Aksesuarlar", m.Aksesuarlar, true)
            .Ciz(2));
        yigin.Children.Add(ust);
        var foto = new WrapPanel();
        // Photo paths are split by line and trimmed, and only files that exist are kept. A file
        // that fails to load is skipped.
        foreach (var yol in m.FotoYollari.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(File.Exists))
        {
            try
            {
                foto.Children.Add(new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(yol)), Height = 100, Margin = new Thickness(0, 0, 8, 8) });
            }
            catch
            {
            }
        }
        if (foto.Children.Count > 0)
        {
            yigin.Children.Add(foto);
        }
        yigin.Children.Add(Ui.Stil("Zaman çizelgesi", "BolumBaslik"));
        // At most 60 timeline entries are shown, in the order the service returns them.
        foreach (var z in s.ZamanCizelgesi(id).Take(60))
        {
            var satir = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var zaman = Ui.Metin(Tarih.Yaz(z.Zaman), 11.5, "Metin3");
            zaman.Width = 118;
            DockPanel.SetDock(zaman, Dock.Left);
            satir.Children.Add(zaman);
            // The creator is appended with " · " only when it is not empty.
            satir.Children.Add(Ui.Dikey(Ui.Metin(z.Tur, 12.5, "Metin", FontWeights.SemiBold, true), Ui.Metin(z.Metin + (z.Olusturan != "" ? " · " + z.Olusturan : ""), 12, "Metin2", sar: true)));
            yigin.Children.Add(satir);
        }
        var eylemler = new List<Button>();
        if (Yazabilir("makine", "makine.yaz"))
        {
            eylemler.Add(Ui.Dugme("Düzenle", () => Duzenle(m)));
            // Machines on site or with personnel get Return and Transfer; machines in depot or
            // workshop get Deliver. Both go to the delivery page, with the id negated for a return
            // and unchanged for a delivery.
            if (m.Durum is MakineDurumu.Santiyede or MakineDurumu.Personelde)
            {
                eylemler.Add(Ui.Dugme("İade al", () => AnaPencere.Git("makine/teslim", -id), "BirincilDugme"));
                eylemler.Add(Ui.Dugme("Devret", () => DevirFormu(m)));
            }
            else if (m.Durum is MakineDurumu.Depoda or MakineDurumu.Atolyede)
            {
                eylemler.Add(Ui.Dugme("Teslim et", () => AnaPencere.Git("makine/teslim", id), "BirincilDugme"));
            }
            // Sending to maintenance is hidden while the machine is on site, with personnel or
            // already in maintenance.
            if (m.Durum is not (MakineDurumu.Santiyede or MakineDurumu.Personelde or MakineDurumu.Bakimda))
            {
                eylemler.Add(Ui.Dugme("Bakıma gönder", () =>
                {
                    var bf = new Form().Metin("servis", "Servis / usta", "", true)
                        .Secim("tur", "Tür", Metinler("Periyodik bakım", "Arıza onarımı", "Kontrol"), "Arıza onarımı").CokSatir("ac", "Açıklama / arıza");
                    FormPaneli("Bakıma gönder", bf, () =>
                    {
                        s.BakimaGonder(id, bf.Metin("servis"), bf.SeciliMetin("tur"), bf.Metin("ac"));
                        Bildirim.Goster("Makine bakımda.", BildirimTuru.Olumlu);
                        return true;
                    });
                }));
            }
            eylemler.Add(Ui.Dugme("Durum…", () =>
            {
                // A manual status change may only pick one of these five statuses.
                var df = new Form().Secim("d", "Yeni durum", EnumSec<MakineDurumu>(MakineServisi.DurumAd).Where(x => x.Deger is MakineDurumu.Depoda or MakineDurumu.Atolyede or MakineDurumu.Arizali or MakineDurumu.Kayip or MakineDurumu.Hurda), null, true, true).CokSatir("g", "Gerekçe (zorunlu)");
                FormPaneli("Durum değiştir", df, () =>
                {
                    var g = df.Metin("g");
                    // The reason must have at least three characters after trimming, so "ab " is
                    // rejected with IsKuraliHatasi.
                    if (g.Trim().Length < 3)
                    {
                        throw new IsKuraliHatasi("Gerekçe yazın.");
                    }
                    s.DurumDegistir(id, df.Secili<MakineDurumu>("d"), g);
                    return true;
                });
            }));
            eylemler.Add(Ui.Dugme("Düzeltme notu", () =>
            {
                // A blank or whitespace answer does nothing. After a note is saved, Ac reopens the
                // panel so the new timeline entry shows.
                var not = Ui.Sor("Düzeltme kaydı", "Geçmişe eklenecek düzeltme açıklaması (eski kayıt silinmez):");
                if (!string.IsNullOrWhiteSpace(not))
                {
                    s.DuzeltmeKaydi(id, not);
                    Ac(id);
                }
            }));
        }
        eylemler.Add(Ui.Dugme("QR kaydet", () =>
        {
            // The default file name is built from the inventory number.
            var d = new Microsoft.Win32.SaveFileDialog { FileName = m.EnvanterNo + "-QR.png", Filter = "PNG|*.png" };
            if (d.ShowDialog() == true)
            {
                File.WriteAllBytes(d.FileName, MakineServisi.QrPng(MakineServisi.QrIcerik(m), 16));
            }
        }));
        // The width is set before PanelAc so that the panel opens at 720.
        PanelGenislik = 720;
        PanelAc(m.EnvanterNo + " · " + m.Ad, yigin, eylemler.ToArray());
    }

    private void DevirFormu(Makine m)
    {
        var f = new Form().SaltOkunur("Makine", m.EnvanterNo + " · " + m.Ad)
            .SaltOkunur("Şu an kimde", m.SorumluPersonelId is { } p ? _p.GetValueOrDefault(p, "") : "—")
            .Secim("kisi", "Yeni teslim alan personel", Personeller(), null, true, true, genis: true)
            .Secim("santiye", "Şantiye", O.ModulAcik("santiye") ? Santiyeler() : new(), null, false, true)
            .Secim("konum", "Hedef konum", Konumlar(), null, false, true)
            .Tarih("iade", "Beklenen iade")
                       .Secim("durum", "Teslim durumu", Metinler(MakineOrtak.Durumlar), "Sağlam").CokSatir("ac", "Açıklama").Onay("onay", "Teslim alan onayladı");
        FormPaneli("Makine devri", f, () =>
        {
            // The person field is required in the form, so .Value expects a selection. Site,
            // location and return date may be null.
            M.Devir(new DevirGirdi(m.Id, f.SeciliId("kisi")!.Value, f.SeciliId("santiye"), f.SeciliId("konum"),
                f.SeciliMetin("durum"), f.Metin("ac"), f.Onay("onay"), f.Tarih("iade")));
            Bildirim.Goster("Devir kaydedildi; eski zimmet kapandı, yenisi açıldı.", BildirimTuru.Olumlu);
            return true;
        }, "Devret");
    }
}
