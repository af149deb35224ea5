using System.Globalization;
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Görev/İş takip + vardiya devralma. Görev bir kayda (ör. sipariş) bağlanabilir,
/// atanan/oluşturan okuyup ilerletir, tamamlanınca oluşturan bilgilendirilir. Vardiya sonu bir
/// "devir" olarak kaydedilir; teslim alan onaylar.
/// </summary>
public sealed class GorevServisi : ServisTemeli
{
    public GorevServisi(FirmaDb db, Oturum o) : base(db, o) { }

    private int Ben => O.Kullanici.Id;
    private bool Yonetici => O.Var("kullanici.yonet");

    public static string DurumAd(GorevDurumu d) => d switch
    {
        GorevDurumu.Acik => "Açık", GorevDurumu.Yapiliyor => "Yapılıyor", GorevDurumu.Bekliyor => "Bekliyor",
        GorevDurumu.Tamamlandi => "Tamamlandı", _ => "İptal"
    };
    public static string OncelikAd(GorevOnceligi o) => o switch
    {
        GorevOnceligi.Dusuk => "Düşük", GorevOnceligi.Normal => "Normal", GorevOnceligi.Yuksek => "Yüksek", _ => "ACİL"
    };
    public static string TekrarAd(GorevTekrar t) => t switch
    {
        GorevTekrar.Gunluk => "Her gün", GorevTekrar.Haftalik => "Her hafta", GorevTekrar.Aylik => "Her ay", _ => "Tekrar yok"
    };

    private void Yazilir() { if (!O.Lisans.Yazilabilir) throw Hata("Program şu an salt okunur: " + O.Lisans.Mesaj); }

    private static bool Kapali(GorevDurumu d) => d is GorevDurumu.Tamamlandi or GorevDurumu.Iptal;

    /// <summary>Atanan veya oluşturan olduğum ya da yönetici isem görünür.</summary>
    private IQueryable<Gorev> Gorunur() =>
        Yonetici ? Db.Gorevler : Db.Gorevler.Where(x => x.OlusturanId == Ben || x.AtananId == Ben);

    private Gorev Erisim(int id)
    {
        var g = Bul<Gorev>(id, "Görev");
        if (!Yonetici && g.OlusturanId != Ben && g.AtananId != Ben)
            throw Hata("Bu görev size ait değil.");
        return g;
    }

    /// <summary>Pasif kullanıcıya iş verilmez (veri-tarafı — UI'ya güvenme).</summary>
    private void Atanabilir(int? kullaniciId)
    {
        // An unassigned task (null) needs no check.
        if (kullaniciId is not { } k) return;
        var k2 = Db.Kullanicilar.AsNoTracking().FirstOrDefault(x => x.Id == k) ?? throw Hata("Atanan kullanıcı bulunamadı.");
        if (!k2.Aktif) throw Hata(k2.AdSoyad + " pasif kullanıcı; görev atanamaz.");
    }

    /// <summary>
    /// Returns an empty string for a null or unknown user.
    /// </summary>
    private string Ad(int? id) => id is { } i
        ? Db.Kullanicilar.AsNoTracking().Where(x => x.Id == i).Select(x => x.AdSoyad).FirstOrDefault() ?? "" : "";

