/*
 * Wraps the offline Vosk recognizer. It finds a model folder under Kok, loads one shared Model on
 * first use, and builds 16 kHz recognizers from it, either for streaming in Uyandirma or for whole
 * recordings in Coz. IndirAsync downloads a zipped model, extracts it into a temporary folder
 * under Kok, and rejects any entry that would land outside that folder. It then moves the folder
 * that holds am/final.mdl to Kok/<name> and caches that path. Kaldir undoes all of this: it stops
 * wake listening first, frees the model, clears both caches and deletes Kok.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;
using Vosk;

namespace WelvoLia.App.Hizmetler;

/// <summary>
/// Yerel ses motoru (vosk): konuşma bilgisayarda metne dönüşür. Ses modeli
/// %LOCALAPPDATA%\MIVODOR ONE\ses altındaki bir klasörde aranır; yoksa merkezden indirilir.
/// Model süreç boyunca bir kez yüklenir.
/// </summary>
public static class YerelSes
{
    private static string? _klasor;
    private static Model? _model;

    public static string Kok => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MIVODOR ONE", "ses");

    /// <summary>İçinde am\final.mdl bulunan ilk model klasörü; yoksa null.</summary>
    public static string? ModelKlasoru
    {
        get
        {
            // The cached folder is used only while it still exists on disk; if it has been
            // deleted, Kok is scanned again.
            if (_klasor is not null && Directory.Exists(_klasor))
            {
                return _klasor;
            }
            try
            {
                // Only the direct subfolders of Kok are checked. If an I/O error occurs, null is
                // returned and the previous cache is kept.
                _klasor = Directory.Exists(Kok)
                    ? Directory.GetDirectories(Kok).FirstOrDefault(d => File.Exists(Path.Combine(d, "am", "final.mdl")))
                    : null;
                return _klasor;
            }
            catch
            {
                return null;
            }
        }
    }

    public static bool Hazir => ModelKlasoru is not null;

    /// <summary>
    /// Loaded on first use and reused for every recognizer. Olustur throws when there is no model
    /// folder, so callers should check Hazir first.
    /// </summary>
    private static Model Model => _model ??= Olustur();

    private static Model Olustur()
    {
        // A level of -1 silences Vosk's own logging.
        Vosk.Vosk.SetLogLevel(-1);
        return new Model(ModelKlasoru ?? throw new InvalidOperationException("Yerel ses modeli yok."));
    }

    /// <summary>
    /// Yüklü modelle yeni bir 16 kHz tanıyıcı oluşturur.
    /// </summary>
    internal static VoskRecognizer YeniTaniyici() => new(Model, 16000f);

    /// <summary>Tanıyıcının JSON sonucundaki metin ("text", yoksa "partial").</summary>
    internal static string Metin(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Final results carry "text" and streaming results carry "partial"; any other shape,
            // or malformed JSON, gives "".
            return doc.RootElement.TryGetProperty("text", out JsonElement t)
                ? t.GetString() ?? ""
                : doc.RootElement.TryGetProperty("partial", out JsonElement p) ? p.GetString() ?? "" : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Bütün bir PCM kaydını (16 kHz, 16 bit, tek kanal) metne çevirir.
    /// </summary>
    public static string Coz(byte[] pcm)
    {
        using VoskRecognizer r = YeniTaniyici();
        // The whole buffer goes in with one call, and FinalResult then flushes whatever is still
        // pending.
        r.AcceptWaveform(pcm, pcm.Length);
        return Metin(r.FinalResult());
    }

    /// <summary>Ses modeli arşivini indirir, geçici klasöre açar ve model klasörünü yerine taşır.</summary>
    public static async Task IndirAsync(SesModeliBilgisi m, IProgress<double>? ilerleme, CancellationToken ct)
    {
        Uygulama u = Uygulama.Mevcut;
        Directory.CreateDirectory(Kok);

        string zip = Path.Combine(Kok, m.Ad + ".zip");
        await u.Merkez.SesModeliIndir(m, zip, u.Depo.SabitAnahtar(), ilerleme, ct);

        // A random eight-hex-character suffix keeps this extraction apart from any folder left by
        // an earlier attempt.
        string gecici = Path.Combine(Kok, ".acilis-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // Arşivdeki yol açılış klasörünün dışına çıkıyorsa arşiv reddedilir.
            await Task.Run(() =>
            {
                using ZipArchive arsiv = ZipFile.OpenRead(zip);
                // The trailing separator stops a sibling such as ".acilis-ab12cd34x" from passing
                // the prefix test. For example, an entry named "../x" resolves to Kok\x, which
                // lacks the prefix, so the archive is rejected.
                string kok = Path.GetFullPath(gecici) + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry giris in arsiv.Entries)
                {
                    string hedef = Path.GetFullPath(Path.Combine(gecici, giris.FullName));
                    if (!hedef.StartsWith(kok, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IsKuraliHatasi("Ses modeli arşivi geçersiz.");
                    }

                    // Entry names ending in '/' are directory entries and have no content to
                    // extract.
                    if (giris.FullName.EndsWith('/'))
                    {
                        Directory.CreateDirectory(hedef);
                        continue;
                    }

                    // The parent folder is created because file entries can appear without their
                    // own directory entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
                    giris.ExtractToFile(hedef, true);
                }
            }, ct);

            // A single top-level folder that contains am/final.mdl is taken first. Otherwise model
            // files at the archive root are accepted, and if neither exists the archive is
            // rejected.
            string? kaynak = Directory.GetDirectories(gecici)
                                 .FirstOrDefault(d => File.Exists(Path.Combine(d, "am", "final.mdl")))
                             ?? (File.Exists(Path.Combine(gecici, "am", "final.mdl")) ? gecici : null)
                             ?? throw new IsKuraliHatasi("Ses modeli arşivinde beklenen dosyalar yok.");

            string hedefKlasor = Path.Combine(Kok, m.Ad);
            // Any existing model with the same name is deleted so that the move cannot collide
            // with it.
            if (Directory.Exists(hedefKlasor))
            {
                Directory.Delete(hedefKlasor, true);
            }
            Directory.Move(kaynak, hedefKlasor);
            // The cache now points at the new folder, so Hazir becomes true right away.
            _klasor = hedefKlasor;
        }
        finally
        {
            // Runs on success, on failure and on cancellation alike; leftovers that cannot be
            // deleted are ignored.
            try
            {
                if (Directory.Exists(gecici))
                {
                    Directory.Delete(gecici, true);
                }
            }
            catch
            {
                // geçici klasör silinemezse önemsiz
            }
            try
            {
                File.Delete(zip);
            }
            catch
            {
                // arşiv silinemezse önemsiz
            }
        }
    }

    /// <summary>Uyandırma dinleyicisini durdurur, modeli bırakır ve indirilen modeli siler.</summary>
    public static void Kaldir()
    {
        // Listening is stopped first because its recognizer was built from the model that is freed
        // next.
        Uyandirma.Durdur();
        try
        {
            _model?.Dispose();
        }
        catch
        {
            // model bırakılırken oluşan hata önemsiz
        }
        // Both caches are cleared, so a later download or scan starts over.
        _model = null;
        _klasor = null;
        if (Directory.Exists(Kok))
        {
            Directory.Delete(Kok, true);
        }
    }
}
