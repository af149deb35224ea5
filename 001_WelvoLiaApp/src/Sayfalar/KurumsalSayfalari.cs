/*
 * Two management pages built on the Sayfa base. One lists unit budgets against actual amounts, and
 * the other lists planned against current headcount per unit. Each page defines its table columns
 * in Kur and fills the table in Yenile from a new KurumsalServisi. Editing forms open only when
 * Yazabilir grants the matching permission, and saving a form goes straight to the service.
 */
using WelvoLia.App;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using System.Windows;
using System.Windows.Controls;

namespace WelvoLia.App.Sayfalar;

public sealed class KrButceSayfasi : Sayfa
{
    readonly Tablo _t = new();
    public KrButceSayfasi() : base("Birim bütçeleri", "Şube / departman bazında gelir ya da gider bütçesi ve gerçekleşen. Tanımlamak için kurumsal finans yetkisi gerekir.") { }
    /// <summary>
    /// A new service is created on each access and bound to the page's current Db and O.
    /// </summary>
    KurumsalServisi S => new(Db, O);

    protected override void Kur()
    {
        _t.Kolon<KButceDurum>("Birim", x => x.Birim, KolonTuru.Metin, 1.5)
          .Kolon<KButceDurum>("Tür", x => x.Butce.Gelir ? "Gelir" : "Gider", KolonTuru.Rozet)
          .Kolon<KButceDurum>("Dönem", x => $"{Tarih.Yaz(x.Butce.Bas)} – {Tarih.Yaz(x.Butce.Bit)}", KolonTuru.Metin, 1.3)
          .Kolon<KButceDurum>("Bütçe", x => x.Butce.TutarKurus, KolonTuru.Para)
          .Kolon<KButceDurum>("Gerçekleşen", x => x.Gercek, KolonTuru.Para)
          .Kolon<KButceDurum>("Kalan", x => x.Kalan, KolonTuru.Para)
          .Kolon<KButceDurum>("%", x => $"%{x.Yuzde:0}", KolonTuru.Rozet, 1, x => x.Asildi ? "#33EF5F57" : (x.Uyari ? "#33E8B339" : null));
        // Without finance write permission, opening a row does nothing.
        _t.Acildi += o =>
        { if (Yazabilir("kurumsal", "kurumsal.finans")) Formu(((KButceDurum)o).Butce); };
        if (Yazabilir("kurumsal", "kurumsal.finans"))
        { var (a, b) = Kr.BuAy(O.Saat); Eylem("+ Bütçe", () => Formu(new KurumsalButce { Bas = a, Bit = b })); }
        Icerik(ListeDuzeni(_t));
    }
    public override void Yenile() => _t.Doldur(S.ButceDurumu());

    void Formu(KurumsalButce b)
    {
        // A BirimId or TutarKurus of 0 counts as unset, so a new record's form opens with an empty
        // unit and an empty amount.
        var f = new Form().Secim("birim", "Birim", Kr.Birimler(Db, S), b.BirimId == 0 ? null : b.BirimId)
            .Onay("gelir", "Gelir bütçesi (işaretsiz = gider)", b.Gelir)
            .Tarih("bas", "Başlangıç", b.Bas).Tarih("bit", "Bitiş", b.Bit)
            .Para("tutar", "Tutar", b.TutarKurus == 0 ? null : b.TutarKurus)
            .Sayi("u", "Uyarı yüzdesi", b.UyariYuzde).CokSatir("not", "Not", b.Not);
        FormPaneli(b.Id == 0 ? "Yeni birim bütçesi" : "Bütçe", f, () =>
        {
            // The original Id is carried into the saved object. A blank warning percentage is
            // stored as 85.
            S.ButceKaydet(new KurumsalButce { Id = b.Id, BirimId = f.SeciliId("birim")!.Value, Gelir = f.Onay("gelir"), Bas = f.TarihZorunlu("bas"), Bit = f.TarihZorunlu("bit"),
                TutarKurus = f.Para("tutar"), UyariYuzde = f.Sayi("u") ?? 85, Not = f.Metin("not") });
            Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu); return true;
        });
    }
}

public sealed class KrKadroSayfasi : Sayfa
{
    readonly Tablo _t = new();
    public KrKadroSayfasi() : base("Kadro planı", "Birim başına planlanan personel sayısı, bugünkü atamalara göre mevcut ve açık. Personel görme yetkisi gerekir.") { }
    KurumsalServisi S => new(Db, O);

    protected override void Kur()
    {
        _t.Kolon<KKadroDurum>("Birim", x => x.Birim, KolonTuru.Metin, 1.6)
          .Kolon<KKadroDurum>("Plan", x => x.Plan, KolonTuru.Sayi)
          .Kolon<KKadroDurum>("Mevcut", x => x.Mevcut, KolonTuru.Sayi)
          .Kolon<KKadroDurum>("Açık", x => x.Eksik, KolonTuru.Sayi, 1, x => x.Eksik > 0 ? "#33E8B339" : null);
        // Editing needs the kurumsal.yonet permission rather than the finance one used for
        // budgets.
        _t.Acildi += o => { if (Yazabilir("kurumsal", "kurumsal.yonet")) Formu(((KKadroDurum)o).BirimId, ((KKadroDurum)o).Plan); };
        if (Yazabilir("kurumsal", "kurumsal.yonet"))
            Eylem("Plan yaz", () => Formu(null, 0));
        Icerik(ListeDuzeni(_t));
    }
    public override void Yenile() => _t.Doldur(S.KadroDurumu());

    void Formu(int? birim, int plan)
    {
        var f = new Form().Secim("birim", "Birim", Kr.Birimler(Db, S), birim).Sayi("plan", "Planlanan personel", plan);
        // A blank plan count is saved as 0.
        FormPaneli("Kadro planı", f, () => { S.KadroYaz(f.SeciliId("birim")!.Value, f.Sayi("plan") ?? 0); return true; });
    }
}
