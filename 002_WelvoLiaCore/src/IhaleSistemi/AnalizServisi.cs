/*
 * Stores and prices unit price analyses for tenders, where each analysis has ordered lines whose
 * amounts add up to a cost total, an overhead-and-profit markup and a unit price in kuruş. Saving
 * replaces an analysis's lines in one transaction and then recomputes it. Pricing recurses into
 * sub-analysis lines and rejects cycles.
 */
namespace WelvoLia.Core.IhaleSistemi;

using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Satirlar pairs each line with its amount and the unit price actually used; Turler sums the
/// amounts per line type.
/// </summary>
public sealed record AnalizSonuc(BirimFiyatAnaliz Analiz, List<(AnalizSatir Satir, long Tutar, long BirimFiyat)> Satirlar, Dictionary<AnalizSatirTuru, long> Turler, long Toplam, long GenelGiderKar, long ToplamGgk, long BirimFiyat);

public sealed class AnalizServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    public List<BirimFiyatAnaliz> Liste() { O.Gor("ihale", "ihale.fiyat"); return Db.Analizler.AsNoTracking().OrderBy(x => x.Kod).ToList(); }
    public List<AnalizSatir> SatirlarOf(int analizId) { O.Gor("ihale", "ihale.fiyat"); return Db.AnalizSatirlari.AsNoTracking().Where(x => x.AnalizId == analizId).OrderBy(x => x.Sira).ToList(); }

    public BirimFiyatAnaliz Kaydet(BirimFiyatAnaliz a, List<AnalizSatir> satirlar)
    {
        O.Yaz("ihale", "poz.yonet");
        if (string.IsNullOrWhiteSpace(a.Ad)) throw Hata("Analiz adını yazın.");
        if (a.AnalizMiktari <= 0) throw Hata("Analiz miktarı sıfırdan büyük olmalı.");
        if (a.GenelGiderKarOrani < 0 || a.GenelGiderKarOrani > 100) throw Hata("Genel gider ve kâr oranı %0–%100 arasında olmalı.");
        if (satirlar.Any(s => s.Miktar < 0 || s.BirimFiyatKurus < 0)) throw Hata("Miktar ve birim fiyat negatif olamaz.");
        return Db.Islem(() =>
        {
            // An Id of 0 creates a new analysis; any other Id loads the existing one for
            // overwrite.
            var e = a.Id == 0 ? Db.Analizler.Add(new()).Entity : Bul<BirimFiyatAnaliz>(a.Id, "Analiz");
            e.Kod = Temiz(a.Kod, 60); e.Ad = Temiz(a.Ad, 400); e.Birim = Temiz(a.Birim, 30);
            e.AnalizMiktari = a.AnalizMiktari; e.GenelGiderKarOrani = a.GenelGiderKarOrani; e.Aciklama = Temiz(a.Aciklama, 2000);
            // Saving here first gives a new analysis its Id, which the lines below need as
            // AnalizId.
            Db.SaveChanges();
            // Old lines are removed and rebuilt from the input, so Sira is renumbered 1, 2, 3… in
            // input order.
            Db.AnalizSatirlari.RemoveRange(Db.AnalizSatirlari.Where(x => x.AnalizId == e.Id));
            int s = 0;
            foreach (var x in satirlar)
            {
                if (x.Tur == AnalizSatirTuru.AltAnaliz && x.AltAnalizId is null) throw Hata("Alt analiz satırında analiz seçilmeli.");
                Db.AnalizSatirlari.Add(new AnalizSatir { AnalizId = e.Id, Tur = x.Tur, PozNo = Temiz(x.PozNo, 60), Tanim = Temiz(x.Tanim, 400), Birim = Temiz(x.Birim, 30), Miktar = x.Miktar, BirimFiyatKurus = x.BirimFiyatKurus, AltAnalizId = x.AltAnalizId, Sira = ++s });
            }
            Db.SaveChanges();
            // The result is discarded; this call only makes a cycle or a missing sub-analysis
            // raise an error before the save returns.
            Hesapla(e.Id);
            return e;
        });
    }

    /// <summary>Hesapla(id): toplam maliyet, GG-Kâr, toplam; birim fiyat = (Toplam+GG-Kâr)/AnalizMiktari (kuruş, yuvarlar).</summary>
    public AnalizSonuc Hesapla(int analizId) { O.Gor("ihale", "ihale.fiyat"); return Hesapla(analizId, new HashSet<int>()); }
    private AnalizSonuc Hesapla(int analizId, HashSet<int> yol)
    {
        // yol holds the Ids on the current path. Each recursion gets its own copy, so two sibling
        // lines using the same sub-analysis pass, while A→B→A fails.
        if (!yol.Add(analizId)) throw Hata("Analizler birbirini döngüsel olarak kullanıyor (alt analiz kendi üst analizini içeremez).");
        var a = Db.Analizler.AsNoTracking().FirstOrDefault(x => x.Id == analizId) ?? throw Hata("Analiz bulunamadı.");
        var satirlar = Db.AnalizSatirlari.AsNoTracking().Where(x => x.AnalizId == analizId).OrderBy(x => x.Sira).ToList();
        var liste = new List<(AnalizSatir, long, long)>();
        var turler = new Dictionary<AnalizSatirTuru, long>();
        foreach (var x in satirlar)
        {
            // A sub-analysis line takes that analysis's computed unit price; a sub-analysis line
            // without an Id falls back to its stored price.
            var birim = x.Tur == AnalizSatirTuru.AltAnaliz && x.AltAnalizId is { } alt ? Hesapla(alt, new(yol)).BirimFiyat : x.BirimFiyatKurus;
            var t = IhaleHesap.Tutar(x.Miktar, birim);
            liste.Add((x, t, birim));
            turler[x.Tur] = turler.GetValueOrDefault(x.Tur) + t;
        }
        long toplam = liste.Sum(x => x.Item2);
        // Example: total 12345 at 15% gives 1851.75, rounded to 1852, so toplamGgk is 14197.
        long gg = (long)Math.Round(toplam * a.GenelGiderKarOrani / 100m, MidpointRounding.AwayFromZero);
        long toplamGgk = toplam + gg;
        long birimFiyat = (long)Math.Round(toplamGgk / a.AnalizMiktari, MidpointRounding.AwayFromZero);
        return new AnalizSonuc(a, liste, turler, toplam, gg, toplamGgk, birimFiyat);
    }

    /// <summary>Bir keşif kalemine analizin birim fiyatını uygular.</summary>
    public void KalemeUygula(int senaryoId, int kalemId, int analizId)
    {
        // The unit price is recomputed from the current lines on every call before being written
        // to the item.
        var b = Hesapla(analizId).BirimFiyat;
        new IhaleServisi(Db, O).MaliyetYaz(senaryoId, kalemId, b, analizId);
    }
}
