/*
 * Holds one offer item of a tender, with an optional link to the uploaded file it came from. It
 * keeps the item's sheet and row position, its quantity, and the cells that hold its price and
 * amount.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Teklif kalemi.</summary>
[Denetlenir]
public sealed class IhaleKalem : Varlik
{
    public int IhaleId { get; set; }

    public int? DosyaId { get; set; }

    public string Sayfa { get; set; } = "";
    /// <summary>
    /// 1-based, while Sira is a separate list order, so the two values need not match.
    /// </summary>
    public int Satir { get; set; }          // 1-tabanlı
    public int Sira { get; set; }           // liste sırası
    public string SiraNo { get; set; } = "";
    public string PozNo { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public string Birim { get; set; } = "";
    public decimal Miktar { get; set; }
    public string Kategori { get; set; } = "";
    public string FiyatHucre { get; set; } = "";
    public string TutarHucre { get; set; } = "";
    /// <summary>
    /// Both reference fields are nullable, so an item may have no reference price and no linked
    /// position.
    /// </summary>
    public long? ReferansKurus { get; set; }
    public int? ReferansPozId { get; set; }
    public string Uyari { get; set; } = "";
    public bool TutarFormul { get; set; }
    public KalemDurumu Durum { get; set; }
    public string Not { get; set; } = "";
}
