namespace WelvoLia.Core.Veri;

/// <summary>Otomasyon olayı — taramada bir kez üretilir (Anahtar tekil), kurallarca işlenir.</summary>
public sealed class Olay : Varlik
{
    public string Anahtar { get; set; } = "";
    public string Tur { get; set; } = "";
    public string KayitTur { get; set; } = "";
    public int? KayitId { get; set; }
    public DateTime Zaman { get; set; }
    public string Ozet { get; set; } = "";
    public long TutarKurus { get; set; }
    public int? CariId { get; set; }
    public bool Islendi { get; set; }
    /// <summary>Başarısız işleme denemesi sayısı.</summary>
    public int Deneme { get; set; }
    public string Hata { get; set; } = "";
}

/// <summary>Bir olayın bir kuralca işlendiği kayıt; olay×kural tek sefer.</summary>
public sealed class OlayIslem : Varlik
{
    public int OlayId { get; set; }
    public int KuralId { get; set; }
    public DateTime Zaman { get; set; }
    public string Sonuc { get; set; } = "";
}

/// <summary>Otomasyon kuralı — olay türü (+ en az tutar, cari) eşleşince görev açar ya da bildirir.</summary>
[Denetlenir]
public sealed class OtomasyonKurali : Varlik
{
    public string Ad { get; set; } = "";
    public string OlayTuru { get; set; } = "";
    public long MinTutarKurus { get; set; }
    public int? CariId { get; set; }
    /// <summary>"gorev" ya da "bildirim".</summary>
    public string Eylem { get; set; } = "";
    public int? AtananId { get; set; }
    public string Sablon { get; set; } = "";
    /// <summary>Açılan görevin süresi (gün).</summary>
    public int SonGun { get; set; }
    public bool Aktif { get; set; }
    public int OlusturanId { get; set; }
}
