/*
 * Shows cash, bank, card and virtual POS accounts in a table whose balance column is computed
 * through the accounting service rather than read from the row. Kur defines the columns and
 * actions, and Yenile fills the table with detached rows ordered by Id. Opening a row shows that
 * account's statement in a side panel, from which the user can export it or edit the account. New
 * and edited accounts go through one form whose save builds a new Hesap from the field values.
 */
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;
using System.Windows;

namespace WelvoLia.App.Sayfalar;

/// <summary>Kasa/banka hesapları. Bakiye = açılış + hareketler.</summary>
public sealed class HesaplarSayfasi : Sayfa
{
    /// <summary>
    /// The same table gets its columns in Kur and its rows in Yenile.
    /// </summary>
    private readonly Tablo _t = new();
    public HesaplarSayfasi() : base("Kasa ve banka", "Kasa, banka, kredi kartı ve sanal POS hesapları; bakiye = açılış + hareketler.") { }
    /// <summary>
    /// A new MuhasebeServisi is built over Db and O on every access, so each Bakiye cell and each
    /// statement call gets its own instance.
    /// </summary>
    private MuhasebeServisi M => new(Db, O);
    protected override void Kur()
    {
        _t.Kolon<Hesap>("Hesap", h => h.Ad, KolonTuru.Metin, 2)
          .Kolon<Hesap>("Tür", h => h.Tur switch { HesapTuru.Kasa => "Kasa", HesapTuru.Banka => "Banka", HesapTuru.KrediKarti => "Kredi kart\u0131", HesapTuru.SanalPos => "Sanal POS", _ => "Di\u011fer" }, KolonTuru.Metin, 1)
          .Kolon<Hesap>("IBAN", h => h.Iban, KolonTuru.Metin, 2)
          .Kolon<Hesap>("Bakiye", h => M.HesapBakiye(h.Id), KolonTuru.Para, 1)
          .Kolon<Hesap>("Durum", h => h.Aktif ? "Aktif" : "Pasif", KolonTuru.Metin, 1);
        // Opening a row hands over the row object, cast to Hesap, to the statement panel.
        _t.Acildi += o => Ekstre((Hesap)o);
        if (Yazabilir("muhasebe", "muhasebe.yaz")) Eylem("+ Hesap", Yeni, "BirincilDugme", "Yeni hesap (Ctrl+N)");
        DisaAktarEylemleri(k => _t.RaporTablosu("Kasa ve banka hesaplar\u0131", Tarih.Yaz(Bugun), k), _t);
        Icerik(ListeDuzeni(_t));
    }
    /// <summary>
    /// Rows are loaded without tracking, so edits never change these objects; Duzenle saves a
    /// separate Hesap instead.
    /// </summary>
    public override void Yenile() => _t.Doldur(Db.Hesaplar.AsNoTracking().OrderBy(h => h.Id).ToList());
    public override void Yeni() { if (Yazabilir("muhasebe", "muhasebe.yaz")) Duzenle(new Hesap()); }
    private void Duzenle(Hesap h)
    {
        // The Aktif box starts checked for a new account (Id 0) and otherwise follows the stored
        // flag.
        var f = new Form()
            .Metin("ad", "Hesap ad\u0131", h.Ad)
            .Secim("tur", "Tür", EnumSec<HesapTuru>(t => t switch { HesapTuru.Kasa => "Kasa", HesapTuru.Banka => "Banka", HesapTuru.KrediKarti => "Kredi kart\u0131", HesapTuru.SanalPos => "Sanal POS / ödeme kurulu\u015fu", _ => "Di\u011fer" }), h.Tur)
            .Metin("iban", "IBAN", h.Iban, false, "TR ile ba\u015flayan 26 karakter (iste\u011fe ba\u011fl\u0131)", true)
            .Para("acilis", "Açılış bakiyesi", h.AcilisKurus, false, "TL")
            .Tarih("acilisTarih", "Açılış tarihi", h.AcilisTarihi, false)
            .CokSatir("aciklama", "Açıklama", h.Aciklama)
            .Onay("aktif", "Aktif", h.Id == 0 || h.Aktif);
        FormPaneli(h.Id == 0 ? "Yeni hesap" : "Hesab\u0131 düzenle", f, () =>
        {
            // h.Id is copied over, so the saved object is 0 for a new account and keeps the
            // existing Id when editing.
            M.HesapKaydet(new Hesap { Id = h.Id, Ad = f.Metin("ad"), Tur = f.Secili<HesapTuru>("tur"), Iban = f.Metin("iban"), AcilisKurus = f.Para("acilis"), AcilisTarihi = f.Tarih("acilisTarih"), Aciklama = f.Metin("aciklama"), Aktif = f.Onay("aktif") });
            Bildirim.Goster("Hesap kaydedildi.", BildirimTuru.Olumlu); return true;
        });
    }
    void Ekstre(Hesap h)
    {
        var t = new Tablo()
            .Kolon<HesapEkstreSatir>("Tarih", x => x.Tarih, KolonTuru.Tarih, 1).Kolon<HesapEkstreSatir>("No", x => x.No, KolonTuru.Metin, 1)
            .Kolon<HesapEkstreSatir>("İşlem", x => x.Tur, KolonTuru.Metin, 1).Kolon<HesapEkstreSatir>("Açıklama", x => x.Aciklama, KolonTuru.Metin, 2)
            .Kolon<HesapEkstreSatir>("Giriş", x => x.Giris == 0 ? null : x.Giris, KolonTuru.Para, 1)
            .Kolon<HesapEkstreSatir>("Çıkış", x => x.Cikis == 0 ? null : x.Cikis, KolonTuru.Para, 1)
            .Kolon<HesapEkstreSatir>("Bakiye", x => x.Bakiye, KolonTuru.Para, 1);
        t.Doldur(M.HesapEkstre(h.Id));
        t.Grid.MinHeight = 360;
        var icerik = Ui.Dikey(Ui.Metin("Güncel bakiye: " + Para.Yaz(M.HesapBakiye(h.Id)), 15, "Metin", System.Windows.FontWeights.SemiBold), Ui.Bosluk(10), t.Grid);
        var dugmeler = new List<System.Windows.Controls.Button>();
        // Excel export needs rapor.gor and produces the hesap-ekstre report filtered to this
        // account only.
        if (Var("rapor.gor")) dugmeler.Add(Ui.Dugme("Excel", () => Sayfa.Kaydet(new RaporServisi(Db, O).Olustur("hesap-ekstre", new RaporFiltre(HesapId: h.Id)), "xlsx")));
        // Edit reopens the same form used for new accounts, filled from this row.
        if (Yazabilir("muhasebe", "muhasebe.yaz")) dugmeler.Add(Ui.Dugme("Düzenle", () => Duzenle(h)));
        PanelGenislik = 760; PanelAc($"{h.Ad} — ekstre", icerik, dugmeler.ToArray());
    }
}
