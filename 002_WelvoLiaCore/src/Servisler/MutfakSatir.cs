using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Mutfak ekranında bir kalem: adisyon no, masa ya da paket bilgisi, bekleme dakikası.</summary>
public sealed record MutfakSatir(AdisyonKalem Kalem, string Adisyon, string Yer, int Dakika);
