namespace WelvoLia.Core.Servisler;

/// <summary>
/// Stok yaşlandırmasında bir ürünün satırı: kalan miktar, gün aralıklarına göre dağılım,
/// kuruş cinsinden değer ve en eski kaydın yaşı.
/// </summary>
public sealed record YaslandirmaSatir(int UrunId, string Urun, string Birim,
    decimal Miktar,
    decimal G0_30, decimal G31_90, decimal G91_180, decimal G181_365, decimal G365Ustu,
    long DegerKurus, int EnEskiGun);
