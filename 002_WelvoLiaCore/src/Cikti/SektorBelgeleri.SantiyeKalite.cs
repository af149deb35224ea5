/*
 * Builds four printable output models: a subcontractor progress summary, an occupational safety
 * record, a blank quality check form for a workshop order, and a list of occupied rooms for one
 * night. Every method first calls O.Gor with a module and permission pair, and reads data with
 * AsNoTracking. The three single-record methods throw through Hata when the id is not found. Each
 * one fills a CiktiModeli with header fields, sections and tables, and passes it through Imza
 * before returning it. Money figures appear only in the subcontractor summary, and only when O.Var
 * grants "santiye.maliyet".
 */
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

#nullable enable

namespace WelvoLia.Core.Cikti;

/// <summary>
/// Sektör belgeleri: taşeron hakediş özeti, İSG tutanağı, kalite kontrol
/// formu ve rezervasyonlu dolu oda listesi.
/// </summary>
public sealed partial class SektorBelgeleri : ServisTemeli
{
    /// <summary>Taşeron hakediş özeti: sözleşme tutarı, fiilî iş, ödeme, kalan.</summary>
    public CiktiModeli TaseronOzeti(int sozlesmeId)
    {
        O.Gor("santiye", "santiye.gor");
        var ts = Db.TaseronSozlesmeleri.AsNoTracking().FirstOrDefault(x => x.Id == sozlesmeId)
            ?? throw Hata("Taşeron sözleşmesi bulunamadı.");
        // The site label is the code and the name joined by a space. It falls back to an empty
        // string when no site row matches.
        var sNo = Db.Santiyeler.AsNoTracking().Where(x => x.Id == ts.SantiyeId)
            .Select(x => x.Kod + " " + x.Ad).FirstOrDefault() ?? "";
        // This flag gates the whole money block below. Without it the summary shows only parties,
        // dates, status, scope and the note.
        bool maliyet = O.Var("santiye.maliyet");

        var m = new CiktiModeli { Tur = "taseron-ozet", No = $"TS-{ts.Id}" };
        m.Alanlar([
            ("Taşeron", Cari(ts.CariId)),
            ("Şantiye", sNo),
            ("Başlangıç", Tarih.Yaz(ts.Baslangic)),
            ("Bitiş", Tarih.Yaz(ts.Bitis)),
            ("Durum", ts.Durum switch { TaseronDurumu.Tamamlandi => "Tamamlandı", TaseronDurumu.Fesih => "Feshedildi", _ => "Devam ediyor" })
        ]);
        m.Bolum("İşin kapsamı").Paragraf(ts.Kapsam, false, false);

        if (maliyet)
        {
            // Invoiced and paid totals come from the site's subcontractor rows in
            // SantiyeOperasyonServisi. First throws if this contract is not among that site's
            // rows.
            var row = new SantiyeOperasyonServisi(Db, O).Taseronlar(ts.SantiyeId).First(x => x.Sozlesme.Id == ts.Id);
            m.Alanlar([
                ("Sözleşme tutarı (KDV hariç)", Para2(ts.TutarKurus)),
                ("Faturalanan (matrah)", Para2(row.Faturalanan)),
                ("Ödenen", Para2(row.Odenen)),
                ("Kalan iş (sözleşme − faturalanan)", Para2(ts.TutarKurus - row.Faturalanan)),
                ("Faturalanıp ödenmeyen", Para2(Math.Max(0L, row.Faturalanan - row.Odenen)))
            ]);

            var faturalar = Tablo("Faturalar ve giderler",
                new Sutun("Tarih", SutunTuru.Metin), new Sutun("No", SutunTuru.Metin),
                new Sutun("Belge no", SutunTuru.Metin), new Sutun("Matrah", SutunTuru.Para, 1, true));
            // Lists only final (Kesin) purchase and expense documents. Filtering on both the site
            // and the current account keeps out the same subcontractor's documents from other
            // sites.
            foreach (var b in Db.Belgeler.AsNoTracking()
                .Where(b => b.SantiyeId == ts.SantiyeId && b.CariId == ts.CariId && b.Durum == BelgeDurumu.Kesin
                    && (b.Tur == BelgeTuru.Alis || b.Tur == BelgeTuru.Gider))
                .OrderBy(b => b.Tarih).ToList())
                faturalar.Satirlar.Add([Tarih.Yaz(b.Tarih), b.No, b.BelgeNo, b.MatrahKurus]);

            var odemeler = Tablo("Ödemeler",
                new Sutun("Tarih", SutunTuru.Metin), new Sutun("No", SutunTuru.Metin),
                new Sutun("Açıklama", SutunTuru.Metin, 2), new Sutun("Tutar", SutunTuru.Para, 1, true));
            // Cancelled movements are skipped. Like the invoices, payments must match both the
            // site and the current account.
            foreach (var h in Db.Hareketler.AsNoTracking()
                .Where(h => !h.Iptal && h.Tur == HareketTuru.Odeme && h.SantiyeId == ts.SantiyeId && h.CariId == ts.CariId)
                .OrderBy(h => h.Tarih).ToList())
                odemeler.Satirlar.Add([Tarih.Yaz(h.Tarih), h.No, h.Aciklama, h.TutarKurus]);

            // An empty table is left out rather than printed with headers only.
            if (faturalar.Satirlar.Count > 0) m.Tablo(faturalar);
            if (odemeler.Satirlar.Count > 0) m.Tablo(odemeler);
        }
        // The contract note is the last paragraph. When costs are visible it comes after the
        // tables.
        return Imza(m.Paragraf(ts.Not, false, false));
    }

