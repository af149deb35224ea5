namespace WelvoLia.Core.Altyapi;

/// <summary>Müşteri portalı sunucusu (<see cref="MerkezMusteri"/>).</summary>
public interface IMusteriSunucu
{
    MpDurum Durum();
    void Yayinla(long surum, List<MpCari> cariler, bool onay);
    void Kapat();
    /// <summary>Müşteri hesabını açar/günceller; sunucu davet ürettiyse bağlantısı.</summary>
    string? Hesap(int cari, string ad, string eposta, bool aktif, bool talep, bool davetYenile);
    List<MpTalep> Talepler(long sonra);
    void TalepYanit(long id, string durum, string yanit);
}
