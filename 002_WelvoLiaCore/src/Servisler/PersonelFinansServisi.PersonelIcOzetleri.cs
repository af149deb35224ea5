using WelvoLia.Core.Veri;


namespace WelvoLia.Core.Servisler;
/// <summary>Rota×personel yetkinlik matrisinin bir satırı — personel ve rota başına seviyeler.</summary>
public sealed record MatrisSatir(int PersonelId, string Personel, string? Departman, Dictionary<int, int> Seviyeler);
/// <summary>Süresi yaklaşan sertifika uyarısı — personel, sertifika, bitiş ve kalan gün.</summary>
public sealed record SertifikaUyari(int SertifikaId, string Personel, string Sertifika, DateOnly Bitis, int KalanGun);
/// <summary>Duyurular &amp; okunma takibi — personelin duyuruları ve okudu-bilgisi.</summary>
public sealed record DuyuruDurum(Duyuru Duyuru, bool Okudum, int Okuyan, int Hedef, List<string> Okumayanlar);

public sealed partial class PersonelFinansServisi : ServisTemeli
{
}
