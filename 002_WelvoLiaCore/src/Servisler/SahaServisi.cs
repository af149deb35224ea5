/*
 * Handles field deliveries, vehicle expenses and equipment usage reports, and lot/serial stock
 * tracking, all through the shared FirmaDb context and the session O. A delivery record is created
 * or edited by TeslimatKaydet and then moves by status. Yola sends a preparing delivery out.
 * TeslimEt or Iptal closes it. Sorun marks it problematic, and YenidenPlanla returns it to
 * preparing. Each delivery method first runs TeslimatYetki. The vehicle reports load rows and
 * aggregate them in memory. Lot entries and exits first create a stock movement through
 * StokServisi, then add a StokLot row pointing at it; LotBakiyeleri sums those rows and is what
 * LotluGiris, LotluCikis and SktYaklasan read.
 */
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// SAHA: TESLİMAT + ARAÇ/EKİPMAN + LOT-SERİ İZLEME.
/// <list type="bullet">
/// <item><b>Teslimat</b> hazırlanıyor → yolda → teslim edildi (zamanında damgalı) | sorunlu
/// (neden) | iptal. Teslim için <b>fotoğraf zorunlu ya da nedenli</b>. Sıradan teslimat =
/// "Teslim Tutanağı", saha işinde = "Saha Tutanağı".</item>
/// <item><b>Araç/ekipman</b>: yakıt/bakım/sigorta/muayene … giderleri + ekipman
/// verimliliği (zimmetli gün, bakımdaki gün, bakım masrafı, giderler).</item>
/// <item><b>Sayaç geriye gidemez</b>: sonraki tarihli bir kayıttaki km'den büyük km
/// girilmez.</item>
/// <item><b>Lot/seri</b>: giriş kaydı stok hareketine bağlanır; çıkış FEFO (önce bitenin).
/// SKT yaklaşan listesi; satış çıkışında SKT geçmiş lot satılmaz; <see cref="LotIzle"/> tek
/// lot/seri → stok hareketleri, belge/iş emri/şantiye bağı ve <b>ters kayıt</b> işaretiyle.</item>
/// </list></summary>
public sealed class SahaServisi : ServisTemeli
{
    public SahaServisi(FirmaDb db, Oturum o) : base(db, o) { }
    /// <summary>
    /// Tests module and permission without calling O.Yaz, so a caller can skip an optional step
    /// instead of failing; TeslimEt uses it to decide whether to advance the work order.
    /// </summary>
    private bool Acik(string modul, string yetki) => O.ModulAcik(modul) && O.Var(yetki);

    /// <summary>
    /// Any value not matched above, Iptal included, falls to "İptal".
    /// </summary>
    public static string DurumAd(TeslimatDurumu d) => d switch
    {
        TeslimatDurumu.Hazirlaniyor => "Hazırlanıyor", TeslimatDurumu.Yolda => "Yolda",
        TeslimatDurumu.TeslimEdildi => "Teslim edildi", TeslimatDurumu.Sorunlu => "Sorunlu",
        _ => "İptal"
    };
    /// <summary>
    /// Unlisted expense types, Diger included, fall to "Diğer".
    /// </summary>
    public static string GiderAd(AracGiderTuru t) => t switch
    {
        AracGiderTuru.Yakit => "Yakıt", AracGiderTuru.Bakim => "Bakım", AracGiderTuru.Lastik => "Lastik",
        AracGiderTuru.Sigorta => "Trafik sigortası", AracGiderTuru.Kasko => "Kasko", AracGiderTuru.Muayene => "Muayene",
        AracGiderTuru.Vergi => "MTV / vergi", AracGiderTuru.Ceza => "Ceza", AracGiderTuru.Otoyol => "Otoyol / köprü",
        AracGiderTuru.Yikama => "Yıkama", _ => "Diğer"
    };

