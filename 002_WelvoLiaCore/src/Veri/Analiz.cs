namespace WelvoLia.Core.Veri;

/// <summary>Birim fiyat analizi.</summary>
[Denetlenir]
public sealed class BirimFiyatAnaliz : Varlik
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Birim { get; set; } = "";
    /// <summary>
    /// Quantity the analysis is made for, default 1.
    /// </summary>
    public decimal AnalizMiktari { get; set; } = 1m;
    public decimal GenelGiderKarOrani { get; set; }
    public string Aciklama { get; set; } = "";
}

[Denetlenir]
public sealed class AnalizSatir : Varlik
{
    public int AnalizId { get; set; }
    public int Sira { get; set; }
    public AnalizSatirTuru Tur { get; set; }
    public string PozNo { get; set; } = "";
    public string Tanim { get; set; } = "";
    public string Birim { get; set; } = "";
    public decimal Miktar { get; set; }
    public long BirimFiyatKurus { get; set; }
    /// <summary>
    /// Reference to a nested analysis used as one row of this analysis.
    /// </summary>
    public int? AltAnalizId { get; set; }
}

/// <summary>Analiz satırının türü; alt analiz satırı başka bir analizin birim fiyatını kullanır.</summary>
public enum AnalizSatirTuru { Malzeme, Iscilik, Makine, Nakliye, AltAnaliz, Diger }

public enum AnalizDurumu { Aktif, Arsiv }

/// <summary>Analizin künyesi: kurum/yıl, rayiç kaynağı, arşiv durumu ve kopya kaynağı.</summary>
public sealed class AnalizBilgi : Varlik
{
    public int AnalizId { get; set; }
    public string Kurum { get; set; } = "";
    public int? Yil { get; set; }
    /// <summary>Rayiçlerin alındığı poz listesi; boşsa kütüphanedeki en güncel liste.</summary>
    public int? RayicKaynakId { get; set; }
    public DateTime? RayicGuncelleme { get; set; }
    public string Etiket { get; set; } = "";
    public AnalizDurumu Durum { get; set; }
    public int? KopyaKaynakId { get; set; }
}
