/*
 * A WPF page lists personal income, expense and transfer records in a table, filtered by a type
 * combo box, a search box and a toggle for cancelled records. Yenile rebuilds the account and
 * category name lookups before it fills the table, so the column lambdas set up in Kur read
 * current names. Every filter change and every successful save runs Yenile again. The static Formu
 * builds the add or edit form, with optional split lines, and warns about similar records before
 * saving. Side panels show a record's details and cancellation, recurring entries and categories.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.Core.Servisler.KisiselServisi;
using static WelvoLia.Core.Veri.KsIslemTuru;

namespace WelvoLia.App.Sayfalar;

public sealed class KsIslemSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly System.Windows.Controls.TextBlock _ozet = Ui.Metin("", 12, "Metin3", null, true);
    private readonly System.Windows.Controls.TextBox _ara = new() { MinWidth = 200 };
    private readonly System.Windows.Controls.ComboBox _tur = new() { MinWidth = 140 };
    /// <summary>
    /// _h maps account id to name and _k maps category id to name. Both are replaced wholesale on
    /// each Yenile. Lookups use GetValueOrDefault, so an id missing from either map shows as empty
    /// text instead of throwing.
    /// </summary>
    private Dictionary<int, string> _h = new(), _k = new();
    /// <summary>
    /// Toggled by "İptalleri göster" and passed into every filter. It starts false, so cancelled
    /// records are not requested at first.
    /// </summary>
    private bool _iptal;
    public KsIslemSayfasi() : base("Gelir ve giderler",
        "Gelir, gider ve hesaplar arası transfer. Bölünmüş hareket, düzenli (tekrarlayan) hareket, mükerrer uyarısı. "
        + "Silme yoktur; iptal edilir ve geçmişte kalır.") { }

    /// <summary>
    /// Expression-bodied, so Ks.S runs on every access. Methods copy it into a local s to make one
    /// call per pass.
    /// </summary>
    private Core.Servisler.KisiselServisi S => Ks.S(Db, O);
    /// <summary>
    /// Gates creating, editing, cancelling and the recurring and category panels. Export and the
    /// cancelled toggle stay available without it.
    /// </summary>
    private bool KYaz => Yazabilir("kisisel", "kisisel.yaz");

    protected override void Kur()
    {
        // For a transfer with a HedefHesapId, the Hesap column joins both names, for example "A →
        // B".
        _t.Kolon<KsIslem>("Tarih", x => x.Tarih, KolonTuru.Tarih)
          .Kolon<KsIslem>("Tür", x => TurAd(x.Tur), KolonTuru.Rozet)
          .Kolon<KsIslem>("Hesap", x => _h.GetValueOrDefault(x.HesapId, "") + (x.HedefHesapId is { } h ? " → " + _h.GetValueOrDefault(h, "") : ""), KolonTuru.Metin, 1.4)
          .Kolon<KsIslem>("Kategori", x => x.KategoriId is { } k ? _k.GetValueOrDefault(k, "") : "", KolonTuru.Metin)
          .Kolon<KsIslem>("Açıklama", x => x.Aciklama + (x.Iptal ? " (iptal: " + x.IptalNedeni + ")" : ""), KolonTuru.Metin, 1.6)
          .Kolon<KsIslem>("Tutar", x => x.TutarKurus, KolonTuru.Para);
        _t.Acildi += o => Ac((KsIslem)o);
        // "Hepsi" carries a null value, which Filtre turns into a null type, so no type filter is
        // applied.
        _tur.Items.Add(new Secenek(null, "Hepsi"));
        foreach (var x in Enum.GetValues<KsIslemTuru>()) _tur.Items.Add(new Secenek(x, TurAd(x)));
        _tur.SelectedIndex = 0;
        // Subscribed after SelectedIndex is set, so selecting the first item here does not trigger
        // a Yenile while the page is still being built.
        _tur.SelectionChanged += (_, _) => Yenile();
        _ara.TextChanged += (_, _) => Yenile();

        if (KYaz)
        {
            Eylem("+ Gider", () => Formu(new KsIslem { Tur = Gider, Tarih = O.Saat.Bugun }, Yenile, this), "BirincilDugme");
            Eylem("+ Gelir", () => Formu(new KsIslem { Tur = Gelir, Tarih = O.Saat.Bugun }, Yenile, this));
            Eylem("+ Transfer", () => Formu(new KsIslem { Tur = Transfer, Tarih = O.Saat.Bugun }, Yenile, this));
            Eylem("Düzenli hareketler", Tekrarlar);
            Eylem("Kategoriler", Kategoriler);
        }
        Eylem("İptalleri göster", () => { _iptal = !_iptal; Yenile(); });
        // Export reuses the current type, search and cancelled filters but asks for page 0 with
        // size 100000, instead of the 500 used on screen.
        Eylem("Dışa aktar", () => Kaydet(S.HareketListesi(Filtre(0, 100000)), "xlsx"));

        Icerik(ListeDuzeni(_t, _ara, _tur, _ozet));
    }

    private KsFiltre Filtre(int sayfa, int boy)
    {
        // The as-cast yields null both for the "Hepsi" item and when nothing is selected. The
        // search text is trimmed before filtering.
        var tur = (_tur.SelectedItem as Secenek)?.Deger as KsIslemTuru?;
        return new KsFiltre(null, null, null, null, tur, null, null, _ara.Text.Trim(), _iptal, "tarih_azalan", sayfa, boy);
    }

    public override void Yenile()
    {
        var s = S;
        _h = s.Hesaplar(true).ToDictionary(x => x.Hesap.Id, x => x.Hesap.Ad);
        _k = s.Kategoriler().ToDictionary(x => x.Id, x => x.Ad);
        // l holds at most 500 records; n is the total count the service reports for the same
        // filter.
        var (l, n) = s.Islemler(Filtre(0, 500));
        // Month bounds: bas is the 1st of the current month, and son is one month later minus one
        // day. In a leap-year February that gives the 1st through the 29th.
        var bas = new DateOnly(O.Saat.Bugun.Year, O.Saat.Bugun.Month, 1);
        var son = bas.AddMonths(1).AddDays(-1);
        // The "ilk N" note appears only when the total exceeds the rows loaded. Both monthly
        // totals are for TRY only.
        _ozet.Text = $"{n} hareket" + (n > l.Count ? $" (ilk {l.Count} gösteriliyor)" : "")
                   + $" · bu ay gelir {Para.Yaz(s.Toplam(bas, son, true, "TRY"))} · gider {Para.Yaz(s.Toplam(bas, son, false, "TRY"))} (TRY)";
        _t.Doldur(l);
    }

    public override void Yeni()
    {
        if (KYaz) Formu(new KsIslem { Tur = Gider, Tarih = O.Saat.Bugun }, Yenile, this);
    }

    /// <summary>
    /// Static so another page can open the same form. It takes the hosting page for the panel and
    /// runs sonra after a successful save. A new record defaults to the first account from
    /// Hesaplar(false). A zero amount is passed as null so the field starts empty.
    /// </summary>
    internal static void Formu(KsIslem i, Action sonra, Sayfa sayfa)
    {
        var s = Ks.S(Db, O);
        // BorcGiris (money in) is grouped with Gelir, so its entries pick from income categories.
        bool tr = i.Tur == Transfer, gelirMi = i.Tur is Gelir or BorcGiris;
        var f = new Form()
            .Tarih("t", "Tarih", i.Tarih)
            .Secim("h", tr ? "Çıkan hesap" : "Hesap", Ks.Hesaplar(s), i.HesapId == 0 ? s.Hesaplar(false).FirstOrDefault()?.Hesap.Id : i.HesapId, true)
            .Para("tutar", "Tutar", i.TutarKurus == 0 ? null : i.TutarKurus);
        // Transfers ask for a target account and an optional target amount. Other types ask for a
        // category from the list matching gelirMi.
        if (tr)
            f.Secim("hh", "Giden hesap", Ks.Hesaplar(s), i.HedefHesapId)
             .Para("ht", "Giden hesaba geçen tutar (farklı para biriminde)", i.HedefTutarKurus, false, "boş = aynı tutar");
        else
            f.Secim("k", "Kategori", Ks.Kategoriler(s, gelirMi), i.KategoriId, false, true, "", true);
        f.Metin("a", "Açıklama", i.Aciklama).CokSatir("n", "Not", i.Not);
        // Split lines are offered only for new, non-transfer records.
        if (!tr && i.Id == 0)
        {
            // bölünmüş hareket (4 satıra kadar) — isteğe bağlı
            f.Gelismis("Bölünmüş hareket (isteğe bağlı)");
            for (int k = 0; k < 4; k++)
                f.Secim($"pk{k}", $"{k + 1}. kategori", Ks.Kategoriler(s, gelirMi), null, false, true, "", true)
                 .Para($"pt{k}", $"{k + 1}. tutar", null, false);
        }
        sayfa.FormPaneliAc(i.Id == 0 ? TurAd(i.Tur) : "Hareketi düzenle", f, () =>
        {
            // The record to save is built fresh from the form. Only Id and Tur are copied from i.
            var x = new KsIslem { Id = i.Id, Tur = i.Tur, Tarih = f.TarihZorunlu("t") };
            // The null-forgiving Value assumes an account was selected.
            x.HesapId = f.SeciliId("h")!.Value;
            x.TutarKurus = f.Para("tutar");
            x.Aciklama = f.Metin("a");
            x.Not = f.Metin("n");
            if (tr) { x.HedefHesapId = f.SeciliId("hh"); x.HedefTutarKurus = f.ParaBos("ht"); }
            else x.KategoriId = f.SeciliId("k");
            List<KsIslemParca>? parcalar = null;
            if (!tr && i.Id == 0)
            {
                parcalar = [];
                // A split row is kept only when a category is chosen and its amount is above zero.
                // A row with a category but amount 0 is dropped.
                for (int k = 0; k < 4; k++)
                    if (f.SeciliId($"pk{k}") is { } pk && f.Para($"pt{k}") > 0)
                        parcalar.Add(new KsIslemParca { KategoriId = pk, TutarKurus = f.Para($"pt{k}") });
                // With no usable rows, null is passed to IslemKaydet instead of an empty list.
                if (parcalar.Count == 0) parcalar = null;
            }
            // mükerrer uyarısı
            bool devam = false;
            // Only new records are checked for similar entries. Declining the prompt returns false
            // without saving. Accepting sets devam, which IslemKaydet receives.
            if (i.Id == 0 && s.Benzerler(x) is { Count: > 0 } b)
            {
                if (!Ui.Onayla("Benzer hareket var",
                        "Aynı gün aynı tutarda kayıt bulundu:\n" + string.Join("\n",
                            b.Select(x => $"{Tarih.Yaz(x.Tarih)} · {Para.Yaz(x.TutarKurus)} · {x.Aciklama}")) + "\n\nYine de kaydedilsin mi?")) return false;
                devam = true;
            }
            s.IslemKaydet(x, parcalar, devam);
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            sonra();
            return true;
        });
    }

    private void Ac(KsIslem i)
    {
        var s = S;
        var p = Ui.Dikey(Ui.Metin($"{TurAd(i.Tur)} · {Tarih.Yaz(i.Tarih)} · {Para.Yaz(i.TutarKurus)}", 14, "Metin", System.Windows.FontWeights.SemiBold, true),
                         Ui.Metin(i.Aciklama, 12.5, "Metin2", null, true));
        // GetValueOrDefault has no fallback here, so an unknown category id adds null to the
        // string and prints nothing.
        foreach (var x in s.Parcalar(i.Id))
            p.Children.Add(Ui.Metin("• " + _k.GetValueOrDefault(x.KategoriId) + " · " + Para.Yaz(x.TutarKurus), 12.5, "Metin2", null, true));
        if (i.Iptal) p.Children.Add(Ui.Uyari("İptal edildi: " + i.IptalNedeni, "uyari"));
        if (i.BorcOdemeId is not null || i.FaturaOdemeId is not null) p.Children.Add(Ui.Metin("Bu hareket bir borç / fatura ödemesinden oluştu; o ekrandan iptal edilir.", 12, "Metin3", null, true));
        var dugmeler = new List<System.Windows.Controls.Button>();
        // Edit and cancel appear only when writing is allowed, the record is not cancelled, and it
        // did not come from a debt or bill payment.
        if (KYaz && !i.Iptal && i.BorcOdemeId is null && i.FaturaOdemeId is null)
        {
            dugmeler.Add(Ui.Dugme("Düzenle", () => Formu(i, Yenile, this)));
            dugmeler.Add(Ui.Dugme("İptal et", () =>
            {
                var n = Ui.Sor("Hareket iptali", "Neden:");
                // A blank or whitespace reason aborts the cancellation. Otherwise the panel closes
                // and the list refreshes.
                if (!string.IsNullOrWhiteSpace(n)) { S.IslemIptal(i.Id, n); PanelKapat(); Yenile(); }
            }, "TehlikeDugme"));
        }
        PanelAc("Hareket", p, dugmeler.ToArray());
    }

    private void Tekrarlar()
    {
        var s = S;
        var p = Ui.Dikey(Ui.Metin("Düzenli hareketler, vadesi gelince (ana sayfa açılışında) bir kez oluşturulur; aynı dönem iki kez yazılmaz.", 12, "Metin3", null, true));
        foreach (var t in s.Tekrarlar())
            p.Children.Add(Ui.Yatay(Ui.Metin($"{t.Ad} · {TurAd(t.Tur)} · {Para.Yaz(t.TutarKurus)} · {PeriyotAd(t.Periyot)} · sonraki {Tarih.Yaz(t.Sonraki)}"
                                             + (t.Aktif ? "" : " · kapalı"), 12.5, "Metin2", null, true), Ui.Dugme("Düzenle", () => TekrarFormu(t), "HayaletDugme")));
        PanelAc("Düzenli hareketler", new System.Windows.Controls.ScrollViewer { Content = p },
            Ui.Dugme("+ Düzenli hareket", () => TekrarFormu(new KsTekrar { Sonraki = O.Saat.Bugun, Tur = Gider }), "BirincilDugme"));
    }

    private void TekrarFormu(KsTekrar t)
    {
        var s = S;
        // The recurring form limits type to Gelir and Gider. "Açık" starts checked for a new
        // entry; otherwise it mirrors t.Aktif.
        var f = new Form()
            .Metin("ad", "Ad", t.Ad, true, "ör. Kira, maaş")
            .Secim("tur", "Tür", new[] { Gelir, Gider }.Select(x => new Secenek(x, TurAd(x))), t.Tur, true, false)
            .Secim("h", "Hesap", Ks.Hesaplar(s), t.HesapId == 0 ? null : t.HesapId, true)
            .Secim("k", "Kategori", Ks.Kategoriler(s, null), t.KategoriId, false, true, "", true)
            .Para("tutar", "Tutar", t.TutarKurus == 0 ? null : t.TutarKurus)
            .Secim("p", "Periyot", EnumSec<KsPeriyot>(PeriyotAd), t.Periyot, true, false)
            .Tarih("s", "Sonraki tarih", t.Sonraki)
            .Tarih("b", "Bitiş (isteğe bağlı)", t.Bitis, false)
            .Onay("aktif", "Açık", t.Id == 0 || t.Aktif);
        // After saving, Tekrarlar reopens the recurring list so it shows the change. The callback
        // then returns false.
        FormPaneli(t.Id == 0 ? "Yeni düzenli hareket" : t.Ad, f, () =>
        {
            S.TekrarKaydet(new KsTekrar { Id = t.Id, Ad = f.Metin("ad"), Tur = f.Secili<KsIslemTuru>("tur"),
                HesapId = f.SeciliId("h")!.Value, KategoriId = f.SeciliId("k"), TutarKurus = f.Para("tutar"),
                Periyot = f.Secili<KsPeriyot>("p"), Sonraki = f.TarihZorunlu("s"), Bitis = f.Tarih("b"), Aktif = f.Onay("aktif") });
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            Tekrarlar();
            return false;
        });
    }

    private void Kategoriler()
    {
        var s = S;
        var p = new System.Windows.Controls.StackPanel();
        foreach (var k in s.Kategoriler())
            p.Children.Add(Ui.Yatay(Ui.Metin(k.Ad + " · " + (k.Gelir ? "gelir" : "gider"), 12.5, "Metin2", null, true), Ui.Dugme("Düzenle", () => KategoriFormu(k), "HayaletDugme")));
        PanelAc("Kategoriler", new System.Windows.Controls.ScrollViewer { Content = p }, Ui.Dugme("+ Kategori", () => KategoriFormu(new KsKategori()), "BirincilDugme"));
    }

    private void KategoriFormu(KsKategori k)
    {
        var f = new Form().Metin("ad", "Ad", k.Ad, true).Onay("gelir", "Gelir kategorisi", k.Gelir).Onay("aktif", "Kullanımda", k.Id == 0 || k.Aktif);
        FormPaneli(k.Id == 0 ? "Yeni kategori" : k.Ad, f, () =>
        {
            // Sira is carried over from k unchanged because the form does not edit order. A new
            // category keeps its default Sira.
            S.KategoriKaydet(new KsKategori { Id = k.Id, Ad = f.Metin("ad"), Gelir = f.Onay("gelir"), Sira = k.Sira, Aktif = f.Onay("aktif") });
            Kategoriler(); return false;
        });
    }
}
