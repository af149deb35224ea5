/*
 * Builds a staff member's own page from the card that PersonelIcServisi returns. Kur places a
 * leave-request action and a scroll viewer around a content holder, and Yenile rebuilds that
 * holder's content as stacked sections: shifts, leave requests, leaves, certificates, trainings,
 * competences and task history. Pending requests get a withdraw button that calls the service and
 * then runs Yenile again, and the request form submits through the same service.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Personelin kendi portalı. Kendi kartı dışını GÖRMEZ; dış görünüm hiçbir ücret/ödeme verisi içermez.</summary>
public sealed class BenimSayfamSayfasi : Sayfa
{
    /// <summary>
    /// Holder whose content Yenile replaces on every refresh, so the scroll viewer from Kur keeps
    /// wrapping the new content.
    /// </summary>
    private readonly ContentControl _ic = new();

    public BenimSayfamSayfasi() : base("Benim sayfam", "Kendi personel kartınız: izinler ve izin talepleri, vardiyalarınız, sertifika ve eğitimleriniz, yetkinlikleriniz, görev geçmişiniz.") { }
    /// <summary>
    /// Each access builds a new service from Db and O, so every click handler works with a fresh
    /// instance.
    /// </summary>
    private PersonelIcServisi S => new(Db, O);

    protected override void Kur()
    {
        Eylem("İzin talebi…", Talep, "BirincilDugme");
        var sc = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _ic };
        Icerik(sc);
    }

    public override void Yenile()
    {
        var s = S;
        var pid = s.BenimPersonelim();
        if (pid == null) { _ic.Content = Ui.Uyari("Kullanıcınız bir personel kartına bağlı değil. Yöneticiniz Organizasyon ekranından bağlayabilir.", "bilgi"); return; }
        // The null-forgiving operator relies on the check above: once a personnel id is found, a
        // card is expected.
        var k = s.Kartim()!;
        var yigin = new StackPanel();
        yigin.Children.Add(Ui.Metin($"{k.Personel.AdSoyad} · {k.Personel.Departman} {k.Personel.Gorev}", 16, "Metin", FontWeights.SemiBold, true));
        if (k.OkunmamisDuyuru > 0) yigin.Children.Add(Ui.Dikey(Ui.Uyari($"{k.OkunmamisDuyuru} okunmamış duyuru var.", "uyari"), Ui.Dugme("Duyurulara git", () => AnaPencere.Git("kurum/duyurular"))));

        // Vardiyalar
        yigin.Children.Add(Ui.Stil("Vardiyalarım (14 gün)", "BolumBaslik"));
        foreach (var v in k.Vardiyalar) yigin.Children.Add(Ui.Metin($"{v.Tarih:dd.MM.yyyy ddd} · {v.Vardiya} {v.Saat}", 12.5, "Metin2"));
        if (k.Vardiyalar.Count == 0) yigin.Children.Add(Ui.Metin("Planlanmış vardiya yok.", 12, "Metin3"));

        // İzin talepleri
        yigin.Children.Add(Ui.Stil("İzin talepleri", "BolumBaslik"));
        foreach (var tl in k.Talepler.Take(10))
        {
            var sat = new WrapPanel();
            // Copies the id into a local so the withdraw lambda acts on this row's request.
            int id = tl.Id;
            // Any status other than pending, approved or rejected is shown as withdrawn; a
            // rejection also shows the Karar text.
            sat.Children.Add(Ui.Metin($"{tl.Tur} {Tarih.Yaz(tl.Baslangic)} – {Tarih.Yaz(tl.Bitis)} · {(tl.Durum == IzinTalepDurumu.Bekliyor ? "bekliyor" : tl.Durum == IzinTalepDurumu.Onaylandi ? "onaylandı" : tl.Durum == IzinTalepDurumu.Reddedildi ? "reddedildi: " + tl.Karar : "geri çekildi")}  ", 12.5, "Metin2"));
            // Runs Yenile after withdrawing so the list is rebuilt and this request no longer
            // shows a button.
            if (tl.Durum == IzinTalepDurumu.Bekliyor) sat.Children.Add(Ui.Dugme("Geri çek", () => { S.TalebiGeriCek(id); Yenile(); }));
            yigin.Children.Add(sat);
        }

        // İzinlerim
        yigin.Children.Add(Ui.Stil("İzinlerim", "BolumBaslik"));
        foreach (var z in k.Izinler.Take(10)) yigin.Children.Add(Ui.Metin($"{z.Tur} {Tarih.Yaz(z.Baslangic)} – {Tarih.Yaz(z.Bitis)}", 12.5, "Metin2"));

        // Sertifika + eğitim + yetkinlik
        yigin.Children.Add(Ui.Stil("Sertifikalar ve eğitimler", "BolumBaslik"));
        // Certificates with no end date get no validity text. If Bitis is before Bugun, for
        // example yesterday, the line gets "(DOLDU)" and the Uyari style.
        foreach (var sr in k.Sertifikalar) yigin.Children.Add(Ui.Metin($"{sr.Ad} · {sr.VerenKurum}{(sr.Bitis != null ? $" · geçerlilik {Tarih.Yaz(sr.Bitis.Value)}{(sr.Bitis < Bugun ? " (DOLDU)" : "")}" : "")}", 12.5, sr.Bitis != null && sr.Bitis < Bugun ? "Uyari" : "Metin2"));
        foreach (var (ad, t, kat) in k.Egitimler) yigin.Children.Add(Ui.Metin($"{ad} · {Tarih.Yaz(t)}{(kat ? " · katıldı" : " · planlandı")}", 12.5, "Metin2"));
        if (k.Yetkinlikler.Count > 0)
        {
            yigin.Children.Add(Ui.Stil("Yetkinliklerim", "BolumBaslik"));
            // Each seviye value must be present in SeviyeAd for its name to be shown.
            foreach (var (kp, seviye) in k.Yetkinlikler) yigin.Children.Add(Ui.Metin($"{kp}: {PersonelIcServisi.SeviyeAd[seviye]}", 12.5, "Metin2"));
        }

        // Görev geçmişi (son 30)
        yigin.Children.Add(Ui.Stil("Geçmişim", "BolumBaslik"));
        foreach (var g in s.GorevGecmisi(k.Personel.Id).Take(30)) yigin.Children.Add(Ui.Metin($"{Tarih.Yaz(g.Tarih)} · {g.Tur} · {g.Metin}", 12, "Metin2"));
        _ic.Content = yigin;
    }

    private void Talep()
    {
        // Both dates default to tomorrow, so a fresh form asks for a one-day leave of the default
        // type.
        var f = new Form().Secim("tur", "İzin türü", new[] { "Yıllık izin", "Ücretsiz izin", "Mazeret izni", "Rapor" }.Select(x => new Secenek(x, x)).ToList(), "Yıllık izin")
            .Tarih("bas", "Başlangıç", Bugun.AddDays(1)).Tarih("bit", "Bitiş", Bugun.AddDays(1)).CokSatir("aciklama", "Açıklama");
        // On submit, sends the selected type text, both dates and the description to IzinTalepEt,
        // then shows a positive notification.
        FormPaneli("İzin talebi", f, () => { S.IzinTalepEt(f.SeciliMetin("tur"), f.TarihZorunlu("bas"), f.TarihZorunlu("bit"), f.Metin("aciklama")); Bildirim.Goster("Talebiniz yöneticinize iletildi.", BildirimTuru.Olumlu); return true; }, "Talep et");
    }
}

/// <summary>Vardiya çizelgesi satırı.</summary>
public sealed record VardiyaSatir(int PersonelId, string Personel, string[] Gunler);
