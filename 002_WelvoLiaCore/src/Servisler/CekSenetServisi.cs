/*
 * Tracks received and issued cheques and promissory notes by treating each portfolio as an
 * account. Recording an item posts a collection or payment movement against a system-managed
 * account, and later state changes post transfers or payments out of it. SistemHesabi finds or
 * creates these two accounts through a stored setting. Every state change goes through Iz, which
 * sets the status and appends a history row. Liste, Gecmis, Ozet and VadeRaporu read the records
 * back for listings, history and due-date summaries.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Çek ve senet takibi — 06_TASARIM.md §2.8.
///
/// Portföydeki çek/senet bir HESAPTIR: alınınca portföy hesabına giriş (borç),
/// tahsil edilince o hesaptan çıkış ve bankaya virman. Böylece kasa/banka
/// bakiyesine "bende duran çekler" de yansır, bir hizmet daha yazılmaz.
/// Her değişim (alındı/tahsile verildi/ciro/karşılıksız/ödendi) durum geçmişine
/// düşer.
/// </summary>
public sealed class CekSenetServisi : ServisTemeli
{
    public CekSenetServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Each access builds a new MuhasebeServisi on the same Db and session, so the movements it
    /// writes land in this service's context.
    /// </summary>
    private MuhasebeServisi M => new(Db, O);

    /// <summary>
    /// Only AlinanCek and AlinanSenet count as received; every other type is treated as issued,
    /// which decides posting direction and the allowed operations.
    /// </summary>
    public static bool Alinan(CekSenetTuru t) => t is CekSenetTuru.AlinanCek or CekSenetTuru.AlinanSenet;

    /// <summary>
    /// The default arm labels VerilenSenet and any value not listed above.
    /// </summary>
    public static string TurAd(CekSenetTuru t) => t switch
    {
        CekSenetTuru.AlinanCek    => "Alınan çek",
        CekSenetTuru.AlinanSenet  => "Alınan senet",
        CekSenetTuru.VerilenCek   => "Verilen çek",
        _                         => "Verilen senet",
    };

    /// <summary>
    /// The default arm labels Iptal and any value not listed above.
    /// </summary>
    public static string DurumAd(CekSenetDurumu d) => d switch
    {
        CekSenetDurumu.Portfoyde      => "Portföyde",
        CekSenetDurumu.TahsileVerildi => "Tahsilde (bankada)",
        CekSenetDurumu.TahsilEdildi   => "Tahsil edildi",
        CekSenetDurumu.CiroEdildi     => "Ciro edildi",
        CekSenetDurumu.Karsiliksiz    => "Karşılıksız / protestolu",
        CekSenetDurumu.IadeEdildi     => "İade edildi",
        CekSenetDurumu.Verildi        => "Verildi (ödenecek)",
        CekSenetDurumu.Odendi         => "Ödendi",
        _                             => "İptal",
    };

    /// <summary>Portföy/ödenecek hesabı — sistem yönetir, yoksa kurulur.</summary>
    public int SistemHesabi(bool alinan)
    {
        // The account id is persisted in settings under one key per direction, received or issued.
        string anahtar = alinan ? "ceksenet_portfoy_hesap" : "ceksenet_verilen_hesap";
        // The stored id is reused only if it parses and the account row still exists; if that
        // account was deleted, a fresh one is created and the setting is overwritten.
        if (int.TryParse(Db.AyarAl(anahtar, ""), out int id)
            && Db.Hesaplar.Any(h => h.Id == id))
            return id;

        var h = M.HesapKaydet(new Hesap
        {
            Ad = alinan ? "Alınan çek ve senetler" : "Verilen çek ve senetler",
            Tur = HesapTuru.Diger, Aktif = true,
            Aciklama = alinan ? "Portföydeki müşteri çek/senetleri (program yönetir)"
                              : "Ödenecek kendi çek/senetlerimiz (program yönetir)",
        });
        // Saving the new id lets later calls reuse this account instead of creating another.
        Db.AyarYaz(anahtar, h.Id.ToString());
        return h.Id;
    }

    /// <summary>
    /// Sets the status and queues a history row, but does not save, so every caller follows it with
    /// SaveChanges; c.Id must already be assigned, and h is null for changes that post no movement.
    /// </summary>
    private void Iz(CekSenet c, CekSenetDurumu d, DateOnly t, Hareket? h, string? ac)
    {
        c.Durum = d;
        Db.CekSenetHareketleri.Add(new CekSenetHareket
        {
            CekSenetId = c.Id, Tarih = t, Durum = d, HareketId = h?.Id,
            Aciklama = Temiz(ac, 300), Kullanici = O.Kullanici.AdSoyad,
        });
    }

    /// <summary>
    /// Yeni çek/senet. Alınan: portföy hesabına giriş (tahsilat).
    /// Verilen: ödenecek hesaptan çıkış (ödeme).
    /// </summary>
    public CekSenet Kaydet(CekSenet g, int? belgeId = null, string grup = "", string ilgili = "")
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        // Amounts are held in kuruş and must be positive.
        if (g.TutarKurus <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        // The due date may equal the transaction date but not precede it.
        if (g.Vade < g.IslemTarihi)
            throw Hata("Vade, alış / veriliş tarihinden önce olamaz.");
        if (g.IslemTarihi > Bugun)
            throw Hata("İleri tarihli giriş yapılamaz (vade ileri olabilir, alış/veriliş tarihi bugün ya da öncesi).");
        // An empty serial after Temiz is rejected.
        string seri = Temiz(g.SeriNo, 40);
        if (seri.Length < 1) throw Hata("Çek / senet numarasını yazın.");

        // Cancelled records are excluded, so a cancelled entry does not block re-entering the same
        // serial, bank and type.
        if (Db.CekSenetler.Any(x => x.SeriNo == seri && x.Banka == g.Banka
                                 && x.Tur == g.Tur && x.Durum != CekSenetDurumu.Iptal))
            throw Hata("Bu numara ile aynı bankadan kayıtlı çek/senet var (mükerrer).");

        Cari cari = Bul<Cari>(g.CariId, "Cari");
        // This flag fixes the initial status, whether the borrower is kept, the movement type and
        // the system account used.
        bool alinan = Alinan(g.Tur);

        return Db.Islem(() =>
        {
            var r = Db.CekSenetler.Add(new CekSenet
            {
                No = Db.SiradakiNo("CS"), Tur = g.Tur, SeriNo = seri,
                Banka = Temiz(g.Banka, 80), Sube = Temiz(g.Sube, 80),
                Borclu = Temiz(alinan ? g.Borclu : "", 150),
                CariId = cari.Id, TutarKurus = g.TutarKurus,
                IslemTarihi = g.IslemTarihi, Vade = g.Vade,
                Aciklama = Temiz(g.Aciklama, 500),
                Durum = alinan ? CekSenetDurumu.Portfoyde : CekSenetDurumu.Verildi,
            }).Entity;
            // Saving here assigns r.Id, which the history row written by Iz below must reference.
            Db.SaveChanges();

            // Hesap hareketi — alınan: hesaba giriş; verilen: hesaptan çıkış
            var h = M.HareketKaydet(new Hareket
            {
                Tur = alinan ? HareketTuru.Tahsilat : HareketTuru.Odeme,
                Tarih = g.IslemTarihi,
                HesapId = SistemHesabi(alinan), CariId = cari.Id,
                TutarKurus = g.TutarKurus,
                Yontem = g.Tur is CekSenetTuru.AlinanCek or CekSenetTuru.VerilenCek ? "Çek" : "Senet",
                Aciklama = $"{r.No} {TurAd(g.Tur)} {seri} vade {Tarih.Yaz(g.Vade)}",
                BelgeId = belgeId,
                OdemeYontemi = g.Tur is CekSenetTuru.AlinanCek or CekSenetTuru.VerilenCek ? "cek" : "senet",
                EvrakNo = seri, EvrakVade = g.Vade,
                KartBanka = Temiz(g.Banka, 80), IlgiliKisi = Temiz(ilgili, 150),
                OdemeGrubu = grup,
            });

            // This first history row is the one Iptal later reads to find the movement to cancel.
            Iz(r, r.Durum, g.IslemTarihi, h, alinan ? "Portföye alındı" : "Tedarikçiye verildi");
            Db.SaveChanges();
            return r;
        });
    }

    /// <summary>
    /// Shared guard for state changes: checks write permission, loads the record and rejects it
    /// unless its current status is in the allowed list.
    /// </summary>
    private CekSenet Hazir(int id, params CekSenetDurumu[] izinli)
    {
        O.Yaz("muhasebe", "muhasebe.yaz");
        var c = Bul<CekSenet>(id, "Çek / senet");
        if (!izinli.Contains(c.Durum))
            throw Hata($"Bu işlem \"{DurumAd(c.Durum)}\" durumundaki kayıtta yapılamaz.");
        return c;
    }

    /// <summary>Portföydeki çek bankaya teslim — tahsil olarak beklenir (portföy tutarı aynı kalır).</summary>
    public void TahsileVer(int id, int bankaHesapId, DateOnly tarih)
    {
        var c = Hazir(id, CekSenetDurumu.Portfoyde);
        var h = Bul<Hesap>(bankaHesapId, "Banka hesabı");
        // Only accounts of bank type may receive items for collection.
        if (h.Tur != HesapTuru.Banka) throw Hata("Tahsile yalnız banka hesabına verilir.");
        KilitDenetle(tarih);
        // Remembering the bank lets TahsilEt default to it when no account is passed.
        c.KonumHesapId = h.Id;
        // No movement is posted, so the amount stays in the portfolio account until collection.
        Iz(c, CekSenetDurumu.TahsileVerildi, tarih, null, "Tahsile verildi: " + h.Ad);
        Db.SaveChanges();
    }

    /// <summary>Tahsil edildi — portföyden bankaya virman, bakiye bankaya geçer.</summary>
    public void TahsilEt(int id, DateOnly tarih, int? hesapId = null)
    {
        var c = Hazir(id, CekSenetDurumu.Portfoyde, CekSenetDurumu.TahsileVerildi);
        if (!Alinan(c.Tur)) throw Hata("Yalnız alınan çek/senet tahsil edilir.");
        // The explicit account wins, then the bank stored by TahsileVer; an item still in the
        // portfolio has no stored bank and needs hesapId.
        int hedef = hesapId ?? c.KonumHesapId
                    ?? throw Hata("Tahsilatın gireceği hesabı seçin.");

        Db.Islem(() =>
        {
            // The transfer from the received portfolio account to the target moves the balance
            // into that account.
            var h = M.HareketKaydet(new Hareket
            {
                Tur = HareketTuru.Virman, Tarih = tarih,
                HesapId = SistemHesabi(true), HedefHesapId = hedef,
                TutarKurus = c.TutarKurus,
                Aciklama = $"{c.No} tahsil edildi ({c.SeriNo})",
            });
            Iz(c, CekSenetDurumu.TahsilEdildi, tarih, h, "Tahsil edildi");
            Db.SaveChanges();
        });
    }

    /// <summary>Ciro — çek başka bir tedarikçiye devredilir; portföyden o cariye çıkış yazılır.</summary>
    public void Ciro(int id, int cariId, DateOnly tarih)
    {
        var c = Hazir(id, CekSenetDurumu.Portfoyde);
        if (!Alinan(c.Tur)) throw Hata("Yalnız alınan çek/senet ciro edilir.");
        // Endorsing back to the originating counterparty is refused; Karsiliksiz with iade covers
        // that case.
        if (cariId == c.CariId) throw Hata("Çek, alındığı cariye ciro edilemez (iade kullanın).");
        var cr = Bul<Cari>(cariId, "Cari");

        Db.Islem(() =>
        {
            // The payment out of the portfolio account to the new counterparty removes the item's
            // amount from the portfolio.
            var h = M.HareketKaydet(new Hareket
            {
                Tur = HareketTuru.Odeme, Tarih = tarih,
                HesapId = SistemHesabi(true), CariId = cr.Id, TutarKurus = c.TutarKurus,
                Yontem = "Ciro", Aciklama = $"{c.No} ciro ({c.SeriNo})",
            });
            c.CiroCariId = cr.Id;
            Iz(c, CekSenetDurumu.CiroEdildi, tarih, h, "Ciro edildi: " + cr.Ad);
            Db.SaveChanges();
        });
    }

    /// <summary>Karşılıksız çıktı — portföyden çıkar, cariye BORÇ yazılır (tahsilat geri alınır).</summary>
    public void Karsiliksiz(int id, DateOnly tarih, string neden, bool iade = false)
    {
        var c = Hazir(id, CekSenetDurumu.Portfoyde, CekSenetDurumu.TahsileVerildi);
        if (!Alinan(c.Tur)) throw Hata("Yalnız alınan çek/senet için.");
        neden = Temiz(neden, 300);
        // The reason must be at least three characters after Temiz.
        if (neden.Length < 3) throw Hata("Nedeni yazın.");

        Db.Islem(() =>
        {
            // Paying the amount back to the original counterparty reverses the collection: an item
            // received for 150000 kuruş added 150000 to the portfolio, and this posts 150000 out
            // of it.
            var h = M.HareketKaydet(new Hareket
            {
                Tur = HareketTuru.Odeme, Tarih = tarih,
                HesapId = SistemHesabi(true), CariId = c.CariId, TutarKurus = c.TutarKurus,
                Yontem = iade ? "İade" : "Karşılıksız",
                Aciklama = $"{c.No} {(iade ? "iade" : "karşılıksız")}: {neden}",
            });
            // The item is no longer at a bank, so the stored location is cleared.
            c.KonumHesapId = null;
            // The iade flag selects IadeEdildi instead of Karsiliksiz; the posting is the same
            // either way.
            Iz(c, iade ? CekSenetDurumu.IadeEdildi : CekSenetDurumu.Karsiliksiz, tarih, h, neden);
            Db.SaveChanges();
        });
    }

    /// <summary>Verilen çek/senet vadesinde ödendi — ödenecek hesaptan bankayla virman.</summary>
    public void Ode(int id, int bankaHesapId, DateOnly tarih)
    {
        var c = Hazir(id, CekSenetDurumu.Verildi);
        Db.Islem(() =>
        {
            // The transfer runs from the chosen bank into the issued account, offsetting the
            // payment recorded when the item was issued.
            var h = M.HareketKaydet(new Hareket
            {
                Tur = HareketTuru.Virman, Tarih = tarih,
                HesapId = bankaHesapId, HedefHesapId = SistemHesabi(false),
                TutarKurus = c.TutarKurus,
                Aciklama = $"{c.No} ödendi ({c.SeriNo})",
            });
            Iz(c, CekSenetDurumu.Odendi, tarih, h, "Vadesinde ödendi");
            Db.SaveChanges();
        });
    }

    /// <summary>Yanlış girilen — yalnız hiç işlem görmemişse (verilen yeni veya portföydeki).</summary>
    public void Iptal(int id, string neden)
    {
        // Cancelling checks its own permission instead of going through Hazir.
        O.Yaz("muhasebe", "muhasebe.iptal");
        var c = Bul<CekSenet>(id, "Çek / senet");
        // An item is cancellable only while it is in its initial status and has just the single
        // history row that Kaydet wrote.
        if (c.Durum is not (CekSenetDurumu.Portfoyde or CekSenetDurumu.Verildi)
            || Db.CekSenetHareketleri.Count(x => x.CekSenetId == id) > 1)
            throw Hata("Yalnız hiç işlem görmemiş kayıt iptal edilir.");
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");

        Db.Islem(() =>
        {
            // The movement linked to that first row is cancelled through MuhasebeServisi, undoing
            // the original posting.
            if (Db.CekSenetHareketleri.First(x => x.CekSenetId == id).HareketId is int hid)
                M.HareketIptal(hid, c.No + " iptal: " + neden);
            // The cancellation is dated today, not on the original transaction date.
            Iz(c, CekSenetDurumu.Iptal, Bugun, null, "İptal: " + neden);
            Db.SaveChanges();
        });
    }

    /// <summary>
    /// With alinan null, both directions are returned; acik keeps only Portfoyde, TahsileVerildi
    /// and Verildi, the statuses still carrying an open amount.
    /// </summary>
    public List<CekSenet> Liste(bool? alinan = null, bool acik = false)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var q = Db.CekSenetler.AsNoTracking().AsQueryable();
        if (alinan == true) q = q.Where(x => x.Tur == CekSenetTuru.AlinanCek || x.Tur == CekSenetTuru.AlinanSenet);
        if (alinan == false) q = q.Where(x => x.Tur == CekSenetTuru.VerilenCek || x.Tur == CekSenetTuru.VerilenSenet);
        if (acik) q = q.Where(x => x.Durum == CekSenetDurumu.Portfoyde
                                || x.Durum == CekSenetDurumu.TahsileVerildi
                                || x.Durum == CekSenetDurumu.Verildi);
        // Ordering by due date, with Id as a tie-break, gives the report a stable sequence.
        return q.OrderBy(x => x.Vade).ThenBy(x => x.Id).ToList();
    }

    public List<CekSenetHareket> Gecmis(int id)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        // History rows come back in Id order, the order in which Iz added them.
        return Db.CekSenetHareketleri.AsNoTracking().Where(x => x.CekSenetId == id)
                 .OrderBy(x => x.Id).ToList();
    }

    /// <summary>Açılış ekranı — portföy ve ödenecek özeti.</summary>
    public (long porfoy, long tahsilde, long odenecek, long gecikmis, long verilenGecik,
            long vadesi30, long verilenYakin)
        Ozet()
    {
        // All totals come from open items only, so closed, endorsed or bounced items never appear
        // in the summary.
        var l = Liste(acik: true);
        // Sums the kuruş amounts of the open items matching the predicate.
        long T(Func<CekSenet, bool> f) => l.Where(f).Sum(x => x.TutarKurus);
        var b = Bugun;
        return (T(x => x.Durum == CekSenetDurumu.Portfoyde),
                T(x => x.Durum == CekSenetDurumu.TahsileVerildi),
                T(x => x.Durum == CekSenetDurumu.Verildi),
                T(x => Alinan(x.Tur) && x.Vade < b),
                T(x => !Alinan(x.Tur) && x.Vade < b),
                T(x => Alinan(x.Tur) && x.Vade >= b && x.Vade <= b.AddDays(30)),
                T(x => !Alinan(x.Tur) && x.Vade >= b && x.Vade <= b.AddDays(30)));
    }

    /// <summary>Vade raporu — açık kayıtlar ya da tümü.</summary>
    public RaporTablo VadeRaporu(bool acik = true)
    {
        // Counterparty names are loaded once into a lookup; an item whose counterparty is missing
        // shows an empty name.
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var sonuc = new RaporTablo
        {
            Baslik = "Çek / senet vade raporu",
            AltBaslik = acik ? "Açık (portföyde, tahsilde, ödenecek)" : "Tümü",
            Sutunlar =
            [
                new("No", SutunTuru.Metin, 1, false), new("Tür", SutunTuru.Metin, 1, false),
                new("Seri no", SutunTuru.Metin, 1, false), new("Banka", SutunTuru.Metin, 1, false),
                new("Cari", SutunTuru.Metin, 1.6, false), new("Vade", SutunTuru.Tarih, 1, false),
                new("Durum", SutunTuru.Metin, 1.2, false), new("Tutar", SutunTuru.Para, 1, true),
            ]
        };
        // Rows follow Liste's order, by due date then Id, with the type and status written as
        // labels through TurAd and DurumAd.
        foreach (var c in Liste(acik: acik))
            sonuc.Satirlar.Add(new object[]
            {
                c.No, TurAd(c.Tur), c.SeriNo, c.Banka, cari.GetValueOrDefault(c.CariId, ""),
                c.Vade, DurumAd(c.Durum), c.TutarKurus
            });
        return sonuc;
    }
}
