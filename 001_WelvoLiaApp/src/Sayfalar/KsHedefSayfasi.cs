/*
 * Lists savings goals with their progress and opens a detail panel per goal that lists its
 * contributions. Kur sets up the columns and actions, Yenile reloads all goals, and opening a row
 * leads to Ac, while Formu handles both creating and editing a goal. From the panel, a
 * contribution is recorded against a required account: a positive amount sets money aside and a
 * negative one takes it back. After each contribution the panel is rebuilt from a freshly loaded
 * goal status.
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
    public sealed class KsHedefSayfasi : Sayfa
    {
        private readonly Tablo _t = new();

        public KsHedefSayfasi() : base("Birikim hedefleri", "Tatil, araç, acil durum fonu… Bir hesaptan hedefe ayrılan tutar o hesabın serbest bakiyesinden düşer, toplam varlık iki kez sayılmaz.") { }

        private KisiselServisi S => Ks.S(Db, O);
        private bool KYaz => Yazabilir("kisisel", "kisisel.yaz");

        protected override void Kur()
        {
            _t.Kolon<KsHedefDurum>("Hedef", x => x.Hedef.Ad, KolonTuru.Metin, 1.4)
              .Kolon<KsHedefDurum>("Tür", x => x.Hedef.Tur, KolonTuru.Metin)
              .Kolon<KsHedefDurum>("Hedef tutar", x => Ks.Tutar(x.Hedef.HedefKurus, x.Hedef.ParaBirimi), KolonTuru.Metin)
              .Kolon<KsHedefDurum>("Ayrılan", x => Ks.Tutar(x.Ayrilan, x.Hedef.ParaBirimi), KolonTuru.Metin)
              .Kolon<KsHedefDurum>("İlerleme", x => $"%{x.Yuzde:0}", KolonTuru.Rozet)
              .Kolon<KsHedefDurum>("Hedef tarih", x => x.Hedef.HedefTarih is { } t ? Tarih.Yaz(t) : "—", KolonTuru.Metin)
              .Kolon<KsHedefDurum>("Tahmin", x => x.TahminNotu, KolonTuru.Metin, 1.6);
            _t.Acildi += o => Ac((KsHedefDurum)o);
            // A blank KsHedef has Id 0, which Formu treats as a new goal.
            if (KYaz) Eylem("+ Hedef", () => Formu(new KsHedef()), "BirincilDugme");
            Eylem("Dışa aktar", () => Kaydet(S.BirikimRaporu(), "xlsx"));
            Icerik(ListeDuzeni(_t));
        }

        public override void Yenile()
        {
            _t.Doldur(S.Hedefler());
        }

        private void Formu(KsHedef h)
        {
            var f = new Form()
                .Metin("ad", "Hedef", h.Ad, true)
                .Metin("tur", "Tür", h.Tur, false, ipucu: "Tatil, araç, ev, eğitim, acil durum…")
                .Para("tutar", "Hedef tutar", h.HedefKurus == 0 ? null : h.HedefKurus)
                .Metin("pb", "Para birimi", h.ParaBirimi, true)
                .Tarih("t", "Hedef tarih", h.HedefTarih, false)
                .Onay("aktif", "Açık", h.Id == 0 || h.Aktif);
            FormPaneli(h.Id == 0 ? "Yeni hedef" : h.Ad, f, () =>
            {
                // Only the form fields and the original Id are copied; every other KsHedef
                // property takes its default in the saved object.
                S.HedefKaydet(new KsHedef { Id = h.Id, Ad = f.Metin("ad"), Tur = f.Metin("tur"), HedefKurus = f.Para("tutar"), ParaBirimi = f.Metin("pb"), HedefTarih = f.Tarih("t"), Aktif = f.Onay("aktif") });
                return true;
            }, "Kaydet");
        }

        private void Ac(KsHedefDurum d)
        {
            var s = Ks.S(Db, O);
            // Builds an account-id-to-name map once so each contribution line can name its
            // account; an id missing from the map prints as empty text through GetValueOrDefault.
            var ad = s.Hesaplar(true).ToDictionary(x => x.Hesap.Id, x => x.Hesap.Ad);
            var kutu = Ui.Dikey(
                Ui.Metin($"{d.Hedef.Ad} · %{d.Yuzde:0}", 14, kalinlik: FontWeights.SemiBold),
                Ui.Metin($"Ayrılan {Ks.Tutar(d.Ayrilan, d.Hedef.ParaBirimi)} · kalan {Ks.Tutar(d.Kalan, d.Hedef.ParaBirimi)} · {d.TahminNotu}", 12.5, "Metin2"),
                Ui.Metin("KATKILAR", 11, "Metin3", FontWeights.SemiBold));
            foreach (var k in s.Katkilar(d.Hedef.Id))
                kutu.Children.Add(Ui.Metin($"{Tarih.Yaz(k.Tarih)} · {ad.GetValueOrDefault(k.HesapId)} · {Ks.Tutar(k.TutarKurus, d.Hedef.ParaBirimi)}" + (k.Not != "" ? " · " + k.Not : ""), 12.5, "Metin2"));
            var dugmeler = new List<Button>();
            // Unlike the debt page, the contribution and edit buttons depend only on write access,
            // not on the goal's progress or open state.
            if (KYaz)
            {
                dugmeler.Add(Ui.Dugme("Para ayır / geri al", () =>
                {
                    var f = new Form()
                        .Secim("h", "Hesap", Ks.Hesaplar(S), null, zorunlu: true)
                        .Para("tutar", "Tutar", null, ipucu: "eksi = hedeften geri al")
                        .Tarih("t", "Tarih", O.Saat.Bugun, true)
                        .Metin("n", "Not", "", false);
                    FormPaneli("Katkı · " + d.Hedef.Ad, f, () =>
                    {
                        // The account field is required, so it offers no empty choice to unwrap.
                        S.Katki(d.Hedef.Id, f.SeciliId("h")!.Value, f.Para("tutar"), f.TarihZorunlu("t"), f.Metin("n"));
                        // Reloads the goal so the panel shows the new totals; returning false
                        // matches the debt payment form, which also reopens its own panel.
                        Ac(S.HedefDurumu(d.Hedef.Id));
                        return false;
                    }, "Kaydet", Ui.Metin("Para hesapta kalır; yalnız bu hedef için ayrılmış sayılır. Hesabın serbest bakiyesini aşamaz.", 12, "Metin3"));
                }, "BirincilDugme"));
                dugmeler.Add(Ui.Dugme("Düzenle", () => Formu(d.Hedef)));
            }
            // The contribution list scrolls vertically inside the panel once it outgrows the
            // available height.
            PanelAc(d.Hedef.Ad, new ScrollViewer { Content = kutu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, dugmeler.ToArray());
        }
    }
}
