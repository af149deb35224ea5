using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Hakediş kalem satırı: önceki, bu dönem ve kümülatif miktarlar ile tutarlar.
/// </summary>
public sealed record HakedisKalemSatir(SozlesmeKalem Kalem, decimal Onceki, decimal BuDonem,
    decimal Kumulatif, long BuDonemTutar, long KumulatifTutar, bool SozlesmeAsimi);
