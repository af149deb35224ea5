using System;
using System.Collections.Generic;

namespace WelvoLia.Core.Servisler;

/// <summary>Bir araç (fonksiyon) tanımı.</summary>
public sealed record AracTanim(
    string Ad,
    string Aciklama,
    AracRisk Risk,
    string Modul, string Yetki,
    bool Onayli = false);

/// <summary>Yanıtla birlikte masaüstüne / Raporlar ekranına taşınacak görev — "işletme asistanı" davranışı.</summary>
public sealed record MasaustuIslem(string Kod, string Aciklama);

/// <summary>
/// Optional fields default to null, false or empty string, so a reply built with only Metin is
/// plain text with no screen, confirmation or desktop tasks.
/// </summary>
public sealed record AsistanYanit(
    string Metin,
    string? Ekran = null,
    int? KayitId = null,
    bool OnayBekliyor = false,
    IReadOnlyList<string>? Secenekler = null,
    string Kaynak = "",
    bool Anlasilmadi = false,
    IReadOnlyList<MasaustuIslem>? Masaustu = null,
    string Arac = "",
    string? OnayKimligi = null);

/// <summary>Konuşma belleği (son tarih aralığı, personel, ürün/sınıf ve altın benzeri varlıklar).
/// "Ya şimdiki personeller ..." gibi takip soruları için.</summary>
public sealed class AsistanBaglam
{
    public DateOnly? Bas, Bit;
    public int? PersonelId;
    public int? UrunId;
    public int? SantiyeId;
    public string Konu = "";           // kullanıcının serbest metin son ölçütü (varlık adı vb.)
    internal BekleyenIslem? Bekleyen;  // onay bekleyen tek eylem; yeni kurulursa eskisi iptal
    internal PuantajTaslak? Puantaj;    // onay bekleyen puantaj tasarısı
    /// <summary>Çok sonuçlu sorgularda kullanıcının henüz seçmediği varlıklar; seçilince bekleyen araç kaldığı yerden sürer.</summary>
    internal (string Tip, List<(int Id, string Ad)> Adaylar, string SoruAnaht)? Secim;
}

/// <summary>Güvenli Okuma dışındaki bir eylemin, ekrandan onaydan önceki hâli: ne yapacak (Ozet),
/// onaylanınca nasıl uygulanacak (Uygula) ve — verilmişse — onay ekranında alan alan düzenlemeye nasıl
/// dönüşecek (bkz. AsistanServisi.Duzelt). Süresi dolan ya da başka bir eylem kurulunca iptal olur.</summary>
internal sealed record BekleyenIslem(string Arac, string Ozet, Func<string> Uygula, Func<long, AsistanYanit>? Duzelt = null)
{
    /// <summary>
    /// Takes the first 10 hex characters of a 32-character GUID (format "N" has no hyphens), so
    /// each pending action gets a short id; it is fresh per instance, not derived from the record's
    /// values.
    /// </summary>
    public string Kimlik { get; } = Guid.NewGuid().ToString("N")[..10];  // sohbet günlüğü "bekleyen" kaydı için
    /// <summary>
    /// Set after construction because the record's positional parameters don't include it; nothing
    /// here sets it, so it stays DateTime.MinValue until assigned.
    /// </summary>
    public DateTime Bitis { get; set; }
}
