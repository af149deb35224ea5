/*
 * Builds a management consolidation report for a group of companies. Oku reads one company's final
 * documents for the period at the average rate and its account balances at the closing rate. It
 * also tags the amounts whose account maps to a group firm. Hesapla runs Oku for every input, then
 * goes over each ordered pair of companies that read without error. It eliminates intra-group
 * sales against purchases and receivables against payables, and subtracts those eliminations from
 * the summed totals. Any mismatches, and partners outside the run, go into a reconciliation list.
 */
namespace WelvoLia.Core.Servisler;

using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Veri;

public sealed record KonsSonuc(
    List<KonsSirket> Sirketler,
    long ToplamGelir, long ToplamGider, long ElenenGelir, long ElenenGider, long KonsGelir, long KonsGider,
    long ToplamAlacak, long ToplamBorc, long ElenenAlacak, long ElenenBorc, long KonsAlacak, long KonsBorc,
    long KonsolidasyonFarki, List<KonsFark> Mutabakat, string Not);

/// <summary>
/// Grup içi konsolidasyon. Grup üyeliği GrupSirketi kayıtlarından okunur.
///
/// Şirketler arası iki kalem elenir:
/// - Satış ↔ alış (A şirketinin B'ye satışı, B şirketinin A'dan alışı)
/// - Alacak ↔ borç (A'nın B'den alacağı, B'nin A'ya borcu)
///
/// İki taraf tutmazsa fark mutabakat listesine yazılır.
/// </summary>
public static class Konsolidasyon
{
    public const string NotMetni = "Yönetim raporu: şirketler arası işlemler elenmiştir, tutarlar raporlama para birimine çevrilmiştir. Yasal (TFRS / VUK) konsolide mali tablo değildir; bağımsız denetimden geçmemiştir.";

    /// <summary>
    /// Rounds half away from zero after scaling the minor-unit amount: 151 at rate 0.5 gives 75.5,
    /// which becomes 76, and -151 gives -76.
    /// </summary>
    private static long Cevir(long kurus, decimal kur) =>
        (long)Math.Round(kurus * kur, MidpointRounding.AwayFromZero);

    /// <summary>Tek şirketin konsolidasyona girecek özeti (yalnızca okur).</summary>
    public static KonsSirket Oku(KonsGirdi g, DateOnly bas, DateOnly bit)
    {
        var bos = new Dictionary<string, long>();
        // If any of the three checks fails, the company comes back with zero totals and a
        // non-empty message, and Hesapla leaves it out of all sums.
        if (!g.O.ModulAcik("muhasebe") || !g.O.Var("muhasebe.gor") || !g.O.Var("kurumsal.konsolide"))
            return new KonsSirket(g.FirmaId, g.Ad, g.ParaBirimi, 0, 0, 0, 0, bos, bos, bos, bos, "Bu şirkette konsolidasyon için yetkiniz yok.");
        // A zero or negative rate would wipe out or flip the sign of every converted amount, so
        // either rate being missing stops the read.
        if (g.OrtalamaKur <= 0 || g.KapanisKur <= 0)
            return new KonsSirket(g.FirmaId, g.Ad, g.ParaBirimi, 0, 0, 0, 0, bos, bos, bos, bos, "Çeviri kuru girilmemiş.");

        var db = g.Db;
        // Maps an account id to the group firm it stands for; ToDictionary throws if one account
        // id appears twice.
        var grup = db.GrupSirketleri.AsNoTracking().ToList().ToDictionary(x => x.CariId, x => x.GrupFirmaId);

        // Yalnız dönem içindeki kesin belgeler, ortalama kurla çevrilir.
        var belgeler = db.Belgeler.AsNoTracking().Where(b => b.Durum == BelgeDurumu.Kesin && b.Tarih >= bas && b.Tarih <= bit)
            .Select(b => new { b.Tur, b.MatrahKurus, b.CariId }).ToList();
        long gelir = 0, gider = 0;
        var icSatis = new Dictionary<string, long>();
        var icAlis = new Dictionary<string, long>();
        foreach (var b in belgeler)
        {
            var karsilik = Cevir(b.MatrahKurus, g.OrtalamaKur);
            // Every document counts toward revenue or expense, whoever the counterparty is, so
            // group amounts sit inside these totals until Hesapla removes them.
            if (MuhasebeServisi.Giris(b.Tur)) gelir += karsilik; else gider += karsilik;
            // Documents with no account, or with an account that is not in the group, affect only
            // the totals.
            if (b.CariId is not { } cid || !grup.TryGetValue(cid, out var karsiFirma)) continue;
            var hedef = MuhasebeServisi.Giris(b.Tur) ? icSatis : icAlis;
            // Sums per counterparty firm, so sales of 100 and 40 to the same firm give 140.
            hedef[karsiFirma] = hedef.GetValueOrDefault(karsiFirma) + karsilik;
        }

        long alacak = 0, borc = 0;
        var icAlacak = new Dictionary<string, long>();
        var icBorc = new Dictionary<string, long>();
        var muh = new MuhasebeServisi(db, g.O);
        foreach (var cid in db.Cariler.AsNoTracking().Select(x => x.Id).ToList())
        {
            // Cari bakiyeleri kapanış kuruyla çevrilir.
            var tl = Cevir(muh.CariBakiye(cid), g.KapanisKur);
            // A positive balance is a receivable; a negative one is added to payables as a
            // positive number, so -250 adds 250.
            if (tl > 0) alacak += tl; else borc += -tl;
            if (tl != 0 && grup.TryGetValue(cid, out var karsiFirma))
            {
                if (tl > 0) icAlacak[karsiFirma] = icAlacak.GetValueOrDefault(karsiFirma) + tl;
                else icBorc[karsiFirma] = icBorc.GetValueOrDefault(karsiFirma) - tl;
            }
        }
        return new KonsSirket(g.FirmaId, g.Ad, g.ParaBirimi, gelir, gider, alacak, borc, icSatis, icAlis, icAlacak, icBorc, "");
    }

