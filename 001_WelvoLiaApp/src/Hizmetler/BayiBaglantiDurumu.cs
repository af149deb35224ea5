namespace WelvoLia.App;

/// <summary>
/// Bayi portalı bağlantısının son durumu: son deneme, sonucu ve hata sonrası bekleme katı.
/// Her bağlantı hatasında kat ikiye katlanır (en çok 16), başarıda 1'e döner.
/// </summary>
public static class BayiBaglantiDurumu
{
    private static DateTime? _son;
    private static string _hata = "";

    public static bool Bagli { get; private set; }

    public static int BeklemeKat { get; private set; } = 1;

    public static void Sifirla()
    {
        _son = null;
        _hata = "";
        Bagli = false;
        BeklemeKat = 1;
    }

    public static void Basarili(DateTime zaman)
    {
        _son = zaman;
        _hata = "";
        Bagli = true;
        BeklemeKat = 1;
    }

    public static void Basarisiz(DateTime zaman, string hata)
    {
        _son = zaman;
        _hata = hata;
        Bagli = false;
        BeklemeKat = Math.Min(BeklemeKat * 2, 16);
    }

    public static string Metin() =>
        _son is not { } t ? "henüz denenmedi"
        : Bagli ? $"bağlı (son kontrol {t:HH:mm})"
        : $"bağlanılamadı ({t:HH:mm}): {_hata}";
}
