namespace WelvoLia.Core.Servisler;

/// <summary>Kâr senaryosu: gelir, gider ve kâr (kuruş) ile marj yüzdesi.</summary>
public sealed record KarSenaryo(long GelirKurus, long GiderKurus, long KarKurus, decimal MarjYuzde);
