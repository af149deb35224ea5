using System;

namespace WelvoLia.Core.Servisler;

/// <summary>One open item on the "upcoming" list.</summary>
public sealed record YaklasanIs(
    DateOnly Tarih,
    string Baslik,
    string Aciklama,
    long? Kurus,
    string Ekran,
    int? Id = null);
