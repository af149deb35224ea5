/*
 * Builds several sections of the settings page as cards added to Govde. The sections cover
 * document output (logo, footer note, per-type templates, title-bar style), a health-check table
 * with error-report consent, version actions, and the critical-operation approval area with its
 * chains, delegations and requests waiting on the current user. Each section method creates its
 * own services from Db and O and reads its data once, when it runs. Buttons either save straight
 * through a service or open a form; several call Tekrar after a change or from a Yenile button.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
namespace WelvoLia.App.Sayfalar;
public sealed partial class AyarlarSayfasi : Sayfa
{
    private void YaziciGorunum()
    {
        // One CiktiServisi instance is captured by every handler below, so logo, footer note and
        // template saves all go through the same service.
        var cs = new CiktiServisi(Db, O);
        var logo = Ui.Yatay(
            Ui.Dugme("Logo seç", () =>
            {
                var c = new OpenFileDialog { Filter = "Logo|*.png;*.jpg;*.jpeg" };
                // ShowDialog returns bool?, so cancelling or closing the dialog (false or null)
                // leaves the stored logo untouched.
                if (c.ShowDialog() != true) return;
                // The whole file is read into memory and passed to LogoKaydet; the remove button
                // passes null instead. Both paths then call BaslikBilgi on the current main
                // window, if one exists, and Tekrar.
                cs.LogoKaydet(File.ReadAllBytes(c.FileName));
                Bildirim.Goster("Logo kaydedildi.", BildirimTuru.Olumlu);
                AnaPencere.Mevcut?.BaslikBilgi();
                Tekrar();
            }, "BirincilDugme"),
            Ui.Bosluk(8),
            Ui.Dugme("Logoyu kaldır", () =>
            {
                cs.LogoKaydet(null);
                Bildirim.Goster("Logo kaldırıldı.", BildirimTuru.Olumlu);
                AnaPencere.Mevcut?.BaslikBilgi();
                Tekrar();
            }));

        // The footer-note field is prefilled from Kimlik().AltNot, and Kaydet writes back only
        // that one text through AltNotKaydet.
        var af = new Form().CokSatir("not", "Belgelerin altındaki not", cs.Kimlik().AltNot);
        var notKaydet = Ui.Dugme("Kaydet", () =>
        {
            cs.AltNotKaydet(af.Metin("not"));
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
        }, "BirincilDugme");

        // turler is materialised once so that the combo box's SelectedIndex lines up one-to-one
        // with the list index SablonGoster reads; the box itself shows only the names.
        var turler = cs.KullanilabilirTurler().ToList();
        var sec = new ComboBox { Width = 280, ItemsSource = turler.Select(t => t.Ad).ToList() };
        var ic = new ContentControl();
        // No template editor appears until a type is selected; errors while building it are routed
        // through Ui.Guvenli.
        sec.SelectionChanged += (_, _) => Ui.Guvenli(() => SablonGoster(cs, turler, sec, ic));

        // The Checked and Unchecked handlers write U.StandartBaslik immediately; there is no
        // separate save step.
        var standart = new CheckBox { Content = "Standart Windows başlık çubuğunu kullan", IsChecked = U.StandartBaslik };
        standart.Checked += (_, _) => U.StandartBaslik = true;
        standart.Unchecked += (_, _) => U.StandartBaslik = false;

        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Logo", 13.5, kalinlik: FontWeights.SemiBold), logo)));
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Alt not", 13.5, kalinlik: FontWeights.SemiBold), af.Ciz(1), notKaydet)));
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Belge şablonları", 13.5, kalinlik: FontWeights.SemiBold), sec, ic)));
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Görünüm", 13.5, kalinlik: FontWeights.SemiBold), standart)));
    }

    private void SablonGoster(CiktiServisi cs, List<BelgeTuruTanim> turler, ComboBox sec, ContentControl ic)
    {
        // SelectedIndex is -1 when nothing is selected, and indexing turler with it would throw.
        if (sec.SelectedIndex < 0) return;
        var t = turler[sec.SelectedIndex];
        var b = cs.Sablon(t.Anahtar);
        // The title label shows the type's default title, or "belgeye göre" when that default is
        // empty, so the user knows what a blank field produces.
        var f = new Form().Metin("baslik", "Belge başlığı (boş: " + (t.VarsayilanBaslik.Length > 0 ? t.VarsayilanBaslik : "belgeye göre") + ")", b.Baslik, false, "", true)
            .CokSatir("ust", "Üst metin (başlığın altında; ör. teklif giriş yazısı)", b.UstMetin)
            .CokSatir("alt", "Alt metin (belgenin sonunda; ör. ödeme / teslim koşulları)", b.AltMetin)
            .Metin("imza", "İmza alanları (virgülle, en çok 4; boş = imza yok)", string.Join(", ", b.Imzalar ?? Array.Empty<string>()), false, "", true)
            .Onay("logo", "Logoyu göster", b.LogoGoster);
        var kaydet = Ui.Dugme("Şablonu kaydet", () =>
        {
            // The signature text is split on commas with empty entries dropped and each entry
            // trimmed, e.g. "Hazırlayan, , Onaylayan " is saved as two labels.
            cs.SablonKaydet(t.Anahtar, new BelgeSablonu(f.Metin("baslik"), f.Metin("ust"), f.Metin("alt"),
                f.Metin("imza").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), f.Onay("logo")));
            Bildirim.Goster("Şablon kaydedildi; sonraki çıktılarda kullanılır.", BildirimTuru.Olumlu);
        }, "BirincilDugme");
        // An empty Border stands in when the type has no fixed note, so the layout call below
        // always receives the same elements.
        UIElement resmiNot = t.ResmiNot.Length > 0
            ? Ui.Metin("Belgenin altında her zaman yazılan not: " + t.ResmiNot, 11.5, "Metin3", sar: true)
            : new Border();
        // Replacing ic.Content drops the previous editor, so unsaved edits are lost when another
        // type is chosen.
        ic.Content = Ui.Dikey(f.Ciz(2), resmiNot, Ui.Bosluk(6), kaydet);
    }

    private void Yetkiler()
    {
        // The three approval sections are stacked in this order: chain definitions, delegations,
        // then requests waiting on the current user.
        Govde.Children.Add(KritikOnayAkisi());
        Govde.Children.Add(OnayVekaletleri());
        Govde.Children.Add(BanaGelenOnayTalepleri());
    }

    private void SaglikHata()
    {
        var yenile = Ui.Dugme("Tekrar tara", Tekrar);
        Govde.Children.Add(Ui.Yatay(Ui.Bosluk(), yenile));
        // The Durum column maps Iyi and Uyari to their own text and tint; any other state is shown
        // as "Sorun" in red.
        var r0 = new TabloKart<SaglikOlcumu>(
            new Sutun<SaglikOlcumu>("Denetim", x => x.Ad, 220),
            new Sutun<SaglikOlcumu>("Durum", x => x.Durum switch { SaglikDurumu.Iyi => "İyi", SaglikDurumu.Uyari => "Uyarı", _ => "Sorun" }, 80,
                x => x.Durum switch { SaglikDurumu.Iyi => "#223FBF7F", SaglikDurumu.Uyari => "#33E2B33C", _ => "#33EF5F57" }),
            new Sutun<SaglikOlcumu>("Ölçüm", x => x.Deger),
            new Sutun<SaglikOlcumu>("Öneri", x => x.Oneri));
        long? bos = null;
        // Free space is measured on the drive holding U.Kok. Any exception, for example an
        // unreadable drive, leaves bos null and is passed on as unknown.
        try { bos = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(U.Kok))!).AvailableFreeSpace; } catch { }
        // The last backup time comes from the "son_yedek" setting; a missing or unparseable value
        // becomes null. When Esitleme is null, the last sync is null and the installed flag is
        // false.
        r0.VeriDoldur(new SaglikServisi(Db, O).Olc(new SaglikGirdisi(DateTime.TryParse(Db.AyarAl("son_yedek", ""), out var yt) ? yt : null,
            bos, Db.Esitleme?.SonEsitleme, Db.Esitleme?.Kurulu == true, Hizmetler.Uygulama.Surum, null)));
        Govde.Children.Add(Ui.Kart(r0));

        // Like the title-bar option, consent is written to U.HataRaporu as soon as the box
        // changes.
        var hataRaporu = new CheckBox { Content = "Hata raporu gönderimine izin ver", IsChecked = U.HataRaporu };
        hataRaporu.Checked += (_, _) => U.HataRaporu = true;
        hataRaporu.Unchecked += (_, _) => U.HataRaporu = false;
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Hata raporu", 13.5, kalinlik: FontWeights.SemiBold), hataRaporu)));
    }

    private void YedekSurum()
    {
        // Yenilikler shows only the first six entries of SurumNotlari.Hepsi. The update check runs
        // through Ui.GuvenliAsync with Denetle(true).
        Govde.Children.Add(Ui.Kart(Ui.Dikey(
            Ui.Metin("Sürüm", 13.5, kalinlik: FontWeights.SemiBold),
            Ui.Yatay(
                Ui.Dugme("Yenilikler", () => YeniliklerPenceresi.Ac(SurumNotlari.Hepsi().Take(6).ToList(), "Son sürümlerde neler var")),
                Ui.Bosluk(8),
                Ui.Dugme("Güncellemeleri denetle", () => Ui.GuvenliAsync(() => Hizmetler.Guncelleyici.Denetle(true)), "BirincilDugme"),
                Ui.Bosluk(8),
                Ui.Dugme("Önceki sürüme dön", () =>
                {
                    // OncekiSurumeDon runs only if the user confirms this dialog.
                    if (Ui.Onayla("Önceki sürüme dön", "Program bu bilgisayarda bir önceki kurulu sürüme döner ve yeniden açılır. Verileriniz değişmez; yeni sürümde eklenen ekranların kayıtları eski sürümde görünmez ama silinmez.", "Önceki sürüme dön", true))
                        Hizmetler.ProgramKurulum.OncekiSurumeDon();
                })))));
    }

    private UIElement KritikOnayAkisi()
    {
        var o = new KritikOnayServisi(Db, O);
        // Rows are (chain, steps) tuples; a row click casts the item back to the tuple and opens
        // ZincirFormu with both parts.
        var liste = o.Zincirler();
        var geciken = o.Gecikenler();
        var kart = Ui.Kart(Ui.Dikey(
            Ui.Yatay(Ui.Metin("Geri alınamaz kritik işlem onay akışı", 13.5, kalinlik: FontWeights.SemiBold)),
            Ui.Metin("Hangi kritik işlemin kaç kişi ve hangi sırayla onaylayacağını siz tanımlarsınız. Bir zincir birden fazla adıma sahip olabilir; adımlar arasında vekil devreye girebilirse ilgili adım süresi beklenmeden de geçilebilir.", 12, "Metin2", sar: true),
            new TabloKart<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>(new Sutun<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("İşlem", x => x.Z.Ad, 160), new Sutun<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("Kapsam", x =>
                x.Z.Islem == "*" ? "Tüm kritik işlemler" : (KritikOnayServisi.Islemler.GetValueOrDefault(x.Z.Islem)?.Ad ?? x.Z.Islem), 230),
                new Sutun<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("Eşik", x => x.Z.EnAzTutar > 0 ? Para.Yaz(x.Z.EnAzTutar) + " ve üstü" : "her tutar", 130),
                new Sutun<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("Durum", x => x.Z.Aktif ? "Etkin" : "Kapalı", 70))
                .Veri(liste, x => { var (z, a) = ((OnayZinciri, List<OnayZinciriAdimi>))x; ZincirFormu(o, z, a); }),
            Ui.Metin(string.Join("\n", geciken.Select(g => $"#{g.Item1.Id} {g.Item2.Sira}. adım ({(int)g.Item3.TotalHours} sa)")), 12, "Metin2")));

        // A new chain is opened with a null chain and an empty step list, the same form used for
        // editing.
        var ekle = Ui.Dugme("Zincir ekle", () => ZincirFormu(o, null, new List<OnayZinciriAdimi>()), "BirincilDugme");
        return Ui.Dikey(Ui.Yatay(Ui.Dugme("Yenile", Tekrar), Ui.Bosluk()), kart, ekle);
    }

    private UIElement OnayVekaletleri()
    {
        var o = new KritikOnayServisi(Db, O);
        var k = new KullaniciServisi(Db, O);
        var calisanlar = k.Liste();
        // ToDictionary throws if two users share an Id. Names missing from it are shown as "#id".
        var adlar = calisanlar.ToDictionary(x => x.Id, x => x.AdSoyad);
        // Cancelled delegations and those already ended are hidden; ones starting in the future
        // still appear.
        var liste = o.Vekaletler().Where(v => !v.Iptal && v.Bitis >= O.Saat.Simdi).ToList();
        var vt = new TabloKart<OnayVekaleti>(new Sutun<OnayVekaleti>("Vekil", x => adlar.GetValueOrDefault(x.VekilId) ?? $"#{x.VekilId}", 170), new Sutun<OnayVekaleti>("Yetkiyi veren", x => adlar.GetValueOrDefault(x.VerenId) ?? $"#{x.VerenId}", 170),
            new Sutun<OnayVekaleti>("Başlangıç", x => x.Baslangic, 110), new Sutun<OnayVekaleti>("Bitiş", x => x.Bitis, 110), new Sutun<OnayVekaleti>("Not", x => x.Not));
        vt.VeriDoldur(liste);
        var kart = Ui.Kart(Ui.Dikey(
            Ui.Yatay(Ui.Metin("Onay vekaleti", 13.5, kalinlik: FontWeights.SemiBold)),
            Ui.Metin("Satış modunda, kendi şubenizden başka şubedeki bir talep size geldiğinde bekler. Burada tanımladığınız vekil, tarih aralığında yerinize onaylayabilir; vekil de kendi şubesindekilerin talebine dönen işlemleri yapabilir.", 12, "Metin2", sar: true),
            vt));

        void VekaletEkle()
        {
            // The grantor defaults to the current user, who is left out of the delegate list. The
            // dates default to today through seven days later.
            var f = new Form()
                .Secim("veren", "Vekalet veren", calisanlar.Select(p => new Secenek(p.Id, p.AdSoyad)).ToList(), O.Kullanici.Id, true)
                .Secim("vekil", "Vekil", calisanlar.Where(p => p.Id != O.Kullanici.Id).Select(p => new Secenek(p.Id, p.AdSoyad)).ToList(), null, true)
                .Tarih("bas", "Başlangıç", Bugun, true).Tarih("bit", "Bitiş", Bugun.AddDays(7), true)
                .CokSatir("not", "Not", "");
            // The panel's Ekle action hands the filled form to VekaletKaydet.
            FormPaneli("Yeni vekalet", f, () => VekaletKaydet(o, f), "Ekle");
        }
        var ekle = Ui.Dugme("Vekalet ekle", VekaletEkle, "BirincilDugme");
        return Ui.Dikey(Ui.Yatay(Ui.Dugme("Yenile", Tekrar), Ui.Bosluk()), kart, ekle);
    }

    private UIElement BanaGelenOnayTalepleri()
    {
        var o = new KritikOnayServisi(Db, O);
        // Liste is read once and filtered with SiraBende, keeping only requests where it is the
        // current user's turn; an empty result shows a plain message card instead.
        var liste = o.Liste().Where(o.SiraBende).ToList();
        if (liste.Count == 0)
            return Ui.Kart(Ui.Metin("Onay talebiniz yok.", 12.5, "Metin2"));
        // The pending-step column calls o.Adimlar for each row and counts steps still in Bekliyor.
        var tablo = new TabloKart<KritikOnayTalebi>(
            new Sutun<KritikOnayTalebi>("#", x => x.Id, 50),
            new Sutun<KritikOnayTalebi>("İşlem", x => KritikOnayServisi.Islemler.GetValueOrDefault(x.Islem)?.Ad ?? x.Islem, 200),
            new Sutun<KritikOnayTalebi>("Açıklama", x => x.Aciklama, 200),
            new Sutun<KritikOnayTalebi>("Talep eden", x => x.TalepEden, 130),
            new Sutun<KritikOnayTalebi>("Zaman", x => x.TalepZamani, 130),
            new Sutun<KritikOnayTalebi>("Bekleyen adım", x => o.Adimlar(x.Id).Count(a => a.Durum == OnayAdimDurumu.Bekliyor), 100));
        // Clicking a row opens the request through KritikTalepAc with the same service instance.
        tablo.Veri(liste, x => KritikTalepAc(o, x));
        return Ui.Kart(Ui.Dikey(Ui.Metin("Bana gelen onay talepleri", 13.5, kalinlik: FontWeights.SemiBold), tablo));
    }
}
