using Microsoft.AspNetCore.Builder;
using Xunit;

namespace WelvoLia.Tests.Merkez;

/// <summary>Merkez sunucusunun yerel yerine geçeni (stubs/Merkez), boş bir loopback portunda; testler süresince açık.</summary>
public sealed class MerkezSunucusu : IAsyncLifetime
{
    WebApplication _app = null!;
    public string Klasor { get; } = Directory.CreateTempSubdirectory("merkez-").FullName;
    /// <summary>Sunucunun dağıttığı birim fiyat listelerinin klasörü.</summary>
    public string PozKlasoru => Path.Combine(Klasor, "poz");
    /// <summary>Sunucunun Yardım Merkezi makalelerinin klasörü.</summary>
    public string YardimKlasoru => Path.Combine(Klasor, "yardim");
    public string Taban { get; private set; } = "";

    /// <summary>Sunucuda yeni bir firma: yerine geçen firmaları yalnız bu metinle ayırır, hiçbir şey onu doğrulamaz.</summary>
    public static string YeniFirma() => "firma-" + Guid.NewGuid().ToString("N");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(PozKlasoru);
        Directory.CreateDirectory(YardimKlasoru);
        _app = WelvoLia.Merkez.MerkezSunucu.Kur(["--urls", "http://127.0.0.1:0", "--poz", PozKlasoru, "--yardim", YardimKlasoru, "--veri", Klasor]);
        await _app.StartAsync();
        Taban = _app.Urls.First() + "/";
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        try { Directory.Delete(Klasor, true); } catch (IOException) { }
    }
}
