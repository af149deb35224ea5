/*
 * Manages a work order's production stages from an editable stage template. The template is stored
 * as one newline-separated setting and read back by Sablon. SablondanEkle copies the template into
 * a work order once. Ilerle moves a single stage, enforces finishing in order and advances the
 * work order's status.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// İş emrinin üretim aşamaları + aşama şablonu.
/// </summary>
public sealed class UretimAsamaServisi : ServisTemeli
{
    public UretimAsamaServisi(FirmaDb db, Oturum o) : base(db, o) { }

    public static readonly string[] VarsayilanSablon =
        { "Kesim", "İmalat", "Montaj", "Boya / yüzey", "Kalite kontrol", "Paketleme" };

    public string[] Sablon
    {
        get
        {
            var s = Db.AyarAl("atolye_asamalar", "");
            // An empty or missing setting falls back to the default list. Otherwise entries are
            // trimmed and blank lines dropped, so "Kesim\n\n Boya " gives ["Kesim", "Boya"].
            return s is { Length: > 0 } ? s.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : VarsayilanSablon;
        }
    }

    public void SablonYaz(IEnumerable<string> l)
    {
        O.GenelYaz("ayar.yonet");
        // Names go through Temiz with limit 60 before blanks and duplicates are removed, keeping
        // first occurrences, and at most 20 are kept.
        var items = l.Select(x => Temiz(x, 60)).Where(x => x != "").Distinct().Take(20).ToList();
        if (items.Count == 0) throw Hata("En az bir aşama yazın.");
        Db.AyarYaz("atolye_asamalar", string.Join('\n', items));
    }

    public List<IsEmriAsama> Asamalar(int isEmriId)
    {
        O.Gor("atolye", "atolye.gor");
        return Db.IsEmriAsamalari.AsNoTracking().Where(x => x.IsEmriId == isEmriId).OrderBy(x => x.Sira).ToList();
    }

    public int SablondanEkle(int isEmriId)
    {
        O.Yaz("atolye", "atolye.yaz");
        Bul<IsEmri>(isEmriId, "İş emri");
        // Seeding twice would create duplicate Sira numbers, so it is refused.
        if (Db.IsEmriAsamalari.Any(x => x.IsEmriId == isEmriId)) throw Hata("Bu iş emrinin aşamaları zaten var.");
        var s = Sablon;
        // Sira is the 1-based template position, so the six defaults get Sira 1 to 6.
        for (var i = 0; i < s.Length; i++)
            Db.IsEmriAsamalari.Add(new IsEmriAsama { IsEmriId = isEmriId, Ad = s[i], Sira = i + 1 });
        Db.SaveChanges();
        return s.Length;
    }

    /// <summary>Aşama ilerlet: Bekliyor / Surdu / Bitti. Sıralama denetlenir; tüm aşamalar bitince iş emri Kontrolde'ye.</summary>
    public void Ilerle(int asamaId, AsamaDurumu yeni, string sorumlu = "")
    {
        O.Yaz("atolye", "atolye.yaz");
        Db.Islem(() =>
        {
            var a = Bul<IsEmriAsama>(asamaId, "Aşama");
            // Only finishing is gated: any earlier-Sira stage not yet Bitti blocks it. Starting or
            // resetting a stage is not checked.
            if (yeni == AsamaDurumu.Bitti && Db.IsEmriAsamalari.Any(x => x.IsEmriId == a.IsEmriId && x.Sira < a.Sira && x.Durum != AsamaDurumu.Bitti))
                throw Hata("Önceki aşamalar bitmeden bu aşama bitirilemez.");
            if (yeni == AsamaDurumu.Surdu && a.Durum == AsamaDurumu.Bekliyor) a.Baslangic = Simdi;
            if (yeni == AsamaDurumu.Bitti) { a.Baslangic ??= Simdi; a.Bitis = Simdi; }
            if (yeni == AsamaDurumu.Bekliyor) { a.Baslangic = null; a.Bitis = null; }
            a.Durum = yeni;
            if (sorumlu != "") a.Sorumlu = Temiz(sorumlu, 120);
            // This save comes first so the database query at the All check sees this stage's new
            // status.
            Db.SaveChanges();
            var iey = Bul<IsEmri>(a.IsEmriId, "İş emri");
            if (iey.Durum is IsEmriDurumu.Bekliyor or IsEmriDurumu.Planlandi && yeni != AsamaDurumu.Bekliyor) iey.Durum = IsEmriDurumu.Uretimde;
            // Kontrolde is reached only from Uretimde, including a status just set above, once
            // every stage of the order is Bitti.
            if (iey.Durum == IsEmriDurumu.Uretimde && Db.IsEmriAsamalari.Where(x => x.IsEmriId == iey.Id).All(x => x.Durum == AsamaDurumu.Bitti))
                iey.Durum = IsEmriDurumu.Kontrolde;
            Db.SaveChanges();
        });
    }
}
