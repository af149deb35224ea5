// E-ticaret siparişi: kanal (pazaryeri/kendi site) siparişi → hazırlık → kargo [satış faturası + stok + komisyon/kargo
// kesintisi] → teslim/iade [stok geri] → kanalın hakediş tahsilatı.

using System.Collections.Generic;
using System.Linq;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Shows e-commerce channel orders in a list with per-status counts, and opens a detail panel whose
/// buttons move an order through its states by calling EticaretServisi. Kur builds the columns and
/// toolbar actions once, and Yenile reloads data on each refresh. Yenile fills the channel-name map
/// _k before it loads the orders, because both the grid's Kanal column and the detail title read
/// from that map. Which actions appear depends on permissions: eticaret.yaz for orders, CSV import
/// and refunds; eticaret.kanal for channel editing and profitability; muhasebe.yaz as well for
/// shipping and settlement.
/// </summary>
public sealed class EtSiparisSayfasi : Sayfa
{
    /// <summary>
    /// Number of product rows on the manual order form. Only the first row is required and empty
    /// rows are skipped, so an order entered here has one to five lines.
    /// </summary>
    private const int Satir = 5;
    private readonly Tablo _t = new();
    private readonly System.Windows.Controls.TextBlock _ozet = Ui.Metin("", 12, "Metin3", null, true);
    /// <summary>
    /// Maps channel id to channel name. Lookups fall back to an empty string when a channel id is
    /// not in the map.
    /// </summary>
    private Dictionary<int, string> _k = new();
    /// <summary>
    /// Toggled by "Kapananlar da" and passed as the first argument to Siparisler. It starts false.
    /// </summary>
    private bool _hepsi;

    public EtSiparisSayfasi() : base("E-ticaret siparişleri",
        "Kanal siparişleri (pazaryeri / kendi site), hazırlama, kargoya verme (satış faturası + stok + komisyon / kargo kesintisi), teslim, iade, hakediş ve kârlılık. Pazaryeri bağlantısı yoktur; siparişler elle girilir.") { }

    /// <summary>
    /// Builds a new service instance with the current Db and O on every access, so no service
    /// object is shared between calls.
    /// </summary>
    private new EticaretServisi S => new(Db, O);
    /// <summary>
    /// EYaz gates order writes, and Kanal gates channel editing. Both use the same module key with
    /// different permissions.
    /// </summary>
    private bool EYaz => Yazabilir("eticaret", "eticaret.yaz");
    private bool Kanal => Yazabilir("eticaret", "eticaret.kanal");

    protected override void Kur()
    {
        // The Kargo column stays blank until a tracking number exists. The status badge is tinted
        // while an order is still Yeni and dated before yesterday: with today as the 10th, an
        // order from the 8th is tinted and one from the 9th is not.
        _t.Kolon<EtSiparis>("Kanal", x => _k.GetValueOrDefault(x.KanalId, ""), genislik: 1)
          .Kolon<EtSiparis>("Sipariş no", x => x.KanalNo, genislik: 1)
          .Kolon<EtSiparis>("Tarih", x => x.Tarih, KolonTuru.Tarih)
          .Kolon<EtSiparis>("Müşteri", x => x.Musteri, genislik: 1.3)
          .Kolon<EtSiparis>("İl", x => x.Il, genislik: 0.7)
          .Kolon<EtSiparis>("Tutar", x => x.ToplamKurus, KolonTuru.Para)
          .Kolon<EtSiparis>("Kargo", x => x.TakipNo == "" ? "" : x.KargoFirma + " " + x.TakipNo)
          .Kolon<EtSiparis>("Durum", x => EticaretServisi.DurumAd(x.Durum), KolonTuru.Rozet,
              renk: x => x.Durum == EtSiparisDurumu.Yeni && x.Tarih < O.Saat.Bugun.AddDays(-1) ? "#33EF5F57" : null);
        // The grid is filled only with EtSiparis rows, so the opened item is cast to that type.
        _t.Acildi += o => Ac((EtSiparis)o);
        if (EYaz) Eylem("+ Sipariş", SiparisFormu, "BirincilDugme");
        Eylem("Kanallar", Kanallar);
        if (EYaz) Eylem("CSV aktar", CsvAktar);
        // The settlement form records money into a bank account, so it also needs accounting write
        // permission.
        if (EYaz && O.Var("muhasebe.yaz")) Eylem("Hakediş", HakedisFormu);
        if (O.Var("eticaret.kanal"))
        {
            Eylem("Kârlılık", () =>
            {
                // The month starts on its 1st, and AddMonths(1).AddDays(-1) lands on that month's
                // last day, whether 28, 29, 30 or 31.
                var bu = new DateOnly(Bugun.Year, Bugun.Month, 1);
                var d = new Tablo()
                    .Kolon<EtKarlilik>("Kanal", x => x.Kanal).Kolon<EtKarlilik>("Sipariş", x => x.Siparis.KanalNo)
                    .Kolon<EtKarlilik>("Satış", x => x.SatisKdvHaric, KolonTuru.Para)
                    .Kolon<EtKarlilik>("Komisyon", x => x.Komisyon, KolonTuru.Para)
                    .Kolon<EtKarlilik>("Kargo", x => x.Kargo, KolonTuru.Para)
                    .Kolon<EtKarlilik>("Maliyet", x => x.UrunMaliyeti, KolonTuru.Para)
                    .Kolon<EtKarlilik>("Kâr", x => x.Kar, KolonTuru.Para);
                d.Doldur(S.Karlilik(bu, bu.AddMonths(1).AddDays(-1)));
                // The width is set before PanelAc so the panel opens at this size.
                PanelGenislik = 860;
                PanelAc("Bu ay sipariş kârlılığı (KDV hariç)", d.Grid);
            });
        }
        // Flips the closed-orders filter and reloads the list at once.
        Eylem("Kapananlar da", () => { _hepsi = !_hepsi; Yenile(); });
        Icerik(ListeDuzeni(_t, _ozet));
    }