    /// <summary>İSG tutanağı: olay/tespit, alınan önlem, kapanış.</summary>
    public CiktiModeli IsgTutanagi(int kayitId)
    {
        O.Gor("santiye", "santiye.gor");
        var k = Db.IsgKayitlari.AsNoTracking().FirstOrDefault(x => x.Id == kayitId)
            ?? throw Hata("İSG kaydı bulunamadı.");
        var sNo = Db.Santiyeler.AsNoTracking().Where(x => x.Id == k.SantiyeId)
            .Select(x => x.Kod + " " + x.Ad).FirstOrDefault() ?? "";
        var m = new CiktiModeli { Tur = "isg-tutanak", No = $"ISG-{k.Id}" };
        m.Alanlar([
            ("Tür", SantiyeOperasyonServisi.IsgAd(k.Tur)),
            ("Şantiye", sNo),
            ("Tarih", Tarih.Yaz(k.Tarih)),
            ("Sorumlu", k.Sorumlu),
            ("Kaydeden", k.Kaydeden),
            ("Durum", k.Kapandi ? $"Kapandı{(k.KapanisTarihi is { } c ? $" ({Tarih.Yaz(c)})" : "")}" : "Açık")
        ]);
        m.Bolum("Olay / tespit").Paragraf(k.Aciklama, false, false);
        // The measures section is added only when its text is not empty.
        if (k.Onlem != "")
            m.Bolum("Alınan / alınacak önlem").Paragraf(k.Onlem, false, false);
        return Imza(m);
    }

    /// <summary>Atölye iş emri kalite kontrol formu: ölçü/kalite kutucukları boş bırakılır.</summary>
    public CiktiModeli KaliteKontrolFormu(int isEmriId)
    {
        O.Gor("atolye", "atolye.gor");
        var ie = Db.IsEmirleri.AsNoTracking().FirstOrDefault(x => x.Id == isEmriId)
            ?? throw Hata("İş emri bulunamadı.");
        // The product name is used when the order is linked to a product, else an empty string.
        // The product field then falls back to the order description.
        var urun = ie.UrunId is { } u ? Db.Urunler.AsNoTracking().Where(x => x.Id == u).Select(x => x.Ad).FirstOrDefault() ?? "" : "";

        var m = new CiktiModeli { Tur = "kalite-kontrol", No = ie.No };
        m.Alanlar([
            ("İş emri", ie.No),
            ("Müşteri", Cari(ie.CariId)),
            ("Ürün / iş", urun != "" ? urun : ie.Aciklama),
            ("Planlanan teslim", Tarih.Yaz(ie.HedefTeslim)),
            ("Kontrol tarihi", "……/……/…………")
        ]);

        var t = Tablo("Ölçü ve adet kontrolü",
            new Sutun("Kontrol", SutunTuru.Metin, 1.6), new Sutun("Planlanan", SutunTuru.Metin),
            new Sutun("Ölçülen", SutunTuru.Metin), new Sutun("Uygun", SutunTuru.Metin, 0.6),
            new Sutun("Uygun değil", SutunTuru.Metin, 0.8), new Sutun("Not", SutunTuru.Metin, 1.4));

        // Each row gets only its name and planned value. The measured, pass, fail and note cells
        // stay empty to be filled in by hand.
        void Satir(string ad, string planlanan) => t.Satirlar.Add([ad, planlanan, "", "", "", ""]);

        // Dimension rows appear only for dimensions that are set on the order.
        if (ie.Uzunluk is { } a) Satir("Uzunluk", Miktar.Yaz(a));
        if (ie.Genislik is { } g) Satir("Genişlik", Miktar.Yaz(g));
        if (ie.Yukseklik is { } y) Satir("Yükseklik", Miktar.Yaz(y));
        Satir("Adet", Miktar.Yaz(ie.Adet));
        // A quantity row is added unless the order is exactly 1 adet. For example, 2.5 with unit
        // "m" adds a row with the written quantity followed by "m".
        if (ie.Miktar != 1m || ie.Birim != "adet")
            Satir("Miktar", $"{Miktar.Yaz(ie.Miktar)} {ie.Birim}");
        foreach (var ad in (string[])["Görsel kontrol (çizik, leke, renk)", "Malzeme / kalite uygunluğu", "Montaj ve bağlantılar", "Ambalaj ve etiket"])
            Satir(ad, "");

        m.Tablo(t);
        m.Bolum("Sonuç").Paragraf("☐ Sevke uygun     ☐ Düzeltme gerekli     ☐ Red", false, false);
        m.Bolum("Düzeltme / açıklama").Paragraf("…………………………………………………………………………………………………………………………", false, false);
        return Imza(m);
    }

