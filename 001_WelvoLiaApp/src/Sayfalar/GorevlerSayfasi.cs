/*
 * Lists tasks, per-person workload and work handovers, and opens forms and detail panels to
 * create, edit, progress and hand over tasks, all through GorevServisi. Kur wires the view
 * selector and search box to Yenile. Yenile picks one of three tables from the selected view and
 * fills the user-name map that later panels reuse. Double-clicking a row opens GorevAc or DevirAc,
 * whose buttons call the service and then close the panel and refresh. BagliGorev lets another
 * record open a new task form linked to it.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>Görevler, kontrol listeleri ve iş / vardiya devri.</summary>
public sealed class GorevlerSayfasi : Sayfa
{
    /// <summary>
    /// The order of these entries is relied on by index: Filtre maps 0, 1, 2 and 4 to filter flags,
    /// and Yenile treats 5 (handovers) and 6 (workload) as separate tables.
    /// </summary>
    readonly ComboBox _gor = new() { Width = 240, ItemsSource = new[] { "Bana atananlar", "Oluşturduklarım", "Gecikenler", "Tüm açık görevler", "Kapananlar dahil hepsi", "İş devirleri", "Kişi yükü" }, SelectedIndex = 0 };
    readonly TextBox _ara = new() { Width = 220 };
    readonly ContentControl _ic = new();
    /// <summary>
    /// User Id to full name, reloaded on every Yenile and read by the table columns and by GorevAc
    /// and DevirAc; names of unknown Ids show as an empty string.
    /// </summary>
    Dictionary<int, string> _kul = new();
    /// <summary>
    /// Each access builds a new GorevServisi, so methods that call the service several times keep
    /// one instance in a local variable.
    /// </summary>
    GorevServisi G => new(Db, O);

    public GorevlerSayfasi() : base("Görevler", "Atanan işler, kontrol listeleri, son tarihler ve vardiya / iş devri. Yalnız sizin ve sizin oluşturduğunuz görevler görünür.") { }

    protected override void Kur()
    {
        // Any change of view or each keystroke in the search box rebuilds the whole content
        // through Ui.Guvenli.
        _gor.SelectionChanged += (_, _) => Ui.Guvenli(Yenile);
        _ara.TextChanged += (_, _) => Ui.Guvenli(Yenile);
        Ui.AutomationAdi(_gor, "Görünüm");
        Ui.AutomationAdi(_ara, "Görevlerde ara");
        Eylem("+ Görev", () => GorevFormu(new Gorev()), "BirincilDugme", "Yeni görev (Ctrl+N)");
        Eylem("İş / vardiya devri…", DevirFormu, "", "Açık işlerinizi notla birlikte başka birine bırakın");
        // The export action evaluates Filtre() at the time of export, so it follows the current
        // view and search text.
        DisaAktarEylemleri(() => G.Rapor(Filtre()));
        Icerik(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Ui.Dikey(new WrapPanel { Children = { _gor, Ui.Bosluk(), Ui.Metin("Ara:", 12, "Metin3"), _ara } }, Ui.Bosluk(), _ic) });
    }

    public override void Yeni() => GorevFormu(new Gorev());

    /// <summary>
    /// Index 3 ("Tüm açık görevler") has no case of its own and falls to the default with every
    /// flag false, filtering only by search text; indexes 5 and 6 also reach the default but Yenile
    /// does not call Filtre for them.
    /// </summary>
    GorevFiltre Filtre() => _gor.SelectedIndex switch
    {
        0 => new(true, false, false, false, null, null, _ara.Text),
        1 => new(false, true, false, false, null, null, _ara.Text),
        2 => new(false, false, true, false, null, null, _ara.Text),
        4 => new(false, false, false, true, null, null, _ara.Text),
        _ => new(false, false, false, false, null, null, _ara.Text),
    };

    public override void Yenile()
    {
        // Names are read without change tracking, so this map is a snapshot taken at refresh time.
        _kul = Db.Kullanicilar.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        var g = G;
        var simdi = O.Saat.Simdi;
        var panel = new StackPanel();
        if (_gor.SelectedIndex == 5)
        {
            var d = new Tablo().Kolon<IsDevri>("No", x => x.No)
                .Kolon<IsDevri>("Zaman", x => x.Zaman, KolonTuru.TarihSaat)
                .Kolon<IsDevri>("Vardiya", x => x.Vardiya)
                .Kolon<IsDevri>("Teslim eden", x => _kul.GetValueOrDefault(x.TeslimEdenId, ""))
                .Kolon<IsDevri>("Teslim alan", x => _kul.GetValueOrDefault(x.TeslimAlanId, ""))
                .Kolon<IsDevri>("Durum", x => x.Onaylandi ? "Onaylandı" : "ONAY BEKLİYOR", KolonTuru.Rozet, renk: x => x.Onaylandi ? null : "#33FFC83D");
            // Handover rows still awaiting approval get a translucent yellow badge through the
            // ARGB colour in the Durum column.
            d.Doldur(g.Devirler(false));
            d.Acildi += o => DevirAc((IsDevri)o);
            panel.Children.Add(d.Grid);
        }
        else if (_gor.SelectedIndex == 6)
        {
            var t = new Tablo().Kolon<GorevOzetSatir>("Kişi", x => x.Kullanici, genislik: 1.6)
                .Kolon<GorevOzetSatir>("Açık", x => x.Acik, KolonTuru.Sayi)
                .Kolon<GorevOzetSatir>("Geciken", x => x.Geciken, KolonTuru.Sayi, renk: x => x.Geciken > 0 ? "#33EF5F57" : null)
                .Kolon<GorevOzetSatir>("Bugün biten", x => x.BugunBiten, KolonTuru.Sayi)
                .Kolon<GorevOzetSatir>("Son 30 gün tamamlanan", x => x.Tamamlanan30Gun, KolonTuru.Sayi);
            t.Doldur(g.Ozet());
            panel.Children.Add(t.Grid);
        }
        else
        {
            // Banner counts only handovers whose receiver is the current user; it appears above
            // the task table in every task view, not in the handover or workload views.
            var benim = g.Devirler(true).Where(x => x.TeslimAlanId == O.Kullanici!.Id).ToList();
            if (benim.Count > 0) panel.Children.Add(Ui.Uyari($"Onayınızı bekleyen {benim.Count} iş devri var — \"İş devirleri\" görünümünden açın.", "bilgi"));
            // Rows whose Son is before the moment read at the start of Yenile and whose status is
            // neither Tamamlandi nor Iptal get a red tint in the Son column; Acil and Yuksek
            // priorities tint the badge red and orange.
            var t = new Tablo().Kolon<Gorev>("No", x => x.No)
                .Kolon<Gorev>("Öncelik", x => GorevServisi.OncelikAd(x.Oncelik), KolonTuru.Rozet, 0.7, x => x.Oncelik == GorevOnceligi.Acil ? "#33EF5F57" : x.Oncelik == GorevOnceligi.Yuksek ? "#33FF861A" : null)
                .Kolon<Gorev>("Başlık", x => x.Baslik, genislik: 2.4)
                .Kolon<Gorev>("Durum", x => GorevServisi.DurumAd(x.Durum), KolonTuru.Rozet, 1, x => x.Durum == GorevDurumu.Bekliyor ? "#33FFC83D" : x.Durum == GorevDurumu.Tamamlandi ? "#223FBF7F" : null)
                .Kolon<Gorev>("Atanan", x => x.AtananId is int a ? _kul.GetValueOrDefault(a, "") : "—")
                .Kolon<Gorev>("Son", x => x.Son, KolonTuru.TarihSaat, renk: x => x.Son < simdi && x.Durum is not GorevDurumu.Tamamlandi and not GorevDurumu.Iptal ? "#33EF5F57" : null)
                .Kolon<Gorev>("Tekrar", x => x.Tekrar == GorevTekrar.Yok ? "" : GorevServisi.TekrarAd(x.Tekrar));
            t.Doldur(g.Listele(Filtre()));
            t.Acildi += o => GorevAc(((Gorev)o).Id);
            panel.Children.Add(t.Grid);
        }
        _ic.Content = panel;
    }

    /// <summary>
    /// Only active users, sorted by name, are offered as assignees and handover receivers.
    /// </summary>
    List<Secenek> Kisiler() => Db.Kullanicilar.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList();

    void GorevFormu(Gorev g0, string baglantiTur = "", int? baglantiId = null)
    {
        // True only for an unsaved task, in which case the checklist starts empty instead of
        // loading existing steps.
        var adimVarMi = g0.Id == 0;
        var f = new Form()
            .Metin("baslik", "Başlık", g0.Baslik, true, "", true)
            .CokSatir("aciklama", "Açıklama", g0.Aciklama, "")
            .Secim("atanan", "Atanan", Kisiler(), g0.Id == 0 ? O.Kullanici!.Id : g0.AtananId, false, true, "", false, false)
            .Secim("oncelik", "Öncelik", Sayfa.EnumSec<GorevOnceligi>(GorevServisi.OncelikAd), g0.Oncelik, true, false, "", false, false)
            .Tarih("son", "Son tarih", g0.Son is { } s0 ? DateOnly.FromDateTime(s0) : null)
            .Saat("saat", "Saat", g0.Son is { } s1 ? TimeOnly.FromDateTime(s1) : new TimeOnly(17, 0))
            .Secim("tekrar", "Tekrar", Sayfa.EnumSec<GorevTekrar>(GorevServisi.TekrarAd), g0.Tekrar, true, false, "", false, false)
            .CokSatir("adimlar", "Kontrol listesi (her satır bir adım)", adimVarMi ? "" : string.Join("\n", G.Adimlar(g0.Id).Select(x => x.Metin)));
        // The save callback rebuilds a Gorev from the form fields rather than changing g0, keeping
        // the link fields of an existing task and taking the method arguments only for a new one.
        FormPaneli(g0.Id == 0 ? "Yeni görev" : g0.No, f, () =>
        {
            var servis = G;
            var g = new Gorev
            {
                Id = g0.Id,
                Baslik = f.Metin("baslik"),
                Aciklama = f.Metin("aciklama"),
                AtananId = f.SeciliId("atanan"),
                Oncelik = f.Secili<GorevOnceligi>("oncelik"),
                Son = f.Tarih("son") is { } t ? t.ToDateTime(f.Saat("saat") ?? new TimeOnly(17, 0)) : null,
                Tekrar = f.Secili<GorevTekrar>("tekrar"),
                BaglantiTur = g0.Id == 0 ? baglantiTur : g0.BaglantiTur,
                BaglantiId = g0.Id == 0 ? baglantiId : g0.BaglantiId,
            };
            // Checklist text becomes one step per line with blank lines dropped and spaces
            // trimmed, e.g. "Kablo\n\n Test " gives two steps, "Kablo" and "Test". With no date
            // chosen Son is null; a date with no time gets 17:00.
            var sinif = servis.Kaydet(g, f.Metin("adimlar").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            Bildirim.Goster(sinif.No + " kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
        // Draft handling applies only to new tasks, not to editing an existing one.
        if (g0.Id == 0) TaslakKullan(f, "gorev");
    }

    void GorevAc(int id)
    {
        var g = G;
        var gr = g.Getir(id);
        // Completed or cancelled tasks get read-only checklist boxes and a single "Yeniden aç"
        // button in place of the progress buttons.
        var kapali = gr.Durum is GorevDurumu.Tamamlandi or GorevDurumu.Iptal;
        var gover = new StackPanel();
        gover.Children.Add(Ui.Metin($"{GorevServisi.DurumAd(gr.Durum)} · {GorevServisi.OncelikAd(gr.Oncelik)} · atanan {(gr.AtananId is int ai ? _kul.GetValueOrDefault(ai, "") : "—")} · oluşturan {_kul.GetValueOrDefault(gr.OlusturanId, "")}"
            + (gr.Son is { } s ? $" · son {s:dd.MM.yyyy HH:mm}" : "") + (gr.Tekrar != GorevTekrar.Yok ? " · " + GorevServisi.TekrarAd(gr.Tekrar) : ""),
            13d, "Metin", System.Windows.FontWeights.SemiBold));
        if (gr.Durum == GorevDurumu.Bekliyor) gover.Children.Add(Ui.Uyari("Bekleme nedeni: " + gr.BeklemeNedeni, "uyari"));
        if (gr.Aciklama != "") gover.Children.Add(Ui.Metin(gr.Aciklama, 12.5, "Metin2"));
        if (gr.BaglantiTur != "") gover.Children.Add(Ui.Metin($"Bağlı kayıt: {gr.BaglantiTur} #{gr.BaglantiId}", 11.5, "Metin3"));
        var adimlar = g.Adimlar(id);
        if (adimlar.Count > 0)
        {
            gover.Children.Add(Ui.Bosluk(8));
            gover.Children.Add(Ui.Stil($"Kontrol listesi ({adimlar.Count(x => x.Bitti)}/{adimlar.Count})", "BolumBaslik"));
            foreach (var ad in adimlar)
            {
                var adCk = new CheckBox { Content = ad.Metin, IsChecked = ad.Bitti, IsEnabled = !kapali, Margin = new System.Windows.Thickness(0, 3, 0, 3) };
                var aid = ad.Id;
                // Each click writes the step state to the service at once; aid is copied per loop
                // pass so every handler keeps its own step Id.
                adCk.Click += (_, _) => Ui.Guvenli(() => g.AdimIsaretle(aid, adCk.IsChecked == true));
                gover.Children.Add(adCk);
            }
        }
        gover.Children.Add(Ui.Bosluk(8));
        gover.Children.Add(Ui.Stil("Yorumlar ve geçmiş", "BolumBaslik"));
        foreach (var y in g.Yorumlar(id))
            gover.Children.Add(Ui.Metin($"{y.Zaman:dd.MM HH:mm} · {_kul.GetValueOrDefault(y.KullaniciId, "")}: {y.Metin}", 12d, "Metin2"));
        var dugmeler = new List<Button>();
        if (!kapali)
        {
            if (gr.Durum != GorevDurumu.Yapiliyor) dugmeler.Add(Ui.Dugme("Başladım", () => DurumDegistir(GorevDurumu.Yapiliyor)));
            dugmeler.Add(Ui.Dugme("Tamamlandı", () =>
            {
                // Steps are read again at click time, because checkbox clicks in this panel may
                // have changed them since the panel was built.
                var acik = g.Adimlar(id).Count(x => !x.Bitti);
                if (acik == 0) { DurumDegistir(GorevDurumu.Tamamlandi, Ui.Sor("Tamamlandı", "Not (isteğe bağlı):") ?? ""); return; }
                if (!Ui.Onayla("Bitmemiş adımlar", $"{acik} adım bitmedi. Hepsini kapatıp görevi tamamlayayım mı? (Yalnız oluşturan ya da yönetici yapabilir.)", "Kapat ve tamamla")) return;
                // With unfinished steps the user must confirm and give a reason, and the status
                // change is sent with zorla set to true.
                DurumDegistir(GorevDurumu.Tamamlandi, Ui.Sor("Neden", "Bitmemiş adımlar neden kapatılıyor?") ?? "", zorla: true);
            }, "BirincilDugme"));
            // Cancelling the prompt leaves the status unchanged; an empty answer still sets
            // Bekliyor with an empty reason.
            dugmeler.Add(Ui.Dugme("Bekliyor…", () => { var n = Ui.Sor("Bekliyor", "Ne bekleniyor? (malzeme, onay, müşteri …)"); if (n != null) DurumDegistir(GorevDurumu.Bekliyor, n); }));
            dugmeler.Add(Ui.Dugme("Düzenle", () => GorevFormu(gr)));
            dugmeler.Add(Ui.Dugme("İptal", () => { if (Ui.Onayla("Görevi iptal et", gr.Baslik, "İptal et", true)) DurumDegistir(GorevDurumu.Iptal, Ui.Sor("İptal", "Neden? (isteğe bağlı)") ?? ""); }));
        }
        else dugmeler.Add(Ui.Dugme("Yeniden aç", () => DurumDegistir(GorevDurumu.Acik, Ui.Sor("Yeniden aç", "Neden?") ?? "")));
        // After adding a comment the panel is rebuilt by calling GorevAc again, so the new comment
        // shows in the history.
        dugmeler.Add(Ui.Dugme("Yorum ekle", () => { var y = Ui.Sor("Yorum", "Yorum:"); if (!string.IsNullOrWhiteSpace(y)) { g.Yorum(id, y); GorevAc(id); } }));
        PanelGenislik = 720;
        PanelAc($"{gr.No} · {gr.Baslik}", gover, dugmeler.ToArray());

        void DurumDegistir(GorevDurumu yeni, string not = "", bool zorla = false)
        {
            // The service may return a follow-up task, presumably for repeating tasks; its number
            // and date are added to the message, and then the panel closes and the list is
            // refreshed.
            var sonraki = g.DurumDegistir(id, yeni, not, zorla);
            var mesaj = $"{gr.No}: {GorevServisi.DurumAd(yeni)}" + (sonraki != null ? $" · sonraki örnek {sonraki.No} ({sonraki.Son:dd.MM.yyyy})" : "");
            Bildirim.Goster(mesaj, BildirimTuru.Olumlu);
            PanelKapat(); Yenile();
        }
    }

    void DevirFormu()
    {
        // DevirHazirla supplies the open tasks offered for handover; every one starts checked, so
        // unticking is how a task is kept back.
        var o = G.DevirHazirla();
        var f = new Form()
            .Secim("alan", "Teslim alan", Kisiler().Where(x => (int)x.Deger != O.Kullanici!.Id).ToList(), null, true, true, "", true, false)
            .Metin("vardiya", "Vardiya / dönem", "", false, "Gece, Sabah, Hafta sonu …", false)
            .CokSatir("not", "Devir notu (dikkat edilecekler, yarım kalanlar)", "", "");
        var secim = new List<(int id, CheckBox cb)>();
        var ic = new StackPanel();
        ic.Children.Add(Ui.Stil($"Açık görevleriniz ({o.AcikGorevler.Count}) — devredilecekleri işaretleyin", "BolumBaslik"));
        foreach (var g in o.AcikGorevler)
        {
            var cb = new CheckBox { Content = $"{g.No} [{GorevServisi.OncelikAd(g.Oncelik)}] {g.Baslik}" + (g.Son is { } s ? $" · son {s:dd.MM HH:mm}" : ""), IsChecked = true, Margin = new System.Windows.Thickness(0, 3, 0, 3) };
            secim.Add((g.Id, cb)); ic.Children.Add(cb);
        }
        if (o.AcikGorevler.Count == 0) ic.Children.Add(Ui.Metin("Size atanmış açık görev yok; yalnız not devredebilirsiniz.", 12, "Metin3"));
        ic.Children.Add(Ui.Metin("Devir anındaki açık işlerinizin dökümü kayda değişmeden yazılır. Teslim alan okuyup onaylar.", 11.5, "Metin3"));
        FormPaneli("İş / vardiya devri", f, () =>
        {
            // Only the Ids of ticked tasks are passed; with none ticked the handover still records
            // the shift and note.
            var sip = G.DevirYap(f.SeciliId("alan")!.Value, f.Metin("vardiya"), f.Metin("not"), secim.Where(x => x.cb.IsChecked == true).Select(x => x.id));
            Bildirim.Goster(sip.No + ": devir kaydedildi; teslim alanın onayı bekleniyor.", BildirimTuru.Olumlu);
            return true;
        }, "Devret", null, ic);
    }

    void DevirAc(IsDevri d)
    {
        var ic = Ui.Dikey(
            Ui.Metin($"{d.Zaman:dd.MM.yyyy HH:mm} · {_kul.GetValueOrDefault(d.TeslimEdenId, "")} → {_kul.GetValueOrDefault(d.TeslimAlanId, "")}" + (d.Vardiya != "" ? " · " + d.Vardiya : ""), 13d, "Metin", System.Windows.FontWeights.SemiBold),
            Ui.Bosluk(6), Ui.Stil("Not", "BolumBaslik"), Ui.Metin(d.Not == "" ? "—" : d.Not, 12.5, "Metin2"),
            Ui.Bosluk(6), Ui.Stil("Devir anındaki açık işler", "BolumBaslik"), Ui.Metin(d.Ozet, 12, "Metin2"),
            Ui.Bosluk(6), Ui.Metin(d.Onaylandi ? $"Onaylandı {d.OnayZamani:dd.MM.yyyy HH:mm}" + (d.OnayNotu != "" ? " — " + d.OnayNotu : "") : "Teslim alanın onayı bekleniyor.", 12, d.Onaylandi ? "Metin2" : "Metin"));
        var dug = new List<Button>();
        // The approve button appears only for an unapproved handover and only when the current
        // user is the receiver or O.Var returns true for "kullanici.yonet".
        if (!d.Onaylandi && (d.TeslimAlanId == O.Kullanici!.Id || O.Var("kullanici.yonet")))
            dug.Add(Ui.Dugme("Okudum, devraldım", () => { G.DevirOnayla(d.Id, Ui.Sor("Onay", "Not (isteğe bağlı):") ?? ""); Bildirim.Goster("Devir onaylandı.", BildirimTuru.Olumlu); PanelKapat(); Yenile(); }, "BirincilDugme"));
        PanelGenislik = 720;
        PanelAc(d.No, ic, dug.ToArray());
    }

    /// <summary>Başka bir kayıttan görev açar: görevler sayfasına geçer ve o kayda bağlı yeni görev formunu gösterir.</summary>
    public static void BagliGorev(string tur, int id, string baslik)
    {
        // Navigation happens first; the form opens only if the page that becomes active is a
        // GorevlerSayfasi, otherwise the call does nothing more.
        AnaPencere.Git("gorevler");
        if (AnaPencere.Mevcut?.AktifSayfa is GorevlerSayfasi s) s.GorevFormu(new Gorev { Baslik = baslik }, tur, id);
    }
}
