/*
 * A WPF page for managing the company web site: a list of pages with side panels for editing
 * pages, restoring versions, SEO warnings, redirects, product pages, images and the remote site.
 * Every panel reads and writes through `S`, then either closes and calls `Yenile` or reopens its
 * own list so the grid shows the saved state. `WYaz` gates editing and `WYayin` gates publishing
 * and domain actions. Publishing a page only freezes a version in the local data; the site changes
 * only after the separate upload in `Site` and publishing the uploaded version. Site actions run
 * asynchronously against `U.WebSitesi` and reopen `Site()` after each change.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Firma web sitesi: sayfalar taslak yazılır, yayına alınınca sürüm donar (geri dönülebilir); yönlendirme, SEO denetimi,
/// ürün sayfaları ve görseller. Site paketi MIVODOR sunucusuna yüklenir, önizlenir, yayınlanır.
/// </summary>
public sealed class WebSayfalarSayfasi : Sayfa
{
    /// <summary>
    /// The main page list, created once and refilled by `Yenile`; a double-click on a row opens
    /// `Ac` for that page.
    /// </summary>
    private readonly Tablo _t = new();

    public WebSayfalarSayfasi() : base("Web sitesi",
        "Sayfalar taslak yazılır; yayına alınınca sürüm donar ve eski sürüme dönülebilir. Yayındaki sayfalar, ürünler ve görseller site paketi olarak MIVODOR sunucusuna yüklenir, önizlenir ve yayınlanır.") { }

    /// <summary>
    /// Each read builds a new service from `Db` and `O`, so two calls in one handler use separate
    /// instances and share nothing but the database.
    /// </summary>
    private WebYonetimServisi S => new(Db, O);
    /// <summary>
    /// Both permission properties are evaluated on every read, so a handler checks the permission
    /// at the moment it runs, not when the panel was built.
    /// </summary>
    private bool WYaz => Yazabilir("web", "web.yaz");
    private bool WYayin => Yazabilir("web", "web.yayin");

    protected override void Kur()
    {
        // The menu-order cell is null for pages not in the menu, so it shows empty. Only published
        // and draft pages get a badge colour; every other status gets null.
        _t.Kolon<WebSayfa>("Yol", x => x.Yol, genislik: 1.4)
          .Kolon<WebSayfa>("Başlık", x => x.Baslik, genislik: 1.8)
          .Kolon<WebSayfa>("Menü sırası", x => x.Menude ? x.Sira : null, KolonTuru.Sayi, 0.6)
          .Kolon<WebSayfa>("Durum", x => WebYonetimServisi.DurumAd(x.Durum), KolonTuru.Rozet, 0.8,
              x => x.Durum == WebSayfaDurumu.Yayinda ? "#223FBF7F" : x.Durum == WebSayfaDurumu.Taslak ? "#33E8B339" : null)
          .Kolon<WebSayfa>("Sürüm", x => x.Surum, KolonTuru.Sayi, 0.5)
          .Kolon<WebSayfa>("Son yayın", x => x.YayinZamani, KolonTuru.TarihSaat);
        // Rows in this table are `WebSayfa`, so the cast holds for every row that `Yenile` loads.
        _t.Acildi += o => Ac((WebSayfa)o);
        // A new page is an unsaved `WebSayfa` with Id 0; `Yeni` applies the same permission check.
        if (WYaz) Eylem("+ Sayfa", () => Ac(new WebSayfa()), "BirincilDugme");
        Eylem("SEO denetimi", Seo);
        Eylem("Yönlendirmeler", Yonlendirmeler);
        Eylem("Ürün sayfaları", Urunler);
        Eylem("Görseller", Gorseller);
        Eylem("Site yayını", Site, ipucu: "Site paketini yükle, önizle, yayınla ya da geri al; alan adları");
        Icerik(ListeDuzeni(_t));
    }

    /// <summary>
    /// Reloads every page from the service into the same table.
    /// </summary>
    public override void Yenile() => _t.Doldur(S.Sayfalar());
    public override void Yeni() { if (WYaz) Ac(new WebSayfa()); }

    /// <summary>
    /// Opens one page. Id 0 means unsaved, which hides publishing, skips the SEO check and titles
    /// the panel "Yeni sayfa".
    /// </summary>
    private void Ac(WebSayfa p)
    {
        // The field keys given here ("baslik", "yol", "menu", "sira", "seob", "seoa", "icerik")
        // are read back by key in the save callback, so both places must change together.
        var f = new Form()
            .Metin("baslik", "Başlık", p.Baslik, zorunlu: true)
            .Metin("yol", "Yol", p.Yol, ipucu: "ör. /hizmetler/web-sitesi; boşsa başlıktan; ana sayfa /")
            .Onay("menu", "Menüde göster", p.Menude).Sayi("sira", "Menü sırası", p.Sira)
            .Metin("seob", "SEO başlığı", p.SeoBaslik, ipucu: "30–60 karakter", genis: true)
            .Metin("seoa", "SEO açıklaması", p.SeoAciklama, ipucu: "70–160 karakter", genis: true)
            .CokSatir("icerik", "İçerik (Markdown)", p.Icerik, "Bağlantı: [metin](/yol) · görsel: Görseller'den kopyalanan bağlantı");
        // Kayıtlı sayfanın SEO uyarıları formun üstünde; "Yok." olanlar yayını durdurur.
        var uyari = p.Id == 0 ? [] : S.Denetle(p);
        // The warnings are joined one per line as "Alan: Mesaj". The value is null when there are
        // none, so the panel shows only the form.
        var ust = uyari.Count == 0 ? null : Ui.Uyari(string.Join("\n", uyari.Select(x => $"{x.Alan}: {x.Mesaj}")));
        var ek = new List<Button>();
        // Publishing needs a saved page and publish permission.
        if (p.Id != 0 && WYayin)
        {
            // Yayınlanan, kayıtlı metindir; siteye gitmesi için ayrıca Site yayını › Siteyi yükle.
            ek.Add(Ui.Dugme("Yayınla", () =>
            {
                // `Yayinla` returns the frozen version, and its number goes into the notice.
                // Closing the panel and refreshing updates the Durum, Sürüm and Son yayın columns.
                var s = S.Yayinla(p.Id);
                Bildirim.Goster($"{p.Yol} sürüm {s.No} yayında. Siteye göndermek için: Site yayını › Siteyi yükle.", BildirimTuru.Olumlu);
                PanelKapat(); Yenile();
            }));
            // Withdrawal is offered only for a page that is currently published.
            if (p.Durum == WebSayfaDurumu.Yayinda)
                ek.Add(Ui.Dugme("Yayından kaldır", () =>
                {
                    // Declining the confirmation returns before anything changes.
                    if (!Ui.Onayla("Sayfa kaldırılsın mı?", p.Yol + " sonraki site yüklemesinde sitede yer almaz.", "Kaldır", true)) return;
                    S.Kaldir(p.Id); PanelKapat(); Yenile();
                }, "HayaletDugme"));
        }
        // Versions exist only after at least one publish, so the button needs `Surum > 0`.
        if (p.Surum > 0) ek.Add(Ui.Dugme("Sürümler", () => Surumler(p)));
        // The width is set before any of the panel calls below open the panel.
        PanelGenislik = 860;
        // Without write permission the same fields, warnings and extra buttons appear in a plain
        // panel with no save action.
        if (!WYaz) { PanelAc(p.Baslik, ust is null ? f.Ciz(2) : Ui.Dikey(ust, f.Ciz(2)), ek.ToArray()); return; }
        FormPaneli(p.Id == 0 ? "Yeni sayfa" : p.Baslik, f, () =>
        {
            // A new `WebSayfa` is built from the form values plus `p.Id`. Properties not on the
            // form, such as Durum and Surum, keep their defaults here. An empty menu order becomes
            // 0.
            var k = S.SayfaKaydet(new WebSayfa { Id = p.Id, Baslik = f.Metin("baslik"), Yol = f.Metin("yol"), Menude = f.Onay("menu"), Sira = f.Sayi("sira") ?? 0,
                SeoBaslik = f.Metin("seob"), SeoAciklama = f.Metin("seoa"), Icerik = f.Metin("icerik") });
            // The message depends on the saved page's status. A published page that is edited
            // stays published, but the site keeps the old text until the page is published again.
            Bildirim.Goster(k.Yol + (k.Durum == WebSayfaDurumu.Yayinda ? " kaydedildi; sitede değişmesi için yeniden yayınlayın." : " taslak olarak kaydedildi."), BildirimTuru.Olumlu);
            return true;
        }, "Kaydet", ust, null, ek.ToArray());
    }

    /// <summary>
    /// Lists the frozen versions of one page. Double-clicking a version copies its text back into
    /// the page.
    /// </summary>
    private void Surumler(WebSayfa p)
    {
        var t = new Tablo()
            .Kolon<WebSayfaSurum>("Sürüm", x => x.No, KolonTuru.Sayi, 0.5)
            .Kolon<WebSayfaSurum>("Zaman", x => x.Zaman, KolonTuru.TarihSaat)
            .Kolon<WebSayfaSurum>("Yapan", x => x.Yapan)
            .Kolon<WebSayfaSurum>("Başlık", x => x.Baslik, genislik: 1.6);
        // Loaded once when the panel opens; restoring a version closes this panel rather than
        // refreshing it.
        t.Doldur(S.Surumler(p.Id));
        // Eski sürümün metni sayfaya geri alınır; sitede, sayfa yeniden yayınlanana dek son yayın kalır.
        t.Acildi += o =>
        {
            var s = (WebSayfaSurum)o;
            // Without write permission, or when the user cancels, the double-click does nothing.
            if (!WYaz || !Ui.Onayla("Sürüme dön", $"{p.Yol} metni sürüm {s.No} ile değiştirilir. Sitede, sayfa yeniden yayınlanana kadar son yayın kalır.", "Sürüme dön")) return;
            S.SurumeDon(p.Id, s.No);
            Bildirim.Goster($"Sürüm {s.No} metni geri alındı; siteye yansıması için sayfayı yeniden yayınlayın.", BildirimTuru.Olumlu);
            // The main list is refreshed because restoring changes the page's stored text.
            PanelKapat(); Yenile();
        };
        PanelAc(p.Baslik + " · sürümler", Ui.Dikey(Ui.Metin("Satıra çift tıklayınca o sürümün metnine dönülür.", 12, "Metin3"), Ui.Bosluk(6), t.Grid));
    }

    private void Seo()
    {
        // `Denetle()` with no argument checks all pages. An empty result shows a success line
        // instead of an empty grid.
        var l = S.Denetle();
        var t = new Tablo().Kolon<SeoUyari>("Sayfa", x => x.Yol, genislik: 1.2).Kolon<SeoUyari>("Alan", x => x.Alan).Kolon<SeoUyari>("Uyarı", x => x.Mesaj, genislik: 2.4);
        t.Doldur(l);
        PanelGenislik = 820;
        PanelAc("SEO denetimi", l.Count == 0 ? Ui.Metin("Uyarı yok.", 13, "Olumlu") : t.Grid);
    }

    /// <summary>
    /// Lists the redirects; only users with write permission get the add button.
    /// </summary>
    private void Yonlendirmeler()
    {
        var t = new Tablo().Kolon<WebYonlendirme>("Eski yol", x => x.Eski, genislik: 1.5).Kolon<WebYonlendirme>("Yeni yol", x => x.Yeni, genislik: 1.5);
        t.Doldur(S.Yonlendirmeler());
        Button[] d = WYaz ? [Ui.Dugme("+ Yönlendirme", () =>
        {
            var f = new Form().Metin("eski", "Eski yol", "", true, "ör. /eski-sayfa").Metin("yeni", "Yeni yol", "", true, "ör. /hizmetler");
            FormPaneli("Yeni yönlendirme (301)", f, () =>
            {
                S.YonlendirmeEkle(f.Metin("eski"), f.Metin("yeni"));
                Bildirim.Goster("Yönlendirme kaydedildi.", BildirimTuru.Olumlu);
                // The redirect list is reopened through the dispatcher queue, so it runs after
                // this save callback and `FormPaneli`'s own handling have finished.
                Dispatcher.BeginInvoke(Yonlendirmeler);
                return true;
            });
        }, "BirincilDugme")] : [];
        PanelAc("Yönlendirmeler", Ui.Dikey(Ui.Metin("Eski yoldaki ziyaretçi kalıcı olarak (301) yeni yola gönderilir. Yayındaki bir sayfanın yolu değişince yönlendirme kendiliğinden eklenir.", 12, "Metin3"),
            Ui.Bosluk(6), t.Grid), d);
    }

    private void Urunler()
    {
        // Product names are loaded once per opening of the panel. A link whose product is missing
        // from this lookup shows an empty name instead of throwing.
        var ad = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var t = new Tablo().Kolon<WebUrun>("Ürün", x => ad.GetValueOrDefault(x.UrunId, ""), genislik: 1.5).Kolon<WebUrun>("Yol", x => x.Yol, genislik: 1.5)
            .Kolon<WebUrun>("Stok", x => x.StokGoster ? "gösterilir" : "")
            .Kolon<WebUrun>("Durum", x => x.Aktif ? "Sitede" : "Kapalı", KolonTuru.Rozet);
        t.Doldur(S.Urunler());
        // Only users with write permission can open a product row for editing.
        if (WYaz) t.Acildi += o => UrunFormu((WebUrun)o);
        PanelGenislik = 820;
        PanelAc("Ürün sayfaları", Ui.Dikey(Ui.Metin("Fiyat ve KDV ürün kartından alınır; stok gösterilirse \"var / yok\" olarak yayınlanır.", 12, "Metin3"), Ui.Bosluk(6), t.Grid),
            WYaz ? [Ui.Dugme("+ Ürün sayfası", () => UrunFormu(new WebUrun()), "BirincilDugme")] : []);
    }

    private void UrunFormu(WebUrun w)
    {
        // The choices are active products plus the one already linked. An inactive product keeps
        // appearing and stays selected on an existing page. For a new page (UrunId 0) nothing is
        // preselected.
        var f = new Form()
            .Secim("urun", "Ürün", Db.Urunler.AsNoTracking().Where(x => x.Aktif || x.Id == w.UrunId).OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad)).ToList(),
                w.UrunId == 0 ? null : w.UrunId, true, aranabilir: true)
            .Metin("yol", "Yol", w.Yol, ipucu: "Boşsa /urun/ürün-adı")
            .CokSatir("aciklama", "Açıklama", w.Aciklama)
            .Onay("stok", "Stok durumu gösterilsin", w.StokGoster).Onay("aktif", "Sitede", w.Aktif);
        FormPaneli(w.Id == 0 ? "Yeni ürün sayfası" : w.Yol, f, () =>
        {
            // `w.Id` is not passed; the call is keyed by the selected product and the form values.
            // The `!` and `.Value` require a product to be selected.
            var k = S.UrunYaz(f.SeciliId("urun")!.Value, f.Metin("yol"), f.Metin("aciklama"), f.Onay("stok"), f.Onay("aktif"));
            Bildirim.Goster(k.Yol + " kaydedildi.", BildirimTuru.Olumlu);
            // The product list is reopened after the callback returns, the same way as for
            // redirects.
            Dispatcher.BeginInvoke(Urunler);
            return true;
        });
    }

    private void Gorseller()
    {
        var t = new Tablo().Kolon<WebMedya>("Ad", x => x.Ad, genislik: 1.6).Kolon<WebMedya>("Tür", x => x.Uzanti, genislik: 0.5)
            .Kolon<WebMedya>("KB", x => x.Boyut / 1024, KolonTuru.Sayi, 0.5).Kolon<WebMedya>("Açıklama", x => x.Aciklama, genislik: 1.4)
            .Kolon<WebMedya>("Eklenme", x => x.Yukleme, KolonTuru.TarihSaat);
        t.Doldur(S.Gorseller());
        // Any user can open an image's detail panel; only deleting needs write permission.
        t.Acildi += o => Gorsel((WebMedya)o);
        Button[] d = WYaz ? [Ui.Dugme("+ Görsel", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Görsel|*.png;*.jpg;*.jpeg;*.webp;*.gif" };
            // `ShowDialog` returns `bool?`, so `!= true` covers both cancel and null.
            if (dlg.ShowDialog() != true) return;
            var aciklama = Ui.Sor("Görsel", "Açıklama (isteğe bağlı):");
            // The whole file is read into memory and sent with its path. A null answer from
            // `Ui.Sor` becomes an empty description, so the upload still goes ahead. The new
            // item's detail panel opens afterwards.
            Gorsel(S.GorselEkle(dlg.FileName, System.IO.File.ReadAllBytes(dlg.FileName), aciklama ?? ""));
        }, "BirincilDugme")] : [];
        PanelGenislik = 820;
        PanelAc("Görseller", Ui.Dikey(Ui.Metin("PNG, JPEG, WEBP ya da GIF; en çok 2 MB. Satıra çift tıklayınca sayfaya yazılacak bağlantı ve kullanan sayfalar görünür.", 12, "Metin3"),
            Ui.Bosluk(6), t.Grid), d);
    }

    private void Gorsel(WebMedya m)
    {
        // The Markdown image link uses the description as alt text, or the name if the description
        // is empty, and points at a path built from the content hash. For example, Ad "logo.png",
        // empty description, Sha256 "ab12" and Uzanti "png" give `![logo.png](medya/ab12.png)`.
        var bag = $"![{(m.Aciklama != "" ? m.Aciklama : m.Ad)}](medya/{m.Sha256}.{m.Uzanti})";
        var kullanan = S.GorselKullanan(m);
        // Any exception from `Clipboard.SetText` is ignored, and the notice is shown either way.
        var d = new List<Button> { Ui.Dugme("Bağlantıyı kopyala", () => { try { Clipboard.SetText(bag); } catch { } Bildirim.Goster("Bağlantı kopyalandı; sayfa içeriğine yapıştırın."); }, "BirincilDugme") };
        if (WYaz)
            d.Add(Ui.Dugme("Sil", () =>
            {
                if (!Ui.Onayla("Görsel silinsin mi?", m.Ad + " kütüphaneden silinir.", "Sil", true)) return;
                // After deleting, the image list is reopened in place of this detail panel.
                S.GorselSil(m.Id); Gorseller();
            }, "HayaletDugme"));
        PanelAc(m.Ad, Ui.Dikey(Ui.Metin(bag, 12.5, "Metin2"), Ui.Bosluk(8),
            Ui.Metin(kullanan.Count == 0 ? "Hiçbir sayfada kullanılmıyor." : "Kullanan sayfalar: " + string.Join(", ", kullanan), 12, "Metin3")), d.ToArray());
    }

    // ---- sunucudaki site: yüklenen sürümler, yayın, alan adları

    private static string Zaman(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Opens a loading panel, then fetches the server state asynchronously and replaces the loading
    /// panel with the full view.
    /// </summary>
    private void Site()
    {
        // The server is captured once and passed to every nested handler, so they all act on the
        // same instance.
        var sunucu = U.WebSitesi;
        PanelGenislik = 900;
        PanelAc("Site yayını", Ui.Metin("Site bilgileri alınıyor…", 13, "Metin2"));
        Ui.GuvenliAsync(async () =>
        {
            // One call returns everything the panel shows: versions, the published number and
            // time, the address and the domains.
            var d = await S.SiteDurumAsync(sunucu);
            var t = new Tablo()
                .Kolon<WsSurum>("Sürüm", x => x.No, KolonTuru.Sayi, 0.5)
                .Kolon<WsSurum>("Yüklenme", x => Zaman(x.At))
                .Kolon<WsSurum>("Özet", x => x.Ozet, genislik: 1.8)
                .Kolon<WsSurum>("Not", x => x.Not, genislik: 1.2)
                .Kolon<WsSurum>("Durum", x => x.Yayinda ? "Yayında" : "", KolonTuru.Rozet, 0.7, x => x.Yayinda ? "#223FBF7F" : null);
            // Newest upload first.
            t.Doldur(d.Surumler.OrderByDescending(x => x.No).ToList());
            // The current published number is passed so `Surum` can tell a rollback (older
            // version) from a forward publish.
            t.Acildi += o => Surum(sunucu, (WsSurum)o, d.YayinNo);
            var govde = Ui.Dikey(
                Ui.Metin("Adres: " + d.Adres, 13, "Metin", FontWeights.SemiBold),
                Ui.Metin(d.YayinNo > 0 ? $"Yayında: sürüm {d.YayinNo} · {Zaman(d.YayinAt)}" : "Site yayında değil.", 12.5, "Metin2"),
                Ui.Metin("Satıra çift tıklayınca sürüm önizlenir ya da yayınlanır; önceki bir sürüm yayınlanırsa yayın geri alınmış olur.", 12, "Metin3"),
                Ui.Bosluk(6), t.Grid, Ui.Bosluk(10), Ui.Stil("Alan adları", "BolumBaslik"));
            // Each domain adds its own block, with buttons only for users who have publish
            // permission.
            foreach (var a in d.Alanlar) govde.Children.Add(Alan(sunucu, a));
            var dugmeler = new List<Button>();
            // Uploading needs write permission, while domain and withdrawal actions need publish
            // permission.
            if (WYaz)
                dugmeler.Add(Ui.Dugme("Siteyi yükle", () =>
                {
                    var not = Ui.Sor("Siteyi yükle", "Sürüm notu (isteğe bağlı):");
                    // A null answer means cancel; an empty note still uploads.
                    if (not is null) return;
                    Ui.GuvenliAsync(async () =>
                    {
                        var y = await S.SiteYukleAsync(sunucu, not);
                        Bildirim.Goster($"Sürüm {y.No} yüklendi ({y.Ozet}); önizleyip yayınlayın.", BildirimTuru.Olumlu);
                        // Reopening `Site()` reloads server state so the new version appears in
                        // the list.
                        Site();
                    });
                }, "BirincilDugme", "Yayındaki sayfalar, etkin ürünler, yönlendirmeler ve görseller yeni bir sürüm olarak yüklenir"));
            if (WYayin)
            {
                dugmeler.Add(Ui.Dugme("+ Alan adı", () =>
                {
                    var ad = Ui.Sor("Alan adı", "Alan adı (örnek: www.firmaniz.com):");
                    // A blank or cancelled answer adds nothing.
                    if (string.IsNullOrWhiteSpace(ad)) return;
                    Ui.GuvenliAsync(async () =>
                    {
                        var a = await S.AlanEkleAsync(sunucu, ad);
                        Bildirim.Goster($"{a.Ad} eklendi. DNS'e TXT kaydı ekleyip doğrulayın: {a.TxtAd} = {a.TxtDeger}", BildirimTuru.Bilgi);
                        Site();
                    });
                }));
                // Withdrawal is offered only while some version is published (`YayinNo` above 0).
                if (d.YayinNo > 0)
                    dugmeler.Add(Ui.Dugme("Yayından kaldır", () =>
                    {
                        if (!Ui.Onayla("Site yayından kaldırılsın mı?", "Ziyaretçiler siteyi göremez; yüklenen sürümler kalır, yeniden yayınlanabilir.", "Kaldır", true)) return;
                        Ui.GuvenliAsync(async () => { await S.SiteKaldirAsync(sunucu); Bildirim.Goster("Site yayından kaldırıldı."); Site(); });
                    }, "HayaletDugme"));
            }
            // The log is open to every user and lists the newest entry first.
            dugmeler.Add(Ui.Dugme("İşlem kayıtları", () => Ui.GuvenliAsync(async () =>
            {
                var k = new Tablo().Kolon<ByKayit>("Zaman", x => Zaman(x.At)).Kolon<ByKayit>("Kim", x => x.Kim)
                    .Kolon<ByKayit>("İşlem", x => x.Olay).Kolon<ByKayit>("Ayrıntı", x => x.Ayrinti, genislik: 2.4);
                k.Doldur((await S.SiteKayitlariAsync(sunucu)).OrderByDescending(x => x.At).ToList());
                PanelAc("Site işlem kayıtları", k.Grid);
            })));
            // Replaces the loading panel; the body scrolls because the domain list can grow.
            PanelAc("Site yayını", new ScrollViewer { Content = govde, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, dugmeler.ToArray());
        });
    }

    /// <summary>
    /// Shows one uploaded version. Preview is always offered; publishing needs publish permission
    /// and a version that is not already live.
    /// </summary>
    private void Surum(IWebSiteSunucu sunucu, WsSurum v, int yayinNo)
    {
        var d = new List<Button>
        {
            Ui.Dugme("Önizle", () => Ui.GuvenliAsync(async () =>
            {
                var adres = await S.SiteOnizlemeAsync(sunucu, v.No);
                // `UseShellExecute` lets the shell open the preview address in the default
                // handler. If that fails, the error is logged and the address is shown in a notice
                // instead.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true }); }
                catch (Exception x) { Gunluk.Yaz("önizleme açılamadı: " + x.Message); Bildirim.Goster("Önizleme adresi: " + adres); }
            })),
        };
        if (WYayin && !v.Yayinda)
            d.Add(Ui.Dugme(v.No < yayinNo ? "Bu sürüme geri dön" : "Yayınla", () =>
            {
                if (!Ui.Onayla("Site yayını", $"Sürüm {v.No} sitede yayınlansın mı?", "Yayınla")) return;
                Ui.GuvenliAsync(async () =>
                {
                    await S.SiteYayinlaAsync(sunucu, v.No, v.No < yayinNo);
                    Bildirim.Goster($"Sürüm {v.No} yayında.", BildirimTuru.Olumlu);
                    Site();
                });
            }, "BirincilDugme"));
        PanelAc($"Site sürümü {v.No}", Ui.Dikey(Ui.Metin($"{Zaman(v.At)} · {v.Ozet}", 13), Ui.Metin(v.Not, 12, "Metin3")), d.ToArray());
    }

    /// <summary>
    /// Builds the block for one domain. A verified domain shows its SSL text; an unverified one
    /// shows the TXT record to add.
    /// </summary>
    private UIElement Alan(IWebSiteSunucu sunucu, WsAlan a)
    {
        var s = Ui.Dikey(Ui.Metin(a.Ad, 13, "Metin", FontWeights.SemiBold),
            Ui.Metin(a.Dogrulandi ? a.SslMetin : $"Doğrulama bekleniyor · DNS'e TXT kaydı ekleyin: {a.TxtAd} = {a.TxtDeger}", 12, "Metin2"));
        // Users without publish permission get only the text, with no buttons or margin.
        if (!WYayin) return s;
        var d = new List<UIElement>();
        if (!a.Dogrulandi)
            d.Add(Ui.Dugme("Doğrula", () => Ui.GuvenliAsync(async () =>
            {
                var r = await S.AlanDogrulaAsync(sunucu, a.Ad);
                // On failure the server's message is shown as a warning. The panel reloads either
                // way.
                Bildirim.Goster(r.Ok ? a.Ad + " doğrulandı." : r.Mesaj, r.Ok ? BildirimTuru.Olumlu : BildirimTuru.Uyari);
                Site();
            })));
        d.Add(Ui.Dugme("Sil", () =>
        {
            if (!Ui.Onayla("Alan adı silinsin mi?", a.Ad + " siteden ayrılır.", "Sil", true)) return;
            Ui.GuvenliAsync(async () => { await S.AlanSilAsync(sunucu, a.Ad); Site(); });
        }, "HayaletDugme"));
        // The collection expression copies the button list into the argument `Ui.Yatay` takes.
        s.Children.Add(Ui.Yatay([.. d]));
        s.Margin = new Thickness(0, 6, 0, 6);
        return s;
    }
}
