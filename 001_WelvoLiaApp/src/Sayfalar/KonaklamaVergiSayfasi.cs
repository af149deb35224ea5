/*
 * Shows a monthly accommodation-tax report of reservation count, base and tax from KO.VergiRaporu,
 * covering January 1 of the previous year through today. Users with "ayar.yonet" can change the
 * rate, which is stored through KO.VergiOraniYaz. The rate is read back for the info line on each
 * refresh and for the export subtitle.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoLia.App.Arayuz;
using WelvoLia.Core.Cikti;
using WelvoLia.Core.Rapor;
using WelvoLia.Core.Servisler;

namespace WelvoLia.App.Sayfalar;

/// <summary>Konaklama vergisi aylık raporu. Oran kuruluşun mali müşavirine sorulur,
/// ayarlardan girilir; program orana kendiliğinden değer koymaz.</summary>
public sealed class KonaklamaVergiSayfasi : KonaklamaSayfa
{
    private readonly Tablo _t = new();
    private readonly TextBlock _bilgi = Ui.Metin("", 12.5, "Metin2", null, true);

    public KonaklamaVergiSayfasi() : base("Konaklama vergisi", "Çıkışı yapılmış konaklamaların aylık matrah ve vergi hesabı. "
        + "Oranı siz girersiniz (program oran uydurmaz); fiyatların vergi DAHİL olduğu kabul edilir. Beyanname verilmez.") { }

    protected override void Kur()
    {
        // Month names are formatted with the tr-TR culture so they read in Turkish regardless of
        // the machine's culture.
        _t.Kolon<VergiSatir>("Ay", x => x.Ay.ToString("MMMM yyyy", new System.Globalization.CultureInfo("tr-TR")), genislik: 1.2)
          .Kolon<VergiSatir>("Rezervasyon", x => x.Rezervasyon, KolonTuru.Sayi)
          .Kolon<VergiSatir>("Matrah", x => x.Matrah, KolonTuru.Para)
          .Kolon<VergiSatir>("Konaklama vergisi", x => x.Vergi, KolonTuru.Para);
        if (O.Var("ayar.yonet"))
            Eylem("Oranı ayarla…", () =>
            {
                // The current rate is shown with invariant culture, so its decimal separator is
                // always a dot.
                var f = new Form().Metin("oran", "Oran (%)", KO.VergiOrani.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    zorunlu: true, ipucu: "Güncel oranı mali müşavirinizden teyit edin; 0 = hesaplanmaz");
                FormPaneli("Konaklama vergisi oranı", f, () =>
                { KO.VergiOraniYaz(decimal.Parse(f.Metin("oran").Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture)); Bildirim.Goster("Oran kaydedildi."); return true; });
            }, stil: "BirincilDugme");
        // The subtitle reads KO.VergiOrani at export time, so it shows the rate in effect then.
        DisaAktarEylemleri(k => _t.RaporTablosu("Konaklama vergisi", $"Oran %{KO.VergiOrani}", k), _t);
        Icerik(Ui.Dikey(_bilgi, Ui.Bosluk(8), _t.Grid));
    }

    public override void Yenile()
    {
        var oran = KO.VergiOrani;
        // A zero or negative rate shows the not-calculated message. Otherwise, for example, rate 2
        // on a net of 1020 gives 1020 × 2 / 102 = 20.
        _bilgi.Text = oran <= 0
            ? "Oran girilmedi; vergi hesaplanmıyor. \"Oranı ayarla…\" ile girin."
            : "Oran %" + oran.ToString(System.Globalization.CultureInfo.InvariantCulture)
              + " · vergi = net konaklama × oran / (100 + oran). Ek hizmetler matraha katılmaz.";
        // In any month of a year Y, the range covers all of Y-1 plus Y up to today.
        _t.Doldur(KO.VergiRaporu(new DateOnly(Bugun.Year - 1, 1, 1), Bugun));
    }
}
