/*
 * Records staff expenses against a person's card and takes them through a pending, approved or
 * rejected workflow, with receipt files stored as hashed chunks. Entry and editing are allowed
 * only while an expense is pending, and a person without the general write permission may enter
 * their own. Files are checked by extension, leading bytes, count and duplicate hash, then split
 * into ordered chunk rows that EkOku joins and re-verifies. Approval may post an expense document
 * and, unless the person paid out of pocket, a payment linked back to the expense; rejection only
 * records a reason.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Personel masraf takibi: personel kartına bağlı masrafı kaydeder.
/// Masraflar onaya tabidir (kanıt dosyası eklenebilir); onaylanınca, muhasebe bağlıysa,
/// gider belgesi üretilir ve kaynağa göre ödeme hareketi işlenir.
/// </summary>
public sealed partial class PersonelFinansServisi : ServisTemeli
{
    /// <summary>Personel masrafları listesi (filtreli). personelId verilmezse genel görme yetkisi ister.</summary>
    public List<PersonelMasraf> Masraflar(int? personelId = null, MasrafDurum? durum = null,
        DateOnly? bas = null, DateOnly? bit = null)
    {
        // With a person given, the per-person check applies; without one, the caller needs the
        // general finance view permission because every person's expenses are returned.
        if (personelId is { } pid) GorDenetle(pid);
        else O.Gor("personel", "personel.finans.gor");
        IQueryable<PersonelMasraf> q = Db.PersonelMasraflari.AsNoTracking();
        if (personelId is { } pi) q = q.Where(x => x.PersonelId == pi);
        if (durum is { } d) q = q.Where(x => x.Durum == d);
        if (bas is { } b1) q = q.Where(x => x.Tarih >= b1);
        if (bit is { } b2) q = q.Where(x => x.Tarih <= b2);
        // Newest date first, with Id as a tiebreak so same-day rows keep a stable order; the
        // result is capped at 5000 rows.
        return q.OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).Take(5000).ToList();
    }

    /// <summary>Masraf kaydı / düzenleme (yalnız onay bekleyen). Kendi girilen masraf onaya gider.</summary>
    public PersonelMasraf MasrafKaydet(PersonelMasraf g)
    {
        // A user entering an expense on their own card without the write permission goes through
        // KendiYaz; everyone else needs the full write check.
        bool kendi = KendiMi(g.PersonelId);
        if (kendi && !O.Var("personel.finans.yaz")) KendiYaz();
        else YazDenetle();
        var p = Bul<Personel>(g.PersonelId, "Personel");
        // Valid amounts are 1 to 10,000,000,000 kuruş, and dates run from two years before today
        // up to today.
        if (g.TutarKurus <= 0)
            throw Hata("Masraf tutarını yazın.");
        if (g.TutarKurus > 10_000_000_000L)
            throw Hata("Tutar çok büyük; kontrol edin.");
        if (g.Tarih > Bugun)
            throw Hata("İleri tarihli masraf girilemez.");
        if (g.Tarih < Bugun.AddYears(-2))
            throw Hata("İki yıldan eski masraf girilemez.");
        KilitDenetle(g.Tarih);
        // The VAT rate must match a row in the rate table exactly.
        if (!Db.KdvOranlari.Any(x => x.Oran == g.KdvOran))
            throw Hata($"KDV oranı %{g.KdvOran} tanımlı değil.");
        if (g.SantiyeId is { }) Bul<Santiye>(g.SantiyeId, "Şantiye");
        if (g.SubeId is { }) Bul<Sube>(g.SubeId, "Şube");
        if (g.Kaynak == MasrafKaynak.Sirket && g.HesapId is { } h) Bul<Veri.Hesap>(h, "Hesap");
        // Either a description of at least 3 characters or a seller of at least 2 is enough,
        // measured after Temiz trims and limits them.
        if (Temiz(g.Aciklama, 500).Length < 3 && Temiz(g.Satici, 120).Length < 2)
            throw Hata("Masrafın ne için yapıldığını yazın (açıklama ya da satıcı).");
        return Db.Islem(() =>
        {
            PersonelMasraf r;
            // Id 0 means a new record: number, creator and KendiGirdi are set only here and are
            // never changed by later edits.
            if (g.Id == 0)
                r = Db.PersonelMasraflari.Add(new PersonelMasraf
                {
                    No = Db.SiradakiNo("PM"), Olusturan = O.Kullanici.AdSoyad, OlusturanKullaniciId = O.Kullanici.Id,
                    OlusturmaZamani = Simdi, KendiGirdi = kendi && !O.Var("personel.finans.yaz"),
                }).Entity;
            else
            {
                r = Bul<PersonelMasraf>(g.Id, "Masraf");
                if (r.Durum != MasrafDurum.Bekliyor)
                    throw Hata("Yalnız onay bekleyen masraf düzenlenebilir.");
                // Without the write permission, only the user who created the expense may edit it.
                if (!O.Var("personel.finans.yaz") && r.OlusturanKullaniciId != O.Kullanici.Id)
                    throw new YetkiHatasi("Bu masrafı düzenleme yetkiniz yok.");
                if (r.PersonelId != g.PersonelId)
                    throw Hata("Masrafın personeli değiştirilemez; iptal edip yeniden girin.");
            }
            r.PersonelId = p.Id; r.Tarih = g.Tarih; r.Kategori = g.Kategori; r.TutarKurus = g.TutarKurus;
            r.KdvOran = g.KdvOran; r.BelgeNo = Temiz(g.BelgeNo, 40); r.Satici = Temiz(g.Satici, 120);
            r.Aciklama = Temiz(g.Aciklama, 500); r.SantiyeId = g.SantiyeId; r.SubeId = g.SubeId;
            r.Proje = Temiz(g.Proje, 120); r.Kaynak = g.Kaynak;
            r.HesapId = g.Kaynak == MasrafKaynak.Sirket ? g.HesapId : null;
            // Saving here gives a new record its Id before the notification key is built from it.
            Db.SaveChanges();
            // Personelin kendi girdiği masraf: yönetime haber ver.
            if (g.Id == 0 && r.KendiGirdi)
                Bildir($"pf-masraf:{r.Id}", "bilgi", "Onay bekleyen masraf",
                    $"{p.AdSoyad}: {KategoriAd(r.Kategori)} {Para.Yaz(r.TutarKurus)} ({KaynakAd(r.Kaynak)}). Personel › Personel hesapları › Masraflar.");
            Db.SaveChanges();
            return r;
        });
    }

    /// <summary>Masrafa kanıt dosyası ekler (fiş/fatura).</summary>
    public PersonelMasrafEk EkEkle(int masrafId, string ad, byte[] veri)
    {
        var m = Bul<PersonelMasraf>(masrafId, "Masraf");
        // The self-service path requires all three: own card, own upload and no write permission.
        if (KendiMi(m.PersonelId) && m.OlusturanKullaniciId == O.Kullanici.Id && !O.Var("personel.finans.yaz")) KendiYaz();
        else YazDenetle();
        if (m.Durum is MasrafDurum.Iptal or MasrafDurum.Reddedildi)
            throw Hata("İptal / reddedilmiş masrafa belge eklenemez.");
        if (veri.Length == 0) throw Hata("Dosya boş.");
        if (veri.Length > EkSiniri) throw Hata("Dosya en çok 10 MB olabilir.");
        // A null name yields an empty extension, which the allowed list then rejects.
        string uz = Path.GetExtension(ad ?? "").ToLowerInvariant();
        if (!EkUzantilari.Contains(uz))
            throw Hata("Fiş / fatura PDF, JPG, PNG, WEBP ya da HEIC olmalı.");
        // The leading bytes must match the extension, so a renamed file is refused even when its
        // extension is allowed.
        if (!ImzaUyar(uz, veri))
            throw Hata("Dosyanın içeriği uzantısıyla uyuşmuyor (bozuk ya da yeniden adlandırılmış dosya).");
        // At most 10 files per expense; identical content is rejected only within the same
        // expense, compared by lowercase hex SHA-256.
        if (Db.PersonelMasrafEkleri.Count(x => x.MasrafId == m.Id) >= 10)
            throw Hata("Bir masrafa en çok 10 belge eklenebilir.");
        string sha = Convert.ToHexString(SHA256.HashData(veri)).ToLowerInvariant();
        if (Db.PersonelMasrafEkleri.Any(x => x.MasrafId == m.Id && x.Sha256 == sha))
            throw Hata("Bu dosya zaten ekli.");
        return Db.Islem(() =>
        {
            // The attachment row is saved first so its Id exists for the chunk rows.
            var ek = Db.PersonelMasrafEkleri.Add(new PersonelMasrafEk
            {
                MasrafId = m.Id, Ad = Temiz(Path.GetFileName(ad), 200), Uzanti = uz,
                Boyut = veri.Length, Sha256 = sha, Yukleme = Simdi,
            }).Entity;
            Db.SaveChanges();
            int sira = 0;
            // Each pass takes up to ParcaBoyu bytes; a file two and a half chunks long gives three
            // rows with Sira 0, 1 and 2, and ParcaSayisi 3.
            for (int i = 0; i < veri.Length; i += ParcaBoyu, sira++)
                Db.PersonelEkParcalari.Add(new PersonelEkParca { EkId = ek.Id, Sira = sira, Veri = veri[i..Math.Min(veri.Length, i + ParcaBoyu)] });
            ek.ParcaSayisi = sira;
            Db.SaveChanges();
            return ek;
        });
    }

    /// <summary>Dosyanın baş baytları uzantıyla uyuşuyor mu? (bozuk/yanıltıcı ekleri reddet)</summary>
    internal static bool ImzaUyar(string uz, byte[] v) => uz switch
    {
        ".pdf" => v.Length > 4 && v[0] == 0x25 && v[1] == 0x50 && v[2] == 0x44 && v[3] == 0x46,
        ".png" => v.Length > 8 && v[0] == 0x89 && v[1] == 0x50 && v[2] == 0x4E && v[3] == 0x47,
        ".jpg" or ".jpeg" => v.Length > 3 && v[0] == 0xFF && v[1] == 0xD8 && v[2] == 0xFF,
        ".webp" => v.Length > 12 && v[0] == 0x52 && v[1] == 0x49 && v[2] == 0x46 && v[3] == 0x46
                   && v[8] == 0x57 && v[9] == 0x45 && v[10] == 0x42 && v[11] == 0x50,
        _ => v.Length > 12 && v[4] == 0x66 && v[5] == 0x74 && v[6] == 0x79 && v[7] == 0x70,   // heic/heif
    };

    /// <summary>Masrafa eklenmiş belgeler.</summary>
    public List<PersonelMasrafEk> Ekler(int masrafId)
    {
        // The result of MasrafGetir is unused; it runs before the query so that a failure there
        // stops the listing.
        MasrafGetir(masrafId);
        return Db.PersonelMasrafEkleri.AsNoTracking().Where(x => x.MasrafId == masrafId)
            .OrderBy(x => x.Id).ToList();
    }

    /// <summary>Belge dosyasını parçalardan birleştirip döndürür (ad + veri).</summary>
    public (string Ad, byte[] Veri) EkOku(int ekId)
    {
        var e = Db.PersonelMasrafEkleri.AsNoTracking().FirstOrDefault(x => x.Id == ekId) ?? throw Hata("Belge bulunamadı.");
        MasrafGetir(e.MasrafId);
        // Chunks are loaded into memory and then joined in Sira order; the query does not check
        // that their count equals ParcaSayisi.
        byte[] tum = Db.PersonelEkParcalari.AsNoTracking().Where(x => x.EkId == e.Id).OrderBy(x => x.Sira)
            .ToList().SelectMany(x => x.Veri).ToArray();
        // Recomputing the hash catches missing, extra or reordered chunks, since any of these
        // changes the joined bytes.
        if (Convert.ToHexString(SHA256.HashData(tum)).ToLowerInvariant() != e.Sha256)
            throw Hata("Belge bozulmuş (özet tutmuyor).");
        return (e.Ad, tum);
    }

    /// <summary>Onaylar: muhasebeleşmişse gider belgesi üretilip (duruma göre) ödeme hareketi işlenir.</summary>
    public PersonelMasraf MasrafOnayla(int id, int? hesapId = null)
    {
        O.Yaz("personel", "personel.masraf.onay");
        var m = Bul<PersonelMasraf>(id, "Masraf");
        if (m.Durum != MasrafDurum.Bekliyor) throw Hata("Yalnız onay bekleyen masraf onaylanır.");
        // Approvers cannot approve expenses on their own card, even with the approval permission.
        if (KendiMi(m.PersonelId)) throw Hata("Kendi masrafınızı onaylayamazsınız; başka bir yetkili onaylamalı.");
        KilitDenetle(m.Tarih);
        var p = Bul<Personel>(m.PersonelId, "Personel");
        if (m.Kaynak == MasrafKaynak.Avanstan)
        {
            // An advance-funded expense must fit in the open advance: with 500.00 open and an
            // 800.00 expense, the error suggests splitting it into 500.00 from the advance and
            // 300.00 out of pocket.
            var ozeto = OzetHesapla(p.Id, false);
            if (m.TutarKurus > ozeto.AcikAvans)
                throw Hata(ozeto.AcikAvans <= 0
                    ? $"{p.AdSoyad} adına açık masraf avansı yok. Kaynağı \"Çalışan cebinden\" olarak düzeltin ya da önce avans kaydedin."
                    : $"Açık masraf avansı {Para.Yaz(ozeto.AcikAvans)}; masraf {Para.Yaz(m.TutarKurus)}. Masrafı ikiye bölün: avans kadarı \"avanstan\", kalanı \"çalışan cebinden\".");
        }
        // The accounting write check runs even when no accounting is connected, before anything is
        // changed.
        MuhasebeYazDenetle();
        return Db.Islem(() =>
        {
            // Without accounting only the status fields change; no document, payment or link is
            // written.
            if (MuhasebeBagli)
            {
                // Gider belgesi: kurumca ödenmeyen masraf personelin carisine yazılır;
                // cebinden olmayan masrafta ödeme hareketi de işlenir.
                string a = $"{m.No} · {p.AdSoyad} · {KategoriAd(m.Kategori)}" + (m.Satici != "" ? " · " + m.Satici : "")
                    + (m.Aciklama != "" ? " · " + m.Aciklama : "");
                // Only expenses the company did not pay are tied to the person's account; a
                // company-paid expense's document has no account, so its receipt number is left
                // off.
                int? cari = m.Kaynak != MasrafKaynak.Sirket ? PersonelCari(p) : null;
                // The single line item has quantity 1 and a unit price equal to the VAT-inclusive
                // amount, so the document total comes from TutarKurus and KdvOran.
                var b = M.BelgeKaydet(new Veri.Belge
                {
                    Tur = BelgeTuru.Gider, Tarih = m.Tarih, CariId = cari,
                    BelgeNo = cari is null ? "" : m.BelgeNo, // belge no yalnız cariye bağlı belgeye yazılır
                    KdvDahil = true, KategoriId = KategoriId(KategoriAd(m.Kategori)),
                    SantiyeId = m.SantiyeId,
                    Aciklama = Temiz(a + (m.BelgeNo != "" ? " · fiş/fatura " + m.BelgeNo : ""), 1000),
                    Kalemler = new List<BelgeKalem> { new()
                    {
                        Aciklama = Temiz(KategoriAd(m.Kategori) + (m.Satici != "" ? " — " + m.Satici : ""), 300),
                        Miktar = 1, Birim = "adet", BirimFiyatKurus = m.TutarKurus, KdvOran = m.KdvOran,
                    }},
                });
                m.GiderBelgeId = b.Id;
                Bag(null, m.Id, null, b.Id);
                // Out-of-pocket expenses stop here as a debt on the person's account;
                // advance-funded ones pay from AvansHesabi and company-paid ones from the account
                // chosen now, falling back to the stored one.
                if (m.Kaynak != MasrafKaynak.Cebinden)
                {
                    int hs = m.Kaynak != MasrafKaynak.Sirket ? AvansHesabi() : HesapSec(hesapId ?? m.HesapId);
                    if (m.Kaynak == MasrafKaynak.Sirket) m.HesapId = hs;
                    // The payment uses the document's remaining balance from BelgeKalan, not
                    // TutarKurus.
                    long kalan = BelgeKalan(b.Id);
                    var hr = M.HareketKaydet(new Veri.Hareket
                    {
                        Tur = HareketTuru.Odeme, Tarih = m.Tarih, HesapId = hs, BelgeId = b.Id,
                        CariId = cari, SantiyeId = m.SantiyeId, TutarKurus = kalan,
                        Yontem = m.Kaynak == MasrafKaynak.Avanstan ? "Avanstan" : "", Aciklama = a,
                    });
                    Bag(null, m.Id, hr.Id, b.Id);
                }
            }
            // The status is set last, inside the same Db.Islem call as the postings.
            m.Durum = MasrafDurum.Onaylandi; m.Onaylayan = O.Kullanici.AdSoyad; m.OnayZamani = Simdi;
            Db.SaveChanges();
            return m;
        });
    }

    /// <summary>
    /// Rejection needs the same approval permission but writes only status, reason and approver,
    /// with no accounting entries.
    /// </summary>
    public void MasrafReddet(int id, string neden)
    {
        O.Yaz("personel", "personel.masraf.onay");
        var m = Bul<PersonelMasraf>(id, "Masraf");
        if (m.Durum != MasrafDurum.Bekliyor) throw Hata("Yalnız onay bekleyen masraf reddedilir.");
        if (KendiMi(m.PersonelId)) throw Hata("Kendi masrafınızı reddedemezsiniz.");
        neden = Temiz(neden, 300);
        // The reason is checked after Temiz trims it to 300 characters, so it must still be at
        // least 3 characters long.
        if (neden.Length < 3) throw Hata("Ret nedenini yazın (personel görür).");
        m.Durum = MasrafDurum.Reddedildi; m.RedNedeni = neden;
        m.Onaylayan = O.Kullanici.AdSoyad; m.OnayZamani = Simdi;
        Db.SaveChanges();
    }
}
