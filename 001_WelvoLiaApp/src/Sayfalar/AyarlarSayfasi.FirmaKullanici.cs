/*
 * Builds the company, operation, VAT, user, device and role cards of the settings page by
 * appending them to Govde. Each card's buttons write changes through the services or directly
 * through Db, then call Tekrar() to rebuild the page. The company part works on local data only.
 * The user part also calls U.Merkez with the firm's stored token for invitations and remembered
 * devices. The page needs FirmaBolumu and KullaniciBolumu to run after Db, O and U are available.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Ayarlar: firma bilgileri, kullanıcı ve rol yönetimi.
/// </summary>
public sealed partial class AyarlarSayfasi : Sayfa
{
    /// <summary>
    /// Adds three cards: company details, operation settings and VAT rates.
    /// </summary>
    private void FirmaBolumu()
    {
        // The row is read untracked, and an empty FirmaBilgi stands in when there is none. Saving
        // therefore builds a fresh object, copying Ad, Eposta and Iban from this row because the
        // form does not show them.
        var fb = Db.Firma.AsNoTracking().FirstOrDefault() ?? new FirmaBilgi();
        var ff = new Form().Metin("ad", "Firma / ticari ünvan", fb.Unvan).Metin("vd", "Vergi dairesi", fb.VergiDairesi).Metin("vn", "Vergi / TCKN", fb.VergiNo).Metin("te", "Telefon", fb.Telefon).Metin("ad2", "Adres", fb.Adres).Metin("dosya", "Evrak depolama klasörü (boş = varsayılan Belgeler)", Db.AyarAl("evrak_depo", ""));
        // Company details go through the settings service, while the storage folder goes to the
        // firm's settings under "evrak_depo". Leaving it empty stores an empty string, which the
        // label treats as the default folder.
        Govde.Children.Add(Kart("Firma bilgileri", AyrimciKatman(ff, Ui.Dugme("Kaydet", () => { new AyarServisi(Db, O).FirmaBilgisiYaz(new FirmaBilgi { Ad = fb.Ad, Unvan = ff.Metin("ad"), VergiDairesi = ff.Metin("vd"), VergiNo = ff.Metin("vn"), Telefon = ff.Metin("te"), Adres = ff.Metin("ad2"), Eposta = fb.Eposta, Iban = fb.Iban }); Db.AyarYaz("evrak_depo", ff.Metin("dosya")); Db.SaveChanges(); Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); })), "Bu bilgiler resmî çıkış belgelerinizin üzerinde görünür."));
        var asamaServis = new UretimAsamaServisi(Db, O);
        var a = new AyarServisi(Db, O);
        // Each field falls back to a default when its setting is missing: "uyar", 450, 150, 100,
        // "Pazar" and 30.
        var f = new Form().Metin("asama", "Operasyon adları (satır satır)", string.Join('\n', asamaServis.Sablon)).Secim("negatif", "Eksi stok", [new Secenek("engelle", "Engelle"), new Secenek("uyar", "Onayla ve kaydet"), new Secenek("izin", "Serbest")], Db.AyarAl("negatif_stok", "uyar"), true).Sayi("normal", "Günlük normal çalışma (dk, 60–1440)", Db.AyarSayi("gunluk_normal_dk", 450)).Sayi("carpan", "Fazla mesai çarpanı (%, 100–400)", Db.AyarSayi("fazla_mesai_carpani", 150)).Sayi("tatilc", "Tatil/çalışma çarpanı (%, 100–400)", Db.AyarSayi("tatil_calisma_carpani", 100)).Secim("tatil", "Hafta tatili günü", Metinler("Pazar", "Cumartesi", "Cumartesi+Pazar"), Db.AyarAl("hafta_tatili", "Pazar"), true).Sayi("tut", "Geçici yedekleri gün", Db.AyarSayi("yedek_tut", 30));
        Govde.Children.Add(Kart("Operasyon ayarları", AyrimciKatman(f, Ui.Dugme("Kaydet", () => {
        // The stage template is saved only when the "atolye" module is on, so edits to that box
        // are dropped otherwise. Each line becomes one entry as typed.
        if (O.ModulAcik("atolye")) asamaServis.SablonYaz(f.Metin("asama").Split('\n'));
        // An empty number takes its default and is then clamped. For example, 30 minutes is stored
        // as 60 and 2000 as 1440. The backup days are kept to 3–365 even though the label gives no
        // range. All writes go out together in the single SaveChanges.
        a.Yaz("negatif_stok", f.SeciliMetin("negatif")!); a.Yaz("gunluk_normal_dk", Math.Clamp(f.Sayi("normal") ?? 450, 60, 1440).ToString()); a.Yaz("fazla_mesai_carpani", Math.Clamp(f.Sayi("carpan") ?? 150, 100, 400).ToString()); a.Yaz("tatil_calisma_carpani", Math.Clamp(f.Sayi("tatilc") ?? 100, 100, 400).ToString()); a.Yaz("hafta_tatili", f.SeciliMetin("tatil")!); a.Yaz("yedek_tut", Math.Clamp(f.Sayi("tut") ?? 30, 3, 365).ToString()); Db.SaveChanges(); Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
    })), "Bu değerler ücret hesabı, stok kontrolü ve atölye programının çalışma saati hesaplarında kullanılır."));
        // Toggling loads the tracked row by Id, flips Aktif and saves. A new rate is added only if
        // it is a whole number from 0 to 100 and not already listed. "18.5" or a duplicate does
        // nothing and shows no message.
        Govde.Children.Add(Kart("KDV oranları", AyrimciKatman(
            Tablo<KdvOrani>().Kolon("Oran (%)", k => k.Oran.ToString()).Kolon("Durum", k => k.Aktif ? "Aktif" : "Pasif").Aksiyon("", k => k.Aktif ? "Pasife al" : "Etkinleştir", o => { var e = Db.KdvOranlari.First(y => y.Id == ((KdvOrani)o).Id); e.Aktif = !e.Aktif; Db.SaveChanges(); Tekrar(); }).Veri(Db.KdvOranlari.OrderBy(k => k.Oran).ToList()).Son(ast => ast.Height = 160).Kur(),
            Ui.Dugme("Yeni KDV oranı", () => { if (int.TryParse(Ui.Sor("KDV oranı", "Yeni oran (%):"), out var o) && o is >= 0 and <= 100 && !Db.KdvOranlari.Any(x => x.Oran == o)) { Db.KdvOranlari.Add(new KdvOrani { Oran = o }); Db.SaveChanges(); Tekrar(); } })),
            "Her ürüne ait oran o üründe korunur; aynı oran taşıyan ürünlerin satır özeti birleştirilir."));
    }

    /// <summary>
    /// Adds the user, staff-link, remembered-device and role cards.
    /// </summary>
    private void KullaniciBolumu()
    {
        var s = new KullaniciServisi(Db, O);
        var org = new OrganizasyonServisi(Db, O);
        // The token is read once here and may be null. The invite form reads it again at submit
        // time.
        var djeton = U.Depo.JetonOku(U.Firma.FirmaId);
        var kartlar = Db.Personeller.Where(p => p.Durum != PersonelDurumu.Ayrildi).OrderBy(p => p.AdSoyad).ToList();
        var ht = HatirlaTablo(o =>
        {
            var x = (MerkezHatirlaKayit)o;
            // With no token the row click opens nothing.
            if (djeton == null) return;
            // SonAt is Unix milliseconds and is shown in local time.
            PanelAc(x.CihazAd, Ui.Metin($"{x.Ad} <{x.Eposta}> · son kullanım {DateTimeOffset.FromUnixTimeMilliseconds(x.SonAt).LocalDateTime:dd.MM.yyyy HH:mm}", 13, "Metin", null, true),
                Ui.Dugme("Bu cihazı iptal et", () => _ = Ui.GuvenliAsync(async () => { U.KritikDogrula("Hatırlanan cihaz iptali"); await U.Merkez.HatirlaIptal(djeton, x.Id, null); Bildirim.Goster("Cihaz iptal edildi.", BildirimTuru.Olumlu); PanelKapat(); Tekrar(); }), "TehlikeDugme"),
                Ui.Dugme("Kişinin bütün cihazlarını iptal et", () => _ = Ui.GuvenliAsync(async () => { U.KritikDogrula("Hatırlanan cihaz iptali"); await U.Merkez.HatirlaIptal(djeton, null, x.Kullanici); Bildirim.Goster("Kişinin hatırlanan bütün cihazları iptal edildi.", BildirimTuru.Olumlu); PanelKapat(); Tekrar(); })));
        });
        // Shows either the "no devices" message or the text of an IsKuraliHatasi raised while
        // loading.
        var hDurum = new TextBlock();
        // Reloads the remembered-device table from the server. Only IsKuraliHatasi is caught here,
        // and other exceptions pass to the caller.
        async Task Hatirla()
        {
            try { var l = await U.Merkez.HatirlaListe(djeton); ht.VeriDoldur(l); hDurum.Text = l.Count == 0 ? "Hatırlanan cihaz yok." : ""; } catch (IsKuraliHatasi ex) { hDurum.Text = ex.Message; }
        }

        // Opens one editor for both existing roles and the blank role from "Yeni rol".
        void RolDuzenle(Rol r)
        {
            // Permissions are stored as comma-joined codes. Empty entries are dropped when
            // splitting, so an empty string preselects nothing.
            var f = new Form().Metin("ad", "Ad", r.Ad).CokluSecim("y", "Yetkiler", Yetki.Liste.Select(x => new Secenek(x.Kod, x.Ad)), r.Yetkiler.Split(',', StringSplitOptions.RemoveEmptyEntries));
            // KritikDogrula runs before the save, and the role keeps its original Id.
            FormPaneli("Rol / yetkiler", f, () => { U.KritikDogrula("Rol yetkilerini değiştirme"); s.RolKaydet(new Rol { Id = r.Id, Ad = f.Metin("ad"), Yetkiler = string.Join(',', f.CokluSecili("y")) }); Tekrar(); return true; });
        }

        void DavetPaneli(MerkezDavet d) => PanelAc(d.Eposta, Ui.Metin("Bekleyen davet", 13, "Metin", null, true),
            Ui.Dugme("Daveti yeniden gönder", () => _ = Ui.GuvenliAsync(async () => { var (ok, ileti) = MerkezIstemci.DavetSonucu(await U.Merkez.DavetYenile(djeton, d.Id), d.Eposta); Bildirim.Goster(ok ? "Davet yeniden gönderildi." : ileti, ok ? BildirimTuru.Olumlu : BildirimTuru.Uyari); PanelKapat(); Tekrar(); })),
            Ui.Dugme("Daveti iptal et", () => _ = Ui.GuvenliAsync(async () => { if (!Ui.Onayla("Daveti iptal et", d.Eposta + " bu daveti artık kullanamaz.", "İptal et", true)) return; await U.Merkez.DavetIptal(djeton, d.Id); Bildirim.Goster("Davet iptal edildi.", BildirimTuru.Olumlu); PanelKapat(); Tekrar(); })));

        // A pending invitation is shown ahead of the Aktif/Pasif state. Role or status changes go
        // through KritikDogrula before Guncelle.
        var t = Tablo<Kullanici>().Kolon("Ad soyad", k => k.AdSoyad).Kolon("E-posta", k => k.Eposta).Kolon("Rol", k => s.RolAdi(k.RolId)).Kolon("Durum", k => s.BekleyenDavetMi(k) ? "Davet bekliyor" : k.Aktif ? "Aktif" : "Pasif").SagDugme("Hesabı ilgilen", "Durumu aç ya da pasifleştir", k => { var f = new Form().Secim("rol", "Rol", s.Roller().Select(r => new Secenek(r.Id, r.Ad)), k.RolId).Onay("aktif", "Hesap aktif", k.Aktif); FormPaneli("Hesabı ilgilen", f, () => { U.KritikDogrula("Kullanıcı rolü / durumu değiştirme"); s.Guncelle(k.Id, f.SeciliId("rol")!.Value, f.Onay("aktif")); Tekrar(); return true; }); }).AramaAlanlari(k => new[] { k.AdSoyad, k.Eposta, s.RolAdi(k.RolId) });
        // The token is checked before the local user is added. Without it the error is raised and
        // nothing is stored. The remote invite runs after s.Ekle without being awaited, so the
        // list is rebuilt right away and again when the result arrives.
        Govde.Children.Add(Kart("Kullanıcılar", AyrimciKatman(t.Veri(s.Liste()).Dugme("Özel davet oluştur", () => { var f = new Form().Metin("eposta", "E-posta").Metin("ad", "Ad soyad").Secim("rol", "Rol", s.Roller().Select(r => new Secenek(r.Id, r.Ad))); FormPaneli("Özel davet", f, () => { var ep = f.Metin("eposta"); var ad = f.Metin("ad"); var rol = f.SeciliId("rol")!.Value; var jeton = U.Depo.JetonOku(U.Firma.FirmaId) ?? throw new IsKuraliHatasi("Davet için internete bağlı olarak giriş yapılmış olmalı (davet mivodor.com üzerinden gönderilir). Bağlanıp tekrar deneyin."); s.Ekle(ep, ad, rol); _ = Ui.GuvenliAsync(async () => { var (ok, ileti) = MerkezIstemci.DavetSonucu(await U.Merkez.Davet(jeton, ep, ad), ep); Bildirim.Goster(ileti, ok ? BildirimTuru.Olumlu : BildirimTuru.Uyari); Tekrar(); }); Tekrar(); return true; }, "Davet oluştur"); })).Altta(Ui.Yatay(Ui.Dugme("Hatırlanan cihazları yenile", () => _ = Hatirla(), "HayaletDugme")))));
        // Passing null as the account removes the link between the staff card and the account, as
        // the field label states. The staff list leaves out staff who have left.
        Govde.Children.Add(Kart("Personel → cihaz hesabı bağlantısı", Ui.Dugme("Bağlantıyı düzenle", () => { var f = new Form().Secim("p", "Personel kartı", kartlar.Select(p => new Secenek(p.Id, p.AdSoyad)), null, true, true, "", true).Secim("k", "Program hesabı (boş = bağı kaldır)", s.Liste().Select(k => new Secenek(k.Id, $"{k.AdSoyad} <{k.Eposta}>"))); FormPaneli("Personel ↔ hesap", f, () => { org.HesapBagla(f.SeciliId("p")!.Value, f.SeciliId("k")); Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); Tekrar(); return true; }, "Kaydet"); }), "İş Organizasyonu programındaki personel kartı hesabın yetki ve personel izni tespitinde esas alınır."));
        // Loading starts without waiting, so the device card appears first and fills in when the
        // call returns.
        _ = Hatirla();
        Govde.Children.Add(Kart("Hatırlanan cihazlar", new Yigin(ht, hDurum)));
        // The permission count only counts non-empty entries, so "a,,b" counts as 2.
        Govde.Children.Add(Kart("Rol ve yetkiler", new Yigin(Tablo<Rol>().Kolon("Rol", r => r.Ad).Kolon("Yetki sayısı", r => r.Yetkiler.Split(',', StringSplitOptions.RemoveEmptyEntries).Length.ToString()).SagDugme("İnceleme", "Rol ve yetkileri", r => RolDuzenle(r)).Veri(s.Roller()).Son(a => a.Height = 140).Kur(), Ui.Dugme("Yeni rol", () => RolDuzenle(new Rol())), new TextBlock { Text = "Yeni rol eklenir ve şifreyi değiştirme, kasa sayımı, bakımdan sonra kilidi gösterme yetkileri ayırt edilir." })));
    }
}
