namespace WelvoLia.Core.Ortak;

/// <summary>
/// Kullanıcının önüne çıkarılacak hata — mesajı olduğu gibi gösterilir.
/// </summary>
public class IsKuraliHatasi : Exception
{
    /// <summary>
    /// The message goes straight to the user, so it should be written as user-facing text.
    /// </summary>
    public IsKuraliHatasi(string mesaj) : base(mesaj) { }
}

/// <summary>
/// Yetki engeli.
/// </summary>
public sealed class YetkiHatasi : IsKuraliHatasi
{
    /// <summary>
    /// Derives from IsKuraliHatasi, so handlers that catch business-rule errors also catch
    /// permission errors.
    /// </summary>
    public YetkiHatasi(string mesaj) : base(mesaj) { }
}
