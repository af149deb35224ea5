/*
 * Entity classes for the technical service module: customer devices, repair records, their labour
 * and part lines, status history, and periodic maintenance contracts. ServisKalem and ServisGecmis
 * point back to a ServisKaydi through ServisId. A ServisKaydi refers to a MusteriCihaz through
 * CihazId or to a vehicle through AracId, and both may be null. BakimSozlesmesi ties one customer
 * to one device. Money fields are long kuruş values.
 */
namespace WelvoLia.Core.Veri;

/// <summary>Müşterinin servise getirdiği cihaz.</summary>
[Denetlenir]
public sealed class MusteriCihaz : Varlik
{
    public int CariId { get; set; }
    public string Tur { get; set; } = "";
    public string Marka { get; set; } = "";
    public string Model { get; set; } = "";
    public string SeriNo { get; set; } = "";
    public string Not { get; set; } = "";
}

/// <summary>Teknik servis kaydı — kabulden teslime bir cihazın ya da aracın onarımı.</summary>
[Denetlenir]
public sealed class ServisKaydi : Varlik
{
    public string No { get; set; } = "";
    public int CariId { get; set; }
    public int? CihazId { get; set; }
    public int? AracId { get; set; }
    /// <summary>Araçta km sayacı.</summary>
    public int? Sayac { get; set; }
    public DateTime Kabul { get; set; }
    public string Sikayet { get; set; } = "";
    public string Aksesuar { get; set; } = "";
    public string Teshis { get; set; } = "";
    /// <summary>
    /// The estimate given at intake; the amount the customer agreed to is kept separately in
    /// OnaylananKurus, with OnayZamani and OnayNotu.
    /// </summary>
    public long TahminiKurus { get; set; }
    public int? TeknisyenId { get; set; }
    public DateOnly? SozVerilen { get; set; }
    public ServisDurumu Durum { get; set; }
    /// <summary>Garantideki iş belgeye ve ciroya girmez.</summary>
    public bool GarantiKapsaminda { get; set; }
    /// <summary>Servis garantisi süresinde geri gelen cihazın önceki kaydı.</summary>
    public int? OncekiServisId { get; set; }
    public DateTime? OnayZamani { get; set; }
    public long OnaylananKurus { get; set; }
    public string OnayNotu { get; set; } = "";
    /// <summary>
    /// Null while no document is linked to the record.
    /// </summary>
    public int? BelgeId { get; set; }
    /// <summary>Teslim ya da iptal zamanı.</summary>
    public DateTime? Teslim { get; set; }
    public string TeslimAlan { get; set; } = "";
    public string IptalNedeni { get; set; } = "";
}

/// <summary>Servis kaydının işçilik ya da parça satırı.</summary>
[Denetlenir]
public sealed class ServisKalem : Varlik
{
    public int ServisId { get; set; }
    public ServisKalemTuru Tur { get; set; }
    public int? UrunId { get; set; }
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// Defaults to 1, so a line saved without a quantity counts as a single unit.
    /// </summary>
    public decimal Miktar { get; set; } = 1;
    public long BirimFiyatKurus { get; set; }
    public int KdvOran { get; set; }
}

/// <summary>Servis kaydının durum geçmişi.</summary>
public sealed class ServisGecmis : Varlik
{
    public int ServisId { get; set; }
    public DateTime Zaman { get; set; }
    /// <summary>
    /// Each history row stores the status the record moved into at Zaman, with the user who made
    /// the change.
    /// </summary>
    public ServisDurumu Durum { get; set; }
    public string Not { get; set; } = "";
    public string Kullanici { get; set; } = "";
}

/// <summary>Periyodik bakım sözleşmesi — her PeriyotAy'da bir ziyaret.</summary>
[Denetlenir]
public sealed class BakimSozlesmesi : Varlik
{
    public string No { get; set; } = "";
    public int CariId { get; set; }
    public int CihazId { get; set; }
    public string Kapsam { get; set; } = "";
    public DateOnly Baslangic { get; set; }
    public DateOnly Bitis { get; set; }
    /// <summary>
    /// The number of months between visits; SonZiyaret stays null until a visit is stored.
    /// </summary>
    public int PeriyotAy { get; set; }
    public long BedelKurus { get; set; }
    public DateOnly? SonZiyaret { get; set; }
    /// <summary>
    /// New contracts start active.
    /// </summary>
    public bool Aktif { get; set; } = true;
    public string Not { get; set; } = "";
}
