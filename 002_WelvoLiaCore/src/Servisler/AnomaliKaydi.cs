namespace WelvoLia.Core.Servisler;

/// <summary>Müşteri kaybı uyarısı (salt-okunur).</summary>
public sealed record KayipUyarisi(int CariId, string Cari, long Onceki90, long Son90, int SonSatisGun, string Neden);

/// <summary>Fiyat ihlali önerisi (salt-okunur).</summary>
public sealed record FiyatOnerisi(int UrunId, string Urun, long SonMaliyet, string MaliyetKaynagi, decimal HedefMarj, long OnerilenFiyat, long MevcutSatis);
