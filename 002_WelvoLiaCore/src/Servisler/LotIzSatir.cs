namespace WelvoLia.Core.Servisler;

/// <summary>Bir lotun tüm hareketlerinden biri — lot "biyografisi"ndeki bir satır.</summary>
public sealed record LotIzSatir(
    DateTime Zaman, string FisNo, string Tur, string Urun, string Depo, decimal Miktar, string Baglanti);
