/*
 * Builds every standard report as a RaporTablo, chosen by its key. Olustur first looks the key up
 * in Tanimlar and runs the module and report permission checks on O, then takes the default year
 * and month from Bugun and enters one switch with a case, or a shared case, per key. Most cases
 * read Db with no-tracking queries and id-to-name dictionaries, or ask a service built over the
 * same Db and O, then shape the rows through Yeni. Rows are object arrays whose cells must follow
 * the column order, and many cases also set ToplamSatiri, Yatay, Renkler or Not. Several cases
 * return a table that a service builds whole, and keys starting with "pf-" are sent to PfRapor.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Rapor;

public sealed partial class RaporServisi : ServisTemeli
{
    /// <summary>Adına göre standart rapor üretir. Hatalı / yetkisiz isteği <see cref="ServisHatasi"/> fırlatarak reddeder.</summary>
    public RaporTablo Olustur(string anahtar, RaporFiltre f)
    {
        // An unknown key throws before any permission check runs, so a caller learns only that the
        // report does not exist.
        var tanim = Tanimlar.FirstOrDefault(x => x.Anahtar == anahtar) ?? throw Hata("Rapor bulunamadı.");
        // Both permission checks run before any data is read. A missing module permission or a
        // missing "rapor.gor" permission stops the report through the exception these calls raise.
        O.Gor(tanim.Modul, tanim.Yetki);
        O.Genel("rapor.gor");
        // The year and month fall back to today's. Yearly and monthly reports use them; reports
        // with a date range read f.Bas and f.Bit instead.
        int yil = f.Yil ?? Bugun.Year, ay = f.Ay ?? Bugun.Month;
        // One accounting service instance is shared by every case that needs balances, statements
        // or paid amounts.
        var s = new MuhasebeServisi(Db, O);
        // Each case returns its own table. A key found in Tanimlar but handled by no case reaches
        // the default branch and is rejected there.
        switch (anahtar)
        {
            // Yearly income and expense report. It uses yil only; f.Bas and f.Bit play no part.
            case "gelir-gider":
            {
                // Yeni takes the title, the subtitle and the columns. Each Sutun gives a header, a
                // cell type, a relative width and a flag. The flag puts that column into the total
                // row, as the statement report's Bakiye column shows. Money cells hold kuruş as
                // long values.
                var t = Yeni($"Gelir / gider — {yil}", "KDV hariç (matrah), belge tarihine göre. Tahsilat / ödeme nakit hareketidir.",
                    new Sutun("Ay", SutunTuru.Metin, 1.4, false), new Sutun("Gelir", SutunTuru.Para, 1, true), new Sutun("Gider", SutunTuru.Para, 1, true),
                    new Sutun("Fark", SutunTuru.Para, 1, true), new Sutun("Tahsilat", SutunTuru.Para, 1, true), new Sutun("Ödeme", SutunTuru.Para, 1, true));
                // The year bounds are inclusive on both ends. DateOnly carries no time part, so 31
                // December is fully covered.
                var y1 = new DateOnly(yil, 1, 1);
                var y2 = new DateOnly(yil, 12, 31);
                // Only final (Kesin) documents count. Documents and movements are each loaded once
                // for the year and then split by month in memory, instead of running one query per
                // month.
                var belgeler = Db.Belgeler.AsNoTracking().Where(b => b.Durum == BelgeDurumu.Kesin && b.Tarih >= y1 && b.Tarih <= y2)
                    .Select(b => new { b.Tarih, b.Tur, b.MatrahKurus }).ToList();
                // Cancelled cash movements are left out of the collection and payment columns.
                var hareketler = Db.Hareketler.AsNoTracking().Where(h => !h.Iptal && h.Tarih >= y1 && h.Tarih <= y2)
                    .Select(h => new { h.Tarih, h.Tur, h.TutarKurus }).ToList();
                // Twelve rows are always written. A month with no documents or movements shows
                // zeros, because Sum over an empty sequence returns 0.
                for (int m = 1; m <= 12; m++)
                {
                    // The month's start is rebuilt on each pass, and every filter below derives
                    // the month end from it again.
                    var ayBaslangic = new DateOnly(yil, m, 1);
                    // The month end is the month start plus one month minus one day. For example,
                    // 2024-02-01 gives 2024-03-01, then 2024-02-29. Income is the net base
                    // (matrah), so VAT is not included.
                    long gelir = belgeler.Where(b => b.Tur == BelgeTuru.Satis && b.Tarih >= ayBaslangic && b.Tarih <= ayBaslangic.AddMonths(1).AddDays(-1)).Sum(b => b.MatrahKurus);
                    // Only Satis documents feed Gelir and only Alis documents feed Gider. A final
                    // document of any other type appears in neither column.
                    long gider = belgeler.Where(b => b.Tur == BelgeTuru.Alis && b.Tarih >= ayBaslangic && b.Tarih <= ayBaslangic.AddMonths(1).AddDays(-1)).Sum(b => b.MatrahKurus);
                    // The cash columns are chosen by movement type, so Tahsilat and Odeme
                    // movements fill them and any other movement type in the year is left out.
                    long tahsilat = hareketler.Where(h => h.Tur == HareketTuru.Tahsilat && h.Tarih >= ayBaslangic && h.Tarih <= ayBaslangic.AddMonths(1).AddDays(-1)).Sum(h => h.TutarKurus);
                    // Fark in the row below is plain subtraction. For example, income 1,200,000
                    // and expense 450,000 kuruş give 750,000, and a month with more expense than
                    // income shows a negative value.
                    long odeme = hareketler.Where(h => h.Tur == HareketTuru.Odeme && h.Tarih >= ayBaslangic && h.Tarih <= ayBaslangic.AddMonths(1).AddDays(-1)).Sum(h => h.TutarKurus);
                    // Fark is income minus expense in kuruş and ignores cash. Collections and
                    // payments are cash movements and can differ from the invoiced amounts of the
                    // same month.
                    t.Satirlar.Add(new object[] { Tarih.AyAdi(m), gelir, gider, gelir - gider, tahsilat, odeme });
                }
                return t;
            }
            // Current balances of all cash and bank accounts. The filter is not used, and the
            // subtitle states today's date.
            case "kasa-banka":
            {
                // Rows follow account Id order. Each account's balance comes from its own
                // s.HesapBakiye call, so the work grows with the number of accounts.
                var tablo = Yeni("Kasa / banka bakiyeleri", Tarih.Yaz(Bugun) + " itibarıyla",
                    new Sutun("Hesap", SutunTuru.Metin, 2, false), new Sutun("Tür", SutunTuru.Metin, 1, false), new Sutun("IBAN", SutunTuru.Metin, 2, false), new Sutun("Bakiye", SutunTuru.Para, 1, true));
                // Inactive accounts are still listed, with a "(pasif)" suffix, so their remaining
                // balance stays visible.
                foreach (var h in Db.Hesaplar.AsNoTracking().OrderBy(x => x.Id).ToList())
                    tablo.Satirlar.Add(new object[] { h.Ad + (h.Aktif ? "" : " (pasif)"), h.Tur.ToString(), h.Iban, s.HesapBakiye(h.Id) });
                return tablo;
            }
            // Statement of one cash or bank account over the filter's date range.
            case "hesap-ekstre":
            {
                // Bul turns f.HesapId into the account row, so this report needs an account chosen
                // in the filter. Bul decides what happens when the id is missing or unknown.
                var h = Bul<Hesap>(f.HesapId, "Hesap");
                // Aralik(f) turns the filter's start and end into the subtitle text.
                var tablo = Yeni("Hesap ekstresi — " + h.Ad, Aralik(f),
                    new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("No", SutunTuru.Metin, 1, false), new Sutun("İşlem", SutunTuru.Metin, 1, false),
                    new Sutun("Açıklama", SutunTuru.Metin, 3, false), new Sutun("Giriş", SutunTuru.Para, 1, true), new Sutun("Çıkış", SutunTuru.Para, 1, true), new Sutun("Bakiye", SutunTuru.Para, 1, false));
                // The running Bakiye column is not summed. Only the Giriş and Çıkış columns feed
                // the total row.
                tablo.ToplamSatiri = true;
                // f.Bas and f.Bit are passed on unchanged, nulls included. Row order and the
                // running balance both come from s.HesapEkstre.
                foreach (var r in s.HesapEkstre(h.Id, f.Bas, f.Bit))
                    tablo.Satirlar.Add(new object[] { r.Tarih, r.No, r.Tur, r.Aciklama, r.Giris, r.Cikis, r.Bakiye });
                return tablo;
            }
            // Balance list of all customer and supplier accounts, in name order.
            case "cari-bakiye":
            {
                // The subtitle gives the sign rule: plus means the other side owes us and minus
                // means we owe them.
                var tablo = Yeni("Cari hesap bakiyeleri", "+ alacağımız · − borcumuz",
                    new Sutun("Kod", SutunTuru.Metin, 1, false), new Sutun("Cari", SutunTuru.Metin, 2.5, false), new Sutun("Tür", SutunTuru.Metin, 1, false),
                    new Sutun("VKN/TCKN", SutunTuru.Metin, 1, false), new Sutun("Alacak", SutunTuru.Para, 1, true), new Sutun("Borç", SutunTuru.Para, 1, true), new Sutun("Bakiye", SutunTuru.Para, 1, true));
                // Inactive accounts are loaded too and filtered below by their balance. Each
                // account costs one s.CariBakiye call.
                foreach (var c in Db.Cariler.AsNoTracking().OrderBy(x => x.Ad).ToList())
                {
                    // The signed balance b is used three times in the row. The total row gets
                    // Alacak and Borç as separate sums as well as the net Bakiye.
                    long b = s.CariBakiye(c.Id);
                    // An inactive account with a zero balance is skipped. An active account is
                    // shown even at zero.
                    if (b == 0 && !c.Aktif) continue;
                    // A signed balance is split into two columns. For example, b = 1500 gives
                    // Alacak 1500 and Borç 0, and b = -200 gives Alacak 0 and Borç 200. The signed
                    // value is kept in the last column.
                    tablo.Satirlar.Add(new object[] { c.Kod, c.Ad, c.Tur.ToString(), c.VergiNo, Math.Max(0, b), Math.Max(0, -b), b });
                }
                return tablo;
            }
            // Statement of one customer or supplier account over the filter range.
            case "cari-ekstre":
            {
                // The account comes from f.CariId through Bul, so the filter must carry an account
                // for this report.
                var c = Bul<Cari>(f.CariId, "Cari");
                // The tax number is added to the subtitle only when it is not empty.
                var tablo = Yeni("Cari ekstre — " + c.Ad, Aralik(f) + (c.VergiNo != "" ? " · VKN/TCKN " + c.VergiNo : ""),
                    new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("No", SutunTuru.Metin, 1, false), new Sutun("İşlem", SutunTuru.Metin, 1, false),
                    new Sutun("Açıklama", SutunTuru.Metin, 3, false), new Sutun("Borç", SutunTuru.Para, 1, true), new Sutun("Alacak", SutunTuru.Para, 1, true), new Sutun("Bakiye", SutunTuru.Para, 1, false));
                // A row whose No is empty gets a null date cell, so it prints without a date.
                // Every other row shows its Tarih. The running Bakiye column is not summed.
                foreach (var r in s.CariEkstre(c.Id, f.Bas, f.Bit))
                    tablo.Satirlar.Add(new object[] { r.No == "" ? null : (object)r.Tarih, r.No, r.Tur, r.Aciklama, r.Borc, r.Alacak, r.Bakiye });
                return tablo;
            }
            // Open receivables and payables as of today, with the days overdue.
            case "vade":
            {
                // Customer names are loaded once for the Ad lookups in the loop.
                var cari = Cariler();
                // Only Kalan is summed. Tutar is the full document total, so adding it up would
                // count amounts already paid.
                var tablo = Yeni("Alacak / borç vade listesi", Tarih.Yaz(Bugun) + " itibarıyla açık belgeler",
                    new Sutun("Yön", SutunTuru.Metin, 1, false), new Sutun("Belge", SutunTuru.Metin, 1, false), new Sutun("Belge no", SutunTuru.Metin, 1, false), new Sutun("Cari", SutunTuru.Metin, 2, false),
                    new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Vade", SutunTuru.Tarih, 1, false), new Sutun("Gecikme (gün)", SutunTuru.Sayi, 1, false),
                    new Sutun("Tutar", SutunTuru.Para, 1, false), new Sutun("Kalan", SutunTuru.Para, 1, true));
                // The direction comes from b.Alacak. Days overdue are counted only when a due date
                // exists and is before today. For example, due on the 10th and today the 15th
                // gives 5, while a document due today, due later or with no due date shows 0.
                foreach (var b in s.AcikBelgeler())
                    tablo.Satirlar.Add(new object[] { b.Alacak ? "Alacak" : "Borç", b.Belge.No, b.Belge.BelgeNo, Ad(cari, b.Belge.CariId), b.Belge.Tarih, b.Belge.Vade, b.Belge.Vade is { } v && v < Bugun ? Bugun.DayNumber - v.DayNumber : 0, b.Belge.GenelKurus, b.Kalan });
                return tablo;
            }
            // Monthly VAT summary for one year, built from the document line items.
            case "kdv":
            {
                // The subtitle marks the figures as informational and drawn only from final
                // documents entered in this program.
                var t = Yeni($"KDV özeti — {yil}", "Bilgi amaçlıdır; yalnız bu programa girilen kesin belgelerden hesaplanır. Resmî beyan mali müşavirdedir.",
                    new Sutun("Ay", SutunTuru.Metin, 1.3, false), new Sutun("Satış matrahı", SutunTuru.Para, 1, true), new Sutun("Hesaplanan KDV", SutunTuru.Para, 1, true),
                    new Sutun("Alış matrahı", SutunTuru.Para, 1, true), new Sutun("İndirilecek KDV", SutunTuru.Para, 1, true), new Sutun("Fark", SutunTuru.Para, 1, true));
                // The same inclusive year bounds as the income report, applied to the document
                // date.
                var y1 = new DateOnly(yil, 1, 1);
                var y2 = new DateOnly(yil, 12, 31);
                // VAT is summed per line item, joined to final documents in the year, so each
                // line's own base and VAT feed the monthly figures.
                var kalemler = Db.BelgeKalemleri.AsNoTracking()
                    .Join(Db.Belgeler.AsNoTracking().Where(b => b.Durum == BelgeDurumu.Kesin && b.Tarih >= y1 && b.Tarih <= y2),
                        x => x.BelgeId, b => b.Id, (x, b) => new { b.Tarih, b.Tur, x.MatrahKurus, x.KdvKurus }).ToList();
                // As in the income report, all twelve months are written even when empty.
                for (int m = 1; m <= 12; m++)
                {
                    // Start of month m, used for both ends of the month filter on the next line.
                    var ayBaslangic = new DateOnly(yil, m, 1);
                    // The month's items are materialised once, and the four sums below reuse that
                    // list instead of filtering the whole year each time.
                    var bu0 = kalemler.Where(x => x.Tarih >= ayBaslangic && x.Tarih <= ayBaslangic.AddMonths(1).AddDays(-1)).ToList();
                    // MuhasebeServisi.Giris decides the side. Matching document types go to the
                    // sales base and computed VAT, and all others go to the purchase base and
                    // deductible VAT.
                    long hm = bu0.Where(x => MuhasebeServisi.Giris(x.Tur)).Sum(x => x.MatrahKurus), hk = bu0.Where(x => MuhasebeServisi.Giris(x.Tur)).Sum(x => x.KdvKurus);
                    // The purchase side is the complement of the sales side, so every item lands
                    // on exactly one side.
                    long im = bu0.Where(x => !MuhasebeServisi.Giris(x.Tur)).Sum(x => x.MatrahKurus), ik = bu0.Where(x => !MuhasebeServisi.Giris(x.Tur)).Sum(x => x.KdvKurus);
                    // Fark is computed VAT minus deductible VAT for the month alone. Nothing is
                    // carried over between months.
                    t.Satirlar.Add(new object[] { Tarih.AyAdi(m), hm, hk, im, ik, hk - ik });
                }
                // The note is set after the rows and lists what the summary does not cover.
                t.Not = "Devreden KDV, tevkifat, istisnalar ve diğer beyan kalemleri bu özete dahil değildir.";
                return t;
            }

            // --- Mali müşavir dışa aktarımı ---
            case "mm-belgeler":
            {
                // The lookup tables are loaded whole once, so the per-document loop below runs no
                // queries for names.
                var cariler = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id);
                // Category names keyed by Id. An unknown category id maps to an empty string.
                var katAdlari = Db.Kategoriler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
                // The VAT rates define a variable set of columns, sorted ascending. Each rate adds
                // a base column and a VAT column, so the row loop below must walk the same list in
                // the same order.
                var kdvOranlari = Db.KdvOranlari.AsNoTracking().Select(x => x.Oran).OrderBy(x => x).ToList();

                // The nine fixed leading columns match, in order, the nine cells that open each
                // row below.
                var sutunlar = new List<Sutun> {
                    new("Tarih", SutunTuru.Tarih, 1, false), new("Tür", SutunTuru.Metin, 1, false), new("Belge no", SutunTuru.Metin, 1, false), new("Kayıt no", SutunTuru.Metin, 1, false),
                    new("Cari", SutunTuru.Metin, 2, false), new("VKN/TCKN", SutunTuru.Metin, 1, false), new("Vergi dairesi", SutunTuru.Metin, 1, false),
                    new("Kategori", SutunTuru.Metin, 1, false), new("Açıklama", SutunTuru.Metin, 2, false) };
                // Two columns per rate, in ascending order. For example, rates 10 and 20 add four
                // columns, which with nine leading and five trailing columns gives 18 in total.
                foreach (int oran in kdvOranlari)
                {
                    sutunlar.Add(new Sutun($"Matrah %{oran}", SutunTuru.Para, 1, true));
                    sutunlar.Add(new Sutun($"KDV %{oran}", SutunTuru.Para, 1, true));
                }
                // The fixed trailing columns must stay in step with the values appended at the end
                // of each row.
                sutunlar.AddRange(new Sutun[] { new("Toplam matrah", SutunTuru.Para, 1, true), new("Toplam KDV", SutunTuru.Para, 1, true), new("Genel toplam", SutunTuru.Para, 1, true), new("Vade", SutunTuru.Tarih, 1, false), new("Ödenen", SutunTuru.Para, 1, true) });

                // Yeni gets no columns here, because the list depends on the rate table.
                var t = Yeni("Mali müşavir — belgeler", Aralik(f));
                // The columns are set after construction because the list is built dynamically.
                t.Sutunlar = sutunlar;
                // Landscape layout, because the rate columns can make the table wide.
                t.Yatay = true;

                // Kalemler is loaded with each document so the per-rate sums run in memory.
                var ust = Db.Belgeler.AsNoTracking().Include(b => b.Kalemler).Where(b => b.Durum == BelgeDurumu.Kesin);
                // Unlike the yearly reports, an empty range applies no bound, so every final
                // document is exported.
                if (f.Bas is { } qbas) ust = ust.Where(b => b.Tarih >= qbas);
                if (f.Bit is { } qbit) ust = ust.Where(b => b.Tarih <= qbit);
                // Ordering by date then Id gives a stable order for documents on the same day.
                foreach (var b in ust.OrderBy(b => b.Tarih).ThenBy(b => b.Id).ToList())
                {
                    // A missing or deleted customer yields blank name and tax fields rather than
                    // an error.
                    Cari? c = b.CariId is { } cid ? cariler.GetValueOrDefault(cid) : null;
                    // The cells follow the leading columns. The type goes through
                    // MuhasebeServisi.TurAd, and a missing category gives an empty cell.
                    var satir = new List<object> { b.Tarih, Servisler.MuhasebeServisi.TurAd(b.Tur), b.BelgeNo, b.No, c?.Ad ?? "", c?.VergiNo ?? "", c?.VergiDairesi ?? "", b.KategoriId is { } k ? katAdlari.GetValueOrDefault(k, "") : "", b.Aciklama };
                    // Same list and same order as the header loop, so each pair of sums falls
                    // under its own rate's columns.
                    foreach (int oran in kdvOranlari)
                    {
                        // Items are grouped by exact rate equality. An item whose rate is not in
                        // the rate table still counts in the totals but in no per-rate column.
                        satir.Add(b.Kalemler.Where(x => x.KdvOran == oran).Sum(x => x.MatrahKurus));
                        // The items are filtered a second time for the VAT sum of the same rate.
                        satir.Add(b.Kalemler.Where(x => x.KdvOran == oran).Sum(x => x.KdvKurus));
                    }
                    // s.Odenen runs once per document.
                    satir.AddRange(new object[] { b.MatrahKurus, b.KdvKurus, b.GenelKurus, b.Vade, s.Odenen(b.Id) });
                    // The list becomes the object array the table stores, and its length must
                    // equal the column count.
                    t.Satirlar.Add(satir.ToArray());
                }
                return t;
            }
            // Accountant export of non-cancelled cash movements: collections, payments and
            // transfers.
            case "mm-hareketler":
            {
                // Lookups for customer names, account names and document references are built
                // before the loop.
                var cariler = Cariler();
                // Account names keyed by Id. An unknown id gives an empty cell.
                var hesaplar = Db.Hesaplar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
                // The document reference shows BelgeNo when it is filled, otherwise the internal
                // No.
                var evraklar = Db.Belgeler.AsNoTracking().ToDictionary(x => x.Id, x => x.BelgeNo != "" ? x.BelgeNo : x.No);
                // Tutar has the flag off, so the mixed movement types are not added together in a
                // total row.
                var t = Yeni("Mali müşavir — tahsilat / ödeme / virman", Aralik(f),
                    new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("İşlem", SutunTuru.Metin, 1, false), new Sutun("Kayıt no", SutunTuru.Metin, 1, false),
                    new Sutun("Hesap", SutunTuru.Metin, 1, false), new Sutun("Hedef hesap", SutunTuru.Metin, 1, false), new Sutun("Cari", SutunTuru.Metin, 2, false),
                    new Sutun("Belge", SutunTuru.Metin, 1, false), new Sutun("Yöntem", SutunTuru.Metin, 1, false), new Sutun("Açıklama", SutunTuru.Metin, 2, false), new Sutun("Tutar", SutunTuru.Para, 1, false));
                // Cancelled movements are excluded before the date bounds are added.
                var ust = Db.Hareketler.AsNoTracking().Where(h => !h.Iptal);
                // Each bound is added only when set, so an empty range returns every non-cancelled
                // movement.
                if (f.Bas is { } qbas) ust = ust.Where(h => h.Tarih >= qbas);
                if (f.Bit is { } qbit) ust = ust.Where(h => h.Tarih <= qbit);
                // The target account cell is filled only when HedefHesapId is set. The document
                // cell uses the BelgeNo-or-No text prepared above.
                foreach (var h in ust.OrderBy(h => h.Tarih).ThenBy(h => h.Id).ToList())
                    t.Satirlar.Add(new object[] { h.Tarih, Servisler.MuhasebeServisi.TurAd(h.Tur), h.No, hesaplar.GetValueOrDefault(h.HesapId, ""), h.HedefHesapId is { } hk ? hesaplar.GetValueOrDefault(hk, "") : "", Ad(cariler, h.CariId), h.BelgeId is { } bf ? evraklar.GetValueOrDefault(bf, "") : "", h.Yontem, h.Aciklama, h.TutarKurus });
                return t;
            }
            // Accountant export of the customer and supplier master data with current balances.
            case "mm-cariler":
            {
                // The subtitle is empty because the list is not limited by any filter.
                var t = Yeni("Mali müşavir — cariler", "", new Sutun("Kod", SutunTuru.Metin, 1, false), new Sutun("Tür", SutunTuru.Metin, 1, false), new Sutun("Ad / unvan", SutunTuru.Metin, 2.5, false),
                    new Sutun("VKN/TCKN", SutunTuru.Metin, 1, false), new Sutun("Vergi dairesi", SutunTuru.Metin, 1, false), new Sutun("E-posta", SutunTuru.Metin, 1.5, false),
                    new Sutun("Telefon", SutunTuru.Metin, 1, false), new Sutun("Adres", SutunTuru.Metin, 2.5, false), new Sutun("Bakiye", SutunTuru.Para, 1, false));
                // Every account is listed in name order, inactive ones included, with one
                // s.CariBakiye call each.
                foreach (var c in Db.Cariler.AsNoTracking().OrderBy(x => x.Ad).ToList())
                    t.Satirlar.Add(new object[] { c.Kod, c.Tur.ToString(), c.Ad, c.VergiNo, c.VergiDairesi, c.Eposta, c.Telefon, c.Adres, s.CariBakiye(c.Id) });
                // A customer list has no meaningful totals, so the total row is turned off.
                t.ToplamSatiri = false;
                return t;
            }

            // Monthly timesheet grid for one month, optionally limited to one site.
            case "puantaj":
            {
                // yil and ay come from the filter or from today. The site filter is passed to the
                // service, and the result supplies the day count, the rows and the holiday flags.
                var p = new Servisler.PersonelServisi(Db, O).AylikTablo(yil, ay, f.SantiyeId);
                // The two leading columns match the name and role cells at the start of each row.
                var sutunlar = new List<Sutun> { new("Personel", SutunTuru.Metin, 2.4, false), new("Görev", SutunTuru.Metin, 1.4, false) };
                // One narrow column per day of the month, so the column count changes with the
                // month length (28–31).
                for (int g = 1; g <= p.GunSayisi; g++) sutunlar.Add(new Sutun(g.ToString(), SutunTuru.Metin, 0.42, false));
                // Seven trailing columns. Saat and FM hold minutes, shown with the Sure type, and
                // the others hold counts.
                sutunlar.AddRange(new Sutun[] { new("Gün", SutunTuru.Sayi, 0.5, true), new("Saat", SutunTuru.Sure, 0.6, true), new("FM", SutunTuru.Sure, 0.55, true), new("İzin", SutunTuru.Sayi, 0.5, true),
                    new("Rapor", SutunTuru.Sayi, 0.55, true), new("Devamsız", SutunTuru.Sayi, 0.6, true), new("Tatil çal.", SutunTuru.Sayi, 0.6, true) });
                // With a site filter, the site name goes in front of the code legend.
                var t = Yeni($"Aylık puantaj — {Tarih.AyAdi(ay)} {yil}", (f.SantiyeId is { } sid ? Ad(Santiyeler(), sid) + " · " : "") + "Ç çalıştı · İ izin · R rapor · D devamsız · HT hafta tatili · RT resmî tatil · FM fazla mesai");
                t.Sutunlar = sutunlar;
                t.Yatay = true;
                // Renkler starts empty and gains one colour array per row, so it must stay the
                // same length as Satirlar.
                t.Renkler = new List<string[]>();
                // Rows of staff who have left are not printed.
                foreach (var sat in p.Satirlar.Where(x => x.Personel.Durum != PersonelDurumu.Ayrildi))
                {
                    // The name and role are the first two cells of each row.
                    var satir = new List<object> { sat.Personel.AdSoyad, sat.Personel.Gorev };
                    // Null colours for the name and role cells keep the colour list aligned with
                    // the cells.
                    var renkler = new List<string?> { null, null };
                    // Colour lists run parallel to the cells, with null for the name and role
                    // columns. A day's own colour is used only when it is exactly seven characters
                    // long, as in a "#RRGGBB" value; otherwise holidays get grey and other days
                    // get no colour.
                    for (int i = 0; i < p.GunSayisi; i++) { satir.Add(sat.Gunler[i].Metin); renkler.Add(sat.Gunler[i].Renk is { Length: 7 } rr ? rr : (p.TatilGunleri[i] ? "#EEEEEE" : (string?)null)); }
                    // The pay type decides which of Gün and Saat is filled for this person.
                    bool saatli = sat.Personel.UcretTuru == UcretTuru.Saatlik;
                    // The values must match the trailing column order. For hourly staff the day
                    // count is null and the minutes go to Saat. Daily staff show the day
                    // coefficient and others show the worked days.
                    satir.AddRange(new object?[] { saatli ? null : (sat.Personel.UcretTuru == UcretTuru.Gunluk ? sat.GunKatsayi : sat.CalisilanGun), saatli ? sat.CalisilanDk : null, sat.FazlaDk, sat.Izin, sat.Rapor, sat.Devamsiz, sat.TatilCalisma });
                    // The row and its colours are added together, so index i in Satirlar matches
                    // index i in Renkler.
                    t.Satirlar.Add(satir.ToArray());
                    t.Renkler.Add(renkler.ToArray());
                }
                // The note says the timesheet is for management use only.
                t.Not = "Yönetim amaçlı puantajdır; resmî bordro / SGK bildirgesi yerine geçmez.";
                return t;
            }
            // Two reports share one loading step and differ only in how the day records are
            // filtered.
            case "fazla-mesai":
            case "devamsizlik":
            {
                // The default range starts on the first day of the chosen or current month and
                // ends today.
                var bas = f.Bas ?? new DateOnly(yil, ay, 1);
                // With no end date the range runs to today. For example, ay = 3 with no dates,
                // viewed in June, covers 1 March up to today.
                var bit = f.Bit ?? Bugun;
                // Staff names keyed by Id for the Ad lookups.
                var per = Personeller();
                // Timesheet codes keyed by Id. The absence filter reads this dictionary with its
                // indexer, so every code a day record points to must be present.
                var kod = Db.PuantajKodlari.AsNoTracking().ToDictionary(x => x.Id);
                // The day records for the range are loaded once and filtered per report.
                var parcalar = Db.PuantajGunleri.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit).ToList();
                RaporTablo t;
                // The key picks the table, and both branches assign t before the shared return.
                if (anahtar == "fazla-mesai")
                {
                    // Normal and Fazla mesai are durations in minutes and both are summed.
                    t = Yeni("Fazla mesai", Tarih.Yaz(bas) + " – " + Tarih.Yaz(bit),
                        new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Personel", SutunTuru.Metin, 2, false), new Sutun("Normal", SutunTuru.Sure, 1, true),
                        new Sutun("Fazla mesai", SutunTuru.Sure, 1, true), new Sutun("Şantiye / atölye", SutunTuru.Metin, 2, false), new Sutun("Açıklama", SutunTuru.Metin, 2, false));
                    // Site and workshop names, used for the place column of each overtime row.
                    var ol = Santiyeler();
                    // Workshop names keyed by Id. A day record with no site uses this dictionary
                    // for its place cell.
                    var ont = Db.Atolyeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
                    // Only days with overtime minutes are listed.
                    foreach (var p in parcalar.Where(x => x.FazlaDk > 0).OrderBy(x => x.Tarih))
                        t.Satirlar.Add(new object[] { p.Tarih, Ad(per, p.PersonelId), p.NormalDk, p.FazlaDk, p.SantiyeId is not null ? Ad(ol, p.SantiyeId) : Ad(ont, p.AtolyeId), p.Aciklama });
                }
                else
                {
                    // Only the date, person, code and note are shown for each absence.
                    t = Yeni("Devamsızlık", Tarih.Yaz(bas) + " – " + Tarih.Yaz(bit),
                        new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Personel", SutunTuru.Metin, 2, false), new Sutun("Kod", SutunTuru.Metin, 1, false), new Sutun("Açıklama", SutunTuru.Metin, 3, false));
                    // There are no amounts to total, so the total row is off.
                    t.ToplamSatiri = false;
                    // A day counts as an absence only if its code is marked for absence and is not
                    // a working code.
                    foreach (var p in parcalar.Where(x => x.KodId is not null && kod[x.KodId.Value].Tur == PuantajKoduTuru.Devamsiz && !kod[x.KodId.Value].CalismaSayilir).OrderBy(x => x.Tarih))
                        t.Satirlar.Add(new object[] { p.Tarih, Ad(per, p.PersonelId), kod[p.KodId!.Value].Kod, p.Aciklama });
                }
                // Shared return for both reports.
                return t;
            }
            // Leave and sick-leave records that overlap the filter range.
            case "izin":
            {
                // Staff names keyed by Id.
                var per = Personeller();
                // Only Gün is summed, giving the total leave days of the listed records.
                var t = Yeni("İzin / rapor kayıtları", Aralik(f), new Sutun("Personel", SutunTuru.Metin, 2, false), new Sutun("Tür", SutunTuru.Metin, 1, false),
                    new Sutun("Başlangıç", SutunTuru.Tarih, 1, false), new Sutun("Bitiş", SutunTuru.Tarih, 1, false), new Sutun("Gün", SutunTuru.Sayi, 1, true), new Sutun("Açıklama", SutunTuru.Metin, 2, false));
                // The filter runs in memory and keeps any leave that overlaps the range. The day
                // count is inclusive, so the 1st to the 3rd gives 3.
                foreach (var i in Db.Izinler.AsNoTracking().ToList().Where(x => f.Bas is not { } qbas || x.Bitis >= qbas).Where(x => f.Bit is not { } qbit || x.Baslangic <= qbit).OrderBy(x => x.Baslangic))
                    t.Satirlar.Add(new object[] { Ad(per, i.PersonelId), i.Tur, i.Baslangic, i.Bitis, i.Bitis.DayNumber - i.Baslangic.DayNumber + 1, i.Aciklama });
                // Rows are ordered by leave start date.
                return t;
            }
            // Machines currently handed out to staff, for one person or for all.
            case "personel-zimmet":
            {
                // The machine service supplies the active handovers.
                var ms = new Servisler.MakineServisi(Db, O);
                var per = Personeller();
                // The subtitle names the chosen person, or says all staff when none is chosen.
                var t = Yeni("Personel bazlı makine envanteri", f.PersonelId is { } pid ? Ad(per, pid) : "Bütün personel",
                    new Sutun("Personel", SutunTuru.Metin, 2, false), new Sutun("Envanter no", SutunTuru.Metin, 1, false), new Sutun("Makine", SutunTuru.Metin, 2, false),
                    new Sutun("Marka / model", SutunTuru.Metin, 1.5, false), new Sutun("Teslim", SutunTuru.TarihSaat, 1, false), new Sutun("Teslim eden", SutunTuru.Metin, 1, false),
                    new Sutun("Şantiye / konum", SutunTuru.Metin, 1.5, false), new Sutun("Beklenen iade", SutunTuru.Tarih, 1, false), new Sutun("Durum", SutunTuru.Metin, 1, false));
                // The Durum cell shows the overdue mark when the handover is late and the recorded
                // delivery condition otherwise. The site name is used when present and the
                // location text when not.
                t.ToplamSatiri = false;
                // Sorted by person name, so each person's items stay together.
                foreach (var z in ms.AktifZimmetler(f.PersonelId).OrderBy(z => z.Personel))
                    t.Satirlar.Add(new object[] { z.Personel, z.Makine.EnvanterNo, z.Makine.Ad, (z.Makine.Marka + " " + z.Makine.Model).Trim(), z.Zimmet.Baslangic, z.Zimmet.TeslimEden,
                        z.Santiye != "" ? z.Santiye : z.Konum, z.Zimmet.BeklenenIade, z.Gecikti ? "İADE GECİKTİ" : z.Zimmet.TeslimDurumu });
                return t;
            }
            // Two stock reports share this case, and the key decides the depot argument and the
            // critical-only flag.
            case "stok-mevcut":
            case "stok-kritik":
            {
                // The critical-stock report ignores the depot filter and always checks every
                // depot.
                var ss = new Servisler.StokServisi(Db, O).StokListesi(anahtar == "stok-kritik" ? null : f.DepoId, anahtar == "stok-kritik");
                // The subtitle uses f.DepoId for both keys.
                var t = Yeni(anahtar == "stok-kritik" ? "Kritik stok" : "Mevcut stok", f.DepoId is { } ddd ? Ad(Depolar(), ddd) : "Bütün depolar",
                    new Sutun("Kod", SutunTuru.Metin, 1, false), new Sutun("Ürün", SutunTuru.Metin, 2.5, false), new Sutun("Tür", SutunTuru.Metin, 1, false), new Sutun("Depo", SutunTuru.Metin, 1.5, false),
                    new Sutun("Raf", SutunTuru.Metin, 1, false), new Sutun("Miktar", SutunTuru.Miktar, 1, false), new Sutun("Birim", SutunTuru.Metin, 0.6, false), new Sutun("Min. stok", SutunTuru.Miktar, 1, false),
                    new Sutun("Ort. maliyet", SutunTuru.Para, 1, false), new Sutun("Değer", SutunTuru.Para, 1, true));
                // The value cell multiplies the quantity by Para.Tl of the average cost and
                // converts the product back with Para.Kurus, so a fractional quantity still gives
                // a whole kuruş figure. Only Değer is summed.
                foreach (var r in ss)
                    t.Satirlar.Add(new object[] { r.Urun.Kod, r.Urun.Ad, Servisler.StokServisi.TurAd(r.Urun.Tur), r.Depo, r.Urun.Raf, r.Miktar, r.Urun.Birim, r.Urun.MinStok, r.OrtalamaMaliyet,
                        Para.Kurus(r.Miktar * Para.Tl(r.OrtalamaMaliyet)) });
                // Each critical row gets six colour entries, five nulls and then red at index 5,
                // the Miktar cell. The later columns have no entry.
                if (anahtar == "stok-kritik")
                    t.Renkler = ss.Select(_ => Enumerable.Repeat<string>(null!, 5).Append("#FFCDD2").ToArray()).ToList();
                return t;
            }
            // Three movement reports read the same movement list and differ only in the filter on
            // movement type.
            case "stok-hareket":
            case "fire":
            case "uretim-tuketim":
            {
                // Product, depot and site lookups are built once before the loop.
                var urunler = Urunler(); var depolar = Depolar(); var ol = Santiyeler();
                // The depot and the date range come from the filter. The first argument is passed
                // as null.
                var hareketler = new Servisler.StokServisi(Db, O).Hareketler(null, f.DepoId, f.Bas, f.Bit);
                // The report types are narrowed in memory after the service returns every movement
                // for the range.
                if (anahtar == "uretim-tuketim") hareketler = hareketler.Where(x => x.Tur is StokHareketTuru.UretimGiris or StokHareketTuru.UretimTuketim).ToList();
                // The waste report keeps only Fire movements. The plain movement report keeps
                // every type.
                if (anahtar == "fire") hareketler = hareketler.Where(x => x.Tur == StokHareketTuru.Fire).ToList();
                // The title is picked by key. Any key other than the two named ones gets the
                // general title.
                var t = Yeni(anahtar switch { "fire" => "Fire", "uretim-tuketim" => "Üretim tüketimi ve üretim girişleri", _ => "Stok hareketleri" }, Aralik(f),
                    new Sutun("Zaman", SutunTuru.TarihSaat, 1, false), new Sutun("Fiş", SutunTuru.Metin, 1, false), new Sutun("İşlem", SutunTuru.Metin, 1.5, false), new Sutun("Ürün", SutunTuru.Metin, 2, false),
                    new Sutun("Depo", SutunTuru.Metin, 1.5, false), new Sutun("Miktar", SutunTuru.Miktar, 1, false), new Sutun("Birim", SutunTuru.Metin, 0.6, false), new Sutun("Maliyet", SutunTuru.Para, 1, true),
                    new Sutun("Şantiye", SutunTuru.Metin, 1, false), new Sutun("Teslim eden", SutunTuru.Metin, 1, false), new Sutun("Teslim alan", SutunTuru.Metin, 1, false), new Sutun("Açıklama", SutunTuru.Metin, 2, false));
                // Rows are ordered by time. Movements at the same moment keep the order the
                // service returned them in.
                foreach (var h in hareketler.OrderBy(x => x.Zaman))
                {
                    // The product may be missing from the lookup. Then the name prints as "?" and
                    // the unit as empty.
                    var u = urunler.GetValueOrDefault(h.UrunId);
                    // Cost uses the absolute quantity, so an outgoing line with a negative
                    // quantity still shows a positive cost. For example, -4 at 250 kuruş each
                    // gives 1000.
                    t.Satirlar.Add(new object[] { h.Zaman, h.FisNo, Servisler.StokServisi.TurAd(h.Tur), u?.Ad ?? "?", Ad(depolar, h.DepoId), h.Miktar, u?.Birim ?? "",
                        Para.Kurus(Math.Abs(h.Miktar) * Para.Tl(h.BirimMaliyetKurus)), Ad(ol, h.SantiyeId), h.TeslimEden, h.TeslimAlan, h.Aciklama });
                }
                return t;
            }
            // Work order list and completed jobs share this case.
            case "is-emirleri":
            case "tamamlanan-isler":
            {
                // Customer, staff and workshop name lookups for the row cells.
                var cari = Cariler(); var per = Personeller(); var ont = Db.Atolyeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
                // true passes closed work orders as well, so completed jobs are available for the
                // second report, which keeps those whose delivery date falls in the range.
                var emirler = new Servisler.AtolyeServisi(Db, O).IsEmirleri(true);
                // The plain list keeps every order the service returned, open and closed, while
                // the completed-jobs report narrows it by status and target delivery date.
                if (anahtar == "tamamlanan-isler") emirler = emirler.Where(x => x.Durum == IsEmriDurumu.TeslimEdildi && (f.Bas is null || x.HedefTeslim >= f.Bas) && (f.Bit is null || x.HedefTeslim <= f.Bit)).ToList();
                // The plain list has no subtitle, and the completed-jobs report shows the date
                // range.
                var t = Yeni(anahtar == "is-emirleri" ? "İş emirleri ve üretim durumları" : "Tamamlanan işler", anahtar == "is-emirleri" ? "" : Aralik(f),
                    new Sutun("No", SutunTuru.Metin, 1, false), new Sutun("İş", SutunTuru.Metin, 2.5, false), new Sutun("Müşteri", SutunTuru.Metin, 1.5, false), new Sutun("Ölçü", SutunTuru.Metin, 1, false),
                    new Sutun("Miktar", SutunTuru.Miktar, 1, false), new Sutun("Birim", SutunTuru.Metin, 0.6, false), new Sutun("Atölye", SutunTuru.Metin, 1, false), new Sutun("Sorumlu", SutunTuru.Metin, 1, false),
                    new Sutun("Başlangıç", SutunTuru.Tarih, 1, false), new Sutun("Hedef", SutunTuru.Tarih, 1, false), new Sutun("Durum", SutunTuru.Metin, 1, false));
                t.ToplamSatiri = false;
                // Olcu builds the size text from length, width and height. Rows keep the service's
                // order.
                foreach (var e in emirler)
                    t.Satirlar.Add(new object[] { e.No, e.Aciklama, Ad(cari, e.CariId), Olcu(e.Uzunluk, e.Genislik, e.Yukseklik), e.Miktar, e.Birim, Ad(ont, e.AtolyeId), Ad(per, e.SorumluPersonelId), e.Baslangic, e.HedefTeslim, Servisler.AtolyeServisi.DurumAd(e.Durum) });
                return t;
            }
            // Material needs of open work orders, with shortages highlighted.
            case "malzeme-ihtiyac":
            {
                var a = new Servisler.AtolyeServisi(Db, O);
                // The subtitle says open work orders, which matches passing false below.
                var t = Yeni("Malzeme ihtiyaçları", "Açık iş emirleri", new Sutun("İş emri", SutunTuru.Metin, 1, false), new Sutun("Malzeme", SutunTuru.Metin, 2, false), new Sutun("Depo", SutunTuru.Metin, 1, false),
                    new Sutun("Gereken", SutunTuru.Miktar, 1, false), new Sutun("Tüketilen", SutunTuru.Miktar, 1, false), new Sutun("Mevcut", SutunTuru.Miktar, 1, false), new Sutun("Kullanılabilir", SutunTuru.Miktar, 1, false),
                    new Sutun("Eksik", SutunTuru.Miktar, 1, false), new Sutun("Birim", SutunTuru.Metin, 0.6, false));
                t.ToplamSatiri = false;
                // Renkler starts empty and gets one entry per material row.
                t.Renkler = new List<string[]>();
                // For each open order, the material lines come from a second service call.
                foreach (var e in a.IsEmirleri(false))
                    foreach (var m in a.MalzemeIhtiyaci(e.Id))
                    {
                        // Nine cells, in the same order as the nine columns.
                        t.Satirlar.Add(new object[] { e.No, m.Urun.Ad, m.Depo, m.Satir.Gereken, m.Satir.Tuketilen, m.Mevcut, m.Kullanilabilir, m.Eksik, m.Urun.Birim });
                        // Only the Eksik cell (index 7) turns red when there is a shortage. The
                        // array length must equal the nine columns.
                        t.Renkler.Add(m.Eksik > 0 ? new[] { null, null, null, null, null, null, null, "#FFCDD2", null } : new string?[9]);
                    }
                return t;
            }
            // Order list with invoiced and collected amounts from the workshop service.
            case "siparisler":
            {
                // The three amount columns are summed, and the total includes VAT.
                var t = Yeni("Siparişler", "", new Sutun("No", SutunTuru.Metin, 1, false), new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Müşteri", SutunTuru.Metin, 2, false), new Sutun("Teslim", SutunTuru.Tarih, 1, false),
                    new Sutun("Durum", SutunTuru.Metin, 1, false), new Sutun("İş emri", SutunTuru.Sayi, 1, false), new Sutun("Tutar (KDV dahil)", SutunTuru.Para, 1, true), new Sutun("Faturalanan", SutunTuru.Para, 1, true), new Sutun("Tahsil edilen", SutunTuru.Para, 1, true));
                // Rows keep the service's order, and the status text comes from
                // AtolyeServisi.DurumAd.
                foreach (var o in new Servisler.AtolyeServisi(Db, O).Siparisler())
                    t.Satirlar.Add(new object[] { o.Siparis.No, o.Siparis.Tarih, o.Cari, o.Siparis.TeslimTarihi, Servisler.AtolyeServisi.DurumAd(o.Siparis.Durum), o.IsEmri, o.ToplamKurus, o.Faturalanan, o.Tahsil });
                return t;
            }
            // Machine inventory and the faulty-machine list share this case.
            case "makine-envanter":
            case "arizalar":
            {
                var ms = new Servisler.MakineServisi(Db, O); var per = Personeller();
                // Machine location names keyed by Id. A machine with no location gets an empty
                // cell.
                var ana = Db.MakineKonumlari.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
                // Only the inventory report passes true; the fault report then keeps just faulty
                // or in-maintenance machines.
                var m = ms.Makineler(null, anahtar == "makine-envanter");
                // Only faulty machines and machines under maintenance stay in the fault list.
                if (anahtar == "arizalar") m = m.Where(x => x.Durum is MakineDurumu.Arizali or MakineDurumu.Bakimda).ToList();
                // Only the purchase price column is summed.
                var t = Yeni(anahtar == "arizalar" ? "Arızalı / bakımdaki makineler" : "Makine ve demirbaş envanteri", "",
                    new Sutun("Envanter no", SutunTuru.Metin, 1, false), new Sutun("Ad", SutunTuru.Metin, 2, false), new Sutun("Marka", SutunTuru.Metin, 1, false), new Sutun("Model", SutunTuru.Metin, 1, false), new Sutun("Seri no", SutunTuru.Metin, 1, false),
                    new Sutun("Kategori", SutunTuru.Metin, 1, false), new Sutun("Durum", SutunTuru.Metin, 1, false), new Sutun("Konum", SutunTuru.Metin, 1.5, false), new Sutun("Sorumlu", SutunTuru.Metin, 1.5, false),
                    new Sutun("Alış", SutunTuru.Tarih, 1, false), new Sutun("Garanti", SutunTuru.Tarih, 1, false), new Sutun("Sonraki bakım", SutunTuru.Tarih, 1, false), new Sutun("Alış fiyatı", SutunTuru.Para, 1, true));
                // The status text comes from MakineServisi.DurumAd, and the responsible person is
                // looked up by Id.
                foreach (var x in m)
                    t.Satirlar.Add(new object[] { x.EnvanterNo, x.Ad, x.Marka, x.Model, x.SeriNo, x.Kategori, MakineServisi.DurumAd(x.Durum), x.KonumId is { } kk ? ana.GetValueOrDefault(kk, "") : "", Ad(per, x.SorumluPersonelId), x.SatinAlmaTarihi, x.GarantiBitis, x.SonrakiBakim, x.AlisFiyatKurus });
                return t;
            }
            // Three views of current machine handovers share one table layout.
            case "makine-geciken":
            case "makine-santiyede":
            case "makine-personelde":
            {
                var ms = new Servisler.MakineServisi(Db, O);
                // Late returns come from GecikenIadeler. The site view keeps handovers that have a
                // site, with the site filter applied. The staff view takes all active handovers
                // without any person filter.
                var zimmetler = anahtar switch
                {
                    "makine-geciken" => ms.GecikenIadeler(),
                    "makine-santiyede" => ms.AktifZimmetler(null, f.SantiyeId).Where(z => z.Zimmet.SantiyeId is not null).ToList(),
                    _ => ms.AktifZimmetler()
                };
                // The title is chosen by key, and the subtitle states today's date.
                var t = Yeni(anahtar switch { "makine-geciken" => "Geciken makine iadeleri", "makine-santiyede" => "Şantiyedeki makineler", _ => "Personeldeki makineler" }, Tarih.Yaz(Bugun) + " itibarıyla",
                    new Sutun("Envanter no", SutunTuru.Metin, 1, false), new Sutun("Makine", SutunTuru.Metin, 2, false), new Sutun("Personel", SutunTuru.Metin, 1.5, false), new Sutun("Şantiye", SutunTuru.Metin, 1.5, false),
                    new Sutun("Konum", SutunTuru.Metin, 1.5, false), new Sutun("Teslim", SutunTuru.TarihSaat, 1, false), new Sutun("Teslim eden", SutunTuru.Metin, 1, false), new Sutun("Beklenen iade", SutunTuru.Tarih, 1, false), new Sutun("Gecikme (gün)", SutunTuru.Sayi, 1, false));
                t.ToplamSatiri = false;
                // The delay is counted only when the handover is marked late, and it uses
                // BeklenenIade, which must then have a value. For example, expected back on the
                // 1st and today the 4th gives 3.
                foreach (var z in zimmetler)
                    t.Satirlar.Add(new object[] { z.Makine.EnvanterNo, z.Makine.Ad, z.Personel, z.Santiye, z.Konum, z.Zimmet.Baslangic, z.Zimmet.TeslimEden, z.Zimmet.BeklenenIade, z.Gecikti ? Bugun.DayNumber - z.Zimmet.BeklenenIade!.Value.DayNumber : 0 });
                return t;
            }
            // Machine movement log, optionally for one machine and a date range.
            case "makine-hareket":
            {
                // The whole machine table is loaded once to fill the inventory number and name
                // cells.
                var makineler = Db.Makineler.AsNoTracking().ToDictionary(x => x.Id);
                var ana = Db.MakineKonumlari.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
                // AsQueryable lets the optional filters below join the same query before it runs.
                var q = Db.MakineHareketleri.AsNoTracking().AsQueryable();
                // With no machine chosen, movements of all machines are listed.
                if (f.MakineId is { } mid) q = q.Where(x => x.MakineId == mid);
                // Date bounds are widened to whole days: the start at midnight and the end at the
                // last moment of the day.
                if (f.Bas is { } bas) q = q.Where(x => x.Zaman >= bas.ToDateTime(TimeOnly.MinValue));
                if (f.Bit is { } bit) q = q.Where(x => x.Zaman <= bit.ToDateTime(TimeOnly.MaxValue));
                // The subtitle comes from Aralik(f), and the columns hold text with no totals.
                var t = Yeni("Makine hareketleri", Aralik(f), new Sutun("Zaman", SutunTuru.TarihSaat, 1, false), new Sutun("Envanter no", SutunTuru.Metin, 1, false), new Sutun("Makine", SutunTuru.Metin, 1.6, false),
                    new Sutun("İşlem", SutunTuru.Metin, 1.4, false), new Sutun("Kimden", SutunTuru.Metin, 1.4, false), new Sutun("Kime", SutunTuru.Metin, 1.4, false),
                    new Sutun("Nereden", SutunTuru.Metin, 1, false), new Sutun("Nereye", SutunTuru.Metin, 1, false), new Sutun("Durum", SutunTuru.Metin, 1, false), new Sutun("Açıklama", SutunTuru.Metin, 2, false), new Sutun("Kaydeden", SutunTuru.Metin, 1, false));
                t.ToplamSatiri = false;
                // The result is capped at 20000 movements to limit the table size; older ones come
                // first.
                foreach (var h in q.OrderBy(x => x.Zaman).ThenBy(x => x.Id).Take(20000).ToList())
                {
                    // A movement whose machine is no longer in the dictionary prints with empty
                    // inventory number and name.
                    var mk = makineler.GetValueOrDefault(h.MakineId);
                    // The type text comes from MakineServisi.TurAd, and location ids become names
                    // through the location lookup.
                    t.Satirlar.Add(new object[] { h.Zaman, mk?.EnvanterNo ?? "", mk?.Ad ?? "", MakineServisi.TurAd(h.Tur), h.Kimden, h.Kime,
                        h.KonumdanId is { } kk ? ana.GetValueOrDefault(kk, "") : "", h.KonumaId is { } kv ? ana.GetValueOrDefault(kv, "") : "", h.Durum, h.Aciklama, h.Olusturan });
                }
                return t;
            }
            // Full handover and return history of machines.
            case "zimmetler":
            {
                var t = Yeni("Zimmet / devir geçmişi", Aralik(f), new Sutun("Envanter no", SutunTuru.Metin, 1, false), new Sutun("Makine", SutunTuru.Metin, 1.6, false),
                    new Sutun("Personel", SutunTuru.Metin, 1.4, false), new Sutun("Şantiye", SutunTuru.Metin, 1, false), new Sutun("Teslim", SutunTuru.TarihSaat, 1, false), new Sutun("Teslim eden", SutunTuru.Metin, 1, false),
                    new Sutun("Teslim durumu", SutunTuru.Metin, 1, false), new Sutun("Bitiş", SutunTuru.TarihSaat, 1, false), new Sutun("Bitiş türü", SutunTuru.Metin, 1, false),
                    new Sutun("Getiren / devralan", SutunTuru.Metin, 1.4, false), new Sutun("Teslim alan", SutunTuru.Metin, 1, false), new Sutun("İade durumu", SutunTuru.Metin, 1, false), new Sutun("Eksik / hasar", SutunTuru.Metin, 2, false));
                // There are no amounts to total, so the total row is off.
                t.ToplamSatiri = false;
                var ms = new Servisler.MakineServisi(Db, O);
                // The person, site and date range are passed to the service. Bitiş türü shows
                // AKTİF while there is no end, "İade" when BitisTuru is "Iade" and "Devir" for any
                // other value. Missing-accessory and damage texts are joined with " · ", and empty
                // parts are skipped.
                foreach (var z in ms.ZimmetGecmisi(null, f.PersonelId, f.SantiyeId, f.Bas, f.Bit))
                    t.Satirlar.Add(new object[] { z.Makine.EnvanterNo, z.Makine.Ad, z.Personel, z.Santiye, z.Zimmet.Baslangic, z.Zimmet.TeslimEden, z.Zimmet.TeslimDurumu,
                        z.Zimmet.Bitis, z.Zimmet.Bitis is null ? "AKTİF" : (z.Zimmet.BitisTuru == "Iade" ? "İade" : "Devir"), z.Zimmet.IadeGetiren, z.Zimmet.IadeTeslimAlan, z.Zimmet.IadeDurumu,
                        string.Join(" · ", new[] { z.Zimmet.EksikAksesuar, z.Zimmet.HasarAciklama }.Where(x => x != "")) });
                return t;
            }
            // Maintenance costs over the filter range.
            case "bakim-masraf":
            {
                // Machines keyed by Id, for the inventory number and name cells.
                var makineler = Db.Makineler.AsNoTracking().ToDictionary(x => x.Id);
                var t = Yeni("Bakım masrafları", Aralik(f), new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Envanter no", SutunTuru.Metin, 1, false), new Sutun("Makine", SutunTuru.Metin, 1.6, false),
                    new Sutun("Tür", SutunTuru.Metin, 1, false), new Sutun("Servis", SutunTuru.Metin, 1, false), new Sutun("Yapılan işlem", SutunTuru.Metin, 2, false), new Sutun("Değişen parçalar", SutunTuru.Metin, 1.6, false),
                    new Sutun("Masraf", SutunTuru.Para, 1, true), new Sutun("Durum", SutunTuru.Metin, 1, false));
                // Bakimlar is called with null and false, and the date range is applied below.
                var ms = new Servisler.MakineServisi(Db, O);
                // The date range is applied in memory to the service result.
                foreach (var b in ms.Bakimlar(null, false).Where(b => (!f.Bas.HasValue || b.Tarih >= f.Bas.Value) && (!f.Bit.HasValue || b.Tarih <= f.Bit.Value)).OrderBy(b => b.Tarih))
                {
                    // A missing machine prints with empty inventory number and name.
                    var mk = makineler.GetValueOrDefault(b.MakineId);
                    // Only the cost column is summed, and the status text depends on the
                    // Tamamlandi flag.
                    t.Satirlar.Add(new object[] { b.Tarih, mk?.EnvanterNo ?? "", mk?.Ad ?? "", b.Tur, b.Servis, b.YapilanIslem, b.DegisenParcalar, b.MasrafKurus, b.Tamamlandi ? "Tamamlandı" : "Serviste" });
                }
                return t;
            }
            // Staff on site for a single day, optionally for one site.
            case "santiye-gunluk":
            {
                // Defaults to today.
                var gun = f.Gun ?? Bugun;
                // Staff and site names keyed by Id.
                var per = Personeller(); var ol = Santiyeler();
                // The subtitle names the chosen site, or says all sites.
                var t = Yeni("Günlük şantiye personel listesi — " + Tarih.Yaz(gun), f.SantiyeId is { } n ? Ad(ol, n) : "Bütün şantiyeler",
                    new Sutun("Şantiye", SutunTuru.Metin, 2, false), new Sutun("Personel", SutunTuru.Metin, 2, false), new Sutun("Başlangıç", SutunTuru.Metin, 1, false),
                    new Sutun("Bitiş", SutunTuru.Metin, 1, false), new Sutun("Mola (dk)", SutunTuru.Sayi, 1, false), new Sutun("Süre", SutunTuru.Sure, 1, true), new Sutun("Fazla mesai", SutunTuru.Sure, 1, true), new Sutun("Yapılan iş", SutunTuru.Metin, 2.5, false));
                // The same day is passed as both start and end, together with the site filter.
                var parcalar = new Servisler.PersonelServisi(Db, O).Parcalar(gun, gun, null, f.SantiyeId);
                // Workshop entries are dropped, and rows are grouped by site and then start time.
                foreach (var p in parcalar.Where(p => p.SantiyeId is not null).OrderBy(p => p.SantiyeId).ThenBy(p => p.Baslangic))
                    t.Satirlar.Add(new object[] { Ad(ol, p.SantiyeId), Ad(per, p.PersonelId), p.Baslangic.ToString("HH:mm"), p.Bitis.ToString("HH:mm"), p.MolaDk, p.SureDk, p.FazlaDk, p.YapilanIs });
                return t;
            }
            // Work history of one person across sites and workshops.
            case "santiye-personel-gecmis":
            {
                // Site and workshop name lookups. A row shows its site name, or the workshop name
                // with a prefix.
                var per = Personeller(); var ol = Santiyeler();  var atFaz = Db.Atolyeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
                // The person comes from f.PersonelId through Bul, so this report needs a person
                // chosen in the filter.
                var kisi = Bul<Personel>(f.PersonelId, "Personel");
                var t = Yeni("Şantiye çalışma geçmişi — " + kisi.AdSoyad, Aralik(f),
                    new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Şantiye / atölye", SutunTuru.Metin, 2, false), new Sutun("Başlangıç", SutunTuru.Metin, 1, false), new Sutun("Bitiş", SutunTuru.Metin, 1, false),
                    new Sutun("Süre", SutunTuru.Sure, 1, true), new Sutun("Fazla mesai", SutunTuru.Sure, 1, true), new Sutun("Yapılan iş", SutunTuru.Metin, 2.5, false));
                // An open range falls back to the full DateOnly span.
                var parcalar = new Servisler.PersonelServisi(Db, O).Parcalar(f.Bas ?? DateOnly.MinValue, f.Bit ?? DateOnly.MaxValue, kisi.Id);
                // Rows keep the service's order. Only Süre and Fazla mesai are summed.
                foreach (var p in parcalar)
                    t.Satirlar.Add(new object[] { p.Tarih, p.SantiyeId is not null ? Ad(ol, p.SantiyeId) : "Atölye: " + Ad(atFaz, p.AtolyeId), p.Baslangic.ToString("HH:mm"), p.Bitis.ToString("HH:mm"), p.SureDk, p.FazlaDk, p.YapilanIs });
                return t;
            }
            // Labour cost per site, built by the staff service.
            case "santiye-iscilik":
            {
                var ol = Santiyeler();
                // With a site filter, the site name goes in front of the date range in the
                // subtitle.
                var t = Yeni("Şantiye işçilik maliyeti", (f.SantiyeId is { } sid2 ? Ad(ol, sid2) + " · " : "") + Aralik(f),
                    new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Şantiye", SutunTuru.Metin, 2, false), new Sutun("Personel", SutunTuru.Metin, 2, false), new Sutun("Süre", SutunTuru.Sure, 1, true), new Sutun("Fazla mesai", SutunTuru.Sure, 1, true), new Sutun("Maliyet", SutunTuru.Para, 1, true));
                var per = new Servisler.PersonelServisi(Db, O);
                // With no start date, costs are taken from 2000-01-01.
                foreach (var p in per.IscilikMaliyeti(f.Bas ?? new DateOnly(2000, 1, 1), f.Bit ?? Bugun, f.SantiyeId).Where(x => x.SantiyeId is not null))
                    t.Satirlar.Add(new object[] { p.Tarih, Ad(ol, p.SantiyeId), p.Personel, p.SureDk, p.FazlaDk, p.MaliyetKurus });
                // The note says the cost figures are for management use only.
                t.Not = "Yönetim amaçlı maliyet hesabıdır; resmî bordro yerine geçmez.";
                return t;
            }
            // Site expenses taken from the accounting document list.
            case "santiye-masraf":
            {
                // The variable kdv holds category names keyed by Id, not VAT rates.
                var ol = Santiyeler(); var cari = Cariler(); var kdv = Db.Kategoriler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
                // The four amount columns are summed. Ödenen comes from the document list entries.
                var t = Yeni("Şantiye masrafları", (f.SantiyeId is { } sid3 ? Ad(ol, sid3) + " · " : "") + Aralik(f),
                    new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Şantiye", SutunTuru.Metin, 1.6, false), new Sutun("Belge", SutunTuru.Metin, 1, false), new Sutun("Kategori", SutunTuru.Metin, 1, false),
                    new Sutun("Cari", SutunTuru.Metin, 1.6, false), new Sutun("Açıklama", SutunTuru.Metin, 2, false), new Sutun("Matrah", SutunTuru.Para, 1, true), new Sutun("KDV", SutunTuru.Para, 1, true), new Sutun("Toplam", SutunTuru.Para, 1, true), new Sutun("Ödenen", SutunTuru.Para, 1, true));
                // Only final expense-side documents that are tied to a site are kept.
                foreach (var b in s.Belgeler(null, f.Bas, f.Bit, null, f.SantiyeId).Where(b => b.Belge.SantiyeId is not null && !b.Alacak && b.Belge.Durum == BelgeDurumu.Kesin).OrderBy(b => b.Belge.Tarih))
                    t.Satirlar.Add(new object[] { b.Belge.Tarih, Ad(ol, b.Belge.SantiyeId), b.Belge.BelgeNo != "" ? b.Belge.BelgeNo : b.Belge.No, b.Belge.KategoriId is { } kk ? kdv.GetValueOrDefault(kk, "") : "", Ad(cari, b.Belge.CariId), b.Belge.Aciklama, b.Belge.MatrahKurus, b.Belge.KdvKurus, b.Belge.GenelKurus, b.Odenen });
                return t;
            }
            // Collections booked against sites, followed by a note on what remains to be
            // collected.
            case "santiye-tahsilat":
            {
                // Site names and account names for the row cells.
                var muh = Santiyeler(); var hes = Db.Hesaplar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
                var t = Yeni("Şantiye tahsilatları", f.SantiyeId is { } n ? Ad(muh, n) : "Bütün şantiyeler",
                    new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Şantiye", SutunTuru.Metin, 1.8, false), new Sutun("No", SutunTuru.Metin, 1, false), new Sutun("Tür", SutunTuru.Metin, 1, false),
                    new Sutun("Hesap", SutunTuru.Metin, 1, false), new Sutun("Açıklama", SutunTuru.Metin, 2, false), new Sutun("Tutar", SutunTuru.Para, 1, true));
                // No date range is read here, so every non-cancelled collection of the chosen
                // site, or of any site, is listed by date.
                foreach (var h in Db.Hareketler.AsNoTracking().Where(h => !h.Iptal && h.Tur == HareketTuru.Tahsilat && h.SantiyeId != null && (f.SantiyeId == null || h.SantiyeId == f.SantiyeId)).OrderBy(h => h.Tarih).ToList())
                    t.Satirlar.Add(new object[] { h.Tarih, Ad(muh, h.SantiyeId), h.No, h.Yontem, hes.GetValueOrDefault(h.HesapId, ""), h.Aciklama, h.TutarKurus });
                // The site service computes the contract figures behind the note.
                var ss = new Servisler.SantiyeServisi(Db, O);
                // One summary per site (or only the chosen site) builds the remaining-collection
                // note.
                var ozetler = Db.Santiyeler.AsNoTracking().Where(x => f.SantiyeId == null || x.Id == f.SantiyeId).Select(x => x.Id).ToList().Select(ss.Ozet).ToList();
                // The note joins each site's code and formatted remaining amount with " · ".
                t.Not = "Kalan tahsilat (sözleşme KDV dahil − tahsil edilen): " + string.Join(" · ", ozetler.Select(a => a.Santiye.Kod + ": " + Para.Yaz(a.KalanTahsilat)));
                return t;
            }
            // Profit and loss per site, one row per site summary.
            case "santiye-karzarar":
            {
                // The subtitle spells out how the three profit columns are derived by the site
                // service.
                var t = Yeni("Şantiye kâr / zarar analizi", "Tahmini kâr = sözleşme (KDV hariç) − toplam maliyet · Gerçekleşen = faturalanan gelir − maliyet · Nakit = tahsilat − ödenen gider − işçilik",
                    new Sutun("Şantiye", SutunTuru.Metin, 2, false), new Sutun("Durum", SutunTuru.Metin, 1, false), new Sutun("Sözleşme (KDV hariç)", SutunTuru.Para, 1, true), new Sutun("Faturalanan", SutunTuru.Para, 1, true),
                    new Sutun("Tahsil edilen", SutunTuru.Para, 1, true), new Sutun("Kalan tahsilat", SutunTuru.Para, 1, true), new Sutun("Toplam maliyet", SutunTuru.Para, 1, true), new Sutun("Tahmini kâr", SutunTuru.Para, 1, true),
                    new Sutun("Gerçekleşen kâr", SutunTuru.Para, 1, true), new Sutun("Nakit durumu", SutunTuru.Para, 1, true));
                // Ten columns, so the table is printed in landscape.
                t.Yatay = true;
                var ss = new Servisler.SantiyeServisi(Db, O);
                // The site summaries are computed one by one, ordered by site code.
                foreach (var a in Db.Santiyeler.AsNoTracking().OrderBy(x => x.Kod).Select(x => x.Id).ToList().Select(ss.Ozet))
                    t.Satirlar.Add(new object[] { a.Santiye.Kod + " " + a.Santiye.Ad, Servisler.SantiyeServisi.DurumAd(a.Santiye.Durum), a.SozlesmeKdvHaric, a.Faturalanan, a.TahsilEdilen, a.KalanTahsilat, a.ToplamMaliyet, a.TahminiKar, a.GerceklesenKar, a.NakitDurum });
                // The note explains what the realised profit leaves out.
                t.Not = "Faturalanmamış / tahakkuk etmemiş gelir gerçekleşmiş kâr sayılmaz. İşçilik yönetim hesabıdır.";
                return t;
            }
            // Material movements of one site, from its summary.
            case "santiye-malzeme":
            {
                // The site comes from f.SantiyeId through Bul, so this report needs a site chosen
                // in the filter.
                var san = Bul<Santiye>(f.SantiyeId, "Şantiye");
                // Ozet returns the material lines shown below.
                var ss = new Servisler.SantiyeServisi(Db, O).Ozet(san.Id);
                var t = Yeni($"Şantiye malzemeleri — {san.Kod} {san.Ad}", "Gönderilen malzeme tüketilmiş sayılmaz; tüketim / fire / iade ayrı hareketlerdir.",
                    new Sutun("Malzeme", SutunTuru.Metin, 2.4, false), new Sutun("Birim", SutunTuru.Metin, 0.6, false), new Sutun("Gönderilen", SutunTuru.Miktar, 1, false), new Sutun("Tüketilen", SutunTuru.Miktar, 1, false),
                    new Sutun("İade", SutunTuru.Miktar, 1, false), new Sutun("Fire", SutunTuru.Miktar, 1, false), new Sutun("Sahada kalan", SutunTuru.Miktar, 1, false), new Sutun("Tüketim maliyeti", SutunTuru.Para, 1, true));
                // Quantities are not summed, since the materials use different units. Only the
                // consumption cost is summed.
                foreach (var m in ss.Malzemeler)
                    t.Satirlar.Add(new object[] { m.Urun, m.Birim, m.Gonderilen, m.Tuketilen, m.IadeEdilen, m.Fire, m.Sahada, m.TuketimMaliyeti });
                return t;
            }

            // The day report is built whole by the appointment service.
            case "randevu-gun":
            {
                var r = new Servisler.RandevuServisi(Db, O);
                // The day comes from f.Gun, or today when none is given.
                return r.GunRaporu(f.Gun ?? Bugun);
            }
            // Per-resource appointment figures over a date range.
            case "randevu-performans":
            {
                var r = new Servisler.RandevuServisi(Db, O);
                // With no start date, the range starts on the first of the current month.
                var bas = f.Bas ?? new DateOnly(Bugun.Year, Bugun.Month, 1);
                // With no end date, the range ends today.
                var bit = f.Bit ?? Bugun;
                // The subtitle gives the occupancy formula the service uses.
                var t = Yeni("Kaynak performansı", $"{Tarih.Yaz(bas)} – {Tarih.Yaz(bit)} · doluluk = tamamlanan dakika ÷ (çalışma dakikası × kapasite)",
                    new Sutun("Kaynak", SutunTuru.Metin, 2, false), new Sutun("Tamamlanan", SutunTuru.Sayi, 1, true), new Sutun("Gelmedi", SutunTuru.Sayi, 1, true),
                    new Sutun("İptal", SutunTuru.Sayi, 1, true), new Sutun("Ciro", SutunTuru.Para, 1, true), new Sutun("Doluluk %", SutunTuru.Yuzde, 1, false));
                // Rows keep the service's order. Doluluk % is not summed.
                foreach (var x in r.Performans(bas, bit))
                    t.Satirlar.Add(new object[] { x.Kaynak, x.Tamamlanan, x.Gelmedi, x.Iptal, x.Ciro, x.DolulukYuzde });
                return t;
            }
            // Staff bonus figures over a date range.
            case "randevu-prim":
            {
                var r = new Servisler.RandevuServisi(Db, O);
                // Same default range as the performance report: the first of this month to today.
                var bas = f.Bas ?? new DateOnly(Bugun.Year, Bugun.Month, 1);
                var bit = f.Bit ?? Bugun;
                // The subtitle states that amounts include VAT and are multiplied by the
                // resource's bonus percentage.
                var t = Yeni("Personel primi", $"{Tarih.Yaz(bas)} – {Tarih.Yaz(bit)} · KDV dahil tutarlar × kaynak prim yüzdesi; bordroya kendiliğinden yazılmaz",
                    new Sutun("Personel / kaynak", SutunTuru.Metin, 2, false), new Sutun("Randevu", SutunTuru.Sayi, 1, true), new Sutun("Hizmet", SutunTuru.Para, 1, true),
                    new Sutun("Ürün", SutunTuru.Para, 1, true), new Sutun("Prim", SutunTuru.Para, 1, true));
                // One row per resource with its appointment count, service and product turnover
                // and bonus.
                foreach (var x in r.PrimRaporu(bas, bit))
                    t.Satirlar.Add(new object[] { x.Kaynak, x.Randevu, x.HizmetCiro, x.UrunCiro, x.Prim });
                return t;
            }
            // Unpaid course instalments, overdue ones and those falling due soon.
            case "kurs-taksit":
            {
                var t = Yeni("Kurs taksitleri", "Ödenmemiş: vadesi geçmiş ve 30 gün içinde gelecek",
                    new Sutun("Vade", SutunTuru.Tarih, 1, false), new Sutun("Gecikme (gün)", SutunTuru.Sayi, 1, false), new Sutun("Öğrenci", SutunTuru.Metin, 1.6, false),
                    new Sutun("Ödeyen", SutunTuru.Metin, 1.6, false), new Sutun("Grup", SutunTuru.Metin, 1.4, false), new Sutun("Taksit", SutunTuru.Sayi, 1, false), new Sutun("Tutar", SutunTuru.Para, 1, true));
                // 30 is passed as the look-ahead window, which matches the subtitle's 30 days.
                foreach (var x in new Servisler.KursServisi(Db, O).Vadeler(30))
                    t.Satirlar.Add(new object[] { x.Taksit.Vade, x.GecikmeGun, x.Ogrenci, x.Odeyen, x.Grup, x.Taksit.Sira, x.Taksit.TutarKurus });
                return t;
            }

            // --- Proje ve zaman takibi ---
            case "proje-karlilik":
                // The project profit table comes whole from the project service, and the filter is
                // not used.
                return new Servisler.ProjeServisi(Db, O).Rapor();
            // Time entries over the filter range, with their billing state.
            case "proje-zaman":
            {
                var t = Yeni("Zaman kayıtları", Aralik(f),
                    new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Kişi", SutunTuru.Metin, 1.4, false), new Sutun("Proje", SutunTuru.Metin, 2, false),
                    new Sutun("Aşama", SutunTuru.Metin, 1, false), new Sutun("Saat", SutunTuru.Sayi, 0.8, true), new Sutun("Açıklama", SutunTuru.Metin, 2, false), new Sutun("Fatura", SutunTuru.Metin, 1, false));
                // Minutes become hours rounded to two places, so 95 minutes gives 1.58. The
                // invoice cell reads invoiced when BelgeId is set, waiting when the entry is
                // billable, and a dash otherwise.
                foreach (var x in new Servisler.ProjeServisi(Db, O).Kayitlar(null, null, f.Bas, f.Bit))
                    t.Satirlar.Add(new object[] { x.Kayit.Tarih, x.Kisi, x.Proje, x.Asama, Math.Round(x.Kayit.Dakika / 60m, 2), x.Kayit.Aciklama,
                        x.Kayit.BelgeId is not null ? "Faturalandı" : (x.Kayit.Faturalanir ? "Bekliyor" : "—") });
                return t;
            }

            // Best sellers, with the table built by the service.
            case "adisyon-encok":
            {
                var ad = new Servisler.AdisyonServisi(Db, O);
                // Defaults run from the first of the current month to today.
                var bas = f.Bas ?? new DateOnly(Bugun.Year, Bugun.Month, 1);
                var bit = f.Bit ?? Bugun;
                // The service returns the finished table.
                return ad.EnCokSatanlar(bas, bit);
            }
            // Menu cost and margin per item, from the recipe data.
            case "adisyon-maliyet":
            {
                var t = Yeni("Menü maliyeti ve marj", "Maliyet = reçete malzemelerinin stok ortalama maliyeti; marj KDV hariç fiyata göre",
                    new Sutun("Kategori", SutunTuru.Metin, 1, false), new Sutun("Ürün", SutunTuru.Metin, 2, false), new Sutun("Fiyat (KDV dahil)", SutunTuru.Para, 1, false),
                    new Sutun("Maliyet", SutunTuru.Para, 1, false), new Sutun("Marj %", SutunTuru.Yuzde, 1, false), new Sutun("Not", SutunTuru.Metin, 1.6, false));
                // The note flags missing ingredient costs first. It shows no recipe only when
                // there are no recipe lines and no linked product.
                foreach (var x in new Servisler.AdisyonServisi(Db, O).MenuMaliyetleri())
                    t.Satirlar.Add(new object[] { x.Kalem.Kategori, x.Kalem.Ad, x.Kalem.FiyatKurus, x.Maliyet, x.MarjYuzde,
                        x.EksikMaliyet ? "maliyeti bilinmeyen malzeme" : (x.ReceteSatir == 0 && x.Kalem.UrunId is null ? "reçete yok" : "") });
                return t;
            }
            // Open service jobs, with the table built whole by the service.
            case "servis-acik":
                return new Servisler.TeknikServisServisi(Db, O).AcikRaporu();
            // Variant stock table from the retail service, and the filter is not used.
            case "pos-varyant":
                return new Servisler.PerakendeServisi(Db, O).VaryantStokRaporu();
            // Sales by channel over a date range.
            case "eticaret-kanal":
            {
                // Same default range as the other month-to-date reports.
                var bas = f.Bas ?? new DateOnly(Bugun.Year, Bugun.Month, 1);
                var bit = f.Bit ?? Bugun;
                return new Servisler.EticaretServisi(Db, O).KanalRaporu(bas, bit);
            }
            // Event profit over a date range.
            case "etkinlik-kar":
            {
                // With no start date, the range starts on the first of the current month.
                var bas = f.Bas ?? new DateOnly(Bugun.Year, Bugun.Month, 1);
                // Event profit looks three months ahead by default.
                var bit = f.Bit ?? Bugun.AddMonths(3);
                return new Servisler.EtkinlikServisi(Db, O).KarRaporu(bas, bit);
            }
            // The model cost table is built whole by its service.
            case "model-maliyet":
                return new Servisler.ModelUretimServisi(Db, O).MaliyetRaporu();
            // Dealer report over a date range, defaulting from the first of this month to today.
            case "toptan-bayi":
            {
                var bas = f.Bas ?? new DateOnly(Bugun.Year, Bugun.Month, 1);
                var bit = f.Bit ?? Bugun;
                return new Servisler.ToptanServisi(Db, O).BayiRaporu(bas, bit);
            }
            // Season report for one year.
            case "tarim-sezon":
            {
                // Only the year of the start date is used.
                var bas = f.Bas ?? Bugun;
                // Only bas.Year reaches the service, so any date in the chosen year gives the same
                // table.
                return new Servisler.TarimServisi(Db, O).SezonRaporu(bas.Year);
            }
            // The herd table comes whole from its service, and the filter is not used.
            case "hayvan-suru":
                return new Servisler.HayvanServisi(Db, O).SuruRaporu();
            // Transactions over a date range, defaulting to month-to-date.
            case "emlak-islem":
            {
                var bas = f.Bas ?? new DateOnly(Bugun.Year, Bugun.Month, 1);
                var bit = f.Bit ?? Bugun;
                return new Servisler.EmlakServisi(Db, O).IslemRaporu(bas, bit);
            }
            // Trip profit over a date range, defaulting to month-to-date.
            case "sefer-karlilik":
            {
                var bas = f.Bas ?? new DateOnly(Bugun.Year, Bugun.Month, 1);
                var bit = f.Bit ?? Bugun;
                return new Servisler.LojistikServisi(Db, O).KarlilikRaporu(bas, bit);
            }
            // Rental occupancy over a date range, defaulting to month-to-date.
            case "kira-doluluk":
            {
                var bas = f.Bas ?? new DateOnly(Bugun.Year, Bugun.Month, 1);
                var bit = f.Bit ?? Bugun;
                return new Servisler.KiralamaServisi(Db, O).DolulukRaporu(bas, bit);
            }
            // The membership list is built whole by its service.
            case "uyelik-liste":
                return new Servisler.UyelikServisi(Db, O).Rapor();

            // Daily occupancy over a date range, with summary figures in the subtitle.
            case "konaklama-doluluk":
            {
                var ks = new Servisler.KonaklamaServisi(Db, O);
                // With no start date, the range starts on the first of the current month.
                var bas = f.Bas ?? new DateOnly(Bugun.Year, Bugun.Month, 1);
                // The default end is the last day of the current month.
                var bit = f.Bit ?? new DateOnly(Bugun.Year, Bugun.Month, 1).AddMonths(1).AddDays(-1);
                // One Doluluk call supplies both the subtitle figures and the daily rows.
                var r = ks.Doluluk(bas, bit);
                // The occupancy rate is shown with one decimal. The average nightly rate and
                // revenue per available unit are formatted with Para.Yaz.
                var t = Yeni("Doluluk", $"{Tarih.Yaz(bas)} – {Tarih.Yaz(bit)} · doluluk %{r.Oran:0.0} · ortalama gecelik (ADR) {Para.Yaz(r.OrtalamaGecelik)} · müsait birim başı (RevPAR) {Para.Yaz(r.MusaitOdaBasi)}",
                    new Sutun("Gün", SutunTuru.Tarih, 1, false), new Sutun("Müsait birim", SutunTuru.Sayi, 1, true), new Sutun("Dolu birim", SutunTuru.Sayi, 1, true),
                    new Sutun("Doluluk %", SutunTuru.Yuzde, 1, false), new Sutun("Konaklama geliri", SutunTuru.Para, 1, true));
                // A day with no available units shows 0. For example, 7 occupied out of 20 gives
                // 35.0.
                foreach (var g in r.Gunler) t.Satirlar.Add(new object[] { g.Gun, g.Musait, g.Dolu, g.Musait == 0 ? 0m : Math.Round((decimal)g.Dolu * 100 / g.Musait, 1), g.Gelir });
                // The note gives how nightly revenue is spread and which booking states do not
                // count.
                t.Not = "Gelir, rezervasyonun net konaklama tutarının gecelere eşit dağıtılmasıyla hesaplanır (ek hizmet hariç). Opsiyon, iptal ve gelmedi doluluğa sayılmaz.";
                return t;
            }
            // Bookings touching the filter range, ordered by arrival.
            case "konaklama-rezervasyon":
            {
                var ks = new Servisler.KonaklamaServisi(Db, O);
                // f.Bas and f.Bit are passed as they are, so either may be null.
                var liste = ks.Rezervasyonlar(f.Bas, f.Bit);
                // Nights and the three amount columns are summed, and the guest count is not.
                var t = Yeni("Rezervasyonlar", Aralik(f), new Sutun("No", SutunTuru.Metin, 1, false), new Sutun("Birim", SutunTuru.Metin, 1, false), new Sutun("Misafir", SutunTuru.Metin, 2, false),
                    new Sutun("Giriş", SutunTuru.Tarih, 1, false), new Sutun("Çıkış", SutunTuru.Tarih, 1, false), new Sutun("Gece", SutunTuru.Sayi, 0.6, true), new Sutun("Kişi", SutunTuru.Sayi, 0.6, false),
                    new Sutun("Kanal", SutunTuru.Metin, 1, false), new Sutun("Durum", SutunTuru.Metin, 1, false), new Sutun("Toplam", SutunTuru.Para, 1, true), new Sutun("Ödenen", SutunTuru.Para, 1, true), new Sutun("Bakiye", SutunTuru.Para, 1, true));
                // The guest count is adults plus children, and the status text comes from
                // KonaklamaServisi.DurumAd.
                foreach (var x in liste.OrderBy(x => x.Rez.Giris))
                    t.Satirlar.Add(new object[] { x.Rez.No, x.Birim, x.Misafir, x.Rez.Giris, x.Rez.Cikis, x.Rez.Gece, x.Rez.Yetiskin + x.Rez.Cocuk, x.Rez.Kanal, Servisler.KonaklamaServisi.DurumAd(x.Rez.Durum), x.Toplam, x.Odenen, x.Bakiye });
                return t;
            }
            // Bookings that still carry a balance, over all dates.
            case "konaklama-bakiye":
            {
                // Rezervasyonlar is called with no range, so every booking is checked.
                var ks = new Servisler.KonaklamaServisi(Db, O);
                // Non-zero balances are kept except on cancelled or no-show bookings. Negative
                // balances (overpayments) are always kept.
                var liste = ks.Rezervasyonlar().Where(x => (x.Bakiye != 0 && x.Rez.Durum is not (RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi)) || x.Bakiye < 0).OrderBy(x => x.Rez.Giris).ToList();
                // The subtitle gives the sign rule: plus is owed by the guest and minus is
                // overpaid.
                var t = Yeni("Açık bakiyeler", "+ misafirden alacak · − fazla tahsilat", new Sutun("No", SutunTuru.Metin, 1, false), new Sutun("Birim", SutunTuru.Metin, 1, false),
                    new Sutun("Misafir", SutunTuru.Metin, 2, false), new Sutun("Giriş", SutunTuru.Tarih, 1, false), new Sutun("Çıkış", SutunTuru.Tarih, 1, false), new Sutun("Durum", SutunTuru.Metin, 1, false),
                    new Sutun("Toplam", SutunTuru.Para, 1, true), new Sutun("Ödenen", SutunTuru.Para, 1, true), new Sutun("Bakiye", SutunTuru.Para, 1, true));
                // Rows are already ordered by arrival.
                foreach (var x in liste)
                    t.Satirlar.Add(new object[] { x.Rez.No, x.Birim, x.Misafir, x.Rez.Giris, x.Rez.Cikis, Servisler.KonaklamaServisi.DurumAd(x.Rez.Durum), x.Toplam, x.Odenen, x.Bakiye });
                return t;
            }
            // Totals per sales channel for bookings touching the range.
            case "konaklama-kanal":
            {
                var ks = new Servisler.KonaklamaServisi(Db, O);
                // Option, cancelled and no-show bookings do not count toward channel totals.
                var liste = ks.Rezervasyonlar(f.Bas, f.Bit).Where(x => x.Rez.Durum is not (RezervasyonDurumu.Opsiyon or RezervasyonDurumu.Iptal or RezervasyonDurumu.Gelmedi)).ToList();
                // The subtitle says whole bookings are counted, not just the nights inside the
                // range.
                var t = Yeni("Satış kanalı dağılımı", Aralik(f) + " · tarih aralığına değen rezervasyonların tamamı",
                    new Sutun("Kanal", SutunTuru.Metin, 2, false), new Sutun("Rezervasyon", SutunTuru.Sayi, 1, true), new Sutun("Gece", SutunTuru.Sayi, 1, true), new Sutun("Toplam", SutunTuru.Para, 1, true));
                // Groups are ordered by total amount, largest first. Each row holds the booking
                // count, the nights and the total.
                foreach (var k in liste.GroupBy(x => x.Rez.Kanal).OrderByDescending(g => g.Sum(x => x.Toplam)))
                    t.Satirlar.Add(new object[] { k.Key, k.Count(), k.Sum(x => x.Rez.Gece), k.Sum(x => x.Toplam) });
                return t;
            }
            // Monthly lodging income, extras, expenses and collections for one year.
            case "konaklama-gelir":
            {
                // Only the year is read here, and the month is ignored.
                int y = f.Yil ?? Bugun.Year;
                var ks = new Servisler.KonaklamaServisi(Db, O);
                var (y1, y2) = (new DateOnly(y, 1, 1), new DateOnly(y, 12, 31));
                // Occupancy is computed once for the whole year and split by month below.
                var dol = ks.Doluluk(y1, y2);
                // Non-cancelled extras dated in the year, with the booking id kept for the
                // cancelled-booking check.
                var ekstralar = Db.RezervasyonEkstralari.AsNoTracking().Where(x => !x.Iptal && x.Tarih >= y1 && x.Tarih <= y2).Select(x => new { x.Tarih, x.TutarKurus, x.RezervasyonId }).ToList();
                // Extras belonging to cancelled or no-show bookings are left out of monthly extra
                // income.
                var iptalRez = Db.Rezervasyonlar.AsNoTracking().Where(x => x.Durum == RezervasyonDurumu.Iptal || x.Durum == RezervasyonDurumu.Gelmedi).Select(x => x.Id).ToHashSet();
                // Collections are filtered only by their own cancel flag, not by the status of
                // their booking.
                var tahsilatlar = Db.KonaklamaTahsilatlari.AsNoTracking().Where(x => !x.Iptal && x.Tarih >= y1 && x.Tarih <= y2).Select(x => new { x.Tarih, x.TutarKurus }).ToList();
                // Expenses come from the service and the cancelled ones are dropped here.
                var giderler = ks.Giderler(y1, y2).Where(x => !x.Iptal).ToList();
                // The subtitle states that lodging income is accrued per night while collections
                // are cash.
                var t = Yeni($"Konaklama gelir / gider — {y}", "Konaklama geliri gece bazında (tahakkuk), tahsilat nakit hareketidir. KDV / konaklama vergisi ayrıştırılmaz.",
                    new Sutun("Ay", SutunTuru.Metin, 1.4, false), new Sutun("Doluluk %", SutunTuru.Yuzde, 1, false), new Sutun("Konaklama", SutunTuru.Para, 1, true), new Sutun("Ek hizmet", SutunTuru.Para, 1, true),
                    new Sutun("Gider", SutunTuru.Para, 1, true), new Sutun("Fark", SutunTuru.Para, 1, true), new Sutun("Tahsilat", SutunTuru.Para, 1, true));
                // All twelve months are written, and empty months show zeros.
                for (int m = 1; m <= 12; m++)
                {
                    // Month bounds use the real day count, so February follows leap years.
                    var (m1, m2) = (new DateOnly(y, m, 1), new DateOnly(y, m, DateTime.DaysInMonth(y, m)));
                    // The occupancy days that fall in this month.
                    var gunler = dol.Gunler.Where(x => x.Gun >= m1 && x.Gun <= m2).ToList();
                    // Fark in the row is gelir + ek − gider. For example, 500,000 + 20,000 −
                    // 300,000 gives 220,000 kuruş.
                    long gelir = gunler.Sum(x => x.Gelir), ek = ekstralar.Where(x => x.Tarih >= m1 && x.Tarih <= m2 && !iptalRez.Contains(x.RezervasyonId)).Sum(x => x.TutarKurus), gider = giderler.Where(x => x.Tarih >= m1 && x.Tarih <= m2).Sum(x => x.TutarKurus);
                    // Occupied and available unit-days are summed before dividing. For example,
                    // 310 occupied out of 620 gives 50.0.
                    int dolu = gunler.Sum(x => x.Dolu), musait = gunler.Sum(x => x.Musait);
                    // Occupancy per month is the sum of occupied units over available units, with
                    // zero guarded.
                    t.Satirlar.Add(new object[] { Tarih.AyAdi(m), musait == 0 ? 0m : Math.Round((decimal)dolu * 100 / musait, 1), gelir, ek, gider, gelir + ek - gider, tahsilatlar.Where(x => x.Tarih >= m1 && x.Tarih <= m2).Sum(x => x.TutarKurus) });
                }
                return t;
            }
            // Non-cancelled lodging collections over the filter range.
            case "konaklama-tahsilat":
            {
                // Cancelled collections are excluded before the optional date bounds are added.
                var q = Db.KonaklamaTahsilatlari.AsNoTracking().Where(x => !x.Iptal);
                if (f.Bas is { } b1) q = q.Where(x => x.Tarih >= b1);
                if (f.Bit is { } b2) q = q.Where(x => x.Tarih <= b2);
                // The same date gives a stable order through the Id tie-break.
                var liste = q.OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList();
                // Each booking maps to a tuple of its number and guest id.
                var rezler = Db.Rezervasyonlar.AsNoTracking().ToDictionary(x => x.Id, x => (x.No, x.MisafirId));
                // Guest names keyed by Id. A guest id that is missing gives an empty name.
                var misafirler = Db.Misafirler.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
                var t = Yeni("Konaklama tahsilatları", Aralik(f), new Sutun("Tarih", SutunTuru.Tarih, 1, false), new Sutun("Rezervasyon", SutunTuru.Metin, 1, false), new Sutun("Misafir", SutunTuru.Metin, 2, false),
                    new Sutun("Yöntem", SutunTuru.Metin, 1, false), new Sutun("Açıklama", SutunTuru.Metin, 2, false), new Sutun("Tutar", SutunTuru.Para, 1, true));
                foreach (var x in liste)
                {
                    // A missing booking yields the default tuple, so the number and guest name
                    // print empty.
                    var r = rezler.GetValueOrDefault(x.RezervasyonId);
                    // The payment method text comes from KonaklamaServisi.YontemAd.
                    t.Satirlar.Add(new object[] { x.Tarih, r.No, misafirler.GetValueOrDefault(r.MisafirId, ""), Servisler.KonaklamaServisi.YontemAd(x.Yontem), x.Aciklama, x.TutarKurus });
                }
                return t;
            }
            // Guest list with stay counts, nights and last check-in.
            case "konaklama-misafir":
            {
                // Only checked-in and checked-out bookings are loaded.
                var rezler = Db.Rezervasyonlar.AsNoTracking().Where(x => x.Durum == RezervasyonDurumu.CikisYapildi || x.Durum == RezervasyonDurumu.GirisYapildi)
                    .Select(x => new { x.MisafirId, x.Giris, x.Cikis }).ToList();
                // Only stays that are checked in or checked out count. Nights are checkout minus
                // check-in, so the 3rd to the 5th gives 2.
                var misafirSon = rezler.GroupBy(x => x.MisafirId).ToDictionary(g => g.Key, g => (Konaklama: g.Count(), Gece: g.Sum(x => x.Cikis.DayNumber - x.Giris.DayNumber), Son: g.Max(x => x.Giris)));
                // The subtitle notes that identity numbers are left out of the report.
                var t = Yeni("Misafir listesi", "Kimlik numaraları rapora yazılmaz.", new Sutun("Ad soyad", SutunTuru.Metin, 2, false), new Sutun("Uyruk", SutunTuru.Metin, 1, false), new Sutun("Telefon", SutunTuru.Metin, 1, false), new Sutun("E-posta", SutunTuru.Metin, 1.6, false),
                    new Sutun("Konaklama", SutunTuru.Sayi, 0.8, true), new Sutun("Gece", SutunTuru.Sayi, 0.8, true), new Sutun("Son giriş", SutunTuru.Tarih, 1, false), new Sutun("Not", SutunTuru.Metin, 1.6, false));
                // Every guest is listed in name order, including guests with no counted stay.
                foreach (var m in Db.Misafirler.AsNoTracking().OrderBy(x => x.AdSoyad).ToList())
                {
                    // A guest with no stays gets the default tuple, so both counts are 0.
                    var k = misafirSon.GetValueOrDefault(m.Id);
                    // A guest with no stays gets no last check-in date.
                    t.Satirlar.Add(new object[] { m.AdSoyad, m.Uyruk, m.Telefon, m.Eposta, k.Konaklama, k.Gece, k.Konaklama > 0 ? k.Son : null, (m.KaraListe ? "KARA LİSTE · " : "") + m.Not });
                }
                return t;
            }
            default:
                // Keys starting with "pf-" go to a separate builder; any other unknown key is
                // rejected.
                if (anahtar.StartsWith("pf-")) return PfRapor(anahtar, f);
                // Hata builds the exception that is thrown here, so a listed key that no case
                // handles ends here.
                throw Hata("Rapor tanımlı değil.");
        }
    }
}
