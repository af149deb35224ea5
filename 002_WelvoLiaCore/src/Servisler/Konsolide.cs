// İki veya daha çok firmanın PatronOzet'ini yan yana toplar; yetkiye
// dokunmaz. Her firma kendi yerelinde kendi kullanıcı yetkilerine göre
// okunduğu için hiçbir firmanın gözü başka firmaya açılmaz.

namespace WelvoLia.Core.Servisler;

using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

/// <summary>
/// One firm's outcome: either Ozet is filled and Hata is "", or Ozet is null and Hata holds the
/// reason. Both counters fall back to 0 when Ozet is null.
/// </summary>
public sealed record KonsolideFirma(string FirmaId, string Ad, PatronOzet? Ozet, string Hata)
{
    public int YuksekRisk => Ozet?.Riskler.Count(x => x.Seviye == "yuksek") ?? 0;
    public int Onay => Ozet?.Onaylar.Sum(x => x.Sayi) ?? 0;
}

/// <summary>
/// Firma maps each successful firm's FirmaId to its value or null. Eksik counts only successful
/// firms lacking the value; failed firms are not counted.
/// </summary>
public sealed record KonsolideSatir(string Grup, string Ad,
    Dictionary<string, long?> Firma, long? Toplam, int Eksik, string Donem);

public sealed record KonsolideSonuc(List<KonsolideFirma> Firmalar,
    List<KonsolideSatir> Satirlar, string Not);

public static class Konsolide
{
    public const string ToplamNotu =
        "Toplam, firmaların kendi kayıtlarının basit toplamıdır: şirketler arası satış / ödeme elenmez (konsolide mali tablo değildir). Bir göstergeyi hesaplayamayan (modülü kapalı ya da yetkisiz) firmalar toplama katılmaz.";

    // Bir firmanın özetini kendi yerelinden, KENDİ kullanıcı yetkileriyle
    // okur: rapor görme yetkisi o firmadaki kendi rolüne göre yoklanır.
    public static KonsolideFirma FirmaOzeti(string firmaId, string ad,
        FirmaDb db, string merkezKullaniciId, LisansSonuc lisans,
        ISaat saat, AlanSifreleme sifreleme)
    {
        // A suspended licence returns before the database is read at all.
        if (lisans.Durum == LisansDurumu.Askida)
            return new KonsolideFirma(firmaId, ad, null, "Lisans askıda");
        // The extra condition stops an empty central id from matching any local user row.
        var k = db.Kullanicilar.AsNoTracking().FirstOrDefault(x =>
            x.MerkezId == merkezKullaniciId && merkezKullaniciId != "");
        if (k == null)
            return new KonsolideFirma(firmaId, ad, null, "Bu bilgisayarda bu firmaya hiç giriş yapılmamış");
        if (!k.Aktif)
            return new KonsolideFirma(firmaId, ad, null, "Kullanıcınız bu firmada pasif");
        // The session carries this firm's own permissions for the local user, so both the check
        // below and PatronServisi follow the user's role in this firm.
        var oturum = new Oturum
        {
            Kullanici = k,
            Yetkiler = YerelKimlik.Yetkiler(db, k),
            Lisans = lisans,
            Saat = saat,
            Sifreleme = sifreleme
        };
        if (!oturum.Var("rapor.gor"))
            return new KonsolideFirma(firmaId, ad, null, "Bu firmada rapor görme yetkiniz yok");
        // Only YetkiHatasi and IsKuraliHatasi, including its subclasses such as OnayBekliyor,
        // become an error entry; any other exception reaches the caller.
        try
        {
            return new KonsolideFirma(firmaId, ad,
                new PatronServisi(db, oturum).Olustur(), "");
        }
        catch (YetkiHatasi h)
        {
            return new KonsolideFirma(firmaId, ad, null, h.Message);
        }
        catch (IsKuraliHatasi h)
        {
            return new KonsolideFirma(firmaId, ad, null, h.Message);
        }
    }

    public static KonsolideSonuc Birlestir(IReadOnlyList<KonsolideFirma> firmalar)
    {
        var basarili = firmalar.Where(f => f.Ozet != null).ToList();
        // Toplama girebilen (tutarı hesaplanmış) göstergeler.
        var metrikAnahtar = new List<(string Grup, string Ad)>();
        // Keys keep first-seen order across firms, so row order follows the earliest firm
        // reporting each metric.
        foreach (var f in basarili)
            foreach (var x in f.Ozet!.Metrikler.Where(x => x.Kurus != null))
                if (!metrikAnahtar.Contains((x.Grup, x.Ad)))
                    metrikAnahtar.Add((x.Grup, x.Ad));
        var satirlar = new List<KonsolideSatir>();
        foreach (var (grup, ad) in metrikAnahtar)
        {
            var deger = new Dictionary<string, long?>();
            var donem = "";
            foreach (var f in basarili)
            {
                // Only the first matching metric per firm is used; duplicates with the same group
                // and name are ignored.
                var m = f.Ozet!.Metrikler.FirstOrDefault(x =>
                    x.Grup == grup && x.Ad == ad && x.Kurus != null);
                deger[f.FirmaId] = m?.Kurus;
                // The period comes from the first firm that has the value; other firms' periods
                // are not compared.
                if (m != null && donem == "") donem = m.Donem;
            }
            var sayilar = deger.Values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
            // For example, with firm values 100, null and 250, the total is 350 and Eksik is 3 - 2
            // = 1.
            long? toplam = sayilar.Count == 0 ? null : sayilar.Sum();
            satirlar.Add(new KonsolideSatir(grup, ad, deger, toplam,
                basarili.Count - sayilar.Count, donem));
        }
        // All input firms are returned, failed ones too, so their Hata text can be shown next to
        // the rows.
        return new KonsolideSonuc(firmalar.ToList(), satirlar, ToplamNotu);
    }
}
