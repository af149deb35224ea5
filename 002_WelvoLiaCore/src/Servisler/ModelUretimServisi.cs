/*
 * Runs a garment production flow through permission-checked methods: a model's bill of materials,
 * production orders split into colour/size cells, cutting, outsourced stages, finished-goods
 * entry, closing and cost reporting. An order is opened as Planlandi, and Kesim moves it to
 * Uretimde. Only then can FasonGonder, FasonDonus and Bitir act on it, until Bitir or Kapat ends
 * it as Bitti or İptal. Cutting adds stock material cost to the order's MalzemeKurus, and returns
 * from outsourcing add to FasonKurus. Bitir and Ozet divide the sum of the two by the cut quantity
 * to get a unit cost.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Üretim modülü — model / kesim / fason / iş akışı.
/// Fasondan dönen işin bedeli, muhasebe modülü açık ve yazma izni varsa
/// otomatik Alış olur; yoksa yalnız emrin fason bedeline eklenir. Kesimde
/// malzeme tüketimi stok modülü açıksa düşülür.
/// </summary>
public sealed class ModelUretimServisi : ServisTemeli
{
    /// <summary>
    /// FasonGonder accepts a stage only if it equals one of these strings exactly. The stage name
    /// also scopes the per-stage sending limit there.
    /// </summary>
    public static readonly string[] FasonAsamalari =
        { "Kesim", "Dikim", "Nakış", "Baskı", "Yıkama", "Ütü / paket",
          "Montaj", "Boya / finiş", "Diğer" };

    public ModelUretimServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>
    /// Each reading method calls this first, and each writing method calls Yaz, both with the
    /// "model" module and its read or write key.
    /// </summary>
    private void Gor() => O.Gor("model", "model.gor");
    private void Yaz() => O.Yaz("model", "model.yaz");

    /// <summary>
    /// Any value not listed, including Iptal itself, maps to "İptal".
    /// </summary>
    public static string DurumAd(ModelEmirDurumu d) => d switch
    {
        ModelEmirDurumu.Planlandi => "Planlandı",
        ModelEmirDurumu.Uretimde => "Üretimde",
        ModelEmirDurumu.Bitti => "Bitti",
        _ => "İptal",
    };

    // ---------------------------------------------------------- model

    public UretimModel ModelKaydet(UretimModel g, IReadOnlyList<ModelMalzeme>? malzemeler = null)
    {
        Yaz();
        // The code is trimmed and upper-cased before the length and uniqueness checks, so " ab"
        // and "AB" count as the same code. A null code becomes "" and fails the length check.
        var kod = (g.Kod ?? "").Trim().ToUpperInvariant();
        if (kod.Length < 2)
            throw Hata("Model kodunu yazın.");
        if (string.IsNullOrWhiteSpace(g.Ad))
            throw Hata("Model adını yazın.");
        if (g.HedefMaliyetKurus < 0)
            throw Hata("Hedef maliyet eksi olamaz.");
        // The model's own Id is excluded, so saving an existing model with its unchanged code
        // passes. A new model arrives with Id 0.
        if (Db.UretimModelleri.Any(x => x.Kod == kod && x.Id != g.Id))
            throw Hata(kod + " kodlu model var.");
        if (g.VaryantGrupId is { } vg)
            Bul<VaryantGrup>(vg, "Varyant grubu");
        // A null list leaves the stored bill of materials untouched. An empty non-null list passes
        // these checks and then clears every material row of the model.
        if (malzemeler != null)
        {
            // Per-unit quantity must be positive and the waste percentage must lie within 0–100
            // inclusive.
            if (malzemeler.Any(x => x.AdetBasi <= 0 || x.FireYuzde is < 0 or > 100))
                throw Hata("Malzeme miktarı / fire geçersiz.");
            // Duplicate products are rejected because the replacement below writes one row per
            // product.
            if (malzemeler.GroupBy(x => x.UrunId).Any(x => x.Count() > 1))
                throw Hata("Aynı malzeme iki kez yazılmış.");
        }
        // The first SaveChanges is needed so that a newly added model has its Id before material
        // rows reference m.Id.
        return Db.Islem(() =>
        {
            // Id 0 creates a new model; any other Id loads and overwrites the existing one.
            var m = g.Id == 0 ? Db.UretimModelleri.Add(new UretimModel()).Entity
                : Bul<UretimModel>(g.Id, "Model");
            m.Kod = kod;
            m.Ad = Temiz(g.Ad, 120);
            m.Sezon = Temiz(g.Sezon, 30);
            m.VaryantGrupId = g.VaryantGrupId;
            m.HedefMaliyetKurus = g.HedefMaliyetKurus;
            m.Aktif = g.Aktif;
            m.Not = Temiz(g.Not, 1000);
            Db.SaveChanges();
            if (malzemeler != null)
            {
                // Every referenced product is looked up with Bul before the old rows are removed.
                foreach (var mm in malzemeler)
                    Bul<Urun>(mm.UrunId, "Malzeme");
                // Materials are replaced wholesale: all old rows for the model are removed, then
                // the given list is added.
                Db.ModelMalzemeleri.RemoveRange(
                    Db.ModelMalzemeleri.Where(x => x.ModelId == m.Id));
                foreach (var mm in malzemeler)
                    Db.ModelMalzemeleri.Add(new ModelMalzeme
                    {
                        ModelId = m.Id, UrunId = mm.UrunId,
                        AdetBasi = mm.AdetBasi, FireYuzde = mm.FireYuzde,
                    });
                Db.SaveChanges();
            }
            return m;
        });
    }

    /// <summary>
    /// Passive models are left out; the rest are ordered by code.
    /// </summary>
    public List<UretimModel> Modeller()
    {
        Gor();
        return Db.UretimModelleri.AsNoTracking().Where(x => x.Aktif)
            .OrderBy(x => x.Kod).ToList();
    }

    public List<ModelMalzeme> Malzemeler(int modelId)
    {
        Gor();
        return Db.ModelMalzemeleri.AsNoTracking().Where(x => x.ModelId == modelId).ToList();
    }

    // ------------------------------------------------------------ emir

    /// <summary>
    /// Emir satırı: "Renk; Beden; Adet" (düz) ya da "Renk; S:1 M:2 L:2; Seri
    /// adedi" (asorti — beden başı × seri sayısı). Ör. S:1 M:2 L:2 asorti,
    /// 20 seri ise satır S=20, M=40, L=40 olur.
    /// </summary>
    public static List<EmirHucre> SatirCoz(string satir)
    {
        // The line must split into exactly three trimmed parts, with colour and size non-empty. An
        // empty third part fails TryParse.
        var p = (satir ?? "").Split(';', StringSplitOptions.TrimEntries);
        if (p.Length != 3 || p[0] == "" || p[1] == "")
            throw Hata("Satır anlaşılamadı: “" + satir
                + "” (Renk; Beden; Adet ya da Renk; S:1 M:2; Seri)");
        if (!int.TryParse(p[2], out var seri) || seri < 0)
            throw Hata("Adet / seri sayı olmalı: “" + satir + "”");
        // Without a colon the second part is a single size and the third is its count, e.g.
        // "Siyah; M; 12" gives one cell M=12.
        if (!p[1].Contains(':'))
            return new List<EmirHucre> { new EmirHucre(p[0], p[1], seri) };
        var liste = new List<EmirHucre>();
        // Assortment entries may be separated by spaces or commas. Each entry's count is
        // multiplied by the series count, e.g. "Lacivert; S:1,M:3; 10" gives S=10, M=30. Zero
        // counts are allowed here; EmirAc drops them.
        foreach (var parca in p[1].Split(new[] { ' ', ',' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var b = parca.Split(':', StringSplitOptions.TrimEntries);
            if (b.Length != 2 || b[0] == "" || !int.TryParse(b[1], out var adet) || adet < 0)
                throw Hata("Asorti anlaşılamadı: “" + parca + "” (ör. S:1 M:2 L:2)");
            // Duplicate sizes are compared by exact string, so "S" and "s" are treated as
            // different sizes.
            if (liste.Any(x => x.Beden == b[0]))
                throw Hata("Asortide " + b[0] + " iki kez yazılmış.");
            liste.Add(new EmirHucre(p[0], b[0], adet * seri));
        }
        return liste;
    }

    public ModelEmir EmirAc(int modelId, IReadOnlyList<EmirHucre> hucreler,
        int? cariId = null, DateOnly? termin = null, string not = "")
    {
        Yaz();
        var model = Bul<UretimModel>(modelId, "Model");
        // Orders cannot be opened for a passive model.
        if (!model.Aktif)
            throw Hata("Model pasif.");
        // Zero-count cells are dropped before validation, so a list of only zeros is rejected as
        // empty.
        var hs = hucreler.Where(x => x.Adet != 0).ToList();
        if (hs.Count == 0)
            throw Hata("En az bir renk / beden adedi yazın.");
        if (hs.Any(x => x.Adet < 0))
            throw Hata("Adet eksi olamaz.");
        // Duplicates are detected on the trimmed colour/size pair.
        if (hs.GroupBy(x => (x.Renk.Trim(), x.Beden.Trim())).Any(x => x.Count() > 1))
            throw Hata("Aynı renk / beden iki kez yazılmış.");
        if (cariId is { } c)
            Bul<Cari>(c, "Müşteri");
        // Varyant grubu varsa renk+beden ürünle eşleşir.
        var varyantlar = model.VaryantGrupId is { } vg
            ? Db.UrunVaryantlari.AsNoTracking().Where(x => x.GrupId == vg).ToList()
            : new List<UrunVaryant>();
        return Db.Islem(() =>
        {
            // The order number comes from the "ME" sequence. The SaveChanges that follows gives
            // the order the Id its cells need.
            var emir = Db.ModelEmirleri.Add(new ModelEmir
            {
                No = Db.SiradakiNo("ME"), ModelId = model.Id, CariId = cariId,
                Tarih = Bugun, Termin = termin, Not = Temiz(not, 1000),
            }).Entity;
            Db.SaveChanges();
            foreach (var h in hs)
            {
                var renk = Temiz(h.Renk, 40);
                var b = Temiz(h.Beden, 20);
                var urunId = varyantlar
                    .FirstOrDefault(v => v.Renk == renk && v.Beden == b)?.UrunId;
                if (varyantlar.Count > 0 && urunId == null)
                    throw Hata($"{model.Kod}: {renk} {b} varyant grubunda yok.");
                Db.ModelEmirAdetleri.Add(new ModelEmirAdet
                {
                    EmirId = emir.Id, Renk = renk, Beden = b,
                    UrunId = urunId, Planlanan = h.Adet,
                });
            }
            Db.SaveChanges();
            return emir;
        });
    }

    /// <summary>
    /// Açık adetten malzeme ihtiyacı = Σ(açık × malzeme/adet × (1 + fire)),
    /// stoktaki karşılığıyla.
    /// </summary>
    public List<MalzemePlan> MalzemeIhtiyaci(int emirId)
    {
        Gor();
        var emir = Bul<ModelEmir>(emirId, "Emir");
        // Open quantity per cell is planned minus cut, floored at zero, so over-cut cells do not
        // reduce the total. Example: planned 100, cut 40 gives 60.
        var kalan = Db.ModelEmirAdetleri.AsNoTracking().Where(x => x.EmirId == emir.Id)
            .ToList().Sum(x => Math.Max(0, x.Planlanan - x.Kesilen));
        var st = new StokServisi(Db, O);
        return Db.ModelMalzemeleri.AsNoTracking().Where(x => x.ModelId == emir.ModelId)
            .ToList()
            .Select(mm =>
            {
                var u = Bul<Urun>(mm.UrunId, "Malzeme");
                // With kalan 60, AdetBasi 1.2 and FireYuzde 5, the requirement is 60 × 1.2 × 1.05
                // = 75.6, rounded to three decimals.
                var ihtiyac = Math.Round(kalan * mm.AdetBasi * (1 + mm.FireYuzde / 100m), 3);
                // When the stock module is off, stock counts as 0, so the whole requirement shows
                // as shortage. With 50 in stock the shortage above is 25.6.
                var stok = O.ModulAcik("stok") ? st.Stok(u.Id) : 0;
                return new MalzemePlan(u, ihtiyac, stok, Math.Max(0, ihtiyac - stok));
            }).ToList();
    }

    /// <summary>
    /// Kesim: hücreye kesilen adet — stok modülü açıksa malzeme otomatik
    /// tüketilir (MK çıkışı, maliyeti emre eklenir). Kesim tarihi bugünden
    /// ileri olamaz; dönem kilitliyse hata. Emir üretimde'ye geçer.
    /// </summary>
    public void Kesim(int emirId, IReadOnlyDictionary<int, int> hucreAdet,
        DateOnly? tarih = null)
    {
        Yaz();
        // The date defaults to today, and future dates are rejected before the period lock check.
        var gun = tarih ?? Bugun;
        if (gun > Bugun)
            throw Hata("İleri tarihli kesim girilemez.");
        // An empty dictionary is also rejected, because All returns true on an empty set.
        if (hucreAdet.Values.Any(x => x < 0) || hucreAdet.Values.All(x => x == 0))
            throw Hata("Kesilen adetleri yazın.");
        KilitDenetle(gun);
        Db.Islem(() =>
        {
            var emir = Bul<ModelEmir>(emirId, "Emir");
            // Both Planlandi and Uretimde orders can be cut, so repeated cuts are allowed until
            // the order closes.
            if (emir.Durum is ModelEmirDurumu.Iptal or ModelEmirDurumu.Bitti)
                throw Hata("Emir kapalı.");
            var adetler = Db.ModelEmirAdetleri.Where(x => x.EmirId == emir.Id).ToList();
            var toplam = 0;
            // Only positive entries are applied. Each key must be the Id of one of this order's
            // cells, and a cell cannot be cut beyond its plan. Example: planned 50, cut 30,
            // entering 25 fails with "kalan 20".
            foreach (var kv in hucreAdet.Where(x => x.Value > 0))
            {
                var a = adetler.FirstOrDefault(x => x.Id == kv.Key)
                    ?? throw Hata("Hücre bu emre ait değil.");
                if (a.Kesilen + kv.Value > a.Planlanan)
                    throw Hata($"{a.Renk} {a.Beden}: kalan {a.Planlanan - a.Kesilen} adet.");
                a.Kesilen += kv.Value;
                toplam += kv.Value;
            }
            // Malzeme otomatik tüketimi (stok modülü açıksa; yazma izni gerekir).
            if (O.ModulAcik("stok"))
            {
                // When the stock module is open, cutting also requires stock write permission,
                // checked through O.Yaz.
                O.Yaz("stok", "stok.yaz");
                var st = new StokServisi(Db, O);
                foreach (var mm in Db.ModelMalzemeleri.AsNoTracking()
                             .Where(x => x.ModelId == emir.ModelId).ToList())
                {
                    var u = Bul<Urun>(mm.UrunId, "Malzeme");
                    // Consumption uses only this call's cut total, with the same formula as
                    // MalzemeIhtiyaci. Example: toplam 30, AdetBasi 0.8, fire 10 gives 26.4.
                    var t = Math.Round(toplam * mm.AdetBasi * (1 + mm.FireYuzde / 100m), 3);
                    // A quantity that rounds to zero at three decimals is skipped, so no movement
                    // or cost is recorded for it.
                    if (t <= 0)
                        continue;
                    // The average cost is read before the outgoing movement is added. The movement
                    // carries a negative quantity and a number from the "MK" sequence.
                    var maliyet = st.OrtalamaMaliyet(u.Id);
                    st.Ekle(StokHareketTuru.UretimTuketim, u, st.VarsayilanDepo(u),
                        -t, Db.SiradakiNo("MK"), maliyet,
                        $"{emir.No} kesim ({toplam} adet)");
                    // Cost is average cost × quantity, rounded away from zero to a whole kuruş.
                    // Example: 1250 × 26.4 = 33000 is added to MalzemeKurus.
                    emir.MalzemeKurus += (long)Math.Round(maliyet * t,
                        MidpointRounding.AwayFromZero);
                }
            }
            // Status is set to Uretimde on every cut, which is what lets FasonGonder and Bitir
            // proceed.
            emir.Durum = ModelEmirDurumu.Uretimde;
            Db.SaveChanges();
            Db.Kaydet("model.kesim", "ModelEmir", emir.No, $"{toplam} adet");
        });
    }

    // ------------------------------------------------------------ fason

    public ModelFason FasonGonder(int emirId, string asama, int fasoncuCariId,
        int adet, long birimFiyatKurus, int kdvOran = 20, DateOnly? tarih = null)
    {
        Yaz();
        if (!FasonAsamalari.Contains(asama))
            throw Hata("Aşama geçersiz.");
        // Quantity must be positive, price non-negative and the VAT rate within 0–100.
        if (adet <= 0 || birimFiyatKurus < 0 || kdvOran is < 0 or > 100)
            throw Hata("Adet / fiyat geçersiz.");
        var gun = tarih ?? Bugun;
        if (gun > Bugun)
            throw Hata("İleri tarihli gönderim girilemez.");
        var emir = Bul<ModelEmir>(emirId, "Emir");
        // Requires Uretimde, so sending needs at least one cut and stops once the order is Bitti
        // or İptal.
        if (emir.Durum != ModelEmirDurumu.Uretimde)
            throw Hata("Önce kesim yapın.");
        Bul<Cari>(fasoncuCariId, "Fasoncu");
        var kesim = Db.ModelEmirAdetleri.AsNoTracking().Where(x => x.EmirId == emir.Id)
            .ToList().Sum(x => x.Kesilen);
        // Only this stage counts: everything ever sent to it minus its waste, including units
        // already returned. Example: cut 100, Dikim sent 60 with 5 waste gives 55, so at most 45
        // more can go to Dikim. Other stages have their own limits.
        var yola = Db.ModelFasonlari.AsNoTracking()
            .Where(x => x.EmirId == emir.Id && x.Asama == asama)
            .ToList().Sum(x => x.Gonderilen - x.Fire);
        if (yola + adet > kesim)
            throw Hata($"{asama}: kesilen {kesim}, bu aşamaya gönderilmiş {yola}.");
        // The send is saved with a single SaveChanges; returns are recorded later by FasonDonus.
        var f = Db.ModelFasonlari.Add(new ModelFason
        {
            EmirId = emir.Id, Asama = asama, FasoncuCariId = fasoncuCariId,
            BirimFiyatKurus = birimFiyatKurus, KdvOran = kdvOran,
            Gonderim = gun, Gonderilen = adet,
        }).Entity;
        Db.SaveChanges();
        return f;
    }

    /// <summary>
    /// Dönüş: dönen adet × birim fiyat emrin fason bedeline eklenir; muhasebe
    /// modülü açık ve yazma izni varsa aynı tutar otomatik Alış olarak
    /// işlenir. Fire adeti bedelsiz düşer.
    /// </summary>
    public void FasonDonus(int fasonId, int donen, int fire, DateOnly? tarih = null)
    {
        Yaz();
        // Both counts must be non-negative and at least one must be positive.
        if (donen < 0 || fire < 0 || donen + fire == 0)
            throw Hata("Dönen / fire adedini yazın.");
        var gun = tarih ?? Bugun;
        if (gun > Bugun)
            throw Hata("İleri tarihli dönüş girilemez.");
        KilitDenetle(gun);
        Db.Islem(() =>
        {
            var f = Bul<ModelFason>(fasonId, "Fason");
            // Returned plus waste can never exceed what was sent. Example: sent 50, returned 30,
            // waste 5 leaves 15, so 16 fails.
            if (f.Donen + f.Fire + donen + fire > f.Gonderilen)
                throw Hata($"Fasonda kalan {f.Gonderilen - f.Donen - f.Fire} adet.");
            var emir = Bul<ModelEmir>(f.EmirId, "Emir");
            f.Donen += donen;
            f.Fire += fire;
            // Donus keeps only the date of the latest return.
            f.Donus = gun;
            // Only good returned units are charged; waste and zero-price jobs add nothing to the
            // order's cost.
            if (donen > 0 && f.BirimFiyatKurus > 0)
            {
                // Example: 40 returned at 300 kuruş adds 12000 to FasonKurus.
                var bedel = donen * f.BirimFiyatKurus;
                emir.FasonKurus += bedel;
                // Without the accounting module or its write permission, the cost still goes to
                // the order and no purchase document is created. BelgeId holds the most recent
                // document's Id, so each later return overwrites it.
                if (O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
                {
                    f.BelgeId = new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
                    {
                        Tur = BelgeTuru.Alis, CariId = f.FasoncuCariId,
                        Tarih = gun, KdvDahil = false,
                        Aciklama = emir.No + " fason " + f.Asama,
                        Kalemler = new List<BelgeKalem>
                        {
                            new()
                            {
                                Aciklama = emir.No + " " + f.Asama + " fason işçiliği",
                                Miktar = donen, Birim = "adet",
                                BirimFiyatKurus = f.BirimFiyatKurus, KdvOran = f.KdvOran,
                            },
                        },
                    }).Id;
                }
            }
            Db.SaveChanges();
        });
    }

    /// <summary>
    /// Biten giriş: hücreye iyi / fire adet eklenir (en çok kesilen − fasonda
    /// dönmemiş − fason firesi − önceden işlenen); tüm hücreler planlanana
    /// ulaşınca Bitti. İyi adet, ürünü bağlıysa (malzeme + fason) ÷ kesilen
    /// birim maliyetle stoğa girer.
    /// </summary>
    public void Bitir(int emirId, IReadOnlyDictionary<int, (int Iyi, int Fire)> hucre, DateOnly? tarih = null)
    {
        Yaz();
        var gun = tarih ?? Bugun;
        if (gun > Bugun)
            throw Hata("İleri tarihli giriş girilemez.");
        // Negative counts are rejected, and so are all-zero or empty inputs.
        if (hucre.Values.Any(x => x.Iyi < 0 || x.Fire < 0) || hucre.Values.All(x => x.Iyi + x.Fire == 0))
            throw Hata("Biten / fire adetlerini yazın.");
        KilitDenetle(gun);
        Db.Islem(() =>
        {
            var emir = Bul<ModelEmir>(emirId, "Emir");
            // Only Uretimde orders accept finished entries, so Planlandi, Bitti and İptal are
            // refused.
            if (emir.Durum != ModelEmirDurumu.Uretimde)
                throw Hata("Emir üretimde değil.");
            var adetler = Db.ModelEmirAdetleri.Where(x => x.EmirId == emir.Id).ToList();
            // Open outsourcing is summed across all stages.
            var yolda = FasondaAcik(emir.Id);
            var fasonFire = Db.ModelFasonlari.AsNoTracking().Where(x => x.EmirId == emir.Id)
                .Sum(x => x.Fire);
            var kesilen = adetler.Sum(x => x.Kesilen);
            var iyiToplam = hucre.Values.Sum(x => x.Iyi);
            // Example: cut 100, 20 still at outsourcing, 3 outsourcing waste and 50 already
            // finished or wasted leaves 27 processable.
            var islenebilir = kesilen - yolda - fasonFire - adetler.Sum(x => x.Biten + x.Fire);
            if (iyiToplam + hucre.Values.Sum(x => x.Fire) > islenebilir)
                throw Hata($"En çok {islenebilir} adet işlenebilir (fasonda dönmemiş {yolda}, fason firesi {fasonFire}).");
            // Unit cost is the total cost so far divided by total cut. Example: 33000 + 12000 over
            // 30 cut gives 1500. Costs from later returns raise the unit cost of later entries.
            var birim = kesilen > 0
                ? (long)Math.Round((decimal)(emir.MalzemeKurus + emir.FasonKurus) / kesilen,
                    MidpointRounding.AwayFromZero)
                : 0;
            // İyi adet, ürünü bağlıysa birim maliyetle stoğa girer.
            var st = O.ModulAcik("stok") && O.Var("stok.yaz")
                ? new StokServisi(Db, O) : null;
            foreach (var kv in hucre.Where(x => x.Value.Iyi + x.Value.Fire > 0))
            {
                var (iyi, fire) = kv.Value;
                var a = adetler.FirstOrDefault(x => x.Id == kv.Key)
                    ?? throw Hata("Hücre bu emre ait değil.");
                // Each cell is also limited by its own cut quantity, besides the order-wide limit
                // above.
                if (a.Biten + a.Fire + iyi + fire > a.Kesilen)
                    throw Hata($"{a.Renk} {a.Beden}: kesilen {a.Kesilen}, bitmiş + fire {a.Biten + a.Fire}.");
                a.Biten += iyi;
                a.Fire += fire;
                // Stock entry happens only for good units of cells linked to a product, at the
                // unit cost above, with an "MB" sequence number.
                if (iyi > 0 && a.UrunId is { } uid && st != null)
                    st.Ekle(StokHareketTuru.UretimGiris, Bul<Urun>(uid, "Ürün"),
                        st.VarsayilanDepo(Bul<Urun>(uid, "Ürün")), iyi,
                        Db.SiradakiNo("MB"), birim, $"{emir.No} {a.Renk} {a.Beden}");
            }
            // The order becomes Bitti only when every cell's finished plus waste reaches its plan.
            // Otherwise it stays Uretimde.
            if (adetler.All(x => x.Biten + x.Fire >= x.Planlanan))
                emir.Durum = ModelEmirDurumu.Bitti;
            Db.SaveChanges();
            Db.Kaydet("model.bitti", "ModelEmir", emir.No, $"{iyiToplam} adet");
        });
    }

    /// <summary>
    /// Emri bırak (Bitti dışından): kesilen var → Bitti, hiç kesmediysen İptal.
    /// Fasonda dönmemiş kesim varken kapatılamaz.
    /// </summary>
    public void Kapat(int emirId, string neden)
    {
        Yaz();
        // A reason is required because it is appended to the order's note.
        if (string.IsNullOrWhiteSpace(neden))
            throw Hata("Nedeni yazın.");
        var emir = Bul<ModelEmir>(emirId, "Emir");
        if (emir.Durum is ModelEmirDurumu.Iptal or ModelEmirDurumu.Bitti)
            throw Hata("Emir kapalı.");
        // Any unit still out at outsourcing blocks closing.
        if (FasondaAcik(emir.Id) > 0)
            throw Hata("Fasonda dönmemiş adet var.");
        // Any cut cell closes the order as Bitti; an order never cut becomes İptal.
        emir.Durum = Db.ModelEmirAdetleri.Any(x => x.EmirId == emir.Id && x.Kesilen > 0)
            ? ModelEmirDurumu.Bitti : ModelEmirDurumu.Iptal;
        // The trim strips the separator left when the note was empty. Example: empty note with
        // reason "X" gives "Kapatıldı: X".
        emir.Not = Temiz((emir.Not + " · Kapatıldı: " + neden).Trim(' ', '·'), 1000);
        Db.SaveChanges();
    }

    /// <summary>
    /// Sent minus returned minus waste, summed over every stage of the order. Rows are materialised
    /// before summing.
    /// </summary>
    private int FasondaAcik(int emirId) =>
        Db.ModelFasonlari.AsNoTracking().Where(x => x.EmirId == emirId)
            .ToList().Sum(x => x.Gonderilen - x.Donen - x.Fire);

    /// <summary>
    /// By default only Planlandi and Uretimde orders are returned, newest Id first; hepsi includes
    /// closed ones.
    /// </summary>
    public List<ModelEmir> Emirler(bool hepsi = false)
    {
        Gor();
        return Db.ModelEmirleri.AsNoTracking()
            .Where(x => hepsi || x.Durum == ModelEmirDurumu.Planlandi
                || x.Durum == ModelEmirDurumu.Uretimde)
            .OrderByDescending(x => x.Id).ToList();
    }

    public List<ModelEmirAdet> Hucreler(int emirId)
    {
        Gor();
        return Db.ModelEmirAdetleri.AsNoTracking().Where(x => x.EmirId == emirId)
            .OrderBy(x => x.Renk).ThenBy(x => x.Id).ToList();
    }

    public List<ModelFason> Fasonlar(int emirId)
    {
        Gor();
        return Db.ModelFasonlari.AsNoTracking().Where(x => x.EmirId == emirId)
            .OrderBy(x => x.Id).ToList();
    }

    /// <summary>Emrin özeti (maliyetler model maliyeti yetkisiyle): planlanan / kesilen /
    /// bitmiş / fire / fason açık / malzeme+fason bedeli / birim maliyet / hedef.</summary>
    public EmirOzet Ozet(int emirId)
    {
        Gor();
        // First throws InvalidOperationException if the order or model Id does not exist.
        var emir = Db.ModelEmirleri.AsNoTracking().First(x => x.Id == emirId);
        var model = Db.UretimModelleri.AsNoTracking().First(x => x.Id == emir.ModelId);
        var hs = Db.ModelEmirAdetleri.AsNoTracking().Where(x => x.EmirId == emir.Id).ToList();
        var bedel = emir.MalzemeKurus + emir.FasonKurus;
        var kesilen = hs.Sum(x => x.Kesilen);
        // Without the model.maliyet permission, cost, unit cost and target come back as 0, 0 and
        // null. Fire counts both cell waste and outsourcing waste.
        bool maliyet = O.Var("model.maliyet");
        return new EmirOzet(emir,
            model.Kod + " " + model.Ad,
            hs.Sum(x => x.Planlanan),
            kesilen,
            hs.Sum(x => x.Biten),
            hs.Sum(x => x.Fire) + Db.ModelFasonlari.AsNoTracking().Where(x => x.EmirId == emir.Id).Sum(x => x.Fire),
            FasondaAcik(emir.Id),
            maliyet ? bedel : 0,
            maliyet && kesilen > 0 ? (long)Math.Round((decimal)bedel / kesilen, MidpointRounding.AwayFromZero) : null,
            maliyet ? model.HedefMaliyetKurus : 0);
    }

    public RaporTablo MaliyetRaporu()
    {
        // This report needs the model.maliyet view permission instead of model.gor.
        O.Gor("model", "model.maliyet");
        var tablo = new RaporTablo
        {
            Baslik = "Model üretim maliyeti",
            AltBaslik = "Adet maliyeti = (malzeme + fason) ÷ kesilen",
            Sutunlar = new List<Sutun>
            {
                new("Emir", SutunTuru.Metin, 1, false),
                new("Model", SutunTuru.Metin, 1.6, false),
                new("Planlanan", SutunTuru.Sayi, 1, true),
                new("Kesilen", SutunTuru.Sayi, 1, true),
                new("Biten", SutunTuru.Sayi, 1, true),
                new("Fire", SutunTuru.Sayi, 1, true),
                new("Maliyet", SutunTuru.Para, 1, true),
                new("Adet maliyeti", SutunTuru.Para, 1, false),
                new("Hedef", SutunTuru.Para, 1, false),
            },
        };
        // İptal orders are skipped. Each remaining order gets its own Ozet call, which checks
        // permission and queries the database again.
        foreach (var emir in Emirler(hepsi: true).Where(x => x.Durum != ModelEmirDurumu.Iptal))
        {
            var o = Ozet(emir.Id);
            // A zero target is written as null so the cell stays empty.
            tablo.Satirlar.Add(new object?[]
            {
                emir.No, o.Model, o.Planlanan, o.Kesilen, o.Biten, o.Fire,
                o.Maliyet, o.AdetMaliyet,
                o.Hedef == 0 ? null : o.Hedef,
            });
        }
        return tablo;
    }
}
