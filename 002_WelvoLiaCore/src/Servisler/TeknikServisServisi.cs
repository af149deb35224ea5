/*
 * Runs a repair job from intake to handover: it registers customer devices, opens service records,
 * moves them through a fixed status map, and adds labour and part lines. It also records customer
 * approval of the price and, on handover, posts the sales document, the collection and the stock
 * exits. Each write checks the permission through O first, then validates its input and saves with
 * Db.SaveChanges. Every status change also adds a history row through Gecmis. TeslimEt and Iptal
 * are the only ways to close a record, and closed records reject further edits. Maintenance
 * intervals, periodic contracts and the technician and open-job reports read the same records.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Teknik servis —kabuldan teslime; muhasebeye bağlı tek şey tahsilat ve stok düşümü.</summary>
public sealed class TeknikServisServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Read and write guards for the "servis" module; TeslimEt and Iptal check the separate
    /// "servis.teslim" right instead of Yaz.
    /// </summary>
    private void Gor() => O.Gor("servis", "servis.gor");
    private void Yaz() => O.Yaz("servis", "servis.yaz");

    /// <summary>
    /// Window in days after a delivery during which a new intake of the same device or vehicle is
    /// marked as warranty work in KabulEt.
    /// </summary>
    public const int ServisGarantiGun = 30;
    /// <summary>
    /// Setting keys read by BakimAraligi and written by BakimAraligiYaz.
    /// </summary>
    public const string BakimAyAnahtar = "servis.bakim_ay", BakimKmAnahtar = "servis.bakim_km";

    // Onaylanan tutarin bu oranini asan artis icin yeniden onay alinir
    // — aksi halde, onaylanmamis bir maliyet musteri onaylamis gibi gosterilir.
    public const decimal OnayToleransi = 0.10m;

    /// <summary>
    /// Allowed moves for DurumYaz. TeslimEdildi and Iptal are not keys, so no move leaves them. No
    /// list contains them or Kabul, so DurumYaz can never close a record or return it to intake.
    /// </summary>
    private static readonly Dictionary<ServisDurumu, ServisDurumu[]> Gecis = new()
    {
        [ServisDurumu.Kabul] = new[] { ServisDurumu.Teshis, ServisDurumu.OnayBekliyor, ServisDurumu.Onarimda },
        [ServisDurumu.Teshis] = new[] { ServisDurumu.OnayBekliyor, ServisDurumu.Onarimda },
        [ServisDurumu.OnayBekliyor] = new[] { ServisDurumu.Onarimda, ServisDurumu.Teshis },
        [ServisDurumu.Onarimda] = new[] { ServisDurumu.ParcaBekliyor, ServisDurumu.Hazir, ServisDurumu.OnayBekliyor },
        [ServisDurumu.ParcaBekliyor] = new[] { ServisDurumu.Onarimda, ServisDurumu.Hazir },
        [ServisDurumu.Hazir] = new[] { ServisDurumu.Onarimda }
    };

    /// <summary>
    /// Any value not listed, Iptal included, falls to the last arm and shows "İptal".
    /// </summary>
    public static string DurumAd(ServisDurumu d) => d switch
    { ServisDurumu.Kabul => "Kabul edildi", ServisDurumu.Teshis => "Teşhis", ServisDurumu.OnayBekliyor => "Onay bekliyor",
      ServisDurumu.Onarimda => "Onarımda", ServisDurumu.ParcaBekliyor => "Parça bekliyor", ServisDurumu.Hazir => "Hazır",
      ServisDurumu.TeslimEdildi => "Teslim edildi", _ => "İptal" };

    /// <summary>
    /// Id 0 inserts a new device; any other Id updates that device, after the customer and the name
    /// fields are validated.
    /// </summary>
    public MusteriCihaz CihazKaydet(MusteriCihaz c)
    {
        Yaz();
        Bul<Cari>(c.CariId, "Müşteri");
        if (string.IsNullOrWhiteSpace(c.Tur) && string.IsNullOrWhiteSpace(c.Marka))
            throw Hata("Cihaz türünü ya da markasını yazın.");
        // The serial is trimmed to 60 characters and upper-cased, so case variants of one serial
        // compare equal in the clash check below.
        var sn = Temiz(c.SeriNo, 60).ToUpperInvariant();
        // A serial clashes only if it is held by a different customer; the same customer may hold
        // it twice, and an empty serial skips the check.
        if (sn != "" && Db.MusteriCihazlari.Any(x => x.SeriNo == sn && x.Id != c.Id && x.CariId != c.CariId))
            throw Hata($"{sn} seri numaralı cihaz başka müşteride kayıtlı.");
        var e = c.Id == 0 ? Db.MusteriCihazlari.Add(new MusteriCihaz()).Entity : Bul<MusteriCihaz>(c.Id, "Cihaz");
        e.CariId = c.CariId; e.Tur = Temiz(c.Tur, 60); e.Marka = Temiz(c.Marka, 60);
        e.Model = Temiz(c.Model, 80); e.SeriNo = sn; e.Not = Temiz(c.Not, 300);
        Db.SaveChanges();
        return e;
    }

    public List<MusteriCihaz> Cihazlar(int? cariId = null)
    {
        Gor();
        // A null cariId returns every customer's devices, sorted by brand.
        return Db.MusteriCihazlari.AsNoTracking().Where(x => cariId == null || x.CariId == cariId).OrderBy(x=>x.Marka).ToList();
    }

    /// <summary>
    /// Only queues a history row and never saves; each caller saves afterwards. It reads s.Id at
    /// call time, so a new record must already be saved.
    /// </summary>
    private void Gecmis(ServisKaydi s, ServisDurumu d, string not) => Db.ServisGecmisleri.Add(new ServisGecmis
        { ServisId = s.Id, Zaman = Simdi, Durum = d, Not = Temiz(not, 300), Kullanici = O.Kullanici.AdSoyad });

    /// <summary>Nesne şart; sözlü de olsa şikâyet ve teslim tarihi kayıtta olur.</summary>
    public ServisKaydi KabulEt(ServisKaydi g)
    {
        Yaz();
        Bul<Cari>(g.CariId, "Müşteri");
        // At least one of device or vehicle is required; both may be given, and each one given
        // must belong to the same customer.
        if (g.CihazId == null && g.AracId == null) throw Hata("Cihaz ya da araç seçin.");
        if (g.CihazId is int ci && Bul<MusteriCihaz>(ci, "Cihaz").CariId != g.CariId) throw Hata("Cihaz bu müşteriye kayıtlı değil.");
        if (g.AracId is int ar && Bul<MusteriArac>(ar, "Araç").CariId != g.CariId) throw Hata("Araç bu müşteriye kayıtlı değil.");
        var sikayet = Temiz(g.Sikayet, 1000);
        if (sikayet.Length < 3) throw Hata("Müşterinin şikâyetini yazın.");

        // Bir cihaz ya da arac ayni anda tek acik kayitta olmali — yoksa ayni cihaz iki ust uste kabul edilip
        // onarimi vs. iki ayri kayitta yuruyebilir; evrak, teslim ve aranma siki hangisine ait oldugunu bilemeyecek.
        var acikKayit = Db.ServisKayitlari.AsNoTracking().Where(x => (g.CihazId != null && x.CihazId == g.CihazId) || (g.AracId != null && x.AracId == g.AracId)).ToList();
        // Any record for this device or vehicle that is not delivered or cancelled blocks the
        // intake and is named in the error by its No.
        var diger = acikKayit.FirstOrDefault(x => x.Durum is not (ServisDurumu.TeslimEdildi or ServisDurumu.Iptal));
        if (diger != null) throw Hata($"Bu {(g.AracId != null ? "araç" : "cihaz")} için açık servis kaydı var ({diger.No}).");

        // Bir arac/cihaz icin servis km'si geriye dogru gidemez.
        if (g.Sayac is int skm) { var enSon = acikKayit.Where(x => x.Sayac != null).Select(x=>x.Sayac!.Value).DefaultIfEmpty(0).Max(); if (enSon > skm) throw Hata("Km önceki servis kaydından küçük olamaz."); }
        
        // ÖNCEKİ KAYDI BUL FIRMA TESLİMDEN HEMEN SONRA GERİ GELİRSE ÜCRETSİZ İŞLEM YAPILIR
        var oncekiServis = acikKayit.Where(x => x.Durum == ServisDurumu.TeslimEdildi && x.Teslim >= Simdi.AddDays(-ServisGarantiGun)).OrderByDescending(x => x.Teslim).FirstOrDefault();
        
        // GarantiKapsaminda is true when the caller set it or when a delivery for this item falls
        // within ServisGarantiGun days. For example, a delivery 20 days ago flags warranty and
        // links it through OncekiServisId. A negative estimate is stored as 0.
        var ks = Db.ServisKayitlari.Add(new ServisKaydi
        {
            No = Db.SiradakiNo("SV"), CariId = g.CariId, CihazId = g.CihazId, AracId = g.AracId, Sayac = g.Sayac,
            Kabul = Simdi, Sikayet = sikayet, Aksesuar = Temiz(g.Aksesuar,300),
            TahminiKurus = Math.Max(0, g.TahminiKurus), TeknisyenId = g.TeknisyenId, SozVerilen = g.SozVerilen,
            GarantiKapsaminda = g.GarantiKapsaminda || oncekiServis != null,
            OncekiServisId = oncekiServis?.Id
        }).Entity;
        
        // The first save assigns the new record's Id, which Gecmis needs; the history row then
        // needs a second save.
        Db.SaveChanges();
        Gecmis(ks, ServisDurumu.Kabul, oncekiServis != null ? $"Servis garantisi: {oncekiServis.No} sonrası {ServisGarantiGun} gün içinde tekrar geldi" : "");
        Db.SaveChanges();
        return ks;
    }

    public void DurumYaz(int id, ServisDurumu yeni, string not = "")
    {
        Yaz();
        var s = Bul<ServisKaydi>(id, "Servis kaydı");
        // A status with no entry in Gecis, or a target not in its list, is refused with both
        // status names in the message.
        if (!Gecis.TryGetValue(s.Durum, out var izin) || !izin.Contains(yeni)) throw Hata($"{DurumAd(s.Durum)} → {DurumAd(yeni)} geçişi yapılamaz.");
        // Onay sonradan değişen onaylanmamış işçilik/parça ile ücretli servis işini hazır gösteriyordu.
        if (yeni is ServisDurumu.Onarimda or ServisDurumu.Hazir && !s.GarantiKapsaminda)
        {
            // Applies only to paid work moving to Onarimda or Hazir. satirTutar is the line total
            // without VAT; a negative approved amount counts as 0.
            var satirTutar = Tutar(s.Id); var onayli = Math.Max(s.OnaylananKurus, 0);
            // Without any approval, work may start only if both the lines and the estimate are
            // zero.
            if (s.OnayZamani == null && (satirTutar > 0 || s.TahminiKurus > 0)) throw Hata("Ücretli işte onarıma başlamadan müşteri onayı alın.");
            // The allowance is the approved amount plus 10%, rounded. With 10000 approved, up to
            // 11000 passes and 11001 needs a new approval. With 12345 approved, 1234.5 rounds to
            // the even 1234.
            if (s.OnayZamani != null && satirTutar > onayli + Math.Round(onayli * OnayToleransi)) throw Hata($"Tutar ({WelvoLia.Core.Ortak.Para.Yaz(satirTutar)}) onaylananı ({WelvoLia.Core.Ortak.Para.Yaz(onayli)}) %{OnayToleransi*100:0}'dan fazla aşıyor; yeniden onay alın.");
        }
        s.Durum = yeni;
        Gecmis(s, yeni, not);
        // Moving to Hazir sends a notification keyed by the record Id.
        if (yeni == ServisDurumu.Hazir) Bildir($"servis.hazir:{s.Id}", "servis", "Cihaz hazır", s.No + ": müşteriye haber verin.");
        Db.SaveChanges();
    }

    /// <summary>Teşhis girilince tutar tahmini de yazılır — müşteri onayı buna dayanır.</summary>
    public void TeshisYaz(int id, string teshis, long tahminiKurus)
    {
        Yaz();
        var s = Bul<ServisKaydi>(id, "Servis kaydı");
        // A delivered or cancelled record can no longer take a diagnosis.
        if (s.Durum is ServisDurumu.TeslimEdildi or ServisDurumu.Iptal) throw Hata("Kapanmış kayıt.");
        if (tahminiKurus < 0) throw Hata("Tahmini ücret geçersiz.");
        s.Teshis = Temiz(teshis, 2000);
        if (tahminiKurus != s.TahminiKurus)
        {
            s.TahminiKurus = tahminiKurus;
            // Eski onayın kapsamı artık değiştiği için geçersiz; durum değişirse kullanıcı onay
            // aşamasını kendi seçer, burada yalnız tahmini ücret amaçtan sapınca iptal edilir.
            if (s.OnayZamani != null && tahminiKurus > s.OnaylananKurus) { s.OnayZamani = null; s.OnaylananKurus = 0; }
        }
        // Only the first diagnosis on a record still in Kabul moves it to Teshis; in any other
        // status the status is left as is.
        if (s.Durum == ServisDurumu.Kabul) { s.Durum = ServisDurumu.Teshis; Gecmis(s, ServisDurumu.Teshis, ""); }
        Db.SaveChanges();
    }

    /// <summary>Müşterinin tutarı onayladığı kayıt — onaysız onarıma geçilip fatura kesilemez.</summary>
    public void Onayla(int id, string nasil)
    {
        Yaz();
        var s = Bul<ServisKaydi>(id, "Servis kaydı");
        if (s.Durum is ServisDurumu.TeslimEdildi or ServisDurumu.Iptal) throw Hata("Kapanmış kayıt.");
        nasil = Temiz(nasil, 200);
        if (nasil.Length < 3) throw Hata("Onayın nasıl alındığını yazın (ör. telefonla, yazılı).");
        // Approval can be given in any open status and never changes the status itself.
        s.OnayZamani = Simdi;
        // The approved amount is the larger of the estimate and the current line total; e.g. an
        // estimate of 50000 with lines worth 62000 approves 62000.
        s.OnaylananKurus = Math.Max(s.TahminiKurus, Tutar(s.Id));
        s.OnayNotu = nasil;
        // History is written under the current status, so the approval shows in the timeline
        // without a status change.
        Gecmis(s, s.Durum, "Müşteri onayı: " + WelvoLia.Core.Ortak.Para.Yaz(s.OnaylananKurus) + " · " + nasil);
        Db.SaveChanges();
    }

    /// <summary>Kalem parçaysa stoktan düşülür (stok modülü ile birlikte). Hizmet stok düşürmez.</summary>
    public ServisKalem KalemEkle(int id, ServisKalem k)
    {
        Yaz();
        var s = Bul<ServisKaydi>(id, "Servis kaydı");
        if (s.Durum is ServisDurumu.TeslimEdildi or ServisDurumu.Iptal) throw Hata("Kapanmış kayda kalem eklenemez.");
        // Quantity must be positive, price non-negative and VAT 0–100. Adding a line does not
        // re-check approval; DurumYaz does that on the next move to repair or ready.
        if (k.Miktar <= 0 || k.BirimFiyatKurus < 0 || k.KdvOran is < 0 or > 100) throw Hata("Miktar / fiyat / KDV geçersiz.");
        var akan = Temiz(k.Aciklama, 200);
        // Only a part with a product looks the product up; its name fills an empty description,
        // and a missing product throws.
        if (k.Tur == ServisKalemTuru.Parca && k.UrunId is int pu) { var u = Bul<Urun>(pu, "Parça"); if (akan == "") akan = u.Ad; }
        if (akan == "") throw Hata("Açıklama yazın.");
        // UrunId is kept only for parts, so labour lines never reach the stock step in TeslimEt.
        var e = Db.ServisKalemleri.Add(new ServisKalem { ServisId = s.Id, Tur = k.Tur, UrunId = k.Tur==ServisKalemTuru.Parca ? k.UrunId : null, Aciklama = akan, Miktar = k.Miktar, BirimFiyatKurus = k.BirimFiyatKurus, KdvOran = k.KdvOran }).Entity;
        Db.SaveChanges();
        return e;
    }

    public void KalemSil(int kalemId)
    {
        Yaz();
        var k = Bul<ServisKalem>(kalemId, "Kalem");
        var s = Bul<ServisKaydi>(k.ServisId, "Servis kaydı");
        // Lines of a closed record cannot be removed.
        if (s.Durum is ServisDurumu.TeslimEdildi or ServisDurumu.Iptal) throw Hata("Kapanmış kayıt.");
        Db.ServisKalemleri.Remove(k);
        Db.SaveChanges();
    }

    /// <summary>
    /// Lines in insertion order; history by time, with Id breaking ties between rows of the same
    /// moment.
    /// </summary>
    public List<ServisKalem> Kalemler(int id) { Gor(); return Db.ServisKalemleri.AsNoTracking().Where(x => x.ServisId == id).OrderBy(x => x.Id).ToList(); }
    public List<ServisGecmis> GecmisListesi(int id) { Gor(); return Db.ServisGecmisleri.AsNoTracking().Where(x => x.ServisId == id).OrderBy(x => x.Zaman).ThenBy(x => x.Id).ToList(); }

    /// <summary>
    /// Sums quantity × unit price per line, each rounded half away from zero, before VAT; e.g. 1.5
    /// × 333 = 499.5 becomes 500. It reads saved lines only.
    /// </summary>
    private long Tutar(int id) => Db.ServisKalemleri.Where(x=>x.ServisId==id).ToList().Sum(x => (long)Math.Round(x.Miktar * x.BirimFiyatKurus, MidpointRounding.AwayFromZero));

    /// <summary>Teslimde belge otomatik üretilir, Müşterinin evrağa girer. Tahsilat hesabı verilirse tahsilat yazılır; parçalar stoktan düşer.</summary>
    public ServisKaydi TeslimEt(int id, string teslimAlan, int? tahsilatHesapId = null, string yontem = "Nakit")
    {
        // Handover needs the "servis.teslim" right rather than "servis.yaz".
        O.Yaz("servis", "servis.teslim");
        teslimAlan = Temiz(teslimAlan, 120);
        if (teslimAlan.Length < 2) throw Hata("Teslim alan kişiyi yazın.");

        // All the delivery work runs inside Db.Islem, whose result is returned.
        return Db.Islem(() => {
            var s = Bul<ServisKaydi>(id, "Servis kaydı");
            // Only a Hazir record can be delivered, so a job must pass the approval checks in
            // DurumYaz first.
            if (s.Durum != ServisDurumu.Hazir) throw Hata("Yalnız hazır cihaz teslim edilir.");

            var kalemler = Db.ServisKalemleri.Where(x => x.ServisId == s.Id).ToList();

            // Muhasebe — garanti dışı tutar belgeye işlenir. Tahsilat hesabı verilmişse belge tutarı kadar tahsilat yazılır.
            if (!s.GarantiKapsaminda && kalemler.Any(x => x.BirimFiyatKurus > 0) && O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
            {
                var ms = new MuhasebeServisi(Db, O);
                // Zero-priced lines are left out. Labour lines get an "İşçilik: " prefix and the
                // unit "hizmet", and prices are sent as VAT-inclusive.
                var belge = ms.BelgeKaydet(new Belge { Tur = BelgeTuru.Satis, CariId = s.CariId, Tarih = Bugun, KdvDahil = true, Aciklama = $"{s.No} servis",
                    Kalemler = kalemler.Where(x => x.BirimFiyatKurus > 0).Select(x => new BelgeKalem { Aciklama = (x.Tur == ServisKalemTuru.Iscilik ? "İşçilik: " : "") + x.Aciklama, Miktar = x.Miktar, Birim = x.Tur == ServisKalemTuru.Iscilik ? "hizmet" : "adet", BirimFiyatKurus = x.BirimFiyatKurus, KdvOran = x.KdvOran }).ToList() });
                s.BelgeId = belge.Id;
                // The collection equals the document's GenelKurus, the total as computed by the
                // accounting service.
                if (tahsilatHesapId is int h)
                    ms.HareketKaydet(new Hareket { Tur = HareketTuru.Tahsilat, Tarih = Bugun, HesapId = h, CariId = s.CariId, BelgeId = belge.Id, TutarKurus = belge.GenelKurus, Yontem = Temiz(yontem, ServisGarantiGun), Aciklama = s.No });
            }

            // Stok — ürüne bağlı her kalem depodan düşer.
            if (O.ModulAcik("stok") && kalemler.Any(x => x.UrunId != null))
            {
                // One SC number is shared by every exit of this handover. s.BelgeId may be null
                // when no document was made.
                var ss = new StokServisi(Db, O); var belgeNo = Db.SiradakiNo("SC");
                foreach (var k in kalemler.Where(x => x.UrunId != null))
                {
                    // Each part's product must exist, or First throws and the handover stops.
                    var u = Db.Urunler.First(y => y.Id == k.UrunId);
                    // The quantity is negated for an exit, from the product's default store, at
                    // its average cost.
                    ss.Ekle(StokHareketTuru.SatisCikis, u, ss.VarsayilanDepo(u), -k.Miktar, belgeNo, ss.OrtalamaMaliyet(u.Id), $"{s.No} servis parçası", s.BelgeId);
                }
            }

            // Teslim gets the time, which Liste and TeknisyenRaporu use for durations and the
            // 30-day warranty window.
            s.Durum = ServisDurumu.TeslimEdildi; s.Teslim = Simdi; s.TeslimAlan = teslimAlan;
            Gecmis(s, ServisDurumu.TeslimEdildi, "Teslim alan: " + teslimAlan);
            Db.SaveChanges();
            return s;
        });
    }

    /// <summary>Nesne tamir edilmeden geri veriliyor — "kapatmak" bunu yapamıyordu; gerekçe zorunlu.</summary>
    public void Iptal(int id, string neden)
    {
        // Cancelling uses the handover right, since it also closes the record and returns the
        // item.
        O.Yaz("servis", "servis.teslim");
        var s = Bul<ServisKaydi>(id, "Servis kaydı");
        if (s.Durum is ServisDurumu.TeslimEdildi or ServisDurumu.Iptal) throw Hata("Kapanmış kayıt.");
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("Nedeni yazın (ör. müşteri onarım istemedi, cihaz iade edildi).");
        s.Durum = ServisDurumu.Iptal; s.IptalNedeni = neden;
        // Teslim is set on cancel too, which stops the day count in Liste. Only TeslimEdildi
        // records count as deliveries for the warranty window and maintenance dates.
        s.Teslim = Simdi;
        Gecmis(s, ServisDurumu.Iptal, neden);
        Db.SaveChanges();
    }

    public List<ServisSatir> Liste(bool acik = true, int? cariId = null)
    {
        Gor();
        // With acik true only open records are returned, newest 1000; with false every status is
        // returned, newest 500.
        var son = Db.ServisKayitlari.AsNoTracking().Where(x => (!acik || (x.Durum != ServisDurumu.TeslimEdildi && x.Durum != ServisDurumu.Iptal)) && (cariId == null || x.CariId == cariId)).OrderByDescending(x => x.Kabul).Take(acik ? 1000 : 500).ToList();
        var ids = son.Select(x => x.Id).ToList();
        var kal = Db.ServisKalemleri.AsNoTracking().Where(x => ids.Contains(x.ServisId)).ToList();
        // Names are looked up from whole-table dictionaries, and a missing Id gives an empty
        // label.
        var ca = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var ci = Db.MusteriCihazlari.AsNoTracking().ToDictionary(x => x.Id, x => $"{x.Tur} {x.Marka} {x.Model}".Trim());
        var ar = Db.MusteriAraclari.AsNoTracking().ToDictionary(x => x.Id, x => $"{x.Plaka} {x.Marka} {x.Model}".Trim());
        var ku = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        // When both are set, the vehicle label wins over the device label. Days open is Teslim, or
        // now, minus Kabul, counted in whole days.
        return son.Select(x => new ServisSatir(x, ca.GetValueOrDefault(x.CariId, ""), x.AracId is int a ? ar.GetValueOrDefault(a, "") : x.CihazId is int c ? ci.GetValueOrDefault(c, "") : "", x.TeknisyenId is int t ? ku.GetValueOrDefault(t, "") : "",
            kal.Where(k => k.ServisId == x.Id).Sum(k => (long)Math.Round(k.Miktar * k.BirimFiyatKurus)),
            (int)((x.Teslim ?? Simdi) - x.Kabul).TotalDays)).ToList();
    }
    /// <summary>
    /// Late means open, past a promised date, and not yet Hazir; records without SozVerilen are
    /// never late.
    /// </summary>
    public List<ServisSatir> Gecikenler()
    { var l = Liste().Where(x => x.Kayit.SozVerilen is { } b && b < Bugun && x.Kayit.Durum != ServisDurumu.Hazir).ToList();
      // Notifications are sent only when the user may write and the licence allows writing; each
      // key holds the record Id.
      if (O.Var("servis.yaz")&&O.Lisans.Yazilabilir) { foreach (var x in l) Bildir($"servis.gecikme:{x.Kayit.Id}", "servis", "Servis gecikti", $"{x.Kayit.No} · {x.Musteri} · söz {WelvoLia.Core.Ortak.Tarih.Yaz(x.Kayit.SozVerilen)}"); Db.SaveChanges(); }
      return l; }

    /// <summary>Ayarlardaki bakım aralığı (ay, km), izin verilen sınırlar içinde.</summary>
    public (int ay, int km) BakimAraligi() => (Math.Clamp(Db.AyarSayi(BakimAyAnahtar, 12), 1, 60), Math.Clamp(Db.AyarSayi(BakimKmAnahtar, 15000), 1000, 200000));

    public void BakimAraligiYaz(int ay, int km)
    {
        Yaz();
        // The accepted ranges match the clamps in BakimAraligi.
        if (ay is < 1 or > 60) throw Hata("Bakım aralığı 1–60 ay olmalı.");
        if (km is < 1000 or > 200000) throw Hata("Bakım aralığı 1.000–200.000 km olmalı.");
        // Both values are stored as text and the change is logged through Db.Kaydet before saving.
        Db.AyarYaz(BakimAyAnahtar, ay.ToString()); Db.AyarYaz(BakimKmAnahtar, km.ToString());
        Db.Kaydet("servis.bakim_araligi", "Ayar", BakimAyAnahtar, $"{ay} ay / {km} km");
        Db.SaveChanges();
    }

    /// <summary>Planlama listede genel sabitlerle hesaplanıyordu; bakım planı değiştiğinde ekran eskisini gösteriyordu.</summary>
    public List<BakimHatirlatma> BakimHatirlatmalari(int gun = 30)
    {
        Gor();
        // Uses the saved interval, so a changed setting shows up in the next list at once.
        var (ay, km) = BakimAraligi();
        var araclar = Db.MusteriAraclari.AsNoTracking().Where(a => a.Aktif).ToList();
        var ca = Db.Cariler.AsNoTracking().ToDictionary(c => c.Id, c => c.Ad);
        // Keeps, for each vehicle, its latest delivered record with a delivery time; cancelled
        // records are left out.
        var teslim = Db.ServisKayitlari.AsNoTracking().Where(x => x.AracId != null && x.Durum == ServisDurumu.TeslimEdildi && x.Teslim != null).ToList()
                       .GroupBy(x => x.AracId!.Value).ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Teslim).First());
        var list = new List<BakimHatirlatma>();
        foreach (var a in araclar)
        {
            if (!teslim.TryGetValue(a.Id, out var son)) continue; // hiç servis girilmemiş — henüz öneri yok
            var tarih = DateOnly.FromDateTime(son.Teslim!.Value);
            // DateOnly.AddMonths clamps to month end, so a delivery on day 31 plus one month lands
            // on the last day of a shorter month.
            var sonraki = tarih.AddMonths(ay);
            var kalan = sonraki.DayNumber - Bugun.DayNumber;
            // Due and overdue vehicles are kept: kalan is negative once the date has passed, and
            // -5 is still ≤ gun.
            if (kalan > gun) continue;
            // The next km is the last reading plus the interval, or null when the last record has
            // no reading.
            list.Add(new BakimHatirlatma(a, ca.GetValueOrDefault(a.CariId, ""), tarih, son.Sayac, sonraki, son.Sayac is int m ? m + km : null, kalan));
        }
        return list.OrderBy(x => x.KalanGun).ToList();
    }

    // ---------- Periyodik bakım sözleşmesi ----------
    /// <summary>Yılda N kez ekrana yazılıp unutulmasın diye ziyaret kendiliğinden belgelenir.</summary>
    public BakimSozlesmesi SozlesmeKaydet(BakimSozlesmesi g)
    {
        Yaz();
        Bul<Cari>(g.CariId, "Müşteri");
        if (Bul<MusteriCihaz>(g.CihazId, "Cihaz").CariId != g.CariId) throw Hata("Cihaz bu müşteriye kayıtlı değil.");
        var kapsam = Temiz(g.Kapsam, 1000);
        if (kapsam.Length < 3) throw Hata("Bakım kapsamını yazın.");
        if (g.Bitis < g.Baslangic) throw Hata("Bitiş tarihi başlangıçtan önce olamaz.");
        // Periods run 1–12 months; Bitis may equal Baslangic.
        if (g.PeriyotAy is < 1 or > 12) throw Hata("Bakım periyodu 1–12 ay olmalı.");
        if (g.BedelKurus < 0) throw Hata("Bedel eksi olamaz.");
        // A new contract gets a BS number; an unknown Id is an error, not an insert.
        var s = g.Id == 0 ? Db.BakimSozlesmeleri.Add(new BakimSozlesmesi { No = Db.SiradakiNo("BS") }).Entity : Db.BakimSozlesmeleri.Find(g.Id) ?? throw Hata("Sözleşme bulunamadı.");
        s.CariId = g.CariId; s.CihazId = g.CihazId; s.Kapsam = kapsam; s.Baslangic = g.Baslangic; s.Bitis = g.Bitis;
        s.PeriyotAy = g.PeriyotAy; s.BedelKurus = g.BedelKurus; s.Aktif = g.Aktif; s.Not = Temiz(g.Not, 1000);
        Db.SaveChanges();
        return s;
    }

    /// <summary>Bitiş tarihine göre sıralı.</summary>
    public List<BakimSozlesmesi> Sozlesmeler(bool yalnizAktif = true)
    { Gor(); return Db.BakimSozlesmeleri.AsNoTracking().Where(x => !yalnizAktif || x.Aktif).OrderBy(x => x.Bitis).ToList(); }

    /// <summary>
    /// The first visit is Baslangic; each later one is SonZiyaret plus PeriyotAy. For a 3-month
    /// period, a visit on day X makes the next one X + 3 months. A date after Bitis gives null.
    /// </summary>
    public static DateOnly? SiradakiZiyaret(BakimSozlesmesi s)
    { var d = s.SonZiyaret is { } z ? z.AddMonths(s.PeriyotAy) : s.Baslangic; return d <= s.Bitis ? d : null; }

    public List<BakimZiyareti> ZiyaretiGelenler(int gun = 30)
    {
        Gor();
        var ca = Db.Cariler.AsNoTracking().ToDictionary(c => c.Id, c => c.Ad);
        var ci = Db.MusteriCihazlari.AsNoTracking().ToDictionary(c => c.Id, c => $"{c.Tur} {c.Marka} {c.Model}".Trim());
        var list = new List<BakimZiyareti>();
        foreach (var s in Db.BakimSozlesmeleri.AsNoTracking().Where(x => x.Aktif).ToList())
        { var d = SiradakiZiyaret(s); if (d is { } dd && dd.DayNumber - Bugun.DayNumber <= gun) list.Add(new(s, ca.GetValueOrDefault(s.CariId, ""), ci.GetValueOrDefault(s.CihazId, ""), dd, dd.DayNumber - Bugun.DayNumber)); }
        // Only visits within 7 days notify. The key holds the contract Id and the planned date, so
        // each planned visit has its own key.
        if (O.Var("servis.yaz")&&O.Lisans.Yazilabilir) { foreach (var z in list.Where(x=>x.KalanGun<=7)) Bildir($"bakim.ziyaret:{z.Sozlesme.Id}:{z.Planlanan:yyyyMMdd}", "servis", "Periyodik bakım", $"{z.Sozlesme.No} · {z.Musteri} · {WelvoLia.Core.Ortak.Tarih.Yaz(z.Planlanan)}"); Db.SaveChanges(); }
        return list.OrderBy(x => x.Planlanan).ToList();
    }

    /// <summary>Periyodik bakım ziyareti: önce servis kaydı açılır, sonra sözleşme ilerler.</summary>
    public ServisKaydi ZiyaretAc(int sozlesmeId, int? teknisyenId = null)
    {
        Yaz();
        var s = Db.BakimSozlesmeleri.Find(sozlesmeId) ?? throw Hata("Sözleşme bulunamadı.");
        if (!s.Aktif) throw Hata("Sözleşme pasif.");
        var d = SiradakiZiyaret(s) ?? throw Hata("Sözleşme süresi içinde açılacak ziyaret kalmadı.");
        // KabulEt saves the record first; if it throws, for example because the device already has
        // an open record, SonZiyaret is not advanced.
        var k = KabulEt(new ServisKaydi
        { CariId = s.CariId, CihazId = s.CihazId, Sikayet = $"Periyodik bakım ({s.No}, planlanan {WelvoLia.Core.Ortak.Tarih.Yaz(d)}): {s.Kapsam}", TeknisyenId = teknisyenId, SozVerilen = d });
        // Advancing SonZiyaret to the planned date, not today, keeps later visits on the
        // contract's schedule.
        s.SonZiyaret = d;
        Db.SaveChanges();
        return k;
    }

    /// <summary>Kimin kaç iş aldığı, kaç sürdüğü. Garanti kapsamındaki işler ciroya girmez;
    /// garanti dönüşleri ayrıca sayılır.</summary>
    public List<TeknisyenOzet> TeknisyenRaporu(DateOnly bas, DateOnly bit)
    {
        Gor();
        // bit is inclusive: z is midnight of the next day.
        var a = bas.ToDateTime(TimeOnly.MinValue); var z = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Takes records open at any point in the range: accepted before its end and not closed
        // before its start.
        var kayitlar = Db.ServisKayitlari.AsNoTracking().Where(x => x.Kabul < z && (x.Teslim == null || x.Teslim >= a)).ToList();
        var ids = kayitlar.Select(x => x.Id).ToList();
        var kalemler = Db.ServisKalemleri.AsNoTracking().Where(x => ids.Contains(x.ServisId)).ToList();
        var ku = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        return kayitlar.GroupBy(x => x.TeknisyenId).Select(g =>
        {
            // Only deliveries inside the range count toward the delivered total, the average days
            // and the revenue.
            var tesl = g.Where(x => x.Durum == ServisDurumu.TeslimEdildi && x.Teslim >= a && x.Teslim < z).ToList();
            // Null technician groups are labelled "Atanmamış"; an unknown user Id shows "?".
            return new TeknisyenOzet(g.Key is int k ? ku.GetValueOrDefault(k, "?") : "Atanmamış",
                tesl.Count, g.Count(x => x.Durum is not (ServisDurumu.TeslimEdildi or ServisDurumu.Iptal)),
                tesl.Count == 0 ? 0 : Math.Round((decimal)tesl.Average(x => (x.Teslim!.Value - x.Kabul).TotalDays), 1),
                tesl.Where(x => !x.GarantiKapsaminda).Sum(x => kalemler.Where(k => k.ServisId == x.Id).Sum(k => (long)Math.Round(k.Miktar * k.BirimFiyatKurus))),
                g.Count(x => x.OncekiServisId != null));
        }).OrderByDescending(x => x.Teslim).ToList();
    }

    /// <summary>
    /// Reads through Liste(), which applies the read permission check and limits the rows to the
    /// newest 1000 open records.
    /// </summary>
    public Rapor.RaporTablo AcikRaporu()
    {
        var t = new Rapor.RaporTablo{Baslik="Açık servis kayıtları"};
        // Columns follow the row order below: the number is a width factor, and the final true is
        // set only on the amount column.
        t.Sutunlar=new(){new("No"),new("Kabul",Rapor.SutunTuru.TarihSaat),new("Müşteri",Rapor.SutunTuru.Metin,1.6),new("Cihaz / araç",Rapor.SutunTuru.Metin,1.8),new("Durum"),new("Teknisyen"),new("Gün",Rapor.SutunTuru.Sayi),new("Söz",Rapor.SutunTuru.Tarih),new("Tutar",Rapor.SutunTuru.Para,1,true)};
        foreach (var x in Liste()) t.Satirlar.Add(new object?[]{x.Kayit.No,x.Kayit.Kabul,x.Musteri,x.Nesne,DurumAd(x.Kayit.Durum),x.Teknisyen,x.GunAcik,x.Kayit.SozVerilen,x.Tutar});
        return t;
    }
}
