/*
 * Builds four sections of the settings page: the MIVODOR AI switch, document logo, footer and
 * templates, users with roles, invitations and remembered devices, and the business profile. Each
 * method creates a service from Db and O, reads the current state once, and returns a card layout
 * made with the Ui helpers. Button handlers call the service, show a Bildirim notice and, in some
 * cases, call Tekrar. Invitations and remembered devices come from U.Merkez using a token read
 * from U.Depo, and they load asynchronously after the layout has been returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

public sealed partial class AyarlarSayfasi : Sayfa
{
    /// <summary>
    /// The status text tests FirmaKapali first, then Izinli. The button depends only on Izinli:
    /// when it is false the enable button calls FirmaAyarla(false), and otherwise the disable
    /// button calls FirmaAyarla(true).
    /// </summary>
    private UIElement AiAyar()
    {
        // The same bs instance that supplies the status text is captured by both button closures,
        // so the change is applied through the service that was read.
        AiBaglamServisi bs = new(Db, O);
        return Ui.Kart(Ui.Dikey(
            Ui.Stil("MIVODOR AI", "BolumBaslik"),
            Ui.Metin("Yapay zekâ asistanı, soruyu yanıtlamak için yalnız soran kişinin görme yetkisi olan raporlardan kısa bir özet gönderir. IBAN, vergi/kimlik no, telefon, e-posta ve adres gönderilmez. Asistan hiçbir kayıt değiştirmez.", 12.5, "Metin2", sar: true),
            Ui.Bosluk(8),
            Ui.Metin("Durum: " + (bs.FirmaKapali ? "bu firma için KAPALI" : !bs.Izinli ? "ONAY BEKLİYOR — açmanız, özet gönderimine onay vermeniz demektir" : "açık (mivodor.com'da ayrıca firmanız için etkinleştirilmiş olmalı)"), 13, "Metin", FontWeights.SemiBold, true),
            Ui.Bosluk(8),
            !bs.Izinli
                ? Ui.Dugme("MIVODOR AI'yı aç", () => { bs.FirmaAyarla(false); Bildirim.Goster("MIVODOR AI açıldı.", BildirimTuru.Olumlu); Tekrar(); }, "BirincilDugme")
                : Ui.Dugme("MIVODOR AI'yı bu firma için kapat", () => { bs.FirmaAyarla(true); Bildirim.Goster("MIVODOR AI kapatıldı.", BildirimTuru.Olumlu); Tekrar(); }, "TehlikeDugme")), 16);
    }

    private UIElement BelgeSablonlari()
    {
        CiktiServisi cs = new(Db, O);
        // The kimlik snapshot is read once. The logo sentence and the footer field's starting text
        // reflect the state at build time, and the logo and footer handlers below do not call
        // Tekrar.
        FirmaKimlik kimlik = cs.Kimlik();
        Border sol = Ui.Kart(Ui.Dikey(
            Ui.Stil("Logo ve alt not", "BolumBaslik"),
            Ui.Metin(kimlik.Logo != null
                ? "Logo yüklü; teklif, iş emri, tutanak gibi belgelerin üst bilgisinde görünür."
                : "Logo yok: belgelerde yalnız firma unvanı ve iletişim bilgileri (Ayarlar › Firma) görünür.", 12.5, "Metin2", sar: true),
            Ui.Bosluk(8),
            Ui.Yatay(
                Ui.Dugme("Logo seç (PNG / JPEG, en çok 512 KB)…", async () =>
                {
                    // The filter offers only .png, .jpg and .jpeg.
                    Microsoft.Win32.OpenFileDialog dlg = new() { Filter = "Resim|*.png;*.jpg;*.jpeg" };
                    // ShowDialog returns bool?, so a cancelled dialog (false) or null both stop
                    // here without reading any file.
                    if (dlg.ShowDialog() != true) return;
                    byte[] veri = await File.ReadAllBytesAsync(dlg.FileName);
                    // The whole file is read before its size is checked. Anything longer than
                    // CiktiServisi.LogoSiniri bytes is rejected with a warning, and nothing is
                    // saved.
                    if (veri.Length > CiktiServisi.LogoSiniri) { Bildirim.Goster("Logo çok büyük; 512 KB altında bir resim seçin.", BildirimTuru.Uyari); return; }
                    cs.LogoKaydet(veri);
                    Bildirim.Goster("Logo kaydedildi.", BildirimTuru.Olumlu);
                }, ""),
                new Border { Width = 8 }, Ui.Dugme("Logoyu kaldır", () => { cs.LogoKaydet(null); Bildirim.Goster("Logo kaldırıldı."); }, "HayaletDugme"))), 18);
        // A single multi-line field keyed "not" is prefilled with the saved footer. f.Metin("not")
        // reads it only when the save button is clicked.
        Form f = new Form().CokSatir("not", "Belge alt notu (her belgenin sonunda; ör. IBAN, teşekkür, iletişim)", kimlik.AltNot);
        Border sag = Ui.Kart(Ui.Dikey(f.Ciz(1), Ui.Dugme("Alt notu kaydet", () => { cs.AltNotKaydet(f.Metin("not")); Bildirim.Goster("Alt not kaydedildi."); })), 18);
        // The "rapor" type is excluded, so report templates cannot be chosen in this picker. The
        // list index must match sec's items, which are projected from this same list in the same
        // order.
        List<BelgeTuruTanim> turler = cs.KullanilabilirTurler().Where(t => t.Anahtar != "rapor").ToList();
        ComboBox sec = new() { ItemsSource = turler.Select(t => t.Ad).ToList(), SelectedIndex = 0, MinWidth = 320, Margin = new Thickness(0, 0, 0, 10) };
        ContentControl icerik = new();
        // SelectedIndex is set in the initializer before this handler is attached, so the explicit
        // call below is what shows the first template.
        sec.SelectionChanged += (_, _) => SablonGoster(cs, turler, sec, icerik);
        SablonGoster(cs, turler, sec, icerik);
        return Ui.Dikey(sol, Ui.Bosluk(12), sag, Ui.Bosluk(12), Ui.Kart(Ui.Dikey(Ui.Stil("Belge şablonları", "BolumBaslik"), Ui.Metin("Şablon yalnız başlık, metin ve imza alanlarını değiştirir; tutarlar ve kayıtlar her zaman programdaki verilerden gelir.", 12, "Metin3", sar: true), Ui.Bosluk(6), sec, icerik), 18));
    }

    private UIElement Kullanicilar()
    {
        KullaniciServisi s = new(Db, O);
        List<Rol> roller = s.Roller();
        // The role column finds the name by matching RolId against the roles loaded above. A user
        // whose role id is not in that list shows "—".
        Tablo rt = new Tablo().Kolon<Kullanici>("Ad soyad", k => k.AdSoyad, genislik: 1.5).Kolon<Kullanici>("E-posta", k => k.Eposta, genislik: 1.8).Kolon<Kullanici>("Rol", k => roller.FirstOrDefault(r => r.Id == k.RolId)?.Ad ?? "—", genislik: 1.4).Kolon<Kullanici>("MFA", k => k.MfaAcik ? "Açık" : "—", genislik: .6).Kolon<Kullanici>("Son giriş", k => k.SonGiris, KolonTuru.TarihSaat).Kolon<Kullanici>("Durum", k => k.Aktif ? "Aktif" : "Pasif", genislik: .7);
        // The personnel link requires both the "personel" module and the "kullanici.yonet"
        // permission. Otherwise bag and kartlar stay empty and the extra column and link button
        // are not added.
        bool personelAcik = O.ModulAcik("personel") && O.Var("kullanici.yonet");
        OrganizasyonServisi org = new(Db, O);
        // The pairs from PersonelHesaplari are inverted so that lookups go by user id. For
        // example, an entry 12 → 5 becomes 5 → 12, and user 5 then shows personnel card 12. Two
        // entries with the same value would make ToDictionary throw.
        Dictionary<int, int> bag = personelAcik ? org.PersonelHesaplari().ToDictionary(x => x.Value, x => x.Key) : new();
        // Personnel marked Ayrildi are left out, so a user linked to such a card shows "—" in the
        // column.
        List<Personel> kartlar = personelAcik ? Db.Personeller.AsNoTracking().Where(p => p.Durum != PersonelDurumu.Ayrildi).OrderBy(p => p.AdSoyad).ToList() : [];
        if (personelAcik)
            rt.Kolon<Kullanici>("Personel kartı", k => bag.TryGetValue(k.Id, out int p) ? kartlar.FirstOrDefault(x => x.Id == p)?.AdSoyad ?? "—" : "—", genislik: 1.2);
        rt.Doldur(s.Liste());
        rt.Grid.MaxHeight = 280;
        rt.Acildi += o => { if (o is Kullanici u) Kullanici(u, roller); };
        Button davet = Ui.Dugme("+ Kullanıcı davet et", () => Kullanici(null, roller), "BirincilDugme");
        // "*" is shown as "Hepsi". Any other value is split on commas, and each code is replaced
        // by its label from Yetki.Liste. An unknown code yields the default tuple, whose null
        // Item2 falls back to the raw code. For example, "a,zz" with only "a" known becomes
        // "<label of a>, zz".
        Tablo rolTablo = new Tablo().Kolon<Rol>("Rol", r => r.Ad, genislik: 1.4).Kolon<Rol>("Yetkiler", r => r.Yetkiler == "*" ? "Hepsi" : string.Join(", ", r.Yetkiler.Split(',').Select(y => Yetki.Liste.FirstOrDefault(x => x.Item1 == y).Item2 ?? y)), genislik: 4);
        rolTablo.Doldur(roller); rolTablo.Grid.MaxHeight = 280; rolTablo.Acildi += o => { if (o != null) Rol(o as Rol); };
        // A missing license content gives 0, and the title suffix appears only for a limit above
        // 0.
        int sinirAlt = O.Lisans.Icerik?.KullaniciSinir ?? 0;
        StackPanel davetPanel = new();
        Tablo dt = new Tablo()
            .Kolon<MerkezDavet>("E-posta", x => x.Eposta, genislik: 1.8).Kolon<MerkezDavet>("Ad", x => x.Ad, genislik: 1.2)
            .Kolon<MerkezDavet>("Durum", x => x.DurumAd, KolonTuru.Rozet, renk: x => x.Durum == "bekliyor" ? "#33E8B339" : null, genislik: .9)
            .Kolon<MerkezDavet>("Geçerlilik", x => DateTimeOffset.FromUnixTimeMilliseconds(x.Bitis).LocalDateTime, KolonTuru.Tarih);
        dt.Grid.MaxHeight = 220;
        // A token exists only when a firm is selected and one is stored. A null token means
        // neither online list is requested.
        string? djeton = U.Firma == null ? null : U.Depo.JetonOku(U.Firma.FirmaId);
        davetPanel.Children.Add(Ui.Stil("Gönderilen davetler", "BolumBaslik"));
        davetPanel.Children.Add(Ui.Metin("Davet yalnız davet edilen e-posta adresiyle ve bir kez kullanılabilir; 14 gün geçerlidir. Çalışan kendi hesabıyla girer, sizin şifreniz paylaşılmaz.", 12, "Metin3", sar: true));
        TextBlock dDurum = Ui.Metin(djeton == null ? "Davetleri görmek için çevrimiçi giriş gerekir." : "Yükleniyor…", 12, "Metin3", sar: true);
        davetPanel.Children.Add(dDurum);
        davetPanel.Children.Add(dt.Grid);
        // Loading runs only with a token and when U.Duman is false. On success the status text is
        // cleared and the table is filled. On failure the table stays empty, and the status shows
        // the shortened diagnostic.
        if (djeton != null && !U.Duman)
            Ui.GuvenliAsync(async () =>
            {
                try
                {
                    List<MerkezDavet> o = await U.Merkez.Davetler(djeton);
                    dDurum.Text = ""; dt.Doldur(o);
                }
                catch (Exception ex) { dDurum.Text = Kisaltma.Iletisim(Teshis.Anlat(ex, "Davetler alınamadı.")); }
            });
        // The null-forgiving djeton! relies on rows existing only after a successful load, and
        // that load ran only with a non-null token.
        dt.Acildi += o => { if (o is MerkezDavet d) AyarlarSayfasi.Davetler(dt.Grid, dDurum, () => U.Merkez.DavetIptal(djeton!, d.Id)); };
        if (personelAcik)
        {
            davetPanel.Children.Add(Ui.Bosluk(8));
            davetPanel.Children.Add(Ui.Dugme("Personel kartını hesaba bağla…", PersonelBagla, ""));
        }
        StackPanel trPanel = new();
        Tablo trt = new Tablo().Kolon<MerkezHatirlaKayit>("Kişi", x => x.Ad + " <" + x.Eposta + ">", genislik: 2)
            .Kolon<MerkezHatirlaKayit>("Bilgisayar", x => x.CihazAd).Kolon<MerkezHatirlaKayit>("Son kullanım", x => DateTimeOffset.FromUnixTimeMilliseconds(x.SonAt).LocalDateTime, KolonTuru.TarihSaat).Kolon<MerkezHatirlaKayit>("Bitiş", x => DateTimeOffset.FromUnixTimeMilliseconds(x.Bitis).LocalDateTime, KolonTuru.TarihSaat);
        trt.Grid.MaxHeight = 200;
        trPanel.Children.Add(Ui.Stil("Hatırlanan cihazlar", "BolumBaslik"));
        trPanel.Children.Add(Ui.Metin("\"Bu cihazı 10 gün hatırla\" ile şifresiz açılan bilgisayarlar. İptal edilen cihazda kişi bir sonraki açılışta şifresini girer. Şifre değişince, hesap askıya alınınca ya da firmadan çıkarılınca otomatik kapanır.", 12, "Metin3", sar: true));
        // Only a MerkezRol of exactly "sahip" counts. Missing license content makes this false.
        bool sahip = O.Lisans.Icerik?.MerkezRol == "sahip";
        // Three messages are possible: not the owner, no token, or loading. Loading is requested
        // only when all three conditions pass.
        TextBlock hDurum = Ui.Metin(!sahip ? "Bu listeyi yalnız firma sahibi görür." : djeton == null ? "Görmek için çevrimiçi giriş gerekir." : "Yükleniyor…", 12, "Metin3", sar: true);
        trPanel.Children.Add(hDurum);
        trPanel.Children.Add(trt.Grid);
        if (sahip && djeton != null && !U.Duman)
            Ui.GuvenliAsync(async () =>
            {
                try
                {
                    List<MerkezHatirlaKayit> o = await U.Merkez.HatirlaListe(djeton);
                    hDurum.Text = ""; trt.Doldur(o);
                }
                catch (Exception ex) { hDurum.Text = Kisaltma.Iletisim(Teshis.Anlat(ex, "Liste alınamadı.")); }
            });
        // A device is cancelled by its own id, so one person's other computers stay remembered.
        trt.Acildi += o => { if (o is MerkezHatirlaKayit c) AyarlarSayfasi.HatirlananiIptal(trt.Grid, hDurum, () => U.Merkez.HatirlaIptal(djeton!, c.Id)); };
        return Ui.Dikey(
            Ui.Kart(Ui.Dikey(Ui.Stil("Çalışanlar ve erişim" + (sinirAlt > 0 ? $" (lisans sınırı {sinirAlt})" : ""), "BolumBaslik"), rt.Grid, Ui.Bosluk(8), davet), 18),
            Ui.Bosluk(12),
            Ui.Kart(davetPanel, 18),
            Ui.Bosluk(12),
            Ui.Kart(trPanel, 18),
            Ui.Bosluk(12),
            Ui.Kart(Ui.Dikey(Ui.Stil("Roller", "BolumBaslik"), rolTablo.Grid, Ui.Bosluk(8), Ui.Dugme("+ Rol", () => Rol(null))), 18));
    }

    /// <summary>
    /// The business profile form maps each FirmaProfili field to a form key. Saving rebuilds the
    /// profile from those keys in constructor order.
    /// </summary>
    private UIElement Profil()
    {
        FirmaProfiliServisi ps = new(Db, O);
        FirmaProfili p = ps.Oku();
        // An empty stored value is passed as null, so the choice shows no selection. For depolama
        // an empty value shows as "yerel".
        Form f = new Form()
            .Secim("boyut", "İşletme büyüklüğü", SecenekListesi(FirmaProfiliServisi.Boyutlar), p.Boyut == "" ? null : p.Boyut, true, true)
            .Sayi("calisan", "Çalışan sayısı (sizin dışınızda)", p.Calisan)
            .Secim("ucret", "Personel ücret düzeni", SecenekListesi(FirmaProfiliServisi.UcretModelleri), p.Ucret == "" ? null : p.Ucret, true, true)
            .Secim("tatil", "Hafta tatili", [.. FirmaProfiliServisi.Tatiller.Select(x => new Secenek(x, x))], p.Tatil)
            .Onay("puantaj", "Günlük puantaj / çalışma kaydı tutuyorum", p.Puantaj)
            .Secim("stok", "Stok düzeni", SecenekListesi(FirmaProfiliServisi.StokModelleri), p.Stok == "" ? null : p.Stok, true, true)
            .Secim("depolama", "Veriler nerede tutulsun", SecenekListesi(FirmaProfiliServisi.DepolamaSecenekleri), p.Depolama == "" ? "yerel" : p.Depolama, true)
            .Onay("iceaktar", "Mevcut listelerimi (Excel) programa aktarmak istiyorum", p.IceAktar);
        Button kaydet = Ui.Dugme("Kaydet", () =>
        {
            // Kaydet returns the names of the changed items, which are appended to the notice. For
            // example, two changes produce "İşletme profili kaydedildi. A, B."
            List<string> degisen = ps.Kaydet(new FirmaProfili(f.SeciliMetin("boyut"), f.Sayi("calisan"), f.SeciliMetin("ucret"), f.SeciliMetin("tatil"), f.Onay("puantaj"), f.SeciliMetin("stok"), f.SeciliMetin("depolama"), f.Onay("iceaktar"), true));
            Bildirim.Goster("İşletme profili kaydedildi." + (degisen.Count > 0 ? " " + string.Join(", ", degisen) + "." : ""), BildirimTuru.Olumlu);
            // Only the "esitle" storage choice sets Baslangic to "esitleme" and calls Tekrar.
            // Baslangic is assigned first, so Tekrar sees the new value. Other choices leave the
            // page as it is.
            if (f.SeciliMetin("depolama") == "esitle")
            {
                Baslangic = "esitleme";
                Tekrar();
            }
        }, "BirincilDugme");
        return Ui.Dikey(
            Ui.Stil("İşletme profili", "BolumBaslik"),
            Ui.Metin("Cevaplarınız Genel bakış'taki kurulum adımlarını sadeleştirir; yeni personelde önerilen ücret türünü ve hafta tatilini belirler. Kayıtlarınızı değiştirmez; istediğiniz zaman güncelleyebilirsiniz. Veri saklama \"birden çok bilgisayar\" seçilirse eşitleme ayrıca Veri ve eşitleme bölümünden açılır (kendiliğinden açılmaz).", 12, "Metin3", sar: true),
            f.Ciz(2),
            kaydet);
    }

    /// <summary>
    /// Looks up a topic label by key. An unknown key gets the default tuple with a null Item2, so
    /// the key itself is returned, and "x" gives "x".
    /// </summary>
    private static string KonuAd(string k) =>
        MetinSablonServisi.Konular.FirstOrDefault(x => x.Item1 == k).Item2 ?? k;
}
