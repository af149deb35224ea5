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
    private void Firma()
    {
        var f = new Form().Metin("ad", "Firma adı", Ayar("firma.ad"), true)
            .Metin("unvan", "Ünvan", Ayar("firma.unvan")).Metin("vd", "Vergi dairesi", Ayar("firma.vergi_dairesi"))
            .Metin("vn", "Vergi no", Ayar("firma.vergi_no")).CokSatir("adres", "Adres", Ayar("firma.adres"))
            .Metin("tel", "Telefon", Ayar("firma.telefon")).Metin("eposta", "E-posta", Ayar("firma.eposta"))
            .Metin("iban", "IBAN", Ayar("firma.iban"));
        var kaydetDugme = Ui.Dugme("Kaydet", () =>
        {
            new AyarServisi(Db, O).FirmaBilgisiYaz(new FirmaBilgi
            {
                Ad = f.Metin("ad"), Unvan = f.Metin("unvan"), VergiDairesi = f.Metin("vd"),
                VergiNo = f.Metin("vn"), Adres = f.Metin("adres"), Telefon = f.Metin("tel"),
                Eposta = f.Metin("eposta"), Iban = f.Metin("iban")
            });
            Bildirim.Goster("Firma bilgileri kaydedildi.", BildirimTuru.Olumlu);
            AnaPencere.Mevcut?.UstBilgiYenile();
        }, "BirincilDugme");
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Firma bilgileri", 13.5, weight: FontWeights.SemiBold), f.Ciz(540), kaydetDugme)));

        // Anything other than the stored "0" counts as on, so a missing or empty setting shows the
        // company name by default.
        var fg = new CheckBox { Content = "Firma adını göster", IsChecked = Ayar("pencere.firma_goster") != "0" };
        // Same rule as above: only an explicit "0" hides the module name.
        var mg = new CheckBox { Content = "Modül adını göster", IsChecked = Ayar("pencere.modul_goster") != "0" };
        var onizleme = Ui.Metin("", 12, "Metin2");
        void Onizle()
        {
            // The preview uses the fixed module name "Satış" so the user sees a sample title built
            // from the current checkbox states.
            onizleme.Text = "Görev çubuğunda: " + BaslikMetni.Pencere(new BaslikTercihi(fg.IsChecked.GetValueOrDefault(), mg.IsChecked.GetValueOrDefault()), U.FirmaGorunenAd, "Satış");
        }
        // Each toggle is written and saved at once, with no Save button. The audit entry records
        // the key and "açık"/"kapalı", and then the preview and the live window title are
        // refreshed.
        void BaslikAyariYaz(string anahtar, bool deger)
        {
            Db.AyarYaz(anahtar, deger ? "1" : "0");
            Db.Kaydet("pencere.baslik", "Ayar", anahtar, deger ? "açık" : "kapalı");
            Db.SaveChanges();
            Onizle();
            // Runs after SaveChanges so the main window reads the value just stored.
            AnaPencere.Mevcut?.BaslikBilgi();
        }
        fg.Checked += (_, _) => BaslikAyariYaz("pencere.firma_goster", true);
        fg.Unchecked += (_, _) => BaslikAyariYaz("pencere.firma_goster", false);
        mg.Checked += (_, _) => BaslikAyariYaz("pencere.modul_goster", true);
        mg.Unchecked += (_, _) => BaslikAyariYaz("pencere.modul_goster", false);
        // Fills the preview once at build time. The handlers above only fire on later changes.
        Onizle();
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Pencere başlığı", 13.5, weight: FontWeights.SemiBold), fg, mg, onizleme)));

        var kart = Ui.Kart();
        void Kaydet(Sube s)
        {
            // A new branch (Id 0) starts checked regardless of s.Aktif; an existing branch shows
            // its stored flag.
            var sf = new Form().Metin("ad", "Ad", s.Ad, true).CokSatir("adres", "Adres", s.Adres).Onay("aktif", "Aktif", s.Id == 0 || s.Aktif);
            FormPaneli("Şube", sf, () =>
            {
                new AyarServisi(Db, O).SubeKaydet(new Sube { Id = s.Id, Ad = sf.Metin("ad"), Adres = sf.Metin("adres"), Aktif = sf.Onay("aktif") });
                Tekrar();
                return true;
            }, "Kaydet");
        }
        kart.Child = Ui.Tablo(new Sutun<Sube>("Şube", x => x.Ad), new Sutun<Sube>("Adres", x => x.Adres), new Sutun<Sube>("Aktif", x => x.Aktif ? "Evet" : "Hayır"))
            .Veri(new AyarServisi(Db, O).Subeler(true), o => Kaydet((Sube)o));
        var ekle = Ui.Dugme("Şube ekle", () => Kaydet(new Sube()), "BirincilDugme");
        Govde.Children.Add(Ui.Dikey(ekle, kart));
    }

    private void YaziciGorunum()
    {
        var cs = new CiktiServisi(Db, O);
        var logo = Ui.Satir(
            Ui.Dugme("Logo seç", () =>
            {
                var c = new OpenFileDialog { Filter = "Logo|*.png;*.jpg;*.jpeg" };
                if (c.ShowDialog() != true) return;
                cs.LogoKaydet(File.ReadAllBytes(c.FileName));
                Bildirim.Goster("Logo kaydedildi.", BildirimTuru.Olumlu);
                // The header is refreshed after a logo change and the page is rebuilt so it shows
                // the new state.
                AnaPencere.Mevcut?.BaslikBilgi();
                Tekrar();
            }, "BirincilDugme"),
            Ui.Bosluk(8),
            Ui.Dugme("Logoyu kaldır", () =>
            {
                // Passing null removes the stored logo.
                cs.LogoKaydet(null);
                Bildirim.Goster("Logo kaldırıldı.", BildirimTuru.Olumlu);
                AnaPencere.Mevcut?.BaslikBilgi();
                Tekrar();
            }));

        var af = new Form().CokSatir("not", "Belgelerin altındaki not", cs.AltNot());
        var notKaydet = Ui.Dugme("Kaydet", () =>
        {
            cs.AltNotKaydet(af.Metin("not"));
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
        }, "BirincilDugme");

        var turler = cs.BelgeTurleri();
        var sec = new ComboBox { Width = 280, ItemsSource = turler.Select(t => t.Ad).ToList() };
        var ic = new ContentControl();
        void SablonGoster()
        {
            // SelectionChanged also fires when nothing is selected; the index maps straight into
            // turler, so it must not be -1.
            if (sec.SelectedIndex < 0) return;
            var t = turler[sec.SelectedIndex];
            var b = cs.Sablon(t.Anahtar);
            // An empty title falls back to the type's default title, or to a per-document title
            // when the type has none.
            var f = new Form().Metin("baslik", "Belge başlığı (boş: " + (t.VarsayilanBaslik.Length > 0 ? t.VarsayilanBaslik : "belgeye göre") + ")", b.Baslik, false, "", true)
                .CokSatir("ust", "Üst metin (başlığın altında; ör. teklif giriş yazısı)", b.UstMetin)
                .CokSatir("alt", "Alt metin (belgenin sonunda; ör. ödeme / teslim koşulları)", b.AltMetin)
                .Metin("imza", "İmza alanları (virgülle, en çok 4; boş = imza yok)", string.Join(", ", b.Imzalar ?? Array.Empty<string>()), false, "", true)
                .Onay("logo", "Logoyu göster", b.LogoGoster);
            var kaydet = Ui.Dugme("Şablonu kaydet", () =>
            {
                cs.SablonKaydet(t.Anahtar, new BelgeSablonu(f.Metin("baslik"), f.Metin("ust"), f.Metin("alt"),
                    f.Metin("imza").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), f.Onay("logo")));
                Bildirim.Goster("Şablon kaydedildi; sonraki çıktılarda kullanılır.", BildirimTuru.Olumlu);
            }, "BirincilDugme");
            // An empty Border stands in so the layout keeps the same order whether or not the type
            // has a fixed legal note.
            UIElement resmiNot = t.ResmiNot.Length > 0
                ? Ui.Metin("Belgenin altında her zaman yazılan not: " + t.ResmiNot, 11.5, "Metin3", wrap: true)
                : new Border();
            ic.Content = Ui.Dikey(f.Ciz(2), resmiNot, Ui.Bosluk(6), kaydet);
        }
        // Wrapped in Ui.Guvenli so a failing template load does not escape the event handler.
        sec.SelectionChanged += (_, _) => Ui.Guvenli(SablonGoster);

        var standart = new CheckBox { Content = "Standart Windows başlık çubuğunu kullan", IsChecked = U.StandartBaslik };
        // Applied as soon as it is toggled, with no save step.
        standart.Checked += (_, _) => U.StandartBaslik = true;
        standart.Unchecked += (_, _) => U.StandartBaslik = false;

        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Logo", 13.5, weight: FontWeights.SemiBold), logo)));
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Alt not", 13.5, weight: FontWeights.SemiBold), af.Ciz(540), notKaydet)));
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Belge şablonları", 13.5, weight: FontWeights.SemiBold), sec, ic)));
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Görünüm", 13.5, weight: FontWeights.SemiBold), standart)));
    }

    private void Kullanicilar()
    {
        var s = new KullaniciServisi(Db, O);
        var roller = s.Roller();
        // U.Etkin is assumed non-null here; the distribution is taken for the active branch only.
        var bag = s.RolDagilimi(U.Etkin!.EtkinSubeId);
        var kartlar = new PersonelServisi(Db, O).Liste();
        // Returns null when the user's RolId is not among the loaded roles, which leaves the title
        // cell empty.
        string? RolAdi(Kullanici k) => roller.FirstOrDefault(r => r.Id == k.RolId)?.Ad;
        // Shows the first entry in the role distribution whose value equals the user's role id,
        // looked up by key in the staff list. Falls back to "—" when nothing matches or the name
        // is null.
        string SubeAdi(Kullanici k) =>
            bag.Where(b => b.Value == k.RolId)
               .Select(b => kartlar.FirstOrDefault(p => p.Id == b.Key)?.AdSoyad)
               .FirstOrDefault() ?? "—";

        var kt = Ui.Tablo(
            new Sutun<Kullanici>("Ünvan", x => RolAdi(x), 110),
            new Sutun<Kullanici>("Şube", x => SubeAdi(x), 90),
            new Sutun<Kullanici>("Ad soyad", x => x.AdSoyad),
            new Sutun<Kullanici>("E-posta", x => x.Eposta),
            new Sutun<Kullanici>("Aktif", x => x.Aktif ? "Evet" : "Hayır", 70));
        kt.Veri(s.Liste(true), o =>
        {
            var k = (Kullanici)o;
            var f = new Form().SaltOkunur("Kullanıcı", k.AdSoyad + " <" + k.Eposta + ">")
                .Secim("rol", "Rol", roller.Select(r => new Secenek(r.Id, r.Ad)).ToList(), k.RolId)
                .Onay("aktif", "Aktif", k.Aktif);
            FormPaneli("Kullanıcı", f, () =>
            {
                // Runs before the update, so changes are written only after KritikDogrula returns.
                U.KritikDogrula("Kullanıcı rolü / durumu değiştirme");
                // The role selection is required to have a value; the ! assumes Secim always
                // yields one.
                s.Guncelle(k.Id, f.SeciliId("rol")!.Value, f.Onay("aktif"));
                Tekrar(); return true;
            }, "Kaydet");
        });

        Govde.Children.Add(Ui.Dikey(
            Ui.Satir(Ui.Dugme("Kullanıcı davet et", () =>
            {
                var f = new Form().Metin("eposta", "E-posta", "", true).Metin("ad", "Ad soyad", "", true)
                    .Secim("rol", "Rol", roller.Select(r => new Secenek(r.Id, r.Ad)).ToList(), roller.Last().Id);
                var uyari = Ui.Uyari("Davet mivodor.example üzerinden e-postayla gider. Kişi MIVODOR hesabı açıp e-postasını doğruladıktan sonra bu firmaya girebilir. Lisanstaki kullanıcı sınırı uygulanır.", "bilgi");
                FormPaneli("Kullanıcı davet et", f, () =>
                {
                    // Checked before sending, so an invite goes out only after KritikDogrula
                    // returns.
                    U.KritikDogrula("Firmaya kullanıcı davet etme");
                    s.KullaniciDaveti(f.Metin("eposta"), f.Metin("ad"), f.SeciliId("rol")!.Value);
                    Tekrar(); return true;
                }, "Davet et", uyari);
            })),
            Ui.Kart(kt)));

        var r0 = Ui.Tablo(
            new Sutun<Rol>("Rol", x => x.Ad, 120),
            new Sutun<Rol>("Yetkiler", x => string.IsNullOrWhiteSpace(x.Yetkiler) ? "Yetkisiz" : x.Yetkiler));
        r0.Veri(roller, o => RolPaneli((Rol)o));
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Roller", 13.5, weight: FontWeights.SemiBold), r0)));

        var djeton = U.MerkezJetonu;
        var dDurum = Ui.Metin("", 12, "Metin2");
        var dt = Ui.Tablo(
            new Sutun<MerkezDavet>("E-posta", x => x.Eposta),
            new Sutun<MerkezDavet>("Ad soyad", x => x.Ad),
            new Sutun<MerkezDavet>("Durum", x => x.DurumAd, 110));
        // Starts with an empty list so the table and its click handler exist before the async load
        // finishes.
        dt.Veri(new List<MerkezDavet>(), DavetAc);
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Davetler", 13.5, weight: FontWeights.SemiBold), dDurum, dt)));
        // Invites load only when a central token exists. The task is not awaited, so the table
        // starts empty and fills in later.
        if (djeton != null) _ = DavetleriYukle();

        async Task DavetleriYukle()
        {
            try
            {
                var davetler = await U.Merkez.Davetler(djeton);
                dt.Doldur(davetler);
                dDurum.Text = davetler.Count == 0 ? "Henüz davet yok." : "";
            }
            catch (IsKuraliHatasi ex) { dDurum.Text = ex.Message; }
        }

        void DavetAc(object o)
        {
            var d = (MerkezDavet)o;
            // Invites that are accepted ("kabul") or cancelled ("iptal") open no panel, and
            // nothing opens without a token.
            if (djeton == null || d.Durum is "kabul" or "iptal") return;
            PanelAc(d.Eposta, Ui.Metin(d.Ad + " · " + d.DurumAd, 13, "Metin", wrap: true),
                Ui.Dugme("Yeniden gönder (14 gün uzat)", () => DavetYenidenGonder(djeton, d), "BirincilDugme"),
                Ui.Dugme("Daveti iptal et", () => DavetIptalEt(djeton, d), "TehlikeDugme"));
        }

        void RolPaneli(Rol r)
        {
            var f = new Form().Metin("ad", "Rol adı", r.Ad, true)
                .CokluSecim("y", "Yetkiler", Yetki.Liste.Where(x => x.Item3 == "" || O.ModulAcik(x.Item3)).Select(x => new Secenek(x.Item1, x.Item2)).ToList(), r.Yetkiler.Split(','));
            PanelGenislik = 620;
            FormPaneli(r.Id == 0 ? "Yeni rol" : "Rol", f, () =>
            {
                U.KritikDogrula("Rol yetkilerini değiştirme");
                // Permissions are stored as one comma-joined string. An empty selection gives "",
                // which the table shows as "Yetkisiz".
                s.RolKaydet(new Rol { Id = r.Id, Ad = f.Metin("ad"), Yetkiler = string.Join(',', f.CokluSecili("y")) });
                Tekrar();
                return true;
            }, "Kaydet");
        }
    }

    private void Yetkiler()
    {
        Govde.Children.Add(KritikOnayAkisi());
        Govde.Children.Add(OnayVekaletleri());
        Govde.Children.Add(BanaGelenOnayTalepleri());
    }

    private void SaglikHata()
    {
        var yenile = Ui.Dugme("Tekrar tara", Tekrar);
        Govde.Children.Add(Ui.Satir(Ui.Bosluk(), yenile));
        var r0 = Ui.Tablo(
            new Sutun<SaglikOlcumu>("Denetim", x => x.Ad, 220),
            new Sutun<SaglikOlcumu>("Durum", x => x.Durum switch { SaglikDurumu.Iyi => "İyi", SaglikDurumu.Uyari => "Uyarı", _ => "Sorun" }, 80,
                x => x.Durum switch { SaglikDurumu.Iyi => "#223FBF7F", SaglikDurumu.Uyari => "#33E2B33C", _ => "#33EF5F57" }),
            new Sutun<SaglikOlcumu>("Ölçüm", x => x.Deger),
            new Sutun<SaglikOlcumu>("Öneri", x => x.Oneri));
        // The scan runs each time the page is built, so "Tekrar tara" simply rebuilds the page.
        r0.Doldur(SaglikDenetimi.Tara(Db, U.AnaVeriKlasoru, U.FirmaKlasoru));
        Govde.Children.Add(Ui.Kart(r0));

        var hataRaporu = new CheckBox { Content = "Hata raporu gönderimine izin ver", IsChecked = U.HataRaporu };
        hataRaporu.Checked += (_, _) => U.HataRaporu = true;
        hataRaporu.Unchecked += (_, _) => U.HataRaporu = false;
        Govde.Children.Add(Ui.Kart(Ui.Dikey(Ui.Metin("Hata raporu", 13.5, weight: FontWeights.SemiBold), hataRaporu)));
    }

    private void YedekSurum()
    {
        Govde.Children.Add(Ui.Kart(Ui.Dikey(
            Ui.Metin("Sürüm", 13.5, weight: FontWeights.SemiBold),
            Ui.Satir(
                Ui.Dugme("Yenilikler", () => YeniliklerPenceresi.Ac(SurumNotlari.Hepsi().Take(6).ToList(), "Son sürümlerde neler var")),
                Ui.Bosluk(8),
                Ui.Dugme("Güncellemeleri denetle", () => Ui.GuvenliAsync(() => Hizmetler.Guncelleyici.Denetle(true)), "BirincilDugme"),
                Ui.Bosluk(8),
                Ui.Dugme("Önceki sürüme dön", () =>
                {
                    // The last argument marks this as a dangerous confirmation; rollback runs only
                    // when the user confirms.
                    if (Ui.Onayla("Önceki sürüme dön", "Program bu bilgisayarda bir önceki kurulu sürüme döner ve yeniden açılır. Verileriniz değişmez; yeni sürümde eklenen ekranların kayıtları eski sürümde görünmez ama silinmez.", "Önceki sürüme dön", true))
                        Hizmetler.ProgramKurulum.OncekiSurumeDon();
                })))));
    }

    private UIElement KritikOnayAkisi()
    {
        var o = new OnayAkisiServisi(Db, O);
        var liste = o.ZincirListesi();
        var geciken = o.GecikenAdimlar();
        var kart = Ui.Kart(Ui.Dikey(
            Ui.Satir(Ui.Metin("Geri alınamaz kritik işlem onay akışı", 13.5, weight: FontWeights.SemiBold)),
            Ui.Metin("Hangi kritik işlemin kaç kişi ve hangi sırayla onaylayacağını siz tanımlarsınız. Bir zincir birden fazla adıma sahip olabilir; adımlar arasında vekil devreye girebilirse ilgili adım süresi beklenmeden de geçilebilir.", 12, "Metin2", wrap: true),
            Ui.Tablo(new Sutun<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("İşlem", x => x.Z.Ad, 160), new Sutun<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("Kapsam", x =>
                x.Z.Islem == "*" ? "Tüm kritik işlemler" : (KritikOnayServisi.Islemler.GetValueOrDefault(x.Z.Islem)?.Ad ?? x.Z.Islem), 230),
                new Sutun<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("Eşik", x => x.Z.EnAzTutar > 0 ? Para.Yaz(x.Z.EnAzTutar) + " ve üstü" : "her tutar", 130),
                new Sutun<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("Durum", x => x.Z.Aktif ? "Etkin" : "Kapalı", 70))
                .Veri(liste, x => _ = ZincirKaydet(((OnayZinciri, List<OnayZinciriAdimi>))x)),
            Ui.Metin(string.Join("\n", geciken.Select(g => $"#{g.Item1.Id} {g.Item2.Sira}. adım ({(int)g.Item3.TotalHours} sa)")), 12, "Metin2")));

        // An empty chain with no steps opens the same editor in create mode.
        var ekle = Ui.Dugme("Zincir ekle", () => _ = ZincirKaydet((new OnayZinciri(), new List<OnayZinciriAdimi>())), "BirincilDugme");
        return Ui.Dikey(Ui.Satir(Ui.Dugme("Yenile", Tekrar), Ui.Bosluk()), kart, ekle);
    }

    private UIElement OnayVekaletleri()
    {
        var o = new OnayAkisiServisi(Db, O);
        var k = new KullaniciServisi(Db, O);
        var calisanlar = k.Calisanlar();
        var adlar = calisanlar.ToDictionary(x => x.Id, x => x.AdSoyad);
        // Only delegations that are not cancelled and whose end is now or later are listed.
        var liste = o.VekaletListesi().Where(v => !v.Iptal && v.Bitis >= O.Saat.Simdi).ToList();
        // Users not in the staff list are shown as "#id".
        var vt = Ui.Tablo(new Sutun<OnayVekaleti>("Vekil", x => adlar.GetValueOrDefault(x.VekilKullaniciId) ?? $"#{x.VekilKullaniciId}", 170), new Sutun<OnayVekaleti>("Yetkiyi veren", x => adlar.GetValueOrDefault(x.KullaniciId) ?? $"#{x.KullaniciId}", 170),
            new Sutun<OnayVekaleti>("Başlangıç", x => x.Baslangic, 110), new Sutun<OnayVekaleti>("Bitiş", x => x.Bitis, 110), new Sutun<OnayVekaleti>("Not", x => x.Not));
        vt.Doldur(liste);
        var kart = Ui.Kart(Ui.Dikey(
            Ui.Satir(Ui.Metin("Onay vekaleti", 13.5, weight: FontWeights.SemiBold)),
            Ui.Metin("Satış modunda, kendi şubenizden başka şubedeki bir talep size geldiğinde bekler. Burada tanımladığınız vekil, tarih aralığında yerinize onaylayabilir; vekil de kendi şubesindekilerin talebine dönen işlemleri yapabilir.", 12, "Metin2", wrap: true),
            vt));

        void VekaletEkle()
        {
            var f = new Form()
                .CokluSecim("kullanicilar", "Vekalet verenler", calisanlar.Select(p => new Secenek(p.Id, p.AdSoyad)).ToList(), Array.Empty<string>())
                .CokluSecim("vekiller", "Vekiller", calisanlar.Where(p => p.Id != O.Kullanici.Id).Select(p => new Secenek(p.Id, p.AdSoyad)).ToList(), Array.Empty<string>())
                .CokSatir("not", "Not", "");
            FormPaneli("Yeni vekalet", f, () =>
            {
                VekaletKaydet(f);
                Tekrar();
                return true;
            }, "Ekle");
        }
        var ekle = Ui.Dugme("Vekalet ekle", VekaletEkle, "BirincilDugme");
        return Ui.Dikey(Ui.Satir(Ui.Dugme("Yenile", Tekrar), Ui.Bosluk()), kart, ekle);
    }

    private UIElement BanaGelenOnayTalepleri()
    {
        var o = new OnayAkisiServisi(Db, O);
        var liste = o.BanaGelenBekleyenler();
        // With no pending requests, no table is built.
        if (liste.Count == 0)
            return Ui.Kart(Ui.Metin("Onay talebiniz yok.", 12.5, "Metin2"));
        var tablo = Ui.Tablo(
            new Sutun<KritikOnayTalebi>("#", x => x.Id, 50),
            new Sutun<KritikOnayTalebi>("İşlem", x => KritikOnayServisi.Islemler.GetValueOrDefault(x.Islem)?.Ad ?? x.Islem, 200),
            new Sutun<KritikOnayTalebi>("Açıklama", x => x.Aciklama, 200),
            new Sutun<KritikOnayTalebi>("Talep eden", x => x.TalepEden, 130),
            new Sutun<KritikOnayTalebi>("Zaman", x => x.TalepZamani, 130),
            new Sutun<KritikOnayTalebi>("Bekleyen adım", x => o.TalebeAitAdimlar(x.Id).Count(a => a.Durum == OnayAdimDurumu.Bekliyor), 100));
        tablo.Veri(liste, x => OnayTalepDetayi((KritikOnayTalebi)x));
        return Ui.Kart(Ui.Dikey(Ui.Metin("Bana gelen onay talepleri", 13.5, weight: FontWeights.SemiBold), tablo));
    }
}
