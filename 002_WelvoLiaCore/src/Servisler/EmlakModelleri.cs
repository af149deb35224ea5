using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

#region Komisyon

/// <summary>
/// Alici and Satici are whole long amounts, one suggested commission for each side of the deal;
/// Aciklama carries the explanation and Uyari the warning shown with the suggestion.
/// </summary>
public sealed record KomisyonOnerisi(long Alici, long Satici,
    string Aciklama, string Uyari);

#endregion

#region Kira aylık ödeme / gecikme takibi

/// <summary>Bir kira dönemi (ay) özeti.</summary>
public sealed record KiraDonem(DateOnly Donem, DateOnly Vade,
    long Beklenen, long Odenen, bool Gecikti);

/// <summary>Kira takip tablosu için satır + Türkçe açıklama.</summary>
public sealed record KiraTakipSatir(KiraTakip Takip, string Portfoy,
    string Kiraci, long Borc, int GecikenAy, string? Uyari);

/// <summary>Emlak ana sayfası için özet (dashboard'dan ayrı).</summary>
public sealed record EmlakOzet(int AktifSatilik, int AktifKiralik,
    int AcikTalep, int BuAyGosterim, int BuAyIslem, long BuAyKomisyon,
    int YetkisiBitecek);
#endregion
