/*
 * Provides two list pages for the lodging module. One class is either a unit-definition list or a
 * housekeeping list, depending on a constructor flag; the other lists seasonal price periods. Each
 * page declares its table columns and action buttons in Kur and fills the table in Yenile. Opening
 * a row shows either an edit form or a panel, and a save callback builds a new record from the
 * form fields and passes it to a save method. Write actions appear only when Yazabilir passes for
 * the given permission keys; otherwise the forms open as read-only panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.App.Arayuz.Ui;
using static WelvoLia.App.Arayuz.Sayfa;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// A single page type serves two screens. The kat flag chooses the title, the extra columns, the
/// available actions and what happens when a row is opened.
/// </summary>
public sealed class BirimlerSayfasi : KonaklamaSayfa
{
    readonly Tablo _t;
    readonly bool _kat;
    /// <summary>
    /// Maps a unit Id to a label made of the checked-in guest and the checkout date. It is rebuilt
    /// on every Yenile and is read by the "Şu an" column and the housekeeping panel; units missing
    /// from it show "Boş".
    /// </summary>
    Dictionary<int, string> _icerde = new();

    public BirimlerSayfasi(bool kat) : base(kat ? "Kat hizmetleri" : "Odalar ve birimler",
        kat ? "Temizlenecek odalar, bakımdakiler ve temizlik geçmişi." : "Oda ve birim tanımları: kapasite, taban gecelik fiyat ve satış durumu.")
    { _kat = kat; _t = new(); }

    protected override void Kur()
    {
        // These columns are shared by both modes. For example, Kapasite 2 with EkYatak 1 renders
        // "2 + 1", while EkYatak 0 renders just "2".
        _t.Kolon<KonaklamaBirim>("No", x => x.No, KolonTuru.Metin, 0.6)
            .Kolon<KonaklamaBirim>("Tip", x => x.Tip, KolonTuru.Metin, 1.4)
            .Kolon<KonaklamaBirim>("Kat", x => x.Kat, KolonTuru.Metin, 0.5)
            .Kolon<KonaklamaBirim>("Kapasite", x => x.Kapasite + (x.EkYatak > 0 ? $" + {x.EkYatak}" : ""), KolonTuru.Metin, 0.7)
            .Kolon<KonaklamaBirim>("Durum", x => KonaklamaServisi.BirimDurumAd(x.Durum), KolonTuru.Rozet, 1, x => KonaklamaOrtak.BirimRenk(x.Durum))
            .Kolon<KonaklamaBirim>("Şu an", x => _icerde.GetValueOrDefault(x.Id, "Boş"), KolonTuru.Metin, 1.4);
        // The price and active columns are added only in unit-definition mode, after the shared
        // columns.
        if (!_kat)
            _t.Kolon<KonaklamaBirim>("Taban gecelik", x => x.GecelikKurus, KolonTuru.Para, 1)
                .Kolon<KonaklamaBirim>("Aktif", x => x.Aktif, KolonTuru.Metin, 1);
        _t.Acildi += o => Ac((KonaklamaBirim)o);

        if (!_kat && Yazabilir("konaklama", "konaklama.fiyat"))
        {
            Eylem("+ Birim", Yeni, "BirincilDugme", "");
            // The sample-unit action depends on Db.Birimler being empty at the moment Kur runs;
            // Yenile never rechecks this.
            if (!Db.Birimler.Any())
                Eylem("Örnek birimler oluştur", () =>
                {
                    var n = KonaklamaSayfa.K.OrnekKur();
                    Bildirim.Goster($"{n} örnek birim oluşturuldu; kendi odalarınızla değiştirin.", BildirimTuru.Olumlu); Yenile();
                }, "", "");
        }
        if (_kat && Yazabilir("konaklama", "kat.hizmet"))
            Eylem("Seçileni temiz işaretle", () =>
            {
                // Does nothing when no row is selected. The current user is recorded as the staff
                // member, with an empty note.
                if (_t.Secili is KonaklamaBirim b) { KonaklamaSayfa.K.BirimDurumDegistir(b.Id, BirimDurumu.Temiz, O.Kullanici.AdSoyad, ""); Yenile(); }
            }, "BirincilDugme", "");
        DisaAktarEylemleri(k => _t.RaporTablosu(Baslik, "", k), _t);
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile()
    {
        // Groups today's checked-in reservations by unit. If one unit has several, only the first
        // group entry supplies the guest and checkout shown.
        _icerde = KonaklamaSayfa.K.Rezervasyonlar(Bugun, Bugun, RezervasyonDurumu.GirisYapildi)
            .GroupBy(x => x.Rez.BirimId).ToDictionary(g => g.Key, g => g.First().Misafir + " · çıkış " + Tarih.Yaz(g.First().Rez.Cikis));
        // In housekeeping mode only the default unit set is loaded. Otherwise hepsi is true and all
        // units are listed.
        var veri = KonaklamaSayfa.K.Birimler(hepsi: !_kat);
        // In housekeeping order, dirty units come first, then units under maintenance, then clean
        // ones, then any other state; ties are broken by unit No.
        if (_kat) veri = veri.OrderBy(x => x.Durum switch { BirimDurumu.Kirli => 0, BirimDurumu.Bakimda => 1, BirimDurumu.Temiz => 2, _ => 3 }).ThenBy(x => x.No).ToList();
        _t.Doldur(veri);
    }

    /// <summary>
    /// New units start with capacity 2. In housekeeping mode this never creates a unit, even with
    /// permissions.
    /// </summary>
    public override void Yeni() { if (!_kat && Yazabilir("konaklama", "konaklama.fiyat")) Duzenle(new KonaklamaBirim { Kapasite = 2 }); }

    void Ac(KonaklamaBirim b) { if (_kat) KatPaneli(b); else Duzenle(b); }

    /// <summary>Kat hizmetleri paneli: durum ve o odanın temizlik geçmişi + durum değiştirme düğmeleri.</summary>
    void KatPaneli(KonaklamaBirim b)
    {
        var g = new StackPanel();
        g.Children.Add(new Form().SaltOkunur("Birim", b.No + " · " + b.Tip).SaltOkunur("Durum", KonaklamaServisi.BirimDurumAd(b.Durum))
            .SaltOkunur("Şu an", _icerde.GetValueOrDefault(b.Id, "Boş")).Ciz(2));
        // The history section, with its heading and spacing, is omitted entirely when no records
        // come back.
        var gecmis = KonaklamaSayfa.K.TemizlikGecmisi(b.Id, 15);
        if (gecmis.Count > 0)
        {
            g.Children.Add(Bosluk(8));
            g.Children.Add(Metin("SON KAYITLAR", 11.5, "Metin3", FontWeights.SemiBold, true));
            foreach (var z in gecmis)
                g.Children.Add(Metin($"{Tarih.Yaz(z.Zaman)} · {KonaklamaServisi.BirimDurumAd(z.YeniDurum)} · {z.Gorevli}{(z.Not != "" ? " · " + z.Not : "")}", 12, "Metin2", null, true));
        }
        var eylemler = new List<Button>();
        if (Yazabilir("konaklama", "kat.hizmet"))
        {
            // Offers one button per target state and skips the unit's current state, so a clean
            // unit gets only "Temizlenecek" and "Bakıma al".
            foreach (var (ad, durum) in new[] { ("Temizlendi", BirimDurumu.Temiz), ("Temizlenecek", BirimDurumu.Kirli), ("Bakıma al", BirimDurumu.Bakimda) })
                if (durum != b.Durum)
                    eylemler.Add(Dugme(ad, () =>
                    {
                        var gorevli = Sor(ad, "Görevli (ad soyad):", O.Kullanici.AdSoyad);
                        // A null from Sor means the prompt was cancelled, so the state is left
                        // unchanged.
                        if (gorevli == null) return;
                        KonaklamaSayfa.K.BirimDurumDegistir(b.Id, durum, gorevli, "");
                        Bildirim.Goster(b.No + ": " + KonaklamaServisi.BirimDurumAd(durum), BildirimTuru.Olumlu);
                        // Closes the panel before refreshing so that the table and _icerde reflect
                        // the new state.
                        PanelKapat(); Yenile();
                    }, durum == BirimDurumu.Temiz ? "BirincilDugme" : ""));
        }
        PanelAc(b.No + " · kat hizmetleri", g, eylemler.ToArray());
    }

    void Duzenle(KonaklamaBirim b)
    {
        bool y = Yazabilir("konaklama", "konaklama.fiyat");
        var tipler = KonaklamaSayfa.K.Tipler();
        // Keeps the unit's current type in the hint list even when Tipler does not return it. Only
        // the local list is changed.
        if (b.Tip != "" && !tipler.Contains(b.Tip)) tipler.Add(b.Tip);
        var f = new Form()
            .Metin("no", "Oda / birim no", b.No, true)
            .Metin("tip", "Tip", b.Tip, false, tipler.Count > 0 ? "Mevcut: " + string.Join(", ", tipler) : "ör. Standart oda, Aile odası, 1+1 apart")
            .Metin("kat", "Kat / blok", b.Kat, false)
            .Sayi("kap", "Kapasite (kişi)", b.Kapasite, true).Sayi("ek", "Ek yatak", b.EkYatak)
            .Para("fiyat", "Taban gecelik fiyat", b.GecelikKurus, true, "Dönem fiyatı yoksa kullanılır")
            .Onay("aktif", "Satışta (aktif)", b.Id == 0 || b.Aktif)
            .Metin("oz", "Özellikler", b.Ozellikler, false, "manzara, balkon, mutfak …", true).CokSatir("aciklama", "Açıklama", b.Aciklama);
        // The starting state can be chosen only for new units; on save, existing units keep
        // b.Durum unchanged.
        if (b.Id == 0) f.Secim("durum", "Başlangıç durumu", EnumSec<BirimDurumu>(KonaklamaServisi.BirimDurumAd), BirimDurumu.Temiz);
        // Without the price permission, the form is shown in a plain panel with no save callback.
        if (!y) { PanelAc(b.No, f.Ciz(2)); return; }
        FormPaneli(b.Id == 0 ? "Yeni birim" : "Birim " + b.No, f, () =>
        {
            // Builds a fresh object instead of changing b. Empty capacity or extra-bed fields are
            // saved as 0.
            KonaklamaSayfa.K.BirimKaydet(new KonaklamaBirim
            {
                Id = b.Id, No = f.Metin("no"), Tip = f.Metin("tip"), Kat = f.Metin("kat"), Kapasite = f.Sayi("kap") ?? 0, EkYatak = f.Sayi("ek") ?? 0,
                GecelikKurus = f.Para("fiyat"), Aktif = f.Onay("aktif"), Ozellikler = f.Metin("oz"), Aciklama = f.Metin("aciklama"),
                Durum = b.Id == 0 ? f.Secili<BirimDurumu>("durum") : b.Durum
            });
            Bildirim.Goster("Birim kaydedildi.", BildirimTuru.Olumlu); return true;
        });
    }
}

/// <summary>
/// Lists seasonal price periods and edits them through the same permission-gated form pattern as
/// the unit page.
/// </summary>
public sealed class FiyatDonemleriSayfasi : KonaklamaSayfa
{
    readonly Tablo _t = new();

    public FiyatDonemleriSayfasi() : base("Fiyat dönemleri",
        "Sezon fiyatları gece gece uygulanır: tipe özgü dönem → bütün birimler için dönem → birimin taban fiyatı. Aynı tip için dönemler çakışamaz.")
    { }

    protected override void Kur()
    {
        _t.Kolon<FiyatDonemi>("Dönem", x => x.Ad, KolonTuru.Metin, 1.6)
            .Kolon<FiyatDonemi>("Başlangıç", x => x.Baslangic, KolonTuru.Tarih, 1)
            .Kolon<FiyatDonemi>("Bitiş", x => x.Bitis, KolonTuru.Tarih, 1)
            .Kolon<FiyatDonemi>("Birim tipi", x => x.Tip == "" ? "Bütün birimler" : x.Tip, KolonTuru.Metin, 1.3)
            .Kolon<FiyatDonemi>("Gecelik", x => x.GecelikKurus, KolonTuru.Para, 1)
            .Kolon<FiyatDonemi>("En az gece", x => x.MinGece, KolonTuru.Sayi, 1)
            .Kolon<FiyatDonemi>("Aktif", x => x.Aktif, KolonTuru.Metin, 1);
        _t.Acildi += o => Duzenle((FiyatDonemi)o);
        if (Yazabilir("konaklama", "konaklama.fiyat")) Eylem("+ Dönem", Yeni, "BirincilDugme", "");
        DisaAktarEylemleri(k => _t.RaporTablosu("Fiyat dönemleri", "", k), _t);
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile() => _t.Doldur(K.Donemler());
    /// <summary>
    /// A new period runs from today to one month later, with a minimum of one night, and starts
    /// active.
    /// </summary>
    public override void Yeni() { if (Yazabilir("konaklama", "konaklama.fiyat")) Duzenle(new FiyatDonemi { Baslangic = Bugun, Bitis = Bugun.AddMonths(1), MinGece = 1, Aktif = true }); }

    void Duzenle(FiyatDonemi d)
    {
        // The "Bütün birimler" option uses the empty type key, matching the Tip == "" check in the
        // list column.
        var f = new Form().Metin("ad", "Dönem adı", d.Ad, true, "ör. Yaz sezonu 2027").Secim("tip", "Birim tipi",
                new[] { new Secenek("", "Bütün birimler") }.Concat(Metinler(K.Tipler().ToArray())), d.Tip)
            .Tarih("bas", "Başlangıç", d.Baslangic, true).Tarih("bit", "Bitiş (dahil)", d.Bitis, true)
            .Para("fiyat", "Gecelik fiyat", d.GecelikKurus == 0 ? null : d.GecelikKurus, true, "TL").Sayi("min", "En az gece", d.MinGece, true)
            .Onay("aktif", "Aktif", d.Aktif);
        if (!Yazabilir("konaklama", "konaklama.fiyat")) { PanelAc(d.Ad, f.Ciz(2)); return; }
        FormPaneli(d.Id == 0 ? "Yeni fiyat dönemi" : d.Ad, f, () =>
        {
            // An empty minimum-nights field falls back to 1. Both dates go through TarihZorunlu
            // because the form marks them required.
            K.DonemKaydet(new FiyatDonemi { Id = d.Id, Ad = f.Metin("ad"), Tip = f.SeciliMetin("tip"), Baslangic = f.TarihZorunlu("bas"),
                Bitis = f.TarihZorunlu("bit"), GecelikKurus = f.Para("fiyat"), MinGece = f.Sayi("min") ?? 1, Aktif = f.Onay("aktif") });
            Bildirim.Goster("Fiyat dönemi kaydedildi. Mevcut rezervasyonların tutarı değişmez; yeniden hesaplatmak için rezervasyonu düzenleyin.", BildirimTuru.Olumlu); return true;
        });
    }
}
