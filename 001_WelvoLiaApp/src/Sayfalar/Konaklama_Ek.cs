/*
 * Two lodging list pages: an expense ledger and group reservations. Each page defines its table
 * columns in Kur, fills the table in Yenile and opens a side panel when a row is opened. Write
 * actions are shown only after the permission checks Yazabilir or RezYaz. An expense is saved by
 * rebuilding a KonaklamaGider from the form and calling K.GiderKaydet. A new group first resolves
 * or registers its responsible guest, then turns each ticked unit into a reservation row for
 * KO.GrupOlustur, and finally opens the new group's panel with its per-reservation totals and a
 * bulk check-in action.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.App.Arayuz.Ui;

namespace WelvoLia.App.Sayfalar;

/// <summary>Gider defteri (Konaklama.Gider).</summary>
public sealed class KonaklamaGiderSayfasi : KonaklamaSayfa
{
    private readonly Tablo _t = new();
    public KonaklamaGiderSayfasi() : base("Konaklama giderleri", "Tesisin işletme giderleri. Konaklama gelir / gider raporunda aylık olarak gelirle karşılaştırılır.") { }

    protected override void Kur()
    {
        _t.Kolon<KonaklamaGider>("Tarih", x => x.Tarih, KolonTuru.Tarih, 1).Kolon<KonaklamaGider>("Kategori", x => x.Kategori, KolonTuru.Metin, 1.4)
          .Kolon<KonaklamaGider>("Açıklama", x => x.Aciklama, KolonTuru.Metin, 2.4).Kolon<KonaklamaGider>("Tutar", x => x.TutarKurus, KolonTuru.Para, 1)
          .Kolon<KonaklamaGider>("Durum", x => x.Iptal ? "İptal" : "", KolonTuru.Rozet, 1, x => x.Iptal ? "#33EF5F57" : null);
        _t.Acildi += o => Duzenle((KonaklamaGider)o);
        // Yeni checks the same permission again because it can be called without going through
        // this button.
        if (Yazabilir("konaklama", "konaklama.gider")) Eylem("+ Gider", Yeni);
        DisaAktarEylemleri(k => _t.RaporTablosu("Konaklama giderleri", "", k), _t);
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile() => _t.Doldur(K.Giderler());
    public override void Yeni() { if (Yazabilir("konaklama", "konaklama.gider")) Duzenle(new KonaklamaGider { Tarih = Sayfa.Bugun }); }

    private void Duzenle(KonaklamaGider g)
    {
        // An empty category and a zero amount are passed as null, so a new expense starts with
        // blank fields instead of an empty selection or 0.
        var f = new Form().Tarih("tarih", "Tarih", g.Tarih, true).Secim("kat", "Kategori", Sayfa.Metinler(KonaklamaServisi.GiderKategorileri), g.Kategori == "" ? null : g.Kategori, true, true)
            .Para("tutar", "Tutar", g.TutarKurus == 0 ? null : g.TutarKurus).CokSatir("aciklama", "Açıklama", g.Aciklama);
        // Cancelled expenses, and users without write permission, get a panel with no save
        // callback, and the method returns before any buttons are built.
        if (g.Iptal || !Yazabilir("konaklama", "konaklama.gider")) { PanelAc("Gider", f.Ciz(2)); return; }
        // The cancel button appears only for expenses that already exist (Id > 0). After
        // confirmation it marks the expense cancelled instead of deleting it, then closes the
        // panel and reloads the list.
        var eylem = g.Id > 0 ? new[] { Ui.Dugme("İptal et", () => { if (Ui.Onayla("Gideri iptal et", "Gider iptal edilir (silinmez).", "İptal et", true)) { K.GiderIptal(g.Id); PanelKapat(); Yenile(); } }, "HayaletDugme") } : [];
        FormPaneli(g.Id == 0 ? "Yeni gider" : "Gider", f, () =>
        {
            // The record is rebuilt from the form values, and only the Id is taken from the edited
            // expense, so any other field not on the form is not carried over.
            K.GiderKaydet(new KonaklamaGider { Id = g.Id, Tarih = f.TarihZorunlu("tarih"), Kategori = f.SeciliMetin("kat"), TutarKurus = f.Para("tutar"), Aciklama = f.Metin("aciklama") });
            Bildirim.Goster("Gider kaydedildi.", BildirimTuru.Olumlu);
            return true;
        }, ek: eylem);
    }
}

/// <summary>Grup rezervasyonu: bir misafir / kurum adına birden çok birim; her biri ayrı folyo olarak kalır.</summary>
public sealed class GrupRezervasyonSayfasi : KonaklamaSayfa
{
    private readonly Tablo _t = new();
    public GrupRezervasyonSayfasi() : base("Grup rezervasyonları", "Aynı misafir / kurum adına birden çok birim. Birimlerden biri dolu ya da kapasite yetmezse HİÇBİR rezervasyon açılmaz. Her birim ayrı folyo olarak kalır.") { }

    protected override void Kur()
    {
        _t.Kolon<RezervasyonGrup>("No", x => x.No, KolonTuru.Metin, 0.7).Kolon<RezervasyonGrup>("Grup", x => x.Ad, KolonTuru.Metin, 2)
          .Kolon<RezervasyonGrup>("Oluşturma", x => x.Olusturma, KolonTuru.Tarih);
        _t.Acildi += o => Ac(((RezervasyonGrup)o).Id);
        if (RezYaz) Eylem("+ Grup rezervasyonu", Yeni);
        DisaAktarEylemleri(k => _t.RaporTablosu(Baslik, "", k), _t);
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile() => _t.Doldur(KO.Gruplar());

    public override void Yeni()
    {
        if (!RezYaz) return;
        // The active units are read once, untracked and ordered by No. The same list builds the
        // b_{Id} checkboxes and is read back in the save callback, so the keys always match.
        var birimler = Sayfa.Db.Birimler.AsNoTracking().Where(b => b.Aktif).OrderBy(b => b.No).ToList();
        var f = new Form().Metin("ad", "Grup adı", "", zorunlu: true, ipucu: "ör. Yılmaz ailesi / ABC Ltd. eğitim grubu")
            .Secim("misafir", "Sorumlu misafir", KonaklamaSayfa.MisafirSecenek(), null, false, true, "", true).Metin("yeniAd", "Yeni misafir (ad soyad)")
            .Tarih("giris", "Giriş", Sayfa.Bugun, true).Tarih("cikis", "Çıkış", Sayfa.Bugun.AddDays(1), true)
            .Secim("kanal", "Satış kanalı", Sayfa.Metinler(KonaklamaServisi.Kanallar), "Doğrudan")
            .Secim("durum", "Durum", new[] { new Secenek(RezervasyonDurumu.Onayli, "Onaylı"), new Secenek(RezervasyonDurumu.Opsiyon, "Opsiyon") }, RezervasyonDurumu.Onayli);
        foreach (var b in birimler) f.Onay("b_" + b.Id, $"{b.No} · {b.Tip} · {b.Kapasite} kişi");
        f.CokSatir("not", "Not");
        FormPaneli("Yeni grup rezervasyonu", f, () =>
        {
            var misafir = f.SeciliId("misafir");
            if (misafir == null)
            {
                var ad = f.Metin("yeniAd");
                // With no guest selected, a typed name of at least two characters is required; for
                // example "A" raises the business-rule error and nothing is saved.
                if (ad.Length < 2) throw new Core.Ortak.IsKuraliHatasi("Sorumlu misafiri seçin ya da adını yazın.");
                // The new guest is saved before the group, so the group can be created with that
                // guest's Id.
                misafir = K.MisafirKaydet(new Misafir { AdSoyad = ad }).Id;
            }
            // Each ticked unit becomes (unit Id, people = its capacity but at least 1, adults 0).
            // A unit with capacity 0 therefore starts with 1 person.
            var satirlar = birimler.Where(b => f.Onay("b_" + b.Id)).Select(b => (b.Id, Kisi: Math.Max(1, b.Kapasite), Yetiskin: 0)).ToList();
            var grup = KO.GrupOlustur(f.Metin("ad"), misafir.Value, satirlar, f.TarihZorunlu("giris"), f.TarihZorunlu("cikis"),
                f.Secili<RezervasyonDurumu>("durum"), f.SeciliMetin("kanal"), f.Metin("not"));
            Bildirim.Goster($"{grup.No}: {satirlar.Count} birim için rezervasyon açıldı (kişi sayıları birim kapasitesiyle; her birimin folyosundan düzenlenebilir).", BildirimTuru.Olumlu);
            Yenile();
            Ac(grup.Id);
            return false;
        }, "Kaydet", Ui.Metin("Birimleri işaretleyin. Kişi sayısı her birim için kapasite kadar başlar; sonra her rezervasyondan düzenleyin.", 12, "Metin3"));
    }

    private void Ac(int id)
    {
        var g = KO.GrupGetir(id);
        var tablo = new Tablo().Kolon<RezSatir>("Rez.", x => x.Rez.No).Kolon<RezSatir>("Birim", x => x.Birim).Kolon<RezSatir>("Durum", x => KonaklamaServisi.DurumAd(x.Rez.Durum))
            .Kolon<RezSatir>("Toplam", x => x.Toplam, KolonTuru.Para).Kolon<RezSatir>("Bakiye", x => x.Bakiye, KolonTuru.Para);
        // Opening a row opens that reservation's own folio, since each unit stays a separate
        // folio.
        tablo.Acildi += x => FolyoAc(((RezSatir)x).Rez.Id);
        tablo.Doldur(g.Rezervasyonlar);
        var eylem = new List<Button>();
        // The `is` pattern binds before &&, so the button appears only if some reservation is
        // Opsiyon or Onayli and its arrival is today or earlier.
        if (RezYaz && g.Rezervasyonlar.Any(x => x.Rez.Durum is RezervasyonDurumu.Opsiyon or RezervasyonDurumu.Onayli && x.Rez.Giris <= Sayfa.Bugun))
            eylem.Add(Ui.Dugme("Toplu giriş", () => { var st = KO.GrupGiris(id); Bildirim.Goster(st.Count == 0 ? "Grubun girişi yapıldı." : "Bazı birimlerde giriş yapılamadı: " + string.Join(" · ", st), st.Count == 0 ? BildirimTuru.Olumlu : BildirimTuru.Uyari); Yenile(); Ac(id); }, "BirincilDugme"));
        PanelAc(g.Grup.No + " · " + g.Grup.Ad, Dikey(
            Ui.Metin($"Sorumlu: {g.Sorumlu} · toplam {Para.Yaz(g.Toplam)} · ödenen {Para.Yaz(g.Odenen)} · bakiye {Para.Yaz(g.Bakiye)}", 12.5, "Metin2"), Ui.Bosluk(8), tablo.Grid), eylem.ToArray());
    }
}
