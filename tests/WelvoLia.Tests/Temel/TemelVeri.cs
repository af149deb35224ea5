/*
 * Creates a finalized sales document for a named account, the way the accounting screens do, and
 * saves it through the accounting service. It reuses an existing account with that name or opens a
 * new one.
 */
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.Temel;

internal static class TemelVeri
{
    /// <summary>Cari açar ve ona kesin satış belgesi keser (muhasebe ekranlarının yaptığı gibi).</summary>
    public static Belge Satis(this Ortam o, string cari, long birimKurus, int gunOnce = 0, int? vadeGun = null)
    {
        var m = new MuhasebeServisi(o.Db, o.O);
        // Looking the account up by exact name first means repeated calls with the same name
        // attach to one account rather than opening duplicates.
        var c = o.Db.Cariler.FirstOrDefault(x => x.Ad == cari) ?? o.Cari(cari);
        // With gunOnce 3 the document is dated three days before the environment's today. A
        // vadeGun of 30 then sets the due date 30 days after that date, and null leaves it unset.
        var t = o.Saat.Bugun.AddDays(-gunOnce);
        return m.BelgeKaydet(new Belge
        {
            Tur = BelgeTuru.Satis, CariId = c.Id, Tarih = t, Vade = vadeGun is int v ? t.AddDays(v) : null,
            Kalemler = [new() { Aciklama = "Hizmet bedeli", Miktar = 1, BirimFiyatKurus = birimKurus, KdvOran = 20 }],
        });
    }
}
