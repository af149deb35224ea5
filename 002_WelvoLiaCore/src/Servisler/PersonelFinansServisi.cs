/*
 * Keeps a per-person finance ledger: it builds each employee's wage, advance and out-of-pocket
 * expense balances from finance movements and expense records, and it manages the one-to-one link
 * between an employee and a login user. Read paths go through GorDenetle, which lets a linked
 * person see their own record without extra permissions. UcretGorur separately decides whether
 * wage figures are filled in or zeroed. Ozet runs those checks and then calls OzetHesapla, which
 * loads the relevant rows into memory and sums them by type and source. YazDenetle, KendiYaz and
 * MuhasebeYazDenetle are the write-side permission and licence checks.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Personel finansı: her personelin ücreti, ödenen ücretler, verilen avansları,
/// personelin ödediği masraflar ve onayı — kişi kendi özetini ek yetki olmadan görür.
/// Tutarlar kuruş cinsindendir. Resmî bordro yerine geçmez.
/// </summary>
public sealed partial class PersonelFinansServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>Avans hareketlerinde kullanılan muhasebe hesabının adı.</summary>
    public const string AvansHesapAdi = "Personel iş avansları";
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes.
    /// </summary>
    public const long EkSiniri = 10 * 1024 * 1024;
    /// <summary>
    /// 1 &lt;&lt; 19 = 524,288.
    /// </summary>
    internal const int ParcaBoyu = 1 << 19;
    /// <summary>Ücret özet ibaresi: bu sürüm resmî bordro üretmez.</summary>
    public const string BordroNotu = "Yönetim hesabıdır; resmî bordro yerine geçmez.";

    /// <summary>
    /// Each access builds a new MuhasebeServisi over the same database context and session.
    /// </summary>
    private MuhasebeServisi M => new(Db, O);

    /// <summary>Ön Muhasebe modülü bu firmada açık mı.</summary>
    public bool MuhasebeBagli => O.ModulAcik("muhasebe");

    /// <summary>
    /// Any value not listed falls back to the enum member's own name.
    /// </summary>
    public static string TurAd(PfTur t) => t switch
    {
        PfTur.HakEdis => "Hak edilen ücret",
        PfTur.Yardim => "Yemek / yol yardımı",
        PfTur.MaasAvansi => "Maaş avansı",
        PfTur.MaasOdemesi => "Maaş ödemesi",
        PfTur.Kesinti => "Yasal / onaylı kesinti",
        PfTur.MasrafAvansi => "İş / şantiye masraf avansı",
        PfTur.HarcirahAvansi => "Harcırah / yolluk avansı",
        PfTur.DigerAvans => "Diğer avans",
        PfTur.AvansIadesi => "Avans iadesi (personel geri ödedi)",
        PfTur.AvansMahsup => "Avans – masraf mahsubu",
        PfTur.MasrafOdemesi => "Masraf iadesi ödemesi",
        _ => t.ToString(),
    };

    /// <summary>
    /// Every category not listed, whatever its value, gets the catch-all label.
    /// </summary>
    public static string KategoriAd(MasrafKategori k) => k switch
    {
        MasrafKategori.Malzeme => "Malzeme",
        MasrafKategori.Yakit => "Yakıt",
        MasrafKategori.Yemek => "Yemek",
        MasrafKategori.Konaklama => "Konaklama",
        MasrafKategori.Ulasim => "Ulaşım",
        MasrafKategori.Otopark => "Otopark",
        MasrafKategori.Ekipman => "Ekipman / küçük demirbaş",
        MasrafKategori.Harcirah => "Harcırah / yolluk",
        _ => "Diğer giderler",
    };

    /// <summary>
    /// Anything other than Sirket and Cebinden, Avanstan included, is labelled as paid from an
    /// expense advance.
    /// </summary>
    public static string KaynakAd(MasrafKaynak k) => k switch
    {
        MasrafKaynak.Sirket => "Şirket ödedi",
        MasrafKaynak.Cebinden => "Çalışan cebinden",
        _ => "Masraf avansından",
    };

    /// <summary>
    /// Any state other than the three listed reads as cancelled.
    /// </summary>
    public static string DurumAd(MasrafDurum d) => d switch
    {
        MasrafDurum.Bekliyor => "Onay bekliyor",
        MasrafDurum.Onaylandi => "Onaylandı",
        MasrafDurum.Reddedildi => "Reddedildi",
        _ => "İptal",
    };

    /// <summary>
    /// These are exactly the five totals that OzetHesapla zeroes for a caller who may not see
    /// wages.
    /// </summary>
    public static bool UcretTuru(PfTur t) => t is PfTur.HakEdis or PfTur.Yardim
        or PfTur.MaasAvansi or PfTur.MaasOdemesi or PfTur.Kesinti;

    /// <summary>
    /// Movements of these types make up the "advance given" total in OzetHesapla.
    /// </summary>
    public static bool AvansVerme(PfTur t) => t is PfTur.MasrafAvansi or PfTur.HarcirahAvansi
        or PfTur.DigerAvans;

    /// <summary>Giriş yapan kullanıcının bağlı olduğu personel (bir kişi bir personele).</summary>
    public int? KendiPersonelId() => Db.PersonelKullaniciBaglari.AsNoTracking()
        .Where(x => x.KullaniciId == O.Kullanici.Id).Select(x => (int?)x.PersonelId).FirstOrDefault();

    /// <summary>
    /// A session user with Id 0 is never treated as the owner, even if a link row carries
    /// KullaniciId 0.
    /// </summary>
    public bool KendiMi(int personelId)
        => O.Kullanici.Id != 0 && Db.PersonelKullaniciBaglari.AsNoTracking()
            .Any(x => x.KullaniciId == O.Kullanici.Id && x.PersonelId == personelId);

    private void GorDenetle(int personelId)
    {
        // The module check comes first, so even a person's own summary is refused when the module
        // is off.
        if (!O.ModulAcik("personel"))
            throw new YetkiHatasi(Modul.Ad("personel") + " modülü bu firmanın lisansında açık değil.");
        // An owner returns here, so the permission check below applies only to other people's
        // records.
        if (KendiMi(personelId)) return;          // kendi özeti: ek yetki gerekmez
        O.Gor("personel", "personel.finans.gor");
    }

    /// <summary>Ücret sayılarını kişinin kendisi ya da "personel.ucret" yetkilisi görür.</summary>
    public bool UcretGorur(int personelId) => KendiMi(personelId)
        || (O.Var("personel.finans.gor") && O.Var("personel.ucret"));

    /// <summary>
    /// Passing ucret = true adds the wage permission on top of the general finance write
    /// permission.
    /// </summary>
    private void YazDenetle(bool ucret = false)
    {
        O.Yaz("personel", "personel.finans.yaz");
        if (ucret) O.Yaz("personel", "personel.ucret");
    }

    /// <summary>
    /// Self-service path: it checks only the module and whether the licence and system are
    /// writable, with no role permission.
    /// </summary>
    private void KendiYaz()
    {
        if (!O.ModulAcik("personel"))
            throw new YetkiHatasi(Modul.Ad("personel") + " modülü bu firmanın lisansında açık değil.");
        if (!O.Lisans.Yazilabilir || !O.Lisans.ModulYazilir("personel") || O.AktifSistemSalt)
            throw new YetkiHatasi("Program şu an salt okunur; masraf girilemez.");
    }

    /// <summary>
    /// When the accounting module is off there is nothing to post, so no accounting permission is
    /// needed.
    /// </summary>
    private void MuhasebeYazDenetle()
    {
        if (!MuhasebeBagli) return;
        if (!O.Var("muhasebe.yaz"))
            throw new YetkiHatasi("Bu işlem Ön Muhasebe'de kasa / banka hareketi ya da gider"
                + " belgesi oluşturur; Ön Muhasebe kayıt yetkisi gerekir.");
    }

    // ---------- kullanıcı bağı (yalnız "kullanici.yonet") ----------

    /// <summary>Personeli kullanıcıya bağlar (null çözer). Bir personele tek kullanıcı,
    /// bir kullanıcıya tek personel.</summary>
    public void KullaniciBagla(int personelId, int? kullaniciId)
    {
        O.GenelYaz("kullanici.yonet");
        var p = Bul<Personel>(personelId, "Personel");
        Db.Islem(() =>
        {
            // Removing every link of this employee and every link of the target user keeps both
            // sides at no more than one link.
            foreach (var b in Db.PersonelKullaniciBaglari.Where(x => x.PersonelId == personelId
                                                                || (kullaniciId != null && x.KullaniciId == kullaniciId)).ToList())
                Db.PersonelKullaniciBaglari.Remove(b);
            Db.SaveChanges();
            if (kullaniciId != null)
            {
                // A missing user throws after the removals above have been saved inside the same
                // Db.Islem call.
                if (!Db.Kullanicilar.AsNoTracking().Any(x => x.Id == kullaniciId))
                    throw new IsKuraliHatasi("Bağlanacak kullanıcı şu firmada yok.");
                Db.PersonelKullaniciBaglari.Add(new PersonelKullaniciBag
                {
                    PersonelId = personelId, KullaniciId = (int)kullaniciId,
                });
            }
            // The audit entry records the employee's name and whether the link was set or cleared.
            Db.Kaydet("Kullanıcı bağı", "Personel", p.Id.ToString(), p.AdSoyad + ": "
                + (kullaniciId == null ? "Bağ kaldırıldı" : "Personel kullanıcıya bağlandı"));
            Db.SaveChanges();
        });
    }

    /// <summary>Personele bağlı kullanıcı; bağlı değilse null.</summary>
    public int? BagliKullanici(int personelId) => Db.PersonelKullaniciBaglari.AsNoTracking()
        .Where(x => x.PersonelId == personelId).Select(x => (int?)x.KullaniciId).FirstOrDefault();

    // ---------- özet ----------

    /// <summary>Personel özeti; ücret kalemleri yalnız ücreti görebilene dolu gelir.</summary>
    public PfOzet Ozet(int personelId)
    {
        GorDenetle(personelId);
        return OzetHesapla(personelId, UcretGorur(personelId));
    }

    /// <summary>
    /// haricFinans and haricMasraf leave one movement or expense out of the totals by Id, and null
    /// becomes 0 in the filter.
    /// </summary>
    private PfOzet OzetHesapla(int personelId, bool ucret = false, int? haricFinans = null, int? haricMasraf = null)
    {
        // Cancelled movements never count toward any balance.
        var h = Db.PersonelFinansHareketleri.AsNoTracking()
            .Where(x => x.PersonelId == personelId && !x.Iptal && x.Id != (haricFinans ?? 0))
            .Select(x => new { x.Tur, x.TutarKurus, x.AvansaMahsup }).ToList();
        // Rejected and cancelled expenses are dropped. Pending ones are loaded only for the
        // waiting total and count.
        var m = Db.PersonelMasraflari.AsNoTracking()
            .Where(x => x.PersonelId == personelId && x.Id != (haricMasraf ?? 0)
                        && (x.Durum == MasrafDurum.Onaylandi || x.Durum == MasrafDurum.Bekliyor))
            .Select(x => new { x.Durum, x.Kaynak, x.TutarKurus }).ToList();
        // Sums the in-memory list by type, so each total does not need its own database query.
        long Fs(PfTur t) => h.Where(x => x.Tur == t).Sum(x => x.TutarKurus);
        var hakEdis = Fs(PfTur.HakEdis);
        var yardim = Fs(PfTur.Yardim);
        var avans = Fs(PfTur.MaasAvansi);
        var odenenUcret = Fs(PfTur.MaasOdemesi);
        var kesinti = Fs(PfTur.Kesinti);
        // Deductions flagged AvansaMahsup stay in the wage deduction total and are also subtracted
        // from the advance balance.
        var kesintiAvansaMahsup = h.Where(x => x.Tur == PfTur.Kesinti && x.AvansaMahsup)
            .Sum(x => x.TutarKurus);
        var avansVerilen = h.Where(x => AvansVerme(x.Tur)).Sum(x => x.TutarKurus);
        // Only approved expenses feed the advance allocation, out-of-pocket and company-paid
        // totals.
        var onay = m.Where(x => x.Durum == MasrafDurum.Onaylandi).ToList();
        var avansTahsis = onay.Where(x => x.Kaynak == MasrafKaynak.Avanstan).Sum(x => x.TutarKurus);
        var cebinden = onay.Where(x => x.Kaynak == MasrafKaynak.Cebinden).Sum(x => x.TutarKurus);
        var sirketOdedi = onay.Where(x => x.Kaynak == MasrafKaynak.Sirket).Sum(x => x.TutarKurus);
        var avansIade = Fs(PfTur.AvansIadesi);
        var avansMahsup = Fs(PfTur.AvansMahsup);
        var masrafOdeme = Fs(PfTur.MasrafOdemesi);
        var bekleyen = m.Where(x => x.Durum == MasrafDurum.Bekliyor).ToList();
        // Wage balance example: 100,000 earned + 10,000 allowance - 20,000 advance - 60,000 paid -
        // 5,000 deducted = 25,000 kuruş. Advance balance example: 50,000 given - 30,000 allocated
        // - 5,000 returned - 10,000 offset - 5,000 deducted = 0. The expense balance is
        // out-of-pocket spending minus reimbursements minus advance offsets. Only the wage fields
        // depend on ucret.
        return new PfOzet(
            ucret ? hakEdis : 0, ucret ? yardim : 0, ucret ? avans : 0,
            ucret ? odenenUcret : 0, ucret ? kesinti : 0,
            ucret ? hakEdis + yardim - avans - odenenUcret - kesinti : 0,
            avansVerilen, avansTahsis, avansIade, avansMahsup, kesintiAvansaMahsup,
            avansVerilen - avansTahsis - avansIade - avansMahsup - kesintiAvansaMahsup,
            cebinden, sirketOdedi, masrafOdeme,
            cebinden - masrafOdeme - avansMahsup,
            bekleyen.Sum(x => x.TutarKurus), bekleyen.Count, ucret);
    }
}
