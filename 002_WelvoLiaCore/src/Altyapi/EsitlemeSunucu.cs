using System.Text.Json.Serialization;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;

namespace WelvoLia.Core.Altyapi;

/// <summary>Ortak defter sunucusu (esitle/*); <see cref="MerkezEsitleme"/> HTTP ile gerçekleştirir.</summary>
public interface IEsitlemeSunucu
{
    EsDurum Durum();
    (long seq, bool kuruldu) Kur(string epoch, string anahtarB64, List<EsDegisiklik> satirlar, Dictionary<string, int> sayaclar, bool son, int enBuyukId);
    (int bas, int bit) Kira(int adet);
    int Sayac(string anahtar);
    EsGonderSonuc Gonder(string epoch, string paket, List<EsDegisiklik> degisiklikler, bool zorla);
    EsAlSonuc Al(string epoch, long sonra, int limit);
    string YetkiToplu(List<EsYetki> uyeler, bool etkinlestir);
}

/// <summary>Firmanın ortak defter durumu.</summary>
public sealed class EsDurum
{
    [JsonPropertyName("kuruldu")] public bool Kuruldu { get; set; }
    [JsonPropertyName("epoch")] public string Epoch { get; set; } = "";
    /// <summary>Veri anahtarı (base64); yalnız kurulu defterde.</summary>
    [JsonPropertyName("anahtar")] public string? Anahtar { get; set; }
    /// <summary>Hassas alan anahtarı (base64); yalnız hakkı olan kullanıcıya.</summary>
    [JsonPropertyName("anahtar2")] public string? Anahtar2 { get; set; }
    [JsonPropertyName("kurulum")] public EsKurulum? Kurulum { get; set; }
    [JsonPropertyName("yetki")] public JetonYetki? Yetki { get; set; }
}

/// <summary>Süren ilk kurulum.</summary>
public sealed class EsKurulum
{
    [JsonPropertyName("baskaCihaz")] public bool BaskaCihaz { get; set; }
}

/// <summary>Deftere gönderilen bir kayıt değişikliği; veri şifrelidir.</summary>
public sealed class EsDegisiklik
{
    [JsonPropertyName("t")] public string T { get; set; } = "";
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("sil")] public bool Sil { get; set; }
    [JsonPropertyName("veri")] public string? Veri { get; set; }
    /// <summary>Tekil dizin anahtarlarının HMAC'leri.</summary>
    [JsonPropertyName("anahtarlar")] public List<string> Anahtarlar { get; set; } = new();
    /// <summary>Kapsam etiketi ("u:…", "p:…", boş ya da null).</summary>
    [JsonPropertyName("kap")] public string? Kap { get; set; }
    /// <summary>Değişikliğin dayandığı sürüm.</summary>
    [JsonPropertyName("taban")] public long Taban { get; set; }
}

public sealed class EsGonderSonuc
{
    /// <summary>Gönderilen değişikliklerle aynı sırada.</summary>
    [JsonPropertyName("sonuc")] public List<EsGonderSatir> Sonuc { get; set; } = new();
}

public sealed class EsGonderSatir
{
    [JsonPropertyName("rev")] public long? Rev { get; set; }
    /// <summary>Başka cihazın değişikliğinin üzerine yazıldı.</summary>
    [JsonPropertyName("ezdi")] public bool? Ezdi { get; set; }
    /// <summary>Ret nedeni: "yetki" ya da "anahtar".</summary>
    [JsonPropertyName("red")] public string? Red { get; set; }
}

/// <summary>Defterden alınan bir sayfa.</summary>
public sealed class EsAlSonuc
{
    [JsonPropertyName("satirlar")] public List<EsSatir> Satirlar { get; set; } = new();
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("devam")] public bool Devam { get; set; }
}

public sealed class EsSatir
{
    [JsonPropertyName("t")] public string T { get; set; } = "";
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("rev")] public long Rev { get; set; }
    [JsonPropertyName("sil")] public bool Sil { get; set; }
    [JsonPropertyName("veri")] public string? Veri { get; set; }
}

/// <summary>Bir kullanıcının sunucuda tutulan yetkileri.</summary>
public sealed class EsYetki
{
    /// <summary>Merkez kullanıcı kimliği; henüz merkezden girmemiş kullanıcıda boş.</summary>
    [JsonPropertyName("kullanici")] public string Kullanici { get; set; } = "";
    [JsonPropertyName("eposta")] public string Eposta { get; set; } = "";
    [JsonPropertyName("yetkiler")] public List<string> Yetkiler { get; set; } = new();
    /// <summary>Bağlı personel (kendi kayıtları kapsamı); yoksa 0.</summary>
    [JsonPropertyName("personel")] public int Personel { get; set; }
    [JsonPropertyName("aktif")] public bool Aktif { get; set; }
}

/// <summary>Sunucunun reddettiği kayıt (409).</summary>
public sealed class EsCakisma
{
    [JsonPropertyName("t")] public string T { get; set; } = "";
    [JsonPropertyName("id")] public int Id { get; set; }
}

/// <summary>Kayıt başka bilgisayarda değişti; gönderim reddedildi.</summary>
public sealed class EsitlemeCakismasi(string mesaj, List<EsCakisma> cakismalar) : IsKuraliHatasi(mesaj)
{
    public List<EsCakisma> Cakismalar { get; } = cakismalar;
}

/// <summary>Ortak defter sunucuda yeniden kuruldu; yerel kopya yeniden indirilmeli.</summary>
public sealed class EsitlemeSifirlandi(string mesaj) : IsKuraliHatasi(mesaj);
