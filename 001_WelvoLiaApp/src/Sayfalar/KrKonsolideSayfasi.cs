/*
 * Builds a management consolidation over group companies whose databases exist on this computer,
 * and lets the user mark a local account as belonging to another group company. Kur adds the
 * actions and a scrolling host for _sonuc. Yenile puts the intro text into _sonuc, and Goster
 * later replaces it with results. Hesapla gathers the period, the reporting currency and each
 * company's currency and rates in one form. It then opens each selected company with its own
 * session, passes the inputs to Konsolidasyon.Hesapla and hands the result to Goster. Both actions
 * need the last central login result and otherwise stop with a warning.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.App.Hizmetler;
using WelvoLia.Core.Altyapi;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;

namespace WelvoLia.App.Sayfalar;

/// <summary> Konsolidasyon: merkez hesabındaki firmaları bu bilgisayarda topla → elemeli ve mutabakatlı yönetim konsolide tablosu. </summary>
public sealed class KrKonsolideSayfasi : Sayfa
{
    /// <summary>
    /// Shared result area: Yenile fills it only while it is empty, and Goster clears it before
    /// writing a new result.
    /// </summary>
    readonly StackPanel _sonuc = new();

    public KrKonsolideSayfasi() : base("Grup konsolidasyonu",
        "Bu bilgisayarda açılmış grup şirketlerinin defterlerinden yönetim konsolidasyonu: şirketler arası satış / alış ve alacak / borç elenir, kur çevirisi yapılır, tutmayan kayıtlar mutabakatta listelenir. Yasal (TFRS / VUK) konsolide mali tablo değildir.") { }

    protected override void Kur()
    {
        Eylem("Hesapla", Hesapla, "BirincilDugme");
        // The group-account action is added only when Yazabilir approves the two given permission
        // keys.
        if (Yazabilir("kurumsal", "kurumsal.konsolide")) Eylem("Grup şirketi carisi", GrupCari);
        var sv = new ScrollViewer { Content = _sonuc, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Icerik(sv);
    }

    public override void Yenile()
    {
        // Returning early keeps an already computed result on screen when the page is refreshed.
        if (_sonuc.Children.Count > 0) return;
        _sonuc.Children.Add(Ui.Metin("“Hesapla” ile şirketleri, dönemi ve çeviri kurlarını seçin. Her şirket için o şirketteki yetkiniz (muhasebe görme + konsolide) aranır; yetkisiz şirket hesaba girmez ve listede nedeniyle görünür.", 13));
        _sonuc.Children.Add(Ui.Metin("Şirketler arası işlemlerin elenmesi için her şirkette, grup şirketine ait cari “Grup şirketi carisi” ile işaretlenmelidir.", 12, "Metin3"));
    }

    void GrupCari()
    {
        MerkezGirisSonuc? g = Uygulama.Mevcut.Acici.SonMerkezGirisi;
        if (g is null) { Bildirim.Goster("Grup şirketlerini listelemek için mivodor.com hesabınızla çevrimiçi giriş gerekir.", BildirimTuru.Uyari); return; }
        // The company list leaves out the currently open company, so an account cannot be linked
        // to its own company.
        Form f = new Form()
            .Secim("cari", "Bu firmadaki cari", Cariler(true), null, true, true, "", true)
            .Secim("firma", "Hangi grup şirketi", g.Firmalar.Where(x => x.Id != Uygulama.Mevcut.Firma?.FirmaId).Select(x => new Secenek(x.Id, x.Ad)), aranabilir: true, zorunlu: true);
        var firmalar = g.Firmalar.Select(x => (x.Id, x.Ad)).ToList();
        FormPaneli("Grup şirketi carisi", f, () =>
        {
            // The stored name is looked up by the selected id in the same central list the choices
            // came from.
            string fid = f.SeciliMetin("firma")!, ad = firmalar.First(x => x.Id == fid).Ad;
            new KurumsalServisi(Db, O).GrupSirketiYaz(f.SeciliId("cari")!.Value, fid, ad);
            Bildirim.Goster("Cari grup şirketi olarak işaretlendi.", BildirimTuru.Olumlu);
            return true;
        }, "Kaydet");
    }

    void Hesapla()
    {
        Uygulama U = Uygulama.Mevcut;
        MerkezGirisSonuc? g = U.Acici.SonMerkezGirisi;
        if (g is null || U.Firma is null) { Bildirim.Goster("Konsolidasyon için mivodor.com hesabınızla çevrimiçi giriş gerekir (şirket listesi oradan gelir).", BildirimTuru.Uyari); return; }
        // The form defaults to the range Kr.BuAy returns for the session clock.
        var (c, d) = Kr.BuAy(O.Saat);
        var firmalar = g.Firmalar.Select(x => (x.Id, x.Ad)).ToList();
        string merkezId = g.Kullanici.Id, aktifId = U.Firma.FirmaId;
        Form f = new Form().Tarih("bas", "Dönem başı", c, true).Tarih("bit", "Dönem sonu", d, true)
            .Metin("pb", "Raporlama para birimi", "TRY", true);
        // Each company gets four fields keyed by prefix plus company id: s_ include (on by
        // default), p_ book currency, o_ average rate and k_ period-end rate; the callback reads
        // them back with the same keys.
        foreach (var x in firmalar)
            f.Onay("s_" + x.Id, x.Ad, true)
                .Metin("p_" + x.Id, x.Ad + " · defter para birimi", "TRY", false)
                .Metin("o_" + x.Id, x.Ad + " · ortalama kur", "1", false)
                .Metin("k_" + x.Id, x.Ad + " · dönem sonu kuru", "1", false);
        FormPaneli("Konsolidasyon", f, () =>
        {
            var bas = f.TarihZorunlu("bas"); var bit = f.TarihZorunlu("bit");
            // Every database opened here is collected so the finally block disposes it, even when
            // a later company throws.
            var ziyaret = new List<FirmaDb>();
            var sirketler = new List<KonsGirdi>();
            var atlanan = new List<string>();
            try
            {
                foreach (var x in firmalar.Where(x => f.Onay("s_" + x.Id)))
                {
                    // A comma is turned into a dot and parsed with the invariant culture, so
                    // "34,25" becomes 34.25. An empty or non-numeric rate aborts the whole
                    // calculation with the company's name.
                    if (!decimal.TryParse(f.Metin("o_" + x.Id).Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal o) ||
                        !decimal.TryParse(f.Metin("k_" + x.Id).Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal k))
                        throw new IsKuraliHatasi(x.Ad + ": kur sayı olmalı (ör. 34,25).");
                    string cins = f.Metin("p_" + x.Id).ToUpperInvariant();
                    // The active company reuses the page's own Db and session, so it is not
                    // reopened and not added to ziyaret.
                    if (x.Id == aktifId) { sirketler.Add(new KonsGirdi(x.Id, x.Ad, Db, O, cins, o, k)); continue; }
                    string yol = U.Depo.DbYolu(x.Id);
                    // A company whose database file is missing is skipped with a reason rather
                    // than stopping the run.
                    if (!File.Exists(yol)) { atlanan.Add(x.Ad + ": bu bilgisayarda henüz açılmamış"); continue; }
                    FirmaDb db = Kurulum.Ac(yol, O.Saat);
                    ziyaret.Add(db);
                    LisansSonuc sonuc = U.Acici.LisansDenetle(x.Id);
                    // The user is matched by central id and must be active.
                    Kullanici? ku = db.Kullanicilar.AsNoTracking().FirstOrDefault(k => k.MerkezId == merkezId && merkezId != "" && k.Aktif);
                    // The database is already in ziyaret here, so a skipped company is still
                    // disposed.
                    if (sonuc.Durum == LisansDurumu.Askida || ku is null) { atlanan.Add(x.Ad + ": " + (ku is null ? "bu firmada kullanıcınız yok ya da pasif" : "lisans askıda")); continue; }
                    // Each company gets its own session with its own permissions, license result
                    // and field-encryption key, and only the clock is shared.
                    var firmaOtur = new WelvoLia.Core.Guvenlik.Oturum { Kullanici = ku, Yetkiler = YerelKimlik.Yetkiler(db, ku), Lisans = sonuc, Saat = O.Saat, Sifreleme = new WelvoLia.Core.Guvenlik.AlanSifreleme(U.Depo.VeriAnahtari(x.Id)) };
                    sirketler.Add(new KonsGirdi(x.Id, x.Ad, db, firmaOtur, cins, o, k));
                }
                // This is reached when nothing was selected or every selected company was skipped.
                if (sirketler.Count == 0) throw new IsKuraliHatasi("Hesaplanabilecek şirket yok.");
                Goster(Konsolidasyon.Hesapla(sirketler, bas, bit), bas, bit, atlanan);
            }
            finally { foreach (FirmaDb db in ziyaret) db.Dispose(); }
            return true;
        }, "Kaydet", Ui.Metin("Kurlar sizin girdiğiniz değerlerdir: gelir / gider dönem ortalaması, bakiyeler dönem sonu kuru ile çevrilir. Aynı para biriminde 1 bırakın.", 12, "Metin3"));
    }

    void Goster(KonsSonuc k, DateOnly bas, DateOnly bit, List<string> disari)
    {
        _sonuc.Children.Clear();
        _sonuc.Children.Add(Ui.Uyari(k.Not, "bilgi"));
        _sonuc.Children.Add(Ui.Metin(Tarih.Yaz(bas) + " – " + Tarih.Yaz(bit), 13));
        var t = new Tablo()
            .Kolon<KonsSirket>("Şirket", x => x.Ad, KolonTuru.Metin, 1.5)
            .Kolon<KonsSirket>("Gelir", x => x.Gelir, KolonTuru.Para)
            .Kolon<KonsSirket>("Gider", x => x.Gider, KolonTuru.Para)
            .Kolon<KonsSirket>("Alacak", x => x.Alacak, KolonTuru.Para)
            .Kolon<KonsSirket>("Borç", x => x.Borc, KolonTuru.Para)
            .Kolon<KonsSirket>("Not", x => x.Hata, KolonTuru.Metin, 1.6);
        t.Doldur(k.Sirketler);
        _sonuc.Children.Add(t.Grid);

        var rt = new RaporTablo
        {
            Baslik = "Grup yönetim konsolidasyonu",
            Sutunlar = [new Sutun("Kalem", SutunTuru.Metin, 2), new Sutun("Toplam", SutunTuru.Para), new Sutun("Elenen", SutunTuru.Para), new Sutun("Konsolide", SutunTuru.Para)],
            Not = k.Not,
            ToplamSatiri = false,
        };
        rt.Satirlar.Add(["Gelir", k.ToplamGelir, k.ElenenGelir, k.KonsGelir]);
        rt.Satirlar.Add(["Gider", k.ToplamGider, k.ElenenGider, k.KonsGider]);
        // The result row is income minus expense in each column, e.g. income 1000 and expense 600
        // give 400.
        rt.Satirlar.Add(["Sonuç", k.ToplamGelir - k.ToplamGider, k.ElenenGelir - k.ElenenGider, k.KonsGelir - k.KonsGider]);
        rt.Satirlar.Add(["Alacak", k.ToplamAlacak, k.ElenenAlacak, k.KonsAlacak]);
        rt.Satirlar.Add(["Borç", k.ToplamBorc, k.ElenenBorc, k.KonsBorc]);
        // Null cells leave the eliminated and consolidated columns empty for the unreconciled
        // difference.
        rt.Satirlar.Add(["Konsolidasyon farkı (mutabakatsız)", k.KonsolidasyonFarki, null, null]);
        var kt = new Tablo();
        // The report model rt is also what the export button saves, so the export holds this
        // summary and not the per-company grid.
        RaporlarSayfasi.TabloDoldur(kt, rt);
        _sonuc.Children.Add(Ui.Bosluk(12));
        _sonuc.Children.Add(kt.Grid);

        if (k.Mutabakat.Count > 0)
        {
            _sonuc.Children.Add(Ui.Metin("MUTABAKAT FARKLARI", 11, "Metin3", FontWeights.SemiBold));
            // Both sides of each mismatch are shown, and the difference is appended only when it
            // is non-zero.
            foreach (KonsFark m in k.Mutabakat) _sonuc.Children.Add(Ui.Metin(
                m.A + " ↔ " + m.B + " · " + m.Kalem + " · " + Para.Yaz(m.ATarafi) + " / " + Para.Yaz(m.BTarafi)
                    + (m.Fark != 0 ? " · fark " + Para.Yaz(m.Fark) : ""), 12.5));
        }
        // Companies left out of the calculation are listed with their reasons.
        foreach (string a in disari) _sonuc.Children.Add(Ui.Metin("• " + a, 12, "Metin3"));
        _sonuc.Children.Add(Ui.Dugme("Dışa aktar", () => Kaydet(rt, "xlsx")));
    }
}
