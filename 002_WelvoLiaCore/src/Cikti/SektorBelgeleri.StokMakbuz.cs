/*
 * Builds four printable documents for this partial class: an e-commerce packing form, a collection
 * or payment receipt, a physical stock count form and a stock transfer slip. Each method first
 * calls O.Gor with a module and permission key, then reads rows with AsNoTracking so nothing is
 * tracked for saving. It fills the header fields through Alanlar and adds a RaporTablo built by
 * Tablo. The finished CiktiModeli is returned through Imza.
 */
using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Cikti;

/// <summary>Sektör adaptasyonlarına gerçekten gereken belgeler.</summary>
public sealed partial class SektorBelgeleri : ServisTemeli
{
    /// <summary>E-ticaret paketleme formu — kanal siparişinden, paketlemeye madde madde okut.</summary>
    public CiktiModeli EticaretHazirlama(int siparisId)
    {
        O.Gor("eticaret", "eticaret.gor");
        EtSiparis s = Db.EtSiparisleri.AsNoTracking().FirstOrDefault(x => x.Id == siparisId)
                      ?? throw Hata("Sipariş bulunamadı.");
        // First has no custom message, unlike the order lookup above, so a missing channel
        // surfaces as the query's own exception.
        EtKanal kanal = Db.EtKanallari.AsNoTracking().First(x => x.Id == s.KanalId);
        var b = new CiktiModeli { Tur = "eticaret-hazirlama", No = kanal.Ad + " " + s.KanalNo };
        b.Alanlar(("Kanal", kanal.Ad), ("Sipariş no", s.KanalNo), ("Tarih", Tarih.Yaz(s.Tarih)), ("Müşteri", s.Musteri), ("İl", s.Il),
            ("Kargo", (s.KargoFirma + " " + s.TakipNo).Trim()));
        // All products are loaded once, keyed by Id. A line whose product is missing still prints,
        // with an empty code and shelf.
        var urunler = Db.Urunler.AsNoTracking().ToDictionary(x => x.Id);
        RaporTablo t = Tablo("Paketlenecek ürünler", new Sutun("Ürün", SutunTuru.Metin, 2.6),
            new Sutun("Kod / barkod", SutunTuru.Metin),
            new Sutun("Raf", SutunTuru.Metin),
            new Sutun("Miktar", SutunTuru.Miktar), new Sutun("Kontrol", SutunTuru.Metin, 0.6));
        foreach (EtSiparisKalem k in Db.EtSiparisKalemleri.AsNoTracking().Where(x => x.SiparisId == s.Id).OrderBy(x => x.Id))
        {
            urunler.TryGetValue(k.UrunId, out Urun? urun);
            // The barcode is used when it is not empty, otherwise Kod. The quantity is ordered
            // minus returned, so 5 ordered with 2 returned prints 3. The box is left for ticking
            // by hand while packing.
            t.Satirlar.Add([k.Ad, urun is null ? "" : (urun.Barkod != "" ? urun.Barkod : urun.Kod), urun?.Raf ?? "", k.Miktar - k.IadeMiktar, "☐"]);
        }
        return Imza(b.Tablo(t).Paragraf(s.Not));
    }