    /// <summary>
    /// Photo paths are stored as one newline-separated string; trimming runs before empty removal,
    /// so "a\n\n b \n" yields ["a", "b"].
    /// </summary>
    static string[] Fotolar(string s) => s.Split('\n',
        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Teslimat yetkisi: atölye → şantiye → stok sırasında açık olan
    /// modülün <c>gör</c>/<c>yaz</c> yetkisi.</summary>
    private void TeslimatYetki(bool yaz)
    {
        // Candidates are tried in order, and FirstOrDefault takes the first whose module is open
        // and whose permission the user holds.
        var sec = new[] { ("atolye", yaz ? "atolye.yaz" : "atolye.gor"),
                          ("santiye", yaz ? "santiye.yaz" : "santiye.gor"),
                          ("stok", yaz ? "stok.yaz" : "stok.gor") }
                  .FirstOrDefault(x => O.ModulAcik(x.Item1) && O.Var(x.Item2));
        // When nothing matches, FirstOrDefault returns the default tuple, whose Item1 is null.
        if (sec.Item1 == null) throw Hata("Teslimat kayıtları için atölye, şantiye ya da stok yetkisi gerekir.");
        // For writes, O.Yaz is called only for the module that was chosen, not for all three.
        if (yaz) O.Yaz(sec.Item1, sec.Item2);
    }

    // ─── TESLİMAT ──────────────────────────────────────────
    /// <summary>Yeni teslimat ya da taslak düzenlemesi.</summary>
    public TeslimatKaydi TeslimatKaydet(TeslimatKaydi g)
    {
        TeslimatYetki(true);
        // At least one of the four links must be set; the address alone is not enough.
        if (g.CariId == null && g.SiparisId == null && g.IsEmriId == null && g.SantiyeId == null)
            throw Hata("Teslimatı bir cariye, siparişe, iş emrine ya da şantiyeye bağlayın.");
        if (string.IsNullOrWhiteSpace(g.Icerik))
            throw Hata(g.SahaTutanagi ? "Tutanakta yapılan işi / tespitleri yazın." : "Teslim edilecekleri yazın.");
        // Each supplied link is checked with Bul before any record is added, so a bad id throws
        // before anything is added.
        if (g.CariId != null) Bul<Cari>(g.CariId, "Cari");
        if (g.SiparisId != null) Bul<Siparis>(g.SiparisId, "Sipariş");
        if (g.IsEmriId != null) Bul<IsEmri>(g.IsEmriId, "İş emri");
        if (g.SantiyeId != null) Bul<Santiye>(g.SantiyeId, "Şantiye");
        if (g.AracId != null) Bul<Makine>(g.AracId, "Araç");
        // Id 0 means new: the number uses prefix TT for a field report and TS otherwise.
        // SahaTutanagi, Zaman and Olusturan are set only here, so an edit cannot change the report
        // type.
        var k = g.Id == 0
            ? Db.Teslimatlar.Add(new TeslimatKaydi
            {
                No = Db.SiradakiNo(g.SahaTutanagi ? "TT" : "TS"),
                SahaTutanagi = g.SahaTutanagi, Zaman = Simdi, Olusturan = O.Kullanici.AdSoyad
            }).Entity
            : Bul<TeslimatKaydi>(g.Id, "Teslimat");
        if (k.Durum is TeslimatDurumu.TeslimEdildi or TeslimatDurumu.Iptal)
            throw Hata("Kapanmış teslimat düzenlenemez.");
        // Every editable field is overwritten from g, so a field left empty in g clears the stored
        // value.
        k.PlanTarihi = g.PlanTarihi;
        k.CariId = g.CariId; k.SiparisId = g.SiparisId; k.IsEmriId = g.IsEmriId;
        k.SantiyeId = g.SantiyeId;
        k.Adres = Temiz(g.Adres, 400);
        k.AracId = g.AracId; k.Sofor = Temiz(g.Sofor, 100);
        k.Icerik = Temiz(g.Icerik, 4000); k.Not = Temiz(g.Not, 2000);
        // FotoYollari keeps the newline-separated format that Fotolar reads back.
        k.FotoYollari = Temiz(g.FotoYollari, 8000);
        Db.SaveChanges();
        return k;
    }

    public void Yola(int id)
    {
        TeslimatYetki(true);
        var t = Bul<TeslimatKaydi>(id, "Teslimat");
        // Only a preparing delivery can go out; a problem delivery must pass through YenidenPlanla
        // first.
        if (t.Durum != TeslimatDurumu.Hazirlaniyor) throw Hata("Yalnız hazırlanan teslimat yola çıkabilir.");
        t.Durum = TeslimatDurumu.Yolda;
        Db.Kaydet("teslimat.yolda", "TeslimatKaydi", t.No, "");
        Db.SaveChanges();
    }

    /// <summary>Teslim: alanın adı + fotoğraflar (ya da fotoğrafsız gerekçesi) zorunlu.</summary>
    public void TeslimEt(int id, string teslimAlan, string unvan, string fotoYollari,
        string fotografsizGerekce = "", string not = "")
    {
        TeslimatYetki(true);
        // The whole close, including the possible work order change and SaveChanges, runs inside
        // one Db.Islem call.
        Db.Islem(() =>
        {
            var t = Bul<TeslimatKaydi>(id, "Teslimat");
            // A delivery can be closed from preparing, on the way or problem status; it does not
            // have to be on the way first.
            if (t.Durum is TeslimatDurumu.TeslimEdildi or TeslimatDurumu.Iptal) throw Hata("Teslimat zaten kapandı.");
            teslimAlan = Temiz(teslimAlan, 120);
            // The length test applies to the Temiz result, so the name needs at least 3
            // characters.
            if (teslimAlan.Length < 3) throw Hata("Teslim alanın adını soyadını yazın.");
            // Stored photos and new ones are merged and deduplicated: stored "a.jpg" plus new
            // "a.jpg\nb.jpg" gives [a.jpg, b.jpg].
            var foto = Fotolar((t.FotoYollari + "\n" + fotoYollari).Trim()).Distinct().ToArray();
            fotografsizGerekce = Temiz(fotografsizGerekce, 300);
            // A reason of at least 5 characters is needed only when the merged list has no photo
            // at all.
            if (foto.Length == 0 && fotografsizGerekce.Length < 5)
                throw Hata("En az bir fotoğraf ekleyin ya da neden fotoğrafsız teslim edildiğini yazın.");
            t.TeslimAlan = teslimAlan;
            t.TeslimAlanUnvan = Temiz(unvan, 80);
            t.FotoYollari = string.Join("\n", foto);
            // The photo-less reason is kept only when there are no photos; otherwise it is
            // blanked.
            t.FotografsizGerekce = foto.Length == 0 ? fotografsizGerekce : "";
            // A new note is appended on its own line, and the combined text is passed through
            // Temiz with 2000.
            if (not != "") t.Not = Temiz((t.Not + "\n" + not).Trim(), 2000);
            t.Durum = TeslimatDurumu.TeslimEdildi;
            t.TeslimZamani = Simdi;
            // The linked work order moves to TeslimEdildi only if the atolye module is open with
            // write permission and the order is currently Hazir; otherwise it is left as is and no
            // error is raised.
            if (t.IsEmriId is int ie && Acik("atolye", "atolye.yaz")
                && Db.IsEmirleri.Any(x => x.Id == ie && x.Durum == IsEmriDurumu.Hazir))
                new AtolyeServisi(Db, O).Durum(ie, IsEmriDurumu.TeslimEdildi);
            // The log detail carries the receiver and the photo count, e.g. "Ali Kaya; 2
            // fotoğraf".
            Db.Kaydet("teslimat.teslim", "TeslimatKaydi", t.No, $"{teslimAlan}; {foto.Length} fotoğraf");
            Db.SaveChanges();
        });
    }

    /// <summary>Sorun: neden zorunlu (damgalı), teslimat sorunludur.</summary>
    public void Sorun(int id, string aciklama)
    {
        TeslimatYetki(true);
        var t = Bul<TeslimatKaydi>(id, "Teslimat");
        // A problem can be reported while preparing, on the way or already problematic.
        if (t.Durum is TeslimatDurumu.TeslimEdildi or TeslimatDurumu.Iptal) throw Hata("Kapanmış teslimata sorun yazılamaz.");
        aciklama = Temiz(aciklama, 1000);
        if (aciklama.Length < 5) throw Hata("Sorunu açıklayın (adres yanlış, müşteri yok, hasar …).");
        t.Durum = TeslimatDurumu.Sorunlu;
        // A second report replaces the first explanation unless YenidenPlanla has moved it into
        // the notes in between.
        t.SorunAciklama = aciklama;
        // The notification key contains the delivery id and a minute-resolution timestamp, so each
        // minute gets its own key for the same delivery.
        Bildir($"teslimat-sorun:{t.Id}:{Simdi:yyyyMMddHHmm}", "uyari", $"Teslimat sorunu: {t.No}", aciklama);
        Db.Kaydet("teslimat.sorun", "TeslimatKaydi", t.No, aciklama);
        Db.SaveChanges();
    }

    /// <summary>Sorunlu teslimatı yeniden planla (sorun geçmişte kalır).</summary>
    public void YenidenPlanla(int id, DateOnly? tarih)
    {
        TeslimatYetki(true);
        var t = Bul<TeslimatKaydi>(id, "Teslimat");
        if (t.Durum != TeslimatDurumu.Sorunlu) throw Hata("Yalnız sorunlu teslimat yeniden planlanır.");
        // The current problem text is moved into the notes with a "[dd.MM HH:mm sorun]" prefix
        // before being cleared, so the history stays visible.
        t.Not = Temiz($"{t.Not}\n[{Simdi:dd.MM HH:mm} sorun] {t.SorunAciklama}".Trim(), 2000);
        t.SorunAciklama = "";
        t.Durum = TeslimatDurumu.Hazirlaniyor;
        // A null date clears the plan date.
        t.PlanTarihi = tarih;
        Db.SaveChanges();
    }

    public void Iptal(int id, string neden)
    {
        TeslimatYetki(true);
        var t = Bul<TeslimatKaydi>(id, "Teslimat");
        if (t.Durum is TeslimatDurumu.TeslimEdildi or TeslimatDurumu.Iptal) throw Hata("Kapanmış teslimat iptal edilemez.");
        neden = Temiz(neden, 300);
        if (neden.Length < 3) throw Hata("İptal nedenini yazın.");
        t.Durum = TeslimatDurumu.Iptal;
        // The reason is appended to the notes under an "[iptal]" marker.
        t.Not = Temiz((t.Not + "\n[iptal] " + neden).Trim(), 2000);
        Db.Kaydet("teslimat.iptal", "TeslimatKaydi", t.No, neden);
        Db.SaveChanges();
    }

    public List<TeslimatKaydi> Teslimatlar(bool kapananlar = false)
    {
        TeslimatYetki(false);
        // By default only open deliveries are listed; with kapananlar every status is included.
        return (kapananlar
            ? Db.Teslimatlar.AsNoTracking()
            : Db.Teslimatlar.AsNoTracking().Where(x =>
                x.Durum != TeslimatDurumu.TeslimEdildi && x.Durum != TeslimatDurumu.Iptal))
            .OrderBy(x => x.Durum == TeslimatDurumu.Sorunlu ? 0 : 1)
            .ThenBy(x => x.PlanTarihi ?? DateOnly.MaxValue).ThenByDescending(x => x.Id)
            .Take(2000).ToList();
    }

    /// <summary>Tutanak: sıradan teslimat = "Teslim Tutanağı"; saha işinde =
    /// "Saha Tutanağı" (yapılan iş/tespitler + fotoğraf listesi).</summary>
    public CiktiModeli Tutanak(int id)
    {
        TeslimatYetki(false);
        // A read-only load; the record is not tracked for changes.
        var t = Db.Teslimatlar.AsNoTracking().FirstOrDefault(x => x.Id == id)
                ?? throw Hata("Teslimat bulunamadı.");
        var c = new CiktiModeli
        {
            Tur = t.SahaTutanagi ? "saha-tutanagi" : "teslim-tutanagi",
            Baslik = t.SahaTutanagi ? "Saha Tutanağı" : "Teslim Tutanağı", No = t.No,
            Firma = new Cikti.CiktiServisi(Db, O).Kimlik(), Hazirlayan = t.Olusturan
        };
        // Returns the linked record's display text, or "" when the id is null or no row has that
        // id.
        string Ad<T>(int? i, Func<T, string> f) where T : Varlik
            => i == null ? "" : Db.Set<T>().AsNoTracking().FirstOrDefault(x => x.Id == i) is { } r ? f(r) : "";
        // Fields are added in print order; the receiver's title is shown in parentheses only when
        // present.
        c.Alanlar(
            ("Cari", Ad<Cari>(t.CariId, x => x.Ad)),
            ("Sipariş", Ad<Siparis>(t.SiparisId, x => x.No)),
            ("İş emri", Ad<IsEmri>(t.IsEmriId, x => x.No)),
            ("Şantiye", Ad<Santiye>(t.SantiyeId, x => x.Ad)),
            ("Adres", t.Adres),
            ("Araç", Ad<Makine>(t.AracId, x => x.Ad + (x.SeriNo != "" ? " " + x.SeriNo : ""))),
            ("Şoför / sorumlu", t.Sofor),
            ("Durum", DurumAd(t.Durum)),
            ("Teslim zamanı", t.TeslimZamani?.ToString("dd.MM.yyyy HH:mm") ?? ""),
            ("Teslim alan", t.TeslimAlan + (t.TeslimAlanUnvan != "" ? " (" + t.TeslimAlanUnvan + ")" : "")));
        c.Bolum(t.SahaTutanagi ? "Yapılan iş / tespitler" : "Teslim edilenler").Paragraf(t.Icerik);
        if (t.Not != "") c.Bolum("Notlar").Paragraf(t.Not);
        var foto = Fotolar(t.FotoYollari);
        // Only file names are printed, numbered from 1; with no photos the stored reason is
        // printed instead.
        c.Bolum("Fotoğraflar").Paragraf(foto.Length > 0
            ? string.Join("\n", foto.Select((x, i) => $"{i + 1}. {Path.GetFileName(x)}"))
            : "Fotoğrafsız — gerekçe: " + t.FotografsizGerekce);
        // Two signature blocks: the deliverer and the receiver.
        c.Imzalar("Teslim eden", "Teslim alan");
        return c;
    }

    // ─── ARAÇ / EKİPMAN ────────────────────────────────────
    public AracGider AracGiderKaydet(AracGider g)
    {
        // Requires write permission on the makine module.
        O.Yaz("makine", "makine.yaz");
        Bul<Makine>(g.MakineId, "Araç");
        if (g.TutarKurus <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        // Km and Litre are nullable; a null value makes both comparisons false, so it passes.
        if (g.Km < 0 || g.Litre < 0) throw Hata("Km ve litre eksi olamaz.");
        // A fuel record with km needs a nonzero litre, because AracRaporu uses litre per km.
        if (g.Tur == AracGiderTuru.Yakit && (g.Litre == null || g.Litre == 0) && g.Km != null)
            throw Hata("Yakıt kaydında km girdiyseniz litreyi de yazın (yakıt verimi hesabı için).");
        // Only later-dated records of the same vehicle are compared. If a record on a later date
        // shows 5000 km, saving an earlier date with 5200 km fails, but 4800 km passes.
        if (g.Km is decimal km && Db.AracGiderleri.AsNoTracking().Any(x => x.MakineId == g.MakineId
            && x.Id != g.Id && x.Km != null && x.Tarih > g.Tarih && x.Km < km))
            throw Hata("Km, sonraki tarihli kayıttaki km'den büyük olamaz (sayaç geri gitmez).");
        // The new date is checked for every save; on edit the stored date is checked too, so a
        // record can be moved only between dates that both pass KilitDenetle.
        KilitDenetle(g.Tarih);
        var k = g.Id == 0 ? Db.AracGiderleri.Add(new AracGider()).Entity : Bul<AracGider>(g.Id, "Araç gideri");
        if (g.Id != 0) KilitDenetle(k.Tarih);
        k.MakineId = g.MakineId; k.Tarih = g.Tarih; k.Tur = g.Tur;
        k.TutarKurus = g.TutarKurus; k.Km = g.Km; k.Litre = g.Litre;
        k.GecerlilikBitis = g.GecerlilikBitis; k.BelgeId = g.BelgeId;
        k.Aciklama = Temiz(g.Aciklama, 500);
        Db.SaveChanges();
        return k;
    }

    /// <summary>Araç raporu: aralıktaki giderlerin türe göre toplamı + 30 gün içinde
    /// biten geçerlilikler + km başına maliyet + yakıt verimi (100 km'de litre; en az
    /// 2 km'li yakıt dolumu, ilk dolumun litresi sayılmaz).</summary>
    public List<AracOzet> AracRaporu(DateOnly bas, DateOnly bit)
    {
        O.Gor("makine", "makine.gor");
        if (bit < bas) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // All expenses are loaded, not just the range, because upcoming expiries may sit on
        // records outside it.
        var gider = Db.AracGiderleri.AsNoTracking().ToList();
        var isim = Db.Makineler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad + (x.SeriNo != "" ? " (" + x.SeriNo + ")" : ""));
        var sonuc = new List<AracOzet>();
        foreach (var g in gider.GroupBy(x => x.MakineId))
        {
            // Range rows are ordered by date and then by km.
            var aralik = g.Where(x => x.Tarih >= bas && x.Tarih <= bit).OrderBy(x => x.Tarih).ThenBy(x => x.Km).ToList();
            // Expiries falling today through 30 days ahead are kept unless a same-type record ends
            // later. An insurance ending in 10 days is dropped if a renewal with a later end date
            // exists.
            var yaklasan = g.Where(x => x.GecerlilikBitis is { } d && d >= Bugun && d <= Bugun.AddDays(30))
                .Select(x => (Tur: x.Tur, Bitis: x.GecerlilikBitis!.Value))
                .Where(x => !g.Any(y => y.Tur == x.Tur && y.GecerlilikBitis > x.Bitis)).ToList();
            // Vehicles with no range rows and nothing expiring are skipped.
            if (aralik.Count == 0 && yaklasan.Count == 0) continue;
            // yakıt verimi: km'li, ardışık yakıt kayıtları aralığında
            var kms = aralik.Where(x => x.Km != null).Select(x => x.Km!.Value).ToList();
            // Distance is max minus min km over all range rows with km, not only fuel; it needs at
            // least two readings.
            decimal? por = kms.Count < 2 ? null : kms.Max() - kms.Min();
            // Fuel rows with both km and litre, ordered by odometer.
            var yakit = aralik.Where(x => x.Tur == AracGiderTuru.Yakit && x.Km != null && x.Litre != null)
                .OrderBy(x => x.Km).ToList();
            decimal? ortalama = null;
            // The first fill's litres are left out, since they fuelled driving before the first
            // reading. Fills at 1000 km (40 L), 1500 km (30 L) and 2000 km (35 L) give
            // (30+35)/1000*100 = 6.5 L per 100 km.
            if (yakit.Count >= 2 && yakit[^1].Km > yakit[0].Km)
                ortalama = Math.Round(yakit.Skip(1).Sum(x => x.Litre!.Value) / (yakit[^1].Km!.Value - yakit[0].Km!.Value) * 100, 1);
            // Cost per km is total kuruş over distance, rounded away from zero: 150000 kuruş over
            // 1000 km is 150. It is null when there is no positive distance.
            sonuc.Add(new AracOzet(g.Key, isim.GetValueOrDefault(g.Key, "?"), aralik.Sum(x => x.TutarKurus),
                aralik.GroupBy(x => x.Tur).ToDictionary(x => x.Key, x => x.Sum(y => y.TutarKurus)),
                por, por is decimal p && p > 0 ? (long)Math.Round(aralik.Sum(x => x.TutarKurus) / p, MidpointRounding.AwayFromZero) : null,
                ortalama, yaklasan));
        }
        // hiç gider kaydı olmayan araçlar rapora girmez.
        return sonuc.OrderByDescending(x => x.Toplam).ToList();
    }

    /// <summary>EKİPMAN VERİMLİLİĞİ: aktif her makine için aralıkta zimmetli olduğu
    /// günler sayılır (açık zimmet şimdiye kadar). Kullanım oranı = zimmetli gün /
    /// takvim günü. Bakımdaki gün: dönüş tarihine kadar; dönüşsüz bakım tamamlandıysa
    /// bir gün, tamamlanmadıysa şimdiye kadar. Ayrıca aralıkta başlayan bakımların
    /// masrafı, araç giderleri ve zimmet sayısı.</summary>
    public List<EkipmanSatir> EkipmanVerimliligi(DateOnly bas, DateOnly bit)
    {
        O.Gor("makine", "makine.gor");
        if (bit < bas) throw Hata("Bitiş başlangıçtan önce olamaz.");
        // An inclusive day count: the 1st to the 30th of a month gives 30; it is at least 1, since
        // bit is not before bas.
        int takvim = bit.DayNumber - bas.DayNumber + 1;
        // The window is the half-open span [b0, b1), from bas midnight to the midnight after bit.
        var b0 = bas.ToDateTime(TimeOnly.MinValue);
        var b1 = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);

        // Assignments overlapping the window, including open ones with no end.
        var zimmetler = Db.Zimmetler.AsNoTracking()
            .Where(x => x.Baslangic < b1 && (x.Bitis == null || x.Bitis >= b0))
            .Select(x => new { x.MakineId, x.Baslangic, x.Bitis }).ToList();
        // Maintenance records overlapping the window by date; those without a return date are
        // included if they start by bit.
        var bakimlar = Db.MakineBakimlari.AsNoTracking()
            .Where(x => x.Tarih <= bit && (x.DonusTarihi == null || x.DonusTarihi >= bas))
            .Select(x => new { x.MakineId, x.Tarih, x.DonusTarihi, x.Tamamlandi, x.MasrafKurus }).ToList();
        var giderler = Db.AracGiderleri.AsNoTracking().Where(x => x.Tarih >= bas && x.Tarih <= bit)
            .Select(x => new { x.MakineId, x.TutarKurus }).ToList();
        // One time snapshot is used for all open intervals, so every row is cut at the same
        // instant.
        var simdi = Simdi;
        // Clips an interval to the window, treats an open end as now, and rounds the remaining
        // days up. Day 1 10:00 to day 3 08:00 is 1.92 days, so it counts as 2.
        int GunKaes(DateTime a, DateTime? z)
        {
            var c = a > b0 ? a : b0;
            var d = (z ?? simdi) < b1 ? (z ?? simdi) : b1;
            return d <= c ? 0 : (int)Math.Ceiling((d - c).TotalDays);
        }
        var cihazlar = Db.Makineler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).ToList();
        var sonuc = new List<EkipmanSatir>();
        foreach (var m in cihazlar)
        {
            // A set of day numbers, so overlapping assignments count each day only once.
            var atil = new HashSet<int>();
            foreach (var b in zimmetler.Where(x => x.MakineId == m.Id))
            {
                var bs = DateOnly.FromDateTime(b.Baslangic > b0 ? b.Baslangic : b0);
                // An end at or past the window is set one tick before b1, so it converts to bit
                // rather than the next day; open assignments run to now.
                var be = DateOnly.FromDateTime((b.Bitis ?? simdi) < b1 ? (b.Bitis ?? simdi) : b1.AddTicks(-1));
                for (var d = bs; d <= be; d = d.AddDays(1)) atil.Add(d.DayNumber);
            }
            // Capped at the calendar day count.
            var gun = Math.Min(atil.Count, takvim);
            // A return date counts inclusively (+1 day). A completed visit without a return counts
            // as one day; an open one runs to now. The sum is capped at the calendar day count
            // when the row is built.
            var bakim = bakimlar.Where(x => x.MakineId == m.Id).Sum(x => GunKaes(
                x.Tarih.ToDateTime(TimeOnly.MinValue),
                x.DonusTarihi is { } dt ? dt.AddDays(1).ToDateTime(TimeOnly.MinValue)
                    : (x.Tamamlandi ? x.Tarih.AddDays(1).ToDateTime(TimeOnly.MinValue) : (DateTime?)null)));
            // Only maintenance that starts within the range adds cost, although days from earlier
            // starts are still counted.
            var isc = bakimlar.Where(x => x.MakineId == m.Id && x.Tarih >= bas).Sum(x => x.MasrafKurus);
            var gid = giderler.Where(x => x.MakineId == m.Id).Sum(x => x.TutarKurus);
            // The usage rate is days*100/calendar days to one decimal; 12 of 30 days gives 40.0.
            // The last value counts assignments overlapping the window.
            sonuc.Add(new EkipmanSatir(m.Id, m.Ad, m.Durum.ToString(), takvim, gun,
                Math.Round((decimal)gun * 100 / takvim, 1), Math.Min(bakim, takvim), isc, gid,
                zimmetler.Count(x => x.MakineId == m.Id)));
        }
        // Least-used equipment comes first.
        return sonuc.OrderBy(x => x.KullanimOrani).ToList();
    }

    // ─── LOT / SERİ ────────────────────────────────────────
    /// <summary>Lotlu/seri numaralı giriş: stok hareketi + girişe bağlı lot kaydı.</summary>
    public string LotluGiris(int urunId, int? depoId, decimal miktar, long birimMaliyetKurus,
        string lotNo, DateOnly? sonKullanma, string seriNo = "", string aciklama = "")
    {
        O.Yaz("stok", "stok.yaz");
        lotNo = Temiz(lotNo, 60); seriNo = Temiz(seriNo, 80);
        if (lotNo == "" && seriNo == "") throw Hata("Lot ya da seri numarası yazın.");
        // A serial number stands for one unit, so the quantity must be exactly 1.
        if (seriNo != "" && miktar != 1) throw Hata("Seri numaralı girişte miktar 1 olmalı (her seri bir adet).");
        // LotBakiyeleri runs its own stok.gor check. A serial that still has a positive balance in
        // any depot for this product is rejected.
        if (seriNo != "" && LotBakiyeleri(urunId).Any(x => x.SeriNo == seriNo && x.Miktar > 0))
            throw Hata(seriNo + " seri numarası zaten stokta.");
        return Db.Islem(() =>
        {
            // StokServisi.Giris records the movement and returns its fiş number.
            var fis = new StokServisi(Db, O).Giris(urunId, depoId, miktar, null,
                birimMaliyetKurus, StokHareketTuru.SatinAlmaGiris, aciklama);
            // Saving here makes the new movement queryable, so its Id can be read for the lot
            // link.
            Db.SaveChanges();
            // The movement supplies the depot, quantity and time copied into the lot row, so
            // depoId may be null in the call.
            var h = Db.StokHareketleri.First(x => x.FisNo == fis);
            Db.StokLotlari.Add(new StokLot
            {
                StokHareketId = h.Id, UrunId = urunId, DepoId = h.DepoId,
                LotNo = lotNo, SeriNo = seriNo, SonKullanma = sonKullanma,
                Miktar = h.Miktar, Zaman = h.Zaman
            });
            Db.SaveChanges();
            return fis;
        });
    }

    /// <summary>Lotlu/seri numaralı çıkış: belirtilen lottan (ya da FEFO sırayla birden
    /// çok lottan) düşer. SKT geçmişse satış çıkışı engellenir.</summary>
    public List<string> LotluCikis(int urunId, int depoId, decimal miktar, StokHareketTuru tur,
        string? lotNo = null, string seriNo = "", string aciklama = "")
    {
        O.Yaz("stok", "stok.yaz");
        if (miktar <= 0) throw Hata("Miktar sıfırdan büyük olmalı.");
        // Only positive balances of this product in this depot are candidates.
        var bak = LotBakiyeleri(urunId).Where(x => x.DepoId == depoId && x.Miktar > 0).ToList();
        // A serial number takes precedence; the lot filter applies only when no serial is given.
        if (seriNo != "") bak = bak.Where(x => x.SeriNo == seriNo).ToList();
        else if (!string.IsNullOrWhiteSpace(lotNo)) bak = bak.Where(x => x.LotNo == lotNo.Trim()).ToList();
        // Earliest expiry first, lots without expiry last, then by lot number.
        bak = bak.OrderBy(x => x.SonKullanma ?? DateOnly.MaxValue).ThenBy(x => x.LotNo).ToList(); // FEFO
        if (bak.Sum(x => x.Miktar) < miktar)
            throw Hata($"Lot bakiyesi yetersiz: {bak.Sum(x => x.Miktar):0.##} var, {miktar:0.##} isteniyor.");
        // For a sales exit, any expired candidate blocks the whole exit, even if unexpired lots
        // would cover it. After the FEFO sort, the first entry has the earliest expiry, so the
        // message names an expired lot.
        if (bak.Any(x => x.KalanGun is < 0) && tur == StokHareketTuru.SatisCikis)
            throw Hata(bak.First().LotNo + " lotunun son kullanma tarihi geçmiş; satış çıkışı yapılamaz (fire olarak çıkın).");
        return Db.Islem(() =>
        {
            var sv = new StokServisi(Db, O);
            var kalan = miktar; var fisler = new List<string>();
            // Each lot is drained in order with one stock exit per lot. Needing 15 from A(10,
            // sooner expiry) and B(20) takes 10 from A and 5 from B and returns two fiş numbers.
            foreach (var x in bak)
            {
                if (kalan <= 0) break;
                var al = Math.Min(kalan, x.Miktar); kalan -= al;
                var fis = sv.Cikis(urunId, depoId, al, null, tur,
                    Temiz($"{aciklama} [lot {x.LotNo}{(x.SeriNo != "" ? " / seri " + x.SeriNo : "")}]".Trim(), 500));
                // Each exit is saved before its movement is looked up by fiş number, so the lot
                // row can link to its Id.
                Db.SaveChanges();
                var h = Db.StokHareketleri.First(z => z.FisNo == fis);
                // Exit rows carry a negative quantity, so summing a group's rows gives its net
                // balance.
                Db.StokLotlari.Add(new StokLot
                {
                    StokHareketId = h.Id, UrunId = urunId, DepoId = depoId, LotNo = x.LotNo,
                    SeriNo = x.SeriNo, SonKullanma = x.SonKullanma, Miktar = -al, Zaman = h.Zaman
                });
                fisler.Add(fis);
            }
            Db.SaveChanges();
            return fisler;
        });
    }

    /// <summary>Net lot bakiyeleri (girişler − çıkışlar; ters kayıtlı hareketler hariç).</summary>
    public List<LotBakiye> LotBakiyeleri(int? urunId = null)
    {
        O.Gor("stok", "stok.gor");
        var q = Db.StokLotlari.AsNoTracking();
        if (urunId is int u) q = q.Where(x => x.UrunId == u);
        // Movements with TersKayitId set, whose lot rows are left out of the balance.
        var ters = Db.StokHareketleri.AsNoTracking().Where(x => x.TersKayitId != null).Select(x => x.Id).ToHashSet();
        var urun = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var depo = Db.Depolar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Grouped in memory by product, depot, lot and serial. Expiry is the group's latest date,
        // and KalanGun is days from today to it, negative once past.
        return q.ToList().Where(x => !ters.Contains(x.StokHareketId))
            .GroupBy(x => (x.UrunId, x.DepoId, x.LotNo, x.SeriNo))
            .Select(g => new LotBakiye(g.Key.UrunId, urun.GetValueOrDefault(g.Key.UrunId, "?"), g.Key.DepoId,
                depo.GetValueOrDefault(g.Key.DepoId, "?"), g.Key.LotNo, g.Key.SeriNo,
                g.Max(x => x.SonKullanma), g.Sum(x => x.Miktar),
                g.Max(x => x.SonKullanma) is { } s ? s.DayNumber - Bugun.DayNumber : null))
            .Where(x => x.Miktar != 0)
            .OrderBy(x => x.SonKullanma ?? DateOnly.MaxValue).ThenBy(x => x.Urun).ToList();
    }

    /// <summary>SKT yaklaşan lotlar: <paramref name="gun"/> gün içinde (ya da
    /// geçmiş) ve hâlâ stoğu olanlar.</summary>
    public List<LotBakiye> SktYaklasan(int gun = 30) =>
        LotBakiyeleri().Where(x => x.Miktar > 0 && x.KalanGun is int k && k <= gun).ToList();

    /// <summary>TEK LOT/SERİ → kullanıldığı her yer: giriş/çıkış stok
    /// hareketleri (belge/iş emri/şantiye bağıyla), ters kayıt işaretiyle. Kalite
    /// şikâyeti ve ürün geri çağırma için izlenebilirlik raporu.</summary>
    public List<LotIzSatir> LotIzle(string no)
    {
        O.Gor("stok", "stok.gor");
        no = no.Trim();
        if (no == "") throw Hata("Lot ya da seri numarası yazın.");
        // The number is matched exactly against both the lot and the serial field.
        var lotlar = Db.StokLotlari.AsNoTracking().Where(x => x.LotNo == no || x.SeriNo == no).ToList();
        var hid = lotlar.Select(x => x.StokHareketId).ToList();
        // A lot row whose movement is not found is still listed, with empty fiş, type and links.
        var hareketler = Db.StokHareketleri.AsNoTracking().Where(x => hid.Contains(x.Id)).ToDictionary(x => x.Id);
        var urun = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var depo = Db.Depolar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Rows are in time order; links are joined with " · " after blanks are removed. Reversed
        // movements stay in the list, marked TERS KAYITLI, instead of being dropped as in
        // LotBakiyeleri.
        return lotlar.OrderBy(x => x.Zaman).Select(x =>
        {
            var h = hareketler.GetValueOrDefault(x.StokHareketId);
            return new LotIzSatir(x.Zaman, h?.FisNo ?? "", h == null ? "" : StokServisi.TurAd(h.Tur),
                urun.GetValueOrDefault(x.UrunId, "?"), depo.GetValueOrDefault(x.DepoId, "?"), x.Miktar,
                h == null ? "" : string.Join(" · ", new[]
                {
                    h.BelgeId != null ? $"belge #{h.BelgeId}" : "",
                    h.IsEmriId != null ? $"iş emri #{h.IsEmriId}" : "",
                    h.SantiyeId != null ? $"şantiye #{h.SantiyeId}" : "",
                    h.TersKayitId != null ? "TERS KAYITLI" : ""
                }.Where(y => y != "")));
        }).ToList();
    }
}
