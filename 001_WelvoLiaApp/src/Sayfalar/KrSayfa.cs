/*
 * Builds three report pages from the corporate service: shared helpers that fill unit combos and
 * give the current month, a role-based dashboard of cards, and a unit report with comparison,
 * cost-centre and export actions. Each page sets up its controls and handlers in Kur and redraws
 * in Yenile. Date pickers and combos call Yenile whenever they change. Every service call builds a
 * fresh KurumsalServisi from the page's Db and O.
 */
using Microsoft.EntityFrameworkCore;

using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Rapor sayfalarında ortak combo doldurma.</summary>
internal static class Kr
{
    /// <summary>
    /// Units are loaded as active and optionally of one type, ordered by name, and only then
    /// filtered by Gorebilir in memory after ToList. A null tur keeps every type. Each label joins
    /// the name and the type name with " · ".
    /// </summary>
    public static List<Secenek> Birimler(FirmaDb db, KurumsalServisi s, OrgTuru? tur = null) =>
        db.OrgBirimler.AsNoTracking().Where(x => x.Aktif && (tur == null || x.Tur == tur)).OrderBy(x => x.Ad).ToList()
            .Where(x => s.Gorebilir(x.Id)).Select(x => new Secenek(x.Id, x.Ad + " · " + OrganizasyonServisi.TurAd(x.Tur))).ToList();

    public static (DateOnly Bas, DateOnly Bit) BuAy(ISaat saat)
    {
        // The month is taken from the injected clock rather than DateTime.Today, so it follows
        // whatever date O.Saat reports.
        var t = saat.Bugun;
        var b = new DateOnly(t.Year, t.Month, 1);
        // The end date is the first of next month minus one day. For a 30-day month this gives the
        // 30th, and it handles month length and leap years without a lookup.
        return (b, b.AddMonths(1).AddDays(-1));
    }
}

/// <summary>Yönetici panoları: rol bazlı.</summary>
public sealed class KrPanoSayfasi : Sayfa
{
    private readonly System.Windows.Controls.WrapPanel _kartlar = new();
    private readonly System.Windows.Controls.ComboBox _rol = new() { MinWidth = 200 };

    public KrPanoSayfasi() : base("Yönetici panosu", "Rolünüze göre özet: genel müdür, finans, insan kaynakları, operasyon, şube. Yalnız yetkiniz olan birimler ve kalemler sayılır.") { }

    protected override void Kur()
    {
        // Each pano tuple supplies the role key in Item1, which becomes the Secenek value, and the
        // shown name in Item2.
        foreach (var p in KurumsalServisi.Panolar) _rol.Items.Add(new Secenek(p.Item1, p.Item2));
        // The first role is selected before the SelectionChanged handler is attached, so setting
        // it does not trigger a redraw during setup.
        _rol.SelectedIndex = 0;
        _rol.SelectionChanged += (_, _) => Yenile();
        Eylem("Yönetim özeti", () =>
        {
            var (bas, bit) = Kr.BuAy(O.Saat);
            var t = new KurumsalServisi(Db, O).YonetimOzeti(bas, bit);
            PanelAc("Yönetim özeti · bu ay", new System.Windows.Controls.ScrollViewer { Content = new System.Windows.Controls.TextBox { Text = t, IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap, BorderThickness = new System.Windows.Thickness(0) } });
        });
        Icerik(new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = Ui.Dikey(Ui.Yatay(Ui.Metin("Pano: ", 13, "Metin2", null, true), _rol), Ui.Bosluk(12), _kartlar) });
    }

    public override void Yenile()
    {
        _kartlar.Children.Clear();
        // If nothing is selected or the value is not a string, the general manager dashboard is
        // used.
        var rol = (_rol.SelectedItem as Secenek)?.Deger as string ?? "genel_mudur";
        foreach (var k in new KurumsalServisi(Db, O).Pano(rol))
        {
            var i = Ui.Dikey(Ui.Metin(k.Baslik.ToUpperInvariant(), 11, "Metin3", System.Windows.FontWeights.SemiBold, true), Ui.Metin(k.Deger, 20, "Metin", System.Windows.FontWeights.SemiBold, true), Ui.Metin(k.Alt, 12, "Metin2", null, true));
            // The target screen is copied into a local so each card's button keeps its own value.
            // Cards with an empty Ekran get no button, and navigation is skipped when no main
            // window exists.
            if (k.Ekran != "") { var e = k.Ekran; i.Children.Add(Ui.Dugme("Aç", () => AnaPencere.Mevcut?.Gec(e), "HayaletDugme", "", null)); }
            var b = Ui.Kart(i); b.Width = 300; b.Margin = new System.Windows.Thickness(0, 0, 12, 12);
            _kartlar.Children.Add(b);
        }
        // An empty panel would look broken, so a message explains that scope or permissions hid
        // all cards.
        if (_kartlar.Children.Count == 0) _kartlar.Children.Add(Ui.Metin("Bu pano için görebileceğiniz veri yok (yetki ya da birim kapsamı).", 13, "Metin3", null, true));
    }
}