    public override void Yenile()
    {
        // The map is rebuilt first so that the grid filled below resolves channel names from
        // current data.
        _k = S.Kanallar().ToDictionary(x => x.Id, x => x.Ad);
        var l = S.Siparisler(_hepsi, null);
        // Counts come from the loaded list. The overdue clause uses the same rule as the badge
        // tint, and the pattern binds the count so the suffix is appended only when it is above
        // zero.
        _ozet.Text = $"{l.Count(x => x.Durum == EtSiparisDurumu.Yeni)} yeni · {l.Count(x => x.Durum == EtSiparisDurumu.Hazirlaniyor)} hazırlanıyor · {l.Count(x => x.Durum == EtSiparisDurumu.Kargoda)} kargoda"
            + (l.Count(x => x.Durum == EtSiparisDurumu.Yeni && x.Tarih < O.Saat.Bugun.AddDays(-1)) is var u && u > 0 ? $" · {u} sipariş 1 günü geçti" : "");
        _t.Doldur(l);
    }

    /// <summary>
    /// Without write permission, the new-item shortcut does nothing.
    /// </summary>
    public override void Yeni() { if (EYaz) SiparisFormu(); }

    private void CsvAktar()
    {
        // Only active channels can receive imported orders. With none, the user is told and the
        // form is not shown.
        var kanallar = S.Kanallar().Where(x => x.Aktif).Select(x => new Secenek(x.Id, x.Ad)).ToList();
        if (kanallar.Count == 0) { Ui.Onayla("Kanal yok", "Önce “Kanallar” bölümünden kanal tanımlayın.", "Tamam"); return; }
        var f = new Form().Secim("kanal", "Kanal", kanallar, kanallar[0].Deger)
            .Metin("dosya", "CSV dosyası", "", zorunlu: true);
        // The picker only writes the chosen path into the dosya field, so a typed path works the
        // same way.
        var dugme = Ui.Dugme("Dosya seç…", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV|*.csv;*.txt" };
            if (dlg.ShowDialog() == true) f.MetinYaz("dosya", dlg.FileName);
        });
        FormPaneli("CSV ile sipariş aktar", f, () =>
        {
            var icerik = System.IO.File.ReadAllText(f.Metin("dosya"));
            // The channel selection defaults to the first channel, which is why its value is taken
            // as present.
            var sonuc = S.CsvAktar(f.SeciliId("kanal")!.Value, icerik);
            Yenile();
            // At most 30 failed rows are listed. For example, 45 failures show 30 lines followed
            // by "… ve 15 tane daha".
            if (sonuc.Hatalar.Count > 0)
                Ui.Onayla("Aktarım sonucu", $"{sonuc.Eklenen} sipariş eklendi, {sonuc.Atlanan} zaten vardı.\n\nAktarılamayanlar:\n"
                    + string.Join("\n", sonuc.Hatalar.Take(30)) + (sonuc.Hatalar.Count > 30 ? $"\n… ve {sonuc.Hatalar.Count - 30} tane daha" : ""), "Tamam");
            else Bildirim.Goster($"{sonuc.Eklenen} sipariş eklendi, {sonuc.Atlanan} zaten vardı.");
            return true;
        }, "Aktar", Ui.Dikey(Ui.Metin("Pazaryeri panelinden indirdiğiniz sipariş listesini CSV olarak kaydedin. Başlık satırında şu sütunlar olmalı: sipariş no, barkod (ya da ürün kodu), miktar / adet, birim fiyat; isteğe bağlı tarih, müşteri, il. Aynı sipariş no'lu satırlar tek sipariş olur; daha önce girilmiş sipariş atlanır.", 12, "Metin3", null, true), Ui.Bosluk(4), dugme));
    }

    private void SiparisFormu()
    {
        // Only active channels are offered. Without any, the user is pointed to Kanallar and no
        // form opens.
        var kanallar = S.Kanallar().Where(x => x.Aktif).ToList();
        if (kanallar.Count == 0) { Ui.Onayla("Kanal yok", "Önce satış kanalı tanımlayın: Kanallar.", "Tamam"); return; }
        // The product list is read-only, so it loads without change tracking, limited to active
        // products and sorted by name.
        var urunler = Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
            .Select(x => new Secenek(x.Id, x.Ad)).ToList();
        var f = new Form()
            .Secim("kanal", "Kanal", kanallar.Select(x => new Secenek(x.Id, x.Ad)), kanallar[0].Id)
            .Metin("no", "Kanal sipariş no", "", zorunlu: true)
            .Tarih("t", "Tarih", O.Saat.Bugun)
            .Metin("musteri", "Müşteri adı", "").Metin("il", "İl", "");
        for (var i = 1; i <= Satir; i++)
            f.Secim($"u{i}", $"{i}. ürün", urunler, null, zorunlu: i == 1, aranabilir: true)
             .Miktar($"m{i}", $"{i}. miktar", zorunlu: i == 1)
             .Para($"f{i}", $"{i}. birim fiyat (KDV dahil)", zorunlu: i == 1);
        FormPaneli("Yeni e-ticaret siparişi", f, () =>
        {
            var satirlar = new List<EtSatir>();
            // Rows without a selected product are skipped, even if their quantity or price fields
            // are filled.
            for (var i = 1; i <= Satir; i++)
                if (f.SeciliId($"u{i}") is { } u) satirlar.Add(new EtSatir(u, f.Miktar($"m{i}"), f.Para($"f{i}")));
            // Uses the order returned by the service for the channel number and total shown in the
            // notification.
            var s = S.SiparisGir(f.SeciliId("kanal")!.Value, f.Metin("no"), f.TarihZorunlu("t"), f.Metin("musteri"), f.Metin("il"), satirlar);
            Bildirim.Goster($"{s.KanalNo} · {Para.Yaz(s.ToplamKurus)}");
            return true;
        });
    }

    private void Ac(EtSiparis s)
    {
        // The lines are loaded once and used both for the display and for the refund form, so that
        // form reflects the state at the moment the panel opened.
        var kalemler = S.Kalemler(s.Id);
        var p = Ui.Dikey(
            Ui.Metin($"{_k.GetValueOrDefault(s.KanalId)} {s.KanalNo} · {s.Musteri} {s.Il}", 14, "Metin", System.Windows.FontWeights.SemiBold, true),
            Ui.Metin(Tarih.Yaz(s.Tarih) + " · " + EticaretServisi.DurumAd(s.Durum)
                + (s.TakipNo != "" ? " · " + s.KargoFirma + " " + s.TakipNo : ""), 12.5, "Metin2", null, true));
        foreach (var k in kalemler)
            p.Children.Add(Ui.Metin($"{k.Ad} · {Miktar.Yaz(k.Miktar)} × {Para.Yaz(k.BirimFiyatKurus)}" +
                (k.IadeMiktar > 0m ? $" · iade {Miktar.Yaz(k.IadeMiktar)}" : ""), 12.5, "Metin2", null, true));
        p.Children.Add(Ui.Metin($"Toplam {Para.Yaz(s.ToplamKurus)} · komisyon {Para.Yaz(s.KomisyonKurus)} · kargo {Para.Yaz(s.KargoKurus)}" +
            (s.IadeKurus > 0 ? $" · iade {Para.Yaz(s.IadeKurus)}" : ""), 13, "Metin", System.Windows.FontWeights.SemiBold, true));

        // Status buttons are added only with write permission. The preparation-list export below
        // depends only on disa.aktar.
        var dugme = new List<System.Windows.Controls.Button>();
        if (EYaz)
        {
            // Preparation is offered only for a new order.
            if (s.Durum == EtSiparisDurumu.Yeni)
                dugme.Add(Ui.Dugme("Hazırla", () => { S.Hazirla(s.Id); PanelKapat(); Yenile(); }));
            // The pattern binds first, so this reads as (Yeni or Hazirlaniyor) && accounting
            // permission. Shipping issues a sales invoice, which is why accounting write is
            // required.
            if (s.Durum is EtSiparisDurumu.Yeni or EtSiparisDurumu.Hazirlaniyor && O.Var("muhasebe.yaz"))
                dugme.Add(Ui.Dugme("Kargoya ver", () =>
                {
                    // Company options use the same string as value and label, and only the
                    // tracking number is required.
                    var f = new Form()
                        .Secim("firma", "Kargo firması", EticaretServisi.KargoFirmalari.Select(x => new Secenek(x, x)), null, aranabilir: true)
                        .Metin("takip", "Takip no", "", zorunlu: true);
                    FormPaneli("Kargo · " + s.KanalNo, f, () =>
                    {
                        S.Kargola(s.Id, f.SeciliMetin("firma"), f.Metin("takip"));
                        Bildirim.Goster("Kargoya verildi; fatura kesildi, stok düştü.");
                        return true;
                    }, "Kargoya ver");
                }, "BirincilDugme"));
            // Delivery can be confirmed only while the order is in transit.
            if (s.Durum == EtSiparisDurumu.Kargoda)
                dugme.Add(Ui.Dugme("Teslim edildi", () => { S.Teslim(s.Id); PanelKapat(); Yenile(); }));
            // A refund is possible once the order has shipped, whether it was delivered or not.
            if (s.Durum is EtSiparisDurumu.Kargoda or EtSiparisDurumu.Teslim)
                dugme.Add(Ui.Dugme("İade", () =>
                {
                    var f = new Form().Metin("neden", "İade nedeni", "", zorunlu: true);
                    // Only lines with quantity left to refund get a field, and the label shows the
                    // remaining maximum: 5 sold and 2 already refunded gives "en çok 3".
                    foreach (var k in kalemler.Where(x => x.IadeMiktar < x.Miktar))
                        f.Miktar($"k{k.Id}", k.Ad + " (en çok " + Miktar.Yaz(k.Miktar - k.IadeMiktar) + ")", zorunlu: false);
                    FormPaneli("İade · " + s.KanalNo, f, () =>
                    {
                        // The dictionary keys come from the same filter as the form fields, so
                        // every key has a matching field. The service returns the refunded amount
                        // shown in the notification.
                        var g = S.Iade(s.Id, kalemler.Where(x => x.IadeMiktar < x.Miktar).ToDictionary(x => x.Id, x => f.Miktar($"k{x.Id}")), f.Metin("neden"));
                        Bildirim.Goster("İade " + Para.Yaz(g) + "; stok geri girdi.");
                        return true;
                    });
                }));
            // Cancellation is offered only before shipping.
            if (s.Durum is EtSiparisDurumu.Yeni or EtSiparisDurumu.Hazirlaniyor)
                dugme.Add(Ui.Dugme("İptal", () =>
                {
                    var n = Ui.Sor("Sipariş iptali", "Neden:", "");
                    // A blank or cancelled prompt leaves the order unchanged.
                    if (!string.IsNullOrWhiteSpace(n)) { S.Iptal(s.Id, n); PanelKapat(); Yenile(); }
                }));
        }
        PanelGenislik = 600;
        if (Var("disa.aktar"))
            dugme.Add(Ui.Dugme("Hazırlama listesi…", () =>
                BelgeAktar(() => new SektorBelgeleri(Db, O).EticaretHazirlama(s.Id), "Hazırlama " + s.KanalNo, "pdf")));
        // The detail content sits in a scroll viewer so that long line lists stay reachable within
        // the fixed panel width.
        PanelAc(s.KanalNo, new System.Windows.Controls.ScrollViewer { Content = p, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }, dugme.ToArray());
    }

    private void Kanallar()
    {
        // All account names are loaded up front so each channel row can show its account. Unknown
        // ids show blank.
        var cariad = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var d = new Tablo()
            .Kolon<EtKanal>("Kanal", x => x.Ad).Kolon<EtKanal>("Cari", x => cariad.GetValueOrDefault(x.CariId, ""), genislik: 1.4)
            .Kolon<EtKanal>("Komisyon %", x => x.KomisyonYuzde, KolonTuru.Miktar)
            .Kolon<EtKanal>("Kargo kesintisi", x => x.KargoKurus, KolonTuru.Para)
            .Kolon<EtKanal>("Durum", x => x.Aktif ? "Aktif" : "Pasif", KolonTuru.Rozet);
        d.Doldur(S.Kanallar());
        // Rows open the edit form only for users with channel permission, and the add button is
        // likewise omitted otherwise.
        if (Kanal) d.Acildi += o => KanalFormu((EtKanal)o);
        PanelGenislik = 760;
        PanelAc("Satış kanalları", d.Grid, Kanal ? [Ui.Dugme("+ Kanal", () => KanalFormu(new EtKanal { Aktif = true }), "BirincilDugme")] : []);
    }

    private void KanalFormu(EtKanal k)
    {
        // For a new channel, CariId 0 leaves the account unselected, a zero cargo charge shows as
        // empty, and Aktif starts checked because Id is 0.
        var f = new Form()
            .Metin("ad", "Kanal adı", k.Ad, zorunlu: true, ipucu: "ör. pazaryeri adı ya da 'Kendi sitem'")
            .Secim("cari", "Kanal carisi (hakedişi öder)", HizmetOrtak.Cariler(), k.CariId == 0 ? null : k.CariId, zorunlu: true, aranabilir: true)
            .Miktar("kom", "Komisyon % (KDV dahil satış üzerinden)", k.KomisyonYuzde)
            .Para("kargo", "Sipariş başı kargo kesintisi (KDV dahil)", k.KargoKurus == 0 ? null : k.KargoKurus)
            .Onay("aktif", "Aktif", k.Id == 0 || k.Aktif);
        FormPaneli(k.Id == 0 ? "Yeni kanal" : k.Ad, f, () =>
        {
            // Carries over k.Id, which is 0 for the "+ Kanal" entry, together with all field
            // values from the form.
            S.KanalKaydet(new EtKanal { Id = k.Id, Ad = f.Metin("ad"), CariId = f.SeciliId("cari")!.Value, KomisyonYuzde = f.Miktar("kom"), KargoKurus = f.Para("kargo"), Aktif = f.Onay("aktif") });
            Bildirim.Goster("Kanal kaydedildi.");
            return true;
        });
    }

    private void HakedisFormu()
    {
        // Unlike the order forms, this list includes inactive channels. With no channels at all,
        // the form silently does not open.
        var kanallar = S.Kanallar();
        if (kanallar.Count == 0) return;
        var f = new Form()
            .Secim("kanal", "Kanal", kanallar.Select(x => new Secenek(x.Id, x.Ad)), kanallar[0].Id)
            .Para("tutar", "Yatan net tutar", zorunlu: true)
            .Secim("hesap", "Banka hesabı", HizmetOrtak.Hesaplar(), null, zorunlu: true, aranabilir: true)
            .Tarih("t", "Tarih", O.Saat.Bugun).Metin("acik", "Açıklama (dönem)", "");
        FormPaneli("Kanal hakedişi", f, () =>
        {
            // Passes channel, bank account, net amount, date and description to the service in one
            // call.
            S.Hakedis(f.SeciliId("kanal")!.Value, f.SeciliId("hesap")!.Value, f.Para("tutar"), f.TarihZorunlu("t"), f.Metin("acik"));
            Bildirim.Goster("Hakediş tahsil edildi.");
            return true;
        });
    }
}
