/*
 * Declares immutable positional records grouping an animal with dates, amounts or counts; they
 * hold no logic.
 */
namespace WelvoLia.Core.Servisler;

using WelvoLia.Core.Veri;

public sealed record BeklenenDogum(Hayvan Hayvan, DateOnly Tohumlama, DateOnly Beklenen, int KalanGun, bool GebelikDogrulandi);
public sealed record Arinma(Hayvan Hayvan, string Ilac, DateOnly Bitis);
public sealed record YemOzet(string Bolme, string Yem, decimal Kg, long Maliyet, double OrtBas, decimal BasGunlukKg);
/// <summary>
/// Record equality compares the dictionary by reference, not by its contents.
/// </summary>
public sealed record SuruOzet(int Toplam, Dictionary<string, int> TureGore, int Disi, int Erkek, int Gebe, int Sagmal, decimal Son7GunSut, int ArinmadaOlan);
public sealed record Gcaa(Hayvan Hayvan, decimal IlkKg, decimal SonKg, int Gun, decimal GunlukArtis);
