/*
 * Builds printable CiktiModeli documents: a maintenance contract with its planned visits, a site
 * work schedule with Gantt week ranges, and a packing list from a sales document. Each method
 * first runs a view check for its module through O.Gor. It then reads the record without change
 * tracking and throws Hata when the record is missing. Next it fills header fields with Alanlar
 * and adds a table built with Tablo. It returns the model through Imza. Empty cells, "☐" marks and
 * "……" placeholders are left for filling in by hand on paper.
 */
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Cikti;

/// <summary>
/// Sektöre özel belge ve çıktılar.
/// </summary>
public sealed partial class SektorBelgeleri : ServisTemeli
{
    /// <summary>
    /// Bakım sözleşmesi — süre, periyot ve planlanan ziyaretler. Ziyaret satırlarında
    /// yapıldı, teknisyen ve müşteri imzası elle doldurulur.
    /// </summary>
    public CiktiModeli BakimSozlesmesiBelgesi(int id)
    {
        O.Gor("servis", "servis.gor");
        // AsNoTracking fits here because the record is only read for printing. A missing id stops
        // the method with an error.
        var s = Db.BakimSozlesmeleri.AsNoTracking().FirstOrDefault(x => x.Id == id)
            ?? throw Hata("Sözleşme bulunamadı.");
        // The device may be absent. The fields below then print empty strings instead of failing.
        var cihaz = Db.MusteriCihazlari.AsNoTracking().FirstOrDefault(x => x.Id == s.CihazId);

        var m = new CiktiModeli { Tur = "bakim-sozlesmesi", No = s.No };
        // Trim removes the stray spaces left when Tur or Model is empty. The fee prints only when
        // it is above zero; otherwise the field stays blank.
        m.Alanlar(("Müşteri", Cari(s.CariId)),
            ("Cihaz", cihaz == null ? "" : $"{cihaz.Tur} {cihaz.Marka} {cihaz.Model}".Trim()),
            ("Seri no", cihaz?.SeriNo ?? ""),
            ("Süre", Tarih.Yaz(s.Baslangic) + " – " + Tarih.Yaz(s.Bitis)),
            ("Bakım periyodu", $"{s.PeriyotAy} ayda bir"),
            ("Bedel (KDV hariç)", s.BedelKurus > 0 ? Para2(s.BedelKurus) : ""),
            ("Durum", s.Aktif ? "Aktif" : "Pasif"));
        m.Bolum("Bakım kapsamı").Paragraf(s.Kapsam);
        var t = Tablo("Planlanan ziyaretler",
            new Sutun("Sıra", SutunTuru.Sayi, 0.5),
            new Sutun("Tarih", SutunTuru.Metin, 1),
            new Sutun("Yapıldı", SutunTuru.Metin, 0.7),
            new Sutun("Teknisyen", SutunTuru.Metin, 1.4),
            new Sutun("Müşteri imzası", SutunTuru.Metin, 1.4));
        int sira = 0;
        // Each row starts at Baslangic and steps PeriyotAy months while the date stays on or
        // before Bitis. For example, starting on the 15th of month 1 and ending at the end of
        // month 12 with a period of 3 gives 4 rows: months 1, 4, 7 and 10. The 60-row cap stops an
        // endless loop when PeriyotAy is 0, because AddMonths(0) never moves the date. If
        // Baslangic is after Bitis, the table has no rows.
        for (var d = s.Baslangic; d <= s.Bitis && sira < 60; d = d.AddMonths(s.PeriyotAy))
            t.Satirlar.Add(new object[] { ++sira, Tarih.Yaz(d), "☐", "", "" });
        return Imza(m.Tablo(t).Paragraf(s.Not));
    }

