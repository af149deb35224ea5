namespace WelvoLia.Core.Veri;

/// <summary>Araç gideri — yakıt, bakım, sigorta, muayene…; km ve litre yakıt verimi için.</summary>
[Denetlenir]
public sealed class AracGider : Varlik
{
    public int MakineId { get; set; }
    public DateOnly Tarih { get; set; }
    public AracGiderTuru Tur { get; set; }
    public long TutarKurus { get; set; }
    public decimal? Km { get; set; }
    public decimal? Litre { get; set; }
    /// <summary>Sigorta / muayene / vergi gibi süreli giderlerin bitişi.</summary>
    public DateOnly? GecerlilikBitis { get; set; }
    public int? BelgeId { get; set; }
    public string Aciklama { get; set; } = "";
}

public enum AracGiderTuru { Yakit, Bakim, Lastik, Sigorta, Kasko, Muayene, Vergi, Ceza, Otoyol, Yikama, Diger }
