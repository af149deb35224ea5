/*
 * Lists appointment services and resources in two grids and opens an edit form for a row or a new
 * record. `Kur` defines the columns, wires each grid's open event to its editor and adds create
 * actions for users with write rights. `Yenile` reloads both grids from `RandevuServisi`. Each
 * editor rebuilds a fresh entity from the form values, keeping the original `Id` (0 for new
 * records), and passes it to the service's save method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>Randevuda seçilen hizmetler ve kaynaklar: ad, süre, fiyat, bağlantı/kapasite.</summary>
public sealed class HizmetKaynakSayfasi : Sayfa
{
    /// <summary>
    /// `_h` holds the services grid and `_k` the resources grid.
    /// </summary>
    private readonly Tablo _h = new(), _k = new();

    public HizmetKaynakSayfasi() : base("Hizmet ve kaynaklar",
        "Randevuda seçilen hizmetler (süre, KDV dahil fiyat) ve kaynaklar (personel, " +
        "oda, koltuk, yıkama hattı). Kaynak çalışma saati ve günleri randevu denetiminde kullanılır.")
    {
    }

    /// <summary>
    /// Each read creates a new service instance, so callers that need it twice store it in a local
    /// first.
    /// </summary>
    private RandevuServisi S => new(Db, O);
    /// <summary>
    /// Checked again inside each editor, because the grids' open events are wired even for users
    /// without write rights.
    /// </summary>
    private bool Yonet => Yazabilir("randevu", "hizmet.yonet");
    /// <summary>
    /// Working days are stored as a comma list of 1–7, where 1 maps to index 0 ("Pzt").
    /// </summary>
    private static readonly string[] GunAd = ["Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz"];

    protected override void Kur()
    {
        _h.Kolon<RandevuHizmet>("Hizmet", x => x.Ad, KolonTuru.Metin, 1.8)
            .Kolon<RandevuHizmet>("Kategori", x => x.Kategori)
            .Kolon<RandevuHizmet>("Süre (dk)", x => x.SureDk, KolonTuru.Sayi)
            .Kolon<RandevuHizmet>("Fiyat (KDV dahil)", x => x.FiyatKurus, KolonTuru.Para)
            .Kolon<RandevuHizmet>("KDV %", x => x.KdvOran, KolonTuru.Sayi)
            .Kolon<RandevuHizmet>("Aktif", x => x.Aktif)
            ;
        _k.Kolon<RandevuKaynak>("Kaynak", x => x.Ad, KolonTuru.Metin, 1.6)
            .Kolon<RandevuKaynak>("Tür", x => x.Tur)
            .Kolon<RandevuKaynak>("Saat", x => $"{x.CalismaBas:HH\\:mm}–{x.CalismaBit:HH\\:mm}")
            .Kolon<RandevuKaynak>("Günler", x => Gunler(x.CalismaGunleri), KolonTuru.Metin, 1.4)
            .Kolon<RandevuKaynak>("Kapasite", x => x.Kapasite, KolonTuru.Sayi)
            .Kolon<RandevuKaynak>("Aktif", x => x.Aktif);
        // The casts assume each grid only holds rows of its own entity type.
        _h.Acildi += o => Hizmet((RandevuHizmet)o);
        _k.Acildi += o => Kaynak((RandevuKaynak)o);
        if (Yonet)
        {
            Eylem("+ Hizmet", () => Hizmet(new()), "BirincilDugme");
            Eylem("+ Kaynak", () => Kaynak(new()));
        }
        Icerik(Ui.Dikey(Ui.Stil("Hizmetler", "BolumBaslik"), _h.Grid, Ui.Bosluk(14),
            Ui.Stil("Kaynaklar", "BolumBaslik"), _k.Grid));
    }

    /// <summary>
    /// Turns stored day numbers into short names, leaving invalid tokens unchanged: "1,3,9" becomes
    /// "Pzt Çar 9".
    /// </summary>
    private static string Gunler(string s) => string.Join(" ", s.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
        .Select(x => int.TryParse(x, out var i) && i >= 1 && i <= 7 ? GunAd[i - 1] : x));

    public override void Yenile()
    {
        // One service instance serves both loads.
        var set = S;
        _h.Doldur(set.Hizmetler(true));
        _k.Doldur(set.Kaynaklar(true));
    }

    public override void Yeni()
    {
        if (Yonet)
        {
            Hizmet(new RandevuHizmet());
        }
    }

    private void Hizmet(RandevuHizmet h)
    {
        if (!Yonet)
        {
            return;
        }

        var f = new Form()
            .Metin("ad", "Hizmet adı", h.Ad)
            .Metin("kat", "Kategori", h.Kategori, zorunlu: false)
            .Sayi("sure", "Süre (dk)", h.SureDk)
            .Para("fiyat", "Fiyat (KDV dahil)", h.FiyatKurus)
            .Sayi("kdv", "KDV %", h.KdvOran)
            .Onay("aktif", "Aktif", h.Id == 0 || h.Aktif);
        FormPaneli(h.Id == 0 ? "Yeni hizmet" : h.Ad, f, () =>
        {
            // An empty duration is saved as 0 and an empty VAT rate as 20.
            S.HizmetKaydet(new RandevuHizmet
            {
                Id = h.Id, Ad = f.Metin("ad"), Kategori = f.Metin("kat"),
                SureDk = f.Sayi("sure") ?? 0, FiyatKurus = f.Para("fiyat"),
                KdvOran = f.Sayi("kdv") ?? 20, Aktif = f.Onay("aktif"),
            });
            Bildirim.Goster("Hizmet kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Kaynak(RandevuKaynak k)
    {
        if (!Yonet)
        {
            return;
        }

        // Trimmed tokens are boxed so they can match the string values "1".."7" of the day options
        // and be preselected.
        var gunler = k.CalismaGunleri.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(x => (object)x.Trim()).ToList();
        // Staff choices are loaded only when the personnel module is on. They skip staff marked as
        // having left, are sorted by name and are projected to options inside the query.
        var per = O.ModulAcik("personel")
            ? Db.Personeller.AsNoTracking().Where(x => x.Durum != PersonelDurumu.Ayrildi).OrderBy(x => x.AdSoyad)
                .Select(x => new Secenek(x.Id, x.AdSoyad)).ToList()
            : new List<Secenek>();
        var f = new Form()
            .Metin("ad", "Ad", k.Ad)
            .Secim("tur", "Tür", new[] { "Personel", "Oda", "Koltuk", "Hat", "Salon", "Cihaz" }
                .Select(x => new Secenek(x, x)), k.Tur)
            .Saat("bas", "Çalışma başlangıcı", k.CalismaBas)
            .Saat("bit", "Çalışma bitişi", k.CalismaBit)
            .CokluSecim("gun", "Çalışma günleri", GunAd.Select((x, i) => new Secenek((i + 1).ToString(), x)), gunler)
            .Sayi("kap", "Kapasite (aynı anda)", k.Kapasite, ipucu: "Grup dersi / çok hatlı yıkama için 1'den büyük")
            .Onay("aktif", "Aktif", k.Id == 0 || k.Aktif)
            .Miktar("prim", "Hizmet primi %", k.PrimYuzde == 0 ? null : k.PrimYuzde)
            .Miktar("uprim", "Ürün satış primi %", k.UrunPrimYuzde == 0 ? null : k.UrunPrimYuzde);
        // The linked-staff field exists only when there are choices. Without it, saving keeps the
        // resource's existing `PersonelId`.
        if (per.Count > 0)
        {
            f.Secim("per", "Bağlı personel", per, k.PersonelId, bos: true);
        }
        FormPaneli(k.Id == 0 ? "Yeni kaynak" : k.Ad, f, () =>
        {
            var set = S;
            set.KaynakKaydet(new RandevuKaynak
            {
                Id = k.Id, Ad = f.Metin("ad"), Tur = f.SeciliMetin("tur"),
                CalismaBas = f.Saat("bas") ?? new System.TimeOnly(9, 0),
                CalismaBit = f.Saat("bit") ?? new System.TimeOnly(19, 0),
                CalismaGunleri = string.Join(",", f.CokluSecili("gun").Cast<string>()),
                Kapasite = f.Sayi("kap") ?? 1, Aktif = f.Onay("aktif"),
                PrimYuzde = f.Miktar("prim"), UrunPrimYuzde = f.Miktar("uprim"),
                PersonelId = per.Count > 0 ? f.SeciliId("per") : k.PersonelId,
            });
            Bildirim.Goster("Kaynak kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }
}
