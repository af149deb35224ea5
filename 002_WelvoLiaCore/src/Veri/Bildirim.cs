using WelvoLia.Core.Veri;

namespace WelvoLia.Core;

/// <summary>Program içi bildirim; aynı anahtarla ikinci kez üretilmez.</summary>
public sealed class Bildirim : Varlik
{
    public string Anahtar { get; set; } = "";
    public string Tur { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string Metin { get; set; } = "";
    public DateTime Zaman { get; set; }
    public bool Okundu { get; set; }
}
