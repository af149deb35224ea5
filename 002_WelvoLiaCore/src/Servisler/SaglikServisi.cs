/*
 * Produces health checks for the running installation by combining values the caller gathers
 * (backup time, free disk, last sync, version strings) with database queries and the session's
 * license. Olc appends results in a fixed order, each rated good, warning or problem with a
 * suggested action. The disk and sync rows are left out when their input is missing or sync is not
 * set up, and the pending-approval row appears only when something waits. The version row warns
 * only when both version strings parse and the server one is newer. Rapor turns the list into a
 * four-column table.
 */
using WelvoLia.Core.Rapor;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Sistem sağlık kontrolü — kullanıcı bir şeyler ters gidince tek bakışta neyin sorun olduğunu görsün (ör. disk doldu, lisans bitti, eşitleme durmuş).</summary>
public sealed record SaglikOlcumu(string Ad, SaglikDurumu Durum, string Deger, string Oneri);

/// <summary>
/// Nullable members mean the value is unknown: a null backup time is reported as never taken, and a
/// null disk size drops the disk row.
/// </summary>
public sealed record SaglikGirdisi(DateTime? SonYedek, long? BosDiskBayt, DateTime? SonEsitleme, bool EsitlemeKurulu, string ProgramSurumu, string? SunucuSurumu);

public sealed class SaglikServisi : ServisTemeli
{
    public SaglikServisi(Veri.FirmaDb db, Guvenlik.Oturum o) : base(db, o) { }

