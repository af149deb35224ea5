/*
 * Lists service records in a grid and sends every user action to a TeknikServisServisi built from
 * Db and O. Kur sets up the columns and toolbar actions, and Yenile fills the grid with either
 * open or all records, depending on _hepsi. The intake, line-item, maintenance-reminder and
 * contract screens are built from Form objects. Their save callbacks call the service and then
 * reopen or refresh the matching view through Dispatcher.BeginInvoke. Most write actions are
 * offered only when SYaz holds, and without it contracts open read-only.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Ortak;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Teknik servis: kabul → teşhis → müşteri onayı → onarım → hazır → teslim. Onaysız
/// ücretli onarım yapılmaz; teslimde otomatik satış belgesi kesilir, parçalar stoktan
/// düşer. Teslimden sonra 30 gün içinde gelen aynı cihaz servis garantisi sayılır.
/// </summary>
public sealed partial class TeknikServisSayfasi : Sayfa
{
    public TeknikServisSayfasi() : base("Teknik servis",
        "Kabul → teşhis → müşteri onayı → onarım → hazır → teslim. Onaysız ücretli onarım yapılmaz; teslimde satış belgesi kesilir, parçalar stoktan düşer. Son teslimden 30 gün içinde gelen aynı cihaz servis garantisi sayılır.")
    {
    }

    /// <summary>
    /// Creates a new service object on every read, so Yenile and BakimSozlesmeleri copy it into a
    /// local and their successive calls share one instance.
    /// </summary>
    private TeknikServisServisi S => new(Db, O);
    /// <summary>
    /// Evaluated on each access rather than cached, so a change in permissions shows up the next
    /// time a button or handler checks it.
    /// </summary>
    private bool SYaz => Yazabilir("servis", "servis.yaz");

    /// <summary>
    /// Starts false and is flipped by the "Açık / tümü" action; Yenile passes its negation to
    /// Liste.
    /// </summary>
    private bool _hepsi;
    private readonly Tablo _t = new();

    protected override void Kur()
    {
        // Highlights are computed per row. The status badge is tinted for Hazir and, in another
        // colour, for OnayBekliyor or ParcaBekliyor. The promised-date cell is tinted when
        // SozVerilen is before Bugun and the record is not yet Hazir, TeslimEdildi or Iptal: a
        // record promised yesterday and still in repair is highlighted, while a ready one is not.
        _t.Kolon<ServisSatir>("No", x => x.Kayit.No, genislik: 0.8).Kolon<ServisSatir>("Kabul", x => x.Kayit.Kabul, KolonTuru.TarihSaat, genislik: 1)
            .Kolon<ServisSatir>("Müşteri", x => x.Musteri, genislik: 1.5).Kolon<ServisSatir>("Cihaz / araç", x => x.Nesne, genislik: 1.8)
            .Kolon<ServisSatir>("Durum", x => TeknikServisServisi.DurumAd(x.Kayit.Durum), KolonTuru.Rozet, genislik: 1, renk: x =>
                x.Kayit.Durum == ServisDurumu.Hazir ? "#3322C55E" : x.Kayit.Durum is ServisDurumu.OnayBekliyor or ServisDurumu.ParcaBekliyor ? "#33FFC83D" : null)
            .Kolon<ServisSatir>("Teknisyen", x => x.Teknisyen, genislik: 1).Kolon<ServisSatir>("Gün", x => x.GunAcik, KolonTuru.Sayi, genislik: 1)
            .Kolon<ServisSatir>("Söz", x => x.Kayit.SozVerilen, KolonTuru.Tarih, genislik: 1, renk: x => x.Kayit.SozVerilen is { } soz && soz < Bugun && x.Kayit.Durum is not (ServisDurumu.Hazir or ServisDurumu.TeslimEdildi or ServisDurumu.Iptal) ? "#33EF5F57" : null)
            .Kolon<ServisSatir>("Tutar", x => x.Tutar, KolonTuru.Para, genislik: 1)
            .Kolon<ServisSatir>("Garanti", x => x.Kayit.GarantiKapsaminda ? "Garanti" : "", KolonTuru.Rozet, genislik: 1);
        // A double-click casts the row back to ServisSatir and opens the record by its Id.
        _t.Acildi += o => Ac(((ServisSatir)o).Kayit.Id);

        if (SYaz) Eylem("+ Kabul", Kabul, "BirincilDugme");
        Eylem("Açık / tümü", () => { _hepsi = !_hepsi; Yenile(); });
        Eylem("Bakım sözleşmeleri", BakimSozlesmeleri, ipucu: "Periyodik bakım sözleşmeleri ve ziyareti gelenler (elektrik, mekanik, klima, asansör …)");
        // Checked only once, when Kur runs, so the reminders action is missing if no customer
        // vehicle exists at that moment.
        if (Db.MusteriAraclari.Any())
            Eylem("Bakım hatırlatmaları", BakimHatirlatma, ipucu: "Oto servis: son teslimden sonra periyodik bakımı gelen / geçen araçlar");
        Eylem("Teknisyen raporu", () =>
        {
            // The report covers the first day of the current month through today; on the 17th that
            // is days 1 to 17 of this month.
            var (a, b) = (new DateOnly(Bugun.Year, Bugun.Month, 1), Bugun);
            var t = new Tablo().Kolon<TeknisyenOzet>("Teknisyen", x => x.Teknisyen, genislik: 1.6).Kolon<TeknisyenOzet>("Teslim", x => x.Teslim, KolonTuru.Sayi)
                .Kolon<TeknisyenOzet>("Açık", x => x.Acik, KolonTuru.Sayi).Kolon<TeknisyenOzet>("Ort. gün", x => x.OrtalamaGun, KolonTuru.Sayi)
                .Kolon<TeknisyenOzet>("Ciro", x => x.Ciro, KolonTuru.Para).Kolon<TeknisyenOzet>("Tekrar arıza", x => x.TekrarAriza, KolonTuru.Sayi);
            t.Doldur(S.TeknisyenRaporu(a, b));
            PanelGenislik = 760;
            PanelAc("Bu ay · teknisyenler", t.Grid);
        });
        // The export actions get their rows from AcikRaporu on demand.
        DisaAktarEylemleri(() => S.AcikRaporu());
        Icerik(ListeDuzeni(_t));
    }

    public override void Yenile()
    {
        var s = S;
        // Gecikenler runs on the same instance right before Liste; its return value is not used
        // here.
        s.Gecikenler();
        _t.Doldur(s.Liste(!_hepsi));
    }

    public override void Yeni() { if (SYaz) Kabul(); }

    /// <summary>
    /// Builds technician options sorted by full name, each carrying the user Id.
    /// </summary>
    private static List<Secenek> Kullanicilar()
        => Db.Kullanicilar.AsNoTracking().OrderBy(x => x.AdSoyad).Select(x => new Secenek(x.Id, x.AdSoyad)).ToList();

    /// <summary>Yeni servis kaydı (müşteri + cihaz/araç + şikâyet).</summary>
    private void Kabul()
    {
        var cihazlar = Db.MusteriCihazlari.AsNoTracking().OrderBy(x => x.Marka).ToList();
        // Maps customer Id to name so device and vehicle labels can show their owner; an unknown
        // Id yields no name.
        var cad = Db.Cariler.AsNoTracking().ToDictionary(c => c.Id, c => c.Ad);
        var arac = Db.MusteriAraclari.AsNoTracking().OrderBy(x => x.Plaka).ToList();
        var f = new Form()
            .Secim("cari", "Müşteri", HizmetOrtak.Cariler(), null, true, true, "", true)
            .Secim("cihaz", "Kayıtlı cihaz", cihazlar.Select(x => new Secenek(x.Id, $"{x.Tur} {x.Marka} {x.Model} {x.SeriNo} · {cad.GetValueOrDefault(x.CariId)}".Trim())), null, false, true, "Yoksa aşağıya yeni cihaz yazın", true);
        // The vehicle and km fields exist only when there is at least one vehicle, and the save
        // callback reads them under the same arac.Count check.
        if (arac.Count > 0)
            f.Secim("arac", "Araç (oto servis)", arac.Select(x => new Secenek(x.Id, $"{x.Plaka} {x.Marka} {x.Model} · {cad.GetValueOrDefault(x.CariId)}".Trim())), null, false, true, "", true)
             .Sayi("km", "Km", null);
        f.Metin("tur", "Yeni cihaz türü").Metin("marka", "Marka").Metin("model", "Model").Metin("sn", "Seri no")
         .CokSatir("sikayet", "Şikâyet").Metin("aksesuar", "Teslim alınanlar (şarj aleti, çanta …)").Para("tahmin", "Tahmini ücret")
         .Tarih("soz", "Söz verilen tarih", Bugun.AddDays(3)).Secim("tek", "Teknisyen", Kullanicilar(), null, false, true, "", true)
         .Onay("garanti", "Üretici / satış garantisi kapsamında");
        FormPaneli("Servis kabul", f, () =>
        {
            // The null-forgiving operator assumes the customer choice has a value by the time the
            // callback runs.
            int cari = f.SeciliId("cari")!.Value;
            int? cihazId = f.SeciliId("cihaz"), aracId = arac.Count > 0 ? f.SeciliId("arac") : null;
            // A new device is registered only when neither an existing device nor a vehicle is
            // chosen and either type or brand is filled in. With only a model typed, no device is
            // created and the record links to neither.
            if (cihazId is null && aracId is null && (f.Metin("tur") != "" || f.Metin("marka") != ""))
                cihazId = S.CihazKaydet(new MusteriCihaz { CariId = cari, Tur = f.Metin("tur"), Marka = f.Metin("marka"), Model = f.Metin("model"), SeriNo = f.Metin("sn") }).Id;
            // The km reading is stored only when vehicle fields were shown; otherwise Sayac stays
            // null.
            var k = S.KabulEt(new ServisKaydi { CariId = cari, CihazId = cihazId, AracId = aracId, Sayac = arac.Count > 0 ? f.Sayi("km") : null,
                Sikayet = f.Metin("sikayet"), Aksesuar = f.Metin("aksesuar"), TahminiKurus = f.Para("tahmin"), SozVerilen = f.Tarih("soz"),
                TeknisyenId = f.SeciliId("tek"), GarantiKapsaminda = f.Onay("garanti") });
            // If KabulEt linked an earlier service (OncekiServisId set), the notice marks the
            // intake as a service-warranty repeat fault.
            Bildirim.Goster(k.No + " açıldı" + (k.OncekiServisId is not null ? " · servis garantisi (tekrar arıza)" : ""), BildirimTuru.Olumlu);
            return true;
        }, "Kabul et");
    }

    /// <summary>Parça / işçilik kalemi.</summary>
    private void Kalem(int id)
    {
        // Stock parts are offered only when the stock module is on; otherwise the list is empty,
        // the part field is omitted and UrunId is saved as null.
        var urun = O.ModulAcik("stok")
            ? Db.Urunler.AsNoTracking().Where(x => x.Aktif).OrderBy(x => x.Ad)
                .Select(x => new Secenek(x.Id, x.Ad + " (" + x.Birim + ")")).ToList()
            : [];
        var f = new Form()
            .Secim("tur", "Tür", [new Secenek(ServisKalemTuru.Iscilik, "İşçilik"), new Secenek(ServisKalemTuru.Parca, "Parça")], ServisKalemTuru.Iscilik);
        if (urun.Count > 0)
            f.Secim("urun", "Stok parçası", urun, null, false, true, "Seçilirse teslimde stoktan düşer", true);
        // Quantity defaults to 1 and VAT to 20, and the save falls back to 20 if the VAT field
        // comes back empty.
        f.Metin("ad", "Açıklama").Miktar("miktar", "Miktar", 1, zorunlu: true).Para("fiyat", "Birim fiyat (KDV dahil)", zorunlu: true).Sayi("kdv", "KDV %", 20, zorunlu: true);
        FormPaneliAc("Kalem ekle", f, () =>
        {
            S.KalemEkle(id, new ServisKalem { Tur = f.Secili<ServisKalemTuru>("tur"), UrunId = urun.Count > 0 ? f.SeciliId("urun") : null,
                Aciklama = f.Metin("ad"), Miktar = f.Miktar("miktar"), BirimFiyatKurus = f.Para("fiyat"), KdvOran = f.Sayi("kdv") ?? 20 });
            // Reopening the record is queued on the dispatcher, so it runs after the form callback
            // returns.
            Dispatcher.BeginInvoke(() => Ac(id));
            return true;
        }, "Ekle");
    }

    /// <summary>
    /// Periyodik bakım hatırlatmaları — son teslim edilen servis + araç km'den aralık
    /// hesaplanır. Bakım gelen / gelmiş araçlar listelenir. Aralık aynı ekrandan
    /// ayarlanır.
    /// </summary>
    private void BakimHatirlatma()
    {
        // The current interval drives both the explanatory text and the defaults of the change
        // form.
        var (ay, km) = S.BakimAraligi();
        var t = new Tablo()
            .Kolon<BakimHatirlatma>("Plaka", x => x.Arac.Plaka, genislik: 1)
            .Kolon<BakimHatirlatma>("Müşteri", x => x.Musteri, genislik: 1.6)
            .Kolon<BakimHatirlatma>("Son servis", x => x.SonServis, KolonTuru.Tarih, genislik: 1)
            .Kolon<BakimHatirlatma>("Son km", x => x.SonKm, KolonTuru.Sayi, genislik: 1)
            .Kolon<BakimHatirlatma>("Sonraki bakım", x => x.SonrakiTarih, KolonTuru.Tarih, genislik: 1)
            .Kolon<BakimHatirlatma>("Sonraki km (yaklaşık)", x => x.SonrakiKm, KolonTuru.Sayi, genislik: 1)
            .Kolon<BakimHatirlatma>("Durum", x => x.KalanGun < 0 ? $"{-x.KalanGun} gün geçti" : $"{x.KalanGun} gün kaldı",
                KolonTuru.Rozet, genislik: 0.9, renk: x => x.KalanGun < 0 ? "#33EF5F57" : "#33E8B339");
        t.Doldur(S.BakimHatirlatmalari(30));   // 30 gün içinde gelen + geçenler

        t.Grid.MaxHeight = 420;
        var govde = new StackPanel();
        govde.Children.Add(Ui.Metin($"Aralık: {ay} ay / {km:N0} km. Son teslim edilen servis esas alınır; aracın güncel km'si bilinmediği için km yaklaşıktır. 30 gün içinde gelen ve geçenler listelenir.", 12, "Metin3", sar: true));
        govde.Children.Add(Ui.Bosluk(8));
        govde.Children.Add(t.Grid);
        var dugmeler = new List<Button>();
        if (SYaz)
            dugmeler.Add(Ui.Dugme("Aralığı değiştir", () =>
            {
                // Both fields are prefilled with the interval currently stored.
                var f = new Form().Sayi("ay", "Bakım aralığı (ay)", ay, zorunlu: true).Sayi("km", "Bakım aralığı (km)", km, zorunlu: true);
                FormPaneli("Bakım aralığı", f, () =>
                {
                    // Empty inputs fall back to 0 before being written.
                    S.BakimAraligiYaz(f.Sayi("ay") ?? 0, f.Sayi("km") ?? 0);
                    Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
                    // Rebuilds the reminder panel afterwards so the list and text use the new
                    // interval.
                    Dispatcher.BeginInvoke(BakimHatirlatma);
                    return true;
                }, "Kaydet");
            }));
        PanelGenislik = 820;
        PanelAc("Bakım hatırlatmaları", govde, dugmeler.ToArray());
    }

    /// <summary>Periyodik bakım sözleşmeleri + bakımı gelenler.</summary>
    private void BakimSozlesmeleri()
    {
        var cariler = Db.Cariler.AsNoTracking().ToDictionary(c => c.Id, c => c.Ad);
        var t = new Tablo()
            .Kolon<BakimZiyareti>("Sözleşme", x => x.Sozlesme.No, genislik: 1)
            .Kolon<BakimZiyareti>("Müşteri", x => x.Musteri, genislik: 1.5)
            .Kolon<BakimZiyareti>("Cihaz", x => x.Cihaz, genislik: 1.4)
            .Kolon<BakimZiyareti>("Planlanan", x => x.Planlanan, KolonTuru.Tarih, genislik: 1)
            .Kolon<BakimZiyareti>("Durum", x => x.KalanGun < 0 ? $"{-x.KalanGun} gün geçti" : $"{x.KalanGun} gün kaldı",
                KolonTuru.Rozet, genislik: 0.9, renk: x => x.KalanGun < 0 ? "#33EF5F57" : "#33E8B339");
        t.Doldur(S.ZiyaretiGelenler(30));
        t.Grid.MaxHeight = 220;
        // Users without write rights get no action. Otherwise, after confirmation, a service
        // record is opened for that contract, the panel closes and the main list is refreshed.
        t.Acildi += o =>
        {
            if (!SYaz) return;
            var z = (BakimZiyareti)o;
            if (Ui.Onayla("Ziyaret aç", z.Sozlesme.No + " için " + Tarih.Yaz(z.Planlanan) + " ziyaretine servis kaydı açılsın mı?", "Servis kaydı aç"))
            {
                var k = S.ZiyaretAc(z.Sozlesme.Id);
                Bildirim.Goster("Servis kaydı açıldı: " + k.No, BildirimTuru.Olumlu);
                PanelKapat();
                Yenile();
            }
        };

        // The local keeps one service instance for the contract list below.
        var s = S;
        var list = new Tablo()
            .Kolon<BakimSozlesmesi>("No", x => x.No, genislik: 1)
            .Kolon<BakimSozlesmesi>("Müşteri", x => cariler.GetValueOrDefault(x.CariId, ""), genislik: 1.5)
            .Kolon<BakimSozlesmesi>("Periyot", x => x.PeriyotAy + " ay", genislik: 1)
            .Kolon<BakimSozlesmesi>("Başlangıç", x => x.Baslangic, KolonTuru.Tarih, genislik: 1)
            .Kolon<BakimSozlesmesi>("Bitiş", x => x.Bitis, KolonTuru.Tarih, genislik: 1)
            .Kolon<BakimSozlesmesi>("Sıradaki", x => TeknikServisServisi.SiradakiZiyaret(x), KolonTuru.Tarih, genislik: 1);
        // The argument true fills the section headed as active contracts.
        list.Doldur(s.Sozlesmeler(true));
        list.Grid.MaxHeight = 260;
        list.Acildi += o => SozlesmeFormu((BakimSozlesmesi)o);

        // Tek panelde iki görünüm: ziyareti gelenler + aktif sözleşmeler.
        var govde = new StackPanel();
        govde.Children.Add(Ui.Stil("Ziyareti gelenler (30 gün)", "BolumBaslik"));
        govde.Children.Add(Ui.Metin("Satıra çift tıklayınca o ziyaret için servis kaydı açılır.", 12, "Metin3", sar: true));
        govde.Children.Add(t.Grid);
        govde.Children.Add(Ui.Bosluk(12));
        govde.Children.Add(Ui.Stil("Aktif sözleşmeler", "BolumBaslik"));
        govde.Children.Add(list.Grid);
        var dugmeler = new List<Button>();
        if (SYaz)
            dugmeler.Add(Ui.Dugme("+ Sözleşme", () => SozlesmeFormu(new BakimSozlesmesi { Baslangic = Bugun, Bitis = Bugun.AddYears(1).AddDays(-1) }), "BirincilDugme"));
        PanelGenislik = 860;
        PanelAc("Bakım sözleşmeleri", govde, dugmeler.ToArray());
    }

    /// <summary>Bakım sözleşmesi formu.</summary>
    private void SozlesmeFormu(BakimSozlesmesi s)
    {
        var cariler = Db.Cariler.AsNoTracking().OrderBy(c => c.Ad).Select(c => new Secenek(c.Id, c.Ad)).ToList();
        // Devices are loaded first, and then each device's owner name is fetched with its own
        // query while its label is built.
        var cm = Db.MusteriCihazlari.AsNoTracking().ToList()
            .Select(c => new Secenek(c.Id, $"{c.Tur} {c.Marka} {c.Model} {c.SeriNo}".Trim() + " · " + Db.Cariler.Where(x => x.Id == c.CariId).Select(x => x.Ad).FirstOrDefault())).ToList();
        // An Id of 0 means unset, so new contracts open with no customer or device preselected.
        var f = new Form()
            .Secim("cari", "Müşteri", cariler, s.CariId == 0 ? null : s.CariId, aranabilir: true)
            .Secim("cihaz", "Cihaz (müşteriye kayıtlı)", cm, s.CihazId == 0 ? null : s.CihazId, aranabilir: true)
            .CokSatir("kapsam", "Bakım kapsamı", s.Kapsam)
            .Tarih("bas", "Başlangıç", s.Baslangic, zorunlu: true).Tarih("bit", "Bitiş", s.Bitis, zorunlu: true)
            .Sayi("periyot", "Periyot (ay, 1–12)", s.PeriyotAy, zorunlu: true)
            .Para("bedel", "Bedel (KDV hariç, bilgi)", s.BedelKurus)
            .Onay("aktif", "Aktif", s.Aktif)
            .CokSatir("not", "Not", s.Not);
        // The summary-export button appears only for contracts already saved (nonzero Id) and for
        // users with the "disa.aktar" right.
        var digerleri = s.Id != 0 && Var("disa.aktar")
            ? new[] { Ui.Dugme("Sözleşme özeti…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).BakimSozlesmesiBelgesi(s.Id), "Bakım sözleşmesi " + s.No)) }
            : [];
        // Without write rights, the form is only drawn inside a plain panel, and no save callback
        // is attached.
        if (!SYaz) { PanelAc(s.No, f.Ciz(2), digerleri); return; }
        FormPaneli(s.Id == 0 ? "Yeni bakım sözleşmesi" : s.No, f, () =>
        {
            // Saves a fresh object carrying the same Id instead of changing s. Missing choices
            // become 0, missing dates become Bugun and a missing period becomes 0.
            S.SozlesmeKaydet(new BakimSozlesmesi
            {
                Id = s.Id, CariId = f.SeciliId("cari") ?? 0, CihazId = f.SeciliId("cihaz") ?? 0, Kapsam = f.Metin("kapsam"),
                Baslangic = f.Tarih("bas") ?? Bugun, Bitis = f.Tarih("bit") ?? Bugun, PeriyotAy = f.Sayi("periyot") ?? 0,
                BedelKurus = f.Para("bedel"), Aktif = f.Onay("aktif"), Not = f.Metin("not"),
            });
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
            // Reopens the contracts panel so both lists reflect the save.
            Dispatcher.BeginInvoke(BakimSozlesmeleri);
            return true;
        }, "Kaydet", cm.Count == 0 ? Ui.Metin("Önce cihazı servis kabulünde ya da müşteri cihazları listesinde kaydedin.", 12, "Metin3", sar: true) : null, null, digerleri);
    }
}
