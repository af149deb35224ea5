using WelvoLia.Core.Cikti;

namespace WelvoLia.Tests.Sektorler;

/// <summary>Sektör ekranlarının ortak kısaltmaları: bugün, şimdi ve yazdırılan sektör belgeleri.</summary>
internal static class SektorlerYardim
{
    public static DateOnly Bugun(this Ortam o) => o.O.Saat.Bugun;

    public static DateTime Simdi(this Ortam o) => o.O.Saat.Simdi;

    /// <summary>Ekranların yazdırdığı sektör belgeleri.</summary>
    public static SektorBelgeleri Belge(this Ortam o) => new(o.Db, o.O);
}