    /// <summary>Yeni görev ya da düzenleme (No değiştirilemez — son tarih değiştirilebilir).</summary>
    public Gorev Kaydet(Gorev g, IEnumerable<string>? adimlar = null)
    {
        Yazilir();
        if (string.IsNullOrWhiteSpace(g.Baslik)) throw Hata("Görev başlığını yazın.");
        Atanabilir(g.AtananId);
        // The past-date check applies only to new tasks, with one minute of tolerance; edits may
        // keep or set an overdue date.
        if (g.Son is { } son && g.Id == 0 && son < Simdi.AddMinutes(-1)) throw Hata("Son tarih geçmişte olamaz.");
        if (g.Tekrar != GorevTekrar.Yok && g.Son is null)
            throw Hata("Tekrarlanan görev için son tarih gerekir (bir sonraki örnek bu tarihten hesaplanır).");
        // The link type and link id must both be set or both be empty; an empty type means no
        // link.
        if ((g.BaglantiTur == "") != (g.BaglantiId is null))
            throw Hata("Bağlantı türü ve kaydı birlikte verilmelidir.");
        return Db.Islem(() =>
        {
            bool yeni = g.Id == 0;
            var r = yeni
                ? Db.Gorevler.Add(new Gorev { No = Db.SiradakiNo("GR"), OlusturanId = Ben, OlusturmaZamani = Simdi }).Entity
                : Erisim(g.Id);
            // Closed tasks must be reopened through DurumDegistir before editing.
            if (!yeni && Kapali(r.Durum)) throw Hata("Kapanmış görev düzenlenemez; yeniden açın.");
            int? eskiAtanan = r.AtananId;
            r.Baslik = Temiz(g.Baslik, 200); r.Aciklama = Temiz(g.Aciklama, 4000);
            r.Oncelik = g.Oncelik; r.AtananId = g.AtananId; r.Son = g.Son;
            r.BaglantiTur = Temiz(g.BaglantiTur, 30); r.BaglantiId = g.BaglantiId; r.Tekrar = g.Tekrar;
            // The first save gives a new task its Id before checklist steps reference it.
            Db.SaveChanges();
            // A null list leaves the checklist untouched, while an empty list removes every step.
            if (adimlar is not null)
            {
                // Kontrol listesi yeniden yazılır; tamamlanmış adımlar aynı metinle tamam kalır.
                var eski = Db.GorevAdimlari.Where(x => x.GorevId == r.Id).ToList();
                // Done state is matched by step text only. A step keeps its done state if its text
                // is unchanged, and every step with the same text is marked done.
                var bitenler = eski.Where(x => x.Bitti).Select(x => x.Metin).ToHashSet();
                Db.GorevAdimlari.RemoveRange(eski);
                int s = 0;
                // Blank steps are dropped and at most 50 are kept; Sira is renumbered from 1 in
                // input order.
                foreach (var m in adimlar.Select(x => Temiz(x, 300)).Where(x => x != "").Take(50))
                    Db.GorevAdimlari.Add(new GorevAdim { GorevId = r.Id, Sira = ++s, Metin = m, Bitti = bitenler.Contains(m) });
                Db.SaveChanges();
            }
            // A notice goes out only when the assignee actually changes and is not the current
            // user. The key includes task and assignee, so assigning the same person again reuses
            // it.
            if (r.AtananId is int ayeni && ayeni != eskiAtanan && ayeni != Ben)
                Bildir($"gorev:{r.Id}:{ayeni}", "gorev", "Görev atandı: " + r.No,
                    Ad(ayeni) + " — " + r.Baslik + (r.Son is { } s2 ? $" (son {s2:dd.MM.yyyy HH:mm})" : ""));
            Db.Kaydet(yeni ? "gorev.ekle" : "gorev.duzenle", "Gorev", r.No, r.Baslik + " → " + Ad(r.AtananId));
            Db.SaveChanges();
            return r;
        });
    }

