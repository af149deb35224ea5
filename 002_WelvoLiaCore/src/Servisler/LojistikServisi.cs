/*
 * Manages trips (Sefer), their stops, a route price table, trip expenses and trip reports on top
 * of the EF Core context Db. A trip is saved through Kaydet, which only accepts a record in the
 * Planlandi state. Stops are added and reordered while it is planned, Yola moves it to Yolda with
 * a start km, and each stop is then marked Teslim or Sorunlu. Tamamla closes the trip with an end
 * km, while Iptal works only on planned trips. Expenses and completion invoices go through
 * MuhasebeServisi only when the session has the muhasebe module open and holds muhasebe.yaz.
 * Karlilik computes per-trip figures from completed trips, and AracOzet and KarlilikRaporu reuse
 * them.
 */
using System.Globalization;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Nakliyat seferleri (ADR-0025): farklı yük/transfer taşıyan çok duraklı + tek araçlı yolculuklar.
/// </summary>
public sealed class LojistikServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// These are the only expense types MasrafEkle accepts, matched as exact strings. The switch
    /// there maps three of them to vehicle expense types, so a text change here must be made in
    /// that switch too.
    /// </summary>
    public static readonly string[] MasrafTurleri = ["Yakıt", "Otoyol / köprü", "Harcırah", "Konaklama", "Bakım / arıza", "Diğer"];

    /// <summary>
    /// The session checks on the lojistik module: read methods call Gor, and mutating methods call
    /// Yaz before touching any data.
    /// </summary>
    private void Gor() => O.Gor("lojistik", "sefer.gor");
    private void Yaz() => O.Yaz("lojistik", "sefer.yaz");

    /// <summary>
    /// Each of these label helpers has a final fallback, so any value not matched earlier gets the
    /// last label (for example, every non-Yuk type reads "Transfer").
    /// </summary>
    public static string DurumAd(SeferDurumu d) => d == SeferDurumu.Planlandi ? "Planlandı" : d == SeferDurumu.Yolda ? "Yolda" : d == SeferDurumu.Tamamlandi ? "Tamamlandı" : "İptal";
    public static string DurakAd(DurakDurumu d) => d == DurakDurumu.Bekliyor ? "Bekliyor" : d == DurakDurumu.Teslim ? "Teslim edildi" : "Sorunlu";
    public static string TipAd(SeferTipi t) => t == SeferTipi.Yuk ? "Yük" : "Transfer";

    /// <summary>Seferin aracı: hareketli makine kaydı varsa envanter adı + plakası, yoksa serbest plaka.</summary>
    public string AracAd(Sefer s)
    {
        // A linked machine record wins. If AracId is set but no machine row is found, the stored
        // plate is returned, and Kaydet stores that plate as "" whenever AracId is set.
        if (s.AracId is int id)
        {
            var m = Db.Makineler.AsNoTracking().Where(x => x.Id == id).Select(x => new { x.EnvanterNo, x.Ad }).FirstOrDefault();
            if (m is not null) return $"{m.EnvanterNo} {m.Ad}".Trim();
        }
        return s.Plaka;
    }

    /// <summary>
    /// A linked personnel record gives the name. Otherwise, or when that record is missing, the
    /// free-text Sofor field is used, which Kaydet keeps empty when SoforId is set.
    /// </summary>
    private string SoforAd(Sefer s) =>
        s.SoforId is int id ? Db.Personeller.AsNoTracking().Where(x => x.Id == id).Select(x => x.AdSoyad).FirstOrDefault() ?? s.Sofor : s.Sofor;

    // --------------------------- Sefer ---------------------------

    public Sefer Kaydet(Sefer g)
    {
        Yaz();
        if (g.AracId is int a) Bul<Makine>(a, "Araç");
        // The plate is upper-cased and stripped to letters and digits, so "34 abc 123" becomes
        // "34ABC123". The minimum length check below runs on this cleaned form.
        var plaka = new string((g.Plaka ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (g.AracId is null && plaka.Length < 4) throw ServisTemeli.Hata("Aracı seçin ya da plakayı yazın.");
        if (g.SoforId is int sf) Bul<Personel>(sf, "Şoför");
        if (g.SoforId is null && string.IsNullOrWhiteSpace(g.Sofor)) throw ServisTemeli.Hata("Şoförü seçin ya da adını yazın.");
        if (string.IsNullOrWhiteSpace(g.Guzergah)) throw ServisTemeli.Hata("Güzergâhı yazın (ör. İstanbul → Ankara).");
        if (g.YolcuSayisi < 0) throw ServisTemeli.Hata("Yolcu sayısı eksi olamaz.");
        if (g.Tip == SeferTipi.Transfer && g.YolcuSayisi == 0) throw ServisTemeli.Hata("Transferde yolcu sayısını yazın.");
        // The past-date rule applies only to new trips and allows up to one day back. Editing an
        // existing trip can keep an older plan time.
        if (g.Id == 0 && g.PlanZamani < Simdi.AddDays(-1)) throw ServisTemeli.Hata("Geçmiş tarihe sefer planlanamaz.");
        // A new trip takes its number from the SF series for Yuk and the TR series for Transfer.
        // The number is set once and not changed later, even if the type changes on edit.
        var kayit = g.Id != 0
            ? Bul<Sefer>(g.Id, "Sefer")
            : Db.Seferler.Add(new Sefer { No = Db.SiradakiNo(g.Tip == SeferTipi.Yuk ? "SF" : "TR") }).Entity;
        if (kayit.Durum != SeferDurumu.Planlandi) throw ServisTemeli.Hata("Yalnız planlanan sefer değiştirilebilir.");
        kayit.Tip = g.Tip; kayit.PlanZamani = g.PlanZamani; kayit.AracId = g.AracId;
        // The vehicle reference and the free plate are mutually exclusive, and so are SoforId and
        // the free-text driver name. The unused side is blanked so that AracAd, SoforAd and Mesgul
        // read one source.
        kayit.Plaka = g.AracId is null ? plaka : ""; kayit.SoforId = g.SoforId;
        kayit.Sofor = g.SoforId is null ? ServisTemeli.Temiz(g.Sofor, 120) : "";
        kayit.Guzergah = ServisTemeli.Temiz(g.Guzergah, 200); kayit.YolcuSayisi = g.YolcuSayisi;
        kayit.UcusNo = ServisTemeli.Temiz(g.UcusNo, 20).ToUpperInvariant(); kayit.Not = ServisTemeli.Temiz(g.Not, 1000);
        Db.SaveChanges();
        return kayit;
    }

    // --------------------------- Durak ---------------------------

    public SeferDurak DurakKaydet(SeferDurak g)
    {
        Yaz();
        var s = Bul<Sefer>(g.SeferId, "Sefer");
        // Stops can still be added while the trip is Yolda; only Tamamlandi and Iptal trips are
        // closed to changes.
        if (s.Durum is SeferDurumu.Tamamlandi or SeferDurumu.Iptal) throw ServisTemeli.Hata("Kapanmış sefere durak eklenmez.");
        if (g.NavlunKurus < 0 || g.Adet < 0 || g.Kg < 0 || g.KdvOran is < 0 or > 100)
            throw ServisTemeli.Hata("Değerlerden biri geçersiz.");
        if (string.IsNullOrWhiteSpace(g.Adres)) throw ServisTemeli.Hata("Teslim / bırakış adresini yazın.");
        if (g.CariId is int c) Bul<Cari>(c, "Müşteri");
        // A charged stop must name a customer, because Tamamla groups invoices by CariId and skips
        // stops that have none.
        if (g.NavlunKurus > 0 && g.CariId is null) throw ServisTemeli.Hata("Ücretli durakta müşteriyi (cari) seçin.");
        var d = g.Id == 0 ? null : Bul<SeferDurak>(g.Id, "Durak");
        if (d is not null && d.SeferId != s.Id) throw ServisTemeli.Hata("Durak başka sefere ait.");
        if (d is not null && d.Durum != DurakDurumu.Bekliyor) throw ServisTemeli.Hata("Teslim edilmiş / sorunlu durak değiştirilemez.");
        // ADR-0026 §3: navlun / KDV son kayıttan farklıysa ayrı kontrol
        if (g.NavlunKurus != (d?.NavlunKurus ?? 0) || (d is not null && g.KdvOran != d.KdvOran)) O.Yaz("lojistik", "sefer.fiyat");
        // A new stop is appended as count + 1, so with three existing stops it gets Sira 4.
        // DurakTasi later renumbers to close any gaps left by DurakSil.
        var hedef = d ?? Db.SeferDuraklari.Add(new SeferDurak { SeferId = s.Id, Sira = Db.SeferDuraklari.Count(x => x.SeferId == s.Id) + 1 }).Entity;
        hedef.CariId = g.CariId; hedef.Adres = ServisTemeli.Temiz(g.Adres, 300);
        hedef.Icerik = ServisTemeli.Temiz(g.Icerik, 1000); hedef.Adet = g.Adet; hedef.Kg = g.Kg;
        hedef.NavlunKurus = g.NavlunKurus; hedef.KdvOran = g.KdvOran;
        Db.SaveChanges();
        return hedef;
    }

    // --------------------------- Navlun fiyat tablosu (ADR-0026) ---------------------------

    /// <summary>Fiyat eşleştirme anahtarı: Türkçe küçük harf, yalnız harf ve rakamlar.</summary>
    private static string Anahtar(string? s) =>
        new((s ?? "").Trim().ToLower(new CultureInfo("tr-TR")).Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Güzergâh metninden nereden/nereye çıkarır: "İstanbul → Ankara" ya da "Ankara - İstanbul".</summary>
    public static (string Nereden, string Nereye) GuzergahAyir(string? g)
    {
        // Splitting on arrows, hyphens and slashes keeps only the first and last parts. "İstanbul
        // → Bursa → Ankara" gives ("İstanbul", "Ankara"), and text with fewer than two parts gives
        // two empty strings.
        var p = (g ?? "").Split(["→", "->", ">", " - ", " – ", "/"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return p.Length < 2 ? ("", "") : (p[0], p[^1]);
    }

    public List<TransferFiyat> Fiyatlar(bool pasifDe = false)
    {
        Gor(); O.Gor("lojistik", "sefer.fiyat");
        // Without pasifDe only active rows are returned. General tariffs (no CariId) are listed
        // before customer-specific ones.
        return Db.TransferFiyatlari.AsNoTracking().Where(x => pasifDe || x.Aktif)
            .OrderBy(x => x.CariId == null ? 0 : 1).ThenBy(x => x.Nereden).ThenBy(x => x.Nereye).ToList();
    }

    public TransferFiyat FiyatKaydet(TransferFiyat g)
    {
        Yaz(); O.Yaz("lojistik", "sefer.fiyat");
        if (string.IsNullOrWhiteSpace(g.Nereden) || string.IsNullOrWhiteSpace(g.Nereye)) throw ServisTemeli.Hata("Nereden ve nereye yazılmalı.");
        if (g.FiyatKurus <= 0) throw ServisTemeli.Hata("Fiyat sıfırdan büyük olmalı.");
        if (g.KdvOran is < 0 or > 100) throw ServisTemeli.Hata("KDV oranı 0–100 olmalı.");
        if (g.CariId is int c) Bul<Cari>(c, "Müşteri");
        // The entity is fetched or added before the duplicate check, so the check can exclude the
        // row's own Id when an existing price is edited.
        var k = g.Id == 0 ? Db.TransferFiyatlari.Add(new TransferFiyat()).Entity : Bul<TransferFiyat>(g.Id, "Fiyat");
        k.CariId = g.CariId; k.Nereden = ServisTemeli.Temiz(g.Nereden, 120); k.Nereye = ServisTemeli.Temiz(g.Nereye, 120);
        k.AracTipi = ServisTemeli.Temiz(g.AracTipi, 40); k.KisiBasi = g.KisiBasi; k.FiyatKurus = g.FiyatKurus;
        k.KdvOran = g.KdvOran; k.Aktif = g.Aktif; k.Not = ServisTemeli.Temiz(g.Not, 500);
        // The duplicate check runs only for active rows, so any number of inactive prices may
        // share the same route.
        if (k.Aktif)
        {
            var n = Anahtar(k.Nereden); var y = Anahtar(k.Nereye); var t = Anahtar(k.AracTipi);
            // Keys are compared in memory with Anahtar, which lower-cases with Turkish rules and
            // keeps only letters and digits. "İstanbul" and " istanbul." therefore both match as
            // "istanbul". The comparison covers the same CariId only, so a customer price may
            // duplicate a general one.
            if (Db.TransferFiyatlari.AsNoTracking().Where(x => x.Aktif && x.Id != k.Id && x.CariId == k.CariId).AsEnumerable()
                .Any(x => Anahtar(x.Nereden) == n && Anahtar(x.Nereye) == y && Anahtar(x.AracTipi) == t))
                throw ServisTemeli.Hata("Bu müşteri, güzergâh ve araç tipi için aktif bir fiyat zaten var; onu düzenleyin.");
        }
        Db.SaveChanges();
        return k;
    }

    /// <summary>Tam eşleşen fiyatı verir: önce müşteriye özel, yoksa genel tarife. Araç tipi yazılıysa ona uyan fiyat öne geçer.</summary>
    public (long Kurus, int Kdv, TransferFiyat Fiyat)? FiyatBul(int? cariId, string? nereden, string? nereye, string? aracTipi, int yolcu)
    {
        Gor(); O.Gor("lojistik", "sefer.fiyat");
        var n = Anahtar(nereden); var y = Anahtar(nereye); var t = Anahtar(aracTipi);
        // If either end of the route reduces to an empty key, no lookup is made.
        if (n == "" || y == "") return null;
        // Only rows with an empty vehicle type or the exact requested type qualify. Customer rows
        // sort first, then an exact vehicle-type match. With a general row typed "" and a customer
        // row typed "Minibüs", a request for "minibüs" picks the customer row.
        var f = Db.TransferFiyatlari.AsNoTracking().Where(x => x.Aktif && (x.CariId == null || x.CariId == cariId)).AsEnumerable()
            .Where(x => Anahtar(x.Nereden) == n && Anahtar(x.Nereye) == y && (Anahtar(x.AracTipi) == "" || Anahtar(x.AracTipi) == t))
            .OrderBy(x => x.CariId == null ? 1 : 0).ThenBy(x => Anahtar(x.AracTipi) == t && t != "" ? 0 : 1).FirstOrDefault();
        // A per-person price is multiplied by the passenger count, with a floor of one. A price of
        // 25000 with 4 passengers gives 100000, and with 0 passengers gives 25000. The KDV rate is
        // returned as stored.
        return f is null ? null : ((f.KisiBasi ? f.FiyatKurus * Math.Max(1, yolcu) : f.FiyatKurus), f.KdvOran, f);
    }

    public void DurakTasi(int id, int yon)
    {
        Yaz();
        var d = Bul<SeferDurak>(id, "Durak");
        var s = Bul<Sefer>(d.SeferId, "Sefer");
        if (s.Durum != SeferDurumu.Planlandi) throw ServisTemeli.Hata("Durak sırası yalnız planlanan seferde değişir.");
        // The list always contains the moved stop, because Bul returned it with this SeferId. Id
        // breaks ties between equal Sira values.
        var liste = Db.SeferDuraklari.Where(x => x.SeferId == s.Id).OrderBy(x => x.Sira).ThenBy(x => x.Id).ToList();
        var i = liste.FindIndex(x => x.Id == id);
        // Only the sign of yon matters, so -5 moves the stop up one place. If the move goes past
        // either end, the method returns without saving. A yon of 0 swaps the stop with itself and
        // only renumbers.
        var j = i + Math.Sign(yon);
        if (j < 0 || j >= liste.Count) return;
        (liste[i], liste[j]) = (liste[j], liste[i]);
        // After the swap every stop on the trip is renumbered 1..n, so gaps and duplicate Sira
        // values from earlier edits are normalised.
        for (var k = 0; k < liste.Count; k++) liste[k].Sira = k + 1;
        Db.SaveChanges();
    }

    public void DurakSil(int id)
    {
        Yaz();
        var d = Bul<SeferDurak>(id, "Durak");
        var s = Bul<Sefer>(d.SeferId, "Sefer");
        // Once a trip has left, stops are kept and problems are recorded through Sorun instead.
        if (s.Durum != SeferDurumu.Planlandi) throw ServisTemeli.Hata("Yola çıkmış seferin durağı silinmez (sorunlu olarak işaretleyin).");
        Db.SeferDuraklari.Remove(d);
        Db.SaveChanges();
    }

    /// <summary>Araç / şoför zaten yolda başka bir seferdeyse durdurur.</summary>
    private void Mesgul(Sefer s)
    {
        // Only trips currently in Yolda count as busy, and the trip being started is excluded.
        var diger = Db.Seferler.AsNoTracking().Where(x => x.Durum == SeferDurumu.Yolda && x.Id != s.Id);
        if (s.AracId is int a && diger.Any(x => x.AracId == a)) throw ServisTemeli.Hata("Bu araç başka bir seferde yolda.");
        // A free plate is compared only with other trips that also have no AracId. A plate typed
        // by hand is therefore not matched against a trip that uses a machine record.
        if (s.AracId is null && s.Plaka != "" && diger.Any(x => x.AracId == null && x.Plaka == s.Plaka))
            throw ServisTemeli.Hata($"{s.Plaka} başka bir seferde yolda.");
        if (s.SoforId is int p && diger.Any(x => x.SoforId == p)) throw ServisTemeli.Hata("Bu şoför başka bir seferde yolda.");
    }

    /// <summary>Aracın seferlerinde kaydedilmiş en yüksek bitiş km'si (km defteri bağı için, ADR-0025 §10).</summary>
    public int SonKm(Sefer s)
    {
        var sorgu = Db.Seferler.AsNoTracking();
        if (s.AracId is int a) sorgu = sorgu.Where(x => x.AracId == a);
        else if (s.Plaka != "") sorgu = sorgu.Where(x => x.AracId == null && x.Plaka == s.Plaka);
        else return 0;
        // This is the highest BitisKm over every trip of the same vehicle or free plate. A vehicle
        // with no finished trips, or a trip with neither vehicle nor plate, yields 0 and so passes
        // any km check.
        return sorgu.Where(x => x.BitisKm != null).Max(x => (int?)x.BitisKm) ?? 0;
    }

    // --------------------------- Akış ---------------------------

    /// <summary>Planlanan → yolda; çıkış km'si kaydedilir (km geriye gidemez, ADR-0025 §5).</summary>
    public void Yola(int id, int km)
    {
        Yaz();
        Db.Islem(() =>
        {
            var s = Bul<Sefer>(id, "Sefer");
            if (s.Durum != SeferDurumu.Planlandi) throw ServisTemeli.Hata("Sefer planlanmış durumda değil.");
            // A trip cannot start with no stops; Tamamla later requires every stop to be resolved.
            if (!Db.SeferDuraklari.Any(x => x.SeferId == s.Id)) throw ServisTemeli.Hata("Önce en az bir durak ekleyin.");
            Mesgul(s);
            var son = SonKm(s);
            // The start km may equal the last recorded end km but not go below it. With a last
            // value of 120500, km 120400 is rejected and 120500 is accepted.
            if (km < son) throw ServisTemeli.Hata($"Km son kayıttan ({son}) küçük olamaz.");
            s.CikisKm = km; s.Cikis = Simdi; s.Durum = SeferDurumu.Yolda;
            Db.SaveChanges();
            Db.Kaydet("sefer.yola", "Sefer", s.No, $"{s.Guzergah} · km {km}");
        });
    }

    /// <summary>Durak teslim edildi: alan + zaman damgası (ADR-0025 §6 tek tık teslimat).</summary>
    public void Teslim(int durakId, string teslimAlan)
    {
        Yaz();
        var d = Bul<SeferDurak>(durakId, "Durak");
        if (Bul<Sefer>(d.SeferId, "Sefer").Durum != SeferDurumu.Yolda) throw ServisTemeli.Hata("Teslim yalnız yoldaki seferde işlenir.");
        // A Sorunlu stop can still be delivered later. Doing so clears its problem text.
        if (d.Durum == DurakDurumu.Teslim) throw ServisTemeli.Hata("Durak zaten teslim edildi.");
        if (string.IsNullOrWhiteSpace(teslimAlan)) throw ServisTemeli.Hata("Teslim alanın adını yazın.");
        d.Durum = DurakDurumu.Teslim; d.TeslimAlan = ServisTemeli.Temiz(teslimAlan, 120); d.TeslimZamani = Simdi; d.SorunAciklama = "";
        Db.SaveChanges();
    }

    /// <summary>Sorun: sefer BİTMEZ (ADR-0025 §6); operasyona bildirim, Ana sayfa maddesi.</summary>
    public void Sorun(int durakId, string aciklama)
    {
        Yaz();
        var d = Bul<SeferDurak>(durakId, "Durak");
        var s = Bul<Sefer>(d.SeferId, "Sefer");
        if (s.Durum != SeferDurumu.Yolda) throw ServisTemeli.Hata("Sorun yalnız yoldaki seferde işlenir.");
        // The reverse move is blocked: a delivered stop cannot become Sorunlu. A Sorunlu stop can
        // be re-marked with new text.
        if (d.Durum == DurakDurumu.Teslim) throw ServisTemeli.Hata("Teslim edilmiş durak sorunlu yapılamaz.");
        if (string.IsNullOrWhiteSpace(aciklama)) throw ServisTemeli.Hata("Sorunu yazın (alıcı yok, hasar, adres yanlış…).");
        d.Durum = DurakDurumu.Sorunlu; d.SorunAciklama = ServisTemeli.Temiz(aciklama, 500);
        // The notification key contains the stop Id, so each problematic stop has its own key. The
        // trip itself stays in Yolda.
        Bildir($"sefer.sorun:{d.Id}", "lojistik", "Sefer sorunu", $"{s.No} · {d.Adres}: {d.SorunAciklama}");
        Db.SaveChanges();
    }

    /// <summary>Yol giderleri: kalem tutarı + (Muhasebe yazılıyorsa) kasa/banka hareketi; araç seçiliyse araç gideri (ADR-0025 §11).</summary>
    public SeferMasraf MasrafEkle(int seferId, string tur, long tutar, int? hesapId, decimal? litre = null, string aciklama = "", DateOnly? tarih = null)
    {
        Yaz();
        if (tutar <= 0) throw ServisTemeli.Hata("Tutar sıfırdan büyük olmalı.");
        if (!MasrafTurleri.Contains(tur)) throw ServisTemeli.Hata("Masraf türü geçersiz.");
        if (litre is < 0) throw ServisTemeli.Hata("Litre eksi olamaz.");
        // The date defaults to today. Future dates and the KilitDenetle check are handled before
        // anything is added.
        var gun = tarih ?? Bugun;
        if (gun > Bugun) throw ServisTemeli.Hata("İleri tarihli masraf girilemez.");
        KilitDenetle(gun);
        // The cash or bank account is required only when accounting is active for this session.
        // Otherwise the expense is stored without an accounting entry and hesapId is ignored.
        var muh = O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz");
        if (muh && hesapId is null) throw ServisTemeli.Hata("Masrafın ödendiği kasa / banka hesabını seçin.");
        return Db.Islem(() =>
        {
            var s = Bul<Sefer>(seferId, "Sefer");
            if (s.Durum == SeferDurumu.Iptal) throw ServisTemeli.Hata("İptal edilmiş sefere masraf girilmez.");
            var k = Db.SeferMasraflari.Add(new SeferMasraf { SeferId = s.Id, Tarih = gun, Tur = tur, TutarKurus = tutar, Litre = litre, Aciklama = ServisTemeli.Temiz(aciklama, 300) }).Entity;
            if (muh && hesapId is int ha)
            {
                var muhasebe = new MuhasebeServisi(Db, O);
                // The expense is booked as a gider document with KDV included and a 0 rate, so its
                // single line equals the full amount. A cash payment on the chosen account is
                // linked to it, and its Id is kept on the expense.
                var belge = muhasebe.BelgeKaydet(new Belge { Tur = BelgeTuru.Gider, Tarih = gun, KdvDahil = true, Aciklama = $"{s.No} {tur}", Kalemler =
                [
                    new BelgeKalem { Aciklama = $"{s.No} sefer masrafı: {tur}{(k.Aciklama != "" ? $" ({k.Aciklama})" : "")}", Miktar = 1, Birim = "adet", BirimFiyatKurus = tutar, KdvOran = 0 },
                ] }, false);
                k.HareketId = muhasebe.HareketKaydet(new Hareket { Tur = HareketTuru.Odeme, Tarih = gun, HesapId = ha, BelgeId = belge.Id, TutarKurus = tutar, Yontem = "Nakit", Aciklama = $"{s.No} {tur}" }).Id;
            }
            if (s.AracId is int m)
            {
                // Only Yakıt, Otoyol / köprü and Bakım / arıza create a vehicle expense, and only
                // when the trip uses a machine record. Harcırah, Konaklama and Diğer, and
                // free-plate trips, create none.
                var tip = tur switch { "Yakıt" => AracGiderTuru.Yakit, "Otoyol / köprü" => AracGiderTuru.Otoyol, "Bakım / arıza" => AracGiderTuru.Bakim, _ => (AracGiderTuru?)null };
                if (tip is not null)
                {
                    var ag = Db.AracGiderleri.Add(new AracGider { MakineId = m, Tarih = gun, Tur = tip.Value, TutarKurus = tutar, Litre = litre, Aciklama = $"{s.No} {k.Aciklama}".Trim() }).Entity;
                    // Saving here is needed to get the generated vehicle expense Id before it is
                    // stored on the expense row.
                    Db.SaveChanges();
                    k.AracGiderId = ag.Id;
                }
            }
            Db.SaveChanges();
            return k;
        });
    }

    /// <summary>Bitiş km'siyle kapat; tamamlanınca navlun taşıyan teslim edilmiş duraklar için müşteri başına bir fatura kesilir.</summary>
    public SeferDetay Tamamla(int id, int bitisKm, bool faturala = true)
    {
        Yaz();
        return Db.Islem(() =>
        {
            var s = Bul<Sefer>(id, "Sefer");
            if (s.Durum != SeferDurumu.Yolda) throw ServisTemeli.Hata("Sefer yolda değil.");
            var duraklar = Db.SeferDuraklari.Where(x => x.SeferId == s.Id).OrderBy(x => x.Sira).ToList();
            // Every stop must be Teslim or Sorunlu before closing. With 2 stops still Bekliyor,
            // the message reports that count.
            var bekleyen = duraklar.Count(x => x.Durum == DurakDurumu.Bekliyor);
            if (bekleyen > 0) throw ServisTemeli.Hata($"{bekleyen} durak bekliyor: teslim ya da sorunlu olarak işaretleyin.");
            // A missing start km counts as 0, so any non-negative end km passes in that case.
            if (bitisKm < s.CikisKm.GetValueOrDefault()) throw ServisTemeli.Hata($"Bitiş km'si çıkıştan ({s.CikisKm}) küçük olamaz.");
            s.BitisKm = bitisKm; s.Bitis = Simdi; s.Durum = SeferDurumu.Tamamlandi;
            Db.SaveChanges();
            if (faturala && O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
            {
                var muhasebe = new MuhasebeServisi(Db, O);
                // One sales document is made per customer from delivered, charged stops that have
                // not yet been invoiced. With stops of 10000 and 5000 for customer 7, 8000 for
                // customer 9 and a Sorunlu stop for customer 9, two documents result: two lines
                // for 7 and one line for 9.
                foreach (var grup in duraklar.Where(x => x.Durum == DurakDurumu.Teslim && x.NavlunKurus > 0 && x.CariId is not null && x.BelgeId is null).GroupBy(x => x.CariId!.Value))
                {
                    var belge = muhasebe.BelgeKaydet(new Belge { Tur = BelgeTuru.Satis, CariId = grup.Key, Tarih = Bugun, KdvDahil = false, Aciklama = $"{s.No} {s.Guzergah}", Kalemler = [.. grup.Select(d => new BelgeKalem
                    {
                        Aciklama = $"{(s.Tip == SeferTipi.Yuk ? "Taşıma" : "Transfer")}: {s.Guzergah} · {d.Adres}{(d.Icerik != "" ? $" ({d.Icerik})" : "")}",
                        Miktar = 1, Birim = "sefer", BirimFiyatKurus = d.NavlunKurus, KdvOran = d.KdvOran,
                    })] }, false);
                    // Marking each stop with its document Id prevents the same stop from being
                    // invoiced again.
                    foreach (var d in grup) d.BelgeId = belge.Id;
                }
                Db.SaveChanges();
            }
            Db.Kaydet("sefer.bitti", "Sefer", s.No, $"km {s.CikisKm}→{bitisKm}");
            return Detay(s.Id);
        });
    }

    public void Iptal(int id, string neden)
    {
        Yaz();
        var s = Bul<Sefer>(id, "Sefer");
        if (s.Durum != SeferDurumu.Planlandi) throw ServisTemeli.Hata("Yalnız planlanan sefer iptal edilir.");
        if (string.IsNullOrWhiteSpace(neden)) throw ServisTemeli.Hata("İptal nedenini yazın.");
        // A trip with any recorded expense cannot be cancelled, because those expenses may already
        // carry accounting and vehicle entries.
        if (Db.SeferMasraflari.Any(x => x.SeferId == s.Id)) throw ServisTemeli.Hata("Masrafı girilmiş sefer iptal edilemez.");
        s.Durum = SeferDurumu.Iptal; s.IptalNedeni = ServisTemeli.Temiz(neden, 300);
        Db.SaveChanges();
        Db.Kaydet("sefer.iptal", "Sefer", s.No, s.IptalNedeni);
    }

    // --------------------------- Sorgular ---------------------------

    public SeferDetay Detay(int id)
    {
        Gor();
        // The trip and its lists are read without tracking. Stops come in Sira order and expenses
        // by date, then Id.
        var s = Db.Seferler.AsNoTracking().FirstOrDefault(x => x.Id == id) ?? throw ServisTemeli.Hata("Sefer bulunamadı.");
        return new SeferDetay(s,
            Db.SeferDuraklari.AsNoTracking().Where(x => x.SeferId == id).OrderBy(x => x.Sira).ToList(),
            Db.SeferMasraflari.AsNoTracking().Where(x => x.SeferId == id).OrderBy(x => x.Tarih).ThenBy(x => x.Id).ToList());
    }

    public List<Sefer> Liste(DateTime bas, DateTime bit, SeferTipi? tip = null)
    {
        Gor();
        // Trips in Yolda are always listed, whatever their plan date. Other trips must have a plan
        // time in [bas, bit).
        return Db.Seferler.AsNoTracking().Where(x => (tip == null || x.Tip == tip) && (x.Durum == SeferDurumu.Yolda || (x.PlanZamani >= bas && x.PlanZamani < bit)))
            .OrderByDescending(x => x.PlanZamani).ToList();
    }

    /// <summary>Ana sayfa kartı: bugünün seferleri + takılanlar (planlı ama 2 saati geçmiş).</summary>
    public (List<Sefer> Bugun, List<Sefer> Yolda, List<Sefer> Takilan) Gunluk()
    {
        Gor();
        var b = Simdi.Date;
        var hepsi = Db.Seferler.AsNoTracking().Where(x => x.Durum == SeferDurumu.Planlandi || x.Durum == SeferDurumu.Yolda).ToList();
        // The three lists come from one in-memory load of planned and active trips. A planned trip
        // from today whose time passed more than two hours ago appears in both the first and third
        // lists.
        return (
            hepsi.Where(x => x.Durum == SeferDurumu.Planlandi && x.PlanZamani >= b && x.PlanZamani < b.AddDays(1)).OrderBy(x => x.PlanZamani).ToList(),
            hepsi.Where(x => x.Durum == SeferDurumu.Yolda).ToList(),
            hepsi.Where(x => x.Durum == SeferDurumu.Planlandi && x.PlanZamani < Simdi.AddHours(-2)).ToList());
    }

    /// <summary>Sefer rapor satırı: tamamlanan seferlerin km'si, navlunu, masrafı ve net kârı (ADR-0025 §10).</summary>
    public List<SeferKarlilik> Karlilik(DateOnly bas, DateOnly bit)
    {
        O.Gor("lojistik", "sefer.fiyat");
        var b = bas.ToDateTime(TimeOnly.MinValue);
        // Adding one day makes bit inclusive: bas 1 March to bit 31 March covers completion times
        // from 1 March 00:00 up to, but not including, 1 April 00:00.
        var e = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var seferler = Db.Seferler.AsNoTracking().Where(x => x.Durum == SeferDurumu.Tamamlandi && x.Bitis >= b && x.Bitis < e).ToList();
        var ids = seferler.Select(x => x.Id).ToList();
        // Only delivered stops count as revenue, so Sorunlu stops add no navlun. Sums are grouped
        // in memory by trip.
        var nav = Db.SeferDuraklari.AsNoTracking().Where(x => ids.Contains(x.SeferId) && x.Durum == DurakDurumu.Teslim).ToList()
            .GroupBy(x => x.SeferId).ToDictionary(x => x.Key, x => x.Sum(y => y.NavlunKurus));
        var mas = Db.SeferMasraflari.AsNoTracking().Where(x => ids.Contains(x.SeferId)).ToList()
            .GroupBy(x => x.SeferId).ToDictionary(x => x.Key, x => x.Sum(y => y.TutarKurus));
        return seferler.Select(s =>
        {
            // The km value is null when either reading is missing.
            var km = s.BitisKm - s.CikisKm;
            var n = nav.GetValueOrDefault(s.Id);
            var m = mas.GetValueOrDefault(s.Id);
            // Profit is navlun minus expenses. Cost per km uses integer division and is set only
            // for positive km: 150000 of expenses over 300 km gives 500, and 0 km gives null.
            return new SeferKarlilik(s.No, s.Bitis!.Value, AracAd(s), SoforAd(s), s.Guzergah, km, n, m, n - m, km is > 0 ? m / km : null);
        }).OrderByDescending(x => x.Zaman).ToList();
    }

    /// <summary>
    /// Rows are grouped by the vehicle text AracAd produced, so trips whose displayed vehicle text
    /// is the same are summed together. Missing km counts as 0.
    /// </summary>
    public List<AracSeferOzet> AracOzet(DateOnly bas, DateOnly bit) =>
        Karlilik(bas, bit).GroupBy(x => x.Arac).Select(g => new AracSeferOzet(
            g.Key, g.Count(), g.Sum(x => x.Km ?? 0), g.Sum(x => x.Navlun), g.Sum(x => x.Masraf), g.Sum(x => x.Kar)))
            .OrderByDescending(x => x.Kar).ToList();

    public List<SoforOzet> SoforRaporu(DateOnly bas, DateOnly bit)
    {
        Gor();
        var b = bas.ToDateTime(TimeOnly.MinValue);
        var e = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var seferler = Db.Seferler.AsNoTracking().Where(x => x.Durum == SeferDurumu.Tamamlandi && x.Bitis >= b && x.Bitis < e).ToList();
        var ids = seferler.Select(x => x.Id).ToList();
        var dl = Db.SeferDuraklari.AsNoTracking().Where(x => ids.Contains(x.SeferId)).ToList();
        // Trips are grouped by the resolved driver name. Stop counts include stops of every state,
        // and the last figure counts only Sorunlu ones; a missing km reading counts as 0.
        return seferler.GroupBy(SoforAd).Select(g => new SoforOzet(g.Key, g.Count(), g.Sum(x => (x.BitisKm ?? 0) - (x.CikisKm ?? 0)),
            dl.Count(d => g.Any(s => s.Id == d.SeferId)), dl.Count(d => d.Durum == DurakDurumu.Sorunlu && g.Any(s => s.Id == d.SeferId))))
            .OrderByDescending(x => x.Sefer).ToList();
    }

    /// <summary>Sefer kârlılık raporu (dışa aktarılabilir): yönetici için tek bakışta net kâr.</summary>
    public RaporTablo KarlilikRaporu(DateOnly bas, DateOnly bit)
    {
        var t = new RaporTablo
        {
            Baslik = "Sefer kârlılığı",
            AltBaslik = $"{Tarih.Yaz(bas)} – {Tarih.Yaz(bit)} · navlun KDV hariç",
            Sutunlar =
            [
                new("Sefer", SutunTuru.Metin, 1.0, false), new("Bitiş", SutunTuru.Metin, 1.0, false),
                new("Araç", SutunTuru.Metin, 1.4, false), new("Şoför", SutunTuru.Metin, 1.2, false),
                new("Güzergâh", SutunTuru.Metin, 1.8, false),
                new("Km", SutunTuru.Sayi, 1.0, true), new("Navlun", SutunTuru.Para, 1.0, true),
                new("Masraf", SutunTuru.Para, 1.0, true), new("Kâr", SutunTuru.Para, 1.0, true),
                new("Km başı masraf", SutunTuru.Para, 1.0, false),
            ],
        };
        // Each row's values follow the column order above. A missing km is written as 0, while
        // cost per km stays null when Karlilik gave none.
        foreach (var x in Karlilik(bas, bit))
            t.Satirlar.Add([x.No, Tarih.Yaz(DateOnly.FromDateTime(x.Zaman)), x.Arac, x.Sofor, x.Guzergah,
                x.Km ?? 0, x.Navlun, x.Masraf, x.Kar, x.KmBasiMasraf]);
        return t;
    }
}