    /// <summary>Tahsilat / tediye makbuzu — gider pusulasının tersi.</summary>
    public CiktiModeli Makbuz(int hareketId)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        Hareket h = Db.Hareketler.AsNoTracking().FirstOrDefault(x => x.Id == hareketId)
                    ?? throw Hata("Hareket bulunamadı.");
        if (h.Tur == HareketTuru.Virman) throw Hata("Virman (hesaplar arası aktarım) için makbuz üretilmez.");
        // Every type other than Tahsilat that gets past the transfer check is printed as a payment
        // receipt.
        bool tahsilat = h.Tur == HareketTuru.Tahsilat;
        // A missing account prints as an empty string instead of throwing.
        string hesap = Db.Hesaplar.AsNoTracking().Where(x => x.Id == h.HesapId).Select(x => x.Ad).FirstOrDefault() ?? "";
        var b = new CiktiModeli { Tur = tahsilat ? "tahsilat-makbuzu" : "tediye-makbuzu", No = h.No };
        b.Alanlar((tahsilat ? "Ödeyen" : "Ödenen", Cari(h.CariId)), ("Tarih", Tarih.Yaz(h.Tarih)),
            ("Tutar", Para2(h.TutarKurus)), ("Yazıyla", SayiYazi.Tutar(h.TutarKurus)),
            (tahsilat ? "Tahsil edilen hesap" : "Ödeme yapılan hesap", hesap),
            ("Ödeme şekli", h.Yontem), ("Açıklama", h.Aciklama));
        // A cancelled movement gets a bold notice that adds the reason when one exists, or ends
        // with a full stop.
        if (h.Iptal) b.Paragraf("İPTAL — bu hareket iptal edilmiştir" + (h.IptalNedeni != "" ? ": " + h.IptalNedeni : "."), kalin: true);
        else b.Paragraf(tahsilat
            ? "Yukarıda yazılı tutar " + Cari(h.CariId) + " tarafından tahsil edilmiştir."
            : "Yukarıda yazılı tutar " + Cari(h.CariId) + " tarafına ödenmiştir.");
        return Imza(b);
    }

    /// <summary>Fiziki sayım formu — kör sayım için miktar sütunu olmadan; belgeleme ve denetim.</summary>
    public CiktiModeli SayimFormu(int? depoId, bool korSayim)
    {
        O.Gor("stok", "stok.gor");
        // The ?? binds only to the lookup branch, so a null depoId means all warehouses, while an
        // unknown id throws.
        string depo = depoId is null ? "Tüm depolar" : Db.Depolar.AsNoTracking().Where(x => x.Id == depoId.Value).Select(x => x.Ad).FirstOrDefault()
                      ?? throw Hata("Depo bulunamadı.");
        List<StokSatir> satirlar = new StokServisi(Db, O).StokListesi(depoId, false).OrderBy(x => x.Depo).ThenBy(x => x.Urun.Kod).ThenBy(x => x.Urun.Ad).ToList();
        // The number comes from the current time down to the minute, in the form
        // SAY-yyyyMMdd-HHmm.
        var b = new CiktiModeli { Tur = "sayim-formu", No = $"SAY-{Simdi:yyyyMMdd-HHmm}" };
        b.Alanlar(("Depo", depo), ("Sayım tarihi", Tarih.Yaz(DateOnly.FromDateTime(Simdi))), ("Sayım türü", korSayim ? "Kör sayım (sistem miktarı gösterilmez)" : "Sistem miktarıyla"),
            ("Kalem sayısı", satirlar.Count.ToString()));
        // Columns are added on the same conditions, and in the same order, as the row cells below.
        // A change to one list must be mirrored in the other, or cells land under the wrong
        // headings.
        var sutunlar = new List<Sutun> { new("Kod", SutunTuru.Metin, 0.8), new("Ürün", SutunTuru.Metin, 2.4) };
        if (depoId is null) sutunlar.Add(new("Depo", SutunTuru.Metin));
        sutunlar.Add(new("Birim", SutunTuru.Metin, 0.6));
        if (!korSayim) sutunlar.Add(new("Sistem", SutunTuru.Miktar));
        sutunlar.Add(new("Sayılan", SutunTuru.Metin, 0.9));
        sutunlar.Add(new("Fark", SutunTuru.Metin, 0.8));
        sutunlar.Add(new("Not", SutunTuru.Metin, 1.2));
        RaporTablo t = Tablo("Sayım listesi", sutunlar.ToArray());
        foreach (StokSatir s2 in satirlar)
        {
            var c = new List<object?> { s2.Urun.Kod, s2.Urun.Ad };
            if (depoId is null) c.Add(s2.Depo);
            c.Add(s2.Urun.Birim);
            if (!korSayim) c.Add(s2.Miktar);
            // The counted, difference and note cells stay blank for handwriting.
            c.Add(""); c.Add(""); c.Add("");
            t.Satirlar.Add(c.ToArray());
        }
        b.Tablo(t).Paragraf("Sayılan miktarlar programa Stok hareketleri › Sayım ile ürün ürün girilir; fark, sayım düzeltmesi hareketi olarak kaydedilir.", false, true);
        return Imza(b);
    }

    /// <summary>Transfer fişi — hangi depodan hangi depoya, kimin teslim ettiği.</summary>
    public CiktiModeli TransferFisi(string fisNo)
    {
        O.Gor("stok", "stok.gor");
        // A transfer is read as the Transfer movements that share this slip number. Below,
        // negative quantities are treated as the source side and positive ones as the destination
        // side. Rows with zero quantity fall into neither list.
        List<StokHareket> h = Db.StokHareketleri.AsNoTracking().Where(x => x.FisNo == fisNo && x.Tur == StokHareketTuru.Transfer).OrderBy(x => x.Id).ToList();
        if (h.Count == 0) throw Hata("Transfer fişi bulunamadı.");
        var depolar = Db.Depolar.AsNoTracking().ToDictionary(x => x.Id, x => x.Ad);
        // Depo adları, tekrarsız ve virgülle.
        string omh(IEnumerable<int> idler) => string.Join(", ", idler.Distinct().Select(i => depolar.GetValueOrDefault(i, "?")));
        var urunler = Db.Urunler.AsNoTracking().Where(u => h.Select(x => x.UrunId).Contains(u.Id)).ToDictionary(u => u.Id);
        List<StokHareket> cikislar = h.Where(x => x.Miktar < 0).ToList();
        List<StokHareket> girisler = h.Where(x => x.Miktar > 0).ToList();
        var b = new CiktiModeli { Tur = "transfer-fisi", No = fisNo };
        // The date comes from the movement with the lowest Id. Deliverer and receiver are the
        // first non-empty values. The slip is marked reversed if any movement has a reverse
        // record.
        b.Alanlar(("Tarih", Tarih.Yaz(h[0].Zaman)), ("Çıkış deposu", omh(cikislar.Select(x => x.DepoId))),
            ("Giriş deposu", omh(girisler.Select(x => x.DepoId))), ("Teslim eden", h.Select(x => x.TeslimEden).FirstOrDefault(x => x != "") ?? ""),
            ("Teslim alan", h.Select(x => x.TeslimAlan).FirstOrDefault(x => x != "") ?? ""), ("Durum", h.Any(x => x.TersKayitId is not null) ? "Geri alındı (ters kayıt var)" : ""));
        RaporTablo t = Tablo("Transfer edilen ürünler", new Sutun("Kod", SutunTuru.Metin, 0.8), new Sutun("Ürün", SutunTuru.Metin, 2.6),
            new Sutun("Miktar", SutunTuru.Miktar), new Sutun("Birim", SutunTuru.Metin, 0.6));
        // Only incoming lines are listed, falling back to outgoing lines when there are none, so
        // each item appears once. Math.Abs turns -3 into 3.
        foreach (StokHareket s2 in (girisler.Count > 0 ? girisler : cikislar))
        {
            urunler.TryGetValue(s2.UrunId, out Urun? u);
            t.Satirlar.Add([u?.Kod ?? "", u?.Ad ?? "", Math.Abs(s2.Miktar), u?.Birim ?? ""]);
        }
        // The first non-empty description among the movements becomes the closing paragraph.
        return Imza(b.Tablo(t).Paragraf(h.Select(x => x.Aciklama).FirstOrDefault(x => x != "") ?? ""));
    }
}
