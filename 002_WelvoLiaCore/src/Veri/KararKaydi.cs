namespace WelvoLia.Core.Veri;

/// <summary>Karar destek önerisine verilen yanıt.</summary>
public sealed class KararKaydi : Varlik
{
    public string Anahtar { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string Karar { get; set; } = "";
    public string Not { get; set; } = "";
    public DateTime Zaman { get; set; }
    public string Kullanici { get; set; } = "";
    /// <summary>Öneri bu güne kadar gösterilmez.</summary>
    public DateOnly GizleBitis { get; set; }
}
