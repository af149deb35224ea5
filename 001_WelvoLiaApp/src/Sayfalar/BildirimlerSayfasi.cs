using WelvoLia.App.Arayuz;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

/// <summary>
/// Alert list page; rows are BildirimSatiri snapshots, so read state is written through the tracked Db
/// set, then the page reloads.
/// </summary>
public sealed class BildirimlerSayfasi : Sayfa
{
    private readonly Tablo _t = new();
    public BildirimlerSayfasi() : base("Bildirimler", "Vadesi gelen ödemeler, kritik stok, geciken makine iadeleri, bakım ve lisans uyarıları.") { }

    protected override void Kur()
    {
        _t.Kolon<BildirimSatiri>("Zaman", x => x.Zaman, KolonTuru.TarihSaat)
          .Kolon<BildirimSatiri>("Tür", x => x.Tur, KolonTuru.Rozet, renk: x => x.Tur == "uyari" ? "#33E8B339" : x.Tur == "hata" ? "#33EF5F57" : null)
          .Kolon<BildirimSatiri>("Başlık", x => x.Baslik, KolonTuru.Metin, genislik: 1.6)
          .Kolon<BildirimSatiri>("Açıklama", x => x.Metin, genislik: 3)
          .Kolon<BildirimSatiri>("", x => x.Okundu ? "" : "●", KolonTuru.Metin, genislik: 0.3);
        _t.Acildi += o =>
        {
            // Rows are detached copies; the tracked entity is fetched by Id so SaveChanges
            // persists the change.
            var b = (BildirimSatiri)o;
            if (!b.Okundu)
            {
                Db.Bildirimler.First(x => x.Id == b.Id).Okundu = true;
                Db.SaveChanges();
                // Reload so the dot column clears, and refresh the main window's unread count.
                Yenile(); AnaPencere.Mevcut?.BildirimSay();
            }
        };
        Eylem("Hepsini okundu yap", () =>
        {
            // Only unread rows are loaded and tracked; already read alerts are untouched.
            foreach (var x in Db.Bildirimler.Where(x => !x.Okundu)) x.Okundu = true;
            Db.SaveChanges(); Yenile(); AnaPencere.Mevcut?.BildirimSay();
        });
        Icerik(ListeDuzeni(_t));
    }

    /// <summary>
    /// Newest 500 by Id only; older alerts are not listed. Materialised before projecting into
    /// BildirimSatiri.
    /// </summary>
    public override void Yenile() =>
        _t.Doldur(Db.Bildirimler.AsNoTracking().OrderByDescending(b => b.Id).Take(500).ToList()
            .Select(b => new BildirimSatiri(b.Id, b.Zaman, b.Tur, b.Baslik, b.Metin, b.Okundu)).ToList());

    public sealed record BildirimSatiri(int Id, DateTime Zaman, string Tur, string Baslik, string Metin, bool Okundu);
}
