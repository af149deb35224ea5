/*
 * Lists accounting documents (sales, purchases, income and expense) in a filterable table, opens a
 * read-only detail panel for one document, and hosts the line-item form used for new, copied and
 * existing documents. Yenile loads rows through MuhasebeServisi.Belgeler filtered by the type
 * combo, then filters them in memory by payment-status text. The table's Acildi event leads to Ac.
 * Ac builds the detail panel and adds action buttons that lead to Duzenle, OdemeFormu,
 * ParcaliFormu, cancellation, deletion, exports and currency-difference documents. Duzenle keeps
 * line rows in a local list that mirrors a StackPanel's children and recomputes totals on every
 * edit. Its Kaydet writes the document, its currency link and any up-front payment inside one
 * Db.Islem call.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Veri = WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Overrides Kur, Yenile and Yeni from Sayfa. The filter controls below are created once per page
/// instance and reused by every refresh.
/// </summary>
public sealed class BelgelerSayfasi : Sayfa
{
    /// <summary>
    /// Main list table; every row placed in it by Yenile is a BelgeOzet, which the Acildi handler
    /// relies on when it casts.
    /// </summary>
    private readonly Tablo _t = new();
    private readonly ComboBox _tur = new() { Width = 170 };
    private readonly ComboBox _durum = new() { Width = 150 };
    /// <summary>
    /// Lazy id-to-name cache for cariler; null means "load on next CariAd call".
    /// </summary>
    private Dictionary<int, string>? _cariler;

    public BelgelerSayfasi() : base("Belgeler", "Satış / alış faturası kayıtları, gelir ve gider belgeleri. Bu program resmî fatura kesmez; resmî faturanın kaydını tutar.") { }

    /// <summary>
    /// Builds a new MuhasebeServisi on each access, so calls through M share no service-side state
    /// between them.
    /// </summary>
    private MuhasebeServisi M => new(Db, O);

    protected override void Kur()
    {
        // "Cari / açıklama" falls back to the document description when no CariId is set. "Kalan"
        // yields null unless the document is Kesin, so drafts and cancelled documents show no
        // remaining amount.
        _t.Kolon<BelgeOzet>("Tarih", x => x.Belge.Tarih, KolonTuru.Tarih)
          .Kolon<BelgeOzet>("No", x => x.Belge.No)
          .Kolon<BelgeOzet>("Tür", x => MuhasebeServisi.TurAd(x.Belge.Tur))
          .Kolon<BelgeOzet>("Belge no", x => x.Belge.BelgeNo)
          .Kolon<BelgeOzet>("Cari / açıklama", x => x.Belge.CariId is int c ? CariAd(c) : x.Belge.Aciklama, genislik: 2.2)
          .Kolon<BelgeOzet>("Toplam", x => x.Belge.GenelKurus, KolonTuru.Para)
          .Kolon<BelgeOzet>("Kalan", x => x.Belge.Durum == BelgeDurumu.Kesin ? x.Kalan : null, KolonTuru.Para)
          .Kolon<BelgeOzet>("Vade", x => x.Belge.Vade, KolonTuru.Tarih)
          .Kolon<BelgeOzet>("Durum", x => x.OdemeDurumu, KolonTuru.Rozet, renk: x => MuhasebeOrtak.Ton(x.OdemeDurumu))
          ;
        // Opens the detail panel by the row's document Id; Ac reloads the document from the
        // database instead of reusing the row object.
        _t.Acildi += o => Ac(((BelgeOzet)o).Belge.Id);
        // The leading option carries a null value, so selecting it makes Yenile pass null to
        // Belgeler, meaning no type filter.
        _tur.ItemsSource = new[] { new Secenek(null, "Bütün türler") }.Concat(EnumSec<BelgeTuru>(MuhasebeServisi.TurAd)).ToList();
        _tur.SelectedIndex = 0;
        // Status filtering compares these display texts with BelgeOzet.OdemeDurumu strings, so an
        // entry only matches rows whose status text is exactly equal.
        _durum.ItemsSource = Metinler("Bütün durumlar", "Açık", "Kısmi", "Gecikti", "Kapandı", "Taslak", "İptal");
        _durum.SelectedIndex = 0;
        // Any change to either combo reloads from the database, not just the in-memory filter.
        _tur.SelectionChanged += delegate { Yenile(); };
        _durum.SelectionChanged += delegate { Yenile(); };

        // Both permission names are checked together; without write access only export and listing
        // remain on the page.
        if (Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            Eylem("+ Satış", () => Duzenle(new Belge { Tur = BelgeTuru.Satis, Tarih = Bugun }), "BirincilDugme", "Yeni satış faturası kaydı (Ctrl+N)");
            Eylem("+ Alış", () => Duzenle(new Belge { Tur = BelgeTuru.Alis, Tarih = Bugun }));
            // Expense documents start with prices treated as VAT-inclusive; the other three types
            // start with the default false.
            Eylem("+ Gider", () => Duzenle(new Belge { Tur = BelgeTuru.Gider, Tarih = Bugun, KdvDahil = true }));
            Eylem("+ Gelir", () => Duzenle(new Belge { Tur = BelgeTuru.Gelir, Tarih = Bugun }));
        }
        // Export reads the table's current rows, so it reflects the active type and status
        // filters.
        DisaAktarEylemleri(k => _t.RaporTablosu("Belgeler", "", k), _t);
        Icerik(ListeDuzeni(_t, _tur, _durum));
    }

    /// <summary>
    /// Builds the whole dictionary on the first call after a reset and reuses it for later rows. An
    /// id not present returns an empty string instead of throwing.
    /// </summary>
    private string CariAd(int id) => (_cariler ??= Db.Cariler.AsNoTracking().ToDictionary(c => c.Id, c => c.Ad)).GetValueOrDefault(id, "");

    public override void Yenile()
    {
        // Clearing the cache here makes renamed or newly added cariler visible after each refresh.
        _cariler = null;
        // If the selected Secenek's Deger is null or not a BelgeTuru, the cast yields null and all
        // types are loaded.
        List<BelgeOzet> liste = M.Belgeler((_tur.SelectedItem as Secenek)?.Deger as BelgeTuru?);
        Secenek? d = _durum.SelectedItem as Secenek;
        // The "Bütün durumlar" entry skips filtering; any other text keeps only rows with that
        // exact OdemeDurumu.
        if (d?.Ad is { } ds && ds != "Bütün durumlar") liste = liste.Where(x => x.OdemeDurumu == ds).ToList();
        _t.Doldur(liste);
    }

    /// <summary>
    /// Same action as the "+ Satış" button, behind the same permission check.
    /// </summary>
    public override void Yeni() { if (Yazabilir("muhasebe", "muhasebe.yaz")) Duzenle(new Belge { Tur = BelgeTuru.Satis, Tarih = Bugun }); }

    // ── Detay ────────────────────────────────────────────────────────────────

    public void Ac(int id)
    {
        // Lines are included and the entity is untracked. First throws if the id no longer exists,
        // and the Belge later passed to Duzenle or Kopya is a detached object.
        Belge b = Db.Belgeler.Include(x => x.Kalemler).AsNoTracking().First(x => x.Id == id);
        // The summary supplies the payment status, Kalan and Odenen values that decide which
        // buttons appear below.
        BelgeOzet oz = M.Ozet(b);
        StackPanel p = new();
        // Purchase documents label the counterpart "Tedarikçi"; empty ids and an empty BelgeNo
        // display as "—".
        Form bilgi = new Form().SaltOkunur("Tür", MuhasebeServisi.TurAd(b.Tur)).SaltOkunur("Durum", oz.OdemeDurumu)
            .SaltOkunur("Tarih", Tarih.Yaz(b.Tarih)).SaltOkunur("Vade", Tarih.Yaz(b.Vade))
            .SaltOkunur(b.Tur == BelgeTuru.Alis ? "Tedarikçi" : "Cari", b.CariId is int c ? CariAd(c) : "—")
            .SaltOkunur("Belge no", b.BelgeNo == "" ? "—" : b.BelgeNo)
            .SaltOkunur("Kategori", b.KategoriId is int k ? Db.Kategoriler.First(x => x.Id == k).Ad : "—")
            .SaltOkunur("Şantiye", b.SantiyeId is int s ? Db.Santiyeler.First(x => x.Id == s).Ad : "—");
        // The personnel row is added only if the referenced record is found; a missing record
        // leaves the row out instead of failing.
        if (b.PersonelId is int bp) { var pe = Db.Personeller.AsNoTracking().FirstOrDefault(x => x.Id == bp); if (pe != null) bilgi.SaltOkunur("Personel", pe.AdSoyad); }
        if (b.ProjeId is int bpr)
        {
            // Project shows as code and name joined by " · ", and only when the project record
            // exists.
            var pr = Db.Projeler.AsNoTracking().FirstOrDefault(x => x.Id == bpr); if (pr != null) bilgi.SaltOkunur("Proje", pr.Kod + " · " + pr.Ad);
        }
        // Long-text rows for description and cancellation reason are added only when non-empty.
        if (b.Aciklama != "") bilgi.SaltOkunur("Açıklama", b.Aciklama, true);
        if (b.IptalNedeni != "") bilgi.SaltOkunur("İptal nedeni", b.IptalNedeni, true);
        p.Children.Add(bilgi.Ciz(2));

        Tablo kalem = new Tablo()
            .Kolon<BelgeKalem>("Açıklama", x => x.Aciklama, genislik: 2.4)
            .Kolon<BelgeKalem>("Miktar", x => x.Miktar, KolonTuru.Miktar)
            .Kolon<BelgeKalem>("Birim", x => x.Birim)
            .Kolon<BelgeKalem>("Birim fiyat", x => x.BirimFiyatKurus, KolonTuru.Para)
            .Kolon<BelgeKalem>("KDV", x => "%" + x.KdvOran)
            .Kolon<BelgeKalem>("Matrah", x => x.MatrahKurus, KolonTuru.Para)
            .Kolon<BelgeKalem>("KDV tutarı", x => x.KdvKurus, KolonTuru.Para);
        // Lines are shown in their stored Sira order, not insertion order.
        kalem.Doldur(b.Kalemler.OrderBy(x => x.Sira).ToList());
        // Caps the line grid height so long documents scroll inside the panel rather than
        // stretching it.
        kalem.Grid.MaxHeight = 260;
        p.Children.Add(kalem.Grid);
        // Totals come from the stored document fields, not from recomputing the lines shown above.
        p.Children.Add(Toplamlar(b.AraKurus, b.IndirimKurus, b.MatrahKurus, b.KdvKurus, b.GenelKurus, b.KdvDahil));

        // All movements linked to this document are listed by date, including cancelled ones,
        // which the Durum column marks as "İptal".
        List<Veri.Hareket> odemeler = Db.Hareketler.AsNoTracking().Where(h => h.BelgeId == id).OrderBy(h => h.Tarih).ToList();
        if (odemeler.Count > 0)
        {
            p.Children.Add(Ui.Stil("Tahsilat / ödemeler", "BolumBaslik"));
            // The Hesap column looks up the account name with First for each movement row.
            var ot = new Tablo()
                .Kolon<Veri.Hareket>("Tarih", x => x.Tarih, KolonTuru.Tarih)
                .Kolon<Veri.Hareket>("No", x => x.No)
                .Kolon<Veri.Hareket>("Hesap", x => Db.Hesaplar.First(z => z.Id == x.HesapId).Ad)
                .Kolon<Veri.Hareket>("Yöntem", x => x.Yontem + (x.EvrakNo != "" ? " " + x.EvrakNo : x.Referans != "" ? " · " + x.Referans : ""))
                .Kolon<Veri.Hareket>("Tutar", x => x.TutarKurus, KolonTuru.Para)
                .Kolon<Veri.Hareket>("Durum", x => x.Iptal ? "İptal" : (x.OdemeGrubu != "" ? "Parçalı · geçerli" : "Geçerli"));
            ot.Doldur(odemeler);
            ot.Grid.MaxHeight = 200;
            p.Children.Add(ot.Grid);
        }

        // Collects the action buttons; they are handed to PanelAc together at the end.
        List<Button> d = new();
        // Payment buttons appear only for finalised documents with a positive remaining amount and
        // for users with write permission.
        if (b.Durum == BelgeDurumu.Kesin && oz.Kalan > 0 && Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            // Giris decides wording here and, in the forms, whether a collection or a payment
            // movement is created.
            string baslik = MuhasebeServisi.Giris(b.Tur) ? "Tahsilat ekle" : "Ödeme ekle";
            // Both payment forms receive the remaining amount computed when the panel opened, not
            // when the button is pressed.
            d.Add(Ui.Dugme(baslik, () => OdemeFormu(b, oz.Kalan), "BirincilDugme", "Tam ya da kısmi ödeme"));
            d.Add(Ui.Dugme("Parçalı…", () => ParcaliFormu(b, oz.Kalan), ipucu: "Kalanı birden çok yöntem / hesapla tek seferde kapatın (ör. 4.000 nakit + 6.000 banka)"));
        }
        if (b.Durum != BelgeDurumu.Iptal)
        {
            // The attachment section's callback reopens this same panel, which reloads the
            // document and its summary.
            p.Children.Add(FinansEkleri.Bolum(b.Id, null, () => Ac(b.Id)));
        }
        // Once anything is paid, Duzenle disables the lines and key fields, which is why the
        // button label narrows to editing the description.
        if (b.Durum != BelgeDurumu.Iptal && Yazabilir("muhasebe", "muhasebe.yaz"))
            d.Add(Ui.Dugme(oz.Odenen > 0 ? "Açıklamayı düzenle" : "Düzenle", () => Duzenle(b)));
        if (Yazabilir("muhasebe", "muhasebe.yaz"))
            d.Add(Ui.Dugme("Kopyala", () =>
            {
                // Kopya copies the Id. Setting it to 0 makes Duzenle treat the copy as a new
                // document, with today's date and no external document number.
                Belge k = Kopya(b);
                k.Id = 0; k.Tarih = Bugun; k.BelgeNo = "";
                Duzenle(k);
            }, ipucu: "Aynı kalemlerle yeni belge"));
        // The cost/income source section appears only when at least one active organisation unit
        // exists.
        List<OrgBirim> birimler = Db.OrgBirimler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).ToList();
        if (birimler.Count > 0)
        {
            var org = new OrganizasyonServisi(Db, O);
            // Shows "?" when the assigned unit is not among the active units, and "atanmadı" when
            // none is assigned.
            int? mevcut = org.BelgeBirimi(b.Id);
            p.Children.Add(Ui.Metin("Masraf / gelir kaynağı: " + (mevcut is int mb ? birimler.FirstOrDefault(x => x.Id == mb)?.Ad ?? "?" : "atanmadı"),
                12, "Metin3"));
            if (b.Durum != BelgeDurumu.Iptal && Yazabilir("muhasebe", "muhasebe.yaz"))
                d.Add(Ui.Dugme("Masraf kaynağı…", () =>
                {
                    // The current assignment is preselected; the unit type name is appended to
                    // each option for clarity.
                    var f = new Form().Secim("birim", "Birim (şube / departman / lokasyon / ekip)",
                        birimler.Select(x => new Secenek(x.Id, x.Ad + " (" + OrganizasyonServisi.TurAd(x.Tur) + ")")), mevcut);
                    FormPaneli("Masraf / gelir kaynağı", f, () =>
                    {
                        org.BelgeBirimiYaz(b.Id, f.SeciliId("birim"));
                        Bildirim.Goster("Kaydedildi.");
                        return true;
                    });
                }));
        }
        // Only drafts can be deleted, and this needs the separate muhasebe.iptal permission.
        if (b.Durum == BelgeDurumu.Taslak && Yazabilir("muhasebe", "muhasebe.iptal"))
            d.Add(Ui.Dugme("Sil", () =>
            {
                // After deletion the panel closes and the list reloads, since the row no longer
                // exists.
                if (Ui.Onayla("Taslağı sil", "Taslak belge silinsin mi?", "Sil", tehlike: true)) { M.TaslakSil(b.Id); PanelKapat(); Yenile(); }
            }, "TehlikeDugme"));
        if (b.Durum == BelgeDurumu.Kesin && Yazabilir("muhasebe", "muhasebe.iptal"))
            d.Add(Ui.Dugme("İptal et", () =>
            {
                // Cancellation requires a reason; a cancelled dialog or a blank answer leaves the
                // document untouched.
                string? neden = Ui.Sor("Belgeyi iptal et", "İptal nedeni (kayıt silinmez, iptal olarak işaretlenir; stok etkisi geri alınır):", "");
                if (string.IsNullOrWhiteSpace(neden)) return;
                M.BelgeIptal(b.Id, neden);
                Bildirim.Goster("Belge iptal edildi.");
                PanelKapat(); Yenile();
            }, "TehlikeDugme"));
        // The print and export buttons all require the disa.aktar permission.
        if (Var("disa.aktar"))
        {
            // The print output uses SatisBelgesi for every document type, keyed by the document
            // Id.
            d.Add(Ui.Dugme("Yazdır / dışa aktar…", () => Sayfa.BelgeAktar(
                () => new CiktiServisi(Db, O).SatisBelgesi(b.Id), b.No)));
            // Packing list and quotation outputs are offered only for non-cancelled sales
            // documents.
            if (b.Tur == BelgeTuru.Satis && b.Durum != BelgeDurumu.Iptal)
                d.Add(Ui.Dugme("Çeki listesi…", () => Sayfa.BelgeAktar(
                    () => new SektorBelgeleri(Db, O).CekiListesi(b.Id), "Çeki listesi " + b.No)));
            // Fiyat teklifi: aynı satış belgesi, teklif başlığı + geçerlilik.
            if (b.Tur == BelgeTuru.Satis && b.Durum != BelgeDurumu.Iptal)
                d.Add(Ui.Dugme("Teklif olarak…", () => Sayfa.BelgeAktar(
                    () => new CiktiServisi(Db, O).SatisBelgesi(b.Id, teklif: true), "Teklif " + b.No),
                    ipucu: "Fiyat teklifi belgesi (geçerlilik = vade tarihi)"));
        }

        // Döviz karşılığı + kur farkı
        DovizServisi dv = new(Db, O);
        // Without a currency record for the document, the whole currency block is skipped.
        DovizKaydi? bdv = dv.Al("belge", b.Id);
        if (bdv != null)
        {
            p.Children.Add(Ui.Metin($"Döviz karşılığı: {bdv.DovizTutar:#,##0.00} {bdv.Kod} (kur {bdv.Kur:0.####})", 12.5, "Metin2"));
            KurFarki? kf = dv.KurFarkiHesapla(b.Id);
            // Only a positive exchange difference is shown. Its direction (income or expense)
            // comes from Lehimize, not from the sign.
            if (kf != null && kf.KurFarkiKurus > 0)
            {
                p.Children.Add(Ui.Uyari($"Kur farkı: {Para.Yaz(kf.KurFarkiKurus)} {(kf.Lehimize ? "lehimize (gelir)" : "aleyhimize (gider)")} — kapanan {kf.KapananDoviz:0.##} {kf.Kod}. {string.Join(" · ", kf.Ayrinti)}",
                                       "bilgi"));
                if (Yazabilir("muhasebe", "muhasebe.yaz"))
                    d.Add(Ui.Dugme("Kur farkı belgesi…", () =>
                    {
                        // Defaults the VAT answer to "20"; a cancelled prompt returns null and
                        // aborts silently.
                        string? vp = Ui.Sor("Kur farkı belgesi",
                            Para.Yaz(kf.KurFarkiKurus) + " tutarında " + (kf.Lehimize ? "gelir" : "gider") + " belgesi oluşturulacak. KDV oranı (0, 1, 10, 20):",
                            "20");
                        if (vp == null) return;
                        // Accepts only 0, 1, 10 or 20; "18" or "abc" raises IsKuraliHatasi instead
                        // of creating a document.
                        if (!int.TryParse(vp, out int vkdv) || vkdv is not (0 or 1 or 10 or 20)) throw new IsKuraliHatasi("KDV oranı 0, 1, 10 ya da 20 olmalı.");
                        // The difference document is dated today, and its number is shown in the
                        // notification.
                        Bildirim.Goster(dv.KurFarkiBelgesi(b.Id, vkdv, Bugun).No + " kur farkı belgesi oluşturuldu.");
                        PanelKapat();
                        Yenile();
                    }, ipucu: "Resmî kur farkı faturası ayrıca düzenlenir; program kaydını tutar"));
            }
        }

        // Width is set before PanelAc so the panel opens at 820.
        PanelGenislik = 820;
        PanelAc(b.No + " · " + MuhasebeServisi.TurAd(b.Tur), p, d.ToArray());
    }

    /// <summary>
    /// Copies header fields and lines for Kopyala. Line Ids and Sira, PersonelId and ProjeId are
    /// not copied; Durum is copied, while Id is reset by the caller.
    /// </summary>
    private static Belge Kopya(Belge b) => new()
    {
        Id = b.Id, Tur = b.Tur, BelgeNo = b.BelgeNo, Tarih = b.Tarih, Vade = b.Vade, CariId = b.CariId,
        KategoriId = b.KategoriId, SantiyeId = b.SantiyeId, Aciklama = b.Aciklama, KdvDahil = b.KdvDahil,
        IndirimKurus = b.IndirimKurus, Durum = b.Durum,
        Kalemler = b.Kalemler.OrderBy(k => k.Sira).Select(k => new BelgeKalem
        {
            Aciklama = k.Aciklama, Miktar = k.Miktar, Birim = k.Birim, BirimFiyatKurus = k.BirimFiyatKurus,
            KdvOran = k.KdvOran, IndirimKurus = k.IndirimKurus, UrunId = k.UrunId, DepoId = k.DepoId
        }).ToList()
    };

    /// <summary>
    /// Builds a right-aligned two-column grid of labels and amounts. With ind = 0 it has four rows
    /// (indices 0 to 3), and the VAT-inclusive note, if any, goes in row 4 spanning both columns.
    /// </summary>
    private static Grid Toplamlar(long ara, long ind, long matrah, long kdv, long genel, bool dahil)
    {
        Grid g = new() { Margin = new Thickness(0, 10, 0, 6), HorizontalAlignment = HorizontalAlignment.Right };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        // Each tuple holds the label, the formatted amount, and whether the row is the emphasised
        // grand total.
        var satirlar = new List<(string a, string d, bool k)> { ("Ara toplam (KDV hariç)", Para.Yaz(ara), false) };
        // The discount row appears only for a positive discount and is prefixed with a minus sign.
        if (ind > 0) satirlar.Add(("İndirim", "− " + Para.Yaz(ind), false));
        satirlar.Add(("Matrah", Para.Yaz(matrah), false));
        satirlar.Add(("KDV", Para.Yaz(kdv), false));
        satirlar.Add(("Genel toplam", Para.Yaz(genel), true));
        for (int i = 0; i < satirlar.Count; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            (string a, string d, bool k) = satirlar[i];
            // Only the grand total row uses larger, heavier text.
            TextBlock lb = Ui.Metin(a, k ? 14 : 12.5, k ? "Metin" : "Metin2", k ? FontWeights.SemiBold : FontWeights.Normal);
            lb.Margin = new Thickness(0, 2, 16, 2);
            TextBlock val = Ui.Metin(d, k ? 15 : 13, "Metin", k ? FontWeights.Bold : FontWeights.Normal);
            val.TextAlignment = TextAlignment.Right;
            val.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(lb, i); Grid.SetRow(val, i); Grid.SetColumn(val, 1);
            g.Children.Add(lb); g.Children.Add(val);
        }
        if (dahil)
        {
            // The row just added has index satirlar.Count, which places the note below every
            // amount row.
            g.RowDefinitions.Add(new RowDefinition());
            TextBlock n = Ui.Metin("Fiyatlar KDV dahil girildi.", 11, "Metin3");
            Grid.SetRow(n, satirlar.Count); Grid.SetColumnSpan(n, 2);
            g.Children.Add(n);
        }
        return g;
    }

    // ── Tahsilat / ödeme ─────────────────────────────────────────────────────

    private void OdemeFormu(Belge b, long kalan)
    {
        // Decides between a Tahsilat and an Odeme movement and the matching labels.
        bool giris = MuhasebeServisi.Giris(b.Tur);
        // Amount defaults to the full remaining value; entering less records a partial payment.
        Form f = new Form().Para("tutar", "Tutar (kalan tamamı ya da bir kısmı)", kalan, true)
            .Tarih("tarih", "Tarih", Bugun, true);
        // The OdemeBlok adds method and account fields to the same form under the "o" prefix and
        // later reads them back with Oku.
        OdemeBlok ob = new(f, giris, "o");
        f.CokSatir("aciklama", "Açıklama");
        // Döviz karşılığı varsa kur farkı bu kurla alınır.
        DovizServisi dv = new(Db, O);
        DovizKaydi? bdv = dv.Al("belge", b.Id);
        // If the document has a currency record, a rate field is added. It defaults to today's
        // stored rate for that code, or to the document's own rate when none exists for today.
        if (bdv != null) f.Miktar("kur", bdv.Kod + " kuru (bu ödemenin)", dv.Kur(Bugun, bdv.Kod) ?? bdv.Kur, true, "Kur farkı bu kurla hesaplanır");
        FormPaneli(giris ? "Tahsilat ekle" : "Ödeme ekle", f, () =>
        {
            long tutar = f.Para("tutar");
            // Reads method and account into an OdemeParcasi carrying the entered amount.
            OdemeParcasi op = ob.Oku(tutar);
            var h = new Veri.Hareket
            {
                Tur = giris ? HareketTuru.Tahsilat : HareketTuru.Odeme, Tarih = f.TarihZorunlu("tarih"),
                HesapId = op.HesapId ?? 0, BelgeId = b.Id, TutarKurus = tutar,
                Aciklama = f.Metin("aciklama")
            };
            // The saved movement is returned so its Id can be linked to the currency below.
            Veri.Hareket h2 = new FinansGirisServisi(Db, O).OdemeKaydet(h, op);
            // Links the payment to the document's currency code at the rate entered on this form.
            if (bdv != null) dv.Bagla("hareket", h2.Id, bdv.Kod, f.Miktar("kur"));
            // With kalan 1,000,000 kuruş and tutar 400,000, the message adds that the remaining
            // 600,000 kuruş stays open; a full payment adds nothing.
            Bildirim.Goster((giris ? "Tahsilat kaydedildi." : "Ödeme kaydedildi.") + (tutar < kalan ? " Kalan " + Para.Yaz(kalan - tutar) + " açık." : ""));
            return true;
        }, ust: Ui.Uyari(b.No + " · kalan " + Para.Yaz(kalan), "bilgi"));
    }

    private void ParcaliFormu(Belge b, long kalan)
    {
        // Same direction rule as OdemeFormu: collection for incoming document types, payment
        // otherwise.
        bool giris = MuhasebeServisi.Giris(b.Tur);
        // One group id per form opening, "PO-" plus 16 hex characters of a new GUID. Every part
        // saved from this form carries it.
        string grup = "PO-" + Guid.NewGuid().ToString("N")[..16];
        Form f = new Form().Tarih("tarih", "Tarih", Bugun, true);
        var bloklar = new List<OdemeBlok>();
        // Four fixed parts. Part 1 is required and defaults to the full remaining amount with
        // method "nakit"; parts 2 to 4 are optional, default to "havale" and sit under the
        // advanced section.
        for (int i = 1; i <= 4; i++)
        {
            if (i == 2) f.Gelismis("2.–4. parça (isteğe bağlı)");
            f.Para("t" + i, $"{i}. parça tutarı", i == 1 ? kalan : null, i == 1);
            bloklar.Add(new OdemeBlok(f, giris, "p" + i, i == 1 ? "nakit" : "havale", true));
        }
        TextBlock ozet = Ui.Metin("", 12.5, "Metin2");
        // Recomputes the sum of filled parts. With kalan 10,000, parts 4,000 + 6,000 give "belge
        // kapanır", 4,000 + 5,000 leaves 1,000 open, and 4,000 + 7,000 shows the exceeds warning.
        void Ozet()
        {
            long toplam = 0;
            for (int i = 1; i <= 4; i++) toplam += f.ParaBos("t" + i) ?? 0;
            ozet.Text = "Parçalar toplamı " + Para.Yaz(toplam) + " · belgenin kalanı " + Para.Yaz(kalan) +
                        (toplam > kalan ? " — TOPLAM KALANI AŞIYOR" : toplam < kalan
                            ? " · " + Para.Yaz(kalan - toplam) + " açık kalır" : " · belge kapanır");
        }
        // Every form change refreshes the summary, wrapped in Ui.Guvenli.
        f.Degisti += () => Ui.Guvenli(Ozet);
        // Runs once so the summary is filled before the user edits anything.
        Ozet();
        var ust = Ui.Dikey(
            Ui.Uyari(b.No + " · kalan " + Para.Yaz(kalan) + ". Vadeli / açık hesap parçası ödeme oluşturmaz; o kısım vadeyle açık kalır.", "bilgi"),
            ozet);
        FormPaneli("Parçalı " + (giris ? "tahsilat" : "ödeme"), f, () =>
        {
            // All parts share one date and the group id created when the form opened.
            var girdi = new ParcaliOdemeGirdisi { BelgeId = b.Id, Tarih = f.TarihZorunlu("tarih"), Grup = grup };
            for (int i = 1; i <= 4; i++)
            {
                // Empty or zero parts are skipped, so only parts with a positive amount are sent,
                // each read from its own OdemeBlok.
                long t = f.ParaBos("t" + i) ?? 0;
                if (t > 0) girdi.Parcalar.Add(bloklar[i - 1].Oku(t));
            }
            List<Veri.Hareket> kayit = new FinansGirisServisi(Db, O).ParcaliOdemeKaydet(girdi);
            // Reports how many movements were saved and their total amount.
            Bildirim.Goster($"{kayit.Count} parça kaydedildi ({Para.Yaz(kayit.Sum(x => x.TutarKurus))}).");
            return true;
        }, "Kaydet", ust);
        PanelGenislik = 760;
    }

    /// <summary>
    /// Controls for one line row. Urun is created even when stock is off and is then never placed
    /// in the grid, so SatirdanKalem and Kaydet read a null product from it.
    /// </summary>
    private sealed class KalemSatiri
    {
        public TextBox Aciklama = new() { MinWidth = 160 }, Miktar = new() { Width = 70, TextAlignment = TextAlignment.Right, Text = "1" },
                       Birim = new() { Width = 64, Text = "adet" }, Fiyat = new() { Width = 110, TextAlignment = TextAlignment.Right },
                       Indirim = new() { Width = 90, TextAlignment = TextAlignment.Right };
        public ComboBox Kdv = new() { Width = 74 }, Urun = new() { Width = 170, IsEditable = true, IsTextSearchEnabled = true };
        public Grid Satir = new() { Margin = new Thickness(0, 0, 0, 6) };
    }

    // ── Belge formu ──────────────────────────────────────────────────────────

    private void Duzenle(Belge b)
    {
        // An existing document with any recorded payment is treated as paid, which later locks the
        // lines and key fields.
        bool odenmis = b.Id != 0 && M.Odenen(b.Id) > 0;
        bool giris = MuhasebeServisi.Giris(b.Tur);
        // Product selection per line is offered only for sales and purchase documents when the
        // stok module is on.
        bool stoklu = (b.Tur is BelgeTuru.Satis or BelgeTuru.Alis) && O.ModulAcik("stok");
        // Cari is required only for sales and purchases. Categories are income or expense
        // depending on the document direction.
        Form f = new Form().Tarih("tarih", "Belge tarihi", b.Tarih, true).Tarih("vade", "Vade", b.Vade)
            .Secim("cari", b.Tur == BelgeTuru.Alis ? "Tedarikçi" : "Cari (müşteri / tedarikçi)", Sayfa.Cariler(true),
                   b.CariId, zorunlu: b.Tur is BelgeTuru.Satis or BelgeTuru.Alis, aranabilir: true)
            .Metin("belgeNo", "Belge / fatura no", b.BelgeNo, ipucu: "Karşı tarafın ya da resmî belgenin numarası")
            .Secim("kategori", "Kategori / alt kategori", Sayfa.Kategoriler(giris ? KategoriTuru.Gelir : KategoriTuru.Gider, b.KategoriId),
                   b.KategoriId, ipucu: "Yazarak arayın; sık kullanılanlar önce", aranabilir: true)
            .Secim("hazir", "Hazır açıklama", [], null, ipucu: "Seçince açıklamaya yazılır (Ayarlar › Kategoriler ve hazır açıklamalar)", aranabilir: true)
            .Secim("santiye", "Şantiye (isteğe bağlı)", O.ModulAcik("santiye") ? Sayfa.Santiyeler() : new(), b.SantiyeId)
            .CokSatir("aciklama", "Özel açıklama", b.Aciklama)
            .Onay("hazirKaydet", "Bu açıklamayı hazır açıklamalara ekle")
            .Onay("kdvDahil", "Fiyatlar KDV dahil", b.KdvDahil)
            .Para("indirim", "Belge altı indirim (KDV hariç)", b.IndirimKurus != 0 ? b.IndirimKurus : null);
        // The şantiye field stays defined but hidden when its module is off, so Kaydet can still
        // read it.
        if (!O.ModulAcik("santiye")) f.Gorunur("santiye", false);

        FinansGirisServisi FG = new(Db, O);
        // Category type used for both the preset-description lookup and for saving a new preset.
        KategoriTuru katTur = giris ? KategoriTuru.Gelir : KategoriTuru.Gider;
        // Personel — masraf / maaş / avans / ödeme fişinin kime ait olduğu.
        if (O.ModulAcik("personel"))
            f.Secim("personel", "İlgili personel (isteğe bağlı)",
                    Sayfa.Personeller(), b.PersonelId, aranabilir: true);
        // Proje — bu fişi bir projeye bağlamak için.
        if (O.ModulAcik("proje"))
            f.Secim("proje", "İlgili proje (isteğe bağlı)",
                    Db.Projeler.AsNoTracking().Where(x => x.Durum != ProjeDurumu.Iptal || x.Id == b.ProjeId).OrderBy(x => x.Kod)
                      .Select(x => new Secenek(x.Id, x.Kod + " · " + x.Ad)).ToList(),
                    b.ProjeId, aranabilir: true);
        // Reloads up to 80 preset descriptions for the selected category; runs on every category
        // change and once initially.
        void KatKutusu()
        {
            f.SecenekleriYenile("hazir", FG.Aciklamalar(katTur, f.SeciliId("kategori")).Take(80).Select(a => new Secenek(a.Id, a.Metin)), true);
        }
        ((ComboBox)f.Kontrol("kategori")).SelectionChanged += (_, _) => Ui.Guvenli(KatKutusu);
        KatKutusu();
        ((ComboBox)f.Kontrol("hazir")).SelectedIndex = 0;

        // Payment options exist only for new documents; when editing, ob stays null and no payment
        // is recorded on save.
        OdemeBlok? ob = null;
        if (b.Id == 0)
        {
            // "bekliyor" is the default; "parcali" saves the document first and opens the
            // split-payment form afterwards.
            f.Secim("odeme", "Ödeme durumu", new[]
            {
                new Secenek("bekliyor", "Ödenmedi / bekliyor"),
                new Secenek("vadeli", "Vadeli / açık hesap (vade + cari)"),
                new Secenek("tam", giris ? "Tamamı tahsil edildi" : "Tamamı ödendi"),
                new Secenek("kismi", giris ? "Bir kısmı tahsil edildi" : "Bir kısmı ödendi"),
                new Secenek("parcali", "Parçalı (kaydettikten sonra parçaları girin)")
            }, "bekliyor", true, false)
             .Para("otutar", giris ? "Tahsil edilen tutar" : "Ödenen tutar");
            OdemeBlok odemeBlok = new(f, giris, "o");
            ob = odemeBlok;
            // Shows the payment block for "tam" and "kismi", the amount field only for "kismi",
            // and makes vade required for "vadeli". For example, choosing "vadeli" on an expense
            // makes both vade and cari required.
            void OdemeGorunum()
            {
                string o = f.SeciliMetin("odeme");
                odemeBlok.Gorunur(o == "tam" || o == "kismi");
                f.Gorunur("otutar", o == "kismi", true);
                f.ZorunluYap("vade", o == "vadeli");
                f.ZorunluYap("cari", b.Tur is BelgeTuru.Satis or BelgeTuru.Alis || o == "vadeli");
            }
            ((ComboBox)f.Kontrol("odeme")).SelectionChanged += (_, _) => Ui.Guvenli(OdemeGorunum);
            OdemeGorunum();
        }

        // Yeni gelir / gider belgesinde cari ya da açıklamadan kategori önerisi.
        if (b.Id == 0 && b.Tur is BelgeTuru.Gelir or BelgeTuru.Gider)
        {
            // Category suggestion is wired only for new income or expense documents, on cari
            // change and when the description loses focus.
            ComboBox? kcb = f.Kontrol("kategori") as ComboBox;
            if (kcb != null)
            {
                void KategoriTahminEt()
                {
                    // Never overrides a category the user has already chosen with a real value.
                    if (kcb.SelectedItem is Secenek { Deger: not null }) return;
                    KategoriOnerisi? oneri = new AkilliIslemServisi(Db, O).KategoriOner(b.Tur, f.Metin("aciklama"), f.SeciliId("cari")).FirstOrDefault();
                    if (oneri == null) return;
                    // Selects the option whose value equals the suggested category id and puts the
                    // reason in the tooltip.
                    kcb.SelectedItem = kcb.Items.OfType<Secenek>().FirstOrDefault(x => Equals(x.Deger, oneri.KategoriId));
                    kcb.ToolTip = "Öneri: " + oneri.Neden;
                }
                var cb = f.Kontrol("cari") as ComboBox;
                if (cb != null) cb.SelectionChanged += (_, _) => Ui.Guvenli(KategoriTahminEt);
                ((Control)f.Kontrol("aciklama")).LostFocus += (_, _) => Ui.Guvenli(KategoriTahminEt);
            }
        }

        DovizServisi dvs = new(Db, O);
        // New documents start with no currency; existing ones preload their stored code and rate.
        DovizKaydi? bdv = b.Id == 0 ? null : dvs.Al("belge", b.Id);
        f.Secim("doviz", "Döviz karşılığı (isteğe bağlı)",
                DovizServisi.Kodlar.Select(k => new Secenek(k, k)), bdv?.Kod,
                ipucu: "Defter TL; döviz cari takibi ve kur farkı için")
            .Miktar("kur", "Kur (1 döviz = TL)", bdv?.Kur, false, "Boşsa kayıtlı son kur kullanılır");
        // The draft checkbox is offered only for new or draft documents, and starts checked only
        // when editing an existing draft.
        if (b.Id == 0 || b.Durum == BelgeDurumu.Taslak)
            f.Onay("taslak", "Taslak olarak kaydet (raporlara girmez)", b.Durum == BelgeDurumu.Taslak && b.Id != 0);

        List<KalemSatiri> satirlar = new();
        StackPanel kalemKap = new();
        TextBlock toplam = Ui.Metin("", 13, "Metin", FontWeights.SemiBold);
        toplam.HorizontalAlignment = HorizontalAlignment.Right;
        var kdvler = Sayfa.KdvOranlari();
        var urunler = stoklu ? Sayfa.Urunler() : new List<Secenek>();

        // Live totals preview. Unparseable values count as 0, the document discount is read from
        // the "indirim" field, and any exception just blanks the total instead of interrupting
        // typing.
        void Onizleme()
        {
            try
            {
                var k = satirlar.Select(s =>
                {
                    var v = new BelgeKalem { Aciklama = "x" };
                    v.Miktar = Miktar.Oku(s.Miktar.Text, out decimal m) ? m : 0m;
                    v.BirimFiyatKurus = Para.Oku(s.Fiyat.Text, out long fy) ? fy : 0;
                    v.IndirimKurus = Para.Oku(s.Indirim.Text, out long id) ? id : 0;
                    v.KdvOran = (s.Kdv.SelectedItem as Secenek)?.Deger is int x ? x : 0;
                    return v;
                }).ToList();
                long ara = Para.Oku(((TextBox)f.Kontrol("indirim")).Text, out long i) ? i : 0;
                BelgeToplam t = MuhasebeServisi.Hesapla(k, ((CheckBox)f.Kontrol("kdvDahil")).IsChecked == true, ara);
                toplam.Text = $"Matrah {Para.Yaz(t.Matrah)}   ·   KDV {Para.Yaz(t.Kdv)}   ·   Genel toplam {Para.Yaz(t.Genel)}";
            }
            catch { toplam.Text = ""; }
        }

        // Text edits in line boxes both refresh the totals and call TaslakDegisti; combo changes
        // only refresh the totals.
        void MetinDegisti(object sender, TextChangedEventArgs e)
        {
            Onizleme();
            TaslakDegisti();
        }

        void SecimDegisti(object sender, SelectionChangedEventArgs e) => Onizleme();

        // Creates one row, appends it to both satirlar and kalemKap so their indexes stay aligned,
        // and fills it from k when given.
        void SatirEkle(BelgeKalem? k)
        {
            KalemSatiri s = new();
            s.Kdv.ItemsSource = kdvler;
            // VAT defaults to the line's rate, or 20 for a blank row, and falls back to the last
            // option if no option matches.
            s.Kdv.SelectedItem = kdvler.FirstOrDefault(x => Equals(x.Deger, k?.KdvOran ?? 20)) ?? kdvler.LastOrDefault();
            if (k != null)
            {
                s.Aciklama.Text = k.Aciklama;
                s.Miktar.Text = Miktar.Yaz(k.Miktar);
                s.Birim.Text = k.Birim;
                s.Fiyat.Text = Para.Sayi(k.BirimFiyatKurus);
                // A zero line discount shows as an empty box rather than "0".
                s.Indirim.Text = k.IndirimKurus > 0 ? Para.Sayi(k.IndirimKurus) : "";
            }
            var kolonlar = new List<(FrameworkElement e, GridLength w, string ad)>
            {
                (s.Aciklama, new GridLength(1, GridUnitType.Star), "Açıklama"),
                (s.Miktar, GridLength.Auto, "Miktar"),
                (s.Birim, GridLength.Auto, "Birim"),
                (s.Fiyat, GridLength.Auto, "Birim fiyat"),
                (s.Indirim, GridLength.Auto, "İndirim"),
                (s.Kdv, GridLength.Auto, "KDV")
            };
            if (stoklu)
            {
                List<Secenek> secenekler = new[] { new Secenek(null, "— stoksuz —") }.Concat(urunler).ToList();
                s.Urun.ItemsSource = secenekler;
                // Preselects the line's product, or the "— stoksuz —" entry when there is none or
                // it is not in the list.
                s.Urun.SelectedItem = secenekler.FirstOrDefault(x => Equals(x.Deger, k?.UrunId)) ?? secenekler[0];
                s.Urun.SelectionChanged += (_, _) =>
                {
                    // Choosing a product always sets the unit, sets description and price only if
                    // empty (sales price for incoming documents, purchase price otherwise), and
                    // sets VAT only if a matching rate option exists.
                    if ((s.Urun.SelectedItem as Secenek)?.Deger is not int uid) return;
                    Urun? u = Db.Urunler.AsNoTracking().FirstOrDefault(x => x.Id == uid);
                    if (u == null) return;
                    if (s.Aciklama.Text == "") s.Aciklama.Text = u.Ad;
                    s.Birim.Text = u.Birim;
                    if (s.Fiyat.Text == "") s.Fiyat.Text = Para.Sayi(giris ? u.SatisFiyatKurus : u.AlisFiyatKurus);
                    s.Kdv.SelectedItem = kdvler.FirstOrDefault(x => Equals(x.Deger, u.KdvOran)) ?? s.Kdv.SelectedItem;
                };
                // The product column goes first, before the description.
                kolonlar.Insert(0, (s.Urun, GridLength.Auto, "Stok ürünü"));
            }
            Button sil = Ui.Dugme("✕", () =>
            {
                // The last remaining row cannot be removed, so the form always keeps at least one
                // line.
                if (satirlar.Count > 1)
                {
                    satirlar.Remove(s);
                    kalemKap.Children.Remove(s.Satir);
                    Onizleme();
                    TaslakDegisti();
                }
            }, "HayaletDugme", "Kalemi kaldır");
            sil.Margin = new Thickness(0);
            sil.Padding = new Thickness(8, 4, 8, 4);
            Button kopya = Ui.Dugme("⧉", () => SatirKopyala(s), "HayaletDugme", "Kalemi kopyala (Ctrl+D)");
            kopya.Margin = new Thickness(0, 0, 4, 0);
            kopya.Padding = new Thickness(8, 4, 8, 4);
            // Copy and remove buttons take the last two columns and get no automation name or
            // tooltip from this loop.
            kolonlar.Add((kopya, GridLength.Auto, ""));
            kolonlar.Add((sil, GridLength.Auto, ""));
            s.Satir.Tag = s;
            // Lays out the columns in order. Text boxes get the TextChanged preview hook, and
            // every combo except the product combo gets the selection hook; product changes
            // already edit text boxes, which trigger it.
            for (int h = 0; h < kolonlar.Count; h++)
            {
                s.Satir.ColumnDefinitions.Add(new ColumnDefinition { Width = kolonlar[h].w });
                FrameworkElement e = kolonlar[h].e;
                e.Margin = new Thickness(0, 0, 6, 0);
                Grid.SetColumn(e, h);
                s.Satir.Children.Add(e);
                if (kolonlar[h].ad != "") Ui.AutomationAdi(e, kolonlar[h].ad);
                if (e is TextBox tb)
                {
                    tb.TextChanged += MetinDegisti;
                    tb.ToolTip = kolonlar[h].ad;
                }
                if (e is ComboBox kutu && kutu != s.Urun) kutu.SelectionChanged += SecimDegisti;
            }
            satirlar.Add(s);
            kalemKap.Children.Add(s.Satir);
        }

        // SatirEkle appends at the end, so the copy is moved to right after its source in both the
        // panel and the list. Copying A in A, B, C gives A, A', B, C.
        void SatirKopyala(KalemSatiri s)
        {
            SatirEkle(SatirdanKalem(s));
            KalemSatiri yeni = satirlar[^1];
            kalemKap.Children.Remove(yeni.Satir);
            kalemKap.Children.Insert(kalemKap.Children.IndexOf(s.Satir) + 1, yeni.Satir);
            satirlar.Remove(yeni);
            satirlar.Insert(satirlar.IndexOf(s) + 1, yeni);
            yeni.Aciklama.Focus();
            yeni.Aciklama.SelectAll();
            Onizleme();
            TaslakDegisti();
        }

        // Parses clipboard text into lines; if nothing parses, the first error or a default
        // message is shown and nothing changes.
        void Yapistir()
        {
            (List<KalemTaslagi> kalemler, List<string> hatalar) = KalemYapistirma.Coz(Clipboard.ContainsText() ? Clipboard.GetText() : "");
            if (kalemler.Count == 0)
            {
                Bildirim.Goster(hatalar.FirstOrDefault() ?? "Panoda kalem bulunamadı.", BildirimTuru.Uyari);
                return;
            }
            // A single untouched row (no description, no price) is replaced by the pasted lines
            // instead of staying on top.
            if (satirlar.Count == 1 && satirlar[0].Aciklama.Text == "" && satirlar[0].Fiyat.Text == "")
            {
                kalemKap.Children.Clear();
                satirlar.Clear();
            }
            // Missing VAT from the clipboard defaults to 20; pasted lines never carry a product.
            foreach (KalemTaslagi t in kalemler)
                SatirEkle(new BelgeKalem
                {
                    Aciklama = t.Aciklama, Miktar = t.Miktar, Birim = t.Birim, BirimFiyatKurus = t.BirimFiyatKurus,
                    IndirimKurus = t.IndirimKurus, KdvOran = t.KdvOran ?? 20
                });
            Onizleme();
            TaslakDegisti();
            // Reports the pasted count and up to three unread-line messages, as a warning when any
            // line failed.
            Bildirim.Goster($"{kalemler.Count} kalem yapıştırıldı." + (hatalar.Count > 0 ? $" {hatalar.Count} satır okunamadı: {string.Join(" ", hatalar.Take(3))}" : ""),
                hatalar.Count > 0 ? BildirimTuru.Uyari : BildirimTuru.Olumlu);
        }

        void HazirSecildi()
        {
            // Only options with an int value count; the placeholder or an empty selection does
            // nothing.
            if (((ComboBox)f.Kontrol("hazir")).SelectedItem is not Secenek { Deger: int } secim) return;
            TextBox kutu = (TextBox)f.Kontrol("aciklama");
            // Overwrites the description only if it is empty or still equals the preset last
            // inserted (kept in Tag), so text the user typed is never replaced. The first line's
            // description follows the same rule.
            if (kutu.Text.Trim().Length == 0 || kutu.Tag as string == kutu.Text) { kutu.Text = secim.Ad; kutu.Tag = secim.Ad; }
            if (satirlar.Count > 0)
            {
                TextBox ilk = satirlar[0].Aciklama;
                if (ilk.Text.Trim().Length == 0 || ilk.Tag as string == ilk.Text) { ilk.Text = secim.Ad; ilk.Tag = secim.Ad; }
            }
        }

        void YeniKalem()
        {
            SatirEkle(null);
            satirlar[^1].Aciklama.Focus();
            TaslakDegisti();
        }

        // Handled on the lines panel's PreviewKeyDown: Ctrl+Enter adds a line, Ctrl+D copies the
        // focused line, and Ctrl+Shift+V pastes.
        void Kisayol(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                YeniKalem();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Ctrl+D acts only when focus is inside a line row; otherwise the key passes
                // through.
                KalemSatiri? odakli = satirlar.FirstOrDefault(x => x.Satir.IsKeyboardFocusWithin);
                if (odakli != null)
                {
                    SatirKopyala(odakli);
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key == Key.V && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                Yapistir();
                e.Handled = true;
            }
        }

        bool Kaydet()
        {
            List<BelgeKalem> kalemler = satirlar.Select((s, i) =>
            {
                if (!Miktar.Oku(s.Miktar.Text, out decimal miktar)) throw new IsKuraliHatasi($"{i + 1}. kalemde miktar geçersiz.");
                if (!Para.Oku(s.Fiyat.Text, out long fiyat)) throw new IsKuraliHatasi($"{i + 1}. kalemde birim fiyat geçersiz.");
                long indirim = 0;
                if (s.Indirim.Text.Trim() != "" && !Para.Oku(s.Indirim.Text, out indirim)) throw new IsKuraliHatasi($"{i + 1}. kalemde indirim geçersiz.");
                return new BelgeKalem
                {
                    Aciklama = s.Aciklama.Text, Miktar = miktar, Birim = s.Birim.Text, BirimFiyatKurus = fiyat, IndirimKurus = indirim,
                    KdvOran = (s.Kdv.SelectedItem as Secenek)?.Deger is int kdv ? kdv : 0,
                    UrunId = (s.Urun.SelectedItem as Secenek)?.Deger as int?
                };
            }).ToList();
            // Personnel and project are read only if those fields were added, that is, when their
            // modules are on.
            Belge girdi = new()
            {
                Id = b.Id, Tur = b.Tur, Tarih = f.TarihZorunlu("tarih"), Vade = f.Tarih("vade"), CariId = f.SeciliId("cari"),
                BelgeNo = f.Metin("belgeNo"), KategoriId = f.SeciliId("kategori"), SantiyeId = f.SeciliId("santiye"),
                PersonelId = f.AlanVar("personel") ? f.SeciliId("personel") : null,
                ProjeId = f.AlanVar("proje") ? f.SeciliId("proje") : null,
                Aciklama = f.Metin("aciklama"), KdvDahil = f.Onay("kdvDahil"), IndirimKurus = f.Para("indirim"), Kalemler = kalemler
            };
            // The draft flag is honoured only for new or draft documents; for a finalised document
            // it is always false.
            bool taslak = (b.Id == 0 || b.Durum == BelgeDurumu.Taslak) && f.Onay("taslak");
            // The payment choice applies only to a new document that is not saved as a draft.
            string odeme = b.Id == 0 && !taslak ? f.SeciliMetin("odeme") : "";
            if (odeme == "vadeli")
            {
                if (girdi.Vade == null) throw new IsKuraliHatasi("Vadeli / açık hesap için vade tarihini seçin.");
                if (girdi.CariId == null) throw new IsKuraliHatasi("Vadeli / açık hesap için cari seçin (kime borçlu / alacaklı olduğunuz).");
            }
            long odenen = odeme == "kismi" ? f.Para("otutar") : 0;
            if (odeme == "kismi" && odenen <= 0) throw new IsKuraliHatasi("Ödenen tutarı yazın.");
            // ob is non-null here because a non-empty odeme implies b.Id == 0, the only case where
            // the block was built. The amount set here is replaced before saving.
            OdemeParcasi? op = odeme is "tam" or "kismi" ? ob!.Oku(0) : null;
            if (b.Id == 0 && !taslak)
            {
                // Recomputes the grand total. A partial payment must be strictly smaller; with
                // genel 1,000 an entered 1,000 is rejected and the user is pointed to "Tamamı
                // ödendi".
                long genel = MuhasebeServisi.Hesapla(kalemler, girdi.KdvDahil, girdi.IndirimKurus).Genel;
                if (odeme == "kismi" && odenen >= genel)
                    throw new IsKuraliHatasi("Kısmi ödeme belge toplamından küçük olmalı (tamamı ödendiyse 'Tamamı ödendi' seçin).");
                // Asks before saving if a document of the same type, day, total, category and cari
                // already exists. Declining returns false and keeps the form open.
                Belge? mukerrer = FG.OlasiMukerrer(b.Tur, girdi.Tarih, genel, girdi.KategoriId, girdi.CariId, 0);
                if (mukerrer != null && !Ui.Onayla("Olası mükerrer kayıt",
                        mukerrer.No + " aynı gün, aynı tutar (" + Para.Yaz(genel) + ") ve aynı kategoriyle zaten kayıtlı. Aynı işlem iki kez girilmesin diye soruyoruz. Yine de kaydedilsin mi?",
                        "Yine de kaydet", false))
                    return false;
            }
            Belge? kaydedilen = null;
            // Groups the document save, currency link and up-front payment in one Db.Islem call. A
            // missing rate throws inside it after BelgeKaydet.
            Db.Islem(() =>
            {
                Belge kayit = M.BelgeKaydet(girdi, taslak);
                string? doviz = f.Secili<string>("doviz");
                if (!string.IsNullOrEmpty(doviz))
                {
                    // The rate comes from the form, otherwise the stored rate for the document
                    // date, otherwise an IsKuraliHatasi asks the user to enter or fetch one.
                    decimal kur = f.MiktarBos("kur") ?? dvs.Kur(kayit.Tarih, doviz)
                        ?? throw new IsKuraliHatasi(doviz + " kuru yok: kuru yazın ya da Finans analizi › Kurlar'dan TCMB kurlarını alın.");
                    dvs.Bagla("belge", kayit.Id, doviz, kur);
                }
                if (op != null)
                {
                    // "tam" uses the saved document's GenelKurus as computed by BelgeKaydet;
                    // "kismi" uses the entered amount.
                    long tutar = odeme == "tam" ? kayit.GenelKurus : odenen;
                    op.TutarKurus = tutar;
                    FG.OdemeKaydet(new Veri.Hareket
                    {
                        Tur = giris ? HareketTuru.Tahsilat : HareketTuru.Odeme, Tarih = kayit.Tarih,
                        HesapId = op.HesapId ?? 0, BelgeId = kayit.Id, TutarKurus = tutar, Aciklama = "Belgeyle birlikte"
                    }, op);
                }
                kaydedilen = kayit;
            });
            // Records use of the chosen preset only after the save succeeded.
            if (f.SeciliId("hazir") is int hazirId) FG.AciklamaKullanildi(hazirId);
            // Saves the description as a preset only when checked and at least two characters
            // after trimming. A business-rule rejection is ignored so it cannot undo a completed
            // save.
            if (f.Onay("hazirKaydet") && girdi.Aciklama.Trim().Length >= 2)
            {
                try
                {
                    FG.AciklamaKaydet(new HazirAciklama { Tur = katTur, KategoriId = girdi.KategoriId, Metin = girdi.Aciklama.Trim(), Aktif = true });
                }
                catch (IsKuraliHatasi) { }
            }
            if (odeme == "parcali" && kaydedilen != null)
            {
                Belge kb = kaydedilen;
                // Queued at Background priority so the split-payment form opens after this form's
                // save handling finishes, using the saved total as the remaining amount.
                Dispatcher.BeginInvoke(new Action(() => Ui.Guvenli(() => ParcaliFormu(kb, kb.GenelKurus))), DispatcherPriority.Background);
            }
            Bildirim.Goster(taslak ? "Taslak kaydedildi." : "Belge kaydedildi.");
            // For finalised incoming documents with a cari, warns when the cari's risk total
            // exceeds its limit; the save itself is not affected.
            if (!taslak && giris && girdi.CariId is int cariId)
            {
                RiskDurumu? risk = new FinansAnalizServisi(Db, O).Risk(cariId, 0);
                if (risk != null && risk.Asti)
                    Bildirim.Goster($"{risk.Cari}: risk limiti aşıldı (açık alacak + çek/senet {Para.Yaz(risk.Toplam)} > limit {Para.Yaz(risk.Limit)}).", BildirimTuru.Uyari);
            }
            return true;
        }

        // Header field changes, for example the VAT-inclusive box or the discount, also refresh
        // the preview.
        f.Degisti += Onizleme;
        // Loads existing lines in Sira order and guarantees at least one row.
        foreach (BelgeKalem k in b.Kalemler.OrderBy(x => x.Sira)) SatirEkle(k);
        if (satirlar.Count == 0) SatirEkle(null);
        ((ComboBox)f.Kontrol("hazir")).SelectionChanged += (_, _) => Ui.Guvenli(HazirSecildi);
        Button ekle = Ui.Dugme("+ Kalem", YeniKalem, "", "Yeni kalem (Ctrl+Enter)");
        Button yapistir = Ui.Dugme("Excel'den yapıştır", Yapistir, "HayaletDugme",
            "Excel'de kopyaladığınız satırları kalem olarak ekler (Ctrl+Shift+V). Sütunlar: açıklama, miktar, birim, birim fiyat, indirim, KDV — ilk satır başlıksa ondan eşleşir.");
        StackPanel alt = Ui.Dikey(
            Ui.Stil("Kalemler", "BolumBaslik"),
            Ui.Metin((stoklu ? "Stok ürünü · " : "") + "Açıklama · Miktar · Birim · Birim fiyat · İndirim · KDV   —   Ctrl+Enter yeni kalem · Ctrl+D kalemi kopyala · Ctrl+Shift+V Excel'den yapıştır", 11, "Metin3"),
            Ui.Bosluk(6),
            kalemKap,
            Ui.Yatay(ekle, new Border { Width = 8 }, yapistir),
            Ui.Bosluk(10),
            toplam);
        // Shortcuts are caught only while focus is inside the lines panel.
        alt.PreviewKeyDown += Kisayol;
        // For paid documents the whole lines panel and the date, cari, VAT-inclusive, discount and
        // şantiye fields are disabled, leaving descriptive fields editable.
        if (odenmis)
        {
            alt.IsEnabled = false;
            foreach (string ad in new[] { "tarih", "cari", "kdvDahil", "indirim", "santiye" }) f.Etkin(ad, false);
        }
        Onizleme();
        // Lower-cases the type name with Turkish rules, so "İ" becomes "i" rather than a dotted
        // variant.
        FormPaneli(b.Id == 0 ? "Yeni " + MuhasebeServisi.TurAd(b.Tur).ToLower(new CultureInfo("tr-TR")) : b.No + " düzenle",
            f, Kaydet, "Kaydet", null, alt);
        PanelGenislik = 980;
        // Draft autosave is used only for new documents, keyed per type. Lines are stored as JSON
        // arrays of six strings: description, quantity, unit, price, discount and VAT.
        if (b.Id == 0)
            TaslakKullan(f, "belge:" + b.Tur,
                () => new Dictionary<string, string>
                {
                    ["_kalemler"] = JsonSerializer.Serialize(satirlar.Select(SatirdanKalem).Select(k => new[]
                    {
                        k.Aciklama, Miktar.Yaz(k.Miktar), k.Birim, Para.Sayi(k.BirimFiyatKurus),
                        k.IndirimKurus > 0 ? Para.Sayi(k.IndirimKurus) : "", k.KdvOran.ToString()
                    }))
                },
                d =>
                {
                    // Restoring replaces current rows only when saved lines exist. Unparseable
                    // values fall back to quantity 1, price and discount 0, and VAT 20.
                    if (!d.TryGetValue("_kalemler", out string? json)) return;
                    string[][] kayitlar = JsonSerializer.Deserialize<string[][]>(json) ?? Array.Empty<string[]>();
                    if (kayitlar.Length == 0) return;
                    kalemKap.Children.Clear();
                    satirlar.Clear();
                    foreach (string[] r in kayitlar)
                        SatirEkle(new BelgeKalem
                        {
                            Aciklama = r[0], Miktar = Miktar.Oku(r[1], out decimal m) ? m : 1, Birim = r[2],
                            BirimFiyatKurus = Para.Oku(r[3], out long fy) ? fy : 0,
                            IndirimKurus = Para.Oku(r[4], out long ind) ? ind : 0,
                            KdvOran = int.TryParse(r[5], out int kdv) ? kdv : 20
                        });
                    Onizleme();
                });
    }

    /// <summary>
    /// Lenient conversion used for copying and draft saving. Unlike the preview, an unreadable
    /// quantity becomes 1 and a missing VAT becomes 20, while price and discount fall back to 0.
    /// </summary>
    private static BelgeKalem SatirdanKalem(KalemSatiri s)
    {
        BelgeKalem k = new() { Aciklama = s.Aciklama.Text };
        k.Miktar = Miktar.Oku(s.Miktar.Text, out decimal m) ? m : 1m;
        k.Birim = s.Birim.Text;
        k.BirimFiyatKurus = Para.Oku(s.Fiyat.Text, out long fy) ? fy : 0;
        k.IndirimKurus = Para.Oku(s.Indirim.Text, out long ind) ? ind : 0;
        k.KdvOran = (s.Kdv.SelectedItem as Secenek)?.Deger is int kdv ? kdv : 20;
        k.UrunId = (s.Urun.SelectedItem as Secenek)?.Deger as int?;
        return k;
    }
}
