/*
 * Runs purchasing from a quotation request to a supplier return, with every money value held as a
 * long count of kuruş. Lines typed by hand and lines copied from purchase requests form a
 * quotation request, and suppliers then post price offers against its lines. Karsilastir builds
 * the price grid, and TekliftenSiparis turns its cheapest marks into orders and closes the
 * request. Every order, direct or from quotations, goes through Ac, which takes its opening status
 * from the approval limit kept in the settings. SiparisKarar, TeslimAl, Iade and KalaniKapat then
 * move the order status and the received and returned quantities forward, and TeslimAl and Iade
 * record documents through MuhasebeServisi.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// İhtiyaçtan ödemeye satın alma: teklif isteği → tedarikçi teklifleri → karşılaştırma → sipariş
/// (onay limitli) → kısmi / tam teslim (alış belgesi + stok) → iade. Fiyatlar KDV hariç kuruş.
/// </summary>
public sealed class SatinAlmaTamServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Statuses that count as open; Siparisler lists only these unless tumu is set, so completed,
    /// rejected and cancelled orders are hidden by default.
    /// </summary>
    private static readonly SatinAlmaSiparisDurumu[] Acik =
        { SatinAlmaSiparisDurumu.OnayBekliyor, SatinAlmaSiparisDurumu.Onaylandi, SatinAlmaSiparisDurumu.KismenTeslim };

    /// <summary>
    /// Any status not matched above, Iptal included, falls to the default and shows as "İptal".
    /// </summary>
    public static string DurumAd(SatinAlmaSiparisDurumu d) => d switch
    {
        SatinAlmaSiparisDurumu.OnayBekliyor => "Onay bekliyor",
        SatinAlmaSiparisDurumu.Onaylandi => "Onaylandı",
        SatinAlmaSiparisDurumu.KismenTeslim => "Kısmen teslim",
        SatinAlmaSiparisDurumu.Tamamlandi => "Tamamlandı",
        SatinAlmaSiparisDurumu.Reddedildi => "Reddedildi",
        _ => "İptal",
    };

    /// <summary>
    /// Line amount in kuruş: quantity times unit price, rounded half away from zero. Example: 2.5 ×
    /// 333 = 832.5, stored as 833.
    /// </summary>
    private static long Tutar(decimal miktar, long birimFiyat) => (long)Math.Round(miktar * birimFiyat, MidpointRounding.AwayFromZero);

    // ---------- onay limitleri ----------

    /// <summary>(onay gereken tutar, yalnız yöneticinin onaylayacağı tutar); 0 = limit yok.</summary>
    public (long Onay, long Yonetici) Limitler()
        => (long.TryParse(Db.AyarAl("satinalma_onay_limit"), out var a) ? a : 0,
            long.TryParse(Db.AyarAl("satinalma_yonetici_limit"), out var y) ? y : 0);

    /// <summary>
    /// Zero for either limit means no limit. A nonzero manager limit may not be below the approval
    /// limit: onay 100000 with yonetici 50000 is rejected, but with yonetici 0 it is accepted.
    /// </summary>
    public void LimitYaz(long onay, long yonetici)
    {
        O.GenelYaz("ayar.yonet");
        if (onay < 0 || yonetici < 0) throw Hata("Limit eksi olamaz.");
        if (yonetici > 0 && yonetici < onay) throw Hata("Yönetici limiti onay limitinden küçük olamaz.");
        // Both settings are written only after both checks pass, so an invalid pair changes
        // neither stored value.
        Db.AyarYaz("satinalma_onay_limit", onay.ToString());
        Db.AyarYaz("satinalma_yonetici_limit", yonetici.ToString());
    }

    // ---------- teklif isteği ----------

    public List<TeklifIstegi> Istekler(bool kapananlar = false)
    {
        O.Gor("stok", "stok.gor");
        // With kapananlar false only open requests are returned; newest first and capped at 1000
        // rows, so older ones drop off a long list.
        return Db.TeklifIstekleri.AsNoTracking().Where(x => kapananlar || x.Durum == TeklifIstegiDurumu.Acik)
            .OrderByDescending(x => x.Id).Take(1000).ToList();
    }

    public List<TeklifIstegiKalem> IstekKalemleri(int istekId)
    {
        O.Gor("stok", "stok.gor");
        return Db.TeklifIstegiKalemleri.AsNoTracking().Where(x => x.IstekId == istekId).OrderBy(x => x.Id).ToList();
    }

    /// <summary>Teklif isteği açar: serbest kalemler + seçilen satın alma taleplerinin ürünleri.</summary>
    public TeklifIstegi IstekAc(string baslik, DateOnly? sonTarih, List<TeklifIstegiKalem> kalemler, IEnumerable<int> talepIdler)
    {
        O.Yaz("stok", "stok.yaz");
        baslik = Temiz(baslik, 200);
        if (baslik.Length == 0) throw Hata("Başlık yazın.");
        // A deadline of today is allowed; only earlier dates fail, and null means no deadline.
        if (sonTarih is { } st && st < Bugun) throw Hata("Son tarih geçmişte olamaz.");
        // Caller lines are copied into new objects. A null or empty result from Birimler.Normal
        // makes the unit "adet".
        var satirlar = kalemler.Select(k => new TeklifIstegiKalem
        {
            Aciklama = Temiz(k.Aciklama, 300), Miktar = k.Miktar, Birim = Birimler.Normal(k.Birim) is { Length: > 0 } b ? b : "adet"
        }).ToList();
        // Distinct keeps the same purchase request from adding two lines; each copied line takes
        // its quantity from the request and its description and unit from the product.
        foreach (var id in talepIdler.Distinct())
        {
            var t = Bul<SatinAlmaTalebi>(id, "Talep");
            var u = Bul<Urun>(t.UrunId, "Ürün");
            satirlar.Add(new TeklifIstegiKalem { UrunId = u.Id, TalepId = t.Id, Aciklama = u.Ad, Miktar = t.Miktar, Birim = u.Birim });
        }
        // The checks run on the combined list, so a request built only from purchase requests
        // passes, while one zero-quantity line rejects the whole call.
        if (satirlar.Count == 0) throw Hata("En az bir kalem ekleyin.");
        if (satirlar.Any(x => x.Aciklama == "" || x.Miktar <= 0)) throw Hata("Her kalemin açıklaması ve sıfırdan büyük miktarı olmalı.");
        return Db.Islem(() =>
        {
            // Saved before the lines are added, so the header has its Id to put into each line's
            // IstekId.
            var i = Db.TeklifIstekleri.Add(new TeklifIstegi { No = Db.SiradakiNo("TI"), Baslik = baslik, Tarih = Bugun, SonTarih = sonTarih }).Entity;
            Db.SaveChanges();
            foreach (var k in satirlar) { k.IstekId = i.Id; Db.TeklifIstegiKalemleri.Add(k); }
            return i;
        });
    }

    /// <summary>Tedarikçi teklifini kaydeder; aynı tedarikçinin önceki teklifi yenisiyle değişir.
    /// <paramref name="fiyatlar"/>: istek kalemi → birim fiyat (yoksa o kaleme teklif yok).</summary>
    public TedarikciTeklifi TeklifGir(int istekId, int cariId, Dictionary<int, long> fiyatlar, int kdvOran,
        int? teslimGun, int? vadeGun, DateOnly? gecerlilik, string not)
    {
        O.Yaz("stok", "stok.yaz");
        var istek = Bul<TeklifIstegi>(istekId, "Teklif isteği");
        if (istek.Durum != TeklifIstegiDurumu.Acik) throw Hata("Kapanmış teklif isteğine teklif girilemez.");
        Bul<Cari>(cariId, "Tedarikçi");
        if (kdvOran is < 0 or > 100) throw Hata("KDV oranı 0–100 olmalı.");
        // Both values are nullable; a null compares as false, so missing day counts pass.
        if (teslimGun < 0 || vadeGun < 0) throw Hata("Gün sayısı eksi olamaz.");
        var kalemIdler = Db.TeklifIstegiKalemleri.AsNoTracking().Where(x => x.IstekId == istekId).Select(x => x.Id).ToHashSet();
        var gecerli = fiyatlar.Where(x => x.Value > 0 && kalemIdler.Contains(x.Key)).ToList();
        if (gecerli.Count == 0) throw Hata("En az bir kaleme fiyat yazın.");
        return Db.Islem(() =>
        {
            // Reuses this supplier's offer on the same request if one exists; the header fields
            // are overwritten either way.
            var t = Db.TedarikciTeklifleri.FirstOrDefault(x => x.IstekId == istekId && x.CariId == cariId)
                    ?? Db.TedarikciTeklifleri.Add(new TedarikciTeklifi { IstekId = istekId, CariId = cariId }).Entity;
            t.Tarih = Bugun; t.KdvOran = kdvOran; t.TeslimGun = teslimGun; t.VadeGun = vadeGun;
            t.Gecerlilik = gecerlilik; t.Not = Temiz(not, 500);
            // Saved first so a new offer has an Id. Its old price lines are then removed, so the
            // new set replaces the earlier one rather than merging with it.
            Db.SaveChanges();
            Db.TedarikciTeklifKalemleri.RemoveRange(Db.TedarikciTeklifKalemleri.Where(x => x.TeklifId == t.Id));
            foreach (var (kalemId, fiyat) in gecerli)
                Db.TedarikciTeklifKalemleri.Add(new TedarikciTeklifKalem { TeklifId = t.Id, IstekKalemId = kalemId, BirimFiyatKurus = fiyat });
            return t;
        });
    }

    /// <summary>Kalem × teklif fiyat tablosu; her kalemin en ucuz hücresi işaretlenir.</summary>
    public Karsilastirma Karsilastir(int istekId)
    {
        O.Gor("stok", "stok.gor");
        var istek = Db.TeklifIstekleri.AsNoTracking().FirstOrDefault(x => x.Id == istekId) ?? throw Hata("Teklif isteği bulunamadı.");
        var kalemler = IstekKalemleri(istekId);
        var teklifler = Db.TedarikciTeklifleri.AsNoTracking().Where(x => x.IstekId == istekId).OrderBy(x => x.Id).ToList();
        var tid = teklifler.Select(x => x.Id).ToList();
        // Prices are keyed by (offer, request line), so each grid cell needs one lookup.
        var fiyat = Db.TedarikciTeklifKalemleri.AsNoTracking().Where(x => tid.Contains(x.TeklifId)).ToList()
            .ToDictionary(x => (x.TeklifId, x.IstekKalemId), x => x.BirimFiyatKurus);
        // Loads every customer name to label the offers; an id with no name shows as "?".
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var satirlar = kalemler.Select(k =>
        {
            // One price per offer, in offer order, with null where that offer skipped the line.
            // Min ignores nulls and gives null when no offer priced the line.
            var fiyatli = teklifler.Select(t => fiyat.TryGetValue((t.Id, k.Id), out var f) ? f : (long?)null).ToList();
            var enAz = fiyatli.Min();
            // A cell is marked cheapest when its price equals the minimum, so a tie marks several
            // cells; TekliftenSiparis then takes the first, which is the offer with the lowest Id.
            return new KarsilastirmaSatir(k.Id, k.Aciklama, k.Miktar, k.Birim,
                teklifler.Select((t, i) => new KarsilastirmaHucre(t.Id, t.CariId, fiyatli[i],
                    fiyatli[i] is { } f ? Tutar(k.Miktar, f) : null, fiyatli[i] is not null && fiyatli[i] == enAz)).ToList(),
                SonAlis(k.UrunId));
        }).ToList();
        // For each offer: the supplier name, the total of its priced line amounts and the number
        // of lines it left unpriced, so a low total that covers fewer lines can be seen.
        return new Karsilastirma(istek,
            teklifler.Select(t => (t, cari.GetValueOrDefault(t.CariId, "?"),
                satirlar.Sum(s => s.Hucreler.First(h => h.TeklifId == t.Id).TutarKurus ?? 0),
                satirlar.Count(s => s.Hucreler.First(h => h.TeklifId == t.Id).BirimFiyatKurus is null))).ToList(),
            satirlar);
    }

    /// <summary>Ürünün son kesin alış belgesindeki birim fiyatı.</summary>
    private long? SonAlis(int? urunId)
    {
        // Free-text lines have no product and so no last price.
        if (urunId is not int u) return null;
        // Newest final purchase document holding the product, by date and then by document Id;
        // null when there is none.
        return Db.BelgeKalemleri.AsNoTracking().Where(k => k.UrunId == u)
            .Join(Db.Belgeler.AsNoTracking().Where(b => b.Tur == BelgeTuru.Alis && b.Durum == BelgeDurumu.Kesin),
                k => k.BelgeId, b => b.Id, (k, b) => new { b.Tarih, b.Id, k.BirimFiyatKurus })
            .OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).Select(x => (long?)x.BirimFiyatKurus).FirstOrDefault();
    }

    /// <summary>Her kalemi en ucuz teklife verir; tedarikçi başına bir sipariş açılır, istek kapanır.</summary>
    public List<SatinAlmaSiparisi> TekliftenSiparis(int istekId)
    {
        O.Yaz("stok", "stok.yaz");
        // Reusing Karsilastir makes the orders follow the same cheapest marks that the comparison
        // shows.
        var k = Karsilastir(istekId);
        if (k.Istek.Durum != TeklifIstegiDurumu.Acik) throw Hata("Teklif isteği açık değil.");
        var kalemler = IstekKalemleri(istekId).ToDictionary(x => x.Id);
        // Lines that no offer priced have no cheapest cell and go into no order; the call fails
        // only when no line has a price.
        var secim = k.Satirlar.Select(s => (Satir: s, Hucre: s.Hucreler.FirstOrDefault(h => h.EnUcuz)))
            .Where(x => x.Hucre is not null).ToList();
        if (secim.Count == 0) throw Hata("Fiyatı olan teklif yok.");
        return Db.Islem(() =>
        {
            var acilan = new List<SatinAlmaSiparisi>();
            // One order per offer that won at least one line, using that offer's VAT rate,
            // delivery days and payment term.
            foreach (var g in secim.GroupBy(x => x.Hucre!.TeklifId))
            {
                var teklif = k.Teklifler.First(x => x.T.Id == g.Key).T;
                var satirlar = g.Select(x =>
                {
                    var ik = kalemler[x.Satir.IstekKalemId];
                    // Warehouse comes from the linked purchase request first, then from the
                    // product's default warehouse, otherwise null.
                    int? depo = ik.TalepId is int tid ? Db.SatinAlmaTalepleri.Where(t => t.Id == tid).Select(t => t.DepoId).FirstOrDefault() : null;
                    depo ??= ik.UrunId is int uid ? Db.Urunler.Where(u => u.Id == uid).Select(u => u.VarsayilanDepoId).FirstOrDefault() : null;
                    return new SatinAlmaSiparisKalem
                    {
                        UrunId = ik.UrunId, TalepId = ik.TalepId, Aciklama = ik.Aciklama, Miktar = ik.Miktar, Birim = ik.Birim,
                        BirimFiyatKurus = x.Hucre!.BirimFiyatKurus!.Value, KdvOran = teklif.KdvOran, DepoId = depo
                    };
                }).ToList();
                // Ac runs its checks and approval status for each order on its own, so one order
                // can wait for approval while another opens approved.
                var s = Ac(teklif.CariId, satirlar, teklif.TeslimGun is int tg ? Bugun.AddDays(tg) : null, teklif.VadeGun, istekId);
                acilan.Add(s);
                // Bağlı onaylı talepler siparişe geçer.
                foreach (var tid in satirlar.Where(x => x.TalepId != null).Select(x => x.TalepId!.Value))
                    if (Db.SatinAlmaTalepleri.Find(tid) is { Durum: TalepDurumu.Onaylandi } t) t.Durum = TalepDurumu.SiparisVerildi;
            }
            // The request closes even when some of its lines got no price.
            Bul<TeklifIstegi>(istekId, "Teklif isteği").Durum = TeklifIstegiDurumu.Kapandi;
            return acilan;
        });
    }

    // ---------- sipariş ----------

    public List<SatinAlmaSiparisi> Siparisler(bool tumu = false)
    {
        O.Gor("stok", "stok.gor");
        // By default only open orders are returned; newest first, capped at 2000.
        return Db.SatinAlmaSiparisleri.AsNoTracking().Where(x => tumu || Acik.Contains(x.Durum))
            .OrderByDescending(x => x.Id).Take(2000).ToList();
    }

    public List<SatinAlmaSiparisKalem> SiparisKalemleri(int siparisId)
    {
        O.Gor("stok", "stok.gor");
        return Db.SatinAlmaSiparisKalemleri.AsNoTracking().Where(x => x.SiparisId == siparisId).OrderBy(x => x.Id).ToList();
    }

    public List<SatinAlmaTeslim> Teslimler(int siparisId)
    {
        O.Gor("stok", "stok.gor");
        // Ordered by time and then Id, so deliveries and returns appear in the order they were
        // recorded.
        return Db.SatinAlmaTeslimleri.AsNoTracking().Where(x => x.SiparisId == siparisId).OrderBy(x => x.Zaman).ThenBy(x => x.Id).ToList();
    }

    /// <summary>Doğrudan sipariş. Tutar onay limitindeyse "Onay bekliyor", altındaysa onaylı açılır.</summary>
    public SatinAlmaSiparisi SiparisAc(int cariId, List<SatinAlmaSiparisKalem> kalemler, DateOnly? beklenenTeslim, int? vadeGun)
    {
        O.Yaz("stok", "stok.yaz");
        // A direct order has no quotation request, so istekId is null.
        return Db.Islem(() => Ac(cariId, kalemler, beklenenTeslim, vadeGun, null));
    }

    /// <summary>
    /// Both callers run this inside Db.Islem. It checks and rewrites the given lines in place,
    /// computes the net total, sets the status, then saves the header and the lines.
    /// </summary>
    private SatinAlmaSiparisi Ac(int cariId, List<SatinAlmaSiparisKalem> kalemler, DateOnly? beklenen, int? vadeGun, int? istekId)
    {
        Bul<Cari>(cariId, "Tedarikçi");
        if (kalemler.Count == 0) throw Hata("En az bir kalem ekleyin.");
        // A null term passes this check.
        if (vadeGun < 0) throw Hata("Vade eksi olamaz.");
        if (beklenen is { } b && b < Bugun) throw Hata("Beklenen teslim geçmişte olamaz.");
        foreach (var k in kalemler)
        {
            // The caller's line objects are changed in place and become the saved rows.
            k.Aciklama = Temiz(k.Aciklama, 300);
            k.Birim = Birimler.Normal(k.Birim) is { Length: > 0 } bb ? bb : "adet";
            if (k.Aciklama == "") throw Hata("Kalem açıklaması ya da ürün gerekli.");
            if (k.Miktar <= 0) throw Hata("Miktar sıfırdan büyük olmalı.");
            if (k.BirimFiyatKurus < 0) throw Hata("Fiyat eksi olamaz.");
            if (k.KdvOran is < 0 or > 100) throw Hata("KDV oranı 0–100 olmalı.");
            if (k.UrunId is { } u) Bul<Urun>(u, "Ürün");
            if (k.DepoId is { } d) Bul<StokDepo>(d, "Depo");
        }
        // Net total from rounded line amounts. Example: 3 × 1000 and 1.5 × 333 give 3000 + 500 =
        // 3500.
        var matrah = kalemler.Sum(k => Tutar(k.Miktar, k.BirimFiyatKurus));
        var (onay, _) = Limitler();
        // An order waits for approval when a limit is set and the total reaches it. With a limit
        // of 100000, a total of 100000 waits and 99999 opens approved; a limit of 0 never waits.
        // The manager limit is checked only in SiparisKarar.
        var s = Db.SatinAlmaSiparisleri.Add(new SatinAlmaSiparisi
        {
            No = Db.SiradakiNo("SA"), CariId = cariId, Tarih = Bugun, BeklenenTeslim = beklenen, VadeGun = vadeGun,
            MatrahKurus = matrah, TeklifIstegiId = istekId, Olusturan = O.Kullanici.AdSoyad,
            Durum = onay > 0 && matrah >= onay ? SatinAlmaSiparisDurumu.OnayBekliyor : SatinAlmaSiparisDurumu.Onaylandi,
        }).Entity;
        Db.SaveChanges();
        foreach (var k in kalemler)
        {
            // Id is reset to 0 so every line is inserted as new; received and returned amounts
            // start at zero.
            k.Id = 0; k.SiparisId = s.Id; k.TeslimAlinan = 0; k.Iade = 0;
            Db.SatinAlmaSiparisKalemleri.Add(k);
        }
        Db.SaveChanges();
        return s;
    }

    /// <summary>Onay / ret. Açan kişi kendi siparişine karar veremez (çok kullanıcılı firmada);
    /// yönetici limitindeki siparişe yalnız yönetici karar verir.</summary>
    public void SiparisKarar(int siparisId, bool onay, string neden = "")
    {
        O.Yaz("stok", "stok.yaz");
        var s = Bul<SatinAlmaSiparisi>(siparisId, "Sipariş");
        if (s.Durum != SatinAlmaSiparisDurumu.OnayBekliyor) throw Hata("Sipariş onay beklemiyor.");
        // The self-decision block applies only when more than one user is active, so a single-user
        // firm can decide its own orders. The creator is matched by full name.
        if (s.Olusturan == O.Kullanici.AdSoyad && Db.Kullanicilar.Count(k => k.Aktif) > 1)
            throw Hata("Kendi açtığınız siparişe onay veremezsiniz; başka bir yetkili karar vermeli.");
        var (_, yonetici) = Limitler();
        // At or above a nonzero manager limit, approving or rejecting needs O.Var("ayar.yonet") to
        // be true.
        if (yonetici > 0 && s.MatrahKurus >= yonetici && !O.Var("ayar.yonet"))
            throw Hata($"{Para.Yaz(yonetici)} ve üzeri siparişi yalnız yönetici onaylayabilir.");
        s.Durum = onay ? SatinAlmaSiparisDurumu.Onaylandi : SatinAlmaSiparisDurumu.Reddedildi;
        s.Onaylayan = O.Kullanici.AdSoyad;
        // Onaylayan is set for both outcomes, but only a rejection adds its reason to the note.
        if (!onay) NotEkle(s, "Ret: " + neden);
        Db.SaveChanges();
    }

    public void SiparisIptal(int siparisId, string neden)
    {
        O.Yaz("stok", "stok.yaz");
        var s = Bul<SatinAlmaSiparisi>(siparisId, "Sipariş");
        // Only orders with no delivery yet can be cancelled.
        if (s.Durum is not (SatinAlmaSiparisDurumu.OnayBekliyor or SatinAlmaSiparisDurumu.Onaylandi))
            throw Hata("Teslimi başlamış ya da kapanmış sipariş iptal edilemez.");
        if (Temiz(neden, 300).Length < 3) throw Hata("İptal nedenini yazın.");
        s.Durum = SatinAlmaSiparisDurumu.Iptal;
        NotEkle(s, "İptal: " + neden);
        Db.SaveChanges();
    }

    /// <summary>Kısmen teslim siparişin gelmeyecek kalanını kapatır.</summary>
    public void KalaniKapat(int siparisId, string neden)
    {
        O.Yaz("stok", "stok.yaz");
        var s = Bul<SatinAlmaSiparisi>(siparisId, "Sipariş");
        // The order becomes Tamamlandi while its lines stay partly received; received quantities
        // are not changed.
        if (s.Durum != SatinAlmaSiparisDurumu.KismenTeslim) throw Hata("Yalnız kısmen teslim alınmış sipariş kapatılır.");
        if (Temiz(neden, 300).Length < 3) throw Hata("Nedeni yazın.");
        s.Durum = SatinAlmaSiparisDurumu.Tamamlandi;
        NotEkle(s, "Kalan kapatıldı: " + neden);
        Db.SaveChanges();
    }

    /// <summary>
    /// Appends after a line break; Trim drops the leading break when the order had no note yet.
    /// </summary>
    private void NotEkle(SatinAlmaSiparisi s, string not) => s.Not = Temiz((s.Not + "\n" + Temiz(not, 300)).Trim(), 1000);

    /// <summary>Teslim alır: alınan miktarlarla alış belgesi kesilir (stoklu kalemler stoğa girer).
    /// <paramref name="miktarlar"/>: sipariş kalemi → bu teslimde alınan miktar.</summary>
    public Belge TeslimAl(int siparisId, Dictionary<int, decimal> miktarlar, DateOnly tarih, string faturaNo)
    {
        O.Yaz("stok", "stok.yaz");
        return Db.Islem(() =>
        {
            var s = Bul<SatinAlmaSiparisi>(siparisId, "Sipariş");
            if (s.Durum is not (SatinAlmaSiparisDurumu.Onaylandi or SatinAlmaSiparisDurumu.KismenTeslim))
                throw Hata("Yalnız onaylı siparişin teslimi alınır.");
            var kalemler = Db.SatinAlmaSiparisKalemleri.Where(x => x.SiparisId == s.Id).ToList();
            // Keys for other orders' lines and quantities of zero or less are ignored. The indexer
            // finds the key because GetValueOrDefault already did.
            var alinan = kalemler.Where(k => miktarlar.GetValueOrDefault(k.Id) > 0).Select(k => (K: k, M: miktarlar[k.Id])).ToList();
            if (alinan.Count == 0) throw Hata("Teslim alınan miktarı yazın.");
            // Each line may take at most what remains: 10 ordered and 7 already received allows 3
            // now.
            if (alinan.Any(x => x.M > x.K.Miktar - x.K.TeslimAlinan)) throw Hata("Kalan miktardan fazlası teslim alınamaz.");
            // The purchase document uses this delivery's quantities with the order's prices and
            // VAT; its due date is the delivery date plus the order's term.
            var belge = new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
            {
                Tur = BelgeTuru.Alis, CariId = s.CariId, Tarih = tarih, Vade = s.VadeGun is int v ? tarih.AddDays(v) : null,
                BelgeNo = Temiz(faturaNo, 40), Aciklama = s.No + " satın alma siparişi teslimi",
                Kalemler = alinan.Select(x => new BelgeKalem
                {
                    Aciklama = x.K.Aciklama, Miktar = x.M, Birim = x.K.Birim, BirimFiyatKurus = x.K.BirimFiyatKurus,
                    KdvOran = x.K.KdvOran, UrunId = x.K.UrunId, DepoId = x.K.DepoId
                }).ToList()
            });
            foreach (var (k, m) in alinan)
            {
                k.TeslimAlinan += m;
                // Talebin tamamı geldiyse talep teslim alındı olur.
                if (k.TeslimAlinan >= k.Miktar && k.TalepId is int tid
                    && Db.SatinAlmaTalepleri.Find(tid) is { Durum: TalepDurumu.SiparisVerildi } t)
                { t.Durum = TalepDurumu.TeslimAlindi; t.BelgeId = belge.Id; }
            }
            // Status is worked out again across all lines: Tamamlandi only when every line is
            // fully received, otherwise KismenTeslim.
            s.Durum = kalemler.All(k => k.TeslimAlinan >= k.Miktar) ? SatinAlmaSiparisDurumu.Tamamlandi : SatinAlmaSiparisDurumu.KismenTeslim;
            Db.SatinAlmaTeslimleri.Add(new SatinAlmaTeslim
            {
                SiparisId = s.Id, Zaman = Simdi, Tarih = tarih, BelgeId = belge.Id, Yapan = O.Kullanici.AdSoyad,
                Ozet = belge.No + ": " + string.Join(", ", alinan.Select(x => $"{x.K.Aciklama} {Miktar.Yaz(x.M)} {x.K.Birim}"))
            });
            return belge;
        });
    }

    /// <summary>Teslim alınmış malın tedarikçiye iadesi: stoktan çıkar, tedarikçiye gelir (ters) belgesi kesilir.</summary>
    public Belge Iade(int siparisId, int kalemId, decimal miktar, string neden, DateOnly tarih)
    {
        O.Yaz("stok", "stok.yaz");
        neden = Temiz(neden, 300);
        // Reason and quantity are checked before the order is loaded.
        if (neden.Length < 3) throw Hata("İade nedenini yazın.");
        if (miktar <= 0) throw Hata("Miktar sıfırdan büyük olmalı.");
        return Db.Islem(() =>
        {
            var s = Bul<SatinAlmaSiparisi>(siparisId, "Sipariş");
            var k = Db.SatinAlmaSiparisKalemleri.FirstOrDefault(x => x.Id == kalemId && x.SiparisId == s.Id) ?? throw Hata("Kalem bulunamadı.");
            // What can be returned is received minus earlier returns: 10 received and 4 returned
            // allows 6.
            if (miktar > k.TeslimAlinan - k.Iade) throw Hata("İade miktarı teslim alınandan (önceki iadeler düşülünce) fazla.");
            // The return is booked as a Gelir document with one line at the order's price and VAT.
            var belge = new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
            {
                Tur = BelgeTuru.Gelir, CariId = s.CariId, Tarih = tarih, Aciklama = s.No + " tedarikçiye iade: " + neden,
                Kalemler = [new BelgeKalem { Aciklama = "Alış iadesi: " + k.Aciklama, Miktar = miktar, Birim = k.Birim,
                    BirimFiyatKurus = k.BirimFiyatKurus, KdvOran = k.KdvOran }]
            });
            // Only product lines move stock. The negative amount is converted to the product's
            // stock unit, valued at average cost, and booked in the line's warehouse or the
            // product default, timed at noon on the return date.
            if (k.UrunId is int uid)
            {
                var st = new StokServisi(Db, O);
                var u = Bul<Urun>(uid, "Ürün");
                st.Ekle(StokHareketTuru.Iade, u, k.DepoId ?? st.VarsayilanDepo(u), -st.StokBirimine(u, miktar, k.Birim),
                    Db.SiradakiNo("SC"), st.OrtalamaMaliyet(u.Id), s.No + " tedarikçiye iade", belgeId: belge.Id,
                    zaman: tarih.ToDateTime(new TimeOnly(12, 0)));
            }
            // Iade grows only after the document, and any stock movement, has been created.
            k.Iade += miktar;
            Db.SatinAlmaTeslimleri.Add(new SatinAlmaTeslim
            {
                SiparisId = s.Id, Zaman = Simdi, Tarih = tarih, Iade = true, BelgeId = belge.Id, Yapan = O.Kullanici.AdSoyad,
                Ozet = $"{belge.No}: {k.Aciklama} {Miktar.Yaz(miktar)} {k.Birim} · {neden}"
            });
            return belge;
        });
    }

    /// <summary>Tedarikçi başına: sipariş sayısı, zamanında teslim %, iade % (tutar), alınan tutar.</summary>
    public List<(string tedarikci, int siparis, decimal zamanindaOran, decimal iadeOran, long tutar)> TedarikciPerformansi()
    {
        O.Gor("stok", "stok.gor");
        // Cancelled and rejected orders are left out of every figure.
        var siparisler = Db.SatinAlmaSiparisleri.AsNoTracking()
            .Where(x => x.Durum != SatinAlmaSiparisDurumu.Iptal && x.Durum != SatinAlmaSiparisDurumu.Reddedildi).ToList();
        var ids = siparisler.Select(x => x.Id).ToList();
        var kalemler = Db.SatinAlmaSiparisKalemleri.AsNoTracking().Where(x => ids.Contains(x.SiparisId)).ToList();
        // Return records are left out, so the on-time test uses deliveries only.
        var teslimler = Db.SatinAlmaTeslimleri.AsNoTracking().Where(x => ids.Contains(x.SiparisId) && !x.Iade).ToList();
        var cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        return siparisler.GroupBy(x => x.CariId).Select(g =>
        {
            var sid = g.Select(x => x.Id).ToHashSet();
            var kl = kalemler.Where(x => sid.Contains(x.SiparisId)).ToList();
            // Both amounts use received and returned quantities at order prices, so quantities
            // never received count nowhere.
            long alinan = kl.Sum(x => Tutar(x.TeslimAlinan, x.BirimFiyatKurus));
            long iade = kl.Sum(x => Tutar(x.Iade, x.BirimFiyatKurus));
            // Zamanında: beklenen tarihi olan ve teslimi yapılmış siparişlerde son teslim belgesinin tarihi.
            var olculen = g.Where(x => x.BeklenenTeslim != null && teslimler.Any(t => t.SiparisId == x.Id)).ToList();
            // An order is on time when its latest delivery date is on or before its expected date.
            var zamaninda = olculen.Count(x => teslimler.Where(t => t.SiparisId == x.Id).Max(t => t.Tarih) <= x.BeklenenTeslim);
            // Percentages have one decimal and are 0 when nothing can be measured. Example: 3 of 4
            // measured orders on time gives 75.0, and 1500 returned against 20000 received gives
            // 7.5. Suppliers are sorted by received amount, largest first.
            return (cari.GetValueOrDefault(g.Key, "?"), g.Count(),
                olculen.Count == 0 ? 0m : Math.Round(zamaninda * 100m / olculen.Count, 1),
                alinan == 0 ? 0m : Math.Round(iade * 100m / alinan, 1), alinan);
        }).OrderByDescending(x => x.Item5).ToList();
    }
}
