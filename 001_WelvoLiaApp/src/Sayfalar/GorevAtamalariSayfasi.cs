/*
 * Lists staff assignments to units and projects in a table and opens a form panel to add, edit or
 * end them. Kur wires the columns, row opening, the filter checkbox and the actions. Yenile
 * reloads rows from the organisation service, hiding finished assignments unless the checkbox is
 * ticked. Duzenle builds the personnel, unit and project choices, fills a form from the assignment
 * and saves it through the service.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Görev atamaları — kim hangi birimde / hangi projede, ne zamandan ne zamana.
/// Bir kişinin aynı anda birden çok ataması olabilir.
/// </summary>
public sealed class GorevAtamalariSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly CheckBox _hepsi = new() { Content = "Biten atamaları da göster", VerticalAlignment = VerticalAlignment.Center };

    public GorevAtamalariSayfasi()
        : base("Görev atamaları", "Kim hangi şube / departman / ekipte ya da projede, hangi tarihler arasında çalışıyor. Bir kişinin aynı anda birden çok ataması olabilir.") { }
    /// <summary>
    /// A fresh service is built from Db and O on every access, so no state is kept between calls.
    /// </summary>
    private OrganizasyonServisi S => new(Db, O);

    protected override void Kur()
    {
        // The status column reads "ongoing" for active rows, "not started" when the start date is
        // after today and "finished" otherwise; only active rows get a badge colour.
        _t.Kolon<AtamaSatir>("Personel", x => x.Personel, KolonTuru.Metin, 1.6)
          .Kolon<AtamaSatir>("Birim", x => x.Birim, KolonTuru.Metin, 1.4)
          .Kolon<AtamaSatir>("Proje / şantiye", x => x.Proje, KolonTuru.Metin, 1.2)
          .Kolon<AtamaSatir>("Görev", x => x.Atama.Gorev, KolonTuru.Metin, 1)
          .Kolon<AtamaSatir>("Başlangıç", x => x.Atama.Baslangic, KolonTuru.Tarih, 1)
          .Kolon<AtamaSatir>("Bitiş", x => x.Atama.Bitis, KolonTuru.Tarih, 1)
          .Kolon<AtamaSatir>("Durum", x => x.Aktif ? "Devam ediyor" : x.Atama.Baslangic > Bugun ? "Başlamadı" : "Bitti",
              KolonTuru.Rozet, 0.8, x => x.Aktif ? "#223FBF7F" : null);
        // Opening a row casts it back to AtamaSatir and edits the assignment it wraps.
        _t.Acildi += o => Duzenle(((AtamaSatir)o).Atama);
        // Ticking or clearing the checkbox reloads the table at once.
        _hepsi.Click += (_, _) => Yenile();

        if (Yazabilir("personel", "personel.yaz")) Eylem("+ Atama", Yeni);
        DisaAktarEylemleri(k => _t.RaporTablosu("Görev atamaları", "", k), _t);
        Icerik(ListeDuzeni(_t, new UIElement[] { _hepsi }));
    }

    public override void Yenile()
    {
        // Unchecked, an assignment that ended yesterday is hidden, while one starting tomorrow
        // stays listed even though it is not active yet.
        _t.Doldur(_hepsi.IsChecked == true ? S.Atamalar()
            : S.Atamalar().Where(x => x.Aktif || x.Atama.Baslangic > Bugun).ToList());
    }
    public override void Yeni()
    { if (Yazabilir("personel", "personel.yaz")) Duzenle(new PersonelAtama { Baslangic = Bugun }); }

    // ---------------------------------------------------------------------
    private void Duzenle(PersonelAtama a)
    {
        // Aktif personel + seçili kayıt (pasifse yine de gösterilsin ki değiştirilebilsin)
        var personeller = Db.Personeller.AsNoTracking().Where(p => p.Durum != PersonelDurumu.Ayrildi || p.Id == a.PersonelId)
            .OrderBy(p => p.AdSoyad).ToList().Select(p => new Secenek(p.Id, p.AdSoyad)).ToList();
        // Unit labels combine the tree path with the unit type name.
        var birimler = S.Agac(false).Select(x => new Secenek(x.Birim.Id, x.Yol + " (" + OrganizasyonServisi.TurAd(x.Birim.Tur) + ")")).ToList();
        var projeler = Db.Santiyeler.AsNoTracking().OrderBy(s => s.Ad).ToList().Select(s => new Secenek(s.Id, s.Ad)).ToList();

        var f = new Form()
            .Secim("personel", "Personel", personeller, a.PersonelId == 0 ? null : a.PersonelId, true, true)
            .Secim("birim", "Birim", birimler, a.BirimId, false, true, ipucu: birimler.Count == 0 ? "Önce Organizasyon ekranında birim açın" : "");
        // The project field is added only when projects exist; otherwise the save stores no
        // project.
        if (projeler.Count > 0) f.Secim("proje", "Proje / şantiye", projeler, a.SantiyeId);
        f.Metin("gorev", "Görev", a.Gorev, false, "ör. Şantiye şefi, resepsiyon, muhasebe")
         .Tarih("bas", "Başlangıç", a.Baslangic, true)
         .Tarih("bit", "Bitiş", a.Bitis)
         .CokSatir("not", "Not", a.Not);

        if (!Yazabilir("personel", "personel.yaz")) // salt okur panel: Kaydet + Bugün bitir tuşları yok
        { PanelAc("Atama", f.Ciz(2)); return; }

        // "End today" appears only for a saved assignment with no end date; it ends it, closes the
        // panel and reloads the list.
        var alt = a.Id > 0 && a.Bitis is null
            ? new[] { Ui.Dugme("Bugün bitir", () => { S.AtamaBitir(a.Id, Bugun); PanelKapat(); Yenile(); }, "HayaletDugme") }
            : System.Array.Empty<Button>();
        FormPaneli(a.Id == 0 ? "Yeni görev ataması" : "Görev ataması", f, () =>
        {
            // Values are read back from the form by key, and the Id is carried over from the
            // edited record, which is 0 for a new one.
            S.AtamaKaydet(new PersonelAtama
            {
                Id = a.Id, PersonelId = f.SeciliId("personel")!.Value,
                BirimId = f.SeciliId("birim"), SantiyeId = projeler.Count > 0 ? f.SeciliId("proje") : null,
                Gorev = f.Metin("gorev"), Baslangic = f.TarihZorunlu("bas"), Bitis = f.Tarih("bit"), Not = f.Metin("not")
            });
            Bildirim.Goster("Atama kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet", ek: alt);
    }
}
