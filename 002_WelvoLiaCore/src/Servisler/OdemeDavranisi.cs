using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Bir carinin geçmiş tahsilat davranışı.</summary>
public sealed record OdemeDavranisi(int CariId, string Cari, int KapananBelge, decimal OrtalamaGecikmeGun, decimal ZamanindaOran, long AcikGecikmis, string Not);
