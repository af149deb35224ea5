/*
 * Builds the owner's dashboard page. Kur adds the toolbar actions and puts the `_ic` panel inside
 * a scroll viewer. Yenile clears `_ic` and refills it from the object that PatronServisi.Olustur
 * returns: a briefing, pending approvals, risks, metric cards grouped by group name, and a
 * per-unit table. Sirketler is reachable only when the last central login lists more than one
 * firm. It opens each of those firms' local databases, computes a summary for each, and shows the
 * results side by side in a panel.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed class PatronSayfasi : Sayfa
{
    /// <summary>
    /// `_ic` is created once and Kur makes it the scroll viewer's content, so each Yenile only
    /// swaps the children and the viewer keeps showing the latest build.
    /// </summary>
    private readonly StackPanel _ic = new();

    public PatronSayfasi() : base("Patron Kontrol Merkezi", "Programdaki kayıtlardan hesaplanır. Her göstergenin altında kaynağı, dönemi ve varsa varsayımı yazar; tahmin olan değerler açıkça belirtilir.") { }

    protected override void Kur()
    {
        // The report is built inside a lambda, so a PatronServisi is constructed only when the
        // button is clicked, not when the page is set up.
        if (O.Var("disa.aktar"))
            Eylem("Aylık yönetim raporu…",
                () => BelgeAktar(() => new Core.Servisler.PatronServisi(Db, O).AylikRapor(), "Aylık yönetim raporu", "pdf"),
                "BirincilDugme");

        // With no central login the count falls back to 0, so the comparison button appears only
        // for two or more listed firms.
        if ((Uygulama.Mevcut.Acici.SonMerkezGirisi?.Firmalar.Count ?? 0) > 1)
            Eylem("Şirketlerim (karşılaştır)", Sirketler);

        var kaydirici = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _ic };
        Icerik(kaydirici);
    }

    private void Sirketler()
    {
        // Çok şirketli patron için merkezin listesindeki KENDİ şirketleri.
        var uyg = Uygulama.Mevcut;
        var gir = uyg.Acici.SonMerkezGirisi;
        // Both are needed: the open firm's ID picks which entry reuses the current database, and
        // the login supplies the firm list and the user ID.
        if (gir is null || uyg.Firma is null)
        {
            Bildirim.Goster("Şirket karşılaştırması için mivodor.example hesabınızla çevrimiçi giriş gerekir.", BildirimTuru.Uyari);
            return;
        }

        var firmalar = new List<KonsolideFirma>();
        foreach (var f in gir.Firmalar)
        {
            // The firm already open in the app reuses the live Db and O's licence, clock and
            // encryption instead of opening its file a second time.
            if (f.Id == uyg.Firma.FirmaId)
            {
                firmalar.Add(Konsolide.FirmaOzeti(f.Id, f.Ad, Db, gir.Kullanici.Id, O.Lisans, O.Saat, O.Sifreleme));
                continue;
            }
            var yol = uyg.Depo.DbYolu(f.Id);
            // No local file means this firm has never been opened on this machine; it still gets a
            // row, with a null summary and a message, so the top table lists it.
            if (!File.Exists(yol))
            {
                firmalar.Add(new KonsolideFirma(f.Id, f.Ad, null, "Bu bilgisayarda henüz açılmamış (bir kez giriş yapın)"));
                continue;
            }
            try
            {
                // `using var` closes each firm's database at the end of its loop pass. The licence
                // is checked per firm, and decryption uses that firm's own data key.
                using var db = Kurulum.Ac(yol, O.Saat);
                firmalar.Add(Konsolide.FirmaOzeti(f.Id, f.Ad, db, gir.Kullanici.Id,
                    uyg.Acici.LisansDenetle(f.Id), O.Saat, new AlanSifreleme(uyg.Depo.VeriAnahtari(f.Id))));
            }
            catch (Exception ex)
            {
                // The error is logged and recorded as a row, so one unreadable firm does not stop
                // the remaining firms from being compared.
                Gunluk.Yaz("şirket karşılaştırması " + f.Id + ": " + ex.Message);
                firmalar.Add(new KonsolideFirma(f.Id, f.Ad, null, "Veritabanı açılamadı"));
            }
        }

        var k = Konsolide.Birlestir(firmalar);
        var usttablo = new Tablo()
            .Kolon<KonsolideFirma>("Firma", x => x.Ad, genislik: 1.6)
            .Kolon<KonsolideFirma>("Durum", x => x.Ozet is null ? x.Hata : "Hesaplandı", genislik: 2)
            .Kolon<KonsolideFirma>("Yüksek risk", x => x.Ozet is null ? null : x.YuksekRisk, KolonTuru.Sayi)
            .Kolon<KonsolideFirma>("Onay bekleyen", x => x.Ozet is null ? null : x.Onay, KolonTuru.Sayi);
        // Bu bilgisayarda hesaplanamayan şirketleri göstergelere dahil etmiyoruz (toplam aldatırdı).
        var hesaplanan = k.Firmalar.Where(x => x.Ozet is not null).ToList();
        // The top table lists every firm, including failed ones; the value columns below are built
        // only for firms with a summary.
        usttablo.Doldur(k.Firmalar);

        var tablo = new Tablo()
            .Kolon<KonsolideSatir>("Dönem", x => x.Grup, genislik: 0.7)
            .Kolon<KonsolideSatir>("Gösterge", x => x.Ad, genislik: 1.6);
        foreach (var f in hesaplanan)
        {
            var id = f.FirmaId;
            // Each firm gets its own money column. For a row with no entry for that firm,
            // GetValueOrDefault yields the default value instead of throwing.
            tablo.Kolon<KonsolideSatir>(f.Ad, x => x.Firma.GetValueOrDefault(id), KolonTuru.Para);
        }
        tablo.Kolon<KonsolideSatir>("Toplam", x => x.Toplam, KolonTuru.Para)
             .Kolon<KonsolideSatir>("Hesaplanamayan", x => x.Eksik > 0 ? $"{x.Eksik} firma" : "", genislik: 0.8);
        tablo.Doldur(k.Satirlar);

        var icerik = Ui.Dikey([Ui.Metin(k.Not, 11.5, "Metin3"), Ui.Bosluk(8), usttablo.Grid, Ui.Bosluk(12), tablo.Grid]);
        var kapsam = new ScrollViewer { Content = icerik, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The panel widens by 150 per computed firm from a base of 520 and is capped at 1200. For
        // example, 3 firms give 970, while 5 would give 1270 and are cut to 1200.
        PanelGenislik = Math.Min(1200, 520 + hesaplanan.Count * 150);
        var eylemler = new List<Button>();
        if (O.Var("disa.aktar"))
            eylemler.Add(Ui.Dugme("Dışa aktar…",
                () => BelgeAktar(() => Core.Cikti.CiktiModeli.Rapor(tablo.RaporTablosu("Şirketler arası karşılaştırma", k.Not), "rapor"),
                    "Şirketler arası karşılaştırma", "xlsx"), "BirincilDugme"));
        // The title shows computed over listed firms, for example "2/3" when one firm's database
        // is missing.
        PanelAc($"Şirketlerim · {hesaplanan.Count}/{k.Firmalar.Count} firma hesaplandı", kapsam, eylemler.ToArray());
    }

    public override void Yenile()
    {
        // The service recomputes everything on each refresh, and clearing `_ic` first keeps
        // repeated refreshes from stacking duplicate sections.
        var o = new PatronServisi(Db, O).Olustur();
        _ic.Children.Clear();

        // BRİFİNG — sabah açtığında ilk bakılan satır.
        _ic.Children.Add(Ui.Kart(Ui.Dikey([Ui.Metin("Sabah brifingi", 15, "Metin", FontWeights.SemiBold),
                                           Ui.Metin(o.Brifing, 13, "Metin2")]), padding: 14));
        _ic.Children.Add(Ui.Bosluk(10));

        // ONAY BEKLEYENLER — her biri doğrudan ilgili ekranı açar.
        if (o.Onaylar.Count > 0)
        {
            var onaylar = new WrapPanel();
            foreach (var b in o.Onaylar)
                onaylar.Children.Add(Ui.Dugme($"{b.Baslik}: {b.Sayi}", () => AnaPencere.Git(b.Ekran), "HayaletDugme"));
            _ic.Children.Add(Ui.Kart(Ui.Dikey([Ui.Metin("Onay bekleyenler", 14, "Metin", FontWeights.SemiBold), onaylar]), padding: 12));
            _ic.Children.Add(Ui.Bosluk(10));
        }

        // RİSKLER
        if (o.Riskler.Count > 0)
        {
            var riskler = new StackPanel();
            foreach (var r in o.Riskler)
            {
                var satir = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var git = Ui.Dugme("Aç", () => AnaPencere.Git(r.Ekran), "HayaletDugme");
                // The button is docked right and added before the text, so the text, as the last
                // child, fills the remaining width.
                DockPanel.SetDock(git, Dock.Right);
                satir.Children.Add(git);
                // Only "yuksek" and "orta" get the high and medium markers and the error and
                // warning styles; any other level shows as information.
                satir.Children.Add(Ui.Metin($"{(r.Seviye == "yuksek" ? "● YÜKSEK" : r.Seviye == "orta" ? "● Orta" : "○ Bilgi")} — {r.Baslik}: {r.Aciklama}",
                    12.5, r.Seviye == "yuksek" ? "Hata" : r.Seviye == "orta" ? "Uyari" : "Metin2"));
                riskler.Children.Add(satir);
            }
            _ic.Children.Add(Ui.Kart(Ui.Dikey([Ui.Metin("Riskler", 14, "Metin", FontWeights.SemiBold), riskler]), padding: 12));
            _ic.Children.Add(Ui.Bosluk(10));
        }

        // KARTLAR — grup grup. Her göstergenin KAYNAĞI ve DÖNEMİ altında yazar.
        foreach (var grup in o.Metrikler.GroupBy(x => x.Grup))
        {
            var panel = new WrapPanel();
            foreach (var m in grup)
            {
                // A change of 12 reads "+%12" and one of -5 reads "%-5". A null change becomes an
                // empty string, and the card then gets a zero-height spacer in that slot.
                var degisim = m.Degisim is null ? "" : $"önceki döneme göre {(m.Degisim >= 0 ? "+" : "")}%{m.Degisim}";
                var kart = Ui.Kart(Ui.Dikey([
                    Ui.Metin(m.Ad, 12, "Metin3"),
                    Ui.Metin(m.Deger, 19, m.Ton == "uyari" ? "Uyari" : m.Ton == "olumlu" ? "Olumlu" : "Metin", FontWeights.SemiBold),
                    degisim == "" ? Ui.Bosluk(0) : Ui.Metin(degisim, 11.5, "Metin2"),
                    Ui.Metin($"Kaynak: {m.Kaynak} · {m.Donem}", 11, "Metin3"),
                    m.Varsayim == "" ? Ui.Bosluk(0) : Ui.Metin($"Varsayım: {m.Varsayim}", 11, "Metin3")]), padding: 12);
                kart.Width = 300;
                kart.Margin = new Thickness(0, 0, 10, 10);
                kart.Cursor = Cursors.Hand;
                var ekran = m.Ekran;
                kart.MouseLeftButtonUp += (_, _) => AnaPencere.Git(ekran);
                panel.Children.Add(kart);
            }
            // Upper-casing with Turkish culture turns dotted i into İ, which the invariant culture
            // would get wrong.
            _ic.Children.Add(Ui.Metin(grup.Key.ToUpper(new System.Globalization.CultureInfo("tr-TR")), 11.5, "Metin3", FontWeights.SemiBold));
            _ic.Children.Add(panel);
        }

        // BİRİM / ŞUBE KARŞILAŞTIRMASI — yalnız bu ay
        if (o.Birimler.Count > 0)
        {
            var tablo = new Tablo();
            tablo.Kolon<PatronBirim>("Birim", x => x.Birim, genislik: 2);
            tablo.Kolon<PatronBirim>("Gelir", x => x.Gelir, KolonTuru.Para);
            tablo.Kolon<PatronBirim>("Gider", x => x.Gider, KolonTuru.Para);
            tablo.Kolon<PatronBirim>("Fark", x => x.Fark, KolonTuru.Para);
            tablo.Doldur(o.Birimler);
            tablo.Grid.MinHeight = 120;
            _ic.Children.Add(Ui.Metin("ŞUBE / BİRİM KARŞILAŞTIRMASI (BU AY, BELGEYE ATANAN BİRİME GÖRE)", 11.5, "Metin3", FontWeights.SemiBold));
            _ic.Children.Add(tablo.Grid);
        }

        // The message depends only on metrics, so it can appear alongside the approvals, risks or
        // unit table.
        if (o.Metrikler.Count == 0)
            _ic.Children.Add(Ui.Uyari("Görebileceğiniz gösterge yok (rapor ve modül yetkisi gerekir).", "bilgi"));
    }
}
