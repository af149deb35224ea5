using WelvoLia.Core.Rapor;

namespace WelvoLia.Core.Cikti;

/// <summary>Bir görselin türü ve piksel boyutu.</summary>
public sealed record GorselBilgi(string Tur, int Genislik, int Yukseklik);

/// <summary>Yazıcıların ortak metin ve görsel yardımcıları.</summary>
public static class CiktiMetin
{
    /// <summary>PNG ya da JPEG başlığını okur; başka biçim ya da bozuk dosyada null.</summary>
    public static GorselBilgi? Gorsel(byte[]? b)
    {
        if (b is null || b.Length < 24) return null;
        int B2(int i) => b[i] << 8 | b[i + 1];
        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 && b[12] == 'I' && b[13] == 'H' && b[14] == 'D' && b[15] == 'R')
        {
            var g = B2(16) << 16 | B2(18);
            var y = B2(20) << 16 | B2(22);
            return g > 0 && y > 0 ? new GorselBilgi("PNG", g, y) : null;
        }
        if (b[0] != 0xFF || b[1] != 0xD8) return null;
        // JPEG: işaretçiler boyunca ilerleyip çerçeve başlığında (SOFn) boyutu okur.
        for (var i = 2; i + 9 < b.Length;)
        {
            if (b[i] != 0xFF) return null;
            var m = b[i + 1];
            if (m == 0xFF) { i++; continue; }
            if (m is >= 0xC0 and <= 0xCF && m is not (0xC4 or 0xC8 or 0xCC))
            {
                int y = B2(i + 5), g = B2(i + 7);
                return g > 0 && y > 0 ? new GorselBilgi("JPEG", g, y) : null;
            }
            i += 2 + B2(i + 2);
        }
        return null;
    }

    /// <summary>Sağa yaslanan (sayısal) sütun mu.</summary>
    internal static bool Sayisal(SutunTuru t) => t is SutunTuru.Para or SutunTuru.Miktar or SutunTuru.Sayi or SutunTuru.Sure or SutunTuru.Yuzde;

    /// <summary>Belge başlığının altındaki satır: belge no, tarih, hazırlayan.</summary>
    internal static string Kunye(CiktiModeli m) => string.Join(" · ", new[]
    {
        m.No.Length > 0 ? "No: " + m.No : "", "Tarih: " + Ortak.Tarih.Yaz(DateOnly.FromDateTime(m.Tarih)), m.Hazirlayan.Length > 0 ? "Hazırlayan: " + m.Hazirlayan : ""
    }.Where(x => x.Length > 0));

    /// <summary>Tablonun belgeye yazılacak satırları: veri satırları, varsa toplam satırı.</summary>
    internal static IEnumerable<(object?[] Satir, bool Toplam, string?[]? Renk)> Satirlar(RaporTablo t)
    {
        for (var i = 0; i < t.Satirlar.Count; i++)
            yield return (t.Satirlar[i], false, t.Renkler is { } r && i < r.Count ? r[i] : null);
        if (t.Toplamlar() is { } top) yield return (top, true, null);
    }

    /// <summary>"#RRGGBB" ya da "#AARRGGBB" → (a, r, g, b); okunamazsa null.</summary>
    internal static (byte A, byte R, byte G, byte B)? Renk(string? s)
    {
        if (s is null || !s.StartsWith('#') || (s.Length != 7 && s.Length != 9)
            || !uint.TryParse(s[1..], System.Globalization.NumberStyles.HexNumber, null, out var v)) return null;
        var a = s.Length == 9 ? (byte)(v >> 24) : (byte)255;
        return (a, (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }
}
