using System.Diagnostics;
using System.IO;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;

namespace WelvoLia.App.Hizmetler;

/// <summary>
/// Kurulu olmayan bir kopya açıldığında programı bilgisayara kurar: kendi klasörüne
/// yerleşir, masaüstü ve Başlat kısayolunu oluşturur, sonra kurulu kopyadan açılır.
/// Güncellemenin kurulması ve önceki sürüme dönüş de buradan yürür.
/// </summary>
public static class ProgramKurulum
{
    public const string Ad = "MIVODOR Yazilim Muhasebe";

    /// <summary>Programın kurulduğu klasör: %LOCALAPPDATA%\Programs altında.</summary>
    public static string KurulumKlasoru =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", Ad);

    public static string KuruluExe => Path.Combine(KurulumKlasoru, "WelvoLia.exe");
    public static string BuExe => Environment.ProcessPath ?? "";

    public static bool KuruluMu =>
        string.Equals(Path.GetFullPath(BuExe), Path.GetFullPath(KuruluExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>Kurulu kopyadan açılmadıysa: kurulu sürüm bu kopyadan yeni değilse onu açar,
    /// değilse kurulumu sorar, kurar ve kurulu kopyayı başlatır. true dönerse bu süreç kapanmalı.</summary>
    public static bool IlkAcilis()
    {
        // A copy with no process path cannot be installed, so startup goes on as if already
        // installed.
        if (KuruluMu || BuExe == "")
        {
            return false;
        }

        if (File.Exists(KuruluExe) && !MerkezIstemci.YeniMi(
                FileVersionInfo.GetVersionInfo(KuruluExe).FileVersion ?? "0",
                Uygulama.Surum + ".0"))
        {
            // Kurulu sürüm bu kopyadan eski değil: kurulu olanı aç.
            Process.Start(new ProcessStartInfo(KuruluExe) { UseShellExecute = true });

            // true tells the caller to exit this process because another copy has been started.
            return true;
        }

        if (!Arayuz.Ui.Onayla(
                "Kurulum",
                "MIVODOR ONE bu bilgisayara kurulsun mu?\n\nKonum: " + KurulumKlasoru +
                "\nMasaüstü ve Başlat menüsüne kısayol eklenir. Yönetici izni gerekmez.", "Kur", false))
        {
            // Declining the install keeps running this uninstalled copy.
            return false;
        }

        Kur(BuExe);
        Process.Start(new ProcessStartInfo(KuruluExe) { UseShellExecute = true });

        return true;
    }

    /// <summary>Exe'yi kurulum klasörüne kopyalar; varsa eski exe .eski olarak saklanır.</summary>
    public static void Kur(string kaynakExe)
    {
        Directory.CreateDirectory(KurulumKlasoru);

        if (File.Exists(KuruluExe))
        {
            // Kept so that OncekiSurumeDon can return to it later; each install overwrites the
            // previous .eski, so only one earlier version is kept.
            File.Copy(KuruluExe, KuruluExe + ".eski", true);
        }

        // Overwriting the running installed exe would fail; this path is reached only when this
        // process is not the installed copy.
        File.Copy(kaynakExe, KuruluExe, true);
        Kisayollar();
    }

    /// <summary>Masaüstü ve Başlat menüsü kısayollarını kurulu exe'ye bağlar.</summary>
    public static void Kisayollar()
    {
        try
        {
            // The WScript.Shell COM object creates .lnk files; when it is unavailable, no shortcut
            // is made and no error is logged.
            Type? kabuk = Type.GetTypeFromProgID("WScript.Shell");
            if (kabuk is null)
            {
                return;
            }

            dynamic shell = Activator.CreateInstance(kabuk)!;

            foreach (string klasor in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs))
            })
            {
                // The same file name in each folder means a later install overwrites the shortcut
                // instead of adding a second one.
                var kisayol = shell.CreateShortcut(Path.Combine(klasor, "MIVODOR ONE.lnk"));
                kisayol.TargetPath = KuruluExe;
                kisayol.WorkingDirectory = KurulumKlasoru;
                kisayol.IconLocation = KuruluExe + ",0";
                kisayol.Description = "MIVODOR ONE — İşletmenizin tüm kontrolü tek yerde.";
                kisayol.Save();
            }
        }
        catch (Exception ex)
        {
            // Kısayol konamazsa uygulama devam eder; günlüğe yazmak yeterli.
            Gunluk.Yaz("kısayol: " + ex.Message);
        }
    }

    /// <summary>İndirilen güncelleme exe'si olarak çalışır: eski süreç kapanana kadar bekler,
    /// hedefi .eski olarak saklayıp kendini hedefin üzerine kopyalar ve yeni sürümü açar.
    /// Olmazsa önceki sürümü geri yükler.</summary>
    public static int GuncellemeKur(string hedef, int pid)
    {
        try
        {
            // A pid of zero or below means there is no process to wait for.
            if (pid > 0)
            {
                // Waits at most 30 seconds; after that the copy is tried anyway and may meet a
                // locked file.
                Process.GetProcessById(pid).WaitForExit(30000);
            }
        }
        catch
        {
            // süreç zaten kapanmış olabilir
        }

        string eski = hedef + ".eski";

        try
        {
            // The old exe can stay locked a little after its process exits: up to 20 retries 500
            // ms apart, about 10 seconds, after which the IOException reaches the outer catch.
            int deneme = 0;
            while (true)
            {
                try
                {
                    if (File.Exists(hedef))
                    {
                        // Saving the target first lets the catch below put it back if the copy of
                        // the new exe fails.
                        File.Copy(hedef, eski, true);
                    }
                    File.Copy(BuExe, hedef, true);
                    break;
                }
                catch (IOException) when (deneme < 20)
                {
                    Thread.Sleep(500);
                }
                deneme++;
            }

            // The argument lets the new version know it was started right after an update.
            Process.Start(new ProcessStartInfo(hedef) { UseShellExecute = true, ArgumentList = { "--guncellendi" } });

            return 0;
        }
        catch (Exception ex)
        {
            Gunluk.Yaz("güncelleme kurulamadı: " + ex);

            try
            {
                if (File.Exists(eski))
                {
                    File.Copy(eski, hedef, true);
                }
                // Starts whatever is at the target, restored or not, so the user is not left
                // without a running program.
                Process.Start(new ProcessStartInfo(hedef) { UseShellExecute = true });
            }
            catch
            {
                // önceki sürüm açılamadıysa yapılacak başka bir şey yok
            }

            System.Windows.MessageBox.Show(
                "Güncelleme kurulamadı; önceki sürüm geri yüklendi.\n\n" + ex.Message,
                "MIVODOR ONE", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

            // Non-zero exit code marks the failed install to the caller.
            return 1;
        }
    }

    public static bool OncekiSurumVar => File.Exists(KuruluExe + ".eski");

    /// <summary>Ayarlar'daki önceki sürüme dönüş: önceki sürümü kurmaya başlatır ve programı kapatır.</summary>
    public static void OncekiSurumeDon()
    {
        OncekiSurumuBaslat();
        // Shutdown releases the installed exe so the started copy can overwrite it.
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Saklanan .eski exe'yi geçici bir kopyadan başlatır; o kopya bu süreç kapanınca kurulu exe'nin üzerine kurulur.
    /// </summary>
    public static int OncekiSurumuBaslat()
    {
        string eski = KuruluExe + ".eski";
        if (!File.Exists(eski))
        {
            throw new IsKuraliHatasi("Önceki sürüm bulunamadı (bu bilgisayarda henüz güncelleme yapılmamış).");
        }

        // .eski dosyası kurulum sırasında üzerine yazılacağı için geçici bir kopyadan çalıştırılır.
        string gecici = Path.Combine(Path.GetTempPath(), $"welvolia-onceki-{Guid.NewGuid():N}.exe");
        File.Copy(eski, gecici, true);

        // The copy is run with the same --kur/--bekle arguments an update uses, so GuncellemeKur
        // performs the rollback and waits for this pid.
        Process.Start(new ProcessStartInfo(gecici)
        {
            UseShellExecute = false,
            ArgumentList = { "--kur", KuruluExe, "--bekle", Environment.ProcessId.ToString() }
        });
        return 0;
    }
}
