/*
 * Records one import run: its kind, file name, time and user, the counts of added and skipped
 * rows, the added ids as a single string, and whether the run was undone.
 */
namespace WelvoLia.Core.Veri;

/// <summary>İçeri aktarma kaydı.</summary>
[Denetlenir]
public sealed class IceAktarimKaydi : Varlik
{
    public AktarimTuru Tur { get; set; }
    public string DosyaAd { get; set; } = "";
    public DateTime Zaman { get; set; }
    public string Kullanici { get; set; } = "";
    public int Eklenen { get; set; }
    public int Atlanan { get; set; }
    public string Kimlikler { get; set; } = "";   // eklenen kimlikler
    public bool GeriAlindi { get; set; }
}