/// <summary>Şube / departman / bölge raporları (birim altı toplanır, karşılaştırma).</summary>
public sealed class KrBirimSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly System.Windows.Controls.DatePicker _bas = new(), _bit = new();
    private readonly System.Windows.Controls.ComboBox _tur = new() { MinWidth = 160 };
    /// <summary>
    /// Holds the rows of the last Yenile, and export writes these rather than querying again.
    /// </summary>
    private List<KBirimSatir> _son = [];

    public KrBirimSayfasi() : base("Birim raporları", "Şube / departman / bölge gelir, gider ve personel sayısı (alt birimler toplanır). Birim kapsamınız dışındaki birimler görünmez.") { }
    /// <summary>
    /// Each use of S creates a new service instance, so no service state carries between calls.
    /// </summary>
    private KurumsalServisi S => new(Db, O);

    protected override void Kur()
    {
        _t.Kolon<KBirimSatir>("Birim", x => x.Yol, KolonTuru.Metin, 2).Kolon<KBirimSatir>("Tür", x => OrganizasyonServisi.TurAd(x.Tur), KolonTuru.Metin).Kolon<KBirimSatir>("Gelir", x => x.Gelir, KolonTuru.Para).Kolon<KBirimSatir>("Gider", x => x.Gider, KolonTuru.Para).Kolon<KBirimSatir>("Fark", x => x.Fark, KolonTuru.Para).Kolon<KBirimSatir>("Personel", x => x.Personel, KolonTuru.Sayi);
        var (b, e) = Kr.BuAy(O.Saat);
        // Default dates are set before the SelectedDateChanged handlers are attached below, so
        // setup does not run the report repeatedly.
        _bas.SelectedDate = b.ToDateTime(TimeOnly.MinValue); _bit.SelectedDate = e.ToDateTime(TimeOnly.MinValue);
        // The "all types" entry carries a null value, which Yenile passes on as a null type
        // filter.
        _tur.Items.Add(new Secenek(null, "Tüm türler"));
        foreach (var t in Enum.GetValues<OrgTuru>()) _tur.Items.Add(new Secenek(t, OrganizasyonServisi.TurAd(t)));
        _tur.SelectedIndex = 0;
        _bas.SelectedDateChanged += (_, _) => Yenile(); _bit.SelectedDateChanged += (_, _) => Yenile();
        _tur.SelectionChanged += (_, _) => Yenile();
        Eylem("Karşılaştır", Karsilastir);
        Eylem("Maliyet merkezleri", MaliyetMerkezleri);
        Eylem("Dışa aktar", () =>
        {
            var rp = new RaporTablo { Baslik = "Birim raporu", Sutunlar = [new Sutun("Birim", SutunTuru.Metin, 2, false), new Sutun("Gelir", SutunTuru.Para, 1, true), new Sutun("Gider", SutunTuru.Para, 1, true), new Sutun("Fark", SutunTuru.Para, 1, true), new Sutun("Personel", SutunTuru.Sayi, 1, false)] };
            foreach (var r in _son) rp.Satirlar.Add([r.Yol, r.Gelir, r.Gider, r.Fark, r.Personel]);
            Kaydet(rp, "xlsx");
        });
        Icerik(ListeDuzeni(_t, _bas, _bit, _tur));
    }

    /// <summary>
    /// A cleared picker falls back to today's date for that end of the range.
    /// </summary>
    private (DateOnly b, DateOnly e) Aralik() => (DateOnly.FromDateTime(_bas.SelectedDate ?? DateTime.Today), DateOnly.FromDateTime(_bit.SelectedDate ?? DateTime.Today));

    public override void Yenile()
    {
        var (b, e) = Aralik();
        _son = S.BirimRaporu(b, e, (_tur.SelectedItem as Secenek)?.Deger as OrgTuru?);
        _t.Doldur(_son);
    }

    private void Karsilastir()
    {
        // The choices come from Kr.Birimler, so only units the user can see are offered.
        var f = new Form().CokluSecim("b", "Birimler", Kr.Birimler(Db, S));
        FormPaneli("Birim karşılaştırma", f, () =>
        {
            var (b, e) = Aralik();
            // Only integer ids are kept from the selection before the comparison runs over the
            // picker range.
            var x = S.Karsilastir(f.CokluSecili("b").OfType<int>(), b, e);
            var t = new Tablo().Kolon<KBirimSatir>("Birim", k => k.Birim, KolonTuru.Metin, 1.6).Kolon<KBirimSatir>("Gelir", k => k.Gelir, KolonTuru.Para).Kolon<KBirimSatir>("Gider", k => k.Gider, KolonTuru.Para).Kolon<KBirimSatir>("Fark", k => k.Fark, KolonTuru.Para).Kolon<KBirimSatir>("Personel", k => k.Personel, KolonTuru.Sayi);
            t.Doldur(x);
            PanelAc("Karşılaştırma · " + Tarih.Yaz(b) + " – " + Tarih.Yaz(e), t.Grid);
            return false;
        });
    }

    private void MaliyetMerkezleri()
    {
        var (b, e) = Aralik();
        var rr = S.MaliyetMerkeziRaporu(b, e);
        var t = new Tablo().Kolon<(int, string, long, long)>("Maliyet merkezi", k => k.Item2, KolonTuru.Metin, 1.6).Kolon<(int, string, long, long)>("Gelir", k => k.Item3, KolonTuru.Para).Kolon<(int, string, long, long)>("Gider", k => k.Item4, KolonTuru.Para);
        t.Doldur(rr);
        var eylem = new List<System.Windows.Controls.Button>();
        // The link button appears only when the user has write access to the corporate management
        // area. Viewing the report needs no such check.
        if (Yazabilir("kurumsal", "kurumsal.yonet"))
            eylem.Add(Ui.Dugme("Belgeye bağla", () =>
            {
                // The cost-centre choice lists only units of type MaliyetMerkezi.
                var f = new Form().Metin("no", "Belge no").Secim("mm", "Maliyet merkezi (boş = kaldır)", Kr.Birimler(Db, S, OrgTuru.MaliyetMerkezi));
                FormPaneli("Belge → maliyet merkezi", f, () =>
                {
                    var no = f.Metin("no");
                    // Documents are matched by their number, and an unknown number stops the save
                    // with a business-rule error.
                    var belge = Db.Belgeler.AsNoTracking().FirstOrDefault(x => x.No == no) ?? throw new IsKuraliHatasi("Belge bulunamadı.");
                    S.MaliyetMerkeziYaz(belge.Id, f.SeciliId("mm"));
                    Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
                    // The panel is rebuilt after saving, so the report shows the new link for the
                    // range currently in the pickers.
                    MaliyetMerkezleri();
                    return false;
                });
            }, "BirincilDugme"));
        PanelAc("Maliyet merkezleri · " + Tarih.Yaz(b) + " – " + Tarih.Yaz(e), t.Grid, eylem.ToArray());
    }
}
