/*
 * Lists a finance summary for each person, with a row of total cards above it. Kur defines the
 * columns once and adds the three wage columns only when Var("personel.ucret") is true. It puts
 * the cards in the top grid row and the table in the second. Yenile fetches the accounts, rebuilds
 * the cards from the full list, then fills the table through the open-accounts filter. Opening a
 * row opens PersonelHesapPaneli for that person.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Windows.Controls;
using System.Windows;

namespace WelvoLia.App.Sayfalar;

public sealed class PersonelHesaplariSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly CheckBox _acik = new() { Content = "Yalnız açık hesaplar", VerticalAlignment = VerticalAlignment.Center };
    private readonly WrapPanel _ozet = new();
    private bool _ucret;
    public PersonelHesaplariSayfasi() : base("Personel hesapları", "Her çalışanın ne kadar hak ettiği, ne kadar avans aldığı, şirket adına ne harcadığı ve hangi hesabının açık kaldığı.") { }
    private PersonelFinansServisi F => new(Db, O);
    protected override void Kur()
    {
        // The result is kept so that Yenile adds the wage card only when the wage columns exist.
        _ucret = Var("personel.ucret");
        _t.Kolon<PfHesapSatir>("Personel", x => x.Personel.AdSoyad, KolonTuru.Metin, 2);
        _t.Kolon<PfHesapSatir>("Görev", x => (x.Personel.Departman + " " + x.Personel.Gorev).Trim(), KolonTuru.Metin, 1.4);
        _t.Kolon<PfHesapSatir>("Durum", x => x.Personel.Durum == PersonelDurumu.Ayrildi ? "Ayrıldı" : "Çalışıyor", KolonTuru.Rozet, 0.8, x => x.Personel.Durum == PersonelDurumu.Ayrildi ? "#22EF5F57" : null);
        if (_ucret)
        {
            _t.Kolon<PfHesapSatir>("Kalan ücret (kesin)", x => x.Ozet.KalanUcret, KolonTuru.Para, 1.1, x => x.Ozet.KalanUcret > 0 ? "#22E0A33A" : x.Ozet.KalanUcret < 0 ? "#22EF5F57" : null);
            // A zero computed amount shows as an empty cell rather than 0.
            _t.Kolon<PfHesapSatir>("Hesaplanan ≈", x => x.Hesaplanan != 0 ? x.Hesaplanan : (object?)null, KolonTuru.Para, 1, x => x.Hesaplanan != 0 ? "#223D8BFD" : null);
            _t.Kolon<PfHesapSatir>("Toplam ücret alacağı", x => x.ToplamAlacak, KolonTuru.Para, 1.1, x => x.ToplamAlacak > 0 ? "#22E0A33A" : x.ToplamAlacak < 0 ? "#22EF5F57" : null);
        }
        _t.Kolon<PfHesapSatir>("Açık masraf avansı", x => x.Ozet.AcikAvans, KolonTuru.Para, 1.1, x => x.Ozet.AcikAvans > 0 ? "#22E0A33A" : null);
        _t.Kolon<PfHesapSatir>("Ödenmemiş masraf", x => x.Ozet.MasrafAlacagi, KolonTuru.Para, 1.1, x => x.Ozet.MasrafAlacagi > 0 ? "#22E0A33A" : null);
        _t.Kolon<PfHesapSatir>("Onay bekleyen", x => x.Ozet.BekleyenMasrafSayisi == 0 ? "" : $"{x.Ozet.BekleyenMasrafSayisi} · {Para.Yaz(x.Ozet.BekleyenMasraf)}", KolonTuru.Metin, 1.1);
        _t.Acildi += o => PersonelHesapPaneli.Ac(this, ((PfHesapSatir)o).Personel.Id);
        _acik.Click += (_, _) => Yenile();
        // The export subtitle is today's date.
        DisaAktarEylemleri(k => _t.RaporTablosu("Personel hesapları", Tarih.Yaz(Bugun) + " itibarıyla", k), _t);
        var panel = new Grid();
        panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new());
        panel.Children.Add(_ozet);
        var liste = ListeDuzeni(_t, _acik);
        Grid.SetRow(liste, 1);
        panel.Children.Add(liste);
        Icerik(panel);
    }
    public override void Yenile()
    {
        // The cards are summed from this unfiltered list, so the checkbox changes the table but
        // never the totals.
        var raw = F.Hesaplar(false);
        _ozet.Children.Clear();
        if (_ucret)
        {
            // Only positive balances are counted: amounts of 500 and -200 give 500, with a count
            // of 1.
            var kalan = raw.Sum(x => Math.Max(0, x.ToplamAlacak));
            K("Ödenmemiş ücret", kalan, $"{raw.Count(x => x.ToplamAlacak > 0)} personel · {Para.Yaz(raw.Sum(x => x.Hesaplanan))} puantajdan hesaplandı, kesinleşmedi", "uyari");
        }
        K("Açık masraf avansı", raw.Sum(x => x.Ozet.AcikAvans), $"{raw.Count(x => x.Ozet.AcikAvans > 0)} personelde", "uyari");
        K("Ödenmemiş masraf", raw.Sum(x => x.Ozet.MasrafAlacagi), "Çalışanların cebinden yaptığı", "normal");
        var bekleyen = raw.Sum(x => x.Ozet.BekleyenMasraf);
        // The card switches to the warning tone when any person has a pending expense.
        K("Onay bekleyen masraf", bekleyen, $"{raw.Sum(x => x.Ozet.BekleyenMasrafSayisi)} masraf", raw.Any(x => x.Ozet.BekleyenMasrafSayisi > 0) ? "uyari" : "normal");
        // When checked, this keeps any row with a non-zero wage, computed, advance or
        // unpaid-expense amount, or with a pending expense. When unchecked, it keeps working staff
        // always and keeps departed staff only when one of those four amounts is non-zero.
        _t.Doldur(_acik.IsChecked == true
            ? raw.Where(x => x.Ozet.KalanUcret != 0 || x.Hesaplanan != 0 || x.Ozet.AcikAvans != 0 || x.Ozet.MasrafAlacagi != 0 || x.Ozet.BekleyenMasrafSayisi > 0).ToList()
            : raw.Where(x => x.Personel.Durum != PersonelDurumu.Ayrildi || x.Ozet.KalanUcret != 0 || x.Hesaplanan != 0 || x.Ozet.AcikAvans != 0 || x.Ozet.MasrafAlacagi != 0).ToList());
    }
    public void IlkiniAc() => _t.IlkiniAc();
    /// <summary>
    /// Adds one fixed-width summary card with the amount formatted by Para.Yaz; g is the caption
    /// and ton the tone.
    /// </summary>
    private void K(string f, long d, string g, string ton)
    { var c = KartUret.Sayi(f, Para.Yaz(d), g, ton); c.Width = 230; c.MinHeight = 92; _ozet.Children.Add(c); }
}
