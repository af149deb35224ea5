/*
 * Covers personal bills and subscriptions, the document vault, fixed assets and the home-page tile
 * layout, each reading from or writing to its own Db tables. The read methods query with
 * AsNoTracking and order the results. Yukumlulukler combines due bills with installments from
 * Borclar() into one dated list. The vault stores a document's metadata row and its bytes in
 * separate tables, and uses a SHA-256 of the unencrypted bytes both to reject duplicates and to
 * check the bytes when they are read back.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Platform;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Kişisel takibin fatura ve abonelik, belge kasası, demirbaş ve ana sayfa karoları bölümü.
/// </summary>
public sealed partial class KisiselServisi
{
    public List<KsFatura> Faturalar(bool iptaller = false)
    {
        Gor();
        // When iptaller is true, the filter passes every row, so cancelled records are included
        // too.
        return [.. Db.KsFaturalar.AsNoTracking().Where(x => iptaller || !x.IptalEdildi).OrderBy(x => x.SonrakiTarih)];
    }

    /// <summary>Bir kaydın tahsil geçmişi.</summary>
    public List<KsFaturaOdeme> FaturaOdemeleri(int faturaId)
    {
        Gor();
        return [.. Db.KsFaturaOdemeleri.AsNoTracking().Where(x => x.FaturaId == faturaId).OrderByDescending(x => x.Donem)];
    }

    /// <summary>
    /// Bir kaydın fiyat geçmişi, eskiden yeniye.
    /// </summary>
    public List<KsFaturaFiyat> FiyatGecmisi(int faturaId)
    {
        Gor();
        return [.. Db.KsFaturaFiyatlari.AsNoTracking().Where(x => x.FaturaId == faturaId)
            .OrderBy(x => x.Tarih).ThenBy(x => x.Id)];
    }

    /// <summary>
    /// Gelecekte ödenmesi beklenen tutarlar; borçlarımızın taksitleri ve vadeleri de buna katılır.
    /// </summary>
    public List<KsYukumluluk> Yukumlulukler(int gun = 30, DateOnly? bugun = null)
    {
        Gor();
        // Today is day 0: with gun=30, an item due on day 30 is included, and one due on day -2 is
        // included and flagged as overdue.
        var b = bugun ?? Bugun;
        var son = b.AddDays(gun);
        var liste = new List<KsYukumluluk>();

        foreach (var k in Db.KsFaturalar.AsNoTracking().Where(x => !x.IptalEdildi && x.SonrakiTarih <= son).ToList())
            liste.Add(new KsYukumluluk(k.SonrakiTarih, k.Tur == KsFaturaTuru.Abonelik ? "Abonelik" : "Fatura",
                k.Ad, k.BeklenenKurus, k.ParaBirimi, k.Id, k.SonrakiTarih < b));

        // Only debts in the Borcum direction count here; money owed to us is left out.
        foreach (var d in Borclar().Where(x => x.Borc.Yon == KsBorcYonu.Borcum))
        {
            var sira = d.SonrakiTaksit;
            // The installment amount is capped at what remains, so a 1000-kuruş installment with
            // 400 remaining is listed as 400.
            if (sira != null && sira.Vade <= son) liste.Add(new KsYukumluluk(sira.Vade, "Taksit",
                $"{d.Borc.Karsi} ({sira.Sira}. taksit)", Math.Min(sira.TutarKurus, d.Kalan),
                d.Borc.ParaBirimi, d.Borc.Id, sira.Vade < b));
            else if (d.SonrakiTaksit == null && d.Borc.Vade is { } v && v <= son)
                liste.Add(new KsYukumluluk(v, "Borç", d.Borc.Karsi, d.Kalan, d.Borc.ParaBirimi, d.Borc.Id, v < b));
        }
        return [.. liste.OrderBy(x => x.Tarih)];
    }

    /// <summary>Ana sayfanın hatırlatma satırları.</summary>
    public List<string> Hatirlatmalar(DateOnly? bugun = null)
    {
        Gor();
        var b = bugun ?? Bugun;
        var liste = new List<string>();
        // The list is loaded first and the reminder date is computed in memory. For example, a
        // bill due in 5 days with HatirlatGun 7 gives day -2, which is not after today, so it is
        // listed.
        foreach (var k in Db.KsFaturalar.AsNoTracking().Where(x => !x.IptalEdildi).ToList()
            .Where(x => x.SonrakiTarih.AddDays(-x.HatirlatGun) <= b))
            liste.Add(k.SonrakiTarih < b
                ? $"{k.Ad}: {Tarih.Yaz(k.SonrakiTarih)} tarihli ödeme gecikti."
                : $"{k.Ad}: {Tarih.Yaz(k.SonrakiTarih)} tarihinde {Para.Yaz(k.BeklenenKurus)}.");

        foreach (var b2 in Db.KsBelgeler.AsNoTracking().Where(x => x.BitisTarihi != null).ToList()
            .Where(x => x.BitisTarihi!.Value.AddDays(-x.HatirlatGun) <= b))
            liste.Add($"{b2.Ad}: geçerlilik {Tarih.Yaz(b2.BitisTarihi)}" +
                (b2.BitisTarihi < b ? " (doldu)." : "."));

        foreach (var v in Db.KsVarliklar.AsNoTracking().Where(x => x.Aktif).ToList())
        {
            // Warranty ends are shown only within the window from today through today+30, both
            // ends included. Warranties that have already expired are not listed.
            if (v.GarantiBitis is { } gb && gb >= b && gb <= b.AddDays(30))
                liste.Add($"{v.Ad}: garanti {Tarih.Yaz(gb)} tarihinde bitiyor.");
            // If no maintenance has been recorded, the purchase date is used as the starting
            // point. For example, with a period of 180 and a last service 175 days ago, the next
            // service falls on day 5, which is within 7 days, so it is listed.
            if (v.BakimPeriyotGun is > 0 && (v.SonBakim ?? v.AlisTarihi) is { } sb)
            {
                var sonraki = sb.AddDays(v.BakimPeriyotGun.Value);
                if (sonraki <= b.AddDays(7)) liste.Add($"{v.Ad}: bakım zamanı ({Tarih.Yaz(sonraki)}).");
            }
        }
        return liste;
    }

    /// <summary>
    /// Belge kasası: üst bilgi ve ham baytlar ayrı tablolarda tutulur; şifreleme anahtarı varsa içerik şifrelenir.
    /// </summary>
    public KsBelge BelgeEkle(KsBelge meta, byte[] icerik)
    {
        O.Yaz("kisisel", "kisisel.belge");
        // Empty content is rejected here before any signature or hash check runs.
        if (icerik.Length == 0 || icerik.Length > EnBuyukBelgeBayt)
            throw Hata("Dosya boş ya da 20 MB'tan büyük.");
        // Office belgeleri (docx/xlsx) zip tabanlıdır; PK imzasıyla kabul edilir
        if (BelgeCozucu.Tur(icerik) == null && (icerik.Length <= 4 || icerik[0] != 0x50 || icerik[1] != 0x4B))
            throw Hata("Yalnız PDF, PNG, JPG ve Office (docx / xlsx) dosyaları saklanır.");

        meta.Ad = Temiz(meta.Ad, 120)!;
        if (meta.Ad.Length < 2) throw Hata("Belgeye ad verin.");

        // The hash is taken over the plaintext before encryption, and BelgeOku compares it after
        // decrypting.
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(icerik)).ToLowerInvariant();
        // Identical bytes are rejected even when the name differs, because the match is on the
        // content hash.
        if (Db.KsBelgeler.Any(x => x.Sha256 == sha))
            throw Hata("Bu dosya kasada zaten var.");

        return Db.Islem(() =>
        {
            var r = new KsBelge
            {
                Ad = meta.Ad, Kategori = Temiz(meta.Kategori, 40), Etiketler = Temiz(meta.Etiketler, 200),
                DosyaAd = Temiz(Path.GetFileName(meta.DosyaAd), 120), Boyut = icerik.Length, Sha256 = sha,
                BitisTarihi = meta.BitisTarihi, HatirlatGun = meta.HatirlatGun, BagliTur = Temiz(meta.BagliTur, 20),
                BagliId = meta.BagliId, Not = Temiz(meta.Not, 500), Zaman = Simdi, Sifreli = O.Sifreleme is not null
            };
            Db.KsBelgeler.Add(r);
            // The first save gives r its Id, and the content row needs that Id as its BelgeId.
            Db.SaveChanges();
            Db.KsBelgeIcerikleri.Add(new KsBelgeIcerik { BelgeId = r.Id, Veri = O.Sifreleme?.SifreleBayt(icerik) ?? icerik });
            Db.SaveChanges();
            return r;
        });
    }

    /// <summary>BLOB'u okur ve özeti doğrular.</summary>
    public byte[] BelgeOku(int id)
    {
        O.Gor("kisisel", "kisisel.belge");
        var ust = Db.KsBelgeler.AsNoTracking().FirstOrDefault(x => x.Id == id) ?? throw Hata("Belge bulunamadı.");
        var icerik = Db.KsBelgeIcerikleri.AsNoTracking().FirstOrDefault(x => x.BelgeId == id) ?? throw Hata("Belge içeriği bulunamadı.");
        // The stored Sifreli flag decides whether the content is decrypted. Reading an encrypted
        // record fails when no key is available.
        var c = ust.Sifreli ? (O.Sifreleme ?? throw Hata("Şifreli belgeyi açmak için şifreleme anahtarı gerekli.")).CozBayt(icerik.Veri) : icerik.Veri;
        // Any change to the bytes, or decrypting with a different key, makes the hash differ and
        // raises an error.
        if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(c)).ToLowerInvariant() != ust.Sha256)
            throw Hata("Belge bozulmuş (özet tutmuyor).");
        return c;
    }

    public void BelgeSil(int id)
    {
        O.Yaz("kisisel", "kisisel.belge");
        Db.Islem(() =>
        {
            var r = Bul<KsBelge>(id, "Belge");
            // The content rows for this document are removed together with its metadata row, and a
            // log entry keyed kisisel.belge_sil is written.
            Db.KsBelgeIcerikleri.RemoveRange(Db.KsBelgeIcerikleri.Where(x => x.BelgeId == id));
            Db.KsBelgeler.Remove(r);
            Db.Kaydet("kisisel.belge_sil", nameof(KsBelge), id.ToString(), r.Ad + " silindi");
        });
    }

    /// <summary>Belge rafı listesi; aramada baytlar okunmuyor (sadece başlık satırında skaler alanlar olduğundan).</summary>
    public List<KsBelge> Belgeler(string ara = "", string kategori = "")
    {
        O.Gor("kisisel", "kisisel.belge");
        // An empty kategori means no category filter is applied.
        var liste = Db.KsBelgeler.AsNoTracking().Where(x => kategori == "" || x.Kategori == kategori)
            .OrderByDescending(x => x.Zaman).ToList();
        if (ara.Trim() != "")
        {
            // The query and the combined text fields both pass through KomutArama.Sadele, so they
            // are compared in the same form. This matching runs in memory over the loaded rows.
            var a = KomutArama.Sadele(ara);
            liste = liste.Where(x => KomutArama.Sadele($"{x.Ad} {x.Etiketler} {x.Kategori} {x.DosyaAd} {x.Not}").Contains(a)).ToList();
        }
        return liste;
    }

    /// <summary>Demirbaş ekler (Id 0 ise) ya da düzenler.</summary>
    public KsVarlik VarlikKaydet(KsVarlik v)
    {
        Yaz();
        v.Ad = Temiz(v.Ad, 120)!;
        if (v.Ad.Length < 2) throw Hata("Varlığa ad verin.");
        // The is < 0 pattern lets null amounts through; only negative values are rejected.
        if (v.AlisKurus is < 0 || v.TahminiDegerKurus is < 0) throw Hata("Tutar eksi olamaz.");
        // If an estimated value is given without a date, the date defaults to today.
        if (v.TahminiDegerKurus != null) v.DegerTarihi ??= Bugun;
        // An Id of 0 adds a new tracked entity. Any other Id loads the existing row, and the
        // field-by-field copy below overwrites it.
        var r = v.Id == 0 ? Db.KsVarliklar.Add(new KsVarlik()).Entity : Bul<KsVarlik>(v.Id, "Varlık");
        r.Ad = v.Ad;
        r.Tur = Temiz(v.Tur, 40);
        r.AlisTarihi = v.AlisTarihi;
        r.AlisKurus = v.AlisKurus;
        r.GarantiBitis = v.GarantiBitis;
        r.TahminiDegerKurus = v.TahminiDegerKurus;
        r.DegerTarihi = v.DegerTarihi;
        r.BakimPeriyotGun = v.BakimPeriyotGun;
        r.SonBakim = v.SonBakim;
        r.Not = Temiz(v.Not, 500);
        r.Aktif = v.Aktif;
        Db.SaveChanges();
        return r;
    }

    public List<KsVarlik> Varliklar()
    {
        Gor();
        return [.. Db.KsVarliklar.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Tur).ThenBy(x => x.Ad)];
    }
    #region "Ana sayfa karoları"

    /// <summary>
    /// The setting is stored per user as comma-separated keys, with a leading '-' meaning hidden.
    /// For example, "b,-a" gives b visible, then a hidden, and any other known tile is appended
    /// visible. Keys that are not among Kartlar are dropped.
    /// </summary>
    public List<(string Anahtar, bool Gorunsun)> PanoDuzeni()
    {
        // Kayıtta olmayan bilinen karolar görünür olarak sona eklenir.
        var kay = Db.AyarAl("ks.pano." + O.Kullanici.Id, "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => (Anahtar: x.TrimStart('-'), Gorunsun: !x.StartsWith('-')))
            .Where(x => Kartlar.Any(k => k.Anahtar == x.Anahtar)).ToList();
        foreach (var k in Kartlar)
            if (!kay.Any(x => x.Anahtar == k.Anahtar)) kay.Add((k.Anahtar, true));
        return kay;
    }

    public void PanoDuzeniYaz(IEnumerable<(string Anahtar, bool Gorunsun)> l)
    {
        Gor();
        // Unknown keys are filtered out before writing, using the same "-" prefix format that
        // PanoDuzeni reads.
        Db.AyarYaz("ks.pano." + O.Kullanici.Id,
            string.Join(",", l.Where(x => Kartlar.Any(k => k.Anahtar == x.Anahtar))
                .Select(x => (x.Gorunsun ? "" : "-") + x.Anahtar)));
        Db.SaveChanges();
    }
    #endregion
}
