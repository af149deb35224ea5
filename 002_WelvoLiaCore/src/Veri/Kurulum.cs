/*
 * Opens a company's SQLite database through FirmaDb, creating it and writing starter records when
 * the file is new. Ac builds the context, ensures the schema, switches the journal to WAL, seeds
 * through Tohumla only on first creation, then stamps the schema number. Any failure along the way
 * disposes the context before the exception is rethrown.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Veri;

/// <summary>Firma veritabanını açar; yoksa kurar ve başlangıç tanımlarını yazar.</summary>
public static class Kurulum
{
    /// <summary>Programın beklediği veri şeması ("sema_surum" ayarı).</summary>
    public const int SemaSurumu = 3;

    /// <summary>
    /// Callers own the returned context and must dispose it.
    /// </summary>
    public static FirmaDb Ac(string dbYolu, ISaat saat)
    {
        var db = new FirmaDb(dbYolu) { Saat = saat };
        try
        {
            // True only when this call created the database, which is what limits seeding to a
            // brand-new file; an existing database is not altered here.
            var yeni = db.Database.EnsureCreated();
            db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
            if (yeni) Tohumla(db);
            // With 0 passed as the fallback, a stored value that differs from SemaSurumu, such as
            // 0 or 2, is overwritten with "3"; a database already at 3 is left alone.
            if (db.AyarSayi("sema_surum", 0) != SemaSurumu) db.AyarYaz("sema_surum", SemaSurumu.ToString());
            return db;
        }
        catch
        {
            // Dispose before rethrowing so a failed open does not leave the context holding its
            // connection.
            db.Dispose();
            throw;
        }
    }

    /// <summary>Yeni firmanın rolleri, kasası, deposu, KDV oranları, kategorileri ve puantaj kodları.</summary>
    private static void Tohumla(FirmaDb db)
    {
        foreach (var ad in new[] { "Firma yöneticisi", "Salt okunur" })
            db.Roller.Add(new Rol { Ad = ad, Yetkiler = Guvenlik.Yetki.VarsayilanRoller.First(x => x.Ad == ad).Yetkiler, Sistem = true });
        db.Hesaplar.Add(new Hesap { Ad = "Kasa", Tur = HesapTuru.Kasa });
        db.Depolar.Add(new StokDepo { Ad = "Merkez depo", Tur = "Depo" });
        foreach (var oran in new[] { 0, 1, 10, 20 }) db.KdvOranlari.Add(new KdvOrani { Oran = oran });
        // One counter runs across both lists, so income categories get 1–3 and expense categories
        // get 4–11.
        int sira = 0;
        foreach (var ad in new[] { "Satış", "Hizmet", "Diğer gelir" })
            db.Kategoriler.Add(new Kategori { Ad = ad, Tur = KategoriTuru.Gelir, Sira = ++sira });
        foreach (var ad in new[] { "Malzeme", "Nakliye", "Yemek", "Yakıt", "Kira", "Elektrik / su / doğalgaz", "Vergi / harç", "Diğer gider" })
            db.Kategoriler.Add(new Kategori { Ad = ad, Tur = KategoriTuru.Gider, Sira = ++sira });
        foreach (var (kod, ad, tur) in new[]
                 {
                     ("Ç", "Çalışma", PuantajKoduTuru.Calisma), ("İ", "İzin", PuantajKoduTuru.Izin),
                     ("R", "Rapor", PuantajKoduTuru.Rapor), ("D", "Devamsız", PuantajKoduTuru.Devamsiz),
                     ("HT", "Hafta tatili", PuantajKoduTuru.HaftaTatili), ("RT", "Resmî tatil", PuantajKoduTuru.ResmiTatil),
                     ("FM", "Fazla mesai", PuantajKoduTuru.FazlaMesai),
                 })
            db.PuantajKodlari.Add(new PuantajKodu { Kod = kod, Ad = ad, Tur = tur,
                CalismaSayilir = tur is PuantajKoduTuru.Calisma or PuantajKoduTuru.FazlaMesai });
        db.SaveChanges();
    }
}
