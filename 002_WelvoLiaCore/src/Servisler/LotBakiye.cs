/*
 * Immutable record of a product lot's stock balance in a depot.
 */
namespace WelvoLia.Core.Servisler;

/// <summary>
/// Serial number, expiry date and remaining days may each be null.
/// </summary>
public sealed record LotBakiye(int UrunId, string Urun, int DepoId, string Depo, string LotNo, string? SeriNo,
    DateOnly? SonKullanma, decimal Miktar, int? KalanGun);
