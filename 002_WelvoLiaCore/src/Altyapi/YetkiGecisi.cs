using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Altyapi;

/// <summary>Kullanıcı yetkilerinin MIVODOR sunucusunda tutulmaya geçişi ve sonraki yetki değişikliklerinin sunucuya yazılması.</summary>
public static class YetkiGecisi
{
    /// <summary>Sunucu henüz yerel rollerle çalışıyorsa, firma sahibinin girişinde: kayıtlar kapsam etiketleriyle
    /// yeniden gönderilir, hassas alanlar hassas anahtarla şifrelenir ve kullanıcı yetkileri sunucuya yazılıp
    /// sunucu kipi açılır. Dönüş: kullanıcıya gösterilecek bilgi; iş yapılmadıysa boş.</summary>
    public static string Calistir(FirmaDb db, Esitleyici es, IEsitlemeSunucu sunucu, AlanSifreleme sifreleme, EsDurum durum, bool sahip)
    {
        if (!sahip || durum.Yetki is { Sunucuda: true }) return "";
        if (sifreleme.Hassas is { Length: 32 })
        {
            foreach (var p in db.Personeller.Where(x => x.UcretSifreli.StartsWith("g1:") || x.UcretGecmisiSifreli.StartsWith("g1:")).ToList())
            {
                if (p.UcretSifreli.StartsWith("g1:")) p.UcretSifreli = sifreleme.SifreleHassas(sifreleme.Coz(p.UcretSifreli));
                if (p.UcretGecmisiSifreli.StartsWith("g1:")) p.UcretGecmisiSifreli = sifreleme.SifreleHassas(sifreleme.Coz(p.UcretGecmisiSifreli));
            }
            db.SaveChanges();
        }
        // Etiketsiz kayıt kalırsa sunucu kipinde kimseye gösterilemez; etiketleme olmadan geçiş yapılmaz.
        if (es.KapsamEtiketle() < 0) return "";
        var kip = sunucu.YetkiToplu(Uyeler(db, db.Kullanicilar.AsNoTracking().ToList()), true);
        return kip == "sunucu"
            ? "Kullanıcı yetkileri artık MIVODOR sunucusunda tutuluyor; her kullanıcı yalnız yetkili olduğu kayıtları indirir."
            : "";
    }

    /// <summary>Yetkiler sunucuda tutuluyorsa verilen kullanıcıların güncel yetkilerini yazar; yazılamazsa fırlatır.</summary>
    public static void SunucuyaYaz(FirmaDb db, Oturum o, List<Kullanici> kullanicilar)
    {
        if (o.Lisans.Icerik?.Yetki is not { Sunucuda: true } || db.Esitleme is not { } es) return;
        es.YetkiYaz(Uyeler(db, kullanicilar));
    }

    private static List<EsYetki> Uyeler(FirmaDb db, List<Kullanici> kullanicilar)
    {
        // İzlenen sorgu: kaydedilmemiş rol değişikliği de sunucuya gider.
        var roller = db.Roller.ToDictionary(x => x.Id, x => x.Yetkiler);
        var ids = kullanicilar.Select(x => x.Id).ToList();
        var personel = db.PersonelKullaniciBaglari.AsNoTracking().Where(x => ids.Contains(x.KullaniciId))
            .ToList().GroupBy(x => x.KullaniciId).ToDictionary(g => g.Key, g => g.First().PersonelId);
        return kullanicilar.Select(k => new EsYetki
        {
            Kullanici = k.MerkezId, Eposta = k.Eposta, Aktif = k.Aktif,
            Yetkiler = roller.GetValueOrDefault(k.RolId, "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            Personel = personel.GetValueOrDefault(k.Id),
        }).ToList();
    }
}
