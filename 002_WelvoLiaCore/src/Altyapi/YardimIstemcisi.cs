/*
 * Fetches help articles from a help-center HTTP API and stores each successful answer in one JSON
 * cache file, so a screen or search can still be answered offline. Ekran and Ara each build a
 * cache key and a request path and both go through Getir. On a network, timeout or JSON failure,
 * Getir returns the cached list for that key, and for searches only it falls back to YerelAra over
 * every cached article. Oku and Kaydet share the cache file under one lock, and Norm normalizes
 * text for both keys and matching.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelvoLia.Core.Altyapi;

/// <summary>Yardım Merkezi istemcisi: çevrimiçi getirir, son halini diskte tutar;
/// ulaşılamayınca önbellek, o da yoksa yerel makale araması devreye girer.</summary>
public sealed class YardimIstemcisi
{
    /// <summary>
    /// Compact output keeps the single cache file small; it is used only when Kaydet writes the
    /// cache.
    /// </summary>
    private static readonly JsonSerializerOptions JO = new() { WriteIndented = false };

    private readonly HttpClient _h;
    /// <summary>
    /// _taban always ends with '/', so request paths are appended without a separator.
    /// </summary>
    private readonly string _taban, _onbellek;
    /// <summary>
    /// Guards every read and write of the cache file; Kaydet calls Oku while holding it, which
    /// works because a C# lock is reentrant on the same thread.
    /// </summary>
    private readonly object _kilit = new();

    public YardimIstemcisi(string onbellekKlasoru, string taban = "https://mivodor.example/",
                           HttpMessageHandler? isleyici = null)
    {
        // Only HTTPS bases are accepted, apart from plain HTTP on the loopback address 127.0.0.1.
        if (!taban.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !taban.StartsWith("http://127.0.0.1", StringComparison.Ordinal))
            throw new ArgumentException("Yardım adresi HTTPS olmalı.");
        _taban = taban.EndsWith('/') ? taban : taban + "/";
        _onbellek = Path.Combine(onbellekKlasoru, "yardim-onbellek.json");
        // A supplied handler replaces the transport. The 10-second timeout applies to every
        // request and surfaces as TaskCanceledException, which Getir treats as being offline.
        _h = isleyici == null ? new HttpClient() : new HttpClient(isleyici);
        _h.Timeout = TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// Links starting with http pass through unchanged; relative ones are joined to the base, so
    /// "/a/b" becomes base + "a/b".
    /// </summary>
    public string TamAdres(string url) => url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
        ? url : _taban + url.TrimStart('/');

    // ---------------------------------------------------------- ağdan
    public Task<YardimSonuc> Ekran(string anahtar, CancellationToken ct = default) =>
        Getir("e:" + anahtar, $"api/ym/v1/yardim?ekran={Uri.EscapeDataString(anahtar)}", ct, null);

    /// <summary>
    /// A null search becomes empty, then the text is trimmed and cut to 120 characters. Anything
    /// under 2 characters returns an empty live result without a request. The key uses Norm while
    /// the request sends the trimmed text, so "Fatura!" and "fatura" share one cache entry.
    /// </summary>
    public Task<YardimSonuc> Ara(string metin, CancellationToken ct = default)
    {
        metin = (metin ?? "").Trim();
        if (metin.Length > 120) metin = metin.Substring(0, 120);
        if (metin.Length < 2) return Task.FromResult(new YardimSonuc(Array.Empty<YardimMakale>(), false));
        return Getir("q:" + Norm(metin), $"api/ym/v1/yardim?q={Uri.EscapeDataString(metin)}", ct, metin);
    }

    /// <summary>
    /// aramaMetni is non-null only for searches and enables the local-search fallback. The second
    /// YardimSonuc argument is false for live answers and true for answers served from disk.
    /// </summary>
    private async Task<YardimSonuc> Getir(string anahtar, string yol, CancellationToken ct, string? aramaMetni)
    {
        try
        {
            using var r = await _h.GetAsync(_taban + yol, ct);
            // Raising HttpRequestException for a non-success status sends it to the same cache
            // fallback as a network failure.
            if (!r.IsSuccessStatusCode) throw new HttpRequestException(((int)r.StatusCode).ToString());
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
            // A response without a makaleler property gives an empty list, and that empty list is
            // still cached for the key.
            var liste = doc.RootElement.TryGetProperty("makaleler", out var x)
                ? JsonSerializer.Deserialize<List<YardimMakale>>(x) ?? new() : new();
            Kaydet(anahtar, liste);
            return new YardimSonuc(liste, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Çevrimdışı/zaman aşımı → önce sorgunun önbelleği, sonra makalelerin tamamında yerel arama.
            var ob = Oku();
            // URLs whose article is missing from the article map are dropped rather than returned
            // as null.
            if (ob.Sorgular.TryGetValue(anahtar, out var urls))
                return new YardimSonuc(urls.Select(u => ob.Makaleler.GetValueOrDefault(u)!)
                    .Where(m => m != null).ToList(), true);
            if (aramaMetni != null) return new YardimSonuc(YerelAra(ob.Makaleler.Values, aramaMetni), true);
            return new YardimSonuc(Array.Empty<YardimMakale>(), true);
        }
    }

    /// <summary>Çevrimdışı yedek: konu/özet/gövdeyi yerelde tarar (konu eşleşmesi ağır basar);
    /// 5 harfe indirgenmiş kökle eşleştirir.</summary>
    public static List<YardimMakale> YerelAra(IEnumerable<YardimMakale> liste, string metin)
    {
        // Example: "Faturayı iptal et" normalizes to "faturayi iptal et". "et" has fewer than 3
        // letters and is dropped, which leaves the roots "fatur" and "iptal".
        var kokler = Norm(metin).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.Length >= 3).Select(x => x.Length > 5 ? x[..5] : x).ToArray();
        if (kokler.Length == 0) return new();
        // Each root scores 3 if it appears in the title and 1 if it appears in the summary or
        // body. An article is kept only if at least half the roots, rounded up, appear anywhere in
        // it, so with 2 roots one match is enough. Results are ordered by score and capped at 8.
        return liste.Select(m => (m, s: kokler.Sum(x =>
                (Norm(m.Baslik).Contains(x) ? 3 : 0) + (Norm(m.Ozet + " " + m.Govde).Contains(x) ? 1 : 0))))
            .Where(x => x.s > 0 && kokler.Count(t => Norm(x.m.Baslik + " " + x.m.Ozet + " " + x.m.Govde).Contains(t)) * 2 >= kokler.Length)
            .OrderByDescending(x => x.s).Take(8).Select(x => x.m).ToList();
    }

    // ---------------------------------------------------------- önbellek
    private sealed class Onbellek
    {
        /// <summary>
        /// Articles are keyed by URL and shared across all queries, so each article is stored once.
        /// </summary>
        public Dictionary<string, YardimMakale> Makaleler { get; set; } = new();
        public Dictionary<string, List<string>> Sorgular { get; set; } = new();
    }

    /// <summary>
    /// Lowercases with Turkish culture rules, folds the listed accented letters to ASCII, turns any
    /// other non-letter or non-digit into a space and collapses runs of spaces; null gives an empty
    /// string. Example: "Fatura-İptal!" becomes "fatura iptal".
    /// </summary>
    public static string Norm(string s)
    {
        var h = new System.Text.StringBuilder();
        foreach (var ch in (s ?? "").ToLower(new System.Globalization.CultureInfo("tr-TR")))
            h.Append(ch switch
            {
                'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u',
                _ => char.IsLetterOrDigit(ch) ? ch : ' '
            });
        return string.Join(' ', h.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// A missing, unreadable or malformed cache file yields an empty cache instead of an exception.
    /// </summary>
    private Onbellek Oku()
    {
        lock (_kilit)
        {
            try
            {
                return File.Exists(_onbellek)
                    ? JsonSerializer.Deserialize<Onbellek>(File.ReadAllText(_onbellek)) ?? new()
                    : new();
            }
            catch { return new(); }
        }
    }

    private void Kaydet(string anahtar, List<YardimMakale> liste)
    {
        lock (_kilit)
        {
            try
            {
                var ob = Oku();
                foreach (var m in liste) ob.Makaleler[m.Url] = m;
                // Articles are upserted by URL and this key's URL list is replaced. Once there are
                // more than 300 keys, up to 100 "q:" keys are removed in enumeration order; "e:"
                // keys are never pruned.
                ob.Sorgular[anahtar] = liste.Select(m => m.Url).ToList();
                // boyut sınırı: en eski sorguları buda
                if (ob.Sorgular.Count > 300)
                    foreach (var k in ob.Sorgular.Keys.Where(x => x.StartsWith("q:")).Take(100).ToList())
                        ob.Sorgular.Remove(k);
                Directory.CreateDirectory(Path.GetDirectoryName(_onbellek)!);
                // Writing to a .tmp file and then moving it over the cache leaves the previous
                // cache intact if the write is interrupted.
                var gecici = _onbellek + ".tmp";
                File.WriteAllText(gecici, JsonSerializer.Serialize(ob, JO));
                File.Move(gecici, _onbellek, true);
            }
            catch { /* önbellek yazılamamış bile olsa çağıran hata sanmasın */ }
        }
    }

    // ---------------------------------------------------------- gövdeyi ekrana çevir
    /// <summary>Harici biçimlendirme kitaplığı yok; `#` başlık, `> ` not, madde işaretleri,
    /// numaralı listeler — HTML üretilmez.</summary>
    public static List<YardimBlok> Bloklar(string? govde)
    {
        // Consecutive plain lines are collected in paragraf and joined with spaces into one
        // Paragraf block. A blank line or any other block type first flushes them through Bitir.
        var cikti = new List<YardimBlok>();
        var paragraf = new List<string>();
        void Bitir()
        {
            if (paragraf.Count > 0) { cikti.Add(new("Paragraf", string.Join(" ", paragraf), "")); paragraf.Clear(); }
        }
        foreach (var satir in (govde ?? "").Replace("\r", "").Split('\n'))
        {
            var s = satir.Trim();
            if (s.Length == 0) { Bitir(); continue; }
            // Any number of leading '#' characters makes a heading, with or without a following
            // space.
            if (s.StartsWith("#")) { Bitir(); cikti.Add(new("Baslik", s.TrimStart('#').Trim(), "")); continue; }
            if (s.StartsWith("> ")) { Bitir(); cikti.Add(new("Not", s[2..].Trim(), "")); continue; }
            if (s.StartsWith("- ") || s.StartsWith("* "))
            { Bitir(); cikti.Add(new("Madde", s[2..].Trim(), "•")); continue; }
            // Only one- or two-digit numbers count here: "12. Kaydet" becomes the item "Kaydet"
            // with marker "12.", while "123. x" stays paragraph text.
            var num = Regex.Match(s, @"^(\d{1,2})\.\s+(.*)$");
            if (num.Success) { Bitir(); cikti.Add(new("Madde", num.Groups[2].Value, num.Groups[1].Value + ".")); continue; }
            paragraf.Add(s);
        }
        Bitir();
        return cikti;
    }

    /// <summary>"Bize sor" destek formunun adresi.</summary>
    public string DestekAdresi(string ekranAdi, string surum, string hata = "") =>
        $"{_taban}destek?urun=one&modul={Uri.EscapeDataString(ekranAdi ?? "")}&surum={Uri.EscapeDataString(surum ?? "")}"
        + (string.IsNullOrEmpty(hata) ? "" : $"&hata={Uri.EscapeDataString(hata.Length > 200 ? hata[..200] : hata)}");
}
