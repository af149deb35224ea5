using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Günü kapatırken onaya sunulan özet — salt okunur.</summary>
public sealed record GunSonuOnizleme(DateOnly Tarih, int Giris, int Cikis, int Konaklayan, int BosBirim,
    List<RezSatir> GelmeyenAdaylar, long Tahsilat, Dictionary<TahsilatYontemi, long> TahsilatYontem,
    long Depozito, long AcikBakiye, int AcikAriza, int Kirli, GunSonu Kapanmis);
