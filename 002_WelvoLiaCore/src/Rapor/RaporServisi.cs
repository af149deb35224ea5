/*
 * Builds report tables for the current session. It lists the report definitions the user may open,
 * stamps each new table with company name, creator and time, and loads id-to-name lookups that
 * turn stored ids into readable cells.
 */
using System.Linq.Expressions;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Rapor;

public sealed partial class RaporServisi : ServisTemeli
{
    public RaporServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// A definition is listed only when its module is enabled, its own permission is held, and the
    /// general "rapor.gor" permission is also held.
    /// </summary>
    public IEnumerable<RaporTanim> Erisilebilir() =>
        Tanimlar.Where(t => O.ModulAcik(t.Modul) && O.Var(t.Yetki) && O.Var("rapor.gor"));

    /// <summary>
    /// Uses Unvan unless it is empty, then Ad. With no firm row it gives "". The query runs on
    /// every read.
    /// </summary>
    private string FirmaAd => (from f in Db.Firma.AsNoTracking() select f.Unvan != "" ? f.Unvan : f.Ad).FirstOrDefault() ?? "";
    /// <summary>
    /// If either bound is set, this gives the two dates as a range. If both are null, it gives "Tüm
    /// tarihler".
    /// </summary>
    private static string Aralik(RaporFiltre f) => f.Bas is not null || f.Bit is not null ? $"{Tarih.Yaz(f.Bas)} – {Tarih.Yaz(f.Bit)}" : "Tüm tarihler";

    private RaporTablo Yeni(string baslik, string alt, params Sutun[] s) => new()
    {
        Baslik = baslik,
        AltBaslik = alt,
        Firma = FirmaAd,
        Sutunlar = [.. s],
        Olusturan = O.Kullanici.AdSoyad,
        Olusturma = Simdi
    };

    private Dictionary<int, string> Cariler() => Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
    private Dictionary<int, string> Santiyeler() => Db.Santiyeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Kod + " " + x.Ad);
    private Dictionary<int, string> Personeller() => Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
    private Dictionary<int, Urun> Urunler() => Db.Urunler.AsNoTracking().ToDictionary(x => x.Id);
    private Dictionary<int, string> Depolar() => Db.Depolar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
    /// <summary>
    /// A null id and an id missing from the lookup both give "", so such cells stay blank.
    /// </summary>
    private static string Ad(Dictionary<int, string> d, int? id) => id is null ? "" : d.GetValueOrDefault(id.Value, "");
}
