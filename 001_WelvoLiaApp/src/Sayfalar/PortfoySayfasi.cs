/*
 * Shows the office's property portfolio in a table and opens side panels for editing listings,
 * rent tracking, rent payments, photos, viewings and deal closing. Every read and write goes
 * through an EmlakServisi that the S property builds anew on each access over Db and O. Yenile
 * refills the account-name map _c, which the table columns and detail panels read to turn stored
 * account ids into names. Write actions appear only when the user has the matching permission.
 * Each form saves in a FormPaneli callback, which returns true to accept the form or false to keep
 * it open.
 */
using System.IO;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;


namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Emlak ofisinin portföyü — satılık ve kiralık mülkler, mal sahibi, yetki sözleşmesi, eşleşme,
/// gösterim takvimi ve işlem kapanışı (komisyon faturası).
/// </summary>
public sealed class PortfoySayfasi : Sayfa
{
    /// <summary>
    /// Main portfolio table; its columns are set once in Kur and its rows are reloaded by Yenile.
    /// </summary>
    private readonly Tablo _t = new();
    private readonly TextBlock _ozet = Ui.Metin("", 12, "Metin3");
    /// <summary>
    /// When true, Portfoyler is asked to include closed portfolios as well; the "Kapananlar da"
    /// action flips it.
    /// </summary>
    private bool _hepsi;
    /// <summary>
    /// Account id to name map, rebuilt on every Yenile; lookups fall back to an empty string when
    /// an id is absent.
    /// </summary>
    private Dictionary<int, string> _c = new();

    public PortfoySayfasi() : base("Portföy", "Satılık ve kiralık portföy, mal sahibi ve yetki sözleşmesi, eşleşen müşteri talepleri, gösterimler ve işlem kapanışı (komisyon faturası).") { }

    /// <summary>
    /// Each read of S creates a new service instance, so methods that need several calls keep one
    /// in a local variable.
    /// </summary>
    private EmlakServisi S => new(Db, O);
    /// <summary>
    /// Evaluated at every use rather than cached, so each check reflects the current permission
    /// state.
    /// </summary>
    private bool EYaz => Yazabilir("emlak", "emlak.yaz");

    protected override void Kur()
    {
        // The authority end date is tinted when it falls on or before today plus 15 days and the
        // portfolio is not closed; past dates are tinted too. With today at 1 March, an end date
        // of 16 March is tinted and 17 March is not.
        _t.Kolon<Portfoy>("No", x => x.No, genislik: .7)
          .Kolon<Portfoy>("İlan", x => EmlakServisi.IlanAd(x.Ilan), KolonTuru.Rozet)
          .Kolon<Portfoy>("Başlık", x => x.Baslik, genislik: 1.8)
          .Kolon<Portfoy>("Bölge", x => (x.Ilce + " " + x.Mahalle).Trim())
          .Kolon<Portfoy>("m²", x => x.M2, KolonTuru.Sayi)
          .Kolon<Portfoy>("Oda", x => x.Oda, genislik: .5)
          .Kolon<Portfoy>("Fiyat", x => x.FiyatKurus, KolonTuru.Para)
          .Kolon<Portfoy>("Mal sahibi", x => x.SahipCariId is int s ? _c.GetValueOrDefault(s, "") : "")
          .Kolon<Portfoy>("Yetki bitişi", x => x.YetkiBitis, KolonTuru.Tarih,
              renk: x => x.YetkiBitis is { } b && b <= O.Saat.Bugun.AddDays(15) && x.Durum != PortfoyDurumu.Kapandi ? "#33EF5F57" : null)
          .Kolon<Portfoy>("Durum", x => EmlakServisi.DurumAd(x.Durum), KolonTuru.Rozet);
        // Opening a row shows the detail panel for that portfolio.
        _t.Acildi += o => Ac((Portfoy)o);

        // A new portfolio starts with type "Daire" so the type selection has a preset value.
        if (EYaz) Eylem("+ Portföy", () => Formu(new Portfoy { Tur = "Daire" }), "BirincilDugme");
        // Each press flips the flag and reloads, so a second press hides closed portfolios again.
        Eylem("Kapananlar da", () => { _hepsi = !_hepsi; Yenile(); });
        Eylem("Kira takibi", KiraTakibi);
        Icerik(ListeDuzeni(_t, _ozet));
    }

