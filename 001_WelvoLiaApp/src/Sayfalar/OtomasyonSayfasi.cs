/*
 * Shows the automation rules and the most recent events, and lets users with the "ayar.yonet"
 * permission edit rules and retry failed events. Kur adds the action buttons and places _ic inside
 * a scroll view. Yenile rebuilds the whole content into _ic from scratch each time it is called.
 * Every read of S creates a new OlayServisi from Db and O.
 */
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Otomasyon kuralları + bekleyen/işlenmiş olaylar.
/// </summary>
public sealed class OtomasyonSayfasi : Sayfa
{
    private readonly ContentControl _ic = new();

    public OtomasyonSayfasi()
        : base("Otomasyon kuralları",
            "Belirli olaylarda (vadesi geçen alacak, kritik stok, geciken iş emri …)"
            + " kendiliğinden görev açılır ya da bildirim düşer. Program 15 dakikada"
            + " bir tarar; aynı olay bir kez işlenir.")
    { }

    /// <summary>
    /// Each read builds a new service, so Yenile reads it once into s, while the event handlers
    /// read their own.
    /// </summary>
    private OlayServisi S => new(Db, O);

    protected override void Kur()
    {
        // New rules start active, with the task action, the template "{ozet}" and a one-day due
        // period.
        if (O.Var("ayar.yonet"))
            Eylem("+ Kural", () => Formu(new OtomasyonKurali { Aktif = true, Eylem = "gorev", Sablon = "{ozet}", SonGun = 1 }), "BirincilDugme");
        Eylem("Şimdi tara", () =>
        {
            // The tuple holds the count of newly found events and the count processed; the page is
            // refreshed afterwards so both tables show them.
            var (olayi, islenen) = S.TaraVeIsle();
            Bildirim.Goster($"{olayi} yeni olay, {islenen} olay işlendi.", BildirimTuru.Olumlu);
            Yenile();
        });

        var sc = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _ic };
        Icerik(sc);
    }

    public override void Yenile()
    {
        var s = S;
        var p = new StackPanel();
        // Maps user id to full name for the Eylem column; an assigned id with no matching user
        // shows an empty name.
        var kul = Db.Kullanicilar.AsNoTracking().ToDictionary(k => k.Id, k => k.AdSoyad);

        p.Children.Add(Ui.Stil("Kurallar", "BolumBaslik"));
        var tk = new Tablo()
            .Kolon<OtomasyonKurali>("Ad", x => x.Ad, KolonTuru.Metin, 1.6)
            .Kolon<OtomasyonKurali>("Olay", x => OlayServisi.TurAd(x.OlayTuru), KolonTuru.Metin, 2)
            .Kolon<OtomasyonKurali>("En az tutar", x => x.MinTutarKurus == 0 ? null : x.MinTutarKurus, KolonTuru.Para, 1)
            .Kolon<OtomasyonKurali>("Eylem", x => x.Eylem == "gorev" ? "Görev → " + (x.AtananId is { } ai ? kul.GetValueOrDefault(ai, "") : "atanmamış") : "Bildirim", KolonTuru.Metin, 1)
            .Kolon<OtomasyonKurali>("Durum", x => x.Aktif ? "Açık" : "Kapalı", KolonTuru.Rozet, 1);
        tk.Doldur(s.Kurallar());
        if (O.Var("ayar.yonet")) tk.Acildi += o => Formu((OtomasyonKurali)o);
        p.Children.Add(tk.Grid);
        p.Children.Add(Ui.Bosluk(12));

        p.Children.Add(Ui.Stil("Son olaylar", "BolumBaslik"));
        // Only the latest 300 events are listed; their processing records are fetched in one call
        // and keyed by event id.
        var olaylar = s.SonOlaylar(300);
        var isl = s.Islemler(olaylar.Select(x => x.Id));
        var to = new Tablo()
            .Kolon<Olay>("Zaman", x => x.Zaman, KolonTuru.TarihSaat, 1)
            .Kolon<Olay>("Olay", x => OlayServisi.TurAd(x.Tur), KolonTuru.Metin, 1.6)
            .Kolon<Olay>("Ayrıntı", x => x.Ozet, KolonTuru.Metin, 2.4)
            .Kolon<Olay>("Sonuç", x => x.Hata != "" ? $"HATA ({x.Deneme}): {x.Hata}"
                : isl.TryGetValue(x.Id, out var l) ? string.Join(", ", l.Select(y => y.Sonuc))
                : x.Islendi ? "kural yok" : "bekliyor", KolonTuru.Metin, 1.6,
                x => x.Hata != "" ? "#33EF5F57" : null);
        to.Doldur(olaylar);
        if (O.Var("ayar.yonet")) to.Acildi += o =>
        {
            var x = (Olay)o;
            // Only events with an error open anything; after confirming, the event is marked for
            // retry, processing runs over up to 300 events, and the page reloads.
            if (x.Hata != "" && Ui.Onayla("Yeniden dene", x.Hata, "Yeniden dene", false))
            {
                S.YenidenDene(x.Id);
                S.Isle(300);
                Yenile();
            }
        };
        p.Children.Add(to.Grid);

        _ic.Content = p;
    }

    private void Formu(OtomasyonKurali k)
    {
        var f = new Form()
            .Metin("ad", "Kural adı", k.Ad, true, "", false)
            .Secim("tur", "Olay", OlayServisi.Turler.Select(x => new Secenek(x.Tur, x.Ad)).ToList(),
                k.OlayTuru == "" ? null : k.OlayTuru, true, true, "", false, false)
            .Para("min", "En az tutar (boş = hepsi)", k.MinTutarKurus == 0 ? null : k.MinTutarKurus)
            .Secim("cari", "Yalnız bu cari", Cariler(true), k.CariId, false, true, "", true, false)
            .Secim("eylem", "Eylem", [new("gorev", "Görev aç"), new("bildirim", "Bildirim")], k.Eylem, true, false, "", false, false)
            .Secim("atanan", "Görev kime", Db.Kullanicilar.AsNoTracking().Where(x => x.Aktif)
                .OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList(),
                k.AtananId, false, true, "", false, false)
            .Metin("sablon", "Başlık şablonu ({ozet} {tutar})", k.Sablon, false, "", true)
            .Miktar("gun", "Görev süresi (gün)", k.SonGun)
            .Onay("aktif", "Açık", k.Aktif);

        // An Id of 0 marks a rule not yet saved, so the title reads as new.
        FormPaneli(k.Id == 0 ? "Yeni otomasyon kuralı" : k.Ad, f, () =>
        {
            // A fresh object carrying k.Id is saved rather than k, so k itself is left unchanged;
            // the Miktar value is truncated to whole days.
            S.KuralKaydet(new OtomasyonKurali
            {
                Id = k.Id, Ad = f.Metin("ad"), OlayTuru = f.SeciliMetin("tur"), MinTutarKurus = f.Para("min"),
                CariId = f.SeciliId("cari"), Eylem = f.SeciliMetin("eylem"), AtananId = f.SeciliId("atanan"),
                Sablon = f.Metin("sablon"), SonGun = (int)f.Miktar("gun"), Aktif = f.Onay("aktif"),
            });
            Bildirim.Goster("Kural kaydedildi; sonraki taramada çalışır.", BildirimTuru.Olumlu);
            return true;
        });
    }
}