    public List<SaglikOlcumu> Olc(SaglikGirdisi g)
    {
        var l = new List<SaglikOlcumu>();
        // 1) Veritabanı bütünlüğü
        string butunluk;
        // SQLite's quick_check returns a single 'ok' row on a healthy file; only the first row is
        // read, and any exception becomes text so the check itself does not throw.
        try { butunluk = Db.Database.SqlQueryRaw<string>("SELECT quick_check AS Value FROM pragma_quick_check LIMIT 5").AsEnumerable().FirstOrDefault() ?? ""; }
        catch (Exception ex) { butunluk = "okunamadı: " + ex.Message; }
        // Error text longer than 120 characters is cut to fit the value column.
        l.Add(butunluk == "ok"
            ? new SaglikOlcumu("Veritabanı bütünlüğü", SaglikDurumu.Iyi, "Tutarlı", "")
            : new SaglikOlcumu("Veritabanı bütünlüğü", SaglikDurumu.Sorun, butunluk.Length > 120 ? butunluk[..120] : butunluk, "Programı kapatıp son yedekten geri yükleyin ve Mivodor desteğine yazın."));
        // 2) Yedek
        if (g.SonYedek is { } sy)
        {
            // Age is in fractional days: 1.5 rates good, 3.5 rates warning and shows '3 gün önce',
            // and over 7 is a problem.
            var gun = (Simdi - sy).TotalDays;
            l.Add(new SaglikOlcumu("Son yedek", gun <= 2 ? SaglikDurumu.Iyi : gun <= 7 ? SaglikDurumu.Uyari : SaglikDurumu.Sorun,
                $"{sy:dd.MM.yyyy HH:mm} ({(gun < 1 ? "bugün" : $"{(int)gun} gün önce")})",
                gun <= 2 ? "" : "Yedek eski; şimdi yedek alın ve bir kopyasını başka bir diske / buluta koyun."));
        }
        else l.Add(new SaglikOlcumu("Son yedek", SaglikDurumu.Sorun, "Hiç alınmamış", "Ayarlar › Yedekleme'den yedek alın; otomatik yedeği açık tutun."));
        // 3) Disk
        if (g.BosDiskBayt is { } d)
        {
            // Bytes convert to GiB in 1024 steps: 3,221,225,472 bytes is 3.0, a warning; 5 and
            // above is good, below 1 a problem.
            var gb = d / 1024.0 / 1024 / 1024;
            l.Add(new SaglikOlcumu("Boş disk alanı", gb >= 5 ? SaglikDurumu.Iyi : gb >= 1 ? SaglikDurumu.Uyari : SaglikDurumu.Sorun,
                $"{gb:0.0} GB", gb >= 5 ? "" : "Disk dolmak üzere; yedek ve kayıt yazılamayabilir. Gereksiz dosyaları silin."));
        }
        // 4) Eşitleme
        if (g.EsitlemeKurulu)
        {
            if (g.SonEsitleme is { } e2)
            {
                // Up to 30 minutes is good, up to 1440 minutes (one day) a warning, anything older
                // a problem.
                var dk = (Simdi - e2).TotalMinutes;
                l.Add(new SaglikOlcumu("Bilgisayarlar arası eşitleme", dk <= 30 ? SaglikDurumu.Iyi : dk <= 1440 ? SaglikDurumu.Uyari : SaglikDurumu.Sorun,
                    $"Son: {e2:dd.MM HH:mm}", dk <= 30 ? "" : "Uzun süredir eşitlenmedi; diğer bilgisayarlardaki kayıtlar burada görünmeyebilir."));
            }
            else l.Add(new SaglikOlcumu("Bilgisayarlar arası eşitleme", SaglikDurumu.Uyari, "Henüz eşitlenmedi", "İnternet bağlantısını denetleyin."));
        }
        // 5) Lisans
        var li = O.Lisans;
        // Any license state other than valid is a problem, with the license's own message shown as
        // the value.
        l.Add(li.Durum == Guvenlik.LisansDurumu.Gecerli
            ? new SaglikOlcumu("Lisans", SaglikDurumu.Iyi, "Geçerli", "")
            : new SaglikOlcumu("Lisans", SaglikDurumu.Sorun, li.Mesaj, "Yeni kayıt yapılamaz; veriler görüntülenebilir ve dışa aktarılabilir."));
        // 6) Sürüm
        if (g.SunucuSurumu is { } ys && Version.TryParse(ys, out var v1) && Version.TryParse(g.ProgramSurumu, out var v0) && v1 > v0)
            l.Add(new SaglikOlcumu("Program sürümü", SaglikDurumu.Uyari, $"{g.ProgramSurumu} (yeni: {ys})", "Ayarlar › Güncelleme'den güncelleyin (öncesinde yedek alınır)."));
        else l.Add(new SaglikOlcumu("Program sürümü", SaglikDurumu.Iyi, g.ProgramSurumu, ""));
        // 7) Şema
        var sur = Db.AyarSayi("sema_surum", 1);
        // 1 is the fallback when the setting is missing; the expected version 3 appears twice
        // here, and both must change together.
        l.Add(sur == 3
            ? new SaglikOlcumu("Veri şeması", SaglikDurumu.Iyi, $"Sürüm {sur}", "")
            : new SaglikOlcumu("Veri şeması", SaglikDurumu.Sorun, $"{sur} (beklenen {3})", "Programı yeniden açın; düzelmezse desteğe yazın."));
        // 8) Onay kuyruğu
        var onay = Db.KritikOnaylar.Count(x => x.Durum == Veri.KritikOnayDurumu.Bekliyor);
        if (onay > 0)
            l.Add(new SaglikOlcumu("Onay bekleyen kritik işlem", SaglikDurumu.Uyari, onay.ToString(), "Ayarlar › Güvenlik › Kritik işlemlerde ikinci onay."));
        // 9) Dönem kilidi
        l.Add(DonemKilidi is { } k
            ? new SaglikOlcumu("Dönem kilidi", SaglikDurumu.Iyi, $"{k:dd.MM.yyyy} ve öncesi kilitli", "")
            : new SaglikOlcumu("Dönem kilidi", SaglikDurumu.Uyari, "Kilit yok", "Kapanmış dönemleri kilitlemek geriye dönük yanlış kaydı önler (Ayarlar › Dönem kilidi)."));
        return l;
    }

    /// <summary>
    /// Any status other than good or warning is labelled as a problem.
    /// </summary>
    public static Rapor.RaporTablo Rapor(List<SaglikOlcumu> l) => new()
    {
        Baslik = "Sistem sağlık raporu",
        ToplamSatiri = false,
        Sutunlar = [
            new("Kontrol", SutunTuru.Metin, 1.6),
            new("Durum", SutunTuru.Metin, 1),
            new("Değer", SutunTuru.Metin, 1.8),
            new("Öneri", SutunTuru.Metin, 3)],
        Satirlar = l.Select(x => (object[])[x.Ad, x.Durum switch { SaglikDurumu.Iyi => "İyi", SaglikDurumu.Uyari => "Uyarı", _ => "Sorun" }, x.Deger, x.Oneri]).ToList()
    };
}
