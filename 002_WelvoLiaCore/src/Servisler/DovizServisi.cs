/*
 * Keeps daily foreign-exchange rates for four currencies, entered by hand or parsed from the TCMB
 * XML feed, and uses them to put a foreign-currency amount on documents and payment movements.
 * TcmbAl downloads and parses the feed, then stores each rate through KurYaz. Bagla stores a
 * currency amount for a document or movement. CariDovizEkstre and KurFarkiHesapla read those
 * stored amounts back by type ("belge" or "hareket") and record id. KurFarkiBelgesi turns a
 * computed exchange difference into a new single-line document through MuhasebeServisi.
 */
using System.Xml.Linq;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// TCMB günlük kurları + belge/hareketlere döviz karşılığı, cari döviz ekstresi
/// ve kur farkı hesabı/belgesi.
/// </summary>
public sealed class DovizServisi : ServisTemeli
{
    public const string TcmbAdres = "https://www.tcmb.gov.tr/kurlar/today.xml";
    /// <summary>
    /// Whitelist shared by KodTemiz and the feed parser: any other currency code is rejected on
    /// input and silently skipped when parsing the feed.
    /// </summary>
    public static readonly string[] Kodlar = ["USD", "EUR", "GBP", "CHF"];

    public DovizServisi(FirmaDb db, Oturum o) : base(db, o) { }

    private static string KodTemiz(string k)
    {
        // A null code becomes an empty string, which is not in Kodlar and so throws instead of a
        // null error; " usd " passes as "USD".
        k = (k ?? "").Trim().ToUpperInvariant();
        if (!Kodlar.Contains(k)) throw new IsKuraliHatasi("Döviz kodu USD, EUR, GBP ya da CHF olmalı.");
        return k;
    }

