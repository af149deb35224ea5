using Microsoft.EntityFrameworkCore;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

public sealed record VardiyaGun(DateOnly Tarih, int PersonelId, string Personel, string Vardiya, string Saat, bool IzinCakisiyor);

public sealed record GecmisSatir(DateOnly Tarih, string Tur, string Metin);

/// <summary>
/// Çalışanın kendi ekranı için: izinler, talepler, sertifikalar,
/// yetkinlikler, vardiyalar, eğitimler ve okunmamış duyuru sayısı.
/// </summary>
public sealed record BenimKartim(
    Personel Personel,
    List<PersonelIzin> Izinler,
    List<IzinTalebi> Talepler,
    List<Sertifika> Sertifikalar,
    List<(string Kod, int Yil)> Yetkinlikler,
    List<VardiyaGun> Vardiyalar,
    List<(string Baslik, DateOnly Son, bool Geciken)> Egitimler,
    int OkunmamisDuyuru);
