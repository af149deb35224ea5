using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>İş emrinin bir malzeme satırı için depodaki stok, başka işlere ayrılmamış kısım ve eksik miktar.</summary>
public sealed record MalzemeIhtiyac(IsEmriMalzeme Satir, Urun Urun, string Depo, decimal Mevcut, decimal Kullanilabilir, decimal Eksik);
