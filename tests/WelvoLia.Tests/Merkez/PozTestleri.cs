using System.Text.Json;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.IhaleSistemi;
using Xunit;

namespace WelvoLia.Tests.Merkez;

public sealed class PozTestleri(MerkezSunucusu m) : IClassFixture<MerkezSunucusu>
{
    [Fact]
    public async Task BirimFiyatListesiListelenirVeIndirilir()
    {
        File.WriteAllText(Path.Combine(m.PozKlasoru, "bayindirlik-2026.json"), JsonSerializer.Serialize(new
        {
            kurum = "Bayındırlık", ad = "İnşaat birim fiyatları", yil = 2026, donem = "1", lisans = "izin_verildi", sayfa = "https://ornek.gov.tr/poz",
            kalemler = new[] { new { poz_no = "15.150.1001", tanim = "Makine ile kazı", birim = "m³", fiyat = 12_345 }, new { poz_no = "15.250.1010", tanim = "Beton", birim = "m³", fiyat = 250_000 } },
        }));
        using var o = new Ortam();
        var merkez = new MerkezIstemci(m.Taban);
        var kaynak = (await merkez.PozKaynaklari()).Kaynaklar.Single(k => k.Kurum == "Bayındırlık");
        Assert.True(kaynak.Dagitilabilir);
        var liste = await merkez.PozIndir(MerkezSunucusu.YeniFirma(), kaynak.Surumler.Single().Id);

        var (k, eklenen, _) = new PozServisi(o.Db, o.O).MerkezdenKaydet(liste, kaynak.Sayfa);
        Assert.Equal(2, eklenen);
        Assert.Equal(12_345, o.Db.Pozlar.Single(p => p.KaynakId == k.Id && p.PozNo == "15.150.1001").BirimFiyatKurus);
    }
}