    /// <summary>Durum geçişi. Tamamlanmada kontrol listesi tam değilse red (<paramref name="zorla"/>
    /// ile kalan adımlar kapatılarak tamamlanır). Bekleme durumunda neden zorunlu (iletişim için).
    /// Tekrarlıysa bir sonraki örnek yeni bir görev olarak açılır.</summary>
    public Gorev? DurumDegistir(int id, GorevDurumu yeni, string not = "", bool zorla = false)
    {
        Yazilir();
        return Db.Islem(() =>
        {
            var g = Erisim(id);
            // Returns null both when nothing changes and when no follow-up occurrence was created.
            if (g.Durum == yeni) return null;
            // Reopening a closed task is restricted; moving between two closed states is not
            // covered by this check.
            if (Kapali(g.Durum) && !Kapali(yeni) && !Yonetici && g.OlusturanId != Ben)
                throw Hata("Kapanmış görevi yalnız oluşturan ya da yönetici yeniden açabilir.");
            if (yeni == GorevDurumu.Iptal && !Yonetici && g.OlusturanId != Ben)
                throw Hata("Görevi yalnız oluşturan ya da yönetici iptal edebilir.");
            if (yeni == GorevDurumu.Bekliyor)
            {
                not = Temiz(not, 300);
                if (not.Length < 3) throw Hata("Neden beklediğini yazın (malzeme, onay, müşteri …).");
                g.BeklemeNedeni = not;
            }
            Gorev? sonraki = null;
            if (yeni == GorevDurumu.Tamamlandi)
            {
                var acik = Db.GorevAdimlari.Where(x => x.GorevId == id && !x.Bitti).ToList();
                if (acik.Count > 0 && !zorla)
                    throw Hata($"Kontrol listesinde {acik.Count} adım bitmedi: {string.Join(", ", acik.Take(3).Select(x => x.Metin))}.");
                // Forcing completion past unfinished steps is limited to the creator or a manager,
                // even though an assignee may complete a fully checked task.
                if (acik.Count > 0 && !Yonetici && g.OlusturanId != Ben)
                    throw Hata("Bitmemiş adımları yalnız oluşturan ya da yönetici kapatabilir.");
                // With zorla, the remaining steps are closed together with the task. The checks
                // above ensure this path is only reached by the creator or a manager.
                foreach (var a in acik) a.Bitti = true;
                g.TamamlanmaZamani = Simdi;
                // Tekrar: sonraki örnek yalnız bir kez üretilir (bu görevden türemiş bir görev yoksa).
                if (g.Tekrar != GorevTekrar.Yok && g.Son is { } son
                    && !Db.Gorevler.Any(x => x.OncekiId == g.Id))
                {
                    // The due date starts one period after the old due date and keeps stepping
                    // until it is no longer in the past. For example, a daily task due 1st 09:00
                    // and completed on the 4th at 10:00 gets the 5th at 09:00. Monthly steps use
                    // AddMonths, which clamps to month end: the 31st becomes the 28th or 29th, and
                    // later steps continue from that day.
                    var t = SonrakiTarih(son, g.Tekrar);
                    while (t < Simdi) t = SonrakiTarih(t, g.Tekrar);
                    sonraki = Db.Gorevler.Add(new Gorev
                    {
                        No = Db.SiradakiNo("GR"), Baslik = g.Baslik, Aciklama = g.Aciklama, Oncelik = g.Oncelik,
                        OlusturanId = g.OlusturanId, AtananId = g.AtananId, OlusturmaZamani = Simdi, Son = t,
                        BaglantiTur = g.BaglantiTur, BaglantiId = g.BaglantiId, Tekrar = g.Tekrar, OncekiId = g.Id
                    }).Entity;
                    // Saving here assigns sonraki.Id, which the copied checklist steps below need.
                    Db.SaveChanges();
                    // Only step text and order are copied; the new occurrence's steps start
                    // without the done flag being carried over.
                    foreach (var a in Db.GorevAdimlari.AsNoTracking().Where(x => x.GorevId == g.Id).OrderBy(x => x.Sira).ToList())
                        Db.GorevAdimlari.Add(new GorevAdim { GorevId = sonraki.Id, Sira = a.Sira, Metin = a.Metin });
                }
            }
            else if (Kapali(g.Durum)) g.TamamlanmaZamani = null;
            var eski = g.Durum;
            g.Durum = yeni;
            // A non-blank note is kept as a comment for any transition, prefixed with the old and
            // new state names.
            if (not.Trim() != "")
                Db.GorevYorumlari.Add(new GorevYorum
                {
                    GorevId = g.Id, KullaniciId = Ben, Zaman = Simdi,
                    Metin = $"[{DurumAd(eski)} → {DurumAd(yeni)}] {Temiz(not, 1000)}"
                });
            // Oluşturan bilgilendirilir (tamamlanma/bekleme).
            if (g.OlusturanId != Ben && yeni is GorevDurumu.Tamamlandi or GorevDurumu.Bekliyor)
                Bildir($"gorev:{g.Id}:{yeni}:{Simdi:yyyyMMddHHmm}", "gorev", g.No + " " + DurumAd(yeni).ToLower(CultureInfo.GetCultureInfo("tr-TR")),
                    O.Kullanici.AdSoyad + ": " + g.Baslik + (yeni == GorevDurumu.Bekliyor ? " — " + g.BeklemeNedeni : ""));
            Db.Kaydet("gorev.durum", "Gorev", g.No, DurumAd(eski) + " → " + DurumAd(yeni) + (zorla ? " (kalan adımlar kapatıldı)" : ""));
            Db.SaveChanges();
            return sonraki;
        });
    }

    /// <summary>Tekrar kuralından bir sonraki son tarih.</summary>
    public static DateTime SonrakiTarih(DateTime t, GorevTekrar r) => r switch
    {
        GorevTekrar.Gunluk => t.AddDays(1),
        GorevTekrar.Haftalik => t.AddDays(7),
        GorevTekrar.Aylik => t.AddMonths(1),
        _ => t
    };

