/*
 * Entity for one history row recording the user, the action, the record Id, and before and after
 * values, all kept as text.
 */
namespace WelvoLia.Core.Veri;

/// <summary>İşlem geçmişi satırı; yalnız eklenir, değiştirilmez.</summary>
public sealed class IslemKaydi : Varlik
{
    public DateTime Zaman { get; set; }
    public int KullaniciId { get; set; }
    public string KullaniciAd { get; set; } = "";
    public string Islem { get; set; } = "";
    public string Varlik { get; set; } = "";
    public string KayitId { get; set; } = "";
    public string Onceki { get; set; } = "";
    public string Sonraki { get; set; } = "";
    public string Aciklama { get; set; } = "";
}
