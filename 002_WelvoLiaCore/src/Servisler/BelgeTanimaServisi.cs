/*
 * Turns the fields read from an invoice or receipt into a draft purchase document. TaslakAc checks
 * permission and input, then resolves the account. Unless the caller has confirmed, it blocks
 * likely duplicates found by Benzerler. It then splits the total into net amounts per KDV rate,
 * either through Parcala or by back-calculating from a single rate. Finally it saves the document
 * through MuhasebeServisi.BelgeKaydet, writes audit entries and calls SaveChanges. CariBul lets
 * the caller find the account from a tax number first.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Belgeden (fatura/fiş) okunan alanları taslak alış belgesine çevirir; kayıt her zaman
/// kullanıcı onayıyla taslak olarak açılır.
/// </summary>
public sealed class BelgeTanimaServisi : ServisTemeli
{
    /// <summary>
    /// Belgedeki KDV dökümünü (oran, KDV tutarı) matrah kalemlerine çevirir. Her oranın matrahı
    /// KDV × 100 / oran olarak kuruşa yuvarlanır. Belge toplamıyla fark tolerans içindeyse
    /// en büyük matraha eklenir; toleransı aşan fazlalık KDV'siz ayrı bir kalem olur.
    /// </summary>
    public static List<(int oran, long kdvKurus)> Parcala(long toplamKurus, IReadOnlyList<(int oran, long tutar)> dokum)
    {
        // Rate 0 is not accepted in a breakdown, so a zero-rate share can only arise from the
        // excess line added below.
        if (dokum.Any(x => x.oran is not (1 or 8 or 10 or 18 or 20) || x.tutar <= 0))
            throw new IsKuraliHatasi("KDV dökümünde geçersiz oran ya da tutar var.");
        if (dokum.Select(x => x.oran).Distinct().Count() != dokum.Count)
            throw new IsKuraliHatasi("KDV dökümünde aynı oran iki kez var.");

        // Example: total 12000, breakdown [(20, 1800), (10, 100)] gives net amounts 9000 and 1000.
        // The difference is 12000 − 10000 − 1900 = 100, and the tolerance is max(100, 120) = 120.
        // So the 9000 line becomes 9100.
        var sonuc = dokum.Select(x => (x.oran, (long)Math.Round(x.tutar * 100m / x.oran, MidpointRounding.AwayFromZero))).ToList();
        var fark = toplamKurus - sonuc.Sum(x => x.Item2) - dokum.Sum(x => x.tutar);
        // The tolerance is 1% of the total, but never less than 100 kuruş.
        long tolerans = Math.Max(100, toplamKurus / 100);
        if (fark < -tolerans) throw new IsKuraliHatasi("KDV dökümü belge toplamını aşıyor; oranları ve tutarları kontrol edin.");
        // An excess beyond the tolerance is kept as its own line with rate 0, so the sum of the
        // lines plus their KDV still equals the total.
        if (fark > tolerans) sonuc.Add((0, fark));
        else if (fark != 0)
        {
            // On equal net amounts, the first largest line receives the difference.
            int idx = sonuc.FindIndex(x => x.Item2 == sonuc.Max(y => y.Item2));
            sonuc[idx] = (sonuc[idx].oran, sonuc[idx].Item2 + fark);
        }
        return sonuc;
    }

    public BelgeTanimaServisi(FirmaDb db, Oturum o) : base(db, o) { }

    public sealed record Girdi(int CariId, DateOnly Tarih, string BelgeNo, long ToplamKurus, int KdvOran, string Aciklama, string Ettn, string DosyaAd,
        IReadOnlyList<(int oran, long tutar)>? KdvDokum = null);

    public Cari? CariBul(string vkn)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // Only digits are compared, so spaces or punctuation in either tax number do not prevent a
        // match. Any input that is not 10 or 11 digits returns null.
        string d = new((vkn ?? "").Where(char.IsDigit).ToArray());
        if (d.Length is not (10 or 11)) return null;
        // All accounts are loaded into memory because the digit-only normalisation cannot run in
        // the database query. The first match wins.
        return Db.Cariler.AsNoTracking().ToList().FirstOrDefault(c => new string(c.VergiNo.Where(char.IsDigit).ToArray()) == d);
    }

    public List<Belge> Benzerler(int cariId, string belgeNo, DateOnly tarih, long toplamKurus, string ettn)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // The database filter narrows the search to live purchase and expense documents of this
        // account. The in-memory filter then accepts any one of three matches: the same document
        // number, the ETTN found in the description (TaslakAc writes it there), or the same date
        // with a total within 1 kuruş.
        return Db.Belgeler.AsNoTracking()
            .Where(b => b.Durum != BelgeDurumu.Iptal
                        && (b.Tur == BelgeTuru.Alis || b.Tur == BelgeTuru.Gider)
                        && b.CariId == cariId)
            .ToList()
            .Where(b => (belgeNo != "" && string.Equals(b.BelgeNo, belgeNo, StringComparison.OrdinalIgnoreCase))
                        || (ettn != "" && b.Aciklama.Contains(ettn, StringComparison.OrdinalIgnoreCase))
                        || (b.Tarih == tarih && Math.Abs(b.GenelKurus - toplamKurus) <= 1))
            .ToList();
    }

    /// <summary>
    /// Belgeyi taslak alış olarak işler. <paramref name="mukerrerOnaylandi"/> yalnızca, kullanıcı
    /// mükerrer uyarısını bilerek aştığında true verilir.
    /// </summary>
    public Belge TaslakAc(Girdi g, bool mukerrerOnaylandi = false)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        if (g.ToplamKurus <= 0) throw Hata("Toplam tutarı girin.");
        // A breakdown with a single rate is ignored, and KdvOran is used instead.
        bool dokumlu = g.KdvDokum is { Count: >= 2 };
        if (!dokumlu && g.KdvOran is not (0 or 1 or 8 or 10 or 18 or 20)) throw Hata("KDV oranı 0, 1, 8, 10, 18 ya da 20 olmalı.");
        if (g.Tarih > Bugun.AddDays(1)) throw Hata("Belge tarihi ileri bir gün olamaz.");
        var cari = Bul<Cari>(g.CariId, "Cari");
        string belgeNo = Temiz(g.BelgeNo, 40);
        string ettn = Temiz(g.Ettn, 40);
        if (!mukerrerOnaylandi)
        {
            // The cleaned number and ETTN are passed, so they compare like the values stored by
            // earlier calls.
            var m = Benzerler(cari.Id, belgeNo, g.Tarih, g.ToplamKurus, ettn);
            if (m is { Count: > 0 })
                throw Hata("Bu belge daha önce girilmiş olabilir: "
                    + string.Join(", ", m.Take(3).Select(x => $"{x.No} ({Ortak.Tarih.Yaz(x.Tarih)}, {Para.Yaz(x.GenelKurus)})")) + ". Yine de oluşturmak için onay verin.");
        }

        // Single rate: net = total / (1 + rate/100). For example, 11800 at 20% gives 9833.33,
        // which rounds to 9833. Each line has quantity 1 with the net amount as unit price.
        var parcalar = dokumlu ? Parcala(g.ToplamKurus, g.KdvDokum!)
            : new List<(int oran, long kdvKurus)>
            {
                (g.KdvOran, (long)Math.Round(g.ToplamKurus / (1m + g.KdvOran / 100m), MidpointRounding.AwayFromZero))
            };
        string acik = Temiz(g.Aciklama == "" ? "Fiş / fatura toplamı" : g.Aciklama, 180);
        var b = new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
        {
            Tur = BelgeTuru.Alis, CariId = cari.Id, Tarih = g.Tarih, BelgeNo = belgeNo,
            Aciklama = Temiz("Belgeden okundu: " + g.DosyaAd
                + (ettn != "" ? " · ETTN " + ettn : "")
                + (g.Aciklama != "" ? " · " + g.Aciklama : ""), 500),
            Kalemler = parcalar.Select(p => new BelgeKalem
            {
                Aciklama = parcalar.Count > 1 ? $"{acik} (KDV %{p.oran})" : acik,
                Miktar = 1, Birim = "adet", BirimFiyatKurus = p.kdvKurus, KdvOran = p.oran
            }).ToList()
        }, true);
        // A rounding gap above 1 kuruş does not stop the save; it is only recorded as a separate
        // audit entry.
        if (Math.Abs(b.GenelKurus - g.ToplamKurus) > 1)
            Db.Kaydet("belge.tanima.fark", "Belge", b.No,
                $"Hesaplanan {Para.Yaz(b.GenelKurus)}, okunan {Para.Yaz(g.ToplamKurus)}");
        Db.Kaydet("belge.tanima", "Belge", b.No,
            $"{cari.Ad} · {Ortak.Tarih.Yaz(g.Tarih)} · {Para.Yaz(g.ToplamKurus)} · {g.DosyaAd} (kullanıcı onayıyla taslak)"
            + (mukerrerOnaylandi ? " · mükerrer uyarısı onaylandı" : ""));
        // Persists the audit entries written just above.
        Db.SaveChanges();
        return b;
    }
}
