/*
 * Gathers a prioritised to-do list for the signed-in user from other services and tables, without
 * storing anything of its own. Listele runs five blocks in a fixed order: risks and approvals,
 * dashboard lists and cards, tasks, missing work records, and expiring documents. Some blocks are
 * guarded by permission or module checks, and each has its own try/catch, so a failing block is
 * reported through the optional error callback while the others still run. Every candidate goes
 * through a local Ekle that drops items for closed screens and duplicates, so earlier items win
 * over later duplicates. The result is sorted by severity and then by due date.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Patron açılışında "şimdi neye bakmalıyım" listesi. Yeni veri tutmaz; mevcut
/// panoları, riski ve bekleyen onayı tek listede toplar ve düzenler.</summary>
public sealed class IsKutusuServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>
    /// Maps a severity to its sort rank; any value other than "kritik" or "uyari", such as "bilgi",
    /// gets rank 2 and sorts last.
    /// </summary>
    private static int Sira(string seviye) => seviye switch { "kritik" => 0, "uyari" => 1, _ => 2 };

    /// <summary>Eklerken kapalı ekranlara giden kayıtlar süzülür ve aynı kayıt ikinci kez
    /// eklenmez.</summary>
    public List<IsOgesi> Listele(Func<string, bool>? ekranAcik = null, Action<string>? hata = null,
        int gorevEnCok = 5)
    {
        // Shared by all blocks; the dashboard block reads it to skip screens that earlier items
        // already cover.
        var l = new List<IsOgesi>();

        // An empty screen name, or no predicate at all, counts as open.
        bool EkranAcik(string e) => e == "" || ekranAcik is null || ekranAcik(e);

        void Ekle(IsOgesi x)
        {
            // Aynı belge ya da hedef ekranda aynı şikâyet tek satır olsun: karar / panonun
            // kendi uyarısı / risk radarı bu kutunun öbek başlıkları.
            if (!EkranAcik(x.Ekran)) return;
            // The duplicate check is a linear scan, so the first item added for a key, or for the
            // same screen, title and record id, is the one kept.
            if (l.Any(y => y.Anahtar == x.Anahtar
                || (y.Ekran == x.Ekran && y.Baslik == x.Baslik && y.KayitId == x.KayitId))) return;
            l.Add(x);
        }

        // 1) Yöneticinin kapatacağı iş: risk eşikleri, onay bekleyenler
        if (O.Var("rapor.gor"))
        {
            // A failure here loses only the risks and approvals; the message goes to hata, or is
            // dropped when hata is null.
            try
            {
                var d = new PatronServisi(Db, O).Olustur();
                // Risk levels map "yuksek" to kritik, "orta" to uyari, and anything else to bilgi.
                foreach (var r in d.Riskler)
                    Ekle(new IsOgesi("risk:" + r.Ekran + ":" + r.Baslik,
                        r.Seviye == "yuksek" ? "kritik" : r.Seviye == "orta" ? "uyari" : "bilgi",
                        r.Baslik, r.Aciklama, r.Ekran, null, null, "", "Aç", "risk"));
                // Approval groups with no waiting records are skipped.
                foreach (var o in d.Onaylar.Where(x => x.Sayi > 0))
                    Ekle(new IsOgesi("onay:" + o.Ekran + ":" + o.Baslik, "uyari", o.Baslik,
                        o.Sayi + " kayıt kararınızı bekliyor", o.Ekran, null, null, "", "İncele", "onay"));
            }
            catch (Exception ex) { hata?.Invoke("iş kutusu riskler: " + ex.Message); }
        }

        // 2) Günlük operasyon panolarındaki uyarı/riskler
        try
        {
            var d = new DashboardServisi(Db, O).Olustur();
            // Lists with no rows and the Bildirimler list are left out; the first row of each list
            // becomes the description.
            foreach (var x in d.Listeler.Where(x => x.Satirlar.Count > 0 && x.Baslik != "Bildirimler"))
            {
                // Bu hedefe kendi anahtarıyla risk/uyarı zaten düştüyse tekrar etme.
                if (l.Any(y => y.Ekran == x.Hedef)) continue;
                // A title containing "Geciken" or "geçen" makes the item kritik; the row count is
                // appended only when there is more than one row, so three rows give "Title (3)".
                Ekle(new IsOgesi("liste:" + x.Hedef + ":" + x.Baslik,
                    x.Baslik.Contains("Geciken") || x.Baslik.Contains("geçen") ? "kritik" : "uyari",
                    x.Baslik + (x.Satirlar.Count > 1 ? $" ({x.Satirlar.Count})" : ""),
                    x.Satirlar[0], x.Hedef, null, null, "", "Aç", "ozet"));
            }
            foreach (var k in d.Kartlar.Where(k => k.Ton is "uyari" or "hata"))
            {
                // Uses the same screen check as the lists, so a card is dropped when a risk,
                // approval or list already points to its target.
                if (l.Any(y => y.Ekran == k.Hedef)) continue;
                // Ton "hata" becomes kritik and "uyari" stays uyari.
                Ekle(new IsOgesi("kart:" + k.Hedef + ":" + k.Baslik,
                    k.Ton == "hata" ? "kritik" : "uyari", k.Baslik + ": " + k.Deger, k.Alt, k.Hedef,
                    null, null, "", "Aç", "ozet"));
            }
        }
        catch (Exception ex) { hata?.Invoke("iş kutusu özet: " + ex.Message); }

        // 3) Görevler: yarın bitmeden önce görülmesi gerekenler ve acil olanlar. Geçenler üstte.
        try
        {
            var bugun = Bugun;
            // The cut-off is the last moment of tomorrow, so tasks due today or tomorrow qualify.
            var sinir = bugun.AddDays(1).ToDateTime(TimeOnly.MaxValue);
            // Keeps open, in-progress and waiting tasks that are either due by the cut-off or
            // urgent whatever their due date. Sorting by Son puts the earliest dates first and
            // undated tasks last. Only gorevEnCok tasks are taken before Ekle runs, so a closed
            // tasks screen can leave fewer.
            var acik = new GorevServisi(Db, O).Listele(new GorevFiltre(true, false, false, false, null, null, null))
                .Where(x => x.Durum is GorevDurumu.Acik or GorevDurumu.Yapiliyor or GorevDurumu.Bekliyor
                    && (x.Son is not null && x.Son <= sinir || x.Oncelik == GorevOnceligi.Acil))
                .OrderBy(x => x.Son ?? DateTime.MaxValue)
                .Take(gorevEnCok).ToList();
            var ids = acik.Where(x => x.AtananId is not null).Select(x => x.AtananId!.Value).Distinct().ToList();
            // Assignee names are fetched in one query, which is skipped when no task has an
            // assignee.
            var ad = ids.Count > 0
                ? Db.Kullanicilar.Where(k => ids.Contains(k.Id)).ToDictionary(k => k.Id, k => k.AdSoyad)
                : new Dictionary<int, string>();
            foreach (var x in acik)
            {
                var g = x.Son is null ? (DateOnly?)null : DateOnly.FromDateTime(x.Son.Value);
                // Overdue is judged by calendar day: a task due yesterday at any hour is past, but
                // one due earlier today is not.
                var gecti = g is not null && g < bugun;
                // Overdue or urgent tasks are kritik. The text reads, for example, "Bugün bitmeli
                // · date" for a task due today, or just "Acil" for an urgent task with no due
                // date.
                Ekle(new IsOgesi("gorev:" + x.Id, gecti || x.Oncelik == GorevOnceligi.Acil ? "kritik" : "uyari",
                    x.Baslik, (gecti ? "Süresi geçti" : g == bugun ? "Bugün bitmeli" : g is not null ? "Yarın bitmeli" : "Acil")
                        + (g is not null ? " · " + Tarih.Yaz(g) : ""),
                    "gorevler", x.Id, g, x.AtananId is null ? "" : ad.GetValueOrDefault(x.AtananId ?? 0, ""),
                    "Göreve git", "gorev"));
            }
        }
        catch (Exception ex) { hata?.Invoke("iş kutusu görevler: " + ex.Message); }

        // 4) Son 30 günde puantaj tutuluyorsa: son iş gününde puantajı ya da çalışma kaydı
        // olmayan aktif personel.
        try
        {
            if (O.ModulAcik("personel") && O.Var("puantaj.gor"))
            {
                // Finds the latest attendance day in the last 30 days; null means no recent
                // attendance, so the check is skipped.
                var son = Db.PuantajGunleri.AsNoTracking().Where(x => x.Tarih >= Bugun.AddDays(-30))
                    .Select(x => (DateOnly?)x.Tarih).Max();
                if (son is not null)
                {
                    // Hafta sonunu atlayıp son iş gününe bak.
                    var gun = Bugun.AddDays(-1);
                    while (gun.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) gun = gun.AddDays(-1);
                    // Active means not marked as left and employed on that day, with a missing
                    // start or end date treated as open.
                    var aktif = Db.Personeller.AsNoTracking()
                        .Where(p => p.Durum != PersonelDurumu.Ayrildi
                            && (p.GirisTarihi == null || p.GirisTarihi <= gun)
                            && (p.CikisTarihi == null || p.CikisTarihi >= gun))
                        .Select(p => p.Id).ToList();
                    // A person counts as recorded with either an attendance entry or a work piece
                    // for that day; Distinct collapses people who have both.
                    var dolu = Db.PuantajGunleri.AsNoTracking().Where(x => x.Tarih == gun).Select(x => x.PersonelId)
                        .Concat(Db.CalismaParcalari.AsNoTracking()
                            .Where(x => x.Tarih == gun).Select(x => x.PersonelId)).Distinct().ToList();
                    // Only a count is kept; for example, 12 active with 9 recorded gives 3.
                    var eksik = aktif.Except(dolu).Count();
                    // The key carries the date, so there is one item per checked day.
                    if (eksik > 0)
                        Ekle(new IsOgesi("eksik-calisma:" + gun.ToString("yyyy-MM-dd"), "uyari",
                            $"Eksik çalışma kaydı: {eksik} personel", Tarih.Yaz(gun) + " için puantaj ya da çalışma kaydı yok",
                            "personel/calisma", null, gun, "", "Kayıt gir", "calisma"));
                }
            }
        }
        catch (Exception ex) { hata?.Invoke("iş kutusu çalışma kaydı: " + ex.Message); }

        // 5) Süresi dolan ya da yaklaşan belgeler (sertifika, araç belgeleri)
        try
        {
            // Documents that end within the next 30 days, or have already ended, qualify.
            var sinir = Bugun.AddDays(30);
            if (O.ModulAcik("personel") && O.Var("personel.gor"))
            {
                // En güncel kaydı olan ve yeni bir kaydı olmayan belge: geçmiş kayıt alarmlandırmaz.
                var ser = Db.Sertifikalar.AsNoTracking().Where(x => x.Bitis != null).ToList();
                // A certificate counts only if no later-ending one exists for the same person and
                // name, so renewed certificates raise nothing; the list is sorted earliest first.
                var surebdn = ser.Where(x => x.Bitis <= sinir
                    && !ser.Any(y => y.PersonelId == x.PersonelId && y.Ad == x.Ad && y.Bitis > x.Bitis))
                    .OrderBy(x => x.Bitis).ToList();
                if (surebdn.Count > 0)
                {
                    var s = surebdn[0];
                    // All matching ids form the key, so a changed set gives a new key. Severity
                    // and text follow the earliest certificate, so if it ended yesterday the whole
                    // item is kritik even when the others are still ahead.
                    Ekle(new IsOgesi("sertifika:" + string.Join(",", surebdn.Select(x => x.Id)),
                        s.Bitis < Bugun ? "kritik" : "uyari",
                        $"Süresi {(s.Bitis < Bugun ? "geçen" : "yaklaşan")} belge: {surebdn.Count} sertifika",
                         "İlk: " + s.Ad + " · " + Tarih.Yaz(s.Bitis!.Value), "personel/gelisim", null, s.Bitis, "", "Aç", "belge"));
                }
            }
            if (O.ModulAcik("makine") && O.Var("makine.gor"))
            {
                var ag = Db.AracGiderleri.AsNoTracking().Where(x => x.GecerlilikBitis != null).ToList();
                // Applies the same latest-record rule per machine and document type.
                var son = ag.Where(x => x.GecerlilikBitis <= sinir
                    && !ag.Any(y => y.MakineId == x.MakineId && y.Tur == x.Tur && y.GecerlilikBitis > x.GecerlilikBitis))
                    .OrderBy(x => x.GecerlilikBitis).ToList();
                if (son.Count > 0)
                {
                    var s = son[0];
                    // Key and severity follow the certificate pattern, and only the earliest end
                    // date is shown.
                    Ekle(new IsOgesi("arac-belge:" + string.Join(",", son.Select(x => x.Id)),
                        s.GecerlilikBitis < Bugun ? "kritik" : "uyari",
                        $"Araç belgesi {(s.GecerlilikBitis < Bugun ? "süresi geçti" : "bitiyor")}: {son.Count}",
                        "İlk: " + Tarih.Yaz(s.GecerlilikBitis!.Value), "operasyon/filo", null, s.GecerlilikBitis, "", "Aç", "belge"));
                }
            }
        }
        catch (Exception ex) { hata?.Invoke("iş kutusu belgeler: " + ex.Message); }

        var sonuc = new List<IsOgesi>();
        // OrderBy is stable, so items with equal rank and date keep the order they were added;
        // items without a due date sort after dated ones.
        sonuc.AddRange(l.OrderBy(x => Sira(x.Seviye)).ThenBy(x => x.SonTarih ?? DateOnly.MaxValue));
        return sonuc;
    }
}
