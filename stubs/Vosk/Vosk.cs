// Stand-in for the Vosk speech recognizer (the Vosk package is not served here). It holds only what
// YerelSes and Uyandirma call, loads no model and recognizes nothing: every result is empty text.
namespace Vosk;

public static class Vosk
{
    public static void SetLogLevel(int level) { }
}

/// <summary>Ses modeli; stand-in hiçbir şey yüklemez.</summary>
public sealed class Model : IDisposable
{
    public Model(string modelPath) { }

    public void Dispose() { }
}

/// <summary>Tanıyıcı; sonuçlar Vosk'un JSON biçimindedir, metin hep boştur.</summary>
public sealed class VoskRecognizer : IDisposable
{
    public VoskRecognizer(Model model, float sampleRate) { }

    /// <summary>Söz sonu hiç bulunmaz.</summary>
    public bool AcceptWaveform(byte[] data, int len) => false;

    public string Result() => "{\"text\" : \"\"}";

    public string PartialResult() => "{\"partial\" : \"\"}";

    public string FinalResult() => "{\"text\" : \"\"}";

    public void Dispose() { }
}
