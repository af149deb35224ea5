/*
 * Runs the appointment calendar page for one day at a time: a table of that day's appointments,
 * with day navigation and side panels for creating, editing, completing and reporting. The viewed
 * day in _gun drives the listing, new-appointment defaults, reminders and export, and Yenile
 * reloads resource names and appointments for it. Row double-click opens Ac, whose buttons change
 * the status through RandevuServisi and then close the panel and refresh via Islem. Completion
 * either closes the appointment directly or, with accounting rights, first collects product sales
 * and a payment account.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

/// <summary>Randevu takvimi — güzellik, spor, masaj, danışmanlık, atölye, araç bakım…</summary>
public sealed class RandevuSayfasi : Sayfa
{
    /// <summary>
    /// The day on display; navigation buttons, Yenile, new-appointment defaults, export and
    /// reminders all read it.
    /// </summary>
    private DateOnly _gun;
    /// <summary>
    /// Main list of the viewed day's appointments; its columns are defined once in Kur and its rows
    /// are replaced on every Yenile.
    /// </summary>
    private readonly Tablo _t = new();
    private readonly TextBlock _baslik = Ui.Metin("", 15, kalinlik: FontWeights.SemiBold);
    /// <summary>
    /// Resource id to name map, rebuilt in Yenile; ids not in it show as empty text in the Kaynak
    /// column and in the Ac header.
    /// </summary>
    private Dictionary<int, string> _kaynak = new();

    public RandevuSayfasi() : base("Randevular",
        "Günlük takvim: personel / oda / koltuk başına randevu. Çakışma, çalışma saati ve kapasite kendiliğinden denetlenir. Tamamlanınca satış belgesi kesilir ya da üyelikten seans düşer.") { }

    /// <summary>
    /// Each read builds a new service over Db and O, so methods copy it into a local servis to use
    /// one instance throughout.
    /// </summary>
    private RandevuServisi S => new(Db, O);
    /// <summary>
    /// Write permission for appointments; it gates the create, walk-in, edit, status and
    /// double-click-to-book actions.
    /// </summary>
    private bool RYaz => Yazabilir("randevu", "randevu.yaz");

    /// <summary>
    /// Builds the page once: table columns, toolbar actions, the day navigation bar and the header
    /// text block.
    /// </summary>
    protected override void Kur()
    {
        // The page always opens on today.
        _gun = Bugun;
        _t.Kolon<Randevu>("Saat", x => $"{x.Baslangic:HH\\:mm}–{x.Bitis:HH\\:mm}", genislik: 0.9)
            .Kolon<Randevu>("Kaynak", x => _kaynak.GetValueOrDefault(x.KaynakId, ""), genislik: 1)
            .Kolon<Randevu>("Müşteri", x => x.MusteriAd, genislik: 1.6)
            .Kolon<Randevu>("Telefon", x => x.Telefon, genislik: 1)
            .Kolon<Randevu>("Tutar", x => x.ToplamKurus, WelvoLia.App.Arayuz.KolonTuru.Para)
            .Kolon<Randevu>("Durum", x => RandevuServisi.DurumAd(x.Durum), WelvoLia.App.Arayuz.KolonTuru.Rozet, renk: x => HizmetOrtak.RandevuRenk(x.Durum))
            .Kolon<Randevu>("No", x => x.No, genislik: 0.8);
        // Double-clicking a row opens the detail panel for that appointment.
        _t.Acildi += o => Ac((Randevu)o);
        // A new appointment defaults to 10:00 on the viewed day.
        if (RYaz) Eylem("+ Randevu", () => Formu(new Randevu { Baslangic = _gun.ToDateTime(new TimeOnly(10, 0)) }), "BirincilDugme");
        if (RYaz) Eylem("Kapıdan gelen", HemenIslem);
        Eylem("Boş saatler", BosSaatler);
        Eylem("Hatırlatmalar", Hatirlatmalar);
        Eylem("Performans", Performans);
        Eylem("Personel primi", Prim);
        // The lambda reads _gun when the export runs, so it exports whichever day is on screen at
        // that moment.
        DisaAktarEylemleri(() => S.GunRaporu(_gun));
        // Each navigation button moves _gun and calls Yenile. The date prompt is parsed with the
        // HizmetOrtak.Tr culture, so if the input cannot be parsed the day stays as it is.
        var gezi = Ui.Yatay(
            Ui.Dugme("◀", () => { _gun = _gun.AddDays(-1); Yenile(); }, "HayaletDugme"),
            Ui.Dugme("Bugün", () => { _gun = Bugun; Yenile(); }, "HayaletDugme"),
            Ui.Dugme("▶", () => { _gun = _gun.AddDays(1); Yenile(); }, "HayaletDugme"),
            Ui.Dugme("Tarih…", () => { if (DateOnly.TryParse(Ui.Sor("Tarihe git", "gg.aa.yyyy:", Core.Ortak.Tarih.Yaz(_gun), false), HizmetOrtak.Tr, out var g)) { _gun = g; Yenile(); } }, "HayaletDugme"));
        // The header is appended after the buttons, so the date and count sit to the right of the
        // navigation.
        _baslik.Margin = new Thickness(12, 0, 0, 0); _baslik.VerticalAlignment = VerticalAlignment.Center;
        gezi.Children.Add(_baslik);
        Icerik(ListeDuzeni(_t, gezi));
    }

    public override void Yenile()
    {
        var servis = S;
        // Resource names are reloaded before the rows so the Kaynak column resolves against
        // current names.
        _kaynak = servis.Kaynaklar(true).ToDictionary(x => x.Id, x => x.Ad);
        var gun = servis.Gun(_gun);
        // The count leaves out cancelled and no-show appointments; for example, 5 appointments
        // with 1 Iptal and 1 Gelmedi give "3 randevu".
        _baslik.Text = $"{_gun.ToString("dd MMMM yyyy, dddd", HizmetOrtak.Tr)} · {gun.Count(x => x.Durum is not (RandevuDurumu.Iptal or RandevuDurumu.Gelmedi))} randevu";
        _t.Doldur(gun);
    }

    /// <summary>
    /// Same 10:00 default as the toolbar button, and it is ignored without write permission.
    /// </summary>
    public override void Yeni()
    {
        if (RYaz) Formu(new Randevu { Baslangic = _gun.ToDateTime(new TimeOnly(10, 0)) });
    }

    /// <summary>Duman senaryosu: gün sekmesi (gerçek açılışta tıklanamaz olan) menüden sürülür.</summary>
    public void DumanGun(DateOnly g) { _gun = g; Yenile(); }

    /// <summary>
    /// Shared create and edit form: Id 0 means a new appointment, otherwise the existing one is
    /// rescheduled or edited.
    /// </summary>
    private void Formu(Randevu r)
    {
        var servis = S;
        var hizmetler = servis.Hizmetler();
        var kaynaklar = servis.Kaynaklar(false);
        // Booking needs at least one service and one resource; kaynaklar[0] below depends on this
        // check.
        if (hizmetler.Count == 0 || kaynaklar.Count == 0)
        {
            Ui.Onayla("Önce tanım", "Randevu için en az bir hizmet ve bir kaynak (personel / oda) tanımlayın: Randevu › Hizmet ve kaynaklar.", "Tamam", false); return;
        }
        // For an existing appointment, its current service lines are preselected; a new one starts
        // with none.
        var kalemler = r.Id == 0 ? [] : servis.Kalemler(r.Id).Select(x => (object)x.HizmetId).ToList();
        // Memberships are offered only when the membership module is on and the user may view
        // them, and only active ones are listed.
        var uyelikler = O.ModulAcik("uyelik") && O.Var("uyelik.gor") ? new Core.Servisler.UyelikServisi(Db, O).Liste().Where(x => x.Durum == UyelikDurumu.Aktif).ToList() : [];
        // Customer names by id, used for membership labels and as the fallback customer name when
        // saving.
        var cad = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var f = new Form()
            .Secim("cari", "Kayıtlı müşteri", HizmetOrtak.Cariler(), r.CariId, aranabilir: true, bos: true, ipucu: "Boşsa aşağıdaki ad yazılır")
            .Metin("ad", "Müşteri adı", r.MusteriAd)
            .Metin("tel", "Telefon", r.Telefon)
            .Secim("kaynak", "Personel / oda", kaynaklar.Select(x => new Secenek(x.Id, x.Ad)), r.KaynakId == 0 ? kaynaklar[0].Id : r.KaynakId, true)
            .Tarih("tarih", "Tarih", DateOnly.FromDateTime(r.Baslangic))
            .Saat("saat", "Saat", TimeOnly.FromDateTime(r.Baslangic))
            .CokluSecim("hizmet", "Hizmetler", hizmetler.Select(x => new Secenek(x.Id, $"{x.Ad} · {x.SureDk} dk · {Core.Ortak.Para.Yaz(x.FiyatKurus)}")), kalemler)
            .Para("indirim", "İndirim", r.IndirimKurus == 0 ? null : r.IndirimKurus);
        // The membership field exists only when there are active memberships; the save step checks
        // the same count before reading it.
        if (uyelikler.Count > 0)
            f.Secim("uyelik", "Üyelikten kullan", uyelikler.Select(x => new Secenek(x.Id, $"{cad.GetValueOrDefault(x.CariId)} · {x.PaketAd} ({x.No})")),
                r.UyelikId, bos: true, ipucu: "Seçilirse fatura kesilmez, seans düşer");
        f.CokSatir("not", "Not", r.Not);
        // Repeat fields are offered only for new appointments, so an edit always saves a single
        // appointment.
        if (r.Id == 0)
            f.Sayi("tekrarGun", "Tekrarla: kaç günde bir", null, ipucu: "Boş = tek seferlik (ör. haftalık temizlik için 7)")
             .Sayi("tekrarAdet", "Tekrar sayısı", null, ipucu: "2–52");
        FormPaneli(r.Id == 0 ? "Yeni randevu" : r.No, f, () =>
        {
            var cariId = f.SeciliId("cari"); var ad = f.Metin("ad");
            // With no typed name but a selected customer, the customer's stored name is used.
            if (ad == "" && cariId is { } cid) ad = cad.GetValueOrDefault(cid, "");
            // A blank time falls back to 10:00.
            var tarih = f.TarihZorunlu("tarih"); var saat = f.Saat("saat") ?? new TimeOnly(10, 0);
            var baslangic = tarih.ToDateTime(saat);
            // When the membership field was not shown, the appointment keeps its previous UyelikId
            // instead of losing it.
            var veri = new Randevu
            {
                Id = r.Id, CariId = cariId, MusteriAd = ad, Telefon = f.Metin("tel"),
                KaynakId = f.SeciliId("kaynak").Value, Baslangic = baslangic,
                IndirimKurus = f.Para("indirim"), UyelikId = uyelikler.Count > 0 ? f.SeciliId("uyelik") : r.UyelikId,
                Not = f.Metin("not"),
            };
            var kalemIdler = f.CokluSecili("hizmet").Cast<int>().ToList();
            // A repeat interval on a new appointment creates a series instead of a single save;
            // the count defaults to 4 when left blank.
            if (r.Id == 0 && f.Sayi("tekrarGun") is { } arali)
            {
                var (dizi, atlanan) = servis.Tekrarla(veri, kalemIdler, arali, f.Sayi("tekrarAdet") ?? 4);
                // Skipped dates are listed as dd.MM in the notice, e.g. "3 randevu açıldı · 1
                // tarih atlandı: 14.03".
                Arayuz.Bildirim.Goster($"{dizi.Count} randevu açıldı" + (atlanan.Count > 0 ? $" · {atlanan.Count} tarih atlandı: {string.Join(", ", atlanan.Select(x => x.Item1.ToString("dd.MM")))}" : ""), BildirimTuru.Olumlu);
                // The view moves to the day of the first created appointment in the series.
                _gun = DateOnly.FromDateTime(dizi[0].Baslangic);
                return true;
            }
            // Kaydet returns the stored record, whose end time and No are shown in the notice.
            var kayit = servis.Kaydet(veri, kalemIdler);
            Arayuz.Bildirim.Goster($"{kayit.No} · {kayit.Baslangic:HH\\:mm}–{kayit.Bitis:HH\\:mm} kaydedildi.", BildirimTuru.Olumlu);
            // Moves the view to the saved date, so moving an appointment to another day follows it
            // there.
            _gun = DateOnly.FromDateTime(kayit.Baslangic);
            return true;
        });
    }

    /// <summary>
    /// Detail panel: time, resource, customer, service lines, amounts, status and customer history,
    /// plus the actions that fit the current status.
    /// </summary>
    private void Ac(Randevu r)
    {
        var servis = S;
        var icerik = Ui.Dikey(
            Ui.Metin($"{r.Baslangic:dd.MM.yyyy HH\\:mm}–{r.Bitis:HH\\:mm} · {_kaynak.GetValueOrDefault(r.KaynakId)}"),
            Ui.Metin((r.MusteriAd + " " + r.Telefon).Trim()),
            Ui.Bosluk(6),
            Ui.Metin(string.Join("\n", servis.Kalemler(r.Id).Select(x => $"• {x.Ad} · {x.SureDk} dk · {Core.Ortak.Para.Yaz(x.FiyatKurus)}")), 12.5, "Metin2"),
            Ui.Metin("Tutar: " + Core.Ortak.Para.Yaz(r.ToplamKurus) + (r.IndirimKurus > 0 ? " (indirim " + Core.Ortak.Para.Yaz(r.IndirimKurus) + ")" : "") + (r.UyelikId != null ? " · üyelikten" : ""), kalinlik: FontWeights.SemiBold),
            Ui.Metin("Durum: " + RandevuServisi.DurumAd(r.Durum) + (r.IptalNedeni != "" ? " — " + r.IptalNedeni : ""), 12.5, "Metin2"),
            Ui.Metin(r.Not, 12, "Metin3"));
        // History is looked up only when there is a customer id or a phone number to match on.
        if (r.CariId != null || r.Telefon != "")
        {
            var (gecmis, harcanan, gelmedi) = servis.MusteriGecmisi(r.CariId, r.Telefon);
            icerik.Children.Add(Ui.Bosluk(8));
            icerik.Children.Add(Ui.Metin($"Müşteri: {gecmis.Count} randevu · {Core.Ortak.Para.Yaz(harcanan)} harcama" + (gelmedi > 0 ? $" · {gelmedi} kez gelmedi" : ""), 12, "Metin3"));
        }
        var d = new List<Button>();
        // Status actions appear only for Planlandi or Geldi appointments, and only with write
        // permission.
        if (RYaz && r.Durum is RandevuDurumu.Planlandi or RandevuDurumu.Geldi)
        {
            if (r.Durum == RandevuDurumu.Planlandi) d.Add(Ui.Dugme("Geldi", () => Islem(() => servis.Geldi(r.Id), "Geldi işaretlendi.")));
            d.Add(Ui.Dugme("Tamamla", () => Tamamla(r), "BirincilDugme"));
            d.Add(Ui.Dugme("Taşı / düzenle", () => Formu(r)));
            // No-show can be marked only for a planned appointment whose start time has already
            // passed.
            if (r.Durum == RandevuDurumu.Planlandi && r.Baslangic <= O.Saat.Simdi) d.Add(Ui.Dugme("Gelmedi", () => Islem(() => servis.Gelmedi(r.Id), "Gelmedi işaretlendi.")));
            // Cancelling needs a non-blank reason; an empty or dismissed prompt does nothing.
            d.Add(Ui.Dugme("İptal", () => { var n = Ui.Sor("Randevu iptali", "İptal nedeni:", "", false); if (!string.IsNullOrWhiteSpace(n)) Islem(() => servis.Iptal(r.Id, n), "İptal edildi."); }));
        }
        if (Var("disa.aktar")) d.Add(Ui.Dugme("Randevu fişi…", () => BelgeAktar(() => new Core.Cikti.SektorBelgeleri(Db, O).RandevuFisi(r.Id), "Randevu " + r.No)));
        if (Var("disa.aktar")) d.Add(Ui.Dugme("Hizmet tutanağı…", () => BelgeAktar(() => new Core.Cikti.SektorBelgeleri(Db, O).HizmetTutanagi(r.Id), "Hizmet tutanağı " + r.No)));
        PanelAc(r.No, icerik, d.ToArray());
    }

    /// <summary>
    /// Runs the action, then reports, closes the panel and refreshes; if the action throws, none of
    /// the later steps run.
    /// </summary>
    private void Islem(Action a, string mesaj) { a(); Arayuz.Bildirim.Goster(mesaj, BildirimTuru.Olumlu); PanelKapat(); Yenile(); }

    private void Tamamla(Randevu r)
    {
        // Without accounting write rights the appointment is closed with no form, so no products
        // or payment are recorded.
        var muhasebe = Yazabilir("muhasebe", "muhasebe.yaz");
        // Product lines also need the stock module and stock view permission on top of accounting
        // rights.
        var stok = muhasebe && O.ModulAcik("stok") && O.Var("stok.gor");
        if (!muhasebe) { Islem(() => S.Tamamla(r.Id), "Randevu tamamlandı."); return; }
        var urunler = stok
            ? [.. Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad + " · " + x.Birim))]
            : new List<Secenek>();
        var f = new Form().SaltOkunur("Hizmet tutarı", r.UyelikId != null ? "Üyelikten (seans düşer)" : Core.Ortak.Para.Yaz(r.ToplamKurus));
        // Three optional product rows are added only when there are active products; otherwise the
        // bound is 0 and no rows appear.
        for (var i = 1; i <= (urunler.Count > 0 ? 3 : 0); i++)
            f.Secim("u" + i, "Satılan ürün " + i, urunler, aranabilir: true, bos: true, ipucu: "").Miktar("m" + i, "Miktar").Para("f" + i, "Birim fiyat (KDV dahil; boş = kart fiyatı)");
        f.Secim("hesap", "Tahsil edilen kasa / banka", HizmetOrtak.Hesaplar(), bos: true, ipucu: "Boşsa yalnız satış belgesi kesilir (veresiye)")
            .Secim("yontem", "Yöntem", [new("Nakit", "Nakit"), new("Kart", "Kredi kartı"), new("Havale", "Havale / EFT")], "Nakit");
        FormPaneli("Tamamla · " + r.No, f, () =>
        {
            var girdiler = new List<RandevuUrunGirdi>();
            // Only rows with a chosen product are sent; a blank quantity counts as 1 and a blank
            // price stays null, which the field label describes as using the card price.
            for (var i = 1; i <= (urunler.Count > 0 ? 3 : 0); i++)
                if (f.SeciliId("u" + i) is { } u)
                    girdiler.Add(new(u, f.MiktarBos("m" + i) ?? 1, f.ParaBos("f" + i)));
            // A blank account is passed as null; the hint describes this as issuing the sales
            // document only, on credit.
            var sonuc = S.Tamamla(r.Id, f.SeciliId("hesap"), f.SeciliMetin("yontem"), girdiler);
            // The notice reports the document total only when a sales document id was returned.
            Arayuz.Bildirim.Goster(sonuc.BelgeId != null
                ? "Tamamlandı, satış belgesi kesildi (" + Core.Ortak.Para.Yaz(sonuc.ToplamKurus) + ")."
                : "Tamamlandı.", BildirimTuru.Olumlu);
            return true;
        }, "Tamamla");
    }

    /// <summary>
    /// Reminder texts for planned appointments, with copy and WhatsApp buttons for each.
    /// </summary>
    private void Hatirlatmalar()
    {
        // Past or current days are replaced by tomorrow: viewing today or earlier gives Bugun + 1,
        // while viewing a later day keeps that day.
        var g = _gun <= Bugun ? Bugun.AddDays(1) : _gun;
        var liste = new StackPanel();
        var hat = S.Hatirlatmalar(g);
        liste.Children.Add(Ui.Metin($"{Core.Ortak.Tarih.Yaz(g)} için {hat.Count} planlı randevu. Mesajı kopyalayıp kendi telefonunuzdan gönderin; program mesaj göndermez.", 11.5, "Metin3"));
        foreach (var h in hat)
        {
            liste.Children.Add(Ui.Bosluk(8));
            liste.Children.Add(Ui.Metin($"{h.Randevu.Baslangic:HH\\:mm} · {h.Randevu.MusteriAd} · {h.Randevu.Telefon}", kalinlik: FontWeights.SemiBold));
            liste.Children.Add(Ui.Metin(h.Mesaj, 12, "Metin2"));
            var satir = Ui.Yatay(Ui.Dugme("Kopyala", () => { Clipboard.SetText(h.Mesaj); Arayuz.Bildirim.Goster("Mesaj kopyalandı.", BildirimTuru.Olumlu); }, "HayaletDugme"));
            // The link is handed to the shell; any failure to open it becomes a warning notice.
            if (h.WhatsApp != null) satir.Children.Add(Ui.Dugme("WhatsApp'ta aç", () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(h.WhatsApp!) { UseShellExecute = true }); } catch { Arayuz.Bildirim.Goster("Bağlantı açılamadı.", BildirimTuru.Uyari); } }, "HayaletDugme"));
            liste.Children.Add(satir);
        }
        PanelAc("Randevu hatırlatmaları", new ScrollViewer { Content = liste, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }
    /// <summary>
    /// Per-resource bonus figures for the current month.
    /// </summary>
    private void Prim()
    {
        // The range runs from the first of the current month to today, e.g. on 17 March it covers
        // 1–17 March.
        var ay = new DateOnly(Bugun.Year, Bugun.Month, 1);
        var t = new Tablo()
            .Kolon<PrimSatir>("Personel", x => x.Kaynak, genislik: 1.6)
            .Kolon<PrimSatir>("Randevu", x => x.Randevu, WelvoLia.App.Arayuz.KolonTuru.Sayi)
            .Kolon<PrimSatir>("Hizmet", x => x.HizmetCiro, WelvoLia.App.Arayuz.KolonTuru.Para)
            .Kolon<PrimSatir>("Ürün", x => x.UrunCiro, WelvoLia.App.Arayuz.KolonTuru.Para)
            .Kolon<PrimSatir>("Prim", x => x.Prim, WelvoLia.App.Arayuz.KolonTuru.Para);
        t.Doldur(S.PrimRaporu(ay, Bugun));
        PanelGenislik = 760;
        PanelAc("Personel primi · bu ay", Ui.Dikey(
            Ui.Metin("Tamamlanan randevuların KDV dahil tutarı × kaynak kartındaki prim yüzdesi. Bilgi amaçlıdır; bordroya kendiliğinden yazılmaz.", 11.5, "Metin3"),
            Ui.Bosluk(6), t.Grid));
    }
    /// <summary>
    /// Walk-in: records and completes a service right away from one form.
    /// </summary>
    private void HemenIslem()
    {
        var servis = S;
        var hizmetler = servis.Hizmetler(); var kaynaklar = servis.Kaynaklar(false);
        var plakalar = servis.Araclar();
        if (hizmetler.Count == 0 || kaynaklar.Count == 0) { Ui.Onayla("Önce tanım", "En az bir hizmet ve bir kaynak tanımlayın.", "Tamam", false); return; }
        var f = new Form();
        // The plate field appears only when vehicles are registered; the save step reads it only
        // in that case and sends null otherwise.
        if (plakalar.Count > 0) f.Secim("arac", "Plaka", plakalar.Select(x => new Secenek(x.Id, $"{x.Plaka} {x.Marka} {x.Model}".Trim())), aranabilir: true, bos: true, ipucu: "Kayıtlı araç; boşsa müşteri / ad");
        // Without accounting write rights the account list is empty, so nothing can be chosen as
        // the collecting account.
        f.Secim("cari", "Kayıtlı müşteri", HizmetOrtak.Cariler(), aranabilir: true, bos: true, ipucu: "")
            .Metin("ad", "Müşteri adı").Secim("kaynak", "Personel / hat", kaynaklar.Select(x => new Secenek(x.Id, x.Ad)), kaynaklar[0].Id, true)
            .CokluSecim("hizmet", "Hizmetler", hizmetler.Select(x => new Secenek(x.Id, x.Ad + " · " + Core.Ortak.Para.Yaz(x.FiyatKurus))))
            .Secim("hesap", "Tahsil edilen kasa / banka", Yazabilir("muhasebe", "muhasebe.yaz") ? HizmetOrtak.Hesaplar() : [], bos: true, ipucu: "Boşsa veresiye");
        FormPaneli("Kapıdan gelen · şimdi", f, () =>
        {
            // The payment method is always sent as "Nakit"; the form has no method field.
            var yeni = S.HemenIslem(new Randevu { AracId = plakalar.Count > 0 ? f.SeciliId("arac") : null, CariId = f.SeciliId("cari"), MusteriAd = f.Metin("ad"), KaynakId = f.SeciliId("kaynak").Value },
                f.CokluSecili("hizmet").Cast<int>().ToList(), f.SeciliId("hesap"), "Nakit");
            Arayuz.Bildirim.Goster(yeni.No + " tamamlandı · " + Core.Ortak.Para.Yaz(yeni.ToplamKurus), BildirimTuru.Olumlu);
            return true;
        }, "Tamamla");
    }
    /// <summary>
    /// Free-slot search for a date and duration, optionally narrowed to one resource.
    /// </summary>
    private void BosSaatler()
    {
        var servis = S;
        var f = new Form().Tarih("tarih", "Tarih", _gun).Sayi("sure", "Süre (dk)", 30, true).Secim("kaynak", "Personel / oda", servis.Kaynaklar(false).Select(x => new Secenek(x.Id, x.Ad)), bos: true, ipucu: "Boş = hepsi");
        FormPaneli("Boş saat ara", f, () =>
        {
            // Duration defaults to 30 minutes, and an unselected resource is passed as null, which
            // the hint describes as all resources.
            var bos = servis.BosSaatler(f.TarihZorunlu("tarih"), f.Sayi("sure") ?? 30, f.SeciliId("kaynak"));
            var t = new Tablo().Kolon<BosSaat>("Kaynak", x => x.Kaynak).Kolon<BosSaat>("Başlangıç", x => $"{x.Baslangic:HH\\:mm}").Kolon<BosSaat>("Bitiş", x => $"{x.Bitis:HH\\:mm}");
            t.Doldur(bos);
            // Double-clicking a slot opens the booking form prefilled with that resource and start
            // time, only with write permission.
            t.Acildi += o => { var b = (BosSaat)o; if (RYaz) Formu(new Randevu { KaynakId = b.KaynakId, Baslangic = b.Baslangic }); };
            PanelAc($"Boş saatler · {bos.Count}", Ui.Dikey(Ui.Metin("Çift tıklayınca o saate randevu açılır.", 11.5, "Metin3"), Ui.Bosluk(6), t.Grid));
            // Unlike the save callbacks, which return true, this one returns false; the results
            // are shown through PanelAc rather than by saving anything.
            return false;
        }, "Ara");
    }
    /// <summary>
    /// Month-to-date per-resource counts, revenue and occupancy, over the same range as the bonus
    /// report.
    /// </summary>
    private void Performans()
    {
        var ay = new DateOnly(Bugun.Year, Bugun.Month, 1);
        var t = new Tablo()
            .Kolon<KaynakPerformans>("Kaynak", x => x.Kaynak, genislik: 1.6)
            .Kolon<KaynakPerformans>("Tamamlanan", x => x.Tamamlanan, WelvoLia.App.Arayuz.KolonTuru.Sayi)
            .Kolon<KaynakPerformans>("Gelmedi", x => x.Gelmedi, WelvoLia.App.Arayuz.KolonTuru.Sayi)
            .Kolon<KaynakPerformans>("İptal", x => x.Iptal, WelvoLia.App.Arayuz.KolonTuru.Sayi)
            .Kolon<KaynakPerformans>("Ciro", x => x.Ciro, WelvoLia.App.Arayuz.KolonTuru.Para)
            .Kolon<KaynakPerformans>("Doluluk %", x => x.DolulukYuzde, WelvoLia.App.Arayuz.KolonTuru.Sayi);
        t.Doldur(S.Performans(ay, Bugun));
        PanelGenislik = 760;
        PanelAc($"Bu ay ({Core.Ortak.Tarih.Yaz(ay)} – {Core.Ortak.Tarih.Yaz(Bugun)})", Ui.Dikey(
            Ui.Metin("Doluluk = tamamlanan randevu dakikası ÷ çalışma dakikası × kapasite.", 11.5, "Metin3"),
            Ui.Bosluk(6), t.Grid));
    }
}
