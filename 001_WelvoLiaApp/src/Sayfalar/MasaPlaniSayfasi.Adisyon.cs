/*
 * Builds the side panel for one adisyon: its header details, each line item with gift and cancel
 * actions, the totals, the payments, and the action buttons the user's permissions allow. Each
 * action writes through a fresh AdisyonServisi from S and then calls AdisyonAc again, so the panel
 * is rebuilt from the database. Form-based actions defer that rebuild with Dispatcher.BeginInvoke;
 * Birlestir reopens the target adisyon instead. Closing or cancelling the whole adisyon closes the
 * panel and refreshes the plan through Yenile. Buttons that change anything appear only while
 * Durum is Acik.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using static WelvoLia.App.Arayuz.Ui;
using System.Linq;
using System.Windows;
using System;
using System.Collections.Generic;

namespace WelvoLia.App.Sayfalar;

public sealed partial class MasaPlaniSayfasi
{
    public void AdisyonAc(int id)
    {
        // S builds a new service on every read, so one instance is kept for all reads while the
        // panel is built.
        var svc = S;
        // First throws if no adisyon has this id. The entity is untracked, so it is a snapshot
        // that later button handlers (such as Indirim) read from.
        var a = Db.Adisyonlar.AsNoTracking().First(x => x.Id == id);
        var top = svc.Toplam(id);
        var kasa = Yazabilir("adisyon", "adisyon.kasa");
        var iptalYetki = Yazabilir("adisyon", "adisyon.iptal");

        var govde = Dikey();
        govde.Children.Add(Metin(
            $"{AdisyonServisi.TurAd(a.Tur)} · {a.KisiSayisi} kişi · açılış {a.Acilis:HH\\:mm} · {a.Acan}" +
            (a.Adres != "" ? $"\n{a.MusteriAd} {a.Telefon}\n{a.Adres}" : a.MusteriAd != "" ? $" · {a.MusteriAd}" : ""),
            renk: "Metin2"));
        govde.Children.Add(Bosluk(8));

        foreach (var k in svc.Kalemler(id))
        {
            // Copied into a local so each button's lambda acts on its own line item.
            var kid = k.Id;
            // The line amount is Miktar × BirimFiyatKurus rounded to whole kuruş with Math.Round's
            // default to-even rule: 1.5 × 4500 gives 6750, and 0.5 × 4501 = 2250.5 gives 2250.
            var t = Metin($"{k.Miktar:0.##} × {k.Ad} · {Para.Yaz((long)Math.Round(k.Miktar * k.BirimFiyatKurus))}" +
                (k.Ikram ? " · İKRAM" : "") + (k.Iptal ? $" · İPTAL ({k.IptalNedeni})" : "") +
                (k.MutfakaGider && !k.Iptal ? $" · {AdisyonServisi.MutfakAd(k.Mutfak)}" : "") +
                (k.Not != "" ? "\n   " + k.Not : ""), 13, k.Iptal ? "Metin3" : "Metin");
            govde.Children.Add(t);
            // Gift and cancel buttons need an open adisyon, the cancel permission and a line that
            // is not already cancelled; the gift toggle uses the same cancel permission.
            if (a.Durum == AdisyonDurumu.Acik && iptalYetki && !k.Iptal)
            {
                var sat = Yatay(
                    Dugme(k.Ikram ? "İkramı geri al" : "İkram", () => { S.Ikram(kid, !k.Ikram); AdisyonAc(id); }, "HayaletDugme"),
                    Dugme("İptal", () =>
                    {
                        var n = Ui.Sor("Kalem iptali", "Neden:", "");
                        // An empty, blank or null reason leaves the line untouched and the panel
                        // is not rebuilt.
                        if (!string.IsNullOrWhiteSpace(n)) { S.KalemIptal(kid, n); AdisyonAc(id); }
                    }, "HayaletDugme"));
                govde.Children.Add(sat);
            }
        }
        govde.Children.Add(Bosluk(8));
        govde.Children.Add(Metin($"Ara toplam {Para.Yaz(top.Ara)}" +
            (top.Ikram > 0 ? $" · ikram {Para.Yaz(top.Ikram)}" : "") +
            (top.Indirim > 0 ? $" · indirim {Para.Yaz(top.Indirim)}" : "") +
            (top.Servis > 0 ? $" · servis {Para.Yaz(top.Servis)}" : ""), renk: "Metin2"));
        govde.Children.Add(Metin($"TOPLAM {Para.Yaz(top.Genel)} · ödenen {Para.Yaz(top.Odenen)} · KALAN {Para.Yaz(top.Kalan)}",
            15, "Metin", System.Windows.FontWeights.SemiBold));

        foreach (var o in svc.Odemeler(id))
        {
            var oid = o.Id;
            var sat = Yatay(Metin($"{o.Zaman:HH\\:mm} · {o.Yontem} · {Para.Yaz(o.TutarKurus)}  ", 12.5, "Metin2"));
            // Deleting a payment needs the cash permission and an open adisyon.
            if (kasa && a.Durum == AdisyonDurumu.Acik)
                sat.Children.Add(Dugme("Sil", () => { if (Ui.Onayla("Ödeme sil", "Bu ödeme silinsin mi? (Para müşteriye geri verilmeli.)", "Sil", true)) { S.OdemeSil(oid); AdisyonAc(id); } }, "HayaletDugme"));
            govde.Children.Add(sat);
        }

        var butonlar = new List<Button>();
        if (a.Durum == AdisyonDurumu.Acik)
        {
            if (AYaz)
                butonlar.Add(Dugme("+ Ürün", () => UrunEkle(id), "BirincilDugme"));
            if (kasa)
            {
                // The remaining amount is captured when the panel is built and only pre-fills the
                // payment form.
                butonlar.Add(Dugme("Ödeme al", () => Odeme(id, top.Kalan)));
                butonlar.Add(Dugme("Kapat", () => Kapat(id)));
                butonlar.Add(Dugme("İndirim / servis", () => Indirim(a)));
            }
            if (AYaz)
            {
                butonlar.Add(Dugme("Masa taşı", () => Tasi(id)));
                butonlar.Add(Dugme("Birleştir", () => Birlestir(id)));
            }
            if (iptalYetki)
                butonlar.Add(Dugme("Adisyonu iptal", () =>
                {
                    var n = Ui.Sor("Adisyon iptali", "Neden:", "");
                    // After cancellation the panel is closed rather than reopened, and the table
                    // plan is refreshed.
                    if (!string.IsNullOrWhiteSpace(n)) { S.Iptal(id, n); PanelKapat(); Yenile(); }
                }));
        }
        PanelGenislik = 600;
        // Table orders get " · " plus the table name; if no table row matches, FirstOrDefault
        // yields null and the title ends with the separator.
        var baslik = a.No + (a.MasaId is int m ? " · " + Db.Masalar.AsNoTracking().Where(x => x.Id == m).Select(x => x.Ad).FirstOrDefault() : "");
        var ug = new ScrollViewer { Content = govde, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        PanelAc(baslik, ug, butonlar.ToArray());
    }

    private void UrunEkle(int id)
    {
        var menu = S.Menu();
        // With an empty menu the user gets a notice and no form opens.
        if (menu.Count == 0) { Ui.Onayla("Menü boş", "Önce menüye ürün ekleyin.", "Tamam", false); return; }
        var f = new Form()
            .Secim("urun", "Ürün", menu.Select(x => new Secenek(x.Id, $"{x.Kategori} · {x.Ad} · {Para.Yaz(x.FiyatKurus)}")), null, true, true, "", true, false)
            .Miktar("miktar", "Adet / porsiyon", 1)
            .Metin("not", "Not (mutfağa)");
        FormPaneliAc("Ürün ekle", f, () =>
        {
            S.Ekle(id, f.SeciliId("urun")!.Value, f.Miktar("miktar"), f.Metin("not"));
            // Queued on the dispatcher so the panel rebuild runs after this submit handler has
            // returned.
            Dispatcher.BeginInvoke(() => AdisyonAc(id));
            return true;
        }, "Ekle");
    }

    private void Odeme(int id, long kalan)
    {
        // Pre-selects the first active account, or null when none is active.
        var hesap = Db.Hesaplar.AsNoTracking().Where(x => x.Aktif).Select(x => (int?)x.Id).FirstOrDefault();
        var f = new Form()
            .Secim("hesap", "Kasa / banka / POS", HizmetOrtak.Hesaplar(), (object?)hesap, true, false, "", false, false)
            .Para("tutar", "Tutar", kalan, true, "Bölünmüş hesapta kişinin payını yazın")
            .Secim("yontem", "Yöntem", new[] { new Secenek("Nakit", "Nakit"), new Secenek("Kart", "Kredi kartı"), new Secenek("Yemek kartı", "Yemek kartı"), new Secenek("Havale", "Havale / EFT") }, "Nakit", false, false, "", false, false);
        // The amount may be less than the remaining total, for example one person's share of a
        // split bill.
        FormPaneliAc("Ödeme al", f, () => { S.OdemeAl(id, f.SeciliId("hesap")!.Value, f.Para("tutar"), f.SeciliMetin("yontem")); Dispatcher.BeginInvoke(() => AdisyonAc(id)); return true; }, "Al");
    }

    private void Kapat(int id)
    {
        // Kapat returns the adisyon and a list of warnings; any warning turns the notification
        // into a warning and is joined into its text.
        var (a, uyari) = S.Kapat(id);
        Bildirim.Goster(a.No + " kapandı." + (uyari.Count > 0 ? " " + string.Join(" · ", uyari) : ""), uyari.Count > 0 ? BildirimTuru.Uyari : BildirimTuru.Olumlu);
        PanelKapat(); Yenile();
    }

    private void Indirim(Adisyon a)
    {
        // Zero discount or service is shown as an empty field; on save an empty service percentage
        // becomes 0.
        var f = new Form().Para("indirim", "İndirim (KDV dahil)", a.IndirimKurus == 0 ? null : a.IndirimKurus, false, "TL")
            .Sayi("servis", "Servis ücreti %", a.ServisYuzde == 0 ? null : a.ServisYuzde);
        FormPaneliAc("İndirim / servis", f, () => { S.IndirimServis(a.Id, f.Para("indirim"), f.Sayi("servis") ?? 0); Dispatcher.BeginInvoke(() => AdisyonAc(a.Id)); return true; }, "Kaydet");
    }

    private void Tasi(int id)
    {
        // Only tables with no open adisyon are offered as targets.
        var bos = S.MasaPlani().Where(x => x.Adisyon == null).Select(x => new Secenek(x.Masa.Id, x.Masa.Ad)).ToList();
        if (bos.Count == 0) { Ui.Onayla("Masa taşı", "Boş masa yok.", "Tamam", false); return; }
        var f = new Form().Secim("masa", "Yeni masa", bos, null, zorunlu: true);
        FormPaneliAc("Masa taşı", f, () => { S.MasaTasi(id, f.SeciliId("masa")!.Value); Dispatcher.BeginInvoke(() => AdisyonAc(id)); return true; }, "Taşı");
    }

    private void Birlestir(int id)
    {
        // Lists every other open adisyon, labelled with its table name or, without a table, with
        // its type name.
        var acik = S.AcikAdisyonlar().Where(x => x.Id != id)
            .Select(x => new Secenek(x.Id, x.No + (x.MasaId is int m ? " · " + Db.Masalar.AsNoTracking().Where(y => y.Id == m).Select(y => y.Ad).FirstOrDefault() : $" · {AdisyonServisi.TurAd(x.Tur)}"))).ToList();
        if (acik.Count == 0) { Ui.Onayla("Birleştir", "Başka açık adisyon yok.", "Tamam", false); return; }
        var f = new Form().Secim("hedef", "Bu adisyonu şuraya ekle", acik, zorunlu: true);
        // The current adisyon is merged into the selected one, so the panel reopens on the target
        // h.
        FormPaneliAc("Birleştir", f, () => { int h = (int)f.SeciliId("hedef")!; S.Birlestir(id, h); Dispatcher.BeginInvoke(() => AdisyonAc(h)); return true; }, "Birleştir");
    }
}
