/*
 * Keeps a firm's accounting records: current accounts (cari), cash and bank accounts, income and
 * expense documents with their lines, and the collections, payments and transfers that settle
 * them. Balances and statements are not stored. They are rebuilt each time from the opening amount
 * plus finalized documents and non-cancelled movements. Saving a document validates its lines and
 * computes kuruş totals with Hesapla. For a finalized document it then reverses any earlier stock
 * effect and applies the new one through StokServisi, all inside one Db.Islem call. Write methods
 * check O.Yaz, and most pass the affected dates to KilitDenetle. Statement and list methods check
 * O.Gor. Payment matching depends on Odenen and the same non-cancelled filter.
 */
using System.Text.RegularExpressions;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Cari, hesap, belge, ödeme/tahsilat ve ekstre servisi.
/// Yazan taraf stoğu yönetir: kesin belge = stoğa etki, taslak = etki yok.</summary>
public sealed class MuhasebeServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>Gelir tarafı (tahsilat bağlanan): satış ve gelir.</summary>
    public static bool Giris(BelgeTuru t) => t is BelgeTuru.Satis or BelgeTuru.Gelir;

    /// <summary>
    /// Any document type other than sales, purchase or income is labelled as an expense, so a new
    /// enum value would fall into this branch.
    /// </summary>
    public static string TurAd(BelgeTuru t) => t switch
    {
        BelgeTuru.Satis => "Satış faturası",
        BelgeTuru.Alis => "Alış faturası",
        BelgeTuru.Gelir => "Gelir belgesi",
        _ => "Gider / masraf"
    };

    /// <summary>
    /// Any movement type other than collection or payment is labelled as a transfer.
    /// </summary>
    public static string TurAd(HareketTuru t) => t switch
    {
        HareketTuru.Tahsilat => "Tahsilat",
        HareketTuru.Odeme => "Ödeme",
        _ => "Virman"
    };

    /// <summary>Belge kalemlerinden toplamları çıkarır (KDV dahil/hariç). Tüm tutarlar kuruş;
    /// belge indirimi kalemlere dağıtılır.</summary>
    public static BelgeToplam Hesapla(IReadOnlyList<BelgeKalem> kalemler, bool kdvDahil, long belgeIndirim)
    {
        // Per-line tax bases after line discounts, before the document discount is spread.
        var satirMatrah = new List<long>();
        // Per-line net amounts exactly as entered, which still include KDV when prices are
        // KDV-inclusive; used below to derive KDV without rounding drift.
        var satirTemel = new List<long>();
        long brut = 0, satirIndirim = 0;
        foreach (var k in kalemler)
        {
            // Strips KDV from an inclusive amount, e.g. 1000 kuruş at 18% gives 1000*100/118 =
            // 847.46, rounded to 847. With exclusive prices the amount passes through unchanged.
            long Mat(long x) => kdvDahil ? (long)Math.Round(x * 100m / (100 + k.KdvOran), MidpointRounding.AwayFromZero) : x;
            var miktarli = Para.Kurus(k.Miktar * Para.Tl(k.BirimFiyatKurus));
            // The line discount is clamped to 0..gross, so an oversized discount makes the line
            // net 0 rather than negative.
            var indirimli = Math.Clamp(k.IndirimKurus, 0, miktarli);
            var net = miktarli - indirimli;
            brut += Mat(miktarli);
            // The line discount is measured in base terms as base(gross) minus base(net), so both
            // inclusive and exclusive entry report it net of KDV.
            satirIndirim += Mat(miktarli) - Mat(net);
            satirMatrah.Add(Mat(net));
            satirTemel.Add(net);
        }
        var ara = satirMatrah.Sum();
        // The document discount is clamped to the subtotal, so the final base (ara - belge) never
        // goes below zero.
        var belge = Math.Clamp(belgeIndirim, 0, ara);
        // Para.Dagit spreads the document discount over the lines using their bases, giving one
        // share per line; index i lines up with kalemler[i].
        var belgeDagit = Para.Dagit(belge, satirMatrah);
        var satirlar = new List<(long Matrah, long Kdv)>();
        long kdv = 0;
        for (var i = 0; i < kalemler.Count; i++)
        {
            var matrah = satirMatrah[i] - belgeDagit[i];
            // With inclusive prices and no document discount, KDV is the entered net minus the
            // base, so base + KDV reproduces the entered line amount exactly. Otherwise it is base
            // * rate / 100 rounded half away from zero, e.g. base 10000 at 20% gives 2000.
            var sk = kdvDahil && belge == 0
                ? satirTemel[i] - matrah
                : (long)Math.Round((decimal)(matrah * kalemler[i].KdvOran) / 100, MidpointRounding.AwayFromZero);
            kdv += sk;
            satirlar.Add((matrah, sk));
        }
        // Document base = subtotal minus document discount; grand total = base + summed line KDV,
        // so the total equals the sum of the per-line rounded KDV values.
        var m = ara - belge;
        return new BelgeToplam(brut, satirIndirim, belge, m, kdv, m + kdv, satirlar);
    }

    // --- Hesaplar ---

    public Hesap HesapKaydet(Hesap h)
    {
        // Permission check comes before any validation or lookup.
        O.Yaz("muhasebe", "muhasebe.yaz");
        if (string.IsNullOrWhiteSpace(h.Ad)) throw Hata("Hesap adını yazın (ör. Merkez Kasa, Ziraat TL).");
        // Spaces are removed and letters upper-cased before validating, so "tr12 3456..." is
        // accepted if it becomes TR plus 24 digits (26 characters). An empty IBAN is allowed.
        var iban = Temiz(h.Iban, 40).Replace(" ", "").ToUpperInvariant();
        if (iban.Length > 0 && !Regex.IsMatch(iban, @"^TR\d{24}$"))
            throw Hata("IBAN TR ile başlamalı ve 26 karakter olmalı.");
        // Id 0 creates a new tracked entity; any other Id loads the existing account.
        var el = h.Id == 0 ? Db.Hesaplar.Add(new Hesap()).Entity : Bul<Hesap>(h.Id, "Hesap");
        // Changing an existing opening amount or date checks both the old and new dates against
        // the lock; a missing date is checked as DateOnly.MinValue.
        if (el.Id != 0 && (el.AcilisKurus != h.AcilisKurus || el.AcilisTarihi != h.AcilisTarihi))
            KilitDenetle(el.AcilisTarihi ?? DateOnly.MinValue, h.AcilisTarihi ?? DateOnly.MinValue);
        else if (el.Id == 0 && h.AcilisKurus != 0) KilitDenetle(h.AcilisTarihi ?? Bugun);
        el.Ad = Temiz(h.Ad, 80);
        el.Tur = h.Tur;
        el.Iban = iban;
        el.AcilisKurus = h.AcilisKurus;
        el.AcilisTarihi = h.AcilisTarihi;
        el.Aciklama = Temiz(h.Aciklama, 500);
        el.Aktif = h.Aktif;
        Db.SaveChanges();
        return el;
    }

    /// <summary>Hesap bakiyesi (kuruş): açılış + gelenler − gidenler. Devir yok; her şey
    /// hareketlerden türetilir.</summary>
    public long HesapBakiye(int hesapId, DateOnly? sonTarih = null)
    {
        // The account row supplies the starting balance; the query below covers movements where it
        // is either the source or the target.
        var h = Bul<Hesap>(hesapId, "Hesap");
        var q = Db.Hareketler.AsNoTracking().Where(x => !x.Iptal && (x.HesapId == hesapId || x.HedefHesapId == hesapId));
        // The optional cut-off is inclusive, so movements on sonTarih are counted.
        if (sonTarih != null) q = q.Where(x => x.Tarih <= sonTarih);
        long bakiye = h.AcilisKurus;
        foreach (var x in q.Select(x => new { x.Tur, x.HesapId, x.HedefHesapId, x.TutarKurus }))
            bakiye += Yon(x.Tur, x.HesapId, x.HedefHesapId, hesapId) * x.TutarKurus;
        return bakiye;
    }

    // --- Hesap ekstresi ---

    /// <summary>Hesabın hareketlerinin kronolojik ekstresi: açılış bakiyesinden yürüyen bakiye,
    /// iptaller dışarıda. Yön: Tahsilat giriş, Ödeme çıkış, virman hedefse giriş / kaynaksa çıkış.</summary>
    public List<HesapEkstreSatir> HesapEkstre(int hesapId, DateOnly? bas = null, DateOnly? bit = null)
    {
        // Permission check comes before any lookup.
        O.Gor("muhasebe", "muhasebe.gor");
        var h = Bul<Hesap>(hesapId, "Hesap");
        // All non-cancelled movements of the account are loaded; the date window is applied in
        // memory so the running balance still includes earlier movements.
        var hareketler = Db.Hareketler.AsNoTracking()
            .Where(x => !x.Iptal && (x.HesapId == hesapId || x.HedefHesapId == hesapId))
            .OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList();
        // Name lookups for the whole cari and account tables, used for the counter-party text of
        // each row.
        var cariAd = Db.Cariler.AsNoTracking().ToDictionary(c => c.Id, c => c.Ad);
        var hesapAd = Db.Hesaplar.AsNoTracking().ToDictionary(c => c.Id, c => c.Ad);
        // Starting from the opening amount, the balance accumulates over every movement, including
        // those hidden by the window.
        long bakiye = h.AcilisKurus;
        var satirlar = new List<HesapEkstreSatir>();
        foreach (var x in hareketler)
        {
            int yon = Yon(x.Tur, x.HesapId, x.HedefHesapId, hesapId);
            bakiye += yon * x.TutarKurus;
            // Rows before bas still change the balance but are not listed, so the first listed row
            // shows a balance that already includes them.
            if (bas != null && x.Tarih < bas) continue;
            if (bit != null && x.Tarih > bit) continue;
            // For a transfer the counter-party is the other account: an arrow to the target when
            // this account pays out, from the source when it receives; otherwise it is the cari
            // name or empty.
            string taraf = x.Tur switch
            {
                HareketTuru.Virman when yon <= 0 => "→ " + hesapAd.GetValueOrDefault(x.HedefHesapId.GetValueOrDefault()),
                HareketTuru.Virman => "← " + hesapAd.GetValueOrDefault(x.HesapId),
                _ => x.CariId is { } cid ? cariAd.GetValueOrDefault(cid, "") : ""
            };
            // Debit column gets incoming amounts and credit column outgoing ones, each carrying
            // the running balance and the movement Id.
            satirlar.Add(new HesapEkstreSatir(x.Tarih, x.No, TurAd(x.Tur),
                string.Join(" · ", new[] { taraf, x.Aciklama }.Where(s => !string.IsNullOrEmpty(s))),
                yon > 0 ? x.TutarKurus : 0, yon < 0 ? x.TutarKurus : 0, bakiye, x.Id));
        }
        // Önceki bakiye satırı (dönem başı)
        if (bas != null) satirlar.Insert(0, new HesapEkstreSatir(bas.Value, "", "Devir", "Önceki bakiye", 0, 0,
            HesapBakiye(hesapId, bas.Value.AddDays(-1)), 0));
        // With bas set, a carry-over row is placed first, whose balance is HesapBakiye up to the
        // day before bas.
        return satirlar;
    }

    /// <summary>
    /// Collection always adds and payment always subtracts, whatever the target. A transfer adds
    /// for its target, subtracts for its source and gives 0 for an unrelated account.
    /// </summary>
    private static int Yon(HareketTuru tur, int hesap, int? hedef, int bu)
        => tur switch { HareketTuru.Tahsilat => 1, HareketTuru.Odeme => -1, _ => hedef == bu ? 1 : hesap == bu ? -1 : 0 };

    // --- Cari ---

    public Cari CariKaydet(Cari c)
    {
        // Permission check comes before validation.
        O.Yaz("muhasebe", "muhasebe.yaz");
        if (string.IsNullOrWhiteSpace(c.Ad))
            throw Hata("Cari adını / unvanını yazın.");
        // Spaces are stripped, then an optional 10-digit tax number or 11-digit personal ID is
        // accepted.
        var vno = Temiz(c.VergiNo, 20).Replace(" ", "");
        if (vno.Length > 0 && !Regex.IsMatch(vno, @"^\d{10,11}$"))
            throw Hata("Vergi no 10, TCKN 11 haneli olmalı (boş bırakılabilir).");
        // A non-empty tax number must be unique across caris; the record being edited is excluded
        // by Id.
        if (vno.Length > 0 && Db.Cariler.Any(x => x.VergiNo == vno && x.Id != c.Id))
            throw Hata("Bu vergi numarasıyla kayıtlı bir cari zaten var.");
        // A new cari takes its code from the next number in the "CR" series; existing ones are
        // loaded by Id.
        var el = c.Id == 0 ? Db.Cariler.Add(new Cari { Kod = Db.SiradakiNo("CR") }).Entity : Bul<Cari>(c.Id, "Cari");
        // Changing the opening balance of an existing cari is checked against the lock with
        // DateOnly.MinValue, since the opening carries no date of its own.
        if (el.Id != 0 && el.AcilisKurus != c.AcilisKurus) KilitDenetle(DateOnly.MinValue);
        el.Tur = c.Tur;
        el.Ad = Temiz(c.Ad, 200);
        el.VergiDairesi = Temiz(c.VergiDairesi, 80);
        el.VergiNo = vno;
        el.Eposta = Temiz(c.Eposta, 190);
        el.Telefon = Temiz(c.Telefon, 40);
        el.Adres = Temiz(c.Adres, 500);
        el.AcilisKurus = c.AcilisKurus;
        el.Aciklama = Temiz(c.Aciklama, 2000);
        el.Aktif = c.Aktif;
        Db.SaveChanges();
        return el;
    }

    /// <summary>Cari bakiyesi (kuruş, + alacağımız, − borcumuz): açılış bakiyesi + kesin belgeler
    /// + hesaba bağlı tahsilat/ödemeler. Taslak ve iptal tutarlar yok sayılır.</summary>
    public long CariBakiye(int cariId)
    {
        // The sign is positive when the cari owes us. Sales and income documents add, purchase and
        // expense documents subtract.
        var cari = Bul<Cari>(cariId, "Cari");
        long bakiye = cari.AcilisKurus;
        foreach (var b in Db.Belgeler.AsNoTracking().Where(x => x.CariId == cariId && x.Durum == BelgeDurumu.Kesin)
                     .Select(x => new { x.Tur, x.GenelKurus }))
            bakiye += Giris(b.Tur) ? b.GenelKurus : -b.GenelKurus;
        foreach (var h in Db.Hareketler.AsNoTracking().Where(x => x.CariId == cariId && !x.Iptal)
                     .Select(x => new { x.Tur, x.TutarKurus }))
            bakiye += h.Tur == HareketTuru.Odeme ? h.TutarKurus : h.Tur == HareketTuru.Tahsilat ? -h.TutarKurus : 0;
        return bakiye;
    }

    /// <summary>Cari ekstresi: kesin belgeler + hesaba bağlı tahsilat/ödemeler, tarih sırasıyla
    /// açılıştan yürüyen bakiye. Satış/gelir belgesi ve ödeme borç, alış/gider belgesi ve tahsilat
    /// alacak yazar. Taslaklar ve iptaller girmez.</summary>
    public List<EkstreSatir> CariEkstre(int cariId, DateOnly? bas = null, DateOnly? bit = null)
    {
        // Permission check comes before loading the cari.
        O.Gor("muhasebe", "muhasebe.gor");
        var cari = Bul<Cari>(cariId, "Cari");
        // Tur is 0 for documents and 1 for movements, so on the same date documents sort before
        // the payments that settle them. Kayit is the record Id used as the final tiebreak, and
        // G.Belge tells the row's kind.
        var kalemler = new List<(DateOnly Tarih, int Tur, int Kayit, string No, string Tip,
            string Aciklama, long Borc, (long Alacak, bool Belge) G)>();
        foreach (var b in Db.Belgeler.AsNoTracking().Where(x => x.CariId == cariId && x.Durum == BelgeDurumu.Kesin).ToList())
            kalemler.Add((b.Tarih, 0, b.Id, b.No, TurAd(b.Tur),
                string.Join(" · ", new[] { b.BelgeNo, b.Aciklama }.Where(s => s != "")),
                Giris(b.Tur) ? b.GenelKurus : 0, (Giris(b.Tur) ? 0 : b.GenelKurus, true)));
        foreach (var h in Db.Hareketler.AsNoTracking().Where(x => x.CariId == cariId && !x.Iptal).ToList())
            kalemler.Add((h.Tarih, 1, h.Id, h.No, TurAd(h.Tur), h.Aciklama,
                h.Tur == HareketTuru.Odeme ? h.TutarKurus : 0, (h.Tur == HareketTuru.Tahsilat ? h.TutarKurus : 0, false)));

        // The running balance starts from the opening amount. acilis becomes the carry-over when a
        // start date hides earlier rows.
        long borc = cari.AcilisKurus, acilis = cari.AcilisKurus;
        var liste = new List<EkstreSatir>();
        foreach (var k in kalemler.OrderBy(x => x.Tarih).ThenBy(x => x.Tur).ThenBy(x => x.Kayit))
        {
            // Each row adds its debit and subtracts its credit, e.g. opening 1000, a 5000 sale and
            // a 2000 collection run 6000 then 4000.
            borc += k.Borc - k.G.Alacak;
            // Rows before bas update the carry-over to the balance so far and are then skipped.
            if (bas != null && k.Tarih < bas) { acilis = borc; continue; }
            if (bit != null && k.Tarih > bit) continue;
            liste.Add(new EkstreSatir(k.Tarih, k.No, k.Tip, k.Aciklama, k.Borc, k.G.Alacak, borc, k.Kayit, k.G.Belge));
        }
        // A carry-over row is always placed first, dated bas or DateOnly.MinValue, and labelled
        // opening or prior balance.
        liste.Insert(0, new EkstreSatir(bas ?? DateOnly.MinValue, "", "Devir",
            bas == null ? "Açılış bakiyesi" : "Önceki bakiye", 0, 0, acilis, 0, false));
        return liste;
    }

    /// <summary>Belgeye bağlı ödenmiş toplam (kuruş) - yalnız aktif tahsilat/ödemeler.</summary>
    public long Odenen(int belgeId) =>
        Db.Hareketler.AsNoTracking().Where(x => x.BelgeId == belgeId && !x.Iptal)
            .Select(x => x.TutarKurus).ToList().Sum();

    /// <summary>
    /// Status precedence: cancelled, draft, closed when nothing remains, overdue when the due date
    /// has passed, then partial or open. Example: total 10000, paid 4000, due yesterday gives 6000
    /// remaining and "Gecikti".
    /// </summary>
    public BelgeOzet Ozet(Belge b)
    {
        var odenen = Odenen(b.Id);
        // The remaining amount is floored at 0, so overpayment never shows a negative remainder.
        var kalan = Math.Max(0, b.GenelKurus - odenen);
        string durum;
        if (b.Durum == BelgeDurumu.Iptal) durum = "İptal";
        else if (b.Durum == BelgeDurumu.Taslak) durum = "Taslak";
        else if (kalan == 0) durum = "Kapandı";
        else if (b.Vade is { } v && v < Bugun) durum = "Gecikti";
        else durum = odenen > 0 ? "Kısmi" : "Açık";
        return new BelgeOzet(b, odenen, kalan, durum, Giris(b.Tur));
    }

    // --- Belge ---

    /// <summary>Belgeyi kaydeder: taslak=true ise stoğa etki yok; false ise belge kesinleşir ve
    /// stok işlenir. Tek işlem içinde.</summary>
    public Belge BelgeKaydet(Belge girdi, bool taslak = false)
    {
        // Permission is checked before the transaction opens; all later steps run inside Db.Islem.
        O.Yaz("muhasebe", "muhasebe.yaz");
        return Db.Islem(() =>
        {
            // Editing loads the stored document with its lines; a missing Id raises an error
            // rather than creating a new document.
            var mevcut = girdi.Id != 0
                ? Db.Belgeler.Include(x => x.Kalemler).FirstOrDefault(x => x.Id == girdi.Id)
                    ?? throw Hata("Belge bulunamadı.")
                : (Belge?)null;
            if (mevcut?.Durum == BelgeDurumu.Iptal)
                throw Hata("İptal edilmiş belge düzenlenemez.");
            if (mevcut?.Durum == BelgeDurumu.Kesin && taslak)
                throw Hata("Kesinleşmiş belge yeniden taslağa alınamaz.");
            // The type of an existing document is kept from storage, so an edit cannot switch it
            // between sales, purchase, income or expense.
            var tur = mevcut?.Tur ?? girdi.Tur;
            if ((tur is BelgeTuru.Satis or BelgeTuru.Alis) && girdi.CariId is null)
                throw Hata(tur == BelgeTuru.Satis
                    ? "Satış faturası için müşteriyi (cari) seçin."
                    : "Alış faturası için tedarikçiyi (cari) seçin.");
            // Each optional reference is looked up so that an unknown Id stops the save before
            // anything changes.
            if (girdi.CariId is { } cid) Bul<Cari>(cid, "Cari");
            if (girdi.SantiyeId is { } sid) Bul<Santiye>(sid, "Şantiye");
            if (girdi.Vade is { } v && v < girdi.Tarih)
                throw Hata("Vade, belge tarihinden önce olamaz.");
            // The description, external number and each line description are passed to
            // FinansGirisServisi.HassasDenetle.
            FinansGirisServisi.HassasDenetle(new[] { girdi.Aciklama, girdi.BelgeNo }
                .Concat(girdi.Kalemler.Select(k => k.Aciklama)).ToArray());
            if (girdi.PersonelId is { } pid) Bul<Personel>(pid, "Personel");
            if (girdi.ProjeId is { } prjid) Bul<Proje>(prjid, "Proje");
            // The category's income/expense side must match the document side given by Giris.
            if (girdi.KategoriId is { } kid
                && (Bul<Kategori>(kid, "Kategori").Tur == KategoriTuru.Gelir) != Giris(tur))
                throw Hata("Kategori belge türüne uymuyor (gelir / gider).");
            var belgeNo = Temiz(girdi.BelgeNo, 40);
            // An external number may repeat only across types, caris, cancelled documents or the
            // document itself.
            if (belgeNo.Length > 0 && Db.Belgeler.Any(x => x.Tur == tur && x.BelgeNo == belgeNo
                    && x.CariId == girdi.CariId && x.Durum != BelgeDurumu.Iptal && x.Id != girdi.Id))
                throw Hata("Bu cari için aynı belge numarası zaten kayıtlı (mükerrer giriş).");
            // Once a collection or payment is linked, date, cari, lines and totals stay frozen;
            // only header fields change, after checking the existing date against the lock.
            if (mevcut is not null && Odenen(mevcut.Id) > 0)
            {
                // Ödemesi bağlı belgede yalnız üst bilgiler güncellenir; tarih kilitliyse reddedilir.
                KilitDenetle(mevcut.Tarih);
                mevcut.BelgeNo = belgeNo;
                mevcut.Vade = girdi.Vade;
                mevcut.Aciklama = Temiz(girdi.Aciklama, 1000);
                mevcut.KategoriId = girdi.KategoriId;
                mevcut.PersonelId = girdi.PersonelId;
                mevcut.ProjeId = girdi.ProjeId;
                Db.SaveChanges();
                return mevcut;
            }
            // Both the new date and, for a finalized document, its previous date are checked, so a
            // finalized document cannot be moved out of or into a locked period.
            KilitDenetle(girdi.Tarih, mevcut?.Durum == BelgeDurumu.Kesin ? (DateOnly?)mevcut.Tarih : null);
            var kalemd = KalemDenetle(girdi.Kalemler);
            // Stocked products are only allowed on sales and purchase invoices.
            if (tur is not (BelgeTuru.Satis or BelgeTuru.Alis) && kalemd.Any(k => k.UrunId is not null))
                throw Hata("Stoklu ürün yalnız alış / satış faturasında seçilebilir.");
            // Totals come from the validated copies, not the caller's lines; a zero or negative
            // grand total is rejected.
            var toplam = Hesapla(kalemd, girdi.KdvDahil, girdi.IndirimKurus);
            if (toplam.Genel <= 0) throw Hata("Belge toplamı sıfırdan büyük olmalı.");
            // A new document gets a number from the series matching its type (SF, AF, GL,
            // otherwise GD) and records its creator and creation time.
            var b = mevcut ?? Db.Belgeler.Add(new Belge
            {
                No = Db.SiradakiNo(tur switch { BelgeTuru.Satis => "SF", BelgeTuru.Alis => "AF", BelgeTuru.Gelir => "GL", _ => "GD" }),
                Tur = tur, Olusturan = O.Kullanici.AdSoyad, OlusturmaZamani = Simdi
            }).Entity;
            // Kesin belgenin önceki stok etkisi geri alınır.
            if (mevcut?.Durum == BelgeDurumu.Kesin) new StokServisi(Db, O).BelgeStokGeriAl(mevcut);
            if (mevcut is not null)
            {
                // Old lines are deleted and replaced by the validated copies, so line Ids are not
                // kept across edits.
                Db.BelgeKalemleri.RemoveRange(mevcut.Kalemler);
                mevcut.Kalemler.Clear();
            }
            b.BelgeNo = belgeNo; b.Tarih = girdi.Tarih; b.Vade = girdi.Vade;
            b.CariId = girdi.CariId; b.KategoriId = girdi.KategoriId; b.SantiyeId = girdi.SantiyeId;
            b.SiparisId = girdi.SiparisId; b.PersonelId = girdi.PersonelId; b.ProjeId = girdi.ProjeId;
            b.Aciklama = Temiz(girdi.Aciklama, 1000); b.KdvDahil = girdi.KdvDahil;
            b.IndirimKurus = toplam.BelgeIndirim; b.AraKurus = toplam.Ara;
            b.MatrahKurus = toplam.Matrah; b.KdvKurus = toplam.Kdv; b.GenelKurus = toplam.Genel;
            // A draft being saved with taslak false becomes finalized here; a finalized document
            // cannot become a draft, since that was rejected above.
            b.Durum = taslak ? BelgeDurumu.Taslak : BelgeDurumu.Kesin;
            // Line order is stored in Sira, and each line takes its base and KDV from the Hesapla
            // result at the same index.
            for (var i = 0; i < kalemd.Count; i++)
            {
                var k = kalemd[i];
                k.Sira = i;
                k.MatrahKurus = toplam.Satirlar[i].Matrah;
                k.KdvKurus = toplam.Satirlar[i].Kdv;
                b.Kalemler.Add(k);
            }
            // Saving comes before stock processing, so BelgeStokIsle gets a document with its Id
            // and persisted lines.
            Db.SaveChanges();
            if (b.Durum == BelgeDurumu.Kesin) new StokServisi(Db, O).BelgeStokIsle(b);
            return b;
        });
    }

    /// <summary>
    /// Returns fresh BelgeKalem objects built from validated input; the caller's objects are not
    /// attached.
    /// </summary>
    private List<BelgeKalem> KalemDenetle(List<BelgeKalem> l)
    {
        // A document needs between 1 and 500 lines.
        if (l.Count == 0) throw Hata("En az bir kalem ekleyin.");
        if (l.Count > 500) throw Hata("En çok 500 kalem.");
        // KDV rates are checked against the configured rate table, loaded once for all lines.
        var kdvler = Db.KdvOranlari.AsNoTracking().Select(x => x.Oran).ToHashSet();
        return l.Select((x, i) =>
        {
            var ack = Temiz(x.Aciklama, 300);
            if (ack.Length == 0) throw Hata($"{i + 1}. kalemin açıklamasını yazın.");
            if (x.Miktar <= 0) throw Hata($"{i + 1}. kalemde miktar sıfırdan büyük olmalı.");
            if (x.BirimFiyatKurus < 0 || x.IndirimKurus < 0) throw Hata($"{i + 1}. kalemde fiyat / indirim eksi olamaz.");
            if (!kdvler.Contains(x.KdvOran)) throw Hata($"{i + 1}. kalemde KDV oranı (%{x.KdvOran}) tanımlı değil. Ayarlardan ekleyin.");
            if (x.UrunId is { } uid)
            {
                if (!O.ModulAcik("stok")) throw Hata("Stoklu kalem için Stok modülü lisansta açık olmalı.");
                var urun = Bul<Urun>(uid, "Ürün");
                // The line unit is accepted if it equals the product's stock unit, shares the same
                // dimension under Birimler.Boyut, or has a conversion row for this product.
                var kb = Birimler.Normal(x.Birim);
                if (kb != urun.Birim && (Birimler.Boyut(kb) is not { } bk || Birimler.Boyut(urun.Birim) != bk)
                    && !Db.BirimDonusumleri.Any(d => d.UrunId == urun.Id && d.Birim == kb))
                    throw Hata($"{i + 1}. kalemde birim ({x.Birim}) ürünün stok birimiyle ({urun.Birim}) uyuşmuyor ve dönüşüm tanımlı değil.");
            }
            // Quantity is rounded to 4 decimals, and an empty unit defaults to "adet".
            return new BelgeKalem
            {
                Aciklama = ack, Miktar = Math.Round(x.Miktar, 4),
                Birim = Temiz(x.Birim, 20) is { Length: > 0 } b ? b : "adet",
                BirimFiyatKurus = x.BirimFiyatKurus, KdvOran = x.KdvOran,
                IndirimKurus = x.IndirimKurus, UrunId = x.UrunId, DepoId = x.DepoId
            };
        }).ToList();
    }

    /// <summary>Belgeyi iptal eder; kesin belgenin stok etkisi geri alınır, bağlı makine
    /// bakımlarının belge bağı kaldırılır. Bağlı tahsilat/ödeme varsa önce onlar iptal edilmelidir.
    /// Kesin belgenin iptali kritik işlem onayına düşebilir.</summary>
    public void BelgeIptal(int id, string neden)
    {
        // The cancel permission is checked before anything else.
        O.Yaz("muhasebe", "muhasebe.iptal");
        // Read without tracking only to decide whether critical approval applies, before the
        // transaction opens.
        var onDurum = Db.Belgeler.AsNoTracking().FirstOrDefault(x => x.Id == id);
        // Only a finalized document with a reason of at least 3 characters goes to the approval
        // service; otherwise the checks below produce the error.
        if (onDurum is { Durum: BelgeDurumu.Kesin } && Temiz(neden, 300).Length >= 3)
            KritikOnayServisi.GerekirseTalepEt(Db, O, "belge.iptal",
                $"{onDurum.No} ({Para.Yaz(onDurum.GenelKurus)}) iptali: {Temiz(neden, 300)}",
                new() { ["id"] = id.ToString(), ["neden"] = neden }, tutar: onDurum.GenelKurus);
        Db.Islem(() =>
        {
            // Reloaded with its lines inside the transaction, and all conditions are checked again
            // against this copy.
            var b = Db.Belgeler.Include(x => x.Kalemler).FirstOrDefault(x => x.Id == id)
                ?? throw Hata("Belge bulunamadı.");
            if (b.Durum == BelgeDurumu.Iptal) throw Hata("Belge zaten iptal.");
            // Linked collections or payments must be cancelled first.
            if (Odenen(b.Id) > 0) throw Hata("Bu belgeye bağlı tahsilat/ödeme var. Önce onları iptal edin.");
            neden = Temiz(neden, 300);
            if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
            KilitDenetle(b.Tarih);
            // Only a finalized document has stock effects to reverse; a draft skips this step.
            if (b.Durum == BelgeDurumu.Kesin) new StokServisi(Db, O).BelgeStokGeriAl(b);
            // Machine maintenance records pointing at the document are unlinked rather than
            // deleted.
            if (Db.MakineBakimlari.Any(m => m.BelgeId == b.Id))
                foreach (var m in Db.MakineBakimlari.Where(m => m.BelgeId == b.Id)) m.BelgeId = null;
            // The document row is kept with cancelled status and its reason.
            b.Durum = BelgeDurumu.Iptal;
            b.IptalNedeni = neden;
            Db.SaveChanges();
        });
    }

    /// <summary>Henüz hiç etki etmemiş taslak belgeyi siler.</summary>
    public void TaslakSil(int id)
    {
        // Uses the same cancel permission as BelgeIptal.
        O.Yaz("muhasebe", "muhasebe.iptal");
        var b = Db.Belgeler.Include(x => x.Kalemler).FirstOrDefault(x => x.Id == id)
            ?? throw Hata("Belge bulunamadı.");
        // Only drafts are removed outright; finalized ones must go through BelgeIptal.
        if (b.Durum != BelgeDurumu.Taslak) throw Hata("Yalnız taslak belge silinebilir; kesin belgeyi iptal edin.");
        // The document's lines are removed before the document itself, inside one Db.Islem call.
        Db.Islem(() =>
        {
            Db.BelgeKalemleri.RemoveRange(b.Kalemler);
            Db.Belgeler.Remove(b);
        });
    }

    // --- Tahsilat / Ödeme / Virman ---

    /// <summary>Tahsilat/ödeme kaydı; yeni ödemede önce kritik işlem eşiği denetlenir, sonra
    /// kayıt HareketKaydet ile yapılır.</summary>
    public Hareket OdemeTahsilatKaydet(Hareket g)
    {
        // Only new payments pass the threshold check. Collections, transfers and edits go straight
        // to HareketKaydet.
        if (g.Id == 0 && g.Tur == HareketTuru.Odeme)
        {
            O.Yaz("muhasebe", "muhasebe.yaz");
            // A copy of the entered fields, without Id or number, is serialized as JSON and passed
            // with the amount to the threshold check.
            KritikOnayServisi.EsikDenetle(Db, O, "odeme", g.TutarKurus, "odeme.esik",
                $"Ödeme {Para.Yaz(g.TutarKurus)} · {Tarih.Yaz(g.Tarih)}{(g.Aciklama is { Length: > 0 } ack ? " · " + ack : "")}",
                new() { ["hareket"] = System.Text.Json.JsonSerializer.Serialize(new Hareket
                {
                    Tur = g.Tur, Tarih = g.Tarih, HesapId = g.HesapId, HedefHesapId = g.HedefHesapId,
                    CariId = g.CariId, BelgeId = g.BelgeId, SantiyeId = g.SantiyeId, TutarKurus = g.TutarKurus,
                    Aciklama = g.Aciklama, Yontem = g.Yontem, OdemeYontemi = g.OdemeYontemi, KartBanka = g.KartBanka,
                    Taksit = g.Taksit, Referans = g.Referans, KarsiIban = g.KarsiIban, EvrakNo = g.EvrakNo,
                    EvrakVade = g.EvrakVade, IlgiliKisi = g.IlgiliKisi, OdemeGrubu = g.OdemeGrubu
                }) });
        }
        // Whatever the threshold check allows is then saved through HareketKaydet.
        return HareketKaydet(g);
    }

    /// <summary>Tahsilat (Belge=null → Cari), Ödeme (Belge=null → Cari) ya da Virman
    /// (HedefHesapId). Tutar kuruş pozitif olmalı.</summary>
    public Hareket HareketKaydet(Hareket g)
    {
        // Permission is checked before the transaction; everything below runs inside Db.Islem.
        O.Yaz("muhasebe", "muhasebe.yaz");
        return Db.Islem(() =>
        {
            var mevcut = g.Id != 0 ? Bul<Hareket>(g.Id, "Hareket") : null;
            // The new date and, when editing, the previous date are checked against the lock.
            KilitDenetle(g.Tarih, mevcut?.Tarih);
            // Dates up to tomorrow are accepted; anything later is rejected.
            if (g.Tarih > Bugun.AddDays(1)) throw Hata("İleri tarihli tahsilat/ödeme girilemez (vadeyi belgede tutun).");
            if (g.TutarKurus <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
            // The source account must exist and be active.
            var hesap = Bul<Hesap>(g.HesapId, "Hesap");
            if (!hesap.Aktif) throw Hata("Seçilen hesap pasif.");
            FinansGirisServisi.HareketDenetle(g, hesap);
            // The counter-party IBAN stored below is the value returned by KarsiIbanDenetle.
            var karsiIban = FinansGirisServisi.KarsiIbanDenetle(g.KarsiIban);
            int? hedef = null, cariId = g.CariId, belgeId = g.BelgeId, santiyeId = g.SantiyeId;
            if (g.Tur == HareketTuru.Virman)
            {
                var hd = Bul<Hesap>(g.HedefHesapId, "Hedef hesap");
                if (hd.Id == hesap.Id) throw Hata("Kaynak ve hedef hesap aynı olamaz.");
                if (!hd.Aktif) throw Hata("Hedef hesap pasif.");
                // A transfer moves money between own accounts, so cari, document and site links
                // are cleared.
                hedef = hd.Id; cariId = null; belgeId = null; santiyeId = null;
            }
            else if (belgeId is { } bid)
            {
                var b = Bul<Belge>(bid, "Belge");
                // Only finalized documents accept settlement, and the side must match: collections
                // for sales/income, payments for purchase/expense.
                if (b.Durum != BelgeDurumu.Kesin) throw Hata("Yalnız kesinleşmiş belgeye tahsilat/ödeme bağlanır.");
                if (Giris(b.Tur) != (g.Tur == HareketTuru.Tahsilat))
                    throw Hata(Giris(b.Tur) ? "Satış / gelir belgesine yalnız tahsilat bağlanır." : "Alış / gider belgesine yalnız ödeme bağlanır.");
                // When editing an active movement already linked to this document, its own amount
                // is added back. Example: total 10000, 6000 linked including this 2000 gives 10000
                // - 6000 + 2000 = 6000 available.
                var kalan = b.GenelKurus - Odenen(b.Id)
                    + (mevcut is { Iptal: false } && mevcut.BelgeId == b.Id ? mevcut.TutarKurus : 0);
                if (g.TutarKurus > kalan)
                    throw Hata("Tutar belgenin kalanını aşıyor (kalan " + Para.Yaz(kalan) + "). Fazlası için belgesiz tahsilat/ödeme girin.");
                if (cariId is { } fc && b.CariId is { } bc && fc != bc) throw Hata("Belge başka bir cariye ait.");
                // The cari always comes from the document, and the site is taken from the document
                // only when none was given.
                cariId = b.CariId;
                santiyeId ??= b.SantiyeId;
            }
            else
            {
                // A collection or payment without a document must name an existing cari.
                if (cariId is not { } fc) throw Hata("Cariyi ya da kapatılacak belgeyi seçin.");
                Bul<Cari>(fc, "Cari");
            }
            if (santiyeId is { } sid2) Bul<Santiye>(sid2, "Şantiye");
            // A new movement gets a number from the series for its type (TH, OD, otherwise VR) and
            // records its creator and creation time.
            var h = mevcut ?? Db.Hareketler.Add(new Hareket
            {
                No = Db.SiradakiNo(g.Tur switch { HareketTuru.Tahsilat => "TH", HareketTuru.Odeme => "OD", _ => "VR" }),
                Olusturan = O.Kullanici.AdSoyad, OlusturmaZamani = Simdi
            }).Entity;
            // All fields are overwritten from the input, except those cleared or derived above.
            h.Tur = g.Tur; h.Tarih = g.Tarih; h.HesapId = hesap.Id; h.HedefHesapId = hedef;
            h.CariId = cariId; h.BelgeId = belgeId; h.SantiyeId = santiyeId; h.TutarKurus = g.TutarKurus;
            h.Yontem = Temiz(g.Yontem, 30); h.Aciklama = Temiz(g.Aciklama, 500);
            h.OdemeYontemi = Temiz(g.OdemeYontemi, 20); h.KartBanka = Temiz(g.KartBanka, 80);
            h.Taksit = g.Taksit; h.KomisyonKurus = g.KomisyonKurus; h.Referans = Temiz(g.Referans, 60);
            h.KarsiIban = karsiIban; h.EvrakNo = Temiz(g.EvrakNo, 40); h.EvrakVade = g.EvrakVade;
            h.IlgiliKisi = Temiz(g.IlgiliKisi, 150); h.OdemeGrubu = Temiz(g.OdemeGrubu, 40);
            Db.SaveChanges();
            return h;
        });
    }

    /// <summary>Hareketi iptal eder (etki silinmez, iptal kaydı kalır). Kronoloji korunur.</summary>
    public void HareketIptal(int id, string neden)
    {
        // The cancel permission is checked first.
        O.Yaz("muhasebe", "muhasebe.iptal");
        var h = Bul<Hareket>(id, "Hareket");
        // Cancelling is one-way. The row stays with the Iptal flag, and every balance, statement
        // and Odenen sum filters it out.
        if (h.Iptal) throw Hata("Zaten iptal.");
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        // A movement dated in a locked period cannot be cancelled.
        KilitDenetle(h.Tarih);
        h.Iptal = true;
        h.IptalNedeni = neden;
        Db.SaveChanges();
    }

    // --- Sorgular ---

    public List<BelgeOzet> Belgeler(BelgeTuru? tur = null, DateOnly? bas = null, DateOnly? bit = null,
        int? cariId = null, int? santiyeId = null)
    {
        // The view permission is checked before building the query.
        O.Gor("muhasebe", "muhasebe.gor");
        var q = Db.Belgeler.AsNoTracking();
        if (tur is { } t) q = q.Where(x => x.Tur == t);
        if (bas is { } b1) q = q.Where(x => x.Tarih >= b1);
        if (bit is { } b2) q = q.Where(x => x.Tarih <= b2);
        if (cariId is { } c) q = q.Where(x => x.CariId == c);
        if (santiyeId is { } s) q = q.Where(x => x.SantiyeId == s);
        // Newest first, with at most 5000 documents returned.
        var l = q.OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).Take(5000).ToList();
        // Ödenen toplamlar tek sorguda.
        var odenen = Db.Hareketler.AsNoTracking().Where(x => !x.Iptal && x.BelgeId != null)
            .Select(x => new { x.BelgeId, x.TutarKurus }).ToList()
            .GroupBy(x => x.BelgeId!.Value).ToDictionary(g => g.Key, g => g.Sum(x => x.TutarKurus));
        return l.Select(b =>
        {
            // A document with no linked movements gets 0 paid.
            var o = odenen.GetValueOrDefault(b.Id);
            var k = Math.Max(0, b.GenelKurus - o);
            string durum;
            // Same status precedence as Ozet.
            if (b.Durum == BelgeDurumu.Iptal) durum = "İptal";
            else if (b.Durum == BelgeDurumu.Taslak) durum = "Taslak";
            else if (k == 0) durum = "Kapandı";
            else if (b.Vade is { } v && v < Bugun) durum = "Gecikti";
            else durum = o > 0 ? "Kısmi" : "Açık";
            // Each summary carries the document, paid and remaining amounts, status text and
            // income side.
            return new BelgeOzet(b, o, k, durum, Giris(b.Tur));
        }).ToList();
    }

    /// <summary>Kapatılmamış (açık/kısmi/gecikti) kesin belgeler - tahsilat/ödeme ekranı için.</summary>
    public List<BelgeOzet> AcikBelgeler() =>
        Belgeler().Where(x => x.Belge.Durum == BelgeDurumu.Kesin && x.Kalan > 0)
            .OrderBy(x => x.Belge.Vade ?? x.Belge.Tarih).ToList();
}
