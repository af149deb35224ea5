/*
 * Lists employee expenses filtered by a status combo box. Personnel and site names come from
 * lookup dictionaries that Yenile reloads before each fill. Changing the selection refreshes the
 * list, and opening a row shows that expense's detail. The new-expense action asks for a person
 * and then opens that person's account panel.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

public sealed class PersonelMasraflariSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly ComboBox _durum = new() { Width = 170 };
    /// <summary>
    /// These id-to-name maps are read by the column lambdas, and an id missing from them resolves
    /// to null, so they are reloaded before each Doldur.
    /// </summary>
    private Dictionary<int, string> _p = new(), _s = new();
    public PersonelMasraflariSayfasi() : base("Personel masrafları", "Çalışanların şirket adına yaptığı harcamalar: fiş / fatura, onay ve proje / şantiye maliyeti.") { }
    private PersonelFinansServisi F => new(Db, O);
    protected override void Kur()
    {
        // The first option carries a null value, which Yenile passes on as no status filter.
        _durum.ItemsSource = new List<Secenek> { new(null, "Bütün masraflar"), new(MasrafDurum.Bekliyor, "Onay bekleyen"), new(MasrafDurum.Onaylandi, "Onaylanan"), new(MasrafDurum.Reddedildi, "Reddedilen"), new(MasrafDurum.Iptal, "İptal") };
        // Starts on the pending filter when Var("personel.masraf.onay") is true, otherwise on all
        // expenses.
        _durum.SelectedIndex = Var("personel.masraf.onay") ? 1 : 0;
        _durum.SelectionChanged += (_, _) => Yenile();
        _t.Kolon<PersonelMasraf>("Tarih", x => x.Tarih, KolonTuru.Tarih, 0.8)
          .Kolon<PersonelMasraf>("No", x => x.No, KolonTuru.Metin, 0.9)
          .Kolon<PersonelMasraf>("Personel", x => _p.GetValueOrDefault(x.PersonelId), KolonTuru.Metin, 1.5)
          .Kolon<PersonelMasraf>("Kategori", x => PersonelFinansServisi.KategoriAd(x.Kategori), KolonTuru.Metin, 1)
          .Kolon<PersonelMasraf>("Kim ödedi", x => PersonelFinansServisi.KaynakAd(x.Kaynak), KolonTuru.Metin, 1)
          .Kolon<PersonelMasraf>("Şantiye", x => x.SantiyeId is int s ? _s.GetValueOrDefault(s) : "", KolonTuru.Metin, 1.2)
          .Kolon<PersonelMasraf>("Satıcı / açıklama", x => (x.Satici + " " + x.Aciklama).Trim(), KolonTuru.Metin, 1.8)
          .Kolon<PersonelMasraf>("Durum", x => PersonelFinansServisi.DurumAd(x.Durum), KolonTuru.Rozet, 0.9, x => x.Durum switch { MasrafDurum.Bekliyor => "#33E0A33A", MasrafDurum.Onaylandi => "#2245B36B", _ => "#22EF5F57" })
          .Kolon<PersonelMasraf>("Tutar", x => x.TutarKurus, KolonTuru.Para, 0.9);
        _t.Acildi += o => { var m = (PersonelMasraf)o; PersonelHesapPaneli.MasrafDetay(this, m.Id, m.PersonelId); };
        if (Yazabilir("personel", "personel.finans.yaz")) Eylem("+ Masraf", Yeni, "BirincilDugme", "Bir personel adına masraf (Ctrl+N)");
        // The subtitle is the selected option's label; SelectedItem is already set above when this
        // runs.
        DisaAktarEylemleri(k => _t.RaporTablosu("Personel masrafları", ((Secenek)_durum.SelectedItem!).Ad, k), _t);
        Icerik(ListeDuzeni(_t, _durum));
    }
    public override void Yenile()
    {
        _p = Db.Personeller.AsNoTracking().ToDictionary(x => x.Id, x => x.AdSoyad);
        _s = Db.Santiyeler.AsNoTracking().ToDictionary(x => x.Id, x => x.Kod + " " + x.Ad);
        // Deger is cast to a nullable status, which gives null for the first option.
        _t.Doldur(F.Masraflar(durum: (_durum.SelectedItem as Secenek)?.Deger as MasrafDurum?));
    }
    public override void Yeni()
    {
        // Repeats the write check made in Kur, so the call does nothing when that check fails.
        if (!Yazabilir("personel", "personel.finans.yaz")) return;
        var f = new Form().Secim("personel", "Personel", Personeller(), null, true, true);
        // Continuing opens the chosen person's account panel rather than saving an expense here.
        FormPaneli("Masraf — personel seçin", f, () => { PersonelHesapPaneli.Ac(this, f.SeciliId("personel")!.Value); return false; }, "Devam");
    }
}
