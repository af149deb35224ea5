/*
 * Lists the reports the current user can produce, grouped by category, and lets them generate one
 * with a parameter form and preview the result. Kur fills the list and the two-column layout.
 * Choosing an item runs Sec, which rebuilds the form and the right-hand panel. Olustur reads that
 * form into a RaporFiltre, keeps the result in _son and loads it into the preview through
 * TabloDoldur. Export buttons reuse _son and generate it first if needed.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;

namespace WelvoLia.App.Sayfalar;

/// <summary>Raporlar sayfası: gruplar solda, parametreler/filtreler sağda (Core'daki erişilebilir rapor kataloğunu kullanır).</summary>
public sealed class RaporlarSayfasi : Sayfa
{
    /// <summary>
    /// Null until a report is chosen, and Olustur returns without doing anything while it is null.
    /// </summary>
    private RaporTanim? _secili;
    /// <summary>
    /// The last generated result, used by the export buttons. Sec clears it so an export never
    /// carries data from the previously selected report.
    /// </summary>
    private RaporTablo? _son;
    private readonly ListBox _liste = new() { Width = 300 };
    private readonly ContentControl _sag = new();
    /// <summary>
    /// Replaced on every selection, and Olustur reads it by the same field keys that Sec registers.
    /// </summary>
    private Form _f = new();
    private readonly Tablo _onizleme = new();

    public RaporlarSayfasi()
        : base("Raporlar", "Bütün raporlar Excel (renkli), CSV ve PDF olarak alınabilir. Mali müşavir dışa aktarımları resmî beyanname/e-defter değildir.") { }

    protected override void Kur()
    {
        var rapRaporlar = new RaporServisi(Db, O).Erisilebilir().ToList();   // lisans kapısına göre gerçekten üretilebilenler
        foreach (var grup in rapRaporlar.GroupBy(t => t.Grup))
        {
            // Group headers are disabled and have no Tag, so the selection handler below ignores
            // them.
            _liste.Items.Add(new ListBoxItem { Content = Ui.Metin(grup.Key.ToUpperInvariant(), 11, "Metin3", FontWeights.SemiBold, true), IsEnabled = false, Margin = new Thickness(0, 8, 0, 0) });
            foreach (var t in grup)
                _liste.Items.Add(new ListBoxItem { Content = t.Ad, Tag = t });
        }
        _liste.SelectionChanged += (_, _) =>
        {
            if (_liste.SelectedItem is ListBoxItem { Tag: RaporTanim t }) Ui.Guvenli(() => Sec(t));
        };

        var ana = new Grid();
        ana.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ana.ColumnDefinitions.Add(new());
        var solKart = Ui.Kart(new ScrollViewer { Content = _liste, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 8);
        solKart.Margin = new Thickness(0, 0, 14, 0);
        ana.Children.Add(solKart);
        Grid.SetColumn(_sag, 1);
        ana.Children.Add(_sag);
        _sag.Content = rapRaporlar.Count == 0
            ? Ui.Uyari("Görebileceğiniz rapor yok (rapor yetkisi ya da modül lisansı gerekli).", "bilgi")
            : Ui.Uyari("Soldan bir rapor seçin.", "bilgi");
        Icerik(ana);
    }

    /// <summary>Duman: belirli raporu seçip üretir.</summary>
    public void DumanSec(string anahtar)
    {
        foreach (var it in _liste.Items.OfType<ListBoxItem>())
            if (it.Tag is RaporTanim t && t.Anahtar == anahtar)
            {
                // Setting SelectedItem raises SelectionChanged, which runs Sec first and builds
                // the form with its defaults before Olustur reads it. If no key matches, nothing
                // happens.
                _liste.SelectedItem = it;
                Ui.Guvenli(Olustur);
                return;
            }
    }

    private void Sec(RaporTanim t)
    {
        _secili = t;
        _son = null;
        _f = new Form();
        var bugun = Bugun;
        foreach (var parametre in t.Parametreler)
        {
            switch (parametre)
            {
                // The range defaults to the first of the current month through today, so on the
                // 15th it covers the 1st to the 15th.
                case "tarih": _f.Tarih("bas", "Başlangıç", new DateOnly(bugun.Year, bugun.Month, 1), true).Tarih("bit", "Bitiş", bugun, true); break;
                case "gun": _f.Tarih("gun", "Gün", bugun, true); break;
                case "ay": _f.Secim("ay", "Ay", Enumerable.Range(1, 12).Select(i => new Secenek(i, Tarih.AyAdi(i))).ToList(), bugun.Month, true).Sayi("yil", "Yıl", bugun.Year, true); break;
                case "yil": _f.Sayi("yil", "Yıl", bugun.Year, true); break;
                case "santiye": _f.Secim("santiye", "Şantiye", Santiyeler(), null, false); break;
                case "personel": _f.Secim("personel", "Personel", Personeller(), null, false, true, "", true); break;
                case "depo": _f.Secim("depo", "Depo", Depolar(), null, false); break;
                // The account is required only for the account-statement report and optional for
                // every other report.
                case "cari": _f.Secim("cari", "Cari", Cariler(false), null, t.Anahtar == "cari-ekstre", true, "", true); break;
                case "hesap": _f.Secim("hesap", "Hesap", Hesaplar(), null, true); break;
                case "makine": _f.Secim("makine", "Makine", Db.Makineler.OrderBy(m => m.EnvanterNo).Select(m => new Secenek(m.Id, m.EnvanterNo + " · " + m.Ad)).ToList(), null, false, true, "", true); break;
            }
        }

        var uret = Ui.Dugme("Raporu oluştur", () => Olustur(), "BirincilDugme");
        StackPanel bak = new() { Orientation = Orientation.Horizontal };
        if (O.Var("disa.aktar"))
            foreach (var (kod, ad) in new[] { ("xlsx", "Excel"), ("pdf", "PDF"), ("csv", "CSV") })
                bak.Children.Add(Ui.Dugme(ad, () =>
                {
                    // An export click with no generated result generates one first. The second
                    // check skips saving if _son is still null after that.
                    if (_son is null) Olustur();
                    if (_son is not null) Kaydet(_son, kod);
                }));

        _onizleme.Grid.MinHeight = 200;
        Grid g = new();
        g.RowDefinitions.Add(new() { Height = GridLength.Auto });
        g.RowDefinitions.Add(new());
        var ustKart = Ui.Kart(Ui.Dikey(Ui.Stil(t.Ad, "BolumBaslik"), t.Parametreler.Length == 0 ? Ui.Metin("Parametre gerekmez.", 12.5, "Metin3") : _f.Ciz(4), Ui.Bosluk(6), Ui.Yatay(uret, bak)), 16);
        ustKart.Margin = new Thickness(0, 0, 0, 12);
        if (_onizleme.Grid.Parent is Panel p) p.Children.Remove(_onizleme.Grid);   // daha önce yerleştiyse eski ebeveynden çıkarılır, yoksa yeni ebeveyn reddederdi
        g.Children.Add(ustKart);
        Grid.SetRow(_onizleme.Grid, 1);
        g.Children.Add(_onizleme.Grid);
        // Clears the previous report's columns so the preview stays empty until the new report is
        // generated.
        _onizleme.SifirlaKolonlar();
        _sag.Content = g;
    }

    private void Olustur()
    {
        if (_secili is null) return;
        var p = _secili.Parametreler;
        // Each argument is read only when the report declares that parameter, otherwise it is
        // null. The year is also read for "ay", because that case adds a "yil" field of its own.
        RaporFiltre f = new(
            p.Contains("tarih") ? _f.TarihZorunlu("bas") : null,
            p.Contains("tarih") ? _f.TarihZorunlu("bit") : null,
            p.Contains("santiye") ? _f.SeciliId("santiye") : null,
            p.Contains("personel") ? _f.SeciliId("personel") : null,
            p.Contains("depo") ? _f.SeciliId("depo") : null,
            p.Contains("cari") ? _f.SeciliId("cari") : null,
            p.Contains("hesap") ? _f.SeciliId("hesap") : null,
            p.Contains("makine") ? _f.SeciliId("makine") : null,
            p.Contains("yil") || p.Contains("ay") ? _f.Sayi("yil") : null,
            p.Contains("ay") ? _f.Secili<int>("ay") : null,
            p.Contains("gun") ? _f.TarihZorunlu("gun") : null);
        _son = new RaporServisi(Db, O).Olustur(_secili.Anahtar, f);
        TabloDoldur(_onizleme, _son);
        Bildirim.Goster($"{_son.Satirlar.Count} satır.", BildirimTuru.Bilgi);
    }

    /// <summary>Raporu Tablo'ya (kendi renkleriyle + toplam satırı) yükler.</summary>
    internal static void TabloDoldur(Tablo t, RaporTablo r)
    {
        t.SifirlaKolonlar();
        for (int k = 0; k < r.Sutunlar.Count; k++)
        {
            var s = r.Sutunlar[k];
            // Copies the loop index so each column's lambdas keep their own position instead of
            // the loop variable's final value.
            int kk = k;
            var tur = s.Tur switch
            {
                SutunTuru.Para => KolonTuru.Para,
                SutunTuru.Miktar => KolonTuru.Miktar,
                SutunTuru.Sayi => KolonTuru.Sayi,
                SutunTuru.Tarih => KolonTuru.Tarih,
                SutunTuru.TarihSaat => KolonTuru.TarihSaat,
                SutunTuru.Sure => KolonTuru.Sure,
                _ => KolonTuru.Metin,
            };
            var renk = r.Renkler;
            // A row shorter than the column list shows null in the missing cells rather than
            // throwing.
            t.Kolon<(int Sira, object[] Satir)>(s.Ad, x => kk < x.Satir.Length ? x.Satir[kk] : null, tur, s.Genislik,
                renk is null ? null : x => x.Sira < renk.Count && kk < renk[x.Sira].Length ? renk[x.Sira][kk] : null);
        }
        // Only the first 2000 rows are previewed. _son keeps every row for export, and Olustur's
        // notification reports the full count.
        var satirlar = r.Satirlar.Take(2000).Select((s, i) => (i, s)).ToList();   // satır sırası renk listesindeki indekstir
        var toplam = r.Toplamlar();
        // Index int.MaxValue always fails the Sira < renk.Count check, which is how the totals row
        // ends up with no colour.
        if (toplam is not null) satirlar.Add((int.MaxValue, toplam));              // toplam satırı renk almaz
        t.Doldur(satirlar);
    }
}
