using System.Collections.Generic;

namespace WelvoLia.Core.Servisler;

/// <summary>Belge toplam sonuçları + satır kırılımı.</summary>
public sealed record BelgeToplam(long Ara, long SatirIndirim, long BelgeIndirim, long Matrah, long Kdv, long Genel, IReadOnlyList<(long Matrah, long Kdv)> Satirlar)
{
}
