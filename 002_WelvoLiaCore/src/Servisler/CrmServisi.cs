/*
 * Handles the sales side of the customer relationship: opportunities and their stages, quote
 * versions tied to draft sales documents, activities and tasks, a single-customer summary, monthly
 * targets with commission, win/loss and customer-drop analysis, price suggestions, warranties and
 * service requests, plus an opportunity report. Opportunities are created in the Yeni stage by
 * FirsatKaydet, TeklifEkle attaches numbered draft documents and raises the stage, and
 * AsamaDegistir closes them, on a win re-saving the latest version's draft through MuhasebeServisi
 * and storing its id in KazanilanBelgeId. HedefDurumlari later counts those linked documents only
 * once they are Kesin. Writing methods check the accounting write permission, reading methods the
 * read permission, and HedefYaz a general user-management permission.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// CRM: satış fırsatları + aşamalar, teklif sürümleri, müşteri aktiviteleri ve
/// görevleri, kayıp nedeni — "gerçek CRM" davranışı, ama iş akışlarımıza bağlı.
///
///  • KAZANILDI denince fırsat, son teklif sürümünün TASLAK satış belgesini
///    bugünün tarihiyle yeniden kaydedip fırsata bağlar; belge panelinden tek
///    düğmeyle faturalaşır.
///  • KAYBEDİLDİ, neden yazılmadan kapatılamaz (analitik alan).
/// </summary>
public sealed class CrmServisi : ServisTemeli
{
    public CrmServisi(FirmaDb db, Oturum o) : base(db, o) { }
    /// <summary>
    /// Builds a new MuhasebeServisi on every access, passing this service's Db and session, so
    /// document saves and balances go through the same context.
    /// </summary>
    private MuhasebeServisi M => new(Db, O);
    /// <summary>
    /// CRM reads are gated by the accounting module's read permission rather than one of their own.
    /// </summary>
    private void Gor() => O.Gor("muhasebe", "muhasebe.gor");
    /// <summary>
    /// Every CRM change is gated by the accounting module's write permission; it runs before any
    /// validation in each writing method.
    /// </summary>
    private void Yaz() => O.Yaz("muhasebe", "muhasebe.yaz");

    /// <summary>Aşamanın varsayılan % karşılığı.</summary>
    public static int VarsayilanOlasilik(FirsatAsamasi a) => a switch
    {
        FirsatAsamasi.Yeni => 10, FirsatAsamasi.Gorusme => 25,
        FirsatAsamasi.TeklifVerildi => 50, FirsatAsamasi.Pazarlik => 75,
        FirsatAsamasi.Kazanildi => 100, _ => 0,
    };

    /// <summary>
    /// Any stage not listed, Kaybedildi included, falls to the last arm and gets the label
    /// "Kaybedildi".
    /// </summary>
    public static string AsamaAd(FirsatAsamasi a) => a switch
    {
        FirsatAsamasi.Yeni => "Yeni", FirsatAsamasi.Gorusme => "Görüşme",
        FirsatAsamasi.TeklifVerildi => "Teklif verildi", FirsatAsamasi.Pazarlik => "Pazarlık",
        FirsatAsamasi.Kazanildi => "Kazanıldı", _ => "Kaybedildi",
    };

    /// <summary>Fırsat kaydet. Cari ZORUNLU.</summary>
    public Firsat FirsatKaydet(Firsat g)
    {
        Yaz();
        if (string.IsNullOrWhiteSpace(g.Baslik)) throw Hata("Fırsat başlığını yazın (ör. \"Okul restorasyonu teklifi\").");
        // Used only as an existence check on the customer; the returned entity is discarded.
        Bul<Cari>(g.CariId, "Cari");
        // Zero is accepted as an estimate; only negative amounts are rejected.
        if (g.TahminiTutarKurus < 0) throw Hata("Tahmini tutar eksi olamaz.");
        if (g.TemsilciId != null) Bul<Kullanici>(g.TemsilciId, "Temsilci");

        // A new opportunity gets its number from the "FR" sequence, today's opening date, the Yeni
        // stage and that stage's default of 10; number, stage and opening date are never copied
        // from g, so stages change only through AsamaDegistir and TeklifEkle.
        var f = g.Id == 0
            ? Db.Firsatlar.Add(new Firsat { No = Db.SiradakiNo("FR"), AcilisTarihi = Bugun, Asama = FirsatAsamasi.Yeni, Olasilik = VarsayilanOlasilik(FirsatAsamasi.Yeni) }).Entity
            : Bul<Firsat>(g.Id, "Fırsat");
        // A freshly added opportunity is always Yeni, so this check only bites for existing ones
        // that are already won or lost.
        if (f.Asama is FirsatAsamasi.Kazanildi or FirsatAsamasi.Kaybedildi && g.Id != 0)
            throw Hata("Kapanmış fırsat düzenlenemez.");

        f.CariId = g.CariId;
        // Temiz is applied to each text field with its own cap (200 here, 60 for source, 1000 for
        // notes).
        f.Baslik = Temiz(g.Baslik, 200)!;
        f.TahminiTutarKurus = g.TahminiTutarKurus;
        f.BeklenenTarih = g.BeklenenTarih;
        f.TemsilciId = g.TemsilciId;
        f.Kaynak = Temiz(g.Kaynak, 60)!;
        f.Aciklama = Temiz(g.Aciklama, 1000)!;
        // The caller's probability is taken only when it is 1–100; 0 or anything out of range
        // keeps the current value, e.g. the default 10 on a new record.
        if (g.Olasilik is > 0 and <= 100) f.Olasilik = g.Olasilik;
        Db.SaveChanges();
        return f;
    }

    /// <summary>Aşama değiştir — KAYBEDİLDİ'de neden zorunlu; KAZANILDI'da
    /// (istenirse) teklifin son sürümünün TASLAK belgesi fırsata bağlanır.</summary>
    public Firsat AsamaDegistir(int id, FirsatAsamasi yeni, string kayipNedeni = "", bool teklifiFaturalastir = true)
    {
        Yaz();
        // All checks and writes run inside the lambda given to Db.Islem, and its returned
        // opportunity is the method's result.
        return Db.Islem(() =>
        {
            var f = Bul<Firsat>(id, "Fırsat");
            // Closed opportunities are final; among open stages any move is allowed, including
            // moving back from Pazarlik to Gorusme.
            if (f.Asama is FirsatAsamasi.Kazanildi or FirsatAsamasi.Kaybedildi)
                throw Hata("Fırsat zaten kapandı.");

            if (yeni == FirsatAsamasi.Kaybedildi)
            {
                // The reason is cut to 300 characters first, so the length test runs on the stored
                // form; a reason like "-" is rejected.
                kayipNedeni = Temiz(kayipNedeni, 300)!;
                if (kayipNedeni.Length < 3)
                    throw Hata("Kaybetme nedenini yazın (fiyat, süre, rakip …).");
                f.KayipNedeni = kayipNedeni;
            }

            // If no quote version exists, or the latest one's document is no longer a draft, the
            // opportunity still closes as won but KazanilanBelgeId stays unset.
            if (yeni == FirsatAsamasi.Kazanildi && teklifiFaturalastir)
            {
                // En son teklif sürümünün taslak belgesi bugünün tarihiyle yeniden
                // kaydedilir — TASLAK kalır, kesilmez.
                var ts = Db.TeklifSurumleri.Where(x => x.FirsatId == id)
                    .OrderByDescending(x => x.SurumNo).FirstOrDefault();
                if (ts != null)
                {
                    // First throws if the document behind the version is missing; Kalemler is
                    // loaded so the items can be copied into the re-save.
                    var b = Db.Belgeler.Include(x => x.Kalemler).First(x => x.Id == ts.BelgeId);
                    // A document that was already issued or otherwise left draft is not touched.
                    if (b.Durum == BelgeDurumu.Taslak)
                    {
                        // Re-saves the same document (same Id and BelgeNo) instead of creating a
                        // new one. The date becomes today, and a due date already in the past is
                        // dropped, so a won deal does not start out overdue. taslak: true
                        // keeps it a draft, and items are passed in their Sira order.
                        var kopya = M.BelgeKaydet(new Belge
                        {
                            Id = b.Id, Tur = b.Tur, Tarih = Bugun,
                            Vade = b.Vade is not null && b.Vade >= Bugun ? b.Vade : null,
                            CariId = b.CariId, BelgeNo = b.BelgeNo, KategoriId = b.KategoriId,
                            SantiyeId = b.SantiyeId, Aciklama = b.Aciklama, KdvDahil = b.KdvDahil,
                            IndirimKurus = b.IndirimKurus,
                            Kalemler = b.Kalemler.OrderBy(x => x.Sira).Select(x => new BelgeKalem
                            {
                                Aciklama = x.Aciklama, Miktar = x.Miktar, Birim = x.Birim,
                                BirimFiyatKurus = x.BirimFiyatKurus, KdvOran = x.KdvOran,
                                IndirimKurus = x.IndirimKurus, UrunId = x.UrunId, DepoId = x.DepoId,
                            }).ToList(),
                        }, taslak: true);   // ← TASLAK: muhasebe hareketi yok
                        // This link is what HedefDurumlari follows to find the document whose base
                        // amount counts as a representative's realised sales.
                        f.KazanilanBelgeId = kopya.Id;
                    }
                }
            }

            f.Asama = yeni;
            // Probability is reset to the stage default, overwriting any value set by hand: 100 on
            // a win, 0 on a loss.
            f.Olasilik = VarsayilanOlasilik(yeni);
            // Only closing stages get a closing date; HedefDurumlari and KazanmaKaybetme select
            // opportunities by this date.
            if (yeni is FirsatAsamasi.Kazanildi or FirsatAsamasi.Kaybedildi)
                f.KapanisTarihi = Bugun;
            // Writes an audit entry whose text is the number, an arrow and the stage label, with
            // the loss reason appended on a loss.
            Db.Kaydet("crm.asama", "Firsat", f.Id.ToString(),
                f.No + " → " + AsamaAd(yeni) + (yeni == FirsatAsamasi.Kaybedildi ? ": " + f.KayipNedeni : ""));
            Db.SaveChanges();
            return f;
        });
    }

    /// <summary>Pano (Kanban) için fırsatlar.</summary>
    public List<Firsat> Firsatlar(bool acik = false)
    {
        Gor();
        // With acik false every opportunity is returned; ordering is by the stage's enum value,
        // then by largest estimate within a stage.
        return [.. Db.Firsatlar.AsNoTracking()
            .Where(x => !acik || (x.Asama != FirsatAsamasi.Kazanildi && x.Asama != FirsatAsamasi.Kaybedildi))
            .OrderBy(x => x.Asama).ThenByDescending(x => x.TahminiTutarKurus)];
    }

    // ── TEKLİF SÜRÜMLERİ ────────────────────────────────────────────────

    /// <summary>Fırsata teklif (taslak) satış belgesi bağla — sürüm numarası
    /// otomatik verilir (v1, v2 …). Müşteri bir fiyat daha isterse yeni sürüm.</summary>
    public TeklifSurumu TeklifEkle(int firsatId, int belgeId, string not = "")
    {
        Yaz();
        var f = Bul<Firsat>(firsatId, "Fırsat");
        if (f.Asama is FirsatAsamasi.Kazanildi or FirsatAsamasi.Kaybedildi)
            throw Hata("Kapanmış fırsata teklif eklenemez.");
        var b = Bul<Belge>(belgeId, "Belge");
        // Only a sales document still in draft qualifies, and it must belong to the opportunity's
        // customer.
        if (b.Tur != BelgeTuru.Satis || b.Durum != BelgeDurumu.Taslak)
            throw Hata("Teklif olarak yalnız TASLAK satış belgesi bağlanır.");
        if (b.CariId != f.CariId) throw Hata("Belge fırsatın carisine ait değil.");
        // A document can serve as a quote version only once, across all opportunities.
        if (Db.TeklifSurumleri.Any(x => x.BelgeId == belgeId)) throw Hata("Bu belge zaten bir teklif sürümü.");

        // Next version number is the current maximum plus one; casting to int? makes Max yield
        // null on an opportunity with no versions, so the first becomes 1, and with versions 1 and
        // 2 the next is 3.
        var surum = (Db.TeklifSurumleri.Where(x => x.FirsatId == firsatId)
            .Max(x => (int?)x.SurumNo) ?? 0) + 1;
        // ToplamKurus is a snapshot of the document total at the moment of attaching; later edits
        // to the draft do not change it.
        var ts = Db.TeklifSurumleri.Add(new TeklifSurumu
        {
            FirsatId = firsatId, SurumNo = surum, BelgeId = belgeId, Tarih = Bugun,
            ToplamKurus = b.GenelKurus, Not = Temiz(not, 300)!,
        }).Entity;
        // The stage is only raised, never lowered: a Yeni or Gorusme opportunity moves to
        // TeklifVerildi, while one in Pazarlik stays there.
        if (f.Asama < FirsatAsamasi.TeklifVerildi)
        {
            f.Asama = FirsatAsamasi.TeklifVerildi;
            f.Olasilik = VarsayilanOlasilik(f.Asama);
        }
        // The estimate is replaced by the attached document's total, so the newest quote always
        // drives the pipeline amount.
        f.TahminiTutarKurus = b.GenelKurus;       // tahmin artık somut teklif
        Db.SaveChanges();
        return ts;
    }

    public List<TeklifSurumu> TeklifSurumleri(int firsatId)
    {
        Gor();
        // Versions come back in ascending version-number order.
        return [.. Db.TeklifSurumleri.AsNoTracking().Where(x => x.FirsatId == firsatId).OrderBy(x => x.SurumNo)];
    }

    /// <summary>İki teklif sürümünü karşılaştır — eklenen/çıkarılan/değişen
    /// kalemlerle TL farkı.</summary>
    public List<TeklifFarki> TeklifKarsilastir(int eskiSurumId, int yeniSurumId)
    {
        Gor();
        var e = Bul<TeklifSurumu>(eskiSurumId, "Teklif sürümü");
        var y = Bul<TeklifSurumu>(yeniSurumId, "Teklif sürümü");
        // Both versions must belong to the same opportunity; which one counts as old is up to the
        // caller.
        if (e.FirsatId != y.FirsatId) throw Hata("Sürümler aynı fırsata ait değil.");

        // Loads one document's items in their Sira order, untracked.
        List<BelgeKalem> K(int belge) => [.. Db.BelgeKalemleri.AsNoTracking()
            .Where(x => x.BelgeId == belge).OrderBy(x => x.Sira)];
        // Items are matched across versions by trimmed, lower-cased description; when a
        // description repeats within one version only its first item takes part in the comparison.
        Dictionary<string, BelgeKalem> Indeks(List<BelgeKalem> ks) =>
            ks.GroupBy(x => x.Aciklama.Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
        var emap = Indeks(K(e.BelgeId));
        var ymap = Indeks(K(y.BelgeId));
        // This local function hides the permission method Yaz inside this method and formats an
        // item as quantity, unit, and unit price.
        string Yaz(BelgeKalem k) => $"{Ortak.Miktar.Yaz(k.Miktar)} {k.Birim} × {Para.Yaz(k.BirimFiyatKurus)}";

        var fark = new List<TeklifFarki>();
        // Items found only in the old version are reported as removed.
        foreach (var (ad, k) in emap)
            if (!ymap.ContainsKey(ad)) fark.Add(new(k.Aciklama, Yaz(k), "—", "Çıkarıldı"));
        foreach (var (ad, k) in ymap)
        {
            // New-only items are reported as added; matched items count as changed only when
            // quantity, unit price, VAT rate or discount differ, so a unit change alone produces
            // no row.
            if (!emap.TryGetValue(ad, out var ek))
                fark.Add(new(k.Aciklama, "—", Yaz(k), "Eklendi"));
            else if (ek.Miktar != k.Miktar || ek.BirimFiyatKurus != k.BirimFiyatKurus
                     || ek.KdvOran != k.KdvOran || ek.IndirimKurus != k.IndirimKurus)
            {
                // When the old price is positive and changed, the note is the price change: 1000
                // to 1150 kuruş gives "fiyat %+15"; otherwise it falls back to the quantity note,
                // then the VAT/discount note.
                var orn = ek.BirimFiyatKurus > 0 && ek.BirimFiyatKurus != k.BirimFiyatKurus
                    ? $"fiyat %{(decimal)(k.BirimFiyatKurus - ek.BirimFiyatKurus) * 100 / ek.BirimFiyatKurus:+0.#;-0.#}"
                    : ek.Miktar != k.Miktar ? "miktar değişti" : "KDV / indirim değişti";
                fark.Add(new(k.Aciklama, Yaz(ek), Yaz(k), orn));
            }
        }
        // The grand-total row is always appended last from the stored snapshots; 10000 to 9500
        // gives "%-5", an equal total "%0", and an old total of zero leaves the note empty.
        fark.Add(new("GENEL TOPLAM", Para.Yaz(e.ToplamKurus), Para.Yaz(y.ToplamKurus),
            e.ToplamKurus > 0 ? $"%{(decimal)(y.ToplamKurus - e.ToplamKurus) * 100 / e.ToplamKurus:+0.#;-0.#;0}" : ""));
        return fark;
    }

    // ── AKTİVİTE / GÖREV ────────────────────────────────────────────────

    public Aktivite AktiviteKaydet(Aktivite g)
    {
        Yaz();
        Bul<Cari>(g.CariId, "Cari");
        // A linked opportunity must belong to the same customer as the activity.
        if (g.FirsatId is not null && Bul<Firsat>(g.FirsatId, "Fırsat").CariId != g.CariId)
            throw Hata("Fırsat bu cariye ait değil.");
        if (string.IsNullOrWhiteSpace(g.Konu)) throw Hata("Konuyu yazın.");
        // The creator's name is recorded only when the activity is first created, from the session
        // user.
        var a = g.Id == 0
            ? Db.Aktiviteler.Add(new Aktivite { Olusturan = O.Kullanici.AdSoyad }).Entity
            : Bul<Aktivite>(g.Id, "Aktivite");
        a.CariId = g.CariId;
        a.FirsatId = g.FirsatId;
        a.Tur = g.Tur;
        // An unset time means the activity is stamped with the current moment.
        a.Zaman = g.Zaman == default ? Simdi : g.Zaman;
        a.Konu = Temiz(g.Konu, 200)!;
        a.Not = Temiz(g.Not, 2000)!;
        a.SorumluId = g.SorumluId;
        // Completion is taken from the caller as is, so saving can also reopen a finished task.
        a.Tamamlandi = g.Tamamlandi;
        Db.SaveChanges();
        return a;
    }

    /// <summary>Bugüne kadar zamanı gelmiş, tamamlanmamış görevler (Gorev türü
    /// aktiviteler).</summary>
    public List<Aktivite> BekleyenGorevler(int? sorumluId = null)
    {
        Gor();
        // Yarının başlangıcı sınır — ileri tarihli görevler listeye girmesin.
        var sinir = Bugun.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // A null responsible id lists everyone's tasks; results are oldest first.
        return [.. Db.Aktiviteler.AsNoTracking()
            .Where(x => !x.Tamamlandi && x.Tur == AktiviteTuru.Gorev
                && x.Zaman < sinir && (sorumluId == null || x.SorumluId == sorumluId))
            .OrderBy(x => x.Zaman)];
    }

    // ── MÜŞTERİ 360 ─────────────────────────────────────────────────────

    /// <summary>Cari kartı: ödeme davranışı notu, alacak/risk, fırsatlar,
    /// görevler — satıcı tek sayfada müşteriyi tanır.</summary>
    public Musteri360 Musteri(int cariId)
    {
        Gor();
        // The customer is read untracked with its own not-found error instead of through Bul.
        var cari = Db.Cariler.AsNoTracking().FirstOrDefault(x => x.Id == cariId)
                   ?? throw Hata("Cari bulunamadı.");
        var bugun = Bugun;
        // The twelve-month window starts one year back and excludes that exact day, since the
        // filters below use strictly-after comparisons.
        var bas = bugun.AddYears(-1);
        // Open items come from MuhasebeServisi and are narrowed to this customer's receivable
        // side.
        var acik = M.AcikBelgeler().Where(x => x.Alacak && x.Belge.CariId == cariId).ToList();
        // Issued sales and income documents of all dates are loaded once: summed for the last
        // twelve months and also used for the latest-ever sale date.
        var son = Db.Belgeler.AsNoTracking().Where(x => x.CariId == cariId && x.Durum == BelgeDurumu.Kesin
            && (x.Tur == BelgeTuru.Satis || x.Tur == BelgeTuru.Gelir))
            .Select(x => new { x.Tarih, x.GenelKurus }).ToList();
        // Collections count only if not cancelled and dated after the window start.
        var tahsilat = Db.Hareketler.AsNoTracking().Where(x => x.CariId == cariId && !x.Iptal
            && x.Tur == HareketTuru.Tahsilat && x.Tarih > bas).Sum(x => x.TutarKurus);
        // Only the 30 newest opportunities by id are loaded, and the open count and open amount
        // are computed from these 30 only.
        var firsatlar = Db.Firsatlar.AsNoTracking().Where(x => x.CariId == cariId)
            .OrderByDescending(x => x.Id).Take(30).ToList();
        var acikF = firsatlar.Where(x => x.Asama != FirsatAsamasi.Kazanildi
            && x.Asama != FirsatAsamasi.Kaybedildi).ToList();
        // Overdue uses the due date, or the document date when there is none; Davranis is null if
        // the customer has no payment-behaviour row, and SonSatis is null when no issued sale or
        // income document exists.
        return new(
            cari,
            Bakiye: M.CariBakiye(cariId),
            AcikAlacak: acik.Sum(x => x.Kalan),
            VadesiGecen: acik.Where(x => (x.Belge.Vade ?? x.Belge.Tarih) < bugun).Sum(x => x.Kalan),
            Son12AySatis: son.Where(x => x.Tarih > bas).Sum(x => x.GenelKurus),
            Son12AyTahsilat: tahsilat,
            AcikFirsat: acikF.Count,
            AcikFirsatTutari: acikF.Sum(x => x.TahminiTutarKurus),
            Firsatlar: firsatlar,
            SonAktiviteler: [.. Db.Aktiviteler.AsNoTracking().Where(x => x.CariId == cariId)
                                .OrderByDescending(x => x.Zaman).Take(30)],
            Garantiler: [.. Db.Garantiler.AsNoTracking().Where(x => x.CariId == cariId).OrderByDescending(x => x.Bitis)],
            ServisTalepleri: [.. Db.ServisTalepleri.AsNoTracking().Where(x => x.CariId == cariId)
                .OrderByDescending(x => x.Id).Take(30)],
            Davranis: new FinansIzlemServisi(Db, O).OdemeDavranislari().FirstOrDefault(x => x.CariId == cariId),
            Risk: new FinansAnalizServisi(Db, O).Risk(cariId),
            SonSatis: son.Count == 0 ? null : son.Max(x => x.Tarih));
    }

    // ── HEDEFLER / PRİM ─────────────────────────────────────────────────

    /// <summary>Temsilciye aylık satış hedefi + prim oranı koy (yönetici/genel).</summary>
    public void HedefYaz(int kullaniciId, int yil, int ay, long hedef, decimal komisyonYuzde)
    {
        // Targets need the general user-management permission, not the accounting write
        // permission.
        O.GenelYaz("kullanici.yonet");
        Bul<Kullanici>(kullaniciId, "Temsilci");
        // Year is not range-checked; target amount is in kuruş and commission is limited to 0–50
        // percent.
        if (ay is < 1 or > 12 || hedef < 0 || komisyonYuzde is < 0 or > 50)
            throw Hata("Ay 1–12, hedef ≥ 0, komisyon %0–50 olmalı.");
        // Keeps one target row per user, year and month: an existing row is overwritten, otherwise
        // one is added.
        var r = Db.SatisHedefleri.FirstOrDefault(x => x.KullaniciId == kullaniciId && x.Yil == yil && x.Ay == ay)
                ?? Db.SatisHedefleri.Add(new SatisHedefi { KullaniciId = kullaniciId, Yil = yil, Ay = ay }).Entity;
        r.HedefKurus = hedef;
        r.KomisyonYuzde = komisyonYuzde;
        Db.SaveChanges();
    }

    /// <summary>Bir ayın performans tablosu: temsilci × hedef × gerçekleşen ×
    /// prim — gerçekleşen, kazanılan fırsatların kesilmiş belgelerinin matrahıdır.
    /// Fırsat → teklif → kesilen fatura zinciri üzerinden bağlanır.</summary>
    public List<HedefDurumu> HedefDurumlari(int yil, int ay)
    {
        Gor();
        // The month runs from the 1st to its last day; ay 2 ends on the 28th or 29th depending on
        // the year, and an invalid month makes the DateOnly constructor throw.
        var bas = new DateOnly(yil, ay, 1);
        var bit = bas.AddMonths(1).AddDays(-1);
        var kul = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        // Ay içinde kapananlar + kesilmiş faturaları (ciro = matrah).
        var fr = Db.Firsatlar.AsNoTracking().Where(x => x.TemsilciId != null
            && x.KapanisTarihi >= bas && x.KapanisTarihi <= bit).ToList();
        var bel = fr.Where(x => x.KazanilanBelgeId != null).Select(x => x.KazanilanBelgeId!.Value).ToList();
        // A won deal's document counts only once it is Kesin; a deal still tied to a draft adds
        // nothing, and the month used is the closing month, not the invoice date.
        var matrah = Db.Belgeler.AsNoTracking().Where(x => bel.Contains(x.Id) && x.Durum == BelgeDurumu.Kesin)
            .ToDictionary(x => x.Id, x => x.MatrahKurus);
        var hed = Db.SatisHedefleri.AsNoTracking().Where(x => x.Yil == yil && x.Ay == ay).ToList();
        // Rows cover every user with a target this month plus every representative with a closed
        // deal, each once.
        return [.. hed.Select(x => x.KullaniciId).Concat(fr.Select(x => x.TemsilciId!.Value))
            .Distinct()
            .Select(id =>
            {
                // A user without a target row shows a target of 0 and a commission of 0.
                var h = hed.FirstOrDefault(x => x.KullaniciId == id);
                var ks = fr.Where(x => x.TemsilciId == id).ToList();
                // Realised sales sum the base amounts of issued documents linked to this
                // representative's won deals.
                var gerceklesen = ks.Where(x => x.Asama == FirsatAsamasi.Kazanildi
                    && x.KazanilanBelgeId is int b && matrah.ContainsKey(b))
                    .Sum(x => matrah[x.KazanilanBelgeId!.Value]);
                var k = h?.KomisyonYuzde ?? 0m;
                // With a 1,000,000 kuruş target and 1,250,000 realised, the ratio is 125.0; at 2.5
                // percent commission the premium is 31,250 kuruş, rounded half away from zero;
                // unknown user ids get the name "?".
                return new HedefDurumu(id, kul.GetValueOrDefault(id, "?"),
                    h?.HedefKurus ?? 0, gerceklesen,
                    h is { HedefKurus: > 0 } ? Math.Round((decimal)gerceklesen * 100 / h.HedefKurus, 1) : 0,
                    k, (long)Math.Round((decimal)gerceklesen * k / 100, MidpointRounding.AwayFromZero),
                    ks.Count(x => x.Asama == FirsatAsamasi.Kazanildi),
                    ks.Count(x => x.Asama == FirsatAsamasi.Kaybedildi));
            })
            .OrderByDescending(x => x.Gerceklesen)];
    }

    // ── KAZANMA / KAYBETME ANALİZİ ──────────────────────────────────────

    /// <summary>Yıllık kazanma oranı + kayıp nedenleri dökümü (aynı neden
    /// büyük/küçük harf ve boşluk farkı gözetmeden gruplanır).</summary>
    public (int Kazanilan, int Kaybedilen, decimal Oran, List<(string Neden, int Adet, long TutarKurus)> Kayiplar) KazanmaKaybetme(int yil)
    {
        Gor();
        var yb = new DateOnly(yil, 1, 1);
        var ys = new DateOnly(yil, 12, 31);
        // The year is chosen by closing date, so open opportunities never appear.
        var liste = Db.Firsatlar.AsNoTracking().Where(x => x.KapanisTarihi >= yb && x.KapanisTarihi <= ys)
            .ToList();
        var kz = liste.Count(x => x.Asama == FirsatAsamasi.Kazanildi);
        var ke = liste.Count(x => x.Asama == FirsatAsamasi.Kaybedildi);
        // Reasons are grouped after trimming and lower-casing with Turkish rules, so "Fiyat" and
        // "fiyat " merge; the label is the first item's stored text, and the amount sums the
        // estimates of the lost deals.
        var kayip = liste.Where(x => x.Asama == FirsatAsamasi.Kaybedildi)
            .GroupBy(x => x.KayipNedeni.Trim().ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR")))
            .Select(g => (Neden: g.First().KayipNedeni, Adet: g.Count(), TutarKurus: g.Sum(x => x.TahminiTutarKurus)))
            .OrderByDescending(x => x.Adet).ToList();
        // Win rate is won over all closed: 3 won and 1 lost gives 75.0; a year with nothing closed
        // gives 0.
        return (kz, ke, kz + ke > 0 ? Math.Round((decimal)kz * 100 / (kz + ke), 1) : 0, kayip);
    }

    // ── MÜŞTERİ KAYIP TAHMİNİ ───────────────────────────────────────────

    /// <summary>Satışı düşen aktif carileri söyler: son 90 günün satışı önceki
    /// 90 günün yarısının altına indiyse, ya da son alımdan bu yana geçen süre
    /// normal alım aralığının iki katını (ve 30 günü) aştıysa.</summary>
    public List<KayipUyarisi> KayipUyarilari()
    {
        Gor();
        var bugun = Bugun;
        // Only active customers are kept; sales of inactive ones are skipped in the loop.
        var cariler = Db.Cariler.AsNoTracking().Where(x => x.Aktif)
            .ToDictionary(x => x.Id, x => x.Ad);
        var satislar = Db.Belgeler.AsNoTracking().Where(x => x.CariId != null
            && x.Durum == BelgeDurumu.Kesin && x.Tur == BelgeTuru.Satis)
            .Select(x => new { CariId = x.CariId!.Value, x.Tarih, x.MatrahKurus }).ToList();
        var liste = new List<KayipUyarisi>();
        foreach (var g in satislar.GroupBy(x => x.CariId))
        {
            if (!cariler.TryGetValue(g.Key, out var ad)) continue;
            // The last 90 days exclude the day exactly 90 days back, which belongs to the earlier
            // window of days 91 to 180.
            var son90 = g.Where(x => x.Tarih > bugun.AddDays(-90)).Sum(x => x.MatrahKurus);
            var onceki90 = g.Where(x => x.Tarih > bugun.AddDays(-180) && x.Tarih <= bugun.AddDays(-90)).Sum(x => x.MatrahKurus);
            // A group always holds at least one sale, so the last date used as the latest purchase
            // exists.
            var tarihler = g.Select(x => x.Tarih).Distinct().OrderBy(x => x).ToList();
            var sonAl = tarihler[^1];
            var gun = bugun.DayNumber - sonAl.DayNumber;
            string? neden = null;
            // For example, 100,000 kuruş in the earlier window and 40,000 in the latest is below
            // 50,000, giving "%60 düştü"; the halving is integer division on kuruş.
            if (onceki90 > 0 && son90 < onceki90 / 2)
                neden = $"Son 90 gün satışı önceki 90 güne göre %{(decimal)(onceki90 - son90) * 100 / onceki90:0} düştü.";
            else if (tarihler.Count >= 3)
            {
                // Normal alım aralığı — son alımdan 2 katı geçtiyse uyar
                var aralik = (decimal)(tarihler[^1].DayNumber - tarihler[0].DayNumber) / (tarihler.Count - 1);
                // The interval check runs only when the drop rule did not fire and there are at
                // least three distinct dates: dates 0, 20 and 40 days apart give 20, so a warning
                // needs more than 40 days since the last purchase.
                if (aralik > 0 && gun > aralik * 2 && gun > 30)
                    neden = $"Genelde {aralik:0} günde bir alıyor; son alımdan bu yana {gun} gün geçti.";
            }
            if (neden != null) liste.Add(new(g.Key, ad, onceki90, son90, gun, neden));
        }
        // Customers with the largest earlier-window sales come first.
        return [.. liste.OrderByDescending(x => x.Onceki90)];
    }

    // ── FİYAT ÖNERİSİ ───────────────────────────────────────────────────

    /// <summary>Maliyet + hedef marjdan satış fiyatı önerir: önce ürünün SON
    /// ALIŞ FİYATINA bakar, yoksa kartın alış fiyatına düşer. Formül:
    /// satış = maliyet / (1 − marj/100), yukarı yuvarlanır.</summary>
    public FiyatOnerisi FiyatOner(int urunId, decimal hedefMarjYuzde)
    {
        Gor();
        // Capping below 95 keeps the divisor in the formula at 0.05 or more, so it can never reach
        // zero.
        if (hedefMarjYuzde is < 0 or >= 95) throw Hata("Hedef marj %0–95 arası olmalı.");
        var u = Bul<Urun>(urunId, "Ürün");
        // The last entry returned by FiyatGecmisi is taken as the latest purchase; without one the
        // product card's purchase price is used.
        var son = new FinansIzlemServisi(Db, O).FiyatGecmisi(urunId).LastOrDefault();
        var (maliyet, kaynak) = son is not null
            ? (son.BirimFiyatKurus, "son alış " + Tarih.Yaz(son.Tarih) + " " + son.Tedarikci)
            : (u.AlisFiyatKurus, "ürün kartı alış fiyatı");
        if (maliyet <= 0) throw Hata("Ürünün maliyeti bilinmiyor (alış faturası ya da kartta alış fiyatı yok).");
        // A cost of 10,000 kuruş at a 20 percent margin gives 12,500; at 30 percent 14,285.71 is
        // rounded up to 14,286.
        var oneri = (long)Math.Ceiling(maliyet / (1 - hedefMarjYuzde / 100m));
        return new(u.Id, u.Ad, maliyet, kaynak, hedefMarjYuzde, oneri, u.SatisFiyatKurus);
    }

    // ── GARANTİ / SERVİS ────────────────────────────────────────────────

    public Garanti GarantiKaydet(Garanti g)
    {
        Yaz();
        Bul<Cari>(g.CariId, "Cari");
        // A warranty that starts and ends on the same day is accepted.
        if (g.Bitis < g.Baslangic) throw Hata("Garanti bitişi başlangıçtan önce olamaz.");
        // Either a free-text product or a product id is required; the text is still stored when an
        // id is given.
        if (string.IsNullOrWhiteSpace(g.Urun) && g.UrunId is null)
            throw Hata("Ürün / iş tanımını yazın.");
        var r = g.Id == 0 ? Db.Garantiler.Add(new Garanti()).Entity : Bul<Garanti>(g.Id, "Garanti");
        r.CariId = g.CariId;
        r.BelgeId = g.BelgeId;
        r.UrunId = g.UrunId;
        r.Urun = Temiz(g.Urun, 200)!;
        r.SeriNo = Temiz(g.SeriNo, 80)!;
        r.Baslangic = g.Baslangic;
        r.Bitis = g.Bitis;
        r.Kosullar = Temiz(g.Kosullar, 2000)!;
        Db.SaveChanges();
        return r;
    }

    public ServisTalebi ServisAc(int cariId, int? garantiId, string sikayet)
    {
        Yaz();
        Bul<Cari>(cariId, "Cari");
        sikayet = Temiz(sikayet, 2000)!;
        if (sikayet.Length < 3) throw Hata("Şikâyeti / talebi yazın.");
        // Coverage is false without a warranty; with one, today must fall within its start and
        // end, both inclusive.
        var kapsam = false;
        if (garantiId is not null)
        {
            var g = Bul<Garanti>(garantiId, "Garanti");
            if (g.CariId != cariId) throw Hata("Garanti bu cariye ait değil.");
            kapsam = Bugun >= g.Baslangic && Bugun <= g.Bitis;
        }
        // The request number comes from the "ST" sequence, and the coverage flag is fixed at
        // opening.
        var sn = Db.ServisTalepleri.Add(new ServisTalebi
        {
            No = Db.SiradakiNo("ST"), CariId = cariId, GarantiId = garantiId,
            Tarih = Bugun, Sikayet = sikayet, GarantiKapsaminda = kapsam,
        }).Entity;
        Db.SaveChanges();
        return sn;
    }

    public void ServisDurum(int id, string durum, string sonuc = "")
    {
        Yaz();
        var s = Bul<ServisTalebi>(id, "Servis talebi");
        // Only these three exact strings are accepted as status.
        if (durum is not ("Açık" or "İşlemde" or "Kapandı")) throw Hata("Durum: Açık, İşlemde ya da Kapandı.");
        // Closing needs a result of at least three characters after Temiz.
        if (durum == "Kapandı" && Temiz(sonuc, 2000)!.Length < 3) throw Hata("Kapatırken yapılan işi yazın.");
        s.Durum = durum;
        // The result is overwritten on every status change, including with an empty text.
        s.Sonuc = Temiz(sonuc, 2000)!;
        // Moving a closed request back to another status clears its closing date.
        s.KapanisTarihi = durum == "Kapandı" ? Bugun : null;
        Db.SaveChanges();
    }

    /// <summary>Süresi yaklaşan garantiler (gelecek X gün içinde biten) — yeniden
    /// satış / yıllık bakım teklifi fırsatı.</summary>
    public List<Garanti> BitecekGarantiler(int gun = 30)
    {
        Gor();
        var bugun = Bugun;
        // The window includes today and the limit day; already expired warranties are excluded,
        // and a negative gun yields an empty list.
        var sinir = bugun.AddDays(gun);
        return [.. Db.Garantiler.AsNoTracking().Where(x => x.Bitis >= bugun && x.Bitis <= sinir).OrderBy(x => x.Bitis)];
    }

    // ── RAPORLAR ────────────────────────────────────────────────────────

    /// <summary>Tüm fırsatlar: tahmini tutar, olasılık, ağırlıklı değer
    /// (tahmini × olasılık) — panodaki rakamların kâğıdı.</summary>
    public RaporTablo FirsatRaporu()
    {
        // Customer and user names are loaded whole to resolve ids; the read permission check comes
        // from the Firsatlar call below.
        var cariler = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var kullanici = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        var r = new RaporTablo
        {
            Baslik = "Satış fırsatları",
            Sutunlar =
            [
                new("No", SutunTuru.Metin, 1), new("Cari", SutunTuru.Metin, 1.6),
                new("Başlık", SutunTuru.Metin, 2), new("Aşama", SutunTuru.Metin, 1),
                new("Olasılık %", SutunTuru.Sayi, 1), new("Tahmini", SutunTuru.Para, 1, true),
                new("Ağırlıklı", SutunTuru.Para, 1, true),
                new("Temsilci", SutunTuru.Metin, 1), new("Beklenen", SutunTuru.Tarih, 1),
            ],
        };
        // The weighted value uses integer division: 123,450 kuruş at 25 percent gives 30,862;
        // missing customer or representative names show as empty text.
        foreach (var f in Firsatlar(acik: false))
            r.Satirlar.Add([f.No, cariler.GetValueOrDefault(f.CariId, ""), f.Baslik, AsamaAd(f.Asama),
                f.Olasilik, f.TahminiTutarKurus, f.TahminiTutarKurus * f.Olasilik / 100,
                f.TemsilciId is int t ? kullanici.GetValueOrDefault(t, "") : "", f.BeklenenTarih]);
        return r;
    }
}
