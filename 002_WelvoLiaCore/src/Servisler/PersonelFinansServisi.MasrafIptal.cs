/*
 * Cancels staff expense records and lists the staff-side cash and bank movements. MasrafIptal
 * takes one of two paths. A pending expense is only marked cancelled. An approved expense first
 * has its linked active movements cancelled, then its expense document, then the expense itself,
 * all inside Db.Islem. KasaBagli loads people, accounts, finance rows, expenses and linked
 * movements into memory. It then joins each link row to its movement and filters and labels it
 * there.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Personel finansı: masraf iptali ve kasa/banka bağlı personel hareketleri.
/// </summary>
public sealed partial class PersonelFinansServisi : ServisTemeli
{
    /// <summary>
    /// Masraf iptali. Bekliyorsa İPTAL işaretlenir — denetim izi kalır. Onaylanmışsa bağlı kasa/banka
    /// hareketi ve gider belgesi de iptal edilir; personele ödenmiş ya da mahsup edilmişse önce o kayıt iptal edilmelidir.
    /// </summary>
    public void MasrafIptal(int id, string neden)
    {
        var m = Bul<PersonelMasraf>(id, "Masraf");
        // The reason is trimmed to at most 300 characters, and the length check runs on the
        // trimmed value.
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        if (m.Durum is MasrafDurum.Iptal or MasrafDurum.Reddedildi) throw Hata("Masraf zaten kapalı.");
        if (m.Durum == MasrafDurum.Bekliyor)
        {
            // A pending expense that the person entered for themselves needs only the self-write
            // check, unless they also hold finance write permission. Every other case goes through
            // the general write check.
            if (KendiMi(m.PersonelId) && m.OlusturanKullaniciId == O.Kullanici.Id && !O.Var("personel.finans.yaz")) KendiYaz();
            else YazDenetle();
            m.Durum = MasrafDurum.Iptal;
            // The cancellation reason is stored in the same field used for rejection reasons.
            m.RedNedeni = neden;
            Db.SaveChanges();
            return;
        }
        O.Yaz("personel", "personel.masraf.onay");
        KilitDenetle(m.Tarih);
        // A negative expense receivable, recomputed for this person and expense, means money
        // already flowed against it. Cancelling now would unbalance their account.
        if (OzetHesapla(m.PersonelId, false, null, m.Id).MasrafAlacagi < 0)
            throw Hata("Bu masraf personele ödenmiş ya da avansla mahsup edilmiş. Önce o ödeme / mahsup kaydını iptal edin.");
        var baglar = Db.PersonelFinansBaglari.Where(x => x.MasrafId == m.Id).ToList();
        // Expense-document links require the accounting cancel permission before anything is
        // changed.
        if (baglar.Count > 0 && !O.Var("muhasebe.iptal")) throw new YetkiHatasi("Masrafın gider belgesi var; iptal için Ön Muhasebe iptal yetkisi gerekir.");
        Db.Islem(() =>
        {
            // Hesaptan ödemeyle kapanmışsa evvela banka/kasa hareketi geri alınır.
            foreach (var b in baglar.Where(b => b.HareketId.HasValue))
                if (Db.Hareketler.Any(h => h.Id == b.HareketId && !h.Iptal)) M.HareketIptal(b.HareketId!.Value, m.No + " iptal: " + neden);
            // The document is cancelled only if it exists and is not already cancelled, after the
            // linked movements above.
            if (m.GiderBelgeId is { } bi && Db.Belgeler.Any(x => x.Id == bi && x.Durum != BelgeDurumu.Iptal))
            {
                if (M.Odenen(bi) > 0) throw Hata("Gider belgesine bağlı başka ödemeler var; önce onları iptal edin.");
                M.BelgeIptal(bi, m.No + " iptal: " + neden);
            }
            m.Durum = MasrafDurum.Iptal;
            m.RedNedeni = neden;
            Db.SaveChanges();
        });
    }

    /// <summary>Kasa/Banka Yönetimi'ne düşen personel hareketleri.</summary>
    public List<(DateOnly Tarih, string Personel, string No, string Tur, string Ref, string Hesap, long TutarKurus, bool Iptal)> KasaBagli(DateOnly? bas, DateOnly? bit, int? hesapId)
    {
        O.Gor("personel", "personel.finans.gor");
        var ucret = O.Var("personel.ucret"); // ücret yetkisi yoksa ücret türündeki hareketler listelenmez
        var pers = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        var hes = Db.Hesaplar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var fin = Db.PersonelFinansHareketleri.AsNoTracking().ToDictionary(x => x.Id);
        var msr = Db.PersonelMasraflari.AsNoTracking().ToDictionary(x => x.Id);
        // Only links that point to a cash or bank movement are listed. Movements are fetched just
        // for those ids.
        var baglar = Db.PersonelFinansBaglari.AsNoTracking().Where(x => x.HareketId != null).ToList();
        var ids = baglar.Select(x => x.HareketId!.Value).ToHashSet();
        var hm = Db.Hareketler.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionary(x => x.Id);
        var satirlar = new List<(DateOnly Tarih, string Personel, string No, string Tur, string Ref, string Hesap, long TutarKurus, bool Iptal)>();
        foreach (var b in baglar)
        {
            if (!hm.TryGetValue(b.HareketId!.Value, out var h)) continue;
            // Both date bounds are inclusive. With bas = 1 March, a movement dated 1 March is
            // kept.
            if (bas.HasValue && h.Tarih < bas.Value || bit.HasValue && h.Tarih > bit.Value) continue;
            // A transfer matches the account filter whether the account is its source or its
            // target.
            if (hesapId.HasValue && h.HesapId != hesapId.Value && h.HedefHesapId != hesapId.Value) continue;
            int perId;
            string refN, tur;
            // An expense link wins. Otherwise the finance row is used, but wage types are dropped
            // without wage permission. Rows matching neither are skipped.
            if (b.MasrafId is { } mid && msr.TryGetValue(mid, out var m)) { perId = m.PersonelId; refN = m.No; tur = "Masraf · " + KaynakAd(m.Kaynak); }
            else if (fin.TryGetValue(b.FinansId, out var f) && (ucret || !UcretTuru(f.Tur))) { perId = f.PersonelId; refN = f.No; tur = TurAd(f.Tur); }
            else continue;
            // Transfers show the account as "source → target". Missing names become empty strings.
            satirlar.Add((h.Tarih, pers.GetValueOrDefault(perId, ""), refN, tur, h.No, hes.GetValueOrDefault(h.HesapId, "") + (h.HedefHesapId is { } d ? " → " + hes.GetValueOrDefault(d, "") : ""), h.TutarKurus, h.Iptal));
        }
        return satirlar.OrderBy(x => x.Tarih).ThenBy(x => x.Ref).ToList();
    }

    /// <summary>
    /// File extensions accepted for attachments, lowercase with a leading dot.
    /// </summary>
    internal static readonly string[] EkUzantilari = { ".pdf", ".jpg", ".jpeg", ".png", ".webp", ".heic", ".heif" };
}
