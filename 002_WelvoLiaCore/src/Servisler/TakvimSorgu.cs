using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Takvim tablosu için birim satırı + giriş-çıkış yerleri.</summary>
public sealed record TakvimSatir(KonaklamaBirim Birim, List<TakvimRez> Rezervasyonlar);

/// <summary>Bir rezervasyonun görüntü hali.</summary>
public sealed record TakvimRez(int Id, string No, string Misafir, DateOnly Giris, DateOnly Cikis,
    RezervasyonDurumu Durum, long Bakiye);
