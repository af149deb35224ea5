/*
 * Fake message sender that stores each call in Giden. It returns the id "test-N", where N is the
 * list count after adding, so the first id is "test-1".
 */
namespace WelvoLia.Core.Entegrasyon;

public sealed class TestMesajSaglayici : IMesajSaglayici
{
    public readonly List<(string tel, string sablon, IReadOnlyList<string> deg)> Giden = new();
    public string Ad => "Test (gerçek ileti yok)";
    public bool Test => true;
    public MesajSonuc Gonder(string telefon, string sablon, IReadOnlyList<string> degiskenler)
    {
        Giden.Add((telefon, sablon, degiskenler));
        return new MesajSonuc("test-" + Giden.Count, "TEST_ILETILDI");
    }
}
