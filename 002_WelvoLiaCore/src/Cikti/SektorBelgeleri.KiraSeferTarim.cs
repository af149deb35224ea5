/*
 * Builds printable output models for five sector documents: a rental contract summary, a trip
 * waybill, a property-showing form, an animal record card and a planting card. Each public method
 * first calls O.Gor with a module and action key, then reads its records with no-tracking queries,
 * so nothing it loads is change-tracked. Most load one main record by id and throw a Hata message
 * when it is missing. Each fills header fields through Alanlar, adds sections, tables or
 * paragraphs, and returns the model through Imza.
 */
namespace WelvoLia.Core.Cikti;

using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

using static WelvoLia.Core.Servisler.ServisTemeli;

/// <summary>
/// Sektör belgeleri: kira sözleşmesi, sefer irsaliyesi, yer gösterme formu (emlak),
/// hayvan künyesi, ekim kartı (tarım).
/// </summary>
public sealed partial class SektorBelgeleri : ServisTemeli
{
    /// <summary>Kiralama sözleşmesi özeti — damga vurup imzalatılabilir.</summary>
    public CiktiModeli KiraFormu(int sozlesmeId)
    {
        O.Gor("kiralama", "kira.gor");
        // A missing contract raises the readable Hata message, but the unit lookup on the next
        // line uses First, which throws InvalidOperationException if the unit row is gone.
        var k = Db.KiraSozlesmeleri.AsNoTracking().FirstOrDefault(x => x.Id == sozlesmeId) ?? throw Hata("Sözleşme bulunamadı.");
        var b = Db.KiralikBirimler.AsNoTracking().First(x => x.Id == k.BirimId);
        var m = new CiktiModeli { Tur = "kira-sozlesme", No = k.No };
        // A zero deposit leaves an empty value, and " (alındı)" is appended only when
        // DepozitoAlindi is set. A km limit of 0 prints "sınırsız". The backslash in HH\\:mm makes
        // the colon a literal character in the custom date format.
        m.Alanlar(("Kiracı", Cari(k.CariId)), ("Sürücü / teslim alan", k.Surucu), ("Birim", $"{b.Kod} {b.Ad}"),
            ("Planlanan", $"{k.Baslangic:dd.MM.yyyy HH\\:mm} → {k.PlanlananBitis:dd.MM.yyyy HH\\:mm}"),
            ("Günlük ücret", Para2(k.GunlukKurus)), ("Depozito", k.DepozitoKurus > 0 ? Para2(k.DepozitoKurus) + (k.DepozitoAlindi ? " (alındı)" : "") : ""),
            ("Günlük km sınırı", b.GunlukKmSiniri > 0 ? $"{b.GunlukKmSiniri} km · fazlası {Para2(b.FazlaKmKurus)}/km" : "sınırsız"),
            ("Durum", KiralamaServisi.DurumAd(k.Durum)));
        // The exit section is always added, even before pick-up. Without Cikis the time shows "—"
        // and the meter is left blank, so CikisSayac is not printed as 0.
        var cikis = m.Bolum("Çıkış");
        cikis.Alanlar(("Zaman", k.Cikis.HasValue ? $"{k.Cikis:dd.MM.yyyy HH\\:mm}" : "—"), ("Sayaç", k.Cikis.HasValue ? k.CikisSayac.ToString() : ""), ("Yakıt", k.CikisYakit), ("Hasar / eksik notu", k.CikisNot));
        // The return section is added only once Donus has a value, so an open rental prints no
        // return, day count or total block.
        if (k.Donus.HasValue)
            m.Bolum("Dönüş").Alanlar(("Zaman", $"{k.Donus:dd.MM.yyyy HH\\:mm}"), ("Sayaç", k.DonusSayac.ToString()), ("Yakıt", k.DonusYakit), ("Not", k.DonusNot),
                ("Hasar bedeli", k.HasarKurus > 0 ? Para2(k.HasarKurus) : ""), ("Gün", k.Gun.ToString()), ("Toplam", Para2(k.ToplamKurus)));
        return Imza(m);
    }

