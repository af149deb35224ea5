/*
 * Manages recurring bills and subscriptions. A table marks overdue entries and shows a monthly
 * equivalent for each one. A summary line gives the number of active records and the monthly cost
 * of TRY subscriptions. The page also has a toggle for cancelled entries, an add/edit form, and a
 * detail panel listing payments and price history with pay and undo actions. The _iptal flag is
 * the page's shared state, read by Yenile on every reload; the toggle, pay and undo paths all end
 * by calling Yenile. Write permission gates adding, editing, paying and undoing, while the report
 * export is always offered.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar;

public sealed class KsFaturaSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    private readonly TextBlock _ozet = Ui.Metin("", 12, "Metin3");
    /// <summary>
    /// Flipped by the show-cancelled action and passed to Faturalar on each reload.
    /// </summary>
    private bool _iptal;
    public KsFaturaSayfasi() : base("Fatura ve abonelikler", "Elektrik, su, internet, kira, yayın abonelikleri… Beklenen tutar, ödeme günü, hatırlatma, fiyat geçmişi ve iptal edilmiş abonelikler.") { }

    private KisiselServisi S => Ks.S(Db, O);
    private bool KYaz => Yazabilir("kisisel", "kisisel.yaz");

    protected override void Kur()
    {
        _t.Kolon<KsFatura>("Ad", x => x.Ad, genislik: 1.4);
        _t.Kolon<KsFatura>("Tür", x => x.Tur == KsFaturaTuru.Abonelik ? "Abonelik" : "Fatura", KolonTuru.Rozet);
        _t.Kolon<KsFatura>("Periyot", x => KisiselServisi.PeriyotAd(x.Periyot));
        // Only entries that are not cancelled and whose next date is strictly before today are
        // coloured; one due today is not.
        _t.Kolon<KsFatura>("Sonraki ödeme", x => x.SonrakiTarih, KolonTuru.Tarih,
            renk: x => !x.IptalEdildi && x.SonrakiTarih < O.Saat.Bugun ? "#33EF5F57" : null);
        _t.Kolon<KsFatura>("Beklenen", x => Ks.Tutar(x.BeklenenKurus, x.ParaBirimi));
        _t.Kolon<KsFatura>("Aylık karşılık", x => Ks.Tutar(KisiselServisi.AylikKarsilik(x.BeklenenKurus, x.Periyot), x.ParaBirimi));
        _t.Kolon<KsFatura>("Durum", x => x.IptalEdildi ? "İptal edildi" : "Aktif", KolonTuru.Rozet);
        _t.Acildi += o => Ac((KsFatura)o);
        if (KYaz) Eylem("+ Fatura / abonelik", () => Formu(new KsFatura { SonrakiTarih = O.Saat.Bugun }), "BirincilDugme");
        Eylem("İptalleri göster", () => { _iptal = !_iptal; Yenile(); });
        Eylem("Abonelik raporu", () => Kaydet(S.AbonelikRaporu(), "xlsx"));
        Icerik(ListeDuzeni(_t, _ozet));
    }

    public override void Yenile()
    {
        var liste = S.Faturalar(_iptal);
        _t.Doldur(liste);
        // Only active subscriptions in TRY are summed, since amounts in other currencies cannot be
        // added together. For example, two active TRY subscriptions and one USD subscription give
        // a total from the two TRY ones only.
        var aylik = liste.Where(x => !x.IptalEdildi && x.Tur == KsFaturaTuru.Abonelik && x.ParaBirimi == "TRY")
            .Sum(x => KisiselServisi.AylikKarsilik(x.BeklenenKurus, x.Periyot));
        // The count covers every active record, bills and other currencies included, so it spans a
        // wider set than the monthly total.
        _ozet.Text = $"{liste.Count(x => !x.IptalEdildi)} aktif kayıt · abonelikler aylık {Para.Yaz(aylik)} (TRY)";
    }

    private void Formu(KsFatura x)
    {
        // The service is taken once so the account and category choices are built from the same
        // instance.
        var k = S;
        var f = new Form()
            .Metin("ad", "Ad", x.Ad, zorunlu: true, ipucu: "ör. Elektrik, internet, yayın aboneliği")
            .Secim("tur", "Tür", Sayfa.EnumSec<KsFaturaTuru>(t => t == KsFaturaTuru.Abonelik ? "Abonelik" : "Fatura"), x.Tur)
            .Secim("p", "Periyot", Sayfa.EnumSec<KsPeriyot>(KisiselServisi.PeriyotAd), x.Periyot)
            .Tarih("t", "Sonraki ödeme tarihi", x.SonrakiTarih, zorunlu: true)
            .Para("tutar", "Beklenen tutar", x.BeklenenKurus == 0 ? null : x.BeklenenKurus, zorunlu: true, ipucu: "TL")
            .Metin("pb", "Para birimi", x.ParaBirimi, zorunlu: true)
            .Secim("h", "Ödendiği hesap", Ks.Hesaplar(k), x.HesapId, false, true)
            .Secim("k", "Kategori", Ks.Kategoriler(k, false), x.KategoriId, false, true, "", true)
            .Sayi("hg", "Kaç gün önce hatırlat", x.HatirlatGun, true)
            .Onay("iptal", "Abonelik iptal edildi", x.IptalEdildi)
            .CokSatir("not", "Not", x.Not);
        FormPaneli(x.Id == 0 ? "Yeni fatura / abonelik" : x.Ad, f,
            () =>
            {
                // Id is passed through unchanged, and cancellation date is copied from the
                // original record because the form has no field for it.
                S.FaturaKaydet(new KsFatura
                {
                    Id = x.Id, Ad = f.Metin("ad"), Tur = f.Secili<KsFaturaTuru>("tur"),
                    Periyot = f.Secili<KsPeriyot>("p"), SonrakiTarih = f.TarihZorunlu("t"),
                    BeklenenKurus = f.Para("tutar"), ParaBirimi = f.Metin("pb"),
                    HesapId = f.SeciliId("h"), KategoriId = f.SeciliId("k"),
                    HatirlatGun = f.Sayi("hg") ?? 3, IptalEdildi = f.Onay("iptal"),
                    IptalTarihi = x.IptalTarihi, Not = f.Metin("not")
                });
                Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
                return true;
            }, "Kaydet");
    }

    private void Ac(KsFatura x)
    {
        var k = S;
        var g = Ui.Dikey(
            Ui.Metin($"{x.Ad} · {KisiselServisi.PeriyotAd(x.Periyot)} · {Ks.Tutar(x.BeklenenKurus, x.ParaBirimi)}", 14, "Metin", FontWeights.SemiBold),
            Ui.Metin($"Sonraki ödeme {Tarih.Yaz(x.SonrakiTarih)}{(x.IptalEdildi ? " · iptal edildi" : "")}"),
            Ui.Metin("ÖDEMELER", 11, "Metin3", FontWeights.SemiBold));
        // Payments are read once when the panel opens. Index 0 is taken as the latest payment by
        // the undo action, so that action relies on the order FaturaOdemeleri returns.
        var odemeler = k.FaturaOdemeleri(x.Id);
        foreach (var o in odemeler)
            g.Children.Add(Ui.Metin($"{Tarih.Yaz(o.Donem)} dönemi · ödendi {Tarih.Yaz(o.Tarih)} · {Ks.Tutar(o.TutarKurus, x.ParaBirimi)}"));
        g.Children.Add(Ui.Metin("FİYAT GEÇMİŞİ", 11, "Metin3", FontWeights.SemiBold));
        foreach (var f in k.FiyatGecmisi(x.Id))
            g.Children.Add(Ui.Metin($"{Tarih.Yaz(f.Tarih)} · {Ks.Tutar(f.TutarKurus, x.ParaBirimi)}"));

        var eylemler = new List<Button>();
        // Pay and undo are offered only for records that are not cancelled, and only with write
        // permission.
        if (KYaz && !x.IptalEdildi)
        {
            eylemler.Add(Ui.Dugme("Ödendi işaretle", () =>
            {
                var f = new Form().Para("tutar", "Ödenen tutar", x.BeklenenKurus, zorunlu: true, ipucu: "TL")
                    .Tarih("t", "Ödeme tarihi", O.Saat.Bugun, zorunlu: true)
                    .Onay("gider", "Gider hareketi de yazılsın", x.HesapId != null);
                FormPaneli(x.Ad + " · " + Tarih.Yaz(x.SonrakiTarih) + " dönemi", f, () =>
                {
                    // After saving, this handler closes the panel itself and reloads the list.
                    S.FaturaOde(x.Id, f.Para("tutar"), f.TarihZorunlu("t"), f.Onay("gider"));
                    Bildirim.Goster("Ödendi olarak işaretlendi.", BildirimTuru.Olumlu);
                    PanelKapat();
                    Yenile();
                    return false;
                }, "Kaydet", Ui.Metin("Aynı dönem iki kez ödenemez. Sonraki ödeme tarihi bir periyot ileri alınır.", 12, "Metin3"));
            }, "BirincilDugme"));
            // Undo is offered only when at least one payment existed at panel open, which keeps
            // odemeler[0] valid.
            if (odemeler.Count > 0)
                eylemler.Add(Ui.Dugme("Son ödemeyi geri al", () =>
                {
                    if (Ui.Onayla("Ödemeyi geri al", "Son ödeme ve varsa gider hareketi iptal edilsin mi?", "Geri al", true))
                    {
                        S.FaturaOdemeIptal(odemeler[0].Id);
                        PanelKapat();
                        Yenile();
                    }
                }));
        }
        if (KYaz)
            eylemler.Add(Ui.Dugme("Düzenle", () => Formu(x)));
        // The details are wrapped in a scroll viewer because the payment and price lists have no
        // fixed length.
        PanelAc(x.Ad, new ScrollViewer { Content = g, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, eylemler.ToArray());
    }
}
