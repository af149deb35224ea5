using System;
using System.Collections.Generic;
using System.Linq;

namespace WelvoLia.Core.Servisler;

/// <summary>Position of a card on the grid: row, starting column and column span.</summary>
public readonly record struct IzgaraYeri(int Satir, int Sutun, int Genislik);

/// <summary>One card in a stored layout: key, size and whether it is hidden.</summary>
public sealed record DuzenKart(string Anahtar, KartBoy Boy, bool Gizli = false);

public static class AnaEkranDuzeni
{
    /// <summary>Column span of a card size for the given column count: M spans up to 2, L the full row, others 1.</summary>
    public static int Sutun(KartBoy b, int sutunSayisi) => b switch
    {
        KartBoy.M => Math.Min(2, sutunSayisi),
        KartBoy.L => sutunSayisi,
        _ => 1,
    };

    /// <summary>
    /// Widths of 980 or more give 4 columns, 560 up to 980 give 2, and anything narrower gives 1.
    /// </summary>
    public static int SutunSayisi(double genislik) => genislik >= 980 ? 4 : genislik >= 560 ? 2 : 1;

    /// <summary>Pack cards left-to-right, top-to-bottom. A card that doesn't fit on the current row
    /// wraps to the next.</summary>
    public static List<IzgaraYeri> Yerlestir(IReadOnlyList<KartBoy> boylar, int sutunSayisi)
    {
        // A zero or negative column count is treated as one column.
        if (sutunSayisi < 1) sutunSayisi = 1;
        var sonuc = new List<IzgaraYeri>(boylar.Count);
        int satir = 0, sutun = 0;
        foreach (var b in boylar)
        {
            var gen = Sutun(b, sutunSayisi);
            // wrap if it doesn't fit on the remaining row width
            if (sutun + gen > sutunSayisi) { satir++; sutun = 0; }
            sonuc.Add(new IzgaraYeri(satir, sutun, gen));
            sutun += gen;
            // exhaust row: if we're at the right edge, move down before the next card
            if (sutun >= sutunSayisi) { satir++; sutun = 0; }
        }
        return sonuc;
    }

    /// <summary>Merge the stored order with the cards that currently exist: drop ones that vanished
    /// (a card was removed), append newly-added cards in their default order.</summary>
    public static List<DuzenKart> Birlestir(
        IReadOnlyList<(string Anahtar, KartBoy Boy)> mevcut,
        IReadOnlyList<DuzenKart>? kayit)
    {
        // ToDictionary throws if two current cards share a key.
        var mevcutSozluk = mevcut.ToDictionary(x => x.Anahtar, x => x.Boy);
        var sonuc = new List<DuzenKart>();
        var gordu = new HashSet<string>();
        foreach (var k in kayit ?? Array.Empty<DuzenKart>())
        {
            // Stored cards that no longer exist are dropped, and only the first copy of a repeated
            // key is kept. The stored size and hidden flag are preserved.
            if (!mevcutSozluk.ContainsKey(k.Anahtar)) continue;
            if (!gordu.Add(k.Anahtar)) continue;
            sonuc.Add(k);
        }
        foreach (var x in mevcut)
            if (gordu.Add(x.Anahtar)) sonuc.Add(new DuzenKart(x.Anahtar, x.Boy));
        return sonuc;
    }

    /// <summary>Move a card to the position of the target card in the full list.</summary>
    public static List<DuzenKart> Tasi(IReadOnlyList<DuzenKart> d, string anahtar, string hedefAnahtar)
    {
        var l = d.ToList();
        int i = l.FindIndex(x => x.Anahtar == anahtar);
        int h = l.FindIndex(x => x.Anahtar == hedefAnahtar);
        // After RemoveAt, inserting at h puts the card at the target's old index. Moving down
        // lands it after the target, and moving up lands it before. Example: A,B,C moving A to C
        // gives B,C,A.
        if (i < 0 || h < 0 || i == h) return l;
        var c = l[i]; l.RemoveAt(i); l.Insert(h, c);
        return l;
    }

