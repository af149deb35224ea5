/*
 * Manages an optional tree of organisational units and the records attached to it: dated personnel
 * assignments to a unit or project, the binding between a personnel card and a user account, one
 * unit per document, and per-unit cost totals. Each write method first checks a permission on the
 * session O. It then runs its lookups and saves inside Db.Islem, loads referenced rows by id
 * through Bul, and passes text through Temiz with a length limit. Read methods load whole tables
 * untracked into dictionaries and join them in memory, so a missing name shows as "?".
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Firmanın organizasyon şeması: şube / departman / ekip / lokasyon ağacı, personel atamaları, kullanıcı hesabı ↔ personel kartı, belgenin ait olduğu birim ve birim bazlı maliyet.
/// Birim tamamen opsiyoneldir.</summary>
public sealed class OrganizasyonServisi : ServisTemeli
{
    public OrganizasyonServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Gives the display label for a unit type; any value not listed, Ekip included, falls through
    /// to "Ekip".
    /// </summary>
    public static string TurAd(OrgTuru t) => t switch
    {
        OrgTuru.BagliSirket => "Bağlı şirket",
        OrgTuru.Sube => "Şube",
        OrgTuru.Departman => "Departman",
        OrgTuru.Lokasyon => "Lokasyon",
        OrgTuru.Bolge => "Bölge",
        OrgTuru.MaliyetMerkezi => "Maliyet merkezi",
        OrgTuru.Grup => "Grup",
        OrgTuru.TuzelKisi => "Tüzel kişi",
        _ => "Ekip",
    };

    /// <summary>Tüm birimler, üstlerinin altına dizilip derinlik (girinti) ve çocuk sayısıyla düzlenmiş; ekranda ağaç gibi gösterilir.</summary>
    public List<OrgDugum> Agac(bool pasifler = false)
    {
        // Inactive units are dropped unless pasifler is true.
        var l = Db.OrgBirimler.AsNoTracking().Where(b => pasifler || b.Aktif).ToList();
        var bugun = Bugun;
        // Counts distinct people per unit among assignments active today: started on or before
        // today, with the end open or today or later. A person with two overlapping rows in one
        // unit counts once. The date filter runs in the database and the grouping in memory.
        var sayi = Db.PersonelAtamalari.AsNoTracking()
            .Where(a => a.BirimId != null && a.Baslangic <= bugun && (a.Bitis == null || a.Bitis >= bugun))
            .ToList().GroupBy(a => a.BirimId!.Value).ToDictionary(g => g.Key, g => g.Select(x => x.PersonelId).Distinct().Count());
        // Groups units by parent id, but a parent missing from the loaded list, such as an
        // inactive one, is turned into null. The child then appears at the root instead of
        // disappearing.
        var kid = l.ToLookup(b => b.UstId is { } u && l.Any(x => x.Id == u) ? (int?)u : null);
        var sonuc = new List<OrgDugum>();
        void Gez(int? ust, int d, string yol)
        {
            // Siblings are ordered by the enum order of Tur, then by name with a case-insensitive
            // Turkish comparer.
            foreach (var b in kid[ust].OrderBy(x => x.Tur).ThenBy(x => x.Ad, System.StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), true)))
            {
                // Builds the full path from ancestor names, for example "Istanbul › Sales › Team
                // A".
                var tam = yol == "" ? b.Ad : yol + " › " + b.Ad;
                sonuc.Add(new OrgDugum(b, d, tam, sayi.GetValueOrDefault(b.Id)));
                // Children are visited only from depths 0 to 11, so units deeper than depth 12 are
                // not listed.
                if (d < 12) Gez(b.Id, d + 1, tam);
            }
        }
        Gez(null, 0, "");
        return sonuc;
    }

    public OrgBirim BirimKaydet(OrgBirim b)
    {
        O.GenelYaz("ayar.yonet");
        var ad = Temiz(b.Ad, 120);
        if (ad == "") throw Hata("Birimin adını yazın.");
        return Db.Islem(() =>
        {
            // A new unit keeps Id 0 until SaveChanges, which is why every cycle check below also
            // requires x.Id != 0.
            var x = b.Id == 0 ? Db.OrgBirimler.Add(new OrgBirim()).Entity : Bul<OrgBirim>(b.Id, "Birim");
            // kendi altına bağlamaya kalkışan → döngü
            if (b.UstId is { } u)
            {
                if (u == x.Id && x.Id != 0) throw Hata("Birim kendisinin altına bağlanamaz.");
                int? atasi = Bul<OrgBirim>(u, "Üst birim").UstId;
                // Walks up from the chosen parent for at most 50 steps. For example, saving B
                // under C while C's parent is B makes the first ancestor B, and the save is
                // rejected.
                for (int d = 0; atasi is { } ata && d < 50; d++)
                {
                    if (ata == x.Id && x.Id != 0) throw Hata("Döngü: seçilen üst birim bu birimin altında.");
                    // Reads only the parent id at each step; an id that matches no row yields null
                    // and ends the walk.
                    atasi = Db.OrgBirimler.AsNoTracking().Where(y => y.Id == ata).Select(y => y.UstId).FirstOrDefault();
                }
            }
            // Compares the cleaned name with active siblings under the same parent, excluding the
            // unit itself.
            if (Db.OrgBirimler.Any(y => y.Id != x.Id && y.UstId == b.UstId && y.Ad == ad && y.Aktif))
                throw Hata("Aynı yerde aynı adlı birim var.");
            x.Tur = b.Tur; x.Ad = ad; x.Kod = Temiz(b.Kod, 30); x.UstId = b.UstId;
            x.Adres = Temiz(b.Adres, 400); x.Sorumlu = Temiz(b.Sorumlu, 120); x.Not = Temiz(b.Not, 1000);
            // A unit may go from active to inactive only when it has no active children;
            // reactivation has no such check.
            if (!b.Aktif && x.Aktif && Db.OrgBirimler.Any(y => y.UstId == x.Id && y.Aktif))
                throw Hata("Altında aktif birim varken pasife alınamaz.");
            x.Aktif = b.Aktif;
            Db.SaveChanges();
            return x;
        });
    }

    // ----- personel atamaları -----

    public List<AtamaSatir> Atamalar(int? personelId = null, int? birimId = null, DateOnly? tarih = null)
    {
        O.Gor("personel", "personel.gor");
        var ps = Db.Personeller.AsNoTracking().ToDictionary(p => p.Id, p => p.AdSoyad);
        var bs = Db.OrgBirimler.AsNoTracking().ToDictionary(b => b.Id, b => b.Ad);
        var ss = Db.Santiyeler.AsNoTracking().ToDictionary(s => s.Id, s => s.Ad);
        var q = Db.PersonelAtamalari.AsNoTracking().AsQueryable();
        if (personelId is { } pi) q = q.Where(a => a.PersonelId == pi);
        if (birimId is { } bi) q = q.Where(a => a.BirimId == bi);
        // t defaults to today, but the date filter runs only when tarih was given, so a call
        // without a date returns past and future assignments alike.
        var t = tarih ?? Bugun;
        var l = q.ToList();
        if (tarih != null) l = l.Where(a => a.Baslangic <= t && (a.Bitis == null || a.Bitis >= t)).ToList(); // o gün nerede çalışıyordu
        // Rows with an open end or an end today or later come first, then rows sort by newest
        // start. The last argument marks rows that are active today.
        return l.OrderByDescending(a => a.Bitis == null || a.Bitis >= Bugun).ThenByDescending(a => a.Baslangic)
            .Select(a => new AtamaSatir(a, ps.GetValueOrDefault(a.PersonelId, "?"),
                a.BirimId != null ? bs.GetValueOrDefault(a.BirimId.Value, "?") : "",
                a.SantiyeId != null ? ss.GetValueOrDefault(a.SantiyeId.Value, "?") : "",
                a.Baslangic <= Bugun && (a.Bitis == null || a.Bitis >= Bugun))).ToList();
    }

    public PersonelAtama AtamaKaydet(PersonelAtama a)
    {
        O.Yaz("personel", "personel.yaz");
        // At least one of unit or project is required; both may be set together.
        if (a.BirimId == null && a.SantiyeId == null) throw Hata("Birim (şube / departman / ekip) ya da proje seçin.");
        if (a.Bitis is { } b && b < a.Baslangic) throw Hata("Bitiş başlangıçtan önce olamaz.");
        return Db.Islem(() =>
        {
            var pe = Bul<Personel>(a.PersonelId, "Personel");
            if (a.BirimId is { } bi)
            {
                var bb = Bul<OrgBirim>(bi, "Birim");
                if (!bb.Aktif) throw Hata("Pasif birime atama yapılamaz.");
            }
            // Looked up only to confirm that the project exists.
            if (a.SantiyeId is { } si) Bul<Santiye>(si, "Proje / şantiye");
            // işten ayrıldığı (çıkış tarihi) tarihten sonraki atama
            if (pe.CikisTarihi is { } ck && a.Baslangic > ck)
                throw Hata(pe.AdSoyad + " " + WelvoLia.Core.Ortak.Tarih.Yaz(ck) + " tarihinde işten ayrılmış; sonrasına atama yapılamaz.");
            // aynı birim/projede aynı kişinin başka çakışan ataması
            var cakisan = Db.PersonelAtamalari.AsNoTracking().Where(x => x.Id != a.Id && x.PersonelId == a.PersonelId
                && x.BirimId == a.BirimId && x.SantiyeId == a.SantiyeId).ToList()
                .FirstOrDefault(x => x.Baslangic <= (a.Bitis ?? DateOnly.MaxValue) && a.Baslangic <= (x.Bitis ?? DateOnly.MaxValue));
            // Two ranges overlap when each starts on or before the other's end, with an open end
            // treated as DateOnly.MaxValue. For example, an existing 1 Mar–open row clashes with a
            // new 1 Jun–30 Jun row. Only rows with exactly the same unit and project pair are
            // compared.
            if (cakisan != null) throw Hata("Bu kişinin aynı birim / projede " + WelvoLia.Core.Ortak.Tarih.Yaz(cakisan.Baslangic) + " tarihli çakışan ataması var; onu uzatın ya da bitirin.");
            var y = a.Id == 0 ? Db.PersonelAtamalari.Add(new PersonelAtama()).Entity : Bul<PersonelAtama>(a.Id, "Atama");
            // The person id is taken from the loaded card, not from the input.
            y.PersonelId = pe.Id; y.BirimId = a.BirimId; y.SantiyeId = a.SantiyeId;
            y.Gorev = Temiz(a.Gorev, 120); y.Baslangic = a.Baslangic; y.Bitis = a.Bitis; y.Not = Temiz(a.Not, 500);
            Db.SaveChanges();
            return y;
        });
    }

    /// <summary>Ataması biten birimden çıkartır (bitiş tarihi yazılır; atama kalır, raporlanabilir).</summary>
    public void AtamaBitir(int id, DateOnly bitis)
    {
        O.Yaz("personel", "personel.yaz");
        var a = Bul<PersonelAtama>(id, "Atama");
        // Only the start date is checked here; any end on or after the start is accepted,
        // including one earlier than the current end.
        if (bitis < a.Baslangic) throw Hata("Bitiş başlangıçtan önce olamaz.");
        a.Bitis = bitis;
        Db.SaveChanges();
    }

    // ----- kullanıcı hesabı ↔ personel kartı -----

    /// <summary>personelId → kullaniciId eşlemesi.</summary>
    public Dictionary<int, int> PersonelHesaplari()
        => Db.PersonelHesaplari.AsNoTracking().ToDictionary(x => x.PersonelId, x => x.KullaniciId);

    public void HesapBagla(int personelId, int? kullaniciId)
    {
        O.GenelYaz("kullanici.yonet");
        Db.Islem(() =>
        {
            Bul<Personel>(personelId, "Personel");
            var m = Db.PersonelHesaplari.FirstOrDefault(x => x.PersonelId == personelId);
            // A null account unlinks the card: the existing row is removed if there is one, and
            // the change is saved.
            if (kullaniciId is not { } k) { if (m != null) Db.PersonelHesaplari.Remove(m); Db.SaveChanges(); return; }
            Bul<Kullanici>(k, "Kullanıcı");
            // Keeps the mapping one-to-one. An account already tied to a different card is
            // refused, and binding the same card again only rewrites its account id.
            var baska = Db.PersonelHesaplari.FirstOrDefault(x => x.KullaniciId == k && x.PersonelId != personelId);
            if (baska != null) throw Hata("Bu hesap başka bir personel kartına bağlı.");
            if (m == null) Db.PersonelHesaplari.Add(new PersonelHesap { PersonelId = personelId, KullaniciId = k });
            else m.KullaniciId = k;
            Db.SaveChanges();
        });
    }

    // ----- belgenin ait olduğu birim -----

    public int? BelgeBirimi(int belgeId)
        => Db.BelgeBirimleri.AsNoTracking().Where(x => x.BelgeId == belgeId).Select(x => (int?)x.BirimId).FirstOrDefault();

    public void BelgeBirimiYaz(int belgeId, int? birimId)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        Db.Islem(() =>
        {
            Bul<Belge>(belgeId, "Belge");
            var m = Db.BelgeBirimleri.FirstOrDefault(x => x.BelgeId == belgeId);
            // A null unit detaches the document the same way the account unlink works.
            if (birimId is not { } b) { if (m != null) Db.BelgeBirimleri.Remove(m); Db.SaveChanges(); return; }
            Bul<OrgBirim>(b, "Birim");
            if (m == null) Db.BelgeBirimleri.Add(new BelgeBirim { BelgeId = belgeId, BirimId = b });
            else m.BirimId = b;
            Db.SaveChanges();
        });
    }

    /// <summary>Bir dönemde kesinleşmiş belgelerin birim dağılımı — "hangi şube ne kadar harcadı". Atanmamışlar da ayrı satır.</summary>
    public List<BirimMaliyet> BirimMaliyetleri(DateOnly bas, DateOnly bit)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // ToDictionary throws on a duplicate key, so this relies on each document having at most
        // one unit row.
        var bag = Db.BelgeBirimleri.AsNoTracking().ToDictionary(x => x.BelgeId, x => x.BirimId);
        var ad = Db.OrgBirimler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Only documents with status Kesin dated from bas to bit inclusive are taken. Unlinked
        // documents group under a null key, and MatrahKurus is summed into two columns split by
        // MuhasebeServisi.Giris(Tur). Named units sort by name, with the unassigned row last.
        return Db.Belgeler.AsNoTracking().Where(b => b.Durum == BelgeDurumu.Kesin && b.Tarih >= bas && b.Tarih <= bit).ToList()
            .GroupBy(b => bag.TryGetValue(b.Id, out var bi) ? (int?)bi : null)
            .Select(g => new BirimMaliyet(g.Key, g.Key is { } k ? ad.GetValueOrDefault(k, "?") : "Atanmamış",
                g.Where(b => MuhasebeServisi.Giris(b.Tur)).Sum(b => b.MatrahKurus),
                g.Where(b => !MuhasebeServisi.Giris(b.Tur)).Sum(b => b.MatrahKurus)))
            .OrderBy(x => x.BirimId == null).ThenBy(x => x.Birim).ToList();
    }
}
