#pragma warning disable CA1416
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;

namespace WelvoLia.App.Sayfalar;

/// <summary>Uygulama tercihleri: görünüm ve eşitleme.</summary>
public sealed partial class AyarlarSayfasi : Sayfa
{
    private UIElement Gorunum()
    {
        // Any stored theme other than "Acik", including null, shows the dark option as checked.
        var koyu = new RadioButton { Content = "Koyu", GroupName = "tema", IsChecked = U.Tema != "Acik" };
        var acik = new RadioButton { Content = "Açık", GroupName = "tema", IsChecked = U.Tema == "Acik" };
        // A resource reference is used rather than a fixed Style, so the segment look follows the
        // resource if it is replaced later.
        foreach (var r in new[] { koyu, acik }) r.SetResourceReference(StyleProperty, "Segment");
        // Only Checked is handled, because the shared GroupName unchecks the other button, and
        // that button's own Checked handler writes its value.
        koyu.Checked += (_, _) => U.Tema = "Koyu";
        acik.Checked += (_, _) => U.Tema = "Acik";

        // The initial state comes from U.AnimasyonAyari, while toggling writes U.AnimasyonAz.
        var anim = new CheckBox
        {
            Content = "Geçiş animasyonlarını kapat (yavaş bilgisayarlar için)",
            IsChecked = U.AnimasyonAyari,
        };
        anim.Checked += (_, _) => U.AnimasyonAz = true;
        anim.Unchecked += (_, _) => U.AnimasyonAz = false;

        var rahat = new RadioButton { Content = "Rahat", GroupName = "yog", IsChecked = !U.SikTablo };
        var sik = new RadioButton { Content = "Sık (daha çok satır)", GroupName = "yog", IsChecked = U.SikTablo };
        foreach (var r in new[] { rahat, sik }) r.SetResourceReference(StyleProperty, "Segment");
        rahat.Checked += (_, _) => U.SikTablo = false;
        sik.Checked += (_, _) => U.SikTablo = true;

        var sonSistem = new CheckBox
        {
            Content = "Birden fazla sistem varsa son kullandığım sistemi açılışta otomatik aç",
            IsChecked = U.SonSistemiAc,
        };
        sonSistem.Checked += (_, _) => U.SonSistemiAc = true;
        sonSistem.Unchecked += (_, _) => U.SonSistemiAc = false;

        // The home page entry with the empty code is always at index 0. If AnaPencere.Mevcut is
        // null, it is the only entry.
        var secenek = new List<(string Kod, string Ad)> { ("", "Ana sayfa") };
        // Visible screens are sorted by name with a case-sensitive Turkish-culture comparer, so
        // letters such as Ç and Ş sort in Turkish order.
        secenek.AddRange((AnaPencere.Mevcut?.GorunurEkranlar()
                          ?? new List<(string Kod, string Ad)>())
            .OrderBy(x => x.Ad, StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), ignoreCase: false)));
        // The combo lists names only. Its indexes line up with secenek, and that is how a selected
        // index maps back to a code.
        var bas = new ComboBox
        {
            Width = 280,
            ItemsSource = secenek.Select(x => x.Ad).ToList(),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // A null stored value becomes "", so it matches the home page entry.
        var mevcutBas = U.BaslangicEkraniOku() ?? "";
        // If the stored screen is no longer visible, FindIndex returns -1 and Math.Max clamps it
        // to 0. For example, a stored code missing from the list selects the home page. The index
        // is set before SelectionChanged is attached, so this initial selection is not written
        // back.
        bas.SelectedIndex = Math.Max(0, secenek.FindIndex(x => x.Kod == mevcutBas));
        // The guard skips index -1, which occurs when the selection is cleared.
        bas.SelectionChanged += (_, _) => { if (bas.SelectedIndex >= 0) U.BaslangicEkraniYaz(secenek[bas.SelectedIndex].Kod); };
        Ui.AutomationAdi(bas, "Başlangıç ekranı");

        return Ui.Kart(Ui.Dikey(
            Ui.Stil("Tema", "BolumBaslik"),
            Ui.Yatay(koyu, acik),
            Ui.Bosluk(16),
            Ui.Stil("Başlangıç ekranı", "BolumBaslik"),
            bas,
            Ui.Metin("Giriş yapınca ve sistem değiştirince bu ekran açılır. Seçim bu firma ve kullanıcı içindir.", 11.5, "Metin3"),
            Ui.Bosluk(16),
            Ui.Stil("Tablo yoğunluğu", "BolumBaslik"),
            Ui.Yatay(rahat, sik),
            Ui.Metin("Sık görünüm aynı ekranda daha çok kayıt gösterir; seçim bu bilgisayar içindir.", 11.5, "Metin3"),
            Ui.Bosluk(16),
            Ui.Stil("Hareket ve sistemler", "BolumBaslik"),
            anim,
            Ui.Metin("Windows'ta \"Animasyonları göster\" kapalıysa geçişler zaten kapalıdır.", 11.5, "Metin3"),
            Ui.Bosluk(6),
            sonSistem,
            Ui.Bosluk(16),
            Ui.Stil("Klavye kısayolları", "BolumBaslik"),
            Ui.Metin("Ctrl+K ara ve komut çalıştır · Ctrl+Shift+N işlem menüsü · Ctrl+N yeni kayıt · Ctrl+F listede ara · Ctrl+S formu kaydet · F5 yenile · Esc paneli kapat · Ctrl+1…8 soldaki ana hedefler · Ctrl+Shift+S sistem değiştir · sekmede sağ tık: sık kullanılanlara ekle", 12.5, "Metin2")), 18);
    }

    private UIElement Esitleme()
    {
        // es is null when no sync object exists in this session. Every branch below checks it
        // before use.
        var es = U.Esitleme;
        var firma = U.Firma;
        // secili is the per-firm preference and is null when no choice has been made yet.
        var secili = U.EsitlemeTercihi(firma.FirmaId);
        var etkin = U.EsitlemeModuEtkin;

        var panel = new StackPanel();
        var secenekler = new StackPanel();
        foreach (var (mod, baslik, aciklama) in new[]
        {
            (EsitlemeModu.Yerel, "Yalnızca bu cihazda",
             "Kayıtlar bu bilgisayarda kalır; sunucuya iş verisi gönderilmez. İnternet olmadan çalışır. Yedeği siz alırsınız (Ayarlar › Yedekleme)."),
            (EsitlemeModu.Manuel, "Manuel eşitleme",
             "Kayıtlar önce bu bilgisayara yazılır; yalnız \"Şimdi eşitle\"ye bastığınızda ortak deftere gönderilir ve diğer bilgisayarların değişiklikleri alınır."),
            (EsitlemeModu.Otomatik, "Otomatik eşitleme",
             "Bağlantı varken her kayıt ortak deftere hemen gider; ev ve ofiste aynı kayıtlar görünür. İnternet kesilince kayıtlar bekler, bağlantı gelince gönderilir."),
        })
        {
            // The checked button is the stored preference, or the session's active mode if there
            // is none. For example, with secili null and etkin Manuel, the Manuel button is
            // checked.
            var rb = new RadioButton { GroupName = "esmod", IsChecked = (secili ?? etkin) == mod,
                                       Margin = new Thickness(0, 0, 0, 10), VerticalContentAlignment = VerticalAlignment.Top };
            // The "bu oturumda geçerli" suffix marks the active mode. It can sit on a different
            // button from the checked one when a new preference waits for the firm to be reopened.
            rb.Content = Ui.Dikey(
                Ui.Metin(baslik + (etkin == mod ? "  · bu oturumda geçerli" : ""), 13.5, "Metin", FontWeights.SemiBold),
                Ui.Metin(aciklama, 12.5, "Metin2"));
            Ui.AutomationAdi(rb, baslik);
            // The comparison uses values captured when the page was built, so checking the already
            // selected mode does not call ModDegistir.
            rb.Checked += (_, _) => { if ((secili ?? etkin) != mod) Ui.Guvenli(() => ModDegistir(mod)); };
            secenekler.Children.Add(rb);
        }
        // The information notice appears only when there is neither a stored preference nor a sync
        // object.
        panel.Children.Add(Ui.Kart(Ui.Dikey(
            Ui.Stil("Bu firmanın verisi nerede tutulsun?", "BolumBaslik"),
            Ui.Metin("Tercih bu bilgisayar ve bu firma içindir. Aynı hesapla başka bilgisayarda giriş yapmak veriyi kendiliğinden taşımaz: eşitleme açılmadıkça her bilgisayarın kaydı kendisindedir.", 12.5, "Metin2"),
            Ui.Bosluk(12),
            secenekler,
            ((secili == null && es == null)
                ? Ui.Uyari("Henüz bir tercih yapılmadı: bu firma şu an yalnız bu bilgisayarda çalışıyor ve hiçbir iş verisi gönderilmiyor.", "bilgi")
                : Ui.Bosluk(0))), 18));
        panel.Children.Add(Ui.Bosluk(12));

        var durum = new Form();
        // Without a sync object, the status depends only on the preference. A Manuel or Otomatik
        // choice means a connection is made once the firm is reopened.
        if (es == null)
            durum.SaltOkunur("Durum", secili is EsitlemeModu.Manuel or EsitlemeModu.Otomatik
                ? "Eşitleme seçildi; firmayı yeniden açınca bağlanacak"
                : "Yalnız bu bilgisayarda");
        else
        {
            // The conditions are tested in order: local mode, then a read-only license, then
            // online, then offline. For example, Otomatik that is not read-only and not online
            // shows the offline text.
            durum.SaltOkunur("Durum", es.Mod == EsitlemeModu.Yerel
                ? "Eşitleme durduruldu — yeni kayıtlar bu bilgisayarda bekliyor, gönderilmiyor"
                : es.SaltOkunur
                ? "Lisans salt okunur — kayıtlar bekliyor"
                : es.Cevrimici
                ? (es.Mod == EsitlemeModu.Manuel ? "Bağlantı var · manuel" : "Bağlı · otomatik")
                : "Çevrimdışı — kayıtlar bu bilgisayarda bekliyor")
                .SaltOkunur("Son başarılı eşitleme", es.SonEsitleme is { } se ? Tarih.Yaz(se) : "Bu oturumda henüz yok")
                .SaltOkunur("Gönderilmeyi bekleyen", es.KuyrukSayisi == 0
                    ? "Yok"
                    : $"{es.KuyrukSayisi} değişiklik (bu bilgisayarda güvende)")
                .SaltOkunur("Bu bilgisayarın kısa kodu", $"{es!.CihazKisa}  (internet yokken alınan belge numaralarının sonuna eklenir)");
            // The warning row is added only when SonHata is not empty.
            if (es.SonHata != "")
                durum.SaltOkunur("Son uyarı", es.SonHata);
        }

        // The outer try drops both storage rows if reading the path or the setting throws.
        try
        {
            var dosya = U.Depo.DbYolu(firma.FirmaId);
            // A missing database file is reported as 0 bytes.
            var boyut = File.Exists(dosya) ? new FileInfo(dosya).Length : 0L;
            long? bosDisk = null;
            try
            {
                // The inner try means a failed drive lookup drops only the free-space part of the
                // row.
                bosDisk = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dosya))!).AvailableFreeSpace;
            }
            catch { }
            // Bytes are divided by 2^20 for MB and 2^30 for GB. For example, 5,242,880 bytes shows
            // as "5.0 MB". A missing or unparsable son_yedek setting shows "Alınmadı".
            durum.SaltOkunur("Bu bilgisayardaki veri",
                $"{boyut / 1_048_576.0:0.0} MB" + (bosDisk == null ? "" : $" · diskte {bosDisk / 1_073_741_824.0:0.0} GB boş"))
                .SaltOkunur("Son yedek", DateTime.TryParse(Db.AyarAl("son_yedek", ""), out var yd) ? Tarih.Yaz(yd) : "Alınmadı");
        }
        catch { }

        var eylem = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // "Şimdi eşitle" appears only for an active sync object that is not in local mode.
        if (es != null && es.Mod != EsitlemeModu.Yerel)
        {
            var esitle = Ui.Dugme(es.KuyrukSayisi > 0 ? $"Şimdi eşitle ({es.KuyrukSayisi} bekliyor)" : "Şimdi eşitle", () =>
                Ui.GuvenliAsync(async () =>
                {
                    // The queue count is captured before syncing so the notice can report how many
                    // changes were sent.
                    var once = es.KuyrukSayisi;
                    await U.EsitleSimdi();
                    // Success requires being online with an empty queue afterwards. If U.Esitleme
                    // has become null, the ?? 1 makes the result count as failure.
                    var indi = U.Esitleme?.Cevrimici == true && (U.Esitleme?.KuyrukSayisi ?? 1) == 0;
                    Bildirim.Goster(indi
                        ? once > 0
                            ? $"Eşitlendi: {once} değişiklik gönderildi, diğer bilgisayarların değişiklikleri alındı."
                            : "Eşitlendi."
                        : "Sunucuya ulaşılamadı; değişiklikler bu bilgisayarda bekliyor.",
                        indi ? BildirimTuru.Olumlu : BildirimTuru.Uyari);
                    Tekrar();
                }), "BirincilDugme");
            esitle.Margin = new Thickness(0, 0, 8, 8);
            eylem.Children.Add(esitle);
        }
        // The backup button sets Baslangic to "yedek" and then calls Yenile.
        if (O.Var("yedek"))
        {
            var yedek = Ui.Dugme("Yedek al / geri yükle…", () => { Baslangic = "yedek"; Yenile(); });
            yedek.Margin = new Thickness(0, 0, 8, 8);
            eylem.Children.Add(yedek);
        }
        if (es != null && es.Mod != EsitlemeModu.Yerel)
        {
            // Leaving sync reuses ModDegistir with the Yerel mode.
            var cik = Ui.Dugme("Bu bilgisayarı eşitlemeden çıkar", () => Ui.Guvenli(() => ModDegistir(EsitlemeModu.Yerel)), "HayaletDugme");
            cik.Margin = new Thickness(0, 0, 8, 8);
            eylem.Children.Add(cik);
        }
        panel.Children.Add(Ui.Kart(Ui.Dikey(Ui.Stil("Durum ve depolama", "BolumBaslik"), durum.Ciz(2), eylem), 18));
        panel.Children.Add(Ui.Bosluk(12));

        if (es != null)
        {
            // Conflicts are listed only when a sync object exists.
            var cakismalar = es.Cakismalar();
            var cakismaTablo = new Arayuz.Tablo()
                .Kolon<Esitleyici.CakismaKaydi>("Zaman", c => c.Zaman, KolonTuru.TarihSaat, 1)
                .Kolon<Esitleyici.CakismaKaydi>("Kayıt", c => $"{c.Tablo} #{c.KayitId}", KolonTuru.Metin, 1)
                .Kolon<Esitleyici.CakismaKaydi>("Açıklama", c => c.Aciklama, KolonTuru.Metin, 3)
                .Kolon<Esitleyici.CakismaKaydi>("Kaydın içeriği", c => c.Veri, KolonTuru.Metin, 2);
            cakismaTablo.Doldur(cakismalar);
            // MaxHeight caps the grid at 260 so a long conflict list scrolls inside the card.
            cakismaTablo.Grid.MaxHeight = 260;
            // After the conflicts are marked as read, Tekrar is called.
            var okundu = Ui.Dugme("Hepsini okundu say", () => { es.CakismalariOkundu(); Tekrar(); });
            // When there are no conflicts, the table and the button are replaced by zero-height
            // spacers.
            panel.Children.Add(Ui.Kart(Ui.Dikey(
                Ui.Stil("Çakışmalar", "BolumBaslik"),
                Ui.Metin(cakismalar.Count == 0
                    ? "Çakışma yok."
                    : "İki bilgisayarda aynı kayıt değiştirildiğinde ya da çevrimdışı girilen kayıt ortak deftere eklenemediğinde burada görünür. Hiçbiri sessizce silinmez: kaydın içeriği burada saklanır; gerekiyorsa doğru hâlini yeniden girin.", 12.5, "Metin2"),
                Ui.Bosluk(8),
                cakismalar.Count == 0 ? Ui.Bosluk(0) : cakismaTablo.Grid,
                Ui.Bosluk(8),
                cakismalar.Count == 0 ? Ui.Bosluk(0) : okundu), 18));
            panel.Children.Add(Ui.Bosluk(12));
        }

        // This card is static text and does not depend on es or the preference.
        panel.Children.Add(Ui.Kart(Ui.Dikey(
            Ui.Stil("Eşitlemeden bağımsız olanlar", "BolumBaslik"),
            Ui.Metin("Program güncellemeleri (Ayarlar › Lisans ve güncelleme) ve lisans doğrulaması bu tercihten ayrıdır; lisans doğrulaması yalnız lisans ve cihaz bilgisini gönderir, iş kaydı göndermez. Lisans, son çevrimiçi doğrulamadan sonra lisans türünüzün izin verdiği süre boyunca internetsiz çalışır (Ayarlar › Lisans ve güncelleme › Çevrimdışı çalışma sınırı).", 12.5, "Metin2"),
            Ui.Bosluk(8),
            Ui.Metin("İnternet gerektiren işler (yerel modda da çalışmak için bağlantı ister, kendiliğinden veri göndermez): bayi portalı siparişleri, MIVODOR AI Asistan, poz kütüphanesi indirme, sistem talebi, lisans yenileme ve güncelleme.", 12.5, "Metin3")), 18));
        return panel;
    }
}
