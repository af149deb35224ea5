/*
 * Manages company-wide settings: the period lock date, generic key/value settings, the company
 * info row and branches. Every public method first passes a permission key to O.GenelYaz, cleans
 * its input with Temiz, validates it and then writes through Db. Moving the lock to an earlier
 * date or clearing it needs a reason of at least five characters and a call to KritikOnayServisi
 * before the new value is stored. Each lock change is also written to the log with Db.Kaydet.
 */
using System.Text.RegularExpressions;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
namespace WelvoLia.Core.Servisler;

/// <summary>Firma bilgisi, genel ayarlar, dönem kilidi, şube. Dönem kilidinin her değişimi bir kayıt izi bırakır.</summary>
public sealed class AyarServisi : ServisTemeli
{
    public AyarServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>tarih boşsa kilit kalkar. Kilidi geri almak ya da kaldırmak için gerekçe zorunludur ve kritik onay istenir.</summary>
    public void DonemKilidiYaz(DateOnly? tarih, string gerekce)
    {
        O.GenelYaz("donem.kilit");
        gerekce = Temiz(gerekce, 300);
        // A null date clears the lock and skips this check, but a date later than today is
        // rejected.
        if (tarih is { } t0 && t0 > Bugun) throw Hata($"Kilit tarihi bugünden ileri olamaz.");
        var eski = DonemKilidi;
        // This is a rollback. For example, a lock of 31.03 changed to 28.02 or to null needs a
        // reason. Moving the lock forward to 30.04 needs neither a reason nor approval.
        if (eski is { } e && ((tarih is null) || tarih.Value < e) && gerekce.Length < 5)
            throw Hata("Kilidi geri almak / açmak için gerekçe yazın.");
        // A rollback goes to KritikOnayServisi with a readable summary and the new date and reason
        // as parameters, all before the setting is written.
        if (eski is { } e2 && ((tarih is null) || tarih.Value < e2))
            KritikOnayServisi.GerekirseTalepEt(Db, O, "donem.kilit.ac", $"Dönem kilidi {e2:dd.MM.yyyy} → {tarih?.ToString("dd.MM.yyyy") ?? "yok"}: {gerekce}", new() { ["tarih"] = tarih?.ToString("yyyy-MM-dd") ?? "", ["gerekce"] = gerekce });
        // The date is stored as yyyy-MM-dd, and an empty string removes the lock because
        // DonemKilidi cannot parse it and returns null.
        Db.AyarYaz("donem_kilidi", tarih?.ToString("yyyy-MM-dd") ?? "");
        // The log entry records old → new dates, with "yok" standing for no lock, followed by the
        // reason.
        Db.Kaydet("donem.kilit", "Ayar", "donem_kilidi", $"{eski?.ToString("dd.MM.yyyy") ?? "yok"} → {tarih?.ToString("dd.MM.yyyy") ?? "yok"}. {gerekce}");
        Db.SaveChanges();
    }

    /// <summary>Genel ayarlar. Sayaçlar, şema sürümü ve dönem kilidi buradan DEĞİŞMEZ.</summary>
    public void Yaz(string anahtar, string? deger)
    {
        O.GenelYaz("ayar.yonet");
        // These keys are refused here so the lock keeps its reason and approval path.
        if (anahtar == "donem_kilidi" || anahtar.StartsWith("sayac:") || anahtar == "sema_surum") throw Hata("Bu ayar buradan değiştirilemez.");
        Db.AyarYaz(anahtar, Temiz(deger, 2000));
    }

    public void FirmaBilgisiYaz(FirmaBilgi f)
    {
        O.GenelYaz("ayar.yonet");
        // Edits the first company row, creating it with a creation time if the table is empty.
        var b = Db.Firma.FirstOrDefault() ?? Db.Firma.Add(new FirmaBilgi { OlusturmaZamani = Simdi }).Entity;
        b.Ad = Temiz(f.Ad, 160); b.Unvan = Temiz(f.Unvan, 250); b.VergiDairesi = Temiz(f.VergiDairesi, 80);
        b.VergiNo = Temiz(f.VergiNo, 20); b.Adres = Temiz(f.Adres, 500); b.Telefon = Temiz(f.Telefon, 40);
        // Spaces are removed and letters upper-cased before the format check, so "tr12 3456…" is
        // checked as "TR123456…".
        b.Eposta = Temiz(f.Eposta, 190); b.Iban = Temiz(f.Iban, 40).Replace(" ", "").ToUpperInvariant();
        // An empty IBAN is allowed; otherwise it must be TR followed by 24 digits, 26 characters
        // in all.
        if (b.Iban.Length > 0 && !Regex.IsMatch(b.Iban, @"^TR\d{24}$")) throw Hata("IBAN TR ile başlamalı ve 26 karakter olmalı.");
        Db.SaveChanges();
    }

    public void SubeKaydet(Sube s)
    {
        O.GenelYaz("ayar.yonet");
        if (string.IsNullOrWhiteSpace(s.Ad)) throw Hata("Şube adını yazın.");
        // Id 0 adds a new branch; any other id must exist or Bul throws.
        var r = s.Id == 0 ? Db.Subeler.Add(new Sube()).Entity : Bul<Sube>(s.Id, "Şube");
        r.Ad = Temiz(s.Ad, 120); r.Adres = Temiz(s.Adres, 500); r.Telefon = Temiz(s.Telefon, 40); r.Aktif = s.Aktif;
        Db.SaveChanges();
    }

    /// <summary>Kayıtlarda kullanılmış şube silinmez; pasifleştirilir.</summary>
    public void SubeSil(int id)
    {
        O.GenelYaz("ayar.yonet");
        var s = Bul<Sube>(id, "Şube");
        // A branch used by staff finance movements or expenses stays; only unused branches are
        // removed.
        if (Db.PersonelFinansHareketleri.Any(x => x.SubeId == id) || Db.PersonelMasraflari.Any(x => x.SubeId == id))
            throw Hata("Kayıtlarda kullanılmış şube silinemez; pasifleştirin.");
        Db.Subeler.Remove(s);
        Db.SaveChanges();
    }
}
