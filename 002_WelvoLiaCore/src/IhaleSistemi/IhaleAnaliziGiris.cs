using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Bir kalem satirinin hesap ciktisi. <paramref name="ReferansTutar"/>,
/// <see cref="TeklifTutar"/> ve <see cref="MaliyetTutar"/> kurus cinsindendir.
/// </summary>
public sealed record KalemSatir(
    IhaleKalem Kalem,
    long? Teklif,
    long? Maliyet,
    long? TeklifTutar,
    long? MaliyetTutar,
    long? ReferansTutar,
    string? Not);

/// <summary>Ihale analiz ekrani icin ozet.</summary>
public sealed record IhaleOzet(
    int Kalem,
    int Fiyatli,
    int EksikFiyat,
    int Belirsiz,
    long TeklifToplam,
    long MaliyetToplam,
    long ReferansToplam,
    long Kar,
    decimal? KarOrani,
    decimal? ReferansaOran);

/// <summary>
/// Kontrol listesi maddesi. <paramref name="KalemId"/> satira ozelse dolu, geneldeyse bos.
/// </summary>
public sealed record KontrolMaddesi(string Seviye, string Metin, int? KalemId);
