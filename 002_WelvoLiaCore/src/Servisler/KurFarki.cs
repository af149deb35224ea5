/*
 * Positional record grouping seven values; its equality compares Ayrinti by list reference, not
 * contents.
 */
using System.Collections.Generic;

namespace WelvoLia.Core.Servisler;

public sealed record KurFarki(
    int BelgeId,
    string Kod,
    decimal BelgeKuru,
    decimal KapananDoviz,
    long KurFarkiKurus,
    bool Lehimize,
    List<string> Ayrinti);
