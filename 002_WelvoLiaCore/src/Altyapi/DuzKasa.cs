using WelvoLia.Core.Guvenlik;

namespace WelvoLia.Core.Altyapi;

/// <summary>Windows DPAPI'nin olmadığı ortamlar için (testler/Linux). Üretimde DpapiAnahtarKasasi kullanılır.</summary>
public sealed class DuzKasa : IAnahtarKasasi
{
    /// <summary>
    /// Identity pass-through: everything "wrapped" with this vault lands on disk as plain bytes.
    /// </summary>
    public byte[] Koru(byte[] v) => v;
    public byte[] Coz(byte[] v) => v;
}