    public void AdimIsaretle(int adimId, bool bitti)
    {
        Yazilir();
        var a = Bul<GorevAdim>(adimId, "Adım");
        var g = Erisim(a.GorevId);
        if (Kapali(g.Durum)) throw Hata("Kapanmış görevin adımı değiştirilemez.");
        a.Bitti = bitti;
        // The first checked step moves an open task to in progress; unchecking never moves it
        // back.
        if (bitti && g.Durum == GorevDurumu.Acik) g.Durum = GorevDurumu.Yapiliyor;
        Db.SaveChanges();
    }

    public GorevYorum Yorum(int gorevId, string metin)
    {
        Yazilir();
        var g = Erisim(gorevId);
        metin = Temiz(metin, 2000);
        if (metin == "") throw Hata("Yorum boş olamaz.");
        var r = Db.GorevYorumlari.Add(new GorevYorum { GorevId = g.Id, KullaniciId = Ben, Zaman = Simdi, Metin = metin }).Entity;
        Db.SaveChanges();
        return r;
    }

    public List<GorevAdim> Adimlar(int gorevId)
    {
        Erisim(gorevId);
        return Db.GorevAdimlari.AsNoTracking().Where(x => x.GorevId == gorevId).OrderBy(x => x.Sira).ToList();
    }

    public List<GorevYorum> Yorumlar(int gorevId)
    {
        Erisim(gorevId);
        return Db.GorevYorumlari.AsNoTracking().Where(x => x.GorevId == gorevId).OrderBy(x => x.Zaman).ToList();
    }

    public Gorev Getir(int id) => Erisim(id);

    /// <summary>Filtreli liste: açık görevler önce, sonra önceliğe ve son tarihe göre.</summary>
    public List<Gorev> Listele(GorevFiltre f)
    {
        var q = Gorunur().AsNoTracking();
        if (f.Bana) q = q.Where(x => x.AtananId == Ben);
        if (f.Olusturdugum) q = q.Where(x => x.OlusturanId == Ben);
        if (!f.KapaliDahil) q = q.Where(x => x.Durum != GorevDurumu.Tamamlandi && x.Durum != GorevDurumu.Iptal);
        if (f.Geciken) q = q.Where(x => x.Son != null && x.Son < Simdi && x.Durum != GorevDurumu.Tamamlandi && x.Durum != GorevDurumu.Iptal);
        if (f.BaglantiTur is not null) q = q.Where(x => x.BaglantiTur == f.BaglantiTur && (f.BaglantiId == null || x.BaglantiId == f.BaglantiId));
        // The rows are loaded before searching because the tr-TR lower-casing used for the search
        // is done in memory.
        var b = q.ToList();
        if (!string.IsNullOrWhiteSpace(f.Ara))
        {
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            var a = f.Ara.Trim().ToLower(tr);
            b = b.Where(x => (x.No + " " + x.Baslik + " " + x.Aciklama).ToLower(tr).Contains(a)).ToList();
        }
        // Open tasks come first, then higher priority, then earlier due date with undated tasks
        // last; Id breaks ties so the order is stable.
        return [.. b.OrderBy(x => x.Durum is GorevDurumu.Tamamlandi or GorevDurumu.Iptal).ThenByDescending(x => x.Oncelik)
                     .ThenBy(x => x.Son ?? DateTime.MaxValue).ThenBy(x => x.Id)];
    }

    public List<GorevOzetSatir> Ozet()
    {
        var simdi = Simdi;
        var bugun = Bugun;
        var once30 = simdi.AddDays(-30);
        // Managers see a row for every active user; everyone else sees only their own.
        var kullanicilar = Db.Kullanicilar.AsNoTracking()
            .Where(x => x.Aktif && (Yonetici || x.Id == Ben)).Select(x => new { x.Id, x.AdSoyad }).ToList();
        var gorevler = Db.Gorevler.AsNoTracking().Where(x => x.AtananId != null)
            .Select(x => new { AtananId = x.AtananId!.Value, x.Durum, x.Son, x.TamamlanmaZamani })
            .ToList();
        return kullanicilar.Select(k =>
        {
            var benimkiler = gorevler.Where(x => x.AtananId == k.Id).ToList();
            var acik = benimkiler.Where(x => !Kapali(x.Durum)).ToList();
            return new GorevOzetSatir(k.Id, k.AdSoyad, acik.Count,
                acik.Count(x => x.Son is { } s && s < simdi),
                acik.Count(x => x.Son is { } s && DateOnly.FromDateTime(s) == bugun),
                benimkiler.Count(x => x.Durum == GorevDurumu.Tamamlandi && x.TamamlanmaZamani is { } t && t >= once30));
        }).OrderByDescending(x => x.Geciken).ThenByDescending(x => x.Acik).ToList();
    }

