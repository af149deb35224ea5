/*
 * Turns stored documents, movements and accounts into financial analyses: per-cari payment
 * behaviour, a collection priority score, warning lists, purchase price history, a shared-cost
 * split across sites, health ratios, a month-end checklist, a profit scenario, and bank statement
 * reading and matching. Every instance method reaches O.Gor, either directly or through
 * OdemeDavranislari. Queries use AsNoTracking, and no method here saves changes.
 * TahsilatOncelikleri builds on OdemeDavranislari, and KapanisKontrolu builds on Uyarilar. Open
 * balances and account balances come from MuhasebeServisi through M. Amounts are long kuruş
 * values. EkstreOku is static, and its rows are the input BankaEslestir expects.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

// finans zekası: davranış, tahmin, öncelik, sağlık. Hepsi mevcut kayıtlardan türetilir:
// "motor" katmanının arkasında veri birikiyor; bunlar onu işe dönüştürür.

public sealed class FinansIzlemServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Each access constructs a fresh MuhasebeServisi over the same Db and O, so every M call
    /// inside a method gets its own instance.
    /// </summary>
    private MuhasebeServisi M => new(Db, O);

    #region Cari ödeme davranışı

    /// <summary>Kapanmış alacak belgelerinden cari ödeme alışkanlığı: kaç gün gecikme, gerçek vadede
    /// ya da önce ödeyenlerin oranı. Eşleme tahsilat hareketindeki belge bağlantısıyla.</summary>
    public List<OdemeDavranisi> OdemeDavranislari()
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var bugun = Bugun;
        // Cari id to name lookup; a missing id later yields an empty name.
        var ad = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Only final sales and income documents with a cari are loaded. A cari with none of these
        // never appears in the result, even if it has overdue open receivables.
        var belgeler = Db.Belgeler.AsNoTracking()
            .Where(x => x.Durum == BelgeDurumu.Kesin && x.CariId != null
                        && (x.Tur == BelgeTuru.Satis || x.Tur == BelgeTuru.Gelir)).ToList();
        // Non-cancelled collection movements grouped by linked document id; the grouping runs in
        // memory after ToList. A document absent from this map is skipped in the loop below.
        var henuz = Db.Hareketler.AsNoTracking()
            .Where(x => !x.Iptal && x.BelgeId != null && x.Tur == HareketTuru.Tahsilat)
            .ToList().GroupBy(x => x.BelgeId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Open receivables that have a cari; used only for the overdue total of each cari.
        var acik = M.AcikBelgeler().Where(x => x.Alacak && x.Belge.CariId != null).ToList();

        var liste = new List<OdemeDavranisi>();
        foreach (var g in belgeler.GroupBy(x => x.CariId!.Value))
        {
            // topAg sums delay days times amount, topAgirlik sums collected amounts, and
            // tamamenGec sums the amounts collected with zero delay.
            decimal topAg = 0, topAgirlik = 0, tamamenGec = 0;
            var kapanan = 0;
            foreach (var b in g)
            {
                if (!henuz.TryGetValue(b.Id, out var h)) continue;
                var vade = b.Vade ?? b.Tarih;
                // A document counts only when its collections reach GenelKurus. Partly collected
                // documents add nothing to the averages or to kapanan.
                if (h.Sum(x => x.TutarKurus) < b.GenelKurus) continue;     // kapanmamış — dışarıda
                kapanan++;
                foreach (var x in h)
                {
                    // Early payments clamp to 0 days. Example: due day 10, with 60,000 collected
                    // on day 10 and 40,000 on day 25, gives delays 0 and 15. So topAg = 600,000,
                    // topAgirlik = 100,000, the average is 6.0 days and the on-time share is 60%.
                    var gec = Math.Max(0, x.Tarih.DayNumber - vade.DayNumber);
                    topAg += gec * x.TutarKurus;
                    topAgirlik += x.TutarKurus;
                    if (gec == 0) tamamenGec += x.TutarKurus;
                }
            }
            // Overdue means the due date, or the document date when Vade is null, is strictly
            // before today; Kalan is summed as long.
            var acikBorc = acik.Where(a => a.Belge.CariId == g.Key
                                           && (a.Belge.Vade ?? a.Belge.Tarih) < bugun)
                .Sum(a => (long)a.Kalan);
            // A cari with no closed document and nothing overdue is left out.
            if (kapanan == 0 && acikBorc == 0) continue;

            // Both figures fall back to 0 when nothing was collected, which avoids dividing by
            // zero.
            var ag = topAgirlik > 0 ? Math.Round(topAg / topAgirlik, 1) : 0m;
            var aralik = topAgirlik > 0 ? Math.Round(tamamenGec * 100 / topAgirlik, 0) : 0m;
            // The under-3 check comes first, so a cari with two closed documents gets the low-data
            // text whatever its average.
            var deg = kapanan < 3 ? "Az veri (3'ten az kapanan belge); değerlendirme güvenilir değil."
                : ag > 30 ? "Genelde 30 günden fazla geç ödüyor."
                : ag > 7 ? "Genelde birkaç hafta geç ödüyor."
                : "Genelde zamanında ödüyor.";
            liste.Add(new OdemeDavranisi(g.Key, ad.GetValueOrDefault(g.Key, ""), kapanan, ag,
                aralik, acikBorc, deg));
        }
        // Caris with the largest overdue balance come first; ties are ordered by average delay.
        return [.. liste.OrderByDescending(x => x.AcikGecikmis).ThenByDescending(x => x.OrtalamaGecikmeGun)];
    }

    #endregion

    #region Tahsilat önceliği

    /// <summary>Açık alacaklar puanla sıralansın diye: tutar + gecikme. Birbirini engelleyen iki üç iş
    /// olduğunda hangisinden başlanacak sorusuna somut cevap.</summary>
    public List<TahsilatOnceligi> TahsilatOncelikleri()
    {
        var bugun = Bugun;
        // Calling OdemeDavranislari also runs its O.Gor check; this method makes no O.Gor call of
        // its own.
        var dav = OdemeDavranislari().ToDictionary(x => x.CariId);
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        return [.. M.AcikBelgeler().Where(x => x.Alacak).Select(x =>
        {
            var vade = x.Belge.Vade ?? x.Belge.Tarih;
            // Days overdue; 0 for documents not yet due.
            var gec = Math.Max(0, bugun.DayNumber - vade.DayNumber);

            // Genelde geç ödeyen carinin alacağı öne çekilir.
            var carpan = x.Belge.CariId is int ci && dav.TryGetValue(ci, out var d)
                && d.KapananBelge >= 3 && d.OrtalamaGecikmeGun > 15 ? 1.5m : 1m;
            // Score = Kalan / 100,000 × (1 + days overdue / 30) × multiplier. The multiplier is
            // 1.5 only for caris with at least 3 closed documents and an average delay over 15
            // days. Example: Kalan 5,000,000 and 45 days overdue gives 50 × 2.5 = 125, and with
            // the multiplier 187.5.
            var puan = Math.Round((decimal)x.Kalan / 100_000 * (1 + gec / 30m) * carpan, 1);
            // For a document not yet due, this shows the days remaining until the due date.
            var gr = gec > 0 ? $"{gec} gün gecikmiş" : $"vadeye {vade.DayNumber - bugun.DayNumber} gün var";
            if (carpan > 1) gr += " · cari genelde geç ödüyor";
            return new TahsilatOnceligi(x.Belge.Id, x.Belge.No,
                x.Belge.CariId is int ci2 ? cari.GetValueOrDefault(ci2, "") : "",
                x.Kalan, gec, puan, gr);
        }).OrderByDescending(x => x.Puan)];
    }

    #endregion

    #region Denetim — uyarılar

    /// <summary>Veri bozulmaz; yalnızca dikkat çeker. "Bu neden böyle?" diye aranmaz artık.</summary>
    public List<FinansUyari> Uyarilar()
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var u = new List<FinansUyari>();
        // Cari names for the warning titles; each warning carries the id of the record it points
        // at.
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);

        // 1) 3 gün içinde, aynı carinin aynı tutarı — aynı işi iki kez yazmış olma ihtimali.
        var hareketler = Db.Hareketler.AsNoTracking()
            .Where(x => !x.Iptal && x.CariId != null && x.Tur != HareketTuru.Virman).OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList();
        // LINQ GroupBy keeps source order inside each group, so each group stays sorted by date
        // and then Id.
        foreach (var g in hareketler.GroupBy(x => new { x.CariId, x.Tur, x.TutarKurus }))
        {
            var liste = g.ToList();
            for (var i = 1; i < liste.Count; i++)
            {
                // Only neighbouring entries are compared. Three equal entries two days apart give
                // two warnings, each pointing at the later entry.
                if (liste[i].Tarih.DayNumber - liste[i - 1].Tarih.DayNumber > 3) continue;
                // Any movement type other than Odeme is labelled as a collection in the title.
                u.Add(new FinansUyari("cift", $"Olası çift {(liste[i].Tur == HareketTuru.Odeme ? "ödeme" : "tahsilat")}: " + cari.GetValueOrDefault(liste[i].CariId!.Value),
                    $"{liste[i - 1].No} ve {liste[i].No} — {Para.Yaz(liste[i].TutarKurus)}, {Tarih.Yaz(liste[i - 1].Tarih)} / {Tarih.Yaz(liste[i].Tarih)}", liste[i].Id));
            }
        }

        // 2) Aynı carinin aynı alış fatura numarası iki kez girilmiş.
        var belgeler = Db.Belgeler.AsNoTracking()
            .Where(x => x.Durum == BelgeDurumu.Kesin && x.Tur == BelgeTuru.Alis && x.BelgeNo != "" && x.CariId != null).ToList();
        // One warning per (cari, invoice number) pair seen more than once. It points at the last
        // document in fetch order, and the query has no ordering.
        foreach (var g in belgeler.GroupBy(x => (x.CariId, x.BelgeNo)).Where(g => g.Count() > 1))
            u.Add(new FinansUyari("cift", "Aynı fatura iki kez girilmiş olabilir: " + cari.GetValueOrDefault(g.Key.CariId!.Value),
                "Fatura no " + g.Key.BelgeNo + ": " + string.Join(", ", g.Select(x => x.No)), g.Last().Id));

        // 3) Tutar, o carinin olağan tutarının 5 katı (ve anlamlı büyüklükte).
        foreach (var g in hareketler.GroupBy(x => new { x.CariId, x.Tur }).Where(g => g.Count() >= 5))
        {
            var ortanca = g.Select(x => x.TutarKurus).OrderBy(x => x).ToList();
            // Element Count/2 of the sorted amounts is the median; for even counts it is the upper
            // middle value.
            var m = ortanca[ortanca.Count / 2];
            // Both limits must hold. Example: amounts 100k, 120k, 130k, 150k, 900k give a median
            // of 130k. 900k is above 650k but not above 1,000,000, so no warning is raised.
            foreach (var x in g.Where(x => x.TutarKurus > m * 5 && x.TutarKurus > 1_000_000))
                u.Add(new FinansUyari("anormal",
                    "Olağan dışı tutar: " + cari.GetValueOrDefault(x.CariId!.Value),
                    $"{x.No} {Para.Yaz(x.TutarKurus)} — bu carinin olağan tutarı ~{Para.Yaz(m)}", x.Id));
        }

        // 4) Mesai dışı kayıt (05:00 öncesi).
        foreach (var x in hareketler.Where(x => x.OlusturmaZamani.Hour < 5 && x.OlusturmaZamani != default).TakeLast(20))
            u.Add(new FinansUyari("anormal", "Mesai dışı kayıt", $"{x.No} {Para.Yaz(x.TutarKurus)} — {x.OlusturmaZamani:dd.MM HH:mm}, giren: {x.Olusturan}", x.Id));

        // Warnings come in check order: duplicate movements, duplicate invoices, unusual amounts,
        // then off-hours entries. Off-hours means creation hour 0–4, ignoring default timestamps,
        // and keeps only the last 20 entries in date order.
        return u;
    }

    #endregion

    #region Ürün fiyat geçmişi

    /// <summary>Alış belgelerindeki birim fiyatlar zaten var — malzeme pahalandı mı sorusu artık sorgu.</summary>
    public List<FiyatNoktasi> FiyatGecmisi(int urunId)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // The join and filter run in the query, and sorting by date happens in memory after
        // ToList. Entries on the same day keep query order. Each point is one purchase line for
        // the product, priced per unit from that line.
        return [.. Db.BelgeKalemleri.AsNoTracking()
            .Join(Db.Belgeler.AsNoTracking(), k => k.BelgeId, b => b.Id, (k, b) => new { k, b })
            .Where(x => x.k.UrunId == urunId && x.b.Tur == BelgeTuru.Alis && x.b.Durum == BelgeDurumu.Kesin)
            .Select(x => new { x.b.Tarih, x.b.CariId, x.k.Miktar, x.k.Birim, x.k.BirimFiyatKurus, x.b.No })
            .ToList().OrderBy(x => x.Tarih)
            .Select(x => new FiyatNoktasi(x.Tarih, x.CariId is int c ? cari.GetValueOrDefault(c, "") : "",
                x.Miktar, x.Birim, x.BirimFiyatKurus, x.No))];
    }

    #endregion

    #region Ortak gider dağıtımı (şantiyeye)

    /// <summary>Dönemde şantiyelere bağlı gelirlere göre dağıtım; gelirde şantiye yoksa eşit paylaşır.
    /// Kuruş kalıntısı en büyük paya yazılır — toplam tam tutar olsun diye.</summary>
    public List<(int SantiyeId, string Santiye, decimal Oran, long Tutar)> OrtakGiderDagit(
        long tutar, DateOnly bas, DateOnly bit, string anahtar = "gelir")
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // Zero or negative amounts are rejected before anything is read.
        if (tutar <= 0) throw Hata("Dağıtılacak tutar sıfırdan büyük olmalı.");
        var sant = Db.Santiyeler.AsNoTracking().Where(x => x.Durum != SantiyeDurumu.Iptal)
            .Select(x => new { x.Id, x.Kod, x.Ad }).ToList();
        if (sant.Count == 0) throw Hata("Dağıtılacak şantiye / proje yok.");

        // Net (Matrah) revenue of final sales and income documents in the inclusive period, summed
        // per site.
        var gelir = Db.Belgeler.AsNoTracking()
            .Where(x => x.Durum == BelgeDurumu.Kesin && x.SantiyeId != null
                        && (x.Tur == BelgeTuru.Satis || x.Tur == BelgeTuru.Gelir)
                        && x.Tarih >= bas && x.Tarih <= bit)
            .Select(x => new { x.SantiyeId, x.MatrahKurus }).ToList()
            .GroupBy(x => x.SantiyeId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.MatrahKurus));
        // Only revenue of non-cancelled sites counts toward the total, so the shares computed from
        // it add up to 1.
        var toplam = gelir.Where(x => sant.Any(s => s.Id == x.Key)).Sum(x => x.Value);
        // Any anahtar other than "gelir" selects an equal split across all non-cancelled sites.
        if (anahtar == "gelir" && toplam == 0) throw Hata("Dönemde şantiyelere bağlı gelir yok; eşit dağıtımı seçin.");

        // With the revenue key, sites with no revenue document in the period get no share at all;
        // with an equal split, every site gets 1/count.
        var b = sant.Where(x => anahtar != "gelir" || gelir.ContainsKey(x.Id))
            .Select(x => (x.Id, x.Kod + " · " + x.Ad, anahtar == "gelir" ? (decimal)gelir[x.Id] / toplam
                                                                          : 1m / sant.Count)).ToList();
        // Each share is floored to whole kuruş. Oran is the percentage rounded to 2 decimals, so
        // the Oran values may not total exactly 100.
        var paylar = b.Select(x => (x.Id, x.Item2, Oran: Math.Round(x.Item3 * 100, 2), (long)Math.Floor(tutar * x.Item3))).ToList();
        var kalan = tutar - paylar.Sum(x => x.Item4);
        if (kalan != 0)
        {
            // The flooring remainder goes to the first share holding the largest amount. Example:
            // 1,000 kuruş over 3 sites floors to 333 each, and the remaining 1 makes the first
            // share 334.
            var i = paylar.FindIndex(x => x.Item4 == paylar.Max(y => y.Item4));
            paylar[i] = (paylar[i].Id, paylar[i].Item2, paylar[i].Item3, paylar[i].Item4 + kalan);
        }
        return paylar;
    }

    #endregion

    #region İşletme sağlığı (kredi benim)

    /// <summary>Bankanın baktığı metrikler, işletmeye aynı sözcüklerle: likidite oranı,
    /// tahsil-ödeme dönüşüm süreleri, kâr marjı, nakdin yetme süresi, aylık sabit gider.
    /// Kredi başvurusunda "bu iki sayfada" denebilecek sayılar.</summary>
    public List<SaglikGostergesi> SaglikGostergeleri()
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var bugun = Bugun;
        var acik = M.AcikBelgeler();
        // Cash is the sum of HesapBakiye over active cash and bank accounts; each call builds its
        // own MuhasebeServisi.
        var nakit = Db.Hesaplar.AsNoTracking()
            .Where(h => h.Aktif && (h.Tur == HesapTuru.Kasa || h.Tur == HesapTuru.Banka))
            .Select(h => h.Id).ToList().Sum(h => M.HesapBakiye(h, null));
        var alacak = acik.Where(x => x.Alacak).Sum(x => x.Kalan);
        var borc = acik.Where(x => !x.Alacak).Sum(x => x.Kalan);
        // The window is date > today−90 and ≤ today, which is 90 days including today.
        var bas = bugun.AddDays(-90);
        var belgeler = Db.Belgeler.AsNoTracking()
            .Where(x => x.Durum == BelgeDurumu.Kesin && x.Tarih > bas && x.Tarih <= bugun)
            .Select(x => new { x.Tur, x.GenelKurus, x.MatrahKurus }).ToList();
        // satis and alim use gross (GenelKurus) amounts to match the open balances; gelir and
        // gider use net amounts for the margin.
        var satis = belgeler.Where(x => x.Tur is BelgeTuru.Satis or BelgeTuru.Gelir).Sum(x => x.GenelKurus);
        var alim = belgeler.Where(x => x.Tur is BelgeTuru.Alis or BelgeTuru.Gider).Sum(x => x.GenelKurus);
        var gelir = belgeler.Where(x => x.Tur is BelgeTuru.Satis or BelgeTuru.Gelir).Sum(x => x.MatrahKurus);
        var gider = belgeler.Where(x => x.Tur is BelgeTuru.Alis or BelgeTuru.Gider).Sum(x => x.MatrahKurus);

        // The list always holds five indicators in a fixed order. Each one falls back to an
        // explanatory row when its divisor is zero.
        var l = new List<SaglikGostergesi>
        {
            // Bankalar en çok buna bakar: cari yükümlülüklerimi hemen ödemek için kasam yeter mi?
            borc > 0 ? new("Likidite (nakit + alacak) / borç", $"{(decimal)(nakit + alacak) / borc:0.00}",
                "1'in altı: kısa vadeli borçlar eldeki nakit ve alacaktan fazla.", nakit + alacak >= borc ? "iyi" : "uyari")
                     : new("Likidite", "Açık borç yok", "", "iyi"),
            satis > 0 ? new("Ortalama tahsil süresi (gün)", $"{(decimal)alacak * 90 / satis:0}",
                "Açık alacak / son 90 günün satışı × 90.", (decimal)alacak * 90 / satis <= 60 ? "iyi" : "uyari")
                      : new("Ortalama tahsil süresi", "Son 90 günde satış yok", "", "bilgi"),
            alim > 0 ? new("Ortalama ödeme süresi (gün)", $"{(decimal)borc * 90 / alim:0}",
                "Açık borç / son 90 günün alımı × 90.", "bilgi")
                     : new("Ortalama ödeme süresi", "Son 90 günde alım yok", "", "bilgi"),
            gelir > 0 ? new("Son 90 gün kâr marjı (KDV hariç, belge bazlı)", $"%{(decimal)(gelir - gider) * 100 / gelir:0.0}",
                "Maliyet stok çıkışlarından değil, alış/gider belgelerinden; yaklaşık değerdir.", gelir >= gider ? "iyi" : "uyari")
                      : new("Kâr marjı", "Son 90 günde gelir yok", "", "bilgi"),
        };
        // alim covers purchase and expense documents, so a third of it is treated as one month's
        // outflow. Example: alim 3,600,000 and cash 2,400,000 give 2.0 months, rated "iyi".
        var ayl = (decimal)alim / 3;   // son 90 günün alım + gideri → aylık sabit yük
        l.Add(ayl > 0
            ? new("Nakit yeterliliği (ay)", $"{(decimal)nakit / ayl:0.0}",
                "Bugünkü kasa+banka / son 3 ayın aylık ortalama alım ve gideri.", (decimal)nakit / ayl >= 1 ? "iyi" : "uyari")
            : new("Nakit yeterliliği", "Gider kaydı yok", "", "bilgi"));
        return l;
    }

    #endregion

    #region Dönem sonu kontrol listesi

    /// <summary>Ay sonunda "bir yerler açık kaldı mı" sorusu listeden sorulsun. BaBs zaten var;
    /// geri kalanlar veriden okunuyor.</summary>
    public List<KapanisAdimi> KapanisKontrolu(DateOnly donemSonu)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var l = new List<KapanisAdimi>();
        // Only drafts dated on or before the period end count. Pending expenses, approvals and
        // reconciliations below are counted regardless of date.
        var taslak = Db.Belgeler.AsNoTracking().Count(x => x.Durum == BelgeDurumu.Taslak && x.Tarih <= donemSonu);
        l.Add(new("Taslak belge kalmadı", taslak == 0, taslak == 0 ? "" : $"{taslak} taslak belge kesinleştirilmeli ya da silinmeli"));
        var bekleyenMasraf = Db.PersonelMasraflari.AsNoTracking().Count(x => x.Durum == MasrafDurum.Bekliyor);
        l.Add(new("Onay bekleyen personel masrafı yok", bekleyenMasraf == 0, bekleyenMasraf == 0 ? "" : $"{bekleyenMasraf} masraf onay bekliyor"));
        var kilit = Db.KritikOnaylar.AsNoTracking().Count(x => x.Durum == KritikOnayDurumu.Bekliyor);
        l.Add(new("Bekleyen ikinci onay yok", kilit == 0, kilit == 0 ? "" : $"{kilit} talep bekliyor"));
        // Runs the full warning scan over all history, not just the period, and counts only "cift"
        // warnings.
        var cift = Uyarilar().Count(x => x.Tur == "cift");
        l.Add(new("Olası çift kayıt uyarısı yok", cift == 0, cift == 0 ? "" : $"{cift} uyarı incelenmeli (Finans analizi › Uyarılar)"));
        var mut = Db.Mutabakatlar.AsNoTracking().Count(x => x.Durum == MutabakatDurumu.Gonderildi);
        l.Add(new("Sonuçlanmamış mutabakat yok", mut == 0, mut == 0 ? "" : $"{mut} mutabakatın sonucu girilmedi"));
        var quilit = DonemKilidi;
        // The step passes only when the locked-through date reaches the period end. The detail
        // text shows the current lock even when the step passes.
        l.Add(new("Dönem kilitlendi", quilit is DateOnly d && d >= donemSonu,
            quilit is DateOnly d2 ? "şu an " + Tarih.Yaz(d2) + " ve öncesi kilitli" : "kilit yok — kontroller tamamlanınca Ayarlar › Dönem kilidi"));
        return l;
    }

    #endregion

    #region Kâr simülasyonu (pro forma)

    /// <summary>Son bir yılın gerçekleşen cirosuna "gelir bu kadar, maliyet şu kadar değişirse kâr
    /// ne olur" sorulsun. Tutarlar KDV hariç, belge bazlı; döviz kaydı olan belgelere ayrıca kur
    /// değişimi uygulanır.</summary>
    public (KarSenaryo Gercek, KarSenaryo Senaryo) KarSimulasyonu(
        decimal gelirDegisimYuzde, decimal giderDegisimYuzde, decimal kurDegisimYuzde = 0)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // Uses documents dated strictly after one year ago, up to any stored date.
        var bas = Bugun.AddYears(-1);

        var belgeler = Db.Belgeler.AsNoTracking()
            .Where(x => x.Durum == BelgeDurumu.Kesin && x.Tarih > bas)
            .Select(x => new { x.Id, x.Tur, x.MatrahKurus })
            .ToList();
        // Döviz kaydı olan belgeler — kuru oynamak onların üzerinden.
        var dovizli = Db.DovizKayitlari.AsNoTracking().Where(x => x.Tur == "belge")
            .Select(x => x.KayitId).ToHashSet();

        var gelir = belgeler.Where(x => x.Tur is BelgeTuru.Satis or BelgeTuru.Gelir).Sum(x => x.MatrahKurus);
        var gider = belgeler.Where(x => x.Tur is BelgeTuru.Alis or BelgeTuru.Gider).Sum(x => x.MatrahKurus);
        var gelirDov = belgeler.Where(x => x.Tur is BelgeTuru.Satis or BelgeTuru.Gelir && dovizli.Contains(x.Id))
            .Sum(x => x.MatrahKurus);
        var giderDov = belgeler.Where(x => x.Tur is BelgeTuru.Alis or BelgeTuru.Gider && dovizli.Contains(x.Id))
            .Sum(x => x.MatrahKurus);

        // S builds one scenario: revenue, cost, profit and margin percent to 1 decimal, with a
        // margin of 0 when revenue is not positive. Y scales a value by p percent, rounding away
        // from zero.
        KarSenaryo S(long g, long d) => new(g, d, g - d, g > 0 ? Math.Round((decimal)(g - d) * 100 / g, 1) : 0);
        long Y(long v, decimal p) => (long)Math.Round(v * (1 + p / 100), MidpointRounding.AwayFromZero);

        // The rate change adds on the original currency portion rather than compounding with the
        // revenue change. Example: revenue 10,000,000 with 2,000,000 in currency, +10% revenue and
        // +20% rate, gives 11,000,000 + 400,000 = 11,400,000.
        var senGelir = Y(gelir, gelirDegisimYuzde) + Y(gelirDov, kurDegisimYuzde) - gelirDov;
        var senGider = Y(gider, giderDegisimYuzde) + Y(giderDov, kurDegisimYuzde) - giderDov;
        return (S(gelir, gider), S(senGelir, senGider));
    }

    #endregion

    #region Banka eşleme (ekstre satırı ↔ hareket)

    /// <summary>Hesabın ekstre satırlarını okur. Türkiye'de bankalar kayıt başlığını her seferinde
    /// biraz farklı yazar; tarih + (tutar | borç ve alacak) üçlüsünü ararız, gerisi opsiyonel.</summary>
    public static List<EkstreSatiri> EkstreOku(byte[] veri, string dosyaAd)
    {
        using var k = WelvoLia.Core.IhaleSistemi.ExcelKitap.Ac(veri, Path.GetExtension(dosyaAd), true);
        // The first sheet with a header row plus at least one data row is used.
        var s = k.Sayfalar.FirstOrDefault(x => x.SonSatir >= 2)
                ?? throw new Ortak.IsKuraliHatasi("Ekstrede veri bulunamadı.");
        var tr = new System.Globalization.CultureInfo("tr-TR");
        // Row 1 headers, up to 40 columns, are trimmed and lower-cased with Turkish casing, so a
        // dotted capital İ becomes i.
        List<string> bas = [.. Enumerable.Range(1, Math.Min(s.SonSutun, 40)).Select(c => s.Al(1, c).Metin.Trim().ToLower(tr))];
        // Returns the 1-based column of the leftmost header that equals or starts with any given
        // name, or 0 when none matches. The first matching column wins, not the first listed name.
        int Idx(params string[] ad) => bas.FindIndex(x => ad.Any(a => x == a || x.StartsWith(a))) + 1;
        var iT = Idx("tarih", "işlem tarihi", "valör");
        var iA = Idx("açıklama", "aciklama");
        var iTutar = Idx("tutar", "işlem tutarı");
        var iBorc = Idx("borç", "borc", "çıkış");
        var iAlacak = Idx("alacak", "giriş");
        // A date column is required, plus either an amount column or both debit and credit
        // columns.
        if (iT == 0 || (iTutar == 0 && (iBorc == 0 || iAlacak == 0)))
            throw new Ortak.IsKuraliHatasi("Ekstrede \"Tarih\" ve \"Tutar\" (ya da \"Borç\" ve \"Alacak\") sütunları bulunamadı.");

        var l = new List<EkstreSatiri>();
        // Reads at most 20,000 data rows, from row 2 to row 20001.
        for (var r = 2; r <= Math.Min(s.SonSatir, 20001); r++)
        {
            var tv = s.Al(r, iT).Metin;
            // Rows with an empty date cell are skipped; an unreadable date stops the whole import
            // with the row number.
            if (tv.Trim() == "") continue;
            var t = TarihOku(tv) ?? throw new Ortak.IsKuraliHatasi($"Ekstre satır {r}: tarih okunamadı (\"{tv}\").");
            long tutar;
            if (iTutar > 0)
            {
                if (!Para.Oku(s.Al(r, iTutar).Metin, out tutar)) throw new Ortak.IsKuraliHatasi($"Ekstre satır {r}: tutar okunamadı.");
            }
            else
            {
                Para.Oku(s.Al(r, iAlacak).Metin, out var g);
                Para.Oku(s.Al(r, iBorc).Metin, out var c);
                // Credit counts as money in (positive) and debit as money out (negative), whatever
                // sign the cells carry.
                tutar = Math.Abs(g) - Math.Abs(c);
            }
            // Rows whose amount nets to zero are dropped.
            if (tutar == 0) continue;
            l.Add(new(t, iA > 0 ? s.Al(r, iA).Metin.Trim() : "", tutar));
        }
        return l;
    }

    private static DateOnly? TarihOku(string v)
    {
        // Any time part after the first space is cut off before parsing.
        v = v.Trim();
        var x = v.IndexOf(' ');
        if (x > 0) v = v[..x];
        // Formats are tried in order with invariant culture; the first that parses wins, and null
        // means none did.
        foreach (var f in new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy" })
            if (DateOnly.TryParseExact(v, f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var r)) return r;
        return null;
    }

    /// <summary>Hareketleri ekstre satırlarıyla eşler: aynı tutar ve tarihe en yakın (±3 gün)
    /// serbest kayıt önerilir. Eşleşmeyenler hem ekstrede hem programda ayrı ayrı verilir — birinde
    /// var diğerinde yoksa ya biri unutulmuş ya yanlış tutarlanmış demektir.</summary>
    public (List<EslesmeOnerisi> Oneriler, List<Hareket> HesabaSahipOlmayan) BankaEslestir(int hesapId, List<EkstreSatiri> ekstre)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        Bul<Hesap>(hesapId, "Hesap");
        if (ekstre.Count == 0) throw Hata("Ekstrede satır yok.");
        // Movements are fetched with 3 days of padding on each side, matching the ±3-day
        // tolerance.
        var bas = ekstre.Min(x => x.Tarih).AddDays(-3);
        var bit = ekstre.Max(x => x.Tarih).AddDays(3);
        // Includes movements where the account is either the source or the target.
        var h = Db.Hareketler.AsNoTracking()
            .Where(x => !x.Iptal && (x.HesapId == hesapId || x.HedefHesapId == hesapId)
                        && x.Tarih >= bas && x.Tarih <= bit)
            .ToList();
        var kullanildi = new HashSet<int>();
        var oneriler = new List<EslesmeOnerisi>();

        // Hesaba giren tutar artı, hesaptan çıkan eksi — ekstredeki işaretle aynı.
        long Isaretli(Hareket x) => x.HedefHesapId == hesapId || x.Tur == HareketTuru.Tahsilat ? x.TutarKurus : -x.TutarKurus;

        // Greedy matching in statement date order: each line takes the nearest unused movement
        // with the same signed amount within 3 days. Ties go to the earliest in fetched order, and
        // a movement matched once cannot match another line.
        foreach (var e in ekstre.OrderBy(x => x.Tarih))
        {
            var bulunan = h.Where(x => !kullanildi.Contains(x.Id) && Isaretli(x) == e.TutarKurus
                                       && Math.Abs(x.Tarih.DayNumber - e.Tarih.DayNumber) <= 3)
                .OrderBy(x => Math.Abs(x.Tarih.DayNumber - e.Tarih.DayNumber)).FirstOrDefault();
            if (bulunan != null)
            {
                kullanildi.Add(bulunan.Id);
                oneriler.Add(new(e, bulunan.Id, "eşleşti",
                    bulunan.Tarih == e.Tarih ? bulunan.No + ", aynı gün, aynı tutar"
                        : $"{bulunan.No}, {Math.Abs(bulunan.Tarih.DayNumber - e.Tarih.DayNumber)} gün fark"));
            }
            else
            {
                oneriler.Add(new(e, null, "programda yok",
                    "Bu tutar ve tarihte kayıt bulunamadı; tahsilat/ödeme ya da masraf girilmemiş olabilir."));
            }
        }
        var ekBas = ekstre.Min(x => x.Tarih);
        var ekBit = ekstre.Max(x => x.Tarih);
        // Unmatched movements are returned only inside the statement's own date range, so
        // unmatched ones in the 3-day padding are not reported.
        return (oneriler, [.. h.Where(x => !kullanildi.Contains(x.Id) && x.Tarih >= ekBas && x.Tarih <= ekBit)]);
    }

    #endregion

}
