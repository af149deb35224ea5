using System.Diagnostics;
using System.IO;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;

namespace WelvoLia.App.Hizmetler;

/// <summary>
/// Güncelleme: merkezden sürüm denetlenir; yeni sürüm varsa kullanıcıya sorulur,
/// onaylanırsa yedek alınır ve yeni exe geçici klasöre indirilir. İndirilen exe,
/// bu süreç kapandıktan sonra kendini kurulu exe'nin üzerine kurar.
/// Uygulama açılırken sessizce bakılır; Ayarlar'daki Güncellemeleri Denetle elle.
/// </summary>
public static class Guncelleyici
{
    /// <summary>
    /// Guard against overlapping checks, e.g. the startup check and a manual one; it is a plain
    /// bool, so it only holds when calls come from one thread.
    /// </summary>
    private static bool _calisiyor;

    /// <summary>elle değilse hatalar ve "güncel" bildirimi gösterilmez.</summary>
    public static async Task Denetle(bool elle)
    {
        Uygulama u = Uygulama.Mevcut;

        // Duman mode never checks for updates.
        if (_calisiyor || u.Duman)
        {
            return;
        }
        _calisiyor = true;
        try
        {
            SurumBilgisi surum;
            try
            {
                // Firmayla açılmışsa (örnek firma değilse) firmanın kanalındaki sürüm sorulur;
                // pilot programındaki firmalar pilot sürümü görür.
                string? jeton = u.Firma?.FirmaId is { } fid && !u.OrnekFirma ? u.Depo.JetonOku(fid) : null;
                surum = jeton is not null
                    ? await u.Merkez.SurumKanal(jeton, u.Depo.CihazId())
                    : await u.Merkez.Surum();
            }
            catch (Exception ex)
            {
                if (elle)
                {
                    Bildirim.Goster("Güncelleme sunucusuna ulaşılamadı: " + ex.Message, BildirimTuru.Uyari);
                }
                return;
            }

            if (!MerkezIstemci.YeniMi(Uygulama.Surum, surum.Surum))
            {
                if (elle)
                {
                    Bildirim.Goster("Program güncel (" + Uygulama.Surum + ").", BildirimTuru.Olumlu);
                }
                return;
            }

            if (!Ui.Onayla("Güncelleme",
                    $"Yeni sürüm: {surum.Surum}{(surum.Kanal == "pilot" ? " — PİLOT sürüm (firmanız pilot programında; sorun olursa Ayarlar › Önceki sürüme dön)" : "")} (şu an {Uygulama.Surum}).\n\n{surum.Notlar}\n\nGüncellemeden önce bütün firma verilerinin yedeği alınır. Program yeniden açılacak.",
                    "Şimdi güncelle", false))
            {
                return;
            }

            // Backup runs before the download, so a failed download still leaves the backup taken.
            u.GuncellemeOncesiYedek(surum.Surum);

            if (u.Firma is not null)
            {
                try
                {
                    u.OtomatikYedek("guncelleme");
                }
                catch (Exception ex)
                {
                    // Açık firmanın yedeği alınamasa da güncelleme sürer.
                    Gunluk.Yaz("güncelleme yedeği: " + ex.Message);
                }
            }

            string klasor = Path.GetTempPath();
            string gecici = Path.Combine(klasor, $"WelvoLia-{surum.Surum}-{Guid.NewGuid():N}.exe");
            Bildirim.Goster("Güncelleme indiriliyor…", BildirimTuru.Bilgi);
            // The download is written to a unique temp name so an earlier failed download cannot
            // collide.
            await u.Merkez.Indir(surum, gecici, u.Depo.SabitAnahtar());

            // Kuruluysa kurulu konuma (çalışan exe üzerine), değilse bulunduğu yere.
            string hedef = ProgramKurulum.KuruluMu ? ProgramKurulum.KuruluExe : ProgramKurulum.BuExe;
            // The new exe runs as installer with --kur target --bekle pid and waits for this
            // process to exit before copying over it.
            Process.Start(new ProcessStartInfo(gecici)
            {
                UseShellExecute = false,
                ArgumentList = { "--kur", hedef, "--bekle", Environment.ProcessId.ToString() }
            });
            // Cikis runs before Shutdown so the app's own closing work is done before the
            // installer replaces the exe.
            u.Cikis();
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Gunluk.Yaz("güncelleme: " + ex);
            Bildirim.Goster("Güncelleme yapılamadı: " + ex.Message, BildirimTuru.Hata);
        }
        finally
        {
            // Reset in finally so a thrown error or early return never blocks later checks.
            _calisiyor = false;
        }
    }
}
