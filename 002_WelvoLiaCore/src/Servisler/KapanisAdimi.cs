namespace WelvoLia.Core.Servisler;

/// <summary>Dönem kapanış adımı: Ad + Tamam + Ayrıntı.</summary>
public sealed record KapanisAdimi(string Ad, bool Tamam, string Ayrinti);
