/*
 * Builds a contractor's own estimate as an Ihale record and fills it with lines picked from the
 * poz library. YeniKesif creates an empty estimate through IhaleServisi. PozlariEkle adds (PozId,
 * Miktar) pairs inside one Db.Islem block. A poz already on the estimate has its quantity summed
 * into the existing line instead of getting a new line. Unit prices go into YaklasikMaliyet only
 * when the session holds "ihale.fiyat". KalemSil refuses to delete lines that came from an idare
 * file or have hakediş entries, and otherwise removes the line's dependent price rows.
 */
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Servisler;
using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>
/// Poz kütüphanesinden keşif kurma. Müteahhit kod ezberlemiyor, listede pozu buluyor ve miktarı giriyor.
/// Birim fiyatlar yalnız fiyat izni olan kullanıcı için yaklaşık maliyete yazılır.
/// </summary>
public sealed class KesifServisi(FirmaDb db, Oturum o) : ServisTemeli(db, o)
{
    /// <summary>Boş keşif — müteahhidin kendi keşfi bu (pozdan, dosyadan, sonradan).</summary>
    public Ihale YeniKesif(string ad, string idare = "", string aciklama = "")
    {
        if (string.IsNullOrWhiteSpace(ad)) throw Hata("Keşfin adını yazın.");
        return new IhaleServisi(Db, O).Kaydet(new Ihale
        {
            Ad = ad,
            Idare = idare,
            Aciklama = string.IsNullOrWhiteSpace(aciklama) ? "Poz kütüphanesinden oluşturulan keşif." : aciklama
        });
    }

    /// <param name="kalemler">(PozId, Miktar)</param>
    public int PozlariEkle(int ihaleId, IReadOnlyCollection<(int PozId, decimal Miktar)> kalemler)
    {
        O.Yaz("ihale", "ihale.yaz");
        var ihale = Bul<Ihale>(ihaleId, "Keşif");
        if (kalemler.Count == 0) throw Hata("Eklenecek poz seçin.");
        // Zero is accepted and produces a line with Iptal status, not an error.
        if (kalemler.Any(x => x.Miktar < 0)) throw Hata("Miktar negatif olamaz.");
        var fiyatYaz = O.Var("ihale.fiyat");

        return Db.Islem(() =>
        {
            // Numbering continues after the highest existing Sira, or starts at 0 when there are
            // none. For example, if the highest is 4, two new lines get 5 and 6.
            var sira = Db.IhaleKalemleri.Where(k => k.IhaleId == ihaleId).Max(k => (int?)k.Sira) ?? 0;
            var eklenen = 0;
            foreach (var (pozId, miktar) in kalemler)
            {
                var poz = Bul<Poz>(pozId, "Poz");
                var kaynak = Bul<PozKaynak>(poz.KaynakId, "Kaynak");
                // aynı poz iki kez eklenirse miktar toplanır
                var mevcut = Db.IhaleKalemleri.FirstOrDefault(x => x.IhaleId == ihaleId && x.ReferansPozId == poz.Id);
                if (mevcut is not null)
                {
                    mevcut.Miktar += miktar;
                    // If the summed quantity is zero, the line is set to Iptal. A merged line gets
                    // no new YaklasikMaliyet row.
                    mevcut.Durum = mevcut.Miktar > 0 ? KalemDurumu.Tamam : KalemDurumu.Iptal;
                    eklenen++;
                    continue;
                }
                // Status is Iptal when the quantity is 0 or less, Belirsiz when the poz has an
                // empty unit, and Tamam otherwise.
                var k = Db.IhaleKalemleri.Add(new IhaleKalem
                {
                    IhaleId = ihaleId, Sira = ++sira, SiraNo = sira.ToString(),
                    PozNo = poz.PozNo, Aciklama = poz.Tanim, Birim = poz.Birim, Miktar = miktar,
                    ReferansKurus = poz.BirimFiyatKurus, ReferansPozId = poz.Id,
                    Kategori = kaynak.Kurum,
                    Durum = miktar <= 0 ? KalemDurumu.Iptal : poz.Birim == "" ? KalemDurumu.Belirsiz : KalemDurumu.Tamam,
                    Not = $"{kaynak.Kurum} {kaynak.Yil}{(kaynak.Donem != "" ? " " + kaynak.Donem : "")}"
                }).Entity;
                // Saving here assigns k.Id for the YaklasikMaliyet row. It also lets a repeat of
                // the same poz later in this call find the new line and merge into it.
                Db.SaveChanges();
                if (fiyatYaz)
                    Db.YaklasikMaliyetler.Add(new YaklasikMaliyet
                    {
                        IhaleId = ihaleId, KalemId = k.Id, BirimFiyatKurus = poz.BirimFiyatKurus, PozId = poz.Id,
                        Kaynak = $"{kaynak.Kurum} {kaynak.Yil}{(kaynak.Donem != "" ? " " + kaynak.Donem : "")} / {poz.PozNo}"
                    });
                eklenen++;
            }
            // The wizard step is only raised, never lowered.
            if (ihale.SihirbazAdim < 3) ihale.SihirbazAdim = 3; // poz seçildi — keşif artık var
            Db.Kaydet("kesif.poz_ekle", nameof(Ihale), ihaleId.ToString(), $"{ihale.No}: {eklenen} kalem");
            return eklenen;
        });
    }

    public void KalemSil(int kalemId)
    {
        O.Yaz("ihale", "ihale.yaz");
        var k = Bul<IhaleKalem>(kalemId, "Kalem");
        if (k.DosyaId is not null) throw Hata("İdarenin dosyasından gelen kalem silinemez.");
        if (Db.HakedisMiktarlari.Any(x => x.KalemId == kalemId)) throw Hata("Bu kaleme hakediş girilmiş; silinemez.");
        Db.Islem(() =>
        {
            Db.YaklasikMaliyetler.RemoveRange(Db.YaklasikMaliyetler.Where(x => x.KalemId == kalemId));
            Db.SenaryoFiyatlari.RemoveRange(Db.SenaryoFiyatlari.Where(x => x.KalemId == kalemId));
            // Measurement rows are detached rather than deleted, so they outlive the line.
            Db.MetrajSatirlari.Where(x => x.KalemId == kalemId).ToList().ForEach(m => m.KalemId = null);
            Db.IhaleKalemleri.Remove(k);
        });
    }
}
