/*
 * Builds the dashboard summary from the company database for the current session. Each of the
 * three public methods is independent and is gated by the module-and-permission check, returning
 * an empty list when access is missing. Yaklasanlar merges upcoming accounting due dates, tenders
 * and machine maintenance into one sorted list. Santiyeler and HaftalikGider read only final
 * documents, and the MuhasebeServisi.Giris filter runs in memory after loading. All queries are
 * read-only with no change tracking.
 */
using WelvoLia.Core;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Ana panelin özet verisi: yaklaşan vade/ihale/bakım, aktif şantiye durumu ve haftalık gider.
/// Modül kapalı ya da yetki yoksa boş liste döner.</summary>
public sealed class AnaSayfaServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// A section is shown only when its module is enabled and the user also holds its view
    /// permission.
    /// </summary>
    private bool Acik(string modul, string yetki) => O.ModulAcik(modul) && O.Var(yetki);

    public List<YaklasanIs> Yaklasanlar(int gun = 14, int enCok = 8)
    {
        // The window is inclusive at both ends, so with the default 14 both today and the
        // fourteenth day ahead are included.
        var son = Bugun.AddDays(gun);
        var liste = new List<YaklasanIs>();
        if (Acik("muhasebe", "muhasebe.gor"))
        {
            var acik = new MuhasebeServisi(Db, O).AcikBelgeler()
                              .Where(x => x.Belge.Vade is { } v && v >= Bugun && v <= son).ToList();
            // Fetches names in one query, only for the account ids of the already filtered
            // documents.
            var cariler = Db.Cariler.AsNoTracking().Where(c => acik.Select(x => x.Belge.CariId).Contains(c.Id))
                            .ToDictionary(c => c.Id, c => c.Ad);
            // Receivables carry a positive amount and payables a negative one. The label falls
            // back to the document number when there is no matching account, including a null
            // CariId.
            liste.AddRange(acik.Select(x => new YaklasanIs(x.Belge.Vade!.Value,
                (x.Alacak ? "Tahsilat: " : "Ödeme: ") + (cariler.TryGetValue(x.Belge.CariId ?? 0, out var ca) ? ca : x.Belge.No),
                x.Belge.No, x.Alacak ? x.Kalan : -x.Kalan, "muhasebe/vade", x.Belge.Id)));
        }
        if (Acik("ihale", "ihale.gor"))
            liste.AddRange(Db.Ihaleler.AsNoTracking()
                .Where(x => x.IhaleTarihi != null && x.IhaleTarihi >= Bugun && x.IhaleTarihi <= son
                    && (x.Durum == IhaleDurumu.Hazirlik || x.Durum == IhaleDurumu.TeklifHazir))
                .Select(x => new { x.Id, x.No, x.Ad, x.IhaleTarihi }).ToList()
                .Select(x => new YaklasanIs(x.IhaleTarihi!.Value, "İhale: " + x.Ad, x.No, null, "ihale/liste", x.Id)));
        if (Acik("makine", "makine.gor"))
            liste.AddRange(Db.Makineler.AsNoTracking()
                .Where(x => x.Aktif && x.SonrakiBakim != null && x.SonrakiBakim >= Bugun && x.SonrakiBakim <= son)
                .Select(x => new { x.Id, x.EnvanterNo, x.Ad, x.SonrakiBakim }).ToList()
                .Select(x => new YaklasanIs(x.SonrakiBakim!.Value, "Bakım: " + x.Ad, x.EnvanterNo, null, "makine/bakim", x.Id)));
        // Earliest date first; on the same date, the larger absolute amount comes first, and items
        // without an amount count as 0.
        return liste.OrderBy(x => x.Tarih).ThenByDescending(x => Math.Abs(x.Kurus ?? 0)).Take(enCok).ToList();
    }

    /// <summary>İlerleme = geçen süre oranı (plan tarihine göre); maliyet = giderler / sözleşme bedeli.
    /// Sahadaki personel = bugün çalışma parçası olan farklı personel sayısı.</summary>
    public List<AnaSayfaSantiye> Santiyeler(int enCok = 6)
    {
        if (!Acik("santiye", "santiye.gor")) return [];
        var aktif = Db.Santiyeler.AsNoTracking().Where(x => x.Durum == SantiyeDurumu.Aktif).OrderBy(x => x.Ad).Take(enCok).ToList();
        if (aktif.Count == 0) return [];
        var idler = aktif.Select(x => x.Id).ToList();
        // If the personnel module is closed, every site gets 0 and is shown as having no one on
        // site. A person with several work pieces at one site counts once.
        var sahada = !O.ModulAcik("personel") ? new Dictionary<int, int>()
            : Db.CalismaParcalari.AsNoTracking().Where(x => x.Tarih == Bugun && x.SantiyeId != null && idler.Contains(x.SantiyeId!.Value))
                .Select(x => new { S = x.SantiyeId!.Value, x.PersonelId }).ToList()
                .GroupBy(x => x.S).ToDictionary(g => g.Key, g => g.Select(x => x.PersonelId).Distinct().Count());
        // A null map, unlike an empty one, makes the cost ratio null for every site.
        var maliyet = !O.ModulAcik("muhasebe") || !O.Var("muhasebe.gor") ? null
            : Db.Belgeler.AsNoTracking().Where(b => b.Durum == BelgeDurumu.Kesin && b.SantiyeId != null && idler.Contains(b.SantiyeId!.Value))
                .Select(b => new { S = b.SantiyeId!.Value, b.Tur, b.MatrahKurus }).ToList()
                .Where(b => !MuhasebeServisi.Giris(b.Tur))
                .GroupBy(b => b.S).ToDictionary(g => g.Key, g => g.Sum(x => x.MatrahKurus));
        return aktif.Select(s =>
        {
            // Start day 0, planned end day 200, today day 50 gives 25. Before the start it clamps
            // to 0, and after the end to 100.
            int? ilerleme = s.Baslangic is { } b && s.PlanlananBitis is { } e && e > b
                ? Math.Clamp((int)Math.Round((Bugun.DayNumber - b.DayNumber) * 100.0 / (e.DayNumber - b.DayNumber)), 0, 100) : null;
            // Not clamped: costs of 1,500,000 kuruş on a 1,000,000 contract give 150. A site with
            // no costs gives 0.
            int? maliyetOran = maliyet != null && s.SozlesmeKurus > 0
                ? (int)Math.Round(maliyet.GetValueOrDefault(s.Id) * 100.0 / s.SozlesmeKurus) : null;
            int sa = sahada.GetValueOrDefault(s.Id);
            return new AnaSayfaSantiye(s.Id, s.Ad, s.Kod, ilerleme, maliyetOran, sa, sa > 0, s.PlanlananBitis);
        }).ToList();
    }

    /// <summary>Son N haftanın kesinleşmiş gider özeti (Pazartesi başlangıçlı hafta, giriş türleri hariç).</summary>
    public List<(DateOnly Hafta, long TutarKurus)> HaftalikGider(int hafta = 12)
    {
        if (!Acik("muhasebe", "muhasebe.gor") || hafta < 1) return [];
        // Steps back to Monday. Sunday (0) goes back 6 days, and Wednesday (3) goes back (3+6)%7 =
        // 2.
        var pzt = Bugun.AddDays(-(((int)Bugun.DayOfWeek + 6) % 7));
        var bas = pzt.AddDays(-7 * (hafta - 1));
        var kayit = Db.Belgeler.AsNoTracking().Where(b => b.Durum == BelgeDurumu.Kesin && b.Tarih >= bas && b.Tarih <= Bugun)
            .Select(b => new { b.Tur, b.Tarih, b.MatrahKurus }).ToList().Where(x => !MuhasebeServisi.Giris(x.Tur)).ToList();
        // Buckets are created up front, so weeks without documents still appear with 0.
        var kovalar = Enumerable.Range(0, hafta).Select(i => (Hafta: bas.AddDays(7 * i), TutarKurus: 0L)).ToList();
        foreach (var x in kayit)
        {
            // With bas on a Monday, a date 13 days later falls in bucket 1.
            int i = (x.Tarih.DayNumber - bas.DayNumber) / 7;
            if (i >= 0 && i < hafta) kovalar[i] = (kovalar[i].Hafta, kovalar[i].TutarKurus + x.MatrahKurus);
        }
        return kovalar;
    }
}
