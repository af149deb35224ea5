/*
 * Builds the personnel finance reports, choosing one by its key string and returning a RaporTablo
 * of columns, rows and, in most branches, a note. Some branches hand the work to a shared
 * PersonelFinansServisi (statement, per-person balances, expense list, cash-linked records).
 * Others query PersonelFinansHareketleri and PersonelMasraflari directly without change tracking,
 * apply the person, site and date filters, sort, and add one object array per row in column order.
 * Permission checks decide whether salary amounts and labour costs appear at all.
 */
using System.Security.Cryptography;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Rapor;

public sealed partial class RaporServisi : ServisTemeli
{
    // ---------------------------------------------------------------------
    // Finans raporları (personel / ödenmemiş masraf alacağı)
    // ---------------------------------------------------------------------
    private RaporTablo PfRapor(string anahtar, RaporFiltre f)
    {
        // One service instance is reused by every branch in this call.
        var pfs = new PersonelFinansServisi(Db, O);
        // Personnel and site lookups are loaded before the switch, so they are fetched for every
        // key, including one that ends in the error below.
        var pr = Personeller(); var sn = Santiyeler();

        // Maaş avansı / ücret ödemesi gibi işlemleri yalnız ücret tutarlarına dönük yetkililer açar.
        var ucret = O.Var("personel.ucret");

        // Each case builds and returns its own table, so no case falls through to another.
        switch (anahtar)
        {
            case "pf-ekstre":
            {
                // The statement has no all-personnel form; a null PersonelId fails the pattern and
                // raises the error.
                if (f.PersonelId is not { } pi) throw Hata("Personeli seçin.");
                var r = pfs.EkstreRapor(pi, f.Bas, f.Bit);
                // The service builds this table itself, so firm, creator and creation time are
                // stamped on it here.
                r.Firma = FirmaAd; r.Olusturan = O.Kullanici.AdSoyad; r.Olusturma = Simdi;
                return r;
            }

            case "pf-avans":
            {
                // Maaş avansıyla masraf avansı tutar olarak aynı görünür; ayrı tablolarda ölçüleceği
                // için tür sütunu olmadan her ikisini de birbirine karıştıran sonuç verir.
                var r = Yeni("Personel avans raporu", (f.PersonelId is { } p2 ? Ad(pr, p2) + " · " : "") + Aralik(f), [
                    new Sutun("Tarih", SutunTuru.Tarih, 1), new Sutun("No", SutunTuru.Metin, 1), new Sutun("Personel", SutunTuru.Metin, 1.8),
                    new Sutun("Avans türü", SutunTuru.Metin, 1.6), new Sutun("Şantiye", SutunTuru.Metin, 1.4), new Sutun("Ödeme yöntemi", SutunTuru.Metin, 1),
                    new Sutun("Ödeyen", SutunTuru.Metin, 1), new Sutun("Açıklama", SutunTuru.Metin, 2), new Sutun("Tutar", SutunTuru.Para, 1, true)]);
                // The query stays composable, so the optional filters below are added before
                // anything runs. Cancelled movements and all types other than these four are left
                // out.
                var sorgu = Db.PersonelFinansHareketleri.AsNoTracking().Where(x => !x.Iptal && (x.Tur == PfTur.MaasAvansi || x.Tur == PfTur.MasrafAvansi || x.Tur == PfTur.AvansIadesi || x.Tur == PfTur.AvansMahsup));
                // Without the "personel.ucret" right, salary advances are removed and only expense
                // advances, returns and offsets remain.
                if (!ucret) sorgu = sorgu.Where(x => x.Tur != PfTur.MaasAvansi);
                if (f.PersonelId is { } pi) sorgu = sorgu.Where(x => x.PersonelId == pi);
                // Both date bounds are inclusive, and a missing bound leaves that side open.
                if (f.Bas is { } b1) sorgu = sorgu.Where(x => x.Tarih >= b1);
                if (f.Bit is { } b2) sorgu = sorgu.Where(x => x.Tarih <= b2);
                // Id breaks ties between rows with the same date, so their order stays fixed.
                // Values are added in the same order as the nine columns.
                foreach (var x in sorgu.OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList())
                    r.Satirlar.Add([x.Tarih, x.No, Ad(pr, x.PersonelId), PersonelFinansServisi.TurAd(x.Tur), Ad(sn, x.SantiyeId), x.Yontem, x.Odeyen, x.Aciklama, x.TutarKurus]);
                r.Not = "Maaş avansı ücretten mahsup edilir; masraf avansı belgeli masraf, iade ya da mahsupla kapanır (ücretten otomatik kesilmez).";
                return r;
            }

            case "pf-acik-avans":
            {
                var r = Yeni("Açık masraf avansları", Tarih.Yaz(Bugun) + " itibarıyla", [
                    new Sutun("Personel", SutunTuru.Metin, 2), new Sutun("Durum", SutunTuru.Metin, 1), new Sutun("Verilen avans", SutunTuru.Para, 1, true), new Sutun("Avanstan masraf", SutunTuru.Para, 1, true),
                    new Sutun("İade", SutunTuru.Para, 1, true), new Sutun("Mahsup / kesinti", SutunTuru.Para, 1, true), new Sutun("Açık avans", SutunTuru.Para, 1, true),
                    new Sutun("En eski avans", SutunTuru.Tarih, 1), new Sutun("Gün", SutunTuru.Sayi, 1)]);
                // Only people whose open advance is non-zero are listed, so a negative open
                // advance also produces a row.
                foreach (var h in pfs.Hesaplar(true).Where(h => h.Ozet.AcikAvans != 0))
                {
                    // Finds the earliest date among this person's expense advance, return and
                    // offset movements; salary advances are not counted. Casting to DateOnly?
                    // makes FirstOrDefault give null instead of a default date when there are
                    // none. This runs one query per listed person.
                    var ilk = Db.PersonelFinansHareketleri.AsNoTracking()
                        .Where(x => x.PersonelId == h.Personel.Id && !x.Iptal && (x.Tur == PfTur.MasrafAvansi || x.Tur == PfTur.AvansIadesi || x.Tur == PfTur.AvansMahsup))
                        .OrderBy(x => x.Tarih).Select(x => (DateOnly?)x.Tarih).FirstOrDefault();
                    // The offset/deduction column adds AvansMahsup and AvansKesinti. Days are
                    // today's DayNumber minus the earliest date's, e.g. an advance from 10 days
                    // ago gives 10; the cell is null when no date was found.
                    r.Satirlar.Add([h.Personel.AdSoyad, h.Personel.Durum == PersonelDurumu.Ayrildi ? "Ayrıldı" : "Çalışıyor",
                        h.Ozet.VerilenAvans, h.Ozet.AvanstanMasraf, h.Ozet.AvansIadesi, h.Ozet.AvansMahsup + h.Ozet.AvansKesinti, h.Ozet.AcikAvans,
                        ilk, ilk is { } t ? Bugun.DayNumber - t.DayNumber : null]);
                }
                r.Not = "Açık avans, personelin belgelendirmesi ya da iade etmesi gereken tutardır. İşten ayrılan personelin açık avansı ücretten ancak yasal dayanak / yazılı onayla kesilebilir.";
                return r;
            }

            case "pf-mahsup":
            {
                var r = Yeni("Masraf mahsuplaşmaları", (f.PersonelId is { } pi ? Ad(pr, pi) + " · " : "") + Aralik(f), [
                    new Sutun("Tarih", SutunTuru.Tarih, 1), new Sutun("No", SutunTuru.Metin, 1), new Sutun("Personel", SutunTuru.Metin, 1.8),
                    new Sutun("İşlem", SutunTuru.Metin, 1.8), new Sutun("Açıklama", SutunTuru.Metin, 2.4), new Sutun("Tutar", SutunTuru.Para, 1, true)]);
                // Mahsup hareketleri + avanstan karşılanan masraflar tek listede, tarihe göre.
                var ham = new List<(DateOnly T, string No, int PId, string Tur, string Acik, long Tl)>();
                // Offsets are collected together with deductions flagged AvansaMahsup. Deduction
                // rows get a suffix on their type text and show their legal basis instead of the
                // description.
                foreach (var x in Db.PersonelFinansHareketleri.AsNoTracking().Where(x => !x.Iptal && (x.Tur == PfTur.AvansMahsup || (x.Tur == PfTur.Kesinti && x.AvansaMahsup))).ToList())
                    ham.Add((x.Tarih, x.No, x.PersonelId, PersonelFinansServisi.TurAd(x.Tur) + (x.Tur == PfTur.Kesinti ? " (avansın ücretten mahsubu)" : ""),
                        x.Tur == PfTur.Kesinti ? "Dayanak: " + x.Dayanak : x.Aciklama, x.TutarKurus));
                // Only approved expenses paid from an advance are added as offsetting entries.
                foreach (var m in Db.PersonelMasraflari.AsNoTracking().Where(x => x.Durum == MasrafDurum.Onaylandi && x.Kaynak == MasrafKaynak.Avanstan).ToList())
                    ham.Add((m.Tarih, m.No, m.PersonelId, "Avanstan karşılanan masraf · " + PersonelFinansServisi.KategoriAd(m.Kategori),
                        (m.Satici + " " + m.Aciklama).Trim(), m.TutarKurus));
                // The filters run in memory after both sources are merged into one list. Rows are
                // ordered by date, then by the operation text.
                foreach (var x in ham.Where(x => (f.PersonelId is not { } pi || x.PId == pi) && (f.Bas is not { } b1 || x.T >= b1) && (f.Bit is not { } b2 || x.T <= b2)).OrderBy(x => x.T).ThenBy(x => x.Tur))
                    r.Satirlar.Add([x.T, x.No, Ad(pr, x.PId), x.Tur, x.Acik, x.Tl]);
                return r;
            }

            case "pf-masraf":
            {
                // The subtitle is prefixed with the chosen person and site names when those
                // filters are set.
                var r = Yeni("Personel masrafları", (f.PersonelId is { } pi ? Ad(pr, pi) + " · " : "") + (f.SantiyeId is { } ss ? Ad(sn, ss) + " · " : "") + Aralik(f), [
                    new Sutun("Tarih", SutunTuru.Tarih, 1), new Sutun("No", SutunTuru.Metin, 1), new Sutun("Personel", SutunTuru.Metin, 1.6),
                    new Sutun("Kategori", SutunTuru.Metin, 1), new Sutun("Kaynak", SutunTuru.Metin, 1), new Sutun("Şantiye", SutunTuru.Metin, 1.4),
                    new Sutun("Satıcı / açıklama", SutunTuru.Metin, 2), new Sutun("Fiş / fatura", SutunTuru.Metin, 1), new Sutun("Durum", SutunTuru.Metin, 1),
                    new Sutun("Onaylayan", SutunTuru.Metin, 1), new Sutun("Tutar", SutunTuru.Para, 1, true)]);
                // Status is passed as null and the dates go to the service; the person filter is
                // applied here in memory. Id breaks ties on the same date.
                foreach (var m in pfs.Masraflar(durum: null, bas: f.Bas, bit: f.Bit).Where(x => f.PersonelId is null || x.PersonelId == f.PersonelId).OrderBy(x => x.Tarih).ThenBy(x => x.Id))
                    r.Satirlar.Add([m.Tarih, m.No, Ad(pr, m.PersonelId), PersonelFinansServisi.KategoriAd(m.Kategori), PersonelFinansServisi.KaynakAd(m.Kaynak), Ad(sn, m.SantiyeId),
                        (m.Satici + " " + m.Aciklama).Trim(), m.BelgeNo, PersonelFinansServisi.DurumAd(m.Durum), m.Onaylayan, m.TutarKurus]);
                return r;
            }

            case "pf-odenmemis":
            {
                // Ücret kalemleri yalnız ücret yetkisiyle, ayrı sütunlar hâlinde gösterilir.
                var cols = new List<Sutun>
                {
                    new("Personel", SutunTuru.Metin, 2), new("Durum", SutunTuru.Metin, 1),
                };
                // Salary columns are added only with the salary right. The row values further down
                // must be added under the same check and in the same order, or every later cell
                // would shift into the wrong column.
                if (ucret)
                {
                    cols.Add(new Sutun("Hak ediş + yardım", SutunTuru.Para, 1, true));
                    cols.Add(new Sutun("Ödenen + avans + kesinti", SutunTuru.Para, 1, true));
                    cols.Add(new Sutun("Kalan ücret alacağı", SutunTuru.Para, 1, true));
                }
                cols.Add(new Sutun("Ödenmemiş masraf", SutunTuru.Para, 1, true));
                cols.Add(new Sutun("Onay bekleyen masraf", SutunTuru.Para, 1, true));

                var r = Yeni("Ödenmemiş ücretler ve masraf alacakları", Tarih.Yaz(Bugun) + " itibarıyla", cols.ToArray());
                // A person is listed if any of the three balances is non-zero; KalanUcret is
                // checked even when its columns are hidden.
                foreach (var h in pfs.Hesaplar(true).Where(h => h.Ozet.KalanUcret != 0 || h.Ozet.MasrafAlacagi != 0 || h.Ozet.BekleyenMasraf != 0))
                {
                    var ozet = h.Ozet;
                    var satir = new List<object?> { h.Personel.AdSoyad, h.Personel.Durum == PersonelDurumu.Ayrildi ? "Ayrıldı" : "Çalışıyor" };
                    if (ucret)
                    {
                        satir.Add(ozet.HakEdis + ozet.Yardim);
                        // The paid side adds salary advances, salary payments and deductions.
                        satir.Add(ozet.MaasAvansi + ozet.MaasOdemesi + ozet.Kesinti);
                        satir.Add(ozet.KalanUcret);
                    }
                    satir.Add(ozet.MasrafAlacagi);
                    satir.Add(ozet.BekleyenMasraf);
                    r.Satirlar.Add(satir.ToArray());
                }
                r.Not = "Kalan ücret alacağı eksi ise personele hak edişinden fazla ödeme (avans) yapılmıştır. Yönetim hesabıdır; resmî bordro yerine geçmez.";
                return r;
            }

            case "pf-aylik":
            {
                // With no year or month chosen, the current ones are used.
                int yil = f.Yil ?? Bugun.Year, ay = f.Ay ?? Bugun.Month;
                var r = Yeni($"Aylık ücret ve ödeme dökümü — {Tarih.AyAdi(ay)} {yil}", "Dönemi seçilmemiş hareketler tarihine göre sayılır", [
                    new Sutun("Personel", SutunTuru.Metin, 2), new Sutun("Ücret türü", SutunTuru.Metin, 1), new Sutun("Hak ediş", SutunTuru.Para, 1, true), new Sutun("Yardım", SutunTuru.Para, 1, true),
                    new Sutun("Maaş avansı", SutunTuru.Para, 1, true), new Sutun("Maaş ödemesi", SutunTuru.Para, 1, true), new Sutun("Kesinti", SutunTuru.Para, 1, true),
                    new Sutun("Dönem farkı", SutunTuru.Para, 1, true), new Sutun("Genel kalan", SutunTuru.Para, 1, true)]);
                // All non-cancelled movements are loaded and then filtered to the month in memory.
                // They are grouped by person and ordered by display name.
                var hareketler = Db.PersonelFinansHareketleri.AsNoTracking().Where(x => !x.Iptal).ToList().Where(x => x.Tarih.Year == yil && x.Tarih.Month == ay).GroupBy(x => x.PersonelId).OrderBy(g => Ad(pr, g.Key));
                foreach (var g in hareketler)
                {
                    // First needs the person row to exist for each grouped id.
                    var kisi = Db.Personeller.AsNoTracking().First(x => x.Id == g.Key);
                    // Sums the group's amounts for one movement type.
                    long T(PfTur t) => g.Where(x => x.Tur == t).Sum(x => x.TutarKurus);
                    // Example: HakEdis 30000 + Yardim 2000 − MaasAvansi 10000 − MaasOdemesi 20000
                    // − Kesinti 500 gives a period difference of 1500.
                    long donem = T(PfTur.HakEdis) + T(PfTur.Yardim) - T(PfTur.MaasAvansi) - T(PfTur.MaasOdemesi) - T(PfTur.Kesinti);
                    // Any pay type other than monthly or daily is labelled hourly.
                    r.Satirlar.Add([kisi.AdSoyad, kisi.UcretTuru == UcretTuru.Aylik ? "Aylık" : kisi.UcretTuru == UcretTuru.Gunluk ? "Günlük" : "Saatlik",
                        T(PfTur.HakEdis), T(PfTur.Yardim), T(PfTur.MaasAvansi), T(PfTur.MaasOdemesi), T(PfTur.Kesinti), donem, pfs.Ozet(g.Key).KalanUcret]);
                }
                r.Not = "Yönetim hesabıdır; resmî bordro yerine geçmez.";
                return r;
            }

            case "pf-santiye":
            {
                var r = Yeni("Şantiye bazında personel maliyetleri", (f.SantiyeId is { } ss ? Ad(sn, ss) + " · " : "") + Aralik(f), [
                    new Sutun("Şantiye", SutunTuru.Metin, 2), new Sutun("Personel", SutunTuru.Metin, 1.8), new Sutun("İşçilik (puantaj)", SutunTuru.Para, 1, true),
                    new Sutun("Onaylı personel masrafı", SutunTuru.Para, 1, true), new Sutun("Toplam", SutunTuru.Para, 1, true)]);
                // Keys are (site id, person id) pairs. The site id is nullable so labour without a
                // site still gets its own entry.
                var iscilik = new Dictionary<(int? s, int p), long>();
                // İşçilik tutarı yalnız puantaj görme yetkisiyle, ücret ya da şantiye maliyeti yetkisi de varsa gösterilir.
                bool iscilikGor = O.Var("puantaj.gor") && (ucret || O.Var("santiye.maliyet"));
                // Without a start date, labour is counted from 1 January 2000; the end date
                // defaults to today.
                if (iscilikGor)
                {
                    var ara = new PersonelServisi(Db, O);
                    var asm = f.Bas ?? new DateOnly(2000, 1, 1);
                    // Only positive costs are kept. They are summed per key because the service
                    // can return more than one entry for the same pair.
                    foreach (var i in ara.IscilikMaliyeti(asm, f.Bit ?? Bugun, f.SantiyeId).Where(x => x.MaliyetKurus > 0))
                        iscilik[(i.SantiyeId, i.PersonelId)] = iscilik.GetValueOrDefault((i.SantiyeId, i.PersonelId)) + i.MaliyetKurus;
                }
                // Yalnız onaylı ve şantiyeye bağlı masraflar toplama girer.
                var masraflar = new Dictionary<(int? s, int p), long>();
                // Only approved expenses tied to a site are loaded. The site filter is applied
                // after loading.
                foreach (var x in Db.PersonelMasraflari.AsNoTracking().Where(x => x.Durum == MasrafDurum.Onaylandi && x.SantiyeId != null).ToList().Where(x => f.SantiyeId is not { } s || x.SantiyeId == s))
                    masraflar[(x.SantiyeId, x.PersonelId)] = masraflar.GetValueOrDefault((x.SantiyeId, x.PersonelId)) + x.TutarKurus;
                // The union of keys lists a pair even if it has only labour or only expenses; the
                // missing side reads as zero. Rows are ordered by site name, then person name.
                foreach (var k in iscilik.Keys.Union(masraflar.Keys).OrderBy(k => Ad(sn, k.Item1)).ThenBy(k => Ad(pr, k.Item2)))
                    r.Satirlar.Add([Ad(sn, k.Item1), Ad(pr, k.Item2), iscilikGor ? iscilik.GetValueOrDefault(k) : (object?)null, masraflar.GetValueOrDefault(k), iscilik.GetValueOrDefault(k) + masraflar.GetValueOrDefault(k)]);
                // The note's first sentence depends on whether labour is shown.
                r.Not = (iscilikGor ? "İşçilik puantajdan (ücret × çalışılan süre) hesaplanır. " : "İşçilik maliyetini görme yetkiniz olmadığı için yalnız masraflar gösterildi. ")
                    + "Masraf tutarları KDV dahildir; ücret gider belgeleri şantiyeye bağlanmadığı için işçilik iki kez sayılmaz. Yönetim hesabıdır; resmî bordro yerine geçmez.";
                return r;
            }

            case "pf-kasa":
            {
                var r = Yeni("Kasa / banka bağlantılı personel ödemeleri", Aralik(f), [
                    new Sutun("Tarih", SutunTuru.Tarih, 1), new Sutun("Personel", SutunTuru.Metin, 1.8), new Sutun("Kayıt no", SutunTuru.Metin, 1),
                    new Sutun("İşlem", SutunTuru.Metin, 1.8), new Sutun("Hareket no", SutunTuru.Metin, 1), new Sutun("Hesap", SutunTuru.Metin, 2),
                    new Sutun("Tutar", SutunTuru.Para, 1, true), new Sutun("Durum", SutunTuru.Metin, 1)]);
                // The service receives the date range and the selected account.
                foreach (var x in pfs.KasaBagli(f.Bas, f.Bit, f.HesapId))
                    r.Satirlar.Add([x.Tarih, x.Personel, x.No, x.Tur, x.Ref, x.Hesap, x.Iptal ? 0 : x.TutarKurus, x.Iptal ? "İptal" : ""]);
                r.Not = "Masraf avansı \"Personel iş avansları\" hesabına virmandır (gider değildir); avanstan karşılanan masrafın ödemesi o hesaptan çıkar.";
                return r;
            }

            default:
                // Any key not handled above raises an error instead of returning an empty table.
                throw Hata("Rapor tanımlı değil.");
        }
    }
}
