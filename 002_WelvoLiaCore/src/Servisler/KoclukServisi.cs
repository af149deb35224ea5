using WelvoLia.Core.Veri;
using Microsoft.EntityFrameworkCore;

namespace WelvoLia.Core.Servisler;

/// <summary>
/// Kurs grubu bazında özet: kayıtlı öğrenci, planlanan ve yapılan ders, tahakkuk ve tahsilat.
/// </summary>
public sealed record KursGrupOzet(KursGrup Grup, int Kayitli, int Ders, int YapilanDers, long Tahakkuk, long Tahsil);

/// <summary>
/// Kayıt bazında devam satırı: var/yok/izinli/geç sayıları ve devam yüzdesi.
/// </summary>
public sealed record DevamSatir(int KayitId, string Ogrenci, int Ders, int Var, int Yok, int Izinli, int Gec, decimal DevamYuzde);

/// <summary>
/// Taksit takip satırı: taksit, öğrenci, ödeyen, grup ve gecikme günü.
/// </summary>
public sealed record TaksitSatir(KursTaksit Taksit, string No, string Ogrenci, string Odeyen, string Grup, int GecikmeGun);
