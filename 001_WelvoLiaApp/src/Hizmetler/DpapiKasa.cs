using System.Security.Cryptography;
using System.Text;
using WelvoLia.Core.Guvenlik;

namespace WelvoLia.App.Hizmetler;

/// <summary>
/// Anahtarı Windows DPAPI ile korur/açar.
/// CurrentUser: anahtar bu kullanıcıya bağlı kalır.
/// </summary>
public sealed class DpapiKasa : IAnahtarKasasi
{
    /// <summary>
    /// The same entropy bytes must be passed to Unprotect as to Protect; changing this string makes
    /// previously protected keys undecryptable.
    /// </summary>
    private static readonly byte[] Ek = Encoding.UTF8.GetBytes("MIVODOR-Yazilim-Muhasebe/v1");

    public byte[] Koru(byte[] v) => ProtectedData.Protect(v, Ek, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Fails for data protected by another Windows user.
    /// </summary>
    public byte[] Coz(byte[] v) => ProtectedData.Unprotect(v, Ek, DataProtectionScope.CurrentUser);
}