    /// <summary>
    /// Eleme: konsolidasyona giren şirketler arasındaki iç işlemler elenir;
    /// iki taraf tutmazsa fark mutabakatta gösterilir. Karşı şirket
    /// konsolidasyonda yoksa kalem olduğu gibi kalır ve mutabakatta
    /// "konsolidasyon dışı" diye gösterilir.
    /// </summary>
    public static KonsSonuc Hesapla(IReadOnlyList<KonsGirdi> girdiler, DateOnly bas, DateOnly bit)
    {
        var sirketler = girdiler.Select(g => Oku(g, bas, bit)).ToList();
        // An empty error text marks a good read; failed companies still appear in the result's
        // company list.
        var ok = sirketler.Where(x => x.Hata == "").ToList();
        var idler = ok.Select(x => x.FirmaId).ToHashSet();

        var mut = new List<KonsFark>();
        long elGelir = 0, elGider = 0, elAlacak = 0, elBorc = 0;
        // Ordered pairs mean A against B and B against A are each checked once, from the seller's
        // or creditor's side.
        foreach (var a in ok)
            foreach (var b in ok.Where(x => x.FirmaId != a.FirmaId))
            {
                // A'nın B'ye satışı ↔ B'nin A'dan alışı
                var satisA = a.IcSatis.GetValueOrDefault(b.FirmaId);
                var satisAlisB = b.IcAlis.GetValueOrDefault(a.FirmaId);
                if (satisA != 0 || satisAlisB != 0)
                {
                    // Both sides are eliminated even when they differ: if A sold 1000 and B booked
                    // 900, revenue drops by 1000, expense by 900, and the 100 gap is listed.
                    elGelir += satisA; elGider += satisAlisB;
                    if (satisA != satisAlisB)
                        mut.Add(new KonsFark(a.Ad, b.Ad, "Satış ↔ alış", satisA, satisAlisB, satisA - satisAlisB));
                }
                var alacakA = a.IcAlacak.GetValueOrDefault(b.FirmaId);
                var borcB = b.IcBorc.GetValueOrDefault(a.FirmaId);
                if (alacakA != 0 || borcB != 0)
                {
                    elAlacak += alacakA; elBorc += borcB;
                    if (alacakA != borcB)
                        mut.Add(new KonsFark(a.Ad, b.Ad, "Alacak ↔ borç", alacakA, borcB, alacakA - borcB));
                }
            }

        // konsolidasyon dışı şirketle işlem — olduğu gibi kalır, raporlanır
        foreach (var a in ok)
            foreach (var f in a.IcSatis.Keys.Concat(a.IcAlis.Keys).Distinct().Where(f => !idler.Contains(f)))
                mut.Add(new KonsFark(a.Ad, f, "Konsolidasyon dışı grup şirketiyle işlem (elenmedi)", a.IcSatis.GetValueOrDefault(f), a.IcAlis.GetValueOrDefault(f), 0));

        var toGelir = ok.Sum(x => x.Gelir); var toGider = ok.Sum(x => x.Gider);
        var toAlacak = ok.Sum(x => x.Alacak); var toBorc = ok.Sum(x => x.Borc);
        // The sum of all elimination gaps; in the example above it is 100, and gaps in opposite
        // directions can cancel each other.
        var konsFark = (elGelir - elGider) + (elAlacak - elBorc);
        // Consolidated figures are totals minus eliminations, counting only companies that read
        // successfully.
        return new KonsSonuc(sirketler, toGelir, toGider, elGelir, elGider, toGelir - elGelir, toGider - elGider,
            toAlacak, toBorc, elAlacak, elBorc, toAlacak - elAlacak, toBorc - elBorc, konsFark, mut, NotMetni);
    }
}
