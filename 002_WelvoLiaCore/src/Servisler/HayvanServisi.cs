/*
 * Keeps herd records for livestock: animal cards, a per-animal event history (insemination,
 * pregnancy results, births, vaccines, treatments, weighings, drying off), milk records and
 * deliveries, feed use, and reports derived from these. Public methods check input first and then
 * write through Db; most of them first call Gor or Yaz. Derived views (expected births, withdrawal
 * list, daily gain, herd summary) are built in memory from rows loaded with AsNoTracking. Cikar
 * and SutTeslimEt reuse Arinmadakiler to block or flag animals under withdrawal. Sales and milk
 * deliveries also post a sales document through MuhasebeServisi when both muhasebe checks on O
 * pass, and feed taken from stock posts a movement through StokServisi.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Hayvancılık modülü — süt/et sığır ve küçükbaş işletme. Sürü, doğum-laktasyon-kuruya takibi,
/// gebelik ve beklenen doğum, sağım/süt üretimi, aşı-tedavi-arınma, süt teslimi ve yem.
/// Hayvan satışı ve süt teslimi, muhasebe modülü açıksa satış belgesi olarak kaydedilir.
/// </summary>
public sealed class HayvanServisi : ServisTemeli
{
    public HayvanServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>Hayvan türü → tipik gebelik süresi (gün). 0: tanımsız (beklenen doğum üretilmez).</summary>
    public static int GebelikGun(string tur) => tur switch
    {
        "Sığır" => 283,
        "Manda" => 310,
        "Koyun" or "Keçi" => 150,
        "At" => 340,
        _ => 0,
    };

    /// <summary>Kayıtta kabul edilen hayvan türleri.</summary>
    public static readonly string[] Turler = ["Sığır", "Manda", "Koyun", "Keçi", "At", "Diğer"];

    /// <summary>
    /// The discard arm maps every value other than Aktif, Satildi and Oldu to "Kesildi".
    /// </summary>
    public static string DurumAd(HayvanDurumu d) => d switch
    {
        HayvanDurumu.Aktif => "Aktif",
        HayvanDurumu.Satildi => "Satıldı",
        HayvanDurumu.Oldu => "Öldü",
        _ => "Kesildi",
    };

    /// <summary>
    /// Used in validation messages as well as labels; any value not listed shows as "Not".
    /// </summary>
    public static string OlayAd(HayvanOlayTuru t) => t switch
    {
        HayvanOlayTuru.Tohumlama => "Tohumlama",
        HayvanOlayTuru.GebelikPozitif => "Gebelik (+)",
        HayvanOlayTuru.GebelikNegatif => "Gebelik (−)",
        HayvanOlayTuru.Dogum => "Doğum",
        HayvanOlayTuru.Asi => "Aşı",
        HayvanOlayTuru.Tedavi => "Tedavi",
        HayvanOlayTuru.Tartim => "Tartım",
        HayvanOlayTuru.Kuruya => "Kuruya ayırma",
        _ => "Not",
    };

    /// <summary>
    /// Gor is called by read methods and Yaz by write methods, each passing the module name and a
    /// key string to O.
    /// </summary>
    private void Gor() => O.Gor("hayvan", "hayvan.gor");
    private void Yaz() => O.Yaz("hayvan", "hayvan.yaz");

    /// <summary>Küpe numarasını büyük harfe çevirir; harf ve rakam dışındaki karakterleri atar.</summary>
    public static string KupeNorm(string k) =>
        new((k ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    // ------------------------------------------------------------------------
    // Sürü kartı
    // ------------------------------------------------------------------------

    /// <summary>Yeni hayvan ya da bilgi düzeltmesi (küpe, tür, cinsiyet, doğum tarihi, annesi, bölme).</summary>
    public Hayvan Kaydet(Hayvan g)
    {
        // Checks run before any entity is created or loaded, so a rejected input leaves Db
        // untouched.
        Yaz();
        // Example: "tr-12 345" becomes "TR12345"; the stored value is always this normalised form,
        // so the uniqueness test below compares like with like.
        string kupe = KupeNorm(g.KupeNo);
        // The length test runs after normalisation, so "ab-1" (normalised "AB1") is rejected.
        if (kupe.Length < 4) throw Hata("Küpe numarasını yazın.");
        if (!Turler.Contains(g.Tur)) throw Hata("Tür geçersiz.");
        // Only checked when a birth date is given; a missing birth date is allowed.
        if (g.DogumTarihi is { } d && d > Bugun) throw Hata("Doğum tarihi ileri olamaz.");
        if (g.AlisKurus < 0) throw Hata("Alış bedeli eksi olamaz.");
        // On edit, the record's own row is excluded by Id; for a new animal (Id 0) any existing
        // row with the same tag is a clash.
        if (Db.Hayvanlar.Any(x => x.KupeNo == kupe && x.Id != g.Id))
            throw Hata(kupe + " küpe numarası zaten kayıtlı.");
        // The female test runs before the self test, so a male pointing at itself gets the "must
        // be female" error.
        if (g.AnneId is int aid)
        {
            var anne = Bul<Hayvan>(aid, "Anne");
            if (!anne.Disi) throw Hata("Anne dişi olmalı.");
            if (anne.Id == g.Id) throw Hata("Hayvan kendi annesi olamaz.");
        }
        // Id 0 means a new animal: a blank entity is added and filled below. The inactive check
        // that follows is skipped for new rows, so their default Durum does not matter.
        var h = g.Id == 0 ? Db.Hayvanlar.Add(new Hayvan()).Entity : Bul<Hayvan>(g.Id, "Hayvan");
        if (h.Durum != HayvanDurumu.Aktif && g.Id != 0) throw Hata("Sürüden çıkmış hayvan değiştirilemez.");
        // Durum, CikisTarihi and BelgeId are not copied from the input; they change only through
        // Cikar.
        h.KupeNo = kupe;
        h.Ad = Temiz(g.Ad, 60);
        h.Tur = g.Tur;
        h.Irk = Temiz(g.Irk, 60);
        h.Disi = g.Disi;
        h.DogumTarihi = g.DogumTarihi;
        h.AnneId = g.AnneId;
        h.Bolme = Temiz(g.Bolme, 40);
        h.AlisKurus = g.AlisKurus;
        h.Not = Temiz(g.Not, 1000);
        // When OlayEkle calls this for a calf, the save happens inside that method's Db.Islem
        // call.
        Db.SaveChanges();
        return h;
    }

    /// <summary>Sürü listesi — varsayılan yalnız aktifler, hepsi açıkken çıkanlar da (türe göre).</summary>
    public List<Hayvan> Liste(bool hepsi = false)
    {
        Gor();
        // With hepsi false only Aktif animals are returned. Rows are sorted by type, then by tag.
        return Db.Hayvanlar.AsNoTracking()
            .Where(x => hepsi || x.Durum == HayvanDurumu.Aktif)
            .OrderBy(x => x.Tur).ThenBy(x => x.KupeNo)
            .ToList();
    }

    public List<HayvanOlay> Olaylar(int hayvanId)
    {
        Gor();
        // Newest first; Id breaks ties between events on the same date.
        return Db.HayvanOlaylari.AsNoTracking().Where(x => x.HayvanId == hayvanId)
            .OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).ToList();
    }

    /// <summary>
    /// Hayvana olay yazar. Doğumda yavru da kaydedilir, anneye bağlanır
    /// ve doğum ağırlığı verilmişse tartım olarak yazılır.
    /// </summary>
    public HayvanOlay OlayEkle(int hayvanId, HayvanOlayTuru tur, DateOnly tarih, string aciklama = "",
        decimal? deger = null, int arinmaGun = 0, long maliyet = 0, Hayvan? yavru = null, decimal? yavruKg = null)
    {
        Yaz();
        if (tarih > Bugun) throw Hata("İleri tarihli olay girilemez.");
        // yavruKg may be null; zero or negative weights are rejected, because the pattern `is <=
        // 0` never matches null.
        if (arinmaGun is < 0 or > 365 || maliyet < 0 || yavruKg is <= 0) throw Hata("Değerlerden biri geçersiz.");
        // A birth with a null calf also fails here, because yavru?.KupeNo is then null; this is
        // what lets the later yavru! dereference hold.
        if (tur == HayvanOlayTuru.Dogum && string.IsNullOrWhiteSpace(yavru?.KupeNo)) throw Hata("Yavrunun küpe numarasını yazın.");
        return Db.Islem(() =>
        {
            var h = Bul<Hayvan>(hayvanId, "Hayvan");
            if (h.Durum != HayvanDurumu.Aktif) throw Hata("Sürüden çıkmış hayvana olay girilmez.");
            if (h.DogumTarihi is { } dd && tarih < dd) throw Hata("Olay doğum tarihinden önce olamaz.");
            // `is` binds tighter than `&&`, so this reads as "the type is one of the five
            // female-only events AND the animal is male".
            if (tur is HayvanOlayTuru.Tohumlama or HayvanOlayTuru.GebelikPozitif
                or HayvanOlayTuru.GebelikNegatif or HayvanOlayTuru.Dogum or HayvanOlayTuru.Kuruya
                && !h.Disi)
                throw Hata(OlayAd(tur) + " yalnız dişi hayvanda girilir.");
            // A null weight fails too, because `deger is > 0` is false for null.
            if (tur == HayvanOlayTuru.Tartim && !(deger is > 0)) throw Hata("Tartımda ağırlığı (kg) yazın.");
            if (tur is HayvanOlayTuru.Asi or HayvanOlayTuru.Tedavi && string.IsNullOrWhiteSpace(aciklama))
                throw Hata("Aşı / ilaç adını yazın.");
            // SonTohumlama includes the event date itself, so an insemination and a result entered
            // on the same day are accepted.
            if (tur is HayvanOlayTuru.GebelikPozitif or HayvanOlayTuru.GebelikNegatif)
            {
                // Gebelik sonucu, ancak önceki bir tohumlamanın ARDINDAN anlamlıdır.
                var son = SonTohumlama(h.Id, tarih);
                if (son is null) throw Hata("Önce tohumlama kaydı girin.");
            }
            var olay = Db.HayvanOlaylari.Add(new HayvanOlay
            {
                HayvanId = h.Id, Tarih = tarih, Tur = tur, Deger = deger,
                Aciklama = Temiz(aciklama, 300),
                ArinmaGun = tur == HayvanOlayTuru.Tedavi ? arinmaGun : 0,
                MaliyetKurus = maliyet,
            }).Entity;
            Db.SaveChanges();

            if (tur == HayvanOlayTuru.Dogum)
            {
                // The calf goes through Kaydet, so it gets the same tag normalisation, duplicate
                // check and mother check. It takes the mother's type and pen, her breed when none
                // is given, and the event date as its birth date.
                var y = Kaydet(new Hayvan
                {
                    KupeNo = yavru!.KupeNo, Ad = yavru.Ad, Tur = h.Tur, Irk = string.IsNullOrWhiteSpace(yavru.Irk) ? h.Irk : yavru.Irk,
                    Disi = yavru.Disi, DogumTarihi = tarih, AnneId = h.Id, Bolme = h.Bolme,
                });
                // The calf link and the optional birth-weight weighing are saved together by the
                // next SaveChanges.
                olay.YavruId = y.Id;
                if (yavruKg is { } ytg)
                    Db.HayvanOlaylari.Add(new HayvanOlay { HayvanId = y.Id, Tarih = tarih, Tur = HayvanOlayTuru.Tartim, Deger = ytg, Aciklama = "Doğum ağırlığı" });
                Db.SaveChanges();
            }
            return olay;
        });
    }

    /// <summary>
    /// Casting to DateOnly? makes Max return null when there is no matching insemination, instead
    /// of failing on an empty set.
    /// </summary>
    private DateOnly? SonTohumlama(int hayvanId, DateOnly oncesi) => Db.HayvanOlaylari.AsNoTracking()
        .Where(x => x.HayvanId == hayvanId && x.Tur == HayvanOlayTuru.Tohumlama && x.Tarih <= oncesi)
        .Max(x => (DateOnly?)x.Tarih);

    /// <summary>
    /// Aktif dişilerden GEBELİĞİ SÜRÜYOR olanlar: son tohumlama + tür gebeliği, o tohumlamadan sonra
    /// ne doğum ne gebelik sonucu yoksa. GebelikPozitif varsa "doğrulandı" işareti taşınır.
    /// </summary>
    public List<BeklenenDogum> BeklenenDogumlar()
    {
        Gor();
        var hayvanlar = Db.Hayvanlar.AsNoTracking()
            .Where(x => x.Durum == HayvanDurumu.Aktif && x.Disi).ToList();
        var olaylar = Db.HayvanOlaylari.AsNoTracking()
            .Where(x => x.Tur == HayvanOlayTuru.Tohumlama || x.Tur == HayvanOlayTuru.Dogum
                        || x.Tur == HayvanOlayTuru.GebelikNegatif || x.Tur == HayvanOlayTuru.GebelikPozitif)
            .ToList().ToLookup(x => x.HayvanId);
        var liste = new List<BeklenenDogum>();
        foreach (var h in hayvanlar)
        {
            // Types for which GebelikGun returns 0, such as "Diğer", never produce an expected
            // birth.
            int gun = GebelikGun(h.Tur);
            if (gun == 0) continue;
            // Only the latest insemination counts; earlier cycles are ignored.
            var son = olaylar[h.Id].Where(x => x.Tur == HayvanOlayTuru.Tohumlama).OrderByDescending(x => x.Tarih).FirstOrDefault();
            if (son is null) continue;
            // O tohumlamadan sonra gebelik tutmadıysa ya da doğum olduysa listeye girmez.
            if (olaylar[h.Id].Any(x => x.Tarih >= son.Tarih && x.Tur is HayvanOlayTuru.GebelikNegatif or HayvanOlayTuru.Dogum)) continue;
            // Example: for a Sığır inseminated 100 days ago, the expected date is insemination +
            // 283 days and the remaining days are 183. The remaining value turns negative once the
            // date has passed.
            var bek = son.Tarih.AddDays(gun);
            liste.Add(new BeklenenDogum(h, son.Tarih, bek, bek.DayNumber - Bugun.DayNumber,
                olaylar[h.Id].Any(x => x.Tarih >= son.Tarih && x.Tur == HayvanOlayTuru.GebelikPozitif)));
        }
        return liste.OrderBy(x => x.Beklenen).ToList();
    }

    /// <summary>Arınma süresi bitmemiş tedavi gören aktif hayvanlar.</summary>
    public List<Arinma> Arinmadakiler(DateOnly? gun = null)
    {
        Gor();
        var gun2 = gun ?? Bugun;
        // Withdrawal runs until treatment date + ArinmaGun, with that end day excluded. Example: a
        // treatment on day T with 3 days is listed on T+2 but not on T+3.
        var ol = Db.HayvanOlaylari.AsNoTracking().Where(x => x.Tur == HayvanOlayTuru.Tedavi && x.ArinmaGun > 0).ToList()
            .Where(x => x.Tarih.AddDays(x.ArinmaGun) > gun2).ToList();
        var ids = ol.Select(x => x.HayvanId).Distinct().ToList();
        // Animals that have left the herd are dropped even if their withdrawal has not ended.
        var hay = Db.Hayvanlar.AsNoTracking().Where(x => ids.Contains(x.Id) && x.Durum == HayvanDurumu.Aktif).ToDictionary(x => x.Id);
        return ol.Where(x => hay.ContainsKey(x.HayvanId)).GroupBy(x => x.HayvanId)
            .Select(g =>
            {
                // Aynı hayvana birden çok ilaç: EN UZUN bitiş yazılır; satış BUNA göre engellenir.
                var en = g.OrderByDescending(x => x.Tarih.AddDays(x.ArinmaGun)).First();
                return new Arinma(hay[g.Key], en.Aciklama, en.Tarih.AddDays(en.ArinmaGun));
            })
            .OrderBy(x => x.Bitis).ToList();
    }

    /// <summary>
    /// Çıkış (satış / kesim / kayıp). Satışta, muhasebe modülü açıksa alıcıya satış belgesi kaydedilir.
    /// Arınmadaki hayvan satılamaz ve kesilemez.
    /// </summary>
    public void Cikar(int hayvanId, HayvanDurumu durum, DateOnly tarih, int? aliciCariId = null, long bedelKurus = 0, int kdvOran = 1, string aciklama = "")
    {
        Yaz();
        if (durum == HayvanDurumu.Aktif) throw Hata("Çıkış türünü seçin.");
        if (tarih > Bugun) throw Hata("İleri tarihli çıkış girilemez.");
        // Only a sale needs a buyer and a positive price; death and slaughter may have price 0.
        if (durum == HayvanDurumu.Satildi && (aliciCariId is null || bedelKurus <= 0)) throw Hata("Satışta alıcıyı ve bedeli yazın.");
        if (kdvOran is < 0 or > 100) throw Hata("KDV oranı geçersiz.");
        KilitDenetle(tarih);
        Db.Islem(() =>
        {
            var h = Bul<Hayvan>(hayvanId, "Hayvan");
            if (h.Durum != HayvanDurumu.Aktif) throw Hata("Hayvan zaten sürüden çıkmış.");
            // Withdrawal is checked at the exit date, not today, and only for sale and slaughter;
            // recording a death is never blocked.
            if (durum is HayvanDurumu.Satildi or HayvanDurumu.Kesildi)
                if (Arinmadakiler(tarih).FirstOrDefault(x => x.Hayvan.Id == h.Id) is { } arinma)
                    throw Hata($"{h.KupeNo} ilaç arınma süresinde ({arinma.Ilac}, {Ortak.Tarih.Yaz(arinma.Bitis)} tarihine kadar): satılamaz / kesilemez.");
            h.Durum = durum;
            h.CikisTarihi = tarih;
            // The exit description is appended to the existing note; with an empty description the
            // note only loses leading and trailing spaces.
            h.Not = Temiz((h.Not + " " + aciklama).Trim(), 1000);
            // Without the muhasebe module or the write key the sale is still recorded, but no
            // document is made and BelgeId is left unchanged.
            if (durum == HayvanDurumu.Satildi && O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
            {
                var muh = new MuhasebeServisi(Db, O);
                // The sale document uses KdvDahil = true, while milk deliveries use false.
                var belge = new Belge
                {
                    Tur = BelgeTuru.Satis, CariId = aliciCariId, Tarih = tarih, KdvDahil = true,
                    Aciklama = $"Hayvan satışı {h.KupeNo}",
                    Kalemler =
                    [
                        new BelgeKalem { Aciklama = $"{h.Tur} {h.Irk} küpe {h.KupeNo}".Replace("  ", " "), Miktar = 1,
                            Birim = "baş", BirimFiyatKurus = bedelKurus, KdvOran = kdvOran },
                    ],
                };
                h.BelgeId = muh.BelgeKaydet(belge, taslak: false).Id;
            }
            Db.SaveChanges();
            // The log text carries the status name, plus the formatted amount only when the price
            // is above zero.
            Db.Kaydet("hayvan.cikis", "Hayvan", h.KupeNo, DurumAd(durum) + (bedelKurus > 0 ? " · " + Ortak.Para.Yaz(bedelKurus) : ""));
        });
    }

    // ------------------------------------------------------------------------
    // Sağım ve süt
    // ------------------------------------------------------------------------

    /// <summary>Sağım/süt kaydı — hayvan seçilirse AKTİF DİŞİ olmalı; sürü geneli kayıt hayvansız tutulur.</summary>
    public SutKaydi SutYaz(DateOnly tarih, decimal litre, int? hayvanId = null, string sagim = "Gün")
    {
        Yaz();
        if (tarih > Bugun) throw Hata("İleri tarihli süt kaydı girilemez.");
        // Accepts 0 < litre ≤ 100000. A null hayvanId makes a herd-level record with no animal
        // check.
        if (litre <= 0 || litre > 100000) throw Hata("Litre geçersiz.");
        if (hayvanId is int hid)
        {
            var h = Bul<Hayvan>(hid, "Hayvan");
            if (!h.Disi || h.Durum != HayvanDurumu.Aktif) throw Hata("Süt yalnız aktif dişi hayvana yazılır.");
        }
        var sk = Db.SutKayitlari.Add(new SutKaydi { Tarih = tarih, HayvanId = hayvanId, Litre = litre, Sagim = Temiz(sagim, 10) }).Entity;
        Db.SaveChanges();
        return sk;
    }

    /// <summary>
    /// Süt teslimi — alıcıya teslim kaydı ve, muhasebe modülü açıksa, satış belgesi.
    /// Arınma süresindeki dişi hayvanların küpe numaraları teslime uyarı olarak yazılır.
    /// </summary>
    public SutTeslim SutTeslimEt(DateOnly tarih, int cariId, decimal litre, long litreFiyatKurus, int kdvOran = 1)
    {
        Yaz();
        if (tarih > Bugun) throw Hata("İleri tarihli teslim girilemez.");
        if (litre <= 0 || litreFiyatKurus <= 0) throw Hata("Litre ve fiyatı yazın.");
        // Called only for its lookup; the result is discarded.
        Bul<Cari>(cariId, "Alıcı");
        KilitDenetle(tarih);
        return Db.Islem(() =>
        {
            // Withdrawal at the delivery date only adds a warning: the delivery is still saved.
            // Only female animals are named.
            var arinan = Arinmadakiler(tarih).Where(x => x.Hayvan.Disi).ToList();
            var t = Db.SutTeslimleri.Add(new SutTeslim
            {
                No = Db.SiradakiNo("ST"), Tarih = tarih, CariId = cariId, Litre = litre, LitreFiyatKurus = litreFiyatKurus,
                Uyari = arinan.Count == 0 ? "" : "Arınma süresinde: " + string.Join(", ", arinan.Select(x => x.Hayvan.KupeNo)) + " — bu hayvanların sütü teslime katılmamalı.",
            }).Entity;
            Db.SaveChanges();
            // The delivery row is saved first. The document Id is then written back to it with a
            // second SaveChanges.
            if (O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
            {
                var muh = new MuhasebeServisi(Db, O);
                var belge = new Belge
                {
                    Tur = BelgeTuru.Satis, CariId = cariId, Tarih = tarih, KdvDahil = false,
                    Aciklama = t.No + " süt teslimi",
                    Kalemler =
                    [
                        new BelgeKalem { Aciklama = "Çiğ süt " + Ortak.Tarih.Yaz(tarih), Miktar = litre,
                            Birim = "lt", BirimFiyatKurus = litreFiyatKurus, KdvOran = kdvOran },
                    ],
                };
                t.BelgeId = muh.BelgeKaydet(belge, taslak: false).Id;
                Db.SaveChanges();
            }
            return t;
        });
    }

    // ------------------------------------------------------------------------
    // Yem
    // ------------------------------------------------------------------------

    /// <summary>
    /// Yem tüketim kaydı (bölme ya da sürü geneli, aktif hayvan sayısı kayda yazılır).
    /// Stoktan yem seçilirse TÜKETİM çıkışı yazılır: maliyet ortalama maliyetten hesaplanır.
    /// </summary>
    public YemKaydi YemVer(DateOnly tarih, string bolme, decimal kg, int? urunId = null,
        string yem = "", long maliyet = 0, string not = "")
    {
        Yaz();
        if (kg <= 0) throw Hata("Yem miktarı (kg) sıfırdan büyük olmalı.");
        if (maliyet < 0) throw Hata("Maliyet eksi olamaz.");
        if (tarih > Bugun) throw Hata("İleri tarihli yem kaydı girilmez.");
        bolme = Temiz(bolme, 60);
        // An empty pen name counts the whole active herd; otherwise only active animals in that
        // pen. The count is taken now, not as of the feed date.
        int bas = Db.Hayvanlar.Count(x => x.Durum == HayvanDurumu.Aktif && (bolme == "" || x.Bolme == bolme));
        // A pen or herd with no active animals cannot be fed, so BasSayisi is never 0 in stored
        // records.
        if (bas == 0) throw Hata(bolme == "" ? "Sürüde aktif hayvan yok." : "“" + bolme + "” bölmesinde aktif hayvan yok.");
        return Db.Islem(() =>
        {
            var yk = new YemKaydi
            {
                Tarih = tarih, Bolme = bolme, Kg = kg, BasSayisi = bas,
                MaliyetKurus = maliyet, Yem = Temiz(yem, 120), Not = Temiz(not, 300),
            };
            if (urunId is int uid)
            {
                // Taking feed from stock also needs the stock write key, and this check runs
                // before the stock movement is posted.
                O.Yaz("stok", "stok.yaz");
                var stok = new StokServisi(Db, O);
                var urun = Bul<Urun>(uid, "Yem");
                long om = stok.OrtalamaMaliyet(urun.Id);
                // The movement takes kg out (negative quantity) at the current average cost, under
                // a new "YM" number.
                stok.Ekle(StokHareketTuru.UretimTuketim, urun, stok.VarsayilanDepo(urun), -kg,
                    Db.SiradakiNo("YM"), om, "Yem · " + (bolme == "" ? "sürü" : bolme));
                yk.UrunId = urun.Id;
                // The stock cost replaces any maliyet passed in. Example: average 333 kuruş × 1.5
                // kg = 499.5, which rounds away from zero to 500.
                yk.MaliyetKurus = (long)Math.Round(om * kg, MidpointRounding.AwayFromZero);
                if (yk.Yem == "") yk.Yem = urun.Ad;
            }
            // The name check runs after the stock step, because a product name can fill an empty
            // feed name.
            if (yk.Yem == "") throw Hata("Yemin adını yazın ya da stoktan yem seçin.");
            Db.YemKayitlari.Add(yk);
            Db.SaveChanges();
            return yk;
        });
    }

    public List<YemKaydi> YemKayitlari(DateOnly bas, DateOnly bit)
    {
        Gor();
        // Both ends of the range are inclusive.
        return Db.YemKayitlari.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit)
            .OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).ToList();
    }

    /// <summary>Yem özeti — bölme + yem kırılımında kg, tutar, hayvan başı ortalama kg/gün.</summary>
    public (List<YemOzet> Satirlar, long ToplamKurus, decimal ToplamLitre, long? LitreBasiKurus) YemRaporu(DateOnly bas, DateOnly bit)
    {
        Gor();
        if (bit < bas) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // Inclusive day count: bas equal to bit gives 1. Days with no feed records still count.
        int gun = bit.DayNumber - bas.DayNumber + 1;
        var kayitlar = YemKayitlari(bas, bit);
        var satirlar = kayitlar.GroupBy(x => (x.Bolme, x.Yem))
            .Select(g =>
            {
                // The head count is the average BasSayisi of the group's records, since pens can
                // change size between records.
                double basGun = g.Average(x => x.BasSayisi);
                return new YemOzet(
                    g.Key.Bolme == "" ? "Bütün sürü" : g.Key.Bolme, g.Key.Yem,
                    g.Sum(x => x.Kg), g.Sum(x => x.MaliyetKurus),
                    Math.Round(basGun, 1),
                    basGun > 0 ? Math.Round(g.Sum(x => x.Kg) / (decimal)basGun / gun, 2) : 0);
            })
            .OrderBy(x => x.Bolme).ThenBy(x => x.Yem).ToList();
        long tm = kayitlar.Sum(x => x.MaliyetKurus);
        // Milk includes herd-level and per-animal records in the range, summed in memory.
        decimal tl = Db.SutKayitlari.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit).Select(x => x.Litre).ToList().Sum();
        // Feed cost per litre, rounded away from zero; e.g. 150000 kuruş over 1200 litres gives
        // 125. It is null when no milk was recorded.
        return (satirlar, tm, tl, tl > 0 ? (long?)Math.Round(tm / tl, MidpointRounding.AwayFromZero) : null);
    }

    // ------------------------------------------------------------------------
    // Canlı ağırlık artışı (GCAA)
    // ------------------------------------------------------------------------

    /// <summary>
    /// GÜNLÜK CANLI AĞIRLIK ARTIŞI (GCAA): en az iki tartımı olan aktif hayvanlarda
    /// (son ağırlık − ilk ağırlık) / iki tartım arasındaki gün — kg/gün, büyükten küçüğe.
    /// Tartımları aynı güne düşen hayvanlar listeye girmez.
    /// </summary>
    public List<Gcaa> GunlukArtis()
    {
        Gor();
        var gruplar = Db.HayvanOlaylari.AsNoTracking()
            .Where(x => x.Tur == HayvanOlayTuru.Tartim && x.Deger != null)
            .ToList().GroupBy(x => x.HayvanId).Where(g => g.Count() >= 2).ToList();
        var ids = gruplar.Select(x => x.Key).ToList();
        var hay = Db.Hayvanlar.AsNoTracking().Where(x => ids.Contains(x.Id) && x.Durum == HayvanDurumu.Aktif)
            .ToDictionary(x => x.Id);
        return gruplar.Where(g => hay.ContainsKey(g.Key)).Select(g =>
        {
            // Id breaks ties between weighings on the same date, so the first and last weighings
            // are decided the same way each time.
            var sira = g.OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList();
            var ilk = sira[0];
            var son = sira[^1];
            int gun = son.Tarih.DayNumber - ilk.Tarih.DayNumber;
            return new Gcaa(hay[g.Key], ilk.Deger!.Value, son.Deger!.Value, gun,
                gun > 0 ? Math.Round((son.Deger.Value - ilk.Deger.Value) / gun, 3) : 0);
        }).Where(x => x.Gun > 0).OrderByDescending(x => x.GunlukArtis).ToList();
    }

    // ------------------------------------------------------------------------
    // Özet
    // ------------------------------------------------------------------------

    public SuruOzet Ozet()
    {
        Gor();
        var aktif = Db.Hayvanlar.AsNoTracking().Where(x => x.Durum == HayvanDurumu.Aktif).ToList();
        // Counts only pregnancies marked as confirmed in BeklenenDogumlar.
        int ges = BeklenenDogumlar().Count(x => x.GebelikDogrulandi);
        // Doğum ve kuruya olaylarından sonuncusu DOĞUM olan dişi laktasyonda sayılır.
        var ol = Db.HayvanOlaylari.AsNoTracking()
            .Where(x => x.Tur == HayvanOlayTuru.Dogum || x.Tur == HayvanOlayTuru.Kuruya)
            .ToList().ToLookup(x => x.HayvanId);
        // Id breaks same-date ties. A female with no birth or drying-off events is not counted as
        // lactating.
        int lak = aktif.Count(x => x.Disi && ol[x.Id].OrderByDescending(y => y.Tarih).ThenByDescending(y => y.Id).FirstOrDefault()?.Tur == HayvanOlayTuru.Dogum);
        // Today minus 6 days gives a 7-day window that includes today; milk from every record in
        // that window is counted, whatever the animal's status.
        var b7 = Bugun.AddDays(-6);
        decimal s7 = Db.SutKayitlari.AsNoTracking().Where(x => x.Tarih >= b7).Select(x => x.Litre)
            .ToList().Sum();
        return new SuruOzet(aktif.Count,
            aktif.GroupBy(x => x.Tur).ToDictionary(x => x.Key, x => x.Count()),
            aktif.Count(x => x.Disi), aktif.Count(x => !x.Disi), ges, lak, s7, Arinmadakiler().Count);
    }

    /// <summary>Aktif sürünün liste raporu.</summary>
    public RaporTablo SuruRaporu()
    {
        // Loads every event of every animal into memory and indexes it by animal. The
        // BeklenenDogumlar and Arinmadakiler calls that follow run Gor.
        var olaylar = Db.HayvanOlaylari.AsNoTracking().ToList().ToLookup(x => x.HayvanId);
        var beklenen = BeklenenDogumlar().ToDictionary(x => x.Hayvan.Id);
        var arinan = Arinmadakiler().ToDictionary(x => x.Hayvan.Id);
        var d = new RaporTablo { Baslik = "Sürü listesi", AltBaslik = Ortak.Tarih.Yaz(Bugun) };
        d.Sutunlar = new List<Sutun>
        {
            new("Küpe", SutunTuru.Metin), new("Ad", SutunTuru.Metin), new("Tür", SutunTuru.Metin), new("Irk", SutunTuru.Metin),
            new("Cinsiyet", SutunTuru.Metin), new("Yaş (ay)", SutunTuru.Sayi), new("Bölme", SutunTuru.Metin),
            new("Son kg", SutunTuru.Miktar), new("Beklenen doğum", SutunTuru.Metin), new("Arınma bitişi", SutunTuru.Metin),
        };
        // Liste() with its default lists active animals only, so the report matches the "aktif
        // sürü" it describes.
        foreach (var h in Liste())
        {
            // Latest weighing by date; it is null when the animal has none.
            decimal? sonKg = olaylar[h.Id].Where(x => x.Tur == HayvanOlayTuru.Tartim).OrderByDescending(x => x.Tarih).FirstOrDefault()?.Deger;
            // Whole months, minus one when today's day of month is before the birth day. Example:
            // born on the 20th, today the 10th five calendar months later gives 5 − 1 = 4. Null
            // without a birth date.
            int? yasAy = h.DogumTarihi is { } dt ? (Bugun.Year - dt.Year) * 12 + Bugun.Month - dt.Month - (Bugun.Day < dt.Day ? 1 : 0) : null;
            d.Satirlar.Add(new object[]
            {
                h.KupeNo, h.Ad, h.Tur, h.Irk, h.Disi ? "Dişi" : "Erkek", yasAy, h.Bolme, sonKg,
                beklenen.TryGetValue(h.Id, out var be) ? Ortak.Tarih.Yaz(be.Beklenen) : "",
                arinan.TryGetValue(h.Id, out var ar) ? Ortak.Tarih.Yaz(ar.Bitis) : "",
            });
        }
        // The expected-birth and withdrawal columns stay blank for animals missing from those
        // lists.
        return d;
    }
}
