/*
 * Runs workshop production from customer orders. Orders with line items are saved, and a line item
 * can be turned into a work order. Materials listed on a work order are reserved against stock,
 * consumed or scrapped as stock movements. Completing a work order posts the finished product into
 * stock at a cost averaged from what was spent. Stock levels, reservations and average costs come
 * from StokServisi, built over the same Db and O. Every data method checks O.Yaz (writes) or O.Gor
 * (reads) first. Status mostly moves forward: reservation makes a work order Planlandi, first
 * consumption makes it Uretimde, and completion makes it Hazir; an order goes
 * Alindi→Uretimde→Hazir.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Sipariş → iş emri → malzeme → üretim → mamul → teslim zinciri.</summary>
public sealed class AtolyeServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Any work-order status not listed, Iptal included, falls through to the "İptal" label.
    /// </summary>
    public static string DurumAd(IsEmriDurumu d) => d switch
    { IsEmriDurumu.Bekliyor => "Bekliyor", IsEmriDurumu.Planlandi => "Planlandı", IsEmriDurumu.Uretimde => "Üretimde",
      IsEmriDurumu.Kontrolde => "Kontrolde", IsEmriDurumu.Hazir => "Hazır", IsEmriDurumu.TeslimEdildi => "Teslim edildi", _ => "İptal" };

    /// <summary>
    /// Same mapping for order status: any unlisted value, Iptal included, shows as "İptal".
    /// </summary>
    public static string DurumAd(SiparisDurumu d) => d switch
    { SiparisDurumu.Alindi => "Alındı", SiparisDurumu.Uretimde => "Üretimde", SiparisDurumu.Hazir => "Hazır",
      SiparisDurumu.TeslimEdildi => "Teslim edildi", _ => "İptal" };

    /// <summary>
    /// A fresh StokServisi is built on each access over the same Db and O, so it works on the same
    /// context as this service.
    /// </summary>
    private StokServisi Stok => new(Db, O);

    // -------------------------------------------------------------- ATÖLYELER

    public Atolye AtolyeKaydet(Atolye a)
    {
        O.Yaz("atolye", "atolye.yaz");
        if (string.IsNullOrWhiteSpace(a.Ad)) throw Hata("Atölye adını yazın.");
        // Id 0 inserts a new workshop; any other Id updates the row returned by Bul.
        var e = a.Id == 0 ? Db.Atolyeler.Add(new()).Entity : Bul<Atolye>(a.Id, "Atölye");
        // Temiz limits the name to 120 and the description to 500 characters.
        e.Ad = Temiz(a.Ad, 120); e.Aciklama = Temiz(a.Aciklama, 500); e.Aktif = a.Aktif;
        Db.SaveChanges();
        return e;
    }

    // -------------------------------------------------------------- SİPARİŞ

    public Siparis SiparisKaydet(Siparis s)
    {
        O.Yaz("atolye", "atolye.yaz");
        // The customer is looked up only to confirm it exists; the result is discarded.
        Bul<Cari>(s.CariId, "Müşteri");
        if (s.Kalemler.Count == 0) throw Hata("En az bir sipariş kalemi ekleyin.");
        // Incoming lines are copied before Db.Islem runs, and every later step reads only this
        // copy.
        var istenen = s.Kalemler.Select(k => new SiparisKalem
        {
            Id = k.Id, UrunId = k.UrunId, Aciklama = k.Aciklama, Uzunluk = k.Uzunluk, Genislik = k.Genislik,
            Yukseklik = k.Yukseklik, Adet = k.Adet, Miktar = k.Miktar, Birim = k.Birim,
            BirimFiyatKurus = k.BirimFiyatKurus, KdvOran = k.KdvOran, IsEmriId = k.IsEmriId
        }).ToList();
        int cariId = s.CariId; var tarih = s.Tarih; var teslim = s.TeslimTarihi; var aciklama = s.Aciklama;
        return Db.Islem(() =>
        {
            // A new order takes its number from the "SP" sequence; an existing one is loaded with
            // its lines.
            var e = s.Id == 0 ? Db.Siparisler.Add(new Siparis { No = Db.SiradakiNo("SP") }).Entity
                              : Db.Siparisler.Include(x => x.Kalemler).FirstOrDefault(x => x.Id == s.Id)
                                  ?? throw Hata("Sipariş bulunamadı.");
            // Any Id-0 lines already in the loaded collection are removed and detached, so only
            // the validated copies added below get inserted.
            foreach (var yeni in e.Kalemler.Where(x => x.Id == 0).ToList()) { e.Kalemler.Remove(yeni); Db.Entry(yeni).State = EntityState.Detached; }
            // İptal / teslim edilmiş sipariş değiştirilmez; bağlı iş emri varken kalem silinmez.
            if (e.Durum is SiparisDurumu.TeslimEdildi or SiparisDurumu.Iptal)
                throw Hata("Teslim edilmiş / iptal sipariş değiştirilemez.");
            // Only header fields are overwritten; order status is left as stored.
            e.CariId = cariId; e.Tarih = tarih; e.TeslimTarihi = teslim; e.Aciklama = Temiz(aciklama, 1000);
            // Lines linked to a work order stay exactly as stored, and incoming edits to them are
            // ignored.
            var baglilar = e.Kalemler.Where(k => k.IsEmriId != null).ToList();
            // Every unlinked line is deleted and recreated from the copy, so those lines get new
            // Ids on each save.
            foreach (var sil in e.Kalemler.Where(k => k.IsEmriId == null).ToList())
            { Db.SiparisKalemleri.Remove(sil); e.Kalemler.Remove(sil); }
            foreach (var k in istenen.Where(k => k.Id == 0 || !baglilar.Any(b => b.Id == k.Id)))
            {
                if (string.IsNullOrWhiteSpace(k.Aciklama) && k.UrunId == null)
                    throw Hata("Kalem açıklaması ya da ürün gerekli.");
                // Both Adet and Miktar must be positive; either being zero or negative rejects the
                // whole save.
                if (k.Adet <= 0 || k.Miktar <= 0) throw Hata("Kalem adedi / miktarı sıfırdan büyük olmalı.");
                e.Kalemler.Add(new SiparisKalem
                {
                    UrunId = k.UrunId, Aciklama = Temiz(k.Aciklama, 300), Uzunluk = k.Uzunluk, Genislik = k.Genislik,
                    Yukseklik = k.Yukseklik, Adet = k.Adet, Miktar = k.Miktar, Birim = Birimler.Normal(k.Birim),
                    BirimFiyatKurus = k.BirimFiyatKurus, KdvOran = k.KdvOran
                });
            }
            return e;
        });
    }

    public void SiparisDurum(int id, SiparisDurumu d)
    {
        O.Yaz("atolye", "atolye.yaz");
        var s = Bul<Siparis>(id, "Sipariş");
        // Only Iptal is final here; unlike SiparisKaydet, a delivered order can still be moved to
        // another status.
        if (s.Durum == SiparisDurumu.Iptal) throw Hata("İptal edilmiş sipariş değiştirilemez.");
        // Cancelling is allowed only while every non-cancelled work order is still Bekliyor; those
        // work orders themselves are not changed.
        if (d == SiparisDurumu.Iptal && Db.IsEmirleri.Any(e => e.SiparisId == id
            && e.Durum != IsEmriDurumu.Iptal && e.Durum != IsEmriDurumu.Bekliyor))
            throw Hata("Üretimi başlamış iş emri olan sipariş iptal edilemez; önce iş emirlerini kapatın.");
        // Any other transition is accepted, including a move back to an earlier status.
        s.Durum = d;
        Db.SaveChanges();
    }

    public List<SiparisOzet> Siparisler()
    {
        O.Gor("atolye", "atolye.gor");
        // All customer names are loaded once; an order whose customer is missing shows "?".
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Only the newest 3000 orders are summarised, by date and then Id.
        var siparisler = Db.Siparisler.AsNoTracking().Include(x => x.Kalemler).OrderByDescending(x => x.Tarih)
            .ThenByDescending(x => x.Id).Take(3000).ToList();
        // Only final (Kesin) documents linked to an order count toward its invoiced amount.
        var belgeler = Db.Belgeler.AsNoTracking().Where(b => b.SiparisId != null && b.Durum == BelgeDurumu.Kesin)
            .Select(b => new { b.Id, b.SiparisId, b.GenelKurus }).ToList();
        // Non-cancelled movements on any document are loaded once and matched to each order's
        // documents in memory.
        var od = Db.Hareketler.AsNoTracking().Where(h => !h.Iptal && h.BelgeId != null)
            .Select(h => new { h.BelgeId, h.TutarKurus }).ToList();
        return siparisler.Select(s =>
        {
            long tutar = s.Kalemler.Sum(k =>
            {
                long tl0 = Para.Kurus(k.Miktar * Para.Tl(k.BirimFiyatKurus));
                // VAT is added to the net line amount with default (banker's) rounding, e.g. net
                // 1255 kuruş at 18 gives 225.9, rounded to 226, so 1481.
                return tl0 + (long)Math.Round((decimal)(tl0 * k.KdvOran) / 100);
            });
            var bl = belgeler.Where(b => b.SiparisId == s.Id).ToList();
            // Passes the customer name, the order total, the sum of final documents, the payments
            // on those documents, and a per-order count of work orders.
            return new SiparisOzet(s, cari.GetValueOrDefault(s.CariId, "?"), tutar,
                bl.Sum(b => b.GenelKurus), od.Where(h => bl.Any(b => b.Id == h.BelgeId)).Sum(h => h.TutarKurus),
                Db.IsEmirleri.Count(e => e.SiparisId == s.Id));
        }).ToList();
    }

    /// <summary>Sipariş kalemini üretim emrine çevirir.</summary>
    public IsEmri SiparistenIsEmri(int siparisKalemId, int? atolyeId, int? sorumluId)
    {
        O.Yaz("atolye", "atolye.yaz");
        return Db.Islem(() =>
        {
            var k = Bul<SiparisKalem>(siparisKalemId, "Sipariş kalemi");
            // A line item can feed only one work order.
            if (k.IsEmriId != null) throw Hata("Bu kalem için zaten iş emri var.");
            var s = Bul<Siparis>(k.SiparisId, "Sipariş");
            if (s.Durum is SiparisDurumu.Iptal or SiparisDurumu.TeslimEdildi) throw Hata("İptal / teslim edilmiş siparişten iş emri açılamaz.");
            // Dimensions, quantities and unit come from the line; the start date is today and the
            // target is the order's delivery date. The material list starts empty.
            var e = Db.IsEmirleri.Add(new IsEmri
            {
                No = Db.SiradakiNo("IE"), SiparisId = s.Id, CariId = s.CariId, UrunId = k.UrunId,
                Aciklama = k.Aciklama, Uzunluk = k.Uzunluk, Genislik = k.Genislik, Yukseklik = k.Yukseklik,
                Adet = k.Adet, Miktar = k.Miktar, Birim = k.Birim, Baslangic = Bugun, HedefTeslim = s.TeslimTarihi,
                AtolyeId = atolyeId, SorumluPersonelId = sorumluId
            }).Entity;
            // Saving here produces the work order's Id, which the line needs for its link.
            Db.SaveChanges();
            k.IsEmriId = e.Id;
            // Only an Alindi order moves to Uretimde; an order already Hazir stays Hazir even with
            // this new open work order.
            if (s.Durum == SiparisDurumu.Alindi) s.Durum = SiparisDurumu.Uretimde;
            return e;
        });
    }

    // -------------------------------------------------------------- İŞ EMRİ

    public IsEmri IsEmriKaydet(IsEmri g)
    {
        O.Yaz("atolye", "atolye.yaz");
        if (string.IsNullOrWhiteSpace(g.Aciklama) && g.UrunId == null) throw Hata("İş tanımı ya da üretilecek ürün gerekli.");
        if (g.Adet <= 0 || g.Miktar <= 0) throw Hata("Adet / miktar sıfırdan büyük olmalı.");
        // The date order is checked only when both dates are set.
        if (g.HedefTeslim is { } ht && g.Baslangic is { } bs && ht < bs) throw Hata("Hedef teslim başlangıçtan önce olamaz.");
        var istenen = g.Malzemeler.Select(x => new IsEmriMalzeme { Id = x.Id, UrunId = x.UrunId, DepoId = x.DepoId, Gereken = x.Gereken }).ToList();
        return Db.Islem(() =>
        {
            var e = g.Id == 0 ? Db.IsEmirleri.Add(new IsEmri { No = Db.SiradakiNo("IE") }).Entity
                              : Db.IsEmirleri.Include(x => x.Malzemeler).FirstOrDefault(x => x.Id == g.Id)
                                  ?? throw Hata("İş emri bulunamadı.");
            foreach (var yeni in e.Malzemeler.Where(x => x.Id == 0).ToList()) { e.Malzemeler.Remove(yeni); Db.Entry(yeni).State = EntityState.Detached; }
            // Closed work orders are rejected only after loading, since the stored status is
            // needed.
            if (e.Durum is IsEmriDurumu.TeslimEdildi or IsEmriDurumu.Iptal) throw Hata("Kapanmış iş emri değiştirilemez.");
            // Üretim girişi zaten yapılmışsa ürün değiştirilmez.
            if (e.UretimGirisiYapildi && e.UrunId != g.UrunId)
                throw Hata("Üretim girişi yapılmış iş emrinin ürünü değiştirilemez.");
            // Status, number, order link and the completion flag are not changed by this save.
            e.CariId = g.CariId; e.UrunId = g.UrunId; e.GirisDepoId = g.GirisDepoId; e.Aciklama = Temiz(g.Aciklama, 1000);
            e.Uzunluk = g.Uzunluk; e.Genislik = g.Genislik; e.Yukseklik = g.Yukseklik; e.Adet = g.Adet;
            e.Miktar = g.Miktar; e.Birim = Birimler.Normal(g.Birim); e.Baslangic = g.Baslangic;
            e.HedefTeslim = g.HedefTeslim; e.SorumluPersonelId = g.SorumluPersonelId; e.AtolyeId = g.AtolyeId;
            e.GorselYollari = Temiz(g.GorselYollari, 4000);
            // Malzeme: yeni satırlar eklenir, tüketilmemişler silinebilir/güncellenebilir; tüketilmiş satır silinmez.
            foreach (var m in istenen)
            {
                // All incoming material lines are validated, and their product and depot
                // confirmed, before any stored row is touched.
                if (m.Gereken <= 0) throw Hata("Malzeme miktarı sıfırdan büyük olmalı.");
                Bul<Urun>(m.UrunId, "Malzeme"); Bul<StokDepo>(m.DepoId, "Depo");
            }
            foreach (var m in e.Malzemeler.ToList())
            {
                // Matching is by Id, and the m.Id != 0 guard keeps unsaved rows from ever
                // matching.
                var y = istenen.FirstOrDefault(x => x.Id == m.Id && m.Id != 0);
                if (y == null)
                {
                    // A stored row missing from the incoming list is deleted, unless it already
                    // has consumption or scrap.
                    if (m.Tuketilen > 0 || m.Fire > 0) throw Hata("Tüketimi yapılmış malzeme satırı silinemez.");
                    Db.IsEmriMalzemeleri.Remove(m); e.Malzemeler.Remove(m);
                }
                else
                {
                    // Only consumption is compared here; scrap does not limit how far Gereken may
                    // drop.
                    if (y.Gereken < m.Tuketilen) throw Hata("Gereken miktar, tüketilenden az olamaz.");
                    if ((y.UrunId != m.UrunId || y.DepoId != m.DepoId) && (m.Tuketilen > 0 || m.Fire > 0))
                        throw Hata("Tüketimi başlamış satırın malzemesi / deposu değiştirilemez.");
                    // The reservation is capped at the new requirement; e.g. Ayrilan 10 with
                    // Gereken lowered to 6 becomes 6.
                    m.UrunId = y.UrunId; m.DepoId = y.DepoId; m.Gereken = y.Gereken; m.Ayrilan = Math.Min(m.Ayrilan, y.Gereken);
                }
            }
            // New rows start with nothing reserved, consumed or scrapped.
            foreach (var y in istenen.Where(x => x.Id == 0))
                e.Malzemeler.Add(new IsEmriMalzeme { UrunId = y.UrunId, DepoId = y.DepoId, Gereken = y.Gereken });
            return e;
        });
    }

    public void Durum(int isEmriId, IsEmriDurumu d)
    {
        O.Yaz("atolye", "atolye.yaz");
        var e = Db.IsEmirleri.Include(x => x.Malzemeler).FirstOrDefault(x => x.Id == isEmriId) ?? throw Hata("İş emri bulunamadı.");
        if (e.Durum is IsEmriDurumu.TeslimEdildi or IsEmriDurumu.Iptal) throw Hata("Kapanmış iş emrinin durumu değiştirilemez.");
        // A work order with a product reaches Hazir only through UretimiTamamla; one without a
        // product may be set to Hazir here.
        if (d == IsEmriDurumu.Hazir && !e.UretimGirisiYapildi && e.UrunId != null)
            throw Hata("Mamulü stoğa almak için “Üretimi tamamla” kullanın.");
        if (d == IsEmriDurumu.Iptal)
            foreach (var m in e.Malzemeler) m.Ayrilan = m.Tuketilen; // ayrılan stoğu serbest kalsın
        e.Durum = d;
        Db.SaveChanges();
    }

    /// <summary>Bu işi yapmak için hangi malzemenin ne kadarı ayrılmalı, ne eksik var.</summary>
    public List<MalzemeIhtiyac> MalzemeIhtiyaci(int isEmriId)
    {
        O.Gor("atolye", "atolye.gor");
        var e = Db.IsEmirleri.AsNoTracking().Include(x => x.Malzemeler).FirstOrDefault(x => x.Id == isEmriId)
            ?? throw Hata("İş emri bulunamadı.");
        var depolar = Db.Depolar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        return e.Malzemeler.Select(m =>
        {
            // First throws if the material's product no longer exists.
            var u = Db.Urunler.AsNoTracking().First(x => x.Id == m.UrunId);
            decimal mevcut = Stok.Stok(m.UrunId, m.DepoId);
            // Reserved-for-others is the figure from Stok.Ayrilan minus this line's own
            // outstanding reservation. Example: total reserved 30, this line Ayrilan 20 and
            // Tuketilen 5, giving 15 for others; with 100 on hand, usable is 85.
            decimal baskasına = Stok.Ayrilan(m.UrunId, m.DepoId) - Math.Max(0, m.Ayrilan - m.Tuketilen);
            decimal kullanilabilir = mevcut - baskasına;
            // The shortage is what is still needed minus usable stock, never below zero. Example:
            // Gereken 40, Tuketilen 5, so 35 is needed; with usable 85 the shortage is 0, and with
            // usable −3 it is 35.
            decimal gereken = Math.Max(0, m.Gereken - m.Tuketilen);
            return new MalzemeIhtiyac(m, u, depolar.GetValueOrDefault(m.DepoId, "?"), mevcut,
                kullanilabilir, Math.Max(0, gereken - Math.Max(0, kullanilabilir)));
        }).ToList();
    }

    /// <summary>Gerekeni, kullanılabilir stok yettiği kadar bu işe ayırır.</summary>
    public void Ayir(int isEmriId)
    {
        O.Yaz("atolye", "atolye.yaz");
        Db.Islem(() =>
        {
            var e = Db.IsEmirleri.Include(x => x.Malzemeler).FirstOrDefault(x => x.Id == isEmriId)
                ?? throw Hata("İş emri bulunamadı.");
            // Hazir is also blocked here, though Durum and Tuket allow it.
            if (e.Durum is IsEmriDurumu.Hazir or IsEmriDurumu.TeslimEdildi or IsEmriDurumu.Iptal) throw Hata("Bu iş emrine malzeme ayrılamaz.");
            // Needs are computed through MalzemeIhtiyaci, so read permission is also required. Its
            // figures come from an untracked load before any change below.
            var ih = MalzemeIhtiyaci(isEmriId).ToDictionary(x => x.Satir.Id);
            foreach (var m in e.Malzemeler)
            {
                decimal eksik = m.Gereken - m.Tuketilen;
                decimal haklar = Math.Max(0, ih[m.Id].Kullanilabilir) + Math.Max(0, m.Ayrilan - m.Tuketilen);
                // Example: Gereken 40, Tuketilen 5, Ayrilan 20, usable 85. That gives eksik 35 and
                // haklar 85 + 15 = 100, so Ayrilan becomes 5 + 35 = 40.
                m.Ayrilan = m.Tuketilen + Math.Min(eksik, haklar);
            }
            // Any reservation pass, even one that reserves nothing, moves a Bekliyor order to
            // Planlandi.
            if (e.Durum == IsEmriDurumu.Bekliyor) e.Durum = IsEmriDurumu.Planlandi;
        });
    }

    /// <summary>
    /// Malzeme tüketimi ya da fire girişi: miktar stoktan düşülür, malzeme satırına yazılır;
    /// iş Bekliyor / Planlandı ise "Üretimde"ye geçer.
    /// </summary>
    public void Tuket(int malzemeSatirId, decimal miktar, bool fire = false, string aciklama = "")
    {
        O.Yaz("atolye", "atolye.yaz");
        // A non-positive quantity is rejected before anything is loaded.
        if (miktar <= 0) throw Hata("Miktar sıfırdan büyük olmalı.");
        Db.Islem(() =>
        {
            var m = Bul<IsEmriMalzeme>(malzemeSatirId, "Malzeme satırı");
            var e = Bul<IsEmri>(m.IsEmriId, "İş emri");
            if (e.Durum is IsEmriDurumu.TeslimEdildi or IsEmriDurumu.Iptal) throw Hata("Kapanmış iş emrine tüketim girilemez.");
            // Fire dâhil gerekenin yüzde 50 fazlasına kadar kabul; üstü kullanıcının tuşlama hatası.
            if (m.Tuketilen + m.Fire + miktar > m.Gereken * 1.5m) throw Hata("Girilen miktar gerekenin çok üstünde. Malzeme listesini güncelleyin.");
            var urun = Bul<Urun>(m.UrunId, "Malzeme");
            var s = new StokServisi(Db, O);
            // The outflow is valued at the current average cost and numbered from the "FR" or "UT"
            // sequence. The note is trimmed, so it is just the work-order number when the note is
            // empty.
            s.Ekle(fire ? StokHareketTuru.Fire : StokHareketTuru.UretimTuketim, urun, m.DepoId, -miktar,
                Db.SiradakiNo(fire ? "FR" : "UT"), s.OrtalamaMaliyet(urun.Id), $"{e.No} {aciklama}".Trim(), isEmriId: e.Id);
            // Scrap leaves the reservation alone; consumption raises Ayrilan so it never sits
            // below Tuketilen.
            if (fire) m.Fire += miktar; else { m.Tuketilen += miktar; m.Ayrilan = Math.Max(m.Ayrilan, m.Tuketilen); }
            if (e.Durum is IsEmriDurumu.Bekliyor or IsEmriDurumu.Planlandi) e.Durum = IsEmriDurumu.Uretimde;
        });
    }

    /// <summary>
    /// Üretimi tamamlar: istenirse kalan malzeme tüketilir (kalaniTuket), hedef ürüne üretim girişi yapılır
    /// (maliyet = harcanan ÷ üretilen), iş emri Hazır olur. Çift giriş engellenir.
    /// </summary>
    public void UretimiTamamla(int isEmriId, bool kalaniTuket)
    {
        O.Yaz("atolye", "atolye.yaz");
        Db.Islem(() =>
        {
            var e = Db.IsEmirleri.Include(x => x.Malzemeler).FirstOrDefault(x => x.Id == isEmriId)
                ?? throw Hata("İş emri bulunamadı.");
            // The flag is checked before status, so a second completion always fails with this
            // message.
            if (e.UretimGirisiYapildi) throw Hata("Bu iş emrinin üretimi zaten tamamlandı (mamul stoğa ikinci kez girmez).");
            if (e.Durum is IsEmriDurumu.TeslimEdildi or IsEmriDurumu.Iptal) throw Hata("Kapanmış iş emri.");
            var s = new StokServisi(Db, O);
            long harcanan = 0;
            foreach (var m in e.Malzemeler)
            {
                // With kalaniTuket, only what remains of Gereken is posted; a line already at or
                // over Gereken posts nothing.
                decimal kalan = m.Gereken - m.Tuketilen;
                var urun = Bul<Urun>(m.UrunId, "Malzeme");
                if (kalaniTuket && kalan > 0)
                {
                    s.Ekle(StokHareketTuru.UretimTuketim, urun, m.DepoId, -kalan, Db.SiradakiNo("UT"),
                        s.OrtalamaMaliyet(urun.Id), $"{e.No} tamamlama", isEmriId: e.Id);
                    m.Tuketilen += kalan; m.Ayrilan = m.Tuketilen;
                }
                // Each line adds (consumed + scrap) × its average cost, read after any
                // remaining-material posting above.
                harcanan += Para.Kurus((m.Tuketilen + m.Fire) * Para.Tl(s.OrtalamaMaliyet(urun.Id)));
            }
            if (e.UrunId is { } mamulId)
            {
                var mamul = Bul<Urun>(mamulId, "Mamul");
                // The ordered quantity is converted into the product's stock unit before posting.
                decimal stokMiktar = s.StokBirimine(mamul, e.Miktar, e.Birim);
                // The target depot falls back from the work order, to the product's default, to
                // the lowest-Id active depot with no SantiyeId. First throws if none exists.
                int depoId = e.GirisDepoId ?? mamul.VarsayilanDepoId ?? Db.Depolar
                    .Where(d => d.Aktif && d.SantiyeId == null).OrderBy(d => d.Id).Select(d => d.Id).First();
                // Unit cost is total spent divided by quantity, e.g. 12000 kuruş over 8 gives
                // 1500; a zero quantity posts at cost 0.
                s.Ekle(StokHareketTuru.UretimGiris, mamul, depoId, stokMiktar, Db.SiradakiNo("UG"),
                    stokMiktar > 0 ? (long)Math.Round((decimal)harcanan / stokMiktar) : 0, $"{e.No} üretim",
                    isEmriId: e.Id);
            }
            // The flag is set even without a product, so a second call is refused either way.
            e.UretimGirisiYapildi = true;
            e.Durum = IsEmriDurumu.Hazir;
            // The current work order is excluded because its new status is not yet in the
            // database. If every other one is finished, or there are none, an Uretimde order moves
            // to Hazir.
            if (e.SiparisId is { } sid && Db.IsEmirleri.Where(x => x.SiparisId == sid && x.Id != e.Id)
                    .All(x => x.Durum == IsEmriDurumu.Hazir || x.Durum == IsEmriDurumu.TeslimEdildi || x.Durum == IsEmriDurumu.Iptal))
            {
                var siparis = Db.Siparisler.First(x => x.Id == sid);
                if (siparis.Durum == SiparisDurumu.Uretimde) siparis.Durum = SiparisDurumu.Hazir;
            }
        });
    }

    public List<IsEmri> IsEmirleri(bool kapananlarDahil = false)
    {
        O.Gor("atolye", "atolye.gor");
        // Closed orders appear only when asked for. Orders with a target date come first, earliest
        // first (false sorts before true), then by Id.
        return Db.IsEmirleri.AsNoTracking().Include(x => x.Malzemeler)
            .Where(x => kapananlarDahil || (x.Durum != IsEmriDurumu.TeslimEdildi && x.Durum != IsEmriDurumu.Iptal))
            .OrderBy(x => x.HedefTeslim == null).ThenBy(x => x.HedefTeslim).ThenBy(x => x.Id).ToList();
    }
}
