/*
 * Lists personal debts and receivables in a table and opens a side panel per row for installments,
 * payments and edits. Kur defines the columns and actions once, Yenile reloads rows from the
 * service using the show-closed toggle, and opening a row routes to Ac. Formu serves both creating
 * and editing, and adds an installment-plan section only for new records. Ac rebuilds its panel
 * from a freshly loaded status after each payment or cancellation, and every write action is gated
 * on KYaz.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.App.Sayfalar
{
    public sealed class KsBorcSayfasi : Sayfa
    {
        /// <summary>
        /// Passed to Borclar on each Yenile; the show-closed action flips it and reloads at once.
        /// </summary>
        private bool _kapali;
        private readonly Tablo _t = new();

        public KsBorcSayfasi() : base("Borç ve alacaklar", "Kişilerden / kurumlardan borçlarım ve alacaklarım, taksit planı, kısmi ödemeler ve geciken taksitler. Ödeme kalan tutarı aşamaz.") { }

        /// <summary>
        /// Expression-bodied, so Ks.S is called again on every access with the current Db and O.
        /// </summary>
        private KisiselServisi S => Ks.S(Db, O);
        private bool KYaz => Yazabilir("kisisel", "kisisel.yaz");

        protected override void Kur()
        {
            _t.Kolon<KsBorcDurum>("Yön", x => x.Borc.Yon == KsBorcYonu.Borcum ? "Borcum" : "Alacağım", KolonTuru.Rozet, 1)
              .Kolon<KsBorcDurum>("Karşı taraf", x => x.Borc.Karsi, KolonTuru.Metin, 1.4)
              .Kolon<KsBorcDurum>("Toplam", x => Ks.Tutar(x.Borc.TutarKurus, x.Borc.ParaBirimi), KolonTuru.Metin)
              .Kolon<KsBorcDurum>("Ödenen", x => Ks.Tutar(x.Odenen, x.Borc.ParaBirimi), KolonTuru.Metin)
              .Kolon<KsBorcDurum>("Kalan", x => Ks.Tutar(x.Kalan, x.Borc.ParaBirimi), KolonTuru.Metin)
              .Kolon<KsBorcDurum>("Sonraki taksit", x => x.SonrakiTaksit is null ? "—" : Tarih.Yaz(x.SonrakiTaksit.Vade) + " · " + Ks.Tutar(x.SonrakiTaksit.TutarKurus, x.Borc.ParaBirimi), KolonTuru.Metin, 1.3)
              .Kolon<KsBorcDurum>("Durum", x => x.Durum, KolonTuru.Rozet, 1, x => x.GecikenKurus > 0 ? "#33EF5F57" : null);
            _t.Acildi += o => Ac((KsBorcDurum)o);
            // A new record starts dated today from O.Saat, with its other fields at their
            // defaults.
            if (KYaz) Eylem("+ Borç / alacak", () => Formu(new KsBorc { Tarih = O.Saat.Bugun }), "BirincilDugme");
            Eylem("Kapananları göster", () => { _kapali = !_kapali; Yenile(); });
            Eylem("Dışa aktar", () => Kaydet(S.BorcRaporu(), "xlsx"));
            Icerik(ListeDuzeni(_t));
        }

        public override void Yenile()
        {
            _t.Doldur(S.Borclar(_kapali));
        }

        private void Formu(KsBorc b)
        {
            var f = new Form()
                .Secim("yon", "Yön", EnumSec<KsBorcYonu>(x => x == KsBorcYonu.Borcum ? "Borcum (ben ödeyeceğim)" : "Alacağım (bana ödenecek)"), b.Yon)
                .Metin("karsi", "Karşı taraf", b.Karsi, true)
                .Para("tutar", "Tutar", b.TutarKurus == 0 ? null : b.TutarKurus)
                .Metin("pb", "Para birimi", b.ParaBirimi, true)
                .Tarih("t", "Tarih", b.Tarih, true)
                .Tarih("v", "Vade (taksitsizse)", b.Vade, false)
                .CokSatir("not", "Not", b.Not);
            // The plan section is added only when creating; an edit (non-zero Id) always reaches
            // BorcKaydet with a null plan.
            if (b.Id == 0)
            {
                f.Gelismis("Taksit planı")
                 .Sayi("adet", "Taksit sayısı (boş = taksitsiz)", null)
                 .Tarih("ilk", "İlk taksit tarihi", null, false)
                 .Secim("per", "Aralık", EnumSec<KsPeriyot>(KisiselServisi.PeriyotAd), KsPeriyot.Aylik);
            }
            FormPaneli(b.Id == 0 ? "Yeni borç / alacak" : b.Karsi, f, () =>
            {
                // A new object is built from the form instead of changing b, keeping b.Id, which
                // is 0 for a new record.
                var x = new KsBorc
                {
                    Id = b.Id,
                    Yon = f.Secili<KsBorcYonu>("yon"),
                    Karsi = f.Metin("karsi"),
                    TutarKurus = f.Para("tutar"),
                    ParaBirimi = f.Metin("pb"),
                    Tarih = f.TarihZorunlu("t"),
                    Vade = f.Tarih("v"),
                    Not = f.Metin("not")
                };
                List<KsTaksit>? plan = null;
                if (b.Id == 0)
                {
                    var adet = f.Sayi("adet");
                    // The pattern adet is > 0 rejects both an empty field (null) and a zero or
                    // negative count, which leaves plan null. Without a chosen first date, the
                    // plan starts one month after the record date, so a debt dated the 10th of a
                    // month gets its first installment on the 10th of the next.
                    if (adet is > 0) plan = KisiselServisi.TaksitPlani(x.TutarKurus, adet.Value, f.Tarih("ilk") ?? x.Tarih.AddMonths(1), f.Secili<KsPeriyot>("per"));
                }
                S.BorcKaydet(x, plan);
                Bildirim.Goster("Kaydedildi.", BildirimTuru.Olumlu);
                return true;
            }, "Kaydet");
        }

        private void Ac(KsBorcDurum d)
        {
            // The service is taken once for the read queries that build the panel; the click
            // handlers below read S again when they run.
            var s = S;
            var b = d.Borc;
            var kutu = Ui.Dikey(
                Ui.Metin((b.Yon == KsBorcYonu.Borcum ? "Borcum" : "Alacağım") + " · " + b.Karsi, 14, kalinlik: FontWeights.SemiBold),
                Ui.Metin($"Toplam {Ks.Tutar(b.TutarKurus, b.ParaBirimi)} · ödenen {Ks.Tutar(d.Odenen, b.ParaBirimi)} · kalan {Ks.Tutar(d.Kalan, b.ParaBirimi)} · {d.Durum}", 12.5, "Metin2"));
            // The installment block is skipped for debts without a plan, but the payments header
            // is always shown, even when there are no payments.
            var taksitler = s.Taksitler(b.Id);
            if (taksitler.Count > 0)
            {
                kutu.Children.Add(Ui.Metin("TAKSİTLER", 11, "Metin3", FontWeights.SemiBold));
                foreach (var k in taksitler) kutu.Children.Add(Ui.Metin($"{k.Sira}. {Tarih.Yaz(k.Vade)} · {Ks.Tutar(k.TutarKurus, b.ParaBirimi)}", 12.5, "Metin2"));
            }
            kutu.Children.Add(Ui.Metin("ÖDEMELER", 11, "Metin3", FontWeights.SemiBold));
            foreach (var o in s.BorcOdemeleri(b.Id))
            {
                var satir = Ui.Yatay(Ui.Metin(Tarih.Yaz(o.Tarih) + " · " + Ks.Tutar(o.TutarKurus, b.ParaBirimi) +
                    (o.Iptal ? " · iptal" : "") + (o.Not != "" ? " · " + o.Not : ""), 12.5, "Metin2"));
                // Cancelled payments stay listed with an iptal mark but get no cancel button.
                if (KYaz && !o.Iptal) satir.Children.Add(Ui.Dugme("İptal", () =>
                {
                    if (Ui.Onayla("Ödeme iptali", "Bu ödeme iptal edilsin mi? Oluşan hesap hareketi de iptal edilir.", "İptal et", true))
                    {
                        S.BorcOdemeIptal(o.Id);
                        // Reopening with a freshly loaded status refreshes totals and buttons; the
                        // captured d would still hold the figures from before the cancellation.
                        Ac(S.BorcDurumu(b.Id));
                    }
                }, "HayaletDugme"));
                kutu.Children.Add(satir);
            }
            var dugmeler = new List<Button>();
            // Payment and edit buttons appear only while an amount remains and the debt is not
            // cancelled, so a fully paid debt opens without them.
            if (KYaz && d.Kalan > 0 && !b.Iptal)
            {
                dugmeler.Add(Ui.Dugme(b.Yon == KsBorcYonu.Borcum ? "Ödeme yap" : "Tahsil et", () =>
                {
                    var f = new Form()
                        .Para("tutar", "Tutar", d.SonrakiTaksit?.TutarKurus ?? d.Kalan)
                        .Tarih("t", "Tarih", O.Saat.Bugun, true)
                        .Secim("h", "Hesap (boş = hareket yazılmaz)", Ks.Hesaplar(S), null, zorunlu: false, bos: true)
                        .Metin("n", "Not", "", false);
                    FormPaneli("Ödeme · " + b.Karsi, f, () =>
                    {
                        // When the optional account is left empty, SeciliId yields null and that
                        // null is passed to BorcOde.
                        S.BorcOde(b.Id, f.Para("tutar"), f.TarihZorunlu("t"), f.SeciliId("h"), f.Metin("n"));
                        Bildirim.Goster("Ödeme kaydedildi.", BildirimTuru.Olumlu);
                        Ac(S.BorcDurumu(b.Id));
                        // Returns false, whereas Formu's save returns true; this callback has
                        // already reopened the detail panel itself.
                        return false;
                    }, "Kaydet", Ui.Metin("Kalan: " + Ks.Tutar(d.Kalan, b.ParaBirimi) + ". Fazlası kabul edilmez.", 12, "Metin3"));
                }, "BirincilDugme"));
                // Edit passes the existing record with its non-zero Id, so Formu leaves out the
                // installment-plan section.
                dugmeler.Add(Ui.Dugme("Düzenle", () => Formu(b)));
            }
            PanelAc(b.Karsi, new ScrollViewer { Content = kutu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, dugmeler.ToArray());
        }
    }
}
