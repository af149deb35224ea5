/*
 * A WPF page lists tour programs with per-tour counts and money totals, and each row opens side
 * panels for reservations, participants, payments, flight/hotel blocks, staff and visa tracking.
 * All reads and writes go through a TurServisi built from Db and O. After a write, most panels
 * rebuild themselves, either directly or through Dispatcher.BeginInvoke, so what they show is read
 * again from the service. The YTur and YFiyat permission checks decide which buttons and fields
 * appear, and a separate accounting permission gates payments.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Turlar ve kafileler — tur programı, kontenjan, rezervasyonlar (opsiyonlu /
/// kesin, odalar), katılımcı evrakı, ödeme, yolcu listesi ve blok takip.
/// </summary>
public sealed class TurlarSayfasi : Sayfa
{
    /// <summary>
    /// Main list of TurOzet rows. Opening a row shows that tour's detail panel through Ac.
    /// </summary>
    private readonly Tablo _t = new();

    public TurlarSayfasi() : base("Turlar ve kafileler", "Tur programı, kontenjan, opsiyonlu / kesin rezervasyon, katılımcı (oda, evrak), ödeme ve yolcu listesi. Kesinleşen rezervasyon ön muhasebeye satış belgesi olarak düşer.") { }

    /// <summary>
    /// Builds a new service on every access, so methods that use it many times copy it into a local
    /// first. Their button closures then share that one instance.
    /// </summary>
    private TurServisi S => new(Db, O);
    /// <summary>
    /// Checked again on every read rather than cached, so a permission change is seen the next time
    /// a panel is built.
    /// </summary>
    private bool YTur => Yazabilir("tur", "tur.yaz");
    private bool YFiyat => Yazabilir("tur", "tur.fiyat");

    protected override void Kur()
    {
        // The Boş column gets a highlight colour when no places are left (value 0). The Evrak
        // eksik column is highlighted when at least one participant's documents are missing.
        _t.Kolon<TurOzet>("Kod", x => x.Tur.Kod, genislik: 0.7)
          .Kolon<TurOzet>("Tur", x => x.Tur.Ad, genislik: 2)
          .Kolon<TurOzet>("Tür", x => x.Tur.Kategori, genislik: 1)
          .Kolon<TurOzet>("Tarih", x => $"{Tarih.Yaz(x.Tur.Baslangic)} – {Tarih.Yaz(x.Tur.Bitis)}", genislik: 1.4)
          .Kolon<TurOzet>("Kesin", x => x.Kesin, KolonTuru.Sayi)
          .Kolon<TurOzet>("Opsiyon", x => x.Opsiyon, KolonTuru.Sayi)
          .Kolon<TurOzet>("Boş", x => x.Bos, KolonTuru.Sayi, renk: x => x.Bos == 0 ? "#33FFC83D" : null)
          .Kolon<TurOzet>("Satış", x => x.Satis, KolonTuru.Para)
          .Kolon<TurOzet>("Tahsil", x => x.Tahsil, KolonTuru.Para)
          .Kolon<TurOzet>("Evrak eksik", x => x.EvrakEksik, KolonTuru.Sayi, renk: x => x.EvrakEksik > 0 ? "#33EF5F57" : null);
        // The table passes the row as object, so it is cast back to TurOzet to reach its
        // TurProgram.
        _t.Acildi += o => Ac(((TurOzet)o).Tur);
        // The new-tour defaults start 14 days and end 16 days from today, with capacity 40, VAT 20
        // and a 3-day option. Yeni repeats the same values, so both places must be changed
        // together.
        if (YFiyat) Eylem("+ Tur", () => Formu(new TurProgram { Baslangic = Bugun.AddDays(14), Bitis = Bugun.AddDays(16), Kontenjan = 40, KdvOran = 20, OpsiyonGun = 3 }), "BirincilDugme");
        Eylem("Hatırlatmalar", () =>
        {
            var u = S.Uyarilar();
            // An empty reminder list still shows a panel, with a single placeholder line.
            PanelAc("Tur hatırlatmaları", Ui.Dikey([.. (u.Count == 0 ? ["Hatırlatma yok."] : u).Select(x => Ui.Metin(x))]));
        });
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile() => _t.Doldur(S.Ozetler());
    /// <summary>
    /// Does nothing when the user lacks the pricing permission, matching the hidden "+ Tur" button.
    /// </summary>
    public override void Yeni() { if (YFiyat) Formu(new TurProgram { Baslangic = Bugun.AddDays(14), Bitis = Bugun.AddDays(16), Kontenjan = 40, KdvOran = 20, OpsiyonGun = 3 }); }

    private void Formu(TurProgram t)
    {
        // Money fields get null instead of 0 so a zero amount shows as an empty box rather than a
        // formatted zero.
        var f = new Form()
            .Metin("ad", "Tur adı", t.Ad, true)
            .Metin("kat", "Tür (kültür, umre, yurt dışı …)", t.Kategori)
            .Tarih("bas", "Gidiş", t.Baslangic, true)
            .Tarih("bit", "Dönüş", t.Bitis, true)
            .Sayi("kont", "Kontenjan", t.Kontenjan, true)
            .Para("fiyat", "Kişi fiyatı (çift odada, KDV dahil)", t.KisiFiyatKurus == 0 ? null : t.KisiFiyatKurus, true)
            .Para("tek", "Tek oda farkı", t.TekFarkKurus == 0 ? null : t.TekFarkKurus)
            .Para("cocuk", "Çocuk indirimi", t.CocukIndirimKurus == 0 ? null : t.CocukIndirimKurus)
            .Sayi("kdv", "KDV %", t.KdvOran, true)
            .Sayi("ops", "Opsiyon süresi (gün; 0 = doğrudan kesin)", t.OpsiyonGun, true)
            .Metin("kalkis", "Kalkış yeri", t.Kalkis)
            .Metin("rehber", "Rehber", t.Rehber)
            .Onay("evrak", "Pasaport / vize gerekli", t.EvrakGerekli)
            .Secim("durum", "Durum", Enum.GetValues<TurDurumu>().Select(x => new Secenek(x, x switch { TurDurumu.Satista => "Satışta", TurDurumu.Kapali => "Satışa kapalı", TurDurumu.Tamamlandi => "Tamamlandı", _ => "İptal" })), t.Durum, true)
            .CokSatir("program", "Program", t.Program);
        FormPaneli(t.Id == 0 ? "Yeni tur" : t.Kod, f, () =>
        {
            // The Id of the passed program is copied in, so the service gets the existing key, or
            // 0 for a new tour. Blank number fields fall back to capacity 0, VAT 20 and option 0
            // days.
            S.TurKaydet(new TurProgram
            {
                Id = t.Id, Ad = f.Metin("ad"), Kategori = f.Metin("kat"), Baslangic = f.TarihZorunlu("bas"), Bitis = f.TarihZorunlu("bit"),
                Kontenjan = f.Sayi("kont") ?? 0, KisiFiyatKurus = f.Para("fiyat"), TekFarkKurus = f.Para("tek"), CocukIndirimKurus = f.Para("cocuk"), KdvOran = f.Sayi("kdv") ?? 20,
                OpsiyonGun = f.Sayi("ops") ?? 0, Kalkis = f.Metin("kalkis"), Rehber = f.Metin("rehber"), EvrakGerekli = f.Onay("evrak"), Durum = f.Secili<TurDurumu>("durum"), Program = f.Metin("program"),
            });
            Bildirim.Goster("Tur kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Ac(TurProgram t)
    {
        // Copied once so the reservation list and the passenger-list closure below use the same
        // service instance.
        var s = S;
        var govde = Ui.Dikey(
            Ui.Metin($"{t.Kategori} · {Tarih.Yaz(t.Baslangic)} – {Tarih.Yaz(t.Bitis)} · {t.Kalkis} · rehber {t.Rehber}", 12.5, "Metin2"),
            Ui.Metin($"Kişi {Para.Yaz(t.KisiFiyatKurus)} · tek farkı {Para.Yaz(t.TekFarkKurus)} · çocuk −{Para.Yaz(t.CocukIndirimKurus)} · kontenjan {t.Kontenjan}", 12.5, "Metin2"),
            Ui.Bosluk(8), Ui.Metin("REZERVASYONLAR", 11.5, "Metin3", FontWeights.SemiBold));
        foreach (var r in s.Rezervasyonlar(t.Id))
        {
            // The id is copied into a local, and the button reopens Rez with it. Rez reads the
            // reservation again instead of reusing r.
            int rid = r.Rez.Id;
            // The option date is appended only when OpsiyonBitis has a value. For example, a
            // confirmed reservation with no option date gets no "(opsiyon …)" part.
            var b = Ui.Dugme($"{r.Rez.No} · {r.Odeyen} · {r.Kisi} kişi · {TurServisi.DurumAd(r.Rez.Durum)}{(r.Rez.OpsiyonBitis is { } o ? $" (opsiyon {Tarih.Yaz(o)})" : "")} · {Para.Yaz(r.Rez.ToplamKurus)} · kalan {Para.Yaz(r.Kalan)}", () => Rez(t, rid), "HayaletDugme");
            b.HorizontalAlignment = HorizontalAlignment.Left;
            govde.Children.Add(b);
        }
        var eylem = new List<Button>();
        // New reservations can be made only on tours whose status is Satista and only by users
        // with tour write permission.
        if (YTur && t.Durum == TurDurumu.Satista) eylem.Add(Ui.Dugme("+ Rezervasyon", () => RezFormu(t), "BirincilDugme"));
        if (t.EvrakGerekli) eylem.Add(Ui.Dugme("Vize / pasaport", () => VizeTakibi(t), "HayaletDugme"));
        eylem.Add(Ui.Dugme("Uçuş / otel blokları", () => Bloklar(t), "HayaletDugme"));
        eylem.Add(Ui.Dugme("Görevliler", () => Gorevliler(t), "HayaletDugme"));
        eylem.Add(Ui.Dugme("Yolcu listesi", () =>
        {
            var rt = s.YolcuListesi(t.Id);
            // Passenger-list rows are object arrays. Only positions 0, 1 and 4 to 7 are shown as
            // columns.
            var tablo = new Tablo().Kolon<object[]>("#", x => x[0], KolonTuru.Sayi, 0.4).Kolon<object[]>("Ad soyad", x => x[1], genislik: 2).Kolon<object[]>("Oda", x => x[4]).Kolon<object[]>("Oda no", x => x[5]).Kolon<object[]>("Evrak", x => x[6]).Kolon<object[]>("Rez.", x => x[7]);
            tablo.Doldur(rt.Satirlar);
            // The width is set before PanelAc, and each panel sets its own width, such as 640 for
            // the tour panel below.
            PanelGenislik = 760;
            PanelAc(rt.Baslik, tablo.Grid);
        }));
        if (YFiyat) eylem.Add(Ui.Dugme("Düzenle", () => Formu(t)));
        PanelGenislik = 640;
        PanelAc(t.Kod + " · " + t.Ad, new ScrollViewer { Content = govde, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, eylem.ToArray());
    }

    private void RezFormu(TurProgram t)
    {
        var f = new Form()
            .Secim("cari", "Ödeyen", HizmetOrtak.Cariler(), null, true, true, "", true);
        // The discount field exists only with the pricing permission. The same check at save time
        // means the field is never read when it was not added.
        if (YFiyat) f.Para("indirim", "İndirim");
        var odaSecenek = Enum.GetValues<OdaTipi>().Select(x => new Secenek(x, TurServisi.OdaAd(x))).ToList();
        // There are six fixed participant slots, each with a name, an ID or passport number, a
        // room type defaulting to double, and a child flag.
        for (int i = 1; i <= 6; i++)
            f.Metin($"ad{i}", $"{i}. katılımcı", "")
             .Metin($"kim{i}", "T.C. / pasaport", "")
             .Secim($"oda{i}", "Oda", odaSecenek, OdaTipi.Cift)
             .Onay($"cocuk{i}", "Çocuk");
        f.CokSatir("not", "Not");
        FormPaneli("Rezervasyon · " + t.Ad, f, () =>
        {
            var kat = new List<TurKatilimci>();
            // Slots with an empty name are skipped along with their other fields. For example,
            // names only in slots 1 and 3 give two participants.
            for (int i = 1; i <= 6; i++)
            {
                var ad = f.Metin($"ad{i}");
                if (!string.IsNullOrEmpty(ad)) kat.Add(new TurKatilimci { AdSoyad = ad, KimlikNo = f.Metin($"kim{i}"), Oda = f.Secili<OdaTipi>($"oda{i}"), Cocuk = f.Onay($"cocuk{i}") });
            }
            // The payer selection is required, which the null-forgiving Value depends on. The
            // service returns the stored reservation, whose number, status and total are shown in
            // the notification.
            var r = S.RezervasyonKaydet(new TurRezervasyon
            {
                TurId = t.Id, CariId = f.SeciliId("cari")!.Value,
                IndirimKurus = YFiyat ? f.Para("indirim") : 0,
                Not = f.Metin("not"),
            }, kat);
            Bildirim.Goster($"{r.No} · {TurServisi.DurumAd(r.Durum)} · {Para.Yaz(r.ToplamKurus)}", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Rez(TurProgram t, int rid)
    {
        var s = S;
        // Reads the tour's reservations again and picks the one with this id. First throws if it
        // no longer belongs to the tour.
        var r = s.Rezervasyonlar(t.Id).First(x => x.Rez.Id == rid);
        var govde = Ui.Dikey(Ui.Metin($"{r.Odeyen} · {TurServisi.DurumAd(r.Rez.Durum)} · toplam {Para.Yaz(r.Rez.ToplamKurus)} · ödenen {Para.Yaz(r.Odenen)} · kalan {Para.Yaz(r.Kalan)}", 13, "Metin", FontWeights.SemiBold), Ui.Bosluk(6));
        foreach (var k in s.Katilimcilar(rid))
        {
            int kid = k.Id;
            var satir = Ui.Yatay(Ui.Metin($"{k.AdSoyad}{(k.Cocuk ? " (çocuk)" : "")} · {TurServisi.OdaAd(k.Oda)} oda {k.OdaNo} · evrak {(k.EvrakTamam ? "tamam" : "EKSİK")}  "));
            // Room and document edits are offered only to tour writers, and never on a cancelled
            // reservation.
            if (YTur && r.Rez.Durum != TurRezDurumu.Iptal)
            {
                // A null answer from the prompt leaves the room number unchanged. After a write
                // the panel is rebuilt so the new value appears.
                satir.Children.Add(Ui.Dugme("Oda no", () => { var n = Ui.Sor("Oda", "Oda numarası:", k.OdaNo); if (n != null) { s.OdaYaz(kid, n); Rez(t, rid); } }, "HayaletDugme"));
                // The toggle uses the document state captured when the panel was drawn. The label
                // names the action it will take, not the current state.
                satir.Children.Add(Ui.Dugme(k.EvrakTamam ? "Evrak eksik" : "Evrak tamam", () => { s.EvrakYaz(kid, !k.EvrakTamam); Rez(t, rid); }, "HayaletDugme"));
            }
            govde.Children.Add(satir);
        }
        var eylem = new List<Button>();
        // Confirming is possible only while the reservation is on option and the user has pricing
        // permission. Afterwards the reservation panel and the main list are both refreshed.
        if (r.Rez.Durum == TurRezDurumu.Opsiyon && YFiyat) eylem.Add(Ui.Dugme("Kesinleştir", () => { s.Kesinlestir(rid); Bildirim.Goster("Kesinleşti, satış belgesi kesildi.", BildirimTuru.Olumlu); Rez(t, rid); Yenile(); }, "BirincilDugme"));
        // Payment needs an active reservation with a positive remaining balance, tour write
        // permission and accounting write permission.
        if (r.Rez.Durum != TurRezDurumu.Iptal && r.Kalan > 0 && YTur && Yazabilir("muhasebe", "muhasebe.yaz"))
            eylem.Add(Ui.Dugme("Ödeme al", () =>
            {
                // The amount starts at the remaining balance and the method defaults to bank
                // transfer.
                var f = new Form().Secim("hesap", "Kasa / banka", HizmetOrtak.Hesaplar(), null, true, true).Para("tutar", "Tutar", r.Kalan, true).Secim("yontem", "Yöntem", new[] { new Secenek("Nakit", "Nakit"), new Secenek("Kart", "Kredi kartı"), new Secenek("Havale", "Havale / EFT") }, "Havale");
                // The reservation panel is rebuilt through the dispatcher, so it opens after the
                // payment form's callback has returned.
                FormPaneliAc("Ödeme", f, () => { s.OdemeAl(rid, f.SeciliId("hesap")!.Value, f.Para("tutar"), f.SeciliMetin("yontem")); Dispatcher.BeginInvoke(() => Rez(t, rid)); return true; }, "Al");
            }));
        // A blank or whitespace reason cancels nothing. On success the service's returned message
        // is shown, the panel closes and the list is refreshed.
        if (r.Rez.Durum != TurRezDurumu.Iptal && YTur) eylem.Add(Ui.Dugme("İptal", () => { var n = Ui.Sor("Rezervasyon iptali", "Neden:"); if (!string.IsNullOrWhiteSpace(n)) { Bildirim.Goster(s.Iptal(rid, n), BildirimTuru.Olumlu); PanelKapat(); Yenile(); } }));
        // The voucher export is offered only with the export permission, and the document is built
        // only when the export runs.
        if (Var("disa.aktar")) eylem.Add(Ui.Dugme("Voucher…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).TurVoucher(r.Rez.Id), "Voucher " + r.Rez.No)));
        PanelAc(r.Rez.No, new ScrollViewer { Content = govde, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, eylem.ToArray());
    }

    private void Bloklar(TurProgram t)
    {
        // The Uyarı column is coloured whenever the service sends a non-empty warning for the
        // block.
        var tablo = new Tablo()
            .Kolon<BlokSatir>("Tür", x => TurServisi.BlokAd(x.Blok.Tur), genislik: 0.5)
            .Kolon<BlokSatir>("Havayolu / otel", x => x.Blok.Ad, genislik: 1.3)
            .Kolon<BlokSatir>("Detay", x => x.Blok.Detay, genislik: 1.3)
            .Kolon<BlokSatir>("Tarih", x => x.Blok.Baslangic, KolonTuru.Tarih)
            .Kolon<BlokSatir>("Çıkış", x => x.Blok.Bitis, KolonTuru.Tarih)
            .Kolon<BlokSatir>("Kontenjan", x => x.Blok.Kontenjan, KolonTuru.Sayi, 0.6)
            .Kolon<BlokSatir>("Kullanılan", x => x.Kullanilan, KolonTuru.Sayi, 0.6)
            .Kolon<BlokSatir>("Opsiyon", x => x.Blok.OpsiyonTarihi, KolonTuru.Tarih)
            .Kolon<BlokSatir>("Uyarı", x => x.Uyari, genislik: 1.8, renk: x => x.Uyari != "" ? "#33F5A524" : null);
        tablo.Doldur(S.Bloklar(t.Id));
        tablo.Grid.MaxHeight = 440;
        // Existing blocks can be opened for editing only by tour writers. Others see the table
        // read-only.
        if (YTur) tablo.Acildi += o => BlokFormu(t, ((BlokSatir)o).Blok);
        PanelGenislik = 980;
        PanelAc(t.Kod + " · uçuş / otel blokları", Ui.Dikey(
            Ui.Metin("Kullanılan: uçuşta kesin + opsiyon rezervasyonlardaki katılımcı sayısı, otelde oda tipine göre oda sayısı (tek 1, çift 2, üç 3, dört 4 kişi). Opsiyon = havayolu / otele isim listesi ya da kesinleştirme son günü. Havayolu / otel sistemine bağlantı yoktur.", 12, "Metin3"),
            Ui.Bosluk(6), tablo.Grid),
            YTur ? [Ui.Dugme("+ Uçuş", () => BlokFormu(t, new TurBlok { TurId = t.Id, Tur = BlokTuru.Ucus, Baslangic = t.Baslangic }), "BirincilDugme"),
                    Ui.Dugme("+ Otel", () => BlokFormu(t, new TurBlok { TurId = t.Id, Tur = BlokTuru.Otel, Baslangic = t.Baslangic, Bitis = t.Bitis }))] : []);
    }

    private void BlokFormu(TurProgram t, TurBlok b)
    {
        // This flag switches the labels and example hints, and it leaves out the check-out date
        // for flights. Bitis is saved as null for flights.
        bool ucus = b.Tur == BlokTuru.Ucus;
        var f = new Form()
            .Metin("ad", ucus ? "Havayolu" : "Otel", b.Ad, true)
            .Metin("detay", ucus ? "Uçuş no / güzergâh" : "Şehir / oda tipi", b.Detay, false, ucus ? "ör. TK 108 İST → MED" : "ör. Mekke, 4 kişilik")
            .Tarih("bas", ucus ? "Uçuş tarihi" : "Giriş", b.Baslangic);
        if (!ucus) f.Tarih("bit", "Çıkış", b.Bitis);
        // A capacity of 0 is shown as empty, and the field is required, so a saved block is never
        // left without a value.
        f.Sayi("kon", ucus ? "Koltuk" : "Oda", b.Kontenjan == 0 ? null : b.Kontenjan, true).Tarih("ops", "Opsiyon / isim listesi son günü", b.OpsiyonTarihi).CokSatir("not", "Not", b.Not);
        // Delete appears only for saved blocks and asks for confirmation. It then closes the form
        // and reopens the block list through the dispatcher.
        var eylem = b.Id == 0 ? [] : new[] { Ui.Dugme("Sil", () => { if (Ui.Onayla("Blok silinsin mi?", b.Ad + " " + b.Detay, "Sil", false)) { S.BlokSil(b.Id); PanelKapat(); Dispatcher.BeginInvoke(() => Bloklar(t)); } }, "TehlikeDugme") };
        FormPaneli(b.Id == 0 ? (ucus ? "Yeni uçuş bloğu" : "Yeni otel bloğu") : b.Ad, f, () =>
        {
            var s = S;
            // The block's type comes from the passed block, so the form never changes a flight
            // into a hotel or back.
            s.BlokKaydet(new TurBlok { Id = b.Id, TurId = t.Id, Tur = b.Tur, Ad = f.Metin("ad"), Detay = f.Metin("detay"), Baslangic = f.Tarih("bas"), Bitis = ucus ? null : f.Tarih("bit"), Kontenjan = f.Sayi("kon") ?? 0, OpsiyonTarihi = f.Tarih("ops"), Not = f.Metin("not") });
            Bildirim.Goster("Blok kaydedildi.", BildirimTuru.Olumlu);
            Dispatcher.BeginInvoke(() => Bloklar(t));
            return true;
        }, "Kaydet", null, null, eylem);
    }

    private void Gorevliler(TurProgram t)
    {
        var tablo = new Tablo().Kolon<TurGorevli>("Ad soyad", x => x.AdSoyad, genislik: 1.5)
                               .Kolon<TurGorevli>("Görev", x => x.Gorev)
                               .Kolon<TurGorevli>("Telefon", x => x.Telefon);
        tablo.Doldur(S.Gorevliler(t.Id));
        tablo.Grid.MaxHeight = 400;
        if (YTur) tablo.Acildi += o => GorevliFormu(t, (TurGorevli)o);
        PanelGenislik = 640;
        PanelAc(t.Kod + " · kafile görevlileri", Ui.Dikey(
            Ui.Metin("Görevliler tur voucher'ına adı, görevi ve telefonuyla yazılır.", 12, "Metin3"),
            Ui.Bosluk(6), tablo.Grid),
            YTur ? [Ui.Dugme("+ Görevli", () => GorevliFormu(t, new TurGorevli { TurId = t.Id, Gorev = TurServisi.Gorevler[0] }), "BirincilDugme")] : []);
    }

    private void GorevliFormu(TurProgram t, TurGorevli g)
    {
        // Staff choices are read directly from the context without tracking, sorted by name, and
        // kept as id/name options.
        var per = Db.Personeller.AsNoTracking().OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList();
        var f = new Form()
            .Secim("per", "Personel (isteğe bağlı)", per, g.PersonelId, false, true, "", true)
            .Metin("ad", "Ad soyad", g.AdSoyad, false, "personel seçilirse boş bırakılabilir")
            .Secim("gorev", "Görev", TurServisi.Gorevler.Select(x => new Secenek(x, x)), g.Gorev, true)
            .Metin("tel", "Telefon", g.Telefon);
        // Delete follows the same pattern as blocks: it exists only for saved entries, asks for
        // confirmation, then rebuilds the staff list.
        var eylem = g.Id == 0 ? [] : new[] { Ui.Dugme("Sil", () => { if (Ui.Onayla("Görevli silinsin mi?", g.AdSoyad, "Sil", false)) { S.GorevliSil(g.Id); PanelKapat(); Dispatcher.BeginInvoke(() => Gorevliler(t)); } }, "TehlikeDugme") };
        FormPaneli(g.Id == 0 ? "Yeni görevli" : g.AdSoyad, f, () =>
        {
            // An unselected role is stored as an empty string rather than null.
            S.GorevliKaydet(new TurGorevli { Id = g.Id, TurId = t.Id, PersonelId = f.SeciliId("per"), AdSoyad = f.Metin("ad"), Gorev = f.Secili<string>("gorev") ?? "", Telefon = f.Metin("tel") });
            Bildirim.Goster("Görevli kaydedildi.", BildirimTuru.Olumlu);
            Dispatcher.BeginInvoke(() => Gorevliler(t));
            return true;
        }, "Kaydet", null, null, eylem);
    }

    private void VizeTakibi(TurProgram t)
    {
        var tablo = new Tablo()
            .Kolon<VizeSatir>("Rezervasyon", x => x.Rezervasyon, genislik: 0.8)
            .Kolon<VizeSatir>("Katılımcı", x => x.Katilimci.AdSoyad, genislik: 1.6)
            .Kolon<VizeSatir>("Vize", x => TurServisi.VizeAd(x.Vize?.Durum ?? VizeDurumu.Bekliyor), KolonTuru.Rozet, 0.8,
                renk: x => x.Vize?.Durum == VizeDurumu.Onaylandi ? "#223FBF7F" : x.Vize?.Durum == VizeDurumu.Reddedildi ? "#33EF5F57" : null)
            .Kolon<VizeSatir>("Pasaport bitiş", x => x.Vize?.PasaportBitis, KolonTuru.Tarih)
            .Kolon<VizeSatir>("Uyarı", x => x.Uyari, genislik: 2.4, renk: x => x.Uyari != "" ? "#33F5A524" : null);
        tablo.Doldur(S.VizeListesi(t.Id));
        tablo.Grid.MaxHeight = 460;
        // The handler is always attached, but it returns at once without tour write permission, so
        // read-only users can browse but not edit.
        tablo.Acildi += o => {
            if (!YTur)
                return;
            // A participant with no visa record gets a new TurVize tied to their id, so the form
            // opens with that record's defaults.
            var r = (VizeSatir)o; var b = r.Vize ?? new TurVize { KatilimciId = r.Katilimci.Id };
            var f = new Form()
                .SaltOkunur("Katılımcı", r.Katilimci.AdSoyad)
                .Secim("durum", "Vize durumu", Enum.GetValues<VizeDurumu>().Select(x => new Secenek(x, TurServisi.VizeAd(x))), b.Durum, true)
                .Tarih("pas", "Pasaport bitiş", b.PasaportBitis)
                .Tarih("bas", "Başvuru tarihi", b.BasvuruTarihi)
                .Tarih("son", "Sonuç tarihi", b.SonucTarihi)
                .CokSatir("not", "Not", b.Not);
            FormPaneli("Vize / pasaport", f, () =>
            {
                // No record Id is passed, only the participant id, so the service gets the
                // participant id as the key of the visa record to save.
                S.VizeKaydet(new TurVize
                {
                    KatilimciId = r.Katilimci.Id, Durum = f.Secili<VizeDurumu>("durum"),
                    PasaportBitis = f.Tarih("pas"), BasvuruTarihi = f.Tarih("bas"), SonucTarihi = f.Tarih("son"), Not = f.Metin("not")
                });
                // The visa table is rebuilt through the dispatcher so the updated status and
                // warning show after the form closes.
                Dispatcher.BeginInvoke(() => VizeTakibi(t));
                return true;
            });
        };
        PanelGenislik = 900;
        PanelAc(t.Kod + " · vize / pasaport", Ui.Dikey(
            Ui.Metin($"Pasaport, tur bitişinden en az {6} ay sonrasına kadar geçerli olmalı (yaygın kural; ülkeye göre değişir). Kalkışa 14 gün kala onaylanmamış vize uyarı verir. Konsolosluk / e-vize sistemine bağlantı yoktur.", 12, "Metin3"),
            Ui.Bosluk(6), tablo.Grid));
    }
}
