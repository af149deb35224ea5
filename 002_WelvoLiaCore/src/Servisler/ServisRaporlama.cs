using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>Servis yönetimi için rapor satırı — müşteri, cihaz, teknisyen, gün açık.</summary>
public sealed record ServisSatir(
    ServisKaydi Kayit, string Musteri, string Nesne, string Teknisyen, long Tutar, int GunAcik);

/// <summary>Teknisyen başına servis özeti: teslim, açık, ortalama süre, ciro, tekrarlayan arıza.</summary>
public sealed record TeknisyenOzet(
    string Teknisyen, int Teslim, int Acik, decimal OrtalamaGun, long Ciro, int TekrarAriza);

/// <summary>Bakım sözleşmesi yaklaşan ziyaret — cihaz/teçhizat ve müşteri bağlamıyla.</summary>
public sealed record BakimZiyareti(
    BakimSozlesmesi Sozlesme, string Musteri, string Cihaz, DateOnly Planlanan, int KalanGun);

/// <summary>Yaklaşan bakım hatırlatması — araç, müşteri ve bakım durumu.</summary>
public sealed record BakimHatirlatma(
    MusteriArac Arac, string Musteri,
    DateOnly SonServis, int? SonKm,
    DateOnly SonrakiTarih, int? SonrakiKm,
    int KalanGun);
