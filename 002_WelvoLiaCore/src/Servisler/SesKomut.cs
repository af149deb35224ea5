using WelvoLia.Core.Platform;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;
using System.Text;
using System.Text.RegularExpressions;
namespace WelvoLia.Core.Servisler;

/// <summary>
/// Sesli komutun saf parçaları: uyandırma sözü, kelime doğruluğu, WAV üretimi ve ses seviyesi.
/// </summary>
public static class SesKomut
{
    /// Örnekleme hızı (Hz).
    public const int Hz = 16000;

    /// "Hey Mivodor, Mehmet'e..." → (true, "Mehmet'e..."). "hey" + boşluk + uyandırma sözü aranır.
    private static readonly Regex Uyan = new(
        @"\b(?:hey|hei|hay|hej|ey)\s+(?:an\s?kadra|ankadira|angadra|ankadar|ankara|anka|ankra|angara)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool UyandirmaMi(string metin, out string kalan)
    {
        kalan = "";
        var m = KomutArama.Sadele(metin ?? "");
        var g = Uyan.Match(m);
        if (!g.Success) return false;
        // Only the text after the wake phrase is returned, with leading and trailing spaces,
        // commas and dots removed.
        kalan = m[(g.Index + g.Length)..].Trim(' ', ',', '.');
        return true;
    }

    /// 1 − (Levenshtein(beklenen,taninan) / |beklenen|), kelime düzeyinde.
    public static double KelimeDogrulugu(string beklenen, string taninan)
    {
        var b = KomutArama.Sadele(beklenen).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var t = KomutArama.Sadele(taninan).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty expected text scores 1 only against an empty result, avoiding division by zero.
        if (b.Length == 0) return t.Length == 0 ? 1 : 0;
        var d = new int[t.Length + 1];
        for (int j = 0; j <= t.Length; j++) d[j] = j;
        for (int i = 1; i <= b.Length; i++)
        {
            // Single-row edit distance: ust holds the previous row's diagonal value before d[j] is
            // overwritten.
            int ust = d[0]; d[0] = i;
            for (int j = 1; j <= t.Length; j++)
            {
                int eski = d[j];
                d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1), ust + (b[i - 1] == t[j - 1] ? 0 : 1));
                ust = eski;
            }
        }
        // Clamped at 0, since extra recognized words can push the distance above the expected word
        // count; e.g. 4 words with 1 substitution give 0.75.
        return Math.Max(0, 1.0 - (double)d[t.Length] / b.Length);
    }

    /// 16 kHz/16 bit/mono PCM → WAV (başlık 44 bayt).
    public static byte[] Wav(byte[] pcm, int n = -1)
    {
        if (n < 0) n = pcm.Length;
        // Rounded down to whole 16-bit samples, so an odd trailing byte is dropped.
        n -= n % 2;
        var b = new byte[44 + n];
        void Y(int i, string s) { for (int c = 0; c < 4; c++) b[i + c] = (byte)s[c]; }
        void U32(int i, int v) => System.Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, i, 4);
        void U16(int i, short v) => System.Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, i, 2);
        Y(0, "RIFF"); U32(4, 36 + n); Y(8, "WAVE");
        // 32000 is the byte rate, 16000 Hz × 2 bytes; 2 is the block size for one mono 16-bit
        // sample.
        Y(12, "fmt "); U32(16, 16); U16(20, 1); U16(22, 1); U32(24, Hz); U32(28, 32000); U16(32, 2); U16(34, 16);
        Y(36, "data"); U32(40, n);
        Buffer.BlockCopy(pcm, 0, b, 44, n);
        return b;
    }

    public static double Saniye(int pcmBayt) => pcmBayt / 32000.0;  // 16.000 örnek/sn × 2 bayt

    public static double Rms(byte[] buf, int n)
    {
        long t = 0; int k = n / 2;
        if (k == 0) return 0;
        for (int i = 0; i + 1 < n; i += 2)
        {
            // Little-endian 16-bit signed samples; a trailing odd byte is skipped.
            short x = (short)(buf[i] | (buf[i + 1] << 8));
            t += (long)x * x;
        }
        // Divided by 32768 to give a level roughly in 0 to 1, the scale the end-of-speech
        // threshold uses.
        return Math.Sqrt((double)t / k) / 32768.0;
    }

    /// Sınama cümleleri (puantaj ve tahsilat komutları).
    public static readonly string[] TestCumleleri = {
        "Bugün Ahmet, Mehmet ve Ali Çankaya şantiyesinde çalıştı, üçüne de tam gün yaz",
        "Ahmet'e yarım gün yaz", "Mehmet bugün bir buçuk çalıştı", "Ali'ye iki gün yaz",
        "Ahmet'e bir değil yarım yaz", "Mehmet'i listeden çıkar", "Bugün değil dün",
        "Dünkü puantajı düzelt", "Bu hafta kim kaç gün çalışmış", "Bu ay ne kadar tahsilat yaptık",
    };
}

/// Konuşmanın bittiğini sessizlikten, en uzun süreden ya da hiç başlamayan konuşmadan anlar.
public sealed class KonusmaBitisi
{
    double _sessizlik, _enUzun, _beklemeEnCok, _gurultu = -1, _sure, _sonSes = -1;
    public KonusmaBitisi(double sessizlikSn = 1.2, double enUzunSn = 15, double beklemeEnCokSn = 6)
    { _sessizlik = sessizlikSn; _enUzun = enUzunSn; _beklemeEnCok = beklemeEnCokSn; }
    public bool Konustu { get; private set; }
    /// Eşik: ilk üç parçadaki ortam gürültüsünün 2,5 katı, 0,015–0,08 arası; gürültü bilinmiyorsa 0,02
    public double Esik => Math.Max(0.015, (_gurultu < 0 ? 0.02 : Math.Min(0.08, _gurultu * 2.5)));
    /// true dönerse dur: ses başlamış + sessizlik süresi dolmuş, ya da bekleme süresinde hiç başlamamış, ya da en uzun süre dolmuş
    public bool Besle(double seviye, double parcaSn)
    {
        _sure += parcaSn;
        // The first three chunks set the noise floor as a running average, even if speech is
        // already present.
        if (_ilk < 3) { _gurultu = _gurultu < 0 ? seviye : (_gurultu + seviye) / 2; _ilk++; }
        // The threshold is read after the noise update, so it can change within the first three
        // chunks.
        if (seviye >= Esik) { Konustu = true; _sonSes = _sure; }
        // The maximum duration wins over every other rule, even during ongoing speech.
        if (_sure >= _enUzun) return true;
        return Konustu ? _sure - _sonSes >= _sessizlik : _sure >= _beklemeEnCok;
    }
    int _ilk;
}

public sealed record StokSatir(Urun Urun, int DepoId, string Depo, decimal Miktar, long OrtalamaMaliyet, bool Kritik);
