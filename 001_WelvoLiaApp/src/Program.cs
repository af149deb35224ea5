/*
 * Starts the desktop program and chooses a mode from the command line: rolling back to the
 * previous version, installing an update with an optional wait, a smoke run against a given
 * address, or normal startup. Normal startup applies the theme, styles, Turkish culture and PDF
 * license, and allows only one instance per session through a named mutex. It installs handlers
 * that log unhandled errors. When the application starts, it builds the shared `Uygulama.Mevcut`
 * state and shows the login window. On exit it calls `Cikis` on that state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Altyapi;
using QuestPDF.Infrastructure;

namespace WelvoLia.App;

public static class Program
{
    public const string MerkezVarsayilan = "https://merkez.example/api/ym/v1/";

    [STAThread]
    public static int Main(string[] args)
    {
        // Önceki sürüme dön.
        if (args.Length >= 1 && args[0] == "--onceki-surum")
        {
            try
            {
                return ProgramKurulum.OncekiSurumuBaslat();
            }
            catch (Exception export)
            {
                MessageBox.Show(export.Message, "MIVODOR ONE", MessageBoxButton.OK, MessageBoxImage.Warning);
                return 1;
            }
        }

        // Kurulum modu: bu sürümü kur.
        if (args.Length >= 2 && args[0] == "--kur")
        {
            // For example, `--kur X --bekle 30` gives 30; a missing or non-numeric fourth argument
            // gives 0.
            int bekle = args.Length >= 4 && args[2] == "--bekle" && int.TryParse(args[3], out int b) ? b : 0;
            return ProgramKurulum.GuncellemeKur(args[1], bekle);
        }

        var dumanAdresi = args.Length >= 2 && args[0] == "--duman" ? args[1] : null;

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        PencereBasligi.Kur();
        Uygulama.TemaUygula("Koyu");
        app.Resources.MergedDictionaries.Add(new()
        {
            Source = new Uri("pack://application:,,,/WelvoLia;component/Temalar/Stiller.xaml"),
        });
        // Tarih/sayı biçimleri ve metin dönüşümleri her zaman Türkçe kültürle çalışsın.
        var tr = new System.Globalization.CultureInfo("tr-TR");
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = tr;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = tr;
        // This runs before any window is created, so WPF element formatting uses tr-TR as well.
        System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(typeof(System.Windows.FrameworkElement),
            new System.Windows.FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(tr.Name)));
        QuestPDF.Settings.License = LicenseType.Community;

        // The smoke run returns before the mutex check, so it works even while another instance is
        // open.
        if (dumanAdresi is not null)
            return Duman.Calistir(app, dumanAdresi);

        // The mutex is in the per-session `Local` namespace and stays held until `Main` returns
        // through `using`.
        using var tek = new System.Threading.Mutex(true, @"Local\MIVODOR-Yazilim-Muhasebe", out bool ilkMi);
        if (!ilkMi)
        {
            MessageBox.Show("MIVODOR ONE zaten açık.", "MIVODOR", MessageBoxButton.OK, MessageBoxImage.Information);
            return 0;
        }

        app.DispatcherUnhandledException += (_, e) =>
        {
            Ui.HataSonrasi(null);
            Gunluk.Yaz($"YAKALANMAYAN {e.Exception}");
            // Hata tek bir işlemde kalsın; program kapanmasın.
            Bildirim.Goster($"Beklenmeyen bir hata oluştu: {e.Exception.Message}", BildirimTuru.Hata);
            // Marking the error handled keeps the dispatcher and the program running.
            e.Handled = true;
        };
        // This handler only logs; it cannot stop the process from ending.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Gunluk.Yaz($"ÇÖKME {e.ExceptionObject}");
        SenkronHttp.Teshis = Gunluk.Yaz;

        app.Startup += (_, _) =>
        {
            try
            {
                // When the first-launch step returns true, the program shuts down before any state
                // is built.
                if (ProgramKurulum.IlkAcilis()) { app.Shutdown(); return; }

                var veri = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MIVODOR Yazilim Muhasebe", "veri");
                var merkez = Environment.GetEnvironmentVariable("MIVODOR_MERKEZ");
                // An unset or empty variable falls back to the default address.
                var merkezAdres = string.IsNullOrEmpty(merkez) ? MerkezVarsayilan : merkez!;
                Uygulama.Mevcut = new Uygulama(veri, new DpapiKasa(), merkezAdres);
                Uygulama.TemaUygula(Uygulama.Mevcut.Tema);
                Uygulama.Mevcut.YogunlukUygula();
                var giris = new GirisPenceresi();
                app.MainWindow = giris;
                giris.Show();
                app.ShutdownMode = ShutdownMode.OnLastWindowClose;
                if (args.Contains("--guncellendi"))
                    Bildirim.Goster($"Program {Uygulama.Surum} sürümüne güncellendi.", BildirimTuru.Olumlu);
            }
            catch (Exception export)
            {
                Gunluk.Yaz($"açılış: {export}");
                MessageBox.Show($"Program açılamadı: {export.Message}", "MIVODOR",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // `Shutdown(1)` makes `app.Run()` return 1 as the exit code.
                app.Shutdown(1);
            }
        };
        app.Exit += (_, _) =>
        {
            try { Uygulama.Mevcut?.Cikis(); } catch (Exception export) { Gunluk.Yaz("kapanış: " + export.Message); }
        };

        return app.Run();
    }
}
