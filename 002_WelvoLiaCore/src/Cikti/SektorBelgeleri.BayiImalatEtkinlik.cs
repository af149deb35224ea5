/*
 * Builds printable document models for wholesale dealer orders, model production orders, and event
 * quotes and contracts. Each method first calls O.Gor with its area's keys and loads the main
 * record read-only, throwing a Hata error when it is missing. It then fills a CiktiModeli with
 * header fields, one or more tables built by Tablo, and note paragraphs, and returns the result
 * through Imza. The two event documents take their line items, totals, payment plan and contract
 * text from an EtkinlikServisi built on the same Db and O. Money values are kept in kuruş
 * throughout.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Cikti;

/// <summary>Sektör belgeleri — bayi sipariş/sevk, model imalat emri, etkinlik teklif/sözleşme.</summary>
public sealed partial class SektorBelgeleri : ServisTemeli
{
    public CiktiModeli BayiSiparisFormu(int siparisId)
    {
        O.Gor("toptan", "toptan.gor");
        var s = Db.ToptanSiparisleri.AsNoTracking().FirstOrDefault(x => x.Id == siparisId) ?? throw Hata("Sipariş bulunamadı.");
        // Dealer terms are optional, so b may be null; the due-days field is then blank, and it is
        // also blank when VadeGun is zero.
        var b = Db.BayiKosullari.AsNoTracking().FirstOrDefault(x => x.CariId == s.CariId);
        var m = new CiktiModeli { Tur = "bayi-siparis", No = s.No };
        m.Alanlar(("Bayi", Cari(s.CariId)), ("Tarih", Tarih.Yaz(s.Tarih)), ("Vade", b != null && b.VadeGun > 0 ? $"{b.VadeGun} gün" : ""), ("Sevk adresi", b?.SevkAdresi ?? ""), ("Durum", ToptanServisi.DurumAd(s.Durum)));
        var t = Tablo("Kalemler", new Sutun("Ürün", SutunTuru.Metin, 2.6, false), new Sutun("Miktar", SutunTuru.Miktar, 1d, false), new Sutun("Birim fiyat", SutunTuru.Para, 1d, false), new Sutun("İskonto %", SutunTuru.Miktar, 0.6, false), new Sutun("Tutar (KDV hariç)", SutunTuru.Para, 1d, true), new Sutun("Sevk edilen", SutunTuru.Miktar, 1d, false));
        foreach (var k in Db.ToptanSiparisKalemleri.AsNoTracking().Where(x => x.SiparisId == s.Id).OrderBy(x => x.Id))
            t.Satirlar.Add(new object[] { k.Ad, k.Miktar, k.BirimFiyatKurus, k.IskontoYuzde, (long)Math.Round(k.Miktar * k.BirimFiyatKurus * (100 - k.IskontoYuzde) / 100, MidpointRounding.AwayFromZero), k.SevkMiktar });
        return Imza(m.Tablo(t).Paragraf(s.Not, false, false));
    }

    public CiktiModeli ImalatEmri(int emirId)
    {
        O.Gor("model", "model.gor");
        var e = Db.ModelEmirleri.AsNoTracking().FirstOrDefault(x => x.Id == emirId) ?? throw Hata("Emir bulunamadı.");
        // First, unlike the FirstOrDefault above, throws InvalidOperationException when no model
        // row matches, not a Hata message.
        var md = Db.UretimModelleri.AsNoTracking().First(x => x.Id == e.ModelId);
        var m = new CiktiModeli { Tur = "imalat-emri", No = e.No };
        m.Alanlar(("Model", md.Kod + " " + md.Ad), ("Sezon", md.Sezon), ("Müşteri", Cari(e.CariId)), ("Emir tarihi", Tarih.Yaz(e.Tarih)), ("Termin", e.Termin == null ? "" : Tarih.Yaz(e.Termin)), ("Durum", ModelUretimServisi.DurumAd(e.Durum)));
        var ı = Tablo("Renk × beden", new Sutun("Renk", SutunTuru.Metin, 1d, false), new Sutun("Beden", SutunTuru.Metin, 1d, false), new Sutun("Planlanan", SutunTuru.Sayi, 1d, true), new Sutun("Kesilen", SutunTuru.Sayi, 1d, true), new Sutun("Biten", SutunTuru.Sayi, 1d, true), new Sutun("Fire", SutunTuru.Sayi, 1d, true));
        // Rows are ordered by colour, then by Id, so each colour's sizes stay grouped in insertion
        // order.
        foreach (var x in Db.ModelEmirAdetleri.AsNoTracking().Where(x => x.EmirId == e.Id).OrderBy(x => x.Renk).ThenBy(x => x.Id))
            ı.Satirlar.Add(new object[] { x.Renk, x.Beden, x.Planlanan, x.Kesilen, x.Biten, x.Fire });
        var ml = Db.ModelMalzemeleri.AsNoTracking().Where(x => x.ModelId == md.Id).ToList();
        // The products for all materials are fetched in one query and keyed by Id. A material
        // whose product is not found prints an empty name and unit on the next line.
        var a = Db.Urunler.AsNoTracking().Where(x => ml.Select(y => y.UrunId).Contains(x.Id)).ToDictionary(x => x.Id);
        var tt = Tablo("Malzeme (adet başı)", new Sutun("Malzeme", SutunTuru.Metin, 2.4, false), new Sutun("Adet başı", SutunTuru.Miktar, 1d, false), new Sutun("Birim", SutunTuru.Metin, 1d, false), new Sutun("Fire %", SutunTuru.Miktar, 0.6, false));
        foreach (var k in ml) tt.Satirlar.Add(new object[] { a.GetValueOrDefault(k.UrunId)?.Ad ?? "", k.AdetBasi, a.GetValueOrDefault(k.UrunId)?.Birim ?? "", k.FireYuzde });
        return Imza(m.Tablo(ı).Tablo(tt).Paragraf(e.Not, false, false));
    }

    public CiktiModeli EtkinlikTeklifi(int etkinlikId)
    {
        O.Gor("etkinlik", "etkinlik.gor");
        var e = Db.Etkinlikler.AsNoTracking().FirstOrDefault(x => x.Id == etkinlikId) ?? throw Hata("Etkinlik bulunamadı.");
        var hs = new EtkinlikServisi(Db, O);
        var h = hs.Hesap(e.Id);
        var m = new CiktiModeli { Tur = "etkinlik-teklif", No = e.No };
        // The end of the range prints only its time of day. The escaped colons keep the colon
        // literal in the custom format.
        m.Alanlar(("Müşteri", Cari(e.CariId)), ("Etkinlik", e.Ad + " (" + e.Tur + ")"), ("Tarih", $"{e.Baslangic:dd.MM.yyyy HH\\:mm} – {e.Bitis:HH\\:mm}"), ("Mekân", e.Mekan), ("Kişi sayısı", e.KisiSayisi > 0 ? e.KisiSayisi.ToString() : ""));
        var t = Tablo("Kalemler", new Sutun("Hizmet", SutunTuru.Metin, 2.6, false), new Sutun("Miktar", SutunTuru.Miktar, 1d, false), new Sutun("Birim", SutunTuru.Metin, 1d, false), new Sutun("Birim fiyat", SutunTuru.Para, 1d, false), new Sutun("Tutar (KDV hariç)", SutunTuru.Para, 1d, true));
        // Items with no sale price are left out of the table. The subtotal, VAT and grand total
        // printed below come from Hesap, not from summing these rows. As an example of rounding, a
        // quantity of 2.5 at 199 kuruş gives 497.5, which becomes 498.
        foreach (var k in hs.Kalemler(e.Id).Where(x => x.SatisKurus > 0))
            t.Satirlar.Add(new object[] { k.Ad, k.Miktar, k.Birim, k.SatisKurus, (long)Math.Round(k.Miktar * k.SatisKurus, MidpointRounding.AwayFromZero) });
        m.Tablo(t).Paragraf($"Ara toplam {Para2(h.Satis)} · KDV %{e.KdvOran} {Para2(h.Kdv)} · Genel toplam {Para2(h.Genel)}", true, false);
        var plan = hs.Plan(e.Id);
        // The quote shows the payment plan table only when the plan has entries; otherwise the
        // section is left out.
        if (plan.Count > 0)
        {
            var p = Tablo("Ödeme planı", new Sutun("Vade", SutunTuru.Metin, 1d, false), new Sutun("Açıklama", SutunTuru.Metin, 2d, false), new Sutun("Tutar", SutunTuru.Para, 1d, true), new Sutun("Ödenen", SutunTuru.Para, 1d, true));
            foreach (var y in plan) p.Satirlar.Add(new object[] { Tarih.Yaz(y.Vade), y.Aciklama, y.TutarKurus, y.OdenenKurus });
            m.Tablo(p);
        }
        return Imza(m.Paragraf(e.Not, false, false));
    }

    public CiktiModeli EtkinlikSozlesmesi(int etkinlikId)
    {
        O.Gor("etkinlik", "etkinlik.gor");
        var e = Db.Etkinlikler.AsNoTracking().FirstOrDefault(x => x.Id == etkinlikId) ?? throw Hata("Etkinlik bulunamadı.");
        // Cancelled events and events still at the quote stage are rejected. Every other status
        // goes on to produce a contract.
        if (e.Durum == EtkinlikDurumu.Iptal) throw Hata("İptal edilmiş etkinlik için sözleşme üretilmez.");
        if (e.Durum == EtkinlikDurumu.Teklif) throw Hata("Sözleşme kesinleşmiş etkinlik için üretilir; önce etkinliği kesinleştirin (teklif için “Teklif…” belgesini kullanın).");
        var hs = new EtkinlikServisi(Db, O);
        var h = hs.Hesap(e.Id);
        var m = new CiktiModeli { Tur = "etkinlik-sozlesme", No = e.No };
        // The customer record is read directly to get the phone and address. If no record is
        // found, all three party fields print empty.
        var c = Db.Cariler.AsNoTracking().FirstOrDefault(x => x.Id == e.CariId);
        m.Bolum("Taraflar");
        m.Alanlar(("Müşteri", c?.Ad ?? ""), ("Telefon", c?.Telefon ?? ""), ("Adres", c?.Adres ?? ""));
        m.Bolum("Etkinlik");
        m.Alanlar(("Etkinlik", e.Ad + " (" + e.Tur + ")"), ("Tarih", $"{e.Baslangic:dd.MM.yyyy HH\\:mm} – {e.Bitis:HH\\:mm}"), ("Mekân", e.Mekan), ("Kişi sayısı", e.KisiSayisi > 0 ? e.KisiSayisi.ToString() : ""));
        var t = Tablo("Hizmetler", new Sutun("Hizmet", SutunTuru.Metin, 2.6, false), new Sutun("Miktar", SutunTuru.Miktar, 1d, false), new Sutun("Birim", SutunTuru.Metin, 1d, false), new Sutun("Birim fiyat", SutunTuru.Para, 1d, false), new Sutun("Tutar (KDV hariç)", SutunTuru.Para, 1d, true));
        foreach (var k in hs.Kalemler(e.Id).Where(x => x.SatisKurus > 0))
            t.Satirlar.Add(new object[] { k.Ad, k.Miktar, k.Birim, k.SatisKurus, (long)Math.Round(k.Miktar * k.SatisKurus, MidpointRounding.AwayFromZero) });
        // Unlike the quote, the contract also writes the grand total in words through
        // SayiYazi.Tutar.
        m.Tablo(t).Paragraf($"Ara toplam {Para2(h.Satis)} · KDV %{e.KdvOran} {Para2(h.Kdv)} · Genel toplam {Para2(h.Genel)} ({SayiYazi.Tutar(h.Genel)})", true, false);
        var plan = hs.Plan(e.Id);
        var pt = Tablo("Ödeme planı", new Sutun("Vade", SutunTuru.Metin, 1d, false), new Sutun("Açıklama", SutunTuru.Metin, 2d, false), new Sutun("Tutar", SutunTuru.Para, 1d, true), new Sutun("Ödenen", SutunTuru.Para, 1d, true));
        foreach (var y in plan) pt.Satirlar.Add(new object[] { Tarih.Yaz(y.Vade), y.Aciklama, y.TutarKurus, y.OdenenKurus });
        // The table is built even for an empty plan but added only when the plan has rows. An
        // empty plan gets an explicit sentence instead, so the section is never blank.
        if (plan.Count > 0) m.Tablo(pt); else m.Paragraf("Ödeme planı girilmemiştir.");
        m.Bolum("Şartlar");
        var sz = hs.SozlesmeMetni();
        // When no contract text is configured, dotted lines are printed so the terms can be
        // written by hand.
        m.Paragraf(sz.Length > 0 ? sz : "……………………………………………………………………………………………………………………………\n……………………………………………………………………………………………………………………………\n……………………………………………………………………………………………………………………………");
        // The special notes section and its heading appear only when the event has a note.
        if (e.Not.Length > 0) m.Bolum("Özel notlar").Paragraf(e.Not);
        return Imza(m);
    }
}
