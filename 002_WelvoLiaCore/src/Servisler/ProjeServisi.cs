/*
 * Manages projects, their team members and stages, time entries, the billing of hours and stages
 * into sales documents, and profitability summaries, all over the FirmaDb and session handed to
 * the base. Visibility depends on HepsiniGorur: without it, reads are narrowed to projects where
 * the current user has a ProjeEkip row, and to that user's own time entries. Each time entry
 * stores a copy of its hourly rate and cost when it is created, so later project or team rate
 * edits leave existing entries unchanged, and billing and summaries read those stored values.
 * Ozetler reuses Projeler, so the dashboard and Rapor follow the same status and team filters.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

public sealed class ProjeServisi : ServisTemeli
{
    public ProjeServisi(FirmaDb db, Oturum o) : base(db, o) { }

    /// <summary>proje.gor sahibi bütün projelerde dolaşır / rapor alır; yoksa yalnız kendi işaretli olduğu projelerde.</summary>
    private bool HepsiniGorur => O.ModulAcik("proje") && O.Var("proje.gor");

    private void GorEn()
    {
        // Users who cannot see everything are checked with "zaman.gir" instead, so people who only
        // log hours can still reach these reads.
        if (!HepsiniGorur) O.Gor("proje", "zaman.gir");
    }

    private void Yonet() => O.Yaz("proje", "proje.yonet");

    private void EkipDenetle(int projeId)
    {
        // Full viewers skip the membership lookup; everyone else needs a ProjeEkip row for this
        // project or gets YetkiHatasi.
        if (HepsiniGorur) return;
        int uid = O.Kullanici.Id;
        if (!Db.ProjeEkipleri.Any(x => x.ProjeId == projeId && x.KullaniciId == uid))
            throw new YetkiHatasi("Bu projenin ekibinde değilsiniz.");
    }

    public static string DurumAd(ProjeDurumu d) => d switch
    {
        ProjeDurumu.Teklif => "Teklif", ProjeDurumu.Aktif => "Aktif", ProjeDurumu.Beklemede => "Beklemede",
        ProjeDurumu.Tamamlandi => "Tamamlandı", _ => "İptal"
    };

    /// <summary>
    /// Minutes to H:MM with a two-digit minute part, e.g. 135 gives "2:15" and 5 gives "0:05".
    /// </summary>
    public static string Saat(int dk) => $"{dk / 60}:{dk % 60:00}";

    /// <summary>
    /// Value in kuruş of one entry from its own stored rate, rounded half away from zero, e.g. 7
    /// minutes at 1000 kuruş/hour is 7000 / 60 = 116.67, giving 117.
    /// </summary>
    internal static long SaatDegeri(ZamanKaydi x) =>
        (long)Math.Round(x.Dakika * x.SaatUcretKurus / 60m, MidpointRounding.AwayFromZero);

    // ----------------------------------------------------------------- Proje

    public Proje ProjeKaydet(Proje p)
    {
        // Every check runs before any field is written. The Bul<Cari> result is discarded; it is
        // called only to look up the customer.
        Yonet();
        if (string.IsNullOrWhiteSpace(p.Ad)) throw Hata("Proje adını yazın.");
        Bul<Cari>(p.CariId, "Müşteri");
        // Bitis is optional and is compared only when set.
        if (p.Bitis is { } bit && bit < p.Baslangic) throw Hata("Bitiş başlangıçtan önce olamaz.");
        if (p.SaatUcretKurus < 0 || p.ButceKurus < 0 || p.ButceSaat < 0
            || p.KdvOran is < 0 or > 100) throw Hata("Ücret / bütçe / KDV geçersiz.");
        // A fixed-fee project needs a positive ButceKurus, because Ozetler uses it as that
        // project's revenue and AsamaKaydet uses it as the cap on stage totals.
        if (p.UcretTuru == ProjeUcretTuru.Sabit && p.ButceKurus <= 0)
            throw Hata("Sabit ücretli projede sözleşme bedelini yazın.");
        if (p.SorumluId is not null && !Db.Kullanicilar.Any(x => x.Id == p.SorumluId))
            throw Hata("Sorumlu bulunamadı.");
        // Id 0 means a new project; only then is Kod taken from the "PR" sequence, so editing
        // never changes an existing Kod.
        Proje x = p.Id == 0
            ? Db.Projeler.Add(new Proje { Kod = Db.SiradakiNo("PR") }).Entity
            : Bul<Proje>(p.Id, "Proje");
        // Every field is overwritten from p, so callers must send the whole project and not just
        // the fields they changed.
        x.Ad = Temiz(p.Ad, 160); x.CariId = p.CariId; x.UcretTuru = p.UcretTuru;
        x.SaatUcretKurus = p.SaatUcretKurus; x.ButceSaat = p.ButceSaat; x.ButceKurus = p.ButceKurus;
        x.KdvOran = p.KdvOran; x.Baslangic = p.Baslangic; x.Bitis = p.Bitis; x.Durum = p.Durum;
        x.SorumluId = p.SorumluId; x.Aciklama = Temiz(p.Aciklama, 2000);
        // This save runs first so a new project has its generated Id before the team row below
        // refers to it.
        Db.SaveChanges();
        // Sorumlu otomatik ekibe eklenir.
        if (p.Id == 0 && p.SorumluId is int s && !Db.ProjeEkipleri.Any(e => e.ProjeId == x.Id && e.KullaniciId == s))
        {
            // Runs only on creation; changing SorumluId on a later edit does not add the new
            // person to the team.
            Db.ProjeEkipleri.Add(new ProjeEkip { ProjeId = x.Id, KullaniciId = s });
            Db.SaveChanges();
        }
        return x;
    }

    /// <summary>
    /// Inserts or updates the row for this project and user pair, so calling it again only replaces
    /// the two rates. A zero rate makes ZamanEkle fall back to the project rate; a zero cost stays
    /// zero.
    /// </summary>
    public void EkipKaydet(int projeId, int kullaniciId, long saatUcretKurus = 0, long saatMaliyetKurus = 0)
    {
        Yonet();
        Bul<Proje>(projeId, "Proje");
        if (!Db.Kullanicilar.Any(x => x.Id == kullaniciId)) throw Hata("Kullanıcı bulunamadı.");
        if (saatUcretKurus < 0 || saatMaliyetKurus < 0) throw Hata("Ücret geçersiz.");
        ProjeEkip e = Db.ProjeEkipleri.FirstOrDefault(x => x.ProjeId == projeId && x.KullaniciId == kullaniciId)
                      ?? Db.ProjeEkipleri.Add(new ProjeEkip { ProjeId = projeId, KullaniciId = kullaniciId }).Entity;
        e.SaatUcretKurus = saatUcretKurus; e.SaatMaliyetKurus = saatMaliyetKurus;
        Db.SaveChanges();
    }

    /// <summary>
    /// Existing time entries stay in place; the person can no longer add hours here, and without
    /// full visibility can no longer read this project.
    /// </summary>
    public void EkiptenCikar(int projeId, int kullaniciId)
    {
        Yonet();
        ProjeEkip e = Db.ProjeEkipleri.FirstOrDefault(x => x.ProjeId == projeId && x.KullaniciId == kullaniciId)
                      ?? throw Hata("Kişi ekipte değil.");
        Db.ProjeEkipleri.Remove(e);
        Db.SaveChanges();
    }

    // ----------------------------------------------------------------- Aşama

    public ProjeAsama AsamaKaydet(ProjeAsama a)
    {
        Yonet();
        Proje p = Bul<Proje>(a.ProjeId, "Proje");
        if (string.IsNullOrWhiteSpace(a.Ad)) throw Hata("Aşama adını yazın.");
        if (a.TutarKurus < 0) throw Hata("Tutar geçersiz.");
        // A new stage goes after the current highest Sira, e.g. existing 1, 2, 4 give 5; the first
        // stage gets 1.
        ProjeAsama x = a.Id == 0
            ? Db.ProjeAsamalari.Add(new ProjeAsama { ProjeId = p.Id, Sira = (Db.ProjeAsamalari
                  .Where(y => y.ProjeId == p.Id).Max(y => (int?)y.Sira) ?? 0) + 1 }).Entity
            : Bul<ProjeAsama>(a.Id, "Aşama");
        // For a new stage BelgeId is null, so this only stops amount changes on a billed stage;
        // its other fields stay editable.
        if (x.BelgeId is not null && x.TutarKurus != a.TutarKurus)
            throw Hata("Faturalanmış aşamanın tutarı değiştirilemez.");
        x.Ad = Temiz(a.Ad, 160); x.Teslim = a.Teslim; x.TutarKurus = a.TutarKurus; x.Tamamlandi = a.Tamamlandi;
        // For fixed-fee projects, the other stages' total plus this one must not exceed the
        // contract. y.Id != x.Id leaves out the stored copy of the edited stage. Example: budget
        // 100000, others 60000, this 50000 gives 110000, which throws.
        if (p.UcretTuru == ProjeUcretTuru.Sabit
            && (Db.ProjeAsamalari.Where(y => y.ProjeId == p.Id && y.Id != x.Id).Sum(y => (long?)y.TutarKurus) ?? 0) + x.TutarKurus
               > p.ButceKurus)
            throw Hata("Aşama bedelleri toplamı sözleşme bedelini (" + Para.Yaz(p.ButceKurus) + ") aşıyor.");
        Db.SaveChanges();
        return x;
    }

    // ----------------------------------------------------------------- Sorgular

    public List<Proje> Projeler(bool hepsi = false)
    {
        GorEn();
        // With hepsi false only Aktif, Beklemede and Teklif are returned, which hides completed
        // and cancelled projects.
        IQueryable<Proje> q = Db.Projeler.AsNoTracking()
            .Where(x => hepsi || x.Durum == ProjeDurumu.Aktif || x.Durum == ProjeDurumu.Beklemede
                        || x.Durum == ProjeDurumu.Teklif);
        if (!HepsiniGorur)
        {
            int uid = O.Kullanici.Id;
            // The user's project ids are loaded first, and the query is then limited to those ids.
            List<int> benim = Db.ProjeEkipleri.Where(x => x.KullaniciId == uid).Select(x => x.ProjeId).ToList();
            q = q.Where(x => benim.Contains(x.Id));
        }
        return q.OrderBy(x => x.Kod).ToList();
    }

    public List<ProjeAsama> Asamalar(int projeId)
    {
        // The permission check runs before the membership check, so a user without permission
        // never reaches the team lookup.
        GorEn();
        EkipDenetle(projeId);
        return Db.ProjeAsamalari.AsNoTracking().Where(x => x.ProjeId == projeId).OrderBy(x => x.Sira).ToList();
    }

    public List<(ProjeEkip E, string Ad)> Ekip(int projeId)
    {
        GorEn();
        EkipDenetle(projeId);
        // All user names are loaded up front; a member with no matching user gets "" and sorts
        // first.
        Dictionary<int, string> ad = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        return Db.ProjeEkipleri.AsNoTracking().Where(x => x.ProjeId == projeId).ToList()
            .Select(x => (x, ad.GetValueOrDefault(x.KullaniciId, ""))).OrderBy(x => x.Item2).ToList();
    }

    // ----------------------------------------------------------------- Zaman

    public ZamanKaydi ZamanEkle(ZamanKaydi g)
    {
        // Managers may log hours for another person through g.KullaniciId, where 0 means
        // themselves; for everyone else g.KullaniciId is ignored.
        bool yonetici = O.ModulAcik("proje") && O.Var("proje.yonet");
        if (!yonetici) O.Yaz("proje", "zaman.gir"); else O.Yaz("proje", "proje.yonet");
        int kid = yonetici && g.KullaniciId != 0 ? g.KullaniciId : O.Kullanici.Id;

        Proje p = Bul<Proje>(g.ProjeId, "Proje");
        // Only Teklif and Aktif projects accept hours; e.g. a paused project fails with its code
        // followed by "beklemede; saat girilemez."
        if (p.Durum is not (ProjeDurumu.Teklif or ProjeDurumu.Aktif))
            throw Hata(p.Kod + " " + DurumAd(p.Durum).ToLowerInvariant() + "; saat girilemez.");
        // The team row is needed both to confirm membership and to supply the rate and cost copied
        // below.
        ProjeEkip k = Db.ProjeEkipleri.AsNoTracking().FirstOrDefault(x => x.ProjeId == p.Id && x.KullaniciId == kid)
            ?? throw Hata("Kişi bu projenin ekibinde değil.");
        if (g.Tarih > Bugun) throw Hata("İleri tarihe saat girilemez.");
        if (g.Tarih < p.Baslangic) throw Hata("Proje başlangıcından önceye saat girilemez.");
        KilitDenetle(g.Tarih);
        // Bounds are inclusive: from 5 to 1440 minutes.
        if (g.Dakika is < 5 or > 1440) throw Hata("Süre 5 dakika – 24 saat olmalı.");
        // The daily cap covers all of the person's projects. When there are no rows the Sum is
        // null, null + Dakika is null, and null > 1440 is false, so a first entry passes.
        if (Db.ZamanKayitlari.Where(x => x.KullaniciId == kid && x.Tarih == g.Tarih).Sum(x => (int?)x.Dakika) + g.Dakika
            > 1440) throw Hata("Bu kişinin o günkü toplamı 24 saati geçiyor.");
        // A stage is optional, but when one is given it must belong to this project.
        if (g.AsamaId is int as_ && Bul<ProjeAsama>(as_, "Aşama").ProjeId != p.Id)
            throw Hata("Aşama bu projeye ait değil.");

        // The team member's rate wins when it is positive, otherwise the project rate is used; the
        // cost comes only from the team row.
        var z = Db.ZamanKayitlari.Add(new ZamanKaydi
        {
            ProjeId = p.Id, AsamaId = g.AsamaId, KullaniciId = kid, Tarih = g.Tarih, Dakika = g.Dakika,
            Aciklama = Temiz(g.Aciklama, 500),
            // Sabit ücretli projede kayıtlar faturalanmaz (zaten karşılığı yansıtılmaz).
            Faturalanir = p.UcretTuru == ProjeUcretTuru.Saatlik && g.Faturalanir,
            SaatUcretKurus = k.SaatUcretKurus > 0 ? k.SaatUcretKurus : p.SaatUcretKurus,
            SaatMaliyetKurus = k.SaatMaliyetKurus
        }).Entity;
        Db.SaveChanges();
        // ButceDenetle runs after the save so that its minute total includes this new entry.
        ButceDenetle(p);
        return z;
    }

    public void ZamanSil(int id)
    {
        // The entry is loaded before the permission branch because a non-manager check compares
        // its owner with the current user.
        ZamanKaydi z = Bul<ZamanKaydi>(id, "Kayıt");
        if (O.ModulAcik("proje") && O.Var("proje.yonet")) O.Yaz("proje", "proje.yonet");
        else
        {
            O.Yaz("proje", "zaman.gir");
            if (z.KullaniciId != O.Kullanici.Id) throw new YetkiHatasi("Başkasının kaydını silemezsiniz.");
        }
        // Applies to both managers and owners: billed hours stay because SaatleriFaturala has
        // stamped them with a document.
        if (z.BelgeId is not null) throw Hata("Faturalanmış saat silinemez.");
        KilitDenetle(z.Tarih);
        Db.ZamanKayitlari.Remove(z);
        Db.SaveChanges();
    }

    /// <summary>Proje/kişi/tarih aralığı filtreli giriş listesi.</summary>
    public List<ZamanSatir> Kayitlar(int? projeId = null, int? kullaniciId = null, DateOnly? bas = null,
        DateOnly? bit = null)
    {
        GorEn();
        // Without full visibility the kullaniciId argument is replaced, so users list only their
        // own entries; the project and date filters still apply.
        if (!HepsiniGorur) kullaniciId = O.Kullanici.Id;
        // A null filter argument means no filter. Dates are inclusive at both ends, and results
        // run newest first.
        List<ZamanKaydi> z = Db.ZamanKayitlari.AsNoTracking()
            .Where(x => (projeId == null || x.ProjeId == projeId)
                        && (kullaniciId == null || x.KullaniciId == kullaniciId)
                        && (bas == null || x.Tarih >= bas) && (bit == null || x.Tarih <= bit))
            .OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).ToList();
        // Name lookups cover every row in the tables; ids with no match display as "".
        Dictionary<int, string> pr = Db.Projeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Kod + " " + x.Ad);
        Dictionary<int, string> ku = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        Dictionary<int, string> asm = Db.ProjeAsamalari.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        return z.Select(x => new ZamanSatir(x, pr.GetValueOrDefault(x.ProjeId, ""),
            ku.GetValueOrDefault(x.KullaniciId, ""),
            x.AsamaId is int ai ? asm.GetValueOrDefault(ai, "") : "")).ToList();
    }

    /// <summary>Bütçe saatinin %80'i / %100'ü geçilince uyarı.</summary>
    private void ButceDenetle(Proje p)
    {
        // Without a budget in hours no warning is raised.
        if (p.ButceSaat <= 0) return;
        int toplam = Db.ZamanKayitlari.Where(x => x.ProjeId == p.Id).Sum(x => (int?)x.Dakika) ?? 0;
        // Percentage of budget hours used, e.g. 2400 minutes with ButceSaat 50 gives 40 * 100 / 50
        // = 80.
        decimal y = toplam / 60m * 100 / p.ButceSaat;
        // 100 is tested before 80 and the loop stops at the first match, so only the highest
        // threshold reached is raised. The key passed to Bildir combines the project id and that
        // threshold.
        foreach (int e in new[] { 100, 80 })
            if (y >= e)
            {
                Bildir($"proje.butce:{p.Id}:{e}", "proje", e == 100 ? "Proje saat bütçesi aşıldı"
                    : "Proje saat bütçesinin %80'i kullanıldı",
                    $"{p.Kod} {p.Ad}: {Saat(toplam)} / {p.ButceSaat:0.#} saat (%{y:0})");
                break;
            }
        Db.SaveChanges();
    }

    // ----------------------------------------------------------------- Faturalama

    private void FaturaYetki()
    {
        // Billing needs both project billing and accounting write rights, because it creates sales
        // documents through MuhasebeServisi.
        O.Yaz("proje", "proje.fatura");
        if (!O.ModulAcik("muhasebe") || !O.Var("muhasebe.yaz"))
            throw Hata("Faturalama için ön muhasebe yetkisi gerekir.");
    }

    /// <summary>Projenin faturalanacak saatleri tek belgede (kişi + ücret kaleme göre) satışa çevirilir.</summary>
    public Belge SaatleriFaturala(int projeId, DateOnly sonTarih)
    {
        // Permissions are checked before the Db.Islem callback starts.
        FaturaYetki();
        return Db.Islem(() =>
        {
            Proje p = Bul<Proje>(projeId, "Proje");
            // Collects billable hours that have no document yet, dated up to and including
            // sonTarih.
            List<ZamanKaydi> z = Db.ZamanKayitlari
                .Where(x => x.ProjeId == p.Id && x.Faturalanir && x.BelgeId == null && x.Tarih <= sonTarih).ToList();
            if (z.Count == 0) throw Hata("Faturalanacak saat yok.");
            // A single entry with no rate stops the whole run, so nothing is billed in part.
            if (z.Any(x => x.SaatUcretKurus <= 0))
                throw Hata("Ücreti tanımsız saatler var: proje ya da ekip saat ücretini girin.");
            Dictionary<int, string> ku = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
            // One line per person and rate pair, so a person who logged at two rates gets two
            // lines. The quantity is hours rounded to 2 decimals, e.g. 95 minutes gives 1.58.
            var kalemler = z.GroupBy(x => new { x.KullaniciId, x.SaatUcretKurus })
                .OrderBy(x => ku.GetValueOrDefault(x.Key.KullaniciId)).Select(gr => new BelgeKalem
                {
                    Aciklama = $"{p.Ad} — {ku.GetValueOrDefault(gr.Key.KullaniciId)} "
                               + $"({Tarih.Yaz(gr.Min(x => x.Tarih))} – {Tarih.Yaz(gr.Max(x => x.Tarih))})",
                    Miktar = Math.Round(gr.Sum(x => x.Dakika) / 60m, 2), Birim = "saat",
                    BirimFiyatKurus = gr.Key.SaatUcretKurus, KdvOran = p.KdvOran
                }).ToList();
            // Dated today with payment due 30 days later.
            Belge belge = new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
            {
                Tur = BelgeTuru.Satis, CariId = p.CariId, Tarih = Bugun, Vade = Bugun.AddDays(30),
                Aciklama = $"{p.Kod} {p.Ad} · saat ({Tarih.Yaz(sonTarih)}'e kadar)", Kalemler = kalemler
            });
            // Setting the document id keeps these entries out of later billing runs and makes
            // ZamanSil refuse them.
            foreach (ZamanKaydi x in z) x.BelgeId = belge.Id;
            Db.SaveChanges();
            Db.Kaydet("proje.fatura", "Proje", p.Kod, $"{z.Count} kayıt · {belge.No}");
            return belge;
        });
    }

    /// <summary>Sabit ücretli projede bir aşamayı (hakediş) faturalar.</summary>
    public Belge AsamaFaturala(int asamaId)
    {
        FaturaYetki();
        return Db.Islem(() =>
        {
            ProjeAsama a = Bul<ProjeAsama>(asamaId, "Aşama");
            // A stage is billed once; after this AsamaKaydet also locks its amount.
            if (a.BelgeId is not null) throw Hata("Aşama zaten faturalandı.");
            if (a.TutarKurus <= 0) throw Hata("Aşamanın bedeli yok.");
            Proje p = Bul<Proje>(a.ProjeId, "Proje");
            Belge belge = new MuhasebeServisi(Db, O).BelgeKaydet(new Belge
            {
                Tur = BelgeTuru.Satis, CariId = p.CariId, Tarih = Bugun, Vade = Bugun.AddDays(30),
                Aciklama = $"{p.Kod} {p.Ad} · {a.Ad}",
                Kalemler = [new BelgeKalem { Aciklama = p.Ad + " — " + a.Ad, Miktar = 1, Birim = "hizmet",
                    BirimFiyatKurus = a.TutarKurus, KdvOran = p.KdvOran }]
            });
            // Billing also marks the stage completed.
            a.BelgeId = belge.Id; a.Tamamlandi = true;
            Db.SaveChanges();
            return belge;
        });
    }

    // ----------------------------------------------------------------- Kârlılık

    /// <summary>Dashboard ve raporun ortak kaynağı.</summary>
    public List<ProjeOzet> Ozetler(bool hepsi = false)
    {
        // Non-full viewers are checked with "proje.gor" here, and Projeler then applies its own
        // checks and the team filter.
        if (!HepsiniGorur) O.Gor("proje", "proje.gor");
        List<Proje> ps = Projeler(hepsi);
        List<int> ids = ps.Select(x => x.Id).ToList();
        // All entries and stages of the visible projects are loaded in two queries and grouped per
        // project in memory.
        var z = Db.ZamanKayitlari.AsNoTracking().Where(x => ids.Contains(x.ProjeId)).ToList();
        var a = Db.ProjeAsamalari.AsNoTracking().Where(x => ids.Contains(x.ProjeId)).ToList();
        Dictionary<int, string> ca = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        return ps.Select(p =>
        {
            var g = z.Where(x => x.ProjeId == p.Id).ToList();
            var s = a.Where(x => x.ProjeId == p.Id).ToList();
            long faturalanan = g.Where(x => x.Faturalanir && x.BelgeId != null).Sum(SaatDegeri);
            long faturalanmamis = g.Where(x => x.Faturalanir && x.BelgeId == null).Sum(SaatDegeri);
            // Only billed stages count toward revenue here.
            long asama = s.Where(x => x.BelgeId != null).Sum(x => x.TutarKurus);
            // Cost uses the same minute and rounding arithmetic as SaatDegeri, but with the stored
            // cost rate.
            long maliyet = g.Sum(x => (long)Math.Round(x.Dakika * x.SaatMaliyetKurus / 60m, MidpointRounding.AwayFromZero));
            // Gelir: sabitte sözleşme bedeli; diğerinde faturalanmış ve faturalanacak saat değeri ile faturalanmış aşamalar.
            long gelir = p.UcretTuru == ProjeUcretTuru.Sabit ? p.ButceKurus : faturalanan + faturalanmamis + asama;
            int dk = g.Sum(x => x.Dakika);
            // The budget-hours percentage is null without a budget, e.g. 90 minutes against 3
            // hours gives 50.0. The last value is the billed stages' share of the contract, e.g.
            // 25000 of 100000 gives 25.0.
            return new ProjeOzet(p, ca.GetValueOrDefault(p.CariId, ""), dk,
                g.Where(x => x.Faturalanir).Sum(x => x.Dakika), faturalanmamis, faturalanan + asama,
                maliyet, gelir,
                p.ButceSaat > 0 ? Math.Round(dk / 60m * 100 / p.ButceSaat, 1) : null,
                p.UcretTuru == ProjeUcretTuru.Sabit && p.ButceKurus > 0
                    ? Math.Round(asama * 100m / p.ButceKurus, 1) : null);
        }).ToList();
    }

    /// <summary>Haftalık özet: proje x günler (pt, sa, ç, pe, cu, ct, pz) dakika cinsinden.</summary>
    public List<(string Proje, int[] Dk)> Haftalik(DateOnly haftaBas, int? kullaniciId = null)
    {
        // haftaBas is expected to be Monday to match the day order in the summary. The week covers
        // haftaBas through six days later, and Kayitlar still limits non-full viewers to
        // themselves.
        List<ZamanSatir> z = Kayitlar(null, kullaniciId ?? O.Kullanici.Id, haftaBas, haftaBas.AddDays(6));
        // Rows are grouped by the project label; index i of the array holds the minutes for
        // haftaBas plus i days, and days without entries stay 0.
        return z.GroupBy(x => x.Proje).OrderBy(x => x.Key).Select(gr => (gr.Key,
            Enumerable.Range(0, 7).Select(i => gr.Where(x => x.Kayit.Tarih == haftaBas.AddDays(i))
                .Sum(x => x.Kayit.Dakika)).ToArray())).ToList();
    }

    public Core.Rapor.RaporTablo Rapor()
    {
        // The 11 columns must stay in the same order as the 11 values added per row below.
        var r = new Core.Rapor.RaporTablo
        {
            Baslik = "Projeler ve kârlılık",
            Sutunlar = new List<Core.Rapor.Sutun>(11)
            {
                new("Kod", Core.Rapor.SutunTuru.Metin, 1),
                new("Proje", Core.Rapor.SutunTuru.Metin, 2),
                new("Müşteri", Core.Rapor.SutunTuru.Metin, 1.6),
                new("Durum", Core.Rapor.SutunTuru.Metin, 1),
                new("Saat", Core.Rapor.SutunTuru.Sayi, 0.8, true),
                new("Bütçe %", Core.Rapor.SutunTuru.Yuzde, 1),
                new("Faturalanan", Core.Rapor.SutunTuru.Para, 1, true),
                new("Faturalanmamış", Core.Rapor.SutunTuru.Para, 1, true),
                new("Gelir", Core.Rapor.SutunTuru.Para, 1, true),
                new("Maliyet", Core.Rapor.SutunTuru.Para, 1, true),
                new("Kâr", Core.Rapor.SutunTuru.Para, 1, true)
            }
        };
        // Ozetler(true) includes projects of every status. Hours are shown rounded to one decimal.
        foreach (ProjeOzet y in Ozetler(true))
            r.Satirlar.Add([y.Proje.Kod, y.Proje.Ad, y.Cari, DurumAd(y.Proje.Durum), Math.Round(y.ToplamDk / 60m, 1),
                y.ButceSaatYuzde, y.Faturalanan, y.Faturalanmamis, y.Gelir, y.Maliyet, y.Kar]);
        return r;
    }
}
