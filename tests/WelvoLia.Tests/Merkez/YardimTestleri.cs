/*
 * Checks that YardimIstemcisi fetches help articles for a screen and by search from its own
 * MerkezSunucusu, and answers from its on-disk cache once that server is gone.
 */
using System.Text.Json;
using WelvoLia.Core.Altyapi;
using Xunit;

namespace WelvoLia.Tests.Merkez;

public sealed class YardimTestleri
{
    [Fact]
    public async Task EkranMakaleleriAramaVeCevrimdisiOnbellek()
    {
        // The test creates its own server instead of using a class fixture, because it disposes
        // the server halfway through to force offline mode.
        var m = new MerkezSunucusu();
        await m.InitializeAsync();
        foreach (var (ad, baslik, govde) in new[] { ("cari-ac", "Cari açmak", "Yeni cari kartı açılır."), ("ekstre", "Cari ekstresi", "Ekstre tarih aralığıyla yazdırılır.") })
            File.WriteAllText(Path.Combine(m.YardimKlasoru, ad + ".json"), JsonSerializer.Serialize(new { baslik, govde, ekranlar = new[] { "muhasebe/cariler" } }));
        var onbellek = Directory.CreateTempSubdirectory("yardim-").FullName;
        var y = new YardimIstemcisi(onbellek, m.Taban);
        Assert.Equal(2, (await y.Ekran("muhasebe/cariler")).Makaleler.Count);
        // The upper-case query matches only the second article's body, so the search is expected
        // to ignore case.
        Assert.Equal("Cari ekstresi", Assert.Single((await y.Ara("YAZDIRILIR")).Makaleler).Baslik);

        await m.DisposeAsync();
        var c = await y.Ekran("muhasebe/cariler");
        Assert.True(c.Cevrimdisi);
        Assert.Equal(["Cari açmak", "Cari ekstresi"], c.Makaleler.Select(x => x.Baslik));
        Directory.Delete(onbellek, true);
    }
}
