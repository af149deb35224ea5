/*
 * Shows the restaurant floor as one tile per table, plus a list of open delivery and pickup orders
 * that have no table. Kur builds the layout once, and Yenile rebuilds both lists from a single
 * service instance. Clicking a tile opens the table's adisyon panel, or offers a form to open a
 * new adisyon there. New orders and new table adisyons need the adisyon write permission.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using static WelvoLia.App.Arayuz.Ui;

namespace WelvoLia.App.Sayfalar;

/// <summary>Masa planı (boş / dolu, tutar, süre), paket ve gel-al siparişleri. Adisyon paneli bir sonraki dosyada.</summary>
public sealed partial class MasaPlaniSayfasi : Sayfa
{
    /// <summary>
    /// Holds one tile button per table; Yenile clears and refills it.
    /// </summary>
    private readonly WrapPanel _masalar = new();
    /// <summary>
    /// Holds one row per open order without a table; Yenile clears and refills it.
    /// </summary>
    private readonly StackPanel _diger = new();

    public MasaPlaniSayfasi() : base("Masalar ve adisyonlar",
        "Masa planı: boş / dolu, tutar ve süre. Masaya tıklayınca adisyon açılır; paket ve gel-al siparişleri aşağıda.")
    { }

    /// <summary>
    /// Returns a new service bound to the current Db and O on every read.
    /// </summary>
    private AdisyonServisi S => new(Db, O);
    private bool AYaz => Yazabilir("adisyon", "adisyon.yaz");

    protected override void Kur()
    {
        // The new-order buttons are added only for users with write permission; Yenile is always
        // available.
        if (AYaz)
        {
            Eylem("+ Paket sipariş", () => YeniDisari(AdisyonTuru.Paket), "BirincilDugme");
            Eylem("+ Gel-al", () => YeniDisari(AdisyonTuru.GelAl));
        }
        Eylem("Yenile", Yenile);
        var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Dikey(Stil("Masalar", "BolumBaslik"), _masalar, Bosluk(14),
                Stil("Paket ve gel-al", "BolumBaslik"), _diger) };
        Icerik(sv);
    }

    public override void Yenile()
    {
        var svc = S;
        _masalar.Children.Clear();
        foreach (var d in svc.MasaPlani())
        {
            // Copied so each tile's click handler captures its own table state.
            var m = d;
            var etiket = m.Adisyon != null
                ? $"{m.Masa.Ad} · {m.Adisyon.KisiSayisi} kişi\n{Para.Yaz(m.Tutar)} · {m.DakikaAcik} dk"
                : $"{m.Masa.Ad}\n{m.Masa.Bolum} · boş";
            // Occupied tables use the primary button style; empty ones use the default style.
            var dugme = Dugme(etiket, () => MasaAc(m), m.Adisyon != null ? "BirincilDugme" : "");
            dugme.Width = 150; dugme.Height = 70; dugme.Margin = new System.Windows.Thickness(0, 0, 10, 10);
            _masalar.Children.Add(dugme);
        }
        // With no tables defined, a hint text replaces the tiles.
        if (_masalar.Children.Count == 0)
            _masalar.Children.Add(Metin("Masa tanımlı değil: Menü ve masalar ekranından ekleyin.", renk: "Metin3"));

        _diger.Children.Clear();
        // Open orders with a null MasaId are the delivery and pickup orders.
        foreach (var a in svc.AcikAdisyonlar().Where(x => x.MasaId == null))
        {
            var a2 = a;
            // Elapsed minutes are truncated: opened at 12:00 and shown at 12:47:50 gives 47.
            var dk = (int)(O.Saat.Simdi - a2.Acilis).TotalMinutes;
            var d = Dugme($"{a2.No} · {AdisyonServisi.TurAd(a2.Tur)} · {a2.MusteriAd} {a2.Telefon} · {Para.Yaz(svc.Toplam(a2.Id).Genel)} · {dk} dk",
                () => AdisyonAc(a2.Id), "HayaletDugme");
            d.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _diger.Children.Add(d);
        }
        if (_diger.Children.Count == 0) _diger.Children.Add(Metin("Açık paket / gel-al sipariş yok.", renk: "Metin3"));
    }

    private void MasaAc(MasaDurum md)
    {
        // An occupied table opens its adisyon; an empty one needs write permission, otherwise the
        // click does nothing.
        if (md.Adisyon != null) { AdisyonAc(md.Adisyon.Id); return; }
        if (!AYaz) return;
        var f = new Form()
            .Sayi("kisi", "Kişi sayısı", Math.Min(2, md.Masa.Kapasite), true);
        FormPaneliAc($"{md.Masa.Ad} · adisyon aç", f, () =>
        {
            // A blank head count opens the adisyon for one person.
            var a = S.Ac(AdisyonTuru.Masa, md.Masa.Id, f.Sayi("kisi") ?? 1);
            Dispatcher.BeginInvoke(() => AdisyonAc(a.Id));
            return true;
        }, "Aç");
    }

    private void YeniDisari(AdisyonTuru tur)
    {
        var f = new Form()
            .Secim("cari", "Kayıtlı müşteri", HizmetOrtak.Cariler(), null, false, true, "", true, false)
            .Metin("ad", "Ad")
            .Metin("tel", "Telefon");
        // The address field is added only for delivery orders.
        if (tur == AdisyonTuru.Paket) f.CokSatir("adres", "Adres", "", "");
        FormPaneliAc(tur == AdisyonTuru.Paket ? "Paket sipariş" : "Gel-al", f, () =>
        {
            // Orders opened here have no table and one person; a non-delivery order is sent an
            // empty address.
            var a = S.Ac(tur, null, 1, f.SeciliId("cari"), f.Metin("ad"), f.Metin("tel"),
                tur == AdisyonTuru.Paket ? f.Metin("adres") : "");
            Dispatcher.BeginInvoke(() => AdisyonAc(a.Id));
            return true;
        }, "Aç");
    }
}
