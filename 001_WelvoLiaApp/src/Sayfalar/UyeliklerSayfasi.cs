/*
 * Manages memberships and packages on one page: a membership table with a summary line, a detail
 * panel per membership, a measurements panel, a package editor, and forms for selling and quick
 * entry. Membership reads and writes go through a UyelikServisi built from Db and O. The page
 * builds forms, calls the service and refreshes. Yenile reloads the customer name map before
 * filling the table, because the Müşteri column and the panels read names from it. Write actions
 * appear only with membership write permission, and detail-panel actions go through Islem, which
 * reports, closes the panel and reloads.
 */
using System.Windows;
using System.Windows.Controls;

using Microsoft.EntityFrameworkCore;

using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

/// <summary>Süreli / seanslı üyelik. Satış ön muhasebeye satış belgesi olarak düşer; giriş ve randevu seansı düşer.</summary>
public sealed class UyeliklerSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly TextBlock _ozet = Ui.Metin("", 12.0, "Metin3");
    /// <summary>
    /// Customer id to name map read by the Müşteri column, the detail header and the measurements
    /// title; replaced on every Yenile, and an unknown id shows as an empty cell.
    /// </summary>
    private Dictionary<int, string> _cari = new();

    public UyeliklerSayfasi() : base("Üyelikler ve paketler",
        "Süreli üyelik, seans paketi ve abonelik. Satış ön muhasebeye satış belgesi olarak düşer. "
      + "Giriş ve randevu seansı düşer; süre ya da seans bitince giriş reddedilir.")
    { }

    /// <summary>
    /// Builds a new service on every access; Yenile, Ac and Olcumler copy it into a local so one
    /// instance serves the whole method and its button callbacks.
    /// </summary>
    private UyelikServisi S => new(Db, O);
    /// <summary>
    /// Gates selling, entries, the per-membership actions and adding measurements.
    /// </summary>
    private bool UYaz => Yazabilir("uyelik", "uyelik.yaz");

    protected override void Kur()
    {
        _t.Kolon<Uyelik>("No", x => x.No, genislik: 0.8);
        _t.Kolon<Uyelik>("Müşteri", x => _cari.GetValueOrDefault(x.CariId, ""), genislik: 1.6);
        _t.Kolon<Uyelik>("Paket", x => x.PaketAd, genislik: 1.4);
        _t.Kolon<Uyelik>("Başlangıç", x => x.Baslangic, KolonTuru.Tarih, genislik: 1.0);
        // Highlights an active membership ending within seven days, including ones already past;
        // with today the 10th, an end on the 17th is highlighted and one on the 18th is not.
        _t.Kolon<Uyelik>("Bitiş", x => x.Bitis, KolonTuru.Tarih, genislik: 1.0, renk: x =>
            x.Durum == UyelikDurumu.Aktif && x.Bitis <= Bugun.AddDays(7) ? "#33FFC83D" : null);
        // Time-only memberships have no session count, so a dash is shown; otherwise used over
        // granted, e.g. 3/10.
        _t.Kolon<Uyelik>("Seans", x => x.Tur == UyelikTuru.Sureli ? "—" : $"{x.Kullanilan}/{x.SeansHakki}", genislik: 1.0);
        _t.Kolon<Uyelik>("Tutar", x => x.FiyatKurus, KolonTuru.Para, genislik: 1.0);
        _t.Kolon<Uyelik>("Durum", x => UyelikServisi.DurumAd(x.Durum), KolonTuru.Rozet, genislik: 1.0,
            renk: x => HizmetOrtak.UyelikRenk(x.Durum));
        _t.Acildi += o => Ac((Uyelik)o);

        if (UYaz)
        {
            Eylem("Hızlı giriş", HizliGiris, "BirincilDugme");
            // The plate entry action is added only if at least one customer vehicle exists when
            // the page is built.
            if (Db.MusteriAraclari.Any()) Eylem("Plaka ile giriş", () =>
            {
                string p = Ui.Sor("Plaka ile giriş", "Plaka:");
                // A blank plate cancels; only the name part of the service's result is shown.
                if (string.IsNullOrWhiteSpace(p)) return;
                (_, string ad) = S.PlakaGiris(p);
                Bildirim.Goster("Giriş kaydedildi · " + ad, BildirimTuru.Olumlu);
                Yenile();
            });
            Eylem("+ Üyelik sat", () => Sat(null));
            Eylem("Paketler", Paketler);
        }
        Eylem("Bitecekler", () =>
        {
            // Asks for memberships ending within 7 days; the message reports how many and the list
            // is reloaded.
            List<Uyelik> b = S.Bitecekler(7, 2);
            Bildirim.Goster(b.Count == 0 ? "7 gün içinde bitecek üyelik yok."
                : $"{b.Count} üyelik bitmek üzere; bildirimlere eklendi.");
            Yenile();
        });
        // The report is passed as a delegate, so it is produced only when an export runs.
        DisaAktarEylemleri(() => S.Rapor());
        Icerik(ListeDuzeni(_t, _ozet));
    }

    public override void Yenile()
    {
        UyelikServisi s = S;
        // Loaded without tracking since it is only read, and before Doldur because the Müşteri
        // column looks names up while rows are built.
        _cari = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        UyelikOzet o = s.Ozet();
        _ozet.Text = $"{o.Aktif} aktif · {o.Donduruldu} donmuş · {o.BuHaftaBiten} bu hafta bitiyor · {o.SeansiAzalan} seansı azalan · bu ay satış {Para.Yaz(o.AylikGelir)}";
        _t.Doldur(s.Liste(null, false));
    }

    /// <summary>
    /// The page's new command sells a membership only with write permission; otherwise it does
    /// nothing.
    /// </summary>
    public override void Yeni() { if (UYaz) Sat(null); }

    private void Sat(int? cariId)
    {
        var paketler = S.Paketler(false);
        // With no package there is nothing to choose, so the user is sent to define one and the
        // form is not opened.
        if (paketler.Count == 0)
        {
            Ui.Onayla("Önce paket", "Satış için en az bir paket tanımlayın (Paketler).", "Tamam", false);
            return;
        }
        // Accounting write permission decides both whether the cash/bank field appears and whether
        // an account is passed to the sale.
        bool muh = Yazabilir("muhasebe", "muhasebe.yaz");
        // The package defaults to the first one listed and the start date to today; a blank price
        // is read with ParaBos so the package price can apply.
        var f = new Form()
            .Secim("cari", "Müşteri", HizmetOrtak.Cariler(), cariId, true, true, "", true)
            .Secim("paket", "Paket", paketler.Select(x => new Secenek(x.Id, $"{x.Ad} · {UyelikServisi.TurAd(x.Tur)} · {Para.Yaz(x.FiyatKurus)}")), paketler[0].Id)
            .Tarih("bas", "Başlangıç", Bugun)
            .Para("fiyat", "Fiyat (boş = paket fiyatı, KDV dahil)");
        // Only active vehicles, sorted by plate; the vehicle field exists only when this list is
        // non-empty, and the callback checks the same count before reading it.
        var araclar = Db.MusteriAraclari.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Plaka)
            .Select(x => new Secenek(x.Id, x.Plaka)).ToList();
        if (araclar.Count > 0) f.Secim("arac", "Araç (plakaya bağlı abonelik)", araclar, null, false, true, "Boş = kişiye bağlı", true);
        // Leaving the account empty passes null, which the label calls a sale on credit.
        if (muh) f.Secim("hesap", "Tahsil edilen kasa / banka", HizmetOrtak.Hesaplar(), null, false, true, "Boşsa veresiye");

        FormPaneli("Üyelik sat", f, () =>
        {
            // Reading .Value throws if customer or package is empty. Payment type is fixed to
            // Nakit; account and vehicle are null when their fields were not added.
            Uyelik u = S.Sat(f.SeciliId("cari")!.Value, f.SeciliId("paket")!.Value, f.TarihZorunlu("bas"), f.ParaBos("fiyat"),
                muh ? f.SeciliId("hesap") : null, "Nakit", null, araclar.Count > 0 ? f.SeciliId("arac") : null);
            // The sales document note appears only when the service set BelgeId on the new
            // membership.
            Bildirim.Goster(u.No + " açıldı · bitiş " + Tarih.Yaz(u.Bitis) + (u.BelgeId is not null ? " · satış belgesi kesildi" : ""));
            return true;
        }, "Sat");
    }

    private void Ac(Uyelik u)
    {
        UyelikServisi s = S;
        // Header: customer and package, type with date range, session use for session-based types
        // and frozen days when there are any.
        var bilgi = Ui.Dikey(
            Ui.Metin(_cari.GetValueOrDefault(u.CariId) + " · " + u.PaketAd, 14, "Metin", System.Windows.FontWeights.SemiBold),
            Ui.Metin($"{UyelikServisi.TurAd(u.Tur)} · {Tarih.Yaz(u.Baslangic)} – {Tarih.Yaz(u.Bitis)}"
              + (u.Tur != UyelikTuru.Sureli ? $" · seans {u.Kullanilan}/{u.SeansHakki}" : "")
              + (u.DondurulanGun > 0 ? $" · {u.DondurulanGun} gün donduruldu" : "")),
            Ui.Metin("Durum: " + UyelikServisi.DurumAd(u.Durum) + " · " + Para.Yaz(u.FiyatKurus)),
            Ui.Bosluk(), Ui.Metin("SON KULLANIMLAR", 11.5, "Metin3", System.Windows.FontWeights.SemiBold));
        // At most 25 usage entries, in the order the service returns them.
        foreach (UyelikKullanim k in s.Kullanimlar(u.Id).Take(25))
            bilgi.Children.Add(Ui.Metin($"{k.Zaman:dd.MM.yyyy HH\\:mm} · {k.Tur} {k.Not} · {k.Kullanici}", 12));

        var dugmeler = new List<Button>();
        // Buttons follow status: entry and freeze only while active, unfreeze only while frozen,
        // renew unless cancelled, cancel while active or frozen.
        if (UYaz)
        {
            if (u.Durum == UyelikDurumu.Aktif)
            {
                dugmeler.Add(Ui.Dugme("Giriş", () => Islem(() => s.Giris(u.Id), "Giriş kaydedildi."), "BirincilDugme"));
                // Freezing goes ahead with any non-null reason, even empty text, while cancelling
                // requires non-blank text.
                dugmeler.Add(Ui.Dugme("Dondur", () => { string? n = Ui.Sor("Dondur", "Neden:"); if (n is not null) Islem(() => s.Dondur(u.Id, n), "Donduruldu."); }));
            }
            if (u.Durum == UyelikDurumu.Donduruldu)
            {
                // DondurmaAc returns the days added, shown first; Islem then shows its own message
                // and reloads.
                dugmeler.Add(Ui.Dugme("Dondurmayı aç", () =>
                    Islem(() => Bildirim.Goster($"{s.DondurmaAc(u.Id)} gün uzatıldı.", BildirimTuru.Olumlu), "Açıldı.")));
            }
            if (u.Durum != UyelikDurumu.Iptal)
            {
                dugmeler.Add(Ui.Dugme("Yenile", () =>
                {
                    // Renewal needs confirmation; the prompt says an unfinished period is followed
                    // by a new one starting after its end.
                    if (Ui.Onayla("Yenile", u.PaketAd + " paketi yeniden satılsın mı? Önceki bitmediyse yeni dönem bitişten sonra başlar.", "Yenile"))
                        Islem(() => s.Yenile(u.Id), "Yenilendi.");
                }));
            }
            if (u.Durum is UyelikDurumu.Aktif or UyelikDurumu.Donduruldu)
                dugmeler.Add(Ui.Dugme("İptal", () =>
                {
                    // A blank or dismissed reason aborts; the prompt reminds the user that the
                    // sales document is returned separately.
                    string? n = Ui.Sor("Üyelik iptali", "İptal nedeni (satış belgesi ayrıca iade edilmeli):");
                    if (!string.IsNullOrWhiteSpace(n)) Islem(() => s.Iptal(u.Id, n), "İptal edildi.");
                }));
        }
        dugmeler.Add(Ui.Dugme("Ölçümler", () => Olcumler(u.CariId)));
        // Offered with the export permission alone, independent of write rights; the document is
        // built only when the export runs.
        if (Var("disa.aktar")) dugmeler.Add(Ui.Dugme("Üyelik belgesi…", () =>
            BelgeAktar(() => new SektorBelgeleri(Db, O).UyelikBelgesi(u.Id), "Üyelik " + u.No)));
        PanelAc(u.No, bilgi, dugmeler.ToArray());
    }

    private void Islem(Action a, string mesaj)
    {
        // If the action throws, no message is shown and the panel stays open; after success the
        // panel closes and the list reloads so status and counts match.
        a();
        Bildirim.Goster(mesaj);
        PanelKapat();
        Yenile();
    }

    /// <summary>Seçilen üyenin bir seansı / gün girişi düşülür.</summary>
    private void HizliGiris()
    {
        var f = new Form().Secim("cari", "Üye", HizmetOrtak.Cariler(), null, true, true, "", true);
        FormPaneli("Hızlı giriş", f, () =>
        {
            // Only the name from the returned pair is used; the second argument is passed as null.
            string ad = S.HizliGiris(f.SeciliId("cari")!.Value, null).Item2;
            Bildirim.Goster("Giriş kaydedildi · " + ad);
            return true;
        }, "Giriş yap");
    }

    private void Olcumler(int cariId)
    {
        UyelikServisi s = S;
        var tablo = new Tablo()
            .Kolon<UyeOlcum>("Tarih", x => x.Tarih, KolonTuru.Tarih, genislik: 1)
            .Kolon<UyeOlcum>("Kilo", x => x.Kilo, KolonTuru.Miktar)
            .Kolon<UyeOlcum>("VKİ", x => UyelikServisi.Vki(x.Kilo, x.Boy), KolonTuru.Miktar)
            .Kolon<UyeOlcum>("Yağ %", x => x.YagYuzde, KolonTuru.Miktar)
            .Kolon<UyeOlcum>("Bel", x => x.Bel, KolonTuru.Miktar)
            .Kolon<UyeOlcum>("Kalça", x => x.Kalca, KolonTuru.Miktar)
            .Kolon<UyeOlcum>("Göğüs", x => x.Gogus, KolonTuru.Miktar)
            .Kolon<UyeOlcum>("Not", x => x.Not, genislik: 1.4);
        tablo.Doldur(s.Olcumler(cariId));
        var ekle = Ui.Dugme("+ Ölçüm", () =>
        {
            // Only the date is required; every measurement is read with MiktarBos, so blank fields
            // stay empty.
            var f = new Form()
                .Tarih("tarih", "Tarih", Bugun)
                .Miktar("kilo", "Kilo (kg)").Miktar("boy", "Boy (cm)").Miktar("yag", "Yağ oranı %")
                .Miktar("bel", "Bel (cm)").Miktar("kalca", "Kalça (cm)").Miktar("gogus", "Göğüs (cm)")
                .CokSatir("not", "Not");
            FormPaneli("Yeni ölçüm", f, () =>
            {
                s.OlcumEkle(new UyeOlcum { CariId = cariId, Tarih = f.TarihZorunlu("tarih"), Kilo = f.MiktarBos("kilo"),
                    Boy = f.MiktarBos("boy"), YagYuzde = f.MiktarBos("yag"), Bel = f.MiktarBos("bel"),
                    Kalca = f.MiktarBos("kalca"), Gogus = f.MiktarBos("gogus"), Not = f.Metin("not") });
                Bildirim.Goster("Ölçüm kaydedildi.");
                return true;
            }, "Kaydet");
        }, "BirincilDugme");
        PanelGenislik = 820;
        // The add button is passed only with write permission, so without it the panel is
        // view-only.
        PanelAc("Ölçümler · " + _cari.GetValueOrDefault(cariId),
            Ui.Dikey(Ui.Metin("Ölçümler kişisel veridir; yalnız üyenin açık rızasıyla ve işletme içinde kullanın.", 11.5, "Metin3"),
                Ui.Bosluk(6), tablo.Grid),
            UYaz ? [ekle] : []);
    }

    private void Paketler()
    {
        var tablo = new Tablo()
            .Kolon<UyelikPaketi>("Paket", x => x.Ad, genislik: 1.6)
            .Kolon<UyelikPaketi>("Tür", x => UyelikServisi.TurAd(x.Tur))
            .Kolon<UyelikPaketi>("Gün", x => x.GunSayisi, KolonTuru.Sayi)
            .Kolon<UyelikPaketi>("Seans", x => x.SeansSayisi, KolonTuru.Sayi)
            .Kolon<UyelikPaketi>("Fiyat", x => x.FiyatKurus, KolonTuru.Para)
            .Kolon<UyelikPaketi>("Dondurma (gün)", x => x.DondurmaHakkiGun, KolonTuru.Sayi)
            .Kolon<UyelikPaketi>("Aktif", x => x.Aktif);
        tablo.Doldur(S.Paketler(true));
        // Opening a row edits that package; the add button passes a fresh package whose Id 0 marks
        // it as new.
        tablo.Acildi += o => Paket((UyelikPaketi)o);
        PanelGenislik = 760;
        PanelAc("Paketler", tablo.Grid,
            Ui.Dugme("+ Paket", () => Paket(new UyelikPaketi()), "BirincilDugme"));
    }
    private void Paket(UyelikPaketi p)
    {
        // Services load only when the appointment module is on and the user can view appointments;
        // otherwise the list is empty and the service field is not added.
        var hiz = O.ModulAcik("randevu") && O.Var("randevu.gor")
            ? new RandevuServisi(Db, O).Hizmetler(false) : new List<RandevuHizmet>();
        var f = new Form()
            .Metin("ad", "Paket adı", p.Ad, true)
            .Secim("tur", "Tür", [new(UyelikTuru.Sureli, "Süreli (gün)"), new(UyelikTuru.Seansli, "Seanslı"), new(UyelikTuru.SureliSeansli, "Süreli + seanslı")], p.Tur)
            .Sayi("gun", "Gün sayısı", p.GunSayisi).Sayi("seans", "Seans sayısı", p.SeansSayisi)
            .Para("fiyat", "Fiyat (KDV dahil)", p.FiyatKurus, true).Sayi("kdv", "KDV %", p.KdvOran, true)
            .Sayi("dondur", "Dondurma hakkı (gün)", p.DondurmaHakkiGun)
            .Onay("aktif", "Satışta", p.Id == 0 || p.Aktif);
        // Stored services are comma-separated ids with empty entries dropped, so "3,7" preselects
        // 3 and 7; int.Parse throws on a non-numeric entry.
        if (hiz.Count > 0) f.CokluSecim("hiz", "Geçerli hizmetler (boş = hepsi)", hiz.Select(x => new Secenek(x.Id, x.Ad)),
            p.Hizmetler.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Cast<object>());

        FormPaneli(p.Id == 0 ? "Yeni paket" : p.Ad, f, () =>
        {
            S.PaketKaydet(new UyelikPaketi
            {
                Id = p.Id, Ad = f.Metin("ad"), Tur = f.Secili<UyelikTuru>("tur"),
                GunSayisi = f.Sayi("gun").GetValueOrDefault(), SeansSayisi = f.Sayi("seans").GetValueOrDefault(),
                FiyatKurus = f.Para("fiyat"), KdvOran = f.Sayi("kdv").GetValueOrDefault(20),
                DondurmaHakkiGun = f.Sayi("dondur").GetValueOrDefault(), Aktif = f.Onay("aktif"),
                Hizmetler = hiz.Count > 0 ? string.Join(",", f.CokluSecili("hiz").Cast<int>()) : p.Hizmetler
            });
            Bildirim.Goster("Paket kaydedildi.");
            return true;
        }, "Kaydet");
    }
}
