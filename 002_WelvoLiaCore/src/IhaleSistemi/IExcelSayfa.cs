namespace WelvoLia.Core.IhaleSistemi;

/// <summary>Excel / CSV çalışma sayfası; satır ve sütunlar 1'den başlar.</summary>
public interface IExcelSayfa
{
    string Ad { get; }
    int SonSatir { get; }
    int SonSutun { get; }
    Hucre Al(int satir, int sutun);
}
