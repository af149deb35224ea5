namespace WelvoLia.Core.Servisler;

/// <summary>Otomasyon olay türü: kod, ekranda görünen ad ve taradığı modül.</summary>
public sealed record OlayTuruTanim(string Tur, string Ad, string Modul);
