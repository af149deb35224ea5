namespace WelvoLia.Core.Guvenlik;

/// <summary>Diske yazılan anahtarları koruyan kasa (Windows'ta DPAPI).</summary>
public interface IAnahtarKasasi
{
    byte[] Koru(byte[] v);
    byte[] Coz(byte[] v);
}
