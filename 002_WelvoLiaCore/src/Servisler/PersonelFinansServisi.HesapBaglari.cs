/*
 * Builds the personnel account statement report and the helpers that link a person's finance
 * entries to a counterparty account, an advance account and payment movements. EkstreRapor turns
 * the rows from Ekstre into a RaporTablo, adding wage columns only when UcretGorur allows them.
 * Payments go through HesapSec to pick a cash or bank account, then OdemeDagit spreads the amount
 * over the open documents from AcikUcretBelgeleri or AcikMasrafBelgeleri, oldest first, with
 * BelgeKalan giving what is still unpaid on each. PersonelCari and AvansHesabi create missing
 * accounts on demand and store the link; the advance account id lives in the "pf_avans_hesap"
 * setting, which HesapSec also reads to refuse that account. Ortak holds the amount and date
 * checks shared by entry methods.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Personel finans hareketleri: hesap ekstresi, personelin cari ve avans hesabı bağları,
/// ödemelerin açık belgelere dağıtılması. Yönetim hesabıdır; resmî bordro yerine geçmez.
/// </summary>
public sealed partial class PersonelFinansServisi : ServisTemeli
{
    /// <summary>Personel hesap ekstresi — personeli hesap üzerinden izleme (maaş/prim/yardım/masraf avansı).</summary>
    public RaporTablo EkstreRapor(int personelId, DateOnly? bas, DateOnly? bit)
    {
        GorDenetle(personelId);
        // An unknown person id gives an empty name rather than an error, so the title still
        // builds.
        string ad = Db.Personeller.AsNoTracking().Where(x => x.Id == personelId).Select(x => x.AdSoyad).FirstOrDefault() ?? "";
        bool ucretGorur = UcretGorur(personelId);
        // "Tüm tarihler" appears only when both bounds are null; with one bound null,
        // Tarih.Yaz(null) fills that side of the range.
        var t = new RaporTablo { Baslik = "Personel hesap ekstresi — " + ad, AltBaslik = (bas is null && bit is null) ? "Tüm tarihler" : WelvoLia.Core.Ortak.Tarih.Yaz(bas) + " – " + WelvoLia.Core.Ortak.Tarih.Yaz(bit), Olusturan = O.Kullanici.AdSoyad, Olusturma = Simdi };
        t.Sutunlar = new() {
            new("Tarih", SutunTuru.Tarih), new("No", SutunTuru.Metin), new("İşlem", SutunTuru.Metin, 1.6), new("Açıklama", SutunTuru.Metin, 2.4),
            new("Tutar", SutunTuru.Para),
        };
        // The two wage columns sit between Tutar and the advance columns; the row values added
        // further down must follow the same order and condition, or every later value shifts into
        // the wrong column.
        if (ucretGorur)
        {
            t.Sutunlar.Add(new("Ücret ±", SutunTuru.Para, Toplanir: true));
            t.Sutunlar.Add(new("Ücret bakiyesi", SutunTuru.Para));
        }
        t.Sutunlar.AddRange(new List<Sutun>
        {
            new("Avans ±", SutunTuru.Para, Toplanir: true), new("Açık avans", SutunTuru.Para),
            new("Masraf ±", SutunTuru.Para, Toplanir: true), new("Masraf alacağı", SutunTuru.Para),
            new("Durum", SutunTuru.Metin), new("Ön Muhasebe", SutunTuru.Metin, 1.4),
        });
        foreach (var s in Ekstre(personelId, bas, bit))
        {
            // A zero amount is written as an empty cell instead of 0.
            var deger = new List<object?> { s.Tarih, s.No, s.Islem, s.Aciklama, s.Tutar == 0 ? null : s.Tutar };
            if (ucretGorur) { deger.Add(s.Ucret); deger.Add(s.UcretBakiye); }
            deger.AddRange(new object?[] { s.Avans, s.AvansBakiye, s.Masraf, s.MasrafBakiye, s.Durum, s.Muhasebe });
            t.Satirlar.Add(deger.ToArray());
        }
        // The wage sentence is added only when the wage columns are shown, so the note matches the
        // visible columns.
        t.Not = (ucretGorur ? "Ücret: + hak ediş / yardım, − maaş avansı / ödemesi / kesinti. " : "") + "Avans: + verilen masraf avansı, − avanstan karşılanan masraf / iade / mahsup. Masraf alacağı: + cebinden yapılan onaylı masraf, − ödeme / mahsup. Yönetim hesabıdır; resmî bordro yerine geçmez.";
        return t;
    }

    /// <summary>Personelin bağlı cari hesabı — bağ yoksa ya da bağlı cari artık yoksa personel adına
    /// yeni bir cari açılır ve personele bağlanır.</summary>
    private int PersonelCari(Personel p)
    {
        var bag = Db.PersonelCariBaglari.AsNoTracking().FirstOrDefault(x => x.PersonelId == p.Id);
        // A link whose counterparty has since been deleted counts as no link, and a fresh
        // counterparty is opened.
        if (bag is not null &&
            Db.Cariler.Any(c => c.Id == bag.CariId)) return bag.CariId;
        var c = M.CariKaydet(new Cari
        {
            Ad = $"Personel · {p.AdSoyad} ({p.No})",
            Tur = CariTuru.Ikisi,
            Aciklama = "MIVODOR ONE personel hesabı (otomatik açıldı). Ücret ve masraf borçları bu cariye yazılır.",
        });
        // Every old link for the person is removed before the new one is added, so only one link
        // remains; the single SaveChanges commits both the removal and the add.
        Db.PersonelCariBaglari.RemoveRange(Db.PersonelCariBaglari.Where(x => x.PersonelId == p.Id));
        Db.PersonelCariBaglari.Add(new PersonelCariBag { PersonelId = p.Id, CariId = c.Id });
        Db.SaveChanges();
        return c.Id;
    }

    /// <summary>Personel iş avansları hesabı — ayarda kayıtlı hesap varsa o; yoksa adına ve türüne
    /// (Diğer) göre bulunur, bulunamazsa açılır ve ayara yazılır.</summary>
    public int AvansHesabi()
    {
        // If the setting is missing, not a number, or points to a deleted account, the code falls
        // back to finding the account by name and type.
        if (int.TryParse(Db.AyarAl("pf_avans_hesap", ""), out int id) &&
            Db.Hesaplar.Any(x => x.Id == id)) return id;
        var h = Db.Hesaplar.AsNoTracking().FirstOrDefault(x => x.Ad == AvansHesapAdi && x.Tur == HesapTuru.Diger) ??
            M.HesapKaydet(new Hesap
            {
                Ad = AvansHesapAdi,
                Tur = HesapTuru.Diger,
                Aciklama = "Personele verilen iş / masraf avansları (gider değildir; masraf belgelenince ya da iade edilince kapanır). MIVODOR ONE otomatik açtı.",
            });
        // The found or newly created id is written back, so the next call returns at the first
        // check.
        Db.AyarYaz("pf_avans_hesap", h.Id.ToString());
        return h.Id;
    }

    /// <summary>Ödemenin yapıldığı kasa / banka hesabı — seçilmiş, aktif ve avans hesabı olmayan
    /// bir hesap olmalıdır.</summary>
    private int HesapSec(int? hesapId)
    {
        if (hesapId is null) throw Hata("Ödemenin yapıldığı kasa / banka hesabını seçin.");
        var h = Bul<Hesap>(hesapId, "Hesap");
        if (!h.Aktif) throw Hata("Seçilen hesap pasif.");
        // Avans hesabı para sayacı değildir — ödeme / tahsilat olarak buradan çekilemez.
        if (h.Id.ToString() == Db.AyarAl("pf_avans_hesap", ""))
            throw Hata("\"" + AvansHesapAdi + "\" hesabı bu işlem için seçilemez; şirketin kasa / banka hesabını seçin.");
        return h.Id;
    }

    /// <summary>Kesin belgenin ödenmemiş kalan tutarı; belge yoksa ya da kesin değilse sıfır.</summary>
    private long BelgeKalan(int belgeId)
    {
        var b = Db.Belgeler.AsNoTracking().FirstOrDefault(x => x.Id == belgeId);
        // Only final (Kesin) documents count. Example: GenelKurus 10000 with 4000 already paid
        // gives 6000; a draft or missing document gives 0. Callers treat any result of 0 or less
        // as closed.
        return b is null || b.Durum != BelgeDurumu.Kesin ? 0 : b.GenelKurus - M.Odenen(belgeId);
    }

    /// <summary>Personelin açık (ödenmemiş) hak ediş / yardım belgeleri, eskiden yeniye.</summary>
    private List<int> AcikUcretBelgeleri(int personelId)
    {
        // The join is ordered in the database, then materialised with ToList before filtering,
        // because BelgeKalan runs its own queries per document and cannot be part of the SQL
        // query.
        return (from bag in Db.PersonelFinansBaglari.AsNoTracking()
                join f in Db.PersonelFinansHareketleri.AsNoTracking() on bag.FinansId equals f.Id
                where f.PersonelId == personelId && !f.Iptal &&
                      (f.Tur == PfTur.HakEdis || f.Tur == PfTur.Yardim) && bag.BelgeId != null
                orderby f.Tarih, f.Id select (int)bag.BelgeId!).ToList().Where(b => BelgeKalan(b) > 0).ToList();
    }

    /// <summary>Cebinden yapılıp onaylanmış ve kendi gider belgesi bulunan masraflar — ödenmemiş
    /// bölümü ödemelere dağıtılır.</summary>
    private List<int> AcikMasrafBelgeleri(int personelId)
    {
        // Same pattern as the wage list: ordered by date then id, materialised, then filtered to
        // documents that still have an unpaid remainder.
        return Db.PersonelMasraflari.AsNoTracking()
            .Where(x => x.PersonelId == personelId && x.Durum == MasrafDurum.Onaylandi && x.Kaynak == MasrafKaynak.Cebinden && x.GiderBelgeId != null)
            .OrderBy(x => x.Tarih).ThenBy(x => x.Id).Select(x => x.GiderBelgeId!.Value).ToList()
            .Where(b => BelgeKalan(b) > 0).ToList();
    }

    /// <summary>
    /// A null finance id is stored as 0.
    /// </summary>
    private void Bag(int? finansId, int? masrafId, int? hareketId, int? belgeId = null) =>
        Db.PersonelFinansBaglari.Add(new PersonelFinansBag { FinansId = finansId ?? 0, MasrafId = masrafId, HareketId = hareketId, BelgeId = belgeId });

    /// <summary>Ödemeyi açık belge(ler)e sırayla dağıt; belgelerden artan tutar, izin verilmişse belgesiz ödeme hareketi olarak kalır.</summary>
    private void OdemeDagit(int finansId, long tutar, int hesapId, int cariId, List<int> belgeler, DateOnly tarih, string yontem, string aciklama, bool fazlaBelgesiz = false)
    {
        // Example: 15000 over documents with 6000 and 20000 unpaid gives payments of 6000 and 9000
        // and leaves 0. If the documents held only 10000, the last 5000 becomes a payment with no
        // document or an error.
        long kalan = tutar;
        foreach (int b in belgeler)
        {
            if (kalan == 0) break;
            // The remainder is re-read for each document, and documents with nothing left are
            // skipped.
            long kse = BelgeKalan(b);
            if (kse <= 0) continue;
            long pay = Math.Min(kse, kalan);
            var h = M.HareketKaydet(new Hareket { Tur = HareketTuru.Odeme, Tarih = tarih, HesapId = hesapId, CariId = cariId, BelgeId = b, TutarKurus = pay, Yontem = yontem, Aciklama = aciklama });
            Bag(finansId, null, h.Id, b);
            kalan -= pay;
        }
        if (kalan > 0)
        {
            // Without fazlaBelgesiz, any amount beyond the open documents is refused with an
            // error.
            if (!fazlaBelgesiz) throw Hata("Kapatılacak açık masraf belgesi yetmiyor.");
            var h = M.HareketKaydet(new Hareket { Tur = HareketTuru.Odeme, Tarih = tarih, HesapId = hesapId, CariId = cariId, TutarKurus = kalan, Yontem = yontem, Aciklama = aciklama });
            Bag(finansId, null, h.Id, null);
        }
        // Saves the link records added through Bag for every payment movement.
        Db.SaveChanges();
    }

    private PersonelFinansHareket YeniSatir(Personel p, PfTur tur, DateOnly tarih, long tutar, string aciklama)
    {
        // The number comes from the "PF" sequence and the description is trimmed to 500
        // characters; saving at once gives the row its Id for later links.
        var r = Db.PersonelFinansHareketleri.Add(new PersonelFinansHareket
        {
            No = Db.SiradakiNo("PF"), PersonelId = p.Id, Tur = tur, Tarih = tarih, TutarKurus = tutar,
            Aciklama = Temiz(aciklama, 500), Olusturan = O.Kullanici.AdSoyad, OlusturmaZamani = Simdi,
        }).Entity;
        Db.SaveChanges();
        return r;
    }

    private void Ortak(Personel p, DateOnly tarih, long tutar, bool yeniKayit = true)
    {
        // Accepted amounts run from 1 to 10_000_000_000 inclusive.
        if (tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        if (tutar > 10_000_000_000) throw Hata("Tutar çok büyük; kontrol edin.");
        if (tarih > Bugun) throw Hata("İleri tarihli kayıt girilemez.");
        // İşten ayrılan personele çıkış tarihinden sonraya yeni kayıt girilemez.
        if (yeniKayit && p.Durum == PersonelDurumu.Ayrildi && p.CikisTarihi is { } cikis && tarih > cikis)
            throw Hata(p.AdSoyad + " " + WelvoLia.Core.Ortak.Tarih.Yaz(cikis) + " tarihinde işten ayrıldı; sonraki tarihe yeni avans verilemez (ödeme / iade kaydı yapılabilir).");
        // The lock check runs last, after the amount and date checks above.
        KilitDenetle(tarih);
    }
}
