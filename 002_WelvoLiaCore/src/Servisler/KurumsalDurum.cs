using WelvoLia.Core.Veri;

namespace WelvoLia.Core.Servisler;

/// <summary>Birim raporu satırı: matrah geliri/gideri (alt birimler dahil) ve personel sayısı.</summary>
public sealed record KBirimSatir(int BirimId, string Birim, OrgTuru Tur, string Yol, long Gelir, long Gider, long Fark, int Personel);

/// <summary>Bütçenin gerçekleşeni, kalanı ve kullanım yüzdesi.</summary>
public sealed record KButceDurum(KurumsalButce Butce, string Birim, long Gercek, long Kalan, decimal Yuzde, bool Uyari, bool Asildi);

/// <summary>Birim kadro planı ve aktif atamalar.</summary>
public sealed record KKadroDurum(int BirimId, string Birim, int Plan, int Mevcut, int Eksik);

/// <summary>Yönetici panosu kartı; Ekran boşsa kart bir ekrana gitmez.</summary>
public sealed record KPanoKart(string Baslik, string Deger, string Alt, string Ekran);
