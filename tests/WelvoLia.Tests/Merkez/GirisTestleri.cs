/*
 * Checks that an online login for which the server grants no license leaves nothing behind. The
 * firm store gets no fixed key, the license state is Yok, and no database file exists after
 * opening the firm is refused. Everything runs in a temporary folder that is deleted afterwards.
 */
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using Xunit;

namespace WelvoLia.Tests.Merkez;

public sealed class GirisTestleri(MerkezSunucusu m) : IClassFixture<MerkezSunucusu>
{
    [Fact]
    public async Task GirisReddedilirVeLisanssizFirmaAcilmaz()
    {
        var kok = Directory.CreateTempSubdirectory("welvolia-").FullName;
        try
        {
            var depo = new FirmaDeposu(kok, new DuzKasa());
            var acici = new OturumAcici(depo, new MerkezIstemci(m.Taban), new SabitSaat(new DateTime(2026, 6, 15, 10, 0, 0)), "1.0.0");
            var h = await Assert.ThrowsAsync<IsKuraliHatasi>(() => acici.CevrimiciGiris("sahip@ornek.tr", "Parola.123", ""));
            Assert.Contains("lisans vermez", h.Message);
            Assert.Null(depo.SabitAnahtar());
            Assert.Equal(LisansDurumu.Yok, (await acici.Yenile("firma-1")).Durum);
            // Opening the firm is refused, and the database file is never created.
            Assert.Throws<IsKuraliHatasi>(() => acici.FirmaAc("firma-1", "sahip@ornek.tr", "Parola.123", "", true));
            Assert.False(File.Exists(depo.DbYolu("firma-1")));
        }
        finally { Directory.Delete(kok, true); }
    }
}