    /// <summary>Sefer belgesi / irsaliye — rapora aktarılabilir.</summary>
    public CiktiModeli SeferBelgesi(int seferId)
    {
        O.Gor("lojistik", "sefer.gor");
        // The trip and its stops come from LojistikServisi.Detay, so a missing trip is handled
        // there rather than by a Hata thrown in this method.
        var sonuc = new LojistikServisi(Db, O).Detay(seferId);
        var s = sonuc.Sefer;
        var fiyatVar = O.Var("sefer.fiyat");
        var m = new CiktiModeli { Tur = "sefer-belgesi", No = s.No };
        m.Alanlar(("Tür", LojistikServisi.TipAd(s.Tip)), ("Güzergâh", s.Guzergah), ("Plan", $"{s.PlanZamani:dd.MM.yyyy HH\\:mm}"),
            ("Araç", new LojistikServisi(Db, O).AracAd(s)),
            ("Şoför", s.SoforId is { } pid ? Db.Personeller.AsNoTracking().Where(x => x.Id == pid).Select(x => x.AdSoyad).FirstOrDefault() ?? "" : s.Sofor),
            ("Yolcu", s.YolcuSayisi > 0 ? $"{s.YolcuSayisi}" : ""), ("Uçuş", s.UcusNo),
            ("Çıkış km", s.CikisKm?.ToString() ?? ""), ("Bitiş km", s.BitisKm?.ToString() ?? ""), ("Durum", LojistikServisi.DurumAd(s.Durum)));
        // The two table layouts differ only in the trailing Ücret column. The row builder below
        // must add exactly one extra cell under the same flag, or the columns and cells will not
        // line up (8 columns versus 7).
        var tablo = fiyatVar
            ? Tablo("Duraklar", new Sutun("Sıra", SutunTuru.Sayi, 0.4), new Sutun("Alıcı", SutunTuru.Metin, 1), new Sutun("Adres", SutunTuru.Metin, 2.2),
                new Sutun("Yük / yolcu", SutunTuru.Metin, 1.6), new Sutun("Adet", SutunTuru.Miktar, 0.6, false), new Sutun("Kg", SutunTuru.Miktar, 0.6, false),
                new Sutun("Teslim alan", SutunTuru.Metin, 1), new Sutun("Ücret", SutunTuru.Para, 1, true))
            : Tablo("Duraklar", new Sutun("Sıra", SutunTuru.Sayi, 0.4), new Sutun("Alıcı", SutunTuru.Metin, 1), new Sutun("Adres", SutunTuru.Metin, 2.2),
                new Sutun("Yük / yolcu", SutunTuru.Metin, 1.6), new Sutun("Adet", SutunTuru.Miktar, 0.6, false), new Sutun("Kg", SutunTuru.Miktar, 0.6, false),
                new Sutun("Teslim alan", SutunTuru.Metin, 1));
        // When TeslimAlan is empty, the Teslim alan cell shows SorunAciklama instead. When
        // fiyatVar is true, the spread appends NavlunKurus as the eighth cell.
        foreach (var d in sonuc.Duraklar)
            tablo.Satirlar.Add([d.Sira, Cari(d.CariId), d.Adres, d.Icerik, d.Adet, d.Kg, d.TeslimAlan != "" ? d.TeslimAlan : d.SorunAciklama,
                ..fiyatVar ? new object[] { d.NavlunKurus } : []]);
        m.Yatay = true; // çok sütunlu — irsaliye yatay
        return Imza(m.Tablo(tablo).Paragraf(s.Not, false, false));
    }

    /// <summary>Emlak — yer gösterme formu: "gösterdim" kanıtı.</summary>
    public CiktiModeli YerGostermeBelgesi(int gosterimId)
    {
        O.Gor("emlak", "emlak.gor");
        var g = Db.Gosterimler.AsNoTracking().FirstOrDefault(x => x.Id == gosterimId) ?? throw Hata("Gösterim bulunamadı.");
        var p = Db.Portfoyler.AsNoTracking().First(x => x.Id == g.PortfoyId);
        // The document number joins the portfolio number and the showing id. For example,
        // portfolio "P12" with showing 7 gives "P12-G7".
        var m = new CiktiModeli { Tur = "yer-gosterme", No = $"{p.No}-G{g.Id}" };
        // Trim removes only outer spaces from the address, so an empty Mahalle drops the leading
        // blank but an empty Ilce still leaves a double space. The "0.##" format prints area with
        // up to two decimals and no trailing zeros: 120 gives "120", and 120.5 gives "120.5".
        m.Alanlar(("Müşteri", Cari(g.CariId)), ("Gösterim zamanı", $"{g.Zaman:dd.MM.yyyy HH\\:mm}"), ("Danışman", g.Danisman),
            ("Portföy", $"{p.No} {p.Baslik}"), ("İlan", $"{EmlakServisi.IlanAd(p.Ilan)} {p.Tur}"),
            ("Adres", $"{p.Mahalle} {p.Ilce} {p.Il}".Trim()),
            ("Özellikler", $"{p.M2:0.##} m² · {p.Oda}"),
            ("Fiyat", Para2(p.FiyatKurus) + (p.Ilan == IlanTuru.Kiralik ? " / ay" : "")));
        m.Paragraf("Yukarıdaki taşınmaz, belirtilen tarihte müşteriye firmamız aracılığıyla gösterilmiştir. Komisyon koşulları taraflar arasındaki sözleşmeye tabidir.", false, false);
        return Imza(m.Paragraf(g.Not, false, false));
    }

