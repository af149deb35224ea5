/*
 * Extension helpers that let tests open accounts, documents and payments through the same
 * MuhasebeServisi calls the screens use. Each call builds a new service over the shared Db and
 * context, so the helpers keep no state. Belge sets a due date only when vade is given, as a day
 * offset like tarih. Hareket posts every kind through OdemeTahsilatKaydet, transfers included,
 * with hedefId as the transfer target.
 */
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;

namespace WelvoLia.Tests.MuhasebeFinans;

/// <summary>Muhasebe kayıtlarını ekranların çağırdığı servislerle açar; tarihler bugüne göre gün farkıdır.</summary>
internal static class MuhasebeFinansYardim
{
    /// <summary>
    /// A fresh service per call over the test's database and context.
    /// </summary>
    public static MuhasebeServisi M(this Ortam o) => new(o.Db, o.O);
    /// <summary>
    /// Offset in days from the test clock's today, with negative values in the past.
    /// </summary>
    public static DateOnly Gun(this Ortam o, int fark = 0) => o.O.Saat.Bugun.AddDays(fark);

    /// <summary>
    /// Opening balance in kuruş, and the IBAN is passed on as given.
    /// </summary>
    public static Hesap Banka(this Ortam o, long acilis = 0, string ad = "Ziraat TL", string iban = "")
        => o.M().HesapKaydet(new Hesap { Ad = ad, Tur = HesapTuru.Banka, AcilisKurus = acilis, Iban = iban });

    /// <summary>
    /// Price in kuruş and VAT as a whole percent.
    /// </summary>
    public static BelgeKalem Kalem(long fiyat, decimal miktar = 1, int kdv = 20, long indirim = 0, int? urunId = null)
        => new() { Aciklama = "Kalem", Miktar = miktar, BirimFiyatKurus = fiyat, KdvOran = kdv, IndirimKurus = indirim, UrunId = urunId };

    /// <summary>Tek kalemli belge (varsayılan: 2 × 100 TL, %20 KDV → 240 TL).</summary>
    public static Belge Belge(this Ortam o, BelgeTuru tur, int? cariId, long fiyat = 10_000, decimal miktar = 2,
        int tarih = 0, int? vade = null, bool taslak = false, int kdv = 20, int? kategoriId = null)
        => o.M().BelgeKaydet(new Belge
        {
            Tur = tur, CariId = cariId, Tarih = o.Gun(tarih), Vade = vade is { } v ? o.Gun(v) : null, KategoriId = kategoriId,
            Kalemler = [Kalem(fiyat, miktar, kdv)],
        }, taslak);

    /// <summary>Tahsilat / ödeme ekranındaki gibi (belgeye ya da cariye bağlı).</summary>
    public static Hareket Hareket(this Ortam o, HareketTuru tur, int hesapId, long tutar, int? belgeId = null, int? cariId = null, int tarih = 0, int? hedefId = null)
        => o.M().OdemeTahsilatKaydet(new Hareket
        {
            Tur = tur, HesapId = hesapId, TutarKurus = tutar, BelgeId = belgeId, CariId = cariId, Tarih = o.Gun(tarih), HedefHesapId = hedefId,
        });
}
