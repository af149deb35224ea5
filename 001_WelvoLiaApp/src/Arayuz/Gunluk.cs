/*
 * Appends timestamped lines to one log file per calendar day under Klasor, creating the folder
 * when needed. A lock keeps concurrent writers from interleaving their output. Any I/O failure is
 * swallowed, so logging never throws to the caller.
 */
using System;
using System.IO;

namespace WelvoLia.App.Arayuz;

/// <summary>Hatalarda kullanıcıya gösterilemez (sızıntı) ayrıntı burada kalır — günlük dosyası.</summary>
public static class Gunluk
{
    public static string Klasor { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MIVODOR Yazilim Muhasebe", "gunluk");

    private static readonly object Kilit = new();

    public static void Yaz(string m)
    {
        try
        {
            lock (Kilit)
            {
                Directory.CreateDirectory(Klasor);
                // The file name comes from the local date and each line gets the local time, so
                // entries written after midnight start a new file.
                File.AppendAllText(Path.Combine(Klasor, $"{DateTime.Now:yyyy-MM-dd}.log"),
                    $"{DateTime.Now:HH:mm:ss} {m}{Environment.NewLine}");
            }
        }
        catch { /* günlük yazılamaz → sessiz */ }
    }
}
