/*
 * Tests the official unit price list flow against the shared MerkezSunucusu fixture. A test writes
 * a JSON list into its PozKlasoru, MerkezIstemci lists and downloads it, and PozServisi stores or
 * compares it inside a fresh Ortam. Both tests write into the same fixture folder, so each one
 * picks out its own source by Kurum instead of assuming the listing holds only its own file.
 */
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
        // The JSON fiyat of 12_345 comes back as BirimFiyatKurus 12_345, so the price is stored as
        // given, without scaling.
        Assert.Equal(12_345, o.Db.Pozlar.Single(p => p.KaynakId == k.Id && p.PozNo == "15.150.1001").BirimFiyatKurus);
    }

    [Fact]
    public async Task YeniYayimlananListeBildirilir()
    {
        void Yaz(string dosya, int yil) => File.WriteAllText(Path.Combine(m.PozKlasoru, dosya),
            JsonSerializer.Serialize(new { kurum = "Karayolları", ad = "Yol birim fiyatları", yil, lisans = "izin_verilmedi" }));
        using var o = new Ortam();
        var (merkez, p) = (new MerkezIstemci(m.Taban), new PozServisi(o.Db, o.O));
        Yaz("karayollari-2025.json", 2025);
        // With only the 2025 file present, no new publication is reported. After the 2026 file
        // appears, exactly one is reported, and a notification titled with the Kurum is stored.
        Assert.Empty(p.YeniYayinlar(await merkez.PozKaynaklari()));
        Yaz("a-karayollari-2026.json", 2026); // öncekilerden önce sıralanır
        Assert.Equal(2026, Assert.Single(p.YeniYayinlar(await merkez.PozKaynaklari())).Yil);
        Assert.Contains(o.Db.Bildirimler, b => b.Baslik == "Yeni resmî liste: Karayolları");
    }
}