    /// <summary>
    /// Lists the rent-tracking records from the service; opening a row passes its underlying
    /// KiraTakip to KiraDetay.
    /// </summary>
    private void KiraTakibi()
    {
        var t = new Tablo()
            .Kolon<KiraTakipSatir>("Mülk", x => x.Portfoy, genislik: 1.6)
            .Kolon<KiraTakipSatir>("Kiracı", x => x.Kiraci, genislik: 1.2)
            .Kolon<KiraTakipSatir>("Aylık", x => x.Takip.AylikKurus, KolonTuru.Para)
            .Kolon<KiraTakipSatir>("Gün", x => x.Takip.OdemeGunu, KolonTuru.Sayi, genislik: .4)
            .Kolon<KiraTakipSatir>("Geciken ay", x => x.GecikenAy, KolonTuru.Sayi, genislik: .6,
                renk: x => x.GecikenAy > 0 ? "#33EF5F57" : null)
            .Kolon<KiraTakipSatir>("Borç", x => x.Borc, KolonTuru.Para)
            .Kolon<KiraTakipSatir>("Uyarı", x => x.Uyari, genislik: 1.6, renk: x => x.Uyari != "" ? "#33F5A524" : null);
        t.Doldur(S.KiraTakipleri());
        t.Grid.MaxHeight = 440;
        t.Acildi += o => KiraDetay(((KiraTakipSatir)o).Takip);
        PanelGenislik = 940;
        // Only users with write permission get the add button; a new record starts today with
        // payment day 1.
        PanelAc("Kira takibi", Ui.Dikey(Ui.Metin("Yönetimini üstlendiğiniz kiralık mülklerde kiracının aylık ödemeleri. Bu liste muhasebe kaydı değildir (kira mal sahibinindir); tahsil edip mal sahibine aktarıyorsanız ön muhasebede ayrıca kaydedin.", 12, "Metin3"), Ui.Bosluk(), t.Grid),
            EYaz ? new[] { Ui.Dugme("+ Kira takibi", () => KiraFormu(new KiraTakip { Baslangic = Bugun, OdemeGunu = 1 }), "BirincilDugme") } : Array.Empty<Button>());
    }

    /// <summary>
    /// Serves both new and existing rent-tracking records; an Id of 0 means new.
    /// </summary>
    private void KiraFormu(KiraTakip k)
    {
        // Only rental listings are offered, and closed ones are included through the true
        // argument.
        var ilanlar = S.Portfoyler(true).Where(x => x.Ilan == IlanTuru.Kiralik).Select(x => new Secenek(x.Id, x.No + " " + x.Baslik)).ToList();
        // Zero ids and amounts are passed as null so the fields open empty instead of showing 0.
        var f = new Form()
            .Secim("p", "Kiralık mülk", ilanlar, k.PortfoyId == 0 ? null : k.PortfoyId, true, true, "", true, false)
            .Secim("c", "Kiracı", HizmetOrtak.Cariler(), k.KiraciCariId == 0 ? null : k.KiraciCariId, true, true, "", true, false)
            .Para("kira", "Aylık kira", k.AylikKurus == 0 ? null : k.AylikKurus, zorunlu: true)
            .Sayi("gun", "Ödeme günü (1–28)", k.OdemeGunu, zorunlu: true)
            .Tarih("bas", "Sözleşme başlangıcı", k.Baslangic, zorunlu: true)
            .Tarih("bit", "Sözleşme bitişi", k.Bitis)
            .Onay("aktif", "Aktif", k.Id == 0 || k.Aktif)
            .CokSatir("not", "Not", k.Not);
        FormPaneli(k.Id == 0 ? "Yeni kira takibi" : "Kira takibi", f, () =>
        {
            // The Value reads on the selections depend on both being required in the form; an
            // empty payment-day field falls back to 1.
            S.KiraTakipKaydet(new KiraTakip
            {
                Id = k.Id,
                PortfoyId = f.SeciliId("p")!.Value,
                KiraciCariId = f.SeciliId("c")!.Value,
                AylikKurus = f.Para("kira"),
                OdemeGunu = f.Sayi("gun") ?? 1,
                Baslangic = f.TarihZorunlu("bas"),
                Bitis = f.Tarih("bit"),
                Aktif = f.Onay("aktif"),
                Not = f.Metin("not"),
            });
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            // The list is rebuilt after this callback returns, so the reopened panel shows the
            // saved record.
            Dispatcher.BeginInvoke(KiraTakibi);
            return true;
        }, "Kaydet");
    }

