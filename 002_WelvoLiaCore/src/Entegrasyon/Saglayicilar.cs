namespace WelvoLia.Core.Entegrasyon;

/// <summary>e-Fatura / e-Arşiv özel entegratörü.</summary>
public interface IEFaturaSaglayici
{
    string Ad { get; }
    /// <summary>Test sağlayıcısı; veri dışarı gitmez.</summary>
    bool Test { get; }
    /// <summary>VKN e-Fatura mükellefi mi; bilinmiyorsa null.</summary>
    bool? MukellefMi(string vkn);
    EfSonuc Gonder(EfGonderim f);
    EfSonuc Durum(string ettn);
}

/// <summary>Banka hesap hareketi sağlayıcısı.</summary>
public interface IBankaSaglayici
{
    string Ad { get; }
    bool Test { get; }
    List<BankaKaydi> Hareketler(string iban, DateOnly bas, DateOnly bit);
}

/// <summary>Şablonlu ileti (WhatsApp) sağlayıcısı.</summary>
public interface IMesajSaglayici
{
    string Ad { get; }
    bool Test { get; }
    MesajSonuc Gonder(string telefon, string sablon, IReadOnlyList<string> degiskenler);
}
