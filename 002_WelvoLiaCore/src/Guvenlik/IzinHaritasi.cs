using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelvoLia.Core.Guvenlik;

/// <summary>Gömülü izin haritasının modeli (gömülü kaynak: izin-haritasi.json).</summary>
public sealed class IzinHaritasi
{
    [JsonPropertyName("surum")] public int Surum { get; set; }
    [JsonPropertyName("izinler")] public List<string> Izinler { get; set; } = new();
    [JsonPropertyName("roller")] public Dictionary<string, List<string>> Roller { get; set; } = new();
    [JsonPropertyName("gruplar")] public Dictionary<string, Grup> Gruplar { get; set; } = new();
    [JsonPropertyName("tablolar")] public Dictionary<string, string> Tablolar { get; set; } = new();
    [JsonPropertyName("hassasAnahtar")] public List<string> HassasAnahtar { get; set; } = new();

    public sealed class Grup
    {
        [JsonPropertyName("oku")] public List<string> Oku { get; set; } = new();
        [JsonPropertyName("yaz")] public List<string> Yaz { get; set; } = new();
        [JsonPropertyName("kendi")] public string? Kendi { get; set; }
        [JsonPropertyName("kendiYaz")] public List<string>? KendiYaz { get; set; }
        [JsonPropertyName("ekle")] public List<string>? Ekle { get; set; }
    }

    static IzinHaritasi? _h;
    /// <summary>
    /// Loaded lazily on first use without locking; concurrent first calls may each parse the
    /// resource, and the last one written wins.
    /// </summary>
    public static IzinHaritasi Varsayilan => _h ?? (_h = Yukle());

    static IzinHaritasi Yukle()
    {
        var asm = typeof(IzinHaritasi).Assembly;
        var ad = "izin-haritasi.json";
        // The resource name is looked up as given, so it must match the embedded manifest name
        // exactly.
        using var stream = asm.GetManifestResourceStream(ad)
            ?? throw new InvalidOperationException(ad + " gömülü değil");
        return JsonSerializer.Deserialize<IzinHaritasi>(stream) ?? throw new InvalidOperationException("izin haritası okunamadı");
    }

    /// <summary>
    /// A table missing from "tablolar", or mapped to a group missing from "gruplar", gives null,
    /// which every caller treats as no access.
    /// </summary>
    public Grup? GrupOf(string tablo)
        => Tablolar.TryGetValue(tablo, out var g) && Gruplar.TryGetValue(g, out var grup) ? grup : null;

    /// <summary>Okuma türü izinler: ".gor" ile bitenler ile disa.aktar, islem.gecmis ve kurumsal.konsolide.</summary>
    static bool Okuma(string p) => p.EndsWith(".gor") || p == "disa.aktar" || p == "islem.gecmis" || p == "kurumsal.konsolide";

    /// <summary>Listedeki izinlerden herhangi biri sağlanıyor mu?
    /// uye   → her zaman sağlanır
    /// yazar → okuma türü olmayan herhangi bir izin varsa sağlanır
    /// diğer → iznin kendisi ya da "*" gerekir</summary>
    static bool Herhangi(IReadOnlySet<string> y, IEnumerable<string>? l)
        => l is not null && l.Any(p => p switch
        {
            "uye" => true,
            "yazar" => y.Contains("*") || y.Any(x => !Okuma(x)),
            _ => y.Contains("*") || y.Contains(p),
        });

    /// <summary>Satıra yazılacak kapsam etiketi. Grubun "kendi" alanı yoksa null döner.</summary>
    public string? KapsamEtiketi(string tablo, int? personelId, string? merkezKullaniciId)
        => GrupOf(tablo)?.Kendi switch
        {
            "p" => personelId is > 0 ? "p:" + personelId : "",
            "u" => string.IsNullOrEmpty(merkezKullaniciId) ? "" : "u:" + merkezKullaniciId,
            _ => null,
        };

    /// <summary>Okuma kararı. Grup okuma izni yoksa, satır yalnızca kapsam etiketi kullanıcının kendisini
    /// gösteriyorsa okunabilir.</summary>
    public bool Okur(IReadOnlySet<string> yetkiler, string tablo, string? kap, int personel, string? merkezKullaniciId)
    {
        // "*" grants every table, even one absent from the map.
        if (yetkiler.Contains("*"))
        {
            return true;
        }
        var g = GrupOf(tablo);
        if (g is null)
        {
            return false;
        }
        // Group read rights take priority; the row's own scope label is consulted only when they
        // are missing.
        if (Herhangi(yetkiler, g.Oku))
        {
            return true;
        }
        // A row with an empty or null label can only be read through group rights; "p" and "u"
        // labels are never matched against each other.
        if (g.Kendi is not null && !string.IsNullOrEmpty(kap))
        {
            // Any "kendi" value other than "p" is compared as a "u:" label; with a null central
            // user id the label must be exactly "u:".
            return g.Kendi == "p"
                ? personel > 0 && kap == "p:" + personel
                : kap == "u:" + merkezKullaniciId;
        }
        return false;
    }

    /// <summary>Tabloyu grup okuma izniyle görebilir mi.</summary>
    public bool TabloOkur(IReadOnlySet<string> yetkiler, string tablo)
    {
        if (yetkiler.Contains("*"))
        {
            return true;
        }
        var g = GrupOf(tablo);
        // Unlike Okur this ignores row ownership, so a user who may read only their own rows gets
        // false here.
        return g is not null && Herhangi(yetkiler, g.Oku);
    }

    /// <summary>Hassas anahtara erişim: "*" ya da hassas anahtar listesindeki izinlerden biri gerekir.</summary>
    public bool HassasAnahtarHakki(IReadOnlySet<string> yetkiler)
        => yetkiler.Contains("*") || HassasAnahtar.Any(yetkiler.Contains);
}