    /// <summary>
    /// Shows the periods of one rent-tracking record, and with write permission lets a payment be
    /// recorded on an unpaid period.
    /// </summary>
    private void KiraDetay(KiraTakip k)
    {
        var t = new Tablo()
            .Kolon<KiraDonem>("Dönem", x => x.Donem.ToString("MM.yyyy"))
            .Kolon<KiraDonem>("Vade", x => x.Vade, KolonTuru.Tarih)
            .Kolon<KiraDonem>("Beklenen", x => x.Beklenen, KolonTuru.Para)
            .Kolon<KiraDonem>("Ödenen", x => x.Odenen, KolonTuru.Para)
            .Kolon<KiraDonem>("Durum", x => x.Odenen >= x.Beklenen ? "Ödendi" : x.Gecikti ? "GECİKTİ" : "Bekliyor",
                KolonTuru.Rozet, genislik: .8, renk: x => x.Gecikti ? "#33EF5F57" : null);
        var d = S.KiraDonemleri(k.Id);
        // Reverses the list from KiraDonemleri in place before filling the table.
        d.Reverse();
        t.Doldur(d);
        t.Grid.MaxHeight = 460;
        // The payment handler is attached only with write permission; fully paid periods return
        // without opening a form.
        if (EYaz) t.Acildi += o =>
        {
            var x = (KiraDonem)o;
            if (x.Odenen >= x.Beklenen) return;
            var f = new Form()
                .SaltOkunur("Dönem", x.Donem.ToString("MM.yyyy"))
                .Para("tutar", "Tutar", x.Beklenen - x.Odenen, zorunlu: true)
                .Tarih("t", "Ödeme tarihi", Bugun, zorunlu: true)
                .Metin("y", "Yöntem", "Havale")
                .Metin("not", "Not", "");
            FormPaneli("Kira ödemesi", f, () =>
            {
                S.KiraOdemeYaz(k.Id, x.Donem, f.Para("tutar"), f.TarihZorunlu("t"), f.Metin("y"), f.Metin("not"));
                Bildirim.Goster("Ödeme yazıldı.", BildirimTuru.Olumlu);
                // Reopens this detail panel after the callback returns, so the new payment
                // appears.
                Dispatcher.BeginInvoke(() => KiraDetay(k));
                return true;
            }, "Kaydet");
        };
        PanelGenislik = 700;
        PanelAc("Kira ödemeleri",
            Ui.Dikey(Ui.Metin("Ödenmemiş döneme tıklayıp ödemeyi yazın. Kısmi ödeme yazılabilir; bir döneme aylık kiradan fazlası yazılamaz.", 12, "Metin3"), Ui.Bosluk(), t.Grid),
            EYaz ? new[] { Ui.Dugme("Düzenle", () => KiraFormu(k)) } : Array.Empty<Button>());
    }

