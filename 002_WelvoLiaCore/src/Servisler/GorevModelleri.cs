using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Görev listesi filtresi.</summary>
public sealed record GorevFiltre(
    bool Bana = false, bool Olusturdugum = false, bool Geciken = false, bool KapaliDahil = false,
    string? BaglantiTur = null, int? BaglantiId = null, string? Ara = null);

/// <summary>Özet için satır (saf veri).</summary>
public sealed record GorevOzetSatir(int KullaniciId, string Kullanici, int Acik, int Geciken, int BugunBiten, int Tamamlanan30Gun);

/// <summary>Devir önizlemesi — devredilecek açık görevler ve kullanıcıya gösterilecek özet metni.</summary>
public sealed record DevirOnizleme(int TeslimEdenId, List<Gorev> AcikGorevler, string Ozet);
