using WelvoLia.Core.Veri;

namespace WelvoLia.Core.IhaleSistemi;

/// <summary>Bir hakedişin tüm hesaplanmış değerleri.</summary>
public sealed record HakedisHesabi(
    Hakedis Hakedis,
    Sozlesme Sozlesme,
    List<HakedisKalemSatir> Satirlar,
    long OncekiToplam,          // önceki hakedişlerde kümülatif yapılan (kuruş)
    long BuDonemTutar,           // bu hakedişin toplamı
    long KumulatifTutar,         // bu hakediş kümülatif
    long FiyatFarki,
    long AvansMahsup,
    long TeminatKesinti,
    long DigerKesinti,
    long KdvMatrah,
    long Kdv,
    long Odenecek,
    List<string> Aciklamalar);
