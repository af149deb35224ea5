/*
 * Builds a read-only management dashboard: it reads accounting, stock, workshop, site, staff,
 * tender, licence and backup data and turns it into metrics, risks, pending approvals and per-unit
 * totals. Each area is read only when both its module is open and the session holds that area's
 * view permission, so a closed area just leaves its metrics and risks out. Olustur gathers
 * everything into a PatronOzet and Brifing condenses it into a short text. AylikRapor calls
 * Olustur again and lays the same result out as an output model with tables.
 */
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Text;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Patron kontrol paneli. Yalnız salt-okunur: hiçbir tablo yazmaz. Programdaki
/// kayıtlardan hesaplanan kabaca göstergeler ve risk listesi üretir; alan başına
/// yetki kapısı uygulandığı için kendi alanının dışını görmez.
/// </summary>
public sealed class PatronServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// True only when the module is enabled and the session has the given permission; every section
    /// below is gated by this pair.
    /// </summary>
    private bool Acik(string modul, string yetki) => O.ModulAcik(modul) && O.Var(yetki);

    public PatronOzet Olustur()
    {
        // Runs before any query, so the general report-view gate covers the whole panel.
        O.Genel("rapor.gor");
        var bugun = Bugun;
        var ayBas = new DateOnly(bugun.Year, bugun.Month, 1);
        var oAyBas = ayBas.AddMonths(-1);
        // Same day-of-month in the previous month, clamped to that month's length so month-to-date
        // is compared with an equal span. Example: today 31 March gives oAyBas 1 February, min(31,
        // 28) = 28, AddDays(27) = 28 February.
        var oAyA = oAyBas.AddDays(Math.Min(bugun.Day, DateTime.DaysInMonth(oAyBas.Year, oAyBas.Month)) - 1);
        var metrikler = new List<PatronMetrik>();
        var riskler = new List<PatronRisk>();
        var onaylar = new List<PatronOnay>();
        var birimler = new List<PatronBirim>();
        var pBir = $"{Tarih.Yaz(ayBas)} – {Tarih.Yaz(bugun)}";
        var oBir = $"önceki: {Tarih.Yaz(oAyBas)} – {Tarih.Yaz(oAyA)}";

        long nakit = 0, açıkAlacak = 0, açıkBorc = 0;
        if (Acik("muhasebe", "muhasebe.gor"))
        {
            var mh = new MuhasebeServisi(Db, O);
            // Ids are loaded first and each balance comes from a separate HesapBakiye call, summed
            // in memory; inactive accounts are left out.
            nakit = Db.Hesaplar.AsNoTracking().Where(x => x.Aktif).Select(x => x.Id).ToList().Sum(id => mh.HesapBakiye(id));

            // Tek tur: (tür, tarih, matrah, genel) — aşağıda pencereye süzülüp
            // Where/Sum bellekte tekrarlanır.
            var bl = Db.Belgeler.AsNoTracking().Where(x => x.Durum == BelgeDurumu.Kesin && x.Tarih >= oAyBas && x.Tarih <= bugun)
                .Select(x => new { x.Id, x.Tur, x.Tarih, x.MatrahKurus, x.GenelKurus }).ToList();
            // Both lists cover only the previous month's start through today, so the local helpers
            // below give correct totals only for dates inside that window.
            var hr = Db.Hareketler.AsNoTracking().Where(x => !x.Iptal && x.Tarih >= oAyBas && x.Tarih <= bugun)
                .Select(x => new { x.Tur, x.Tarih, x.TutarKurus }).ToList();
            // Turnover uses the VAT-inclusive total and only Satis documents, while Gir and Gid
            // use the net amount.
            long Ciro(DateOnly a, DateOnly z) => bl.Where(x => x.Tur == BelgeTuru.Satis && x.Tarih >= a && x.Tarih <= z).Sum(x => x.GenelKurus);
            // Gir and Gid split the same documents by MuhasebeServisi.Giris, so each firm document
            // falls into exactly one of the two sums.
            long Gir(DateOnly a, DateOnly z) => bl.Where(x => MuhasebeServisi.Giris(x.Tur) && x.Tarih >= a && x.Tarih <= z).Sum(x => x.MatrahKurus);
            long Gid(DateOnly a, DateOnly z) => bl.Where(x => !MuhasebeServisi.Giris(x.Tur) && x.Tarih >= a && x.Tarih <= z).Sum(x => x.MatrahKurus);
            long Tah(HareketTuru t, DateOnly a, DateOnly z) => hr.Where(x => x.Tur == t && x.Tarih >= a && x.Tarih <= z).Sum(x => x.TutarKurus);

            // Bugün mü, bu ay mı?
            metrikler.Add(new PatronMetrik("Bugün", "Satış (KDV dahil)", Ciro(bugun, bugun), null,
                "Kesin belgeler (taslak/iptal hariç), tür Satış", Tarih.Yaz(bugun),
                "Fatura/belge tarihine göre; tahsil edilmiş olması gerekmez.", "muhasebe/belgeler"));
            // Payment and collection totals come from movements, not documents, so they are
            // independent of the turnover line above.
            metrikler.Add(new PatronMetrik("Bugün", "Tahsilat", Tah(HareketTuru.Tahsilat, bugun, bugun), null,
                "Tahsilat hareketleri (iptal hariç)", Tarih.Yaz(bugun), "Nakit girişi; hangi belgeye ait olduğundan bağımsız.", "muhasebe/hareketler"));
            metrikler.Add(new PatronMetrik("Bugün", "Ödeme", Tah(HareketTuru.Odeme, bugun, bugun), null,
                "Ödeme hareketleri (iptal hariç)", Tarih.Yaz(bugun), "", "muhasebe/hareketler"));
            // The trailing argument is the previous-period value over oAyBas to oAyA, used for
            // comparison.
            metrikler.Add(new PatronMetrik("Bu ay", "Gelir (KDV hariç)", Gir(ayBas, bugun), null,
                "Kesin belgeler (taslak/iptal hariç), gelir yönlü", pBir,
                $"{oBir} ile karşılaştırılır.", "raporlar", "normal", Gir(oAyBas, oAyA)));
            metrikler.Add(new PatronMetrik("Bu ay", "Gider (KDV hariç)", Gid(ayBas, bugun), null,
                "Kesin belgeler (taslak/iptal hariç), gider yönlü (alış dahil)", pBir,
                "Alışlar gider sayılır (stoğa giren malzeme dahil); maliyet muhasebesi değildir.", "raporlar",
                "normal", Gid(oAyBas, oAyA)));
            // Recomputed from the cached lists rather than read from the two metrics just added.
            var net2 = Gir(ayBas, bugun) - Gid(ayBas, bugun);
            metrikler.Add(new PatronMetrik("Bu ay", "Gelir − gider", net2, null,
                "Yukarıdaki iki satırın farkı", pBir,
                "Kârın yaklaşık göstergesi: amortisman, stok değişimi, vergi dahil değildir.", "raporlar",
                net2 < 0 ? "uyari" : "olumlu", Gir(oAyBas, oAyA) - Gid(oAyBas, oAyA)));
            metrikler.Add(new PatronMetrik("Bu ay", "Tahsilat", Tah(HareketTuru.Tahsilat, ayBas, bugun), null,
                "Tahsilat hareketleri", pBir, "", "muhasebe/hareketler", "normal", Tah(HareketTuru.Tahsilat, oAyBas, oAyA)));

            // Vadeler
            var acik = mh.AcikBelgeler();
            // Remaining balances of open documents split by direction: receivables where Alacak is
            // true, payables otherwise.
            açıkAlacak = acik.Where(x => x.Alacak).Sum(x => x.Kalan);
            açıkBorc = acik.Where(x => !x.Alacak).Sum(x => x.Kalan);
            // Overdue is taken from the status text exactly equal to "Gecikti".
            var gecikenAlacak = acik.Where(x => x.Alacak && x.OdemeDurumu == "Gecikti").ToList();
            var gecikenBorc = acik.Where(x => !x.Alacak && x.OdemeDurumu == "Gecikti").ToList();
            // A document without a due date falls back to its own date. Anything due on or before
            // today plus 30 days counts, so already overdue items are included here.
            var a30 = acik.Where(x => x.Alacak && (x.Belge.Vade ?? x.Belge.Tarih) <= bugun.AddDays(30)).Sum(x => x.Kalan);
            var b30 = acik.Where(x => !x.Alacak && (x.Belge.Vade ?? x.Belge.Tarih) <= bugun.AddDays(30)).Sum(x => x.Kalan);
            metrikler.Add(new PatronMetrik("Nakit", "Kasa + banka", nakit, null,
                "Aktif kasa/banka hesaplarının bakiyesi (açılış + hareketler)", "bugün itibarıyla", "",
                "muhasebe/hesaplar", nakit < 0 ? "uyari" : "normal"));
            metrikler.Add(new PatronMetrik("Nakit", "Açık alacak", açıkAlacak, null,
                "Kesin satış/gelir belgelerinin tahsil edilmemiş kalanı", "bugün itibarıyla",
                "Belgeye bağlanmamış tahsilatlar kalanı düşürmez.", "muhasebe/vade"));
            metrikler.Add(new PatronMetrik("Nakit", "Açık borç", açıkBorc, null,
                "Kesin alış/gider belgelerinin ödenmemiş kalanı", "bugün itibarıyla", "", "muhasebe/vade"));
            // Overdue receivables are subtracted back out of a30, while overdue payables stay
            // inside b30. Example: cash 1000, a30 500 of which 200 is overdue, b30 400 gives 1000
            // + 500 − 200 − 400 = 900.
            var tahminNakit = nakit + a30 - gecikenAlacak.Sum(x => x.Kalan) - b30;
            metrikler.Add(new PatronMetrik("Nakit", "30 gün sonra tahmini nakit", tahminNakit, null,
                "Nakit + 30 gün içinde vadesi gelen alacak − 30 gün içinde vadesi gelen borç",
                $"{Tarih.Yaz(bugun)} – {Tarih.Yaz(bugun.AddDays(30))}",
                "TAHMİN: alacakların vadesinde tahsil edileceği, borçların vadesinde ödeneceği varsayıldı; ŞU AN GECİKMİŞ alacaklar dahil EDİLMEDİ; maaş, kira gibi belgelenmemiş giderler yok.",
                "muhasebe/vade", tahminNakit < 0 ? "uyari" : "normal"));

            // Marked high when overdue receivables exceed the cash balance. Math.Max makes the
            // threshold at least 1, so with zero or negative cash any overdue amount is high.
            if (gecikenAlacak.Count > 0)
                riskler.Add(new PatronRisk(
                    gecikenAlacak.Sum(x => x.Kalan) > Math.Max(nakit, 1) ? "yuksek" : "orta",
                    $"{gecikenAlacak.Count} geciken alacak",
                    $"{Para.Yaz(gecikenAlacak.Sum(x => x.Kalan))} vadesi geçmiş tahsil edilmemiş", "muhasebe/vade"));
            if (gecikenBorc.Count > 0)
                riskler.Add(new PatronRisk("orta", $"{gecikenBorc.Count} geciken ödeme",
                    $"{Para.Yaz(gecikenBorc.Sum(x => x.Kalan))} vadesi geçmiş ödenmemiş", "muhasebe/vade"));
            if (tahminNakit < 0)
                riskler.Add(new PatronRisk("yuksek", "30 gün içinde nakit açığı riski",
                    $"Tahmini nakit {Para.Yaz(tahminNakit)} (varsayımlar metrikte)", "muhasebe/vade"));
            // Compares current cash with payables due within 30 days, overdue ones included,
            // without counting incoming receivables.
            if (nakit < b30)
                riskler.Add(new PatronRisk("orta", "Nakit 30 günlük borçlardan az",
                    $"Nakit {Para.Yaz(nakit)} · 30 gün içinde ödenecek {Para.Yaz(b30)}", "muhasebe/hesaplar"));

            // Finds the customer with the largest open receivable. With no receivables the default
            // tuple has Toplam 0, and the check below skips it.
            var buyuk = acik.Where(x => x.Alacak).GroupBy(x => x.Belge.CariId).Select(g => (Cari: g.Key, Toplam: g.Sum(x => x.Kalan)))
                .OrderByDescending(x => x.Toplam).FirstOrDefault();
            // The share uses integer division and truncates. Example: 450 of 1000 gives 45 and
            // raises the flag, while 399 of 1000 gives 39 and does not.
            if (buyuk.Toplam > 0 && açıkAlacak > 0 && buyuk.Toplam * 100 / açıkAlacak >= 40)
                riskler.Add(new PatronRisk("bilgi", "Alacak tek müşteride yoğun",
                    $"{Db.Cariler.AsNoTracking().Where(c => c.Id == buyuk.Cari).Select(c => c.Ad).FirstOrDefault()}: açık alacağın %{buyuk.Toplam * 100 / açıkAlacak}'i", "muhasebe/cariler"));

            // Şube / birim özeti
            var hiz = Db.BelgeBirimleri.AsNoTracking().ToList();
            // Unit names by id; a unit id missing here is shown as "?".
            var pag = Db.OrgBirimler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
            // Only this month's documents from the list loaded above, keyed by id so unit links
            // can look up type and net amount.
            var ayBl = bl.Where(x => x.Tarih >= ayBas).ToDictionary(x => x.Id, x => new { x.Tur, x.MatrahKurus });
            // A document linked to several units contributes its full net amount to each of them.
            // Units with no linked document this month get no row.
            foreach (var bir in hiz.Where(x => ayBl.ContainsKey(x.BelgeId)).GroupBy(x => x.BirimId))
                birimler.Add(new PatronBirim(pag.GetValueOrDefault(bir.Key, "?"),
                    bir.Where(x => MuhasebeServisi.Giris(ayBl[x.BelgeId].Tur)).Sum(x => ayBl[x.BelgeId].MatrahKurus),
                    bir.Where(x => !MuhasebeServisi.Giris(ayBl[x.BelgeId].Tur)).Sum(x => ayBl[x.BelgeId].MatrahKurus)));
        }

        // Operasyon
        if (Acik("stok", "stok.gor"))
        {
            // Counts products whose total stock is at or below their defined minimum.
            var kritik = new StokServisi(Db, O).KritikStoklar();
            metrikler.Add(new PatronMetrik("Operasyon", "Kritik stok", null, kritik.Count,
                "Minimum stok tanımlı ürünlerde toplam ≤ minimum", "bugün", "", "stok/kritik", kritik.Count > 0 ? "uyari" : "normal"));
            if (kritik.Count > 0)
                riskler.Add(new PatronRisk("orta", $"{kritik.Count} kritik stok",
                    string.Join(", ", kritik.Take(4).Select(x => x.Urun.Ad)), "stok/kritik"));
            var talepBekleyen = Db.SatinAlmaTalepleri.AsNoTracking().Count(x => x.Durum == TalepDurumu.Bekliyor);
            if (talepBekleyen > 0) onaylar.Add(new PatronOnay("Satın alma talebi onay bekliyor", talepBekleyen, "stok/talepler"));
        }
        if (Acik("atolye", "atolye.gor"))
        {
            var siparis = Db.Siparisler.AsNoTracking().Count(x => x.Durum == SiparisDurumu.Alindi || x.Durum == SiparisDurumu.Uretimde || x.Durum == SiparisDurumu.Hazir);
            // A work order counts as late when its target date is set and already past and it is
            // not delivered, cancelled or ready.
            var gecikenIe = Db.IsEmirleri.AsNoTracking().Count(x => x.Durum != IsEmriDurumu.TeslimEdildi && x.Durum != IsEmriDurumu.Iptal && x.Durum != IsEmriDurumu.Hazir && x.HedefTeslim != null && x.HedefTeslim < bugun);
            metrikler.Add(new PatronMetrik("Operasyon", "Bekleyen sipariş", null, siparis, "Alındı / üretimde / hazır siparişler", "bugün", "", "atolye/siparisler"));
            if (gecikenIe > 0) riskler.Add(new PatronRisk("orta", $"{gecikenIe} iş emri hedef teslimi geçti", "Hedef teslim tarihi geçmiş ve hazır olmayan iş emirleri", "atolye/isemirleri"));
        }
        // Active sites appear only as a count and never raise a risk.
        if (Acik("santiye", "santiye.gor")) metrikler.Add(new PatronMetrik("Operasyon", "Aktif şantiye", null, Db.Santiyeler.AsNoTracking().Count(x => x.Durum == SantiyeDurumu.Aktif), "Durumu Aktif şantiyeler", "bugün", "", "santiye/liste"));
        if (Acik("personel", "personel.gor"))
        {
            // Anyone not marked as having left counts as active, whatever their other status.
            metrikler.Add(new PatronMetrik("Operasyon", "Aktif personel", null, Db.Personeller.AsNoTracking().Count(x => x.Durum != PersonelDurumu.Ayrildi), "Ayrılmamış personel kartları", "bugün", "", "personel/liste"));
            // Expense approvals need an extra permission on top of the staff view gate.
            if (O.Var("personel.masraf.onay"))
            {
                // Counts expense entries still waiting for a decision; none adds no approval row.
                var m = Db.PersonelMasraflari.AsNoTracking().Count(x => x.Durum == MasrafDurum.Bekliyor);
                if (m > 0) onaylar.Add(new PatronOnay("Personel masrafı onay bekliyor", m, "personel/masraflar"));
            }
        }
        if (Acik("ihale", "ihale.gor"))
        {
            // Draft progress payments are listed as items awaiting approval, not as risks.
            var hak = Db.Hakedisler.AsNoTracking().Count(x => x.Durum == HakedisDurumu.Taslak);
            if (hak > 0) onaylar.Add(new PatronOnay("Taslak hakediş", hak, "ihale/hakedis"));
        }

        // Lisans / yedek
        var lisansBitis = O.Lisans.Icerik?.Bitis;
        // Past end date is high and within the next 30 days is medium.
        if (lisansBitis != null && DateOnly.TryParse(lisansBitis, out var lic) && lic <= bugun.AddDays(30))
            riskler.Add(new PatronRisk(lic < bugun ? "yuksek" : "orta", "Lisans bitişi yakın", $"Bitiş: {Tarih.Yaz(lic)}", "ayarlar"));
        var son = Db.AyarAl("son_yedek", "");
        // An empty setting, or a parseable time more than 7 days old, raises the risk. A non-empty
        // value that cannot be parsed raises nothing.
        if (son == "" || (DateTime.TryParse(son, out var sonT) && (O.Saat.Simdi - sonT).TotalDays > 7))
            riskler.Add(new PatronRisk("orta", "Yedek alınmamış ya da eski",
                son == "" ? "Bu firmada hiç yedek alınmamış." : $"Son yedek: {son[..Math.Min(10, son.Length)]}", "ayarlar"));

        // OrderBy is stable, so risks keep their insertion order within the high, medium and other
        // groups; any level besides yuksek and orta sorts last.
        var sirali = riskler.OrderBy(x => x.Seviye == "yuksek" ? 0 : x.Seviye == "orta" ? 1 : 2).ToList();
        return new PatronOzet(bugun, metrikler,
            [.. sirali], onaylar, birimler,
            Brifing(bugun, metrikler, sirali, onaylar));
    }

    /// <summary>
    /// Returns the formatted value of the first metric with that name, or null when absent, for
    /// example when the accounting gate was closed.
    /// </summary>
    private static string? Deger(List<PatronMetrik> m, string ad) => m.FirstOrDefault(x => x.Ad == ad)?.Deger;

    /// <summary>
    /// Each line appears only if its metric exists. The risk list is already sorted, so the first
    /// three named are the most severe.
    /// </summary>
    private static string Brifing(DateOnly b, List<PatronMetrik> m, List<PatronRisk> r, List<PatronOnay> on)
    {
        var s = new StringBuilder("Günaydın. " + Tarih.Yaz(b) + " özeti:\n");
        if (Deger(m, "Kasa + banka") is { } n) s.Append($"• Nakit {n}; açık alacak {Deger(m, "Açık alacak")}, açık borç {Deger(m, "Açık borç")}.\n");
        if (Deger(m, "30 gün sonra tahmini nakit") is { } tm) s.Append($"• 30 gün sonra tahmini nakit {tm} (varsayımlar ekranda).\n");
        // The change percentage is appended only when Degisim has a value.
        if (m.FirstOrDefault(x => x.Ad == "Gelir − gider") is { } net) s.Append($"• Bu ay gelir − gider {net.Deger}{(net.Degisim is { } d ? $" (önceki aya göre %{d})" : "")}.\n");
        s.Append(r.Count == 0 ? "• Öne çıkan risk yok.\n" : $"• {r.Count} risk: {string.Join("; ", r.Take(3).Select(x => x.Baslik))}.\n");
        if (on.Count > 0) s.Append($"• Onay bekleyen: {string.Join(", ", on.Select(x => $"{x.Baslik} ({x.Sayi})"))}.\n");
        // TrimEnd removes the last newline so the text ends on its final bullet.
        return s.ToString().TrimEnd();
    }

    /// <summary>Yönetici raporu: göstergeler, riskler ve birim karşılaştırması.</summary>
    public CiktiModeli AylikRapor()
    {
        // Builds a fresh summary, so the report follows the same permission gates and the current
        // date.
        var o = Olustur();
        var g = new RaporTablo { Baslik = "Göstergeler", Sutunlar = [
            new("Grup", SutunTuru.Metin, 1), new("Gösterge", SutunTuru.Metin, 1.6), new("Değer", SutunTuru.Metin, 1.2),
            new("Önceki dönem", SutunTuru.Metin, 1.1), new("Değişim", SutunTuru.Metin, 1), new("Dönem", SutunTuru.Metin, 1.4), new("Kaynak", SutunTuru.Metin, 2.2),
            new("Varsayım", SutunTuru.Metin, 2.4)], ToplamSatiri = false };
        // One row per metric. The previous-period cell is formatted as money only when a previous
        // value exists and is otherwise left empty, like the change cell.
        foreach (var x in o.Metrikler)
            g.Satirlar.Add([x.Grup, x.Ad, x.Deger, (x.OncekiKurus is { } ok ? Para.Yaz(ok) : ""), x.Degisim is { } d ? $"%{d}" : "", x.Donem, x.Kaynak, x.Varsayim]);
        var r = new RaporTablo { Baslik = "Riskler", Sutunlar = [new("Seviye", SutunTuru.Metin, 1), new("Risk", SutunTuru.Metin, 2), new("Ayrıntı", SutunTuru.Metin, 3)], ToplamSatiri = false };
        foreach (var x in o.Riskler)
            r.Satirlar.Add([x.Seviye == "yuksek" ? "Yüksek" : x.Seviye == "orta" ? "Orta" : "Bilgi", x.Baslik, x.Aciklama]);
        var cikti = new CiktiModeli
        {
            Tur = "rapor",
            Baslik = "Aylık yönetim raporu",
            AltBaslik = $"{Tarih.AyAdi(o.Bugun.Month)} {o.Bugun.Year} · {Tarih.Yaz(o.Bugun)} itibarıyla",
            Yatay = true,
            ResmiNot = "Programdaki kayıtlardan hesaplanmıştır; resmî finansal tablo değildir. Tahmin olarak işaretli satırlar varsayıma dayanır.",
        };
        // The call order sets the report's section order: briefing, then metrics, then risks.
        cikti.Paragraf(o.Brifing).Bolum("Göstergeler").Tablo(g).Bolum("Riskler").Tablo(r);

        // The unit table is added only when Olustur produced unit rows, which needs the accounting
        // gate and this month's documents linked to units.
        if (o.Birimler.Count > 0)
        {
            var bir = new RaporTablo { Baslik = "Birim karşılaştırması (bu ay)", Sutunlar = [
            new("Birim", SutunTuru.Metin, 2), new("Gelir", SutunTuru.Para, 1, true), new("Gider", SutunTuru.Para, 1, true), new("Fark", SutunTuru.Para, 1, true)] };
            // Fark is read from each PatronBirim row as given, alongside its income and expense.
            foreach (var x in o.Birimler) bir.Satirlar.Add([x.Birim, x.Gelir, x.Gider, x.Fark]);
            cikti.Bolum("Şube / birim karşılaştırması").Tablo(bir);
        }
        // The finished model is returned unrendered, so the caller decides how to print or show
        // it.
        return cikti;
    }
}
