/*
 * A WPF page that lists events in a table with a summary line and opens a detail panel for each
 * event. The panel shows the event's line items, totals, payment plan and preparation tasks, and
 * gives buttons that open forms for them. Every action goes through a new EtkinlikServisi built
 * from Db and O. After an action the page either reopens the panel with Ac(e) or reloads the list
 * with Yenile(). The "etkinlik.yaz" and "etkinlik.fiyat" permissions decide which buttons appear
 * and which checkboxes can be changed.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed class EtkinlikSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly TextBlock _ozet = Ui.Metin("", 12, "Metin3");
    /// <summary>
    /// Maps customer ids to customer names. Yenile rebuilds it before filling the table, because
    /// the Müşteri column and the panel header in Ac read it.
    /// </summary>
    private Dictionary<int, string> _c = new();
    /// <summary>
    /// Set by the "Geçmiş / iptal de" action and passed to Liste. Each click flips it and reloads
    /// the list.
    /// </summary>
    private bool _hepsi;

    public EtkinlikSayfasi() : base("Etkinlikler", "Teklif ve kesin etkinlikler, kalemler (satış / maliyet / tedarikçi), kâr marjı, kapora ve taksit planı, tahsilat, tedarikçi faturası, hazırlık listesi, yapıldı faturası.") { }

    /// <summary>
    /// Creates a new service on every access, so each lambda below that calls S works with its own
    /// instance.
    /// </summary>
    private EtkinlikServisi S => new(Db, O);
    private bool EYaz => Yazabilir("etkinlik", "etkinlik.yaz");
    private bool Fiyat => Yazabilir("etkinlik", "etkinlik.fiyat");

    protected override void Kur()
    {
        // The Müşteri column looks up _c when the table is filled, and shows an empty string for
        // an id that is not in the map.
        _t.Kolon<Etkinlik>("No", x => x.No, genislik: 0.7).Kolon<Etkinlik>("Tarih", x => x.Baslangic, KolonTuru.TarihSaat)
          .Kolon<Etkinlik>("Etkinlik", x => x.Ad, genislik: 1.4).Kolon<Etkinlik>("Müşteri", x => _c.GetValueOrDefault(x.CariId, ""), genislik: 1.3)
          .Kolon<Etkinlik>("Tür", x => x.Tur).Kolon<Etkinlik>("Mekân", x => x.Mekan)
          .Kolon<Etkinlik>("Kişi", x => x.KisiSayisi, KolonTuru.Sayi).Kolon<Etkinlik>("Durum", x => EtkinlikServisi.DurumAd(x.Durum), KolonTuru.Rozet);
        _t.Acildi += o => Ac((Etkinlik)o);
        // A new event defaults to "Düğün", 30 days from today, running from 19:00 to 23:00. Yeni
        // uses the same defaults.
        if (EYaz) Eylem("+ Etkinlik", () => Formu(new Etkinlik { Tur = "Düğün", Baslangic = O.Saat.Simdi.Date.AddDays(30).AddHours(19), Bitis = O.Saat.Simdi.Date.AddDays(30).AddHours(23) }), "BirincilDugme");
        Eylem("Geçmiş / iptal de", () => { _hepsi = !_hepsi; Yenile(); });
        if (EYaz) Eylem("Sözleşme şartları", () =>
        {
            // Loads the current contract text into a multi-line field. On save, the text is
            // written back through SozlesmeMetniYaz.
            var f = new Form().CokSatir("m", "Şartlar (iptal, kapora iadesi, sorumluluklar…)", S.SozlesmeMetni(), "");
            FormPaneli("Etkinlik sözleşmesi şartları", f, () => { S.SozlesmeMetniYaz(f.Metin("m")); Bildirim.Goster("Sözleşme şartları kaydedildi.", BildirimTuru.Olumlu); return true; }, "Kaydet",
                Ui.Metin("Bu metni firmanız yazar; her etkinlik sözleşmesinde “Şartlar” bölümüne basılır. Program hazır hukuki metin vermez — bir hukukçuya inceletmeniz önerilir.", 12, "Metin3"));
        });
        Icerik(ListeDuzeni(_t, _ozet));
    }

    public override void Yenile()
    {
        var svc = S;
        // Reloads the names before Doldur runs, so rows for newly added customers get a name.
        _c = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var liste = svc.Liste(_hepsi);
        var gec = svc.GecikenOdemeler();
        // The "30 gün" count has no lower bound, so a Kesin event whose start has already passed
        // is counted too. The overdue part is added only when GecikenOdemeler returns entries; it
        // sums their Item2 amounts.
        _ozet.Text = $"{liste.Count(x => x.Durum == EtkinlikDurumu.Teklif)} teklif · {liste.Count(x => x.Durum == EtkinlikDurumu.Kesin)} kesin · 30 gün içinde {liste.Count(x => x.Durum == EtkinlikDurumu.Kesin && x.Baslangic < O.Saat.Simdi.AddDays(30))}" + (gec.Count > 0 ? $" · {gec.Count} etkinlikte geciken ödeme {Para.Yaz(gec.Sum(x => x.Item2))}" : "");
        _t.Doldur(liste);
    }

    public override void Yeni() { if (EYaz) Formu(new Etkinlik { Tur = "Düğün", Baslangic = O.Saat.Simdi.Date.AddDays(30).AddHours(19), Bitis = O.Saat.Simdi.Date.AddDays(30).AddHours(23) }); }

    private void Formu(Etkinlik e)
    {
        // The customer field is required. It is left unselected when CariId is 0, which is the
        // case for a new event.
        var f = new Form().Secim("cari", "Müşteri", HizmetOrtak.Cariler(), e.CariId == 0 ? null : e.CariId, true, true, "", true).Metin("ad", "Etkinlik adı", e.Ad, true)
            .Secim("tur", "Tür", EtkinlikServisi.Turler.Select(x => new Secenek(x, x)), e.Tur, true, false).Tarih("bt", "Başlangıç tarihi", DateOnly.FromDateTime(e.Baslangic), true).Saat("bs", "Saat", TimeOnly.FromDateTime(e.Baslangic), true)
            .Tarih("st", "Bitiş tarihi", DateOnly.FromDateTime(e.Bitis), true).Saat("ss", "Saat", TimeOnly.FromDateTime(e.Bitis), true).Metin("mekan", "Mekân", e.Mekan)
            .Sayi("kisi", "Kişi sayısı", e.KisiSayisi).Sayi("kdv", "KDV %", e.KdvOran, true).CokSatir("not", "Not", e.Not);
        // The panel title is "Yeni etkinlik" when Id is 0, otherwise the event number. The save
        // passes that Id on to Kaydet.
        FormPaneli(e.Id == 0 ? "Yeni etkinlik" : e.No, f, () =>
        {
            // Each date is combined with its time field. An empty time falls back to 19:00 for the
            // start and 23:00 for the end. An empty KDV falls back to 20 and an empty person count
            // to 0.
            var y = S.Kaydet(new Etkinlik { Id = e.Id, CariId = f.SeciliId("cari")!.Value, Ad = f.Metin("ad"), Tur = f.SeciliMetin("tur")!, Baslangic = f.TarihZorunlu("bt").ToDateTime(f.Saat("bs") ?? new TimeOnly(19, 0)), Bitis = f.TarihZorunlu("st").ToDateTime(f.Saat("ss") ?? new TimeOnly(23, 0)), Mekan = f.Metin("mekan"), KisiSayisi = f.Sayi("kisi") ?? 0, KdvOran = f.Sayi("kdv") ?? 20, Not = f.Metin("not") });
            Bildirim.Goster(y.No + " kaydedildi. Kalem ve ödeme planı ekleyin.", BildirimTuru.Olumlu); return true;
        });
    }

    private void Ac(Etkinlik e)
    {
        var svc = S;
        // These totals are read for the summary line, as the default amount in the Tahsilat form
        // and as the total in the plan form title. They are fixed at the moment the panel opens.
        var h = svc.Hesap(e.Id);
        var kalemler = svc.Kalemler(e.Id);
        var g = Ui.Dikey(Ui.Metin($"{e.Ad} · {e.Tur} · {_c.GetValueOrDefault(e.CariId)}", 14, "Metin", FontWeights.SemiBold),
            Ui.Metin($"{e.Baslangic:dd.MM.yyyy HH\\:mm} – {e.Bitis:HH\\:mm}" + (e.Mekan != "" ? " · " + e.Mekan : "") + (e.KisiSayisi > 0 ? $" · {e.KisiSayisi} kişi" : "") + " · " + EtkinlikServisi.DurumAd(e.Durum), 12.5, "Metin2"));
        g.Children.Add(Ui.Metin("KALEMLER", 11, "Metin3", FontWeights.SemiBold));
        var tedarikciler = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        foreach (var k in kalemler)
        {
            // Prices show only when O.Var("etkinlik.fiyat") is true. This check does not use
            // Yazabilir. The "faturalandı" label wins over "sipariş verildi".
            var sir = Ui.Dikey(Ui.Metin(k.Ad + " · " + Miktar.Yaz(k.Miktar) + " " + k.Birim + (O.Var("etkinlik.fiyat") ? " · satış " + Para.Yaz(k.SatisKurus) + " · maliyet " + Para.Yaz(k.MaliyetKurus) : "") + (k.TedarikciCariId != null ? " · " + tedarikciler.GetValueOrDefault(k.TedarikciCariId.Value) : "") + (k.AlisBelgeId != null ? " · faturalandı" : (k.Siparis ? " · sipariş verildi" : "")), 12.5, "Metin2"));
            // Supplier actions appear only for confirmed events, on items that have a supplier and
            // no purchase invoice yet.
            if (EYaz && e.Durum == EtkinlikDurumu.Kesin && k.TedarikciCariId != null && k.AlisBelgeId == null)
            {
                // Copies the loop variable so that each button's lambda keeps its own item.
                var kk = k;
                if (!k.Siparis) sir.Children.Add(Ui.Dugme("Sipariş verildi", () => { S.SiparisVerildi(kk.Id); Ac(e); }));
                // The amount shown is Miktar × MaliyetKurus, rounded. For example, 2.5 × 12000
                // kuruş gives 30000 kuruş, before KDV.
                sir.Children.Add(Ui.Dugme("Tedarikçi faturası", () => { if (Ui.Onayla("Tedarikçi faturası", kk.Ad + ": " + Para.Yaz((long)Math.Round(kk.Miktar * kk.MaliyetKurus)) + " + KDV alış faturası girilsin mi?", "Gir")) { S.TedarikciFaturasi(kk.Id); Ac(e); } }));
            }
            // An item can be edited only while the event is a quote or confirmed, and only until a
            // purchase invoice is linked to it.
            if (Fiyat && e.Durum is EtkinlikDurumu.Teklif or EtkinlikDurumu.Kesin && k.AlisBelgeId == null) { var kk = k; sir.Children.Add(Ui.Dugme("Düzenle", () => KalemFormu(e, kk))); }
            g.Children.Add(sir);
        }
        g.Children.Add(Ui.Metin($"Satış {Para.Yaz(h.Satis)} + KDV {Para.Yaz(h.Kdv)} = {Para.Yaz(h.Genel)}" + (O.Var("etkinlik.fiyat") ? $" · maliyet {Para.Yaz(h.Maliyet)} · kâr {Para.Yaz(h.Kar)} (%{h.MarjYuzde})" : ""), 13, "Metin", FontWeights.SemiBold));
        g.Children.Add(Ui.Metin("ÖDEME PLANI", 11, "Metin3", FontWeights.SemiBold));
        // A row is marked overdue when its due date is before today and the amount paid is below
        // the amount due.
        foreach (var p in svc.Plan(e.Id)) g.Children.Add(Ui.Metin($"{Tarih.Yaz(p.Vade)} · {p.Aciklama} · {Para.Yaz(p.TutarKurus)} · ödenen {Para.Yaz(p.OdenenKurus)}" + (p.Vade < O.Saat.Bugun && p.OdenenKurus < p.TutarKurus ? " · GECİKTİ" : ""), 12.5, "Metin2"));
        g.Children.Add(Ui.Metin("Ödenen " + Para.Yaz(h.Odenen) + " · kalan " + Para.Yaz(h.Kalan), 12.5, "Metin"));
        g.Children.Add(Ui.Metin("HAZIRLIK", 11, "Metin3", FontWeights.SemiBold));
        foreach (var gr in svc.Gorevler(e.Id))
        {
            var cb = new CheckBox { Content = gr.Ad + (gr.SonTarih != null ? " · " + Tarih.Yaz(gr.SonTarih.Value) : "") + (gr.Sorumlu != "" ? " · " + gr.Sorumlu : ""), IsChecked = gr.Tamam, IsEnabled = EYaz && e.Durum is EtkinlikDurumu.Teklif or EtkinlikDurumu.Kesin };
            var gg = gr;
            // Each click saves the task's done state right away and does not redraw the panel.
            cb.Click += (_, _) => { S.GorevTamam(gg.Id, cb.IsChecked == true); };
            g.Children.Add(cb);
        }
        var d = new List<Button>();
        // Every editing action requires the event to be a quote or confirmed. Done or cancelled
        // events get only the export buttons.
        if (e.Durum is EtkinlikDurumu.Teklif or EtkinlikDurumu.Kesin)
        {
            if (Fiyat) { d.Add(Ui.Dugme("+ Kalem", () => KalemFormu(e, new EtkinlikKalem { EtkinlikId = e.Id, Miktar = 1, Birim = "adet" }))); d.Add(Ui.Dugme("Ödeme planı", () => PlanFormu(e, h))); }
            if (EYaz && e.Durum == EtkinlikDurumu.Teklif) d.Add(Ui.Dugme("Kesinleştir", () => { S.Kesinlestir(e.Id); PanelKapat(); Yenile(); }, "BirincilDugme"));
            // Payment entry also needs "muhasebe.yaz". The amount field starts at h.Kalan, the
            // balance computed when the panel was opened.
            if (EYaz && e.Durum == EtkinlikDurumu.Kesin && O.Var("muhasebe.yaz")) d.Add(Ui.Dugme("Tahsilat", () =>
            {
                var f = new Form().Para("tutar", "Tutar", h.Kalan, true).Secim("hesap", "Kasa / banka", HizmetOrtak.Hesaplar(), null, true)
                    .Metin("yontem", "Yöntem", "Nakit");
                FormPaneli("Tahsilat · " + e.No, f, () => { S.Tahsilat(e.Id, f.SeciliId("hesap")!.Value, f.Para("tutar"), f.Metin("yontem")); Bildirim.Goster("Tahsilat kaydedildi.", BildirimTuru.Olumlu); return true; });
            }));
            if (EYaz) d.Add(Ui.Dugme("+ Görev", () =>
            {
                var f = new Form().Metin("ad", "Görev", "", true).Tarih("t", "Son tarih").Metin("s", "Sorumlu");
                // After adding a task the panel is rebuilt with Ac(e), so the new task appears.
                // The callback returns false here.
                FormPaneli("Hazırlık görevi", f, () => { S.GorevEkle(e.Id, f.Metin("ad"), f.Tarih("t"), f.Metin("s")); Ac(e); return false; });
            }));
            // "Yapıldı" appears only for a confirmed event whose start time has been reached.
            if (EYaz && e.Durum == EtkinlikDurumu.Kesin && e.Baslangic <= O.Saat.Simdi) d.Add(Ui.Dugme("Yapıldı (faturala)", () => { S.Yapildi(e.Id); PanelKapat(); Yenile(); }, "BirincilDugme"));
            // Cancelling happens only when the user gives a reason that is not blank. An empty or
            // dismissed prompt does nothing.
            if (EYaz) { d.Add(Ui.Dugme("Düzenle", () => Formu(e))); d.Add(Ui.Dugme("İptal", () => { var n = Ui.Sor("Etkinlik iptali", "Neden:"); if (!string.IsNullOrWhiteSpace(n)) { S.Iptal(e.Id, n); PanelKapat(); Yenile(); } })); }
        }
        // The width is set before PanelAc opens the panel.
        PanelGenislik = 680;
        // The quote export is offered for any status. The contract export is offered only for
        // Kesin or Yapıldı events.
        if (Var("disa.aktar"))
            d.Add(Ui.Dugme("Teklif…", () => Sayfa.BelgeAktar(() => new SektorBelgeleri(Db, O).EtkinlikTeklifi(e.Id), "Etkinlik teklifi " + e.No, "pdf")));
        if (Var("disa.aktar") && e.Durum is EtkinlikDurumu.Kesin or EtkinlikDurumu.Yapildi)
            d.Add(Ui.Dugme("Sözleşme…", () => Sayfa.BelgeAktar(() => new SektorBelgeleri(Db, O).EtkinlikSozlesmesi(e.Id), "Etkinlik sözleşmesi " + e.No, "pdf")));
        var alt = e.No;
        var ana = new ScrollViewer { Content = g, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        PanelAc(alt, ana, d.ToArray());
    }

    private void KalemFormu(Etkinlik e, EtkinlikKalem k)
    {
        // Zero unit prices are passed as null, so the fields start empty instead of showing 0. The
        // supplier field is optional.
        var f = new Form().Metin("ad", "Kalem", k.Ad, true, "ör. Yemek menüsü, ses-ışık, süsleme")
            .Miktar("miktar", "Miktar", k.Miktar, true).Metin("birim", "Birim", k.Birim)
            .Para("satis", "Birim satış (KDV hariç)", k.SatisKurus != 0 ? k.SatisKurus : null)
            .Para("maliyet", "Birim maliyet (tedarikçi)", k.MaliyetKurus != 0 ? k.MaliyetKurus : null)
            .Secim("ted", "Tedarikçi", HizmetOrtak.Cariler(), k.TedarikciCariId, false, true, "", true);
        // After saving, the event panel is reopened with Ac(e), so the item list and totals are
        // recomputed.
        FormPaneli(k.Id == 0 ? "Yeni kalem" : k.Ad, f, () =>
        { S.KalemKaydet(new EtkinlikKalem { Id = k.Id, EtkinlikId = e.Id, Ad = f.Metin("ad"), Miktar = f.Miktar("miktar"), Birim = f.Metin("birim"), SatisKurus = f.Para("satis"), MaliyetKurus = f.Para("maliyet"), TedarikciCariId = f.SeciliId("ted") }); Ac(e); return false; });
    }

    private void PlanFormu(Etkinlik e, EtkinlikHesap h)
    {
        var plan = S.Plan(e.Id);
        var f = new Form();
        // The form always has six rows. Rows are prefilled from the existing plan in order. When
        // there is no first plan entry, the first description defaults to "Kapora".
        for (var i = 0; i < 6; i++) f.Tarih($"v{i}", $"{i + 1}. vade", i < plan.Count ? plan[i].Vade : null, false)
            .Para($"t{i}", $"{i + 1}. tutar", i < plan.Count ? plan[i].TutarKurus : null).Metin($"a{i}", $"{i + 1}. açıklama", i < plan.Count ? plan[i].Aciklama : (i == 0 ? "Kapora" : ""));
        FormPaneli("Ödeme planı · toplam " + Para.Yaz(h.Genel), f, () =>
        {
            var y = new List<(DateOnly, long, string)>();
            // A row is kept only if it has a due date and an amount above zero. For example, a row
            // dated but with an amount of 0 is left out, and so is an amount without a date.
            for (var i = 0; i < 6; i++) { var v = f.Tarih($"v{i}"); if (v != null && f.Para($"t{i}") > 0) y.Add((v.Value, f.Para($"t{i}"), f.Metin($"a{i}"))); }
            // Passes all the kept rows to PlanYaz, then reopens the panel so the plan and the paid
            // and balance lines show the new amounts.
            S.PlanYaz(e.Id, y); Ac(e); return false;
        });
    }
}
