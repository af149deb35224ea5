/*
 * Offline bank provider over an in-memory list, filled by the constructor or Ekle. Hareketler
 * ignores the IBAN and returns records dated within the inclusive range.
 */
namespace WelvoLia.Core.Entegrasyon;

public sealed class TestBankaSaglayici : IBankaSaglayici
{
    private readonly List<BankaKaydi> _k;
    public TestBankaSaglayici(IEnumerable<BankaKaydi>? kayitlar = null) { _k = kayitlar?.ToList() ?? new(); }
    public string Ad => "Test (gerçek banka yok)";
    public bool Test => true;
    public void Ekle(BankaKaydi k) => _k.Add(k);
    public List<BankaKaydi> Hareketler(string iban, DateOnly bas, DateOnly bit)
        => _k.Where(x => x.Tarih >= bas && x.Tarih <= bit).ToList();
}
