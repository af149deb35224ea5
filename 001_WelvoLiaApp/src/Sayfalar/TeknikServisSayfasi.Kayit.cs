/*
 * Shows one repair service record in a side panel: its header text, an item table, status history
 * lines, and a button row that depends on whether the record is still open and on the user's
 * rights. The diagnosis, approval, item-deletion and status actions call the service and then
 * rebuild the panel through Ac, directly or after the form panel closes. Cancelling closes the
 * panel and refreshes the list, and delivery only reports the result.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Ortak;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

public sealed partial class TeknikServisSayfasi
{
    /// <summary>Servis kaydı: teşhis, müşteri onayı, kalemler, durum, teslim ve iptal.</summary>
    private void Ac(int id)
    {
        // The local service handles reads while the panel is built. Action handlers call S again.
        var s = S;
        // Read without tracking. First throws if no record has this id.
        var k = Db.ServisKayitlari.AsNoTracking().First(x => x.Id == id);
        // A record is open unless it is delivered or cancelled. Closed records get no edit
        // buttons, and their items cannot be deleted.
        var acik = k.Durum is not (ServisDurumu.TeslimEdildi or ServisDurumu.Iptal);
        var govde = Ui.Dikey(
            Ui.Metin($"{TeknikServisServisi.DurumAd(k.Durum)} · kabul {Tarih.Yaz(k.Kabul)}" + (k.GarantiKapsaminda ? " · garanti" : ""), 13, "Metin", FontWeights.SemiBold),
            Ui.Metin("Şikâyet: " + k.Sikayet, 12.5, "Metin2"),
            Ui.Metin("Teşhis: " + (k.Teshis == "" ? "—" : k.Teshis) + " · tahmini " + Para.Yaz(k.TahminiKurus), 12.5, "Metin2"),
            Ui.Metin(k.OnayZamani is { } oz ? $"Müşteri onayı: {Para.Yaz(k.OnaylananKurus)} · {Tarih.Yaz(oz)} · {k.OnayNotu}" : "Müşteri onayı alınmadı.", 12.5, "Metin2"),
            Ui.Bosluk(8));
        // Kalemler: açık kayıtta satıra çift tıklayınca kalem silinir.
        var t = new Tablo()
            .Kolon<ServisKalem>("Kalem", x => (x.Tur == ServisKalemTuru.Iscilik ? "İşçilik: " : "") + x.Aciklama, genislik: 2)
            .Kolon<ServisKalem>("Miktar", x => x.Miktar, KolonTuru.Miktar)
            .Kolon<ServisKalem>("Birim fiyat", x => x.BirimFiyatKurus, KolonTuru.Para)
            .Kolon<ServisKalem>("KDV %", x => x.KdvOran, KolonTuru.Sayi);
        t.Doldur(s.Kalemler(id));
        t.Grid.MaxHeight = 220;
        t.Acildi += o =>
        {
            // Deletion needs write rights, an open record and confirmation.
            if (!SYaz || !acik || !Ui.Onayla("Kalem silinsin mi?", ((ServisKalem)o).Aciklama, "Sil", true)) return;
            S.KalemSil(((ServisKalem)o).Id);
            Ac(id);
        };
        govde.Children.Add(t.Grid);
        govde.Children.Add(Ui.Bosluk(8));
        foreach (var g in s.GecmisListesi(id))
            govde.Children.Add(Ui.Metin($"{Tarih.Yaz(g.Zaman)} · {TeknikServisServisi.DurumAd(g.Durum)} · {g.Kullanici}{(g.Not != "" ? " · " + g.Not : "")}", 12, "Metin3"));

        var d = new List<Button>();
        if (SYaz && acik)
        {
            d.Add(Ui.Dugme("Teşhis", () =>
            {
                var f = new Form().CokSatir("teshis", "Teşhis", k.Teshis).Para("tahmin", "Tahmini ücret", k.TahminiKurus);
                // BeginInvoke delays the redraw until the form handler has returned.
                FormPaneli("Teşhis · " + k.No, f, () => { S.TeshisYaz(id, f.Metin("teshis"), f.Para("tahmin")); Dispatcher.BeginInvoke(() => Ac(id)); return true; });
            }));
            d.Add(Ui.Dugme("Müşteri onayı", () =>
            {
                var n = Ui.Sor("Müşteri onayı", "Onay nasıl alındı? (ör. telefonla, yazılı)");
                // A blank or cancelled answer records nothing.
                if (string.IsNullOrWhiteSpace(n)) return;
                S.Onayla(id, n); Ac(id);
            }));
            d.Add(Ui.Dugme("+ Kalem", () => Kalem(id)));
            d.Add(Ui.Dugme("Durum…", () =>
            {
                // Offers every listed status except the current one. Delivery and cancellation are
                // not in the list; they have their own buttons.
                var f = new Form().Secim("durum", "Yeni durum", new[] { ServisDurumu.Teshis, ServisDurumu.OnayBekliyor, ServisDurumu.Onarimda, ServisDurumu.ParcaBekliyor, ServisDurumu.Hazir }
                        .Where(x => x != k.Durum).Select(x => new Secenek(x, TeknikServisServisi.DurumAd(x))), null, true)
                    .Metin("not", "Not");
                FormPaneli("Durum · " + k.No, f, () => { S.DurumYaz(id, f.Secili<ServisDurumu>("durum"), f.Metin("not")); Dispatcher.BeginInvoke(() => Ac(id)); return true; });
            }));
        }
        // Delivery and cancellation need the "servis.teslim" right rather than general write
        // rights.
        if (acik && Yazabilir("servis", "servis.teslim"))
        {
            if (k.Durum == ServisDurumu.Hazir)
                d.Add(Ui.Dugme("Teslim et", () =>
                {
                    var f = new Form().Metin("alan", "Teslim alan", "", zorunlu: true);
                    // Account and method fields are added only for users with accounting rights.
                    if (Yazabilir("muhasebe", "muhasebe.yaz"))
                        f.Secim("hesap", "Tahsil edilen kasa / banka", HizmetOrtak.Hesaplar(), bos: true, ipucu: "Boşsa yalnız satış belgesi kesilir (veresiye)")
                         .Secim("yontem", "Yöntem", [new("Nakit", "Nakit"), new("Kart", "Kredi kartı"), new("Havale", "Havale / EFT")], "Nakit");
                    FormPaneli("Teslim · " + k.No, f, () =>
                    {
                        // When those fields are absent, the account is null and the method
                        // defaults to "Nakit".
                        var sonuc = S.TeslimEt(id, f.Metin("alan"), f.AlanVar("hesap") ? f.SeciliId("hesap") : null, f.AlanVar("yontem") ? f.SeciliMetin("yontem") : "Nakit");
                        // The message mentions a sales document only when the service returns a
                        // document id.
                        Bildirim.Goster(sonuc.No + " teslim edildi" + (sonuc.BelgeId != null ? ", satış belgesi kesildi." : "."), BildirimTuru.Olumlu);
                        return true;
                    }, "Teslim et");
                }, "BirincilDugme"));
            d.Add(Ui.Dugme("İptal", () =>
            {
                var n = Ui.Sor("Servis iptali", "Neden? (ör. müşteri onarım istemedi)");
                if (string.IsNullOrWhiteSpace(n)) return;
                // A cancelled record is closed, so the panel is closed instead of rebuilt.
                S.Iptal(id, n); PanelKapat(); Yenile();
            }, "HayaletDugme"));
        }
        if (Var("disa.aktar")) d.Add(Ui.Dugme("Servis fişi…", () => BelgeAktar(() => new SektorBelgeleri(Db, O).ServisFisi(id), "Servis fişi " + k.No)));
        PanelGenislik = 720;
        PanelAc(k.No, new ScrollViewer { Content = govde, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, d.ToArray());
    }
}
