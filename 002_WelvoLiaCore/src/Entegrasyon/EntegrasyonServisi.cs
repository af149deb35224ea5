/*
 * Stores the integration mode setting and a log of integration events, and turns bank statement
 * files into pending draft rows that a user later links, posts or dismisses. An import decodes
 * MT940 or spreadsheet rows into BankaKaydi values and gives each one a hashed external id, so
 * importing the same file again adds nothing. It also attaches a customer suggestion to each new
 * row. EslesmeOnerileri pairs pending drafts with unlinked movements by signed amount and date.
 * BankaEslestir, BankaIsle and BankaYoksay each fetch the draft through Bekleyen and move it out
 * of Bekliyor, so a draft is handled only once. Mutabakat sets the program balance against a
 * statement balance.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Entegrasyon;

/// <summary>Entegrasyon modu ve kayıtları; banka ekstresinin taslak olarak içe aktarılması, taslakların
/// eşleştirilmesi / işlenmesi / yok sayılması ve banka mutabakatı. Program taslaktan kendiliğinden kayıt açmaz.</summary>
public sealed class EntegrasyonServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Settings key shared by Mod and ModYaz; when nothing is stored, Mod reads as "kapali".
    /// </summary>
    private const string ModAnahtar = "entegrasyon_mod";

    /// <summary>"test" ya da "kapali".</summary>
    public string Mod => Db.AyarAl(ModAnahtar, "kapali");

    public void ModYaz(string mod)
    {
        O.GenelYaz("ayar.yonet");
        // Only these two exact lowercase values are accepted; anything else throws before the
        // setting is written.
        if (mod is not ("test" or "kapali")) throw Hata("Geçersiz entegrasyon modu.");
        Db.AyarYaz(ModAnahtar, mod);
    }

    /// <summary>En yeni önce, en çok 500 kayıt.</summary>
    public List<EntegrasyonKaydi> Kayitlar()
    {
        O.Genel("ayar.yonet");
        // Sorted by Id descending and capped at 500 rows; AsNoTracking returns detached entities,
        // so changes made to them are not saved.
        return Db.EntegrasyonKayitlari.AsNoTracking().OrderByDescending(x => x.Id).Take(500).ToList();
    }

    /// <summary>
    /// Only adds the log row to the context; it is persisted by the caller's SaveChanges together
    /// with the change it records.
    /// </summary>
    private void Logla(string tur, string saglayici, string refNo, string disKimlik, string durum, bool test)
        => Db.EntegrasyonKayitlari.Add(new EntegrasyonKaydi
        {
            Tur = tur, Saglayici = saglayici, Ref = refNo, DisKimlik = disKimlik, Durum = durum,
            Zaman = Simdi, Kullanici = O.Kullanici.AdSoyad, Test = test,
        });

    // ---------------- Banka ekstresi ----------------

    /// <summary>Excel / CSV (FinansIzlemServisi.EkstreOku) ya da MT940 ekstreyi işlenmemiş taslak olarak
    /// alır. Daha önce alınmış satır (aynı dış kimlik) tekrar eklenmez.</summary>
    public EkstreAktarimSonucu EkstreIceAktar(int hesapId, byte[] veri, string dosyaAd)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        var h = Bul<Hesap>(hesapId, "Hesap");
        var uyarilar = new List<string>();
        // The text is decoded only to pick a parser: a ":61:" tag anywhere selects MT940,
        // otherwise the raw bytes go to EkstreOku and the rows get an empty bank reference,
        // counterparty name and IBAN.
        var metin = Encoding.UTF8.GetString(veri);
        var kayitlar = metin.Contains(":61:") ? Mt940(metin, h, uyarilar)
            : FinansIzlemServisi.EkstreOku(veri, dosyaAd)
                .Select(x => new BankaKaydi("", x.Tarih, x.TutarKurus, x.Aciklama, "", "")).ToList();
        // Bankanın satır kimliği yoksa tarih + tutar + açıklama (dosyada kaçıncı kez geçtiği) kimlik olur.
        var sayac = new Dictionary<string, int>();
        // The id is the first 32 hex characters of a SHA-256 over date, amount, description, bank
        // reference and occurrence count. For example, two identical 150000-kuruş rows on the same
        // day without a bank reference get counts 1 and 2, so they hash differently, and a
        // re-import of the same file produces the same two ids again.
        kayitlar = kayitlar.Select(k =>
        {
            var anahtar = $"{k.Tarih:yyyyMMdd}|{k.TutarKurus}|{k.Aciklama}|{k.DisKimlik}";
            sayac[anahtar] = sayac.GetValueOrDefault(anahtar) + 1;
            return k with { DisKimlik = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(anahtar + "|" + sayac[anahtar])))[..32] };
        }).ToList();

        // Holds the ids of every draft of this account whatever its status, so rows already
        // processed or dismissed are also skipped on re-import.
        var onceki = Db.BankaHareketTaslaklari.AsNoTracking().Where(x => x.HesapId == h.Id).Select(x => x.DisKimlik).ToHashSet();
        // For each counterparty IBAN, the customer of the highest-Id movement that used it; the
        // sort happens before the in-memory grouping, so First() is that movement.
        var ibanCari = Db.Hareketler.AsNoTracking().Where(x => x.KarsiIban != "" && x.CariId != null)
            .OrderByDescending(x => x.Id).Select(x => new { x.KarsiIban, x.CariId }).ToList()
            .GroupBy(x => x.KarsiIban).ToDictionary(g => g.Key, g => g.First().CariId!.Value);
        // Names are simplified with the same KomutArama.Sadele that is applied to the description
        // below, so the name match compares text in the same form.
        var cariler = Db.Cariler.AsNoTracking().Where(x => x.Aktif).Select(x => new { x.Id, x.Ad, x.VergiNo }).ToList()
            .Select(x => (x.Id, Ad: KomutArama.Sadele(x.Ad), x.VergiNo)).ToList();
        var yeni = new List<BankaHareketTaslagi>();
        int tekrar = 0;
        foreach (var k in kayitlar)
        {
            // HashSet.Add returns false for an id already seen, which counts the row as a repeat
            // and skips it.
            if (!onceki.Add(k.DisKimlik)) { tekrar++; continue; }
            var t = new BankaHareketTaslagi
            {
                HesapId = h.Id, Tarih = k.Tarih, TutarKurus = k.TutarKurus, DisKimlik = k.DisKimlik,
                Aciklama = Temiz(k.Aciklama, 500), KarsiAd = Temiz(k.KarsiAd, 200), KarsiIban = Temiz(k.KarsiIban, 40),
                Durum = BankaTaslakDurumu.Bekliyor,
            };
            // Cari önerisi: aynı IBAN'la önceki hareket, açıklamada VKN ya da cari adı.
            var ack = KomutArama.Sadele(k.Aciklama + " " + k.KarsiAd);
            // Priority order: IBAN history, then a tax number of at least 10 characters in the raw
            // description, then a simplified name of at least 5 characters in description plus
            // counterparty name. The space padding makes a name match only as whole words. The
            // first customer in list order wins.
            if (t.KarsiIban != "" && ibanCari.TryGetValue(t.KarsiIban, out var ic))
                (t.OneriCariId, t.OneriNedeni) = (ic, "aynı IBAN'dan önceki hareket");
            else if (cariler.FirstOrDefault(c => c.VergiNo.Length >= 10 && k.Aciklama.Contains(c.VergiNo)) is { Id: > 0 } cv)
                (t.OneriCariId, t.OneriNedeni) = (cv.Id, "açıklamada VKN");
            else if (cariler.FirstOrDefault(c => c.Ad.Length >= 5 && (" " + ack + " ").Contains(" " + c.Ad + " ")) is { Id: > 0 } ca)
                (t.OneriCariId, t.OneriNedeni) = (ca.Id, "açıklamada cari adı");
            Db.BankaHareketTaslaklari.Add(t);
            yeni.Add(t);
        }
        // The log records total, new and repeated row counts and is saved in the same SaveChanges
        // as the drafts.
        Logla("ekstre", "dosya", Temiz(Path.GetFileName(dosyaAd), 120), "", $"{kayitlar.Count} satır, {yeni.Count} yeni, {tekrar} tekrar", false);
        Db.SaveChanges();
        // Draft ids exist only after SaveChanges. EslesmeOnerileri runs over all pending drafts of
        // the account, so older drafts can claim a movement before a new one; the count covers
        // only the new drafts.
        var yeniId = yeni.Select(x => x.Id).ToHashSet();
        var oneri = EslesmeOnerileri(h.Id).Count(x => yeniId.Contains(x.Taslak.Id));
        return new EkstreAktarimSonucu(kayitlar.Count, yeni.Count, tekrar, oneri, uyarilar);
    }

    /// <summary>MT940: :61: satırları (valör, C/D/RC/RD, tutar, //banka referansı) ve ardından gelen :86: açıklaması.</summary>
    private static List<BankaKaydi> Mt940(string metin, Hesap h, List<string> uyarilar)
    {
        var l = new List<BankaKaydi>();
        // Spaces are removed from the :25: account line, which is checked for the IBAN without its
        // first four characters (country code and check digits); a mismatch only adds a warning
        // and the import continues.
        var hesap = Regex.Match(metin, @":25:([^\r\n]*)").Groups[1].Value.Replace(" ", "");
        if (hesap != "" && h.Iban.Length > 4 && !hesap.Contains(h.Iban[4..]))
            uyarilar.Add($"Ekstredeki hesap ({hesap}) seçilen hesabın IBAN'ıyla uyuşmuyor.");
        // Etiketler satır başında ":NN:" ile başlar; etiketsiz satır önceki etiketin devamıdır.
        var etiketler = Regex.Matches(metin.Replace("\r", ""), @"(?m)^:(\d{2}[A-Z]?):(.*(?:\n(?!:\d{2}[A-Z]?:|-\}).*)*)");
        for (var i = 0; i < etiketler.Count; i++)
        {
            // Only :61: tags create records; a :86: is used as the description only when it is the
            // very next tag.
            if (etiketler[i].Groups[1].Value != "61") continue;
            // Example: "2403150315C1250,50NTRFNONREF//B123" gives value date 240315, entry date
            // 0315, mark C, amount 1250,50, type NTRF and bank reference B123 in group 5.
            var m = Regex.Match(etiketler[i].Groups[2].Value, @"^(\d{6})(\d{4})?(RC|RD|C|D)[A-Z]?(\d+,\d{0,2})[A-Z0-9]{4}[^/\n]*(?://(\S+))?");
            if (!m.Success || !DateOnly.TryParseExact(m.Groups[1].Value, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tarih))
            {
                uyarilar.Add($"Okunamayan MT940 satırı atlandı: {etiketler[i].Groups[2].Value.Split('\n')[0]}");
                continue;
            }
            var tutar = Para.Kurus(decimal.Parse(m.Groups[4].Value.Replace(',', '.'), CultureInfo.InvariantCulture));
            // Debit (D) and reversed credit (RC) become negative; credit (C) and reversed debit
            // (RD) stay positive.
            if (m.Groups[3].Value is "D" or "RC") tutar = -tutar;
            var ack = i + 1 < etiketler.Count && etiketler[i + 1].Groups[1].Value == "86"
                ? Regex.Replace(etiketler[i + 1].Groups[2].Value, @"\s+", " ").Trim() : "";
            // The counterparty IBAN is the first "TR" followed by 24 digits in the description
            // after spaces are removed; the counterparty name stays empty for MT940.
            var iban = Regex.Match(ack.Replace(" ", ""), @"TR\d{24}").Value;
            // Zero-amount lines are dropped without a warning.
            if (tutar != 0) l.Add(new BankaKaydi(m.Groups[5].Value, tarih, tutar, ack, "", iban));
        }
        // Also thrown when every :61: line failed to parse, so those warnings are lost and the
        // whole import fails.
        if (l.Count == 0) throw Hata("Ekstrede hareket satırı (:61:) bulunamadı.");
        return l;
    }

    /// <summary>Hesabın işlenmemiş taslakları, tarih sırasıyla.</summary>
    public List<BankaHareketTaslagi> BankaTaslaklari(int hesapId)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        return Db.BankaHareketTaslaklari.AsNoTracking().Where(x => x.HesapId == hesapId && x.Durum == BankaTaslakDurumu.Bekliyor)
            .OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList();
    }

    /// <summary>Hesaba giren artı, çıkan eksi; ekstredeki işaretle aynı.</summary>
    private static long Isaretli(Hareket x, int hesapId)
        => x.HedefHesapId == hesapId || x.Tur == HareketTuru.Tahsilat ? x.TutarKurus : -x.TutarKurus;

    /// <summary>Bekleyen taslaklar için aynı tutar ve yönde, en çok 3 gün farklı, başka taslağa bağlanmamış
    /// hareket önerisi; her hareket bir kez önerilir, önce tarihi en yakın olan.</summary>
    public List<BankaEslesmeOnerisi> EslesmeOnerileri(int hesapId)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var taslaklar = BankaTaslaklari(hesapId);
        if (taslaklar.Count == 0) return [];
        // The query window is widened by 3 days on each side so that movements near the first and
        // last draft still reach the per-draft 3-day check.
        var bas = taslaklar.Min(x => x.Tarih).AddDays(-3);
        var bit = taslaklar.Max(x => x.Tarih).AddDays(3);
        // Movements linked to a draft of any account are excluded.
        var bagli = Db.BankaHareketTaslaklari.AsNoTracking().Where(x => x.HareketId != null).Select(x => x.HareketId!.Value).ToHashSet();
        var hareketler = Db.Hareketler.AsNoTracking()
            .Where(x => !x.Iptal && (x.HesapId == hesapId || x.HedefHesapId == hesapId) && x.Tarih >= bas && x.Tarih <= bit)
            .ToList().Where(x => !bagli.Contains(x.Id)).ToList();
        var sonuc = new List<BankaEslesmeOnerisi>();
        foreach (var t in taslaklar)
        {
            // Greedy pass: drafts come in date then Id order, and each takes the movement with the
            // same signed amount (positive when money enters this account) that is nearest in
            // date, the lower Id breaking ties. For a -50000 draft on the 10th, two 50000 payments
            // on the 8th and the 12th are both 2 days away, so the lower Id is chosen.
            var h = hareketler.Where(x => Isaretli(x, hesapId) == t.TutarKurus && Math.Abs(x.Tarih.DayNumber - t.Tarih.DayNumber) <= 3)
                .OrderBy(x => Math.Abs(x.Tarih.DayNumber - t.Tarih.DayNumber)).ThenBy(x => x.Id).FirstOrDefault();
            if (h == null) continue;
            // Removing the chosen movement keeps it from being offered to a later draft.
            hareketler.Remove(h);
            sonuc.Add(new BankaEslesmeOnerisi(t, h, Math.Abs(h.Tarih.DayNumber - t.Tarih.DayNumber)));
        }
        return sonuc;
    }

    private BankaHareketTaslagi Bekleyen(int taslakId)
    {
        var t = Bul<BankaHareketTaslagi>(taslakId, "Banka satırı");
        // Shared guard: a processed or dismissed draft cannot be handled again.
        if (t.Durum != BankaTaslakDurumu.Bekliyor) throw Hata("Bu banka satırı zaten işlenmiş ya da yok sayılmış.");
        return t;
    }

    /// <summary>Taslağı programdaki mevcut harekete bağlar (yeni kayıt açılmaz).</summary>
    public void BankaEslestir(int taslakId, int hareketId)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        var t = Bekleyen(taslakId);
        var h = Bul<Hareket>(hareketId, "Hareket");
        // Same account, sign and amount rules as the suggestions, but with no limit on the date
        // distance.
        if (h.Iptal || (h.HesapId != t.HesapId && h.HedefHesapId != t.HesapId) || Isaretli(h, t.HesapId) != t.TutarKurus)
            throw Hata("Hareket bu banka satırıyla (hesap, tutar, yön) uyuşmuyor.");
        // A movement can be linked to at most one draft.
        if (Db.BankaHareketTaslaklari.Any(x => x.HareketId == h.Id))
            throw Hata("Bu hareket başka bir banka satırına bağlı.");
        t.HareketId = h.Id;
        t.Durum = BankaTaslakDurumu.Islendi;
        Logla("banka", "ekstre", h.No, t.DisKimlik, "eşleştirildi", t.Test);
        Db.SaveChanges();
    }

    /// <summary>Taslaktan tahsilat (artı tutar) ya da ödeme (eksi tutar) kaydı açar; ödeme eşiği ya da onay
    /// zinciri varsa işlem onaya gider ve taslak bekler.</summary>
    public Hareket BankaIsle(int taslakId, int? cariId, string aciklama)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        var t = Bekleyen(taslakId);
        // The draft's sign picks collection or payment, and its absolute amount, date, account and
        // counterparty IBAN are carried over; the caller gives the customer and description.
        var h = new MuhasebeServisi(Db, O).OdemeTahsilatKaydet(new Hareket
        {
            Tur = t.TutarKurus > 0 ? HareketTuru.Tahsilat : HareketTuru.Odeme, Tarih = t.Tarih, HesapId = t.HesapId,
            CariId = cariId, TutarKurus = Math.Abs(t.TutarKurus), Yontem = "Havale/EFT",
            Aciklama = aciklama, KarsiIban = t.KarsiIban,
        });
        t.HareketId = h.Id;
        t.Durum = BankaTaslakDurumu.Islendi;
        Logla("banka", "ekstre", h.No, t.DisKimlik, "işlendi", t.Test);
        Db.SaveChanges();
        return h;
    }

    public void BankaYoksay(int taslakId, string neden)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        var t = Bekleyen(taslakId);
        // The reason is cleaned and cut to 300 characters, then it must still have at least 3
        // characters; it goes to the audit record through Db.Kaydet rather than Logla.
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("Yok sayma nedenini yazın.");
        t.Durum = BankaTaslakDurumu.Yoksayildi;
        Db.Kaydet("banka.yoksay", nameof(BankaHareketTaslagi), t.Id.ToString(CultureInfo.InvariantCulture), neden);
        Db.SaveChanges();
    }

    /// <summary>Tarihteki program bakiyesi, varsa ekstre bakiyesi ve farkı (ekstre − program), o tarihe kadarki
    /// işlenmemiş taslaklar.</summary>
    public BankaMutabakat Mutabakat(int hesapId, DateOnly tarih, long? ekstreBakiye)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var program = new MuhasebeServisi(Db, O).HesapBakiye(hesapId, tarih);
        var bekleyen = BankaTaslaklari(hesapId).Where(x => x.Tarih <= tarih).ToList();
        // With no statement balance the difference is null. Example: program 1000000, statement
        // 950000 gives -50000, which the pending drafts up to that date, counted and summed with
        // their signs, may explain.
        return new BankaMutabakat(tarih, program, ekstreBakiye, ekstreBakiye - program, bekleyen.Count, bekleyen.Sum(x => x.TutarKurus));
    }
}
