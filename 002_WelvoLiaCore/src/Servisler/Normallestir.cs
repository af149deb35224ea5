using WelvoLia.Core.Platform;

namespace WelvoLia.Core.Servisler;

/// <summary>Türkçe-duyarsız metin araması: büyük/küçük harf ve Türkçe karakter farkı gözetilmez.</summary>
public static class Normallestir
{
    /// <summary>Aranan metin, verilen metinlerden birinde geçiyorsa true; boş arama her şeye uyar.</summary>
    public static bool Uyar(string ara, params string?[] metinler)
    {
        var a = KomutArama.Sadele(ara);
        return a == "" || metinler.Any(m => m != null && KomutArama.Sadele(m).Contains(a));
    }
}
