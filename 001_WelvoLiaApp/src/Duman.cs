/*
 * Runs the application as an unattended smoke check and returns an exit code: Calistir starts WPF
 * and runs Yurut from the Startup event. Yurut builds a fresh firm with a signed-in session, then
 * captures PNGs of the login window, the main window, each guide step and each menu screen that is
 * open to the session. Every capture made through Cek also runs a contrast check into the shared
 * _kontrast list. Errors for each screen are taken from the global Ui.Hatalar list by noting its
 * count before the screen opens. Bekle must run before each Cek so that layout and rendering have
 * settled.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.App.Sayfalar;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App;

public static partial class Duman
{
    /// <summary>
    /// Ekran ve yazıcı çıktılarını gözle denetler. Beklenmeyen bir hatada
    /// çıkış kodu 2'dir.
    /// </summary>
    public static int Calistir(Application app, string klasor)
    {
        Directory.CreateDirectory(klasor);
        Gunluk.Klasor = Path.Combine(klasor, "gunluk");

        // Starts at 1, and Run returns it unchanged if the Startup handler never assigns it.
        int kod = 1;
        var beklenmeyen = new List<string>();
        // Unhandled dispatcher exceptions are marked handled so the run continues. Their entries
        // carry no "is: " prefix, so they count as errors for whichever screen is being collected.
        app.DispatcherUnhandledException += (_, e) =>
        {
            beklenmeyen.Add(e.Exception.ToString());
            Ui.Hatalar.Add("YAKALANMAYAN: " + e.Exception);
            e.Handled = true;
        };

        // The finally block calls Shutdown in every case, so Run below returns; kod becomes the
        // process exit code, 2 when Yurut throws.
        app.Startup += async (_, _) =>
        {
            try { kod = await Yurut(klasor); }
            catch (Exception e)
            {
                File.WriteAllText(Path.Combine(klasor, "hata.txt"), e.ToString());
                kod = 2;
            }
            finally { app.Shutdown(kod); }
        };
        app.Run();
        return kod;
    }

    /// <summary>
    /// Kendi klasöründe yeni bir firma açar (lisans gerçek denetimden geçer; jetonu olmayan firma
    /// salt okunur kalır), giriş ekranını, rehberi ve menüdeki her açık ekranı görüntüler; sonuçlar
    /// rapor.txt'ye yazılır. Bir ekranda beklenmeyen hata ya da ciddi kontrast sorunu varsa 1 döner.
    /// </summary>
    private static async Task<int> Yurut(string klasor)
    {
        var u = new Uygulama(Path.Combine(klasor, "veri"), new DpapiKasa(), Program.MerkezVarsayilan) { Duman = true };
        Uygulama.Mevcut = u;
        u.YogunlukUygula();
        var tanitim = tanitimKlasor(klasor);

        var giris = new GirisPenceresi();
        giris.Show();
        await Bekle();
        Cek(giris, Path.Combine(tanitim, "giris.png"));
        giris.Close();

        // Önceki koşunun firması silinir; her koşu boş bir firmayla başlar.
        const string fid = "duman";
        // Pooled SQLite connections are released so the firm folder and its database file can be
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(u.Depo.Klasor(fid), true);
        var anahtar = u.Depo.VeriAnahtari(fid);
        var db = Kurulum.Ac(u.Depo.DbYolu(fid), u.Saat);
        db.Firma.Add(new FirmaBilgi { MerkezId = fid, Ad = "Duman denetimi", OlusturmaZamani = u.Saat.Simdi });
        var rol = db.Roller.First(r => r.Ad == "Firma yöneticisi");
        var k = db.Kullanicilar.Add(new Kullanici
        {
            Eposta = "duman@localhost", AdSoyad = "Duman Denetimi", RolId = rol.Id,
            SifreOzeti = Sifre.Ozet(Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)))
        }).Entity;
        db.SaveChanges();
        var oturum = new Oturum
        {
            Kullanici = k, Yetkiler = YerelKimlik.Yetkiler(db, k), Lisans = u.Acici.LisansDenetle(fid),
            Saat = u.Saat, Sifreleme = new AlanSifreleme(anahtar)
        };
        db.Kullanici = (k.Id, k.AdSoyad);
        VeriKapsami.Uygula(db, oturum);
        u.OturumAc(new AcikFirma(fid, db, oturum, anahtar));

        var p = new AnaPencere();
        Application.Current.MainWindow = p;
        p.Show();
        // Fixing the content size keeps screenshots the same size from run to run.
        Sabitle(p, 1250, 720);
        await Bekle(900);
        Cek(p, Path.Combine(tanitim, "ana.png"));

        var rehber = BaslangicRehberi.Olustur(p);
        rehber.Show();
        // The first step is captured before advancing, so files are numbered from 1. The loop goes
        // on while DumanIleri returns true.
        int adim = 0;
        do
        {
            await Bekle();
            Cek(rehber, Path.Combine(tanitim, $"rehber-{++adim}.png"));
        } while (rehber.DumanIleri());
        rehber.Close();

        // Giriş penceresinde, ana pencerenin ilk çiziminde ve rehberde çıkan hatalar da raporlanır.
        var sonuclar = new List<SayfaSonuc> { new("acilis", "Giriş, ana pencere ve rehber", 0,
            Ui.Hatalar.Where(h => !h.StartsWith("is: ")).ToList()) };
        var atlanan = new List<string>();
        int sira = 0;
        foreach (var m in AnaPencere.Menu)
        {
            // Lisansın ya da yetkinin kapattığı ekran açılmaz, yalnız listelenir.
            if (!p.EkranAcik(m.Anahtar)) { atlanan.Add(m.Anahtar); continue; }
            // Count before switching, so Skip(once) later picks up only errors raised by this
            // screen.
            int once = Ui.Hatalar.Count;
            // Only the Gec call is timed, not the wait or the capture.
            var sure = System.Diagnostics.Stopwatch.StartNew();
            p.Gec(m.Anahtar);
            sure.Stop();
            await Bekle();
            // With sira 3 and key "a/b" the base name is "003-a-b".
            var ad = Path.Combine(klasor, $"{++sira:000}-{m.Anahtar.Replace('/', '-')}");
            Cek(p, ad + ".png");
            if (p.AktifSayfa is RandevuSayfasi randevu)
            {
                randevu.DumanGun(u.O.Saat.Bugun.AddDays(1));
                await Bekle();
                Cek(p, ad + "-yarin.png");
            }
            else if (p.AktifSayfa is RaporlarSayfasi raporlar)
                foreach (var t in new RaporServisi(u.Db, u.O).Erisilebilir().ToList())
                {
                    raporlar.DumanSec(t.Anahtar);
                    await Bekle();
                    Cek(p, ad + "-" + t.Anahtar.Replace('/', '-') + ".png");
                }
            // İş kuralı iletileri ("is: ") beklenen sonuçtur; hata sayılmaz.
            sonuclar.Add(new SayfaSonuc(m.Anahtar, m.Ad, sure.ElapsedMilliseconds,
                Ui.Hatalar.Skip(once).Where(h => !h.StartsWith("is: ")).ToList()));
        }
        var kabuk = p.DumanTasma();
        if (p.Baslik.Denetle() is { Length: > 0 } baslik) kabuk.Add("başlık: " + baslik);
        sonuclar.Add(new SayfaSonuc("kabuk", "Ana pencere", 0, kabuk));

        // Örnek birim fiyat listeleri: dosyalar tanıtım klasörüne yazılır ve okuyucuyla geri okunur.
        var pozHata = new List<string>();
        // Last year's list uses factor 1 and this year's uses 1.1, so 250 becomes "275,00".
        foreach (var (yil, kat) in new[] { (u.O.Saat.Bugun.Year - 1, 1m), (u.O.Saat.Bugun.Year, 1.1m) })
        {
            var dosya = Path.Combine(tanitim, $"poz-{yil}.csv");
            File.WriteAllText(dosya, OrnekPozListesi(yil, kat));
            var okuma = Core.IhaleSistemi.PozDosyaOkuyucu.Oku(File.ReadAllBytes(dosya), Path.GetFileName(dosya));
            // A file with zero parsed rows is the only failure recorded here.
            if (okuma.Satirlar.Count == 0) pozHata.Add(Path.GetFileName(dosya) + ": hiç satır okunamadı");
        }
        sonuclar.Add(new SayfaSonuc("poz-dosyasi", "Örnek poz listeleri", 0, pozHata));

        // _kontrast holds the results of every capture in this run.
        var ciddi = _kontrast.Where(Ciddi).ToList();
        var rapor = new List<string>();
        foreach (var s in sonuclar)
        {
            // Each result is one tab-separated line, followed by its errors indented with a tab.
            rapor.Add($"{(s.Hatalar.Count == 0 ? "tamam" : "HATA ")}\t{s.Anahtar}\t{s.Ad}\t{s.Ms} ms");
            rapor.AddRange(s.Hatalar.Select(h => "\t" + h));
        }
        rapor.Add("");
        rapor.Add("Açılmayan ekranlar (lisans ya da yetki): " + string.Join(", ", atlanan));
        rapor.Add("");
        rapor.Add($"Kontrast: {_kontrast.Count} sorun, {ciddi.Count} ciddi");
        rapor.AddRange(_kontrast.Select(x => $"{(Ciddi(x) ? "CİDDİ" : "")}\t{x.Tema}\t{x.Ekran}\t{x.Oran:0.00} < {x.Esik:0.0}\t{x.Yazi} / {x.Zemin}\t{x.Metin}\t{x.Yol}"));
        File.WriteAllLines(Path.Combine(klasor, "rapor.txt"), rapor);

        p.Close();
        u.Cikis();
        // Exit code 1 means any screen error or any serious contrast problem; otherwise 0.
        return sonuclar.Any(s => s.Hatalar.Count > 0) || ciddi.Count > 0 ? 1 : 0;
    }

    /// <summary>
    /// The delay lets timers and animations run. Waiting at ApplicationIdle priority then lets
    /// queued layout and render work finish first.
    /// </summary>
    private static async Task Bekle(int ms = 450)
    {
        await Task.Delay(ms);
        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Content that is not a FrameworkElement is left as is. Top-left alignment keeps the
    /// fixed-size content at the window origin.
    /// </summary>
    private static void Sabitle(Window w, double gen, double yuk)
    {
        if (w.Content is FrameworkElement k)
        {
            k.Width = gen;
            k.Height = yuk;
            k.HorizontalAlignment = HorizontalAlignment.Left;
            k.VerticalAlignment = VerticalAlignment.Top;
        }
    }

    private static readonly List<Arayuz.KontrastDenetimi.Sorun> _kontrast = [];

    /// <summary>
    /// A failing check becomes a "BEKLENMEYEN" error for the current screen instead of stopping the
    /// run.
    /// </summary>
    private static void KontrastOlc(Window w, string ekran)
    {
        try
        {
            w.UpdateLayout();
            _kontrast.AddRange(Arayuz.KontrastDenetimi.Denetle(w, Hizmetler.Uygulama.Mevcut.Tema, ekran));
        }
        catch (Exception e)
        {
            Arayuz.Ui.Hatalar.Add("BEKLENMEYEN: kontrast denetimi " + ekran + ": " + e.Message);
        }
    }

    /// <summary>Ciddi: pasif olmayan ve oranı eşiğin belirgin biçimde altında kalan sorun.</summary>
    private static bool Ciddi(Arayuz.KontrastDenetimi.Sorun k) =>
        !k.Pasif && k.Oran < (k.Esik >= 4.5 ? 3.0 : 2.2);

    /// <summary>scale ile değil RenderTargetBitmap DPI'ı ile büyütür:
    /// scale vektörleri piksele yuvarlayınca ince çizgiler kalın görünür.</summary>
    private static void Cek(Window w, string dosya, double olcek = 0.75)
    {
        // The contrast entry is labelled with the file name without its extension, such as "ana".
        KontrastOlc(w, Path.GetFileNameWithoutExtension(dosya));
        w.UpdateLayout();
        var k = (FrameworkElement)w.Content;
        // Sabitlenmiş içerik (ör. 1250x720) açık genişlikte yeniden ölçülür
        if (!double.IsNaN(k.Width) && !double.IsNaN(k.Height))
        {
            var oz = new Size(k.Width, k.Height);
            k.Measure(oz);
            k.Arrange(new Rect(oz));
        }

        // At least 1 pixel, so the bitmap is never zero-sized.
        int en = (int)Math.Max(1, k.ActualWidth), boy = (int)Math.Max(1, k.ActualHeight);
        // With olcek 0.75 the bitmap is rendered at 96 DPI and shrunk afterwards, so 1250x720
        // becomes about 937x540. With olcek 2 it renders at 192 DPI as 2500x1440.
        double dpi = olcek > 1 ? 96 * olcek : 96;
        var rtb = new RenderTargetBitmap((int)(en * dpi / 96.0), (int)(boy * dpi / 96.0), dpi, dpi,
            PixelFormats.Pbgra32);
        // The window background is painted first; rendering the content alone would leave
        // transparent areas where the content draws nothing.
        var zemin = new DrawingVisual();
        using (var c = zemin.RenderOpen())
            c.DrawRectangle(w.Background, null, new Rect(0, 0, en, boy));
        rtb.Render(zemin);
        rtb.Render(k);

        BitmapSource sonuc = olcek < 1
            ? new TransformedBitmap(rtb, new ScaleTransform(olcek, olcek)) : rtb;
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(sonuc));
        using (var fs = File.Create(dosya)) enc.Save(fs);

        // Invalidating measure lets the window recompute layout after the manual Measure and
        // Arrange.
        k.InvalidateMeasure();
    }

    private static string tanitimKlasor(string klasor)
    {
        string d = Path.Combine(klasor, "tanitim");
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Builds semicolon-separated text with CRLF line ends and a trailing CRLF. Prices use tr-TR
    /// formatting, so 3600 × 1.1 gives "3.960,00".
    /// </summary>
    internal static string OrnekPozListesi(int y, decimal k) =>
        "Poz No;Tanımı;Birimi;Birim Fiyatı\r\n" + string.Join("\r\n", new (string, string, string, decimal)[]
        {
            ("10.100.1001", "Usta (SENTETİK)", "Sa", 250m),
            ("10.100.1062", "Düz işçi (SENTETİK)", "Sa", 180m),
            ("10.130.1002", "Çimento (SENTETİK)", "ton", 3600m),
            ("10.130.1501", "Kum (SENTETİK)", "m³", 650m),
            ("19.100.1013", "Beton pompası (SENTETİK)", "Sa", 4200m),
        }.Select(x => $"{x.Item1};{x.Item2};{x.Item3};{(x.Item4 * k).ToString("#,##0.00", new CultureInfo("tr-TR"))}")) + "\r\n";

    /// <summary>
    /// Ms is the Gec time in milliseconds. Entries that are not menu screens use 0.
    /// </summary>
    private sealed record SayfaSonuc(string Anahtar, string Ad, long Ms, List<string> Hatalar);
}
