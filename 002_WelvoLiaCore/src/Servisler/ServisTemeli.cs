/*
 * Base for the services: it holds the database context and session, passes the session's user and
 * clock to the context, and offers input trimming, lookup by id, period-lock checks and
 * deduplicated notifications.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
namespace WelvoLia.Core.Servisler;

/// <summary>Servislerin ortak temeli: oturum, saat, dönem kilidi denetimi, kayıt bulma ve bildirim.</summary>
public abstract class ServisTemeli
{
    protected readonly FirmaDb Db;
    protected readonly Oturum O;

    protected ServisTemeli(FirmaDb db, Oturum o)
    {
        Db = db; O = o;
        // The context is given the session's user and clock at construction, before any service
        // method runs.
        Db.Kullanici = (o.Kullanici.Id, o.Kullanici.AdSoyad);
        Db.Saat = o.Saat;
    }

    protected DateTime Simdi => O.Saat.Simdi;
    protected DateOnly Bugun => O.Saat.Bugun;

    protected static IsKuraliHatasi Hata(string m) => new(m);

    protected static string Temiz(string? s, int max)
    {
        s = (s ?? "").Trim();
        // Null becomes empty; for example, "  abcd " with max 2 becomes "ab".
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>
    /// A missing, empty or unparsable setting means there is no lock.
    /// </summary>
    public DateOnly? DonemKilidi => DateOnly.TryParse(Db.AyarAl("donem_kilidi", ""), out var a) ? a : null;

    /// <summary>Verilen tarihlerden biri kilit tarihinde ya da öncesindeyse kayda izin vermez.</summary>
    protected void KilitDenetle(params DateOnly?[] tarihler)
    {
        if (DonemKilidi is not { } k) return;
        // Null dates are ignored. With a lock of 31.03, the date 31.03 is rejected and 01.04
        // passes.
        if (tarihler.Any(t => t is { } a && a <= k))
            throw Hata($"{k:dd.MM.yyyy} ve öncesi kilitli dönem. Bu tarihe kayıt eklenemez ya da değiştirilemez; düzeltme için yetkili kullanıcı kilidi gerekçeyle açmalıdır.");
    }

    protected T Bul<T>(int? id, string ad) where T : Varlik
    {
        var e = id is { } i ? Db.Set<T>().FirstOrDefault(x => x.Id == i) : null;
        return e ?? throw Hata(ad + " bulunamadı.");
    }

    /// <summary>Aynı anahtarla bildirim varsa yenisini eklemez.</summary>
    protected void Bildir(string anahtar, string tur, string baslik, string metin)
    {
        // Nothing is saved here; the caller's SaveChanges stores the notification.
        if (Db.Bildirimler.Any(b => b.Anahtar == anahtar)) return;
        Db.Bildirimler.Add(new Bildirim { Anahtar = anahtar, Tur = tur, Baslik = baslik, Metin = metin, Zaman = Simdi });
    }
}
