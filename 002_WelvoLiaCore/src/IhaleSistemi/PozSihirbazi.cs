/*
 * Maps cetvel fields to column numbers, where 0 means unassigned. Json stores only the assigned
 * ones as column letters, and JsondanOku turns the letters back into numbers, skipping names that
 * are not CetvelAlani values. OkunanKalem holds one read row.
 */
using System.Text.Json;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

// Cetvel alanlarının dosyadaki sütun numaraları.
public sealed class SutunEslesme
{
    public Dictionary<CetvelAlani, int> Sutun { get; set; } = new();
    public int this[CetvelAlani a]
    {
        // A field with no entry reads as 0, so it is not mapped.
        get => Sutun.GetValueOrDefault(a);
        set => Sutun[a] = value;
    }
    public string Json() => JsonSerializer.Serialize(Sutun.Where(x => x.Value > 0)
        .ToDictionary(x => x.Key.ToString(), x => ExcelKitap.SutunHarf(x.Value)));
    public static SutunEslesme JsondanOku(string json)
    {
        var e = new SutunEslesme();
        if (string.IsNullOrWhiteSpace(json)) return e;
        // A JSON null gives an empty mapping.
        foreach (var (k, h) in JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [])
            if (Enum.TryParse<CetvelAlani>(k, out var a)) e[a] = ExcelKitap.SutunNo(h);
        return e;
    }
}
public sealed record OkunanKalem(
    int Satir, string SiraNo, string PozNo, string Aciklama, string Birim, decimal? Miktar,
    KalemDurumu Durum, string Uyari, string FiyatHucre, string TutarHucre, bool TutarFormul, bool MiktarFormul,
    decimal? MevcutFiyat); // dosyada zaten yazılı fiyat
