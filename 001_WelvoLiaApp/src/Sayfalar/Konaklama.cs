/*
 * Two list pages for the accommodation module: reservations and guests. On the reservation page,
 * Kur builds the status and period combo boxes and the table columns, and either combo's change
 * calls Yenile. Yenile reads both selections, queries K.Rezervasyonlar with a date window and
 * status, narrows the rows in memory and fills the table. On the guest page, opening a row calls
 * Duzenle, which lists the guest's past stays as buttons. Duzenle then shows a read-only panel or
 * an editable form depending on RezYaz, and the form saves through K.MisafirKaydet.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.Core.Ortak.Tarih;

namespace WelvoLia.App.Sayfalar;

/// <summary>Rezervasyonlar — konaklama modülünün rezervasyon listesi.</summary>
public sealed class RezervasyonlarSayfasi : KonaklamaSayfa
{
    private readonly Tablo _t = new();
    private readonly ComboBox _durum = new() { Width = 170 }, _donem = new() { Width = 190 };

    public RezervasyonlarSayfasi() : base("Rezervasyonlar", "Bütün rezervasyonlar, folyo toplamları ve açık bakiyeler. Satıra çift tıklayın: folyo, giriş / çıkış, tahsilat.") { }

    protected override void Kur()
    {
        // The first entry has a null value, so Yenile passes a null status to K.Rezervasyonlar
        // when "Bütün durumlar" is chosen.
        _durum.ItemsSource = new[] { new Secenek(null, "Bütün durumlar") }.Concat(EnumSec<RezervasyonDurumu>(KonaklamaServisi.DurumAd)).ToList();
        _durum.SelectedIndex = 0;
        _donem.ItemsSource = new[]
        {
            new Secenek("yakin", "Son 30 + gelecek 90 gün"), new Secenek("bugun", "Bugün konaklayanlar"),
            new Secenek("bakiye", "Açık bakiyesi olanlar"), new Secenek("hepsi", "Bütün kayıtlar")
        };
        _donem.SelectedIndex = 0;
        // Handlers are attached after SelectedIndex is set, so the initial selections above do not
        // trigger a refresh.
        _durum.SelectionChanged += (_, _) => Yenile();
        _donem.SelectionChanged += (_, _) => Yenile();
        _t.Kolon<RezSatir>("No", x => x.Rez.No)
          .Kolon<RezSatir>("Birim", x => x.Birim, genislik: .6)
          .Kolon<RezSatir>("Misafir", x => x.Misafir, genislik: 1.8)
          .Kolon<RezSatir>("Giriş", x => x.Rez.Giris, KolonTuru.Tarih)
          .Kolon<RezSatir>("Çıkış", x => x.Rez.Cikis, KolonTuru.Tarih)
          .Kolon<RezSatir>("Gece", x => x.Rez.Gece, KolonTuru.Sayi, .5)
          .Kolon<RezSatir>("Kanal", x => x.Rez.Kanal)
          .Kolon<RezSatir>("Durum", x => KonaklamaServisi.DurumAd(x.Rez.Durum), KolonTuru.Rozet, renk: x => KonaklamaOrtak.Renk(x.Rez.Durum))
          .Kolon<RezSatir>("Toplam", x => x.Toplam, KolonTuru.Para)
          .Kolon<RezSatir>("Bakiye", x => x.Bakiye, KolonTuru.Para,
              renk: x => x.Bakiye > 0 && x.Rez.Durum == RezervasyonDurumu.CikisYapildi ? "#33EF5F57" : x.Bakiye > 0 ? "#22E8B339" : null);
        // The cast holds because Yenile fills the table only with RezSatir rows.
        _t.Acildi += o => FolyoAc(((RezSatir)o).Rez.Id);
        if (RezYaz) Eylem("+ Rezervasyon", Yeni);
        DisaAktarEylemleri(k => _t.RaporTablosu("Rezervasyonlar", "", k), _t);
        Icerik(ListeDuzeni(_t, _durum, _donem));
    }

    public override void Yenile()
    {
        // A missing selection or the null "all" option both give a null status.
        var d = (_durum.SelectedItem as Secenek)?.Deger as RezervasyonDurumu?;
        // If nothing is selected, the page falls back to the "yakin" window.
        var donem = (_donem.SelectedItem as Secenek)?.Deger as string ?? "yakin";
        var liste = donem switch
        {
            "yakin" => K.Rezervasyonlar(Bugun.AddDays(-30), Bugun.AddDays(90), d),
            "bugun" => K.Rezervasyonlar(Bugun, Bugun, d).Where(x => x.Rez.Durum == RezervasyonDurumu.GirisYapildi || x.Rez.Giris == Bugun).ToList(),
            "bakiye" => K.Rezervasyonlar(null, null, d).Where(x => x.Bakiye != 0).ToList(),
            _ => K.Rezervasyonlar(null, null, d)
        };
        _t.Doldur(liste);
    }

    public override void Yeni()
    {
        // Defaults for a new reservation are one night starting today with two adults, offered
        // only when RezYaz allows it.
        if (RezYaz) RezFormu(new Rezervasyon { Giris = Bugun, Cikis = Bugun.AddDays(1), Yetiskin = 2 });
    }

    /// <summary>Folyo penceresini açar.</summary>
    public void Ac(int id) => Ui.Guvenli(() => FolyoAc(id));
}

/// <summary>Misafirler — kara liste, geçmiş konaklamalar.</summary>
public sealed class MisafirlerSayfasi : KonaklamaSayfa
{
    private readonly Tablo _t = new();

    public MisafirlerSayfasi() : base("Misafirler", "Misafir kartları ve konaklama geçmişi. Kimlik numarası işlem geçmişine ve raporlara yazılmaz.") { }

    protected override void Kur()
    {
        _t.Kolon<Misafir>("Ad soyad", x => x.AdSoyad, genislik: 2)
          .Kolon<Misafir>("Uyruk", x => x.Uyruk)
          .Kolon<Misafir>("Telefon", x => x.Telefon)
          .Kolon<Misafir>("E-posta", x => x.Eposta, genislik: 1.6)
          .Kolon<Misafir>("Kara liste", x => x.KaraListe ? "Kara liste" : "", KolonTuru.Rozet, renk: x => x.KaraListe ? "#33EF5F57" : null)
          .Kolon<Misafir>("Not", x => x.Not, genislik: 2);
        _t.Acildi += o => Duzenle((Misafir)o);
        if (RezYaz) Eylem("+ Misafir", Yeni);
        // Export builds the "konaklama-misafir" report from a fresh, unset filter rather than from
        // the table rows.
        DisaAktarEylemleri(() => new WelvoLia.Core.Rapor.RaporServisi(Db, O).Olustur("konaklama-misafir",
                    new WelvoLia.Core.Rapor.RaporFiltre()));
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile() => _t.Doldur(K.Misafirler(""));
    public override void Yeni() { if (RezYaz) Duzenle(new Misafir()); }

    private void Duzenle(Misafir m)
    {
        // An unsaved guest (Id 0) cannot have stays, so the query is skipped.
        var gecmis = m.Id == 0 ? new List<RezSatir>() : K.Rezervasyonlar(null, null, null, m.Id);
        var alt = new StackPanel();
        if (gecmis.Count > 0)
        {
            alt.Children.Add(Ui.Bosluk(10));
            alt.Children.Add(Ui.Metin($"KONAKLAMALAR ({gecmis.Count})", 11.5, "Metin3", FontWeights.SemiBold, true));
            // The header shows the full count, but only the first 20 stays get buttons; with 35
            // stays it reads 35 and shows 20.
            foreach (var g in gecmis.Take(20))
            {
                // The id is copied to a local so each button's lambda opens its own folio.
                var id = g.Rez.Id;
                var dugme = Ui.Dugme($"{g.Rez.No} · {g.Birim} · {Yaz(g.Rez.Giris)} – {Yaz(g.Rez.Cikis)} · {KonaklamaServisi.DurumAd(g.Rez.Durum)} · {WelvoLia.Core.Ortak.Para.Yaz(g.Toplam)}",
                    () => FolyoAc(id), "HayaletDugme");
                dugme.HorizontalAlignment = HorizontalAlignment.Left;
                alt.Children.Add(dugme);
            }
        }
        // Without RezYaz, the page shows the fields read-only next to the stay list and returns
        // before the form is built. KimlikNo is not shown on this path.
        if (!RezYaz)
        {
            var f0 = new Form().SaltOkunur("Ad soyad", m.AdSoyad).SaltOkunur("Telefon", m.Telefon)
                .SaltOkunur("E-posta", m.Eposta).SaltOkunur("Uyruk", m.Uyruk).SaltOkunur("Not", m.Not, true);
            var yigin0 = new StackPanel();
            yigin0.Children.Add(f0.Ciz(2));
            yigin0.Children.Add(alt);
            PanelAc(m.AdSoyad, yigin0);
            return;
        }
        var f = new Form().Metin("ad", "Ad soyad", m.AdSoyad, true).Metin("kimlik", "T.C. / pasaport no", m.KimlikNo, ipucu: "İsteğe bağlı; konaklama bildirimi için")
            .Metin("uyruk", "Uyruk", m.Uyruk).Tarih("dogum", "Doğum tarihi", m.DogumTarihi).Metin("tel", "Telefon", m.Telefon)
            .Metin("eposta", "E-posta", m.Eposta).Onay("kara", "Kara liste (yeni rezervasyon açılmaz)", m.KaraListe).CokSatir("not", "Not", m.Not);
        var butonlar = new List<Button>();
        // Only a saved guest gets this shortcut, because the new reservation needs m.Id as
        // MisafirId; it defaults to one adult.
        if (m.Id > 0) butonlar.Add(Ui.Dugme("+ Rezervasyon", () => RezFormu(new Rezervasyon { MisafirId = m.Id, Giris = Bugun, Cikis = Bugun.AddDays(1), Yetiskin = 1 }), ""));
        FormPaneli(m.Id == 0 ? "Yeni misafir" : m.AdSoyad, f, () =>
        {
            // A new Misafir is built from the form fields and keeps the original Id, so Id 0 marks
            // a new guest and a positive Id marks the record being edited.
            K.MisafirKaydet(new Misafir { Id = m.Id, AdSoyad = f.Metin("ad"), KimlikNo = f.Metin("kimlik"), Uyruk = f.Metin("uyruk"),
                DogumTarihi = f.Tarih("dogum"), Telefon = f.Metin("tel"), Eposta = f.Metin("eposta"), KaraListe = f.Onay("kara"), Not = f.Metin("not") });
            Bildirim.Goster("Misafir kaydedildi.", BildirimTuru.Olumlu); return true;
        }, "Kaydet", null, alt, butonlar.ToArray());
    }
}
