/*
 * Shows lot and serial stock balances with expiry dates, records lot-based receipts and issues,
 * and traces every movement of a lot or serial number. Kur builds the balance grid, its actions
 * and the page content, and Yenile fills the grid from SahaServisi.LotBakiyeleri. The receipt and
 * issue forms hand their field values to a SahaServisi built from Db and O and report its result
 * in a notification. Tracing opens a side panel holding a second grid of movement rows for the
 * given number.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using static WelvoLia.App.Arayuz.Sayfa;

namespace WelvoLia.App.Sayfalar;

public sealed class LotSayfasi : Sayfa
{
    private readonly Tablo _t = new();

    public LotSayfasi()
        : base("Seri / lot ve son kullanma", "Lotlu ve seri numaralı stok, son kullanma tarihleri ve izlenebilirlik. Lotsuz stok hareketleri değişmeden çalışır.") { }

    /// <summary>
    /// Each read of S builds a new SahaServisi over the current Db and O, so no service instance is
    /// kept between calls.
    /// </summary>
    private SahaServisi S => new(Db, O);

    protected override void Kur()
    {
        _t.Kolon<LotBakiye>("Ürün", x => x.Urun, KolonTuru.Metin, 1.8)
          .Kolon<LotBakiye>("Depo", x => x.Depo, KolonTuru.Metin)
          .Kolon<LotBakiye>("Lot", x => x.LotNo, KolonTuru.Metin)
          .Kolon<LotBakiye>("Seri", x => x.SeriNo, KolonTuru.Metin)
          .Kolon<LotBakiye>("Miktar", x => x.Miktar, KolonTuru.Miktar)
          .Kolon<LotBakiye>("Son kullanma", x => x.SonKullanma, KolonTuru.Tarih, 1.0, x => x.KalanGun is < 0 ? "#33EF5F57" : x.KalanGun is <= 30 ? "#33FFC83D" : null)
          .Kolon<LotBakiye>("Kalan gün", x => x.KalanGun, KolonTuru.Sayi);
        // A double-clicked row is traced by its serial number, and by its lot number when the
        // serial is an empty string.
        _t.Acildi += o => Izle(((LotBakiye)o).SeriNo != "" ? ((LotBakiye)o).SeriNo : ((LotBakiye)o).LotNo);

        // Receipt and issue actions are added only for users with stock write rights, while
        // tracing is offered to everyone.
        if (Yazabilir("stok", "stok.yaz"))
        {
            Eylem("+ Lotlu giriş", Giris, "BirincilDugme");
            Eylem("Lotlu çıkış", Cikis);
        }
        Eylem("Lot / seri izle…", delegate
        {
            var no = Ui.Sor("İzle", "Lot ya da seri numarası:");
            // A blank or null answer from the prompt skips tracing.
            if (!string.IsNullOrWhiteSpace(no)) Izle(no);
        });
        Icerik(Ui.Dikey(Ui.Metin("Çift tıklayınca lotun bütün hareketleri açılır. Lot seçmeden çıkışta son kullanma tarihi en yakın lot önce kullanılır (FEFO).", 11.5, "Metin3", null, true), Ui.Bosluk(6), _t.Grid));
    }

    public override void Yenile() => _t.Doldur(S.LotBakiyeleri());

    private List<Secenek> Urunler() => Db.Urunler.Where(x => x.Aktif).OrderBy(x => x.Ad).AsNoTracking().Select(x => new Secenek(x.Id, x.Ad + " (" + x.Birim + ")")).ToList();
    private List<Secenek> Depolar() => Db.Depolar.Where(x => x.Aktif).OrderBy(x => x.Ad).AsNoTracking().Select(x => new Secenek(x.Id, x.Ad)).ToList();

    private void Giris()
    {
        var f = new Form()
            .Secim("urun", "Ürün", Urunler(), null, true, true, "", true)
            .Secim("depo", "Depo", Depolar())
            .Miktar("miktar", "Miktar (stok biriminde)")
            .Para("maliyet", "Birim maliyet")
            .Metin("lot", "Lot no")
            .Metin("seri", "Seri no (varsa miktar 1)")
            .Tarih("skt", "Son kullanma")
            .Metin("aciklama", "Açıklama", "", false, "", true);
        FormPaneli("Lotlu giriş", f, () =>
        {
            // Product is dereferenced with .Value, relying on the form's required product
            // selection.
            Bildirim.Goster(S.LotluGiris(f.SeciliId("urun")!.Value, f.SeciliId("depo"), f.Miktar("miktar"), f.Para("maliyet"), f.Metin("lot"), f.Tarih("skt"), f.Metin("seri"), f.Metin("aciklama")) + " kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Cikis()
    {
        var f = new Form()
            .Secim("urun", "Ürün", Urunler(), null, true, true, "", true)
            .Secim("depo", "Depo", Depolar(), null, true, true, "", true)
            .Miktar("miktar", "Miktar")
            .Secim("tur", "Çıkış türü", new[] { new Secenek(StokHareketTuru.SatisCikis, "Satış / sevk"), new Secenek(StokHareketTuru.Fire, "Fire / imha"), new Secenek(StokHareketTuru.SantiyeTuketim, "Şantiyede tüketim") }, StokHareketTuru.SatisCikis)
            .Metin("lot", "Lot no (boş = FEFO)")
            .Metin("seri", "Seri no")
            .Metin("aciklama", "Açıklama", "", false, "", true);
        FormPaneli("Lotlu çıkış", f, () =>
        {
            // A blank lot field leaves the lot choice to LotluCikis; the form label marks blank as
            // FEFO.
            var hesaplanan = S.LotluCikis(f.SeciliId("urun")!.Value, f.SeciliId("depo")!.Value, f.Miktar("miktar"), f.Secili<StokHareketTuru>("tur"), f.Metin("lot"), f.Metin("seri"), f.Metin("aciklama"));
            // LotluCikis returns a sequence that is joined with commas, so two results A and B
            // show "A, B kaydedildi.".
            Bildirim.Goster(string.Join(", ", hesaplanan) + " kaydedildi.", BildirimTuru.Olumlu);
            return true;
        });
    }

    private void Izle(string no)
    {
        var t = new Tablo()
            .Kolon<LotIzSatir>("Zaman", x => x.Zaman, KolonTuru.TarihSaat).Kolon<LotIzSatir>("Fiş", x => x.FisNo, KolonTuru.Metin)
            .Kolon<LotIzSatir>("Tür", x => x.Tur, KolonTuru.Metin).Kolon<LotIzSatir>("Ürün", x => x.Urun, KolonTuru.Metin)
            .Kolon<LotIzSatir>("Depo", x => x.Depo, KolonTuru.Metin).Kolon<LotIzSatir>("Miktar", x => x.Miktar, KolonTuru.Miktar)
            .Kolon<LotIzSatir>("Bağlantı", x => x.Baglanti, KolonTuru.Metin, 1.6);
        t.Doldur(S.LotIzle(no));
        // The width is set before PanelAc so the trace panel opens at 820 wide for the
        // seven-column grid.
        PanelGenislik = 820;
        PanelAc("İzlenebilirlik · " + no, t.Grid);
    }
}
