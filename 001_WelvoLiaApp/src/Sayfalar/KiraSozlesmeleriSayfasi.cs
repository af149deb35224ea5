/*
 * Shows the rental page: a table of rental contracts, a daily summary line, and side panels for
 * units, drivers and this month's occupancy. Yenile rebuilds the unit map `_b` and the
 * customer-name map `_c`. The table's column lambdas and Ac read those maps, so names show up only
 * after a refresh. Opening a row calls Ac, which offers actions by contract status: Rezerve gets
 * checkout, edit and cancel, and Aktif gets return. Writes are gated by KYaz, and price fields by
 * the separate "kira.fiyat" right.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>Kiralama: sözleşmeler ve birimler; çıkış/dönüş, birim durumu.</summary>
public sealed class KiraSozlesmeleriSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly TextBlock _ozet = Ui.Metin("", 12, "Metin3");
    /// <summary>
    /// Unit lookup keyed by Id. Both maps start empty and are replaced as a whole in Yenile, so the
    /// Birim and Müşteri columns render empty strings until then.
    /// </summary>
    private Dictionary<int, KiralikBirim> _b = [];
    private Dictionary<int, string> _c = [];

    public KiraSozlesmeleriSayfasi() : base("Kiralama", "Rezervasyon, çıkış ve dönüş tutanağı (sayaç, yakıt, hasar). Dönüşte gün, gecikme, km aşımı ve hasar hesaplanır; satış belgesi kesilir.") { }
    /// <summary>
    /// Each access builds a new service over the current Db and O. Methods that call S several
    /// times work with separate instances, while Yenile reads it once into a local.
    /// </summary>
    private KiralamaServisi S => new(Db, O);

    /// <summary>
    /// Evaluated on every access, so the permission is re-checked each time a button or form is
    /// built.
    /// </summary>
    private bool KYaz => Yazabilir("kiralama", "kira.yaz");

    protected override void Kur()
    {
        _t.Kolon<KiraSozlesme>("No", x => x.No, KolonTuru.Metin, .8)
          .Kolon<KiraSozlesme>("Birim", x => _b.TryGetValue(x.BirimId, out KiralikBirim? b) ? b.Kod + " " + b.Ad : "", KolonTuru.Metin, 1.6)
          .Kolon<KiraSozlesme>("Müşteri", x => _c.GetValueOrDefault(x.CariId, ""), KolonTuru.Metin, 1.4)
          .Kolon<KiraSozlesme>("Başlangıç", x => x.Baslangic, KolonTuru.TarihSaat)
          .Kolon<KiraSozlesme>("Dönüş", x => x.Donus ?? x.PlanlananBitis, KolonTuru.TarihSaat,
              renk: x => x.Durum == KiraDurumu.Aktif && x.PlanlananBitis < O.Saat.Simdi ? "#33EF5F57" : null)
          .Kolon<KiraSozlesme>("Gün", x => x.Gun, KolonTuru.Sayi)
          .Kolon<KiraSozlesme>("Tutar", x => x.ToplamKurus, KolonTuru.Para)
          .Kolon<KiraSozlesme>("Durum", x => KiralamaServisi.DurumAd(x.Durum), KolonTuru.Rozet);
        // Opening a row passes the bound item, which is always a KiraSozlesme because the table is
        // filled only from Sozlesmeler.
        _t.Acildi += o => Ac((KiraSozlesme)o);

        // Default window runs from tomorrow 10:00 to four days from today at 10:00. For example,
        // at 15:00 on the 5th it gives the 6th 10:00 to the 9th 10:00. Yeni uses the same
        // defaults.
        if (KYaz) Eylem("+ Rezervasyon", () => Formu(new KiraSozlesme { Baslangic = O.Saat.Simdi.Date.AddDays(1).AddHours(10), PlanlananBitis = O.Saat.Simdi.Date.AddDays(4).AddHours(10) }), "BirincilDugme");
        Eylem("Birimler", Birimler);
        Eylem("Sürücüler", Suruculer, ipucu: "Kayıtlı sürücüler: ehliyet sınıfı / tarihi, kara liste");
        Eylem("Doluluk", () => {
            // Range is the first to the last day of the current month: for Bugun in February, bas
            // is Feb 1 and AddMonths(1).AddDays(-1) gives Feb 28 or 29.
            DateOnly bas = new(Bugun.Year, Bugun.Month, 1);
            Tablo d = new Tablo().Kolon<BirimDoluluk>("Birim", x => x.Birim.Kod + " " + x.Birim.Ad, KolonTuru.Metin, 1.8)
                .Kolon<BirimDoluluk>("Gün", x => x.KiraGun, KolonTuru.Sayi)
                .Kolon<BirimDoluluk>("Doluluk %", x => x.Yuzde, KolonTuru.Sayi)
                .Kolon<BirimDoluluk>("Gelir", x => x.Gelir, KolonTuru.Para);
            d.Doldur(S.Doluluk(bas, bas.AddMonths(1).AddDays(-1)));
            // Width is set before PanelAc so the panel opens at 700.
            PanelGenislik = 700;
            PanelAc("Bu ay doluluk", d.Grid);
        });

        Icerik(ListeDuzeni(_t, _ozet));
    }

    public override void Yenile()
    {
        KiralamaServisi s = S;
        // Maps are rebuilt before filling the table so the column lambdas resolve current unit and
        // customer names.
        _b = s.Birimler(true).ToDictionary(x => x.Id);
        _c = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        (List<KiraSozlesme> cikis, List<KiraSozlesme> donus, List<KiraSozlesme> geciken) = s.Bugunku();
        // Unit counts come from the map just loaded, so they match the table rather than the date
        // window below.
        _ozet.Text = $"Bugün {cikis.Count} çıkış · {donus.Count} dönüş · {geciken.Count} geciken · {_b.Values.Count(x => x.Durum == KiralikDurumu.Musait)} müsait / {_b.Values.Count(x => x.Durum == KiralikDurumu.Kirada)} kirada / {_b.Values.Count(x => x.Durum == KiralikDurumu.Bakimda)} bakımda";
        // Only contracts in a window from 60 days back to 120 days ahead of now are listed.
        _t.Doldur(s.Sozlesmeler(O.Saat.Simdi.AddDays(-60), O.Saat.Simdi.AddDays(120)));
    }

    public override void Yeni() { if (KYaz) Formu(new KiraSozlesme { Baslangic = O.Saat.Simdi.Date.AddDays(1).AddHours(10), PlanlananBitis = O.Saat.Simdi.Date.AddDays(4).AddHours(10) }); }

    private void Formu(KiraSozlesme k)
    {
        // Inactive (Pasif) units are excluded. The empty check before the form is built also
        // guards birimler[0] below.
        List<KiralikBirim> birimler = S.Birimler(false).Where(x => x.Durum != KiralikDurumu.Pasif).ToList();
        if (birimler.Count == 0) { Ui.Onayla("Birim yok", "Önce kiralık birim (araç / ekipman) tanımlayın: Birimler.", "Tamam", false); return; }
        // Without this right the discount field is hidden and the contract's existing discount is
        // carried over unchanged on save.
        bool fiyat = Yazabilir("kiralama", "kira.fiyat");
        Form f = new Form()
            .Secim("birim", "Birim", birimler.Select(x => new Secenek(x.Id, $"{x.Kod} {x.Ad} · {Para.Yaz(x.GunlukKurus)}/gün")), k.BirimId == 0 ? birimler[0].Id : k.BirimId, true, false, "", true, false)
            .Secim("cari", "Müşteri", HizmetOrtak.Cariler(), k.CariId == 0 ? null : k.CariId, true, true, "", true, false)
            .Secim("surucuKayit", "Kayıtlı sürücü (isteğe bağlı)", S.Suruculer().Where(x => !x.KaraListe).Select(x => new Secenek(x.Id, x.AdSoyad + (x.EhliyetSinif != "" ? " · " + x.EhliyetSinif : ""))), null, false, true, "Seçilirse sürücü adı buradan alınır; kara listedekiler listelenmez", true, false)
            .Metin("surucu", "Sürücü / teslim alan", k.Surucu)
            .Tarih("bt", "Çıkış tarihi", DateOnly.FromDateTime(k.Baslangic), true).Saat("bs", "Çıkış saati", TimeOnly.FromDateTime(k.Baslangic), true)
            .Tarih("dt", "Dönüş tarihi", DateOnly.FromDateTime(k.PlanlananBitis), true).Saat("ds", "Dönüş saati", TimeOnly.FromDateTime(k.PlanlananBitis), true);
        if (fiyat) f.Para("indirim", "İndirim", k.IndirimKurus == 0 ? null : k.IndirimKurus, false, "TL");
        FormPaneli(k.Id == 0 ? "Yeni rezervasyon" : k.No, f, () =>
        {
            // Id is copied from k, so an edit and a new reservation go through the same Rezerve
            // call. The forced non-null reads rely on both selections being marked required. A
            // picked registered driver overrides the typed name, and a missing time falls back to
            // 10:00.
            KiraSozlesme kaydet = S.Rezerve(new KiraSozlesme
            {
                Id = k.Id,
                BirimId = f.SeciliId("birim")!.Value,
                CariId = f.SeciliId("cari")!.Value,
                Surucu = f.SeciliId("surucuKayit") is int sid ? S.Suruculer().First(x => x.Id == sid).AdSoyad : f.Metin("surucu"),
                Baslangic = f.TarihZorunlu("bt").ToDateTime(f.Saat("bs") ?? new TimeOnly(10, 0)),
                PlanlananBitis = f.TarihZorunlu("dt").ToDateTime(f.Saat("ds") ?? new TimeOnly(10, 0)),
                IndirimKurus = fiyat ? f.Para("indirim") : k.IndirimKurus
            });
            // Number, days and total come from the entity Rezerve returns, not from the form
            // input.
            Bildirim.Goster($"{kaydet.No} · {kaydet.Gun} gün · {Para.Yaz(kaydet.ToplamKurus)}", BildirimTuru.Olumlu);
            return true;
        });
    }

    /// <summary>Sürücü listesi + kara liste / ehliyet kaydı.</summary>
    private void Suruculer()
    {
        Tablo t = new Tablo()
            .Kolon<KiraSurucu>("Ad soyad", x => x.AdSoyad, KolonTuru.Metin, 1.5)
            .Kolon<KiraSurucu>("Sınıf", x => x.EhliyetSinif, KolonTuru.Metin, .5)
            .Kolon<KiraSurucu>("Ehliyet tarihi", x => x.EhliyetTarihi, KolonTuru.Tarih)
            .Kolon<KiraSurucu>("Ehliyet no", x => KiralamaServisi.Maske(x.EhliyetNo), KolonTuru.Metin)
            .Kolon<KiraSurucu>("Telefon", x => x.Telefon, KolonTuru.Metin)
            .Kolon<KiraSurucu>("Durum", x => x.KaraListe ? "Kara liste" : "", KolonTuru.Rozet, .8,
                renk: x => x.KaraListe ? "#33EF5F57" : null);
        t.Doldur(S.Suruculer());
        t.Grid.MaxHeight = 440;
        // Rows open the driver form, which is read-only when KYaz is false.
        t.Acildi += o => SurucuFormu((KiraSurucu)o);
        var dugmeler = new List<Button>();
        if (KYaz) dugmeler.Add(Ui.Dugme("+ Sürücü", () => SurucuFormu(new KiraSurucu()), "BirincilDugme"));
        // Cancelled or non-numeric input fails TryParse and nothing is saved. The prompt states
        // that 0 turns the check off.
        if (KYaz) dugmeler.Add(Ui.Dugme("En az ehliyet yılı…", () => { if (int.TryParse(Ui.Sor("En az ehliyet yılı", "Kayıtlı sürücüde aranacak en az ehliyet yılı (0 = denetim yok):", S.MinEhliyetYili().ToString()), out int y)) { S.MinEhliyetYiliYaz(y); Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); } }));
        PanelGenislik = 820;
        PanelAc("Sürücüler", Ui.Dikey(Ui.Metin($"Rezervasyonda sürücü adı kayıtlı bir sürücüyle eşleşirse kara liste ve en az ehliyet yılı ({S.MinEhliyetYili()}) denetlenir. Ehliyet no listede maskelenir.", 12, "Metin3"), Ui.Bosluk(6), t.Grid), [.. dugmeler]);
    }

    private void SurucuFormu(KiraSurucu k)
    {
        Form f = new Form().Metin("ad", "Ad soyad", k.AdSoyad, true).Secim("cari", "Müşteri (isteğe bağlı)", HizmetOrtak.Cariler(), k.CariId, false, true, "", true, false).Metin("tel", "Telefon", k.Telefon)
            .Metin("sinif", "Ehliyet sınıfı", k.EhliyetSinif).Tarih("et", "Ehliyet tarihi", k.EhliyetTarihi, false).Metin("no", "Ehliyet no", k.EhliyetNo)
            .Onay("kara", "Kara liste", k.KaraListe).Metin("neden", "Kara liste nedeni", k.KaraNeden).CokSatir("not", "Not", k.Not);
        // Without write rights the same form is shown without a save action.
        if (!KYaz) { PanelAc(k.AdSoyad, f.Ciz(2)); return; }
        FormPaneli(k.Id == 0 ? "Yeni sürücü" : k.AdSoyad, f, () =>
        {
            S.SurucuKaydet(new KiraSurucu { Id = k.Id, AdSoyad = f.Metin("ad"), CariId = f.SeciliId("cari"), Telefon = f.Metin("tel"), EhliyetSinif = f.Metin("sinif"), EhliyetTarihi = f.Tarih("et"), EhliyetNo = f.Metin("no"), KaraListe = f.Onay("kara"), KaraNeden = f.Metin("neden"), Not = f.Metin("not") });
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            // The list is reopened through BeginInvoke so it runs after the current save callback
            // has returned, showing the saved driver.
            Dispatcher.BeginInvoke(Suruculer);
            return true;
        });
    }

    /// <summary>Detay: teslim / dönüş / iptal.</summary>
    private void Ac(KiraSozlesme k)
    {
        // Unit may be missing from the map (for example before Yenile), and the null-conditionals
        // then print empty text.
        KiralikBirim? b = _b.GetValueOrDefault(k.BirimId);
        StackPanel gov = Ui.Dikey(
            Ui.Metin($"{b?.Kod} {b?.Ad} · {_c.GetValueOrDefault(k.CariId)} {k.Surucu}", 13, "Metin"),
            Ui.Metin($"{k.Baslangic:dd.MM.yyyy HH\\:mm} → {k.PlanlananBitis:dd.MM.yyyy HH\\:mm} · {k.Gun} gün × {Para.Yaz(k.GunlukKurus)}" + (k.IndirimKurus > 0 ? " · indirim " + Para.Yaz(k.IndirimKurus) : "") + " · depozito " + Para.Yaz(k.DepozitoKurus) + (k.DepozitoAlindi ? k.DepozitoIade ? " (iade edildi)" : " (alındı)" : ""), 12.5, "Metin2"));
        // Checkout and return details are added only once their timestamps exist.
        if (k.Cikis is not null) gov.Children.Add(Ui.Metin($"Çıkış {k.Cikis:dd.MM HH\\:mm} · sayaç {k.CikisSayac} · yakıt {k.CikisYakit}" + (k.CikisNot != "" ? "\n" + k.CikisNot : ""), 12.5, "Metin2"));
        if (k.Donus is not null) gov.Children.Add(Ui.Metin($"Dönüş {k.Donus:dd.MM HH\\:mm} · sayaç {k.DonusSayac} · yakıt {k.DonusYakit} · hasar {Para.Yaz(k.HasarKurus)} · ek {Para.Yaz(k.EkKurus)}" + (k.DonusNot != "" ? "\n" + k.DonusNot : ""), 12.5, "Metin2"));
        gov.Children.Add(Ui.Metin($"Toplam {Para.Yaz(k.ToplamKurus)} · {KiralamaServisi.DurumAd(k.Durum)}" + (k.IptalNedeni != "" ? " — " + k.IptalNedeni : ""), 14, "Metin", FontWeights.SemiBold));

        var dugmeler = new List<Button>();
        if (KYaz && k.Durum == KiraDurumu.Rezerve)
        {
            dugmeler.Add(Ui.Dugme("Çıkış (teslim)", () =>
            {
                // Meter defaults to the unit's current counter and fuel to "dolu". The deposit box
                // starts ticked when the deposit is zero, since there is nothing to collect.
                Form f = new Form().Sayi("sayac", "Sayaç (km / saat)", b?.Sayac, true).Metin("yakit", "Yakıt seviyesi", "dolu").CokSatir("not", "Hasar / eksik notu").Onay("dep", "Depozito alındı (" + Para.Yaz(k.DepozitoKurus) + ")", k.DepozitoKurus == 0);
                // An empty meter is sent as 0.
                FormPaneli("Çıkış · " + k.No, f, () => { S.CikisYap(k.Id, f.Sayi("sayac") ?? 0, f.Metin("yakit"), f.Metin("not"), f.Onay("dep")); Bildirim.Goster("Çıkış yapıldı.", BildirimTuru.Olumlu); return true; }, "Teslim et");
            }, "BirincilDugme"));
            dugmeler.Add(Ui.Dugme("Düzenle", () => Formu(k)));
            // A blank or cancelled reason does nothing. After cancelling, the panel closes and the
            // list is refreshed.
            dugmeler.Add(Ui.Dugme("İptal", () => { string n = Ui.Sor("Rezervasyon iptali", "Neden:"); if (!string.IsNullOrWhiteSpace(n)) { S.Iptal(k.Id, n); PanelKapat(); Yenile(); } }));
        }
        if (KYaz && k.Durum == KiraDurumu.Aktif)
        {
            dugmeler.Add(Ui.Dugme("Dönüş", () =>
            {
                bool fiyat = Yazabilir("kiralama", "kira.fiyat");
                // Meter and fuel default to the checkout values, so an unchanged meter gives zero
                // driven distance.
                Form f = new Form().Sayi("sayac", "Dönüş sayacı", k.CikisSayac, true).Metin("yakit", "Yakıt seviyesi", k.CikisYakit).CokSatir("not", "Dönüş notu");
                // Without the price right, damage and extra charges are hidden and sent as 0.
                if (fiyat) f.Para("hasar", "Hasar bedeli").Para("ek", "Ek ücret (yakıt / temizlik)");
                // Account is optional, and per its hint an empty choice means the amount stays on
                // credit.
                f.Onay("iade", "Depozito iade edildi", true).Secim("hesap", "Tahsil edilen kasa / banka", HizmetOrtak.Hesaplar(), null, false, true, "Boşsa veresiye", false, false);
                FormPaneli("Dönüş · " + k.No, f, () =>
                {
                    (KiraSozlesme _, KiraHesap h) = S.DonusYap(k.Id, f.Sayi("sayac") ?? 0, f.Metin("yakit"), f.Metin("not"), fiyat ? f.Para("hasar") : 0, fiyat ? f.Para("ek") : 0, f.Onay("iade"), f.SeciliId("hesap"));
                    // Summary uses the computed KiraHesap. Excess km is mentioned only when above
                    // zero.
                    Bildirim.Goster($"{h.Gun} gün · {Para.Yaz(h.Toplam)}" + (h.FazlaKm > 0 ? $" · {h.FazlaKm} fazla km" : ""), BildirimTuru.Olumlu);
                    return true;
                }, "Dönüşü kaydet");
            }, "BirincilDugme"));
        }
        // Export is offered independently of write rights, for any status.
        if (Var("disa.aktar")) dugmeler.Add(Ui.Dugme("Kira formu…", () => Sayfa.BelgeAktar(() => new SektorBelgeleri(Db, O).KiraFormu(k.Id), "Kira " + k.No)));
        PanelAc(k.No, new ScrollViewer { Content = gov, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, [.. dugmeler]);
    }

    /// <summary>Birim listesi: ekle/düzenle, bakım.</summary>
    private void Birimler()
    {
        bool fiyat = Yazabilir("kiralama", "kira.fiyat");
        Tablo t = new Tablo()
            .Kolon<KiralikBirim>("Kod", x => x.Kod, KolonTuru.Metin)
            .Kolon<KiralikBirim>("Birim", x => x.Ad, KolonTuru.Metin, 1.6)
            .Kolon<KiralikBirim>("Tür", x => x.Tur, KolonTuru.Metin)
            .Kolon<KiralikBirim>("Sınıf", x => x.Sinif, KolonTuru.Metin)
            .Kolon<KiralikBirim>("Günlük", x => x.GunlukKurus, KolonTuru.Para)
            .Kolon<KiralikBirim>("Sayaç", x => x.Sayac, KolonTuru.Sayi)
            .Kolon<KiralikBirim>("Durum", x => KiralamaServisi.BirimDurumAd(x.Durum), KolonTuru.Rozet);
        t.Doldur(S.Birimler(true));
        t.Acildi += o =>
        {
            KiralikBirim b = (KiralikBirim)o;
            // For a unit under maintenance, confirming marks it available and reopens the list.
            // Declining falls through to the edit form. Without the price right, opening a row
            // does nothing.
            if (b.Durum == KiralikDurumu.Bakimda && fiyat && Ui.Onayla("Bakım bitti", b.Kod + " müsait yapılsın mı?", "Müsait yap", false)) { S.BakimBitti(b.Id); Birimler(); return; }
            if (fiyat) BirimFormu(b);
        };
        PanelGenislik = 820;
        // New units default to type "Araç" and 20% VAT.
        PanelAc("Kiralık birimler", t.Grid, fiyat ? [Ui.Dugme("+ Birim", () => BirimFormu(new KiralikBirim { Tur = "Araç", KdvOran = 20 }), "BirincilDugme")] : []);
    }

    private void BirimFormu(KiralikBirim b)
    {
        Form f = new Form().Metin("kod", "Plaka / seri no", b.Kod, true).Metin("ad", "Ad (marka model)", b.Ad, true)
            .Secim("tur", "Tür", new[] { "Araç", "İş makinesi", "Ekipman", "Diğer" }.Select(x => new Secenek(x, x)), b.Tur, true, false, "", false, false)
            .Metin("sinif", "Sınıf", b.Sinif)
            .Para("gunluk", "Günlük fiyat (KDV dahil)", b.GunlukKurus == 0 ? null : b.GunlukKurus, true)
            .Para("depozito", "Depozito", b.DepozitoKurus == 0 ? null : b.DepozitoKurus, false)
            .Sayi("km", "Günlük km sınırı (0 = sınırsız)", b.GunlukKmSiniri).Para("fazla", "Fazla km ücreti (km başı)", b.FazlaKmKurus == 0 ? null : b.FazlaKmKurus)
            .Sayi("kdv", "KDV %", b.KdvOran, true).Sayi("sayac", "Sayaç", b.Sayac)
            .Secim("durum", "Durum", new[] { KiralikDurumu.Musait, KiralikDurumu.Bakimda, KiralikDurumu.Pasif }.Select(x => new Secenek(x, KiralamaServisi.BirimDurumAd(x))), b.Durum == KiralikDurumu.Kirada ? KiralikDurumu.Musait : b.Durum, true, false, "", false, false);
        FormPaneli(b.Id == 0 ? "Yeni birim" : b.Kod, f, () =>
        {
            S.BirimKaydet(new KiralikBirim
            {
                Id = b.Id,
                Kod = f.Metin("kod"),
                Ad = f.Metin("ad"),
                Tur = f.SeciliMetin("tur"),
                Sinif = f.Metin("sinif"),
                GunlukKurus = f.Para("gunluk"),
                DepozitoKurus = f.Para("depozito"),
                GunlukKmSiniri = f.Sayi("km") ?? 0,
                FazlaKmKurus = f.Para("fazla"),
                KdvOran = f.Sayi("kdv") ?? 20,
                Sayac = f.Sayi("sayac") ?? 0,
                Durum = b.Durum == KiralikDurumu.Kirada ? KiralikDurumu.Kirada : f.Secili<KiralikDurumu>("durum")
            });
            Bildirim.Goster("Birim kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }
}
