namespace WelvoLia.Core.Veri;

/// <summary>Firma kullanıcısı; yerel giriş, MFA ve kilit bilgisiyle.</summary>
[Denetlenir]
public sealed class Kullanici : Varlik
{
    public string Eposta { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public int RolId { get; set; }
    public bool Aktif { get; set; } = true;
    [GizliAlan] public string SifreOzeti { get; set; } = "";
    public bool MfaAcik { get; set; }
    [GizliAlan] public string MfaGizli { get; set; } = "";
    public int HataliDeneme { get; set; }
    public DateTime? KilitBitis { get; set; }
    public DateTime? SonGiris { get; set; }
    /// <summary>MIVODOR merkezindeki kullanıcı kimliği.</summary>
    public string MerkezId { get; set; } = "";
}

/// <summary>Rol: virgülle ayrılmış yetki anahtarları ("*" tümü).</summary>
[Denetlenir]
public sealed class Rol : Varlik
{
    public string Ad { get; set; } = "";
    public string Yetkiler { get; set; } = "";
    /// <summary>Kurulumla gelen rol.</summary>
    public bool Sistem { get; set; }
}