    /// <summary>
    /// Reloads the account-name map and the summary line before the table, so the owner column
    /// resolves names from fresh data.
    /// </summary>
    public override void Yenile()
    {
        var s = S;
        // Read without change tracking; only the id and name of each account are kept.
        _c = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        var o = s.Ozet();
        s.YetkisiBitecekler(15);
        // The expiring-authority part is added only when its count is above zero.
        _ozet.Text = $"{o.AktifSatilik} satılık · {o.AktifKiralik} kiralık · {o.AcikTalep} açık talep · bu ay {o.BuAyGosterim} gösterim, {o.BuAyIslem} işlem" + (o.YetkisiBitecek > 0 ? $" · {o.YetkisiBitecek} yetki sözleşmesi bitiyor" : "");
        _t.Doldur(s.Portfoyler(_hepsi));
    }

    public override void Yeni()
    {
        // Does nothing for users without write permission.
        if (EYaz) Formu(new Portfoy { Tur = "Daire" });
    }

    /// <summary>
    /// Creates or edits a portfolio; p.Id of 0 means new, and the saved record comes back from
    /// PortfoyKaydet.
    /// </summary>
    private void Formu(Portfoy p)
    {
        var f = new Form()
            .Secim("ilan", "İlan", new[] { IlanTuru.Satilik, IlanTuru.Kiralik }.Select(x => new Secenek(x, EmlakServisi.IlanAd(x))), p.Ilan, true, false, "", false, false)
            .Secim("tur", "Mülk türü", EmlakServisi.Turler.Select(x => new Secenek(x, x)), p.Tur, true, false, "", false, false)
            .Metin("baslik", "Başlık", p.Baslik, zorunlu: true)
            .Metin("il", "İl", p.Il)
            .Metin("ilce", "İlçe", p.Ilce, zorunlu: true)
            .Metin("mah", "Mahalle", p.Mahalle)
            .CokSatir("adres", "Açık adres", p.Adres)
            .Miktar("m2", "m²", p.M2 == 0 ? null : p.M2)
            .Metin("oda", "Oda (ör. 3+1)", p.Oda)
            .Sayi("kat", "Kat", p.Kat)
            .Sayi("yas", "Bina yaşı", p.BinaYasi)
            .Para("fiyat", "Fiyat (satış bedeli / aylık kira)", p.FiyatKurus == 0 ? null : p.FiyatKurus, true)
            .Secim("sahip", "Mal sahibi", HizmetOrtak.Cariler(), p.SahipCariId, false, true, "", true, false)
            .Tarih("yetki", "Yetki sözleşmesi bitişi", p.YetkiBitis)
            .Miktar("kom", "Komisyon % (satışta taraf başına; boş = %2)", p.KomisyonYuzde == 0 ? null : p.KomisyonYuzde)
            .Secim("durum", "Durum", new[] { PortfoyDurumu.Aktif, PortfoyDurumu.Opsiyonlu, PortfoyDurumu.Pasif }.Select(x => new Secenek(x, EmlakServisi.DurumAd(x))), p.Durum == PortfoyDurumu.Kapandi ? PortfoyDurumu.Aktif : p.Durum, true, false, "", false, false)
            .CokSatir("not", "Not", p.Not);

        // Existing portfolios are titled by their number.
        FormPaneli(p.Id == 0 ? "Yeni portföy" : p.No, f, () =>
        {
            var k = S.PortfoyKaydet(new Portfoy
            {
                Id = p.Id,
                Ilan = f.Secili<IlanTuru>("ilan"),
                Tur = f.SeciliMetin("tur"),
                Baslik = f.Metin("baslik"),
                Il = f.Metin("il"),
                Ilce = f.Metin("ilce"),
                Mahalle = f.Metin("mah"),
                Adres = f.Metin("adres"),
                M2 = f.Miktar("m2"),
                Oda = f.Metin("oda"),
                Kat = f.Sayi("kat"),
                BinaYasi = f.Sayi("yas"),
                FiyatKurus = f.Para("fiyat"),
                SahipCariId = f.SeciliId("sahip"),
                YetkiBitis = f.Tarih("yetki"),
                KomisyonYuzde = f.Miktar("kom"),
                Durum = f.Secili<PortfoyDurumu>("durum"),
                Not = f.Metin("not"),
            });
            // After saving, the service is asked for open demands matching the saved portfolio,
            // and their count is added to the message.
            var es = S.Eslesmeler(portfoyId: k.Id).Count;
            Bildirim.Goster(k.No + " kaydedildi" + (es > 0 ? $" · {es} açık talep eşleşiyor" : ""), BildirimTuru.Olumlu);
            return true;
        }, "Kaydet");
    }