    public static List<DuzenKart> Kaydir(IReadOnlyList<DuzenKart> d, string anahtar, int yon)
    {
        var gorunen = d.Where(x => !x.Gizli).Select(x => x.Anahtar).ToList();
        int j = gorunen.IndexOf(anahtar), k = j + yon;
        // Unknown keys or a step past either end of the visible cards return an unchanged copy.
        // Swapping positions in the full list leaves hidden cards where they sit. Example: visible
        // A,C with hidden B between them, so the list is A,B,C; moving C by -1 gives C,B,A.
        if (j < 0 || k < 0 || k >= gorunen.Count) return d.ToList();
        var l = d.ToList();
        int a = l.FindIndex(x => x.Anahtar == anahtar), b = l.FindIndex(x => x.Anahtar == gorunen[k]);
        (l[a], l[b]) = (l[b], l[a]);
        return l;
    }

    public static List<DuzenKart> Boy(IReadOnlyList<DuzenKart> d, string anahtar, KartBoy b)
        => d.Select(x => x.Anahtar == anahtar ? x with { Boy = b } : x).ToList();

    public static List<DuzenKart> Gizle(IReadOnlyList<DuzenKart> d, string anahtar, bool gizli)
    {
        var l = d.Select(x => x.Anahtar == anahtar ? x with { Gizli = gizli } : x).ToList();
        // a card that is shown again goes right after the last visible card.
        if (!gizli)
        {
            // The card is removed before the last visible card is searched for, so its own index
            // cannot be the one found.
            int c = l.FindIndex(x => x.Anahtar == anahtar);
            if (c >= 0)
            {
                var kayit = l[c]; l.RemoveAt(c);
                // When no card is visible this finds -1, so the card goes to the front.
                int son = l.FindLastIndex(x => !x.Gizli);
                l.Insert(son + 1, kayit);
            }
        }
        return l;
    }

    /// <summary>Plain-text storage format: "Anahtar TAB Boy TAB 1-or-0 LF". One card per line.</summary>
    public static string Yaz(IReadOnlyList<DuzenKart> d) =>
        string.Join('\n', d.Select(x => $"{Temiz(x.Anahtar)}\t{x.Boy}\t{(x.Gizli ? "1" : "0")}"));

    public static List<DuzenKart> Oku(string metin)
    {
        var l = new List<DuzenKart>();
        if (string.IsNullOrWhiteSpace(metin)) return l;
        foreach (var s in metin.Split('\n'))
        {
            var p = s.Split('\t');
            // Enum.TryParse also accepts numeric text that matches no member, and IsDefined
            // rejects it. A line with a blank key, a missing size or an unknown size is skipped. A
            // missing third field or any value other than "1" reads as visible.
            if (p.Length >= 2 && p[0].Trim() != "" && Enum.TryParse<KartBoy>(p[1], out var b) && Enum.IsDefined(b))
                l.Add(new DuzenKart(p[0], b, p.Length > 2 && p[2] == "1"));
        }
        return l;
    }

    /// <summary>
    /// Tabs and line breaks in a key would split a stored line, so they are replaced with spaces
    /// before writing.
    /// </summary>
    private static string Temiz(string a) => a.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>Build a layout from an old order list and hidden list: known keys in the stored order,
    /// then the remaining current cards in their default order.</summary>
    public static List<DuzenKart> EskidenGec(
        IReadOnlyList<(string Anahtar, KartBoy Boy)> mevcut,
        IReadOnlyList<string> sira,
        IReadOnlyList<string> gizli)
    {
        var mevcutSozluk = mevcut.ToDictionary(x => x.Anahtar, x => x.Boy);
        // Distinct keeps the first occurrence of a repeated key in the old order.
        var sonuc = sira.Where(mevcutSozluk.ContainsKey).Distinct()
                        .Select(x => new DuzenKart(x, mevcutSozluk[x], gizli.Contains(x))).ToList();
        foreach (var m in mevcut)
            if (!sonuc.Any(x => x.Anahtar == m.Anahtar))
                sonuc.Add(new DuzenKart(m.Anahtar, m.Boy, gizli.Contains(m.Anahtar)));
        return sonuc;
    }

    /// <summary>Per-role storage key. An empty system name falls back to "genel".</summary>
    public static string RolAnahtari(int rolId, string sistem) =>
        $"anaekran.rol.{rolId}.{(string.IsNullOrEmpty(sistem) ? "genel" : sistem)}";

    /// <summary>Friendly time-of-day greeting.</summary>
    public static string Selam(int saat) => saat switch
    {
        < 5 => "İyi geceler",
        < 12 => "Günaydın",
        < 18 => "İyi günler",
        _ => "İyi akşamlar",
    };
}