    /// <summary>Hayvancılık — hayvan künyesi.</summary>
    public CiktiModeli HayvanKarti(int hayvanId)
    {
        O.Gor("hayvan", "hayvan.gor");
        var h = Db.Hayvanlar.AsNoTracking().FirstOrDefault(x => x.Id == hayvanId) ?? throw Hata("Hayvan bulunamadı.");
        // The mother is printed by ear tag. The value is empty when there is no AnneId or when no
        // row matches it.
        var anne = h.AnneId is { } aid ? Db.Hayvanlar.AsNoTracking().Where(x => x.Id == aid).Select(x => x.KupeNo).FirstOrDefault() ?? "" : "";
        var m = new CiktiModeli { Tur = "hayvan-karti", No = h.KupeNo };
        m.Alanlar(("Küpe no", h.KupeNo), ("Ad", h.Ad), ("Tür / ırk", $"{h.Tur} {h.Irk}".Trim()), ("Cinsiyet", h.Disi ? "Dişi" : "Erkek"),
            ("Doğum", h.DogumTarihi.HasValue ? Ortak.Tarih.Yaz(h.DogumTarihi.Value) : ""), ("Anne", anne), ("Bölme", h.Bolme), ("Durum", HayvanServisi.DurumAd(h.Durum)));
        var t = Tablo("Olaylar", new Sutun("Tarih", SutunTuru.Metin), new Sutun("Olay", SutunTuru.Metin), new Sutun("Açıklama", SutunTuru.Metin, 2.5),
            new Sutun("Kg", SutunTuru.Miktar, 0.6), new Sutun("Arınma (gün)", SutunTuru.Sayi, 0.7));
        // Events are sorted by date and then by Id, so events on the same day keep a stable order.
        // An ArinmaGun of 0 becomes null and leaves the cell blank.
        foreach (var o in Db.HayvanOlaylari.AsNoTracking().Where(x => x.HayvanId == h.Id).OrderBy(x => x.Tarih).ThenBy(x => x.Id))
            t.Satirlar.Add([Ortak.Tarih.Yaz(o.Tarih), HayvanServisi.OlayAd(o.Tur), o.Aciklama, o.Deger, o.ArinmaGun > 0 ? o.ArinmaGun : null]);
        return Imza(m.Tablo(t).Paragraf(h.Not, false, false));
    }

    /// <summary>Tarım — ekim kartı (işlem defteri özeti).</summary>
    public CiktiModeli EkimKarti(int ekimId)
    {
        O.Gor("tarim", "tarim.gor");
        var e = Db.Ekimler.AsNoTracking().FirstOrDefault(x => x.Id == ekimId) ?? throw Hata("Ekim bulunamadı.");
        var tarla = Db.Tarlalar.AsNoTracking().First(x => x.Id == e.TarlaId);
        var maliyetVar = O.Var("tarim.maliyet");
        var m = new CiktiModeli { Tur = "ekim-karti", No = e.No };
        m.Alanlar(("Tarla", $"{tarla.Ad} {tarla.AdaParsel}".Trim()), ("Konum", tarla.Konum), ("Ürün", $"{e.Urun} {e.Cesit}".Trim()),
            ("Sezon", e.Sezon.ToString()), ("Ekim tarihi", Ortak.Tarih.Yaz(e.EkimTarihi)), ("Ekili alan", $"{Ortak.Miktar.Yaz(e.AlanDekar)} dekar"),
            ("Durum", TarimServisi.DurumAd(e.Durum)));
        // As with the waybill, the Maliyet column exists only when O.Var("tarim.maliyet") is true.
        // The spread in the row builder adds MaliyetKurus under the same flag, giving six cells
        // versus five.
        var tablo = maliyetVar
            ? Tablo("İşlemler", new Sutun("Tarih", SutunTuru.Metin), new Sutun("İşlem", SutunTuru.Metin), new Sutun("Açıklama / girdi", SutunTuru.Metin, 2.4),
                new Sutun("Miktar", SutunTuru.Miktar, 0.7), new Sutun("Bekleme (gün)", SutunTuru.Sayi, 0.7), new Sutun("Maliyet", SutunTuru.Para, 1, true))
            : Tablo("İşlemler", new Sutun("Tarih", SutunTuru.Metin), new Sutun("İşlem", SutunTuru.Metin), new Sutun("Açıklama / girdi", SutunTuru.Metin, 2.4),
                new Sutun("Miktar", SutunTuru.Miktar, 0.7), new Sutun("Bekleme (gün)", SutunTuru.Sayi, 0.7));
        // Miktar and BeklemeGun values of zero or less become null, so the cell is blank rather
        // than showing 0.
        foreach (var i in Db.TarlaIslemleri.AsNoTracking().Where(x => x.EkimId == e.Id).OrderBy(x => x.Tarih).ThenBy(x => x.Id))
            tablo.Satirlar.Add([Ortak.Tarih.Yaz(i.Tarih), i.Tur, i.Aciklama, i.Miktar > 0 ? i.Miktar : null, i.BeklemeGun > 0 ? i.BeklemeGun : null,
                ..maliyetVar ? new object[] { i.MaliyetKurus } : []]);
        m.Tablo(tablo);
        // Each harvest becomes its own paragraph after the operations table, ordered by date only.
        // A planting with no harvests adds no paragraph.
        foreach (var h in Db.Hasatlar.AsNoTracking().Where(x => x.EkimId == e.Id).OrderBy(x => x.Tarih))
            m.Paragraf($"Hasat {Ortak.Tarih.Yaz(h.Tarih)}: {Ortak.Miktar.Yaz(h.MiktarKg)} kg", false, false);
        return Imza(m);
    }
}
