/*
 * Builds a fleet page with the vehicle cost report for the last 90 days and its expiry warnings,
 * equipment usage, and the most recent vehicle expenses, plus a form for recording a new vehicle
 * expense. Kur sets up the action button and a scroll viewer around _ic. Yenile rebuilds every
 * table into a new StackPanel and swaps it into _ic. Each read of S creates a fresh SahaServisi
 * over Db and O, so Yenile keeps one in a local, and the save lambda makes its own.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

/// <summary>Araç ve ekipman verimliliği — araç giderleri, km başı, yakıt verimi, yaklaşan bitişler.</summary>
public sealed class FiloSayfasi : Sayfa
{
    /// <summary>
    /// Holds the page body that Yenile replaces. Kur places it inside the scroll viewer, so Kur
    /// must run before the content is visible.
    /// </summary>
    private readonly ContentControl _ic = new();

    public FiloSayfasi() : base("Araç ve ekipman verimliliği", "Araç giderleri, km başı maliyet, yakıt verimi, yaklaşan sigorta/muayene ve makinelerin kullanım oranı (son 90 gün).") { }

    SahaServisi S => new(Db, O);

    protected override void Kur()
    {
        // The add button appears only when Yazabilir returns true for these two keys. Yeni applies
        // the same check.
        if (Yazabilir("makine", "makine.yaz")) Eylem("+ Araç gideri", GiderFormu, "BirincilDugme", "");
        var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        sv.Content = _ic;
        Icerik(sv);
    }
    public override void Yeni() { if (Yazabilir("makine", "makine.yaz")) GiderFormu(); }

    public override void Yenile()
    {
        var s = S;
        var t = Bugun;
        var panel = new StackPanel();

        // Both the warning loop and the cost table use this one report result, so its rows are
        // computed once per refresh.
        var rapor = s.AracRaporu(t.AddDays(-90), t);
        panel.Children.Add(Ui.Stil("Araçlar (son 90 gün)", "BolumBaslik"));
        // Only vehicles with a non-empty Yaklasan list add anything. Each (type, date) pair
        // becomes one warning, so a vehicle with insurance and inspection both due shows two.
        foreach (var x in rapor.Where(x => x.Yaklasan.Count > 0))
            foreach (var (tur, kadar) in x.Yaklasan)
                panel.Children.Add(Ui.Uyari($"{x.Arac}: {SahaServisi.GiderAd(tur)} {Tarih.Yaz(kadar)} tarihinde bitiyor.", "uyari"));

        // Missing expense types read as zero through GetValueOrDefault. For example, Bakim 500
        // with no Lastik entry shows 500 under the maintenance-plus-tyres column.
        var gidT = new Tablo().Kolon<AracOzet>("Araç", x => x.Arac, genislik: 1.8).Kolon<AracOzet>("Toplam gider", x => x.Toplam, KolonTuru.Para).Kolon<AracOzet>("Yakıt", x => x.TureGore.GetValueOrDefault(AracGiderTuru.Yakit), KolonTuru.Para).Kolon<AracOzet>("Bakım+lastik", x => x.TureGore.GetValueOrDefault(AracGiderTuru.Bakim) + x.TureGore.GetValueOrDefault(AracGiderTuru.Lastik), KolonTuru.Para).Kolon<AracOzet>("Km", x => x.Km, KolonTuru.Miktar).Kolon<AracOzet>("Km başı", x => x.KmBasiKurus, KolonTuru.Para).Kolon<AracOzet>("L/100 km", x => x.Litre100Km, KolonTuru.Miktar);
        gidT.Doldur(rapor);
        panel.Children.Add(gidT.Grid);
        panel.Children.Add(Ui.Metin("Km = dönemdeki en büyük − en küçük sayaç. Yakıt verimi: ilk dolum hariç litre ÷ km × 100 (depo her seferinde dolduruluyorsa doğrudur).", 11.5, "Metin3"));

        panel.Children.Add(Ui.Bosluk());
        panel.Children.Add(Ui.Stil("Makine ve ekipman kullanımı (son 90 gün)", "BolumBaslik"));
        // Usage below 20 gets a highlight colour, and rows at 20 or above get null and stay
        // uncoloured.
        var ekipT = new Tablo().Kolon<WelvoLia.Core.Servisler.EkipmanSatir>("Makine", x => x.Makine, genislik: 1.8).Kolon<WelvoLia.Core.Servisler.EkipmanSatir>("Kullanım %", x => x.KullanimOrani, KolonTuru.Miktar, renk: x => x.KullanimOrani < 20 ? "#33FFC83D" : null).Kolon<WelvoLia.Core.Servisler.EkipmanSatir>("Zimmette gün", x => x.KullanimGun, KolonTuru.Sayi).Kolon<WelvoLia.Core.Servisler.EkipmanSatir>("Bakım/arıza gün", x => x.BakimGun, KolonTuru.Sayi).Kolon<WelvoLia.Core.Servisler.EkipmanSatir>("Bakım masrafı", x => x.BakimMasraf, KolonTuru.Para).Kolon<WelvoLia.Core.Servisler.EkipmanSatir>("Araç gideri", x => x.AracGider, KolonTuru.Para).Kolon<WelvoLia.Core.Servisler.EkipmanSatir>("Zimmet sayısı", x => x.ZimmetSayisi, KolonTuru.Sayi);
        ekipT.Doldur(s.EkipmanVerimliligi(t.AddDays(-89), t));
        panel.Children.Add(ekipT.Grid);
        panel.Children.Add(Ui.Metin("Kullanım = personele zimmetli gün ÷ dönem günü. Düşük kullanımlı makine kiraya verme / satış adayı olabilir (öneri).", 11.5, "Metin3"));

        // Date ties are broken by descending Id, so same-day entries keep a stable order. Only the
        // newest 200 rows are listed.
        var gid = Db.AracGiderleri.AsNoTracking().OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).Take(200).ToList();
        // All machines are loaded, inactive ones included, so older expenses still resolve a name.
        // An unknown MakineId shows an empty string.
        var ad = Db.Makineler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var gt = new Tablo()
            .Kolon<AracGider>("Tarih", x => x.Tarih, KolonTuru.Tarih).Kolon<AracGider>("Araç", x => ad.GetValueOrDefault(x.MakineId, "")).Kolon<AracGider>("Tür", x => SahaServisi.GiderAd(x.Tur))
            .Kolon<AracGider>("Tutar", x => x.TutarKurus, KolonTuru.Para).Kolon<AracGider>("Km", x => x.Km, KolonTuru.Miktar).Kolon<AracGider>("Litre", x => x.Litre, KolonTuru.Miktar).Kolon<AracGider>("Geçerlilik", x => x.GecerlilikBitis, KolonTuru.Tarih);
        gt.Doldur(gid);
        panel.Children.Add(Ui.Bosluk());
        panel.Children.Add(Ui.Stil("Son araç giderleri", "BolumBaslik"));
        panel.Children.Add(gt.Grid);
        // The whole previous panel is dropped, so nothing from the last refresh carries over.
        _ic.Content = panel;
    }

    void GiderFormu()
    {
        // Only active machines are offered, ordered by name and labelled with the name plus the
        // serial number. The type selector defaults to fuel.
        var f = new Form().Secim("arac", "Araç", Db.Makineler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad).Select(x => new Secenek(x.Id, x.Ad + " " + x.SeriNo)).ToList(), null, true, true, "", true, false)
            .Tarih("tarih", "Tarih", Bugun, true).Secim("tur", "Tür", EnumSec<AracGiderTuru>(SahaServisi.GiderAd), AracGiderTuru.Yakit, true, false, "", false, false).Para("tutar", "Tutar").Miktar("km", "Km sayacı").Miktar("litre", "Litre (yakıtta)").Tarih("bitis", "Geçerlilik bitişi (sigorta / muayene / vergi)", null, false).CokSatir("aciklama", "Açıklama");
        // The lambda assumes a vehicle was picked when it dereferences SeciliId with the
        // null-forgiving operator. It shows a success notification and returns true only after
        // AracGiderKaydet completes.
        FormPaneli("Araç gideri", f, () => { S.AracGiderKaydet(new AracGider { MakineId = f.SeciliId("arac")!.Value, Tarih = f.TarihZorunlu("tarih"), Tur = f.Secili<AracGiderTuru>("tur"), TutarKurus = f.Para("tutar"), Km = f.MiktarBos("km"), Litre = f.MiktarBos("litre"), GecerlilikBitis = f.Tarih("bitis"), Aciklama = f.Metin("aciklama") }); Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); return true; }, "Kaydet");
    }
}
