/*
 * Looks for an enabled installed Windows voice whose culture name starts with "tr", caches that
 * check and the synthesizer in static fields, and speaks text through it asynchronously, logging
 * errors instead of throwing them. Voice settings are read from and written to a JSON file under
 * the local application data folder, and any read error falls back to defaults.
 */
using System.IO;
using System.Speech.Synthesis;
using System.Text.Json;
using WelvoLia.App.Arayuz;

namespace WelvoLia.App.Hizmetler;

/// <summary>
/// Sesli yanıt: elde Türkçe Windows sesi var mı diye bakarız; varsa metni
/// okur, yoksa sessiz kalırız.
/// </summary>
public static class SesliYanit
{
    private static SpeechSynthesizer? _s;
    /// <summary>
    /// Null means the voice has not been looked for yet; after the first read of TurkceSesVar it
    /// holds the result and no new lookup is made.
    /// </summary>
    private static bool? _turkce;

    /// <summary>Elde Türkçe ses var mı? Yoklar, önbellekler.</summary>
    public static bool TurkceSesVar
    {
        get
        {
            if (_turkce is not null) return _turkce.Value;
            try
            {
                _s ??= new SpeechSynthesizer();
                var ses = _s.GetInstalledVoices()
                    .FirstOrDefault(x => x.Enabled && x.VoiceInfo.Culture.Name.StartsWith("tr", StringComparison.OrdinalIgnoreCase));
                // Selecting the voice here makes every later SpeakAsync use it.
                if (ses is not null) _s.SelectVoice(ses.VoiceInfo.Name);
                _turkce = ses is not null;
            }
            catch (Exception e)
            {
                Gunluk.Yaz("sesli yanıt: " + e.Message);
                // A failure is also cached as false, so later calls stay silent and do not retry.
                _turkce = false;
            }
            return _turkce.Value;
        }
    }

    /// <summary>Seçili Türkçe sesin adı.</summary>
    public static string SesAdi
    {
        get { try { return TurkceSesVar ? _s!.Voice.Name : ""; } catch { return ""; } }
    }

    /// <summary>Yanıt ses seviyesi (0-100).</summary>
    public static int Seviye { get; set; } = 80;

    public static void Oku(string metin)
    {
        if (!TurkceSesVar || string.IsNullOrWhiteSpace(metin)) return;
        try
        {
            // Pending speech is cancelled first, so a new reply cuts off the previous one instead
            // of queueing after it.
            _s!.SpeakAsyncCancelAll();
            // Out-of-range levels are clamped, e.g. 150 becomes 100 and -5 becomes 0.
            _s.Volume = Math.Clamp(Seviye, 0, 100);
            _s.SpeakAsync(metin);
        }
        catch (Exception e) { Gunluk.Yaz("sesli yanıt: " + e.Message); }
    }

    public static void Sustur()
    {
        // If no voice lookup has run yet, _s is null and nothing happens.
        try { _s?.SpeakAsyncCancelAll(); } catch { }
    }
}

/// <summary>Ses ayarları (%LOCALAPPDATA%\MIVODOR ONE\ses-ayar.json).</summary>
public sealed class SesAyari
{
    /// <summary>Yanıtlar sesli okunsun mu.</summary>
    public bool SesliYanit { get; set; } = true;
    /// <summary>Uyandırma kelimesi dinlemesi.</summary>
    public bool Uyandirma { get; set; }
    /// <summary>Ses motoru/durumu (bulut / windows-yerel / sessiz).</summary>
    public string Motor { get; set; } = "bulut";

    private static string Dosya => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIVODOR ONE", "ses-ayar.json");

    public static SesAyari Oku()
    {
        try
        {
            // With no file, the defaults are SesliYanit true, Uyandirma false and Motor "bulut".
            if (!File.Exists(Dosya)) return new SesAyari();
            return JsonSerializer.Deserialize<SesAyari>(File.ReadAllText(Dosya)) ?? new SesAyari();
        }
        catch { return new SesAyari(); }
    }

    public void Yaz()
    {
        try
        {
            // The folder is created first because WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(Dosya)!);
            File.WriteAllText(Dosya, JsonSerializer.Serialize(this));
        }
        catch (Exception e) { Gunluk.Yaz("ses ayarı: " + e.Message); }
    }
}
