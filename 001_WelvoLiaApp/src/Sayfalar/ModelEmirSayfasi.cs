/*
 * A WPF page for model-based manufacturing orders: it lists the orders, opens one order in a side
 * panel with its colour/size cells, subcontract (fason) lines, material need and the actions
 * allowed for its status, and edits model cards with their per-unit material lists. Each action
 * gathers input through a Form and passes it to ModelUretimServisi, which the S property creates
 * fresh from Db and O on every access. After the page's own edits it calls Yenile, which reloads
 * the model-name map and the order list. Every create or edit control is shown only when MYaz
 * holds.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using Ko = WelvoLia.Core.Ortak;
using M = WelvoLia.Core.Servisler.ModelUretimServisi;
using Mv = WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed class ModelEmirSayfasi : Sayfa
{
    private const int MalzemeSatir = 6; // formda malzeme alanı sabitlenmiş

    /// <summary>
    /// When true, closed orders are also requested from Emirler; the "Kapananlar da" action flips
    /// it and reloads.
    /// </summary>
    private bool _hepsi;
    private readonly Tablo _t = new();
    private readonly TextBlock _ozet = Ui.Metin("", 12, "Metin3");
    /// <summary>
    /// Maps a model id to "Kod Ad" for the Model column; Yenile rebuilds it, and an id missing from
    /// it shows as an empty cell.
    /// </summary>
    private Dictionary<int, string> _m = [];

    public ModelEmirSayfasi() : base("İmalat emirleri", "Model kartı ve adet başı malzeme listesi, renk × beden imalat emri, kesim (malzeme stoktan), fason gönderim / dönüş (fason faturası, fire), bitmiş ürün stoğa maliyetiyle.") { }

    /// <summary>
    /// Each use builds a new service instance, so methods that make several calls keep one in a
    /// local variable.
    /// </summary>
    private M S => new(Db, O);
    private bool MYaz => Yazabilir("model", "model.yaz");

    protected override void Kur()
    {
        // A Termin cell is tinted when the date is before today and the status is at most
        // Uretimde, which relies on the enum order placing the open statuses first.
        _t.Kolon<Mv.ModelEmir>("No", x => x.No, genislik: .7).Kolon<Mv.ModelEmir>("Model", x => _m.GetValueOrDefault(x.ModelId, ""), genislik: 1.6)
            .Kolon<Mv.ModelEmir>("Tarih", x => x.Tarih, KolonTuru.Tarih).Kolon<Mv.ModelEmir>("Termin", x => x.Termin, KolonTuru.Tarih, renk: x => x.Termin is { } d && d < O.Saat.Bugun && x.Durum <= Mv.ModelEmirDurumu.Uretimde ? "#33EF5F57" : null)
            .Kolon<Mv.ModelEmir>("Durum", x => M.DurumAd(x.Durum), KolonTuru.Rozet);
        _t.Acildi += o => Ac((Mv.ModelEmir)o);

        if (MYaz) Eylem("+ İmalat emri", EmirFormu, "BirincilDugme");
        Eylem("Modeller", Modeller);
        Eylem("Kapananlar da", () => { _hepsi = !_hepsi; Yenile(); });

        Icerik(ListeDuzeni(_t, _ozet));
    }

    public override void Yenile()
    {
        var s = S;
        // Rebuilt before the table is filled so the Model column resolves names for models added
        // since the last load.
        _m = Db.UretimModelleri.AsNoTracking().ToDictionary(x => x.Id, x => x.Kod + " " + x.Ad);
        var liste = s.Emirler(_hepsi);
        // The overdue part is appended only when its count is above zero, e.g. 3 planned, 2 in
        // production and 1 late give "3 planlı · 2 üretimde · 1 termini geçti".
        _ozet.Text = $"{liste.Count(x => x.Durum == Mv.ModelEmirDurumu.Planlandi)} planlı · {liste.Count(x => x.Durum == Mv.ModelEmirDurumu.Uretimde)} üretimde" +
                    (liste.Count(x => x.Termin is { } d && d < O.Saat.Bugun && x.Durum <= Mv.ModelEmirDurumu.Uretimde) is var g && g > 0 ? $" · {g} termini geçti" : "");
        _t.Doldur(liste);
    }

    public override void Yeni() { if (MYaz) EmirFormu(); }

    private void EmirFormu()
    {
        var modeller = S.Modeller();
        // The form cannot be built without a model to preselect, so the user is told to define one
        // first and nothing opens.
        if (modeller.Count == 0) { Ui.Onayla("Model yok", "Önce model tanımlayın: Modeller.", "Tamam", false); return; }
        var f = new Form().Secim("model", "Model", modeller.Select(x => new Secenek(x.Id, x.Kod + " " + x.Ad)), modeller[0].Id)
            .Secim("cari", "Müşteri (siparişse)", HizmetOrtak.Cariler(), null, false, true, "", true)
            .Tarih("termin", "Termin", null, false)
            .CokSatir("adet", "Renk / beden / adet", "", "Her satıra: Renk; Beden; Adet  (ör. Beyaz; M; 40) " + "ya da asorti: Renk; S:1 M:2 L:2 XL:1; Seri" + "  (ör. 10 seri)")
            .CokSatir("not", "Not");
        FormPaneli("Yeni imalat emri", f, () =>
        {
            var hucreler = new List<EmirHucre>();
            // Blank lines are dropped and each line is trimmed; one line can yield several cells,
            // since SatirCoz also accepts the assortment form listing sizes and a series count.
            foreach (var satir in f.Metin("adet").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                hucreler.AddRange(M.SatirCoz(satir));
            // The model selection is non-null because the form preselects the first model, and the
            // notice shows the number of the newly opened order.
            Bildirim.Goster(S.EmirAc(f.SeciliId("model")!.Value, hucreler, f.SeciliId("cari"), f.Tarih("termin"), f.Metin("not")).No + " açıldı.");
            return true;
        });
    }

    private void Ac(Mv.ModelEmir e)
    {
        var s = S;
        var o = s.Ozet(e.Id);
        var hucreler = s.Hucreler(e.Id);
        var fasonlar = s.Fasonlar(e.Id);
        // Customer names are loaded once and serve both the header line and the fason rows.
        var cariler = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);

        var icerik = Ui.Dikey(
            Ui.Metin($"{o.Model} · {M.DurumAd(e.Durum)}" + (e.CariId is { } c ? " · " + cariler.GetValueOrDefault(c) : "") + (e.Termin is { } d ? " · termin " + Ko.Tarih.Yaz(d) : ""), 14, "Metin", FontWeights.SemiBold),
            Ui.Metin($"Planlanan {o.Planlanan} · kesilen {o.Kesilen} · biten {o.Biten} · fire {o.Fire}" +
                (o.FasondaAcik > 0 ? $" · fasonda {o.FasondaAcik}" : ""), 12.5, "Metin2"));
        // Cost figures appear only when O.Var("model.maliyet") holds; the target is omitted when
        // it is zero.
        if (O.Var("model.maliyet"))
            icerik.Children.Add(Ui.Metin("Maliyet " + Ko.Para.Yaz(o.Maliyet) + (o.AdetMaliyet is { } am ? " · adet " + Ko.Para.Yaz(am) : "") +
                (o.Hedef > 0 ? " · hedef " + Ko.Para.Yaz(o.Hedef) : ""), 13, "Metin", FontWeights.SemiBold));

        icerik.Children.Add(Ui.Metin("RENK × BEDEN", 11, "Metin3", FontWeights.SemiBold));
        foreach (var h in hucreler)
            icerik.Children.Add(Ui.Metin($"{h.Renk} {h.Beden}: plan {h.Planlanan} · kesim {h.Kesilen} · biten {h.Biten}" +
                (h.Fire > 0 ? $" · fire {h.Fire}" : "") + (h.UrunId is null ? " · (ürün kartı yok)" : ""), 12.5, "Metin2"));

        if (fasonlar.Count > 0)
        {
            icerik.Children.Add(Ui.Metin("FASON", 11, "Metin3", FontWeights.SemiBold));
            foreach (var f in fasonlar)
            {
                var satir = Ui.Dikey(Ui.Metin($"{f.Asama} · {cariler.GetValueOrDefault(f.FasoncuCariId)} · gönderilen {f.Gonderilen} · " + $"dönen {f.Donen}" + (f.Fire > 0 ? $" · fire {f.Fire}" : "") + " · " + Ko.Para.Yaz(f.BirimFiyatKurus) + "/adet", 12.5, "Metin2"));
                // A return is possible only while returned plus scrap is below the quantity sent.
                if (MYaz && f.Donen + f.Fire < f.Gonderilen)
                {
                    // A local copy is captured so each button's closure works on its own fason
                    // line.
                    var ff = f;
                    satir.Children.Add(Ui.Dugme("Dönüş", () =>
                    {
                        // The returned quantity defaults to what is still outstanding, e.g. 100
                        // sent, 60 returned and 5 scrapped gives 35.
                        var fm = new Form().Sayi("donen", "Dönen", ff.Gonderilen - ff.Donen - ff.Fire, true)
                            .Sayi("fire", "Fire", 0).Tarih("t", "Tarih", O.Saat.Bugun);
                        FormPaneli("Fason dönüşü · " + ff.Asama, fm, () =>
                        {
                            S.FasonDonus(ff.Id, fm.Sayi("donen") ?? 0, fm.Sayi("fire") ?? 0, fm.TarihZorunlu("t"));
                            Bildirim.Goster("Dönüş kaydedildi.");
                            return true;
                        });
                    }));
                }
                icerik.Children.Add(satir);
            }
        }
        // Material need is shown only while the order is still Planlandi, before any cutting has
        // drawn from stock.
        if (e.Durum == Mv.ModelEmirDurumu.Planlandi)
        {
            icerik.Children.Add(Ui.Metin("MALZEME İHTİYACI", 11, "Metin3", FontWeights.SemiBold));
            foreach (var m in s.MalzemeIhtiyaci(e.Id))
                icerik.Children.Add(Ui.Metin($"{m.Urun.Ad}: {Ko.Miktar.Yaz(m.Gerekli)} {m.Urun.Birim} · stok {Ko.Miktar.Yaz(m.Stok)}" +
                    (m.Eksik > 0 ? " · EKSİK " + Ko.Miktar.Yaz(m.Eksik) : ""), 12.5, "Metin2"));
        }

        var dugmeler = new List<Button>();
        // Production actions are offered only with write permission and while the order is at most
        // Uretimde, so closed or finished orders show none of them.
        if (MYaz && e.Durum <= Mv.ModelEmirDurumu.Uretimde)
        {
            // The cut button exists only if some cell still has planned pieces left to cut.
            if (hucreler.Any(x => x.Kesilen < x.Planlanan))
                dugmeler.Add(Ui.Dugme("Kesim", () =>
                {
                    var f = new Form().Tarih("t", "Tarih", O.Saat.Bugun);
                    foreach (var h in hucreler.Where(x => x.Kesilen < x.Planlanan))
                        f.Sayi("h" + h.Id, h.Renk + " " + h.Beden + " (kalan " + (h.Planlanan - h.Kesilen) + ")", h.Planlanan - h.Kesilen);
                    FormPaneli("Kesim · " + e.No, f, () =>
                    {
                        // The same filter runs over the cell list loaded when the panel opened, so
                        // the keys match the fields; a blank field is sent as 0.
                        S.Kesim(e.Id, hucreler.Where(x => x.Kesilen < x.Planlanan).ToDictionary(x => x.Id, x => f.Sayi("h" + x.Id) ?? 0), f.TarihZorunlu("t"));
                        Bildirim.Goster("Kesim kaydedildi; malzeme stoktan düştü."); return true;
                    });
                }, "BirincilDugme"));
            // Sending to a subcontractor and booking finished goods are allowed only once the
            // order is in production.
            if (e.Durum == Mv.ModelEmirDurumu.Uretimde)
            {
                dugmeler.Add(Ui.Dugme("Fasona gönder", () =>
                {
                    var f = new Form().Secim("asama", "Aşama", M.FasonAsamalari.Select(x => new Secenek(x, x)), "Dikim")
                        .Secim("cari", "Fasoncu", HizmetOrtak.Cariler(), null, true, true, "", true).Sayi("adet", "Adet", o.Kesilen, true)
                        .Para("fiyat", "Adet fiyatı (KDV hariç)", null, true).Sayi("kdv", "KDV %", 20, true).Tarih("t", "Tarih", O.Saat.Bugun);
                    FormPaneli("Fason · " + e.No, f, () =>
                    {
                        S.FasonGonder(e.Id, f.SeciliMetin("asama"), f.SeciliId("cari")!.Value, f.Sayi("adet") ?? 0,
                            f.Para("fiyat"), f.Sayi("kdv") ?? 20, f.TarihZorunlu("t"));
                        Bildirim.Goster("Fasona gönderildi.");
                        return true;
                    });
                }));
                dugmeler.Add(Ui.Dugme("Bitmiş ürün", () =>
                {
                    var f = new Form().Tarih("t", "Tarih", O.Saat.Bugun);
                    // Only cells with cut pieces not yet booked as finished or scrap get a
                    // finished field "b" and a scrap field "f".
                    foreach (var h in hucreler.Where(x => x.Biten + x.Fire < x.Kesilen))
                        f.Sayi("b" + h.Id, h.Renk + " " + h.Beden + " biten (kesilen " + h.Kesilen + ", işlenmiş " + (h.Biten + h.Fire) + ")")
                            .Sayi("f" + h.Id, h.Renk + " " + h.Beden + " fire");
                    FormPaneli("Bitmiş ürün · " + e.No, f, () =>
                    {
                        // Each cell maps to a pair of finished and scrap quantities, with blanks
                        // sent as 0.
                        S.Bitir(e.Id, hucreler.Where(x => x.Biten + x.Fire < x.Kesilen).ToDictionary(x => x.Id,
                            x => (f.Sayi("b" + x.Id) ?? 0, f.Sayi("f" + x.Id) ?? 0)), f.TarihZorunlu("t"));
                        Bildirim.Goster("Bitmiş ürün stoğa girdi."); return true;
                    });
                }));
            }
            dugmeler.Add(Ui.Dugme("Kapat", () =>
            {
                // An empty or whitespace reason cancels the close.
                var neden = Ui.Sor("Emri kapat", "Neden:"); if (string.IsNullOrWhiteSpace(neden)) return;
                // After closing, the detail panel is shut and the list reloaded so the status
                // change shows.
                S.Kapat(e.Id, neden); PanelKapat(); Yenile();
            }));
        }
        // The width is set before PanelAc opens the panel.
        PanelGenislik = 660;

        // The export button appears only when Var("disa.aktar") holds and renders the order as a
        // PDF through SektorBelgeleri.
        if (Var("disa.aktar")) dugmeler.Add(Ui.Dugme("İmalat emri…", () => BelgeAktar(() => new Core.Cikti.SektorBelgeleri(Db, O).ImalatEmri(e.Id), "İmalat emri " + e.No, "pdf")));
        PanelAc(e.No, new ScrollViewer { Content = icerik, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, [.. dugmeler]);
    }

    private void Modeller()
    {
        var t = new Tablo()
            .Kolon<Mv.UretimModel>("Kod", x => x.Kod, genislik: 1)
            .Kolon<Mv.UretimModel>("Model", x => x.Ad, genislik: 1.6)
            .Kolon<Mv.UretimModel>("Sezon", x => x.Sezon, genislik: 1)
            .Kolon<Mv.UretimModel>("Hedef maliyet", x => O.Var("model.maliyet") ? x.HedefMaliyetKurus : null, KolonTuru.Para);
        t.Doldur(S.Modeller());
        // Rows open the model form only with write permission; otherwise the table is read-only.
        if (MYaz) t.Acildi += o => ModelFormu((Mv.UretimModel)o);
        PanelGenislik = 720;
        PanelAc("Modeller", t.Grid,
            MYaz ? [Ui.Dugme("+ Model", () => ModelFormu(new Mv.UretimModel()), "BirincilDugme")] : []);
    }

    private void ModelFormu(Mv.UretimModel md)
    {
        var urunler = Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
            .Select(x => new Secenek(x.Id, x.Ad + " (" + x.Birim + ")")).ToList();
        // Variant groups are offered only when the retail module is on; otherwise the list is
        // empty and no group can be chosen.
        var gruplar = O.ModulAcik("perakende") ? Db.VaryantGruplari.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
            .Select(x => new Secenek(x.Id, x.Ad)).ToList() : [];
        // A new model (Id 0) has no saved materials to prefill.
        var mevcut = md.Id == 0 ? [] : S.Malzemeler(md.Id);
        var f = new Form().Metin("kod", "Model kodu", md.Kod, true).Metin("ad", "Model adı", md.Ad, true).Metin("sezon", "Sezon", md.Sezon)
            .Secim("grup", "Renk / beden varyant grubu", gruplar, md.VaryantGrupId, false, true, "Perakende › Varyantlar'da oluşturulur; bitmiş ürün bu kartlara girer")
            .Para("hedef", "Hedef adet maliyeti", md.HedefMaliyetKurus != 0 ? md.HedefMaliyetKurus : null);
        // Material rows are prefilled by position from the saved list, and a scrap percentage of
        // zero is shown as an empty field.
        for (var i = 0; i < MalzemeSatir; i++)
            f.Secim("u" + i, $"{i + 1}. malzeme", urunler, i < mevcut.Count ? mevcut[i].UrunId : null, false, true, "", true)
                .Miktar("a" + i, $"{i + 1}. adet başı miktar", i < mevcut.Count ? mevcut[i].AdetBasi : null)
                .Miktar("f" + i, $"{i + 1}. fire %", i < mevcut.Count && mevcut[i].FireYuzde > 0 ? mevcut[i].FireYuzde : null);
        FormPaneli(md.Id == 0 ? "Yeni model" : md.Kod, f, () =>
        {
            var m = new List<Mv.ModelMalzeme>();
            // Rows without a selected product are skipped, so blank rows among the fixed ones add
            // nothing.
            for (var i = 0; i < MalzemeSatir; i++)
                if (f.SeciliId("u" + i) is { } u)
                    m.Add(new() { UrunId = u, AdetBasi = f.Miktar("a" + i), FireYuzde = f.Miktar("f" + i) });
            // The model is saved as active together with the collected material list, keeping the
            // edited model's Id, which is 0 for a new one.
            S.ModelKaydet(new() { Id = md.Id, Kod = f.Metin("kod"), Ad = f.Metin("ad"), Sezon = f.Metin("sezon"), VaryantGrupId = f.SeciliId("grup"), HedefMaliyetKurus = f.Para("hedef"), Aktif = true }, m);
            Bildirim.Goster("Model kaydedildi.");
            return true;
        });
    }
}