    /// <summary>
    /// İş programı — şantiyenin iş kalemleri ve Gantt. Poz ve birim fiyat yok,
    /// haftalara yayılma ve ilerleme var.
    /// </summary>
    public CiktiModeli IsProgramiBelgesi(int santiyeId)
    {
        O.Gor("santiye", "santiye.gor");
        var s = Db.Santiyeler.AsNoTracking().FirstOrDefault(x => x.Id == santiyeId)
            ?? throw Hata("Şantiye bulunamadı.");
        // The Gantt list is computed from the same Kalemler list, using today's date from Simdi.
        // The loop below reads gantt[i] for Kalemler[i], so it needs one Gantt entry per item in
        // the same order.
        var ozet = new SantiyeOperasyonServisi(Db, O).IsProgrami(santiyeId);
        var gantt = SantiyeOperasyonServisi.Gantt(ozet.Kalemler, DateOnly.FromDateTime(Simdi));

        var m = new CiktiModeli { Tur = "is-programi", No = "IP-" + s.Kod };
        // The duration is empty when there are no items. Otherwise it shows the earliest planned
        // start and the latest planned end. The (int?) cast makes Max return null on an empty list
        // instead of throwing, and GetValueOrDefault then gives 0 weeks.
        m.Alanlar(("Şantiye", s.Kod + " " + s.Ad),
            ("Süre", ozet.Kalemler.Count == 0 ? ""
                : $"{Tarih.Yaz(ozet.Kalemler.Min(x => x.PlanBaslangic))} – {Tarih.Yaz(ozet.Kalemler.Max(x => x.PlanBitis))} ({gantt.Max(x => (int?)x.BitHafta).GetValueOrDefault()} hafta)"),
            ("Genel ilerleme", $"%{ozet.GenelIlerleme}"),
            ("Bugüne göre plan", $"%{ozet.PlanlananIlerleme}"),
            ("Geciken kalem", ozet.Geciken.Count.ToString()));
        var t = Tablo("İş programı",
            new Sutun("İş kalemi", SutunTuru.Metin, 2.4),
            new Sutun("Başlangıç", SutunTuru.Metin, 1),
            new Sutun("Bitiş", SutunTuru.Metin, 1),
            new Sutun("Hafta", SutunTuru.Metin, 0.7),
            new Sutun("Gün", SutunTuru.Sayi, 0.5),
            new Sutun("İlerleme %", SutunTuru.Miktar, 0.7),
            new Sutun("Durum", SutunTuru.Metin, 0.8),
            new Sutun("Sorumlu", SutunTuru.Metin, 1));
        for (int i = 0; i < ozet.Kalemler.Count; i++)
        {
            var k = ozet.Kalemler[i];
            var g = gantt[i];
            t.Satirlar.Add(new object[]
            {
                k.Ad,
                Tarih.Yaz(k.PlanBaslangic),
                Tarih.Yaz(k.PlanBitis),
                g.BasHafta == g.BitHafta ? $"H{g.BasHafta}" : $"H{g.BasHafta}–H{g.BitHafta}",
                g.SureGun,
                k.Ilerleme,
                k.Ilerleme >= 100 ? "Bitti" : g.Gecikti ? "Gecikti" : "",
                k.Sorumlu
            });
        }
        return Imza(m.Tablo(t).Paragraf(
            "Hafta numarası iş programının ilk gününden sayılır. İlerleme = kalem ağırlıklarına göre ortalama.", false, true));
    }

    /// <summary>
    /// Çeki listesi — satış belgesinin kalemleri; koli no ve brüt ağırlık elle doldurulur.
    /// </summary>
    public CiktiModeli CekiListesi(int belgeId)
    {
        O.Gor("muhasebe", "muhasebe.gor");
        var b = Db.Belgeler.AsNoTracking().FirstOrDefault(x => x.Id == belgeId)
            ?? throw Hata("Belge bulunamadı.");
        if (b.Tur != BelgeTuru.Satis) throw Hata("Çeki listesi yalnız satış belgesinden hazırlanır.");
        var kalemler = Db.BelgeKalemleri.AsNoTracking().Where(x => x.BelgeId == b.Id).OrderBy(x => x.Sira).ToList();
        // Distinct product ids are collected so that the codes come from one query. Lines without
        // a product, or whose product is not found, print an empty code.
        var urunIds = kalemler.Where(x => x.UrunId.HasValue).Select(x => x.UrunId!.Value).ToHashSet();
        var kod = Db.Urunler.AsNoTracking().Where(u => urunIds.Contains(u.Id)).ToDictionary(u => u.Id, u => u.Kod);

        var m = new CiktiModeli { Tur = "ceki-listesi", No = b.No };
        // The document's own BelgeNo is added in parentheses only when it is not empty.
        m.Alanlar(("Alıcı", Cari(b.CariId)), ("Belge", b.No + (b.BelgeNo != "" ? " (" + b.BelgeNo + ")" : "")),
            ("Tarih", Tarih.Yaz(b.Tarih)), ("Toplam koli", "……"), ("Toplam brüt ağırlık (kg)", "……"));
        var t = Tablo("Çeki listesi",
            new Sutun("Sıra", SutunTuru.Sayi, 0.4), new Sutun("Kod", SutunTuru.Metin, 0.8),
            new Sutun("Ürün", SutunTuru.Metin, 2.6), new Sutun("Miktar", SutunTuru.Miktar, 0.8, true),
            new Sutun("Birim", SutunTuru.Metin, 0.5), new Sutun("Koli no", SutunTuru.Metin, 0.7),
            new Sutun("Brüt kg", SutunTuru.Metin, 0.7));
        int sira = 0;
        foreach (var k in kalemler)
            t.Satirlar.Add(new object[] { ++sira, k.UrunId.HasValue ? kod.GetValueOrDefault(k.UrunId.Value, "") : "",
                k.Aciklama, k.Miktar, k.Birim, "", "" });
        return Imza(m.Tablo(t));
    }
}
