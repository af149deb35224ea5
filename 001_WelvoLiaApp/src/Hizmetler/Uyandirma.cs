/*
 * Keeps a non-recording microphone open and streams every chunk into one shared Vosk recognizer.
 * When SesKomut.UyandirmaMi finds the wake phrase in the recognized text, the rest of the text is
 * raised through Uyandi. The lock guards the microphone and recognizer fields, which are used by
 * both the audio callback and Baslat/Durdur. DurumDegisti fires after start, after stop and when
 * the microphone finishes, so listeners can read Dinliyor again.
 */
using WelvoLia.Core.Servisler;
using Vosk;

namespace WelvoLia.App.Hizmetler;

/// <summary>
/// Uyandırma kelimesi: mikrofon sürekli dinlenir, yerel tanıyıcı uyandırma sözünü duyunca
/// ardından söylenen kısım <c>Uyandi</c> ile bildirilir.
/// </summary>
public static class Uyandirma
{
    private static readonly object _k = new();
    private static Mikrofon? _mik;
    private static VoskRecognizer? _r;

    public static bool Dinliyor => _mik?.Acik == true;

    public static event Action<string>? Uyandi;
    public static event Action? DurumDegisti;

    public static void Baslat()
    {
        // Returns without doing anything if already listening, if no local model is present or if
        // there is no capture device.
        if (Dinliyor || !YerelSes.Hazir || !Mikrofon.Var)
        {
            return;
        }

        lock (_k)
        {
            _r = YerelSes.YeniTaniyici();
            // No recording and no end detector, so the microphone runs until Durdur and keeps no
            // PCM.
            _mik = new Mikrofon(false, null);
            _mik.Parca += (b, n) =>
            {
                string metin;
                lock (_k)
                {
                    // Null after Durdur, so chunks that arrive after stopping are dropped.
                    if (_r is null)
                    {
                        return;
                    }
                    // A true result from AcceptWaveform means an utterance ended, so the final
                    // result is read; otherwise the partial result is read, which lets the wake
                    // phrase be caught in mid-sentence.
                    metin = YerelSes.Metin(_r.AcceptWaveform(b, n) ? _r.Result() : _r.PartialResult());
                    if (!SesKomut.UyandirmaMi(metin, out string artan))
                    {
                        return;
                    }
                    // Aynı uyandırma bir daha tetiklenmesin diye tanıyıcı yenilenir.
                    _r.Dispose();
                    _r = YerelSes.YeniTaniyici();
                    metin = artan;
                }

                // Raised after the lock is released, so a slow handler does not block Durdur or
                // the next chunk.
                Uyandi?.Invoke(metin);
            };
            _mik.Bitti += _ =>
            {
                DurumDegisti?.Invoke();
            };
            _mik.Baslat();
        }
        DurumDegisti?.Invoke();
    }

    public static void Durdur()
    {
        lock (_k)
        {
            // Disposing the microphone cancels it; its Bitti handler then raises DurumDegisti as
            // well.
            _mik?.Dispose();
            _mik = null;
            _r?.Dispose();
            _r = null;
        }
        DurumDegisti?.Invoke();
    }
}
