using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Menü kaleminin reçete maliyeti (kuruş) ve KDV hariç fiyata göre marjı; maliyet satırı yoksa marj null.</summary>
public sealed record MenuMaliyet(MenuKalem Kalem, long Maliyet, decimal? MarjYuzde, int ReceteSatir, bool EksikMaliyet);
