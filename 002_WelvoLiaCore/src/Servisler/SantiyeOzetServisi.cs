using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Şantiyede "nereye para akıyor" — maliyet ve kâr özeti.</summary>
public sealed record SantiyeMaliyetKalemi(string Kategori, long TutarKurus);

/// <summary>Bir malzemenin şantiyede nereye gittiğinin tablosu.</summary>
public sealed record SantiyeMalzeme(
    string Urun,
    string Birim,
    decimal Gonderilen,      // şantiyeye gönderilen
    decimal Tuketilen,       // tüketim fişlerinde düşülen
    decimal IadeEdilen,      // geri getirilen
    decimal Fire,
    decimal Sahada,          // Gönderilen − Tüketilen − İade − Fire
    long TuketimMaliyeti);

/// <summary>Müşteri sözleşmesi, yapılan iş, tahsilat, ödenen gider, malzeme ve personel maliyeti.</summary>
public sealed record SantiyeOzet(
    Veri.Santiye Santiye,
    string Musteri,
    long SozlesmeKdvHaric,
    long SozlesmeKdvDahil,
    long Faturalanan,
    long TahsilEdilen,
    long KalanTahsilat,
    List<SantiyeMaliyetKalemi> Maliyetler,
    long ToplamMaliyet,
    long TahminiKar,
    long GerceklesenKar,
    long OdenenGider,
    long NakitDurum,
    bool MaliyetGorunur,
    int CalisanPersonel,
    int ToplamIscilikDk,
    List<SantiyeMalzeme> Malzemeler,
    List<Servisler.ZimmetSatir> Makineler,
    List<string> SonHareketler,
    List<string> Bekleyenler);
