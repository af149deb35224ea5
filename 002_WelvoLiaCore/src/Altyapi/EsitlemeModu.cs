namespace WelvoLia.Core.Altyapi;

/// <summary>Firmanın bu bilgisayardaki eşitleme tercihi.</summary>
public enum EsitlemeModu
{
    /// <summary>Yalnız bu bilgisayarda: eşitleme kapalı, sunucuya bağlanılmaz.</summary>
    Yerel,
    /// <summary>"Şimdi eşitle" deyince gönderilir.</summary>
    Manuel,
    Otomatik,
}
