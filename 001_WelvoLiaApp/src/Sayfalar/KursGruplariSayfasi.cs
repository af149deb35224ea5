/*
 * Lists course groups with their enrollment, lesson and payment totals, and opens side panels for
 * editing a group, enrolling a student, taking attendance, viewing attendance and collecting
 * installments. All data work goes through a KursServisi built from Db and O by the S property.
 * Lookup lists for staff, payers and cash/bank accounts are read straight from Db without
 * tracking. Control starts at the table's open event in Ac, whose buttons lead to Kayit,
 * YoklamaSec (then Yoklama), Formu and Ogrenci, and Ogrenci leads on to TaksitTahsil.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Servisler;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Cikti;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>Kurs grupları: grup/sınıfa ders takvimi kur, dersleri üret, öğrenci kaydet (satış belgesi + taksitler), yoklama al, devam raporu, taksit tahsilatı.</summary>
public sealed class KursGruplariSayfasi : Sayfa
{
    /// <summary>
    /// Main list whose rows are KursGrupOzet objects; Yenile refills it after each change.
    /// </summary>
    private readonly Tablo _t = new();

    public KursGruplariSayfasi() : base("Gruplar ve sınıflar", "Kurs grupları, ders takvimi, öğrenci kayıtları, yoklama ve devam. Ücret taksitlere bölünür ve ön muhasebeye satış belgesi olarak düşer.") { }

    /// <summary>
    /// Each read of S builds a new KursServisi over the same Db and O, so methods that make several
    /// calls keep one instance in a local.
    /// </summary>
    private KursServisi S => new(Db, O);
    /// <summary>
    /// Most editing buttons depend on this check; installment collection uses its own pair of
    /// permissions in Ogrenci.
    /// </summary>
    private bool KYaz => Yazabilir("egitim", "kurs.yaz");

    /// <summary>
    /// Index 0 is Monday: stored day numbers run 1 to 7 and map to GunAd[i - 1].
    /// </summary>
    private static readonly string[] GunAd = { "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz" };
    /// <summary>
    /// Turns a comma-separated day-number list into short names, keeping any entry that is not a
    /// number from 1 to 7 as written; for example "1,3,5" gives "Pzt Çar Cum" and "1,9" gives "Pzt
    /// 9".
    /// </summary>
    private static string Gunler(string s) => string.Join(" ", s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.TryParse(x, out var i) && i >= 1 && i <= 7 ? GunAd[i - 1] : x));

    protected override void Kur()
    {
        // The Öğrenci column is tinted once the group is full, so 12 enrolled against a capacity
        // of 12 is highlighted.
        _t.Kolon<KursGrupOzet>("Kod", x => x.Grup.Kod, genislik: .7)
          .Kolon<KursGrupOzet>("Grup", x => x.Grup.Ad, genislik: 1.8)
          .Kolon<KursGrupOzet>("Eğitmen", x => x.Grup.Egitmen, genislik: 1.0)
          .Kolon<KursGrupOzet>("Program", x => $"{Gunler(x.Grup.Gunler)} {x.Grup.DersSaati:HH\\:mm}", genislik: 1.2)
          .Kolon<KursGrupOzet>("Tarih", x => Tarih.Yaz(x.Grup.Baslangic) + " – " + Tarih.Yaz(x.Grup.Bitis), genislik: 1.4)
          .Kolon<KursGrupOzet>("Öğrenci", x => $"{x.Kayitli}/{x.Grup.Kapasite}", genislik: 1.0,
              renk: x => x.Kayitli >= x.Grup.Kapasite ? "#33FFC83D" : null)
          .Kolon<KursGrupOzet>("Ders", x => $"{x.YapilanDers}/{x.Ders}", genislik: 1.0)
          .Kolon<KursGrupOzet>("Tahakkuk", x => x.Tahakkuk, KolonTuru.Para)
          .Kolon<KursGrupOzet>("Tahsil", x => x.Tahsil, KolonTuru.Para);
        // The opened row is cast back to KursGrupOzet and only its group Id is passed on, so Ac
        // reloads the group itself.
        _t.Acildi += o => Ac(((KursGrupOzet)o).Grup.Id);
        // A new group defaults to running from today to three months later.
        if (KYaz) Eylem("+ Grup", () => Formu(new KursGrup { Baslangic = Bugun, Bitis = Bugun.AddMonths(3) }));
        Icerik(ListeDuzeni(_t));
    }
    public override void Yenile() => _t.Doldur(S.GrupOzetleri(true));
    public override void Yeni() { if (KYaz) Formu(new KursGrup { Baslangic = Bugun, Bitis = Bugun.AddMonths(3) }); }

    /// <summary>
    /// Shared by create (Id 0) and edit; only creation also generates the lesson schedule.
    /// </summary>
    private void Formu(KursGrup g)
    {
        // Staff are offered only when the personnel module is on, and departed staff are excluded;
        // with an empty list the picker is hidden and the existing PersonelId is kept when saving.
        var per = O.ModulAcik("personel")
            ? Db.Personeller.AsNoTracking().Where(x => x.Durum != PersonelDurumu.Ayrildi).OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList()
            : new List<Secenek>();
        var f = new Form()
            .Metin("ad", "Grup / sınıf adı", g.Ad, zorunlu: true).Metin("brans", "Branş / kurs", g.Brans).Metin("egitmen", "Eğitmen", g.Egitmen).Metin("derslik", "Derslik", g.Derslik)
            .Tarih("bas", "Başlangıç", g.Baslangic, true).Tarih("bit", "Bitiş", g.Bitis, true)
            .CokluSecim("gun", "Ders günleri", GunAd.Select((x, i) => new Secenek((i + 1).ToString(), x)), g.Gunler.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => (object)x.Trim()))
            .Saat("saat", "Ders saati", g.DersSaati, true).Sayi("sure", "Ders süresi (dk)", g.DersSureDk, true).Sayi("kap", "Kapasite", g.Kapasite, true)
            .Para("ucret", "Kişi başı ücret (KDV dahil)", g.UcretKurus).Sayi("kdv", "KDV %", g.KdvOran, true).Sayi("taksit", "Taksit sayısı", g.TaksitSayisi, true)
            .Sayi("devamsiz", "Devamsızlık uyarı sınırı (ders)", g.DevamsizlikSiniri == 0 ? null : g.DevamsizlikSiniri, ipucu: "Boş = uyarı yok")
            .Onay("aktif", "Kayda açık", g.Id == 0 || g.Aktif);
        if (per.Count > 0) f.Secim("per", "Eğitmen (personel kaydı)", per, g.PersonelId, false, true, "", true, false);
        FormPaneli(g.Id == 0 ? "Yeni grup" : g.Ad, f, () =>
        {
            var servis = S;
            // Empty fields fall back to defaults: 18:00, 60 minutes, capacity 12, KDV 10 and one
            // installment.
            var x = servis.GrupKaydet(new KursGrup
            {
                Id = g.Id, Ad = f.Metin("ad"), Brans = f.Metin("brans"), Egitmen = f.Metin("egitmen"), Derslik = f.Metin("derslik"),
                Baslangic = f.TarihZorunlu("bas"), Bitis = f.TarihZorunlu("bit"), Gunler = string.Join(",", f.CokluSecili("gun").Cast<string>()),
                DersSaati = f.Saat("saat") ?? new TimeOnly(18, 0), DersSureDk = f.Sayi("sure") ?? 60, Kapasite = f.Sayi("kap") ?? 12,
                UcretKurus = f.Para("ucret"), KdvOran = f.Sayi("kdv") ?? 10, TaksitSayisi = f.Sayi("taksit") ?? 1,
                DevamsizlikSiniri = f.Sayi("devamsiz") ?? 0, Aktif = f.Onay("aktif"),
                PersonelId = per.Count > 0 ? f.SeciliId("per") : g.PersonelId
            });
            // Uses the Id returned by GrupKaydet, because g.Id is still 0 for a new group;
            // existing groups get lessons through the "Dersleri oluştur" button in Ac.
            var uretilen = g.Id == 0 ? S.DersleriOlustur(x.Id) : 0;
            Bildirim.Goster(g.Id == 0 ? $"{x.Kod} açıldı · {uretilen} ders oluşturuldu." : "Grup kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Ac(int grupId)
    {
        var servis = S;
        // First throws if no group from Gruplar(true) has this Id.
        var g = servis.Gruplar(true).First(x => x.Id == grupId);
        var kayitlar = servis.Kayitlar(grupId);
        // Keyed by enrollment Id so each student button can look up its attendance; ToDictionary
        // throws on a duplicate KayitId.
        var devam = servis.Devam(grupId).ToDictionary(x => x.KayitId);
        // Trim strips separators left by empty fields at the ends: empty branch and instructor
        // with room "A" give " ·  · A", which becomes "A".
        var body = Ui.Dikey(Ui.Metin($"{g.Brans} · {g.Egitmen} · {g.Derslik}".Trim(' ', '·'), 13, "Metin", null, true),
            Ui.Metin($"{Gunler(g.Gunler)} {g.DersSaati:HH\\:mm} · {g.DersSureDk} dk · {Tarih.Yaz(g.Baslangic)} – {Tarih.Yaz(g.Bitis)}", 12.5, "Metin2", null, true),
            Ui.Metin($"Ücret {Para.Yaz(g.UcretKurus)} · {g.TaksitSayisi} taksit", 12.5, "Metin2", null, true), Ui.Bosluk(8),
            Ui.Metin($"ÖĞRENCİLER ({kayitlar.Count(x => x.Durum == KursKayitDurumu.Aktif)}/{g.Kapasite})", 11.5, "Metin3", FontWeights.SemiBold, true));
        foreach (var k in kayitlar)
        {
            var d = devam.GetValueOrDefault(k.Id);
            // The attendance suffix is shown only when a devam row exists with at least one
            // lesson, so a student with no lessons gets no percentage.
            var b = Ui.Dugme($"{k.OgrenciAd} · {KursServisi.DurumAd(k.Durum)}" + (d is null || d.Ders <= 0 ? "" : $" · devam %{d.DevamYuzde:0} ({d.Yok} yok)"), () => Ogrenci(k), "HayaletDugme");
            b.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(b);
        }
        var butonlar = new List<Button>();
        if (KYaz) butonlar.Add(Ui.Dugme("+ Öğrenci kaydı", () => Kayit(g), "BirincilDugme"));
        if (KYaz) butonlar.Add(Ui.Dugme("Yoklama", () => YoklamaSec(g)));
        if (KYaz) butonlar.Add(Ui.Dugme("Düzenle", () => Formu(g)));
        // Reports only the number of newly added lessons, then refreshes the list.
        if (KYaz) butonlar.Add(Ui.Dugme("Dersleri oluştur", () => { var n = S.DersleriOlustur(g.Id); Bildirim.Goster($"{n} yeni ders eklendi.", BildirimTuru.Olumlu); Yenile(); }));
        // Offered only for active groups and runs Tamamla only after the user confirms.
        if (KYaz && g.Aktif) butonlar.Add(Ui.Dugme("Grubu bitir", () => { if (Ui.Onayla("Grubu bitir", g.Ad + ": aktif öğrenciler 'Tamamladı' olur ve grup kayda kapanır.", "Bitir", false)) { S.Tamamla(g.Id); PanelKapat(); Yenile(); } }));
        butonlar.Add(Ui.Dugme("Devam raporu", () =>
        {
            var t = new Tablo().Kolon<DevamSatir>("Öğrenci", x => x.Ogrenci, genislik: 1.8).Kolon<DevamSatir>("Ders", x => x.Ders, KolonTuru.Sayi).Kolon<DevamSatir>("Var", x => x.Var, KolonTuru.Sayi)
                .Kolon<DevamSatir>("Yok", x => x.Yok, KolonTuru.Sayi).Kolon<DevamSatir>("İzinli", x => x.Izinli, KolonTuru.Sayi).Kolon<DevamSatir>("Geç", x => x.Gec, KolonTuru.Sayi)
                .Kolon<DevamSatir>("Devam %", x => x.DevamYuzde, KolonTuru.Sayi);
            // The width is set before PanelAc so the report panel opens wider.
            t.Doldur(S.Devam(g.Id)); PanelGenislik = 760; PanelAc("Devam · " + g.Ad, t.Grid);
        }));

        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        PanelAc(g.Kod + " · " + g.Ad, scroll, butonlar.ToArray());
    }

    private void Kayit(KursGrup g)
    {
        // Any active account can be chosen as payer.
        var ogr = Db.Cariler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad)).ToList();
        var f = new Form().Secim("cari", "Ödeyen (veli / öğrenci / kurum)", ogr, aranabilir: true)
            .Metin("ad", "Öğrenci adı", ipucu: "Boşsa ödeyenin adı").Metin("tel", "Öğrenci telefonu").Tarih("vade", "İlk taksit vadesi", Bugun, true)
            .Para("indirim", "İndirim").Sayi("taksit", "Taksit sayısı", g.TaksitSayisi).CokSatir("not", "Not");
        FormPaneli("Kayıt · " + g.Ad, f, () =>
        {
            // The payer selection is required. The installment count goes to Kaydol as entered,
            // which can be null when the field is cleared.
            var k = S.Kaydol(g.Id, f.SeciliId("cari")!.Value, f.Metin("ad"), f.Metin("tel"), f.TarihZorunlu("vade"), f.Para("indirim"), f.Sayi("taksit"), f.Metin("not"));
            // A non-null BelgeId means Kaydol created a sales document, and the message says so.
            Bildirim.Goster(k.No + " kaydedildi · " + Para.Yaz(k.UcretKurus) + (k.BelgeId is not null ? " · satış belgesi kesildi" : ""), BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Ogrenci(KursKayit k)
    {
        var servis = S;
        // The departure reason is appended only when it is not empty.
        var body = Ui.Dikey(Ui.Metin($"{k.No} · kayıt {Tarih.Yaz(k.KayitTarihi)} · {KursServisi.DurumAd(k.Durum)}" + (k.AyrilisNedeni != "" ? " — " + k.AyrilisNedeni : ""), 12.5, "Metin2", null, true),
            Ui.Metin("Ücret " + Para.Yaz(k.UcretKurus) + (k.IndirimKurus > 0 ? " (indirim " + Para.Yaz(k.IndirimKurus) + ")" : ""), 12.5, "Metin2", null, true), Ui.Bosluk(8),
            Ui.Metin("TAKSİTLER", 11.5, "Metin3", FontWeights.SemiBold, true));
        // Collection needs both the course-collection permission and the accounting write
        // permission.
        var muh = Yazabilir("egitim", "kurs.tahsilat") && Yazabilir("muhasebe", "muhasebe.yaz");
        foreach (var t in servis.Taksitler(k.Id))
        {
            // An installment counts as paid when HareketId is set; otherwise it is late if its due
            // date is before today, else pending. Late rows use the "Hata" style.
            body.Children.Add(Ui.Metin($"{t.Sira}. {Tarih.Yaz(t.Vade)} · {Para.Yaz(t.TutarKurus)} · " +
                (t.HareketId is not null ? "ödendi " + Tarih.Yaz(t.OdemeTarihi) : t.Vade < Bugun ? "GECİKTİ" : "bekliyor"),
                12.5, t.HareketId is null && t.Vade < Bugun ? "Hata" : "Metin"));
            // Only the installment Id is captured for the callback, and the button appears only
            // for unpaid installments.
            if (muh && t.HareketId is null) { var tid = t.Id; var bb = Ui.Dugme("Tahsil et", () => TaksitTahsil(tid), "HayaletDugme"); bb.HorizontalAlignment = HorizontalAlignment.Left; body.Children.Add(bb); }
        }
        var butonlar = new List<Button>();
        if (KYaz && k.Durum == KursKayitDurumu.Aktif)
            butonlar.Add(Ui.Dugme("Ayrıldı", () =>
            {
                // An empty or whitespace reason cancels the departure.
                var neden = Ui.Sor("Ayrılış", "Ayrılış nedeni:"); if (string.IsNullOrWhiteSpace(neden)) return;
                // Answering no keeps the unpaid installments; Ayril receives the choice as sil.
                bool sil = Ui.Onayla("Ödenmemiş taksitler", "Ödenmemiş taksitler silinsin mi? (Satış belgesi için iade / iptal ayrıca düzenlenir.)", "Sil", false);
                // Ayril returns the message text that is shown.
                Bildirim.Goster(S.Ayril(k.Id, Bugun, neden, sil), BildirimTuru.Olumlu); PanelKapat(); Yenile();
            }));
        if (Var("disa.aktar")) butonlar.Add(Ui.Dugme("Kayıt formu…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).KursKayitFormu(k.Id), "Kurs kaydı " + k.No)));
        // A participation certificate is not offered to students who dropped out (Ayrildi).
        if (Var("disa.aktar") && k.Durum != KursKayitDurumu.Ayrildi)
            butonlar.Add(Ui.Dugme("Katılım belgesi…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).KatilimBelgesi(k.Id), "Katılım belgesi " + k.OgrenciAd)));
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        PanelAc(k.OgrenciAd, scroll, butonlar.ToArray());
    }

    private void TaksitTahsil(int taksitId)
    {
        // Only active cash and bank accounts are listed, and the method defaults to "Nakit".
        var f = new Form().Secim("hesap", "Kasa / banka", Db.Hesaplar.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad)).ToList())
            .Tarih("tarih", "Tarih", Bugun, true).Secim("yontem", "Yöntem", new[] { new Secenek("Nakit", "Nakit"), new Secenek("Kart", "Kredi kartı"), new Secenek("Havale", "Havale / EFT") }, "Nakit", false, false);
        FormPaneli("Taksit tahsilatı", f, () =>
        {
            // The method is passed as the selected key, such as "Kart", not as its label.
            S.TaksitTahsil(taksitId, f.SeciliId("hesap")!.Value, f.TarihZorunlu("tarih"), f.SeciliMetin("yontem")!);
            Bildirim.Goster("Tahsilat kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, "Tahsil et");
    }

    private void YoklamaSec(KursGrup g)
    {
        // Offers only lessons that are not cancelled and fall on or before today, newest first and
        // at most 30, so dersler[0] is the most recent and is the default.
        var dersler = S.Dersler(g.Id).Where(x => !x.Iptal && x.Tarih <= Bugun).OrderByDescending(x => x.Tarih).Take(30).ToList();
        // Onayla is used here only as a message box.
        if (dersler.Count == 0) { Ui.Onayla("Yoklama", "Bugüne kadar yapılmış ders yok.", "Tamam", false); return; }
        var f = new Form().Secim("ders", "Ders", dersler.Select(x => new Secenek(x.Id, $"{Tarih.Yaz(x.Tarih)} {x.Saat:HH\\:mm}" + (x.YoklamaAlindi ? " · alındı" : ""))), dersler[0].Id, true, false);
        // The chosen lesson's Id is handed to Yoklama, which opens its own form.
        FormPaneli("Yoklama · ders seç", f, () => { Yoklama(f.SeciliId("ders")!.Value); return false; }, "Aç");
    }

    private void Yoklama(int dersId)
    {
        var servis = S;
        var liste = servis.YoklamaListesi(dersId);
        // Existing records are keyed by enrollment Id; students with no record default to "Var"
        // below.
        var mevcut = servis.Yoklama(dersId);
        if (liste.Count == 0) { Ui.Onayla("Yoklama", "Bu tarihte kayıtlı öğrenci yok.", "Tamam", false); return; }
        var durumlar = new[] { new Secenek(YoklamaDurumu.Var, "Var"), new Secenek(YoklamaDurumu.Yok, "Yok"), new Secenek(YoklamaDurumu.Izinli, "İzinli"), new Secenek(YoklamaDurumu.Gec, "Geç") };
        var f = new Form();
        // Field keys are "y" plus the enrollment Id, for example "y42" for enrollment 42, which
        // the save step reads back.
        foreach (var k in liste) f.Secim("y" + k.Id, k.OgrenciAd, durumlar, mevcut.TryGetValue(k.Id, out var d) ? d : YoklamaDurumu.Var, true, false);
        FormPaneli("Yoklama", f, () =>
        {
            // Writes one status for every listed student, including unchanged ones.
            S.YoklamaYaz(dersId, liste.ToDictionary(k => k.Id, k => f.Secili<YoklamaDurumu>("y" + k.Id)));
            Bildirim.Goster("Yoklama kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }
}
