/*
 * Shows received and given cheques and promissory notes in a table with a totals line, and lets
 * the user add records or act on one. Kur builds the columns and actions once; Yenile reloads cari
 * names into _c before filling the table, because the cari column reads that map. Opening a row
 * calls Ac, which builds a detail panel whose buttons depend on the record's status and the user's
 * rights. Each button gathers an account and/or date through HesapSec and TarihSor, calls the
 * service, then Bitti closes the panel and reloads the page.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

public sealed class CekSenetSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly TextBlock _ozet = Ui.Metin("", 13, "Metin2");
    /// <summary>
    /// Map from cari id to name, rebuilt on every Yenile. The table and detail panel look names up
    /// here, so an id missing from the map shows as an empty string.
    /// </summary>
    private Dictionary<int, string> _c = new();

    public CekSenetSayfasi() : base("Çek / senet", "Alınan çek/senetler portföyde izlenir; tahsil, ciro, karşılıksız ve verilen çek ödemesi cari ve hesap bakiyelerine hareket olarak işlenir.") { }

    /// <summary>
    /// Builds a fresh service on every access rather than holding one, so each call gets its own
    /// instance over the current Db.
    /// </summary>
    private CekSenetServisi S => new(Db, O);
    protected override void Kur()
    {
        // The Vade cell is highlighted only for overdue records still open (Portfoyde,
        // TahsileVerildi or Verildi). A collected or endorsed cheque past its due date stays
        // uncoloured.
        _t.Kolon<CekSenet>("No", x => x.No).Kolon<CekSenet>("Tür", x => CekSenetServisi.TurAd(x.Tur), KolonTuru.Rozet,
                renk: x => CekSenetServisi.Alinan(x.Tur) ? "#223FBF7F" : "#22F0782F")
            .Kolon<CekSenet>("Seri no", x => x.SeriNo).Kolon<CekSenet>("Banka", x => x.Banka).Kolon<CekSenet>("Cari", x => _c.GetValueOrDefault(x.CariId, ""), genislik: 1.8)
            .Kolon<CekSenet>("Vade", x => x.Vade, KolonTuru.Tarih, renk: x => x.Vade < Bugun &&
            (x.Durum == CekSenetDurumu.Portfoyde || x.Durum == CekSenetDurumu.TahsileVerildi || x.Durum == CekSenetDurumu.Verildi) ? "#33EF5F57" : null)
            .Kolon<CekSenet>("Durum", x => CekSenetServisi.DurumAd(x.Durum), KolonTuru.Rozet, genislik: 1.2)
            .Kolon<CekSenet>("Tutar", x => x.TutarKurus, KolonTuru.Para);
        _t.Acildi += o => Ac((CekSenet)o);
        // Users without muhasebe write rights see only the list, the export actions and the
        // read-only detail panel.
        if (Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            Eylem("+ Alınan çek / senet", () => Form(true), "BirincilDugme", "Müşteriden alınan çek ya da senet (Ctrl+N)");
            Eylem("+ Verilen çek / senet", () => Form(false));
        }
        DisaAktarEylemleri(() => S.VadeRaporu(true));
        Icerik(Ui.Dikey(_ozet, Ui.Bosluk(), ListeDuzeni(_t)));
    }

    public override void Yenile()
    {
        _c = Db.Cariler.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        _t.Doldur(S.Liste());
        // The tuple is deconstructed by position, so this order must match the order in which Ozet
        // returns its values.
        var (portfoy, tahsilde, odenecek, gPortfoy, gOdenecek, y1, y2) = S.Ozet();
        // The overdue segment is appended only when the received and given overdue totals together
        // are above zero.
        _ozet.Text = $"Portföy {Para.Yaz(portfoy)} · tahsilde {Para.Yaz(tahsilde)} · ödenecek (verilen) {Para.Yaz(odenecek)} · 30 gün içinde vadesi gelen: alınan {Para.Yaz(y1)}, verilen {Para.Yaz(y2)}"
            + (gPortfoy + gOdenecek > 0 ? $" · VADESİ GEÇEN: alınan {Para.Yaz(gPortfoy)}, verilen {Para.Yaz(gOdenecek)}" : "");
    }

    public override void Yeni()
    {
        // The Yeni shortcut always opens the received-item form. Given items are reached only
        // through their own button.
        if (Yazabilir("muhasebe", "muhasebe.yaz")) { Form(true); }
    }
    private void Form(bool alinan)
    {
        // The type choice is limited to the chosen direction, so a received form can never save a
        // given type. The default is the cheque option.
        var turler = alinan
            ? new List<Secenek> { new(CekSenetTuru.AlinanCek, "Çek"), new(CekSenetTuru.AlinanSenet, "Senet") }
            : new List<Secenek> { new(CekSenetTuru.VerilenCek, "Çek"), new(CekSenetTuru.VerilenSenet, "Senet") };
        var f = new Form().Secim("tur", "Tür", turler, alinan ? CekSenetTuru.AlinanCek : CekSenetTuru.VerilenCek, zorunlu: true)
            .Secim("cari", alinan ? "Alındığı cari" : "Verildiği cari", Cariler(true), null, true, true, "", true).Metin("seri", "Çek / senet no", zorunlu: true)
            .Metin("banka", "Banka").Metin("sube", "Şube");
        // The drawer field exists only on received items. Given records are saved with an empty
        // Borclu.
        if (alinan)
        { f.Metin("borclu", "Keşideci / borçlu", ipucu: "Çeki yazan kişi ya da firma (cari ile aynı olmayabilir)"); }
        f.Para("tutar", "Tutar", zorunlu: true)
            .Tarih("tarih", alinan ? "Alış tarihi" : "Veriliş tarihi", Bugun, zorunlu: true).Tarih("vade", "Vade", zorunlu: true)
            .CokSatir("aciklama", "Açıklama");
        FormPaneli(alinan ? "Alınan çek / senet" : "Verilen çek / senet", f, () =>
        {
            var s = S.Kaydet(new CekSenet
            {
                Tur = f.Secili<CekSenetTuru>("tur"), CariId = f.SeciliId("cari")!.Value, SeriNo = f.Metin("seri"), Banka = f.Metin("banka"),
                Sube = f.Metin("sube"), Borclu = alinan ? f.Metin("borclu") : "", TutarKurus = f.Para("tutar"), IslemTarihi = f.TarihZorunlu("tarih"),
                Vade = f.TarihZorunlu("vade"), Aciklama = f.Metin("aciklama")
            });
            Bildirim.Goster(alinan ? $"{s.No} portföye alındı; cari bakiyesinden düşüldü." : $"{s.No} verildi; tedarikçi borcundan düşüldü.", BildirimTuru.Olumlu);
            return true;
        });
        // Separate draft keys keep unsaved received and given entries from overwriting each other.
        TaslakKullan(f, alinan ? "ceksenet:alinan" : "ceksenet:verilen");
    }

    /// <summary>
    /// Returns null only when the prompt is cancelled. Text not in exact dd.MM.yyyy form throws
    /// IsKuraliHatasi instead, so a typo stops the action with a message rather than silently
    /// aborting it.
    /// </summary>
    private DateOnly? TarihSor(string baslik)
    {
        var t = Ui.Sor(baslik, "Tarih (gg.aa.yyyy):", Tarih.Yaz(Bugun));
        if (t == null) { return null; }
        if (!DateOnly.TryParseExact(t.Trim(), "dd.MM.yyyy", out var d)) { throw new IsKuraliHatasi("Tarih gg.aa.yyyy biçiminde olmalı."); }
        return d;
    }
    /// <summary>
    /// Lists active accounts other than credit cards, limited to banks when yalnizBanka is set,
    /// ordered by Id and numbered from 1. For example, typing "2" returns the Id of the second
    /// listed account. Non-numeric or out-of-range input returns null, like a cancel. An empty list
    /// throws.
    /// </summary>
    private int? HesapSec(string baslik, bool yalnizBanka)
    {
        var h = Db.Hesaplar.AsNoTracking().Where(h => h.Aktif && h.Tur != HesapTuru.KrediKarti && (!yalnizBanka || h.Tur == HesapTuru.Banka)).OrderBy(h => h.Id).ToList();
        if (h.Count == 0) { throw new IsKuraliHatasi(yalnizBanka ? "Önce bir banka hesabı tanımlayın." : "Önce kasa / banka hesabı tanımlayın."); }
        if (!int.TryParse(Ui.Sor(baslik, "Hesap: " + string.Join(", ", h.Select((h, i) => $"{i+1}) {h.Ad}")) + "\nNumarasını yazın:", "1"), out var i) || i < 1 || i > h.Count) { return null; }
        return h[i - 1].Id;
    }
    private void Ac(CekSenet c)
    {
        var p = new StackPanel();
        p.Children.Add(Ui.Metin($"{CekSenetServisi.TurAd(c.Tur)} · {c.SeriNo} · {c.Banka} {c.Sube}", 14, "Metin", FontWeights.SemiBold));
        p.Children.Add(Ui.Metin($"{_c.GetValueOrDefault(c.CariId)} · {Para.Yaz(c.TutarKurus)} · vade {Tarih.Yaz(c.Vade)} · {CekSenetServisi.DurumAd(c.Durum)}" + (c.Borclu != "" ? " · keşideci " + c.Borclu : ""), 12.5, "Metin2"));
        var tg = new Tablo().Kolon<CekSenetHareket>("Tarih", x => x.Tarih, KolonTuru.Tarih)
            .Kolon<CekSenetHareket>("Durum", x => CekSenetServisi.DurumAd(x.Durum)).Kolon<CekSenetHareket>("Açıklama", x => x.Aciklama, genislik: 2)
            .Kolon<CekSenetHareket>("Kişi", x => x.Kullanici);
        tg.Doldur(S.Gecmis(c.Id)); tg.Grid.MaxHeight = 220; // pano küçükse kendi içinde kayar; kasmaz
        p.Children.Add(Ui.Bosluk()); p.Children.Add(tg.Grid);
        var dugmeler = new List<Button>();
        if (Yazabilir("muhasebe", "muhasebe.yaz"))
        {
            // The available actions follow the status. Tahsile ver and Ciro are offered only while
            // the item is still in the portfolio.
            if (c.Durum == CekSenetDurumu.Portfoyde)
            {
                // The account is asked first, then the date. Cancelling either prompt skips the
                // service call and leaves the panel open.
                dugmeler.Add(Ui.Dugme("Tahsile ver", () => { if (HesapSec("Tahsile ver", true) is { } h && TarihSor("Tahsile verme tarihi") is { } d) { S.TahsileVer(c.Id, h, d); Bitti("Tahsile verildi."); } }));
                dugmeler.Add(Ui.Dugme("Ciro et", () =>
                {
                    var ad = Ui.Sor("Ciro", "Ciro edilecek cari (adı ya da adının başı):");
                    if (string.IsNullOrWhiteSpace(ad)) { return; }
                    // Loads the active caris other than the item's own cari, then filters them in
                    // memory by a culture-aware, case-insensitive name prefix. Exactly one match
                    // is needed: "Ak" matching two caris throws "2 cari eşleşti".
                    var ayni = Db.Cariler.AsNoTracking().Where(x => x.Aktif && x.Id != c.CariId).ToList().Where(x => x.Ad.StartsWith(ad.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList();
                    if (ayni.Count != 1) { throw new IsKuraliHatasi(ayni.Count == 0 ? "Bu adla cari bulunamadı." : $"{ayni.Count} cari eşleşti; adı daha ayrıntılı yazın."); }
                    if (TarihSor("Ciro tarihi") is { } d && Ui.Onayla("Ciro", $"{c.No} ({Para.Yaz(c.TutarKurus)}) → {ayni[0].Ad}. Tedarikçi borcundan düşülecek.", "Ciro et"))
                    { S.Ciro(c.Id, ayni[0].Id, d); Bitti("Ciro edildi."); }
                }));
            }
            if (c.Durum == CekSenetDurumu.Portfoyde || c.Durum == CekSenetDurumu.TahsileVerildi)
            {
                // Uses the account already stored on the item (KonumHesapId) when present. The
                // user is asked to pick a cash or bank account only when it is null.
                dugmeler.Add(Ui.Dugme("Tahsil edildi", () => { if ((c.KonumHesapId ?? HesapSec("Tahsil edildi", false)) is { } h && TarihSor("Tahsil tarihi") is { } d) { S.TahsilEt(c.Id, d, h); Bitti("Tahsil edildi."); } }, "BirincilDugme"));
                dugmeler.Add(Ui.Dugme("Karşılıksız / iade", () =>
                {
                    var n = Ui.Sor("Karşılıksız ya da iade", "Neden? (yalnız \"iade\" yazarsanız iade olarak işlenir)");
                    if (string.IsNullOrWhiteSpace(n)) { return; }
                    // Only the trimmed text "iade", compared without case, marks the item as
                    // returned. Any other text is passed as the reason with the flag false.
                    if (TarihSor("Tarih") is { } d) { S.Karsiliksiz(c.Id, d, n, n.Trim().Equals("iade", StringComparison.CurrentCultureIgnoreCase)); Bitti("İşlendi; müşteri yeniden borçlandırıldı."); }
                }, ipucu: "Müşteri yeniden borçlanır (portföyden çıkar)"));
            }
            if (c.Durum == CekSenetDurumu.Verildi)
            {
                dugmeler.Add(Ui.Dugme("Ödendi", () => { if (HesapSec("Ödendiği banka", true) is { } h && TarihSor("Ödeme tarihi") is { } d) { S.Ode(c.Id, h, d); Bitti("Ödendi olarak işlendi."); } }, "BirincilDugme"));
            }
            // Cancelling also needs the muhasebe.iptal right and is offered only in the Portfoyde
            // and Verildi states.
            if (Var("muhasebe.iptal") && c.Durum is CekSenetDurumu.Portfoyde or CekSenetDurumu.Verildi)
            {
                dugmeler.Add(Ui.Dugme("İptal", () => { var n = Ui.Sor("Kaydı iptal et", "Yanlış girişin iptal nedeni (bağlı tahsilat/ödeme de iptal edilir):"); if (!string.IsNullOrWhiteSpace(n)) { S.Iptal(c.Id, n); Bitti("İptal edildi."); } }));
            }
        }
        // The width is set before PanelAc is called, so the panel opens at 640.
        PanelGenislik = 640; PanelAc(c.No, p, dugmeler.ToArray());
    }
    /// <summary>
    /// The record captured by the panel is stale after any action. Closing the panel and calling
    /// Yenile makes a reopened row show the new status and buttons.
    /// </summary>
    private void Bitti(string m)
    {
        Bildirim.Goster(m, BildirimTuru.Olumlu);
        PanelKapat();
        Yenile();
    }
}
