/*
 * Lists construction sites in a table and opens a detail panel per site, with money cards, a cost
 * breakdown and sections for materials, machines and recent movements. It also offers forms to
 * edit a site and to record expenses, collections and material movements. Kur builds the columns
 * and actions, Yenile loads customer names into _c and then fills the table, and opening a row
 * calls Ac with that row's Id. Each form's save callback calls SantiyeServisi, and the expense,
 * collection and material forms then call Ac again to rebuild the panel. Cost columns, fields,
 * cards and export depend on the "santiye.maliyet" permission.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed class SantiyelerSayfasi : Sayfa
{
    /// <summary>
    /// Holds the site list; Kur defines its columns and Yenile fills it.
    /// </summary>
    private readonly Tablo _t = new();
    /// <summary>
    /// Maps cari Id to name for the Müşteri column; an Id missing from the map gives the dictionary
    /// default (null) for that cell.
    /// </summary>
    private Dictionary<int, string> _c = new();

    public SantiyelerSayfasi() : base("Şantiyeler",
        "Şantiye / proje kartları. Masraf ön muhasebe gideri, tahsilat cari ekstresi, işçilik puantaj, malzeme stok hareketidir — çift sayım yok.") { }

    /// <summary>
    /// Builds a new SantiyeServisi from the current Db and O on every access, so no service state
    /// carries over between calls.
    /// </summary>
    private SantiyeServisi S => new(Db, O);

    protected override void Kur()
    {
        // The Müşteri column reads _c when it is filled, so Yenile must load _c before calling
        // Doldur. Durum states without a listed colour get a null badge background.
        _t.Kolon<Santiye>("Kod", s => s.Kod, KolonTuru.Metin, 1)
          .Kolon<Santiye>("Şantiye", s => s.Ad, KolonTuru.Metin, 2)
          .Kolon<Santiye>("Müşteri", s => s.CariId == null ? "" : _c.GetValueOrDefault(s.CariId.Value), KolonTuru.Metin, 1.5)
          .Kolon<Santiye>("Başlangıç", s => (object?)s.Baslangic, KolonTuru.Tarih, 1)
          .Kolon<Santiye>("Plan. bitiş", s => (object?)s.PlanlananBitis, KolonTuru.Tarih, 1)
          .Kolon<Santiye>("Durum", s => SantiyeServisi.DurumAd(s.Durum), KolonTuru.Rozet, 1,
                          s => s.Durum switch { SantiyeDurumu.Aktif => "#22F0782F", SantiyeDurumu.Tamamlandi => "#183FBF7F", SantiyeDurumu.Iptal => "#22EF5F57", _ => null });
        // The contract amount column is added only when the user has the cost permission.
        if (O.Var("santiye.maliyet")) _t.Kolon<Santiye>("Sözleşme", s => (object?)s.SozlesmeKurus, KolonTuru.Para);
        // The table passes the opened row as object, so it is cast back to Santiye to get its Id.
        _t.Acildi += o => Ac(((Santiye)o).Id);
        if (Yazabilir("santiye", "santiye.yaz")) Eylem("+ Şantiye", Yeni, "BirincilDugme");
        // The profit/loss report for export is built inside a lambda, so it runs only when an
        // export is chosen.
        if (O.Var("santiye.maliyet"))
            DisaAktarEylemleri(() => new RaporServisi(Db, O).Olustur("santiye-karzarar", new RaporFiltre()));
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile()
    {
        // Reads every cari untracked, because the names are only needed for display.
        _c = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Closed sites are included, so completed and cancelled sites stay visible with their
        // badges.
        _t.Doldur(S.Liste(kapananlarDahil: true));
    }

    public override void Yeni()
    {
        // A new site starts with Id 0, today's start date and Aktif status; Duzenle uses Id 0 to
        // choose the "Yeni şantiye" title.
        if (Yazabilir("santiye", "santiye.yaz")) Duzenle(new Santiye { Baslangic = Bugun, Durum = SantiyeDurumu.Aktif });
    }

    private void Duzenle(Santiye s)
    {
        // The Sorumlu choice list is empty when the personel module is closed, so no person can be
        // picked.
        var f = new Form()
            .Metin("ad", "Şantiye adı", s.Ad, zorunlu: true, genis: true)
            .Metin("kod", "Kod", s.Kod, ipucu: "Boşsa otomatik")
            .Secim("cari", "Müşteri / işveren", Cariler(), s.CariId, aranabilir: true)
            .CokSatir("adres", "Adres", s.Adres)
            .Tarih("bas", "Başlangıç", s.Baslangic)
            .Tarih("plan", "Planlanan bitiş", s.PlanlananBitis)
            .Tarih("bitis", "Gerçek bitiş", s.GercekBitis)
            .Secim("sorumlu", "Sorumlu", O.ModulAcik("personel") ? Personeller() : new(), s.SorumluPersonelId);
        // Contract amount and VAT fields exist only with the cost permission.
        if (O.Var("santiye.maliyet"))
            f.Para("sozlesme", "Sözleşme bedeli (KDV hariç)", s.SozlesmeKurus, ipucu: "TL")
             .Secim("kdv", "Sözleşme KDV", KdvOranlari(), s.SozlesmeKdvOran, zorunlu: true);
        f.Secim("durum", "Durum", EnumSec<SantiyeDurumu>(SantiyeServisi.DurumAd), s.Durum, zorunlu: true)
         .CokSatir("dosya", "Dosyalar (satır başına bir yol)", s.DosyaYollari)
         .CokSatir("aciklama", "Açıklama", s.Aciklama);
        FormPaneli(s.Id == 0 ? "Yeni şantiye" : s.Kod, f, () =>
        {
            // Without the cost permission the contract fields are not on the form, so the stored
            // SozlesmeKurus and SozlesmeKdvOran from s are written back instead of being cleared.
            var maliyetOk = O.Var("santiye.maliyet");
            // Id comes from s, so a new site carries 0 and an edited site keeps its own Id.
            S.Kaydet(new Santiye
            {
                Id = s.Id, Ad = f.Metin("ad"), Kod = f.Metin("kod"), CariId = f.SeciliId("cari"), Adres = f.Metin("adres"),
                Baslangic = f.Tarih("bas"), PlanlananBitis = f.Tarih("plan"), GercekBitis = f.Tarih("bitis"),
                SorumluPersonelId = f.SeciliId("sorumlu"),
                SozlesmeKurus = maliyetOk ? f.Para("sozlesme") : s.SozlesmeKurus,
                SozlesmeKdvOran = maliyetOk ? f.Secili<int>("kdv") : s.SozlesmeKdvOran,
                Durum = f.Secili<SantiyeDurumu>("durum"), DosyaYollari = f.Metin("dosya"), Aciklama = f.Metin("aciklama")
            });
            Bildirim.Goster("Şantiye kaydedildi (stok deposu ve makine konumu otomatik açılır).", BildirimTuru.Olumlu);
            return true;
        });
    }

    internal void Ac(int id)
    {
        // Relies on Ozet returning a summary for this id; the null-forgiving operator means a
        // missing site fails at the next line.
        var o = S.Ozet(id);
        var s = o!.Santiye;
        var panel = new StackPanel();

        var kartlar = new WrapPanel();
        // Every card gets a fixed 196 width and right/bottom margins so the WrapPanel lays them
        // out in even rows; ton defaults to "normal".
        void Kart(string b, string d, string a, string ton = "normal")
        { var c = KartUret.Sayi(b, d, a, ton); c.Width = 196; c.Margin = new Thickness(0, 0, 10, 10); kartlar.Children.Add(c); }
        if (o.MaliyetGorunur)
        {
            Kart("Sözleşme (KDV dahil)", Para.Yaz(o.SozlesmeKdvDahil), "KDV hariç " + Para.Yaz(o.SozlesmeKdvHaric));
            Kart("Faturalanan", Para.Yaz(o.Faturalanan), "Tahsil " + Para.Yaz(o.TahsilEdilen));
            // Any outstanding amount above zero is shown as a warning; zero or a negative amount
            // shows as positive.
            Kart("Kalan tahsilat", Para.Yaz(o.KalanTahsilat), "", o.KalanTahsilat > 0 ? "uyari" : "olumlu");
            Kart("Toplam maliyet", Para.Yaz(o.ToplamMaliyet), "Ödenen gider " + Para.Yaz(o.OdenenGider));
            Kart("Tahmini kâr", Para.Yaz(o.TahminiKar), "sözleşme − maliyet", o.TahminiKar < 0 ? "hata" : "olumlu");
            Kart("Gerçekleşen kâr", Para.Yaz(o.GerceklesenKar), "faturalanan − maliyet", o.GerceklesenKar < 0 ? "hata" : "olumlu");
            Kart("Nakit durumu", Para.Yaz(o.NakitDurum), "tahsilat − ödenen", o.NakitDurum < 0 ? "hata" : "olumlu");
        }
        // The personnel and machine cards are shown even when cost figures are hidden.
        Kart("Personel", o.CalisanPersonel.ToString(), "çalışan · " + Tarih.Sure(o.ToplamIscilikDk));
        Kart("Makine", o.Makineler.Count.ToString(), "şu an şantiyede");
        panel.Children.Add(kartlar);
        if (o.MaliyetGorunur)
            panel.Children.Add(Ui.Metin("Kâr/zarar yönetim amaçlı tahmindir; resmî muhasebe kaydı değildir. İşçilik puantaj saatlerinden, ücret oranına göre dağıtılır.", 11.5, "Metin3"));

        // Each pending item from the summary becomes its own warning line.
        foreach (var u in o.Bekleyenler) panel.Children.Add(Ui.Uyari(u, "uyari"));

        if (o.MaliyetGorunur && o.Maliyetler.Count > 0)
        {
            panel.Children.Add(Ui.Stil("Maliyet dağılımı", "BolumBaslik"));
            // The bar maximum is at least 1 so it is never zero. For example, with a total of
            // 50000 kuruş, a 12500 category fills a quarter of its bar.
            var ust = Math.Max(1, o.ToplamMaliyet);
            // The largest cost categories are listed first.
            foreach (var m in o.Maliyetler.OrderByDescending(x => x.TutarKurus))
            {
                var sat = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                // Three columns: a 160-wide label, a bar that takes the remaining width, and a
                // 110-wide right-aligned amount.
                sat.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                sat.ColumnDefinitions.Add(new ColumnDefinition());
                sat.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                sat.Children.Add(Ui.Metin(m.Kategori, 12.5, "Metin2", null, false));
                // Negative category amounts are clamped to 0 so the bar never goes below empty.
                var pb = new ProgressBar { Maximum = ust, Value = Math.Max(0, m.TutarKurus), Height = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
                Grid.SetColumn(pb, 1); sat.Children.Add(pb);
                var t = Ui.Metin(Para.Yaz(m.TutarKurus), 12.5, "Metin", null, false);
                t.TextAlignment = TextAlignment.Right; Grid.SetColumn(t, 2); sat.Children.Add(t);
                panel.Children.Add(sat);
            }
        }

        if (o.Malzemeler.Count > 0)
        {
            panel.Children.Add(Ui.Stil("Malzeme", "BolumBaslik"));
            var tm = new Tablo().Kolon<SantiyeMalzeme>("Ürün", x => x.Urun, KolonTuru.Metin, 2).Kolon<SantiyeMalzeme>("Gönderilen", x => (object?)x.Gonderilen, KolonTuru.Miktar).Kolon<SantiyeMalzeme>("Tüketilen", x => (object?)x.Tuketilen, KolonTuru.Miktar)
                .Kolon<SantiyeMalzeme>("İade", x => (object?)x.IadeEdilen, KolonTuru.Miktar).Kolon<SantiyeMalzeme>("Fire", x => (object?)x.Fire, KolonTuru.Miktar).Kolon<SantiyeMalzeme>("Sahada", x => (object?)x.Sahada, KolonTuru.Miktar)
                .Kolon<SantiyeMalzeme>("Birim", x => x.Birim, KolonTuru.Metin, 0.6);
            tm.Doldur(o.Malzemeler);
            // Caps the material table height so a long list scrolls instead of stretching the
            // panel.
            tm.Grid.MaxHeight = 220;
            panel.Children.Add(tm.Grid);
        }

        if (o.Makineler.Count > 0)
        {
            panel.Children.Add(Ui.Stil("Şantiyedeki makineler", "BolumBaslik"));
            // Machines whose return is late get the "(iade gecikti)" suffix and the error text
            // style.
            foreach (var z in o.Makineler)
                panel.Children.Add(Ui.Metin($"• {z.Makine.EnvanterNo} {z.Makine.Ad} — {z.Personel}" + (z.Gecikti ? " (iade gecikti)" : ""), 12.5, z.Gecikti ? "Hata" : "Metin2"));
        }

        if (o.SonHareketler.Count > 0)
        {
            panel.Children.Add(Ui.Stil("Son hareketler", "BolumBaslik"));
            foreach (var h in o.SonHareketler) panel.Children.Add(Ui.Metin("• " + h, 12, "Metin2"));
        }

        var btn = new List<Button>();
        // Action buttons need site write access; the expense/collection and material buttons also
        // need their module open and its write permission.
        if (Yazabilir("santiye", "santiye.yaz"))
        {
            // Reloads the site from Db when clicked instead of reusing s, so the form opens with
            // the values stored at that moment.
            btn.Add(Ui.Dugme("Düzenle", () => Duzenle(Db.Santiyeler.AsNoTracking().First(x => x.Id == id))));
            if (O.ModulAcik("muhasebe") && O.Var("muhasebe.yaz"))
            {
                btn.Add(Ui.Dugme("+ Masraf", () => MasrafFormu(id), "BirincilDugme"));
                // Passes the customer Id captured when the panel was built; TahsilatFormu refuses
                // to open without one.
                btn.Add(Ui.Dugme("+ Tahsilat", () => TahsilatFormu(id, s.CariId)));
            }
            if (O.ModulAcik("stok") && O.Var("stok.yaz"))
                btn.Add(Ui.Dugme("Malzeme…", () => MalzemeFormu(id)));
        }
        PanelGenislik = 860;
        // The customer name is appended to the title only when it is not empty.
        PanelAc(s.Kod + " · " + s.Ad + (o.Musteri != "" ? " — " + o.Musteri : ""), panel, [.. btn]);
    }

    private void MasrafFormu(int id)
    {
        var f = new Form().Tarih("tarih", "Tarih", Bugun, zorunlu: true)
            .Secim("kat", "Masraf kategorisi", Kategoriler(KategoriTuru.Gider), zorunlu: true)
            .Para("tutar", "Tutar", null, zorunlu: true).Onay("dahil", "Tutar KDV dahil")
            .Secim("kdv", "KDV", KdvOranlari(), 20, zorunlu: true)
            .Secim("cari", "Tedarikçi (varsa)", Cariler(), null, aranabilir: true)
            .Metin("no", "Belge / fatura no").Secim("hesap", "Hemen ödendi (hesap)", Hesaplar(), null)
            .Metin("dosya", "Belge dosyası")
            .CokSatir("ac", "Açıklama");
        // Puts the chosen file path into the "dosya" text field; the button is passed to the form
        // panel as an extra control.
        var dosya = Ui.Dugme("Dosya seç…", () =>
        {
            var od = new Microsoft.Win32.OpenFileDialog();
            if (od.ShowDialog() == true) f.MetinYaz("dosya", od.FileName);
        });
        FormPaneli("Şantiye masrafı", f, () =>
        {
            // The category is required on the form, so its Id is unwrapped directly; the returned
            // record's No is shown in the notice.
            var b = S.MasrafEkle(id, f.TarihZorunlu("tarih"), f.SeciliId("kat")!.Value, f.Para("tutar"), f.Secili<int>("kdv"),
                                 f.Onay("dahil"), f.Metin("ac"), f.SeciliId("cari"), f.Metin("no"), f.SeciliId("hesap"), f.Metin("dosya"));
            Bildirim.Goster("Masraf ön muhasebeye işlendi (" + b.No + ").", BildirimTuru.Olumlu);
            // Rebuilds the detail panel so the cards and breakdown include the new expense.
            Ac(id);
            return false;
        }, ek: dosya);
    }

    private void TahsilatFormu(int id, int? cari)
    {
        // Throws before any form is built when the site has no customer linked.
        if (cari == null) throw new IsKuraliHatasi("Tahsilat için önce şantiyeye müşteri (cari) bağlayın.");
        var f = new Form().Tarih("tarih", "Tarih", Bugun, zorunlu: true).Para("tutar", "Tutar", null, zorunlu: true, ipucu: "TL")
            .Secim("hesap", "Hesap", Hesaplar(), null, zorunlu: true)
            .Secim("tur", "Tür", Sayfa.Metinler("Hakediş", "Avans", "Ara ödeme", "Kesin hesap"), "Hakediş", false, false)
            .CokSatir("ac", "Açıklama");
        FormPaneli("Şantiye tahsilatı", f, () =>
        {
            S.TahsilatEkle(id, f.TarihZorunlu("tarih"), f.Para("tutar"), f.SeciliId("hesap")!.Value, f.SeciliMetin("tur"), f.Metin("ac"));
            Bildirim.Goster("Tahsilat cari ekstresine işlendi.", BildirimTuru.Olumlu);
            Ac(id);
            return false;
        });
    }

    private void MalzemeFormu(int id)
    {
        // The depot list leaves out depots tied to a site (SantiyeId set), so only non-site depots
        // can be a source or target; each option runs its own query against Db.
        var f = new Form()
            .Secim("islem", "İşlem", Sayfa.Metinler("Şantiyeye gönder", "Şantiyede tüket", "Fire", "Şantiyeden iade"), "Şantiyeye gönder", false, false)
            .Secim("urun", "Ürün", Urunler(), null, zorunlu: true, aranabilir: true)
            .Secim("depo", "Depo (gönderimde kaynak, iadede hedef)",
                   Depolar().Where(x => !Db.Depolar.Any(d => d.Id == (int)x.Deger! && d.SantiyeId != null)))
            .Miktar("miktar", "Miktar", null, zorunlu: true)
            .Metin("birim", "Birim").Metin("eden", "Teslim eden").Metin("alan", "Teslim alan")
            .CokSatir("ac", "Açıklama");
        FormPaneli("Şantiye malzemesi", f, () =>
        {
            var urun = f.SeciliId("urun")!.Value; var miktar = f.Miktar("miktar");
            var birim = f.Metin("birim"); var aciklama = f.Metin("ac");
            // Branches on the displayed operation label, so renaming a label in Metinler also
            // requires changing these cases; any other label falls through to return. Sending and
            // returning throw when no depot is chosen, while consuming and waste ignore the depot
            // field.
            string sonuc = f.SeciliMetin("islem") switch
            {
                "Şantiyeye gönder" => S.MalzemeGonder(id, urun, f.SeciliId("depo") ?? throw new IsKuraliHatasi("Kaynak depo seçin."), miktar, birim, f.Metin("eden"), f.Metin("alan"), aciklama, null),
                "Şantiyede tüket" => S.MalzemeTuket(id, urun, miktar, birim, aciklama, fire: false),
                "Fire" => S.MalzemeTuket(id, urun, miktar, birim, aciklama, fire: true),
                _ => S.MalzemeIade(id, urun, f.SeciliId("depo") ?? throw new IsKuraliHatasi("Hedef depo seçin."), miktar, birim, f.Metin("eden"), f.Metin("alan"), aciklama)
            };
            Bildirim.Goster("Kaydedildi (" + sonuc + ").", BildirimTuru.Olumlu);
            Ac(id);
            return false;
        });
    }
}
