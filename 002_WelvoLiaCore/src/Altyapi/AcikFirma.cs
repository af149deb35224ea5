using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Altyapi;

/// <summary>
/// Açık bir firma = firma veritabanı + oturum + veri anahtarı.
/// </summary>
public sealed record AcikFirma(string FirmaId, FirmaDb Db, Oturum Oturum, byte[]? VeriAnahtari);
