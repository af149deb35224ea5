/*
 * Handles the settings page's sync-mode switch and builds its license card. ModDegistir takes one
 * of three paths. The first switches the company to work only on this computer. The second changes
 * the mode when a sync engine already exists. The third turns sync on for a company with no
 * engine, which takes a backup and requires logging in to the company again. Every path asks for
 * confirmation first; cancelling redraws the page through Tekrar and writes no preference. Lisans
 * shows the license state and contents as read-only fields, with buttons for renewal, update
 * checks and an optional rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Lisans, güncelleme, firma, roller, eşitleme, yedekleme, şablonlar, KDV ve etiketler.
/// </summary>
public sealed partial class AyarlarSayfasi : Sayfa
{
    /// <summary>
    /// The preference is written with U.EsitlemeTercihiYaz only after the user confirms, so a
    /// cancelled dialog leaves the stored mode untouched.
    /// </summary>
    private void ModDegistir(EsitlemeModu m)
    {
        var firma = U.Firma;
        var motor = U.Esitleme;
        if (m == EsitlemeModu.Yerel)
        {
            // With no engine the pending count falls back to 0, and the sentence about waiting
            // changes is left out of the dialog; with 3 queued changes it names 3 and says they
            // will be sent if sync is reopened.
            var bekleyen = motor?.KuyrukSayisi ?? 0;
            if (!Ui.Onayla("Yalnızca bu cihazda çalış",
                "Bundan sonra bu bilgisayardan iş verisi gönderilmez ve diğer bilgisayarların değişiklikleri alınmaz.\n\n" +
                $"{(bekleyen > 0 ? $"Gönderilmeyi bekleyen {bekleyen} değişiklik bu bilgisayarda kalır; eşitlemeyi yeniden açarsanız gönderilir.\n\n" : "")}" +
                "Daha önce ortak deftere gönderilmiş kayıtlar mivodor.com'da firma anahtarıyla şifreli saklanmaya devam eder ve silinmez; silinmesini firma yöneticiniz mivodor.com üzerinden isteyebilir.",
                "Yalnız bu cihazda çalış", false)) { Tekrar(); return; }
            U.EsitlemeTercihiYaz(m);
            // The main window's sync status is refreshed right after the write so it shows the new
            // preference at once.
            AnaPencere.Mevcut?.EsDurumYenile();
            Bildirim.Goster("Bu firma artık yalnız bu bilgisayarda çalışıyor.", BildirimTuru.Olumlu);
            Tekrar();
            return;
        }
        if (motor is not null)
        {
            var bekleyen = motor.KuyrukSayisi;
            // The warning appears only when leaving local mode with a non-empty queue; switching
            // between automatic and manual, or reopening with an empty queue, goes straight to
            // saving.
            if (motor.Mod == EsitlemeModu.Yerel && bekleyen > 0 &&
                !Ui.Onayla("Eşitlemeyi yeniden aç",
                    $"Bu bilgisayarda bekleyen {bekleyen} değişiklik {(m == EsitlemeModu.Otomatik ? "hemen" : "\"Şimdi eşitle\" dediğinizde")} \"{U.FirmaAdi}\" firmasının ortak defterine gönderilecek. Başka bilgisayarda aynı kayıtlar değiştirildiyse çakışma olarak listelenir, hiçbiri silinmez.",
                    "Eşitlemeyi aç", false)) { Tekrar(); return; }
            U.EsitlemeTercihiYaz(m);
            AnaPencere.Mevcut?.EsDurumYenile();
            // "Otomatik" seçildiyse biriken kuyruk hemen bir kez gönderilir.
            if (m == EsitlemeModu.Otomatik)
                Ui.GuvenliAsync(async () => { await U.EsitleSimdi(); Tekrar(); });
            // The notice is shown immediately, while the automatic send started above runs
            // asynchronously and redraws the page when it ends.
            Bildirim.Goster(m == EsitlemeModu.Otomatik ? "Otomatik eşitleme açık." : "Manuel eşitleme: kayıtlar \"Şimdi eşitle\" deyince gönderilir.", BildirimTuru.Olumlu);
            Tekrar();
            return;
        }
        // Eşitleme motoru olmayan firma: açık bir onay alınıyor (e-posta + firma adı gösterilerek), önce yedek alınıyor
        // ve tercih firmaya yeniden girişte uygulanıyor.
        var eposta = O.Kullanici.Eposta;
        if (!Ui.Onayla("Eşitlemeyi aç — firma ve hesabı onaylayın",
            $"Firma: {U.FirmaAdi}\nHesap: {eposta}\nTercih: {(m == EsitlemeModu.Otomatik ? "Otomatik eşitleme" : "Manuel eşitleme")}\n\n" +
            $"Bu bilgisayardaki kayıtlar bu firmanın mivodor.com'daki ortak defterine (firma anahtarıyla şifreli) gönderilecek. " +
            $"Bu firmanın ortak defteri başka bir bilgisayarda zaten kurulduysa bu bilgisayardaki veri önce yedeklenir ('esitleme-oncesi' yedeği), sonra ortak veriler indirilir.\n\n" +
            $"Firma, değişikliğin uygulanması için yeniden açılacak (aynı hesapla tekrar giriş yapacaksınız).",
            "Onaylıyorum, eşitlemeyi aç", false)) { Tekrar(); return; }
        // A failed backup is only logged, so the preference is still written and re-login is still
        // requested.
        try { U.OtomatikYedek("esitleme-oncesi"); } catch (Exception ex) { Gunluk.Yaz("eşitleme öncesi yedek: " + ex.Message); }
        U.EsitlemeTercihiYaz(m);
        // No engine exists yet, so the new mode only takes effect after the company is opened
        // again.
        AnaPencere.Mevcut?.YenidenGiris("Eşitleme tercihi kaydedildi. Uygulanması için firmaya yeniden giriş yapın.");
    }
    /// <summary>
    /// Lisans builds a card from O.Lisans; ic may be null, and then most fields show a dash.
    /// </summary>
    private UIElement Lisans()
    {
        var lis = O.Lisans;
        var ic = lis.Icerik;
        var alanlar = new Form()
            .SaltOkunur("Durum", lis.Durum switch
            {
                LisansDurumu.Gecerli => "Etkin",
                LisansDurumu.Askida => "Askıda ya da süresi doldu (salt okunur)",
                LisansDurumu.CevrimiciGerekli => "İnternete bağlanılmalı (salt okunur)",
                LisansDurumu.SaatGeriAlindi => "Saat hatası (salt okunur)",
                _ => "Geçersiz"
            }, false)
            .SaltOkunur("Lisans türü", ic?.Tur switch { "deneme" => "Deneme", "aylik" => "Aylık", "yillik" => "Yıllık", "suresiz" => "Süresiz", "hediye" => "Hediye", "kurumsal" => "Kurumsal", _ => ic?.Tur ?? "—" }, false)
            .SaltOkunur("Modüller", ic is null ? "—" : string.Join(", ", ic.Moduller.Select(Modul.Ad)), false)
            .SaltOkunur("Bitiş", ic?.Bitis is { } bs && DateOnly.TryParse(bs, out var bo) ? Tarih.Yaz(bo) : "Süresiz", false)
            .SaltOkunur("Kullanıcı sınırı", ic is { KullaniciSinir: > 0 } k ? k.KullaniciSinir.ToString() : "Sınırsız", false)
            .SaltOkunur("Çevrimdışı çalışma sınırı", ic is null ? "—" : Tarih.Yaz(DateTimeOffset.FromUnixTimeSeconds(ic.Gecerlilik).LocalDateTime), false)
            .SaltOkunur("Program sürümü", Uygulama.Surum, false);
        var dugmeler = Ui.Yatay(Ui.Dugme("Lisansı şimdi yenile", () => Ui.GuvenliAsync(async () => { await U.LisansYenile(false); Tekrar(); }), "BirincilDugme"),
            Ui.Dugme("Güncellemeleri denetle", () => Ui.GuvenliAsync(() => Guncelleyici.Denetle(true))));
        // The rollback button is added only when the program is installed and an earlier version
        // is present.
        if (ProgramKurulum.KuruluMu && ProgramKurulum.OncekiSurumVar)
            dugmeler.Children.Add(Ui.Dugme("Önceki sürüme dön", () =>
            {
                if (Ui.Onayla("Önceki sürüme dön",
                    "Program bu bilgisayarda bir önceki kurulu sürüme döner ve yeniden açılır. Verileriniz değişmez; yeni sürümde eklenen ekranların kayıtları eski sürümde görünmez ama silinmez.",
                    "Önceki sürüme dön", true))
                    ProgramKurulum.OncekiSurumeDon();
            }));
        return Ui.Kart(Ui.Dikey(
            Ui.Stil("Lisans", "BolumBaslik"),
            lis.Mesaj != "" ? Ui.Uyari(lis.Mesaj) : Ui.Bosluk(0),
            alanlar.Ciz(2),
            dugmeler,
            Ui.Bosluk(12),
            Ui.Metin("Lisans mivodor.com üzerinden yönetilir. Süre dolsa ya da lisans askıya alınsa bile veriler silinmez; görüntüleme, yedek ve dışa aktarma açık kalır.", 12, "Metin3", null, true),
            Ui.Metin("MIVODOR ONE bir ön muhasebe / işletme yönetimi programıdır; e-Fatura, e-Defter, yevmiye defteri, beyanname ve bordro üretmez. Resmî işlemler için mali müşavirinize başvurun.", 12, "Metin3", null, true)), 18);
    }
    /// <summary>
    /// Each pair's Item1 and Item2 go in that order to the Secenek constructor, keeping the input
    /// order; an empty array gives an empty list.
    /// </summary>
    internal static List<Secenek> SecenekListesi((string, string)[] l)
    {
        var liste = new List<Secenek>();
        liste.AddRange(l.Select(x => new Secenek(x.Item1, x.Item2)));
        return liste;
    }
}
