namespace WelvoLia.Core.Veri;

/// <summary>Sefer — tek araçla, çok duraklı yük ya da yolcu transferi yolculuğu.</summary>
[Denetlenir]
public sealed class Sefer : Varlik
{
    public string No { get; set; } = "";
    public SeferTipi Tip { get; set; }
    public DateTime PlanZamani { get; set; }
    /// <summary>Kayıtlı araç (Makine); boşsa Plaka serbest yazılır.</summary>
    public int? AracId { get; set; }
    public string Plaka { get; set; } = "";
    /// <summary>Kayıtlı şoför (Personel); boşsa Sofor serbest yazılır.</summary>
    public int? SoforId { get; set; }
    public string Sofor { get; set; } = "";
    public string Guzergah { get; set; } = "";
    public int YolcuSayisi { get; set; }
    public string UcusNo { get; set; } = "";
    public SeferDurumu Durum { get; set; }
    public DateTime? Cikis { get; set; }
    public int? CikisKm { get; set; }
    public DateTime? Bitis { get; set; }
    public int? BitisKm { get; set; }
    public string IptalNedeni { get; set; } = "";
    public string Not { get; set; } = "";
}

/// <summary>Seferin teslim / bırakış noktası.</summary>
[Denetlenir]
public sealed class SeferDurak : Varlik
{
    public int SeferId { get; set; }
    public int Sira { get; set; }
    public int? CariId { get; set; }
    public string Adres { get; set; } = "";
    public string Icerik { get; set; } = "";
    public decimal Adet { get; set; }
    public decimal Kg { get; set; }
    /// <summary>KDV hariç navlun.</summary>
    public long NavlunKurus { get; set; }
    public int KdvOran { get; set; }
    public DurakDurumu Durum { get; set; }
    public string TeslimAlan { get; set; } = "";
    public DateTime? TeslimZamani { get; set; }
    public string SorunAciklama { get; set; } = "";
    /// <summary>Navlunun kesildiği satış belgesi.</summary>
    public int? BelgeId { get; set; }
}

/// <summary>Sefer yol gideri.</summary>
[Denetlenir]
public sealed class SeferMasraf : Varlik
{
    public int SeferId { get; set; }
    public DateOnly Tarih { get; set; }
    public string Tur { get; set; } = "";
    public long TutarKurus { get; set; }
    public decimal? Litre { get; set; }
    public string Aciklama { get; set; } = "";
    public int? HareketId { get; set; }
    public int? AracGiderId { get; set; }
}

/// <summary>Transfer / navlun fiyat tablosu satırı; CariId boşsa genel tarife.</summary>
[Denetlenir]
public sealed class TransferFiyat : Varlik
{
    public int? CariId { get; set; }
    public string Nereden { get; set; } = "";
    public string Nereye { get; set; } = "";
    public string AracTipi { get; set; } = "";
    /// <summary>Fiyat kişi başıysa yolcu sayısıyla çarpılır.</summary>
    public bool KisiBasi { get; set; }
    public long FiyatKurus { get; set; }
    public int KdvOran { get; set; }
    public bool Aktif { get; set; } = true;
    public string Not { get; set; } = "";
}