    /// <summary>
    /// Builds the detail panel: headline facts, matching demands, viewings, and buttons that depend
    /// on status and permissions.
    /// </summary>
    private void Ac(Portfoy p)
    {
        var s = S;
        var icerik = Ui.Dikey(
            Ui.Metin($"{EmlakServisi.IlanAd(p.Ilan)} {p.Tur} · {p.Baslik}", 14, "Metin", FontWeights.SemiBold),
            Ui.Metin($"{p.Il} {p.Ilce} {p.Mahalle} · {p.M2:0.##} m² · {p.Oda}" +
                     (p.Kat is { } k ? $" · {k}. kat" : "") + (p.BinaYasi is { } by ? $" · {by} yaşında" : "") +
                     " · " + Para.Yaz(p.FiyatKurus) + (p.Ilan == IlanTuru.Kiralik ? "/ay" : ""), 12.5, "Metin2"),
            Ui.Metin("Mal sahibi: " + (p.SahipCariId is int sa ? _c.GetValueOrDefault(sa, "") : "—") +
                     (p.YetkiBitis is { } yb ? " · yetki " + Tarih.Yaz(yb) : ""), 12.5, "Metin2"));
        if (p.Not != "") icerik.Children.Add(Ui.Metin(p.Not, 12, "Metin3"));

        icerik.Children.Add(Ui.Metin("EŞLEŞEN TALEPLER", 11, "Metin3", FontWeights.SemiBold));
        var es = s.Eslesmeler(portfoyId: p.Id);
        foreach (var e in es)
            icerik.Children.Add(Ui.Metin($"{_c.GetValueOrDefault(e.Talep.CariId)} · puan {e.Puan}" +
                (e.Uymayan.Count > 0 ? " · uymayan: " + string.Join(", ", e.Uymayan) : ""), 12.5, "Metin2"));
        if (es.Count == 0) icerik.Children.Add(Ui.Metin("Eşleşen açık talep yok.", 12, "Metin3"));

        icerik.Children.Add(Ui.Metin("GÖSTERİMLER", 11, "Metin3", FontWeights.SemiBold));
        foreach (var g in s.Gosterimler(portfoyId: p.Id))
        {
            var satir = Ui.Metin($"{g.Zaman:dd.MM.yyyy HH\\:mm} · {_c.GetValueOrDefault(g.CariId)} · {(g.Sonuc == "" ? "sonuç yok" : g.Sonuc)}" +
                (g.Danisman != "" ? " · " + g.Danisman : "") + (g.Not != "" ? " — " + g.Not : ""), 12, "Metin2");
            // The id is copied into a local so each row's button exports the document for its own
            // viewing.
            int gid = g.Id;
            // The viewing-document button is added only when the user has the "disa.aktar" right;
            // otherwise the text line stands alone.
            icerik.Children.Add(Var("disa.aktar") ? Ui.Yatay(satir,
                Ui.Dugme("Yer gösterme belgesi…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).YerGostermeBelgesi(gid), "Yer gösterme belgesi", "pdf"))) : satir);
        }

        var dugmeler = new List<Button>();
        // Viewing, closing and editing are offered only with write permission and only for Active
        // or Optioned portfolios.
        if (EYaz && p.Durum is PortfoyDurumu.Aktif or PortfoyDurumu.Opsiyonlu)
        {
            dugmeler.Add(Ui.Dugme("+ Gösterim", () =>
            {
                var f = new Form()
                    .Secim("cari", "Müşteri", HizmetOrtak.Cariler(), es.FirstOrDefault()?.Talep.CariId, true, true, "", true, false)
                    .Tarih("t", "Tarih", O.Saat.Bugun, zorunlu: true)
                    .Saat("s", "Saat", new TimeOnly(14, 0), zorunlu: true)
                    .Metin("dan", "Danışman", O.Kullanici.AdSoyad)
                    .Secim("sonuc", "Sonuç", EmlakServisi.Sonuclar.Select(x => new Secenek(x, x)), null, false, true, "Gösterim yapıldıysa", false, false)
                    .CokSatir("not", "Not");
                FormPaneli("Gösterim · " + p.No, f, () =>
                {
                    int cari = f.SeciliId("cari")!.Value;
                    S.GosterimKaydet(new Gosterim
                    {
                        PortfoyId = p.Id,
                        CariId = cari,
                        TalepId = es.FirstOrDefault(x => x.Talep.CariId == cari)?.Talep.Id,
                        Zaman = f.TarihZorunlu("t").ToDateTime(f.Saat("s") ?? new(14, 0)),
                        Danisman = f.Metin("dan"),
                        Sonuc = f.SeciliMetin("sonuc"),
                        Not = f.Metin("not"),
                    });
                    Bildirim.Goster("Gösterim kaydedildi.", BildirimTuru.Olumlu);
                    return true;
                }, "Kaydet");
            }));
            // Closing the deal also needs the "emlak.komisyon" right, so it can be withheld from
            // users who may otherwise edit.
            if (Yazabilir("emlak", "emlak.komisyon"))
                dugmeler.Add(Ui.Dugme(p.Ilan == IlanTuru.Satilik ? "Satıldı" : "Kiralandı", () => Kapat(p), "BirincilDugme"));
            dugmeler.Add(Ui.Dugme("Düzenle", () => Formu(p)));
        }
        // Available to every user; actions that change photos are gated inside the photos panel.
        dugmeler.Add(Ui.Dugme("Görseller", () => Gorseller(p), "HayaletDugme"));
        PanelGenislik = 620;
        PanelAc(p.No, new ScrollViewer { Content = icerik, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, dugmeler.ToArray());
    }

    /// <summary>
    /// Portföyün görselleri — dosya yolu olarak kaydedilir.
    /// İlk sıradaki kapaktır.
    /// </summary>
    private void Gorseller(Portfoy p)
    {
        var t = new Tablo()
            .Kolon<PortfoyGorsel>("Sıra", x => x.Sira, KolonTuru.Sayi, genislik: .4)
            .Kolon<PortfoyGorsel>("Dosya", x => Path.GetFileName(x.Yol), genislik: 1.6)
            .Kolon<PortfoyGorsel>("Durum", x => File.Exists(x.Yol) ? "" : "Bu bilgisayarda yok",
                KolonTuru.Rozet, renk: x => !File.Exists(x.Yol) ? "#33F5A524" : null);
        t.Doldur(S.Gorseller(p.Id));
        t.Grid.MaxHeight = 420;
        t.Acildi += o =>
        {
            var g = (PortfoyGorsel)o;
            var d = new List<Button>
            {
                Ui.Dugme("Aç", () =>
                {
                    // A missing file raises a business-rule error instead of starting a process.
                    if (File.Exists(g.Yol))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(g.Yol) { UseShellExecute = true });
                    else throw new IsKuraliHatasi("Dosya bu bilgisayarda bulunamadı: " + g.Yol);
                }, "BirincilDugme"),
            };
            if (EYaz)
            {
                // After changing the cover or removing a photo, the panel is rebuilt so the order
                // and list are current.
                d.Add(Ui.Dugme("Kapak yap", () => { S.GorselKapak(g.Id); Gorseller(p); }));
                d.Add(Ui.Dugme("Kaldır", () =>
                {
                    if (!Ui.Onayla("Görsel kaldırılsın mı?", "Dosyanın kendisi silinmez, yalnız listeden çıkar.", evet: "Kaldır"))
                        return;
                    S.GorselSil(g.Id);
                    Gorseller(p);
                }, "TehlikeDugme"));
            }
            PanelAc(Path.GetFileName(g.Yol), Ui.Metin(g.Yol, 12, "Metin3"), d.ToArray());
        };
        PanelGenislik = 720;
        PanelAc(p.No + " · görseller", Ui.Dikey(Ui.Metin("Fotoğraflar dosya yolu olarak kaydedilir (dosya programa kopyalanmaz). Başka bilgisayardan açmak için dosyaları ortak bir klasörde (ör. paylaşılan bulut klasörü) tutun. İlk sıradaki kapak görselidir.", 12, "Metin3"), Ui.Bosluk(), t.Grid),
            EYaz ? new[] { Ui.Dugme("Fotoğraf ekle…", () =>
            {
                var dlg = new OpenFileDialog { Filter = "Görsel|*.jpg;*.jpeg;*.png;*.webp;*.heic", Multiselect = true };
                // ShowDialog returns a nullable bool, so only an explicit confirmation adds files;
                // the count returned by GorselEkle goes into the message.
                if (dlg.ShowDialog() == true) { Bildirim.Goster($"{S.GorselEkle(p.Id, dlg.FileNames)} görsel eklendi.", BildirimTuru.Olumlu); Gorseller(p); }
            }, "BirincilDugme") } : Array.Empty<Button>());
    }

    private void Kapat(Portfoy p)
    {
        // % komisyonlu — satış bedeli önerilir, girilen tutar öneriyi geçerse uyarı (iptal edilebilir).
        var o = EmlakServisi.KomisyonOner(p, p.FiyatKurus);
        var f = new Form()
            .Secim("alici", p.Ilan == IlanTuru.Satilik ? "Alıcı" : "Kiracı", HizmetOrtak.Cariler(), null, true, true, "", true, false)
            .Para("bedel", p.Ilan == IlanTuru.Satilik ? "Satış bedeli" : "Aylık kira", p.FiyatKurus, zorunlu: true)
            .Para("ak", (p.Ilan == IlanTuru.Satilik ? "Alıcı" : "Kiracı") + " komisyonu (KDV hariç)", o.Alici, ipucu: o.Aciklama)
            .Para("sk", "Mal sahibi komisyonu (KDV hariç)", o.Satici == 0 ? null : o.Satici)
            .Sayi("kdv", "KDV %", 20, zorunlu: true)
            .CokSatir("not", "Not");
        FormPaneli("İşlem kapanışı · " + p.No, f, () =>
        {
            long bedel = f.Para("bedel"),
                 ak = f.Para("ak"),
                 sk = f.Para("sk");
            // The check is repeated with the entered price and commissions; declining the warning
            // returns false and keeps the form open.
            var uyari = EmlakServisi.KomisyonOner(p, bedel, ak, sk).Uyari;
            if (uyari != null && !Ui.Onayla("Komisyon", uyari + " Yine de kaydedilsin mi?", evet: "Kaydet"))
                return false;
            // The notification shows the total commission excluding VAT, ak plus sk, then the
            // portfolio panel is closed.
            var gf = S.IslemKapat(p.Id, f.SeciliId("alici")!.Value, bedel, ak, sk, f.Sayi("kdv") ?? 20,
                f.Metin("not"));
            Bildirim.Goster($"{gf.No} kapandı · komisyon {Para.Yaz(ak + sk)} + KDV", BildirimTuru.Olumlu);
            PanelKapat();
            return true;
        }, "Kapat");
    }
}