    /// <summary>Elle kur (kur ekranı). Aynı tarih+kod yeniden girilince günceller.</summary>
    public void KurYaz(DateOnly tarih, string kod, decimal alis, decimal satis, string kaynak = "elle")
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        kod = KodTemiz(kod);
        // Accepted ranges are a selling rate in (0, 100000] and a buying rate of zero or more.
        if (satis <= 0 || alis < 0 || satis > 100000) throw Hata("Kur geçersiz.");
        // Date plus code act as the key, so re-entering the same day and currency updates that
        // tracked row rather than adding a duplicate.
        var mevcut = Db.Kurlar.FirstOrDefault(x => x.Tarih == tarih && x.Kod == kod);
        if (mevcut is null)
            Db.Kurlar.Add(new KurKaydi { Tarih = tarih, Kod = kod, Alis = alis, Satis = satis, Kaynak = kaynak });
        else { mevcut.Alis = alis; mevcut.Satis = satis; mevcut.Kaynak = kaynak; }
        Db.SaveChanges();
    }

    /// <summary>Verilen tarihten geriye en yakın kaydın satış kuru.</summary>
    public decimal? Kur(DateOnly tarih, string kod)
    {
        kod = KodTemiz(kod);
        // Returns the latest rate on or before the date. For example, a request for a day with no
        // row gets the most recent earlier day. It returns null when nothing that early exists.
        return Db.Kurlar.AsNoTracking().Where(x => x.Kod == kod && x.Tarih <= tarih)
            .OrderByDescending(x => x.Tarih).Select(x => (decimal?)x.Satis).FirstOrDefault();
    }

    /// <summary>TCMB today.xml → (Tarih, Kod, Alış, Satış); kurlar birim sayısına bölünür.</summary>
    public static (DateOnly Tarih, List<(string Kod, decimal Alis, decimal Satis)> Kurlar) TcmbAyristir(string xml)
    {
        var kok = XDocument.Parse(xml).Root ?? throw new IsKuraliHatasi("TCMB kur dosyası boş.");
        // The feed date is read as month/day/year with the invariant culture. A missing Date
        // attribute throws rather than defaulting.
        var tarih = DateOnly.ParseExact(((string?)kok.Attribute("Date")) ?? throw new IsKuraliHatasi("TCMB kur dosyasında tarih yok."), "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        var liste = new List<(string, decimal, decimal)>();
        foreach (var c in kok.Elements("Currency"))
        {
            var kod = (string?)c.Attribute("Kod") ?? "";
            if (!Kodlar.Contains(kod)) continue;
            // A missing, unparseable or non-positive Unit falls back to 1, so the rate is never
            // divided by zero.
            var birim = int.TryParse((string?)c.Element("Unit"), out var b) && b > 0 ? b : 1;
            if (!decimal.TryParse((string?)c.Element("ForexBuying"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var alis)) continue;
            // Entries whose buying or selling rate does not parse, or whose selling rate is not
            // positive, are skipped rather than failing the whole file.
            if (!decimal.TryParse((string?)c.Element("ForexSelling"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var satis) || satis <= 0) continue;
            // Rates are stored per single unit. For example, Unit 100 with ForexSelling 2.5 is
            // stored as 0.025, rounded to 4 decimals.
            liste.Add((kod, Math.Round(alis / birim, 4), Math.Round(satis / birim, 4)));
        }
        // A file with none of the four currencies throws, so an empty import is never reported as
        // success.
        if (liste.Count == 0) throw new IsKuraliHatasi("TCMB kur dosyasında beklenen döviz bulunamadı.");
        return (tarih, liste);
    }

    public async Task<(DateOnly Tarih, int Sayi)> TcmbAl(HttpMessageHandler? isleyici = null, CancellationToken ct = default)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        // An injected handler is passed with disposeHandler false, so disposing this client leaves
        // the caller's handler usable.
        using var h = isleyici is null ? new HttpClient() : new HttpClient(isleyici, false);
        h.Timeout = TimeSpan.FromSeconds(15);
        var xml = await h.GetStringAsync(TcmbAdres, ct);
        // The size limit is checked after the whole body has been read. It only stops oversized
        // input from reaching the XML parser.
        if (xml.Length > 200_000) throw Hata("TCMB yanıtı beklenmeyen büyüklükte.");
        var (tarih, liste) = TcmbAyristir(xml);
        // Each rate goes through KurYaz, so each one is range-checked and saved on its own. If a
        // later code fails, the codes before it stay saved.
        foreach (var (kod, alis, satis) in liste) KurYaz(tarih, kod, alis, satis, "TCMB");
        return (tarih, liste.Count);
    }

    /// <summary>Belge/hareket için döviz karşılığı. Döviz = round(TL / kur).</summary>
    public DovizKaydi Bagla(string tur, int kayitId, string kod, decimal kur)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        if (tur is not ("belge" or "hareket")) throw Hata("Geçersiz kayıt türü.");
        kod = KodTemiz(kod);
        if (kur <= 0 || kur > 100000) throw Hata("Kur geçersiz.");
        // Both amounts are in kuruş, which is why the next line divides by 100 before converting.
        var tl = tur == "belge" ? Bul<Belge>(kayitId, "Belge").GenelKurus : Bul<Hareket>(kayitId, "Hareket").TutarKurus;
        // Example: GenelKurus 150000 gives 1500.00 TL, and at rate 30 that is 50.00 units of
        // currency, rounded half away from zero.
        var doviz = Math.Round(tl / 100m / kur, 2, MidpointRounding.AwayFromZero);
        // There is one currency record per type and id. Re-binding overwrites its code, rate and
        // amount.
        var mevcut = Db.DovizKayitlari.FirstOrDefault(x => x.Tur == tur && x.KayitId == kayitId);
        if (mevcut is null)
            mevcut = Db.DovizKayitlari.Add(new DovizKaydi { Tur = tur, KayitId = kayitId }).Entity;
        mevcut.Kod = kod;
        mevcut.Kur = kur;
        mevcut.DovizTutar = doviz;
        Db.SaveChanges();
        return mevcut;
    }

    /// <summary>
    /// Read-only lookup with no permission check; returns null when the record was never bound.
    /// </summary>
    public DovizKaydi? Al(string tur, int kayitId)
        => Db.DovizKayitlari.AsNoTracking().FirstOrDefault(x => x.Tur == tur && x.KayitId == kayitId);

    /// <summary>Cari döviz hesap ekstresi: o kodlu, bağlantılı kesin belge+hareketler, her satıra kur.</summary>
    public RaporTablo CariDovizEkstre(int cariId, string kod)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        kod = KodTemiz(kod);
        var cari = Bul<Cari>(cariId, "Cari");
        // Only records in the requested code are loaded, so documents bound to another currency
        // drop out of the statement.
        var tumu = Db.DovizKayitlari.AsNoTracking().Where(x => x.Kod == kod).ToList();
        var belgeDoviz = tumu.Where(x => x.Tur == "belge").ToDictionary(x => x.KayitId);
        var hareketDoviz = tumu.Where(x => x.Tur == "hareket").ToDictionary(x => x.KayitId);

        // Belgeler borç(+) alacak(−); hareketler ödeme borç(+) tahsilat alacak(−)
        var satirlar = new List<(DateOnly Tarih, int Sira, string No, string Tur, decimal Borc, decimal Alacak, decimal Kur)>();
        // Only final (Kesin) documents of this account appear, and only if they have a currency
        // record in this code.
        foreach (var b in Db.Belgeler.AsNoTracking().Where(x => x.CariId == cariId && x.Durum == BelgeDurumu.Kesin).ToList())
            if (belgeDoviz.TryGetValue(b.Id, out var d))
                satirlar.Add((b.Tarih, 0, b.No, MuhasebeServisi.TurAd(b.Tur),
                    MuhasebeServisi.Giris(b.Tur) ? d.DovizTutar : 0m,
                    MuhasebeServisi.Giris(b.Tur) ? 0m : d.DovizTutar, d.Kur));
        // Cancelled movements are excluded. A movement that is neither Odeme nor Tahsilat adds a
        // row with zero debit and credit.
        foreach (var h in Db.Hareketler.AsNoTracking().Where(x => x.CariId == cariId && !x.Iptal).ToList())
            if (hareketDoviz.TryGetValue(h.Id, out var d))
                satirlar.Add((h.Tarih, 1, h.No, MuhasebeServisi.TurAd(h.Tur),
                    h.Tur == HareketTuru.Odeme ? d.DovizTutar : 0m,
                    h.Tur == HareketTuru.Tahsilat ? d.DovizTutar : 0m, d.Kur));

        var t = new RaporTablo
        {
            Baslik = $"{cari.Ad} · {kod} hesap ekstresi",
            AltBaslik = "Yalnız döviz karşılığı girilmiş kayıtlar; + bakiye cari bize borçlu",
            ToplamSatiri = false,
            Sutunlar =
            [
                new("Tarih", SutunTuru.Tarih), new("No"), new("İşlem"),
                new($"Borç ({kod})", SutunTuru.Miktar), new($"Alacak ({kod})", SutunTuru.Miktar),
                new("Kur", SutunTuru.Miktar), new($"Bakiye ({kod})", SutunTuru.Miktar),
            ]
        };
        decimal bakiye = 0;
        // Sira puts documents (0) before movements (1) on the same date, so an invoice is listed
        // before a same-day payment against it.
        foreach (var s in satirlar.OrderBy(x => x.Tarih).ThenBy(x => x.Sira))
        {
            // Running balance: debit 100 then credit 40 shows 100 and then 60. A positive balance
            // means the account owes us.
            bakiye += s.Borc - s.Alacak;
            t.Satirlar.Add(new object[] { s.Tarih, s.No, s.Tur, s.Borc, s.Alacak, s.Kur, bakiye });
        }
        return t;
    }

    /// <summary>Belgeye bağlı, aynı dövizli hareketlerin kuru ile belgenin kuru arasındaki
    /// farktan doğan kur farkı. Giriş belgesinde pozitif, çıkış belgesinde negatif fark lehimizedir.</summary>
    public KurFarki? KurFarkiHesapla(int belgeId)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var belge = Bul<Belge>(belgeId, "Belge");
        var dovizBelge = Al("belge", belgeId);
        if (dovizBelge is null) return null;
        decimal kapananDoviz = 0;
        decimal farkTl = 0;
        var nedenSatirlari = new List<string>();
        foreach (var h in Db.Hareketler.AsNoTracking().Where(x => x.BelgeId == belgeId && !x.Iptal).ToList())
        {
            var d = Al("hareket", h.Id);
            // Movements that are unbound or bound in a different currency are listed as reasons
            // but add nothing to the totals.
            if (d is null || d.Kod != dovizBelge.Kod) { nedenSatirlari.Add($"{h.No}: döviz karşılığı yok, kur farkına katılmadı"); continue; }
            kapananDoviz += d.DovizTutar;
            // Difference in TL is the amount times the rate gap. For example, 100 units paid at 32
            // against a document rate of 30 adds 200.
            farkTl += d.DovizTutar * (d.Kur - dovizBelge.Kur);
            nedenSatirlari.Add($"{h.No}: {d.DovizTutar:0.##} {d.Kod} × ({d.Kur:0.####} − {dovizBelge.Kur:0.####})");
        }
        // Returns null when no matching movement exists, which is the same result as a document
        // with no currency record.
        if (kapananDoviz == 0) return null;
        bool giris = MuhasebeServisi.Giris(belge.Tur);
        var kurusAbs = Para.Kurus(Math.Abs(farkTl));
        // A positive difference is favourable on an incoming document and a negative one on an
        // outgoing document; only the absolute value is stored.
        bool lehimize = giris ? farkTl > 0 : farkTl < 0;
        return new KurFarki(belgeId, dovizBelge.Kod, dovizBelge.Kur, kapananDoviz, kurusAbs, lehimize, nedenSatirlari);
    }

    /// <summary>Hesaplanan kur farkı için tek kalemli belge üretir.</summary>
    public Belge KurFarkiBelgesi(int belgeId, int kdvOran, DateOnly tarih)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        var kf = KurFarkiHesapla(belgeId) ?? throw Hata("Bu belgede hesaplanacak kur farkı yok (dövizli tahsilat/ödeme bağlı değil).");
        if (kf.KurFarkiKurus == 0) throw Hata("Kur farkı sıfır.");
        var belge = Bul<Belge>(belgeId, "Belge");
        if (Db.Belgeler.Any(x => x.Durum != BelgeDurumu.Iptal && x.Aciklama.StartsWith($"Kur farkı · {belge.No} ·")))
            throw Hata("Bu belge için kur farkı belgesi zaten oluşturulmuş.");
        // A favourable difference becomes a sales document under an income category, otherwise a
        // purchase under an expense category. If no category name starts with "Diğer", the
        // category is left null.
        var tur = kf.Lehimize ? BelgeTuru.Satis : BelgeTuru.Alis;
        var kat = Db.Kategoriler.AsNoTracking().FirstOrDefault(x =>
            x.Tur == (kf.Lehimize ? KategoriTuru.Gelir : KategoriTuru.Gider) && x.Ad.StartsWith("Diğer"))?.Id;
        var servis = new MuhasebeServisi(Db, O);
        var b = new Belge { Tur = tur, CariId = belge.CariId, Tarih = tarih, KategoriId = kat,
            Aciklama = $"Kur farkı · {belge.No} · {kf.KapananDoviz:0.##} {kf.Kod}" };
        b.Kalemler = [new BelgeKalem
        {
            Aciklama = $"Kur farkı ({belge.No}, {kf.Kod})", Miktar = 1, Birim = "adet",
            BirimFiyatKurus = kf.KurFarkiKurus, KdvOran = kdvOran
        }];
        return servis.BelgeKaydet(b, false);
    }
}
