/*
 * Declares the web-site hosting server calls: status, uploading a JSON package with media, preview
 * and publishing by number, removal, domain management and records.
 */
namespace WelvoLia.Core.Altyapi;

/// <summary>Web sitesi barındırma sunucusu (<see cref="MerkezSite"/>).</summary>
public interface IWebSiteSunucu
{
    WsDurum Durum();
    WsYukleme Yukle(string paketJson, IReadOnlyList<(string Ad, byte[] Icerik)> medya, string not);
    string Onizleme(int no);
    int Yayinla(int no);
    void Kaldir();
    WsAlan AlanEkle(string ad);
    WsDogrulama AlanDogrula(string ad);
    void AlanSil(string ad);
    List<ByKayit> Kayitlar();
}
