using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Guvenlik;

/// <summary>Giriş yapan kullanıcının oturumu: kimliği, izinleri, lisans, şifreleme anahtarı.</summary>
public sealed class Oturum
{
    public required Kullanici Kullanici { get; init; }
    public required HashSet<string> Yetkiler { get; init; }
    public required LisansSonuc Lisans { get; set; }
    public AlanSifreleme? Sifreleme { get; init; }
    /// <summary>Oturum "beni hatırla" ile kurulduysa <c>true</c>.</summary>
    public bool Hatirlanan { get; init; }
    /// <summary>Son şifre onayının zamanı; henüz onay yoksa boştur.</summary>
    public DateTime? SonSifreDogrulama { get; set; }
    /// <summary>Lisans içeriği sunucuda imzalı bir yetki kümesi taşıyorsa o küme,
    /// yoksa kullanıcının kendi yetkileri geçerlidir.</summary>
    public HashSet<string> GecerliYetkiler
    {
        get
        {
            // Both null-conditional steps let a licence without content or without a token
            // permission set fall back to the user's own permissions rather than throw.
            JetonYetki? jy = Lisans?.Icerik?.Yetki;
            // A token set counts only when marked as held on the server; otherwise the user's own
            // set applies even if a token set is present.
            if (jy is { Sunucuda: true })
            {
                return jy.Kume;
            }
            return Yetkiler;
        }
    }

    /// <summary>
    /// The "*" entry grants every permission, so a set holding it passes any check.
    /// </summary>
    public bool Var(string yetki) => GecerliYetkiler.Contains("*") || GecerliYetkiler.Contains(yetki);
    public bool ModulAcik(string modul) => Lisans.ModulAcik(modul);
    public string? AktifSistem { get; set; }

    public bool AktifSistemSalt { get; set; }

    /// <summary>Görme anahtarı: lisansta açık mı + yetkisi var mı.</summary>
    public void Gor(string modul, string yetki)
    {
        if (!ModulAcik(modul))
        {
            throw new YetkiHatasi(Modul.Ad(modul) + " modülü bu firmanın lisansında açık değil.");
        }

        if (!Var(yetki))
        {
            throw new YetkiHatasi("Bu bilgiyi görme yetkiniz yok.");
        }
    }

    /// <summary>Yazma anahtarı: önce görme, sonra lisansın yazılabilir olması, modülün
    /// yazılabilir olması ve aktif sistemin salt okunur olmaması.</summary>
    public void Yaz(string modul, string yetki)
    {
        // Writing first requires the same module and permission checks as viewing, so a user who
        // cannot see data never reaches the write checks.
        Gor(modul, yetki);
        if (!Lisans.Yazilabilir)
        {
            throw new YetkiHatasi("Program şu an salt okunur: " + Lisans.Mesaj);
        }

        // This check is per module, so one module can be view-only while the licence as a whole
        // stays writable.
        if (!Lisans.ModulYazilir(modul))
        {
            throw new YetkiHatasi(Modul.Ad(modul) + " yalnız görüntülenebilir: bu modülü açan sistemin lisansı sona erdi ya da askıya alındı. Veriler korunur.");
        }

        // Checked last, after the licence and the module have already passed.
        if (AktifSistemSalt)
        {
            throw new YetkiHatasi("Bu sistemin lisansı sona erdi ya da askıya alındı; kayıtlar yalnız görüntülenebilir.");
        }
    }

    /// <summary>Modül lisansına bakmadan yalnız yetki denetimi.</summary>
    public void Genel(string yetki)
    {
        if (!Var(yetki))
        {
            throw new YetkiHatasi("Bu işlem için yetkiniz yok.");
        }
    }

    /// <summary>Yazma: + lisans salt okunur değil.</summary>
    public void GenelYaz(string yetki)
    {
        // Unlike Yaz, this never consults module licences, only the permission and the overall
        // writable state.
        Genel(yetki);
        if (!Lisans.Yazilabilir)
        {
            throw new YetkiHatasi("Program şu an salt okunur: " + Lisans.Mesaj);
        }
    }

    /// <summary>Oturumun kullandığı saat kaynağı.</summary>
    public ISaat Saat { get; init; } = new SistemSaati();
}
