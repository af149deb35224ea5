namespace WelvoLia.Core.Veri;

public enum HesapTuru { Kasa, Banka, KrediKarti, SanalPos, Diger }
public enum KategoriTuru { Gelir, Gider }
public enum HareketTuru { Tahsilat, Odeme, Virman }
public enum ProjeDurumu { Teklif, Aktif, Beklemede, Tamamlandi, Iptal }
public enum ProjeUcretTuru { Saatlik, Sabit }

// ---- Personel Ödeme Faaliyetleri ----
/// <summary>Personel finansman hareket türü — yardım/ödeme/avans/kesinti.</summary>
public enum PfTur
{
    /// <summary>
    /// Values here are explicit, and declaration order does not set them. HakEdis = 0 is
    /// default(PfTur), even though Yardim is written first. Payments use 0–4 and advances 10–15,
    /// leaving 5–9 free. Any new member needs an explicit value that no other member uses.
    /// </summary>
    Yardim = 1,        // Personel yardımı
    // Ödeme türleri
    HakEdis = 0,       // Personel hak edişi
    MaasAvansi = 2,     // Personel maaş avansı
    MaasOdemesi = 3,    // Personel maaş ödemesi
    Kesinti = 4,       // Personel kesintisi
    // Masraf Avans
    MasrafAvansi = 10, // Personele masraf avansı
    HarcirahAvansi = 11, // Harcırah avansı
    DigerAvans = 12,   // Diğer avans türleri
    AvansIadesi = 13,  // Avans iadesi
    AvansMahsup = 14,   // Bakiye avansın mahsubu
    MasrafOdemesi = 15, // Personel masraf ödemesi
}