    /// <summary>Rezervasyonlu dolu oda listesi: belirli gece kim kimde.</summary>
    public CiktiModeli KonaklayanListesi(DateOnly gece)
    {
        O.Gor("konaklama", "konaklama.gor");
        // A booking covers a night when check-in is on or before it and checkout is after it.
        // Giris on the 10th with Cikis on the 12th covers the nights of the 10th and 11th but not
        // the 12th. Only confirmed or checked-in bookings count.
        var rez = Db.Rezervasyonlar.AsNoTracking()
            .Where(x => x.Giris <= gece && x.Cikis > gece
                && (x.Durum == RezervasyonDurumu.Onayli || x.Durum == RezervasyonDurumu.GirisYapildi))
            .ToList();
        // Every unit is loaded into an id-to-number map, used both for sorting and for the room
        // column.
        var birim = Db.Birimler.AsNoTracking().ToDictionary(x => x.Id, x => x.No);
        var mIds = rez.Select(x => x.MisafirId).ToHashSet();
        // Only the guests referenced by the selected bookings are fetched.
        var misafir = Db.Misafirler.AsNoTracking().Where(x => mIds.Contains(x.Id))
            .Select(x => new { x.Id, x.AdSoyad, x.Uyruk }).ToDictionary(x => x.Id);

        var m = new CiktiModeli { Tur = "konaklayan-listesi", No = $"KL-{gece:yyyyMMdd}" };
        // Only two statuses pass the filter, so the bookings not checked in are exactly the
        // waiting ones.
        int girdi = rez.Count(x => x.Durum == RezervasyonDurumu.GirisYapildi);
        m.Alanlar([
            ("Gece", Tarih.Yaz(gece)),
            ("Dolu birim", rez.Select(x => x.BirimId).Distinct().Count().ToString()),
            ("Kişi", rez.Sum(x => x.Yetiskin + x.Cocuk).ToString()),
            ("Giriş yapmış", girdi.ToString()),
            ("Giriş bekleyen", (rez.Count - girdi).ToString())
        ]);
        var t = Tablo("Konaklayanlar",
            new Sutun("Oda", SutunTuru.Metin, 0.6), new Sutun("Misafir", SutunTuru.Metin, 1.8),
            new Sutun("Uyruk", SutunTuru.Metin, 0.8), new Sutun("Giriş", SutunTuru.Metin),
            new Sutun("Çıkış", SutunTuru.Metin), new Sutun("Yetişkin", SutunTuru.Sayi, 0.6, true),
            new Sutun("Çocuk", SutunTuru.Sayi, 0.6, true), new Sutun("Durum", SutunTuru.Metin),
            new Sutun("Rezervasyon", SutunTuru.Metin));
        // Rows are sorted by the unit number as text, so "10" comes before "9". Bookings whose
        // unit is missing from the map sort as an empty string.
        foreach (var x in rez.OrderBy(x => birim.GetValueOrDefault(x.BirimId, "")))
        {
            // A missing guest gives null, and the name and nationality columns then print empty.
            var mk = misafir.GetValueOrDefault(x.MisafirId);
            t.Satirlar.Add([birim.GetValueOrDefault(x.BirimId, ""), mk?.AdSoyad ?? "", mk?.Uyruk ?? "",
                Tarih.Yaz(x.Giris), Tarih.Yaz(x.Cikis), x.Yetiskin, x.Cocuk,
                KonaklamaServisi.DurumAd(x.Durum), x.No]);
        }
        return Imza(m.Tablo(t));
    }
}
