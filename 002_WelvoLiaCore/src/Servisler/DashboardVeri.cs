/*
 * Immutable records bundle dashboard content: DashboardVeri holds the card and list collections
 * plus a LisansNotu string.
 */
using System.Collections.Generic;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Ton defaults to "normal" when omitted.
/// </summary>
public sealed record DashboardKart(string Baslik, string Deger, string Alt, string Hedef, string Ton = "normal");

public sealed record DashboardListe(string Baslik, List<string> Satirlar, string Hedef);

public sealed record DashboardVeri(List<DashboardKart> Kartlar, List<DashboardListe> Listeler, string LisansNotu);
