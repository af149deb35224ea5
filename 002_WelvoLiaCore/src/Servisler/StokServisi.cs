using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Stok. Hareket yazısının TEK kapısı budur. Buradan geçmeyen ekleme,
/// silme, liste fiyatı kopyalanmaz: her hareketin bir <b>birim maliyeti</b> vardır ve
/// ortalama maliyet hareketlerden hesaplanır.
///
/// Miktar her zaman ürünün <b>stok birimine</b> çevrilip yazılır — Ürün.Birim altında
/// tutulan stok ile hareketler asla farklı birimlerde olamaz.
/// </summary>
public sealed class StokServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    public static string TurAd(StokHareketTuru t) => t switch
    {
        StokHareketTuru.Acilis => "Açılış",
        StokHareketTuru.SatinAlmaGiris => "Satın alma girişi",
        StokHareketTuru.UretimGiris => "Üretimden giriş",
        StokHareketTuru.SatisCikis => "Satış çıkışı",
        StokHareketTuru.UretimTuketim => "Üretimde tüketim",
        StokHareketTuru.Transfer => "Depolar arası transfer",
        StokHareketTuru.SayimDuzeltme => "Sayım düzeltmesi",
        StokHareketTuru.Iade => "İade",
        StokHareketTuru.Fire => "Fire",
        StokHareketTuru.SantiyeTuketim => "Şantiyede tüketim",
        _ => "Ters kayıt (düzeltme)",
    };

    public static string TurAd(UrunTuru t) => t switch
    {
        UrunTuru.HamMadde => "Ham madde",
        UrunTuru.YariMamul => "Yarı mamul",
        UrunTuru.Mamul => "Mamul",
        UrunTuru.TicariUrun => "Ticari ürün",
        UrunTuru.SarfMalzemesi => "Sarf malzemesi",
        _ => "Satışa hazır ürün",
    };

    // ---------- tanimlar ----------

    public Urun UrunKaydet(Urun u)
    {
        O.Yaz("stok", "stok.yaz");
        if (string.IsNullOrWhiteSpace(u.Ad)) throw Hata("Ürün adını yazın.");
        var birim = Birimler.Normal(u.Birim);
        if (birim.Length == 0) throw Hata("Stok birimini seçin.");

        var k = u.Id == 0 ? Db.Urunler.Add(new Urun()).Entity : Bul<Urun>(u.Id, "Ürün");
        var kod = Temiz(u.Kod, 40);
        // An empty code keeps the existing code, and a new product takes the next "UR" sequence
        // number.
        if (kod.Length == 0) kod = k.Kod.Length > 0 ? k.Kod : Db.SiradakiNo("UR");
        if (Db.Urunler.Any(x => x.Kod == kod && x.Id != k.Id))
            throw Hata("Bu ürün kodu başka bir üründe kullanılıyor.");

        // Changing the stock unit is allowed only while the product has no movements, because
        // stored quantities are in the old unit.
        if (k.Id != 0 && k.Birim != birim)
        {
            // hareketi olan ürünün stok birimi değiştirilemez (miktarlar bozulur)
            if (Db.StokHareketleri.Any(h => h.UrunId == k.Id))
                throw Hata("Hareketi olan ürünün stok birimi değiştirilemez (miktarlar bozulur). Dönüşüm katsayısı tanımlayın.");
        }
        if (u.MinStok < 0) throw Hata("Minimum stok eksi olamaz.");

        k.Kod = kod; k.Ad = Temiz(u.Ad, 200); k.Tur = u.Tur; k.Kategori = Temiz(u.Kategori, 80);
        k.Barkod = Temiz(u.Barkod, 64); k.Aciklama = Temiz(u.Aciklama, 1000);
        k.FotoYolu = Temiz(u.FotoYolu, 400);
        k.Birim = birim;
        k.AlisFiyatKurus = Math.Max(0, u.AlisFiyatKurus);
        k.SatisFiyatKurus = Math.Max(0, u.SatisFiyatKurus);
        k.KdvOran = u.KdvOran;
        k.MinStok = u.MinStok;
        k.VarsayilanDepoId = u.VarsayilanDepoId;
        k.Raf = Temiz(u.Raf, 60); k.TedarikciCariId = u.TedarikciCariId; k.Kalinlik = u.Kalinlik; k.Aktif = u.Aktif;
        Db.SaveChanges();
        return k;
    }

    public StokDepo DepoKaydet(StokDepo d)
    {
        O.Yaz("stok", "stok.yaz");
        if (string.IsNullOrWhiteSpace(d.Ad)) throw Hata("Depo adını yazın.");
        var k = d.Id == 0 ? Db.Depolar.Add(new StokDepo()).Entity : Bul<StokDepo>(d.Id, "Depo");
        k.Ad = Temiz(d.Ad, 120); k.Tur = Temiz(d.Tur, 60); k.Aciklama = Temiz(d.Aciklama, 500); k.Aktif = d.Aktif;
        // The site link is set only when the warehouse is first created; later saves ignore it.
        if (d.Id == 0) k.SantiyeId = d.SantiyeId;     // şantiye bağlantısı yalnız ilk kayıtta verilir
        Db.SaveChanges();
        return k;
    }

    /// <summary>
    /// Fiili birime katsayı: 1 desi = ? kg. Stok birimine de çevrilebilir
    /// (1 metre = ? desi) — dönüşüm zinciri tek adımla sınırlı, döngü yok.
    /// </summary>
    public void DonusumKaydet(int urunId, string birim, decimal katsayi)
    {
        O.Yaz("stok", "stok.yaz");
        var u = Bul<Urun>(urunId, "Ürün");
        birim = Birimler.Normal(birim);
        if (birim == u.Birim) throw Hata("Stok biriminin kendisi için dönüşüm gerekmez.");
        if (katsayi <= 0) throw Hata("Katsayı sıfırdan büyük olmalı.");
        // ayni boyutta birimler (cm↔m) otomatik çevrilir; katsayı gereksiz
        if (Birimler.Boyut(birim) is { } a && Birimler.Boyut(u.Birim) is { } b && a == b)
            throw Hata("Aynı ölçü türündeki birimler (ör. cm → m) otomatik çevrilir; katsayı gerekmez.");

        var k = Db.BirimDonusumleri.FirstOrDefault(x => x.UrunId == urunId && x.Birim == birim)
                ?? Db.BirimDonusumleri.Add(new UrunBirimDonusum { UrunId = urunId, Birim = birim }).Entity;
        k.Katsayi = katsayi;
        Db.SaveChanges();
    }

    /// <summary>Stok birimine çevirir: önce ürüne özel katsayı; yoksa aynı ölçü türündeyse otomatik (cm→m, g→kg).</summary>
    public decimal StokBirimine(Urun u, decimal miktar, string? birim)
    {
        birim = Birimler.Normal(birim ?? u.Birim);
        // An empty or missing unit is taken as the stock unit, so the quantity is returned
        // unchanged.
        if (birim == "" || birim == u.Birim) return miktar;
        var k = Db.BirimDonusumleri.AsNoTracking()
            .FirstOrDefault(x => x.UrunId == u.Id && x.Birim == birim);
        // A product-specific factor takes precedence over automatic same-dimension conversion;
        // results are rounded to 4 decimals, matching the rounding in Ekle.
        if (k is not null) return Math.Round(miktar * k.Katsayi, 4, MidpointRounding.AwayFromZero);
        // otomatik ölçü dönüşümü
        return Math.Round(Birimler.Cevir(miktar, birim, u.Birim), 4, MidpointRounding.AwayFromZero);
    }

    // ---------- miktar sorgulari ----------

    /// <summary>Bir ürünün stoğu (tüm depolar ya da tek depo), stok biriminde. Miktar toplanır, stok değeri değil.</summary>
    public decimal Stok(int urunId, int? depoId = null)
    {
        var q = Db.StokHareketleri.AsNoTracking().Where(x => x.UrunId == urunId);
        if (depoId is { } d) q = q.Where(x => x.DepoId == d);
        // The sum is taken in memory after loading the quantities.
        return q.Select(x => x.Miktar).ToList().Sum();
    }

    /// <summary>
    /// Açık iş emirlerine ayrılmış miktar — <b>fiziksel stoktan düşülmez</b>
    /// (stok hareketi yoktur); yalnız üretim planlamasının "ne kadarı söz verildi?"
    /// sorusunu yanıtlar. Eldeki − bu = üretilebilecek adet tavanı.
    /// </summary>
    public decimal Ayrilan(int urunId, int? depoId = null)
    {
        var q = Db.IsEmriMalzemeleri.AsNoTracking().Where(x => x.UrunId == urunId
            && (depoId == null || x.DepoId == depoId));
        var acik = Db.IsEmirleri.AsNoTracking()
            .Where(e => e.Durum != IsEmriDurumu.Iptal && e.Durum != IsEmriDurumu.TeslimEdildi);
        // Only the part not yet consumed is counted, floored at zero, so over-consumption on one
        // work order does not reduce another's reservation.
        return q.Join(acik, m => m.IsEmriId, e => e.Id, (m, e) => new { m.Ayrilan, m.Tuketilen })
                 .ToList()
                 .Sum(x => Math.Max(0, x.Ayrilan - x.Tuketilen));
    }

    /// <summary>
    /// Stok hareketlerindeki birim maliyetlerden ağırlıklı ortalama maliyet
    /// (açılış + girişler). Maliyeti bilinmeyen ürün için liste fiyatı varsayılır.
    /// </summary>
    public long OrtalamaMaliyet(int urunId)
    {
        var hareket = Db.StokHareketleri.AsNoTracking()
            .Where(x => x.UrunId == urunId && x.BirimMaliyetKurus > 0 && x.TersKayitId == null
                && (x.Tur == StokHareketTuru.Acilis || x.Tur == StokHareketTuru.SatinAlmaGiris
                    || x.Tur == StokHareketTuru.UretimGiris))
            .Select(x => new { x.Miktar, x.BirimMaliyetKurus }).ToList();
        var miktar = hareket.Sum(x => x.Miktar);
        if (miktar > 0)
            return (long)Math.Round(hareket.Sum(x => x.Miktar * x.BirimMaliyetKurus) / miktar, MidpointRounding.AwayFromZero);
        // With no costed entries the list purchase price is returned, or 0 when the product does
        // not exist.
        return Db.Urunler.AsNoTracking().Where(x => x.Id == urunId).Select(x => x.AlisFiyatKurus).FirstOrDefault();
    }

    /// <summary>Ürün × depo bazında stok listesi. Hiç hareketi olmayan, minimum stoğu tanımlı ürünler de kritik olarak eklenir.</summary>
    public List<StokSatir> StokListesi(int? depoId = null, bool sadeceKritik = false)
    {
        O.Gor("stok", "stok.gor");
        var urunler = Db.Urunler.AsNoTracking().Where(x => x.Aktif).ToDictionary(x => x.Id);
        var depolar = Db.Depolar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);

        var hareketler = Db.StokHareketleri.AsNoTracking()
            .Where(x => depoId == null || x.DepoId == depoId)
            .Select(x => new { x.UrunId, x.DepoId, x.Miktar }).ToList();

        var toplam = hareketler.GroupBy(x => x.UrunId).ToDictionary(g => g.Key, g => g.Sum(x => x.Miktar));

        var satirlar = new List<StokSatir>();
        foreach (var g in hareketler.GroupBy(x => (x.UrunId, x.DepoId)))
        {
            if (!urunler.TryGetValue(g.Key.UrunId, out var u)) continue;
            var miktar = g.Sum(x => x.Miktar);
            // Warehouses whose movements net to zero produce no row.
            if (miktar == 0) continue;
            // Criticality is judged on the product's total across the loaded movements, not the
            // per-warehouse row, so every warehouse row of a low product is flagged. When a
            // warehouse filter is given, that total covers only the filtered warehouse.
            var kritik = u.MinStok > 0 && toplam[u.Id] <= u.MinStok;
            if (sadeceKritik && !kritik) continue;
            satirlar.Add(new StokSatir(u, g.Key.DepoId, depolar.GetValueOrDefault(g.Key.DepoId, "?"),
                miktar, OrtalamaMaliyet(u.Id), kritik));
        }
        // Stoğu sıfır olan (hiç hareketi olmayan ya da hareketleri sıfırlanan) ürünler — kritik filtresinde de görünsün
        if (depoId is null)
            foreach (var u in urunler.Values.Where(u => u.MinStok > 0 && toplam.GetValueOrDefault(u.Id) == 0 && satirlar.All(s => s.Urun.Id != u.Id)))
                satirlar.Add(new StokSatir(u, 0, "—", 0, u.AlisFiyatKurus, true));

        return [.. satirlar.OrderBy(x => x.Urun.Ad).ThenBy(x => x.Depo)];
    }

    /// <summary>Tedarik listesi: min stok altındaki ürünler ve eldeki miktarı.</summary>
    public List<(Urun Urun, decimal Mevcut)> KritikStoklar()
    {
        O.Gor("stok", "stok.gor");
        // Mevcut is the sum of the on-hand quantities of the critical rows across warehouses.
        return StokListesi(null, false).Where(x => x.Kritik).GroupBy(x => x.Urun.Id)
            .Select(g => (g.First().Urun, Mevcut: g.Sum(x => x.Miktar))).ToList();
    }

    // ---------- beyaz liste (en son — yeni hareket türü buraya eklenmez) ----------

    /// <summary>Eksiye düşme politikası. engelle → hata; uyar → bildirim; serbest → yok.</summary>
    private void NegatifDenetle(Urun u, int depoId, decimal degisim)
    {
        if (degisim >= 0) return;                                // yalnız stok çıkışı denetlenir
        // Stok reads only saved rows, so rows added earlier in the same unit of work (still in the
        // change tracker as Added) are summed in by hand; without this, two outgoing lines on one
        // document would each be checked against the same starting stock.
        var onceki = Stok(u.Id, depoId) + degisim               // bu hareketten sonraki stok
                   + Db.ChangeTracker.Entries<StokHareket>().Where(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Added
                                                              && e.Entity.UrunId == u.Id && e.Entity.DepoId == depoId)
                           .Sum(e => e.Entity.Miktar);          // aynı oturumdaki önceki satırlar
        if (onceki >= 0) return;                                 // eksiye düşmüyor
        var surec = Db.AyarAl("negatif_stok", "uyar");
        var depoAd = Db.Depolar.AsNoTracking().FirstOrDefault(x => x.Id == depoId)?.Ad ?? "?";
        // Any setting other than "engelle" or "uyar" lets the movement through with no notice; the
        // default when the setting is absent is "uyar".
        if (surec == "engelle")
            throw Hata($"Yetersiz stok: {u.Ad} — {depoAd} deposunda {Miktar.Yaz(onceki - degisim)} {u.Birim} var, {Miktar.Yaz(-degisim)} {u.Birim} çıkış isteniyor.");
        if (surec == "uyar")
            Bildir($"negatif:{u.Id}:{depoId}:{Simdi:yyyyMMddHHmm}", "uyari", "Stok eksiye düştü",
                $"{u.Ad} — {depoAd}: {Miktar.Yaz(onceki)} {u.Birim}");
    }

    /// <summary>
    /// TEK HAREKET YAZICISI. Miktar stok biriminde beklenir; maliyet kuruş.
    /// Giriş hareketi pozitif, çıkış negatif yazılır. Zaman verilmezse şimdi.
    /// </summary>
    internal StokHareket Ekle(StokHareketTuru tur, Urun u, int depoId, decimal miktar,
        string fisNo, long maliyet = 0, string aciklama = "", int? belgeId = null, int? isEmriId = null,
        int? santiyeId = null, string teslimEden = "", string teslimAlan = "", DateTime? zaman = null)
    {
        if (miktar == 0) throw Hata("Miktar sıfır olamaz.");
        var depo = Bul<StokDepo>(depoId, "Depo");
        if (!depo.Aktif) throw Hata(depo.Ad + " deposu pasif.");
        // A date equal to the lock date is also rejected; the check uses the supplied time, so
        // back-dated document entries are locked too.
        if (DonemKilidi is { } kilit && DateOnly.FromDateTime(zaman ?? Simdi) <= kilit)
            throw Hata($"{kilit:dd.MM.yyyy} ve öncesi kilitli dönem.");
        // The negative check runs before the row is added, so the new row is not yet in the change
        // tracker and is counted only once, through degisim.
        NegatifDenetle(u, depoId, miktar);
        return Db.StokHareketleri.Add(new StokHareket
        {
            FisNo = fisNo, Zaman = zaman ?? Simdi, Tur = tur, UrunId = u.Id, DepoId = depoId,
            Miktar = Math.Round(miktar, 4), BirimMaliyetKurus = maliyet,
            BelgeId = belgeId, IsEmriId = isEmriId, SantiyeId = santiyeId,
            TeslimEden = Temiz(teslimEden, 120), TeslimAlan = Temiz(teslimAlan, 120),
            Aciklama = Temiz(aciklama, 500), Olusturan = O.Kullanici.AdSoyad,
        }).Entity;
    }

    /// <summary>Depo seçilmemişse ürünün varsayılan deposu, o da yoksa şantiyeye bağlı olmayan ilk aktif depo.</summary>
    internal int VarsayilanDepo(Urun u) => DepoSec(u, null);

    private int DepoSec(Urun u, int? depoId)
        => depoId ?? u.VarsayilanDepoId ?? Db.Depolar.AsNoTracking().Where(x => x.Aktif && x.SantiyeId == null).OrderBy(x => x.Id)
               .Select(x => x.Id).FirstOrDefault();

    /// <summary>Manuel stok girişi: açılış, satın alma, üretimden giriş ya da iade.</summary>
    public string Giris(int urunId, int? depoId, decimal miktar, string birim, long birimMaliyetKurus,
        StokHareketTuru tur = StokHareketTuru.SatinAlmaGiris, string aciklama = "", string teslimEden = "", string teslimAlan = "")
    {
        O.Yaz("stok", "stok.yaz");
        if (tur is not (StokHareketTuru.Acilis or StokHareketTuru.SatinAlmaGiris or StokHareketTuru.UretimGiris or StokHareketTuru.Iade))
            throw Hata("Geçersiz giriş türü.");
        return Db.Islem(() =>
        {
            var u = Bul<Urun>(urunId, "Ürün");
            var m = StokBirimine(u, miktar, birim);
            if (m <= 0) throw Hata("Giriş miktarı sıfırdan büyük olmalı.");
            var fis = Db.SiradakiNo("SG");
            Ekle(tur, u, DepoSec(u, depoId), m, fis, birimMaliyetKurus, aciklama,
                teslimEden: teslimEden, teslimAlan: teslimAlan);
            return fis;
        });
    }

    /// <summary>
    /// Manuel stok çıkışı. Satış / iade / fire / şantiyede tüketim buradan geçer;
    /// diğer hareketler kendi belgesinden gelir. Şantiyede tüketim şantiye verilmemişse yalnız şantiye deposundan yapılır.
    /// </summary>
    public string Cikis(int urunId, int? depoId, decimal miktar, string birim, StokHareketTuru tur,
        string aciklama = "", int? santiyeId = null, string teslimEden = "", string teslimAlan = "")
    {
        O.Yaz("stok", "stok.yaz");
        if (tur is not (StokHareketTuru.SatisCikis or StokHareketTuru.Iade
                        or StokHareketTuru.Fire or StokHareketTuru.SantiyeTuketim))
            throw Hata("Geçersiz çıkış türü.");
        return Db.Islem(() =>
        {
            var u = Bul<Urun>(urunId, "Ürün");
            var m = StokBirimine(u, miktar, birim);
            if (m <= 0) throw Hata("Çıkış miktarı sıfırdan büyük olmalı.");
            var d = DepoSec(u, depoId);
            if (tur == StokHareketTuru.SantiyeTuketim)
            {
                var depo = Bul<StokDepo>(d, "Depo");
                if (santiyeId is null && depo.SantiyeId is null)
                    throw Hata("Şantiyede tüketim yalnız şantiye deposundan yapılır.");
                // When the warehouse has a site, SantiyeId is set whenever none was given; an
                // explicitly supplied site is kept even for a non-site warehouse.
                santiyeId ??= depo.SantiyeId!.Value;
            }
            var fis = Db.SiradakiNo("SC");
            // Outgoing movements carry the current average cost; that cost does not change the
            // average, because only incoming types enter it.
            Ekle(tur, u, d, -m, fis, OrtalamaMaliyet(u.Id), aciklama, santiyeId: santiyeId,
                teslimEden: teslimEden, teslimAlan: teslimAlan);
            return fis;
        });
    }

    /// <summary>Depolar arası transfer: bir çıkış + bir giriş, ortalama maliyetle taşınır.</summary>
    public string Transfer(int urunId, int kaynakDepoId, int hedefDepoId, decimal miktar, string birim,
        string teslimEden, string teslimAlan, string aciklama = "", DateTime? zaman = null)
    {
        O.Yaz("stok", "stok.yaz");
        if (kaynakDepoId == hedefDepoId) throw Hata("Kaynak ve hedef depo aynı olamaz.");
        return Db.Islem(() =>
        {
            var u = Bul<Urun>(urunId, "Ürün");
            var m = StokBirimine(u, miktar, birim);
            if (m <= 0) throw Hata("Transfer miktarı sıfırdan büyük olmalı.");
            var hedef = Bul<StokDepo>(hedefDepoId, "Hedef depo");
            var kaynak = Bul<StokDepo>(kaynakDepoId, "Kaynak depo");
            var fis = Db.SiradakiNo("TR");
            // The same cost is written on both legs, so the transfer moves value without changing
            // the average.
            var maliyet = OrtalamaMaliyet(u.Id);
            // The source leg is written first so that the negative-stock check sees the source
            // warehouse before the destination is credited.
            Ekle(StokHareketTuru.Transfer, u, kaynakDepoId, -m, fis, maliyet, aciklama,
                santiyeId: kaynak.SantiyeId, teslimEden: teslimEden, teslimAlan: teslimAlan, zaman: zaman);
            Ekle(StokHareketTuru.Transfer, u, hedefDepoId, m, fis, maliyet, aciklama,
                santiyeId: hedef.SantiyeId, teslimEden: teslimEden, teslimAlan: teslimAlan, zaman: zaman);
            return fis;
        });
    }

    /// <summary>Sayım: gerçek miktar — sistem miktarı farkı düzeltme hareketi olarak yazılır.</summary>
    public string Sayim(int urunId, int depoId, decimal sayilan, string aciklama = "")
    {
        O.Yaz("stok", "stok.yaz");
        if (sayilan < 0) throw Hata("Sayılan miktar eksi olamaz.");
        return Db.Islem(() =>
        {
            var u = Bul<Urun>(urunId, "Ürün");
            // The difference is rounded to 4 decimals so that tiny residues do not create a
            // correction; a zero difference returns null and writes no voucher.
            var fark = Math.Round(sayilan - Stok(urunId, depoId), 4);
            if (fark == 0) return null;
            var fis = Db.SiradakiNo("SY");
            Ekle(StokHareketTuru.SayimDuzeltme, u, depoId, fark, fis,
                fark > 0 ? OrtalamaMaliyet(u.Id) : 0,
                string.IsNullOrWhiteSpace(aciklama) ? "Sayım: " + Miktar.Yaz(sayilan) + " " + u.Birim : aciklama);
            return fis;
        });
    }

    /// <summary>
    /// Hareketi GERİ ALMA ilkesi: hareket silinmez, TERS HAREKET yazılır.
    /// Belgeden gelen hareket belge düzeltmesiyle geri alınır; manuel hareket buradan.
    /// </summary>
    public string TersKayit(int hareketId, string neden)
    {
        O.Yaz("stok", "stok.yaz");
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("Düzeltme nedenini yazın.");
        return Db.Islem(() =>
        {
            var h = Bul<StokHareket>(hareketId, "Stok hareketi");
            if (h.BelgeId is not null) throw Hata("Belgeden gelen stok hareketi belgenin iptali / düzeltilmesiyle geri alınır.");
            if (h.IsEmriId is not null) throw Hata("Üretim hareketi iş emri üzerinden düzeltilir.");
            // The whole voucher is reversed, not just the selected row, so both legs of a transfer
            // are undone together; rows already reversed and reversal rows are skipped, and
            // reversing an already-reversed voucher throws in TersCevir.
            return TersCevir(Db.StokHareketleri.Where(x => x.FisNo == h.FisNo
                && x.TersKayitId == null && x.Tur != StokHareketTuru.TersKayit).ToList(), neden);
        });
    }

    /// <summary>Bir fiş/belgenin tüm satırlarını ters yönde yazar (yeni fiş no, aynı birim maliyet).</summary>
    private string TersCevir(List<StokHareket> satirlar, string neden)
    {
        if (satirlar.Count == 0) throw Hata("Geri alınacak hareket yok (zaten düzeltilmiş olabilir).");
        var fis = Db.SiradakiNo("TK");
        // Positive rows are handled first, so their reversals (outgoing) come before the incoming
        // reversals in NegatifDenetle; for a transfer this reverses the receiving warehouse's
        // entry first.
        foreach (var h in satirlar.OrderByDescending(x => x.Miktar))
        {
            var u = Bul<Urun>(h.UrunId, "Ürün");
            var ters = Ekle(StokHareketTuru.TersKayit, u, h.DepoId, -h.Miktar, fis,
                h.BirimMaliyetKurus, h.FisNo + " düzeltmesi: " + neden, santiyeId: h.SantiyeId);
            // The reversal row needs an Id before the original row can point at it, so it is saved
            // inside the loop; each original then carries TersKayitId, which keeps it out of any
            // later reversal query.
            Db.SaveChanges();   // ters kaydın kimliği için önce kaydet
            h.TersKayitId = ters.Id;
        }
        Db.SaveChanges();
        return fis;
    }

    /// <summary>Alış / satış belgesi kesinleşince stok hareketi.</summary>
    internal void BelgeStokIsle(Belge b)
    {
        if (b.Tur is not (BelgeTuru.Alis or BelgeTuru.Satis)) return;
        string? fis = null;
        foreach (var k in b.Kalemler.Where(x => x.UrunId is not null))
        {
            var u = Bul<Urun>(k.UrunId!.Value, "Ürün");
            var m = StokBirimine(u, k.Miktar, k.Birim);
            // One voucher number is shared by all lines of the document and is drawn only if at
            // least one line has a product.
            fis ??= Db.SiradakiNo(b.Tur == BelgeTuru.Alis ? "SG" : "SC");
            var maliyet = b.Tur == BelgeTuru.Alis && m > 0
                ? (long)Math.Round(k.MatrahKurus / m, MidpointRounding.AwayFromZero) : OrtalamaMaliyet(u.Id);
            Ekle(b.Tur == BelgeTuru.Alis ? StokHareketTuru.SatinAlmaGiris : StokHareketTuru.SatisCikis,
                u, DepoSec(u, k.DepoId), b.Tur == BelgeTuru.Alis ? m : -m, fis, maliyet,
                (b.No + " " + b.BelgeNo).Trim(), belgeId: b.Id, teslimEden: "", teslimAlan: "",
                zaman: b.Tarih.ToDateTime(new TimeOnly(12, 0)));
        }
        Db.SaveChanges();
    }

    /// <summary>Belge iptal/düzeltmede eski stok hareketlerinin ters kaydı.</summary>
    internal void BelgeStokGeriAl(Belge b)
    {
        var satirlar = Db.StokHareketleri.Where(x => x.BelgeId == b.Id && x.TersKayitId == null
            && x.Tur != StokHareketTuru.TersKayit).ToList();
        if (satirlar.Count > 0) TersCevir(satirlar, "belge " + b.No + " değişti / iptal");
    }

    // ---------- okuma ----------

    /// <summary>
    /// Hareket defteri: ürün, depo, tarih aralığı ve şantiyeye göre süzülür,
    /// en yeniden eskiye en çok 10000 satır.
    /// </summary>
    public List<StokHareket> Hareketler(int? urunId = null, int? depoId = null,
        DateOnly? bas = null, DateOnly? bit = null, int? santiyeId = null)
    {
        O.Gor("stok", "stok.gor");
        var q = Db.StokHareketleri.AsNoTracking();
        if (urunId is { } u) q = q.Where(x => x.UrunId == u);
        if (depoId is { } d) q = q.Where(x => x.DepoId == d);
        if (santiyeId is int sid) q = q.Where(x => x.SantiyeId == sid);
        if (bas is { } b) { var t = b.ToDateTime(TimeOnly.MinValue); q = q.Where(x => x.Zaman >= t); }
        // TimeOnly.MaxValue makes the end date inclusive for the whole day.
        if (bit is { } a) { var t = a.ToDateTime(TimeOnly.MaxValue); q = q.Where(x => x.Zaman <= t); }
        // The newest 10000 rows are returned; Id breaks ties between rows with the same time, such
        // as the two legs of a transfer.
        return q.OrderByDescending(x => x.Zaman).ThenByDescending(x => x.Id).Take(10000).ToList();
    }
}
