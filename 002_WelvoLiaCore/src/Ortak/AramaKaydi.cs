namespace WelvoLia.Core.Ortak;

/// <summary>Kaydedilen aramanın metnini, seçili filtre seçeneklerini ve
/// görünen adını sekmeyle ayrılmış tek bir satırda tutar.</summary>
public static class AramaKaydi
{
    /// <summary>
    /// The tab is the field separator, so it is replaced with a space in both the text and the
    /// labels before joining. Otherwise Coz would split the record in the wrong places.
    /// </summary>
    const char Ayirici = '\t';

    public static string Kodla(string metin, IReadOnlyList<int> secim, IReadOnlyList<string> etiketler)
    {
        metin = (metin ?? "").Replace(Ayirici, ' ').Trim();
        // With no filter choices, only the bare text is stored. Coz reads a tab-free string back
        // as text only, with an empty selection and the text as its name.
        if (secim.Count == 0) return metin;
        // Empty parts are skipped so the name has no stray separators. For text "kasa" with labels
        // "Açık" and "", the name becomes "kasa · Açık".
        string ad = string.Join(" · ", new[] { metin }
            .Concat(etiketler.Select(e => (e ?? "").Replace(Ayirici, ' ').Trim()))
            .Where(x => x != ""));
        return $"{metin}{Ayirici}{string.Join(",", secim)}{Ayirici}{ad}";
    }

    public static Kayit Coz(string s)
    {
        string[] parcalar = (s ?? "").Split(Ayirici);
        if (parcalar.Length < 2) return new Kayit(s ?? "", Array.Empty<int>(), s ?? "");
        // Any selection that is not a number, or is negative, is marked -1 during parsing.
        int[] secimler = parcalar[1].Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, out int n) && n >= 0 ? n : -1)
            .ToArray();
        // One bad index discards the whole selection rather than letting the remaining indices
        // shift onto the wrong filters.
        if (secimler.Any(x => x < 0)) secimler = Array.Empty<int>();
        // An empty or missing name falls back to the search text.
        return new Kayit(parcalar[0], secimler, parcalar.Length > 2 && parcalar[2] != "" ? parcalar[2] : parcalar[0]);
    }

    /// <summary>Seçim sayısı filtre sayısına eşitse ve her seçim kendi
    /// filtresinin seçenek sayısı içinde kalıyorsa kayıt uygulanabilir.</summary>
    public static bool Uygulanir(Kayit k, IReadOnlyList<int> secenekSayilari) =>
        k.Secimler.Length == secenekSayilari.Count
        && k.Secimler.Select((x, i) => x < secenekSayilari[i]).All(b => b);

    public sealed record Kayit(string Metin, int[] Secimler, string Ad);
}
