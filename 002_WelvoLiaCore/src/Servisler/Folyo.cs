using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Folyo satır tipi — PDF/modal her yerde aynı görünsün.</summary>
public sealed record Folyo(Rezervasyon Rez, KonaklamaBirim Birim, Misafir Misafir,
    List<RezervasyonEkstra> Ekstralar, List<KonaklamaTahsilat> Tahsilatlar,
    long Konaklama, long Indirim, long Ekstra, long Toplam, long Odenen, long Bakiye);
