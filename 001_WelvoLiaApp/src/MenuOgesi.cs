using System;
using WelvoLia.App.Arayuz;

namespace WelvoLia.App
{
    /// <summary>Ana sayfada pencere olarak açılabilen bir menü öğesi.</summary>
    public sealed record MenuOgesi(string Anahtar, string Grup, string Ad, string Simge, string Modul, string Yetki, Func<Sayfa> Uret);
}
