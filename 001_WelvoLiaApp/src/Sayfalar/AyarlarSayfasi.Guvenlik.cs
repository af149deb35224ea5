using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed partial class AyarlarSayfasi : Sayfa
{
    /// <summary>
    /// Builds the whole security tab as one vertical panel wrapped in a card. The sections are MFA,
    /// this computer, critical-operation approvals (toggle, amount thresholds, approval chains,
    /// delegations, pending requests), window style, system health, error reports and support.
    /// Every value is read once while the method runs. Only the MFA handlers also call Yenile; the
    /// other handlers call Bildir after their service call.
    /// </summary>
    private UIElement Guvenlik()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Stil("İki adımlı doğrulama (MFA)", "BolumBaslik"));
        panel.Children.Add(Ui.Metin("Google Authenticator, Microsoft Authenticator gibi bir uygulamayla çevrimdışı girişte de 6 haneli kod istenir. Bu ayar bu firmadaki kullanıcınız içindir.", 12.5, "Metin2"));
        panel.Children.Add(Ui.Bosluk(8));
        // The user row is re-read from the database without tracking, so the MFA branch follows
        // the stored flag rather than O.Kullanici. First throws if the session user's Id is no
        // longer in the table.
        var kullanici = Db.Kullanicilar.AsNoTracking().First(x => x.Id == O.Kullanici.Id);
        // One service instance is captured by both MFA button handlers below.
        var servis = new KullaniciServisi(Db, O);
        // Only one branch is built. With MFA on, the user gets a disable button. With MFA off, the
        // user gets the enrolment QR code, a manual key and a code form.
        if (kullanici.MfaAcik)
        {
            panel.Children.Add(Ui.Rozet("MFA açık", "olumlu"));
            panel.Children.Add(Ui.Bosluk(8));
            panel.Children.Add(Ui.Dugme("MFA'yı kapat", () =>
            {
                if (!Sor("MFA'yı kapatmak", out var parola, tehlike: true)) return;
                // MfaKapat takes the current code from the authenticator app, not the password.
                var kod = Ui.Sor("MFA'yı kapatmak", "Uygulamadaki güncel kod:");
                // A cancelled prompt returns null and stops here without calling the service.
                if (kod is null) return;
                // When Yap returns false, neither Bildir nor Yenile runs.
                if (!Yap(() => servis.MfaKapat(kod))) return;
                Bildir();
                Yenile();
            }, "TehlikeDugme"));
        }
        else
        {
            // MfaBaslat runs each time this section is built while MFA is off. The returned secret
            // is captured by the enable handler, so the entered code is checked against the same
            // secret the QR code and key line show.
            var (gizli, url) = servis.MfaBaslat();
            try
            {
                // The URL is rendered as a PNG QR code. Any exception while generating or decoding
                // it is swallowed, so the panel then shows only the manual key line below.
                var png = MakineServisi.QrPng(url, 6);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new System.IO.MemoryStream(png))
                {
                    bmp.BeginInit();
                    // OnLoad makes the bitmap read the whole stream during EndInit. That is why
                    // the MemoryStream can be disposed right after the using block.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                panel.Children.Add(new Image { Source = bmp, Width = 180, Height = 180, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
            }
            catch { }
            panel.Children.Add(Ui.Metin($"Kod okutulamıyorsa anahtar: {gizli}", 12, "Metin3"));
            // The field key "kod" is read back with f.Metin("kod") when the enable button is
            // clicked.
            var f = new Form().Metin("kod", "Uygulamadaki 6 haneli kod");
            panel.Children.Add(f.Ciz());
            panel.Children.Add(Ui.Dugme("MFA'yı etkinleştir", () =>
            {
                if (!Yap(() => servis.MfaEtkinlestir(gizli, f.Metin("kod")))) return;
                Bildir();
                Yenile();
            }));
        }
        panel.Children.Add(Ui.Bosluk(18));
        panel.Children.Add(Ui.Stil("Bu bilgisayar", "BolumBaslik"));
        // Requires a device id of at least 12 characters, because the range slice takes the first
        // 12. U.Firma is dereferenced with !, so this tab expects a firm to be open.
        panel.Children.Add(Ui.Metin($"Cihaz kimliği: {U.Depo.CihazId()[..12]}… · Veriler bu bilgisayarda, firma klasöründe şifreli anahtarla saklanır: {U.Depo.Klasor(U.Firma!.FirmaId)}", 12.5, "Metin2"));
        panel.Children.Add(Ui.Metin("Parola değişikliği ve hesap güvenliği: mivodor.com › Hesabım.", 12.5, "Metin3"));

        // Kritik işlemlerde ikinci onay + tutar eşikleri (aynı sayfa)
        panel.Children.Add(Ui.Bosluk(18));
        panel.Children.Add(Ui.Stil("Kritik işlemlerde ikinci onay", "BolumBaslik"));
        // This single KritikOnayServisi instance serves the toggle, the thresholds, the chains,
        // the delegations and the request list below.
        var ko = new KritikOnayServisi(Db, O);
        // The second-approval toggle exists only for users with "ayar.yonet". Other users see the
        // heading but no checkbox.
        if (O.Var("ayar.yonet"))
        {
            var kritikKutu = new CheckBox
            {
                Content = "Kesin belge iptali, dönem kilidini açma, içe aktarımı geri alma ve kullanıcı rolü değişikliği başka bir yetkilinin onayıyla yapılsın",
                IsChecked = ko.Acik
            };
            // The handler is on Click, so it runs only on user clicks and not when IsChecked is
            // set in code. By the time it runs, the box has already flipped, so IsChecked holds
            // the value to save.
            kritikKutu.Click += (_, _) =>
            {
                if (!Sor("Ayarı kaydetmek için parolanızı doğrulayın", out var parola)) return;
                if (!Yap(() => ko.AcKapat(kritikKutu.IsChecked == true))) return;
                Bildir();
            };
            panel.Children.Add(kritikKutu);
        }
        panel.Children.Add(Ui.Bosluk(10));
        panel.Children.Add(Ui.Stil("Tutar eşikli onaylar", "BolumBaslik"));
        var esikForm = new Form();
        foreach (var (anahtar, ad) in KritikOnayServisi.EsikTurleri)
            esikForm.Para(anahtar, $"{ad} — bu tutar ve üstü onay ister (boş = eşik yok)", ko.Esik(anahtar) is var esik and > 0 ? esik : (long?)null, false, "TL");
        panel.Children.Add(esikForm.Ciz(2));
        // Every user can see the threshold fields, but only "ayar.yonet" holders get the save
        // button.
        if (O.Var("ayar.yonet"))
            panel.Children.Add(Ui.Dugme("Eşikleri kaydet", () =>
            {
                if (!Sor("Ayarı kaydetmek için parolanızı doğrulayın", out var parola)) return;
                // Every threshold is saved in one pass after one password check; an empty field is
                // saved as 0 (no threshold).
                Yap(() =>
                {
                    foreach (var (anahtar, _) in KritikOnayServisi.EsikTurleri)
                        ko.EsikYaz(anahtar, esikForm.Para(anahtar));
                });
                Bildir();
            }));
        panel.Children.Add(Ui.Metin("Eşik ve üstündeki işlem kaydedilmez, onay talebi açılır; onay bekleyen işlem kasada, cari ya da personel hesabında görünmez. Onaylanınca aynı işlem onaylayanın oturumuyla yapılır. Asistanla yapılan ödemeler de aynı kurala tabidir.", 11.5, "Metin3"));

        panel.Children.Add(Ui.Bosluk(10));
        panel.Children.Add(Ui.Stil("Onay zincirleri", "BolumBaslik"));
        panel.Children.Add(Ui.Metin("Belirli bir işlem (ve isterseniz belirli tutarın üstü) için onaylayanları sırayla tanımlayın: ör. 1. Muhasebe, 2. Genel müdür. Her adımı farklı bir kişi onaylar; talep eden onay veremez; son onaydan önce hiçbir kayıt oluşmaz. Zincirli talepler 7 gün bekler.", 11.5, "Metin3"));
        if (O.Var("ayar.yonet"))
        {
            // Each chain arrives paired with its step list as a tuple. That is why every column
            // selector and the row cast below use the same tuple type.
            var zincirler = ko.Zincirler();
            if (zincirler.Count > 0)
            {
                // In the İşlem column, "*" reads as all critical operations. Other keys are looked
                // up in KritikOnayServisi.Islemler and fall back to the raw key. In the Tutar
                // column, an EnAzTutar of zero or less reads "her tutar".
                var zt = new Tablo()
                    .Kolon<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("Ad", x => x.Z.Ad, KolonTuru.Metin, 1.2)
                    .Kolon<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("İşlem", x => x.Z.Islem == "*"
                        ? "Tüm kritik işlemler"
                        : KritikOnayServisi.Islemler.GetValueOrDefault(x.Z.Islem)?.Ad ?? x.Z.Islem, KolonTuru.Metin, 1.3)
                    .Kolon<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("Tutar", x => x.Z.EnAzTutar > 0
                        ? Para.Yaz(x.Z.EnAzTutar) + " ve üstü" : "her tutar", KolonTuru.Metin)
                    .Kolon<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("Sıra", ZincirSira, KolonTuru.Metin, 2.4)
                    .Kolon<(OnayZinciri Z, List<OnayZinciriAdimi> Adimlar)>("Durum", x => x.Z.Aktif ? "Etkin" : "Kapalı", KolonTuru.Rozet);
                zt.Doldur(zincirler);
                zt.Grid.MaxHeight = 220;
                // Opening a row deletes that chain after a danger-styled password prompt. The
                // boxed row is cast back to the exact tuple type the table was filled with, so a
                // mismatch with the Kolon type arguments would throw here.
                zt.Acildi += s =>
                {
                    var (zincir, _) = ((OnayZinciri Z, List<OnayZinciriAdimi> Adimlar))s;
                    if (!Sor("Bu onay zincirini silmek için parolanızı doğrulayın", out var parola, tehlike: true)) return;
                    Yap(() => ko.ZincirSil(zincir.Id));
                    Bildir();
                };
                panel.Children.Add(zt.Grid);
            }
            // Opens the chain editor (steps by role or person, parallel steps, escalation).
            panel.Children.Add(Ui.Dugme("Yeni onay zinciri", () => ZincirFormu(ko, null, new List<OnayZinciriAdimi>()), "HayaletDugme"));
            var gecikenler = ko.Gecikenler();
            // The count covers every overdue step, but at most five are listed. Each entry shows
            // the request id, the step number and the whole hours waited; the int cast truncates,
            // so 49.8 hours shows as 49 sa.
            if (gecikenler.Count > 0)
                panel.Children.Add(Ui.Metin($"Yükseltme süresini geçen {gecikenler.Count} onay adımı var: " + string.Join("; ", gecikenler.Take(5).Select(g => $"#{g.Talep.Id} {g.Adim.Sira}. adım ({(int)g.Bekleme.TotalHours} sa)")), 12, "Uyari"));
        }

        // Onay vekâleti — izinde ya da uzaktayken başkasının onayı geçsin
        panel.Children.Add(Ui.Bosluk(10));
        panel.Children.Add(Ui.Stil("Onay vekâleti", "BolumBaslik"));
        panel.Children.Add(Ui.Metin("İzinde ya da uzaktayken onay adımlarınızı belirli tarihler arasında başka bir kullanıcıya bırakın (en çok 90 gün). Vekil karar verdiğinde kayıtta “adınıza” yazılır; vekil sizin talebinize ya da daha önce onay verdiği talebe karar veremez.", 11.5, "Metin3"));
        // Loads every user's id and name so the delegation table can show names. An id missing
        // from the map is shown as "#" plus the id.
        var adlar = Db.Kullanicilar.ToDictionary(x => x.Id, x => x.AdSoyad);
        // Lists only delegations that are not cancelled and whose end is now or later, compared
        // with O.Saat at render time.
        var vekaletler = ko.Vekaletler().Where(v => !v.Iptal && v.Bitis >= O.Saat.Simdi).ToList();
        if (vekaletler.Count > 0)
        {
            var vt = new Tablo()
                .Kolon<OnayVekaleti>("Veren", x => adlar.GetValueOrDefault(x.VerenId, "#" + x.VerenId), KolonTuru.Metin)
                .Kolon<OnayVekaleti>("Vekil", x => adlar.GetValueOrDefault(x.VekilId, "#" + x.VekilId), KolonTuru.Metin)
                .Kolon<OnayVekaleti>("Başlangıç", x => x.Baslangic, KolonTuru.TarihSaat)
                .Kolon<OnayVekaleti>("Bitiş", x => x.Bitis, KolonTuru.TarihSaat)
                .Kolon<OnayVekaleti>("Not", x => x.Not, KolonTuru.Metin, 1.5);
            vt.Doldur(vekaletler);
            vt.Grid.MaxHeight = 180;
            // Opening a row ends that delegation through VekaletBitir after a danger-styled
            // password prompt.
            vt.Acildi += s =>
            {
                var v = (OnayVekaleti)s;
                if (!Sor("Vekâleti iptal etmek için parolanızı doğrulayın", out var parola, tehlike: true)) return;
                Yap(() => ko.VekaletBitir(v.Id));
                Bildir();
            };
            panel.Children.Add(vt.Grid);
        }
        panel.Children.Add(Ui.Dugme("Vekâlet ver", () =>
        {
            // The candidates are active users other than the current one, sorted by name. ToList
            // runs the database query before the Secenek objects are built in memory.
            var kullanicilar = Db.Kullanicilar.Where(x => x.Aktif && x.Id != O.Kullanici.Id)
                .OrderBy(x => x.AdSoyad).ToList().Select(x => new Secenek(x.Id, x.AdSoyad));
            // The vekil choice is required. The start date defaults to today and the end date to
            // seven days later, and the note is optional.
            var f = new Form()
                .Secim("vekil", "Vekil", kullanicilar, null, true)
                .Tarih("baslangic", "Başlangıç", O.Saat.Bugun)
                .Tarih("bitis", "Bitiş (en çok 90 gün, en geç +360 gün)", O.Saat.Bugun.AddDays(7))
                .Metin("not", "Not (ör. yıllık izin)", zorunlu: false);
            // The callback returns false when the save fails and true after a successful save. The
            // start date becomes midnight and the end date 23:59, so a delegation from the 1st to
            // the 7th covers whole days.
            FormPaneli("Onay vekâleti ver", f, () =>
            {
                // Empty dates fall back to today, so an empty end date gives a delegation that lasts
                // only today. Limits on range and length are enforced by VekaletVer.
                if (!Yap(() => ko.VekaletVer(O.Kullanici.Id, f.Secili<int>("vekil"), (f.Tarih("baslangic") ?? O.Saat.Bugun).ToDateTime(TimeOnly.MinValue),
                    (f.Tarih("bitis") ?? O.Saat.Bugun).ToDateTime(new TimeOnly(23, 59)), f.Metin("not")))) return false;
                Bildir();
                return true;
            }, "Kaydet", Ui.Uyari("Yalnız içinde olduğunuz adımları devreder; zincirin sırası ve gözden geçirme zorunluluğu değişmez. Kendi ve bir önceki adımı bir kişide birleştiren vekâlet verilemez.", "bilgi"));
        }, "HayaletDugme"));

        panel.Children.Add(Ui.Metin("Açıkken bu işlemler doğrudan yapılmaz; talep kaydedilir ve aynı yetkiye sahip başka bir kullanıcı onaylayınca uygulanır. Firmada o yetkide başka aktif kullanıcı yoksa işlem engellenmez, işlem geçmişine \"tek yetkili\" diye yazılır. Talepler 72 saatte düşer.", 11.5, "Metin3"));
        // At most the first 30 requests returned by Liste(true) are shown.
        var talepler = ko.Liste(true).Take(30).ToList();
        if (talepler.Count > 0)
        {
            // Operation names fall back to the raw key when Islemler has no entry. The status
            // badge text comes from TalepDurumu.
            var tablo = new Tablo()
                .Kolon<KritikOnayTalebi>("No", x => x.Id, KolonTuru.Sayi, 0.4)
                .Kolon<KritikOnayTalebi>("İşlem", x => KritikOnayServisi.Islemler.GetValueOrDefault(x.Islem)?.Ad ?? x.Islem, KolonTuru.Metin, 1.4)
                .Kolon<KritikOnayTalebi>("Ayrıntı", x => x.Aciklama, KolonTuru.Metin, 2.4)
                .Kolon<KritikOnayTalebi>("Talep eden", x => x.TalepEden)
                .Kolon<KritikOnayTalebi>("Zaman", x => x.TalepZamani, KolonTuru.TarihSaat)
                .Kolon<KritikOnayTalebi>("Durum", TalepDurumu, KolonTuru.Rozet);
            tablo.Doldur(talepler);
            tablo.Grid.MaxHeight = 260;
            // Withdraw (own request), approve or reject (when the turn is the user's), otherwise info.
            tablo.Acildi += s => KritikTalepAc(ko, s);
            panel.Children.Add(Ui.Metin("Onaylamak / reddetmek ya da kendi talebinizi geri çekmek için satıra çift tıklayın.", 11.5, "Metin3"));
            panel.Children.Add(tablo.Grid);
        }

        panel.Children.Add(Ui.Bosluk(18));
        panel.Children.Add(Ui.Stil("Pencere", "BolumBaslik"));
        // IsChecked is set in the initializer before the handlers are attached, so building the
        // page never writes the setting. The initial value comes from U.StandartBaslikAyari, while
        // clicks write U.StandartBaslik.
        var standartBaslikKutu = new CheckBox
        {
            Content = "Windows'un standart başlık çubuğunu kullan (MIVODOR başlık çubuğu yerine)",
            IsChecked = U.StandartBaslikAyari
        };
        standartBaslikKutu.Checked += (_, _) => U.StandartBaslik = true;
        standartBaslikKutu.Unchecked += (_, _) => U.StandartBaslik = false;
        panel.Children.Add(standartBaslikKutu);
        panel.Children.Add(Ui.Metin("Pencere taşıma, Snap ya da çoklu monitörde sorun yaşarsanız işaretleyin; program yeniden açılınca geçerli olur. Bu bilgisayar için geçerlidir.", 11.5, "Metin3"));

        panel.Children.Add(Ui.Bosluk(18));
        panel.Children.Add(Ui.Stil("Sistem sağlığı", "BolumBaslik"));
        {
            // The last backup time comes from the "son_yedek" setting. An empty or unparsable
            // value becomes null and is passed on as unknown.
            DateTime? yedekTar = DateTime.TryParse(Db.AyarAl("son_yedek", ""), out var yt) ? yt : null;
            long? bosDisk = null;
            try
            {
                // Measures free space on the drive that holds U.Kok's full path. Any failure, such
                // as a path without a root, leaves bosDisk null instead of breaking the page.
                bosDisk = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(U.Kok))!).AvailableFreeSpace;
            }
            catch { }
            // Db.Esitleme may be null. In that case the last sync time is passed as null and the
            // installed flag as false.
            var esit = Db.Esitleme;
            var olc = new SaglikServisi(Db, O).Olc(new SaglikGirdisi(
                yedekTar, bosDisk, esit?.SonEsitleme, esit?.Kurulu ?? false, Uygulama.Surum, null));
            var sagT = new Tablo()
                .Kolon<SaglikOlcumu>("Kontrol", x => x.Ad, KolonTuru.Metin, 1.4)
                .Kolon<SaglikOlcumu>("Durum", x => x.Durum switch
                {
                    SaglikDurumu.Iyi => "İyi",
                    SaglikDurumu.Uyari => "Uyarı",
                    _ => "Sorun"
                }, KolonTuru.Rozet, 0.6, x => x.Durum switch
                {
                    SaglikDurumu.Iyi => "#223FBF7F",
                    SaglikDurumu.Uyari => "#33E2B33C",
                    _ => "#33EF5F57"
                })
                .Kolon<SaglikOlcumu>("Değer", x => x.Deger, KolonTuru.Metin, 1.6)
                .Kolon<SaglikOlcumu>("Öneri", x => x.Oneri, KolonTuru.Metin, 2.6);
            sagT.Doldur(olc);
            sagT.Grid.MaxHeight = 340;
            panel.Children.Add(sagT.Grid);
            // The export reuses the same measurement list shown in the table, so the report
            // matches the screen. The button appears only with the "disa.aktar" permission.
            if (Var("disa.aktar"))
                panel.Children.Add(Ui.Dugme("Sağlık raporunu dışa aktar", () =>
                    Kaydet(SaglikServisi.Rapor(olc), "pdf"), "HayaletDugme"));
        }

        panel.Children.Add(Ui.Bosluk(18));
        panel.Children.Add(Ui.Stil("Hata raporları", "BolumBaslik"));
        // Same pattern as the window checkbox: the initializer reads U.HataRaporu before any
        // handler is attached, and Checked or Unchecked write it back straight away.
        var hataKutu = new CheckBox
        {
            Content = "Beklenmeyen hatalarda Mivodor'ya teknik rapor gönder",
            IsChecked = U.HataRaporu
        };
        hataKutu.Checked += (_, _) => U.HataRaporu = true;
        hataKutu.Unchecked += (_, _) => U.HataRaporu = false;
        panel.Children.Add(hataKutu);
        panel.Children.Add(Ui.Metin("Yalnız program sürümü, ekran adı ve hata ayrıntısı gider. Firma kayıtları, ekran görüntüsü, e-posta, kullanıcı klasörü adı ve uzun numaralar gönderilmez. Bu bilgisayar için geçerlidir; varsayılan kapalı.", 11.5, "Metin3"));

        // Destek ve sürüm
        panel.Children.Add(Ui.Bosluk(18));
        panel.Children.Add(Ui.Stil("Destek ve sürüm", "BolumBaslik"));
        panel.Children.Add(Ui.Metin("MIVODOR ONE Business " + Uygulama.Surum, 12.5, "Metin2"));
        // The release notes window receives only the first six entries of SurumNotlari.Hepsi().
        panel.Children.Add(Ui.Yatay(
            Ui.Dugme("Yenilikler (sürüm notları)…", () =>
                YeniliklerPenceresi.Ac(SurumNotlari.Hepsi().Take(6).ToList(), "Son sürümlerde neler var"), "HayaletDugme"),
            new Border { Width = 8 },
            Ui.Dugme("Destek için teşhis dosyası…", DestekDosyasi, "HayaletDugme",
                "Sürüm, sistem sağlığı ve son günlük satırları; kişisel veri temizlenir, firma kayıtları eklenmez")));
        panel.Children.Add(Ui.Metin("Teşhis dosyasını siz kaydeder ve destek talebinize eklersiniz; program hiçbir yere göndermez.", 11.5, "Metin3"));

        // Every section above was added to the one panel in order, and that panel is returned
        // inside Ui.Kart.
        return Ui.Kart(panel, 18);
    }
}
