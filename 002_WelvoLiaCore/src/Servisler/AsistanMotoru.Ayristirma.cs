/*
 * Prepares and records an assistant-driven wage payment, and provides the parsers that read day
 * values, relative dates and staff mentions from message text. UcretOdeHazirla collects the unpaid
 * periods and the active cash or bank accounts. If no account is given and several exist, it
 * stores the choices in B.Secim and asks. Otherwise it parks a BekleyenIslem in B.Bekleyen, and
 * that operation's callback, UcretOdemesiniKaydet, writes the payments when invoked. The parsing
 * patterns expect space-separated words with decimal separators turned into "x" by N, and KisiBul
 * builds on Kayma, AdTutar and Lev.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed partial class AsistanMotoru : ServisTemeli
{
    // Personelin kalan ücretlerini tek ödeme olarak hazırlar; hesap belli değilse önce sorar.
    private AsistanYanit UcretOdeHazirla(int personelId, int? hesapId)
    {
        if (!Yetkili("personel", "personel.finans.yaz") || !O.Var("personel.ucret"))
            return Yetkisiz("personel.ucret_ode");

        // First throws when no staff row has this id, so callers must pass an existing one.
        var p = Db.Personeller.AsNoTracking().First(x => x.Id == personelId);
        // Only periods with something still owed are kept, oldest year and month first, so the
        // summary and the later payments both run from old to new.
        var donemler = new PersonelFinansServisi(Db, O).UcretDurumu(personelId, 12).Donemler
            .Where(x => x.Kalan > 0)
            .OrderBy(x => x.Yil)
            .ThenBy(x => x.Ay)
            .ToList();
        var toplam = donemler.Sum(x => x.Kalan);
        if (toplam <= 0)
            return new AsistanYanit(p.AdSoyad + " için ödenecek kalan ücret yok.", "personel/hesaplar", personelId,
                false, null, "", false, null, "personel.ucret_ode", null);

        var hesaplar = Db.Hesaplar.AsNoTracking()
            .Where(h => h.Aktif && (h.Tur == HesapTuru.Kasa || h.Tur == HesapTuru.Banka))
            .Select(h => new { h.Id, h.Ad })
            .ToList();
        if (hesaplar.Count == 0)
            return new AsistanYanit("Ödeme için aktif bir kasa ya da banka hesabı yok.", null, null,
                false, null, "", false, null, "personel.ucret_ode", null);

        // With no account given and exactly one candidate, no question is asked. The options go to
        // B.Secim under "hesap" and are listed as "1) …, 2) …".
        if (hesapId is null && hesaplar.Count > 1)
        {
            var secenekler = hesaplar.Select(h => (h.Id, h.Ad)).ToList();
            B.Secim = ("hesap", secenekler, "");
            var soru = p.AdSoyad + " için " + Para.Yaz(toplam) + " ödenecek. Hangi kasa ya da bankadan? "
                + string.Join(", ", secenekler.Select((x, i) => $"{i + 1}) {x.Ad}"));
            return new AsistanYanit(soru, null, null, false, secenekler.Select(x => x.Ad).ToList(),
                "", false, null, "personel.ucret_ode", null);
        }

        // Reaching here with hesapId null means only one account exists, so the predicate takes
        // it; otherwise the account with that Id is chosen.
        var hesap = hesaplar.First(h => hesapId is null || h.Id == hesapId);
        var ozet = $"{p.AdSoyad} için {Para.Yaz(toplam)} ücret ödemesi ({string.Join(", ", donemler.Select(x => $"{x.Ay:00}.{x.Yil} {Para.Yaz(x.Kalan)}"))}) · {hesap.Ad}";
        // Nothing is written yet. The callback captures this donemler list and the account Id and
        // pays exactly those amounts when it runs.
        B.Bekleyen = new BekleyenIslem("personel.ucret_ode", ozet,
            () => UcretOdemesiniKaydet(personelId, hesap.Id, donemler), null);
        return new AsistanYanit(ozet + " hazırladım. Onaylıyor musunuz?", null, null, true, ["Evet", "Hayır"],
            "", false, null, "personel.ucret_ode", null);
    }

    /// <summary>Onaylanan ücret ödemesi: her dönemin kalanı eskiden yeniye ayrı ödeme olarak işlenir.</summary>
    private string UcretOdemesiniKaydet(int personelId, int hesapId, List<DonemUcret> donemler)
    {
        var pf = new PersonelFinansServisi(Db, O);
        // One UcretOde call per period, each paying that period's full Kalan from the chosen
        // account, dated Bugun, in oldest-first order.
        var kayit = donemler.Select(d => pf.UcretOde(personelId, d.Yil, d.Ay, d.Kalan, Bugun, hesapId, odeyen: O.Kullanici.AdSoyad, aciklama: "MIVODOR asistan ile")).ToList();
        // A single log entry lists every created payment number, and the following SaveChanges
        // persists the pending changes in one call.
        Db.Kaydet("asistan", "PersonelFinansHareket", personelId.ToString(), string.Join(", ", kayit.Select(x => x.No)) + " (kullanıcı onayıyla)");
        Db.SaveChanges();
        return $"İşlem tamamlandı: {kayit.Count} dönem için toplam {Para.Yaz(kayit.Sum(x => x.TutarKurus))} ücret ödemesi kaydedildi.";
    }

    /// <summary>Kişinin ad parçaları, i. kelimeden başlayarak art arda kaç kelimeyle eşleşiyor; kelime ekli
    /// olabilir ya da ad ile en az <paramref name="onEk"/> harflik ortak başlangıcı olabilir.</summary>
    private static int Kayma(string[] ad, string[] w, int i, int onEk)
    {
        // Example with onEk 4: ad ["kerem","tas"] and words ["keremle","tasi"] at i=0. "keremle"
        // starts with "kere", so n becomes 1. "tasi" is then tested against "tas", which is
        // shorter than 4 letters, so it counts only if AdTutar accepts it.
        var n = 0;
        while (n < ad.Length && i + n < w.Length
            && (AdTutar(w[i + n], ad[n]) || (ad[n].Length >= onEk && w[i + n].StartsWith(ad[n][..onEk], StringComparison.Ordinal))))
            n++;
        return n;
    }

    // %100 normal gün, varsayılan 450 dk.
    private int NormalGunDk => Db.AyarSayi("gunluk_normal_dk", 450);

    private static string DegerYaz(decimal d)
    {
        if (d == 0.5m) return "yarım gün (0,5)";
        if (d == 1m) return "tam gün (1)";
        if (d == 1.5m) return "bir buçuk gün (1,5)";
        if (d == 2m) return "iki gün (2)";
        return d.ToString("0.##", Tr) + " gün";
    }

    // Rakamlar arasindaki ondalik ayrac [.,] "x" olur ("375,45" -> "375x45"), sonra metin sadelestirilir.
    private static string N(string ham) =>
        S(Regex.Replace(ham ?? "", @"(\d)[.,](\d)", "$1x$2"));

    // Puantaj degeri: 0,5 / 1 / 1,5 / 2; desteklenmeyen gun sayisi -1, deger yoksa null.
    // " degil " varsa yalniz ondan sonrasi okunur.
    private static decimal? DegerBul(string n)
    {
        // Both locals hold -1, the marker returned for a day count that is not supported.
        const decimal B = -1m;
        var k = -1m;

        // Ne-bağlaçlı içeriğe karışmasın
        var ne = n.LastIndexOf(" degil ", StringComparison.Ordinal);
        // 7 is the length of " degil ", so "yarim degil tam" is read as just "tam" and yields 1.
        if (ne >= 0) n = n[(ne + 7)..];
        // The padding spaces let every check require whole words, even at the very start or end of
        // the text.
        var n2 = " " + n + " ";

        // 1.5 is tested first because "tam bir bucuk" also contains " tam " and would otherwise
        // give 1.
        if (n2.Contains(" bir bucuk ") || n2.Contains(" 1x5 ") || n2.Contains(" bucuk gun "))
            return 1.5m;
        if (n2.Contains(" yarim ") || n2.Contains(" 0x5 ") || n2.Contains(" yarimgun "))
            return 0.5m;
        if (n2.Contains(" iki gun ") || n2.Contains(" 2 gun ") || n2.Contains(" cift ") ||
            n2.Contains(" iki yevmiye ") || Regex.IsMatch(n2, @" (2|iki) (yaz|yap|olsun|isle) "))
            return 2m;
        if (n2.Contains(" tam ") || n2.Contains(" bir gun ") || n2.Contains(" 1 gun ")
            || n2.Contains(" normal gun ") || n2.Contains(" bir yevmiye ")
            || Regex.IsMatch(n2, @" (1|bir) (yaz|yap|olsun|isle) "))
            return 1m;

        // Önek değer: rakam(x rakam) + bosluk + gun/yaz/yap/olsun/isle
        var sm = Regex.Match(n2, @" (\d+)(?:x(\d+))? (gun|yaz|yap|olsun|isle) ");
        if (sm.Success)
        {
            var sd = decimal.Parse(sm.Groups[1].Value + (sm.Groups[2].Success ? "." + sm.Groups[2].Value : ""),
                System.Globalization.CultureInfo.InvariantCulture);
            return PuantajDegerleri.Contains(sd) ? sd : B;
        }
        // These spelled-out counts also give -1 rather than null.
        if (Regex.IsMatch(n2, @" (uc|dort|bes) gun ")) return k;

        return null;
    }

    // Tarih bulunamazsa null (cagiran bugunu varsaymasin).
    // " degil " varsa yalniz ondan sonrasi okunur.
    private static DateOnly? TarihBul(string n, DateOnly bugun)
    {
        var ne = n.LastIndexOf(" degil ", StringComparison.Ordinal);
        if (ne >= 0) n = n[(ne + 7)..];
        var n2 = " " + n + " ";
        // These phrases have no trailing space, so longer forms that begin with them still match.
        // They are checked before the one-day words.
        if (n2.Contains(" evvelsi gun") || n2.Contains(" onceki gun") || n2.Contains(" evvelki gun")) return bugun.AddDays(-2);
        if (Regex.IsMatch(n2, @" (dun|dunku|dunun|dune|dunden) ")) return bugun.AddDays(-1);
        if (Regex.IsMatch(n2, @" (yarin|yarinki|yarina) ")) return bugun.AddDays(1);
        if (Regex.IsMatch(n2, @" (bugun|bugunku|bugune|bugunun) ")) return bugun;
        return null;
    }

    /// <summary>
    /// Levenshtein distance kept in a single reused row, where prev carries the diagonal cell of
    /// the previous row. Example: Lev("kalem","kalen") is 1, one substitution.
    /// </summary>
    private static int Lev(string a, string b)
    {
        var row = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) row[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            var prev = row[0]; row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var tmp = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), prev + (a[i - 1] == b[j - 1] ? 0 : 1));
                prev = tmp;
            }
        }
        return row[b.Length];
    }

    // Ad, ekli halleriyle tam eslesir; -t ile biten adlarda son harf yerine -de/-di/-da da kabul edilir.
    // 5+ harfli adlarda Levenshtein-1 mesafesi de yeter.
    private static bool AdTutar(string w, string ad)
    {
        // One-letter name parts never match.
        if (ad.Length < 2) return false;
        foreach (var e in Ekler) if (w == ad + e) return true;
        // For ad "selt", the words "selde", "seldi" and "selda" are accepted.
        if (ad.EndsWith('t') && (w == ad[..^1] + "de" || w == ad[..^1] + "di" || w == ad[..^1] + "da")) return true;
        // Both strings must have at least 5 letters and differ by exactly one edit.
        return ad.Length >= 5 && w.Length >= 5 && Lev(w, ad) == 1;
    }

    private List<Anma> KisiBul(string n, HashSet<int> haric)
    {
        // Empty entries are kept so word indexes stay aligned with haric and with the Anma spans.
        var w = n.Split(' ');
        // Filtering and projection run in the database. S is applied in memory after ToList, and
        // names that normalize to no parts are dropped.
        var perss = Db.Personeller.AsNoTracking()
            .Where(p => p.Durum == PersonelDurumu.Aktif)
            .Select(p => new { p.Id, p.AdSoyad })
            .ToList()
            .Select(p => new { p.Id, p.AdSoyad, P = S(p.AdSoyad).Split(' ', StringSplitOptions.RemoveEmptyEntries) })
            .Where(p => p.P.Length > 0)
            .ToList();

        var anmalar = new List<Anma>();
        for (var i = 0; i < w.Length; i++)
        {
            if (haric.Contains(i) || Ayrilmis.Contains(w[i]))
                continue;
            var puan = perss.Select(p => new
            {
                p.Id, p.AdSoyad,
                Skor = Math.Max(Kayma(p.P, w, i, 4), Kayma(p.P, w, i, 5))
            }).ToList();

            // A score of 2 or more means consecutive name parts matched. Only the best score
            // counts, and every person tied at that score stays a candidate in one Anma.
            if (puan.Any(x => x.Skor >= 2))
            {
                var en = puan.Max(x => x.Skor);
                var uygun = puan.Where(x => x.Skor == en).Select(x => new { x.Id, x.AdSoyad }).ToList();
                if (uygun.Count > 0)
                    anmalar.Add(new Anma(i, i + en - 1,
                        uygun.Select(x => (x.Id, x.AdSoyad)).ToList(),
                        string.Join(' ', w.Skip(i).Take(en))));
                // The loop's own i++ then moves to the first word after the matched span.
                i += en - 1; // aynı çakma geriye taranmasın
                continue;
            }

            // Single-word fallback tries the first name part. The last part is tried only for
            // words of 4 or more letters, and all hits are kept together in one Anma.
            var tekli = perss.Where(p => AdTutar(w[i], p.P[0])).ToList();
            if (tekli.Count == 0 && w[i].Length >= 4)
                tekli = perss.Where(p => AdTutar(w[i], p.P[^1])).ToList();
            if (tekli.Count > 0)
                anmalar.Add(new Anma(i, i, tekli.Select(x => (x.Id, x.AdSoyad)).ToList(), w[i]));
        }
        return anmalar;
    }
}
