/*
 * Carries out the voice assistant's desktop actions. Each requested action code is checked against
 * a fixed allow list, then either Spotify is launched through its URI scheme or media and volume
 * key presses are synthesized with the user32 keybd_event call. Uygula handles the requests in
 * order and adds one user-facing result line per request, including refused and failed ones. As
 * long as no other exception type escapes, the result list therefore matches the input in count
 * and order. Tus sends each key as a press followed by a release.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;

namespace WelvoLia.App.Hizmetler;

/// <summary>
/// Ses asistanının MASAÜSTÜ komutları: "Spotify aç", "sonraki şarkıya geç", "Sesi kapat".
/// Yalnız izin listesindeki eylemler yapılır.
/// </summary>
public static class MasaustuDenetim
{
    /// <summary>Asistanın yapmasına izin verilen eylemler.</summary>
    public static readonly string[] IzinListesi =
    {
        "muzik.oynat_duraklat", "muzik.sonraki", "muzik.onceki",
        "ses.artir", "ses.azalt", "ses.kapat",
        "uygulama.spotify"
    };

    /// <summary>
    /// KEYUP is the keybd_event flag that marks a key release; the constants below are the standard
    /// Windows virtual-key codes for the named media and volume keys.
    /// </summary>
    private const uint KEYUP = 2;
    private const byte VK_MEDIA_PLAY_PAUSE = 0xB3;
    private const byte VK_MEDIA_NEXT = 0xB0;
    private const byte VK_MEDIA_PREV = 0xB1;
    private const byte VK_VOLUME_UP = 0xAF;
    private const byte VK_VOLUME_DOWN = 0xAE;
    private const byte VK_VOLUME_MUTE = 0xAD;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    /// <summary>
    /// Each repetition sends a press and then a release, so the key is never left held down; an
    /// adet of zero or less sends nothing.
    /// </summary>
    private static void Tus(byte vk, int adet = 1)
    {
        for (int i = 0; i < adet; i++)
        {
            keybd_event(vk, 0, 0, 0);
            keybd_event(vk, 0, KEYUP, 0);
        }
    }

    /// <summary>
    /// Eylemleri sırayla uygular; her eylem için kullanıcıya gösterilecek bir sonuç metni döndürür.
    /// </summary>
    public static List<string> Uygula(IEnumerable<MasaustuIslem> islemler)
    {
        var sonuclar = new List<string>();
        foreach (MasaustuIslem islem in islemler)
        {
            // Codes must match a list entry exactly, since string[].Contains uses default ordinal
            // equality; anything else gets a refusal line and is skipped.
            if (!IzinListesi.Contains(islem.Kod))
            {
                sonuclar.Add($"\"{islem.Kod}\" izinli bir masaüstü eylemi değil; yapılmadı.");
                continue;
            }

            try
            {
                // Every code in IzinListesi has a case here, so each allowed request adds exactly
                // one line unless it throws before its Add.
                switch (islem.Kod)
                {
                    case "uygulama.spotify":
                        // UseShellExecute must be true so the shell resolves the "spotify:" URI to
                        // its registered handler; if none is registered, the exception is handled
                        // below.
                        Process.Start(new ProcessStartInfo("spotify:") { UseShellExecute = true });
                        sonuclar.Add("Spotify açıldı.");
                        break;
                    case "muzik.oynat_duraklat":
                        Tus(VK_MEDIA_PLAY_PAUSE);
                        sonuclar.Add("Oynat/duraklat gönderildi.");
                        break;
                    case "muzik.sonraki":
                        Tus(VK_MEDIA_NEXT);
                        sonuclar.Add("Sonraki şarkıya geçildi.");
                        break;
                    case "muzik.onceki":
                        Tus(VK_MEDIA_PREV);
                        sonuclar.Add("Önceki şarkıya geçildi.");
                        break;
                    case "ses.artir":
                        // One request sends five volume-up presses; ses.azalt below does the same
                        // in the other direction.
                        Tus(VK_VOLUME_UP, 5);
                        sonuclar.Add("Ses açıldı (%10).");
                        break;
                    case "ses.azalt":
                        Tus(VK_VOLUME_DOWN, 5);
                        sonuclar.Add("Ses kısıldı (%10).");
                        break;
                    case "ses.kapat":
                        Tus(VK_VOLUME_MUTE);
                        sonuclar.Add("Ses kapatıldı / açıldı.");
                        break;
                }
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                // Only these two exception types are caught; any other leaves Uygula and drops the
                // lines gathered so far. Spotify gets its own message, and other codes reuse the
                // request's Aciklama text.
                sonuclar.Add(islem.Kod == "uygulama.spotify"
                    ? "Spotify bu bilgisayarda bulunamadı ya da açılamadı."
                    : $"{islem.Aciklama} yapılamadı.");

                Gunluk.Yaz($"masaüstü {islem.Kod}: {ex.Message}");
            }
        }
        return sonuclar;
    }
}
