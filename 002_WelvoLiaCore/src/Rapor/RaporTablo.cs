using System.Globalization;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Rapor;

/// <summary>Rapor sonucu: sütunlar ve ham hücre değerleri. Ekran, belge ve dışa aktarma aynı tabloyu okur.</summary>
public sealed class RaporTablo
{
    public string Baslik { get; set; } = "";
    public string AltBaslik { get; set; } = "";
    public string Firma { get; set; } = "";
    public string Olusturan { get; set; } = "";
    public DateTime Olusturma { get; set; } = DateTime.Now;
    public List<Sutun> Sutunlar { get; set; } = [];
    public List<object?[]> Satirlar { get; set; } = [];
    /// <summary>Satır × sütun arka plan rengi ("#RRGGBB"); null = renksiz.</summary>
    public List<string?[]>? Renkler { get; set; }
    /// <summary>Toplanir sütunların altına toplam satırı yazılsın mı.</summary>
    public bool ToplamSatiri { get; set; } = true;
    public bool Yatay { get; set; }
    public string Not { get; set; } = "";

    /// <summary>Toplam satırı: Toplanir sütunların toplamı ve "TOPLAM" etiketi.
    /// Toplam satırı kapalıysa, satır ya da toplanan sütun yoksa null.</summary>
    public object?[]? Toplamlar()
    {
        if (!ToplamSatiri || Satirlar.Count == 0 || !Sutunlar.Any(s => s.Toplanir)) return null;
        var t = new object?[Sutunlar.Count];
        for (var i = 0; i < Sutunlar.Count; i++)
        {
            if (!Sutunlar[i].Toplanir) continue;
            var hucre = Satirlar.Select(x => i < x.Length ? x[i] : null);
            // Para kuruş (long), süre dakika (int) olarak kalır; diğerleri decimal toplanır.
            t[i] = Sutunlar[i].Tur switch
            {
                SutunTuru.Para => (object)hucre.Sum(v => v is long l ? l : v is int n ? n : 0L),
                SutunTuru.Sure => (object)(int)hucre.Sum(v => v is int n ? n : v is long l ? l : 0L),
                _ => hucre.Sum(v => v switch { decimal d => d, int n => n, long l => l, double f => (decimal)f, _ => 0m }),
            };
        }
        // Etiket ilk boş metin sütununa, yoksa ilk boş sütuna yazılır.
        var bos = Enumerable.Range(0, t.Length).Where(i => t[i] is null).OrderBy(i => Sutunlar[i].Tur == SutunTuru.Metin ? 0 : 1).DefaultIfEmpty(-1).First();
        if (bos >= 0) t[bos] = "TOPLAM";
        return t;
    }

    /// <summary>Hücrenin yazılı hâli. birimli: para "₺", yüzde "%" ile yazılır.</summary>
    public static string Metin(object? v, SutunTuru t, bool birimli = false) => v switch
    {
        null => "",
        long or int when t == SutunTuru.Para => birimli ? Para.Yaz(Convert.ToInt64(v)) : Para.Sayi(Convert.ToInt64(v)),
        long or int when t == SutunTuru.Sure => Tarih.Sure(Convert.ToInt32(v)),
        decimal or double or float or int or long when t == SutunTuru.Yuzde => (birimli ? "%" : "") + Convert.ToDecimal(v).ToString("#,##0.#", Tr),
        decimal d => Miktar.Yaz(d),
        double f => Miktar.Yaz((decimal)f),
        DateOnly d => Tarih.Yaz(d),
        DateTime dt => t == SutunTuru.Tarih ? Tarih.Yaz(DateOnly.FromDateTime(dt)) : Tarih.Yaz(dt),
        bool b => b ? "Evet" : "Hayır",
        IFormattable f => f.ToString(null, Tr),
        _ => v.ToString() ?? "",
    };

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}
