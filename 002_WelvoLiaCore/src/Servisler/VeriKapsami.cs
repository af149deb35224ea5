/*
 * Limits the database context to the organization units the session's user may see, by passing
 * KapsamAyarla the sorted unit ids, the unit of the earliest-starting scope record valid today,
 * and today's date; a consolidated permission clears this limit.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public static class VeriKapsami
{
    public static void Uygula(FirmaDb db, Oturum o)
    {
        // A consolidated permission and a user with no scope records both clear the scope with
        // nulls and the default date.
        if (o.Var("kurumsal.konsolide")) { db.KapsamAyarla(null, null, default); return; }
        var g = o.Saat.Bugun;
        var kayitlar = db.KurumsalKapsamlar.AsNoTracking().Where(x => x.KullaniciId == o.Kullanici.Id).ToList();
        if (kayitlar.Count == 0) { db.KapsamAyarla(null, null, default); return; }
        var izinli = kayitlar.Where(x => x.Baslangic <= g && (x.Bitis == null || x.Bitis >= g)).OrderBy(x => x.Baslangic).ThenBy(x => x.Id).ToList();
        var cocuk = db.OrgBirimler.AsNoTracking().Select(x => new { x.Id, x.UstId }).ToList().ToLookup(x => x.UstId, x => x.Id);
        // Recursion stops at an already-walked unit, so cycles in UstId end, and past depth 20,
        // though that deep unit itself is still added.
        var s = new HashSet<int>(); var z = new HashSet<int>(); void ekle(int id, int d){ s.Add(id); if(!z.Add(id)||d>20)return; foreach(var c in cocuk[id])ekle(c,d+1); }
        foreach (var k in izinli) if (k.AltBirimler) ekle(k.BirimId, 0); else s.Add(k.BirimId);
        // If records exist but none is valid today, this passes an empty array rather than null.
        db.KapsamAyarla(s.Order().ToArray(), izinli.FirstOrDefault()?.BirimId, g);
    }
}
