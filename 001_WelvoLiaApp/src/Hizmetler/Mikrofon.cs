/*
 * Captures microphone audio with NAudio as 16 kHz, 16-bit mono PCM in 100 ms buffers. Each buffer
 * is passed to listeners as an RMS level and as a raw chunk, and is optionally kept in memory. An
 * optional end-of-speech detector receives each chunk's RMS and duration, and stops recording when
 * it reports the end. However recording stops, the RecordingStopped handler raises Bitti once,
 * with the PCM or null, and then disposes the device. Handlers should be attached before Baslat,
 * because chunks start arriving as soon as recording starts.
 */
using System.IO;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using NAudio.Wave;

namespace WelvoLia.App.Hizmetler;

/// <summary>
/// Mikrofon; 16 kHz, 16 bit, tek kanal. <c>Seviye</c> her parçanın RMS düzeyini,
/// <c>Parca</c> her ham parçayı verir. Kayıt kapanınca <c>Bitti</c> toplanan ham PCM'i
/// döndürür; iptal edildiyse, hata olduysa ya da konuşma olmadıysa null verir.
/// </summary>
public sealed class Mikrofon : IDisposable
{
    public event Action<double>? Seviye;
    public event Action<byte[], int>? Parca;
    public event Action<byte[]?>? Bitti;

    /// <summary>
    /// Stays null until Baslat runs, so Durdur before Baslat does nothing.
    /// </summary>
    private WaveInEvent? _w;
    private readonly MemoryStream _pcm = new();
    private readonly bool _kaydet;
    private readonly KonusmaBitisi? _bitis;
    /// <summary>
    /// Set by Iptal and Dispose so that Bitti reports null even though the stop comes through the
    /// normal stop path.
    /// </summary>
    private bool _iptal;
    /// <summary>
    /// Set once in RecordingStopped; from then on Acik is false and late chunks and repeated stop
    /// events are ignored.
    /// </summary>
    private bool _bitti;

    public bool Acik => _w is not null && !_bitti;

    public static bool Var
    {
        get
        {
            try
            {
                // A failure while enumerating devices counts as no microphone.
                return WaveInEvent.DeviceCount > 0;
            }
            catch
            {
                return false;
            }
        }
    }

    public Mikrofon(bool kaydet, KonusmaBitisi? bitis)
    {
        _kaydet = kaydet;
        _bitis = bitis;
    }

    public void Baslat()
    {
        // 16000 samples/s × 2 bytes × 0.1 s gives about 3200 bytes per chunk.
        _w = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 100 };
        _w.DataAvailable += (_, e) =>
        {
            // Kayıt bittikten sonra gelen parçalar yok sayılır.
            if (_bitti)
            {
                return;
            }
            if (_kaydet)
            {
                _pcm.Write(e.Buffer, 0, e.BytesRecorded);
            }

            double rms = SesKomut.Rms(e.Buffer, e.BytesRecorded);
            Seviye?.Invoke(rms);
            Parca?.Invoke(e.Buffer, e.BytesRecorded);

            // Durdur only requests the stop; Bitti comes later from the RecordingStopped handler.
            if (_bitis is not null && _bitis.Besle(rms, SesKomut.Saniye(e.BytesRecorded)))
            {
                Durdur();
            }
        };
        _w.RecordingStopped += (_, e) =>
        {
            if (_bitti)
            {
                return;
            }
            _bitti = true;
            if (e.Exception is not null)
            {
                Gunluk.Yaz("mikrofon: " + e.Exception.Message);
            }
            // Null on cancel, on a device error, or when a detector exists and never heard speech.
            // Otherwise Bitti gets the collected bytes, which are empty when kaydet was false. &&
            // binds tighter than ||, so the Konustu check applies only when a detector exists.
            Bitti?.Invoke(_iptal || e.Exception is not null || _bitis is not null && !_bitis.Konustu ? null : _pcm.ToArray());
            try
            {
                _w?.Dispose();
            }
            catch
            {
                // kapatırken oluşan hata önemsiz
            }
        };

        _w.StartRecording();
    }

    public void Durdur()
    {
        try
        {
            _w?.StopRecording();
        }
        catch (Exception ex)
        {
            Gunluk.Yaz("mikrofon: " + ex.Message);
        }
    }

    /// <summary>Kaydı durdurur; Bitti null ile çağrılır.</summary>
    public void Iptal()
    {
        _iptal = true;
        Durdur();
    }

    public void Dispose()
    {
        _iptal = true;
        Durdur();
        // _iptal is set before the stream is disposed, so a stop that arrives afterwards returns
        // null and never calls ToArray on the disposed stream.
        _pcm.Dispose();
    }
}