    /// <summary>Geciken/yaklaşan görevlere bildirim üretir (24 saat içinde son). Anahtar son tarihe
    /// ve gecikme durumuna göre kurulur — aynı bildirim tekrarlanmaz.</summary>
    public int HatirlatmaUret()
    {
        var simdi = Simdi;
        var ufuk = simdi.AddHours(24);
        int n = 0;
        foreach (var g in Db.Gorevler.AsNoTracking().Where(x => x.Son != null && x.Son < ufuk
                     && x.Durum != GorevDurumu.Tamamlandi && x.Durum != GorevDurumu.Iptal
                     && x.AtananId != null).ToList())
        {
            var gecikti = g.Son < simdi;
            // The key includes the due date and whether the task is late. A task therefore gets
            // one "approaching" and one "late" reminder per due date, and changing the due date
            // allows new ones.
            var anahtar = $"gorev-son:{g.Id}:{g.Son:yyyyMMddHHmm}:{(gecikti ? "g" : "y")}";
            if (Db.Bildirimler.Any(x => x.Anahtar == anahtar)) continue;
            Bildir(anahtar, gecikti ? "uyari" : "gorev",
                (gecikti ? "Gecikti: " : "Yaklaşıyor: ") + g.No,
                $"{Ad(g.AtananId)} — {g.Baslik} (son {g.Son:dd.MM.yyyy HH:mm})");
            n++;
        }
        // Nothing is saved when no reminder was produced.
        if (n > 0) Db.SaveChanges();
        return n;
    }

    /// <summary>Devir önizlemesi: o kişiye atanmış ve henüz kapanmamış görevler (varsayılan ben).</summary>
    public DevirOnizleme DevirHazirla(int? teslimEdenId = null)
    {
        int id = teslimEdenId ?? Ben;
        if (id != Ben && !Yonetici) throw Hata("Başkasının adına devir hazırlanamaz.");
        var acik = Db.Gorevler.AsNoTracking()
            .Where(x => x.AtananId == id && x.Durum != GorevDurumu.Tamamlandi && x.Durum != GorevDurumu.Iptal)
            .ToList()
            .OrderByDescending(x => x.Oncelik).ThenBy(x => x.Son ?? DateTime.MaxValue).ToList();
        var simdi = Simdi;
        var ozet = string.Join("\n", acik.Select(g =>
            $"{g.No} [{OncelikAd(g.Oncelik)}] {DurumAd(g.Durum)} — {g.Baslik}"
            + (g.Son is { } s ? $" · son {s:dd.MM HH:mm}" + (s < simdi ? " (GECİKTİ)" : "") : "")
            + (g.Durum == GorevDurumu.Bekliyor ? " · bekleme: " + g.BeklemeNedeni : "")));
        // The summary text is stored with the handover as it was at that moment.
        return new DevirOnizleme(id, acik, ozet == "" ? "Açık görev yok." : ozet);
    }

