/*
 * Keeps a tender's measured quantity rows and reconciles them with its item quantities. Kaydet
 * checks a row, computes its result with Hesapla, which sends free formulas to Ifade's
 * recursive-descent parser, and stores that result in Sonuc. Farklar sums the stored Sonuc values
 * per item instead of recomputing them. MiktarlariGuncelle writes only the chosen sums back to the
 * items and adds an audit entry for each. Reads check the view permission first and writes check
 * the write permission first.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Metraj — YTK/KSM'nin ölçüm çekilmiş iş listesi: hangi mahalde ne kadar iş (taban, duvar, kolon, tesisat, tavan…).
/// Satırda adet/en/boy/yükseklik ve serbest formül vardır; satırın sonucu kayıttan önce hesaplanır ve saklanır
/// (filtre, dışa aktarım ve geçmiş aynı sayıyı görsün diye).
/// </summary>
public sealed class MetrajServisi(FirmaDb db, Guvenlik.Oturum o) : Servisler.ServisTemeli(db, o)
{
    public List<MetrajSatir> Liste(int ihaleId)
    {
        O.Gor("ihale", "ihale.gor");
        return Db.MetrajSatirlari.AsNoTracking().Where(x => x.IhaleId == ihaleId)
            .OrderBy(x => x.Sira).ThenBy(x => x.Id).ToList();
    }

    /// <summary>Bir satırın sonucu. Düşülen işaretliyse sonuç negatif döner (duvar içindeki kapı gibi).</summary>
    public static decimal Hesapla(MetrajSatir m)
    {
        // An Adet of 0 counts as one piece, so a row with only dimensions still has a result; the
        // stored Adet stays 0. Example: Alan with Adet 0, En 3.5 and Boy 4 gives 14.
        var adet = m.Adet == 0 ? 1 : m.Adet;
        var sonuc = m.Tur switch
        {
            MetrajTuru.Adet => adet,
            MetrajTuru.Uzunluk => adet * m.Boy,
            MetrajTuru.Alan => adet * m.En * m.Boy,
            MetrajTuru.Hacim => adet * m.En * m.Boy * m.Yukseklik,
            MetrajTuru.Agirlik => adet * m.Boy * m.En, // uzunluk × birim ağırlık
            MetrajTuru.Formul => adet * Ifade.Hesapla(m.Formul!),
            _ => 0m
        };
        // Halves round away from zero at three decimals, so 1.2345 becomes 1.235 and -1.2345
        // becomes -1.235.
        sonuc = Math.Round(sonuc, 3, MidpointRounding.AwayFromZero);
        // Abs forces a deducted row negative even when its inputs are negative, so summing rows
        // always subtracts it.
        return m.Dusulen ? -Math.Abs(sonuc) : sonuc;
    }

    public MetrajSatir Kaydet(MetrajSatir m)
    {
        O.Yaz("ihale", "ihale.yaz");
        Bul<Ihale>(m.IhaleId, "İhale");
        // A missing item also fails here: FirstOrDefault yields null, so the null IhaleId never
        // equals m.IhaleId.
        if (m.KalemId is { } k && Db.IhaleKalemleri.AsNoTracking().FirstOrDefault(x => x.Id == k)?.IhaleId != m.IhaleId)
            throw Hata("Kalem bu ihaleye ait değil.");

        // The result is computed before any entity is added or loaded, so a bad formula throws
        // before a new row is tracked.
        var sonuc = Hesapla(m);
        // Id 0 means a new row. Otherwise the stored row is loaded and every field is overwritten
        // from m, IhaleId included.
        var e = m.Id == 0 ? Db.MetrajSatirlari.Add(new()).Entity : Bul<MetrajSatir>(m.Id, "Metraj satırı");
        e.IhaleId = m.IhaleId;
        e.KalemId = m.KalemId;
        e.Blok = Temiz(m.Blok, 60);
        e.Kat = Temiz(m.Kat, 60);
        e.Mahal = Temiz(m.Mahal, 120);
        e.Aciklama = Temiz(m.Aciklama, 400);
        e.Tur = m.Tur;
        e.Adet = m.Adet;
        e.En = m.En;
        e.Boy = m.Boy;
        e.Yukseklik = m.Yukseklik;
        e.Formul = Temiz(m.Formul, 200);
        e.Dusulen = m.Dusulen;
        e.Sira = m.Sira;
        e.Sonuc = sonuc;
        Db.SaveChanges();
        return e;
    }

    public void Sil(int id)
    {
        O.Yaz("ihale", "ihale.yaz");
        Db.MetrajSatirlari.Remove(Bul<MetrajSatir>(id, "Metraj satırı"));
        Db.SaveChanges();
    }

    /// <summary>Metrajdan çıkan miktar ile kalemdeki miktarın yan yana bakışı (sessizce eşitlemez).</summary>
    public List<(IhaleKalem Kalem, decimal Metraj, decimal Fark)> Farklar(int ihaleId)
    {
        O.Gor("ihale", "ihale.gor");
        // ToList runs the query first, so grouping and summing happen in memory over the stored
        // Sonuc values. Rows without an item are left out.
        var top = Db.MetrajSatirlari.AsNoTracking().Where(x => x.IhaleId == ihaleId && x.KalemId != null).ToList()
            .GroupBy(x => x.KalemId!.Value).ToDictionary(g => g.Key, g => g.Sum(x => x.Sonuc));
        // Only items with at least one metraj row are returned, and Fark is metraj minus the item
        // quantity. Example: rows of 12.5 and a deducted -2 against a Miktar of 10 give Metraj
        // 10.5 and Fark 0.5.
        return new IhaleServisi(Db, O).Kalemler(ihaleId)
            .Where(k => top.ContainsKey(k.Id)).Select(k => (k, top[k.Id], top[k.Id] - k.Miktar)).ToList();
    }

    /// <summary>Farkı 0 olmayan kalemlere metraj toplamını yaz — yalnızca istenenler, ve denetim kaydıyla.</summary>
    public int MiktarlariGuncelle(int ihaleId, IReadOnlyCollection<int> kalemIds)
    {
        O.Yaz("ihale", "ihale.yaz");
        // The list is built before Islem runs, so the returned count is the number of requested
        // items with a nonzero difference.
        var yapilacak = Farklar(ihaleId).Where(x => kalemIds.Contains(x.Kalem.Id) && x.Fark != 0).ToList();
        Db.Islem(() =>
        {
            foreach (var (k, m, _) in yapilacak)
            {
                // A negative total throws an error naming the item's PozNo instead of storing a
                // negative quantity.
                if (m < 0) throw Hata($"{k.PozNo}: metraj toplamı negatif; güncellenmedi.");
                var e = Bul<IhaleKalem>(k.Id, "Kalem");
                // The audit text is built before the assignment so that it records the old
                // quantity beside the new one.
                Db.Kaydet("metraj.miktar", nameof(IhaleKalem), e.Id.ToString(), $"{e.PozNo}: {e.Miktar} → {m}");
                e.Miktar = m;
                // Only an item marked as missing a quantity is promoted, and only when its new
                // total is positive.
                if (e.Durum == KalemDurumu.EksikMiktar && m > 0) e.Durum = KalemDurumu.Tamam;
            }
        });
        return yapilacak.Count;
    }
}

/// <summary>
/// Metraj formülü için güvenli ifade hesaplayıcı: toplama, çıkarma, çarpma, bölme, ondalık, parantez.
/// Serbest kod çalıştırmayan, sınırlı bir alt küme.
/// </summary>
public static class Ifade
{
    public static decimal Hesapla(string ifade)
    {
        // Spaces are removed and ×, x, X and ÷ become * and /, so "2 x (3+1,5)" reads as 2*(3+1,5)
        // and yields 9. The 200-character limit applies after this step.
        var s = (ifade ?? "").Replace(" ", "").Replace('×', '*').Replace('x', '*').Replace('X', '*').Replace('÷', '/');
        if (s.Length == 0) throw new IsKuraliHatasi("Formül boş.");
        if (s.Length > 200) throw new IsKuraliHatasi("Formül çok uzun.");
        int i = 0;
        // The local functions share the cursor i. Toplam handles + and -, Carpma handles * and /,
        // and Deger handles signs, parentheses and numbers. So * and / bind tighter, and operators
        // of equal rank run left to right: 8/2/2 is 2.
        var sonuc = Toplam();
        // Any unread remainder, such as a stray ')', is rejected, and the message gives its
        // 1-based position.
        if (i != s.Length) throw new IsKuraliHatasi($"Formül okunamadı ({i + 1}. karakterden sonrası).");
        return sonuc;

        decimal Sayi()
        {
            var b = i;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == ',' || s[i] == '.')) i++;
            // Commas become dots, so 1,5 is 1.5, but 1.234,5 ends up with two dots and fails to
            // parse.
            return decimal.TryParse(s[b..i].Replace(',', '.'), System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out var n)
                   ? n
                   : throw new IsKuraliHatasi($"Formülde geçersiz sayı: \"{s[b..i]}\"");
        }
        decimal Deger()
        {
            // Unary signs recurse, so --2 is 2.
            if (i < s.Length && s[i] == '-') { i++; return -Deger(); }
            if (i < s.Length && s[i] == '+') { i++; return Deger(); }
            if (i < s.Length && s[i] == '(')
            {
                i++;
                var v = Toplam();
                if (i >= s.Length || s[i] != ')') throw new IsKuraliHatasi("Formülde parantez kapanmamış.");
                i++;
                return v;
            }
            if (i < s.Length && (char.IsDigit(s[i]) || s[i] == ',' || s[i] == '.')) return Sayi();
            throw new IsKuraliHatasi($"Formülde beklenmeyen karakter: \"{(i < s.Length ? s[i] : ' ')}\"");
        }
        decimal Carpma()
        {
            var v = Deger();
            while (i < s.Length && (s[i] == '*' || s[i] == '/'))
            {
                var op = s[i++];
                var r = Deger();
                // A zero divisor gets a business-rule error here instead of decimal's
                // DivideByZeroException.
                if (op == '/' && r == 0) throw new IsKuraliHatasi("Formülde sıfıra bölme.");
                v = op == '*' ? v * r : v / r;
            }
            return v;
        }
        decimal Toplam()
        {
            var v = Carpma();
            while (i < s.Length && (s[i] == '+' || s[i] == '-'))
            {
                var op = s[i++];
                var r = Carpma();
                v = op == '+' ? v + r : v - r;
            }
            return v;
        }
    }
}
