/*
 * Shows stock depots, machine locations and workshops as three side-by-side tables on one page,
 * and opens an edit form when a row is opened or an add button is pressed. Kur defines the
 * columns, wires each table's open event to its form and places only the tables whose module is
 * enabled. Yenile reloads all three tables from the database, ordered by Id. Each form's save
 * callback builds a new entity from the field values, keeping the edited record's Id, and passes
 * it to the matching service's save method.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Ortak;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Depo ve makine konumu TANIMI. İkisi ayrı kavramdır: stok deposu tipi
/// (genel / ham madde / mamul / atölye malzeme / şantiye) ile makinenin
/// konumu (makine deposu, atölye, şantiye, servis). Aynı fiziksel binayı
/// kullanabilirler; ama tipi ve sorumluluğu farklıdır.
/// </summary>
public sealed class DepolarSayfasi : Sayfa
{
    /// <summary>
    /// The three tables are created once here; Kur sets their columns and handlers, and Yenile only
    /// refills their rows.
    /// </summary>
    private readonly Tablo _depo = new(), _konum = new(), _atolye = new();

    public DepolarSayfasi() : base("Depolar ve konumlar",
        "Stok depoları (malzeme miktarı) ile makine konumları (demirbaşın bulunduğu yer) AYRI tanımlardır; aynı binayı kullanabilirler.") { }

    protected override void Kur()
    {
        _depo.Kolon<StokDepo>("Stok deposu", d => d.Ad, genislik: 2).Kolon<StokDepo>("Tür", d => d.Tur, genislik: 1).Kolon<StokDepo>("Durum", d => d.Aktif ? "Aktif" : "Pasif", genislik: 1);
        // The same type-to-label switch is repeated in KonumFormu, so a new KonumTuru value needs
        // a label in both places; unknown values fall to "Diğer".
        _konum.Kolon<MakineKonum>("Makine konumu", k => k.Ad, genislik: 2).Kolon<MakineKonum>("Tür", k => k.Tur switch
        {
            KonumTuru.Depo => "Makine deposu", KonumTuru.Atolye => "Atölye", KonumTuru.Santiye => "Şantiye", KonumTuru.Servis => "Servis", _ => "Diğer"
        }, genislik: 1).Kolon<MakineKonum>("Durum", k => k.Aktif ? "Aktif" : "Pasif", genislik: 1);
        _atolye.Kolon<Atolye>("Atölye", a => a.Ad, genislik: 2).Kolon<Atolye>("Açıklama", a => a.Aciklama, genislik: 2);

        // The open event passes the row as object, so each handler casts it to the entity type its
        // table was filled with in Yenile.
        _depo.Acildi += o => DepoFormu((StokDepo)o);
        _konum.Acildi += o => KonumFormu((MakineKonum)o);
        _atolye.Acildi += o => AtolyeFormu((Atolye)o);

        var ust = new UniformGrid3();
        // When Yazabilir returns false, null is passed as the add action and UniformGrid3.Ekle
        // draws no "+ Ekle" button, but rows can still be opened; a table whose module is off is
        // not placed on the page at all.
        if (O.ModulAcik("stok")) ust.Ekle("Stok depoları", _depo, Yazabilir("stok", "stok.yaz") ? () => DepoFormu(new StokDepo()) : null);
        if (O.ModulAcik("makine")) ust.Ekle("Makine konumları", _konum, Yazabilir("makine", "makine.yaz") ? () => KonumFormu(new MakineKonum()) : null);
        if (O.ModulAcik("atolye")) ust.Ekle("Atölyeler", _atolye, Yazabilir("atolye", "atolye.yaz") ? () => AtolyeFormu(new Atolye()) : null);
        Icerik(ust.Kok);
    }

    public override void Yenile()
    {
        // Rows are read with AsNoTracking, so the objects handed to the forms are not tracked by
        // the context.
        _depo.Doldur(Db.Depolar.AsNoTracking().OrderBy(x => x.Id).ToList());
        _konum.Doldur(Db.MakineKonumlari.AsNoTracking().OrderBy(x => x.Id).ToList());
        _atolye.Doldur(Db.Atolyeler.AsNoTracking().OrderBy(x => x.Id).ToList());
    }

    private void DepoFormu(StokDepo d)
    {
        // The Aktif box starts ticked for a new record (Id 0) and otherwise shows the stored
        // value.
        var f = new Form().Metin("ad", "Depo adı", d.Ad, true).Secim("tur", "Tür", Metinler("Genel", "Ham madde", "Mamul", "Atölye malzeme", "Şantiye"), d.Tur, false, false).CokSatir("aciklama", "Açıklama", d.Aciklama).Onay("aktif", "Aktif", d.Id == 0 || d.Aktif);
        // A fresh StokDepo is built instead of editing d in place, carrying over only Id and the
        // form fields; Tur is stored as the selected label text.
        FormPaneli(d.Id == 0 ? "Yeni stok deposu" : "Stok deposu", f, () => { new StokServisi(Db, O).DepoKaydet(new StokDepo { Id = d.Id, Ad = f.Metin("ad"), Tur = f.SeciliMetin("tur"), Aciklama = f.Metin("aciklama"), Aktif = f.Onay("aktif") }); return true; });
    }

    private void KonumFormu(MakineKonum k)
    {
        // Unlike the depot form, the type here comes from the KonumTuru enum, and the save step
        // reads it back with Secili<KonumTuru>.
        var f = new Form().Metin("ad", "Konum adı", k.Ad, true).Secim("tur", "Tür", EnumSec<KonumTuru>(t => t switch { KonumTuru.Depo => "Makine deposu", KonumTuru.Atolye => "Atölye", KonumTuru.Santiye => "Şantiye", KonumTuru.Servis => "Servis", _ => "Diğer" }), k.Tur, true, true).Onay("aktif", "Aktif", k.Id == 0 || k.Aktif);
        FormPaneli(k.Id == 0 ? "Yeni makine konumu" : "Makine konumu", f, () => { new MakineServisi(Db, O).KonumKaydet(new MakineKonum { Id = k.Id, Ad = f.Metin("ad"), Tur = f.Secili<KonumTuru>("tur"), Aktif = f.Onay("aktif") }); return true; });
    }

    private void AtolyeFormu(Atolye a)
    {
        var f = new Form().Metin("ad", "Atölye adı", a.Ad, true).CokSatir("aciklama", "Açıklama", a.Aciklama).Onay("aktif", "Aktif", a.Id == 0 || a.Aktif);
        FormPaneli(a.Id == 0 ? "Yeni atölye" : "Atölye", f, () => { new AtolyeServisi(Db, O).AtolyeKaydet(new Atolye { Id = a.Id, Ad = f.Metin("ad"), Aciklama = f.Metin("aciklama"), Aktif = f.Onay("aktif") }); return true; });
    }
}

/// <summary>Tabloları yan yana kutular olarak dizen küçük yardımcı.</summary>
public sealed class UniformGrid3
{
    public System.Windows.Controls.Primitives.UniformGrid Kok { get; } = new() { Rows = 1 };
    public void Ekle(string baslik, Tablo t, Action? yeni)
    {
        // Each call adds one column, so the third box placed sets Columns to 3, and all boxes sit
        // in the single row set on Kok.
        Kok.Columns = Kok.Children.Count + 1;
        var baslk = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        if (yeni is not null) { var b = Ui.Dugme("+ Ekle", yeni); b.Margin = new System.Windows.Thickness(0); System.Windows.Controls.DockPanel.SetDock(b, System.Windows.Controls.Dock.Right); baslk.Children.Add(b); }
        baslk.Children.Add(Ui.Stil(baslik, "BolumBaslik"));
        var g = new System.Windows.Controls.Grid();
        // The header row sizes to its content and the second, default star row gives the table the
        // remaining height.
        g.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto }); g.RowDefinitions.Add(new());
        g.Children.Add(baslk); System.Windows.Controls.Grid.SetRow(t.Grid, 1); g.Children.Add(t.Grid);
        // The right margin spaces the cards apart, including after the last one.
        var kart = Ui.Kart(g, 14); kart.Margin = new System.Windows.Thickness(0, 0, 12, 0); Kok.Children.Add(kart);
    }
}
