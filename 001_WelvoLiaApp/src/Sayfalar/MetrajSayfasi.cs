/*
 * Shows the quantity take-off rows of the tender picked in the combo box, lets users with write
 * permission add, edit or delete rows in a form panel, and compares take-off totals with the
 * schedule quantities. Yenile reloads the tenders and keeps the earlier choice where it can.
 * Doldur then rebuilds the item dictionary _k before loading the rows, so the Kalem column can
 * resolve names. Every save, delete and comparison goes through a MetrajServisi created on demand.
 * In Farklar, quantities are written back only for items whose difference is nonzero, and only
 * after confirmation.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.IhaleSistemi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Veri;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Metraj — blok, kat, mahal ve ölçü/formül bazında iş miktarı çıkarma. Ölçüler seçili kalemin BİRİMİYLE
/// aynı birimde girilmelidir (dönüşüm yapılmaz). Cetvel ↔ metraj farkı burada görülür;
/// miktar aktarımı YALNIZ sizin onayınızla olur.
/// </summary>
public sealed class MetrajSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly ComboBox _ihale = new() { Width = 320 };

    /// <summary>Kalem adı çözümü için kalem sözlüğü.</summary>
    private Dictionary<int, IhaleKalem> _k = [];

    public MetrajSayfasi() : base("Metraj", "Blok / kat / mahal bazında ölçü ve formül. Kalem miktarı yalnız sizin onayınızla güncellenir.") { }

    /// <summary>
    /// A new service is built on each access, so each call uses the current Db and O and nothing is
    /// cached between calls.
    /// </summary>
    private MetrajServisi M => new(Db, O);
    /// <summary>
    /// Null when nothing is selected or the selected option's value is not an int.
    /// </summary>
    private int? IhaleId => (_ihale.SelectedItem as Secenek)?.Deger as int?;

    /// <summary>Tür adı.</summary>
    private static string TurAd(MetrajTuru t) => t switch
    {
        MetrajTuru.Adet => "Adet",
        MetrajTuru.Uzunluk => "Uzunluk",
        MetrajTuru.Alan => "Alan",
        MetrajTuru.Hacim => "Hacim",
        MetrajTuru.Agirlik => "Ağırlık",
        _ => "Formül"
    };

    protected override void Kur()
    {
        // Rows with no item, or whose item is missing from _k, show a dash. Sonuc is negated and
        // tinted for deducted rows, so a deducted opening of 2.52 shows as -2.52.
        _t.Kolon<MetrajSatir>("Kalem", x => x.KalemId is int k && _k.TryGetValue(k, out var kl) ? $"{kl.PozNo} {kl.Aciklama}" : "—", KolonTuru.Metin, 2)
            .Kolon<MetrajSatir>("Blok", x => x.Blok, KolonTuru.Metin, .5)
            .Kolon<MetrajSatir>("Kat", x => x.Kat, KolonTuru.Metin, .5)
            .Kolon<MetrajSatir>("Mahal", x => x.Mahal, KolonTuru.Metin, 1)
            .Kolon<MetrajSatir>("Tür", x => TurAd(x.Tur), KolonTuru.Metin, .6)
            .Kolon<MetrajSatir>("Ölçü / formül", x => x.Tur == MetrajTuru.Formul ? x.Formul : $"{Miktar.Yaz(x.Adet)} × {Miktar.Yaz(x.En)} × {Miktar.Yaz(x.Boy)} × {Miktar.Yaz(x.Yukseklik)}", KolonTuru.Metin, 1.6)
            .Kolon<MetrajSatir>("Sonuç", x => x.Dusulen ? -x.Sonuc : x.Sonuc, KolonTuru.Miktar, 1,
                x => x.Dusulen ? "#22EF5F57" : null);
        // The table is only ever filled with MetrajSatir, so opening a row always edits one.
        _t.Acildi += o => Duzenle((MetrajSatir)o);
        // Every change of tender reloads items and rows, wrapped in Ui.Guvenli.
        _ihale.SelectionChanged += (_, _) => Ui.Guvenli(Doldur);

        // The add and difference actions need write permission, while export is offered to every
        // user.
        if (Yazabilir("ihale", "ihale.yaz"))
        {
            Eylem("+ Metraj satırı", Yeni, "BirincilDugme");
            Eylem("Farklar ve miktar aktarımı", Farklar);
        }
        // The export title uses the selected tender's label, or an empty string when none is
        // chosen.
        DisaAktarEylemleri(k => _t.RaporTablosu("Metraj", (_ihale.SelectedItem as Secenek)?.Ad ?? "", k), _t);

        Icerik(ListeDuzeni(_t, _ihale));
    }

    public override void Yenile()
    {
        var ihaleler = new IhaleServisi(Db, O).Liste();
        // Read before ItemsSource is replaced, because the new list holds new Secenek objects.
        var once = IhaleId;
        _ihale.ItemsSource = ihaleler.Select(i => new Secenek(i.Id, $"{i.No} · {i.Ad}")).ToList();
        // Reselects by value with Equals on the boxed id and falls back to the first tender. The
        // selection is null when the list is empty.
        _ihale.SelectedItem = ((List<Secenek>)_ihale.ItemsSource).FirstOrDefault(x => Equals(x.Deger, once))
                              ?? ((List<Secenek>)_ihale.ItemsSource).FirstOrDefault();
        // Called directly so the table refreshes even when the selection does not change, for
        // example when there are no tenders.
        Doldur();
    }

    private void Doldur()
    {
        // With no tender the table is emptied and _k is left as it is.
        if (IhaleId is not int id) { _t.Doldur(Array.Empty<MetrajSatir>()); return; }
        // _k is rebuilt before the rows so the Kalem column finds the current items. ToDictionary
        // throws on a duplicate Id.
        _k = new IhaleServisi(Db, O).Kalemler(id).ToDictionary(x => x.Id);
        _t.Doldur(M.Liste(id));
    }

    public override void Yeni()
    {
        // Permission and the tender are checked here as well because Yeni is an override that can
        // be reached without the button.
        if (!Yazabilir("ihale", "ihale.yaz") || IhaleId is not int i) return;
        // Id 0 marks a new row. The defaults are the area type with a count of 1.
        Duzenle(new MetrajSatir { IhaleId = i, Tur = MetrajTuru.Alan, Adet = 1 });
    }

    /// <summary>Ölçü / formül kaydı.</summary>
    private void Duzenle(MetrajSatir m)
    {
        // Header items are left out of the choices, and each option shows the item's unit, because
        // measures are entered in that unit.
        var f = new Form()
            .Secim("kalem", "İş kalemi", _k.Values.Where(x => x.Durum != KalemDurumu.Baslik)
                .Select(x => new Secenek(x.Id, $"{x.PozNo} · {x.Aciklama} ({x.Birim})")).ToList(),
                m.KalemId, false, true, "", true, false)
            .Metin("blok", "Blok", m.Blok, false, "", false)
            .Metin("kat", "Kat", m.Kat, false, "", false)
            .Metin("mahal", "Mahal", m.Mahal, false, "", false)
            .Secim("tur", "Tür", Sayfa.EnumSec<MetrajTuru>(TurAd), m.Tur, true, false, "", false, false)
            .Miktar("adet", "Adet", m.Adet)
            .Miktar("en", "En", m.En)
            .Miktar("boy", "Boy", m.Boy)
            .Miktar("yuk", "Yükseklik", m.Yukseklik)
            .Metin("formul", "Formül (tür = formül)", m.Formul, false, "ör. 2*(3,5+4,2)*2,8 - 1,2*2,1", true)
            .Onay("dus", "Düşülen (boşluk vb.)", m.Dusulen)
            .Metin("aciklama", "Açıklama", m.Aciklama, false, "", true);
        // Asks for confirmation, deletes, closes the panel, then runs a full Yenile.
        var sil = Ui.Dugme("Sil", () =>
        {
            if (!Ui.Onayla("Metraj satırı", "Satır silinsin mi?", "Sil", true)) return;
            M.Sil(m.Id);
            PanelKapat();
            Yenile();
        });
        // The save callback copies the form into a new object, keeping Id and IhaleId.
        FormPaneli(m.Id == 0 ? "Yeni metraj satırı" : "Metraj satırı", f, () =>
        {
            M.Kaydet(new MetrajSatir
            {
                Id = m.Id, IhaleId = m.IhaleId, KalemId = f.SeciliId("kalem"), Blok = f.Metin("blok"),
                Kat = f.Metin("kat"), Mahal = f.Metin("mahal"), Tur = f.Secili<MetrajTuru>("tur"),
                Adet = f.Miktar("adet"), En = f.Miktar("en"), Boy = f.Miktar("boy"), Yukseklik = f.Miktar("yuk"),
                Formul = f.Metin("formul"), Dusulen = f.Onay("dus"), Aciklama = f.Metin("aciklama")
            });
            return true;
        }, "Kaydet", null, Ui.Metin("Ölçüler kalemin birimiyle aynı birimde (ör. m) girilmelidir; birim dönüşümü yapılmaz.", 11.5, "Metin3", null, true),
        m.Id > 0 ? new[] { sil } : []);
    }

    /// <summary>Metraj ↔ cetvel farkı ve miktar aktarımı — yalnız açıkça onaylanan kalemler güncellenir.</summary>
    private void Farklar()
    {
        if (IhaleId is not int id) return;
        // Each entry holds the item, its take-off total and the difference.
        var fark = M.Farklar(id);
        var tablo = new Tablo()
            .Kolon<(IhaleKalem K, decimal Met, decimal Fark)>("Kalem", x => $"{x.K.PozNo} {x.K.Aciklama}", KolonTuru.Metin, 2)
            .Kolon<(IhaleKalem K, decimal Met, decimal Fark)>("Cetvel", x => x.K.Miktar, KolonTuru.Miktar, 1)
            .Kolon<(IhaleKalem K, decimal Met, decimal Fark)>("Metraj", x => x.Met, KolonTuru.Miktar, 1)
            .Kolon<(IhaleKalem K, decimal Met, decimal Fark)>("Fark", x => x.Fark, KolonTuru.Miktar, 1,
                x => x.Fark == 0 ? null : "#22F0B42F");
        tablo.Doldur(fark);

        var aktar = Ui.Dugme("Farklı olanların miktarını metrajla güncelle", () =>
        {
            // Only items with a nonzero difference are sent.
            var kaynak = fark.Where(x => x.Item3 != 0).Select(x => x.Item1.Id).ToList();
            // When nothing differs, no dialog is shown.
            if (kaynak.Count == 0) return;
            if (!Ui.Onayla("Miktar güncelleme", $"{kaynak.Count} kalemin programdaki miktarı metraj sonucuyla değişecek. " +
                "İdarenin dosyasındaki miktar DEĞİŞMEZ (dışa aktarma yalnız fiyat yazar).", "Güncelle", false)) return;
            // The reported count comes from the service and may differ from kaynak.Count.
            int d = M.MiktarlariGuncelle(id, kaynak);
            Bildirim.Goster($"{d} kalem güncellendi.", BildirimTuru.Olumlu);
            PanelKapat();
        }, "BirincilDugme");
        PanelAc("Metraj ↔ cetvel farkları", Ui.Dikey(tablo.Grid), aktar);
    }
}
