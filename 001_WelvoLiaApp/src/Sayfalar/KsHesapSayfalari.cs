/*
 * Two pages for personal finance, one for accounts and one for budgets, each showing a Tablo
 * filled from KisiselServisi. Kur sets up the columns and actions, Yenile reloads the rows, and
 * Formu opens a prefilled form panel. When that form is submitted, a fresh record is built from
 * the field values and handed to the service's save method, and the callback returns true. Adding
 * and editing are offered only when Yazabilir("kisisel", "kisisel.yaz") passes.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace WelvoLia.App.Sayfalar;

public sealed class KsHesapSayfasi : Sayfa
{
    /// <summary>
    /// Flipped by the "Kapalıları göster" action and passed to Hesaplar, so closed accounts appear
    /// only while it is true.
    /// </summary>
    private bool _pasif;
    private readonly Tablo _t = new();
    private readonly TextBlock _ozet = Ui.Metin("", 12, "Metin3");
    public KsHesapSayfasi() : base("Hesaplarım", "Nakit, banka, birikim ve kredi kartı hesapları. Bakiye = açılış + hareketler; hedeflere ayrılan tutar serbest bakiyeden düşülür (iki kez sayılmaz).") { }
    /// <summary>
    /// Each read calls Ks.S(Db, O) again, so Yenile stores it in a local to use one instance for
    /// both the rows and the totals.
    /// </summary>
    KisiselServisi S => Ks.S(Db, O);

    protected override void Kur()
    {
        _t.Kolon<KsHesapDurum>("Hesap", x => x.Hesap.Ad, genislik: 1.4)
          .Kolon<KsHesapDurum>("Tür", x => KisiselServisi.TurAd(x.Hesap.Tur))
          .Kolon<KsHesapDurum>("Kurum", x => x.Hesap.Kurum)
          .Kolon<KsHesapDurum>("Para", x => x.Hesap.ParaBirimi, genislik: 0.5)
          .Kolon<KsHesapDurum>("Bakiye", x => Ks.Tutar(x.Bakiye, x.Hesap.ParaBirimi))
          .Kolon<KsHesapDurum>("Hedefe ayrılan", x => Ks.Tutar(x.Ayrilan, x.Hesap.ParaBirimi))
          .Kolon<KsHesapDurum>("Serbest", x => Ks.Tutar(x.Serbest, x.Hesap.ParaBirimi));
        // Opening a row edits its account only with write permission; otherwise the event does
        // nothing.
        _t.Acildi += o => { if (Yazabilir("kisisel", "kisisel.yaz")) Formu(((KsHesapDurum)o).Hesap); };

        if (Yazabilir("kisisel", "kisisel.yaz")) Eylem("+ Hesap", () => Formu(new()), "BirincilDugme");
        Eylem("Kapalıları göster", () => { _pasif = !_pasif; Yenile(); });
        Icerik(ListeDuzeni(_t, _ozet));
    }

    public override void Yenile()
    {
        var s = S; var h = s.Hesaplar(_pasif); _t.Doldur(h);
        // ToplamBakiye yields pairs keyed by currency, so the summary holds one formatted total
        // per currency joined by " · ", for example a TRY total and a USD total side by side.
        _ozet.Text = "Toplam: " + string.Join(" · ", s.ToplamBakiye().Select(x => Ks.Tutar(x.Value, x.Key)));
    }
    public override void Yeni() { if (Yazabilir("kisisel", "kisisel.yaz")) Formu(new()); }

    private void Formu(KsHesap h)
    {
        var f = new Form()
            .Metin("ad", "Hesap adı", h.Ad, true)
            .Secim("tur", "Tür", EnumSec<KsHesapTuru>(KisiselServisi.TurAd), h.Tur, true)
            .Metin("pb", "Para birimi", h.ParaBirimi, true, "TRY, USD, EUR…")
            .Para("ac", "Açılış bakiyesi", h.AcilisKurus, ipucu: "kredi kartında borç eksi yazılır")
            .Metin("kurum", "Banka / kurum", h.Kurum)
            .CokSatir("not", "Not", h.Not)
            .Onay("aktif", "Kullanımda", h.Id == 0 || h.Aktif);
        FormPaneli(h.Id == 0 ? "Yeni hesap" : h.Ad, f, () =>
        {
            // The saved record keeps the original Id, and only the fields on the form are copied
            // into it.
            S.HesapKaydet(new KsHesap { Id = h.Id, Ad = f.Metin("ad"), Tur = f.Secili<KsHesapTuru>("tur"),
                ParaBirimi = f.Metin("pb"), AcilisKurus = f.Para("ac"), Kurum = f.Metin("kurum"), Not = f.Metin("not"), Aktif = f.Onay("aktif") });
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); return true;
        }, ust: Ui.Metin("Hesap numarası / kart numarası yazmayın; program bunları istemez.", 12, "Metin3"));
    }
}

public sealed class KsButceSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    /// <summary>
    /// Rebuilt on every Yenile; the category column shows "" for an id missing from the map and
    /// "Tümü" when the budget has no category.
    /// </summary>
    private System.Collections.Generic.Dictionary<int, string> _k = [];
    public KsButceSayfasi() : base("Bütçeler", "Kategori ya da hesap bazında aylık veya tarih aralıklı bütçe. Uyarı eşiğinde ve aşımda bildirim; önceki dönemle karşılaştırma.") { }
    KisiselServisi S => Ks.S(Db, O);

    protected override void Kur()
    {
        _t.Kolon<KsButceDurum>("Bütçe", x => x.Butce.Ad, genislik: 1.3)
          .Kolon<KsButceDurum>("Kategori", x => x.Butce.KategoriId is { } i ? _k.GetValueOrDefault(i, "") : "Tümü")
          .Kolon<KsButceDurum>("Dönem", x => Tarih.Yaz(x.Bas) + " – " + Tarih.Yaz(x.Bit), genislik: 1.3)
          .Kolon<KsButceDurum>("Plan", x => (object)x.Plan, KolonTuru.Para)
          .Kolon<KsButceDurum>("Harcanan", x => (object)x.Gercek, KolonTuru.Para)
          .Kolon<KsButceDurum>("Kalan", x => (object)x.Kalan, KolonTuru.Para)
          .Kolon<KsButceDurum>("%", x => $"%{x.Yuzde:0}", KolonTuru.Rozet,
              renk: x => x.Asildi ? "#33EF5F57" : x.Uyari ? "#33E8B339" : null)
          .Kolon<KsButceDurum>("Önceki dönem", x => x.OncekiGercek is { } g ? Para.Yaz(g) : "—");
        _t.Acildi += o => { if (Yazabilir("kisisel", "kisisel.yaz")) Formu(((KsButceDurum)o).Butce); };
        // A new budget defaults to monthly, starting on the first day of the current month.
        if (Yazabilir("kisisel", "kisisel.yaz")) Eylem("+ Bütçe", () => Formu(new() { Aylik = true, Bas = new DateOnly(O.Saat.Bugun.Year, O.Saat.Bugun.Month, 1) }), "BirincilDugme");
        Eylem("Dışa aktar", () => Kaydet(S.ButceRaporu(), "xlsx"));
        Icerik(ListeDuzeni(_t));
    }
    /// <summary>
    /// The map is rebuilt before Doldur because the category column reads it while rendering.
    /// ToDictionary throws if two categories share an Id.
    /// </summary>
    public override void Yenile() { var s = S; _k = s.Kategoriler().ToDictionary(x => x.Id, x => x.Ad); _t.Doldur(s.ButceDurumu()); }

    private void Formu(KsButce b)
    {
        // A suggestion is fetched only when the budget already has a category, and it is shown
        // above the form as information.
        var s = S; var oneri = b.KategoriId is { } k ? s.ButceOnerisi(k) : null;
        var f = new Form()
            .Metin("ad", "Ad", b.Ad, true)
            .Secim("k", "Kategori (boş = tüm giderler)", Ks.Kategoriler(s, false), b.KategoriId, false, true, "", true)
            .Secim("h", "Hesap (isteğe bağlı)", Ks.Hesaplar(s), b.HesapId, false, true)
            .Para("tutar", "Tutar", b.TutarKurus == 0 ? null : b.TutarKurus, true, "TL")
            .Metin("pb", "Para birimi", b.ParaBirimi, true)
            .Onay("aylik", "Her ay yenilensin", b.Aylik)
            .Tarih("bas", "Başlangıç", b.Bas == default ? O.Saat.Bugun : b.Bas, true)
            .Tarih("bit", "Bitiş (aylık değilse)", b.Bit == default ? null : b.Bit)
            .Sayi("u", "Uyarı yüzdesi", b.UyariYuzde, true)
            .Onay("aktif", "Açık", b.Id == 0 || b.Aktif);
        FormPaneli(b.Id == 0 ? "Yeni bütçe" : b.Ad, f, () =>
        {
            var bas = f.TarihZorunlu("bas"); var ayl = f.Onay("aylik");
            S.ButceKaydet(new KsButce { Id = b.Id, Ad = f.Metin("ad"), KategoriId = f.SeciliId("k"), HesapId = f.SeciliId("h"),
                TutarKurus = f.Para("tutar"), ParaBirimi = f.Metin("pb"), Aylik = ayl, Bas = bas,
                Bit = f.Tarih("bit") ?? (ayl ? bas.AddMonths(1).AddDays(-1) : bas),
                UyariYuzde = f.Sayi("u") ?? 80, Aktif = f.Onay("aktif") });
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); return true;
        }, ust: oneri is { } o ? Ui.Metin("Son 3 ayın ortalamasına göre öneri: " + Para.Yaz(o) + " (yalnız bilgi).", 12, "Metin3") : null);
    }
}
