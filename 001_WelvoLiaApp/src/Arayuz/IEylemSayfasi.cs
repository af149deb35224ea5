namespace WelvoLia.App.Arayuz;

/// <summary>İşlem kataloğundaki eylemleri ("yeni" dışındakileri) kendisi yapabilen ekran.</summary>
public interface IEylemSayfasi
{
    /// <summary>Eylemi yaptıysa true; tanımıyorsa false (o zaman yeni kayıt açılır).</summary>
    bool IslemYap(string eylem);
}
