/*
 * Holds the customer-portal records. PortalPaylasim sets, for one cari and e-mail address, which
 * kinds of data are shared and whether requests may be opened. PortalTalebi keeps one incoming
 * request together with its reply.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Müşteri portalında bir cari ile paylaşılanlar.</summary>
public sealed class PortalPaylasim : Varlik
{
    public int CariId { get; set; }
    public string Eposta { get; set; } = "";
    public bool Teklif { get; set; }
    public bool Siparis { get; set; }
    public bool Proje { get; set; }
    public bool Belge { get; set; }
    public bool Bakiye { get; set; }
    public bool Pdf { get; set; }
    public bool TalepAcabilir { get; set; }
    /// <summary>
    /// A new share starts active, but every share flag starts false, so each kind of data has to be
    /// switched on one by one.
    /// </summary>
    public bool Aktif { get; set; } = true;
}

/// <summary>Portaldan gelen müşteri talebi.</summary>
public sealed class PortalTalebi : Varlik
{
    /// <summary>Sunucudaki talep numarası.</summary>
    public long PortalId { get; set; }
    public int CariId { get; set; }
    public DateTime Zaman { get; set; }
    public string Konu { get; set; } = "";
    public string Metin { get; set; } = "";
    public string Ilgili { get; set; } = "";
    /// <summary>acik / yanitlandi / kapandi.</summary>
    public string Durum { get; set; } = "";
    public string Yanit { get; set; } = "";
    /// <summary>
    /// Nullable and kept apart from Yanit, which starts as an empty string rather than null.
    /// </summary>
    public DateTime? YanitZamani { get; set; }
}
