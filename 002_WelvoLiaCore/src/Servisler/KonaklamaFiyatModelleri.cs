using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Bir gecenin kuruş fiyatı ve hangi kuraldan geldiği (geri dönük göstermek için).</summary>
public sealed record GeceFiyat(DateOnly Gece, long Kurus, string Kaynak);

/// <summary>Fiyat hesabı sonucu: geceler, toplam, min-gece ihlali (varsa).</summary>
public sealed record FiyatHesap(List<GeceFiyat> Geceler, long Toplam, int MinGece, string? MinGeceDonem);
