/*
 * Shows documents that still have a remaining balance, as returned by
 * MuhasebeServisi.AcikBelgeler. Direction and overdue due dates are colour-coded. Opening a row
 * navigates to the documents page for that document id, and export builds the "vade" report with
 * an empty filter.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using WelvoLia.Core.Rapor;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.App.Sayfalar;

public sealed class VadeSayfasi : Sayfa
{
    private readonly Tablo _t = new();

    public VadeSayfasi() : base("Vade takibi", "Kalanı olan kesin belgeler. Kırmızı: vadesi geçmiş.") { }

    protected override void Kur()
    {
        _t.Kolon<BelgeOzet>("Yön", x => x.Alacak ? "Alacak" : "Borç", KolonTuru.Rozet, 1,
              x => x.Alacak ? "#223FBF7F" : "#22F0782F")
          .Kolon<BelgeOzet>("Belge", x => x.Belge.No, KolonTuru.Metin, 1).Kolon<BelgeOzet>("Belge no", x => x.Belge.BelgeNo, KolonTuru.Metin, 1)
          .Kolon<BelgeOzet>("Cari", x => x.Belge.CariId is { } c ? Db.Cariler.AsNoTracking().Where(y => y.Id == c).Select(y => y.Ad).FirstOrDefault() : x.Belge.Aciklama, KolonTuru.Metin, 2)
          .Kolon<BelgeOzet>("Tarih", x => (object)x.Belge.Tarih, KolonTuru.Tarih, 1).Kolon<BelgeOzet>("Vade", x => (object)x.Belge.Vade, KolonTuru.Tarih, 1,
              x => x.OdemeDurumu is "Gecikti" ? "#33EF5F57" : null)
          .Kolon<BelgeOzet>("Toplam", x => (object)x.Belge.GenelKurus, KolonTuru.Para, 1)
          .Kolon<BelgeOzet>("Kalan", x => (object)x.Kalan, KolonTuru.Para, 1);
        _t.Acildi += o => AnaPencere.Git("muhasebe/belgeler", ((BelgeOzet)o).Belge.Id);
        DisaAktarEylemleri(() => new RaporServisi(Db, O).Olustur("vade", new RaporFiltre()));
        Icerik(ListeDuzeni(_t));
    }

    /// <summary>
    /// Rebuilds the list from a fresh service call on each refresh.
    /// </summary>
    public override void Yenile() => _t.Doldur(new MuhasebeServisi(Db, O).AcikBelgeler());
}