    /// <summary>Vardiya devri: not + aktarılan açık görevler yeni sahibine geçer (yorum düşülür) ve
    /// teslim alan bilgilendirilir. Teslim alan devri onaylar.</summary>
    public WelvoLia.Core.Veri.IsDevri DevirYap(int teslimAlanId, string vardiya, string not, IEnumerable<int> aktarilacakGorevler)
    {
        Yazilir();
        if (teslimAlanId == Ben) throw Hata("Devri kendinize yapamazsınız.");
        Atanabilir(teslimAlanId);
        not = Temiz(not, 4000);
        // Duplicates are removed so the counts in the notice and the log match the tasks moved.
        var ids = aktarilacakGorevler.Distinct().ToList();
        // A handover needs either a note of at least 3 characters or at least one task.
        if (not.Length < 3 && ids.Count == 0) throw Hata("Devir için not yazın ya da en az bir görev seçin.");
        return Db.Islem(() =>
        {
            // Called without an id, this always lists the current user's own open tasks, so only
            // those can be handed over.
            var on = DevirHazirla();
            var acik = on.AcikGorevler.Select(x => x.Id).ToHashSet();
            // Yalnız kendi üzerimdeki açık görevler aktarılır.
            if (ids.Where(x => !acik.Contains(x)).ToList().Count > 0)
                throw Hata("Yalnız size atanmış açık görevler devredilebilir.");
            foreach (var g in Db.Gorevler.Where(x => ids.Contains(x.Id)).ToList())
            {
                g.AtananId = teslimAlanId;
                Db.GorevYorumlari.Add(new GorevYorum
                {
                    GorevId = g.Id, KullaniciId = Ben, Zaman = Simdi,
                    Metin = "Devredildi → " + Ad(teslimAlanId) + (not != "" ? ": " + (not.Length > 200 ? not[..200] + "…" : not) : "")
                });
            }
            var devir = Db.IsDevirleri.Add(new WelvoLia.Core.Veri.IsDevri
            {
                No = Db.SiradakiNo("DV"), Zaman = Simdi, Vardiya = Temiz(vardiya, 40),
                TeslimEdenId = Ben, TeslimAlanId = teslimAlanId, Not = not,
                Ozet = on.Ozet, AktarilanGorevler = string.Join(",", ids)
            }).Entity;
            // Saving assigns devir.Id, which the notification key uses.
            Db.SaveChanges();
            Bildir($"devir:{devir.Id}", "gorev", "İş devri: " + devir.No,
                $"{O.Kullanici.AdSoyad} → {Ad(teslimAlanId)}: {ids.Count} görev" + (devir.Vardiya != "" ? " (" + devir.Vardiya + ")" : "") + ". Teslim alan onaylamalı.");
            Db.Kaydet("gorev.devir", "IsDevri", devir.No, $"{ids.Count} görev → {Ad(teslimAlanId)}");
            Db.SaveChanges();
            return devir;
        });
    }

    /// <summary>Devir onayı (teslim alan). Onaylanmış devir yeniden onaylanmaz.</summary>
    public void DevirOnayla(int id, string not = "")
    {
        Yazilir();
        var d = Bul<WelvoLia.Core.Veri.IsDevri>(id, "Devir");
        // A handover is confirmed once; later calls fail instead of overwriting the confirmation
        // time or note.
        if (d.Onaylandi) throw Hata("Devir zaten onaylandı.");
        if (d.TeslimAlanId != Ben && !Yonetici) throw Hata("Devri yalnız teslim alan onaylayabilir.");
        d.Onaylandi = true; d.OnayZamani = Simdi;
        // When a manager confirms for someone else, the note records whose name it was confirmed
        // under.
        d.OnayNotu = Temiz((d.TeslimAlanId != Ben ? "[" + O.Kullanici.AdSoyad + " adına] " : "") + not, 1000);
        Db.Kaydet("gorev.devir.onay", "IsDevri", d.No, d.OnayNotu);
        Db.SaveChanges();
    }

    public List<WelvoLia.Core.Veri.IsDevri> Devirler(bool bekleyen = false)
    {
        return Db.IsDevirleri.AsNoTracking()
            .Where(x => (Yonetici || x.TeslimEdenId == Ben || x.TeslimAlanId == Ben) && (!bekleyen || !x.Onaylandi))
            .OrderByDescending(x => x.Zaman).Take(500).ToList();
    }

    public RaporTablo Rapor(GorevFiltre f)
    {
        // All users are loaded, including inactive ones, so older tasks still show names.
        var kullanicilar = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        var t = new RaporTablo { Baslik = "Görevler" };
        t.Sutunlar = new List<Sutun>(9)
        {
            new("No"), new("Başlık", SutunTuru.Metin, 2.4), new("Durum"), new("Öncelik"), new("Atanan"), new("Oluşturan"),
            new("Son", SutunTuru.TarihSaat), new("Tamamlanma", SutunTuru.TarihSaat), new("Bağlantı")
        };
        foreach (var g in Listele(f))
            t.Satirlar.Add(new object[]
            {
                g.No, g.Baslik, DurumAd(g.Durum), OncelikAd(g.Oncelik),
                g.AtananId is int a ? kullanicilar.GetValueOrDefault(a, "") : "",
                kullanicilar.GetValueOrDefault(g.OlusturanId, ""), g.Son, g.TamamlanmaZamani,
                g.BaglantiTur == "" ? "" : $"{g.BaglantiTur} #{g.BaglantiId}"
            });
        return t;
    }
}
